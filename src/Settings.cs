/*
 * Holds the export options as one JSON-serializable class, stored as settings.json in a folder
 * under the user's application data folder. Load reads that file and migrates older name
 * templates. Save writes a temporary file first and records any failure in LastSaveError. Clone,
 * ExportJson and WithPreset all round-trip through System.Text.Json, so a copy carries only what
 * the serializer writes. BuildDxfOptions turns the DXF fields and the layer list into a single
 * flat-pattern option string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InvExport;

/// <summary>User-facing options for the export run</summary>
public class Settings
{
    // ---------------- destination ----------------
    public string OutputFolder { get; set; } = "";
    /// <summary>
    /// Most recent folder first, without case-insensitive duplicates, and capped at 12 entries by
    /// RememberFolder.
    /// </summary>
    public List<string> FolderHistory { get; set; } = [];
    public bool NextToModel { get; set; } = false;
    public bool UseSubFolder { get; set; }
    public string SubFolder { get; set; } = "Export";
    public bool Overwrite { get; set; } = true;
    public bool OpenFolderAfter { get; set; }

    // ---------------- naming ----------------
    public string JobNumber { get; set; } = "";
    public int QtyMultiplier { get; set; } = 1;
    public string NamePdf { get; set; } = "{PartNumber}[_Rev{Revision}]";
    public string NameDxf { get; set; } = "{PartNumber}[_{Thickness}{ThicknessUnit}][_{Material}]";
    public string NameStep { get; set; } = "{PartNumber}[_Rev{Revision}]";
    public string NameFlatStep { get; set; } = "{PartNumber}_FLAT[_{Thickness}{ThicknessUnit}]";
    /// <summary>
    /// Load treats a file with a value below 2, or with no such key, as old: it migrates the name
    /// templates and then sets this to 2.
    /// </summary>
    public int SettingsVersion { get; set; } = 2;

    // ---------------- optional exports ----------------
    public bool DoPdf { get; set; } = true;
    public bool DoFlatStep { get; set; } = false;
    public bool DxfTangentLines { get; set; } = false;
    public bool DxfFeatureLines { get; set; } = false;
    public bool FlatAsDwg { get; set; } = false;
    public bool DoDxf { get; set; } = true;
    public bool DoStep { get; set; } = true;
    public bool DoList { get; set; } = false;

    public int StepProtocol { get; set; } = 3;

    // ---------------- DXF ----------------
    public string DxfVersion { get; set; } = "2018";
    public bool DxfBendLines { get; set; } = true;
    public bool DxfMergePolyline { get; set; } = true;
    public bool DxfSimplifySplines { get; set; } = true;
    public bool DxfRebase { get; set; } = true;
    /// <summary>When non-empty, used verbatim as the FLAT PATTERN DXF option string</summary>
    public string DxfCustom { get; set; } = "";
    /// <summary>
    /// The default entries have an empty Name and Color, so BuildDxfOptions adds nothing for them
    /// until the user fills them in.
    /// </summary>
    public List<LayerSpec> DxfLayers { get; set; } = LayerSpec.Defaults();
    public string DxfTextTemplate { get; set; } = "{PartNumber}";
    public double DxfTextHeightMm { get; set; } = 5;
    public bool DxfAddText { get; set; } = false;
    public string DxfTextLayer { get; set; } = "ETCH";
    /// <summary>
    /// Passed through unchanged, after trimming, as UnconsumedSketchesLayerColor when DxfAddText is
    /// on.
    /// </summary>
    public string DxfTextColor { get; set; } = "0;255;0";

    // ---------------- parts list ----------------
    public string NameList { get; set; } = "[{Job}_]PartsList";
    public bool ListAsCsv { get; set; } = false;
    public int ListRows { get; set; }
    public List<ListColumn> ListColumns { get; set; } = ListColumn.Laser();
    public int ListSort { get; set; } = 0;
    public bool ListHeaders { get; set; } = true;
    public bool ListPartsOnly { get; set; } = true;
    public bool ListTotals { get; set; } = false;

    // ---------------- flat properties ----------------
    public string FlatLengthProp { get; set; } = "FlatLength";
    public string FlatWidthProp { get; set; } = "FlatWidth";
    public bool WriteFlatIProps { get; set; } = false;

    // ---------------- named presets ----------------
    public List<Preset> Presets { get; set; } = [];
    public string CurrentPreset { get; set; } = "";

    // ---------------- scan ----------------
    public bool IncludeContentCenter { get; set; } = false;
    public bool IncludeReference { get; set; } = false;
    public int ShowFilter { get; set; } = 0;

    // ---------------- PDF ----------------
    public bool PdfAllBlack { get; set; } = true;
    public int PdfResolution { get; set; } = 400;

    // ---------------- scan scope ----------------
    public bool IncludeSubAssemblies { get; set; } = true;
    public bool ExpandFactoryMembers { get; set; } = true;

    // ---------------- column visibility ----------------
    public List<string> HiddenColumns { get; set; } = [];

    public string DrawingSearchFolders { get; set; } = "";

    // ---------------- window ----------------
    public int WinX { get; set; } = -1;
    public int WinY { get; set; } = -1;
    public int WinW { get; set; } = 1400;
    public int WinH { get; set; } = 780;
    public bool WinMax { get; set; } = false;
    public bool ShowDetails { get; set; } = true;
    public bool TreeView { get; set; } = true;
    public int Theme { get; set; } = 0;

    /// <summary>
    /// Builds the option string from the DXF fields. A null bendOverride falls back to
    /// DxfBendLines. With default settings the result is "FLAT PATTERN
    /// DXF?AcadVersion=2018&amp;RebaseGeometry=True&amp;MergeProfilesIntoPolyline=True&amp;SimplifySplines=True&amp;InvisibleLayers=",
    /// followed by eleven layer names: the four base ones, the two tangent ones and the five
    /// feature ones. The bend layers stay visible because DxfBendLines is true.
    /// </summary>
    public string BuildDxfOptions(bool? bendOverride = null)
    {
        // A non-blank custom string replaces everything else, including the DWG/DXF choice from
        // FlatAsDwg and any bendOverride.
        if (!string.IsNullOrWhiteSpace(DxfCustom)) return DxfCustom.Trim();
        bool bend = bendOverride ?? DxfBendLines;
        List<string> invisible = ["IV_ALTREP_FRONT", "IV_ALTREP_BACK", "IV_UNCONSUMED_SKETCHES", "IV_ARC_CENTERS"];
        if (!DxfTangentLines) invisible.AddRange(["IV_TANGENT", "IV_ROLL_TANGENT"]);
        if (!bend) invisible.AddRange(["IV_BEND", "IV_BEND_DOWN", "IV_ROLL"]);
        if (!DxfFeatureLines) invisible.AddRange(["IV_FEATURE_PROFILES", "IV_FEATURE_PROFILES_DOWN",
            "IV_TOOL_CENTER", "IV_TOOL_CENTER_DOWN", "IV_PUNCH"]);
        // Added text needs the unconsumed-sketches layer to be visible, so it is taken off the
        // hidden list, and its layer name and color are appended below.
        if (DxfAddText) invisible.Remove("IV_UNCONSUMED_SKETCHES");

        var sb = new System.Text.StringBuilder();
        sb.Append($"FLAT PATTERN {(FlatAsDwg ? "DWG" : "DXF")}?AcadVersion={DxfVersion}");
        sb.Append($"&RebaseGeometry={DxfRebase}&MergeProfilesIntoPolyline={DxfMergePolyline}" +
                  $"&SimplifySplines={DxfSimplifySplines}");
        // A null layer list counts as empty. Name and color are each appended only when non-blank,
        // and the color goes under the layer's key plus "Color".
        foreach (var l in DxfLayers ?? [])
        {
            if (!string.IsNullOrWhiteSpace(l.Name)) sb.Append($"&{l.Key}={l.Name.Trim()}");
            if (!string.IsNullOrWhiteSpace(l.Color)) sb.Append($"&{l.Key}Color={l.Color.Trim()}");
        }
        if (DxfAddText)
        {
            if (!string.IsNullOrWhiteSpace(DxfTextLayer)) sb.Append($"&UnconsumedSketchesLayer={DxfTextLayer.Trim()}");
            if (!string.IsNullOrWhiteSpace(DxfTextColor)) sb.Append($"&UnconsumedSketchesLayerColor={DxfTextColor.Trim()}");
        }
        // The hidden-layer list always comes last, joined with semicolons.
        sb.Append("&InvisibleLayers=").Append(string.Join(";", invisible));
        return sb.ToString();
    }

    /// <summary>
    /// Works on a clone, so this instance keeps its presets, history and current preset name. The
    /// JSON it returns holds only options and window fields.
    /// </summary>
    public string ExportJson()
    {
        var copy = Clone();
        copy.Presets = [];
        copy.FolderHistory = [];
        copy.CurrentPreset = "";
        return JsonSerializer.Serialize(copy);
    }

    /// <summary>
    /// A preset whose JSON deserializes to null falls back to the defaults. The preset list, folder
    /// history, window geometry, details toggle and hidden columns come from this instance, so
    /// applying a preset leaves them as they were. The two lists are assigned by reference, so they
    /// are shared with this instance.
    /// </summary>
    public Settings WithPreset(Preset p)
    {
        var s = JsonSerializer.Deserialize<Settings>(p.Json) ?? new Settings();
        s.Presets = Presets; s.FolderHistory = FolderHistory; s.CurrentPreset = p.Name;
        s.WinX = WinX; s.WinY = WinY; s.WinW = WinW; s.WinH = WinH; s.WinMax = WinMax;
        s.ShowDetails = ShowDetails; s.HiddenColumns = HiddenColumns;
        return s;
    }

    /// <summary>
    /// Blank input is ignored. Matches are removed case-insensitively before the folder is put at
    /// the front, so "C:\Out" replaces "c:\out". With 12 entries already present, a new folder
    /// makes 13, and the oldest one is dropped.
    /// </summary>
    public void RememberFolder(string f)
    {
        if (string.IsNullOrWhiteSpace(f)) return;
        FolderHistory.RemoveAll(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase));
        FolderHistory.Insert(0, f);
        if (FolderHistory.Count > 12) FolderHistory.RemoveRange(12, FolderHistory.Count - 12);
    }

    // ---------------------------------------------------------------
    private static string FilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "InvExport", "settings.json");

    /// <summary>
    /// A missing file, an unreadable file or malformed JSON all give default settings, because
    /// every exception is swallowed.
    /// </summary>
    public static Settings Load()
    {
        // For example, "{PartNumber}_{Thickness}mm" becomes
        // "{PartNumber}_{Thickness}{ThicknessUnit}". A null template becomes an empty string.
        static string Fix(string t) => (t ?? "").Replace("{Thickness}mm", "{Thickness}{ThicknessUnit}");
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var s = JsonSerializer.Deserialize<Settings>(json) ?? new Settings();
                // When the key is absent, deserialization leaves the default of 2, so only the
                // text check can spot these files.
                if (s.SettingsVersion < 2 || !json.Contains("\"SettingsVersion\""))   // the oldest files have no version
                {
                    s.NameDxf = Fix(s.NameDxf); s.NameFlatStep = Fix(s.NameFlatStep);
                    s.NamePdf = Fix(s.NamePdf); s.NameStep = Fix(s.NameStep); s.DxfTextTemplate = Fix(s.DxfTextTemplate);
                    s.SettingsVersion = 2;
                }
                return s;
            }
        }
        catch { }
        return new Settings();
    }

    /// <summary>
    /// Static, so it is shared by every instance. It is cleared on each successful Save.
    /// </summary>
    public static string? LastSaveError { get; private set; }

    /// <summary>Returns true when the settings file was written</summary>
    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The JSON is written to a side file and then copied over the real one, so a failure
            // during serialization or writing leaves the previous settings file untouched.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Copy(tmp, FilePath, true);
            File.Delete(tmp);
            LastSaveError = null;
            return true;
        }
        catch (Exception ex) { LastSaveError = ex.Message; return false; }
    }

    public static string SettingsFile => FilePath;

    /// <summary>
    /// Makes a deep copy through a JSON round trip, so lists such as Presets and DxfLayers are new
    /// instances in the copy.
    /// </summary>
    public Settings Clone() => JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(this))!;
}

public class ListColumn
{
    public string Header { get; set; } = "";
    public string Template { get; set; } = "";

    /// <summary>
    /// Builds the columns in the order the tuples are given.
    /// </summary>
    private static List<ListColumn> Make(params (string h, string t)[] cols) =>
        cols.Select(c => new ListColumn { Header = c.h, Template = c.t }).ToList();

    /// <summary>
    /// The default column set for ListColumns.
    /// </summary>
    public static List<ListColumn> Laser() => Make(
        ("Part", "{PartNumber}"), ("File", "{DxfFile}"), ("Material", "{Material}"),
        ("Thickness", "{Thickness}"), ("Unit", "{ThicknessUnit}"), ("Qty", "{Qty}"),
        ("Length", "{Length}"), ("Width", "{Width}"), ("Description", "{Description}"));

    public static List<ListColumn> FullBom() => Make(
        ("Part Number", "{PartNumber}"), ("Description", "{Description}"), ("Type", "{Type}"),
        ("Member", "{Member}"), ("Material", "{Material}"), ("Thickness", "{Thickness} {ThicknessUnit}"),
        ("Qty", "{Qty}"), ("Flat size", "{Size} {FlatUnit}"), ("Revision", "{Revision}"),
        ("Model", "{FullPath}"), ("Drawing", "{DrawingFile}"),
        ("Exported files", "{Files}"));

    public static List<ListColumn> Minimal() => Make(("File", "{DxfFile}"), ("Qty", "{Qty}"));
}

public class Preset
{
    public string Name { get; set; } = "";
    /// <summary>
    /// This is the text that WithPreset deserializes.
    /// </summary>
    public string Json { get; set; } = "";   // full Settings serialization
}

public class LayerSpec
{
    public string Key { get; set; } = "";   // option key, e.g. OuterProfileLayer
    public string Caption { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "";

    /// <summary>
    /// Seven entries in a fixed order, each with an empty Name and Color. Caption is not used by
    /// BuildDxfOptions.
    /// </summary>
    public static List<LayerSpec> Defaults() => new()
    {
        new() { Key = "OuterProfileLayer", Caption = "Outer profile (cut)" },
        new() { Key = "InteriorProfilesLayer", Caption = "Inner profiles / holes (cut)" },
        new() { Key = "BendLayer", Caption = "Bend lines - up" },
        new() { Key = "BendDownLayer", Caption = "Bend lines - down" },
        new() { Key = "TangentLayer", Caption = "Tangent lines" },
        new() { Key = "FeatureProfilesLayer", Caption = "Feature profiles - up (etch)" },
        new() { Key = "FeatureProfilesDownLayer", Caption = "Feature profiles - down (etch)" },
    };
}
