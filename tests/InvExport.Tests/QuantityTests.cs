/*
 * Drives the main window the way a user would, typing into the grid's Qty cells and the sets
 * spinner, and checks how the edits reach the part totals, the status bar and the quantity store.
 * Every test opens its own copy of the samples through TestEnv, so each stored-quantities file
 * starts out empty. Tree-view edits and the top row's sets count land in QtyStore's Tree and Sets,
 * list-view overrides in Flat, and the second window in the first test shows they come back from
 * disk.
 */
using InvExport;

namespace InvExport.Tests;

public class QuantityTests
{
    /// <summary>
    /// Reads the status bar text from the window's private _stMsg label through reflection.
    /// </summary>
    static string Status(MainForm form) => Priv.Get<ToolStripStatusLabel>(form, "_stMsg").Text;

    static NumericUpDown Sets(MainForm form) => Priv.Get<NumericUpDown>(form, "_mult");

    static PartRow Part(MainForm form, string file) => form.Data.Rows.First(r => r.FileNameNoExt == file);

    // The first grid row showing this file and the node behind it.
    static (DataGridViewRow Row, TreeNode Node) At(MainForm form, string file)
    {
        // Maps each grid row to the tree node it shows, so a test can reach QtyInParent and
        // QtyEdited behind a row.
        var nodes = Priv.Get<Dictionary<DataGridViewRow, TreeNode>>(form, "_nodeOf");
        // Each grid row's Tag holds its PartRow; First picks the top row when a file occurs more
        // than once in the tree.
        var g = Priv.Get<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>().First(r => ((PartRow)r.Tag!).FileNameNoExt == file);
        return (g, nodes[g]);
    }

    // Types a quantity into the row's Qty cell, as the user does.
    static void Type(MainForm form, string file, string value) => TestEnv.Type(At(form, file).Row.Cells["Qty"], value);

    [Fact]
    public void EditedQuantities_AreRememberedForTheDocumentAndRestoredOnTheNextLoad()
    {
        var frame = Path.Combine(TestEnv.Samples(), "Frame.iam");
        using (var form = TestEnv.Window(TestEnv.Inventor(frame), new Settings()))
        {
            Type(form, "Hinge", "3");
            Assert.Equal("Quantity of Hinge set to 3 (total 3)", Status(form));
            Assert.Equal(5, Part(form, "Bracket").TotalQty);                 // 2 in Frame + 1 in each of 3 Hinges
            Assert.Equal(3, Part(form, "HingePin").TotalQty);
            Assert.True(At(form, "Hinge").Row.Cells["Qty"].Style.Font.Italic);

            Sets(form).Value = 2;
            // Totals scale with the sets count: 5 Brackets per set × 2 sets = 10.
            Assert.Equal(10, Part(form, "Bracket").TotalQty);
            Assert.Equal(2, At(form, "Frame").Row.Cells["Qty"].Value);
        }

        // The first window is disposed by now, and this one talks to a fresh Inventor instance, so
        // the 3 and the 2 sets can only come from the store saved next to Frame.iam.
        using var again = TestEnv.Window(TestEnv.Inventor(frame), new Settings());
        var hinge = At(again, "Hinge").Node;
        Assert.Equal(3, hinge.QtyInParent);
        Assert.True(hinge.QtyEdited);
        Assert.Equal(2m, Sets(again).Value);
        Assert.Equal(10, Part(again, "Bracket").TotalQty);
        Assert.StartsWith("1 saved quantity restored, 2 set(s)", Status(again));
    }

    [Fact]
    public void ListQuantity_OverridesTheTotal_RefusesNonNumbers_AndResetsPerRow()
    {
        var frame = Path.Combine(TestEnv.Samples(), "Frame.iam");
        using var form = TestEnv.Window(TestEnv.Inventor(frame), new Settings { TreeView = false });

        Type(form, "Bracket", "7");
        // Typing a value equal to the model's count stores nothing, as the Null assertion below
        // checks.
        Type(form, "Shaft", "1");                                              // the model's own number: no override
        Assert.Equal(7, Part(form, "Bracket").QtyOverride);
        Assert.Null(Part(form, "Shaft").QtyOverride);
        // The flat store is keyed by model path and holds only Bracket's override.
        Assert.Equal(new[] { Part(form, "Bracket").ModelPath }, QtyStore.Load(frame).Flat.Keys);

        // Windows says "Quantity must be a whole number"; Mono refuses it earlier (a DataError keeps the edit open)
        using (new User(f => User.Click(f, "OK")))
            Type(form, "Cover", "two");
        // Throws away the rejected text still in the editor, so the cell goes back to showing the
        // model's 1.
        Priv.Get<DataGridView>(form, "_grid").CancelEdit();
        Assert.Equal(1, At(form, "Cover").Row.Cells["Qty"].Value);
        Assert.Null(Part(form, "Cover").QtyOverride);

        Sets(form).Value = 3;
        Assert.Equal(7, Part(form, "Bracket").TotalQty);                       // an override is the total, sets included
        Assert.Equal(3, Part(form, "Shaft").TotalQty);

        Priv.Call(form, "ResetQty", new List<TreeNode> { At(form, "Bracket").Node });
        Assert.Equal("1 quantity reset to the model.", Status(form));
        // With the override gone the model count comes back: 4 Brackets per set × 3 sets = 12.
        Assert.Equal(12, Part(form, "Bracket").TotalQty);
        Assert.Equal(12, At(form, "Bracket").Row.Cells["Qty"].Value);
        // A second reset on the same row finds nothing edited and says so instead of counting a
        // reset.
        Priv.Call(form, "ResetQty", new List<TreeNode> { At(form, "Bracket").Node });
        Assert.Equal("These quantities already come from the model.", Status(form));
        Assert.Empty(QtyStore.Load(frame).Flat);
    }

    [Fact]
    public void TreeQuantity_TopRowSetsTheSets_AndResetAllForgetsEveryEdit()
    {
        var frame = Path.Combine(TestEnv.Samples(), "Frame.iam");
        using var form = TestEnv.Window(TestEnv.Inventor(frame), new Settings());

        // Typing into the top row changes the sets spinner, not a tree quantity.
        Type(form, "Frame", "2");
        Assert.Equal(2m, Sets(form).Value);
        Type(form, "Hinge", "3");
        Type(form, "Bracket", "5");                                            // the Bracket directly in Frame
        // Worked: 5 in Frame + 1 in each of 3 Hinges = 8 per set, × 2 sets = 16.
        Assert.Equal(2 * (5 + 3), Part(form, "Bracket").TotalQty);
        // Only the Hinge and Bracket edits are tree entries; the Frame value went to Sets.
        Assert.Equal(2, QtyStore.Load(frame).Tree.Count);

        // Passes every node in the grid, edited or not; only the two edited ones count in the
        // message.
        Priv.Call(form, "ResetQty", Priv.Get<Dictionary<DataGridViewRow, TreeNode>>(form, "_nodeOf").Values.ToList());
        Assert.Equal("2 quantities reset to the model.", Status(form));
        // Back to the model's 4 Brackets per set, × 2 sets = 8.
        Assert.Equal(2 * 4, Part(form, "Bracket").TotalQty);
        Assert.False(At(form, "Hinge").Node.QtyEdited);
        var store = QtyStore.Load(frame);
        Assert.Empty(store.Tree);
        Assert.Equal(2, store.Sets);                                           // Sets × stays
    }
}
