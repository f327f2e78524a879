/*
 * Watches a Windows Event Log query through a native subscription and passes each event, buffered
 * as event XML plus a bookmark, to caller callbacks in the order the native callbacks arrived.
 * Start creates a StartEpoch and ties the native callback delegate to it, so callbacks from a
 * stopped or replaced subscription find a different epoch and are ignored. OnNativeEvent reserves
 * a DeliverySlot in a shared FIFO under sync and fills it outside the lock. Completing the slot at
 * the head queues a Drain onto the dispatcher. If a drain cannot be queued, a failure cleanup
 * closes the subscription, reports the error once, and blocks Start and Stop until it finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace UsbReadOnlyGuard
{
    internal sealed class WindowsNativeSecurityEventWatcher : ISecurityEventWatcher, IDisposable, ISecurityEventWatcherCallbackDrain
    {
        /// <summary>
        /// Set for the duration of a native callback or a drain on the current thread, so
        /// TryDeferCleanupUntilCallbackOwnersExit can tell whether it was called from inside this
        /// watcher's callbacks. The previous value is restored afterwards, which keeps nested
        /// watchers apart.
        /// </summary>
        [ThreadStatic]
        private static CallbackOwnerContext currentCallbackOwner;
        /// <summary>
        /// Set while CleanupFailedEpoch runs the error callback. This lets WaitForFailureCleanup
        /// detect a Start or Stop made from inside that callback instead of waiting on a cleanup
        /// that cannot finish until the callback returns.
        /// </summary>
        [ThreadStatic]
        private static WindowsNativeSecurityEventWatcher currentFailureReporter;

        /// <summary>
        /// Pairs this watcher with the epoch whose callback owner drain the current thread belongs
        /// to.
        /// </summary>
        private sealed class CallbackOwnerContext
        {
            internal CallbackOwnerContext(
                WindowsNativeSecurityEventWatcher owner,
                StartEpoch epoch)
            {
                Owner = owner;
                Epoch = epoch;
            }

            internal WindowsNativeSecurityEventWatcher Owner { get; private set; }
            internal StartEpoch Epoch { get; private set; }
        }

        /// <summary>
        /// Holds the lifetime of one Start call. Accepted is set only after the native subscription
        /// was stored, and Retired once the epoch is stopped or failed. DrainQueued stays set while
        /// a Drain is queued or running, so at most one drain runs per epoch. The failure flags
        /// track a single failure cleanup: claimed, taken by one thread, finished, or unschedulable
        /// so that a waiter must run it.
        /// </summary>
        private sealed class StartEpoch
        {
            internal long Sequence;
            internal bool Accepted;
            internal bool Retired;
            internal bool DrainQueued;
            internal WindowsEventLogSubscribeCallback NativeCallback;
            internal bool FailureClaimed;
            internal bool FailureCleanupClaimed;
            internal bool FailureCleanupFinished;
            internal bool FailureCleanupSchedulingFailed;
            internal Exception Failure;
            internal readonly SecurityEventWatcherCallbackOwnerDrain CallbackOwners =
                new SecurityEventWatcherCallbackOwnerDrain();
        }

        /// <summary>
        /// A place in the delivery queue, reserved when a native callback arrives. Completed marks
        /// that Record or Error has been filled, and DeliveryOwnerReleased guards the single exit
        /// made through ReleaseDeliveryOwner.
        /// </summary>
        private sealed class DeliverySlot
        {
            internal long Sequence;
            internal StartEpoch Epoch;
            internal bool Completed;
            internal bool Retired;
            internal ISecurityEventRecord Record;
            internal Exception Error;
            internal int DeliveryOwnerReleased;
        }

        private readonly IWindowsEventLogNativeApi native;
        private readonly SecurityEventWatcherRequest request;
        private readonly ISecurityEventDeliveryDispatcher dispatcher;
        /// <summary>
        /// Used only for failure cleanup, kept apart from the delivery dispatcher whose rejection
        /// causes that failure.
        /// </summary>
        private readonly ISecurityEventDeliveryDispatcher cleanupDispatcher;
        /// <summary>
        /// Fallback when cleanupDispatcher rejects the cleanup or runs it inline on the scheduling
        /// thread.
        /// </summary>
        private readonly ISecurityEventFailureCleanupThreadStarter failureCleanupThreadStarter;
        private readonly object sync = new object();
        /// <summary>
        /// Slots of possibly several epochs, in reservation order. Only the head is ever delivered,
        /// so a slot that completes early waits for the ones before it.
        /// </summary>
        private readonly Queue<DeliverySlot> deliveries = new Queue<DeliverySlot>();

        private Action<ISecurityEventRecord> onRecord;
        private Action<Exception> onError;
        /// <summary>
        /// Owned only while started; whichever of Stop, a failed Start or the failure cleanup tears
        /// down first takes it under sync.
        /// </summary>
        private IntPtr subscription;
        private StartEpoch currentEpoch;
        private bool started;
        private bool disposed;
        /// <summary>
        /// True from a rejected drain until CleanupFailedEpoch finishes; Start and Stop wait on
        /// sync while it is set.
        /// </summary>
        private bool failureCleanupPending;
        private StartEpoch failureCleanupEpoch;
        /// <summary>
        /// Counters assigned under sync that number epochs and slots in creation order.
        /// </summary>
        private long nextStartSequence;
        private long nextCallbackSequence;

        /// <summary>
        /// Uses thread-pool dispatchers for delivery and for cleanup, and the default
        /// dedicated-thread starter.
        /// </summary>
        internal WindowsNativeSecurityEventWatcher(
            IWindowsEventLogNativeApi native,
            SecurityEventWatcherRequest request)
            : this(
                native,
                request,
                new ThreadPoolSecurityEventDeliveryDispatcher(),
                new ThreadPoolSecurityEventDeliveryDispatcher(),
                new SecurityEventFailureCleanupThreadStarter())
        {
        }

        internal WindowsNativeSecurityEventWatcher(
            IWindowsEventLogNativeApi native,
            SecurityEventWatcherRequest request,
            ISecurityEventDeliveryDispatcher dispatcher)
            : this(
                native,
                request,
                dispatcher,
                new ThreadPoolSecurityEventDeliveryDispatcher(),
                new SecurityEventFailureCleanupThreadStarter())
        {
        }

        internal WindowsNativeSecurityEventWatcher(
            IWindowsEventLogNativeApi native,
            SecurityEventWatcherRequest request,
            ISecurityEventDeliveryDispatcher dispatcher,
            ISecurityEventDeliveryDispatcher cleanupDispatcher)
            : this(
                native,
                request,
                dispatcher,
                cleanupDispatcher,
                new SecurityEventFailureCleanupThreadStarter())
        {
        }

        internal WindowsNativeSecurityEventWatcher(
            IWindowsEventLogNativeApi native,
            SecurityEventWatcherRequest request,
            ISecurityEventDeliveryDispatcher dispatcher,
            ISecurityEventDeliveryDispatcher cleanupDispatcher,
            ISecurityEventFailureCleanupThreadStarter failureCleanupThreadStarter)
        {
            if (native == null) throw new ArgumentNullException("native");
            if (request == null) throw new ArgumentNullException("request");
            if (dispatcher == null) throw new ArgumentNullException("dispatcher");
            if (cleanupDispatcher == null) throw new ArgumentNullException("cleanupDispatcher");
            if (failureCleanupThreadStarter == null)
                throw new ArgumentNullException("failureCleanupThreadStarter");
            this.native = native;
            this.request = request;
            this.dispatcher = dispatcher;
            this.cleanupDispatcher = cleanupDispatcher;
            this.failureCleanupThreadStarter = failureCleanupThreadStarter;
        }

        /// <summary>
        /// Registers the callbacks and opens the subscription. The epoch is made current and
        /// started is set before native.Subscribe, so events that arrive during Subscribe are
        /// already reserved and filled. They are delivered only once the epoch is Accepted after
        /// Subscribe returns. Any failure restores the stopped state for this epoch, closes
        /// handles, disposes buffered records and rethrows.
        /// </summary>
        public void Start(
            Action<ISecurityEventRecord> recordCallback,
            Action<Exception> errorCallback)
        {
            if (recordCallback == null) throw new ArgumentNullException("recordCallback");
            if (errorCallback == null) throw new ArgumentNullException("errorCallback");

            // Blocks while an earlier failure cleanup is pending; when called from that cleanup's
            // own error callback it throws instead of waiting forever.
            WaitForFailureCleanup(false);
            StartEpoch callbackEpoch;
            StartEpoch epoch;
            lock (sync)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(
                        typeof(WindowsNativeSecurityEventWatcher).FullName);
                }
                if (started)
                    throw new InvalidOperationException("Event watcher is already started.");

                epoch = new StartEpoch { Sequence = nextStartSequence++ };
                callbackEpoch = epoch;
                // The lambda captures this epoch, so every native callback names the epoch it was
                // created for. Stored on the epoch, the delegate stays reachable for as long as
                // the epoch is.
                epoch.NativeCallback = delegate(int action, IntPtr context, IntPtr eventHandle)
                {
                    return OnNativeEvent(callbackEpoch, action, context, eventHandle);
                };
                currentEpoch = epoch;
                onRecord = recordCallback;
                onError = errorCallback;
                started = true;
            }

            IntPtr bookmark = IntPtr.Zero;
            IntPtr localSubscription = IntPtr.Zero;
            try
            {
                int error;
                int creationFlags;
                // With a saved bookmark the subscription resumes just after it, in strict mode.
                // Without one it starts at the oldest record or with future events only, depending
                // on ReadExistingEvents.
                if (request.BookmarkXml != null)
                {
                    bookmark = native.CreateBookmark(
                        request.BookmarkXml,
                        out error);
                    if (bookmark == IntPtr.Zero)
                    {
                        throw OperationFailure(
                            "create subscription bookmark",
                            error);
                    }
                    creationFlags = WindowsEventLogNativeApi.SubscribeStartAfterBookmark |
                        WindowsEventLogNativeApi.SubscribeStrict;
                }
                else
                {
                    creationFlags = request.ReadExistingEvents
                        ? WindowsEventLogNativeApi.SubscribeStartAtOldestRecord
                        : WindowsEventLogNativeApi.SubscribeToFutureEvents;
                }

                localSubscription = native.Subscribe(
                    request.LogName,
                    request.Query,
                    bookmark,
                    epoch.NativeCallback,
                    creationFlags,
                    out error);
                if (localSubscription == IntPtr.Zero)
                {
                    throw OperationFailure("strict subscribe", error);
                }

                // Stop, Dispose or a failure may have run during Subscribe, so the handle is kept
                // only if this epoch is still current. Moving it to the field and zeroing
                // localSubscription keeps the finally block from closing it.
                bool accepted;
                bool drainAccepted = false;
                lock (sync)
                {
                    accepted = started && !disposed && currentEpoch == epoch;
                    if (accepted)
                    {
                        subscription = localSubscription;
                        localSubscription = IntPtr.Zero;
                        epoch.Accepted = true;
                        // Events that arrived during Subscribe were buffered but not drained,
                        // because the epoch was not yet Accepted. This claims a drain for them if
                        // the head slot is ready.
                        drainAccepted = TryClaimDrainNoLock(epoch);
                    }
                }
                if (!accepted)
                {
                    throw new ObjectDisposedException(
                        typeof(WindowsNativeSecurityEventWatcher).FullName);
                }
                // A rejected drain here makes Start fail instead of entering the failure cleanup
                // path.
                if (drainAccepted && !QueueDrain(epoch))
                {
                    throw new IOException(
                        "Windows Event Log callback dispatch could not be queued.");
                }
            }
            catch
            {
                // Undone only if this epoch is still current; if Stop already retired it, Stop
                // owns the teardown. The stored subscription handle, if one was stored, is closed
                // here.
                IntPtr retiredSubscription = IntPtr.Zero;
                Queue<DeliverySlot> completedRecords = null;
                lock (sync)
                {
                    if (currentEpoch == epoch)
                    {
                        started = false;
                        retiredSubscription = subscription;
                        subscription = IntPtr.Zero;
                        onRecord = null;
                        onError = null;
                        completedRecords = RetireEpochNoLock(epoch);
                        currentEpoch = null;
                    }
                }
                native.Close(retiredSubscription);
                DisposeCompletedRecords(completedRecords);
                throw;
            }
            finally
            {
                // Non-zero only when the handle was never moved into the field, so an unaccepted
                // subscription is closed here. The bookmark is needed only for Subscribe.
                native.Close(localSubscription);
                native.Close(bookmark);
            }
        }

        /// <summary>
        /// Loops because a new failure cleanup can become pending between the wait and taking the
        /// lock. When called from the error callback of a pending cleanup it returns at once, since
        /// that cleanup has already taken the watcher down. A stopped watcher is left as is. The
        /// handle and records taken under the lock are closed and disposed after the lock is
        /// released.
        /// </summary>
        public void Stop()
        {
            IntPtr localSubscription;
            Queue<DeliverySlot> completedRecords;
            while (true)
            {
                if (!WaitForFailureCleanup(true))
                    return;
                completedRecords = null;
                lock (sync)
                {
                    if (failureCleanupPending)
                        continue;
                    if (!started)
                        return;
                    started = false;
                    localSubscription = subscription;
                    subscription = IntPtr.Zero;
                    onRecord = null;
                    onError = null;
                    StartEpoch epoch = currentEpoch;
                    currentEpoch = null;
                    if (epoch != null)
                        completedRecords = RetireEpochNoLock(epoch);
                }
                break;
            }
            native.Close(localSubscription);
            DisposeCompletedRecords(completedRecords);
        }

        /// <summary>
        /// disposed is set first, so a concurrent Start fails and later native callbacks are
        /// ignored. Stop then tears down any running subscription.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
                disposed = true;
            Stop();
        }

        /// <summary>
        /// Returns true and hands continuation to the epoch's callback owner drain only when the
        /// calling thread is inside this watcher's native callback or drain; otherwise it returns
        /// false and registers nothing.
        /// </summary>
        public bool TryDeferCleanupUntilCallbackOwnersExit(Action continuation)
        {
            if (continuation == null)
                throw new ArgumentNullException("continuation");
            CallbackOwnerContext context = currentCallbackOwner;
            if (context == null || !object.ReferenceEquals(context.Owner, this))
                return false;
            context.Epoch.CallbackOwners.Register(continuation);
            return true;
        }

        /// <summary>
        /// Runs on a native callback thread for one event. A slot is reserved first, which fixes
        /// the event's place in delivery order. The event XML and a bookmark positioned at the
        /// event are then rendered outside the lock. Non-fatal failures become the slot's error,
        /// while fatal ones retire the epoch and propagate. Every path that does not throw returns
        /// 0.
        /// </summary>
        private uint OnNativeEvent(
            StartEpoch expectedEpoch,
            int action,
            IntPtr context,
            IntPtr eventHandle)
        {
            StartEpoch callbackEpoch;
            DeliverySlot slot = ReserveDeliverySlot(expectedEpoch, out callbackEpoch);
            // This covers a stale epoch, a stopped or disposed watcher, or a refused owner entry.
            // The event is dropped and there is no owner entry to release.
            if (slot == null)
                return 0;
            CallbackOwnerContext previousContext = currentCallbackOwner;
            try
            {
                currentCallbackOwner = new CallbackOwnerContext(this, callbackEpoch);
                if (action == WindowsEventLogNativeApi.EvtSubscribeActionError)
                {
                    // For an error action the handle argument carries the error code, truncated to
                    // int.
                    int error = unchecked((int)eventHandle.ToInt64());
                    CompleteDeliverySlotWithFatalRetirement(
                        slot,
                        null,
                        OperationFailure("subscription callback", error));
                    return 0;
                }
                if (action != WindowsEventLogNativeApi.EvtSubscribeActionDeliver)
                {
                    CompleteDeliverySlotWithFatalRetirement(
                        slot,
                        null,
                        new IOException(
                            "Windows Event Log returned an unknown callback action."));
                    return 0;
                }

                IntPtr remoteBookmark = IntPtr.Zero;
                BufferedSecurityEventRecord record = null;
                Exception recordError = null;
                try
                {
                    int error;
                    string xml;
                    if (!native.RenderEventXml(
                        eventHandle,
                        out xml,
                        out error))
                    {
                        throw OperationFailure("render event", error);
                    }

                    // A fresh bookmark is updated to this event and rendered, so the record
                    // carries the position to resume after.
                    remoteBookmark = native.CreateBookmark(null, out error);
                    if (remoteBookmark == IntPtr.Zero)
                    {
                        throw OperationFailure(
                            "create callback bookmark",
                            error);
                    }
                    if (!native.UpdateBookmark(
                        remoteBookmark,
                        eventHandle,
                        out error))
                    {
                        throw OperationFailure("update bookmark", error);
                    }
                    string remoteBookmarkXml;
                    if (!native.RenderBookmarkXml(
                        remoteBookmark,
                        out remoteBookmarkXml,
                        out error))
                    {
                        throw OperationFailure(
                            "render bookmark",
                            error);
                    }
                    // A validation exception here becomes the slot's error, like any other
                    // non-fatal failure.
                    SecurityEventSubscription.ValidateBookmark(remoteBookmarkXml);
                    record = new BufferedSecurityEventRecord(
                        xml,
                        remoteBookmarkXml);
                }
                catch (Exception exception)
                {
                    if (SecurityEventExceptionPolicy.IsFatal(exception))
                    {
                        RetireFatalCallbackEpoch(callbackEpoch);
                        throw;
                    }
                    // The slot still completes with this error, so delivery order is kept and the
                    // drain does not stall at this slot.
                    recordError = exception;
                }
                finally
                {
                    native.Close(remoteBookmark);
                }
                // Non-fatal failures while completing are not rethrown, so the callback still
                // returns 0.
                try
                {
                    CompleteDeliverySlotWithFatalRetirement(
                        slot,
                        record,
                        recordError);
                }
                catch (Exception exception)
                {
                    if (SecurityEventExceptionPolicy.IsFatal(exception))
                        throw;
                }
                return 0;
            }
            finally
            {
                // Restores the outer context and makes the callback's own owner exit. The slot's
                // second exit comes from ReleaseDeliveryOwner.
                currentCallbackOwner = previousContext;
                callbackEpoch.CallbackOwners.Exit();
            }
        }

        /// <summary>
        /// Accepts a callback only for the current, unretired epoch of a started, undisposed
        /// watcher. It enters that epoch's owner drain and enqueues a new slot at the tail.
        /// Assigning the sequence and enqueueing under the same lock keeps queue order equal to
        /// Sequence order.
        /// </summary>
        private DeliverySlot ReserveDeliverySlot(
            StartEpoch expectedEpoch,
            out StartEpoch callbackEpoch)
        {
            DeliverySlot slot;
            lock (sync)
            {
                if (!started ||
                    disposed ||
                    currentEpoch == null ||
                    currentEpoch.Retired ||
                    currentEpoch != expectedEpoch)
                {
                    callbackEpoch = null;
                    slot = null;
                }
                else
                {
                    callbackEpoch = currentEpoch;
                    // The argument 2 pairs with the two Exit calls each slot later makes: one when
                    // OnNativeEvent returns and one in ReleaseDeliveryOwner.
                    if (!callbackEpoch.CallbackOwners.TryEnter(2))
                    {
                        callbackEpoch = null;
                        slot = null;
                    }
                    else
                    {
                        slot = new DeliverySlot
                        {
                            Sequence = nextCallbackSequence++,
                            Epoch = callbackEpoch
                        };
                        deliveries.Enqueue(slot);
                    }
                }
            }
            return slot;
        }

        /// <summary>
        /// Fills a slot, or discards the record when the slot's epoch was retired or replaced in
        /// the meantime, since nothing will drain it. Completing the head slot claims a drain. For
        /// example, with slots 5 and 6 queued, completing 6 first claims nothing; completing 5 then
        /// queues one drain that delivers both. A rejected drain turns into a failure cleanup.
        /// </summary>
        private void CompleteDeliverySlot(
            DeliverySlot slot,
            ISecurityEventRecord record,
            Exception error)
        {
            bool queue = false;
            bool discardUnavailableRecord = false;
            StartEpoch epoch = slot.Epoch;
            lock (sync)
            {
                if (slot.Retired ||
                    epoch.Retired ||
                    !started ||
                    disposed ||
                    currentEpoch != epoch)
                {
                    slot.Retired = true;
                    discardUnavailableRecord = record != null;
                }
                else
                {
                    slot.Record = record;
                    slot.Error = error;
                    slot.Completed = true;
                    queue = TryClaimDrainNoLock(epoch);
                }
            }
            if (discardUnavailableRecord)
                record.Dispose();
            if (queue && !QueueDrain(epoch))
                RetireRejectedDrain(epoch);
        }

        /// <summary>
        /// Fatal exceptions from completion retire the whole epoch before propagating; every
        /// exception is rethrown.
        /// </summary>
        private void CompleteDeliverySlotWithFatalRetirement(
            DeliverySlot slot,
            ISecurityEventRecord record,
            Exception error)
        {
            try
            {
                CompleteDeliverySlot(slot, record, error);
            }
            catch (Exception exception)
            {
                if (SecurityEventExceptionPolicy.IsFatal(exception))
                    RetireFatalCallbackEpoch(slot.Epoch);
                throw;
            }
        }

        /// <summary>
        /// Retires the epoch at most once and disposes its buffered records, which releases their
        /// owner entries. Only fatal disposal errors propagate.
        /// </summary>
        private void RetireFatalCallbackEpoch(StartEpoch epoch)
        {
            Queue<DeliverySlot> completedRecords = null;
            lock (sync)
            {
                if (!epoch.Retired)
                    completedRecords = RetireEpochNoLock(epoch);
            }
            try
            {
                DisposeCompletedRecords(completedRecords);
            }
            catch (Exception exception)
            {
                if (SecurityEventExceptionPolicy.IsFatal(exception))
                    throw;
            }
        }

        /// <summary>
        /// Only the first rejection for a current epoch records a failure. The epoch is retired at
        /// once so further callbacks are refused. The closing and reporting are handed to the
        /// epoch's callback owner drain as a continuation that calls DispatchFailureCleanup.
        /// </summary>
        private void RetireRejectedDrain(StartEpoch epoch)
        {
            Queue<DeliverySlot> completedRecords = null;
            lock (sync)
            {
                if (started && currentEpoch == epoch && !epoch.FailureClaimed)
                {
                    epoch.FailureClaimed = true;
                    epoch.Failure = new IOException(
                        "Windows Event Log delivery dispatch could not be queued.");
                    // Set together with the retirement, so Start and Stop block until the cleanup
                    // has closed the subscription and reported the error.
                    failureCleanupPending = true;
                    failureCleanupEpoch = epoch;
                    completedRecords = RetireEpochNoLock(epoch);
                    epoch.CallbackOwners.Register(delegate
                    {
                        DispatchFailureCleanup(epoch);
                    });
                }
            }
            DisposeCompletedRecords(completedRecords);
        }

        /// <summary>
        /// Tries the cleanup dispatcher first. If the dispatcher runs the action inline on the
        /// scheduling thread, the action starts a dedicated thread instead of cleaning up there. If
        /// queuing fails, a dedicated thread is tried directly. When neither works, the epoch is
        /// marked so that a thread waiting in WaitForFailureCleanup runs the cleanup itself.
        /// </summary>
        private void DispatchFailureCleanup(StartEpoch epoch)
        {
            int schedulingThread = Thread.CurrentThread.ManagedThreadId;
            Action cleanup = delegate
            {
                if (Thread.CurrentThread.ManagedThreadId == schedulingThread)
                {
                    if (!TryStartDedicatedFailureCleanup(epoch))
                        MarkFailureCleanupSchedulingFailed(epoch);
                    return;
                }
                CleanupFailedEpoch(epoch);
            };
            bool queued;
            try
            {
                queued = cleanupDispatcher.Queue(cleanup);
            }
            catch (Exception exception)
            {
                if (SecurityEventExceptionPolicy.IsFatal(exception))
                {
                    MarkFailureCleanupSchedulingFailed(epoch);
                    throw;
                }
                queued = false;
            }
            if (!queued && !TryStartDedicatedFailureCleanup(epoch))
            {
                MarkFailureCleanupSchedulingFailed(epoch);
            }
        }

        /// <summary>
        /// Any exception from the starter marks scheduling as failed; only fatal ones propagate,
        /// and the others return false.
        /// </summary>
        private bool TryStartDedicatedFailureCleanup(StartEpoch epoch)
        {
            try
            {
                return failureCleanupThreadStarter.TryStart(delegate
                {
                    CleanupFailedEpoch(epoch);
                });
            }
            catch (Exception exception)
            {
                MarkFailureCleanupSchedulingFailed(epoch);
                if (SecurityEventExceptionPolicy.IsFatal(exception))
                    throw;
                return false;
            }
        }

        /// <summary>
        /// Ignored if the cleanup has already finished or another epoch's cleanup is pending;
        /// otherwise it wakes the waiters so one of them can take over.
        /// </summary>
        private void MarkFailureCleanupSchedulingFailed(StartEpoch epoch)
        {
            lock (sync)
            {
                if (object.ReferenceEquals(failureCleanupEpoch, epoch) &&
                    !epoch.FailureCleanupFinished)
                {
                    epoch.FailureCleanupSchedulingFailed = true;
                    Monitor.PulseAll(sync);
                }
            }
        }

        /// <summary>
        /// Runs the failure cleanup at most once per epoch, on whichever thread claims it first: a
        /// pool thread, a dedicated thread or a waiter. If the epoch is still current, the watcher
        /// is stopped under the lock. The subscription is closed and the error callback invoked
        /// outside the lock. The finally block marks completion, clears the pending state and wakes
        /// waiters even when the callback throws.
        /// </summary>
        private void CleanupFailedEpoch(StartEpoch epoch)
        {
            IntPtr localSubscription = IntPtr.Zero;
            Action<Exception> errorCallback = null;
            Exception error = null;
            lock (sync)
            {
                if (!epoch.FailureClaimed ||
                    epoch.FailureCleanupClaimed ||
                    epoch.FailureCleanupFinished)
                {
                    return;
                }

                epoch.FailureCleanupClaimed = true;
                // If the epoch is no longer current, nothing is stopped or reported and only the
                // completion bookkeeping runs.
                if (started && currentEpoch == epoch)
                {
                    started = false;
                    localSubscription = subscription;
                    subscription = IntPtr.Zero;
                    currentEpoch = null;
                    errorCallback = onError;
                    onRecord = null;
                    onError = null;
                }
                error = epoch.Failure;
            }

            try
            {
                native.Close(localSubscription);
                WindowsNativeSecurityEventWatcher previousReporter =
                    currentFailureReporter;
                try
                {
                    // Marks this thread as the reporter, so a Start or Stop called from the
                    // callback does not wait on this unfinished cleanup.
                    currentFailureReporter = this;
                    if (errorCallback != null)
                        errorCallback(error);
                }
                finally
                {
                    currentFailureReporter = previousReporter;
                }
            }
            finally
            {
                lock (sync)
                {
                    epoch.FailureCleanupFinished = true;
                    if (object.ReferenceEquals(failureCleanupEpoch, epoch))
                    {
                        failureCleanupEpoch = null;
                        failureCleanupPending = false;
                    }
                    Monitor.PulseAll(sync);
                }
            }
        }

        /// <summary>
        /// Waits under sync until no failure cleanup is pending. When the caller is the cleanup's
        /// own error callback, it returns false for Stop and throws for Start. If the cleanup could
        /// not be scheduled and no thread has claimed it, the waiting thread runs it outside the
        /// lock and then checks again.
        /// </summary>
        private bool WaitForFailureCleanup(bool allowReporterReturn)
        {
            while (true)
            {
                StartEpoch pendingCleanup = null;
                lock (sync)
                {
                    if (!failureCleanupPending)
                        return true;
                    if (object.ReferenceEquals(
                        currentFailureReporter,
                        this))
                    {
                        if (allowReporterReturn)
                            return false;
                        throw new InvalidOperationException(
                            "Failure cleanup is still reporting its error.");
                    }
                    if (failureCleanupEpoch != null &&
                        failureCleanupEpoch.FailureCleanupSchedulingFailed &&
                        !failureCleanupEpoch.FailureCleanupClaimed)
                    {
                        pendingCleanup = failureCleanupEpoch;
                    }
                    else
                    {
                        Monitor.Wait(sync);
                    }
                }
                if (pendingCleanup != null)
                    CleanupFailedEpoch(pendingCleanup);
            }
        }

        /// <summary>
        /// Claims the single drain of an accepted, live epoch only when the head of the queue is
        /// that epoch's completed slot. A slot of another epoch at the head blocks the claim. The
        /// caller must hold sync.
        /// </summary>
        private bool TryClaimDrainNoLock(StartEpoch epoch)
        {
            if (epoch == null ||
                epoch.Retired ||
                !epoch.Accepted ||
                epoch.DrainQueued ||
                deliveries.Count == 0)
            {
                return false;
            }

            DeliverySlot slot = deliveries.Peek();
            if (slot.Epoch != epoch || !slot.Completed)
                return false;

            epoch.DrainQueued = true;
            return true;
        }

        /// <summary>
        /// Returns false only when the dispatcher rejected the drain, or failed to queue it, while
        /// the epoch is still current. An epoch retired or replaced in the meantime counts as
        /// success, since nothing is left to deliver. DrainQueued is cleared whenever no drain will
        /// run.
        /// </summary>
        private bool QueueDrain(StartEpoch epoch)
        {
            bool accepted;
            lock (sync)
            {
                if (epoch.Retired || currentEpoch != epoch)
                {
                    epoch.DrainQueued = false;
                    return true;
                }
            }
            try
            {
                accepted = dispatcher.Queue(delegate
                {
                    DrainOwned(epoch);
                });
            }
            catch (Exception exception)
            {
                if (SecurityEventExceptionPolicy.IsFatal(exception))
                    throw;
                accepted = false;
            }
            if (accepted)
                return true;

            lock (sync)
            {
                epoch.DrainQueued = false;
                return epoch.Retired || currentEpoch != epoch;
            }
        }

        /// <summary>
        /// Delivers the epoch's completed head slots one at a time, reading the callbacks under
        /// sync and invoking them outside it. It stops at the first slot that is missing,
        /// incomplete or from another epoch. A record is passed to the record callback and is not
        /// disposed afterwards here; if that callback has been cleared, the record is disposed. An
        /// error is dropped when no error callback is set.
        /// </summary>
        private void Drain(StartEpoch epoch)
        {
            while (true)
            {
                DeliverySlot slot;
                Action<ISecurityEventRecord> currentRecordCallback;
                Action<Exception> currentErrorCallback;
                lock (sync)
                {
                    if (epoch.Retired ||
                        !epoch.Accepted ||
                        currentEpoch != epoch ||
                        deliveries.Count == 0 ||
                        deliveries.Peek().Epoch != epoch ||
                        !deliveries.Peek().Completed)
                    {
                        epoch.DrainQueued = false;
                        break;
                    }
                    slot = deliveries.Dequeue();
                    currentRecordCallback = onRecord;
                    currentErrorCallback = onError;
                }

                try
                {
                    if (slot.Record != null)
                    {
                        if (currentRecordCallback == null)
                            slot.Record.Dispose();
                        else
                            currentRecordCallback(slot.Record);
                    }
                    else if (slot.Error != null && currentErrorCallback != null)
                    {
                        currentErrorCallback(slot.Error);
                    }
                }
                catch
                {
                    // A throwing callback releases the drain claim, so a later completion can
                    // queue a new drain for the slots still waiting. The exception propagates to
                    // the dispatcher.
                    lock (sync)
                        epoch.DrainQueued = false;
                    throw;
                }
                finally
                {
                    // The slot has already left the queue, so retirement can no longer release it;
                    // this is its second owner exit.
                    ReleaseDeliveryOwner(slot);
                }
            }
        }

        /// <summary>
        /// Marks the dispatcher thread as a callback owner of the epoch while draining, so
        /// callbacks can defer cleanup through TryDeferCleanupUntilCallbackOwnersExit.
        /// </summary>
        private void DrainOwned(StartEpoch epoch)
        {
            CallbackOwnerContext context = new CallbackOwnerContext(this, epoch);
            CallbackOwnerContext previousContext = currentCallbackOwner;
            try
            {
                currentCallbackOwner = context;
                Drain(epoch);
            }
            finally
            {
                currentCallbackOwner = previousContext;
            }
        }

        /// <summary>
        /// Marks the epoch retired and removes all its slots, completed or not, by rotating the
        /// queue once. Slots of other epochs are re-enqueued in their original order. For example,
        /// retiring A from [A1, B1, A2] leaves [B1] and returns [A1, A2]. Returns null when the
        /// epoch had no slots. The caller holds sync and passes the result to
        /// DisposeCompletedRecords to release the owner entries.
        /// </summary>
        private Queue<DeliverySlot> RetireEpochNoLock(StartEpoch epoch)
        {
            epoch.Retired = true;
            epoch.DrainQueued = false;
            Queue<DeliverySlot> completedRecords = null;
            int queuedCount = deliveries.Count;
            for (int index = 0; index < queuedCount; index++)
            {
                DeliverySlot slot = deliveries.Dequeue();
                if (slot.Epoch == epoch)
                {
                    slot.Retired = true;
                    if (completedRecords == null)
                        completedRecords = new Queue<DeliverySlot>();
                    completedRecords.Enqueue(slot);
                }
                else
                {
                    deliveries.Enqueue(slot);
                }
            }
            return completedRecords;
        }

        /// <summary>
        /// Error codes that WindowsEventLogFailure.IsMissing accepts are classified as Missing, all
        /// others as Corrupt.
        /// </summary>
        private static WindowsEventLogOperationException OperationFailure(
            string operation,
            int error)
        {
            return new WindowsEventLogOperationException(
                WindowsEventLogFailure.IsMissing(error)
                    ? SecurityEventBookmarkValidationKind.Missing
                    : SecurityEventBookmarkValidationKind.Corrupt,
                operation,
                error);
        }

        /// <summary>
        /// Disposes each slot's record and releases each slot's owner entry, even when a dispose
        /// throws. The first exception is rethrown after all slots are processed. A null queue
        /// means nothing to do.
        /// </summary>
        private void DisposeCompletedRecords(
            Queue<DeliverySlot> deliveries)
        {
            if (deliveries == null)
                return;
            Exception error = null;
            while (deliveries.Count > 0)
            {
                DeliverySlot slot = deliveries.Dequeue();
                try
                {
                    if (slot.Record != null)
                        slot.Record.Dispose();
                }
                catch (Exception exception)
                {
                    if (error == null)
                        error = exception;
                }
                finally
                {
                    ReleaseDeliveryOwner(slot);
                }
            }
            if (error != null)
                throw error;
        }

        /// <summary>
        /// Interlocked.Exchange makes the owner exit happen once per slot, whichever path releases
        /// it first.
        /// </summary>
        private static void ReleaseDeliveryOwner(DeliverySlot delivery)
        {
            if (Interlocked.Exchange(ref delivery.DeliveryOwnerReleased, 1) == 0)
                delivery.Epoch.CallbackOwners.Exit();
        }
    }

    /// <summary>
    /// Holds an event's XML and its bookmark as plain strings, so it needs no native handle after
    /// construction. The constructor rejects null or empty XML and validates the bookmark. Dispose
    /// may be called repeatedly; after it, both accessors throw ObjectDisposedException.
    /// </summary>
    internal sealed class BufferedSecurityEventRecord : ISecurityEventRecord, IDisposable
    {
        private readonly string eventXml;
        private readonly string bookmarkXml;
        private int disposed;

        internal BufferedSecurityEventRecord(string eventXml, string bookmarkXml)
        {
            if (string.IsNullOrEmpty(eventXml))
                throw new ArgumentException("Event XML is required.", "eventXml");
            SecurityEventSubscription.ValidateBookmark(bookmarkXml);
            this.eventXml = eventXml;
            this.bookmarkXml = bookmarkXml;
        }

        public string ToXml()
        {
            DemandNotDisposed();
            return eventXml;
        }

        public string GetBookmarkXml()
        {
            DemandNotDisposed();
            return bookmarkXml;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref disposed, 1);
        }

        private void DemandNotDisposed()
        {
            if (Thread.VolatileRead(ref disposed) != 0)
            {
                throw new ObjectDisposedException(
                    typeof(BufferedSecurityEventRecord).FullName);
            }
        }
    }
}
