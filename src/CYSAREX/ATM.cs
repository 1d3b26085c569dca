/*
 * Defines the serializable data classes for terminal state, fiscal sessions, transactions with
 * bank data, reports, device cash units, version data and cash-unit limits. Most are plain
 * property bags for XmlSerializer, where [XmlAttribute] properties are written as attributes and
 * the rest as child elements. Configuration is the one class with lookup logic: it finds limits by
 * device name, ignoring case, and for dispensers also by nominal. XMLParser holds static helpers
 * that read text, attributes and nested elements from an XElement tree and return empty strings or
 * null where child nodes are missing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Linq;

namespace CYSAREX
{

    #region Состояния терминала

    [Serializable]
    public class Fiscalsession
    {
        public Fiscalsession()
        {
        }

        public int Number { get; set; }
        public bool IsOpened { get; set; }
        public double OpeningTime { get; set; }
        public double ClosingTime { get; set; }
    }

    [Serializable]
    public class TerminalState
    {
        public TerminalState()
        {
        }

        /// <summary>
        /// Written as an attribute of the TerminalState element, while FiscalSession and
        /// DeviceStates become nested elements.
        /// </summary>
        [XmlAttribute]
        public int AutomatStateCode { get; set; }
        public Fiscalsession FiscalSession { get; set; }
        /// <summary>
        /// The list has no [XmlElement], so XmlSerializer writes a wrapper DeviceStates element
        /// with one DeviceState element per item.
        /// </summary>
        public List<DeviceState> DeviceStates { get; set; }
    }

    #endregion

    #region Данные о транзакции в терминале

    [Serializable]
    public class Bankdata
    {
        public Bankdata()
        {
        }

        public string POSEntryMode { get; set; }
        public string Approved { get; set; }
        public string NoCheck { get; set; }
        public string ResponseCode { get; set; }
        public int ECRNumber { get; set; }
        public int ERN { get; set; }
        public string Operation { get; set; }
        public decimal TransactionAmount { get; set; }
        public int InvoiceNumber { get; set; }
        /// <summary>
        /// Kept as a raw string; nothing in these classes parses it.
        /// </summary>
        public string DateTime { get; set; }
        public string AuthorizationID { get; set; }
        public string MerchantID { get; set; }
        public string CardNumber { get; set; }
        public int ProcessingCode { get; set; }
        public string TVR { get; set; }
        public string IssuerName { get; set; }
        public string TerminalID { get; set; }
        public string VisualHostResponse { get; set; }
        public string RRN { get; set; }

    }

    #endregion

    #region сессия транзакции в терминале

    [Serializable]
    public class Transaction
    {
        public Transaction()
        {
        }

        /// <summary>
        /// XmlSerializer writes the Guid in its standard string form as an attribute; IsSuccessful
        /// and Datetime below are attributes too.
        /// </summary>
        [XmlAttribute]
        public Guid GUID { get; set; }
        public int TransportClass { get; set; }
        public int ZoneId { get; set; }
        public int SessionType { get; set; }
        public int SessionState { get; set; }
        /// <summary>
        /// No code here ties Amount, AcceptedCash, DispensedCash and ChangeLeft together, so
        /// whoever fills the object must keep any relation between them.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal AcceptedCash { get; set; }
        public decimal DispensedCash { get; set; }
        public decimal ChangeLeft { get; set; }
        public string Error { get; set; }
        public int ReceiptNumber { get; set; }
        public int FiscalNumber { get; set; }
        public string BarcodeText { get; set; }
        [XmlAttribute]
        public bool IsSuccessful { get; set; }
        [XmlAttribute]
        public double Datetime { get; set; }
        public bool IsRoadOpened { get; set; }
        public string ReceiptPDS { get; set; }
        /// <summary>
        /// Serialized as a nested element and may stay null when the transaction has no bank data.
        /// </summary>
        public Bankdata BankData { get; set; }

    }

    #endregion

    #region Тариф

    public class Tariff
    {
        public Tariff() { }
    }
    #endregion

    #region Лимиты

    /// <summary>
    /// Root of the limits configuration: Dispensers and Acceptors each hold a list of
    /// CashUnitLimits, and the methods below scan those lists linearly.
    /// </summary>
    [Serializable]
    public class Configuration
    {
        public Dispensers Dispensers { get; set; }
        public Acceptors Acceptors { get; set; }

        /// <summary>
        /// Both names pass through ToUpper before comparison, so "bill1" matches "BILL1". Acceptors
        /// and its list must be non-null or the loop throws.
        /// </summary>
        public Boolean IsAcceptor(String DeviceName)
        {
            foreach (CashUnitLimits unit in Acceptors.Acceptor)
                if (unit.DeviceName.ToUpper() == DeviceName.ToUpper())
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first Limit of the first acceptor whose name matches and does not look at
        /// Nominal. A matching unit with an empty Limits list yields nothing, so the scan moves on
        /// to later units; null comes back when no unit supplies a limit.
        /// </summary>
        public Limit GetAcceptorLimit(String DeviceName)
        {
            foreach (CashUnitLimits unit in Acceptors.Acceptor)
                if (unit.DeviceName.ToUpper() == DeviceName.ToUpper())
                    foreach (Limit l in unit.Limits)
                    {
                        return l;
                    }
            return null;
        }
        /// <summary>
        /// Matches the device name ignoring case and then the nominal by decimal equality, which
        /// ignores scale, so asking for 100 finds a Limit stored as 100.00. The first match across
        /// all matching units wins; the result is null when none matches.
        /// </summary>
        public Limit GetDispenserLimit(String DeviceName, decimal Nominal)
        {
            foreach (CashUnitLimits unit in Dispensers.Dispenser)
                if (unit.DeviceName.ToUpper() == DeviceName.ToUpper())
                    foreach (Limit l in unit.Limits)
                    {
                        if (l.Nominal == Nominal)
                        {
                            return l;
                        }
                    }
            return null;
        }

    }

    [Serializable]
    public class Dispensers
    {
        /// <summary>
        /// [XmlElement] on a list drops the wrapper element, so each CashUnitLimits appears
        /// directly as a repeated Dispenser element; Acceptors below does the same with Acceptor.
        /// </summary>
        [XmlElement("Dispenser")]
        public List<CashUnitLimits> Dispenser { get; set; }
    }

    [Serializable]
    public class Acceptors
    {
        [XmlElement("Acceptor")]
        public List<CashUnitLimits> Acceptor { get; set; }
    }

    [Serializable]
    public class Limit
    {
        /// <summary>
        /// A Limit read from XML without a Nominal element keeps 0.
        /// </summary>
        public Limit()
        {
            Nominal = Decimal.Zero;
        }

        public decimal Nominal { get; set; }
        public int WarnQuantity { get; set; }
        public int ErrorQuantity { get; set; }
    }

    [Serializable]
    public class CashUnitLimits
    {
        public String DeviceName { get; set; }
        /// <summary>
        /// Each Limit is written as a repeated Limit element directly under its unit, with no
        /// wrapper.
        /// </summary>
        [XmlElement("Limit")]
        public List<Limit> Limits { get; set; }
    }
    #endregion

    #region Сведения о банкнотах в диспенсере (диспенсере и кассете) уровня БУА

    /// <summary>
    /// All five properties are attributes, so each cash unit is written as a single element, and
    /// the lowercase property names become the attribute names unchanged.
    /// </summary>
    [Serializable]
    public class CashUnits
    {
        [XmlAttribute]
        public int number { get; set; }
        [XmlAttribute]
        public String description { get; set; }
        [XmlAttribute]
        public decimal nominal { get; set; }
        [XmlAttribute]
        public int quantity { get; set; }
        [XmlAttribute]
        public Boolean isCoinUnit { get; set; }
    }

    [Serializable]
    public class Moneybynominal
    {
        public List<CashUnits> CashUnits { get; set; }
    }

    #endregion

    #region Сведение об отчете по открытию сессии/закрытию смены

    [Serializable]
    public class Report
    {
        [XmlAttribute]
        public String Type { get; set; }
        public int FDnumber { get; set; }
        public String SessionNumber { get; set; }
        public int AutomatNumber { get; set; }
        public double ReportDateTime { get; set; }
        public decimal CashSum { get; set; }
        public decimal BankCardSum { get; set; }
        public decimal TotalSum { get; set; }
        public bool IsSuccesful { get; set; }
        public int Receipt { get; set; }
    }

    #endregion

    #region Сведения о состоянии устройства

    [Serializable]
    public class DeviceState
    {
        public DeviceState()
        {
        }

        public long Id { get; set; }
        public String DeviceName { get; set; }
        public decimal MoneyInDevice { get; set; }
        /// <summary>
        /// Reuses CashUnits, so each nominal entry here has the same attribute layout as in
        /// Moneybynominal.
        /// </summary>
        public List<CashUnits> MoneyByNominal { get; set; }
        public String Description { get; set; }
        public int ErrorCode { get; set; }
        public int ErrorType { get; set; }
    }

    #endregion


    #region Сведения об устройстве по запросу версии

    [Serializable]
    public class VersionData
    {
        public VersionData()
        {
        }

        public String AutomatName { get; set; }
        public String AutomatNumber { get; set; }
        public string Version { get; set; }
        public double Datetime { get; set; }
        public int UTCOffset { get; set; }
    }

    #endregion
    #region XML ПАРСЕР
    /// <summary>
    /// The private helpers below cope with missing child elements and attributes by returning
    /// String.Empty or null instead of throwing.
    /// </summary>
    public class XMLParser
    {
        public static TerminalState GetTerminalState(XElement x)
        {
            TerminalState state = new TerminalState();
            return state;
        }
        public static Report GetReport(XElement x)
        {

            Report rep = new Report();

            try
            {
                
            }
            catch
            {
                return null;
            }


            return rep;
        }
        public static DeviceState GetDeviceState(XElement x)
        {
            DeviceState state = new DeviceState();

            try
            {

            }
            catch
            {

                return null;
            }


            return state;
        }

        #region Вспомогательные функции разбора

        /// <summary>
        /// Returns only the first text node directly under x, so text inside child elements is left
        /// out: for &lt;a&gt;12&lt;b&gt;3&lt;/b&gt;&lt;/a&gt; the result is "12". CDATA sections
        /// have NodeType CDATA and are skipped too. A null element, or one with no direct text,
        /// gives String.Empty.
        /// </summary>
        private static String GetInnerText(XElement x)
        {
            if (x == null)
                return String.Empty;
            IEnumerable<XNode> tstEns = x.Nodes().Where(el => el.NodeType == System.Xml.XmlNodeType.Text);
            if (tstEns.Count() > 0)
                return ((XText)tstEns.First()).Value;
            else
                return String.Empty;
        }

        // Для вложенных тегов, когда нужно, к примеру, получить <Barcode> внутри <PrintParam>
        // x - PrintParam
        // node1 - "Device"
        // node2 - "Barcode"
        private static XElement GetSubElement(XElement x, String node1, String node2)
        {
            // Only the first node1 child is searched, so null is returned even when a later node1
            // sibling has a node2 child.
            IEnumerable<XElement> tstEns = null;
            if (x != null)
            {
                tstEns = x.Elements(node1);
                if (tstEns.Count() > 0)
                {
                    tstEns = tstEns.First().Elements(node2);
                    if (tstEns.Count() > 0)
                    {
                        return tstEns.First();
                    }
                }
            }
            return null;
        }

        // Только для конкретных атрибутов!
        private static String GetAttr(XElement x, String attrname)
        {
            // x must not be null, unlike in GetInnerText. A missing attribute gives String.Empty;
            // otherwise the explicit string conversion returns the attribute's value.
            IEnumerable<XAttribute> tstEns = null;
            tstEns = x.Attributes(attrname);

            if (tstEns.Count() == 0)
                return string.Empty;
            else
                return (String)tstEns.First();
        }

        // Для вложенных тегов, когда нужно, к примеру, получить <BankCardPayment> внутри <Transaction>
        // x       - родитель!     *COMMON              ConfirmationData []
        // tagname - подчиненный   *BankCardPayment
        private static IEnumerable<XElement> GetSubElements(XElement x, String node1, String node2)
        {
            // Walks two levels like GetSubElement but returns every node2 child of the first node1
            // element. When either level is missing the result is null rather than an empty
            // sequence, so callers must check it before enumerating.
            IEnumerable<XElement> tstEns = null;
            if (x != null)
            {
                tstEns = x.Elements(node1);
                if (tstEns.Count() > 0)
                {
                    tstEns = tstEns.First().Elements(node2);
                    if (tstEns.Count() > 0)
                    {
                        return tstEns;
                    }
                }
            }
            return null;
        }
        #endregion
    }
    #endregion


    /// <summary>
    /// The explicit codes fix each member's number, so reordering the members does not change the
    /// stored values.
    /// </summary>
    public enum SESSIONTYPE
    {
        NoType = 0x00,
        BankCardPayment = 0x01,
        CashPayment = 0x02,
        BarcodePayment = 0x03,
        TransponderPayment = 0x04,
        NoPayment = 0x05
    }

    public enum SESSIONSTATE
    {
        /// <summary>
        /// Codes run from 0 to 7 in listed order; CancelStarted comes last at 7, after the cancel
        /// outcomes 4 and 5.
        /// </summary>
        Created = 0x00,
        Payment = 0x01,
        ClosedWithError = 0x02,
        ClosedSuccessful = 0x03,
        CanceledSuccessful = 0x04,
        CanceledWithError = 0x05,
        NonCriticalFailure = 0x06,
        CancelStarted = 0x07
    }
}
