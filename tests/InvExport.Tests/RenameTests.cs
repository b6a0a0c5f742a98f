/*
 * Runs the Renamer and the window's batch rename against copied sample files and checks what lands
 * on disk, what the open Inventor documents now point at, and what the log says. A single file
 * rename moves the part and its drawing, repoints the assemblies that use it and saves them.
 * Refusals come back as FriendlyException with a message the tests match. The batch tests select
 * grid rows and let a scripted User answer the preview, licence and result dialogs.
 */
using InvExport;

namespace InvExport.Tests;

public class RenameTests
{
    /// <summary>
    /// Lists the file names an open document references, taken from Inventor's in-memory copy
    /// rather than from the file on disk.
    /// </summary>
    static List<string> Refs(Inventor.Application app, string path)
    {
        var refs = app.Documents.get_ItemByName(path).File.ReferencedFileDescriptors;
        // The descriptor collection is indexed from 1 to Count, so the range starts at 1.
        return Enumerable.Range(1, refs.Count).Select(i => Path.GetFileName(refs[i].FullFileName)).ToList();
    }

    static PartRow Row(MainForm form, string file) => form.Data.Rows.First(r => r.FileNameNoExt == file);

    [Fact]
    public void RenameFile_MovesPartAndDrawing_DeletesTheOldFiles_AndRepointsTheOpenAssemblies()
    {
        var dir = TestEnv.Samples();
        var app = TestEnv.Inventor(Path.Combine(dir, "Frame.iam"));
        var form = TestEnv.Window(app);
        var r = Row(form, "Bracket");
        Assert.Equal(Path.Combine(dir, "Bracket.idw"), r.DrawingPath);

        // renameDrawing and deleteOld are both on, so both old files must disappear and the log
        // must name each deletion.
        var log = new Renamer(app).RenameFile(r, "BR-100", renameDrawing: true, deleteOld: true);

        Assert.Equal(Path.Combine(dir, "BR-100.ipt"), r.ModelPath);
        Assert.Equal(Path.Combine(dir, "BR-100.idw"), r.DrawingPath);
        Assert.True(File.Exists(r.ModelPath) && File.Exists(r.DrawingPath));
        Assert.False(File.Exists(Path.Combine(dir, "Bracket.ipt")) || File.Exists(Path.Combine(dir, "Bracket.idw")));
        Assert.Contains("deleted Bracket.ipt", log);
        Assert.Contains("deleted Bracket.idw", log);
        // Bracket is used directly by Frame and also inside Hinge, so both assemblies have to be
        // repointed.
        foreach (var asm in new[] { "Frame.iam", "Hinge.iam" })
        {
            var refs = Refs(app, Path.Combine(dir, asm));
            Assert.Contains("BR-100.ipt", refs);
            Assert.DoesNotContain("Bracket.ipt", refs);
            // The quoted file name inside the saved JSON shows the assembly was written back to
            // disk as well as changed in memory.
            Assert.Contains("\"BR-100.ipt\"", File.ReadAllText(Path.Combine(dir, asm)));   // saved on disk
        }
        // The drawing's reference to its model is rewritten to the new part file too.
        Assert.Contains("\"BR-100.ipt\"", File.ReadAllText(r.DrawingPath));
        form.Close();
    }

    [Fact]
    public void RenameFile_RefusesAnExistingNameAndReadOnlyFiles_AndKeepsAnOldFileAnOpenDocumentStillUses()
    {
        var dir = TestEnv.Samples();
        var app = TestEnv.Inventor(Path.Combine(dir, "Frame.iam"));
        var form = TestEnv.Window(app);
        var ren = new Renamer(app);

        // Shaft.ipt already exists, so the rename is refused and Bracket.ipt stays where it was.
        var ex = Assert.Throws<FriendlyException>(() => ren.RenameFile(Row(form, "Bracket"), "Shaft", true, true));
        Assert.Contains("already exists", ex.Message);
        Assert.True(File.Exists(Path.Combine(dir, "Bracket.ipt")));

        var cover = Row(form, "Cover");
        // Marks the part file read-only on disk so the rename must stop before touching anything.
        new FileInfo(cover.ModelPath).IsReadOnly = true;
        ex = Assert.Throws<FriendlyException>(() => ren.RenameFile(cover, "CV-210", true, true));
        Assert.Contains("read-only", ex.Message);
        // After the refusal the row still points at the old path.
        Assert.Equal(Path.Combine(dir, "Cover.ipt"), cover.ModelPath);

        // the iPart factory is still used by its open member W-8.ipt
        var factory = Collector.Collect(app, app.Documents.Open(Path.Combine(dir, "Washer.ipt"), false),
            new Settings { ExpandFactoryMembers = false }).Rows[0];
        // Collected with ExpandFactoryMembers off, so Rows[0] is the factory row itself rather
        // than one of its members.
        var log = ren.RenameFile(factory, "Washer2", true, true);
        Assert.Contains("kept Washer.ipt (still used)", log);
        // Both names exist afterwards: the new copy and the old file still in use.
        Assert.True(File.Exists(Path.Combine(dir, "Washer.ipt")) && File.Exists(Path.Combine(dir, "Washer2.ipt")));
        form.Close();
    }

    [Fact]
    public void RenameMember_ChangesTheFactoryTableAndSavesIt_AndRefusesDuplicateOrInvalidNames()
    {
        var dir = TestEnv.Samples();
        var app = TestEnv.Inventor(Path.Combine(dir, "Frame.iam"));
        var form = TestEnv.Window(app);
        var member = Row(form, "W-8");
        var ren = new Renamer(app);

        // The lower-case w-6 must still be refused as an existing member name.
        var ex = Assert.Throws<FriendlyException>(() => ren.RenameMember(member, "w-6", ""));
        Assert.Contains("already exists", ex.Message);
        // A slash can't appear in a Windows file name, so W/8 is refused before the table is
        // touched.
        ex = Assert.Throws<FriendlyException>(() => ren.RenameMember(member, "W/8", ""));
        Assert.Contains("characters Windows doesn't allow", ex.Message);

        // The third argument becomes the member's Part Number, read back from the factory table
        // below.
        var log = ren.RenameMember(member, "W-8B", "WS-08B");
        // W-8 sits in the factory table's second row, reached with a 1-based index.
        var row = ((Inventor.PartDocument)app.Documents.get_ItemByName(member.FactoryPath)).ComponentDefinition.iPartFactory.TableRows[2];
        Assert.Equal("W-8B", row.MemberName);
        Assert.Equal("WS-08B", row["Part Number"].Value);
        Assert.Equal("W-8B", member.MemberName);
        // Member files already placed in assemblies aren't renamed; the log says so with a line
        // starting with this text.
        Assert.Contains(log, l => l.StartsWith("Assemblies keep the old member file"));
        var saved = File.ReadAllText(member.FactoryPath);
        Assert.Contains("\"W-8B\"", saved);
        Assert.Contains("\"WS-08B\"", saved);
        form.Close();
    }

    [Fact]
    public void RenameSelectedToPartNumber_ListsWhatIsSkippedAndWhy_ThenRenamesTheRest()
    {
        var dir = TestEnv.Samples();
        string cover = Path.Combine(dir, "Cover.ipt");
        // With the part number equal to the file name, the batch rename has nothing to do for
        // Cover and lists it as skipped.
        File.WriteAllText(cover, File.ReadAllText(cover).Replace("\"CV-210\"", "\"Cover\""));   // already named like its part number
        File.WriteAllText(Path.Combine(dir, "HP-410.ipt"), "{}");                                 // HingePin's target is taken
        var app = TestEnv.Inventor(Path.Combine(dir, "Frame.iam"));
        // Content Center parts are included so Bolt shows up in the batch list as a skipped row.
        var form = TestEnv.Window(app, new Settings { TreeView = false, IncludeContentCenter = true });
        var grid = Priv.Get<DataGridView>(form, "_grid");
        var pick = new[] { "Bracket", "Shaft", "Bolt", "Cover", "HingePin" };
        // Selection here is the grid's row highlight, not the tick column.
        grid.ClearSelection();
        foreach (DataGridViewRow g in grid.Rows)
            g.Selected = pick.Contains(((PartRow)g.Tag).FileNameNoExt);

        var listed = new List<string>();
        using (var user = new User(f =>
        {
            // Any other dialog, such as the closing result message, is answered with OK.
            if (f is not BatchRenameDialog) return User.Click(f, "OK");
            listed.AddRange(User.Controls(f).OfType<ListView>().Single().Items.Cast<ListViewItem>()
                .Select(i => i.Text + " | " + i.SubItems[1].Text + " | " + i.SubItems[2].Text));
            // Turns on deleting the old files so the checks below can expect Bracket.ipt and
            // Shaft.ipt to be gone.
            User.Controls(f).OfType<CheckBox>().Single(c => c.Text.StartsWith("Delete old files")).Checked = true;
            // The button's text carries the count of files that will really be renamed: Bracket
            // and Shaft.
            return User.Click(f, "Rename 2 file(s)");
        }))
        {
            Priv.Call(form, "RenameSelectedToPartNumber");
            Assert.Contains(user.Said, s => s.Contains("2 file(s) renamed"));
        }

        // Each listed item reads old name | new name | reason; sorting makes the check independent
        // of the dialog's order.
        Assert.Equal(new[]
        {
            "Bolt.ipt |  | Content Center parts can't be renamed.",
            "Bracket.ipt | BR-100.ipt | ",
            "Cover.ipt |  | already named like that",
            "HingePin.ipt |  | a file with this name already exists",
            "Shaft.ipt | SH-300.ipt | ",
        }, listed.OrderBy(x => x));
        // Shaft's drawing lives in the Drawings subfolder and is renamed there; the skipped files
        // stay untouched.
        foreach (var f in new[] { "BR-100.ipt", "BR-100.idw", "SH-300.ipt", "Drawings/SH-300.idw", "Bolt.ipt", "Cover.ipt", "HingePin.ipt" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);
        foreach (var f in new[] { "Bracket.ipt", "Bracket.idw", "Shaft.ipt", "Drawings/Shaft.idw" })
            Assert.False(File.Exists(Path.Combine(dir, f)), f);
        var frame = File.ReadAllText(Path.Combine(dir, "Frame.iam"));
        Assert.Contains("\"BR-100.ipt\"", frame);
        Assert.Contains("\"SH-300.ipt\"", frame);
        // The grid is refreshed and shows the new file name.
        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), g => (string)g.Cells["File"].Value == "BR-100");
        form.Close();
    }

    [Fact]
    public void RenameSelectedToPartNumber_WithAnIPartRowInLite_AsksForTheLicence_AndCancelRenamesNothing()
    {
        var dir = TestEnv.Samples();
        var app = TestEnv.Inventor(Path.Combine(dir, "Frame.iam"));
        var form = TestEnv.Window(app, new Settings { TreeView = false });
        var grid = Priv.Get<DataGridView>(form, "_grid");
        // Only the batch dialog is confirmed; every other dialog, the licence question included,
        // is cancelled.
        using var user = new User(f => f is BatchRenameDialog ? User.Click(f, "Rename") : User.Cancel(f));

        grid.ClearSelection();
        // With no rows highlighted the command only shows a message and renames nothing.
        Priv.Call(form, "RenameSelectedToPartNumber");                              // nothing selected
        Assert.Contains(user.Said, s => s.Contains("Select rows first"));

        foreach (DataGridViewRow g in grid.Rows)
            g.Selected = ((PartRow)g.Tag).FileNameNoExt is "W-8" or "Bracket";
        Priv.Call(form, "RenameSelectedToPartNumber");
        Assert.Contains(user.Said, s => s.Contains("Working with iPart members is a Pro feature"));
        // The batch dialog never opened, so cancelling the licence question stops the whole
        // command.
        Assert.DoesNotContain(user.Said, s => s.Contains("File name ← part number"));
        // Bracket, not an iPart, is left alone too: nothing is renamed once the question is
        // cancelled.
        Assert.True(File.Exists(Path.Combine(dir, "Bracket.ipt")));
        Assert.Equal("W-8", Row(form, "W-8").MemberName);
        form.Close();
    }
}
