/*
 * Runs one service lifecycle command against an expected version and returns its result.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceLifecycleCommandCoordinator
    {
        ServiceLifecycleCommandResult ExecuteLifecycleCommand(ServiceCommandKind command, long expectedVersion);
    }
}
