/*
 * Supplies the concrete runtime pieces of the USB protection service: a WMI device-change source,
 * a fixed five-second reconciliation timer, a background named-pipe server host, a coalescing
 * single-consumer work queue, the Windows service wrapper and the composition root that wires the
 * worker. Most classes follow one pattern: a private lock guards started, stopping, stopped and
 * disposed flags, and callbacks copy their handler under the lock but invoke it outside. Catch
 * blocks swallow failures except OutOfMemoryException and StackOverflowException. Create builds
 * the worker around an empty pipe binding, and binds the real pipe host only after the command
 * handler that needs the worker exists.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Management;
using System.Threading;
using System.Reflection;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Turns WMI device arrival and removal notifications into a plain Changed event that fires
    /// only between Start and Stop. The watcher is created and subscribed in the constructor but
    /// receives nothing until Start.
    /// </summary>
    internal sealed class WmiDeviceChangeSource : IDeviceChangeSource, IDisposable
    {
        /// <summary>
        /// In Win32_DeviceChangeEvent, EventType 2 is device arrival and 3 is device removal.
        /// ManagementEventWatcherFactory accepts only this exact string, so changing it here also
        /// changes what the factory allows.
        /// </summary>
        internal const string Query =
            "SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3";
        private readonly object sync = new object();
        private readonly IManagementEventWatcher watcher;
        private bool started;
        private bool disposed;

        internal WmiDeviceChangeSource() : this(new ManagementEventWatcherFactory())
        {
        }

        /// <summary>
        /// The factory is an injection point, so a test can supply a fake watcher. A null watcher
        /// fails construction instead of causing a NullReferenceException later in Start.
        /// </summary>
        internal WmiDeviceChangeSource(IManagementEventWatcherFactory factory)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            watcher = factory.Create(Query);
            if (watcher == null) throw new InvalidOperationException(
                "The WMI watcher factory returned no watcher.");
            watcher.EventArrived += OnEventArrived;
        }

        public event EventHandler Changed;

        public void Start()
        {
            // Start is idempotent while running and throws once disposed. started is set only
            // after watcher.Start returns, so a failed start can be retried.
            lock (sync)
            {
                ThrowIfDisposed();
                if (started) return;
                watcher.Start();
                started = true;
            }
        }

        /// <summary>
        /// started is cleared before watcher.Stop, so an event arriving during the stop is dropped
        /// by OnEventArrived. Stop failures are swallowed unless critical, and Stop after Dispose
        /// does nothing.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                if (disposed || !started) return;
                started = false;
                try { watcher.Stop(); }
                catch (Exception exception)
                {
                    if (IsCritical(exception)) throw;
                }
            }
        }

        /// <summary>
        /// The first check skips Stop on an already disposed source. Another thread may dispose
        /// between Stop and the second lock, so disposed is checked again before the flag is set.
        /// The watcher itself is disposed outside the lock.
        /// </summary>
        public void Dispose()
        {
            lock (sync) { if (disposed) return; }
            Stop();
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                watcher.EventArrived -= OnEventArrived;
            }
            try { watcher.Dispose(); }
            catch (Exception exception)
            {
                if (IsCritical(exception)) throw;
            }
        }

        /// <summary>
        /// Runs on the watcher's callback thread. Copying the handler under the lock and raising it
        /// afterwards keeps a slow handler from blocking Start, Stop or Dispose on other threads.
        /// Any exception from the handler is not caught here.
        /// </summary>
        private void OnEventArrived(object sender, EventArgs eventArgs)
        {
            EventHandler changed;
            lock (sync)
            {
                if (!started || disposed) return;
                changed = Changed;
            }
            if (changed != null) changed(this, EventArgs.Empty);
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Only these two exception types escape the swallowing catch blocks in this class.
        /// </summary>
        private static bool IsCritical(Exception exception)
        {
            return exception is OutOfMemoryException
                || exception is StackOverflowException;
        }
    }

    /// <summary>
    /// Creates the production watcher adapter. The query is compared ordinally with
    /// WmiDeviceChangeSource.Query, so any other text, including a difference only in case, throws
    /// ArgumentException.
    /// </summary>
    internal sealed class ManagementEventWatcherFactory :
        IManagementEventWatcherFactory
    {
        public IManagementEventWatcher Create(string query)
        {
            if (!string.Equals(
                    query,
                    WmiDeviceChangeSource.Query,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The device-change query is invalid.",
                    "query");
            }
            return new ManagementEventWatcherAdapter(
                new ManagementEventWatcher(new WqlEventQuery(query)));
        }
    }

    /// <summary>
    /// Hides the WMI event arguments behind a plain EventHandler, so consumers learn only that a
    /// change happened. The subscription made in the constructor is removed in Dispose before the
    /// underlying watcher is disposed.
    /// </summary>
    internal sealed class ManagementEventWatcherAdapter :
        IManagementEventWatcher
    {
        private readonly ManagementEventWatcher watcher;

        internal ManagementEventWatcherAdapter(ManagementEventWatcher watcher)
        {
            if (watcher == null) throw new ArgumentNullException("watcher");
            this.watcher = watcher;
            watcher.EventArrived += ForwardEvent;
        }

        public event EventHandler EventArrived;

        public void Start()
        {
            watcher.Start();
        }

        public void Stop()
        {
            watcher.Stop();
        }

        public void Dispose()
        {
            watcher.EventArrived -= ForwardEvent;
            watcher.Dispose();
        }

        /// <summary>
        /// The event payload is discarded. Subscribers get EventArgs.Empty with the adapter as
        /// sender.
        /// </summary>
        private void ForwardEvent(object sender, EventArrivedEventArgs eventArgs)
        {
            EventHandler eventArrived = EventArrived;
            if (eventArrived != null) eventArrived(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raises Elapsed periodically for reconciliation. The timer is created lazily on the first
    /// Start, paused by Stop and reused by a later Start.
    /// </summary>
    internal sealed class SystemPeriodicReconciliationTimer :
        IPeriodicReconciliationTimer
    {
        /// <summary>
        /// Start accepts only this value. Passing three seconds, for example, throws
        /// ArgumentOutOfRangeException before the lock is taken, even on a disposed timer.
        /// </summary>
        private static readonly TimeSpan RequiredInterval = TimeSpan.FromSeconds(5);
        private readonly object sync = new object();
        private System.Threading.Timer timer;
        private bool started;
        private bool disposed;

        public event EventHandler Elapsed;

        /// <summary>
        /// The due time equals the period, so the first tick comes five seconds after Start, not
        /// immediately. A restart after Stop reuses the same timer through Change.
        /// </summary>
        public void Start(TimeSpan interval)
        {
            if (interval != RequiredInterval)
                throw new ArgumentOutOfRangeException("interval");
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException(GetType().FullName);
                if (started) return;
                if (timer == null)
                    timer = new System.Threading.Timer(OnElapsed, null, interval, interval);
                else timer.Change(interval, interval);
                started = true;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                // An infinite due time and period suspend the timer without disposing it. A
                // callback already queued still runs, but OnElapsed sees started false and
                // returns.
                if (disposed || !started) return;
                started = false;
                if (timer != null) timer.Change(
                    Timeout.InfiniteTimeSpan,
                    Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// The timer reference is taken and cleared under the lock but disposed outside it. A
        /// second Dispose returns early.
        /// </summary>
        public void Dispose()
        {
            System.Threading.Timer expiredTimer;
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                started = false;
                expiredTimer = timer;
                timer = null;
            }
            if (expiredTimer != null) expiredTimer.Dispose();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Handler exceptions are swallowed, because an exception
        /// escaping a System.Threading.Timer callback ends the process. Callbacks can overlap if a
        /// handler runs longer than five seconds.
        /// </summary>
        private void OnElapsed(object state)
        {
            EventHandler elapsed;
            lock (sync)
            {
                if (disposed || !started) return;
                elapsed = Elapsed;
            }
            if (elapsed == null) return;
            try { elapsed(this, EventArgs.Empty); }
            catch (Exception exception)
            {
                if (exception is OutOfMemoryException
                    || exception is StackOverflowException) throw;
            }
        }
    }

    /// <summary>
    /// Runs server.ServeOne in a loop on one background thread until RequestStop cancels the shared
    /// token. The host is one-shot: once a stop has been requested it can never start again.
    /// </summary>
    internal sealed class NamedPipeServiceServerHost : IServicePipeServerHost
    {
        private readonly object sync = new object();
        private readonly IServicePipeRequestServer server;
        private CancellationTokenSource cancellation;
        private Thread thread;
        private bool stopping;
        private bool stopped;
        private bool disposed;

        internal NamedPipeServiceServerHost(IServicePipeRequestServer server)
        {
            if (server == null) throw new ArgumentNullException("server");
            this.server = server;
        }

        /// <summary>
        /// Start is a no-op if the thread already exists. The cancellation source is created under
        /// the same lock that Run later uses to read its token.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException(GetType().FullName);
                if (thread != null) return;
                if (stopping || stopped) throw new InvalidOperationException(
                    "A stopped pipe host cannot restart.");
                cancellation = new CancellationTokenSource();
                thread = new Thread(Run);
                thread.IsBackground = true;
                thread.Name = "UsbReadOnlyGuard.NamedPipe";
                thread.Start();
            }
        }

        /// <summary>
        /// When the host never started, it is marked stopped at once and waiters are pulsed.
        /// Otherwise Cancel is called outside the lock, because token callbacks run synchronously
        /// inside Cancel.
        /// </summary>
        public void RequestStop()
        {
            CancellationTokenSource source = null;
            lock (sync)
            {
                if (stopped || stopping) return;
                stopping = true;
                if (thread == null)
                {
                    stopped = true;
                    Monitor.PulseAll(sync);
                    return;
                }
                source = cancellation;
            }
            source.Cancel();
        }

        /// <summary>
        /// A zero timeout only polls. A call from the host thread returns false instead of joining
        /// itself, which would deadlock. The call does not request a stop, so without RequestStop
        /// the join runs until the timeout.
        /// </summary>
        public bool WaitForStopped(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException("timeout");
            Thread owned;
            lock (sync)
            {
                if (stopped) return true;
                if (thread == null)
                {
                    stopped = true;
                    return true;
                }
                owned = thread;
                if (Thread.CurrentThread == owned) return false;
            }
            if (!owned.Join(timeout)) return false;
            lock (sync)
            {
                stopped = true;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>
        /// If the thread does not finish within 30 seconds, Dispose returns without setting
        /// disposed, so a later Dispose can try again and the cancellation source stays alive for
        /// the running thread.
        /// </summary>
        public void Dispose()
        {
            RequestStop();
            if (!WaitForStopped(TimeSpan.FromSeconds(30))) return;
            CancellationTokenSource ownedCancellation = null;
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                ownedCancellation = cancellation;
                cancellation = null;
            }
            if (ownedCancellation != null) ownedCancellation.Dispose();
        }

        /// <summary>
        /// The token is read under the lock because Start assigns cancellation under the same lock.
        /// </summary>
        private void Run()
        {
            CancellationToken token;
            lock (sync) token = cancellation.Token;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // A cancellation that does not come from this host's token is treated like a
                    // completed call, and the loop retries at once.
                    try { server.ServeOne(token); }
                    catch (OperationCanceledException)
                    {
                        if (token.IsCancellationRequested) return;
                    }
                    catch (Exception exception)
                    {
                        if (exception is OutOfMemoryException
                            || exception is StackOverflowException) throw;
                        // Other failures pause for 10 ms, capping a failing server at about 100
                        // attempts per second, and the wait ends early when a stop is requested.
                        if (token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(10)))
                            return;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including a rethrown critical exception, so WaitForStopped
                // and Dispose never wait on a dead thread.
                lock (sync)
                {
                    stopped = true;
                    Monitor.PulseAll(sync);
                }
            }
        }
    }

    /// <summary>
    /// Coalescing queue: Enqueue sets one pending flag rather than adding an item, and a single
    /// background thread runs the action given to Start. For example, three Enqueue calls during
    /// one run produce exactly one more run. Pause and freeze block new runs and wait for the
    /// current one to finish.
    /// </summary>
    internal sealed class SingleConsumerServiceWorkQueue :
        ISingleConsumerServiceWorkQueue
    {
        private readonly object sync = new object();
        /// <summary>
        /// An AutoResetEvent releases one WaitOne per Set, and repeated Sets before a wait collapse
        /// into one wake, which matches the coalescing pending flag.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Action work;
        private Thread thread;
        private bool pending;
        private bool paused;
        /// <summary>
        /// True while the action runs outside the lock. The drain methods wait on it.
        /// </summary>
        private bool inflight;
        private bool stopping;
        private bool stopped;
        private bool disposed;

        public void Start(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException(GetType().FullName);
                if (thread != null) return;
                if (stopping || stopped) throw new InvalidOperationException(
                    "A stopped work queue cannot restart.");
                work = action;
                thread = new Thread(Run);
                thread.IsBackground = true;
                thread.Name = "UsbReadOnlyGuard.Reconciliation";
                thread.Start();
            }
        }

        /// <summary>
        /// Enqueue is ignored after a stop but throws before Start. While paused, the request is
        /// remembered but the worker is not woken until Resume.
        /// </summary>
        public void Enqueue()
        {
            lock (sync)
            {
                if (disposed || stopping || stopped) return;
                if (thread == null) throw new InvalidOperationException(
                    "The work queue has not started.");
                pending = true;
                if (!paused) wake.Set();
            }
        }

        /// <summary>
        /// Keeps pending, so a request made before or during the pause runs after Resume. The
        /// worker thread would wait on its own inflight flag forever, so it is refused. The loop
        /// also ends if the worker stops.
        /// </summary>
        public void PauseAndDrain()
        {
            lock (sync)
            {
                if (disposed || stopping || stopped) return;
                if (Thread.CurrentThread == thread) throw new InvalidOperationException(
                    "The worker cannot drain itself.");
                paused = true;
                while (inflight && !stopped) Monitor.Wait(sync);
            }
        }

        /// <summary>
        /// Unlike PauseAndDrain, this discards queued requests. It still waits for a running
        /// action, because Enqueue can set pending again while that action runs.
        /// </summary>
        public void FreezeAndDrain()
        {
            lock (sync)
            {
                if (disposed || stopping || stopped) return;
                if (Thread.CurrentThread == thread) throw new InvalidOperationException(
                    "The worker cannot freeze itself.");
                paused = true;
                pending = false;
                while (inflight && !stopped) Monitor.Wait(sync);
                pending = false; // Older frozen requests must not replay later.
            }
        }

        /// <summary>
        /// Wakes the worker only when a request is waiting, so Resume with nothing pending causes
        /// no run.
        /// </summary>
        public void Resume()
        {
            lock (sync)
            {
                if (disposed || stopping || stopped) return;
                paused = false;
                if (pending) wake.Set();
            }
        }

        /// <summary>
        /// A queue that never started is marked stopped at once. Setting stopping and paused and
        /// then waking the worker makes it exit at its next check. A run already in progress
        /// finishes first, and the still-signaled event returns the worker to that check.
        /// </summary>
        public bool StopAndDrain(TimeSpan timeout)
        {
            if (timeout < TimeSpan.Zero) throw new ArgumentOutOfRangeException("timeout");
            Thread owned;
            lock (sync)
            {
                if (stopped) return true;
                if (thread == null)
                {
                    stopping = true;
                    stopped = true;
                    pending = false;
                    Monitor.PulseAll(sync);
                    return true;
                }
                if (Thread.CurrentThread == thread) return false;
                stopping = true;
                pending = false;
                paused = true;
                owned = thread;
                wake.Set();
            }
            // The join happens outside the lock because the worker needs the lock to finish. The
            // result is true only if the thread ended and recorded stopped. False means it is
            // still running.
            bool joined = owned.Join(timeout);
            lock (sync) { return joined && stopped; }
        }

        public void Dispose()
        {
            lock (sync) { if (disposed) return; }
            // If the worker does not stop within 30 seconds, the wake event is left undisposed,
            // because the worker may still wait on it. disposed stays false, so Dispose can be
            // retried.
            if (!StopAndDrain(TimeSpan.FromSeconds(30))) return;
            lock (sync) { if (disposed) return; disposed = true; }
            wake.Dispose();
        }

        /// <summary>
        /// Each wake checks stopping first, so a stop wins over pending work. A wake while paused
        /// or with nothing pending just loops back to wait.
        /// </summary>
        private void Run()
        {
            try
            {
                while (true)
                {
                    wake.WaitOne();
                    Action action;
                    lock (sync)
                    {
                        if (stopping) return;
                        if (paused || !pending) continue;
                        pending = false;
                        // inflight is set before the lock is released, so a drain that starts now
                        // waits for this action.
                        inflight = true;
                        action = work;
                    }
                    try { action(); }
                    catch (Exception exception)
                    {
                        if (exception is OutOfMemoryException
                            || exception is StackOverflowException) throw;
                    }
                    finally
                    {
                        // Clearing inflight and pulsing releases drain callers. A request that
                        // arrived during the action re-arms the event, so it runs next without
                        // another Enqueue.
                        lock (sync)
                        {
                            inflight = false;
                            Monitor.PulseAll(sync);
                            if (pending && !paused && !stopping) wake.Set();
                        }
                    }
                }
            }
            finally
            {
                // Marks the queue stopped however the loop ends, including a rethrown critical
                // exception, so drain and stop waits cannot hang.
                lock (sync)
                {
                    inflight = false;
                    stopped = true;
                    Monitor.PulseAll(sync);
                }
            }
        }
    }

    /// <summary>
    /// Service entry point: OnStart starts the worker, and stop and shutdown both go through
    /// StopForService. AutoLog is false, so the base class writes no automatic start or stop
    /// entries to the event log.
    /// </summary>
    internal sealed class UsbProtectionWindowsService : ServiceBase
    {
        private static readonly TimeSpan ServiceStopWaitSlice = TimeSpan.FromSeconds(5);
        internal static readonly string CanonicalServiceName =
            ProductIdentity.CurrentService.ServiceName;
        private readonly UsbProtectionServiceWorker worker;

        internal UsbProtectionWindowsService(UsbProtectionServiceWorker worker)
        {
            if (worker == null) throw new ArgumentNullException("worker");
            this.worker = worker;
            ServiceName = CanonicalServiceName;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            worker.Start();
        }

        protected override void OnStop()
        {
            // RequestAdditionalTime asks the service control manager to keep waiting while the
            // worker winds down.
            StopForService(delegate(int milliseconds)
                {
                    RequestAdditionalTime(milliseconds);
                },
                ServiceStopWaitSlice);
        }

        protected override void OnShutdown()
        {
            // Shutdown uses a no-op callback, so the loop waits in slices without asking for extra
            // time.
            StopForService(delegate(int milliseconds) { }, ServiceStopWaitSlice);
            base.OnShutdown();
        }

        /// <summary>
        /// The request is the slice doubled and rounded up. With the five-second slice that is
        /// 10000 ms, so each five-second wait is followed by a request for ten more seconds,
        /// keeping the deadline ahead of the next check. A non-positive slice, or one whose doubled
        /// milliseconds exceed int.MaxValue, throws before BeginStop. The loop has no limit and
        /// ends only when the worker reports stopped.
        /// </summary>
        internal void StopForService(Action<int> requestAdditionalTime, TimeSpan waitSlice)
        {
            if (requestAdditionalTime == null)
                throw new ArgumentNullException("requestAdditionalTime");
            double milliseconds = Math.Ceiling(waitSlice.TotalMilliseconds * 2);
            if (waitSlice <= TimeSpan.Zero || milliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException("waitSlice");
            int requested = Math.Max(
                1,
                (int)milliseconds);
            requestAdditionalTime(requested);
            worker.BeginStop();
            while (!worker.WaitForStopped(waitSlice))
                requestAdditionalTime(requested);
        }
    }

    /// <summary>
    /// A forwarding placeholder that lets the worker receive a pipe host before that host exists,
    /// since the host's command handler needs the worker. It can be bound once. Before binding,
    /// Start throws, while RequestStop and WaitForStopped treat the host as already stopped.
    /// </summary>
    internal sealed class ServicePipeServerHostBinding : IServicePipeServerHost
    {
        private readonly object sync = new object();
        private IServicePipeServerHost target;
        private bool disposed;

        internal void Bind(IServicePipeServerHost host)
        {
            if (host == null) throw new ArgumentNullException("host");
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException(GetType().FullName);
                if (target != null) throw new InvalidOperationException(
                    "The pipe host is already bound.");
                target = host;
            }
        }

        public void Start() { GetTarget().Start(); }

        public void RequestStop()
        {
            IServicePipeServerHost bound;
            lock (sync) { bound = target; }
            if (bound != null) bound.RequestStop();
        }

        public bool WaitForStopped(TimeSpan timeout)
        {
            IServicePipeServerHost bound;
            lock (sync) { bound = target; }
            // An unbound target counts as stopped, so a worker stop does not hang when no real
            // host was ever bound.
            return bound == null || bound.WaitForStopped(timeout);
        }

        /// <summary>
        /// The bound host is detached under the lock and disposed outside it. Bind after Dispose
        /// throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            IServicePipeServerHost bound;
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                bound = target;
                target = null;
            }
            if (bound != null) bound.Dispose();
        }

        private IServicePipeServerHost GetTarget()
        {
            lock (sync)
            {
                if (disposed) throw new ObjectDisposedException(GetType().FullName);
                if (target == null) throw new InvalidOperationException(
                    "The pipe host is not bound.");
                return target;
            }
        }
    }

    /// <summary>
    /// Health as seen from inside the running service: installed, running, automatic start and
    /// compatibility are constant true. Only the version is stored.
    /// </summary>
    internal sealed class RunningServiceHealth : IServiceHealth
    {
        private readonly string productVersion;

        internal RunningServiceHealth(string productVersion)
        {
            Version parsed;
            if (string.IsNullOrWhiteSpace(productVersion)
                || !Version.TryParse(productVersion, out parsed)
                || !string.Equals(parsed.ToString(), productVersion, StringComparison.Ordinal))
                throw new ArgumentException("Product version is invalid.", "productVersion");
            this.productVersion = productVersion;
        }

        public bool IsInstalled { get { return true; } }
        public bool IsRunning { get { return true; } }
        public bool IsAutomaticStart { get { return true; } }
        public string ProductVersion { get { return productVersion; } }
        public bool IsVersionCompatible { get { return true; } }
    }

    internal static class UsbProtectionServiceComposition
    {
        internal static string GetStateDirectory(string commonApplicationData)
        {
            return RuntimeStatePaths.GetCurrentRoot(commonApplicationData);
        }

        /// <summary>
        /// Builds the object graph. The stores share one state directory, and the inventory, policy
        /// gateway, gate, clock, intent reader and enforcer are single shared instances. The
        /// coordinator is wrapped by the device-control synchronizer, and the reconciler gets the
        /// arrival fail-safe. The pipe binding is handed to the worker empty and bound last.
        /// </summary>
        internal static UsbProtectionServiceWorker Create()
        {
            string stateDirectory = GetStateDirectory(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            string commonApplicationData = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData);
            IProtectionStateStore protectionStateStore =
                new ProtectionStateStore(stateDirectory, true);
            IDevicePolicyStore learningPolicyStore =
                new DevicePolicyStore(stateDirectory, true);
            IDeviceApprovalStateStore deviceApprovalStore =
                new DeviceApprovalStateStore(stateDirectory, true);
            IPlatformInfo platformInfo = new WindowsPlatformInfo();
            IPolicyGateway policyGateway = new RegistryPolicyGateway(new WindowsRegistryBackend());
            IUsbDiskInventory inventory = new UsbDiskInventory();
            IDiskAttributeGateway diskAttributeGateway = new DiskAttributeGateway(
                new Win32PhysicalDiskSessionFactory(),
                new WindowsPhysicalDiskPnpResolver());
            IProtectionOperationGate protectionOperationGate =
                new NamedMutexProtectionOperationGate();
            IClock clock = new SystemClock();
            IDeviceControlEnforcer deviceControlEnforcer =
                new MicrosoftDefenderDeviceControlEnforcer(
                    stateDirectory,
                    new WindowsDeviceControlRegistry(),
                    new DefenderDeviceControlOwnershipStore(stateDirectory, true),
                    new MpCmdRunDefenderPolicyValidator());
            // The change stamp comes from protection-intent.json in the state directory, and the
            // reader uses it to decide when to reload intent from the store.
            IReloadableProtectionIntentReader intentReader =
                new FileChangeTrackingProtectionIntentReader(
                    new ProtectionIntentStore(stateDirectory, true),
                    new FileSystemProtectionIntentChangeStampSource(Path.Combine(
                        stateDirectory,
                        "protection-intent.json")));
            // The same version string goes to service health, the audit lifecycle and the command
            // handler.
            string productVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            IProtectionModeCoordinator coordinator = new DeviceControlSynchronizedProtectionModeCoordinator(
                new ProtectionModeCoordinator(
                    policyGateway,
                    inventory,
                    diskAttributeGateway,
                    protectionStateStore,
                    learningPolicyStore,
                    new RunningServiceHealth(productVersion),
                    protectionOperationGate,
                    clock,
                    platformInfo,
                    new FileSystemServiceUpdateJournalEvidenceInspector(),
                    intentReader),
                deviceControlEnforcer,
                deviceApprovalStore,
                learningPolicyStore,
                inventory);
            IDeviceArrivalFailSafe arrivalFailSafe = new DeviceArrivalFailSafe(
                deviceApprovalStore,
                deviceControlEnforcer,
                policyGateway,
                clock);
            UsbDeviceRuleReconciler reconciler = new UsbDeviceRuleReconciler(
                inventory,
                diskAttributeGateway,
                protectionStateStore,
                learningPolicyStore,
                new GlobalWritePolicyProbe(policyGateway, platformInfo),
                protectionOperationGate,
                intentReader,
                arrivalFailSafe);
            IDeviceApprovalCoordinator approvalCoordinator = new DeviceApprovalCoordinator(
                deviceApprovalStore,
                learningPolicyStore,
                inventory,
                deviceControlEnforcer,
                protectionOperationGate,
                coordinator);
            ServicePipeServerHostBinding pipeHost = new ServicePipeServerHostBinding();
            UsbProtectionServiceWorker worker = new UsbProtectionServiceWorker(
                coordinator,
                reconciler,
                pipeHost,
                new WmiDeviceChangeSource(),
                new SystemPeriodicReconciliationTimer(),
                new SingleConsumerServiceWorkQueue(),
                TimeSpan.FromSeconds(30),
                new DiagnosticReportStore(),
                clock,
                intentReader,
                WindowsProtectionPauseLifetimeKernel.Instance,
                SystemServiceBackgroundThreadStarter.Instance,
                WindowsAuditLifecycle.CreateProduction(
                    stateDirectory,
                    Path.GetDirectoryName(stateDirectory),
                    ProductIdentity.GetAuditRoot(commonApplicationData),
                    productVersion,
                    clock));
            // The handler needs the worker, which is why the pipe host could not be built before
            // the worker.
            NamedPipeServiceChannel pipeChannel = new NamedPipeServiceChannel(
                new ServiceCommandHandler(coordinator, productVersion, worker, approvalCoordinator));
            pipeHost.Bind(new NamedPipeServiceServerHost(pipeChannel));
            return worker;
        }
    }

    /// <summary>
    /// Records which steps of the audit lifecycle stop finished.
    /// </summary>
    internal sealed class AuditLifecycleStopEvidence
    {
        /// <summary>
        /// Both strings start empty, so a new instance never exposes null text.
        /// </summary>
        internal AuditLifecycleStopEvidence()
        {
            Diagnostic = string.Empty;
            LogDirectory = string.Empty;
        }

        internal bool NewCollectionStopped { get; set; }
        internal bool QueueDrained { get; set; }
        internal bool FinalSegmentClosed { get; set; }
        internal bool BookmarkSaved { get; set; }
        internal bool SubscriptionStopped { get; set; }
        internal bool LocalSessionWasRunning { get; set; }
        internal bool ExternalPolicyConflictPreserved { get; set; }
        internal bool PolicyRestored { get; set; }
        internal string Diagnostic { get; set; }
        internal string LogDirectory { get; set; }

        /// <summary>
        /// Null strings assigned through the setters become empty in the copy. The booleans are
        /// copied as they are.
        /// </summary>
        internal AuditLifecycleStopEvidence Copy()
        {
            return new AuditLifecycleStopEvidence
            {
                NewCollectionStopped = NewCollectionStopped,
                QueueDrained = QueueDrained,
                FinalSegmentClosed = FinalSegmentClosed,
                BookmarkSaved = BookmarkSaved,
                SubscriptionStopped = SubscriptionStopped,
                LocalSessionWasRunning = LocalSessionWasRunning,
                ExternalPolicyConflictPreserved = ExternalPolicyConflictPreserved,
                PolicyRestored = PolicyRestored,
                Diagnostic = Diagnostic ?? string.Empty,
                LogDirectory = LogDirectory ?? string.Empty
            };
        }
    }

    /// <summary>
    /// Receipt store that keeps nothing: TryLoad always reports no evidence, and Save and Delete do
    /// nothing. Its private constructor makes Instance the only object.
    /// </summary>
    internal sealed class NullAuditLifecycleReceiptStore : IAuditLifecycleReceiptStore
    {
        internal static readonly NullAuditLifecycleReceiptStore Instance =
            new NullAuditLifecycleReceiptStore();

        private NullAuditLifecycleReceiptStore()
        {
        }

        public bool TryLoad(out AuditLifecycleStopEvidence evidence)
        {
            evidence = null;
            return false;
        }

        public void Save(AuditLifecycleStopEvidence evidence)
        {
        }

        public void Delete()
        {
        }
    }

    /// <summary>
    /// Exposes AuditPolicyStateStore through IWindowsAuditPolicyLifecycle, forwarding both calls
    /// unchanged so the lifecycle code depends only on the interface.
    /// </summary>
    internal sealed class AuditPolicyLifecycleAdapter : IWindowsAuditPolicyLifecycle
    {
        private readonly AuditPolicyStateStore store;

        internal AuditPolicyLifecycleAdapter(AuditPolicyStateStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            this.store = store;
        }

        public AuditPolicyEnsureResult EnsureEnabled()
        {
            return store.EnsureEnabled();
        }

        public AuditPolicyRestoreResult Restore()
        {
            return store.Restore();
        }
    }
}
