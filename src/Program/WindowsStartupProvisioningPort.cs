/*
 * Adapts a Windows service manager to the startup provisioning port for the current executable
 * path, which is checked for being non-blank at construction. An install is accepted only when the
 * manager reports an installed, owned service that needs no recovery. Any other status, null
 * included, throws InvalidOperationException.
 */
using System;

namespace UsbReadOnlyGuard
{
    // Installs and starts the current service through the service manager's journaled install / start.
    internal sealed class WindowsStartupProvisioningPort : IStartupProvisioningPort
    {
        private readonly IWindowsServiceManager services;
        private readonly string sourceExecutable;

        internal WindowsStartupProvisioningPort(IWindowsServiceManager services, string sourceExecutable)
        {
            if (services == null) throw new ArgumentNullException("services");
            if (string.IsNullOrWhiteSpace(sourceExecutable))
            {
                throw new ArgumentException("The current program path is required.", "sourceExecutable");
            }
            this.services = services;
            // The path is stored exactly as given, with no normalization.
            this.sourceExecutable = sourceExecutable;
        }

        public void InstallCurrentService()
        {
            ServiceLifecycleStatus status = services.Install(sourceExecutable);
            if (status == null || !status.Installed || !status.Owned || status.RecoveryRequired)
            {
                throw new InvalidOperationException("后台服务安装未完成，需要恢复。");
            }
        }

        public void StartCurrentService()
        {
            // No status is checked here; whatever StartOwned throws reaches the caller unchanged.
            services.StartOwned();
        }
    }
}
