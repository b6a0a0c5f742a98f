// Stands in for Inventor's translator add-ins (STEP, PDF) and the transient objects used to drive them.
using System.Globalization;

namespace Inventor;

/// <summary>
/// Offers two translator add-ins by client id and fills their option maps with fixed defaults. On
/// SaveCopyAs it writes a STEP file for a part or an assembly, or a text-only PDF for a drawing,
/// through the file writers.
/// </summary>
public class ApplicationAddIns
{
    internal const string StepId = "{90AF7F40-0C01-11D5-8E83-0010B541CD80}";
    internal const string PdfId = "{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}";

    /// <summary>
    /// Only these two add-ins exist here; Inventor lists every installed add-in.
    /// </summary>
    readonly Dictionary<string, ApplicationAddIn> _byId = new(StringComparer.OrdinalIgnoreCase)
    {
        [StepId] = new TranslatorAddIn(StepId),
        [PdfId] = new TranslatorAddIn(PdfId),
    };

    internal ApplicationAddIns() { }

    public ApplicationAddIn get_ItemById(string ClientId) =>
        _byId.TryGetValue(ClientId ?? "", out var addIn) ? addIn : throw Err.Fail("No add-in with id " + ClientId + ".");
}

public class ApplicationAddIn
{
    internal ApplicationAddIn(string clientId) => ClientId = clientId;
    public string ClientId { get; }
    public bool Activated { get; private set; }
    public void Activate() => Activated = true;
}

public class TranslatorAddIn : ApplicationAddIn
{
    internal TranslatorAddIn(string clientId) : base(clientId) { }
    bool IsStep => ClientId == ApplicationAddIns.StepId;

    /// <summary>Fills the translator's default options into <paramref name="Options"/>.</summary>
    public bool get_HasSaveCopyAsOptions(object SourceData, TranslationContext Context, NameValueMap Options)
    {
        // SourceData and Context are ignored, so the defaults are the same for every document.
        if (IsStep) Options.Value["ApplicationProtocolType"] = 3;
        else
        {
            Options.Value["All_Color_AS_Black"] = 0;
            Options.Value["Remove_Line_Weights"] = 0;
            Options.Value["Vector_Resolution"] = 400;
            Options.Value["Sheet_Range"] = PrintRangeEnum.kPrintAllSheets;
        }
        return true;
    }

    public void SaveCopyAs(object SourceObject, TranslationContext Context, NameValueMap Options, DataMedium TargetData)
    {
        if (!Activated) throw Err.Fail("The translator add-in is not activated.");
        string path = TargetData?.FileName;
        if (string.IsNullOrEmpty(path)) throw Err.Fail("No target file given.");
        if (IsStep) SaveStep(SourceObject as Document, Options, path);
        else SavePdf(SourceObject as DrawingDocument, Options, path);
    }

    static void SaveStep(Document doc, NameValueMap options, string path)
    {
        if (doc is not (PartDocument or AssemblyDocument)) throw Err.Fail("STEP export needs a part or an assembly.");
        int protocol = options?.Get("ApplicationProtocolType") is object p ? Convert.ToInt32(p, CultureInfo.InvariantCulture) : 3;
        var components = new List<string>();
        if (doc is AssemblyDocument asm) AddComponents(asm, components);
        StepFile.Write(path, protocol, Prop(doc, "Part Number"), Prop(doc, "Description"), components,
                       NonParametricBaseFeatures.FirstBody(doc));
    }

    // Every active file component, sub-assembly contents included: "Bracket.ipt (BR-100)".
    static void AddComponents(AssemblyDocument asm, List<string> into)
    {
        foreach (var o in asm.ComponentDefinition.Occurrences)
        {
            if (o.Suppressed || o.Definition is VirtualComponentDefinition) continue;
            var d = (Document)o.Definition.Document;
            string pn = Prop(d, "Part Number");
            into.Add(Path.GetFileName(d.FullFileName) + (pn != "" ? " (" + pn + ")" : ""));
            if (d is AssemblyDocument sub) AddComponents(sub, into);
        }
    }

    // One page per sheet (or the first only for kPrintCurrentSheet): drawing, sheet, model and its part number.
    static void SavePdf(DrawingDocument drawing, NameValueMap options, string path)
    {
        if (drawing == null) throw Err.Fail("PDF export needs a drawing document.");
        var model = drawing.ReferencedDocuments.FirstOrDefault();
        string modelFile = model?.FullFileName ?? drawing.RefPaths().FirstOrDefault();
        int sheets = Math.Max(1, (int)(Json.Num(Json.Obj(drawing.Data, "Drawing")?["Sheets"]) ?? 1));
        // Only Sheet_Range is read. A sheet range prints every sheet here, and the colour, line
        // weight and resolution options have no effect.
        if (options?.Get("Sheet_Range") is PrintRangeEnum.kPrintCurrentSheet) sheets = 1;
        var pages = new List<string[]>();
        for (int i = 1; i <= sheets; i++)
            pages.Add(new[]
            {
                Path.GetFileName(drawing.FullFileName),
                "Sheet " + i + " of " + sheets,
                "Model: " + (modelFile != null ? Path.GetFileName(modelFile) : "none"),
                "Part Number: " + (model != null ? Prop(model, "Part Number") : ""),
            });
        PdfFile.Write(path, pages);
    }

    static string Prop(Document d, string name) =>
        Convert.ToString(d.PropertySets["Design Tracking Properties"][name].Value, CultureInfo.InvariantCulture);
}

public class TransientObjects
{
    internal TransientObjects() { }
    public TranslationContext CreateTranslationContext() => new();
    public NameValueMap CreateNameValueMap() => new();
    public DataMedium CreateDataMedium() => new();
    public ObjectCollection CreateObjectCollection(object VBACollection = null) => new();
}

public class TranslationContext
{
    internal TranslationContext() { }
    public IOMechanismEnum Type { get; set; }
}

public class DataMedium
{
    internal DataMedium() { }
    public string FileName { get; set; }
}

/// <summary>Named values; an unknown name reads as null.</summary>
public class NameValueMap
{
    readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);
    internal NameValueMap() { }

    public int Count => _values.Count;
    public IndexedProperty<string, object> Value => new(Get, (name, value) => _values[name] = value);
    internal object Get(string name) => _values.TryGetValue(name, out var v) ? v : null;
}

public class ObjectCollection : InventorCollection<object>
{
    readonly List<object> _items;
    internal ObjectCollection() : this(new List<object>()) { }
    ObjectCollection(List<object> items) : base(() => items) => _items = items;
    public void Add(object Object) => _items.Add(Object);
}

public enum IOMechanismEnum { kUnspecifiedIOMechanism, kFileBrowseIOMechanism, kDataDropIOMechanism }

public enum PrintRangeEnum { kPrintAllSheets, kPrintCurrentSheet, kPrintSheetRange }
