/*
 * Activates the add-in twice on one Inventor instance and checks that each ribbon's Tools tab
 * still has a single panel with one button, that the button opens one main window loaded from the
 * active document and shows it again on a second click, and that deactivating the add-in disposes
 * that window.
 */
using InvExport;

namespace InvExport.Tests;

public class StartTests
{
    [Fact]
    public void Activate_AddsOnePanelAndButtonPerRibbon_AndTheButtonOpensTheWindowWithTheDocument()
    {
        var app = TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam"));
        var addin = new AddInServer();
        addin.Activate(new Inventor.ApplicationAddInSite(app), true);
        // The second activation must not add a second panel or button.
        addin.Activate(new Inventor.ApplicationAddInSite(app), false);
        foreach (var name in new[] { "Part", "Assembly", "Drawing", "ZeroDoc" })
        {
            var panels = app.UserInterfaceManager.Ribbons[name].RibbonTabs["id_TabTools"].RibbonPanels;
            Assert.Equal(1, panels.Count);
            Assert.Equal(1, panels[1].CommandControls.Count);
        }

        var button = app.CommandManager.ControlDefinitions["InvExport_OpenWindow"];
        // Opens the main window and loads the active Frame.iam into it.
        button.Execute();
        var form = Application.OpenForms.OfType<MainForm>().Single();
        Assert.True(form.HasData);
        Assert.Equal("Frame.iam", form.Data.RootName);

        button.Execute();                                   // brings the same window back
        Assert.Same(form, Application.OpenForms.OfType<MainForm>().Single());

        // Deactivating the add-in must close and dispose the window it opened.
        addin.Deactivate();
        Assert.True(form.IsDisposed);
    }
}
