/*
 * Finds the first manifest entry whose file is missing from the given existing state file names,
 * comparing names case-insensitively. Entries for the license state file are skipped, so their
 * absence never counts. Returns null when every expected file is present, and a null name list
 * counts as empty.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    internal static class RuntimeStateActivationReceiptPolicy
    {
        internal static string GetMissingExpectedFile(
            RuntimeStateMigrationManifest manifest,
            IEnumerable<string> existingStateFileNames)
        {
            if (manifest == null) { throw new ArgumentNullException("manifest"); }
            var existing = new HashSet<string>(
                existingStateFileNames ?? new string[0],
                StringComparer.OrdinalIgnoreCase);
            foreach (RuntimeStateMigrationManifestEntry entry in manifest.Entries)
            {
                if (!string.Equals(entry.FileName, "license-state.json", StringComparison.OrdinalIgnoreCase) &&
                    !existing.Contains(entry.FileName))
                { return entry.FileName; }
            }
            return null;
        }
    }
}
