/*
 * Provides a maintenance window for startup and a small cached loader for embedded icons. Each
 * maintenance button (scan, stop verified services, rerun state migration, or all three in order)
 * goes through BeginOperation and EndOperation. The operationBusy flag between those two calls
 * keeps steps from overlapping and blocks the user from closing the window mid-step. The work
 * itself runs on the thread pool through Task.Run and resumes on the UI thread, so every result
 * can be formatted into the timestamped log safely. A migration accepted by
 * RuntimeStateGuiBootstrapPolicy is stored in SuccessfulMigration and ends the window with
 * DialogResult.OK. UiIconCatalog scales 64-pixel PNG resources to a requested size and keeps each
 * result under a lock for reuse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// Callers detect a successful repair through DialogResult.OK and read SuccessfulMigration. Any
    /// other way of closing leaves SuccessfulMigration null.
    /// </summary>
    internal sealed class StartupMaintenanceForm : Form
    {
        private readonly IStartupMaintenanceOperations operations;
        private readonly Label status;
        private readonly TextBox diagnosticLog;
        private readonly Button scanButton;
        private readonly Button stopButton;
        private readonly Button migrationButton;
        private readonly Button oneClickButton;
        private readonly Button administratorButton;
        private readonly Button copyButton;
        private readonly Button exitButton;
        /// <summary>
        /// True from a successful BeginOperation until the matching EndOperation. Every step checks
        /// it, and OnFormClosing uses it to refuse user closes.
        /// </summary>
        private bool operationBusy;
        /// <summary>
        /// Set just before closes the form starts itself. MigrationAsync calls Close inside its try
        /// block, before the finally clears operationBusy, so without this flag OnFormClosing would
        /// cancel that close.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// Used only to label the initial failure passed to the constructor. Later migrations are
        /// always labelled with the fixed migration code.
        /// </summary>
        private readonly string initialDiagnosticCode;

        /// <summary>
        /// Delegates to the full constructor, supplying the migration diagnostic code as the label
        /// for initialFailure.
        /// </summary>
        internal StartupMaintenanceForm(IStartupMaintenanceOperations operations, RuntimeStateMigrationResult initialFailure)
            : this(operations, initialFailure, "USB-STATE-MIGRATION")
        {
        }

        internal StartupMaintenanceForm(IStartupMaintenanceOperations operations, RuntimeStateMigrationResult initialFailure, string initialDiagnosticCode)
        {
            if (operations == null)
            {
                throw new ArgumentNullException("operations");
            }
            this.operations = operations;
            // A null, empty or whitespace code falls back to the generic maintenance code, so the
            // log never ends a report with a blank label.
            this.initialDiagnosticCode = string.IsNullOrWhiteSpace(initialDiagnosticCode)
                ? "USB-STARTUP-MAINTENANCE"
                : initialDiagnosticCode;
            Text = "启动维护 - 0.9.29 Beta";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 650);
            ClientSize = new Size(1020, 720);
            BackColor = UiTheme.Canvas;
            ForeColor = UiTheme.Text;
            Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Six rows, top to bottom: title, explanation, status, action buttons, log and footer.
            // Only the log row is percentage-sized, so it takes all the height left over when the
            // window is resized.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = new Padding(24);
            root.ColumnCount = 1;
            root.RowCount = 6;
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label title = new Label();
            title.AutoSize = true;
            title.Text = "启动维护与环境修复";
            title.Font = new Font(Font.FontFamily, 22F, FontStyle.Regular);
            title.ForeColor = UiTheme.Text;
            title.Margin = new Padding(0, 0, 0, 8);
            title.UseMnemonic = false;
            root.Controls.Add(title, 0, 0);

            Label explanation = new Label();
            explanation.AutoSize = true;
            explanation.MaximumSize = new Size(960, 0);
            explanation.Text = "主程序已安全进入维护模式，尚未启动或更改 USB 保护。可逐步扫描、停止已验证的旧服务并重新迁移，也可使用一键修复。";
            explanation.ForeColor = UiTheme.Muted;
            explanation.Margin = new Padding(0, 0, 0, 14);
            explanation.UseMnemonic = false;
            root.Controls.Add(explanation, 0, 1);

            status = new Label();
            status.AutoSize = true;
            status.MaximumSize = new Size(960, 0);
            status.Text = "等待操作";
            // The status starts in the error colour. OnShown replaces it with a muted prompt once
            // the window is displayed.
            status.ForeColor = UiTheme.Error;
            status.Margin = new Padding(0, 0, 0, 12);
            status.UseMnemonic = false;
            root.Controls.Add(status, 0, 2);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.AutoSize = true;
            actions.Dock = DockStyle.Fill;
            actions.FlowDirection = FlowDirection.LeftToRight;
            actions.WrapContents = true;
            actions.Margin = new Padding(0, 0, 0, 12);
            scanButton = CreateButton("1. 扫描环境");
            stopButton = CreateButton("2. 停止旧/待更新服务");
            migrationButton = CreateButton("3. 执行状态迁移");
            oneClickButton = CreateButton("一键修复并启动");
            oneClickButton.BackColor = UiTheme.Busy;
            oneClickButton.ForeColor = Color.White;
            oneClickButton.FlatStyle = FlatStyle.Flat;
            oneClickButton.FlatAppearance.BorderSize = 0;
            administratorButton = CreateButton("获取管理员权限并重新启动");
            // Visible only while the process is not elevated. SetButtonsEnabled also keeps the
            // four step buttons disabled in that state after any operation.
            administratorButton.Visible = !AdministratorStartup.IsElevated;
            administratorButton.BackColor = UiTheme.Error;
            administratorButton.ForeColor = Color.White;
            administratorButton.FlatStyle = FlatStyle.Flat;
            administratorButton.FlatAppearance.BorderSize = 0;
            // Added first, so that when it is visible it leads the row ahead of the numbered
            // steps.
            actions.Controls.Add(administratorButton);
            actions.Controls.Add(scanButton);
            actions.Controls.Add(stopButton);
            actions.Controls.Add(migrationButton);
            actions.Controls.Add(oneClickButton);
            root.Controls.Add(actions, 0, 3);

            Label logTitle = new Label();
            logTitle.AutoSize = true;
            logTitle.Text = "完整诊断与操作记录";
            logTitle.Font = new Font(Font, FontStyle.Bold);
            logTitle.Margin = new Padding(0, 0, 0, 6);
            logTitle.UseMnemonic = false;
            diagnosticLog = new TextBox();
            diagnosticLog.Dock = DockStyle.Fill;
            diagnosticLog.Multiline = true;
            diagnosticLog.ReadOnly = true;
            diagnosticLog.ScrollBars = ScrollBars.Both;
            diagnosticLog.WordWrap = false;
            diagnosticLog.BackColor = UiTheme.Card;
            diagnosticLog.ForeColor = UiTheme.Text;
            diagnosticLog.Font = new Font("Consolas", 9.5F, FontStyle.Regular);
            diagnosticLog.AccessibleName = "完整启动维护诊断信息";
            Panel logPanel = new Panel();
            logPanel.Dock = DockStyle.Fill;
            // The 28-pixel top padding leaves room for logTitle, which sits at (0,0) above the
            // docked log box.
            logPanel.Padding = new Padding(0, 28, 0, 0);
            logTitle.Location = new Point(0, 0);
            logPanel.Controls.Add(diagnosticLog);
            logPanel.Controls.Add(logTitle);
            root.Controls.Add(logPanel, 0, 4);

            FlowLayoutPanel footer = new FlowLayoutPanel();
            footer.AutoSize = true;
            footer.FlowDirection = FlowDirection.LeftToRight;
            footer.Anchor = AnchorStyles.Right;
            copyButton = CreateButton("复制完整诊断");
            exitButton = CreateButton("退出程序");
            footer.Controls.Add(copyButton);
            footer.Controls.Add(exitButton);
            root.Controls.Add(footer, 0, 5);

            Controls.Add(root);
            UiTheme.Apply(this);

            scanButton.Click += OnScan;
            stopButton.Click += OnStop;
            migrationButton.Click += OnMigration;
            oneClickButton.Click += OnOneClick;
            administratorButton.Click += OnAdministratorRelaunch;
            copyButton.Click += OnCopy;
            // Exit goes through Close, so it still passes through OnFormClosing. The button is
            // also disabled while a step runs.
            exitButton.Click += delegate { Close(); };
            Shown += OnShown;
            FormClosing += OnFormClosing;
            // Pressing Enter triggers the one-click repair.
            AcceptButton = oneClickButton;

            AppendLog("程序已进入启动维护模式。产品版本：0.9.29 Beta（文件版本 0.9.29.0）");
            AppendLog("管理员权限：" + (AdministratorStartup.IsElevated ? "已获取。" : "尚未获取；请点击“获取管理员权限并重新启动”。"));
            // With no initial result, the log records that nothing was done automatically.
            // Otherwise the initial failure is formatted under initialDiagnosticCode.
            AppendLog(initialFailure == null
                ? "首次启动检查：等待用户手动操作。自动安装服务和自动开启保护均未执行。"
                : FormatMigration("首次启动检查", initialFailure, this.initialDiagnosticCode));
        }

        /// <summary>
        /// Assigned only in MigrationAsync, and only after CanOpenMainForm accepts the result.
        /// </summary>
        internal RuntimeStateMigrationResult SuccessfulMigration { get; private set; }

        /// <summary>
        /// UseMnemonic is off so an ampersand in the text is shown literally. The accessible name
        /// matches the visible caption.
        /// </summary>
        internal static Button CreateButton(string text)
        {
            Button button = new Button();
            button.AutoSize = true;
            button.Text = text;
            button.AccessibleName = text;
            button.Padding = new Padding(14, 6, 14, 6);
            button.Margin = new Padding(0, 0, 8, 8);
            button.UseMnemonic = false;
            return button;
        }

        private async void OnShown(object sender, EventArgs eventArgs)
        {
            // Unsubscribing makes the prompt run once even if Shown were raised again.
            Shown -= OnShown;
            // Yielding posts the rest of the handler back to the message loop, so the status
            // changes only after the first display has finished.
            await Task.Yield();
            SetStatus("程序已启动；请选择分步操作或“一键修复并启动”。", UiTheme.Muted);
        }

        private async void OnScan(object sender, EventArgs eventArgs)
        {
            await ScanAsync();
        }

        /// <summary>
        /// BeginOperation refuses when a step is already running or the form is disposed, so
        /// repeated clicks are ignored. The await resumes on the UI thread, which is why AppendLog
        /// and SetStatus can touch controls directly. No success flag is returned, so OnOneClick
        /// carries on whatever the scan found.
        /// </summary>
        private async Task ScanAsync()
        {
            if (!BeginOperation("正在扫描环境……"))
            {
                return;
            }
            try
            {
                AppendLog("开始：扫描服务与文件环境");
                StartupMaintenanceScanResult result = await Task.Run(delegate { return operations.ScanEnvironment(); });
                AppendLog(FormatScan(result));
                SetStatus("环境扫描完成；请查看下方每项身份、版本和路径证据。", UiTheme.Muted);
            }
            catch (Exception exception)
            {
                // Any exception from the operations object, including ones raised on the worker
                // thread, is rethrown at the await and logged here, so the async void handler
                // never sees it.
                ShowFailure("扫描环境", exception);
            }
            finally
            {
                // Runs on success, failure and early exception alike, so the buttons are always
                // re-enabled.
                EndOperation();
            }
        }

        private async void OnStop(object sender, EventArgs eventArgs)
        {
            // Checked before the dialog so no confirmation appears while a step is running.
            // StopAsync checks the flag again through BeginOperation.
            if (operationBusy)
            {
                return;
            }
            // The second button (No) is the default, so pressing Enter in the dialog cancels.
            if (MessageBox.Show(this, "仅停止身份已验证的本产品旧服务或待更新服务，未知服务不会被操作。是否继续？", "确认停止服务", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            await StopAsync();
        }

        /// <summary>
        /// Returns true only when StopVerifiedServices finishes without throwing. A refusal from
        /// BeginOperation or an exception both give false.
        /// </summary>
        private async Task<bool> StopAsync()
        {
            if (!BeginOperation("正在停止已验证的旧/待更新服务……"))
            {
                return false;
            }
            try
            {
                AppendLog("开始：停止身份已验证的旧/待更新服务");
                await Task.Run(delegate { operations.StopVerifiedServices(); });
                AppendLog("成功：已验证的旧/待更新服务均已停止。未知服务未被操作。");
                SetStatus("服务停止步骤已完成，可继续执行状态迁移。", UiTheme.Muted);
                return true;
            }
            catch (Exception exception)
            {
                ShowFailure("停止旧/待更新服务", exception);
                return false;
            }
            finally
            {
                EndOperation();
            }
        }

        private async void OnMigration(object sender, EventArgs eventArgs)
        {
            await MigrationAsync();
        }

        private async Task<bool> MigrationAsync()
        {
            if (!BeginOperation("正在重新执行状态安全迁移……"))
            {
                return false;
            }
            try
            {
                AppendLog("开始：执行状态安全迁移");
                RuntimeStateMigrationResult result = await Task.Run(delegate { return operations.RunMigration(); });
                AppendLog(FormatMigration("状态迁移结果", result, "USB-STATE-MIGRATION"));
                // A result the policy rejects keeps the window open in maintenance mode and
                // returns false. SuccessfulMigration stays unset.
                if (!RuntimeStateGuiBootstrapPolicy.CanOpenMainForm(result))
                {
                    SetStatus("状态迁移仍未完成；程序保持在维护模式，请按诊断逐项处理。", UiTheme.Error);
                    return false;
                }
                // The order matters: the result is stored before Close, so the caller can read it
                // right after the dialog ends, and allowClose is set so OnFormClosing lets this
                // close through while operationBusy is still true.
                SuccessfulMigration = result;
                SetStatus("状态迁移完成，正在进入主界面……", Color.ForestGreen);
                allowClose = true;
                DialogResult = DialogResult.OK;
                Close();
                return true;
            }
            catch (Exception exception)
            {
                ShowFailure("执行状态迁移", exception);
                return false;
            }
            finally
            {
                // EndOperation checks IsDisposed before touching the buttons, because the
                // successful path has already called Close by the time this runs.
                EndOperation();
            }
        }

        /// <summary>
        /// Runs scan, then stop, then migration. A failed or refused stop is only logged, and
        /// migration is still attempted. The IsDisposed checks end the sequence if the window was
        /// closed between steps.
        /// </summary>
        private async void OnOneClick(object sender, EventArgs eventArgs)
        {
            if (operationBusy)
            {
                return;
            }
            AppendLog("开始：一键修复流程");
            await ScanAsync();
            if (IsDisposed)
            {
                return;
            }
            if (!await StopAsync())
            {
                AppendLog("提示：独立停止步骤未完成，继续尝试由状态迁移流程进行安全停机。\r\n");
            }
            if (IsDisposed)
            {
                return;
            }
            await MigrationAsync();
        }

        private void OnCopy(object sender, EventArgs eventArgs)
        {
            try
            {
                // An empty log is replaced with a placeholder because Clipboard.SetText throws on
                // a null or empty string.
                Clipboard.SetText(string.IsNullOrEmpty(diagnosticLog.Text) ? "暂无诊断信息" : diagnosticLog.Text);
                SetStatus("完整诊断已复制。", UiTheme.Muted);
            }
            catch (Exception exception)
            {
                // Clipboard failures, such as another process holding the clipboard, are logged
                // instead of escaping the click handler.
                ShowFailure("复制诊断", exception);
            }
        }

        private void OnAdministratorRelaunch(object sender, EventArgs eventArgs)
        {
            try
            {
                AppendLog("正在请求 Windows 管理员权限确认。完成确认后将自动重新启动程序。");
                // If the relaunch throws, the exception is logged and this window stays open. Only
                // a successful call leads to the forced close.
                AdministratorStartup.RelaunchElevated();
                allowClose = true;
                Close();
            }
            catch (Exception exception)
            {
                ShowFailure("获取管理员权限", exception);
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            // Only user-initiated closes during a busy step are cancelled. Closes the code starts
            // itself with allowClose set, and other reasons such as Windows shutdown, pass
            // through.
            if (operationBusy && !allowClose && eventArgs.CloseReason == CloseReason.UserClosing)
            {
                eventArgs.Cancel = true;
                SetStatus("当前步骤正在执行，请等待完成后再退出。", UiTheme.Error);
            }
        }

        /// <summary>
        /// Returns false without side effects when busy or disposed. Otherwise it marks the form
        /// busy, disables the buttons and shows the step's status text, and the caller must pair it
        /// with EndOperation in a finally block.
        /// </summary>
        private bool BeginOperation(string text)
        {
            if (operationBusy || IsDisposed)
            {
                return false;
            }
            operationBusy = true;
            SetButtonsEnabled(false);
            SetStatus(text, UiTheme.Muted);
            return true;
        }

        private void EndOperation()
        {
            // Cleared before the IsDisposed check, so the flag is reset even when the form has
            // already been closed.
            operationBusy = false;
            if (!IsDisposed)
            {
                SetButtonsEnabled(true);
            }
        }

        /// <summary>
        /// When the process is not elevated, the four step buttons stay disabled even when enabled
        /// is true. Only the administrator and exit buttons follow the argument. copyButton is
        /// never touched here, so the log can be copied at any time.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            scanButton.Enabled = enabled;
            stopButton.Enabled = enabled;
            migrationButton.Enabled = enabled;
            oneClickButton.Enabled = enabled;
            administratorButton.Enabled = enabled;
            exitButton.Enabled = enabled;
            if (!AdministratorStartup.IsElevated)
            {
                scanButton.Enabled = false;
                stopButton.Enabled = false;
                migrationButton.Enabled = false;
                oneClickButton.Enabled = false;
            }
        }

        private void SetStatus(string text, Color color)
        {
            if (IsDisposed)
            {
                return;
            }
            status.Text = text;
            // The accessible name is updated too, so screen readers announce the new status rather
            // than the first one.
            status.AccessibleName = text;
            status.ForeColor = color;
        }

        private void ShowFailure(string step, Exception exception)
        {
            // Exception.ToString includes inner exceptions and stack traces. That full text passes
            // through DiagnosticReportSanitizer before it reaches the log.
            AppendLog("失败：" + step + "\r\n" + DiagnosticReportSanitizer.Sanitize(exception.ToString()));
            SetStatus(step + "未完成；完整异常、内部异常和堆栈已显示在下方。", UiTheme.Error);
        }

        /// <summary>
        /// Entries are separated by a blank line and prefixed with the local time as [yyyy-MM-dd
        /// HH:mm:ss], formatted with the invariant culture. The caret is moved to the end and
        /// scrolled into view so the newest entry stays visible.
        /// </summary>
        private void AppendLog(string text)
        {
            if (IsDisposed)
            {
                return;
            }
            string timestamp = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "] ";
            if (diagnosticLog.TextLength > 0)
            {
                diagnosticLog.AppendText("\r\n\r\n");
            }
            diagnosticLog.AppendText(timestamp + (text ?? string.Empty));
            diagnosticLog.SelectionStart = diagnosticLog.TextLength;
            diagnosticLog.ScrollToCaret();
        }

        private static string FormatScan(StartupMaintenanceScanResult result)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("扫描完成（UTC）：" + result.ScannedUtc.ToString("o", CultureInfo.InvariantCulture));
            int index = 0;
            // Services are numbered from 1 in the order the scan returned them. A snapshot with an
            // Error prints only that error, and its other fields are skipped.
            foreach (StartupMaintenanceServiceSnapshot snapshot in result.Services)
            {
                index++;
                builder.AppendLine();
                builder.AppendLine("服务 " + index.ToString(CultureInfo.InvariantCulture) + "：" + snapshot.ServiceName + "（" + snapshot.DisplayName + "）");
                if (!string.IsNullOrEmpty(snapshot.Error))
                {
                    builder.AppendLine("扫描错误：" + snapshot.Error);
                    continue;
                }
                builder.AppendLine("存在=" + snapshot.Exists + "；分类=" + snapshot.Disposition + "；状态=" + snapshot.State + "；进程号=" + snapshot.ProcessId + "；等待删除=" + snapshot.MarkedForDeletion);
                builder.AppendLine("文件版本=" + Value(snapshot.FileVersion) + "；路径证据=" + snapshot.PathEvidence + "；程序证据=" + snapshot.BinaryEvidence);
                builder.AppendLine("程序路径=" + Value(snapshot.ExecutablePath));
                builder.AppendLine("SHA-256=" + Value(snapshot.FileSha256));
                builder.AppendLine("判断=" + snapshot.ChineseReason + "；技术编号=" + snapshot.TechnicalReason);
            }
            // TrimEnd removes the newline left by the last AppendLine, so AppendLog's blank-line
            // separator is not doubled.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// A null result gives a single line. A result without a diagnostic gives the status plus a
        /// no-error line and no diagnostic code. Otherwise stage, target, detail and suggestion are
        /// always printed, NativeError and PersistenceFailure only when present, and the code comes
        /// last, falling back to the generic code when blank.
        /// </summary>
        private static string FormatMigration(string title, RuntimeStateMigrationResult result, string diagnosticCode)
        {
            if (result == null)
            {
                return title + "：未返回结果。";
            }
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(title + "：" + result.Status);
            RuntimeStateMigrationDiagnostic diagnostic = result.Diagnostic;
            if (diagnostic == null)
            {
                builder.Append("未发现迁移错误。");
                return builder.ToString();
            }
            builder.AppendLine("阶段：" + diagnostic.Stage);
            builder.AppendLine("目标：" + diagnostic.Target);
            builder.AppendLine("原因：" + diagnostic.Detail);
            builder.AppendLine("建议：" + diagnostic.Suggestion);
            if (!string.IsNullOrWhiteSpace(diagnostic.NativeError))
            {
                builder.AppendLine("完整技术信息：\r\n" + diagnostic.NativeError);
            }
            if (diagnostic.PersistenceFailure != null)
            {
                builder.AppendLine("诊断保存错误：\r\n" + diagnostic.PersistenceFailure.ToTechnicalText());
            }
            builder.Append("诊断编号：" + (string.IsNullOrWhiteSpace(diagnosticCode) ? "USB-STARTUP-MAINTENANCE" : diagnosticCode));
            return builder.ToString();
        }

        /// <summary>
        /// Null or whitespace values are shown as a dash so empty fields stay visible in the log.
        /// </summary>
        private static string Value(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "—" : value;
        }
    }

    /// <summary>
    /// The cache lives for the whole process and its images are never disposed. Every caller asking
    /// for the same name and size receives the same Image instance, so callers must not dispose
    /// what Get returns.
    /// </summary>
    internal static class UiIconCatalog
    {
        private const string ResourcePrefix = "UsbReadOnlyGuard.Resources.Icons.";
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Image> Cache = new Dictionary<string, Image>(StringComparer.Ordinal);

        internal static Image Get(string name, int size)
        {
            // Sizes from 8 to 128 inclusive are accepted. Anything outside that range, or a name
            // failing IsValidName, returns null without touching the cache.
            if (!IsValidName(name) || size < 8 || size > 128)
            {
                return null;
            }
            // The key combines name and size, so a 16-pixel and a 32-pixel version of one icon are
            // cached separately.
            string key = name + "@" + size.ToString();
            // Lookup and load happen under one lock, so concurrent first requests for a key load
            // it only once.
            lock (Sync)
            {
                Image cached;
                if (Cache.TryGetValue(key, out cached))
                {
                    return cached;
                }
                Image loaded = Load(name, size);
                // A failed load is not cached, so a missing resource is looked up again on every
                // call.
                if (loaded != null)
                {
                    Cache.Add(key, loaded);
                }
                return loaded;
            }
        }

        private static Image Load(string name, int size)
        {
            // The source is always the 64-pixel PNG, scaled to the requested size. A request for
            // 16, for example, draws the 64×64 image into a 16×16 bitmap.
            string resourceName = ResourcePrefix + name + "-64.png";
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    // The decoded original is used only inside this block and copied into resized,
                    // so disposing the stream afterwards does not affect the returned bitmap.
                    using (Image original = Image.FromStream(stream, true, true))
                    {
                        Bitmap resized = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        // A fixed 96 DPI resolution makes consumers that draw without an explicit
                        // size treat the bitmap as exactly size by size pixels.
                        resized.SetResolution(96F, 96F);
                        using (Graphics graphics = Graphics.FromImage(resized))
                        {
                            graphics.Clear(Color.Transparent);
                            // SourceCopy writes the source pixels, alpha included, directly
                            // instead of blending them over the cleared transparent background.
                            graphics.CompositingMode = CompositingMode.SourceCopy;
                            graphics.CompositingQuality = CompositingQuality.HighQuality;
                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            graphics.SmoothingMode = SmoothingMode.HighQuality;
                            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            graphics.DrawImage(original, 0, 0, size, size);
                        }
                        return resized;
                    }
                }
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only lowercase ASCII letters, digits and hyphens are allowed, so "usb-drive" passes
        /// while "Usb" or "../x" fail. This keeps the name from reaching resources outside the icon
        /// prefix.
        /// </summary>
        private static bool IsValidName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            foreach (char value in name)
            {
                if (!(value >= 'a' && value <= 'z') && !(value >= '0' && value <= '9') && value != '-')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
