/*
 * Dashboard window that shows USB protection state, device policy, the background service and
 * technical details, and starts protection, policy, service, restore and update work from its
 * controls. Every protection, policy, service and restore operation first takes
 * DashboardInteractionGuard for a mutation or an inspection. It then runs its work on the thread
 * pool through Task.Run, renders the outcome on the UI thread after the await and releases the
 * guard in finally. The guard's Changed event re-runs AllowOperations so the buttons follow it.
 * The first Shown runs the startup self-healing and then starts device-change watching, both
 * timers and the first refresh. Later refreshes come from DashboardRefreshCoordinator, which is
 * fed by activation, device changes and a count of one-second ticks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The refresh timer ticks every 1000 ms, so every 30th tick signals a periodic refresh,
        /// about once every 30 seconds.
        /// </summary>
        private const int PeriodicRefreshSeconds = 30;
        private readonly MainWindowServices services;
        /// <summary>
        /// Single gate for inspections and mutations. A TryBegin call that returns false means
        /// another operation holds it, and each successful TryBegin is paired with End in a
        /// finally.
        /// </summary>
        private readonly DashboardInteractionGuard interaction = new DashboardInteractionGuard();
        /// <summary>
        /// Turns activation, device-change and periodic signals into due refreshes. It is also told
        /// when each refresh finishes and whether the state was busy.
        /// </summary>
        private readonly DashboardRefreshCoordinator refresh = new DashboardRefreshCoordinator(
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(3), 5);
        /// <summary>
        /// Collects the characters that OnLicenceKey receives and answers with a licence command;
        /// it is cleared on Dispose.
        /// </summary>
        private readonly BlindLicenseCodeBuffer licenceCode = new BlindLicenseCodeBuffer();
        /// <summary>
        /// Windows Forms timers raise Tick on the UI thread, so their handlers can change controls
        /// directly.
        /// </summary>
        private readonly Timer refreshTimer = new Timer();
        private readonly Timer updateTimer = new Timer();
        private readonly Panel stateBar;
        private readonly Label title;
        private readonly Label detail;
        private readonly Label licenceNotice;
        /// <summary>
        /// Shows startup self-check progress and results, and also explicit reactivation results.
        /// </summary>
        private readonly Label startupStatus;
        private readonly Label lastChecked;
        private readonly Label updateStatus;
        private readonly Button actionButton;
        private readonly Label officialSummary;
        private readonly Label compatibilitySummary;
        private readonly Label deviceSummary;
        private readonly DataGridView deviceGrid;
        private readonly ComboBox modeBox;
        private readonly Button applyModeButton;
        private readonly Label policyMessage;
        private readonly DataGridView policyGrid;
        private readonly Panel approvalPanel;
        private readonly CheckedListBox approvalList;
        private readonly Button confirmApprovalButton;
        private readonly Label serviceStatus;
        private readonly Button installServiceButton;
        private readonly Button uninstallServiceButton;
        private readonly TextBox technicalDetail;
        /// <summary>
        /// Replaced by licence checks, renewals and unlimited grants, and ApplyLicence follows each
        /// replacement so the notice matches the licence.
        /// </summary>
        private LicenseSnapshot licence;
        /// <summary>
        /// The last rendered model. Its ActionKind decides what the action button does, and it
        /// stays null until the first Render.
        /// </summary>
        private DashboardViewModel view;
        /// <summary>
        /// The last policy snapshot shown. Its ConfigurationVersion is sent with each policy change
        /// as the version the user saw.
        /// </summary>
        private DevicePolicyManagementSnapshot policy;
        /// <summary>
        /// The last approval snapshot shown. Confirm receives it as the state the user's choices
        /// were made against.
        /// </summary>
        private DeviceApprovalUiSnapshot approval;
        /// <summary>
        /// Startup, restore and monitoring messages kept for the session and shown below each
        /// model's own technical text.
        /// </summary>
        private string sessionTechnical;
        /// <summary>
        /// Counts refresh-timer ticks since the timer started.
        /// </summary>
        private int refreshTicks;
        /// <summary>
        /// Keeps timer ticks from starting refreshes before the startup run has ended.
        /// </summary>
        private bool startupFinished;
        /// <summary>
        /// The file version last offered for download, so an automatic check does not ask again
        /// about the same release.
        /// </summary>
        private string offeredUpdate;
        /// <summary>
        /// True while a download or its folder prompt is under way, so no second offer opens during
        /// it.
        /// </summary>
        private bool downloadingUpdate;

        internal MainForm(MainWindowServices services, LicenseSnapshot licence)
        {
            if (services == null) throw new ArgumentNullException("services");
            if (licence == null) throw new ArgumentNullException("licence");
            this.services = services;
            this.licence = licence;
            Text = ProductIdentity.ProductName + " - " + ProductIdentity.DisplayVersion;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 650);
            ClientSize = new Size(1020, 720);
            BackColor = UiTheme.Canvas;
            ForeColor = UiTheme.Text;
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Key presses reach the form before the focused control, so OnLicenceKey sees
            // characters typed anywhere in the window.
            KeyPreview = true;

            MenuStrip menu = new MenuStrip();
            menu.Items.Add(MenuItem("USB 读写日志", OnAuditLog));
            menu.Items.Add(MenuItem("完全恢复", OnFullRestore));
            menu.Items.Add(MenuItem("检查更新", OnCheckUpdate));
            menu.Items.Add(MenuItem("版权与授权", OnCopyright));
            MainMenuStrip = menu;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(24, 12, 24, 24);
            root.ColumnCount = 1;
            root.RowCount = 6;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The first five rows size to their content, and the sixth takes the remaining height
            // for the tabs.
            for (int row = 0; row < 5; row++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            FlowLayoutPanel header = new FlowLayoutPanel();
            header.AutoSize = true;
            header.WrapContents = false;
            header.Margin = new Padding(0, 0, 0, 6);
            stateBar = new Panel();
            stateBar.Size = new Size(8, 40);
            stateBar.BackColor = UiTheme.Busy;
            stateBar.Margin = new Padding(0, 0, 12, 0);
            title = NewLabel("正在检查", UiTheme.Text);
            title.Font = new Font(Font.FontFamily, 22F, FontStyle.Regular);
            header.Controls.Add(stateBar);
            header.Controls.Add(title);
            root.Controls.Add(header, 0, 0);

            detail = NewLabel("正在读取 USB 保护状态，请稍候。", UiTheme.Muted);
            root.Controls.Add(detail, 0, 1);
            licenceNotice = NewLabel(string.Empty, UiTheme.Error);
            root.Controls.Add(licenceNotice, 0, 2);
            startupStatus = NewLabel("正在准备启动自检。", UiTheme.Muted);
            root.Controls.Add(startupStatus, 0, 3);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.AutoSize = true;
            actions.Dock = DockStyle.Fill;
            actions.Margin = new Padding(0, 6, 0, 12);
            actionButton = StartupMaintenanceForm.CreateButton("正在处理…");
            actionButton.Name = "actionButton";
            // The action button starts disabled until a model is rendered and the guard is free.
            actionButton.Enabled = false;
            actionButton.FlatStyle = FlatStyle.Flat;
            actionButton.BackColor = UiTheme.Busy;
            actionButton.ForeColor = UiTheme.ButtonText;
            actionButton.Click += OnAction;
            // Buttons are re-enabled or disabled whenever the guard's state changes.
            interaction.Changed += delegate { AllowOperations(); };
            lastChecked = NewLabel(string.Empty, UiTheme.Muted);
            lastChecked.Margin = new Padding(8, 10, 16, 0);
            updateStatus = NewLabel(string.Empty, UiTheme.Muted);
            updateStatus.Margin = new Padding(8, 10, 0, 0);
            actions.Controls.Add(actionButton);
            actions.Controls.Add(lastChecked);
            actions.Controls.Add(updateStatus);
            root.Controls.Add(actions, 0, 4);

            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;

            TabPage devicesPage = NewPage("设备状态");
            FlowLayoutPanel summaries = new FlowLayoutPanel();
            summaries.Dock = DockStyle.Top;
            summaries.AutoSize = true;
            officialSummary = NewLabel(string.Empty, UiTheme.Text);
            compatibilitySummary = NewLabel(string.Empty, UiTheme.Text);
            deviceSummary = NewLabel(string.Empty, UiTheme.Text);
            foreach (Label summary in new[] { officialSummary, compatibilitySummary, deviceSummary })
            {
                summary.Margin = new Padding(0, 0, 24, 8);
                summaries.Controls.Add(summary);
            }
            deviceGrid = NewGrid("设备", "盘符", "容量", "状态");
            devicesPage.Controls.Add(deviceGrid);
            // The Fill grid is added before the Top summary row, so the summary row docks first
            // and the grid takes the space that is left.
            devicesPage.Controls.Add(summaries);
            tabs.TabPages.Add(devicesPage);

            TabPage policyPage = NewPage("设备策略");
            FlowLayoutPanel modeRow = new FlowLayoutPanel();
            modeRow.Dock = DockStyle.Top;
            modeRow.AutoSize = true;
            modeBox = new ComboBox();
            modeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            modeBox.Width = 280;
            modeBox.Items.Add("全部只读");
            // Index 0 stands for AllReadOnly and index 1 for DeviceManaged; ShowPolicy and
            // OnApplyMode both rely on this order.
            modeBox.Items.Add(DevicePolicyManagementController.DeviceManagedModeText);
            modeBox.SelectedIndex = 0;
            modeBox.AccessibleName = "保护模式";
            applyModeButton = StartupMaintenanceForm.CreateButton("切换模式");
            applyModeButton.Click += OnApplyMode;
            policyMessage = NewLabel(string.Empty, UiTheme.Muted);
            policyMessage.Margin = new Padding(8, 8, 0, 0);
            modeRow.Controls.Add(modeBox);
            modeRow.Controls.Add(applyModeButton);
            modeRow.Controls.Add(policyMessage);
            policyGrid = NewGrid("设备", "盘符", "容量", "期望权限", "实际状态");
            DataGridViewButtonColumn changeColumn = new DataGridViewButtonColumn();
            changeColumn.HeaderText = "操作";
            // This button column is the last column, and OnPolicyCellClick uses that position to
            // tell a button click from other cells.
            policyGrid.Columns.Add(changeColumn);
            policyGrid.CellContentClick += OnPolicyCellClick;
            approvalPanel = new Panel();
            approvalPanel.Dock = DockStyle.Bottom;
            approvalPanel.Height = 150;
            // Hidden until an approval snapshot asks for confirmation.
            approvalPanel.Visible = false;
            Label approvalTitle = NewLabel("检测到新 USB 设备：所有 USB 已冻结为只读。请勾选允许读写的设备后确认。", UiTheme.Warning);
            approvalTitle.Dock = DockStyle.Top;
            approvalList = new CheckedListBox();
            approvalList.Dock = DockStyle.Fill;
            approvalList.CheckOnClick = true;
            approvalList.AccessibleName = "新设备确认列表";
            confirmApprovalButton = StartupMaintenanceForm.CreateButton("确认所选设备");
            confirmApprovalButton.Dock = DockStyle.Bottom;
            confirmApprovalButton.Click += OnConfirmApproval;
            approvalPanel.Controls.Add(approvalList);
            approvalPanel.Controls.Add(confirmApprovalButton);
            approvalPanel.Controls.Add(approvalTitle);
            policyPage.Controls.Add(policyGrid);
            policyPage.Controls.Add(approvalPanel);
            policyPage.Controls.Add(modeRow);
            tabs.TabPages.Add(policyPage);

            TabPage servicePage = NewPage("后台服务");
            serviceStatus = NewLabel("正在读取服务状态。", UiTheme.Text);
            serviceStatus.Dock = DockStyle.Top;
            FlowLayoutPanel serviceActions = new FlowLayoutPanel();
            serviceActions.Dock = DockStyle.Top;
            serviceActions.AutoSize = true;
            installServiceButton = StartupMaintenanceForm.CreateButton("安装后台服务");
            installServiceButton.Enabled = false;
            installServiceButton.Click += OnInstallService;
            uninstallServiceButton = StartupMaintenanceForm.CreateButton("卸载后台服务");
            uninstallServiceButton.Enabled = false;
            uninstallServiceButton.Click += OnUninstallService;
            serviceActions.Controls.Add(installServiceButton);
            serviceActions.Controls.Add(uninstallServiceButton);
            servicePage.Controls.Add(serviceActions);
            servicePage.Controls.Add(serviceStatus);
            tabs.TabPages.Add(servicePage);

            TabPage technicalPage = NewPage("技术详情");
            technicalDetail = new TextBox();
            technicalDetail.Dock = DockStyle.Fill;
            technicalDetail.Multiline = true;
            technicalDetail.ReadOnly = true;
            technicalDetail.ScrollBars = ScrollBars.Both;
            technicalDetail.WordWrap = false;
            technicalDetail.BackColor = UiTheme.Card;
            technicalDetail.ForeColor = UiTheme.Text;
            technicalDetail.AccessibleName = "技术详情";
            technicalPage.Controls.Add(technicalDetail);
            tabs.TabPages.Add(technicalPage);
            root.Controls.Add(tabs, 0, 5);

            Controls.Add(root);
            Controls.Add(menu);
            UiTheme.Apply(this);
            // Shows the licence notice right away if the licence bars protected changes.
            ApplyLicence();

            refreshTimer.Interval = 1000;
            refreshTimer.Tick += OnRefreshTick;
            // The automatic update check interval, converted to whole milliseconds.
            updateTimer.Interval = (int)ApplicationUpdateService.AutomaticCheckInterval.TotalMilliseconds;
            updateTimer.Tick += OnUpdateTick;
            // OnDeviceChanged hands each change to the UI thread through Post.
            services.DeviceChanges.Changed += OnDeviceChanged;
            Shown += OnShown;
            Activated += OnActivated;
            FormClosing += OnFormClosing;
            FormClosed += OnFormClosed;
            KeyPress += OnLicenceKey;
            ChooseUpdateFolder = AskUpdateFolder;
        }

        // Asks once where a found release is saved; null declines. Tests answer it without dialogs.
        internal Func<ApplicationReleaseManifest, string> ChooseUpdateFolder { get; set; }

        private static ToolStripMenuItem MenuItem(string text, EventHandler click)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.AccessibleName = text;
            item.Click += click;
            return item;
        }

        private static Label NewLabel(string text, Color color)
        {
            Label label = new Label();
            label.AutoSize = true;
            label.MaximumSize = new Size(960, 0);
            label.Text = text;
            label.ForeColor = color;
            label.Margin = new Padding(0, 0, 0, 6);
            label.UseMnemonic = false;
            return label;
        }

        private static TabPage NewPage(string text)
        {
            TabPage page = new TabPage(text);
            page.Padding = new Padding(12);
            page.BackColor = UiTheme.Card;
            return page;
        }

        private static DataGridView NewGrid(params string[] headers)
        {
            DataGridView grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BackgroundColor = UiTheme.Card;
            foreach (string header in headers)
            {
                grid.Columns.Add(header, header);
            }
            return grid;
        }

        /// <summary>
        /// Unsubscribing first means the startup run happens only on the first Shown. Device
        /// watching, the timers and the first refresh begin only after startup has ended. A watcher
        /// that fails to start is only recorded in the technical details.
        /// </summary>
        private async void OnShown(object sender, EventArgs eventArgs)
        {
            Shown -= OnShown;
            await RunStartupAsync();
            startupFinished = true;
            try
            {
                services.DeviceChanges.Start();
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                AppendTechnical("设备变化监视未能启动：" + DiagnosticReportSanitizer.Sanitize(exception.Message));
            }
            refreshTimer.Start();
            updateTimer.Start();
            await RefreshAsync();
        }

        // The startup self-healing turns protection on, so it runs only when the
        // licence allows protected mutations and the full-restore guard admits it.
        private async Task RunStartupAsync()
        {
            // Without a licence for protected changes the run is skipped and startupStatus says
            // why. If the guard is held, the run is skipped without a message.
            if (!licence.AllowsProtectedMutations)
            {
                startupStatus.Text = "启动自检未执行：" + LicenseTextPresenter.Maintenance().Message;
                return;
            }
            if (!interaction.TryBeginMutation())
            {
                return;
            }
            try
            {
                Render(DashboardPresenter.Busy("正在执行启动自检并核对 USB 保护状态。"));
                StartupResult result = await Task.Run(delegate
                {
                    // When the startup guard refuses self-healing for the loaded intents, a
                    // RestoreCompleted result is shown instead of running it.
                    if (!services.StartupGuard.CanCreateStartupSelfHealing(services.Intents.Load()))
                    {
                        return StartupResult.RestoreCompleted();
                    }
                    // Progress is posted back to the UI thread while the run continues on the
                    // thread pool.
                    return services.StartupSelfHealing.Run(PublishStartupProgress);
                });
                ShowStartupResult(result);
            }
            catch (Exception exception)
            {
                // Critical exceptions are rethrown. Any other failure is reported in
                // startupStatus, and its sanitized text is added to the technical details.
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                startupStatus.ForeColor = UiTheme.Error;
                startupStatus.Text = "启动自检未完成，请查看技术详情。";
                AppendTechnical(DiagnosticReportSanitizer.Sanitize(exception.ToString()));
            }
            finally
            {
                interaction.End();
            }
        }

        private void PublishStartupProgress(StartupProgress progress)
        {
            if (progress == null) return;
            Post(delegate
            {
                startupStatus.ForeColor = UiTheme.Muted;
                // Example: step 2 of 5 reads "启动自检 2/5：" followed by the title, a full-width bar
                // and the detail; a null progress is ignored.
                startupStatus.Text = "启动自检 " + progress.StepNumber + "/" + progress.TotalSteps + "：" + progress.Title + "｜" + progress.Detail;
            });
        }

        private void ShowStartupResult(StartupResult result)
        {
            if (result == null)
            {
                // A null result is an error; inside RunStartupAsync it is caught and shown as an
                // incomplete run.
                throw new InvalidOperationException("启动自检未返回结果。");
            }
            startupStatus.ForeColor = result.Succeeded ? UiTheme.Muted : UiTheme.Error;
            startupStatus.Text = (result.Succeeded ? "启动自检完成：" : "启动自检未完成：") + result.Summary;
            if (result.Failure != null)
            {
                AppendTechnical(result.Failure.ToTechnicalText());
            }
        }

        private async Task RefreshAsync()
        {
            // A refresh needs the guard for an inspection; if the guard is held, this refresh is
            // dropped.
            if (!interaction.TryBeginInspection())
            {
                return;
            }
            bool externalBusy = false;
            try
            {
                ProtectionInspection inspection = null;
                // A captured failure leaves inspection null, which renders as an unexpected-error
                // model with the recovery-required mode.
                Exception failure = await Task.Run(() => Capture(delegate { inspection = services.Protection.InspectCurrent(); }));
                // If the window closed during the inspection nothing is rendered, but the finally
                // block still completes the refresh and frees the guard.
                if (IsDisposed) return;
                // A busy report is passed to MarkCompleted so the coordinator knows the state was
                // still changing.
                externalBusy = inspection != null && inspection.Report.State == OverallState.Busy;
                Render(inspection != null ? inspection.Report : DashboardPresenter.UnexpectedError(failure, "inspect"), inspection);
                // Policy and service state are read while the inspection guard is still held.
                await RefreshPolicyAndServiceAsync();
            }
            finally
            {
                refresh.MarkCompleted(externalBusy, DateTime.UtcNow);
                interaction.End();
            }
        }

        /// <summary>
        /// Reads the approval snapshot, which includes the policy, and the service state together
        /// on the pool. It then shows the policy and approval panel or the policy failure, followed
        /// by the service line.
        /// </summary>
        private async Task RefreshPolicyAndServiceAsync()
        {
            DeviceApprovalUiSnapshot approvalSnapshot = null;
            ServiceManagementSnapshot serviceSnapshot = null;
            string policyFailure = null;
            await Task.Run(delegate
            {
                // An approvals failure is captured for the policy label, and the service
                // inspection runs either way.
                Exception failure = Capture(delegate { approvalSnapshot = services.DeviceApprovals.Inspect(); });
                if (failure != null) policyFailure = DiagnosticReportSanitizer.Sanitize(failure.Message);
                serviceSnapshot = services.Services.Inspect();
            });
            // The assignments made on the pool thread are read only after the awaited task has
            // finished.
            if (IsDisposed) return;
            if (approvalSnapshot != null)
            {
                ShowPolicy(approvalSnapshot.Policy);
                ShowApproval(approvalSnapshot);
            }
            else
            {
                policyMessage.ForeColor = UiTheme.Error;
                policyMessage.Text = "设备策略读取失败：" + policyFailure;
            }
            ShowService(serviceSnapshot);
        }

        // A report with the session mode of the inspection it came with; without one the session needs recovery.
        private void Render(ProtectionReport report, ProtectionInspection inspection)
        {
            Render(DashboardPresenter.Create(
                report,
                inspection == null ? ProtectionSessionMode.RecoveryRequired : inspection.Mode,
                services.IsHomeEdition));
        }

        /// <summary>
        /// Replaces every dashboard text with the model's and keeps the session's technical text
        /// below the model's. It re-checks the action button through AllowOperations and rebuilds
        /// the device grid with each row's status cell coloured.
        /// </summary>
        private void Render(DashboardViewModel model)
        {
            view = model;
            stateBar.BackColor = model.StateColor;
            title.Text = model.Title;
            title.ForeColor = model.StateColor;
            detail.Text = model.Detail;
            lastChecked.Text = model.LastChecked;
            officialSummary.Text = model.OfficialPolicySummary;
            compatibilitySummary.Text = model.CompatibilityPolicySummary;
            deviceSummary.Text = model.DeviceSummary;
            technicalDetail.Text = JoinTechnical(model.TechnicalDetail, sessionTechnical);
            actionButton.Text = model.ActionText;
            actionButton.AccessibleName = model.ActionText;
            AllowOperations();
            deviceGrid.Rows.Clear();
            foreach (DashboardDeviceRow row in model.Devices)
            {
                int index = deviceGrid.Rows.Add(row.Device, row.Drives, row.Capacity, row.Status);
                // Cell 3 is the status column, coloured per row.
                deviceGrid.Rows[index].Cells[3].Style.ForeColor = row.StatusColor;
            }
        }

        // A click while the interaction guard is held would be refused without a word, so the
        // controls that start an operation are clickable only while the guard is free.
        private void AllowOperations()
        {
            if (IsDisposed) return;
            bool free = interaction.CanStart;
            // The action button also needs a rendered model that allows its action.
            actionButton.Enabled = free && view != null && view.ActionEnabled;
            applyModeButton.Enabled = free;
            policyGrid.Enabled = free;
            confirmApprovalButton.Enabled = free;
            installServiceButton.Parent.Enabled = free; // the service row keeps each button's own state
        }

        private void ShowPolicy(DevicePolicyManagementSnapshot snapshot)
        {
            policy = snapshot;
            policyMessage.ForeColor = UiTheme.Muted;
            // Example: mode text M with message N gives "当前模式：M｜N", and an empty message leaves
            // out the bar.
            policyMessage.Text = "当前模式：" + snapshot.ModeText
                + (string.IsNullOrEmpty(snapshot.Message) ? string.Empty : "｜" + snapshot.Message);
            modeBox.SelectedIndex = snapshot.Mode == ProtectionMode.DeviceManaged ? 1 : 0;
            policyGrid.Rows.Clear();
            foreach (DeviceAccessRow row in snapshot.Devices)
            {
                int index = policyGrid.Rows.Add(row.Device, row.Drives, row.Capacity, row.DesiredAccess, row.ActualStatus, row.ActionText);
                // The row object is kept in Tag so OnPolicyCellClick can read its device key and
                // state back.
                policyGrid.Rows[index].Tag = row;
            }
        }

        private void ShowApproval(DeviceApprovalUiSnapshot snapshot)
        {
            approval = snapshot;
            approvalPanel.Visible = snapshot.RequiresConfirmation;
            approvalList.Items.Clear();
            if (!snapshot.RequiresConfirmation) return;
            foreach (DeviceAccessRow row in snapshot.Policy.Devices)
            {
                // Rows without a device key and offline devices are not offered, and devices
                // already allowed permanently start checked.
                if (string.IsNullOrEmpty(row.DeviceKey) || string.Equals(row.ActualStatus, "离线", StringComparison.Ordinal)) continue;
                approvalList.Items.Add(new ApprovalItem(row), row.IsPermanent);
            }
        }

        private void ShowService(ServiceManagementSnapshot snapshot)
        {
            serviceStatus.Text = snapshot.Name + "｜状态：" + snapshot.StatusText
                + "｜安装：" + snapshot.InstallationText
                + "｜运行：" + snapshot.RunningText
                + "｜版本：" + snapshot.VersionText
                + "｜身份：" + snapshot.IdentityText;
            // A service that needs recovery is shown in the error colour.
            serviceStatus.ForeColor = snapshot.RequiresRecovery ? UiTheme.Error : UiTheme.Text;
            installServiceButton.Enabled = snapshot.CanInstall;
            uninstallServiceButton.Enabled = snapshot.CanUninstall;
        }

        private void ApplyLicence()
        {
            licenceNotice.Visible = !licence.AllowsProtectedMutations;
            licenceNotice.Text = licence.AllowsProtectedMutations
                ? string.Empty
                : LicenseTextPresenter.Maintenance().Message + "（授权不可用：仅可暂停保护、完全恢复或退出）";
        }

        /// <summary>
        /// Returns true when the licence bars protected changes, after refreshing the notice and
        /// explaining in the detail label; callers then stop.
        /// </summary>
        private bool RefuseWithoutLicence()
        {
            if (licence.AllowsProtectedMutations) return false;
            ApplyLicence();
            detail.Text = "当前授权不允许开启或更改保护：" + LicenseTextPresenter.Maintenance().Message;
            return true;
        }

        /// <summary>
        /// Dispatches on the action of the model shown at click time. Enable and Recover need the
        /// licence; Disable, Pause and Refresh do not, and None does nothing.
        /// </summary>
        private async void OnAction(object sender, EventArgs eventArgs)
        {
            if (view == null) return;
            DashboardActionKind action = view.ActionKind;
            switch (action)
            {
                case DashboardActionKind.Refresh:
                    await RefreshAsync();
                    return;
                case DashboardActionKind.Pause:
                    await PauseAsync();
                    return;
                case DashboardActionKind.Enable:
                case DashboardActionKind.Recover:
                    if (RefuseWithoutLicence()) return;
                    await MutateAsync(action);
                    return;
                case DashboardActionKind.Disable:
                    await MutateAsync(action);
                    return;
            }
        }

        /// <summary>
        /// A held guard drops the click. An action failure becomes an unexpected-error report, and
        /// the state is inspected afterwards either way. An inspection failure supplies the report
        /// only when there is none yet, and SelectPostOperationReport then picks between the
        /// action's report and the fresh one.
        /// </summary>
        private async Task MutateAsync(DashboardActionKind action)
        {
            if (!interaction.TryBeginMutation()) return;
            try
            {
                Render(DashboardPresenter.Busy(DashboardProtectionActionDispatcher.BusyMessage(action)));
                ProtectionReport report = null;
                ProtectionInspection current = null;
                StartupResult reactivation = null;
                await Task.Run(delegate
                {
                    Exception failure = Capture(delegate
                    {
                        // After a full restore the first Enable is the explicit user reactivation.
                        if (action == DashboardActionKind.Enable && !services.StartupGuard.CanEnterNormalStartup())
                        {
                            reactivation = services.ExplicitReactivation.Run(PublishStartupProgress);
                            if (reactivation == null) throw new InvalidOperationException("启动自检未返回结果。");
                        }
                        else
                        {
                            report = services.ProtectionActions.Execute(action);
                        }
                    });
                    if (failure != null)
                        report = DashboardPresenter.UnexpectedError(failure, DashboardProtectionActionDispatcher.OperationName(action));
                    failure = Capture(delegate { current = services.Protection.InspectCurrent(); });
                    if (failure != null && report == null) report = DashboardPresenter.UnexpectedError(failure, "inspect");
                });
                // A reactivation result goes to startupStatus in the same way as a startup run.
                if (reactivation != null) ShowStartupResult(reactivation);
                Render(DashboardPresenter.SelectPostOperationReport(report, current == null ? null : current.Report), current);
            }
            finally
            {
                interaction.End();
            }
            // The guard is released before policy and service are read again, so that read runs
            // without taking the guard.
            await RefreshPolicyAndServiceAsync();
        }

        /// <summary>
        /// Pause progress messages are posted into the detail label. A failed inspection after the
        /// pause is ignored and leaves inspection null.
        /// </summary>
        private async Task PauseAsync()
        {
            if (!interaction.TryBeginMutation()) return;
            try
            {
                Render(DashboardPresenter.Busy("正在暂停只读保护，请勿关闭程序。"));
                PauseResult result = null;
                ProtectionInspection inspection = null;
                Exception failure = null;
                await Task.Run(delegate
                {
                    failure = Capture(delegate { result = services.Restore.Pause(progress => Post(delegate { detail.Text = progress.Message; })); });
                    Capture(delegate { inspection = services.Protection.InspectCurrent(); });
                });
                // With no failure, the pause result and the inspection build the model; otherwise
                // the failure is shown with whatever inspection was read, where null means
                // recovery required.
                if (failure == null) Render(DashboardPresenter.CreateAfterPause(result, inspection, services.IsHomeEdition));
                else Render(DashboardPresenter.UnexpectedError(failure, "pause"), inspection);
            }
            finally
            {
                interaction.End();
            }
            await RefreshPolicyAndServiceAsync();
        }

        private async void OnApplyMode(object sender, EventArgs eventArgs)
        {
            if (policy == null || RefuseWithoutLicence()) return;
            // Index 1 maps to DeviceManaged, and any other index maps to AllReadOnly.
            ProtectionMode target = modeBox.SelectedIndex == 1 ? ProtectionMode.DeviceManaged : ProtectionMode.AllReadOnly;
            // The version is taken before the await, so the change is checked against the
            // configuration the user saw.
            long version = policy.ConfigurationVersion;
            await PolicyMutationAsync(() => services.DevicePolicies.SwitchMode(target, version));
        }

        private async void OnPolicyCellClick(object sender, DataGridViewCellEventArgs eventArgs)
        {
            // Only the last (button) column of a data row counts; the header row has index -1.
            if (eventArgs.RowIndex < 0 || eventArgs.ColumnIndex != policyGrid.Columns.Count - 1 || policy == null) return;
            DeviceAccessRow row = policyGrid.Rows[eventArgs.RowIndex].Tag as DeviceAccessRow;
            if (row == null || !row.CanChange || RefuseWithoutLicence()) return;
            long version = policy.ConfigurationVersion;
            // A permanently allowed device is removed from the allow list, and any other device is
            // added.
            await PolicyMutationAsync(() => row.IsPermanent
                ? services.DevicePolicies.RemoveAllowedDevice(row.DeviceKey, version)
                : services.DevicePolicies.AddAllowedDevice(row.DeviceKey, version));
        }

        private async void OnConfirmApproval(object sender, EventArgs eventArgs)
        {
            if (approval == null || RefuseWithoutLicence()) return;
            // Checked device keys are collected in an ordinal set, so duplicate keys collapse into
            // one.
            HashSet<string> writable = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in approvalList.CheckedItems)
            {
                writable.Add(((ApprovalItem)item).Row.DeviceKey);
            }
            // The approval snapshot shown to the user is captured before the await and passed as
            // the expected state.
            DeviceApprovalUiSnapshot expected = approval;
            await PolicyMutationAsync(() => services.DeviceApprovals.Confirm(expected, writable));
        }

        private Task PolicyMutationAsync(Func<DevicePolicyManagementSnapshot> mutation)
        {
            return ChangeAsync(mutation, ShowPolicy, policyMessage, "设备策略未更改：", delegate
            {
                policyMessage.ForeColor = UiTheme.Muted;
                policyMessage.Text = "正在应用设备策略，请勿关闭程序。";
            });
        }

        private async void OnInstallService(object sender, EventArgs eventArgs)
        {
            if (RefuseWithoutLicence()) return;
            // The service is installed from the running executable's path.
            string source = Application.ExecutablePath;
            await ServiceMutationAsync(() => services.Services.Install(source));
        }

        private async void OnUninstallService(object sender, EventArgs eventArgs)
        {
            // Uninstalling needs no licence and is checked against the current configuration
            // version.
            await ServiceMutationAsync(() => services.Services.Uninstall(services.Protection.CurrentConfigurationVersion()));
        }

        private Task ServiceMutationAsync(Func<ServiceManagementSnapshot> mutation)
        {
            return ChangeAsync(mutation, ShowService, serviceStatus, "后台服务操作未完成：", delegate
            {
                installServiceButton.Enabled = false;
                uninstallServiceButton.Enabled = false;
                serviceStatus.Text = "正在处理后台服务，请勿关闭程序。";
            });
        }

        // One device-policy or service change: runs off the UI thread, shows its snapshot or its
        // failure on the given label, then refreshes the dashboard.
        private async Task ChangeAsync<T>(Func<T> mutation, Action<T> show, Label message, string failurePrefix, Action begin)
        {
            if (!interaction.TryBeginMutation()) return;
            try
            {
                // begin runs only after the guard is taken, so a refused click changes no label.
                begin();
                show(await Task.Run(mutation));
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                message.ForeColor = UiTheme.Error;
                message.Text = failurePrefix + DiagnosticReportSanitizer.Sanitize(exception.Message);
            }
            finally
            {
                interaction.End();
            }
            // The refresh runs after the guard is freed, because RefreshAsync takes the guard
            // itself.
            await RefreshAsync();
        }

        private void OnAuditLog(object sender, EventArgs eventArgs)
        {
            try
            {
                // A failure while building or showing the log window is shown in a message box;
                // critical exceptions are rethrown.
                using (AuditLogForm form = new AuditLogForm(services.AuditLogs()))
                {
                    form.ShowDialog(this);
                }
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                MessageBox.Show(this, "USB 读写日志无法打开：" + DiagnosticReportSanitizer.Sanitize(exception.Message), "USB 读写日志", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnCopyright(object sender, EventArgs eventArgs)
        {
            using (CopyrightForm form = new CopyrightForm(licence))
            {
                form.ShowDialog(this);
            }
        }

        private async void OnFullRestore(object sender, EventArgs eventArgs)
        {
            using (FullRestoreConfirmationForm confirmation = new FullRestoreConfirmationForm())
            {
                // The dialog must return OK and report confirmation, and the confirmation form is
                // disposed before the restore begins.
                if (confirmation.ShowDialog(this) != DialogResult.OK || !confirmation.Confirmed) return;
            }
            // If the guard is held, the restore is not started and the safety prompt is shown.
            if (!interaction.TryBeginMutation())
            {
                detail.Text = DashboardClosePolicy.SafetyMutationPrompt;
                return;
            }
            FullRestoreResultViewModel model;
            DialogResult answer;
            try
            {
                // The busy model disables the action button for the length of the restore.
                Render(DashboardPresenter.Busy("正在执行完全恢复，请勿关闭程序。"));
                FullRestoreResult result = null;
                try
                {
                    result = await Task.Run(() => services.Restore.RunFullRestore(progress => Post(delegate { detail.Text = progress.Message; })));
                }
                catch (Exception exception)
                {
                    if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                    // A failed restore leaves result null, and the presenter still builds a result
                    // model from it.
                    AppendTechnical(DiagnosticReportSanitizer.Sanitize(exception.ToString()));
                }
                model = FullRestoreResultPresenter.Create(result);
                using (FullRestoreResultForm resultForm = new FullRestoreResultForm(model))
                {
                    // The result dialog is shown while the guard is still held.
                    answer = resultForm.ShowDialog(this);
                }
            }
            finally
            {
                interaction.End();
            }
            // The guard is released first, so the close policy sees a free guard if the window
            // closes here.
            if (FullRestoreResultDialogPolicy.ShouldExitApplication(model, answer))
            {
                Close();
                return;
            }
            await RefreshAsync();
        }

        private void OnCheckUpdate(object sender, EventArgs eventArgs)
        {
            // The check is started without awaiting; CheckUpdateAsync handles its own failures.
            CheckUpdateAsync(true);
        }

        private void OnUpdateTick(object sender, EventArgs eventArgs)
        {
            CheckUpdateAsync(false);
        }

        private async void CheckUpdateAsync(bool manual)
        {
            // Only manual checks show progress, "up to date" and check failures; automatic checks
            // report only found releases.
            if (manual) updateStatus.Text = "正在检查更新…";
            try
            {
                ApplicationUpdateCheckResult result = await Task.Run(() => services.Updates.Check());
                if (IsDisposed) return;
                if (result.UpdateAvailable)
                {
                    updateStatus.ForeColor = UiTheme.Warning;
                    updateStatus.Text = "发现新版本：" + result.Manifest.DisplayVersion;
                    // Example: an automatic check that finds the same FileVersion as last offered
                    // stays quiet, while a manual check offers it again; neither offers while a
                    // download is running.
                    if (!downloadingUpdate && (manual || offeredUpdate != result.Manifest.FileVersion))
                    {
                        // Recorded before the download, so a declined offer is not repeated by
                        // automatic checks.
                        offeredUpdate = result.Manifest.FileVersion;
                        await DownloadUpdateAsync(result.Manifest);
                    }
                }
                else if (manual)
                {
                    updateStatus.ForeColor = UiTheme.Muted;
                    updateStatus.Text = "已是最新版本";
                }
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                if (manual && !IsDisposed)
                {
                    updateStatus.ForeColor = UiTheme.Error;
                    updateStatus.Text = "检查更新失败：" + DiagnosticReportSanitizer.Sanitize(exception.Message);
                }
            }
        }

        // Downloads the found release off the UI thread and shows the saved path or the failure;
        // nothing is started afterwards.
        private async Task DownloadUpdateAsync(ApplicationReleaseManifest manifest)
        {
            // Set before the folder prompt, so a tick while the prompt is open offers nothing
            // more.
            downloadingUpdate = true;
            try
            {
                string folder = ChooseUpdateFolder(manifest);
                // A null folder means the user declined, and nothing is downloaded.
                if (folder == null || IsDisposed) return;
                updateStatus.ForeColor = UiTheme.Muted;
                updateStatus.Text = "正在下载新版本：" + manifest.DisplayVersion + "…";
                string path = await Task.Run(() => services.Updates.Download(manifest, folder));
                if (IsDisposed) return;
                updateStatus.Text = "新版本已下载到：" + path;
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                if (IsDisposed) return;
                updateStatus.ForeColor = UiTheme.Error;
                updateStatus.Text = "下载新版本失败：" + DiagnosticReportSanitizer.Sanitize(exception.Message);
            }
            finally
            {
                downloadingUpdate = false;
            }
        }

        private string AskUpdateFolder(ApplicationReleaseManifest manifest)
        {
            string downloads = DownloadsFolder();
            DialogResult answer = MessageBox.Show(this,
                "发现新版本 " + manifest.DisplayVersion + "，是否下载？下载后不会自动运行。\r\n\r\n是：保存到“下载”文件夹（" + downloads + "）\r\n否：选择其他文件夹\r\n取消：暂不下载",
                "下载新版本", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Yes returns the Downloads folder, Cancel returns null, and only No goes on to the
            // folder browser.
            if (answer != DialogResult.No) return answer == DialogResult.Yes ? downloads : null;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择新版本的保存文件夹";
                // The browser starts at Downloads, and cancelling it also returns null.
                dialog.SelectedPath = downloads;
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        // The user's Downloads known folder (FOLDERID_Downloads), wherever it has been moved.
        private static string DownloadsFolder()
        {
            Guid downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            IntPtr path;
            int result = SHGetKnownFolderPath(ref downloads, 0, IntPtr.Zero, out path);
            try
            {
                // A failing HRESULT throws here, and finally frees the returned buffer whether or
                // not the call succeeded.
                Marshal.ThrowExceptionForHR(result);
                return Marshal.PtrToStringUni(path);
            }
            finally
            {
                Marshal.FreeCoTaskMem(path);
            }
        }

        [DllImport("shell32.dll", ExactSpelling = true)]
        private static extern int SHGetKnownFolderPath(ref Guid folderId, uint flags, IntPtr token, out IntPtr path);

        private void OnLicenceKey(object sender, KeyPressEventArgs eventArgs)
        {
            // Each typed character is pushed, and only a completed Renew or Unlimited command
            // changes the licence; the notice then follows.
            BlindLicenseCommand command = licenceCode.Push(eventArgs.KeyChar);
            if (command == BlindLicenseCommand.Renew)
            {
                licence = services.Licence.Renew();
                ApplyLicence();
            }
            else if (command == BlindLicenseCommand.Unlimited)
            {
                licence = services.Licence.MakeUnlimited();
                ApplyLicence();
            }
        }

        private void OnActivated(object sender, EventArgs eventArgs)
        {
            // Activation is only signalled; the coordinator decides when a refresh runs.
            refresh.SignalActivation(DateTime.UtcNow);
        }

        private void OnDeviceChanged(object sender, EventArgs eventArgs)
        {
            // Posting puts the signal on the UI thread with the other coordinator calls, and after
            // disposal it is dropped.
            Post(delegate { refresh.SignalDeviceChange(DateTime.UtcNow); });
        }

        private async void OnRefreshTick(object sender, EventArgs eventArgs)
        {
            DateTime now = DateTime.UtcNow;
            // Example: ticks 30, 60 and 90 each signal a periodic refresh.
            if (++refreshTicks % PeriodicRefreshSeconds == 0)
            {
                refresh.SignalPeriodic(now);
            }
            // A due refresh is taken only after startup, and the coordinator is told whether the
            // guard is held.
            if (startupFinished && refresh.TryTakeDueRefresh(now, !interaction.CanStart))
            {
                // The licence is re-checked as at start, so protected mutations are refused from the
                // deadline on and the trusted time is saved during the run.
                licence = services.Licence.Check();
                ApplyLicence();
                await RefreshAsync();
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            // Closing is refused while the close policy says so, and its prompt appears in the
            // detail label.
            DashboardCloseDecision decision = DashboardClosePolicy.Evaluate(interaction);
            if (!decision.AllowClose)
            {
                eventArgs.Cancel = true;
                detail.Text = decision.Prompt;
            }
        }

        private void OnFormClosed(object sender, FormClosedEventArgs eventArgs)
        {
            // The timers stop and the handler is removed before the watcher is stopped and
            // disposed, so no later tick or change signal reaches the closed window.
            refreshTimer.Stop();
            updateTimer.Stop();
            services.DeviceChanges.Changed -= OnDeviceChanged;
            services.DeviceChanges.Stop();
            services.DeviceChanges.Dispose();
        }

        // Startup and full-restore details stay under the dashboard's own detail for the session.
        private void AppendTechnical(string text)
        {
            sessionTechnical = JoinTechnical(sessionTechnical, text);
            technicalDetail.Text = JoinTechnical(view == null ? null : view.TechnicalDetail, sessionTechnical);
        }

        private static string JoinTechnical(string first, string second)
        {
            // Example: (null, "b") gives "b", ("a", "") gives "a", and ("a", "b") gives "a", a
            // blank line, then "b".
            if (string.IsNullOrEmpty(first)) return second ?? string.Empty;
            return string.IsNullOrEmpty(second) ? first : first + Environment.NewLine + Environment.NewLine + second;
        }

        // Runs work and hands back its failure; critical exceptions still propagate.
        private static Exception Capture(Action work)
        {
            try
            {
                work();
                return null;
            }
            catch (Exception exception)
            {
                if (StartupExceptionPolicy.IsCriticalException(exception)) throw;
                return exception;
            }
        }

        private void Post(Action action)
        {
            // Actions posted after disposal or before the window handle exists are dropped;
            // BeginInvoke queues the rest without waiting.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(action);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refreshTimer.Dispose();
                updateTimer.Dispose();
                // The typed licence characters are cleared along with the disposal of the timers.
                licenceCode.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wraps a policy row so the checked list shows ToString's text and the confirm handler
        /// gets the row back.
        /// </summary>
        private sealed class ApprovalItem
        {
            internal ApprovalItem(DeviceAccessRow row)
            {
                Row = row;
            }

            internal DeviceAccessRow Row { get; private set; }

            public override string ToString()
            {
                // Example: device D on drives E: with capacity 16 GB shows as "D（E:，16 GB）".
                return Row.Device + "（" + Row.Drives + "，" + Row.Capacity + "）";
            }
        }
    }
}
