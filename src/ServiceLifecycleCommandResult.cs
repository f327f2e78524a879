/*
 * An immutable pairing of a status and a lifecycle outcome. It is checked at construction so that
 * each instance has a non-null status and a defined outcome other than None.
 */
using System;

namespace UsbReadOnlyGuard {
    /// <summary>
    /// Pairs the observed protection status with the outcome of a service lifecycle command.
    /// </summary>
    internal sealed class ServiceLifecycleCommandResult {
        internal ServiceLifecycleCommandResult(
            DevicePolicyStatus status,
            ServiceLifecycleCommandOutcome outcome
        ) {
            if (status == null) {
                throw new ArgumentNullException("status");
            }
            // Rejects None, and also any integer cast to the enum that names no member.
            if (!Enum.IsDefined(typeof(ServiceLifecycleCommandOutcome), outcome) || outcome == ServiceLifecycleCommandOutcome.None) {
                throw new ArgumentOutOfRangeException("outcome");
            }
            Status = status;
            Outcome = outcome;
        }

        internal DevicePolicyStatus Status { get; private set; }
        internal ServiceLifecycleCommandOutcome Outcome { get; private set; }
    }
}
