/*
 * Disposable pipe server host: start it, request a stop, then wait with a timeout.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IServicePipeServerHost : IDisposable
    {
        void Start();
        void RequestStop();
        bool WaitForStopped(TimeSpan timeout);
    }
}
