/*
 * Runs the background USB protection service: it wires device-change and timer events into a
 * single-consumer work queue whose consumer is ReconcileSafely, and admits pipe commands through
 * leases that count active work under one lock. Prepare-lifecycle commands move the worker into
 * Draining and can either commit it or roll it back to Running. A protection pause blocks
 * automatic and ordinary mutation until a kernel mutex opened from a token is released, which a
 * dedicated monitor thread waits for. Stop is asynchronous: BeginStop marks Stopping and a
 * background thread waits in short slices for the pipe, the queue, the pause monitor and admitted
 * commands before disposing dependencies and reporting Stopped. Failures become bounded error
 * lists, and each distinct diagnostic report is written once and cached.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Coordinates start, drain, pause, command admission and stop. Every mutable field below is
    /// guarded by sync, and waiting threads re-check state after each PulseAll, so any change that
    /// can release a waiter must pulse.
    /// </summary>
    internal sealed class UsbProtectionServiceWorker
        : IServiceCommandAdmissionGate,
          IServiceProtectionPauseControl,
          IServiceProtectionIntentReloadControl,
          IServiceWorkerDiagnostics
    {
        /// <summary>
        /// Bounds each wait in the stop-completion loop, so it re-checks pipe, queue, monitor and
        /// command counts at least every 100 ms.
        /// </summary>
        private static readonly TimeSpan StopCompletionWaitSlice =
            TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Passed to timer.Start; each Elapsed event goes through RequestReconciliation, so a
        /// reconcile is requested roughly every 5 seconds while Running or Draining.
        /// </summary>
        private static readonly TimeSpan ReconcileInterval =
            TimeSpan.FromSeconds(5);
        /// <summary>
        /// An incomplete diagnostic (report write failed or its text was rejected) is reused for
        /// this long before PrepareError tries writing it again.
        /// </summary>
        private static readonly TimeSpan DiagnosticRetryInterval =
            TimeSpan.FromMinutes(1);
        /// <summary>
        /// Cap on distinct diagnostic keys; beyond it the oldest inserted key is evicted first.
        /// </summary>
        private const int MaximumDiagnosticCacheEntries = 128;
        private readonly IProtectionModeCoordinator coordinator;
        private readonly IUsbDeviceRuleReconciler reconciler;
        private readonly IServicePipeServerHost pipeHost;
        private readonly IDeviceChangeSource deviceChanges;
        private readonly IPeriodicReconciliationTimer timer;
        private readonly ISingleConsumerServiceWorkQueue queue;
        private readonly TimeSpan stopTimeout;
        /// <summary>
        /// Single monitor for all state transitions, counters and error lists; Monitor.Wait on it
        /// is how drain, pause and stop wait for in-flight work.
        /// </summary>
        private readonly object sync = new object();
        private readonly IDiagnosticReportWriter diagnosticWriter;
        private readonly IClock diagnosticClock;
        private readonly IProtectionIntentReader intentReader;
        private readonly IProtectionPauseLifetimeKernel pauseLifetimeKernel;
        private readonly IServiceBackgroundThreadStarter pauseMonitorStarter;
        private readonly IProtectionAuditLifecycle auditLifecycle;
        /// <summary>
        /// Second handle in the pause monitor's WaitAny; InitiateStop sets it to wake the monitor
        /// without ending the pause, and BeginProtectionPause resets it before starting a monitor.
        /// </summary>
        private readonly ManualResetEvent protectionPauseMonitorStop =
            new ManualResetEvent(false);
        /// <summary>
        /// Maps a SHA-256 key of an error to its technical text; ordinal comparison because keys
        /// are base64 strings.
        /// </summary>
        private readonly Dictionary<string, DiagnosticCacheEntry> diagnosticCache =
            new Dictionary<string, DiagnosticCacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order of cache keys, used only to pick eviction victims; updating an existing
        /// key does not move it.
        /// </summary>
        private readonly Queue<string> diagnosticCacheOrder = new Queue<string>();
        private UsbProtectionWorkerState state;
        /// <summary>
        /// Reported by GetSnapshot; recomputed by LatestErrorUnderLock whenever an error list
        /// changes, and set directly by RecordFailure.
        /// </summary>
        private ProtectionError lastError;
        /// <summary>
        /// Holds at most one entry per code and at most 64 entries, oldest first.
        /// </summary>
        private List<ProtectionError> serviceErrors = new List<ProtectionError>();
        /// <summary>
        /// Replaced wholesale on each reconcile failure and emptied on a clean reconcile;
        /// reassigned rather than mutated so prepared lists never alias.
        /// </summary>
        private List<ProtectionError> reconciliationErrors =
            new List<ProtectionError>();
        /// <summary>
        /// Counts reconciles that passed the intent check; exposed only through snapshots.
        /// </summary>
        private long reconciliationAttempts;
        /// <summary>
        /// Every admitted lease, reads included; stop completion waits for this to reach zero.
        /// </summary>
        private int activeCommands;
        /// <summary>
        /// Non-read leases only; drain and pause wait for this to reach zero (or one, for a drain
        /// owner counting itself).
        /// </summary>
        private int activeMutationCommands;
        /// <summary>
        /// Once true, CompleteCommand will not roll the drain back to Running.
        /// </summary>
        private bool drainCommitted;
        /// <summary>
        /// True once the queue is paused and mutations have finished; lifecycle commands may join
        /// an existing drain only when it is set.
        /// </summary>
        private bool drainReady;
        /// <summary>
        /// Bumped on every drain entry and on stop; a lease owns the drain only while its saved
        /// generation still matches.
        /// </summary>
        private long drainGeneration;
        /// <summary>
        /// Allows one lifecycle command (prepare or Recover) at a time.
        /// </summary>
        private bool lifecycleCommandActive;
        /// <summary>
        /// True from the moment a pause is admitted until its monitor starts or the attempt is
        /// rolled back; blocks new mutations and reconciles meanwhile.
        /// </summary>
        private bool protectionPauseBeginning;
        /// <summary>
        /// Token of the active pause; null means not paused.
        /// </summary>
        private string protectionPauseToken;
        /// <summary>
        /// Lets a repeated EndProtectionPause with the same token report success after the pause
        /// already ended.
        /// </summary>
        private string lastCompletedPauseToken;
        /// <summary>
        /// True while ReconcileSafely runs, so BeginProtectionPause can wait for an automatic
        /// mutation to finish.
        /// </summary>
        private bool automaticMutationActive;
        /// <summary>
        /// Set when an intent reload arrives during a pause; EndProtectionPause then enqueues the
        /// deferred reconcile.
        /// </summary>
        private bool intentReloadPending;
        /// <summary>
        /// Thread running MonitorProtectionPauseLifetime; cleared by that thread when it exits.
        /// </summary>
        private Thread protectionPauseMonitor;
        /// <summary>
        /// These flags record how far Start got so CleanupPartialStart stops only what was started.
        /// </summary>
        private bool eventsAttached;
        private bool pipeStarted;
        private bool watcherStarted;
        /// <summary>
        /// Set when an event arrives during Starting; Start enqueues one reconcile for it once
        /// Running.
        /// </summary>
        private bool startupReconcilePending;
        private bool timerStarted;
        /// <summary>
        /// Set by whichever cleanup path disposes first; a Faulted worker with this set counts as
        /// finished for BeginStop and WaitForStopped.
        /// </summary>
        private bool dependenciesDisposed;
        /// <summary>
        /// Stop progress flags; the three *StopCompleted flags must all be true, with no active
        /// commands, before FinalizeStop runs.
        /// </summary>
        private bool stopInitiated;
        private bool pipeStopCompleted;
        private bool queueStopCompleted;
        private bool pauseMonitorStopCompleted;
        private bool cleanupStarted;
        /// <summary>
        /// At most one stop-completion thread is ever created.
        /// </summary>
        private Thread stopCompletionThread;

        /// <summary>
        /// Uses the Windows pause-lifetime kernel and delegates to the fuller constructors.
        /// </summary>
        internal UsbProtectionServiceWorker(
            IProtectionModeCoordinator coordinator,
            IUsbDeviceRuleReconciler reconciler,
            IServicePipeServerHost pipeHost,
            IDeviceChangeSource deviceChanges,
            IPeriodicReconciliationTimer timer,
            ISingleConsumerServiceWorkQueue queue,
            TimeSpan stopTimeout,
            IDiagnosticReportWriter diagnosticWriter,
            IClock diagnosticClock,
            IProtectionIntentReader intentReader)
            : this(
                coordinator,
                reconciler,
                pipeHost,
                deviceChanges,
                timer,
                queue,
                stopTimeout,
                diagnosticWriter,
                diagnosticClock,
                intentReader,
                WindowsProtectionPauseLifetimeKernel.Instance)
        {
        }

        /// <summary>
        /// Supplies the default background-thread starter for the pause monitor.
        /// </summary>
        internal UsbProtectionServiceWorker(
            IProtectionModeCoordinator coordinator,
            IUsbDeviceRuleReconciler reconciler,
            IServicePipeServerHost pipeHost,
            IDeviceChangeSource deviceChanges,
            IPeriodicReconciliationTimer timer,
            ISingleConsumerServiceWorkQueue queue,
            TimeSpan stopTimeout,
            IDiagnosticReportWriter diagnosticWriter,
            IClock diagnosticClock,
            IProtectionIntentReader intentReader,
            IProtectionPauseLifetimeKernel pauseLifetimeKernel)
            : this(
                coordinator,
                reconciler,
                pipeHost,
                deviceChanges,
                timer,
                queue,
                stopTimeout,
                diagnosticWriter,
                diagnosticClock,
                intentReader,
                pauseLifetimeKernel,
                SystemServiceBackgroundThreadStarter.Instance)
        {
        }

        /// <summary>
        /// Supplies a null audit lifecycle, so audit start and stop do nothing beyond what that
        /// instance does.
        /// </summary>
        internal UsbProtectionServiceWorker(
            IProtectionModeCoordinator coordinator,
            IUsbDeviceRuleReconciler reconciler,
            IServicePipeServerHost pipeHost,
            IDeviceChangeSource deviceChanges,
            IPeriodicReconciliationTimer timer,
            ISingleConsumerServiceWorkQueue queue,
            TimeSpan stopTimeout,
            IDiagnosticReportWriter diagnosticWriter,
            IClock diagnosticClock,
            IProtectionIntentReader intentReader,
            IProtectionPauseLifetimeKernel pauseLifetimeKernel,
            IServiceBackgroundThreadStarter pauseMonitorStarter)
            : this(
                coordinator,
                reconciler,
                pipeHost,
                deviceChanges,
                timer,
                queue,
                stopTimeout,
                diagnosticWriter,
                diagnosticClock,
                intentReader,
                pauseLifetimeKernel,
                pauseMonitorStarter,
                NullAuditLifecycle.Instance)
        {
        }

        /// <summary>
        /// Validates and stores dependencies and leaves the worker in Created. diagnosticWriter may
        /// be null, in which case PrepareError never writes reports; a null clock falls back to
        /// SystemClock.
        /// </summary>
        internal UsbProtectionServiceWorker(
            IProtectionModeCoordinator coordinator,
            IUsbDeviceRuleReconciler reconciler,
            IServicePipeServerHost pipeHost,
            IDeviceChangeSource deviceChanges,
            IPeriodicReconciliationTimer timer,
            ISingleConsumerServiceWorkQueue queue,
            TimeSpan stopTimeout,
            IDiagnosticReportWriter diagnosticWriter,
            IClock diagnosticClock,
            IProtectionIntentReader intentReader,
            IProtectionPauseLifetimeKernel pauseLifetimeKernel,
            IServiceBackgroundThreadStarter pauseMonitorStarter,
            IProtectionAuditLifecycle auditLifecycle)
        {
            if (coordinator == null) throw new ArgumentNullException("coordinator");
            if (reconciler == null) throw new ArgumentNullException("reconciler");
            if (pipeHost == null) throw new ArgumentNullException("pipeHost");
            if (deviceChanges == null) throw new ArgumentNullException("deviceChanges");
            if (timer == null) throw new ArgumentNullException("timer");
            if (queue == null) throw new ArgumentNullException("queue");
            if (intentReader == null) throw new ArgumentNullException("intentReader");
            if (pauseLifetimeKernel == null)
                throw new ArgumentNullException("pauseLifetimeKernel");
            if (pauseMonitorStarter == null)
                throw new ArgumentNullException("pauseMonitorStarter");
            if (auditLifecycle == null)
                throw new ArgumentNullException("auditLifecycle");
            // The stop timeout is a wait bound for Stop and partial-start cleanup, and
            // WaitForStopped rejects non-positive values, so zero or negative is refused here.
            if (stopTimeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("stopTimeout");
            this.coordinator = coordinator;
            this.reconciler = reconciler;
            this.pipeHost = pipeHost;
            this.deviceChanges = deviceChanges;
            this.timer = timer;
            this.queue = queue;
            this.stopTimeout = stopTimeout;
            this.diagnosticWriter = diagnosticWriter;
            this.diagnosticClock = diagnosticClock ?? new SystemClock();
            this.intentReader = intentReader;
            this.pauseLifetimeKernel = pauseLifetimeKernel;
            this.pauseMonitorStarter = pauseMonitorStarter;
            this.auditLifecycle = auditLifecycle;
            state = UsbProtectionWorkerState.Created;
        }

        /// <summary>
        /// Only the first call from Created starts anything; later calls return silently. On any
        /// non-critical failure the started parts are torn down, the worker becomes Faulted, and a
        /// generic exception is thrown.
        /// </summary>
        internal void Start()
        {
            lock (sync)
            {
                if (state != UsbProtectionWorkerState.Created) return;
                state = UsbProtectionWorkerState.Starting;
            }

            try
            {
                // Events are attached before their sources start so no change is missed; while
                // state is Starting, RequestReconciliation only sets startupReconcilePending.
                AttachEvents();
                queue.Start(ReconcileSafely);
                deviceChanges.Start();
                watcherStarted = true;
                // Recovery and the first reconcile run synchronously on the calling thread, before
                // the pipe accepts commands, so clients see reconciled state from their first
                // request.
                RecoverSafely();
                ReconcileSafely();
                pipeHost.Start();
                pipeStarted = true;
                timer.Start(ReconcileInterval);
                timerStarted = true;
                // Reading and clearing the pending flag in the same lock as the Running transition
                // means any later event enqueues directly, and any earlier one is enqueued once
                // here.
                bool pendingReconcile;
                lock (sync)
                {
                    state = UsbProtectionWorkerState.Running;
                    pendingReconcile = startupReconcilePending;
                    startupReconcilePending = false;
                }
                if (pendingReconcile) queue.Enqueue();
            }
            catch (Exception exception)
            {
                // Only out-of-memory and stack-overflow propagate unchanged; every other exception
                // is recorded and replaced.
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "USB-SERVICE-START",
                    "start-service-worker",
                    "service-worker",
                    exception);
                // Cleanup runs before Faulted is published, so WaitForStopped never sees Faulted
                // without dependenciesDisposed on this path.
                CleanupPartialStart();
                lock (sync) state = UsbProtectionWorkerState.Faulted;
                throw new InvalidOperationException(
                    "The USB protection service could not start.");
            }
        }

        /// <summary>
        /// A second caller while Draining just waits for the first drain to become ready. Only
        /// Running enters the drain; each entry gets a new generation, pauses the queue outside the
        /// lock, then waits for in-flight mutation commands to finish.
        /// </summary>
        internal void EnterDrain()
        {
            bool prepare = false;
            lock (sync)
            {
                if (state == UsbProtectionWorkerState.Draining)
                {
                    // The loop also ends if the state leaves Draining (for example, a stop), so a
                    // waiter never hangs on an abandoned drain.
                    while (!drainReady &&
                        state == UsbProtectionWorkerState.Draining)
                        Monitor.Wait(sync);
                    return;
                }
                if (state != UsbProtectionWorkerState.Running) return;
                state = UsbProtectionWorkerState.Draining;
                drainCommitted = false;
                drainReady = false;
                drainGeneration = NextDrainGeneration(drainGeneration);
                prepare = true;
            }

            try
            {
                // Called outside the lock because pausing may wait for the queue consumer, which
                // itself takes the lock in ReconcileSafely.
                if (prepare) queue.PauseAndDrain();
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                lock (sync)
                {
                    // On failure the drain is forced committed and ready so waiters are released
                    // and it cannot be rolled back; the state stays Draining.
                    drainCommitted = true;
                    drainReady = true;
                    Monitor.PulseAll(sync);
                }
                RecordFailure(
                    "USB-SERVICE-DRAIN",
                    "enter-drain",
                    "service-worker",
                    exception);
                throw new InvalidOperationException(
                    "The service could not enter drain safely.");
            }
            lock (sync)
            {
                // Unlike PrepareOwnedDrain, this caller holds no admission unit, so it waits for
                // the count to reach zero.
                while (activeMutationCommands != 0 &&
                    state == UsbProtectionWorkerState.Draining)
                    Monitor.Wait(sync);
                if (state == UsbProtectionWorkerState.Draining)
                    drainReady = true;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// After this, a later CompleteCommand keeps the worker Draining even for a rejected
        /// prepare outcome.
        /// </summary>
        internal void CommitDrain()
        {
            lock (sync)
            {
                if (state == UsbProtectionWorkerState.Draining)
                    drainCommitted = true;
            }
        }

        internal void ExitDrain()
        {
        }

        /// <summary>
        /// Blocks for at most stopTimeout. On timeout the failure is recorded and thrown, but the
        /// background stop keeps running and may still reach Stopped later.
        /// </summary>
        internal void Stop()
        {
            BeginStop();
            if (!WaitForStopped(stopTimeout))
            {
                RecordFailure(
                    "USB-SERVICE-STOP-TIMEOUT",
                    "stop-service-worker",
                    "service-worker");
                throw new TimeoutException(
                    "The USB protection service is still stopping.");
            }
        }

        /// <summary>
        /// Idempotent: returns for Stopped, for a Faulted worker already cleaned up, and for repeat
        /// calls. The first call commits any drain and bumps the generation so a drain-owning lease
        /// no longer matches, then pulses so drain and pause waiters re-check state and exit.
        /// </summary>
        internal void BeginStop()
        {
            bool initiate = false;
            lock (sync)
            {
                if (state == UsbProtectionWorkerState.Stopped) return;
                if (state == UsbProtectionWorkerState.Faulted &&
                    dependenciesDisposed) return;
                if (!stopInitiated)
                {
                    stopInitiated = true;
                    state = UsbProtectionWorkerState.Stopping;
                    drainCommitted = true;
                    drainGeneration = NextDrainGeneration(drainGeneration);
                    initiate = true;
                    Monitor.PulseAll(sync);
                }
            }
            // Runs outside the lock because it signals other threads and creates the completion
            // thread.
            if (initiate) InitiateStop();
        }

        private void InitiateStop()
        {
            // The worker reports Stopped only after the pipe, the queue, the
            // pause monitor and every admitted command are quiescent.
            protectionPauseMonitorStop.Set();
            // Only asks the pipe to stop; waiting for it happens in the completion loop through
            // TryWaitForPipe.
            SafeRequestStop(pipeHost);
            // Completing stop on another thread prevents the worker from
            // self-waiting while always returning control promptly.
            EnsureStopCompletionThread();
        }

        /// <summary>
        /// Runs first on the completion thread: detaching events before stopping the sources stops
        /// new enqueues, and the zero-timeout queue stop is a non-blocking attempt whose result
        /// seeds queueStopCompleted.
        /// </summary>
        private void PrepareBackgroundStop()
        {
            DetachEvents();
            SafeStop(deviceChanges);
            SafeStop(timer);
            bool drained = TryStopQueue(TimeSpan.Zero);
            lock (sync)
            {
                queueStopCompleted = drained;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// A false result, whether from timeout or failure, leaves the queue to be retried on the
        /// next slice.
        /// </summary>
        private bool TryStopQueue(TimeSpan timeout)
        {
            try
            {
                return queue.StopAndDrain(timeout);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "USB-SERVICE-QUEUE-STOP",
                    "stop-work-queue",
                    "service-worker",
                    exception);
                return false;
            }
        }

        /// <summary>
        /// The null check under the lock guarantees a single completion thread; a background thread
        /// does not keep the process alive.
        /// </summary>
        private void EnsureStopCompletionThread()
        {
            lock (sync)
            {
                if (stopCompletionThread != null ||
                    state == UsbProtectionWorkerState.Stopped) return;
                stopCompletionThread = new Thread(CompleteStopWhenSafe);
                stopCompletionThread.IsBackground = true;
                stopCompletionThread.Name =
                    "UsbReadOnlyGuard.StopCompletion";
                stopCompletionThread.Start();
            }
        }

        /// <summary>
        /// Loops until the pipe, queue and pause monitor report stopped and no admitted command
        /// remains. Each pass retries only unfinished parts with 100 ms slices, then waits up to
        /// one slice or until a pulse. The loop has no deadline of its own; Stop's timeout bounds
        /// only its caller.
        /// </summary>
        private void CompleteStopWhenSafe()
        {
            PrepareBackgroundStop();
            for (;;)
            {
                bool pipeComplete;
                bool queueComplete;
                bool monitorComplete;
                lock (sync)
                {
                    pipeComplete = pipeStopCompleted;
                    queueComplete = queueStopCompleted;
                    monitorComplete = pauseMonitorStopCompleted;
                }
                if (!pipeComplete)
                {
                    pipeComplete = TryWaitForPipe(StopCompletionWaitSlice);
                    if (pipeComplete)
                    {
                        lock (sync)
                        {
                            pipeStopCompleted = true;
                            Monitor.PulseAll(sync);
                        }
                    }
                }
                if (!queueComplete)
                {
                    queueComplete = TryStopQueue(StopCompletionWaitSlice);
                    if (queueComplete)
                    {
                        lock (sync)
                        {
                            queueStopCompleted = true;
                            Monitor.PulseAll(sync);
                        }
                    }
                }
                if (!monitorComplete)
                {
                    monitorComplete = TryWaitForProtectionPauseMonitor(
                        StopCompletionWaitSlice);
                    if (monitorComplete)
                    {
                        lock (sync)
                        {
                            pauseMonitorStopCompleted = true;
                            Monitor.PulseAll(sync);
                        }
                    }
                }
                lock (sync)
                {
                    // activeCommands covers reads as well, so an in-flight GetStatus also delays
                    // Stopped until its lease completes or is disposed.
                    if (pipeStopCompleted && queueStopCompleted &&
                        pauseMonitorStopCompleted && activeCommands == 0) break;
                    Monitor.Wait(sync, StopCompletionWaitSlice);
                }
            }
            FinalizeStop();
        }

        /// <summary>
        /// The cleanupStarted flag makes disposal run once. Stopped is published even when a
        /// disposal fails; that case is only recorded.
        /// </summary>
        private void FinalizeStop()
        {
            lock (sync)
            {
                if (cleanupStarted) return;
                cleanupStarted = true;
            }
            if (!DisposeDependencies())
                RecordFailure(
                    "USB-SERVICE-CLEANUP",
                    "dispose-service-worker",
                    "service-worker");
            lock (sync)
            {
                state = UsbProtectionWorkerState.Stopped;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Returns true on Stopped, or on Faulted after cleanup. The deadline is fixed up front, so
        /// repeated wake-ups shrink the remaining wait: with a 10 s timeout and a pulse at 4 s, the
        /// next wait is about 6 s.
        /// </summary>
        internal bool WaitForStopped(TimeSpan timeout)
        {
            if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("timeout");
            DateTime deadline = DateTime.UtcNow + timeout;
            lock (sync)
            {
                while (state != UsbProtectionWorkerState.Stopped &&
                    (state != UsbProtectionWorkerState.Faulted || !dependenciesDisposed))
                {
                    TimeSpan wait = deadline - DateTime.UtcNow;
                    if (wait <= TimeSpan.Zero) return false;
                    Monitor.Wait(sync, wait);
                }
                return true;
            }
        }

        /// <summary>
        /// Copies state, last error and attempt count under one lock so the three values are
        /// mutually consistent.
        /// </summary>
        internal UsbProtectionWorkerSnapshot GetSnapshot()
        {
            lock (sync) return new UsbProtectionWorkerSnapshot(state, lastError, reconciliationAttempts);
        }

        /// <summary>
        /// No monitor recorded counts as stopped; the monitor clears this field itself when it
        /// exits, so a later slice sees null.
        /// </summary>
        private bool TryWaitForProtectionPauseMonitor(TimeSpan timeout)
        {
            Thread monitor;
            lock (sync) monitor = protectionPauseMonitor;
            if (monitor == null) return true;
            // The monitor thread cannot join itself. Returning false leaves
            // cleanup to the monitor after it releases the lifetime.
            if (monitor == Thread.CurrentThread) return false;
            try
            {
                return monitor.Join(timeout);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "TALRANO-PAUSE-MONITOR-STOP",
                    "stop-pause-lifetime-monitor",
                    "service-worker",
                    exception);
                return false;
            }
        }

        /// <summary>
        /// Returns false unless the token validates, its lifetime mutex opens, and the worker is
        /// Running with no pause active. It blocks new mutations, waits for in-flight mutation
        /// commands and any running reconcile, freezes the queue, then hands the mutex to a monitor
        /// thread. Every failure path disposes the mutex and clears protectionPauseBeginning; only
        /// a started monitor takes ownership.
        /// </summary>
        internal bool BeginProtectionPause(string token)
        {
            if (!ProtectionPauseLifetimeOwner.IsValidToken(token)) return false;
            Mutex lifetime;
            try
            {
                // Opened before taking the lock, so a slow kernel call does not block other state
                // changes.
                lifetime = pauseLifetimeKernel.OpenVerified(token);
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "TALRANO-PAUSE-LIFETIME",
                    "open-pause-lifetime",
                    "service-worker",
                    exception);
                return false;
            }

            lock (sync)
            {
                if (state != UsbProtectionWorkerState.Running ||
                    protectionPauseBeginning || protectionPauseToken != null)
                {
                    lifetime.Dispose();
                    return false;
                }
                // Setting this before waiting makes TryBeginCommand reject new mutations and
                // ReconcileSafely skip, so the wait below cannot be starved.
                protectionPauseBeginning = true;
                while ((activeMutationCommands != 0 || automaticMutationActive) &&
                    state == UsbProtectionWorkerState.Running)
                    Monitor.Wait(sync);
                if (state != UsbProtectionWorkerState.Running)
                {
                    protectionPauseBeginning = false;
                    Monitor.PulseAll(sync);
                    lifetime.Dispose();
                    return false;
                }
            }

            try
            {
                // Done outside the lock because draining may wait on the queue consumer, which
                // needs the lock.
                queue.FreezeAndDrain();
            }
            catch (Exception exception)
            {
                if (IsCritical(exception))
                {
                    lifetime.Dispose();
                    throw;
                }
                // A failed freeze resumes the queue so automatic protection is not left stalled; a
                // resume failure is ignored unless critical.
                try { queue.Resume(); }
                catch (Exception resumeException)
                {
                    if (IsCritical(resumeException))
                    {
                        lifetime.Dispose();
                        throw;
                    }
                }
                lock (sync)
                {
                    protectionPauseBeginning = false;
                    Monitor.PulseAll(sync);
                }
                lifetime.Dispose();
                RecordFailure(
                    "TALRANO-PAUSE-SERVICE-DRAIN",
                    "pause-automatic-protection",
                    "service-worker",
                    exception);
                return false;
            }

            ServiceBackgroundThreadStartResult started;
            lock (sync)
            {
                // A stop during the freeze wins; the pause is abandoned and the mutex released.
                if (state != UsbProtectionWorkerState.Running)
                {
                    protectionPauseBeginning = false;
                    Monitor.PulseAll(sync);
                    lifetime.Dispose();
                    return false;
                }
                // The token is published before the monitor starts so its EndProtectionPause call
                // finds the matching pause.
                protectionPauseToken = token;
                // Cleared so WaitAny waits on the lifetime until either it is released or a later
                // stop sets it.
                protectionPauseMonitorStop.Reset();
                started = pauseMonitorStarter.Start(
                    () => MonitorProtectionPauseLifetime(token, lifetime),
                    "UsbReadOnlyGuard.PauseLifetime");
                if (started.Started)
                {
                    protectionPauseMonitor = started.Thread;
                    protectionPauseBeginning = false;
                    Monitor.PulseAll(sync);
                }
                else
                {
                    // protectionPauseBeginning stays true here until the queue resumes below,
                    // keeping mutations blocked during the rollback.
                    protectionPauseToken = null;
                    protectionPauseMonitor = null;
                }
            }
            if (started.Started) return true;

            Exception resumeFailure = null;
            try
            {
                queue.Resume();
                lock (sync)
                {
                    protectionPauseBeginning = false;
                    Monitor.PulseAll(sync);
                }
                // The intent check decides whether the rollback reconciles at once; a paused or
                // unreadable intent skips it.
                if (ProtectionMutationAllowed("rollback-pause-monitor-start"))
                    queue.Enqueue();
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                resumeFailure = exception;
                lock (sync)
                {
                    protectionPauseBeginning = false;
                    Monitor.PulseAll(sync);
                }
            }
            finally
            {
                lifetime.Dispose();
            }
            Exception failure = started.Failure;
            if (resumeFailure != null)
                RecordFailure(
                    "TALRANO-PAUSE-MONITOR-RESUME",
                    "resume-after-pause-monitor-start",
                    "service-worker",
                    resumeFailure);
            RecordFailure(
                "TALRANO-PAUSE-MONITOR-START",
                "start-pause-lifetime-monitor",
                "service-worker",
                failure);
            return false;
        }

        /// <summary>
        /// Explicit interface entry point; shares all behaviour with the internal method.
        /// </summary>
        bool IServiceProtectionPauseControl.BeginProtectionPause(string token)
        {
            return BeginProtectionPause(token);
        }

        /// <summary>
        /// Returns true when the given token's pause ends, or when that token's pause had already
        /// ended; a different or invalid token returns false. Resuming the queue happens before the
        /// token is cleared, and a reconcile is enqueued if the intent allows mutation or a reload
        /// was deferred.
        /// </summary>
        internal bool EndProtectionPause(string token)
        {
            if (!ProtectionPauseLifetimeOwner.IsValidToken(token)) return false;
            bool pausedAudit;
            bool reloadIntent;
            lock (sync)
            {
                // Idempotence: after a pause ends, a second call with the same token reports
                // success without doing anything.
                if (protectionPauseToken == null)
                    return string.Equals(
                        lastCompletedPauseToken,
                        token,
                        StringComparison.Ordinal);
                if (!string.Equals(protectionPauseToken, token, StringComparison.Ordinal))
                    return false;
            }
            // Read outside the lock because it loads the intent and may start auditing; this also
            // keeps the audit running when the stored intent is still Paused.
            pausedAudit = ProtectionMutationAllowed("resume-automatic-protection");
            reloadIntent = false;
            try
            {
                queue.Resume();
                lock (sync)
                {
                    // A concurrent end may have cleared the pause between the two locks; only the
                    // call that clears the token enqueues work.
                    if (!string.Equals(
                        protectionPauseToken, token, StringComparison.Ordinal))
                        return string.Equals(
                            lastCompletedPauseToken,
                            token,
                            StringComparison.Ordinal);
                    protectionPauseToken = null;
                    lastCompletedPauseToken = token;
                    reloadIntent = intentReloadPending;
                    intentReloadPending = false;
                    Monitor.PulseAll(sync);
                }
                if (pausedAudit || reloadIntent) queue.Enqueue();
                return true;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "TALRANO-PAUSE-SERVICE-RESUME",
                    "resume-automatic-protection",
                    "service-worker",
                    exception);
                return false;
            }
        }

        bool IServiceProtectionPauseControl.EndProtectionPause(string token)
        {
            return EndProtectionPause(token);
        }

        /// <summary>
        /// Reloads the protection intent and requests the ordinary
        /// reconciliation, deferring it while automatic protection is paused.
        /// </summary>
        internal bool ReloadProtectionIntent()
        {
            // Reload requires a reader that can invalidate its cache; otherwise the failure is
            // recorded with no exception and nothing changes.
            IReloadableProtectionIntentReader reloadable =
                intentReader as IReloadableProtectionIntentReader;
            if (reloadable == null)
            {
                RecordFailure(
                    "TALRANO-INTENT-RELOAD",
                    "reload-protection-intent",
                    "protection-intent");
                return false;
            }
            ProtectionIntentState loaded;
            try
            {
                // Invalidating first makes Load read the stored intent again rather than return a
                // cached one.
                reloadable.Invalidate();
                loaded = reloadable.Load();
                if (ProtectionIntentStateValidator.GetError(loaded) != null)
                {
                    RecordIntentReadFailure(
                        "TALRANO-INTENT-CORRUPT",
                        "reload-protection-intent",
                        null);
                    return false;
                }
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordIntentReadFailure(
                    "TALRANO-INTENT-READ",
                    "reload-protection-intent",
                    exception);
                return false;
            }
            // Auditing is needed only while protection is on or paused.
            if (loaded.Intent == ProtectionIntent.Protect ||
                loaded.Intent == ProtectionIntent.Paused)
                EnsureAuditRunningSafely();
            // Clearing runs only after a successful load, so a failed reload leaves its error
            // visible.
            ClearServiceError("TALRANO-INTENT-READ");
            ClearServiceError("TALRANO-INTENT-CORRUPT");
            ClearServiceError("TALRANO-INTENT-RELOAD");

            bool enqueue;
            lock (sync)
            {
                // The intent is already reloaded at this point; returning false during stop only
                // means no reconcile was requested.
                if (state != UsbProtectionWorkerState.Running || stopInitiated)
                    return false;
                // During a pause the reconcile is remembered instead; assigning !enqueue also
                // clears a stale pending flag when enqueueing now.
                enqueue = !protectionPauseBeginning && protectionPauseToken == null;
                intentReloadPending = !enqueue;
            }
            if (enqueue) queue.Enqueue();
            return true;
        }

        bool IServiceProtectionIntentReloadControl.ReloadProtectionIntent()
        {
            return ReloadProtectionIntent();
        }

        /// <summary>
        /// Waits on the lifetime mutex and the stop event. Acquiring the mutex, including through
        /// abandonment, means the holder let go, so the pause ends. A stop wake-up exits without
        /// ending the pause. Whatever happens, the finally block releases the mutex if acquired,
        /// disposes it, and clears pause bookkeeping this thread still owns.
        /// </summary>
        private void MonitorProtectionPauseLifetime(string token, Mutex lifetime)
        {
            bool released = false;
            try
            {
                int index;
                try
                {
                    // WaitAny returns the index of the signalled handle: 0 for the mutex, 1 for
                    // the stop event.
                    index = WaitHandle.WaitAny(
                        new WaitHandle[] { lifetime, protectionPauseMonitorStop });
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this thread, so it must be released
                    // below like a normal acquisition.
                    released = true;
                    index = 0;
                }
                if (index == 0)
                {
                    released = true;
                    EndProtectionPause(token);
                }
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "TALRANO-PAUSE-LIFETIME-WAIT",
                    "wait-pause-lifetime",
                    "service-worker",
                    exception);
                // Ending the pause after a failed wait avoids leaving automatic protection blocked
                // with no monitor.
                EndProtectionPause(token);
            }
            finally
            {
                if (released)
                {
                    // Only the acquiring thread may release; ApplicationException is what
                    // Mutex.ReleaseMutex throws when this thread does not own it.
                    try { lifetime.ReleaseMutex(); }
                    catch (ApplicationException) { }
                }
                lifetime.Dispose();
                lock (sync)
                {
                    // Identity checks keep a late-exiting monitor from clearing a newer pause's
                    // thread or token.
                    if (protectionPauseMonitor == Thread.CurrentThread)
                        protectionPauseMonitor = null;
                    if (string.Equals(
                        protectionPauseToken, token, StringComparison.Ordinal))
                        protectionPauseToken = null;
                    // Pulsing here lets the stop-completion loop and pause waiters observe the
                    // monitor's exit.
                    protectionPauseBeginning = false;
                    Monitor.PulseAll(sync);
                }
            }
        }

        /// <summary>
        /// Admits by command class. Reads pass in Running or Draining; ordinary mutations only in
        /// Running with no pause; other non-lifecycle mutations in Running or Draining with no
        /// pause. For example, SwitchMode during Draining is rejected, while GetStatus during a
        /// pause is admitted. Admitted commands are counted until their lease completes or is
        /// disposed.
        /// </summary>
        public IServiceCommandExecutionLease TryBeginCommand(ServiceCommandKind command)
        {
            // Undefined enum values cast from wire input are rejected before classification.
            if (!Enum.IsDefined(typeof(ServiceCommandKind), command))
                return CommandExecutionLease.Rejected();
            if (IsLifecycleCommand(command))
                return TryBeginLifecycleCommand(command);

            lock (sync)
            {
                bool running = state == UsbProtectionWorkerState.Running;
                bool draining = state == UsbProtectionWorkerState.Draining;
                bool allowed = IsRead(command)
                    ? running || draining
                    : IsOrdinaryMutation(command)
                        ? running && !protectionPauseBeginning &&
                            protectionPauseToken == null
                        : (running || draining) && !protectionPauseBeginning &&
                            protectionPauseToken == null;
                if (!allowed) return CommandExecutionLease.Rejected();
                activeCommands++;
                if (!IsRead(command)) activeMutationCommands++;
                return new CommandExecutionLease(
                    this, command, false, 0);
            }
        }

        /// <summary>
        /// One lifecycle command at a time and none during a pause. A prepare while Running takes
        /// drain ownership with a fresh generation; any lifecycle command may join a drain that is
        /// already ready, without ownership; otherwise only Recover while Running is admitted.
        /// </summary>
        private IServiceCommandExecutionLease TryBeginLifecycleCommand(
            ServiceCommandKind command)
        {
            bool takeOwnership = false;
            long generation = 0;
            lock (sync)
            {
                if (lifecycleCommandActive || protectionPauseBeginning ||
                    protectionPauseToken != null)
                    return CommandExecutionLease.Rejected();
                if (IsPrepareLifecycle(command) &&
                    state == UsbProtectionWorkerState.Running)
                {
                    state = UsbProtectionWorkerState.Draining;
                    drainCommitted = false;
                    drainReady = false;
                    drainGeneration = NextDrainGeneration(drainGeneration);
                    generation = drainGeneration;
                    takeOwnership = true;
                }
                else if (state == UsbProtectionWorkerState.Draining)
                {
                    // Joining a drain still being prepared is refused, so the joiner never runs
                    // before mutations have settled.
                    if (!drainReady) return CommandExecutionLease.Rejected();
                    generation = drainGeneration;
                }
                else if (command != ServiceCommandKind.Recover ||
                    state != UsbProtectionWorkerState.Running)
                {
                    return CommandExecutionLease.Rejected();
                }

                // Hold one admission unit until the lifecycle command completes.
                lifecycleCommandActive = true;
                activeCommands++;
                activeMutationCommands++;
            }

            // A false result means a stop replaced the drain; PrepareOwnedDrain has already
            // released the admission unit.
            if (takeOwnership && !PrepareOwnedDrain(generation))
                return CommandExecutionLease.Rejected();

            return new CommandExecutionLease(
                this, command, takeOwnership, generation);
        }

        /// <summary>
        /// Pauses the queue, then waits until this command's own unit is the only mutation left.
        /// For example, with two ordinary mutations in flight the count is 3, so it waits until
        /// both complete and the count is 1. It returns false if a stop changed the state or
        /// generation meanwhile, and throws after releasing admission if pausing fails.
        /// </summary>
        private bool PrepareOwnedDrain(long generation)
        {
            try
            {
                queue.PauseAndDrain();
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                lock (sync)
                {
                    // The generation check stops this failure from marking a newer drain
                    // committed.
                    if (state == UsbProtectionWorkerState.Draining &&
                        drainGeneration == generation)
                    {
                        drainCommitted = true;
                        drainReady = true;
                    }
                    ReleaseLifecycleAdmission();
                }
                RecordFailure(
                    "USB-SERVICE-DRAIN",
                    "enter-drain",
                    "service-worker",
                    exception);
                throw new InvalidOperationException(
                    "The service could not enter drain safely.");
            }
            lock (sync)
            {
                while (activeMutationCommands > 1 &&
                    state == UsbProtectionWorkerState.Draining &&
                    drainGeneration == generation)
                    Monitor.Wait(sync);
                if (state != UsbProtectionWorkerState.Draining ||
                    drainGeneration != generation)
                {
                    ReleaseLifecycleAdmission();
                    return false;
                }
                drainReady = true;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>
        /// Runs only when the intent permits mutation (Unprotected or Protect); success clears any
        /// earlier recovery error.
        /// </summary>
        private void RecoverSafely()
        {
            if (!ProtectionMutationAllowed("recover-service-state")) return;
            try
            {
                coordinator.Recover();
                ClearServiceError("USB-SERVICE-RECOVERY");
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "USB-SERVICE-RECOVERY",
                    "recover-service-state",
                    "protection-state",
                    exception);
            }
        }

        /// <summary>
        /// The queue's consumer, also called directly once during Start. It is skipped during stop,
        /// fault or pause; otherwise it flags an automatic mutation so a pause waits for it. A null
        /// result is treated as a failure without an exception; a clean result clears
        /// reconciliation errors and the diagnostic cache.
        /// </summary>
        private void ReconcileSafely()
        {
            lock (sync)
            {
                if (state == UsbProtectionWorkerState.Stopping ||
                    state == UsbProtectionWorkerState.Stopped ||
                    state == UsbProtectionWorkerState.Faulted ||
                    protectionPauseBeginning || protectionPauseToken != null)
                    return;
                automaticMutationActive = true;
            }
            try
            {
                if (!ProtectionMutationAllowed("reconcile-devices"))
                    return;
                // Attempts are counted only after the intent check passes, so skipped reconciles
                // do not inflate the count.
                lock (sync) reconciliationAttempts++;
                ReconciliationResult result = reconciler.Reconcile();
                if (result == null)
                {
                    RecordReconciliationFailure(null);
                }
                else if (result.Errors.Count != 0)
                {
                    RecordReconciliationErrors(result.Errors);
                }
                else
                {
                    ClearReconciliationErrors();
                }
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordReconciliationFailure(exception);
            }
            finally
            {
                // Cleared in finally so a failed reconcile never leaves BeginProtectionPause
                // waiting forever.
                lock (sync)
                {
                    automaticMutationActive = false;
                    Monitor.PulseAll(sync);
                }
            }
        }

        /// <summary>
        /// Returns true only for Unprotected or Protect; Paused, read failures and invalid states
        /// return false. A store exception whose code marks corruption is recorded as corrupt, and
        /// any other exception as a read failure. Auditing is ensured for Protect and Paused
        /// regardless of whether the audit start succeeds.
        /// </summary>
        private bool ProtectionMutationAllowed(string step)
        {
            ProtectionIntentState intentState;
            try { intentState = intentReader.Load(); }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                ProtectionIntentStoreException storeException =
                    exception as ProtectionIntentStoreException;
                string code = storeException != null &&
                    string.Equals(
                        storeException.ErrorCode,
                        "TALRANO-INTENT-CORRUPT",
                        StringComparison.Ordinal)
                        ? "TALRANO-INTENT-CORRUPT"
                        : "TALRANO-INTENT-READ";
                RecordIntentReadFailure(code, step, exception);
                return false;
            }
            if (ProtectionIntentStateValidator.GetError(intentState) != null)
            {
                RecordIntentReadFailure("TALRANO-INTENT-CORRUPT", step, null);
                return false;
            }
            if (intentState.Intent == ProtectionIntent.Protect ||
                intentState.Intent == ProtectionIntent.Paused)
                EnsureAuditRunningSafely();
            ClearServiceError("TALRANO-INTENT-READ");
            ClearServiceError("TALRANO-INTENT-CORRUPT");
            return intentState.Intent == ProtectionIntent.Unprotected ||
                intentState.Intent == ProtectionIntent.Protect;
        }

        /// <summary>
        /// Audit start failures are recorded but never block the caller's decision.
        /// </summary>
        private bool EnsureAuditRunningSafely()
        {
            try
            {
                auditLifecycle.EnsureRunning();
                ClearServiceError("TALRANO-AUDIT-START");
                return true;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "TALRANO-AUDIT-START",
                    "ensure-audit-running",
                    "removable-storage-audit",
                    exception);
                return false;
            }
        }

        private void RecordIntentReadFailure(
            string code,
            string step,
            Exception exception)
        {
            RecordFailure(
                code, step, "protection-intent", exception);
        }

        /// <summary>
        /// Handler for device and timer events, also reused after commands. The condition parses as
        /// (not Running and not Draining) or pausing or paused, so requests during a pause are
        /// dropped, not queued; EndProtectionPause requests a fresh reconcile instead.
        /// </summary>
        private void RequestReconciliation(object sender, EventArgs eventArgs)
        {
            lock (sync)
            {
                if (state == UsbProtectionWorkerState.Starting)
                {
                    startupReconcilePending = true;
                    return;
                }
                if (state != UsbProtectionWorkerState.Running &&
                    state != UsbProtectionWorkerState.Draining ||
                    protectionPauseBeginning || protectionPauseToken != null)
                    return;
            }
            // Enqueued outside the lock so a blocking queue never holds the worker lock.
            queue.Enqueue();
        }

        private void AttachEvents()
        {
            deviceChanges.Changed += RequestReconciliation;
            timer.Elapsed += RequestReconciliation;
            eventsAttached = true;
        }

        /// <summary>
        /// The flag makes detaching idempotent, since both the stop and failed-start paths call it.
        /// </summary>
        private void DetachEvents()
        {
            if (!eventsAttached) return;
            deviceChanges.Changed -= RequestReconciliation;
            timer.Elapsed -= RequestReconciliation;
            eventsAttached = false;
        }

        /// <summary>
        /// Runs on Start's thread after a failure. Each source is stopped only if it was started
        /// but is disposed either way. The pipe gets up to stopTimeout to stop, and the queue gets
        /// a bounded drain. dependenciesDisposed is set at the end so BeginStop and WaitForStopped
        /// treat the Faulted worker as finished.
        /// </summary>
        private void CleanupPartialStart()
        {
            DetachEvents();
            if (timerStarted) SafeStop(timer);
            SafeDispose(timer);
            timerStarted = false;
            if (watcherStarted) SafeStop(deviceChanges);
            SafeDispose(deviceChanges);
            watcherStarted = false;
            if (pipeStarted)
            {
                SafeRequestStop(pipeHost);
                TryWaitForPipe(stopTimeout);
            }
            SafeDispose(pipeHost);
            pipeStarted = false;
            // Partial-start cleanup still cancels the queue and waits a
            // bounded time for it to drain.
            try { queue.StopAndDrain(stopTimeout); }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
            }
            SafeDispose(queue);
            SafeStopAuditLifecycle();
            SafeDispose(protectionPauseMonitorStop);
            dependenciesDisposed = true;
        }

        /// <summary>
        /// The flag check under the lock makes disposal happen once across both shutdown paths.
        /// Compound &amp;= evaluates its right side every time, so every dependency is disposed
        /// even after an earlier one fails, and the result is false if any failed.
        /// </summary>
        private bool DisposeDependencies()
        {
            bool result = true;
            lock (sync)
            {
                if (dependenciesDisposed) return true;
                dependenciesDisposed = true;
            }
            result &= SafeStopAuditLifecycle();
            result &= SafeDispose(timer);
            result &= SafeDispose(deviceChanges);
            result &= SafeDispose(queue);
            result &= SafeDispose(pipeHost);
            result &= SafeDispose(protectionPauseMonitorStop);
            return result;
        }

        /// <summary>
        /// Only an audit lifecycle that also implements IAuditLifecycle has policy to restore; any
        /// other counts as stopped.
        /// </summary>
        private bool SafeStopAuditLifecycle()
        {
            IAuditLifecycle lifecycle = auditLifecycle as IAuditLifecycle;
            if (lifecycle == null) return true;
            try
            {
                lifecycle.StopAndRestoreOwnedPolicy();
                return true;
            }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "TALRANO-AUDIT-STOP",
                    "stop-and-restore-audit",
                    "removable-storage-audit",
                    exception);
                return false;
            }
        }

        /// <summary>
        /// Called exactly once per admitted lease, with completed false when the lease was disposed
        /// without Complete. An owned prepare rolls back to Running only on a completed
        /// PreJournalValidationFailure with the drain ready and uncommitted; every other outcome
        /// commits the drain. Completed mutations then request a reconcile, and the admission unit
        /// is released.
        /// </summary>
        private void CompleteCommand(
            ServiceCommandKind command,
            bool completed,
            ServiceLifecycleCommandOutcome outcome,
            bool drainOwner,
            long generation)
        {
            bool requestReconcile = false;
            bool rollbackFailed = false;
            lock (sync)
            {
                bool drainStillOwned =
                    drainOwner && state == UsbProtectionWorkerState.Draining &&
                    drainGeneration == generation;
                if (IsPrepareLifecycle(command) && drainStillOwned)
                {
                    // Only a definitively rejected commit can return to
                    // Running. Every accepted or unknown outcome commits the
                    // drain.
                    if (completed &&
                        outcome ==
                        ServiceLifecycleCommandOutcome.PreJournalValidationFailure &&
                        !drainCommitted && drainReady)
                    {
                        // Resume and Enqueue run while holding the lock; if either throws, the
                        // worker stays Draining with the drain committed, and the failure is
                        // recorded after the lock is released.
                        try
                        {
                            queue.Resume();
                            queue.Enqueue();
                            state = UsbProtectionWorkerState.Running;
                            drainCommitted = false;
                            drainReady = false;
                        }
                        catch (Exception exception)
                        {
                            if (IsCritical(exception)) throw;
                            drainCommitted = true;
                            rollbackFailed = true;
                        }
                    }
                    else
                    {
                        drainCommitted = true;
                    }
                }
                if (completed && !IsRead(command))
                {
                    bool rejectedLifecycle = IsPrepareLifecycle(command) &&
                        outcome == ServiceLifecycleCommandOutcome.PreJournalValidationFailure;
                    // A rejected prepare never received a commit; the
                    // rollback above already requested reconciliation.
                    if (!rejectedLifecycle) requestReconcile = true;
                }
                if (IsLifecycleCommand(command)) ReleaseLifecycleAdmission();
                else
                {
                    activeCommands--;
                    if (!IsRead(command)) activeMutationCommands--;
                    Monitor.PulseAll(sync);
                }
            }
            if (rollbackFailed)
                RecordFailure(
                    "USB-SERVICE-DRAIN-EXIT",
                    "exit-drain",
                    "service-worker");
            // Called after releasing the lock because it may enqueue work.
            if (requestReconcile) RequestReconciliation(this, EventArgs.Empty);
        }

        /// <summary>
        /// The caller must hold sync; this undoes exactly the unit TryBeginLifecycleCommand added
        /// to both counters.
        /// </summary>
        private void ReleaseLifecycleAdmission()
        {
            lifecycleCommandActive = false;
            activeCommands--;
            activeMutationCommands--;
            Monitor.PulseAll(sync);
        }

        /// <summary>
        /// Service errors come first, then reconciliation errors, with the combined copy capped at
        /// 64. For example, 60 service errors and 10 reconciliation errors yield only the first 4
        /// of the latter.
        /// </summary>
        public IList<ProtectionError> GetCurrentErrors()
        {
            lock (sync)
            {
                List<ProtectionError> result = new List<ProtectionError>();
                AppendErrors(result, serviceErrors);
                AppendErrors(result, reconciliationErrors);
                return result.AsReadOnly();
            }
        }

        /// <summary>
        /// Only a Recover with a returned status clears the recovery error; other commands change
        /// nothing here.
        /// </summary>
        public void CompleteSuccessfulCommand(
            ServiceCommandKind command,
            DevicePolicyStatus status)
        {
            if (command == ServiceCommandKind.Recover && status != null)
                ClearServiceError("USB-SERVICE-RECOVERY");
        }

        private void RecordReconciliationErrors(IList<ProtectionError> errors)
        {
            // Preparing outside the lock matters because it may write diagnostic report files;
            // null entries are dropped, so the result can be empty even for a non-empty input.
            List<ProtectionError> prepared = PrepareErrors(errors);
            lock (sync)
            {
                reconciliationErrors = prepared;
                lastError = prepared.Count == 0
                    ? LatestErrorUnderLock()
                    : prepared[0];
            }
        }

        private void ClearReconciliationErrors()
        {
            lock (sync)
            {
                reconciliationErrors.Clear();
                // Clearing the cache on success means a later recurrence of the same failure
                // writes a fresh report.
                diagnosticCache.Clear();
                diagnosticCacheOrder.Clear();
                lastError = LatestErrorUnderLock();
            }
        }

        private void RecordFailure(string code, string step, string target)
        {
            RecordFailure(code, step, target, null);
        }

        private void RecordFailure(
            string code,
            string step,
            string target,
            Exception exception)
        {
            RecordFailure(code, step, target, exception, false);
        }

        private void RecordReconciliationFailure(Exception exception)
        {
            RecordFailure(
                "USB-SERVICE-RECONCILE",
                "reconcile-devices",
                "protection-state",
                exception,
                true);
        }

        private void RecordFailure(
            string code,
            string step,
            string target,
            Exception exception,
            bool reconciliationError)
        {
            // The same user-facing text is used for both messages; any detail comes only from the
            // exception.
            const string userMessage = "The background service operation failed safely.";
            ProtectionError failure = exception == null
                ? ProtectionError.FromMessage(
                    code, step, target, userMessage, userMessage, true)
                : ProtectionError.FromExceptionWithTechnicalMessage(
                    code, step, target, userMessage, userMessage, true, exception);
            List<ProtectionError> prepared;
            // Passing through PrepareErrors applies the same code, token and diagnostic handling
            // as reconciliation errors, and always yields one entry for a non-null failure.
            prepared = PrepareErrors(new List<ProtectionError> { failure });
            lock (sync)
            {
                // Reconciliation failures replace the whole list; service failures replace only
                // the entry with the same code.
                if (reconciliationError) reconciliationErrors = prepared;
                else ReplaceServiceErrorUnderLock(prepared[0]);
                lastError = prepared[0];
            }
        }

        /// <summary>
        /// Removes every entry with the code, walking backwards so RemoveAt does not skip elements.
        /// </summary>
        private void ClearServiceError(string code)
        {
            lock (sync)
            {
                for (int index = serviceErrors.Count - 1; index >= 0; index--)
                {
                    if (string.Equals(
                        serviceErrors[index].Code, code, StringComparison.Ordinal))
                        serviceErrors.RemoveAt(index);
                }
                lastError = LatestErrorUnderLock();
            }
        }

        /// <summary>
        /// Keeps one entry per code, and when 64 remain, drops the oldest. For example, with 64
        /// distinct codes already stored, a 65th code removes index 0 before it is added.
        /// </summary>
        private void ReplaceServiceErrorUnderLock(ProtectionError error)
        {
            for (int index = serviceErrors.Count - 1; index >= 0; index--)
            {
                if (string.Equals(
                    serviceErrors[index].Code, error.Code, StringComparison.Ordinal))
                    serviceErrors.RemoveAt(index);
            }
            if (serviceErrors.Count >= 64)
                serviceErrors.RemoveAt(0);
            serviceErrors.Add(error);
        }

        /// <summary>
        /// The first reconciliation error takes priority; otherwise the newest service error is
        /// used, or null when both lists are empty.
        /// </summary>
        private ProtectionError LatestErrorUnderLock()
        {
            if (reconciliationErrors.Count != 0) return reconciliationErrors[0];
            if (serviceErrors.Count != 0)
                return serviceErrors[serviceErrors.Count - 1];
            return null;
        }

        private static void AppendErrors(
            IList<ProtectionError> destination,
            IList<ProtectionError> source)
        {
            foreach (ProtectionError error in source)
            {
                if (destination.Count >= 64) return;
                destination.Add(error);
            }
        }

        /// <summary>
        /// A null list gives an empty result; null entries are skipped and at most 64 entries are
        /// kept.
        /// </summary>
        private List<ProtectionError> PrepareErrors(IList<ProtectionError> errors)
        {
            List<ProtectionError> prepared = new List<ProtectionError>();
            if (errors == null) return prepared;
            foreach (ProtectionError error in errors)
            {
                if (error == null || prepared.Count >= 64) continue;
                prepared.Add(PrepareError(error));
            }
            return prepared;
        }

        /// <summary>
        /// Chooses the technical text. With a diagnostic and a writer, it reuses a cached text or
        /// writes a report and uses a fixed prefix plus its path, falling back to the sanitized
        /// exception type and message, or to a fixed text. Without a diagnostic, the error's own
        /// technical message is sanitized if it passes the validator. A diagnostic with no writer
        /// keeps the generic text. Code, step and target are replaced by fallbacks when invalid.
        /// </summary>
        private ProtectionError PrepareError(ProtectionError error)
        {
            string technical =
                "The background reconciliation needs attention.";
            if (error.Diagnostic != null && diagnosticWriter != null)
            {
                string cacheKey = DiagnosticCacheKey(error);
                if (!TryGetCachedDiagnostic(cacheKey, out technical))
                {
                    bool complete = false;
                    try
                    {
                        string path = diagnosticWriter.Write(error.Diagnostic);
                        string technicalWithPath =
                            "完整诊断报告：" + path;
                        // A path whose text fails the 512-character validation keeps the generic
                        // text and is cached as incomplete, so it is retried after the retry
                        // interval.
                        if (ServiceCommandValidator.IsSafeText(
                            technicalWithPath, 512, true))
                        {
                            technical = technicalWithPath;
                            complete = true;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (IsCritical(exception)) throw;
                        string fallback = DiagnosticReportSanitizer.Sanitize(
                            "完整诊断报告写入失败：" +
                            exception.GetType().FullName + "：" +
                            exception.Message);
                        technical = ServiceCommandValidator.IsSafeText(
                            fallback, 512, true)
                            ? fallback
                            : "完整诊断报告写入失败，请记录错误代码。";
                    }
                    // Successes and failures are both cached; only complete entries never expire.
                    CacheDiagnostic(cacheKey, technical, complete);
                }
            }
            else if (error.Diagnostic == null &&
                ServiceCommandValidator.IsSafeText(
                error.TechnicalMessage, 512, true))
            {
                technical = DiagnosticReportSanitizer.Sanitize(
                    error.TechnicalMessage);
            }

            return ProtectionError.FromDetails(
                SafeCode(error.Code),
                SafeToken(error.Step, 64, "reconcile-devices"),
                SafeToken(error.Target, 128, "protection-state"),
                error.NativeCode,
                error.HasNativeCode,
                "The background reconciliation needs attention.",
                technical,
                error.Recoverable);
        }

        /// <summary>
        /// Complete entries always hit. Incomplete entries hit only until their retry time: a write
        /// that failed at time t is reused until t plus 60 s, after which the report is written
        /// again.
        /// </summary>
        private bool TryGetCachedDiagnostic(string key, out string technical)
        {
            lock (sync)
            {
                DiagnosticCacheEntry entry;
                if (!diagnosticCache.TryGetValue(key, out entry))
                {
                    technical = null;
                    return false;
                }
                DateTime now = DiagnosticUtcNow();
                if (!entry.Complete && now >= entry.RetryAfterUtc)
                {
                    technical = null;
                    return false;
                }
                technical = entry.Technical;
                return true;
            }
        }

        /// <summary>
        /// A new key first evicts the oldest keys until fewer than 128 remain; an existing key is
        /// overwritten in place and keeps its queue position.
        /// </summary>
        private void CacheDiagnostic(string key, string technical, bool complete)
        {
            lock (sync)
            {
                if (!diagnosticCache.ContainsKey(key))
                {
                    while (diagnosticCache.Count >= MaximumDiagnosticCacheEntries &&
                        diagnosticCacheOrder.Count != 0)
                    {
                        string stale = diagnosticCacheOrder.Dequeue();
                        diagnosticCache.Remove(stale);
                    }
                    diagnosticCacheOrder.Enqueue(key);
                }
                diagnosticCache[key] = new DiagnosticCacheEntry
                {
                    Technical = technical,
                    Complete = complete,
                    RetryAfterUtc = complete
                        ? DateTime.MaxValue
                        : SafeAdd(DiagnosticUtcNow(), DiagnosticRetryInterval)
                };
            }
        }

        /// <summary>
        /// Converts non-UTC clock values so retry times compare consistently;
        /// DateTimeKind.Unspecified is treated as local by ToUniversalTime.
        /// </summary>
        private DateTime DiagnosticUtcNow()
        {
            DateTime now = diagnosticClock.UtcNow;
            return now.Kind == DateTimeKind.Utc ? now : now.ToUniversalTime();
        }

        /// <summary>
        /// Clamps to DateTime.MaxValue instead of letting DateTime.Add throw when the clock is near
        /// the top of its range.
        /// </summary>
        private static DateTime SafeAdd(DateTime value, TimeSpan interval)
        {
            return value > DateTime.MaxValue - interval
                ? DateTime.MaxValue : value.Add(interval);
        }

        /// <summary>
        /// Newline-joined code, step, target, exception chain and stack trace are hashed with
        /// SHA-256, giving a 44-character base64 key; identical recurring failures map to one key.
        /// The intermediate byte arrays are zeroed after use.
        /// </summary>
        private static string DiagnosticCacheKey(ProtectionError error)
        {
            string source =
                (error.Code ?? String.Empty) + "\n" +
                (error.Step ?? String.Empty) + "\n" +
                (error.Target ?? String.Empty) + "\n" +
                (error.Diagnostic == null ? String.Empty
                    : error.Diagnostic.ExceptionChain) + "\n" +
                (error.Diagnostic == null ? String.Empty
                    : error.Diagnostic.StackTrace);
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(bytes);
            Array.Clear(bytes, 0, bytes.Length);
            string result = Convert.ToBase64String(hash);
            Array.Clear(hash, 0, hash.Length);
            return result;
        }

        /// <summary>
        /// Accepts 1 to 64 characters of uppercase ASCII letters, digits and hyphens; anything
        /// else, such as a lowercase code, becomes the reconcile code.
        /// </summary>
        private static string SafeCode(string code)
        {
            if (String.IsNullOrEmpty(code) || code.Length > 64)
                return "USB-SERVICE-RECONCILE";
            foreach (char item in code)
            {
                bool allowed = (item >= 'A' && item <= 'Z') ||
                    (item >= '0' && item <= '9') || item == '-';
                if (!allowed) return "USB-SERVICE-RECONCILE";
            }
            return code;
        }

        /// <summary>
        /// Accepts ASCII letters, digits, hyphen, underscore and dot up to maximumLength; an empty,
        /// overlong or other value becomes the fallback.
        /// </summary>
        private static string SafeToken(string value, int maximumLength, string fallback)
        {
            if (String.IsNullOrEmpty(value) || value.Length > maximumLength)
                return fallback;
            foreach (char item in value)
            {
                bool allowed = (item >= 'a' && item <= 'z') ||
                    (item >= 'A' && item <= 'Z') ||
                    (item >= '0' && item <= '9') || item == '-' ||
                    item == '_' || item == '.';
                if (!allowed) return fallback;
            }
            return value;
        }

        /// <summary>
        /// Unknown is counted as a read, so it never increments the mutation counter or blocks
        /// drains and pauses.
        /// </summary>
        private static bool IsRead(ServiceCommandKind command)
        {
            return command == ServiceCommandKind.Unknown ||
                command == ServiceCommandKind.GetStatus;
        }

        private static bool IsOrdinaryMutation(ServiceCommandKind command)
        {
            return command == ServiceCommandKind.SwitchMode ||
                command == ServiceCommandKind.AddAllowedDevice ||
                command == ServiceCommandKind.RemoveAllowedDevice ||
                command == ServiceCommandKind.CompleteDeviceApproval;
        }

        /// <summary>
        /// These are the commands that may take drain ownership and roll it back.
        /// </summary>
        private static bool IsPrepareLifecycle(ServiceCommandKind command)
        {
            return command == ServiceCommandKind.PrepareUninstall ||
                command == ServiceCommandKind.PrepareUpdate;
        }

        private static bool IsLifecycleCommand(ServiceCommandKind command)
        {
            return IsPrepareLifecycle(command) ||
                command == ServiceCommandKind.Recover;
        }

        /// <summary>
        /// Wraps to 1 at long.MaxValue, so the counter never overflows and ownership checks stay
        /// plain equality.
        /// </summary>
        private static long NextDrainGeneration(long generation)
        {
            return generation == long.MaxValue ? 1 : generation + 1;
        }

        /// <summary>
        /// Every catch in this class rethrows only these two exception types and records or
        /// swallows all others.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException ||
                exception is StackOverflowException;
        }

        private static void SafeRequestStop(IServicePipeServerHost target)
        {
            try { target.RequestStop(); }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
            }
        }

        /// <summary>
        /// A false result, from timeout or failure, leaves the pipe to be retried on the next
        /// slice.
        /// </summary>
        private bool TryWaitForPipe(TimeSpan timeout)
        {
            try { return pipeHost.WaitForStopped(timeout); }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                RecordFailure(
                    "USB-SERVICE-PIPE-STOP",
                    "stop-pipe-host",
                    "service-worker",
                    exception);
                return false;
            }
        }

        private static void SafeStop(IDeviceChangeSource target)
        {
            try { target.Stop(); }
            catch (Exception exception) { if (IsCritical(exception)) throw; }
        }

        private static void SafeStop(IPeriodicReconciliationTimer target)
        {
            try { target.Stop(); }
            catch (Exception exception) { if (IsCritical(exception)) throw; }
        }

        /// <summary>
        /// Returns false instead of throwing so DisposeDependencies can keep disposing and report
        /// an overall result.
        /// </summary>
        private static bool SafeDispose(IDisposable target)
        {
            try { target.Dispose(); return true; }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
                return false;
            }
        }

        /// <summary>
        /// Cached technical text for a diagnostic key; RetryAfterUtc is DateTime.MaxValue for
        /// complete entries.
        /// </summary>
        private sealed class DiagnosticCacheEntry
        {
            internal string Technical { get; set; }
            internal bool Complete { get; set; }
            internal DateTime RetryAfterUtc { get; set; }
        }

        /// <summary>
        /// Returned for every admission attempt; rejected leases have Admitted false and cannot
        /// complete. An admitted lease reports to the worker once, through Complete, or through
        /// Dispose if Complete was never called. Calling Complete after Dispose or twice throws.
        /// </summary>
        private sealed class CommandExecutionLease : IServiceCommandExecutionLease
        {
            private readonly UsbProtectionServiceWorker owner;
            private readonly ServiceCommandKind command;
            private readonly bool drainOwner;
            private readonly long generation;
            private bool complete;
            private bool disposed;

            /// <summary>
            /// Used only by Rejected, leaving Admitted false and owner null.
            /// </summary>
            private CommandExecutionLease() { }

            internal CommandExecutionLease(
                UsbProtectionServiceWorker owner,
                ServiceCommandKind command,
                bool drainOwner,
                long generation)
            {
                this.owner = owner;
                this.command = command;
                this.drainOwner = drainOwner;
                this.generation = generation;
                Admitted = true;
            }

            public bool Admitted { get; private set; }

            internal static UsbProtectionServiceWorker.CommandExecutionLease Rejected()
            {
                return new UsbProtectionServiceWorker.CommandExecutionLease();
            }

            public void Complete(
                DevicePolicyStatus status,
                ServiceLifecycleCommandOutcome outcome)
            {
                if (!Admitted)
                    throw new InvalidOperationException(
                        "A rejected command cannot complete.");
                if (disposed || complete)
                    throw new InvalidOperationException(
                        "The command already completed.");
                // An undefined outcome throws before complete is set, so the lease stays open and
                // a later Dispose still releases its admission.
                if (!Enum.IsDefined(
                    typeof(ServiceLifecycleCommandOutcome), outcome))
                    throw new ArgumentOutOfRangeException("outcome");
                // Marked complete before calling the worker so a throwing CompleteCommand is not
                // repeated by Dispose.
                complete = true;
                owner.CompleteCommand(
                    command, true, outcome, drainOwner, generation);
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                // A dispose without Complete reports completed false with outcome Unknown, which
                // commits an owned drain and requests no reconcile.
                if (Admitted && !complete)
                    owner.CompleteCommand(
                        command, false, ServiceLifecycleCommandOutcome.Unknown,
                        drainOwner, generation);
            }
        }
    }
}
