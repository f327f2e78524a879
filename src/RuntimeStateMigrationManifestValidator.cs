/*
 * Checks a deserialized migration manifest and returns null when it is acceptable or an error
 * message when it is not. The header is checked first as a whole, then each entry in order,
 * stopping at the first failure. The message shows only which of the two stages failed, not which
 * field.
 */
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    internal static class RuntimeStateMigrationManifestValidator
    {
        internal static string GetError(RuntimeStateMigrationManifest manifest)
        {
            // Entries may be empty, but there can never be more of them than there are known state
            // file names, since each entry must name a distinct known file.
            if (manifest == null ||
                manifest.SchemaVersion != 1 ||
                !IsSha256(manifest.MigrationId) ||
                string.IsNullOrWhiteSpace(manifest.LegacyRootIdentity) ||
                string.IsNullOrWhiteSpace(manifest.LegacyParentIdentity) ||
                string.IsNullOrWhiteSpace(manifest.CurrentRootIdentity) ||
                string.IsNullOrWhiteSpace(manifest.CurrentParentIdentity) ||
                !System.Enum.IsDefined(
                    typeof(RuntimeStateMigrationPhase),
                    manifest.Phase) ||
                manifest.Entries == null ||
                manifest.Entries.Count >
                    RuntimeStatePaths.KnownStateFileNames.Length)
            {
                return "运行状态迁移清单结构无效。";
            }

            // The set ignores case, so Add returns false for a name repeated with different
            // casing, and that entry is rejected as a duplicate.
            HashSet<string> fileNames = new HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (RuntimeStateMigrationManifestEntry entry in
                manifest.Entries)
            {
                // Each length must lie in 0 to 16 × 1024 × 1024 = 16,777,216 bytes, inclusive.
                if (entry == null ||
                    !RuntimeStatePaths.IsKnownStateFileName(entry.FileName) ||
                    !fileNames.Add(entry.FileName) ||
                    entry.Length < 0L ||
                    entry.Length > 16L * 1024L * 1024L ||
                    !IsSha256(entry.Sha256))
                {
                    return "运行状态迁移清单项目无效。";
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hexadecimal digits; an uppercase digit such as 'A', or any
        /// other character, fails.
        /// </summary>
        private static bool IsSha256(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            foreach (char character in value)
            {
                if ((character < '0' || character > '9') &&
                    (character < 'a' || character > 'f'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
