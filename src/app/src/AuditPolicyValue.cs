namespace UsbReadOnlyGuard
{
    // Persisted in audit-policy-ownership.json; mapped to the POLICY_AUDIT_EVENT_* flags by WindowsAuditPolicyGateway.
    internal enum AuditPolicyValue
    {
        Unchanged = 1,
        Success = 2,
        Failure = 3,
        SuccessAndFailure = 4,
        Disabled = 5
    }
}
