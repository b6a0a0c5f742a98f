/*
 * Renames parts shown in the grid, either the current row through a dialog or every selected row
 * to its cleaned part number, then rereads the affected grid rows and reports the outcome. The
 * batch rename runs in two passes: it works out a target name and any blocking reason per row,
 * shows that list for confirmation, and then renames only the rows without a reason. Errors are
 * collected per file rather than stopping the batch. SaveAllChanges saves only when an open
 * document backing a grid row is unsaved, then clears the edited-cell styling. The file also holds
 * form event handlers, the detail-panel row builder and a document-type sort key.
 */
using System.Drawing;

namespace InvExport;

public partial class MainForm : Form
{
    // ---------- renaming / saving ----------
    private void RenameCurrent()
    {
        var gridRow = _grid.CurrentRow;
        // Does nothing while busy or when the current row carries no PartRow.
        if (_busy || gridRow?.Tag is not PartRow r) return;
        string why = Renamer.CanRename(r);
        if (why != null) { Guide.Info(this, "This row can't be renamed here", why); return; }
        // iPart rows need the IPart licence feature before the dialog even opens.
        if (r.IsIPart && !License.Require(this, Feature.IPart)) return;
        using var dlg = new RenameDialog(r);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var ren = new Renamer(_app);
        var done = new List<string>();
        Cursor = Cursors.WaitCursor;
        try
        {
            // iPart members get file name and part number in one RenameMember call, while other
            // rows write Part Number only when it actually changed.
            if (r.IsIPart)
                done.AddRange(ren.RenameMember(r, dlg.NewFileName, dlg.NewPartNumber));
            else if (dlg.NewPartNumber != r.Get("Part Number"))
            {
                ren.SetProperty(r, "Part Number", dlg.NewPartNumber);
                done.Add("Part number → " + dlg.NewPartNumber);
            }
            // A changed file name goes through RenameFile. Otherwise, if only the part number
            // changed, the model document is saved here, and a failed save is swallowed so the
            // property change is still reported.
            if (!r.IsIPart && !string.Equals(dlg.NewFileName, r.FileNameNoExt, StringComparison.Ordinal))
                done.AddRange(ren.RenameFile(r, dlg.NewFileName, dlg.RenameDrawing, dlg.DeleteOld));
            else if (done.Count > 0)
                try { _app.Documents.ItemByName[r.ModelPath].Save2(); done.Add("saved " + System.IO.Path.GetFileName(r.ModelPath)); } catch { }
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            // A FriendlyException brings its own hint, and any other exception gets the generic
            // read-only or locked-file hint. Returning here skips the row refresh.
            string hint = (ex is FriendlyException f) ? f.Hint : "Check that the file isn't read-only or open by someone else, then try again.";
            Guide.Problem(this, "Rename failed", ex.Message, hint);
            return;
        }
        finally { Cursor = Cursors.Default; }
        // gridRow can't be null here because the pattern match at the top succeeded.
        RefreshRow(gridRow!);
        if (done.Count > 0) Guide.Info(this, "Renamed", string.Join("\n", done));
    }

    private void RenameSelectedToPartNumber()
    {
        if (_busy) return;
        // Ordering by grid index makes the confirmation list and the rename order follow the grid
        // top to bottom, not the click order.
        var gridRows = _grid.SelectedRows.Cast<DataGridViewRow>()
                            .Where(g => g.Tag is PartRow)
                            .OrderBy(g => g.Index).ToList();
        if (gridRows.Count == 0)
        { Guide.Info(this, "Select rows first", "Select the rows to rename (Ctrl / Shift + click), then use this command again."); return; }
        if (gridRows.Any(g => ((PartRow)g.Tag!).IsIPart) && !License.Require(this, Feature.IPart)) return;
        var targets = new List<(PartRow row, string name, string? error)>();       // computed here, shown, then executed
        // iPart keys are factory path plus name, so the same member name in two factories is
        // allowed. File keys are full new paths, so if two rows in one folder both clean to "A-1",
        // the second gets the "already exists" error.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);          // factory files + member names being assigned now
        foreach (var gr in gridRows)
        {
            var r = (PartRow)gr.Tag!;
            string name = Naming.CleanFileName(r.Get("Part Number"));
            string? err = Renamer.CanRename(r);
            // Each check runs only while err is still null, so a row keeps only its first reason.
            if (err == null && name == "") err = "no part number";
            if (r.IsIPart)
            {
                if (err == null && name.Equals(r.MemberName, StringComparison.OrdinalIgnoreCase)) err = "member already named like that";
                if (err == null && !used.Add(r.FactoryPath + "|" + name)) err = "duplicate member name";
            }
            else
            {
                if (err == null && name.Equals(r.FileNameNoExt, StringComparison.OrdinalIgnoreCase)) err = "already named like that";
                string newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(r.ModelPath) ?? "",
                                                        name + System.IO.Path.GetExtension(r.ModelPath));
                // The disk check comes first, so a path that already exists is never added to
                // used.
                if (err == null && (System.IO.File.Exists(newPath) || !used.Add(newPath))) err = "a file with this name already exists";
            }
            // Any reason longer than 60 characters is replaced by this fixed short text.
            if (err != null && err.Length > 60) err = "can't be renamed here (iPart / Content Center)";
            targets.Add((r, name, err));
        }
        using var dlg = new BatchRenameDialog(targets);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        var ren = new Renamer(_app);
        int ok = 0;
        var failed = new List<string>();
        Cursor = Cursors.WaitCursor;
        try
        {
            foreach (var (r, name, err) in targets)
            {
                // Rows rejected in the first pass are skipped, and each rename has its own catch
                // so one failure doesn't stop the rest.
                if (err != null) continue;
                _stMsg.Text = "Renaming " + System.IO.Path.GetFileName(r.ModelPath) + "…";
                // Forces the status bar to repaint while this loop blocks the UI thread.
                _status.Refresh();
                try
                {
                    // Only the member name is passed for iParts, and the part number argument is
                    // null.
                    if (r.IsIPart) ren.RenameMember(r, name, null);
                    else ren.RenameFile(r, name, dlg.RenameDrawing, dlg.DeleteOld);
                    ok++;
                }
                catch (Exception ex) { failed.Add(System.IO.Path.GetFileName(r.ModelPath) + ": " + ex.Message); }
            }
        }
        finally { Cursor = Cursors.Default; }
        // Every selected row is refreshed, including skipped and failed ones.
        foreach (var gr in gridRows) RefreshRow(gr);
        _stMsg.Text = $"{ok} file(s) renamed.";
        if (failed.Count > 0)
            Guide.Problem(this, $"{ok} renamed, {failed.Count} failed",
                          string.Join("\n", failed.Take(15)),
                          "Usually the file is read-only (Vault) or open by another user. Fix that and run the command again for the remaining rows.");
        else Guide.Info(this, $"{ok} file(s) renamed", "Open assemblies and drawings were updated and saved.");
    }

    /// <summary>
    /// Copies current values from the PartRow back into the cells and redraws the detail panel.
    /// </summary>
    private void RefreshRow(DataGridViewRow gr)
    {
        if (gr.Tag is not PartRow r) return;
        gr.Cells[ColFile].Value = System.IO.Path.GetFileNameWithoutExtension(r.ModelPath);
        gr.Cells[ColFile].ToolTipText = r.ModelPath;
        gr.Cells[ColPN].Value = r.Get("Part Number");
        gr.Cells[ColDesc].Value = r.Get(ColDesc);
        gr.Cells[ColMember].Value = r.MemberName;
        if (_data != null)
            foreach (var col in _data.IPartColumns)
                if (r.IPartCols.TryGetValue(col, out var val))
                    gr.Cells["ip:" + col].Value = val;
        // The drawing tooltip is replaced only when CanPdf is true, and otherwise keeps its old
        // text.
        gr.Cells[ColDwg].ToolTipText = r.CanPdf ? r.DrawingPath : gr.Cells[ColDwg].ToolTipText;
        ShowDetails(r);
    }

    private void SaveAllChanges()
    {
        if (_busy || _data == null) return;
        // Casts every row's Tag, so each grid row must carry a PartRow.
        var allRows = _grid.Rows.Cast<DataGridViewRow>().Select(g => (PartRow)g.Tag!).ToList();
        bool dirty = false;                                            // only bother when something's unsaved
        try
        {
            var docs = _app.Documents;
            // Model paths and non-empty factory paths are matched case-insensitively against open
            // documents.
            var files = new HashSet<string>(allRows.Select(r => r.ModelPath).Concat(allRows.Where(r => r.FactoryPath != "").Select(r => r.FactoryPath)), StringComparer.OrdinalIgnoreCase);
            // Inventor collections are 1-based. The loop stops at the first unsaved match and
            // skips documents that throw, and an outer failure leaves dirty false.
            for (int i = 1; i <= docs.Count; i++)
            {
                try
                {
                    var d = docs[i];
                    if (files.Contains(d.FullFileName) && d.Dirty) { dirty = true; break; }
                }
                catch { }
            }
        }
        catch { }
        if (!dirty) { _stMsg.Text = "Nothing to save — all files are up to date."; return; }
        // If saving is declined or fails, the unsaved styling stays.
        if (!EnsureSaved(allRows, false)) return;
        // ToList takes the column names before the styles change. Part Number, description and
        // "ip:" columns are the ones marked as edited.
        foreach (DataGridViewRow gr in _grid.Rows)                     // reset the "unsaved" look
            foreach (var n in gr.Cells.Cast<DataGridViewCell>().Select(c => c.OwningColumn.Name).Where(n => n == ColPN || n == ColDesc || n.StartsWith("ip:")).ToList())
            { gr.Cells[n].Style.Font = null; gr.Cells[n].Style.ForeColor = Color.Empty; gr.Cells[n].ToolTipText = ""; }
        _stMsg.Text = "All changes saved.";
    }

    private static Icon? MakeFormIcon()
    {
        try
        {
            // render the glyph to a bitmap and take its icon
            using var bmp = Ui.Glyph("\uEDE1", Ui.Accent, 32);
            // Any failure building the icon yields null.
            return Icon.FromHandle(bmp.GetHicon());
        }
        catch { return null; }
    }

    private static readonly HashSet<string> CheckCols = new() { ColSel, ColPdf, ColDxf, ColBend, ColStep, ColFlat };
    private static readonly HashSet<string> FixedCols = new() { ColSel, ColType, ColFile, ColStatus };

    // ---------- events ----------
    private void OnFormShown(object? sender, EventArgs e)
    {
        try
        {
            _split.Panel2MinSize = 240;
            // Aims for a roughly 300 px details pane with at least 400 px for the grid. A distance
            // the current width can't satisfy throws, and that is ignored.
            _split.SplitterDistance = Math.Max(400, _split.Width - 300);
        }
        catch { }
        _split.Panel2Collapsed = !_s.ShowDetails;
    }

    private void OnSettingChanged(object? sender, EventArgs e)
    {
        // Changes raised while busy or while loading are neither read back nor saved.
        if (_busy || _loading) return;
        UiToSettings();
        _s.Save();
    }

    private void AddDetail(string key, string value, Color? color = null)
    {
        // Empty or null values add nothing, so the panel lists only fields that have a value.
        if (string.IsNullOrEmpty(value)) return;
        var caption = Ui.Muted(key);
        caption.Margin = new Padding(0, 3, 0, 3);
        var text = new Label { Text = value, AutoSize = true, MaximumSize = new Size(170, 0), Margin = new Padding(0, 3, 0, 3) };
        text.ForeColor = color ?? Ui.TextMain;
        _tt.SetToolTip(text, value);
        // Caption and value are added as a pair, caption first.
        _dTable.Controls.Add(caption);
        _dTable.Controls.Add(text);
    }

    /// <summary>
    /// Sort key: parts 0, assemblies 1, every other document type 2.
    /// </summary>
    internal static int DocTypeOrder(Inventor.Document d) => d.DocumentType switch { Inventor.DocumentTypeEnum.kPartDocumentObject => 0, Inventor.DocumentTypeEnum.kAssemblyDocumentObject => 1, _ => 2 };
}
