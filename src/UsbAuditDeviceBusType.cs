namespace UsbReadOnlyGuard
{
    // Persisted in the audit device mapping (BusType).
    internal enum UsbAuditDeviceBusType
    {
        Usb = 1
    }
}
