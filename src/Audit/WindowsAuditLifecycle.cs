/*
 * Runs USB removable-storage auditing from start to shutdown. Starting enables an audit policy,
 * opens a capture session and streams parsed Security-log events into a bounded writer. Shutdown
 * drains that pipeline, restores the policy and saves a receipt. WindowsAuditLifecycle does start
 * and stop under one lock, and its stop takes evidence from one of three sources: its own session,
 * a durable receipt left by a stopped service, or a no-op record.
 * VerifiedServiceStoppingAuditLifecycle stops a verified service first, so that the service's
 * receipt exists before restoration runs. The capture factory builds the store, writer,
 * subscription and device resolver, and the snapshot source gives the resolver time-windowed
 * drive-to-device mappings.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Serializes EnsureRunning, StopAndRestoreOwnedPolicy and PrepareForVerifiedRemoteStop on the
    /// sync lock. Once stopping begins, the instance can never start again.
    /// </summary>
    internal sealed class WindowsAuditLifecycle :
        IAuditLifecycle, IProtectionAuditLifecycle, IAuditLifecycleEvidence
    {
        private readonly IWindowsAuditPolicyLifecycle policy;
        private readonly IWindowsAuditCaptureSessionFactory sessions;
        private readonly IAuditLifecycleReceiptStore receipts;
        private readonly object sync = new object();
        /// <summary>
        /// Non-null only after the writer and the subscription have both started, and until a stop
        /// with complete evidence disposes it.
        /// </summary>
        private IWindowsAuditCaptureSession session;
        /// <summary>
        /// Set by PrepareForVerifiedRemoteStop. During a later stop with no local session, a
        /// missing receipt then becomes an error instead of a no-op.
        /// </summary>
        private bool remoteReceiptRequired;
        /// <summary>
        /// Set at the start of every stop attempt, even one that later throws, so EnsureRunning
        /// refuses from then on.
        /// </summary>
        private bool stopped;
        /// <summary>
        /// Becomes true only after restore and receipt save both succeed. From then on, repeated
        /// stops return stopOutcome without doing any work.
        /// </summary>
        private bool stopCompleted;
        private RestoreOutcome stopOutcome;
        /// <summary>
        /// Holds the latest stop evidence, and is updated even on failing stops. Readers always get
        /// a copy.
        /// </summary>
        private AuditLifecycleStopEvidence lastStopEvidence;

        internal WindowsAuditLifecycle(
            IWindowsAuditPolicyLifecycle policy,
            IWindowsAuditCaptureSessionFactory sessions)
            : this(policy, sessions, NullAuditLifecycleReceiptStore.Instance)
        {
        }

        internal WindowsAuditLifecycle(
            IWindowsAuditPolicyLifecycle policy,
            IWindowsAuditCaptureSessionFactory sessions,
            IAuditLifecycleReceiptStore receipts)
        {
            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }
            if (sessions == null)
            {
                throw new ArgumentNullException("sessions");
            }
            if (receipts == null) { throw new ArgumentNullException("receipts"); }
            this.policy = policy;
            this.sessions = sessions;
            this.receipts = receipts;
            // Seeded with the log directory only, so LastStopEvidence returns a non-null copy
            // before any stop has happened.
            lastStopEvidence = new AuditLifecycleStopEvidence
            {
                LogDirectory = sessions.LogDirectory
            };
        }

        /// <summary>
        /// Builds the production graph. The same stateDirectory holds both the policy state and the
        /// shutdown receipt, and the same clock drives the policy store and the capture factory.
        /// </summary>
        internal static WindowsAuditLifecycle CreateProduction(
            string stateDirectory,
            string productDataRoot,
            string auditRoot,
            string productVersion,
            IClock clock)
        {
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            return new WindowsAuditLifecycle(
                new AuditPolicyLifecycleAdapter(new AuditPolicyStateStore(
                    stateDirectory,
                    new WindowsAuditPolicyGateway(),
                    clock,
                    productVersion,
                    true)),
                new ProductionWindowsAuditCaptureSessionFactory(
                    productDataRoot,
                    auditRoot,
                    clock),
                new SecureAuditLifecycleReceiptStore(stateDirectory));
        }

        /// <summary>
        /// Called before an external service is stopped. The receipt delete ensures that only a
        /// receipt written after this point can satisfy the next stop. The flag then makes that
        /// receipt mandatory.
        /// </summary>
        internal void PrepareForVerifiedRemoteStop()
        {
            lock (sync)
            {
                // A running local session or a begun stop would give a second source of evidence,
                // so either one refuses.
                if (session != null || stopped)
                {
                    throw new InvalidOperationException(
                        "A local audit session cannot prepare a remote service stop.");
                }
                receipts.Delete();
                remoteReceiptRequired = true;
            }
        }

        public AuditLifecycleStopEvidence LastStopEvidence
        {
            get
            {
                lock (sync)
                {
                    // Returns a copy, so callers cannot change the evidence held under the lock.
                    return lastStopEvidence.Copy();
                }
            }
        }

        /// <summary>
        /// Idempotent while a session is running. Otherwise the steps run in order: delete any old
        /// receipt, enable the policy, open the session, start the writer, then start the
        /// subscription.
        /// </summary>
        public void EnsureRunning()
        {
            lock (sync)
            {
                if (stopped)
                {
                    throw new InvalidOperationException(
                        "USB audit cannot restart after full restore shutdown begins.");
                }
                if (session != null)
                {
                    return;
                }

                // A new local session becomes the source of truth only after
                // its policy is owned and its writer and subscription start.
                receipts.Delete();
                // Success requires a non-null result that is Enabled with status Active. When the
                // result reports ExternalConflictPreserved, the conflict message is used; every
                // other failure gets the enable message.
                AuditPolicyEnsureResult ensure = policy.EnsureEnabled();
                if (ensure == null ||
                    !ensure.Enabled ||
                    ensure.Status != AuditPolicyOperationStatus.Active)
                {
                    throw new InvalidOperationException(
                        ensure != null && ensure.ExternalConflictPreserved
                            ? "USB-AUDIT-POLICY-CONFLICT: The external audit policy was preserved."
                            : "USB-AUDIT-POLICY-ENABLE: Removable-storage auditing is not active.");
                }

                IWindowsAuditCaptureSession opened = null;
                try
                {
                    // The session field is set only after both starts succeed. Any throw in this
                    // block leaves session null, so a later EnsureRunning tries again from
                    // scratch.
                    opened = sessions.Open();
                    if (opened == null)
                    {
                        throw new InvalidOperationException(
                            "The USB audit capture session was not returned.");
                    }
                    opened.StartWriter();
                    opened.StartSubscription();
                    session = opened;
                }
                catch
                {
                    if (opened != null)
                    {
                        // Cleanup after a failed start is best-effort. Non-fatal exceptions from
                        // dispose and restore are swallowed, so the bare throw rethrows the
                        // original start failure.
                        TryDispose(opened);
                    }
                    TryRestoreAfterFailedStart();
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops the capture, restores the policy and persists the combined evidence. Any throw
        /// leaves stopCompleted false, so a later call runs the whole sequence again; stopped stays
        /// true.
        /// </summary>
        public RestoreOutcome StopAndRestoreOwnedPolicy()
        {
            lock (sync)
            {
                if (stopCompleted)
                {
                    return stopOutcome;
                }
                stopped = true;

                // This is the default evidence for the no-session paths. The session path replaces
                // it with what StopAndFinalize reports.
                AuditLifecycleStopEvidence evidence = new AuditLifecycleStopEvidence
                {
                    LogDirectory = sessions.LogDirectory,
                    LocalSessionWasRunning = session != null
                };
                if (session != null)
                {
                    evidence = session.StopAndFinalize();
                    if (evidence == null)
                    {
                        throw new InvalidOperationException(
                            "The USB audit shutdown result was not returned.");
                    }
                    evidence.LocalSessionWasRunning = true;
                    // A session that reports no log directory falls back to the factory's
                    // directory.
                    if (string.IsNullOrWhiteSpace(evidence.LogDirectory))
                    {
                        evidence.LogDirectory = sessions.LogDirectory;
                    }
                    // Recorded before the completeness check, so a failed stop is still visible
                    // through LastStopEvidence.
                    lastStopEvidence = evidence.Copy();
                    // All five shutdown flags must be true. Otherwise the call throws before
                    // Restore runs, and the session is kept for a retry.
                    if (!evidence.NewCollectionStopped ||
                        !evidence.QueueDrained ||
                        !evidence.FinalSegmentClosed ||
                        !evidence.BookmarkSaved ||
                        !evidence.SubscriptionStopped)
                    {
                        throw new InvalidOperationException(
                            "USB-AUDIT-STOP-INCOMPLETE: " + (evidence.Diagnostic ??
                            "The audit pipeline did not stop completely."));
                    }
                    session.Dispose();
                    session = null;
                }
                else
                {
                    AuditLifecycleStopEvidence receipt;
                    // A loaded receipt replaces the default evidence. Its PolicyRestored and
                    // conflict flags carry into the OR merge below.
                    if (receipts.TryLoad(out receipt))
                    {
                        evidence = receipt.Copy();
                    }
                    else if (remoteReceiptRequired)
                    {
                        // A verified service stop has no trusted local session.
                        // Without its durable receipt, Restore cannot run even
                        // when receipt storage itself could not be read.
                        lastStopEvidence = evidence.Copy();
                        throw new InvalidOperationException(
                            "USB-AUDIT-STOP-RECEIPT-MISSING: The verified service stopped without a complete audit shutdown receipt.");
                    }
                    else
                    {
                        // No session, no receipt and no remote stop pending means there is nothing
                        // to drain. The shutdown flags are therefore set as satisfied.
                        evidence.NewCollectionStopped = true;
                        evidence.QueueDrained = true;
                        evidence.FinalSegmentClosed = true;
                        evidence.BookmarkSaved = true;
                        evidence.SubscriptionStopped = true;
                        evidence.Diagnostic =
                            "No running audit session required shutdown.";
                    }
                }

                // Restore runs on every path that reaches this point. MapRestoreOutcome throws if
                // the result is missing or not terminal, which leaves the stop incomplete.
                RestoreOutcome restoreOutcome = MapRestoreOutcome(policy.Restore());
                evidence.PolicyRestored = evidence.PolicyRestored ||
                    restoreOutcome == RestoreOutcome.Restored;
                evidence.ExternalPolicyConflictPreserved =
                    evidence.ExternalPolicyConflictPreserved ||
                    restoreOutcome == RestoreOutcome.Conflict;
                // A conflict recorded by either source wins, then any restore done earlier or now,
                // else the current outcome. Example: a receipt with PolicyRestored true, plus a
                // NoOwnership result (which maps to NoChange), gives Restored.
                stopOutcome = evidence.ExternalPolicyConflictPreserved
                    ? RestoreOutcome.Conflict
                    : evidence.PolicyRestored
                        ? RestoreOutcome.Restored
                        : restoreOutcome;
                lastStopEvidence = evidence.Copy();
                // The receipt is saved after Restore so that it carries the policy flags.
                // stopCompleted is set only once Save returns, so a Save failure stays retryable.
                receipts.Save(lastStopEvidence);
                stopCompleted = true;
                return stopOutcome;
            }
        }

        /// <summary>
        /// Checks the boolean flag or the status for each outcome, in this order: Restored, then
        /// NoChange for no ownership, then Conflict. Anything else throws.
        /// </summary>
        private static RestoreOutcome MapRestoreOutcome(
            AuditPolicyRestoreResult result)
        {
            if (result == null)
            {
                throw new InvalidOperationException(
                    "The audit policy restore result was not returned.");
            }
            if (result.Restored || result.Status == AuditPolicyOperationStatus.Restored)
            {
                return RestoreOutcome.Restored;
            }
            if (result.NoOwnership ||
                result.Status == AuditPolicyOperationStatus.NoOwnership)
            {
                return RestoreOutcome.NoChange;
            }
            if (result.ExternalConflictPreserved ||
                result.Status == AuditPolicyOperationStatus.ExternalConflict)
            {
                return RestoreOutcome.Conflict;
            }
            throw new InvalidOperationException(
                "USB-AUDIT-POLICY-RESTORE: Audit policy restoration did not reach a terminal state.");
        }

        /// <summary>
        /// The Restore result is ignored here, because the caller rethrows its own exception in any
        /// case.
        /// </summary>
        private void TryRestoreAfterFailedStart()
        {
            try
            {
                policy.Restore();
            }
            catch (Exception exception)
            {
                if (IsFatal(exception))
                {
                    throw;
                }
            }
        }

        private static void TryDispose(IDisposable value)
        {
            try
            {
                value.Dispose();
            }
            catch (Exception exception)
            {
                if (IsFatal(exception))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// These five exception types are always rethrown by the best-effort cleanup helpers. Every
        /// other exception is swallowed there.
        /// </summary>
        private static bool IsFatal(Exception exception)
        {
            return exception is OutOfMemoryException ||
                exception is StackOverflowException ||
                exception is AccessViolationException ||
                exception is AppDomainUnloadedException ||
                exception is BadImageFormatException;
        }
    }

    /// <summary>
    /// The persisted form of stop evidence. The first eight members are required on read. The last
    /// three are not written when false, and they read back as false when absent.
    /// </summary>
    [DataContract]
    internal sealed class AuditLifecycleStopReceipt
    {
        /// <summary>
        /// Validate rejects any receipt whose SchemaVersion differs from this value.
        /// </summary>
        internal const int CurrentSchemaVersion = 1;
        [DataMember(Order = 1, IsRequired = true)]
        public int SchemaVersion { get; set; }
        [DataMember(Order = 2, IsRequired = true)]
        public DateTime CompletedUtc { get; set; }
        [DataMember(Order = 3, IsRequired = true)]
        public bool NewCollectionStopped { get; set; }
        [DataMember(Order = 4, IsRequired = true)]
        public bool QueueDrained { get; set; }
        [DataMember(Order = 5, IsRequired = true)]
        public bool FinalSegmentClosed { get; set; }
        [DataMember(Order = 6, IsRequired = true)]
        public bool BookmarkSaved { get; set; }
        [DataMember(Order = 7, IsRequired = true)]
        public bool SubscriptionStopped { get; set; }
        [DataMember(Order = 8, IsRequired = true)]
        public string LogDirectory { get; set; }
        [DataMember(Order = 9, EmitDefaultValue = false)]
        public bool PolicyRestored { get; set; }
        [DataMember(Order = 10, EmitDefaultValue = false)]
        public bool ExternalPolicyConflictPreserved { get; set; }
        [DataMember(Order = 11, EmitDefaultValue = false)]
        public bool LocalSessionWasRunning { get; set; }
    }
    internal sealed class AuditLifecycleStopReceiptSerializer :
        IStateDocumentSerializer<AuditLifecycleStopReceipt>
    {
        /// <summary>
        /// Write measures the total stream length after serializing, so an oversized receipt throws
        /// only after its bytes are written. Read rejects oversized input before parsing.
        /// </summary>
        internal const int MaximumBytes = 16384;
        public void Write(Stream stream, AuditLifecycleStopReceipt value)
        {
            StrictDataContractJson.Write(stream, value);
            if (stream.Length > MaximumBytes)
            {
                throw new SerializationException("Audit shutdown receipt exceeds its size limit.");
            }
        }
        public AuditLifecycleStopReceipt Read(Stream stream)
        {
            if (stream.Length > MaximumBytes)
            {
                throw new SerializationException("Audit shutdown receipt exceeds its size limit.");
            }
            return StrictDataContractJson.Read<AuditLifecycleStopReceipt>(
                stream, "Audit shutdown receipt is missing.");
        }
    }
    /// <summary>
    /// Persists stop evidence as a single JSON document in the state directory through
    /// SecureAtomicStateFile, using the receipt serializer and Validate as its document check.
    /// </summary>
    internal sealed class SecureAuditLifecycleReceiptStore : IAuditLifecycleReceiptStore
    {
        internal const string FileName = "audit-shutdown-receipt.json";
        private readonly SecureAtomicStateFile<AuditLifecycleStopReceipt> stateFile;
        internal SecureAuditLifecycleReceiptStore(string stateDirectory)
        {
            stateFile = new SecureAtomicStateFile<AuditLifecycleStopReceipt>(
                stateDirectory, FileName, "audit-shutdown-receipt.", true,
                new AuditLifecycleStopReceiptSerializer(),
                new FileAtomicStateCommitter(),
                Validate,
                TimeSpan.FromSeconds(15));
        }
        /// <summary>
        /// Only the flags and log directory are carried over; CompletedUtc and SchemaVersion are
        /// dropped. The fixed Diagnostic marks the evidence as coming from a receipt.
        /// </summary>
        public bool TryLoad(out AuditLifecycleStopEvidence evidence)
        {
            AuditLifecycleStopReceipt document;
            if (!stateFile.TryLoad(out document))
            {
                evidence = null;
                return false;
            }
            evidence = new AuditLifecycleStopEvidence
            {
                NewCollectionStopped = document.NewCollectionStopped,
                QueueDrained = document.QueueDrained,
                FinalSegmentClosed = document.FinalSegmentClosed,
                BookmarkSaved = document.BookmarkSaved,
                SubscriptionStopped = document.SubscriptionStopped,
                PolicyRestored = document.PolicyRestored,
                ExternalPolicyConflictPreserved =
                    document.ExternalPolicyConflictPreserved,
                LocalSessionWasRunning = document.LocalSessionWasRunning,
                LogDirectory = document.LogDirectory,
                Diagnostic = "Verified service audit shutdown receipt."
            };
            return true;
        }
        public void Save(AuditLifecycleStopEvidence evidence)
        {
            if (evidence == null) { throw new ArgumentNullException("evidence"); }
            // CompletedUtc is stamped here with the current UTC time, which matches Validate's
            // rule of UTC kind with positive ticks.
            stateFile.Save(new AuditLifecycleStopReceipt
            {
                SchemaVersion = AuditLifecycleStopReceipt.CurrentSchemaVersion,
                CompletedUtc = DateTime.UtcNow,
                NewCollectionStopped = evidence.NewCollectionStopped,
                QueueDrained = evidence.QueueDrained,
                FinalSegmentClosed = evidence.FinalSegmentClosed,
                BookmarkSaved = evidence.BookmarkSaved,
                SubscriptionStopped = evidence.SubscriptionStopped,
                PolicyRestored = evidence.PolicyRestored,
                ExternalPolicyConflictPreserved =
                    evidence.ExternalPolicyConflictPreserved,
                LocalSessionWasRunning = evidence.LocalSessionWasRunning,
                LogDirectory = evidence.LogDirectory
            });
        }
        public void Delete() { stateFile.Delete(); }
        /// <summary>
        /// Checks raw receipt bytes without touching the state file. It applies the size limit and
        /// the JSON parse, then Validate, and throws SerializationException when a rule fails.
        /// </summary>
        internal static void ValidateDocument(byte[] document)
        {
            if (document == null) { throw new ArgumentNullException("document"); }
            AuditLifecycleStopReceipt receipt;
            using (MemoryStream stream = new MemoryStream(document, false))
            {
                receipt = new AuditLifecycleStopReceiptSerializer().Read(stream);
            }
            string invalid = Validate(receipt);
            if (invalid != null) { throw new SerializationException(invalid); }
        }
        /// <summary>
        /// Returns null when the receipt is valid, else a message. Every receipt must have schema
        /// version 1, a UTC completion time, all five shutdown flags true, and a rooted, non-blank
        /// log directory. The policy flags are not checked.
        /// </summary>
        private static string Validate(AuditLifecycleStopReceipt receipt)
        {
            if (receipt == null ||
                receipt.SchemaVersion !=
                    AuditLifecycleStopReceipt.CurrentSchemaVersion ||
                receipt.CompletedUtc.Kind != DateTimeKind.Utc ||
                receipt.CompletedUtc.Ticks <= 0 ||
                !receipt.NewCollectionStopped ||
                !receipt.QueueDrained ||
                !receipt.FinalSegmentClosed ||
                !receipt.BookmarkSaved ||
                !receipt.SubscriptionStopped ||
                string.IsNullOrWhiteSpace(receipt.LogDirectory) ||
                !Path.IsPathRooted(receipt.LogDirectory))
            {
                return "Audit shutdown receipt is incomplete.";
            }
            return null;
        }
    }

    /// <summary>
    /// Adds a verified service stop in front of the inner lifecycle's stop. Start and evidence
    /// reads pass straight through.
    /// </summary>
    internal sealed class VerifiedServiceStoppingAuditLifecycle :
        IAuditLifecycle, IProtectionAuditLifecycle, IAuditLifecycleEvidence
    {
        private readonly WindowsAuditLifecycle inner;
        private readonly IFullRestoreVerifiedServicePort services;
        internal VerifiedServiceStoppingAuditLifecycle(
            WindowsAuditLifecycle inner,
            IFullRestoreVerifiedServicePort services)
        {
            if (inner == null) { throw new ArgumentNullException("inner"); }
            if (services == null) { throw new ArgumentNullException("services"); }
            this.inner = inner;
            this.services = services;
        }

        public AuditLifecycleStopEvidence LastStopEvidence
        {
            get
            {
                return inner.LastStopEvidence;
            }
        }

        public void EnsureRunning()
        {
            inner.EnsureRunning();
        }

        public RestoreOutcome StopAndRestoreOwnedPolicy()
        {
            // Both a missing observation and an unaccepted identity throw SecurityException, so
            // restoration never runs without a recognised current-service identity.
            FullRestoreServiceObservation service =
                services.Observe(ProductIdentity.CurrentService);
            if (service == null)
            {
                throw new SecurityException(
                    "The verified current service observation was not returned.");
            }
            // Accepted dispositions are Absent, HealthyCurrent, CurrentNeedsStart, CurrentPending,
            // CurrentNeedsUpdate and CurrentOrphaned. NameConflict is rejected explicitly.
            if (service.Disposition == ServiceDisposition.NameConflict ||
                (service.Disposition != ServiceDisposition.Absent &&
                 service.Disposition != ServiceDisposition.HealthyCurrent &&
                 service.Disposition != ServiceDisposition.CurrentNeedsStart &&
                 service.Disposition != ServiceDisposition.CurrentPending &&
                 service.Disposition != ServiceDisposition.CurrentNeedsUpdate &&
                 service.Disposition != ServiceDisposition.CurrentOrphaned))
            {
                throw new SecurityException(
                    "The current service identity cannot authorize audit shutdown.");
            }

            // A stop is needed only when the service exists, is not marked for deletion and is not
            // already Stopped. Otherwise the inner stop runs directly, and a missing receipt then
            // gives no-op evidence.
            if (service.Disposition != ServiceDisposition.Absent &&
                !service.MarkedForDeletion &&
                service.State != ServiceDiscoveryState.Stopped)
            {
                // The stopped service must leave a shutdown receipt before
                // any policy restoration.
                inner.PrepareForVerifiedRemoteStop();
                services.Stop(service);
                // By the time of this second observation, the inner lifecycle already requires a
                // fresh receipt. If the service is still running and this throws, later stops keep
                // demanding that receipt.
                service = services.Observe(ProductIdentity.CurrentService);
                if (service == null ||
                    (service.Disposition != ServiceDisposition.Absent &&
                     !service.MarkedForDeletion &&
                     service.State != ServiceDiscoveryState.Stopped))
                {
                    throw new InvalidOperationException(
                        "USB-AUDIT-SERVICE-STOP-INCOMPLETE: The verified service did not stop before audit policy restoration.");
                }
            }

            return inner.StopAndRestoreOwnedPolicy();
        }
    }
    /// <summary>
    /// Creates a fresh capture pipeline on each Open, rooted at two absolute directories that are
    /// normalised once in the constructor.
    /// </summary>
    internal sealed class ProductionWindowsAuditCaptureSessionFactory :
        IWindowsAuditCaptureSessionFactory
    {
        private readonly string productDataRoot;
        private readonly string auditRoot;
        private readonly IClock clock;

        internal ProductionWindowsAuditCaptureSessionFactory(
            string productDataRoot,
            string auditRoot,
            IClock clock)
        {
            // Both roots must be non-blank and rooted. GetFullPath then normalises them, so
            // LogDirectory reports the normalised audit root.
            if (string.IsNullOrWhiteSpace(productDataRoot) ||
                !Path.IsPathRooted(productDataRoot))
            {
                throw new ArgumentException(
                    "Product data root must be absolute.", "productDataRoot");
            }
            if (string.IsNullOrWhiteSpace(auditRoot) || !Path.IsPathRooted(auditRoot))
            {
                throw new ArgumentException(
                    "Audit root must be absolute.", "auditRoot");
            }
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            this.productDataRoot = Path.GetFullPath(productDataRoot);
            this.auditRoot = Path.GetFullPath(auditRoot);
            this.clock = clock;
        }

        public string LogDirectory
        {
            get
            {
                return auditRoot;
            }
        }

        /// <summary>
        /// Builds the store first and passes it to the writer and to the session. The store is the
        /// only object disposed here if a later construction step throws.
        /// </summary>
        public IWindowsAuditCaptureSession Open()
        {
            SegmentedAuditLogStore store = new SegmentedAuditLogStore(
                auditRoot,
                104857600L,
                5368709120L,
                NullAuditStoreMaintenanceLog.Instance,
                clock,
                new WindowsInternalAuditStorageRootGuard());
            try
            {
                UsbAuditService writer = new UsbAuditService(
                    new BoundedAuditQueue(8192, 2048),
                    store,
                    NullUsbAuditObserver.Instance,
                    clock);
                SecurityEventSubscription subscription = new SecurityEventSubscription(
                    productDataRoot);
                return new ProductionWindowsAuditCaptureSession(
                    store,
                    writer,
                    subscription,
                    new UsbAuditEventParser(),
                    new UsbAuditDeviceResolver(
                        new CurrentUsbAuditDeviceSnapshotSource(
                            new UsbDiskInventory(),
                            new Win32VolumeIdentityResolver(),
                            clock)));
            }
            catch
            {
                store.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Discards every batch notification, for writers that have no observer.
    /// </summary>
    internal sealed class NullUsbAuditObserver : IUsbAuditObserver
    {
        internal static readonly NullUsbAuditObserver Instance =
            new NullUsbAuditObserver();
        private NullUsbAuditObserver()
        {
        }

        public void OnAuditRecordsAvailable(UsbAuditBatchNotification notification)
        {
        }
    }

    /// <summary>
    /// The session's calls must come in this order: StartWriter, then StartSubscription, then
    /// StopAndFinalize, then Dispose. acceptingEvents gates the subscription callback, and the stop
    /// path and the callback both read and write it with Volatile.
    /// </summary>
    internal sealed class ProductionWindowsAuditCaptureSession :
        IWindowsAuditCaptureSession
    {
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(15);
        private readonly SegmentedAuditLogStore store;
        private readonly UsbAuditService writer;
        private readonly SecurityEventSubscription subscription;
        private readonly UsbAuditEventParser parser;
        private readonly IUsbAuditDeviceResolver deviceResolver;
        private readonly object errorSync = new object();
        /// <summary>
        /// Written by the subscription error callback and read in StopAndFinalize, both under
        /// errorSync. It holds only the most recent error.
        /// </summary>
        private string lastSubscriptionError;
        private bool writerStarted;
        private bool subscriptionStarted;
        /// <summary>
        /// Becomes true only when the store was closed and the bookmark file was found. Dispose
        /// skips the store in that case, since it is already closed.
        /// </summary>
        private bool finalized;
        private bool disposed;
        /// <summary>
        /// Set to 1 while events may be accepted and 0 otherwise. An int is used so that Volatile
        /// reads and writes can share it across threads.
        /// </summary>
        private int acceptingEvents;

        internal ProductionWindowsAuditCaptureSession(
            SegmentedAuditLogStore store,
            UsbAuditService writer,
            SecurityEventSubscription subscription,
            UsbAuditEventParser parser,
            IUsbAuditDeviceResolver deviceResolver)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            if (subscription == null)
            {
                throw new ArgumentNullException("subscription");
            }
            if (parser == null)
            {
                throw new ArgumentNullException("parser");
            }
            if (deviceResolver == null)
            {
                throw new ArgumentNullException("deviceResolver");
            }
            this.store = store;
            this.writer = writer;
            this.subscription = subscription;
            this.parser = parser;
            this.deviceResolver = deviceResolver;
            this.lastSubscriptionError = string.Empty;
        }

        public string LogDirectory
        {
            get
            {
                return store.Root;
            }
        }

        public void StartWriter()
        {
            ThrowIfDisposed();
            writer.Start();
            writerStarted = true;
        }

        /// <summary>
        /// Refuses to start before the writer, so every accepted event has a running writer to
        /// receive it.
        /// </summary>
        public void StartSubscription()
        {
            ThrowIfDisposed();
            if (!writerStarted)
            {
                throw new InvalidOperationException(
                    "The USB audit writer must start before the subscription.");
            }

            // Events are accepted only once the writer is running; a failed
            // subscription start shuts acceptance off again.
            Volatile.Write(ref acceptingEvents, 1);
            try
            {
                subscription.Start(AcceptXml, RecordSubscriptionError);
                subscriptionStarted = true;
            }
            catch
            {
                Volatile.Write(ref acceptingEvents, 0);
                throw;
            }
        }

        /// <summary>
        /// Returns evidence instead of throwing, and the caller checks the flags. If the writer
        /// does not drain within StopTimeout, it returns early with the store and subscription left
        /// open and only NewCollectionStopped true.
        /// </summary>
        public AuditLifecycleStopEvidence StopAndFinalize()
        {
            ThrowIfDisposed();
            AuditLifecycleStopEvidence evidence = new AuditLifecycleStopEvidence
            {
                LogDirectory = store.Root,
                LocalSessionWasRunning = true,
                NewCollectionStopped = true
            };

            // Reject new Security events, then wait for the bounded queue to
            // become empty and stop its only writer.
            Volatile.Write(ref acceptingEvents, 0);
            UsbAuditStopResult writerResult = writer.Stop(StopTimeout);
            evidence.QueueDrained = writerResult.Drained;
            evidence.Diagnostic = writerResult.Diagnostic;
            if (!writerResult.Drained)
            {
                return evidence;
            }

            // Closing the store is taken as closing the final segment. The bookmark file is
            // checked for existence only after the drain.
            store.Dispose();
            evidence.FinalSegmentClosed = true;
            evidence.BookmarkSaved = File.Exists(subscription.BookmarkPath);
            subscription.Stop();
            subscriptionStarted = false;
            evidence.SubscriptionStopped = true;
            finalized = evidence.BookmarkSaved;
            if (!evidence.BookmarkSaved)
            {
                // The Diagnostic ends up as the writer's diagnostic, unless the bookmark is
                // missing or the subscription recorded an error, and either of those overwrites
                // it.
                evidence.Diagnostic =
                    "USB-AUDIT-BOOKMARK-MISSING: The durable Security log bookmark was not found after drain.";
            }
            else
            {
                string error;
                lock (errorSync)
                {
                    error = lastSubscriptionError;
                }
                if (!string.IsNullOrEmpty(error))
                {
                    evidence.Diagnostic = error;
                }
            }
            return evidence;
        }

        /// <summary>
        /// Idempotent. Acceptance is turned off first, so callbacks arriving during teardown throw
        /// instead of adding events.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            Volatile.Write(ref acceptingEvents, 0);
            if (subscriptionStarted)
            {
                subscription.Stop();
            }
            subscription.Dispose();
            writer.Dispose();
            if (!finalized)
            {
                store.Dispose();
            }
        }

        /// <summary>
        /// Subscription callback for each event's XML. Unparsable events and events not confirmed
        /// as USB storage return normally. Throwing, as on a stopped collection, signals the
        /// subscription that delivery failed.
        /// </summary>
        private void AcceptXml(string xml)
        {
            ThrowIfCollectionStopped();
            UsbAuditEvent auditEvent;
            if (!parser.TryParse(xml, out auditEvent) ||
                auditEvent == null ||
                !auditEvent.ParseSucceeded)
            {
                return;
            }

            UsbAuditDeviceResolution resolution = deviceResolver.Resolve(
                auditEvent.ObjectPath, auditEvent.TimestampUtc);
            if (resolution == null || !resolution.ConfirmedUsbStorage)
            {
                return;
            }

            // Checked again because device resolution happens between the two checks, and a stop
            // may have started during it.
            ThrowIfCollectionStopped();
            auditEvent.DeviceId = resolution.DeviceId;
            // Appends to any existing basis. Example: "Path" becomes
            // "Path;UsbDeviceMapping=Confirmed", while an empty basis becomes just
            // "UsbDeviceMapping=Confirmed".
            auditEvent.ClassificationBasis = string.IsNullOrEmpty(
                auditEvent.ClassificationBasis)
                    ? "UsbDeviceMapping=Confirmed"
                    : auditEvent.ClassificationBasis + ";UsbDeviceMapping=Confirmed";
            if (!writer.TryAdd(auditEvent) && Volatile.Read(ref acceptingEvents) == 0)
            {
                // If shutdown raced with an accepted event, do not allow the
                // subscription to claim a complete handoff and advance its
                // bookmark past a record that the writer rejected.
                ThrowIfCollectionStopped();
            }
        }

        private void ThrowIfCollectionStopped()
        {
            if (Volatile.Read(ref acceptingEvents) == 0)
            {
                throw new InvalidOperationException(
                    "USB-AUDIT-STOP-INCOMPLETE: Audit delivery was rejected after collection stopped; the Security log bookmark must not advance past it.");
            }
        }

        /// <summary>
        /// A null exception is ignored. Otherwise the message has the form "USB-AUDIT-SUBSCRIPTION:
        /// FullTypeName: message".
        /// </summary>
        private void RecordSubscriptionError(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            lock (errorSync)
            {
                lastSubscriptionError = "USB-AUDIT-SUBSCRIPTION: " +
                    exception.GetType().FullName + ": " + exception.Message;
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(
                    typeof(ProductionWindowsAuditCaptureSession).FullName);
            }
        }
    }

    /// <summary>
    /// Keeps a lock-guarded history of drive-to-USB-device snapshots. It refreshes at most every
    /// RefreshInterval and keeps snapshots for HistoryWindow, with at most 64 of them.
    /// </summary>
    internal sealed class CurrentUsbAuditDeviceSnapshotSource :
        IUsbAuditDeviceSnapshotSource
    {
        private static readonly TimeSpan RefreshInterval =
            TimeSpan.FromSeconds(2);
        private static readonly TimeSpan HistoryWindow = TimeSpan.FromMinutes(10);
        private readonly IUsbDiskInventory inventory;
        private readonly IVolumeIdentityResolver volumes;
        private readonly IClock clock;
        private readonly System.Collections.Generic.List<UsbAuditDeviceMappingSnapshot>
            history;
        /// <summary>
        /// Zero ticks means no refresh has happened yet, which forces a refresh on the first read.
        /// </summary>
        private DateTime lastRefreshUtc;
        private readonly object sync = new object();

        internal CurrentUsbAuditDeviceSnapshotSource(
            IUsbDiskInventory inventory,
            IVolumeIdentityResolver volumes,
            IClock clock)
        {
            if (inventory == null)
            {
                throw new ArgumentNullException("inventory");
            }
            if (volumes == null)
            {
                throw new ArgumentNullException("volumes");
            }
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            this.inventory = inventory;
            this.volumes = volumes;
            this.clock = clock;
            this.history = new System.Collections.Generic.List<
                UsbAuditDeviceMappingSnapshot>();
            this.lastRefreshUtc = DateTime.SpecifyKind(default(DateTime),
                DateTimeKind.Utc);
        }

        /// <summary>
        /// Accepts 1 to 64. Returns a new list, newest first. Example: a call 1.5 s after the last
        /// refresh reuses the history, while a call 2 s or more later, or at a time earlier than
        /// the last refresh, refreshes first.
        /// </summary>
        public System.Collections.Generic.IList<UsbAuditDeviceMappingSnapshot>
            ReadHistory(int maximumSnapshots)
        {
            if (maximumSnapshots <= 0 || maximumSnapshots > 64)
            {
                throw new ArgumentOutOfRangeException("maximumSnapshots");
            }
            lock (sync)
            {
                DateTime now = RequireUtc(clock.UtcNow);
                if (lastRefreshUtc.Ticks == 0 ||
                    now < lastRefreshUtc ||
                    now - lastRefreshUtc >= RefreshInterval)
                {
                    Refresh(now);
                }
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.OrderByDescending(history, item =>
                        item.CapturedUtc), maximumSnapshots));
            }
        }

        /// <summary>
        /// Each refresh inserts exactly one snapshot, even one with no mappings. It then drops
        /// snapshots more than 10 minutes older than now, and then trims the list to 64 entries.
        /// </summary>
        private void Refresh(DateTime now)
        {
            System.Collections.Generic.IList<UsbDisk> disks =
                inventory.GetUsbDisks();
            if (disks == null)
            {
                throw new InvalidOperationException(
                    "USB audit inventory returned no collection.");
            }
            System.Collections.Generic.List<UsbAuditDeviceMapping> mappings =
                new System.Collections.Generic.List<UsbAuditDeviceMapping>();
            System.Collections.Generic.HashSet<string> descriptors =
                    new System.Collections.Generic.HashSet<string>(
                        StringComparer.OrdinalIgnoreCase);
            foreach (UsbDisk disk in disks)
            {
                // Only USB disks with reliable identity, present media and a drive-letter list are
                // mapped. A disk whose authorization key cannot be built is skipped.
                if (disk == null || !disk.IsUsb || !disk.IdentityReliable ||
                    !disk.IsMediaPresent || disk.DriveLetters == null)
                {
                    continue;
                }
                string devicePath;
                try
                {
                    devicePath = DeviceAuthorizationKey.Build(disk);
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                foreach (string driveValue in disk.DriveLetters)
                {
                    string driveRoot;
                    string volumeGuid;
                    // The drive root is added to descriptors before resolution. The first disk to
                    // list a letter claims it for this snapshot, even if the volume lookup then
                    // fails.
                    if (TryDriveRoot(driveValue, out driveRoot) &&
                        descriptors.Add(driveRoot) &&
                        volumes.TryResolve(driveRoot, out volumeGuid))
                    {
                        mappings.Add(new UsbAuditDeviceMapping(
                            driveRoot,
                            volumeGuid,
                            disk.DevicePath,
                            devicePath,
                            "USB 存储设备",
                            UsbAuditDeviceBusType.Usb, disk.SerialNumber));
                        // Caps one snapshot at 128 mappings. The outer check repeats it so that
                        // the loop over disks also ends.
                        if (mappings.Count == 128)
                        {
                            break;
                        }
                    }
                }
                if (mappings.Count == 128)
                {
                    break;
                }
            }
            history.Insert(0, new UsbAuditDeviceMappingSnapshot(now, true,
                mappings));
            lastRefreshUtc = now;
            // After the insert at index 0, RemoveRange drops the tail, which holds the
            // earliest-inserted snapshots.
            history.RemoveAll(item => now - item.CapturedUtc > HistoryWindow);
            if (history.Count > 64)
            {
                history.RemoveRange(64, history.Count - 64);
            }
        }

        /// <summary>
        /// Accepts only a single letter and colon, with optional trailing slashes. Example: " e:\ "
        /// becomes "E:\", "E:/" becomes "E:\", and "E:\dir" or "1:" are rejected.
        /// </summary>
        private static bool TryDriveRoot(string value, out string root)
        {
            root = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string trimmed = value.Trim().TrimEnd('\\', '/');
            if (trimmed.Length != 2 || trimmed[1] != ':' ||
                !IsAsciiLetter(trimmed[0]))
            {
                return false;
            }
            root = char.ToUpperInvariant(trimmed[0]) + ":\\";
            return true;
        }

        private static bool IsAsciiLetter(char value)
        {
            char upper = char.ToUpperInvariant(value);
            return upper >= 'A' && upper <= 'Z';
        }

        /// <summary>
        /// The clock must return UTC with positive ticks. Otherwise the refresh interval and the
        /// history window comparisons would mix kinds.
        /// </summary>
        private static DateTime RequireUtc(DateTime value)
        {
            if (value.Kind != DateTimeKind.Utc || value.Ticks <= 0)
            {
                throw new InvalidOperationException(
                    "USB audit snapshot clock must be UTC.");
            }
            return value;
        }
    }

    /// <summary>
    /// Adapts single-subcategory calls onto native methods that take arrays, always passing a
    /// one-element array and a count of 1.
    /// </summary>
    internal sealed class WindowsAuditPolicyNativeApi :
        IWindowsAuditPolicyNativeApi
    {
        private readonly IWindowsAuditPolicyNativeMethods methods;

        internal WindowsAuditPolicyNativeApi()
            : this(new WindowsAuditPolicyNativeMethods())
        {
        }

        internal WindowsAuditPolicyNativeApi(
            IWindowsAuditPolicyNativeMethods methods)
        {
            if (methods == null)
            {
                throw new ArgumentNullException("methods");
            }
            this.methods = methods;
        }

        public bool Query(Guid subcategory, out IntPtr buffer)
        {
            return methods.QuerySystemPolicy(new[] { subcategory }, 1, out buffer);
        }

        public bool Set(AuditPolicyNativeInformation policy)
        {
            return methods.SetSystemPolicy(new[] { policy }, 1);
        }

        public int GetLastError()
        {
            return methods.GetLastError();
        }

        /// <summary>
        /// Lets callers release the buffer handed out by Query through the same native methods
        /// object.
        /// </summary>
        public void Free(IntPtr buffer)
        {
            methods.Free(buffer);
        }
    }
}
