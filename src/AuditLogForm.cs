/*
 * Shows a window for browsing, filtering, paging, exporting and deleting USB audit records through
 * an AuditLogQueryService. BuildQuery turns the filter controls into an AuditQuery. RequestQuery
 * runs the query on a thread-pool thread, and PostToUi marshals the outcome back so ApplyPage can
 * fill the grid on the UI thread. Export and delete go through RunLongOperation, whose
 * longOperationRunning flag blocks queries, other operations and closing the form until the work
 * finishes. A one-second timer refreshes only the first page, and lastQueryStartedUtc throttles
 * queries to one start per second.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace UsbReadOnlyGuard
{
    internal sealed class AuditLogForm : Form
    {
        /// <summary>
        /// Rows requested per query; BuildQuery sets Skip to pageIndex * PageSize, so page index 2
        /// skips 200 records.
        /// </summary>
        private const int PageSize = 100;

        private readonly AuditLogQueryService service;
        private readonly DateTimePicker fromDate;
        private readonly DateTimePicker toDate;
        private readonly TextBox deviceFilter;
        private readonly TextBox processFilter;
        private readonly TextBox accountFilter;
        private readonly ComboBox operationFilter;
        private readonly ComboBox resultFilter;
        private readonly Button queryButton;
        private readonly Button resetButton;
        private readonly Button exportCsvButton;
        private readonly Button exportJsonButton;
        private readonly Button deleteButton;
        private readonly Button previousButton;
        private readonly Button nextButton;
        private readonly DataGridView grid;
        private readonly TextBox technicalDetail;
        private readonly Label pageLabel;
        private readonly Label statusLabel;
        private readonly Timer refreshTimer;
        /// <summary>
        /// Zero-based page number; the label shows it plus one.
        /// </summary>
        private int pageIndex;
        /// <summary>
        /// Incremented each time a query starts, and captured by that query so its completion can
        /// tell whether it is still the latest.
        /// </summary>
        private int querySequence;
        /// <summary>
        /// True from the moment a query is queued until its result is handled on the UI thread;
        /// while set, further queries, export and delete are ignored.
        /// </summary>
        private bool queryRunning;
        /// <summary>
        /// True while RunLongOperation's work or the delete confirmation is in progress; it blocks
        /// queries, other operations and closing the form.
        /// </summary>
        private bool longOperationRunning;
        /// <summary>
        /// Copied from the last page's HasMore and used as the only gate for moving to the next
        /// page.
        /// </summary>
        private bool hasMore;
        /// <summary>
        /// Start time of the last query; the default value means "no throttle", so clearing it lets
        /// the next RequestQuery run at once.
        /// </summary>
        private DateTime lastQueryStartedUtc;

        internal AuditLogForm(AuditLogQueryService service)
        {
            if (service == null) { throw new ArgumentNullException("service"); }
            this.service = service;
            Text = "USB 读写日志 - 0.9.29 Beta";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(980, 650); ClientSize = new Size(1160, 760);
            BackColor = UiTheme.Canvas; ForeColor = UiTheme.Text;
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point);
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F);

            TableLayoutPanel root = new TableLayoutPanel(); root.Dock = DockStyle.Fill; root.Padding = new Padding(24); root.BackColor = UiTheme.Canvas; root.ColumnCount = 1; root.RowCount = 6; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label title = new Label(); title.AutoSize = true; title.Text = "USB 读写日志"; title.Font = new Font("Segoe UI Semibold", 18F, FontStyle.Regular, GraphicsUnit.Point); title.ForeColor = UiTheme.Text; title.Margin = new Padding(0, 0, 0, 4);
            Label subtitle = new Label(); subtitle.AutoSize = true; subtitle.Text = "记录暂停保护和只读保护期间的 USB 访问；查询与写入日志不会阻塞 USB 传输。"; subtitle.ForeColor = UiTheme.Muted; subtitle.Margin = new Padding(0, 0, 0, 12);
            TableLayoutPanel filterPanel = new TableLayoutPanel(); filterPanel.Dock = DockStyle.Top; filterPanel.AutoSize = true; filterPanel.BackColor = UiTheme.Card; filterPanel.Padding = new Padding(12); filterPanel.ColumnCount = 8; filterPanel.RowCount = 2; filterPanel.Margin = new Padding(0, 0, 0, 12);
            for (int column = 0; column < 8; column++) { filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12.5F)); }
            fromDate = CreateDatePicker(); toDate = CreateDatePicker(); deviceFilter = CreateFilterTextBox("设备标识"); processFilter = CreateFilterTextBox("程序路径"); accountFilter = CreateFilterTextBox("操作账号");
            operationFilter = CreateOperationFilter(); resultFilter = CreateResultFilter();
            queryButton = CreateButton("查询", UiTheme.Busy); resetButton = CreateButton("重置", UiTheme.Off); exportCsvButton = CreateButton("导出 CSV", UiTheme.Protected); exportJsonButton = CreateButton("导出 JSONL", UiTheme.Protected); deleteButton = CreateButton("删除日志", UiTheme.Error);
            AddFilter(filterPanel, 0, "开始日期", fromDate); AddFilter(filterPanel, 1, "结束日期", toDate); AddFilter(filterPanel, 2, "设备", deviceFilter); AddFilter(filterPanel, 3, "程序", processFilter); AddFilter(filterPanel, 4, "账号", accountFilter); AddFilter(filterPanel, 5, "操作", operationFilter); AddFilter(filterPanel, 6, "结果", resultFilter);
            FlowLayoutPanel queryActions = new FlowLayoutPanel(); queryActions.Dock = DockStyle.Fill; queryActions.AutoSize = true; queryActions.FlowDirection = FlowDirection.LeftToRight; queryActions.WrapContents = false; queryActions.Margin = new Padding(0, 17, 0, 0); queryActions.Controls.Add(queryButton); queryActions.Controls.Add(resetButton); filterPanel.Controls.Add(queryActions, 7, 0); filterPanel.SetRowSpan(queryActions, 2);
            FlowLayoutPanel operationPanel = new FlowLayoutPanel(); operationPanel.Dock = DockStyle.Top; operationPanel.AutoSize = true; operationPanel.FlowDirection = FlowDirection.LeftToRight; operationPanel.WrapContents = false; operationPanel.Margin = new Padding(0, 0, 0, 8); operationPanel.Controls.Add(exportCsvButton); operationPanel.Controls.Add(exportJsonButton); operationPanel.Controls.Add(deleteButton);
            grid = CreateGrid();
            technicalDetail = new TextBox(); technicalDetail.Dock = DockStyle.Top; technicalDetail.Height = 72; technicalDetail.Multiline = true; technicalDetail.ReadOnly = true; technicalDetail.ScrollBars = ScrollBars.Vertical; technicalDetail.BackColor = UiTheme.Card; technicalDetail.ForeColor = UiTheme.Text; technicalDetail.BorderStyle = BorderStyle.FixedSingle; technicalDetail.Text = "选择一条记录可查看事件号、进程号、访问掩码和记录 ID。"; technicalDetail.AccessibleName = "日志技术详情"; technicalDetail.Margin = new Padding(0, 8, 0, 8);
            TableLayoutPanel paging = new TableLayoutPanel(); paging.Dock = DockStyle.Top; paging.AutoSize = true; paging.ColumnCount = 2; paging.RowCount = 1; paging.Margin = new Padding(0); paging.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); paging.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusLabel = new Label(); statusLabel.AutoSize = true; statusLabel.ForeColor = UiTheme.Muted; statusLabel.Text = "正在准备读取日志…"; statusLabel.Anchor = AnchorStyles.Left; statusLabel.AccessibleName = "日志查询状态";
            FlowLayoutPanel pagingButtons = new FlowLayoutPanel(); pagingButtons.AutoSize = true; pagingButtons.FlowDirection = FlowDirection.LeftToRight; pagingButtons.WrapContents = false; pagingButtons.Anchor = AnchorStyles.Right; pagingButtons.Margin = new Padding(0);
            previousButton = CreateButton("上一页", UiTheme.Off); nextButton = CreateButton("下一页", UiTheme.Off); pageLabel = new Label(); pageLabel.AutoSize = true; pageLabel.Text = "第 1 页"; pageLabel.ForeColor = UiTheme.Text; pageLabel.Padding = new Padding(8, 7, 8, 0); pagingButtons.Controls.Add(previousButton); pagingButtons.Controls.Add(pageLabel); pagingButtons.Controls.Add(nextButton);
            paging.Controls.Add(statusLabel, 0, 0); paging.Controls.Add(pagingButtons, 1, 0);
            root.Controls.Add(title, 0, 0); root.Controls.Add(subtitle, 0, 1); root.Controls.Add(filterPanel, 0, 2);
            Panel gridPanel = new Panel(); gridPanel.Dock = DockStyle.Fill; gridPanel.BackColor = UiTheme.Card; gridPanel.Controls.Add(grid); root.Controls.Add(gridPanel, 0, 3);
            TableLayoutPanel bottomPanel = new TableLayoutPanel(); bottomPanel.Dock = DockStyle.Top; bottomPanel.AutoSize = true; bottomPanel.ColumnCount = 1; bottomPanel.RowCount = 3; bottomPanel.Margin = new Padding(0); bottomPanel.Controls.Add(technicalDetail, 0, 0); bottomPanel.Controls.Add(operationPanel, 0, 1); bottomPanel.Controls.Add(paging, 0, 2);
            root.Controls.Add(bottomPanel, 0, 4);
            Controls.Add(root); UiTheme.Apply(this);
            // An explicit query always returns to the first page and reports throttling to the
            // user.
            queryButton.Click += delegate { RequestQuery(true, true); };
            resetButton.Click += OnReset;
            previousButton.Click += OnPrevious; nextButton.Click += OnNext;
            exportCsvButton.Click += delegate { StartExport(AuditExportFormat.Csv); };
            exportJsonButton.Click += delegate { StartExport(AuditExportFormat.JsonLines); };
            deleteButton.Click += OnDelete;
            grid.SelectionChanged += OnSelectionChanged;
            // The first load is not user-requested, so a throttled or invalid query does not raise
            // a message for it.
            Shown += delegate { refreshTimer.Start(); RequestQuery(true, false); };
            FormClosed += delegate { refreshTimer.Stop(); };
            // Closing is cancelled while an export or delete is still running, so its completion
            // callback never targets a closed form.
            FormClosing += delegate(object sender, FormClosingEventArgs eventArgs) {
                if (!longOperationRunning) { return; }
                eventArgs.Cancel = true;
                MessageBox.Show(this, "日志导出或删除仍在进行，请等待操作完成。", "请稍候", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // Ticks refresh only page 0, so a user reading older pages is not moved or re-queried;
            // the handlers above read this field only after the constructor has finished assigning
            // it.
            refreshTimer = new Timer(); refreshTimer.Interval = 1000; refreshTimer.Tick += delegate { if (pageIndex == 0) { RequestQuery(false, false); } };
            // Sets the initial page label; both paging buttons start disabled because pageIndex is
            // 0 and hasMore is false.
            RenderPaging();
        }

        internal Timer RefreshTimer { get { return refreshTimer; } }
        internal DataGridView LogGrid { get { return grid; } }

        /// <summary>
        /// Start and end dates each have a checkbox and begin unchecked; an unchecked picker means
        /// that side of the range is open.
        /// </summary>
        private static DateTimePicker CreateDatePicker() { DateTimePicker value = new DateTimePicker(); value.Dock = DockStyle.Top; value.Format = DateTimePickerFormat.Short; value.ShowCheckBox = true; value.Checked = false; value.Margin = new Padding(0, 0, 8, 0); return value; }
        private static TextBox CreateFilterTextBox(string accessibleName) { TextBox value = new TextBox(); value.Dock = DockStyle.Top; value.AccessibleName = accessibleName; value.Margin = new Padding(0, 0, 8, 0); return value; }
        /// <summary>
        /// The first choice carries a null value, meaning no operation filter, and OnReset relies
        /// on index 0 being that choice.
        /// </summary>
        private static ComboBox CreateOperationFilter() { ComboBox value = CreateComboBox(); value.Items.Add(new FilterChoice("全部操作", null)); value.Items.Add(new FilterChoice("读取", UsbAuditOperation.Read)); value.Items.Add(new FilterChoice("写入", UsbAuditOperation.Write)); value.Items.Add(new FilterChoice("删除", UsbAuditOperation.Delete)); value.Items.Add(new FilterChoice("重命名", UsbAuditOperation.Rename)); value.Items.Add(new FilterChoice("格式化", UsbAuditOperation.Format)); value.Items.Add(new FilterChoice("关闭句柄", UsbAuditOperation.Close)); value.Items.Add(new FilterChoice("其他", UsbAuditOperation.Other)); value.SelectedIndex = 0; return value; }
        /// <summary>
        /// Index 0 again means all results, with a null value.
        /// </summary>
        private static ComboBox CreateResultFilter() { ComboBox value = CreateComboBox(); value.Items.Add(new ResultChoice("全部结果", null)); value.Items.Add(new ResultChoice("成功", UsbAuditResult.Success)); value.Items.Add(new ResultChoice("失败", UsbAuditResult.Failure)); value.Items.Add(new ResultChoice("未知", UsbAuditResult.Unknown)); value.SelectedIndex = 0; return value; }
        private static ComboBox CreateComboBox() { ComboBox value = new ComboBox(); value.Dock = DockStyle.Top; value.DropDownStyle = ComboBoxStyle.DropDownList; value.Margin = new Padding(0, 0, 8, 0); return value; }
        /// <summary>
        /// Puts the caption in row 0 and the control in row 1 of the given column of the filter
        /// panel.
        /// </summary>
        private static void AddFilter(TableLayoutPanel panel, int column, string title, Control control) { Label label = new Label(); label.AutoSize = true; label.Text = title; label.ForeColor = UiTheme.Muted; label.Margin = new Padding(0, 0, 0, 4); panel.Controls.Add(label, column, 0); panel.Controls.Add(control, column, 1); }
        private static Button CreateButton(string text, Color color) { Button value = new Button(); value.AutoSize = true; value.MinimumSize = new Size(76, 32); value.Text = text; value.BackColor = color; value.ForeColor = UiTheme.ButtonText; value.FlatStyle = FlatStyle.Flat; value.UseVisualStyleBackColor = false; value.Margin = new Padding(0, 0, 8, 0); return value; }
        /// <summary>
        /// The eight columns must stay in the same order as the values ApplyPage passes to
        /// Rows.Add; the path column fills the leftover width, and sorting is off because each view
        /// holds only one page.
        /// </summary>
        private static DataGridView CreateGrid()
        {
            DataGridView value = new DataGridView();
            value.Dock = DockStyle.Fill;
            value.BackgroundColor = UiTheme.Card; value.BorderStyle = BorderStyle.FixedSingle;
            value.AllowUserToAddRows = false; value.AllowUserToDeleteRows = false; value.AllowUserToResizeRows = false; value.ReadOnly = true; value.MultiSelect = false; value.SelectionMode = DataGridViewSelectionMode.FullRowSelect; value.RowHeadersVisible = false; value.AutoGenerateColumns = false;
            value.AccessibleName = "USB 读写日志列表";
            value.Columns.Add(Column("时间", 150));
            value.Columns.Add(Column("设备", 145));
            value.Columns.Add(Column("操作", 72));
            value.Columns.Add(Column("结果", 105));
            DataGridViewTextBoxColumn path = Column("文件路径", 250); path.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; value.Columns.Add(path);
            value.Columns.Add(Column("程序", 190));
            value.Columns.Add(Column("账号", 130));
            value.Columns.Add(Column("次数", 58));
            return value;
        }
        private static DataGridViewTextBoxColumn Column(string title, int width) { DataGridViewTextBoxColumn value = new DataGridViewTextBoxColumn(); value.HeaderText = title; value.Width = width; value.SortMode = DataGridViewColumnSortMode.NotSortable; return value; }

        /// <summary>
        /// Clears every filter to its "all" state, then queries again from the first page.
        /// </summary>
        private void OnReset(object sender, EventArgs eventArgs)
        {
            fromDate.Checked = false; toDate.Checked = false; deviceFilter.Clear(); processFilter.Clear(); accountFilter.Clear(); operationFilter.SelectedIndex = 0; resultFilter.SelectedIndex = 0;
            RequestQuery(true, true);
        }
        /// <summary>
        /// Clearing the throttle timestamp makes the page change load immediately instead of being
        /// dropped within the one-second window.
        /// </summary>
        private void OnPrevious(object sender, EventArgs eventArgs) { if (pageIndex <= 0) { return; } pageIndex--; lastQueryStartedUtc = default(DateTime); RequestQuery(false, true); }
        /// <summary>
        /// Only allowed when the last page said more records exist.
        /// </summary>
        private void OnNext(object sender, EventArgs eventArgs) { if (!hasMore) { return; } pageIndex++; lastQueryStartedUtc = default(DateTime); RequestQuery(false, true); }

        /// <summary>
        /// resetPage moves back to the first page before querying; userRequested decides whether
        /// problems are reported loudly or only in the status line.
        /// </summary>
        private void RequestQuery(bool resetPage, bool userRequested)
        {
            // A request made while anything is busy is dropped, not queued.
            if (IsDisposed || queryRunning || longOperationRunning) { return; }
            if (resetPage) { pageIndex = 0; }
            TimeSpan sinceLastQuery = DateTime.UtcNow - lastQueryStartedUtc;
            // Allows at most one query start per second; for example, a click 0.4 seconds after
            // the last start returns here without querying.
            if (lastQueryStartedUtc != default(DateTime) && sinceLastQuery < TimeSpan.FromSeconds(1))
            {
                if (userRequested) { statusLabel.Text = "已收到刷新请求，将在一秒刷新间隔到达后更新。"; }
                return;
            }
            AuditQuery query;
            // Invalid filters produce a dialog only for user actions, so a timer tick never opens
            // a message box every second.
            try { query = BuildQuery(true); } catch (Exception ex) { if (userRequested) { ShowOperationError("查询条件无效", ex); } else { statusLabel.ForeColor = UiTheme.Error; statusLabel.Text = AuditLogText.FullError("查询条件无效", ex); } return; }
            // The sequence number is captured here, before the work is queued, so the callback can
            // compare it with the current value.
            queryRunning = true; lastQueryStartedUtc = DateTime.UtcNow; int sequence = ++querySequence; SetControlsEnabled(false); statusLabel.Text = "正在后台读取日志…";
            // The query runs off the UI thread; any exception is caught and carried back, never
            // thrown on the worker.
            ThreadPool.QueueUserWorkItem(delegate {
                AuditQueryPage result = null; Exception failure = null;
                try { result = service.Query(query); } catch (Exception ex) { failure = ex; }
                PostToUi(delegate {
                    // A result whose sequence is no longer the latest is discarded without
                    // touching the controls.
                    if (sequence != querySequence) { return; }
                    queryRunning = false; SetControlsEnabled(true);
                    // On failure the previous rows stay in the grid, and only the status and
                    // paging controls are updated.
                    if (failure != null) { statusLabel.ForeColor = UiTheme.Error; statusLabel.Text = AuditLogText.FullError("读取日志失败", failure); RenderPaging(); return; }
                    ApplyPage(result);
                });
            });
        }

        /// <summary>
        /// includePage is false for export, which then starts at the first matching record
        /// regardless of the page shown.
        /// </summary>
        private AuditQuery BuildQuery(bool includePage)
        {
            DateTime? from = null;
            if (fromDate.Checked)
            {
                // The start bound is local midnight of the chosen day, converted to UTC.
                DateTime local = DateTime.SpecifyKind(fromDate.Value.Date, DateTimeKind.Local);
                from = local.ToUniversalTime();
            }
            DateTime? to = null;
            if (toDate.Checked)
            {
                // The end bound is local midnight of the day after the chosen end day, so that
                // whole day is included; choosing the same day for both gives a 24-hour range.
                DateTime local = DateTime.SpecifyKind(toDate.Value.Date.AddDays(1), DateTimeKind.Local);
                to = local.ToUniversalTime();
            }
            // Rejects ranges that would be empty; an end day one day before the start day makes
            // the two bounds equal and throws here.
            if (from.HasValue && to.HasValue && to.Value <= from.Value) { throw new ArgumentException("结束日期必须晚于或等于开始日期。"); }
            FilterChoice operation = operationFilter.SelectedItem as FilterChoice;
            ResultChoice result = resultFilter.SelectedItem as ResultChoice;
            // Text filters are trimmed, so a blank box becomes an empty string; a missing combo
            // selection becomes a null filter.
            AuditQuery query = new AuditQuery {
                FromUtc = from, ToUtc = to, DeviceId = deviceFilter.Text.Trim(), ProcessPath = processFilter.Text.Trim(), Account = accountFilter.Text.Trim(),
                Operation = operation == null ? (UsbAuditOperation?)null : operation.Value, Result = result == null ? (UsbAuditResult?)null : result.Value,
                Skip = includePage ? pageIndex * PageSize : 0, Take = PageSize };
            return query;
        }

        /// <summary>
        /// Rebuilds the grid from a page while keeping the user's selection when the same event Id
        /// is still present; otherwise the first row is selected.
        /// </summary>
        private void ApplyPage(AuditQueryPage page)
        {
            // The selected event is read before Rows.Clear, which would otherwise lose it.
            UsbAuditEvent selected = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as UsbAuditEvent : null;
            int selectedIndex = 0;
            grid.Rows.Clear();
            foreach (UsbAuditEvent item in page.Events)
            {
                // The repeat count is shown as at least 1, so a stored 0 displays as "1".
                int index = grid.Rows.Add(AuditLogText.Time(item.TimestampUtc), AuditLogText.Device(item.DeviceId), AuditLogText.Operation(item.Operation), AuditLogText.Result(item), item.ObjectPath, item.ProcessPath, item.Account, Math.Max(1, item.RepeatCount).ToString(CultureInfo.InvariantCulture));
                // The event object is stored in the row so selection can show its technical
                // details later.
                grid.Rows[index].Tag = item;
                if (selected != null && item.Id == selected.Id) { selectedIndex = index; }
            }
            hasMore = page.HasMore;
            // The status turns to the warning colour when the page reports gap records.
            statusLabel.ForeColor = page.GapRecordCount > 0 ? UiTheme.Warning : UiTheme.Muted;
            statusLabel.Text = string.Format(CultureInfo.CurrentCulture, "已显示 {0} 条；读取 {1} 个日志文件，索引跳过 {2} 个。{3}", page.Events.Count, page.SegmentsVisited, page.SegmentsSkippedByIndex, page.GapRecordCount > 0 ? "检测到 " + page.GapRecordCount.ToString(CultureInfo.CurrentCulture) + " 条聚合或拥堵统计。" : string.Empty);
            // Setting CurrentCell selects the row and raises SelectionChanged, which refreshes the
            // detail box; an empty page shows a "no records" message there instead.
            if (grid.Rows.Count > 0) { grid.CurrentCell = grid.Rows[selectedIndex].Cells[0]; } else { technicalDetail.Text = "当前筛选条件下没有日志记录。"; }
            RenderPaging();
        }

        /// <summary>
        /// Paging buttons combine page position with both busy flags, so this is called whenever
        /// any of them changes.
        /// </summary>
        private void RenderPaging()
        {
            pageLabel.Text = "第 " + (pageIndex + 1).ToString(CultureInfo.CurrentCulture) + " 页";
            previousButton.Enabled = pageIndex > 0 && !queryRunning && !longOperationRunning;
            nextButton.Enabled = hasMore && !queryRunning && !longOperationRunning;
        }

        /// <summary>
        /// Fills the detail box from the event stored in the selected row's Tag; rows without an
        /// event are ignored.
        /// </summary>
        private void OnSelectionChanged(object sender, EventArgs eventArgs)
        {
            if (grid.SelectedRows.Count == 0) { return; }
            UsbAuditEvent item = grid.SelectedRows[0].Tag as UsbAuditEvent;
            if (item == null) { return; }
            technicalDetail.Text = AuditLogText.Detail(item);
        }

        /// <summary>
        /// Exports all records matching the current filters to a user-chosen file on a background
        /// thread.
        /// </summary>
        private void StartExport(AuditExportFormat format)
        {
            if (queryRunning || longOperationRunning) { return; }
            string extension = format == AuditExportFormat.Csv ? "csv" : "jsonl";
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                // The dialog defaults to the user's documents folder with a file name stamped to
                // the second, and it prompts before overwriting.
                dialog.Title = "将筛选后的 USB 日志导出到内置磁盘"; dialog.Filter = format == AuditExportFormat.Csv ? "CSV 表格 (*.csv)|*.csv" : "JSONL 日志 (*.jsonl)|*.jsonl"; dialog.DefaultExt = extension; dialog.AddExtension = true; dialog.OverwritePrompt = true; dialog.FileName = "USB读写日志-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "." + extension; dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                AuditQuery query;
                // The query is built after the dialog closes, so it uses the filters as they are
                // at that moment.
                try { query = BuildQuery(false); } catch (Exception ex) { ShowOperationError("导出条件无效", ex); return; }
                // The path is copied to a local because the dialog is disposed before the
                // background work reads it.
                string destination = dialog.FileName;
                RunLongOperation("正在后台导出筛选后的日志…", delegate { return service.Export(query, destination, format); }, delegate(object value) {
                    AuditExportResult result = (AuditExportResult)value;
                    statusLabel.Text = string.Format(CultureInfo.CurrentCulture, "导出完成：{0} 条，{1}，保存到 {2}", result.ExportedRecordCount, AuditLogText.Bytes(result.WrittenBytes), result.Path);
                    MessageBox.Show(this, statusLabel.Text, "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }
        }

        /// <summary>
        /// Deletion runs in steps: pick a range, preview the count in the background, confirm a
        /// second time, delete in the background, then reload the first page.
        /// </summary>
        private void OnDelete(object sender, EventArgs eventArgs)
        {
            if (queryRunning || longOperationRunning) { return; }
            AuditDateRange range; string displayRange;
            using (AuditDeleteSelectionForm selection = new AuditDeleteSelectionForm())
            {
                if (selection.ShowDialog(this) != DialogResult.OK) { return; }
                range = selection.SelectedRange; displayRange = selection.SelectedRangeText;
            }
            // Any failure in the preview shows an error through RunLongOperation and ends the flow
            // without deleting anything.
            RunLongOperation("正在计算将被删除的日志数量…", delegate { return service.PreviewDelete(range); }, delegate(object value) {
                AuditDeletePlan plan = (AuditDeletePlan)value;
                string message = string.Format(CultureInfo.CurrentCulture, "删除范围：{0}\r\n预计删除：{1} 条记录（涉及 {2} 个日志文件）\r\n\r\n删除后无法恢复，确定继续吗？", displayRange, plan.EstimatedDeletedRecordCount, plan.Segments.Count);
                // RunLongOperation cleared the busy flag before this callback, so it is set again
                // while the confirmation box is open; this stops timer queries and closing the
                // form until the user answers.
                longOperationRunning = true; SetControlsEnabled(false);
                // "No" is the default button, so pressing Enter does not delete.
                if (MessageBox.Show(this, message, "第二次确认删除日志", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    longOperationRunning = false; SetControlsEnabled(true); statusLabel.Text = "已取消删除，没有更改日志。"; return;
                }
                // The flag is cleared only because the next RunLongOperation sets it again
                // straight away on the same UI thread, leaving no gap for another request.
                longOperationRunning = false;
                RunLongOperation("正在删除所选日期范围内的日志…", delegate {
                    // The current Windows account name is passed to Delete, and the identity is
                    // disposed once the call returns.
                    using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) { return service.Delete(plan, identity.Name); }
                }, delegate(object deleteValue) {
                    AuditDeleteResult result = (AuditDeleteResult)deleteValue;
                    string summary = string.Format(CultureInfo.CurrentCulture, "删除完成：{0} 条记录，释放 {1}。", result.DeletedRecordCount, AuditLogText.Bytes(result.ReleasedBytes));
                    // A partial result reports how many files failed and uses the warning colour
                    // and title.
                    if (!result.Succeeded) { summary += " 有 " + result.FailedFiles.Count.ToString(CultureInfo.CurrentCulture) + " 个文件未能处理。"; }
                    statusLabel.ForeColor = result.Succeeded ? UiTheme.Protected : UiTheme.Warning;
                    statusLabel.Text = summary;
                    MessageBox.Show(this, summary + (string.IsNullOrWhiteSpace(result.Diagnostic) ? string.Empty : "\r\n\r\n详细信息：" + result.Diagnostic) + AuditLogText.DeleteFailures(result), result.Succeeded ? "删除完成" : "删除部分完成", MessageBoxButtons.OK, result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    // Returns to page 0 and clears the throttle so the refreshed list loads at
                    // once; resetPage is false because pageIndex is already 0.
                    pageIndex = 0; lastQueryStartedUtc = default(DateTime); RequestQuery(false, false);
                });
            });
        }

        /// <summary>
        /// Runs operation on a thread-pool thread with the controls disabled, then runs completed
        /// on the UI thread only if no exception was thrown; a failure shows an error dialog
        /// instead.
        /// </summary>
        private void RunLongOperation(string busyText, Func<object> operation, Action<object> completed)
        {
            longOperationRunning = true; SetControlsEnabled(false); statusLabel.ForeColor = UiTheme.Muted; statusLabel.Text = busyText;
            ThreadPool.QueueUserWorkItem(delegate {
                object result = null; Exception failure = null;
                try { result = operation(); } catch (Exception ex) { failure = ex; }
                PostToUi(delegate {
                    // The busy flag is cleared before completed runs, so completed may start
                    // another long operation or query.
                    longOperationRunning = false; SetControlsEnabled(true);
                    if (failure != null) { ShowOperationError("日志操作失败", failure); return; }
                    completed(result);
                });
            });
        }

        /// <summary>
        /// Paging buttons are not set directly here because their state also depends on page
        /// position and hasMore.
        /// </summary>
        private void SetControlsEnabled(bool enabled)
        {
            queryButton.Enabled = enabled; resetButton.Enabled = enabled; exportCsvButton.Enabled = enabled; exportJsonButton.Enabled = enabled; deleteButton.Enabled = enabled; RenderPaging();
        }

        /// <summary>
        /// Shows the same full error text in the status line and in a modal dialog.
        /// </summary>
        private void ShowOperationError(string title, Exception exception)
        {
            string message = AuditLogText.FullError(title, exception);
            statusLabel.ForeColor = UiTheme.Error; statusLabel.Text = message;
            MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Queues the action on the UI thread, and drops it if the form is disposed or has no
        /// handle; exceptions from a form closing at the same moment are swallowed, so the result
        /// is simply lost.
        /// </summary>
        private void PostToUi(MethodInvoker action) { try { if (!IsDisposed && IsHandleCreated) { BeginInvoke(action); } } catch (ObjectDisposedException) { } catch (InvalidOperationException) { } }

        /// <summary>
        /// Combo item pairing a display text with an operation; the ComboBox shows ToString, and a
        /// null Value means no filter.
        /// </summary>
        private sealed class FilterChoice
        {
            internal FilterChoice(string text, UsbAuditOperation? value) { Text = text; Value = value; }
            internal string Text { get; private set; }
            internal UsbAuditOperation? Value { get; private set; }
            public override string ToString() { return Text; }
        }
        /// <summary>
        /// Same pattern as FilterChoice for the result filter; a null Value means all results.
        /// </summary>
        private sealed class ResultChoice
        {
            internal ResultChoice(string text, UsbAuditResult? value) { Text = text; Value = value; }
            internal string Text { get; private set; }
            internal UsbAuditResult? Value { get; private set; }
            public override string ToString() { return Text; }
        }
    }
}
