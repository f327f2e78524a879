/*
 * Validates a device policy configuration in a fixed order and returns the message for the first
 * failure, or null when every check passes. Each allowlist record needs a unique 64-character
 * lowercase hex key, an optional short normalized serial suffix, a positive size and a UTC
 * timestamp. DeviceRuleResult and ServiceCommandValidator reuse IsLowerHexKey for their own keys.
 */
using System;
using System.Text;
using System.Collections.Generic;
namespace UsbReadOnlyGuard {
    internal static class DevicePolicyConfigurationValidator {
        internal static string GetError(DevicePolicyConfiguration configuration) {
            if (configuration == null) return "Device policy configuration is required.";
            if (configuration.SchemaVersion != DevicePolicyConfiguration.CurrentSchemaVersion) return "Device policy configuration schema version is invalid.";
            if (configuration.Version < 0) return "Device policy configuration version is invalid.";
            if (configuration.Mode != ProtectionMode.Off && configuration.Mode != ProtectionMode.AllReadOnly && configuration.Mode != ProtectionMode.DeviceManaged) return "Device policy configuration mode is invalid.";
            if (configuration.AllowedDevices == null) return "Device policy configuration allowlist is required.";
            // Keys are already restricted to lowercase hex, so an ordinal match is a true
            // duplicate. A repeated key fails at its second occurrence.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach(AllowedDeviceRecord record in configuration.AllowedDevices) {
                if (record == null) return "Device policy configuration contains an invalid allowlist record.";
                if (!IsLowerHexKey(record.DeviceKey)) return "Device policy configuration allowlist key is invalid.";
                if (!IsSafeSerialSuffix(record.SerialSuffix)) return "Device policy configuration serial suffix is invalid.";
                // Rejects a default DateTime, which has zero ticks, as well as Local or
                // Unspecified kinds.
                if (record.AddedUtc.Ticks <= 0 || record.AddedUtc.Kind != DateTimeKind.Utc) return "Device policy configuration allowlist timestamp must be UTC.";
                if (record.Size <= 0) return "Device policy configuration allowlist size is invalid.";
                if (!keys.Add(record.DeviceKey)) return "Device policy configuration contains a duplicate allowlist key.";
            }
            return null;
        }
        /// <summary>
        /// Requires exactly 64 characters from 0-9 and a-f. An uppercase digit such as A fails, and
        /// so does a 63-character key.
        /// </summary>
        internal static bool IsLowerHexKey(string value) {
            if (value == null || value.Length != 64) {
                return false;
            }
            foreach(char character in value) {
                if ((character < '0' || character > '9') &&
                    (character < 'a' || character > 'f')) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Null or empty means no suffix and passes. Otherwise the value must be at most 4 UTF-16
        /// units with no unpaired surrogates, no leading or trailing whitespace and no control
        /// characters, and it must already be in Normalization Form C. So 12ab passes, while " 12a"
        /// or a five-character value fails.
        /// </summary>
        private static bool IsSafeSerialSuffix(string value) {
            if (string.IsNullOrEmpty(value)) return true;
            if (value.Length > 4 || !IsWellFormedUtf16(value) || !string.Equals(value, value.Trim(), StringComparison.Ordinal)) return false;
            foreach (char character in value) { if (char.IsControl(character)) return false; }
            // Normalize throws ArgumentException for invalid code points, and such a value is
            // reported as not acceptable.
            try { return string.Equals(value, value.Normalize(NormalizationForm.FormC), StringComparison.Ordinal); }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// A high surrogate must be followed by a low one, and the loop skips both together. A lone
        /// low surrogate anywhere fails.
        /// </summary>
        private static bool IsWellFormedUtf16(string value) {
            for(int index=0;index<value.Length;index++) {
                char character=value[index];
                if (char.IsHighSurrogate(character)) {
                    if (index+1>=value.Length || !char.IsLowSurrogate(value[index+1])) return false;
                    index++;
                } else if (char.IsLowSurrogate(character)) return false;
            }
            return true;
        }
    }
}
