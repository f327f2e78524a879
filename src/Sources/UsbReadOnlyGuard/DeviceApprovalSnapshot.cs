/*
 * Pairs a device approval state with a policy status and reports whether the state still awaits
 * confirmation.
 */
namespace UsbReadOnlyGuard {
    internal sealed class DeviceApprovalSnapshot {
        internal DeviceApprovalSnapshot(
            DeviceApprovalState state,
            DevicePolicyStatus status) {
            State = state;
            Status = status;
        }

        internal DeviceApprovalState State { get; private set; }
        internal DevicePolicyStatus Status { get; private set; }
        /// <summary>
        /// False when State is null or its phase is None; any other phase counts as awaiting
        /// confirmation.
        /// </summary>
        internal bool RequiresConfirmation {
            get {
                return State != null &&
                    State.Phase != DeviceApprovalPhase.None;
            }
        }
    }
}
