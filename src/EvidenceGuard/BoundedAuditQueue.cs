/*
 * Buffers USB audit events in two bounded in-memory lanes under a shared byte budget and hands
 * them to a consumer in acceptance order. TryAdd reserves each event's estimated bytes and
 * normalizes it. Mergeable reads go to the primary lane, where they coalesce with a nearby bucket
 * of the same aggregation key. Other events go to the primary lane or, when it is contended or
 * full of non-read records, to the emergency lane. One sequence counter orders both lanes, and
 * TryTakeReadyCore returns the lowest-sequence ready record, passing its reservation to the
 * caller. Every drop or merge updates counters and the gap accumulator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UsbReadOnlyGuard {
    /// <summary>
    /// Adds only try-enter the gates, so intake never waits on a consumer. Takes and snapshots
    /// block and always enter the primary gate before the emergency gate.
    /// </summary>
    internal sealed class BoundedAuditQueue {
        /// <summary>
        /// Outcome of an add. Only Stored keeps the byte reservation, because Merged folds the
        /// event into an existing record and Rejected keeps nothing.
        /// </summary>
        private enum QueueAddResult {
            Rejected,
            Stored,
            Merged
        }

        /// <summary>
        /// Upper bound for both lane capacities, checked in the constructor.
        /// </summary>
        internal const int MaximumCapacity = 65536;
        /// <summary>
        /// 64 KiB: the per-event cap passed to the sizer and compared against its estimate.
        /// </summary>
        internal const int DefaultMaximumEventBytes = 64 * 1024;
        /// <summary>
        /// 64 MiB in total across all buffered records in both lanes.
        /// </summary>
        internal const long DefaultMaximumMemoryBytes = 64L * 1024L * 1024L;
        private readonly int primaryCapacity;
        private readonly int emergencyCapacity;
        private readonly TimeSpan aggregationWindow;
        /// <summary>
        /// primaryGate guards the primary lane, readEvictionIndex and activeReads; emergencyGate
        /// guards only the emergency lane.
        /// </summary>
        private readonly IAuditQueueGate primaryGate;
        private readonly IAuditQueueGate emergencyGate;
        /// <summary>
        /// Primary lane in acceptance order; it holds both mergeable reads and priority records.
        /// </summary>
        private readonly LinkedList<QueuedAuditEvent> primary;
        private readonly LinkedList<QueuedAuditEvent> emergency;
        /// <summary>
        /// Every mergeable read in the primary lane across all keys, ordered by FirstOccurrenceUtc
        /// then Sequence, so the eviction victim is its Min.
        /// </summary>
        private readonly SortedSet<ReadEvictionEntry> readEvictionIndex;
        /// <summary>
        /// Per-key sorted buckets of mergeable reads in the primary lane. A key is removed once its
        /// last bucket goes, which is why the merge path writes it back.
        /// </summary>
        private readonly Dictionary<UsbAuditAggregationKey, SortedSet<ReadBucketEntry>> activeReads;
        private readonly AuditGapAccumulator gaps;
        private readonly AuditMemoryBudget memoryBudget;
        private readonly int maximumEventBytes;
        /// <summary>
        /// Shared by both lanes and incremented atomically, so sequence numbers give one total
        /// acceptance order for taking and for snapshots.
        /// </summary>
        private long sequence;
        private long mergedSuccessfulReads;
        private long droppedSuccessfulReads;
        private long droppedPriorityEvents;
        private long contentionRejectedEvents;
        private long countOverflowEvents;
        private long droppedOversizedEvents;
        private long droppedMemoryBudgetEvents;
        private long droppedBytes;
        private long hardLimitWarningCount;
        private int peakBufferedCount;
        /// <summary>
        /// bufferedCount spans both lanes; priorityRecordCount counts non-mergeable records in
        /// either lane.
        /// </summary>
        private int bufferedCount;
        private int priorityRecordCount;
        /// <summary>
        /// Written only while the primary gate is held and read with Volatile.Read.
        /// </summary>
        private int maximumObservedBucketsPerKey;

        /// <summary>
        /// The emergency lane defaults to a quarter of the primary capacity, at least one: capacity
        /// 10 gives 2, and capacity 3 gives 0, which is raised to 1.
        /// </summary>
        internal BoundedAuditQueue(int capacity)
            : this(capacity, Math.Max(1, capacity / 4), UsbAuditAggregator.DefaultWindow) {
        }

        internal BoundedAuditQueue(int capacity, int emergencyCapacity)
            : this(capacity, emergencyCapacity, UsbAuditAggregator.DefaultWindow) {
        }

        internal BoundedAuditQueue(int capacity, int emergencyCapacity, TimeSpan aggregationWindow)
            : this(
                capacity,
                emergencyCapacity,
                aggregationWindow,
                DefaultMaximumMemoryBytes,
                DefaultMaximumEventBytes,
                new MonitorAuditQueueGate(),
                new MonitorAuditQueueGate()) {
        }

        internal BoundedAuditQueue(
            int capacity,
            int emergencyCapacity,
            TimeSpan aggregationWindow,
            long maximumMemoryBytes,
            int maximumEventBytes)
            : this(
                capacity,
                emergencyCapacity,
                aggregationWindow,
                maximumMemoryBytes,
                maximumEventBytes,
                new MonitorAuditQueueGate(),
                new MonitorAuditQueueGate()) {
        }

        internal BoundedAuditQueue(
            int capacity,
            int emergencyCapacity,
            TimeSpan aggregationWindow,
            IAuditQueueGate primaryGate,
            IAuditQueueGate emergencyGate)
            : this(
                capacity,
                emergencyCapacity,
                aggregationWindow,
                DefaultMaximumMemoryBytes,
                DefaultMaximumEventBytes,
                primaryGate,
                emergencyGate) {
        }

        /// <summary>
        /// Every other constructor funnels here. maximumEventBytes must not exceed the total
        /// budget, so a single maximum-size event can still be reserved; a zero window is allowed.
        /// </summary>
        private BoundedAuditQueue(
            int capacity,
            int emergencyCapacity,
            TimeSpan aggregationWindow,
            long maximumMemoryBytes,
            int maximumEventBytes,
            IAuditQueueGate primaryGate,
            IAuditQueueGate emergencyGate) {
            if (capacity <= 0 || capacity > MaximumCapacity) {
                throw new ArgumentOutOfRangeException("capacity");
            }

            if (emergencyCapacity <= 0 || emergencyCapacity > MaximumCapacity) {
                throw new ArgumentOutOfRangeException("emergencyCapacity");
            }

            if (aggregationWindow < TimeSpan.Zero) {
                throw new ArgumentOutOfRangeException("aggregationWindow");
            }

            if (primaryGate == null) {
                throw new ArgumentNullException("primaryGate");
            }

            if (emergencyGate == null) {
                throw new ArgumentNullException("emergencyGate");
            }

            if (maximumEventBytes <= 0 || maximumEventBytes > maximumMemoryBytes) {
                throw new ArgumentOutOfRangeException("maximumEventBytes");
            }

            primaryCapacity = capacity;
            this.emergencyCapacity = emergencyCapacity;
            this.aggregationWindow = aggregationWindow;
            this.primaryGate = primaryGate;
            this.emergencyGate = emergencyGate;
            this.maximumEventBytes = maximumEventBytes;
            memoryBudget = new AuditMemoryBudget(maximumMemoryBytes);
            primary = new LinkedList<QueuedAuditEvent>();
            emergency = new LinkedList<QueuedAuditEvent>();
            readEvictionIndex = new SortedSet<ReadEvictionEntry>();
            activeReads = new Dictionary<UsbAuditAggregationKey, SortedSet<ReadBucketEntry>>();
            gaps = new AuditGapAccumulator();
        }

        internal TimeSpan AggregationWindow {
            get {
                return aggregationWindow;
            }
        }

        /// <summary>
        /// Takes the gate for an exact count of this lane; BufferedCount is the lock-free total of
        /// both lanes.
        /// </summary>
        internal int PrimaryCount {
            get {
                primaryGate.Enter();
                try {
                    return primary.Count;
                } finally {
                    primaryGate.Exit();
                }
            }
        }

        internal int EmergencyCount {
            get {
                emergencyGate.Enter();
                try {
                    return emergency.Count;
                } finally {
                    emergencyGate.Exit();
                }
            }
        }

        internal int BufferedCount {
            get {
                return Volatile.Read(ref bufferedCount);
            }
        }

        internal long ReservedBytes {
            get { return memoryBudget.ReservedBytes; }
        }

        internal int PriorityRecordCount {
            get {
                return Volatile.Read(ref priorityRecordCount);
            }
        }

        internal int MaximumObservedBucketsPerKey {
            get {
                return Volatile.Read(ref maximumObservedBucketsPerKey);
            }
        }

        /// <summary>
        /// Each counter is read on its own, so while adds run the result is not one atomic snapshot
        /// across fields.
        /// </summary>
        internal AuditQueueStatistics Statistics {
            get {
                return new AuditQueueStatistics {
                    MergedSuccessfulReads = Interlocked.Read(ref mergedSuccessfulReads),
                    DroppedSuccessfulReads = Interlocked.Read(ref droppedSuccessfulReads),
                    DroppedPriorityEvents = Interlocked.Read(ref droppedPriorityEvents),
                    ContentionRejectedEvents = Interlocked.Read(ref contentionRejectedEvents),
                    CountOverflowEvents = Interlocked.Read(ref countOverflowEvents),
                    DroppedOversizedEvents = Interlocked.Read(ref droppedOversizedEvents),
                    DroppedMemoryBudgetEvents = Interlocked.Read(ref droppedMemoryBudgetEvents),
                    DroppedBytes = Interlocked.Read(ref droppedBytes),
                    HardLimitWarningCount = Interlocked.Read(ref hardLimitWarningCount),
                    PeakBufferedCount = Volatile.Read(ref peakBufferedCount)
                };
            }
        }

        internal bool TryAdd(UsbAuditEvent item) {
            // long.MinValue marks the record as having no acceptance timestamp. EarlierTimestamp
            // and LaterTimestamp ignore that value, and IsReadReady falls back for it.
            return TryAdd(item, long.MinValue);
        }

        internal bool TryAdd(UsbAuditEvent item, long acceptedTimestamp) {
            if (item == null) {
                return false;
            }

            // The sizer is given the cap, and any estimate above it is rejected as oversized
            // before memory is reserved, so an oversized event never touches the budget.
            int estimatedBytes = UsbAuditRecordSizer.EstimateEventBytes(item, maximumEventBytes);
            if (estimatedBytes > maximumEventBytes) {
                RecordRejectedByMemory(item, estimatedBytes, true);
                return false;
            }

            // A failure here counts as a budget drop, not as oversize.
            if (!memoryBudget.TryReserve(estimatedBytes)) {
                RecordRejectedByMemory(item, estimatedBytes, false);
                return false;
            }

            // Starts as Rejected so an exception from normalization or routing also releases the
            // reservation in the finally block.
            QueueAddResult result = QueueAddResult.Rejected;
            try {
                // Copying and normalizing a candidate about to be rejected would
                // let high-rate ignored traffic consume the CPU needed by the
                // reactor. That reintroduces the denial-of-service path addressed
                // by the memory check above.
                UsbAuditEvent safe = UsbAuditEventCopy.Normalize(item);
                // Routing uses the normalized copy, so the mergeable test sees the same fields the
                // aggregation key is later built from.
                result = UsbAuditAggregationRules.IsMergeableRead(safe)
                    ? TryAddRead(safe, estimatedBytes, acceptedTimestamp)
                    : TryAddPriority(safe, estimatedBytes, acceptedTimestamp);
                return result != QueueAddResult.Rejected;
            } finally {
                if (result != QueueAddResult.Stored) {
                    // A successfully merged repetition has no record of its own.
                    memoryBudget.Release(estimatedBytes);
                }
            }
        }

        /// <summary>
        /// This form releases the record's reservation itself. The other overloads hand
        /// reservedBytes to the caller, who must pass it to ReleaseReservation once done with the
        /// record.
        /// </summary>
        internal bool TryTakeReady(DateTime nowUtc, bool force, out UsbAuditEvent item) {
            int ignoredReservedBytes;
            bool result = TryTakeReady(nowUtc, force, out item, out ignoredReservedBytes);
            if (result) {
                ReleaseReservation(ignoredReservedBytes);
            }

            return result;
        }

        /// <summary>
        /// Passes no monotonic clock, so readiness of reads follows wall-clock expiry in
        /// IsReadReady.
        /// </summary>
        internal bool TryTakeReady(DateTime nowUtc, bool force, out UsbAuditEvent item, out int reservedBytes) {
            long ignoredAcceptedTimestamp;
            return TryTakeReady(nowUtc, force, out item, out reservedBytes, out ignoredAcceptedTimestamp);
        }

        internal bool TryTakeReady(
            DateTime nowUtc,
            long monotonicNow,
            IMonotonicClock monotonicClock,
            bool force,
            out UsbAuditEvent item,
            out int reservedBytes,
            out long acceptedTimestamp) {
            // This form requires a clock, so reads carrying an acceptance timestamp expire by
            // elapsed monotonic time.
            if (monotonicClock == null) {
                throw new ArgumentNullException("monotonicClock");
            }
            return TryTakeReadyCore(nowUtc, monotonicNow, monotonicClock, force, out item, out reservedBytes, out acceptedTimestamp);
        }

        internal bool TryTakeReady(DateTime nowUtc, bool force, out UsbAuditEvent item, out int reservedBytes, out long acceptedTimestamp) {
            return TryTakeReadyCore(nowUtc, long.MinValue, null, force, out item, out reservedBytes, out acceptedTimestamp);
        }

        private bool TryTakeReadyCore(
            DateTime nowUtc,
            long monotonicNow,
            IMonotonicClock monotonicClock,
            bool force,
            out UsbAuditEvent item,
            out int reservedBytes,
            out long acceptedTimestamp) {
            item = null;
            reservedBytes = 0;
            acceptedTimestamp = long.MinValue;

            // Both gates are held together, primary first as in Snapshot, so the two lane heads
            // are compared consistently.
            primaryGate.Enter();
            try {
                emergencyGate.Enter();
                try {
                    LinkedListNode<QueuedAuditEvent> selected = null;
                    if (primary.First == null && emergency.First == null) {
                        return false;
                    }

                    // Scans for the first primary record that may leave: anything when forced, any
                    // non-mergeable record, or a read whose window has passed. A read still
                    // aggregating is skipped, so a later priority record can leave before it.
                    for (LinkedListNode<QueuedAuditEvent> node = primary.First; node != null; node = node.Next) {
                        UsbAuditEvent candidate = node.Value.Item;
                        if (
                            force
                            || !UsbAuditAggregationRules.IsMergeableRead(candidate)
                            || IsReadReady(node.Value, nowUtc, monotonicNow, monotonicClock)
                        ) {
                            selected = node;
                            break;
                        }
                    }

                    // The primary choice wins only if it was accepted no later than the emergency
                    // head. Example: primary candidate sequence 12 and emergency head 9, so
                    // sequence 9 is taken first.
                    bool selectedPrimary = selected != null
                        && (emergency.First == null || selected.Value.Sequence <= emergency.First.Value.Sequence);
                    if (!selectedPrimary) {
                        selected = emergency.First;
                    }

                    // Reached when only not-yet-ready reads are buffered and the emergency lane is
                    // empty.
                    if (selected == null) {
                        return false;
                    }

                    if (selectedPrimary) {
                        // false keeps the reservation, because ownership passes to the caller
                        // through reservedBytes.
                        RemovePrimary(selected, false);
                    } else {
                        // Emergency records are never mergeable, so only the two counters need
                        // undoing; the reservation also passes to the caller.
                        emergency.Remove(selected);
                        Interlocked.Decrement(ref bufferedCount);
                        Interlocked.Decrement(ref priorityRecordCount);
                    }

                    item = selected.Value.Item;
                    reservedBytes = selected.Value.ReservedBytes;
                    acceptedTimestamp = selected.Value.AcceptedTimestamp;
                    return true;
                } finally {
                    emergencyGate.Exit();
                }
            } finally {
                primaryGate.Exit();
            }
        }

        /// <summary>
        /// Clones each event in sequence order under both gates, so callers can inspect the buffer
        /// without touching queued instances or reservations.
        /// </summary>
        internal IList<UsbAuditEvent> Snapshot() {
            primaryGate.Enter();
            try {
                emergencyGate.Enter();
                try {
                    return primary
                        .Concat(emergency)
                        .OrderBy(entry => entry.Sequence)
                        .Select(entry => UsbAuditEventCopy.Clone(entry.Item))
                        .ToArray();
                } finally {
                    emergencyGate.Exit();
                }
            } finally {
                primaryGate.Exit();
            }
        }

        internal AuditGapRecord TakeGapRecord() {
            return gaps.Take();
        }

        internal bool HasPendingGap {
            get { return gaps.HasPending; }
        }

        internal int CountPriorityRecords() {
            return PriorityRecordCount;
        }

        /// <summary>
        /// Zero is ignored, so a failed take that left reservedBytes at 0 can be passed through
        /// with no effect.
        /// </summary>
        internal void ReleaseReservation(int reservedBytes) {
            if (reservedBytes > 0) {
                memoryBudget.Release(reservedBytes);
            }
        }

        private QueueAddResult TryAddRead(UsbAuditEvent item, int reservedBytes, long acceptedTimestamp) {
            // Normal reads are the only events whose sacrifice is acceptable
            // under a storm. Waiting for the same lock used by the sink would
            // recreate the file-I/O stall that the input path must avoid.
            if (!primaryGate.TryEnter()) {
                RecordDroppedRead(item, true);
                return QueueAddResult.Rejected;
            }

            try {
                // Reads merge only with buckets that share this key; FindClosestBucket further
                // limits the match to the aggregation window.
                UsbAuditAggregationKey key = new UsbAuditAggregationKey(item);
                SortedSet<ReadBucketEntry> buckets;
                LinkedListNode<QueuedAuditEvent> mergeTarget = null;
                if (activeReads.TryGetValue(key, out buckets)) {
                    // The bucket closest in time is only one candidate. A bridge
                    // can connect that entry to an earlier or later bucket whose
                    // own distance from the new item is larger.
                    ReadBucketEntry candidate = FindClosestBucket(buckets, item, null);
                    mergeTarget = candidate == null ? null : candidate.Node;
                }

                // Both index entries are keyed on the FirstOccurrenceUtc captured when they were
                // built. They come out before Merge touches the target and are rebuilt from its
                // merged values by AddReadEvictionEntry below.
                if (mergeTarget != null) {
                    buckets.Remove(mergeTarget.Value.ReadBucketEntry);
                    RemoveReadEvictionEntry(mergeTarget.Value);

                    // The overflow returned by Merge is summed over the incoming item and every
                    // coalesced neighbour, then counted once in countOverflowEvents.
                    long mergeOverflow = UsbAuditAggregationRules.Merge(mergeTarget.Value.Item, item);
                    // AcceptedTimestamp keeps the earliest acceptance and LastAcceptedTimestamp
                    // the latest; IsReadReady uses the latest to decide when the bucket expires.
                    mergeTarget.Value.AcceptedTimestamp = EarlierTimestamp(mergeTarget.Value.AcceptedTimestamp, acceptedTimestamp);
                    mergeTarget.Value.LastAcceptedTimestamp = LaterTimestamp(mergeTarget.Value.LastAcceptedTimestamp, acceptedTimestamp);
                    // combinedRepeats totals the repetitions folded in by this add: the new item's
                    // RepeatCount plus each neighbour's, each neighbour counted as at least one.
                    long combinedRepeats = item.RepeatCount;
                    const int maximumCoalescedBucketsPerObservation = 2;
                    int neighboursMerged;
                    for (neighboursMerged = 0; neighboursMerged < maximumCoalescedBucketsPerObservation; neighboursMerged++) {
                        // Coalesce only a constant number of interval-local
                        // witnesses. Repeatedly closing gaps between adjacent
                        // buckets would relocate older witnesses on a sustained
                        // trickle and create an unbounded intake pass.
                        ReadBucketEntry adjacent = FindClosestBucket(buckets, mergeTarget.Value.Item, mergeTarget);
                        if (adjacent == null) {
                            break;
                        }

                        LinkedListNode<QueuedAuditEvent> adjacentNode = adjacent.Node;
                        mergeOverflow += UsbAuditAggregationRules.Merge(mergeTarget.Value.Item, adjacentNode.Value.Item);
                        mergeTarget.Value.AcceptedTimestamp = EarlierTimestamp(
                            mergeTarget.Value.AcceptedTimestamp,
                            adjacentNode.Value.AcceptedTimestamp);
                        mergeTarget.Value.LastAcceptedTimestamp = LaterTimestamp(
                            mergeTarget.Value.LastAcceptedTimestamp,
                            adjacentNode.Value.LastAcceptedTimestamp);
                        combinedRepeats += Math.Max(1, adjacentNode.Value.Item.RepeatCount);
                        // Releases the neighbour's own reservation and removes it from both
                        // indexes. If it was the key's last remaining bucket, RemovePrimary also
                        // deletes the key from activeReads.
                        RemovePrimary(adjacentNode, true);
                    }

                    // Rebuilds both index entries with the merged FirstOccurrenceUtc; the bucket
                    // entry must exist before it is added back to the set.
                    AddReadEvictionEntry(mergeTarget);
                    if (!buckets.Add(mergeTarget.Value.ReadBucketEntry)) {
                        throw new InvalidOperationException(
                            "The USB audit aggregation index could not restore a merged queue record.");
                    }

                    // Needed because a coalesced neighbour may have been the key's last entry
                    // while the target was out of the set, so RemovePrimary dropped the key.
                    activeReads[key] = buckets;

                    if (mergeOverflow != 0) {
                        Interlocked.Add(ref countOverflowEvents, mergeOverflow);
                    }

                    Interlocked.Add(ref mergedSuccessfulReads, combinedRepeats);
                    // The first count slot carries merged repetitions and the fifth the overflow.
                    // RecordDroppedRead and RecordDroppedPriority fill their counts in the same
                    // positional order.
                    gaps.Record(
                        combinedRepeats,
                        0,
                        0,
                        0,
                        mergeOverflow,
                        mergeTarget.Value.Item.FirstOccurrenceUtc,
                        mergeTarget.Value.Item.LastOccurrenceUtc,
                        CurrentPeak(),
                        false);
                    return QueueAddResult.Merged;
                }

                // No bucket of this key lies within the window, so the read becomes a new bucket.
                return TryAddReadAfterFailedMatch(item, key, reservedBytes, acceptedTimestamp);
            } finally {
                primaryGate.Exit();
            }
        }

        // When the normal lane is full, the oldest read is evicted to make room
        // for the new one; if no read can be evicted, the new read is dropped.
        private QueueAddResult TryAddReadAfterFailedMatch(
            UsbAuditEvent item,
            UsbAuditAggregationKey key,
            int reservedBytes,
            long acceptedTimestamp) {
            // The victim is the read with the earliest FirstOccurrenceUtc across all keys, which
            // may be older or newer than the incoming read. Example: a lane of capacity 4 holding
            // four priority records has no read to evict, so the new read is dropped and TryAdd
            // releases its reservation.
            if (primary.Count >= primaryCapacity) {
                LinkedListNode<QueuedAuditEvent> oldestRead = FindOldestRead();
                if (oldestRead == null) {
                    RecordDroppedRead(item, false);
                    return QueueAddResult.Rejected;
                }

                UsbAuditEvent evicted = oldestRead.Value.Item;
                // The evicted record's reservation is released here; the new read keeps the one
                // TryAdd made.
                RemovePrimary(oldestRead, true);
                RecordDroppedRead(evicted, false);
            }

            AddPrimary(item, reservedBytes, acceptedTimestamp);
            return QueueAddResult.Stored;
        }

        private QueueAddResult TryAddPriority(UsbAuditEvent item, int reservedBytes, long acceptedTimestamp) {
            // TryEnter keeps intake from waiting on a consumer that holds the primary gate;
            // failure goes straight to the emergency lane.
            bool shared = primaryGate.TryEnter();
            if (shared) {
                bool stored = false;
                try {
                    if (primary.Count < primaryCapacity) {
                        AddPrimary(item, reservedBytes, acceptedTimestamp);
                        stored = true;
                    } else {
                        // A priority result must be retained, so the oldest
                        // ordinary read is evicted to make room for it.
                        LinkedListNode<QueuedAuditEvent> oldestRead = FindOldestRead();
                        if (oldestRead != null) {
                            UsbAuditEvent evicted = oldestRead.Value.Item;
                            RemovePrimary(oldestRead, true);
                            RecordDroppedRead(evicted, false);
                            AddPrimary(item, reservedBytes, acceptedTimestamp);
                            stored = true;
                        }
                    }
                } finally {
                    primaryGate.Exit();
                }

                // Not stored when the primary lane is full and holds no read to evict. The gate is
                // already released, so the emergency attempt never holds both gates.
                if (stored) {
                    return QueueAddResult.Stored;
                }
            }

            // Every record here is a change or security signal. Preserve it with
            // its complete evidence instead of replacing transport fields with a
            // gap marker, even while the ordinary evidence lane is unavailable.
            return TryAddEmergency(item, reservedBytes, acceptedTimestamp);
        }

        private QueueAddResult TryAddEmergency(UsbAuditEvent item, int reservedBytes, long acceptedTimestamp) {
            // Contention on the emergency gate drops the record and counts it as contention, not
            // as a hard-limit hit.
            if (!emergencyGate.TryEnter()) {
                RecordDroppedPriority(item, true, false);
                return QueueAddResult.Rejected;
            }

            bool stored = false;
            try {
                // The sequence comes from the same counter as the primary lane, so
                // TryTakeReadyCore can interleave both lanes in acceptance order.
                if (emergency.Count < emergencyCapacity) {
                    emergency.AddLast(new QueuedAuditEvent(Interlocked.Increment(ref sequence), item, reservedBytes, acceptedTimestamp));
                    int count = Interlocked.Increment(ref bufferedCount);
                    Interlocked.Increment(ref priorityRecordCount);
                    UpdatePeak(count);
                    stored = true;
                }
            } finally {
                emergencyGate.Exit();
            }

            // A full emergency lane is the hard limit: the drop raises hardLimitWarningCount and
            // flags the gap record.
            if (!stored) {
                RecordDroppedPriority(item, false, true);
                return QueueAddResult.Rejected;
            }

            return QueueAddResult.Stored;
        }

        /// <summary>
        /// The caller must hold the primary gate; capacity is checked by the callers, not here.
        /// </summary>
        private void AddPrimary(UsbAuditEvent item, int reservedBytes, long acceptedTimestamp) {
            QueuedAuditEvent queued = new QueuedAuditEvent(
                Interlocked.Increment(ref sequence),
                item,
                reservedBytes,
                acceptedTimestamp);
            LinkedListNode<QueuedAuditEvent> node = primary.AddLast(queued);
            int count = Interlocked.Increment(ref bufferedCount);
            UpdatePeak(count);

            // AddReadEvictionEntry also creates the ReadBucketEntry, so it must run before that
            // entry is added to the key's set.
            if (UsbAuditAggregationRules.IsMergeableRead(item)) {
                AddReadEvictionEntry(node);
                UsbAuditAggregationKey key = new UsbAuditAggregationKey(item);
                SortedSet<ReadBucketEntry> buckets;
                if (!activeReads.TryGetValue(key, out buckets)) {
                    buckets = new SortedSet<ReadBucketEntry>();
                    activeReads[key] = buckets;
                }

                // Entries compare by FirstOccurrenceUtc then the unique sequence, so a duplicate
                // means the indexes are out of step.
                if (!buckets.Add(queued.ReadBucketEntry)) {
                    throw new InvalidOperationException(
                        "The USB audit aggregation index rejected a unique queue record.");
                }

                UpdateMaximumObservedBuckets(buckets.Count);
            } else {
                Interlocked.Increment(ref priorityRecordCount);
            }
        }

        /// <summary>
        /// The caller must hold the primary gate. releaseReservation is true for evictions and
        /// coalesced neighbours, whose bytes are given back now, and false on the take path, where
        /// the caller receives them.
        /// </summary>
        private void RemovePrimary(
            LinkedListNode<QueuedAuditEvent> node,
            bool releaseReservation) {
            primary.Remove(node);
            Interlocked.Decrement(ref bufferedCount);

            if (!UsbAuditAggregationRules.IsMergeableRead(node.Value.Item)) {
                Interlocked.Decrement(ref priorityRecordCount);
                if (releaseReservation) {
                    memoryBudget.Release(node.Value.ReservedBytes);
                }
                return;
            }

            RemoveReadEvictionEntry(node.Value);

            UsbAuditAggregationKey key = new UsbAuditAggregationKey(node.Value.Item);
            SortedSet<ReadBucketEntry> buckets;
            if (activeReads.TryGetValue(key, out buckets)) {
                buckets.Remove(node.Value.ReadBucketEntry);
                // An empty set is removed so activeReads keeps no keys without buffered reads.
                if (buckets.Count == 0) {
                    activeReads.Remove(key);
                }
            }

            if (releaseReservation) {
                memoryBudget.Release(node.Value.ReservedBytes);
            }
        }

        // Victim selection must be independent of dictionary order and must be
        // based on FirstOccurrenceUtc. FIFO sequence would discard still-fresh
        // evidence that merely sat behind an active notification storm. The
        // sorted index keeps that deterministic ordering available without
        // making this path scan the bounded FIFO.
        private LinkedListNode<QueuedAuditEvent> FindOldestRead() {
            return readEvictionIndex.Count == 0 ? null : readEvictionIndex.Min.Node;
        }

        /// <summary>
        /// Builds both index entries with the same FirstOccurrenceUtc and Sequence key and stores
        /// them on the record, so removal can find them without a search.
        /// </summary>
        private void AddReadEvictionEntry(LinkedListNode<QueuedAuditEvent> node) {
            ReadEvictionEntry entry = new ReadEvictionEntry(
                node.Value.Item.FirstOccurrenceUtc,
                node.Value.Sequence,
                node);
            if (!readEvictionIndex.Add(entry)) {
                throw new InvalidOperationException(
                    "The USB audit read eviction index rejected a unique queue record.");
            }

            node.Value.ReadEvictionEntry = entry;
            node.Value.ReadBucketEntry = new ReadBucketEntry(
                node.Value.Item.FirstOccurrenceUtc,
                node.Value.Sequence,
                node);
        }

        /// <summary>
        /// The null check makes a repeated call do nothing.
        /// </summary>
        private void RemoveReadEvictionEntry(QueuedAuditEvent item) {
            if (item.ReadEvictionEntry == null) {
                return;
            }

            readEvictionIndex.Remove(item.ReadEvictionEntry);
            item.ReadEvictionEntry = null;
        }

        // Sibling buckets must be checked even when the nearest one is excluded.
        // Choose the nearest remaining bucket on either side that lies within
        // the aggregation window.
        private ReadBucketEntry FindClosestBucket(
            SortedSet<ReadBucketEntry> buckets,
            UsbAuditEvent item,
            LinkedListNode<QueuedAuditEvent> excluded) {
            if (buckets == null || buckets.Count == 0) {
                return null;
            }

            // Probes at the item's FirstOccurrenceUtc with the lowest and highest sequence bracket
            // every entry at that instant. before is the last entry at or before it, and after is
            // the first entry at or after it.
            ReadBucketEntry lowerBound = ReadBucketEntry.Probe(item.FirstOccurrenceUtc, long.MinValue);
            ReadBucketEntry upperBound = ReadBucketEntry.Probe(item.FirstOccurrenceUtc, long.MaxValue);
            ReadBucketEntry before = FindBucketAtOrBefore(buckets, upperBound, excluded);
            ReadBucketEntry after = FindBucketAtOrAfter(buckets, lowerBound, excluded);

            // Only these two neighbours are considered. An entry exactly at the item's time can be
            // both, and Distinct removes the repeat by reference, since ReadBucketEntry does not
            // override Equals. Among those within the window, the smaller DistanceTicks wins, then
            // the earlier FirstOccurrenceUtc, then the lower sequence.
            return new[] { before, after }
                .Where(candidate => candidate != null
                    && UsbAuditAggregationRules.IsWithinWindow(candidate.Node.Value.Item, item, aggregationWindow))
                .Distinct()
                .OrderBy(candidate => UsbAuditAggregationRules.DistanceTicks(candidate.Node.Value.Item, item))
                .ThenBy(candidate => candidate.Node.Value.Item.FirstOccurrenceUtc)
                .ThenBy(candidate => candidate.Sequence)
                .FirstOrDefault();
        }

        private static ReadBucketEntry FindBucketAtOrBefore(
            SortedSet<ReadBucketEntry> buckets,
            ReadBucketEntry upperBound,
            LinkedListNode<QueuedAuditEvent> excluded) {
            // Minimum sorts at or below every real entry, so the view spans from the start of the
            // set up to the bound inclusive.
            SortedSet<ReadBucketEntry> prefix = buckets.GetViewBetween(ReadBucketEntry.Minimum, upperBound);
            if (prefix.Count == 0) {
                return null;
            }

            ReadBucketEntry candidate = prefix.Max;
            if (!ReferenceEquals(candidate.Node, excluded)) {
                return candidate;
            }

            // GetViewBetween is inclusive. Keep a set only when its Max is not
            // the exclusion, without reintroducing a linear scan.
            ReadBucketEntry lowerSibling = BoundaryBefore(candidate);
            // BoundaryBefore returns null only when the excluded entry holds the lowest possible
            // key, leaving nothing before it.
            if (lowerSibling == null) {
                return null;
            }

            prefix = buckets.GetViewBetween(ReadBucketEntry.Minimum, lowerSibling);
            return prefix.Count == 0 ? null : prefix.Max;
        }

        private static ReadBucketEntry FindBucketAtOrAfter(
            SortedSet<ReadBucketEntry> buckets,
            ReadBucketEntry lowerBound,
            LinkedListNode<QueuedAuditEvent> excluded) {
            SortedSet<ReadBucketEntry> suffix = buckets.GetViewBetween(lowerBound, ReadBucketEntry.Maximum);
            if (suffix.Count == 0) {
                return null;
            }

            ReadBucketEntry candidate = suffix.Min;
            if (!ReferenceEquals(candidate.Node, excluded)) {
                return candidate;
            }

            // Mirrors the lower side: the view restarts just past the excluded entry, so the next
            // larger entry becomes Min.
            ReadBucketEntry upperSibling = BoundaryAfter(candidate);
            if (upperSibling == null) {
                return null;
            }

            suffix = buckets.GetViewBetween(upperSibling, ReadBucketEntry.Maximum);
            return suffix.Count == 0 ? null : suffix.Min;
        }

        /// <summary>
        /// Returns the key immediately below the entry in time-then-sequence order. Example: entry
        /// (t, 7) gives probe (t, 6), and an entry with sequence long.MinValue steps back one tick
        /// to (t minus one tick, long.MaxValue).
        /// </summary>
        private static ReadBucketEntry BoundaryBefore(ReadBucketEntry entry) {
            if (entry.Sequence > long.MinValue) {
                return ReadBucketEntry.Probe(entry.FirstOccurrenceUtc, entry.Sequence - 1);
            }
            if (entry.FirstOccurrenceUtc == DateTime.MinValue) {
                return null;
            }
            return ReadBucketEntry.Probe(entry.FirstOccurrenceUtc.AddTicks(-1), long.MaxValue);
        }

        /// <summary>
        /// Mirror of BoundaryBefore: (t, 7) gives (t, 8), and a maximal sequence moves to the next
        /// tick with long.MinValue. The result is null at DateTime.MaxValue.
        /// </summary>
        private static ReadBucketEntry BoundaryAfter(ReadBucketEntry entry) {
            if (entry.Sequence < long.MaxValue) {
                return ReadBucketEntry.Probe(entry.FirstOccurrenceUtc, entry.Sequence + 1);
            }
            if (entry.FirstOccurrenceUtc == DateTime.MaxValue) {
                return null;
            }
            return ReadBucketEntry.Probe(entry.FirstOccurrenceUtc.AddTicks(1), long.MinValue);
        }

        /// <summary>
        /// With a clock, a read that has no acceptance timestamp counts as ready at once; only the
        /// clockless take path uses wall-clock IsExpired.
        /// </summary>
        private bool IsReadReady(
            QueuedAuditEvent item,
            DateTime nowUtc,
            long monotonicNow,
            IMonotonicClock monotonicClock) {
            // Expiry is strict. With a 2 s window, a bucket last accepted exactly 2 s ago stays,
            // and one last accepted 3 s ago is ready.
            if (monotonicClock != null && item.LastAcceptedTimestamp != long.MinValue) {
                // The elapsed acceptance time decides expiry. The first occurrence
                // remains authoritative evidence but cannot define that schedule.
                return monotonicClock.Elapsed(item.LastAcceptedTimestamp, monotonicNow) > aggregationWindow;
            }

            // A caller outside the reactor may still use the public take API with
            // no acceptance timestamp. Preserve its deterministic expiry semantics
            // without making a wall-clock jump the reactor's drain decision.
            return monotonicClock != null || UsbAuditAggregationRules.IsExpired(item.Item, nowUtc, aggregationWindow);
        }

        /// <summary>
        /// long.MinValue means no timestamp, so it never wins: EarlierTimestamp(long.MinValue, 500)
        /// is 500, and two unset values stay long.MinValue.
        /// </summary>
        private static long EarlierTimestamp(long first, long second) {
            if (first == long.MinValue) {
                return second;
            }
            if (second == long.MinValue) {
                return first;
            }
            return Math.Min(first, second);
        }

        /// <summary>
        /// Uses the same sentinel handling as EarlierTimestamp, taking the maximum when both values
        /// are set.
        /// </summary>
        private static long LaterTimestamp(long first, long second) {
            if (first == long.MinValue) {
                return second;
            }
            if (second == long.MinValue) {
                return first;
            }
            return Math.Max(first, second);
        }

        /// <summary>
        /// A record with RepeatCount 0 still counts as one dropped read.
        /// </summary>
        private void RecordDroppedRead(UsbAuditEvent item, bool contention) {
            long repeats = Math.Max(1, item.RepeatCount);
            Interlocked.Add(ref droppedSuccessfulReads, repeats);
            if (contention) {
                Interlocked.Increment(ref contentionRejectedEvents);
            }

            gaps.Record(0, repeats, 0, contention ? 1 : 0, 0, item.FirstOccurrenceUtc, item.LastOccurrenceUtc, CurrentPeak(), false);
        }

        /// <summary>
        /// hardLimit is true only when the emergency lane was full; it is passed on as the gap
        /// record's final flag.
        /// </summary>
        private void RecordDroppedPriority(UsbAuditEvent item, bool contention, bool hardLimit) {
            long repeats = Math.Max(1, item.RepeatCount);
            Interlocked.Add(ref droppedPriorityEvents, repeats);
            if (contention) {
                Interlocked.Increment(ref contentionRejectedEvents);
            }
            if (hardLimit) {
                Interlocked.Increment(ref hardLimitWarningCount);
            }

            gaps.Record(0, 0, repeats, contention ? 1 : 0, 0, item.FirstOccurrenceUtc, item.LastOccurrenceUtc, CurrentPeak(), hardLimit);
        }

        /// <summary>
        /// Runs on the raw event before normalization, so occurrence times may be unset and fall
        /// back to TimestampUtc. Any non-mergeable event rejected here is also counted as a
        /// hard-limit warning.
        /// </summary>
        private void RecordRejectedByMemory(UsbAuditEvent item, int bytes, bool oversized) {
            long repeats = Math.Max(1, item.RepeatCount);
            bool mergeable = UsbAuditAggregationRules.IsMergeableRead(item);
            if (mergeable) {
                Interlocked.Add(ref droppedSuccessfulReads, repeats);
            } else {
                Interlocked.Add(ref droppedPriorityEvents, repeats);
                Interlocked.Increment(ref hardLimitWarningCount);
            }

            if (oversized) {
                Interlocked.Add(ref droppedOversizedEvents, repeats);
            } else {
                Interlocked.Add(ref droppedMemoryBudgetEvents, repeats);
            }

            Interlocked.Add(ref droppedBytes, bytes);
            DateTime first = item.FirstOccurrenceUtc != default(DateTime) ? item.FirstOccurrenceUtc : item.TimestampUtc;
            DateTime last = item.LastOccurrenceUtc != default(DateTime) ? item.LastOccurrenceUtc : item.TimestampUtc;
            gaps.Record(
                0,
                mergeable ? repeats : 0,
                mergeable ? 0 : repeats,
                0,
                0,
                oversized ? repeats : 0,
                oversized ? 0 : repeats,
                bytes,
                first,
                last,
                CurrentPeak(),
                !mergeable);
        }

        /// <summary>
        /// A plain read-compare-write: every caller holds the primary gate, so the updates do not
        /// race each other.
        /// </summary>
        private void UpdateMaximumObservedBuckets(int count) {
            if (count > maximumObservedBucketsPerKey) {
                maximumObservedBucketsPerKey = count;
            }
        }

        private int CurrentPeak() {
            return Volatile.Read(ref peakBufferedCount);
        }

        /// <summary>
        /// A lock-free maximum, needed because the two lanes add under different gates. Example:
        /// peak 5, count 7, and another thread sets 8 first; the exchange returns 8, and the loop
        /// stops because 7 is not above 8.
        /// </summary>
        private void UpdatePeak(int count) {
            int previous = Volatile.Read(ref peakBufferedCount);
            while (count > previous) {
                int observed = Interlocked.CompareExchange(ref peakBufferedCount, count, previous);
                if (observed == previous) {
                    return;
                }
                previous = observed;
            }
        }

        /// <summary>
        /// One buffered record. Both index entries stay null for non-mergeable records.
        /// AcceptedTimestamp and LastAcceptedTimestamp start equal and widen as merges fold in
        /// other records.
        /// </summary>
        private sealed class QueuedAuditEvent {
            internal QueuedAuditEvent(long sequence, UsbAuditEvent item, int reservedBytes, long acceptedTimestamp) {
                Sequence = sequence;
                Item = item;
                ReservedBytes = reservedBytes;
                AcceptedTimestamp = acceptedTimestamp;
                LastAcceptedTimestamp = acceptedTimestamp;
            }

            internal long Sequence { get; private set; }
            internal UsbAuditEvent Item { get; private set; }
            internal int ReservedBytes { get; private set; }
            internal long AcceptedTimestamp { get; set; }
            internal long LastAcceptedTimestamp { get; set; }
            internal ReadEvictionEntry ReadEvictionEntry { get; set; }
            internal ReadBucketEntry ReadBucketEntry { get; set; }
        }

        /// <summary>
        /// Orders one aggregation key's bucket set by FirstOccurrenceUtc, then by the unique
        /// sequence. Probe instances carry no node and serve only as range bounds, with Minimum and
        /// Maximum as the extremes.
        /// </summary>
        private sealed class ReadBucketEntry : IComparable<ReadBucketEntry> {
            internal static readonly ReadBucketEntry Minimum = Probe(DateTime.MinValue, long.MinValue);
            internal static readonly ReadBucketEntry Maximum = Probe(DateTime.MaxValue, long.MaxValue);

            internal ReadBucketEntry(
                DateTime firstOccurrenceUtc,
                long sequence,
                LinkedListNode<QueuedAuditEvent> node) {
                FirstOccurrenceUtc = firstOccurrenceUtc;
                Sequence = sequence;
                Node = node;
            }

            internal DateTime FirstOccurrenceUtc { get; private set; }
            internal long Sequence { get; private set; }
            internal LinkedListNode<QueuedAuditEvent> Node { get; private set; }

            internal static ReadBucketEntry Probe(DateTime firstOccurrenceUtc, long sequence) {
                return new ReadBucketEntry(firstOccurrenceUtc, sequence, null);
            }

            public int CompareTo(ReadBucketEntry other) {
                if (other == null) {
                    return 1;
                }

                int occurrence = FirstOccurrenceUtc.CompareTo(other.FirstOccurrenceUtc);
                if (occurrence != 0) {
                    return occurrence;
                }
                return Sequence.CompareTo(other.Sequence);
            }
        }

        /// <summary>
        /// Uses the same ordering as ReadBucketEntry but is a separate type for the cross-key
        /// eviction index, so neither set can receive the other's entries.
        /// </summary>
        private sealed class ReadEvictionEntry : IComparable<ReadEvictionEntry> {
            internal ReadEvictionEntry(
                DateTime firstOccurrenceUtc,
                long sequence,
                LinkedListNode<QueuedAuditEvent> node) {
                FirstOccurrenceUtc = firstOccurrenceUtc;
                Sequence = sequence;
                Node = node;
            }

            internal DateTime FirstOccurrenceUtc { get; private set; }
            internal long Sequence { get; private set; }
            internal LinkedListNode<QueuedAuditEvent> Node { get; private set; }

            public int CompareTo(ReadEvictionEntry other) {
                if (other == null) {
                    return 1;
                }

                int occurrence = FirstOccurrenceUtc.CompareTo(other.FirstOccurrenceUtc);
                if (occurrence != 0) {
                    return occurrence;
                }
                return Sequence.CompareTo(other.Sequence);
            }
        }
    }
}
