using InvExport;

namespace InvExport.Tests;

public class ExportTests
{
    // The window on a sample, with the destination folder and the formats set as a user sets them.
    static MainForm Window(string model, string outFolder, Settings s, bool list = true)
    {
        var form = TestEnv.Window(TestEnv.Inventor(model), s);
        Priv.Get<ComboBox>(form, "_folder").Text = outFolder;
        Priv.Get<RadioButton>(form, "_rbFolder").Checked = true;
        foreach (var cb in new[] { "_cbPdf", "_cbDxf", "_cbStep", "_cbFlat" }) Priv.Get<CheckBox>(form, cb).Checked = true;
        Priv.Get<CheckBox>(form, "_cbList").Checked = list;
        return form;
    }

    // The rows of a model as the add-in reads them, with Inventor open on it.
    static (Inventor.Application App, List<PartRow> Rows) Rows(string model, Settings s)
    {
        var app = TestEnv.Inventor(model);
        return (app, Collector.Collect(app, app.ActiveDocument, s).Rows);
    }

    [Fact]
    public void RunExport_WritesEveryTickedFormatAndThePartsList_AndMarksTheRowDone()
    {
        var samples = TestEnv.Samples();
        var outDir = Path.Combine(TestEnv.NewFolder(), "out");
        var s = new Settings();
        s.DxfLayers.First(l => l.Key == "OuterProfileLayer").Name = "CUT";
        s.DxfLayers.First(l => l.Key == "BendLayer").Name = "BEND";
        using var form = Window(Path.Combine(samples, "Bracket.ipt"), outDir, s);
        Priv.Get<ToolStripTextBox>(form, "_job").Text = "J42";   // {Job} in the parts list name
        using var user = new User(User.Cancel);               // "Done" → Cancel

        Priv.Call(form, "RunExport");

        Assert.Contains(user.Said, t => t.Contains("Done — 1 row exported") && t.Contains("J42_PartsList.xlsx"));
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(outDir, "BR-100_RevB.pdf")));
        var dxf = File.ReadAllText(Path.Combine(outDir, "BR-100_2mm_Steel, Mild.dxf"));
        Assert.Contains("\nCUT\n", dxf);
        Assert.Contains("\nBEND\n", dxf);
        Assert.Contains("PRODUCT('BR-100'", File.ReadAllText(Path.Combine(outDir, "BR-100_RevB.stp")));
        Assert.Contains("BLOCK('flat'", File.ReadAllText(Path.Combine(outDir, "BR-100_FLAT_2mm.stp")));
        Assert.Equal("PK", File.ReadAllText(Path.Combine(outDir, "J42_PartsList.xlsx"))[..2]);
        var row = form.Data.Rows[0];
        Assert.Equal("✔ STEP, DXF, Flat STEP, PDF", row.Status);
        Assert.False(row.Failed);
    }

    [Fact]
    public void RunExport_InLite_RefusesPdfForSeveralRows()
    {
        var outDir = Path.Combine(TestEnv.NewFolder(), "out");
        using var form = Window(Path.Combine(TestEnv.Samples(), "Frame.iam"), outDir, new Settings(), list: false);
        using var user = new User(User.Cancel);

        Priv.Call(form, "RunExport");                           // Bracket.idw and Drawings/Shaft.idw both ticked

        Assert.Contains(user.Said, t => t.Contains("Exporting PDF for several rows at once is a Pro feature"));
        Assert.False(Directory.Exists(outDir));
        Assert.All(form.Data.Rows, r => Assert.Equal("", r.Status));
    }

    [Fact]
    public void RunExport_SavesUnsavedChangesFirst()
    {
        var model = Path.Combine(TestEnv.Samples(), "Bracket.ipt");
        var outDir = Path.Combine(TestEnv.NewFolder(), "out");
        using var form = Window(model, outDir, new Settings(), list: false);
        var doc = Priv.Get<Inventor.Application>(form, "_app").ActiveDocument;
        doc.PropertySets["Design Tracking Properties"]["Description"].Value = "Bracket, changed";
        Assert.True(doc.Dirty);
        using var user = new User(f => User.Click(f, "Save all and export") || User.Cancel(f));

        Priv.Call(form, "RunExport");

        Assert.Contains(user.Said, t => t.Contains("Save your changes before exporting"));
        Assert.False(doc.Dirty);
        Assert.Contains("Bracket, changed", File.ReadAllText(model));
        Assert.True(File.Exists(Path.Combine(outDir, "BR-100_RevB.stp")));
        Assert.StartsWith("✔", form.Data.Rows[0].Status);
    }

    [Fact]
    public void Exporter_WritesEachFormatIntoTheFolderOrNextToTheModel()
    {
        var samples = TestEnv.Samples();
        var outDir = TestEnv.NewFolder();
        var s = new Settings { StepProtocol = 2 };
        var (app, rows) = Rows(Path.Combine(samples, "Bracket.ipt"), s);
        var r = rows[0];
        using (var ex = new Exporter(app, s, outDir))
            Assert.Equal("✔ STEP, DXF, Flat STEP, PDF", ex.Export(r, new Formats(true, true, true, true)));
        Assert.Equal(new[] { "BR-100_2mm_Steel, Mild.dxf", "BR-100_FLAT_2mm.stp", "BR-100_RevB.pdf", "BR-100_RevB.stp" },
            Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        var step = File.ReadAllText(r.OutFiles["STEP"]);
        Assert.Contains("CONFIG_CONTROL_DESIGN", step);
        Assert.Contains("PRODUCT('BR-100'", step);

        // next to the model, in its sub folder; DWG instead of DXF
        s = new Settings { NextToModel = true, UseSubFolder = true, SubFolder = "Laser", FlatAsDwg = true };
        using (var ex = new Exporter(app, s, outDir))
            Assert.Equal("✔ DWG", ex.Export(r, new Formats(false, true, false, false)));
        Assert.Equal(Path.Combine(samples, "Laser", "BR-100_2mm_Steel, Mild.dwg"), r.OutFiles["DWG"]);
        Assert.StartsWith("FLAT PATTERN DWG", s.BuildDxfOptions());
        Assert.True(File.Exists(r.OutFiles["DWG"]));
    }

    [Fact]
    public void Exporter_DxfFollowsBendLinesPerPartAndAddsTheTextOnlyForTheExport()
    {
        var outDir = TestEnv.NewFolder();
        var s = new Settings { DxfAddText = true, DxfTextLayer = "ETCH", NameDxf = "{PartNumber}" };
        s.DxfLayers.First(l => l.Key == "BendLayer").Name = "BEND";
        var (app, rows) = Rows(Path.Combine(TestEnv.Samples(), "Bracket.ipt"), s);
        var r = rows[0];
        var pd = (Inventor.PartDocument)app.ActiveDocument;
        var flat = ((Inventor.SheetMetalComponentDefinition)pd.ComponentDefinition).FlatPattern;

        using var ex = new Exporter(app, s, outDir);
        ex.Export(r, new Formats(false, true, false, false));
        var dxf = File.ReadAllText(r.OutFiles["DXF"]);
        Assert.Contains("LINE\n8\nBEND\n", dxf);                 // bend lines on by default
        Assert.Contains("TEXT\n8\nETCH\n", dxf);
        Assert.Contains("\n1\nBR-100\n", dxf);
        Assert.Equal(0, flat.Sketches.Count);                     // text sketch removed again
        Assert.False(pd.Dirty);

        r.Bend = false;                                           // this part without bend lines
        s.DxfAddText = false;
        ex.Export(r, new Formats(false, true, false, false));
        dxf = File.ReadAllText(r.OutFiles["DXF"]);
        Assert.DoesNotContain("LINE\n8\nBEND\n", dxf);
        Assert.DoesNotContain("TEXT", dxf);
        Assert.Empty(ex.Problems);
    }

    [Fact]
    public void Exporter_CreatesAMissingFlatPattern_AndWritesTheFlatSizeIntoIProperties()
    {
        var model = Path.Combine(TestEnv.Samples(), "Cover.ipt");
        var s = new Settings { WriteFlatIProps = true };
        var (app, rows) = Rows(model, s);
        var r = rows[0];
        Assert.False(r.HasFlat);

        using (var ex = new Exporter(app, s, TestEnv.NewFolder()))
            Assert.Equal("✔ DXF", ex.Export(r, new Formats(false, true, false, false)));

        var pd = (Inventor.PartDocument)app.ActiveDocument;
        Assert.True(((Inventor.SheetMetalComponentDefinition)pd.ComponentDefinition).HasFlatPattern);
        Assert.True(File.Exists(r.OutFiles["DXF"]));
        var user = pd.PropertySets["Inventor User Defined Properties"];
        Assert.Equal("420 mm", user["FlatLength"].Value);
        Assert.Equal("280 mm", user["FlatWidth"].Value);
        Assert.False(pd.Dirty);                                    // part saved
        Assert.Contains("\"FlatLength\"", File.ReadAllText(model));
    }

    [Fact]
    public void Exporter_ReportsAFailedFormatWithItsHint_WhileTheOthersStillExport()
    {
        var outDir = TestEnv.NewFolder();
        var s = new Settings { Overwrite = false };
        var (app, rows) = Rows(Path.Combine(TestEnv.Samples(), "Cover.ipt"), s);
        var r = rows[0];
        File.WriteAllText(Path.Combine(outDir, "CV-210_RevA.stp"), "old");

        using var ex = new Exporter(app, s, outDir);
        var status = ex.Export(r, new Formats(true, true, true, false));     // STEP exists, no drawing for PDF

        Assert.Equal("⚠ DXF ok, 2 failed (click for details)", status);
        Assert.True(r.Failed);
        Assert.Equal("old", File.ReadAllText(Path.Combine(outDir, "CV-210_RevA.stp")));
        Assert.True(File.Exists(r.OutFiles["DXF"]));
        Assert.Collection(ex.Problems,
            p => { Assert.Equal("STEP", p.What); Assert.StartsWith("Turn on 'Overwrite existing files'", p.Hint); },
            p => { Assert.Equal("PDF", p.What); Assert.Contains("Choose drawing", p.Hint); });
    }

    [Fact]
    public void Exporter_ExportsAnIPartFactoryRowThroughItsGeneratedMember()
    {
        var samples = TestEnv.Samples();
        var s = new Settings();
        var (app, rows) = Rows(Path.Combine(samples, "Washer.ipt"), s);
        var r = rows.Single(x => x.Kind == RowKind.FactoryRow && x.MemberName == "W-10");
        var outDir = TestEnv.NewFolder();

        using (var ex = new Exporter(app, s, outDir))
            Assert.Equal("✔ STEP", ex.Export(r, new Formats(false, false, true, false)));

        Assert.True(File.Exists(Path.Combine(samples, "Washer", "W-10.ipt")));
        Assert.Contains("PRODUCT('WS-10'", File.ReadAllText(Path.Combine(outDir, "WS-10_RevA.stp")));
    }

    [Fact]
    public void BuildDxfOptions_FollowsBendOverrideCustomStringAndTextLayer()
    {
        var s = new Settings { DxfBendLines = true };
        Assert.DoesNotContain("IV_BEND", s.BuildDxfOptions());
        Assert.DoesNotContain("IV_BEND", s.BuildDxfOptions(true));
        Assert.Contains("IV_BEND;IV_BEND_DOWN;IV_ROLL", s.BuildDxfOptions(false));
        s.DxfBendLines = false;
        Assert.Contains("IV_BEND;IV_BEND_DOWN;IV_ROLL", s.BuildDxfOptions());
        Assert.DoesNotContain("IV_BEND", s.BuildDxfOptions(true));

        // text layer only with DxfAddText, and its sketches then visible
        Assert.DoesNotContain("UnconsumedSketchesLayer", s.BuildDxfOptions());
        Assert.Contains("IV_UNCONSUMED_SKETCHES", s.BuildDxfOptions());
        s.DxfAddText = true;
        var opt = s.BuildDxfOptions();
        Assert.Contains("&UnconsumedSketchesLayer=ETCH&UnconsumedSketchesLayerColor=0;255;0", opt);
        Assert.DoesNotContain("IV_UNCONSUMED_SKETCHES", opt);

        s.DxfCustom = "  FLAT PATTERN DXF?AcadVersion=R12  ";
        Assert.Equal("FLAT PATTERN DXF?AcadVersion=R12", s.BuildDxfOptions(false));
    }
}
