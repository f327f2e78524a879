/*
 * Declares the internal interfaces and four small enums through which the guard's parts reach disk
 * attributes, registry policy, audit logs, service files, the full-restore handoff, runtime state
 * migration and security event tailing. Many persistent stores share a TryLoad/Save/Delete shape.
 * Several mutating calls take an expected prior value or version beside the new one, so the caller
 * hands over what it last saw. Objects returned by one call, such as staged binaries, swaps,
 * proofs and claims, are the arguments of later calls, which fixes part of the order callers must
 * follow. No behaviour lives here; only signatures are fixed.
 */
using System;
using System.Collections.Generic;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Numbering starts at 1, so default(FullRestoreServiceDisposition), which is 0, matches no
    /// named member. A field left unset reads as none of the four dispositions.
    /// </summary>
    internal enum FullRestoreServiceDisposition
    {
        Missing = 1,
        Deleted = 2,
        PreservedConflict = 3,
        Failed = 4
    }

    /// <summary>
    /// Explicit numbers run from 0 to 12 in declaration order, so each stage keeps its numeric
    /// value even if members are reordered in source. default(FullRestoreStage) is NotStarted.
    /// </summary>
    internal enum FullRestoreStage
    {
        NotStarted = 0,
        RestoreGate = 1,
        FullRestoreBarrier = 2,
        Pause = 3,
        SafetyMarker = 4,
        HandoffPrepared = 5,
        AuditStopped = 6,
        CurrentServiceRemoved = 7,
        LegacyServiceRemoved = 8,
        PolicyConfigurationDeleted = 9,
        TransactionStateDeleted = 10,
        PartialEvidencePersisted = 11,
        HandoffLaunched = 12
    }

    /// <summary>
    /// No explicit numbers, so the compiler assigns 0 to Restored and counts upward in declaration
    /// order. Reordering members changes their numeric values and changes which member is the
    /// default.
    /// </summary>
    internal enum FullRestoreUiItemStatus
    {
        Restored,
        Preserved,
        PendingExit,
        Incomplete
    }

    /// <summary>
    /// As with FullRestoreUiItemStatus, values follow declaration order, so Error is 0 and is
    /// therefore what an unset value of this enum holds.
    /// </summary>
    internal enum FullRestoreVisualState
    {
        Error,
        Busy,
        Success
    }

    /// <summary>
    /// CurrentUser is a Windows SecurityIdentifier rather than a name string, and elevation is a
    /// separate flag. A caller can check who is running and whether the token is elevated as two
    /// independent facts.
    /// </summary>
    internal interface IAdministrativeIdentity
    {
        System.Security.Principal.SecurityIdentifier CurrentUser { get; }
        bool IsElevatedAdministrator { get; }
    }

    /// <summary>
    /// FetchLatest returns the manifest that Download then takes, so every download is tied to a
    /// manifest the caller already holds.
    /// </summary>
    internal interface IApplicationReleaseClient
    {
        ApplicationReleaseManifest FetchLatest();
        void Download(ApplicationReleaseManifest manifest, string destinationPath);
    }

    /// <summary>
    /// The caller passes destinationExists instead of the committer looking it up. The committer is
    /// told whatever the caller observed about the destination.
    /// </summary>
    internal interface IAtomicStateCommitter
    {
        void Commit(string temporaryPath, string destinationPath, bool destinationExists);
    }

    /// <summary>
    /// Validate has no result value, so a rejected destination has to surface some way other than a
    /// return value, such as an exception. The audit root is passed with each call, not held by the
    /// guard.
    /// </summary>
    internal interface IAuditExportDestinationGuard
    {
        void Validate(string destinationPath, string auditRoot);
    }

    /// <summary>
    /// Extends IProtectionAuditLifecycle, so an implementation also supplies EnsureRunning. Code
    /// that only needs to start auditing can depend on the narrower interface.
    /// </summary>
    internal interface IAuditLifecycle : IProtectionAuditLifecycle
    {
        RestoreOutcome StopAndRestoreOwnedPolicy();
    }

    internal interface IAuditLifecycleEvidence
    {
        AuditLifecycleStopEvidence LastStopEvidence { get; }
    }

    /// <summary>
    /// Persists the same AuditLifecycleStopEvidence type that
    /// IAuditLifecycleEvidence.LastStopEvidence exposes. TryLoad reports absence through its bool
    /// result.
    /// </summary>
    internal interface IAuditLifecycleReceiptStore
    {
        bool TryLoad(out AuditLifecycleStopEvidence evidence);
        void Save(AuditLifecycleStopEvidence evidence);
        void Delete();
    }

    /// <summary>
    /// Deletion is two calls. Preview turns a date range into an AuditDeletePlan, and Delete takes
    /// that plan plus the requester's name, so the caller acts on a plan it previewed and passes
    /// back.
    /// </summary>
    internal interface IAuditLogDeletionBackend
    {
        AuditDeletePlan Preview(AuditDateRange range);
        AuditDeleteResult Delete(AuditDeletePlan plan, string requestedBy);
    }

    internal interface IAuditLogRootGuard
    {
        bool ValidateForRead(string root);
    }

    /// <summary>
    /// Each audit subcategory is addressed by its Guid. Read and Write exchange the same
    /// AuditPolicyValue type, so a value read earlier can be written back as is.
    /// </summary>
    internal interface IAuditPolicyGateway
    {
        AuditPolicyValue Read(System.Guid subcategory);
        void Write(System.Guid subcategory, AuditPolicyValue value);
    }

    /// <summary>
    /// TryEnter returns whether entry succeeded, while Enter has no result. Callers pair each
    /// successful entry with Exit.
    /// </summary>
    internal interface IAuditQueueGate
    {
        bool TryEnter();
        void Enter();
        void Exit();
    }

    /// <summary>
    /// Returns a System.Threading.Mutex, which is a disposable wait handle. The caller owns the
    /// returned object, including releasing and disposing it.
    /// </summary>
    internal interface IAuditStorageMutexFactory
    {
        System.Threading.Mutex Create(string name);
    }

    internal interface IAuditStorageRootGuard
    {
        void ValidateAndPrepare(string root);
        void ValidateExisting(string root);
    }

    internal interface IAuditStoreMaintenanceLog
    {
        void Append(AuditStoreMaintenanceRecord record);
    }

    /// <summary>
    /// Supplies wall-clock time as a UTC DateTime. IMonotonicClock is the separate source for raw
    /// timestamps and elapsed spans.
    /// </summary>
    internal interface IClock
    {
        System.DateTime UtcNow { get; }
    }

    /// <summary>
    /// Takes the disk, the read-only state the caller expects it to have now, and the wanted state,
    /// and returns a ProtectionMutationResult instead of void. IDiskAttributeGateway.SetReadOnly is
    /// the unconditional form.
    /// </summary>
    internal interface IConditionalDiskAttributeGateway
    {
        ProtectionMutationResult TrySetReadOnly(UsbDisk expectedDisk, bool expectedCurrentReadOnly, bool readOnly);
    }

    /// <summary>
    /// Policy counterpart of IConditionalDiskAttributeGateway. The caller passes the
    /// RegistryDwordSnapshot it expects to be current with the wanted flag and gets a
    /// ProtectionMutationResult back, the same signature as
    /// IProtectionReleaseBackend.SetWriteProtection.
    /// </summary>
    internal interface IConditionalPolicyGateway
    {
        ProtectionMutationResult TrySetWriteProtection(
            PolicyKind policy,
            RegistryDwordSnapshot expectedCurrent,
            bool enabled);
    }

    /// <summary>
    /// Same TryLoad/Save/Delete shape as IAuditLifecycleReceiptStore, here for
    /// DefenderDeviceControlOwnership. Delete takes no expected value, unlike
    /// IFullRestoreCompletionStore.Delete.
    /// </summary>
    internal interface IDefenderDeviceControlOwnershipStore
    {
        bool TryLoad(out DefenderDeviceControlOwnership state);
        void Save(DefenderDeviceControlOwnership state);
        void Delete();
    }

    /// <summary>
    /// DemandSupported takes no arguments, so it can be called before any policy files exist.
    /// Validate then receives the groups and rules file paths together.
    /// </summary>
    internal interface IDefenderPolicyValidator
    {
        void DemandSupported();
        void Validate(string groupsPath, string rulesPath);
    }

    internal interface IDeviceApprovalCoordinator
    {
        DeviceApprovalState InspectApprovalState();
        DevicePolicyStatus CompleteApproval(string approvalToken, long expectedConfigurationVersion);
    }

    /// <summary>
    /// LoadOrCreate returns a state directly, while TryLoad reports through its bool whether one
    /// was found. The caller chooses which call fits the situation, including whether absence
    /// counts as an error.
    /// </summary>
    internal interface IDeviceApprovalStateStore
    {
        DeviceApprovalState LoadOrCreate();
        bool TryLoad(out DeviceApprovalState state);
        void Save(DeviceApprovalState state);
        void Delete();
    }

    internal interface IDeviceArrivalFailSafe
    {
        ReconciliationResult ApplyBeforeReconcile(DevicePolicyConfiguration configuration, IList<UsbDisk> disks);
    }

    /// <summary>
    /// Changed uses the plain EventHandler and carries no data about what changed, so subscribers
    /// learn nothing from the event beyond the fact that it fired. Start and Stop bracket delivery,
    /// and the source is disposable.
    /// </summary>
    internal interface IDeviceChangeSource : IDisposable
    {
        event EventHandler Changed;
        void Start();
        void Stop();
    }

    internal interface IDeviceControlEnforcer
    {
        void FreezeAll();
        void ApplyApproved(IList<UsbDisk> approvedDevices);
        void RestoreOwnedSettings();
    }

    /// <summary>
    /// Registry values are addressed by one string. The RegistryValueSnapshot that Read returns is
    /// the type Restore accepts, so a value captured before WriteDword or WriteString can be put
    /// back later. IRegistryBackend is a separate DWORD-only contract with Delete instead of
    /// Restore.
    /// </summary>
    internal interface IDeviceControlRegistry
    {
        RegistryValueSnapshot Read(string address);
        void WriteDword(string address, int value);
        void WriteString(string address, string value);
        void Restore(string address, RegistryValueSnapshot value);
    }

    internal interface IDevicePolicyStore
    {
        bool TryLoad(out DevicePolicyConfiguration configuration);
        DevicePolicyConfiguration LoadOrCreate();
        /// <summary>
        /// Save takes both the configuration the caller expects to be stored and its replacement. A
        /// caller has to hold the configuration it loaded before it can replace it.
        /// </summary>
        void Save(DevicePolicyConfiguration expected, DevicePolicyConfiguration replacement);
        void Delete();
    }

    /// <summary>
    /// File steps behind diagnostic report writing. CreateNewFile returns a Stream that the caller
    /// owns and disposes, and FlushToDisk takes that same stream, so it has to be called while the
    /// stream is still open.
    /// </summary>
    internal interface IDiagnosticReportFileOperations
    {
        void CreateDirectory(string path);
        void CreateSecureDirectory(string path);
        System.IO.FileAttributes GetAttributes(string path);
        System.IO.Stream CreateNewFile(string path);
        void FlushToDisk(System.IO.Stream stream);
        void SetSecureDirectory(string path);
        void ValidateSecureDirectory(string path);
        void SetSecureFile(string path);
        void ValidateSecureFile(string path);
        bool FileExists(string path);
        void MoveFile(string temporaryPath, string destinationPath);
        void DeleteFile(string path);
    }

    /// <summary>
    /// A report goes to a temporary path first. Commit then takes both the temporary and
    /// destination paths, and DeleteOwnedTemporary takes the temporary path for cleanup.
    /// </summary>
    internal interface IDiagnosticReportStorage
    {
        void EnsureDirectory(string directory);
        void WriteTemporary(string temporaryPath, byte[] bytes);
        void Commit(string temporaryPath, string destinationPath);
        void DeleteOwnedTemporary(string temporaryPath);
    }

    internal interface IDiagnosticReportWriter
    {
        string Write(DiagnosticFailure failure);
    }

    /// <summary>
    /// Both calls take the full UsbDisk record the caller expects, so each call names the disk by
    /// that record and not by a bare number.
    /// </summary>
    internal interface IDiskAttributeGateway
    {
        bool IsReadOnly(UsbDisk expectedDisk);
        void SetReadOnly(UsbDisk expectedDisk, bool readOnly);
    }

    /// <summary>
    /// Has a set-only Enabled property and an EventRecordWritten event using
    /// System.Diagnostics.Eventing.Reader argument types, the shape of that namespace's
    /// EventLogWatcher. The backend is disposable.
    /// </summary>
    internal interface IEventLogWatcherBackend : IDisposable
    {
        event EventHandler<System.Diagnostics.Eventing.Reader.EventRecordWrittenEventArgs> EventRecordWritten;
        bool Enabled { set; }
    }

    internal interface IFreshServiceIdentityProvider
    {
        FreshServiceIdentity Capture();
    }

    internal interface IFullRestoreCompletionStore
    {
        bool TryLoad(out FullRestoreCompletionMarker marker);
        void Save(FullRestoreCompletionMarker marker);
        /// <summary>
        /// Delete takes the marker the caller expects to be stored. A caller needs a marker in
        /// hand, from TryLoad or its own Save, before it can delete one.
        /// </summary>
        void Delete(FullRestoreCompletionMarker expected);
    }

    internal interface IFullRestoreDataCleaner
    {
        void DeletePolicyConfiguration();
        void DeleteTransactionState();
    }

    /// <summary>
    /// Same byte-array Protect/Unprotect shape as ILicenseDataProtector and
    /// IRestoreHandoffDataProtector, but a distinct type. A class filling more than one of these
    /// roles has to implement each interface by name.
    /// </summary>
    internal interface IFullRestoreDataProtector
    {
        byte[] Protect(byte[] plaintext);
        byte[] Unprotect(byte[] ciphertext);
    }

    /// <summary>
    /// The two write calls take the completion time from the caller. WritePartialCorrection also
    /// carries an error code, a target and the causing Exception.
    /// </summary>
    internal interface IFullRestoreReportFinalizer
    {
        FullRestoreCompletionStatus RequireRecoverableStatus(string reportId);
        void RequireCleanPartial(string reportId);
        void WriteCompleted(string reportId, DateTime completedUtc);
        void WritePartialCorrection(
            string reportId,
            string errorCode,
            string target,
            Exception failure,
            DateTime completedUtc);
    }

    internal interface IFullRestoreReportWriter
    {
        void Write(FullRestoreReport report);
    }

    /// <summary>
    /// One call per KnownServiceIdentity returns a FullRestoreServiceResult.
    /// IFullRestoreVerifiedServicePort exposes observe, stop, cleanup and delete as separate calls.
    /// </summary>
    internal interface IFullRestoreServiceLifecycle
    {
        FullRestoreServiceResult StopAndDelete(KnownServiceIdentity identity);
    }

    /// <summary>
    /// PreventAutomaticInstall is read-only, and PreventAutomaticInstallation takes no arguments.
    /// The interface offers no member for clearing the flag.
    /// </summary>
    internal interface IFullRestoreSessionLatch
    {
        bool PreventAutomaticInstall { get; }
        void PreventAutomaticInstallation();
    }

    /// <summary>
    /// Observe produces the FullRestoreServiceObservation that Stop, CleanupOwnedFiles and Delete
    /// each take. Every later step acts on an observation taken earlier, not on the identity again.
    /// </summary>
    internal interface IFullRestoreVerifiedServicePort
    {
        FullRestoreServiceObservation Observe(KnownServiceIdentity identity);
        void Stop(FullRestoreServiceObservation observation);
        void CleanupOwnedFiles(FullRestoreServiceObservation observation);
        void Delete(FullRestoreServiceObservation observation);
    }

    internal interface IGlobalWritePolicyProbe
    {
        bool HasActiveRestriction();
    }

    /// <summary>
    /// Pairs the process ID with the start time the caller expects; IRestoreParentProcessWaiter
    /// takes only the ID. The OS can reuse a process ID, and the start time tells two processes
    /// with the same ID apart. The bool result answers within the given timeout.
    /// </summary>
    internal interface IIdentityBoundRestoreParentProcessWaiter
    {
        bool WaitForExit(int processId, DateTime expectedStartedUtc, TimeSpan timeout);
    }

    /// <summary>
    /// Copy, move and delete calls take a ServiceFileIdentity beside the path, naming the exact
    /// file object the caller observed through Observe. Within this interface, directories are
    /// created with CreateSecureDirectory and removed only through DeleteEmptyDirectory.
    /// </summary>
    internal interface IInstalledServiceFileBackend
    {
        string ProgramFilesPath { get; }
        ServiceFileObservation Observe(string path);
        void CreateSecureDirectory(string path);
        void CopySourceToNew(
            string sourcePath,
            ServiceFileIdentity expectedSource,
            string destinationPath);
        void MoveExact(
            string sourcePath,
            ServiceFileIdentity expectedSource,
            string destinationPath);
        void DeleteExact(string path, ServiceFileIdentity expectedIdentity);
        void DeleteEmptyDirectory(string path, ServiceFileIdentity expectedIdentity);
    }

    /// <summary>
    /// PlanInstall and PlanUpdate return a PlannedServiceInstall. The Stage overloads turn a plan
    /// or a source path into a StagedServiceBinary, which then feeds either CommitInstall or
    /// BackupInstalled.
    /// </summary>
    internal interface IInstalledServiceFiles
    {
        PlannedServiceInstall PlanInstall(string sourceExecutable, string expectedProductVersion);
        PlannedServiceInstall PlanUpdate(string sourceExecutable, string expectedProductVersion);
        void PrepareInstallDirectory(PlannedServiceInstall plan);
        StagedServiceBinary StageInstall(PlannedServiceInstall plan);
        StagedServiceBinary Stage(string sourceExecutable, string expectedProductVersion);
        StagedServiceBinary Stage(PlannedServiceInstall plan);
        InstalledBinary CommitInstall(StagedServiceBinary staged);
        /// <summary>
        /// BackupInstalled returns the ServiceBinarySwap that InstallReplacement must receive,
        /// together with the same staged binary and ownership. InstallReplacement returns a swap
        /// again.
        /// </summary>
        ServiceBinarySwap BackupInstalled(
            StagedServiceBinary staged,
            ServiceInstallState currentOwnership);
        ServiceBinarySwap InstallReplacement(
            StagedServiceBinary staged,
            ServiceInstallState currentOwnership,
            ServiceBinarySwap swap);
        /// <summary>
        /// CompleteUpdate, RetainReplacement, RestorePrevious and CompleteRollback each take a
        /// swap. None of them can be called before BackupInstalled or InstallReplacement has
        /// produced one.
        /// </summary>
        void CompleteUpdate(ServiceBinarySwap swap);
        void RetainReplacement(ServiceBinarySwap swap);
        void RestorePrevious(ServiceBinarySwap swap);
        void CompleteRollback(ServiceBinarySwap swap);
        void DeleteOwned(ServiceInstallState ownership);
        InstalledBinary VerifyOwned(
            ServiceInstallState ownership,
            ProtectionTransaction activeUpdate);
    }

    internal interface ILicenseDataProtector
    {
        byte[] Protect(byte[] plaintext);
        byte[] Unprotect(byte[] ciphertext);
    }

    internal interface ILicenseStateStore
    {
        bool TryLoad(out LicenseState state);
        void Save(LicenseState state);
    }

    /// <summary>
    /// Verify takes the expected configuration version together with a prepared DevicePolicyStatus.
    /// VerifyCurrentSafeMode takes nothing.
    /// </summary>
    internal interface ILocalUpdateSafetyVerifier
    {
        void Verify(
            long expectedConfigurationVersion,
            DevicePolicyStatus preparedStatus);
        void VerifyCurrentSafeMode();
    }

    internal interface IManagementEventWatcher : IDisposable
    {
        event EventHandler EventArrived;
        void Start();
        void Stop();
    }

    /// <summary>
    /// The factory builds a disposable watcher from a query string, and the caller owns its
    /// disposal. The watcher raises the data-less EventArrived between Start and Stop.
    /// </summary>
    internal interface IManagementEventWatcherFactory
    {
        IManagementEventWatcher Create(string query);
    }

    /// <summary>
    /// Timestamp is a raw long, and Elapsed turns a start and end pair into a TimeSpan. The two
    /// readings are only comparable when both come from the same clock.
    /// </summary>
    internal interface IMonotonicClock
    {
        long Timestamp { get; }
        TimeSpan Elapsed(long start, long end);
    }

    internal interface IPauseMaintenanceLog
    {
        void Append(PauseMaintenanceRecord record);
    }

    /// <summary>
    /// Start takes the interval on each call, so the period is chosen per start rather than at
    /// construction. Elapsed carries no data.
    /// </summary>
    internal interface IPeriodicReconciliationTimer : IDisposable
    {
        event EventHandler Elapsed;
        void Start(TimeSpan interval);
        void Stop();
    }

    internal interface IPhysicalDiskPnpResolver
    {
        string ResolvePnpInstanceId(int diskNumber);
    }

    internal interface IPhysicalDiskPnpSource
    {
        IList<DiskRecord> ReadDiskRecords();
    }

    internal interface IPhysicalDiskSession : IDisposable
    {
        PhysicalDiskHandleIdentity ReadIdentity();
        bool GetReadOnly();
        void SetReadOnly(bool readOnly, bool persist);
    }

    /// <summary>
    /// Open returns a disposable session for a device path and access mode, and the caller disposes
    /// it. On the session, SetReadOnly takes a persist flag beside the wanted state.
    /// </summary>
    internal interface IPhysicalDiskSessionFactory
    {
        IPhysicalDiskSession Open(string devicePath, bool writeAccess);
    }

    /// <summary>
    /// IsEditionKnown sits beside IsHomeEdition, so a false IsHomeEdition alone does not show that
    /// the edition was identified.
    /// </summary>
    internal interface IPlatformInfo
    {
        bool IsHomeEdition { get; }
        bool IsEditionKnown { get; }
        bool IsSupportedOperatingSystem { get; }
        string Description { get; }
    }

    internal interface IPolicyGateway
    {
        RegistryDwordSnapshot Read(PolicyKind policy);
        void SetProtected(PolicyKind policy);
        void SetWriteProtection(PolicyKind policy, bool enabled);
        bool IsProtected(PolicyKind policy);
        RestoreOutcome Restore(PolicyKind policy, RegistryDwordSnapshot snapshot);
        /// <summary>
        /// Both restore calls return a RestoreOutcome. This one also takes the value the caller
        /// expects to be current, beside the snapshot to put back.
        /// </summary>
        RestoreOutcome RestoreIfUnchanged(
            PolicyKind policy,
            RegistryDwordSnapshot expectedCurrent,
            RegistryDwordSnapshot snapshot);
    }

    /// <summary>
    /// Prepare on IRestoreHandoffPreparation returns this handle. It is disposable, and the caller
    /// owns its disposal.
    /// </summary>
    internal interface IPreparedFullRestoreHandoff : IDisposable
    {
        void Launch();
        void Abort();
        void MarkParentReady();
    }

    internal interface IProtectionAuditLifecycle
    {
        void EnsureRunning();
    }

    internal interface IProtectionIntentChangeStampSource
    {
        ProtectionIntentChangeStamp Read();
    }

    internal interface IProtectionIntentReader
    {
        ProtectionIntentState Load();
    }

    /// <summary>
    /// Extends IProtectionIntentReader, so a store can be passed where only Load is needed. Save
    /// takes a ProtectionIntent, while Load returns a ProtectionIntentState.
    /// </summary>
    internal interface IProtectionIntentStore : IProtectionIntentReader
    {
        void Save(ProtectionIntent intent);
    }

    internal interface IProtectionModeCoordinator
    {
        DevicePolicyStatus Inspect();
        /// <summary>
        /// Each mutating call takes the expected configuration version and returns a
        /// DevicePolicyStatus. Inspect and the parameterless Recover take no version.
        /// </summary>
        DevicePolicyStatus SwitchMode(ProtectionMode target, long expectedVersion);
        DevicePolicyStatus AddAllowedDevice(string deviceKey, long expectedVersion);
        DevicePolicyStatus RemoveAllowedDevice(string deviceKey, long expectedVersion);
        DevicePolicyStatus Recover();
        DevicePolicyStatus Recover(long expectedVersion);
        DevicePolicyStatus PrepareUpdate(long expectedVersion);
        DevicePolicyStatus PrepareUninstall(long expectedVersion);
    }

    internal interface IProtectionOperationGate
    {
        IProtectionOperationLease TryAcquire();
    }

    /// <summary>
    /// TryAcquire returns this lease rather than a bool. The caller checks Acquired and, since the
    /// lease is IDisposable, disposes it. WasAbandoned is reported separately from Acquired.
    /// </summary>
    internal interface IProtectionOperationLease : IDisposable
    {
        bool Acquired { get; }
        bool WasAbandoned { get; }
    }

    /// <summary>
    /// Create reports through createdNew whether it made a new mutex under that name. Verify then
    /// takes that mutex back for checking.
    /// </summary>
    internal interface IProtectionOperationMutexKernel
    {
        System.Threading.Mutex Create(
            string mutexName,
            out bool createdNew);
        void Verify(System.Threading.Mutex mutex);
    }

    internal interface IProtectionPauseCoordinator
    {
        PauseResult Pause(Action<PauseProgress> progress);
    }

    internal interface IProtectionPauseLifetimeKernel
    {
        System.Threading.Mutex CreateOwned(string token);
        System.Threading.Mutex OpenVerified(string token);
    }

    internal interface IProtectionPauseServiceCoordinator
    {
        IProtectionPauseServiceLease PauseAndDrain(string transactionId);
    }

    /// <summary>
    /// PauseAndDrain takes a transaction ID and returns this disposable lease. ServiceWasRunning,
    /// NotifyIntentChanged and RecheckStatus are used while the caller holds it.
    /// </summary>
    internal interface IProtectionPauseServiceLease : IDisposable
    {
        bool ServiceWasRunning { get; }
        void NotifyIntentChanged();
        void RecheckStatus();
    }

    /// <summary>
    /// CaptureOriginalState yields a ProtectionReleaseSnapshot. Policy and disk setters take the
    /// expected current value and return ProtectionMutationResult. The restore calls take the
    /// original plus the state the caller expects now, and return RestoreOutcome.
    /// </summary>
    internal interface IProtectionReleaseBackend
    {
        ProtectionReleaseSnapshot CaptureOriginalState(
            string transactionId,
            DateTime capturedUtc);
        ProtectionMutationResult SetWriteProtection(
            PolicyKind policy,
            RegistryDwordSnapshot expectedCurrent,
            bool enabled);
        RegistryDwordSnapshot ReadWriteProtection(PolicyKind policy);
        void ValidateCurrentDiskSet(ProtectionReleaseSnapshot snapshot);
        ProtectionMutationResult SetDiskReadOnly(
            DiskReadOnlySnapshot disk,
            bool expectedCurrentReadOnly,
            bool readOnly);
        bool IsDiskReadOnly(DiskReadOnlySnapshot disk);
        RestoreOutcome RestorePolicyIfUnchanged(
            PolicyKind policy,
            RegistryDwordSnapshot original,
            bool expectedCurrentEnabled);
        RestoreOutcome RestoreDiskIfUnchanged(
            DiskReadOnlySnapshot original,
            bool expectedCurrentReadOnly);
    }

    /// <summary>
    /// Exists lets a caller check for a transaction before calling Load, which returns the object
    /// directly and has no Try form.
    /// </summary>
    internal interface IProtectionStateStore
    {
        bool Exists { get; }
        ProtectionTransaction Load();
        void Save(ProtectionTransaction transaction);
        void Delete();
    }

    internal interface IRegistryBackend
    {
        RegistryDwordSnapshot Read(string address);
        void WriteDword(string address, int value);
        void Delete(string address);
    }

    internal interface IReloadableProtectionIntentReader : IProtectionIntentReader
    {
        void Invalidate();
    }

    internal interface IRestoreCompletionAuthority
    {
        FullRestoreCompletionStatus RequireOwnedStatus(string reportId);
        void RequirePartial(string reportId);
        void PreservePartial(string reportId);
        void PromotePartialToCompleted(string reportId, DateTime completedUtc);
    }

    /// <summary>
    /// Deletion works through handles. OpenRoot opens an exact path, EnumerateDirectory lists a
    /// directory handle, OpenChild opens one exact leaf name under a parent handle, and
    /// SetDeleteDisposition marks a handle. Children are reached through their parent's handle, not
    /// through a full path string.
    /// </summary>
    internal interface IRestoreHandleBoundDeletionKernel
    {
        IRestoreDeletionHandle OpenRoot(string exactPath);
        RestoreDeletionIdentity Inspect(IRestoreDeletionHandle handle);
        IList<RestoreDeletionEntry> EnumerateDirectory(IRestoreDeletionHandle directory);
        IRestoreDeletionHandle OpenChild(
            IRestoreDeletionHandle parentDirectory,
            string exactLeafName);
        void SetDeleteDisposition(IRestoreDeletionHandle handle);
    }

    internal interface IRestoreHandoffCleanupScheduler
    {
        void Schedule(RestoreHandoffManifest manifest);
    }

    internal interface IRestoreHandoffDataProtector
    {
        byte[] Protect(byte[] plaintext);
        byte[] Unprotect(byte[] ciphertext);
    }

    /// <summary>
    /// MarkCompleted returns a RestoreHandoffJournal, so callers continue with the returned
    /// journal. IsCompleted checks one path against a journal.
    /// </summary>
    internal interface IRestoreHandoffJournalStore
    {
        RestoreHandoffJournal LoadOrCreate(RestoreHandoffManifest manifest);
        RestoreHandoffJournal LoadExisting(RestoreHandoffManifest manifest);
        bool IsCompleted(RestoreHandoffJournal journal, string path);
        RestoreHandoffJournal MarkCompleted(
            RestoreHandoffJournal journal,
            string path,
            DateTime completedUtc);
    }

    internal interface IRestoreHandoffLauncher
    {
        void Launch(FullRestoreHandoffRequest request);
    }

    /// <summary>
    /// Inspect returns a preclaim from the arguments, and Claim turns the same arguments into a
    /// RestoreHandoffClaim. Recover builds a claim from a recovery candidate, and Delete consumes a
    /// claim.
    /// </summary>
    internal interface IRestoreHandoffManifestClaimer
    {
        RestoreHandoffPreclaim Inspect(RestoreHandoffArguments arguments);
        RestoreHandoffClaim Claim(RestoreHandoffArguments arguments);
        RestoreHandoffClaim Recover(RestoreHandoffRecoveryCandidate candidate);
        void Delete(RestoreHandoffClaim claim);
    }

    internal interface IRestoreHandoffManifestPathProvider
    {
        string CreatePath(string token);
    }

    internal interface IRestoreHandoffManifestStore
    {
        RestoreHandoffManifest Load(string path);
        void Delete(string path);
    }

    internal interface IRestoreHandoffManifestWriter
    {
        void Save(string path, RestoreHandoffManifest manifest);
    }

    internal interface IRestoreHandoffPathGuard
    {
        void Validate(string path);
    }

    internal interface IRestoreHandoffPathInspector
    {
        bool HasReparsePoint(string path);
    }

    internal interface IRestoreHandoffPreparation
    {
        IPreparedFullRestoreHandoff Prepare(
            FullRestoreHandoffRequest request);
    }

    internal interface IRestoreHandoffProcessLauncher
    {
        void Start(string executablePath, string[] arguments);
    }

    internal interface IRestoreHandoffProcessingDirectory
    {
        string[] GetTopLevelFiles(string root);
    }

    internal interface IRestoreHandoffProcessingDiscovery
    {
        IList<RestoreHandoffRecoveryCandidate> FindAll();
        RestoreHandoffRecoveryCandidate FindSingle();
        RestoreHandoffRecoveryCandidate Find(string token);
    }

    internal interface IRestoreHandoffRecoveryClaimer
    {
        RestoreHandoffClaim Recover(RestoreHandoffRecoveryCandidate candidate);
        void Retire(RestoreHandoffRecoveryCandidate candidate);
    }

    internal interface IRestoreHandoffRecoveryProcessLauncher
    {
        void StartRecovery(string executablePath, string token);
    }

    internal interface IRestoreHandoffResultWriter
    {
        void Write(RestoreHandoffResult result);
    }

    internal interface IRestoreHandoffTokenSource
    {
        string CreateToken();
    }

    internal interface IRestoreHelperProofVerifier
    {
        void Verify(RestoreHandoffManifest manifest);
    }

    /// <summary>
    /// Stage returns the RestoreHelperProof that Delete later takes back.
    /// </summary>
    internal interface IRestoreHelperStager
    {
        RestoreHelperProof Stage();
        void Delete(RestoreHelperProof proof);
    }

    internal interface IRestoreOwnedPathCleaner
    {
        void DeleteOwnedPath(string path);
    }

    internal interface IRestoreParentProcessKernel
    {
        IRestoreParentProcessSession Open(int processId);
    }

    /// <summary>
    /// StartedUtc exposes the opened process's start time, so it can be compared with an expected
    /// value like the one IIdentityBoundRestoreParentProcessWaiter takes.
    /// </summary>
    internal interface IRestoreParentProcessSession : IDisposable
    {
        DateTime StartedUtc { get; }
        bool WaitForExit(TimeSpan timeout);
    }

    internal interface IRestoreParentProcessWaiter
    {
        bool WaitForExit(int processId, TimeSpan timeout);
    }

    /// <summary>
    /// Require and RequirePersistent take the same four values: token, report ID, parent process ID
    /// and parent start time.
    /// </summary>
    internal interface IRestoreParentReadyReader
    {
        void Require(
            string token,
            string reportId,
            int parentProcessId,
            DateTime parentProcessStartedUtc);
        void RequirePersistent(
            string token,
            string reportId,
            int parentProcessId,
            DateTime parentProcessStartedUtc);
    }

    internal interface IRestoreParentReadyWriter
    {
        void Save(RestoreParentReadyReceipt receipt);
    }

    internal interface IRetiredLegacyServiceOwnershipVerifier
    {
        ServiceInstallState LoadRetiredLegacyOwnership();
    }

    internal interface IRuntimeStateBoundDirectoryInitializer
    {
        void Ensure(
            string commonApplicationData,
            string prefixedParent,
            string runtimeDirectory);
    }

    internal interface IRuntimeStateDirectoryAnchor : IDisposable
    {
        RuntimeStateDirectoryObservation Capture();
    }

    internal interface IRuntimeStateDirectoryAnchorProvider
    {
        IRuntimeStateDirectoryAnchor Open(string path);
    }

    internal interface IRuntimeStateDirectoryIdentityProvider
    {
        RuntimeStateDirectoryObservation Capture(string path);
    }

    internal interface IRuntimeStateDirectoryMover
    {
        void MoveExact(VerifiedLegacyStateProof proof, string destinationPath);
    }

    internal interface IRuntimeStateDocumentValidator
    {
        void Validate(string fileName, byte[] document);
        RuntimeStateDocumentDisposition GetDisposition(
            string fileName,
            byte[] document);
    }

    internal interface IRuntimeStateKnownServiceStopCoordinator
    {
        void RecoverPending(string committedActivationMigrationId);
        IRuntimeStateKnownServiceStopLease EnsureStopped(string expectedMigrationId);
    }

    /// <summary>
    /// EnsureStopped hands out this lease. VerifyFresh, MarkDoNotRestore, Commit and Restore act on
    /// it, and the caller disposes it.
    /// </summary>
    internal interface IRuntimeStateKnownServiceStopLease : IDisposable
    {
        void VerifyFresh();
        void MarkDoNotRestore();
        void Commit();
        void Restore();
    }

    internal interface IRuntimeStateLegacySecurityPreparer
    {
        void Prepare(string legacyRoot, string[] knownStateFileNames);
    }

    internal interface IRuntimeStateMigrationAuthorization
    {
        bool AllowsMigration(
            RuntimeStateRootProof legacy,
            RuntimeStateRootProof current);
    }

    /// <summary>
    /// Proof objects pass from call to call. CaptureRoot yields a RuntimeStateRootProof,
    /// PrepareStaging yields the staging proof, and WriteStaged, ReadStaged and CommitStaged each
    /// take that staging proof with the manifest.
    /// </summary>
    internal interface IRuntimeStateMigrationBackend
    {
        void InitializeCurrentRoot();
        RuntimeStateRootProof CaptureRoot(string path);
        void VerifyRoot(RuntimeStateRootProof proof);
        RuntimeStateEntry[] EnumerateLegacy(RuntimeStateRootProof legacy);
        RuntimeStateEntry[] EnumerateCurrent(RuntimeStateRootProof current);
        bool TryReadStable(
            RuntimeStateRootProof root,
            string fileName,
            out RuntimeStateFileSnapshot snapshot);
        string GetCommittedActivationMigrationId(
            RuntimeStateRootProof current,
            IRuntimeStateDocumentValidator validator);
        string GetResumeConflict(
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest expected);
        void VerifySnapshotFresh(
            RuntimeStateRootProof root,
            RuntimeStateFileSnapshot snapshot);
        RuntimeStateStagingProof PrepareStaging(
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest manifest);
        void WriteStaged(
            RuntimeStateStagingProof staging,
            RuntimeStateMigrationManifest manifest,
            RuntimeStateFileSnapshot snapshot);
        byte[] ReadStaged(
            RuntimeStateStagingProof staging,
            RuntimeStateMigrationManifest manifest,
            string fileName);
        void CommitStaged(
            RuntimeStateStagingProof staging,
            RuntimeStateMigrationManifest manifest,
            RuntimeStateFileSnapshot snapshot);
        void WriteManifest(
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest manifest);
        void MarkActive(
            RuntimeStateRootProof current,
            RuntimeStateMigrationManifest manifest);
        /// <summary>
        /// TryQuarantineLegacy reports success as a bool, unlike the void calls around it.
        /// </summary>
        bool TryQuarantineLegacy(VerifiedLegacyStateProof proof);
        void PersistDiagnostic(RuntimeStateMigrationDiagnostic diagnostic);
    }

    internal interface IRuntimeStateMigrationServicePrimitives
    {
        void TerminateRuntimeStateMigrationFresh(ServiceDiscoveryRecord freshRecord);
        void StartRuntimeStateMigrationFresh(ServiceDiscoveryRecord freshRecord);
    }

    internal interface IRuntimeStateSecureDirectoryPrimitive
    {
        void EnsureSecure(string path);
    }

    internal interface IRuntimeStateServiceIdentityPreflight
    {
        void VerifyCoherentIdentity();
    }

    /// <summary>
    /// Replace and Delete take the expected transaction. VerifyExact checks one without replacing
    /// it, and Create is a separate call from Replace.
    /// </summary>
    internal interface IRuntimeStateServiceStopTransactionStore
    {
        bool TryLoad(out RuntimeStateServiceStopTransaction transaction);
        void Create(RuntimeStateServiceStopTransaction transaction);
        void Replace(
            RuntimeStateServiceStopTransaction expected,
            RuntimeStateServiceStopTransaction replacement);
        void VerifyExact(RuntimeStateServiceStopTransaction expected);
        void Delete(RuntimeStateServiceStopTransaction expected);
    }

    internal interface IRuntimeStateStagedFileMover
    {
        void MoveExact(
            string sourcePath,
            string destinationPath,
            string expectedSourceParentObjectIdentity,
            string expectedDestinationParentObjectIdentity,
            RuntimeStateFileSnapshot snapshot);
    }

    internal interface IRuntimeStateVerifiedServiceMigrationMutationSession
    {
        void TerminateExact(RuntimeStateKnownServiceObservation observation);
        void StartPreviouslyRunning(
            KnownServiceIdentity identity,
            string stableFingerprint);
    }

    /// <summary>
    /// Adds Stop over IRuntimeStateVerifiedServiceMigrationMutationSession. The two share the
    /// TerminateExact and StartPreviouslyRunning signatures, but neither interface derives from the
    /// other.
    /// </summary>
    internal interface IRuntimeStateVerifiedServiceMutationSession
    {
        void Stop(RuntimeStateKnownServiceObservation observation);
        void TerminateExact(RuntimeStateKnownServiceObservation observation);
        void StartPreviouslyRunning(
            KnownServiceIdentity identity,
            string stableFingerprint);
    }

    internal interface IRuntimeStateVerifiedServiceStopPort
    {
        RuntimeStateKnownServiceObservation Observe(KnownServiceIdentity identity);
        /// <summary>
        /// Binding needs a RuntimeStateKnownServiceStopCoordinator.MutationAuthority, a type nested
        /// in that coordinator class. A mutation session comes from this port only with that
        /// authority in hand.
        /// </summary>
        IRuntimeStateVerifiedServiceMutationSession BindMutationTransaction(
            RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority);
        string GetStableFingerprint(RuntimeStateKnownServiceObservation observation);
    }

    internal interface IRuntimeStateWriterQuiescence
    {
        RuntimeStateQuiescenceProof ProveStopped();
    }

    internal interface ISecurityEventBookmarkStore
    {
        string BookmarkPath { get; }
        SecurityEventBookmarkState Load();
        SecurityEventBookmarkState LoadOrCreate(SecurityEventBookmarkState proposed);
        /// <summary>
        /// Takes the proposed state and a deleteLegacy callback, so removing the legacy bookmark is
        /// handed to the store within the same call.
        /// </summary>
        SecurityEventBookmarkState CommitLegacyMigration(
            SecurityEventBookmarkState proposed,
            Action deleteLegacy);
        void Save(SecurityEventBookmarkState bookmarkState);
    }

    internal interface ISecurityEventBookmarkValidator
    {
        SecurityEventBookmarkValidationResult Validate(string bookmarkXml);
    }

    /// <summary>
    /// Queue returns a bool, so whether the action was accepted comes back to the caller.
    /// ISecurityEventFailureCleanupThreadStarter.TryStart has the same shape.
    /// </summary>
    internal interface ISecurityEventDeliveryDispatcher
    {
        bool Queue(Action action);
    }

    internal interface ISecurityEventFailureCleanupThreadStarter
    {
        bool TryStart(Action action);
    }

    internal interface ISecurityEventLegacyBookmarkMigrator
    {
        SecurityEventBookmarkState Migrate(
            ISecurityEventBookmarkStore destination,
            SecurityEventBookmarkState current);
    }

    internal interface ISecurityEventLegacyBookmarkSource
    {
        bool TryLoad(out string bookmarkXml);
        void Delete(string expectedBookmarkXml);
    }

    internal interface ISecurityEventRecord : IDisposable
    {
        string ToXml();
        string GetBookmarkXml();
    }

    /// <summary>
    /// Schedule returns an IDisposable handle, and the caller owns it.
    /// </summary>
    internal interface ISecurityEventRetryScheduler
    {
        IDisposable Schedule(TimeSpan delay, Action action);
    }

    /// <summary>
    /// Start takes two callbacks: one receives each event as XML text, the other receives
    /// exceptions.
    /// </summary>
    internal interface ISecurityEventSubscription : IDisposable
    {
        void Start(Action<string> onEventXml, Action<Exception> onError);
        void Stop();
    }

    /// <summary>
    /// Returns the tail bookmark as XML, the same string form
    /// ISecurityEventBookmarkValidator.Validate accepts.
    /// </summary>
    internal interface ISecurityEventTailBookmarkProvider
    {
        string CaptureTailBookmarkXml();
    }
}
