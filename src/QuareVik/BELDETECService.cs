/*
 * Runs as a Windows service that links a payment device processor (ATMProc) with a controller link
 * (LCL). Controller requests to open or close a turn, or to activate or deactivate a payment,
 * start device commands. The device's command completions, transaction updates, turn reports and
 * status replies are turned back into controller messages. State is shared through the static
 * GData. GData.CurrentOperation acts as a one-at-a-time gate: a start handler sets it once its
 * device command is sent, and the matching completion or report resets it to NONE. Reports and the
 * ATM state code are saved with Helper.WriteXML, so later queries and the start sequence can read
 * them back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;
using T_S;
using CYSAREX;
using System.Timers;
using System.Linq;

namespace QuareVik {

    public partial class BELDETECService : System.ServiceProcess.ServiceBase {
        /// <summary>
        /// Device-side transaction from the last final (non-Payment) update. CancelPayment uses it
        /// for its progress message, and OnStartActivation clears it.
        /// </summary>
        ATMProcessor ATMProc;
        LCLayer LCL;
        Transaction CurrentTransaction;
        /// <summary>
        /// Transaction last sent through LCL.PaymentComplete. A later final update with the same
        /// GUID is logged as a duplicate and not sent again.
        /// </summary>
        Transaction LastCompleteTransaction;
        /// <summary>
        /// Stays null if the XML read fails. The acceptor and dispenser limit checks in
        /// ATMProc_OnDeviceStateChanged are then skipped.
        /// </summary>
        Configuration config;

        /// <summary>
        /// Reports the service state to the service control manager. ServiceStart and OnStop call
        /// it; it is skipped when the process runs interactively.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        /// <summary>
        /// The LCLayer handlers are attached to static events through the type, not through the LCL
        /// instance. The ATMProc handlers are attached to the instance.
        /// </summary>
        public BELDETECService(string[] args) {
            InitializeComponent();

            LCL = new LCLayer();
            LCLayer.OnLCCommand += LCLayer_OnLCCommand;
            LCLayer.OnStartOpeningTurn += LCLayer_OnStartOpeningTurn;
            LCLayer.OnStartClosingTurn += LCLayer_OnStartClosingTurn;
            LCLayer.OnStartActivation += LCLayer_OnStartActivation;
            LCLayer.OnStartDeactivation += LCLayer_OnStartDeactivation;
            LCLayer.OnStartPostDeactivation += LCLayer_OnStartPostDeactivation;
            LCLayer.OnGetLastTransaction += LCLayer_OnGetLastTransaction;
            LCLayer.OnGetLastClosingTurnReport += LCLayer_OnGetLastClosingTurnReport;
            LCLayer.OnGetLastOpeningTurnReport += LCLayer_OnGetLastOpeningTurnReport;
            LCLayer.OnDisconnect += LCLayer_OnDisconnect;

            ATMProc = new ATMProcessor();
            ATMProc.OnConnectStateChanged += ATMProc_OnConnectStateChanged;
            ATMProc.OnGetDeviceType += ATMProc_OnGetDeviceType;
            ATMProc.OnTransactionChanged += ATMProc_OnTransactionChanged;
            ATMProc.OnTurnStateChanged += ATMProc_OnTurnStateChanged;
            ATMProc.OnCommandComplete += ATMProc_OnCommandComplete;
            ATMProc.OnCancelPayment += ATMProc_OnCancelPayment;
            ATMProc.OnGetStatus += ATMProc_OnGetStatus;
            ATMProc.OnDeviceStateChanged += ATMProc_OnDeviceStateChanged;

            object obj;
            // If the configuration file can't be read, config keeps its default of null.
            if (Helper.ReadXML(typeof(Configuration), out obj)) config = (Configuration)obj;
        }

        /// <summary>
        /// Stays null until ServiceStart runs, so handlers that log rely on OnStart having come
        /// first.
        /// </summary>
        Logger logger = null;
        /// <summary>
        /// True until the first accepted status reply has run the start sequence. A device
        /// disconnect sets it back to true, so the whole start sequence runs again after the device
        /// reconnects.
        /// </summary>
        bool FirstStart = true;
        /// <summary>
        /// Turn index taken from the last CloseSession report that was handled. It starts at 0, and
        /// a second report carrying the same index is treated as a repeat.
        /// </summary>
        int LastClosedTurnIndex = 0;

        /// <summary>
        /// Marks the service RUNNING only if a logger could be obtained; otherwise the status is
        /// STOPPED. Run from a console, it waits for a key press instead of calling
        /// SetServiceStatus, because ServiceHandle is only meaningful under the service control
        /// manager.
        /// </summary>
        public void ServiceStart() {
            ServiceStatus serviceStatus = new ServiceStatus();
            bool loggerReady = true;

            try {
                logger = LogManager.GetLogger("QuareVik");
            } catch (Exception ex) {
                serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
                Helper.Error1(logger, "Can't read configuration file: " + ex.Message);
                loggerReady = false;
            }

            if (loggerReady) {
                logger.Trace("Start!");
                serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            }

            if (Environment.UserInteractive) Console.ReadKey();
            else SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        protected override void OnStart(string[] args) { ServiceStart(); }

        /// <summary>
        /// Stops the controller link before reporting STOPPED, so no more controller events arrive
        /// during shutdown.
        /// </summary>
        protected override void OnStop() {
            logger.Trace("Stop!");
            LCL.Stop();
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        /// <summary>
        /// Sends a payment progress message to the controller. With curr_summ at its default of -1,
        /// the payment is t.AcceptedCash. Otherwise it is the caller's value, which the transaction
        /// handler passes as the cash added since the last update. Example: AcceptedCash 300 and
        /// LastAcceptedCash 100 give a payment of 200. A null t sends zeros. Nothing is queued when
        /// the link is down; the message is only logged as lost.
        /// </summary>
        void SendPaymentProgress(Transaction t, int curr_summ = -1) {
            const int can_be_canceled = 1;

            Helper.Trace1(logger, "SendPaymentProgress.");

            LCLayer.PaymentProgressData pd = new LCLayer.PaymentProgressData();
            pd.can_be_canceled = can_be_canceled;
            pd.message = "Оплата началась.";

            if (t != null) {
                // The device session type maps to the controller payment type: 2 becomes 1, 1
                // becomes 12, and anything else becomes 0. The same mapping is repeated where
                // payments are completed. The result is also stored in GData.Transaction, when
                // there is one.
                pd.mop_type = t.SessionType == (int)SESSIONTYPE.CashPayment ? 1 : (t.SessionType == (int)SESSIONTYPE.BankCardPayment ? 12 : 0);
                // The tariff is the device amount cast to int, so any fraction is dropped.
                pd.tariff = (int)t.Amount;
                if (GData.Transaction != null) { GData.Transaction.MOPType = pd.mop_type; GData.Transaction.Tariff = pd.tariff; }
                if (curr_summ == -1) pd.payment = (int)t.AcceptedCash;
                else pd.payment = curr_summ;
            } else {
                pd.mop_type = 0;
                pd.tariff = 0;
                pd.payment = 0;
            }
            // vehicle_uuid is null when no controller transaction is active.
            pd.vehicle_uuid = GData.Transaction?.VehicleUUID;

            if (LCL.Connected) LCL.PaymentProgress(pd);
            else
                Helper.Trace1(logger, "Нет соединения с КП");
        }

        /// <summary>
        /// Completes a turn open or close from the device's session report. An OpenSession report
        /// counts only while CurrentOperation is OPENTURN, and a CloseSession report only while it
        /// is CLOSETURN. Any other combination is just logged.
        /// </summary>
        void ATMProc_OnTurnStateChanged(object sender, object e) {
            Report report = (Report)e;
            Helper.Trace1(logger, "TurnStateChanged. " + report.Type + " Current operation = " + GData.CurrentOperation);

            if (report.Type == "OpenSession" && GData.CurrentOperation == OPERATION.OPENTURN) {
                // The open time is the local time at which the report arrives. The opening time
                // was recorded earlier by LCLayer_OnStartOpeningTurn.
                GData.Turn.OpenDT = Helper.GetISOTime(DateTime.Now);
                GData.Turn.FirstReceiptNumber = report.FDnumber;

                LCLayer.OpenTurnFinishedData otfd = new LCLayer.OpenTurnFinishedData();
                otfd.opening_started_dt = GData.Turn.OpeningDT;
                otfd.opening_finished_dt = GData.Turn.OpenDT;
                otfd.status = 0;
                otfd.turn_uuid = GData.Turn.UUID;
                otfd.money = new long[1];

                string szTurnIndex;
                int i_TurnIndex = -1;
                // SessionNumber is split on '-'. The first part becomes fn_serial and the second
                // part is parsed as the turn index. Example: "ABC-12" gives fn_serial "ABC" and
                // index 12. The -1 default survives only when there is no second part, because
                // int.TryParse writes 0 when it fails.
                string[] ar = report.SessionNumber.Split('-');
                if (ar.Count() > 0) GData.fn_serial = ar[0].Trim();
                if (ar.Count() > 1) {
                    szTurnIndex = ar[1].Trim();
                    int.TryParse(szTurnIndex, out i_TurnIndex);
                }

                otfd.turn_index = new int[] {
                    i_TurnIndex
                };

                // A report with the index already stored is a repeat. Nothing is sent, and
                // CurrentOperation stays OPENTURN.
                if (GData.Turn.TurnIndex == i_TurnIndex) {
                    Helper.Trace1(logger, "Повтор результата открытия смены.");
                } else {
                    GData.Turn.TurnIndex = i_TurnIndex;
                    otfd.cash = new long[1] { GData.Turn.Cash };
                    otfd.noncash = new long[1] { GData.Turn.NonCash };
                    otfd.return_cash = new long[1] { GData.Turn.ReturnCash };
                    otfd.return_noncash = new long[1] { GData.Turn.ReturnNonCash };
                    otfd.kkt_serial = new string[1] { GData.kkt_serial };
                    otfd.fn_serial = new string[1] { GData.fn_serial };
                    otfd.ext = new string[1] { "" };
                    otfd.report_receipt_number = new int[1] { report.Receipt };

                    // The operation is reset before the send, so it is NONE even when the send
                    // fails or the link is down.
                    GData.CurrentOperation = OPERATION.NONE;

                    // Only after the controller accepts the report is the turn marked OPEN and the
                    // report saved. GetLastOpeningTurnReport and the start sequence read that
                    // saved report back.
                    if ((LCL.Connected == true) && (LCL.OpeningTurnFinished(otfd) == true)) {
                        GData.Transaction = null;
                        Helper.WriteXML(typeof(LCLayer.OpenTurnFinishedData), otfd);
                        GData.Turn.State = GTurn.TurnState.OPEN;
                        GData.CurrentOperation = OPERATION.NONE;
                        GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                    } else
                        Helper.Error1(logger, "Can't send OpeningTurnFinished");
                }
            } else
            if (report.Type == "CloseSession" && GData.CurrentOperation == OPERATION.CLOSETURN) {
                // In these two states the turn already counts as closed. The report is dropped and
                // CurrentOperation stays CLOSETURN.
                if ((GData.ATMStateCode == LCLayer.AtmStateCode.after_reinit) || (GData.ATMStateCode == LCLayer.AtmStateCode.atm_on_turn_off)) {
                    Helper.Trace1(logger, "ATMStateCode не тот. Отчет о закрытии смены невозможно записать.");
                } else {
                    GData.Turn.CloseDT = Helper.GetISOTime(DateTime.Now);
                    LCLayer.ClosingTurnFinishedData ctfd = new LCLayer.ClosingTurnFinishedData();
                    ctfd.status = 0;
                    ctfd.closing_started_dt = GData.Turn.ClosingDT;
                    ctfd.closing_finished_dt = GData.Turn.CloseDT;
                    ctfd.turn_uuid = GData.Turn.UUID;

                    ctfd.report_receipt_number = new int[1] { report.Receipt };
                    // Report sums are multiplied by 100 and truncated, and are also stored into
                    // GData.Turn. Example: CashSum 1234.5 gives 123450. money is the cash total
                    // plus the non-cash total.
                    ctfd.cash = new long[1] { GData.Turn.Cash = (long)(report.CashSum * 100) };
                    ctfd.noncash = new long[1] { GData.Turn.NonCash = (long)(report.BankCardSum * 100) };
                    ctfd.return_cash = new long[1] { GData.Turn.ReturnCash };
                    ctfd.return_noncash = new long[1] { GData.Turn.ReturnNonCash };
                    ctfd.money = new long[1] { ctfd.cash[0] + ctfd.noncash[0] };

                    string szTurnIndex;
                    int i_TurnIndex = -1;
                    // This parsing follows the same rule as the open branch. Here the parsed index
                    // only serves the repeat check, while the report sent carries
                    // GData.Turn.TurnIndex.
                    string[] ar = report.SessionNumber.Split('-');                    
                    if (ar.Count() > 0) GData.fn_serial = ar[0].Trim();
                    if (ar.Count() > 1) {
                        szTurnIndex = ar[1].Trim();
                        int.TryParse(szTurnIndex, out i_TurnIndex);
                    }

                    if (LastClosedTurnIndex == i_TurnIndex) {
                        Helper.Trace1(logger, "Повтор закрытия смены.");
                    } else {
                        LastClosedTurnIndex = i_TurnIndex;
                        ctfd.kkt_serial = new string[1] { GData.kkt_serial };
                        ctfd.fn_serial = new string[1] { GData.fn_serial };
                        ctfd.ext = new string[1] { "" };
                        ctfd.turn_index = new int[1] { GData.Turn.TurnIndex };
                        ctfd.first_sale_receipt_number = new int[1] { GData.Turn.FirstReceiptNumber };
                        // The last sale receipt is one below the report's FDnumber, so FDnumber 57
                        // gives 56. The value is also stored in GData.Turn.
                        ctfd.last_sale_receipt_number = new int[1] { GData.Turn.LastReceiptNumber = report.FDnumber - 1 };
                        GData.CurrentOperation = OPERATION.NONE;

                        // The turn becomes CLOSED and the report is saved only when the controller
                        // accepts it. Otherwise the turn state is left as it was.
                        if (LCL.Connected && LCL.ClosingTurnFinished(ctfd)) {

                            Helper.WriteXML(typeof(LCLayer.ClosingTurnFinishedData), ctfd);
                            GData.ATMStateCode = LCLayer.AtmStateCode.atm_on_turn_off;
                            GData.Turn.State = GTurn.TurnState.CLOSED;

                        } else
                            Helper.Error1(logger, "Can't send ClosingTurnFinished");
                    }
                }
            } else {
                Helper.Error1(logger, "Wrong state to save turn. Current Operation = " + GData.CurrentOperation.ToString() + ", Type = " + report.Type);
            }
        }

        /// <summary>
        /// Runs the start sequence on the first acceptable status reply; later replies only update
        /// GData.LastStatus. The accepted codes are 9, 63, 8001, 209 to 213 and 304 to 308. Any
        /// other code immediately asks the device for status again, so the device is polled until
        /// it reports one of them.
        /// </summary>
        private void ATMProc_OnGetStatus(object sender, object e) {
            GData.LastStatus = e as TerminalState;

            Helper.Trace1(logger, "GetStatus received. AutomatStateCode=" + GData.LastStatus.AutomatStateCode);

            if (FirstStart) {
                if (!((GData.LastStatus.AutomatStateCode == 9) || (GData.LastStatus.AutomatStateCode == 63) || (GData.LastStatus.AutomatStateCode == 308) ||
                      (GData.LastStatus.AutomatStateCode == 8001) || ((GData.LastStatus.AutomatStateCode >= 209) && (GData.LastStatus.AutomatStateCode <= 213) || ((GData.LastStatus.AutomatStateCode >= 304) && (GData.LastStatus.AutomatStateCode <= 308)))
                     )) {
                    Helper.Trace1(logger, string.Format("ATM wrong state {0}", GData.LastStatus.AutomatStateCode));
                    ATMProc.GetStatus();
                    return;
                } else {
                    Helper.Trace1(logger, "First GetStatus. Init.");
                    GData.PaymentReady = 7;

                    // With the fiscal session open, the turn UUID and index are restored from the
                    // saved open-turn report, and any saved activation is restored as the current
                    // transaction.
                    if (GData.LastStatus.FiscalSession.IsOpened) {
                        GData.Turn.State = GTurn.TurnState.OPEN;
                        object obj;

                        bool b = Helper.ReadXML(typeof(LCLayer.OpenTurnFinishedData), out obj);

                        if (b) {
                            LCLayer.OpenTurnFinishedData d = (LCLayer.OpenTurnFinishedData)obj;
                            GData.Turn.UUID = d.turn_uuid;
                            // Only the first element of the saved turn_index array is used, and
                            // only if the array is not empty.
                            if (d.turn_index.Count() > 0) GData.Turn.TurnIndex = d.turn_index[0];
                        }

                        b = Helper.ReadXML(typeof(LCLayer.ActivationFinishedDataEx), out obj);

                        if (b) {
                            LCLayer.ActivationFinishedDataEx afd = (LCLayer.ActivationFinishedDataEx)obj;
                            if (GData.Transaction == null) GData.Transaction = new GTransaction();

                            // A saved payment record for the same turn restores the activation
                            // with PaymentStat 0. If there is no payment record, the activation's
                            // own turn UUID is checked instead and PaymentStat becomes 1. On a
                            // turn mismatch, the transaction object is kept but VehicleUUID is
                            // blanked.
                            b = Helper.ReadXML(typeof(LCLayer.PaymentCompleteData), out obj);
                            if (b) {
                                LCLayer.PaymentCompleteData pcd = (LCLayer.PaymentCompleteData)obj;
                                if (pcd.turn_uuid == GData.Turn.UUID) {
                                    GData.Transaction.VehicleUUID = afd.vehicle_uuid;
                                    GData.Transaction.UUID = afd.transaction_uuid;
                                    GData.Transaction.PaymentStat = 0;
                                    GData.Transaction.Tariff = afd.tariff;
                                } else GData.Transaction.VehicleUUID = "";
                            } else {
                                if (afd.turn_uuid == GData.Turn.UUID) {
                                    GData.Transaction.UUID = afd.transaction_uuid;
                                    GData.Transaction.VehicleUUID = afd.vehicle_uuid;
                                    GData.Transaction.PaymentStat = 1;
                                    GData.Transaction.Tariff = afd.tariff;
                                } else GData.Transaction.VehicleUUID = "";
                            }
                        }

                        // Codes 308 and 8001 map to active_wait_for_payment before the range test,
                        // so the range mapping to active_payment_no_cancel covers only 209 to 213
                        // and 304 to 307. Code 63 leaves ATMStateCode as the value restored at
                        // connect.
                        if (GData.LastStatus.AutomatStateCode == 9) {
                            GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                        } else if ((GData.LastStatus.AutomatStateCode == 308) || (GData.LastStatus.AutomatStateCode == 8001)) {
                            GData.ATMStateCode = LCLayer.AtmStateCode.active_wait_for_payment;
                        } else if (((GData.LastStatus.AutomatStateCode >= 209) && (GData.LastStatus.AutomatStateCode <= 213)) ||
                                  ((GData.LastStatus.AutomatStateCode >= 304) && (GData.LastStatus.AutomatStateCode <= 308))) {
                            GData.ATMStateCode = LCLayer.AtmStateCode.active_payment_no_cancel;
                        }

                    } else {
                        GData.ATMStateCode = LCLayer.AtmStateCode.after_reinit;
                        GData.Turn.State = GTurn.TurnState.CLOSED;
                    }

                    // FirstStart is cleared before LCL starts, so status replies that arrive
                    // during or after the start skip the start sequence. The controller link is
                    // only started from this point.
                    FirstStart = false;

                    bool ok = LCL.Start();
                    Helper.Trace1(logger, "LCLayer started. Result = " + ok);
                }
            }
        }


        /// <summary>
        /// Handles device command completions. Item1 is the command code and Item3 the error code;
        /// Item2 is not read here. Codes 0x4D, 0x4E and any code without a case are ignored.
        /// </summary>
        private void ATMProc_OnCommandComplete(object sender, object e) {

            Tuple<int, int, int> t = (Tuple<int, int, int>)e;
            Helper.Trace1(logger, "CommandComplete: " + Helper.Hex(t.Item1) + ". Err code: " + Helper.Hex(t.Item3));

            switch (t.Item1) {
                // Completion of the payment command sent by LCLayer_OnStartActivation. The
                // controller's activation answer is held back until this arrives.
                case 0x5C: {
                        if (GData.CurrentOperation == OPERATION.ACTIVATION_IN_PROGRESS) {
                            if (t.Item3 == 0) {
                                //send ok
                                LCLayer.StartActivationResponseData d = new LCLayer.StartActivationResponseData(GData.Transaction);
                                // On success the controller gets both the activation answer and
                                // ActivationFinished. The activation is saved with the turn UUID,
                                // so OnGetStatus can match it to the turn after a restart.
                                LCL.SendStartActivationAnswer(LCLayer.AtmAdapterError.err_no_error, "Ok", d);
                                LCLayer.ActivationFinishedData afd = new LCLayer.ActivationFinishedData(GData.Transaction);
                                afd.status = 0;
                                LCL.ActivationFinished(afd);

                                GData.CurrentOperation = OPERATION.NONE;
                                GData.ATMStateCode = LCLayer.AtmStateCode.active_wait_for_payment;

                                LCLayer.ActivationFinishedDataEx ex = new LCLayer.ActivationFinishedDataEx(afd);
                                ex.turn_uuid = GData.Turn.UUID;
                                Helper.WriteXML(typeof(LCLayer.ActivationFinishedDataEx), ex);

                                // The status code is set locally to 8001 before a fresh status
                                // request, so deactivation checks see an active payment even
                                // before the device answers.
                                GData.LastStatus.AutomatStateCode = 8001;
                                Helper.Trace1(logger, "Set AutomatStateCode to 8001!");
                                ATMProc.GetStatus();

                            } else if (t.Item3 == 0x80) {
                                // A 0x80 reply waits 500 ms on the event thread and sends the
                                // payment again. CurrentOperation stays ACTIVATION_IN_PROGRESS, so
                                // the next completion comes back through this branch.
                                System.Threading.Thread.Sleep(500);
                                Helper.Trace1(logger, "Repeat payment.");
                                // With no transaction to repeat, the operation is reset without
                                // any answer to the controller.
                                if (GData.Transaction == null) {
                                    Helper.Trace1(logger, "Can't payment. GData.Transaction == null.");
                                    GData.CurrentOperation = OPERATION.NONE;
                                    return;
                                } else {
                                    bool ok = ATMProc.Payment(GData.Transaction.Class, GData.Transaction.Tariff);
                                    if (!ok) {
                                        LCL.SendStartActivationAnswer(LCLayer.AtmAdapterError.err_unknown, "Err", null);
                                        Helper.Trace1(logger, "Can't payment. ATMProc.Payment failed to send.");
                                        GData.CurrentOperation = OPERATION.NONE;
                                        return;
                                    }
                                }
                            } else {
                                LCL.SendStartActivationAnswer(LCLayer.AtmAdapterError.err_unknown, "ATM Error: " + t.Item3, null);
                                GData.CurrentOperation = OPERATION.NONE;
                                GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                            }
                        } else {
                            LCL.SendStartActivationAnswer(LCLayer.AtmAdapterError.err_unkn_phase, "Current operation is invalid", null);
                            GData.CurrentOperation = OPERATION.NONE;
                            GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                        }
                    }
                    break;
                // Completion of the device cancel sent during deactivation. The operation is reset
                // to NONE at the end of every branch.
                case 0x50: // cancel payment
                    {
                        if ((GData.CurrentOperation == OPERATION.DEACTIVATION_IN_PROGRESS)) {
                            if (t.Item3 == 0) {
                                LCL.SendResponse(LCLayer.AtmAdapterError.err_no_error, "Ok");
                                // The second argument is 3 when there is no controller transaction
                                // and 0 when there is one.
                                if (GData.Transaction == null) {
                                    LCL.DeactivationFinished(0, 3);
                                } else {
                                    LCL.DeactivationFinished(0, 0);
                                }
                                GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                            } else if (t.Item3 == 0x80) {
                                Helper.Trace1(logger, "0x80 answer. Can not to change/cancel payment.");
                                GData.ATMStateCode = LCLayer.AtmStateCode.active_wait_for_payment;
                                LCL.SendResponse(LCLayer.AtmAdapterError.err_unkn_phase, "Ok");
                            } else if (t.Item3 == 0x81) {
                                ATMProc.GetStatus();
                                Helper.Trace1(logger, "0x81 answer. Can not to change/cancel payment.");
                                GData.ATMStateCode = LCLayer.AtmStateCode.active_wait_for_payment;
                                LCL.SendResponse(LCLayer.AtmAdapterError.err_unkn_phase, "Ok");
                            } else {
                                LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Ok");
                                GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                            }
                        } else {
                            LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Err");
                            GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                        }
                        GData.CurrentOperation = OPERATION.NONE;
                    }
                    break;
                // A successful open does nothing here. The OpenSession report in
                // ATMProc_OnTurnStateChanged finishes the turn and resets the operation.
                case 0x4B: {
                        if (GData.CurrentOperation == OPERATION.OPENTURN) {
                            if (t.Item3 == 0) {

                            } else if (t.Item3 == 0x80) {
                                // As with payment, 0x80 waits 500 ms and repeats the command while
                                // CurrentOperation stays OPENTURN. Other errors reset the
                                // operation but leave ATMStateCode at turn_opening.
                                Thread.Sleep(500);
                                Helper.Trace1(logger, "Repeat open turn.");
                                bool ok = ATMProc.OpenTurn();
                                if (!ok) {
                                    GData.CurrentOperation = OPERATION.NONE;
                                    LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                                    Helper.Trace1(logger, "Can't open turn. ATMProc.OpenTurn failed to send.");
                                }
                            } else {
                                GData.CurrentOperation = OPERATION.NONE;
                                Helper.Trace1(logger, "Open turn error: " + t.Item3);
                                LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Err");
                            }
                        } else {
                            Helper.Trace1(logger, "Open turn answer in wrong state: " + GData.CurrentOperation.ToString());
                        }
                    }
                    break;
                case 0x4C:

                    // Mirrors the open-turn case. Success waits for the CloseSession report, and
                    // 0x80 repeats CloseTurn after 500 ms.
                    if (GData.CurrentOperation == OPERATION.CLOSETURN) {
                        if (t.Item3 == 0) {

                        } else if (t.Item3 == 0x80) {
                            Thread.Sleep(500);
                            Helper.Trace1(logger, "Repeat close turn.");
                            bool ok = ATMProc.CloseTurn();
                            if (!ok) {
                                GData.CurrentOperation = OPERATION.NONE;
                                LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                                Helper.Trace1(logger, "Can't turn close. ATMProc.CloseTurn failed to send.");
                            }
                        } else {
                            GData.CurrentOperation = OPERATION.NONE;
                            Helper.Trace1(logger, "Close turn error: " + t.Item3);
                            LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Err");
                        }
                    } else {
                        Helper.Trace1(logger, "Close turn answer in wrong state: " + GData.CurrentOperation.ToString());
                    }

                    break;
                case 0x4F:
                    // During deactivation, success reports DeactivationFinished. If a payment
                    // record is saved, it goes with code 1; otherwise code 0 is sent, or code 3
                    // when there is no transaction.
                    if ((GData.CurrentOperation == OPERATION.DEACTIVATION_IN_PROGRESS)) {
                        if (t.Item3 == 0) {
                            LCL.SendResponse(LCLayer.AtmAdapterError.err_no_error, "Ok");
                            if (GData.Transaction == null) {
                                LCL.DeactivationFinished(0, 3);
                            } else {
                                object obj;
                                bool b = Helper.ReadXML(typeof(LCLayer.PaymentCompleteData), out obj);
                                if (b) {
                                    LCLayer.PaymentCompleteData pcd = (LCLayer.PaymentCompleteData)obj;
                                    LCL.DeactivationFinished(0, 1, pcd);
                                } else
                                    LCL.DeactivationFinished(0, 0);
                            }
                            GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                        } else if (t.Item3 == 0x80) {
                            GData.ATMStateCode = LCLayer.AtmStateCode.active_wait_for_payment;
                            LCL.SendResponse(LCLayer.AtmAdapterError.err_unkn_phase, "Ok");
                        } else {
                            LCL.SendResponse(LCLayer.AtmAdapterError.err_unkn_phase, "Ok");
                            GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                            ATMProc.GetStatus();
                        }
                    } else {
                        // Outside deactivation, ATMStateCode is derived again from the last status
                        // code. The mapping is the one used at start, plus 63 mapping to
                        // atm_on_turn_off. Codes outside all these cases leave turn_on_waiting.
                        GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                        if (GData.LastStatus.AutomatStateCode == 63)
                            GData.ATMStateCode = LCLayer.AtmStateCode.atm_on_turn_off;
                        else if (GData.LastStatus.AutomatStateCode == 9)
                            GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                        else if ((GData.LastStatus.AutomatStateCode == 308) || (GData.LastStatus.AutomatStateCode == 8001)) {
                            GData.ATMStateCode = LCLayer.AtmStateCode.active_wait_for_payment;
                        } else if (((GData.LastStatus.AutomatStateCode >= 209) && (GData.LastStatus.AutomatStateCode <= 213)) || 
                                  ((GData.LastStatus.AutomatStateCode >= 304) && (GData.LastStatus.AutomatStateCode <= 308))) {
                            GData.ATMStateCode = LCLayer.AtmStateCode.active_payment_no_cancel;
                        }
                    }

                    GData.CurrentOperation = OPERATION.NONE;
                    break;
                case 0x4D: {
                    }
                    break;
                case 0x4E:
                    break;

            }
        }

        /// <summary>
        /// Handles device transaction updates. Every update is acknowledged to the device first,
        /// even one that is discarded because another operation is running.
        /// </summary>
        void ATMProc_OnTransactionChanged(object sender, object e) {
            ATMProcessor.TRANSACTIONINFO ti = (ATMProcessor.TRANSACTIONINFO)e;
            Transaction t = ti.transaction;
            Helper.Trace1(logger, "OnTransactionChanged. SessionState = " + t.SessionState);

            if (GData.CurrentOperation!=OPERATION.NONE) {
                Helper.Trace1(logger, "Skip transaction!!! Invalid state!!!!!!!"); 
                ATMProc.SendAnswer(ti.packnum, ti.command, ti.senderid);
                return;
            }

            ATMProc.SendAnswer(ti.packnum, ti.command, ti.senderid);

            // An interim Payment update is saved with status -2, which GetLastTransaction reports
            // as completed 0. Only the cash added since the previous update goes into the progress
            // message.
            if (t.SessionState == (int)SESSIONSTATE.Payment) {
                LCLayer.PaymentCompleteData pcd = new LCLayer.PaymentCompleteData();
                pcd.cash_tendered = (int)t.AcceptedCash;
                DateTime dt = Helper.GetDateTime(t.Datetime).ToUniversalTime();
                string strdt = Helper.GetISOTime(dt);
                pcd.dt = strdt;
                pcd.fn_serial = GData.fn_serial;
                pcd.kkt_serial = GData.kkt_serial;
                pcd.mop_observe_code = 0;
                pcd.mop_type = t.SessionType == (int)SESSIONTYPE.CashPayment ? 1 : (t.SessionType == (int)SESSIONTYPE.BankCardPayment ? 12 : 0);
                pcd.receipt_number = t.ReceiptNumber;
                pcd.status = -2;
                pcd.tariff = (int)t.Amount;
                pcd.transaction_uuid = t.GUID.ToString();
                pcd.turn_uuid = GData.Turn.UUID;
                pcd.vehicle_class = t.TransportClass;

                // Without a controller transaction, the whole tendered amount counts as new. With
                // one, the difference from LastAcceptedCash is used. Example: 100 then 300 gives
                // 200.
                int deltacash = pcd.cash_tendered;

                if (GData.Transaction != null) {
                    deltacash = pcd.cash_tendered - GData.Transaction.LastAcceptedCash;

                    GData.Transaction.LastAcceptedCash = pcd.cash_tendered;
                    GData.Transaction.PaymentStat = pcd.status;
                }

                Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), pcd);
                SendPaymentProgress(t, deltacash);
                ATMProc.GetStatus();
            } else {
                // Final updates need the controller transaction for the tariff and vehicle data.
                // Each final update is remembered and saved before the duplicate check, duplicates
                // included.
                if (GData.Transaction == null) {
                    Helper.Error1(logger, "Current transaction is abcent.");
                    return;
                }

                CurrentTransaction = t;
                Helper.WriteXML(typeof(Transaction), t);

                // проверка на дублирование транзакции 
                if (LastCompleteTransaction?.GUID == t?.GUID) {
                    Helper.Error1(logger, "Dublicate transaction " + t?.GUID);
                } else if ((t.SessionState == (int)SESSIONSTATE.ClosedSuccessful) || (t.SessionState == (int)SESSIONSTATE.NonCriticalFailure)) {
                    LCLayer.PaymentCompleteData pcd = new LCLayer.PaymentCompleteData();
                    // Change due is the accepted cash minus the controller tariff. Example: 500
                    // accepted against a tariff of 350 gives 150.
                    pcd.cash_change_due = (int)(t.AcceptedCash - GData.Transaction.Tariff);
                    pcd.cash_change_given = (int)t.DispensedCash;
                    pcd.cash_tendered = (int)t.AcceptedCash;
                    DateTime dt = Helper.GetDateTime(t.Datetime).ToUniversalTime();
                    string strdt = Helper.GetISOTime(dt);
                    pcd.dt = strdt;
                    pcd.fn_serial = GData.fn_serial;
                    pcd.kkt_serial = GData.kkt_serial;
                    pcd.mop_observe_code = 0;
                    pcd.mop_type = GData.Transaction.MOPType = t.SessionType == (int)SESSIONTYPE.CashPayment ? 1 : (t.SessionType == (int)SESSIONTYPE.BankCardPayment ? 12 : 0);
                    pcd.receipt_number = t.ReceiptNumber;
                    pcd.status = 0;
                    pcd.tariff = (int)t.Amount;
                    pcd.tariff_description = GData.Transaction.TariffDescription;
                    pcd.tariff_mod_description = GData.Transaction.TariffModDescription;
                    pcd.tariff_mod_table_version = GData.Transaction.TariffModTableVersion;
                    pcd.tariff_table_version = GData.Transaction.TariffTableVersion;
                    pcd.transaction_uuid = t.GUID.ToString();
                    pcd.turn_uuid = GData.Turn.UUID;
                    pcd.vehicle_class = t.TransportClass;
                    pcd.vehicle_uuid = GData.Transaction.VehicleUUID;
                    pcd.shelf = GData.shelf;

                    // Bank data is copied only for card payments (type 12), and the slip is always
                    // empty.
                    if ((t.BankData != null) && (pcd.mop_type == 12)) {
                        pcd.auth_number = t.BankData.AuthorizationID;
                        pcd.card_id = t.BankData.CardNumber;
                        pcd.rrn = t.BankData.RRN;
                        pcd.terminal_id = t.BankData.TerminalID;
                        pcd.slip = "";
                    };

                    // The completed record is saved before the send, so GetLastTransaction can
                    // report it even if the link is down.
                    Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), pcd);

                    int deltacash = pcd.cash_tendered;
                    if (GData.Transaction != null) {
                        deltacash = pcd.cash_tendered - GData.Transaction.LastAcceptedCash;

                        GData.Transaction.LastAcceptedCash = pcd.cash_tendered;
                        GData.Transaction.PaymentStat = pcd.status;
                    }
                    SendPaymentProgress(t, deltacash);

                    // The transaction is cleared and recorded for the duplicate check only after a
                    // send. Without a link, the same GUID can be processed again by a later
                    // update.
                    if (LCL.Connected) {
                        LCL.PaymentComplete(pcd);
                        GData.Transaction = null;
                        LastCompleteTransaction = t;
                    } else {
                        Helper.Trace1(logger, "Нет соединения с КП.");
                    }
                } else
                if (((t.SessionState == (int)SESSIONSTATE.CanceledSuccessful) || (t.SessionState == (int)SESSIONSTATE.CanceledWithError)) && ((t.SessionType == (int)SESSIONTYPE.BankCardPayment) || (t.SessionType == (int)SESSIONTYPE.CashPayment))) {
                    LCLayer.PaymentCompleteData pcd = new LCLayer.PaymentCompleteData();
                    DateTime dt = Helper.GetDateTime(t.Datetime).ToUniversalTime();
                    string strdt = Helper.GetISOTime(dt);

                    pcd.dt = strdt;
                    pcd.fn_serial = GData.fn_serial;
                    pcd.kkt_serial = GData.kkt_serial;
                    pcd.mop_observe_code = t.SessionType == (int)SESSIONTYPE.BankCardPayment ? 4 : 105;
                    pcd.mop_type = GData.Transaction.MOPType = t.SessionType == (int)SESSIONTYPE.CashPayment ? 1 : (t.SessionType == (int)SESSIONTYPE.BankCardPayment ? 12 : 0);
                    pcd.status = 1;
                    pcd.transaction_uuid = t.GUID.ToString();
                    pcd.turn_uuid = GData.Turn.UUID;
                    pcd.vehicle_class = t.TransportClass;
                    pcd.vehicle_uuid = GData.Transaction.VehicleUUID;
                    pcd.tariff = (int)t.Amount;
                    pcd.cash_tendered = (int)t.AcceptedCash;
                    pcd.shelf = GData.shelf;

                    if ((t.BankData != null) && (pcd.mop_type == 12)) {
                        pcd.auth_number = t.BankData.AuthorizationID;
                        pcd.card_id = t.BankData.CardNumber;
                        pcd.rrn = t.BankData.RRN;
                        pcd.terminal_id = t.BankData.TerminalID;
                        pcd.slip = "";
                    };

                    Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), pcd);

                    int deltacash = pcd.cash_tendered;
                    if (GData.Transaction != null) {
                        deltacash = pcd.cash_tendered - GData.Transaction.LastAcceptedCash;

                        GData.Transaction.LastAcceptedCash = pcd.cash_tendered;
                        GData.Transaction.PaymentStat = pcd.status;
                    }
                    SendPaymentProgress(t, deltacash);

                    if (LCL.Connected) {
                        LCL.PaymentComplete(pcd);
                        GData.Transaction = null;
                        LastCompleteTransaction = t;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a cancel report from the controller transaction rather than from device data,
        /// using the current UTC time. GData.Transaction must be non-null, which
        /// ATMProc_OnCancelPayment checks.
        /// </summary>
        void CancelPayment() {
            Helper.Trace1(logger, "CancelPayment");

            LCLayer.PaymentCompleteData pcd = new LCLayer.PaymentCompleteData();

            DateTime dt = DateTime.UtcNow;
            string strdt = Helper.GetISOTime(dt);

            pcd.dt = strdt;
            pcd.fn_serial = GData.fn_serial;
            pcd.kkt_serial = GData.kkt_serial;
            pcd.status = 1;
            pcd.transaction_uuid = GData.Transaction.UUID;
            pcd.turn_uuid = GData.Turn.UUID;
            pcd.vehicle_class = GData.Transaction.Class;
            pcd.vehicle_uuid = GData.Transaction.VehicleUUID;

            // CurrentTransaction is null from activation until a final device update arrives. In
            // that case the progress message carries zeros.
            SendPaymentProgress(CurrentTransaction);

            pcd.mop_type = GData.Transaction.MOPType;
            GData.Transaction.PaymentStat = pcd.status;
            // Observe code 4 goes with MOPType 12 or 0, and 105 with any other type.
            if ((GData.Transaction.MOPType == 12) || (GData.Transaction.MOPType == 0))
                pcd.mop_observe_code = 4;
            else
                pcd.mop_observe_code = 105;
            pcd.tariff = GData.Transaction.Tariff;
            pcd.shelf = GData.shelf;

            // The transaction is cleared before the send and the record saved after it. Without a
            // link, nothing is sent or saved and the transaction is kept.
            if (LCL.Connected) {
                GData.Transaction = null;
                LCL.PaymentComplete(pcd);
                Helper.WriteXML(typeof(LCLayer.PaymentCompleteData), pcd);
            } else {
                Helper.Error1(logger, "Can't send PaymentComplete.");
            }
        }

        private void ATMProc_OnCancelPayment(object sender, object e) {
            Helper.Trace1(logger, "OnCancelPayment");
            if (GData.Transaction != null) {
                CancelPayment();
            } else {
                Helper.Error1(logger, "No transaction.");
            }
        }

        /// <summary>
        /// Refreshes the device status whenever the processor can send, then turns a device state
        /// into GData's error fields. Limit-based codes run from 0xFF01 to 0xFF04.
        /// </summary>
        private void ATMProc_OnDeviceStateChanged(object sender, object e) {
            if (ATMProc.IsReadyToSend()) ATMProc.GetStatus();

            if (e != null) {
                DeviceState ds = (DeviceState)e;
                Helper.Trace1(logger, ds.DeviceName + ": Error Code=" + ds.ErrorCode + ", Error Type=" + ds.ErrorType + ". Desc=" + ds.Description);

                // A changed error from "APP" replaces GData's error and returns. An unchanged one
                // goes on through the limit checks below.
                if (ds.DeviceName == "APP") {
                    if ((GData.ErrorCode != ds.ErrorCode) || ((byte)GData.ErrorType != (byte)ds.ErrorType)) {
                        GData.ErrorCode = ds.ErrorCode;
                        GData.ErrorType = (ErrorType)(byte)ds.ErrorType;
                        GData.ErrorDescription = ds.Description;
                        if (LCL.Connected) LCL.ErrorStatusChanged();
                        return;
                    }
                }

                ErrorType t = ErrorType.NoError;
                string descr = string.Empty;
                int ec = 0;
                Helper.Trace1(logger, "Money in device = " + ds.MoneyInDevice);

                if (config != null) {
                    if (config.IsAcceptor(ds.DeviceName)) {
                        Helper.Error1(logger, "Acceptor");
                        DeviceState dsa = GData.DeviceStates[ds.DeviceName.ToUpper()];
                        if (dsa == null) return;

                        Limit l = config.GetAcceptorLimit(dsa.DeviceName);
                        if (l == null) return;

                        int qty = 0;
                        bool iscoin = false;

                        // Acceptor quantities are summed over all nominals, and iscoin takes the
                        // last unit's flag. Example: WarnQuantity 800, ErrorQuantity 1000 and a
                        // total of 850 give 0xFF02 with a warning.
                        foreach (CashUnits um in dsa.MoneyByNominal) {
                            qty += um.quantity;
                            iscoin = um.isCoinUnit;
                        }

                        if (qty >= l.ErrorQuantity) {
                            ec = 0xFF01;
                            t = ErrorType.DeviceError;
                            descr += "Критически много " + (iscoin ? "монет" : "купюр") + ".\r\n";
                        } else
                        if (qty >= l.WarnQuantity) {
                            ec = 0xFF02;
                            descr += "Много " + (iscoin ? "монет" : "купюр") + ".\r\n";
                            if (t == ErrorType.NoError) t = ErrorType.DeviceWarning;
                        } else Helper.Error1(logger, "Acceptor ok.");
                    } else {
                        Helper.Error1(logger, "Dispenser");
                        DeviceState dsa = GData.DeviceStates[ds.DeviceName.ToUpper()];
                        if (dsa == null) return;

                        foreach (CashUnits um in dsa.MoneyByNominal) {
                            Limit l = config.GetDispenserLimit(dsa.DeviceName, um.nominal);
                            if (l != null) {
                                // The error test comes first. A unit at or below ErrorQuantity
                                // reports 0xFF04, one above it but at or below WarnQuantity
                                // 0xFF03. ec keeps the code of the last matching unit, while
                                // descr collects all of them.
                                if (um.quantity <= l.ErrorQuantity) {
                                    ec = 0xFF04;
                                    descr += "Критически мало " + (um.isCoinUnit ? "монет" : "купюр") + " номинала " + (int)(um.nominal / 100) + " руб \r\n";
                                    t = ErrorType.DeviceError;
                                } else if (um.quantity <= l.WarnQuantity) {
                                    ec = 0xFF03;
                                    descr += "Мало " + (um.isCoinUnit ? "монет" : "купюр") + " номинала " + (int)(um.nominal / 100) + " руб \r\n";
                                    if (t == ErrorType.NoError) t = ErrorType.DeviceWarning;
                                } else Helper.Error1(logger, "Dispenser ok.");
                            }
                        }
                    }
                }

                // Limit results replace GData's error only when it is 0 or already a limit code,
                // so a different device error set by "APP" is kept. The controller is notified
                // only when the code itself changes, not when only the text changes.
                if ((GData.ErrorCode == 0) || ((GData.ErrorCode >= 0xFF01) && (GData.ErrorCode <= 0xFF04))) {
                    if (GData.ErrorCode != ec) {
                        GData.ErrorCode = ec;
                        GData.ErrorType = t;
                        GData.ErrorDescription = descr;
                        if (LCL.Connected) LCL.ErrorStatusChanged();
                        Helper.Trace1(logger, descr);
                    }
                }
            }
        }

        private void ATMProc_OnGetDeviceType(object sender, object e) {
            if (FirstStart) {
                ATMProc.GetStatus();
            }
        }

        /// <summary>
        /// On a connect during the start sequence, the ATM state code saved at the last disconnect
        /// is restored and the device type is requested. On disconnect, the link is stopped, the
        /// transaction and operation are dropped, the state code is saved and the start sequence is
        /// re-armed.
        /// </summary>
        private void ATMProc_OnConnectStateChanged(object sender, object e) {
            if (FirstStart && ((bool)e)) {
                object obj;
                if (Helper.ReadXML(typeof(LCLayer.AtmStateCode), out obj)) GData.ATMStateCode = (LCLayer.AtmStateCode)obj;
                ATMProc.GetDeviceType(DateTime.Now);
            }

            if (!((bool)e)) {
                FirstStart = true;
                LCL.Stop();
                GData.Transaction = null;
                GData.CurrentOperation = OPERATION.NONE;
                Helper.WriteXML(typeof(LCLayer.AtmStateCode), GData.ATMStateCode);
            }
        }

        /// <summary>
        /// Claims the operation gate and retries GetStatus once a second until the send succeeds,
        /// blocking the calling thread. If another operation is running, it only logs.
        /// </summary>
        void RunCommand(OPERATION op) {
            if (GData.CurrentOperation != OPERATION.NONE) {
                Helper.Trace1(logger, "RUN COMMAND with incorrect state!!!!!!!!!!!!!!!!! (" + GData.CurrentOperation + ")");
            } else {
                GData.CurrentOperation = op;

                while (!ATMProc.GetStatus()) {
                    Helper.Trace1(logger, "Repeat GetStatus");
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Answers from the saved open-turn report. Without one, the answer is err_unknown with an
        /// empty report, and it is sent only while connected.
        /// </summary>
        private void LCLayer_OnGetLastOpeningTurnReport(object sender, object e) {
            LCLayer.LastOpeningTurnReportData lotrd = new LCLayer.LastOpeningTurnReportData();
            object xobj;
            bool ok = Helper.ReadXML(typeof(LCLayer.OpenTurnFinishedData), out xobj);
            string answer = "Ok";
            LCLayer.AtmAdapterError err = LCLayer.AtmAdapterError.err_no_error;

            if (ok) {
                var x = (LCLayer.OpenTurnFinishedData)xobj;

                lotrd.action_cause = 0;
                lotrd.cash = x.cash;
                lotrd.completed = 1;
                lotrd.ext = x.ext;
                lotrd.fn_serial = x.fn_serial;
                lotrd.kkt_serial = x.kkt_serial;
                lotrd.money = x.money;
                lotrd.noncash = x.noncash;
                lotrd.opening_finished_dt = x.opening_finished_dt;
                lotrd.opening_started_dt = x.opening_started_dt;
                lotrd.report_receipt_number = x.report_receipt_number;
                lotrd.return_cash = x.return_cash;
                lotrd.return_noncash = x.return_noncash;
                lotrd.status = x.status;
                lotrd.turn_index = x.turn_index;
                lotrd.turn_uuid = x.turn_uuid;
            } else {
                answer = "Err";
                err = LCLayer.AtmAdapterError.err_unknown;
            }

            if (LCL.Connected) LCL.SendLastOpeningTurnReport(err, answer, lotrd);
        }
        private void LCLayer_OnGetLastClosingTurnReport(object sender, object e) {
            LCLayer.LastClosingTurnReportData lctrd = new LCLayer.LastClosingTurnReportData();
            object xobj;
            bool ok = Helper.ReadXML(typeof(LCLayer.ClosingTurnFinishedData), out xobj);
            string answer = "Ok";
            LCLayer.AtmAdapterError err = LCLayer.AtmAdapterError.err_no_error;

            if (ok) {
                var x = (LCLayer.ClosingTurnFinishedData)xobj;

                lctrd.action_cause = 0;
                lctrd.cash = x.cash;
                lctrd.completed = 1;
                lctrd.ext = x.ext;
                lctrd.first_sale_receipt_number = x.first_sale_receipt_number;
                lctrd.fn_serial = x.fn_serial;
                lctrd.kkt_serial = x.kkt_serial;
                lctrd.last_sale_receipt_number = x.last_sale_receipt_number;
                lctrd.money = x.money;
                lctrd.noncash = x.noncash;
                // The reply type has only opening_* time fields, so the closing start and end
                // times are placed there.
                lctrd.opening_finished_dt = x.closing_finished_dt;
                lctrd.opening_started_dt = x.closing_started_dt;
                lctrd.report_receipt_number = x.report_receipt_number;
                lctrd.return_cash = x.return_cash;
                lctrd.return_noncash = x.return_noncash;
                lctrd.status = x.status;
                lctrd.turn_index = x.turn_index;
                lctrd.turn_uuid = x.turn_uuid;
            } else {
                answer = "Err";
                err = LCLayer.AtmAdapterError.err_unknown;
            }

            if (LCL.Connected) LCL.SendLastClosingTurnReport(err, answer, lctrd);
        }
        /// <summary>
        /// The turn id is the event argument's string. A request is refused while a turn open is
        /// running, when the turn is already open, or when any other operation is running. The
        /// first two use one code when the id equals the current turn UUID and another when it
        /// differs. Otherwise the opening time and UUID are recorded before the device command, and
        /// only a successful send sets OPENTURN.
        /// </summary>
        private void LCLayer_OnStartOpeningTurn(object sender, object e) {
            string turnid = e.ToString();
            Helper.Trace1(logger, "Start opening turn. # " + turnid);

            if ((GData.CurrentOperation == OPERATION.OPENTURN_IN_PROGRESS) || (GData.CurrentOperation == OPERATION.OPENTURN)) {
                LCL.SendResponse((turnid == GData.Turn?.UUID) ? LCLayer.AtmAdapterError.err_unkn_phase : LCLayer.AtmAdapterError.err_oper_not_supp, "Error");
                Helper.Trace1(logger, "Can't open turn. Invalid state.");
            } else
            if ((GData.CurrentOperation == OPERATION.NONE) && (GData.Turn?.State == GTurn.TurnState.OPEN)) {
                LCL.SendResponse((turnid == GData.Turn?.UUID) ? (LCLayer.AtmAdapterError)(-4) : (LCLayer.AtmAdapterError)(-5), "Error");
                Helper.Trace1(logger, "Can't open turn. Invalid turn state. Current operation = " + GData.CurrentOperation.ToString() + " turn state = " + GData.Turn?.State.ToString());
            } else if (GData.CurrentOperation != OPERATION.NONE) {
                LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                Helper.Trace1(logger, "Can't open turn. Current operation is: " + GData.CurrentOperation.ToString());
            } else {
                GData.Turn.OpeningDT = Helper.GetISOTime(DateTime.Now);
                GData.Turn.UUID = turnid;

                bool ok = ATMProc.OpenTurn();
                if (!ok) {
                    LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                    Helper.Trace1(logger, "Can't open turn. ATMProc.OpenTurn failed to send.");
                } else {
                    LCL.SendResponse(LCLayer.AtmAdapterError.err_no_error, "Ok");

                    GData.CurrentOperation = OPERATION.OPENTURN;
                    GData.ATMStateCode = LCLayer.AtmStateCode.turn_opening;
                }
            }
        }

        /// <summary>
        /// Same checks as opening, but against a closed turn. The turn UUID is not replaced, so the
        /// close applies to the turn already stored.
        /// </summary>
        private void LCLayer_OnStartClosingTurn(object sender, object e) {
            string turnid = e.ToString();
            Helper.Trace1(logger, "Start closing turn. # " + turnid);


            if ((GData.CurrentOperation == OPERATION.CLOSETURN_IN_PROGRESS) || (GData.CurrentOperation == OPERATION.CLOSETURN)) {
                LCL.SendResponse((turnid == GData.Turn?.UUID) ? LCLayer.AtmAdapterError.err_unkn_phase : LCLayer.AtmAdapterError.err_oper_not_supp, "Error");
                Helper.Trace1(logger, "Can't close turn. Invalid state.");
            } else
            if ((GData.CurrentOperation == OPERATION.NONE) && (GData.Turn?.State == GTurn.TurnState.CLOSED)) {
                LCL.SendResponse((turnid == GData.Turn?.UUID) ? (LCLayer.AtmAdapterError)(-4) : (LCLayer.AtmAdapterError)(-5), "Error");
                Helper.Trace1(logger, "Can't close turn. Invalid turn state.");
            } else if (GData.CurrentOperation != OPERATION.NONE) {
                LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                Helper.Trace1(logger, "Can't close turn. Current operation is: " + GData.CurrentOperation.ToString());
            } else {
                GData.Turn.ClosingDT = Helper.GetISOTime(DateTime.Now);

                bool ok = ATMProc.CloseTurn();

                if (!ok) {
                    LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                    Helper.Trace1(logger, "Can't turn close. ATMProc.CloseTurn failed to send.");
                } else {
                    LCL.SendResponse(LCLayer.AtmAdapterError.err_no_error, "Ok");

                    GData.CurrentOperation = OPERATION.CLOSETURN;
                    GData.ATMStateCode = LCLayer.AtmStateCode.turn_closing;
                }
            }
        }

        /// <summary>
        /// Starts a payment only when idle with an open turn. A new controller transaction is
        /// created with a fresh GUID and the request's tariff and vehicle data. The Ok answer is
        /// sent later from the 0x5C completion.
        /// </summary>
        private void LCLayer_OnStartActivation(object sender, object e) {
            if ((GData.CurrentOperation != OPERATION.NONE) || (GData.Turn?.State != GTurn.TurnState.OPEN)) {
                LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                Helper.Trace1(logger, "Can't start activation. Invalid state. Current operation = " + GData.CurrentOperation.ToString() + " turn state = " + GData.Turn?.State.ToString());
            } else {
                LCLayer.StartActivationRequestData sard = (LCLayer.StartActivationRequestData)e;

                GData.Transaction = new GTransaction();
                GData.Transaction.dt = Helper.GetISOTime(DateTime.Now);
                GData.Transaction.UUID = System.Guid.NewGuid().ToString();
                GData.Transaction.Tariff = sard.tariff;
                GData.Transaction.TariffDescription = sard.tariff_description;
                GData.Transaction.TariffModDescription = sard.tariff_mod_description;
                GData.Transaction.TariffTableVersion = sard.tariff_table_version;
                GData.Transaction.TariffModTableVersion = sard.tariff_mod_table_version;
                GData.Transaction.Class = sard.vehicle_class;
                GData.Transaction.VehicleUUID = sard.vehicle_uuid;
                // The device transaction of an earlier vehicle must not fill in this one's cancel.
                CurrentTransaction = null;

                // Deleting the saved payment record keeps GetLastTransaction and deactivation from
                // reading the previous vehicle's result.
                Helper.RemoveXML(typeof(LCLayer.PaymentCompleteData));

                bool ok = ATMProc.Payment(GData.Transaction.Class, GData.Transaction.Tariff);
                // On a failed send, the new GData.Transaction stays set while CurrentOperation
                // remains NONE.
                if (!ok) {
                    LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                    Helper.Trace1(logger, "Can't payment. ATMProc.Payment failed to send.");
                } else {
                    GData.CurrentOperation = OPERATION.ACTIVATION_IN_PROGRESS;
                    GData.ATMStateCode = LCLayer.AtmStateCode.dev_activation;
                }
            }
        }

        /// <summary>
        /// Picks a device action from the last status code. Codes 210 and 302 to 308 cancel the
        /// payment. Codes 212 and 301 are refused. Any other code either finishes at once, using
        /// the saved payment record, or sets the amount to 0. Commands that were sent leave
        /// DEACTIVATION_IN_PROGRESS, and the reply comes from the 0x50 or 0x4F completion.
        /// </summary>
        private void LCLayer_OnStartDeactivation(object sender, object e) {
            Helper.Trace1(logger, "OnStartDeactivation. Automat code = " + GData.LastStatus.AutomatStateCode);

            if ((GData.CurrentOperation != OPERATION.NONE) || (GData.Turn?.State != GTurn.TurnState.OPEN)) {
                LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                Helper.Trace1(logger, "Can't start deactivation. Invalid state.");
            } else if (GData.Transaction != null) {
                if ((GData.LastStatus.AutomatStateCode == 210) || ((GData.LastStatus.AutomatStateCode >= 302) && (GData.LastStatus.AutomatStateCode <= 308))) {
                    Helper.Trace1(logger, "Cancel payment. Money was accepted. Deactivation!");
                    bool ok = ATMProc.CancelPayment(null);
                    if (!ok) {
                        LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                        Helper.Trace1(logger, "Can't cancel payment. ATMProc.CancelPayment failed to send.");
                        return;
                    }
                } else {
                    if ((GData.LastStatus.AutomatStateCode == 212) || (GData.LastStatus.AutomatStateCode == 301)) {
                        Helper.Trace1(logger, "Can not deactivation!");
                        GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                        GData.CurrentOperation = OPERATION.NONE;
                        LCL.SendResponse(LCLayer.AtmAdapterError.err_unkn_phase, "Deactivation failed. ATM is busy.");
                        return;
                    } else {
                        Helper.Trace1(logger, "Cancel?. Deactivation!!!");

                        object xobj;
                        // The saved record counts only if its vehicle UUID matches the current
                        // transaction's; otherwise it is ignored.
                        bool xok = Helper.ReadXML(typeof(LCLayer.PaymentCompleteData), out xobj);
                        LCLayer.PaymentCompleteData xpcd = null;
                        if (xok) {
                            xpcd = (LCLayer.PaymentCompleteData)xobj;
                            Helper.Trace1(logger, "Read PaymentCompleteData file. v_uuid = " + xpcd.vehicle_uuid);
                            if ((GData.Transaction != null) && (GData.Transaction.VehicleUUID != null)) {
                                Helper.Trace1(logger, "Current v_uuid = " + GData.Transaction.VehicleUUID);
                                if (xpcd.vehicle_uuid != GData.Transaction.VehicleUUID) xpcd = null;
                            } else xpcd = null;
                        }
                        
                        if (xpcd != null && xpcd.mop_observe_code == 105) {
                            Helper.Trace1(logger, "MOP observe code = 105. Deactivate.");
                            GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                            GData.CurrentOperation = OPERATION.NONE;
                            LCL.SendResponse(LCLayer.AtmAdapterError.err_no_error, "Ok");
                            // The interval is in milliseconds, so 0.5 fires about every half
                            // millisecond. AutoReset is on by default, so the timer keeps firing
                            // until LCL is connected, then stops itself and sends
                            // DeactivationFinished(0, 3) once; a callback already queued finds it
                            // stopped. This lets the reply go out after the response even while
                            // the link is down.
                            System.Timers.Timer t = new System.Timers.Timer(0.5);
                            t.Elapsed += (s, ea) => { lock (t) if (t.Enabled && LCL.Connected) { t.Stop(); LCL.DeactivationFinished(0, 3); } };
                            t.Start();
                            return;
                        } else {
                            Helper.Trace1(logger, "Change amount to 0. Deactivation!");

                            // The third argument is 0, which matches the log text about changing
                            // the amount to 0.
                            bool ok = ATMProc.ChangeVehicleType(null, GData.Transaction.Class, 0);
                            if (!ok) {
                                LCL.SendResponse(LCLayer.AtmAdapterError.err_unknown, "Error");
                                Helper.Trace1(logger, "Can't change vehicle type. ATMProc.ChangeVehicleType failed to send.");
                                return;
                            }
                        }
                    }
                }

                GData.CurrentOperation = OPERATION.DEACTIVATION_IN_PROGRESS;
                GData.ATMStateCode = LCLayer.AtmStateCode.dev_deactivation;
            } else {
                // With no transaction, the request is answered Ok at once. The deferred finish
                // sends code 0 only if the saved record has observe code 105 and no cash tendered,
                // and code 3 otherwise. Here the record is not checked against a vehicle UUID.
                GData.CurrentOperation = OPERATION.NONE;

                object xobj;
                bool xok = Helper.ReadXML(typeof(LCLayer.PaymentCompleteData), out xobj);
                LCLayer.PaymentCompleteData pcd = null;
                if (xok) {
                    pcd = (LCLayer.PaymentCompleteData)xobj;
                    Helper.Trace1(logger, "Read PaymentCompleteData file. v_uuid = " + pcd.vehicle_uuid);
                }

                GData.ATMStateCode = LCLayer.AtmStateCode.turn_on_waiting;
                LCL.SendResponse(LCLayer.AtmAdapterError.err_no_error, "Ok");
                // Same deferral as the timer above, so DeactivationFinished goes out after the Ok
                // response once the link is connected.
                System.Timers.Timer t = new System.Timers.Timer(0.5);
                t.Elapsed += (s, ea) => {
                    lock (t) if (t.Enabled && LCL.Connected) {
                        t.Stop();
                        if (pcd != null && pcd.mop_observe_code == 105 && pcd.cash_tendered == 0) {
                            Helper.Trace1(logger, "DeactivationFinished(0, 0)");
                            LCL.DeactivationFinished(0, 0);
                        } else {
                            Helper.Trace1(logger, "DeactivationFinished(0, 3)");
                            LCL.DeactivationFinished(0, 3);
                        }
                    }
                };
                t.Start();
            }
        }

        /// <summary>
        /// Sends no immediate response. Only PostDeactivationFinished(0) is sent, through the same
        /// timer deferral, once LCL is connected.
        /// </summary>
        private void LCLayer_OnStartPostDeactivation(object sender, object e) {
            System.Timers.Timer t = new System.Timers.Timer(0.5);
            t.Elapsed += (s, ea) => { lock (t) if (t.Enabled && LCL.Connected) { t.Stop(); LCL.PostDeactivationFinished(0); } };
            t.Start();
        }

        /// <summary>
        /// Returns the saved payment record as a dictionary with a "completed" flag. The flag is 0
        /// for a status of -2, which an interim Payment update writes, and 1 otherwise. With no
        /// record, an empty record with completed 1 is sent. The reply always carries err_no_error
        /// and does not check LCL.Connected.
        /// </summary>
        private void LCLayer_OnGetLastTransaction(object sender, object e) {
            Dictionary<string, object> dic;
            object obj;

            if (Helper.ReadXML(typeof(LCLayer.PaymentCompleteData), out obj)) {
                LCLayer.PaymentCompleteData pcd = (LCLayer.PaymentCompleteData)obj;
                dic = Helper.GetDic(pcd);
                dic.Add("completed", pcd.status == -2 ? 0 : 1);
                LCL.SendResponse(LCLayer.AtmAdapterError.err_no_error, "Ok", dic);
            } else {
                LCLayer.PaymentCompleteData pcd = new LCLayer.PaymentCompleteData();
                dic = Helper.GetDic(pcd);
                dic.Add("completed", 1);
                LCL.SendResponse(LCLayer.AtmAdapterError.err_no_error, "Ok", dic);
            }
        }

        /// <summary>
        /// Subscribed in the constructor but takes no action.
        /// </summary>
        private void LCLayer_OnDisconnect(object sender, object e) {
        }

        /// <summary>
        /// Subscribed in the constructor but takes no action.
        /// </summary>
        private void LCLayer_OnLCCommand(object sender, object e) {
        }
    }
}
