// Stands in for Inventor's iProperties: PropertySets, PropertySet and Property, kept under "PropertySets" in the model file.
using System.Text.Json.Nodes;

namespace Inventor;

/// <summary>
/// Keeps each property set as a JSON object of name to value under the model's PropertySets node,
/// and lists the standard names even before any value is stored. The standard sets hold fewer names
/// here than in Inventor, so a name missing from this list may still exist there.
/// </summary>
public class PropertySets
{
    // The standard sets always exist, with their usual properties ("" until set).
    internal static readonly Dictionary<string, string[]> Standard = new()
    {
        ["Inventor Summary Information"] = ["Title", "Subject", "Author", "Keywords", "Comments", "Revision Number"],
        ["Inventor Document Summary Information"] = ["Category", "Manager", "Company"],
        ["Design Tracking Properties"] = ["Part Number", "Description", "Material", "Stock Number", "Project",
                                          "Vendor", "Designer", "Engineer", "Cost Center"],
        ["Inventor User Defined Properties"] = [],
    };

    readonly Document _doc;
    internal PropertySets(Document doc) => _doc = doc;

    public PropertySet this[string Name] =>
        Standard.ContainsKey(Name) || PropertySet.Stored(_doc, Name, false) != null
            ? new PropertySet(_doc, Name)
            : throw Err.Fail("No property set named \"" + Name + "\".");
}

public class PropertySet : InventorCollection<Property>
{
    readonly Document _doc;

    internal PropertySet(Document doc, string name) : base(() => Names(doc, name).Select(n => new Property(doc, name, n)).ToList())
    {
        _doc = doc; Name = name;
    }

    public string Name { get; }

    public Property this[string Name] =>
        Names(_doc, this.Name).Contains(Name) ? new Property(_doc, this.Name, Name)
            : throw Err.Fail("No property named \"" + Name + "\" in " + this.Name + ".");

    public Property Add(object PropValue, string Name)
    {
        if (Names(_doc, this.Name).Contains(Name)) throw Err.Fail("Property \"" + Name + "\" exists already.");
        var p = new Property(_doc, this.Name, Name) { Value = PropValue };
        return p;
    }

    static List<string> Names(Document doc, string set)
    {
        var names = Stored(doc, set, false)?.Select(kv => kv.Key).ToList() ?? new List<string>();
        if (PropertySets.Standard.TryGetValue(set, out var std)) names.AddRange(std.Where(n => !names.Contains(n)));
        return names;
    }

    internal static JsonObject Stored(Document doc, string set, bool create) =>
        Json.Obj(Json.Obj(doc.Data, "PropertySets", create) ?? new JsonObject(), set, create);
}

public class Property
{
    readonly Document _doc;
    readonly string _set;

    internal Property(Document doc, string set, string name) { _doc = doc; _set = set; Name = name; }

    public string Name { get; }

    /// <summary>string, double or bool as in the file; "" for a standard property not set yet.</summary>
    public object Value
    {
        get => Json.Scalar(PropertySet.Stored(_doc, _set, false)?[Name]) ?? "";
        set
        {
            PropertySet.Stored(_doc, _set, true)[Name] = Json.ToNode(value);
            _doc.Touch();
        }
    }
}
