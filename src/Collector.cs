/*
 * Builds the export rows for the active document. A drawing is first swapped for the first part or
 * assembly it references. A part gives one row, or one row per iPart table row when factory
 * expansion is on. An assembly is walked recursively into a tree of nodes whose rows are shared
 * per file, and quantities are then multiplied down that tree. Each row carries properties, user
 * parameters, sheet-metal and flat-pattern sizes and iPart cells, and finally gets a drawing path.
 * Failures on single occurrences become warnings instead of stopping the walk.
 */
using Inventor;
using System.Globalization;
using System.Text.RegularExpressions;
using IOPath = System.IO.Path;

namespace InvExport;

public static class Collector
{
    /// <summary>
    /// Built-in sets read by ReadProps, in this order. The user-defined set is read after them and
    /// is recorded in CustomProps instead of BuiltinProps.
    /// </summary>
    static readonly string[] BuiltInSets =
        ["Design Tracking Properties", "Inventor Summary Information", "Inventor Document Summary Information"];

    /// <summary>
    /// Matches one leading number with an optional sign and one dot or comma decimal, then optional
    /// unit letters, degree sign or quotes. "2,5 mm" captures "2,5", but "M8" or "1,234.5 mm" do
    /// not match.
    /// </summary>
    static readonly Regex NumRx = new(@"^\s*(-?[\d]+(?:[.,]\d+)?)\s*[a-zA-Z°""']*\s*$");

    public static CollectResult Collect(Inventor.Application app, Document doc, Settings s)
    {
        var res    = new CollectResult();
        // Keyed by full file name, ignoring case, so every occurrence of the same file shares one
        // PartRow.
        var byKey  = new Dictionary<string, PartRow>(StringComparer.OrdinalIgnoreCase);

        // If drawing active, use its model.
        string drawingPath = "";
        if (doc.DocumentType == DocumentTypeEnum.kDrawingDocumentObject)
        {
            drawingPath = doc.FullFileName;
            Document mdl = null;
            // The first part or assembly in ReferencedDocuments order is used, and any others are
            // ignored.
            foreach (Document rd in doc.ReferencedDocuments)
                if (rd.DocumentType is DocumentTypeEnum.kAssemblyDocumentObject
                                    or DocumentTypeEnum.kPartDocumentObject)
                { mdl = rd; break; }
            // Rows stay empty here, so no drawing lookup runs.
            if (mdl == null) { res.Warnings.Add("Drawing has no model reference."); return res; }
            doc = mdl;
        }

        res.RootName = IOPath.GetFileName(doc.FullFileName);
        // The search folders are scanned once here, before any row exists, and Find reuses that
        // index for every row.
        var drawings = new DrawingFinder(app, s);

        if (doc.DocumentType == DocumentTypeEnum.kPartDocumentObject)
        {
            var pd = (PartDocument)doc;
            // With expansion, each table row becomes its own row and the factory itself gets none.
            // Without it, the factory gets one ordinary row with IsFactory set.
            if (pd.ComponentDefinition.IsiPartFactory && s.ExpandFactoryMembers)
            {
                AddFactoryRows(app, pd, res, drawings);
            }
            else
            {
                var row = MakeRow(app, doc, res);
                row.Qty = 1;
                res.Rows.Add(row);
            }
        }
        else if (doc.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
        {
            var asm = (AssemblyDocument)doc;
            var top = MakeRow(app, doc, res); top.Qty = 1;
            res.Rows.Add(top);
            // Registering the root keeps a later occurrence of the same file from creating a
            // second row.
            byKey[doc.FullFileName] = top;
            res.Root = new TreeNode { Row = top, Level = 0, QtyInParent = 1 };
            // Only the top level passes an Occurrences collection. Deeper levels pass
            // SubOccurrences, and Traverse reads whichever one is not null.
            Traverse(app, asm.ComponentDefinition.Occurrences, null, res.Root, res, byKey, s);
            // GetRow leaves Qty at 0, and ComputeTotals replaces it with the counts taken from the
            // tree.
            ComputeTotals(res.Root, res);
        }
        else
        {
            res.Warnings.Add("Active document is not a part, assembly or drawing.");
            return res;
        }

        // Resolve drawings.
        foreach (var r in res.Rows)
        {
            // Rows[0] is the root row, or the first factory row when a factory was expanded, and
            // it gets the drawing that was opened. Other rows are searched only when DrawingPath
            // is still empty.
            if (r == res.Rows[0] && drawingPath != "") r.DrawingPath = drawingPath;
            else if (string.IsNullOrEmpty(r.DrawingPath)) r.DrawingPath = drawings.Find(r);
        }
        return res;
    }

    static void Traverse(Inventor.Application app, ComponentOccurrences occs,
        ComponentOccurrencesEnumerator sub, TreeNode parent, CollectResult res,
        Dictionary<string, PartRow> byKey, Settings s)
    {
        // Inventor collections are 1-based, so the loop runs from 1 to Count inclusive.
        int count = occs != null ? occs.Count : sub.Count;
        for (int i = 1; i <= count; i++)
        {
            ComponentOccurrence o;
            // An occurrence that cannot even be fetched is skipped without a warning, since it has
            // no name to report.
            try { o = occs != null ? occs[i] : sub[i]; } catch { continue; }

            try
            {
                if (o.Suppressed) continue;
                if (o.Excluded) continue;
                var def = o.Definition;
                if (def is VirtualComponentDefinition) continue;           // occurrence-only, not a file row.

                var bom = o.BOMStructure;
                if (bom == BOMStructureEnum.kReferenceBOMStructure && !s.IncludeReference)
                    continue;

                var doc = (Document)def.Document;
                if (doc.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
                {
                    // A phantom sub-assembly gets no row and no node. Its children attach to the
                    // current parent, so they count at the parent's level.
                    if (bom == BOMStructureEnum.kPhantomBOMStructure)
                    {
                        Traverse(app, null, o.SubOccurrences, parent, res, byKey, s); // phantom: flatten
                        continue;
                    }
                    var row = GetRow(app, doc, res, byKey);                // first use wins if member in several spots
                    // The row stays in the tree even when flagged, so quantities below it are
                    // still multiplied through it.
                    if (!s.IncludeSubAssemblies) row.StructureOnly = true;
                    // A repeat of the same sub-assembly under this parent only raises its
                    // QtyInParent and is not walked again. If that node is 2 and a bolt node below
                    // it is 3, ComputeTotals gives the bolt 6.
                    var child = parent.Children.FirstOrDefault(c => ReferenceEquals(c.Row, row));
                    if (child != null) { child.QtyInParent++; continue; }
                    child = parent.Add(row);
                    Traverse(app, null, o.SubOccurrences, child, res, byKey, s);
                }
                else if (doc.DocumentType == DocumentTypeEnum.kPartDocumentObject)
                {
                    var pdef = (PartComponentDefinition)def;
                    // Content Center parts are dropped unless enabled, and phantom parts are
                    // dropped outright.
                    if (pdef.IsContentMember && !s.IncludeContentCenter) continue;
                    if (bom == BOMStructureEnum.kPhantomBOMStructure) continue;
                    var row = GetRow(app, doc, res, byKey);
                    var child = parent.Children.FirstOrDefault(c => ReferenceEquals(c.Row, row));
                    if (child != null) child.QtyInParent++;
                    else parent.Add(row);
                }
            }
            catch (Exception ex) { res.Warnings.Add($"{SafeName(o)}: {ex.Message}"); }
        }
    }

    static string SafeName(ComponentOccurrence o) { try { return o.Name; } catch { return "?"; } }

    /// <summary>
    /// On the first sight of a file, this creates its row with Qty 0 and appends it to res.Rows, so
    /// rows keep discovery order.
    /// </summary>
    static PartRow GetRow(Inventor.Application app, Document d, CollectResult res,
        Dictionary<string, PartRow> byKey)
    {
        if (!byKey.TryGetValue(d.FullFileName, out var r))
        {
            r = MakeRow(app, d, res);
            r.Qty = 0;
            byKey[d.FullFileName] = r;
            res.Rows.Add(r);
        }
        return r;
    }

    /// <summary>
    /// Resets every Qty, then walks depth-first with a running product. A row found at several
    /// nodes sums them. With root to A (2) to bolt (3), plus root to bolt (4), the bolt gets 2*3+4
    /// = 10. Math.Max counts a zero QtyInParent as 1, and the root is forced to 1 afterwards.
    /// </summary>
    public static void ComputeTotals(TreeNode root, CollectResult res)
    {
        foreach (var r in res.Rows) r.Qty = 0;

        void Walk(TreeNode n, int factor)
        {
            int f = factor * Math.Max(1, n.QtyInParent);
            n.Row.Qty += f;
            foreach (var c in n.Children) Walk(c, f);
        }
        Walk(root, 1);
        root.Row.Qty = 1;
    }

    /// <summary>
    /// Properties and user parameters are read for every document, and parameter names also go into
    /// res.ParamNames. Assemblies stop after that. Parts go on to sheet metal, flat pattern and
    /// iPart member data.
    /// </summary>
    static PartRow MakeRow(Inventor.Application app, Document d, CollectResult res)
    {
        var r = new PartRow { ModelPath = d.FullFileName };

        ReadProps(d, r.Props, res);
        ReadUserParams(app, d, r.Params);
        foreach (var k in r.Params.Keys) res.ParamNames.Add(k);

        if (d.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject)
        {
            r.Kind = RowKind.Assembly;
            return r;
        }

        var pd = (PartDocument)d;
        r.Kind = pd.ComponentDefinition is SheetMetalComponentDefinition ? RowKind.SheetMetal : RowKind.Part;

        if (pd.ComponentDefinition is SheetMetalComponentDefinition sm)
        {
            SheetMetalProps(d, sm, r.Props);
            try
            {
                // If HasFlatPattern or FlatProps throws, the thickness keys already written stay
                // and the flat keys are partly or wholly missing.
                r.HasFlat = sm.HasFlatPattern;
                if (r.HasFlat == true) FlatProps(d, sm.FlatPattern, r.Props);
            }
            catch { /* flat pattern can fail on broken models */ }
        }

        r.IsFactory = pd.ComponentDefinition.IsiPartFactory;
        try { if (pd.ComponentDefinition.IsContentMember) r.Props["_ContentCenter"] = "1"; } catch { }
        if (pd.ComponentDefinition.IsiPartMember)
        {
            r.IsMember = true;
            try
            {
                var mem = pd.ComponentDefinition.iPartMember;
                var row = mem.Row;
                r.MemberName = row.MemberName;
                var f = mem.ParentFactory;
                r.FactoryRowIndex = row.Index;
                // The factory file comes from the factory's parent definition. If that fails,
                // FactoryPath keeps its current value.
                try { r.FactoryPath = ((Document)((PartComponentDefinition)f.Parent).Document).FullFileName; } catch { }
                ReadRowCells(f, row, r, res);
            }
            catch { r.MemberName = IOPath.GetFileNameWithoutExtension(d.FullFileName); }
        }

        return r;
    }

    /// <summary>
    /// Reads the factory's properties, parameters and sheet-metal values once and copies them into
    /// each table row. Each row's cells then override the matching keys. Every row points at the
    /// factory file and has Qty 1.
    /// </summary>
    static void AddFactoryRows(Inventor.Application app, PartDocument pd, CollectResult res, DrawingFinder drawings)
    {
        var factory = pd.ComponentDefinition.iPartFactory;
        bool isSm = pd.ComponentDefinition is SheetMetalComponentDefinition;

        var shared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ReadProps(pd, shared, res);

        var sharedParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ReadUserParams(app, pd, sharedParams);
        foreach (var k in sharedParams.Keys) res.ParamNames.Add(k);

        var sharedSm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (isSm) SheetMetalProps(pd, (SheetMetalComponentDefinition)pd.ComponentDefinition, sharedSm);

        var rows = factory.TableRows;
        for (int i = 1; i <= rows.Count; i++)
        {
            var tr = rows[i];
            var r = new PartRow
            {
                Kind = RowKind.FactoryRow, ModelPath = pd.FullFileName,
                FactoryRowIndex = i, MemberName = tr.MemberName, FactoryPath = pd.FullFileName, Qty = 1
            };
            foreach (var kv in shared) r.Props[kv.Key] = kv.Value;
            foreach (var kv in sharedParams) r.Params[kv.Key] = kv.Value;
            if (isSm)
            {
                r.Props["_SheetMetal"] = "1";
                foreach (var kv in sharedSm) r.Props[kv.Key] = kv.Value;
            }
            ReadRowCells(factory, tr, r, res);
            // The table's PartName, when present, replaces the factory's "Part Number".
            try { if (!string.IsNullOrEmpty(tr.PartName)) r.Props["Part Number"] = tr.PartName; } catch { }

            foreach (var kv in r.IPartCols)
            {
                // A heading such as "Thickness [in]" is cut to "Thickness". A heading that starts
                // with '[' is kept whole.
                var name = kv.Key; int b = name.IndexOf('[');
                if (b > 0) name = name[..b].Trim();
                // Cells only override keys that already exist. A cell with no matching property or
                // parameter stays only in IPartCols.
                if (r.Props.ContainsKey(name)) r.Props[name] = kv.Value;
                if (r.Params.ContainsKey(name)) r.Params[name] = StripUnits(kv.Value);
                // A Thickness cell replaces the thickness from the factory model and takes its
                // unit from the cell text.
                if (isSm && name.Equals("Thickness", StringComparison.OrdinalIgnoreCase))
                    SetThicknessFromText(kv.Value, r.Props);
            }
            res.Rows.Add(r);
        }
    }

    /// <summary>
    /// Fills heading-to-value and heading-to-column-index maps for one table row, and marks which
    /// heading is the file-name column. Headings are gathered into res.IPartColumns in first-seen
    /// order, ignoring case. Blank headings are skipped, and an unreadable cell becomes "".
    /// </summary>
    static void ReadRowCells(iPartFactory f, iPartTableRow tr, PartRow row, CollectResult res)
    {
        var map = row.IPartCols;
        var cols = f.TableColumns;
        string fnCol = "";
        try { fnCol = f.FileNameColumn.Heading; } catch { }
        for (int c = 1; c <= cols.Count; c++)
        {
            string head;
            // DisplayHeading is preferred, with the raw Heading used if it throws.
            try { head = cols[c].DisplayHeading; } catch { head = cols[c].Heading; }
            if (string.IsNullOrWhiteSpace(head)) continue;
            string v = "";
            try { v = tr[c].Value; } catch { }
            map[head] = v;
            row.IPartColIndex[head] = c;
            try { if (fnCol != "" && cols[c].Heading == fnCol) row.FileNameColumn = head; } catch { }
            if (!res.IPartColumns.Contains(head, StringComparer.OrdinalIgnoreCase))
                res.IPartColumns.Add(head);
        }
    }

    /// <summary>
    /// A later set overwrites an earlier one for the same name, so a custom property with a
    /// built-in name wins. A failing set or property is skipped. With res null, names are not
    /// recorded.
    /// </summary>
    public static void ReadProps(Document d, Dictionary<string, string> into, CollectResult res = null)
    {
        PropertySets sets;
        try { sets = d.PropertySets; } catch { return; }

        foreach (var setName in BuiltInSets)
        {
            try
            {
                var ps = sets[setName];
                for (int i = 1; i <= ps.Count; i++)
                {
                    try
                    {
                        var p = ps[i];
                        var val = ValueText(p.Value);
                        if (val == null || string.IsNullOrEmpty(p.Name)) continue;
                        into[p.Name] = val;
                        res?.BuiltinProps.Add(p.Name);
                    }
                    catch { }
                }
            }
            catch { }
        }
        try
        {
            var ps = sets["Inventor User Defined Properties"];
            for (int i = 1; i <= ps.Count; i++)
            {
                try
                {
                    var p = ps[i];
                    var val = ValueText(p.Value);
                    if (val == null) continue;
                    into[p.Name] = val;
                    res?.CustomProps.Add(p.Name);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// null gives "", so the key still exists with an empty value. Unsupported types give null,
    /// which callers skip. Dates before 1900 count as unset. 2.5 gives "2.5" in any culture.
    /// </summary>
    static string ValueText(object v) => v switch
    {
        null => "",
        string s => s,
        DateTime dt => dt.Year < 1900 ? "" : dt.ToString("yyyy-MM-dd"),
        bool b => b ? "True" : "False",
        double or float or decimal or int or long or short => Convert.ToString(v, CultureInfo.InvariantCulture),
        _ => null                                   // date ranges, binary blobs, mapped values
    };

    // Thickness of a sheet-metal part as text and as a plain number in mm/in.
    internal static void SheetMetalProps(Document d, SheetMetalComponentDefinition sm, Dictionary<string, string> into)
    {
        try
        {
            var p = sm.Thickness;
            double model = p.ModelValue;
            string units = "";
            try { units = p.Units; } catch { }
            if (string.IsNullOrEmpty(units)) units = LengthUnitText(d);
            string txt = d.UnitsOfMeasure.GetStringFromValue(model, units);
            into["Thickness"] = StripUnits(txt);
            into["ThicknessUnit"] = UnitText(units);
            into["Thickness_mm"] = (model * 10).ToString("0.###", CultureInfo.InvariantCulture);
            into["Thickness_in"] = (model / 2.54).ToString("0.####", CultureInfo.InvariantCulture);
        }
        catch { /* broken model */ }
    }

    /// <summary>
    /// Nothing is caught here, so callers handle failures. A length of 12.5 cm gives FlatLength_mm
    /// "125" and FlatLength_in "4.921".
    /// </summary>
    internal static void FlatProps(Document d, FlatPattern fp, Dictionary<string, string> into)
    {
        double l = fp.Length, w = fp.Width;
        var um = d.UnitsOfMeasure;
        var lengthType = um.LengthUnits;
        into["FlatLength"] = StripUnits(um.GetStringFromValue(l, lengthType));
        into["FlatWidth"]  = StripUnits(um.GetStringFromValue(w, lengthType));
        into["FlatUnit"]   = UnitText(um.GetStringFromType(lengthType));
        into["FlatLength_mm"] = (l * 10).ToString("0.#", CultureInfo.InvariantCulture);
        into["FlatWidth_mm"]  = (w * 10).ToString("0.#", CultureInfo.InvariantCulture);
        into["FlatLength_in"] = (l / 2.54).ToString("0.###", CultureInfo.InvariantCulture);
        into["FlatWidth_in"]  = (w / 2.54).ToString("0.###", CultureInfo.InvariantCulture);
    }

    // The document's own length-unit setting.
    static string LengthUnitText(Document d)
    {
        // Falls back to "mm" when the document units cannot be read.
        try { var um = d.UnitsOfMeasure; return um.GetStringFromType(um.LengthUnits); }
        catch { return "mm"; }
    }

    // Used for the column header only. The number itself never depends on this.
    internal static string UnitText(string u)
    {
        // null becomes "". Spellings not listed pass through trimmed and lowercased.
        u = (u ?? "").Trim().ToLowerInvariant();
        return u switch
        {
            "inch" or "inches" or "in" or "\"" => "in",
            "mm" or "millimeter" or "millimeters" => "mm",
            "cm" or "centimeter" or "centimeters" => "cm",
            "meters" or "meter" or "m" => "m",
            "foot" or "feet" or "ft" => "ft",
            _ => u
        };
    }

    // Keeps "Thickness" a plain number and puts the unit in ThicknessUnit.
    internal static void SetThicknessFromText(string text, Dictionary<string, string> into)
    {
        into["Thickness"] = StripUnits(text);
        // "0.125 in" gives Thickness "0.125" and ThicknessUnit "in". A bare "2" leaves any
        // existing ThicknessUnit unchanged.
        var m = System.Text.RegularExpressions.Regex.Match(text ?? "", @"[a-zA-Z""]+\s*$");
        if (m.Success) into["ThicknessUnit"] = UnitText(m.Value);
    }

    static void ReadUserParams(Inventor.Application app, Document d, Dictionary<string, string> into)
    {
        try
        {
            // Only parts and assemblies have parameters here. Other documents leave the dictionary
            // untouched.
            Inventor.Parameters pp = d.DocumentType switch
            {
                DocumentTypeEnum.kPartDocumentObject     => ((PartDocument)d).ComponentDefinition.Parameters,
                DocumentTypeEnum.kAssemblyDocumentObject => ((AssemblyDocument)d).ComponentDefinition.Parameters,
                _ => null
            };
            if (pp == null) return;
            var um = d.UnitsOfMeasure;
            var ups = pp.UserParameters;
            for (int i = 1; i <= ups.Count; i++)
            {
                try
                {
                    var up = ups[i];
                    var v = up.Value;
                    // Text and boolean parameters are kept as they are. Numeric ones are formatted
                    // in the parameter's own units and then stripped to the number.
                    if (v is string s) into[up.Name] = s;
                    else if (v is bool b) into[up.Name] = b ? "True" : "False";
                    else into[up.Name] = StripUnits(um.GetStringFromValue(up.ModelValue, up.Units));
                }
                catch { }
            }
        }
        catch { }
    }

    internal static string FormatMm(Parameter p)
    {
        try
        {
            // A value of 0.635 gives "6.35". Any failure gives "".
            double v = p.ModelValue * 10;          // cm -> mm
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Empty input gives "", and non-numeric text is returned trimmed. A match turns a comma into a
    /// dot and reformats the number to at most three decimals, so "2,50 mm" gives "2.5" and
    /// "12.34567 in" gives "12.346".
    /// </summary>
    internal static string StripUnits(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var m = NumRx.Match(s);
        if (!m.Success) return s.Trim();
        string num = m.Groups[1].Value.Replace(',', '.');
        return double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d.ToString("0.###", CultureInfo.InvariantCulture) : num;
    }
}
