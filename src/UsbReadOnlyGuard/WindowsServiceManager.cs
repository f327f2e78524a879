/*
 * Installs, updates, uninstalls, starts, stops and reports on one Windows service with a fixed
 * name. Each multi-step change is driven by a saved journal, so an interrupted call can be resumed
 * where it stopped or marked for recovery. Install progress lives in its own install journal.
 * Update and uninstall progress share the main journal, which between operations may also hold the
 * active protection record. Every step takes the operation gate lease, reloads the journal and
 * re-verifies ownership (SCM record, ownership state file and installed binary), then saves the
 * next stage before moving on. Runtime version checks run without the lease, so all evidence is
 * checked again after the lease is retaken.
 */
using System;
using System.IO;
using System.Security;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Serves both as the lifecycle manager and as the status reader. Every field is readonly and
    /// set once in the constructor, so all progress between calls lives in the injected stores
    /// rather than in this object.
    /// </summary>
    internal sealed class WindowsServiceManager : IWindowsServiceManager,
        IServiceLifecycleStatusReader
    {
        /// <summary>
        /// Account that every created service runs under; RecordMatches also requires it on any
        /// existing record before that record counts as owned.
        /// </summary>
        internal const string LocalSystemAccount = "LocalSystem";
        /// <summary>
        /// Display name used both when creating the service and when deciding whether an existing
        /// SCM record matches; it is read once, when the type is initialized.
        /// </summary>
        internal static readonly string CanonicalDisplayName =
            ProductIdentity.CurrentService.DisplayName;
        /// <summary>
        /// Leaf file name of the installed executable. It is combined with the Program Files folder
        /// to form the only installed path this class accepts.
        /// </summary>
        internal const string InstalledExecutableName = "\u6570\u636e\u53d6\u8bc1USB\u53ea\u8bfb\u4fdd\u62a4\u5668.exe";

        /// <summary>
        /// Recomputed on every access from the current Program Files folder. The result is the
        /// single path that BuildBinaryCommand, RequireInstalled and IsControlledLeaf accept, so
        /// changing it changes every ownership check at once.
        /// </summary>
        internal static string CanonicalInstalledExecutablePath
        {
            get
            {
                string programFiles = Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles);
                // Throws rather than continue with an empty root, because Path.Combine would then
                // produce a relative path that GetFullPath resolves against the working directory.
                if (string.IsNullOrWhiteSpace(programFiles))
                {
                    throw new InvalidOperationException(
                        "The canonical installation root is unavailable.");
                }

                // GetFullPath normalizes separators and dot segments, so the ordinal comparisons
                // elsewhere always compare against one spelling of the path.
                return Path.GetFullPath(Path.Combine(
                    programFiles,
                    "TALRANO_TalveDex_USBRO_",
                    InstalledExecutableName));
            }
        }

        /// <summary>
        /// Builds the SCM command line only from a path that is already normalized, is exactly the
        /// canonical installed path and contains no quote. For a canonical path P the result is the
        /// quoted P followed by a space and --service. Any other input throws ArgumentException,
        /// including a relative path or one that differs only in letter case.
        /// </summary>
        internal static string BuildBinaryCommand(string installedExecutablePath)
        {
            string canonical = CanonicalInstalledExecutablePath;
            string normalized;
            // GetFullPath throws for null, empty or malformed input. Those failures become
            // ArgumentException, while critical runtime failures propagate unchanged.
            try
            {
                normalized = Path.GetFullPath(installedExecutablePath);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                throw new ArgumentException(
                    "Installed service executable path is invalid.",
                    "installedExecutablePath");
            }

            // Three checks, each sufficient to reject: the input must survive normalization
            // unchanged, must equal the canonical path ordinally, and must hold no double quote
            // that could end the quoted part of the command.
            if (!string.Equals(
                    installedExecutablePath,
                    normalized,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    installedExecutablePath,
                    canonical,
                    StringComparison.Ordinal) ||
                installedExecutablePath.IndexOf('"') >= 0)
            {
                throw new ArgumentException(
                    "Installed service executable path is not canonical.",
                    "installedExecutablePath");
            }

            // Quoting keeps the space in the Program Files path from splitting the command.
            // RecordMatches rebuilds this exact string to compare against the SCM record, so the
            // flag and quoting must stay identical in both places.
            return "\"" + installedExecutablePath + "\" --service";
        }

        /// <summary>
        /// SCM access used to read, create, start, stop and delete the service under its canonical
        /// name.
        /// </summary>
        private readonly IServiceControlBackend services;
        /// <summary>
        /// File operations for planning, staging, committing, backing up, restoring, verifying and
        /// deleting the owned binary.
        /// </summary>
        private readonly IInstalledServiceFiles files;
        /// <summary>
        /// Ownership record tying installation id, service name, installed path, hash and version
        /// together. TryFreshOwnership requires it to exist and validate before any service counts
        /// as owned.
        /// </summary>
        private readonly IServiceInstallStateStore installState;
        /// <summary>
        /// Main journal for update and uninstall transactions. Between operations it may also hold
        /// the active protection record, which BeginUpdateJournal reuses and CompleteJournal
        /// restores.
        /// </summary>
        private readonly IProtectionStateStore journal;
        /// <summary>
        /// Journal used only for install transactions. The two shorter constructors pass the same
        /// store here and as the main journal.
        /// </summary>
        private readonly IProtectionStateStore installJournal;
        /// <summary>
        /// Channel to the running service: it prepares updates and uninstalls and reports the
        /// service's health and version.
        /// </summary>
        private readonly IServiceRuntimeControl runtime;
        private readonly ILocalUpdateSafetyVerifier localSafety;
        /// <summary>
        /// Source of the lease that serializes lifecycle steps across callers; see
        /// AcquireOperation.
        /// </summary>
        private readonly IProtectionOperationGate operationGate;
        private readonly IClock clock;
        /// <summary>
        /// Version handed to PlanInstall and PlanUpdate for new binaries; the constructor rejects
        /// any value that IsCanonicalVersion refuses.
        /// </summary>
        private readonly string productVersion;
        private readonly IStatePathInspector installStatePathInspector;
        private readonly IServiceUpdateJournalEvidenceInspector journalEvidenceInspector;

        /// <summary>
        /// Uses one store for both journals and the file-system inspectors for state paths and
        /// journal evidence.
        /// </summary>
        internal WindowsServiceManager(
            IServiceControlBackend services,
            IInstalledServiceFiles files,
            IServiceInstallStateStore installState,
            IProtectionStateStore journal,
            IServiceRuntimeControl runtime,
            ILocalUpdateSafetyVerifier localSafety,
            IProtectionOperationGate operationGate,
            IClock clock,
            string productVersion)
            : this(
                services,
                files,
                installState,
                journal,
                journal,
                runtime,
                localSafety,
                operationGate,
                clock,
                productVersion,
                new FileSystemStatePathInspector(),
                new FileSystemServiceUpdateJournalEvidenceInspector())
        {
        }

        /// <summary>
        /// Uses one store for both journals, with inspectors supplied by the caller.
        /// </summary>
        internal WindowsServiceManager(
            IServiceControlBackend services,
            IInstalledServiceFiles files,
            IServiceInstallStateStore installState,
            IProtectionStateStore journal,
            IServiceRuntimeControl runtime,
            ILocalUpdateSafetyVerifier localSafety,
            IProtectionOperationGate operationGate,
            IClock clock,
            string productVersion,
            IStatePathInspector installStatePathInspector,
            IServiceUpdateJournalEvidenceInspector journalEvidenceInspector)
            : this(
                services,
                files,
                installState,
                journal,
                journal,
                runtime,
                localSafety,
                operationGate,
                clock,
                productVersion,
                installStatePathInspector,
                journalEvidenceInspector)
        {
        }

        /// <summary>
        /// Takes separate install and main journals, with the default file-system inspectors.
        /// </summary>
        internal WindowsServiceManager(
            IServiceControlBackend services,
            IInstalledServiceFiles files,
            IServiceInstallStateStore installState,
            IProtectionStateStore journal,
            IProtectionStateStore installJournal,
            IServiceRuntimeControl runtime,
            ILocalUpdateSafetyVerifier localSafety,
            IProtectionOperationGate operationGate,
            IClock clock,
            string productVersion)
            : this(
                services,
                files,
                installState,
                journal,
                installJournal,
                runtime,
                localSafety,
                operationGate,
                clock,
                productVersion,
                new FileSystemStatePathInspector(),
                new FileSystemServiceUpdateJournalEvidenceInspector())
        {
        }

        /// <summary>
        /// Full constructor that all others chain to. Every dependency and the version are checked
        /// before any field is assigned, so a failed construction throws and never yields a partly
        /// built manager.
        /// </summary>
        internal WindowsServiceManager(
            IServiceControlBackend services,
            IInstalledServiceFiles files,
            IServiceInstallStateStore installState,
            IProtectionStateStore journal,
            IProtectionStateStore installJournal,
            IServiceRuntimeControl runtime,
            ILocalUpdateSafetyVerifier localSafety,
            IProtectionOperationGate operationGate,
            IClock clock,
            string productVersion,
            IStatePathInspector installStatePathInspector,
            IServiceUpdateJournalEvidenceInspector journalEvidenceInspector)
        {
            if (services == null)
            {
                throw new ArgumentNullException("services");
            }
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }
            if (installState == null)
            {
                throw new ArgumentNullException("installState");
            }
            if (journal == null)
            {
                throw new ArgumentNullException("journal");
            }
            if (installJournal == null)
            {
                throw new ArgumentNullException("installJournal");
            }
            if (runtime == null)
            {
                throw new ArgumentNullException("runtime");
            }
            if (localSafety == null)
            {
                throw new ArgumentNullException("localSafety");
            }
            if (operationGate == null)
            {
                throw new ArgumentNullException("operationGate");
            }
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            // The version must round-trip exactly through System.Version; see IsCanonicalVersion
            // for examples.
            if (!IsCanonicalVersion(productVersion))
            {
                throw new ArgumentException(
                    "Product version is invalid.",
                    "productVersion");
            }
            if (installStatePathInspector == null)
            {
                throw new ArgumentNullException("installStatePathInspector");
            }
            if (journalEvidenceInspector == null)
            {
                throw new ArgumentNullException("journalEvidenceInspector");
            }

            this.services = services;
            this.files = files;
            this.installState = installState;
            this.journal = journal;
            this.installJournal = installJournal;
            this.runtime = runtime;
            this.localSafety = localSafety;
            this.operationGate = operationGate;
            this.clock = clock;
            this.productVersion = productVersion;
            this.installStatePathInspector = installStatePathInspector;
            this.journalEvidenceInspector = journalEvidenceInspector;
        }

        /// <summary>
        /// Reports the lifecycle state without taking the operation gate and without throwing on
        /// non-critical failures. With no SCM record, the service is reported not installed, and
        /// recovery is flagged when an ownership file or install journal is left behind. A record
        /// that fails the ownership checks is reported installed but unowned. A verified record is
        /// reported owned, with recovery flagged while an update is active or an install journal
        /// exists.
        /// </summary>
        public ServiceLifecycleStatus Inspect()
        {
            // Declared outside the try so the catch can tell whether the failure came before or
            // after a record was found.
            ServiceRecord record = null;
            try
            {
                record = services.Read(
                    UsbProtectionWindowsService.CanonicalServiceName);
                if (record == null)
                {
                    return new ServiceLifecycleStatus
                    {
                        Installed = false,
                        Running = false,
                        AutomaticStart = false,
                        InstalledVersion = null,
                        Owned = false,
                        RecoveryRequired = installState.Exists ||
                            installJournal.Exists
                    };
                }

                ServiceInstallState ownership;
                ServiceRecord freshRecord;
                InstalledBinary installed;
                ProtectionTransaction activeUpdate;
                // Only the pass or fail result and the fresh record are used. The binary and the
                // active update are read only to decide the recovery flag.
                if (!TryFreshOwnership(
                        out ownership,
                        out freshRecord,
                        out installed,
                        out activeUpdate))
                {
                    return UnownedStatus(record);
                }

                return OwnedStatus(
                    freshRecord,
                    ownership,
                    activeUpdate != null || installJournal.Exists);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                // A failure after a record was read is reported like an unowned service. A failure
                // before that is reported as not installed but needing recovery.
                return record != null
                    ? UnownedStatus(record)
                    : new ServiceLifecycleStatus
                    {
                        Installed = false,
                        Owned = false,
                        RecoveryRequired = true
                    };
            }
        }

        /// <summary>
        /// Starts or resumes an install. Under the lease, an existing install journal is resumed as
        /// stored, and the sourceExecutable argument is then not used. Otherwise the call refuses
        /// when unexplained install evidence, a service with the canonical name, or live ownership
        /// exists. If it does not refuse, it plans the copy and saves a new journal before the
        /// lease is released. ContinueInstall then runs the stages, taking the lease again for each
        /// pass.
        /// </summary>
        public ServiceLifecycleStatus Install(string sourceExecutable)
        {
            ProtectionTransaction install;
            using (AcquireOperation())
            {
                ProtectionTransaction pending = LoadPendingInstall();
                if (pending != null)
                {
                    install = pending;
                }
                else
                {
                    // LoadPendingInstall has already returned null, so a file that exists but is
                    // not a valid install transaction is unexplained and blocks the install.
                    if (installJournal.Exists)
                    {
                        throw new SecurityException(
                            "Unexpected recovery evidence blocks installation.");
                    }
                    if (services.Read(
                            UsbProtectionWindowsService.CanonicalServiceName)
                        != null)
                    {
                        throw new SecurityException(
                            "The service name is already in use.");
                    }
                    if (installState.Exists)
                    {
                        // A removed service whose owned directory is gone leaves only a stale ownership.
                        ServiceInstallState stale = installState.Load();
                        FileAttributes ignored;
                        // A leftover ownership record is removed only when it validates and its
                        // install directory no longer exists. An invalid record, or a valid one
                        // whose directory is still present, blocks the install.
                        if (ServiceInstallStateValidator.GetError(stale, installStatePathInspector) != null ||
                            installStatePathInspector.TryGetAttributes(
                                Path.GetDirectoryName(stale.InstalledExecutablePath), out ignored))
                        {
                            throw new SecurityException(
                                "Service installation ownership already exists.");
                        }
                        installState.Delete(stale);
                    }

                    PlannedServiceInstall plan = files.PlanInstall(
                        sourceExecutable,
                        productVersion);
                    // The journal is saved before any file is touched, so even a crash right after
                    // this point resumes at DirectoryCreateAttempted with the same planned paths,
                    // hash, installation id and time.
                    install = BeginInstallJournal(plan);
                    installJournal.Save(install);
                }
            }

            // Runs after the lease is released. ContinueInstall takes the lease again and checks
            // that the journal id still matches the one created or adopted here.
            return ContinueInstall(install.Id);
        }

        /// <summary>
        /// Drives the install journal to a terminal status. Ordinary stages run inside
        /// ResumeInstall under one lease per pass. PingAttempted is handled here because the
        /// runtime version check runs without the lease. After that check, the journal, its stage
        /// and the exact service identity are rechecked under a new lease, and only then is
        /// Completed saved.
        /// </summary>
        private ServiceLifecycleStatus ContinueInstall(string expectedInstallId)
        {
            while (true)
            {
                ProtectionTransaction pending = LoadPendingInstall();
                RequireSameInstall(pending, expectedInstallId);
                if (pending.InstallOperation.Stage ==
                    ServiceInstallStage.PingAttempted)
                {
                    // Runs outside the lease so a slow or hanging runtime query does not hold the
                    // gate against other callers.
                    bool running = TryAuthenticateRuntimeVersion(
                        pending.InstallOperation.PlannedVersion);
                    using (AcquireOperation())
                    {
                        ProtectionTransaction current = LoadPendingInstall();
                        RequireSameInstall(current, expectedInstallId);
                        // Another caller may have advanced the journal while the lease was free.
                        // Any change of stage aborts instead of saving over it.
                        if (current.InstallOperation.Stage !=
                            ServiceInstallStage.PingAttempted)
                        {
                            throw new SecurityException(
                                "The service installation stage changed during authentication.");
                        }
                        // Snapshot of the ownership file taken under the lease. It is null when no
                        // file exists, which RequireExactInstalledService rejects.
                        ServiceInstallState expectedOwnership =
                            installState.Exists ? installState.Load() : null;
                        if (!running)
                        {
                            // The service stays installed. Only the install journal is marked for
                            // recovery, and the status reports the version from the ownership
                            // snapshot, if any.
                            return RequireRecovery(current, expectedOwnership);
                        }

                        RequireExactInstalledService(
                            current,
                            expectedOwnership);
                        SaveInstallStage(
                            current,
                            ServiceInstallStage.Completed,
                            TransactionStage.Preparing);
                    }

                    // Loops back so the Completed stage is finished by ResumeInstall under a fresh
                    // lease, which deletes the install journal.
                    continue;
                }

                using (AcquireOperation())
                {
                    ProtectionTransaction current = LoadPendingInstall();
                    RequireSameInstall(current, expectedInstallId);
                    // ResumeInstall returns null only on reaching PingAttempted, which sends the
                    // loop back to the authentication branch above.
                    ServiceLifecycleStatus terminal = ResumeInstall(
                        current,
                        null);
                    if (terminal != null)
                    {
                        return terminal;
                    }
                }
            }
        }

        /// <summary>
        /// Confirms after authentication that three things all describe exactly the install the
        /// journal planned: the live ownership record, the snapshot taken just before it, and the
        /// SCM record. It also requires the service to be running, no update to be active, and an
        /// x64 binary at the planned path with the planned hash and version. Any difference throws
        /// SecurityException, leaving the journal at PingAttempted.
        /// </summary>
        private void RequireExactInstalledService(
            ProtectionTransaction install,
            ServiceInstallState expectedOwnership)
        {
            ServiceInstallState ownership;
            ServiceRecord record;
            InstalledBinary installed;
            ProtectionTransaction activeUpdate;
            RequireFreshOwnership(
                out ownership,
                out record,
                out installed,
                out activeUpdate);

            InstallOperationState planned = install.InstallOperation;
            // Rebuilds the ownership record this install would have created, using the same fields
            // ResumeInstall uses, so SameOwnership can compare against it. InstalledUtc is filled
            // in, but SameOwnership does not compare it.
            ServiceInstallState plannedOwnership = new ServiceInstallState
            {
                SchemaVersion = 1,
                InstallationId = planned.PlannedInstallationId,
                ServiceName = UsbProtectionWindowsService.CanonicalServiceName,
                InstalledExecutablePath = planned.InstalledPath,
                InstalledSha256 = planned.PlannedSha256,
                ProductVersion = planned.PlannedVersion,
                InstalledUtc = planned.PlannedInstalledUtc
            };
            if (activeUpdate != null ||
                !SameOwnership(ownership, plannedOwnership) ||
                expectedOwnership == null ||
                !SameOwnership(expectedOwnership, plannedOwnership) ||
                record.State != ServiceRunState.Running ||
                !installed.IsX64 ||
                !string.Equals(
                    installed.Path,
                    planned.InstalledPath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    installed.Sha256,
                    planned.PlannedSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    installed.ProductVersion,
                    planned.PlannedVersion,
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service installation identity changed during authentication.");
            }
        }

        /// <summary>
        /// Throws unless the transaction is a non-null install carrying install state and the
        /// expected id. It runs after every reload, so a journal that was deleted or replaced by
        /// another install stops the loop.
        /// </summary>
        private static void RequireSameInstall(
            ProtectionTransaction install,
            string expectedInstallId)
        {
            if (install == null ||
                install.Operation !=
                ProtectionTransitionOperation.InstallService ||
                install.InstallOperation == null ||
                !string.Equals(install.Id, expectedInstallId, StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service installation recovery journal changed.");
            }
        }

        /// <summary>
        /// Returns the install transaction, or null when the install journal is absent, empty or
        /// holds another operation. Callers that must tell "absent" from "other content" also check
        /// installJournal.Exists.
        /// </summary>
        private ProtectionTransaction LoadPendingInstall()
        {
            if (!installJournal.Exists)
            {
                return null;
            }

            ProtectionTransaction transaction = installJournal.Load();
            if (transaction == null ||
                transaction.Operation !=
                ProtectionTransitionOperation.InstallService ||
                transaction.InstallOperation == null)
            {
                return null;
            }

            return transaction;
        }

        /// <summary>
        /// Builds a new install transaction in memory; the caller saves it. The protection fields
        /// are neutral (mode Off, configuration versions zero, empty snapshots and lists). The
        /// install part starts at DirectoryCreateAttempted with the plan's paths, hash and version.
        /// The installation id and install time are fixed here and reused by every resume when
        /// building ownership.
        /// </summary>
        private ProtectionTransaction BeginInstallJournal(PlannedServiceInstall plan)
        {
            return new ProtectionTransaction
            {
                Id = Guid.NewGuid().ToString("D"),
                CreatedUtc = clock.UtcNow,
                Stage = TransactionStage.Preparing,
                OfficialOriginal = new RegistryDwordSnapshot(),
                CompatibilityOriginal = new RegistryDwordSnapshot(),
                Disks = new System.Collections.Generic.List<DiskSnapshot>(),
                SchemaVersion = 2,
                Mode = ProtectionMode.Off,
                TargetMode = ProtectionMode.Off,
                Operation = ProtectionTransitionOperation.InstallService,
                SourceConfigurationVersion = 0,
                TargetConfigurationVersion = 0,
                OwnedDevices = new System.Collections.Generic.List<OwnedDeviceState>(),
                ServiceUpdate = null,
                InstallOperation = new InstallOperationState
                {
                    Stage = ServiceInstallStage.DirectoryCreateAttempted,
                    InstallDirectoryPath = plan.InstallDirectoryPath,
                    InstalledPath = plan.InstalledPath,
                    StagedPath = plan.StagedPath,
                    PlannedSha256 = plan.Sha256,
                    PlannedVersion = plan.ProductVersion,
                    DirectoryCreatedByOperation = false,
                    SourcePath = plan.SourcePath,
                    PlannedInstallationId = Guid.NewGuid().ToString("D"),
                    PlannedInstalledUtc = clock.UtcNow
                },
                UninstallStage = ServiceUninstallStage.None
            };
        }

        /// <summary>
        /// Runs the install stages under the caller's lease until a result. Each stage performs its
        /// step and then saves the next stage to the install journal, so a crash repeats at most
        /// the current step. Failures in the forward steps mark recovery. A failed SCM create with
        /// no service present switches into the cleanup stages, which remove files and ownership
        /// and then rethrow the create error. Returns null at PingAttempted so the caller can
        /// authenticate without the lease.
        /// </summary>
        private ServiceLifecycleStatus ResumeInstall(
            ProtectionTransaction transaction,
            Exception terminalFailure)
        {
            InstallOperationState state = transaction.InstallOperation;
            // The plan, staged binary and ownership record are all rebuilt from the journal rather
            // than passed in, so a resumed call uses exactly the values the first call saved.
            PlannedServiceInstall plan = new PlannedServiceInstall
            {
                SourcePath = state.SourcePath,
                InstallDirectoryPath = state.InstallDirectoryPath,
                InstalledPath = state.InstalledPath,
                StagedPath = state.StagedPath,
                Sha256 = state.PlannedSha256,
                ProductVersion = state.PlannedVersion
            };
            StagedServiceBinary staged = new StagedServiceBinary
            {
                StagedPath = state.StagedPath,
                Sha256 = state.PlannedSha256,
                ProductVersion = state.PlannedVersion
            };
            ServiceInstallState ownership = new ServiceInstallState
            {
                SchemaVersion = 1,
                InstallationId = state.PlannedInstallationId,
                ServiceName =
                    UsbProtectionWindowsService.CanonicalServiceName,
                InstalledExecutablePath = state.InstalledPath,
                InstalledSha256 = state.PlannedSha256,
                ProductVersion = state.PlannedVersion,
                InstalledUtc = state.PlannedInstalledUtc
            };

            while (true)
            {
                // Before every stage, the stored journal must still be this install, at this
                // stage, with unchanged paths, hash, version, installation id and install time.
                RequireFreshInstallStage(transaction, state.Stage);
                switch (state.Stage)
                {
                    case ServiceInstallStage.DirectoryCreateAttempted:
                        try
                        {
                            files.PrepareInstallDirectory(plan);
                            // The flag is set on the journal's own state object, so the
                            // SaveInstallStage call below stores it together with the next stage.
                            state.DirectoryCreatedByOperation = true;
                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.StageCopyAttempted,
                                TransactionStage.Preparing);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            // No ownership is passed because none has been created at this point,
                            // so the recovery status carries no version.
                            return RequireRecovery(transaction, null);
                        }
                        break;

                    case ServiceInstallStage.StageCopyAttempted:
                        try
                        {
                            StagedServiceBinary observed = files.StageInstall(plan);
                            // previousHash is null for a fresh install, so only the staged file
                            // name pattern, the hash format and the version are checked.
                            RequireStaged(observed, state.PlannedVersion, null);
                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.CommitInstalledAttempted,
                                TransactionStage.Preparing);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return RequireRecovery(transaction, null);
                        }
                        break;

                    case ServiceInstallStage.CommitInstalledAttempted:
                        try
                        {
                            InstalledBinary installed =
                                files.CommitInstall(staged);
                            // The committed binary must sit at the canonical path with exactly the
                            // planned hash and version before ownership is recorded.
                            RequireInstalled(
                                installed,
                                state.PlannedSha256,
                                state.PlannedVersion);
                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.OwnershipCreateAttempted,
                                TransactionStage.Preparing);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return RequireRecovery(transaction, null);
                        }
                        break;

                    case ServiceInstallStage.OwnershipCreateAttempted:
                        try
                        {
                            // Repeatable on resume: an ownership file that already exists is
                            // accepted only if it equals the planned record; any other content
                            // counts as foreign.
                            if (installState.Exists)
                            {
                                ServiceInstallState current = installState.Load();
                                if (!SameOwnership(current, ownership))
                                {
                                    throw new SecurityException(
                                        "Service installation ownership changed.");
                                }
                            }
                            else
                            {
                                installState.Create(ownership);
                            }

                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.ScmCreateAttempted,
                                TransactionStage.Preparing);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return RequireRecovery(transaction, ownership);
                        }
                        break;

                    case ServiceInstallStage.ScmCreateAttempted:
                        // Reads before creating, so a resume after a successful create does not
                        // try to create the service twice.
                        ServiceRecord created = services.Read(
                            UsbProtectionWindowsService.CanonicalServiceName);
                        // A service that exists while this journal is already marked
                        // RecoveryRequired cannot be attributed to this attempt. It is recorded as
                        // a conflict rather than adopted.
                        if (created != null &&
                            transaction.Stage == TransactionStage.RecoveryRequired)
                        {
                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.ScmConflictObserved,
                                TransactionStage.RecoveryRequired);
                            return RequireRecovery(transaction, ownership);
                        }
                        // A service is created only when none with the canonical name exists.
                        if (created == null)
                        {
                            try
                            {
                                services.Create(ExpectedServiceDefinition(
                                    state.InstalledPath));
                            }
                            catch (Exception exception)
                            {
                                if (IsCritical(exception))
                                {
                                    throw;
                                }

                                // After a failed create, a service that now exists is treated as a
                                // conflict. If none exists, the install unwinds through the
                                // cleanup stages and the create error is rethrown at the end.
                                created = services.Read(
                                    UsbProtectionWindowsService.CanonicalServiceName);
                                if (created != null)
                                {
                                    SaveInstallStage(
                                        transaction,
                                        ServiceInstallStage.ScmConflictObserved,
                                        TransactionStage.RecoveryRequired);
                                    return RequireRecovery(transaction, ownership);
                                }

                                SaveInstallStage(
                                    transaction,
                                    ServiceInstallStage.CleanupFilesAttempted,
                                    TransactionStage.RecoveryRequired);
                                // Held only in memory. If the process stops before cleanup ends, a
                                // later resume reaches CleanupCompleted with no stored error and
                                // returns a not-installed status instead of throwing.
                                terminalFailure = exception;
                                continue;
                            }
                            created = services.Read(
                                UsbProtectionWindowsService.CanonicalServiceName);
                        }

                        // Whether just created or found on resume, the record must match the
                        // expected name, display name, command, account and start settings for
                        // this ownership; otherwise it is recorded as a conflict.
                        if (!RecordMatches(created, ownership))
                        {
                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.ScmConflictObserved,
                                TransactionStage.RecoveryRequired);
                            return RequireRecovery(transaction, ownership);
                        }

                        SaveInstallStage(
                            transaction,
                            ServiceInstallStage.StartAttempted,
                            TransactionStage.Preparing);
                        break;

                    case ServiceInstallStage.StartAttempted:
                        try
                        {
                            // Ownership is verified both before and after the start, so the start
                            // goes only to the owned record and any change during the start is
                            // caught.
                            ServiceRecord exactService = RequireFreshOwnership();
                            services.Start(exactService);
                            RequireFreshOwnership();
                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.PingAttempted,
                                TransactionStage.Preparing);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }
                            return RequireRecovery(transaction, ownership);
                        }
                        break;

                    // Hands control back so ContinueInstall performs the runtime version check
                    // without the lease.
                    case ServiceInstallStage.PingAttempted:
                        return null;

                    // Deletes the install journal and reports the owned service from a fresh SCM
                    // read.
                    case ServiceInstallStage.Completed:
                        CompleteJournal(transaction);
                        return OwnedStatus(
                            services.Read(
                                UsbProtectionWindowsService.CanonicalServiceName),
                            ownership,
                            false);

                    case ServiceInstallStage.ScmConflictObserved:
                        return RequireRecovery(transaction, ownership);

                    case ServiceInstallStage.CleanupFilesAttempted:
                        try
                        {
                            // Reached only after an SCM create failed with no service present, so
                            // the files being removed belong to this install attempt.
                            files.DeleteOwned(ownership);
                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.CleanupOwnershipAttempted,
                                TransactionStage.RecoveryRequired);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return RequireRecovery(transaction, ownership);
                        }
                        break;

                    case ServiceInstallStage.CleanupOwnershipAttempted:
                        try
                        {
                            // Skipped when the ownership file was never created or an earlier
                            // cleanup attempt already removed it.
                            if (installState.Exists)
                            {
                                installState.Delete(ownership);
                            }
                            SaveInstallStage(
                                transaction,
                                ServiceInstallStage.CleanupCompleted,
                                TransactionStage.RecoveryRequired);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return RequireRecovery(transaction, ownership);
                        }
                        break;

                    // The install journal is cleared before the create error from this call, if
                    // any, is rethrown. Without such an error the result is a plain not-installed
                    // status.
                    case ServiceInstallStage.CleanupCompleted:
                        CompleteJournal(transaction);
                        if (terminalFailure != null)
                        {
                            throw terminalFailure;
                        }
                        return new ServiceLifecycleStatus
                        {
                            Installed = false,
                            Running = false,
                            AutomaticStart = false,
                            InstalledVersion = null,
                            Owned = false,
                            RecoveryRequired = false
                        };

                    // Any stage not handled above stops with recovery rather than guessing the
                    // next step.
                    default:
                        return RequireRecovery(transaction, ownership);
                }
            }
        }

        /// <summary>
        /// Sets both stage fields on the transaction object the caller keeps using, then saves it
        /// to the install journal. If the save throws, the object already holds the new stage while
        /// the stored journal does not.
        /// </summary>
        private void SaveInstallStage(
            ProtectionTransaction transaction,
            ServiceInstallStage stage,
            TransactionStage transactionStage)
        {
            transaction.InstallOperation.Stage = stage;
            transaction.Stage = transactionStage;
            installJournal.Save(transaction);
        }

        /// <summary>
        /// Reloads the install journal and throws unless it is the same install at the expected
        /// stage with identical source, staged and installed paths, hash, version, installation id
        /// and install time. This guards each step against another writer changing the plan between
        /// saves.
        /// </summary>
        private void RequireFreshInstallStage(
            ProtectionTransaction expected,
            ServiceInstallStage expectedStage)
        {
            ProtectionTransaction current = LoadPendingInstall();
            RequireSameInstall(current, expected.Id);
            InstallOperationState expectedState =
                expected.InstallOperation;
            InstallOperationState currentState =
                current.InstallOperation;
            if (currentState.Stage != expectedStage ||
                !string.Equals(
                    expectedState.SourcePath,
                    currentState.SourcePath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.StagedPath,
                    currentState.StagedPath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.InstalledPath,
                    currentState.InstalledPath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.PlannedSha256,
                    currentState.PlannedSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.PlannedVersion,
                    currentState.PlannedVersion,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.PlannedInstallationId,
                    currentState.PlannedInstallationId,
                    StringComparison.Ordinal) ||
                expectedState.PlannedInstalledUtc !=
                    currentState.PlannedInstalledUtc)
            {
                throw new SecurityException(
                    "The service installation evidence changed between stages.");
            }
        }

        /// <summary>
        /// Update counterpart of the install check. It reloads the main journal and compares stage,
        /// source, installed, staged and backup paths, both hashes, both versions and the rollback
        /// flag with the in-memory copy.
        /// </summary>
        private void RequireFreshUpdateStage(
            ProtectionTransaction expected,
            ServiceUpdateStage expectedStage)
        {
            ProtectionTransaction current = LoadPendingUpdate();
            RequireSameUpdate(current, expected.Id);
            ServiceUpdateState expectedState =
                expected.ServiceUpdate;
            ServiceUpdateState currentState =
                current.ServiceUpdate;
            if (currentState.Stage != expectedStage ||
                !string.Equals(
                    expectedState.SourcePath,
                    currentState.SourcePath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.InstalledPath,
                    currentState.InstalledPath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.StagedPath,
                    currentState.StagedPath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.BackupPath,
                    currentState.BackupPath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.PreviousSha256,
                    currentState.PreviousSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.ReplacementSha256,
                    currentState.ReplacementSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.PreviousVersion,
                    currentState.PreviousVersion,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    expectedState.ReplacementVersion,
                    currentState.ReplacementVersion,
                    StringComparison.Ordinal) ||
                expectedState.Rollback != currentState.Rollback)
            {
                throw new SecurityException(
                    "The service update evidence changed between stages.");
            }
        }

        /// <summary>
        /// Definition used for SCM creation. BuildBinaryCommand throws here if the journal's
        /// installed path is not the canonical one, so an altered path never reaches
        /// services.Create.
        /// </summary>
        private static ServiceDefinition ExpectedServiceDefinition(
            string installedPath)
        {
            return new ServiceDefinition
            {
                ServiceName =
                    UsbProtectionWindowsService.CanonicalServiceName,
                DisplayName = CanonicalDisplayName,
                BinaryPath = BuildBinaryCommand(installedPath),
                AccountName = LocalSystemAccount,
                AutomaticStart = true
            };
        }

        /// <summary>
        /// Starts or resumes a binary update. A pending update journal is resumed directly, without
        /// asking the runtime. Otherwise the running service must first prepare for the given
        /// configuration version. Then, under the lease, local safety is verified, ownership is
        /// checked, and either an update that appeared meanwhile is adopted or a new journal is
        /// saved at StageCopyAttempted. ContinueUpdate runs the stages.
        /// </summary>
        public ServiceLifecycleStatus Update(
            string sourceExecutable,
            long expectedConfigurationVersion)
        {
            ProtectionTransaction update = LoadPendingUpdate();
            if (update != null)
            {
                return ContinueUpdate(update.Id);
            }

            // Queried before the lease because it talks to the running service. Its result is
            // checked again under the lease by localSafety.Verify.
            DevicePolicyStatus prepared = runtime.PrepareUpdate(
                expectedConfigurationVersion);
            // Throws InvalidOperationException when the service is unhealthy, reports errors or
            // recovery, or has a mode or evidence that RequirePrepared does not accept.
            RequirePrepared(prepared, expectedConfigurationVersion);

            using (AcquireOperation())
            {
                localSafety.Verify(expectedConfigurationVersion, prepared);
                ServiceInstallState ownership;
                ServiceRecord record;
                InstalledBinary installed;
                ProtectionTransaction pending;
                RequireFreshOwnership(
                    out ownership,
                    out record,
                    out installed,
                    out pending);

                // An update journal that appeared between the first check and taking the lease is
                // resumed instead of a second update being started.
                if (pending != null)
                {
                    update = pending;
                }
                else
                {
                    // The version the runtime reports must equal the recorded ownership version,
                    // which ties the prepared process to the binary about to be replaced.
                    if (!string.Equals(
                        prepared.ServiceHealth.Version,
                        ownership.ProductVersion,
                        StringComparison.Ordinal))
                    {
                        throw new SecurityException(
                            "The prepared service version changed.");
                    }

                    PlannedServiceInstall plan = files.PlanUpdate(
                        sourceExecutable,
                        productVersion);
                    ProtectionTransaction create = BeginUpdateJournal(
                        prepared,
                        expectedConfigurationVersion,
                        ownership,
                        plan);
                    // BeginUpdateJournal already sets this stage in memory; this call sets
                    // Preparing and writes the transaction to the main journal.
                    SaveUpdateStage(
                        create,
                        ServiceUpdateStage.StageCopyAttempted,
                        TransactionStage.Preparing);
                    update = create;
                }
            }

            return ContinueUpdate(update.Id);
        }

        /// <summary>
        /// Drives the update journal to a terminal status. Two stages need the running service to
        /// answer: PingNewAttempted, after the replacement was started, and RollbackStartAttempted,
        /// after the previous binary was restored. For those, this loop starts the service if
        /// rolling back, checks its version without the lease, then rechecks the evidence under a
        /// new lease. All other stages run in ResumeUpdate under one lease per pass.
        /// </summary>
        private ServiceLifecycleStatus ContinueUpdate(string expectedUpdateId)
        {
            while (true)
            {
                ProtectionTransaction pending = LoadPendingUpdate();
                RequireSameUpdate(pending, expectedUpdateId);
                ServiceUpdateStage stage = pending.ServiceUpdate.Stage;
                if (stage == ServiceUpdateStage.PingNewAttempted ||
                    stage == ServiceUpdateStage.RollbackStartAttempted)
                {
                    // For a rollback the previous binary is started here, after confirming that
                    // the journal and installed files still match, because ResumeUpdate stops at
                    // this stage without starting anything.
                    if (stage == ServiceUpdateStage.RollbackStartAttempted)
                    {
                        using (AcquireOperation())
                        {
                            ServiceInstallState rollbackOwnership;
                            ServiceRecord preRecord;
                            InstalledBinary preInstalled;
                            ProtectionTransaction preUpdate;
                            RequireExactUpdateEvidence(
                                expectedUpdateId,
                                stage,
                                false,
                                out rollbackOwnership,
                                out preRecord,
                                out preInstalled,
                                out preUpdate);
                            services.Start(preRecord);
                        }
                    }

                    // The version is checked against the replacement after an update start, or
                    // against the previous version after a rollback start.
                    string expectedVersion =
                        stage == ServiceUpdateStage.PingNewAttempted
                            ? pending.ServiceUpdate.ReplacementVersion
                            : pending.ServiceUpdate.PreviousVersion;
                    bool running = TryAuthenticateRuntimeVersion(
                        expectedVersion);
                    using (AcquireOperation())
                    {
                        ServiceInstallState currentOwnership;
                        ServiceRecord currentRecord;
                        InstalledBinary currentInstalled;
                        ProtectionTransaction currentUpdate;
                        // Passing the check result as requireRunning means a successful check must
                        // also be matched by the SCM reporting Running.
                        RequireExactUpdateEvidence(
                            expectedUpdateId,
                            stage,
                            running,
                            out currentOwnership,
                            out currentRecord,
                            out currentInstalled,
                            out currentUpdate);

                        // A replacement that fails to authenticate sends the update into rollback.
                        // A previous version that fails to authenticate after rollback leaves only
                        // recovery.
                        if (!running)
                        {
                            if (stage ==
                                ServiceUpdateStage.PingNewAttempted)
                            {
                                currentUpdate.ServiceUpdate.Rollback = true;
                                SaveUpdateStage(
                                    currentUpdate,
                                    ServiceUpdateStage.RollbackStopAttempted,
                                    TransactionStage.Restoring);
                                continue;
                            }

                            return RequireRecovery(
                                currentUpdate,
                                currentOwnership);
                        }

                        try
                        {
                            // Success moves forward: after an update start, to committing
                            // ownership; after a rollback start, to the rollback cleanup stage.
                            SaveUpdateStage(
                                currentUpdate,
                                stage == ServiceUpdateStage.PingNewAttempted
                                    ? ServiceUpdateStage.CommitOwnershipAttempted
                                    : ServiceUpdateStage.DeleteRolledBackStageAttempted,
                                stage == ServiceUpdateStage.PingNewAttempted
                                    ? TransactionStage.Preparing
                                    : TransactionStage.Restoring);
                            continue;
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            // If saving the commit stage failed, the same save is tried once more
                            // before the update is marked for recovery.
                            if (stage ==
                                ServiceUpdateStage.PingNewAttempted)
                            {
                                try
                                {
                                    SaveUpdateStage(
                                        currentUpdate,
                                        ServiceUpdateStage.CommitOwnershipAttempted,
                                        TransactionStage.Preparing);
                                }
                                catch (Exception saveException)
                                {
                                    if (IsCritical(saveException))
                                    {
                                        throw;
                                    }
                                    return RequireRecovery(
                                        currentUpdate,
                                        currentOwnership);
                                }
                                continue;
                            }
                            return RequireRecovery(
                                currentUpdate,
                                currentOwnership);
                        }
                    }
                }

                using (AcquireOperation())
                {
                    ServiceInstallState ownership;
                    ServiceRecord record;
                    InstalledBinary installed;
                    ProtectionTransaction activeUpdate;
                    // The fresh ownership and SCM record checked here are the ones passed into
                    // ResumeUpdate, and the active update must be this exact journal.
                    RequireFreshOwnership(
                        out ownership,
                        out record,
                        out installed,
                        out activeUpdate);
                    RequireSameUpdate(activeUpdate, expectedUpdateId);
                    ServiceLifecycleStatus terminal = ResumeUpdate(
                        ownership,
                        record,
                        activeUpdate);
                    if (terminal != null)
                    {
                        return terminal;
                    }
                }
            }
        }

        /// <summary>
        /// Verifies under the lease that the owned service and the journal still describe this
        /// update at the expected stage, that the binary is x64, and, when asked, that the service
        /// runs. The installed binary must carry the replacement hash and version after an update
        /// start, or the previous ones after a rollback start, at the recorded path. Ownership must
        /// hold the previous hash and version at both stages, because it switches only at
        /// CommitOwnershipAttempted and is switched back before RollbackStartAttempted.
        /// </summary>
        private void RequireExactUpdateEvidence(
            string expectedUpdateId,
            ServiceUpdateStage expectedStage,
            bool requireRunning,
            out ServiceInstallState ownership,
            out ServiceRecord record,
            out InstalledBinary installed,
            out ProtectionTransaction activeUpdate)
        {
            RequireFreshOwnership(
                out ownership,
                out record,
                out installed,
                out activeUpdate);
            RequireSameUpdate(activeUpdate, expectedUpdateId);

            ServiceUpdateState state = activeUpdate.ServiceUpdate;
            if (state.Stage != expectedStage ||
                (requireRunning &&
                    record.State != ServiceRunState.Running) ||
                !installed.IsX64)
            {
                throw new SecurityException(
                    "The service update evidence changed during authentication.");
            }

            string expectedHash =
                expectedStage == ServiceUpdateStage.PingNewAttempted
                    ? state.ReplacementSha256
                    : state.PreviousSha256;
            string expectedVersion =
                expectedStage == ServiceUpdateStage.PingNewAttempted
                    ? state.ReplacementVersion
                    : state.PreviousVersion;
            // Builds the ownership record the update started from by keeping every identity field
            // and swapping in the previous hash and version. SameOwnership then checks the stored
            // record against it.
            ServiceInstallState previous = CopyOwnership(
                ownership,
                state.PreviousSha256,
                state.PreviousVersion,
                ownership.InstalledUtc);
            if (!SameOwnership(ownership, previous) ||
                !string.Equals(
                    installed.Sha256,
                    expectedHash,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    installed.ProductVersion,
                    expectedVersion,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    installed.Path,
                    state.InstalledPath,
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service update identity changed during authentication.");
            }
        }

        /// <summary>
        /// Update counterpart of RequireSameInstall: it requires an UpdateService transaction with
        /// update state and the expected id.
        /// </summary>
        private static void RequireSameUpdate(
            ProtectionTransaction update,
            string expectedUpdateId)
        {
            if (update == null ||
                update.Operation !=
                ProtectionTransitionOperation.UpdateService ||
                update.ServiceUpdate == null ||
                !string.Equals(
                    update.Id,
                    expectedUpdateId,
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service update recovery journal changed.");
            }
        }

        /// <summary>
        /// Turns the runtime check into a boolean. It is true only when the service reports
        /// installed, running, communicating, version-compatible and exactly the expected version.
        /// Any non-critical failure yields false, including the IOException RequireRuntimeVersion
        /// throws.
        /// </summary>
        private bool TryAuthenticateRuntimeVersion(string expectedVersion)
        {
            try
            {
                RequireRuntimeVersion(runtime.Inspect(), expectedVersion);
                return true;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Starts or resumes an uninstall. Without a pending uninstall journal, the call returns at
        /// once when nothing is installed or recorded, refuses an unowned service, and asks the
        /// runtime to prepare. After that, the main journal must hold an Uninstall transaction at
        /// stage None for this configuration version, which is advanced to StopServiceAttempted
        /// under the lease. A pending journal must carry the same configuration version.
        /// ContinueUninstall runs the steps.
        /// </summary>
        public ServiceLifecycleStatus Uninstall(
            long expectedConfigurationVersion)
        {
            // Negative versions are rejected before any state is read.
            if (expectedConfigurationVersion < 0)
            {
                throw new ArgumentOutOfRangeException(
                    "expectedConfigurationVersion");
            }

            ProtectionTransaction uninstall = LoadPendingUninstall();
            if (uninstall == null)
            {
                ServiceLifecycleStatus pre = Inspect();
                // No service, no ownership file and no journal means the service is already
                // uninstalled, so this is reported without contacting the runtime.
                if (!pre.Installed && !installState.Exists && !journal.Exists)
                {
                    return UninstalledStatus();
                }

                if (!pre.Installed || !pre.Owned)
                {
                    throw new SecurityException(
                        "The service is not owned by this installation.");
                }

                RequireUninstallPrepared(
                    runtime.PrepareUninstall(expectedConfigurationVersion),
                    expectedConfigurationVersion);

                using (AcquireOperation())
                {
                    uninstall = LoadPendingUninstall();
                    if (uninstall == null ||
                        uninstall.SourceConfigurationVersion !=
                            expectedConfigurationVersion ||
                        uninstall.UninstallStage !=
                            ServiceUninstallStage.None)
                    {
                        throw new SecurityException(
                            "The uninstall recovery journal is invalid.");
                    }

                    // Ownership is verified once more, just before the first uninstall stage is
                    // recorded.
                    RequireFreshOwnership();
                    SaveUninstallStage(
                        uninstall,
                        ServiceUninstallStage.StopServiceAttempted);
                }
            }
            else if (uninstall.SourceConfigurationVersion !=
                expectedConfigurationVersion)
            {
                throw new InvalidOperationException(
                    "The uninstall configuration version is stale.");
            }

            return ContinueUninstall(uninstall.Id);
        }

        /// <summary>
        /// Runs every uninstall stage under a single lease. The order is: stop the service, delete
        /// the SCM entry, delete owned files, delete the ownership record, then confirm both are
        /// gone and delete the journal. Each step reloads and checks the journal, and the next
        /// stage is saved only after the step succeeds. Failures throw and leave the journal at the
        /// failed stage for a later call to retry.
        /// </summary>
        private ServiceLifecycleStatus ContinueUninstall(string transactionId)
        {
            using (AcquireOperation())
            {
                while (true)
                {
                    ProtectionTransaction uninstall = LoadPendingUninstall();
                    RequireSameUninstall(uninstall, transactionId);
                    switch (uninstall.UninstallStage)
                    {
                        case ServiceUninstallStage.StopServiceAttempted:
                            StopForUninstall(uninstall);
                            SaveUninstallStage(
                                uninstall,
                                ServiceUninstallStage.DeleteScmAttempted);
                            break;

                        case ServiceUninstallStage.DeleteScmAttempted:
                            DeleteScmForUninstall(uninstall);
                            SaveUninstallStage(
                                uninstall,
                                ServiceUninstallStage.DeleteFilesAttempted);
                            break;

                        case ServiceUninstallStage.DeleteFilesAttempted:
                            DeleteFilesForUninstall();
                            SaveUninstallStage(
                                uninstall,
                                ServiceUninstallStage
                                    .DeleteConfigurationAttempted);
                            break;

                        case ServiceUninstallStage
                            .DeleteConfigurationAttempted:
                            DeleteOwnershipForUninstall();
                            SaveUninstallStage(
                                uninstall,
                                ServiceUninstallStage
                                    .DeleteJournalAttempted);
                            break;

                        case ServiceUninstallStage
                            .DeleteJournalAttempted:
                            RequireServiceMissing();
                            if (installState.Exists)
                            {
                                throw new SecurityException(
                                    "Service ownership still exists.");
                            }
                            journal.Delete();
                            return UninstalledStatus();

                        default:
                            throw new SecurityException(
                                "The uninstall recovery stage is invalid.");
                    }
                }
            }
        }

        /// <summary>
        /// Stops the service only when it is not already Stopped, then re-verifies ownership and
        /// requires Stopped. A resume after the service already stopped therefore issues no second
        /// stop.
        /// </summary>
        private void StopForUninstall(ProtectionTransaction uninstall)
        {
            RequireFreshUninstallStage(
                uninstall,
                ServiceUninstallStage.StopServiceAttempted);
            ServiceInstallState ownership;
            ServiceRecord record;
            InstalledBinary installed;
            ProtectionTransaction activeUpdate;
            RequireFreshOwnership(
                out ownership,
                out record,
                out installed,
                out activeUpdate);
            if (record.State != ServiceRunState.Stopped)
            {
                services.Stop(record);
            }
            RequireFreshOwnership(
                out ownership,
                out record,
                out installed,
                out activeUpdate);
            if (record.State != ServiceRunState.Stopped)
            {
                throw new SecurityException(
                    "The owned service did not stop.");
            }
        }

        /// <summary>
        /// Deletes the SCM entry through a deletion capability issued from the uninstall journal
        /// and ownership. The capability is checked against a freshly loaded journal and ownership
        /// just before use. If the entry is already gone after a prior attempt, the method only
        /// confirms that the owned files still verify, then returns.
        /// </summary>
        private void DeleteScmForUninstall(
            ProtectionTransaction uninstall)
        {
            RequireFreshUninstallStage(
                uninstall,
                ServiceUninstallStage.DeleteScmAttempted);
            if (services.Read(UsbProtectionWindowsService.CanonicalServiceName)
                == null)
            {
                RequireOwnedFilesWithoutService();
                return;
            }

            ServiceInstallState ownership;
            InstalledBinary installed;
            ProtectionTransaction activeUpdate;
            ServiceRecord record;
            RequireFreshOwnership(
                out ownership,
                out record,
                out installed,
                out activeUpdate);
            // Deletion requires a stopped service; the previous stage is the one that stops it.
            if (record.State != ServiceRunState.Stopped)
            {
                throw new SecurityException(
                    "The owned service is not stopped.");
            }

            ServiceDeletionCapability capability =
                ServiceDeletionCapability.Issue(
                    uninstall,
                    ownership,
                    installStatePathInspector);
            capability.Demand(journal.Load(), installState.Load());
            services.Delete(record, capability);
            RequireServiceMissing();
        }

        /// <summary>
        /// Removes owned files only after confirming the service is gone and the ownership record
        /// exists and validates. The record itself is kept for the next stage, so a resume calls
        /// DeleteOwned again with the same record.
        /// </summary>
        private void DeleteFilesForUninstall()
        {
            RequireServiceMissing();
            if (!installState.Exists)
            {
                throw new SecurityException(
                    "Service ownership state is missing.");
            }
            ServiceInstallState ownership = installState.Load();
            if (ServiceInstallStateValidator.GetError(
                ownership,
                installStatePathInspector) != null)
            {
                throw new SecurityException(
                    "Service ownership state is invalid.");
            }
            files.DeleteOwned(ownership);
            RequireServiceMissing();
        }

        /// <summary>
        /// Deletes the ownership record and confirms it is gone. An already absent record counts as
        /// done, so a resume after the deletion passes.
        /// </summary>
        private void DeleteOwnershipForUninstall()
        {
            RequireServiceMissing();
            if (!installState.Exists)
            {
                return;
            }
            ServiceInstallState ownership = installState.Load();
            if (ServiceInstallStateValidator.GetError(
                ownership,
                installStatePathInspector) != null)
            {
                throw new SecurityException(
                    "Service ownership state is invalid.");
            }
            installState.Delete(ownership);
            if (installState.Exists)
            {
                throw new SecurityException(
                    "Service ownership state was not deleted.");
            }
        }

        /// <summary>
        /// Used when the SCM entry is already missing. It requires a valid ownership record whose
        /// files verify with the recorded hash and version; VerifyOwned is called without an update
        /// transaction.
        /// </summary>
        private ServiceInstallState RequireOwnedFilesWithoutService()
        {
            RequireServiceMissing();
            if (!installState.Exists)
            {
                throw new SecurityException(
                    "Service ownership state is missing.");
            }
            ServiceInstallState ownership = installState.Load();
            if (ServiceInstallStateValidator.GetError(
                ownership,
                installStatePathInspector) != null)
            {
                throw new SecurityException(
                    "Service ownership state is invalid.");
            }
            RequireInstalled(
                files.VerifyOwned(ownership, null),
                ownership.InstalledSha256,
                ownership.ProductVersion);
            return ownership;
        }

        private void RequireServiceMissing()
        {
            if (services.Read(UsbProtectionWindowsService.CanonicalServiceName)
                != null)
            {
                throw new SecurityException(
                    "The owned service still exists.");
            }
        }

        /// <summary>
        /// Every uninstall save sets the transaction stage to Restoring, which RequireSameUninstall
        /// demands on each reload.
        /// </summary>
        private void SaveUninstallStage(
            ProtectionTransaction uninstall,
            ServiceUninstallStage stage)
        {
            uninstall.Stage = TransactionStage.Restoring;
            uninstall.UninstallStage = stage;
            journal.Save(uninstall);
        }

        /// <summary>
        /// Reloads the journal and throws unless it is the same uninstall still at the given stage,
        /// so two callers cannot run the same step from diverging state.
        /// </summary>
        private void RequireFreshUninstallStage(
            ProtectionTransaction expected,
            ServiceUninstallStage stage)
        {
            ProtectionTransaction current = LoadPendingUninstall();
            RequireSameUninstall(current, expected.Id);
            if (current.UninstallStage != stage)
            {
                throw new SecurityException(
                    "The uninstall recovery stage changed.");
            }
        }

        /// <summary>
        /// Requires an Uninstall operation in the Restoring stage with the expected id. The freshly
        /// prepared journal at stage None is checked separately in Uninstall.
        /// </summary>
        private static void RequireSameUninstall(
            ProtectionTransaction uninstall,
            string transactionId)
        {
            if (uninstall == null ||
                uninstall.Operation !=
                    ProtectionTransitionOperation.Uninstall ||
                uninstall.Stage != TransactionStage.Restoring ||
                !string.Equals(
                    uninstall.Id,
                    transactionId,
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The uninstall recovery journal changed.");
            }
        }

        /// <summary>
        /// Reads from the main journal, which updates share. A journal holding any other operation
        /// reads as no uninstall.
        /// </summary>
        private ProtectionTransaction LoadPendingUninstall()
        {
            if (!journal.Exists)
            {
                return null;
            }
            ProtectionTransaction transaction = journal.Load();
            if (transaction == null ||
                transaction.Operation !=
                    ProtectionTransitionOperation.Uninstall)
            {
                return null;
            }
            return transaction;
        }

        /// <summary>
        /// Looser than RequirePrepared: it checks only the configuration version and a healthy,
        /// communicating service, not errors, the recovery flag or protection mode.
        /// </summary>
        private static void RequireUninstallPrepared(
            DevicePolicyStatus status,
            long expectedConfigurationVersion)
        {
            if (status == null ||
                status.ConfigurationVersion !=
                    expectedConfigurationVersion ||
                status.ServiceHealth == null ||
                !status.ServiceHealth.Installed ||
                !status.ServiceHealth.Running ||
                !status.ServiceHealth.Communicating)
            {
                throw new InvalidOperationException(
                    "The service did not prepare a safe uninstall state.");
            }
        }

        private static ServiceLifecycleStatus UninstalledStatus()
        {
            return new ServiceLifecycleStatus
            {
                Installed = false,
                Running = false,
                AutomaticStart = false,
                InstalledVersion = null,
                Owned = false,
                RecoveryRequired = false
            };
        }

        /// <summary>
        /// Starts the owned service and proves it answers with its recorded version. The start runs
        /// under a lease, with ownership checked before and after. The runtime check runs without
        /// the lease. A second lease then confirms that ownership is unchanged and the service is
        /// still Running. Every mismatch throws, and no journal is written.
        /// </summary>
        public void StartOwned()
        {
            bool running;
            string runtimeVersion;
            ServiceInstallState preOwnership;
            using (AcquireOperation())
            {
                ServiceInstallState ownership;
                ServiceRecord record;
                InstalledBinary installed;
                ProtectionTransaction activeUpdate;
                RequireFreshOwnership(
                    out ownership,
                    out record,
                    out installed,
                    out activeUpdate);
                preOwnership = ownership;
                // The expected version is taken from ownership while the lease is held, so the
                // later check compares against the version recorded when the start was issued.
                runtimeVersion = ownership.ProductVersion;
                services.Start(record);
                ServiceInstallState postOwnership;
                ServiceRecord postRecord;
                RequireFreshOwnership(
                    out postOwnership,
                    out postRecord,
                    out installed,
                    out activeUpdate);
                if (!SameOwnership(preOwnership, postOwnership) ||
                    postRecord.State != ServiceRunState.Running)
                {
                    throw new SecurityException(
                        "The service identity changed while starting.");
                }
            }

            running = TryAuthenticateRuntimeVersion(runtimeVersion);
            using (AcquireOperation())
            {
                ServiceInstallState ownership;
                ServiceRecord record;
                InstalledBinary installed;
                ProtectionTransaction activeUpdate;
                RequireFreshOwnership(
                    out ownership,
                    out record,
                    out installed,
                    out activeUpdate);
                // Ownership is verified before the failed check is reported, so a lost ownership
                // surfaces as that error first.
                if (!running)
                {
                    throw new SecurityException(
                        "The started service could not be authenticated.");
                }
                if (!SameOwnership(preOwnership, ownership) ||
                    record.State != ServiceRunState.Running)
                {
                    throw new SecurityException(
                        "The authenticated service identity changed.");
                }
            }
        }

        /// <summary>
        /// Stops the owned service. A journal stage may authorize the stop: an uninstall at
        /// StopServiceAttempted or DeleteScmAttempted, or an update at StopAttempted or
        /// RollbackStopAttempted. Without one, the local safety verifier must first confirm safe
        /// mode.
        /// </summary>
        public void StopOwned()
        {
            using (AcquireOperation())
            {
                ServiceRecord record = RequireFreshOwnership();
                if (!HasDurableStopAuthorization())
                {
                    localSafety.VerifyCurrentSafeMode();
                }
                services.Stop(record);
            }
        }

        /// <summary>
        /// Deletes the owned SCM entry only when a main journal exists and a deletion capability
        /// can be issued from it. The capability is checked against the journal and ownership
        /// loaded again immediately before the delete.
        /// </summary>
        public void DeleteOwned()
        {
            using (AcquireOperation())
            {
                ServiceInstallState ownership;
                ServiceRecord record;
                InstalledBinary installed;
                ProtectionTransaction activeUpdate;
                RequireFreshOwnership(
                    out ownership,
                    out record,
                    out installed,
                    out activeUpdate);
                if (!journal.Exists)
                {
                    throw new SecurityException(
                        "A durable uninstall stage is required for service deletion.");
                }
                ServiceDeletionCapability capability =
                    ServiceDeletionCapability.Issue(
                        journal.Load(),
                        ownership,
                        installStatePathInspector);
                capability.Demand(journal.Load(), installState.Load());
                services.Delete(record, capability);
            }
        }

        /// <summary>
        /// Returns false with no journal and throws when the journal fails validation. Otherwise it
        /// returns true only for the stop-authorizing stages, and an uninstall must also be in the
        /// Restoring stage.
        /// </summary>
        private bool HasDurableStopAuthorization()
        {
            if (!journal.Exists)
            {
                return false;
            }

            ProtectionTransaction transaction = journal.Load();
            if (ProtectionTransactionValidator.GetError(
                transaction,
                journalEvidenceInspector) != null)
            {
                throw new SecurityException(
                    "The lifecycle journal is invalid.");
            }

            if (transaction.Operation ==
                ProtectionTransitionOperation.Uninstall)
            {
                return transaction.Stage == TransactionStage.Restoring &&
                    (transaction.UninstallStage ==
                        ServiceUninstallStage.StopServiceAttempted ||
                     transaction.UninstallStage ==
                        ServiceUninstallStage.DeleteScmAttempted);
            }

            return transaction.Operation ==
                ProtectionTransitionOperation.UpdateService &&
                transaction.ServiceUpdate != null &&
                (transaction.ServiceUpdate.Stage ==
                    ServiceUpdateStage.StopAttempted ||
                 transaction.ServiceUpdate.Stage ==
                    ServiceUpdateStage.RollbackStopAttempted);
        }

        /// <summary>
        /// Runs the update stages under the caller's lease. The forward path stages the copy, stops
        /// the service, backs up the installed binary, installs the replacement and starts it;
        /// after ContinueUpdate authenticates, it switches ownership and deletes the backup. The
        /// rollback path stops, retains the replacement, restores the previous binary and switches
        /// ownership back; after authentication, it runs rollback cleanup. Returns null where
        /// ContinueUpdate must act, and a status at Completed or on recovery.
        /// </summary>
        private ServiceLifecycleStatus ResumeUpdate(
            ServiceInstallState ownership,
            ServiceRecord record,
            ProtectionTransaction update)
        {
            if (update == null || update.ServiceUpdate == null)
            {
                throw new SecurityException(
                    "The service update recovery journal is invalid.");
            }

            ServiceUpdateState state = update.ServiceUpdate;
            // The previous and replacement records differ from current ownership only in hash and
            // version, so the commit and reverse steps swap between exactly these two records.
            ServiceInstallState previous = CopyOwnership(
                ownership,
                state.PreviousSha256,
                state.PreviousVersion,
                ownership.InstalledUtc);
            ServiceInstallState replacement = CopyOwnership(
                ownership,
                state.ReplacementSha256,
                state.ReplacementVersion,
                ownership.InstalledUtc);
            // Expected swap evidence built from the journal. A recorded backup path wins;
            // otherwise one is derived from the staged name, so a file named stage- plus 32 hex
            // digits and .exe maps to backup- plus the same digits in the same directory.
            ServiceBinarySwap swap = new ServiceBinarySwap
            {
                Installed = new InstalledBinary
                {
                    Path = state.InstalledPath,
                    Sha256 = state.ReplacementSha256,
                    ProductVersion = state.ReplacementVersion
                },
                BackupPath = state.BackupPath ??
                    GetBackupPath(state.StagedPath),
                PreviousSha256 = state.PreviousSha256
            };
            StagedServiceBinary staged = null;
            // Fills in the staged-binary description from the journal when first needed and does
            // nothing once it is set, so stages resumed after a crash have it without staging
            // again.
            Action rebuildStaged =
                delegate
                {
                    if (staged != null)
                    {
                        return;
                    }
                    staged = new StagedServiceBinary
                    {
                        StagedPath = state.StagedPath,
                        Sha256 = state.ReplacementSha256,
                        ProductVersion = state.ReplacementVersion
                    };
                };

            // A journal that arrives at RollbackReplaceAttempted or RollbackStartAttempted is
            // moved back to RollbackStopAttempted with Rollback set, so the rollback steps repeat
            // from the stop.
            if (state.Stage == ServiceUpdateStage.RollbackReplaceAttempted ||
                state.Stage == ServiceUpdateStage.RollbackStartAttempted)
            {
                state.Rollback = true;
                SaveUpdateStage(
                    update,
                    ServiceUpdateStage.RollbackStopAttempted,
                    TransactionStage.Restoring);
            }

            while (true)
            {
                // Before every stage, the stored journal must still be this update at this stage
                // with unchanged paths, hashes, versions and rollback flag.
                RequireFreshUpdateStage(update, state.Stage);
                switch (state.Stage)
                {
                    case ServiceUpdateStage.StageCopyAttempted:
                        try
                        {
                            PlannedServiceInstall plan = new PlannedServiceInstall
                            {
                                SourcePath = state.SourcePath,
                                InstallDirectoryPath = Path.GetDirectoryName(
                                    state.InstalledPath),
                                InstalledPath = state.InstalledPath,
                                StagedPath = state.StagedPath,
                                Sha256 = state.ReplacementSha256,
                                ProductVersion = state.ReplacementVersion
                            };
                            staged = files.Stage(plan);
                            // Rejects a staged binary with the wrong name pattern, hash format or
                            // version, or with the same hash as the binary being replaced.
                            RequireStaged(
                                staged,
                                state.ReplacementVersion,
                                state.PreviousSha256);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return RequireRecovery(update, ownership);
                        }

                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.StopAttempted,
                            TransactionStage.Preparing);
                        // Ends this pass after staging. ContinueUpdate's next pass takes a new
                        // lease and resumes at StopAttempted with freshly verified ownership.
                        return null;

                    case ServiceUpdateStage.Staged:
                        // A journal at Staged fills in the staged description and moves straight
                        // on to stopping.
                        rebuildStaged();
                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.StopAttempted,
                            TransactionStage.Preparing);
                        break;

                    case ServiceUpdateStage.StopAttempted:
                        try
                        {
                            // Stops the freshly verified record passed in. A failed stop marks
                            // recovery before any binary is moved by this path.
                            services.Stop(record);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return RequireRecovery(update, ownership);
                        }
                        // The backup path is stored with the next stage, so later resumes and
                        // RequireFreshUpdateStage use the same value.
                        state.BackupPath = swap.BackupPath;
                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.BackupInstalledAttempted,
                            TransactionStage.Preparing);
                        break;

                    case ServiceUpdateStage.ReplaceAttempted:
                        // A journal found at ReplaceAttempted is sent back to the backup step
                        // rather than continuing from there.
                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.BackupInstalledAttempted,
                            TransactionStage.Preparing);
                        break;

                    case ServiceUpdateStage.BackupInstalledAttempted:
                        try
                        {
                            rebuildStaged();
                            ServiceBinarySwap observed = files.BackupInstalled(staged, previous);
                            // The observed swap must show the ownership's installed path, the
                            // staged hash and version, the previous hash and the expected backup
                            // path. Only then does it replace the in-memory swap.
                            RequireSwap(observed, staged, previous, swap.BackupPath);
                            swap = observed;
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception)) throw;
                            return RequireRecovery(update, ownership);
                        }
                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.InstallReplacementAttempted,
                            TransactionStage.Preparing);
                        break;

                    case ServiceUpdateStage.InstallReplacementAttempted:
                        try
                        {
                            rebuildStaged();
                            ServiceBinarySwap observed =
                                files.InstallReplacement(
                                staged,
                                previous,
                                swap);
                            // Same evidence check as after the backup; the swap from this step is
                            // then carried into the following stages of this pass.
                            RequireSwap(
                                observed,
                                staged,
                                previous,
                                swap.BackupPath);
                            swap = observed;
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return RequireRecovery(update, ownership);
                        }
                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.StartNewAttempted,
                            TransactionStage.Preparing);
                        break;

                    case ServiceUpdateStage.StartNewAttempted:
                        try
                        {
                            // Starts whatever service now holds the canonical name, read fresh. A
                            // failed start enters rollback rather than recovery.
                            services.Start(
                                services.Read(
                                    UsbProtectionWindowsService
                                        .CanonicalServiceName));
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }

                            return Rollback(
                                update,
                                swap,
                                previous,
                                record);
                        }
                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.PingNewAttempted,
                            TransactionStage.Preparing);
                        break;

                    case ServiceUpdateStage.PingNewAttempted:
                        // Hands control back so ContinueUpdate checks the replacement's version
                        // without the lease.
                        return null;

                    case ServiceUpdateStage.CommitOwnershipAttempted:
                        OwnershipCommitOutcome outcome;
                        // Ownership already showing the replacement means an earlier commit
                        // succeeded. Still showing the previous record means the swap is attempted
                        // now. Anything else is unknown.
                        if (SameOwnership(ownership, replacement))
                        {
                            outcome = OwnershipCommitOutcome.Replacement;
                        }
                        else if (SameOwnership(ownership, previous))
                        {
                            outcome = TryCommitOwnership(
                                previous,
                                replacement);
                        }
                        else
                        {
                            outcome = OwnershipCommitOutcome.Unknown;
                        }
                        // A commit that ends with the previous record still in place rolls the
                        // update back instead of leaving two versions disagreeing.
                        if (outcome == OwnershipCommitOutcome.Previous)
                        {
                            return Rollback(
                                update,
                                swap,
                                previous,
                                record);
                        }

                        // An unknown outcome, or a stage save that fails after the switch, marks
                        // recovery. The status reports the replacement version only when ownership
                        // did switch.
                        if (outcome != OwnershipCommitOutcome.Replacement ||
                            !TrySavePostOwnershipStage(
                                update,
                                previous,
                                replacement,
                                ServiceUpdateStage.DeleteBackupAttempted))
                        {
                            return RequireRecovery(
                                update,
                                outcome == OwnershipCommitOutcome.Replacement
                                    ? replacement
                                    : ownership);
                        }
                        // Later stages in this pass compare against the replacement record.
                        ownership = replacement;
                        break;

                    case ServiceUpdateStage.DeleteBackupAttempted:
                        try
                        {
                            // CompleteUpdate receives the swap confirmed in this pass or, after a
                            // resume, the one rebuilt from the journal.
                            files.CompleteUpdate(swap);
                            SaveUpdateStage(
                                update,
                                ServiceUpdateStage.Completed,
                                TransactionStage.Preparing);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }
                            return RequireRecovery(update, replacement);
                        }
                        break;

                    case ServiceUpdateStage.RollbackStopAttempted:
                        try
                        {
                            // Set before stopping, so the flag is saved with the next stage and
                            // the final status reports the previous ownership.
                            state.Rollback = true;
                            services.Stop(
                                services.Read(
                                    UsbProtectionWindowsService
                                        .CanonicalServiceName));
                            // The SCM must report Stopped before the replacement is retained; a
                            // missing service entry also fails this check.
                            RequireServiceStopped();
                            SaveUpdateStage(
                                update,
                                ServiceUpdateStage.RollbackRetainReplacementAttempted,
                                TransactionStage.Restoring);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }
                            return RequireRecovery(update, ownership);
                        }
                        break;

                    case ServiceUpdateStage.ReverseOwnershipCasAttempted:
                        // Switches ownership back to the previous record. Recovery follows when
                        // ownership matches neither record or the swap cannot be confirmed.
                        if (!TryReverseOwnership(previous, replacement))
                        {
                            return RequireRecovery(update, ownership);
                        }
                        // Later stages and the recovery status use the restored previous record.
                        ownership = previous;
                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.RollbackStartAttempted,
                            TransactionStage.Restoring);
                        break;

                    case ServiceUpdateStage.RollbackStartAttempted:
                        // Hands control back so ContinueUpdate starts and authenticates the
                        // previous binary.
                        return null;

                    case ServiceUpdateStage.DeleteRolledBackStageAttempted:
                        try
                        {
                            // After a failure here the version reported in recovery is the
                            // previous one, since ownership has already been switched back.
                            files.CompleteRollback(swap);
                            SaveUpdateStage(
                                update,
                                ServiceUpdateStage.Completed,
                                TransactionStage.Restoring);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }
                            return RequireRecovery(update, previous);
                        }
                        break;

                    case ServiceUpdateStage.RollbackReplaceAttempted:
                        // A journal found at RollbackReplaceAttempted is sent to the retain step,
                        // which comes before restoring the previous binary.
                        SaveUpdateStage(
                            update,
                            ServiceUpdateStage.RollbackRetainReplacementAttempted,
                            TransactionStage.Restoring);
                        break;

                    case ServiceUpdateStage.RollbackRetainReplacementAttempted:
                        try
                        {
                            // Runs the retain step on the current swap, then advances to restoring
                            // the previous binary; a failure marks recovery with the previous
                            // ownership.
                            files.RetainReplacement(swap);
                            SaveUpdateStage(
                                update,
                                ServiceUpdateStage.RollbackRestorePreviousAttempted,
                                TransactionStage.Restoring);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }
                            return RequireRecovery(update, previous);
                        }
                        break;

                    case ServiceUpdateStage.RollbackRestorePreviousAttempted:
                        try
                        {
                            // Runs the restore step on the swap, then advances to switching
                            // ownership back.
                            files.RestorePrevious(swap);
                            SaveUpdateStage(
                                update,
                                ServiceUpdateStage.ReverseOwnershipCasAttempted,
                                TransactionStage.Restoring);
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception))
                            {
                                throw;
                            }
                            return RequireRecovery(update, previous);
                        }
                        break;

                    case ServiceUpdateStage.Completed:
                        // Clears or resets the journal through CompleteJournal, then reports the
                        // previous ownership after a rollback and the replacement otherwise.
                        CompleteJournal(update);
                        ServiceInstallState terminalOwnership =
                            state.Rollback ? previous : replacement;
                        ServiceRecord terminalService = services.Read(
                            UsbProtectionWindowsService.CanonicalServiceName);
                        return OwnedStatus(
                            terminalService,
                            terminalOwnership,
                            false);

                    default:
                        // Any stage not handled above stops with recovery rather than guessing the
                        // next step.
                        return RequireRecovery(update, ownership);
                }
            }
        }

        /// <summary>
        /// Returns the update transaction from the main journal, or null when the journal is
        /// absent, empty, holds another operation or has no update state.
        /// </summary>
        private ProtectionTransaction LoadPendingUpdate()
        {
            if (!journal.Exists)
            {
                return null;
            }

            ProtectionTransaction transaction = journal.Load();
            if (transaction == null ||
                transaction.Operation !=
                    ProtectionTransitionOperation.UpdateService ||
                transaction.ServiceUpdate == null)
            {
                return null;
            }

            return transaction;
        }

        /// <summary>
        /// Enters the rollback path by setting the flag and saving RollbackStopAttempted with
        /// Restoring. It returns null so the caller's loop continues into the stop, or recovery if
        /// that save fails.
        /// </summary>
        private ServiceLifecycleStatus Rollback(
            ProtectionTransaction update,
            ServiceBinarySwap swap,
            ServiceInstallState ownership,
            ServiceRecord record)
        {
            try
            {
                update.ServiceUpdate.Rollback = true;
                SaveUpdateStage(
                    update,
                    ServiceUpdateStage.RollbackStopAttempted,
                    TransactionStage.Restoring);
                return null;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                return RequireRecovery(update, ownership);
            }
        }

        /// <summary>
        /// What the stored ownership record turned out to be after a swap attempt: the previous
        /// record kept, the replacement in place, or neither or unreadable.
        /// </summary>
        private enum OwnershipCommitOutcome
        {
            Unknown = 0,
            Previous = 1,
            Replacement = 2
        }

        /// <summary>
        /// Attempts the swap from the previous to the replacement record up to twice. After a
        /// failed save the stored record decides: Replacement or Unknown returns at once; Previous
        /// retries after the first failure and is returned after the second. For example, fail,
        /// read previous, retry, fail, read previous returns Previous, which sends the update into
        /// rollback.
        /// </summary>
        private OwnershipCommitOutcome TryCommitOwnership(
            ServiceInstallState previous,
            ServiceInstallState replacement)
        {
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    installState.Save(previous, replacement);
                    return OwnershipCommitOutcome.Replacement;
                }
                catch (Exception exception)
                {
                    if (IsCritical(exception))
                    {
                        throw;
                    }
                    OwnershipCommitOutcome observed = ReadOwnershipOutcome(
                        previous,
                        replacement);
                    if (observed == OwnershipCommitOutcome.Replacement ||
                        observed == OwnershipCommitOutcome.Unknown)
                    {
                        return observed;
                    }
                    if (attempt != 0)
                    {
                        return OwnershipCommitOutcome.Previous;
                    }
                }
            }
            return OwnershipCommitOutcome.Unknown;
        }

        /// <summary>
        /// Switches ownership back to the previous record. Already previous counts as success, and
        /// a record matching neither fails at once. Otherwise up to two swaps are tried, and after
        /// each failure the store is read again: Previous succeeds, while anything else or a second
        /// failure fails.
        /// </summary>
        private bool TryReverseOwnership(
            ServiceInstallState previous,
            ServiceInstallState replacement)
        {
            OwnershipCommitOutcome observed = ReadOwnershipOutcome(
                previous,
                replacement);
            if (observed == OwnershipCommitOutcome.Previous)
            {
                return true;
            }
            if (observed != OwnershipCommitOutcome.Replacement)
            {
                return false;
            }
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    installState.Save(replacement, previous);
                    return true;
                }
                catch (Exception exception)
                {
                    if (IsCritical(exception))
                    {
                        throw;
                    }
                    observed = ReadOwnershipOutcome(previous, replacement);
                    if (observed == OwnershipCommitOutcome.Previous)
                    {
                        return true;
                    }
                    if (observed != OwnershipCommitOutcome.Replacement ||
                        attempt != 0)
                    {
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Saves the stage that follows an ownership commit. One retry is made only when the stored
        /// ownership is confirmed as the replacement; a failed retry returns false so the caller
        /// marks recovery with the replacement ownership.
        /// </summary>
        private bool TrySavePostOwnershipStage(
            ProtectionTransaction update,
            ServiceInstallState previous,
            ServiceInstallState replacement,
            ServiceUpdateStage stage)
        {
            try
            {
                SaveUpdateStage(update, stage, TransactionStage.Preparing);
                return true;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }
                if (ReadOwnershipOutcome(previous, replacement) !=
                    OwnershipCommitOutcome.Replacement)
                {
                    return false;
                }
            }

            try
            {
                SaveUpdateStage(update, stage, TransactionStage.Preparing);
                return true;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Classifies the stored ownership record. A missing file, a failed read or a record
        /// matching neither candidate is Unknown. The replacement is tested first, so a record
        /// equal to both counts as the replacement.
        /// </summary>
        private OwnershipCommitOutcome ReadOwnershipOutcome(
            ServiceInstallState previous,
            ServiceInstallState replacement)
        {
            try
            {
                if (!installState.Exists)
                {
                    return OwnershipCommitOutcome.Unknown;
                }
                ServiceInstallState observed = installState.Load();
                if (SameOwnership(observed, replacement))
                {
                    return OwnershipCommitOutcome.Replacement;
                }
                return SameOwnership(observed, previous)
                    ? OwnershipCommitOutcome.Previous
                    : OwnershipCommitOutcome.Unknown;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }
                return OwnershipCommitOutcome.Unknown;
            }
        }

        /// <summary>
        /// Reads the service fresh and throws InvalidOperationException unless it exists and
        /// reports Stopped; the rollback stop step turns that into recovery.
        /// </summary>
        private void RequireServiceStopped()
        {
            ServiceRecord record = services.Read(
                UsbProtectionWindowsService.CanonicalServiceName);
            if (record == null ||
                record.State != ServiceRunState.Stopped)
            {
                throw new InvalidOperationException(
                    "The replacement service did not stop.");
            }
        }

        /// <summary>
        /// Builds the update transaction without saving it. With protection AllReadOnly, the active
        /// protection record in the main journal is reused; it must be Active, have no operation,
        /// and match the mode and configuration version, so protection state carries through the
        /// update. With Off, the only other mode RequirePrepared accepts, no journal may exist and
        /// a neutral one is built. Update state takes the previous hash and version from ownership
        /// and the replacement from the plan.
        /// </summary>
        private ProtectionTransaction BeginUpdateJournal(
            DevicePolicyStatus prepared,
            long expectedConfigurationVersion,
            ServiceInstallState ownership,
            PlannedServiceInstall plan)
        {
            ProtectionTransaction transaction;
            if (prepared.Mode == ProtectionMode.AllReadOnly)
            {
                if (!journal.Exists)
                {
                    throw new SecurityException(
                        "Verified protection ownership is missing.");
                }
                transaction = journal.Load();
                if (transaction.Stage != TransactionStage.Active ||
                    transaction.Operation !=
                    ProtectionTransitionOperation.None ||
                    transaction.Mode != ProtectionMode.AllReadOnly ||
                    transaction.SourceConfigurationVersion !=
                    expectedConfigurationVersion ||
                    transaction.TargetConfigurationVersion !=
                    expectedConfigurationVersion)
                {
                    throw new SecurityException(
                        "Protection ownership changed before update.");
                }
            }
            else
            {
                if (journal.Exists)
                {
                    throw new SecurityException(
                        "Unexpected recovery evidence blocks update.");
                }
                transaction = new ProtectionTransaction
                {
                    Id = Guid.NewGuid().ToString("D"),
                    CreatedUtc = clock.UtcNow,
                    Stage = TransactionStage.Preparing,
                    OfficialOriginal = new RegistryDwordSnapshot(),
                    CompatibilityOriginal = new RegistryDwordSnapshot(),
                    Disks = new System.Collections.Generic.List<DiskSnapshot>(),
                    SchemaVersion = 2,
                    Mode = ProtectionMode.Off,
                    TargetMode = ProtectionMode.Off,
                    Operation = ProtectionTransitionOperation.UpdateService,
                    SourceConfigurationVersion =
                        expectedConfigurationVersion,
                    TargetConfigurationVersion =
                        expectedConfigurationVersion,
                    OwnedDevices =
                        new System.Collections.Generic.List<OwnedDeviceState>(),
                    ServiceUpdate = null,
                    UninstallStage = ServiceUninstallStage.None
                };
            }

            transaction.Stage = TransactionStage.Preparing;
            transaction.Operation =
                ProtectionTransitionOperation.UpdateService;
            // The update never changes protection mode, so the target mode is held equal to the
            // current one.
            transaction.TargetMode = transaction.Mode;
            transaction.ServiceUpdate = new ServiceUpdateState
            {
                Stage = ServiceUpdateStage.StageCopyAttempted,
                InstalledPath = ownership.InstalledExecutablePath,
                StagedPath = plan.StagedPath,
                BackupPath = null,
                PreviousSha256 = ownership.InstalledSha256,
                ReplacementSha256 = plan.Sha256,
                PreviousVersion = ownership.ProductVersion,
                ReplacementVersion = plan.ProductVersion,
                SourcePath = plan.SourcePath
            };
            return transaction;
        }

        /// <summary>
        /// Sets both stage fields on the transaction the caller keeps using and saves it to the
        /// main journal, which RequireFreshUpdateStage reads back on the next pass.
        /// </summary>
        private void SaveUpdateStage(
            ProtectionTransaction update,
            ServiceUpdateStage stage,
            TransactionStage transactionStage)
        {
            update.ServiceUpdate.Stage = stage;
            update.Stage = transactionStage;
            journal.Save(update);
        }

        /// <summary>
        /// Marks the transaction RecoveryRequired in the journal that matches its operation and
        /// ignores non-critical save failures. It then reads the service and returns a recovery
        /// status. Installed, Owned and AutomaticStart all report whether a service entry was
        /// found; the version comes from the ownership passed in, or is null without it.
        /// </summary>
        private ServiceLifecycleStatus RequireRecovery(
            ProtectionTransaction update,
            ServiceInstallState ownership)
        {
            try
            {
                update.Stage = TransactionStage.RecoveryRequired;
                IProtectionStateStore activeJournal =
                    update.Operation ==
                        ProtectionTransitionOperation.InstallService
                        ? installJournal
                        : journal;
                activeJournal.Save(update);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }
            }

            ServiceRecord record = null;
            // Any failure reading the service leaves record null, so the status reports not
            // installed and not running.
            try
            {
                record = services.Read(
                    UsbProtectionWindowsService.CanonicalServiceName);
            }
            catch
            {
            }

            return RecoveryStatus(
                record != null,
                record != null && record.State == ServiceRunState.Running,
                ownership == null ? null : ownership.ProductVersion);
        }

        /// <summary>
        /// Ends a transaction. Install journals are deleted. A main journal whose mode is Off is
        /// deleted too. Otherwise the journal is kept as the active protection record: no
        /// operation, target mode and configuration version reset to the current ones, and update
        /// state cleared.
        /// </summary>
        private void CompleteJournal(ProtectionTransaction transaction)
        {
            if (transaction.Operation ==
                ProtectionTransitionOperation.InstallService)
            {
                installJournal.Delete();
                return;
            }

            if (transaction.Mode == ProtectionMode.Off)
            {
                journal.Delete();
                return;
            }

            transaction.Stage = TransactionStage.Active;
            transaction.Operation = ProtectionTransitionOperation.None;
            transaction.TargetMode = transaction.Mode;
            transaction.TargetConfigurationVersion =
                transaction.SourceConfigurationVersion;
            transaction.ServiceUpdate = null;
            journal.Save(transaction);
        }

        /// <summary>
        /// Shorthand for callers that need only the verified SCM record; it throws when ownership
        /// fails.
        /// </summary>
        private ServiceRecord RequireFreshOwnership()
        {
            ServiceInstallState ownership;
            ServiceRecord record;
            InstalledBinary installed;
            ProtectionTransaction activeUpdate;
            RequireFreshOwnership(
                out ownership,
                out record,
                out installed,
                out activeUpdate);
            return record;
        }

        /// <summary>
        /// Throwing form of TryFreshOwnership, used before every state-changing step.
        /// </summary>
        private void RequireFreshOwnership(
            out ServiceInstallState ownership,
            out ServiceRecord record,
            out InstalledBinary installed,
            out ProtectionTransaction activeUpdate)
        {
            if (!TryFreshOwnership(
                out ownership,
                out record,
                out installed,
                out activeUpdate))
            {
                throw new SecurityException(
                    "The service is not owned by this installation.");
            }
        }

        /// <summary>
        /// Ownership holds only when an SCM record exists, the ownership file loads and validates,
        /// the record matches it, and VerifyOwned returns a binary at the recorded path. With no
        /// update in the main journal, the binary's hash and version must also equal the ownership
        /// record. During an update, VerifyOwned receives the transaction, and those two
        /// comparisons here are skipped.
        /// </summary>
        private bool TryFreshOwnership(
            out ServiceInstallState ownership,
            out ServiceRecord record,
            out InstalledBinary installed,
            out ProtectionTransaction activeUpdate)
        {
            ownership = null;
            installed = null;
            activeUpdate = null;
            record = services.Read(
                UsbProtectionWindowsService.CanonicalServiceName);
            if (record == null || !installState.Exists)
            {
                return false;
            }
            ownership = installState.Load();
            if (ServiceInstallStateValidator.GetError(
                    ownership,
                    installStatePathInspector) != null ||
                !RecordMatches(record, ownership))
            {
                return false;
            }

            if (journal.Exists)
            {
                // Any other journal content, such as an uninstall or the active protection record,
                // leaves activeUpdate null.
                ProtectionTransaction transaction = journal.Load();
                if (transaction.Operation ==
                    ProtectionTransitionOperation.UpdateService)
                {
                    activeUpdate = transaction;
                }
            }

            installed = files.VerifyOwned(ownership, activeUpdate);
            return installed != null &&
                string.Equals(
                    installed.Path,
                    ownership.InstalledExecutablePath,
                    StringComparison.Ordinal) &&
                (activeUpdate != null ||
                    (string.Equals(
                        installed.Sha256,
                        ownership.InstalledSha256,
                        StringComparison.Ordinal) &&
                     string.Equals(
                        installed.ProductVersion,
                        ownership.ProductVersion,
                        StringComparison.Ordinal)));
        }

        /// <summary>
        /// Compares every SCM field this class sets: name, display name, quoted command, account
        /// and automatic start, plus the raw values 16, 2 and 1. BuildBinaryCommand throws for a
        /// non-canonical ownership path, so such ownership makes this check throw rather than
        /// return false.
        /// </summary>
        private static bool RecordMatches(
            ServiceRecord record,
            ServiceInstallState ownership)
        {
            return record != null && ownership != null &&
                string.Equals(
                    record.ServiceName,
                    UsbProtectionWindowsService.CanonicalServiceName,
                    StringComparison.Ordinal) &&
                string.Equals(
                    record.DisplayName,
                    CanonicalDisplayName,
                    StringComparison.Ordinal) &&
                string.Equals(
                    record.BinaryPath,
                    BuildBinaryCommand(ownership.InstalledExecutablePath),
                    StringComparison.Ordinal) &&
                string.Equals(
                    record.AccountName,
                    LocalSystemAccount,
                    StringComparison.Ordinal) &&
                record.AutomaticStart &&
                record.ServiceType == 16u &&
                record.StartType == 2u &&
                record.ErrorControl == 1u;
        }

        /// <summary>
        /// Update preconditions: matching configuration version, no recovery flag, no errors, a
        /// healthy communicating service, and a mode of Off or AllReadOnly with both policy
        /// evidences Verified. For example, AllReadOnly with official evidence Verified but
        /// compatibility evidence not Verified throws.
        /// </summary>
        private static void RequirePrepared(
            DevicePolicyStatus status,
            long expectedConfigurationVersion)
        {
            if (status == null ||
                status.ConfigurationVersion != expectedConfigurationVersion ||
                status.RecoveryRequired ||
                status.Errors.Count != 0 ||
                status.ServiceHealth == null ||
                !status.ServiceHealth.Installed ||
                !status.ServiceHealth.Running ||
                !status.ServiceHealth.Communicating ||
                (status.Mode != ProtectionMode.Off &&
                 (status.Mode != ProtectionMode.AllReadOnly ||
                  status.OfficialPolicyEvidence !=
                  VerificationEvidence.Verified ||
                  status.CompatibilityPolicyEvidence !=
                  VerificationEvidence.Verified)))
            {
                throw new InvalidOperationException(
                    "The service did not prepare a safe update state.");
            }
        }

        /// <summary>
        /// Throws IOException so that TryAuthenticateRuntimeVersion treats every mismatch as a
        /// failed check rather than a hard error.
        /// </summary>
        private static void RequireRuntimeVersion(
            DevicePolicyStatus status,
            string expectedVersion)
        {
            if (status == null || status.ServiceHealth == null ||
                !status.ServiceHealth.Installed ||
                !status.ServiceHealth.Running ||
                !status.ServiceHealth.Communicating ||
                !status.ServiceHealth.VersionCompatible ||
                !string.Equals(
                    status.ServiceHealth.Version,
                    expectedVersion,
                    StringComparison.Ordinal))
            {
                throw new IOException(
                    "The installed service did not authenticate its version.");
            }
        }

        /// <summary>
        /// The staged file must be a controlled stage- name in the install directory, carry a
        /// lowercase SHA-256 and the expected version, and, when a previous hash is given, differ
        /// from it.
        /// </summary>
        private static void RequireStaged(
            StagedServiceBinary staged,
            string expectedVersion,
            string previousHash)
        {
            if (staged == null ||
                !IsControlledLeaf(staged.StagedPath, "stage-") ||
                !IsLowerSha256(staged.Sha256) ||
                !string.Equals(
                    staged.ProductVersion,
                    expectedVersion,
                    StringComparison.Ordinal) ||
                (previousHash != null &&
                 string.Equals(
                    staged.Sha256,
                    previousHash,
                    StringComparison.Ordinal)))
            {
                throw new SecurityException(
                    "The staged service binary is invalid.");
            }
        }

        /// <summary>
        /// Compares with the canonical installed path rather than a path from the journal, so a
        /// changed journal path cannot pass.
        /// </summary>
        private static void RequireInstalled(
            InstalledBinary installed,
            string expectedHash,
            string expectedVersion)
        {
            if (installed == null ||
                !string.Equals(
                    installed.Path,
                    CanonicalInstalledExecutablePath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    installed.Sha256,
                    expectedHash,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    installed.ProductVersion,
                    expectedVersion,
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The installed service binary is invalid.");
            }
        }

        /// <summary>
        /// Checks a reported swap against the ownership's installed path and hash, the staged hash
        /// and version, and the expected backup path; any difference throws.
        /// </summary>
        private static void RequireSwap(
            ServiceBinarySwap swap,
            StagedServiceBinary staged,
            ServiceInstallState ownership,
            string expectedBackup)
        {
            if (swap == null ||
                swap.Installed == null ||
                !string.Equals(
                    swap.Installed.Path,
                    ownership.InstalledExecutablePath,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    swap.Installed.Sha256,
                    staged.Sha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    swap.Installed.ProductVersion,
                    staged.ProductVersion,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    swap.PreviousSha256,
                    ownership.InstalledSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    swap.BackupPath,
                    expectedBackup,
                    StringComparison.Ordinal))
            {
                throw new SecurityException(
                    "The service binary swap is invalid.");
            }
        }

        /// <summary>
        /// Returns a held lease for a using block. A lease that reports not acquired is disposed
        /// before TimeoutException is thrown, so a failed attempt releases whatever it holds.
        /// </summary>
        private IProtectionOperationLease AcquireOperation()
        {
            IProtectionOperationLease lease = operationGate.TryAcquire();
            if (lease == null || !lease.Acquired)
            {
                if (lease != null)
                {
                    lease.Dispose();
                }
                throw new TimeoutException(
                    "The service lifecycle operation gate timed out.");
            }
            return lease;
        }
        /// <summary>
        /// For example, stage- followed by 32 hex digits and .exe becomes backup- followed by the
        /// same digits and .exe, in the same directory. Substring drops the six-character prefix
        /// and keeps the digits and extension.
        /// </summary>
        private static string GetBackupPath(string stagedPath)
        {
            string fileName = Path.GetFileName(stagedPath);
            if (!IsControlledLeaf(stagedPath, "stage-"))
            {
                throw new SecurityException(
                    "The staged service binary path is invalid.");
            }
            return Path.Combine(
                Path.GetDirectoryName(stagedPath),
                "backup-" + fileName.Substring("stage-".Length));
        }

        /// <summary>
        /// Accepts only an absolute, already normalized path in the canonical install directory
        /// whose file name is the prefix, 32 hex digits and .exe. With the prefix stage- that is a
        /// 42-character name.
        /// </summary>
        private static bool IsControlledLeaf(string path, string prefix)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
            {
                return false;
            }

            string normalized;
            try
            {
                normalized = Path.GetFullPath(path);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    throw;
                }

                return false;
            }
            string fileName = Path.GetFileName(normalized);
            if (!string.Equals(
                    path,
                    normalized,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    Path.GetDirectoryName(normalized),
                    Path.GetDirectoryName(CanonicalInstalledExecutablePath),
                    StringComparison.Ordinal) ||
                fileName == null ||
                !fileName.StartsWith(prefix, StringComparison.Ordinal) ||
                !fileName.EndsWith(".exe", StringComparison.Ordinal) ||
                fileName.Length != prefix.Length + 32 + ".exe".Length)
            {
                return false;
            }

            Guid token;
            string text = fileName.Substring(prefix.Length, 32);
            // The 32 characters must parse as a non-empty GUID in N format and equal its lowercase
            // N rendering, so uppercase hex is rejected.
            return Guid.TryParseExact(text, "N", out token) &&
                token != Guid.Empty &&
                string.Equals(text, token.ToString("N"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Copies every identity field from the source and swaps in the given hash, version and
        /// time; the result is used only for comparisons and ownership swaps.
        /// </summary>
        private static ServiceInstallState CopyOwnership(
            ServiceInstallState source,
            string hash,
            string version,
            DateTime installedUtc)
        {
            return new ServiceInstallState
            {
                SchemaVersion = source.SchemaVersion,
                InstallationId = source.InstallationId,
                ServiceName = source.ServiceName,
                InstalledExecutablePath = source.InstalledExecutablePath,
                InstalledSha256 = hash,
                ProductVersion = version,
                InstalledUtc = installedUtc
            };
        }

        /// <summary>
        /// Compares schema version, installation id, service name, path, hash and version.
        /// InstalledUtc is not compared, so records that differ only in time are equal; either side
        /// null gives false.
        /// </summary>
        private static bool SameOwnership(
            ServiceInstallState left,
            ServiceInstallState right)
        {
            return left != null && right != null &&
                left.SchemaVersion == right.SchemaVersion &&
                string.Equals(left.InstallationId, right.InstallationId, StringComparison.Ordinal) &&
                string.Equals(left.ServiceName, right.ServiceName, StringComparison.Ordinal) &&
                string.Equals(left.InstalledExecutablePath, right.InstalledExecutablePath, StringComparison.Ordinal) &&
                string.Equals(left.InstalledSha256, right.InstalledSha256, StringComparison.Ordinal) &&
                string.Equals(left.ProductVersion, right.ProductVersion, StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes run state and start setting from the SCM record and the version from ownership, so
        /// both arguments must be non-null.
        /// </summary>
        private static ServiceLifecycleStatus OwnedStatus(
            ServiceRecord record,
            ServiceInstallState ownership,
            bool recoveryRequired)
        {
            return new ServiceLifecycleStatus
            {
                Installed = true,
                Running = record.State == ServiceRunState.Running,
                AutomaticStart = record.AutomaticStart,
                InstalledVersion = ownership.ProductVersion,
                Owned = true,
                RecoveryRequired = recoveryRequired
            };
        }

        /// <summary>
        /// Reports a foreign or unverifiable service as installed but not running, not automatic
        /// and needing recovery; the record's own state is not reported.
        /// </summary>
        private static ServiceLifecycleStatus UnownedStatus(
            ServiceRecord record)
        {
            return new ServiceLifecycleStatus
            {
                Installed = true,
                Running = false,
                AutomaticStart = false,
                InstalledVersion = null,
                Owned = false,
                RecoveryRequired = true
            };
        }

        /// <summary>
        /// Installed, Owned and AutomaticStart all take the same value, and recovery is always
        /// flagged.
        /// </summary>
        private static ServiceLifecycleStatus RecoveryStatus(
            bool installed,
            bool running,
            string version)
        {
            return new ServiceLifecycleStatus
            {
                Installed = installed,
                Running = running,
                AutomaticStart = installed,
                InstalledVersion = version,
                Owned = installed,
                RecoveryRequired = true
            };
        }

        /// <summary>
        /// True only when the text has no surrounding spaces and round-trips exactly through
        /// System.Version. For example 1.2.3 passes, while 01.2 fails because it prints as 1.2, and
        /// text with a space fails the trim check.
        /// </summary>
        private static bool IsCanonicalVersion(string value)
        {
            Version parsed;
            return !string.IsNullOrWhiteSpace(value) &&
                string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
                Version.TryParse(value, out parsed) &&
                string.Equals(value, parsed.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires exactly 64 characters, each 0 to 9 or a to f; uppercase hex or any other length
        /// fails.
        /// </summary>
        private static bool IsLowerSha256(string value)
        {
            if (value == null || value.Length != 64)
            {
                return false;
            }
            foreach (char character in value)
            {
                if (!((character >= '0' && character <= '9') ||
                    (character >= 'a' && character <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Wherever this class turns failures into results or recovery, exceptions of these three
        /// types are rethrown unchanged instead.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException ||
                exception is StackOverflowException ||
                exception is ThreadAbortException;
        }
    }
}
