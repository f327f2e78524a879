/*
 * Each test builds a BoundedAuditQueue with small bounds, adds events through TryAdd, and then
 * reads back counts, TryTakeReady results and the gap record that TakeGapRecord hands over.
 */
using System;
using System.Linq;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    // The bounded queue in front of the audit store: its lanes' bounds and the gap records that account for what it drops.
    public sealed class AuditStoreQueueTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 5, 18, 8, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Events at T0 plus the given seconds, named E:\ plus the name; Write uses the default
        /// operation.
        /// </summary>
        private static UsbAuditEvent Read(int second, string name) { return AuditStoreTestRoot.Event(T0.AddSeconds(second), name, UsbAuditOperation.Read); }
        private static UsbAuditEvent Write(int second, string name) { return AuditStoreTestRoot.Event(T0.AddSeconds(second), name); }

        [Fact]
        public void FullLaneEvictsTheOldestReadAndAccountsForItInAGapRecord()
        {
            var queue = new BoundedAuditQueue(2, 1, TimeSpan.Zero);
            Assert.True(queue.TryAdd(Read(2, "r2")));
            Assert.True(queue.TryAdd(Read(1, "r1")));
            // The third read overflows the two primary slots. The read with the earliest
            // timestamp, r1, is evicted even though r2 was added first.
            Assert.True(queue.TryAdd(Read(3, "r3")));

            Assert.Equal(2, queue.BufferedCount);
            Assert.Equal(new[] { @"E:\r2", @"E:\r3" }, queue.Snapshot().Select(item => item.ObjectPath).ToArray());
            var gap = queue.TakeGapRecord();
            Assert.Equal(1, gap.DroppedSuccessfulReads);
            Assert.Equal(T0.AddSeconds(1), gap.FirstAffectedUtc);
            Assert.Equal(1, gap.Sequence);
            // Taking the gap record clears it, so nothing is pending until the next drop.
            Assert.Null(queue.TakeGapRecord());
        }

        [Fact]
        public void PriorityEventsDisplaceReadsThenUseTheEmergencyLaneThenHitTheHardLimit()
        {
            var queue = new BoundedAuditQueue(1, 1, TimeSpan.Zero);
            Assert.True(queue.TryAdd(Read(0, "r")));
            Assert.True(queue.TryAdd(Write(1, "w1")));
            // w1 displaced the read from the only primary slot and w2 took the single emergency
            // slot. With both lanes full, w3 is refused.
            Assert.True(queue.TryAdd(Write(2, "w2")));
            Assert.False(queue.TryAdd(Write(3, "w3")));

            Assert.Equal(1, queue.PrimaryCount);
            Assert.Equal(1, queue.EmergencyCount);
            Assert.Equal(2, queue.PriorityRecordCount);
            var gap = queue.TakeGapRecord();
            Assert.Equal(1, gap.DroppedSuccessfulReads);
            Assert.Equal(1, gap.DroppedPriorityEvents);
            Assert.True(gap.HardLimitReached);
            Assert.Equal(1, queue.Statistics.HardLimitWarningCount);

            UsbAuditEvent taken;
            // Primary before emergency, so w1 comes out before w2; both are available at T0 under
            // a zero merge window, and once they are taken no bytes remain reserved.
            Assert.True(queue.TryTakeReady(T0, false, out taken));
            Assert.Equal(@"E:\w1", taken.ObjectPath);
            Assert.True(queue.TryTakeReady(T0, false, out taken));
            Assert.Equal(@"E:\w2", taken.ObjectPath);
            Assert.Equal(0, queue.ReservedBytes);
        }

        [Fact]
        public void RepeatedReadsMergeWithinTheWindowAndWaitForItToPass()
        {
            var queue = new BoundedAuditQueue(4, 1, TimeSpan.FromSeconds(5));
            Assert.True(queue.TryAdd(Read(0, "same")));
            Assert.True(queue.TryAdd(Read(2, "same")));
            Assert.Equal(1, queue.BufferedCount);

            UsbAuditEvent taken;
            // At 4 s the merged read is still inside the 5 s window counted from either
            // occurrence; at 8 s it is past both.
            Assert.False(queue.TryTakeReady(T0.AddSeconds(4), false, out taken));
            Assert.True(queue.TryTakeReady(T0.AddSeconds(8), false, out taken));
            Assert.Equal(2, taken.RepeatCount);
            Assert.Equal(T0, taken.FirstOccurrenceUtc);
            Assert.Equal(T0.AddSeconds(2), taken.LastOccurrenceUtc);
            // The second read was absorbed and is counted once as merged.
            Assert.Equal(1, queue.TakeGapRecord().MergedSuccessfulReads);
        }

        [Fact]
        public void OversizedEventsAndAnExhaustedMemoryBudgetAreDroppedWithTheirBytes()
        {
            // The 500-character name puts that event over the 400 argument. The 700 budget then
            // fits only two small writes, even though eight slots are free.
            var queue = new BoundedAuditQueue(8, 2, TimeSpan.Zero, 700, 400);
            var oversized = Write(0, new string('x', 500));
            Assert.False(queue.TryAdd(oversized));
            Assert.True(queue.TryAdd(Write(1, "w1")));
            Assert.True(queue.TryAdd(Write(2, "w2")));
            Assert.False(queue.TryAdd(Write(3, "w3")));

            var gap = queue.TakeGapRecord();
            Assert.Equal(1, gap.DroppedOversizedEvents);
            Assert.Equal(1, gap.DroppedMemoryBudgetEvents);
            // The oversized write and the refused w3 both count as dropped priority events, and
            // their bytes add up to more than 400.
            Assert.Equal(2, gap.DroppedPriorityEvents);
            Assert.True(gap.DroppedBytes > 400);
            Assert.True(queue.ReservedBytes <= 700);
        }
    }
}
