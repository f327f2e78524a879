namespace UsbReadOnlyGuard
{
    internal interface IWindowsAuditPolicyLifecycle
    {
        AuditPolicyEnsureResult EnsureEnabled();
        AuditPolicyRestoreResult Restore();
    }
}
