/*
 * Disposable command lease exposing Admitted and a Complete call that takes a status and an
 * outcome.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal interface IServiceCommandExecutionLease : IDisposable
    {
        bool Admitted { get; }
        void Complete(DevicePolicyStatus status, ServiceLifecycleCommandOutcome outcome);
    }
}
