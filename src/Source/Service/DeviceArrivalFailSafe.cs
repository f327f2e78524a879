/*
 * Runs ahead of reconciliation to enforce device-level write control for the configured mode and
 * to keep a persisted approval state in step with which USB disks are online. Automatic mode
 * restores owned settings and all-read-only mode freezes every device. Device-managed mode freezes
 * everything and opens an approval session whenever an unseen disk appears or a session is already
 * open; otherwise it grants write access only to approved online disks. An identity or enforcement
 * failure switches on the fallback write-protect policies and records a recovery-required state.
 * Each state write takes the next version, and a non-null result carries a frozen device list and
 * its errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal sealed class DeviceArrivalFailSafe : IDeviceArrivalFailSafe
    {
        private readonly IDeviceApprovalStateStore stateStore;
        private readonly IDeviceControlEnforcer enforcer;
        private readonly IPolicyGateway fallbackPolicies;
        private readonly IClock clock;

        internal DeviceArrivalFailSafe(
            IDeviceApprovalStateStore stateStore,
            IDeviceControlEnforcer enforcer,
            IPolicyGateway fallbackPolicies,
            IClock clock)
        {
            if (stateStore == null) throw new ArgumentNullException("stateStore");
            if (enforcer == null) throw new ArgumentNullException("enforcer");
            if (fallbackPolicies == null) throw new ArgumentNullException("fallbackPolicies");
            if (clock == null) throw new ArgumentNullException("clock");
            this.stateStore = stateStore;
            this.enforcer = enforcer;
            this.fallbackPolicies = fallbackPolicies;
            this.clock = clock;
        }

        /// <summary>
        /// Returns null when enforcement succeeded and no device needs confirmation; otherwise
        /// returns a result listing the present USB disks as read-only, together with the reasons.
        /// </summary>
        public ReconciliationResult ApplyBeforeReconcile(DevicePolicyConfiguration configuration, IList<UsbDisk> disks)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (disks == null) throw new ArgumentNullException("disks");
            DeviceApprovalState current = stateStore.LoadOrCreate();
            Dictionary<string, UsbDisk> online;
            ProtectionError identityError;
            // If identity building fails partway, online holds only the disks mapped before the
            // failure, and recovery records only those keys.
            if (!TryBuildOnlineMap(disks, out online, out identityError))
                return EnterRecovery(current, online, identityError, disks);

            List<string> onlineKeys = SortedKeys(online.Keys);
            if (configuration.Mode == ProtectionMode.AutomaticSafety)
            {
                enforcer.RestoreOwnedSettings();
                SaveNormal(current, onlineKeys);
                return null;
            }
            if (configuration.Mode == ProtectionMode.AllReadOnly)
            {
                try
                {
                    enforcer.FreezeAll();
                    SaveNormal(current, onlineKeys);
                    return null;
                }
                catch (PlatformNotSupportedException)
                {
                    // A missing platform capability is not treated as a failure here: the state is
                    // still saved as normal and no result is returned.
                    SaveNormal(current, onlineKeys);
                    return null;
                }
                catch (Exception exception)
                {
                    return EnterRecovery(current, online, Error("TALRANO-DEVICE-CONTROL-FREEZE", "启用全盘只读", "Microsoft Defender Device Control", exception), disks);
                }
            }
            // Modes other than the three handled here do nothing and save no state.
            if (configuration.Mode != ProtectionMode.DeviceManaged) return null;

            // Example: recorded keys {a, b}, now online {b, c}; c is added, so the branch below
            // freezes all and opens or extends a session, whereas a's removal alone would not.
            HashSet<string> knownOnline = new HashSet<string>(current.LastOnlineDeviceKeys, StringComparer.Ordinal);
            List<string> added = new List<string>();
            foreach (string key in onlineKeys)
                if (!knownOnline.Contains(key)) added.Add(key);

            // An existing non-normal phase also freezes, so a pending or recovery session stays
            // frozen on every pass until the phase is saved back as Normal, even if no new disk
            // appears.
            if (current.Phase != DeviceApprovalPhase.Normal || added.Count > 0)
            {
                try
                {
                    enforcer.FreezeAll();
                    // Freezing comes before saving, so if the freeze throws, the catch records a
                    // recovery state instead of a pending one.
                    SavePending(current, onlineKeys, added);
                    return FrozenResult(disks, "检测到新接入的 USB 存储设备；所有 USB 已先行切换为只读，等待用户确认可写名单。");
                }
                catch (Exception exception)
                {
                    return EnterRecovery(current, online, Error("TALRANO-DEVICE-CONTROL-FREEZE", "新设备先行冻结", "Microsoft Defender Device Control", exception), disks);
                }
            }

            try
            {
                // Reached only in the Normal phase with no new disk; write access for approved
                // online disks is reapplied on every pass.
                enforcer.ApplyApproved(ApprovedOnlineDevices(configuration, online));
                // Saves only when disks have been removed since the last record, which avoids a
                // version bump on every unchanged pass.
                if (!SameKeys(current.LastOnlineDeviceKeys, onlineKeys))
                    SaveNormal(current, onlineKeys);
                return null;
            }
            catch (Exception exception)
            {
                return EnterRecovery(current, online, Error("TALRANO-DEVICE-CONTROL-APPLY", "应用设备级读写规则", "Microsoft Defender Device Control", exception), disks);
            }
        }

        /// <summary>
        /// Tries to set both fallback protection policies first; a failure there is collected, not
        /// thrown, so the recovery state is still saved and both errors are reported.
        /// </summary>
        private ReconciliationResult EnterRecovery(
            DeviceApprovalState current,
            IDictionary<string, UsbDisk> online,
            ProtectionError error,
            IList<UsbDisk> disks)
        {
            Exception fallbackError = null;
            try
            {
                fallbackPolicies.SetProtected(PolicyKind.OfficialRemovableDisk);
                fallbackPolicies.SetProtected(PolicyKind.CompatibilityStorageDevice);
            }
            catch (Exception exception)
            {
                fallbackError = exception;
            }

            List<string> onlineKeys = SortedKeys(online.Keys);
            // Every online key becomes pending, the existing token and first detection time are
            // kept when present, and the failure text is cut to 4096 characters.
            DeviceApprovalState recovery = new DeviceApprovalState
            {
                SchemaVersion = 1,
                Version = NextVersion(current.Version),
                Phase = DeviceApprovalPhase.RecoveryRequired,
                ApprovalToken = current.ApprovalToken.Length == 0 ? NewToken() : current.ApprovalToken,
                LastOnlineDeviceKeys = onlineKeys,
                PendingDeviceKeys = onlineKeys,
                DetectedUtc = DeviceApprovalState.IsNoDetection(current.DetectedUtc)
                    ? clock.UtcNow : current.DetectedUtc,
                LastFailure = Limit(error == null ? "设备控制强制执行失败。" : error.TechnicalMessage, 4096)
            };
            stateStore.Save(recovery);
            List<ProtectionError> errors = new List<ProtectionError>();
            if (error != null) errors.Add(error);
            if (fallbackError != null)
                errors.Add(Error("TALRANO-DEVICE-CONTROL-FALLBACK", "启用兼容全局只读", "Windows 写保护策略", fallbackError));
            return new ReconciliationResult(FrozenDevices(disks), errors);
        }

        /// <summary>
        /// Pending keys accumulate across passes: the previous pending keys plus newly added ones,
        /// minus any no longer online. Example: pending {c}, added {d}, online {a, d}, so pending
        /// becomes {d}.
        /// </summary>
        private void SavePending(DeviceApprovalState current, IList<string> online, IList<string> added)
        {
            HashSet<string> pending = new HashSet<string>(current.PendingDeviceKeys, StringComparer.Ordinal);
            foreach (string key in added) pending.Add(key);
            pending.IntersectWith(online);
            List<string> pendingKeys = SortedKeys(pending);
            // A fresh token is issued when leaving Normal, so a confirmation from an earlier
            // session cannot match; while already pending or in recovery, the same token is kept
            // so the open confirmation stays valid.
            string token = current.Phase == DeviceApprovalPhase.Normal || current.ApprovalToken.Length == 0 ? NewToken() : current.ApprovalToken;
            stateStore.Save(new DeviceApprovalState
            {
                SchemaVersion = 1,
                Version = NextVersion(current.Version),
                Phase = DeviceApprovalPhase.FreezePendingApproval,
                ApprovalToken = token,
                LastOnlineDeviceKeys = new List<string>(online),
                PendingDeviceKeys = pendingKeys,
                DetectedUtc = current.Phase == DeviceApprovalPhase.Normal ? clock.UtcNow : current.DetectedUtc,
                LastFailure = string.Empty
            });
        }

        /// <summary>
        /// Skips the write when already Normal with the same sorted keys; otherwise clears the
        /// token, pending keys, detection time and failure text.
        /// </summary>
        private void SaveNormal(DeviceApprovalState current, IList<string> online)
        {
            if (current.Phase == DeviceApprovalPhase.Normal && SameKeys(current.LastOnlineDeviceKeys, online))
                return;
            stateStore.Save(new DeviceApprovalState
            {
                SchemaVersion = 1,
                Version = NextVersion(current.Version),
                Phase = DeviceApprovalPhase.Normal,
                ApprovalToken = string.Empty,
                LastOnlineDeviceKeys = new List<string>(online),
                PendingDeviceKeys = new List<string>(),
                DetectedUtc = DeviceApprovalState.NoDetectionUtc,
                LastFailure = string.Empty
            });
        }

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
        /// Unlike the approval coordinator's map builder, this reports key-building errors and
        /// duplicate keys through the out error instead of throwing, so the caller can enter
        /// recovery.
        /// </summary>
        private static bool TryBuildOnlineMap(IList<UsbDisk> disks, out Dictionary<string, UsbDisk> online, out ProtectionError error)
        {
            online = new Dictionary<string, UsbDisk>(StringComparer.Ordinal);
            foreach (UsbDisk disk in disks)
            {
                if (disk == null || !disk.IsUsb || disk.IsSystemRelated || !disk.IsMediaPresent) continue;
                string key;
                try { key = DeviceAuthorizationKey.Build(disk); }
                catch (Exception exception)
                {
                    error = Error("TALRANO-DEVICE-IDENTITY", "识别新接入设备", "USB 设备身份", exception);
                    return false;
                }
                if (online.ContainsKey(key))
                {
                    error = ProtectionError.FromMessage("TALRANO-DEVICE-IDENTITY-DUPLICATE", "识别新接入设备",
                        "USB 设备身份", "检测到重复的 USB 设备身份；已保持全盘只读。", "Duplicate USB device authorization key.", true);
                    return false;
                }
                online.Add(key, disk);
            }
            error = null;
            return true;
        }

        private static ReconciliationResult FrozenResult(IList<UsbDisk> disks, string message)
        {
            ProtectionError pending = ProtectionError.FromMessage("TALRANO-DEVICE-APPROVAL-REQUIRED", "等待设备读写确认",
                "USB 存储设备", message, message, true);
            return new ReconciliationResult(FrozenDevices(disks), new List<ProtectionError> { pending });
        }

        /// <summary>
        /// Lists each present, non-system USB disk as verified read-only with the default read-only
        /// source; a disk whose key cannot be built is left out.
        /// </summary>
        private static IList<DeviceRuleResult> FrozenDevices(IList<UsbDisk> disks)
        {
            List<DeviceRuleResult> result = new List<DeviceRuleResult>();
            foreach (UsbDisk disk in disks)
            {
                if (disk == null || !disk.IsUsb || disk.IsSystemRelated || !disk.IsMediaPresent) continue;
                try
                {
                    string key = DeviceAuthorizationKey.Build(disk);
                    result.Add(new DeviceRuleResult(key, DeviceDisplaySnapshot.FromVerifiedInventory(disk),
                        false, true, true, DeviceRuleState.VerifiedReadOnly, DeviceRuleSource.DefaultReadOnly,
                        DateTime.UtcNow, null));
                }
                catch
                {
                }
            }
            return result;
        }
        /// <summary>
        /// Ordinal sorting gives the fixed order that SameKeys and the stored key lists rely on.
        /// </summary>
        private static List<string> SortedKeys(IEnumerable<string> keys)
        {
            List<string> result = new List<string>(keys);
            result.Sort(StringComparer.Ordinal);
            return result;
        }

        private static bool SameKeys(IList<string> left, IList<string> right)
        {
            if (left.Count != right.Count) return false;
            for (int index = 0; index < left.Count; index++)
                if (!string.Equals(left[index], right[index], StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Throws at long.MaxValue instead of letting the increment wrap to a negative version.
        /// </summary>
        private static long NextVersion(long version)
        {
            if (version == long.MaxValue) throw new InvalidOperationException("Device approval state version cannot advance.");
            return version + 1L;
        }

        /// <summary>
        /// Builds a 64-character lowercase hex token from 32 random bytes; CompleteApproval rejects
        /// any token that fails IsLowerHexKey before comparing.
        /// </summary>
        private static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator random =
                System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Uses the exception's full ToString as the technical detail, with fixed text when no
        /// exception is given.
        /// </summary>
        private static ProtectionError Error(string code, string step, string target, Exception exception)
        {
            string detail = exception == null ? "No exception detail was available." : exception.ToString();
            return ProtectionError.FromMessage(code, step, target,
                "设备级强制执行未完成，已保持或尝试恢复全局只读。请查看完整技术信息。", detail, true);
        }

        /// <summary>
        /// Null becomes empty; longer text keeps only its first maximum characters.
        /// </summary>
        private static string Limit(string value, int maximum)
        {
            value = value ?? string.Empty;
            return value.Length <= maximum ? value : value.Substring(0, maximum);
        }
    }

}
