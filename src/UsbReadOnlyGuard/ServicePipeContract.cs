/*
 * Shared constants for the service pipe: protocol version, pipe name, a 1,048,576-byte message cap
 * and a 30-second default timeout.
 */
using System;

namespace UsbReadOnlyGuard {
    internal static class ServicePipeContract {
        internal const int ProtocolVersion = 1;
        internal const string PipeName = "TALRANO_TalveDex_USBRO_ServicePipe.v1";
        internal const int MaximumMessageBytes = 1024 * 1024;
        internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    }
}
