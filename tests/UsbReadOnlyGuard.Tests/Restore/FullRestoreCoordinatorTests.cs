/*
 * Checks FullRestoreCoordinator.Run through hand-written doubles that append to one shared log, so
 * each test can assert the exact order of calls across every collaborator. Coordinator() builds a
 * fresh instance that reads the pauseResult and auditOutcome fields, which a test changes before
 * calling it. The Reports double also keeps every report for inspection. The tests cover a full
 * successful run, a pause that leaves a disk read-only, and an audit policy conflict after the
 * handoff has been prepared.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class FullRestoreCoordinatorTests
    {
        /// <summary>
        /// Shared by all doubles, which gives one cross-collaborator call order per test.
        /// </summary>
        private readonly List<string> log = new List<string>();
        private readonly List<FullRestoreReport> reports = new List<FullRestoreReport>();
        /// <summary>
        /// A successful committed pause with no disks, which the first test relies on to get past
        /// the writability check.
        /// </summary>
        private PauseResult pauseResult = new PauseResult { Success = true, CommitStatus = PauseCommitStatus.Committed };
        private RestoreOutcome auditOutcome = RestoreOutcome.Restored;

        /// <summary>
        /// Doubles that take the test instance read its fields when called, so changing a field
        /// before Run takes effect.
        /// </summary>
        private FullRestoreCoordinator Coordinator()
        {
            return new FullRestoreCoordinator(new TestGate(log, "gate"), new TestGate(log, "barrier"), new TestLatch(log),
                new PauseCoordinator(this), new Audit(this), new Services(log), new Cleaner(log), new TestMarkers(log), new Reports(this),
                new Preparation(log), new TestClock(RestoreSamples.Now));
        }

        [WindowsFoldersFact]
        public void RunPausesStopsAuditRemovesServicesAndStateThenLaunchesTheHandoff()
        {
            FullRestoreResult result = Coordinator().Run(null);

            // The order shows the marker saved before prepare, the report before the second
            // marker, parent-ready before dispose, and the gate released before the barrier.
            Assert.Equal(new[]
            {
                "barrier", "gate", "latch", "pause", "marker:Partial", "prepare", "audit",
                "service:" + ProductIdentity.CurrentService.ServiceName, "service:" + ProductIdentity.LegacyService.ServiceName,
                "delete:device-policy", "delete:transaction-state", "report:Partial", "marker:Partial", "launch",
                "parent-ready", "dispose", "release-gate", "release-barrier"
            }, log);
            Assert.Equal(FullRestoreStage.HandoffLaunched, result.LastStage);
            Assert.Empty(result.Issues);
            // Only one report exists on success, written before launch, which is why
            // HandoffStarted is false.
            FullRestoreReport report = Assert.Single(reports);
            Assert.False(report.HandoffStarted);
            Assert.True(report.HandoffPrepared);
            Assert.Equal(RestoreOutcome.Restored, report.AuditPolicyOutcome);
            Assert.Equal(new[] { "device-policy", "transaction-state" }, report.DeletedTargets);
            Assert.Equal(new[] { "runtime-root", "install-root" }, report.DeferredTargets);
            Assert.Equal(new[] { "license-root", "audit-root", "maintenance-log", "reports-root" }, report.PreservedTargets);
        }

        [Fact]
        public void RunStopsBeforeAnyMarkerOrDeletionWhenAUsbDiskStaysReadOnly()
        {
            // Adds a disk the writability check rejects, while Success stays true and no failure
            // codes are listed.
            pauseResult.Disks.Add(new PauseDiskResult("usb-1", true));

            FullRestoreResult result = Coordinator().Run(null);

            // Neither marker nor prepare appears, and the report is the fresh-id one written after
            // the failed pause check.
            Assert.Equal(new[] { "barrier", "gate", "latch", "pause", "report:Partial", "release-gate", "release-barrier" }, log);
            // The pause stage never completed, so the last recorded stage is the gate.
            Assert.Equal(FullRestoreStage.RestoreGate, result.LastStage);
            // With no failure codes in the pause result, the coordinator falls back to its generic
            // disk issue.
            Assert.Equal("TALRANO-FULL-RESTORE-DISK-WRITABLE", Assert.Single(result.Issues).ErrorCode);
            Assert.False(Assert.Single(reports).HandoffPrepared);
        }

        [WindowsFoldersFact]
        public void AuditPolicyConflictAbortsTheHandoffBeforeServicesAreTouched()
        {
            // Audit runs after the handoff is prepared, so this conflict exercises the abort in
            // finally.
            auditOutcome = RestoreOutcome.Conflict;

            FullRestoreResult result = Coordinator().Run(null);

            Assert.DoesNotContain(log, entry => entry.StartsWith("service:", StringComparison.Ordinal) || entry.StartsWith("delete:", StringComparison.Ordinal) || entry == "launch");
            // The handoff was never launched, so finally aborts it.
            Assert.Contains("abort", log);
            Assert.Equal("TALRANO-FULL-RESTORE-AUDIT-CONFLICT", Assert.Single(result.Issues).ErrorCode);
            // The audit stage failed, so the last completed stage is handoff preparation.
            Assert.Equal(FullRestoreStage.HandoffPrepared, result.LastStage);
        }

        private sealed class PauseCoordinator : IProtectionPauseCoordinator
        {
            private readonly FullRestoreCoordinatorTests test;
            internal PauseCoordinator(FullRestoreCoordinatorTests test) { this.test = test; }
            public PauseResult Pause(Action<PauseProgress> progress) { test.log.Add("pause"); return test.pauseResult; }
        }

        private sealed class Audit : IAuditLifecycle
        {
            private readonly FullRestoreCoordinatorTests test;
            internal Audit(FullRestoreCoordinatorTests test) { this.test = test; }
            public void EnsureRunning() { }
            public RestoreOutcome StopAndRestoreOwnedPolicy() { test.log.Add("audit"); return test.auditOutcome; }
        }

        private sealed class Services : IFullRestoreServiceLifecycle
        {
            private readonly IList<string> log;
            internal Services(IList<string> log) { this.log = log; }
            public FullRestoreServiceResult StopAndDelete(KnownServiceIdentity identity)
            {
                log.Add("service:" + identity.ServiceName);
                return new FullRestoreServiceResult(identity.ServiceName, FullRestoreServiceDisposition.Deleted, null);
            }
        }

        private sealed class Cleaner : IFullRestoreDataCleaner
        {
            private readonly IList<string> log;
            internal Cleaner(IList<string> log) { this.log = log; }
            public void DeletePolicyConfiguration() { log.Add("delete:device-policy"); }
            public void DeleteTransactionState() { log.Add("delete:transaction-state"); }
        }

        private sealed class Reports : IFullRestoreReportWriter
        {
            private readonly FullRestoreCoordinatorTests test;
            internal Reports(FullRestoreCoordinatorTests test) { this.test = test; }
            public void Write(FullRestoreReport report) { test.log.Add("report:" + report.Status); test.reports.Add(report); }
        }

        /// <summary>
        /// Serves as both the preparation and the prepared handoff by returning itself from
        /// Prepare.
        /// </summary>
        private sealed class Preparation : IRestoreHandoffPreparation, IPreparedFullRestoreHandoff
        {
            private readonly IList<string> log;
            internal Preparation(IList<string> log) { this.log = log; }
            public IPreparedFullRestoreHandoff Prepare(FullRestoreHandoffRequest request)
            {
                // Fails the test if the coordinator asks for any roots other than the expected
                // owned roots.
                Assert.Equal(RestoreSamples.OwnedRoots(), request.OwnedPaths);
                log.Add("prepare");
                return this;
            }
            public void Launch() { log.Add("launch"); }
            public void Abort() { log.Add("abort"); }
            /// <summary>
            /// Throws if dispose is already logged, which enforces that the coordinator signals
            /// parent-ready before disposing.
            /// </summary>
            public void MarkParentReady() { if (log.Contains("dispose")) throw new ObjectDisposedException("handoff"); log.Add("parent-ready"); }
            public void Dispose() { log.Add("dispose"); }
        }
    }
}
