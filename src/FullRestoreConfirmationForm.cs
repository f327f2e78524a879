/*
 * Shows a modal dialog that starts a full restore only after the user ticks an acknowledgement
 * box. The confirm button starts disabled, and only the checkbox's change handler turns it on or
 * off. The caller checks Confirmed after the dialog closes; it becomes true only through OnConfirm
 * while the box is ticked. Cancelling, by button or Escape, leaves it false and returns
 * DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    /// <summary>只有显式确认风险后才启动完全恢复。</summary>
    internal sealed class FullRestoreConfirmationForm : Form
    {
        /// <summary>
        /// The same sentence is the checkbox text and its accessible name, so a screen reader reads
        /// exactly the statement being acknowledged.
        /// </summary>
        internal const string AcknowledgementText = "我已了解：完全恢复后，本程序将停止保护和新日志记录。";
        private readonly CheckBox acknowledgement;
        private readonly Button confirmButton;

        internal FullRestoreConfirmationForm()
        {
            Text = "确认完全恢复"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(560, 250); BackColor = UiTheme.Canvas; ForeColor = UiTheme.Text; Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point); AutoScaleMode = AutoScaleMode.Dpi;
            Label title = new Label { AutoSize = true, Text = "完全恢复系统设置", Font = new Font("Segoe UI Semibold", 16), ForeColor = UiTheme.Error, Location = new Point(24, 22) };
            Label detail = new Label { AutoSize = false, Text = "该操作将恢复 USB 正常读写，停止并卸载本产品后台服务，清理本产品运行设置和安装文件。授权、历史日志与恢复报告将保留。", ForeColor = UiTheme.Muted, Location = new Point(26, 62), Size = new Size(506, 55) };
            acknowledgement = new CheckBox { AutoSize = true, Text = AcknowledgementText, Location = new Point(28, 130), AccessibleName = AcknowledgementText, TabIndex = 0 }; acknowledgement.CheckedChanged += OnAcknowledgementChanged;
            confirmButton = new Button { Text = "确认完全恢复", AccessibleName = "确认完全恢复", Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = UiTheme.Error, ForeColor = UiTheme.ButtonText, Location = new Point(356, 190), Size = new Size(176, 40), TabIndex = 1, UseVisualStyleBackColor = false };
            confirmButton.FlatAppearance.BorderSize = 0; confirmButton.Click += OnConfirm;
            Button cancel = new Button { Text = "取消", AccessibleName = "取消完全恢复", DialogResult = DialogResult.Cancel, Location = new Point(248, 190), Size = new Size(96, 40), TabIndex = 2 };
            Controls.Add(title); Controls.Add(detail); Controls.Add(acknowledgement); Controls.Add(confirmButton); Controls.Add(cancel);
            // Enter goes to confirmButton and Escape to cancel, so OnConfirm itself still checks
            // the box before confirming.
            UiTheme.Apply(this); AcceptButton = confirmButton; CancelButton = cancel;
        }

        /// <summary>
        /// Set only in OnConfirm, so every other way of closing the dialog leaves it false.
        /// </summary>
        internal bool Confirmed { get; private set; }
        private void OnAcknowledgementChanged(object sender, EventArgs eventArgs) { confirmButton.Enabled = acknowledgement.Checked; }
        /// <summary>
        /// Checking the box again here means a click that reaches this handler by any route cannot
        /// confirm without the acknowledgement.
        /// </summary>
        private void OnConfirm(object sender, EventArgs eventArgs) { if (!acknowledgement.Checked) { return; } Confirmed = true; DialogResult = DialogResult.OK; Close(); }
        /// <summary>
        /// Detaches the handlers attached in the constructor before base disposal.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { acknowledgement.CheckedChanged -= OnAcknowledgementChanged; confirmButton.Click -= OnConfirm; } base.Dispose(disposing); }
    }
}
