/*
 * Defines the startup outcome types and the chain that lets startup and runtime-state migration
 * act on known Windows services only through sealed observations. StartupServiceObserver reads a
 * service, classifies it and seals the result in a StartupServiceState with a private token. The
 * mutation gateway and the migration executor demand that seal, re-check its binding, and obtain
 * authorization before each stop, termination, deletion or file cleanup. A migration transaction
 * binds a MutationAuthority into sessions that allow each stop, termination and restart at most
 * once per service name. Restarts are matched against a length-prefixed stable fingerprint taken
 * earlier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;

namespace UsbReadOnlyGuard
{
    public sealed class StartupProgress
    {
        /// <summary>
        /// Steps are 1-based: with totalSteps 5, step numbers 1 through 5 are accepted and 0 or 6
        /// throws; title and detail are both checked by StartupInlineText.Require.
        /// </summary>
        public StartupProgress(int stepNumber, int totalSteps, string title, string detail)
        {
            if (totalSteps <= 0)
            {
                throw new ArgumentOutOfRangeException("totalSteps", "The total step count must be positive.");
            }
            if (stepNumber <= 0 || stepNumber > totalSteps)
            {
                throw new ArgumentOutOfRangeException("stepNumber", "The step number must be within the total step count.");
            }

            StepNumber = stepNumber;
            TotalSteps = totalSteps;
            Title = StartupInlineText.Require(title, "title");
            Detail = StartupInlineText.Require(detail, "detail");
        }

        public int StepNumber { get; private set; }
        public int TotalSteps { get; private set; }
        public string Title { get; private set; }
        public string Detail { get; private set; }
    }

    /// <summary>
    /// Instances come only from the four factory methods, and the private constructor keeps the
    /// success and failure states consistent.
    /// </summary>
    public sealed class StartupResult
    {
        private const string ActiveSummary = "只读保护已开启";
        private const string WaitingSummary = "只读保护已开启，等待 USB 设备";
        private readonly DiagnosticAttempt[] attempts;

        private StartupResult(
            bool succeeded,
            bool waitingForUsb,
            string summary,
            DiagnosticFailure failure,
            IEnumerable<DiagnosticAttempt> attempts,
            ProtectionIntent? intent)
        {
            // A success carries no failure, a failure must carry one, and a failure can never be
            // waiting for USB.
            if (succeeded && failure != null)
            {
                throw new ArgumentException("A successful startup result cannot contain a failure.", "failure");
            }
            if (!succeeded && failure == null)
            {
                throw new ArgumentNullException("failure", "A failed startup result requires a diagnostic failure.");
            }
            if (!succeeded && waitingForUsb)
            {
                throw new ArgumentException("A failed startup result cannot wait for USB.", "waitingForUsb");
            }

            string safeSummary = StartupInlineText.Require(summary, "summary");
            // Protect results must use the exact summary text for their USB state, compared
            // ordinally: WaitingSummary when waiting, ActiveSummary otherwise. Paused and restore
            // results skip this check because their intent is not Protect.
            if (succeeded && intent == ProtectionIntent.Protect)
            {
                if (!string.Equals(safeSummary, waitingForUsb ? WaitingSummary : ActiveSummary, StringComparison.Ordinal))
                {
                    throw new ArgumentException(
                        "A successful startup summary must match its verified state.",
                        "summary");
                }
            }
            // A success must name its intent and a failure must not, so Intent.HasValue equals
            // Succeeded for every constructed result.
            if (succeeded && !intent.HasValue)
            {
                throw new ArgumentNullException("intent", "A successful startup result requires an explicit protection intent.");
            }
            if (!succeeded && intent.HasValue)
            {
                throw new ArgumentException("A failed startup result cannot contain a protection intent.", "intent");
            }
            // A failure may not reuse either protection-on summary, so the summary text alone
            // never makes a failed start look active.
            if (!succeeded && (string.Equals(safeSummary, ActiveSummary, StringComparison.Ordinal) ||
                               string.Equals(safeSummary, WaitingSummary, StringComparison.Ordinal)))
            {
                throw new ArgumentException("A failed startup result cannot use a successful summary.", "summary");
            }

            Succeeded = succeeded;
            WaitingForUsb = waitingForUsb;
            Summary = safeSummary;
            Failure = failure;
            Intent = intent;
            // Attempts are copied into a private array and the Attempts property hands out clones,
            // so later changes to the caller's sequence or to returned arrays do not reach the
            // stored list.
            this.attempts = CopyAttempts(attempts);
        }

        public bool Succeeded { get; private set; }
        public bool WaitingForUsb { get; private set; }
        public string Summary { get; private set; }
        public DiagnosticFailure Failure { get; private set; }
        public ProtectionIntent? Intent { get; private set; }
        public DiagnosticAttempt[] Attempts { get { return (DiagnosticAttempt[])attempts.Clone(); } }

        /// <summary>
        /// Always uses the Protect intent, so the summary must be ActiveSummary or WaitingSummary
        /// to match waitingForUsb, or the constructor throws.
        /// </summary>
        public static StartupResult Success(bool waitingForUsb, string summary, IEnumerable<DiagnosticAttempt> attempts)
        {
            return new StartupResult(true, waitingForUsb, summary, null, attempts, ProtectionIntent.Protect);
        }

        public static StartupResult Paused(IEnumerable<DiagnosticAttempt> attempts)
        {
            return new StartupResult(
                true,
                false,
                "只读保护已暂停，后台服务正常",
                null,
                attempts,
                ProtectionIntent.Paused);
        }

        /// <summary>
        /// Carries no attempts; the null sequence becomes an empty array.
        /// </summary>
        public static StartupResult RestoreCompleted()
        {
            return new StartupResult(
                true,
                false,
                "完全恢复已完成",
                null,
                null,
                ProtectionIntent.FullRestoreCompleted);
        }

        public static StartupResult Failed(
            string summary,
            DiagnosticFailure failure,
            IEnumerable<DiagnosticAttempt> attempts)
        {
            return new StartupResult(false, false, summary, failure, attempts, null);
        }

        /// <summary>
        /// Enumerates the sequence once. A null sequence means no attempts, but a null element
        /// throws.
        /// </summary>
        private static DiagnosticAttempt[] CopyAttempts(IEnumerable<DiagnosticAttempt> values)
        {
            if (values == null)
            {
                return new DiagnosticAttempt[0];
            }

            List<DiagnosticAttempt> copied = new List<DiagnosticAttempt>();
            foreach (DiagnosticAttempt attempt in values)
            {
                if (attempt == null)
                {
                    throw new ArgumentException("Startup attempts cannot contain null.", "attempts");
                }
                copied.Add(attempt);
            }

            return copied.ToArray();
        }
    }

    /// <summary>
    /// Pairs a discovery record with the deletion-pending flag read alongside it; the record is
    /// required.
    /// </summary>
    internal sealed class StartupServiceEvidence
    {
        internal StartupServiceEvidence(ServiceDiscoveryRecord record, bool markedForDeletion)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }
            Record = record;
            MarkedForDeletion = markedForDeletion;
        }

        internal ServiceDiscoveryRecord Record { get; private set; }
        internal bool MarkedForDeletion { get; private set; }
    }

    /// <summary>
    /// A sealed observation. Only code holding StartupServiceObserver's private token can build
    /// one, and it keeps a fingerprint of the record it was built from.
    /// </summary>
    internal sealed class StartupServiceState
    {
        private readonly ServiceRecordFingerprint fingerprint;

        internal StartupServiceState(
            object issuerToken,
            KnownServiceIdentity identity,
            ServiceClassification classification,
            bool markedForDeletion)
        {
            // The token is compared by reference, so any other object, even a fresh new object(),
            // is rejected.
            if (!StartupServiceObserver.IsIssuerToken(issuerToken))
            {
                throw new System.Security.SecurityException("Only the sealed startup observer can issue service state.");
            }
            if (classification == null || classification.Record == null)
            {
                throw new ArgumentNullException("classification");
            }
            // The identity and the classified record must name the same service, compared ignoring
            // case.
            if (identity == null || !string.Equals(
                identity.ServiceName,
                classification.Record.ServiceName,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Security.SecurityException(
                    "The startup observation is not bound to the requested known service.");
            }

            Identity = identity;
            Classification = classification;
            MarkedForDeletion = markedForDeletion;
            // Taken at construction so that DemandBoundClassification can later detect a record
            // that no longer matches.
            fingerprint = new ServiceRecordFingerprint(classification.Record);
        }

        internal ServiceClassification Classification { get; private set; }
        internal KnownServiceIdentity Identity { get; private set; }
        internal bool MarkedForDeletion { get; private set; }

        /// <summary>
        /// Repeats the construction-time binding checks and also requires the stored record to
        /// still match the fingerprint; each gateway and migration mutation calls this before
        /// acting.
        /// </summary>
        internal void DemandBoundClassification()
        {
            if (Classification == null ||
                Classification.Record == null ||
                Identity == null ||
                !string.Equals(
                    Identity.ServiceName,
                    Classification.Record.ServiceName,
                    StringComparison.OrdinalIgnoreCase) ||
                !fingerprint.Matches(Classification.Record))
            {
                throw new System.Security.SecurityException(
                    "The startup observation is not bound to its classification.");
            }
        }
    }

    internal sealed class StartupServiceObserver
    {
        /// <summary>
        /// The identity of this single object is the seal. Observe is the only place that passes it
        /// on, to StartupServiceState's constructor.
        /// </summary>
        private static readonly object IssuerToken = new object();
        private readonly ServiceClassifier classifier;
        private readonly IStartupServiceObservationReader reader;

        internal StartupServiceObserver(
            ServiceClassifier classifier,
            IStartupServiceObservationReader reader)
        {
            if (classifier == null)
            {
                throw new ArgumentNullException("classifier");
            }
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            this.classifier = classifier;
            this.reader = reader;
        }

        internal static bool IsIssuerToken(object candidate)
        {
            return ReferenceEquals(IssuerToken, candidate);
        }

        internal StartupServiceState Observe(KnownServiceIdentity identity)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }

            // The reader's evidence must be present and must name the requested service; an absent
            // or mismatched read is raised as a security error, not returned as a missing service.
            StartupServiceEvidence evidence = reader.ReadStartupService(identity);
            if (evidence == null || evidence.Record == null ||
                !string.Equals(identity.ServiceName, evidence.Record.ServiceName, StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Security.SecurityException(
                    "A complete startup service observation is required.");
            }

            // Classification happens after the name check, and the state constructor then
            // re-checks the name against the classified record.
            ServiceClassification classification = classifier.Classify(evidence.Record);
            return new StartupServiceState(IssuerToken, identity, classification, evidence.MarkedForDeletion);
        }
    }

    internal sealed class StartupProtectionVerification
    {
        internal StartupProtectionVerification(
            bool serviceIdentityVerified,
            bool serviceVersionCurrent,
            bool automaticStart,
            bool serviceRunning,
            bool communicationSucceeded,
            bool protectionPolicyReached,
            int discoveredUsbDevices,
            int protectedUsbDevices)
        {
            // Counts must be non-negative and protected cannot exceed discovered: 3 discovered
            // with 4 protected throws.
            if (discoveredUsbDevices < 0)
            {
                throw new ArgumentOutOfRangeException("discoveredUsbDevices");
            }
            if (protectedUsbDevices < 0 || protectedUsbDevices > discoveredUsbDevices)
            {
                throw new ArgumentOutOfRangeException("protectedUsbDevices");
            }

            ServiceIdentityVerified = serviceIdentityVerified;
            ServiceVersionCurrent = serviceVersionCurrent;
            AutomaticStart = automaticStart;
            ServiceRunning = serviceRunning;
            CommunicationSucceeded = communicationSucceeded;
            ProtectionPolicyReached = protectionPolicyReached;
            DiscoveredUsbDevices = discoveredUsbDevices;
            ProtectedUsbDevices = protectedUsbDevices;
        }

        internal bool ServiceIdentityVerified { get; private set; }
        internal bool ServiceVersionCurrent { get; private set; }
        internal bool AutomaticStart { get; private set; }
        internal bool ServiceRunning { get; private set; }
        internal bool CommunicationSucceeded { get; private set; }
        internal bool ProtectionPolicyReached { get; private set; }
        internal int DiscoveredUsbDevices { get; private set; }
        internal int ProtectedUsbDevices { get; private set; }

        /// <summary>
        /// Every flag must be true and every discovered device protected. With all flags true, 3
        /// discovered and 2 protected fails, while 0 discovered and 0 protected passes.
        /// </summary>
        internal bool AllChecksPassed
        {
            get
            {
                return ServiceIdentityVerified &&
                       ServiceVersionCurrent &&
                       AutomaticStart &&
                       ServiceRunning &&
                       CommunicationSucceeded &&
                       ProtectionPolicyReached &&
                       ProtectedUsbDevices == DiscoveredUsbDevices;
            }
        }
    }

    /// <summary>
    /// Each mutation follows the same path: demand a bound sealed observation, ask the authorizer
    /// for a typed authorization built from its classification, then hand that authorization to the
    /// executor.
    /// </summary>
    internal sealed class StartupAuthorizedMutationGateway
    {
        private readonly ServiceBootstrapMutationAuthorizer authorizer;
        private readonly ServiceBootstrapAuthorizedMutationExecutor executor;
        private readonly VerifiedOwnedFilesAuthority filesAuthority;

        internal StartupAuthorizedMutationGateway(
            ServiceBootstrapMutationAuthorizer authorizer,
            ServiceBootstrapAuthorizedMutationExecutor executor,
            VerifiedOwnedFilesAuthority filesAuthority)
        {
            if (authorizer == null)
            {
                throw new ArgumentNullException("authorizer");
            }
            if (executor == null)
            {
                throw new ArgumentNullException("executor");
            }
            if (filesAuthority == null)
            {
                throw new ArgumentNullException("filesAuthority");
            }

            this.authorizer = authorizer;
            this.executor = executor;
            this.filesAuthority = filesAuthority;
        }

        internal void Stop(StartupServiceState observed)
        {
            DemandObservation(observed);
            ServiceStopAuthorization authorization = authorizer.AuthorizeStop(observed.Classification);
            executor.ExecuteStop(authorization);
        }

        internal void TerminateExact(StartupServiceState observed)
        {
            DemandObservation(observed);
            ServiceClassification classification = observed.Classification;
            ExactProcessTerminationAuthorization authorization =
                authorizer.AuthorizeTerminateExactProcess(classification);
            executor.ExecuteTerminateExactProcess(authorization);
        }

        internal void Delete(StartupServiceState observed)
        {
            DemandObservation(observed);
            ServiceClassification classification = observed.Classification;
            VerifiedServiceDeletionAuthorization authorization =
                authorizer.AuthorizeDeleteVerifiedService(classification);
            executor.ExecuteDeleteVerifiedService(authorization);
        }

        /// <summary>
        /// Returns false without calling the files authority or the executor unless the binary file
        /// exists, the service is stopped with process id 0, and the classification carries cleanup
        /// binary evidence. It returns true once removal has been executed.
        /// </summary>
        internal bool TryCleanupOwnedFiles(StartupServiceState observed)
        {
            DemandObservation(observed);
            ServiceDiscoveryRecord record = observed.Classification.Record;
            if (!record.FileExists ||
                record.State != ServiceDiscoveryState.Stopped ||
                record.ProcessId != 0 ||
                !VerifiedOwnedFilesAuthority.HasCleanupBinaryEvidence(observed.Classification))
            {
                return false;
            }

            VerifiedOwnedFilesCapability files = filesAuthority.VerifyOwnedFiles(observed.Classification);
            executor.ExecuteRemoveOwnedFiles(files);
            return true;
        }

        /// <summary>
        /// A null observation is raised as a security error rather than an argument error, matching
        /// the other seal checks.
        /// </summary>
        private static void DemandObservation(StartupServiceState observed)
        {
            if (observed == null)
            {
                throw new System.Security.SecurityException(
                    "A sealed startup observation is required.");
            }
            observed.DemandBoundClassification();
        }
    }

    /// <summary>
    /// Flattens a sealed state's disposition, state and process id for the runtime-state code. The
    /// sealed state may be null here; RequireSealedObservation is what demands it.
    /// </summary>
    internal sealed class RuntimeStateKnownServiceObservation
    {
        internal RuntimeStateKnownServiceObservation(
            KnownServiceIdentity identity,
            ServiceDisposition disposition,
            ServiceDiscoveryState state,
            int processId,
            StartupServiceState sealedState)
        {
            if (identity == null)
            {
                throw new ArgumentNullException("identity");
            }

            Identity = identity;
            Disposition = disposition;
            State = state;
            ProcessId = processId;
            SealedState = sealedState;
        }

        internal KnownServiceIdentity Identity { get; private set; }
        internal ServiceDisposition Disposition { get; private set; }
        internal ServiceDiscoveryState State { get; private set; }
        internal int ProcessId { get; private set; }
        internal StartupServiceState SealedState { get; private set; }
    }

    internal static class RuntimeStateServiceStableFingerprint
    {
        /// <summary>
        /// Builds a durable identity from the service's configuration and binary evidence, then
        /// digests it. Each field is written as its length, a colon and its text, so field
        /// boundaries cannot shift: "ab","c" encodes as 2:ab1:c, while "a","bc" encodes as 1:a2:bc.
        /// </summary>
        internal static string Compute(ServiceDiscoveryRecord record)
        {
            if (record == null || !record.Exists)
            {
                throw new System.Security.SecurityException(
                    "A present service record is required for a durable fingerprint.");
            }

            StringBuilder encoded = new StringBuilder();
            Append(encoded, record.ServiceName);
            Append(encoded, record.DisplayName);
            // Enum values are written as integers in invariant culture, so the text depends on
            // neither enum names nor locale.
            Append(encoded, ((int)record.ServiceType).ToString(CultureInfo.InvariantCulture));
            Append(encoded, ((int)record.StartMode).ToString(CultureInfo.InvariantCulture));
            Append(encoded, record.AccountName);
            Append(encoded, record.RawCommandLine);
            // The executable path is upper-cased, so paths that differ only in letter case give
            // the same fingerprint.
            Append(encoded, record.NormalizedExecutablePath.ToUpperInvariant());
            foreach (string argument in record.Arguments)
            {
                Append(encoded, argument);
            }
            Append(encoded, record.FileVersion);
            Append(encoded, record.FileExists ? "1" : "0");
            Append(encoded, ((int)record.PathEvidence).ToString(CultureInfo.InvariantCulture));
            Append(encoded, ((int)record.BinaryEvidence).ToString(CultureInfo.InvariantCulture));
            return RuntimeStateDigest.Compute(Encoding.UTF8.GetBytes(encoded.ToString()));
        }

        /// <summary>
        /// Accepts exactly 64 characters of lowercase hexadecimal; uppercase letters, null, and any
        /// other length all fail.
        /// </summary>
        internal static bool IsValid(string value)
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

        private static void Append(StringBuilder target, string value)
        {
            // Null is written the same way as an empty string, so a null field and an empty field
            // give the same fingerprint.
            string safe = value ?? string.Empty;
            target.Append(safe.Length.ToString(CultureInfo.InvariantCulture));
            target.Append(':');
            target.Append(safe);
        }
    }

    /// <summary>
    /// Performs the migration's terminate and restart steps against a freshly re-read service
    /// record rather than the observed one.
    /// </summary>
    internal sealed class RuntimeStateMigrationServiceMutationExecutor
    {
        private readonly ServiceClassifier classifier;
        private readonly IServiceBootstrapDiscoveryReader reader;
        private readonly IRuntimeStateMigrationServicePrimitives primitives;
        /// <summary>
        /// When true, a service classified as NameConflict may also be terminated during migration;
        /// the three-argument constructor sets it to false.
        /// </summary>
        private readonly bool authoritativeTakeover;

        internal RuntimeStateMigrationServiceMutationExecutor(
            ServiceClassifier classifier,
            IServiceBootstrapDiscoveryReader reader,
            IRuntimeStateMigrationServicePrimitives primitives)
            : this(classifier, reader, primitives, false)
        {
        }

        internal RuntimeStateMigrationServiceMutationExecutor(
            ServiceClassifier classifier,
            IServiceBootstrapDiscoveryReader reader,
            IRuntimeStateMigrationServicePrimitives primitives,
            bool authoritativeTakeover)
        {
            if (classifier == null)
            {
                throw new ArgumentNullException("classifier");
            }
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            if (primitives == null)
            {
                throw new ArgumentNullException("primitives");
            }

            this.classifier = classifier;
            this.reader = reader;
            this.primitives = primitives;
            this.authoritativeTakeover = authoritativeTakeover;
        }

        /// <summary>
        /// A session can only be obtained with a non-null authority, and each session call then
        /// consults that authority.
        /// </summary>
        internal IRuntimeStateVerifiedServiceMigrationMutationSession Bind(
            RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority)
        {
            if (authority == null)
            {
                throw new System.Security.SecurityException(
                    "A valid durable migration transaction binding is required.");
            }
            return new MutationSession(this, authority);
        }

        private void TerminateExact(StartupServiceState observed)
        {
            DemandObservation(observed);
            ServiceDiscoveryRecord previousRecord = observed.Classification.Record;
            // Re-reads and re-classifies the service just before acting, so the decision rests on
            // current state.
            ServiceDiscoveryRecord currentRecord = reader.ReadKnownService(observed.Identity);
            ServiceClassification currentClassification = classifier.Classify(currentRecord);
            // Requires a new record object that still matches the observed fingerprint, an allowed
            // disposition, a positive process id and a state other than stopped. If the reader
            // returns the very same object as the observation, the read is not treated as fresh
            // and the call throws.
            if (ReferenceEquals(previousRecord, currentRecord) ||
                !new ServiceRecordFingerprint(previousRecord).Matches(currentRecord) ||
                !IsMigrationTerminationDisposition(currentClassification.Disposition) ||
                currentRecord.ProcessId <= 0 ||
                currentRecord.State == ServiceDiscoveryState.Stopped)
            {
                throw new System.Security.SecurityException(
                    "The service changed before migration termination.");
            }

            // The current record is what goes to the primitive, not the observed one.
            primitives.TerminateRuntimeStateMigrationFresh(currentRecord);
        }

        private void StartPreviouslyRunning(
            KnownServiceIdentity identity,
            string stableFingerprint)
        {
            // The stored fingerprint must have the digest format before any read happens.
            if (identity == null || !RuntimeStateServiceStableFingerprint.IsValid(stableFingerprint))
            {
                throw new System.Security.SecurityException(
                    "A valid durable migration rollback identity is required.");
            }

            ServiceDiscoveryRecord record = reader.ReadKnownService(identity);
            ServiceClassification classification = classifier.Classify(record);
            // The restart goes ahead only if all of these hold: the recomputed stable fingerprint
            // equals the stored one exactly, the service is stopped with process id 0, and its
            // classification is needs start, needs update, or verified legacy.
            if (!string.Equals(
                    stableFingerprint,
                    RuntimeStateServiceStableFingerprint.Compute(record),
                    StringComparison.Ordinal) ||
                record.State != ServiceDiscoveryState.Stopped ||
                record.ProcessId != 0 ||
                (classification.Disposition != ServiceDisposition.CurrentNeedsStart &&
                 classification.Disposition != ServiceDisposition.CurrentNeedsUpdate &&
                 classification.Disposition != ServiceDisposition.VerifiedLegacy))
            {
                throw new System.Security.SecurityException(
                    "The service changed before migration rollback.");
            }

            primitives.StartRuntimeStateMigrationFresh(record);
        }

        private bool IsMigrationTerminationDisposition(ServiceDisposition disposition)
        {
            // Healthy and pending current services are allowed in addition to the authorizer's own
            // termination dispositions.
            return disposition == ServiceDisposition.HealthyCurrent ||
                   disposition == ServiceDisposition.CurrentPending ||
                   ServiceBootstrapMutationAuthorizer.IsTerminationDisposition(disposition) ||
                   (authoritativeTakeover && disposition == ServiceDisposition.NameConflict);
        }

        private static void DemandObservation(StartupServiceState observed)
        {
            if (observed == null)
            {
                throw new System.Security.SecurityException(
                    "A sealed migration service observation is required.");
            }
            observed.DemandBoundClassification();
        }

        /// <summary>
        /// Created once per bound authority. It records the service names it has terminated or
        /// started, so each of those actions runs at most once per service.
        /// </summary>
        private sealed class MutationSession :
            IRuntimeStateVerifiedServiceMigrationMutationSession
        {
            private readonly RuntimeStateMigrationServiceMutationExecutor owner;
            private readonly RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority;
            private readonly HashSet<string> terminated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<string> started = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            internal MutationSession(
                RuntimeStateMigrationServiceMutationExecutor owner,
                RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority)
            {
                this.owner = owner;
                this.authority = authority;
            }

            public void TerminateExact(RuntimeStateKnownServiceObservation observation)
            {
                KnownServiceIdentity identity = observation == null ? null : observation.Identity;
                // The authority is consulted before the one-time check, so an identity it refuses
                // does not use up the name.
                authority.DemandTerminate(identity);
                // The name is used up before the termination runs, so a failed termination cannot
                // be retried in the same session.
                DemandOneTime(terminated, identity);
                owner.TerminateExact(RuntimeStateVerifiedServiceStopPort.RequireSealedObservation(observation));
            }

            public void StartPreviouslyRunning(KnownServiceIdentity identity, string stableFingerprint)
            {
                authority.DemandStart(identity, stableFingerprint);
                DemandOneTime(started, identity);
                owner.StartPreviouslyRunning(identity, stableFingerprint);
            }

            /// <summary>
            /// Names are compared ignoring case, so "Svc" and "SVC" count as the same service; a
            /// null identity is rejected as if it had already been used.
            /// </summary>
            private static void DemandOneTime(
                HashSet<string> consumed,
                KnownServiceIdentity identity)
            {
                if (identity == null || !consumed.Add(identity.ServiceName))
                {
                    throw new System.Security.SecurityException(
                        "The transaction-bound migration mutation capability was already consumed.");
                }
            }
        }
    }

    /// <summary>
    /// Gives the runtime-state coordinator observation, fingerprinting and a transaction-bound
    /// mutation session, each working from a sealed StartupServiceState.
    /// </summary>
    internal sealed class RuntimeStateVerifiedServiceStopPort :
        IRuntimeStateVerifiedServiceStopPort
    {
        private readonly StartupServiceObserver observer;
        private readonly StartupAuthorizedMutationGateway mutations;
        private readonly RuntimeStateMigrationServiceMutationExecutor migrationMutations;

        internal RuntimeStateVerifiedServiceStopPort(
            StartupServiceObserver observer,
            StartupAuthorizedMutationGateway mutations,
            RuntimeStateMigrationServiceMutationExecutor migrationMutations)
        {
            if (observer == null)
            {
                throw new ArgumentNullException("observer");
            }
            if (mutations == null)
            {
                throw new ArgumentNullException("mutations");
            }
            if (migrationMutations == null)
            {
                throw new ArgumentNullException("migrationMutations");
            }

            this.observer = observer;
            this.mutations = mutations;
            this.migrationMutations = migrationMutations;
        }

        public RuntimeStateKnownServiceObservation Observe(KnownServiceIdentity identity)
        {
            // The returned observation copies disposition, state and process id from the sealed
            // record and keeps the seal for later mutations.
            StartupServiceState sealed_ = observer.Observe(identity);
            ServiceDiscoveryRecord record = sealed_.Classification.Record;
            return new RuntimeStateKnownServiceObservation(
                identity,
                sealed_.Classification.Disposition,
                record.State,
                record.ProcessId,
                sealed_);
        }

        public IRuntimeStateVerifiedServiceMutationSession BindMutationTransaction(
            RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority)
        {
            // The migration executor's Bind runs first, so a null authority is rejected there
            // before BoundMutationSession's own check.
            return new BoundMutationSession(
                authority,
                mutations,
                migrationMutations.Bind(authority));
        }

        public string GetStableFingerprint(RuntimeStateKnownServiceObservation observation)
        {
            // Fingerprints only a sealed observation's record, and Compute then requires that the
            // service exists.
            return RuntimeStateServiceStableFingerprint.Compute(
                RequireSealed(observation).Classification.Record);
        }

        internal static StartupServiceState RequireSealedObservation(
            RuntimeStateKnownServiceObservation observation)
        {
            if (observation == null || observation.SealedState == null)
            {
                throw new System.Security.SecurityException("A sealed service observation is required.");
            }
            return observation.SealedState;
        }

        private static StartupServiceState RequireSealed(RuntimeStateKnownServiceObservation observation)
        {
            return RequireSealedObservation(observation);
        }

        /// <summary>
        /// Adds a one-time stop capability to the migration session. Stop, terminate and start each
        /// keep separate records, so within one session a service may be stopped, terminated and
        /// started once each.
        /// </summary>
        private sealed class BoundMutationSession :
            IRuntimeStateVerifiedServiceMutationSession
        {
            private readonly RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority;
            private readonly StartupAuthorizedMutationGateway stopMutations;
            private readonly IRuntimeStateVerifiedServiceMigrationMutationSession migrationMutations;
            private readonly HashSet<string> stopped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            internal BoundMutationSession(
                RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority,
                StartupAuthorizedMutationGateway stopMutations,
                IRuntimeStateVerifiedServiceMigrationMutationSession migrationMutations)
            {
                if (authority == null || stopMutations == null || migrationMutations == null)
                {
                    throw new System.Security.SecurityException(
                        "A complete durable migration mutation binding is required.");
                }

                this.authority = authority;
                this.stopMutations = stopMutations;
                this.migrationMutations = migrationMutations;
            }

            public void Stop(RuntimeStateKnownServiceObservation observation)
            {
                KnownServiceIdentity identity = observation == null ? null : observation.Identity;
                // The authority check comes before the name is recorded. After that, a second stop
                // for the same name throws even if the first stop failed.
                authority.DemandStop(identity);
                if (identity == null || !stopped.Add(identity.ServiceName))
                {
                    throw new System.Security.SecurityException(
                        "The transaction-bound stop capability was already consumed.");
                }
                stopMutations.Stop(RuntimeStateVerifiedServiceStopPort.RequireSealedObservation(observation));
            }

            /// <summary>
            /// Passes the call through unchanged, and the migration session applies its own
            /// authority and one-time checks.
            /// </summary>
            public void TerminateExact(RuntimeStateKnownServiceObservation observation)
            {
                migrationMutations.TerminateExact(observation);
            }

            public void StartPreviouslyRunning(
                KnownServiceIdentity identity,
                string stableFingerprint)
            {
                migrationMutations.StartPreviouslyRunning(identity, stableFingerprint);
            }
        }
    }
}
