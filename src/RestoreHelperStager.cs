/*
 * Copies a checked product executable into a new token-named subdirectory of the handoff staging
 * root, and later deletes exactly that copy and directory. Stage first picks a source through
 * ResolveSource, which prefers the executable recorded in the install state and falls back to the
 * running executable. Each file and directory is then checked through observations from the file
 * backend, comparing path, hash, version, identity and link count before a RestoreHelperProof is
 * returned. Delete takes that proof and refuses to remove anything whose observed identity differs
 * from the one recorded at staging. The constructor rejects a staging root that lies at or below
 * the runtime or install roots.
 */
using System;
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard
{
    internal sealed class RestoreHelperStager : IRestoreHelperStager
    {
        internal const string HelperFileName = "restore-helper.exe";
        private readonly IServiceInstallStateStore installState;
        private readonly IInstalledServiceFileBackend files;
        private readonly IRestoreHandoffTokenSource tokens;
        private readonly string stagingRoot;
        private readonly string runtimeRoot;
        private readonly string installRoot;
        /// <summary>
        /// Null when no usable fallback path was given; ResolveSource then fails as soon as the
        /// installed source is rejected.
        /// </summary>
        private readonly string currentExecutablePath;

        /// <summary>
        /// Builds a stager with no running-executable fallback, so only the installed source can be
        /// used.
        /// </summary>
        internal RestoreHelperStager(
            IServiceInstallStateStore installState,
            IInstalledServiceFileBackend files,
            IRestoreHandoffTokenSource tokens,
            string commonApplicationData,
            string programFiles)
            : this(installState, files, tokens, commonApplicationData, programFiles, null)
        {
        }

        internal RestoreHelperStager(
            IServiceInstallStateStore installState,
            IInstalledServiceFileBackend files,
            IRestoreHandoffTokenSource tokens,
            string commonApplicationData,
            string programFiles,
            string currentExecutablePath)
        {
            // All three collaborators are required. The roots below are normalized with
            // GetFullPath so that the later prefix and equality comparisons work on absolute
            // forms.
            if (installState == null || files == null || tokens == null)
            { throw new ArgumentNullException("A complete restore helper staging composition is required."); }
            this.installState = installState;
            this.files = files;
            this.tokens = tokens;
            stagingRoot = Path.GetFullPath(ProductIdentity.GetHandoffStagingRoot(commonApplicationData));
            runtimeRoot = Path.GetFullPath(ProductIdentity.GetRuntimeRoot(commonApplicationData));
            installRoot = Path.GetFullPath(ProductIdentity.GetInstallRoot(programFiles));
            // Blank or whitespace-only paths become null, which turns off the running-executable
            // fallback.
            this.currentExecutablePath = string.IsNullOrWhiteSpace(currentExecutablePath)
                ? null
                : Path.GetFullPath(currentExecutablePath);
            // Rejects staging at or below either deletion root. For example, with runtime root
            // C:\Data\X\Runtime, a staging root of C:\Data\X\Runtime\stage matches the
            // separator-prefix test in AtOrBelow and throws.
            if (AtOrBelow(stagingRoot, runtimeRoot) || AtOrBelow(stagingRoot, installRoot))
            { throw new SecurityException("The helper staging root overlaps a deferred deletion root."); }
        }

        /// <summary>
        /// The source is resolved before anything is created, so a rejected source creates nothing.
        /// The token must pass RestoreHandoffToken.IsValid before it is used as a path segment, and
        /// its directory must not exist yet, so every staging gets a fresh directory.
        /// </summary>
        public RestoreHelperProof Stage()
        {
            var source = ResolveSource();
            EnsureSecureDirectory(stagingRoot);
            string token = tokens.CreateToken();
            if (!RestoreHandoffToken.IsValid(token))
            { throw new SecurityException("The helper staging token is invalid."); }
            string directory = Path.Combine(stagingRoot, token);
            // A null observation is treated like an existing directory, and both abort before
            // anything is created under the token.
            var existingDirectory = files.Observe(directory);
            if (existingDirectory == null || existingDirectory.Exists)
            { throw new SecurityException("The helper staging token directory already exists."); }
            files.CreateSecureDirectory(directory);
            // The new directory is observed again and its identity is kept; that identity limits
            // cleanup both here and in Delete.
            var created = RequireSecureDirectory(directory);
            string helperPath = Path.Combine(directory, HelperFileName);
            // The destination must be absent so that the copy produces a new file instead of
            // reusing an existing one.
            var finalObservation = files.Observe(helperPath);
            if (finalObservation == null || finalObservation.Exists)
            { throw new SecurityException("The staged helper destination already exists."); }
            try
            {
                // Copies from the source path, passing along the source identity that was observed
                // during resolution.
                files.CopySourceToNew(source.Path, source.Observation.Identity, helperPath);
                var staged = files.Observe(helperPath);
                // The copy must pass the same product checks as the source, at its own path, using
                // the source hash and version.
                DemandProductFile(staged, helperPath, source.Sha256, source.ProductVersion);
                // A copy that reports the source's identity would be the same file rather than a
                // new one, and a different length means the copy differs from the source; either
                // case aborts staging.
                if (staged.Identity.Equals(source.Observation.Identity) ||
                    staged.Length != source.Observation.Length)
                { throw new SecurityException("The staged helper identity is invalid."); }
                return new RestoreHelperProof(
                    token,
                    directory,
                    created.Identity,
                    helperPath,
                    staged.Sha256,
                    staged.Length,
                    staged.ProductVersion,
                    staged.Identity,
                    staged.VolumeIdentity);
            }
            catch
            {
                // Any failure from the copy onward removes the helper and its directory. If
                // cleanup itself fails, a SecurityException that wraps the cleanup error replaces
                // the original; otherwise the original exception is rethrown unchanged.
                try
                { DeleteCreated(directory, created.Identity, helperPath); }
                catch (Exception cleanupException)
                { throw new SecurityException("Restore helper staging cleanup failed after staging was rejected.", cleanupException); }
                throw;
            }
        }

        /// <summary>
        /// Removes the helper and then its token directory. Each is removed only if it still exists
        /// and only if its current identity equals the one in the proof. The helper goes first
        /// because the directory is removed through DeleteEmptyDirectory. Items that are already
        /// gone are skipped, so a second call finds nothing and returns.
        /// </summary>
        public void Delete(RestoreHelperProof proof)
        {
            if (proof == null)
            { throw new ArgumentNullException("proof"); }
            var observation = files.Observe(proof.HelperPath);
            if (observation != null && observation.Exists)
            {
                if (!observation.Identity.Equals(proof.HelperIdentity))
                { throw new SecurityException("The staged helper changed before cleanup."); }
                files.DeleteExact(proof.HelperPath, proof.HelperIdentity);
            }
            var directory = files.Observe(proof.TokenDirectory);
            if (directory != null && directory.Exists)
            {
                if (!directory.Identity.Equals(proof.TokenDirectoryIdentity))
                { throw new SecurityException("The staging directory changed before cleanup."); }
                files.DeleteEmptyDirectory(proof.TokenDirectory, proof.TokenDirectoryIdentity);
            }
        }

        /// <summary>
        /// Creates the staging root when it is absent, then applies the same directory checks
        /// whether it was just created or already existed. A null observation aborts instead of
        /// creating anything.
        /// </summary>
        private void EnsureSecureDirectory(string path)
        {
            var observation = files.Observe(path);
            if (observation == null)
            { throw new SecurityException("The staging directory observation is missing."); }
            if (!observation.Exists)
            { files.CreateSecureDirectory(path); }
            RequireSecureDirectory(path);
        }

        /// <summary>
        /// Accepts only an existing directory that is not a reparse point, has HasRequiredSecurity
        /// set, has a non-default identity, and has a final path equal to the requested path,
        /// ignoring case. The returned observation supplies the identity used for later cleanup.
        /// </summary>
        private ServiceFileObservation RequireSecureDirectory(string path)
        {
            var observation = files.Observe(path);
            if (observation == null || !observation.Exists ||
                !observation.IsDirectory || observation.IsReparsePoint ||
                !observation.HasRequiredSecurity ||
                observation.Identity.Equals(default(ServiceFileIdentity)) ||
                !SamePath(observation.FinalPath, path))
            { throw new SecurityException("The helper staging directory is not secure."); }
            return observation;
        }

        /// <summary>
        /// Used for both the installed source and the staged copy. The file must be a non-empty
        /// regular file with exactly one link and no reparse point, with HasRequiredSecurity and
        /// IsX64 set and a non-default identity. Its final path must match expectedPath, its hash,
        /// fixed product name and version must match ordinally, and its VolumeIdentity must equal
        /// its identity's volume. Every failure throws the same SecurityException, which does not
        /// say which check failed.
        /// </summary>
        internal static void DemandProductFile(
            ServiceFileObservation value,
            string expectedPath,
            string expectedHash,
            string expectedVersion)
        {
            if (value == null || !value.Exists || value.IsDirectory ||
                value.IsReparsePoint || value.NumberOfLinks != 1 || value.Length <= 0 ||
                !value.HasRequiredSecurity || !value.IsX64 ||
                value.Identity.Equals(default(ServiceFileIdentity)) ||
                !SamePath(value.FinalPath, expectedPath) ||
                !string.Equals(value.Sha256, expectedHash, StringComparison.Ordinal) ||
                !string.Equals(value.ProductName, "数据取证USB只读保护器", StringComparison.Ordinal) ||
                !string.Equals(value.ProductVersion, expectedVersion, StringComparison.Ordinal) ||
                !string.Equals(value.VolumeIdentity, value.Identity.Volume, StringComparison.Ordinal))
            { throw new SecurityException("The restore helper file proof is invalid."); }
        }

        /// <summary>
        /// Tries the installed executable first. Critical exceptions (see IsCritical) propagate
        /// unchanged; any other failure is kept as the reason. With no running-executable path,
        /// that reason is wrapped and thrown. Otherwise the running executable is checked, and if
        /// it also fails, both messages are combined and an AggregateException of both failures
        /// becomes the inner exception.
        /// </summary>
        private RestoreHelperSourceProof ResolveSource()
        {
            Exception installedFailure;
            try
            { return ResolveInstalledSource(); }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                { throw; }
                installedFailure = exception;
            }
            if (currentExecutablePath == null)
            { throw new SecurityException("The installed restore-helper source was rejected. Installed source reason: " + installedFailure.Message, installedFailure); }
            try
            {
                var observation = files.Observe(currentExecutablePath);
                DemandCurrentExecutable(observation, currentExecutablePath);
                // For the running executable the hash comes from the observation itself, because
                // there is no recorded hash to compare it against.
                return new RestoreHelperSourceProof(
                    currentExecutablePath,
                    observation.Sha256,
                    observation.ProductVersion,
                    observation);
            }
            catch (Exception currentFailure)
            {
                if (IsCritical(currentFailure))
                { throw; }
                throw new SecurityException(
                    "Both restore-helper source proofs were rejected. Installed source reason: " +
                    installedFailure.Message + " Current executable reason: " + currentFailure.Message,
                    new AggregateException(installedFailure, currentFailure));
            }
        }

        /// <summary>
        /// Requires a stored install state that has no structural error and names the pinned
        /// product version. The recorded executable is then checked against the recorded hash and
        /// version.
        /// </summary>
        private RestoreHelperSourceProof ResolveInstalledSource()
        {
            if (!installState.Exists)
            { throw new SecurityException("Installed ownership proof is missing."); }
            var value = installState.Load();
            if (ServiceInstallStateValidator.GetStructuralError(value) != null ||
                !string.Equals(value.ProductVersion, "0.9.29.0", StringComparison.Ordinal))
            { throw new SecurityException("Installed ownership proof is invalid or stale."); }
            var observation = files.Observe(value.InstalledExecutablePath);
            DemandProductFile(observation, value.InstalledExecutablePath,
                value.InstalledSha256, value.ProductVersion);
            return new RestoreHelperSourceProof(
                value.InstalledExecutablePath,
                value.InstalledSha256,
                value.ProductVersion,
                observation);
        }

        /// <summary>
        /// Works like DemandProductFile, but it skips HasRequiredSecurity and compares against no
        /// expected hash. The hash only has to be lower-case hex according to IsLowerHexKey, and
        /// the version is the fixed string rather than a parameter.
        /// </summary>
        private static void DemandCurrentExecutable(ServiceFileObservation value, string expectedPath)
        {
            if (value == null || !value.Exists || value.IsDirectory ||
                value.IsReparsePoint || value.NumberOfLinks != 1 || value.Length <= 0 ||
                !value.IsX64 ||
                value.Identity.Equals(default(ServiceFileIdentity)) ||
                !SamePath(value.FinalPath, expectedPath) ||
                !DevicePolicyConfigurationValidator.IsLowerHexKey(value.Sha256) ||
                !string.Equals(value.ProductName, "数据取证USB只读保护器", StringComparison.Ordinal) ||
                !string.Equals(value.ProductVersion, "0.9.29.0", StringComparison.Ordinal) ||
                !string.Equals(value.VolumeIdentity, value.Identity.Volume, StringComparison.Ordinal))
            { throw new SecurityException("The running product executable proof is invalid."); }
        }

        /// <summary>
        /// Exceptions treated as unrecoverable; they are never turned into a rejection reason.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException ||
                exception is System.Threading.ThreadAbortException;
        }

        /// <summary>
        /// Deletes the helper by the identity observed now, not a recorded one, because a failed
        /// copy may have left a partial file. The directory is deleted by the identity captured
        /// when it was created.
        /// </summary>
        private void DeleteCreated(string directory, ServiceFileIdentity directoryIdentity, string helperPath)
        {
            var helper = files.Observe(helperPath);
            if (helper != null && helper.Exists)
            { files.DeleteExact(helperPath, helper.Identity); }
            files.DeleteEmptyDirectory(directory, directoryIdentity);
        }

        /// <summary>
        /// Case-insensitive prefix test that appends the separator, so C:\A\RuntimeX is not treated
        /// as lying below C:\A\Runtime. The test relies on both inputs being in GetFullPath form.
        /// </summary>
        private static bool AtOrBelow(string candidate, string root)
        {
            return SamePath(candidate, root) ||
                candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ordinal case-insensitive string equality. Paths are not normalized here, so callers pass
        /// paths that are already full.
        /// </summary>
        internal static bool SamePath(string left, string right)
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Carries the chosen source path, its expected hash and version, and the observation whose
        /// identity and length the staged copy is compared against.
        /// </summary>
        private sealed class RestoreHelperSourceProof
        {
            internal RestoreHelperSourceProof(
                string path,
                string sha256,
                string productVersion,
                ServiceFileObservation observation)
            {
                Path = path;
                Sha256 = sha256;
                ProductVersion = productVersion;
                Observation = observation;
            }

            internal string Path { get; private set; }
            internal string Sha256 { get; private set; }
            internal string ProductVersion { get; private set; }
            internal ServiceFileObservation Observation { get; private set; }
        }
    }
}
