// Stands in for Inventor's part modelling objects: component definitions, user parameters, mass and base features.
using System.Text.Json.Nodes;

namespace Inventor;

public class ComponentDefinition
{
    internal readonly Document Doc;
    internal ComponentDefinition(Document doc) => Doc = doc;

    /// <summary>The document this definition belongs to (typed object, as in Inventor).</summary>
    public object Document => Doc;
}

public class PartComponentDefinition : ComponentDefinition
{
    internal PartComponentDefinition(PartDocument doc) : base(doc) { }

    public Parameters Parameters => new(Doc);
    public MassProperties MassProperties => new(Doc);
    public PartFeatures Features => new(Doc);

    public bool IsContentMember => Json.Bool(Doc.Data["ContentCenter"]);

    public bool IsiPartFactory => Doc.Data["iPartTable"] is JsonObject;
    public iPartFactory iPartFactory => IsiPartFactory ? new iPartFactory(this) : throw Err.Fail("The part is not an iPart factory.");

    public bool IsiPartMember => Doc.Data["iPartMember"] is JsonObject;
    public iPartMember iPartMember => Doc.Data["iPartMember"] is JsonObject m
        ? new iPartMember(Doc.App, Doc.Resolve(Json.Str(m["Factory"]) ?? throw Err.Fail("The iPart member names no factory.")),
                          (int)(Json.Num(m["Row"]) ?? 1), Doc.FullFileName)
        : throw Err.Fail("The part is not an iPart member.");
}

public class Parameters
{
    readonly Document _doc;
    internal Parameters(Document doc) => _doc = doc;

    public UserParameters UserParameters => new(_doc);
}

public class UserParameters : InventorCollection<UserParameter>
{
    internal UserParameters(Document doc) : base(() =>
        (Json.Obj(doc.Data, "UserParameters")?.Select(kv => kv.Key) ?? [])
            .Select(n => new UserParameter(doc, () => Json.Obj(doc.Data, "UserParameters", true), n)).ToList()) { }
}

/// <summary>A parameter stored as a bare value or as { "Value": …, "Units": … } under a key of its owner object.</summary>
public class Parameter
{
    readonly Document _doc;
    readonly Func<JsonObject> _owner;

    internal Parameter(Document doc, Func<JsonObject> owner, string name) { _doc = doc; _owner = owner; Name = name; }

    public string Name { get; }

    JsonNode Stored => _owner()[Name] is JsonObject o ? o["Value"] : _owner()[Name];

    /// <summary>Database value: a double (cm for lengths), a string for a text parameter, a bool for a boolean one.</summary>
    public object Value
    {
        get => Json.Scalar(Stored) ?? throw Err.Fail("Parameter " + Name + " has no value.");
        set
        {
            var node = Json.ToNode(value);
            if (_owner()[Name] is JsonObject o) o["Value"] = node; else _owner()[Name] = node;
            _doc.Touch();
        }
    }

    public double ModelValue => Value is double d ? d : throw Err.Fail("Parameter " + Name + " is not numeric.");

    public string Units => (_owner()[Name] as JsonObject)?["Units"] is JsonNode u ? Json.Str(u)
        : Value switch { string => "Text", bool => "Boolean", _ => _doc.UnitsOfMeasure.GetStringFromType(_doc.UnitsOfMeasure.LengthUnits) };
}

public class UserParameter : Parameter
{
    internal UserParameter(Document doc, Func<JsonObject> owner, string name) : base(doc, owner, name) { }
}

public class MassProperties
{
    readonly Document _doc;
    /// <summary>
    /// Mass is read from the file's "Mass" value, with 0 when there is none. Inventor computes it
    /// from the part's geometry and material.
    /// </summary>
    internal MassProperties(Document doc) => _doc = doc;

    /// <summary>kg, as the file gives it.</summary>
    public double Mass => Json.Num(_doc.Data["Mass"]) ?? 0;
}

public class PartFeatures
{
    readonly Document _doc;
    internal PartFeatures(Document doc) => _doc = doc;
    public NonParametricBaseFeatures NonParametricBaseFeatures => new(_doc);
}

public class NonParametricBaseFeatures
{
    readonly Document _doc;
    internal NonParametricBaseFeatures(Document doc) => _doc = doc;

    public NonParametricBaseFeatureDefinition CreateDefinition() => new();

    /// <summary>Adds the definition's bodies to the part (kept under "Bodies" in its file).</summary>
    public void AddByDefinition(NonParametricBaseFeatureDefinition Definition)
    {
        // Only each body's length, width and thickness are kept, and nothing is returned.
        // Inventor's AddByDefinition returns the new base feature and keeps the bodies' geometry.
        var bodies = Definition.BRepEntities?.OfType<SurfaceBody>().ToList() ?? [];
        if (bodies.Count == 0) throw Err.Fail("The base feature definition holds no bodies.");
        if (_doc.Data["Bodies"] is not JsonArray stored) _doc.Data["Bodies"] = stored = new JsonArray();
        foreach (var b in bodies)
            stored.Add(new JsonObject { ["Length"] = b.Length, ["Width"] = b.Width, ["Thickness"] = b.Thickness });
        _doc.Touch();
    }

    /// <summary>{ length, width, thickness } in cm of the part's first body, or null.</summary>
    internal static double[] FirstBody(Document doc) =>
        (doc.Data["Bodies"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault() is JsonObject b
            ? [Json.Num(b["Length"]) ?? 0, Json.Num(b["Width"]) ?? 0, Json.Num(b["Thickness"]) ?? 0]
            : null;
}

public class NonParametricBaseFeatureDefinition
{
    internal NonParametricBaseFeatureDefinition() { }
    public ObjectCollection BRepEntities { get; set; }
    /// <summary>
    /// OutputType is stored but never read in this stub. In Inventor it decides whether the base
    /// feature yields solids, surfaces or a composite.
    /// </summary>
    public BaseFeatureOutputTypeEnum OutputType { get; set; }
}

public enum BaseFeatureOutputTypeEnum { kSolidOutputType, kSurfaceOutputType, kCompositeOutputType }
