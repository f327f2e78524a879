/*
 * Keeps the service executable in a fixed directory under the backend's Program Files path. It
 * plans and stages an install or update, commits a staged copy, and swaps the installed binary
 * through a backup. It can also roll a swap back, and it deletes or verifies the owned files. Each
 * step re-observes its paths through the injected backend and accepts only single-link,
 * non-reparse regular files that report the required product name, the x64 flag, a canonical
 * version and a lowercase SHA-256. The staged, backup and rejected names share one 32-digit GUID
 * suffix, so the code maps between them without extra state. Update swaps run BackupInstalled,
 * InstallReplacement, CompleteUpdate; rollback runs RetainReplacement, RestorePrevious,
 * CompleteRollback; each step needs the files left by the one before.
 */
using System;
using System.IO;
using System.Security;

namespace UsbReadOnlyGuard
{
    internal sealed class InstalledServiceFiles : IInstalledServiceFiles
    {
        /// <summary>
        /// RequireProductFile compares every checked binary's reported product name to this value
        /// with an ordinal comparison.
        /// </summary>
        internal const string RequiredProductName = "数据取证USB只读保护器";
        /// <summary>
        /// Every observation, copy, move, delete and directory creation goes through this backend,
        /// so tests can replace the whole filesystem.
        /// </summary>
        private readonly IInstalledServiceFileBackend backend;
        /// <summary>
        /// Only its Exists flag is read here, to decide whether an install directory is owned.
        /// </summary>
        private readonly IServiceInstallStateStore installState;
        /// <summary>
        /// Supplies the GUID text for new staged names. NewStagedPath rejects anything that is not
        /// the exact lowercase "N" form.
        /// </summary>
        private readonly IServiceGuidSource guids;
        /// <summary>
        /// These three paths are computed once in the constructor and are already canonical. Later
        /// checks compare against them with ordinal equality.
        /// </summary>
        private readonly string programFiles;
        private readonly string installDirectory;
        private readonly string installedPath;
        /// <summary>
        /// Uses the Windows backend and the default GUID source. Paths are still validated by the
        /// injecting constructor it chains to.
        /// </summary>
        internal InstalledServiceFiles(
            IServiceInstallStateStore installState)
            : this(new WindowsInstalledServiceFileBackend(), installState,
                new ServiceGuidSource())
        {
        }

        /// <summary>
        /// Any null dependency throws ArgumentNullException before any path is derived.
        /// </summary>
        internal InstalledServiceFiles(
            IInstalledServiceFileBackend backend,
            IServiceInstallStateStore installState,
            IServiceGuidSource guids)
        {
            if (backend == null)
            {
                throw new ArgumentNullException("backend");
            }

            if (installState == null)
            {
                throw new ArgumentNullException("installState");
            }

            if (guids == null)
            {
                throw new ArgumentNullException("guids");
            }

            this.backend = backend;
            this.installState = installState;
            this.guids = guids;
            // If the backend reports a Program Files path that is not rooted, trimmed and already
            // in full form, construction fails with SecurityException.
            programFiles = RequireCanonicalPath(backend.ProgramFilesPath);
            // The directory and executable names are fixed, so the installed path is always a
            // direct child of the install directory.
            installDirectory = RequireCanonicalPath(
                Path.Combine(programFiles, "TALRANO_TalveDex_USBRO_"));
            installedPath = RequireCanonicalPath(
                Path.Combine(installDirectory,
                    "数据取证USB只读保护器.exe"));
        }

        /// <summary>
        /// Validates a fresh install without writing anything. The source, the Program Files chain,
        /// the absence of the install directory and the absence of an ownership record are all
        /// checked. The returned plan records the hash and version that staging must later match.
        /// </summary>
        public PlannedServiceInstall PlanInstall(string sourceExecutable,
            string expectedProductVersion)
        {
            // The version must round-trip through System.Version. "1.2.3" passes, but "01.2.3"
            // becomes "1.2.3" and fails, and " 1.2" fails the trim test.
            if (!IsCanonicalVersion(expectedProductVersion))
            {
                throw new ArgumentException(
                    "Expected product version is invalid.",
                    "expectedProductVersion");
            }

            string source = RequireCanonicalPath(sourceExecutable);
            // Each ancestor of the source, up to and including its folder, must be a real
            // directory whose final path matches the name used.
            ValidateExistingComponents(Path.GetDirectoryName(source), true);
            // A null expected hash means any well-formed hash is accepted. The hash observed here
            // is what the plan pins.
            ServiceFileObservation sourceObservation =
                RequireProductFile(source, expectedProductVersion, null);
            ValidateExistingComponents(programFiles, true);
            if (backend.Observe(installDirectory).Exists)
            {
                throw new SecurityException(
                    "The installation directory already exists.");
            }

            if (installState.Exists)
            {
                throw new SecurityException(
                    "Service installation ownership already exists.");
            }

            // A new GUID name is drawn per plan. Both it and the final installed path must be
            // absent, with a null observation counting as a failure.
            string staged = NewStagedPath();
            RequireMissing(staged);
            RequireMissing(installedPath);
            return new PlannedServiceInstall
            {
                SourcePath = source,
                InstallDirectoryPath = installDirectory,
                InstalledPath = installedPath,
                StagedPath = staged,
                Sha256 = sourceObservation.Sha256,
                ProductVersion = sourceObservation.ProductVersion
            };
        }

        /// <summary>
        /// Same checks as PlanInstall, except the install directory must already exist and carry
        /// the required security. The ownership record and the installed path are not consulted.
        /// </summary>
        public PlannedServiceInstall PlanUpdate(string sourceExecutable,
            string expectedProductVersion)
        {
            if (!IsCanonicalVersion(expectedProductVersion))
            {
                throw new ArgumentException(
                    "Expected product version is invalid.",
                    "expectedProductVersion");
            }

            string source = RequireCanonicalPath(sourceExecutable);
            ValidateExistingComponents(Path.GetDirectoryName(source), true);
            ServiceFileObservation sourceObservation =
                RequireProductFile(source, expectedProductVersion, null);
            ValidateExistingComponents(programFiles, true);
            // For the install directory, RequireDirectory also demands HasRequiredSecurity.
            RequireDirectory(backend.Observe(installDirectory), installDirectory);
            string staged = NewStagedPath();
            RequireMissing(staged);
            return new PlannedServiceInstall
            {
                SourcePath = source,
                InstallDirectoryPath = installDirectory,
                InstalledPath = installedPath,
                StagedPath = staged,
                Sha256 = sourceObservation.Sha256,
                ProductVersion = sourceObservation.ProductVersion
            };
        }

        /// <summary>
        /// Creates the install directory only when absent, then re-observes it so the checks apply
        /// to what is actually on disk. An existing, passing directory makes a repeated call
        /// succeed without change.
        /// </summary>
        public void PrepareInstallDirectory(PlannedServiceInstall plan)
        {
            RequireInstallPlan(plan);
            ServiceFileObservation directory = backend.Observe(installDirectory);
            if (!directory.Exists)
            {
                backend.CreateSecureDirectory(installDirectory);
                directory = backend.Observe(installDirectory);
            }

            RequireDirectory(directory, installDirectory);
        }

        /// <summary>
        /// Copies the planned source to the plan's staged name. If that name already exists from an
        /// earlier attempt, it is accepted only when its version and hash match the plan, and no
        /// second copy is made.
        /// </summary>
        public StagedServiceBinary StageInstall(PlannedServiceInstall plan)
        {
            RequireInstallPlan(plan);
            RequireDirectory(backend.Observe(installDirectory), installDirectory);
            if (backend.Observe(plan.StagedPath).Exists)
            {
                ServiceFileObservation existing = RequireProductFile(
                    plan.StagedPath,
                    plan.ProductVersion,
                    plan.Sha256);
                return new StagedServiceBinary
                {
                    StagedPath = plan.StagedPath,
                    Sha256 = existing.Sha256,
                    ProductVersion = existing.ProductVersion
                };
            }

            // The source is validated again at copy time because it may have changed since
            // planning. Its hash must still equal the plan's.
            ValidateExistingComponents(Path.GetDirectoryName(plan.SourcePath), true);
            ServiceFileObservation source = RequireProductFile(
                plan.SourcePath,
                plan.ProductVersion,
                plan.Sha256);
            // The backend receives the identity observed just now along with the path and target.
            backend.CopySourceToNew(plan.SourcePath, source.Identity,
                plan.StagedPath);
            // The new copy is re-read, and it must hash to the plan's value before a staged model
            // is returned.
            ServiceFileObservation staged = RequireProductFile(
                plan.StagedPath,
                plan.ProductVersion,
                plan.Sha256);
            return new StagedServiceBinary
            {
                StagedPath = plan.StagedPath,
                Sha256 = staged.Sha256,
                ProductVersion = staged.ProductVersion
            };
        }

        /// <summary>
        /// Runs the same checks and copy as StageInstall, step for step, and returns the same kind
        /// of staged model.
        /// </summary>
        public StagedServiceBinary Stage(PlannedServiceInstall plan)
        {
            RequireInstallPlan(plan);
            RequireDirectory(backend.Observe(installDirectory), installDirectory);
            if (backend.Observe(plan.StagedPath).Exists)
            {
                ServiceFileObservation existing = RequireProductFile(
                    plan.StagedPath,
                    plan.ProductVersion,
                    plan.Sha256);
                return new StagedServiceBinary
                {
                    StagedPath = plan.StagedPath,
                    Sha256 = existing.Sha256,
                    ProductVersion = existing.ProductVersion
                };
            }

            ValidateExistingComponents(Path.GetDirectoryName(plan.SourcePath), true);
            ServiceFileObservation source = RequireProductFile(
                plan.SourcePath,
                plan.ProductVersion,
                plan.Sha256);
            backend.CopySourceToNew(plan.SourcePath, source.Identity,
                plan.StagedPath);
            ServiceFileObservation staged = RequireProductFile(
                plan.StagedPath,
                plan.ProductVersion,
                plan.Sha256);
            return new StagedServiceBinary
            {
                StagedPath = plan.StagedPath,
                Sha256 = staged.Sha256,
                ProductVersion = staged.ProductVersion
            };
        }

        /// <summary>
        /// Plans and stages in one call. The existence of the install directory must agree with the
        /// ownership record: a directory with no record, or a record with no directory, throws.
        /// </summary>
        public StagedServiceBinary Stage(string sourceExecutable,
            string expectedProductVersion)
        {
            if (!IsCanonicalVersion(expectedProductVersion))
            {
                throw new ArgumentException(
                    "Expected product version is invalid.",
                    "expectedProductVersion");
            }

            string source = RequireCanonicalPath(sourceExecutable);
            ValidateExistingComponents(Path.GetDirectoryName(source), true);
            ServiceFileObservation sourceObservation =
                RequireProductFile(source, expectedProductVersion, null);
            ValidateExistingComponents(programFiles, true);
            ServiceFileObservation directory = backend.Observe(installDirectory);
            // An existing directory is usable only when the store says the installation is owned,
            // and it must still pass the directory checks.
            if (directory.Exists)
            {
                if (!installState.Exists)
                {
                    throw new SecurityException(
                        "The installation directory is not owned.");
                }

                RequireDirectory(directory, installDirectory);
            }
            else
            {
                if (installState.Exists)
                {
                    throw new SecurityException(
                        "The owned installation directory is missing.");
                }

                // The directory is created only when neither it nor an ownership record exists,
                // then re-observed and checked.
                backend.CreateSecureDirectory(installDirectory);
                directory = backend.Observe(installDirectory);
                RequireDirectory(directory, installDirectory);
            }

            string staged = NewStagedPath();
            RequireMissing(staged);
            // The copy must hash to the source hash observed above, so a source that changes
            // between observation and copy makes this call throw.
            backend.CopySourceToNew(source, sourceObservation.Identity, staged);
            ServiceFileObservation copied = RequireProductFile(
                staged,
                expectedProductVersion,
                sourceObservation.Sha256);
            return new StagedServiceBinary
            {
                StagedPath = staged,
                Sha256 = copied.Sha256,
                ProductVersion = copied.ProductVersion
            };
        }

        /// <summary>
        /// Builds "stage-&lt;32 hex&gt;.exe" in the install directory, 42 characters, which
        /// IsControlledPath accepts for the "stage-" prefix. The GUID text must parse as "N", be
        /// non-empty and equal its own lowercase "N" rendering, so uppercase or braced forms throw.
        /// </summary>
        private string NewStagedPath()
        {
            string guid = guids.NewGuidN();
            Guid parsed;
            if (guid == null || !Guid.TryParseExact(guid, "N", out parsed) ||
                parsed == Guid.Empty ||
                !string.Equals(guid, parsed.ToString("N"),
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service staging identifier is invalid.");
            }

            return Path.Combine(installDirectory, "stage-" + guid + ".exe");
        }

        /// <summary>
        /// Moves a staged binary into the empty installed path. If the installed file already
        /// exists, it is treated as an earlier commit only when it matches the staged hash and
        /// version and the staged file is gone.
        /// </summary>
        public InstalledBinary CommitInstall(StagedServiceBinary staged)
        {
            RequireStagedModel(staged);
            RequireDirectory(backend.Observe(installDirectory), installDirectory);
            if (backend.Observe(installedPath).Exists)
            {
                ServiceFileObservation installed = RequireProductFile(
                    installedPath,
                    staged.ProductVersion,
                    staged.Sha256);
                RequireMissing(staged.StagedPath);
                return ToInstalled(installed);
            }

            ServiceFileObservation stagedObservation = RequireProductFile(
                staged.StagedPath,
                staged.ProductVersion,
                staged.Sha256);
            // The target must be absent before the move, so an existing installed binary is never
            // overwritten here.
            RequireMissing(installedPath);
            // The move carries the staged identity observed just above, together with the paths.
            backend.MoveExact(staged.StagedPath, stagedObservation.Identity,
                installedPath);
            ServiceFileObservation result = RequireProductFile(
                installedPath,
                staged.ProductVersion,
                staged.Sha256);
            // After a successful move the staged name must no longer exist.
            if (backend.Observe(staged.StagedPath).Exists)
            {
                throw new SecurityException(
                    "The staged service binary still exists.");
            }

            return ToInstalled(result);
        }

        /// <summary>
        /// Moves the current installed binary to "backup-&lt;guid&gt;.exe", which reuses the staged
        /// file's GUID. The returned swap describes the replacement that should land and the
        /// previous hash. If the backup already exists, an earlier call is assumed to have done the
        /// move, and the backup is only checked against the ownership record.
        /// </summary>
        public ServiceBinarySwap BackupInstalled(StagedServiceBinary staged,
            ServiceInstallState currentOwnership)
        {
            RequireStagedModel(staged);
            RequireOwnership(currentOwnership);
            RequireDirectory(backend.Observe(installDirectory), installDirectory);
            string backup = BackupForStage(staged.StagedPath);
            if (backend.Observe(backup).Exists)
            {
                ServiceFileObservation backupObservation = RequireProductFile(
                    backup,
                    currentOwnership.ProductVersion,
                    currentOwnership.InstalledSha256);
                return new ServiceBinarySwap
                {
                    Installed = new InstalledBinary
                    {
                        Path = installedPath,
                        Sha256 = staged.Sha256,
                        ProductVersion = staged.ProductVersion
                    },
                    BackupPath = backup,
                    PreviousSha256 = backupObservation.Sha256
                };
            }

            ServiceFileObservation installed = RequireProductFile(
                installedPath,
                currentOwnership.ProductVersion,
                currentOwnership.InstalledSha256);
            // The installed file's hash and version are compared to the ownership record before
            // anything moves.
            if (!string.Equals(installed.Sha256,
                    currentOwnership.InstalledSha256, StringComparison.Ordinal) ||
                !string.Equals(installed.ProductVersion,
                    currentOwnership.ProductVersion, StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The installed service binary changed.");
            }

            ServiceFileObservation replacement = RequireProductFile(
                staged.StagedPath,
                staged.ProductVersion,
                staged.Sha256);
            // The replacement must sit on the same volume as the installed binary, so the moves in
            // this swap stay on one volume.
            RequireSameVolume(installed, replacement);
            RequireMissing(backup);
            backend.MoveExact(installedPath, installed.Identity, backup);
            // The moved file must verify under its backup name, and the installed path must then
            // be empty for InstallReplacement.
            RequireProductFile(
                backup,
                currentOwnership.ProductVersion,
                currentOwnership.InstalledSha256);
            if (backend.Observe(installedPath).Exists)
            {
                throw new SecurityException(
                    "The installed service binary was not backed up.");
            }

            return new ServiceBinarySwap
            {
                Installed = new InstalledBinary
                {
                    Path = installedPath,
                    Sha256 = staged.Sha256,
                    ProductVersion = staged.ProductVersion
                },
                BackupPath = backup,
                PreviousSha256 = installed.Sha256
            };
        }

        /// <summary>
        /// Moves the staged replacement into the installed path that BackupInstalled emptied. The
        /// backup must verify against ownership first, so the previous binary is known to be kept
        /// before the replacement lands.
        /// </summary>
        public ServiceBinarySwap InstallReplacement(
            StagedServiceBinary staged,
            ServiceInstallState currentOwnership,
            ServiceBinarySwap swap)
        {
            RequireStagedModel(staged);
            RequireOwnership(currentOwnership);
            RequireSwapModel(swap);
            ServiceFileObservation backup = RequireProductFile(
                swap.BackupPath,
                currentOwnership.ProductVersion,
                currentOwnership.InstalledSha256);
            // An installed file that already matches the staged hash, with the staged name gone,
            // means an earlier call finished. The swap is returned without moving again.
            if (backend.Observe(installedPath).Exists)
            {
                ServiceFileObservation installed = RequireProductFile(
                    installedPath,
                    staged.ProductVersion,
                    staged.Sha256);
                RequireMissing(staged.StagedPath);
                RequireSameVolume(installed, backup);
                return new ServiceBinarySwap
                {
                    Installed = ToInstalled(installed),
                    BackupPath = swap.BackupPath,
                    PreviousSha256 = swap.PreviousSha256
                };
            }

            // The replacement must still match the staged hash and share the backup's volume
            // before it is moved.
            ServiceFileObservation replacement = RequireProductFile(
                staged.StagedPath,
                staged.ProductVersion,
                staged.Sha256);
            RequireSameVolume(replacement, backup);
            backend.MoveExact(staged.StagedPath, replacement.Identity,
                installedPath);
            ServiceFileObservation result = RequireProductFile(
                installedPath,
                staged.ProductVersion,
                staged.Sha256);
            // A staged file still present after the move throws.
            RequireMissing(staged.StagedPath);
            return new ServiceBinarySwap
            {
                Installed = ToInstalled(result),
                BackupPath = swap.BackupPath,
                PreviousSha256 = swap.PreviousSha256
            };
        }

        /// <summary>
        /// Finishes an update by deleting the backup, after confirming the installed path holds the
        /// replacement. A missing backup returns quietly, so a repeated call succeeds.
        /// </summary>
        public void CompleteUpdate(ServiceBinarySwap swap)
        {
            RequireSwapModel(swap);
            ServiceFileObservation installed = RequireProductFile(
                swap.Installed.Path,
                swap.Installed.ProductVersion,
                swap.Installed.Sha256);
            ServiceFileObservation backup = backend.Observe(swap.BackupPath);
            if (backup == null || !backup.Exists)
            {
                return;
            }

            // Passing null as the version accepts any canonical version, so only the hash recorded
            // in the swap ties the backup to the previous binary.
            ServiceFileObservation backupObservation = RequireProductFile(
                swap.BackupPath,
                null,
                swap.PreviousSha256);
            if (!string.Equals(backupObservation.Sha256, swap.PreviousSha256,
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service backup digest changed.");
            }

            RequireSameVolume(installed, backupObservation);
            // Deletion is checked afterwards by observing the path again; a surviving backup
            // throws.
            backend.DeleteExact(swap.BackupPath, backupObservation.Identity);
            if (backend.Observe(swap.BackupPath).Exists)
            {
                throw new SecurityException(
                    "The service backup was not deleted.");
            }
        }

        /// <summary>
        /// First rollback step. It moves the installed replacement to the "stage-" name derived
        /// from the backup's GUID, which frees the installed path for the previous binary. If that
        /// rejected name already exists, an earlier call is assumed to have done the move, and the
        /// file is only checked.
        /// </summary>
        public void RetainReplacement(ServiceBinarySwap swap)
        {
            RequireSwapModel(swap);
            string rejected = StageForBackup(swap.BackupPath);
            if (backend.Observe(rejected).Exists)
            {
                RequireProductFile(
                    rejected,
                    swap.Installed.ProductVersion,
                    swap.Installed.Sha256);
                return;
            }

            // Both the installed replacement and the backup must verify, and they must share a
            // volume, before the replacement is moved aside.
            ServiceFileObservation installed = RequireProductFile(
                swap.Installed.Path,
                swap.Installed.ProductVersion,
                swap.Installed.Sha256);
            ServiceFileObservation backup = RequireProductFile(
                swap.BackupPath,
                null,
                swap.PreviousSha256);
            RequireMissing(rejected);
            RequireSameVolume(installed, backup);
            backend.MoveExact(installedPath, installed.Identity, rejected);
            RequireProductFile(
                rejected,
                swap.Installed.ProductVersion,
                swap.Installed.Sha256);
            // The installed path must end empty so RestorePrevious can move the backup into it.
            RequireMissing(installedPath);
        }

        /// <summary>
        /// Moves the backup back into the installed path. An installed file already there counts as
        /// a finished earlier call only when it has the previous hash, the backup is gone and the
        /// rejected replacement is present.
        /// </summary>
        public void RestorePrevious(ServiceBinarySwap swap)
        {
            RequireSwapModel(swap);
            string rejected = StageForBackup(swap.BackupPath);
            if (backend.Observe(installedPath).Exists)
            {
                RequireProductFile(installedPath, null, swap.PreviousSha256);
                RequireMissing(swap.BackupPath);
                RequireProductFile(
                    rejected,
                    swap.Installed.ProductVersion,
                    swap.Installed.Sha256);
                return;
            }

            // The rejected copy must exist under the stage name, so RetainReplacement has to run
            // before this step.
            ServiceFileObservation replacement = RequireProductFile(
                rejected,
                swap.Installed.ProductVersion,
                swap.Installed.Sha256);
            ServiceFileObservation backup = RequireProductFile(
                swap.BackupPath,
                null,
                swap.PreviousSha256);
            RequireSameVolume(replacement, backup);
            backend.MoveExact(swap.BackupPath, backup.Identity, installedPath);
            RequireProductFile(installedPath, null, swap.PreviousSha256);
            RequireMissing(swap.BackupPath);
        }

        /// <summary>
        /// Final rollback step. The installed path must hold the previous hash, and the rejected
        /// replacement is then deleted. A missing rejected file returns quietly.
        /// </summary>
        public void CompleteRollback(ServiceBinarySwap swap)
        {
            RequireSwapModel(swap);
            ServiceFileObservation installed = RequireProductFile(
                swap.Installed.Path,
                null,
                swap.PreviousSha256);
            string rejected = StageForBackup(swap.BackupPath);
            ServiceFileObservation rejectedObservation = backend.Observe(rejected);
            if (rejectedObservation == null || !rejectedObservation.Exists)
            {
                return;
            }

            ServiceFileObservation rejectedChecked = RequireProductFile(
                rejected,
                swap.Installed.ProductVersion,
                swap.Installed.Sha256);
            // The rejected file must share the installed file's volume before it is deleted.
            RequireSameVolume(installed, rejectedChecked);
            backend.DeleteExact(rejected, rejectedChecked.Identity);
            if (backend.Observe(rejected).Exists)
            {
                throw new SecurityException(
                    "The rolled-back service binary was not deleted.");
            }
        }

        /// <summary>
        /// Removes the owned binary and then its directory. When both are absent there is nothing
        /// to do. A binary with no directory throws.
        /// </summary>
        public void DeleteOwned(ServiceInstallState ownership)
        {
            RequireOwnership(ownership);
            ServiceFileObservation directory = backend.Observe(installDirectory);
            ServiceFileObservation binary = backend.Observe(installedPath);
            bool directoryExists = directory != null && directory.Exists;
            bool binaryExists = binary != null && binary.Exists;
            if (!directoryExists && !binaryExists)
            {
                return;
            }

            if (!directoryExists)
            {
                throw new SecurityException(
                    "The owned service directory is missing.");
            }

            RequireDirectory(directory, installDirectory);
            if (binaryExists)
            {
                // The binary is deleted only when it matches the ownership record's hash and
                // version, and its absence is confirmed before the directory is removed.
                ServiceFileObservation installed = RequireProductFile(
                    installedPath,
                    ownership.ProductVersion,
                    ownership.InstalledSha256);
                backend.DeleteExact(installedPath, installed.Identity);
                ServiceFileObservation remaining = backend.Observe(installedPath);
                if (remaining != null && remaining.Exists)
                {
                    throw new SecurityException(
                        "The owned service binary was not deleted.");
                }
            }

            // The directory identity observed at the start of the call is passed with the path.
            backend.DeleteEmptyDirectory(installDirectory, directory.Identity);
        }

        /// <summary>
        /// Checks the installed binary against ownership. With no update in flight it must match
        /// the record exactly. During an update, RequireActiveUpdate accepts either side of the
        /// swap.
        /// </summary>
        public InstalledBinary VerifyOwned(ServiceInstallState ownership,
            ProtectionTransaction activeUpdate)
        {
            RequireOwnership(ownership);
            RequireDirectory(backend.Observe(installDirectory), installDirectory);
            // Null expectations apply only the structural and product checks here, because the
            // expected side depends on activeUpdate.
            ServiceFileObservation installed = RequireProductFile(
                installedPath,
                null,
                null);
            if (activeUpdate == null)
            {
                if (!string.Equals(installed.Sha256, ownership.InstalledSha256,
                        StringComparison.Ordinal) ||
                    !string.Equals(installed.ProductVersion,
                        ownership.ProductVersion, StringComparison.Ordinal))
                {
                    throw new SecurityException(
                        "The installed service binary changed.");
                }
            }
            else
            {
                RequireActiveUpdate(activeUpdate, ownership, installed);
            }

            return ToInstalled(installed);
        }

        /// <summary>
        /// Accepts an UpdateService transaction for this installed path when the ownership record
        /// names the previous binary. It also accepts one where the record names the replacement,
        /// but only once the stage is CommitOwnershipAttempted or one of the later stages listed.
        /// The installed file must be one of the two, and any staged or backup leaf that exists
        /// must match its side.
        /// </summary>
        private void RequireActiveUpdate(ProtectionTransaction transaction,
            ServiceInstallState ownership, ServiceFileObservation installed)
        {
            if (transaction.Operation !=
                    ProtectionTransitionOperation.UpdateService ||
                transaction.ServiceUpdate == null ||
                !string.Equals(transaction.ServiceUpdate.InstalledPath,
                    installedPath, StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The active service update ownership is invalid.");
            }

            ServiceUpdateState update = transaction.ServiceUpdate;
            // previousOwned means the ownership record still describes the binary being replaced.
            bool previousOwned =
                string.Equals(update.PreviousSha256,
                    ownership.InstalledSha256, StringComparison.Ordinal) &&
                string.Equals(update.PreviousVersion,
                    ownership.ProductVersion, StringComparison.Ordinal);
            bool replacementOwned =
                string.Equals(update.ReplacementSha256,
                    ownership.InstalledSha256, StringComparison.Ordinal) &&
                string.Equals(update.ReplacementVersion,
                    ownership.ProductVersion, StringComparison.Ordinal);
            // These stages mark the point at which ownership may already have been moved to the
            // replacement.
            bool replacementWasOwned =
                update.Stage ==
                    ServiceUpdateStage.CommitOwnershipAttempted ||
                update.Stage ==
                    ServiceUpdateStage.DeleteBackupAttempted ||
                update.Stage ==
                    ServiceUpdateStage.RollbackStopAttempted ||
                update.Stage ==
                    ServiceUpdateStage.RollbackRetainReplacementAttempted ||
                update.Stage ==
                    ServiceUpdateStage.RollbackRestorePreviousAttempted ||
                update.Stage ==
                    ServiceUpdateStage.RollbackReplaceAttempted ||
                update.Stage ==
                    ServiceUpdateStage.ReverseOwnershipCasAttempted ||
                update.Stage ==
                    ServiceUpdateStage.RollbackStartAttempted ||
                update.Stage ==
                    ServiceUpdateStage.DeleteRolledBackStageAttempted ||
                update.Stage ==
                    ServiceUpdateStage.Completed;
            // For example, ownership equal to the replacement hash at CommitOwnershipAttempted
            // passes, while the same ownership at an earlier stage throws.
            if (!previousOwned && (!replacementWasOwned || !replacementOwned))
            {
                throw new SecurityException(
                    "The active service update ownership is invalid.");
            }

            bool installedPrevious =
                string.Equals(installed.Sha256, update.PreviousSha256,
                    StringComparison.Ordinal) &&
                string.Equals(installed.ProductVersion,
                    update.PreviousVersion, StringComparison.Ordinal);
            bool installedReplacement =
                string.Equals(installed.Sha256, update.ReplacementSha256,
                    StringComparison.Ordinal) &&
                string.Equals(installed.ProductVersion,
                    update.ReplacementVersion, StringComparison.Ordinal);
            if (!installedPrevious && !installedReplacement)
            {
                throw new SecurityException(
                    "The active service update binary is unknown.");
            }

            // Leaves are optional because each stage of a swap moves or deletes some of them. Only
            // those present are checked.
            ValidateOptionalUpdateLeaf(update.StagedPath,
                update.ReplacementSha256, update.ReplacementVersion);
            if (update.BackupPath != null)
            {
                ValidateOptionalUpdateLeaf(update.BackupPath,
                    update.PreviousSha256, update.PreviousVersion);
            }
        }

        /// <summary>
        /// Returns without checking when the path is absent. An existing path must match the given
        /// hash and version.
        /// </summary>
        private void ValidateOptionalUpdateLeaf(string path, string hash,
            string version)
        {
            if (!backend.Observe(path).Exists)
            {
                return;
            }

            RequireProductFile(path, version, hash);
        }

        /// <summary>
        /// Adds product checks to the regular-file checks: name, x64, canonical version and
        /// lowercase hash. A null expected version or hash skips that single comparison. Because
        /// &amp;&amp; binds tighter than ||, each "expected != null &amp;&amp; mismatch" forms one
        /// clause.
        /// </summary>
        private ServiceFileObservation RequireProductFile(string path,
            string expectedVersion, string expectedHash)
        {
            ServiceFileObservation observation = RequireRegularFile(path);
            if (!string.Equals(observation.ProductName,
                    RequiredProductName, StringComparison.Ordinal) ||
                !observation.IsX64 ||
                !IsCanonicalVersion(observation.ProductVersion) ||
                expectedVersion != null &&
                !string.Equals(observation.ProductVersion, expectedVersion,
                    StringComparison.Ordinal) || !IsLowerSha256(observation.Sha256) ||
                expectedHash != null &&
                !string.Equals(observation.Sha256, expectedHash,
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service binary metadata is invalid.");
            }

            return observation;
        }

        private ServiceFileObservation RequireRegularOwnedLeaf(string path)
        {
            string checkedPath = RequireCanonicalPath(path);
            if (!string.Equals(Path.GetDirectoryName(checkedPath),
                    installDirectory, StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service file path is outside the installation directory.");
            }

            return RequireRegularFile(checkedPath);
        }

        /// <summary>
        /// Canonicalizes the path first, so a malformed path throws before any observation is made.
        /// </summary>
        private ServiceFileObservation RequireRegularFile(string path)
        {
            string checkedPath = RequireCanonicalPath(path);
            ServiceFileObservation observation = backend.Observe(checkedPath);
            RequireRegular(observation, checkedPath);
            return observation;
        }

        /// <summary>
        /// Walks from the volume root down through each component, for example "C:\" and then
        /// "C:\Program Files". Every step must exist and pass the directory checks, so a reparse
        /// point or a redirected final path anywhere on the chain throws.
        /// </summary>
        private void ValidateExistingComponents(string path,
            bool requireLeafDirectory)
        {
            string checkedPath = RequireCanonicalPath(path);
            string root = Path.GetPathRoot(checkedPath);
            string current = root;
            ServiceFileObservation rootObservation =
                backend.Observe(current);
            RequireDirectory(rootObservation, current);
            // The remainder after the root is split on both separators, and empty entries are
            // dropped.
            string remainder = checkedPath.Substring(root.Length);
            string[] parts = remainder.Split(
                new char[] { Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                current = Path.Combine(current, part);
                ServiceFileObservation observation = backend.Observe(current);
                if (!observation.Exists)
                {
                    throw new SecurityException(
                        "A service path component is missing.");
                }

                RequireDirectory(observation, current);
            }
        }

        /// <summary>
        /// A directory must exist, not be a reparse point, have a non-default identity on the
        /// observed volume, and resolve to the expected final path. For a non-root directory the
        /// parent's final path and volume must also match. Only the install directory is also
        /// required to report HasRequiredSecurity.
        /// </summary>
        private void RequireDirectory(ServiceFileObservation observation,
            string expectedPath)
        {
            string expectedParent = Path.GetDirectoryName(expectedPath);
            // A root such as "C:\" has no parent, so the parent checks are skipped for it.
            bool expectedRoot = string.Equals(Path.GetPathRoot(expectedPath),
                expectedPath, StringComparison.Ordinal);
            if (observation == null || !observation.Exists ||
                !observation.IsDirectory || observation.IsReparsePoint ||
                observation.Identity.Equals(default(ServiceFileIdentity)) ||
                !string.Equals(observation.VolumeIdentity,
                    observation.Identity.Volume, StringComparison.Ordinal) ||
                !expectedRoot && (!SamePath(observation.ParentFinalPath,
                    expectedParent) ||
                observation.ParentIdentity.Equals(default(ServiceFileIdentity)) ||
                !string.Equals(observation.ParentIdentity.Volume,
                    observation.VolumeIdentity, StringComparison.Ordinal)) ||
                SamePath(expectedPath, installDirectory) &&
                !observation.HasRequiredSecurity ||
                !SamePath(observation.FinalPath, expectedPath))
            {
                throw new SecurityException(
                    "The service directory identity is invalid.");
            }
        }

        /// <summary>
        /// Accepts a file only when it exists, is not a directory or reparse point, and has exactly
        /// one link, so hard-linked files are refused. It must also have non-default file and
        /// parent identities on one volume, and final and parent paths equal to those expected.
        /// </summary>
        private static void RequireRegular(ServiceFileObservation observation,
            string expectedPath)
        {
            if (observation == null || !observation.Exists ||
                observation.IsDirectory || observation.IsReparsePoint ||
                observation.NumberOfLinks != 1 ||
                observation.Identity.Equals(default(ServiceFileIdentity)) ||
                observation.ParentIdentity.Equals(
                    default(ServiceFileIdentity)) ||
                !string.Equals(observation.VolumeIdentity,
                    observation.Identity.Volume, StringComparison.Ordinal) ||
                !string.Equals(observation.ParentIdentity.Volume,
                    observation.VolumeIdentity, StringComparison.Ordinal) ||
                !SamePath(observation.FinalPath, expectedPath) ||
                !SamePath(observation.ParentFinalPath,
                    Path.GetDirectoryName(expectedPath)))
            {
                throw new SecurityException(
                    "The service file identity is invalid.");
            }
        }

        /// <summary>
        /// A null observation throws as well, so absence counts only when the backend positively
        /// reports it.
        /// </summary>
        private void RequireMissing(string path)
        {
            ServiceFileObservation observation = backend.Observe(path);
            if (observation == null || observation.Exists)
            {
                throw new SecurityException(
                    "The controlled service file already exists.");
            }
        }

        /// <summary>
        /// The record must use schema 1, the canonical service name and this installed path. It
        /// also needs a lowercase hash, a canonical version, and a UTC InstalledUtc with positive
        /// ticks.
        /// </summary>
        private void RequireOwnership(ServiceInstallState ownership)
        {
            if (ownership == null || ownership.SchemaVersion != 1 ||
                !string.Equals(ownership.ServiceName,
                    UsbProtectionWindowsService.CanonicalServiceName,
                    StringComparison.Ordinal) ||
                !string.Equals(ownership.InstalledExecutablePath,
                    installedPath, StringComparison.Ordinal) ||
                !IsLowerSha256(ownership.InstalledSha256) ||
                !IsCanonicalVersion(ownership.ProductVersion) ||
                ownership.InstalledUtc.Ticks <= 0 ||
                ownership.InstalledUtc.Kind != DateTimeKind.Utc)
            {
                throw new SecurityException(
                    "The service installation ownership is invalid.");
            }

            Guid installation;
            // The installation id must be a non-empty GUID written exactly in lowercase hyphenated
            // "D" form, so uppercase or braced text fails.
            if (!Guid.TryParseExact(ownership.InstallationId, "D", out installation) ||
                installation == Guid.Empty ||
                !string.Equals(ownership.InstallationId,
                    installation.ToString("D"), StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service installation ownership is invalid.");
            }
        }

        /// <summary>
        /// Checks the staged model's fields without touching the disk. The path must be a
        /// controlled "stage-" name in the install directory.
        /// </summary>
        private void RequireStagedModel(StagedServiceBinary staged)
        {
            if (staged == null ||
                !IsControlledPath(staged.StagedPath, "stage-") ||
                !IsLowerSha256(staged.Sha256) ||
                !IsCanonicalVersion(staged.ProductVersion))
            {
                throw new SecurityException(
                    "The staged service binary is invalid.");
            }
        }

        /// <summary>
        /// The source path must already be canonical; a non-canonical value makes
        /// RequireCanonicalPath throw rather than return false. The other paths must equal this
        /// instance's own.
        /// </summary>
        private void RequireInstallPlan(PlannedServiceInstall plan)
        {
            if (plan == null ||
                !string.Equals(plan.SourcePath,
                    RequireCanonicalPath(plan.SourcePath),
                    StringComparison.Ordinal) ||
                !string.Equals(plan.InstallDirectoryPath, installDirectory,
                    StringComparison.Ordinal) ||
                !string.Equals(plan.InstalledPath, installedPath,
                    StringComparison.Ordinal) ||
                !IsControlledPath(plan.StagedPath, "stage-") ||
                !IsLowerSha256(plan.Sha256) ||
                !IsCanonicalVersion(plan.ProductVersion))
            {
                throw new SecurityException(
                    "The planned service installation is invalid.");
            }
        }

        /// <summary>
        /// The swap's installed path must be this instance's, and its backup must be a controlled
        /// "backup-" name. Both hashes and the version must be well formed.
        /// </summary>
        private void RequireSwapModel(ServiceBinarySwap swap)
        {
            if (swap == null || swap.Installed == null ||
                !string.Equals(swap.Installed.Path, installedPath,
                    StringComparison.Ordinal) ||
                !IsLowerSha256(swap.Installed.Sha256) ||
                !IsCanonicalVersion(swap.Installed.ProductVersion) ||
                !IsControlledPath(swap.BackupPath, "backup-") ||
                !IsLowerSha256(swap.PreviousSha256))
            {
                throw new SecurityException(
                    "The service binary swap is invalid.");
            }
        }

        /// <summary>
        /// Returns false instead of throwing for paths that are not canonical, except for critical
        /// exceptions. The leaf must sit directly in the install directory and be prefix + 32
        /// lowercase hex + ".exe". For "backup-" that is 7 + 32 + 4 = 43 characters.
        /// </summary>
        private bool IsControlledPath(string path, string prefix)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            string canonical;
            try
            {
                canonical = RequireCanonicalPath(path);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                return false;
            }

            if (!string.Equals(Path.GetDirectoryName(canonical),
                    installDirectory, StringComparison.Ordinal))
            {
                return false;
            }

            string leaf = Path.GetFileName(canonical);
            if (leaf == null || !leaf.StartsWith(prefix, StringComparison.Ordinal) ||
                !leaf.EndsWith(".exe", StringComparison.Ordinal) ||
                leaf.Length != prefix.Length + 32 + 4)
            {
                return false;
            }

            // The 32 characters after the prefix must be a non-empty GUID that re-renders
            // identically in "N" form.
            string identifier = leaf.Substring(prefix.Length, 32);
            Guid parsed;
            return Guid.TryParseExact(identifier, "N", out parsed) &&
                parsed != Guid.Empty &&
                string.Equals(identifier, parsed.ToString("N"),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps "stage-&lt;g&gt;.exe" to "backup-&lt;g&gt;.exe" for the same GUID, after confirming
        /// that the input is a controlled stage name.
        /// </summary>
        private string BackupForStage(string stage)
        {
            if (!IsControlledPath(stage, "stage-"))
            {
                throw new SecurityException(
                    "The staged service path is invalid.");
            }

            return Path.Combine(installDirectory,
                "backup-" + Path.GetFileName(stage).Substring("stage-".Length));
        }

        /// <summary>
        /// The reverse mapping, used in rollback to name the rejected replacement
        /// "stage-&lt;g&gt;.exe" beside its backup.
        /// </summary>
        private string StageForBackup(string backup)
        {
            if (!IsControlledPath(backup, "backup-"))
            {
                throw new SecurityException(
                    "The backup service path is invalid.");
            }

            return Path.Combine(installDirectory,
                "stage-" + Path.GetFileName(backup).Substring("backup-".Length));
        }

        /// <summary>
        /// Compares the volume parts of the two file identities. A null observation also throws.
        /// </summary>
        private static void RequireSameVolume(ServiceFileObservation first,
            ServiceFileObservation second)
        {
            if (first == null || second == null ||
                !string.Equals(first.Identity.Volume,
                    second.Identity.Volume, StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "Service files are not on the same volume.");
            }
        }

        /// <summary>
        /// Reports the path the backend resolved, not the requested path.
        /// </summary>
        private static InstalledBinary ToInstalled(
            ServiceFileObservation observation)
        {
            return new InstalledBinary
            {
                Path = observation.FinalPath,
                Sha256 = observation.Sha256,
                ProductVersion = observation.ProductVersion,
                IsX64 = observation.IsX64
            };
        }

        /// <summary>
        /// A path passes only when it is rooted, has no surrounding whitespace, equals its own
        /// GetFullPath result, and contains no colon after the root. Apart from a bare root, its
        /// leaf name must also pass IsCanonicalWindowsLeafName. For example, "C:\a\..\b" resolves
        /// to "C:\b" and throws.
        /// </summary>
        private static string RequireCanonicalPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
                !string.Equals(path, path.Trim(), StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service file path is invalid.");
            }

            try
            {
                string full = Path.GetFullPath(path);
                string root = Path.GetPathRoot(full);
                int leafOffset = root == null ? 0 : root.Length;
                // leafOffset skips the drive colon in the root, so any later colon, such as a
                // stream suffix, is rejected.
                if (!string.Equals(path, full, StringComparison.Ordinal) ||
                    full.IndexOf(':', leafOffset) >= 0 ||
                    !string.Equals(full, root,
                        StringComparison.Ordinal) &&
                    !SecureAtomicStateFile<ServiceInstallState>.
                        IsCanonicalWindowsLeafName(Path.GetFileName(full)))
                {
                    throw new SecurityException(
                        "The service file path is not canonical.");
                }

                return full;
            }
            catch (SecurityException)
            {
                throw;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                throw new SecurityException(
                    "The service file path is invalid.");
            }
        }

        /// <summary>
        /// Either argument being null gives false, but a non-canonical non-null argument throws
        /// instead of returning false.
        /// </summary>
        private static bool SamePath(string first, string second)
        {
            return first != null && second != null &&
                string.Equals(RequireCanonicalPath(first),
                    RequireCanonicalPath(second), StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts only text that System.Version parses and prints back unchanged. "1.0" passes,
        /// but "1.00" prints as "1.0" and fails.
        /// </summary>
        private static bool IsCanonicalVersion(string value)
        {
            Version version;
            return !string.IsNullOrWhiteSpace(value) &&
                string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
                Version.TryParse(value, out version) &&
                string.Equals(value, version.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Exactly 64 characters from 0-9 and a-f. Uppercase hex is rejected.
        /// </summary>
        private static bool IsLowerSha256(string value)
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

        /// <summary>
        /// These exceptions are rethrown rather than turned into SecurityException or into a false
        /// result.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException ||
                exception is StackOverflowException ||
                exception is System.Threading.ThreadAbortException;
        }
    }
}
