namespace UsbReadOnlyGuard
{
    // Receives the audit worker's gap / hard-limit maintenance records.
    internal interface IUsbAuditMaintenanceLog
    {
        void Append(UsbAuditMaintenanceRecord record);
    }
}
