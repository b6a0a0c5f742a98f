/*
 * Exercises the main window's grid: sorting, tree expand and collapse, ticks, bulk formats,
 * filtering, search, Show in folder and Copy table. Helpers read the visible rows through each
 * grid row's Tag, a PartRow, and call the window's private handlers by reflection, as the window's
 * own events would. Most tests start in the flat list and switch to the tree through the toolbar
 * button.
 */
using InvExport;

namespace InvExport.Tests;

public class TableTests
{
    static DataGridView Grid(MainForm form) => Priv.Get<DataGridView>(form, "_grid");

    static string Status(MainForm form) => Priv.Get<ToolStripStatusLabel>(form, "_stMsg").Text;

    static string Count(MainForm form) => Priv.Get<ToolStripStatusLabel>(form, "_stCount").Text;

    static IEnumerable<DataGridViewRow> Rows(MainForm form) => Grid(form).Rows.Cast<DataGridViewRow>();

    /// <summary>
    /// The visible rows' file names in grid order, joined by spaces, so one string captures both
    /// filter and sort.
    /// </summary>
    static string Shown(MainForm form) => string.Join(" ", Rows(form).Where(g => g.Visible).Select(g => ((PartRow)g.Tag!).FileNameNoExt));

    static DataGridViewRow GridRow(MainForm form, string file) => Rows(form).First(g => ((PartRow)g.Tag!).FileNameNoExt == file);

    /// <summary>
    /// Highlights exactly one row; the bulk commands act on the highlighted rows.
    /// </summary>
    static void Highlight(MainForm form, string file)
    {
        Grid(form).ClearSelection();
        GridRow(form, file).Selected = true;
    }

    static PartRow Part(MainForm form, string file) => form.Data.Rows.First(r => r.FileNameNoExt == file);

    [Fact]
    public void Table_SortsCollapsesTicksAndSetsFormatsForTheHighlightedRows()
    {
        using var form = TestEnv.Window(TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam")), new Settings { TreeView = false });
        var grid = Grid(form);
        var original = Shown(form);
        // Reads TotalQty in current grid order so it can be compared with a sorted copy of itself.
        List<int> Qtys() => Rows(form).Select(g => ((PartRow)g.Tag!).TotalQty).ToList();

        Priv.Call(form, "SortBy", "Qty");
        Assert.Equal(Qtys().OrderBy(q => q), Qtys());
        Assert.Equal(SortOrder.Ascending, grid.Columns["Qty"].HeaderCell.SortGlyphDirection);
        Priv.Call(form, "SortBy", "Qty");
        Assert.Equal(Qtys().OrderByDescending(q => q), Qtys());
        Assert.Equal("Sorted: Qty ▼", Status(form));
        // A third click on the same column clears the sort and restores the loaded order.
        Priv.Call(form, "SortBy", "Qty");
        Assert.Equal(original, Shown(form));
        Assert.Equal(SortOrder.None, grid.Columns["Qty"].HeaderCell.SortGlyphDirection);

        // Tree: sub-assemblies start collapsed; the arrow opens one, Collapse all closes it again.
        Priv.Get<ToolStripButton>(form, "_btnTree").Checked = true;
        Assert.Equal("Frame Bracket Cover Shaft Tube Plate Hinge W-8", Shown(form));
        var hinge = form.Data.Root.Children.First(n => n.Row.FileNameNoExt == "Hinge");
        // A sub-assembly starts collapsed; toggling it adds its children right below it in the
        // grid.
        Priv.Call(form, "ToggleExpand", hinge, null);
        Assert.Equal("Frame Bracket Cover Shaft Tube Plate Hinge Bracket HingePin W-8", Shown(form));
        Assert.Same(hinge.Grid, grid.CurrentRow);                              // still current: the next ← / → acts on it
        // Collapses every level of the tree.
        Priv.Call(form, "ExpandAll", false, int.MaxValue);
        Assert.False(hinge.Expanded);

        // Ticks: none, then the highlighted sub-assembly with everything inside it, then all by the header.
        Priv.Call(form, "SetAll", false);
        Assert.Equal("0 of 9 files ticked", Count(form));
        Highlight(form, "Hinge");
        // Ticking a highlighted assembly ticks everything inside it as well.
        Priv.Call(form, "SetSelected", true);
        Assert.Equal("Bracket Hinge HingePin", string.Join(" ", form.Data.Rows.Where(r => r.Selected).Select(r => r.FileNameNoExt).OrderBy(x => x)));
        // A left click on the Sel header, row index -1, ticks every file.
        Priv.Call(form, "Grid_HeaderClick", grid, new DataGridViewCellMouseEventArgs(grid.Columns["Sel"].Index, -1, 5, 5,
            new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
        Assert.Equal("9 of 9 files ticked", Count(form));

        // Bulk format on the highlighted assembly reaches the sheet metal inside it only.
        Priv.Call(form, "BulkFormat", "DXF", false);
        // Bracket sits inside the highlighted Hinge; Cover is outside it and keeps DXF on.
        Assert.False(Part(form, "Bracket").Dxf);
        Assert.True(Part(form, "Cover").Dxf);
        // Only one file is counted: the highlighted assembly's contents hold one sheet-metal part,
        // Bracket.
        Assert.Equal("DXF off for 1 file(s).", Status(form));

        grid.CurrentCell = GridRow(form, "Shaft").Cells["File"];
        using var user = new User(f => User.Click(f, "OK"));
        // Shows the output file names for the current row, here Shaft, in a message box.
        Priv.Call(form, "PreviewNames");
        Assert.Contains(user.Said, t => t.Contains("File names for SH-300") && t.Contains("SH-300_RevD.pdf") && t.Contains("SH-300_FLAT.stp"));
    }

    [Fact]
    public void SortBy_NumbersNumeric_TextNatural_BlanksLast()
    {
        var dir = TestEnv.NewFolder();
        // Thickness is set only on the sheet-metal parts; P3 and the assembly have none.
        TestEnv.Model(dir, "P10.ipt", """{ "PropertySets": { "Design Tracking Properties": { "Part Number": "DWG-10" } }, "SheetMetal": { "Thickness": 1.0 } }""");
        TestEnv.Model(dir, "P2.ipt", """{ "PropertySets": { "Design Tracking Properties": { "Part Number": "DWG-2" } }, "SheetMetal": { "Thickness": 0.2 } }""");
        TestEnv.Model(dir, "P3.ipt", """{ "PropertySets": { "Design Tracking Properties": { "Part Number": "dwg-3" } } }""");
        var asm = TestEnv.Model(dir, "Asm.iam", """
            { "PropertySets": { "Design Tracking Properties": { "Part Number": "ASM-1" } },
              "Occurrences": [ { "File": "P10.ipt" }, { "File": "P3.ipt" }, { "File": "P2.ipt" } ] }
            """);
        using var form = TestEnv.Window(TestEnv.Inventor(asm), new Settings { TreeView = false });

        Priv.Call(form, "SortBy", "PartNumber");
        // dwg-3 sorting between DWG-2 and DWG-10 shows text is compared without case and numbers
        // inside it by value.
        Assert.Equal("Asm P2 P3 P10", Shown(form));              // ASM-1, DWG-2, dwg-3, DWG-10
        Priv.Call(form, "SortBy", "PartNumber");
        Assert.Equal("P10 P3 P2 Asm", Shown(form));

        Priv.Call(form, "SortBy", "Thk");                         // 2 mm, 10 mm, then the parts without a thickness
        Assert.Equal("P2 P10 Asm P3", Shown(form));
        Priv.Call(form, "SortBy", "Thk");
        // Descending reverses the thicknesses but still leaves the blanks at the end.
        Assert.Equal("P10 P2 Asm P3", Shown(form));
    }

    [Fact]
    public void Filter_ShowsTheChosenKindAndSearchesTheVisibleColumns()
    {
        using var form = TestEnv.Window(TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam")), new Settings { TreeView = false });
        var show = Priv.Get<ToolStripComboBox>(form, "_show");
        var search = Priv.Get<ToolStripTextBox>(form, "_search");

        show.SelectedIndex = 1;
        Assert.Equal("Bracket Cover", Shown(form));
        // When a filter hides rows, the count adds the total number of files.
        Assert.Equal("2 of 2 files ticked (9 total)", Count(form));
        show.SelectedIndex = 2;
        Assert.Equal("Shaft Tube Plate HingePin W-8", Shown(form));
        show.SelectedIndex = 3;
        Assert.Equal("Frame Hinge", Shown(form));
        show.SelectedIndex = 0;

        // Search goes by any visible column, here Description.
        search.Text = "hinge PIN";                                 // the description, any case
        Assert.Equal("HingePin", Shown(form));
        // Hiding a column takes it out of the search, so no row matches any more.
        Grid(form).Columns["Description"].Visible = false;
        Priv.Call(form, "ApplyFilter");
        Assert.Equal("", Shown(form));
        Assert.Equal("No rows match", Priv.Get<Label>(form, "_ovTitle").Text);
        // An overlay on the grid shows the no-match message.
        Assert.True(Priv.Get<Panel>(form, "_overlay").Visible);

        // In the tree a match deep inside shows with the assemblies leading to it.
        search.Text = "HP-410";
        Priv.Get<ToolStripButton>(form, "_btnTree").Checked = true;
        // Only HingePin matches, and Frame and Hinge are shown as the assemblies leading to it.
        Assert.Equal("Frame Hinge HingePin", Shown(form));
        Assert.False(Priv.Get<Panel>(form, "_overlay").Visible);
    }

    [Fact]
    public void ShowInFolder_AndCopyTable_HandTheRowToExplorerAndTheClipboard()
    {
        using var form = TestEnv.Window(TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam")), new Settings { TreeView = false });
        var bracket = Part(form, "Bracket");

        // An explorer.exe that writes down what it was asked to show.
        var bin = TestEnv.NewFolder();
        var said = Path.Combine(bin, "said.txt");
        // A shell script named explorer.exe that writes its arguments to said.txt; the PATH change
        // below makes the window start it.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\nprintf '%s' \"$*\" > '{said}'\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe"))!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts the fake explorer first on PATH; finally restores the old value.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            Priv.Call(form, "ShowInExplorer", bracket);
            // Polls up to 100 × 50 ms = 5 s for the script to start, then waits 100 ms so it can
            // finish writing.
            for (int i = 0; i < 100 && !File.Exists(said); i++) Thread.Sleep(50);
            Thread.Sleep(100);
            // Quotes are stripped, so the check holds whether the path was quoted or not.
            Assert.Equal("/select," + bracket.ModelPath, File.ReadAllText(said).Replace("\"", ""));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }

        Priv.Call(form, "CopyTable");
        Assert.Equal("Table copied — paste into Excel.", Status(form));
        // The copied table is tab-separated, with a header line first.
        var lines = Clipboard.GetText().Split('\n');
        Assert.StartsWith("Type\tFile name\t", lines[0]);
        Assert.Contains(lines, l => l.Contains("Bracket\t") && l.Contains("BR-100"));
    }
}
