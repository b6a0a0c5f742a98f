/*
 * Tests PartsList, which turns rows into parts-list lines from the configured column templates and
 * writes them as CSV or XLSX. The five sample rows mix sheet metal with and without a written DXF
 * or DWG, a plain part and an assembly. With these rows, each row choice (ListPartsOnly, ListRows)
 * and each sort order (ListSort) gives a different order of part numbers.
 */
using InvExport;
using MiniExcelLibs;

namespace InvExport.Tests;

public class PartsListTests
{
    /// <summary>
    /// Each row has Qty 1, and Thickness_mm is set only when a thickness is passed, as it is for
    /// the sheet-metal rows.
    /// </summary>
    static PartRow Row(RowKind kind, string pn, string material, string? mm = null)
    {
        var r = new PartRow { Kind = kind, ModelPath = Path.Combine("models", pn + ".ipt"), Qty = 1, Props = { ["Part Number"] = pn, ["Material"] = material } };
        if (mm != null) r.Props["Thickness_mm"] = mm;
        return r;
    }

    static List<PartRow> Rows()
    {
        var rows = new List<PartRow>
        {
            Row(RowKind.SheetMetal, "B-2", "Steel", "2"),
            Row(RowKind.SheetMetal, "A-10", "Alu", "10"),
            Row(RowKind.Part, "C-1", "Alu"),
            Row(RowKind.Assembly, "Z-ASM", ""),
            Row(RowKind.SheetMetal, "D-3", "Alu", "3"),
        };
        // Only B-2 and D-3 have an output file, which is what ListRows = 2 selects.
        rows[0].OutFiles["DXF"] = "B-2.dxf";
        rows[4].OutFiles["DWG"] = "D-3.dwg";
        return rows;
    }

    static Settings List(params (string Header, string Template)[] cols) =>
        new() { ListColumns = cols.Select(c => new ListColumn { Header = c.Header, Template = c.Template }).ToList() };

    /// <summary>
    /// A limit of 99 lines covers all five rows; the one column is the part number.
    /// </summary>
    static string[] PartNumbers(Settings s) => PartsList.Preview(Rows(), s, 99).Select(l => l[0]).ToArray();

    [Fact]
    public void Write_GivesTheConfiguredColumnsAsCsvOrXlsx()
    {
        var dir = TestEnv.NewFolder();
        var s = List(("Part", "{PartNumber}"), ("Qty", "{Qty}"), ("Mat", "{Material}"));
        var rows = Rows();
        rows[0].Qty = 4;

        s.ListAsCsv = true;
        var csv = Path.Combine(dir, "list.csv");
        PartsList.Write(csv, rows, s);
        // Default settings leave out the assembly Z-ASM, and blank lines are ignored in the
        // comparison.
        Assert.Equal(new[] { "Part,Qty,Mat", "B-2,4,Steel", "A-10,1,Alu", "C-1,1,Alu", "D-3,1,Alu" },
            File.ReadAllLines(csv).Where(l => l != ""));

        s.ListHeaders = false;
        PartsList.Write(csv, rows, s);                                  // overwritten, no header line
        Assert.Equal("B-2,4,Steel", File.ReadAllLines(csv)[0]);

        s.ListAsCsv = false;
        s.ListHeaders = true;
        // The sub folder does not exist yet, so Write has to create it.
        var xlsx = Path.Combine(dir, "sub", "list.xlsx");
        PartsList.Write(xlsx, rows, s);
        // An XLSX file is a ZIP archive, so it starts with the characters PK.
        Assert.Equal("PK", File.ReadAllText(xlsx)[..2]);
        // Query without a header option returns the header as the first record, so 1 header plus 4
        // parts gives 5 records, with values read back as strings.
        var sheet = MiniExcel.Query(xlsx).Cast<IDictionary<string, object>>().ToList();
        Assert.Equal(5, sheet.Count);
        Assert.Equal(new object[] { "Part", "Qty", "Mat" }, sheet[0].Values);
        Assert.Equal(new object[] { "B-2", "4", "Steel" }, sheet[1].Values);

        // Preview stops after the given count and has no header line.
        Assert.Equal(new[] { new[] { "B-2", "4", "Steel" }, new[] { "A-10", "1", "Alu" } }, PartsList.Preview(rows, s, 2));
    }

    [Fact]
    public void Lines_FollowTheRowChoiceAndTheSort()
    {
        var s = List(("Part", "{PartNumber}"));
        Assert.Equal(new[] { "B-2", "A-10", "C-1", "D-3" }, PartNumbers(s));         // parts only, model order
        s.ListPartsOnly = false;
        Assert.Equal(new[] { "B-2", "A-10", "C-1", "Z-ASM", "D-3" }, PartNumbers(s));
        s.ListRows = 1;                                                              // sheet metal
        Assert.Equal(new[] { "B-2", "A-10", "D-3" }, PartNumbers(s));
        s.ListRows = 2;                                                              // with a DXF or DWG written
        Assert.Equal(new[] { "B-2", "D-3" }, PartNumbers(s));

        s.ListRows = 0;
        s.ListPartsOnly = true;
        s.ListSort = 1;                                                              // material, thickness, part number
        // Alu comes first: D-3 (3) before A-10 (10) by numeric thickness, then C-1 with no
        // thickness, and then Steel's B-2.
        Assert.Equal(new[] { "D-3", "A-10", "C-1", "B-2" }, PartNumbers(s));
        s.ListSort = 2;                                                              // thickness (numeric), no thickness last
        // 2, 3 and 10 sort as numbers, not as text, and C-1 with no thickness goes last.
        Assert.Equal(new[] { "B-2", "D-3", "A-10", "C-1" }, PartNumbers(s));
        s.ListSort = 3;                                                              // part number
        Assert.Equal(new[] { "A-10", "B-2", "C-1", "D-3" }, PartNumbers(s));
    }
}
