/*
 * Tests Naming, which fills a name template from a PartRow, and Exporter's numbering of names that
 * repeat in one folder. {Token} is replaced by a value, and a [ ] block is dropped when a token
 * inside it is empty. Backslashes make subfolders, and empty folder levels disappear. Naming.Text
 * fills the same tokens without path handling or character cleaning.
 */
using InvExport;

namespace InvExport.Tests;

public class NamingTests
{
    /// <summary>
    /// Expected paths use the platform separator, since a backslash in a template becomes a folder
    /// level.
    /// </summary>
    static readonly string Sep = Path.DirectorySeparatorChar.ToString();

    [Fact]
    public void Build_FillsTokensDropsEmptyOptionalBlocksAndMakesSubFolders()
    {
        var r = new PartRow
        {
            Kind = RowKind.SheetMetal, ModelPath = Path.Combine("models", "Bracket.ipt"), Qty = 2, Mult = 3,
            Props = { ["Part Number"] = "BR-100", ["Material"] = "Steel", ["Thickness"] = "2", ["ThicknessUnit"] = "mm", ["Description"] = "Bracket\0 angled. " },
        };
        Assert.Equal("BR-100", Naming.Build("{PartNumber}[_Rev{Revision}]", r));
        r.Props["Revision Number"] = "B";
        Assert.Equal("BR-100_RevB_2mm", Naming.Build("{PartNumber}[_Rev{Revision}][_{Thickness}{ThicknessUnit}]", r));
        Assert.Equal("DXF" + Sep + "Steel" + Sep + "BR-100", Naming.Build(@"DXF\{Material}\{PartNumber}", r));
        Assert.Equal("BR-100", Naming.Build(@"{Vendor}\{PartNumber}", r));            // empty folder level dropped
        // {Qty} is Qty times Mult (2 × 3 = 6), while {UnitQty} is the bare Qty of 2.
        Assert.Equal("BR-100 x6 (2)", Naming.Build("{PartNumber} x{Qty} ({UnitQty})", r));
        Assert.Equal("Bracket_ angled", Naming.Build("{Description}", r));           // invalid chars, trailing dot
        Assert.Equal("Steel/BR-100", Naming.Text(" {Material}/{PartNumber} ", r));  // text: no path, no cleaning

        // Job is static, so it is set back to empty right after, which keeps other tests
        // unaffected.
        Naming.Job = "J7";
        Assert.Equal("J7_BR-100", Naming.Build("[{Job}_]{PartNumber}", r));
        Naming.Job = "";
        Assert.Equal("BR-100", Naming.Build("[{Job}_]{PartNumber}", r));

        // {PartNumber} without the property: member name, then file name; an empty result falls back too
        r.Props.Remove("Part Number");
        Assert.Equal("Bracket", Naming.Build("{PartNumber}", r));
        Assert.Equal("Bracket", Naming.Build("{Vendor}", r));
        // For a factory row, the member name comes before the file name, for {FileName} as well.
        r.MemberName = "W-8";
        r.Kind = RowKind.FactoryRow;
        Assert.Equal("W-8", Naming.Build("{PartNumber}", r));
        Assert.Equal("W-8", Naming.Build("{FileName}", r));
    }

    [Fact]
    public void Exporter_NumbersRepeatedNames()
    {
        var app = TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam"));
        var s = new Settings { NameStep = @"{Material}\Part" };
        var rows = Collector.Collect(app, app.ActiveDocument, s).Rows;
        var outDir = TestEnv.NewFolder();

        // Only the third format flag is set, and the files written are .stp.
        using (var ex = new Exporter(app, s, outDir))
            foreach (var file in new[] { "Bracket.ipt", "Plate.ipt", "Tube.ipt" })        // all "Steel, Mild"
                ex.Export(rows.First(r => Path.GetFileName(r.ModelPath) == file), new Formats(false, false, true, false));

        // Three rows with the same name in one folder become Part, Part_2 and Part_3; the ordinal
        // sort makes the comparison independent of the order the directory listing returns.
        Assert.Equal(new[] { "Part.stp", "Part_2.stp", "Part_3.stp" },
            Directory.GetFiles(Path.Combine(outDir, "Steel, Mild")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
    }
}
