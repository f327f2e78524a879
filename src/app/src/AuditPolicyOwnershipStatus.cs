namespace UsbReadOnlyGuard
{
    // Persisted in audit-policy-ownership.json (Status, IsRequired).
    internal enum AuditPolicyOwnershipStatus
    {
        Active = 1,
        ReleasedExternalConflict = 2
    }
}
