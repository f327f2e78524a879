/*
 * Holds the outcome of a full restore and shows it in a modal dialog. Each FullRestoreUiItem is
 * one restored or kept item with a status and a reason, and the view model gathers these with a
 * title, a detail line, technical text, a colour state and an exit flag. The form lists the items
 * in a grid with colour-coded statuses, can show or hide the technical text, and copies a
 * plain-text summary built once in the constructor. The only user close is the exit button, which
 * returns OK. The caller then passes that result to FullRestoreResultDialogPolicy to decide
 * whether the application exits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    /// <summary>
    /// One grid row. A null name or reason becomes an empty string, so later display and copy code
    /// never meets null.
    /// </summary>
    internal sealed class FullRestoreUiItem
    {
        internal FullRestoreUiItem(string name, FullRestoreUiItemStatus status, string reason)
        { Name = name ?? string.Empty; Status = status; Reason = reason ?? string.Empty; }
        internal string Name { get; private set; }
        internal FullRestoreUiItemStatus Status { get; private set; }
        /// <summary>
        /// Restored, Preserved and PendingExit get their own labels; any other status value shows
        /// as "未完成".
        /// </summary>
        internal string StatusText { get { return Status == FullRestoreUiItemStatus.Restored ? "已恢复" : Status == FullRestoreUiItemStatus.Preserved ? "已保留" : Status == FullRestoreUiItemStatus.PendingExit ? "等待退出" : "未完成"; } }
        internal string Reason { get; private set; }
    }

    internal sealed class FullRestoreResultViewModel
    {
        /// <summary>
        /// Copies the items into a new read-only list, so later changes to the caller's list do not
        /// change what is shown. A null list becomes an empty one.
        /// </summary>
        internal FullRestoreResultViewModel(string title, string detail, IList<FullRestoreUiItem> items, string technicalDetail, FullRestoreVisualState visualState, bool handoffPending, bool exitApplication)
        { Title = title ?? string.Empty; Detail = detail ?? string.Empty; Items = new List<FullRestoreUiItem>(items ?? new List<FullRestoreUiItem>()).AsReadOnly(); TechnicalDetail = technicalDetail ?? string.Empty; VisualState = visualState; HandoffPending = handoffPending; ExitApplication = exitApplication; }
        internal string Title { get; private set; }
        internal string Detail { get; private set; }
        internal IList<FullRestoreUiItem> Items { get; private set; }
        internal string TechnicalDetail { get; private set; }
        internal FullRestoreVisualState VisualState { get; private set; }
        internal bool HandoffPending { get; private set; }
        internal bool ExitApplication { get; private set; }
        /// <summary>
        /// The button text tells the user whether confirming will close the application or only
        /// return to the main window.
        /// </summary>
        internal string ExitButtonText { get { return ExitApplication ? "确认退出并完成清理" : "返回主界面"; } }
    }

    /// <summary>只有需要退出且用户确认后，才退出应用程序。</summary>
    internal static class FullRestoreResultDialogPolicy
    {
        /// <summary>
        /// True only when a model exists, it asks for exit and the dialog ended with OK. For
        /// example, ExitApplication true with DialogResult.Cancel gives false.
        /// </summary>
        internal static bool ShouldExitApplication(FullRestoreResultViewModel model, DialogResult dialogResult) { return model != null && model.ExitApplication && dialogResult == DialogResult.OK; }
    }

    internal sealed class FullRestoreResultForm : Form
    {
        private readonly Label titleLabel;
        private readonly DataGridView resultGrid;
        private readonly LinkLabel detailToggle;
        private readonly TextBox technicalDetail;
        private readonly Button copyButton;
        private readonly Button exitButton;
        /// <summary>
        /// Built once from the model in the constructor, so OnCopy always copies the same text.
        /// </summary>
        private readonly string copyText;

        internal FullRestoreResultForm(FullRestoreResultViewModel model)
        {
            if (model == null) { throw new ArgumentNullException("model"); }
            copyText = BuildCopyText(model);
            // ControlBox false removes the title-bar close button; OnFormClosing also blocks other
            // user closes that do not return OK.
            Text = "完全恢复结果"; StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(760, 620); ClientSize = new Size(820, 680); BackColor = UiTheme.Canvas; ForeColor = UiTheme.Text; Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point); AutoScaleMode = AutoScaleMode.Dpi; ControlBox = false; ShowInTaskbar = false;
            // There are six rows: title, detail, the grid taking the remaining height, the toggle
            // link, a fixed 128-pixel row for the technical text, and the buttons.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 6 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 128)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            titleLabel = new Label { AutoSize = true, Text = model.Title, Font = new Font("Segoe UI Semibold", 17), ForeColor = TitleColor(model.VisualState), Margin = new Padding(0, 0, 0, 8), AccessibleName = model.Title };
            Label detailLabel = new Label { AutoSize = true, MaximumSize = new Size(760, 0), Text = model.Detail, ForeColor = UiTheme.Muted, Margin = new Padding(0, 0, 0, 14), AccessibleName = model.Detail };
            resultGrid = CreateGrid();
            // Cells[1] is the status column. Restored is coloured Protected, Preserved and
            // PendingExit are Busy, and anything else is Error, matching the StatusText mapping.
            foreach (FullRestoreUiItem item in model.Items) { int rowIndex = resultGrid.Rows.Add(item.Name, item.StatusText, item.Reason); resultGrid.Rows[rowIndex].Cells[1].Style.ForeColor = item.Status == FullRestoreUiItemStatus.Restored ? UiTheme.Protected : item.Status == FullRestoreUiItemStatus.Preserved || item.Status == FullRestoreUiItemStatus.PendingExit ? UiTheme.Busy : UiTheme.Error; }
            // The link is hidden when there is no technical text, so the hidden text box can never
            // be opened.
            detailToggle = new LinkLabel { AutoSize = true, Text = "查看完整技术详情", AccessibleName = "展开完整技术详情", LinkColor = UiTheme.Busy, ActiveLinkColor = UiTheme.Busy, VisitedLinkColor = UiTheme.Busy, Visible = !string.IsNullOrWhiteSpace(model.TechnicalDetail), Margin = new Padding(0, 12, 0, 6), TabIndex = 1 };
            detailToggle.LinkClicked += ToggleTechnicalDetail;
            technicalDetail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = model.TechnicalDetail, BackColor = UiTheme.Card, ForeColor = UiTheme.Text, BorderStyle = BorderStyle.FixedSingle, Visible = false, AccessibleName = "完整技术详情", TabIndex = 2 };
            // DialogResult OK makes a click close the modal dialog with OK, which is the one user
            // close that OnFormClosing lets through.
            exitButton = new Button { AutoSize = false, Text = model.ExitButtonText, AccessibleName = model.ExitButtonText, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = UiTheme.Busy, ForeColor = UiTheme.ButtonText, Size = new Size(190, 44), Anchor = AnchorStyles.Right, Margin = new Padding(0, 14, 0, 0), TabIndex = 4, UseVisualStyleBackColor = false };
            exitButton.FlatAppearance.BorderSize = 0;
            copyButton = new Button { AutoSize = false, Text = "复制完整信息", AccessibleName = "复制完全恢复完整信息", FlatStyle = FlatStyle.Flat, BackColor = UiTheme.Card, ForeColor = UiTheme.Text, Size = new Size(160, 44), Margin = new Padding(0, 14, 12, 0), TabIndex = 3, UseVisualStyleBackColor = false };
            copyButton.FlatAppearance.BorderColor = UiTheme.Border; copyButton.Click += OnCopy;
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Anchor = AnchorStyles.Right, WrapContents = false };
            actions.Controls.Add(copyButton); actions.Controls.Add(exitButton);
            root.Controls.Add(titleLabel, 0, 0); root.Controls.Add(detailLabel, 0, 1); root.Controls.Add(resultGrid, 0, 2); root.Controls.Add(detailToggle, 0, 3); root.Controls.Add(technicalDetail, 0, 4); root.Controls.Add(actions, 0, 5);
            Controls.Add(root); UiTheme.Apply(this); AcceptButton = exitButton;
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Success uses Protected and Busy uses Busy; any other state shows the title in Error
        /// colour.
        /// </summary>
        private static Color TitleColor(FullRestoreVisualState visualState) { return visualState == FullRestoreVisualState.Success ? UiTheme.Protected : visualState == FullRestoreVisualState.Busy ? UiTheme.Busy : UiTheme.Error; }
        private static DataGridView CreateGrid()
        {
            DataGridView grid = new DataGridView {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToOrderColumns = false, AllowUserToResizeRows = false,
                MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                BackgroundColor = UiTheme.Card, BorderStyle = BorderStyle.FixedSingle, GridColor = UiTheme.Border, RowHeadersVisible = false, EnableHeadersVisualStyles = false, AccessibleName = "完全恢复逐项结果", TabIndex = 0,
                ColumnHeadersDefaultCellStyle = { BackColor = UiTheme.Canvas, ForeColor = UiTheme.Text, Font = new Font("Segoe UI Semibold", 9.5F) }, DefaultCellStyle = { WrapMode = DataGridViewTriState.True },
                Columns = { { "Item", "项目" }, { "Status", "结果" }, { "Reason", "完整原因" } }
            };
            // With fill weights 75, 55 and 260 out of 390, the reason column gets about two thirds
            // of the width (260/390 ≈ 67%).
            grid.Columns[0].FillWeight = 75; grid.Columns[1].FillWeight = 55; grid.Columns[2].FillWeight = 260; return grid;
        }

        /// <summary>
        /// Shows or hides the technical text and keeps the link text and accessible name in step
        /// with its current state.
        /// </summary>
        private void ToggleTechnicalDetail(object sender, LinkLabelLinkClickedEventArgs eventArgs) { technicalDetail.Visible = !technicalDetail.Visible; detailToggle.Text = technicalDetail.Visible ? "收起完整技术详情" : "查看完整技术详情"; detailToggle.AccessibleName = technicalDetail.Visible ? "收起完整技术详情" : "展开完整技术详情"; }
        /// <summary>
        /// The label changes only after a successful copy. Any exception from the clipboard is
        /// shown in a message box and does not reach the form.
        /// </summary>
        private void OnCopy(object sender, EventArgs eventArgs) { try { Clipboard.SetText(copyText); copyButton.Text = "已复制完整信息"; copyButton.AccessibleName = copyButton.Text; } catch (Exception ex) { MessageBox.Show(this, "复制失败：" + ex.Message, "复制完整信息", MessageBoxButtons.OK, MessageBoxIcon.Error); } }
        /// <summary>
        /// Cancels Alt+F4 and other user closes unless the exit button has set OK. Closes for other
        /// reasons, such as a Windows shutdown, are not blocked.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs) { if (eventArgs.CloseReason == CloseReason.UserClosing && DialogResult != DialogResult.OK) { eventArgs.Cancel = true; } }

        /// <summary>
        /// Writes the title, the detail and a blank line, then one line per item as
        /// name｜status｜reason; for example, an item "服务" marked Restored with an empty reason gives
        /// "服务｜已恢复｜". Technical text is added last, after a blank line and a heading, only when it
        /// is not blank.
        /// </summary>
        private static string BuildCopyText(FullRestoreResultViewModel model)
        {
            StringBuilder builder = new StringBuilder(); builder.AppendLine(model.Title); builder.AppendLine(model.Detail); builder.AppendLine();
            foreach (FullRestoreUiItem item in model.Items) { builder.Append(item.Name); builder.Append("｜"); builder.Append(item.StatusText); builder.Append("｜"); builder.AppendLine(item.Reason); }
            if (!string.IsNullOrWhiteSpace(model.TechnicalDetail)) { builder.AppendLine(); builder.AppendLine("完整技术信息："); builder.Append(model.TechnicalDetail); }
            return builder.ToString();
        }
        /// <summary>
        /// Detaches the three handlers attached in the constructor before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { detailToggle.LinkClicked -= ToggleTechnicalDetail; copyButton.Click -= OnCopy; FormClosing -= OnFormClosing; } base.Dispose(disposing); }
    }
}
