// Stands in for Inventor's sheet metal: thickness, unfolding, the flat pattern (a box L × W × T), its text sketches and DXF output.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Inventor;

/// <summary>
/// Models the flat pattern as a box of the length, width and thickness stored under the model's
/// SheetMetal node, with its sketches and text boxes kept in lists.
/// </summary>
public class SheetMetalComponentDefinition : PartComponentDefinition
{
    FlatPattern _flat;
    internal SheetMetalComponentDefinition(PartDocument doc) : base(doc) { }

    internal JsonObject Sm => Json.Obj(Doc.Data, "SheetMetal", true);

    /// <summary>ModelValue in cm, Units the document's length unit.</summary>
    public Parameter Thickness => new(Doc, () => Sm, "Thickness");

    public bool HasFlatPattern => Json.Bool(Sm["HasFlatPattern"]);

    public FlatPattern FlatPattern => HasFlatPattern ? _flat ??= new FlatPattern(this) : null;

    public DataIO DataIO => new(this);

    /// <summary>Makes the flat pattern from the file's flat size; fails where the file says the part can't unfold.</summary>
    public void Unfold()
    {
        // Unlike Inventor, which unfolds the folded model's geometry, this only checks the stored
        // flag and size and then sets HasFlatPattern.
        if (Json.Scalar(Sm["CanUnfold"]) is false) throw Err.Fail("The part could not be unfolded.");
        if (Json.Obj(Sm, "FlatPattern") is not JsonObject fp || Json.Num(fp["Length"]) == null || Json.Num(fp["Width"]) == null)
            throw Err.Fail("The part could not be unfolded: it has no flat size.");
        Sm["HasFlatPattern"] = true;
        Doc.Touch();
    }
}

public class FlatPattern
{
    readonly SheetMetalComponentDefinition _sm;
    internal readonly List<PlanarSketch> SketchList = new();

    internal FlatPattern(SheetMetalComponentDefinition sm) => _sm = sm;

    internal Document Doc => _sm.Doc;
    JsonObject Size => Json.Obj(_sm.Sm, "FlatPattern") ?? throw Err.Fail("The flat pattern has no size.");

    /// <summary>cm.</summary>
    public double Length => Json.Num(Size["Length"]) ?? throw Err.Fail("The flat pattern has no length.");
    public double Width => Json.Num(Size["Width"]) ?? throw Err.Fail("The flat pattern has no width.");
    internal int Bends => (int)(Json.Num(Size["Bends"]) ?? 0);
    internal double Thickness => Json.Num(_sm.Sm["Thickness"] is JsonObject t ? t["Value"] : _sm.Sm["Thickness"]) ?? 0;

    /// <summary>
    /// Does nothing here, where Inventor leaves flat pattern editing.
    /// </summary>
    public void ExitEdit() { }
    public SurfaceBody Body => new(Length, Width, Thickness);
    public Box RangeBox => new(new Point(0, 0, 0), new Point(Length, Width, Thickness));
    public Face TopFace => new(this);
    public PlanarSketches Sketches => new(this);
}

public class SurfaceBody
{
    internal SurfaceBody(double length, double width, double thickness) { Length = length; Width = width; Thickness = thickness; }
    internal double Length { get; }
    internal double Width { get; }
    internal double Thickness { get; }
}

public class Face
{
    internal readonly FlatPattern Flat;
    internal Face(FlatPattern flat) => Flat = flat;
}

public class Box
{
    internal Box(Point min, Point max) { MinPoint = min; MaxPoint = max; }
    public Point MinPoint { get; }
    public Point MaxPoint { get; }
}

public class Point
{
    internal Point(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

public class Point2d
{
    internal Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
}

public class PlanarSketches : InventorCollection<PlanarSketch>
{
    readonly FlatPattern _flat;
    internal PlanarSketches(FlatPattern flat) : base(() => flat.SketchList) => _flat = flat;

    /// <summary>A sketch on a face of this flat pattern (its top face: sketch X/Y are model X/Y).</summary>
    public PlanarSketch Add(object PlanarEntity, bool UseFaceEdges = false)
    {
        // UseFaceEdges is ignored: no face edges are projected into the sketch as Inventor does.
        if (PlanarEntity is not Face f || f.Flat != _flat) throw Err.Fail("A sketch needs a planar face of this flat pattern.");
        var sketch = new PlanarSketch(_flat);
        _flat.SketchList.Add(sketch);
        _flat.Doc.Touch();
        return sketch;
    }
}

public class PlanarSketch
{
    readonly FlatPattern _flat;
    internal readonly List<TextBox> Texts = new();

    internal PlanarSketch(FlatPattern flat) => _flat = flat;

    public TextBoxes TextBoxes => new(this);
    internal Document Doc => _flat.Doc;

    /// <summary>
    /// Copies X and Y and drops Z, where Inventor transforms the point through the sketch's own
    /// placement.
    /// </summary>
    public Point2d ModelToSketchSpace(Point ModelPoint) => new(ModelPoint.X, ModelPoint.Y);

    /// <summary>Removes the sketch and its texts from the flat pattern.</summary>
    public void Delete()
    {
        if (!_flat.SketchList.Remove(this)) throw Err.Fail("The sketch was deleted already.");
        _flat.Doc.Touch();
    }
}

public class TextBoxes : InventorCollection<TextBox>
{
    readonly PlanarSketch _sketch;
    internal TextBoxes(PlanarSketch sketch) : base(() => sketch.Texts) => _sketch = sketch;

    public TextBox AddFitted(Point2d Position, string Text, object Style = null)
    {
        // Position and Style are ignored, so only the words of each text reach the DXF.
        var box = new TextBox(_sketch.Doc, Text);
        _sketch.Texts.Add(box);
        _sketch.Doc.Touch();
        return box;
    }
}

public class TextBox
{
    readonly Document _doc;
    string _formatted;

    internal TextBox(Document doc, string formattedText) { _doc = doc; _formatted = formattedText; }

    public HorizontalTextAlignmentEnum HorizontalJustification { get; set; }
    public VerticalTextAlignmentEnum VerticalJustification { get; set; }

    public string FormattedText
    {
        get => _formatted;
        set { _formatted = value ?? ""; _doc.Touch(); }
    }

    /// <summary>The text without &lt;StyleOverride …&gt; tags and XML escapes.</summary>
    internal string PlainText => WebUtility.HtmlDecode(Regex.Replace(_formatted ?? "", "<[^>]*>", ""));
}

public class DataIO
{
    readonly SheetMetalComponentDefinition _sm;
    internal DataIO(SheetMetalComponentDefinition sm) => _sm = sm;

    /// <summary>Writes the flat pattern (with the texts of its sketches) as DXF/DWG.</summary>
    public void WriteDataToFile(string Format, string FileName)
    {
        var fp = _sm.FlatPattern ?? throw Err.Fail("The part has no flat pattern.");
        var um = fp.Doc.UnitsOfMeasure;
        var texts = fp.SketchList.SelectMany(s => s.Texts).Select(t => t.PlainText).ToList();
        DxfFile.Write(FileName, Format, um.GetStringFromType(um.LengthUnits), fp.Length, fp.Width, fp.Bends, texts);
    }
}

public class TransientGeometry
{
    internal TransientGeometry() { }
    public Point CreatePoint(double XCoord = 0, double YCoord = 0, double ZCoord = 0) => new(XCoord, YCoord, ZCoord);
}

public class TransientBRep
{
    internal TransientBRep() { }
    public SurfaceBody Copy(SurfaceBody Body) => new(Body.Length, Body.Width, Body.Thickness);
}

public enum HorizontalTextAlignmentEnum { kAlignTextLeft, kAlignTextCenter, kAlignTextRight }

public enum VerticalTextAlignmentEnum { kAlignTextUpper, kAlignTextMiddle, kAlignTextLower }
