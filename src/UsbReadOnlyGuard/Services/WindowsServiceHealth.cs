/*
 * Answers service-health questions by reading the Windows service manager's status. Every property
 * calls Inspect afresh, so two properties read one after another come from separate snapshots and
 * can disagree.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal sealed class WindowsServiceHealth : IServiceHealth
    {
        private readonly IWindowsServiceManager manager;
        private readonly string productVersion;

        internal WindowsServiceHealth(IWindowsServiceManager manager, string productVersion)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            // Blank versions are refused because IsVersionCompatible matches against this value
            // exactly.
            if (string.IsNullOrWhiteSpace(productVersion))
            {
                throw new ArgumentException("Product version is required.", "productVersion");
            }

            this.manager = manager;
            this.productVersion = productVersion;
        }

        public bool IsInstalled
        {
            get { return manager.Inspect().Installed; }
        }

        public bool IsRunning
        {
            get { return manager.Inspect().Running; }
        }

        public bool IsAutomaticStart
        {
            get { return manager.Inspect().AutomaticStart; }
        }

        public string ProductVersion
        {
            get
            {
                ServiceLifecycleStatus status = manager.Inspect();
                // A service with no recorded version reports an empty string instead of null.
                return status.InstalledVersion ?? string.Empty;
            }
        }

        public bool IsVersionCompatible
        {
            get
            {
                ServiceLifecycleStatus status = manager.Inspect();
                // Compatibility needs ownership and an exact ordinal version match. Running state
                // and recovery status are not considered here.
                return status.Owned &&
                    string.Equals(
                        status.InstalledVersion,
                        productVersion,
                        StringComparison.Ordinal);
            }
        }
    }
}
