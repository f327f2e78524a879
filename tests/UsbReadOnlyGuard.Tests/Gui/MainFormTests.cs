using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class MainFormTests
    {
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void ActionButtonDispatchesEnableThenPauseThroughTheControllers()
        {
            FakeCoordinator coordinator = new FakeCoordinator(ProtectionMode.Off);
            int pauses = 0;
            Func<Action<PauseProgress>, PauseResult> pause = progress =>
            {
                pauses++;
                coordinator.Mode = ProtectionMode.Off;
                return new PauseResult { Success = true, CommitStatus = PauseCommitStatus.Committed };
            };
            int stage = 0;
            RunWindow(Services(coordinator, pause), Valid(), form =>
            {
                Button action = ActionButton(form);
                if (stage == 0 && action.Enabled && action.Text == "开启只读保护")
                {
                    action.PerformClick();
                    stage = 1;
                }
                else if (stage == 1 && action.Enabled && action.Text == "暂停保护")
                {
                    Assert.Equal(new[] { ProtectionMode.AllReadOnly }, coordinator.Switched.ToArray());
                    action.PerformClick();
                    stage = 2;
                }
                else if (stage == 2 && action.Enabled && action.Text == "开启只读保护")
                {
                    Assert.Equal(1, pauses);
                    return true;
                }
                return false;
            });
        }

        [Fact]
        public void ExpiredLicenceRefusesEnableAndSaysSo()
        {
            FakeCoordinator coordinator = new FakeCoordinator(ProtectionMode.Off);
            LicenseSnapshot expired = new LicenseSnapshot(LicenseAccess.Expired, LicenseGrant.Base, LicensePolicy.BaseDeadlineUtc);
            bool clicked = false;
            RunWindow(Services(coordinator, progress => new PauseResult()), expired, form =>
            {
                Button action = ActionButton(form);
                if (!clicked && action.Enabled && action.Text == "开启只读保护")
                {
                    action.PerformClick();
                    clicked = true;
                    return false;
                }
                if (!clicked) return false;
                Assert.Empty(coordinator.Switched);
                Assert.True(ContainsText(form, LicenseTextPresenter.Maintenance().Message));
                return true;
            });
        }

        private static LicenseSnapshot Valid()
        {
            return new LicenseSnapshot(LicenseAccess.Valid, LicenseGrant.Base, LicensePolicy.BaseDeadlineUtc);
        }

        private static MainWindowServices Services(
            FakeCoordinator coordinator,
            Func<Action<PauseProgress>, PauseResult> pause)
        {
            Func<Action<PauseProgress>, FullRestoreResult> fullRestore = progress => { throw new NotSupportedException(); };
            DevicePolicyManagementController policies = new DevicePolicyManagementController(coordinator);
            return new MainWindowServices(
                new ProtectionController(coordinator),
                new FakeStartup(),
                new FakeStartup(),
                new AutomaticInstallStartupGuard(new NoMarkers(), ProcessFullRestoreSessionLatch.Instance),
                new PausedIntent(),
                new RestoreUiController(pause, fullRestore),
                policies,
                new DeviceApprovalUiController(new NormalApprovals(), policies, new NoApprovals()),
                new ServiceManagementController(new AbsentService()),
                () => { throw new NotSupportedException(); },
                new ApplicationUpdateService(new NoReleases(), "0.9.29.0"),
                new LicenseController(new NoLicenceStore(), new FixedClock()),
                new NoDeviceChanges(),
                false);
        }

        // Runs the window on its own STA thread and calls the script from a UI timer
        // until it reports done; the window then closes.
        private static void RunWindow(MainWindowServices services, LicenseSnapshot licence, Func<MainForm, bool> script)
        {
            Exception failure = null;
            bool done = false;
            string lastSeen = "not shown";
            Thread thread = new Thread(() =>
            {
                MainForm form = new MainForm(services, licence);
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    try
                    {
                        Button shown = ActionButton(form);
                        lastSeen = shown.Text + "/" + shown.Enabled;
                        if (script(form))
                        {
                            done = true;
                            timer.Stop();
                            form.Close();
                        }
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                        timer.Stop();
                        form.Close();
                    }
                };
                // Mono's WindowsFormsSynchronizationContext posts through one control made on the
                // first UI thread of the process; each test window gets its own thread, so the
                // awaits of this window resume through the window itself.
                form.HandleCreated += delegate { SynchronizationContext.SetSynchronizationContext(new WindowContext(form)); };
                form.Shown += delegate { timer.Start(); };
                Application.Run(form);
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "The main window did not finish; the action button last showed " + lastSeen + ".");
            if (failure != null) throw new Xunit.Sdk.XunitException(failure.ToString());
            Assert.True(done);
        }

        private static Button ActionButton(Form form)
        {
            return (Button)form.Controls.Find("actionButton", true)[0];
        }

        private static bool ContainsText(Control root, string text)
        {
            if (root.Visible && root.Text != null && root.Text.Contains(text)) return true;
            foreach (Control child in root.Controls)
            {
                if (ContainsText(child, text)) return true;
            }
            return false;
        }

        private sealed class WindowContext : SynchronizationContext
        {
            private readonly Control window;
            internal WindowContext(Control window) { this.window = window; }
            public override void Post(SendOrPostCallback callback, object state) { window.BeginInvoke(callback, state); }
            public override void Send(SendOrPostCallback callback, object state) { window.Invoke(callback, state); }
            public override SynchronizationContext CreateCopy() { return this; }
        }

        private sealed class FakeCoordinator : IProtectionModeCoordinator
        {
            internal FakeCoordinator(ProtectionMode mode) { Mode = mode; }
            internal ProtectionMode Mode { get; set; }
            internal List<ProtectionMode> Switched { get; } = new List<ProtectionMode>();

            public DevicePolicyStatus Inspect()
            {
                return new DevicePolicyStatus(
                    Mode, 7, new ServiceHealthSnapshot { Version = string.Empty },
                    new List<DeviceRuleResult>(), new List<AllowedDeviceRecord>(), new List<ProtectionError>(),
                    Mode == ProtectionMode.RecoveryRequired, VerificationEvidence.Verified, VerificationEvidence.Verified);
            }

            public DevicePolicyStatus SwitchMode(ProtectionMode target, long expectedVersion)
            {
                Switched.Add(target);
                Mode = target;
                return Inspect();
            }

            public DevicePolicyStatus AddAllowedDevice(string deviceKey, long expectedVersion) { throw new NotSupportedException(); }
            public DevicePolicyStatus RemoveAllowedDevice(string deviceKey, long expectedVersion) { throw new NotSupportedException(); }
            public DevicePolicyStatus Recover() { throw new NotSupportedException(); }
            public DevicePolicyStatus Recover(long expectedVersion) { throw new NotSupportedException(); }
            public DevicePolicyStatus PrepareUpdate(long expectedVersion) { throw new NotSupportedException(); }
            public DevicePolicyStatus PrepareUninstall(long expectedVersion) { throw new NotSupportedException(); }
        }

        private sealed class FakeStartup : IStartupSelfHealingRunner
        {
            public StartupResult Run(Action<StartupProgress> publishProgress) { return StartupResult.Paused(null); }
        }

        private sealed class PausedIntent : IProtectionIntentReader
        {
            public ProtectionIntentState Load()
            {
                return new ProtectionIntentState { SchemaVersion = 1, Intent = ProtectionIntent.Paused, UpdatedUtc = Now };
            }
        }

        private sealed class NoMarkers : IFullRestoreCompletionStore
        {
            public bool TryLoad(out FullRestoreCompletionMarker marker) { marker = null; return false; }
            public void Save(FullRestoreCompletionMarker marker) { throw new NotSupportedException(); }
            public void Delete(FullRestoreCompletionMarker expected) { throw new NotSupportedException(); }
        }

        private sealed class NormalApprovals : IDeviceApprovalStateStore
        {
            public DeviceApprovalState LoadOrCreate() { return new DeviceApprovalState(); }
            public bool TryLoad(out DeviceApprovalState state) { state = new DeviceApprovalState(); return true; }
            public void Save(DeviceApprovalState state) { throw new NotSupportedException(); }
            public void Delete() { throw new NotSupportedException(); }
        }

        private sealed class NoApprovals : IDeviceApprovalCoordinator
        {
            public DeviceApprovalState InspectApprovalState() { return new DeviceApprovalState(); }
            public DevicePolicyStatus CompleteApproval(string approvalToken, long expectedConfigurationVersion) { throw new NotSupportedException(); }
        }

        private sealed class AbsentService : IWindowsServiceManager
        {
            public ServiceLifecycleStatus Inspect() { return new ServiceLifecycleStatus(); }
            public ServiceLifecycleStatus Install(string sourceExecutable) { throw new NotSupportedException(); }
            public ServiceLifecycleStatus Update(string sourceExecutable, long expectedConfigurationVersion) { throw new NotSupportedException(); }
            public ServiceLifecycleStatus Uninstall(long expectedConfigurationVersion) { throw new NotSupportedException(); }
            public void StartOwned() { throw new NotSupportedException(); }
            public void StopOwned() { throw new NotSupportedException(); }
            public void DeleteOwned() { throw new NotSupportedException(); }
        }

        private sealed class NoReleases : IApplicationReleaseClient
        {
            public ApplicationReleaseManifest FetchLatest() { throw new NotSupportedException(); }
            public void Download(ApplicationReleaseManifest manifest, string destinationPath) { throw new NotSupportedException(); }
        }

        private sealed class NoLicenceStore : ILicenseStateStore
        {
            public bool TryLoad(out LicenseState state) { state = null; return false; }
            public void Save(LicenseState state) { throw new NotSupportedException(); }
        }

        private sealed class FixedClock : IClock
        {
            public DateTime UtcNow { get { return Now; } }
        }

        private sealed class NoDeviceChanges : IDeviceChangeSource
        {
            public event EventHandler Changed { add { } remove { } }
            public void Start() { }
            public void Stop() { }
            public void Dispose() { }
        }
    }
}
