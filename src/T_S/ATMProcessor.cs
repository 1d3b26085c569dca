/*
 * Drives a framed command exchange with connected devices over the socket layer in T.cs. The
 * constructor subscribes to the static receive and connect events, then starts the listener. Each
 * decoded frame arrives in ReceivePacket_OnATMPack. Command bytes from 0x5A upward, except 0x5C,
 * are treated as device-initiated requests: they are acknowledged and raise the matching event.
 * All other bytes are treated as answers to commands this class sent. Outgoing commands go through
 * SendCommand, which tracks the last sent command with WaitForAnswer, LastCommand and a 10-second
 * timer, guarded by LOCKER. Parsed results are also copied into GData.
 */
using NLog;
using CYSAREX;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace T_S
{
    public class ATMProcessor
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Raw data of the most recent 0x6A and 0x5F requests; each new request overwrites the
        /// stored value.
        /// </summary>
        string emv_sn;
        string barcode;       
     
        /// <summary>
        /// Owns the listening socket; it is created and started in the constructor and used for
        /// every send and acknowledgement.
        /// </summary>
        private AsynchronousSocketListener ASL;
        private ATMPackAnalyzer atmpa;     
      
        /// <summary>
        /// Handlers get the payload as the second argument and must cast it, since its type differs
        /// per event: TRANSACTIONINFO, DeviceState, Report, string, TerminalState, VersionData, a
        /// tuple, the Connected flag or null.
        /// </summary>
        public event ATMEventHandler OnTurnStateChanged;
        public event ATMEventHandler OnTransactionChanged;
        public event ATMEventHandler OnDeviceStateChanged;
        public event ATMEventHandler OnEMVDetected;
        public event ATMEventHandler OnBarCodeDetected;
        public event ATMEventHandler OnCancelPayment;
        public event ATMEventHandler OnCommandTimeout;
        public event ATMEventHandler OnCommandComplete;
        public event ATMEventHandler OnConnectStateChanged;
        public event ATMEventHandler OnGetStatus;
        public event ATMEventHandler OnGetDeviceType;

        /// <summary>
        /// Bounds the wait for an answer to 10000 ms. A successful SendCommand starts it, and a
        /// matching answer, a disconnect or its own Elapsed handler stops it; Elapsed runs on a
        /// thread-pool thread, hence the lock in CommandTimer_Tick.
        /// </summary>
        private System.Timers.Timer CommandTimer = new System.Timers.Timer(10000);
        /// <summary>
        /// True from a successful send until a matching answer, a timeout or a disconnect;
        /// IsReadyToSend returns its negation.
        /// </summary>
        private bool WaitForAnswer = false;
        private byte _WaitingPackNum = 0;
        /// <summary>
        /// Packet number of the last sent command; the setter only adds a trace line. Answers are
        /// matched on LastCommand, so this value appears only in logs and in the timeout event.
        /// </summary>
        private byte WaitingPackNum
        {
            get
            {
                return _WaitingPackNum;
            }
            set
            {
                Helper.Trace1(logger, "WaitingPackNum < -- " + value);
                _WaitingPackNum = value;
            }
        }
        private byte _LastCommand = 0;
        /// <summary>
        /// Command byte of the pending command, or 0 when none is pending; an incoming answer must
        /// carry this byte to clear the wait.
        /// </summary>
        private byte LastCommand
        {
            get
            {
                return _LastCommand;
            }
            set
            {
                Helper.Trace1(logger, "LastCommand < -- " + value);
                _LastCommand = value;
            }
        }

        /// <summary>
        /// Running packet counter, advanced atomically in SendCommand; only its low byte goes on
        /// the wire.
        /// </summary>
        private int pn = 0;
        /// <summary>
        /// Set by any accepted connection and cleared by any client's disconnect.
        /// </summary>
        private bool _Connected = false;
        public bool Connected
        {
            get { return _Connected; }
        }

        /// <summary>
        /// Payload of OnTransactionChanged. It carries what a handler needs to pass to SendAnswer,
        /// because a 0x5A transaction that parses is not acknowledged inside
        /// ReceivePacket_OnATMPack.
        /// </summary>
        public class TRANSACTIONINFO
        {
            public int senderid;
            public byte command;
            public byte packnum;
            public Transaction transaction;
        }
        /// <summary>
        /// Guards the wait state and the timer in SendCommand, the answer branch and the timeout
        /// handler, which can run on socket, timer and caller threads at once.
        /// </summary>
        object LOCKER;

        /// <summary>
        /// Subscribes to the static events before the listener is created and started, so no
        /// connection or packet arrives before a handler is attached. Because the events are
        /// static, each instance receives packets from every client.
        /// </summary>
        public ATMProcessor()
        {
            LOCKER = new object();
            atmpa = new ATMPackAnalyzer();
            ReceivePacket.OnATMPack += new ReceivePacket.ATMPackEventHandler(ReceivePacket_OnATMPack);
            ReceivePacket.OnATMDisconnected += new ReceivePacket.ATMPackEventHandler(ReceivePacket_OnATMDisconnected);
            AsynchronousSocketListener.OnATMConnected += new ATMEventHandler(AsynchronousSocketListener_OnATMConnected);  
            ASL = new AsynchronousSocketListener();
            CommandTimer.Elapsed += new System.Timers.ElapsedEventHandler(CommandTimer_Tick);
            ASL.StartListening();          
        }

        /// <summary>
        /// Raised by the listener after each accepted socket; the new Connected value, true, is
        /// passed as the event argument.
        /// </summary>
        private void AsynchronousSocketListener_OnATMConnected(object sender, object e)
        {
            _Connected = true;
            if (OnConnectStateChanged != null)
                OnConnectStateChanged(this, Connected);
        }

        /// <summary>
        /// Stops the timer first so no timeout is reported for a command whose connection is gone.
        /// It then clears the wait state without taking LOCKER and reports Connected as false.
        /// </summary>
        private void ReceivePacket_OnATMDisconnected(object sender, EventArgs e)
        {
            CommandTimer.Stop();
            _Connected = false;
            WaitForAnswer = false;
            WaitingPackNum = 0;
            LastCommand = 0;
            if (OnConnectStateChanged != null)
                OnConnectStateChanged(this, Connected);
        }

        /// <summary>
        /// Sends an acknowledgement with error byte 0 to the one client with this id. A handler of
        /// OnTransactionChanged can pass the fields of TRANSACTIONINFO here.
        /// </summary>
        public void SendAnswer(byte packnum, byte command, int senderid)
        {
            ASL.SendAnswer(packnum, command, senderid);
        }

        private void ReceivePacket_OnATMPack(object sender, EventArgs e)
        {
            ReceivePacket.ATMPackEventArgs event_arg = (ReceivePacket.ATMPackEventArgs)e;
            XmlDocument doc = new XmlDocument();
            // A null resolver keeps LoadXml from fetching external DTDs or entities referenced in
            // frame data.
            doc.XmlResolver = null;
            try
            {
                byte err = 0;
                // 0x5C is the command that Payment sends, so an incoming 0x5C goes to the answer
                // branch together with all bytes below 0x5A.
                if (event_arg.atm_pack.command >= 0x5A && event_arg.atm_pack.command != 0x5C)
                {
                    Helper.Trace1(logger, "Receive command: " + Helper.Hex(event_arg.atm_pack.command) + ". Pack num: " + event_arg.atm_pack.PackNum);
                    if (event_arg.atm_pack.command == 0x5A)
                    {
                        Helper.Trace1(logger, "Data = " + event_arg.atm_pack.data);
                        // A parsed transaction is handed on unacknowledged; only a parse failure
                        // is answered at once with error byte 0, so a malformed transaction still
                        // gets a reply.
                        try
                        {
                            doc.LoadXml(event_arg.atm_pack.data);

                            XmlSerializer ser = new XmlSerializer(typeof(Transaction));
                            Transaction transaction = ser.Deserialize(new XmlNodeReader(doc)) as Transaction;      
                            // The sender is the ReceivePacket that decoded the frame; its id later
                            // selects the client for SendAnswer.
                            TRANSACTIONINFO TI = new TRANSACTIONINFO() {senderid = ((ReceivePacket)sender).id, packnum = event_arg.atm_pack.PackNum,  command = event_arg.atm_pack.command, transaction = transaction };
                            if (OnTransactionChanged != null)
                                OnTransactionChanged(this, TI);
                            
                        }
                        catch (Exception exc)
                        {
                            logger.Error("Transaction parse error. " + exc.Message);
                            ASL.SendAnswer(event_arg.atm_pack.PackNum, event_arg.atm_pack.command, ((ReceivePacket)sender).id, 0);
                        }
                  

                    }
                    else
                    {
                        // Every other request is acknowledged before its payload is parsed. A
                        // parse error below is then only logged by the outer catch, while the
                        // device has already received the acknowledgement.
                        ASL.SendAnswer(event_arg.atm_pack.PackNum, event_arg.atm_pack.command, ((ReceivePacket)sender).id);
                    }                    

                    // 0x5A has no case here because it was handled above. Request bytes without a
                    // case, such as 0x5D, are only acknowledged.
                    switch (event_arg.atm_pack.command)
                    {                    
                        case 0x5B: //запрос состояния устройства
                            doc.LoadXml(event_arg.atm_pack.data);

                            XmlSerializer ser = new XmlSerializer(typeof(DeviceState));
                            DeviceState device_state = ser.Deserialize(new XmlNodeReader(doc)) as DeviceState;
                            if (device_state != null)
                            {
                                // Keys are upper-cased device names, so a later state for the same
                                // name in any letter case replaces the earlier one; lookups must
                                // use the upper-case form.
                                GData.DeviceStates[device_state.DeviceName.ToUpper()] = device_state;
                                if (OnDeviceStateChanged != null)                               
                                    OnDeviceStateChanged(this, device_state);                                                              
                            }
                            break;
                        case 0x5E:
                            Helper.Trace1(logger, "Data = " + event_arg.atm_pack.data);
                            doc.LoadXml(event_arg.atm_pack.data);

                            XmlSerializer ser1 = new XmlSerializer(typeof(Report));
                            // The result is stored in GData and passed on even if deserialization
                            // yields null.
                            Report Report = ser1.Deserialize(new XmlNodeReader(doc)) as Report;                            
                            GData.LastReport = Report;
                            if (OnTurnStateChanged != null)
                                OnTurnStateChanged(this, Report);
                            break;
                        case 0x5F:
                            Helper.Trace1(logger, "Data = " + event_arg.atm_pack.data);                 
                            // The barcode and the 0x6A payload are passed on as the raw frame
                            // text, without parsing.
                            barcode = event_arg.atm_pack.data;
                            if (OnBarCodeDetected != null)
                                OnBarCodeDetected(this, barcode);
                            break;
                        case 0x6A:
                            emv_sn = event_arg.atm_pack.data;
                            if (OnEMVDetected != null)
                                OnEMVDetected(this, emv_sn);
                            break;
                        case 0x6B:
  
                            break;
                        case 0x6C:
                            // OnCancelPayment carries no payload; its argument is null.
                            if(OnCancelPayment != null)
                                OnCancelPayment(this, null);
                            break;
                    }
                }
                else
                {
                    Helper.Trace1(logger, "Receive answer: " + Helper.Hex(event_arg.atm_pack.command) + ". Pack num: " + event_arg.atm_pack.PackNum);
                    lock (LOCKER)
                    {
                        // Only the command byte is compared; the answer's packet number is not
                        // checked against WaitingPackNum. An answer that arrives after a timeout,
                        // or with no pending command, logs an error and still goes on to
                        // OnCommandComplete.
                        if (WaitForAnswer && LastCommand == event_arg.atm_pack.command)
                        {
                            WaitForAnswer = false;
                            CommandTimer.Stop();
                        }
                        else
                        {
                            Helper.Error1(logger, "Unknown answer. WaitingPackNum = " + WaitingPackNum +
                                " LastCommand = " + Helper.Hex(LastCommand) + " WaitForAnswer = " + WaitForAnswer);
                        }
                    }
                    // ATMPackAnalyzer fills ErrorCode from the first data byte, or 0 when the
                    // frame has no data.
                    err = event_arg.atm_pack.ErrorCode;
                    logger.Trace("Error code = " + err);
                    Trace.WriteLine("Error code = " + err);

                    // Only these two answers are parsed as XML, after the leading error byte.
                    if (event_arg.atm_pack.command == 0x01 || event_arg.atm_pack.command == 0x46)
                    {
                        doc.LoadXml(event_arg.atm_pack.data.Substring(1));//удаляю 1 байт
                    }


                    switch (event_arg.atm_pack.command)
                    {
                        case 0x01:
                            Helper.Trace1(logger, "Data = " + event_arg.atm_pack.data);
                            XmlSerializer ser1 = new XmlSerializer(typeof(VersionData));
                            VersionData ver = ser1.Deserialize(new XmlNodeReader(doc)) as VersionData;
                            GData.VersionData = ver;
                            if (OnGetDeviceType != null)
                                OnGetDeviceType(this, ver);
                            break;    
                        case 0x46:
       
                            XmlSerializer ser2 = new XmlSerializer(typeof(TerminalState));
                            TerminalState status = ser2.Deserialize(new XmlNodeReader(doc)) as TerminalState;

                            // Each device state in the status replaces the entry under its
                            // upper-case name; this is the same map that 0x5B requests update.
                            if(status != null && status.DeviceStates != null)
                            {
                                status.DeviceStates.ForEach(ds =>
                                {
                                    GData.DeviceStates[ds.DeviceName.ToUpper()] = ds;
                                });
                                
                            }
                            
                            // The map built from FiscalSession is used only for the trace output
                            // below.
                            Dictionary<string, object> d = Helper.GetDic(status.FiscalSession);
                            
                            Helper.Trace1(logger, "   AutomatStateCode = " + status.AutomatStateCode); 
                            Helper.TraceDic(d, logger);

                            if (OnGetStatus != null)
                                OnGetStatus(this, status);
                            break;
                        // Answers to these commands have no parsed payload; they only clear the
                        // wait state above and reach OnCommandComplete.
                        case 0x47:
                            break;
                        case 0x48:
                            break;
                        case 0x49:
                            break;
                        case 0x4A:
                            break;
                        case 0x4B:
                            break;
                        case 0x4C:
                            break;
                        case 0x4D:
                            break;
                        case 0x4E:
                            break;
                        case 0x4F:
                            break;
                        case 0x50:
                            break;
                        case 0x51:
                            break;
                        case 0x52:
                            break;
                        case 0x53:
                            break;
                        case 0x54:
                            break;
                        case 0x55:
                            break;
                        case 0x56:
                            break;
                        case 0x57:
                            break;
                        case 0x58:
                            break;
                        case 0x59:
                            break;
                        // 0x5A and 0x5B never reach this switch, because the outer test sends them
                        // to the request branch.
                        case 0x5A:
                            break;
                        case 0x5B:
                            break;
                    }
                    // Raised for every answer, matched or not, with the command, packet number and
                    // error code as a Tuple<int, int, int>.
                    if (OnCommandComplete != null)
                        OnCommandComplete(this, new Tuple<int, int, int>(event_arg.atm_pack.command, event_arg.atm_pack.PackNum, err));
                }
            }
            catch (Exception exc)
            {
                // An exception ends processing of this frame only; acknowledgements already sent
                // stay sent.
                logger.Error(exc, "Packet processing error.");
            }
        }

        /// <summary>
        /// Read without LOCKER. Callers use it to avoid sending while an answer is pending, since
        /// SendCommand does not check this itself.
        /// </summary>
        public bool IsReadyToSend()
        {
            return !WaitForAnswer;
        }

        /// <summary>
        /// Returns false only when ASL.Send fails, which happens with no connected client or an
        /// exception from BeginSend; the wait state is then left unchanged. A successful send
        /// overwrites any earlier pending command.
        /// </summary>
        private bool SendCommand(byte command, string xml)
        {
            Helper.Trace1(logger, "Send command =  " + Helper.Hex(command));
            lock (LOCKER)
            {
                // The packet counter advances inside this trace call's argument, so removing or
                // changing this line would stop packet numbers from advancing. The cast keeps the
                // low byte: pn 255 becomes 256 and is sent as 0.
                Helper.Trace1(logger, "Send command " + Helper.Hex(command) + " pack num: " + (byte)Interlocked.Increment(ref pn));
                // ASL.Send is called with its defaults, so the frame goes to every connected
                // client.
                if (ASL.Send((byte)pn, command, xml))
                {
                    WaitForAnswer = true;
                    WaitingPackNum = (byte)pn;
                    LastCommand = command;
                    CommandTimer.Start();
                    Helper.Trace1(logger, "Send command " + Helper.Hex(command) + " complete. Pack number =  " + (byte)pn);
                }
                else
                {
                    Helper.Error1(logger, "Sending error.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs on a timer thread 10 s after a send that got no matching answer. It reports the
        /// pending command and packet number as a Tuple&lt;byte, byte&gt; before clearing them, so
        /// handlers see the values that timed out.
        /// </summary>
        private void CommandTimer_Tick(object sender, EventArgs e)
        {
            lock (LOCKER)
            {
                Helper.Trace1(logger, "Clear timer!");
                CommandTimer.Stop();
                if (OnCommandTimeout != null)
                    OnCommandTimeout(this, new Tuple<byte, byte>(LastCommand, WaitingPackNum));
                WaitForAnswer = false;
                WaitingPackNum = 0;
                LastCommand = 0;
            }

        }

        public bool GetDeviceType(DateTime t)
        {
            // Seconds since the Unix epoch in UTC, truncated to int; a time 100.7 s after the
            // epoch gives 100.
            int Unixtime = (int)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
            // Every field except Datetime is fixed text in this template.
            string str = String.Format("<?xml version=\"1.0\"?><VersionData><Datetime>{0}</Datetime><AutomatName>APP</AutomatName><AutomatNumber>134</AutomatNumber>"
                + "<Version>2.18.11.0819</Version>"
                + "<UTCOffset>3</UTCOffset></VersionData>", Unixtime);
          return SendCommand(0x01, str);
        }

        public bool Payment(int Class, decimal Summ)
        {
            // The custom format "0." rounds Amount to a whole number with no decimal separator, so
            // 150.6 is written as 151.
            string str = String.Format("<?xml version=\"1.0\"?><Transaction><TransportClass>{0}</TransportClass>"
                + "<Amount>{1:0.}</Amount></Transaction>", Class, Summ);
            return SendCommand(0x5C, str);
        }

        public bool CancelPayment(Transaction t)
        {
            // With a null transaction the command is still sent, with an empty Guid attribute and
            // ZoneId 0; class and amount are written as 0.
            string guid = t == null ? "" : t.GUID.ToString();
            int zone = t == null ? 0 : t.ZoneId;
            string str = String.Format("<?xml version=\"1.0\"?><Transaction Guid=\"{0}\"><TransportClass>{1}</TransportClass>"
                + "<Amount>{2}</Amount><ZoneId>{3}</ZoneId></Transaction>", guid, 0, 0, zone);
            return SendCommand(0x4F, str);
        }
        public bool ChangeVehicleType(Transaction t, int Class, decimal Amount)
        {
            string guid = t == null ? "" : t.GUID.ToString();
            int zone = t == null ? 0 : t.ZoneId;
            // InvariantCulture keeps a point as the decimal separator in Amount on any system
            // culture: 12.5 is written as "12.5". Unlike in Payment, Amount keeps its decimal
            // places.
            string str = String.Format(CultureInfo.InvariantCulture, "<?xml version=\"1.0\"?><Transaction Guid=\"{0}\"><TransportClass>{1}</TransportClass>"
               + "<Amount>{2}</Amount><ZoneId>{3}</ZoneId></Transaction>", guid, Class, Amount, zone);
            return SendCommand(0x50, str);
        }

        public bool FreePassage(Transaction t)
        {
            string guid = t == null ? "" : t.GUID.ToString();
            int zone = t == null ? 0 : t.ZoneId;
            // Same frame as CancelPayment, sent with command 0x53.
            string str = String.Format("<?xml version=\"1.0\"?><Transaction Guid=\"{0}\"><TransportClass>{1}</TransportClass>"
                + "<Amount>{2}</Amount><ZoneId>{3}</ZoneId></Transaction>", guid, 0, 0, zone);
            return SendCommand(0x53, str);
        }

        public bool ReInit()
        {
            // Commands without a payload send an empty string, so the frame's length field is 1
            // and covers the command byte only.
            return SendCommand(0x49, "");
        }
        public bool GetStatus()
        {          
            return SendCommand(0x46, "");
        }
        public bool Block()
        {          
            return SendCommand(0x47, "");
        }
        public bool UnBlock()
        {
            return SendCommand(0x48, "");
        }
        public bool OpenTurn()
        {
            return SendCommand(0x4B, "");
        }

        public bool CloseTurn()
        {
            return SendCommand(0x4C, "");
        }

        public bool TurnOff()
        {
            return SendCommand(0x4A, "");

        }
    }
}
