using System;

namespace UsbReadOnlyGuard
{
    internal interface IWindowsAuditCaptureSession : IDisposable
    {
        void StartWriter();
        void StartSubscription();
        AuditLifecycleStopEvidence StopAndFinalize();
    }
}
