using System.Security.AccessControl;

namespace UsbReadOnlyGuard
{
    internal interface IStateSecurityProvider
    {
        DirectorySecurity GetDirectorySecurity(string path);
        void SetDirectorySecurity(string path, DirectorySecurity security);
        FileSecurity GetFileSecurity(string path);
        void SetFileSecurity(string path, FileSecurity security);
    }
}
