/*
 * Carries a worker's state, last error and reconciliation attempt count. The values are set once
 * in the constructor, are not validated, and have no setter callable from outside.
 */
namespace UsbReadOnlyGuard {
    /// <summary>
    /// Read-only diagnostic snapshot. It deliberately exposes no worker reference or method.
    /// </summary>
    internal sealed class UsbProtectionWorkerSnapshot {
        internal UsbProtectionWorkerSnapshot(
            UsbProtectionWorkerState state,
            ProtectionError lastError,
            long reconciliationAttempts
        ) {
            State = state;
            LastError = lastError;
            ReconciliationAttempts = reconciliationAttempts;
        }

        internal UsbProtectionWorkerState State { get; private set; }
        internal ProtectionError LastError { get; private set; }
        internal long ReconciliationAttempts { get; private set; }
    }
}
