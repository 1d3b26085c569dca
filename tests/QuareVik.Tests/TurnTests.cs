/*
 * Turn opening and closing over the LC query protocol, with a simulated ATM. The tests follow the
 * state codes reported by GETSTATUS and the negative refusal codes. They also cover the resend of
 * an ATM command after an 0x80 error answer, and the 0x5E report that finishes each operation with
 * a signal. Records are written through Helper.WriteXML. Restarts pass an ATM code to f.Start,
 * together with the record types to keep, and these restore the turn, vehicle and payment state.
 */
using System;
using CYSAREX;
using Xunit;

namespace QuareVik.Tests
{
    [Collection("service")]
    public class TurnTests
    {
        readonly ServiceFixture f;
        public TurnTests(ServiceFixture f) { this.f = f; }

        /// <summary>
        /// Reads the current state code from GETSTATUS.
        /// </summary>
        string State() => f.Lc.Query("GETSTATUS")["state_code"];

        [Fact]
        public void OpeningATurnRepeatsOn0x80AndFinishesOnTheAtmReport()
        {
            f.Start();
            string uuid = Guid.NewGuid().ToString();
            Assert.Equal("Ok", f.Lc.Query("STARTOPENINGTURN", "turn_uuid=" + uuid).Text);
            f.Atm.Expect(0x4B);
            // State 3 holds while the opening is in progress.
            Assert.Equal("3", State());
            // An 0x80 error makes the service resend 0x4B, and a plain answer ends the resends.
            f.Atm.Answer(0x4B, error: 0x80);
            f.Atm.Expect(0x4B);
            f.Atm.Answer(0x4B);

            // A new turn index per test keeps reports from earlier tests from matching.
            int index = ServiceFixture.NextTurnIndex();
            string report = ServiceFixture.Report("OpenSession", index, 120);
            f.Atm.Send(0x5E, report);
            Message m = f.Lc.Signal("OpeningTurnFinished");
            Assert.Equal(uuid, m["turn_uuid"]);
            Assert.Equal(index.ToString(), m["turn_index"]);
            Assert.Equal("0488310005005804", m["kkt_serial"]);
            Assert.Equal("99991234567890", m["fn_serial"]);
            Assert.Equal("5", m["report_receipt_number"]);
            // After the report the state moves to 4 and the opening record is stored.
            f.WaitState("4");
            Assert.True(Helper.ReadXML(typeof(LCLayer.OpenTurnFinishedData), out _));

            // Sending the same report again must not produce a second OpeningTurnFinished signal.
            f.Atm.Send(0x5E, report);
            Assert.True(f.Lc.NoSignal("OpeningTurnFinished"));
        }

        [Fact]
        public void OpeningATurnIsRefusedWhileOpeningWhenOpenAndWhileClosing()
        {
            f.Start();
            string uuid = Guid.NewGuid().ToString(), other = "turn_uuid=" + Guid.NewGuid();
            f.Lc.Query("STARTOPENINGTURN", "turn_uuid=" + uuid);
            f.Atm.Expect(0x4B);
            // While opening, the same uuid is refused with -2 and another uuid with -3.
            Assert.Equal(-2, f.Lc.Query("STARTOPENINGTURN", "turn_uuid=" + uuid).Code);
            Assert.Equal(-3, f.Lc.Query("STARTOPENINGTURN", other).Code);

            // An ATM error ends the opening.
            f.Atm.Answer(0x4B, error: 5);
            // The ATM error reaches the LC side as an Err reply.
            Assert.Equal("Err", f.Lc.Response().Text);

            uuid = f.OpenTurn();
            // Once the turn is open, opening is refused with -4 for the same uuid and -5 for
            // another uuid; while closing it is refused with -1.
            Assert.Equal(-4, f.Lc.Query("STARTOPENINGTURN", "turn_uuid=" + uuid).Code);
            Assert.Equal(-5, f.Lc.Query("STARTOPENINGTURN", other).Code);

            f.Lc.Query("STARTCLOSINGTURN", "turn_uuid=" + uuid);
            f.Atm.Expect(0x4C);
            Assert.Equal(-1, f.Lc.Query("STARTOPENINGTURN", other).Code);
        }

        [Fact]
        public void ClosingATurnReportsTheSumsAndReceiptsAndIsRefusedOnceClosed()
        {
            f.Start();
            string uuid = f.OpenTurn(fdNumber: 120), other = "turn_uuid=" + Guid.NewGuid();
            Assert.Equal("Ok", f.Lc.Query("STARTCLOSINGTURN", "turn_uuid=" + uuid).Text);
            f.Atm.Expect(0x4C);
            // State -3 holds while the closing is in progress; a repeat is refused with -2 for the
            // same uuid and -3 for another uuid.
            Assert.Equal("-3", State());
            Assert.Equal(-2, f.Lc.Query("STARTCLOSINGTURN", "turn_uuid=" + uuid).Code);
            Assert.Equal(-3, f.Lc.Query("STARTCLOSINGTURN", other).Code);
            f.Atm.Answer(0x4C, error: 0x80);
            f.Atm.Expect(0x4C);
            f.Atm.Answer(0x4C);

            f.Atm.Send(0x5E, ServiceFixture.Report("CloseSession", ServiceFixture.NextTurnIndex(), 140,
                "<CashSum>1234.56</CashSum><BankCardSum>100.5</BankCardSum>"));
            Message m = f.Lc.Signal("ClosingTurnFinished");
            Assert.Equal(uuid, m["turn_uuid"]);
            // Sums are sent in hundredths: 1234.56 becomes 123456 and 100.5 becomes 10050, and
            // money is their total, 123456 + 10050 = 133506.
            Assert.Equal("123456", m["cash"]);
            Assert.Equal("10050", m["noncash"]);
            Assert.Equal("133506", m["money"]);
            // 120 is the fdNumber given to OpenTurn, and 139 is one less than the 140 passed with
            // the closing report.
            Assert.Equal("120", m["first_sale_receipt_number"]);
            Assert.Equal("139", m["last_sale_receipt_number"]);
            // A finished close sets state 2 and stores the closing record; after that, closing is
            // refused with -4 for the same uuid and -5 for another uuid.
            f.WaitState("2");
            Assert.True(Helper.ReadXML(typeof(LCLayer.ClosingTurnFinishedData), out _));

            Assert.Equal(-4, f.Lc.Query("STARTCLOSINGTURN", "turn_uuid=" + uuid).Code);
            Assert.Equal(-5, f.Lc.Query("STARTCLOSINGTURN", other).Code);
        }

        [Fact]
        public void LastTurnReportsComeFromTheStoredRecords()
        {
            f.Start();
            // With no stored records, the opening report answers Err and the closing report
            // answers code -1.
            Assert.Equal("Err", f.Lc.Query("GETLASTOPENINGTURNREPORT").Text);
            Assert.Equal(-1, f.Lc.Query("GETLASTCLOSINGTURNREPORT").Code);

            Helper.WriteXML(typeof(LCLayer.OpenTurnFinishedData), new LCLayer.OpenTurnFinishedData { turn_uuid = "opened", turn_index = new[] { 7 } });
            Helper.WriteXML(typeof(LCLayer.ClosingTurnFinishedData), new LCLayer.ClosingTurnFinishedData
            { turn_uuid = "closed", closing_finished_dt = "2026-12-13T18:00:00Z", cash = new[] { 123456L } });
            Message m = f.Lc.Query("GETLASTOPENINGTURNREPORT");
            Assert.Equal(0, m.Code);
            Assert.Equal("1", m["completed"]);
            Assert.Equal("opened", m["turn_uuid"]);
            Assert.Equal("7", m["turn_index"]);
            m = f.Lc.Query("GETLASTCLOSINGTURNREPORT");
            Assert.Equal("closed", m["turn_uuid"]);
            // The closing report's opening_finished_dt carries the stored closing_finished_dt
            // value.
            Assert.Equal("2026-12-13T18:00:00Z", m["opening_finished_dt"]);
            Assert.Equal("123456", m["cash"]);
        }

        [Fact]
        public void RestartWithAnOpenFiscalSessionRestoresTheTurnAndThePendingVehicle()
        {
            string turn = Guid.NewGuid().ToString(), transaction = Guid.NewGuid().ToString();
            int index = ServiceFixture.NextTurnIndex();
            // The records are written before Start so that the restart reads them; the types
            // passed to Start are the ones kept.
            Helper.WriteXML(typeof(LCLayer.OpenTurnFinishedData), new LCLayer.OpenTurnFinishedData { turn_uuid = turn, turn_index = new[] { index } });
            Helper.WriteXML(typeof(LCLayer.ActivationFinishedDataEx), new LCLayer.ActivationFinishedDataEx
            { turn_uuid = turn, transaction_uuid = transaction, vehicle_uuid = "vehicle", tariff = 350 });
            f.Start(308, true, typeof(LCLayer.OpenTurnFinishedData), typeof(LCLayer.ActivationFinishedDataEx));

            Message m = f.Lc.Query("GETSTATUS");
            // The restored vehicle record gives state 6, with the stored transaction listed as a
            // payment with status 1.
            Assert.Equal("6", m["state_code"]);
            Assert.Equal(turn, m["turn_uuid"]);
            Assert.Equal("vehicle", m["vehicle_uuid"]);
            Assert.Equal(new[] { transaction }, m.All("payment_uuid_array"));
            Assert.Equal(new[] { "1" }, m.All("payment_status_array"));

            Assert.Equal(0, f.Lc.Query("STARTCLOSINGTURN", "turn_uuid=" + turn).Code);
            f.Atm.Expect(0x4C);
            f.Atm.Answer(0x4C);
            f.Atm.Send(0x5E, ServiceFixture.Report("CloseSession", index, 140));
            // The closing signal carries the turn index taken from the restored opening record.
            Assert.Equal(index.ToString(), f.Lc.Signal("ClosingTurnFinished")["turn_index"]);
        }

        [Fact]
        public void RestartTakesThePaymentStateFromAStoredPaymentOfTheSameTurnOnly()
        {
            string turn = Guid.NewGuid().ToString();
            Type[] keep = { typeof(LCLayer.OpenTurnFinishedData), typeof(LCLayer.ActivationFinishedDataEx), typeof(LCLayer.PaymentCompleteData) };
            Helper.WriteXML(typeof(LCLayer.OpenTurnFinishedData), new LCLayer.OpenTurnFinishedData { turn_uuid = turn, turn_index = new int[0] });
            Helper.WriteXML(typeof(LCLayer.ActivationFinishedDataEx), new LCLayer.ActivationFinishedDataEx { turn_uuid = turn, vehicle_uuid = "vehicle" });
            // A stored payment of the same turn gives payment status 0.
            Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), new LCLayer.PaymentCompleteData { turn_uuid = turn });
            f.Start(9, true, keep);
            Assert.Equal(new[] { "0" }, f.Lc.Query("GETSTATUS").All("payment_status_array"));

            // A payment stored for another turn is ignored, which leaves the payment arrays empty.
            Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), new LCLayer.PaymentCompleteData { turn_uuid = "earlier turn" });
            f.Start(9, true, keep);
            Assert.Empty(f.Lc.Query("GETSTATUS").All("payment_status_array"));
        }

        /// <summary>
        /// Each ATM code, given with an open fiscal session, maps to the listed state code after
        /// restart.
        /// </summary>
        [Theory]
        [InlineData(9, "4")]
        [InlineData(8001, "6")]
        [InlineData(211, "9")]
        [InlineData(306, "9")]
        public void RestartWithAnOpenFiscalSessionMapsTheAtmStateCode(int code, string state)
        {
            f.Start(code, true);
            Assert.Equal(state, State());
        }
    }
}
