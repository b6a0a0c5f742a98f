/*
 * Collects names in three small dialogs and performs the renames through the Inventor API. For a
 * plain part, Renamer.RenameFile saves the model under a new name in the same folder, rewrites
 * references in open non-part documents that point at the old path (the drawing is opened if
 * needed and gets a new name of its own when asked), and can delete old files that no open
 * document still references. For an iPart member, the Member and Part Number cells of its row in
 * the factory table are edited and the factory is saved. Each write also updates the passed
 * PartRow (ModelPath, DrawingPath, MemberName, IPartCols, Props), so the caller's list matches
 * disk without a reload. SilentOperation is switched on around saves and always restored in a
 * finally block.
 */
using System.IO;
using Inventor;
using Application = Inventor.Application;
using File = System.IO.File;
using Path = System.IO.Path;
using Point = System.Drawing.Point;
using TextBox = System.Windows.Forms.TextBox;
using View = System.Windows.Forms.View;

namespace InvExport;


/// <summary>Small modal dialog to type a new part number and file name.</summary>
class RenameDialog : Form
{
    /// <summary>
    /// Extension of the model file including the dot, shown as a fixed suffix beside the file-name
    /// box for plain parts only.
    /// </summary>
    private readonly string _ext;
    private readonly Button _ok;

    /// <summary>
    /// Read by the caller after the dialog closes with OK; both text values are trimmed, so leading
    /// or trailing spaces never reach the rename.
    /// </summary>
    public string NewPartNumber => _pn.Text.Trim();
    public string NewFileName    => _file.Text.Trim();
    public bool RenameDrawing    => _dwg.Checked;
    public bool DeleteOld        => _del.Checked;

    private readonly TextBox _pn = new() { Font = Ui.Mono };
    private readonly TextBox _file = new() { Font = Ui.Mono };
    private readonly CheckBox _sync = new() { Text = "File name = Part number", AutoSize = true };
    private readonly CheckBox _dwg = new() { Text = "Rename the drawing too", AutoSize = true };
    private readonly CheckBox _del = new() { Text = "Delete the old files afterwards (only if nothing open still uses them)", AutoSize = true };
    private readonly Label _err = new() { AutoSize = true, ForeColor = Ui.Error };

    /// <summary>
    /// The TableLayoutPanel fills its two columns left to right, row by row, so the order of the
    /// Controls.Add calls below decides where each control lands.
    /// </summary>
    public RenameDialog(PartRow r)
    {
        Text = "Rename " + Path.GetFileName(r.ModelPath);
        Load += (_, _) => Ui.ApplyTheme(this);
        Font = Ui.Body;
        BackColor = Ui.Surface;
        Width = 560; Height = 400; MinimumSize = new Size(480, 380);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        _ext = Path.GetExtension(r.ModelPath);

        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16, 14, 16, 6) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // For an iPart member the second box edits the member name in the factory table, and the
        // drawing and delete options are hidden.
        bool ip = r.IsIPart;
        if (ip) Text = "Rename iPart member " + r.MemberName;
        form.Controls.Add(new Label {
            Text = ip ? "Rename iPart member (in the factory table)" : "Rename part", Font = Ui.Title,
            AutoSize = true, Margin = new Padding(0, 0, 0, 8)
        });
        // [^1] is the title label just added; spanning both columns keeps the next control in the
        // first column of a new row.
        form.SetColumnSpan(form.Controls[^1], 2);

        _pn.Text = r.Get("Part Number"); _pn.Dock = DockStyle.Fill;
        _file.Text = ip ? r.MemberName : Path.GetFileNameWithoutExtension(r.ModelPath); _file.Dock = DockStyle.Fill;

        AddRow(form, "Part number", _pn);
        // Plain parts get the box wrapped with the extension label, since the extension cannot be
        // changed here.
        AddRow(form, ip ? "Member name" : "File name", ip ? _file : WithSuffix(_file, _ext));

        if (ip) _sync.Text = "Member name = Part number";
        // Each blank label fills the left column so the checkbox, note or error text that follows
        // sits in the right column.
        form.Controls.Add(new Label());   // empty cell under the file name
        form.Controls.Add(_sync);

        // CanPdf decides whether a drawing is offered; when false the box is disabled and marked
        // "(no drawing found)".
        _dwg.Checked = r.CanPdf;
        _dwg.Enabled = r.CanPdf;
        // Clearing Checked as well as hiding the box keeps RenameDrawing false for iParts, so the
        // caller cannot read a hidden true value.
        if (ip) { _dwg.Checked = false; _dwg.Visible = false; _del.Visible = false; }
        if (!r.CanPdf) _dwg.Text += " (no drawing found)";
        form.Controls.Add(new Label());
        form.Controls.Add(_dwg);
        form.Controls.Add(new Label());
        form.Controls.Add(_del);

        var note = Ui.Muted(ip
            ? "iParts are renamed in the factory table: the Member (file name) column and Part Number column of row " +
              r.FactoryRowIndex + " of " + Path.GetFileName(r.FactoryPath) + ". The factory is saved. " +
              "Generated member files get the new name on the next export / generate."
            : "Open assemblies and the drawing are updated automatically. Assemblies that are NOT open " +
              "will still point to the old name — open the top assembly before renaming. " +
              "Files in Vault: rename them in Vault instead.");
        note.Margin = new Padding(0, 10, 0, 0); note.MaximumSize = new Size(390, 0);
        form.Controls.Add(new Label());
        form.Controls.Add(note);
        form.Controls.Add(new Label());
        form.Controls.Add(_err);

        // Sync starts on only when both boxes already match exactly, e.g. part number "A-100" with
        // file "A-100"; the handler below is attached afterwards, so this assignment does not run
        // it.
        _sync.Checked = _file.Text == _pn.Text;
        // While sync is on the file box is locked and always derived from the cleaned part number.
        _sync.CheckedChanged += (_, _) =>
        {
            _file.Enabled = !_sync.Checked;
            if (_sync.Checked) _file.Text = Naming.CleanFileName(_pn.Text.Trim());
        };
        // The file name is updated before ValidateInput so validation checks the derived name and
        // not the previous one.
        _pn.TextChanged += (_, _) => { if (_sync.Checked) _file.Text = Naming.CleanFileName(_pn.Text.Trim()); ValidateInput(); };
        _file.TextChanged += (_, _) => ValidateInput();
        // Needed because the CheckedChanged handler was not attached when the initial Checked
        // value was set.
        _file.Enabled = !_sync.Checked;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        _ok = Ui.PrimaryButton("Rename", 120, 32);
        _ok.DialogResult = DialogResult.OK;
        var cancel = Ui.SecondaryButton("Cancel", 100); cancel.Height = 32;
        cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(_ok);
        buttons.Controls.Add(cancel);

        AcceptButton = _ok; CancelButton = cancel;
        // Docked controls added later are laid out first, so the bottom button bar takes its strip
        // and the Fill table gets the rest.
        Controls.Add(form);
        Controls.Add(buttons);

        // Runs once at startup so the error text and the OK state match the prefilled values.
        ValidateInput();
    }

    /// <summary>
    /// The first failed check sets the message: empty file name, then forbidden characters, then
    /// empty part number. For example "A/B" fails on the character check even when the part number
    /// is empty.
    /// </summary>
    private void ValidateInput()
    {
        string name = _file.Text.Trim();
        string err = "";
        if (name == "")                                    err = "Name can't be empty.";
        else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                                                           err = "File name contains characters Windows doesn't allow ( \\ / : * ? \" < > | ).";
        else if (_pn.Text.Trim() == "")                    err = "Part number can't be empty.";
        _err.Text = err;
        // OK is clickable only when no error message was set.
        _ok.Enabled = err == "";
    }

    private static void AddRow(TableLayoutPanel t, string label, Control c)
    {
        t.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        t.Controls.Add(c);
    }

    /// <summary>
    /// A nested two-column table: the text box stretches in the percent column and the extension
    /// label keeps its natural width.
    /// </summary>
    private static Control WithSuffix(TextBox box, string ext)
    {
        var p = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Height = 28, Margin = new Padding(0) };
        p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        p.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        p.Controls.Add(box);
        p.Controls.Add(new Label { Text = ext, AutoSize = true, ForeColor = Ui.TextMuted, Padding = new Padding(0, 6, 0, 0) });
        return p;
    }
}

/// <summary>Confirmation list before renaming several files at once.</summary>
class BatchRenameDialog : Form
{
    public bool RenameDrawing => _dwg.Checked;
    public bool DeleteOld     => _del.Checked;

    private readonly CheckBox _dwg = new() { Text = "Rename drawings too", AutoSize = true, Checked = true };
    private readonly CheckBox _del = new() { Text = "Delete old files afterwards", AutoSize = true };

    /// <summary>
    /// Skip is null for rows to rename, otherwise the reason shown in Note; Target is the name
    /// without extension, and the model's extension is appended for display.
    /// </summary>
    public BatchRenameDialog(List<(PartRow Row, string Target, string? Skip)> items)
    {
        Text = "Rename files to part number";
        Load += (_, _) => Ui.ApplyTheme(this);
        Font = Ui.Body;
        BackColor = Ui.Surface;
        Width = 760; Height = 480; MinimumSize = new Size(600, 380);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; ShowInTaskbar = false;

        var head = new Label {
            Text = "File name ← part number", Font = Ui.Title,
            Dock = DockStyle.Top, Height = 34, Padding = new Padding(14, 10, 0, 0)
        };
        // With 10 items of which 3 have a Skip reason, the note and button both say 7 file(s).
        int skipped = items.Count(i => i.Skip != null);
        var note = new Label {
            Text = $"{items.Count - skipped} file(s) will be renamed. Rows marked in grey are skipped. Open assemblies and drawings are updated.",
            Dock = DockStyle.Top, Height = 24, Padding = new Padding(14, 2, 0, 0), ForeColor = Ui.TextMuted
        };
        var list = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
        list.Columns.Add("Current file", 240);
        list.Columns.Add("New file", 240);
        list.Columns.Add("Note", 220);
        foreach (var (r, pn, skip) in items)
        {
            var it = list.Items.Add(Path.GetFileName(r.ModelPath));
            // Skipped rows show no new name and are greyed.
            it.SubItems.Add(skip == null ? pn + Path.GetExtension(r.ModelPath) : "");
            it.SubItems.Add(skip ?? "");
            if (skip != null) it.ForeColor = Ui.TextMuted;
        }
        var mid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 4) };
        mid.Controls.Add(list);

        var opts = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(12, 4, 0, 0) };
        opts.Controls.Add(_dwg);
        opts.Controls.Add(_del);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        var ok = Ui.PrimaryButton($"Rename {items.Count - skipped} file(s)", 170, 32);
        ok.DialogResult = DialogResult.OK;
        // With every row skipped the OK button stays disabled, so the dialog can only be
        // cancelled.
        ok.Enabled = items.Count - skipped > 0;
        var cancel = Ui.SecondaryButton("Cancel", 100); cancel.Height = 32;
        cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        AcceptButton = ok; CancelButton = cancel;
        // Docking works from the last added control back: buttons, then opts above it, then head
        // at the top and note under it, and mid fills what is left.
        Controls.Add(mid);
        Controls.Add(note);
        Controls.Add(head);
        Controls.Add(opts);
        Controls.Add(buttons);
    }
}

/// <summary>
/// Single-line text prompt with fixed pixel layout; OK stays disabled while the trimmed text is
/// empty, so whitespace-only input is refused.
/// </summary>
class PromptDialog : Form
{
    public string Value => _box.Text.Trim();
    private readonly TextBox _box = new();

    public PromptDialog(string title, string label, string value)
    {
        Text = title; Font = Ui.Body; BackColor = Ui.Surface;
        Load += (_, _) => Ui.ApplyTheme(this);
        Width = 420; Height = 180; MinimumSize = new Size(360, 180);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false; ShowInTaskbar = false;
        var l = new Label { Text = label, AutoSize = true, Location = new Point(14, 14) };
        _box.Text = value;
        _box.SetBounds(14, 38, 376, 24);
        var ok = Ui.PrimaryButton("OK", 90, 30);
        ok.Location = new Point(204, 80);
        ok.DialogResult = DialogResult.OK;
        var cancel = Ui.SecondaryButton("Cancel", 90);
        cancel.Location = new Point(300, 80);
        cancel.DialogResult = DialogResult.Cancel;
        _box.TextChanged += (_, _) => ok.Enabled = Value != "";
        ok.Enabled = Value != "";
        Controls.AddRange(new Control[] { l, _box, ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
    }
}

/// <summary>
/// Renames part files and iPart members and writes iProperties, updating open
/// documents that reference the renamed file and its drawing.
/// </summary>
public class Renamer(Application app)
{
    /// <summary>
    /// Used for the open Documents collection and for the SilentOperation flag, which is saved and
    /// restored around every save.
    /// </summary>
    private readonly Application _app = app;

    // ------------------------------------------------------------ can / what

    /// <summary>null if the row can be renamed, otherwise the reason why not.</summary>
    public static string? CanRename(PartRow r)
    {
        // A "_ContentCenter" value of "1" marks a Content Center part; any other value, including
        // empty, is allowed.
        if (r.Get("_ContentCenter") == "1")
            return "Content Center parts can't be renamed.";
        if (r.IsIPart && string.IsNullOrEmpty(r.FactoryPath))
            return "The iPart factory of this member was not found, so its table can't be changed.";
        return null;
    }

    /// <summary>
    /// Finds or opens the factory document, checks it is still a factory, and returns the member's
    /// row. FactoryRowIndex is 1-based like Inventor collections, so a 5-row table accepts 1
    /// through 5.
    /// </summary>
    private (PartDocument Doc, iPartFactory Factory, iPartTableRow Row) Factory(PartRow r)
    {
        if (string.IsNullOrEmpty(r.FactoryPath) || !File.Exists(r.FactoryPath))
            throw new FriendlyException("The iPart factory file was not found.",
                "Make sure the factory (.ipt with the table) is in the project and can be opened.");
        var doc = (PartDocument)Doc(r.FactoryPath, out _);
        if (!doc.ComponentDefinition.IsiPartFactory)
            throw new FriendlyException(Path.GetFileName(r.FactoryPath) + " is not an iPart factory.",
                "Refresh the table (F5).");
        var f = doc.ComponentDefinition.iPartFactory;
        if (r.FactoryRowIndex < 1 || r.FactoryRowIndex > f.TableRows.Count)
            throw new FriendlyException("The iPart table changed since the list was loaded.",
                "Press Refresh (F5) and try again.");
        return (doc, f, f.TableRows[r.FactoryRowIndex]);
    }

    /// <summary>Set one cell of the member's row in the iPart table (the factory is not saved here).</summary>
    public void SetIPartCell(PartRow r, string heading, string value)
    {
        // The cell is written and mirrored into the cached IPartCols so the row shows the new
        // value; nothing is saved, and a later factory save persists it.
        var tr = Factory(r).Row;
        if (!r.IPartColIndex.TryGetValue(heading, out int col))
            throw new FriendlyException("Column \"" + heading + "\" is not in the iPart table.",
                "Press Refresh (F5).");
        tr[col].Value = value;
        r.IPartCols[heading] = value;
    }

    /// <summary>The table column that belongs to this property, whatever its unit suffix (e.g. "Cut Length [mm]").</summary>
    private string? FindColumn(PartRow r, string startsWith) => r.IPartColIndex.Keys.FirstOrDefault(k =>
        k.Equals(startsWith, StringComparison.OrdinalIgnoreCase) ||
        k.StartsWith(startsWith + " ", StringComparison.OrdinalIgnoreCase) ||
        k.StartsWith(startsWith + "[", StringComparison.OrdinalIgnoreCase));

    public bool IPartHasColumn(PartRow r, string prop) => FindColumn(r, prop) != null;

    /// <summary>Rename an iPart member (its file name column in the factory table) and/or
    /// its part number with one factory save. Empty strings mean "leave it".</summary>
    public List<string> RenameMember(PartRow r, string newMember, string newPartNumber)
    {
        var log = new List<string>();
        var (doc, f, tr) = Factory(r);

        // Blank or unchanged names are skipped; the comparison is exact, so a change in letter
        // case still counts as a rename.
        if (!string.IsNullOrWhiteSpace(newMember) && newMember != r.MemberName)
        {
            string clean = Naming.CleanFileName(newMember);
            // If cleaning changes the trimmed input, the name held disallowed characters, so it
            // throws instead of saving a different name than the one typed.
            if (clean != newMember.Trim())
                throw new FriendlyException("The member name contains characters Windows doesn't allow.",
                    "Use letters, digits, - and _ only.");
            // Case-insensitive uniqueness against every other row; the member's own row is
            // skipped, so re-casing its own name is allowed.
            for (int i = 1; i <= f.TableRows.Count; i++)
                if (i != r.FactoryRowIndex && string.Equals(f.TableRows[i].MemberName, clean, StringComparison.OrdinalIgnoreCase))
                    throw new FriendlyException("Member \"" + clean + "\" already exists in this iPart table.",
                        "Member names must be unique — choose another one.");
            if (string.IsNullOrEmpty(r.FileNameColumn) || !r.IPartColIndex.TryGetValue(r.FileNameColumn, out int col))
                throw new FriendlyException("The iPart table has no member / file name column.",
                    "Open the iPart table (Edit Table) and set a File Name column.");
            // The FileNameColumn heading has to be present in the cached column index, else the
            // earlier throw stops here before any table edit.
            tr[col].Value = clean;
            r.IPartCols[r.FileNameColumn] = clean;
            log.Add("member " + r.MemberName + " → " + clean);
            // Updated only after the log line, which uses the old name.
            r.MemberName = clean;
            if (r.IsMember)
                log.Add("Assemblies keep the old member file until you open them and update (or replace) the component.");
        }
        // Compared untrimmed with the cached part number, but written and logged trimmed.
        if (!string.IsNullOrWhiteSpace(newPartNumber) && newPartNumber != r.Get("Part Number"))
        {
            SetIPartPartNumber(r, tr, newPartNumber.Trim());
            log.Add("part number → " + newPartNumber.Trim());
        }
        // A failed save is logged instead of thrown, so the table edits stay in the open factory
        // unsaved and the caller sees it in the log.
        if (log.Count > 0)
        {
            bool was = _app.SilentOperation;
            _app.SilentOperation = true;
            try { doc.Save2(false, Type.Missing); log.Add("saved " + Path.GetFileName(doc.FullFileName)); }
            catch { log.Add("factory NOT saved — save " + Path.GetFileName(doc.FullFileName) + " manually"); }
            finally { _app.SilentOperation = was; }
        }
        return log;
    }

    /// <summary>
    /// Prefers a Part Number column; otherwise it sets the row's PartName when the table allows it;
    /// otherwise it throws. The cached Props entry is updated only on success.
    /// </summary>
    private void SetIPartPartNumber(PartRow r, iPartTableRow tr, string pn)
    {
        string? col = FindColumn(r, "Part Number");
        if (col != null) { tr[r.IPartColIndex[col]].Value = pn; r.IPartCols[col] = pn; }
        else if (tr.PartNameModifiable) tr.PartName = pn;
        else throw new FriendlyException("This iPart table has no Part Number column.",
            "Open the factory → Edit Table → add the Part Number iProperty as a column, then try again.");
        r.Props["Part Number"] = pn;
    }

    public void SetProperty(PartRow r, string propName, string value)
    {
        // For iParts, a property can differ per member only when it is a table column; the factory
        // is not saved in this path.
        if (r.IsIPart)
        {
            var tr = Factory(r).Row;
            if (propName == "Part Number") { SetIPartPartNumber(r, tr, value); return; }
            string? col = FindColumn(r, propName);
            if (col == null)
                throw new FriendlyException("\"" + propName + "\" is not a column of the iPart table, so it is the same for all members.",
                    "Change it in the factory iProperties, or add it as a column in the iPart table.");
            tr[r.IPartColIndex[col]].Value = value;
            r.IPartCols[col] = value;
            r.Props[propName] = value;
            return;
        }
        // Plain parts get the value in the Design Tracking Properties set of the model document;
        // the document is not saved here.
        var doc = Doc(r.ModelPath, out _);
        doc.PropertySets["Design Tracking Properties"][propName].Value = value;
        r.Props[propName] = value;
    }

    // ------------------------------------------------------------ the actual file

    /// <summary>Rename the model file (member renaming is RenameMember, which works on the factory table).
    /// When <paramref name="deleteOld"/> is false the old files stay on disk.</summary>
    /// <returns>log lines</returns>
    public List<string> RenameFile(PartRow r, string newNameNoExt, bool renameDrawing, bool deleteOld)
    {
        // Returns an empty log when there is nothing to do; each later step appends one line.
        var log = new List<string>();
        string oldPath = r.ModelPath;
        string ext = Path.GetExtension(oldPath);
        // The new file stays in the old folder with the old extension; only the cleaned base name
        // changes.
        string newPath = Path.Combine(Path.GetDirectoryName(oldPath) ?? "", Naming.CleanFileName(newNameNoExt) + ext);
        // Compared case-insensitively, so a case-only change such as bracket.ipt to Bracket.ipt
        // returns at once with an empty log.
        if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase)) return log;
        // Both checks run before anything is opened or saved, so a refusal leaves all files
        // untouched.
        if (File.Exists(newPath))
            throw new FriendlyException("A file named " + Path.GetFileName(newPath) + " already exists in this folder.",
                "Choose another name, or delete / rename the existing file first.");
        if (File.Exists(oldPath) && new FileInfo(oldPath).IsReadOnly)
            throw new FriendlyException(Path.GetFileName(oldPath) + " is read-only.",
                "If the file is in Vault, rename it in Vault (or check it out first). Otherwise clear the read-only flag.");

        // every open non-part document that references this file, plus the drawing,
        // which needs a SaveAs of its own
        var referrers = new List<Document>();
        // Inventor collections are 1-based; part documents are skipped, and any document that
        // cannot be fetched is passed over.
        for (int i = 1; i <= _app.Documents.Count; i++)
        {
            Document d;
            try { d = _app.Documents[i]; } catch { continue; }
            if (d.DocumentType == DocumentTypeEnum.kPartDocumentObject) continue;
            if (References(d, oldPath)) referrers.Add(d);
        }
        Document? drw = null; bool drwOpened = false;
        // The drawing is opened if needed and added to the referrers even when it was not open, so
        // its link to the model is rewritten; Contains prevents adding it twice.
        if (!string.IsNullOrEmpty(r.DrawingPath) && File.Exists(r.DrawingPath))
        {
            drw = Doc(r.DrawingPath, out drwOpened);
            if (!referrers.Contains(drw)) referrers.Add(drw);
        }

        // openedByUs records whether this call opened the model, so the finally block closes only
        // documents it opened itself.
        var toClose = Doc(oldPath, out bool openedByUs);
        bool was = _app.SilentOperation;
        _app.SilentOperation = true;      // suppress "file not found" dialogs while links are rewritten
        try
        {
            // With false as the second argument the open document becomes the new file instead of
            // saving a copy, which the reference rewrites below depend on.
            toClose.SaveAs(newPath, false);
            log.Add(Path.GetFileName(oldPath) + " → " + Path.GetFileName(newPath));
            // Each referrer is repointed to the new path and saved; a failed save is logged and
            // the loop goes on.
            foreach (var d in referrers)
            {
                ReplaceReference(d, oldPath, newPath);
                try { d.Save2(false, Type.Missing); log.Add("updated " + Path.GetFileName(d.FullFileName)); }
                catch { log.Add("NOT SAVED " + Path.GetFileName(d.FullFileName) + " (save it manually)"); }
            }
            if (drw != null && renameDrawing)
            {
                // The drawing's new name reuses the cleaned model base name with the drawing's own
                // extension, in the drawing's own folder.
                string dOld = drw.FullFileName, dNew = Path.Combine(Path.GetDirectoryName(dOld) ?? "",
                    Naming.CleanFileName(newNameNoExt) + Path.GetExtension(dOld));
                // An existing file with that name is never overwritten; the drawing then keeps its
                // old name and a log line says so.
                if (!File.Exists(dNew))
                {
                    drw.SaveAs(dNew, false);
                    log.Add(Path.GetFileName(dOld) + " → " + Path.GetFileName(dNew));
                    r.DrawingPath = dNew;
                    // The old drawing is deleted only after its SaveAs succeeded, and TryDelete
                    // still keeps it if an open document references it.
                    if (deleteOld) TryDelete(dOld, log);
                }
                else log.Add("drawing " + Path.GetFileName(dNew) + " already exists — drawing not renamed");
            }
        }
        finally
        {
            _app.SilentOperation = was;
            // Close(true) closes without saving, and errors here are swallowed so they cannot hide
            // an exception from the try block.
            if (drwOpened) { try { drw!.Close(true); } catch { } }
            if (openedByUs) { try { toClose.Close(true); } catch { } }
        }
        // Reached only if no exception escaped, so a failed SaveAs leaves ModelPath on the old
        // file.
        r.ModelPath = newPath;
        // Runs after the model was closed; the referrers now point to the new path, so only
        // documents not rewritten above can keep the old file.
        if (deleteOld) TryDelete(oldPath, log);
        return log;
    }

    // ------------------------------------------------------------ Inventor plumbing

    private static bool References(Document d, string path)
    {
        try
        {
            var refs = d.File.ReferencedFileDescriptors;
            for (int i = 1; i <= refs.Count; i++)
                if (string.Equals(refs[i].FullFileName, path, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Repoints every descriptor that matches the old path, not just the first.
    /// </summary>
    private static void ReplaceReference(Document d, string oldPath, string newPath)
    {
        var refs = d.File.ReferencedFileDescriptors;
        for (int i = 1; i <= refs.Count; i++)
        {
            var fd = refs[i];
            if (string.Equals(fd.FullFileName, oldPath, StringComparison.OrdinalIgnoreCase))
                fd.ReplaceReference(newPath);
        }
    }

    /// <summary>
    /// Keeps the file if any open document still references it; otherwise deletes it, logging
    /// success or failure without throwing.
    /// </summary>
    private void TryDelete(string path, List<string> log)
    {
        var docs = _app.Documents;
        for (int i = 1; i <= docs.Count; i++)
        {
            try { if (References(docs[i], path)) { log.Add("kept " + Path.GetFileName(path) + " (still used)"); return; } }
            catch { }
        }
        try { File.Delete(path); log.Add("deleted " + Path.GetFileName(path)); }
        catch { log.Add("could not delete " + Path.GetFileName(path)); }
    }

    /// <summary>
    /// get_ItemByName throws when the document is not open, and then the file is opened invisibly
    /// and openedByUs tells the caller to close it.
    /// </summary>
    private Document Doc(string path, out bool openedByUs)
    {
        openedByUs = false;
        try { return _app.Documents.get_ItemByName(path); }
        catch { }
        openedByUs = true;
        return _app.Documents.Open(path, false);
    }
}
