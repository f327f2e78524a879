/*
 * Exposes current protection errors and records a successful command with its resulting status.
 */
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    internal interface IServiceWorkerDiagnostics
    {
        IList<ProtectionError> GetCurrentErrors();
        void CompleteSuccessfulCommand(ServiceCommandKind command, DevicePolicyStatus status);
    }
}
