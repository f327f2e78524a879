/*
 * Contract that inspects and returns the service lifecycle status.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceLifecycleStatusReader
    {
        ServiceLifecycleStatus Inspect();
    }
}
