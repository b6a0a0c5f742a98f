// Stands in for Inventor's add-in hosting, commands and ribbon: the add-in server contract, button definitions, tabs and panels.
namespace Inventor;

/// <summary>
/// Keeps button definitions by internal name and builds ribbons, tabs, panels and controls as plain
/// in-memory lists; a button runs only through its Execute, which raises OnExecute with an empty
/// context.
/// </summary>
public interface ApplicationAddInServer
{
    void Activate(ApplicationAddInSite AddInSiteObject, bool FirstTime);
    void Deactivate();
    void ExecuteCommand(int CommandID);
    object Automation { get; }
}

public class ApplicationAddInSite
{
    public ApplicationAddInSite(Application app) => Application = app;
    public Application Application { get; }
}

public class CommandManager
{
    internal CommandManager() { }
    public ControlDefinitions ControlDefinitions { get; } = new();
}

public delegate void ButtonDefinitionSink_OnExecuteEventHandler(NameValueMap Context);
public delegate void ButtonDefinitionSink_OnHelpEventHandler(NameValueMap Context, out HandlingCodeEnum HandlingCode);

public class ControlDefinitions
{
    readonly Dictionary<string, ButtonDefinition> _byName = new();
    internal ControlDefinitions() { }

    public ButtonDefinition this[string InternalName] =>
        _byName.TryGetValue(InternalName, out var b) ? b : throw Err.Fail("No control definition named " + InternalName + ".");

    /// <summary>Fails when another client took the internal name, as in Inventor.</summary>
    public ButtonDefinition AddButtonDefinition(string DisplayName, string InternalName, CommandTypesEnum Classification,
        object ClientId, string DescriptionText, string ToolTipText, object StandardIcon = null, object LargeIcon = null,
        ButtonDisplayEnum ButtonDisplay = ButtonDisplayEnum.kDisplayTextInLearningMode)
    {
        // Inventor drops an add-in's definitions when it unloads, so the same client may add its name again
        if (_byName.TryGetValue(InternalName, out var had) && !Equals(had.ClientId, ClientId))
            throw Err.Fail("A control definition named " + InternalName + " exists already.");
        // Only the names and the client id are kept: classification, description, tooltip, icons
        // and ButtonDisplay are dropped, where Inventor shows them on the button.
        return _byName[InternalName] = new ButtonDefinition(DisplayName, InternalName) { ClientId = ClientId };
    }
}

public class ButtonDefinition
{
    internal ButtonDefinition(string displayName, string internalName) { DisplayName = displayName; InternalName = internalName; }

    public string DisplayName { get; }
    public string InternalName { get; }
    internal object ClientId;

    public event ButtonDefinitionSink_OnExecuteEventHandler OnExecute;
#pragma warning disable CS0067   // raised by Inventor's F1 on the button; nothing here presses it
    public event ButtonDefinitionSink_OnHelpEventHandler OnHelp;
#pragma warning restore CS0067

    /// <summary>Runs the command as a click on its button does.</summary>
    public void Execute() => OnExecute?.Invoke(new NameValueMap());
}

public class UserInterfaceManager
{
    internal UserInterfaceManager() { }
    public Ribbons Ribbons { get; } = new();
}

public class Ribbons
{
    readonly Dictionary<string, Ribbon> _ribbons = new[] { "ZeroDoc", "Part", "Assembly", "Drawing" }.ToDictionary(n => n, n => new Ribbon(n));
    internal Ribbons() { }

    public Ribbon this[string InternalName] =>
        _ribbons.TryGetValue(InternalName, out var r) ? r : throw Err.Fail("No ribbon named " + InternalName + ".");
}

public class Ribbon
{
    internal Ribbon(string name) => InternalName = name;
    public string InternalName { get; }
    public RibbonTabs RibbonTabs { get; } = new();
}

public class RibbonTabs
{
    readonly Dictionary<string, RibbonTab> _tabs = new();
    internal RibbonTabs() { }

    /// <summary>Any tab id; made on first ask.</summary>
    public RibbonTab this[string InternalName] => _tabs.TryGetValue(InternalName, out var t) ? t : _tabs[InternalName] = new RibbonTab(InternalName);
}

public class RibbonTab
{
    internal RibbonTab(string name) => InternalName = name;
    public string InternalName { get; }
    public RibbonPanels RibbonPanels { get; } = new();
}

public class RibbonPanels : InventorCollection<RibbonPanel>
{
    readonly List<RibbonPanel> _panels;
    internal RibbonPanels() : this(new List<RibbonPanel>()) { }
    RibbonPanels(List<RibbonPanel> panels) : base(() => panels) => _panels = panels;

    public RibbonPanel Add(string DisplayName, string InternalName, string ClientId,
        string TargetPanelInternalName = "", bool InsertBeforeTargetPanel = false)
    {
        // The target panel and insert-before arguments are ignored and the panel always goes last,
        // where Inventor places it beside the named target.
        if (_panels.Any(p => p.InternalName == InternalName)) throw Err.Fail("A panel named " + InternalName + " exists already.");
        var panel = new RibbonPanel(DisplayName, InternalName);
        _panels.Add(panel);
        return panel;
    }
}

public class RibbonPanel
{
    internal RibbonPanel(string displayName, string internalName) { DisplayName = displayName; InternalName = internalName; }
    public string DisplayName { get; }
    public string InternalName { get; }
    public CommandControls CommandControls { get; } = new();
}

public class CommandControls : InventorCollection<CommandControl>
{
    readonly List<CommandControl> _controls;
    internal CommandControls() : this(new List<CommandControl>()) { }
    CommandControls(List<CommandControl> controls) : base(() => controls) => _controls = controls;

    public CommandControl AddButton(ButtonDefinition ButtonDefinition, bool UseLargeIcon = false, bool ShowText = true,
        string TargetControlInternalName = "", bool InsertBeforeTargetControl = false)
    {
        // UseLargeIcon, ShowText and the target control arguments are ignored and the control
        // always goes last, where Inventor places it beside the named target.
        if (_controls.Any(c => c.InternalName == ButtonDefinition.InternalName))
            throw Err.Fail("The panel has a control " + ButtonDefinition.InternalName + " already.");
        var control = new CommandControl(ButtonDefinition.InternalName);
        _controls.Add(control);
        return control;
    }
}

public class CommandControl
{
    internal CommandControl(string internalName) => InternalName = internalName;
    public string InternalName { get; }
}

public enum CommandTypesEnum
{
    kShapeEditCmdType = 1, kQueryOnlyCmdType = 2, kFileOperationsCmdType = 4, kFilePropertyEditCmdType = 8,
    kUpdateWithReferencesCmdType = 16, kNonShapeEditCmdType = 32, kEditMaskCmdType = 57, kReferencesChangeCmdType = 64,
    kSchemaChangeCmdType = 128
}

public enum ButtonDisplayEnum { kDisplayTextInLearningMode, kAlwaysDisplayText, kNoTextWithIcon }

public enum HandlingCodeEnum { kEventNotHandled, kEventHandled, kEventCanceled }
