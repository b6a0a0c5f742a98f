// Stands in for Inventor's Documents collection and its part, assembly and drawing documents.
//
// A document is one JSON file; the extension gives its kind (.ipt part, .iam assembly, .idw drawing,
// .dwg drawing when it holds drawing JSON, else an AutoCAD file opened as an unknown document).
// Lengths are in cm; paths are relative to the file's folder. Every key is optional:
//   "Units": "mm"                                          document length unit (mm, cm, m, in, ft)
//   "PropertySets": { "<set name>": { "<property>": value } }
//   "UserParameters": { "Width": { "Value": 0.5, "Units": "mm" }, "Count": 3, "Coating": "Zinc", "Painted": true }
//                                                          numbers are database values (cm for lengths); a bare number
//                                                          takes the document's length unit; strings and bools are
//                                                          text and boolean parameters
//   "Mass": 1.2 (kg), "ContentCenter": false, "BOM": "Phantom" (the default BOM structure of the component)
//   "SheetMetal": { "Thickness": 0.2, "HasFlatPattern": true, "CanUnfold": true,
//                   "FlatPattern": { "Length": 30.0, "Width": 12.0, "Bends": 2 } }
//   "iPartTable": { "FileNameColumn": "Member", "Columns": [ "Member", "Part Number", "Thickness [mm]" ],
//                   "Rows": [ [ "W-8", "PN-8", "2 mm" ] ], "PartNames": [ null ] }     PartNames: set row part names
//   "iPartMember": { "Factory": "../Washer.ipt", "Row": 1 }
//   "Bodies": [ { "Length": 30.0, "Width": 12.0, "Thickness": 0.2 } ]    bodies added as base features
//   "Occurrences": [ { "File": "Bracket.ipt" }, { "File": "Sub.iam", "BOM": "Phantom" }, { "File": "Pin.ipt", "Suppressed": true },
//                    { "File": "Cap.ipt", "Excluded": true }, { "Virtual": "Paint" } ]
//   "Drawing": { "Model": "Bracket.ipt", "Sheets": 2 }
// Keys the stand-in does not know are kept when the file is written back.
using System.Text.Json.Nodes;

namespace Inventor;

public class Documents : InventorCollection<Document>
{
    readonly Application _app;
    readonly List<Document> _open;
    readonly Dictionary<DocumentTypeEnum, int> _made = new();
    internal Document Active;

    internal Documents(Application app) : this(app, new List<Document>()) { }
    Documents(Application app, List<Document> open) : base(() => open) { _app = app; _open = open; }

    public IndexedProperty<int, Document> Item => new(i => this[i]);
    public IndexedProperty<string, Document> ItemByName => new(get_ItemByName);

    public Document get_ItemByName(string FullDocumentName) =>
        Find(Paths.Full(FullDocumentName)) ?? throw Err.Fail("The document is not open: " + FullDocumentName);

    /// <summary>Reads the file once; the same object comes back while it is open.</summary>
    public Document Open(string FullDocumentName, bool OpenVisible = true)
    {
        string full = Paths.Full(FullDocumentName);
        var doc = Find(full);
        if (doc == null)
        {
            if (!System.IO.File.Exists(full)) throw Err.Fail("File not found: " + full);
            doc = Document.Load(_app, full);
            _open.Add(doc);
        }
        if (OpenVisible) { doc.Visible = true; Active = doc; }
        return doc;
    }

    /// <summary>A new, never saved document ("Part1", …), started from the template file when there is one.</summary>
    public Document Add(DocumentTypeEnum DocumentType, string TemplateFileName = "", bool CreateVisible = true)
    {
        string kind = DocumentType switch
        {
            DocumentTypeEnum.kPartDocumentObject => "Part",
            DocumentTypeEnum.kAssemblyDocumentObject => "Assembly",
            DocumentTypeEnum.kDrawingDocumentObject => "Drawing",
            _ => throw Err.Fail("Cannot create a document of type " + DocumentType)
        };
        TemplateFileName ??= "";
        var data = System.IO.File.Exists(TemplateFileName) ? Json.Read(TemplateFileName)
            : new JsonObject { ["Units"] = TemplateFileName.Contains("(in)") ? "in" : "mm" };
        _made[DocumentType] = _made.TryGetValue(DocumentType, out int n) ? ++n : n = 1;
        var doc = Document.Create(_app, DocumentType, "", data, kind + n);
        _open.Add(doc);
        if (CreateVisible) { doc.Visible = true; Active = doc; }
        return doc;
    }

    internal Document Find(string full) => _open.FirstOrDefault(d => d.FullFileName != "" && Paths.Same(d.FullFileName, full));

    internal void Remove(Document doc)
    {
        _open.Remove(doc);
        if (Active == doc) Active = _open.LastOrDefault(d => d.Visible);
    }
}

public class DocumentsEnumerator : InventorCollection<Document>
{
    internal DocumentsEnumerator(IEnumerable<Document> docs) : base(docs) { }
}

public class Document
{
    internal readonly Application App;
    internal readonly JsonObject Data;
    internal bool Visible;
    readonly string _newName;

    internal Document(Application app, string fullFileName, JsonObject data, string newName)
    {
        App = app; FullFileName = fullFileName; Data = data; _newName = newName;
    }

    public string FullFileName { get; private set; }
    public string DisplayName => FullFileName == "" ? _newName : Path.GetFileName(FullFileName);
    public virtual DocumentTypeEnum DocumentType => DocumentTypeEnum.kUnknownDocumentObject;
    public bool Dirty { get; set; }
    public object Thumbnail => null;
    public InventorFile File => new(this);
    public UnitsOfMeasure UnitsOfMeasure => new(this);
    public PropertySets PropertySets => new(this);

    /// <summary>An assembly's components, a drawing's model, an iPart member's factory (opened invisibly).</summary>
    public DocumentsEnumerator ReferencedDocuments =>
        new(RefPaths().Where(System.IO.File.Exists).Select(p => App.Documents.Open(p, false)).ToList());

    public void Save2(bool SaveDependents = true, object DocumentsToSave = null)
    {
        if (FullFileName == "") throw Err.Fail(DisplayName + " has never been saved: use SaveAs.");
        CheckSavable();
        if (SaveDependents)
        {
            var refs = RefPaths();
            foreach (var d in App.Documents.ToList())
                if (d != this && d.Dirty && d.FullFileName != "" && refs.Contains(d.FullFileName, StringComparer.OrdinalIgnoreCase))
                    d.Save2(true);
        }
        WriteFile(FullFileName, Data);
        Dirty = false;
    }

    /// <summary>Writes the document to a new file (paths inside rebased); unless a copy, the document moves there.</summary>
    public void SaveAs(string FileName, bool SaveCopyAs)
    {
        CheckSavable();
        string full = Paths.Full(FileName);
        if (KindOf(full) != DocumentType) throw Err.Fail("Save As cannot change the document type: " + Path.GetFileName(full));
        var other = App.Documents.Find(full);
        if (other != null && other != this) throw Err.Fail(Path.GetFileName(full) + " is open in another document.");
        var data = SaveCopyAs ? (JsonObject)Data.DeepClone() : Data;
        string folder = Path.GetDirectoryName(full);
        foreach (var (owner, key) in RefSlots(data))
            owner[key] = Paths.Relative(folder, Resolve(Json.Str(owner[key])));
        WriteFile(full, data);
        if (SaveCopyAs) return;
        FullFileName = full;
        Dirty = false;
    }

    /// <summary>Closes without saving (no one to ask here).</summary>
    public void Close(bool SkipSave = false) => App.Documents.Remove(this);

    // ---- the file behind it

    internal string Folder => FullFileName == "" ? Environment.CurrentDirectory : Path.GetDirectoryName(FullFileName);
    internal void Touch() => Dirty = true;
    internal string Resolve(string stored) => Paths.Resolve(Folder, stored);
    internal virtual ComponentDefinition Definition => null;

    /// <summary>Every place in a model file that names another file.</summary>
    internal static IEnumerable<(JsonObject Owner, string Key)> RefSlots(JsonObject data)
    {
        if (data["Occurrences"] is JsonArray occs)
            foreach (var o in occs.OfType<JsonObject>())
                if (Json.Str(o["File"]) != null) yield return (o, "File");
        if (data["Drawing"] is JsonObject d && Json.Str(d["Model"]) != null) yield return (d, "Model");
        if (data["iPartMember"] is JsonObject m && Json.Str(m["Factory"]) != null) yield return (m, "Factory");
    }

    internal List<string> RefPaths() =>
        RefSlots(Data).Select(s => Resolve(Json.Str(s.Owner[s.Key]))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    void CheckSavable()
    {
        if (DocumentType == DocumentTypeEnum.kUnknownDocumentObject)
            throw Err.Fail(DisplayName + " is not an Inventor document and cannot be saved.");
    }

    static void WriteFile(string path, JsonObject data)
    {
        try { Json.Write(path, data); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw Err.Fail("Could not save " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    static DocumentTypeEnum KindOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".ipt" => DocumentTypeEnum.kPartDocumentObject,
        ".iam" => DocumentTypeEnum.kAssemblyDocumentObject,
        ".idw" or ".dwg" => DocumentTypeEnum.kDrawingDocumentObject,
        _ => DocumentTypeEnum.kUnknownDocumentObject
    };

    internal static Document Load(Application app, string full)
    {
        var kind = KindOf(full);
        if (kind == DocumentTypeEnum.kUnknownDocumentObject) throw Err.Fail("Not an Inventor file: " + full);
        if (full.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) && !app.FileManager.IsInventorDWG(full))
            return new Document(app, full, new JsonObject(), null);         // an AutoCAD drawing
        return Create(app, kind, full, Json.Read(full), null);
    }

    internal static Document Create(Application app, DocumentTypeEnum kind, string full, JsonObject data, string newName) => kind switch
    {
        DocumentTypeEnum.kPartDocumentObject => new PartDocument(app, full, data, newName),
        DocumentTypeEnum.kAssemblyDocumentObject => new AssemblyDocument(app, full, data, newName),
        _ => new DrawingDocument(app, full, data, newName)
    };
}

public class PartDocument : Document
{
    PartComponentDefinition _def;
    internal PartDocument(Application app, string full, JsonObject data, string newName) : base(app, full, data, newName) { }

    public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kPartDocumentObject;
    public PartComponentDefinition ComponentDefinition =>
        _def ??= Data["SheetMetal"] is JsonObject ? new SheetMetalComponentDefinition(this) : new PartComponentDefinition(this);
    internal override ComponentDefinition Definition => ComponentDefinition;
}

public class AssemblyDocument : Document
{
    AssemblyComponentDefinition _def;
    internal AssemblyDocument(Application app, string full, JsonObject data, string newName) : base(app, full, data, newName) { }

    public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kAssemblyDocumentObject;
    public AssemblyComponentDefinition ComponentDefinition => _def ??= new AssemblyComponentDefinition(this);
    internal override ComponentDefinition Definition => ComponentDefinition;
}

public class DrawingDocument : Document
{
    internal DrawingDocument(Application app, string full, JsonObject data, string newName) : base(app, full, data, newName) { }
    public override DocumentTypeEnum DocumentType => DocumentTypeEnum.kDrawingDocumentObject;
}

/// <summary>Document.File: the file behind a document.</summary>
public class InventorFile
{
    readonly Document _doc;
    internal InventorFile(Document doc) => _doc = doc;
    public FileDescriptorsEnumerator ReferencedFileDescriptors => new(_doc.RefPaths().Select(p => new FileDescriptor(_doc, p)));
}

public class FileDescriptorsEnumerator : InventorCollection<FileDescriptor>
{
    internal FileDescriptorsEnumerator(IEnumerable<FileDescriptor> items) : base(items) { }
}

public class FileDescriptor
{
    readonly Document _referrer;
    internal FileDescriptor(Document referrer, string full) { _referrer = referrer; FullFileName = full; }

    public string FullFileName { get; private set; }

    /// <summary>Points the referrer at another file (written relative in its JSON); the referrer becomes dirty.</summary>
    public void ReplaceReference(string FullFileName)
    {
        string full = Paths.Full(FullFileName);
        if (!System.IO.File.Exists(full)) throw Err.Fail("File not found: " + full);
        foreach (var (owner, key) in Document.RefSlots(_referrer.Data))
            if (Paths.Same(_referrer.Resolve(Json.Str(owner[key])), this.FullFileName))
                owner[key] = Paths.Relative(_referrer.Folder, full);
        this.FullFileName = full;
        _referrer.Touch();
    }
}

public class UnitsOfMeasure
{
    readonly Document _doc;
    internal UnitsOfMeasure(Document doc) => _doc = doc;

    public UnitsTypeEnum LengthUnits => Units.Type(Json.Str(_doc.Data["Units"]) ?? "mm");

    public string GetStringFromType(UnitsTypeEnum UnitsType) => Units.Text(UnitsType);

    /// <summary>A database value (cm for lengths) as text in the given units, e.g. "2 mm".</summary>
    public string GetStringFromValue(double Value, object UnitsSpecifier)
    {
        string unit = UnitsSpecifier switch
        {
            UnitsTypeEnum t => Units.Text(t),
            string s when s.Trim() != "" => Units.Normal(s),
            _ => Units.Text(LengthUnits)
        };
        return Units.Format(Value / Units.Cm(unit)) + " " + unit;
    }
}

public enum DocumentTypeEnum { kUnknownDocumentObject, kPartDocumentObject, kAssemblyDocumentObject, kDrawingDocumentObject }

public enum UnitsTypeEnum { kCentimeterLengthUnits, kMillimeterLengthUnits, kMeterLengthUnits, kInchLengthUnits, kFootLengthUnits }
