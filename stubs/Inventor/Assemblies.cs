// Stands in for Inventor's assembly structure: the component occurrences listed under "Occurrences" in an assembly file.
using System.Text.Json.Nodes;

namespace Inventor;

public class AssemblyComponentDefinition : ComponentDefinition
{
    internal AssemblyComponentDefinition(AssemblyDocument doc) : base(doc) { }

    public Parameters Parameters => new(Doc);

    public ComponentOccurrences Occurrences => new(Build((AssemblyDocument)Doc));

    // Occurrence names count per file: "Bracket:1", "Bracket:2", "Paint:1".
    internal static List<ComponentOccurrence> Build(AssemblyDocument asm)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var list = new List<ComponentOccurrence>();
        foreach (var o in (asm.Data["Occurrences"] as JsonArray ?? []).OfType<JsonObject>())
        {
            string baseName = Json.Str(o["Virtual"]) ?? Path.GetFileNameWithoutExtension(Json.Str(o["File"]) ?? "Component");
            counts[baseName] = counts.TryGetValue(baseName, out int n) ? ++n : n = 1;
            list.Add(new ComponentOccurrence(asm, o, baseName + ":" + n));
        }
        return list;
    }
}

public class ComponentOccurrences : InventorCollection<ComponentOccurrence>
{
    internal ComponentOccurrences(IEnumerable<ComponentOccurrence> items) : base(items) { }
}

public class ComponentOccurrencesEnumerator : InventorCollection<ComponentOccurrence>
{
    internal ComponentOccurrencesEnumerator(IEnumerable<ComponentOccurrence> items) : base(items) { }
}

public class ComponentOccurrence
{
    readonly AssemblyDocument _asm;
    readonly JsonObject _o;

    internal ComponentOccurrence(AssemblyDocument asm, JsonObject o, string name) { _asm = asm; _o = o; Name = name; }

    /// <summary>
    /// Read-only here and rebuilt from the file name and a count each time Occurrences is read. In
    /// Inventor, Name can be set and stays with the occurrence.
    /// </summary>
    public string Name { get; }
    public bool Suppressed => Json.Bool(_o["Suppressed"]);
    public bool Excluded => Json.Bool(_o["Excluded"]);
    bool IsVirtual => _o["Virtual"] != null;

    /// <summary>The occurrence's "BOM", else the component file's own "BOM", else Normal.</summary>
    public BOMStructureEnum BOMStructure => (Json.Str(_o["BOM"]) ?? (IsVirtual ? null : Json.Str(Component.Data["BOM"]))) switch
    {
        null => BOMStructureEnum.kNormalBOMStructure,
        string s => Enum.TryParse("k" + s + "BOMStructure", true, out BOMStructureEnum b) ? b
            : throw Err.Fail("Unknown BOM structure \"" + s + "\" in " + _asm.DisplayName + ".")
    };

    /// <summary>The component's definition (its file opened invisibly), or a VirtualComponentDefinition.</summary>
    public ComponentDefinition Definition => IsVirtual ? new VirtualComponentDefinition(_asm) : Component.Definition;

    public ComponentOccurrencesEnumerator SubOccurrences =>
        new(!IsVirtual && Component is AssemblyDocument sub ? AssemblyComponentDefinition.Build(sub) : []);

    Document Component => _asm.App.Documents.Open(_asm.Resolve(Json.Str(_o["File"]) ?? throw Err.Fail(Name + " names no file.")), false);
}

/// <summary>A component with no file (e.g. paint): its Document is the assembly.</summary>
public class VirtualComponentDefinition : ComponentDefinition
{
    internal VirtualComponentDefinition(AssemblyDocument asm) : base(asm) { }
}

public enum BOMStructureEnum
{
    kDefaultBOMStructure, kNormalBOMStructure, kPhantomBOMStructure, kReferenceBOMStructure,
    kPurchasedBOMStructure, kInseparableBOMStructure, kVariesBOMStructure
}
