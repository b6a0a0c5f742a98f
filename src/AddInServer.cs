/*
 * Registers an Inventor add-in that creates one button with drawn icons and places it on a custom
 * panel in the Tools tab of four ribbons. Clicking the button opens a single export window, or
 * brings the existing one forward, and loads the active document into it. The static App holds the
 * Inventor application from Activate until Deactivate, and the ribbon and form code depend on it,
 * so Activate must run first. The form can ask to be rebuilt through MainForm.ReopenRequested,
 * which closes it and opens a new one with the old form's collected data. InventorWindow lets
 * Inventor's main frame own the form, and PictureConverter turns bitmaps into COM pictures for the
 * button.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Inventor;
using Microsoft.Win32;
using WF = System.Windows.Forms;

namespace InvExport;

[Guid("00D275EC-F67A-4924-B8B2-9783B41779DE")]
[ComVisible(true)]
public class AddInServer : ApplicationAddInServer
{
    /// <summary>
    /// Same GUID as the class attribute, in braces, passed as the client id when the button and the
    /// panel are created.
    /// </summary>
    internal const string ClientId = "{00D275EC-F67A-4924-B8B2-9783B41779DE}";
    private const string ButtonId = "InvExport_OpenWindow";
    private const string PanelId = "InvExport_Panel";

    /// <summary>
    /// Static so other classes can reach Inventor; it is set in Activate and cleared in Deactivate.
    /// </summary>
    internal static Inventor.Application App = null!;
    private ButtonDefinition _button = null!;
    /// <summary>
    /// At most one export window exists; this is null before the first click and after Deactivate.
    /// </summary>
    private MainForm? _form;

    // ---- Inventor loads / unloads the add-in -------------------------

    public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
    {
        App = addInSiteObject.Application;
        object? small = null, large = null;
        // Icons are drawn at 16 and 32 pixels for the small and large button sizes.
        try { small = PictureConverter.ToPicture(MakeIcon(16)); large = PictureConverter.ToPicture(MakeIcon(32)); }
        catch (NotImplementedException) { }   // Mono has no COM pictures: the button goes without icons
        _button = App.CommandManager.ControlDefinitions.AddButtonDefinition("Export Expert Tool", ButtonId,
            CommandTypesEnum.kNonShapeEditCmdType, ClientId, "Export PDF, DXF / DWG, STEP and a parts list",
            "Export Expert Tool: list every file of the active document and export them in one go", small, large);
        _button.OnExecute += OnButton;
        _button.OnHelp += OnButtonHelp;
        // The same panel and button are added to the Tools tab of each of these ribbons.
        foreach (var ribbon in new[] { "Part", "Assembly", "Drawing", "ZeroDoc" })
            AddToRibbon(ribbon, "id_TabTools");
    }

    public void Deactivate()
    {
        // Close errors are swallowed so that unloading always finishes.
        try { _form?.Close(); } catch { }
        _form = null;
        _button = null!;
        App = null!;
    }

    // ---- Ribbon ----------------------------------------------------

    private void AddToRibbon(string ribbonName, string tabId)
    {
        // Inventor ribbon collections are 1-based, so the loops run from 1 to Count.
        var tab = App.UserInterfaceManager.Ribbons[ribbonName].RibbonTabs[tabId];
        RibbonPanel? panel = null;
        for (var i = 1; i <= tab.RibbonPanels.Count; i++)
            if (tab.RibbonPanels[i].InternalName == PanelId) { panel = tab.RibbonPanels[i]; break; }
        // An existing panel with this internal name is reused, and a new one is created only when
        // none is found.
        panel ??= tab.RibbonPanels.Add("Export Expert Tool", PanelId, ClientId);
        // a repeat activation must not duplicate the button
        for (var i = 1; i <= panel.CommandControls.Count; i++)
            if (panel.CommandControls[i].InternalName == ButtonId) return;
        panel.CommandControls.AddButton(_button);
    }

    /// <summary>
    /// Marks F1 on the button as handled and opens the add-in's own help.
    /// </summary>
    private void OnButtonHelp(NameValueMap context, out HandlingCodeEnum handlingCode)
    {
        handlingCode = HandlingCodeEnum.kEventHandled;
        HelpInfo.OpenHelp();
    }

    private void OnButton(NameValueMap context)
    {
        try
        {
            // A window the user has closed is disposed, so a fresh one is created instead of
            // reusing it.
            if (_form == null || _form.IsDisposed)
                OpenForm();
            else
            {
                if (_form.WindowState == FormWindowState.Minimized)
                    _form.WindowState = FormWindowState.Normal;
                _form.Activate();
            }
            // Both branches reload the active document, so each click refreshes the list.
            _form!.LoadActiveDocument();
        }
        catch (Exception ex)
        {
            // Errors are shown to the user and not passed back into Inventor's event.
            WF.MessageBox.Show(ex.ToString(), "Export Expert Tool");
        }
    }

    private void OpenForm(CollectResult? data = null)
    {
        Ui.InitTheme(Settings.Load().Theme, App);
        // BeginInvoke defers closing the old form and opening the new one until the current call
        // on the UI thread returns, and the old form's Data is carried over.
        MainForm.ReopenRequested = old =>
        {
            var d = old.Data;
            old.BeginInvoke(new Action(() => { old.Close(); OpenForm(d); }));
        };
        _form = new MainForm(App, data);
        _form.Show(new InventorWindow(App.MainFrameHWND));
    }

    // ---- Icon: page sheet + green export arrow ----
    private static System.Drawing.Bitmap MakeIcon(int size)
    {
        var bmp = new System.Drawing.Bitmap(size, size);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(System.Drawing.Color.Transparent);
        // Drawing uses a 16-unit grid scaled by s. For a size of 32, s is 2, so the sheet becomes
        // a 20 by 26 rectangle at (2,2).
        float s = size / 16f;
        using var body = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 245, 245, 245));
        // The pen is never thinner than one pixel, even at small sizes.
        using var line = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 70, 90, 120), Math.Max(1f, s));
        g.FillRectangle(body, 1 * s, 1 * s, 10 * s, 13 * s);
        g.DrawRectangle(line, 1 * s, 1 * s, 10 * s, 13 * s);
        g.DrawLine(line, 3 * s, 4 * s, 9 * s, 4 * s);
        g.DrawLine(line, 3 * s, 7 * s, 9 * s, 7 * s);
        g.DrawLine(line, 3 * s, 10 * s, 7 * s, 10 * s);
        using var green = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 0x1e, 0x8c, 0x3c));
        // Arrow in grid units: a shaft from x 8 to 12 and a head reaching x 15.5, spanning y 7 to
        // 15.
        g.FillPolygon(green, new[]
        {
            new System.Drawing.PointF(8 * s, 9 * s), new System.Drawing.PointF(12 * s, 9 * s), new System.Drawing.PointF(12 * s, 7 * s),
            new System.Drawing.PointF(15.5f * s, 11 * s), new System.Drawing.PointF(12 * s, 15 * s),
            new System.Drawing.PointF(12 * s, 13 * s), new System.Drawing.PointF(8 * s, 13 * s),
        });
        return bmp;
    }

    /// <summary>
    /// No automation object is exposed, and ExecuteCommand does nothing.
    /// </summary>
    public object? Automation => null;
    public void ExecuteCommand(int commandID) { }
}

internal sealed class InventorWindow : IWin32Window
{
    /// <summary>
    /// Inventor reports the main frame handle as an int, which is wrapped here as an IntPtr.
    /// </summary>
    public InventorWindow(int hwnd) => Handle = new IntPtr(hwnd);
    public IntPtr Handle { get; }
}

// Converts between System.Drawing.Image and IPictureDisp.
internal sealed class PictureConverter : System.Windows.Forms.AxHost
{
    private PictureConverter() : base("") { }   // only used to reach its protected statics

    public static object? ToPicture(System.Drawing.Image img) => GetIPictureDispFromPicture(img);

    public static System.Drawing.Image? FromPicture(object? pictureDisp)
    {
        // A null input or a failed conversion gives null instead of an exception.
        try { return pictureDisp == null ? null : GetPictureFromIPictureDisp(pictureDisp); }
        catch { return null; }
    }
}
