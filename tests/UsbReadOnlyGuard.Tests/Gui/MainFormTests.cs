/*
 * Drives the real main window and the audit log window through scripted UI steps, then checks what
 * reached the controllers and services behind them. Each test builds its window inside RunWindow,
 * which runs it on a private STA thread and calls a script every 100 ms from a Windows Forms
 * timer. The script returns false to wait for the next tick and true once its checks pass. Any
 * exception ends the run and is rethrown on the test thread. Services wires MainWindowServices
 * from test doubles around one SvcCore, and Switches filters that core's recorded Calls so tests
 * can assert which mode switches arrived.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UsbReadOnlyGuard.Tests
{
    public sealed class MainFormTests
    {
        /// <summary>
        /// Fixed starting time for the licence controller's TestClock, so licence evaluation does
        /// not follow the machine clock; one test later moves its clock from here to the licence
        /// deadline.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void ActionButtonDispatchesEnableThenPauseThroughTheControllers()
        {
            SvcCore coordinator = new SvcCore();
            int pauses = 0;
            // Stands in for the restore pause path: it counts calls and sets the core's mode to
            // Off, which lets the window show the enable caption again afterwards.
            Func<Action<PauseProgress>, PauseResult> pause = progress =>
            {
                pauses++;
                coordinator.Mode = ProtectionMode.Off;
                return new PauseResult { Success = true, CommitStatus = PauseCommitStatus.Committed };
            };
            // Advances 0 → 1 → 2 across ticks: enable, then pause, then confirm. Each branch also
            // requires an enabled button with the expected caption, so a click waits until the
            // previous command has finished.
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
                    // Enable must have reached the core as exactly one SwitchMode call for
                    // AllReadOnly before pause is tried.
                    Assert.Equal(new[] { "SwitchMode AllReadOnly 0" }, Switches(coordinator));
                    action.PerformClick();
                    stage = 2;
                }
                else if (stage == 2 && action.Enabled && action.Text == "开启只读保护")
                {
                    // Back on the enable caption after the pause click, which must have gone
                    // through the pause delegate exactly once.
                    Assert.Equal(1, pauses);
                    return true;
                }
                return false;
            });
        }

        [Fact]
        public void ExpiredLicenceRefusesEnableAndSaysSo()
        {
            SvcCore coordinator = new SvcCore();
            // The snapshot is already Expired at the base deadline, and the licence controller's
            // clock reads that same deadline.
            LicenseSnapshot expired = new LicenseSnapshot(LicenseAccess.Expired, LicenseGrant.Base, LicensePolicy.BaseDeadlineUtc);
            bool clicked = false;
            RunWindow(Services(coordinator, progress => new PauseResult(), new TestClock(LicensePolicy.BaseDeadlineUtc)), expired, form =>
            {
                Button action = ActionButton(form);
                if (!clicked && action.Enabled && action.Text == "开启只读保护")
                {
                    action.PerformClick();
                    clicked = true;
                    return false;
                }
                // The assertions run on the tick after the click; no SwitchMode may have reached
                // the core, and the licence presenter's maintenance message must be visible.
                if (!clicked) return false;
                Assert.Empty(Switches(coordinator));
                Assert.True(ContainsText(form, LicenseTextPresenter.Maintenance().Message));
                return true;
            });
        }

        // 130 stored events, newest first: one 下一页 click shows rows 101-130 (e30 down to e1).
        [Fact]
        public void AuditLogNextPageShowsTheRowsAfterTheFirstHundred()
        {
            using (AuditStoreTestRoot root = new AuditStoreTestRoot())
            {
                // The writing store is closed again before the window opens its own query service.
                using (SegmentedAuditLogStore store = root.OpenStore())
                    store.Commit(AuditStoreTestRoot.Batch(Enumerable.Range(1, 130)
                        .Select(i => AuditStoreTestRoot.Event(root.UtcNow.AddMinutes(i - 130), "e" + i)).ToArray()));
                bool clicked = false;
                // The description gives the row count and click state, so a timeout message shows
                // where the run stopped.
                RunWindow(() => new AuditLogForm(root.OpenQueryService()), form => form.LogGrid.Rows.Count + " rows, clicked " + clicked, form =>
                {
                    Button next = (Button)WithText(form, "下一页");
                    if (!clicked)
                    {
                        // Clicks only once the first page has loaded its full 100 rows and the
                        // button is enabled.
                        if (next.Enabled && form.LogGrid.Rows.Count == 100) { next.PerformClick(); clicked = true; }
                        return false;
                    }
                    // Page 2 may still be loading, so the script keeps waiting until exactly 30
                    // rows are shown.
                    if (form.LogGrid.Rows.Count != 30) return false;
                    Assert.True(ContainsText(form, "第 2 页"));
                    // Each row's Tag holds its UsbAuditEvent; the object path is E:\ followed by
                    // the name passed to Event.
                    Assert.Equal(@"E:\e30", ((UsbAuditEvent)form.LogGrid.Rows[0].Tag).ObjectPath);
                    Assert.Equal(@"E:\e1", ((UsbAuditEvent)form.LogGrid.Rows[29].Tag).ObjectPath);
                    return true;
                });
            }
        }

        // The once-a-second refresh keeps the row the user chose, even when a newer event moves it down.
        [Fact]
        public void AuditLogRefreshKeepsTheSelectedEvent()
        {
            // The store stays open for the whole run because the script commits a fourth event
            // while the window is live.
            using (AuditStoreTestRoot root = new AuditStoreTestRoot())
            using (SegmentedAuditLogStore store = root.OpenStore())
            {
                // Stamps of −9, −8 and −7 minutes put the rows in the order e3, e2, e1, so row
                // index 2 is e1.
                store.Commit(AuditStoreTestRoot.Batch(Enumerable.Range(1, 3)
                    .Select(i => AuditStoreTestRoot.Event(root.UtcNow.AddMinutes(i - 10), "e" + i)).ToArray()));
                bool added = false;
                RunWindow(() => new AuditLogForm(root.OpenQueryService()), form => form.LogGrid.Rows.Count + " rows, added " + added, form =>
                {
                    DataGridView grid = form.LogGrid;
                    if (!added)
                    {
                        if (grid.Rows.Count != 3) return false;
                        grid.CurrentCell = grid.Rows[2].Cells[0];
                        // e4 is stamped root.UtcNow, which is newer than all the others, so after
                        // the refresh it sits on top and e1 moves down to index 3.
                        store.Commit(AuditStoreTestRoot.Batch(AuditStoreTestRoot.Event(root.UtcNow, "e4")));
                        added = true;
                        return false;
                    }
                    if (grid.Rows.Count != 4) return false;
                    // Exactly one row may be selected, and it must still be e1: the refresh has to
                    // follow the event, not the row index.
                    Assert.Equal(@"E:\e1", ((UsbAuditEvent)Assert.Single(grid.SelectedRows.Cast<DataGridViewRow>()).Tag).ObjectPath);
                    return true;
                });
            }
        }

        [Fact]
        public void FoundUpdateIsDownloadedIntoTheChosenFolderAndItsPathShown()
        {
            // The release client returns a manifest built by the update service tests and records
            // in Destination where the download was written.
            TestReleaseClient releases = new TestReleaseClient { Manifest = ApplicationUpdateServiceTests.Manifest() };
            // With the trailing separator trimmed, the folder compares equal to
            // Path.GetDirectoryName of the destination.
            string folder = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            int asked = 0;
            bool clicked = false;
            RunWindow(Services(new SvcCore(), progress => new PauseResult(), releases: releases), Valid(), form =>
            {
                if (!clicked)
                {
                    // The folder chooser is replaced before the click, so no dialog opens; asked
                    // counts how often the window requested a folder.
                    form.ChooseUpdateFolder = manifest => { asked++; return folder; };
                    // Single throws unless the menu has exactly one item with this caption, and
                    // the run then fails.
                    form.MainMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "检查更新").PerformClick();
                    clicked = true;
                }
                // Waits until a download has been recorded and the form shows the message with its
                // full path.
                if (releases.Destination == null || !ContainsText(form, "新版本已下载到：" + releases.Destination)) return false;
                Assert.Equal(folder, Path.GetDirectoryName(releases.Destination));
                Assert.Equal(1, asked);
                return true;
            });
        }

        [Fact]
        public void LicenceDeadlinePassedDuringARunRefusesEnableAfterwards()
        {
            SvcCore coordinator = new SvcCore();
            TestClock clock = new TestClock(Now);
            // The same TestClock feeds the licence controller, so the script can move licence time
            // while the window is open.
            MainWindowServices services = Services(coordinator, progress => new PauseResult(), clock);
            RunWindow(services, Valid(), form =>
            {
                Button action = ActionButton(form);
                if (!action.Enabled || action.Text != "开启只读保护") return false;
                // On the first tick that shows the enable caption, the clock jumps to the deadline
                // and a device change is raised. The script then waits for the maintenance
                // message, so this event must make the window evaluate the licence again.
                if (clock.UtcNow == Now)
                {
                    clock.UtcNow = LicensePolicy.BaseDeadlineUtc;
                    ((TestDeviceChanges)services.DeviceChanges).Raise();
                    return false;
                }
                // Clicks only once the window has switched to the maintenance text.
                if (!ContainsText(form, LicenseTextPresenter.Maintenance().Message)) return false;
                action.PerformClick();
                Assert.Empty(Switches(coordinator));
                // The refused click must reach no SwitchMode on the core and must show the refusal
                // message.
                Assert.True(ContainsText(form, "当前授权不允许开启或更改保护"));
                return true;
            });
        }

        /// <summary>
        /// Keeps the recorded core calls that start with SwitchMode, compared by ordinal
        /// case-sensitive prefix.
        /// </summary>
        private static string[] Switches(SvcCore coordinator)
        {
            return coordinator.Calls.Where(call => call.StartsWith("SwitchMode", StringComparison.Ordinal)).ToArray();
        }

        private static LicenseSnapshot Valid()
        {
            return new LicenseSnapshot(LicenseAccess.Valid, LicenseGrant.Base, LicensePolicy.BaseDeadlineUtc);
        }

        /// <summary>
        /// Builds the window's services from test doubles around one coordinator. The full restore
        /// delegate and the factory argument throw NotSupportedException, so a test fails if it
        /// ever reaches them. The clock defaults to Now and the release client to an empty
        /// TestReleaseClient.
        /// </summary>
        private static MainWindowServices Services(
            SvcCore coordinator,
            Func<Action<PauseProgress>, PauseResult> pause,
            TestClock clock = null,
            TestReleaseClient releases = null)
        {
            Func<Action<PauseProgress>, FullRestoreResult> fullRestore = progress => { throw new NotSupportedException(); };
            // One policy controller is shared by the policies slot and the device approval
            // controller, so both act on the same core.
            DevicePolicyManagementController policies = new DevicePolicyManagementController(coordinator);
            return new MainWindowServices(
                new ProtectionController(coordinator, new TestIntent(), new CorePauseService()),
                new TestStartupRunner(),
                new TestStartupRunner(),
                new AutomaticInstallStartupGuard(new TestMarkers(), ProcessFullRestoreSessionLatch.Instance),
                new TestIntent { Intent = ProtectionIntent.Paused },
                new RestoreUiController(pause, fullRestore),
                policies,
                new DeviceApprovalUiController(new CoreApprovals(), policies, new TestApprovalCoordinator()),
                new ServiceManagementController(new InspectedService(new ServiceLifecycleStatus())),
                () => { throw new NotSupportedException(); },
                new ApplicationUpdateService(releases ?? new TestReleaseClient(), "0.9.29.0"),
                new LicenseController(new TestLicenceStore(), clock ?? new TestClock(Now)),
                new TestDeviceChanges(),
                false);
        }

        // Runs the window on its own STA thread and calls the script from a UI timer
        // until it reports done; the window then closes.
        private static void RunWindow(MainWindowServices services, LicenseSnapshot licence, Func<MainForm, bool> script)
        {
            // The description is the action button's caption and enabled state, so a timeout
            // message shows what the button last looked like.
            RunWindow(() => new MainForm(services, licence), form => ActionButton(form).Text + "/" + ActionButton(form).Enabled, script);
        }

        /// <summary>
        /// failure, done and lastSeen are written on the UI thread and read after Join, which makes
        /// those writes visible to the test thread.
        /// </summary>
        private static void RunWindow<TForm>(Func<TForm> create, Func<TForm, string> describe, Func<TForm, bool> script) where TForm : Form
        {
            Exception failure = null;
            bool done = false;
            string lastSeen = "not shown";
            Thread thread = new Thread(() =>
            {
                TForm form = create();
                // A Windows Forms timer ticks on the UI thread, so scripts may read and click
                // controls directly without Invoke.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    try
                    {
                        lastSeen = describe(form);
                        // Returning true stops the timer and closes the form, which ends
                        // Application.Run and lets the thread finish.
                        if (script(form))
                        {
                            done = true;
                            timer.Stop();
                            form.Close();
                        }
                    }
                    catch (Exception exception)
                    {
                        // Assertion failures land here too; they are stored for the test thread to
                        // rethrow, and closing the form ends the loop so Join returns.
                        failure = exception;
                        timer.Stop();
                        form.Close();
                    }
                };
                // Mono's WindowsFormsSynchronizationContext posts through one control made on the
                // first UI thread of the process; each test window gets its own thread, so the
                // awaits of this window resume through the window itself.
                form.HandleCreated += delegate { SynchronizationContext.SetSynchronizationContext(new WindowContext(form)); };
                // The timer starts only once the form is shown, so the first script call already
                // sees a displayed window.
                form.Shown += delegate { timer.Start(); };
                Application.Run(form);
                timer.Dispose();
            });
            // Windows Forms requires a single-threaded apartment for its UI thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The run is allowed 60 seconds; on timeout the message carries the last description
            // the timer recorded.
            Assert.True(thread.Join(TimeSpan.FromSeconds(60)), "The window did not finish; it last showed " + lastSeen + ".");
            // Wrapping failure.ToString() keeps the UI thread's stack trace in the test report.
            if (failure != null) throw new Xunit.Sdk.XunitException(failure.ToString());
            // done stays false if the form closed without the script finishing, for example
            // because the window closed itself.
            Assert.True(done);
        }

        private static Button ActionButton(Form form)
        {
            // Searches the whole control tree; indexing [0] throws when no control is named
            // actionButton.
            return (Button)form.Controls.Find("actionButton", true)[0];
        }

        private static Control WithText(Control root, string text)
        {
            // Searches depth first and returns the first exact caption match in control order, or
            // null when there is none.
            if (root.Text == text) return root;
            return root.Controls.Cast<Control>().Select(child => WithText(child, text)).FirstOrDefault(found => found != null);
        }

        private static bool ContainsText(Control root, string text)
        {
            // Matches by substring and only on controls whose Visible is true; children are
            // searched whatever the parent's result.
            if (root.Visible && root.Text != null && root.Text.Contains(text)) return true;
            foreach (Control child in root.Controls)
            {
                if (ContainsText(child, text)) return true;
            }
            return false;
        }

        /// <summary>
        /// Sends posted and sent callbacks through this window's BeginInvoke and Invoke, so
        /// continuations run on the window's own thread; CreateCopy returns the same instance
        /// because the context holds nothing but the window.
        /// </summary>
        private sealed class WindowContext : SynchronizationContext
        {
            private readonly Control window;
            internal WindowContext(Control window) { this.window = window; }
            public override void Post(SendOrPostCallback callback, object state) { window.BeginInvoke(callback, state); }
            public override void Send(SendOrPostCallback callback, object state) { window.Invoke(callback, state); }
            public override SynchronizationContext CreateCopy() { return this; }
        }
    }
}
