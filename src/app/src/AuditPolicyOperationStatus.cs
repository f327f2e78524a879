/*
 * Result codes for an audit-policy operation; they start at 1, leaving 0 undefined.
 */
namespace UsbReadOnlyGuard
{
    internal enum AuditPolicyOperationStatus
    {
        Failed = 1,
        Active = 2,
        Restored = 3,
        NoOwnership = 4,
        ExternalConflict = 5
    }
}
