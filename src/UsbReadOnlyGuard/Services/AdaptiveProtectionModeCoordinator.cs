/*
 * Sends every protection-mode operation to one of two coordinators and makes the choice again on
 * each call from a fresh service status. The remote coordinator is used only when the Windows
 * service is installed, running, owned, not awaiting recovery and at exactly this product version.
 * In every other case, including when the status check throws, the local one handles the call.
 * Because the choice is made per call, consecutive operations can reach different coordinators if
 * the service changes state between them.
 */
using System;

namespace UsbReadOnlyGuard
{
    internal sealed class AdaptiveProtectionModeCoordinator : IProtectionModeCoordinator
    {
        private readonly IProtectionModeCoordinator local;
        private readonly IProtectionModeCoordinator remote;
        private readonly IWindowsServiceManager services;
        private readonly string productVersion;

        internal AdaptiveProtectionModeCoordinator(
            IProtectionModeCoordinator local,
            IProtectionModeCoordinator remote,
            IWindowsServiceManager services,
            string productVersion)
        {
            if (local == null)
            {
                throw new ArgumentNullException("local");
            }

            if (remote == null)
            {
                throw new ArgumentNullException("remote");
            }

            if (services == null)
            {
                throw new ArgumentNullException("services");
            }

            // Whitespace-only versions are refused because Select compares this value ordinally to
            // the installed service version.
            if (string.IsNullOrWhiteSpace(productVersion))
            {
                throw new ArgumentException("Product version is required.", "productVersion");
            }

            this.local = local;
            this.remote = remote;
            this.services = services;
            this.productVersion = productVersion;
        }

        public DevicePolicyStatus Inspect()
        {
            return Select().Inspect();
        }

        public DevicePolicyStatus SwitchMode(ProtectionMode target, long expectedVersion)
        {
            return Select().SwitchMode(target, expectedVersion);
        }

        public DevicePolicyStatus AddAllowedDevice(string deviceKey, long expectedVersion)
        {
            return Select().AddAllowedDevice(deviceKey, expectedVersion);
        }

        public DevicePolicyStatus RemoveAllowedDevice(string deviceKey, long expectedVersion)
        {
            return Select().RemoveAllowedDevice(deviceKey, expectedVersion);
        }

        public DevicePolicyStatus Recover()
        {
            return Select().Recover();
        }

        public DevicePolicyStatus Recover(long expectedVersion)
        {
            return Select().Recover(expectedVersion);
        }

        public DevicePolicyStatus PrepareUpdate(long expectedVersion)
        {
            return Select().PrepareUpdate(expectedVersion);
        }

        public DevicePolicyStatus PrepareUninstall(long expectedVersion)
        {
            return Select().PrepareUninstall(expectedVersion);
        }

        /// <summary>
        /// Only the status inspection sits inside this try. Exceptions thrown by the chosen
        /// coordinator's operation are outside it and reach the caller unchanged.
        /// </summary>
        private IProtectionModeCoordinator Select()
        {
            try
            {
                ServiceLifecycleStatus status = services.Inspect();
                if (status != null &&
                    status.Installed &&
                    status.Running &&
                    status.Owned &&
                    !status.RecoveryRequired &&
                    string.Equals(
                        status.InstalledVersion,
                        productVersion,
                        StringComparison.Ordinal))
                {
                    return remote;
                }
            }
            catch (Exception exception)
            {
                // Any other failure while inspecting is absorbed, so the operation still runs on
                // the local coordinator.
                if (IsCritical(exception))
                {
                    throw;
                }
            }

            return local;
        }

        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException ||
                exception is StackOverflowException;
        }
    }
}
