/*
 * Holds one snapshot of the protection service's state (mode, configuration version, health,
 * per-device results, allowlist, errors and two verification evidence values) and keeps it
 * consistent whether it is built in code or read back through data contract serialization. Both
 * paths run through the nine-argument constructor, which validates the arguments and stores copies
 * whose model, serial suffix and version strings are sanitized. Getters hand out fresh lists or
 * copies, so callers cannot alter the stored collections. GetWireValidationError gives a shape
 * check that reports problems instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace UsbReadOnlyGuard
{
    [DataContract]
    internal sealed class DevicePolicyStatus
    {
        /// <summary>
        /// Upper bounds on collection sizes accepted from a serialized payload; OnDeserialized and
        /// GetWireValidationError check them, the constructors do not.
        /// </summary>
        internal const int MaximumWireDevices = 256;
        internal const int MaximumWireAllowedDevices = 256;
        internal const int MaximumWireErrors = 64;

        /// <summary>
        /// Collections and health are serialized from these private fields rather than from the
        /// copying properties; their Order values interleave with the properties' orders 1, 2, 7, 8
        /// and 9.
        /// </summary>
        [DataMember(Name = "Devices", Order = 4, IsRequired = true)]
        private List<DeviceRuleResult> devices;
        [DataMember(Name = "AllowedDevices", Order = 5, IsRequired = true)]
        private List<AllowedDeviceRecord> allowedDevices;
        [DataMember(Name = "Errors", Order = 6, IsRequired = true)]
        private List<ProtectionError> errors;
        [DataMember(Name = "ServiceHealth", Order = 3, IsRequired = true)]
        private ServiceHealthSnapshot serviceHealth;

        /// <summary>
        /// Records both evidence values as Unknown.
        /// </summary>
        internal DevicePolicyStatus(ProtectionMode mode,
            long configurationVersion,
            ServiceHealthSnapshot serviceHealth,
            IList<DeviceRuleResult> devices,
            IList<AllowedDeviceRecord> allowedDevices,
            IList<ProtectionError> errors,
            bool recoveryRequired)
            : this(mode, configurationVersion, serviceHealth, devices, allowedDevices, errors, recoveryRequired,
                VerificationEvidence.Unknown, VerificationEvidence.Unknown)
        {
        }

        internal DevicePolicyStatus(ProtectionMode mode,
            long configurationVersion,
            ServiceHealthSnapshot serviceHealth,
            IList<DeviceRuleResult> devices,
            IList<AllowedDeviceRecord> allowedDevices,
            IList<ProtectionError> errors,
            bool recoveryRequired,
            VerificationEvidence officialPolicyEvidence,
            VerificationEvidence compatibilityPolicyEvidence)
        {
            if (!Enum.IsDefined(typeof(ProtectionMode), mode)) throw new ArgumentOutOfRangeException("mode");
            if (configurationVersion < 0) throw new ArgumentOutOfRangeException("configurationVersion");
            // Flag and mode must agree both ways: mode RecoveryRequired with the flag false
            // throws, and so does any other mode with the flag true.
            if (recoveryRequired != (mode == ProtectionMode.RecoveryRequired)) throw new ArgumentException("Recovery mode and recovery flag must agree.", "recoveryRequired");
            if (serviceHealth == null) throw new ArgumentNullException("serviceHealth");
            if (devices == null) throw new ArgumentNullException("devices");
            if (allowedDevices == null) throw new ArgumentNullException("allowedDevices");
            if (errors == null) throw new ArgumentNullException("errors");
            if (!Enum.IsDefined(typeof(VerificationEvidence), officialPolicyEvidence))
                throw new ArgumentOutOfRangeException("officialPolicyEvidence");
            if (!Enum.IsDefined(typeof(VerificationEvidence), compatibilityPolicyEvidence))
                throw new ArgumentOutOfRangeException("compatibilityPolicyEvidence");
            Mode = mode;
            ConfigurationVersion = configurationVersion;
            // Stored values are copies, so later changes to the caller's health object or lists do
            // not reach this instance; a null item in devices or allowedDevices throws inside
            // these copy helpers.
            this.serviceHealth = CopyHealth(serviceHealth);
            this.devices = CopyDeviceResults(devices);
            this.allowedDevices = CopyAllowedDevices(allowedDevices);
            // Each record has already passed the validator on its own inside CopyAllowedDevices;
            // here the sanitized list is checked as a whole, with configurationVersion, inside a
            // throwaway configuration whose mode is Off.
            string allowlistError = DevicePolicyConfigurationValidator.GetError(new DevicePolicyConfiguration
            {
                SchemaVersion = 1,
                Version = configurationVersion,
                Mode = ProtectionMode.Off,
                AllowedDevices = new List<AllowedDeviceRecord>(this.allowedDevices)
            });
            if (allowlistError != null) throw new ArgumentException(allowlistError, "allowedDevices");
            // A new list is built, but the ProtectionError objects in it are the caller's own
            // instances.
            List<ProtectionError> safeErrors = new List<ProtectionError>();
            foreach (ProtectionError error in errors)
            {
                if (error == null) throw new ArgumentException("Errors cannot contain null.", "errors");
                safeErrors.Add(error);
            }
            this.errors = safeErrors;
            RecoveryRequired = recoveryRequired;
            OfficialPolicyEvidence = officialPolicyEvidence;
            CompatibilityPolicyEvidence = compatibilityPolicyEvidence;
        }

        [DataMember(Order = 1, IsRequired = true)]
        internal ProtectionMode Mode { get; private set; }
        [DataMember(Order = 2, IsRequired = true)]
        internal long ConfigurationVersion { get; private set; }
        /// <summary>
        /// ServiceHealth and AllowedDevices return copies of their items, while Devices and Errors
        /// return new read-only lists over the same item objects.
        /// </summary>
        internal ServiceHealthSnapshot ServiceHealth { get { return CopyHealth(serviceHealth); } }
        internal IList<DeviceRuleResult> Devices { get { return new List<DeviceRuleResult>(devices).AsReadOnly(); } }
        internal IList<AllowedDeviceRecord> AllowedDevices { get { return CopyAllowedDevices(allowedDevices).AsReadOnly(); } }
        internal IList<ProtectionError> Errors { get { return new List<ProtectionError>(errors).AsReadOnly(); } }
        [DataMember(Order = 7, IsRequired = true)]
        internal bool RecoveryRequired { get; private set; }
        [DataMember(Order = 8, IsRequired = true)]
        internal VerificationEvidence OfficialPolicyEvidence { get; private set; }
        [DataMember(Order = 9, IsRequired = true)]
        internal VerificationEvidence CompatibilityPolicyEvidence { get; private set; }

        /// <summary>
        /// Data contract deserialization fills fields without calling a constructor, so this hook
        /// reapplies the constructor's rules.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Size limits are checked first, so a payload with, for example, 300 devices is
            // refused before any per-item copying or validation.
            if (devices == null || allowedDevices == null || errors == null ||
                devices.Count > MaximumWireDevices || allowedDevices.Count > MaximumWireAllowedDevices || errors.Count > MaximumWireErrors) throw new SerializationException("Service status collections are invalid.");
            // Any failure inside, including ArgumentException from the constructor, surfaces as
            // SerializationException with the original exception kept as the inner one.
            try
            {
                // Passing the deserialized values through the full constructor validates them and
                // yields sanitized copies, which are then written back onto this instance.
                DevicePolicyStatus copy = new DevicePolicyStatus(Mode, ConfigurationVersion, serviceHealth,
                    devices, allowedDevices, errors, RecoveryRequired,
                    OfficialPolicyEvidence, CompatibilityPolicyEvidence);
                Mode = copy.Mode; ConfigurationVersion = copy.ConfigurationVersion; serviceHealth = copy.ServiceHealth;
                devices = new List<DeviceRuleResult>(copy.Devices); allowedDevices = new List<AllowedDeviceRecord>(copy.AllowedDevices);
                errors = new List<ProtectionError>(copy.Errors); RecoveryRequired = copy.RecoveryRequired;
                OfficialPolicyEvidence = copy.OfficialPolicyEvidence;
                CompatibilityPolicyEvidence = copy.CompatibilityPolicyEvidence;
            }
            catch (Exception exception) { throw new SerializationException("Service status response is invalid.", exception); }
        }

        /// <summary>
        /// Returns the first problem found as a message, or null when the shape is acceptable;
        /// unlike the constructor it never throws and does not sanitize or re-validate allowlist
        /// records.
        /// </summary>
        internal string GetWireValidationError()
        {
            if (!Enum.IsDefined(typeof(ProtectionMode), Mode)
                || !Enum.IsDefined(typeof(VerificationEvidence), OfficialPolicyEvidence)
                || !Enum.IsDefined(typeof(VerificationEvidence), CompatibilityPolicyEvidence)
                || ConfigurationVersion < 0
                || RecoveryRequired != (Mode == ProtectionMode.RecoveryRequired)
                || devices == null || allowedDevices == null || errors == null
                || devices.Count > MaximumWireDevices || allowedDevices.Count > MaximumWireAllowedDevices || errors.Count > MaximumWireErrors) return "Service status shape is invalid.";
            string healthError = ServiceHealthSnapshotValidator.GetError(serviceHealth);
            if (healthError != null) return healthError;
            foreach (DeviceRuleResult result in devices) { if (result == null) return "Service status device is invalid."; }
            foreach (AllowedDeviceRecord allowed in allowedDevices) { if (allowed == null) return "Service status allowlist is invalid."; }
            foreach (ProtectionError error in errors) { if (error == null) return "Service status error is invalid."; }
            return null;
        }

        /// <summary>
        /// Copies the health flags one by one and passes Version through SafeVersion; source must
        /// not be null, which the constructor checks before calling this.
        /// </summary>
        private static ServiceHealthSnapshot CopyHealth(ServiceHealthSnapshot source)
        {
            return new ServiceHealthSnapshot
            {
                Installed = source.Installed,
                Running = source.Running,
                AutomaticStart = source.AutomaticStart,
                Version = SafeVersion(source.Version),
                VersionCompatible = source.VersionCompatible,
                Communicating = source.Communicating
            };
        }

        /// <summary>
        /// Keeps the version only when it is non-blank, at most 128 characters long, free of
        /// leading or trailing whitespace and free of control characters; otherwise it returns
        /// empty, so " 1.2" becomes empty rather than being trimmed.
        /// </summary>
        private static string SafeVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 128
                || !string.Equals(value, value.Trim(), StringComparison.Ordinal)) return string.Empty;
            foreach (char character in value) if (char.IsControl(character)) return string.Empty;
            return value;
        }

        /// <summary>
        /// Rebuilds each result through the DeviceRuleResult constructor with a copied display
        /// snapshot; every other field is passed through unchanged.
        /// </summary>
        private static List<DeviceRuleResult> CopyDeviceResults(IList<DeviceRuleResult> source)
        {
            List<DeviceRuleResult> copy = new List<DeviceRuleResult>();
            foreach (DeviceRuleResult result in source)
            {
                if (result == null) throw new ArgumentException("Device results cannot contain null.", "devices");
                copy.Add(new DeviceRuleResult(
                    result.DeviceKey,
                    DeviceDisplaySnapshot.CopyOf(result.Device),
                    result.DesiredWritable,
                    result.ActualReadOnly,
                    result.Verified,
                    result.State,
                    result.Source,
                    result.CheckedUtc,
                    result.Error));
            }
            return copy;
        }

        /// <summary>
        /// Each record is sanitized by CopyAllowed and then validated alone, so a bad record throws
        /// with the validator's own message before the caller checks the full list.
        /// </summary>
        private static List<AllowedDeviceRecord> CopyAllowedDevices(IList<AllowedDeviceRecord> source)
        {
            List<AllowedDeviceRecord> copy = new List<AllowedDeviceRecord>();
            foreach (AllowedDeviceRecord record in source)
            {
                if (record == null) throw new ArgumentException("Allowlist cannot contain null.", "allowedDevices");
                AllowedDeviceRecord safe = CopyAllowed(record);
                string error = DevicePolicyConfigurationValidator.GetError(new DevicePolicyConfiguration
                {
                    SchemaVersion = 1,
                    Version = 0,
                    Mode = ProtectionMode.Off,
                    AllowedDevices = new List<AllowedDeviceRecord> { safe }
                });
                if (error != null) throw new ArgumentException(error, "allowedDevices");
                copy.Add(safe);
            }
            return copy;
        }

        /// <summary>
        /// DeviceKey, Size and AddedUtc are copied as they are, while Model and SerialSuffix are
        /// sanitized, so the copy can differ from its source.
        /// </summary>
        internal static AllowedDeviceRecord CopyAllowed(AllowedDeviceRecord source)
        {
            return new AllowedDeviceRecord
            {
                DeviceKey = source.DeviceKey,
                Model = SafeModel(source.Model),
                SerialSuffix = SafeSuffix(source.SerialSuffix),
                Size = source.Size,
                AddedUtc = source.AddedUtc
            };
        }

        /// <summary>
        /// Returns empty for null, empty or ill-formed UTF-16 input; otherwise trims, normalizes to
        /// form C, drops control characters, trims again and caps the length at 256 UTF-16 units.
        /// </summary>
        private static string SafeModel(string value)
        {
            if (string.IsNullOrEmpty(value) || !IsWellFormedUtf16(value)) return string.Empty;
            string normalized;
            // Normalize can throw ArgumentException for input it cannot normalize, and that case
            // yields empty.
            try
            {
                StringBuilder builder = new StringBuilder();
                normalized = value.Trim().Normalize(System.Text.NormalizationForm.FormC);
                for (int index = 0; index < normalized.Length; index++)
                {
                    char character = normalized[index];
                    if (!char.IsControl(character)) builder.Append(character);
                }
                normalized = builder.ToString().Trim();
                if (normalized.Length > 256)
                {
                    int length = 256;
                    // If the cut would split a surrogate pair, for example a high surrogate at
                    // index 255 with its low half at 256, the length drops to 255 so no half pair
                    // remains.
                    if (char.IsHighSurrogate(normalized[length - 1]) && char.IsLowSurrogate(normalized[length])) length--;
                    normalized = normalized.Substring(0, length);
                }
            }
            catch (ArgumentException) { return string.Empty; }
            return normalized;
        }

        /// <summary>
        /// Keeps the last four UTF-16 units of the sanitized value; values of four units or fewer
        /// are returned whole.
        /// </summary>
        private static string SafeSuffix(string value)
        {
            string safe = SafeModel(value);
            if (safe.Length <= 4) return safe;
            int start = safe.Length - 4;
            // If the four-unit window starts on the low half of a pair, start moves past it and
            // the result has three units: a six-unit value with a pair at indexes 1 and 2 gives
            // start 3.
            if (char.IsLowSurrogate(safe[start]) && start > 0 && char.IsHighSurrogate(safe[start - 1])) start++;
            return safe.Substring(start);
        }

        /// <summary>
        /// Accepts a string only when every high surrogate is directly followed by a low surrogate
        /// and no low surrogate stands alone; index skips over each pair, and a string ending in a
        /// high surrogate fails.
        /// </summary>
        private static bool IsWellFormedUtf16(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                if (char.IsHighSurrogate(value[index]))
                {
                    if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1])) return false;
                    index++;
                }
                else if (char.IsLowSurrogate(value[index])) return false;
            }
            return true;
        }
    }
}
