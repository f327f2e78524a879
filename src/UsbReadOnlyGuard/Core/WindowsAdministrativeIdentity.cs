/*
 * Reports the current Windows user's SID and whether the process is elevated. Each read of
 * CurrentUser takes a new WindowsIdentity, disposed once User is read; the elevation check
 * delegates to AdministratorStartup.
 */
using System.Security.Principal;

namespace UsbReadOnlyGuard
{
    internal sealed class WindowsAdministrativeIdentity : IAdministrativeIdentity
    {
        public SecurityIdentifier CurrentUser
        {
            get
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return identity.User;
                }
            }
        }

        public bool IsElevatedAdministrator
        {
            get { return AdministratorStartup.IsElevated; }
        }
    }
}
