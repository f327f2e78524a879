/*
 * Reports at startup whether the background service and USB read-only protection are in order, and
 * supplies the real sleep and UTC clock used while waiting. VerifyProtection inspects the service
 * and the device policy, counts devices whose observed read-only state matches what each rule asks
 * for, and folds all of this into a StartupProtectionVerification.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal sealed class WindowsStartupProtectionVerifier : IStartupProtectionVerifier
    {
        private readonly IWindowsServiceManager services;
        private readonly IProtectionModeCoordinator protection;

        internal WindowsStartupProtectionVerifier(
            IWindowsServiceManager services,
            IProtectionModeCoordinator protection)
        {
            if (services == null) throw new ArgumentNullException("services");
            if (protection == null) throw new ArgumentNullException("protection");
            this.services = services;
            this.protection = protection;
        }

        /// <summary>
        /// Throws InvalidOperationException if either inspection returns null.
        /// </summary>
        public StartupProtectionVerification VerifyProtection()
        {
            ServiceLifecycleStatus service = services.Inspect();
            if (service == null)
                throw new InvalidOperationException("后台服务状态检查未返回结果。");
            DevicePolicyStatus policy = protection.Inspect();
            // The startup turns protection on: a stored Off is switched to AllReadOnly before the check.
            if (policy != null && policy.Mode == ProtectionMode.Off)
                policy = protection.SwitchMode(ProtectionMode.AllReadOnly, policy.ConfigurationVersion);
            if (policy == null)
                throw new InvalidOperationException("USB 保护状态检查未返回结果。");

            int verifiedCount = 0;
            bool allVerified = true;
            // A device counts as verified only when its rule is verified and its actual state
            // matches the desired one. For example, DesiredWritable false with ActualReadOnly true
            // counts; DesiredWritable true with ActualReadOnly true does not; a null entry fails.
            foreach (DeviceRuleResult result in policy.Devices)
            {
                bool observedSafely = result != null
                    && result.Verified
                    && (result.DesiredWritable
                        ? !result.ActualReadOnly
                        : result.ActualReadOnly);
                if (observedSafely) verifiedCount++;
                else allVerified = false;
            }

            // Only AllReadOnly and DeviceManaged count as intending read-only protection.
            bool readOnlyIntended = policy.Mode == ProtectionMode.AllReadOnly
                || policy.Mode == ProtectionMode.DeviceManaged;
            // The service counts as healthy only if installed, owned and not in recovery; the
            // version flag is an exact ordinal match against the literal string.
            return new StartupProtectionVerification(
                service.Installed && service.Owned && !service.RecoveryRequired,
                String.Equals(service.InstalledVersion, "0.9.29.0", StringComparison.Ordinal),
                service.AutomaticStart,
                service.Running,
                true,
                readOnlyIntended
                    && !policy.RecoveryRequired
                    && policy.Errors.Count == 0
                    && allVerified,
                policy.Devices.Count,
                verifiedCount
            );
        }
    }

    internal sealed class SystemStartupWaiter : IStartupWaiter
    {
        public void Wait(TimeSpan duration)
        {
            // A zero or negative duration is rejected; otherwise the calling thread blocks for the
            // whole duration.
            if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("duration");
            System.Threading.Thread.Sleep(duration);
        }
    }

    internal sealed class SystemStartupClock : IStartupClock
    {
        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
