/*
 * Tests how Collector builds the part table from a simulated Inventor session and how MainForm
 * shows it. The tests cover row kinds, per-parent and total quantities, and which components the
 * scan settings skip, flatten or include. They also cover sheet-metal thickness and flat-pattern
 * values, iPart factory members, the drawing search order, the overlay shown when nothing can be
 * read, and reopening the window on a theme change. Extra models and drawings are written by
 * TestEnv.Model from JSON descriptions, and rows are picked by file name through the helpers
 * below.
 */
using InvExport;

namespace InvExport.Tests;

public class LoadTests
{
    /// <summary>
    /// Takes the first row whose model file name matches; First throws when none does, so a missing
    /// row fails the test.
    /// </summary>
    static PartRow Row(CollectResult data, string file) => data.Rows.First(r => Path.GetFileName(r.ModelPath) == file);

    /// <summary>
    /// File names of all rows in collect order, used to check row counts and which files were
    /// skipped.
    /// </summary>
    static List<string> Files(CollectResult data) => data.Rows.Select(r => Path.GetFileName(r.ModelPath)).ToList();

    /// <summary>
    /// The overlay title tells which empty state the window is in.
    /// </summary>
    static string Overlay(MainForm form) => Priv.Get<Label>(form, "_ovTitle").Text;

    /// <summary>
    /// Collects straight from the active document of a fresh simulated Inventor, with no window.
    /// </summary>
    static CollectResult Collect(string model, Settings s)
    {
        var app = TestEnv.Inventor(model);
        return Collector.Collect(app, app.ActiveDocument, s);
    }

    [Fact]
    public void LoadActiveDocument_ShowsTheAssemblyAsATreeWithKindsQuantitiesAndDrawings()
    {
        var samples = TestEnv.Samples();
        using var form = TestEnv.Window(TestEnv.Inventor(Path.Combine(samples, "Frame.iam")), new Settings());
        var data = form.Data;

        Assert.Equal("Export Expert Tool — Frame.iam", form.Text);
        Assert.False(Priv.Get<Panel>(form, "_overlay").Visible);
        Assert.Equal(RowKind.Assembly, Row(data, "Frame.iam").Kind);
        Assert.Equal(RowKind.SheetMetal, Row(data, "Bracket.ipt").Kind);
        Assert.Equal(RowKind.Part, Row(data, "Shaft.ipt").Kind);
        Assert.Equal(RowKind.Assembly, Row(data, "Hinge.iam").Kind);
        Assert.Equal("Part (iPart)", Row(data, "W-8.ipt").TypeText);

        // Frame's own level: the phantom weldment's tubes and plate sit directly under it.
        Assert.Equal("Bracket×2 Cover×1 Shaft×1 Tube×2 Plate×1 Hinge×2 W-8×2",
            string.Join(" ", data.Root.Children.Select(n => n.Row.FileNameNoExt + "×" + n.QtyInParent)));
        // Each Hinge holds one Bracket and one HingePin at its own level.
        Assert.Equal("Bracket×1 HingePin×1", string.Join(" ", data.Root.Children.First(n => n.Row.FileNameNoExt == "Hinge")
            .Children.Select(n => n.Row.FileNameNoExt + "×" + n.QtyInParent)));
        // QtyInParent above is per level, while TotalQty is counted through the whole tree.
        Assert.Equal(4, Row(data, "Bracket.ipt").TotalQty);

        // Bracket's drawing sits beside the model and Shaft's sits in a Drawings subfolder; Cover
        // has none, which gives an empty string rather than null.
        Assert.Equal(Path.Combine(samples, "Bracket.idw"), Row(data, "Bracket.ipt").DrawingPath);
        Assert.Equal(Path.Combine(samples, "Drawings", "Shaft.idw"), Row(data, "Shaft.ipt").DrawingPath);
        Assert.Equal("", Row(data, "Cover.ipt").DrawingPath);

        var grid = Priv.Get<DataGridView>(form, "_grid");
        // The grid has one row per tree node, so a part used under several parents appears more
        // than once.
        Assert.Equal(data.Root.SelfAndDescendants().Count(), grid.Rows.Count);
    }

    [Fact]
    public void Collect_SkipsFlattensAndIncludesComponentsPerTheScanSettings()
    {
        var frame = Path.Combine(TestEnv.Samples(), "Frame.iam");

        var def = Collect(frame, new Settings());
        var files = Files(def);
        // The nine rows left are Frame, Bracket, Cover, Shaft, Tube, Plate, Hinge, HingePin and
        // W-8.
        foreach (var skipped in new[] { "Weldment.iam", "Pin.ipt", "Cap.ipt", "Skeleton.ipt", "Bolt.ipt" })
            Assert.DoesNotContain(skipped, files);
        Assert.Equal(9, files.Count);                           // the virtual grease gives no row either
        Assert.Equal(2, Row(def, "Tube.ipt").Qty);
        Assert.Equal(2, Row(def, "HingePin.ipt").Qty);
        Assert.Equal(4, Row(def, "Bracket.ipt").Qty);           // 2 in Frame + 1 in each of 2 Hinges
        Assert.False(Row(def, "Hinge.iam").StructureOnly);

        // Turning on reference and Content Center parts adds Skeleton and Bolt rows, and Bolt
        // carries the _ContentCenter flag. With sub-assemblies off, Hinge stays only as a
        // structure row.
        var all = Collect(frame, new Settings { IncludeReference = true, IncludeContentCenter = true, IncludeSubAssemblies = false });
        Assert.Equal(1, Row(all, "Skeleton.ipt").Qty);
        Assert.Equal(4, Row(all, "Bolt.ipt").Qty);
        Assert.Equal("1", Row(all, "Bolt.ipt").Get("_ContentCenter"));
        Assert.True(Row(all, "Hinge.iam").StructureOnly);
        Assert.Equal(4, Row(all, "Bracket.ipt").Qty);           // parts inside a group still count
    }

    [Fact]
    public void Collect_ReadsSheetMetalThicknessAndFlatPattern()
    {
        var data = Collect(Path.Combine(TestEnv.Samples(), "Frame.iam"), new Settings());

        // Bracket has a flat pattern. Thickness and flat size come as display text and as per-unit
        // values, with inches rounded: 2 mm / 25.4 = 0.07874 gives 0.0787, and 80 mm / 25.4 =
        // 3.1496 gives 3.15.
        var bracket = Row(data, "Bracket.ipt");
        Assert.True(bracket.HasFlat);
        Assert.Equal("2 mm", bracket.ThicknessText);
        Assert.Equal("2", bracket.Get("Thickness_mm"));
        Assert.Equal("0.0787", bracket.Get("Thickness_in"));
        Assert.Equal("184 x 80 mm", bracket.FlatSize);
        Assert.Equal("184", bracket.Get("FlatLength_mm"));
        Assert.Equal("3.15", bracket.Get("FlatWidth_in"));

        // Cover is sheet metal without a flat pattern, so HasFlat is false and FlatSize is empty,
        // while the thickness is still read.
        var cover = Row(data, "Cover.ipt");
        Assert.False(cover.HasFlat);
        Assert.Equal("1.5 mm", cover.ThicknessText);
        Assert.Equal("", cover.FlatSize);

        // A plain part gives null for HasFlat and no thickness, and cannot export DXF.
        var shaft = Row(data, "Shaft.ipt");
        Assert.Null(shaft.HasFlat);
        Assert.Equal("", shaft.ThicknessText);
        Assert.False(shaft.CanDxf);
    }

    [Fact]
    public void LoadActiveDocument_OnADrawing_LoadsItsModelAndUsesThatDrawingForTheTopRow()
    {
        var samples = TestEnv.Samples();
        // This drawing references Frame.iam. Opening it loads Frame as the root and makes this
        // drawing the top row's drawing, while lower rows still get their own drawings.
        var idw = TestEnv.Model(samples, "Layout-2.idw", """{ "Drawing": { "Model": "Frame.iam", "Sheets": 1 } }""");
        using var form = TestEnv.Window(TestEnv.Inventor(idw), new Settings());

        Assert.Equal("Frame.iam", form.Data.RootName);
        Assert.Equal(Path.Combine(samples, "Frame.iam"), form.Data.Rows[0].ModelPath);
        Assert.Equal(idw, form.Data.Rows[0].DrawingPath);
        Assert.Equal(Path.Combine(samples, "Bracket.idw"), Row(form.Data, "Bracket.ipt").DrawingPath);
    }

    [Fact]
    public void Collect_OnAnIPartFactory_GivesOneRowPerMember_UnlessTurnedOff()
    {
        var samples = TestEnv.Samples();
        var factory = Path.Combine(samples, "Washer.ipt");
        // Separate drawings for member W-6 and for the factory itself, so the test can tell which
        // one each row takes.
        TestEnv.Model(samples, "W-6.idw", """{ "Drawing": { "Model": "Washer.ipt" } }""");
        TestEnv.Model(samples, "Washer.idw", """{ "Drawing": { "Model": "Washer.ipt" } }""");

        var rows = Collect(factory, new Settings()).Rows;
        Assert.All(rows, r => Assert.Equal(RowKind.FactoryRow, r.Kind));
        // Members follow factory table order, each with its own member name, part number and
        // Thickness parameter.
        Assert.Equal("W-6:WS-06:1.6 W-8:WS-08:2 W-10:WS-10:2.5",
            string.Join(" ", rows.Select(r => $"{r.MemberName}:{r.PartNumber}:{r.Params["Thickness"]}")));
        // The second member, W-8, has index 2, and member rows label their file-name column as
        // Member.
        Assert.Equal(2, rows[1].FactoryRowIndex);
        Assert.Equal("Member", rows[1].FileNameColumn);
        // a member row takes only its own member's drawing, never the factory's
        Assert.Equal(Path.Combine(samples, "W-6.idw"), rows[0].DrawingPath);
        Assert.Equal("", rows[1].DrawingPath);

        // With ExpandFactoryMembers off, the factory gives a single row, and that row takes the
        // factory's own drawing.
        var one = Collect(factory, new Settings { ExpandFactoryMembers = false }).Rows.Single();
        Assert.Equal("Part (iPart factory)", one.TypeText);
        Assert.Equal(Path.Combine(samples, "Washer.idw"), one.DrawingPath);

        // Opening a member file directly gives one member row that points back to its factory and
        // reads its iPart table columns.
        var member = Collect(Path.Combine(samples, "Washer", "W-8.ipt"), new Settings()).Rows.Single();
        Assert.True(member.IsMember);
        Assert.Equal("W-8", member.MemberName);
        Assert.Equal(factory, member.FactoryPath);
        Assert.Equal("2 mm", member.IPartCols["Thickness [mm]"]);
    }

    [Fact]
    public void Collect_FindsDrawingsBesideInDrawingsInIdwInTheParentThenInTheSearchFolders()
    {
        var root = TestEnv.NewFolder();
        var models = Path.Combine(root, "models");
        var search = TestEnv.NewFolder();
        const string dwg = """{ "Drawing": { } }""";
        // Nine parts, A to I, are referenced by one assembly, and each part's drawings are placed
        // to test a different step of the search.
        var letters = "ABCDEFGHI".Select(c => c.ToString()).ToList();
        foreach (var n in letters) TestEnv.Model(models, n + ".ipt", """{ "Units": "mm" }""");
        var top = TestEnv.Model(models, "Top.iam",
            "{ \"Occurrences\": [" + string.Join(",", letters.Select(n => $"{{ \"File\": \"{n}.ipt\" }}")) + "] }");

        // A is found beside the model rather than in Drawings, B in Drawings rather than IDW, C in
        // IDW rather than the parent folder, D in the parent folder rather than a search folder,
        // and E as the search folder's E.idw rather than deep/E.dwg. F takes the .idw over a .dwg
        // in the same folder, and H takes the only .dwg beside the model.
        foreach (var (dir, file) in new[]
        {
            (models, "A.idw"), (Path.Combine(models, "Drawings"), "A.idw"),
            (Path.Combine(models, "Drawings"), "B.idw"), (Path.Combine(models, "IDW"), "B.idw"),
            (Path.Combine(models, "IDW"), "C.idw"), (root, "C.idw"),
            (root, "D.idw"), (search, "D.idw"),
            (Path.Combine(search, "deep"), "E.dwg"), (search, "E.idw"),
            (models, "F.dwg"), (models, "F.idw"),
            (search, "G.idw"),
            (models, "H.dwg"),
            (Path.Combine(search, "locked"), "X.idw"), (Path.Combine(search, "deep", "deeper"), "I.idw"),
        })
            TestEnv.Model(dir, file, dwg);
        // G.dwg beside the model is plain text, so G falls through to the search folder's G.idw.
        File.WriteAllText(Path.Combine(models, "G.dwg"), "AC1032 AutoCAD drawing");   // not an Inventor drawing

        CollectResult data = null!;   // a search folder holding a folder it can't read is still searched
        // The search folders are separated by ';' with spaces around it, and a folder that does
        // not exist (root/missing) does not stop the search.
        TestEnv.Unreadable(Path.Combine(search, "locked"), () =>
            data = Collect(top, new Settings { DrawingSearchFolders = search + " ; " + Path.Combine(root, "missing") }));
        string Found(string n) => Row(data, n + ".ipt").DrawingPath;

        Assert.Equal(Path.Combine(models, "A.idw"), Found("A"));
        Assert.Equal(Path.Combine(models, "Drawings", "B.idw"), Found("B"));
        Assert.Equal(Path.Combine(models, "IDW", "C.idw"), Found("C"));
        Assert.Equal(Path.Combine(root, "D.idw"), Found("D"));
        Assert.Equal(Path.Combine(search, "E.idw"), Found("E"));
        Assert.Equal(Path.Combine(models, "F.idw"), Found("F"));
        Assert.Equal(Path.Combine(search, "G.idw"), Found("G"));
        Assert.Equal(Path.Combine(models, "H.dwg"), Found("H"));
        Assert.Equal(Path.Combine(search, "deep", "deeper", "I.idw"), Found("I"));
        // Top.iam has no drawing anywhere, so its path stays empty.
        Assert.Equal("", Row(data, "Top.iam").DrawingPath);
    }

    [Fact]
    public void LoadActiveDocument_ShowsAnOverlayWhenThereIsNothingToRead()
    {
        var samples = TestEnv.Samples();
        // Inventor starts with no document open.
        var app = TestEnv.Inventor();
        using var form = TestEnv.Window(app, new Settings());
        Assert.Equal("No document is open", Overlay(form));
        Assert.False(form.HasData);

        // A new, unsaved part has no file yet, so the overlay asks the user to save it and shows
        // the document's name with a Save as button.
        var part = app.Documents.Add(Inventor.DocumentTypeEnum.kPartDocumentObject, "", true);
        form.LoadActiveDocument();
        Assert.Equal("Save this document first", Overlay(form));
        Assert.Contains(part.DisplayName, Priv.Get<Label>(form, "_ovText").Text);
        Assert.Equal("Save as…", Priv.Get<Button>(form, "_ovButton").Text);

        app.Documents.Open(TestEnv.Model(samples, "Empty.idw", """{ "Drawing": { "Sheets": 1 } }"""), true);
        form.LoadActiveDocument();
        Assert.False(form.HasData);
        Assert.Equal("Nothing to show", Overlay(form));
        Assert.Equal("Drawing has no model reference.", Priv.Get<Label>(form, "_ovText").Text);

        // A table already loaded goes away when the next document can't be read.
        app.Documents.Open(Path.Combine(samples, "Frame.iam"), true);
        form.LoadActiveDocument();
        Assert.True(form.HasData);
        // Damaged.ipt holds text that is not a model description, so loading it through the
        // drawing fails.
        TestEnv.Model(samples, "Damaged.ipt", "not a model");
        app.Documents.Open(TestEnv.Model(samples, "Damaged.idw", """{ "Drawing": { "Model": "Damaged.ipt" } }"""), true);
        form.LoadActiveDocument();
        Assert.Equal("Could not read the document", Overlay(form));
        // A failed load clears Data and empties the grid rather than keeping the previous table.
        Assert.Null(form.Data);
        Assert.Equal(0, Priv.Get<DataGridView>(form, "_grid").Rows.Count);
    }

    [Fact]
    public void ThemeChange_ReopensTheWindowWithTheSameTable()
    {
        // Theme 0 is saved first, so that switching to 1 is a real change and Settings.Load can
        // show it was stored.
        new Settings { Theme = 0 }.Save();
        var app = TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam"));
        var addin = new AddInServer();
        addin.Activate(new Inventor.ApplicationAddInSite(app), true);
        // Opens the main window through the add-in's command, as a user would.
        app.CommandManager.ControlDefinitions["InvExport_OpenWindow"].Execute();
        var old = Application.OpenForms.OfType<MainForm>().Single(f => f.Data?.Rows[0].ModelPath == app.ActiveDocument.FullFileName);
        var data = old.Data;

        // SetTheme is private and is reached through Priv.
        Priv.Call(old, "SetTheme", 1);
        MainForm? reopened = null;
        // Pumps messages for up to about 2 seconds (100 tries, 20 ms sleep each), until a new
        // MainForm holding the same Data object appears.
        for (int i = 0; i < 100 && reopened == null; i++)
        {
            Application.DoEvents();
            // ReferenceEquals requires the very same table object, so the new window was not
            // reloaded from the model.
            reopened = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f != old && ReferenceEquals(f.Data, data));
            if (reopened == null) Thread.Sleep(20);
        }

        Assert.NotNull(reopened);
        Assert.True(old.IsDisposed);
        Assert.True(reopened!.Visible);
        Assert.Equal(1, Settings.Load().Theme);
        // Deactivating the add-in closes the reopened window.
        addin.Deactivate();
        Assert.True(reopened.IsDisposed);
    }
}
