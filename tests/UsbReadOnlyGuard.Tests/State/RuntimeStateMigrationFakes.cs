/*
 * Supplies the in-memory fakes the migration tests wire into the coordinator. The backend keeps
 * the legacy, current and staged files in dictionaries. Alongside it are a validator that rejects
 * documents starting with "bad", fake services that log each stop, terminate and start, a
 * single-slot stop journal, and a harness that builds a new coordinator on every Migrate call. The
 * backend seals every root and staging proof with its own private object and checks that seal when
 * reading. Staging copies snapshot bytes into Staged, commit moves them into Current, and
 * quarantine empties Legacy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UsbReadOnlyGuard.Tests
{
    // In-memory stand-ins for the Windows side of the runtime-state migration
    // (file system roots, SCM services, the durable service-stop journal).
    internal sealed class StateFakeBackend : IRuntimeStateMigrationBackend
    {
        /// <summary>
        /// CaptureRoot and Files compare against LegacyPath as an exact string, so any other path
        /// is treated as the current root.
        /// </summary>
        internal const string LegacyPath = @"C:\ProgramData\UsbReadOnlyGuard";
        internal const string CurrentPath = @"C:\ProgramData\TALRANO_TalveDex_USBRO_\Runtime";
        /// <summary>
        /// Private seal passed to every issued proof; VerifyRoot demands it back, so only proofs
        /// issued by this instance pass.
        /// </summary>
        private readonly object seal = new object();

        /// <summary>
        /// Each root maps file names to bytes, and names compare case-insensitively.
        /// </summary>
        internal readonly Dictionary<string, byte[]> Legacy = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, byte[]> Current = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds documents between WriteStaged and CommitStaged.
        /// </summary>
        internal readonly Dictionary<string, byte[]> Staged = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<RuntimeStateMigrationDiagnostic> Diagnostics = new List<RuntimeStateMigrationDiagnostic>();
        /// <summary>
        /// Whether each root directory exists; CaptureRoot copies the matching flag into the proof.
        /// </summary>
        internal bool LegacyExists;
        internal bool CurrentExists;
        internal bool Quarantined;
        /// <summary>
        /// When set, WriteStaged throws to simulate a failed write.
        /// </summary>
        internal bool FailStaging;
        /// <summary>
        /// Null until WriteManifest runs. Once set, EnumerateCurrent also lists the manifest file,
        /// and GetResumeConflict compares ids against it.
        /// </summary>
        internal RuntimeStateMigrationManifest Manifest;
        /// <summary>
        /// Set by MarkActive and returned as the committed activation id; null means nothing has
        /// been activated.
        /// </summary>
        internal string ActiveMigrationId;

        public void InitializeCurrentRoot() { CurrentExists = true; }

        public RuntimeStateRootProof CaptureRoot(string path)
        {
            bool legacy = path == LegacyPath;
            // Each root gets a fixed identity on one volume, and the parent identity is that
            // identity's directory part.
            string identity = @"\\?\Volume{1}\" + (legacy ? "ProgramData\\UsbReadOnlyGuard" : "ProgramData\\TALRANO_TalveDex_USBRO_\\Runtime");
            return RuntimeStateRootProof.Issue(seal, path, identity, identity,
                Path.GetDirectoryName(identity), legacy ? LegacyExists : CurrentExists, false);
        }

        public void VerifyRoot(RuntimeStateRootProof proof) { proof.RequireSeal(seal); }

        public RuntimeStateEntry[] EnumerateLegacy(RuntimeStateRootProof legacy) { return Entries(Legacy, false); }

        /// <summary>
        /// The current listing gains the manifest file once a manifest has been written.
        /// </summary>
        public RuntimeStateEntry[] EnumerateCurrent(RuntimeStateRootProof current) { return Entries(Current, Manifest != null); }

        public bool TryReadStable(RuntimeStateRootProof root, string fileName, out RuntimeStateFileSnapshot snapshot)
        {
            // The seal is checked before any read, so a proof from another backend fails here.
            VerifyRoot(root);
            byte[] document;
            snapshot = null;
            if (!Files(root).TryGetValue(fileName, out document)) return false;
            // The snapshot holds the name, the bytes, the root's identities and an object key
            // built from the file name. Re-reading an unchanged file therefore gives a matching
            // snapshot.
            snapshot = RuntimeStateFileSnapshot.Create(fileName, document, root.DirectoryIdentity, root.ParentIdentity, "file:" + fileName);
            return true;
        }

        public string GetCommittedActivationMigrationId(RuntimeStateRootProof current, IRuntimeStateDocumentValidator validator)
        {
            // Ignores its arguments and returns whatever the test or MarkActive stored.
            return ActiveMigrationId;
        }

        public string GetResumeConflict(RuntimeStateRootProof current, RuntimeStateMigrationManifest expected)
        {
            // Reports the manifest file as the conflict only when a stored manifest has a
            // different id; no manifest, or the same id, means no conflict.
            return Manifest != null && Manifest.MigrationId != expected.MigrationId ? RuntimeStatePaths.MigrationManifestFileName : null;
        }

        public void VerifySnapshotFresh(RuntimeStateRootProof root, RuntimeStateFileSnapshot snapshot)
        {
            RuntimeStateFileSnapshot fresh;
            // Re-reads the file and throws IOException if it has vanished or no longer matches the
            // snapshot's identity and content.
            if (!TryReadStable(root, snapshot.FileName, out fresh) || !snapshot.HasSameIdentityAndContent(fresh))
                throw new IOException("changed: " + snapshot.FileName);
        }

        public RuntimeStateStagingProof PrepareStaging(RuntimeStateRootProof current, RuntimeStateMigrationManifest manifest)
        {
            // Preparing staging creates the current root as a side effect, and the staging proof
            // wraps a fresh capture of the current path under the same seal.
            CurrentExists = true;
            return RuntimeStateStagingProof.Issue(seal, CaptureRoot(CurrentPath), "staging", "staging", "staging-object");
        }

        public void WriteStaged(RuntimeStateStagingProof staging, RuntimeStateMigrationManifest manifest, RuntimeStateFileSnapshot snapshot)
        {
            // Throws before storing anything, so a failed write leaves Staged unchanged.
            if (FailStaging) throw new IOException("disk full");
            Staged[snapshot.FileName] = snapshot.Document;
        }

        public byte[] ReadStaged(RuntimeStateStagingProof staging, RuntimeStateMigrationManifest manifest, string fileName)
        {
            // The dictionary indexer throws KeyNotFoundException for a name that was never staged.
            return Staged[fileName];
        }

        public void CommitStaged(RuntimeStateStagingProof staging, RuntimeStateMigrationManifest manifest, RuntimeStateFileSnapshot snapshot)
        {
            // Moves the staged bytes into Current and drops them from Staged; a name that was
            // never staged throws.
            Current[snapshot.FileName] = Staged[snapshot.FileName];
            Staged.Remove(snapshot.FileName);
        }

        public void WriteManifest(RuntimeStateRootProof current, RuntimeStateMigrationManifest manifest)
        {
            // Stores a copy with its own entry list, so later changes to the caller's manifest or
            // its list do not alter the stored one.
            Manifest = new RuntimeStateMigrationManifest
            {
                SchemaVersion = manifest.SchemaVersion,
                MigrationId = manifest.MigrationId,
                Phase = manifest.Phase,
                Entries = new List<RuntimeStateMigrationManifestEntry>(manifest.Entries)
            };
        }

        public void MarkActive(RuntimeStateRootProof current, RuntimeStateMigrationManifest manifest)
        {
            ActiveMigrationId = manifest.MigrationId;
        }

        public bool TryQuarantineLegacy(VerifiedLegacyStateProof proof)
        {
            // Consumes the proof, then empties the legacy root and marks it missing and
            // quarantined; it reports success every time.
            proof.Consume();
            Legacy.Clear();
            LegacyExists = false;
            Quarantined = true;
            return true;
        }

        public void PersistDiagnostic(RuntimeStateMigrationDiagnostic diagnostic) { Diagnostics.Add(diagnostic); }

        private Dictionary<string, byte[]> Files(RuntimeStateRootProof root)
        {
            // Picks the map by the proof's requested path, using the same exact comparison as
            // CaptureRoot.
            return root.RequestedPath == LegacyPath ? Legacy : Current;
        }

        private static RuntimeStateEntry[] Entries(Dictionary<string, byte[]> files, bool withManifest)
        {
            List<RuntimeStateEntry> entries = new List<RuntimeStateEntry>();
            // Every stored name becomes an entry with both flags false, and the manifest entry is
            // added only when asked.
            foreach (string name in files.Keys) entries.Add(new RuntimeStateEntry(name, false, false));
            if (withManifest) entries.Add(new RuntimeStateEntry(RuntimeStatePaths.MigrationManifestFileName, false, false));
            return entries.ToArray();
        }
    }

    // Documents whose bytes start with "bad" fail validation.
    internal sealed class StateFakeValidator : IRuntimeStateDocumentValidator
    {
        public void Validate(string fileName, byte[] document)
        {
            // Decodes as UTF-8 and compares ordinally, so only a lower-case "bad" prefix fails.
            if (Encoding.UTF8.GetString(document).StartsWith("bad", StringComparison.Ordinal))
                throw new InvalidDataException("corrupt " + fileName);
        }

        public RuntimeStateDocumentDisposition GetDisposition(string fileName, byte[] document)
        {
            // Validates first, so a bad document throws instead of getting a disposition; every
            // other document is marked Migrate.
            Validate(fileName, document);
            return RuntimeStateDocumentDisposition.Migrate;
        }
    }

    internal sealed class StateFakeServices : IRuntimeStateVerifiedServiceStopPort, IStartupWaiter,
        IRuntimeStateServiceIdentityPreflight
    {
        /// <summary>
        /// Service state is keyed by service name, and a name that was never set reads as Missing.
        /// </summary>
        private readonly Dictionary<string, ServiceDiscoveryState> states = new Dictionary<string, ServiceDiscoveryState>();
        internal readonly List<string> Log = new List<string>();

        internal void Set(KnownServiceIdentity identity, ServiceDiscoveryState state) { states[identity.ServiceName] = state; }

        internal ServiceDiscoveryState StateOf(KnownServiceIdentity identity)
        {
            ServiceDiscoveryState state;
            return states.TryGetValue(identity.ServiceName, out state) ? state : ServiceDiscoveryState.Missing;
        }

        internal static string Fingerprint(KnownServiceIdentity identity)
        {
            // The fingerprint is the digest of the service name's UTF-8 bytes, so it depends on
            // the name alone and matches between observation and restart.
            return RuntimeStateDigest.Compute(Encoding.UTF8.GetBytes(identity.ServiceName));
        }

        public RuntimeStateKnownServiceObservation Observe(KnownServiceIdentity identity)
        {
            ServiceDiscoveryState state = StateOf(identity);
            // For example, a running current service is HealthyCurrent and a stopped one is
            // CurrentNeedsStart. A legacy identity that exists is VerifiedLegacy whatever its
            // state, and an unset one is Missing.
            ServiceDisposition disposition = state == ServiceDiscoveryState.Missing ? ServiceDisposition.Missing
                : identity.IsLegacy ? ServiceDisposition.VerifiedLegacy
                : state == ServiceDiscoveryState.Running ? ServiceDisposition.HealthyCurrent
                : ServiceDisposition.CurrentNeedsStart;
            return new RuntimeStateKnownServiceObservation(identity, disposition, state,
                state == ServiceDiscoveryState.Running ? 42 : 0, null);
        }

        public IRuntimeStateVerifiedServiceMutationSession BindMutationTransaction(
            RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority)
        {
            // Each binding returns a new session tied to the authority passed in.
            return new Session(this, authority);
        }

        public string GetStableFingerprint(RuntimeStateKnownServiceObservation observation)
        {
            return Fingerprint(observation.Identity);
        }

        /// <summary>
        /// Waiting and identity checks do nothing, so tests run without delays.
        /// </summary>
        public void Wait(TimeSpan duration) { }

        public void VerifyCoherentIdentity() { }

        // Demands the transaction authority exactly as the production session does.
        private sealed class Session : IRuntimeStateVerifiedServiceMutationSession
        {
            private readonly StateFakeServices owner;
            private readonly RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority;

            internal Session(StateFakeServices owner, RuntimeStateKnownServiceStopCoordinator.MutationAuthority authority)
            {
                this.owner = owner;
                this.authority = authority;
            }

            public void Stop(RuntimeStateKnownServiceObservation observation)
            {
                // Each mutation first demands the matching permission from the authority, so if
                // the demand throws, nothing is logged and the state is unchanged.
                authority.DemandStop(observation.Identity);
                owner.Log.Add("stop:" + observation.Identity.ServiceName);
                owner.Set(observation.Identity, ServiceDiscoveryState.Stopped);
            }

            public void TerminateExact(RuntimeStateKnownServiceObservation observation)
            {
                authority.DemandTerminate(observation.Identity);
                owner.Log.Add("terminate:" + observation.Identity.ServiceName);
                owner.Set(observation.Identity, ServiceDiscoveryState.Stopped);
            }

            public void StartPreviouslyRunning(KnownServiceIdentity identity, string stableFingerprint)
            {
                authority.DemandStart(identity, stableFingerprint);
                owner.Log.Add("start:" + identity.ServiceName);
                owner.Set(identity, ServiceDiscoveryState.Running);
            }
        }
    }

    internal sealed class StateFakeStopJournal : IRuntimeStateServiceStopTransactionStore
    {
        /// <summary>
        /// Single slot; null means there is no journal.
        /// </summary>
        internal RuntimeStateServiceStopTransaction Stored;

        public bool TryLoad(out RuntimeStateServiceStopTransaction transaction)
        {
            // Hands out a copy, so a caller can change the stored journal only through Replace or
            // Delete.
            transaction = Stored == null ? null : RuntimeStateServiceStopTransactionSemantics.Copy(Stored);
            return Stored != null;
        }

        public void Create(RuntimeStateServiceStopTransaction transaction)
        {
            // Creating over an existing journal throws, so at most one stop transaction is stored
            // at a time.
            if (Stored != null) throw new InvalidOperationException("exists");
            Stored = RuntimeStateServiceStopTransactionSemantics.Copy(transaction);
        }

        public void Replace(RuntimeStateServiceStopTransaction expected, RuntimeStateServiceStopTransaction replacement)
        {
            // Replace and Delete first require the stored journal to equal the caller's expected
            // one.
            VerifyExact(expected);
            Stored = RuntimeStateServiceStopTransactionSemantics.Copy(replacement);
        }

        public void VerifyExact(RuntimeStateServiceStopTransaction expected)
        {
            // A mismatch, including a stored journal of null, raises SecurityException.
            if (!RuntimeStateServiceStopTransactionSemantics.Same(Stored, expected))
                throw new System.Security.SecurityException("journal changed");
        }

        public void Delete(RuntimeStateServiceStopTransaction expected)
        {
            VerifyExact(expected);
            Stored = null;
        }
    }

    internal sealed class StateMigrationHarness : IRuntimeStateWriterQuiescence, IRuntimeStateMigrationAuthorization,
        IRuntimeStateLegacySecurityPreparer
    {
        /// <summary>
        /// Backend, services and journal live as long as the harness, so a second Migrate call sees
        /// what the first one left behind.
        /// </summary>
        internal readonly StateFakeBackend Backend = new StateFakeBackend();
        internal readonly StateFakeServices Services = new StateFakeServices();
        internal readonly StateFakeStopJournal Journal = new StateFakeStopJournal();
        /// <summary>
        /// The same quiescence authority is passed to the coordinator and issues the proofs
        /// returned by ProveStopped.
        /// </summary>
        private readonly RuntimeStateQuiescenceAuthority quiescence = new RuntimeStateQuiescenceAuthority();

        internal RuntimeStateMigrationResult Migrate()
        {
            // Each call builds a new coordinator, gate, stop coordinator and proof authority. The
            // harness itself fills the writer-quiescence, authorization and legacy-security roles,
            // and the fake services fill three of the stop coordinator's four ports.
            return new RuntimeStateMigrationCoordinator(
                Backend, new StateFakeValidator(), new TestGate(), this, quiescence, this, this,
                new RuntimeStateKnownServiceStopCoordinator(Services, Services, Journal, Services),
                new LegacyStateProofAuthority(),
                StateFakeBackend.LegacyPath, StateFakeBackend.CurrentPath).Migrate();
        }

        public RuntimeStateQuiescenceProof ProveStopped() { return quiescence.Issue(); }
        /// <summary>
        /// Migration is allowed for any pair of roots, and legacy preparation does nothing.
        /// </summary>
        public bool AllowsMigration(RuntimeStateRootProof legacy, RuntimeStateRootProof current) { return true; }
        public void Prepare(string legacyRoot, string[] knownStateFileNames) { }
    }
}
