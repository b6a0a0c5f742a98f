/*
 * Fills and refreshes the job grid from the part tree, and carries edits made in the grid back to
 * the rows and nodes. In tree mode every grid row is a node, with a quantity in its parent, and
 * totals are recomputed from the root after each change; in flat mode the quantity is the row
 * total, with an optional override. Quantity edits are also written to `_qty`, which holds
 * separate tree and flat maps and is saved after each change. Code that writes check cells sets
 * `_suppress` and restores its earlier value afterwards, so nested refreshes keep the outer state.
 * Filtering, expanding and ticking all end in `UpdateCounts`, which sets the status text and the
 * export button.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

namespace InvExport;

/// <summary>The whole job sheet: every occurrence of the assembly, the formats to
/// make for each one, one export.</summary>
public partial class MainForm : Form
{
    /// <summary>
    /// Writes every cell of one grid row from its node and the node's row. PN, description and
    /// iPart cells are editable only when `Renamer.CanRename` returns null.
    /// </summary>
    void FillRowCells(DataGridViewRow gr, TreeNode n)
    {
        var r = n.Row;
        gr.Cells[ColSel].Value = n.Ticked;
        gr.Cells[ColType].Value = r.TypeText;
        gr.Cells[ColType].ToolTipText = r.TypeText;
        gr.Cells[ColFile].Value = Path.GetFileNameWithoutExtension(r.ModelPath);
        gr.Cells[ColFile].ToolTipText = r.ModelPath + (n.Children.Count > 0 ? "\nClick ▸ / ▾ (or ← →) to collapse / expand" : "");
        gr.Cells[ColMember].Value = r.MemberName;
        gr.Cells[ColPN].Value = r.Get("Part Number");
        gr.Cells[ColRev].Value = r.Get("Revision Number");
        gr.Cells[ColDesc].Value = r.Get(ColDesc);
        bool editable = Renamer.CanRename(r) == null;
        gr.Cells[ColPN].ReadOnly = !editable;
        // `&&` binds tighter than `||`. The cell is read-only when renaming is blocked, or when an
        // iPart has no table column whose name starts with the description column name.
        gr.Cells[ColDesc].ReadOnly = !editable || r.IsIPart && !r.IPartColIndex.Keys.Any(k => k.StartsWith(ColDesc, StringComparison.OrdinalIgnoreCase));
        if (r.IsIPart)
            gr.Cells[ColDesc].ToolTipText = gr.Cells[ColDesc].ReadOnly ? "Same for all members (not an iPart table column)" : "";
        gr.Cells[ColMat].Value = r.Get(ColMat);
        gr.Cells[ColThk].Value = r.ThicknessText;
        gr.Cells[ColSize].Value = r.FlatSize;
        if (r.IsSheetMetal)
        {
            // A null `HasFlat` gives false here, so an unchecked iPart member shows "?" in the
            // warning colour.
            bool ok = r.HasFlat.GetValueOrDefault();
            gr.Cells[ColFlatOk].Value = r.HasFlat is null ? "?" : ok ? "✔" : "⚠";
            gr.Cells[ColFlatOk].Style.ForeColor = ok ? Ui.Ok : Ui.Warn;
            gr.Cells[ColFlatOk].ToolTipText = r.HasFlat is null
                ? "iPart member — flat pattern is checked during export"
                : ok ? "Flat pattern exists" : "No flat pattern yet — it will be created automatically during export.\nCheck it afterwards (Open model).";
        }
        SetQtyCell(gr, n);
        gr.Cells[ColQty].ReadOnly = false;
        // Structure-only rows show an empty cell instead of the dash, so they are not marked as
        // missing a drawing.
        gr.Cells[ColDwg].Value = r.CanPdf ? "✔" : r.StructureOnly ? "" : "—";
        gr.Cells[ColDwg].Style.ForeColor = r.CanPdf ? Ui.Ok : Ui.TextMuted;
        gr.Cells[ColDwg].ToolTipText = r.CanPdf ? r.DrawingPath : "No drawing found. Right-click → Choose drawing…";
        gr.Cells[ColStatus].Value = r.Status;
        // Each iPart table column has its own grid column, named with the "ip:" prefix. Members
        // without a value get an empty cell.
        foreach (string col in _data.IPartColumns)
        {
            var cell = gr.Cells["ip:" + col];
            cell.Value = r.IPartCols.TryGetValue(col, out var v) ? v : "";
            bool canEdit = editable && r.IPartColIndex.ContainsKey(col);
            cell.ReadOnly = !canEdit;
            cell.ToolTipText = canEdit ? "Double-click to change this cell of the iPart table" : "";
        }
        if (r.Kind == RowKind.Assembly) gr.DefaultCellStyle.Font = Ui.BodyBold;
        gr.DefaultCellStyle.ForeColor = n.Ticked ? Color.Empty : Ui.TextMuted;
    }

    /// <summary>
    /// Tree mode: the top row shows the number of sets, at least 1, and other rows show the
    /// quantity in their parent. Flat mode shows `TotalQty`. Either way the cell is styled as
    /// edited when the value differs from the model.
    /// </summary>
    void SetQtyCell(DataGridViewRow gr, TreeNode n)
    {
        var r = n.Row;
        if (TreeMode)
        {
            gr.Cells[ColQty].Value = n.Level == 0 ? Math.Max(1, r.Mult) : n.QtyInParent;
            gr.Cells[ColQty].ToolTipText = n.Level == 0
                ? "Number of sets (same as Sets × in the toolbar). Type to change."
                : $"{n.QtyInParent} in {Path.GetFileNameWithoutExtension(n.Parent.Row.ModelPath)}\nTotal in the job: {r.TotalQty}\nType a number to change (export / parts list only — the model is not changed).";
            MarkEdited(gr.Cells[ColQty], n.QtyEdited);
            return;
        }
        gr.Cells[ColQty].Value = r.TotalQty;
        gr.Cells[ColQty].ToolTipText = (r.Mult > 1 ? $"{r.Qty} × {r.Mult} sets\n" : "") + "Type a number to change (export / parts list only).";
        MarkEdited(gr.Cells[ColQty], r.QtyOverride.HasValue);
    }

    static readonly Font EditedFont = new(Ui.Body, FontStyle.Italic);   // one font for every changed cell

    static void MarkEdited(DataGridViewCell c, bool edited)
    {
        c.Style.Font = edited ? EditedFont : null;
        c.Style.ForeColor = edited ? Ui.Accent : Color.Empty;
    }

    void RefreshQtyCells()
    {
        foreach (DataGridViewRow gr in _grid.Rows)
            if (NodeOf(gr) is { } n) SetQtyCell(gr, n);
    }

    /// <summary>
    /// Stores a typed quantity. On the top tree row it only sets the sets box. For example, 0
    /// becomes 1 and 20000 becomes 9999.
    /// </summary>
    void ApplyQty(TreeNode n, int q)
    {
        if (TreeMode)
        {
            if (n.Level == 0) { _mult.Value = Math.Clamp(q, 1, 9999); return; }
            // A negative `ModelQty` means no model value has been recorded yet. The first edit
            // keeps the original quantity, so a later reset, or typing the same number, can
            // restore it.
            if (n.ModelQty < 0) n.ModelQty = n.QtyInParent;
            n.QtyInParent = q;
            n.QtyEdited = q != n.ModelQty;
            if (_qty != null)
            {
                if (n.QtyEdited) _qty.Tree[QtyStore.Key(n)] = q;
                else _qty.Tree.Remove(QtyStore.Key(n));
                // A tree edit takes priority over the flat overrides of this branch. It removes
                // them from the store and, below, from the rows, so that `ComputeTotals` derives
                // totals from the tree quantities alone.
                foreach (var d in n.SelfAndDescendants()) _qty.Flat.Remove(QtyStore.Key(d.Row));
            }
            foreach (var d in n.SelfAndDescendants()) d.Row.QtyOverride = null;
            Collector.ComputeTotals(_data.Root, _data);
        }
        else
        {
            // A value equal to the model total counts as no override. For example, with Qty 2 and
            // Mult 3, typing 6 removes the override and typing 7 stores 7.
            bool fromModel = q == n.Row.Qty * Math.Max(1, n.Row.Mult);
            n.Row.QtyOverride = fromModel ? null : q;
            if (_qty != null)
            {
                if (fromModel) _qty.Flat.Remove(QtyStore.Key(n.Row));
                else _qty.Flat[QtyStore.Key(n.Row)] = q;
            }
        }
        _qty?.Save();
    }

    /// <summary>
    /// Undoes the quantity edits on the given nodes, both tree edits and flat overrides, and
    /// recomputes the totals once at the end. A node that had both kinds of edit adds 2 to the
    /// count in the message.
    /// </summary>
    void ResetQty(IEnumerable<TreeNode> nodes)
    {
        int count = 0;
        foreach (var n in nodes)
        {
            if (TreeMode && n.Parent != null)
            {
                // Only a node whose model value was recorded can be restored. Its stored entry is
                // removed in any case.
                if (n.QtyEdited && n.ModelQty >= 0)
                {
                    n.QtyInParent = n.ModelQty;
                    n.QtyEdited = false;
                    count++;
                }
                _qty?.Tree.Remove(QtyStore.Key(n));
            }
            if (n.Row.QtyOverride.HasValue)
            {
                n.Row.QtyOverride = null;
                count++;
            }
            _qty?.Flat.Remove(QtyStore.Key(n.Row));
        }
        if (TreeMode) Collector.ComputeTotals(_data.Root, _data);
        _qty?.Save();
        RefreshQtyCells();
        UpdateCounts();
        _stMsg.Text = count != 0
            ? $"{count} quantit{(count == 1 ? "y" : "ies")} reset to the model."
            : "These quantities already come from the model.";
    }

    /// <summary>
    /// Checks the typed text for a whole number from 0 to 99999. On failure it rewrites the cell
    /// from the model state, so the rejected text does not stay in the grid.
    /// </summary>
    void EndEditQty(DataGridViewRow gr, TreeNode n)
    {
        if (!int.TryParse(Convert.ToString(gr.Cells[ColQty].Value)?.Trim() ?? "", out int q) || q < 0 || q > 99999)
        {
            Guide.Info(this, "Quantity must be a whole number", "For example 4. The previous value was restored.");
            SetQtyCell(gr, n);
            return;
        }
        ApplyQty(n, q);
        RefreshQtyCells();
        ShowDetails(n.Row);
        UpdateCounts();
        _stMsg.Text = $"Quantity of {Path.GetFileNameWithoutExtension(n.Row.ModelPath)} set to {q}" + (TreeMode && n.Level > 0 ? $" (total {n.Row.TotalQty})" : "");
    }

    /// <summary>
    /// Expands the selection into the selected nodes plus all of their descendants. The set keeps a
    /// node once even when the node and one of its ancestors are both selected.
    /// </summary>
    List<TreeNode> SelectedNodesDeep()
    {
        var set = new HashSet<TreeNode>();
        foreach (DataGridViewRow gr in _grid.SelectedRows)
            if (NodeOf(gr) is { } n)
                foreach (var d in n.SelfAndDescendants()) set.Add(d);
        return set.ToList();
    }

    /// <summary>
    /// Sets one format flag on the distinct rows under the selection. Rows that cannot produce that
    /// format are skipped. The default branch of the filter uses `CanDxf`, which covers both the
    /// DXF and the bend-line columns.
    /// </summary>
    void BulkFormat(string col, bool v)
    {
        if (_busy) return;
        var rows = SelectedNodesDeep().Select(n => n.Row).Distinct()
            .Where(r => col switch { ColPdf => r.CanPdf, ColStep => r.CanStep, ColFlat => r.CanFlat, _ => r.CanDxf })
            .ToList();
        foreach (var r in rows)
        {
            switch (col)
            {
                case ColPdf: r.Pdf = v; break;
                case ColStep: r.Step = v; break;
                case ColDxf: r.Dxf = v; break;
                case ColFlat: r.FlatStep = v; break;
                // Bend stays null when the value matches the global `DxfBendLines` setting, so the
                // row keeps following the setting. It becomes an explicit value only when the two
                // differ.
                case ColBend: r.Bend = v != _s.DxfBendLines ? v : null; break;
            }
        }
        RefreshAllFormatCells();
        UpdateCounts();
        string label = col switch
        {
            ColPdf => ColPdf,
            ColStep => ColStep,
            ColDxf => _cbDxf.Text,
            ColFlat => "Flat STEP",
            _ => "Bend lines"
        };
        _stMsg.Text = rows.Count != 0
            ? $"{label} {(v ? "on" : "off")} for {rows.Count} file(s)."
            : label + " does not apply to the selected rows.";
    }

    /// <summary>
    /// Unlike `BulkFormat`, this sets no capability filter. Bend lines are left as they are.
    /// </summary>
    void BulkAllFormatsOff()
    {
        var rows = SelectedNodesDeep().Select(n => n.Row).Distinct().ToList();
        foreach (var r in rows)
            r.Pdf = r.Dxf = r.Step = r.FlatStep = false;
        RefreshAllFormatCells();
        UpdateCounts();
        _stMsg.Text = $"All formats off for {rows.Count} file(s).";
    }

    /// <summary>
    /// Applies one quantity to each selected row. The prompt starts with the quantity cell of the
    /// first selected node. In tree mode a top-level row sets the sets box.
    /// </summary>
    void BulkQty()
    {
        var nodes = _grid.SelectedRows.Cast<DataGridViewRow>().Select(NodeOf).Where(n => n != null).ToList();
        if (nodes.Count == 0) return;
        string current = Convert.ToString(((DataGridViewRow)nodes[0].Grid).Cells[ColQty].Value);
        using var dlg = new PromptDialog("Set quantity",
            TreeMode ? $"Quantity in the parent assembly for {nodes.Count} row(s):" : $"Quantity for {nodes.Count} row(s):",
            current);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (!int.TryParse(dlg.Value, out int q) || q < 0 || q > 99999)
        {
            Guide.Info(this, "Quantity must be a whole number", "For example 4.");
            return;
        }
        foreach (var n in nodes) ApplyQty(n, q);
        RefreshQtyCells();
        UpdateCounts();
        _stMsg.Text = $"Quantity {q} set for {nodes.Count} row(s).";
    }

    void RefreshAllFormatCells()
    {
        bool was = _suppress;
        _suppress = true;
        foreach (DataGridViewRow gr in _grid.Rows) RefreshFormatCells(gr);
        _suppress = was;
    }

    void RefreshFormatCells(DataGridViewRow gr)
    {
        // The row's `Tag` must hold its `PartRow`. `NodeOf` may return null, and then the row is
        // treated as a plain part.
        var r = (PartRow)gr.Tag;
        var n = NodeOf(gr);
        bool was = _suppress;
        _suppress = true;
        SetFmt(gr.Cells[ColPdf], r.CanPdf, r.Pdf, "No drawing found — right-click → Choose drawing…");
        SetFmt(gr.Cells[ColStep], r.CanStep, r.Step, r.StructureOnly ? "Sub-assemblies are not included (Include menu)" : "");
        // An assembly that cannot make a DXF itself shows summary cells for the distinct sheet
        // metal rows below it.
        if (n != null && n.Children.Count > 0 && !r.CanDxf)
        {
            // An assembly row stands for the sheet metal parts inside it.
            var inner = n.Descendants().Where(d => d.Row.CanDxf).Select(d => d.Row).Distinct().ToList();
            SetGroup(gr.Cells[ColDxf], inner, x => x.Dxf, "DXF of every sheet metal part inside this assembly");
            SetGroup(gr.Cells[ColFlat], inner, x => x.FlatStep, "Flat STEP of every sheet metal part inside this assembly");
            SetGroup(gr.Cells[ColBend], inner, x => x.Bend ?? _s.DxfBendLines, "Bend lines for every sheet metal part inside this assembly");
        }
        else
        {
            SetFmt(gr.Cells[ColDxf], r.CanDxf, r.Dxf, "Only for sheet metal parts");
            SetFmt(gr.Cells[ColBend], r.CanDxf, r.Bend ?? _s.DxfBendLines, "Only for sheet metal parts");
            SetFmt(gr.Cells[ColFlat], r.CanFlat, r.FlatStep, "Only for sheet metal parts");
        }
        _suppress = was;
    }

    /// <summary>
    /// The cell is ticked only when every row is ticked. For example, 3 of 5 ticked shows unticked
    /// with "(3 of 5 ticked)". An empty list gives an unticked, read-only cell.
    /// </summary>
    static void SetGroup(DataGridViewCell c, List<PartRow> rows, Func<PartRow, bool> get, string tip)
    {
        bool any = rows.Count > 0;
        c.Value = any && rows.All(get);
        c.ReadOnly = !any;
        c.ToolTipText = any ? tip + $" ({rows.Count(get)} of {rows.Count} ticked)" : "No sheet metal parts inside";
    }

    /// <summary>
    /// Ticks or unticks the node, and by default its whole branch. Each node that has a grid row is
    /// repainted, and the cell writes run under `_suppress`.
    /// </summary>
    void SetTick(TreeNode n, bool v, bool cascade = true)
    {
        IEnumerable<TreeNode> nodes = cascade ? n.SelfAndDescendants() : new[] { n };
        foreach (var t in nodes)
        {
            t.Ticked = v;
            if (t.Grid is DataGridViewRow gr)
            {
                bool was = _suppress;
                _suppress = true;
                gr.Cells[ColSel].Value = v;
                gr.DefaultCellStyle.ForeColor = v ? Color.Empty : Ui.TextMuted;
                _suppress = was;
            }
        }
    }

    /// <summary>
    /// Each key in `_nodesOf` becomes selected when at least one of its nodes is ticked.
    /// </summary>
    void SyncSelected()
    {
        foreach (var kv in _nodesOf)
            kv.Key.Selected = kv.Value.Any(n => n.Ticked);
    }

    /// <summary>
    /// A null `expand` toggles the node. Leaves and null nodes are ignored. After filtering, the
    /// node's row is selected if it is visible, and the file column is repainted.
    /// </summary>
    void ToggleExpand(TreeNode n, bool? expand = null)
    {
        if (n == null || n.Children.Count == 0) return;
        n.Expanded = expand ?? !n.Expanded;
        ApplyFilter();
        if (n.Grid is DataGridViewRow gr && gr.Visible) { _grid.ClearSelection(); gr.Selected = true; _grid.CurrentCell = gr.Cells[ColFile]; }
        _grid.InvalidateColumn(_grid.Columns[ColFile].Index);
    }

    void ExpandAll(bool expand, int maxLevel = int.MaxValue)
    {
        if (!TreeMode) return;
        foreach (var n in _data.Root.SelfAndDescendants())
            n.Expanded = n.Level == 0 || expand && n.Level < maxLevel;
        ApplyFilter();
        _grid.Invalidate();
    }

    /// <summary>
    /// For example, a node at level 2 starts its text at 4 + 36 = 40 px.
    /// </summary>
    static int Indent(TreeNode n) => 4 + n.Level * 18;   // px where the cell text starts

    /// <summary>
    /// Text columns are read-only by default, so cells that should be editable are opened one by
    /// one in `FillRowCells`.
    /// </summary>
    DataGridViewColumn AddText(string name, string header, int width, DataGridViewContentAlignment align = DataGridViewContentAlignment.MiddleLeft)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            Width = width,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.Programmatic,
            MinimumWidth = 30
        };
        c.DefaultCellStyle.Alignment = align;
        _grid.Columns.Add(c);
        return c;
    }

    void AddCheck(string name, string header, int width, string tip)
    {
        var c = new DataGridViewCheckBoxColumn
        {
            Name = name,
            HeaderText = header,
            Width = width,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            MinimumWidth = 30,
            FlatStyle = FlatStyle.Standard
        };
        c.HeaderCell.ToolTipText = tip;
        c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.Columns.Add(c);
    }

    /// <summary>
    /// The non-short-circuit `&amp;` still gives an unticked cell when the format does not apply,
    /// even if the row's flag is set.
    /// </summary>
    static void SetFmt(DataGridViewCell c, bool can, bool val, string naTip)
    {
        c.Value = can & val;
        c.ReadOnly = !can;
        c.ToolTipText = can ? "" : naTip;
    }

    /// <summary>
    /// Does nothing before the columns exist. The bend column is shown only for DXF without a
    /// custom DXF setting.
    /// </summary>
    void UpdateFormatColumns()
    {
        if (_grid.Columns.Count == 0) return;
        _grid.Columns[ColPdf].Visible = _cbPdf.Checked;
        _grid.Columns[ColDxf].Visible = _cbDxf.Checked;
        _grid.Columns[ColBend].Visible = _cbDxf.Checked && string.IsNullOrWhiteSpace(_s.DxfCustom);
        _grid.Columns[ColStep].Visible = _cbStep.Checked;
        _grid.Columns[ColFlat].Visible = _cbFlat.Checked;
    }

    /// <summary>
    /// Copies the sets value to every row, then rewrites the quantity cells so that totals and
    /// tooltips match.
    /// </summary>
    void UpdateMultiplier()
    {
        if (_data == null) return;
        foreach (var r in _data.Rows) r.Mult = (int)_mult.Value;
        foreach (DataGridViewRow gr in _grid.Rows)
            if (NodeOf(gr) is { } n) SetQtyCell(gr, n);
    }

    /// <summary>
    /// Runs two passes. The first sets `InScope` on every node. The second needs it done for all
    /// rows, because in tree mode a row stays visible when any of its descendants matches.
    /// </summary>
    void ApplyFilter()
    {
        if (_data == null) { UpdateCounts(); return; }
        string f = _search.Text.Trim();
        int mode = _show.SelectedIndex;
        bool filtering = f != "" || mode != 0;

        // Clears the current cell first, because `DataGridView` refuses to hide the row that holds
        // it.
        _grid.CurrentCell = null;
        foreach (DataGridViewRow grow in _grid.Rows)
            if (NodeOf(grow) is { } fn)
                fn.InScope = MatchesFilter(grow, fn.Row, f, mode);

        int shown = 0;
        bool tree = TreeMode;
        foreach (DataGridViewRow grow in _grid.Rows)
        {
            bool vis;
            if (!tree || NodeOf(grow) is not { } n)
            {
                vis = NodeOf(grow) is null || NodeOf(grow)!.InScope;   // rows without a node stay visible
            }
            else if (filtering)
            {
                // Show every row that matches, plus the branches leading to it, so the match can be seen in place.
                vis = n.InScope || n.Descendants().Any(d => d.InScope);
            }
            else
            {
                // Without a filter, a tree row is visible only if all of its ancestors are
                // expanded.
                vis = true;
                for (var a = n.Parent; a != null; a = a.Parent)
                    if (!a.Expanded) { vis = false; break; }
            }
            if (grow.Visible != vis) grow.Visible = vis;
            if (vis) shown++;
        }
        if (shown == 0 && _grid.Rows.Count > 0)
            ShowOverlay("No rows match", "Nothing matches the search text or the 'Show' filter.", "Clear filter", () => { _search.Text = ""; _show.SelectedIndex = 0; });
        else if (_grid.Rows.Count > 0) HideOverlay();
        UpdateCounts();
    }

    // The Show box (0 all, 1 sheet metal, 2 other parts, 3 assemblies) and the search text, matched without case against the visible cells.
    bool MatchesFilter(DataGridViewRow row, PartRow r, string text, int mode)
    {
        // Mode 2 keeps parts that are neither assemblies nor sheet metal.
        bool kind = mode switch
        {
            1 => r.IsSheetMetal,
            2 => r.Kind != RowKind.Assembly && !r.IsSheetMetal,
            3 => r.Kind == RowKind.Assembly,
            _ => true,
        };
        // Searches only the columns that are shown, using the cell values as text.
        return kind && (text == "" || row.Cells.Cast<DataGridViewCell>().Any(c => c.OwningColumn.Visible
            && (Convert.ToString(c.Value) ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0));
    }

    /// <summary>
    /// The export list holds ticked, in-scope nodes, leaving out structure-only rows. `Distinct`
    /// keeps a part that occurs in several places once.
    /// </summary>
    List<PartRow> TickedRows() =>
        _nodeOf.Values.Where(n => n.Ticked && n.InScope && !n.Row.StructureOnly)
                      .Select(n => n.Row).Distinct().ToList();

    IEnumerable<PartRow> VisibleTicked() => TickedRows();

    /// <summary>
    /// A format counts only when both the row and the matching toolbar box are on. PDF, DXF and
    /// flat STEP also need the row's capability.
    /// </summary>
    Formats EffectiveFormats(PartRow r) =>
        new Formats(r.Pdf && _cbPdf.Checked && r.CanPdf,
                    r.Dxf && _cbDxf.Checked && r.CanDxf,
                    r.Step && _cbStep.Checked,
                    r.FlatStep && _cbFlat.Checked && r.CanFlat);

    /// <summary>
    /// Updates the status counts and the number of output files.
    /// </summary>
    void UpdateCounts()
    {
        if (_data == null) { _stCount.Text = "No document"; _exportCount.Text = ""; _btnExport.Enabled = false; return; }
        var ticked = TickedRows();
        var shown = _nodeOf.Values.Where(n => n.InScope && !n.Row.StructureOnly).Select(n => n.Row).Distinct().ToList();
        int total = _data.Rows.Count(r => !r.StructureOnly);
        _stCount.Text = $"{ticked.Count} of {shown.Count} files ticked" + (shown.Count == total ? "" : $" ({total} total)");
        // The count is one per effective format per ticked row, plus one parts list when it is on
        // and at least one row is ticked. For example, 3 rows with PDF and DXF plus a list give 7.
        int n = ticked.Sum(r => { var f = EffectiveFormats(r); return (f.Pdf ? 1 : 0) + (f.Dxf ? 1 : 0) + (f.Step ? 1 : 0) + (f.Flat ? 1 : 0); }) + (_cbList.Checked && ticked.Count > 0 ? 1 : 0);
        _exportCount.Text = n == 0 ? "nothing ticked" : (n == 1 ? "1 file will be created" : $"{n} files will be created");
        if (n > 10 && !License.IsPro) _exportCount.Text += $"\nLite: max {10} per export";
        // The button stays enabled while `_busy` is set, even when nothing is ticked.
        _btnExport.Enabled = _busy || n > 0;
    }
}
