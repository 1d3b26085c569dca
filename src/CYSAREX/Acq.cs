/*
 * Event argument types for connection errors and received packets. Each subclass constructor sets
 * EventType to match, so handlers can switch on it before casting.
 */
using System;
using System.Net.Sockets;

namespace CYSAREX
{
    public class AcqEventArgs : EventArgs
    {
        public ACQ_EVENT_TYPE EventType;
    }

    public class AcqErrEventArgs : AcqEventArgs
    {
        public string Error;
        public AcqErrEventArgs(string Err)
        {
            EventType = ACQ_EVENT_TYPE.CONNECTION_ERROR;
            Error = Err;
        }
    }

    public class AcqRcvEventArgs : AcqEventArgs
    {
        public int Class = 0;
        public int Code = 0;
        public string TerminalID = string.Empty;
        public int Len = 0;
        public byte[] Data = null;
        /// <summary>
        /// Data is stored by reference, not copied, and Len is kept apart from Data.Length.
        /// </summary>
        public AcqRcvEventArgs(int Class, int Code, string TerminalID, int Len, byte[] Data)
        {
            EventType = ACQ_EVENT_TYPE.PACK_RECEIVED;
            this.Class = Class;
            this.Code = Code;
            this.TerminalID = TerminalID;
            this.Len = Len;
            this.Data = Data;
        }
    }

    public enum ACQ_EVENT_TYPE
    {
        CONNECTION_ERROR = 0,
        PACK_RECEIVED = 1,
        TIMEOUT = 2
    }

}
