/*
 * Four maintenance kinds start at 1, so zero is undefined.
 */
namespace UsbReadOnlyGuard
{
    internal enum AuditStoreMaintenanceKind
    {
        Recovery = 1,
        ManualDeletion = 2,
        AutomaticRetention = 3,
        RetentionLimitUnmet = 4
    }
}
