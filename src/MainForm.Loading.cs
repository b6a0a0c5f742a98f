/*
 * Loads the active Inventor document into the parts grid and keeps the status bar, settings and
 * window placement in step with the form. LoadActiveDocument collects rows through Collector,
 * restores saved quantities, ticks default export formats, and then FillGrid rebuilds columns and
 * the node list, either as a tree or as a flat list. PopulateRows turns those nodes into grid rows
 * in the current sort order. Each column header cycles through ascending, descending and original
 * order, and ties fall back to each node's Seq so equal keys keep document order. While settings
 * are pushed into controls, _loading is raised so the controls do not write back into settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace InvExport;

/// <summary>
/// Main window: the status bar, settings and window placement, the overlay that appears when
/// something is missing, loading the active document, and the parts grid with its sorting.
/// </summary>
public partial class MainForm : Form
{
    /// <summary>
    /// Builds the status strip: a count, progress, message and time, then the Help link and the
    /// license link. It also keeps the license label current for as long as the form lives.
    /// </summary>
    private void BuildStatus()
    {
        _status.SizingGrip = true;
        _status.BackColor = Ui.Card;
        _stCount.ForeColor = Ui.TextMuted;
        _stTime.ForeColor = Ui.TextMuted;

        _stMsg.IsLink = false;
        _stLicense.IsLink                     = true;
        _stLicense.LinkBehavior               = LinkBehavior.HoverUnderline;
        _stLicense.Click += (_, _)            => OpenSettings(SettingsForm.LicensePageIndex); // License group

        var stHelp = new ToolStripStatusLabel("Help (F1)") { IsLink = true, LinkBehavior = LinkBehavior.HoverUnderline };
        stHelp.ToolTipText = "Open the online help";
        stHelp.VisitedLinkColor = stHelp.ActiveLinkColor = stHelp.LinkColor = Ui.Accent;
        stHelp.ForeColor = Ui.Accent;
        stHelp.Click += (_, _) => HelpInfo.OpenHelp();                 // the online Help
        // Setting Handled stops any further help processing, so F1 pressed in any control opens
        // the same online help.
        HelpRequested += (_, e) => { HelpInfo.OpenHelp(); e.Handled = true; }; // F1 anywhere

        _status.Items.AddRange(new ToolStripItem[]
        {
            _stCount, new ToolStripSeparator(), _stProgress, _stMsg, _stTime,
            new ToolStripSeparator(), stHelp,
            new ToolStripSeparator(), _stLicense,
        });
        // Shows the current license state right away, before any Changed event arrives.
        UpdateLicenseLabel();

        // The event may arrive off the UI thread, so the update is queued with BeginInvoke. It is
        // skipped before the handle exists or after disposal, because BeginInvoke would fail in
        // either case.
        Action onChanged = () =>
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(UpdateLicenseLabel));
        };
        License.Changed += onChanged;
        License.OpenLicensePage = () => OpenSettings(SettingsForm.LicensePageIndex);
        // Unsubscribes on close so the License event stops calling into a form that is gone.
        FormClosed += (_, _) => License.Changed -= onChanged;

        // Not awaited. The label already shows the current state, and onChanged repaints it if the
        // license changes.
        License.RefreshOnlineAsync();
    }

    /// <summary>
    /// A Pro tooltip adds the email only when it is non-empty and the expiry only when one is set,
    /// converted to local time. With no email and no expiry it reads just "Licensed". Lite shows
    /// the limits and points to the License page.
    /// </summary>
    private void UpdateLicenseLabel()
    {
        var s = License.Current;
        _stLicense.Text = s.IsPro ? "Pro" : "Lite — enter key / upgrade";
        System.Drawing.Color c = s.IsPro ? Ui.Ok : Ui.Warn;
        _stLicense.ForeColor = _stLicense.LinkColor = _stLicense.VisitedLinkColor = _stLicense.ActiveLinkColor = c;
        _stLicense.ToolTipText = s.IsPro
            ? "Licensed" + (s.Email != "" ? " to " + s.Email : "")
              + (s.ExpiresUtc.HasValue ? ", valid until " + s.ExpiresUtc.Value.ToLocalTime().ToString("yyyy-MM-dd") : "")
            : "Lite limits:\n" + License.LiteLimits + "\nClick to open Settings → License.";
    }

    // ---------- settings <-> UI ----------
    private void ApplySettingsToUi()
    {
        // Stays raised until the end of this method, so control change handlers ignore the values
        // being loaded.
        _loading = true;
        _folder.Items.Clear();
        foreach (string f in _s.FolderHistory) _folder.Items.Add(f);
        _folder.Text = _s.OutputFolder;

        _rbModel.Checked  = _s.NextToModel;
        _rbFolder.Checked = !_s.NextToModel;
        _cbSub.Checked    = _s.UseSubFolder;
        _sub.Text         = _s.SubFolder;
        _sub.Enabled      = _s.UseSubFolder;
        _cbPdf.Checked    = _s.DoPdf;
        _cbDxf.Checked    = _s.DoDxf;
        _cbStep.Checked   = _s.DoStep;
        _cbFlat.Checked   = _s.DoFlatStep;
        _cbList.Checked   = _s.DoList;
        UpdateFormatSummary();

        // Keep the check box and the grid column header in step with the flat-pattern format.
        _cbDxf.Text = _s.FlatAsDwg ? "DWG" : ColDxf;
        // The column exists only after FillGrid has run once, so before the first load only the
        // check box text changes.
        if (_grid.Columns.Contains(ColDxf)) _grid.Columns[ColDxf].HeaderText = _cbDxf.Text;
        _cbList.Text      = "Parts list";

        // Only refills the preset list once that combo has been built.
        if (_preset != null) FillPresetCombo();

        _loading = true;                                       // setting these must not bounce back into settings
        // Stored values out of range are pinned to the nearest end: a filter of 7 becomes 3, and a
        // multiplier of 0 becomes 1.
        _show.SelectedIndex = Math.Clamp(_s.ShowFilter, 0, 3);
        // Also copies the job number into Naming.Job, so naming picks it up without reading the
        // text box.
        _job.Text            = Naming.Job = _s.JobNumber;
        _mult.Value          = Math.Clamp(_s.QtyMultiplier, 1, 9999);
        _btnDetails.Checked  = _s.ShowDetails;
        if (_btnTree != null) _btnTree.Checked = _s.TreeView;
        _loading = false;
        UpdateDestPreview();
    }

    /// <summary>
    /// Copies the control values into _s, trimming text fields. HiddenColumns is rewritten only
    /// when the grid has columns, so an empty grid keeps the stored list. Visibility of iPart
    /// ("ip:") columns and of the member and format columns is never stored.
    /// </summary>
    private void UiToSettings()
    {
        _s.OutputFolder   = _folder.Text.Trim();
        _s.NextToModel    = _rbModel.Checked;
        _s.UseSubFolder   = _cbSub.Checked;
        _s.SubFolder      = _sub.Text.Trim();
        _s.DoPdf          = _cbPdf.Checked;
        _s.DoDxf          = _cbDxf.Checked;
        _s.DoStep         = _cbStep.Checked;
        _s.DoFlatStep     = _cbFlat.Checked;
        _s.DoList         = _cbList.Checked;
        _s.JobNumber      = _job.Text.Trim();
        _s.QtyMultiplier  = (int)_mult.Value;
        if (_grid.Columns.Count > 0)
            _s.HiddenColumns = _grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => !c.Visible && !c.Name.StartsWith("ip:")
                         && c.Name is not (ColMember or ColPdf or ColDxf or ColBend or ColStep or ColFlat))
                .Select(c => c.Name).ToList();
    }

    /// <summary>
    /// The size is never below MinimumSize. The saved rectangle is used only if it touches some
    /// screen's working area and X is not below -10. Otherwise it is capped to the primary working
    /// area and centred. For example, a 1600×900 window on a 1920×1040 area at 0,0 lands at
    /// (160,70).
    /// </summary>
    private void RestoreWindow()
    {
        var r = new Rectangle(_s.WinX, _s.WinY, Math.Max(_s.WinW, MinimumSize.Width), Math.Max(_s.WinH, MinimumSize.Height));
        bool onScreen = Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)) && _s.WinX >= -10;
        if (onScreen) Bounds = r;
        else
        {
            var wa = Screen.PrimaryScreen!.WorkingArea;
            Size = new Size(Math.Min(r.Width, wa.Width), Math.Min(r.Height, wa.Height));
            Location = new System.Drawing.Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
        }
        // Maximizing after setting Bounds keeps those bounds as the size to restore to.
        if (_s.WinMax) WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// Closing during an export is cancelled. Choosing the first answer, "Stop export", sets
    /// _cancel so the export can stop after the current file.
    /// </summary>
    private void OnClosingForm(object? sender, FormClosingEventArgs e)
    {
        if (_busy)
        {
            e.Cancel = true;
            if (Guide.Ask(this, "Export is running", "Stop after the current file?", new[] { "Stop export" }) == 0) _cancel = true;
            return;
        }
        UiToSettings();
        _s.WinMax = WindowState == FormWindowState.Maximized;
        // When maximized or minimized, RestoreBounds is saved, so the normal-size rectangle is
        // what comes back next time.
        Rectangle b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _s.WinX = b.X; _s.WinY = b.Y; _s.WinW = b.Width; _s.WinH = b.Height;
        _s.Save();
    }

    // ---------- overlay ----------
    private void ShowOverlay(string title, string text, string? button, Action? action)
    {
        _ovTitle.Text = title;
        _ovText.Text = text;
        _ovButton.Text = button ?? "";
        _ovButton.Visible = button != null;
        _ovAction = action;
        _overlay.Visible = true;
        CenterOverlay();
        _overlay.BringToFront();
    }
    private void HideOverlay() => _overlay.Visible = false;
    /// <summary>
    /// Centres the overlay over the grid, with X not below 0 and Y not below 40. A 400×200 overlay
    /// on an 800×500 grid goes to (200,150). On a 200-high grid Y becomes 40.
    /// </summary>
    private void CenterOverlay()
    {
        int cx = Math.Max(0, (_grid.Width - _overlay.Width) / 2);
        int cy = Math.Max(40, (_grid.Height - _overlay.Height) / 2);
        _overlay.Location = new System.Drawing.Point(cx, cy);
    }

    // ---------- data ----------
    public void LoadActiveDocument()
    {
        // Does nothing while an export runs.
        if (_busy) return;
        Inventor.Document? doc = null;
        // Any failure reading the active document is treated the same as no document.
        try { doc = _app.ActiveDocument; } catch { }
        if (doc == null)
        {
            ClearTable();
            ShowOverlay("No document is open", "Open a part, assembly or drawing in Inventor, then press Refresh (F5).",
                "Refresh", LoadActiveDocument);
            return;
        }
        if (string.IsNullOrEmpty(doc.FullFileName))
        {
            ClearTable();
            ShowOverlay("Save this document first",
                "\"" + doc.DisplayName + "\" has never been saved. Exported files are named and placed from the saved file.",
                "Save as…", () => { if (SaveNewDocument(doc)) LoadActiveDocument(); });
            return;
        }

        // Pushes the current UI choices into _s first, because Collector reads them.
        UiToSettings();
        Cursor = Cursors.WaitCursor;
        _stMsg.Text = "Reading " + doc.DisplayName + "…";
        // Repaints the status strip now, so "Reading…" shows before the blocking collection
        // starts.
        _status.Refresh();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            _data = Collector.Collect(_app, doc, _s);
            if (_data.Rows.Count == 0)
            {
                // The first collector warning, if any, explains why nothing is shown.
                ShowOverlay("Nothing to show", _data.Warnings.FirstOrDefault() ?? "This document contains no parts.",
                    "Refresh", LoadActiveDocument);
                ClearTable();
                return;
            }

            // Quantity-override sidecar
            _qty = QtyStore.Load(_data.Rows[0].ModelPath);
            int restored = _qty.ApplyTo(_data);
            _loading = true;
            // A stored Sets value of 0 means no sets and shows as 1. _loading keeps this change
            // out of the multiplier handler.
            _mult.Value = Math.Clamp(_qty.Sets > 0 ? _qty.Sets : 1, 1, 9999);
            _loading = false;

            // defaults: include everything that can be exported
            foreach (PartRow r in _data.Rows)
            {
                r.Pdf  = r.CanPdf;
                r.Dxf  = r.CanDxf;
                r.FlatStep = r.CanFlat;
                // STEP is ticked for every non-assembly row and for row 0 even when it is an
                // assembly. For a root assembly with one subassembly and two parts, all rows
                // except the subassembly are ticked.
                r.Step = r.Kind != RowKind.Assembly || r == _data.Rows[0];   // whole-assembly STEP ticked by default
                r.Mult = (int)_mult.Value;
            }

            FillGrid();
            HideOverlay();
            // In output-folder mode with no folder entered, this defaults to an "Export" folder
            // beside the root model.
            if (_rbFolder.Checked && string.IsNullOrWhiteSpace(_folder.Text))
                _folder.Text = Path.Combine(Path.GetDirectoryName(_data.Rows[0].ModelPath) ?? "", "Export");

            string doneWarn = _data.Warnings.Count > 0
                ? $"  ·  {_data.Warnings.Count} components skipped (hover)"
                : "";
            _stMsg.Text = _data.RootName + doneWarn;
            // The tooltip lists at most 25 warnings.
            _stMsg.ToolTipText = string.Join("\n", _data.Warnings.Take(25));
            _stTime.Text = $"Loaded in {sw.Elapsed.TotalSeconds:0.00} s";
            // This replaces the root-name message. Three restores with 2 sets read "3 saved
            // quantities restored, 2 set(s) — …", and one restore reads "1 saved quantity".
            if (restored > 0 || _qty.Sets > 0)
                _stMsg.Text = $"{restored} saved quantit{(restored == 1 ? "y" : "ies")} restored"
                    + (_qty.Sets > 0 ? $", {_qty.Sets} set(s)" : "")
                    + " — right-click → Reset quantity to go back to the model.";
            Text = "Export Expert Tool — " + _data.RootName;
        }
        catch (Exception ex)
        {
            // Any collection failure empties the grid and offers a retry through the overlay.
            ClearTable();
            ShowOverlay("Could not read the document",
                ex.Message + "\nMake sure Inventor is not busy (no command running), then try again.", "Try again", LoadActiveDocument);
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Drops the loaded data and resets the grid, details, counts, status and title to their empty
    /// state.
    /// </summary>
    private void ClearTable()
    {
        _data = null;
        _grid.Rows.Clear();
        ShowDetails(null);
        UpdateCounts();
        _stMsg.Text = ""; _stTime.Text = "";
        Text = "Export Expert Tool";
    }

    // ---------- grid ----------
    private void FillGrid()
    {
        // Rebuilds the columns on every load, because the iPart columns depend on the document.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        _grid.Columns.Clear();

        AddCheck(ColSel, "", 34, "Export this row — click header to tick / untick all");
        AddText (ColType,    ColType,      58, DataGridViewContentAlignment.MiddleLeft);
        AddText (ColFile,    "File name", 170, DataGridViewContentAlignment.MiddleLeft);
        AddText (ColMember,  ColMember,   110, DataGridViewContentAlignment.MiddleLeft);
        AddText (ColPN,      "Part number", 125, DataGridViewContentAlignment.MiddleLeft).HeaderCell.ToolTipText = "Double-click a cell to edit (written to the iProperty)";
        AddText (ColMat,     ColMat,      120, DataGridViewContentAlignment.MiddleLeft);
        AddText (ColThk,     ColThk,       64, DataGridViewContentAlignment.MiddleRight).HeaderCell.ToolTipText = "Sheet thickness in the units of the part (Thickness parameter)";
        AddText (ColQty,     ColQty,       44, DataGridViewContentAlignment.MiddleRight).HeaderCell.ToolTipText = "Quantity in the assembly × Sets";
        AddText (ColFlatOk,  "Flat",       44, DataGridViewContentAlignment.MiddleCenter).HeaderCell.ToolTipText = "✔ flat pattern exists   ⚠ will be created during export";
        AddText (ColDwg,     ColDwg,       46, DataGridViewContentAlignment.MiddleCenter).HeaderCell.ToolTipText = "Drawing found for PDF";
        AddCheck(ColPdf,  ColPdf,  44, "Export drawing to PDF — click header to toggle column");
        AddCheck(ColDxf,  ColDxf,  44, "Export flat pattern DXF — click header to toggle column");
        AddCheck(ColBend, ColBend, 52, "Include bend lines in this DXF");
        AddCheck(ColStep, ColStep, 54, "Export 3D STEP — click header to toggle column");
        AddCheck(ColFlat, "Flat STP", 68, "Export flat pattern as STEP — click header to toggle column");
        AddText (ColStatus,  ColStatus,   200, DataGridViewContentAlignment.MiddleLeft);
        AddText (ColDesc,    ColDesc,     190, DataGridViewContentAlignment.MiddleLeft).HeaderCell.ToolTipText = "Double-click a cell to edit (written to the iProperty)";
        AddText (ColRev,     ColRev,       42, DataGridViewContentAlignment.MiddleLeft);
        AddText (ColSize, "Flat L × W", 95, DataGridViewContentAlignment.MiddleLeft)
            .HeaderCell.ToolTipText = "Flat pattern size in the part's length units";

        // iPart table columns
        foreach (string c in _data!.IPartColumns)
        {
            // The "ip:" prefix keeps iPart names from colliding with fixed column names.
            // UiToSettings also uses it to skip these columns.
            DataGridViewColumn col = AddText("ip:" + c, c, 95, DataGridViewContentAlignment.MiddleLeft);
            col.DefaultCellStyle.ForeColor = Ui.IPartText;
            col.ReadOnly = false;   // the cells decide (FillRowCells); Mono lets no cell of a read-only column edit
            col.HeaderCell.ToolTipText = "iPart table column — usable as {Param:" + c + "}";
        }

        // These columns accept edits. Other text columns keep the default that AddText sets.
        _grid.Columns[ColPN].ReadOnly = _grid.Columns[ColDesc].ReadOnly = _grid.Columns[ColQty].ReadOnly = false;

        // Assembly-member column only when needed
        bool hasMembers = _data.Rows.Any(r => r.MemberName != "");
        _grid.Columns[ColMember].Visible = hasMembers;

        // Hidden columns from settings are applied, except those in FixedCols, which always stay
        // visible. Names no longer present are ignored.
        foreach (string name in _s.HiddenColumns)
            if (_grid.Columns.Contains(name) && !FixedCols.Contains(name))
                _grid.Columns[name].Visible = false;

        // rows: tree (grouped under their assembly) or plain flat list
        _nodesOf.Clear(); _allNodes.Clear();
        int seq = 0;
        // In tree mode every node gets its Seq in SelfAndDescendants order, and only top-level
        // nodes start expanded. Flat mode makes one top-level node per row, skipping StructureOnly
        // rows.
        if (TreeMode)
        {
            foreach (TreeNode n in _data.Root!.SelfAndDescendants())
            {
                n.Expanded = n.Level == 0;
                n.Seq      = seq++;
                _allNodes.Add(n);
            }
        }
        else
        {
            foreach (PartRow r in _data.Rows.Where(r => !r.StructureOnly))
                _allNodes.Add(new TreeNode { Row = r, Level = 0, QtyInParent = r.Qty, Seq = seq++ });
        }

        // _nodesOf maps each PartRow to all of its nodes, because a part used in several places
        // appears more than once in the tree.
        foreach (TreeNode n in _allNodes)
        {
            n.Ticked = n.Row.Selected;
            if (!_nodesOf.TryGetValue(n.Row, out List<TreeNode>? list)) _nodesOf[n.Row] = list = new();
            list.Add(n);
        }

        // Drops a sort column that no longer exists, for example an iPart column on a different
        // document.
        if (_sortCol != null && !_grid.Columns.Contains(_sortCol)) _sortCol = null;  // iPart columns switched off
        PopulateRows();

        _grid.ResumeLayout();

        // select the first visible row so the detail panel shows immediately
        if (_grid.Rows.Count > 0)
        {
            _grid.ClearSelection();
            DataGridViewRow? first = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(g => g.Visible);
            if (first != null)
            {
                first.Selected = true;
                ShowDetails(first.Tag as PartRow);
            }
        }
    }

    // ---------- rows ----------
    // Filter first, then fill rows in display order.
    private void PopulateRows()
    {
        // Remembers the current part before the rows are cleared, so the same part can be
        // reselected afterwards.
        PartRow? anchor = CurrentRow();
        _grid.SuspendLayout();
        _suppress = true;
        _grid.Rows.Clear();
        // Rebuilt on every fill. n.Grid and _nodeOf link each node and its grid row in both
        // directions.
        _nodeOf.Clear();
        foreach (TreeNode n in OrderedNodes())
        {
            int i = _grid.Rows.Add();
            DataGridViewRow g = _grid.Rows[i];
            g.Tag = n.Row;
            n.Grid = g;
            _nodeOf[g] = n;
            FillRowCells(g, n);
        }
        _suppress = false;

        // Header sort cursor/glyphs must match _sortCol.
        foreach (DataGridViewColumn c in _grid.Columns)
            if (c.SortMode == DataGridViewColumnSortMode.Programmatic)
                c.HeaderCell.SortGlyphDirection = c.Name == _sortCol
                    ? (_sortAsc ? SortOrder.Ascending : SortOrder.Descending)
                    : SortOrder.None;

        // Runs after all rows exist. The filter only hides rows, so every node keeps its grid row.
        RefreshAllFormatCells();
        UpdateFormatColumns();
        ApplyFilter();
        _grid.ResumeLayout();

        // Keep the cursor on the part you were working on.
        if (anchor != null)
        {
            // Picks the first visible row that shows the same PartRow.
            DataGridViewRow? g = GridRowsOf(anchor).FirstOrDefault(x => x.Visible);
            if (g != null)
            {
                _grid.ClearSelection();
                g.Selected = true;
                try { _grid.CurrentCell = g.Cells[ColFile]; } catch { /* no selectable cell on that row */ }
            }
        }
    }

    /// <summary>
    /// Flat mode sorts the whole list. Tree mode walks depth-first, placing each node before its
    /// sorted children, so a sort only reorders siblings inside each assembly.
    /// </summary>
    private IEnumerable<TreeNode> OrderedNodes()
    {
        if (!TreeMode)
            return Sort(_allNodes);
        // Walk the tree in sorted document order (assembly, then direct children, …)
        var list = new List<TreeNode>();
        void Walk(TreeNode n)
        {
            list.Add(n);
            foreach (TreeNode ch in Sort(n.Children)) Walk(ch);
        }
        Walk(_data!.Root!);
        return list;
    }

    /// <summary>
    /// With no sort column, nodes come back in original Seq order. Descending negates only the key
    /// comparison, and ties are always broken by ascending Seq, so equal keys keep document order
    /// in both directions.
    /// </summary>
    private IEnumerable<TreeNode> Sort(IEnumerable<TreeNode> nodes)
    {
        if (_sortCol == null) return nodes.OrderBy(n => n.Seq);
        var cmp = Comparer<TreeNode>.Create((a, b) =>
        {
            int c = CompareKeys(SortKey(a), SortKey(b));
            if (!_sortAsc) c = -c;
            return c != 0 ? c : a.Seq.CompareTo(b.Seq);     // stable
        });
        return nodes.OrderBy(n => n, cmp);
    }

    // Sort key per header — numbers numeric, text with the natural comparer.
    private object? SortKey(TreeNode n)
    {
        // Parses with the invariant culture. Text that is not a number gives null, which
        // CompareKeys treats as blank.
        static object? Num(string s)
        {
            double v;
            return double.TryParse(s, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out v) ? (object)v : null;
        }

        PartRow r = n.Row;
        switch (_sortCol)
        {
            case ColType:    return r.TypeText;
            case ColFile:    return r.FileNameNoExt;
            case ColMember:  return r.MemberName;
            case ColPN:      return r.PartNumber;
            case ColMat:     return r.Get(ColMat);
            case ColDesc:    return r.Get(ColDesc);
            case ColRev:     return r.Get("Revision Number");
            case ColThk:     return Num(r.Get("Thickness_mm"));
            // In tree mode this is the quantity within the parent; in flat mode it is the total
            // quantity.
            case ColQty:     return (double)(TreeMode ? n.QtyInParent : r.TotalQty);
            case ColSize:    return Num(r.Get("FlatLength_mm"));
            // Flags sort on their value, not the glyph shown.
            case ColFlatOk:  return r.HasFlat    == null ? "" : (r.HasFlat    == true ? "1" : "0");
            case ColDwg:     return r.CanPdf     ? "1" : "0";
            case ColStatus:  return r.Status ?? "";
        }
        // iPart columns sort by their own value.
        if (_sortCol != null && _sortCol.StartsWith("ip:") && r.IPartCols.TryGetValue(_sortCol.Substring(3), out string? ip))
            return Num(Collector.StripUnits(ip)) ?? ip;
        return "";
    }

    // null or "" = no value; those go below the rest in either direction.
    private int CompareKeys(object? a, object? b)
    {
        // Blank keys always sort last. In ascending order this returns 1 for a blank a. In
        // descending order it returns -1, and Sort's negation turns that back to 1.
        bool aBlank = a == null || a is "", bBlank = b == null || b is "";
        if (aBlank || bBlank)
            return aBlank == bBlank ? 0 : (aBlank ? 1 : -1) * (_sortAsc ? 1 : -1);
        // Two numbers compare numerically; anything else compares as text in natural order.
        if (a is double x && b is double y) return x.CompareTo(y);
        return Natural(Convert.ToString(a) ?? "", Convert.ToString(b) ?? "");
    }

    // Natural order: digit runs compare as numbers ("DWG-2" < "DWG-10"), letters case-insensitively.
    private static int Natural(string x, string y)
    {
        // Digit runs compare without parsing, so long runs cannot overflow. Leading zeros are
        // trimmed, a longer run is larger, and runs of equal length compare ordinally. "2" against
        // "10" gives -1, and "007" against "7" is equal, so the scan continues.
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int a = i, c = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                string ni = x[a..i].TrimStart('0'), nj = y[c..j].TrimStart('0');
                int n = ni.Length != nj.Length ? ni.Length.CompareTo(nj.Length) : string.CompareOrdinal(ni, nj);
                if (n != 0) return n;
                continue;
            }
            int cmp = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
            if (cmp != 0) return cmp;
            i++; j++;
        }
        // When one string runs out first, the shorter remainder goes first, so "AB" sorts before
        // "ABC".
        return (x.Length - i).CompareTo(y.Length - j);
    }

    // ---------- sorting ----------
    private void SortBy(string col)
    {
        if (_busy) return;
        // Commits any pending cell edit before the rows are rebuilt.
        _grid.EndEdit();

        // three states per column: ▲, ▼, original order
        if (_sortCol != col) { _sortCol = col; _sortAsc = true; }
        else if (_sortAsc)    _sortAsc = false;
        else                  _sortCol = null;

        PopulateRows();
        string by = _sortCol == null ? "original order" : _grid.Columns[_sortCol].HeaderText + (_sortAsc ? " ▲" : " ▼");
        _stMsg.Text = "Sorted: " + by + (TreeMode && _sortCol != null ? " (inside each assembly)" : "");
    }

    /// <summary>
    /// Tree mode needs both the setting and a collected root node; otherwise the flat list is used.
    /// </summary>
    private bool TreeMode
        => _s.TreeView && _data?.Root != null;

    /// <summary>
    /// Returns null for a null row or for a row that is not in the current fill.
    /// </summary>
    private TreeNode? NodeOf(DataGridViewRow? g)
        => g != null && _nodeOf.TryGetValue(g, out TreeNode? n) ? n : null;

    // All grid rows showing this PartRow (same part referenced twice in a tree)
    private IEnumerable<DataGridViewRow> GridRowsOf(PartRow r)
        => _nodesOf.TryGetValue(r, out List<TreeNode>? l) ? l.Select(n => (DataGridViewRow)n.Grid!) : Enumerable.Empty<DataGridViewRow>();
}
