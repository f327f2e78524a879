/*
 * Holds the data shapes and checks used around update checks, audit-store deletion, Windows
 * service install and removal, and USB device approval. Most classes here only carry values, and
 * some are data contracts whose member names or order fix the serialized form. A few pieces
 * enforce rules: AuditDateRange accepts only UTC bounds, DeviceAuthorizationKey turns a disk's
 * identity fields into one hash key, and DeviceApprovalStateValidator checks a loaded approval
 * state. ServiceDeletionCapability is issued from an uninstall transaction and its ownership
 * record, and it must later be demanded against the current transaction and the service record
 * before a delete goes ahead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Serialized under the explicit lowercase member names; every member except
    /// minimumWindowsVersion is required, so deserializing fails when one of them is absent.
    /// </summary>
    [DataContract]
    internal sealed class ApplicationReleaseManifest
    {
        [DataMember(Name = "schemaVersion", IsRequired = true)]
        public int SchemaVersion { get; set; }
        [DataMember(Name = "productId", IsRequired = true)]
        public string ProductId { get; set; }
        [DataMember(Name = "displayVersion", IsRequired = true)]
        public string DisplayVersion { get; set; }
        [DataMember(Name = "fileVersion", IsRequired = true)]
        public string FileVersion { get; set; }
        [DataMember(Name = "publishedUtc", IsRequired = true)]
        public string PublishedUtc { get; set; }
        [DataMember(Name = "downloadUrl", IsRequired = true)]
        public string DownloadUrl { get; set; }
        [DataMember(Name = "sha256", IsRequired = true)]
        public string Sha256 { get; set; }
        [DataMember(Name = "sizeBytes", IsRequired = true)]
        public long SizeBytes { get; set; }
        [DataMember(Name = "minimumWindowsVersion", IsRequired = false)]
        public string MinimumWindowsVersion { get; set; }
        [DataMember(Name = "releaseNotes", IsRequired = true)]
        public List<string> ReleaseNotes { get; set; }
    }

    internal sealed class ApplicationUpdateCheckResult
    {
        /// <summary>
        /// A null manifest is rejected here; whether an update is available is decided by the
        /// caller and only stored.
        /// </summary>
        internal ApplicationUpdateCheckResult(ApplicationReleaseManifest manifest,
            bool updateAvailable)
        {
            if (manifest == null) throw new ArgumentNullException("manifest");
            Manifest = manifest;
            UpdateAvailable = updateAvailable;
        }

        internal ApplicationReleaseManifest Manifest { get; private set; }
        internal bool UpdateAvailable { get; private set; }
    }

    /// <summary>
    /// The interval is half-open in UTC:
    /// start_inclusive &lt;= effective_time &lt; end_exclusive.
    /// </summary>
    internal sealed class AuditDateRange
    {
        /// <summary>
        /// Both bounds must carry DateTimeKind.Utc, and the end must be strictly later, so start
        /// equal to end (an empty range) throws.
        /// </summary>
        internal AuditDateRange(DateTime startUtcInclusive, DateTime endUtcExclusive)
        {
            StartUtcInclusive = RequireUtc(startUtcInclusive, "startUtcInclusive");
            EndUtcExclusive = RequireUtc(endUtcExclusive, "endUtcExclusive");
            if (EndUtcExclusive <= StartUtcInclusive)
            {
                throw new ArgumentException(
                    "Audit deletion end time must be later than its start time.",
                    "endUtcExclusive");
            }
        }

        internal DateTime StartUtcInclusive { get; private set; }
        internal DateTime EndUtcExclusive { get; private set; }

        /// <summary>
        /// The input times are ordered first and compared as a closed span against the half-open
        /// range. For the range [10:00, 11:00), the span 09:00–10:00 intersects (10:00 &gt;= start
        /// and 09:00 &lt; end), while 11:00–12:00 does not, because 11:00 is not before the end.
        /// </summary>
        internal bool Intersects(DateTime firstUtc, DateTime lastUtc)
        {
            firstUtc = RequireUtc(firstUtc, "firstUtc");
            lastUtc = RequireUtc(lastUtc, "lastUtc");
            if (lastUtc < firstUtc)
            {
                var value = firstUtc;
                firstUtc = lastUtc;
                lastUtc = value;
            }
            return firstUtc < EndUtcExclusive && lastUtc >= StartUtcInclusive;
        }

        /// <summary>
        /// True only when the whole span lies inside the range; the last time must be strictly
        /// before the exclusive end, so with an end of 11:00 a span ending at 11:00 is not
        /// contained.
        /// </summary>
        internal bool ContainsInterval(DateTime firstUtc, DateTime lastUtc)
        {
            firstUtc = RequireUtc(firstUtc, "firstUtc");
            lastUtc = RequireUtc(lastUtc, "lastUtc");
            if (lastUtc < firstUtc)
            {
                var value = firstUtc;
                firstUtc = lastUtc;
                lastUtc = value;
            }
            return firstUtc >= StartUtcInclusive && lastUtc < EndUtcExclusive;
        }

        /// <summary>
        /// Only the Kind flag is checked, so a Local or Unspecified value is rejected even when its
        /// clock reading would be correct.
        /// </summary>
        private static DateTime RequireUtc(DateTime value, string parameterName)
        {
            if (value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(
                    "Audit storage time boundaries must use UTC.",
                    parameterName);
            }
            return value;
        }
    }

    internal sealed class AuditDeleteFailure
    {
        internal string FileName { get; set; }
        internal string Diagnostic { get; set; }
    }

    /// <summary>
    /// Estimated counts from each plan segment are summed by
    /// AuditDeletePlan.EstimatedDeletedRecordCount.
    /// </summary>
    internal sealed class AuditDeleteSegmentPlan
    {
        internal string FileName { get; set; }
        internal AuditDeleteSegmentDisposition Disposition { get; set; }
        internal long EstimatedDeletedRecordCount { get; set; }
        internal long SegmentBytes { get; set; }
    }

    internal sealed class AuditDeletePlan
    {
        /// <summary>
        /// A null storage version becomes an empty string and null segments become an empty list;
        /// the range is stored as given.
        /// </summary>
        internal AuditDeletePlan(AuditDateRange range, string storageVersion,
            IList<AuditDeleteSegmentPlan> segments)
        {
            Range = range;
            StorageVersion = storageVersion ?? string.Empty;
            Segments = segments ?? new List<AuditDeleteSegmentPlan>();
        }

        internal AuditDateRange Range { get; private set; }
        internal string StorageVersion { get; private set; }
        internal IList<AuditDeleteSegmentPlan> Segments { get; private set; }
        /// <summary>
        /// Recomputed on each read; checked arithmetic makes an overflowing total throw
        /// OverflowException instead of wrapping, and an empty segment list yields 0.
        /// </summary>
        internal long EstimatedDeletedRecordCount
        {
            get
            {
                long result = 0;
                foreach (var segment in Segments)
                {
                    result = checked(result + segment.EstimatedDeletedRecordCount);
                }
                return result;
            }
        }
    }

    internal sealed class AuditDeleteResult
    {
        /// <summary>
        /// The failure list starts empty, so a new result reports success until a failure is added.
        /// </summary>
        internal AuditDeleteResult()
        {
            FailedFiles = new List<AuditDeleteFailure>();
            Diagnostic = string.Empty;
        }

        internal long DeletedRecordCount { get; set; }
        internal long ReleasedBytes { get; set; }
        internal IList<AuditDeleteFailure> FailedFiles { get; private set; }
        internal string Diagnostic { get; set; }
        /// <summary>
        /// Depends only on the failure list, not on the deleted record count or the diagnostic
        /// text.
        /// </summary>
        internal bool Succeeded
        {
            get { return FailedFiles.Count == 0; }
        }
    }

    internal sealed class AuditStoreMaintenanceRecord
    {
        /// <summary>
        /// String members start empty rather than null; the nullable bounds and counts keep their
        /// defaults until set.
        /// </summary>
        internal AuditStoreMaintenanceRecord()
        {
            TransactionId = string.Empty;
            RequestedBy = string.Empty;
            FileName = string.Empty;
            Diagnostic = string.Empty;
        }

        internal AuditStoreMaintenanceKind Kind { get; set; }
        internal DateTime RecordedUtc { get; set; }
        internal string TransactionId { get; set; }
        internal string RequestedBy { get; set; }
        internal DateTime? StartUtcInclusive { get; set; }
        internal DateTime? EndUtcExclusive { get; set; }
        internal long AffectedRecordCount { get; set; }
        internal long ReleasedBytes { get; set; }
        internal string FileName { get; set; }
        internal bool Succeeded { get; set; }
        internal string Diagnostic { get; set; }
    }

    /// <summary>
    /// A shared, stateless log whose Append discards every record; the private constructor leaves
    /// Instance as the only object.
    /// </summary>
    internal sealed class NullAuditStoreMaintenanceLog : IAuditStoreMaintenanceLog
    {
        internal static readonly NullAuditStoreMaintenanceLog Instance =
            new NullAuditStoreMaintenanceLog();

        private NullAuditStoreMaintenanceLog()
        {
        }

        public void Append(AuditStoreMaintenanceRecord record)
        {
        }
    }

    internal sealed class ServiceRecord
    {
        internal string ServiceName { get; set; }
        internal string DisplayName { get; set; }
        internal string BinaryPath { get; set; }
        internal string AccountName { get; set; }
        internal bool AutomaticStart { get; set; }
        internal uint ServiceType { get; set; }
        internal uint StartType { get; set; }
        internal uint ErrorControl { get; set; }
        internal uint ProcessId { get; set; }
        internal ServiceRunState State { get; set; }
    }

    /// <summary>
    /// Non-serializable authority for one exact SCM object. It is bound to the
    /// full transaction and persisted ownership snapshot; any later transition
    /// makes old authority stale.
    /// </summary>
    internal sealed class ServiceDeletionCapability
    {
        /// <summary>
        /// Values copied from the transaction and ownership record when the capability is issued;
        /// both Demand overloads compare the current state against them.
        /// </summary>
        private readonly string transactionId;
        private readonly DateTime transactionCreatedUtc;
        private readonly ProtectionMode transactionMode;
        private readonly long configurationVersion;
        private readonly string installationId;
        private readonly string installedPath;
        private readonly string installedSha256;
        private readonly string productVersion;

        private ServiceDeletionCapability(string transactionId, DateTime transactionCreatedUtc,
            ProtectionMode transactionMode, long configurationVersion,
            string installationId, string installedPath, string installedSha256,
            string productVersion)
        {
            this.transactionId = transactionId;
            this.transactionCreatedUtc = transactionCreatedUtc;
            this.transactionMode = transactionMode;
            this.configurationVersion = configurationVersion;
            this.installationId = installationId;
            this.installedPath = installedPath;
            this.installedSha256 = installedSha256;
            this.productVersion = productVersion;
        }

        /// <summary>
        /// Uses the file-system inspector when the ownership record's paths are validated.
        /// </summary>
        internal static ServiceDeletionCapability Issue(ProtectionTransaction transaction,
            ServiceInstallState ownership)
        {
            return Issue(transaction, ownership, new FileSystemStatePathInspector());
        }

        internal static ServiceDeletionCapability Issue(ProtectionTransaction transaction,
            ServiceInstallState ownership,
            IStatePathInspector installStatePathInspector)
        {
            // Issuing needs non-null inputs, a structurally valid transaction, an ownership record
            // that passes full validation against the inspector, and an uninstall transaction in
            // the Restoring stage whose uninstall stage is DeleteScmAttempted; anything else
            // throws SecurityException.
            if (transaction == null || ownership == null || installStatePathInspector == null ||
                ProtectionTransactionValidator.GetStructuralError(transaction) != null ||
                ServiceInstallStateValidator.GetError(ownership, installStatePathInspector) != null ||
                transaction.Operation != ProtectionTransitionOperation.Uninstall ||
                transaction.Stage != TransactionStage.Restoring ||
                transaction.UninstallStage != ServiceUninstallStage.DeleteScmAttempted)
            {
                throw new SecurityException("Service deletion is not authorized by a durable uninstall stage.");
            }
            return new ServiceDeletionCapability(transaction.Id, transaction.CreatedUtc,
                transaction.Mode, transaction.SourceConfigurationVersion,
                ownership.InstallationId, ownership.InstalledExecutablePath,
                ownership.InstalledSha256, ownership.ProductVersion);
        }

        /// <summary>
        /// Rechecks that the transaction and ownership record still match the issued snapshot and
        /// are still in the same uninstall stage. Ownership gets only structural validation here,
        /// and the source and target configuration versions must both equal the captured version.
        /// Any difference throws SecurityException.
        /// </summary>
        internal void Demand(ProtectionTransaction transaction, ServiceInstallState ownership)
        {
            if (transaction == null || ownership == null ||
                ProtectionTransactionValidator.GetStructuralError(transaction) != null ||
                ServiceInstallStateValidator.GetStructuralError(ownership) != null ||
                !FixedTimeEquals(transactionId, transaction.Id) ||
                transactionCreatedUtc != transaction.CreatedUtc ||
                transactionMode != transaction.Mode ||
                configurationVersion != transaction.SourceConfigurationVersion ||
                configurationVersion != transaction.TargetConfigurationVersion ||
                !FixedTimeEquals(installationId, ownership.InstallationId) ||
                !FixedTimeEquals(installedPath, ownership.InstalledExecutablePath) ||
                !FixedTimeEquals(installedSha256, ownership.InstalledSha256) ||
                !FixedTimeEquals(productVersion, ownership.ProductVersion) ||
                transaction.Operation != ProtectionTransitionOperation.Uninstall ||
                transaction.Stage != TransactionStage.Restoring ||
                transaction.UninstallStage != ServiceUninstallStage.DeleteScmAttempted)
            {
                throw new SecurityException("The service deletion capability is stale.");
            }
        }

        /// <summary>
        /// The record must name the canonical service and carry exactly the binary command built
        /// from the installed path captured at issue time.
        /// </summary>
        internal void Demand(ServiceRecord expected)
        {
            if (expected == null ||
                !FixedTimeEquals(expected.ServiceName, UsbProtectionWindowsService.CanonicalServiceName) ||
                !FixedTimeEquals(expected.BinaryPath,
                    WindowsServiceManager.BuildBinaryCommand(installedPath)))
            {
                throw new SecurityException("The service deletion capability does not match the expected record.");
            }
        }

        /// <summary>
        /// Walks the full length of the longer string without stopping at the first mismatch,
        /// padding the shorter one with '\0'. The length XOR makes "ab" and "ab\0" differ (2 ^ 3 =
        /// 1), and "abc" against "abd" gives 'c' ^ 'd' = 7. A null input is never equal, even to
        /// another null.
        /// </summary>
        private static bool FixedTimeEquals(string first, string second)
        {
            int firstLength = first == null ? 0 : first.Length;
            int secondLength = second == null ? 0 : second.Length;
            int difference = firstLength ^ secondLength;
            int count = Math.Max(firstLength, secondLength);
            for (int index = 0; index < count; index++)
            {
                char left = index < firstLength ? first[index] : '\0';
                char right = index < secondLength ? second[index] : '\0';
                difference |= left ^ right;
            }
            return first != null && second != null && difference == 0;
        }
    }

    internal sealed class ServiceDefinition
    {
        internal string ServiceName { get; set; }
        internal string DisplayName { get; set; }
        internal string BinaryPath { get; set; }
        internal string AccountName { get; set; }
        internal bool AutomaticStart { get; set; }
    }

    internal sealed class InstalledBinary
    {
        internal string Path { get; set; }
        internal string Sha256 { get; set; }
        internal string ProductVersion { get; set; }
        internal bool IsX64 { get; set; }
    }

    internal sealed class StagedServiceBinary
    {
        internal string StagedPath { get; set; }
        internal string Sha256 { get; set; }
        internal string ProductVersion { get; set; }
    }

    internal sealed class PlannedServiceInstall
    {
        internal string SourcePath { get; set; }
        internal string InstallDirectoryPath { get; set; }
        internal string InstalledPath { get; set; }
        internal string StagedPath { get; set; }
        internal string Sha256 { get; set; }
        internal string ProductVersion { get; set; }
    }

    internal sealed class ServiceBinarySwap
    {
        internal InstalledBinary Installed { get; set; }
        internal string BackupPath { get; set; }
        internal string PreviousSha256 { get; set; }
    }

    internal sealed class ServiceLifecycleStatus
    {
        internal bool Installed { get; set; }
        internal bool Running { get; set; }
        internal bool AutomaticStart { get; set; }
        internal string InstalledVersion { get; set; }
        internal bool Owned { get; set; }
        internal bool RecoveryRequired { get; set; }
    }

    /// <summary>
    /// Positive USB identity. Device path is deliberately excluded.
    /// </summary>
    internal static class DeviceAuthorizationKey
    {
        /// <summary>
        /// No byte-order mark is emitted, and invalid text such as a lone surrogate throws instead
        /// of being replaced, so malformed identity text cannot hash to the same value as other
        /// text.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Builds a 64-character lowercase hex SHA-256 key from the PnP instance ID, serial,
        /// storage ID format and value, size and bus type; the device path is not part of it.
        /// </summary>
        internal static string Build(UsbDisk disk)
        {
            // The disk must be a USB disk with a reliable identity, a known bus type, a positive
            // size and a PnP instance ID.
            if (disk == null || !disk.IsUsb || !disk.IdentityReliable || !disk.BusTypeKnown ||
                disk.Size <= 0 || string.IsNullOrWhiteSpace(disk.PnpInstanceId))
            {
                throw new InvalidOperationException("The USB device does not have a stable identity.");
            }
            bool hasSerial = !string.IsNullOrWhiteSpace(disk.SerialNumber);
            // A storage ID counts only when its format is known, nonzero and supported by the
            // canonicalizer; at least one of serial or storage ID is required.
            bool hasStorageId = !string.IsNullOrWhiteSpace(disk.StorageId) &&
                disk.StorageIdFormatKnown && disk.StorageIdFormat != 0 &&
                StorageIdentityCanonicalizer.IsSupportedFormat(disk.StorageIdFormat);
            if (!hasSerial && !hasStorageId)
            {
                throw new InvalidOperationException("A serial number or strong storage identifier is required.");
            }
            try
            {
                // Each field is written as length, colon, value, so field boundaries are
                // unambiguous. "AB"+"C" becomes "2:AB1:C" and "A"+"BC" becomes "1:A2:BC". A
                // missing storage ID adds "0:" twice, which keeps every field in its position.
                var builder = new StringBuilder();
                Append(builder, Normalize(disk.PnpInstanceId));
                Append(builder, Normalize(disk.SerialNumber));
                Append(builder, hasStorageId ? disk.StorageIdFormat.ToString(CultureInfo.InvariantCulture) : string.Empty);
                Append(builder, hasStorageId ? Normalize(disk.StorageId) : string.Empty);
                Append(builder, disk.Size.ToString(CultureInfo.InvariantCulture));
                Append(builder, disk.BusType.ToString(CultureInfo.InvariantCulture));
                using (var sha = SHA256.Create())
                {
                    return BitConverter.ToString(sha.ComputeHash(StrictUtf8.GetBytes(builder.ToString())))
                        .Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            catch (ArgumentException)
            {
                throw new InvalidOperationException("The USB device identity text is invalid.");
            }
        }

        /// <summary>
        /// Null becomes empty. The value is trimmed, composed to NFC and uppercased, then composed
        /// again because uppercasing can leave a sequence that is no longer in NFC.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim()
                .Normalize(NormalizationForm.FormC).ToUpperInvariant()
                .Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The length prefix counts UTF-16 characters of the normalized value, not encoded bytes.
        /// </summary>
        private static void Append(StringBuilder target, string value)
        {
            target.Append(value.Length.ToString(CultureInfo.InvariantCulture))
                .Append(':')
                .Append(value);
        }
    }

    [DataContract]
    internal sealed class DeviceApprovalState
    {
        internal const int CurrentSchemaVersion = 1;
        /// <summary>
        /// The UTC Unix epoch marks a state with no pending detection.
        /// </summary>
        internal static readonly DateTime NoDetectionUtc =
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A new state has the current schema, version 0, the default phase, empty key lists and
        /// empty strings.
        /// </summary>
        internal DeviceApprovalState()
        {
            SchemaVersion = CurrentSchemaVersion;
            LastOnlineDeviceKeys = new List<string>();
            PendingDeviceKeys = new List<string>();
            ApprovalToken = string.Empty;
            LastFailure = string.Empty;
        }

        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)]
        public long Version { get; set; }
        [DataMember(Order = 3, IsRequired = true)]
        public DeviceApprovalPhase Phase { get; set; }
        [DataMember(Order = 4, IsRequired = true)]
        public string ApprovalToken { get; set; }
        [DataMember(Order = 5, IsRequired = true)]
        public List<string> LastOnlineDeviceKeys { get; set; }
        [DataMember(Order = 6, IsRequired = true)]
        public List<string> PendingDeviceKeys { get; set; }
        [DataMember(Order = 7, IsRequired = true)]
        public DateTime DetectedUtc { get; set; }
        [DataMember(Order = 8, IsRequired = true)]
        public string LastFailure { get; set; }

        /// <summary>
        /// DateTime equality compares ticks only, so the Kind is checked separately; the epoch with
        /// Unspecified kind does not count as no detection.
        /// </summary>
        internal static bool IsNoDetection(DateTime value)
        {
            return value == NoDetectionUtc && value.Kind == DateTimeKind.Utc;
        }
    }

    internal static class DeviceApprovalStateValidator
    {
        /// <summary>
        /// Returns null when the state is valid, otherwise the message of the first rule that
        /// fails.
        /// </summary>
        internal static string GetError(DeviceApprovalState state)
        {
            if (state == null) return "Device approval state is required.";
            if (state.SchemaVersion != DeviceApprovalState.CurrentSchemaVersion ||
                state.Version < 0 || !Enum.IsDefined(typeof(DeviceApprovalPhase), state.Phase))
            {
                return "Device approval state header is invalid.";
            }
            // LastFailure is capped at 4096 characters, and every string and list member must be
            // non-null.
            if (state.ApprovalToken == null || state.LastFailure == null ||
                state.LastFailure.Length > 4096 ||
                state.LastOnlineDeviceKeys == null || state.PendingDeviceKeys == null)
            {
                return "Device approval state content is invalid.";
            }
            // The Normal phase needs an empty token, no pending keys and the sentinel detection
            // time. Every other phase needs a lowercase hex token and a positive UTC detection
            // time.
            if (state.Phase == DeviceApprovalPhase.Normal)
            {
                if (state.ApprovalToken.Length != 0 || state.PendingDeviceKeys.Count != 0 ||
                    !DeviceApprovalState.IsNoDetection(state.DetectedUtc)) return "Normal device approval state is inconsistent.";
            }
            else if (!DevicePolicyConfigurationValidator.IsLowerHexKey(state.ApprovalToken) ||
                state.DetectedUtc.Ticks <= 0 || state.DetectedUtc.Kind != DateTimeKind.Utc)
            {
                return "Pending device approval state is inconsistent.";
            }
            string error = ValidateKeys(state.LastOnlineDeviceKeys);
            if (error != null) return error;
            error = ValidateKeys(state.PendingDeviceKeys);
            if (error != null) return error;
            // Each pending device must also appear in the last online list, compared ordinally.
            var online = new HashSet<string>(state.LastOnlineDeviceKeys, StringComparer.Ordinal);
            foreach (string pending in state.PendingDeviceKeys)
            {
                if (!online.Contains(pending)) return "Pending device is not present in the online baseline.";
            }
            return null;
        }

        /// <summary>
        /// Allows at most 256 keys, each a lowercase hex key and each ordinally greater than the
        /// one before it. ["a1", "b2"] passes, while ["b2", "a1"] or a repeated key is rejected.
        /// </summary>
        private static string ValidateKeys(IList<string> keys)
        {
            if (keys.Count > 256)
            {
                return "Device approval state contains too many devices.";
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string previous = null;
            foreach (string key in keys)
            {
                if (!DevicePolicyConfigurationValidator.IsLowerHexKey(key) ||
                    !seen.Add(key) || previous != null && string.CompareOrdinal(previous, key) >= 0)
                {
                    return "Device approval key list is invalid.";
                }
                previous = key;
            }
            return null;
        }
    }

    [DataContract]
    internal sealed class RegistryValueSnapshot
    {
        [DataMember(Order = 1, IsRequired = true)]
        public bool Exists { get; set; }
        [DataMember(Order = 2, IsRequired = true)]
        public int Kind { get; set; }
        [DataMember(Order = 3, IsRequired = true)]
        public int DwordValue { get; set; }
        [DataMember(Order = 4, IsRequired = true)]
        public string StringValue { get; set; }
    }

    /// <summary>
    /// The three original-value snapshots are not set by the constructor and stay null until
    /// assigned; the two path strings start empty.
    /// </summary>
    [DataContract]
    internal sealed class DefenderDeviceControlOwnership
    {
        internal const int CurrentSchemaVersion = 1;

        internal DefenderDeviceControlOwnership()
        {
            SchemaVersion = CurrentSchemaVersion;
            GroupsPath = string.Empty;
            RulesPath = string.Empty;
        }

        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)]
        public bool Active { get; set; }
        [DataMember(Order = 3, IsRequired = true)]
        public RegistryValueSnapshot OriginalEnabled { get; set; }
        [DataMember(Order = 4, IsRequired = true)]
        public RegistryValueSnapshot OriginalGroups { get; set; }
        [DataMember(Order = 5, IsRequired = true)]
        public RegistryValueSnapshot OriginalRules { get; set; }
        [DataMember(Order = 6, IsRequired = true)]
        public string GroupsPath { get; set; }
        [DataMember(Order = 7, IsRequired = true)]
        public string RulesPath { get; set; }
        [DataMember(Order = 8, IsRequired = true)]
        public bool PolicyCommitted { get; set; }
    }
}
