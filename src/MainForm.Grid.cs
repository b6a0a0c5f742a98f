/*
 * Drives the part grid of the main form and its details panel. It custom-paints check cells, the
 * tree-style file column and the type badges. Cell edits and header clicks write export choices
 * onto each row's PartRow, found through the row's Tag, and tree nodes through NodeOf. Tick
 * changes go through SetTick, then SyncSelected. After flag changes the format cells are
 * refreshed, and UpdateCounts follows so the counters match the data. Row clicks open models or
 * drawings in Inventor, and the rest feeds dialogs, clipboard text and destination and format
 * previews.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Inventor;
using Path = System.IO.Path;

namespace InvExport;

public partial class MainForm : Form
{
    void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells and row-header cells have index -1 and keep the grid's default painting.
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var col = _grid.Columns[e.ColumnIndex].Name;
        // Check cells made read-only show a dash instead of a checkbox.
        if (CheckCols.Contains(col) && _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly)
        {
            // a dash, centred, instead of a checkbox that can't apply
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.SelectionBackground | DataGridViewPaintParts.Border);
            TextRenderer.DrawText(e.Graphics, "–", Ui.Body, e.CellBounds, Ui.NaText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Setting Handled stops the grid from painting its own content over what was drawn
            // here.
            e.Handled = true;
        }
        else if (col == ColFile && TreeMode && NodeOf(_grid.Rows[e.RowIndex]) is { } tn)
        {
            // indented name with guide lines and an expand arrow
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.SelectionBackground | DataGridViewPaintParts.Border);
            // x is the left edge after indenting for the node's level; the arrow is drawn at x-2
            // and the name starts 16 pixels further right.
            int x = e.CellBounds.X + Indent(tn);
            using (var pen = new Pen(Ui.GuideLine))
                for (int g = 1; g <= tn.Level; g++)
                {
                    // The guide for level g sits 4 + (g-1)*18 + 8 pixels into the cell, so a
                    // level-2 node gets lines at 12 and 30.
                    int gx = e.CellBounds.X + 4 + (g - 1) * 18 + 8;
                    e.Graphics.DrawLine(pen, gx, e.CellBounds.Top, gx, e.CellBounds.Bottom);
                }
            if (tn.Children.Count > 0)
                TextRenderer.DrawText(e.Graphics, tn.Expanded ? "▾" : "▸", Ui.Title, new Rectangle(x - 2, e.CellBounds.Y, 18, e.CellBounds.Height),
                    Ui.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            var font = e.CellStyle.Font ?? Ui.Body;
            var c = tn.Ticked ? Ui.TextMain : Ui.TextMuted;
            string name = Convert.ToString(e.Value);
            // A collapsed parent shows how many nodes lie below it, e.g. "Frame   (12)".
            if (tn.Children.Count > 0 && !tn.Expanded) name += $"   ({tn.Descendants().Count()})";
            // The width takes off the indent, the 16-pixel arrow gap and a 2-pixel margin, so
            // EndEllipsis trims the name at the cell's right edge.
            TextRenderer.DrawText(e.Graphics, name, font, new Rectangle(x + 16, e.CellBounds.Y, e.CellBounds.Width - (x + 16 - e.CellBounds.X) - 2, e.CellBounds.Height),
                c, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            e.Handled = true;
        }
        else if (col == ColType
                 && _grid.Rows[e.RowIndex].Tag is PartRow f)
        {
            e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            // Members get an "·i" mark: a sheet-metal member shows "SM·i", a plain part member
            // "PRT·i", and a factory row shows "SM·i" when sheet metal or else "iPart".
            var (badge, bc) = f.Kind switch
            {
                RowKind.Assembly => ("ASM", Ui.BadgeAsm),
                RowKind.SheetMetal => (f.IsMember ? "SM·i" : "SM", Ui.Accent),
                RowKind.FactoryRow => (f.IsSheetMetal ? "SM·i" : "iPart", Ui.BadgeIPart),
                _ => (f.IsMember ? "PRT·i" : "PRT", Ui.BadgePart),
            };
            Ui.PaintBadge(e.Graphics, e.CellBounds, badge, bc);
            e.Handled = true;
        }
    }

    /// <summary>One cell changed: the column says what it triggers. Selection and members belong to the
    /// node; the variant flags (PDF/STEP) are its own even when an iPart shares its file.</summary>
    void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        // Edits made while _suppress is set are ignored, as are header-row events.
        if (_suppress || e.RowIndex < 0) return;
        var row = _grid.Rows[e.RowIndex];
        if (row.Tag is not PartRow r) return;
        var node = NodeOf(row);
        var col = _grid.Columns[e.ColumnIndex].Name;
        if (!CheckCols.Contains(col)) return;
        // A null or non-bool value counts as unticked.
        bool on = row.Cells[e.ColumnIndex].Value is bool b && b;

        // A parent whose own row cannot take DXF passes DXF, flat-STEP and bend edits down to its
        // descendants instead; every other edit touches only this row.
        bool many = node != null && node.Children.Count > 0 && !r.CanDxf;
        if (many)
            many = col is ColDxf or ColFlat or ColBend;

        // Distinct keeps a PartRow that sits under several nodes from being set more than once;
        // only descendants that can produce DXF are changed.
        var members = many ? node!.Descendants().Select(d => d.Row).Where(x => x.CanDxf).Distinct().ToList() : new List<PartRow> { r };

        switch (col)
        {
            // Selection is ticked on the node, so it can cascade, and then mirrored by
            // SyncSelected.
            case ColSel: if (node != null) SetTick(node, on); SyncSelected(); break;

            // Each output is this row's own choice, so an iPart that shares a file with its neighbours
            // can be on its own and off theirs.
            case ColPdf: r.Pdf = on; break;
            case ColStep: r.Step = on; break;
            case ColDxf: foreach (var x in members) x.Dxf = on; break;
            case ColFlat: foreach (var x in members) x.FlatStep = on; break;
            // Bend is stored as null when it matches the global default, so only overrides are
            // kept: with DxfBendLines on, ticking stores null and unticking stores false.
            case ColBend: foreach (var x in members) x.Bend = on == _s.DxfBendLines ? null : on; break;
        }
        // BeginInvoke defers the refresh of every format cell until this handler has returned.
        if (col != ColSel) BeginInvoke(new Action(RefreshAllFormatCells));
        UpdateCounts();
    }

    /// <summary>Left-click a heading: sort, or tick/untick the whole column. Right-click: choose the columns.</summary>
    void Grid_HeaderClick(object sender, DataGridViewCellMouseEventArgs e)
    {
        // A right-click on any heading opens the column chooser instead of sorting or ticking.
        if (e.Button == MouseButtons.Right) { ShowColumnChooser(); return; }
        var col = _grid.Columns[e.ColumnIndex].Name;

        if (!CheckCols.Contains(col))
        {
            // Non-check columns sort only when set to programmatic sorting and data is loaded.
            if (_grid.Columns[e.ColumnIndex].SortMode == DataGridViewColumnSortMode.Programmatic && _data != null) SortBy(col);
            return;
        }

        // Commits a pending checkbox edit first, so the states read below include it.
        _grid.EndEdit();

        // every row in scope
        var rows = _nodeOf.Values.Where(n => n.InScope).ToList();

        if (col == ColSel)
        {
            // Toggle rule: if every in-scope row is ticked, all are unticked; otherwise all are
            // ticked. No cascade is needed because every in-scope node is set directly.
            bool v = !rows.All(n => n.Ticked);
            foreach (var n in rows) SetTick(n, v, cascade: false);
            SyncSelected();
        }
        else
        {
            // Only rows that can produce the output are touched; flat STEP and bend use the DXF
            // ability.
            var members = rows.Select(n => n.Row).Distinct().Where(r => col == ColPdf ? r.CanPdf : col == ColStep ? r.CanStep : r.CanDxf).ToList();
            // A bend override of null counts as the global default when deciding whether the
            // column is all on.
            bool v = !members.All(r => col == ColPdf ? r.Pdf : col == ColStep ? r.Step : col == ColDxf ? r.Dxf : col == ColFlat ? r.FlatStep : (r.Bend ?? _s.DxfBendLines));
            foreach (var r in members)
                switch (col)
                {
                    case ColPdf: r.Pdf = v; break;
                    case ColStep: r.Step = v; break;
                    case ColDxf: r.Dxf = v; break;
                    case ColFlat: r.FlatStep = v; break;
                    case ColBend: r.Bend = v == _s.DxfBendLines ? null : v; break;
                }
            RefreshAllFormatCells();
        }
        UpdateCounts();
    }

    void ShowColumnChooser()
    {
        var menu = Ui.Menu(true);
        menu.Items.Add(new ToolStripLabel("Show columns") { Font = Ui.BodyBold });
        foreach (DataGridViewColumn c in _grid.Columns)
        {
            // The fixed columns and the five output columns stay visible and are left out of the
            // menu.
            bool fixedOn = FixedCols.Contains(c.Name) || c.Name == ColPdf || c.Name == ColDxf || c.Name == ColStep
                               || c.Name == ColFlat || c.Name == ColBend;
            if (fixedOn) continue;
            var col = c;
            var it = new ToolStripMenuItem(string.IsNullOrEmpty(c.HeaderText) ? c.Name : c.HeaderText) { Checked = c.Visible, CheckOnClick = true };
            // Each item shows or hides its own column as soon as it is clicked.
            it.CheckedChanged += (_, _) => col.Visible = it.Checked;
            menu.Items.Add(it);
        }
        menu.Show(Cursor.Position);
    }

    void Grid_CellClick(object sender, DataGridViewCellEventArgs e)
    {
        // Only a click on the status cell of a failed row opens anything.
        if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != ColStatus) return;
        if (_grid.Rows[e.RowIndex].Tag is not PartRow r || !r.Failed) return;
        // Problems from the last run are matched to this row by reference, not by path.
        var problems = _lastProblems.Where(p => ReferenceEquals(p.r, r)).ToList();
        if (problems.Count == 0) return;
        Guide.Problem(this, "Problems with " + Path.GetFileName(r.ModelPath),
            string.Join("\n\n", problems.Select(p => $"{p.what}: {p.why}\n→ {p.fix}")), null);
    }

    void Grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        var col = _grid.Columns[e.ColumnIndex].Name;
        // Part number, description, quantity and "ip:" columns go into edit mode on double-click,
        // unless the cell is read-only or a job is running.
        bool editable = col == ColPN || col == ColDesc || col == ColQty || col.StartsWith("ip:");
        if (editable && !_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly && !_busy)
        { _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex]; _grid.BeginEdit(true); return; }
        // Check and status columns do nothing more on double-click.
        if (CheckCols.Contains(col) || col == ColStatus) return;
        // In tree mode, double-clicking the name of a parent expands or collapses it instead of
        // opening it.
        if (col == ColFile && NodeOf(_grid.Rows[e.RowIndex]) is { Children.Count: > 0 } open && TreeMode)
        { ToggleExpand(open); return; }
        // Any other cell opens the model, or the drawing when the drawing column was clicked.
        OpenInInventor(_grid.Rows[e.RowIndex].Tag as PartRow, col == ColDwg);
    }

    /// <summary>
    /// The current row wins; otherwise the first selected row is used, and null when neither holds
    /// a PartRow.
    /// </summary>
    PartRow CurrentRow() => _grid.CurrentRow?.Tag as PartRow
        ?? (_grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as PartRow : null);

    /// <summary>Tick or untick the highlighted rows.</summary>
    void SetSelected(bool v)
    {
        // Unlike SetAll, this uses SetTick's default cascade for each highlighted node.
        foreach (DataGridViewRow row in _grid.SelectedRows)
            if (NodeOf(row) is { } n) SetTick(n, v);
        SyncSelected();
        UpdateCounts();
    }

    void SetAll(bool v)
    {
        // The in-scope nodes are copied to a list before ticking them.
        foreach (var n in _nodeOf.Values.Where(n => n.InScope).ToList()) SetTick(n, v, cascade: false);
        SyncSelected();
        UpdateCounts();
    }

    void ShowDetails(PartRow r)
    {
        _dTable.SuspendLayout();
        _dTable.Controls.Clear();
        _dTable.RowStyles.Clear();
        // The old thumbnail is detached before it is disposed, so the picture box never shows a
        // disposed image.
        var old = _thumb.Image; _thumb.Image = null; old?.Dispose();
        bool any = r != null;
        if (_dOpenModel != null)
        { _dOpenModel.Enabled = any; _dOpenDwg.Enabled = any && r!.CanPdf; _dExplorer.Enabled = any; }

        if (r == null)
        {
            _dTitle.Text = ""; _dDesc.Text = "Select a row to see its preview and properties.";
            _dTable.ResumeLayout(); return;
        }

        _dTitle.Text = r.PartNumber;
        _dDesc.Text = r.Get(ColDesc) is { Length: > 0 } d ? d : "<no description>";
        AddDetail(ColFile, Path.GetFileName(r.ModelPath));
        AddDetail(ColType, r.TypeText);
        AddDetail(ColMember, r.MemberName);
        // The factory row index is appended only when it is above zero.
        if (r.IsIPart) AddDetail("Factory", Path.GetFileName(r.FactoryPath) + (r.FactoryRowIndex > 0 ? $"  (row {r.FactoryRowIndex})" : ""));
        AddDetail(ColMat, r.Get(ColMat));
        AddDetail("Thickness", r.ThicknessText);
        // A sheet-metal part without a flat pattern shows a warning in the Warn colour.
        AddDetail("Flat size", r.FlatSize is { Length: > 0 } fs ? fs : (r.IsSheetMetal && r.HasFlat == false ? "no flat pattern yet" : ""),
            r.IsSheetMetal && r.HasFlat == false ? Ui.Warn : null);
        // With a multiplier above 1 the text reads "Qty × Mult = TotalQty"; otherwise it shows Qty
        // alone.
        AddDetail(ColQty, r.Mult > 1 ? $"{r.Qty} × {r.Mult} = {r.TotalQty}" : r.Qty.ToString());
        AddDetail("Drawing", r.CanPdf ? Path.GetFileName(r.DrawingPath) : "not found", r.CanPdf ? null : Ui.TextMuted);

        try
        {
            // Only documents already open in Inventor under this path are looked up; any failure
            // leaves the panel without a thumbnail or mass.
            var doc = _app.Documents.get_ItemByName(r.ModelPath);
            _thumb.Image = PictureConverter.FromPicture(doc.Thumbnail);
            if (doc is PartDocument pd && r.Kind != RowKind.FactoryRow)
            {
                // The mass formats as "0.###" below 10 and "0.#" from 10 up: 2.5 gives "2.5 kg"
                // and 12.34 gives "12.3 kg".
                double m = pd.ComponentDefinition.MassProperties.Mass;
                AddDetail("Mass", m.ToString(m < 10 ? "0.###" : "0.#") + " kg");
            }
        }
        catch { }
        _dTable.ResumeLayout();
    }

    void OpenInInventor(PartRow r, bool drawing)
    {
        if (r == null) return;
        string path = drawing ? r.DrawingPath : r.ModelPath;
        if (string.IsNullOrEmpty(path))
        {
            // With no drawing path, the user is offered a choice; 0 is the index of the only extra
            // button, "Choose drawing…".
            if (drawing && Guide.Ask(this, "No drawing for this row", "No drawing was found next to the model.", new[] { "Choose drawing…" }) == 0)
                ChooseDrawing();
            return;
        }
        // The second argument opens the document visibly; open errors are shown with a hint
        // instead of being thrown.
        try { _app.Documents.Open(path, true); }
        catch (Exception ex) { Guide.Problem(this, "Could not open the file", ex.Message, "Check that the file exists and isn't locked by another user."); }
    }

    static void ShowInExplorer(PartRow r)
    {
        // The /select switch opens the model's folder with the file highlighted; failures are
        // ignored.
        if (r != null) try { Process.Start("explorer.exe", $"/select,\"{r.ModelPath}\""); } catch { }
    }

    void ChooseDrawing()
    {
        // Works on the grid's current row, which may differ from other selected rows.
        var row = _grid.CurrentRow; if (row?.Tag is not PartRow r) return;
        using var f = new OpenFileDialog
        {
            Title = "Choose the drawing for " + r.PartNumber,
            Filter = "Inventor drawings (*.idw;*.dwg)|*.idw;*.dwg",
            InitialDirectory = Path.GetDirectoryName(r.ModelPath),
        };
        if (f.ShowDialog(this) != DialogResult.OK) return;
        // Choosing a drawing also turns PDF on and marks the drawing cell with a tooltip showing
        // the path.
        r.DrawingPath = f.FileName; r.Pdf = true;
        row.Cells[ColDwg].Value = "✔"; row.Cells[ColDwg].Style.ForeColor = Ui.Ok;
        row.Cells[ColDwg].ToolTipText = r.DrawingPath;
        RefreshFormatCells(row); ShowDetails(r); UpdateCounts();
    }

    void PreviewNames()
    {
        var r = CurrentRow();
        if (r == null) return;
        // The settings are read from the UI first, so unsaved pattern edits appear in the preview.
        UiToSettings();
        var folder = DestinationFor(r);
        Guide.Info(this, "File names for " + r.PartNumber,
            $"Folder:  {folder}\n\n" +
            $"PDF:         {Naming.Build(_s.NamePdf, r)}.pdf\n" +
            $"DXF:         {Naming.Build(_s.NameDxf, r)}.dxf\n" +
            $"STEP:        {Naming.Build(_s.NameStep, r)}.stp\n" +
            $"Flat STEP:  {Naming.Build(_s.NameFlatStep, r)}.stp\n\n" + "Change the patterns in Settings.");
    }

    void CopyTable()
    {
        // Check columns are left out, and the columns follow their on-screen order.
        var cols = _grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible && !CheckCols.Contains(c.Name)).OrderBy(c => c.DisplayIndex).ToList();
        var sb = new StringBuilder();
        // The type column gets the literal heading "Type".
        sb.AppendLine(string.Join("\t", cols.Select(c => c.Name == ColType ? "Type" : c.HeaderText)));
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (!row.Visible) continue;
            // Hidden rows are skipped; cells are tab-separated so they paste as spreadsheet
            // columns.
            sb.AppendLine(string.Join("\t", cols.Select(c => Convert.ToString(row.Cells[c.Index].Value))));
        }
        // Clipboard errors are ignored without a message.
        try { Clipboard.SetText(sb.ToString()); _stMsg.Text = "Table copied — paste into Excel."; } catch { }
    }

    string DestinationFor(PartRow r)
    {
        // In model-folder mode the row's model folder is used (empty when there is no row);
        // otherwise the typed folder is used. An optional subfolder is appended.
        string p = _rbModel.Checked ? Path.GetDirectoryName(r?.ModelPath) ?? "" : _folder.Text.Trim();
        if (_cbSub.Checked && _sub.Text.Trim() != "") p = Path.Combine(p, _sub.Text.Trim());
        return p;
    }

    void UpdateDestPreview()
    {
        _folder.Enabled = _rbFolder.Checked;
        // For example, folder "C:\Out\" with subfolder "Flat" previews as "→ C:\Out\Flat\…".
        string sub = _cbSub.Checked && _sub.Text.Trim() != "" ? @"\" + _sub.Text.Trim() : "";
        _destPreview.Text = _rbModel.Checked ? "→ <model folder>" + sub + @"\…"
            : _folder.Text.Trim() == "" ? "→ choose a folder" : "→ " + _folder.Text.Trim().TrimEnd('\\') + sub + @"\…";
    }

    /// <summary>Says what the DXF will look like.</summary>
    void UpdateFormatSummary()
    {
        string s;
        // A custom option string replaces the list of line options in the summary.
        if (!string.IsNullOrWhiteSpace(_s.DxfCustom))
            s = (_s.FlatAsDwg ? "DWG" : ColDxf) + ": custom options";
        else
        {
            var parts = new List<string>();
            if (_s.DxfBendLines) parts.Add("bend");
            if (_s.DxfTangentLines) parts.Add("tangent");
            if (_s.DxfFeatureLines) parts.Add("feature");
            if (_s.DxfMergePolyline) parts.Add("polyline");
            if (_s.DxfAddText) parts.Add("text");
            // Each enabled line option is listed, e.g. bend and text give "bend, text"; with none
            // it reads "outline only".
            s = (_s.FlatAsDwg ? "DWG" : ColDxf) + " " + _s.DxfVersion + ": " + ((parts.Count > 0) ? string.Join(", ", parts) : "outline only");
        }
        if (_s.WriteFlatIProps) s += " · size → iProps";
        _fmtSummary.Text = s + "  ›";
        _fmtSummary.LinkColor = Ui.Accent;
        _fmtSummary.ActiveLinkColor = Ui.AccentHover;
    }

    /// <summary>
    /// The parameterless overload passes 0 to OpenSettings.
    /// </summary>
    void OpenSettings() => OpenSettings(0);
}
