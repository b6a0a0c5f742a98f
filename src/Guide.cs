namespace InvExport;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// In-app guidance dialogs -- warning/choice/info with plain-English wording, a "What to do"
/// hint where one helps, and named action buttons.
/// </summary>
internal static class Guide
{
    /// <summary>A plain notice the user just clicks OK on.</summary>
    public static void Info(IWin32Window owner, string heading, string text) =>
        Show(owner, heading, text, null, false, new[] { "OK" }, false);

    /// <summary>A problem, with optional "What to do" guidance.</summary>
    public static void Problem(IWin32Window owner, string heading, string text, string? whatToDo = null) =>
        Show(owner, heading, text, whatToDo, true, new[] { "OK" }, false);

    /// <summary>
    /// A genuine choice between named outcomes: the button's text IS the answer, so it must
    /// state it (e.g. "Apply" / "Discard", never a bare "Yes"); "Cancel" is always offered.
    /// Returns the index of the button clicked, or -1 for Cancel.
    /// </summary>
    public static int Ask(IWin32Window owner, string heading, string text, params string[] buttons) =>
        Show(owner, heading, text, null, false, buttons, cancelAllowed: true);

    /// <summary>Shows the dialog owned by the given window, or unowned when there is none.</summary>
    private static int Show(IWin32Window owner, string heading, string text, string? hint,
        bool warn, string[] buttons, bool cancelAllowed)
    {
        using var dialog = new GuideForm(heading, text, hint, warn, buttons, cancelAllowed);
        var result = owner is not null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        // Closing from the title bar also yields Cancel, so even OK-only dialogs can return -1.
        return result == DialogResult.Cancel ? -1 : dialog.Clicked;
    }

    private sealed class GuideForm : Form
    {
        /// <summary>
        /// Stays -1 until a named button is clicked.
        /// </summary>
        public int Clicked = -1;

        public GuideForm(string heading, string text, string? hint, bool warn,
            string[] buttons, bool cancelAllowed)
        {
            Text = "Export Expert Tool";
            Font = Ui.Body;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(0);

            var body = new TableLayoutPanel
            {
                AutoSize = true, ColumnCount = 2,
                Padding = new Padding(18, 16, 22, 6), Dock = DockStyle.Fill,
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var glyph = new PictureBox
            {
                Image = Ui.Glyph(warn ? "\uE7BA" : "\uE946",
                                 warn ? Ui.Warn : Ui.Accent, 28),
                Size = new Size(30, 30), Margin = new Padding(0, 2, 8, 0),
            };
            body.Controls.Add(glyph, 0, 0);
            // The icon spans all three text rows, so it stays left of the heading, text and hint.
            body.SetRowSpan(glyph, 3);

            body.Controls.Add(new Label
            {
                Text = heading, Font = Ui.Title, AutoSize = true, MaximumSize = new Size(470, 0),
                Margin = new Padding(0, 2, 0, 8),
            }, 1, 0);
            body.Controls.Add(new Label
            {
                Text = text ?? "", AutoSize = true, MaximumSize = new Size(470, 0),
                ForeColor = Ui.TextMain, Margin = new Padding(0, 0, 0, 8),
            }, 1, 1);
            if (!string.IsNullOrEmpty(hint))
                body.Controls.Add(new Label
                {
                    Text = "What to do:  " + hint, AutoSize = true, MaximumSize = new Size(470, 0),
                    BackColor = Ui.AccentLight, ForeColor = Ui.TextMain,
                    Padding = new Padding(10, 8, 10, 8), Margin = new Padding(0, 2, 0, 8),
                }, 1, 2);

            var buttonRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                Dock = DockStyle.Bottom, Padding = new Padding(12, 8, 12, 12), BackColor = Ui.Surface,
            };
            // Cancel goes in first, so the right-to-left row puts it rightmost with button 0
            // beside it.
            if (cancelAllowed)
            {
                var cancel = Ui.SecondaryButton("Cancel", 100);
                cancel.Height = 32;
                cancel.DialogResult = DialogResult.Cancel;
                buttonRow.Controls.Add(cancel);
                CancelButton = cancel;
            }
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copy the loop variable; all handlers would otherwise share i and report
                // buttons.Length after the loop.
                int index = i; // button 0 is always the recommended (primary) action
                var button = i == 0
                    ? Ui.PrimaryButton(buttons[i],
                        Math.Max(110, TextRenderer.MeasureText(buttons[i], Ui.BodyBold).Width + 40), 32)
                    : Ui.SecondaryButton(buttons[i]);
                button.Height = 32;
                button.Margin = new Padding(6, 0, 0, 0);
                button.Click += (_, _) => { Clicked = index; DialogResult = DialogResult.OK; };
                if (i == 0) AcceptButton = button;
                buttonRow.Controls.Add(button);
            }
            // Without Cancel, Esc clicks button 0, so the dialog answers 0 rather than closing
            // with no choice.
            if (!cancelAllowed) CancelButton = AcceptButton;

            Controls.Add(body);
            // Added after the body so it is docked first; the fill body then takes only the space
            // left above it.
            Controls.Add(buttonRow);
            MinimumSize = new Size(420, 0);
            Ui.ApplyTheme(this);
            // Set after ApplyTheme so these colours are not overwritten by the theme.
            BackColor = Ui.Card; // the body area under the buttons is card, not the grey surface
            body.BackColor = Ui.Card;
        }
    }
}
