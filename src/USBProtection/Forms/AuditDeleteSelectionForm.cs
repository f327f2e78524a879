/*
 * A modal dialog where the user picks a day, month or year, and which turns that choice into a UTC
 * time range plus a matching caption for deleting audit log entries. The combo box index sets the
 * period size. StartLocal snaps the picked date to the start of that period. SelectedRange adds
 * one period to get the end and converts both ends to UTC. SelectedRangeText formats the same
 * start for display. Both properties read the controls when called, so the caller reads them after
 * the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal sealed class AuditDeleteSelectionForm : Form
    {
        /// <summary>
        /// The item index sets the period: 0 is a day, 1 a month and 2 a year. The order in the
        /// AddRange call must match the index checks in all three properties.
        /// </summary>
        private readonly ComboBox unit;
        private readonly DateTimePicker date;

        internal AuditDeleteSelectionForm()
        {
            Text = "选择要删除的日志日期";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(430, 210);
            BackColor = UiTheme.Canvas;
            ForeColor = UiTheme.Text;
            Font = new Font("Segoe UI", 10F);

            Label hint = new Label
            {
                AutoSize = false,
                Location = new Point(22, 18),
                Size = new Size(386, 46),
                Text = "请选择按日、按月或按年删除。下一步会显示日期范围和预计数量，并再次要求确认。",
                ForeColor = UiTheme.Warning
            };
            unit = new ComboBox
            {
                Location = new Point(22, 80),
                Size = new Size(130, 30),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            unit.Items.AddRange(new object[] { "按日删除", "按月删除", "按年删除" });
            // This starts with index 0, so the dialog always has a period and defaults to day
            // mode.
            unit.SelectedIndex = 0;
            date = new DateTimePicker
            {
                Location = new Point(170, 80),
                Size = new Size(238, 30),
                Format = DateTimePickerFormat.Short
            };
            Button ok = new Button
            {
                Text = "查看删除范围",
                DialogResult = DialogResult.OK,
                Location = new Point(238, 145),
                Size = new Size(112, 34),
                BackColor = UiTheme.Error,
                ForeColor = UiTheme.ButtonText,
                FlatStyle = FlatStyle.Flat
            };
            Button cancel = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Location = new Point(358, 145),
                Size = new Size(50, 34)
            };
            Controls.Add(hint);
            Controls.Add(unit);
            Controls.Add(date);
            Controls.Add(ok);
            Controls.Add(cancel);
            UiTheme.Apply(this);
            // The buttons set DialogResult, so a click, Enter or Escape closes the dialog with OK
            // or Cancel without any click handler.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        internal AuditDateRange SelectedRange
        {
            get
            {
                // In month mode, picking the 17th gives a start on the 1st of that month and an
                // end on the 1st of the next month. AddMonths and AddYears handle the different
                // month lengths.
                DateTime start = StartLocal;
                DateTime end;
                if (unit.SelectedIndex == 2)
                {
                    end = start.AddYears(1);
                }
                else if (unit.SelectedIndex == 1)
                {
                    end = start.AddMonths(1);
                }
                else
                {
                    end = start.AddDays(1);
                }
                // SpecifyKind marks the unspecified values as local, so ToUniversalTime shifts
                // each end by the offset in force at that moment. A day that crosses a
                // daylight-saving change therefore spans 23 or 25 UTC hours.
                return new AuditDateRange(
                    DateTime.SpecifyKind(start, DateTimeKind.Local).ToUniversalTime(),
                    DateTime.SpecifyKind(end, DateTimeKind.Local).ToUniversalTime());
            }
        }

        internal string SelectedRangeText
        {
            get
            {
                // This uses the same StartLocal as SelectedRange, so the caption always names the
                // same period that the range covers.
                DateTime start = StartLocal;
                if (unit.SelectedIndex == 2)
                {
                    return start.ToString("yyyy 年",
                        System.Globalization.CultureInfo.CurrentCulture);
                }
                if (unit.SelectedIndex == 1)
                {
                    return start.ToString("yyyy 年 M 月",
                        System.Globalization.CultureInfo.CurrentCulture);
                }
                return start.ToString("yyyy 年 M 月 d 日",
                    System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        private DateTime StartLocal
        {
            get
            {
                // Date drops the picker's time of day, so a day range starts at local midnight.
                DateTime current = date.Value.Date;
                if (unit.SelectedIndex == 2)
                {
                    // Year mode snaps to January 1. Month mode snaps to the 1st of the picked
                    // month.
                    return new DateTime(current.Year, 1, 1);
                }
                if (unit.SelectedIndex == 1)
                {
                    return new DateTime(current.Year, current.Month, 1);
                }
                return current;
            }
        }
    }
}
