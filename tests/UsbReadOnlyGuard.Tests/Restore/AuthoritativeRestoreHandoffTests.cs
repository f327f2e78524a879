/*
 * Exercises the helper-side handoff. It claims a signed restore manifest, waits for the exact
 * parent process to exit, deletes the owned roots, and finalises both the report and the
 * completion marker. Each test builds a new handoff over shared in-memory collaborators: a
 * manifest file table, a marker holder, a parent-process kernel and a fixed clock. One protocol
 * object fills most of the remaining slots, so deletions, results, journal and report status can
 * all be read from it afterwards. Publish must run before Run, because it seeds the partial marker
 * and the manifest file that the claim moves.
 */
using System;
using System.Security;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class AuthoritativeRestoreHandoffTests
    {
        private readonly RestoreManifestFiles files = new RestoreManifestFiles();
        private readonly TestMarkers markers = new TestMarkers();
        private readonly RestoreProtocolMemory protocol = new RestoreProtocolMemory();
        private readonly RestoreParentKernel parent = new RestoreParentKernel();
        /// <summary>
        /// Fixed at RestoreSamples.Now, which is the reference point against which the handoff
        /// measures manifest age.
        /// </summary>
        private readonly TestClock clock = new TestClock(RestoreSamples.Now);

        /// <summary>
        /// The protocol object is passed for every role it implements. The claimer gets the file
        /// table twice: once as its file backend and once as its manifest store.
        /// </summary>
        private AuthoritativeRestoreHandoff Handoff()
        {
            return new AuthoritativeRestoreHandoff(
                new TestGate(),
                new RestoreHandoffManifestClaimer(new TestGate(), files, files),
                protocol,
                RestoreSamples.PathGuard(),
                new IdentityBoundRestoreParentProcessWaiter(parent),
                protocol,
                protocol,
                new RestoreCompletionAuthority(markers, new TestGate()),
                protocol,
                protocol,
                protocol,
                protocol,
                clock);
        }

        /// <summary>
        /// Seeds a Partial completion marker and a manifest at the sample path, then returns
        /// arguments naming parent 4242 and that path. The sample manifest also names parent 4242,
        /// so the arguments and the manifest agree.
        /// </summary>
        private RestoreHandoffArguments Publish(DateTime createdUtc)
        {
            markers.Current = RestoreSamples.Marker(FullRestoreCompletionStatus.Partial);
            files.Add(RestoreSamples.ManifestPath(RestoreSamples.Token), RestoreSamples.Manifest(createdUtc));
            return new RestoreHandoffArguments(4242, RestoreSamples.ManifestPath(RestoreSamples.Token));
        }

        [WindowsFoldersFact]
        public void FreshManifestIsClaimedWaitsForTheParentDeletesBothRootsAndCompletes()
        {
            // Thirty seconds before Now is inside the maximum manifest age, so the claim goes
            // ahead.
            RestoreHandoffArguments arguments = Publish(RestoreSamples.Now.AddSeconds(-30));

            // Exit code 0 means every step ran: the claim, the wait, the deletion of both roots
            // and the completion.
            Assert.Equal(0, Handoff().Run(arguments));

            Assert.True(parent.Waited, "The helper must wait for the GUI whose start time matches to the millisecond.");
            // The claim renames the manifest to its .processing name instead of deleting it: the
            // original path disappears and the claimed copy remains.
            Assert.False(files.Exists(arguments.SignedManifestPath));
            Assert.True(files.Exists(arguments.SignedManifestPath + ".processing"));
            Assert.Equal(RestoreSamples.OwnedRoots(), protocol.Deleted);
            Assert.Equal(FullRestoreCompletionStatus.Completed, protocol.ReportStatus);
            Assert.Equal(FullRestoreCompletionStatus.Completed, markers.Current.Status);
            Assert.Equal(RestoreHandoffResultOutcome.Prepared, Assert.Single(protocol.Results).Outcome);
            // Cleanup of the token's staging area is scheduled exactly once, keyed by token.
            Assert.Equal(new[] { RestoreSamples.Token }, protocol.Scheduled);
        }

        [WindowsFoldersFact]
        public void ManifestAlreadyClaimedByAnotherHelperIsRejectedAsReplay()
        {
            RestoreHandoffArguments arguments = Publish(RestoreSamples.Now.AddSeconds(-30));
            // A .processing file already present for the same manifest path means another helper
            // claimed it first.
            files.Add(arguments.SignedManifestPath + ".processing", RestoreSamples.Manifest(RestoreSamples.Now.AddSeconds(-30)));

            // Exit code 2 together with a single ReplayRejected result; no root is deleted and the
            // marker stays Partial.
            Assert.Equal(2, Handoff().Run(arguments));

            RestoreHandoffResult result = Assert.Single(protocol.Results);
            Assert.Equal(RestoreHandoffResultOutcome.ReplayRejected, result.Outcome);
            Assert.Equal("TALRANO-FULL-RESTORE-REPLAY", result.ErrorCode);
            Assert.Empty(protocol.Deleted);
            Assert.Equal(FullRestoreCompletionStatus.Partial, markers.Current.Status);
        }

        [Fact]
        public void StaleManifestIsRejectedBeforeItIsClaimed()
        {
            // One second past the maximum age makes Run throw before any claim, wait, deletion or
            // result write happens.
            RestoreHandoffArguments arguments = Publish(RestoreSamples.Now - RestoreHandoff.MaximumManifestAge - TimeSpan.FromSeconds(1));

            Assert.Throws<SecurityException>(() => Handoff().Run(arguments));

            Assert.True(files.Exists(arguments.SignedManifestPath));
            Assert.Empty(protocol.Deleted);
            Assert.Empty(protocol.Results);
            Assert.False(parent.Waited);
        }

        [Fact]
        public void ParentWaiterComparesTheStartTimeAtManifestPrecision()
        {
            // The kernel start time carries sub-millisecond ticks while the manifest keeps whole
            // milliseconds, so the first call matches after truncation and waits.
            var waiter = new IdentityBoundRestoreParentProcessWaiter(parent);
            Assert.True(waiter.WaitForExit(4242, RestoreSamples.ParentStartedManifest, TimeSpan.FromSeconds(1)));
            Assert.True(parent.Waited);

            parent.Waited = false;
            // Moving the kernel time by one millisecond breaks the identity match. WaitForExit
            // still returns true, but it never waits on that process.
            parent.StartedUtc = RestoreSamples.ParentStartedKernel.AddMilliseconds(1);
            Assert.True(waiter.WaitForExit(4242, RestoreSamples.ParentStartedManifest, TimeSpan.FromSeconds(1)));
            Assert.False(parent.Waited);
        }
    }
}
