/*
 * Scans the reports root through the directory abstraction and turns each matching processing file
 * name into a recovery candidate holding its token and a rebuilt path. FindSingle and Find both
 * build on FindAll: FindSingle refuses to choose when several handoffs are interrupted, and Find
 * looks up one token by ordinal match.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Finds claimed but unfinished restore handoffs: the top-level
    /// "full-restore-handoff-&lt;token&gt;.json.processing" files of the reports root.
    /// </summary>
    internal sealed class RestoreHandoffProcessingDiscovery : IRestoreHandoffProcessingDiscovery
    {
        private const string Prefix = "full-restore-handoff-";
        private const string Suffix = ".json.processing";
        private readonly string reportsRoot;
        private readonly IRestoreHandoffProcessingDirectory directory;

        internal RestoreHandoffProcessingDiscovery(string reportsRoot, IRestoreHandoffProcessingDirectory directory)
        {
            if (string.IsNullOrWhiteSpace(reportsRoot)) {
                throw new ArgumentException("A reports root is required.", "reportsRoot");
            }

            if (directory == null) {
                throw new ArgumentNullException("directory");
            }

            // Trailing separators are trimmed so the root compares equal to Path.GetDirectoryName
            // of a listed file, which has none.
            this.reportsRoot = Path.GetFullPath(reportsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.directory = directory;
        }

        public IList<RestoreHandoffRecoveryCandidate> FindAll()
        {
            string[] files = directory.GetTopLevelFiles(reportsRoot);
            // A null listing counts as a failure rather than an empty root; an absent root comes
            // back from the file system directory as an empty array.
            if (files == null) {
                throw new System.Security.SecurityException("The reports root listing was not returned.");
            }

            List<RestoreHandoffRecoveryCandidate> candidates = new List<RestoreHandoffRecoveryCandidate>();
            foreach (string file in files) {
                string token;
                if (TryToken(file, out token)) {
                    // The path is rebuilt from the configured root and token rather than taken
                    // from the listing, so its directory part always has the configured root's
                    // spelling.
                    candidates.Add(new RestoreHandoffRecoveryCandidate(token, Path.Combine(reportsRoot, Prefix + token + Suffix)));
                }
            }

            return candidates;
        }

        public RestoreHandoffRecoveryCandidate FindSingle()
        {
            IList<RestoreHandoffRecoveryCandidate> candidates = FindAll();
            // Two or more interrupted handoffs are refused rather than picking one; no candidate
            // yields null.
            if (candidates.Count > 1) {
                throw new System.Security.SecurityException("More than one interrupted restore handoff was found.");
            }

            return candidates.Count == 0 ? null : candidates[0];
        }

        public RestoreHandoffRecoveryCandidate Find(string token)
        {
            if (!RestoreHandoffToken.IsValid(token)) {
                throw new System.Security.SecurityException("The restore recovery token is invalid.");
            }

            foreach (RestoreHandoffRecoveryCandidate candidate in FindAll()) {
                if (string.Equals(candidate.Token, token, StringComparison.Ordinal)) {
                    return candidate;
                }
            }

            return null;
        }

        private bool TryToken(string file, out string token)
        {
            token = null;
            if (string.IsNullOrWhiteSpace(file) ||
                !string.Equals(Path.GetDirectoryName(file), reportsRoot, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            string name = Path.GetFileName(file);
            // The total length pins the token to exactly RestoreHandoffToken.Length characters:
            // the 21-character prefix plus the 16-character suffix make 37, plus the token length.
            if (name.Length != Prefix.Length + RestoreHandoffToken.Length + Suffix.Length ||
                !name.StartsWith(Prefix, StringComparison.Ordinal) ||
                !name.EndsWith(Suffix, StringComparison.Ordinal)) {
                return false;
            }

            string candidate = name.Substring(Prefix.Length, RestoreHandoffToken.Length);
            // Even with the right shape, the middle part must pass token validation, so a file
            // named with an invalid token is skipped rather than reported.
            if (!RestoreHandoffToken.IsValid(candidate)) {
                return false;
            }

            token = candidate;
            return true;
        }
    }
}
