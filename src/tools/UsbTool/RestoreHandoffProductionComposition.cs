/*
 * Create derives every root from the common application data folder and builds each component
 * once. The claimer, helper proof verifier, path guard, completion authority, report writer and
 * protocol store are all shared between the handoff and the startup recovery. The single protocol
 * store instance fills three of the handoff's constructor slots and two of the recovery's. The
 * Deferred wrappers let the recovery be built eagerly, holding a guard and an authority whose real
 * objects are built only on their first call.
 */
using System;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Builds the restore helper's authoritative handoff and the recovery of an
    /// interrupted helper from the production classes; one set of stores,
    /// gates and roots is shared by both. The install-root guard, the completion
    /// marker store and the helper's handoff are built on first use: a GUI start
    /// with nothing to recover needs none of them.
    /// </summary>
    internal sealed class RestoreHandoffProductionComposition
    {
        /// <summary>
        /// Mutex timeout given to the report writer only; the other gates use their own default
        /// timeout.
        /// </summary>
        private static readonly TimeSpan StateMutexTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Created with the default Lazy mode, so concurrent first reads still produce a single
        /// handoff instance.
        /// </summary>
        private readonly Lazy<AuthoritativeRestoreHandoff> handoff;

        private RestoreHandoffProductionComposition(Lazy<AuthoritativeRestoreHandoff> handoff,
            IRestoreHandoffProcessingDiscovery discovery, RestoreHandoffStartupRecovery startupRecovery)
        {
            this.handoff = handoff;
            Discovery = discovery;
            StartupRecovery = startupRecovery;
        }

        /// <summary>
        /// The first read constructs the handoff, which also resolves the install root for the
        /// cleaner; later reads return the same object.
        /// </summary>
        internal AuthoritativeRestoreHandoff Handoff { get { return handoff.Value; } }
        internal IRestoreHandoffProcessingDiscovery Discovery { get; private set; }
        internal RestoreHandoffStartupRecovery StartupRecovery { get; private set; }

        internal static RestoreHandoffProductionComposition Create(string commonApplicationData)
        {
            if (string.IsNullOrWhiteSpace(commonApplicationData))
                throw new ArgumentException("The common application data folder is required.", "commonApplicationData");
            string reportsRoot = ProductIdentity.GetReportsRoot(commonApplicationData);
            string runtimeRoot = ProductIdentity.GetRuntimeRoot(commonApplicationData);
            // The install root is resolved from Program Files only when the path guard or the
            // handoff cleaner first needs it.
            var installRoot = new Lazy<string>(() => ProductIdentity.GetInstallRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)));
            IClock clock = new SystemClock();
            IInstalledServiceFileBackend files = new WindowsInstalledServiceFileBackend();
            // One protocol store instance, passed into several constructor slots of both
            // consumers.
            var protocol = new RestoreHandoffProtocolStateStore(reportsRoot, true);
            var claims = new RestoreHandoffManifestClaimer(
                new NamedMutexProtectionOperationGate(RestoreHandoffManifestClaimer.ClaimMutexName, NamedMutexProtectionOperationGate.DefaultTimeout),
                files,
                new RestoreHandoffManifestStore(true));
            var helperProof = new StagedRestoreHelperProofVerifier(files, commonApplicationData);
            var pathGuard = new DeferredPathGuard(new Lazy<IRestoreHandoffPathGuard>(() => new RestoreHandoffPathGuard(runtimeRoot, installRoot.Value,
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), new FileSystemRestoreHandoffPathInspector())));
            var reports = new AtomicFullRestoreReportWriter(reportsRoot, true, new FileAtomicStateCommitter(), StateMutexTimeout);
            // The completion store lives under the preserved root. Its gate uses the parameterless
            // constructor, unlike the named gates built here.
            var completion = new DeferredCompletionAuthority(new Lazy<IRestoreCompletionAuthority>(() => new RestoreCompletionAuthority(
                new FullRestoreCompletionStore(ProductIdentity.GetPreservedRoot(commonApplicationData), true),
                new NamedMutexProtectionOperationGate())));
            var discovery = new RestoreHandoffProcessingDiscovery(reportsRoot, new FileSystemRestoreHandoffProcessingDirectory());
            var handoff = new Lazy<AuthoritativeRestoreHandoff>(() => new AuthoritativeRestoreHandoff(
                new NamedMutexProtectionOperationGate(AuthoritativeRestoreHandoff.ExecutionMutexName, NamedMutexProtectionOperationGate.DefaultTimeout),
                claims,
                helperProof,
                pathGuard,
                new IdentityBoundRestoreParentProcessWaiter(new SystemRestoreParentProcessKernel()),
                protocol,
                reports,
                completion,
                protocol,
                new HandleBoundRestoreOwnedPathCleaner(runtimeRoot, installRoot.Value, new WindowsRestoreHandleBoundDeletionKernel()),
                protocol,
                new DelayedRestoreHelperCleanupScheduler(files, helperProof),
                clock));
            // Built immediately, but it receives the deferred path guard and completion authority,
            // so building it forces neither.
            var startupRecovery = new RestoreHandoffStartupRecovery(discovery, claims, completion, helperProof, pathGuard,
                protocol, reports, protocol, new SystemRestoreHandoffRecoveryProcessLauncher(), clock);
            return new RestoreHandoffProductionComposition(handoff, discovery, startupRecovery);
        }

        /// <summary>
        /// Forwards Validate to the real guard, which is built on the first call; with the default
        /// Lazy mode, an exception from that construction is cached and rethrown on later calls.
        /// </summary>
        private sealed class DeferredPathGuard : IRestoreHandoffPathGuard
        {
            private readonly Lazy<IRestoreHandoffPathGuard> guard;
            internal DeferredPathGuard(Lazy<IRestoreHandoffPathGuard> guard) { this.guard = guard; }
            public void Validate(string path) { guard.Value.Validate(path); }
        }

        /// <summary>
        /// Each member forwards to the same authority, built on first use together with its store
        /// and gate.
        /// </summary>
        private sealed class DeferredCompletionAuthority : IRestoreCompletionAuthority
        {
            private readonly Lazy<IRestoreCompletionAuthority> authority;
            internal DeferredCompletionAuthority(Lazy<IRestoreCompletionAuthority> authority) { this.authority = authority; }
            public FullRestoreCompletionStatus RequireOwnedStatus(string reportId) { return authority.Value.RequireOwnedStatus(reportId); }
            public void RequirePartial(string reportId) { authority.Value.RequirePartial(reportId); }
            public void PreservePartial(string reportId) { authority.Value.PreservePartial(reportId); }
            public void PromotePartialToCompleted(string reportId, DateTime completedUtc) { authority.Value.PromotePartialToCompleted(reportId, completedUtc); }
        }
    }
}
