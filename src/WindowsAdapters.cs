/*
 * Windows-side adapters for a USB read-only guard. WindowsPlatformInfo reads the 64-bit registry
 * view of the Windows version and decides whether this machine is a supported 64-bit client
 * edition. WindowsProtectionReleaseBackend records the current write-protection policies, any
 * saved product history and the read-only state of each USB disk in one snapshot, then changes or
 * restores them only when the current value still matches the one the caller expects.
 * JsonLinePauseMaintenanceLog appends each pause record as one JSON line. In its secure mode the
 * log takes a named mutex and checks the directory, the file and the open handle around each
 * write. The remaining classes hold service and process observations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Works out the platform facts once, in the constructor, and keeps them in read-only
    /// properties. Only IsHomeEdition is worked out again on each read, from the stored edition
    /// string.
    /// </summary>
    internal sealed class WindowsPlatformInfo : IPlatformInfo
    {
        /// <summary>
        /// The only build below the Windows 11 threshold that is accepted: 19045 passes, while
        /// 19044 or 19046 fail the support check.
        /// </summary>
        private const int SupportedBuild = 19045;
        /// <summary>
        /// Any build at or above this value is accepted as long as the major version is 10, so
        /// 22000 and 22631 both pass.
        /// </summary>
        private const int Windows11FeatureBuild = 22000;

        /// <summary>
        /// Raw EditionID text from the version record, or empty when no record was read.
        /// IsHomeEdition matches against it later.
        /// </summary>
        private readonly string edition;

        internal WindowsPlatformInfo()
            : this(ReadWindowsVersion,
                () => Environment.Is64BitOperatingSystem,
                () => Environment.Is64BitProcess)
        {
        }

        /// <summary>
        /// Takes a version reader and treats both the OS and the process as 64-bit, so only the
        /// record decides support.
        /// </summary>
        internal WindowsPlatformInfo(Func<WindowsVersionRecord> reader)
            : this(reader, () => true, () => true)
        {
        }

        internal WindowsPlatformInfo(Func<WindowsVersionRecord> reader,
            Func<bool> is64BitOperatingSystem, Func<bool> is64BitProcess)
        {
            if (reader == null) { throw new ArgumentNullException("reader"); }
            if (is64BitOperatingSystem == null)
            {
                throw new ArgumentNullException("is64BitOperatingSystem");
            }
            if (is64BitProcess == null)
            {
                throw new ArgumentNullException("is64BitProcess");
            }

            // All three probes run inside one try block. If any of them throws, all three results
            // are dropped together, and the platform becomes unsupported with an unknown edition
            // instead of half-filled.
            WindowsVersionRecord record;
            bool operatingSystem64Bit;
            bool process64Bit;
            try
            {
                record = reader();
                operatingSystem64Bit = is64BitOperatingSystem();
                process64Bit = is64BitProcess();
            }
            catch (Exception)
            {
                record = null;
                operatingSystem64Bit = false;
                process64Bit = false;
            }
            edition = record == null ? string.Empty : record.Edition;
            // The description falls back twice: first to Environment.OSVersion.VersionString when
            // the record is missing or blank, and then to a fixed Chinese text when that is blank
            // too. Description is therefore never empty.
            Description = record == null || string.IsNullOrWhiteSpace(record.Description)
                ? Environment.OSVersion.VersionString : record.Description;
            if (string.IsNullOrWhiteSpace(Description))
            {
                Description = "Windows（版本信息不可用）";
            }
            // Even a whitelisted edition counts only when InstallationType is "Client", compared
            // without regard to case. So "Server" or an empty value leaves IsEditionKnown false
            // whatever the edition says.
            bool installedClient = record != null && string.Equals(
                record.InstallationType, "Client", StringComparison.OrdinalIgnoreCase);
            bool home = IsWhitelistedHomeEdition(edition);
            bool professional = IsWhitelistedProfessionalEdition(edition);
            IsEditionKnown = installedClient && (home || professional);
            // Every condition must hold. For example, a record with major 10, build 19045 and
            // edition "Professional" on a 64-bit OS but read by a 32-bit process is still
            // unsupported.
            IsSupportedOperatingSystem = record != null
                && operatingSystem64Bit
                && process64Bit
                && IsEditionKnown
                && record.MajorVersion == 10
                && (record.BuildNumber == SupportedBuild
                    || record.BuildNumber >= Windows11FeatureBuild);
        }

        /// <summary>
        /// An unknown edition is reported as Home, so callers that limit Home editions also apply
        /// those limits when the edition could not be confirmed.
        /// </summary>
        public bool IsHomeEdition
        {
            get { return !IsEditionKnown || IsWhitelistedHomeEdition(edition); }
        }

        public bool IsEditionKnown { get; private set; }
        public bool IsSupportedOperatingSystem { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Opens HKLM through RegistryView.Registry64, so a 32-bit process still reads the native
        /// CurrentVersion key rather than a redirected one. The key is opened read-only.
        /// </summary>
        private static WindowsVersionRecord ReadWindowsVersion()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
            {
                // Without the key, the record gets an empty edition and the runtime version string
                // as its description. The empty edition can never pass the whitelist.
                if (key == null)
                {
                    return new WindowsVersionRecord(string.Empty,
                        Environment.OSVersion.VersionString);
                }
                string edition = Convert.ToString(key.GetValue(
                    "EditionID", string.Empty,
                    RegistryValueOptions.DoNotExpandEnvironmentNames));
                string product = Convert.ToString(key.GetValue(
                    "ProductName", string.Empty,
                    RegistryValueOptions.DoNotExpandEnvironmentNames));
                // Convert.ToInt32 throws on a value that is not numeric. That exception reaches
                // the constructor's catch and makes the platform unsupported.
                int major = Convert.ToInt32(key.GetValue(
                    "CurrentMajorVersionNumber", 0,
                    RegistryValueOptions.DoNotExpandEnvironmentNames));
                int build;
                // CurrentBuildNumber is read as text and parsed. A missing value becomes "0", and
                // a value that does not parse becomes 0; either way the build check fails instead
                // of throwing.
                if (!int.TryParse(Convert.ToString(key.GetValue(
                    "CurrentBuildNumber", "0",
                    RegistryValueOptions.DoNotExpandEnvironmentNames)), out build))
                {
                    build = 0;
                }
                string installation = Convert.ToString(key.GetValue(
                    "InstallationType", string.Empty,
                    RegistryValueOptions.DoNotExpandEnvironmentNames));
                return new WindowsVersionRecord(edition, product,
                    major, build, installation);
            }
        }

        /// <summary>
        /// Exact EditionID values accepted as Home editions. Matching is case-insensitive, and any
        /// value not listed here or in ProfessionalEditions leaves the edition unknown.
        /// </summary>
        private static readonly string[] HomeEditions = new string[]
        {
            "Core", "CoreN", "CoreSingleLanguage", "CoreCountrySpecific",
            "CoreConnected", "CoreConnectedN", "CoreConnectedSingleLanguage",
            "CoreConnectedCountrySpecific", "Home", "HomeN",
            "HomeSingleLanguage", "HomeCountrySpecific"
        };

        /// <summary>
        /// EditionID values accepted as non-Home editions. This list covers Pro, Enterprise and
        /// Education variants.
        /// </summary>
        private static readonly string[] ProfessionalEditions = new string[]
        {
            "Professional", "ProfessionalN", "ProfessionalEducation",
            "ProfessionalEducationN", "ProfessionalWorkstation",
            "ProfessionalWorkstationN", "Enterprise", "EnterpriseN",
            "EnterpriseS", "EnterpriseSN", "EnterpriseG", "EnterpriseGN",
            "EnterpriseEval", "EnterpriseNEval", "Education", "EducationN"
        };

        private static bool IsWhitelistedHomeEdition(string candidate)
        {
            return IsOneOf(candidate, HomeEditions);
        }

        private static bool IsWhitelistedProfessionalEdition(string candidate)
        {
            return IsOneOf(candidate, ProfessionalEditions);
        }

        /// <summary>
        /// Blank or null candidates are rejected before the loop, so an empty registry value never
        /// matches. Otherwise it is a linear, case-insensitive ordinal comparison.
        /// </summary>
        private static bool IsOneOf(string candidate, string[] values)
        {
            if (string.IsNullOrWhiteSpace(candidate)) { return false; }
            foreach (string value in values)
            {
                if (string.Equals(candidate, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Adapts the policy, inventory and disk-attribute gateways into the release backend. A disk is
    /// addressed by its stable key, and every disk operation finds it again in a fresh inventory
    /// instead of reusing a handle from the snapshot.
    /// </summary>
    internal sealed class WindowsProtectionReleaseBackend
        : IProtectionReleaseBackend
    {
        private readonly IPolicyGateway policies;
        private readonly IConditionalPolicyGateway conditionalPolicies;
        private readonly IUsbDiskInventory inventory;
        private readonly IDiskAttributeGateway attributes;
        private readonly IConditionalDiskAttributeGateway conditionalAttributes;
        /// <summary>
        /// May be null. CaptureHistory then skips the product history and leaves those snapshot
        /// fields unset.
        /// </summary>
        private readonly IProtectionStateStore history;

        internal WindowsProtectionReleaseBackend(
            IPolicyGateway policies,
            IUsbDiskInventory inventory,
            IDiskAttributeGateway attributes,
            IProtectionStateStore history)
        {
            if (policies == null) { throw new ArgumentNullException("policies"); }
            if (inventory == null) { throw new ArgumentNullException("inventory"); }
            if (attributes == null) { throw new ArgumentNullException("attributes"); }
            this.policies = policies;
            // The plain gateway is kept for reads and restores. The same object must also
            // implement the conditional interface, because SetWriteProtection writes only through
            // that interface.
            conditionalPolicies = policies as IConditionalPolicyGateway;
            if (conditionalPolicies == null)
            {
                throw new ArgumentException(
                    "Policy gateway must support conditional mutation.", "policies");
            }
            this.inventory = inventory;
            this.attributes = attributes;
            conditionalAttributes = attributes as IConditionalDiskAttributeGateway;
            if (conditionalAttributes == null)
            {
                throw new ArgumentException(
                    "Disk gateway must support conditional mutation.", "attributes");
            }
            this.history = history;
        }

        /// <summary>
        /// Builds the full pre-change snapshot in this order: policies, product history, then
        /// disks. Any failure throws, so a caller never receives a partial snapshot.
        /// </summary>
        public ProtectionReleaseSnapshot CaptureOriginalState(
            string transactionId, DateTime capturedUtc)
        {
            Guid parsed;
            // The identifier must parse as a GUID and also match its own "D" format, ignoring
            // case. A lowercase or uppercase hyphenated GUID is accepted, while braces,
            // parentheses or a GUID with no hyphens are rejected.
            if (!Guid.TryParse(transactionId, out parsed)
                || !string.Equals(parsed.ToString("D"), transactionId,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "A canonical transaction identifier is required.",
                    "transactionId");
            }
            // Local or Unspecified kinds are refused, and so is DateTime.MinValue marked as UTC,
            // which is the value of an unset timestamp.
            if (capturedUtc.Kind != DateTimeKind.Utc
                || capturedUtc == DateTime.SpecifyKind(DateTime.MinValue,
                    DateTimeKind.Utc))
            {
                throw new ArgumentException(
                    "Capture time must be a valid UTC value.", "capturedUtc");
            }

            ProtectionReleaseSnapshot result = new ProtectionReleaseSnapshot
            {
                SchemaVersion = 1,
                TransactionId = transactionId,
                CapturedUtc = capturedUtc,
                OfficialPolicy = Clone(policies.Read(PolicyKind.OfficialRemovableDisk)),
                CompatibilityPolicy = Clone(
                    policies.Read(PolicyKind.CompatibilityStorageDevice)),
                Disks = new List<DiskReadOnlySnapshot>()
            };
            CaptureHistory(result);
            IList<UsbDisk> disks = inventory.GetUsbDisks();
            if (disks == null)
            {
                throw new InvalidOperationException(
                    "USB disk inventory is unavailable.");
            }
            // Stable keys are compared exactly, while device paths are compared
            // case-insensitively. Two disks that share either one make the whole capture fail,
            // rather than letting later lookups pick the wrong disk.
            HashSet<string> stableKeys = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> devicePaths = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (UsbDisk disk in disks)
            {
                string key = ProtectionReleaseDiskSafety.RequireStableKey(disk);
                if (!stableKeys.Add(key)
                    || !devicePaths.Add(disk.DevicePath))
                {
                    throw new InvalidOperationException(
                        "USB disk identity is ambiguous.");
                }
                // The read-only state is read from the live disk before it is copied. WasReadOnly
                // therefore holds the state at capture time, and later restores aim for that
                // value.
                bool current = attributes.IsReadOnly(disk);
                result.Disks.Add(new DiskReadOnlySnapshot
                {
                    StableDeviceKey = key,
                    Disk = Clone(disk),
                    WasReadOnly = current
                });
            }
            return result;
        }

        public ProtectionMutationResult SetWriteProtection(
            PolicyKind policy, RegistryDwordSnapshot expectedCurrent, bool enabled)
        {
            // Passes straight through to the conditional gateway, which writes only if the policy
            // still equals expectedCurrent.
            return conditionalPolicies.TrySetWriteProtection(
                policy, expectedCurrent, enabled);
        }

        public RegistryDwordSnapshot ReadWriteProtection(PolicyKind policy)
        {
            return Clone(policies.Read(policy));
        }

        /// <summary>
        /// Checks that the USB disks now attached have exactly the stable keys in the snapshot. For
        /// example, snapshot {A, B} against current {A} or {A, B, C} throws, while {B, A} passes.
        /// Device paths are checked only for duplicates among the current disks and are not
        /// compared with the snapshot.
        /// </summary>
        public void ValidateCurrentDiskSet(ProtectionReleaseSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Disks == null)
            {
                throw new InvalidOperationException(
                    "The protection release snapshot is unavailable.");
            }
            HashSet<string> expected = new HashSet<string>(StringComparer.Ordinal);
            foreach (DiskReadOnlySnapshot required in snapshot.Disks)
            {
                // A null entry, a blank key or a key repeated in the snapshot marks the snapshot
                // itself as corrupt. This is reported separately from a change in the attached
                // hardware.
                if (required == null
                    || string.IsNullOrWhiteSpace(required.StableDeviceKey)
                    || !expected.Add(required.StableDeviceKey))
                {
                    throw new InvalidOperationException(
                        "The protection release disk set is invalid.");
                }
            }
            IList<UsbDisk> current = inventory.GetUsbDisks();
            if (current == null)
            {
                throw new InvalidOperationException(
                    "USB disk inventory is unavailable.");
            }
            HashSet<string> actual = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> actualPaths = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (UsbDisk disk in current)
            {
                string key = ProtectionReleaseDiskSafety.RequireStableKey(disk);
                if (!actual.Add(key)
                    || !actualPaths.Add(disk.DevicePath))
                {
                    throw new InvalidOperationException(
                        "The current USB disk identity is ambiguous.");
                }
            }
            if (!expected.SetEquals(actual))
            {
                throw new InvalidOperationException(
                    "The current USB disk set changed during pause.");
            }
        }

        /// <summary>
        /// Looks the disk up again by stable key for each call. A disk that was replaced or removed
        /// since capture therefore fails the lookup instead of being written.
        /// </summary>
        public ProtectionMutationResult SetDiskReadOnly(
            DiskReadOnlySnapshot disk, bool expectedCurrentReadOnly, bool readOnly)
        {
            UsbDisk current = FindUniqueCurrent(disk);
            return conditionalAttributes.TrySetReadOnly(
                current, expectedCurrentReadOnly, readOnly);
        }

        public bool IsDiskReadOnly(DiskReadOnlySnapshot disk)
        {
            UsbDisk current = FindUniqueCurrent(disk);
            return attributes.IsReadOnly(current);
        }

        /// <summary>
        /// The expected current state is built as an existing DWORD of 1 or 0. The gateway restores
        /// the original only if the registry still holds exactly that; it is not given the
        /// original's own shape.
        /// </summary>
        public RestoreOutcome RestorePolicyIfUnchanged(
            PolicyKind policy, RegistryDwordSnapshot original,
            bool expectedCurrentEnabled)
        {
            RegistryDwordSnapshot expected = new RegistryDwordSnapshot();
            expected.Exists = true;
            expected.IsDword = true;
            expected.Value = expectedCurrentEnabled ? 1 : 0;
            return policies.RestoreIfUnchanged(policy, expected, original);
        }

        /// <summary>
        /// Reads the live state first and returns Conflict without writing if it differs from what
        /// this process last set. The conditional write then repeats the comparison at the moment
        /// of the write.
        /// </summary>
        public RestoreOutcome RestoreDiskIfUnchanged(
            DiskReadOnlySnapshot original, bool expectedCurrentReadOnly)
        {
            UsbDisk current = FindUniqueCurrent(original);
            bool actual = attributes.IsReadOnly(current);
            if (actual != expectedCurrentReadOnly)
            {
                return RestoreOutcome.Conflict;
            }
            ProtectionMutationResult mutation = conditionalAttributes.TrySetReadOnly(
                current, expectedCurrentReadOnly, original.WasReadOnly);
            // Maps the ownership result to a restore outcome: a confirmed write means Restored, no
            // change means NoChange, and an external change means Conflict. An attempt that could
            // not be confirmed throws with the gateway's failure as the inner exception, because
            // the disk state is then unknown.
            switch (mutation.Ownership)
            {
                case ProtectionMutationOwnership.ConfirmedOwned:
                    return RestoreOutcome.Restored;
                case ProtectionMutationOwnership.NoChangeNotOwned:
                    return RestoreOutcome.NoChange;
                case ProtectionMutationOwnership.ExternalConflict:
                    return RestoreOutcome.Conflict;
                case ProtectionMutationOwnership.AttemptedUnconfirmed:
                    throw new InvalidOperationException(
                        "USB disk rollback could not be confirmed.",
                        mutation.Failure);
                default:
                    throw new InvalidOperationException(
                        "USB disk rollback result is invalid.");
            }
        }

        /// <summary>
        /// Returns the one attached disk whose stable key matches the snapshot. The snapshot must
        /// be self-consistent: its stored key must equal the key worked out from its own stored
        /// disk copy.
        /// </summary>
        private UsbDisk FindUniqueCurrent(DiskReadOnlySnapshot expected)
        {
            if (expected == null
                || string.IsNullOrWhiteSpace(expected.StableDeviceKey)
                || expected.Disk == null
                || !string.Equals(
                    ProtectionReleaseDiskSafety.RequireStableKey(expected.Disk),
                    expected.StableDeviceKey, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The expected USB disk snapshot is invalid.");
            }
            IList<UsbDisk> disks = inventory.GetUsbDisks();
            if (disks == null)
            {
                throw new InvalidOperationException(
                    "USB disk inventory is unavailable.");
            }
            UsbDisk match = null;
            foreach (UsbDisk disk in disks)
            {
                // Attached disks whose key cannot be worked out are skipped rather than failing
                // the lookup. Only disks that do produce the target key can count as a match or as
                // a duplicate.
                string key;
                try
                {
                    key = ProtectionReleaseDiskSafety.RequireStableKey(disk);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                if (!string.Equals(key, expected.StableDeviceKey,
                        StringComparison.Ordinal))
                {
                    continue;
                }
                // A second disk with the same key throws instead of returning the first one found,
                // so a write never goes to an ambiguous target.
                if (match != null)
                {
                    throw new InvalidOperationException(
                        "The expected USB disk identity is ambiguous.");
                }
                match = disk;
            }
            if (match == null)
            {
                throw new InvalidOperationException(
                    "The expected USB disk identity is no longer present.");
            }
            return match;
        }

        /// <summary>
        /// Copies the originals from a saved product transaction into the snapshot. A store that
        /// exists but loads as null, or that lacks either original, stops the capture.
        /// </summary>
        private void CaptureHistory(ProtectionReleaseSnapshot snapshot)
        {
            if (history == null || !history.Exists) { return; }
            ProtectionTransaction transaction = history.Load();
            if (transaction == null || transaction.OfficialOriginal == null
                || transaction.CompatibilityOriginal == null)
            {
                throw new InvalidOperationException(
                    "Product protection history is incomplete.");
            }
            snapshot.HistoricalOfficialPolicy =
                Clone(transaction.OfficialOriginal);
            snapshot.HistoricalCompatibilityPolicy =
                Clone(transaction.CompatibilityOriginal);
        }

        private static RegistryDwordSnapshot Clone(RegistryDwordSnapshot source)
        {
            if (source == null)
            {
                throw new InvalidOperationException(
                    "Registry policy observation is unavailable.");
            }
            RegistryDwordSnapshot result = new RegistryDwordSnapshot();
            result.Exists = source.Exists;
            result.IsDword = source.IsDword;
            result.Value = source.Value;
            return result;
        }

        /// <summary>
        /// Field-by-field copy. DriveLetters gets a new list, empty when the source list is null,
        /// so later edits to the inventory object's list do not change the snapshot.
        /// </summary>
        private static UsbDisk Clone(UsbDisk source)
        {
            UsbDisk result = new UsbDisk();
            result.DevicePath = source.DevicePath;
            result.Identity = source.Identity;
            result.Model = source.Model;
            result.SerialNumber = source.SerialNumber;
            result.Size = source.Size;
            result.DriveLetters = source.DriveLetters == null
                ? new List<string>()
                : new List<string>(source.DriveLetters);
            result.IsUsb = source.IsUsb;
            result.IsSystemRelated = source.IsSystemRelated;
            result.PnpInstanceId = source.PnpInstanceId;
            result.IsMediaPresent = source.IsMediaPresent;
            result.IdentityReliable = source.IdentityReliable;
            result.SystemAssociationKnown = source.SystemAssociationKnown;
            result.StorageId = source.StorageId;
            result.SafetyReason = source.SafetyReason;
            result.BusType = source.BusType;
            result.BusTypeKnown = source.BusTypeKnown;
            result.StorageIdFormat = source.StorageIdFormat;
            result.StorageIdFormatKnown = source.StorageIdFormatKnown;
            return result;
        }
    }

    /// <summary>
    /// Append-only JSON Lines log of pause maintenance records. Each call writes exactly one line
    /// ending in CRLF and flushes it with write-through before returning.
    /// </summary>
    internal sealed class JsonLinePauseMaintenanceLog : IPauseMaintenanceLog
    {
        /// <summary>
        /// Limit for one encoded line including the CRLF: 1,048,576 bytes. Larger records throw
        /// before any file or directory is touched.
        /// </summary>
        private const int MaximumRecordBytes = 1024 * 1024;
        /// <summary>
        /// No byte-order mark, so appended lines never carry one. Invalid UTF-16 input would throw,
        /// but String escapes every surrogate before encoding.
        /// </summary>
        private static readonly Encoding StrictUtf8 =
            new UTF8Encoding(false, true);
        private readonly string path;
        private readonly bool secureDirectory;

        /// <summary>
        /// Uses the product's maintenance log location with the secure append path.
        /// </summary>
        internal JsonLinePauseMaintenanceLog()
            : this(ProductIdentity.MaintenanceLog, true)
        {
        }

        /// <summary>
        /// Uses a caller-chosen path with plain appends, with no mutex or ACL checks.
        /// </summary>
        internal JsonLinePauseMaintenanceLog(string path)
            : this(path, false)
        {
        }

        private JsonLinePauseMaintenanceLog(string path, bool secureDirectory)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException(
                    "Maintenance log path is required.", "path");
            }
            // The path is made absolute once, so later directory, mutex and identity checks all
            // work from the same full path.
            this.path = System.IO.Path.GetFullPath(path);
            this.secureDirectory = secureDirectory;
        }

        internal string Path
        {
            get { return path; }
        }

        internal bool SecureDirectory
        {
            get { return secureDirectory; }
        }

        public void Append(PauseMaintenanceRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }
            string line = Serialize(record) + "\r\n";
            byte[] bytes = StrictUtf8.GetBytes(line);
            if (bytes.Length > MaximumRecordBytes)
            {
                throw new InvalidOperationException(
                    "Maintenance log record is too large.");
            }
            // A root-only path has no parent directory and is rejected here.
            string directory = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException(
                    "Maintenance log directory is invalid.");
            }
            if (secureDirectory)
            {
                AppendSecure(directory, bytes);
                return;
            }
            Directory.CreateDirectory(directory);
            AppendBytes(bytes);
        }

        /// <summary>
        /// OpenOrCreate followed by a seek to the end appends without truncating. FileShare.Read
        /// lets readers open the file during the write, while other writers are blocked.
        /// </summary>
        private void AppendBytes(byte[] bytes)
        {
            using (FileStream stream = new FileStream(
                path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read,
                4096, FileOptions.WriteThrough))
            {
                stream.Seek(0L, SeekOrigin.End);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        /// <summary>
        /// The mutex name is the one SecureAtomicStateFile uses for this directory, so log appends
        /// and state-file writes in the same directory exclude each other. The ACL of an existing
        /// mutex is validated before waiting on it.
        /// </summary>
        private void AppendSecure(string directory, byte[] bytes)
        {
            string mutexName = SecureAtomicStateFile<object>
                .GetDirectoryMutexName(directory);
            bool createdNew;
            using (Mutex mutex = new Mutex(false, mutexName,
                out createdNew, SecureStateMutex.CreateRequiredSecurity()))
            {
                SecureStateMutex.ValidateRequiredSecurity(
                    mutex.GetAccessControl());
                bool owned = false;
                try
                {
                    try
                    {
                        // Waits up to 15 seconds. An abandoned mutex still passes ownership to
                        // this thread, so the append goes ahead and the mutex must still be
                        // released.
                        owned = mutex.WaitOne(TimeSpan.FromSeconds(15));
                    }
                    catch (AbandonedMutexException)
                    {
                        owned = true;
                    }
                    if (!owned)
                    {
                        throw new System.TimeoutException(
                            "Maintenance log lock timed out.");
                    }
                    AppendSecureCore(directory, bytes);
                }
                finally
                {
                    // The mutex is released only when it was acquired. Releasing it after a
                    // timeout would throw and hide the timeout.
                    if (owned) { mutex.ReleaseMutex(); }
                }
            }
        }

        /// <summary>
        /// Checks the directory, creates it with the required ACL if it is missing, and checks it
        /// again. It then appends while confirming that the path and the open handle still refer to
        /// the expected file before and after the write.
        /// </summary>
        private void AppendSecureCore(string directory, byte[] bytes)
        {
            FileSystemStatePathInspector inspector =
                new FileSystemStatePathInspector();
            LicenseMigrationDirectoryIdentityResolver resolver =
                new LicenseMigrationDirectoryIdentityResolver();
            LicenseMigrationPathSecurity checker =
                new LicenseMigrationPathSecurity(directory, directory,
                    true, inspector, inspector, resolver);
            checker.VerifyDirectory(directory, false);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory,
                    SecureStateDirectory.CreateRequiredSecurity());
            }
            checker.VerifyDirectory(directory, true);

            // The existence test decides the mode. CreateNew then fails if a file appears at the
            // path between the test and the open, instead of opening a file this code did not
            // create.
            bool exists = checker.RegularFileExists(directory, path);
            using (FileStream stream = new FileStream(path,
                exists ? FileMode.Open : FileMode.CreateNew,
                FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            {
                // A file created just now receives the required security descriptor while this
                // handle is still open, before the file check below.
                if (!exists)
                {
                    inspector.SetFileSecurity(path,
                        SecureStateFile.CreateRequiredSecurity());
                }
                checker.VerifyFile(directory, path, true);
                // The path checks alone cannot show that this handle points to the verified file.
                // Comparing the handle's final path with the resolved directory ties the two
                // together.
                VerifyOpenFileIdentity(stream, directory, resolver);
                stream.Seek(0L, SeekOrigin.End);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
                // The same check runs again after the flush, so a redirection during the write is
                // reported as a failure instead of passing.
                VerifyOpenFileIdentity(stream, directory, resolver);
                checker.VerifyDirectory(directory, true);
            }
            checker.VerifyFile(directory, path, true);
            checker.VerifyDirectory(directory, true);
        }

        /// <summary>
        /// Asks Windows for the final path of the open handle and requires it to equal the resolved
        /// directory plus the file name, ignoring case. For example, a resolved directory ending in
        /// a separator has that separator trimmed, so exactly one separator comes before the name.
        /// </summary>
        private void VerifyOpenFileIdentity(
            FileStream stream, string directory,
            IStateDirectoryIdentityResolver resolver)
        {
            StringBuilder buffer = new StringBuilder(32768);
            uint length = SecureStatePathNative.GetFinalPathNameByHandle(
                stream.SafeFileHandle.DangerousGetHandle(), buffer,
                unchecked((uint)buffer.Capacity),
                1U);
            // A return of 0 means the call failed. A length at or above the buffer capacity means
            // the path did not fit. Either case is treated as unverifiable.
            if (length == 0U || length >= (uint)buffer.Capacity)
            {
                throw new SecurityException(
                    "Maintenance log file identity could not be verified.");
            }
            string expected = resolver.Resolve(directory).TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar
                + System.IO.Path.GetFileName(path);
            if (!string.Equals(buffer.ToString(), expected,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException(
                    "Maintenance log file identity changed.");
            }
        }

        /// <summary>
        /// Builds the JSON by hand in a fixed field order, with every field present and null
        /// written as a JSON null. Disks are written only by their 1-based position and a boolean,
        /// so no device path, serial number or stable key reaches the log.
        /// </summary>
        private static string Serialize(PauseMaintenanceRecord record)
        {
            StringBuilder json = new StringBuilder();
            json.Append('{');
            Number(json, "RecordKind", (int)record.RecordKind);
            json.Append(',');
            Number(json, "Sequence", record.Sequence);
            json.Append(',');
            Number(json, "CorrectsSequence", record.CorrectsSequence);
            json.Append(',');
            String(json, "TransactionId", record.TransactionId);
            json.Append(',');
            String(json, "RecordedUtc",
                record.RecordedUtc.ToString(
                    "o", CultureInfo.InvariantCulture));
            json.Append(',');
            Number(json, "CommitStatus", (int)record.CommitStatus);
            json.Append(',');
            String(json, "OverrideReason", record.OverrideReason);
            json.Append(',');
            Boolean(json, "ServiceWasRunning", record.ServiceWasRunning);
            json.Append(',');
            json.Append("\"Snapshot\":");
            AppendSnapshot(json, record.Snapshot);
            json.Append(',');
            json.Append("\"OfficialFinal\":");
            AppendRegistry(json, record.OfficialPolicyFinal);
            json.Append(',');
            json.Append("\"CompatibilityFinal\":");
            AppendRegistry(json, record.CompatibilityPolicyFinal);
            json.Append(',');
            json.Append("\"FinalDisks\":[");
            // A null list writes an empty array. A null disk entry is written as FinalReadOnly
            // false, at its position.
            for (int i = 0; record.FinalDisks != null
                && i < record.FinalDisks.Count; i++)
            {
                if (i > 0) { json.Append(','); }
                PauseDiskResult disk = record.FinalDisks[i];
                json.Append('{');
                Number(json, "DiskOrdinal", i + 1);
                json.Append(',');
                Boolean(json, "FinalReadOnly",
                    disk != null && disk.FinalReadOnly);
                json.Append('}');
            }
            json.Append(']');
            json.Append(',');
            json.Append("\"Failures\":[");
            for (int i = 0; record.Failures != null
                && i < record.Failures.Count; i++)
            {
                if (i > 0) { json.Append(','); }
                PauseFailure failure = record.Failures[i];
                json.Append('{');
                String(json, "ErrorCode",
                    failure == null ? null : failure.ErrorCode);
                json.Append(',');
                String(json, "ChineseReason",
                    failure == null ? null : failure.ChineseReason);
                json.Append('}');
            }
            json.Append(']');
            json.Append(',');
            json.Append("\"Rollback\":[");
            for (int i = 0; record.Rollback != null
                && i < record.Rollback.Count; i++)
            {
                if (i > 0) { json.Append(','); }
                PauseRollbackResult rollback = record.Rollback[i];
                json.Append('{');
                // Rollback targets that look like a lowercase hex disk key are replaced by a fixed
                // label. Other targets, such as policy names, are written unchanged.
                String(json, "Target", rollback == null
                    ? null : RedactRollbackTarget(rollback.Target));
                json.Append(',');
                // A missing rollback entry is written with Outcome -1, which keeps the array
                // position without inventing a real outcome.
                Number(json, "Outcome",
                    (int)(rollback == null ? (RestoreOutcome)(-1)
                    : rollback.Outcome));
                json.Append(',');
                String(json, "FailureCode", rollback == null
                    || rollback.Failure == null ? null
                    : rollback.Failure.ErrorCode);
                json.Append('}');
            }
            json.Append(']');
            json.Append('}');
            return json.ToString();
        }

        private static string RedactRollbackTarget(string target)
        {
            return DevicePolicyConfigurationValidator.IsLowerHexKey(target)
                ? "USB 物理磁盘"
                : target;
        }

        /// <summary>
        /// Writes the captured snapshot in the same redacted form: the four policy observations,
        /// then a WasReadOnly flag for each disk by 1-based ordinal.
        /// </summary>
        private static void AppendSnapshot(
            StringBuilder json, ProtectionReleaseSnapshot snapshot)
        {
            if (snapshot == null) { json.Append("null"); return; }
            json.Append('{');
            Number(json, "SchemaVersion", snapshot.SchemaVersion);
            json.Append(',');
            String(json, "TransactionId", snapshot.TransactionId);
            json.Append(',');
            String(json, "CapturedUtc",
                snapshot.CapturedUtc.ToString(
                    "o", CultureInfo.InvariantCulture));
            json.Append(',');
            json.Append("\"OfficialObserved\":");
            AppendRegistry(json, snapshot.OfficialPolicy);
            json.Append(',');
            json.Append("\"CompatibilityObserved\":");
            AppendRegistry(json, snapshot.CompatibilityPolicy);
            json.Append(',');
            json.Append("\"OfficialProductHistory\":");
            AppendRegistry(json, snapshot.HistoricalOfficialPolicy);
            json.Append(',');
            json.Append("\"CompatibilityProductHistory\":");
            AppendRegistry(json, snapshot.HistoricalCompatibilityPolicy);
            json.Append(',');
            json.Append("\"Disks\":[");
            for (int i = 0; snapshot.Disks != null
                && i < snapshot.Disks.Count; i++)
            {
                if (i > 0) { json.Append(','); }
                DiskReadOnlySnapshot disk = snapshot.Disks[i];
                json.Append('{');
                Number(json, "DiskOrdinal", i + 1);
                json.Append(',');
                Boolean(json, "WasReadOnly", disk != null && disk.WasReadOnly);
                json.Append('}');
            }
            json.Append(']');
            json.Append('}');
        }

        /// <summary>
        /// A null observation becomes JSON null. This covers the history fields, which stay unset
        /// when there was no product history.
        /// </summary>
        private static void AppendRegistry(
            StringBuilder json, RegistryDwordSnapshot snapshot)
        {
            if (snapshot == null) { json.Append("null"); return; }
            json.Append('{');
            Boolean(json, "Exists", snapshot.Exists);
            json.Append(',');
            Boolean(json, "IsDword", snapshot.IsDword);
            json.Append(',');
            Number(json, "Value", snapshot.Value);
            json.Append('}');
        }

        private static void String(StringBuilder json, string name, string value)
        {
            json.Append('"').Append(name).Append("\":");
            if (value == null)
            {
                json.Append("null");
                return;
            }
            json.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\t': json.Append("\\t"); break;
                    default:
                        if (c < ' ' || char.IsSurrogate(c))
                        {
                            json.Append("\\u");
                            json.Append(((int)c).ToString(
                                "x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            json.Append(c);
                        }
                        break;
                }
            }
            json.Append('"');
        }

        /// <summary>
        /// Uses the invariant culture, so a negative value is always written with a plain leading
        /// minus sign and never with a culture-specific sign.
        /// </summary>
        private static void Number(
            StringBuilder json, string name, int value)
        {
            json.Append('"').Append(name).Append("\":");
            json.Append(value.ToString(CultureInfo.InvariantCulture));
        }

        private static void Boolean(
            StringBuilder json, string name, bool value)
        {
            json.Append('"').Append(name).Append("\":");
            json.Append(value ? "true" : "false");
        }
    }

    /// <summary>
    /// IOException with a fixed message that carries Win32 error 1072, so callers can catch this
    /// one service state by type.
    /// </summary>
    internal sealed class WindowsServiceMarkedForDeletionException : IOException
    {
        internal WindowsServiceMarkedForDeletionException()
            : base("The Windows service is marked for deletion. (Win32 1072).")
        {
        }
    }

    /// <summary>
    /// Mutable holder for one service observation. Values are stored exactly as given, with no
    /// validation.
    /// </summary>
    internal sealed class WindowsBootstrapServiceSnapshot
    {
        internal WindowsBootstrapServiceSnapshot(
            string serviceName,
            string displayName,
            DiscoveredServiceType serviceType,
            ServiceStartMode startMode,
            string accountName,
            string rawCommandLine,
            ServiceDiscoveryState state,
            int processId,
            bool markedForDeletion)
        {
            ServiceName = serviceName;
            DisplayName = displayName;
            ServiceType = serviceType;
            StartMode = startMode;
            AccountName = accountName;
            RawCommandLine = rawCommandLine;
            State = state;
            ProcessId = processId;
            MarkedForDeletion = markedForDeletion;
        }

        internal string ServiceName { get; set; }
        internal string DisplayName { get; set; }
        internal DiscoveredServiceType ServiceType { get; set; }
        internal ServiceStartMode StartMode { get; set; }
        internal string AccountName { get; set; }
        internal string RawCommandLine { get; set; }
        internal ServiceDiscoveryState State { get; set; }
        internal int ProcessId { get; set; }
        internal bool MarkedForDeletion { get; set; }
    }

    /// <summary>
    /// Immutable, validated process observation. The argument array is copied on the way in and on
    /// each read of Arguments, so neither the caller's array nor a returned array can change the
    /// stored arguments.
    /// </summary>
    internal sealed class WindowsBootstrapProcessSnapshot
    {
        private readonly string[] arguments;

        internal WindowsBootstrapProcessSnapshot(
            int processId,
            string normalizedExecutablePath,
            string[] arguments)
        {
            // Only positive process IDs are accepted, which rules out 0 and negative values.
            if (processId <= 0) { throw new ArgumentOutOfRangeException("processId"); }
            if (string.IsNullOrWhiteSpace(normalizedExecutablePath))
            {
                throw new ArgumentException(
                    "A process executable path is required.",
                    "normalizedExecutablePath");
            }
            if (arguments == null) { throw new ArgumentNullException("arguments"); }
            ProcessId = processId;
            NormalizedExecutablePath = normalizedExecutablePath;
            this.arguments = (string[])arguments.Clone();
        }

        internal int ProcessId { get; private set; }
        internal string NormalizedExecutablePath { get; private set; }
        internal string[] Arguments { get { return (string[])arguments.Clone(); } }
    }

    /// <summary>
    /// Unvalidated process data as first read: an unsigned ID and strings that may be null or
    /// empty. WindowsBootstrapProcessSnapshot is the checked form with a positive ID, a non-blank
    /// path and a non-null argument array.
    /// </summary>
    internal sealed class WindowsBootstrapRawProcessObservation
    {
        internal WindowsBootstrapRawProcessObservation(
            uint processId,
            string executablePath,
            string commandLine)
        {
            ProcessId = processId;
            ExecutablePath = executablePath;
            CommandLine = commandLine;
        }

        internal uint ProcessId { get; private set; }
        internal string ExecutablePath { get; private set; }
        internal string CommandLine { get; private set; }
    }
}
