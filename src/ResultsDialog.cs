/*
 * Builds the window shown after an export. It has a header with the exported and failed counts, a
 * list of problem rows, a hint strip with the selected row's advice, and a button bar. Each list
 * item carries its problem tuple in Tag, and the local Selected helper reads it back for every
 * button and for double-click. Opening a model, a drawing or the export folder is left to the open
 * and openFolder callbacks that the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace InvExport
{
    /// <summary>Shown after an export: which rows need attention, what to do about each, and
    /// buttons to go fix them (open the part/drawing, or the folder with the exports in it).</summary>
    internal class ResultsDialog : Form
    {
        public ResultsDialog(int ok, int failed, string folder,
                             List<(PartRow row, string format, string message, string how)> problems,
                             Action<PartRow, bool> open, Action openFolder)
        {
            Text = "Export Expert Tool - result";
            // The theme is applied on Load, once every control below has been added.
            Load += (s, e) => Ui.ApplyTheme(this);
            Font = Ui.Body;
            BackColor = Ui.Surface;
            Width = 900; Height = 520; MinimumSize = new Size(700, 400);
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false;

            // failed == 0 selects the text, glyph and colour together; for example, ok = 5 and
            // failed = 2 gives "5 rows exported, 2 need attention".
            var head = new Label
            {
                Text = failed == 0 ? $"All {ok} rows exported" : $"{ok} rows exported, {failed} need attention",
                Font = Ui.Title, Dock = DockStyle.Top, Height = 38,
                Padding = new Padding(42, 10, 0, 0),
                Image = Ui.Glyph(failed == 0 ? "\uE73E" : "\uE7BA", failed == 0 ? Ui.Ok : Ui.Warn, 22),
                ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleLeft
            };
            var sub = new Label
            {
                Text = "Select a line to see what to do. Fix the file in Inventor, then press Export again — only the rows you tick will be exported.",
                Dock = DockStyle.Top, Height = 28, Padding = new Padding(14, 2, 14, 0), ForeColor = Ui.TextMuted
            };
            var list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false, BorderStyle = BorderStyle.FixedSingle };
            list.Columns.Add("File", 220); list.Columns.Add("Format", 80); list.Columns.Add("Problem", 540);
            foreach (var pr in problems)
            {
                // The member name is appended in brackets only when it is non-empty.
                var it = list.Items.Add(Path.GetFileName(pr.row.ModelPath) + (pr.row.MemberName != "" ? " [" + pr.row.MemberName + "]" : ""));
                // Selected casts this Tag back. With nothing selected it returns default, whose
                // row is null, and every handler checks for that.
                it.SubItems.Add(pr.format); it.SubItems.Add(pr.message); it.Tag = pr;
            }
            (PartRow row, string format, string message, string how) Selected() =>
                list.SelectedItems.Count > 0 ? ((PartRow, string, string, string))list.SelectedItems[0].Tag : default;
            var hint = new Label
            {
                Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(36, 8, 10, 8),
                BackColor = Ui.AccentLight, ForeColor = Ui.TextMain,
                Image = Ui.Glyph("\uE946", Ui.Accent, 20), ImageAlign = ContentAlignment.TopLeft,
                Text = "Select a problem above."
            };
            var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 4) };
            // WinForms docks later-added controls first, so the hint takes the bottom strip and
            // the list fills what remains.
            body.Controls.Add(list); body.Controls.Add(hint);

            // RightToLeft flow places the first control added, Close, at the right edge.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft };
            // Close serves as both accept and cancel button, so Enter and Esc both close the
            // window with OK.
            var close = Ui.PrimaryButton("Close", 110, 32); close.DialogResult = DialogResult.OK; AcceptButton = close; CancelButton = close;
            var bFolder = Ui.SecondaryButton("Open export folder", 0, "\uE838"); bFolder.Click += (s, e) => openFolder();
            var copy = Ui.SecondaryButton("Copy report", 0, null);
            // Both open buttons stay disabled until a row is selected.
            var bModel = Ui.SecondaryButton("Open model", 0, null); var bDwg = Ui.SecondaryButton("Open drawing", 0, null); bModel.Enabled = bDwg.Enabled = false;
            bar.Controls.AddRange(new Control[] { close, bFolder, copy, bDwg, bModel });
            copy.Click += (s, e) =>
            {
                var sb = new System.Text.StringBuilder();
                // Writes one tab-separated line for every problem, selected or not, including the
                // advice text.
                foreach (var pr in problems) sb.AppendLine(Path.GetFileName(pr.row.ModelPath) + "\t" + pr.format + "\t" + pr.message + "\t" + pr.how);
                // A clipboard failure is swallowed, leaving the report uncopied without an error.
                try { Clipboard.SetText(sb.ToString()); } catch { }
            };
            list.SelectedIndexChanged += (s, e) =>
            {
                var pr = Selected();
                // The drawing button also needs a non-empty DrawingPath on the row.
                bModel.Enabled = pr.row != null; bDwg.Enabled = pr.row != null && pr.row.DrawingPath != "";
                hint.Text = pr.row == null ? "Select a problem above." : "What to do:  " + pr.how;
            };
            // Double-click opens the drawing for PDF rows and the model otherwise; the bool tells
            // the open callback which one.
            list.DoubleClick += (s, e) => { var pr = Selected(); if (pr.row != null) open(pr.row, pr.format == "PDF"); };
            bModel.Click += (s, e) => { var pr = Selected(); if (pr.row != null) open(pr.row, false); };
            bDwg.Click += (s, e) => { var pr = Selected(); if (pr.row != null) open(pr.row, true); };
            // Selecting the first item fires SelectedIndexChanged, whose handler is already
            // attached, so the buttons and hint start out filled for that row.
            if (list.Items.Count > 0) list.Items[0].Selected = true;
            // Docking runs from the last-added control back: bar takes the bottom, head the top,
            // sub sits below head, and body fills the rest.
            Controls.Add(body); Controls.Add(sub); Controls.Add(head); Controls.Add(bar);
        }
    }
}
