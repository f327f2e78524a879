/*
 * Groups the ownership record, Windows service record and installed binary from one capture.
 * ServiceOwnershipEvidenceProvider fills it with copies of all three.
 */
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;


namespace UsbReadOnlyGuard
{
    internal sealed class FreshServiceIdentity
    {
        internal ServiceInstallState Ownership { get; set; }
        internal ServiceRecord Service { get; set; }
        internal InstalledBinary Installed { get; set; }
    }
}
