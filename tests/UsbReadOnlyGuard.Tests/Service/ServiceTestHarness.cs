/*
 * Builds the service side inside the test process. SvcHarness wraps the recording fake SvcCore in
 * the device-control decorator and gives that one coordinator to a real worker, a real work queue
 * and a command handler. Clients reach the handler through SvcLoopbackClient, which serializes
 * each request and response as the pipe would. SvcCore records every call as a string under a lock
 * and answers with a fixed status. SvcReconciler releases a semaphore on each reconcile so tests
 * can wait for work-queue runs. Disposing the harness stops the worker and waits a bounded time
 * for it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace UsbReadOnlyGuard.Tests
{
    // The service side as UsbProtectionServiceComposition joins it (device-control
    // decorator, real worker and work queue, command handler), with the project's own
    // Windows-facing interfaces faked and the pipe replaced by a ServiceProtocolJson loopback.
    internal sealed class SvcHarness : IDisposable
    {
        /// <summary>
        /// The same version is sent by every client, given to the handler and reported in SvcCore's
        /// health, so requests and answers always carry matching product versions.
        /// </summary>
        internal const string Version = "1.2.3.4";
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        internal readonly SvcCore Core = new SvcCore();
        internal readonly TestEnforcer Enforcer = new TestEnforcer();
        internal readonly SvcReconciler Reconciler = new SvcReconciler();
        internal readonly TestDeviceChanges Changes = new TestDeviceChanges();
        internal readonly TestIntent Intent = new TestIntent();
        internal readonly TestApprovalCoordinator Approval = new TestApprovalCoordinator();
        internal readonly SvcPauseKernel PauseKernel = new SvcPauseKernel();
        internal readonly UsbProtectionServiceWorker Worker;
        internal readonly ServiceCommandHandler Handler;
        internal readonly SvcLoopbackClient Client;

        /// <summary>
        /// Tests that check admission before the worker runs pass false and call Worker.Start
        /// themselves.
        /// </summary>
        internal SvcHarness(bool start = true)
        {
            // The handler and the worker share this one decorated coordinator, so client commands
            // and the worker's own work both reach SvcCore through the decorator and the test
            // enforcer.
            IProtectionModeCoordinator coordinator = new DeviceControlSynchronizedProtectionModeCoordinator(
                Core, Enforcer, new CoreApprovals(), new CorePolicies(), new SvcInventory());
            // SvcTimer never raises Elapsed and SvcPipeHost does nothing, so reconciliation in
            // these tests is driven by Start, by Changes and by pause endings rather than by a
            // timer or a real pipe.
            Worker = new UsbProtectionServiceWorker(coordinator, Reconciler, new SvcPipeHost(), Changes,
                new SvcTimer(), new SingleConsumerServiceWorkQueue(), TimeSpan.FromSeconds(10), null,
                new SystemClock(), Intent, PauseKernel, SystemServiceBackgroundThreadStarter.Instance,
                NullAuditLifecycle.Instance);
            Handler = new ServiceCommandHandler(coordinator, Version, Worker, Approval);
            Client = new SvcLoopbackClient(Handler);
            if (start) Worker.Start();
        }

        internal NamedPipeProtectionModeCoordinator ModeClient()
        {
            return new NamedPipeProtectionModeCoordinator(Client, Version, Timeout);
        }

        internal NamedPipeServiceRuntimeControl RuntimeClient()
        {
            return new NamedPipeServiceRuntimeControl(Client, Version, Timeout);
        }

        internal NamedPipeProtectionPauseServiceCoordinator PauseClient()
        {
            return new NamedPipeProtectionPauseServiceCoordinator(Client, new SvcRunningOwnedService(), Version, Timeout, PauseKernel);
        }

        // A WMI device arrival; true once it reconciled on the work queue.
        internal bool ArrivalReconciles(TimeSpan wait)
        {
            // Draining leftover semaphore counts first means WaitForRun only sees a run that
            // happened after this arrival, not one from startup or an earlier event.
            Reconciler.Forget();
            Changes.Raise();
            return Reconciler.WaitForRun(wait);
        }

        public void Dispose()
        {
            Worker.BeginStop();
            // The result of the bounded wait is ignored, so a worker that never stops makes
            // Dispose return after 20 seconds rather than throw.
            Worker.WaitForStopped(TimeSpan.FromSeconds(20));
        }
    }

    // What NamedPipeServiceChannel.ServeOne does with one frame, minus the pipe.
    internal sealed class SvcLoopbackClient : IServiceCommandClient
    {
        private readonly ServiceCommandHandler handler;

        internal SvcLoopbackClient(ServiceCommandHandler handler) { this.handler = handler; }

        internal string LastRequestJson { get; private set; }

        public ServiceCommandResponse Send(ServiceCommandRequest request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Using the real serializer in both directions catches fields the wire would drop or
            // reject. LastRequestJson keeps the sent text for tests that inspect it, such as the
            // Ping check for a missing version field.
            byte[] payload = ServiceProtocolJson.SerializeRequest(request);
            LastRequestJson = System.Text.Encoding.UTF8.GetString(payload);
            ServiceCommandResponse response = handler.Handle(ServiceProtocolJson.DeserializeRequest(payload), true);
            return ServiceProtocolJson.DeserializeResponse(ServiceProtocolJson.SerializeResponse(response));
        }
    }

    internal sealed class SvcCore : IProtectionModeCoordinator, IServiceLifecycleCommandCoordinator
    {
        /// <summary>
        /// Worker threads and the test thread can both call into SvcCore, so every access to this
        /// list takes its lock.
        /// </summary>
        private readonly List<string> calls = new List<string>();
        internal ProtectionMode Mode = ProtectionMode.Off;
        internal long Version;
        internal Exception SwitchFailure;
        /// <summary>
        /// Outcome returned for lifecycle commands; the worker tests show that completing a prepare
        /// with this outcome leaves the worker Draining.
        /// </summary>
        internal ServiceLifecycleCommandOutcome LifecycleOutcome = ServiceLifecycleCommandOutcome.CommittedOrPostJournalFailure;

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while the worker keeps
        /// recording.
        /// </summary>
        internal IList<string> Calls { get { lock (calls) return new List<string>(calls); } }

        internal DevicePolicyStatus Status()
        {
            ServiceHealthSnapshot health = new ServiceHealthSnapshot
            {
                Installed = true, Running = true, AutomaticStart = true,
                Version = SvcHarness.Version, VersionCompatible = true, Communicating = true
            };
            // One offline device and one allowlisted device keep the whole wire shape in play.
            string key = new string('b', 64);
            DateTime checkedUtc = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            List<DeviceRuleResult> devices = new List<DeviceRuleResult> { new DeviceRuleResult(
                key, null, false, true, true, DeviceRuleState.Offline, DeviceRuleSource.Global, checkedUtc, null) };
            List<AllowedDeviceRecord> allowed = new List<AllowedDeviceRecord> { new AllowedDeviceRecord {
                DeviceKey = key, Model = "Disk", SerialSuffix = "1234", Size = 4096, AddedUtc = checkedUtc } };
            // The last argument is true only in RecoveryRequired, which none of these tests set.
            return new DevicePolicyStatus(Mode, Version, health, devices, allowed, new List<ProtectionError>(),
                Mode == ProtectionMode.RecoveryRequired);
        }

        private DevicePolicyStatus Record(string call)
        {
            lock (calls) calls.Add(call);
            return Status();
        }

        public DevicePolicyStatus Inspect() { return Record("Inspect"); }
        public DevicePolicyStatus SwitchMode(ProtectionMode target, long expectedVersion)
        {
            // Throwing before Mode changes and before Record runs means a failed switch leaves the
            // mode as it was and adds nothing to Calls.
            if (SwitchFailure != null) throw SwitchFailure;
            Mode = target;
            return Record("SwitchMode " + target + " " + expectedVersion);
        }
        public DevicePolicyStatus AddAllowedDevice(string deviceKey, long expectedVersion) { return Record("Add " + deviceKey + " " + expectedVersion); }
        public DevicePolicyStatus RemoveAllowedDevice(string deviceKey, long expectedVersion) { return Record("Remove " + deviceKey + " " + expectedVersion); }
        public DevicePolicyStatus Recover() { return Record("Recover"); }
        public DevicePolicyStatus Recover(long expectedVersion) { return Record("Recover " + expectedVersion); }
        /// <summary>
        /// The direct prefix marks these two entries so the handler tests can show prepare commands
        /// did not take this route.
        /// </summary>
        public DevicePolicyStatus PrepareUpdate(long expectedVersion) { return Record("direct PrepareUpdate"); }
        public DevicePolicyStatus PrepareUninstall(long expectedVersion) { return Record("direct PrepareUninstall"); }

        public ServiceLifecycleCommandResult ExecuteLifecycleCommand(ServiceCommandKind command, long expectedVersion)
        {
            // For example, PrepareUpdate with version 0 records "PrepareUpdate 0", the string the
            // handler theory expects.
            return new ServiceLifecycleCommandResult(Record(command + " " + expectedVersion), LifecycleOutcome);
        }
    }

    internal sealed class SvcInventory : IUsbDiskInventory
    {
        public IList<UsbDisk> GetUsbDisks() { return new List<UsbDisk>(); }
    }

    internal sealed class SvcReconciler : IUsbDeviceRuleReconciler
    {
        /// <summary>
        /// Starts at zero, and each Reconcile releases one count, so every WaitForRun that returns
        /// true matches one run that really happened.
        /// </summary>
        private readonly SemaphoreSlim ran = new SemaphoreSlim(0);
        private int count;

        internal int Count { get { return Volatile.Read(ref count); } }

        public ReconciliationResult Reconcile()
        {
            Interlocked.Increment(ref count);
            ran.Release();
            return new ReconciliationResult(null, null);
        }

        internal bool WaitForRun(TimeSpan timeout) { return ran.Wait(timeout); }

        /// <summary>
        /// Wait(0) takes a count without blocking; looping until it returns false empties the
        /// semaphore.
        /// </summary>
        internal void Forget() { while (ran.Wait(0)) { } }
    }

    internal sealed class SvcTimer : IPeriodicReconciliationTimer
    {
#pragma warning disable 67
        /// <summary>
        /// Never raised, which is why the unused-event warning is switched off around it; periodic
        /// reconciliation therefore never fires in these tests.
        /// </summary>
        public event EventHandler Elapsed;
#pragma warning restore 67
        public void Start(TimeSpan interval) { }
        public void Stop() { }
        public void Dispose() { }
    }

    internal sealed class SvcPipeHost : IServicePipeServerHost
    {
        public void Start() { }
        public void RequestStop() { }
        public bool WaitForStopped(TimeSpan timeout) { return true; }
        public void Dispose() { }
    }

    // In-process named mutexes stand in for the Global\ pause lifetime.
    internal sealed class SvcPauseKernel : IProtectionPauseLifetimeKernel
    {
        /// <summary>
        /// A GUID per instance keeps mutex names from other harnesses, in parallel or earlier runs,
        /// from colliding.
        /// </summary>
        private readonly string prefix = "UsbReadOnlyGuard.Tests." + Guid.NewGuid().ToString("N") + ".";

        public Mutex CreateOwned(string token)
        {
            bool created;
            Mutex mutex = new Mutex(true, prefix + token, out created);
            // If the name already existed, the constructor opened that mutex instead of creating
            // one; it is released and rejected so a token never gets two owners.
            if (!created) { mutex.Dispose(); throw new InvalidOperationException("The lifetime already exists."); }
            return mutex;
        }

        /// <summary>
        /// Mutex.OpenExisting throws when no mutex of that name exists, so an unknown token fails
        /// here.
        /// </summary>
        public Mutex OpenVerified(string token) { return Mutex.OpenExisting(prefix + token); }
    }

    internal sealed class SvcRunningOwnedService : IServiceLifecycleStatusReader
    {
        /// <summary>
        /// Reports an installed, running, owned service at the harness version, the state the pause
        /// tests rely on when they assert ServiceWasRunning.
        /// </summary>
        public ServiceLifecycleStatus Inspect()
        {
            return new ServiceLifecycleStatus
            {
                Installed = true, Running = true, AutomaticStart = true, Owned = true,
                InstalledVersion = SvcHarness.Version
            };
        }
    }
}
