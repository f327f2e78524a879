/*
 * Turns device-policy status into a display snapshot, scrubs credential-like values from
 * diagnostic text, and assembles the full-restore coordinator. The controller forwards each
 * request with its expected configuration version to the coordinator and maps the returned status
 * into rows: one per reported device, plus an offline row for each allowed-list entry that no
 * reported device matched. The sanitizer runs five regex passes in a fixed order, with each pass
 * seeing the previous pass's output. The composition overloads chain toward the longest one: the
 * shortest adds a null executable path, and the middle one adds a named-mutex barrier and a
 * handoff preparation.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard {
    /// <summary>
    /// Keeps no state besides the coordinator, so every call returns a fresh snapshot built from
    /// whatever status the coordinator returns.
    /// </summary>
    internal sealed class DevicePolicyManagementController {
        internal const string DeviceManagedModeText = "按设备管理（内核先行保护）";
        internal const string DeviceManagedWarning =
            "读写名单永久有效，直到手动移出。未批准设备由 Microsoft Defender Device Control 先行拒绝写入；" +
            "新设备接入时所有 USB 会先冻结为只读，确认后才按名单恢复读写。";

        private readonly IProtectionModeCoordinator coordinator;
        internal DevicePolicyManagementController(IProtectionModeCoordinator coordinator) {
            if (coordinator == null) throw new ArgumentNullException("coordinator");
            this.coordinator = coordinator;
        }

        internal DevicePolicyManagementSnapshot Inspect() { return Map(coordinator.Inspect()); }

        /// <summary>
        /// The expected version is passed through unchanged; this class never compares it, so any
        /// version check is the coordinator's.
        /// </summary>
        internal DevicePolicyManagementSnapshot SwitchMode(ProtectionMode mode, long expectedVersion) {
            return Map(coordinator.SwitchMode(mode, expectedVersion));
        }

        internal DevicePolicyManagementSnapshot AddAllowedDevice(string deviceKey, long expectedVersion) {
            return Map(coordinator.AddAllowedDevice(deviceKey, expectedVersion));
        }

        internal DevicePolicyManagementSnapshot RemoveAllowedDevice(string deviceKey, long expectedVersion) {
            return Map(coordinator.RemoveAllowedDevice(deviceKey, expectedVersion));
        }

        /// <summary>
        /// A null status throws rather than producing an empty snapshot, so callers never see a
        /// blank table that looks valid.
        /// </summary>
        private static DevicePolicyManagementSnapshot Map(DevicePolicyStatus status) {
            if (status == null) throw new InvalidOperationException("设备策略状态不可用。");
            // Dictionary.Add throws if two allowed records share a key, or if a key is null, so
            // duplicate or keyless allowed entries fail the whole mapping.
            Dictionary<string, AllowedDeviceRecord> allowedByKey =
                new Dictionary<string, AllowedDeviceRecord>(StringComparer.Ordinal);
            foreach (AllowedDeviceRecord record in status.AllowedDevices) {
                allowedByKey.Add(record.DeviceKey, record);
            }

            List<DeviceAccessRow> rows = new List<DeviceAccessRow>();
            // Records which keys already got a row from a reported device, so the second loop does
            // not add a duplicate offline row for them.
            HashSet<string> projected = new HashSet<string>(StringComparer.Ordinal);
            foreach (DeviceRuleResult item in status.Devices) {
                // A device with a null or empty key is never treated as allowed and cannot be
                // changed, even if the allowed list holds an empty-looking entry.
                bool allowed = !String.IsNullOrEmpty(item.DeviceKey)
                    && allowedByKey.ContainsKey(item.DeviceKey);
                if (!String.IsNullOrEmpty(item.DeviceKey)) projected.Add(item.DeviceKey);
                rows.Add(new DeviceAccessRow {
                    DeviceKey = item.DeviceKey,
                    Device = item.Device == null ? "未知 USB 存储设备" : item.Device.Model,
                    Drives = item.Device == null ? "—" : String.Join(", ", new List<string>(item.Device.DriveLetters).ToArray()),
                    Capacity = item.Device == null ? "—" : FormatCapacity(item.Device.Size),
                    DesiredAccess = item.DesiredWritable ? "允许读写" : "只读",
                    ActualStatus = ActualStatus(item.State),
                    ActionText = allowed ? "移出读写名单" : "加入读写名单",
                    IsPermanent = allowed,
                    CanChange = status.Mode == ProtectionMode.DeviceManaged
                        && !String.IsNullOrEmpty(item.DeviceKey)
                });
            }
            // Allowed devices that are not currently reported still get a row, so they can be
            // removed while unplugged; their drives and status are fixed and their capacity comes
            // from the saved size.
            foreach (AllowedDeviceRecord record in status.AllowedDevices) {
                if (projected.Contains(record.DeviceKey)) continue;
                rows.Add(new DeviceAccessRow {
                    DeviceKey = record.DeviceKey,
                    Device = String.IsNullOrWhiteSpace(record.Model) ? "已保存的 USB 设备" : record.Model,
                    Drives = "—",
                    Capacity = FormatCapacity(record.Size),
                    DesiredAccess = "允许读写",
                    ActualStatus = "离线",
                    ActionText = "移出读写名单",
                    IsPermanent = true,
                    CanChange = status.Mode == ProtectionMode.DeviceManaged
                });
            }

            // All four health flags must hold; a missing health object counts as not ready.
            bool ready = status.ServiceHealth != null
                && status.ServiceHealth.Installed
                && status.ServiceHealth.Running
                && status.ServiceHealth.VersionCompatible
                && status.ServiceHealth.Communicating;
            // Message priority is the first error, then the device-managed warning, then the
            // service hint; in device-managed mode the service hint is never shown, even when the
            // service is not ready.
            string message = String.Empty;
            if (status.Errors.Count > 0) {
                message = ChineseProtectionText.DetailFor(status.Errors[0]);
            } else if (status.Mode == ProtectionMode.DeviceManaged) {
                message = DeviceManagedWarning;
            } else if (!ready) {
                message = "按设备管理需要先安装并运行本软件后台服务。";
            }

            return new DevicePolicyManagementSnapshot {
                Mode = status.Mode,
                ModeText = ModeText(status.Mode),
                ConfigurationVersion = status.ConfigurationVersion,
                Devices = rows.AsReadOnly(),
                ServiceReady = ready,
                RecoveryRequired = status.RecoveryRequired,
                Message = message
            };
        }

        /// <summary>
        /// Any mode other than the three named ones falls through to the recovery-needed text.
        /// </summary>
        private static string ModeText(ProtectionMode mode) {
            if (mode == ProtectionMode.AllReadOnly) return "全部只读";
            if (mode == ProtectionMode.DeviceManaged) return DeviceManagedModeText;
            return mode == ProtectionMode.Off ? "保护关闭" : "需要恢复";
        }

        /// <summary>
        /// States not listed, including any added to the enum later, show as not yet verified.
        /// </summary>
        private static string ActualStatus(DeviceRuleState state) {
            switch (state) {
                case DeviceRuleState.Applying: return "正在应用规则";
                case DeviceRuleState.VerifiedReadOnly: return "已验证只读";
                case DeviceRuleState.VerifiedWritable: return "已验证可读写";
                case DeviceRuleState.ExternalReadOnly: return "外部策略限制";
                case DeviceRuleState.IdentityUnavailable: return "身份无法确认";
                case DeviceRuleState.Offline: return "离线";
                case DeviceRuleState.Error: return "状态异常";
                default: return "尚未验证";
            }
        }

        /// <summary>
        /// Zero or negative sizes show a dash. 1536 bytes divides once to 1.5 and prints "1.5 KiB".
        /// 16,000,000,000 bytes divides three times to about 14.9 and prints "15 GiB", because
        /// values of 10 or more drop the decimal. Plain bytes never show a decimal, and division
        /// stops at TiB, so larger sizes print as a large TiB count.
        /// </summary>
        private static string FormatCapacity(long bytes) {
            if (bytes <= 0) return "—";
            double value = bytes;
            string[] units = new string[] { "B", "KiB", "MiB", "GiB", "TiB" };
            int index = 0;
            while (value >= 1024.0 && index < units.Length - 1) {
                value /= 1024.0;
                index++;
            }
            return value.ToString(value >= 10.0 || index == 0 ? "0" : "0.0",
                System.Globalization.CultureInfo.InvariantCulture) + " " + units[index];
        }
    }
    internal static class DiagnosticReportSanitizer {
        /// <summary>
        /// Key names shared by the three assignment patterns. Each separator may be an underscore,
        /// a hyphen or a space, and case is ignored through the inline option in each pattern.
        /// </summary>
        private const string SensitiveKey =
            "(?:" +
                "password|" +
                "authorization(?:[_ -]?input)?|" +
                "access[_ -]?token|" +
                "auth[_ -]?token|" +
                "client[_ -]?secret|" +
                "license[_ -]?key|" +
                "license(?:[_ -]?input)?|" +
                "api[_ -]?key|" +
                "refresh[_ -]?token|" +
                "token|" +
                "secret" +
            ")";
        /// <summary>
        /// Matches a key, optionally quoted and not part of a longer word, followed by = or : and
        /// then a single- or double-quoted value. The value may contain backslash escapes but
        /// cannot cross a line break. For password="ab\"c", the whole quoted value is replaced and
        /// the quotes are kept.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex QuotedSensitiveAssignment =
            new System.Text.RegularExpressions.Regex(
                "(?ix)" +
                "(?<![A-Za-z0-9_])" +
                "(?<prefix>[\"']?" + SensitiveKey + "[\"']?(?![A-Za-z0-9_])\\s*(?:=|:)\\s*)" +
                "(?<value>" +
                    "\"(?:\\\\.|[^\"\\\\\\r\\n])*\"|" +
                    "'(?:\\\\.|[^'\\\\\\r\\n])*'" +
                ")",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// The value must not start with a quote. This skips values the quoted pass has already
        /// redacted, so they are not redacted twice. The value runs up to a line break, comma,
        /// semicolon or full-width bar, so token=abc def, x hides "abc def".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex UnquotedSensitiveAssignment =
            new System.Text.RegularExpressions.Regex(
                "(?ix)" +
                "(?<![A-Za-z0-9_])" +
                "(?<prefix>[\"']?" + SensitiveKey + "[\"']?(?![A-Za-z0-9_])\\s*(?:=|:)\\s*)" +
                "(?<value>(?![\"'])[^\\r\\n,;｜]+)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Handles a key separated from its value by spaces or tabs only. The key must start a line
        /// or follow a delimiter, and it may be preceded by "&gt; ". Values that begin with field,
        /// status, name, label or type are left alone, so a heading like "password field" survives,
        /// while "password hunter2" is hidden.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SpacedSensitiveAssignment =
            new System.Text.RegularExpressions.Regex(
                "(?imx)" +
                "(?<prefix>(?:^|(?<=[\\r\\n,;{｜|:：]))[ \\t]*(?:>[ \\t]+)?[\"']?" +
                    SensitiveKey + "[\"']?[ \\t]+)" +
                "(?<value>(?!(?:field|status|name|label|type)\\b)[^\\r\\n,;｜|}]+)",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Also accepts a literal backslash-t between the keyword and the token. The keyword
        /// matches in any case, but the replacement always writes it capitalised.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BearerCredential =
            new System.Text.RegularExpressions.Regex(
                "(?ix)(?<![A-Za-z0-9])Bearer(?:[ \\t]+|\\\\t)+[A-Za-z0-9._~+/=-]+",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Standalone runs of six to eight letters and digits. These are only candidates; Sanitize
        /// replaces one only when IsKnownCompleteInput returns true for it, so ordinary short words
        /// stay.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BlindInputCandidate =
            new System.Text.RegularExpressions.Regex(
                "(?<![A-Za-z0-9])[A-Za-z0-9]{6,8}(?![A-Za-z0-9])",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Null input becomes an empty string. The quoted pass must run before the unquoted pass,
        /// because the unquoted pattern refuses values that start with a quote.
        /// </summary>
        internal static string Sanitize(string text) {
            string safe = text ?? String.Empty;
            safe = QuotedSensitiveAssignment.Replace(safe,
                new System.Text.RegularExpressions.MatchEvaluator(RedactAssignment));
            safe = UnquotedSensitiveAssignment.Replace(safe,
                new System.Text.RegularExpressions.MatchEvaluator(RedactAssignment));
            safe = SpacedSensitiveAssignment.Replace(safe,
                new System.Text.RegularExpressions.MatchEvaluator(RedactAssignment));
            safe = BearerCredential.Replace(safe, "Bearer [已隐藏]");
            safe = BlindInputCandidate.Replace(safe,
                new System.Text.RegularExpressions.MatchEvaluator(
                    delegate(System.Text.RegularExpressions.Match match) {
                        return BlindLicenseCodeBuffer.IsKnownCompleteInput(match.Value)
                            ? "[已隐藏]" : match.Value;
                    }));
            return safe;
        }

        /// <summary>
        /// Keeps the matched prefix (key, separator and spacing) and re-wraps the placeholder in
        /// the same quote character when the value was quoted, so 'abc' becomes a single-quoted
        /// placeholder. Unquoted values get no quotes.
        /// </summary>
        private static string RedactAssignment(System.Text.RegularExpressions.Match match) {
            string value = match.Groups["value"].Value;
            string quote = String.Empty;
            if (value.Length >= 2) {
                if ((value[0] == '"' && value[value.Length - 1] == '"')
                    || (value[0] == '\'' && value[value.Length - 1] == '\'')) {
                    quote = value[0].ToString();
                }
            }
            return match.Groups["prefix"].Value + quote + "[已隐藏]" + quote;
        }
    }
    internal static class FullRestoreComposition {
        /// <summary>
        /// The most complete overload, where every collaborator is supplied. The process-wide
        /// latch, service lifecycle and data cleaner are built here rather than injected, so the
        /// two state stores and the device-policy store are reached only through the cleaner.
        /// </summary>
        internal static FullRestoreCoordinator Create(
                IProtectionOperationGate operationGate,
                IProtectionOperationGate fullRestoreBarrier,
                IProtectionPauseCoordinator pause,
                IAuditLifecycle audit,
                IFullRestoreVerifiedServicePort verifiedServices,
                IDevicePolicyStore devicePolicies,
                IProtectionStateStore protectionState,
                IProtectionStateStore installJournal,
                IFullRestoreCompletionStore markers,
                IFullRestoreReportWriter reports,
                IRestoreHandoffPreparation handoff,
                IClock clock,
                string commonApplicationData,
                string programFiles,
                string userProfile) {
            return new FullRestoreCoordinator(operationGate, fullRestoreBarrier,
                ProcessFullRestoreSessionLatch.Instance, pause, audit,
                new VerifiedFullRestoreServiceLifecycle(verifiedServices, true),
                new StoreBackedFullRestoreDataCleaner(devicePolicies, protectionState, installJournal),
                markers, reports, handoff, clock);
        }

        /// <summary>
        /// Passes a null current executable path on to the next overload.
        /// </summary>
        internal static FullRestoreCoordinator Create(
                IProtectionOperationGate operationGate,
                IProtectionPauseCoordinator pause,
                IAuditLifecycle audit,
                IFullRestoreVerifiedServicePort verifiedServices,
                IDevicePolicyStore devicePolicies,
                IProtectionStateStore protectionState,
                IProtectionStateStore installJournal,
                IFullRestoreCompletionStore markers,
                IFullRestoreReportWriter reports,
                IClock clock,
                string commonApplicationData,
                string programFiles,
                string userProfile) {
            return Create(operationGate, pause, audit, verifiedServices, devicePolicies,
                protectionState, installJournal, markers, reports, clock,
                commonApplicationData, programFiles, userProfile, null);
        }

        /// <summary>
        /// Supplies the full-restore barrier as a named mutex in the Global namespace with a
        /// ten-second timeout value, so separate sessions on the machine contend on the same
        /// barrier. It also supplies the handoff preparation built below.
        /// </summary>
        internal static FullRestoreCoordinator Create(
                IProtectionOperationGate operationGate,
                IProtectionPauseCoordinator pause,
                IAuditLifecycle audit,
                IFullRestoreVerifiedServicePort verifiedServices,
                IDevicePolicyStore devicePolicies,
                IProtectionStateStore protectionState,
                IProtectionStateStore installJournal,
                IFullRestoreCompletionStore markers,
                IFullRestoreReportWriter reports,
                IClock clock,
                string commonApplicationData,
                string programFiles,
                string userProfile,
                string currentExecutablePath) {
            return Create(operationGate,
                new NamedMutexProtectionOperationGate(
                    "Global\\SelmeVan.UsbReadOnlyGuard.FullRestoreBarrier.v1",
                    TimeSpan.FromSeconds(10)),
                pause, audit, verifiedServices, devicePolicies, protectionState,
                installJournal, markers, reports,
                CreateVerifiedHandoffPreparation(commonApplicationData,
                    programFiles, currentExecutablePath, clock),
                clock, commonApplicationData, programFiles, userProfile);
        }

        /// <summary>
        /// The reports root is derived once from the common application data path. It is shared by
        /// the preserved manifest path provider and the protocol state store, so both work under
        /// the same directory.
        /// </summary>
        private static IRestoreHandoffPreparation CreateVerifiedHandoffPreparation(
                string commonApplicationData,
                string programFiles,
                string currentExecutablePath,
                IClock clock) {
            string reportsRoot = ProductIdentity.GetReportsRoot(commonApplicationData);
            // The same store instance fills two constructor slots, so both roles read and write
            // one manifest state.
            RestoreHandoffManifestStore manifestStore = new RestoreHandoffManifestStore(true);
            return new VerifiedRestoreHandoffPreparation(
                new RestoreHelperStager(
                    new ServiceInstallStateStore(
                        ProgramCompositionPaths.GetStateDirectory(commonApplicationData), true),
                    new WindowsInstalledServiceFileBackend(),
                    new CryptographicHandoffTokenSource(),
                    commonApplicationData, programFiles, currentExecutablePath),
                manifestStore,
                manifestStore,
                new PreservedHandoffManifestPathProvider(reportsRoot),
                new SystemRestoreHandoffProcessLauncher(),
                new RestoreHandoffProtocolStateStore(reportsRoot, true),
                clock);
        }
    }
}
