/*
 * Tries to begin a command and returns a lease that reports admission.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceCommandAdmissionGate
    {
        IServiceCommandExecutionLease TryBeginCommand(ServiceCommandKind command);
    }
}
