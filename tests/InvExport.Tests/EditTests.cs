using InvExport;

namespace InvExport.Tests;

public class EditTests
{
    static DataGridViewCell Cell(MainForm form, string file, string column, int nth = 0) =>
        Priv.Get<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>().Where(g => g.Tag is PartRow r && r.FileNameNoExt == file).ElementAt(nth).Cells[column];

    // Types a value into a cell of the row showing this file, as the user does.
    static DataGridViewCell Edit(MainForm form, string file, string column, string value, int nth = 0)
    {
        var cell = Cell(form, file, column, nth);
        TestEnv.Type(cell, value);
        return cell;
    }

    static string Pn(Inventor.Application app, string path) =>
        (string)app.Documents.get_ItemByName(path).PropertySets["Design Tracking Properties"]["Part Number"].Value;

    static void CtrlS(MainForm form) => Priv.Call(form, "ProcessCmdKey", new Message(), Keys.Control | Keys.S);

    [Fact]
    public void EditedPartNumberAndDescription_GoToTheIProperties_AndCtrlSSavesExactlyTheChangedFiles()
    {
        var dir = TestEnv.Samples();
        var app = TestEnv.Inventor(Path.Combine(dir, "Frame.iam"));
        var form = TestEnv.Window(app, new Settings { TreeView = false });
        string bracket = Path.Combine(dir, "Bracket.ipt"), shaft = Path.Combine(dir, "Shaft.ipt"), cover = Path.Combine(dir, "Cover.ipt");
        string coverBefore = File.ReadAllText(cover);
        var coverTime = File.GetLastWriteTimeUtc(cover);

        var pn = Edit(form, "Bracket", "PartNumber", "BR-200");
        var desc = Edit(form, "Shaft", "Description", "Drive shaft, hardened");
        Assert.Equal("BR-200", Pn(app, bracket));
        Assert.Equal("Drive shaft, hardened", app.Documents.get_ItemByName(shaft).PropertySets["Design Tracking Properties"]["Description"].Value);
        Assert.True(pn.Style.Font?.Italic);
        Assert.True(desc.Style.Font?.Italic);
        Assert.DoesNotContain("BR-200", File.ReadAllText(bracket));          // not saved yet

        var listed = new List<string>();
        using (var user = new User(f =>
        {
            if (f is UnsavedDialog)
                listed.AddRange(User.Controls(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.Text));
            return User.Click(f, "Save all");
        }))
        {
            CtrlS(form);
            Assert.Contains(user.Said, s => s.Contains("Save changed files"));
        }

        Assert.Equal(new[] { "Bracket.ipt", "Shaft.ipt" }, listed.OrderBy(x => x));
        Assert.Contains("BR-200", File.ReadAllText(bracket));
        Assert.Contains("Drive shaft, hardened", File.ReadAllText(shaft));
        Assert.Equal(coverBefore, File.ReadAllText(cover));
        Assert.Equal(coverTime, File.GetLastWriteTimeUtc(cover));
        Assert.False(app.Documents.get_ItemByName(bracket).Dirty);
        Assert.Null(pn.Style.Font);                                            // the "changed" mark is gone
        form.Close();
    }

    [Fact]
    public void EmptyPartNumber_IsRefusedWithTheOldValueBack_AndThenThereIsNothingToSave()
    {
        var dir = TestEnv.Samples();
        var app = TestEnv.Inventor(Path.Combine(dir, "Frame.iam"));
        var form = TestEnv.Window(app, new Settings { TreeView = false });
        using var user = new User(f => User.Click(f, "OK"));

        var cell = Edit(form, "Bracket", "PartNumber", "  ");
        Assert.Contains(user.Said, s => s.Contains("Part number can't be empty"));
        Assert.Equal("BR-100", cell.Value);
        Assert.Equal("BR-100", Pn(app, Path.Combine(dir, "Bracket.ipt")));
        Assert.Null(cell.Style.Font);

        int dialogs = user.Said.Count;
        CtrlS(form);
        Assert.Equal(dialogs, user.Said.Count);                                // no save dialog
        Assert.StartsWith("Nothing to save", Priv.Get<ToolStripStatusLabel>(form, "_stMsg").Text);
        form.Close();
    }

    [Fact]
    public void IPartTableCells_AskForPro_AndTheMemberPartNumber_IsWrittenToTheFactoryTable_AndSavedWithSaveAll()
    {
        var dir = TestEnv.Samples();
        string washer = Path.Combine(dir, "Washer.ipt");
        var app = TestEnv.Inventor(washer);
        var form = TestEnv.Window(app, new Settings { TreeView = false });
        var table = ((Inventor.PartDocument)app.Documents.get_ItemByName(washer)).ComponentDefinition.iPartFactory.TableRows[2];

        var thk = Cell(form, "Washer", "ip:Thickness [mm]", nth: 1);             // row 2 = W-8
        thk.DataGridView.CurrentCell = thk;
        using (var gate = new User(User.Cancel))
        {
            Assert.False(thk.DataGridView.BeginEdit(true));                        // Lite: the table cell stays as it is
            Assert.Contains(gate.Said, s => s.Contains("Working with iPart members is a Pro feature"));
        }
        var pn = Edit(form, "Washer", "PartNumber", "WS-08X", nth: 1);
        Assert.Equal("WS-08X", table["Part Number"].Value);                       // the table column, not the factory iProperty
        Assert.Equal("WS", Pn(app, washer));
        Assert.True(pn.Style.Font?.Italic);

        // a column that is not in the table is refused
        var row = form.Data.Rows[1];
        var ex = Assert.Throws<FriendlyException>(() => new Renamer(app).SetIPartCell(row, "Colour", "red"));
        Assert.Contains("not in the iPart table", ex.Message);

        using (var user = new User(f => User.Click(f, "Save all")))
            CtrlS(form);
        Assert.Contains("WS-08X", File.ReadAllText(washer));
        form.Close();
    }
}
