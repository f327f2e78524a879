/*
 * Install state store whose Save and Delete take the state the caller expects to replace.
 */
namespace UsbReadOnlyGuard
{
    internal interface IServiceInstallStateStore
    {
        bool Exists { get; }
        ServiceInstallState Load();
        void Create(ServiceInstallState state);
        void Save(ServiceInstallState expected, ServiceInstallState replacement);
        void Delete(ServiceInstallState expected);
    }
}
