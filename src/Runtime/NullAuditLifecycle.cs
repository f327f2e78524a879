/*
 * Provides a no-op audit lifecycle as one shared instance: starting does nothing, and restoring
 * always reports RestoreOutcome.NoChange.
 */
namespace UsbReadOnlyGuard
{
    internal sealed class NullAuditLifecycle : IAuditLifecycle, IProtectionAuditLifecycle
    {
        internal static readonly NullAuditLifecycle Instance = new NullAuditLifecycle();

        private NullAuditLifecycle()
        {
        }

        public void EnsureRunning()
        {
        }

        public RestoreOutcome StopAndRestoreOwnedPolicy()
        {
            return RestoreOutcome.NoChange;
        }
    }
}
