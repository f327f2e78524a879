namespace UsbReadOnlyGuard
{
    internal interface IWindowsAuditCaptureSessionFactory
    {
        string LogDirectory { get; }
        IWindowsAuditCaptureSession Open();
    }
}
