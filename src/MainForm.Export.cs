/*
 * Handles the main window's export side for Inventor documents: the settings dialog, the choice of
 * export folder, keyboard shortcuts, saving of unsaved documents, the export run, and grid edits
 * that write part numbers, descriptions or iPart table cells back into the model. RunExport drives
 * the main path. It checks the ticked rows, formats, license limits and folder, then calls
 * EnsureSaved (which may call SaveNewDocument). Next it passes each row through one Exporter,
 * updating the status cells as it goes, writes the parts list, and disposes the Exporter in a
 * finally block. The settings object _s and the loaded rows in _data are shared by all methods.
 * The _busy and _cancel flags link the export loop to ProcessCmdKey, so Escape can stop a run
 * while DoEvents pumps the UI.
 */
using System.Diagnostics;
using Inventor;
using Application = Inventor.Application;
using Color = System.Drawing.Color;
using File = System.IO.File;
using Path = System.IO.Path;

namespace InvExport;

public partial class MainForm : Form
{
    // ─────────── Settings dialog (pages map to the menu) ───────────
    private void OpenSettings(int page)
    {
        // UI values are copied into _s first so the "before" snapshot includes edits not yet
        // applied; the snapshot is later compared field by field to decide what to reload.
        UiToSettings();
        var before = _s.Clone();
        // The preview row is the current row, otherwise the first loaded row; it is null when
        // nothing is loaded.
        var sample = CurrentRow() ?? _data?.Rows.FirstOrDefault();
        // The dialog edits a separate clone, so cancelling leaves _s exactly as it was.
        var draft = _s.Clone();
        var tokens = TokenCatalog.Build(_data);
        var selRows = _data?.Rows.Where(r => r.Selected).ToList();
        using var d = new SettingsForm(draft, sample, tokens, selRows);
        // The page is chosen only once the form has been shown.
        d.Shown += (_, _) => d.SelectPage(page);
        // Both OK and a non-null Result are required; otherwise nothing below runs and no setting
        // changes.
        if (d.ShowDialog(this) != DialogResult.OK || d.Result == null) return;
        _s = d.Result;
        var also = "";
        // pi is -1 when no preset is active or no preset has exactly that name.
        int pi = string.IsNullOrEmpty(_s.CurrentPreset) ? -1 : _s.Presets.FindIndex(p => p.Name == _s.CurrentPreset);
        // The active preset's JSON is overwritten with the new settings so the preset follows the
        // edit; "also" only extends the status text.
        if (pi >= 0) { _s.Presets[pi].Json = _s.ExportJson(); also = $" and preset \"{_s.CurrentPreset}\""; }
        // A failed save does not roll back _s; the new settings stay in memory.
        if (_s.Save())
            _stMsg.Text = "Settings saved" + also + ".";
        else
            Guide.Problem(this, "Settings could not be saved", Settings.LastSaveError + "\n" + Settings.SettingsFile,
                "Check that the file is not read-only and that the AppData folder is writable. The settings stay active until Inventor is closed.");
        ApplySettingsToUi();
        // drop the export-time bend reading when the bend-line setting changed
        if (before.DxfBendLines != _s.DxfBendLines)
            foreach (var r in _data?.Rows ?? new List<PartRow>()) r.Bend = null;
        // Cell and count refreshes run only when rows are loaded.
        if (_data != null)
        {
            // the names/file names can depend on anything — recompute and
            // repaint from the cache instead of re-reading the whole file
            RefreshAllFormatCells();
            UpdateFormatColumns();
            UpdateCounts();
        }
        // A theme change hands off to ReopenRequested and returns, so the reload checks below are
        // skipped in that case.
        if (before.Theme != _s.Theme) { ReopenRequested?.Invoke(this); return; }
        // Changing what the scan includes needs a full reload. A tree-view change only needs the
        // grid refilled, and because of the else-if, a reload covers it when both change.
        if (before.IncludeSubAssemblies != _s.IncludeSubAssemblies ||
            before.IncludeContentCenter != _s.IncludeContentCenter ||
            before.IncludeReference != _s.IncludeReference ||
            before.ExpandFactoryMembers != _s.ExpandFactoryMembers)
        { if (_data != null) LoadActiveDocument(); }
        else if (before.TreeView != _s.TreeView && _data != null)
            FillGrid();
    }

    // ─────────── folders ───────────
    private bool BrowseFolder()
    {
        // The dialog opens on the folder currently typed in the box.
        using var fb = new FolderBrowserDialog
        {
            Description = "Where should the exported files go?",
            UseDescriptionForTitle = true,
            SelectedPath = _folder.Text,
            ShowNewFolderButton = true,
        };
        // Returning false on cancel lets RunExport abort instead of exporting to an empty folder.
        if (fb.ShowDialog(this) != DialogResult.OK) return false;
        _folder.Text = fb.SelectedPath;
        // Picking a folder also switches the destination option to the fixed folder.
        _rbFolder.Checked = true;
        return true;
    }

    /// <summary>
    /// The folder comes from DestinationFor for the current row, or the first row when no row is
    /// current.
    /// </summary>
    private void OpenExportFolder()
    {
        var r = CurrentRow() ?? _data?.Rows.FirstOrDefault();
        var dir = DestinationFor(r!);
        // Explorer starts only for an existing folder; otherwise an info message is shown.
        if (Directory.Exists(dir))
            Process.Start("explorer.exe", dir);
        else
            Guide.Info(this, "The folder doesn't exist yet", dir + "\n\nIt will be created by the first export.");
    }

    // ─────────── keyboard ───────────
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks a key as handled; keys that break out of the switch go on to the
        // base handler and the focused control.
        switch (keyData)
        {
            case Keys.F5: LoadActiveDocument(); return true;
            case Keys.F1: HelpInfo.OpenHelp(); return true;
            // F2 renames only outside cell edit mode; during an edit it falls through so the grid
            // handles it.
            case Keys.F2: if (!_grid.IsCurrentCellInEditMode) { RenameCurrent(); return true; } break;
            case Keys.Left:
            case Keys.Right:
                // Left/Right act as tree navigation only with the grid focused, no cell being
                // edited, and tree mode on; otherwise they move between cells as usual.
                if (_grid.Focused && !_grid.IsCurrentCellInEditMode && TreeMode)
                {
                    var node = NodeOf(_grid.CurrentRow);
                    if (node != null)
                    {
                        // Right expands a collapsed node with children; for a leaf or an expanded
                        // node it falls through to normal cell movement.
                        if (keyData == Keys.Right && node.Children.Count > 0 && !node.Expanded)
                        { ToggleExpand(node, true); return true; }
                        if (keyData == Keys.Left)
                        {
                            // Left first collapses an expanded node; a second press then jumps to
                            // the parent row, if that row is visible.
                            if (node.Children.Count > 0 && node.Expanded)
                            { ToggleExpand(node, false); return true; }
                            if (node.Parent?.Grid is DataGridViewRow pr && pr.Visible)
                            {
                                _grid.ClearSelection();
                                pr.Selected = true;
                                // Setting CurrentCell on the file column moves the grid's caret to
                                // the parent, not just its highlight.
                                _grid.CurrentCell = pr.Cells[ColFile];
                                return true;
                            }
                        }
                    }
                }
                break;
            case Keys.Control | Keys.S: SaveAllChanges(); return true;
            // Ctrl+E is consumed even while busy, so a second run cannot start during an export.
            case Keys.Control | Keys.E: if (!_busy) RunExport(); return true;
            case Keys.Control | Keys.F: _search.Focus(); _search.SelectAll(); return true;
            case Keys.Escape:
                // Escape only sets _cancel; the export loop checks it before each row, so the row
                // in progress still finishes.
                if (_busy) { _cancel = true; return true; }
                // Escape in a non-empty search box clears it; otherwise it falls through.
                if (_search.Focused && _search.Text != "") { _search.Text = ""; return true; }
                break;
            case Keys.Space:
                // Space ticks rows only when the current column is not one of CheckCols; in those
                // columns the key goes to the base handler.
                if (_grid.Focused && _grid.SelectedRows.Count > 0 && _grid.CurrentCell != null &&
                    !CheckCols.Contains(_grid.Columns[_grid.CurrentCell.ColumnIndex].Name))
                {
                    // toggle: if any selected row is unticked, tick them all;
                    // if they're all ticked, untick them all
                    bool allTicked = _grid.SelectedRows.Cast<DataGridViewRow>()
                        .All(g => g.Cells[ColSel].Value is true);
                    // Example: three selected rows with two ticked gives allTicked false, so all
                    // three get ticked; a second Space unticks all three.
                    SetSelected(!allTicked);
                    return true;
                }
                break;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // Save-As for a never-saved document. Returns true when it worked
    // (cancelation → false to cancel the export).
    private bool SaveNewDocument(Document doc)
    {
        // Any type other than assembly or drawing is saved as a part.
        string ext = doc.DocumentType switch
        {
            DocumentTypeEnum.kAssemblyDocumentObject => "iam",
            DocumentTypeEnum.kDrawingDocumentObject => "idw",
            _ => "ipt"
        };
        string defDir = "";
        // The project workspace is the starting folder; if reading it throws, the dialog gets an
        // empty initial directory.
        try { defDir = _app.DesignProjectManager.ActiveDesignProject.WorkspacePath; } catch (Exception) { }
        // FileName strips ".ext" from the display name, so "Part1.ipt" is offered as "Part1" and
        // the extension is not doubled.
        using var sd = new SaveFileDialog
        {
            Title = "Save " + doc.DisplayName,
            Filter = "Inventor file (*." + ext + ")|*." + ext,
            FileName = doc.DisplayName.Replace("." + ext, ""),
            InitialDirectory = defDir,
            AddExtension = true,
            DefaultExt = ext,
        };
        // Cancel returns false, which EnsureSaved passes up to stop the export.
        if (sd.ShowDialog(this) != DialogResult.OK) return false;
        try
        {
            // With false as the second argument the document itself moves to the new path rather
            // than saving a copy.
            doc.SaveAs(sd.FileName, false);
            return true;
        }
        catch (Exception ex)
        {
            // Save errors are reported here and turned into false instead of being thrown.
            Guide.Problem(this, "Could not save the document", ex.Message,
                "Pick a folder you can write to (inside the project workspace) and try again.");
            return false;
        }
    }

    // ─────────── export ───────────
    /// <summary>
    /// Exported files are what's on DISK: drawings show the saved model,
    /// and a document that's open without a save has no file at all
    /// ("file not found"). So every export first makes sure the involved
    /// documents are saved — usually the only interruption is this one
    /// dialog at the start of the first export.
    /// </summary>
    private bool EnsureSaved(List<PartRow> rows, bool forExport = true)
    {
        // every file a chosen row writes to (model, its own drawing, and
        // the factory file when this is an iPart member);
        // drawings only if we're about to render them
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The model is always included, the drawing only when the row can produce a PDF, and the
        // factory only when FactoryPath is non-empty; the set ignores case, matching Windows
        // paths.
        foreach (var r in rows)
        {
            files.Add(r.ModelPath);
            if (r.CanPdf) files.Add(r.DrawingPath);
            if (r.FactoryPath != "") files.Add(r.FactoryPath);
        }
        // the row the Parts List writes to is read live too
        if (_data?.Rows.Count > 0) files.Add(_data.Rows[0].ModelPath);
        // Each pending entry pairs the document with the reason shown in the dialog.
        var pending = new List<(Document Doc, string Why)>();
        Document? active = null;
        // If reading ActiveDocument throws, active stays null and only the loop below can add
        // documents.
        try { active = _app.ActiveDocument; } catch (Exception) { }
        // The active document is added without a file name even when it is not in the set; it is
        // not listed twice, because the loop skips empty names.
        if (active != null && string.IsNullOrEmpty(active.FullFileName))
            pending.Add((active, "never saved"));
        var docs = _app.Documents;
        // Inventor's Documents collection is 1-based, hence 1 through Count.
        for (int i = 1; i <= docs.Count; i++)
        {
            Document doc;
            // A document that throws when fetched is skipped rather than stopping the check.
            try { doc = docs[i]; } catch (Exception) { continue; }
            string full = doc.FullFileName;
            // Open documents outside the export set are ignored even when they have unsaved
            // changes.
            if (string.IsNullOrEmpty(full) || !files.Contains(full))
                continue;
            // The disk check comes before Dirty, so a path with no file on disk is reported as
            // never saved.
            if (!System.IO.File.Exists(full))      // new member not yet saved
                pending.Add((doc, "never saved (new component)"));
            else if (doc.Dirty)
                pending.Add((doc, "unsaved changes"));
        }
        // With nothing pending, no dialog appears and the caller goes on.
        if (pending.Count == 0) return true;
        // Never-saved documents are listed by display name, others by file name only.
        var listItems = pending.Select(t => (
            string.IsNullOrEmpty(t.Doc.FullFileName) ? t.Doc.DisplayName : System.IO.Path.GetFileName(t.Doc.FullFileName),
            t.Why));
        // forExport only changes the dialog wording and button text; the pending list and saving
        // are the same.
        using var dlg = forExport
            ? new UnsavedDialog(listItems,
                "Save your changes before exporting",
                "Exported files must match what is saved on disk " +
                "(drawings always read the saved model).\nThe files below " +
                "have unsaved changes or were never saved. They will be " +
                "saved now, then the export starts.",
                "Save all and export")
            : new UnsavedDialog(listItems,
                "Save changed files",
                "These files have unsaved changes (part numbers, " +
                "descriptions, renames, flat patterns…).",
                "Save all");
        // Cancelling saves nothing and returns false.
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            _stMsg.Text = "Export cancelled — files were not saved.";
            return false;
        }
        // Saving follows DocTypeOrder ranks; OrderBy is stable, so equal ranks keep the order they
        // were found in.
        foreach (var item in pending.OrderBy(t => DocTypeOrder(t.Doc)))
        {
            var doc = item.Doc;
            string name = string.IsNullOrEmpty(doc.FullFileName)
                ? doc.DisplayName : System.IO.Path.GetFileName(doc.FullFileName);
            _stMsg.Text = "Saving " + name + "…";
            // Refresh repaints the status strip now, since the save blocks the UI thread.
            _status.Refresh();
            try
            {
                // A never-saved document goes through the Save As dialog; cancelling it stops the
                // loop, and documents saved earlier stay saved.
                if (string.IsNullOrEmpty(doc.FullFileName))
                {
                    if (!SaveNewDocument(doc)) return false;
                }
                else doc.Save2(false, Type.Missing);
            }
            catch (Exception ex)
            {
                // The read-only check only chooses which hint to show.
                bool ro = System.IO.File.Exists(doc.FullFileName) &&
                          new System.IO.FileInfo(doc.FullFileName).IsReadOnly;
                Guide.Problem(this, "Could not save " + name, ex.Message,
                    ro ? "The file is read-only — check it out from Vault (or clear the read-only flag), then press Export again."
                       : "Save it manually in Inventor (it may need a check-out or a different folder), then press Export again.");
                // The first failure stops the loop; later documents stay unsaved.
                return false;
            }
        }
        _stMsg.Text = "Saved.";
        return true;
    }

    private void RunExport()
    {
        // EndEdit commits an open cell edit so its CellEndEdit runs before the rows are read.
        _grid.EndEdit();
        UiToSettings();
        if (_data == null || _data.Rows.Count == 0)
        {
            Guide.Info(this, "Nothing loaded yet", "Open a part or assembly in Inventor and press Refresh (F5).");
            return;
        }
        // selection + the formats to use per row (virtual multi-format)
        var work = TickedRows().Select(r => (R: r, F: EffectiveFormats(r))).Where(x => x.F.Any).ToList();
        // Rows with no effective format were already dropped from work; this check only looks at
        // the five format boxes, including the parts list.
        if (!_cbPdf.Checked && !_cbDxf.Checked && !_cbStep.Checked && !_cbFlat.Checked && !_cbList.Checked)
        {
            Guide.Info(this, "Pick at least one format", "Tick PDF, DXF, STEP or Flat STEP in the Formats box at the bottom.");
            return;
        }
        // sel keeps every ticked row, including ones with no format, because the parts list lists
        // them all.
        var sel = TickedRows();
        bool doList = _cbList.Checked && sel.Count > 0;
        if (work.Count == 0 && !doList)
        {
            Guide.Info(this, "No rows to export",
                "Tick rows in the first column, and make sure the " +
                "format columns (PDF / DXF / STEP / Flat STP) are ticked for them.\n" +
                "Tip: click a column header to tick the whole column.");
            return;
        }
        // Without Pro, each Require call either unlocks the feature or returns false to abort the
        // export.
        if (!License.IsPro)
        {
            // batch = multiple PDFs (DXF-only batches aren't the gated part)
            if (work.Count(w => w.F.Pdf) > 1 && !License.Require(this, Feature.BatchPdf)) return;
            if (work.Any(w => w.R.IsIPart) && !License.Require(this, Feature.IPart)) return;
            // Example: 4 rows with PDF+DXF plus the list give 9 files and pass; 5 such rows give
            // 11 and need the ManyFiles feature.
            int total = work.Sum(w => (w.F.Pdf ? 1 : 0) + (w.F.Dxf ? 1 : 0) + (w.F.Step ? 1 : 0) + (w.F.Flat ? 1 : 0)) + (doList ? 1 : 0);
            if (total > 10 && !License.Require(this, Feature.ManyFiles)) return;
        }
        // folder
        if (_rbFolder.Checked && _folder.Text.Trim() == "")
        {
            // An empty fixed folder triggers the browser; UiToSettings runs again so the picked
            // path enters the settings.
            Guide.Info(this, "Choose where to save", "Select the export folder in the next window.");
            if (!BrowseFolder()) return;
            UiToSettings();
        }
        var folder = _folder.Text.Trim();
        // Writing and deleting a uniquely named empty file proves the folder is writable before
        // any document is saved.
        if (_rbFolder.Checked)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string testFile = Path.Combine(folder, ".write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(testFile, "");
                File.Delete(testFile);
            }
            catch (Exception err)
            {
                Guide.Problem(this, "Can't write to the export folder", folder + "\n" + err.Message,
                    "Choose another folder (… button) or check that the network drive is connected.");
                return;
            }
            // The folder is remembered and put at the top of the dropdown only once.
            _s.RememberFolder(folder);
            if (!_folder.Items.Contains(folder)) _folder.Items.Insert(0, folder);
        }
        // Exported files are what's on DISK, so anything open with
        // unsaved changes (or never saved — e.g. an assembly you added a
        // new part to without saving) gets saved first.
        if (!EnsureSaved(work.Select(w => w.R).ToList())) return;
        // Only rows whose HasFlat is false count; the number just changes the status text and the
        // final message.
        int need = work.Count(w => (w.F.Dxf || w.F.Flat) && w.R.HasFlat == false);
        // Settings are saved before the run starts.
        _s.Save();

        // _busy makes Ctrl+E a no-op and Escape a cancel; the button stays enabled while the bar
        // is disabled.
        _busy = true; _cancel = false;
        _btnExport.Text = "Cancel";
        _btnExport.Image = Ui.Glyph("\uE711", Color.White, 20);
        _btnExport.Enabled = true;
        _bar.Enabled = false;
        _stProgress.Visible = true;
        // The progress bar counts rows only; the parts list is not a step.
        _stProgress.Maximum = work.Count;
        _stProgress.Value = 0;
        int ok = 0, fail = 0;
        var sw = Stopwatch.StartNew();
        Exporter? ex = null;
        string? listPath = null;
        try
        {
            // The Exporter is built inside try, so the finally block disposes it, and ex stays
            // null if construction throws.
            ex = new Exporter(_app, _s, folder);
            // reset the per-row status cells first
            foreach (var w in work)
            {
                // All old statuses are cleared before the first row runs, so none from an earlier
                // run remain.
                w.R.Status = "";
                foreach (var g in GridRowsOf(w.R))
                {
                    g.Cells[ColStatus].Value = "";
                    g.DefaultCellStyle.BackColor = Color.Empty;
                }
            }
            foreach (var (r, fmts) in work)
            {
            // Cancel is checked only between rows.
            if (_cancel) break;
            var rows = GridRowsOf(r).ToList();
            var first = rows.FirstOrDefault(g => g.Visible);
            // The row is scrolled to sit about three rows below the top, clamped at 0; a scroll
            // that throws is ignored.
            if (first != null) try { _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, first.Index - 3); } catch (Exception) { }
            foreach (var gr in rows)
            {
                gr.Cells[ColStatus].Value = "exporting…";
                gr.Cells[ColStatus].Style.ForeColor = Ui.Accent;
            }
            _stMsg.Text = $"Exporting {_stProgress.Value + 1} of {work.Count}: {r.PartNumber}" + (need > 0 ? "  ·  creating missing flat patterns" : "");
            // The export runs on the UI thread; DoEvents repaints the grid and lets Escape reach
            // ProcessCmdKey.
            System.Windows.Forms.Application.DoEvents();
            string res;
            // A thrown exception becomes a "✖" status, marks the row failed and adds an entry to
            // Problems, so the loop goes on.
            try { res = ex.Export(r, fmts); }
            catch (Exception e)
            {
                res = "✖ " + e.Message;
                r.Failed = true;
                ex.Problems.Add((r, "Export", e.Message, "Try again; if it repeats, open the file in Inventor and check it for errors."));
            }
            r.Status = res;
            foreach (var gr in rows)
            {
                gr.Cells[ColStatus].Value = res;
                gr.Cells[ColStatus].Style.ForeColor = r.Failed ? Ui.Error : Ui.Ok;
                // Successful rows get the list of written files as a tooltip.
                gr.Cells[ColStatus].ToolTipText = r.Failed ? "Click for details" : string.Join("\n", r.OutputFiles);
                gr.DefaultCellStyle.BackColor = r.Failed ? Ui.ErrorBack : Color.Empty;
            }
            if (r.Failed) fail++; else ok++;
            _stProgress.Value++;
            System.Windows.Forms.Application.DoEvents();
            }

            // Parts list — one file for the whole export, named after the
            // first row, written after the member files.
            if (doList && !_cancel)
            {
                // One parts list is named after the first loaded row and placed in its
                // destination, but it lists every ticked row.
                var lr = _data!.Rows[0];
                try
                {
                    string ext = _s.ListAsCsv ? ".csv" : ".xlsx";
                    listPath = Path.Combine(DestinationFor(lr), Naming.Build(_s.NameList, lr) + ext);
                    PartsList.Write(listPath, sel, _s);
                }
                catch (Exception e)
                {
                    // An IOException is reported as the file being open elsewhere; a null listPath
                    // keeps it out of the final message.
                    listPath = null;
                    fail++;
                    ex.Problems.Add((lr, "Parts list",
                        e is IOException ? "The parts list file is open in Excel." : e.Message,
                        "Close the file in Excel and export again."));
                }
            }
            // This message stays on screen while the finally block disposes the Exporter.
            _stMsg.Text = "Closing temporary documents…";
            _status.Refresh();
        }
        finally
        {
            // Errors from Dispose are swallowed so the UI restore below always runs.
            try { ex?.Dispose(); } catch (Exception) { }
            _busy = false;
            _btnExport.Text = "Export";
            _btnExport.Image = Ui.Glyph("\uEDE1", Color.White, 20);
            _bar.Enabled = true;
            RefreshAllFormatCells();
            _stProgress.Visible = false;
            UpdateCounts();
        }
        // Problems are kept in _lastProblems after the run.
        _lastProblems = ex?.Problems ?? new();
        string elapsed = $"{sw.Elapsed.TotalSeconds:0} s";
        _stTime.Text = "Exported in " + elapsed;
        // The summary shows ok rows plus failed rows and the parts list failure.
        _stMsg.Text = (_cancel ? "Cancelled — " : "") + $"{ok} ok" +
            (fail > 0 ? $", {fail} need attention (red rows, click Status)" : "");
        // Any failure or recorded problem opens the results dialog; otherwise a finished run
        // either opens the folder or asks.
        if (fail > 0 || _lastProblems.Count > 0)
            using (var rd = new ResultsDialog(ok, fail, folder, _lastProblems, (r, dwg) => OpenInInventor(r, dwg), OpenExportFolder))
                rd.ShowDialog(this);
        else if (!_cancel)
        {
            if (_s.OpenFolderAfter) { OpenExportFolder(); return; }
            // Only answer 0, the "Open export folder" button, opens the folder.
            int ask = Guide.Ask(this, $"Done — {ok} row{(ok == 1 ? "" : "s")} exported",
                "Finished in " + elapsed + "." +
                (listPath != null ? "\nParts list: " + Path.GetFileName(listPath) : "") +
                (need > 0 ? $"\n\n{need} part(s) had no flat pattern — it was created automatically. Save those parts to keep it." : ""),
                "Open export folder");
            if (ask == 0) OpenExportFolder();
        }
    }

    private void Grid_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        // A negative row index (a header) is ignored.
        if (e.RowIndex < 0) return;
        string col = _grid.Columns[e.ColumnIndex].Name;
        var gr = _grid.Rows[e.RowIndex];
        // Grid rows without a PartRow tag are ignored.
        if (gr.Tag is not PartRow r) return;
        // an iPart-table column → edit that cell of the factory
        if (col.StartsWith("ip:")) { EndEditIPartCell(gr, r, e.ColumnIndex, col[3..]); return; }
        // Quantity edits apply only to rows that have a tree node.
        if (col == ColQty)
        { if (NodeOf(gr) is { } node) EndEditQty(gr, node); return; }
        if (col != ColPN && col != ColDesc) return;
        // The PN column writes "Part Number"; the description column uses its own name as the
        // property name.
        string prop = col == ColPN ? "Part Number" : ColDesc;
        string val = Convert.ToString(gr.Cells[e.ColumnIndex].Value)?.Trim() ?? "";
        // An unchanged value writes nothing and leaves the cell's style alone.
        if (val == r.Get(prop)) return;
        // part number can't be empty
        if (col == ColPN && val == "")
        {
            Guide.Info(this, "Part number can't be empty", "The previous value was restored.");
            gr.Cells[e.ColumnIndex].Value = r.Get(prop);
            return;
        }
        try
        {
            // The property changes in the open document only; saving happens later through Save
            // all or EnsureSaved.
            new Renamer(_app).SetProperty(r, prop, val);
            // just the cell shows it — which also keeps it distinct from
            // the red "can't export" background
            gr.Cells[e.ColumnIndex].Style.Font = EditedFont;
            gr.Cells[e.ColumnIndex].Style.ForeColor = Ui.Accent;
            gr.Cells[e.ColumnIndex].ToolTipText = "Changed — not saved yet (Save all / Ctrl+S, or it is saved before export)";
            _stMsg.Text = prop + " changed for " + Path.GetFileName(r.ModelPath) + " — press Save all (Ctrl+S) to keep it.";
            ShowDetails(r);
        }
        catch (Exception ex)
        {
            // On failure the cell shows the property's current value again.
            gr.Cells[e.ColumnIndex].Value = r.Get(prop);
            Guide.Problem(this, "Could not change " + prop, ex.Message,
                "Make sure the file is not read-only (checked out from Vault) and try again.");
        }
    }

    private void EndEditIPartCell(DataGridViewRow gr, PartRow r, int colIndex, string heading)
    {
        string val = Convert.ToString(gr.Cells[colIndex].Value)?.Trim() ?? "";
        // A heading missing from IPartCols counts as an empty previous value.
        string was = r.IPartCols.TryGetValue(heading, out var prev) ? prev : "";
        if (val == was) return;
        try
        {
            // The wait cursor is reset in finally, even when the write fails.
            Cursor = Cursors.WaitCursor;
            new Renamer(_app).SetIPartCell(r, heading, val);
            // Editing the file-name column (ignoring case) also renames the member in the row and
            // the Member cell.
            if (heading.Equals(r.FileNameColumn, StringComparison.OrdinalIgnoreCase))
            { r.MemberName = val; gr.Cells[ColMember].Value = val; }
            // Any heading starting with "Part Number" mirrors the value into Props and the PN
            // cell.
            if (heading.StartsWith("Part Number", StringComparison.OrdinalIgnoreCase))
            { r.Props["Part Number"] = val; gr.Cells[ColPN].Value = val; }
            gr.Cells[colIndex].Style.Font = EditedFont;
            gr.Cells[colIndex].Style.ForeColor = Ui.Accent;
            gr.Cells[colIndex].ToolTipText = "Changed in the iPart table — not saved yet (Save all / Ctrl+S)";
            _stMsg.Text = $"iPart table: {heading} = {val} (row {r.FactoryRowIndex}) — press Save all (Ctrl+S) to keep it.";
        }
        catch (Exception ex)
        {
            // A failed write puts the old table value back in the cell.
            gr.Cells[colIndex].Value = was;
            // A FriendlyException gives its own hint; other errors get a general one.
            Guide.Problem(this, "Could not change the iPart table", ex.Message,
                ex is FriendlyException f ? f.Hint : "Check the value format (e.g. 200 mm) and that the factory isn't read-only.");
        }
        finally { Cursor = Cursors.Default; }
    }
}
