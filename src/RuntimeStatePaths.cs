/*
 * Builds the legacy and current state root paths under a common application data directory and
 * holds the fixed list of known state file names. Both roots go through CombineRoot, which rejects
 * a blank base and makes it absolute before appending a leaf. The current root adds a further
 * Runtime leaf below its own product folder, so it never equals the legacy root.
 */
using System;
using System.IO;

namespace UsbReadOnlyGuard
{
    internal static class RuntimeStatePaths
    {
        internal const string LegacyRootName = "UsbReadOnlyGuard";
        internal const string CurrentRuntimeLeafName = "Runtime";
        internal const string MigrationManifestFileName = "runtime-state-migration.json";
        internal const string ActiveMarkerFileName = "runtime-state-active.json";
        internal const string StagingDirectoryName = ".runtime-state-staging";
        /// <summary>
        /// Eleven names, matched case-insensitively by IsKnownStateFileName.
        /// </summary>
        private static readonly string[] KnownNames = new[]
        {
            "protection-state.json",
            "device-policy.json",
            "device-approval.json",
            "defender-device-control-ownership.json",
            "service-install-state.json",
            "service-install-journal.json",
            "protection-intent.json",
            "license-state.json",
            "audit-shutdown-receipt.json",
            "audit-policy-ownership.json",
            "security-event-bookmark.json"
        };

        /// <summary>
        /// Returns a new copy on each call, so callers cannot change the shared list.
        /// </summary>
        internal static string[] KnownStateFileNames { get { return (string[])KnownNames.Clone(); } }

        internal static string GetLegacyRoot(string commonApplicationData)
        {
            return CombineRoot(commonApplicationData, LegacyRootName);
        }

        internal static string GetCurrentRoot(string commonApplicationData)
        {
            return Path.Combine(
                CombineRoot(commonApplicationData, "TALRANO_TalveDex_USBRO_"),
                CurrentRuntimeLeafName);
        }

        /// <summary>
        /// Linear, case-insensitive lookup; a null or unlisted name returns false.
        /// </summary>
        internal static bool IsKnownStateFileName(string fileName)
        {
            foreach (string knownName in KnownNames)
            {
                if (string.Equals(knownName, fileName, StringComparison.OrdinalIgnoreCase))
                { return true; }
            }
            return false;
        }

        private static string CombineRoot(string commonApplicationData, string leaf)
        {
            if (string.IsNullOrWhiteSpace(commonApplicationData))
            { throw new ArgumentException("Common application data path is required.", "commonApplicationData"); }
            return Path.Combine(Path.GetFullPath(commonApplicationData), leaf);
        }
    }
}
