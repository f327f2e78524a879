/*
 * Supplies hand-written fakes of the guard's interfaces for the unit tests, plus a fact attribute
 * that skips Windows-only tests and a reflective shallow copier. Tests set the fakes' internal
 * fields before a call and read them after it: call lists, counters and saved values. TestGate,
 * TestMarkers and TestLatch can also take an optional log list and append tagged entries to it, so
 * one list shared among them records the order of their calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    /// <summary>Runs only on Windows: the restore roots need the Program Files folder (ProductIdentity.InstallRoot) and the state files drive-letter paths.</summary>
    public sealed class WindowsFoldersFactAttribute : FactAttribute
    {
        // Mono on Linux reports no Program Files folder.
        internal static bool Missing { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Length == 0; } }

        /// <summary>
        /// Setting Skip in the constructor makes xUnit report each test carrying this attribute as
        /// skipped; where the folder exists, Skip stays null and the test runs.
        /// </summary>
        public WindowsFoldersFactAttribute()
        {
            if (Missing)
                Skip = "Needs Windows: Mono on Linux reports no Program Files folder (ProductIdentity.InstallRoot) and SecureAtomicStateFile takes only drive-letter paths.";
        }
    }

    internal static class TestCopy
    {
        // A fresh object with the same field values, as a new read of a stored record gives.
        internal static T Shallow<T>(T source) where T : class
        {
            // MemberwiseClone is protected on object, so it is reached through reflection; only
            // the outer object is new and every reference-typed field is shared with the source,
            // so reference comparisons can tell the two records apart.
            return (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, null);
        }
    }

    // Fakes of the project's own interfaces shared by the area folders.
    internal sealed class TestClock : IClock
    {
        internal TestClock(DateTime utcNow) { UtcNow = utcNow; }
        /// <summary>
        /// Settable so a test can move time between calls.
        /// </summary>
        public DateTime UtcNow { get; set; }
    }

    // Acquired unless Busy; counts held leases and, given a log, logs each acquire attempt and release by name.
    internal sealed class TestGate : IProtectionOperationGate
    {
        private readonly IList<string> log;
        private readonly string name;
        internal bool Busy;
        internal int Held;

        internal TestGate(IList<string> log = null, string name = null) { this.log = log; this.name = name; }

        /// <summary>
        /// The name is logged on every attempt, busy or not, so the log shows refused tries as well
        /// as releases; a null name logs a null entry.
        /// </summary>
        public IProtectionOperationLease TryAcquire()
        {
            if (log != null) log.Add(name);
            return new Lease(this, !Busy);
        }

        private sealed class Lease : IProtectionOperationLease
        {
            private TestGate gate;
            /// <summary>
            /// Only an acquired lease keeps the gate and counts in Held; a refused lease has no
            /// gate, so disposing it changes nothing.
            /// </summary>
            internal Lease(TestGate gate, bool acquired) { Acquired = acquired; if (acquired) { this.gate = gate; gate.Held++; } }
            public bool Acquired { get; private set; }
            public bool WasAbandoned { get { return false; } }

            public void Dispose()
            {
                // Clearing gate after the first release makes any later Dispose a no-op: two
                // acquires give Held 2, and disposing one of them twice leaves Held 1.
                if (gate == null) return;
                if (gate.log != null) gate.log.Add("release-" + gate.name);
                gate.Held--;
                gate = null;
            }
        }
    }

    internal sealed class TestEnforcer : IDeviceControlEnforcer
    {
        internal Exception Failure;
        internal readonly List<string> Calls = new List<string>();
        internal IList<UsbDisk> Approved = new List<UsbDisk>();

        public void FreezeAll()
        {
            // Failure is checked before recording, so a failing call never appears in Calls;
            // RestoreOwnedSettings ignores Failure and always records.
            if (Failure != null) throw Failure;
            Calls.Add("FreezeAll");
        }

        public void ApplyApproved(IList<UsbDisk> approvedDevices)
        {
            if (Failure != null) throw Failure;
            Calls.Add("ApplyApproved");
            // Copies the list, so later changes to the caller's list do not alter what the test
            // reads.
            Approved = new List<UsbDisk>(approvedDevices);
        }

        public void RestoreOwnedSettings() { Calls.Add("RestoreOwnedSettings"); }
    }

    internal sealed class TestIntent : IProtectionIntentStore, IReloadableProtectionIntentReader
    {
        internal ProtectionIntent Intent = ProtectionIntent.Protect;
        internal byte[] Document;
        internal readonly List<ProtectionIntent> Saved = new List<ProtectionIntent>();

        // A stored document is read through the store's own validation, as the intent file is.
        public ProtectionIntentState Load()
        {
            // A set Document wins over Intent; otherwise a fixed schema-1 state holding the
            // current Intent is returned.
            if (Document != null) return ProtectionIntentStore.ValidateDocument(Document);
            return new ProtectionIntentState { SchemaVersion = 1, Intent = Intent, UpdatedUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
        }

        /// <summary>
        /// Save does not clear Document, so once a test sets one, later loads still read it rather
        /// than the saved intent.
        /// </summary>
        public void Save(ProtectionIntent intent) { Saved.Add(intent); Intent = intent; }
        /// <summary>
        /// Nothing is cached here, so there is nothing to drop.
        /// </summary>
        public void Invalidate() { }
    }

    internal sealed class TestMarkers : IFullRestoreCompletionStore
    {
        private readonly IList<string> log;
        internal TestMarkers(IList<string> log = null) { this.log = log; }
        internal FullRestoreCompletionMarker Current { get; set; }
        public bool TryLoad(out FullRestoreCompletionMarker marker) { marker = Current; return marker != null; }
        /// <summary>
        /// The entry is logged before Current changes.
        /// </summary>
        public void Save(FullRestoreCompletionMarker marker) { if (log != null) log.Add("marker:" + marker.Status); Current = marker; }
        /// <summary>
        /// Ignores expected and clears whatever marker is held.
        /// </summary>
        public void Delete(FullRestoreCompletionMarker expected) { Current = null; }
    }

    internal sealed class TestLatch : IFullRestoreSessionLatch
    {
        private readonly IList<string> log;
        internal TestLatch(IList<string> log = null) { this.log = log; }
        public bool PreventAutomaticInstall { get; private set; }
        /// <summary>
        /// One-way: the flag is never reset, and each call logs again even when it is already set.
        /// </summary>
        public void PreventAutomaticInstallation() { PreventAutomaticInstall = true; if (log != null) log.Add("latch"); }
    }

    internal sealed class TestStartupRunner : IStartupSelfHealingRunner, IStartupServiceRepairRunner
    {
        /// <summary>
        /// Both methods count into Runs, so the count cannot tell a run from a repair; neither
        /// calls publishProgress.
        /// </summary>
        internal int Runs;
        public StartupResult Run(Action<StartupProgress> publishProgress) { Runs++; return StartupResult.Paused(null); }
        public StartupResult RepairService(Action<StartupProgress> publishProgress) { Runs++; return StartupResult.Paused(null); }
    }

    internal sealed class TestLicenceStore : ILicenseStateStore
    {
        internal readonly List<LicenseState> Saved = new List<LicenseState>();

        public bool TryLoad(out LicenseState state)
        {
            // The last saved state is the loaded one; earlier ones stay in Saved, and an empty
            // list gives false.
            state = Saved.Count == 0 ? null : Saved[Saved.Count - 1];
            return state != null;
        }

        public void Save(LicenseState state) { Saved.Add(state); }
    }

    internal sealed class TestReleaseClient : IApplicationReleaseClient
    {
        /// <summary>
        /// FetchLatest returns this as is, null until a test sets it.
        /// </summary>
        internal ApplicationReleaseManifest Manifest;
        internal int Downloads;
        internal string Destination;
        public ApplicationReleaseManifest FetchLatest() { return Manifest; }
        /// <summary>
        /// No file is written: only the count and the last destination are kept, and the manifest
        /// is ignored.
        /// </summary>
        public void Download(ApplicationReleaseManifest manifest, string destinationPath) { Downloads++; Destination = destinationPath; }
    }

    internal sealed class TestApprovalCoordinator : IDeviceApprovalCoordinator
    {
        internal readonly List<string> Calls = new List<string>();
        public DeviceApprovalState InspectApprovalState() { return new DeviceApprovalState(); }
        public DevicePolicyStatus CompleteApproval(string approvalToken, long expectedConfigurationVersion)
        {
            Calls.Add("Complete " + approvalToken + " " + expectedConfigurationVersion);
            // The status comes from a new SvcCore on each call, not from anything this fake
            // records.
            return new SvcCore().Status();
        }
    }

    internal sealed class TestDeviceChanges : IDeviceChangeSource
    {
        public event EventHandler Changed;
        public void Start() { }
        public void Stop() { }
        public void Dispose() { }
        /// <summary>
        /// Copying the handler to a local first means an unsubscribe between the null check and the
        /// call cannot cause a NullReferenceException; Start and Stop do nothing, so only Raise
        /// fires the event.
        /// </summary>
        internal void Raise() { EventHandler changed = Changed; if (changed != null) changed(this, EventArgs.Empty); }
    }

    // A service manager that only reports the given status.
    internal sealed class InspectedService : IWindowsServiceManager
    {
        private readonly ServiceLifecycleStatus status;
        internal InspectedService(ServiceLifecycleStatus status) { this.status = status; }
        public ServiceLifecycleStatus Inspect() { return status; }
        /// <summary>
        /// Every changing member throws NotSupportedException, so a test fails if the code under
        /// test tries to install, update, remove, start, stop or delete the service.
        /// </summary>
        public ServiceLifecycleStatus Install(string sourceExecutable) { throw new NotSupportedException(); }
        public ServiceLifecycleStatus Update(string sourceExecutable, long expectedConfigurationVersion) { throw new NotSupportedException(); }
        public ServiceLifecycleStatus Uninstall(long expectedConfigurationVersion) { throw new NotSupportedException(); }
        public void StartOwned() { throw new NotSupportedException(); }
        public void StopOwned() { throw new NotSupportedException(); }
        public void DeleteOwned() { throw new NotSupportedException(); }
    }
}
