/*
 * Collects audit-gap counters from many producer threads and hands them out as periodic,
 * non-cumulative AuditGapRecord deltas without making producers wait on a lock. Record converts
 * both times to UTC ticks and tries up to eight of 64 lock-guarded stripes, starting at one picked
 * from the thread id, using a zero-timeout lock attempt on each. If every probed stripe is busy,
 * it falls back to a two-bank accumulator built on Interlocked operations. Take is serialized by
 * its own lock and drains every stripe and the fallback into one GapSnapshot. It then lowers the
 * pending-call counter by the number of calls drained and returns a numbered record, or null when
 * nothing was recorded. The file also declares the plain data types that carry audit batches,
 * commit results, maintenance records, notifications, health and stop results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace UsbReadOnlyGuard
{
    // ===== AuditGapAccumulator =====

    internal sealed class AuditGapAccumulator
    {
        /// <summary>
        /// Must stay a power of two, because stripe indexes are masked with StripeCount - 1; 64
        /// gives the mask 63.
        /// </summary>
        internal const int StripeCount = 64;
        /// <summary>
        /// How many consecutive stripes one Record call tries before it takes the fallback path.
        /// </summary>
        internal const int MaximumProducerProbes = 8;
        private readonly GapStripe[] stripes;
        private readonly FallbackGapAccumulator fallback;
        /// <summary>
        /// Incremented only when Take actually builds a record, so the first record emitted gets
        /// sequence 1 and empty drains use no number.
        /// </summary>
        private long sequence;
        /// <summary>
        /// Number of Record calls whose values Take has not yet drained. It rises by one per call
        /// and falls by the summed RecordCalls of each drain.
        /// </summary>
        private long pendingRecordCalls;
        /// <summary>
        /// Serializes Take callers. The fallback's bank switching has no lock of its own and relies
        /// on running on one thread at a time.
        /// </summary>
        private readonly object takeGate = new object();

        internal AuditGapAccumulator()
        {
            // Every stripe exists from construction, so producers can index the array directly
            // without checks or lazy creation.
            this.stripes = Enumerable.Range(0, StripeCount).Select(index => new GapStripe()).ToArray();
            this.fallback = new FallbackGapAccumulator();
        }

        internal int AllocatedStripeCount
        {
            get { return this.stripes.Length; }
        }

        /// <summary>
        /// Reads true from the moment a Record call begins until Take drains that call's values, so
        /// a caller can tell whether a flush would find data.
        /// </summary>
        internal bool HasPending
        {
            get { return Interlocked.Read(ref this.pendingRecordCalls) > 0; }
        }

        /// <summary>
        /// Shorter overload for callers without oversized, memory-budget or byte counts; it passes
        /// zeros for those three.
        /// </summary>
        internal void Record(
            long merged,
            long droppedRead,
            long droppedPriorityEvent,
            long contention,
            long countOverflow,
            DateTime firstUtc,
            DateTime lastUtc,
            int peakBuffered,
            bool hardLimitReached)
        {
            this.Record(
                merged,
                droppedRead,
                droppedPriorityEvent,
                contention,
                countOverflow,
                0,
                0,
                0,
                firstUtc,
                lastUtc,
                peakBuffered,
                hardLimitReached);
        }

        internal void Record(
            long merged,
            long droppedRead,
            long droppedPriorityEvent,
            long contention,
            long countOverflow,
            long droppedOversized,
            long droppedMemoryBudget,
            long droppedBytes,
            DateTime firstUtc,
            DateTime lastUtc,
            int peakBuffered,
            bool hardLimitReached)
        {
            // Counted before the values land in any stripe or bank, so HasPending cannot read
            // false while this call's data is still being written.
            Interlocked.Increment(ref this.pendingRecordCalls);
            try {
                this.RecordBounded(
                    merged,
                    droppedRead,
                    droppedPriorityEvent,
                    contention,
                    countOverflow,
                    droppedOversized,
                    droppedMemoryBudget,
                    droppedBytes,
                    EnsureUtc(firstUtc).Ticks,
                    EnsureUtc(lastUtc).Ticks,
                    peakBuffered,
                    hardLimitReached);
            } catch {
                // The call left nothing to drain when it throws, so its count is taken back here;
                // otherwise Take could never subtract it and HasPending would stay true.
                Interlocked.Decrement(ref this.pendingRecordCalls);
                throw;
            }
        }

        private void RecordBounded(
            long merged,
            long droppedRead,
            long droppedPriorityEvent,
            long contention,
            long countOverflow,
            long droppedOversized,
            long droppedMemoryBudget,
            long droppedBytes,
            long firstTicks,
            long lastTicks,
            int peakBuffered,
            bool hardLimitReached)
        {
            // Example: thread id 70 masked with 63 gives 6, so the probes visit stripes 6 through
            // 13. Thread id 60 visits 60 to 63 and then wraps to 0 through 3. Spreading threads
            // across stripes lowers lock collisions.
            int start = Thread.CurrentThread.ManagedThreadId & (StripeCount - 1);
            // Each probe is a zero-timeout lock attempt, so a busy stripe is skipped rather than
            // waited on.
            for (int probe = 0; probe < MaximumProducerProbes; probe++)
                if (this.stripes[(start + probe) & (StripeCount - 1)].TryRecord(
                    merged,
                    droppedRead,
                    droppedPriorityEvent,
                    contention,
                    countOverflow,
                    droppedOversized,
                    droppedMemoryBudget,
                    droppedBytes,
                    firstTicks,
                    lastTicks,
                    peakBuffered,
                    hardLimitReached))
                    return;

            // Reached only when all eight probed stripes were locked at that moment, either by
            // other producers or by Take draining them.
            this.fallback.Record(
                merged,
                droppedRead,
                droppedPriorityEvent,
                contention,
                countOverflow,
                droppedOversized,
                droppedMemoryBudget,
                droppedBytes,
                firstTicks,
                lastTicks,
                peakBuffered,
                hardLimitReached);
        }

        internal AuditGapRecord Take()
        {
            // Holding takeGate for the whole drain keeps two Take calls from interleaving stripe
            // reads and fallback bank switches.
            lock (this.takeGate)
                return this.TakeStableSnapshot();
        }

        /// <summary>
        /// Stripes are drained one after another, so a producer may add to a stripe that was
        /// already drained in this pass. Those values wait for the next Take and stay counted in
        /// pendingRecordCalls until then.
        /// </summary>
        private AuditGapRecord TakeStableSnapshot()
        {
            GapSnapshot total = new GapSnapshot();
            foreach (GapStripe stripe in this.stripes)
                total.Add(stripe.Take());
            // The fallback returns null while a closed bank still has a producer inside. Its
            // values are then picked up by a later Take.
            total.Add(this.fallback.TakeDelta());
            // When nothing was drained, Take returns null and leaves the sequence and the pending
            // counter unchanged.
            if (!total.HasRecords)
                return null;
            // Example: three calls drained from stripes and one from the fallback give RecordCalls
            // 4, so the pending count drops by 4 even if more calls started meanwhile.
            Interlocked.Add(ref this.pendingRecordCalls, -total.RecordCalls);
            var now = DateTime.UtcNow;
            // A FirstTicks still at long.MaxValue or a LastTicks still at long.MinValue means no
            // drained source narrowed the range, and the current UTC time is reported instead.
            // HardLimitReached is true if any drained call flagged it.
            return new AuditGapRecord
            {
                MergedSuccessfulReads = total.Merged,
                DroppedSuccessfulReads = total.Reads,
                DroppedPriorityEvents = total.Priority,
                ContentionRejectedEvents = total.Contention,
                CountOverflowEvents = total.Overflow,
                DroppedOversizedEvents = total.Oversized,
                DroppedMemoryBudgetEvents = total.Memory,
                DroppedBytes = total.Bytes,
                Sequence = Interlocked.Increment(ref this.sequence),
                IsCumulative = false,
                TimeRangeComplete = total.TimeRangeComplete,
                PeakComplete = total.PeakComplete,
                FirstAffectedUtc = total.FirstTicks == long.MaxValue ? now : new DateTime(total.FirstTicks, DateTimeKind.Utc),
                LastAffectedUtc = total.LastTicks == long.MinValue ? now : new DateTime(total.LastTicks, DateTimeKind.Utc),
                PeakBufferedCount = total.Peak,
                HardLimitReached = total.HardLimits != 0
            };
        }

        /// <summary>
        /// Unspecified values are relabeled as UTC without shifting, and Local values are
        /// converted. Example: an Unspecified 10:00 is kept as 10:00 UTC, while a Local 10:00 at
        /// UTC+2 becomes 08:00 UTC. default(DateTime) becomes tick 0, marked UTC.
        /// </summary>
        private static DateTime EnsureUtc(DateTime value)
        {
            if (value == default(DateTime)) return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            if (value.Kind == DateTimeKind.Utc) return value;
            return (value.Kind == DateTimeKind.Unspecified)
                ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
                : value.ToUniversalTime();
        }

        /// <summary>
        /// Holds plain, non-atomic fields that producers and Take read or write only while holding
        /// gate.
        /// </summary>
        private sealed class GapStripe
        {
            private readonly object gate = new object();
            private long merged;
            private long reads;
            private long priority;
            private long contention;
            private long overflow;
            private long oversized;
            private long memory;
            private long bytes;
            private long hardLimits;
            /// <summary>
            /// The tick fields start at opposite extremes, so the first Math.Min and Math.Max calls
            /// simply adopt the recorded values.
            /// </summary>
            private long firstTicks = long.MaxValue;
            private long lastTicks = long.MinValue;
            private int peak;
            private long recordCalls;

            internal bool TryRecord(
                long mergedValue,
                long readValue,
                long priorityValue,
                long contentionValue,
                long overflowValue,
                long oversizedValue,
                long memoryValue,
                long byteValue,
                long first,
                long last,
                int peakValue,
                bool hardLimit)
            {
                // A zero timeout makes this return false at once if another producer or Take holds
                // the lock, so the caller can move on to the next stripe.
                if (!Monitor.TryEnter(this.gate, 0))
                    return false;
                try {
                    this.merged += mergedValue;
                    this.reads += readValue;
                    this.priority += priorityValue;
                    this.contention += contentionValue;
                    this.overflow += overflowValue;
                    this.oversized += oversizedValue;
                    this.memory += memoryValue;
                    this.bytes += byteValue;
                    // Hard limits are counted per call rather than kept as a flag, so sums across
                    // stripes and banks still show whether any call hit one.
                    if (hardLimit) this.hardLimits++;
                    this.firstTicks = Math.Min(this.firstTicks, first);
                    this.lastTicks = Math.Max(this.lastTicks, last);
                    this.peak = Math.Max(this.peak, peakValue);
                    this.recordCalls++;
                    return true;
                } finally {
                    Monitor.Exit(this.gate);
                }
            }

            /// <summary>
            /// Take uses a blocking enter because it must drain this stripe even while a producer
            /// holds it. Copying and resetting under the same lock means no value is counted twice
            /// or lost.
            /// </summary>
            internal GapSnapshot Take()
            {
                Monitor.Enter(this.gate);
                try {
                    GapSnapshot snapshot = new GapSnapshot();
                    snapshot.Merged = this.merged;
                    snapshot.Reads = this.reads;
                    snapshot.Priority = this.priority;
                    snapshot.Contention = this.contention;
                    snapshot.Overflow = this.overflow;
                    snapshot.Oversized = this.oversized;
                    snapshot.Memory = this.memory;
                    snapshot.Bytes = this.bytes;
                    snapshot.HardLimits = this.hardLimits;
                    snapshot.FirstTicks = this.firstTicks;
                    snapshot.LastTicks = this.lastTicks;
                    snapshot.Peak = this.peak;
                    snapshot.RecordCalls = this.recordCalls;
                    // Updates made under the lock are exact, so a stripe always reports its range
                    // and peak as complete.
                    snapshot.TimeRangeComplete = true;
                    snapshot.PeakComplete = true;
                    this.merged = 0;
                    this.reads = 0;
                    this.priority = 0;
                    this.contention = 0;
                    this.overflow = 0;
                    this.oversized = 0;
                    this.memory = 0;
                    this.bytes = 0;
                    this.hardLimits = 0;
                    // Resets to the same sentinels used at construction, so the next TryRecord
                    // adopts fresh bounds.
                    this.firstTicks = long.MaxValue;
                    this.lastTicks = long.MinValue;
                    this.peak = 0;
                    this.recordCalls = 0;
                    return snapshot;
                } finally {
                    Monitor.Exit(this.gate);
                }
            }
        }

        /// <summary>
        /// Two banks swap roles on each switch. Producers write to the bank that currentBank names.
        /// A switch opens the other bank, points producers at it, closes the old bank and drains it
        /// once no producer is left inside.
        /// </summary>
        private sealed class FallbackGapAccumulator
        {
            private readonly FallbackGapBank[] banks;
            /// <summary>
            /// For each bank index, the number of Record calls that read that index as currentBank
            /// on entry and have not yet finished; TakeDelta checks it before reopening that bank.
            /// </summary>
            private readonly long[] activeSelectors;
            private int currentBank;
            /// <summary>
            /// Index of a closed bank that still has to be drained, or -1 when there is none.
            /// </summary>
            private int pendingClosedBank;
            /// <summary>
            /// Index of the bank closed by the last switch, while producers that entered under it
            /// may still be running; -1 once they have been seen to finish.
            /// </summary>
            private int retiredSelectorBank;

            internal FallbackGapAccumulator()
            {
                this.banks = new[]
                {
                    new FallbackGapBank(open: true),
                    new FallbackGapBank(open: false)
                };
                this.activeSelectors = new long[2];
                this.currentBank = 0;
                this.pendingClosedBank = -1;
                this.retiredSelectorBank = -1;
            }

            /// <summary>
            /// beforeBankTry, when given, runs before each attempt with the attempt number; the
            /// accumulator's own call passes none.
            /// </summary>
            internal void Record(
                long mergedValue,
                long readValue,
                long priorityValue,
                long contentionValue,
                long overflowValue,
                long oversizedValue,
                long memoryValue,
                long byteValue,
                long firstTicks,
                long lastTicks,
                int peakValue,
                bool hardLimit,
                Action<int> beforeBankTry = null)
            {
                int selected = Volatile.Read(ref this.currentBank);
                // Registered under the index read on entry. finally decrements that same slot even
                // if currentBank changes during the loop.
                Interlocked.Increment(ref this.activeSelectors[selected]);
                try {
                    // Each attempt rereads currentBank, so a producer that met a bank being closed
                    // retries on the newly opened one. Four attempts bound the retries.
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        int bank = Volatile.Read(ref this.currentBank);
                        if (beforeBankTry != null)
                            beforeBankTry(attempt);
                        if (this.banks[bank].TryRecord(
                            mergedValue,
                            readValue,
                            priorityValue,
                            contentionValue,
                            overflowValue,
                            oversizedValue,
                            memoryValue,
                            byteValue,
                            firstTicks,
                            lastTicks,
                            peakValue,
                            hardLimit))
                            return;
                    }
                    // Thrown only when all four attempts found a closed bank. The outer Record
                    // then takes back its pending count and rethrows.
                    throw new InvalidOperationException("The USB audit fallback generation changed more than its bounded selector protocol permits.");
                } finally {
                    Interlocked.Decrement(ref this.activeSelectors[selected]);
                }
            }

            /// <summary>
            /// Returns the drained values of one bank, or null when nothing can be drained yet. It
            /// writes currentBank and pendingClosedBank without a lock, so calls must not overlap.
            /// </summary>
            internal GapSnapshot TakeDelta()
            {
                // A bank closed by an earlier call is drained before any new switch. A call that
                // succeeds here returns only that bank and does not switch.
                if (this.pendingClosedBank >= 0) {
                    GapSnapshot pending = this.banks[this.pendingClosedBank].TryTakeClosed();
                    if (pending != null)
                        this.pendingClosedBank = -1;
                    return pending;
                }

                // The switch below reopens the bank that was closed last time, because next is 1 -
                // current, which is that retired index. The switch therefore waits until every
                // producer that entered under that index has left.
                int retired = Volatile.Read(ref this.retiredSelectorBank);
                if (retired >= 0 &&
                    Interlocked.Read(ref this.activeSelectors[retired]) != 0)
                    return null;
                if (retired >= 0)
                    Volatile.Write(ref this.retiredSelectorBank, -1);

                int active = Volatile.Read(ref this.currentBank);
                int next = 1 - active;
                // The order matters: the new bank opens before producers are pointed at it, and
                // they are pointed there before the old bank closes, so a producer rereading
                // currentBank finds an open bank.
                this.banks[next].Open();
                Volatile.Write(ref this.currentBank, next);
                this.banks[active].Close();
                // Example: with bank 0 current, a switch opens bank 1, sets currentBank to 1,
                // closes bank 0, and marks 0 as both retired and pending.
                Volatile.Write(ref this.retiredSelectorBank, active);
                this.pendingClosedBank = active;
                // Drains at once if no producer is still inside the old bank; otherwise
                // pendingClosedBank keeps the bank for the next call.
                GapSnapshot closed = this.banks[active].TryTakeClosed();
                if (closed != null)
                    this.pendingClosedBank = -1;
                return closed;
            }
        }

        /// <summary>
        /// Lock-free counters: sums use Interlocked.Add, while the minimum, maximum and peak use
        /// compare-and-swap loops that stop after a fixed number of tries.
        /// </summary>
        private sealed class FallbackGapBank
        {
            /// <summary>
            /// 1 while producers may add to this bank, 0 once it is closed.
            /// </summary>
            private int accepting;
            /// <summary>
            /// Producers between their increment and decrement in TryRecord; TryTakeClosed drains
            /// the bank only when this is zero.
            /// </summary>
            private long activeProducers;
            private long merged;
            private long reads;
            private long priority;
            private long contention;
            private long overflow;
            private long oversized;
            private long memory;
            private long bytes;
            private long hardLimits;
            private long firstTicks = long.MaxValue;
            private long lastTicks = long.MinValue;
            private int peak;
            private long recordCalls;
            /// <summary>
            /// Both completeness flags stay 1 while their values are exact and are cleared when a
            /// bounded update gives up.
            /// </summary>
            private int timeRangeComplete;
            private int peakComplete;

            internal FallbackGapBank(bool open)
            {
                this.firstTicks = long.MaxValue;
                this.lastTicks = long.MinValue;
                this.timeRangeComplete = 1;
                this.peakComplete = 1;
                this.accepting = open ? 1 : 0;
            }

            internal bool TryRecord(
                long mergedValue,
                long readValue,
                long priorityValue,
                long contentionValue,
                long overflowValue,
                long oversizedValue,
                long memoryValue,
                long byteValue,
                long first,
                long last,
                int peakValue,
                bool hardLimit)
            {
                // The producer registers before it checks accepting. A drainer that then sees
                // accepting 0 and activeProducers 0 knows that no producer which passed the check
                // is still writing.
                Interlocked.Increment(ref this.activeProducers);
                if (Volatile.Read(ref this.accepting) == 0)
                {
                    Interlocked.Decrement(ref this.activeProducers);
                    // For a closed bank, the registration is undone and false sends the caller
                    // back to reread currentBank.
                    return false;
                }
                try {
                    Interlocked.Add(ref this.merged, mergedValue);
                    Interlocked.Add(ref this.reads, readValue);
                    Interlocked.Add(ref this.priority, priorityValue);
                    Interlocked.Add(ref this.contention, contentionValue);
                    Interlocked.Add(ref this.overflow, overflowValue);
                    Interlocked.Add(ref this.oversized, oversizedValue);
                    Interlocked.Add(ref this.memory, memoryValue);
                    Interlocked.Add(ref this.bytes, byteValue);
                    if (hardLimit) Interlocked.Increment(ref this.hardLimits);
                    // The bounds and peak use bounded retries, so heavy contention widens them and
                    // marks them incomplete instead of spinning.
                    this.UpdateMinimumBounded(first);
                    this.UpdateMaximumBounded(last);
                    this.UpdatePeakBounded(peakValue);
                    Interlocked.Increment(ref this.recordCalls);
                    return true;
                } finally {
                    Interlocked.Decrement(ref this.activeProducers);
                }
            }

            internal void Open()
            {
                Volatile.Write(ref this.accepting, 1);
            }

            internal void Close()
            {
                Volatile.Write(ref this.accepting, 0);
            }

            /// <summary>
            /// Returns null while the bank is open or a producer is inside. Otherwise each field is
            /// exchanged with its reset value, and the completeness flags report their previous
            /// state before going back to 1.
            /// </summary>
            internal GapSnapshot TryTakeClosed()
            {
                if (Volatile.Read(ref this.accepting) != 0 ||
                    Interlocked.Read(ref this.activeProducers) != 0)
                    return null;
                return new GapSnapshot
                {
                    Merged = Interlocked.Exchange(ref this.merged, 0),
                    Reads = Interlocked.Exchange(ref this.reads, 0),
                    Priority = Interlocked.Exchange(ref this.priority, 0),
                    Contention = Interlocked.Exchange(ref this.contention, 0),
                    Overflow = Interlocked.Exchange(ref this.overflow, 0),
                    Oversized = Interlocked.Exchange(ref this.oversized, 0),
                    Memory = Interlocked.Exchange(ref this.memory, 0),
                    Bytes = Interlocked.Exchange(ref this.bytes, 0),
                    HardLimits = Interlocked.Exchange(ref this.hardLimits, 0),
                    FirstTicks = Interlocked.Exchange(ref this.firstTicks, long.MaxValue),
                    LastTicks = Interlocked.Exchange(ref this.lastTicks, long.MinValue),
                    Peak = Interlocked.Exchange(ref this.peak, 0),
                    RecordCalls = Interlocked.Exchange(ref this.recordCalls, 0),
                    TimeRangeComplete = Interlocked.Exchange(ref this.timeRangeComplete, 1) != 0,
                    PeakComplete = Interlocked.Exchange(ref this.peakComplete, 1) != 0
                };
            }

            /// <summary>
            /// Each failed compare-and-swap yields the newer value, and the loop ends once the
            /// value no longer exceeds it. Example: peak 5 and value 9 store 9 on the first try.
            /// After eight lost races, the peak becomes int.MaxValue and peakComplete is cleared.
            /// </summary>
            private void UpdatePeakBounded(int value)
            {
                int current = Volatile.Read(ref this.peak);
                for (int observation = 0; observation < 8; observation++)
                {
                    if (value <= current)
                        return;
                    int previous = Interlocked.CompareExchange(ref this.peak, value, current);
                    if (previous == current)
                        return;
                    current = previous;
                }
                Interlocked.Exchange(ref this.peak, int.MaxValue);
                Volatile.Write(ref this.peakComplete, 0);
            }

            /// <summary>
            /// Same pattern as the peak. On giving up, it widens the first tick to
            /// DateTime.MinValue ticks and marks the time range incomplete.
            /// </summary>
            private void UpdateMinimumBounded(long value)
            {
                long current = Interlocked.Read(ref this.firstTicks);
                for (int observation = 0; observation < 8; observation++)
                {
                    if (value >= current)
                        return;
                    long previous = Interlocked.CompareExchange(ref this.firstTicks, value, current);
                    if (previous == current)
                        return;
                    current = previous;
                }
                Interlocked.Exchange(ref this.firstTicks, DateTime.MinValue.Ticks);
                Volatile.Write(ref this.timeRangeComplete, 0);
            }

            /// <summary>
            /// Mirror of the minimum. On giving up, it widens the last tick to DateTime.MaxValue
            /// ticks and marks the time range incomplete.
            /// </summary>
            private void UpdateMaximumBounded(long value)
            {
                long current = Interlocked.Read(ref this.lastTicks);
                for (int observation = 0; observation < 8; observation++)
                {
                    if (value <= current)
                        return;
                    long previous = Interlocked.CompareExchange(ref this.lastTicks, value, current);
                    if (previous == current)
                        return;
                    current = previous;
                }
                Interlocked.Exchange(ref this.lastTicks, DateTime.MaxValue.Ticks);
                Volatile.Write(ref this.timeRangeComplete, 0);
            }
        }

        /// <summary>
        /// A mutable sum whose defaults are neutral for Add: zero counters, extreme tick sentinels
        /// and completeness flags set to true.
        /// </summary>
        private sealed class GapSnapshot
        {
            internal long Merged;
            internal long Reads;
            internal long Priority;
            internal long Contention;
            internal long Overflow;
            internal long Oversized;
            internal long Memory;
            internal long Bytes;
            internal long HardLimits;
            internal long FirstTicks = long.MaxValue;
            internal long LastTicks = long.MinValue;
            internal int Peak;
            internal long RecordCalls;
            internal bool TimeRangeComplete = true;
            internal bool PeakComplete = true;

            /// <summary>
            /// The tick range, peak and flags are not consulted; any nonzero call count or counter
            /// makes the snapshot non-empty.
            /// </summary>
            internal bool HasRecords
            {
                get
                {
                    return this.RecordCalls != 0 || this.Merged != 0 || this.Reads != 0 ||
                        this.Priority != 0 || this.Contention != 0 || this.Overflow != 0 ||
                        this.Oversized != 0 || this.Memory != 0 || this.Bytes != 0 ||
                        this.HardLimits != 0;
                }
            }

            /// <summary>
            /// Null and empty snapshots are skipped, so their sentinel ticks and flags never mix
            /// in. Others add their counters, widen the range and keep the higher peak. The flags
            /// are combined with AND, so one incomplete source makes the total incomplete.
            /// </summary>
            internal void Add(GapSnapshot other)
            {
                if (other == null || !other.HasRecords)
                    return;
                this.Merged += other.Merged;
                this.Reads += other.Reads;
                this.Priority += other.Priority;
                this.Contention += other.Contention;
                this.Overflow += other.Overflow;
                this.Oversized += other.Oversized;
                this.Memory += other.Memory;
                this.Bytes += other.Bytes;
                this.HardLimits += other.HardLimits;
                this.FirstTicks = Math.Min(this.FirstTicks, other.FirstTicks);
                this.LastTicks = Math.Max(this.LastTicks, other.LastTicks);
                this.Peak = Math.Max(this.Peak, other.Peak);
                this.RecordCalls += other.RecordCalls;
                this.TimeRangeComplete = this.TimeRangeComplete && other.TimeRangeComplete;
                this.PeakComplete = this.PeakComplete && other.PeakComplete;
            }

            /// <summary>
            /// Copies only the counters and the call count; ticks, peak and completeness flags keep
            /// their current values.
            /// </summary>
            internal void CopyCountersFrom(GapSnapshot other)
            {
                this.Merged = other.Merged;
                this.Reads = other.Reads;
                this.Priority = other.Priority;
                this.Contention = other.Contention;
                this.Overflow = other.Overflow;
                this.Oversized = other.Oversized;
                this.Memory = other.Memory;
                this.Bytes = other.Bytes;
                this.HardLimits = other.HardLimits;
                this.RecordCalls = other.RecordCalls;
            }
        }
    }

    // ===== IUsbAuditSink =====

    internal sealed class UsbAuditBatch
    {
        /// <summary>
        /// Gets a new batch id and zero reserved bytes.
        /// </summary>
        internal UsbAuditBatch(IList<UsbAuditEvent> events, IList<AuditGapRecord> gaps, int estimatedBytes)
            : this(Guid.NewGuid(), events, gaps, estimatedBytes, 0)
        {
        }

        internal UsbAuditBatch(
            Guid batchId,
            IList<UsbAuditEvent> events,
            IList<AuditGapRecord> gaps,
            int estimatedBytes,
            int reservedBytes)
        {
            // An empty Guid is replaced with a fresh one, so a batch never carries Guid.Empty.
            this.BatchId = batchId == Guid.Empty ? Guid.NewGuid() : batchId;
            // Both lists are copied to arrays, so later changes to the caller's lists do not reach
            // the batch; null becomes an empty array.
            this.Events = events == null ? new UsbAuditEvent[0] : events.ToArray();
            this.Gaps = gaps == null ? new AuditGapRecord[0] : gaps.ToArray();
            this.EstimatedBytes = estimatedBytes;
            this.ReservedBytes = reservedBytes;
        }

        internal Guid BatchId { get; private set; }
        internal IList<UsbAuditEvent> Events { get; private set; }
        internal IList<AuditGapRecord> Gaps { get; private set; }
        internal int EstimatedBytes { get; private set; }
        internal int ReservedBytes { get; private set; }
        /// <summary>
        /// Counts events and gaps together; for example, 3 events and 1 gap give 4.
        /// </summary>
        internal int RecordCount { get { return Events.Count + Gaps.Count; } }
    }

    /// <summary>
    /// Caller-owned transaction marker written after a sink has made a batch durable.
    /// It lets a recovering synchronous producer distinguish &quot;not committed, retry&quot;
    /// from &quot;already committed, do not timestamp or retry again&quot; without adding a
    /// signature requirement to the audit JSON schema.
    /// </summary>
    internal sealed class UsbAuditBatchCommitResult
    {
        /// <summary>
        /// Only the two factories create instances, so exactly one of the two flags is true.
        /// </summary>
        private UsbAuditBatchCommitResult(bool committed, bool alreadyCommitted)
        {
            this.IsCommitted = committed;
            this.IsAlreadyCommitted = alreadyCommitted;
        }

        internal bool IsCommitted { get; private set; }
        internal bool IsAlreadyCommitted { get; private set; }

        internal static UsbAuditBatchCommitResult Committed()
        {
            return new UsbAuditBatchCommitResult(true, false);
        }

        internal static UsbAuditBatchCommitResult AlreadyCommitted()
        {
            return new UsbAuditBatchCommitResult(false, true);
        }
    }

    // ===== IUsbAuditMaintenanceLog =====

    /// <summary>
    /// Secondary redundant evidence written by the same service after the primary sink
    /// has succeeded.  It never turns a primary-sink failure into a false sink success.
    /// </summary>
    internal sealed class UsbAuditMaintenanceRecord
    {
        internal long GapSequence { get; set; }
        internal DateTime RecordedUtc { get; set; }
        internal long DroppedSuccessfulReads { get; set; }
        internal long DroppedPriorityEvents { get; set; }
        internal long DroppedOversizedEvents { get; set; }
        internal long DroppedMemoryBudgetEvents { get; set; }
        internal long DroppedBytes { get; set; }
        internal int PeakBufferedCount { get; set; }
        internal bool TimeRangeComplete { get; set; }
        internal bool PeakComplete { get; set; }
        internal string Diagnostic { get; set; }
    }

    /// <summary>
    /// No-op duplicate sink.  The primary synchronous audit writer remains the single
    /// chain producer; this type is used by headless directory-redundancy mode.
    /// </summary>
    internal sealed class NullUsbAuditMaintenanceLog : IUsbAuditMaintenanceLog
    {
        /// <summary>
        /// A single shared instance; the private constructor keeps others from being created, and
        /// Append discards the record.
        /// </summary>
        internal static readonly NullUsbAuditMaintenanceLog Instance = new NullUsbAuditMaintenanceLog();
        private NullUsbAuditMaintenanceLog() { }
        public void Append(UsbAuditMaintenanceRecord record) { }
    }

    /// <summary>Notification emitted only after the sink has committed the batch.</summary>
    internal sealed class UsbAuditBatchNotification
    {
        /// <summary>
        /// Plain values set by whoever builds the notification: the batch's event and gap counts
        /// and the write time.
        /// </summary>
        internal int EventCount { get; set; }
        internal int GapCount { get; set; }
        internal DateTime WrittenUtc { get; set; }
    }

    // ===== UsbReadOnlyAuditService.Health =====

    /// <summary>Best-effort diagnostic snapshot of the independent audit worker.</summary>
    internal sealed class UsbAuditServiceHealth
    {
        /// <summary>
        /// Settable counters and the last error message; they hold only what the service assigns.
        /// </summary>
        internal long SinkFailureCount { get; set; }
        internal long ObserverFailureCount { get; set; }
        internal long GapRecordCount { get; set; }
        internal long HardLimitWarningCount { get; set; }
        internal long DroppedPriorityEvents { get; set; }
        internal long AbandonedObserverNotifications { get; set; }
        internal long MaintenanceLogFailureCount { get; set; }
        internal string LastError { get; set; }
    }

    // ===== UsbReadOnlyAuditService.Stop =====

    /// <summary>Best-effort shutdown result; records may still be in the OS I/O stack.</summary>
    internal sealed class UsbAuditStopResult
    {
        internal bool Drained { get; set; }
        internal bool TimedOut { get; set; }
        /// <summary>
        /// Describe work left when stopping ended: a count of priority records, and flags for an
        /// undelivered observer notification and an unwritten gap record.
        /// </summary>
        internal int PendingPriorityRecords { get; set; }
        internal bool PendingObserverNotification { get; set; }
        internal bool PendingGapRecord { get; set; }
        internal string Diagnostic { get; set; }
    }
}
