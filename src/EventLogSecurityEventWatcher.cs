/*
 * Connects the Windows event log API to the program's security-event interfaces: capturing a
 * bookmark for the newest Security log event, validating bookmarks, and delivering live records
 * through a watcher. The tail bookmark provider gets a reverse "*" reader on the Security log from
 * a factory, reads one record and turns its bookmark into XML. It disposes both record and reader
 * before any failure is raised, and every failure is raised as a
 * SecurityEventSubscriptionException. EventLogSecurityEventWatcher wraps an EventLogWatcher
 * backend in a state machine, with one lock for state and another for backend calls, and gives
 * each Start its own lifecycle object so callbacks from an earlier run are dropped. Bookmark XML
 * is read and built through non-public EventBookmark members found by reflection, and a one-shot
 * timer runs scheduled retry actions.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Accepts every bookmark, including null or empty text, returning Valid without inspecting the
    /// input.
    /// </summary>
    internal sealed class NoOpSecurityEventBookmarkValidator : ISecurityEventBookmarkValidator
    {
        public SecurityEventBookmarkValidationResult Validate(string bookmarkXml)
        {
            return SecurityEventBookmarkValidationResult.Valid();
        }
    }

    /// <summary>
    /// Passes each validation straight to a NativeSecurityEventBookmarkValidator built over the
    /// given native API.
    /// </summary>
    internal sealed class EventLogSecurityEventBookmarkValidator : ISecurityEventBookmarkValidator
    {
        private readonly NativeSecurityEventBookmarkValidator validator;

        /// <summary>
        /// The parameterless constructor uses the real WindowsEventLogNativeApi; the other overload
        /// lets a different implementation be injected.
        /// </summary>
        internal EventLogSecurityEventBookmarkValidator()
            : this(new WindowsEventLogNativeApi())
        {
        }

        internal EventLogSecurityEventBookmarkValidator(IWindowsEventLogNativeApi native)
        {
            validator = new NativeSecurityEventBookmarkValidator(native);
        }

        public SecurityEventBookmarkValidationResult Validate(string bookmarkXml)
        {
            return validator.Validate(bookmarkXml);
        }
    }

    internal sealed class EventLogSecurityEventTailBookmarkProvider : ISecurityEventTailBookmarkProvider
    {
        private readonly ISecurityEventTailReaderFactory readerFactory;

        internal EventLogSecurityEventTailBookmarkProvider(ISecurityEventTailReaderFactory readerFactory)
        {
            if (readerFactory == null)
            {
                throw new ArgumentNullException("readerFactory");
            }
            this.readerFactory = readerFactory;
        }

        /// <summary>
        /// Returns the bookmark XML of the newest Security log event, or null when the log yields
        /// no record. The reader is requested with reverseDirection true, so the first ReadEvent
        /// returns the most recent event rather than the oldest.
        /// </summary>
        public string CaptureTailBookmarkXml()
        {
            ISecurityEventTailReader reader = null;
            ISecurityEventRecord record = null;
            string captured = null;
            // Keeps the first error seen; it is thrown only after the finally block has disposed
            // record and reader, so a later dispose error never replaces an earlier one.
            SecurityEventSubscriptionException failure = null;

            try
            {
                // Errors here are sorted by type: access exceptions become ANCHOR-ACCESS, and
                // anything else becomes ANCHOR-READ. That includes the IOException raised for a
                // null reader.
                try
                {
                    reader = readerFactory.Create(
                        "Security",
                        SecurityEventPathType.LogName,
                        "*",
                        true);
                    if (reader == null)
                    {
                        throw new IOException("Tail reader factory returned null.");
                    }
                    record = reader.ReadEvent();
                }
                catch (UnauthorizedAccessException)
                {
                    failure = AnchorFailure(
                        "USB-AUDIT-SUBSCRIPTION-ANCHOR-ACCESS",
                        "无权读取安全日志尾部书签，订阅未启动。");
                }
                catch (System.Security.SecurityException)
                {
                    failure = AnchorFailure(
                        "USB-AUDIT-SUBSCRIPTION-ANCHOR-ACCESS",
                        "无权读取安全日志尾部书签，订阅未启动。");
                }
                catch (Exception)
                {
                    failure = AnchorFailure(
                        "USB-AUDIT-SUBSCRIPTION-ANCHOR-READ",
                        "无法读取安全日志当前尾部事件，订阅未启动。");
                }

                // An empty log, with no record and no failure, is not an error: captured stays
                // null and null is returned.
                if (failure == null && record == null)
                {
                    captured = null;
                }
                else if (failure == null)
                {
                    try
                    {
                        captured = record.GetBookmarkXml();
                        // A blank bookmark is treated like an exception from GetBookmarkXml, and
                        // both are reported as ANCHOR-BOOKMARK.
                        if (string.IsNullOrWhiteSpace(captured))
                        {
                            throw new InvalidOperationException(
                                "Tail event bookmark was empty.");
                        }
                    }
                    catch (Exception)
                    {
                        failure = AnchorFailure(
                            "USB-AUDIT-SUBSCRIPTION-ANCHOR-BOOKMARK",
                            "无法从安全日志尾部事件取得书签，订阅未启动。");
                    }
                }
            }
            finally
            {
                // The record is disposed before the reader, each in its own try, so a failing
                // record dispose still lets the reader be released. For example, if ReadEvent
                // threw and reader.Dispose also throws, the caller still sees ANCHOR-READ.
                try
                {
                    if (record != null)
                    {
                        record.Dispose();
                    }
                }
                catch (Exception)
                {
                    if (failure == null)
                    {
                        failure = AnchorFailure(
                            "USB-AUDIT-SUBSCRIPTION-ANCHOR-DISPOSE",
                            "释放安全日志尾部事件资源失败。");
                    }
                }
                try
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }
                catch (Exception)
                {
                    if (failure == null)
                    {
                        failure = AnchorFailure(
                            "USB-AUDIT-SUBSCRIPTION-ANCHOR-DISPOSE",
                            "释放安全日志读取器资源失败。");
                    }
                }
            }

            if (failure != null)
            {
                throw failure;
            }
            return captured;
        }

        private static SecurityEventSubscriptionException AnchorFailure(
            string code,
            string detail)
        {
            return new SecurityEventSubscriptionException(code, detail);
        }
    }

    internal sealed class EventLogSecurityEventTailReaderFactory :
        ISecurityEventTailReaderFactory
    {
        public ISecurityEventTailReader Create(
            string logName,
            SecurityEventPathType pathType,
            string query,
            bool reverseDirection)
        {
            // Only log-name requests with a non-blank log name and query are accepted; the
            // direction flag is copied onto the query.
            if (pathType != SecurityEventPathType.LogName ||
                string.IsNullOrWhiteSpace(logName) ||
                string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException(
                    "Security event tail reader request is invalid.");
            }
            EventLogQuery eventQuery = new EventLogQuery(
                logName,
                PathType.LogName,
                query);
            eventQuery.ReverseDirection = reverseDirection;
            // The new EventLogReader is owned by the wrapper, whose Dispose releases it.
            return new EventLogSecurityEventTailReader(new EventLogReader(eventQuery));
        }
    }

    internal sealed class EventLogSecurityEventTailReader :
        ISecurityEventTailReader
    {
        /// <summary>
        /// Set to null by Dispose, which is how DemandNotDisposed detects use after disposal.
        /// </summary>
        private EventLogReader reader;

        internal EventLogSecurityEventTailReader(EventLogReader reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            this.reader = reader;
        }

        public ISecurityEventRecord ReadEvent()
        {
            DemandNotDisposed();
            EventRecord record = reader.ReadEvent();
            // A null from EventLogReader.ReadEvent means there are no more events; it is passed on
            // as null rather than wrapped.
            return record == null ? null : new EventLogSecurityEventRecord(record);
        }

        public void Dispose()
        {
            // The field is cleared before disposing, so a second call finds null and does nothing.
            EventLogReader captured = reader;
            reader = null;
            if (captured != null) captured.Dispose();
        }

        private void DemandNotDisposed()
        {
            if (reader == null)
            {
                throw new ObjectDisposedException(typeof(EventLogSecurityEventTailReader).FullName);
            }
        }
    }

    internal sealed class EventLogSecurityEventWatcherFactory :
        ISecurityEventWatcherFactory
    {
        private readonly IWindowsEventLogNativeApi native;

        internal EventLogSecurityEventWatcherFactory()
            : this(new WindowsEventLogNativeApi())
        {
        }

        internal EventLogSecurityEventWatcherFactory(IWindowsEventLogNativeApi native)
        {
            if (native == null) throw new ArgumentNullException("native");
            this.native = native;
        }

        public ISecurityEventWatcher Create(SecurityEventWatcherRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Only forward log-name subscriptions are built; reverse or other path types are
            // rejected before any watcher is created.
            if (request.PathType != SecurityEventPathType.LogName)
            {
                throw new ArgumentException(
                    "Only log-name event queries are permitted.",
                    "request");
            }
            if (request.ReverseDirection)
            {
                throw new ArgumentException(
                    "Reverse native subscriptions are not permitted.",
                    "request");
            }
            return new WindowsNativeSecurityEventWatcher(native, request);
        }
    }

    /// <summary>
    /// Forwards the event, the Enabled setter and Dispose to an EventLogWatcher, so
    /// EventLogSecurityEventWatcher can be driven through IEventLogWatcherBackend.
    /// </summary>
    internal sealed class WindowsEventLogWatcherBackend : IEventLogWatcherBackend
    {
        private readonly EventLogWatcher watcher;

        internal WindowsEventLogWatcherBackend(EventLogWatcher watcher)
        {
            if (watcher == null) throw new ArgumentNullException("watcher");
            this.watcher = watcher;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten
        {
            add { watcher.EventRecordWritten += value; }
            remove { watcher.EventRecordWritten -= value; }
        }

        public bool Enabled
        {
            set { watcher.Enabled = value; }
        }

        public void Dispose()
        {
            watcher.Dispose();
        }
    }

    /// <summary>
    /// Each Start makes a fresh WatcherLifecycle, and each handler carries its own lifecycle; a
    /// delivery is dropped once the lifecycle field points elsewhere or the state is not Starting
    /// or Running. sync guards state and callbacks, and operationGate serializes backend subscribe,
    /// enable, unsubscribe and dispose. User callbacks run outside sync.
    /// </summary>
    internal sealed class EventLogSecurityEventWatcher : ISecurityEventWatcher, ISecurityEventWatcherCallbackDrain
    {
        /// <summary>
        /// Per-thread marker of the callback now running, so TryDeferCleanupUntilCallbackOwnersExit
        /// can tell whether it is called from inside this watcher's callback; nested deliveries
        /// restore the previous value.
        /// </summary>
        [ThreadStatic]
        private static CallbackOwnerContext currentCallbackOwner;

        private sealed class CallbackOwnerContext
        {
            internal CallbackOwnerContext(
                EventLogSecurityEventWatcher owner,
                WatcherLifecycle lifecycle)
            {
                Owner = owner;
                Lifecycle = lifecycle;
            }

            internal EventLogSecurityEventWatcher Owner { get; private set; }
            internal WatcherLifecycle Lifecycle { get; private set; }
        }

        /// <summary>
        /// Per-start state. CleanupClaimed and CleanupFinished let backend detach run once per
        /// lifecycle, while later callers wait on CleanupSync and receive the same CleanupFailure.
        /// </summary>
        private sealed class WatcherLifecycle
        {
            internal EventHandler<EventRecordWrittenEventArgs> Handler;
            internal bool HandlerAttached;
            internal bool CleanupClaimed;
            internal bool CleanupFinished;
            internal Exception CleanupFailure;
            internal readonly object CleanupSync = new object();
            /// <summary>
            /// Tracks callbacks in flight for this lifecycle through TryEnter and Exit, and
            /// receives continuations registered by TryDeferCleanupUntilCallbackOwnersExit.
            /// </summary>
            internal readonly SecurityEventWatcherCallbackOwnerDrain CallbackOwners =
                new SecurityEventWatcherCallbackOwnerDrain();
        }

        private enum WatcherState
        {
            Stopped,
            Starting,
            Running,
            Stopping,
            Disposed
        }

        private readonly IEventLogWatcherBackend watcher;
        private readonly object sync = new object();
        private readonly object operationGate = new object();
        private Action<ISecurityEventRecord> onRecord;
        private Action<Exception> onError;
        private WatcherState state;
        private WatcherLifecycle lifecycle;
        /// <summary>
        /// Stays 0 until the backend's Dispose is claimed; CompareExchange lets only one caller
        /// dispose it.
        /// </summary>
        private int disposeClaimed;

        internal EventLogSecurityEventWatcher(IEventLogWatcherBackend watcher)
        {
            if (watcher == null) throw new ArgumentNullException("watcher");
            this.watcher = watcher;
            state = WatcherState.Stopped;
        }

        public void Start(
            Action<ISecurityEventRecord> recordCallback,
            Action<Exception> errorCallback)
        {
            if (recordCallback == null)
                throw new ArgumentNullException("recordCallback");
            if (errorCallback == null)
                throw new ArgumentNullException("errorCallback");

            WatcherLifecycle captured;
            // State moves to Starting and the callbacks are stored before the backend is touched,
            // so a concurrent Start gets "already started" while the attach runs outside sync.
            lock (sync)
            {
                if (state == WatcherState.Disposed)
                {
                    throw new ObjectDisposedException(
                        typeof(EventLogSecurityEventWatcher).FullName);
                }
                if (state != WatcherState.Stopped)
                    throw new InvalidOperationException("Event watcher is already started.");
                captured = new WatcherLifecycle();
                // A separate local is captured so the handler keeps the lifecycle it was made for,
                // not whatever the lifecycle field holds later.
                WatcherLifecycle callbackLifecycle = captured;
                captured.Handler = delegate(object sender, EventRecordWrittenEventArgs args)
                {
                    OnEventRecordWritten(callbackLifecycle, sender, args);
                };
                lifecycle = captured;
                onRecord = recordCallback;
                onError = errorCallback;
                state = WatcherState.Starting;
            }

            try
            {
                lock (operationGate)
                {
                    watcher.EventRecordWritten += captured.Handler;
                    // Set only after the += succeeds; CleanupBackend detaches only when this is
                    // true, so a failed subscribe is not undone.
                    captured.HandlerAttached = true;
                    watcher.Enabled = true;
                }
            }
            catch
            {
                // On failure the backend is disabled and detached. State is reset to Stopped only
                // if no Stop or Dispose changed it in the meantime, and then the original
                // exception is rethrown.
                CleanupBackend(captured);
                lock (sync)
                {
                    if (lifecycle == captured && state == WatcherState.Starting)
                    {
                        state = WatcherState.Stopped;
                        onRecord = null;
                        onError = null;
                    }
                }
                throw;
            }

            lock (sync)
            {
                // If Stop or Dispose ran while the backend was being enabled, their state is kept
                // rather than overwritten with Running.
                if (lifecycle == captured && state == WatcherState.Starting)
                    state = WatcherState.Running;
            }
        }

        /// <summary>
        /// Stopped or Disposed makes this a no-op. A second Stop during Stopping skips the reset,
        /// takes the same lifecycle, and CleanupBackend makes it wait for the first caller and
        /// return the same failure. Clearing callbacks first makes in-flight deliveries drop their
        /// records.
        /// </summary>
        public void Stop()
        {
            WatcherLifecycle captured;
            lock (sync)
            {
                if (state == WatcherState.Stopped || state == WatcherState.Disposed)
                    return;
                if (state != WatcherState.Stopping)
                {
                    state = WatcherState.Stopping;
                    onRecord = null;
                    onError = null;
                }
                captured = lifecycle;
            }

            Exception cleanupFailure = captured == null
                ? null
                : CleanupBackend(captured);

            lock (sync)
            {
                // Returns to Stopped only if Dispose has not moved the state on meanwhile.
                if (state == WatcherState.Stopping && lifecycle == captured)
                    state = WatcherState.Stopped;
            }

            // The state is already Stopped when a cleanup failure is thrown, so the watcher can be
            // started again.
            if (cleanupFailure != null) throw cleanupFailure;
        }

        /// <summary>
        /// Marks the watcher Disposed and clears callbacks first so deliveries stop, detaches only
        /// if it was active, then disposes the backend once under operationGate. When both steps
        /// fail, the cleanup error is thrown and the backend dispose error is dropped.
        /// </summary>
        public void Dispose()
        {
            bool wasActive;
            WatcherLifecycle captured;
            lock (sync)
            {
                if (state == WatcherState.Disposed) return;
                captured = lifecycle;
                // Starting and Stopping count as active, so a Dispose racing Start or Stop still
                // joins the shared cleanup.
                wasActive = state != WatcherState.Stopped;
                state = WatcherState.Disposed;
                onRecord = null;
                onError = null;
            }

            Exception aggregate = wasActive && captured != null
                ? CleanupBackend(captured)
                : null;
            if (Interlocked.CompareExchange(ref disposeClaimed, 1, 0) == 0)
            {
                try
                {
                    lock (operationGate)
                    {
                        watcher.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    if (aggregate == null) aggregate = ex;
                }
            }
            if (aggregate != null) throw aggregate;
        }

        /// <summary>
        /// Returns true only on a thread now inside this watcher's record callback, after handing
        /// the continuation to that lifecycle's CallbackOwners; otherwise returns false without
        /// registering or running it.
        /// </summary>
        public bool TryDeferCleanupUntilCallbackOwnersExit(Action continuation)
        {
            if (continuation == null) throw new ArgumentNullException("continuation");
            CallbackOwnerContext context = currentCallbackOwner;
            if (context == null || !ReferenceEquals(context.Owner, this)) return false;
            context.Lifecycle.CallbackOwners.Register(continuation);
            return true;
        }

        /// <summary>
        /// The first caller claims the cleanup; others wait on the monitor until it finishes and
        /// then return its stored failure.
        /// </summary>
        private Exception CleanupBackend(WatcherLifecycle captured)
        {
            lock (captured.CleanupSync)
            {
                while (captured.CleanupClaimed && !captured.CleanupFinished)
                {
                    Monitor.Wait(captured.CleanupSync);
                }
                if (captured.CleanupClaimed)
                {
                    return captured.CleanupFailure;
                }
                captured.CleanupClaimed = true;
            }

            Exception failure = null;
            try
            {
                lock (operationGate)
                {
                    if (captured.HandlerAttached)
                    {
                        // Disabling comes before unsubscribing, and both are attempted even if the
                        // first throws; the first failure is kept.
                        try { watcher.Enabled = false; }
                        catch (Exception ex) { failure = ex; }
                        try { watcher.EventRecordWritten -= captured.Handler; }
                        catch (Exception ex) { if (failure == null) failure = ex; }
                    }
                }
            }
            finally
            {
                // The result is published in finally, so waiters are always woken and never block
                // forever.
                lock (captured.CleanupSync)
                {
                    captured.CleanupFailure = failure;
                    captured.CleanupFinished = true;
                    Monitor.PulseAll(captured.CleanupSync);
                }
            }
            return failure;
        }

        private void OnEventRecordWritten(
            WatcherLifecycle callbackLifecycle,
            object sender,
            EventRecordWrittenEventArgs args)
        {
            // When the owner drain refuses entry, the record is disposed and dropped without
            // reaching any callback.
            if (!callbackLifecycle.CallbackOwners.TryEnter())
            {
                DisposeRejectedRecord(args);
                return;
            }

            CallbackOwnerContext context =
                new CallbackOwnerContext(this, callbackLifecycle);
            CallbackOwnerContext previousContext = currentCallbackOwner;
            try
            {
                currentCallbackOwner = context;
                OnEventRecordWrittenCore(callbackLifecycle, sender, args);
            }
            finally
            {
                // The previous context is restored and Exit called in finally, so the owner count
                // stays balanced even when a callback throws.
                currentCallbackOwner = previousContext;
                callbackLifecycle.CallbackOwners.Exit();
            }
        }

        private static void DisposeRejectedRecord(EventRecordWrittenEventArgs args)
        {
            try
            {
                // Errors while disposing a rejected record are swallowed, so dropping it never
                // raises from the event handler.
                EventRecord record = args == null ? null : args.EventRecord;
                if (record != null) record.Dispose();
            }
            catch
            {
            }
        }

        private void OnEventRecordWrittenCore(
            WatcherLifecycle callbackLifecycle,
            object sender,
            EventRecordWrittenEventArgs args)
        {
            Action<ISecurityEventRecord> callback;
            Action<Exception> errorCallback;
            EventRecord orphanRecord = null;
            // The callbacks are copied under sync and invoked after the lock is released, so sync
            // is not held while user code runs.
            lock (sync)
            {
                // A stale delivery has a replaced lifecycle, a state other than Starting or
                // Running, or cleared callbacks; its record is disposed outside the lock.
                if (lifecycle != callbackLifecycle ||
                    (state != WatcherState.Starting && state != WatcherState.Running) ||
                    onRecord == null || onError == null)
                {
                    if (args != null && args.EventRecord != null)
                        orphanRecord = args.EventRecord;
                    callback = null;
                    errorCallback = null;
                }
                else
                {
                    callback = onRecord;
                    errorCallback = onError;
                }
            }

            if (callback == null)
            {
                if (orphanRecord != null) orphanRecord.Dispose();
                return;
            }
            if (args == null)
            {
                errorCallback(new EventLogException("Event watcher returned no event arguments."));
                return;
            }
            // An event exception is passed to errorCallback, and any record that came with it is
            // disposed first, ignoring dispose errors.
            if (args.EventException != null)
            {
                if (args.EventRecord != null)
                {
                    try { args.EventRecord.Dispose(); }
                    catch { }
                }
                errorCallback(args.EventException);
                return;
            }
            if (args.EventRecord == null)
            {
                errorCallback(new EventLogException("Event watcher returned no event record."));
                return;
            }
            // The record is wrapped and handed to the callback; this method does not dispose it
            // afterward.
            callback(new EventLogSecurityEventRecord(args.EventRecord));
        }
    }

    /// <summary>
    /// Wraps an EventRecord; Dispose clears the field, and later ToXml or GetBookmarkXml calls
    /// throw ObjectDisposedException.
    /// </summary>
    internal sealed class EventLogSecurityEventRecord : ISecurityEventRecord
    {
        private EventRecord record;

        internal EventLogSecurityEventRecord(EventRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            this.record = record;
        }

        public string ToXml()
        {
            DemandNotDisposed();
            return record.ToXml();
        }

        public string GetBookmarkXml()
        {
            DemandNotDisposed();
            // A record without a bookmark raises EventLogException; otherwise the XML is read
            // through the reflection helper.
            EventBookmark bookmark = record.Bookmark;
            if (bookmark == null)
                throw new EventLogException("Event record did not contain a bookmark.");
            return EventBookmarkXmlAccess.Read(bookmark);
        }

        public void Dispose()
        {
            EventRecord captured = record;
            record = null;
            if (captured != null) captured.Dispose();
        }

        private void DemandNotDisposed()
        {
            if (record == null)
            {
                throw new ObjectDisposedException(typeof(EventLogSecurityEventRecord).FullName);
            }
        }
    }

    internal static class EventBookmarkXmlAccess
    {
        /// <summary>
        /// Looked up once at type initialization. If the member is not found, the field is null and
        /// Create or Read throw PlatformNotSupportedException only when called.
        /// </summary>
        private static readonly ConstructorInfo BookmarkConstructor =
            typeof(EventBookmark).GetConstructor(
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new Type[] { typeof(string) },
                null);
        private static readonly PropertyInfo BookmarkTextProperty =
            typeof(EventBookmark).GetProperty(
                "BookmarkText",
                BindingFlags.Instance | BindingFlags.NonPublic);

        internal static EventBookmark Create(string xml)
        {
            if (BookmarkConstructor == null)
                throw new PlatformNotSupportedException(
                    "EventBookmark XML constructor is unavailable.");
            // Exceptions thrown inside the constructor arrive wrapped in
            // TargetInvocationException, as with any reflected invoke.
            return (EventBookmark)BookmarkConstructor.Invoke(new object[] { xml });
        }

        internal static string Read(EventBookmark bookmark)
        {
            if (bookmark == null) throw new ArgumentNullException("bookmark");
            if (BookmarkTextProperty == null)
                throw new PlatformNotSupportedException(
                    "EventBookmark XML reader is unavailable.");
            return (string)BookmarkTextProperty.GetValue(bookmark, null);
        }
    }

    internal sealed class TimerSecurityEventRetryScheduler : ISecurityEventRetryScheduler
    {
        public IDisposable Schedule(TimeSpan delay, Action action)
        {
            // Negative delays are rejected; a zero delay still runs the action on a timer thread
            // rather than inline.
            if (delay < TimeSpan.Zero) throw new ArgumentOutOfRangeException("delay");
            if (action == null) throw new ArgumentNullException("action");
            return new OneShotTimer(delay, action);
        }

        private sealed class OneShotTimer : IDisposable
        {
            private readonly Action action;
            private Timer timer;
            /// <summary>
            /// Starts at 0; whichever of Run or Dispose first exchanges it to 1 wins, so the action
            /// runs at most once and never after Dispose.
            /// </summary>
            private int completed;

            internal OneShotTimer(TimeSpan delay, Action action)
            {
                this.action = action;
                // An infinite period makes the timer fire once after the delay.
                timer = new Timer(Run, null, delay, Timeout.InfiniteTimeSpan);
            }

            /// <summary>
            /// Dispose before firing cancels the action; once Run has claimed completed, Dispose
            /// returns at once and does not stop an action already running.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref completed, 1) != 0) return;
                Timer captured = Interlocked.Exchange(ref timer, null);
                if (captured != null) captured.Dispose();
            }

            private void Run(object state)
            {
                if (Interlocked.Exchange(ref completed, 1) != 0) return;
                // The timer is released before the action runs, so the action executes with no
                // timer left to dispose.
                Timer captured = Interlocked.Exchange(ref timer, null);
                if (captured != null) captured.Dispose();
                action();
            }
        }
    }
}
