/*
 * Drives the payment side of the service end to end: activation, cash and card payment events,
 * cancels, deactivation and the last-transaction query, plus cash level errors from device states.
 * Most tests open a turn and then activate the test's vehicle through Activate, which plays the LC
 * request, the ATM's 0x5C answer and its answer to the status request that follows. Payment events
 * are Transaction XML from Event sent as 0x5A frames; where a test takes the service's 0x5A
 * acknowledgement, it shows the event was handled before a NoSignal check.
 */
using System;
using System.IO;
using System.Threading;
using CYSAREX;
using Xunit;

namespace QuareVik.Tests
{
    [Collection("service")]
    public class PaymentTests
    {
        readonly ServiceFixture f;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test has its own vehicle uuid.
        /// </summary>
        readonly string vehicle = Guid.NewGuid().ToString();
        public PaymentTests(ServiceFixture f) { this.f = f; }

        void StartWithOpenTurn()
        {
            f.Start();
            f.OpenTurn();
        }

        /// <summary>Activates this test's vehicle; the ATM then reports the given state code.</summary>
        string Activate(int code = 8001)
        {
            // Sent without waiting: the response comes only after the ATM answers 0x5C, and its
            // text depends on that answer.
            f.Lc.Send("STARTACTIVATION", "vehicle_uuid=" + vehicle, "vehicle_class=2", "tariff=350", "tariff_description=Легковой");
            f.Atm.Expect(0x5C);
            f.Atm.Answer(0x5C);
            string transaction = f.Lc.Response()["transaction_uuid"];
            // After ActivationFinished the service asks for status with 0x46; the code answered,
            // 8001 by default, is what deactivation later chooses by.
            f.Lc.Signal("ActivationFinished");
            Status(code);
            return transaction;
        }

        /// <summary>Answers the service's status request, and gives it time to take the code.</summary>
        void Status(int code)
        {
            f.Atm.Expect(0x46);
            f.Atm.Answer(0x46, ServiceFixture.Status(code, true));
            Thread.Sleep(300);
        }

        static string Event(string guid, int type, int state, int accepted, string more = "")
        {
            // In these tests SessionType 2 is cash and 1 comes with bank data; SessionState 1
            // keeps a payment running, 3 completes it, 4 or 5 cancel it. Amount is always 350.
            return $"<Transaction GUID=\"{guid}\" Datetime=\"1797195600\"><TransportClass>2</TransportClass><SessionType>{type}</SessionType>" +
                $"<SessionState>{state}</SessionState><Amount>350</Amount><AcceptedCash>{accepted}</AcceptedCash>{more}</Transaction>";
        }

        [Fact]
        public void ActivationSendsThePaymentRepeatsOn0x80AndFinishesOnTheAtmAnswer()
        {
            StartWithOpenTurn();
            f.Lc.Send("STARTACTIVATION", "vehicle_uuid=" + vehicle, "vehicle_class=2", "tariff=350", "tariff_description=Легковой");
            // vehicle_class and tariff reach the 0x5C payload as TransportClass and Amount.
            Assert.Contains("<TransportClass>2</TransportClass><Amount>350</Amount>", f.Atm.Expect(0x5C).Payload);
            // Error byte 0x80 makes the service send 0x5C again; only the error-free second answer
            // finishes the activation.
            f.Atm.Answer(0x5C, error: 0x80);
            f.Atm.Expect(0x5C);
            f.Atm.Answer(0x5C);

            Message m = f.Lc.Response();
            Assert.Equal("Ok", m.Text);
            Assert.Equal(vehicle, m["vehicle_uuid"]);
            Assert.Equal("350", m["tariff"]);
            Message finished = f.Lc.Signal("ActivationFinished");
            Assert.Equal("0", finished["status"]);
            Assert.Equal(m["transaction_uuid"], finished["transaction_uuid"]);
            // The finished activation is also stored as a record with the same transaction uuid,
            // and the state then reaches 6.
            Assert.True(Helper.ReadXML(typeof(LCLayer.ActivationFinishedDataEx), out object stored));
            Assert.Equal(m["transaction_uuid"], ((LCLayer.ActivationFinishedDataEx)stored).transaction_uuid);
            f.WaitState("6");
        }

        [Fact]
        public void ActivationIsRefusedWithoutAnOpenTurnAndEndsOnAnAtmError()
        {
            f.Start();
            Assert.Equal(-1, f.Lc.Query("STARTACTIVATION", "vehicle_uuid=" + vehicle, "tariff=350").Code);

            f.OpenTurn();
            f.Lc.Send("STARTACTIVATION", "vehicle_uuid=" + vehicle, "tariff=350");
            f.Atm.Expect(0x5C);
            // An error byte such as 7 ends the activation with a text carrying the code, and the
            // state stays at 4, the open-turn state.
            f.Atm.Answer(0x5C, error: 7);
            Assert.Equal("ATM Error: 7", f.Lc.Response().Text);
            Assert.Equal("4", f.Lc.Query("GETSTATUS")["state_code"]);
        }

        [Fact]
        public void CashPaymentReportsEachIncrementAndCompletesOnceWithTheChangeDue()
        {
            StartWithOpenTurn();
            Activate();
            string guid = Guid.NewGuid().ToString();
            f.Atm.Send(0x5A, Event(guid, 2, 1, 100));
            // The expected 0x5A is the service's acknowledgement of the event.
            f.Atm.Expect(0x5A);
            Assert.Equal("100", f.Lc.Signal("PaymentProgress")["payment"]);
            Assert.Equal("0", f.Lc.Query("GETLASTTRANSACTION")["completed"]);
            f.Atm.Send(0x5A, Event(guid, 2, 1, 300));
            // Progress reports the increase of AcceptedCash: 100 first, then 300 − 100 = 200, and
            // on completion 500 − 300 = 200.
            Assert.Equal("200", f.Lc.Signal("PaymentProgress")["payment"]);

            // State 3 completes: DispensedCash becomes cash_change_due, and vehicle and tariff
            // description come from the activation.
            f.Atm.Send(0x5A, Event(guid, 2, 3, 500, "<DispensedCash>150</DispensedCash>"));
            Assert.Equal("200", f.Lc.Signal("PaymentProgress")["payment"]);
            Message m = f.Lc.Signal("PaymentCompleted");
            Assert.Equal("0", m["status"]);
            Assert.Equal("150", m["cash_change_due"]);
            Assert.Equal(vehicle, m["vehicle_uuid"]);
            Assert.Equal("Легковой", m["tariff_description"]);
            Assert.Equal("1", f.Lc.Query("GETLASTTRANSACTION")["completed"]);

            // The same transaction again, while the next vehicle pays, is not completed twice.
            Activate();
            // Taking the acknowledgement first means the repeated event was handled before
            // NoSignal waits 700 ms for a completion.
            f.Atm.Send(0x5A, Event(guid, 2, 3, 500));
            f.Atm.Expect(0x5A);
            Assert.True(f.Lc.NoSignal("PaymentCompleted"));
        }

        [Fact]
        public void CardPaymentCompletesWithTheBankData()
        {
            StartWithOpenTurn();
            Activate();
            // Bank data fields map to auth_number, card_id, rrn and terminal_id, with mop_type 12.
            f.Atm.Send(0x5A, Event(Guid.NewGuid().ToString(), 1, 3, 0,
                "<BankData><AuthorizationID>A1B2</AuthorizationID><CardNumber>4111********1111</CardNumber><RRN>123456789012</RRN><TerminalID>T0001</TerminalID></BankData>"));
            Message m = f.Lc.Signal("PaymentCompleted");
            Assert.Equal("12", m["mop_type"]);
            Assert.Equal("A1B2", m["auth_number"]);
            Assert.Equal("4111********1111", m["card_id"]);
            Assert.Equal("123456789012", m["rrn"]);
            Assert.Equal("T0001", m["terminal_id"]);
        }

        /// <summary>
        /// Type 1 in state 4 gives observe code 4, type 2 in state 5 gives 105; both complete with
        /// status 1.
        /// </summary>
        [Theory]
        [InlineData(1, 4, "4")]
        [InlineData(2, 5, "105")]
        public void CancelledPaymentCompletesWithStatus1AndTheObserveCodeOfItsMeans(int type, int state, string observeCode)
        {
            StartWithOpenTurn();
            Activate();
            f.Atm.Send(0x5A, Event(Guid.NewGuid().ToString(), type, state, 0));
            Message m = f.Lc.Signal("PaymentCompleted");
            Assert.Equal("1", m["status"]);
            Assert.Equal(observeCode, m["mop_observe_code"]);
        }

        [Fact]
        public void PaymentEventWithoutATransactionReportsTheWholeAmountAndOneDuringAnotherOperationIsSkipped()
        {
            StartWithOpenTurn();
            // With no activation, a cash event reports its whole AcceptedCash of 100 as progress.
            f.Atm.Send(0x5A, Event(Guid.NewGuid().ToString(), 2, 1, 100));
            Assert.Equal("100", f.Lc.Signal("PaymentProgress")["payment"]);

            // The 0x5C is never answered, so the activation is still running when the next cash
            // event arrives; it is acknowledged but gives no progress.
            f.Lc.Send("STARTACTIVATION", "vehicle_uuid=" + vehicle, "tariff=350");
            f.Atm.Expect(0x5C);
            f.Atm.Send(0x5A, Event(Guid.NewGuid().ToString(), 2, 1, 100));
            f.Atm.Expect(0x5A);
            Assert.True(f.Lc.NoSignal("PaymentProgress"));
        }

        [Fact]
        public void AtmCancelCompletesTheCurrentPaymentOnly()
        {
            StartWithOpenTurn();
            // The cash payment of an earlier vehicle does not fill in the cancel of the next one.
            Activate();
            f.Atm.Send(0x5A, Event(Guid.NewGuid().ToString(), 2, 3, 350));
            f.Lc.Signal("PaymentCompleted");
            string transaction = Activate();
            // An empty 0x6C is acknowledged and completes the running payment as cancelled, with
            // the activation's uuid and observe code 4, not the earlier payment's data.
            f.Atm.Send(0x6C, "");
            f.Atm.Expect(0x6C);
            Message m = f.Lc.Signal("PaymentCompleted");
            Assert.Equal("1", m["status"]);
            Assert.Equal(transaction, m["transaction_uuid"]);
            Assert.Equal("4", m["mop_observe_code"]);

            // A second 0x6C is acknowledged but completes nothing more.
            f.Atm.Send(0x6C, "");
            f.Atm.Expect(0x6C);
            Assert.True(f.Lc.NoSignal("PaymentCompleted"));
        }

        [Fact]
        public void DeactivationChecksTheVehicleAndFinishesAtOnceWithoutATransaction()
        {
            StartWithOpenTurn();
            // Empty and malformed uuids get their own texts; the uuid with a trailing plus is
            // accepted and, with no stored payment, finishes at once in phase 3.
            Assert.Equal("пустой vehicle_uuid", f.Lc.Query("STARTDEACTIVATION", "vehicle_uuid=").Text);
            Assert.Equal("неправильный vehicle_uuid", f.Lc.Query("STARTDEACTIVATION", "vehicle_uuid=12345").Text);
            Assert.Equal("Ok", f.Lc.Query("STARTDEACTIVATION", "vehicle_uuid=" + vehicle + "+").Text);
            Assert.Equal("3", f.Lc.Signal("DeactivationFinished")["deactivated_phase"]);

            // A cash payment cancelled before any cash was taken.
            Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), new LCLayer.PaymentCompleteData { mop_observe_code = 105 });
            // With the stored record in place the same request finishes in phase 0.
            f.Lc.Query("STARTDEACTIVATION", "vehicle_uuid=" + vehicle);
            Assert.Equal("0", f.Lc.Signal("DeactivationFinished")["deactivated_phase"]);
        }

        /// <summary>
        /// ATM state 8001 leads to 0x50 and phase 0, state 305 to 0x4F and phase 1; either command
        /// carries Amount 0.
        /// </summary>
        [Theory]
        [InlineData(8001, 0x50, "0")]
        [InlineData(305, 0x4F, "1")]
        public void DeactivationOfAPaymentChangesOrCancelsItByTheAtmState(int code, byte command, string phase)
        {
            StartWithOpenTurn();
            Activate();
            string guid = Guid.NewGuid().ToString();
            f.Atm.Send(0x5A, Event(guid, 2, 1, 100));
            f.Lc.Signal("PaymentProgress");
            // Answers the service's next status request; this code picks the command deactivation
            // sends.
            Status(code);

            f.Lc.Send("STARTDEACTIVATION", "vehicle_uuid=" + vehicle);
            Assert.Contains("<Amount>0</Amount>", f.Atm.Expect(command).Payload);
            f.Atm.Answer(command);
            Assert.Equal("Ok", f.Lc.Response().Text);
            Message m = f.Lc.Signal("DeactivationFinished");
            Assert.Equal("0", m["deactivation_status"]);
            Assert.Equal(phase, m["deactivated_phase"]);
            // The cancel hands on the stored payment record.
            Assert.Equal(phase == "1" ? guid : null, m["transaction_uuid"]);
        }

        [Fact]
        public void DeactivationIsRefusedWhileTheAtmIsBusy()
        {
            StartWithOpenTurn();
            // Status code 212 makes deactivation refuse with -2.
            Activate(212);
            Message m = f.Lc.Query("STARTDEACTIVATION", "vehicle_uuid=" + vehicle);
            Assert.Equal(-2, m.Code);
            Assert.Equal("Deactivation failed. ATM is busy.", m.Text);
        }

        [Fact]
        public void DeactivationAfterACashRecordOfTheVehicleFinishesWithoutTheAtm()
        {
            string turn = Guid.NewGuid().ToString();
            // Written before Start: an open turn, an activation and a payment with observe code
            // 105, all sharing turn and vehicle.
            Helper.WriteXML(typeof(LCLayer.OpenTurnFinishedData), new LCLayer.OpenTurnFinishedData { turn_uuid = turn, turn_index = new int[0] });
            Helper.WriteXML(typeof(LCLayer.ActivationFinishedDataEx), new LCLayer.ActivationFinishedDataEx { turn_uuid = turn, vehicle_uuid = vehicle });
            Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), new LCLayer.PaymentCompleteData { turn_uuid = turn, vehicle_uuid = vehicle, mop_observe_code = 105 });
            // The keep list spares these three record types from removal; opened=true reports an
            // open fiscal session.
            f.Start(9, true, typeof(LCLayer.OpenTurnFinishedData), typeof(LCLayer.ActivationFinishedDataEx), typeof(LCLayer.PaymentCompleteData));

            Assert.Equal("Ok", f.Lc.Query("STARTDEACTIVATION", "vehicle_uuid=" + vehicle).Text);
            Assert.Equal("3", f.Lc.Signal("DeactivationFinished")["deactivated_phase"]);
            Assert.True(f.Atm.None(0x4F) && f.Atm.None(0x50));
        }

        [Fact]
        public void PostDeactivationSignalsFinishedAndAnswersOk()
        {
            StartWithOpenTurn();
            Assert.Equal("Ok", f.Lc.Query("STARTPOSTDEACTIVATION", "vehicle_uuid=" + vehicle).Text);
            Assert.Equal("0", f.Lc.Signal("PostdeactivationFinished")["status"]);
        }

        [Fact]
        public void LastTransactionIsTheStoredPaymentOrAnEmptyCompletedOne()
        {
            // Start removed any stored payment record, so the last transaction reads as completed
            // and has no uuid.
            f.Start();
            Message m = f.Lc.Query("GETLASTTRANSACTION");
            Assert.Equal("1", m["completed"]);
            Assert.Null(m["transaction_uuid"]);

            // The record is read on each query: status -2 counts as not completed, status 1 as
            // completed.
            Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), new LCLayer.PaymentCompleteData { status = -2, transaction_uuid = "paying" });
            m = f.Lc.Query("GETLASTTRANSACTION");
            Assert.Equal("0", m["completed"]);
            Assert.Equal("paying", m["transaction_uuid"]);
            Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), new LCLayer.PaymentCompleteData { status = 1 });
            Assert.Equal("1", f.Lc.Query("GETLASTTRANSACTION")["completed"]);
        }

        [Fact]
        public void CashCountsAgainstTheConfiguredLimitsGiveLevelErrors()
        {
            f.Start();
            // A device state that does not parse is acknowledged, and the error is logged.
            string log = Path.Combine(ServiceFixture.Dir, "logs", "QuareVik.log");
            // Split pieces are one more than the matches, enough to compare before and after;
            // FileShare.ReadWrite lets the log open while it is written.
            int Logged()
            {
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd().Split(new[] { "Packet processing error." }, StringSplitOptions.None).Length;
            }
            int before = Logged();
            f.Atm.Send(0x5B, "<DeviceState>");
            f.Atm.Expect(0x5B);
            ServiceFixture.Wait(() => Logged() > before);

            string Units(string device, string units) =>
                $"<DeviceState><DeviceName>{device}</DeviceName><MoneyByNominal>{units}</MoneyByNominal><ErrorCode>0</ErrorCode><ErrorType>0</ErrorType></DeviceState>";
            // Sends a device state as 0x5B and waits for the ErrorStatusChanged signal it raises.
            Message Level(string device, string units)
            {
                f.Atm.Send(0x5B, Units(device, units));
                return f.Lc.Signal("ErrorStatusChanged");
            }
            try
            {
                // Acceptor: 950 notes of 10000 give 65282 with severity 2, 600 of 10000 plus 400
                // of 5000 give 65281. Dispenser: 15 of 10000 plus 50 of 5000 give 65283, 3 plus 50
                // give 65284 with severity 3.
                Message m = Level("BillAcceptor", "<CashUnits nominal=\"10000\" quantity=\"950\"/>");
                Assert.Equal("65282", m["error_array_code"]);
                Assert.Equal("2", m["error_array_severity"]);
                Assert.Equal("Много купюр.\r\n", m["error_array_text"]);
                Assert.Equal("65281", Level("BillAcceptor", "<CashUnits nominal=\"10000\" quantity=\"600\"/><CashUnits nominal=\"5000\" quantity=\"400\"/>")["error_array_code"]);
                Assert.Equal("65283", Level("BillDispenser", "<CashUnits nominal=\"10000\" quantity=\"15\"/><CashUnits nominal=\"5000\" quantity=\"50\"/>")["error_array_code"]);
                m = Level("BillDispenser", "<CashUnits nominal=\"10000\" quantity=\"3\"/><CashUnits nominal=\"5000\" quantity=\"50\"/>");
                Assert.Equal("65284", m["error_array_code"]);
                Assert.Equal("3", m["error_array_severity"]);
            }
            finally
            {
                // Fifty notes of 10000 in the dispenser clear the error, leaving the shared
                // service without it.
                Assert.Null(Level("BillDispenser", "<CashUnits nominal=\"10000\" quantity=\"50\"/>")["error_array_code"]);
            }
        }
    }
}
