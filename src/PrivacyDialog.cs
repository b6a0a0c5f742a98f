/*
 * Shows the add-in's privacy policy text in a read-only, scrollable box, with a Close button and a
 * button that opens the same text on the web. The theme is applied on Load, and the caret is moved
 * to the start once the form is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace InvExport
{
    /// <summary>
    /// The privacy policy shown inside the add-in, so the user can read it before
    /// using the online license check.
    /// </summary>
    internal sealed class PrivacyDialog : Form
    {
        public PrivacyDialog()
        {
            Text = "Export Expert Tool - Privacy policy";
            // theme once the form is actually live (IsDark then reflects Inventor)
            Load += (_, _) => Ui.ApplyTheme(this);
            Font = Ui.Body;
            BackColor = Ui.Surface;
            Width = 720;
            Height = 560;
            MinimumSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            // Line endings are first reduced to LF and then turned into CRLF, so any mix of
            // endings becomes CRLF, which the multiline TextBox needs to show line breaks.
            TextBox box = new()
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Text = HelpInfo.PrivacyText.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                BorderStyle = BorderStyle.FixedSingle,
            };
            Panel wrap = new() { Dock = DockStyle.Fill, Padding = new Padding(14, 14, 14, 4) };
            wrap.Controls.Add(box);

            // Right-to-left flow puts the first control added, Close, on the far right, with "Open
            // on the web" to its left.
            FlowLayoutPanel row = new()
            {
                Dock = DockStyle.Bottom, Height = 52,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(10),
            };
            Button close = Ui.PrimaryButton("Close", 100, 32);
            close.DialogResult = DialogResult.OK;
            Button web = Ui.SecondaryButton("Open on the web", 140);
            web.Click += (_, _) => HelpInfo.Open(HelpInfo.PrivacyUrl);
            row.Controls.Add(close);
            row.Controls.Add(web);
            // Both Enter and Esc close the dialog with the OK result.
            AcceptButton = close;
            CancelButton = close;
            Controls.Add(wrap);
            Controls.Add(row);

            // Clears any selection and puts the caret at the start, so the text opens at its top
            // with nothing highlighted.
            Shown += (_, _) => { box.SelectionStart = 0; box.SelectionLength = 0; };
        }
    }
}
