using InvExport;

namespace InvExport.Tests;

public class StartTests
{
    [Fact]
    public void Activate_AddsOnePanelAndButtonPerRibbon()
    {
        var app = new Inventor.Application();
        var addin = new AddInServer();
        addin.Activate(new Inventor.ApplicationAddInSite(app), true);
        addin.Activate(new Inventor.ApplicationAddInSite(app), false);
        foreach (var name in new[] { "Part", "Assembly", "Drawing", "ZeroDoc" })
        {
            var panels = app.UserInterfaceManager.Ribbons[name].RibbonTabs["id_TabTools"].RibbonPanels;
            Assert.Equal(1, panels.Count);
            Assert.Equal(1, panels[1].CommandControls.Count);
        }
        addin.Deactivate();
    }
}
