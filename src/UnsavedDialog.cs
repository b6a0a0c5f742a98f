/*
 * Dialog listing files with their save state, with a Save-all and a Cancel button. The choice is
 * returned only through DialogResult, and the caller does the saving.
 */
using System.Drawing;
using System.Windows.Forms;

namespace InvExport;

class UnsavedDialog : Form
{
    public UnsavedDialog(IEnumerable<(string File, string State)> files,
        string heading = "Save your changes before exporting",
        string explain = "Exported files must match what is saved on disk (drawings always read the saved model).\n" +
                         "The files below have unsaved changes or were never saved. They will be saved now, then " +
                         "the export starts.",
        string okText = "Save all and export")
    {
        Text = "Export Expert Tool";
        // The theme is applied on Load, after every control below has been created.
        Load += (_, _) => Ui.ApplyTheme(this);
        Font = Ui.Body;
        BackColor = Ui.Surface;
        Width = 620; Height = 420;
        MinimumSize = new Size(520, 340);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;

        var head = new Label
        {
            Text = heading,
            Font = Ui.Title, AutoSize = false, Dock = DockStyle.Top, Height = 34, Padding = new Padding(14, 10, 0, 0),
            Image = Ui.Glyph("\uE74E", Ui.Accent, 20), ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The wider left padding leaves room for the glyph drawn at the left edge.
        head.Padding = new Padding(40, 8, 0, 0);
        var expl = new Label
        {
            Text = explain, Dock = DockStyle.Top, Height = 48, Padding = new Padding(14, 4, 14, 0),
            ForeColor = Ui.TextMuted
        };

        var list = new ListView
        {
            View = System.Windows.Forms.View.Details, FullRowSelect = true, Dock = DockStyle.Fill,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle
        };
        list.Columns.Add("File", 400);
        list.Columns.Add("State", 150);
        foreach (var (File, State) in files)
        {
            var it = list.Items.Add(File);
            it.SubItems.Add(State);
            // States starting with "never" are shown in the error colour.
            if (State.StartsWith("never")) it.ForeColor = Ui.Error;
        }

        var wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 4) };
        wrap.Controls.Add(list);

        var btns = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10)
        };
        var cancel = Ui.SecondaryButton("Cancel", 100);
        cancel.Height = 34;
        cancel.DialogResult = DialogResult.Cancel;
        var save = Ui.PrimaryButton(okText, 180, 34);
        save.DialogResult = DialogResult.OK;
        // With right-to-left flow, the first control added sits at the right edge, so Save is
        // rightmost and Cancel is to its left.
        btns.Controls.Add(save);
        btns.Controls.Add(cancel);
        // Enter triggers Save and Esc triggers Cancel.
        AcceptButton = save; CancelButton = cancel;

        // Controls added later are docked first. The button bar takes the bottom, the heading the
        // top, the explanation sits below it, and the list fills what remains.
        Controls.Add(wrap);
        Controls.Add(expl);
        Controls.Add(head);
        Controls.Add(btns);
    }
}
