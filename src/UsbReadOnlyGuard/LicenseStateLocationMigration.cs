/*
 * Moves the canonical license-state file from the runtime root to the license root in two steps,
 * recording progress in a JSON marker kept in the license root. Prepare runs under both roots'
 * license mutexes. It looks at which files exist and at the marker's phase, then copies and
 * verifies the file, refreshes the marker, or arms an in-memory completion receipt.
 * CompleteSuccessfulStartup acts only after a Prepare that armed that receipt: under the same
 * mutexes it rechecks the marker and SHA-256 fingerprints, writes a Completed marker and only then
 * deletes the old file. Mismatches found by RequireFingerprint throw a conflict exception and
 * delete nothing, while a destination that changed since the marker was written only gets a
 * refreshed Pending marker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;

namespace UsbReadOnlyGuard {
    /// <summary>
    /// The only mutable field is completionReceipt, which links a Prepare call to a later
    /// CompleteSuccessfulStartup call on the same instance.
    /// </summary>
    internal sealed class LicenseStateLocationMigration : ISuccessfulStartupReceipt {
        /// <summary>
        /// Stored in the destination (license) root next to the migrated license file, not in the
        /// runtime root.
        /// </summary>
        internal const string MarkerFileName = "license-location-migration.json";

        /// <summary>
        /// ValidateMarker rejects any phase other than these two, compared ordinally and so
        /// case-sensitively.
        /// </summary>
        private const string PendingPhase = "Pending";
        private const string CompletedPhase = "Completed";
        private const string ConflictErrorCode = "TALRANO-LICENSE-MIGRATION-CONFLICT";
        private const string MarkerErrorCode = "TALRANO-LICENSE-MIGRATION-MARKER";
        /// <summary>
        /// A marker with any other schema version fails ValidateMarker and surfaces through the
        /// marker file's load.
        /// </summary>
        private const int MarkerSchemaVersion = 3;

        /// <summary>
        /// One shared budget for acquiring both license mutexes in WithLicenseLocks, also handed to
        /// the marker file for its own locking.
        /// </summary>
        private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(15);

        private readonly string sourceDirectory;
        private readonly string sourcePath;
        private readonly string destinationDirectory;
        private readonly string destinationPath;
        private readonly bool secureDirectory;
        /// <summary>
        /// When true, the license mutexes and the marker file are created with the required
        /// security and their access control is checked after opening.
        /// </summary>
        private readonly bool secureSynchronization;
        private readonly ILicenseDataProtector protector;
        private readonly IAtomicStateCommitter committer;
        private readonly LicenseMigrationPathSecurity pathSecurity;
        private readonly SecureAtomicStateFile<LicenseStateLocationMarker> markerFile;
        /// <summary>
        /// Two names derived from each root plus the canonical license file name, kept sorted so
        /// that every caller of WithLicenseLocks acquires them in the same order.
        /// </summary>
        private readonly string[] licenseMutexNames;
        /// <summary>
        /// Set only by ArmCompletion, and cleared by Prepare and by every exit path of
        /// CompleteSuccessfulStartupCore except a thrown exception.
        /// </summary>
        private CompletionReceipt completionReceipt;

        /// <summary>
        /// Passes secureDirectory again as secureSynchronization, so the production guard in the
        /// full constructor always holds for this overload.
        /// </summary>
        internal LicenseStateLocationMigration(
            string runtimeRoot,
            string licenseRoot,
            bool secureDirectory,
            ILicenseDataProtector protector,
            IAtomicStateCommitter committer)
            : this(runtimeRoot, licenseRoot, secureDirectory, protector, committer,
                   new FileSystemStatePathInspector(), new FileSystemStatePathInspector(),
                   new LicenseMigrationDirectoryIdentityResolver(), secureDirectory) {
        }

        internal LicenseStateLocationMigration(
            string runtimeRoot,
            string licenseRoot,
            bool secureDirectory,
            ILicenseDataProtector protector,
            IAtomicStateCommitter committer,
            IStatePathInspector pathInspector,
            IStateSecurityProvider securityProvider,
            IStateDirectoryIdentityResolver identityResolver,
            bool secureSynchronization) {
            if (string.IsNullOrWhiteSpace(runtimeRoot)) {
                throw new ArgumentException("Runtime root is required.", "runtimeRoot");
            }

            if (string.IsNullOrWhiteSpace(licenseRoot)) {
                throw new ArgumentException("License root is required.", "licenseRoot");
            }

            if (protector == null) {
                throw new ArgumentNullException("protector");
            }

            if (committer == null) {
                throw new ArgumentNullException("committer");
            }

            if (pathInspector == null) {
                throw new ArgumentNullException("pathInspector");
            }

            if (securityProvider == null) {
                throw new ArgumentNullException("securityProvider");
            }

            if (identityResolver == null) {
                throw new ArgumentNullException("identityResolver");
            }

            // A secure directory layout must never run with unsecured mutexes; only the test-style
            // overload can turn synchronization off, and only for non-secure directories.
            if (secureDirectory && !secureSynchronization) {
                throw new ArgumentException(
                    "Secure license migration synchronization cannot be disabled in production.",
                    "secureSynchronization");
            }

            this.sourceDirectory = Path.GetFullPath(runtimeRoot);
            this.destinationDirectory = Path.GetFullPath(licenseRoot);
            // Comparison ignores case and trailing separators, so for example "C:\Data\" and
            // "c:\data" count as the same root and are rejected.
            if (string.Equals(
                this.sourceDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                this.destinationDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("Runtime and license roots must differ.", "licenseRoot");
            }

            // Source and destination share one file name, so the migration moves exactly this one
            // file between the two roots.
            this.sourcePath = Path.Combine(this.sourceDirectory, LicenseStateStore.CanonicalStateFileName);
            this.destinationPath = Path.Combine(this.destinationDirectory, LicenseStateStore.CanonicalStateFileName);
            this.secureDirectory = secureDirectory;
            this.secureSynchronization = secureSynchronization;
            this.protector = protector;
            this.committer = committer;
            this.pathSecurity = new LicenseMigrationPathSecurity(
                this.sourceDirectory,
                this.destinationDirectory,
                secureDirectory,
                pathInspector,
                securityProvider,
                identityResolver);
            // The marker file validates every loaded marker through ValidateMarker and receives a
            // security provider only when secure synchronization is on.
            this.markerFile = new SecureAtomicStateFile<LicenseStateLocationMarker>(
                this.destinationDirectory,
                MarkerFileName,
                "license-location-migration.",
                secureSynchronization,
                new JsonLicenseStateLocationMarkerSerializer(),
                committer,
                ValidateMarker,
                MutexTimeout,
                null,
                null,
                pathInspector,
                false,
                secureSynchronization ? securityProvider : null,
                null,
                identityResolver);
            this.licenseMutexNames = new string[] {
                SecureAtomicStateFile<object>.GetMutexName(
                    this.sourceDirectory, LicenseStateStore.CanonicalStateFileName),
                SecureAtomicStateFile<object>.GetMutexName(
                    this.destinationDirectory, LicenseStateStore.CanonicalStateFileName)
            };
            // Ordinal sort gives a fixed lock order independent of which root is source or
            // destination, so two processes taking both mutexes cannot each hold one while waiting
            // for the other.
            Array.Sort(licenseMutexNames, StringComparer.Ordinal);
        }

        internal void Prepare() {
            // Cleared before locking so that a Prepare that throws never leaves a receipt from an
            // earlier run that CompleteSuccessfulStartup could act on.
            completionReceipt = null;
            WithLicenseLocks(PrepareCore);
        }

        public void CompleteSuccessfulStartup() {
            // Nothing was armed, so the locks are not even taken.
            if (completionReceipt == null) {
                return;
            }

            WithLicenseLocks(CompleteSuccessfulStartupCore);
        }

        private void PrepareCore() {
            bool sourceExists = RegularFileExists(this.sourcePath);
            bool destinationExists = RegularFileExists(this.destinationPath);
            LicenseStateLocationMarker marker = LoadMarkerIfPresent();
            // Neither a file nor a marker exists, so there is nothing to migrate or validate.
            if (marker == null && !sourceExists && !destinationExists) {
                return;
            }

            if (marker == null) {
                PrepareWithoutMarker(sourceExists, destinationExists);
                return;
            }

            // A marker promises a destination copy; if that copy is gone the method throws before
            // touching any file.
            if (!destinationExists) {
                throw MissingDestination(null);
            }

            if (string.Equals(marker.Phase, CompletedPhase, StringComparison.Ordinal)) {
                PrepareCompletedMarker(sourceExists);
                return;
            }

            // Pending marker: the source may already be absent, but if present its digest must
            // still equal the one recorded in the marker.
            LicenseEvidence sourceEvidence = null;
            if (sourceExists) {
                sourceEvidence = ReadEvidence(this.sourcePath);
                RequireFingerprint(sourceEvidence.Sha256, marker.SourceSha256);
            }

            LicenseEvidence destinationEvidence = ReadEvidence(this.destinationPath);
            // The destination was rewritten after the marker was saved, so a new Pending marker
            // records its current digest (with a new generation) and no receipt is armed on this
            // run.
            if (!string.Equals(
                destinationEvidence.Sha256,
                marker.DestinationSha256,
                StringComparison.Ordinal)) {
                this.markerFile.Save(PendingMarker(marker.SourceSha256, destinationEvidence.Sha256));
                return;
            }

            // Digests match the marker, so completion is armed with this exact marker snapshot.
            ArmCompletion(marker, sourceExists, sourceEvidence, destinationEvidence);
        }

        private void PrepareCompletedMarker(bool sourceExists) {
            // Validates the destination even when no source exists, so a Completed marker with an
            // unreadable destination still fails here.
            LicenseEvidence destinationEvidence = ReadEvidence(this.destinationPath);
            if (!sourceExists) {
                return;
            }

            // The source exists again after completion; it may be removed only if it is
            // byte-identical to the destination, and a fresh Pending marker is saved before the
            // receipt is armed.
            LicenseEvidence sourceEvidence = ReadEvidence(this.sourcePath);
            RequireFingerprint(sourceEvidence.Sha256, destinationEvidence.Sha256);
            LicenseStateLocationMarker pending = PendingMarker(
                sourceEvidence.Sha256, destinationEvidence.Sha256);
            this.markerFile.Save(pending);
            ArmCompletion(pending, true, sourceEvidence, destinationEvidence);
        }

        /// <summary>
        /// No marker: either adopt an existing destination, copy the source over, or just validate
        /// the destination.
        /// </summary>
        private void PrepareWithoutMarker(bool sourceExists, bool destinationExists) {
            if (!sourceExists) {
                // Preserve and validate a live destination without rewriting it.
                ReadEvidence(this.destinationPath);
                return;
            }

            LicenseEvidence sourceEvidence = ReadEvidence(this.sourcePath);
            LicenseEvidence destinationEvidence;
            if (destinationExists) {
                destinationEvidence = ReadEvidence(this.destinationPath);
                // When both copies already exist without a marker they must hash the same,
                // otherwise a conflict is thrown and neither is touched.
                RequireFingerprint(sourceEvidence.Sha256, destinationEvidence.Sha256);
            } else {
                destinationEvidence = CopyAndValidateDestination(sourceEvidence);
            }

            // No receipt is armed here, so CompleteSuccessfulStartup does nothing until a later
            // Prepare finds this Pending marker with matching digests.
            this.markerFile.Save(PendingMarker(sourceEvidence.Sha256, destinationEvidence.Sha256));
        }

        private void CompleteSuccessfulStartupCore() {
            CompletionReceipt receipt = this.completionReceipt;
            LicenseStateLocationMarker marker = LoadMarkerIfPresent();
            // The marker on disk must be the exact one the receipt was armed from, including its
            // generation id; otherwise completion is silently abandoned.
            if (receipt == null || !MarkerMatchesReceipt(marker, receipt)) {
                this.completionReceipt = null;
                return;
            }

            // The destination vanished between Prepare and completion, which is treated as a
            // conflict before any write.
            if (!RegularFileExists(this.destinationPath)) {
                throw Conflict(null);
            }

            LicenseEvidence destinationEvidence = ReadEvidence(this.destinationPath);
            bool sourceExists = RegularFileExists(this.sourcePath);
            // The source appeared or disappeared since Prepare, so the receipt no longer describes
            // the files and is dropped without changes.
            if (sourceExists != receipt.SourceExists) {
                this.completionReceipt = null;
                return;
            }

            if (sourceExists) {
                LicenseEvidence sourceEvidence = ReadEvidence(this.sourcePath);
                RequireFingerprint(sourceEvidence.Sha256, receipt.SourceSha256);
            }

            // The destination changed since Prepare: the marker is refreshed with its new digest
            // and completion waits for another Prepare.
            if (!string.Equals(
                destinationEvidence.Sha256,
                receipt.DestinationSha256,
                StringComparison.Ordinal)) {
                this.markerFile.Save(PendingMarker(
                    receipt.SourceSha256, destinationEvidence.Sha256));
                this.completionReceipt = null;
                return;
            }

            // The Completed marker is written before the source is deleted; if the delete never
            // happens, the next Prepare sees a Completed marker with a source present and re-arms
            // deletion through PrepareCompletedMarker.
            this.markerFile.Save(CompletedMarker(marker));
            if (sourceExists) {
                // Both files are re-read and re-hashed immediately before the delete, so a change
                // after the marker write raises a conflict instead of losing the source.
                LicenseEvidence finalDestination = ReadEvidence(this.destinationPath);
                RequireFingerprint(finalDestination.Sha256, receipt.DestinationSha256);
                LicenseEvidence finalSource = ReadEvidence(this.sourcePath);
                RequireFingerprint(finalSource.Sha256, receipt.SourceSha256);
                this.pathSecurity.VerifyFile(this.sourceDirectory, this.sourcePath, true);
                File.Delete(this.sourcePath);
                // Afterwards the source root is checked, and the source path is checked with the
                // flag set to false, the same form used for the not-yet-created temporary file.
                this.pathSecurity.VerifyDirectory(this.sourceDirectory, true);
                this.pathSecurity.VerifyFile(this.sourceDirectory, this.sourcePath, false);
            }

            this.completionReceipt = null;
        }

        private void ArmCompletion(
            LicenseStateLocationMarker marker,
            bool sourceExists,
            LicenseEvidence source,
            LicenseEvidence destination) {
            // A marker and destination evidence are always required, and source evidence only when
            // the source exists.
            if (marker == null ||
                destination == null ||
                sourceExists && source == null) {
                throw new ArgumentException("Verified license evidence is required.");
            }

            this.completionReceipt = new CompletionReceipt(
                marker.SchemaVersion,
                marker.Phase,
                marker.SourceSha256,
                marker.DestinationSha256,
                marker.GenerationId,
                sourceExists);
        }

        /// <summary>
        /// GenerationId distinguishes markers with equal digests, because PendingMarker assigns a
        /// new GUID each time it runs.
        /// </summary>
        private static bool MarkerMatchesReceipt(
            LicenseStateLocationMarker marker, CompletionReceipt receipt) {
            return marker != null &&
                marker.SchemaVersion == receipt.SchemaVersion &&
                string.Equals(marker.Phase, receipt.Phase, StringComparison.Ordinal) &&
                string.Equals(marker.SourceSha256, receipt.SourceSha256, StringComparison.Ordinal) &&
                string.Equals(marker.DestinationSha256, receipt.DestinationSha256, StringComparison.Ordinal) &&
                string.Equals(marker.GenerationId, receipt.GenerationId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies the source to a uniquely named temporary file in the destination root, verifies
        /// it decrypts and hashes the same, then commits it to the canonical name and verifies it
        /// again.
        /// </summary>
        private LicenseEvidence CopyAndValidateDestination(LicenseEvidence sourceEvidence) {
            EnsureDestinationDirectory();
            // A new GUID in "N" form gives each attempt its own name, e.g. "license-state.<32
            // hex>.migration.tmp", and FileMode.CreateNew below fails instead of overwriting if
            // that name already exists.
            string temporaryPath = Path.Combine(
                this.destinationDirectory,
                "license-state." +
                Guid.NewGuid().ToString("N") + ".migration.tmp");
            bool temporaryCreated = false;
            try {
                this.pathSecurity.VerifyFile(this.sourceDirectory, this.sourcePath, true);
                this.pathSecurity.VerifyFile(this.destinationDirectory, temporaryPath, false);
                using (FileStream source = new FileStream(
                    this.sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                using (FileStream temporary = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough)) {
                    // Set only once both streams are open, so the finally block never deletes a
                    // file this call did not create.
                    temporaryCreated = true;
                    source.CopyTo(temporary);
                    // Flush(true) pushes the bytes to disk before the copy is hashed and
                    // committed.
                    temporary.Flush(true);
                }

                this.pathSecurity.ApplyRequiredFileSecurity(temporaryPath);
                // ReadEvidence both validates that the copy decrypts as a license document and
                // yields its digest for comparison with the source.
                LicenseEvidence copiedEvidence = ReadEvidence(temporaryPath);
                RequireFingerprint(copiedEvidence.Sha256, sourceEvidence.Sha256);
                this.pathSecurity.VerifyFile(this.destinationDirectory, temporaryPath, true);
                this.pathSecurity.VerifyFile(this.destinationDirectory, this.destinationPath, false);
                // After Commit the temporary name belongs to the destination, so the flag is
                // cleared to keep the finally block from deleting it.
                this.committer.Commit(temporaryPath, this.destinationPath, false);
                temporaryCreated = false;
                this.pathSecurity.ApplyRequiredFileSecurity(this.destinationPath);
                this.pathSecurity.VerifyFile(
                    this.destinationDirectory, this.destinationPath, true);
                LicenseEvidence destinationEvidence = ReadEvidence(this.destinationPath);
                RequireFingerprint(destinationEvidence.Sha256, sourceEvidence.Sha256);
                return destinationEvidence;
            } finally {
                // Runs on any failure after creation, removing the leftover temporary file and
                // then checking that it is gone.
                if (temporaryCreated &&
                    this.pathSecurity.RegularFileExists(
                        this.destinationDirectory, temporaryPath)) {
                    File.Delete(temporaryPath);
                    this.pathSecurity.VerifyFile(this.destinationDirectory, temporaryPath, false);
                }
            }
        }

        /// <summary>
        /// Maps the path to its root, checks the file before and after reading, validates the bytes
        /// as a decryptable license document, and returns only their digest.
        /// </summary>
        private LicenseEvidence ReadEvidence(string path) {
            string parent = this.DirectoryForPath(path);
            this.pathSecurity.VerifyFile(parent, path, true);
            byte[] document = File.ReadAllBytes(path);
            try {
                // The second check covers the file being swapped between the first check and the
                // read.
                this.pathSecurity.VerifyFile(parent, path, true);
                LicenseStateStore.ValidateDocument(document, this.protector);
                return new LicenseEvidence(RuntimeStateDigest.Compute(document));
            } finally {
                // The raw document bytes are wiped whether validation succeeds or throws.
                Array.Clear(document, 0, document.Length);
            }
        }

        private LicenseStateLocationMarker LoadMarkerIfPresent() {
            if (!this.markerFile.Exists) {
                return null;
            }

            try {
                return this.markerFile.Load();
            } catch (System.Runtime.Serialization.SerializationException exception) {
                throw MarkerFailure(exception);
            }
        }

        private void EnsureDestinationDirectory() {
            // The root is checked before possible creation and again afterwards, when it must
            // exist.
            this.pathSecurity.VerifyDirectory(this.destinationDirectory, false);
            if (!Directory.Exists(this.destinationDirectory)) {
                if (this.secureDirectory) {
                    Directory.CreateDirectory(
                        this.destinationDirectory,
                        SecureStateDirectory.CreateRequiredSecurity());
                } else {
                    Directory.CreateDirectory(this.destinationDirectory);
                }
            }
            this.pathSecurity.VerifyDirectory(this.destinationDirectory, true);
        }

        /// <summary>
        /// Creates every mutex first, then waits on them in sorted order, all within one shared
        /// MutexTimeout budget.
        /// </summary>
        private void WithLicenseLocks(Action action) {
            Mutex[] mutexes = new Mutex[this.licenseMutexNames.Length];
            bool[] acquired = new bool[this.licenseMutexNames.Length];
            try {
                for (int index = 0; index < mutexes.Length; index++) {
                    mutexes[index] = CreateLicenseMutex(this.licenseMutexNames[index]);
                }
                Stopwatch timeout = Stopwatch.StartNew();
                for (int index = 0; index < mutexes.Length; index++) {
                    // Remaining time shrinks across waits, e.g. if the first mutex takes 10 s of
                    // the 15 s budget, the second gets about 5 s.
                    double remainingMilliseconds =
                        MutexTimeout.TotalMilliseconds - timeout.Elapsed.TotalMilliseconds;
                    if (remainingMilliseconds <= 0) {
                        throw new TimeoutException(
                            "Timed out waiting for license migration locks.");
                    }
                    try {
                        acquired[index] = mutexes[index].WaitOne(
                            TimeSpan.FromMilliseconds(remainingMilliseconds));
                    } catch (AbandonedMutexException) {
                        acquired[index] = true;
                    }
                    if (!acquired[index]) {
                        throw new TimeoutException(
                            "Timed out waiting for license migration locks.");
                    }
                }
                action();
            } finally {
                // Releases in reverse order and skips slots whose mutex was never created or never
                // acquired, so a failure midway releases only what was taken.
                for (int index = mutexes.Length - 1; index >= 0; index--) {
                    if (acquired[index]) {
                        mutexes[index].ReleaseMutex();
                    }
                    if (mutexes[index] != null) {
                        mutexes[index].Dispose();
                    }
                }
            }
        }

        private Mutex CreateLicenseMutex(string name) {
            if (!this.secureSynchronization) {
                return new Mutex(false, name);
            }

            Mutex mutex = null;
            try {
                bool created;
                mutex = new Mutex(
                    false,
                    name,
                    out created,
                    SecureStateMutex.CreateRequiredSecurity());
                // If a mutex of this name already exists, the security passed to the constructor
                // is not applied, so the access control of the opened mutex is checked explicitly.
                SecureStateMutex.ValidateRequiredSecurity(mutex.GetAccessControl());
                return mutex;
            } catch (Exception exception) {
                // Fatal runtime exceptions pass through; every other failure is replaced by a
                // SecurityException with no inner exception.
                if (exception is OutOfMemoryException ||
                    exception is StackOverflowException ||
                    exception is ThreadAbortException) {
                    throw;
                }
                if (mutex != null) {
                    mutex.Dispose();
                }
                throw new SecurityException("License migration lock security could not be verified.");
            }
        }

        private bool RegularFileExists(string path) {
            return this.pathSecurity.RegularFileExists(
                this.DirectoryForPath(path), path);
        }

        /// <summary>
        /// Resolves the parent of a path to exactly one of the two roots, ignoring case and
        /// trailing separators, and throws for any other parent.
        /// </summary>
        private string DirectoryForPath(string path) {
            string parent = Path.GetDirectoryName(Path.GetFullPath(path))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(
                parent,
                this.sourceDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) {
                return this.sourceDirectory;
            }
            if (string.Equals(
                parent,
                this.destinationDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) {
                return this.destinationDirectory;
            }
            throw new SecurityException("The license state path escaped its trusted roots.");
        }

        private static void RequireFingerprint(string actual, string expected) {
            if (!string.Equals(actual, expected, StringComparison.Ordinal)) {
                throw Conflict(null);
            }
        }

        /// <summary>
        /// Every call yields a new generation id, so re-saving a Pending marker always invalidates
        /// receipts armed from the previous one.
        /// </summary>
        private static LicenseStateLocationMarker PendingMarker(
            string sourceSha256,
            string destinationSha256) {
            return new LicenseStateLocationMarker {
                SchemaVersion = MarkerSchemaVersion,
                Phase = PendingPhase,
                SourceSha256 = sourceSha256,
                DestinationSha256 = destinationSha256,
                GenerationId = Guid.NewGuid().ToString("N")
            };
        }

        /// <summary>
        /// Keeps the pending marker's digests and generation id, changing only the phase.
        /// </summary>
        private static LicenseStateLocationMarker CompletedMarker(
            LicenseStateLocationMarker pending) {
            return new LicenseStateLocationMarker {
                SchemaVersion = MarkerSchemaVersion,
                Phase = CompletedPhase,
                SourceSha256 = pending.SourceSha256,
                DestinationSha256 = pending.DestinationSha256,
                GenerationId = pending.GenerationId
            };
        }

        /// <summary>
        /// Returns null for a valid marker and an error message otherwise, as the validator handed
        /// to the marker file.
        /// </summary>
        private static string ValidateMarker(LicenseStateLocationMarker marker) {
            if (marker == null ||
                marker.SchemaVersion != MarkerSchemaVersion ||
                (!string.Equals(marker.Phase, PendingPhase, StringComparison.Ordinal) &&
                 !string.Equals(marker.Phase, CompletedPhase, StringComparison.Ordinal)) ||
                !IsSha256(marker.SourceSha256) ||
                !IsSha256(marker.DestinationSha256) ||
                !IsGenerationId(marker.GenerationId)) {
                return "License location migration marker is invalid.";
            }
            return null;
        }

        /// <summary>
        /// Accepts exactly 64 lowercase hex characters; an uppercase digest or a 63-character
        /// string is rejected.
        /// </summary>
        private static bool IsSha256(string value) {
            if (value == null || value.Length != 64) {
                return false;
            }
            foreach (char character in value) {
                bool decimalDigit = character >= '0' && character <= '9';
                bool lowercaseHex = character >= 'a' && character <= 'f';
                if (!decimalDigit && !lowercaseHex) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The round trip through ToString("N") rejects uppercase hex, which TryParseExact would
        /// accept, so only the lowercase form that PendingMarker writes is valid.
        /// </summary>
        private static bool IsGenerationId(string value) {
            Guid parsed;
            return value != null &&
                value.Length == 32 &&
                Guid.TryParseExact(value, "N", out parsed) &&
                string.Equals(value, parsed.ToString("N"), StringComparison.Ordinal);
        }

        private static LicenseStateLocationMigrationException Conflict(Exception innerException) {
            return new LicenseStateLocationMigrationException(
                ConflictErrorCode,
                "The old and preserved license identities differ; both copies were preserved.",
                innerException);
        }

        /// <summary>
        /// Shares the conflict error code and differs only in the message.
        /// </summary>
        private static LicenseStateLocationMigrationException MissingDestination(Exception innerException) {
            return new LicenseStateLocationMigrationException(
                ConflictErrorCode,
                "The preserved license required by the migration marker is missing; no license files were changed.",
                innerException);
        }

        private static LicenseStateLocationMigrationException MarkerFailure(Exception innerException) {
            return new LicenseStateLocationMigrationException(
                MarkerErrorCode,
                "The license migration marker is unsupported or corrupt; license files were preserved.",
                innerException);
        }

        /// <summary>
        /// Carries only the digest, because callers compare fingerprints and never keep document
        /// contents.
        /// </summary>
        private sealed class LicenseEvidence {
            internal LicenseEvidence(string sha256) {
                this.Sha256 = sha256;
            }

            internal string Sha256 { get; private set; }
        }

        /// <summary>
        /// Snapshot of the marker that armed completion plus whether the source existed at that
        /// moment, compared against fresh state in CompleteSuccessfulStartupCore.
        /// </summary>
        private sealed class CompletionReceipt {
            internal CompletionReceipt(
                int schemaVersion,
                string phase,
                string sourceSha256,
                string destinationSha256,
                string generationId,
                bool sourceExists) {
                this.SchemaVersion = schemaVersion;
                this.Phase = phase;
                this.SourceSha256 = sourceSha256;
                this.DestinationSha256 = destinationSha256;
                this.GenerationId = generationId;
                this.SourceExists = sourceExists;
            }

            internal int SchemaVersion { get; private set; }
            internal string Phase { get; private set; }
            internal string SourceSha256 { get; private set; }
            internal string DestinationSha256 { get; private set; }
            internal string GenerationId { get; private set; }
            internal bool SourceExists { get; private set; }
        }
    }
}
