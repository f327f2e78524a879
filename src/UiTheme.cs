/*
 * Fixed palette of RGB colours for the WinForms UI, plus a recursive pass that adjusts only
 * buttons with FlatStyle.Flat. Each such button gets light or dark styling chosen from its own
 * background brightness.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UsbReadOnlyGuard
{
    internal static class UiTheme
    {
        internal static readonly Color Canvas = Color.FromArgb(245, 247, 250);
        internal static readonly Color Card = Color.FromArgb(255, 255, 255);
        internal static readonly Color Border = Color.FromArgb(209, 213, 219);
        internal static readonly Color Text = Color.FromArgb(31, 41, 55);
        internal static readonly Color Muted = Color.FromArgb(100, 116, 139);
        internal static readonly Color ButtonText = Color.FromArgb(255, 255, 255);
        internal static readonly Color Protected = Color.FromArgb(22, 128, 61);
        internal static readonly Color Warning = Color.FromArgb(180, 83, 9);
        internal static readonly Color Error = Color.FromArgb(185, 28, 28);
        internal static readonly Color Busy = Color.FromArgb(37, 99, 235);
        internal static readonly Color Off = Color.FromArgb(75, 85, 99);

        // Finishes a form built with the theme colours: flat buttons get the
        // theme border and hover shades, every child control is visited.
        internal static void Apply(Control root)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }

            Button button = root as Button;
            if (button != null && button.FlatStyle == FlatStyle.Flat)
            {
                // GetBrightness is HSL lightness, (max + min) / 2. Card white gives 1.0 and counts
                // as light; Protected (22, 128, 61) gives 150 / 510 ≈ 0.29 and counts as dark.
                bool light = button.BackColor.GetBrightness() > 0.9f;
                button.FlatAppearance.BorderSize = light ? 1 : 0;
                // A border colour already set on the button is kept; only an empty one gets the
                // theme Border.
                if (light && button.FlatAppearance.BorderColor.IsEmpty)
                {
                    button.FlatAppearance.BorderColor = Border;
                }
                // Dark buttons are lightened slightly on hover and darkened slightly on press,
                // relative to their own colour.
                button.FlatAppearance.MouseOverBackColor = light
                    ? Canvas
                    : ControlPaint.Light(button.BackColor, 0.2f);
                button.FlatAppearance.MouseDownBackColor = light
                    ? Border
                    : ControlPaint.Dark(button.BackColor, 0.05f);
                button.Cursor = Cursors.Hand;
            }

            // Only controls present at call time are styled, so Apply must run after the form's
            // controls are added.
            foreach (Control child in root.Controls)
            {
                Apply(child);
            }
        }
    }
}
