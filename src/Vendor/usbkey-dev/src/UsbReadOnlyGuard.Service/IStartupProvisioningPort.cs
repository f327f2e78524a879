/*
 * Contract with separate install and start operations for the current service.
 */
namespace UsbReadOnlyGuard
{
    internal interface IStartupProvisioningPort
    {
        void InstallCurrentService();
        void StartCurrentService();
    }
}
