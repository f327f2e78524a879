/*
 * Service texts that MainForm joins into one status line, plus flags that enable its install and
 * uninstall buttons and show a recovery-needed service in the error colour.
 */
namespace UsbReadOnlyGuard
{
    internal sealed class ServiceManagementSnapshot
    {
        internal string Name { get; set; }
        internal string StatusText { get; set; }
        internal string InstallationText { get; set; }
        internal string RunningText { get; set; }
        internal string VersionText { get; set; }
        internal string IdentityText { get; set; }
        internal bool CanUninstall { get; set; }
        internal bool CanInstall { get; set; }
        internal bool RequiresRecovery { get; set; }
    }
}
