/*
 * Declares two event-handler delegates with untyped payloads, an OPERATION enum that pairs each
 * action with an in-progress state, and a byte-backed ErrorType enum.
 */
using System;
using System.IO.Ports;
using System.Timers;

namespace CYSAREX
{
    public delegate void LCEventHandler(Object sender, object e);
    public delegate void ATMEventHandler(Object sender, object e);

    public enum OPERATION
    {
        NONE = 0,
        ACTIVATION,
        ACTIVATION_IN_PROGRESS,
        DEACTIVATION,
        DEACTIVATION_IN_PROGRESS,
        OPENTURN,
        OPENTURN_IN_PROGRESS,
        CLOSETURN,
        CLOSETURN_IN_PROGRESS
    }

    public enum ErrorType : byte
    {
        NoError = 0,
        /// <summary>
        /// DeviceError and DriverError take the implicit values 1 and 2; every other member is set
        /// explicitly.
        /// </summary>
        DeviceError,
        DriverError,
        LogicalError = 4,
        LogicalWarning = 8,
        Locked = 16,
        Stopped = 17,
        DeviceWarning = 32
    }
}
