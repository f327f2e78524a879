/*
 * Wraps another protection mode coordinator so that mode, allow-list and recovery changes are
 * paired with device-control enforcement. For most changes it freezes all devices first, then
 * delegates the persisted change to the inner coordinator. It re-applies per-device write access
 * only if the approval state is Normal, and usually returns a fresh inspection. When device-level
 * control is unavailable, device-managed mode is refused or downgraded to all-read-only and a
 * notice is appended to the status. Inspection and update or uninstall preparation pass straight
 * through.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace UsbReadOnlyGuard
{
    // Device-control synchronization decorator for the protection mode coordinator.
    internal sealed class DeviceControlSynchronizedProtectionModeCoordinator : IProtectionModeCoordinator, IServiceLifecycleCommandCoordinator
    {
        private readonly IProtectionModeCoordinator inner;
        private readonly IDeviceControlEnforcer enforcer;
        private readonly IDeviceApprovalStateStore approvalStore;
        private readonly IDevicePolicyStore policyStore;
        private readonly IUsbDiskInventory inventory;

        internal DeviceControlSynchronizedProtectionModeCoordinator(
            IProtectionModeCoordinator inner,
            IDeviceControlEnforcer enforcer,
            IDeviceApprovalStateStore approvalStore,
            IDevicePolicyStore policyStore,
            IUsbDiskInventory inventory)
        {
            if (inner == null) throw new ArgumentNullException("inner");
            if (enforcer == null) throw new ArgumentNullException("enforcer");
            if (approvalStore == null) throw new ArgumentNullException("approvalStore");
            if (policyStore == null) throw new ArgumentNullException("policyStore");
            if (inventory == null) throw new ArgumentNullException("inventory");
            this.inner = inner;
            this.enforcer = enforcer;
            this.approvalStore = approvalStore;
            this.policyStore = policyStore;
            this.inventory = inventory;
        }

        public DevicePolicyStatus Inspect()
        {
            return inner.Inspect();
        }

        public DevicePolicyStatus SwitchMode(ProtectionMode target, long expectedVersion)
        {
            // For AllReadOnly, a missing capability is only remembered: the mode is still switched
            // and the notice is added to the final status.
            PlatformNotSupportedException unavailableAllReadOnly = null;
            if (target == ProtectionMode.AllReadOnly)
            {
                try { enforcer.FreezeAll(); }
                catch (PlatformNotSupportedException exception)
                {
                    unavailableAllReadOnly = exception;
                }
            }
            else if (target == ProtectionMode.DeviceManaged)
            {
                // Prove Device Control support before committing DeviceManaged.
                try { enforcer.FreezeAll(); }
                catch (PlatformNotSupportedException exception)
                {
                    // Returns before the inner switch, so the configuration and its version stay
                    // unchanged; any other exception from the probe also propagates before a
                    // switch.
                    return WithCapabilityNotice(inner.Inspect(), exception,
                        "按设备分别开放写入需要 Microsoft Defender for Endpoint；" +
                        "当前系统未启用该能力，配置未改变，USB 保持原有保护状态。");
                }
            }
            // The branches below follow the mode the inner coordinator reports, not the requested
            // target.
            DevicePolicyStatus status = inner.SwitchMode(target, expectedVersion);
            if (status.Mode == ProtectionMode.AutomaticSafety)
            {
                enforcer.RestoreOwnedSettings();
            }
            else if (status.Mode == ProtectionMode.DeviceManaged)
            {
                // Skipped while an approval session is pending or in recovery, so the devices
                // frozen above stay frozen.
                SynchronizeIfConfirmed();
            }
            DevicePolicyStatus stable = inner.Inspect();
            return unavailableAllReadOnly == null ? stable : WithCapabilityNotice(
                stable, unavailableAllReadOnly,
                "Microsoft Defender for Endpoint 当前不可用；已改由 Windows 全局写保护策略和磁盘只读属性完成全局只读保护。");
        }

        /// <summary>
        /// Freezes before editing the list, so a removed device loses write access even if the
        /// later sync is skipped or the inner call throws.
        /// </summary>
        public DevicePolicyStatus AddAllowedDevice(string deviceKey, long expectedVersion)
        {
            enforcer.FreezeAll();
            DevicePolicyStatus status = inner.AddAllowedDevice(deviceKey, expectedVersion);
            // Returns the inner status taken before synchronization, not a fresh inspection.
            SynchronizeIfConfirmed();
            return status;
        }

        public DevicePolicyStatus RemoveAllowedDevice(string deviceKey, long expectedVersion)
        {
            enforcer.FreezeAll();
            DevicePolicyStatus status = inner.RemoveAllowedDevice(deviceKey, expectedVersion);
            SynchronizeIfConfirmed();
            return status;
        }

        public DevicePolicyStatus Recover()
        {
            DevicePolicyStatus recovered = inner.Recover();
            return FinishRecovery(recovered);
        }

        public DevicePolicyStatus Recover(long expectedVersion)
        {
            DevicePolicyStatus recovered = inner.Recover(expectedVersion);
            return FinishRecovery(recovered);
        }

        public DevicePolicyStatus PrepareUpdate(long expectedVersion)
        {
            return inner.PrepareUpdate(expectedVersion);
        }

        public DevicePolicyStatus PrepareUninstall(long expectedVersion)
        {
            return inner.PrepareUninstall(expectedVersion);
        }

        /// <summary>
        /// Delegates when the inner coordinator supports lifecycle commands; otherwise runs
        /// PrepareUninstall for that command and PrepareUpdate for any other, reporting the
        /// committed-or-post-journal-failure outcome.
        /// </summary>
        public ServiceLifecycleCommandResult ExecuteLifecycleCommand(ServiceCommandKind command, long expectedVersion)
        {
            IServiceLifecycleCommandCoordinator lifecycle = inner as IServiceLifecycleCommandCoordinator;
            if (lifecycle != null) return lifecycle.ExecuteLifecycleCommand(command, expectedVersion);
            return new ServiceLifecycleCommandResult(command == ServiceCommandKind.PrepareUninstall
                ? inner.PrepareUninstall(expectedVersion) : inner.PrepareUpdate(expectedVersion),
                ServiceLifecycleCommandOutcome.CommittedOrPostJournalFailure);
        }

        /// <summary>
        /// Reads the stored approval and policy state rather than the caller's status. It acts only
        /// in the Normal phase: AllReadOnly freezes everything, DeviceManaged grants write access
        /// to allowed devices that are online, and other modes change nothing. Duplicate keys
        /// throw, as in the approval coordinator.
        /// </summary>
        private void SynchronizeIfConfirmed()
        {
            DeviceApprovalState approval = approvalStore.LoadOrCreate();
            if (approval.Phase != DeviceApprovalPhase.Normal) return;
            DevicePolicyConfiguration configuration = policyStore.LoadOrCreate();
            if (configuration.Mode == ProtectionMode.AllReadOnly)
            {
                enforcer.FreezeAll();
                return;
            }
            if (configuration.Mode != ProtectionMode.DeviceManaged) return;
            IList<UsbDisk> disks = inventory.GetUsbDisks();
            Dictionary<string, UsbDisk> online =
                new Dictionary<string, UsbDisk>(StringComparer.Ordinal);
            foreach (UsbDisk disk in disks)
            {
                if (disk == null || !disk.IsUsb || disk.IsSystemRelated || !disk.IsMediaPresent) continue;
                string key = DeviceAuthorizationKey.Build(disk);
                if (online.ContainsKey(key)) throw new InvalidOperationException("Duplicate USB device identity detected.");
                online.Add(key, disk);
            }
            List<UsbDisk> onlineForApproval = new List<UsbDisk>();
            foreach (AllowedDeviceRecord record in configuration.AllowedDevices)
            {
                UsbDisk disk;
                if (online.TryGetValue(record.DeviceKey, out disk)) onlineForApproval.Add(disk);
            }
            enforcer.ApplyApproved(onlineForApproval);
        }

        /// <summary>
        /// A status that still needs recovery is returned untouched; automatic mode restores owned
        /// settings, and any other mode is frozen first.
        /// </summary>
        private DevicePolicyStatus FinishRecovery(DevicePolicyStatus recovered)
        {
            if (recovered == null) throw new InvalidOperationException("Protection recovery returned no status.");
            if (recovered.RecoveryRequired) return recovered;
            if (recovered.Mode == ProtectionMode.AutomaticSafety)
            {
                enforcer.RestoreOwnedSettings();
                return inner.Inspect();
            }
            try
            {
                enforcer.FreezeAll();
            }
            catch (PlatformNotSupportedException exception)
            {
                // Without the capability, device-managed mode is switched to AllReadOnly at the
                // recovered version, so later passes run in all-read-only mode.
                if (recovered.Mode == ProtectionMode.DeviceManaged)
                {
                    return WithCapabilityNotice(inner.SwitchMode(
                        ProtectionMode.AllReadOnly,
                        recovered.ConfigurationVersion), exception,
                        "安全恢复已完成。由于 Microsoft Defender for Endpoint 未运行，" +
                        "原按设备管理模式已安全降级为全局只读；不会再次进入策略漂移恢复循环。");
                }
                // Other modes keep the recovered status as returned, with the notice added and no
                // fresh inspection.
                return WithCapabilityNotice(recovered, exception,
                    "安全恢复已完成。Microsoft Defender for Endpoint 当前不可用，" +
                    "全局只读继续由 Windows 写保护策略和磁盘只读属性保证。");
            }
            // Per-device write access is restored only after the freeze succeeded and only when
            // the approval phase is Normal.
            if (recovered.Mode == ProtectionMode.DeviceManaged)
                SynchronizeIfConfirmed();
            return inner.Inspect();
        }

        /// <summary>
        /// Builds a copy of the status with every field kept and one more error appended; the
        /// original status's list is left as it was.
        /// </summary>
        private static DevicePolicyStatus WithCapabilityNotice(
            DevicePolicyStatus status,
            Exception exception,
            string message)
        {
            if (status == null) throw new ArgumentNullException("status");
            List<ProtectionError> errors =
                new List<ProtectionError>(status.Errors);
            errors.Add(ProtectionError.FromMessage(
                "TALRANO-DEVICE-CONTROL-UNAVAILABLE", "检查设备级写入控制能力",
                "Microsoft Defender for Endpoint", message,
                exception == null ? "Microsoft Defender for Endpoint is unavailable."
                    : exception.ToString(), false));
            return new DevicePolicyStatus(status.Mode, status.ConfigurationVersion,
                status.ServiceHealth, status.Devices, status.AllowedDevices, errors,
                status.RecoveryRequired, status.OfficialPolicyEvidence,
                status.CompatibilityPolicyEvidence);
        }
    }
}
