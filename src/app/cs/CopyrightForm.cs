using System;
using System.Drawing;
using System.Windows.Forms;

namespace UsbReadOnlyGuard {
internal sealed class CopyrightForm : Form {
  internal CopyrightForm(LicenseSnapshot snapshot) {
    if (snapshot == null) {
      throw new ArgumentNullException("snapshot");
    }
    // The presenter builds the model once; the two body labels only read its strings.
    LicenseCopyrightModel model = LicenseTextPresenter.Copyright(snapshot);
    Text = "版权与授权";
    StartPosition = FormStartPosition.CenterParent;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    MinimizeBox = false;
    ShowInTaskbar = false;
    ClientSize = new Size(430, 220);
    BackColor = UiTheme.Canvas;
    ForeColor = UiTheme.Text;
    Font = new Font("Segoe UI", 10F, FontStyle.Regular,
                    GraphicsUnit.Point);
    // Client size and fonts are given at 96-DPI values and scaled to the display DPI.
    AutoScaleMode = AutoScaleMode.Dpi;

    TableLayoutPanel page = new TableLayoutPanel();
    page.Dock = DockStyle.Fill;
    page.Padding = new Padding(24);
    page.ColumnCount = 1;
    page.RowCount = 4;
    page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
    page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    // This row takes all spare height, which pushes the close button in the last row to the bottom
    // of the dialog.
    page.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
    page.RowStyles.Add(new RowStyle(SizeType.AutoSize));

    Label title = new Label();
    title.AutoSize = true;
    title.Text = "版权与授权";
    title.Font = new Font("Segoe UI Semibold", 17F, FontStyle.Regular,
                          GraphicsUnit.Point);
    title.ForeColor = UiTheme.Text;
    title.Margin = new Padding(0, 0, 0, 18);

    Label copyright = new Label();
    copyright.AutoSize = true;
    copyright.Text = model.CopyrightLine;
    copyright.ForeColor = UiTheme.Text;
    copyright.Margin = new Padding(0, 0, 0, 10);

    Label authorization = new Label();
    authorization.AutoSize = true;
    authorization.Text = model.AuthorizationLine;
    authorization.ForeColor = UiTheme.Muted;

    Button close = new Button();
    close.AutoSize = true;
    close.Text = "关闭";
    close.AccessibleName = "关闭";
    close.Anchor = AnchorStyles.Right;
    // When the dialog is shown modally, clicking the button sets DialogResult.OK and closes it
    // without a click handler.
    close.DialogResult = DialogResult.OK;
    close.Padding = new Padding(18, 5, 18, 5);

    page.Controls.Add(title, 0, 0);
    page.Controls.Add(copyright, 0, 1);
    page.Controls.Add(authorization, 0, 2);
    page.Controls.Add(close, 0, 3);
    Controls.Add(page);
    // The theme is applied only after the full control tree has been added to the form.
    UiTheme.Apply(this);
    // Using one button for both Accept and Cancel makes Enter and Esc close the dialog the same
    // way.
    AcceptButton = close;
    CancelButton = close;
  }
}
}
