// Stands in for Inventor's Application object and its managers (files, projects, themes).
namespace Inventor;

public class Application
{
    public Application()
    {
        Documents = new Documents(this);
        FileManager = new FileManager();
        DesignProjectManager = new DesignProjectManager();
        TransientObjects = new TransientObjects();
        TransientGeometry = new TransientGeometry();
        TransientBRep = new TransientBRep();
        ApplicationAddIns = new ApplicationAddIns();
        CommandManager = new CommandManager();
        UserInterfaceManager = new UserInterfaceManager();
        ThemeManager = new ThemeManager();
    }

    public Documents Documents { get; }
    public Document ActiveDocument => Documents.Active;
    public bool SilentOperation { get; set; }
    public int MainFrameHWND { get; set; }
    public FileManager FileManager { get; }
    public DesignProjectManager DesignProjectManager { get; }
    public TransientObjects TransientObjects { get; }
    public TransientGeometry TransientGeometry { get; }
    public TransientBRep TransientBRep { get; }
    public ApplicationAddIns ApplicationAddIns { get; }
    public CommandManager CommandManager { get; }
    public UserInterfaceManager UserInterfaceManager { get; }
    public ThemeManager ThemeManager { get; }
}

public class FileManager
{
    internal FileManager() { }

    /// <summary>True for a .dwg that holds an Inventor drawing (drawing JSON), false for an AutoCAD one.</summary>
    public bool IsInventorDWG(string FullFileName) =>
        System.IO.Path.GetExtension(FullFileName).Equals(".dwg", StringComparison.OrdinalIgnoreCase)
        && System.IO.File.Exists(FullFileName) && Json.TryRead(FullFileName) != null;

    public string GetTemplateFile(DocumentTypeEnum DocumentType,
        SystemOfMeasureEnum SystemOfMeasure = SystemOfMeasureEnum.kDefaultSystemOfMeasure,
        DraftingStandardEnum DraftingStandard = DraftingStandardEnum.kDefault_DraftingStandard, object DocumentSubType = null)
    {
        bool english = SystemOfMeasure == SystemOfMeasureEnum.kEnglishSystemOfMeasure;
        string ext = DocumentType switch
        {
            DocumentTypeEnum.kPartDocumentObject => "ipt",
            DocumentTypeEnum.kAssemblyDocumentObject => "iam",
            DocumentTypeEnum.kDrawingDocumentObject => "idw",
            _ => throw Err.Fail("No template for " + DocumentType)
        };
        // The drafting standard and document subtype are ignored and a bare name is returned.
        // Inventor gives the full path of a template file on disk.
        return (english ? "English/Standard (in)." : "Metric/Standard (mm).") + ext;
    }
}

public class DesignProjectManager
{
    internal DesignProjectManager() { }
    public DesignProject ActiveDesignProject { get; } = new();
}

public class DesignProject
{
    internal DesignProject() { }
    public string WorkspacePath { get; set; } = "";
}

public class ThemeManager
{
    internal ThemeManager() { }
    public Theme ActiveTheme { get; } = new();
}

public class Theme
{
    internal Theme() { }
    /// <summary>
    /// Fixed in this stub. Inventor gives the name of the theme the user has chosen, which can also
    /// be the dark one.
    /// </summary>
    public string Name => "Light Theme";
}

public enum SystemOfMeasureEnum { kDefaultSystemOfMeasure, kEnglishSystemOfMeasure, kMetricSystemOfMeasure }

public enum DraftingStandardEnum { kDefault_DraftingStandard, kANSI_DraftingStandard, kISO_DraftingStandard, kDIN_DraftingStandard }
