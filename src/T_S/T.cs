/*
 * Accepts TCP connections on port 8888 and exchanges framed packets with each client.
 * AsynchronousSocketListener accepts one socket at a time and registers it in ClientController,
 * which wraps it in a Client. Each Client's ReceivePacket reads asynchronously and feeds the bytes
 * to its own ATMPackAnalyzer, a state machine that reassembles frames across reads; ReceivePacket
 * then re-raises the frames, and disconnects, through static events. Outgoing frames are built in
 * AsynchronousSocketListener and written either to one client by id or to all connected clients,
 * under a lock on the shared client list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Xml.Serialization;
using System.Diagnostics;
using NLog;
using CYSAREX;

namespace T_S
{
    /// <summary>
    /// Argument type for the error events; it carries only the exception message.
    /// </summary>
    public class ATMErrorEventArgs : EventArgs
    {
        public string Error;
        public ATMErrorEventArgs(string error)
        {
            Error = error;
        }
    }

    
    /// <summary>
    /// Reads one connection. Its events are static, so a subscriber receives packets and
    /// disconnects from every connection, with this instance as sender so they can be told apart by
    /// id.
    /// </summary>
    public class ReceivePacket
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        public int id
        {
            get { return _id; }
        }
        private byte[] _buffer;
        private Socket _receiveSocket;
        private int _id;
        private ATMPackAnalyzer PackAnalyzer;
        public class ATMPackEventArgs : EventArgs
        {
            public ATMPack atm_pack;
            public ATMPackEventArgs(ATMPack a)
            {
                atm_pack = a;
            }
        }
        public delegate void ATMPackEventHandler(object sender, EventArgs e);
        public static event ATMPackEventHandler OnATMPack;
        public static event ATMPackEventHandler OnATMDisconnected;
        public static event ATMPackEventHandler OnATMReceiveError;

        public ReceivePacket(Socket receiveSocket, int id)
        {
            _receiveSocket = receiveSocket;
            _id = id;
            // Each read takes up to 10000 bytes; a longer frame is still assembled, because the
            // analyzer keeps its state between reads.
            _buffer = new byte[10000];
            PackAnalyzer = new ATMPackAnalyzer();
            PackAnalyzer.ATMPacketEvent += new ATMPackAnalyzer.ATMPackEventHandler(PackAnalyzer_ATMPacketEvent);
        }

        /// <summary>
        /// Forwards each complete frame from this connection's analyzer to the static OnATMPack
        /// event.
        /// </summary>
        private void PackAnalyzer_ATMPacketEvent(object sender, ATMPack e)
        {
            Helper.Trace1(logger, "Receive a packet. Cmd: " + Helper.Hex(e.command) + " packet number: " + e.PackNum);
            if(OnATMPack != null)
                OnATMPack(this, new ATMPackEventArgs(e));
        }

        /// <summary>
        /// Starts one asynchronous read; ReceiveCallback calls this again after each read, so one
        /// read is pending at a time.
        /// </summary>
        public void StartReceiving()
        {
            try
            {
                _receiveSocket.BeginReceive(_buffer, 0, _buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
            }
            catch (Exception e)
            {
                logger.Error(e, "Unable to start receiving.");
                if (OnATMReceiveError != null)
                    OnATMReceiveError(this, new ATMErrorEventArgs(e.Message));              
            }
        }

        private void ReceiveCallback(IAsyncResult AR)
        {
            logger.Debug("Receive a data.");

            try
            {
                int received = _receiveSocket.EndReceive(AR);
                // Zero bytes means the peer closed the connection.
                if (received > 0)
                {
                    string packet = Helper.GetHex(_buffer, received);
                    logger.Debug("Data: " + packet);
                                       
                    // Bytes are parsed before the next read starts, so the frames of one
                    // connection are handled in order.
                    PackAnalyzer.Parse(_buffer, received);                    
                    StartReceiving();
                }
                else
                {
                    Disconnect();
                }

            }
            catch (Exception e)
            {             
                logger.Trace(e);
                // After a failed read, the socket's Connected flag decides between tearing the
                // connection down and reading again.
                if (!_receiveSocket.Connected)
                {
                    Disconnect();
                }
                else
                {
                    StartReceiving();
                }
            }
        }

        /// <summary>
        /// Closes the socket, removes the client from ClientController by id and raises
        /// OnATMDisconnected with a null argument; ATMProcessor resets its wait state on that
        /// event.
        /// </summary>
        private void Disconnect()
        {
            logger.Debug("Disconnect");
            _receiveSocket.Close();
            ClientController.RemoveClient(_id);

            if (OnATMDisconnected != null)
                OnATMDisconnected(this, null);
        }
    }


    class Client
    {
        public Socket _socket { get; set; }
        public ReceivePacket Receive { get; set; }
        public int Id { get; set; }

        /// <summary>
        /// Receiving starts before _socket and Id are set; ReceivePacket holds its own socket and
        /// id, so it does not depend on them.
        /// </summary>
        public Client(Socket socket, int id)
        {
            Receive = new ReceivePacket(socket, id);
            Receive.StartReceiving();
            _socket = socket;
            Id = id;
        }
    }

    static class ClientController 
    {
        /// <summary>
        /// Ids start at 0 and grow by one per accepted socket, and are never reused. Counter takes
        /// no lock, but AcceptCallback starts the next accept only after AddClient returns, so
        /// those calls do not overlap.
        /// </summary>
        static int Counter = 0;
        public static List<Client> Clients = new List<Client>();
        public static void AddClient(Socket socket)
        {
            Client client = new Client(socket, Counter++);
            lock (Clients) Clients.Add(client);
        }

        public static void RemoveClient(int id)
        {
            // Removes every client with this id; an unknown id removes nothing.
            lock (Clients) Clients.RemoveAll(x => x.Id == id);
        }
    }

    class AsynchronousSocketListener
    {
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private Socket listener;

        public static event ATMEventHandler OnATMConnected;
        public static event ATMEventHandler OnATMSendError;
        public static event ATMEventHandler OnATMListenError;

        public AsynchronousSocketListener()
        {
        }

        public void StartListening()
        {
            // Binds all IPv4 interfaces on port 8888 with a backlog of one pending connection. If
            // binding or listening fails, the error is reported through OnATMListenError and no
            // accept is started.
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            logger.Debug("Start listening.");
            try {
                listener.Bind(new IPEndPoint(IPAddress.Any, 8888));
                listener.Listen(1);
                Trace.WriteLine("Waiting for a connection...");
                listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);              
            }
            catch (Exception e)
            {
                if (OnATMListenError != null)
                    OnATMListenError(this, new ATMErrorEventArgs(e.Message));
                Trace.WriteLine(e.ToString());
                logger.Error(e, "Unable to start listen.");
            }
            
        } 
      
        /// <summary>
        /// BeginAccept is issued again in finally, so accepting continues even when this connection
        /// fails. Each accepted socket gets the next id, and OnATMConnected is raised with a null
        /// argument.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            try {
                Socket receiveSocket = listener.EndAccept(ar);
                ClientController.AddClient(receiveSocket);
                logger.Debug("Connection from endpoint: " + receiveSocket.RemoteEndPoint.ToString());
                if (OnATMConnected != null)
                    OnATMConnected(this, null);
            }
            catch (Exception e)
            {
                logger.Error(e, "Connection error.");
            }
            finally
            {
                listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
            }
        }
      
       public void SendAnswer(byte pack_num, byte command, int id, byte err = 0)
        {
            // Length 2 covers the command byte and the error byte, which the receiver reads as
            // ErrorCode from the first data byte. The appended space reserves the last byte for
            // the checksum over all earlier bytes. The answer goes only to the client with the
            // given id.
            byte[] byteData = new byte[] { 0xAA, 0x55, 0xAA, pack_num, 0x00, 0x00, 0x02, 0x00, command, err };           
            byteData = Helper.Append(byteData, " ");           
            byteData[byteData.Length - 1] = Helper.CRC8(byteData, byteData.Length - 1);
            logger.Trace("Send answer to command: " + Helper.Hex(command) + " packet number: " + pack_num);
            Trace.WriteLine("Send answer to command: " + Helper.Hex(command) + " packet number: " + pack_num);

            Send(id, byteData);
        }

        /// <summary>
        /// By default the frame goes to every connected client; with all = false only the client
        /// with the given id gets it. Returns false when no client socket is connected or BeginSend
        /// throws; errors that occur at completion surface later in SendCallback.
        /// </summary>
        public bool Send(byte pack_num, byte command, string xml, int id = 0, bool all = true)
        {
            if (!IsConnected())
            {
                Helper.Error1(logger, "Can't to send. Connection closed.");
                return false;
            }
            logger.Trace("Send command: " + Helper.Hex(command) + " packet number: " + pack_num);
            Trace.WriteLine("Send command: " + Helper.Hex(command) + " packet number: " + pack_num);

            byte[] byteData = new byte[] { 0xAA, 0x55, 0xAA, pack_num, 0x00, 0x00, 0xFF, 0x00, command };
            byteData = Helper.Append(byteData, xml);
            byteData = Helper.Append(byteData, " ");
            // The length counts the xml characters plus the command byte and is stored low byte
            // first: a 40-character payload gives 41, stored as 0x29 in byte 6 and 0x00 in byte 7.
            int len = xml.Length + 1;
            byteData[6] = (byte)(len & 0xFF);
            byteData[7] = (byte)((len >> 8) & 0xFF);
            // The checksum covers everything from the sync bytes to the last payload byte and
            // replaces the placeholder space.
            byteData[byteData.Length - 1] = Helper.CRC8(byteData, byteData.Length - 1);
            string str_byteData = System.Text.Encoding.UTF8.GetString(byteData, 0, byteData.Length);

            logger.Debug("Send packet: " + Helper.GetHex(byteData, byteData.Length));
            logger.Trace("Send packet (str): " + str_byteData);

            try
            {
                if (all)
                    SendToAll(byteData);
                else
                    Send(id, byteData);              
            }
            catch(Exception e)
            {
                logger.Error(e, "Sending error.");
                return false;
            }
            return true;
        }

        private void Send(int id, byte[] byteData)
        {
            lock (ClientController.Clients)
                foreach (Client c in ClientController.Clients)
                {
                    // Ids are unique, so at most one socket is written.
                    if(c.Id == id && c._socket.Connected)
                        c._socket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), c._socket);                            
                }
        }

        private bool IsConnected()
        {
            // True when any client socket reports Connected.
            lock (ClientController.Clients) return ClientController.Clients.Any(c => c._socket.Connected);
        }

        private void SendToAll(byte[] byteData)
        {
            lock (ClientController.Clients)
                foreach (Client c in ClientController.Clients)
                {

                    if (c._socket.Connected)
                        c._socket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), c._socket);
                }
        }


        /// <summary>
        /// Runs on an I/O thread; a failure raises OnATMSendError but does not remove the client.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handle = (Socket)ar.AsyncState;
                int bytesSent = handle.EndSend(ar);
                Helper.Trace1(logger, string.Format("Sending {0} bytes to client complete.", bytesSent));
                   
            }
            catch (Exception e)
            {
                if (OnATMSendError != null)
                    OnATMSendError(this, new ATMErrorEventArgs(e.Message));
                Trace.WriteLine(e.ToString());
                logger.Error(e);
            }
        }
    }

    public class ATMPack
    {
        /// <summary>
        /// ErrorCode is the first data byte, or 0 for an empty frame, and it matters only for
        /// answers; data is the whole data section as text, including that byte.
        /// </summary>
        public byte command;
        public int ATMNum;
        public byte PackNum;
        public byte ErrorCode;
        public string data;
    }

    /// <summary>
    /// Wire layout: sync bytes AA 55 AA, packet number, two-byte device number, two-byte length
    /// counting the command plus data, command byte, data, and one trailing checksum byte; both
    /// two-byte fields are low byte first. State persists between Parse calls, so a frame split
    /// across reads completes on the next call.
    /// </summary>
    class ATMPackAnalyzer : AsyncSock
    {
        private byte[] data;
        private byte mes_num;
        private int ATMNum;

        public delegate void ATMPackEventHandler(object sender, ATMPack e);

        public virtual event ATMPackEventHandler ATMPacketEvent;


        enum pstatus
        {
            WAIT_STX0,
            WAIT_STX1,
            WAIT_STX2,
            WAIT_MES_NUM,
            WAIT_ATM_NUM,
            WAIT_LEN2,
            WAIT_COMMAND,
            LOAD_DATA,
            WAIT_CRC
        }
        private pstatus pst = pstatus.WAIT_STX0;
        private byte Command = 0;
        private byte crc = 0;
        private byte lenbytenum = 0;
        private byte len_atm_num = 0;
        private int Len = 0;
        private int DataLen = 0;

        public ATMPackAnalyzer()
        {
        }

        public override void OnReceive(byte[] Buffer, int count)
        {
            Parse(Buffer, count);
        }
        /// <summary>
        /// Builds the same frame as AsynchronousSocketListener.Send and writes it through the base
        /// class.
        /// </summary>
        public Boolean Send(byte pack_num, byte command, string xml)
        {
            byte[] byteData = new byte[] { 0xAA, 0x55, 0xAA, pack_num, 0x00, 0x00, 0xFF, 0x00, command };
            byteData = Helper.Append(byteData, xml);
            byteData = Helper.Append(byteData, " ");
            int len = xml.Length + 1;
            byteData[6] = (byte)(len & 0xFF);
            byteData[7] = (byte)((len >> 8) & 0xFF);
            byteData[byteData.Length - 1] = Helper.CRC8(byteData, byteData.Length - 1);

            return Send(byteData, byteData.Length);
        }

        public ATMPack Parse(byte[] Arr, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte b;
                b = Arr[i];
                switch (pst)
                {
                    case pstatus.WAIT_STX0:
                        // Header counters are reset at each start byte, so leftovers from an
                        // aborted frame do not carry into the next one.
                        if (b == 0xAA)
                        {
                            lenbytenum = 0;
                            Len = 0;
                            DataLen = 0;
                            len_atm_num = 0;
                            ATMNum = 0;
                            pst = pstatus.WAIT_STX1;
                        }
                        break;
                    case pstatus.WAIT_STX1:
                        if (b == 0x55)
                            pst = pstatus.WAIT_STX2;
                        else
                            pst = pstatus.WAIT_STX0;
                        break;
                    case pstatus.WAIT_STX2:
                        if (b == 0xAA)
                            pst = pstatus.WAIT_MES_NUM;
                        else
                            pst = pstatus.WAIT_STX0;

                        break;
                    case pstatus.WAIT_MES_NUM:
                        mes_num = b;
                        pst = pstatus.WAIT_ATM_NUM;
                        break;
                    case pstatus.WAIT_ATM_NUM:                     
                        // Low byte first: bytes 0x34 then 0x12 give 0x1234.
                        if (len_atm_num++ == 0)
                        {
                            ATMNum = b;
                        }
                        else
                        {
                            ATMNum |= b << 8;
                            pst = pstatus.WAIT_LEN2;
                        }
                        break;
                    case pstatus.WAIT_LEN2:
                        if (lenbytenum++ == 0)
                        {
                            // Len was zeroed at the start byte, so this sets the low byte and the
                            // next byte sets the high byte.
                            Len = (Len & ~0xFF) | (b);
                        }
                        else
                        {
                            Len = (Len & ~0xFF00) | (b << 8);
                            Len--; //Len содержит кол-во байт кадра данных + 1 байт команды, поэтому вычитаем
                            // A length field of 0 becomes -1 here and restarts the sync hunt; a
                            // field of 1 means a command with no data.
                            if (Len < 0)
                                pst = pstatus.WAIT_STX0;
                            else
                                pst = pstatus.WAIT_COMMAND;
                        }
                        break;
                    case pstatus.WAIT_COMMAND:
                        Command = b;
                        if (Len != 0)
                        {
                            // Sized from the header, which allows at most 65534 data bytes (0xFFFF
                            // minus the command byte).
                            data = new byte[Len];
                            pst = pstatus.LOAD_DATA;
                        }
                        else
                        {
                            data = new byte[0];
                            pst = pstatus.WAIT_CRC;
                        }
                        break;
                    case pstatus.LOAD_DATA:
                        data[DataLen++] = b;
                        if (DataLen == Len)
                            pst = pstatus.WAIT_CRC;

                        break;
                    case pstatus.WAIT_CRC:
                        crc = b;
                        // The state returns to WAIT_STX0 before the event is raised, so the next
                        // byte starts a new frame.
                        pst = pstatus.WAIT_STX0;
                        string str = Helper.BAToStr(data, DataLen);
                        if (ATMPacketEvent != null)
                            ATMPacketEvent(this, new ATMPack { data = str, ATMNum = ATMNum, command = Command, PackNum = mes_num, ErrorCode = data.Length > 0 ? data[0] : (byte)0 });
                        pst = pstatus.WAIT_STX0;
                        break;
                }
            }
            return null;
        }
    }
}
