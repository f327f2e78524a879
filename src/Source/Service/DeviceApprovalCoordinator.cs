/*
 * Completes a pending device-approval session once the user confirms. Under the operation gate's
 * lease, it checks that the token, the policy version and mode, and the set of online USB disks
 * still match what was recorded when devices were frozen. It then applies write access to approved
 * online disks and saves the approval state back to Normal. Any mismatch throws and leaves the
 * freeze in place; a changed device set first re-freezes everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbReadOnlyGuard
{
    // Elevated helper coordinator for exact user-confirmed device-control changes.
    internal sealed class DeviceApprovalCoordinator : IDeviceApprovalCoordinator
    {
        private readonly IDeviceApprovalStateStore stateStore;
        private readonly IDevicePolicyStore policyStore;
        private readonly IUsbDiskInventory inventory;
        private readonly IDeviceControlEnforcer enforcer;
        private readonly IProtectionOperationGate operationGate;
        private readonly IProtectionModeCoordinator modeCoordinator;

        internal DeviceApprovalCoordinator(
            IDeviceApprovalStateStore stateStore,
            IDevicePolicyStore policyStore,
            IUsbDiskInventory inventory,
            IDeviceControlEnforcer enforcer,
            IProtectionOperationGate operationGate,
            IProtectionModeCoordinator modeCoordinator)
        {
            this.stateStore = stateStore;
            this.policyStore = policyStore;
            this.inventory = inventory;
            this.enforcer = enforcer;
            this.operationGate = operationGate;
            this.modeCoordinator = modeCoordinator;
        }

        public DeviceApprovalState InspectApprovalState()
        {
            return stateStore.LoadOrCreate();
        }

        /// <summary>
        /// Checks the token's format before taking the lease, so a malformed token fails without
        /// contending for the gate.
        /// </summary>
        public DevicePolicyStatus CompleteApproval(string approvalToken, long expectedConfigurationVersion)
        {
            if (!DevicePolicyConfigurationValidator.IsLowerHexKey(approvalToken))
                throw new ArgumentException("Approval token is invalid.", "approvalToken");
            IProtectionOperationLease lease = operationGate.TryAcquire();
            if (lease == null) throw new InvalidOperationException("USB protection operation is busy.");
            using (lease)
            {
                // A lease object can exist without being acquired; a null lease and an unacquired
                // one both mean another operation is in progress.
                if (!lease.Acquired) throw new InvalidOperationException("USB protection operation is busy.");
                DeviceApprovalState state = stateStore.LoadOrCreate();
                // Only a session still in FreezePendingApproval with the identical token may
                // complete, so a confirmation from an earlier session is refused.
                if (state.Phase != DeviceApprovalPhase.FreezePendingApproval ||
                    !string.Equals(state.ApprovalToken, approvalToken, StringComparison.Ordinal))
                    throw new InvalidOperationException("Device approval session changed; " +
                        "all USB devices remain read-only.");
                DevicePolicyConfiguration configuration = policyStore.LoadOrCreate();
                if (configuration.Version != expectedConfigurationVersion ||
                    configuration.Mode != ProtectionMode.DeviceManaged)
                    throw new InvalidOperationException("Device policy changed; " +
                        "all USB devices remain read-only.");
                // Keys are sorted ordinally so they can be compared element by element with
                // LastOnlineDeviceKeys, which is stored in that same sorted order.
                Dictionary<string, UsbDisk> online = BuildOnlineMap(inventory.GetUsbDisks());
                List<string> onlineKeys = new List<string>(online.Keys);
                onlineKeys.Sort(StringComparer.Ordinal);
                if (!SetEquals(state.LastOnlineDeviceKeys, onlineKeys))
                {
                    // Example: the user confirmed while disks a and b were recorded, but c was
                    // plugged in since; the lists differ, so everything is frozen again and
                    // nothing is saved, keeping the pending session open.
                    enforcer.FreezeAll();
                    throw new InvalidOperationException("USB device set changed during confirmation; please confirm again.");
                }
                // Write access is applied before the Normal state is saved, so a failure here
                // leaves the session pending.
                enforcer.ApplyApproved(ApprovedOnlineDevices(configuration, online));
                stateStore.Save(new DeviceApprovalState
                {
                    SchemaVersion = 1,
                    Version = state.Version + 1L,
                    Phase = DeviceApprovalPhase.Normal,
                    ApprovalToken = string.Empty,
                    LastOnlineDeviceKeys = onlineKeys,
                    PendingDeviceKeys = new List<string>(),
                    DetectedUtc = DeviceApprovalState.NoDetectionUtc,
                    LastFailure = string.Empty
                });
            }
            return modeCoordinator.Inspect();
        }
        /// <summary>
        /// Maps authorization key to disk for present, non-system USB disks; null and filtered
        /// entries are skipped, and two disks with the same key throw rather than one hiding the
        /// other.
        /// </summary>
        private static Dictionary<string, UsbDisk> BuildOnlineMap(IList<UsbDisk> disks)
        {
            Dictionary<string, UsbDisk> result =
                new Dictionary<string, UsbDisk>(StringComparer.Ordinal);
            foreach (UsbDisk disk in disks)
            {
                if (disk == null || !disk.IsUsb || disk.IsSystemRelated || !disk.IsMediaPresent) continue;
                string key = DeviceAuthorizationKey.Build(disk);
                if (result.ContainsKey(key))
                    throw new InvalidOperationException("Duplicate USB device identity detected.");
                result.Add(key, disk);
            }
            return result;
        }

        /// <summary>
        /// Keeps allowed records whose device is in the online map, in the order of the
        /// configuration's list; allowed devices that are offline are ignored.
        /// </summary>
        private static IList<UsbDisk> ApprovedOnlineDevices(
            DevicePolicyConfiguration configuration,
            IDictionary<string, UsbDisk> online)
        {
            List<UsbDisk> result = new List<UsbDisk>();
            foreach (AllowedDeviceRecord record in configuration.AllowedDevices)
            {
                UsbDisk disk;
                if (online.TryGetValue(record.DeviceKey, out disk)) result.Add(disk);
            }
            return result;
        }

        /// <summary>
        /// Compares position by position, so it acts as set equality only when both lists are
        /// sorted the same way and hold no duplicates.
        /// </summary>
        private static bool SetEquals(IList<string> left, IList<string> right)
        {
            if (left.Count != right.Count) return false;
            for (int index = 0; index < left.Count; index++)
                if (!string.Equals(left[index], right[index], StringComparison.Ordinal))
                    return false;
            return true;
        }
    }
}
