/*
 * Checks the settings dialog, the name builder, the DXF import dialog, settings migration and
 * presets, each through the window or dialog a user would see. Scripted User callbacks fill in the
 * modal dialogs while they are open, and the tests then read settings.json back with Settings.Load
 * to see what was saved. The DXF tests export a real DXF from a sample part and read its layers
 * with DxfInfo before showing the import dialog.
 */
using System.Text.Json;
using InvExport;

namespace InvExport.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsDialog_EveryPageWalked_OkSavesTheChangesToSettingsJson_AndTheWindowUsesThem()
    {
        var dir = TestEnv.Samples();
        var app = TestEnv.Inventor(Path.Combine(dir, "Frame.iam"));
        var form = TestEnv.Window(app, new Settings());
        // The sentinels let the assertions tell whether the dialog callback ran at all.
        var pages = new List<string>();
        string preview = "";
        int listPreviewRows = -1;
        using var user = new User(f =>
        {
            // Any dialog other than the settings form, such as a confirmation, is answered with
            // OK.
            if (f is not SettingsForm sf) return User.Click(f, "OK");
            var all = Priv.Get<List<Panel>>(sf, "_pages");
            for (int i = 0; i < all.Count; i++)
            {
                sf.SelectPage(i);
                // A page counts only when selecting it leaves it the single visible panel; its Tag
                // holds the page title.
                if (all[i].Visible && all.Count(p => p.Visible) == 1) pages.Add((string)all[i].Tag!);
            }
            Priv.Get<TextBox>(sf, "_dxf").Text = "{PartNumber}_LASER";
            // The live preview label starts with an arrow and ends with the DXF extension.
            preview = User.Controls(sf).OfType<Label>().First(l => l.Text.StartsWith("→ ") && l.Text.EndsWith(".dxf")).Text;
            listPreviewRows = Priv.Get<DataGridView>(sf, "_prev").Rows.Count;
            Priv.Get<ComboBox>(sf, "_acad").SelectedItem = "2010";
            Priv.Get<CheckBox>(sf, "_lnBend").Checked = false;
            Priv.Get<NumericUpDown>(sf, "_res").Value = 600;
            Priv.Get<RadioButton>(sf, "_csv").Checked = true;
            Priv.Get<TextBox>(sf, "_dwgFolders").Text = dir;
            Priv.Get<CheckBox>(sf, "_treeView").Checked = false;
            return User.Click(sf, "OK");
        });

        // Blocks on the modal settings form while the User timer fills it in and clicks OK.
        Priv.Call(form, "OpenSettings", 0);

        Assert.Equal(new[] { "File names", "DXF / DWG", "STEP / PDF", "Parts list / iProperties", "Drawings & files", "Table & look", "License" }, pages);
        // FR-1000 is the first row's part number, so the preview is built from that row.
        Assert.Equal("→ FR-1000_LASER.dxf", preview);                                   // live preview of the first row
        Assert.True(listPreviewRows > 0);
        var saved = Settings.Load();
        Assert.Equal("{PartNumber}_LASER", saved.NameDxf);
        Assert.Equal("2010", saved.DxfVersion);
        Assert.False(saved.DxfBendLines);
        Assert.Equal(600, saved.PdfResolution);
        Assert.True(saved.ListAsCsv);
        Assert.Equal(dir, saved.DrawingSearchFolders);
        Assert.False(saved.TreeView);
        // Settings the window took over show up in its format summary link.
        var summary = Priv.Get<LinkLabel>(form, "_fmtSummary").Text;                  // the window took them over
        Assert.StartsWith("DXF 2010: ", summary);
        Assert.DoesNotContain("bend", summary);
        // The tree showed Bracket twice, directly in Frame and inside Hinge; the flat list shows
        // it once.
        Assert.Single(Priv.Get<DataGridView>(form, "_grid").Rows.Cast<DataGridViewRow>(), g => ((PartRow)g.Tag).FileNameNoExt == "Bracket");   // flat list now
        form.Close();
    }

    [Fact]
    public void NameBuilder_AddsAPropertyAsAnOptionalPart_AndBuildsTheTemplate()
    {
        var app = TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Bracket.ipt"));
        var sample = Collector.Collect(app, app.ActiveDocument, new Settings()).Rows[0];
        string preview = "";
        // Square brackets mark an optional part of the template; the sample row feeds the live
        // preview.
        using var dlg = new NameBuilderDialog("File name — DXF", "{PartNumber}[_{Material}]", TokenCatalog.Build(null), sample, ".dxf");
        using var user = new User(f =>
        {
            Priv.Get<ListBox>(f, "_left").SelectedIndex = 1;
            // Typing in the search box narrows the list so that AddSelected adds the Revision
            // property.
            Priv.Get<TextBox>(f, "_search").Text = "Revision";
            Priv.Call(f, "AddSelected");
            preview = Priv.Get<Label>(f, "_preview").Text;
            return User.Click(f, "OK");
        });

        Assert.Equal(DialogResult.OK, dlg.ShowDialog());
        // The added property is appended as an optional part, after the existing Material part.
        Assert.Equal("{PartNumber}[_{Material}][_{Revision}]", dlg.Result);
        // The preview must match Naming.Build on the same template and sample row, plus the
        // extension.
        Assert.Equal("→ " + Naming.Build("{PartNumber}[_{Material}][_{Revision}]", sample) + ".dxf", preview);
        Assert.EndsWith("_B.dxf", preview);
    }

    [Fact]
    public void DxfImport_ReadsLayersColoursAndVersionOfAnExportedDxf_AndPrefillsTheMappingByLayerName()
    {
        var app = TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Bracket.ipt"));
        // Colours are written as R;G;B strings, the form the DXF reader hands back.
        var s = new Settings { DxfVersion = "2013", DxfAddText = true, DxfTextLayer = "ETCH", DxfTextColor = "0;255;0" };
        s.DxfLayers[0].Name = "CUT"; s.DxfLayers[0].Color = "255;0;0";
        s.DxfLayers[2].Name = "BEND_UP"; s.DxfLayers[2].Color = "0;0;255";
        var row = Collector.Collect(app, app.ActiveDocument, s).Rows[0];
        // The export must succeed, its result starting with ✔, and record the written DXF in
        // OutFiles.
        using (var ex = new Exporter(app, s, TestEnv.NewFolder()))
            Assert.StartsWith("✔", ex.Export(row, new Formats(false, true, false, false)));

        var info = DxfInfo.Read(row.OutFiles["DXF"]);
        Assert.Equal("2013", info.AcadVersion);
        Assert.True(info.UsesPolylines && info.HasText);
        // Maps each layer name to its colour, so every layer set above can be checked by name.
        var layers = info.Layers.ToDictionary(l => l.Name, l => l.Rgb);
        Assert.Equal("255;0;0", layers["CUT"]);
        Assert.Equal("0;0;255", layers["BEND_UP"]);
        Assert.Equal("0;255;0", layers["ETCH"]);

        using var dlg = new DxfImportDialog(info);
        // Clicking Apply closes the dialog with OK and keeps the prefilled mapping.
        using var user = new User(f => User.Click(f, "Apply"));
        Assert.Equal(DialogResult.OK, dlg.ShowDialog());
        Assert.Equal(("CUT", "255;0;0"), dlg.Mapping["OuterProfileLayer"]);
        Assert.Equal(("BEND_UP", "0;0;255"), dlg.Mapping["BendLayer"]);
        Assert.Equal(("ETCH", "0;255;0"), dlg.Mapping["Text"]);
        // No layer in the file matches the interior profiles, so that entry stays unmapped.
        Assert.Equal(("", ""), dlg.Mapping["InteriorProfilesLayer"]);
        // The DXF's version is offered for taking over along with the layers.
        Assert.True(dlg.TakeVersion);
        Assert.Equal("2013", dlg.Version);
    }

    [Fact]
    public void DxfInfo_RefusesBinaryAndLayerlessFiles_WithWhatToDo()
    {
        var dir = TestEnv.NewFolder();
        var binary = Path.Combine(dir, "bin.dxf");
        // Writes only the binary DXF signature, enough for the reader to recognise the format.
        File.WriteAllBytes(binary, System.Text.Encoding.ASCII.GetBytes("AutoCAD Binary DXF\r\n\u001a\0\0\0"));
        // A valid header with no layer table, so the reader finds no layers.
        var empty = TestEnv.Model(dir, "empty.dxf", "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1027\n0\nENDSEC\n0\nEOF\n");

        var ex = Assert.Throws<FriendlyException>(() => DxfInfo.Read(binary));
        Assert.Contains("binary DXF", ex.Message);
        // The Hint tells the user to save the DXF as ASCII.
        Assert.Contains("ASCII", ex.Hint);
        ex = Assert.Throws<FriendlyException>(() => DxfInfo.Read(empty));
        Assert.Contains("No layers found", ex.Message);
    }

    [Fact]
    public void Load_MigratesAVersion1File_ThicknessMmBecomesThicknessUnit()
    {
        TestEnv.Init();
        Directory.CreateDirectory(Path.GetDirectoryName(Settings.SettingsFile)!);
        // A version 1 file writes the unit as a literal mm after {Thickness}, in plain and
        // optional parts alike.
        File.WriteAllText(Settings.SettingsFile,
            "{\"SettingsVersion\":1,\"NameDxf\":\"{PartNumber}_{Thickness}mm\",\"NameFlatStep\":\"{PartNumber}_FLAT[_{Thickness}mm]\",\"DxfTextTemplate\":\"{PartNumber} {Thickness}mm\"}");

        // Loading migrates the file: the version becomes 2 and each literal mm after {Thickness}
        // becomes {ThicknessUnit}.
        var s = Settings.Load();
        Assert.Equal(2, s.SettingsVersion);
        Assert.Equal("{PartNumber}_{Thickness}{ThicknessUnit}", s.NameDxf);
        Assert.Equal("{PartNumber}_FLAT[_{Thickness}{ThicknessUnit}]", s.NameFlatStep);
        Assert.Equal("{PartNumber} {Thickness}{ThicknessUnit}", s.DxfTextTemplate);
    }

    [Fact]
    public void Presets_SaveAsApplyUpdateDelete_OnTheWindow()
    {
        var app = TestEnv.Inventor(Path.Combine(TestEnv.Samples(), "Frame.iam"));
        var form = TestEnv.Window(app, new Settings { DoStep = true });
        var step = Priv.Get<CheckBox>(form, "_cbStep");
        var combo = Priv.Get<ToolStripComboBox>(form, "_preset");
        // Reads DoStep out of the JSON stored for the preset at this index.
        static bool PresetStep(int i) => JsonSerializer.Deserialize<Settings>(Settings.Load().Presets[i].Json)!.DoStep;
        string answer = "";
        using var user = new User(f =>
        {
            // Non-prompt dialogs are cancelled while answer is empty and later answered by
            // clicking the answer button.
            if (f is not PromptDialog) return answer == "" ? User.Cancel(f) : User.Click(f, answer);
            User.Controls(f).OfType<TextBox>().Single().Text = "Laser";
            return User.Click(f, "OK");
        });

        // The preset is saved with STEP off, which PresetStep(0) then confirms.
        step.Checked = false;
        Priv.Call(form, "SavePresetAs");
        Assert.Equal("Laser", Settings.Load().CurrentPreset);
        Assert.False(PresetStep(0));
        Assert.Equal("Laser", combo.SelectedItem);

        step.Checked = true;
        Priv.Call(form, "SavePresetAs");                              // same name again, replace cancelled
        Assert.Contains(user.Said, x => x.Contains("Preset \"Laser\" already exists"));
        // Still false: the replace was cancelled, so the saved preset kept STEP off.
        Assert.False(PresetStep(0));

        // Overwrites the current preset with the window's state, where STEP is now on.
        Priv.Call(form, "UpdatePreset");
        Assert.True(PresetStep(0));

        step.Checked = false;
        // Applying the preset sets the checkbox back to its saved value.
        Priv.Call(form, "ApplyPreset", 0);
        Assert.True(step.Checked);

        answer = "Delete";
        Priv.Call(form, "DeletePreset");
        Assert.Contains(user.Said, x => x.Contains("Delete preset \"Laser\"?"));
        Assert.Empty(Settings.Load().Presets);
        // With no presets left the combo falls back to its (none) entry.
        Assert.Equal(new object[] { "(none)" }, combo.Items.Cast<object>());
        form.Close();
    }
}
