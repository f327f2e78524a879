/*
 * Adds install, uninstall by expected configuration version, and owned start to the lifecycle
 * status reader.
 */
namespace UsbReadOnlyGuard
{
    internal interface IWindowsServiceManager : IServiceLifecycleStatusReader
    {
        ServiceLifecycleStatus Install(string sourceExecutable);
        ServiceLifecycleStatus Uninstall(long expectedConfigurationVersion);
        void StartOwned();
    }
}
