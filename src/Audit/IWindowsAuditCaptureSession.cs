using System;

namespace UsbReadOnlyGuard
{
    internal interface IWindowsAuditCaptureSession : IDisposable
    {
        string LogDirectory { get; }
        void StartWriter();
        void StartSubscription();
        AuditLifecycleStopEvidence StopAndFinalize();
    }
}
