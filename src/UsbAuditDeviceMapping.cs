/*
 * Builds machine-local records that tie a drive root to its volume, physical disk, device id, bus
 * type and display name. It also groups up to 128 of them into a timestamped snapshot and reports
 * per-device resolutions, either as confirmed USB storage or as an unconfirmed diagnostic. All
 * three types check their values when built, and check them again in the DataContract serializing
 * and deserialized callbacks, so an invalid instance cannot be written or read back. A mapping's
 * serial number is used only inside its constructor: to reject a device id that matches it and to
 * pick a generic display name. It is never assigned to a property.
 * UsbAuditDeviceResolution.Confirmed consumes a validated mapping together with its snapshot time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace UsbReadOnlyGuard
{
    // A small, positively identified machine-local audit device mapping. Mapping files may contain
    // generic device metadata but must never retain USB serial numbers or other sensitive hardware identifiers.
    [DataContract]
    internal sealed class UsbAuditDeviceMapping
    {
        private const int MaximumDisplayNameLength = 256;
        private const int MaximumSerialLength = 256;
        internal const string GenericDisplayName = "USB 存储设备";

        /// <summary>
        /// Every argument is checked before any property is set, so a failed check leaves nothing
        /// partly built. sensitiveSerialNumber may be null; a blank serial counts as absent.
        /// </summary>
        internal UsbAuditDeviceMapping(string driveRoot, string volumeGuid, string physicalDisk, string deviceId, string displayName,
            UsbAuditDeviceBusType busType, string sensitiveSerialNumber)
        {
            string canonicalVolume;
            // TryCanonicalizeDriveRoot overwrites driveRoot with its canonical form, so "e:\" is
            // stored as "E:\". The same check also rejects a device id that equals the serial,
            // directly or as hex with its separators removed.
            if (!TryCanonicalizeDriveRoot(driveRoot, out driveRoot) ||
                !VolumeIdentity.TryCanonicalize(volumeGuid, out canonicalVolume) ||
                !PhysicalDiskPathValidator.IsValid(physicalDisk) || !DevicePolicyConfigurationValidator.IsLowerHexKey(deviceId) ||
                !IsSafeOptionalString(sensitiveSerialNumber, MaximumSerialLength) ||
                IsSensitiveIdentityEquivalent(deviceId, sensitiveSerialNumber) ||
                !Enum.IsDefined(typeof(UsbAuditDeviceBusType), busType))
                throw new ArgumentException("USB audit device mapping is invalid.");
            string safeDisplayName = displayName == null ? null : displayName.Trim();
            if (!IsSafeRequiredString(safeDisplayName, MaximumDisplayNameLength))
                throw new ArgumentException("USB audit device mapping is invalid.");
            // With any non-blank serial the stored name becomes GenericDisplayName. The trimmed
            // caller name is kept only when the serial is null or blank.
            string mappingSafeName = string.IsNullOrWhiteSpace(sensitiveSerialNumber) ? safeDisplayName : GenericDisplayName;
            DriveRoot = driveRoot;
            VolumeGuid = canonicalVolume;
            PhysicalDisk = physicalDisk;
            DeviceId = deviceId;
            DisplayName = mappingSafeName;
            BusType = busType;
        }

        /// <summary>
        /// Setters are private, so values come only from the constructor or from the serializer,
        /// which does not run the constructor.
        /// </summary>
        [DataMember(Order = 1)] public string DriveRoot { get; private set; }
        [DataMember(Order = 2)] public string VolumeGuid { get; private set; }
        [DataMember(Order = 3)] public string PhysicalDisk { get; private set; }
        [DataMember(Order = 4)] public string DeviceId { get; private set; }
        [DataMember(Order = 5)] public string DisplayName { get; private set; }
        [DataMember(Order = 6)] public UsbAuditDeviceBusType BusType { get; private set; }

        /// <summary>
        /// Deserialization skips the constructor's checks, so the same rules are enforced here; on
        /// failure the serializer sees a SerializationException.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context) { ValidateSerializedState(); }

        [OnSerializing]
        private void OnSerializing(StreamingContext context) { ValidateSerializedState(); }

        private void ValidateSerializedState()
        {
            if (!HasValidState()) throw new SerializationException("USB audit device mapping is invalid.");
        }

        /// <summary>
        /// The serial rules cannot be rechecked here because the serial is not stored; only the
        /// persisted fields are validated.
        /// </summary>
        internal bool HasValidState() { return HasValidValues(DriveRoot, VolumeGuid, PhysicalDisk, DeviceId, DisplayName, BusType); }

        /// <summary>
        /// Values must already be canonical, not just canonicalizable. "e:\" fails because its
        /// canonical "E:\" differs ordinally, and a volume id in a non-canonical form fails the
        /// same way.
        /// </summary>
        internal static bool HasValidValues(string driveRoot, string volumeGuid, string physicalDisk, string deviceId, string displayName, UsbAuditDeviceBusType busType)
        {
            string canonicalRoot;
            string canonicalVolume;
            return TryCanonicalizeDriveRoot(driveRoot, out canonicalRoot) && string.Equals(canonicalRoot, driveRoot, StringComparison.Ordinal) &&
                   VolumeIdentity.TryCanonicalize(volumeGuid, out canonicalVolume) && string.Equals(canonicalVolume, volumeGuid, StringComparison.Ordinal) &&
                   PhysicalDiskPathValidator.IsValid(physicalDisk) && DevicePolicyConfigurationValidator.IsLowerHexKey(deviceId) &&
                   IsSafeRequiredString(displayName, MaximumDisplayNameLength) && Enum.IsDefined(typeof(UsbAuditDeviceBusType), busType);
        }

        /// <summary>
        /// Returns true when the trimmed serial equals the device id ignoring case. It also returns
        /// true when the serial, with '-', ':' and ' ' removed, is exactly 64 hex digits equal to
        /// the id. Example: a 64-digit serial written as "AB:CD:..." with colons matches an id of
        /// the same digits in lowercase. Any other character, such as 'G' or '_', returns false at
        /// once.
        /// </summary>
        private static bool IsSensitiveIdentityEquivalent(string deviceId, string sensitiveSerialNumber)
        {
            if (string.IsNullOrWhiteSpace(sensitiveSerialNumber)) return false;
            string trimmed = sensitiveSerialNumber.Trim();
            if (string.Equals(deviceId, trimmed, StringComparison.OrdinalIgnoreCase)) return true;
            // The buffer is sized to the trimmed length because removing separators can only
            // shorten it.
            char[] hex = new char[trimmed.Length];
            int count = 0;
            foreach (char character in trimmed)
            {
                if (character == '-' || character == ':' || character == ' ') continue;
                if (!IsHexCharacter(character)) return false;
                hex[count++] = character;
            }
            return count == 64 && string.Equals(deviceId, new string(hex, 0, count), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsHexCharacter(char character)
        {
            return character >= '0' && character <= '9' || character >= 'a' && character <= 'f' || character >= 'A' && character <= 'F';
        }

        /// <summary>
        /// Accepts only a three-character "X:\" with an ASCII letter and upper-cases the letter.
        /// "c:\" gives "C:\", while "C:", "C:/" and "C:\dir" all fail and leave root null.
        /// </summary>
        internal static bool TryCanonicalizeDriveRoot(string value, out string root)
        {
            root = null;
            if (value == null || value.Length != 3 || value[1] != ':' || value[2] != '\\' || !IsAsciiLetter(value[0])) return false;
            root = char.ToUpperInvariant(value[0]) + ":\\";
            return true;
        }

        private static bool IsAsciiLetter(char value) { return value >= 'A' && value <= 'Z' || value >= 'a' && value <= 'z'; }

        /// <summary>
        /// Required text must be non-blank, within the length limit and well formed.
        /// </summary>
        private static bool IsSafeRequiredString(string value, int maximumLength)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength && IsWellFormedText(value);
        }

        /// <summary>
        /// Optional text accepts null. Empty or whitespace-only text also passes, since it has no
        /// control characters.
        /// </summary>
        private static bool IsSafeOptionalString(string value, int maximumLength)
        {
            return value == null || value.Length <= maximumLength && IsWellFormedText(value);
        }

        /// <summary>
        /// Rejects control characters and any surrogate that is not a high surrogate directly
        /// followed by a low one. A valid pair advances index past the low half, so a lone low
        /// surrogate, or a high surrogate at the end, fails.
        /// </summary>
        internal static bool IsWellFormedText(string value)
        {
            if (value == null) return false;
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (char.IsControl(character) ||
                    (char.IsSurrogate(character) && (!char.IsHighSurrogate(character) || index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))))
                    return false;
                if (char.IsHighSurrogate(character)) index++;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds a capture time, a Trusted flag, and a read-only list of at most MaximumMappings
    /// mappings that are each valid.
    /// </summary>
    [DataContract]
    internal sealed class UsbAuditDeviceMappingSnapshot
    {
        internal const int MaximumMappings = 128;

        /// <summary>
        /// Requires a UTC time with positive ticks and a non-null sequence. The sequence is copied,
        /// so later changes to the caller's collection do not reach Mappings.
        /// </summary>
        internal UsbAuditDeviceMappingSnapshot(DateTime capturedUtc, bool trusted, IEnumerable<UsbAuditDeviceMapping> mappings)
        {
            if (capturedUtc.Kind != DateTimeKind.Utc || capturedUtc.Ticks <= 0 || mappings == null)
                throw new ArgumentException("USB audit mapping snapshot is invalid.");
            List<UsbAuditDeviceMapping> copy = new List<UsbAuditDeviceMapping>();
            foreach (UsbAuditDeviceMapping mapping in mappings)
            {
                // The cap is checked before adding. 128 items are accepted and the 129th throws,
                // which also stops an endless sequence from being read to its end.
                if (copy.Count == MaximumMappings || mapping == null) throw new ArgumentException("USB audit mapping snapshot is invalid.");
                copy.Add(mapping);
            }
            // Each mapping is rechecked here even though its constructor validated it.
            if (copy.Any(mapping => !mapping.HasValidState())) throw new ArgumentException("USB audit mapping snapshot is invalid.");
            CapturedUtc = capturedUtc;
            Trusted = trusted;
            Mappings = new ReadOnlyCollection<UsbAuditDeviceMapping>(copy);
        }

        [DataMember(Order = 1)] public DateTime CapturedUtc { get; private set; }
        [DataMember(Order = 2)] public bool Trusted { get; private set; }
        /// <summary>
        /// Declared as IList so the serializer can fill it; both serialization callbacks replace
        /// whatever list it holds with a fresh read-only copy.
        /// </summary>
        [DataMember(Order = 3)] public IList<UsbAuditDeviceMapping> Mappings { get; private set; }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            List<UsbAuditDeviceMapping> materialized;
            // Validation runs after the serializer has filled the fields, because the constructor
            // is not used on this path.
            if (!TryMaterializeValidMappings(out materialized) || CapturedUtc.Kind != DateTimeKind.Utc || CapturedUtc.Ticks <= 0)
                throw new SerializationException("USB audit mapping snapshot is invalid.");
            Mappings = new ReadOnlyCollection<UsbAuditDeviceMapping>(materialized);
        }

        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            List<UsbAuditDeviceMapping> materialized;
            if (CapturedUtc.Kind != DateTimeKind.Utc || CapturedUtc.Ticks <= 0 || !TryMaterializeValidMappings(out materialized)) throw new SerializationException("USB audit mapping snapshot is invalid.");
            // The validated copy is assigned before writing, so the serializer writes the list
            // that was just checked.
            Mappings = new ReadOnlyCollection<UsbAuditDeviceMapping>(materialized);
        }

        /// <summary>
        /// Exceptions raised while reading Mappings become false, except those that
        /// UsbAuditDeviceResolver.IsFatal reports as fatal, which are rethrown.
        /// </summary>
        internal bool HasValidState()
        {
            try
            {
                return CapturedUtc.Kind == DateTimeKind.Utc && CapturedUtc.Ticks > 0 && TryMaterializeValidMappings(out _);
            }
            catch (Exception exception)
            {
                if (UsbAuditDeviceResolver.IsFatal(exception)) throw;
                return false;
            }
        }

        /// <summary>
        /// Reads Count once and rejects a count above 128 or below zero. It then enumerates under
        /// the same cap, requiring every item to be non-null and valid. Finally both the enumerated
        /// total and a second Count read must equal the first read. Example: if Count reports 2 but
        /// enumeration yields 3 items, the result is false.
        /// </summary>
        private bool TryMaterializeValidMappings(out List<UsbAuditDeviceMapping> copy)
        {
            copy = null;
            try
            {
                IList<UsbAuditDeviceMapping> source = Mappings;
                if (source == null) return false;
                int declaredCount = source.Count;
                if (declaredCount < 0 || declaredCount > MaximumMappings) return false;
                List<UsbAuditDeviceMapping> materialized = new List<UsbAuditDeviceMapping>(declaredCount);
                foreach (UsbAuditDeviceMapping mapping in source)
                {
                    if (materialized.Count == MaximumMappings || mapping == null || !mapping.HasValidState()) return false;
                    materialized.Add(mapping);
                }
                if (materialized.Count != declaredCount || source.Count != declaredCount) return false;
                copy = materialized;
                return true;
            }
            catch (Exception exception)
            {
                if (UsbAuditDeviceResolver.IsFatal(exception)) throw;
                return false;
            }
        }
    }

    /// <summary>
    /// Has two shapes. A confirmed resolution carries the device identity and empty diagnostics. An
    /// unconfirmed one carries only a diagnostic code and detail, with the identity strings empty
    /// and a zero timestamp.
    /// </summary>
    [DataContract]
    internal sealed class UsbAuditDeviceResolution
    {
        private const int MaximumDisplayNameLength = 256;
        private const int MaximumDiagnosticCodeLength = 128;
        private const int MaximumDiagnosticDetailLength = 1024;

        /// <summary>
        /// Defaults are empty strings and a zero-tick time of kind Utc, so the unconfirmed shape
        /// passes the non-null and Utc checks in HasValidState.
        /// </summary>
        private UsbAuditDeviceResolution()
        {
            DeviceId = string.Empty;
            PhysicalDisk = string.Empty;
            VolumeGuid = string.Empty;
            DisplayName = string.Empty;
            MappingCapturedUtc = DateTime.SpecifyKind(default(DateTime), DateTimeKind.Utc);
            DiagnosticCode = string.Empty;
            DiagnosticDetail = string.Empty;
        }

        [DataMember(Order = 1)] public bool ConfirmedUsbStorage { get; private set; }
        [DataMember(Order = 2)] public string DeviceId { get; private set; }
        [DataMember(Order = 3)] public string PhysicalDisk { get; private set; }
        [DataMember(Order = 4)] public string VolumeGuid { get; private set; }
        [DataMember(Order = 5)] public string DisplayName { get; private set; }
        [DataMember(Order = 6)] public DateTime MappingCapturedUtc { get; private set; }
        [DataMember(Order = 7)] public string DiagnosticCode { get; private set; }
        [DataMember(Order = 8)] public string DiagnosticDetail { get; private set; }

        /// <summary>
        /// The mapping must be valid and on the USB bus, the time must be UTC with positive ticks,
        /// and displayName must match the mapping's name exactly.
        /// </summary>
        internal static UsbAuditDeviceResolution Confirmed(UsbAuditDeviceMapping mapping, DateTime capturedUtc, string displayName)
        {
            if (mapping == null || !mapping.HasValidState() || mapping.BusType != UsbAuditDeviceBusType.Usb ||
                capturedUtc.Kind != DateTimeKind.Utc || capturedUtc.Ticks <= 0 || !string.Equals(displayName, mapping.DisplayName, StringComparison.Ordinal))
                throw new ArgumentException("USB audit device resolution is invalid.");
            UsbAuditDeviceResolution resolution = new UsbAuditDeviceResolution
            {
                ConfirmedUsbStorage = true,
                DeviceId = mapping.DeviceId,
                PhysicalDisk = mapping.PhysicalDisk,
                VolumeGuid = mapping.VolumeGuid,
                DisplayName = displayName,
                MappingCapturedUtc = capturedUtc
            };
            // The built instance is checked again against the same rules that serialization
            // enforces.
            if (!resolution.HasValidState()) throw new ArgumentException("USB audit device resolution is invalid.");
            return resolution;
        }

        /// <summary>
        /// Invalid input is caught by HasValidState and becomes an ArgumentException. The code must
        /// pass IsSafeDiagnosticCode, and the detail must be non-blank and at most 1024 characters.
        /// </summary>
        internal static UsbAuditDeviceResolution Unconfirmed(string code, string chineseDetail)
        {
            UsbAuditDeviceResolution resolution = new UsbAuditDeviceResolution
            {
                ConfirmedUsbStorage = false,
                DiagnosticCode = code,
                DiagnosticDetail = chineseDetail
            };
            if (!resolution.HasValidState()) throw new ArgumentException("USB audit device resolution is invalid.");
            return resolution;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context) { ValidateSerializedState(); }

        [OnSerializing]
        private void OnSerializing(StreamingContext context) { ValidateSerializedState(); }

        private void ValidateSerializedState()
        {
            if (!HasValidState()) throw new SerializationException("USB audit device resolution is invalid.");
        }

        /// <summary>
        /// Null fields and a non-Utc time fail for both shapes. Confirmed needs a canonical volume
        /// id, positive ticks and empty diagnostics. Unconfirmed needs every identity field empty
        /// and zero ticks.
        /// </summary>
        private bool HasValidState()
        {
            if (DeviceId == null || PhysicalDisk == null || VolumeGuid == null || DisplayName == null || DiagnosticCode == null ||
                DiagnosticDetail == null || MappingCapturedUtc.Kind != DateTimeKind.Utc) return false;
            if (ConfirmedUsbStorage)
            {
                string canonicalVolume;
                return DevicePolicyConfigurationValidator.IsLowerHexKey(DeviceId) && PhysicalDiskPathValidator.IsValid(PhysicalDisk) &&
                       VolumeIdentity.TryCanonicalize(VolumeGuid, out canonicalVolume) && string.Equals(canonicalVolume, VolumeGuid, StringComparison.Ordinal) &&
                       IsSafeRequiredText(DisplayName, MaximumDisplayNameLength) && MappingCapturedUtc.Ticks > 0 &&
                       DiagnosticCode.Length == 0 && DiagnosticDetail.Length == 0;
            }
            return DeviceId.Length == 0 && PhysicalDisk.Length == 0 && VolumeGuid.Length == 0 && DisplayName.Length == 0 &&
                   MappingCapturedUtc.Ticks == 0 && IsSafeDiagnosticCode(DiagnosticCode) && IsSafeRequiredText(DiagnosticDetail, MaximumDiagnosticDetailLength);
        }

        /// <summary>
        /// Requires the "USB-AUDIT-DEVICE-" prefix followed by at least one character from A-Z, 0-9
        /// or '-'. For example, "USB-AUDIT-DEVICE-X1" passes. The bare prefix fails, and so does
        /// any suffix containing a lowercase letter or a space.
        /// </summary>
        private static bool IsSafeDiagnosticCode(string value)
        {
            if (!IsSafeRequiredText(value, MaximumDiagnosticCodeLength) || !value.StartsWith("USB-AUDIT-DEVICE-", StringComparison.Ordinal) ||
                value.Length == "USB-AUDIT-DEVICE-".Length) return false;
            for (int index = "USB-AUDIT-DEVICE-".Length; index < value.Length; index++)
            {
                char character = value[index];
                if (character < 'A' || character > 'Z') { if (character < '0' || character > '9') { if (character != '-') return false; } }
            }
            return true;
        }

        /// <summary>
        /// Same character rules as UsbAuditDeviceMapping.IsWellFormedText, plus a non-blank
        /// requirement and a length limit.
        /// </summary>
        private static bool IsSafeRequiredText(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength) return false;
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (char.IsControl(character) || (char.IsSurrogate(character) && (!char.IsHighSurrogate(character) || index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1])))) return false;
                if (char.IsHighSurrogate(character)) index++;
            }
            return true;
        }
    }
}
