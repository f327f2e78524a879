/*
 * Checks a deserialized record of Defender Device Control ownership and returns null when it is
 * consistent, or a fixed error message for the first problem it finds. A record must be schema
 * version 1 with non-null paths. It must then take one of two shapes. An inactive record has both
 * paths empty and no committed policy. An active record has rooted .xml paths and three registry
 * snapshots, and each snapshot must pass GetSnapshotError. The snapshot checks only compare the
 * Exists flag, the kind and the stored values with one another.
 */
using System;
using System.IO;

namespace UsbReadOnlyGuard {
    internal static class DefenderDeviceControlOwnershipValidator {
        internal static string GetError(DefenderDeviceControlOwnership state) {
            if (state == null || state.SchemaVersion != 1 ||
                state.GroupsPath == null || state.RulesPath == null) {
                return "Defender Device Control ownership is invalid.";
            }
            // An inactive record owns nothing, so a leftover path or a committed-policy flag makes
            // it contradictory. The Original snapshots are not inspected on this branch.
            if (!state.Active) {
                if (state.GroupsPath.Length != 0 ||
                    state.RulesPath.Length != 0 ||
                    state.PolicyCommitted) {
                    return "Inactive Defender Device Control ownership is inconsistent.";
                }
                return null;
            }
            // An active record needs all three original snapshots and two rooted .xml paths. The
            // first failing condition short-circuits, and every failure returns the same message.
            if (state.OriginalEnabled == null ||
                state.OriginalGroups == null ||
                state.OriginalRules == null ||
                !IsAbsoluteXmlPath(state.GroupsPath) ||
                !IsAbsoluteXmlPath(state.RulesPath) ||
                GetSnapshotError(state.OriginalEnabled) != null ||
                GetSnapshotError(state.OriginalGroups) != null ||
                GetSnapshotError(state.OriginalRules) != null) {
                return "Active Defender Device Control ownership is invalid.";
            }
            return null;
        }

        /// <summary>
        /// Accepts three shapes: absent (kind None, DWORD 0, empty string), DWORD (any DwordValue
        /// with an empty string) and string (at most 32767 UTF-16 units). StringValue must be
        /// non-null in every shape, and any other kind is rejected.
        /// </summary>
        private static string GetSnapshotError(RegistryValueSnapshot value) {
            if (value == null || value.StringValue == null) {
                return "Registry value snapshot is invalid.";
            }
            if (!value.Exists) {
                if (value.Kind != RegistryValueKindSnapshot.None ||
                    value.DwordValue != 0 || value.StringValue.Length != 0) {
                    return "Missing registry value snapshot is inconsistent.";
                }
                return null;
            }
            if (value.Kind == RegistryValueKindSnapshot.Dword) {
                if (value.StringValue.Length != 0) {
                    return "DWORD registry value snapshot is inconsistent.";
                }
                return null;
            }
            if (value.Kind == RegistryValueKindSnapshot.String) {
                if (value.StringValue.Length > 32767) {
                    return "String registry value snapshot is too long.";
                }
                return null;
            }
            return "Registry value snapshot kind is unsupported.";
        }

        /// <summary>
        /// The path must be at most 1024 characters, rooted, and end in .xml compared without case.
        /// C:\Policy\Rules.XML passes, while an unrooted Rules.xml or C:\Policy\Rules.txt fails.
        /// </summary>
        private static bool IsAbsoluteXmlPath(string path) {
            try {
                return path.Length <= 1024 &&
                    Path.IsPathRooted(path) &&
                    string.Equals(
                        Path.GetExtension(path),
                        ".xml",
                        StringComparison.OrdinalIgnoreCase);
            } catch (ArgumentException) {
                // The Path helpers can throw ArgumentException for characters they treat as
                // invalid. Such a path counts as not valid instead of letting the exception
                // escape.
                return false;
            }
        }
    }
}
