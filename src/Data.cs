/*
 * Data model for the export list. PartRow is one model file or iPart member, holding its export
 * flags, properties, parameters and output files. TreeNode arranges rows into a hierarchy with
 * per-parent quantities. CollectResult bundles the tree, the flat row list, and the property,
 * parameter and iPart column names that were found. PartRow's derived members compute display text
 * and which exports are allowed from Kind, StructureOnly and Props. Every name-keyed dictionary
 * and set ignores case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InvExport;

public enum RowKind { Assembly, Part, SheetMetal, FactoryRow }

public class PartRow
{
    public RowKind Kind;
    public string ModelPath;                // .ipt / .iam full path
    public string FactoryPath = "";         // for iPart members: owning template path
    public int FactoryRowIndex;             // for iPart members
    public bool IsFactory;
    public bool IsMember;
    public int Qty;
    public bool StructureOnly;
    public bool Pdf, Dxf, Step, FlatStep;
    public bool? Bend;
    public bool? HasFlat;
    public int? QtyOverride;                 // replaces the computed total when set
    /// <summary>
    /// Keys ignore case, so a lookup of "part number" finds "Part Number".
    /// </summary>
    public Dictionary<string, string?> Props = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string?> Params = new(StringComparer.OrdinalIgnoreCase);          // param → value
    public Dictionary<string, string?> IPartCols = new(StringComparer.OrdinalIgnoreCase);   // col → member value
    public Dictionary<string, int> IPartColIndex = new(StringComparer.OrdinalIgnoreCase);   // col → factory column
    public string FileNameColumn = "";       // the iPart "File Name" column name
    public string MemberName = "";
    public string DrawingPath = "";
    public Dictionary<string, string> OutFiles = new(StringComparer.OrdinalIgnoreCase);
    public bool Selected = true;
    public bool Failed;
    public int Mult = 1;                     // multiplier applied to Qty
    public string Status = "";
    public List<string> OutputFiles = new();

    public bool IsIPart => Kind == RowKind.FactoryRow || IsMember;
    /// <summary>
    /// QtyOverride wins when set; otherwise Qty is multiplied by Mult, with Mult below 1 treated as
    /// 1. For example, Qty 3 with Mult 4 gives 12, Qty 3 with Mult 0 gives 3, and an override of 5
    /// gives 5.
    /// </summary>
    public int TotalQty => QtyOverride ?? Qty * Math.Max(1, Mult);

    public string FlatSize
    {
        get
        {
            string l, w;
            // Both FlatLength and FlatWidth must exist, or the result is empty. For example, 120,
            // 40 and mm give "120 x 40 mm", and with no unit Trim leaves "120 x 40".
            if (!Props.TryGetValue("FlatLength", out l!) || !Props.TryGetValue("FlatWidth", out w!)) return "";
            return $"{l} x {w} {Get("FlatUnit")}".Trim();
        }
    }
    public string ThicknessText
    {
        // Empty when Thickness is missing or empty; otherwise the unit is appended and the result
        // trimmed.
        get { var t = Get("Thickness"); return string.IsNullOrEmpty(t) ? "" : (t + " " + Get("ThicknessUnit")).Trim(); }
    }
    // Part Number property, else the member name, else the file name.
    public string PartNumber => Get("Part Number") is { Length: > 0 } pn ? pn
        : MemberName != "" ? MemberName
        : FileNameNoExt;
    /// <summary>
    /// A FactoryRow counts as sheet metal only when its "_SheetMetal" property is exactly "1".
    /// </summary>
    public bool IsSheetMetal => Kind == RowKind.SheetMetal || (Kind == RowKind.FactoryRow && Props.TryGetValue("_SheetMetal", out var s) && s == "1");
    /// <summary>
    /// PDF export needs an associated drawing and is never offered for structure-only rows; DXF and
    /// flat export need sheet metal.
    /// </summary>
    public bool CanPdf => !StructureOnly && !string.IsNullOrEmpty(DrawingPath);
    public bool CanDxf => IsSheetMetal;
    public bool CanFlat => IsSheetMetal;
    public bool CanStep => !StructureOnly;
    // Property value, or "" when the property is absent.
    public string Get(string key) => Props.TryGetValue(key, out var v) ? v! : "";

    /// <summary>
    /// Plain Part rows fall through to the default arm, which also labels iPart members and
    /// factories.
    /// </summary>
    public string TypeText => Kind switch
    {
        RowKind.Assembly => StructureOnly ? "Sub-assembly (group)" : "Assembly",
        RowKind.SheetMetal => IsMember ? "Sheet metal (iPart)" : IsFactory ? "Sheet metal (iPart factory)" : "Sheet metal",
        RowKind.FactoryRow => IsSheetMetal ? "iPart member (SM)" : "iPart member",
        _ => IsMember ? "Part (iPart)" : (IsFactory ? "Part (iPart factory)" : "Part"),
    };
    public string FileNameNoExt => Path.GetFileNameWithoutExtension(ModelPath);
}

public class TreeNode
{
    public PartRow? Row;             // null = root
    public TreeNode? Parent;
    public List<TreeNode> Children = new();
    public int Level;
    public int QtyInParent = 1;
    public bool Expanded = true;
    public bool Ticked = true;
    public bool InScope = true;      // false: outside the export scope
    public bool QtyEdited;           // user overrode the quantity
    public int ModelQty = -1;        // model's own quantity, for "reset"
    public int Seq;                  // sort position
    public object? Grid;             // the grid node built for this node

    /// <summary>
    /// A child is one level deeper than its parent, so the root's direct children are at level 1.
    /// </summary>
    public TreeNode Add(PartRow r) { var n = new TreeNode { Row = r, Parent = this, Level = Level + 1 }; Children.Add(n); return n; }

    /// <summary>
    /// Depth-first pre-order: each child is yielded before its own subtree, recursively.
    /// </summary>
    public IEnumerable<TreeNode> Descendants()
    {
        foreach (var c in Children)
        {
            yield return c;
            foreach (var d in c.Descendants()) yield return d;
        }
    }
    /// <summary>
    /// Same walk as Descendants, but the starting node comes first.
    /// </summary>
    public IEnumerable<TreeNode> SelfAndDescendants()
    {
        yield return this;
        foreach (var d in Descendants()) yield return d;
    }
}

public class CollectResult
{
    public TreeNode Root;
    public List<PartRow> Rows = new();
    public List<string> IPartColumns = new();
    public HashSet<string> BuiltinProps = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> CustomProps = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> ParamNames = new(StringComparer.OrdinalIgnoreCase);   // model parameter names
    public string RootName = "";
    public List<string> Warnings = new();
}
