/*
 * Runs one background writer thread that pulls audit events and gap records from a bounded
 * in-memory queue, groups them into batches capped by record count, estimated bytes and age, and
 * commits each batch to a sink, retrying the same batch until the sink acknowledges it. Producers
 * enqueue through TryAdd without blocking and wake the writer through an auto-reset event. Stop
 * and Dispose close intake, wake the writer and wait a bounded time for it to drain. After commits
 * the observer is told how many records were written, at most one attempt per second, and the
 * notification is abandoned after three consecutive failures. Counters and the last error feed a
 * health snapshot, and the lifecycle is one-shot: Start is allowed only from Created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Drains the memory-only queue and persists complete batches off the driver-event path.
    /// Producers call TryAdd and return immediately.
    /// </summary>
    internal sealed class UsbAuditService : IDisposable
    {
        /// <summary>
        /// Defaults used by the four-argument constructor. A batch is flushed as soon as any one of
        /// these limits is reached, or when stopping.
        /// </summary>
        internal static readonly TimeSpan DefaultMaximumBatchDelay = TimeSpan.FromMilliseconds(500);
        internal const int DefaultMaximumBatchRecords = 50;
        internal const int DefaultMaximumBatchBytes = 56 * 1024;

        private readonly BoundedAuditQueue queue;
        private readonly IUsbAuditBatchSink sink;
        private readonly IUsbAuditObserver observer;
        private readonly IClock clock;
        private readonly IMonotonicClock monotonicClock;
        private readonly IUsbAuditMaintenanceLog maintenanceLog;
        private readonly Action<Thread> threadStarter;
        private readonly int maximumBatchRecords;
        private readonly int maximumBatchBytes;
        private readonly TimeSpan maximumBatchDelay;
        /// <summary>
        /// Producers and Stop set this to wake the writer from its poll wait. It is disposed once
        /// through DisposeSignal, either by Dispose after a drained stop or by the writer as it
        /// exits once disposed is set.
        /// </summary>
        private readonly AutoResetEvent signal;
        private readonly object lifecycleGate;
        private readonly object healthGate;
        private Thread worker;
        /// <summary>
        /// These int flags are read and written with Interlocked so TryAdd and Stop can use them
        /// without lifecycleGate. activeProducers counts TryAdd calls that are between their
        /// increment and decrement, so the writer and Stop can tell whether a producer may still
        /// add a record.
        /// </summary>
        private int accepting;
        private int activeProducers;
        private int stopRequested;
        private int disposed;
        private int signalDisposed;
        /// <summary>
        /// Holds AuditServiceLifecycle values as an int and is changed only under lifecycleGate.
        /// </summary>
        private int lifecycleState;
        /// <summary>
        /// pendingPriorityRecords is published by the writer as the number of uncommitted events in
        /// its current batch that are not mergeable reads. pendingObserverNotification is 1 from a
        /// commit until the notification is delivered or abandoned.
        /// </summary>
        private int pendingPriorityRecords;
        private int pendingObserverNotification;
        /// <summary>
        /// Cumulative counters exposed through Health. lastError is written only under healthGate.
        /// </summary>
        private long sinkFailureCount;
        private long observerFailureCount;
        private long gapRecordCount;
        private long hardLimitWarningCount;
        private long healthDroppedPriorityEvents;
        private long abandonedObserverNotifications;
        private long maintenanceLogFailureCount;
        private string lastError;

        /// <summary>
        /// Uses the system monotonic clock and the default limits of 50 records, 56 KiB and 500 ms.
        /// </summary>
        internal UsbAuditService(
            BoundedAuditQueue queue,
            IUsbAuditBatchSink sink,
            IUsbAuditObserver observer,
            IClock clock)
            : this(
                queue,
                sink,
                observer,
                clock,
                new SystemMonotonicClock(),
                DefaultMaximumBatchRecords,
                DefaultMaximumBatchBytes,
                DefaultMaximumBatchDelay)
        {
        }

        internal UsbAuditService(
            BoundedAuditQueue queue,
            IUsbAuditBatchSink sink,
            IUsbAuditObserver observer,
            IClock clock,
            int maximumBatchRecords,
            int maximumBatchBytes,
            TimeSpan maximumBatchDelay)
            : this(
                queue,
                sink,
                observer,
                clock,
                new SystemMonotonicClock(),
                maximumBatchRecords,
                maximumBatchBytes,
                maximumBatchDelay)
        {
        }

        /// <summary>
        /// Uses the null maintenance log and a starter that simply calls Thread.Start.
        /// </summary>
        internal UsbAuditService(
            BoundedAuditQueue queue,
            IUsbAuditBatchSink sink,
            IUsbAuditObserver observer,
            IClock clock,
            IMonotonicClock monotonicClock,
            int maximumBatchRecords,
            int maximumBatchBytes,
            TimeSpan maximumBatchDelay)
            : this(
                queue,
                sink,
                observer,
                clock,
                monotonicClock,
                maximumBatchRecords,
                maximumBatchBytes,
                maximumBatchDelay,
                NullUsbAuditMaintenanceLog.Instance,
                StartWorkerThread)
        {
        }

        /// <summary>
        /// Validates every dependency and limit but starts nothing. The writer thread is created
        /// and handed to threadStarter only when Start is called.
        /// </summary>
        internal UsbAuditService(
            BoundedAuditQueue queue,
            IUsbAuditBatchSink sink,
            IUsbAuditObserver observer,
            IClock clock,
            IMonotonicClock monotonicClock,
            int maximumBatchRecords,
            int maximumBatchBytes,
            TimeSpan maximumBatchDelay,
            IUsbAuditMaintenanceLog maintenanceLog,
            Action<Thread> threadStarter)
        {
            if (queue == null)
            {
                throw new ArgumentNullException("queue");
            }
            if (sink == null)
            {
                throw new ArgumentNullException("sink");
            }
            if (observer == null)
            {
                throw new ArgumentNullException("observer");
            }
            if (clock == null)
            {
                throw new ArgumentNullException("clock");
            }
            if (monotonicClock == null)
            {
                throw new ArgumentNullException("monotonicClock");
            }
            if (maintenanceLog == null)
            {
                throw new ArgumentNullException("maintenanceLog");
            }
            if (threadStarter == null)
            {
                throw new ArgumentNullException("threadStarter");
            }
            if (maximumBatchRecords <= 0)
            {
                throw new ArgumentOutOfRangeException("maximumBatchRecords");
            }
            if (maximumBatchBytes <= 0)
            {
                throw new ArgumentOutOfRangeException("maximumBatchBytes");
            }
            if (maximumBatchDelay <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("maximumBatchDelay");
            }

            this.queue = queue;
            this.sink = sink;
            this.observer = observer;
            this.clock = clock;
            this.monotonicClock = monotonicClock;
            this.maintenanceLog = maintenanceLog;
            this.threadStarter = threadStarter;
            this.maximumBatchRecords = maximumBatchRecords;
            this.maximumBatchBytes = maximumBatchBytes;
            this.maximumBatchDelay = maximumBatchDelay;
            // Starts unsignaled. Each Set releases the writer's next wait once, and repeated Sets
            // before that wait collapse into one wake-up.
            signal = new AutoResetEvent(false);
            lifecycleGate = new object();
            healthGate = new object();
            lastError = string.Empty;
            lifecycleState = (int)AuditServiceLifecycle.Created;
        }

        /// <summary>
        /// The snapshot is built under healthGate, so lastError is read consistently with
        /// SetLastError. The counters are updated outside that lock, so the snapshot is not atomic
        /// across all fields. Interlocked.Read keeps the 64-bit values from tearing.
        /// </summary>
        internal UsbAuditServiceHealth Health
        {
            get
            {
                lock (healthGate)
                {
                    return new UsbAuditServiceHealth
                    {
                        SinkFailureCount = Interlocked.Read(ref sinkFailureCount),
                        ObserverFailureCount = Interlocked.Read(ref observerFailureCount),
                        GapRecordCount = Interlocked.Read(ref gapRecordCount),
                        HardLimitWarningCount = Interlocked.Read(ref hardLimitWarningCount),
                        DroppedPriorityEvents = Interlocked.Read(ref healthDroppedPriorityEvents),
                        AbandonedObserverNotifications = Interlocked.Read(ref abandonedObserverNotifications),
                        MaintenanceLogFailureCount = Interlocked.Read(ref maintenanceLogFailureCount),
                        LastError = lastError
                    };
                }
            }
        }

        /// <summary>
        /// Does nothing while already Running. It throws once stopping has begun, and it also
        /// throws after Dispose. The lock keeps Start from interleaving with Stop's state change.
        /// </summary>
        internal void Start()
        {
            lock (lifecycleGate)
            {
                ThrowIfDisposed();
                AuditServiceLifecycle state = (AuditServiceLifecycle)lifecycleState;
                if (state == AuditServiceLifecycle.Running)
                {
                    return;
                }
                if (state != AuditServiceLifecycle.Created)
                {
                    throw new InvalidOperationException(
                        "The USB audit service is one-shot and cannot be restarted after stopping begins.");
                }

                Thread start = new Thread(Consume);
                start.IsBackground = true;
                start.Name = "TALRANO_TalveDex_USBRO_AuditWriter";
                // The flags and state are set before the thread starts, so producers can enqueue
                // at once and the writer sees a running service from its first iteration.
                Interlocked.Exchange(ref stopRequested, 0);
                Interlocked.Exchange(ref accepting, 1);
                lifecycleState = (int)AuditServiceLifecycle.Running;
                worker = start;
                try
                {
                    threadStarter(start);
                }
                catch (Exception exception)
                {
                    Interlocked.Exchange(ref accepting, 0);
                    Interlocked.Exchange(ref stopRequested, 0);
                    lifecycleState = (int)AuditServiceLifecycle.Created;
                    worker = null;
                    if (!IsFatal(exception))
                    {
                        SetLastError(exception);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false once intake is closed or the queue refuses the item. The timestamp is
        /// taken before the producer is counted.
        /// </summary>
        internal bool TryAdd(UsbAuditEvent item)
        {
            if (Interlocked.CompareExchange(ref accepting, 0, 0) == 0)
            {
                return false;
            }

            long timestamp = monotonicClock.Timestamp;

            Interlocked.Increment(ref activeProducers);
            try
            {
                // Second check after registering as a producer. If Stop closed intake between the
                // two checks, the item is rejected. If this check passes, the producer is already
                // counted, so the writer cannot exit until the item is in the queue and the count
                // drops.
                if (Interlocked.CompareExchange(ref accepting, 0, 0) == 0)
                {
                    return false;
                }

                bool added = queue.TryAdd(item, timestamp);
                return added;
            }
            finally
            {
                // The writer is woken even when the add was rejected. The decrement sits in an
                // inner finally so the producer count is released even if Pulse throws.
                try
                {
                    Pulse();
                }
                finally
                {
                    Interlocked.Decrement(ref activeProducers);
                }
            }
        }

        /// <summary>
        /// Uses a five-second bound on waiting for the writer.
        /// </summary>
        internal void Stop()
        {
            Stop(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Stop can be called in any state and more than once. It closes intake, requests the stop,
        /// wakes the writer and waits for the writer thread within the timeout. A service that was
        /// never started moves straight from Created to Stopped.
        /// </summary>
        internal UsbAuditStopResult Stop(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("timeout");
            }

            Thread thread;
            Stopwatch stopwatch = Stopwatch.StartNew();
            lock (lifecycleGate)
            {
                AuditServiceLifecycle current = (AuditServiceLifecycle)lifecycleState;
                if (current == AuditServiceLifecycle.Created)
                {
                    lifecycleState = (int)AuditServiceLifecycle.Stopped;
                }
                else if (current == AuditServiceLifecycle.Running)
                {
                    lifecycleState = (int)AuditServiceLifecycle.Stopping;
                }

                Interlocked.Exchange(ref accepting, 0);
                Interlocked.Exchange(ref stopRequested, 1);
                thread = worker;
            }

            Pulse();
            // Time spent acquiring lifecycleGate and pulsing counts against the timeout. For
            // example, a 5 s timeout with 200 ms already spent leaves 4.8 s for Join. The value is
            // clamped to zero because Join treats negative spans as invalid or infinite.
            TimeSpan remaining = timeout - stopwatch.Elapsed;
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            bool observedWriterExit = thread == null || !thread.IsAlive || thread.Join(remaining);
            // Adds priority records still in the queue to those held in the writer's uncommitted
            // batch.
            int priorityCount = queue.PriorityRecordCount + Math.Max(0, Interlocked.CompareExchange(ref pendingPriorityRecords, 0, 0));
            bool observerPending = Interlocked.CompareExchange(ref pendingObserverNotification, 0, 0) != 0;
            bool gapPending = queue.HasPendingGap;
            // Drained holds only if the writer is gone and nothing is left anywhere: no queued
            // record, no priority record in flight, no producer mid-add, no owed notification and
            // no pending gap. A zero timeout therefore just reports the current state.
            bool drained = observedWriterExit
                           && queue.BufferedCount == 0
                           && priorityCount == 0
                           && Interlocked.CompareExchange(ref activeProducers, 0, 0) == 0
                           && !observerPending
                           && !gapPending;
            // TimedOut is simply the negation of Drained. Among undrained cases, the diagnostic
            // singles out a writer that was never started and a state where only the observer
            // notification is still outstanding.
            return new UsbAuditStopResult
            {
                Drained = drained,
                TimedOut = !drained,
                PendingPriorityRecords = priorityCount,
                PendingObserverNotification = observerPending,
                PendingGapRecord = gapPending,
                Diagnostic = drained
                             ? "USB audit queue drained."
                             : thread == null
                                 ? "USB audit records remain buffered because the writer was not started."
                                 : observerPending && queue.BufferedCount == 0 && priorityCount == 0 && !gapPending &&
                                   Interlocked.CompareExchange(ref activeProducers, 0, 0) == 0
                                     ? "USB audit records are durable; shutdown is waiting for the rate-limited observer notification."
                                     : "USB audit stop timed out; accepted records remain in memory and the writer continues retrying."
            };
        }

        /// <summary>
        /// The disposed flag is set once under the gate, so a second Dispose returns immediately.
        /// Because it is set before Stop runs, a writer that exits later still sees it and disposes
        /// the signal itself.
        /// </summary>
        public void Dispose()
        {
            lock (lifecycleGate)
            {
                if (Interlocked.CompareExchange(ref disposed, 1, 0) != 0)
                {
                    return;
                }
            }

            UsbAuditStopResult result = Stop(TimeSpan.FromSeconds(5));
            if (result.Drained || worker == null)
            {
                DisposeSignal();
            }
            // If the bounded join times out, always-retained records remain
            // buffered. The sole consumer owns the final signal disposal when
            // it checks the disposal flag while exiting.
        }

        internal void PulseForTests()
        {
            Pulse();
        }

        /// <summary>
        /// Writer loop run on the worker thread. Each iteration fills the batch unless a failed
        /// commit is being retried, decides whether the batch is ready, commits it, notifies the
        /// observer, checks whether it may exit, then waits.
        /// </summary>
        private void Consume()
        {
            // pending and pendingGaps hold the batch being built. pendingBatch keeps one batch
            // object with one Guid across commit retries. observerRetryCount and sinkRetryCount
            // accumulate event and gap counts across commits until a notification is delivered or
            // abandoned.
            List<UsbAuditEvent> pending = new List<UsbAuditEvent>();
            List<AuditGapRecord> pendingGaps = new List<AuditGapRecord>();
            int pendingBytes = 0;
            long firstTimestamp = 0;
            bool timerStarted = false;
            long lastObserverTimestamp = 0;
            bool observerNotificationStarted = false;
            bool retryBatch = false;
            int observerRetryCount = 0;
            int sinkRetryCount = 0;
            int observerFailureStreak = 0;
            bool sinkBatchRetrying = false;
            UsbAuditBatch pendingBatch = null;

            while (true)
            {
                DateTime wallNow = EnsureUtc(clock.UtcNow);
                long monotonicNow = monotonicClock.Timestamp;
                bool stopping = Interlocked.CompareExchange(ref stopRequested, 0, 0) != 0;
                // Each gap record is estimated at 256 bytes. For example, 2 gaps and 10,000 bytes
                // of events give an estimate of 10,512.
                int nextBytes = pendingBytes + (pendingGaps.Count * 256);
                // While a commit is being retried no records are added, so the retried batch stays
                // identical.
                if (!sinkBatchRetrying)
                {
                    // At most one gap record is taken per iteration. The size check happens before
                    // adding, so the record that crosses maximumBatchBytes is still included and
                    // makes the batch ready. For example, 55 KiB plus a 4 KiB event gives a 59 KiB
                    // batch.
                    if (pending.Count + pendingGaps.Count < maximumBatchRecords
                        && (nextBytes < maximumBatchBytes || (pending.Count + pendingGaps.Count) == 0))
                    {
                        AuditGapRecord pendingGap = queue.TakeGapRecord();
                        if (pendingGap != null)
                        {
                            pendingGaps.Add(pendingGap);
                            nextBytes += 256;
                            // Health counters and any hard-limit maintenance entry are updated
                            // when the gap is taken from the queue, before it is committed.
                            ObserveGap(pendingGap);
                            if (!timerStarted)
                            {
                                firstTimestamp = monotonicNow;
                                timerStarted = true;
                            }
                        }
                    }

                    UsbAuditEvent item;
                    int itemBytes;
                    long readyTimestamp;
                    // The batch's age is measured from its oldest record. For example, an event
                    // readied 400 ms ago under the 500 ms default flushes about 100 ms later. A
                    // readyTimestamp of long.MinValue means the record has no timestamp, and the
                    // current time is used instead.
                    while (pending.Count + pendingGaps.Count < maximumBatchRecords
                           && (nextBytes < maximumBatchBytes || (pending.Count + pendingGaps.Count) == 0)
                           && queue.TryTakeReady(wallNow, monotonicNow, monotonicClock, stopping, out item, out itemBytes, out readyTimestamp))
                    {
                        pending.Add(item);
                        pendingBytes += itemBytes;
                        nextBytes += itemBytes;
                        long candidateTimestamp = readyTimestamp == long.MinValue
                            ? monotonicNow
                            : readyTimestamp;
                        if (!timerStarted || candidateTimestamp < firstTimestamp)
                        {
                            firstTimestamp = candidateTimestamp;
                            timerStarted = true;
                        }
                    }
                }

                if (pending.Count > 0 || pendingGaps.Count > 0)
                {
                    if (!timerStarted)
                    {
                        firstTimestamp = monotonicNow;
                        timerStarted = true;
                    }
                }

                // Recomputed every iteration so a concurrent Stop can report uncommitted priority
                // events.
                Interlocked.Exchange(
                    ref pendingPriorityRecords,
                    pending.Count(value => !UsbAuditAggregationRules.IsMergeableRead(value)));
                // A stop request makes any non-empty batch ready at once, so shutdown flushes
                // without waiting for the age limit.
                bool batchReady = pending.Count + pendingGaps.Count >= maximumBatchRecords
                                  || nextBytes >= maximumBatchBytes
                                  || (timerStarted
                                      && monotonicClock.Elapsed(firstTimestamp, monotonicNow) >= maximumBatchDelay)
                                  || stopping;
                if (batchReady && (pending.Count > 0 || pendingGaps.Count > 0))
                {
                    if (pendingBatch == null)
                    {
                        pendingBatch = new UsbAuditBatch(
                            Guid.NewGuid(),
                            pending,
                            pendingGaps,
                            nextBytes,
                            pendingBytes);
                    }
                    try
                    {
                        // Either acknowledgement flag counts as success. A null result, or one
                        // with neither flag set, is turned into an exception so the batch is
                        // retried like any other failure.
                        UsbAuditBatchCommitResult commit = sink.Commit(pendingBatch);
                        if (commit == null || (!commit.IsCommitted && !commit.IsAlreadyCommitted))
                        {
                            throw new InvalidOperationException("The USB audit sink returned an invalid commit acknowledgement.");
                        }

                        // Queue bytes are released only after an acknowledgement. The batch state
                        // is then reset and a notification is owed, with the batch's event and gap
                        // counts added to any not yet reported.
                        queue.ReleaseReservation(pendingBatch.ReservedBytes);
                        pending.Clear();
                        pendingGaps.Clear();
                        pendingBytes = 0;
                        timerStarted = false;
                        Interlocked.Exchange(ref pendingPriorityRecords, 0);
                        sinkBatchRetrying = false;
                        retryBatch = true;
                        Interlocked.Exchange(ref pendingObserverNotification, 1);
                        observerRetryCount += pendingBatch.Events.Count;
                        sinkRetryCount += pendingBatch.Gaps.Count;
                        pendingBatch = null;
                    }
                    catch (Exception exception)
                    {
                        // Fatal exceptions end the writer thread. Any other failure keeps
                        // pendingBatch and switches to the retry sleep, and the same batch is
                        // committed again on a later iteration.
                        if (IsFatal(exception))
                        {
                            throw;
                        }

                        sinkBatchRetrying = true;
                        Interlocked.Increment(ref sinkFailureCount);
                        SetLastError(exception);
                    }
                }

                // Clocks are re-read because the commit may have taken noticeable time.
                wallNow = EnsureUtc(clock.UtcNow);
                monotonicNow = monotonicClock.Timestamp;
                // retryBatch is set after each commit and means an observer notification is owed.
                if (retryBatch)
                {
                    // The one-second spacing counts failed attempts too. For example, a last
                    // attempt at 0.3 s and a current time of 0.9 s skips this iteration while
                    // counts keep accumulating.
                    bool limited = observerNotificationStarted
                                   && monotonicClock.Elapsed(lastObserverTimestamp, monotonicNow) < TimeSpan.FromSeconds(1);
                    if (!limited)
                    {
                        try
                        {
                            // Counts cover every commit since the last delivered notification. For
                            // example, batches of 50 and 20 events committed within one second are
                            // reported as 70.
                            observer.OnAuditRecordsAvailable(
                                new UsbAuditBatchNotification
                                {
                                    EventCount = observerRetryCount,
                                    GapCount = sinkRetryCount,
                                    WrittenUtc = wallNow
                                });
                            retryBatch = false;
                            Interlocked.Exchange(ref pendingObserverNotification, 0);
                            observerRetryCount = 0;
                            sinkRetryCount = 0;
                            observerFailureStreak = 0;
                            lastObserverTimestamp = monotonicNow;
                            observerNotificationStarted = true;
                        }
                        catch (Exception exception)
                        {
                            if (IsFatal(exception))
                            {
                                throw;
                            }

                            // Each failure also restarts the one-second spacing. The failure
                            // streak resets only on success.
                            Interlocked.Increment(ref observerFailureCount);
                            SetLastError(exception);
                            observerFailureStreak++;
                            lastObserverTimestamp = monotonicNow;
                            observerNotificationStarted = true;
                            if (observerFailureStreak >= 3)
                            {
                                // The batch is already durable; notification
                                // delivery is best-effort.
                                retryBatch = false;
                                Interlocked.Exchange(ref pendingObserverNotification, 0);
                                observerRetryCount = 0;
                                sinkRetryCount = 0;
                                observerFailureStreak = 0;
                                Interlocked.Increment(ref abandonedObserverNotifications);
                            }
                        }
                    }
                }

                // The writer exits only when stopping and nothing at all remains, including an
                // owed notification. If the sink keeps failing, this is never reached and Stop
                // reports a timeout.
                stopping = Interlocked.CompareExchange(ref stopRequested, 0, 0) != 0;
                int activePublishers = Interlocked.CompareExchange(ref activeProducers, 0, 0);
                if (stopping
                    && activePublishers == 0
                    && queue.BufferedCount == 0
                    && !queue.HasPendingGap
                    && pending.Count == 0
                    && pendingGaps.Count == 0
                    && pendingBatch == null
                    && !retryBatch)
                {
                    // Stopped is recorded under the gate unless the state already says Disposed.
                    lock (lifecycleGate)
                    {
                        if (lifecycleState != (int)AuditServiceLifecycle.Disposed)
                        {
                            lifecycleState = (int)AuditServiceLifecycle.Stopped;
                        }
                    }
                    // Dispose may have returned after a timeout without disposing the signal, so
                    // the exiting writer does it here.
                    if (Interlocked.CompareExchange(ref disposed, 0, 0) != 0)
                    {
                        DisposeSignal();
                    }
                    return;
                }

                // While retrying the sink, the backoff is between 20 and 250 ms and bounded by
                // maximumBatchDelay, so the 500 ms default gives 250 ms. Otherwise the poll is
                // between 1 and 50 ms, and a 30 ms batch delay gives 30.
                int delay;
                if (sinkBatchRetrying)
                {
                    const int maximumSinkRetryDelayMilliseconds = 250;
                    delay = Math.Max(
                        20,
                        Math.Min(maximumSinkRetryDelayMilliseconds, (int)maximumBatchDelay.TotalMilliseconds));
                }
                else
                {
                    const int coalescingPollMilliseconds = 50;
                    delay = Math.Max(
                        1,
                        Math.Min(coalescingPollMilliseconds, (int)maximumBatchDelay.TotalMilliseconds));
                }

                // Sleep is used during sink retries so producer pulses cannot shorten the backoff.
                // Otherwise the wait on the signal lets TryAdd and Stop wake the writer early.
                if (sinkBatchRetrying)
                {
                    Thread.Sleep(delay);
                }
                else
                {
                    signal.WaitOne(delay);
                }
            }
        }

        /// <summary>
        /// Every gap is counted and its dropped priority events are added to health. Only a
        /// hard-limit gap sets lastError and appends a maintenance record. A failing maintenance
        /// log is counted and recorded, and only fatal exceptions escape.
        /// </summary>
        private void ObserveGap(AuditGapRecord gap)
        {
            Interlocked.Increment(ref gapRecordCount);
            Interlocked.Add(ref healthDroppedPriorityEvents, gap.DroppedPriorityEvents);
            if (gap.HardLimitReached)
            {
                Interlocked.Increment(ref hardLimitWarningCount);
                string diagnostic = "USB audit buffering reached its hard limit; "
                                    + gap.DroppedPriorityEvents.ToString()
                                    + " priority event(s) and "
                                    + gap.DroppedSuccessfulReads.ToString()
                                    + " successful read event(s) are represented by audit gap "
                                    + gap.Sequence.ToString() + ".";
                SetLastError(diagnostic);
                try
                {
                    maintenanceLog.Append(
                        new UsbAuditMaintenanceRecord
                        {
                            GapSequence = gap.Sequence,
                            RecordedUtc = EnsureUtc(clock.UtcNow),
                            DroppedSuccessfulReads = gap.DroppedSuccessfulReads,
                            DroppedPriorityEvents = gap.DroppedPriorityEvents,
                            DroppedOversizedEvents = gap.DroppedOversizedEvents,
                            DroppedMemoryBudgetEvents = gap.DroppedMemoryBudgetEvents,
                            DroppedBytes = gap.DroppedBytes,
                            PeakBufferedCount = gap.PeakBufferedCount,
                            TimeRangeComplete = gap.TimeRangeComplete,
                            PeakComplete = gap.PeakComplete,
                            Diagnostic = diagnostic
                        });
                }
                catch (Exception exception)
                {
                    if (IsFatal(exception))
                    {
                        throw;
                    }

                    Interlocked.Increment(ref maintenanceLogFailureCount);
                    SetLastError(exception);
                }
            }
        }

        private static void StartWorkerThread(Thread value)
        {
            value.Start();
        }

        /// <summary>
        /// An ObjectDisposedException is swallowed only after DisposeSignal has marked the signal
        /// disposed. That mark is set before Dispose runs, so any late producer lands in that case.
        /// </summary>
        private void Pulse()
        {
            try
            {
                signal.Set();
            }
            catch (ObjectDisposedException)
            {
                // The single consumer disposes this wait handle after the
                // final durability decision. Producers that have already been
                // rejected or have a durable audit do not need to wake it.
                if (Interlocked.CompareExchange(ref signalDisposed, 0, 0) == 0)
                {
                    throw;
                }
            }
        }

        private void DisposeSignal()
        {
            // The compare-exchange makes disposal happen once, even when Dispose and the exiting
            // writer both call this.
            if (Interlocked.CompareExchange(ref signalDisposed, 1, 0) == 0)
            {
                signal.Dispose();
            }
        }

        /// <summary>
        /// Start moves Created to Running. Stop moves Created to Stopped or Running to Stopping.
        /// The writer moves the state to Stopped when it exits.
        /// </summary>
        private enum AuditServiceLifecycle
        {
            Created = 0,
            Running = 1,
            Stopping = 2,
            Stopped = 3,
            Disposed = 4
        }

        private void SetLastError(Exception exception)
        {
            // Stores the full exception text, including the stack trace.
            SetLastError(exception.ToString());
        }

        private void SetLastError(string diagnostic)
        {
            lock (healthGate)
            {
                lastError = diagnostic ?? string.Empty;
            }
        }

        private void ThrowIfDisposed()
        {
            if (Interlocked.CompareExchange(ref disposed, 0, 0) != 0)
            {
                throw new ObjectDisposedException(typeof(UsbAuditService).FullName);
            }
        }

        /// <summary>
        /// An Unspecified kind is taken to already be UTC, while a Local value is converted.
        /// </summary>
        private static DateTime EnsureUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
            {
                return value;
            }

            if (value.Kind == DateTimeKind.Unspecified)
            {
                return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }

            return value.ToUniversalTime();
        }

        /// <summary>
        /// These exception types are rethrown wherever the service catches exceptions. Every other
        /// exception is counted, recorded in lastError and either retried or tolerated.
        /// </summary>
        private static bool IsFatal(Exception exception)
        {
            return exception is OutOfMemoryException
                   || exception is StackOverflowException
                   || exception is AccessViolationException
                   || exception is AppDomainUnloadedException
                   || exception is BadImageFormatException
                   || exception is CannotUnloadAppDomainException
                   || exception is ThreadAbortException;
        }
    }
}
