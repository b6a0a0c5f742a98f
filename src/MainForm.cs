/*
 * Main window of the export tool: it builds the toolbar, the grid with its detail panel, the
 * bottom export panel and the status bar, and keeps their state in one Settings object. The
 * constructor loads settings, builds every panel, and pushes the settings into the controls. If
 * preloaded rows are given it fills the grid at once; otherwise it shows an overlay that asks for
 * a Refresh. The _loading flag stops change handlers from writing back while code fills controls.
 * Presets are named JSON snapshots of the settings, listed in a combo whose entry 0 is "(none)",
 * so preset i sits at combo index i + 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Inventor;

namespace InvExport
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Inventor application handle given at construction and never reassigned.
        /// </summary>
        private readonly Inventor.Application _app;
        /// <summary>
        /// Replaced as a whole when a preset is applied, because WithPreset's result is assigned
        /// here, so don't hold on to an older reference.
        /// </summary>
        private Settings _s;
        /// <summary>
        /// Null until the first load, or until a non-empty preload is taken in the constructor.
        /// </summary>
        private CollectResult _data;
        /// <summary>
        /// Checked by SetTheme and by the Deactivate handler: while it is set, neither the theme
        /// switch nor the automatic settings save runs.
        /// </summary>
        private bool _busy;
        private bool _cancel;
        /// <summary>
        /// Set while code fills controls, as in FillPresetCombo, so that the preset, tree and sets
        /// handlers skip their write-back side effects.
        /// </summary>
        private bool _loading;
        private List<(PartRow r, string what, string why, string fix)> _lastProblems = new List<(PartRow r, string what, string why, string fix)>();

        // ── toolbar
        private readonly ToolTip _tt = new ToolTip { AutoPopDelay = 15000, InitialDelay = 400 };
        private readonly ToolStrip _bar = new ToolStrip();
        private ToolStripComboBox _show;
        private ToolStripTextBox _job;
        private ToolStripTextBox _search;
        private NumericUpDown _mult;
        private ToolStripButton _btnDetails;

        // ── centre
        private readonly SplitContainer _split = new SplitContainer();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Panel _overlay = new Panel();
        private readonly Label _ovTitle = new Label();
        private readonly Label _ovText = new Label();
        private readonly Button _ovButton;
        private Action _ovAction;

        // ── detail panel
        private readonly PictureBox _thumb = new PictureBox();
        private readonly Label _dTitle = new Label();
        private readonly Label _dDesc = new Label();
        private readonly TableLayoutPanel _dTable = new TableLayoutPanel();
        private Button _dOpenModel;
        private Button _dOpenDwg;
        private Button _dExplorer;

        // ── bottom panel
        private readonly RadioButton _rbFolder = new RadioButton { Text = "Folder", AutoSize = true };
        private readonly RadioButton _rbModel = new RadioButton { Text = "Next to each model file", AutoSize = true };
        private readonly ComboBox _folder = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        private readonly CheckBox _cbSub = new CheckBox { Text = "Sub folder", AutoSize = true };
        private readonly System.Windows.Forms.TextBox _sub = new System.Windows.Forms.TextBox();
        private readonly Label _destPreview = Ui.Muted("");
        /// <summary>
        /// The PDF, DXF and STEP checkboxes take their captions from the column-name constants, so
        /// renaming a constant also renames the checkbox.
        /// </summary>
        private readonly CheckBox _cbPdf = new CheckBox { Text = ColPdf, AutoSize = true };
        private readonly CheckBox _cbDxf = new CheckBox { Text = ColDxf, AutoSize = true };
        private readonly CheckBox _cbStep = new CheckBox { Text = ColStep, AutoSize = true };
        private readonly CheckBox _cbFlat = new CheckBox { Text = "Flat STEP", AutoSize = true };
        private readonly CheckBox _cbList = new CheckBox { Text = "Parts list", AutoSize = true };
        private readonly LinkLabel _fmtSummary = new LinkLabel { AutoSize = true };
        private ToolStripComboBox _preset;
        private ToolStripMenuItem _miPresetUpdate;
        private ToolStripMenuItem _miPresetDelete;
        private readonly Button _btnExport;
        private readonly Label _exportCount = Ui.Muted("");

        // ── status bar
        private readonly StatusStrip _status = new StatusStrip();
        private readonly ToolStripStatusLabel _stCount = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel _stMsg = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly ToolStripStatusLabel _stTime = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel _stLicense = new ToolStripStatusLabel();
        private readonly ToolStripProgressBar _stProgress = new ToolStripProgressBar { Visible = false, Width = 220 };

        private const string ColSel = "Sel", ColType = "Type", ColFile = "File", ColMember = "Member";
        private const string ColPN = "PartNumber", ColRev = "Rev", ColDesc = "Description", ColMat = "Material";
        private const string ColThk = "Thk", ColSize = "Size", ColFlatOk = "FlatOk", ColQty = "Qty", ColDwg = "Dwg", ColPdf = "PDF", ColDxf = "DXF", ColBend = "Bend", ColStep = "STEP", ColFlat = "FLAT", ColStatus = "Status";
        /// <summary>
        /// Static hook that SetTheme calls with this form after saving a new theme; if nothing is
        /// attached, the theme is saved but nothing reopens.
        /// </summary>
        public static Action<MainForm> ReopenRequested;
        private Panel _bottomHost;
        private readonly List<TreeNode> _allNodes = new List<TreeNode>();
        private string _sortCol;
        private bool _sortAsc = true;
        private readonly Dictionary<DataGridViewRow, TreeNode> _nodeOf = new Dictionary<DataGridViewRow, TreeNode>();
        /// <summary>
        /// A list per part row, so one part can map to several tree nodes.
        /// </summary>
        private readonly Dictionary<PartRow, List<TreeNode>> _nodesOf = new Dictionary<PartRow, List<TreeNode>>();
        private bool _suppress;
        private ToolStripButton _btnTree;

        public MainForm(Inventor.Application app, CollectResult preload = null)
        {
            _app = app;
            _s = Settings.Load();

            Text = "Export Expert Tool";
            Font = Ui.Body;
            BackColor = Ui.Surface;
            MinimumSize = new Size(1080, 640);
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;      // never a second taskbar button
            // Lets the form's key handlers see keystrokes before the focused control does.
            KeyPreview = true;
            Icon = MakeFormIcon();

            _ovButton = Ui.PrimaryButton("", 200, 36);
            _btnExport = Ui.PrimaryButton("Export", 176, 46);

            BuildToolbar();
            BuildCentre();
            BuildBottom();
            BuildStatus();

            // If these controls are docked, WinForms lays out the last-added one first, so the
            // status bar and toolbar claim the edges and the split, added first, gets the space
            // left over; reordering these calls changes the layout.
            Controls.Add(_split);
            Controls.Add(_bottomHost);
            Controls.Add(_bar);
            Controls.Add(_status);

            // Settings go into the controls before the saved window placement and the theme are
            // applied.
            ApplySettingsToUi();
            RestoreWindow();
            Ui.ApplyTheme(this);
            Ui.ThemeGrid(_grid);
            // These colours are set after ApplyTheme, so they override whatever the theme pass
            // gave the overlay.
            _overlay.BackColor = Ui.Card;
            _ovTitle.ForeColor = Ui.TextMain;

            Shown += delegate
            {
                // Runs on Shown because only then is the real width known, and SplitContainer
                // throws when the sizes don't fit. At width 1000 the distance is 700; at width 600
                // it is max(400, 300) = 400, which leaves less than the 240 px minimum for Panel2,
                // so the exception is swallowed.
                try { _split.Panel2MinSize = 240; _split.SplitterDistance = Math.Max(400, _split.Width - 300); } catch { }
                _split.Panel2Collapsed = !_s.ShowDetails;
            };
            FormClosing += OnClosingForm;
            // Any loss of focus persists the current UI state, except while an export or a load is
            // under way.
            Deactivate += delegate { if (!_busy && !_loading) { UiToSettings(); _s.Save(); } };

            // An empty preload falls to the overlay branch, which also guards the Rows[0] access
            // below.
            if (preload != null && preload.Rows.Count > 0)
            {
                // The very first open already takes whatever the document holds, no Refresh press.
                _data = preload;
                // The quantity store is keyed by the first row's model path.
                _qty = QtyStore.Load(_data.Rows[0].ModelPath);
                FillGrid();
                HideOverlay();
                Text = "Export Expert Tool — " + _data.RootName;
            }
            else
            {
                ShowOverlay("Open a part or assembly", "Then press Refresh (F5). Drawings work too — their model is used.", "Refresh", () => LoadActiveDocument());
            }
        }

        /// <summary>What was collected, or null before the first Refresh.</summary>
        public CollectResult Data => _data;
        /// <summary>Whether a table with at least one row is loaded.</summary>
        public bool HasData => _data != null && _data.Rows.Count > 0;

        private void SetTheme(int theme)
        {
            // Does nothing while busy or when the theme is unchanged. Otherwise it captures the UI
            // first, so the reopened form starts from the same state.
            if (_busy || _s.Theme == theme) return;
            UiToSettings();
            _s.Theme = theme;
            _s.Save();
            ReopenRequested?.Invoke(this);
        }

        private void BuildToolbar()
        {
            _bar.GripStyle = ToolStripGripStyle.Hidden;
            _bar.Padding = new Padding(8, 4, 8, 4);
            _bar.BackColor = Ui.Card;
            _bar.RenderMode = ToolStripRenderMode.System;
            _bar.ImageScalingSize = new Size(16, 16);

            var refresh = new ToolStripButton("Refresh", Ui.Glyph("\uE72C", Ui.Accent, 16))
            {
                ToolTipText = "Reload the table from the active Inventor document (F5)"
            };
            refresh.Click += delegate { LoadActiveDocument(); };

            var settings = new ToolStripButton("Settings", Ui.Glyph("\uE713", Ui.TextMain, 16))
            {
                ToolTipText = "File naming, STEP / DXF / PDF options, drawing search folders"
            };
            settings.Click += delegate { OpenSettings(); };

            _show = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, ToolTipText = "Which rows to show" };
            _show.Items.AddRange(new object[] { "All parts", "Sheet metal parts", "Parts (non sheet metal)", "Assemblies" });
            _show.SelectedIndexChanged += delegate
            {
                // The stored index follows the item order above: 0 all parts, 1 sheet metal, 2
                // other parts, 3 assemblies.
                _s.ShowFilter = _show.SelectedIndex;
                ApplyFilter();
            };

            _job = new ToolStripTextBox { Width = 110, ToolTipText = "Job number — use {Job} in file names" };
            _job.TextBox.MinimumSize = new Size(110, 0);   // Mono lays a ToolStripTextBox out 0 px wide
            // Updated on every keystroke, trimmed, into static state that the file naming reads.
            _job.TextChanged += delegate { Naming.Job = _job.Text.Trim(); };

            _mult = new NumericUpDown { Minimum = 1, Maximum = 9999, Width = 60, MinimumSize = new Size(60, 0), Value = 1 };
            _mult.ValueChanged += delegate
            {
                // Runs even while loading, so the display always follows the box; only the
                // persisting below is skipped.
                UpdateMultiplier();
                if (!_loading && _qty != null)
                {
                    // One set is stored as 0. For example, 3 stores 3 and 1 stores 0. Nothing is
                    // written without a quantity store or during a programmatic load.
                    _qty.Sets = (int)_mult.Value > 1 ? (int)_mult.Value : 0;
                    _qty.Save();
                }
            };
            var sets = new ToolStripControlHost(_mult)
            {
                ToolTipText = "Number of sets: Qty column and {Qty} are multiplied by this"
            };

            _search = new ToolStripTextBox { Width = 200, Alignment = ToolStripItemAlignment.Right, ToolTipText = "Search any column (Ctrl+F)" };
            _search.TextBox.PlaceholderText = "Search…";
            _search.TextChanged += delegate { ApplyFilter(); };

            _btnDetails = new ToolStripButton("Details", Ui.Glyph("\uE8A0", Ui.TextMain, 16))
            {
                CheckOnClick = true,
                Alignment = ToolStripItemAlignment.Right,
                ToolTipText = "Show / hide the preview panel"
            };
            _btnDetails.CheckedChanged += delegate
            {
                // Only changes the in-memory setting; it reaches disk through a later save such as
                // Deactivate.
                _split.Panel2Collapsed = !_btnDetails.Checked;
                _s.ShowDetails = _btnDetails.Checked;
            };

            var saveAll = new ToolStripButton("Save all", Ui.Glyph("\uE74E", Ui.TextMain, 16))
            {
                ToolTipText = "Save every modified file in the table (after renaming / editing part numbers)"
            };
            saveAll.Click += delegate { SaveAllChanges(); };

            _preset = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130, ToolTipText = "Saved export settings (formats, names, layers…)" };
            _preset.SelectedIndexChanged += delegate
            {
                if (!_loading)
                {
                    // Combo entry 0, "(none)", becomes -1, which ApplyPreset treats as clearing
                    // the current preset. BeginInvoke runs the work after this change event has
                    // returned instead of inside it.
                    int ix = _preset.SelectedIndex - 1;
                    BeginInvoke(new Action(() => ApplyPreset(ix)));
                }
            };

            var presetMenu = new ToolStripDropDownButton
            {
                DisplayStyle = ToolStripItemDisplayStyle.Image,
                Image = Ui.Glyph("\uE712", Ui.TextMain, 16),
                ToolTipText = "Manage presets"
            };
            presetMenu.DropDownItems.Add("Save current settings as new preset…", null, delegate { SavePresetAs(); });
            _miPresetUpdate = new ToolStripMenuItem("Update preset with current settings", null, delegate { UpdatePreset(); });
            _miPresetDelete = new ToolStripMenuItem("Delete preset", null, delegate { DeletePreset(); });
            presetMenu.DropDownItems.Add(_miPresetUpdate);
            presetMenu.DropDownItems.Add(_miPresetDelete);
            presetMenu.DropDownOpening += delegate
            {
                // Update and delete make sense only for a real preset, that is combo index 1 or
                // higher.
                _miPresetUpdate.Enabled = _miPresetDelete.Enabled = _preset.SelectedIndex > 0;
            };

            // These widths override the ones given at construction; the search box's minimum is
            // reset to match, for the layout issue noted above.
            _show.Width = 130;
            _search.Width = 160;
            _search.TextBox.MinimumSize = new Size(160, 0);

            _btnTree = new ToolStripButton("Tree", Ui.Glyph("\uE8B9", Ui.TextMain, 16))
            {
                CheckOnClick = true,
                ToolTipText = "Assembly structure (collapsible) or flat list of files with total quantities"
            };
            _btnTree.CheckedChanged += delegate
            {
                // Skipped during programmatic loads; otherwise the table is rebuilt in the chosen
                // mode if data exists.
                if (_loading) return;
                _s.TreeView = _btnTree.Checked;
                if (_data != null) FillGrid();
            };

            var searchIcon = new ToolStripLabel(Ui.Glyph("\uE721", Ui.TextMuted, 16)) { Alignment = ToolStripItemAlignment.Right };

            // Right-aligned items are placed from the right edge in list order, so Details ends up
            // rightmost and the search icon sits just left of the search box.
            _bar.Items.AddRange(new ToolStripItem[]
            {
                refresh,
                saveAll,
                settings,
                new ToolStripSeparator(),
                new ToolStripLabel("Preset"),
                _preset,
                presetMenu,
                new ToolStripSeparator(),
                new ToolStripLabel("Show"),
                _show,
                _btnTree,
                new ToolStripSeparator(),
                new ToolStripLabel("Job"),
                _job,
                new ToolStripLabel("Sets ×"),
                sets,
                _btnDetails,
                new ToolStripSeparator { Alignment = ToolStripItemAlignment.Right },
                _search,
                searchIcon,
            });
        }

        private void FillPresetCombo()
        {
            // The flag keeps the SelectedIndex assignment below from triggering ApplyPreset.
            _loading = true;
            _preset.Items.Clear();
            _preset.Items.Add("(none)");
            foreach (var preset in _s.Presets)
            {
                _preset.Items.Add(preset.Name);
            }
            // The name match here is case-sensitive. A missing name gives -1, which becomes combo
            // index 0, "(none)".
            int current = _s.Presets.FindIndex(p => p.Name == _s.CurrentPreset);
            _preset.SelectedIndex = current + 1;
            _loading = false;
        }

        private void ApplyPreset(int index)
        {
            // Current edits are captured first. For a negative index only the preset name is
            // cleared, the settings stay as they are, and nothing is saved here.
            UiToSettings();
            if (index < 0)
            {
                _s.CurrentPreset = "";
                return;
            }
            var preset = _s.Presets[index];
            // The merged settings are saved, then pushed back into the controls.
            _s = _s.WithPreset(preset);
            _s.Save();
            ApplySettingsToUi();
            if (_data != null)
            {
                // Every row's format cells are recomputed, since a preset can change which formats
                // are exported.
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    RefreshFormatCells(row);
                }
                UpdateFormatColumns();
                UpdateCounts();
            }
            _stMsg.Text = "Preset \"" + preset.Name + "\" applied.";
        }

        private void SyncPresetSilently()
        {
            // Quietly copies the current settings into the active preset's JSON without saving or
            // showing a message. It does nothing when no preset is active or its name is not
            // found.
            int current = string.IsNullOrEmpty(_s.CurrentPreset) ? -1 : _s.Presets.FindIndex(p => p.Name == _s.CurrentPreset);
            if (current >= 0)
            {
                _s.Presets[current].Json = _s.ExportJson();
            }
        }

        private void SavePresetAs()
        {
            UiToSettings();
            using (var dlg = new PromptDialog("New preset", "Name, e.g. Laser, Customer STEP, Bending shop:", _s.CurrentPreset))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string name = dlg.Value;
                // Duplicates are found case-insensitively. Guide.Ask returns 0 for the "Replace"
                // button, so any other answer abandons the save.
                int existing = _s.Presets.FindIndex(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0 && Guide.Ask(this, "Preset \"" + name + "\" already exists", "Replace it with the current settings?", new[] { "Replace" }) != 0)
                {
                    return;
                }
                var preset = new Preset { Name = name, Json = _s.ExportJson() };
                // Replacing in place keeps the preset's position in the list.
                if (existing >= 0) _s.Presets[existing] = preset;
                else _s.Presets.Add(preset);
                _s.CurrentPreset = name;
                _s.Save();
                // Rebuilding the combo selects the new preset under _loading, so ApplyPreset is
                // not triggered.
                FillPresetCombo();
                _stMsg.Text = "Preset \"" + name + "\" saved.";
            }
        }

        private void UpdatePreset()
        {
            // An index below 1 is either "(none)" or no selection (-1).
            if (_preset.SelectedIndex < 1) return;
            UiToSettings();
            // Combo index i maps to preset i - 1; this holds because FillPresetCombo builds the
            // combo straight from _s.Presets.
            var preset = _s.Presets[_preset.SelectedIndex - 1];
            preset.Json = _s.ExportJson();
            _s.Save();
            _stMsg.Text = "Preset \"" + preset.Name + "\" updated.";
        }

        private void DeletePreset()
        {
            if (_preset.SelectedIndex < 1) return;
            var preset = _s.Presets[_preset.SelectedIndex - 1];
            if (Guide.Ask(this, "Delete preset \"" + preset.Name + "\"?", "Your current settings stay as they are.", new[] { "Delete" }) != 0)
            {
                return;
            }
            _s.Presets.Remove(preset);
            // The settings themselves stay as they are; only the link to a named preset is
            // cleared, so the rebuilt combo shows "(none)".
            _s.CurrentPreset = "";
            _s.Save();
            FillPresetCombo();
        }

        /// <summary>
        /// Per-model quantity data, loaded with the table; null until then, which the sets handler
        /// checks.
        /// </summary>
        private QtyStore _qty;
    }
}
