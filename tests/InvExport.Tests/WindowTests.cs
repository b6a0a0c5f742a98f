/*
 * Checks that MainForm saves window placement, the details toggle and hidden grid columns to
 * Settings on close and reapplies them in the next window. It also checks that an off-screen saved
 * placement falls back to a centred window, and that the status bar shows tick counts and load
 * time. Private controls are reached through Priv by field name.
 */
using System.Drawing;
using InvExport;

namespace InvExport.Tests;

public class WindowTests
{
    [Fact]
    public void PlacementSizeDetailsAndHiddenColumns_AreSavedOnClose_AndRestoredByTheNextWindow()
    {
        var app = TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam"));
        var form = TestEnv.Window(app, new Settings());
        var bounds = new Rectangle(40, 30, 1150, 700);
        form.Bounds = bounds;
        // These changes are made before Close so that closing is what writes them to Settings.
        Priv.Get<DataGridView>(form, "_grid").Columns["Material"].Visible = false;
        Priv.Get<ToolStripButton>(form, "_btnDetails").Checked = false;
        form.Close();

        var s = Settings.Load();
        Assert.Equal((40, 30, 1150, 700), (s.WinX, s.WinY, s.WinW, s.WinH));
        Assert.False(s.WinMax);
        Assert.False(s.ShowDetails);
        Assert.Equal(new[] { "Material" }, s.HiddenColumns);

        // Built directly instead of through TestEnv.Window, so Show and LoadActiveDocument are
        // called here before the restored state is checked.
        var again = new MainForm(app);
        again.Show();
        again.LoadActiveDocument();
        Assert.Equal(bounds, again.Bounds);
        Assert.False(Priv.Get<DataGridView>(again, "_grid").Columns["Material"].Visible);
        Assert.False(Priv.Get<ToolStripButton>(again, "_btnDetails").Checked);
        Application.DoEvents();                                        // Shown collapses the details panel
        Assert.True(Priv.Get<SplitContainer>(again, "_split").Panel2Collapsed);

        again.Close();
        // A maximised window can't be made under Xvfb without a window manager (WindowState stays Normal),
        // so only the way back is checked: WinMax opens the next window maximised.
        s = Settings.Load();
        s.WinMax = true;
        s.Save();
        var third = new MainForm(app);
        // Checked before Show, so the constructor alone must apply WinMax.
        Assert.Equal(FormWindowState.Maximized, third.WindowState);
        third.Dispose();
    }

    [Fact]
    public void SavedPlacementOffScreen_OpensCentredOnThePrimaryScreen()
    {
        // With a 1920×1040 working area at 0,0, the 1100×650 size fits unchanged and the form
        // lands at (410, 195).
        new Settings { WinX = -5000, WinY = -5000, WinW = 1100, WinH = 650 }.Save();
        var form = new MainForm(TestEnv.Inventor());
        var wa = Screen.PrimaryScreen!.WorkingArea;
        Assert.Equal(new Size(Math.Min(1100, wa.Width), Math.Min(650, wa.Height)), form.Size);
        Assert.Equal(new Point(wa.X + (wa.Width - form.Width) / 2, wa.Y + (wa.Height - form.Height) / 2), form.Location);
        form.Dispose();
    }

    [Fact]
    public void StatusBar_CountsTickedOfShownFiles_AndShowsTheLoadTime()
    {
        var form = TestEnv.Window(TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam")), new Settings { TreeView = false });
        var count = Priv.Get<ToolStripStatusLabel>(form, "_stCount");
        // StructureOnly rows are left out of the expected count.
        int total = form.Data.Rows.Count(r => !r.StructureOnly);
        Assert.Equal($"{total} of {total} files ticked", count.Text);
        Assert.Matches(@"^Loaded in \d+\.\d\d s$", Priv.Get<ToolStripStatusLabel>(form, "_stTime").Text);

        var grid = Priv.Get<DataGridView>(form, "_grid");
        grid.ClearSelection();
        grid.Rows.Cast<DataGridViewRow>().First(g => ((PartRow)g.Tag).FileNameNoExt == "Bracket").Selected = true;
        // Unticks only the selected Bracket row, so the ticked count drops by one.
        Priv.Call(form, "SetSelected", false);
        Assert.Equal($"{total - 1} of {total} files ticked", count.Text);

        Priv.Get<ToolStripTextBox>(form, "_search").Text = "Bracket";
        // The filter leaves just the unticked Bracket row visible, and the full count moves into
        // the brackets.
        Assert.Equal($"0 of 1 files ticked ({total} total)", count.Text);
        form.Close();
    }
}
