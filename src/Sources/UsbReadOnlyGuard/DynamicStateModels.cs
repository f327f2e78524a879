/*
 * Models for runtime device and service state, and for service commands and their responses.
 * DataContractSerializer fills members without running constructors. So the deserialized types
 * re-check themselves in OnDeserialized callbacks and raise SerializationException for bad
 * payloads. DeviceDisplaySnapshot sends every entry point through the same text and drive-letter
 * normalization: inventory, copying and deserialization. DeviceRuleResult replays its constructor
 * checks on deserialization. ServiceCommandRequest records which optional members were actually
 * set, and ServiceCommandValidator uses those flags to decide what each command must or must not
 * carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
namespace UsbReadOnlyGuard {
    /// <summary>
    /// Display details for one device: a model of at most 256 UTF-16 units, at most the last four
    /// units of the serial, sorted unique drive letters of the form A: to Z:, and a size. Code
    /// creates instances only through the private constructor, and every caller of that constructor
    /// normalizes its values first.
    /// </summary>
    [DataContract]
    internal sealed class DeviceDisplaySnapshot {
        [DataMember(Order=1, IsRequired=true)] internal string Model { get; private set; }
        [DataMember(Order=2, IsRequired=true)] internal string SerialSuffix { get; private set; }
        /// <summary>
        /// The backing list is serialized under the name DriveLetters. The property below returns a
        /// fresh copy on each read, so callers cannot change the stored list.
        /// </summary>
        [DataMember(Name="DriveLetters", Order=3, IsRequired=true)] private List<string> driveLetters;
        internal IList<string> DriveLetters { get { return new List<string>(driveLetters); } }
        [DataMember(Order=4, IsRequired=true)] internal long Size { get; private set; }
        /// <summary>
        /// Expects values that are already normalized. It copies the letter list and turns null
        /// into an empty list.
        /// </summary>
        private DeviceDisplaySnapshot(string model, string serialSuffix, IList<string> normalizedDriveLetters, long size) {
            Model=model; SerialSuffix=serialSuffix;
            driveLetters = new List<string>(normalizedDriveLetters ?? new List<string>());
            Size=size;
        }
        /// <summary>
        /// Throws unless the disk record exists and its IsUsb, IdentityReliable and
        /// SystemAssociationKnown flags are all true. Invalid drive letters are dropped, duplicates
        /// are removed and the rest are sorted ordinally. For example, {"e:", "C:\", "E:", "x"}
        /// becomes ["C:", "E:"]. Size is passed through unchanged.
        /// </summary>
        internal static DeviceDisplaySnapshot FromVerifiedInventory(UsbDisk disk) {
            if (disk == null || !disk.IsUsb || !disk.IdentityReliable || !disk.SystemAssociationKnown) throw new InvalidOperationException("A verified USB inventory record is required.");
            var letters = new HashSet<string>(StringComparer.Ordinal);
            foreach(string letter in disk.DriveLetters ?? new List<string>()) { string normalized=NormalizeDriveLetter(letter); if (normalized != null) letters.Add(normalized); }
            var sorted = new List<string>(letters); sorted.Sort(StringComparer.Ordinal);
            return new DeviceDisplaySnapshot(NormalizeSafeText(disk.Model,256), BuildSerialSuffix(disk.SerialNumber), sorted, disk.Size);
        }
        /// <summary>
        /// Builds the copy by running normalization again on every field rather than copying them
        /// raw; null maps to null. A suffix that is already four units or shorter passes through
        /// BuildSerialSuffix unchanged.
        /// </summary>
        internal static DeviceDisplaySnapshot CopyOf(DeviceDisplaySnapshot source) {
            if (source == null) return null;
            return new DeviceDisplaySnapshot(NormalizeSafeText(source.Model,256), BuildSerialSuffix(source.SerialSuffix), NormalizeDriveLetters(source.DriveLetters), source.Size);
        }
        /// <summary>
        /// Fails outright on a missing letter list or one with more than 26 entries. Otherwise it
        /// replaces each field with its normalized form by way of a temporary instance. A null
        /// Model or SerialSuffix becomes empty rather than failing.
        /// </summary>
        [OnDeserialized] private void OnDeserialized(StreamingContext context) {
            if (driveLetters == null || driveLetters.Count > 26) throw new SerializationException("Device display drive letters are invalid.");
            var copy=new DeviceDisplaySnapshot(NormalizeSafeText(Model,256), BuildSerialSuffix(SerialSuffix), NormalizeDriveLetters(driveLetters), Size);
            Model=copy.Model; SerialSuffix=copy.SerialSuffix; driveLetters=new List<string>(copy.driveLetters); Size=copy.Size;
        }
        /// <summary>
        /// Only input that reduces to a letter and a colon within two characters survives. " c:\ "
        /// trims to "c:\", is cut to "c:" and becomes "C:". Inputs such as "1:" or "C" return null.
        /// </summary>
        private static string NormalizeDriveLetter(string value) {
            string trimmed=NormalizeSafeText(value,2).ToUpperInvariant();
            if (trimmed.Length == 2 && trimmed[0] >= 'A' && trimmed[0] <= 'Z' && trimmed[1] == ':') return trimmed;
            return null;
        }
        private static IList<string> NormalizeDriveLetters(IList<string> values) {
            var letters = new HashSet<string>(StringComparer.Ordinal);
            foreach(string value in values ?? new List<string>()) { string normalized=NormalizeDriveLetter(value); if (normalized != null) letters.Add(normalized); }
            var result = new List<string>(letters); result.Sort(StringComparer.Ordinal);
            return result;
        }
        /// <summary>
        /// Keeps the last four UTF-16 units of the normalized text. If the start would land on the
        /// low half of a surrogate pair, it moves one unit right. For a six-unit value whose units
        /// at index 1 and 2 form a pair, start 2 becomes 3 and three units are returned. Values of
        /// four units or fewer are returned whole.
        /// </summary>
        private static string BuildSerialSuffix(string value) {
            string trimmed = NormalizeSafeText(value, int.MaxValue);
            if (trimmed.Length <= 4) return trimmed;
            int start = trimmed.Length - 4;
            if (char.IsLowSurrogate(trimmed[start]) && char.IsHighSurrogate(trimmed[start-1])) start++;
            return trimmed.Substring(start);
        }
        /// <summary>
        /// Returns empty for null, empty or malformed UTF-16 text. Otherwise it trims, normalizes
        /// to form C and drops control characters. It then trims and normalizes again, because
        /// removing controls can expose edge whitespace or change how characters compose. Finally
        /// it caps the length. "  Disk\tX \n" becomes "DiskX".
        /// </summary>
        private static string NormalizeSafeText(string value, int maximumLength) {
            if (string.IsNullOrEmpty(value) || !IsWellFormedUtf16(value)) return string.Empty;
            try {
                string normalized = value.Trim().Normalize(NormalizationForm.FormC);
                StringBuilder builder = new StringBuilder();
                foreach (char character in normalized) if (!char.IsControl(character)) builder.Append(character);
                return LimitWithoutSurrogate(builder.ToString().Trim().Normalize(NormalizationForm.FormC), maximumLength);
            } catch (ArgumentException) { return string.Empty; }
        }
        /// <summary>
        /// When the cut would split a high surrogate from its low partner, it keeps one unit less.
        /// With a limit of 256, a pair at index 255 and 256 yields 255 units. The caller must pass
        /// a limit of at least 1 whenever the value is longer than the limit.
        /// </summary>
        private static string LimitWithoutSurrogate(string value,int maximumLength) {
            if (value.Length <= maximumLength) return value;
            int length=maximumLength;
            if (char.IsHighSurrogate(value[length-1]) && char.IsLowSurrogate(value[length])) length--;
            return value.Substring(0,length);
        }
        private static bool IsWellFormedUtf16(string value) {
            for(int i=0;i<value.Length;i++) {
                char c=value[i];
                if (char.IsHighSurrogate(c)) {
                    if (i+1>=value.Length || !char.IsLowSurrogate(value[i+1])) return false;
                    i++;
                } else if (char.IsLowSurrogate(c)) return false;
            }
            return true;
        }
    }

    [DataContract]
    internal sealed class DeviceRuleResult {
        /// <summary>
        /// Rejects undefined enum values, a check time that is not a positive UTC value, and a key
        /// that is present but not 64 lowercase hex; a null or empty key is allowed. A display
        /// snapshot is required except in the IdentityUnavailable, Offline and Error states. The
        /// device is stored as a normalized copy. Error is stored without checks.
        /// </summary>
        internal DeviceRuleResult(string deviceKey, DeviceDisplaySnapshot device, bool desiredWritable, bool actualReadOnly, bool verified, DeviceRuleState state, DeviceRuleSource source, DateTime checkedUtc, ProtectionError error) {
            if (!Enum.IsDefined(typeof(DeviceRuleState), state)) throw new InvalidOperationException("The device rule state is invalid.");
            if (!Enum.IsDefined(typeof(DeviceRuleSource), source)) throw new InvalidOperationException("The device rule source is invalid.");
            if (checkedUtc.Ticks <= 0 || checkedUtc.Kind != DateTimeKind.Utc) throw new InvalidOperationException("The device rule check time must be UTC.");
            if (!string.IsNullOrEmpty(deviceKey) && !DevicePolicyConfigurationValidator.IsLowerHexKey(deviceKey)) throw new InvalidOperationException("The device rule key is invalid.");
            if (device == null && state != DeviceRuleState.IdentityUnavailable && state != DeviceRuleState.Offline && state != DeviceRuleState.Error) throw new InvalidOperationException("A device display snapshot is required.");
            DeviceKey=deviceKey; Device=DeviceDisplaySnapshot.CopyOf(device); DesiredWritable=desiredWritable; ActualReadOnly=actualReadOnly; Verified=verified; State=state; Source=source; CheckedUtc=checkedUtc; Error=error;
        }
        [DataMember(Order=1, IsRequired=true)] internal string DeviceKey { get; private set; }
        [DataMember(Order=2, IsRequired=true)] internal DeviceDisplaySnapshot Device { get; private set; }
        [DataMember(Order=3, IsRequired=true)] internal bool DesiredWritable { get; private set; }
        [DataMember(Order=4, IsRequired=true)] internal bool ActualReadOnly { get; private set; }
        [DataMember(Order=5, IsRequired=true)] internal bool Verified { get; private set; }
        [DataMember(Order=6, IsRequired=true)] internal DeviceRuleState State { get; private set; }
        [DataMember(Order=7, IsRequired=true)] internal DeviceRuleSource Source { get; private set; }
        [DataMember(Order=8, IsRequired=true)] internal DateTime CheckedUtc { get; private set; }
        [DataMember(Order=9, IsRequired=true)] internal ProtectionError Error { get; private set; }
        /// <summary>
        /// Replays the constructor checks by building a temporary instance from the deserialized
        /// values, and wraps any failure in a SerializationException that keeps the cause. Only
        /// DeviceKey and Device are copied back, with Device now a normalized copy. The constructor
        /// would store the other members unchanged anyway.
        /// </summary>
        [OnDeserialized] private void OnDeserialized(StreamingContext context) {
            try {
                DeviceRuleResult copy=new DeviceRuleResult(DeviceKey, DeviceDisplaySnapshot.CopyOf(Device), DesiredWritable, ActualReadOnly, Verified, State, Source, CheckedUtc, Error);
                DeviceKey=copy.DeviceKey; Device=copy.Device;
            } catch (Exception exception) { throw new SerializationException("Device rule response is invalid.", exception); }
        }
    }

    internal sealed class ReconciliationResult {
        /// <summary>
        /// Stores read-only views over copies of the given lists, so later changes to the caller's
        /// lists do not show here. A null input becomes an empty list.
        /// </summary>
        internal ReconciliationResult(IList<DeviceRuleResult> devices, IList<ProtectionError> errors) {
            Devices=new List<DeviceRuleResult>(devices ?? new List<DeviceRuleResult>()).AsReadOnly();
            Errors=new List<ProtectionError>(errors ?? new List<ProtectionError>()).AsReadOnly();
        }
        internal IList<DeviceRuleResult> Devices { get; private set; }
        internal IList<ProtectionError> Errors { get; private set; }
    }

    [DataContract]
    internal sealed class ServiceHealthSnapshot {
        [DataMember(Order=1, IsRequired=true)] internal bool Installed { get; set; }
        [DataMember(Order=2, IsRequired=true)] internal bool Running { get; set; }
        [DataMember(Order=3, IsRequired=true)] internal bool AutomaticStart { get; set; }
        [DataMember(Order=4, IsRequired=true)] internal string Version { get; set; }
        [DataMember(Order=5, IsRequired=true)] internal bool VersionCompatible { get; set; }
        [DataMember(Order=6, IsRequired=true)] internal bool Communicating { get; set; }
        /// <summary>
        /// A deserialized instance that fails ServiceHealthSnapshotValidator is rejected. An
        /// instance built in process is not checked here.
        /// </summary>
        [OnDeserialized] private void OnDeserialized(StreamingContext context) {
            if (ServiceHealthSnapshotValidator.GetError(this) != null) throw new SerializationException("Service health version is invalid.");
        }
    }
    internal static class ServiceHealthSnapshotValidator {
        /// <summary>
        /// The version must be non-null, at most 128 units, and free of surrounding whitespace and
        /// control characters. A service that is not installed must report every flag false and an
        /// empty version. An installed one needs a version that System.Version parses and prints
        /// back identically, so 1.2.3 passes while 1.02 (printed as 1.2) or 1 (too few parts)
        /// fails. It also cannot report communicating unless it is running.
        /// </summary>
        internal static string GetError(ServiceHealthSnapshot health) {
            if (health == null || health.Version == null || health.Version.Length > 128 || !string.Equals(health.Version, health.Version.Trim(), StringComparison.Ordinal)) return "Service health version is invalid.";
            foreach (char character in health.Version) if (char.IsControl(character)) return "Service health version is invalid.";
            if (!health.Installed) return !health.Running && !health.AutomaticStart && !health.VersionCompatible && !health.Communicating && health.Version.Length == 0 ? null : "Absent service health is inconsistent.";
            Version installed;
            return Version.TryParse(health.Version, out installed) && string.Equals(installed.ToString(), health.Version, StringComparison.Ordinal) && (health.Running || !health.Communicating) ? null : "Installed service health is inconsistent.";
        }
    }

    [DataContract]
    internal sealed class ServiceCommandRequest {
        /// <summary>
        /// Each optional member pairs a backing field with a Has flag that its setter raises. This
        /// lets validation tell an omitted member apart from one set to its default value.
        /// </summary>
        private ProtectionMode targetMode;
        private string deviceKey;
        private long expectedConfigurationVersion;
        [DataMember(Order=1,IsRequired=true)] internal int ProtocolVersion { get; set; }
        [DataMember(Order=2,IsRequired=true)] internal string ProductVersion { get; set; }
        [DataMember(Order=3,IsRequired=true)] internal string RequestId { get; set; }
        [DataMember(Order=4,IsRequired=true)] internal ServiceCommandKind Command { get; set; }
        [DataMember(Order=5,EmitDefaultValue=false)] internal ProtectionMode TargetMode {
            get { return targetMode; }
            set { targetMode=value; HasTargetMode=true; }
        }
        [DataMember(Order=6,EmitDefaultValue=false)] internal string DeviceKey {
            get { return deviceKey; }
            set { deviceKey=value; HasDeviceKey=true; }
        }
        internal long ExpectedConfigurationVersion {
            get { return expectedConfigurationVersion; }
            set { expectedConfigurationVersion=value; HasExpectedConfigurationVersion=true; }
        }
        /// <summary>
        /// ExpectedConfigurationVersion reaches the wire only through this nullable surrogate,
        /// written only while its Has flag is set. On reading, a missing or null element leaves the
        /// flag down, and any value raises it, including 0.
        /// </summary>
        [DataMember(Name="ExpectedConfigurationVersion",Order=7,EmitDefaultValue=false)] private long? SerializedExpectedConfigurationVersion {
            get { return HasExpectedConfigurationVersion ? (long?)expectedConfigurationVersion : null; }
            set { if (value.HasValue) ExpectedConfigurationVersion=value.Value; }
        }
        internal bool HasTargetMode { get; private set; }
        internal bool HasDeviceKey { get; private set; }
        internal bool HasExpectedConfigurationVersion { get; private set; }
        /// <summary>
        /// Runs before any member is read and clears every flag and field, so the flags end up
        /// reflecting only the members present in the payload.
        /// </summary>
        [OnDeserializing] private void OnDeserializing(StreamingContext context) {
            HasTargetMode=false; HasDeviceKey=false; HasExpectedConfigurationVersion=false;
            targetMode=ProtectionMode.Off; deviceKey=null; expectedConfigurationVersion=0;
        }
    }

    [DataContract]
    internal sealed class ServiceCommandResponse {
        [DataMember(Order=1,IsRequired=true)] internal int ProtocolVersion { get; set; }
        [DataMember(Order=2,IsRequired=true)] internal string RequestId { get; set; }
        [DataMember(Order=3,IsRequired=true)] internal bool Success { get; set; }
        [DataMember(Order=4)] internal DevicePolicyStatus Status { get; set; }
        [DataMember(Order=5)] internal ProtectionError Error { get; set; }
        /// <summary>
        /// Rejects any protocol version other than 1 and any request identifier that is not
        /// canonical. It accepts only two pairings: success with a status and no error, or failure
        /// with an error and no status.
        /// </summary>
        [OnDeserialized] private void OnDeserialized(StreamingContext context) {
            if (ProtocolVersion != 1||!ServiceCommandValidator.IsCanonicalRequestId(RequestId)||(Success&&(Status == null || Error != null))||(!Success&&(Status != null || Error == null))) throw new SerializationException("Service command response is invalid.");
        }
    }

    internal static class ServiceCommandValidator {
        internal const int MaximumProductVersionLength = 128;
        /// <summary>
        /// Checks the shared fields first, then works out which optional members the command
        /// allows. For example, RemoveAllowedDevice with a valid key and expected version 5 passes.
        /// The same request also carrying a target mode fails.
        /// </summary>
        internal static string GetError(ServiceCommandRequest request) {
            if (request == null) return "Service command request is required.";
            if (request.ProtocolVersion != 1) return "Service protocol version is invalid.";
            if (!IsSafeText(request.ProductVersion, MaximumProductVersionLength, false)) return "Service product version is invalid.";
            if (!IsCanonicalRequestId(request.RequestId)) return "Service request identifier is invalid.";
            if (!Enum.IsDefined(typeof(ServiceCommandKind), request.Command)) return "Service command is invalid.";
            bool target=request.Command == ServiceCommandKind.SwitchMode;
            bool device=request.Command == ServiceCommandKind.AddAllowedDevice || request.Command == ServiceCommandKind.RemoveAllowedDevice;
            bool approval=request.Command == ServiceCommandKind.CompleteDeviceApproval;
            bool pause=request.Command==ServiceCommandKind.BeginPause||request.Command==ServiceCommandKind.EndPause;
            bool intent=request.Command == ServiceCommandKind.ReloadIntent;
            // Every command except None and GetStatus counts as a mutation. Among those,
            // BeginPause, EndPause and ReloadIntent must omit the expected configuration version
            // and every other mutation must carry one, so SwitchMode without it fails.
            bool mutation=request.Command!=ServiceCommandKind.None&&request.Command!=ServiceCommandKind.GetStatus;
            if (request.HasExpectedConfigurationVersion&&request.ExpectedConfigurationVersion<0) return "Expected configuration version is invalid.";
            if ((pause||intent)&&request.HasExpectedConfigurationVersion) return "Expected configuration version is not valid for this command.";
            if (mutation&&!pause&&!intent&&!request.HasExpectedConfigurationVersion) return "Expected configuration version is required.";
            // Only SwitchMode takes a target mode, and the mode must be Off, AllReadOnly or
            // DeviceManaged. Any other command that sets one is rejected.
            if (target) { if (!request.HasTargetMode || (request.TargetMode != ProtectionMode.Off && request.TargetMode != ProtectionMode.AllReadOnly && request.TargetMode != ProtectionMode.DeviceManaged)) return "Target protection mode is invalid."; }
            else if (request.HasTargetMode) return "Target protection mode is not valid for this command.";
            // Adding or removing an allowed device, both pause commands and CompleteDeviceApproval
            // need a 64-character lowercase hex device key. Every other command must leave the key
            // unset.
            if (device || pause || approval) { if (!request.HasDeviceKey || !DevicePolicyConfigurationValidator.IsLowerHexKey(request.DeviceKey)) return "Device authorization key is invalid."; }
            else if (request.HasDeviceKey) return "Device authorization key is not valid for this command.";
            return null;
        }
        /// <summary>
        /// Accepts exactly 36 characters in the hyphenated D form, other than the empty GUID.
        /// Braces, a missing hyphen or surrounding whitespace make the check fail.
        /// </summary>
        internal static bool IsCanonicalRequestId(string value) {
            Guid parsed;
            return value != null && value.Length == 36 && string.Equals(value, value.Trim(), StringComparison.Ordinal) && Guid.TryParseExact(value, "D", out parsed) && parsed != Guid.Empty;
        }
        /// <summary>
        /// Rejects null, text over the length limit, empty text unless allowed, surrounding
        /// whitespace, control characters and unpaired surrogates. A surrogate pair counts as two
        /// units toward the limit.
        /// </summary>
        internal static bool IsSafeText(string value, int maximumLength, bool allowEmpty) {
            if (value == null || value.Length > maximumLength || (!allowEmpty && value.Length == 0) || !string.Equals(value, value.Trim(), StringComparison.Ordinal)) return false;
            for(int index=0;index<value.Length;index++) {
                char character=value[index];
                if (char.IsControl(character)) return false;
                if (char.IsHighSurrogate(character)) {
                    if (index+1>=value.Length || !char.IsLowSurrogate(value[index+1])) return false;
                    index++;
                } else if (char.IsLowSurrogate(character)) return false;
            }
            return true;
        }
    }
}
