// Stands in for Inventor's iParts: the factory table under "iPartTable", its rows, cells and columns, and generated members.
using System.Text.Json.Nodes;

namespace Inventor;

public class iPartFactory
{
    readonly PartComponentDefinition _def;
    internal iPartFactory(PartComponentDefinition def) => _def = def;

    internal Document Doc => _def.Doc;
    JsonObject Table => Json.Obj(Doc.Data, "iPartTable") ?? throw Err.Fail("The part is no longer an iPart factory.");
    JsonArray Rows => Table["Rows"] as JsonArray ?? (JsonArray)(Table["Rows"] = new JsonArray());

    internal List<string> Headings => (Table["Columns"] as JsonArray)?.Select(c => Json.Str(c) ?? "").ToList() ?? new List<string>();

    public PartComponentDefinition Parent => _def;

    public iPartTableRows TableRows => new(() => Enumerable.Range(1, Rows.Count).Select(i => new iPartTableRow(this, i)).ToList());

    public iPartTableColumns TableColumns => new(() => Headings.Select((h, i) => new iPartTableColumn(h, i + 1)).ToList());

    public iPartTableColumn FileNameColumn => TableColumns[FileNameIndex];

    /// <summary>The folder next to the factory, named after it, where members are generated.</summary>
    public string MemberCacheDir => Path.Combine(Doc.Folder, Path.GetFileNameWithoutExtension(Doc.DisplayName));

    /// <summary>Writes the row's member file into MemberCacheDir: the factory minus its table, with the row's cells applied.</summary>
    public iPartMember CreateMember(object Row = null)
    {
        if (Doc.FullFileName == "") throw Err.Fail("Save the iPart factory before generating members.");
        var row = TableRows[Row switch { null => 1, iPartTableRow r => r.Index, _ => Convert.ToInt32(Row) }];
        if (string.IsNullOrWhiteSpace(row.MemberName)) throw Err.Fail("Row " + row.Index + " has no member name.");
        string dir = MemberCacheDir, path = Path.Combine(dir, row.MemberName.Trim() + ".ipt");

        var data = (JsonObject)Doc.Data.DeepClone();
        data.Remove("iPartTable");
        data["iPartMember"] = new JsonObject { ["Factory"] = Paths.Relative(dir, Doc.FullFileName), ["Row"] = row.Index };
        var member = (PartDocument)Document.Create(Doc.App, DocumentTypeEnum.kPartDocumentObject, path, data, null);   // not opened
        var heads = Headings;
        for (int c = 1; c <= heads.Count; c++)
            if (c != FileNameIndex && c != PartNumberIndex) Apply(member, heads[c - 1], Cell(row.Index, c));
        member.PropertySets["Design Tracking Properties"]["Part Number"].Value = row.PartName;

        Directory.CreateDirectory(dir);
        member.Save2(false);
        return new iPartMember(Doc.App, Doc.FullFileName, row.Index, path);
    }

    // A cell goes to the user parameter, the sheet metal thickness or the iProperty its heading names.
    static void Apply(PartDocument member, string heading, string cell)
    {
        // Only user parameters, the sheet metal thickness and standard iProperties take values
        // from cells here, and a heading that names none of them is skipped without error.
        // Inventor's iPart tables also drive model parameters, feature suppression and other
        // column kinds.
        string name = BaseName(heading);
        string bracket = heading.Length > name.Length ? heading.Substring(name.Length).Trim(' ', '[', ']') : "";
        var def = member.ComponentDefinition;
        Parameter p = def.Parameters.UserParameters.FirstOrDefault(u => Same(u.Name, name));
        if (p == null && def is SheetMetalComponentDefinition sm && Same(name, "Thickness")) p = sm.Thickness;
        if (p != null)
        {
            p.Value = p.Value switch
            {
                string => cell,
                bool => Same(cell, "true") || cell == "1",
                _ => Units.Parse(cell, Units.IsLength(bracket) ? bracket : p.Units)
                     ?? throw Err.Fail("\"" + cell + "\" is not a value for " + name + ".")
            };
            return;
        }
        foreach (var setName in PropertySets.Standard.Keys)
        {
            var prop = member.PropertySets[setName].FirstOrDefault(x => Same(x.Name, name));
            if (prop != null) { prop.Value = cell; return; }
        }
    }

    // ---- the table in the file

    internal static string BaseName(string heading) => (heading.IndexOf('[') is var b && b >= 0 ? heading.Substring(0, b) : heading).Trim();
    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    internal int FileNameIndex =>
        Json.Str(Table["FileNameColumn"]) is string f && Headings.FindIndex(h => Same(h, f)) is var i && i >= 0 ? i + 1 : 1;

    /// <summary>1-based index of the "Part Number" column, 0 when there is none.</summary>
    internal int PartNumberIndex => Headings.FindIndex(h => Same(BaseName(h), "Part Number")) + 1;

    internal string Cell(int row, int col) =>
        Rows[row - 1] is JsonArray cells && col <= cells.Count ? Json.Str(cells[col - 1]) ?? "" : "";

    internal void SetCell(int row, int col, string value)
    {
        if (Rows[row - 1] is not JsonArray cells) throw Err.Fail("Row " + row + " of the iPart table is broken.");
        while (cells.Count < col) cells.Add((JsonNode)"");
        cells[col - 1] = value;
        Doc.Touch();
    }

    internal string PartName(int row) =>
        PartNumberIndex > 0 ? Cell(row, PartNumberIndex)
        : Table["PartNames"] is JsonArray names && row <= names.Count && Json.Str(names[row - 1]) is string s ? s
        : Cell(row, FileNameIndex);

    internal void SetPartName(int row, string value)
    {
        if (PartNumberIndex > 0) throw Err.Fail("The part name comes from the Part Number column: change that cell.");
        if (Table["PartNames"] is not JsonArray names) Table["PartNames"] = names = new JsonArray();
        while (names.Count < row) names.Add((JsonNode)null);
        names[row - 1] = value;
        Doc.Touch();
    }
}

public class iPartTableRows : InventorCollection<iPartTableRow>
{
    internal iPartTableRows(Func<IReadOnlyList<iPartTableRow>> rows) : base(rows) { }
}

public class iPartTableColumns : InventorCollection<iPartTableColumn>
{
    internal iPartTableColumns(Func<IReadOnlyList<iPartTableColumn>> columns) : base(columns) { }
}

public class iPartTableRow
{
    readonly iPartFactory _f;
    internal iPartTableRow(iPartFactory f, int index) { _f = f; Index = index; }

    public int Index { get; }
    public string MemberName => _f.Cell(Index, _f.FileNameIndex);
    public bool PartNameModifiable => _f.PartNumberIndex == 0;

    /// <summary>The Part Number cell, else the name set for the row, else the member name.</summary>
    public string PartName
    {
        get => _f.PartName(Index);
        set => _f.SetPartName(Index, value);
    }

    /// <summary>A cell by 1-based column index, heading or column.</summary>
    public iPartTableCell this[object Column] => new(_f, Index, Column switch
    {
        iPartTableColumn c => c.Index,
        string h => _f.Headings.FindIndex(x => string.Equals(x, h, StringComparison.OrdinalIgnoreCase)) + 1 is var i && i > 0
            ? i : throw Err.Fail("No column \"" + h + "\" in the iPart table."),
        _ => Convert.ToInt32(Column) is var n && n >= 1 && n <= _f.Headings.Count
            ? n : throw Err.Fail("Column " + Column + " is out of range.")
    });
}

public class iPartTableCell
{
    readonly iPartFactory _f;
    readonly int _row, _col;
    internal iPartTableCell(iPartFactory f, int row, int col) { _f = f; _row = row; _col = col; }

    /// <summary>The cell text; setting it writes the factory table and dirties the factory.</summary>
    public string Value
    {
        get => _f.Cell(_row, _col);
        set => _f.SetCell(_row, _col, value ?? "");
    }
}

public class iPartTableColumn
{
    internal iPartTableColumn(string heading, int index) { Heading = heading; Index = index; }
    public string Heading { get; }
    public string DisplayHeading => Heading;
    internal int Index { get; }
}

/// <summary>An iPart member: its factory and row, and the member file.</summary>
public class iPartMember
{
    readonly Application _app;
    readonly string _factoryPath;
    readonly int _row;

    internal iPartMember(Application app, string factoryPath, int row, string memberPath)
    {
        _app = app; _factoryPath = factoryPath; _row = row;
        ReferencedDocumentDescriptor = new DocumentDescriptor(memberPath);
    }

    /// <summary>The factory's iPartFactory (the factory file is opened invisibly).</summary>
    public iPartFactory ParentFactory => _app.Documents.Open(_factoryPath, false) is PartDocument f && f.ComponentDefinition.IsiPartFactory
        ? f.ComponentDefinition.iPartFactory
        : throw Err.Fail(Path.GetFileName(_factoryPath) + " is not an iPart factory.");

    public iPartTableRow Row => ParentFactory.TableRows[_row];

    public DocumentDescriptor ReferencedDocumentDescriptor { get; }
}

public class DocumentDescriptor
{
    internal DocumentDescriptor(string fullDocumentName) => FullDocumentName = fullDocumentName;
    public string FullDocumentName { get; }
}
