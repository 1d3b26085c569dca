/*
 * Wraps a TCP client socket so that connecting and sending block the caller while the work runs
 * through the socket's Begin/End callbacks, each paired with a ManualResetEvent. Receiving stays
 * asynchronous: Run starts a BeginReceive loop, and CallReceive passes each chunk to the virtual
 * OnReceive, which subclasses override, and then re-arms the receive. Callback failures are stored
 * for GetLastError and raised through NewPacketEvent as AcqErrEventArgs. Connect must run before
 * Run or Send, because both use the socket it creates.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace CYSAREX
{
    public class AsyncSock : IDisposable
    {
        private String Error;
        private object Param = null;
        private Socket clientSock = null;
        /// <summary>
        /// Each event is Reset before its Begin call and Set in the callback's finally block, so
        /// the waiting thread is released whether the operation succeeded or threw.
        /// </summary>
        private readonly ManualResetEvent connected = new ManualResetEvent(false);
        private readonly ManualResetEvent sent = new ManualResetEvent(false);
        private readonly ManualResetEvent received = new ManualResetEvent(false);
        /// <summary>
        /// Allocated once per instance at construction with len_receive_buf bytes, 10240 by
        /// default, and reused for every receive. Its contents stay valid only during OnReceive,
        /// because the next BeginReceive starts after OnReceive returns.
        /// </summary>
        protected byte[] receive_buf = null;
        public static int len_receive_buf = 10 * 1024;

        public delegate void NewPacketEventHandler(Object sender, AcqEventArgs e);
        public virtual event NewPacketEventHandler NewPacketEvent;
        /// <summary>
        /// Lets other code raise NewPacketEvent; nothing happens when no handler is subscribed.
        /// </summary>
        public void InvokeClientEvent(Object sender, AcqEventArgs e)
        {
            if (NewPacketEvent != null)
                NewPacketEvent(sender, e); 
        }

        public AsyncSock()
        {
            receive_buf = new byte[len_receive_buf];
        }

        public String GetLastError()
        {
            return Error;
        }

        /// <summary>
        /// On failure the error is recorded and reported, and Connect then sees Connected as false
        /// and returns it.
        /// </summary>
        private void OnConnectCallback(IAsyncResult result)
        {
            Socket clientsock = (Socket)result.AsyncState;
            try
            {
                clientsock.EndConnect(result);
            }
            catch (SocketException se)
            {
                Error = "Ошибка соединения. " + se.Message;
                AcqErrEventArgs ev = new AcqErrEventArgs(Error);
                if (NewPacketEvent != null)
                    NewPacketEvent(this, ev);
            }
            finally
            {
                connected.Set();
            }
        }

        /// <summary>
        /// Blocks the caller until the connect attempt finishes. Returns true at once if the
        /// existing socket still passes IsConnected; otherwise the old one is closed and a new
        /// socket replaces it.
        /// </summary>
        public bool Connect(String addr, int port)
        {
            try
            {
                // Poll waits up to 1000 microseconds for the socket to become writable, and only
                // then is IsConnected asked whether the existing connection can be reused.
                if (clientSock != null)
                    if (clientSock.Poll(1000, SelectMode.SelectWrite))
                    {
                        if (IsConnected())
                            return true;
                    }
                clientSock?.Close();
                clientSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                connected.Reset();
                clientSock.BeginConnect(addr, port, new AsyncCallback(OnConnectCallback), clientSock);
                // Waits with no timeout until OnConnectCallback runs.
                connected.WaitOne();

                return clientSock.Connected;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A socket that is readable but has no bytes available means the peer closed the
        /// connection or an error occurred, so that case counts as disconnected. An idle open
        /// socket is not readable and counts as connected.
        /// </summary>
        public bool IsConnected()
        {
            if (clientSock == null)
                return false;
            else
                return !(clientSock.Poll(1000, SelectMode.SelectRead) && clientSock.Available == 0);
        }

        /// <summary>
        /// Shuts down both directions of a connected socket, then closes the socket; clientSock is
        /// null afterwards, so a later Connect makes a new one.
        /// </summary>
        public void Close()
        {
            try
            {
                // The early return still runs the finally block, so a dead socket is closed and
                // cleared without trying Shutdown.
                if (!IsConnected())
                {
                    return;
                }
                clientSock.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException) { }
            finally
            {
                clientSock?.Close();
                clientSock = null;
            }
        }

        public void Dispose()
        {
            connected.Dispose();
            sent.Dispose();
            received.Dispose();
            Close();
        }

        public bool Send(String msg)
        {
            // UTF-8 can use several bytes per character: "AB" gives 2 bytes but two Cyrillic
            // letters give 4, so the byte count, not msg.Length, is passed on.
            byte[] byteData = Encoding.UTF8.GetBytes(msg);
            return Send(byteData, byteData.Length);
        }

        public bool Send(byte[] arr, int len)
        {
            if (!IsConnected())
            {
                Error = "Соединение не установлено";
                return false;
            }
            sent.Reset();
            clientSock.BeginSend(arr, 0, len, 0, new AsyncCallback(SendCallback), this);
            // Returns true once the callback has run, even when EndSend threw; that failure shows
            // only through GetLastError and NewPacketEvent.
            sent.WaitOne();
            return true;
        }

        private void SendCallback(IAsyncResult ar)
        {
            // AsyncState is this same instance, as passed by Send.
            AsyncSock clientsock = (AsyncSock)ar.AsyncState;
            try
            {
                clientsock.clientSock.EndSend(ar);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                AcqErrEventArgs ev = new AcqErrEventArgs(Error);
                if (NewPacketEvent != null)
                    NewPacketEvent(this, ev);
            }
            finally
            {
                sent.Set();
            }
        }

        public virtual void OnReceive(byte[] Buffer, int count)
        {
        }

        public void CallReceive(IAsyncResult ar)
        {
            int bytesRead = 0;
            AsyncSock clientsock = (AsyncSock)ar.AsyncState;
            try
            {
                // EndReceive returns 0 when the remote side has closed the connection; that case
                // is handled below.
                bytesRead = clientsock.clientSock.EndReceive(ar);
                Trace.WriteLine(" Получено " + bytesRead + " байт");
                Helper.TraceHex(clientsock.receive_buf, bytesRead);
                OnReceive(clientsock.receive_buf, bytesRead);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                AcqErrEventArgs ev = new AcqErrEventArgs(Error);
                if (NewPacketEvent != null)
                    NewPacketEvent(this, ev);
                // After an exception the loop stops, because no new receive is started.
                return;
            }

            // Only a positive byte count re-arms the receive; zero ends the loop and is reported
            // as a remote disconnect.
            if (bytesRead > 0)
            {
                // Готовимся к следующему приему
                try
                {
                    clientsock.clientSock.BeginReceive(clientsock.receive_buf, 0, AsyncSock.len_receive_buf, 0, new AsyncCallback(CallReceive), clientsock);
                }
                catch (Exception ex)
                {
                    Error = ex.Message;
                    AcqErrEventArgs ev = new AcqErrEventArgs(Error);
                    if (NewPacketEvent != null)
                        NewPacketEvent(this, ev);
                }
            }
            else
            {
                Error = "Соединение разорвано удаленным хостом";
                AcqErrEventArgs ev = new AcqErrEventArgs(Error);
                if (NewPacketEvent != null)
                    NewPacketEvent(this, ev);
            }
        }

        public void Run()
        {
            // Starts the receive loop, and each completed read continues in CallReceive.
            // clientSock must already exist from Connect.
            clientSock.BeginReceive(receive_buf, 0, len_receive_buf, 0, new AsyncCallback(CallReceive), this);
        }

    }
}
