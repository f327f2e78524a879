namespace UsbReadOnlyGuard
{
    internal interface IServiceInstallStateStore
    {
        bool Exists { get; }
        ServiceInstallState Load();
        void Save(ServiceInstallState state);
        void Create(ServiceInstallState state);
        void Save(ServiceInstallState expected, ServiceInstallState replacement);
        void Delete();
        void Delete(ServiceInstallState expected);
    }
}
