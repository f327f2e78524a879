using System;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Builds the restore helper's authoritative handoff and the recovery of an
    /// interrupted helper from the production classes; one set of stores,
    /// gates and roots is shared by both.
    /// </summary>
    internal sealed class RestoreHandoffProductionComposition
    {
        private static readonly TimeSpan StateMutexTimeout = TimeSpan.FromSeconds(15);

        private RestoreHandoffProductionComposition(AuthoritativeRestoreHandoff handoff,
            IRestoreHandoffProcessingDiscovery discovery, RestoreHandoffStartupRecovery startupRecovery)
        {
            Handoff = handoff;
            Discovery = discovery;
            StartupRecovery = startupRecovery;
        }

        internal AuthoritativeRestoreHandoff Handoff { get; private set; }
        internal IRestoreHandoffProcessingDiscovery Discovery { get; private set; }
        internal RestoreHandoffStartupRecovery StartupRecovery { get; private set; }

        internal static RestoreHandoffProductionComposition Create(string commonApplicationData)
        {
            if (string.IsNullOrWhiteSpace(commonApplicationData))
                throw new ArgumentException("The common application data folder is required.", "commonApplicationData");
            string reportsRoot = ProductIdentity.GetReportsRoot(commonApplicationData);
            string runtimeRoot = ProductIdentity.GetRuntimeRoot(commonApplicationData);
            string installRoot = ProductIdentity.GetInstallRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            IClock clock = new SystemClock();
            IInstalledServiceFileBackend files = new WindowsInstalledServiceFileBackend();
            var protocol = new RestoreHandoffProtocolStateStore(reportsRoot, true);
            var claims = new RestoreHandoffManifestClaimer(
                new NamedMutexProtectionOperationGate(RestoreHandoffManifestClaimer.ClaimMutexName, NamedMutexProtectionOperationGate.DefaultTimeout),
                files,
                new RestoreHandoffManifestStore(true));
            var helperProof = new StagedRestoreHelperProofVerifier(files, commonApplicationData);
            var pathGuard = new RestoreHandoffPathGuard(runtimeRoot, installRoot,
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), new FileSystemRestoreHandoffPathInspector());
            var reports = new AtomicFullRestoreReportWriter(reportsRoot, true, new FileAtomicStateCommitter(), StateMutexTimeout);
            var completion = new RestoreCompletionAuthority(
                new FullRestoreCompletionStore(ProductIdentity.GetPreservedRoot(commonApplicationData), true),
                new NamedMutexProtectionOperationGate());
            var discovery = new RestoreHandoffProcessingDiscovery(reportsRoot, new FileSystemRestoreHandoffProcessingDirectory());
            var handoff = new AuthoritativeRestoreHandoff(
                new NamedMutexProtectionOperationGate(AuthoritativeRestoreHandoff.ExecutionMutexName, NamedMutexProtectionOperationGate.DefaultTimeout),
                claims,
                helperProof,
                pathGuard,
                new IdentityBoundRestoreParentProcessWaiter(new SystemRestoreParentProcessKernel()),
                protocol,
                reports,
                completion,
                protocol,
                new HandleBoundRestoreOwnedPathCleaner(runtimeRoot, installRoot, new WindowsRestoreHandleBoundDeletionKernel()),
                protocol,
                new DelayedRestoreHelperCleanupScheduler(files, helperProof),
                clock);
            var startupRecovery = new RestoreHandoffStartupRecovery(discovery, claims, completion, helperProof, pathGuard,
                protocol, reports, protocol, new SystemRestoreHandoffRecoveryProcessLauncher(), clock);
            return new RestoreHandoffProductionComposition(handoff, discovery, startupRecovery);
        }
    }
}
