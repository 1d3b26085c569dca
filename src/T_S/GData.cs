/*
 * Holds process-wide state in static fields: turn and transaction records; the per-device state
 * map, latest report and version data that ATMProcessor writes; and status and error values. The
 * static constructor creates the map, the report, the version data and a turn with an empty UUID.
 * Transaction and LastStatus stay null until something assigns them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using NLog;
using CYSAREX;

namespace T_S
{
    public class GTurn
    {
        public enum TurnState
        {
            OPEN,
            CLOSED,
            OPENING,
            CLOSING,
            UNKNOWN
        }
        public string UUID;
        public string OpeningDT;
        public string OpenDT;
        public string ClosingDT;
        public string CloseDT;
        public long Cash;
        public long NonCash;
        public long ReturnCash;
        public long ReturnNonCash;
        public int TurnIndex;
        public int FirstReceiptNumber;
        public int LastReceiptNumber;
        /// <summary>
        /// Stays UNKNOWN until a state is assigned.
        /// </summary>
        public TurnState State = TurnState.UNKNOWN;



    }

    public class GTransaction
    {
        public string dt;
        public string UUID;
        public string VehicleUUID;
        public int Class;
        public int Tariff;
        public string TariffDescription;
        public string TariffModDescription;
        public string TariffTableVersion;
        public string TariffModTableVersion;
        public int MOPType; //способ оплаты (наличная, безнал)
        public string StartPaymentActivationDT;
        public int PaymentStat;
        public int LastAcceptedCash;
    }

    static class GData
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public static GTurn Turn;
        public static GTransaction Transaction;
        public static int Version = 20500;
        
        /// <summary>
        /// Keyed by upper-case device name. ATMProcessor writes to it from socket callback threads
        /// when 0x5B requests and 0x46 answers arrive.
        /// </summary>
        public static Dictionary<string, DeviceState> DeviceStates;
        public static Report LastReport;
        public static VersionData VersionData;
        public static TerminalState LastStatus;
        public static string kkt_serial = "0488310005005804"; //серийник
        public static string fn_serial = "99991234567890";
        public static string shelf = "lower";
        public static LCLayer.AtmStateCode ATMStateCode = LCLayer.AtmStateCode.after_reinit;
        /// <summary>
        /// 0x07 has all three bits set (1 | 2 | 4).
        /// </summary>
        public static int PaymentReady = 0x07; // 1 - купюроприемник ok; 2 - считыватель qr/штрих ok; 4 - ЭМВ ok
        public static string ErrorDescription = "";
        public static ErrorType ErrorType = ErrorType.NoError;
        public static int ErrorCode = 0;
        private static OPERATION _CurrentOperation = OPERATION.NONE;
        /// <summary>
        /// Every assignment is traced, including one that sets the same value again.
        /// </summary>
        public static OPERATION CurrentOperation
        {
          get { return _CurrentOperation; }
          set { _CurrentOperation = value;
                Helper.Trace1(logger, "CurrentOperation = " + value.ToString()); }
        }

        static GData()
        {
            DeviceStates = new Dictionary<string, DeviceState>();
            LastReport = new Report();
            VersionData = new VersionData();
            Turn = new GTurn();
            Turn.UUID = string.Empty;
        }
    }
}
