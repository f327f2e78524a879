/*
 * Subscribes to the Windows Security event log through an injected watcher factory, passes each
 * matching record's XML to the caller's callback in the order records were accepted, and saves the
 * record's bookmark after each successful delivery so a later start resumes from the last saved
 * bookmark. Start loads a stored bookmark, or captures and saves the log's current tail, then
 * creates and starts a watcher. Any failure reports a coded error and schedules a reconnect with a
 * growing delay, and each retry runs the same load-or-capture and create path. A generation
 * counter, raised on start, stop and fault, lets late callbacks, retries and cleanup from an older
 * run see that they are stale and do nothing. Stop and Dispose tear down the watcher and any
 * pending retry and wait for callbacks to drain, or hand that teardown to a pool thread when
 * called from inside a callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace UsbReadOnlyGuard
{
    internal sealed class SecurityEventSubscription : ISecurityEventSubscription
    {
        /// <summary>
        /// Upper bound on a bookmark's UTF-8 byte count; ValidateBookmark also uses it as the
        /// XmlReader character limit, and the state serializer allows this much plus 4096 bytes for
        /// the fields around the XML.
        /// </summary>
        internal const int MaximumBookmarkBytes = 64 * 1024;
        /// <summary>
        /// Joined under "&lt;runtimeRoot&gt;\Runtime"; the constructor throws if the resulting full
        /// path does not sit directly in that directory.
        /// </summary>
        internal const string CanonicalBookmarkFileName = "security-event-bookmark.json";
        internal const string SecurityLogName = "Security";
        /// <summary>
        /// XPath filter handed to every watcher: only records from the auditing provider with this
        /// provider GUID and one of the three listed event IDs are delivered.
        /// </summary>
        internal const string SecurityAuditQuery =
            "*[System[Provider[@Name='Microsoft-Windows-Security-Auditing' and @Guid='{54849625-5478-4994-A5BA-3E3B0328C30D}'] and (EventID=4656 or EventID=4658 or EventID=4663)]]";
        /// <summary>
        /// Reconnect delays in seconds, indexed by retryAttempt and clamped to the last entry, so
        /// attempts 0 to 5 wait 1, 2, 5, 10, 20 and 30 s and every later attempt also waits 30 s.
        /// </summary>
        private static readonly int[] RetrySeconds = { 1, 2, 5, 10, 20, 30 };

        /// <summary>
        /// Set on a thread while it runs one of this instance's caller callbacks; Start and
        /// StopCore compare it with this so a call made from inside a callback does not wait for a
        /// stop that is itself waiting for that callback to return.
        /// </summary>
        [ThreadStatic] private static SecurityEventSubscription executingCallback;
        /// <summary>
        /// Lease of the watcher whose event or error delegate is running on this thread; StopCore
        /// captures it so a deferred stop can wait until that watcher's callback owners have
        /// exited.
        /// </summary>
        [ThreadStatic] private static WatcherLease executingWatcherCallback;
        /// <summary>
        /// Set only while scheduler.Schedule runs; if the scheduler fires the retry synchronously
        /// on the same thread, QueueRetry sees this and moves the retry to the thread pool so it
        /// does not run nested inside DispatchReconnect.
        /// </summary>
        [ThreadStatic] private static SecurityEventSubscription dispatchingScheduler;

        /// <summary>
        /// Guards the state, generation, watcher, callback, counter and reconnect fields, and is
        /// the monitor that Start, stop waiters and the in-flight callback drain block on.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Kept apart from sync so a record waiting for its delivery turn does not hold the
        /// subscription lock that Stop and faults need.
        /// </summary>
        private readonly object deliveryOrderSync = new object();
        /// <summary>
        /// Taken before sync by StopCore and around the active check and anchor save in
        /// LoadOrCaptureInitialBookmark, so a stop cannot begin between that check and the write;
        /// it also guards pendingInitialAnchor and its generation.
        /// </summary>
        private readonly object bookmarkCommitGate = new object();
        private readonly string runtimeRoot;
        private readonly string bookmarkPath;
        private readonly ISecurityEventWatcherFactory watcherFactory;
        private readonly ISecurityEventRetryScheduler scheduler;
        private readonly ISecurityEventBookmarkStore bookmarkStore;
        private readonly ISecurityEventTailBookmarkProvider tailBookmarkProvider;
        private readonly ISecurityEventBookmarkValidator bookmarkValidator;
        private readonly ISecurityEventLegacyBookmarkMigrator legacyBookmarkMigrator;
        /// <summary>
        /// Sequence numbers that completed before their turn; CompleteDeliveryTurn removes them as
        /// nextSequenceToProcess reaches each one.
        /// </summary>
        private readonly HashSet<long> completedDeliverySequences = new HashSet<long>();
        /// <summary>
        /// The published watcher; null while reconnecting or stopped, and callbacks compare their
        /// own lease against it by reference to detect that they are stale.
        /// </summary>
        private WatcherLease watcher;
        /// <summary>
        /// A watcher detached by FaultWatcher; it is cleaned up by the next Retry or by StopCore
        /// rather than inside the faulting callback.
        /// </summary>
        private WatcherLease watcherPendingCleanup;
        /// <summary>
        /// Stop work parked when Stop ran inside a callback; CompleteDeferredStopIfReady runs it
        /// once callbacksInFlight is zero and the watcher's callback owners have exited, as
        /// recorded in the next field.
        /// </summary>
        private StopWork deferredStopWork;
        private bool deferredWatcherCallbackOwnersExited;
        /// <summary>
        /// At most one reconnect is outstanding: ScheduleReconnect returns early while this is set,
        /// and Retry and StopCore clear it when they take it.
        /// </summary>
        private ReconnectRequest reconnectRequest;
        private Action<string> onEventXml;
        private Action<Exception> onError;
        private SubscriptionState state;
        private StopTargetState stopTarget;
        private StopCompletionKind stopCompletionKind;
        /// <summary>
        /// A captured tail bookmark that may not be saved yet; if the save fails, the retry in the
        /// same generation saves this same anchor instead of capturing a later tail.
        /// </summary>
        private SecurityEventBookmarkState pendingInitialAnchor;
        private long pendingInitialAnchorGeneration;
        /// <summary>
        /// Index into RetrySeconds; reset to 0 by Start and again once a watcher reaches Running,
        /// so each outage starts over at the shortest delay.
        /// </summary>
        private int retryAttempt;
        /// <summary>
        /// Counts event and error callbacks currently running the caller's code; the ordinary stop
        /// path waits for it to reach zero.
        /// </summary>
        private int callbacksInFlight;
        /// <summary>
        /// Raised by Start, StopCore and FaultWatcher; work that captured an older value fails its
        /// generation check and does nothing.
        /// </summary>
        private long generation;
        /// <summary>
        /// Handed out under sync in BeginEventCallback, while nextSequenceToProcess below is the
        /// next number allowed to deliver; neither is ever reset, so ordering carries across
        /// watchers and restarts.
        /// </summary>
        private long nextDeliverySequence;
        private long nextSequenceToProcess;
        /// <summary>
        /// Set when the stored bookmark's events are gone; makes the next load for that generation
        /// ignore the stored bookmark and capture a fresh tail.
        /// </summary>
        private bool forceBookmarkReanchor;
        private long forceBookmarkReanchorGeneration;

        /// <summary>
        /// Production wiring: an event-log watcher factory and a timer scheduler; the chained
        /// constructors leave the store, tail provider, validator and migrator to their defaults.
        /// </summary>
        internal SecurityEventSubscription(string runtimeRoot)
            : this(runtimeRoot, new EventLogSecurityEventWatcherFactory(), new TimerSecurityEventRetryScheduler())
        {
        }

        internal SecurityEventSubscription(
            string runtimeRoot,
            ISecurityEventWatcherFactory watcherFactory,
            ISecurityEventRetryScheduler scheduler)
            : this(runtimeRoot, watcherFactory, scheduler, null, null)
        {
        }

        internal SecurityEventSubscription(
            string runtimeRoot,
            ISecurityEventWatcherFactory watcherFactory,
            ISecurityEventRetryScheduler scheduler,
            ISecurityEventBookmarkStore bookmarkStore)
            : this(runtimeRoot, watcherFactory, scheduler, bookmarkStore, null, null)
        {
        }

        internal SecurityEventSubscription(
            string runtimeRoot,
            ISecurityEventWatcherFactory watcherFactory,
            ISecurityEventRetryScheduler scheduler,
            ISecurityEventBookmarkStore bookmarkStore,
            ISecurityEventTailBookmarkProvider tailBookmarkProvider)
            : this(runtimeRoot, watcherFactory, scheduler, bookmarkStore, tailBookmarkProvider, null)
        {
        }

        internal SecurityEventSubscription(
            string runtimeRoot,
            ISecurityEventWatcherFactory watcherFactory,
            ISecurityEventRetryScheduler scheduler,
            ISecurityEventBookmarkStore bookmarkStore,
            ISecurityEventTailBookmarkProvider tailBookmarkProvider,
            ISecurityEventBookmarkValidator bookmarkValidator)
            : this(runtimeRoot, watcherFactory, scheduler, bookmarkStore, tailBookmarkProvider, bookmarkValidator, true)
        {
        }

        internal SecurityEventSubscription(
            string runtimeRoot,
            ISecurityEventWatcherFactory watcherFactory,
            ISecurityEventRetryScheduler scheduler,
            ISecurityEventBookmarkStore bookmarkStore,
            ISecurityEventTailBookmarkProvider tailBookmarkProvider,
            ISecurityEventBookmarkValidator bookmarkValidator,
            bool secureBookmarkDirectory)
            : this(
                runtimeRoot,
                watcherFactory,
                scheduler,
                bookmarkStore,
                tailBookmarkProvider,
                bookmarkValidator,
                secureBookmarkDirectory,
                null)
        {
        }

        internal SecurityEventSubscription(
            string runtimeRoot,
            ISecurityEventWatcherFactory watcherFactory,
            ISecurityEventRetryScheduler scheduler,
            ISecurityEventBookmarkStore bookmarkStore,
            ISecurityEventTailBookmarkProvider tailBookmarkProvider,
            ISecurityEventBookmarkValidator bookmarkValidator,
            bool secureBookmarkDirectory,
            ISecurityEventLegacyBookmarkMigrator legacyBookmarkMigrator)
        {
            if (string.IsNullOrWhiteSpace(runtimeRoot)) throw new ArgumentException("Runtime root is required.", "runtimeRoot");
            if (!Path.IsPathRooted(runtimeRoot)) throw new ArgumentException("Runtime root must be absolute.", "runtimeRoot");
            if (watcherFactory == null) throw new ArgumentNullException("watcherFactory");
            if (scheduler == null) throw new ArgumentNullException("scheduler");

            // The root is made absolute and stripped of trailing separators, and the bookmark path
            // is derived from it; the check below rejects a root whose Runtime directory or
            // bookmark file would resolve outside it.
            this.runtimeRoot = CanonicalizeRoot(runtimeRoot);
            string runtimeDirectory = Path.GetFullPath(Path.Combine(this.runtimeRoot, "Runtime"));
            bookmarkPath = Path.GetFullPath(Path.Combine(runtimeDirectory, CanonicalBookmarkFileName));
            if (!string.Equals(Path.GetDirectoryName(bookmarkPath), runtimeDirectory, StringComparison.OrdinalIgnoreCase) ||
                !IsUnderRoot(runtimeDirectory, this.runtimeRoot))
            {
                throw new ArgumentException("Bookmark path escaped the runtime root.", "runtimeRoot");
            }
            this.watcherFactory = watcherFactory;
            this.scheduler = scheduler;
            // The default store reads this.bookmarkPath through the owner reference, so
            // bookmarkPath must already be set at this point.
            this.bookmarkStore = bookmarkStore ?? new OwnedFileSecurityEventBookmarkStore(this, secureBookmarkDirectory);
            this.tailBookmarkProvider = tailBookmarkProvider ?? new EventLogSecurityEventTailBookmarkProvider(
                new EventLogSecurityEventTailReaderFactory());
            // A caller-supplied store with no validator gets a no-op validator, and with no
            // migrator a no-op migrator; only the default file store is paired with event-log
            // validation and file-based legacy migration.
            this.bookmarkValidator = bookmarkValidator ?? (bookmarkStore == null
                ? (ISecurityEventBookmarkValidator)new EventLogSecurityEventBookmarkValidator()
                : new NoOpSecurityEventBookmarkValidator());
            this.legacyBookmarkMigrator = legacyBookmarkMigrator ?? (bookmarkStore == null
                ? (ISecurityEventLegacyBookmarkMigrator)new FileSecurityEventLegacyBookmarkMigrator(runtimeDirectory, secureBookmarkDirectory)
                : new NoOpSecurityEventLegacyBookmarkMigrator());
            // A new instance starts Stopped with a stop target of Stopped and no deferred stop
            // pending.
            state = SubscriptionState.Stopped;
            stopTarget = StopTargetState.Stopped;
            stopCompletionKind = StopCompletionKind.External;
        }

        internal string BookmarkPath { get { return bookmarkPath; } }

        public void Start(Action<string> eventCallback, Action<Exception> errorCallback)
        {
            if (eventCallback == null) throw new ArgumentNullException("eventCallback");
            if (errorCallback == null) throw new ArgumentNullException("errorCallback");

            long expectedGeneration;
            lock (sync)
            {
                if (state == SubscriptionState.Disposed) throw new ObjectDisposedException(typeof(SecurityEventSubscription).FullName);
                // A stop issued from inside a callback finishes later on a pool thread, so Start
                // waits for it here; when Start itself runs inside this instance's callback it
                // cannot wait, because that stop waits for the callback to return, so it falls
                // through and the Stopped check below throws.
                while (state == SubscriptionState.Stopping &&
                       stopCompletionKind == StopCompletionKind.DeferredCallback &&
                       !ReferenceEquals(executingCallback, this))
                {
                    Monitor.Wait(sync);
                }
                if (state == SubscriptionState.Disposed) throw new ObjectDisposedException(typeof(SecurityEventSubscription).FullName);
                if (state != SubscriptionState.Stopped) throw new InvalidOperationException("Security event subscription is active or stopping.");
                state = SubscriptionState.Starting;
                retryAttempt = 0;
                onEventXml = eventCallback;
                onError = errorCallback;
                // The new generation makes retries, records and cleanup left over from any earlier
                // run stale.
                generation++;
                expectedGeneration = generation;
            }

            // Coded failures while loading or capturing the bookmark are reported through
            // errorCallback and retried on the backoff schedule instead of being thrown to the
            // caller; only exceptions classed as fatal escape.
            InitialBookmarkPosition position;
            try { position = LoadOrCaptureInitialBookmark(expectedGeneration); }
            catch (SecurityEventSubscriptionException error)
            {
                ReportError(expectedGeneration, error);
                ScheduleReconnect(expectedGeneration);
                return;
            }
            TryCreateWatcher(expectedGeneration, position);
        }

        public void Stop()
        {
            StopCore(false);
        }

        public void Dispose()
        {
            StopCore(true);
        }

        /// <summary>
        /// Uses two passes: the first, under sync alone, settles the cases that need no teardown;
        /// the second retakes the state under bookmarkCommitGate and sync because it may have
        /// changed between the locks, then detaches everything into a StopWork.
        /// </summary>
        private void StopCore(bool permanently)
        {
            StopWork work = null;
            StopWork deferredWorkToRegister = null;
            WatcherLease capturedExecutingWatcherCallback = null;
            bool deferCleanupUntilCallback = false;
            bool waitForStop;
            lock (sync)
            {
                // A stop is already running: a Dispose raises its target so it ends as Disposed,
                // and the caller waits for it, except inside this instance's callback, where
                // waiting would never end because the running stop waits for that callback.
                if (state == SubscriptionState.Stopping)
                {
                    if (permanently) stopTarget = StopTargetState.Disposed;
                    if (ReferenceEquals(executingCallback, this)) return;
                    waitForStop = true;
                }
                else
                {
                    waitForStop = false;
                    if (state == SubscriptionState.Disposed) return;
                    // Disposing a stopped instance needs no teardown, so it only marks the
                    // instance Disposed.
                    if (permanently && state == SubscriptionState.Stopped)
                    {
                        state = SubscriptionState.Disposed;
                        return;
                    }
                    if (state == SubscriptionState.Stopped) return;
                }
            }
            if (waitForStop)
            {
                WaitForStopCompletion();
                return;
            }
            // Lock order is bookmarkCommitGate then sync, the same as in
            // LoadOrCaptureInitialBookmark, so a stop waits for an anchor save in progress and
            // that save's IsActive check then sees the stop.
            lock (bookmarkCommitGate)
            {
                lock (sync)
                {
                    if (state == SubscriptionState.Stopping)
                    {
                        if (permanently) stopTarget = StopTargetState.Disposed;
                        if (ReferenceEquals(executingCallback, this)) return;
                        waitForStop = true;
                    }
                    else if (state == SubscriptionState.Disposed)
                    {
                        return;
                    }
                    else if (state == SubscriptionState.Stopped)
                    {
                        if (permanently) state = SubscriptionState.Disposed;
                        return;
                    }
                    else
                    {
                        waitForStop = false;
                        stopTarget = permanently ? StopTargetState.Disposed : StopTargetState.Stopped;
                        state = SubscriptionState.Stopping;
                        // Drops any unsaved anchor of the run being stopped, then raises the
                        // generation so the stopped run's callbacks, retries and cleanup reporters
                        // find themselves stale.
                        ClearPendingInitialAnchor(generation);
                        generation++;
                        WatcherLease activeWatcher = watcher;
                        watcher = null;
                        WatcherLease cleanupWatcher = watcherPendingCleanup;
                        watcherPendingCleanup = null;
                        ReconnectRequest retry = reconnectRequest;
                        reconnectRequest = null;
                        // The error callback is captured before both callbacks are cleared, so
                        // cleanup errors raised during the stop can still be reported through it.
                        Action<Exception> reporter = onError;
                        onEventXml = null;
                        onError = null;
                        work = new StopWork(activeWatcher, cleanupWatcher, retry, reporter);
                        // Inside this instance's callback the callbacksInFlight wait would never
                        // finish, since this thread's callback is counted, so the work is parked
                        // and the state stays Stopping until CompleteDeferredStopIfReady runs it.
                        deferCleanupUntilCallback = ReferenceEquals(executingCallback, this);
                        if (deferCleanupUntilCallback)
                        {
                            stopCompletionKind = StopCompletionKind.DeferredCallback;
                            deferredStopWork = work;
                            deferredWatcherCallbackOwnersExited = false;
                            deferredWorkToRegister = work;
                            capturedExecutingWatcherCallback = executingWatcherCallback;
                            work = null;
                        }
                    }
                }
            }
            if (waitForStop)
            {
                WaitForStopCompletion();
                return;
            }
            if (deferredWorkToRegister != null)
            {
                // When the executing watcher can defer, the acknowledgement is sent once its
                // callback owners exit; otherwise it is sent now, leaving callbacksInFlight as the
                // only condition on the parked work.
                bool watcherOccupantRegistered = capturedExecutingWatcherCallback != null &&
                    capturedExecutingWatcherCallback.TryDeferCleanupUntilCallbackOwnersExit(delegate
                    {
                        AcknowledgeWatcherCallbackOwnersExit(deferredWorkToRegister);
                    });
                if (!watcherOccupantRegistered)
                {
                    AcknowledgeWatcherCallbackOwnersExit(deferredWorkToRegister);
                }
            }
            // On the ordinary path the watcher, pending watcher and retry ticket are torn down
            // first, then callbacks are drained; the finally completes the stop and wakes waiters
            // even if cleanup throws, while a parked stop has a null work and is completed by the
            // pool thread instead.
            try
            {
                ExecuteStopWork(work);
                if (!deferCleanupUntilCallback)
                {
                    lock (sync)
                    {
                        while (callbacksInFlight > 0) Monitor.Wait(sync);
                    }
                }
            }
            finally
            {
                if (work != null) CompleteStoppingState();
            }
        }

        /// <summary>
        /// Blocks until CompleteStoppingState moves the state off Stopping and pulses sync.
        /// </summary>
        private void WaitForStopCompletion()
        {
            lock (sync)
            {
                while (state == SubscriptionState.Stopping) Monitor.Wait(sync);
            }
        }

        /// <summary>
        /// Called from Start and Retry with the generation current when the attempt began; it
        /// creates a watcher, publishes it only if that generation still holds, starts it, and on
        /// any exception detaches and cleans it up, reports a coded error and schedules a
        /// reconnect.
        /// </summary>
        private void TryCreateWatcher(long expectedGeneration, InitialBookmarkPosition bookmark)
        {
            if (!IsActive(expectedGeneration)) return;
            WatcherLease newWatcher = null;
            try
            {
                // Both kinds of initial position ask for existing events; the empty baseline
                // passes no bookmark XML, a stored or captured anchor passes its XML.
                var request = new SecurityEventWatcherRequest(
                    SecurityLogName,
                    SecurityAuditQuery,
                    false,
                    bookmark.ReadExistingEvents,
                    bookmark.BookmarkXml);
                ISecurityEventWatcher created = watcherFactory.Create(request);
                if (created == null) throw new InvalidOperationException("Watcher factory returned null.");
                newWatcher = new WatcherLease(created);
                bool publish;
                // Creation ran outside the lock, so a stop or fault may have moved the generation
                // on; a watcher created for an outdated generation is cleaned up at once and never
                // started.
                lock (sync)
                {
                    publish = IsOperatingState(state) && generation == expectedGeneration;
                    if (publish)
                    {
                        watcher = newWatcher;
                        state = SubscriptionState.Starting;
                    }
                }
                if (!publish)
                {
                    newWatcher.Cleanup(CreateActiveCleanupReporter(expectedGeneration));
                    return;
                }
                WatcherLease callbackWatcher = newWatcher;
                // Fails when a stop or fault has already claimed cleanup of this lease after it
                // was published, in which case the watcher is never started.
                if (!newWatcher.TryBeginStart()) return;
                try
                {
                    // Each delegate records its lease in executingWatcherCallback for the call and
                    // restores the previous value afterwards, so nested or reused threads see the
                    // right lease.
                    newWatcher.Value.Start(
                        delegate(ISecurityEventRecord record)
                        {
                            WatcherLease previousWatcher = executingWatcherCallback;
                            executingWatcherCallback = callbackWatcher;
                            try { HandleRecord(expectedGeneration, callbackWatcher, record); }
                            finally { executingWatcherCallback = previousWatcher; }
                        },
                        delegate(Exception error)
                        {
                            WatcherLease previousWatcher = executingWatcherCallback;
                            executingWatcherCallback = callbackWatcher;
                            try { HandleWatcherError(expectedGeneration, callbackWatcher, error); }
                            finally { executingWatcherCallback = previousWatcher; }
                        });
                    // CompleteStart runs on both the success and throw paths, so a Cleanup waiting
                    // on startInProgress is released even when Start fails.
                    newWatcher.CompleteStart();
                }
                catch
                {
                    newWatcher.CompleteStart();
                    throw;
                }
                // Moves to Running and resets the backoff only if this watcher is still the
                // published one and no stop has begun during Start.
                lock (sync)
                {
                    if (generation == expectedGeneration && ReferenceEquals(watcher, newWatcher) &&
                        state != SubscriptionState.Stopping && state != SubscriptionState.Disposed)
                    {
                        state = SubscriptionState.Running;
                        retryAttempt = 0;
                    }
                }
            }
            catch (Exception error)
            {
                // A missing-bookmark failure also marks this generation for reanchoring, so the
                // retry, which keeps the same generation, captures a fresh tail instead of failing
                // again on the same stored bookmark.
                bool missingBookmark = IsBookmarkMissingFailure(error);
                lock (sync)
                {
                    // Unpublishes the watcher only if this attempt had published it; a newer
                    // watcher installed in between is left alone.
                    if (ReferenceEquals(watcher, newWatcher)) watcher = null;
                    if (IsOperatingState(state) && generation == expectedGeneration)
                    {
                        state = SubscriptionState.Reconnecting;
                        if (missingBookmark)
                        {
                            forceBookmarkReanchor = true;
                            forceBookmarkReanchorGeneration = expectedGeneration;
                        }
                    }
                }
                if (newWatcher != null) newWatcher.Cleanup(CreateActiveCleanupReporter(expectedGeneration));
                if (missingBookmark)
                {
                    ReportError(
                        expectedGeneration,
                        Failure(
                            "USB-AUDIT-SUBSCRIPTION-BOOKMARK-GAP",
                            "安全审核书签已过期或日志已清除，将显式重新建立订阅边界。"));
                }
                else
                {
                    ReportError(
                        expectedGeneration,
                        Failure("USB-AUDIT-SUBSCRIPTION-CREATE", "无法创建 Windows 安全审核订阅，将按退避计划重试。"));
                }
                ScheduleReconnect(expectedGeneration);
            }
        }

        /// <summary>
        /// Runs on the watcher's thread for each record: it claims a delivery sequence, waits its
        /// turn, delivers the XML, then reads, validates and saves the record's bookmark; any
        /// failure after the claim faults the watcher, so the saved bookmark stays at the last
        /// record that completed every step.
        /// </summary>
        private void HandleRecord(long expectedGeneration, WatcherLease sourceWatcher, ISecurityEventRecord record)
        {
            // A null record is reported but does not fault the watcher and takes no sequence
            // number.
            if (record == null)
            {
                ReportError(expectedGeneration, Failure("USB-AUDIT-SUBSCRIPTION-RECORD-INVALID", "Windows 安全审核订阅返回了空事件记录。"));
                return;
            }
            Action<string> eventCallback;
            Action<Exception> errorCallback;
            long deliverySequence;
            // A record from an old generation or a replaced watcher is disposed without delivery
            // or a sequence number.
            if (!BeginEventCallback(expectedGeneration, sourceWatcher, out eventCallback, out errorCallback, out deliverySequence))
            {
                try { record.Dispose(); } catch { }
                return;
            }
            // Marks this thread as inside a callback so a Stop called from eventCallback defers
            // its teardown instead of waiting on itself.
            SecurityEventSubscription previousCallback = executingCallback;
            executingCallback = this;
            try
            {
                // Records may arrive on several threads; each waits until every earlier sequence
                // number has completed, so events and their bookmark saves happen in acceptance
                // order.
                try { WaitForDeliveryTurn(deliverySequence); }
                catch (Exception error)
                {
                    if (SecurityEventExceptionPolicy.IsFatal(error)) { throw; }
                    FaultWatcher(expectedGeneration, sourceWatcher,
                        Failure("USB-AUDIT-SUBSCRIPTION-DELIVERY-WAIT", "安全审核事件排序等待中断，订阅将重新连接。"),
                        false);
                    return;
                }
                // Re-checks after the wait: if a stop or fault happened meanwhile, the record is
                // not delivered, though the finally still releases its turn.
                if (!IsCurrentWatcher(expectedGeneration, sourceWatcher)) return;
                string xml;
                try
                {
                    xml = record.ToXml();
                    if (string.IsNullOrEmpty(xml)) throw new InvalidOperationException("Event XML was empty.");
                }
                catch (Exception)
                {
                    FaultWatcher(expectedGeneration, sourceWatcher,
                        Failure("USB-AUDIT-SUBSCRIPTION-RECORD-XML", "无法读取 Windows 安全审核事件。"),
                        false);
                    return;
                }
                // If the callback throws, the bookmark is not advanced, so after reconnecting the
                // subscription resumes from the previously saved bookmark.
                try { eventCallback(xml); }
                catch (Exception)
                {
                    FaultWatcher(expectedGeneration, sourceWatcher,
                        Failure("USB-AUDIT-SUBSCRIPTION-CALLBACK", "审核事件交付失败，书签未推进。"),
                        false);
                    return;
                }
                // A Stop or fault raised during the callback makes this record stale, and its
                // bookmark is then not saved.
                if (!IsCurrentWatcher(expectedGeneration, sourceWatcher)) return;
                string nextBookmark;
                try
                {
                    // The record's bookmark is validated before saving, so a malformed bookmark
                    // never reaches the store.
                    nextBookmark = record.GetBookmarkXml();
                    ValidateBookmark(nextBookmark);
                }
                catch (Exception)
                {
                    FaultWatcher(expectedGeneration, sourceWatcher,
                        Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-READ", "事件已交付，但无法读取安全书签。"),
                        false);
                    return;
                }
                try
                {
                    SaveBookmarkState(SecurityEventBookmarkState.Bookmark(nextBookmark));
                }
                catch (Exception)
                {
                    FaultWatcher(expectedGeneration, sourceWatcher,
                        Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-WRITE", "事件已交付，但无法安全保存书签。"),
                        false);
                    return;
                }
            }
            finally
            {
                // Dispose errors go straight to the captured error callback with no generation
                // check; CompleteDeliveryTurn then always runs so later sequence numbers are not
                // blocked, and EndCallback always runs so stop can drain.
                try
                {
                    record.Dispose();
                }
                catch (Exception)
                {
                    SafeInvokeCapturedError(errorCallback,
                        Failure("USB-AUDIT-SUBSCRIPTION-RECORD-DISPOSE",
                            "安全审核事件已处理，但事件记录资源释放失败。"));
                }
                finally
                {
                    try { CompleteDeliveryTurn(deliverySequence); }
                    finally
                    {
                        try { EndCallback(); }
                        finally { executingCallback = previousCallback; }
                    }
                }
            }
        }

        /// <summary>
        /// An error about a missing bookmark faults with reanchoring forced; any other watcher
        /// error faults and reconnects from the stored bookmark.
        /// </summary>
        private void HandleWatcherError(long expectedGeneration, WatcherLease sourceWatcher, Exception exception)
        {
            if (IsBookmarkMissingFailure(exception))
            {
                FaultWatcher(
                    expectedGeneration,
                    sourceWatcher,
                    Failure(
                        "USB-AUDIT-SUBSCRIPTION-BOOKMARK-GAP",
                        "安全审核书签对应的事件已不可用，将显式重新建立订阅边界。"),
                    true);
                return;
            }
            FaultWatcher(expectedGeneration, sourceWatcher,
                Failure("USB-AUDIT-SUBSCRIPTION-WATCHER", "Windows 安全审核订阅中断，将按退避计划重连。"), false);
        }

        /// <summary>
        /// Acts only for the currently published watcher: it detaches the lease into
        /// watcherPendingCleanup for Retry or StopCore to clean, since this runs inside the
        /// watcher's own callback, then raises the generation so records from this watcher still
        /// waiting fail their currency checks.
        /// </summary>
        private void FaultWatcher(
            long expectedGeneration,
            WatcherLease sourceWatcher,
            Exception failure,
            bool forceReanchor = false)
        {
            long errorGeneration;
            lock (sync)
            {
                if (!IsOperatingState(state) || generation != expectedGeneration || !ReferenceEquals(watcher, sourceWatcher)) return;
                watcher = null;
                watcherPendingCleanup = sourceWatcher;
                state = SubscriptionState.Reconnecting;
                generation++;
                errorGeneration = generation;
                // The reanchor flag is tied to the new generation, which the reconnect scheduled
                // below carries, so only that retry ignores the stored bookmark.
                if (forceReanchor)
                {
                    forceBookmarkReanchor = true;
                    forceBookmarkReanchorGeneration = errorGeneration;
                }
            }
            ReportError(errorGeneration, failure);
            ScheduleReconnect(errorGeneration);
        }

        /// <summary>
        /// Example: after two failed attempts in one outage, retryAttempt goes 0 then 1 and the
        /// delays are 1 s then 2 s; a call for a stale generation, a non-operating state, or while
        /// a request is already pending does nothing.
        /// </summary>
        private void ScheduleReconnect(long expectedGeneration)
        {
            TimeSpan delay;
            ReconnectRequest request;
            lock (sync)
            {
                if (!IsOperatingState(state) || generation != expectedGeneration || reconnectRequest != null) return;
                int index = Math.Min(retryAttempt, RetrySeconds.Length - 1);
                delay = TimeSpan.FromSeconds(RetrySeconds[index]);
                // Stops counting at int.MaxValue so the increment cannot overflow; the index is
                // already clamped to the array.
                if (retryAttempt < int.MaxValue) retryAttempt++;
                state = SubscriptionState.Reconnecting;
                request = new ReconnectRequest(expectedGeneration, delay);
                reconnectRequest = request;
            }
            DispatchReconnect(request);
        }

        /// <summary>
        /// Calls the scheduler outside the lock; if it throws, the error is reported and a timer
        /// scheduler is tried instead, and if that also throws, only a second error is reported and
        /// no retry remains scheduled.
        /// </summary>
        private void DispatchReconnect(ReconnectRequest request)
        {
            IDisposable ticket = null;
            SecurityEventSubscription previousScheduler = dispatchingScheduler;
            dispatchingScheduler = this;
            try
            {
                ticket = scheduler.Schedule(request.Delay, delegate { QueueRetry(request); });
            }
            catch (Exception)
            {
                ReportError(request.Generation,
                    Failure("USB-AUDIT-SUBSCRIPTION-SCHEDULER", "无法安排安全审核订阅重连。"));
                try { ticket = new TimerSecurityEventRetryScheduler().Schedule(request.Delay, delegate { QueueRetry(request); }); }
                catch (Exception) { ReportError(request.Generation, Failure("USB-AUDIT-SUBSCRIPTION-SCHEDULER-FALLBACK", "安全审核订阅备用重连调度失败，订阅健康状态不可用。")); }
            }
            finally { dispatchingScheduler = previousScheduler; }

            // The ticket is kept only if the request is still current, has not already fired and a
            // ticket exists; a ticket for a superseded or already-fired request is disposed here
            // so its timer is released.
            bool ticketRetained;
            lock (sync)
            {
                ticketRetained = ReferenceEquals(reconnectRequest, request) && !request.RetryQueued &&
                    ticket != null;
                if (ticketRetained) request.Ticket = ticket;
            }
            if (!ticketRetained) DisposeRetry(ticket);
        }

        /// <summary>
        /// RetryQueued makes a request run at most once even if the scheduler fires it more than
        /// once.
        /// </summary>
        private void QueueRetry(ReconnectRequest request)
        {
            lock (sync)
            {
                if (!ReferenceEquals(reconnectRequest, request) || request.RetryQueued) return;
                request.RetryQueued = true;
            }
            // A retry fired synchronously from inside Schedule is queued to the thread pool so it
            // does not run while DispatchReconnect still has work left.
            if (ReferenceEquals(dispatchingScheduler, this))
            {
                ThreadPool.QueueUserWorkItem(delegate { Retry(request); });
            }
            else
            {
                Retry(request);
            }
        }

        /// <summary>
        /// Claims the request under the lock, disposes its ticket and cleans up the faulted watcher
        /// outside it, then re-checks that no stop or new fault arrived during cleanup before
        /// moving to Starting and rebuilding the watcher.
        /// </summary>
        private void Retry(ReconnectRequest request)
        {
            WatcherLease cleanupWatcher;
            IDisposable retryTicket;
            lock (sync)
            {
                if (!ReferenceEquals(reconnectRequest, request) || !IsOperatingState(state) || generation != request.Generation)
                {
                    return;
                }
                reconnectRequest = null;
                retryTicket = request.Ticket;
                cleanupWatcher = watcherPendingCleanup;
            }
            DisposeRetry(retryTicket);
            // Errors from this cleanup are reported only while the request's generation is
            // current; the lease keeps undelivered ones for a later caller.
            if (cleanupWatcher != null) cleanupWatcher.Cleanup(CreateActiveCleanupReporter(request.Generation));
            lock (sync)
            {
                if (state != SubscriptionState.Reconnecting || generation != request.Generation ||
                    !ReferenceEquals(watcherPendingCleanup, cleanupWatcher))
                {
                    return;
                }
                watcherPendingCleanup = null;
                state = SubscriptionState.Starting;
            }
            InitialBookmarkPosition position;
            try { position = LoadOrCaptureInitialBookmark(request.Generation); }
            catch (SecurityEventSubscriptionException error)
            {
                ReportError(request.Generation, error);
                ScheduleReconnect(request.Generation);
                return;
            }
            TryCreateWatcher(request.Generation, position);
        }
        /// <summary>
        /// Under one lock: checks the record's watcher is current, counts a callback in flight,
        /// copies both callbacks so a Stop clearing the fields cannot null them mid-delivery, and
        /// takes the next sequence number.
        /// </summary>
        private bool BeginEventCallback(
            long expectedGeneration,
            WatcherLease sourceWatcher,
            out Action<string> callback,
            out Action<Exception> errorCallback,
            out long deliverySequence)
        {
            lock (sync)
            {
                if (!IsOperatingState(state) || generation != expectedGeneration || !ReferenceEquals(watcher, sourceWatcher))
                {
                    callback = null;
                    errorCallback = null;
                    deliverySequence = 0;
                    return false;
                }
                callbacksInFlight++;
                callback = onEventXml;
                errorCallback = onError;
                deliverySequence = nextDeliverySequence++;
                return true;
            }
        }

        /// <summary>
        /// Exceptions thrown by the caller's error handler are swallowed so they cannot interrupt
        /// the record's cleanup chain.
        /// </summary>
        private static void SafeInvokeCapturedError(Action<Exception> callback, Exception exception)
        {
            try { callback(exception); }
            catch { }
        }

        /// <summary>
        /// Example: records given sequences 4, 5 and 6 on three threads; 6 and 5 block here until 4
        /// completes, then 5 proceeds, then 6.
        /// </summary>
        private void WaitForDeliveryTurn(long deliverySequence)
        {
            lock (deliveryOrderSync)
            {
                while (deliverySequence != nextSequenceToProcess)
                {
                    Monitor.Wait(deliveryOrderSync);
                }
            }
        }

        /// <summary>
        /// Example: with nextSequenceToProcess at 4, completing 5 first only adds 5 to the set;
        /// completing 4 then removes 4 and 5 in turn and leaves the counter at 6; PulseAll wakes
        /// every waiter to compare its own number.
        /// </summary>
        private void CompleteDeliveryTurn(long deliverySequence)
        {
            lock (deliveryOrderSync)
            {
                completedDeliverySequences.Add(deliverySequence);
                while (completedDeliverySequences.Remove(nextSequenceToProcess))
                {
                    nextSequenceToProcess++;
                }
                Monitor.PulseAll(deliveryOrderSync);
            }
        }

        private void ReportError(long expectedGeneration, Exception exception)
        {
            TryReportError(expectedGeneration, exception);
        }

        /// <summary>
        /// Reports only while operating, for the current generation, with a callback set, and
        /// counts the call as in flight so stop waits for it; the result tells a cleanup reporter
        /// whether the error was actually delivered.
        /// </summary>
        private bool TryReportError(long expectedGeneration, Exception exception)
        {
            Action<Exception> callback;
            lock (sync)
            {
                if (!IsOperatingState(state) || generation != expectedGeneration || onError == null) return false;
                callbacksInFlight++;
                callback = onError;
            }
            SecurityEventSubscription previousCallback = executingCallback;
            executingCallback = this;
            try { callback(exception); }
            catch { }
            finally
            {
                executingCallback = previousCallback;
                EndCallback();
            }
            return true;
        }

        /// <summary>
        /// Wakes StopCore when the last callback ends, then lets a parked stop proceed if its other
        /// condition is also met.
        /// </summary>
        private void EndCallback()
        {
            lock (sync)
            {
                callbacksInFlight--;
                if (callbacksInFlight == 0) Monitor.PulseAll(sync);
            }
            CompleteDeferredStopIfReady();
        }

        /// <summary>
        /// Ignores an acknowledgement for stop work that has already run or been replaced.
        /// </summary>
        private void AcknowledgeWatcherCallbackOwnersExit(StopWork expectedWork)
        {
            lock (sync)
            {
                if (!ReferenceEquals(deferredStopWork, expectedWork)) return;
                deferredWatcherCallbackOwnersExited = true;
            }
            CompleteDeferredStopIfReady();
        }

        /// <summary>
        /// The work is claimed under the lock so only one caller runs it, and it runs on a pool
        /// thread so the thread finishing the last callback does not itself tear down the watcher.
        /// </summary>
        private void CompleteDeferredStopIfReady()
        {
            StopWork work;
            lock (sync)
            {
                if (deferredStopWork == null || callbacksInFlight != 0 || !deferredWatcherCallbackOwnersExited) return;
                work = deferredStopWork;
                deferredStopWork = null;
                deferredWatcherCallbackOwnersExited = false;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { ExecuteStopWork(work); }
                finally { CompleteStoppingState(); }
            });
        }

        /// <summary>
        /// Used after stop has cleared onError: it reports through the callback captured at stop,
        /// marks the thread as inside a callback, and returns true so every failure counts as
        /// delivered.
        /// </summary>
        private CleanupErrorReporter CreateStoppedCleanupReporter(Action<Exception> callback)
        {
            if (callback == null) return null;
            return delegate(Exception exception)
            {
                SecurityEventSubscription previousCallback = executingCallback;
                executingCallback = this;
                try { callback(exception); }
                catch { }
                finally { executingCallback = previousCallback; }
                return true;
            };
        }

        /// <summary>
        /// Returns false once the generation has moved on or the subscription is no longer
        /// operating, leaving the failure stored in the lease for a later caller.
        /// </summary>
        private CleanupErrorReporter CreateActiveCleanupReporter(long expectedGeneration)
        {
            return delegate(Exception exception)
            {
                return TryReportError(expectedGeneration, exception);
            };
        }

        /// <summary>
        /// Chooses Disposed or Stopped from the stop target, clears the deferred marker that Start
        /// waits on, and wakes every waiter.
        /// </summary>
        private void CompleteStoppingState()
        {
            lock (sync)
            {
                state = stopTarget == StopTargetState.Disposed ? SubscriptionState.Disposed : SubscriptionState.Stopped;
                stopCompletionKind = StopCompletionKind.External;
                Monitor.PulseAll(sync);
            }
        }

        private bool IsActive(long expectedGeneration)
        {
            lock (sync) return IsOperatingState(state) && generation == expectedGeneration;
        }

        private bool IsCurrentWatcher(long expectedGeneration, WatcherLease sourceWatcher)
        {
            lock (sync) return IsOperatingState(state) && generation == expectedGeneration && ReferenceEquals(watcher, sourceWatcher);
        }

        /// <summary>
        /// Starting, Running and Reconnecting are the operating states; Stopped, Stopping and
        /// Disposed are not.
        /// </summary>
        private static bool IsOperatingState(SubscriptionState value)
        {
            return value == SubscriptionState.Starting || value == SubscriptionState.Running || value == SubscriptionState.Reconnecting;
        }

        /// <summary>
        /// Only event-log operation failures whose kind is Missing count as a missing bookmark.
        /// </summary>
        private static bool IsBookmarkMissingFailure(Exception exception)
        {
            var eventLogException = exception as WindowsEventLogOperationException;
            return eventLogException != null &&
                eventLogException.Kind == SecurityEventBookmarkValidationKind.Missing;
        }

        /// <summary>
        /// Order: a stored bookmark is used unless reanchoring is forced; an empty baseline needs
        /// no check, a stored bookmark is checked against the log, and a Missing result is reported
        /// as a gap and falls through to capturing and saving a new tail anchor, reusing an unsaved
        /// anchor from the same generation first.
        /// </summary>
        private InitialBookmarkPosition LoadOrCaptureInitialBookmark(long expectedGeneration)
        {
            SecurityEventBookmarkState existing = LoadBookmark();
            if (existing != null && !MustForceBookmarkReanchor(expectedGeneration))
            {
                if (existing.Kind == SecurityEventBookmarkStateKind.EmptyBaseline)
                {
                    lock (bookmarkCommitGate)
                    {
                        // Each return re-checks IsActive under the commit gate; a stopped or
                        // superseded generation gets Empty, and TryCreateWatcher then returns at
                        // its own IsActive check without creating anything.
                        if (!IsActive(expectedGeneration)) return InitialBookmarkPosition.Empty;
                        ClearPendingInitialAnchor(expectedGeneration);
                        return InitialBookmarkPosition.Empty;
                    }
                }
                try
                {
                    ValidatePersistedBookmark(existing.BookmarkXml);
                    lock (bookmarkCommitGate)
                    {
                        if (!IsActive(expectedGeneration)) return InitialBookmarkPosition.Empty;
                        ClearPendingInitialAnchor(expectedGeneration);
                        return InitialBookmarkPosition.FromBookmark(existing.BookmarkXml);
                    }
                }
                catch (SecurityEventSubscriptionException)
                {
                    throw;
                }
                catch (Exception error)
                {
                    if (SecurityEventExceptionPolicy.IsFatal(error)) throw;
                    ReportError(
                        expectedGeneration,
                        Failure(
                            "USB-AUDIT-SUBSCRIPTION-BOOKMARK-GAP",
                            "安全审核书签已过期或日志已清除，将显式重新建立订阅边界。"));
                }
            }

            lock (bookmarkCommitGate)
            {
                if (!IsActive(expectedGeneration)) return InitialBookmarkPosition.Empty;
                // An anchor captured earlier in this generation whose save failed is reused rather
                // than captured again.
                existing = pendingInitialAnchorGeneration == expectedGeneration
                    ? pendingInitialAnchor
                    : null;
            }
            if (existing == null)
            {
                // Capture outside the active-state lock so Stop can acquire
                // the subscription lock without waiting for a remote query.
                try
                {
                    // A null tail means no position to anchor on and is stored as an empty
                    // baseline; any other tail must pass ValidateBookmark.
                    string xml = tailBookmarkProvider.CaptureTailBookmarkXml();
                    if (xml == null)
                    {
                        existing = SecurityEventBookmarkState.EmptyBaseline();
                    }
                    else
                    {
                        ValidateBookmark(xml);
                        existing = SecurityEventBookmarkState.Bookmark(xml);
                    }
                }
                catch (SecurityEventSubscriptionException error)
                {
                    // Anchor-coded failures pass through unchanged, while other coded failures,
                    // such as a tail bookmark failing validation, are recoded as ANCHOR-BOOKMARK.
                    if (error.Code.StartsWith("USB-AUDIT-SUBSCRIPTION-ANCHOR-", StringComparison.Ordinal)) throw;
                    throw Failure("USB-AUDIT-SUBSCRIPTION-ANCHOR-BOOKMARK", "安全日志尾部书签无效，订阅未启动。");
                }
                catch (Exception) { throw Failure("USB-AUDIT-SUBSCRIPTION-ANCHOR-CAPTURE", "无法捕获安全日志当前尾部书签，订阅未启动。"); }
            }
            lock (bookmarkCommitGate)
            {
                if (!IsActive(expectedGeneration)) return InitialBookmarkPosition.Empty;
                // The tail was captured without the gate, so another attempt of this generation
                // may have stored its anchor meanwhile; that one is kept so every attempt of the
                // generation saves the same anchor.
                if (pendingInitialAnchorGeneration == expectedGeneration &&
                    pendingInitialAnchor != null)
                {
                    existing = pendingInitialAnchor;
                }
                else
                {
                    pendingInitialAnchorGeneration = expectedGeneration;
                    pendingInitialAnchor = existing;
                }
                // If the save throws, the clear calls below are skipped, so the pending anchor and
                // any reanchor flag survive for the retry in this generation.
                try { SaveBookmarkState(existing); }
                catch (Exception) { throw Failure("USB-AUDIT-SUBSCRIPTION-ANCHOR-SAVE", "无法在启动订阅前持久化安全日志尾部书签。"); }
                ClearPendingInitialAnchor(expectedGeneration);
                ClearForcedBookmarkReanchor(expectedGeneration);
                return existing.Kind == SecurityEventBookmarkStateKind.EmptyBaseline
                    ? InitialBookmarkPosition.Empty
                    : InitialBookmarkPosition.FromBookmark(existing.BookmarkXml);
            }
        }

        /// <summary>
        /// Maps the validator's result: null or Unavailable throws a coded failure, which keeps the
        /// bookmark; Missing throws a plain exception so the caller's general catch treats it as a
        /// gap; any kind other than Valid is also coded.
        /// </summary>
        private void ValidatePersistedBookmark(string bookmarkXml)
        {
            SecurityEventBookmarkValidationResult result = bookmarkValidator.Validate(bookmarkXml);
            if (result == null || result.Kind == SecurityEventBookmarkValidationKind.Unavailable)
            {
                throw Failure(
                    "USB-AUDIT-SUBSCRIPTION-BOOKMARK-UNAVAILABLE",
                    "暂时无法验证安全审核书签；已保留现有书签并等待重试。");
            }
            if (result.Kind == SecurityEventBookmarkValidationKind.Missing)
            {
                throw new InvalidOperationException("The persisted event-log bookmark is missing.");
            }
            if (result.Kind != SecurityEventBookmarkValidationKind.Valid)
            {
                throw Failure(
                    "USB-AUDIT-SUBSCRIPTION-BOOKMARK-UNAVAILABLE",
                    "安全审核书签验证返回了未知状态；已保留现有书签并等待重试。");
            }
        }

        private bool MustForceBookmarkReanchor(long expectedGeneration)
        {
            lock (sync)
            {
                return forceBookmarkReanchor &&
                    forceBookmarkReanchorGeneration == expectedGeneration;
            }
        }

        /// <summary>
        /// Clears the flag only for the generation that set it, so a flag raised for a newer
        /// generation survives.
        /// </summary>
        private void ClearForcedBookmarkReanchor(long expectedGeneration)
        {
            lock (sync)
            {
                if (forceBookmarkReanchorGeneration != expectedGeneration) return;
                forceBookmarkReanchor = false;
                forceBookmarkReanchorGeneration = 0;
            }
        }

        /// <summary>
        /// Has no lock of its own; every caller holds bookmarkCommitGate, which guards both fields.
        /// </summary>
        private void ClearPendingInitialAnchor(long expectedGeneration)
        {
            if (pendingInitialAnchorGeneration != expectedGeneration) return;
            pendingInitialAnchor = null;
            pendingInitialAnchorGeneration = 0;
        }

        /// <summary>
        /// Loads the stored state, passes it through the legacy migrator, and maps failures to
        /// coded errors; a null result means no stored state, while a non-null state must pass the
        /// shape check and, when it holds a bookmark, ValidateBookmark.
        /// </summary>
        private SecurityEventBookmarkState LoadBookmark()
        {
            SecurityEventBookmarkState value;
            try
            {
                value = bookmarkStore.Load();
                value = legacyBookmarkMigrator.Migrate(bookmarkStore, value);
            }
            catch (SecurityEventSubscriptionException) { throw; }
            catch (System.Runtime.Serialization.SerializationException) { throw Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-CORRUPT", "安全审核书签状态已损坏，订阅已隔离。"); }
            catch (Exception error)
            {
                if (SecurityEventExceptionPolicy.IsFatal(error)) throw;
                throw Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-READ", "无法安全读取审核书签，订阅已隔离。");
            }
            string stateError = GetBookmarkStateError(value);
            if (value != null && stateError != null) throw Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-CORRUPT", "安全审核书签状态无效，订阅已隔离。");
            if (value != null && value.Kind == SecurityEventBookmarkStateKind.Bookmark) ValidateBookmark(value.BookmarkXml);
            return value;
        }

        /// <summary>
        /// Checks in order: blank, over 64 KiB of UTF-8, any DOCTYPE text, then a parse with DTDs
        /// prohibited, no resolver and no entity expansion; the first element must be BookmarkList
        /// and some later element must be named Bookmark, so "&lt;BookmarkList/&gt;" is rejected as
        /// corrupt.
        /// </summary>
        internal static void ValidateBookmark(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) throw Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-EMPTY", "安全审核书签为空，订阅已隔离。");
            if (Encoding.UTF8.GetByteCount(xml) > MaximumBookmarkBytes) throw Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-TOO-LARGE", "安全审核书签超过 64 KiB 上限，订阅已隔离。");
            if (xml.IndexOf("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-UNSAFE", "安全审核书签包含禁止的 DTD，订阅已隔离。");
            }
            try
            {
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaximumBookmarkBytes,
                    MaxCharactersFromEntities = 0
                };
                bool root = false;
                bool bookmark = false;
                using (var text = new StringReader(xml)) using (XmlReader reader = XmlReader.Create(text, settings))
                {
                    while (reader.Read())
                    {
                        // Elements are matched by local name only, and a Bookmark element at any
                        // depth below the root satisfies the check.
                        if (reader.NodeType != XmlNodeType.Element) continue;
                        if (!root)
                        {
                            if (!string.Equals(reader.LocalName, "BookmarkList", StringComparison.Ordinal))
                                throw new XmlException("Unexpected bookmark root.");
                            root = true;
                        }
                        else if (string.Equals(reader.LocalName, "Bookmark", StringComparison.Ordinal))
                        {
                            bookmark = true;
                        }
                    }
                }
                if (!root || !bookmark) throw new XmlException("Bookmark content is missing.");
            }
            catch (SecurityEventSubscriptionException) { throw; }
            catch (XmlException) { throw Failure("USB-AUDIT-SUBSCRIPTION-BOOKMARK-CORRUPT", "安全审核书签已损坏，订阅已隔离。"); }
        }

        private void SaveBookmarkState(SecurityEventBookmarkState value)
        {
            bookmarkStore.Save(value);
        }

        /// <summary>
        /// Returns a message instead of throwing so the same rules can serve as the state file's
        /// validator; schema version 1 is the only one accepted, an empty baseline must carry no
        /// XML and a bookmark must carry some.
        /// </summary>
        internal static string GetBookmarkStateError(SecurityEventBookmarkState value)
        {
            if (value == null) return "Bookmark state is required.";
            if (value.SchemaVersion != 1) return "Bookmark state schema version is unsupported.";
            if (value.Kind == SecurityEventBookmarkStateKind.EmptyBaseline)
            {
                if (value.BookmarkXml != null) return "Empty baseline cannot contain bookmark XML.";
                return null;
            }
            if (value.Kind != SecurityEventBookmarkStateKind.Bookmark) return "Bookmark state kind is invalid.";
            if (value.BookmarkXml == null) return "Bookmark XML is required.";
            return null;
        }

        /// <summary>
        /// Checks a serialized state document from raw bytes: it deserializes the state, checks its
        /// shape, and validates the XML when the state holds a bookmark; shape errors are raised as
        /// SerializationException.
        /// </summary>
        internal static void ValidateBookmarkDocument(byte[] document)
        {
            if (document == null) throw new ArgumentNullException("document");
            SecurityEventBookmarkState state;
            using (var stream = new MemoryStream(document, false))
            {
                state = new SecurityEventBookmarkStateSerializer().Read(stream);
            }
            string error = GetBookmarkStateError(state);
            if (error != null) throw new System.Runtime.Serialization.SerializationException(error);
            if (state.Kind == SecurityEventBookmarkStateKind.Bookmark)
            {
                ValidateBookmark(state.BookmarkXml);
            }
        }

        /// <summary>
        /// Example: root "C:\data" becomes "C:\data\", so "C:\data\Runtime" passes while
        /// "C:\database" does not share the prefix and fails.
        /// </summary>
        private static bool IsUnderRoot(string candidate, string root)
        {
            string normalized = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            return candidate.StartsWith(normalized, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: "C:\data\" becomes "C:\data", while "C:\" stays "C:\" because trimming it would
        /// leave the drive-relative "C:".
        /// </summary>
        private static string CanonicalizeRoot(string value)
        {
            string full = Path.GetFullPath(value);
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string driveRoot = Path.GetPathRoot(full);
            if (string.Equals(trimmed, driveRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return driveRoot;
            }
            return trimmed;
        }

        private static SecurityEventSubscriptionException Failure(string code, string chineseDetail)
        {
            return new SecurityEventSubscriptionException(code, chineseDetail);
        }

        /// <summary>
        /// Exceptions from disposing a retry ticket are ignored.
        /// </summary>
        private static void DisposeRetry(IDisposable retry)
        {
            if (retry == null) return;
            try { retry.Dispose(); } catch { }
        }

        /// <summary>
        /// Cancels the pending retry ticket, then cleans up the active watcher and the faulted one,
        /// skipping the second if it is the same lease, with errors going to the reporter captured
        /// at stop.
        /// </summary>
        private void ExecuteStopWork(StopWork work)
        {
            if (work == null) return;
            DisposeRetry(work.Reconnect == null ? null : work.Reconnect.Ticket);
            CleanupErrorReporter stoppedReporter = CreateStoppedCleanupReporter(work.Reporter);
            if (work.Watcher != null) work.Watcher.Cleanup(stoppedReporter);
            if (work.PendingWatcher != null && !ReferenceEquals(work.Watcher, work.PendingWatcher)) work.PendingWatcher.Cleanup(stoppedReporter);
        }

        /// <summary>
        /// Returns whether the error reached a listener; a false result leaves the failure stored
        /// in the lease for a later delivery attempt.
        /// </summary>
        private delegate bool CleanupErrorReporter(Exception exception);

        /// <summary>
        /// Everything one stop must tear down, detached from the subscription under the lock so it
        /// can be cleaned up outside it.
        /// </summary>
        private sealed class StopWork
        {
            internal StopWork(
                WatcherLease watcher,
                WatcherLease pendingWatcher,
                ReconnectRequest reconnect,
                Action<Exception> reporter)
            {
                Watcher = watcher;
                PendingWatcher = pendingWatcher;
                Reconnect = reconnect;
                Reporter = reporter;
            }

            internal WatcherLease Watcher { get; private set; }
            internal WatcherLease PendingWatcher { get; private set; }
            internal ReconnectRequest Reconnect { get; private set; }
            internal Action<Exception> Reporter { get; private set; }
        }

        /// <summary>
        /// Ticket is assigned only after scheduling succeeds and the request is still current;
        /// RetryQueued is set the first time the retry fires.
        /// </summary>
        private sealed class ReconnectRequest
        {
            internal ReconnectRequest(long generation, TimeSpan delay)
            {
                Generation = generation;
                Delay = delay;
            }

            internal long Generation { get; private set; }
            internal TimeSpan Delay { get; private set; }
            internal IDisposable Ticket { get; set; }
            internal bool RetryQueued { get; set; }
        }
        /// <summary>
        /// Wraps one watcher so Stop and Dispose run at most once and never while Start is running,
        /// and keeps cleanup errors until some caller's reporter accepts them.
        /// </summary>
        private sealed class WatcherLease
        {
            private readonly object leaseSync = new object();
            private bool cleanupClaimed;
            private bool cleanupFinished;
            private int cleanupOwnerThreadId;
            private readonly List<CleanupFailure> cleanupFailures =
                new List<CleanupFailure>();
            private bool cleanupDeliveryInProgress;
            private int cleanupDeliveryOwnerThreadId;
            private bool startInvoked;
            private bool startInProgress;

            internal WatcherLease(ISecurityEventWatcher value)
            {
                if (value == null) throw new ArgumentNullException("value");
                Value = value;
            }

            internal ISecurityEventWatcher Value { get; private set; }

            /// <summary>
            /// A watcher that does not support callback draining, or throws a non-fatal error while
            /// registering, yields false and the caller acknowledges immediately.
            /// </summary>
            internal bool TryDeferCleanupUntilCallbackOwnersExit(Action continuation)
            {
                var checkpoint = Value as ISecurityEventWatcherCallbackDrain;
                if (checkpoint == null) return false;
                try { return checkpoint.TryDeferCleanupUntilCallbackOwnersExit(continuation); }
                catch (Exception error)
                {
                    if (SecurityEventExceptionPolicy.IsFatal(error)) throw;
                    return false;
                }
            }

            /// <summary>
            /// Refused once cleanup has been claimed, so a lease already torn down is never
            /// started.
            /// </summary>
            internal bool TryBeginStart()
            {
                lock (leaseSync)
                {
                    if (cleanupClaimed) return false;
                    startInvoked = true;
                    startInProgress = true;
                    return true;
                }
            }

            internal void CompleteStart()
            {
                lock (leaseSync)
                {
                    startInProgress = false;
                    Monitor.PulseAll(leaseSync);
                }
            }

            /// <summary>
            /// The first caller claims cleanup, waits out any Start in progress, calls Stop only if
            /// Start was invoked, and always calls Dispose; later callers wait for it to finish,
            /// and the claiming thread calling again returns at once because waiting on its own
            /// unfinished cleanup would never end.
            /// </summary>
            internal void Cleanup(CleanupErrorReporter reportError)
            {
                bool executeCleanup;
                bool shouldStopWatcher;
                int callerThreadId = Thread.CurrentThread.ManagedThreadId;
                lock (leaseSync)
                {
                    if (cleanupClaimed)
                    {
                        if (cleanupOwnerThreadId == callerThreadId)
                        {
                            return;
                        }
                        while (!cleanupFinished)
                        {
                            Monitor.Wait(leaseSync);
                        }
                        executeCleanup = false;
                        shouldStopWatcher = false;
                    }
                    else
                    {
                        cleanupClaimed = true;
                        cleanupOwnerThreadId = callerThreadId;
                        while (startInProgress)
                        {
                            Monitor.Wait(leaseSync);
                        }
                        shouldStopWatcher = startInvoked;
                        executeCleanup = true;
                    }
                }
                if (executeCleanup)
                {
                    var failures = new List<Exception>();
                    try
                    {
                        if (shouldStopWatcher)
                        {
                            try { Value.Stop(); }
                            catch (Exception)
                            {
                                failures.Add(Failure(
                                    "USB-AUDIT-SUBSCRIPTION-WATCHER-STOP",
                                    "停止 Windows 安全审核订阅时发生资源清理错误。"));
                            }
                        }
                        try { Value.Dispose(); }
                        catch (Exception)
                        {
                            failures.Add(Failure(
                                "USB-AUDIT-SUBSCRIPTION-WATCHER-DISPOSE",
                                "释放 Windows 安全审核订阅时发生资源清理错误。"));
                        }
                    }
                    finally
                    {
                        lock (leaseSync)
                        {
                            foreach (Exception failure in failures)
                            {
                                cleanupFailures.Add(new CleanupFailure(failure));
                            }
                            cleanupOwnerThreadId = 0;
                            cleanupFinished = true;
                            Monitor.PulseAll(leaseSync);
                        }
                    }
                }
                // Every caller, whether or not it ran the cleanup, tries to deliver the stored
                // failures through its own reporter.
                DeliverCleanupFailures(reportError);
            }

            /// <summary>
            /// Delivers stored failures one at a time, oldest undelivered first, and stops at the
            /// first one the reporter refuses, leaving it for a later caller; a nested call on the
            /// delivering thread returns rather than wait on itself.
            /// </summary>
            private void DeliverCleanupFailures(CleanupErrorReporter reportError)
            {
                if (reportError == null) return;
                int callerThreadId = Thread.CurrentThread.ManagedThreadId;
                while (true)
                {
                    CleanupFailure failure;
                    lock (leaseSync)
                    {
                        while (cleanupDeliveryInProgress)
                        {
                            if (cleanupDeliveryOwnerThreadId == callerThreadId)
                            {
                                return;
                            }
                            Monitor.Wait(leaseSync);
                        }
                        failure = null;
                        foreach (CleanupFailure candidate in cleanupFailures)
                        {
                            if (!candidate.Delivered)
                            {
                                failure = candidate;
                                break;
                            }
                        }
                        if (failure == null)
                        {
                            return;
                        }
                        cleanupDeliveryInProgress = true;
                        cleanupDeliveryOwnerThreadId = callerThreadId;
                    }
                    bool delivered = false;
                    try
                    {
                        delivered = reportError(failure.Exception);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        lock (leaseSync)
                        {
                            if (delivered)
                            {
                                failure.Delivered = true;
                            }
                            cleanupDeliveryOwnerThreadId = 0;
                            cleanupDeliveryInProgress = false;
                            Monitor.PulseAll(leaseSync);
                        }
                    }
                    if (!delivered)
                    {
                        return;
                    }
                }
            }

            private sealed class CleanupFailure
            {
                internal CleanupFailure(Exception exception)
                {
                    Exception = exception;
                }

                internal Exception Exception { get; private set; }
                internal bool Delivered { get; set; }
            }
        }

        /// <summary>
        /// Bookmark store backed by an atomic state file at the subscription's bookmark path, using
        /// the bookmark serializer and GetBookmarkStateError as the state check.
        /// </summary>
        private sealed class OwnedFileSecurityEventBookmarkStore : ISecurityEventBookmarkStore
        {
            /// <summary>
            /// Timeout handed to the state file when it is constructed.
            /// </summary>
            private static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(15);
            private readonly string bookmarkPath;
            private readonly SecureAtomicStateFile<SecurityEventBookmarkState> stateFile;

            internal OwnedFileSecurityEventBookmarkStore(SecurityEventSubscription owner, bool secureDirectory)
            {
                if (owner == null) throw new ArgumentNullException("owner");
                bookmarkPath = owner.bookmarkPath;
                stateFile = new SecureAtomicStateFile<SecurityEventBookmarkState>(
                    Path.GetDirectoryName(bookmarkPath),
                    Path.GetFileName(bookmarkPath),
                    "security-event-bookmark.",
                    secureDirectory,
                    new SecurityEventBookmarkStateSerializer(),
                    new FileAtomicStateCommitter(),
                    SecurityEventSubscription.GetBookmarkStateError,
                    MutexTimeout,
                    null,
                    null,
                    new FileSystemStatePathInspector(),
                    true);
            }

            public string BookmarkPath
            {
                get { return bookmarkPath; }
            }

            /// <summary>
            /// Returns null when the state file has no loadable state.
            /// </summary>
            public SecurityEventBookmarkState Load()
            {
                SecurityEventBookmarkState state;
                if (!stateFile.TryLoad(out state)) return null;
                return state;
            }

            public SecurityEventBookmarkState LoadOrCreate(SecurityEventBookmarkState proposed)
            {
                return stateFile.LoadOrCreate(delegate { return proposed; });
            }

            /// <summary>
            /// Inside the state file's lock: writes the proposed state if none exists, and deletes
            /// the legacy data only after confirming the stored state equals the proposal; any
            /// mismatch, before or after the deletion, throws InvalidOperationException.
            /// </summary>
            public SecurityEventBookmarkState CommitLegacyMigration(
                SecurityEventBookmarkState proposed,
                Action deleteLegacy)
            {
                if (proposed == null) throw new ArgumentNullException("proposed");
                if (deleteLegacy == null) throw new ArgumentNullException("deleteLegacy");
                return stateFile.ExecuteLocked<SecurityEventBookmarkState>(delegate
                {
                    SecurityEventBookmarkState committed = stateFile.LoadOrCreate(
                        delegate { return proposed; });
                    if (!Equivalent(committed, proposed))
                    {
                        throw new InvalidOperationException(
                            "The bookmark changed before legacy migration could commit.");
                    }
                    if (!Equivalent(stateFile.Load(), proposed))
                    {
                        throw new InvalidOperationException(
                            "The bookmark changed before legacy evidence could be deleted.");
                    }
                    deleteLegacy();
                    SecurityEventBookmarkState current = stateFile.Load();
                    if (!Equivalent(current, proposed))
                    {
                        throw new InvalidOperationException(
                            "The bookmark changed during legacy evidence cleanup.");
                    }
                    return current;
                });
            }

            public void Save(SecurityEventBookmarkState value)
            {
                stateFile.Save(value);
            }

            /// <summary>
            /// A null on either side is never equivalent, so a missing state always fails the
            /// migration checks.
            /// </summary>
            private static bool Equivalent(
                SecurityEventBookmarkState left,
                SecurityEventBookmarkState right)
            {
                return left != null && right != null &&
                    left.SchemaVersion == right.SchemaVersion &&
                    left.Kind == right.Kind &&
                    string.Equals(left.BookmarkXml, right.BookmarkXml, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Caps the serialized state at 64 KiB plus 4096 bytes, room for a bookmark of the largest
        /// allowed size plus the surrounding fields.
        /// </summary>
        private sealed class SecurityEventBookmarkStateSerializer : IStateDocumentSerializer<SecurityEventBookmarkState>
        {
            private const int MaximumStateBytes = 64 * 1024 + 4096;

            public void Write(Stream stream, SecurityEventBookmarkState value)
            {
                StrictDataContractJson.Write(stream, value);
                // The size is checked only after writing and only on seekable streams, so an
                // oversized state makes Write throw after the bytes are already in the stream.
                if (stream.CanSeek && stream.Length > MaximumStateBytes)
                {
                    throw new System.Runtime.Serialization.SerializationException("Bookmark state exceeds its size limit.");
                }
            }

            public SecurityEventBookmarkState Read(Stream stream)
            {
                // Reading requires a seekable stream whose length is between 1 and 69,632 bytes.
                if (!stream.CanSeek || stream.Length <= 0 || stream.Length > MaximumStateBytes)
                {
                    throw new System.Runtime.Serialization.SerializationException("Bookmark state size is invalid.");
                }
                return StrictDataContractJson.Read<SecurityEventBookmarkState>(stream, "Bookmark state is missing.");
            }
        }

        /// <summary>
        /// Both positions set ReadExistingEvents; Empty carries no bookmark XML and FromBookmark
        /// carries the stored or captured XML.
        /// </summary>
        private sealed class InitialBookmarkPosition
        {
            internal static readonly InitialBookmarkPosition Empty =
                new InitialBookmarkPosition(null, true);

            private InitialBookmarkPosition(string bookmarkXml, bool readExistingEvents)
            {
                BookmarkXml = bookmarkXml;
                ReadExistingEvents = readExistingEvents;
            }

            internal string BookmarkXml { get; private set; }
            internal bool ReadExistingEvents { get; private set; }

            internal static InitialBookmarkPosition FromBookmark(string bookmarkXml)
            {
                return new InitialBookmarkPosition(bookmarkXml, true);
            }
        }
        /// <summary>
        /// DeferredCallback marks a stop parked until a callback exits, which Start waits out;
        /// External covers every other stop.
        /// </summary>
        private enum StopCompletionKind : int
        {
            External = 0,
            DeferredCallback = 1
        }
        /// <summary>
        /// Starting, Running and Reconnecting are the operating states that generation checks
        /// accept; Stopping lasts until CompleteStoppingState picks Stopped or Disposed.
        /// </summary>
        private enum SubscriptionState : int
        {
            Stopped = 0,
            Starting = 1,
            Running = 2,
            Reconnecting = 3,
            Stopping = 4,
            Disposed = 5
        }

        /// <summary>
        /// The state a running stop ends in; a Dispose during Stopping raises it to Disposed.
        /// </summary>
        private enum StopTargetState : int
        {
            Stopped = 0,
            Disposed = 1
        }
    }
}
