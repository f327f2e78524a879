namespace UsbReadOnlyGuard
{
    internal interface IWindowsServiceManager : IServiceLifecycleStatusReader
    {
        ServiceLifecycleStatus Install(string sourceExecutable);
        ServiceLifecycleStatus Update(string sourceExecutable, long expectedConfigurationVersion);
        ServiceLifecycleStatus Uninstall(long expectedConfigurationVersion);
        void StartOwned();
        void StopOwned();
        void DeleteOwned();
    }
}
