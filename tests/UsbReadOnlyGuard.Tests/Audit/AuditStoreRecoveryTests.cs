/*
 * A fault injector passed to OpenStore produces the crash images. When the armed point is reached,
 * it copies the store's files into a second root. The test then opens a new store on that copy,
 * checks what is visible, and retries or repeats the interrupted operation.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    // Each fault point takes a crash image of the store's files at that instant; a new store opened on the image must
    // recover to a state where every batch is stored exactly once (or not at all and accepted again on retry).
    public sealed class AuditStoreRecoveryTests
    {
        private static readonly DateTime Day1 = new DateTime(2026, 5, 18, 8, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// One-event batch; the same instance is committed again after recovery, so the retry is
        /// the identical batch.
        /// </summary>
        private static UsbAuditBatch One(string name, DateTime utc) { return AuditStoreTestRoot.Batch(AuditStoreTestRoot.Event(utc, name)); }

        private static string[] Stored(AuditStoreTestRoot root)
        {
            return root.OpenQueryService().Query(new AuditQuery()).Events.Select(item => item.ObjectPath).OrderBy(path => path).ToArray();
        }

        /// <summary>
        /// durableAtCrash is true only for the two points after the data flush, where batch b
        /// survives in the image.
        /// </summary>
        [Theory]
        [InlineData((int)AuditStoreFaultPoint.AfterTransactionFlushBeforeData, false)]
        [InlineData((int)AuditStoreFaultPoint.DuringDataAppendAfterPartialWrite, false)]
        [InlineData((int)AuditStoreFaultPoint.AfterDataFlushBeforeLedger, true)]
        [InlineData((int)AuditStoreFaultPoint.AfterLedgerFlushBeforeTransactionCleanup, true)]
        public void CommitInterruptedAtAFaultPointRecoversToExactlyOneCopy(int faultPoint, bool durableAtCrash)
        {
            var point = (AuditStoreFaultPoint)faultPoint;
            using (var root = new AuditStoreTestRoot())
            using (var image = new AuditStoreTestRoot())
            {
                var armed = false;
                // Arming only after the first commit means the image reflects the second commit's
                // fault point, and disarming keeps a later pass from overwriting it. The injector
                // only copies files, so the original commit runs on to completion.
                var store = root.OpenStore(reached => { if (armed && reached == point) { root.CopyFilesTo(image); armed = false; } });
                store.Commit(One("a", Day1));
                var retried = One("b", Day1.AddMinutes(1));
                armed = true;
                store.Commit(retried);
                // If still armed, the fault point was never reached.
                Assert.False(armed);

                var recovered = image.OpenStore();
                // Opening the image leaves no pending-* file behind.
                Assert.Empty(Directory.GetFiles(image.Root, "pending-*"));
                Assert.Equal(durableAtCrash ? new[] { @"E:\a", @"E:\b" } : new[] { @"E:\a" }, Stored(image));
                // Retrying the same batch is reported as already committed when it survived, and
                // as committed afresh otherwise; either way each name ends up stored once.
                var retry = recovered.Commit(retried);
                Assert.Equal(durableAtCrash, retry.IsAlreadyCommitted);
                Assert.Equal(!durableAtCrash, retry.IsCommitted);
                Assert.Equal(new[] { @"E:\a", @"E:\b" }, Stored(image));
                // A partial append leaves bytes that recovery releases and records in the
                // maintenance log.
                if (point == AuditStoreFaultPoint.DuringDataAppendAfterPartialWrite)
                    Assert.Contains(image.Maintenance, record => record.Kind == AuditStoreMaintenanceKind.Recovery && record.ReleasedBytes > 0);
            }
        }

        [Fact]
        public void DeletionInterruptedAfterItsTombstoneKeepsTheRecordsAndCanBeRepeated()
        {
            using (var root = new AuditStoreTestRoot())
            using (var image = new AuditStoreTestRoot())
            {
                using (var store = root.OpenStore()) store.Commit(One("a", Day1));
                var armed = true;
                // The image is taken once the deletion has written its tombstone.
                var deleting = root.OpenStore(reached => { if (armed && reached == AuditStoreFaultPoint.DuringDeletionAfterTombstone) { root.CopyFilesTo(image); armed = false; } });
                deleting.Commit(One("b", Day1.AddDays(1)));
                // Day 1 holds only a; b sits on the next day.
                Assert.Equal(1, deleting.Delete(new AuditDateRange(Day1.Date, Day1.Date.AddDays(1)), "PC\\admin").DeletedRecordCount);
                Assert.False(armed);

                var recovered = image.OpenStore();
                // Recovery keeps both records, since the tombstone alone did not remove a.
                Assert.Equal(new[] { @"E:\a", @"E:\b" }, Stored(image));
                var result = recovered.Delete(new AuditDateRange(Day1.Date, Day1.Date.AddDays(1)), "PC\\admin");
                Assert.True(result.Succeeded);
                Assert.Equal(1, result.DeletedRecordCount);
                Assert.Equal(new[] { @"E:\b" }, Stored(image));
                // The repeated deletion is logged as manual, and a further store opened on the
                // image can still commit.
                Assert.Equal(AuditStoreMaintenanceKind.ManualDeletion, image.Maintenance.Last().Kind);
                Assert.True(image.OpenStore().Commit(One("c", Day1.AddDays(2))).IsCommitted);
            }
        }

        [Fact]
        public void CommittedBatchWithoutDataOrTombstoneIsRefusedAtStartup()
        {
            using (var root = new AuditStoreTestRoot())
            {
                using (var store = root.OpenStore()) store.Commit(One("a", Day1));
                // Removes every data segment but leaves the batch ledger, which then names a
                // committed batch with neither data nor tombstone.
                foreach (var path in Directory.GetFiles(root.Root, "audit-*.jsonl").Where(path => !path.EndsWith("audit-batches.jsonl")))
                    File.Delete(path);
                Assert.Throws<InvalidDataException>(() => root.OpenStore());
            }
        }
    }
}
