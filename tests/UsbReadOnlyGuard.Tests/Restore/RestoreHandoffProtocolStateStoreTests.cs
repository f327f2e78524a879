/*
 * Checks the on-disk store of parent-ready receipts, kept in a per-test temp folder that Dispose
 * deletes. A receipt saved for parent 4242 with the sub-millisecond kernel start time satisfies
 * Require when the caller passes the millisecond value. It does so only for that parent id and
 * only while fresh. RequirePersistent still accepts the receipt after Require has rejected it as
 * stale.
 */
using System;
using System.IO;
using System.Security;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class RestoreHandoffProtocolStateStoreTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "restore-tests-protocol-" + Guid.NewGuid().ToString("N"));
        private readonly TestClock clock = new TestClock(RestoreSamples.Now);

        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        private RestoreHandoffProtocolStateStore Store()
        {
            // Each call builds a new store over the same root and clock, so Require reads back
            // what an earlier Save left under the root.
            return new RestoreHandoffProtocolStateStore(root, false, new FileAtomicStateCommitter(), clock, TimeSpan.FromSeconds(5));
        }

        [WindowsFoldersFact]
        public void ParentReadyReceiptIsRequiredForTheExactParentAndOnlyWhileFresh()
        {
            Store().Save(new RestoreParentReadyReceipt
            {
                SchemaVersion = 1, Token = RestoreSamples.Token, ReportId = RestoreSamples.ReportId, ParentProcessId = 4242,
                CreatedUtc = RestoreSamples.Now, ParentProcessStartedUtc = RestoreSamples.ParentStartedKernel
            });

            // Ten minutes after creation, the matching parent passes and a different id, 4243,
            // throws.
            clock.UtcNow = RestoreSamples.Now.AddMinutes(10);
            Store().Require(RestoreSamples.Token, RestoreSamples.ReportId, 4242, RestoreSamples.ParentStartedManifest);
            Assert.Throws<SecurityException>(() => Store().Require(RestoreSamples.Token, RestoreSamples.ReportId, 4243, RestoreSamples.ParentStartedManifest));

            // Five hours after creation, Require rejects the receipt while RequirePersistent still
            // accepts it.
            clock.UtcNow = RestoreSamples.Now.AddHours(5);
            Assert.Throws<SecurityException>(() => Store().Require(RestoreSamples.Token, RestoreSamples.ReportId, 4242, RestoreSamples.ParentStartedManifest));
            Store().RequirePersistent(RestoreSamples.Token, RestoreSamples.ReportId, 4242, RestoreSamples.ParentStartedManifest);
        }
    }
}
