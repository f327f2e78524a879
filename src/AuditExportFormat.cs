namespace UsbReadOnlyGuard
{
    internal enum AuditExportFormat
    {
        Csv = 1,
        JsonLines = 2
    }
}
