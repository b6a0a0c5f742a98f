/*
 * Builds a modal settings dialog that loads values from a Settings object into controls on seven
 * pages and writes them back only when OK is pressed. The constructor creates every control, and
 * each *Tab method then fills one page from _s and adds it to _pages. The order of _pages sets
 * both the navigation entries and the page indexes that SelectPage uses. The Parts list page edits
 * a working list of columns in _colList and redraws a live preview from _rows on each change.
 * Collect then runs Fill on the original _s and exposes it through Result; Snapshot runs the same
 * Fill on a clone when it needs current values without committing them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace InvExport;

/// <summary>Settings dialog.</summary>
public class SettingsForm : Form
{
    /// <summary>
    /// The Settings instance passed in by the caller. Pages read their start values from it, and
    /// Collect writes the edited values straight back into it on OK.
    /// </summary>
    private readonly Settings _s;
    /// <summary>
    /// Sample part used for live previews of name patterns, token examples and DXF text. When it is
    /// null the previews stay empty or show a hint instead.
    /// </summary>
    private readonly PartRow? _sample;

    /// <summary>
    /// Only Collect assigns this, so after Cancel it keeps its default and _s is left unchanged.
    /// </summary>
    public Settings Result { get; private set; }

    // naming page
    private readonly TextBox _pdf, _dxf, _step, _flat, _list;
    /// <summary>
    /// Maps each STEP protocol label in the combo box to the numeric value stored in
    /// Settings.StepProtocol. The combo box index equals the array index, so the order here must
    /// match the order of the combo box items.
    /// </summary>
    private static readonly (string Label, int Value)[] Protocols =
        new[] { ("AP203", 2), ("AP214 (automotive)", 3), ("AP242", 5) };

    // DXF page
    private readonly ComboBox _ap, _acad;
    private readonly TextBox _dxfOpt;
    private readonly DataGridView _layers;
    private readonly CheckBox _txtOn;
    private readonly TextBox _txtTpl, _txtLayer;
    private readonly NumericUpDown _txtH;
    private readonly Button _txtColor;
    /// <summary>
    /// Text colour as an "R;G;B" string, or empty for the default. It is kept separately because
    /// the colour button only displays it.
    /// </summary>
    private string _txtColorVal;
    /// <summary>
    /// Token list for the token helpers and the property picker. When the caller passes none,
    /// TokenCatalog.Build(null) supplies it.
    /// </summary>
    private readonly List<TokenInfo> _tokens;
    private readonly ToolTip _tip = new();
    private readonly CheckBox _black;
    private readonly NumericUpDown _res;
    private readonly CheckBox _overwrite;
    private readonly ComboBox _flatType;
    private readonly CheckBox _lnBend, _lnTangent, _lnFeature, _lnPoly, _lnSpline, _lnRebase;
    private readonly CheckBox _inSub, _inCC, _inRef, _inMembers;
    private readonly CheckBox _treeView;
    private readonly RadioButton _thAuto, _thLight, _thDark;
    private readonly CheckBox _openAfter;
    private readonly TextBox _dwgFolders;
    private readonly RadioButton _xlsx, _csv;
    private readonly CheckBox _iprops;
    private readonly TextBox _propL, _propW;

    // navigation
    private readonly List<Panel> _pages = new();
    private readonly ListBox _nav;

    // ---- list page ----
    private readonly List<PartRow>? _rows;
    /// <summary>
    /// Combo boxes whose SelectedIndex is stored directly as Settings.ListRows and ListSort, so the
    /// order of their items is the stored meaning.
    /// </summary>
    private readonly ComboBox _listRows, _listSort;
    private readonly DataGridView _cols, _prev;
    private readonly CheckBox _listPartsOnly, _listHeaders;
    private readonly TextBox _colHead, _colTpl;
    private readonly ComboBox _colPick;
    /// <summary>
    /// Working copy of the list columns, created in ListTab. It only reaches the settings through
    /// Fill, so Cancel throws away edits to it. It stays null until ListTab runs, which is why
    /// RefreshPreview and Fill check it.
    /// </summary>
    private List<ListColumn> _colList = null!;
    /// <summary>
    /// Set while LoadColEditor loads the header and value boxes, so their TextChanged handlers do
    /// not write the loaded text back into _colList and the grid.
    /// </summary>
    private bool _colSync;

    /// <summary>
    /// The sample, tokens and rows are used only for previews and pickers. Every control is created
    /// here before the *Tab methods run, because those methods and the field initialisers depend on
    /// the fields being non-null.
    /// </summary>
    public SettingsForm(Settings s, PartRow? sample,
                        List<TokenInfo>? tokens = null, List<PartRow>? rows = null)
    {
        _s = s;
        _sample = sample;
        _pdf = new(); _dxf = new(); _step = new(); _flat = new(); _list = new();
        _ap = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _acad = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        _dxfOpt = new() { Multiline = true, ScrollBars = ScrollBars.Vertical,
                          Height = 54, Font = Ui.Mono };
        _layers = new();
        _txtOn = new() { Text = "Put text on the flat pattern (DXF / DWG)", AutoSize = true };
        _txtTpl = new() { Font = Ui.Mono };
        _txtLayer = new() { Width = 120 };
        _txtH = new() { Minimum = 1, Maximum = 100, DecimalPlaces = 1,
                        Increment = 0.5M, Width = 70 };
        _txtColor = new() { Width = 70, Height = 24, FlatStyle = FlatStyle.Flat };
        // A null tokens argument falls back to the catalog built without a document.
        _tokens = tokens ?? TokenCatalog.Build(null);
        _black = new() { Text = "All colours as black", AutoSize = true };
        _res = new() { Minimum = 100, Maximum = 4800, Increment = 100, Width = 80 };
        _overwrite = new() { Text = "Overwrite existing files", AutoSize = true };
        _flatType = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        _lnBend = new() { Text = "Bend lines (default for all parts)", AutoSize = true };
        _lnTangent = new() { Text = "Tangent / roll tangent lines", AutoSize = true };
        _lnFeature = new() { Text = "Feature, punch and tool centre lines", AutoSize = true };
        _lnPoly = new() { Text = "Merge profiles into closed polylines (best for lasers)", AutoSize = true };
        _lnSpline = new() { Text = "Simplify splines", AutoSize = true };
        _lnRebase = new() { Text = "Move the flat pattern to 0,0 (rebase geometry)", AutoSize = true };
        _inSub = new() { Text = "Sub-assemblies (as exportable rows)", AutoSize = true };
        _inCC = new() { Text = "Content Center parts", AutoSize = true };
        _inRef = new() { Text = "Reference components", AutoSize = true };
        _inMembers = new() { Text = "All members of an open iPart factory", AutoSize = true };
        _treeView = new() { Text = "Show assemblies as a tree (collapsible structure)", AutoSize = true };
        _thAuto = new() { Text = "Follow Inventor", AutoSize = true };
        _thLight = new() { Text = "Light", AutoSize = true };
        _thDark = new() { Text = "Dark", AutoSize = true };
        _openAfter = new() { Text = "Open the export folder automatically when done", AutoSize = true };
        _dwgFolders = new();
        _xlsx = new() { Text = "Excel (.xlsx)", AutoSize = true };
        _csv = new() { Text = "CSV", AutoSize = true };
        _iprops = new() { Text = "Write flat pattern size into the part's custom iProperties (part is saved)", AutoSize = true };
        _propL = new() { Width = 140 };
        _propW = new() { Width = 140 };
        _nav = new();
        _rows = rows;
        _listRows = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _listSort = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _cols = new(); _prev = new();
        _listPartsOnly = new() { Text = "Parts only — leave assemblies out of the list", AutoSize = true };
        _listHeaders = new() { Text = "First line with column headers (untick for machines that expect data only)", AutoSize = true };
        _colHead = new();
        _colTpl = new() { Font = Ui.Mono };
        _colPick = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, MaxDropDownItems = 25 };

        // The title shows the active preset name in brackets only when one is set, for example
        // "[preset: Laser]".
        Text = "Export Expert Tool - Settings" + (string.IsNullOrEmpty(s.CurrentPreset) ? "" : $"  [preset: {s.CurrentPreset}]");
        Font = Ui.Body;
        BackColor = Ui.Surface;
        Width = 900;
        Height = 680;
        MinimumSize = new Size(760, 560);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;

        // The order of this list sets the navigation order and the page indexes: File names 0,
        // DXF/DWG 1, STEP/PDF 2, Parts list 3, Drawings & files 4, Table & look 5, License 6.
        // LicensePageIndex depends on this order.
        _pages.AddRange(new[] { NamingTab(), DxfTab(), StepPdfTab(), ListTab(), FilesTab(), TableTab(), LicenseTab() });

        // ---- left navigation + page host ----
        _nav.Dock = DockStyle.Left; _nav.Width = 190; _nav.BorderStyle = BorderStyle.None;
        // Owner drawing with a fixed 38 px item height lets the DrawItem handler below paint the
        // selection highlight and the accent bar.
        _nav.IntegralHeight = false; _nav.DrawMode = DrawMode.OwnerDrawFixed;
        _nav.ItemHeight = 38; _nav.Font = Ui.Body;
        foreach (var p in _pages) _nav.Items.Add(p.Tag!);
        // For the selected item it paints a highlight rectangle inset 6 px at the sides and 3 px
        // at top and bottom, plus a 3 px accent bar. With a 190 px by 38 px item the rectangle is
        // 178 by 32 and the bar is 16 px tall, starting 8 px below the rectangle's top. The text
        // starts 20 px in and is shortened with an ellipsis if it is too wide.
        _nav.DrawItem += (_, e) =>
        {
            // DrawItem can be raised with index -1 when the list has no item to paint.
            if (e.Index < 0) return;
            bool sel = e.Index == _nav.SelectedIndex;
            using var bg = new SolidBrush(Ui.Surface);
            e.Graphics.FillRectangle(bg, e.Bounds);
            if (sel)
            {
                var r = new Rectangle(e.Bounds.X + 6, e.Bounds.Y + 3, e.Bounds.Width - 12, e.Bounds.Height - 6);
                using (var hb = new SolidBrush(Ui.Hover)) e.Graphics.FillRectangle(hb, r);
                using (var ab = new SolidBrush(Ui.Accent))
                    e.Graphics.FillRectangle(ab, r.X, r.Y + 8, 3, r.Height - 16);
            }
            TextRenderer.DrawText(e.Graphics, Convert.ToString(_nav.Items[e.Index]),
                sel ? Ui.BodyBold : Ui.Body,
                new Rectangle(e.Bounds.X + 20, e.Bounds.Y, e.Bounds.Width - 24, e.Bounds.Height),
                sel ? Ui.TextMain : Ui.TextMuted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        };
        // Selecting a navigation entry shows the page at the same index in _pages.
        _nav.SelectedIndexChanged += (_, _) => SelectPage(_nav.SelectedIndex);

        // All pages sit in the same fill panel, and only the one that SelectPage makes visible is
        // shown.
        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 8, 0) };
        foreach (var p in _pages) { p.Visible = false; host.Controls.Add(p); }
        var center = new Panel { Dock = DockStyle.Fill };
        center.Controls.Add(host);
        center.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Ui.Border });
        // Docked controls are laid out from the last added to the first. The navigation list
        // therefore takes the left edge first, then the 1 px border, and the host fills what is
        // left.
        center.Controls.Add(_nav);
        // Setting the index after the host is built raises SelectedIndexChanged, which makes page
        // 0 visible.
        _nav.SelectedIndex = 0;

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft,
            Height = 54, Padding = new Padding(10),
        };
        var ok = Ui.PrimaryButton("OK", 100, 32);
        ok.DialogResult = DialogResult.OK;
        var cancel = Ui.SecondaryButton("Cancel", 100);
        cancel.Height = 32;
        cancel.DialogResult = DialogResult.Cancel;
        // The OK button also has DialogResult.OK, so the dialog closes after this handler has
        // copied the controls into the settings. Cancel never runs Collect.
        ok.Click += (_, _) => Collect();
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(new Label
        {
            Text = string.IsNullOrEmpty(s.CurrentPreset)
                 ? "OK saves the settings."
                 : $"OK saves the settings and updates preset \"{s.CurrentPreset}\".",
            AutoSize = true, ForeColor = Ui.TextMuted,
            Padding = new Padding(0, 9, 20, 0),
        });

        // With AcceptButton set, pressing Enter clicks OK, so Collect runs there too.
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(center);
        Controls.Add(buttons);
        // The theme is applied on Load, once all controls exist. The page and navigation colours
        // and the grid styling come after ApplyTheme so they take precedence over it.
        Load += (_, _) =>
        {
            Ui.ApplyTheme(this);
            foreach (var p in _pages) p.BackColor = Ui.Card;
            _nav.BackColor = Ui.Surface;
            foreach (var g in new[] { _layers, _cols, _prev }) Ui.ThemeGrid(g);
        };
    }

    /// <summary>Index of the License page.</summary>
    public const int LicensePageIndex = 6;

    /// <summary>Show one page of the left navigation list.</summary>
    internal void SelectPage(int i)
    {
        // Indexes out of range are ignored, which also covers the -1 that a ListBox reports when
        // nothing is selected.
        if (i < 0 || i >= _pages.Count) return;
        for (int n = 0; n < _pages.Count; n++) _pages[n].Visible = n == i;
        // The check avoids setting the index again when this call came from the list's own
        // SelectedIndexChanged.
        if (_nav.SelectedIndex != i) _nav.SelectedIndex = i;
        // The list is owner-drawn, so it must be repainted for the highlight to follow the new
        // selection.
        _nav.Invalidate();
    }

    /// <summary>A clean page for the navigation list; Grid() fills it.</summary>
    private static Panel NewPage(string title) =>
        new() { Dock = DockStyle.Fill, Tag = title };

    /// <summary>Labels in column 0, controls in column 1.</summary>
    private static TableLayoutPanel Grid(Panel page)
    {
        // Controls are placed in pairs: Row adds a label to column 0 and a control to column 1,
        // while Header adds one label that spans both columns.
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2,
            Padding = new Padding(18, 14, 18, 14), AutoScroll = true,
            BackColor = Ui.Card,
        };
        // The label column is a fixed 140 px and the control column takes the rest of the width.
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.Controls.Add(t);
        page.BackColor = Ui.Card;
        return t;
    }

    // ---------------- tabs ----------------

    private Panel NamingTab()
    {
        // The title is stored in the page's Tag, and the constructor shows that Tag in the
        // navigation list.
        var tab = NewPage("File names");
        var t = Grid(tab);
        Header(t, "Name pattern per format (relative to the destination, no extension)");
        NameRow(t, "PDF (drawing)", _pdf, _s.NamePdf, ".pdf");
        // The extension shown in the preview is fixed when the page is built, from the saved
        // FlatAsDwg and ListAsCsv values.
        NameRow(t, "DXF / DWG (flat)", _dxf, _s.NameDxf, _s.FlatAsDwg ? ".dwg" : ".dxf");
        NameRow(t, "STEP", _step, _s.NameStep, ".stp");
        NameRow(t, "Flat STEP", _flat, _s.NameFlatStep, ".stp");
        NameRow(t, "Parts list", _list, _s.NameList, _s.ListAsCsv ? ".csv" : ".xlsx");

        Header(t, "Tokens");
        var tokens = new Label
        {
            Text = Naming.TokenHelp,
            AutoSize = true, ForeColor = Ui.TextMuted,
        };
        Row(t, "", tokens);
        // Shows which part number the previews use, or a hint when there is no sample.
        Row(t, "", Ui.Muted(_sample == null ? "Load a document to see live previews."
                                            : "Previews use: " + _sample.PartNumber));
        return tab;
    }

    /// <summary>
    /// Builds the DXF/DWG page: file version and type, flat pattern line options, the layer and
    /// colour grid, text on the flat pattern, and the raw DataIO override.
    /// </summary>
    private Panel DxfTab()
    {
        var tab = NewPage("DXF / DWG");
        var t = Grid(tab);
        Header(t, "File");
        // These strings are also the values stored in Settings.DxfVersion.
        foreach (var v in new[] { "2018", "2013", "2010", "2007", "2004", "2000", "R12" })
            _acad.Items.Add(v);
        _acad.SelectedItem = _s.DxfVersion;
        // If the saved version is not in the list, SelectedItem leaves the index at -1 and the
        // first entry, "2018", is selected.
        if (_acad.SelectedIndex < 0) _acad.SelectedIndex = 0;
        Row(t, "AutoCAD version", _acad);

        _flatType.Items.AddRange(new object[] { "DXF", "DWG" });
        // Index 1 means DWG. Fill reads it back the same way.
        _flatType.SelectedIndex = _s.FlatAsDwg ? 1 : 0;
        Row(t, "File type", _flatType);

        Header(t, "Lines in the flat pattern");
        var lines = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        };
        // Local helper that sets a check box from the saved value, gives it a 2 px vertical margin
        // and adds it to the stacked panel.
        void ln(CheckBox cb, bool v) { cb.Checked = v; cb.Margin = new Padding(0, 2, 0, 2); lines.Controls.Add(cb); }
        ln(_lnBend, _s.DxfBendLines);
        ln(_lnTangent, _s.DxfTangentLines);
        ln(_lnFeature, _s.DxfFeatureLines);
        ln(_lnPoly, _s.DxfMergePolyline);
        ln(_lnSpline, _s.DxfSimplifySplines);
        ln(_lnRebase, _s.DxfRebase);
        Row(t, "", lines);
        Row(t, "", Ui.Muted("Bend lines can still be switched per part in the Bend column of the table."));

        Header(t, "Layers and colours");
        // The second argument 0 and the third, an icon glyph, are passed on to Ui.SecondaryButton
        // unchanged.
        var imp = Ui.SecondaryButton("Import from a sample DXF…", 0, "\uE712");
        imp.Height = 30;
        _tip.SetToolTip(imp, "Take layer names, colours, AutoCAD version and polyline setting from a DXF that your cutting machine / CAM already accepts");
        imp.Click += (_, _) => ImportDxf();
        Row(t, "", imp);
        // The grid has three columns. "cap" holds the read-only caption, "name" holds the editable
        // layer name, and "color" shows the colour. The real colour string is kept in each row's
        // Tag, not in a cell value.
        _layers.Height = 230;
        _layers.Dock = DockStyle.Top;
        _layers.AllowUserToAddRows = false;
        _layers.AllowUserToDeleteRows = false;
        _layers.RowHeadersVisible = false;
        _layers.BackgroundColor = Ui.Card;
        _layers.BorderStyle = BorderStyle.FixedSingle;
        _layers.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _layers.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "cap", HeaderText = "Lines", ReadOnly = true, FillWeight = 45 });
        _layers.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "name", HeaderText = "Layer name (empty = Inventor default)", FillWeight = 40 });
        _layers.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "color", HeaderText = "Colour", ReadOnly = true, FillWeight = 15 });
        // Rows come from the saved layers, or from LayerSpec.Defaults when none are saved. Fill
        // and ImportDxf later match grid row i to Defaults()[i] by position.
        foreach (var l in _s.DxfLayers ?? LayerSpec.Defaults())
        {
            // The colour cell starts empty; PaintColor then sets its text, background and tooltip
            // from the Tag.
            int i = _layers.Rows.Add(l.Caption, l.Name, "");
            // A null colour is stored as "", which means the default colour.
            _layers.Rows[i].Tag = l.Color ?? "";
            PaintColor(_layers.Rows[i].Cells["color"], l.Color);
        }
        // left click picks a colour, right click resets it to the default
        _layers.CellMouseClick += (_, e) =>
        {
            // Only left clicks on a colour cell of a real row are handled. Header clicks have
            // RowIndex -1.
            if (e.Button != MouseButtons.Left || e.RowIndex < 0 || _layers.Columns[e.ColumnIndex].Name != "color") return;
            var row = _layers.Rows[e.RowIndex];
            // A null result means the colour dialog was cancelled, so the row keeps its colour.
            string? c = PickColor((string?)row.Tag);
            if (c != null) { row.Tag = c; PaintColor(row.Cells["color"], c); }
        };
        Row(t, "", _layers);
        Row(t, "", Ui.Muted("Click a colour cell to choose; right-click it to reset to default. Bend / tangent / feature lines are switched on or off in the main window."));
        // This second handler takes right clicks on the same colour column and clears the Tag to
        // "", which resets the row to the default colour.
        _layers.CellMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 ||
                _layers.Columns[e.ColumnIndex].Name != "color") return;
            _layers.Rows[e.RowIndex].Tag = "";
            PaintColor(_layers.Rows[e.RowIndex].Cells["color"], "");
        };

        Header(t, "Text on the flat pattern");
        _txtOn.Checked = _s.DxfAddText;
        Row(t, "", _txtOn);
        _txtTpl.Text = _s.DxfTextTemplate;
        _txtTpl.Dock = DockStyle.Fill;
        _txtTpl.Font = Ui.Mono;
        // The last three arguments are passed on to TokenAssist.Wrap: the caption, an empty
        // extension and a space. NameRow passes an extension and "_" in the same positions.
        Row(t, "Text", TokenAssist.Wrap(_txtTpl, () => _tokens, () => _sample, _tip,
            "Text on the flat pattern", "", " "));

        // Saved heights outside the control's range are pulled into 1..100 before assignment,
        // because NumericUpDown throws if Value is outside its Minimum and Maximum. For example,
        // 0.5 becomes 1 and 250 becomes 100.
        _txtH.Value = (decimal)Math.Clamp(_s.DxfTextHeightMm, 1, 100);
        _txtLayer.Text = _s.DxfTextLayer;
        // The text colour is held in a field rather than in the button, so that Fill can read the
        // "R;G;B" string back.
        _txtColorVal = _s.DxfTextColor;
        PaintButton(_txtColor, _txtColorVal);
        _txtColor.Click += (_, _) =>
        {
            string? c = PickColor(_txtColorVal);
            if (c != null) { _txtColorVal = c; PaintButton(_txtColor, c); }
        };
        var sizeRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        sizeRow.Controls.Add(_txtH);
        sizeRow.Controls.Add(Lbl("mm      Layer"));
        sizeRow.Controls.Add(_txtLayer);
        sizeRow.Controls.Add(Lbl("   Colour"));
        sizeRow.Controls.Add(_txtColor);
        Row(t, "Height", sizeRow);
        Row(t, "", Ui.Muted("Uses the same tokens as file names, e.g. {PartNumber} {Thickness}mm {Material}. Placed in the centre of the flat.\nA temporary sketch is added to the flat pattern for the export and removed again."));

        Header(t, "Custom DataIO string (advanced)");
        _dxfOpt.Text = _s.DxfCustom;
        _dxfOpt.Dock = DockStyle.Fill;
        Row(t, "Override", _dxfOpt);
        var gen = new LinkLabel { Text = "insert the string generated from the current settings", AutoSize = true };
        // Builds a settings snapshot from the current controls, clears its DxfCustom and puts the
        // string built from that snapshot into the override box. DxfCustom is cleared because, as
        // the note below says, a filled override replaces the line and layer options.
        gen.LinkClicked += (_, _) =>
        {
            var temp = Snapshot();
            temp.DxfCustom = "";
            _dxfOpt.Text = temp.BuildDxfOptions();
        };
        Row(t, "", gen);
        Row(t, "", Ui.Muted("Leave empty normally. When filled, exactly this string is used and the line / layer options above are ignored."));
        return tab;
    }

    /// <summary>Bring in the line and layer setup of a sample DXF.</summary>
    private void ImportDxf()
    {
        // Reads a sample DXF and lets DxfImportDialog map its layers onto the grid rows, the text
        // settings, the version and the polyline option.
        using var dlg = new OpenFileDialog
        {
            Title = "Choose a DXF that your machine / CAM accepts",
            Filter = "DXF files (*.dxf)|*.dxf",
        };
        // Cancelling the file dialog leaves every setting unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        DxfInfo info;
        // If the file cannot be read, the message is shown with the exception's own hint when it
        // is a FriendlyException, or with a general hint otherwise, and nothing is imported.
        try { info = DxfInfo.Read(dlg.FileName); }
        catch (Exception ex)
        {
            Guide.Problem(this, "Could not read the DXF", ex.Message,
                ex is FriendlyException f ? f.Hint : "Make sure it is an ASCII DXF and not open in another program.");
            return;
        }
        // Nothing is changed unless the user confirms the mapping dialog.
        using var dialog = new DxfImportDialog(info);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Grid row i belongs to the default layer key at position i. Rows whose key has no entry
        // in the mapping keep their current name and colour.
        var keys = LayerSpec.Defaults().Select(l => l.Key).ToList();
        for (int i = 0; i < _layers.Rows.Count && i < keys.Count; i++)
        {
            if (!dialog.Mapping.TryGetValue(keys[i], out var m)) continue;
            _layers.Rows[i].Cells["name"].Value = m.Layer;
            _layers.Rows[i].Tag = m.Color;
            PaintColor(_layers.Rows[i].Cells["color"], m.Color);
        }
        // The "Text" mapping fills the text layer only when it names a layer. The colour is taken
        // only if it is non-empty, and text is switched on only if the sample contains text.
        if (dialog.Mapping.TryGetValue("Text", out var txt) && txt.Layer != "")
        {
            _txtLayer.Text = txt.Layer;
            if (txt.Color != "") { _txtColorVal = txt.Color; PaintButton(_txtColor, txt.Color); }
            if (info.HasText) _txtOn.Checked = true;
        }
        // The version is taken only when the user ticked that option and the sample reported a
        // version.
        if (dialog.TakeVersion && dialog.Version != "")
            _acad.SelectedItem = dialog.Version;
        if (dialog.TakePolyline) _lnPoly.Checked = dialog.Polyline;
        // Imported layers have no effect while the override box holds text, so the user is warned
        // about that here.
        if (!string.IsNullOrWhiteSpace(_dxfOpt.Text))
            Guide.Info(this, "Note: a custom DataIO string is set",
                "It overrides the layers you just imported. Clear the \"Custom DataIO string\" box below to use them.");
    }

    private Panel StepPdfTab()
    {
        var tab = NewPage("STEP / PDF");
        var t = Grid(tab);
        Header(t, "STEP");
        // The labels are added in Protocols order, so a combo box index can be used directly as an
        // index into Protocols.
        foreach (var (l, _) in Protocols) _ap.Items.Add(l);
        int idx = Array.FindIndex(Protocols, p => p.Value == _s.StepProtocol);
        // A saved protocol value that is not in the table selects index 1. For example,
        // StepProtocol 4 gives FindIndex -1, so AP214 is selected.
        _ap.SelectedIndex = idx < 0 ? 1 : idx;
        Row(t, "Protocol", _ap);

        Header(t, "PDF");
        _black.Checked = _s.PdfAllBlack;
        Row(t, "", _black);
        // Saved resolutions are clamped into the control's 100..4800 range. For example, 50
        // becomes 100.
        _res.Value = Math.Clamp(_s.PdfResolution, 100, 4800);
        Row(t, "Resolution, dpi", _res);
        return tab;
    }

    /// <summary>
    /// Builds the Parts list page. The column grid is read-only and is edited through the header
    /// and value boxes under it, and each edit redraws the preview.
    /// </summary>
    private Panel ListTab()
    {
        var tab = NewPage("Parts list / iProperties");
        var t = Grid(tab);
        // Each column is copied into a new ListColumn, so edits on this page change only the
        // copies until Fill stores them.
        _colList = (_s.ListColumns ?? ListColumn.Laser())
                   .Select(x => new ListColumn { Header = x.Header, Template = x.Template }).ToList();

        Header(t, "Parts list file");
        // Exactly one of the two radio buttons is checked, and Fill reads the format from _csv
        // only.
        _xlsx.Checked = !_s.ListAsCsv; _csv.Checked = _s.ListAsCsv;
        var fmt = new FlowLayoutPanel { AutoSize = true };
        fmt.Controls.Add(_xlsx);
        fmt.Controls.Add(_csv);
        Row(t, "Format", fmt);
        _listRows.Items.AddRange(new object[] {
            "All ticked rows", "Sheet metal parts only", "Only parts with an exported DXF / DWG" });
        // Saved values outside 0..2 fall back to "All ticked rows". For example, 5 gives index 0.
        _listRows.SelectedIndex = _s.ListRows is >= 0 and <= 2 ? _s.ListRows : 0;
        Row(t, "Rows", _listRows);
        _listSort.Items.AddRange(new object[] {
            "Table order", "Material → thickness → part number",
            "Thickness → material → part number", "Part number" });
        _listSort.SelectedIndex = Math.Clamp(_s.ListSort, 0, 3);
        Row(t, "Sort", _listSort);
        _listPartsOnly.Checked = _s.ListPartsOnly;
        // The handler is attached after the starting value is set, so the change above does not
        // trigger a preview before the grids are set up.
        _listPartsOnly.CheckedChanged += (_, _) => RefreshPreview();
        Row(t, "", _listPartsOnly);
        _listHeaders.Checked = _s.ListHeaders;
        // Toggling headers only hides or shows the preview's header row; the preview data is not
        // rebuilt.
        _listHeaders.CheckedChanged += (_, _) => _prev.ColumnHeadersVisible = _listHeaders.Checked;
        Row(t, "", _listHeaders);

        Header(t, "Columns — header and value (any variables, e.g. {Thickness} {ThicknessUnit})");
        _cols.Height = 190;
        _cols.Dock = DockStyle.Top;
        _cols.AllowUserToAddRows = false;
        _cols.AllowUserToDeleteRows = false;
        _cols.RowHeadersVisible = false;
        _cols.ReadOnly = true;
        _cols.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _cols.MultiSelect = false;
        _cols.BackgroundColor = Ui.Card;
        _cols.BorderStyle = BorderStyle.FixedSingle;
        _cols.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _cols.Columns.Add("h", "Header");
        _cols.Columns.Add("v", "Value");
        _cols.Columns[0].FillWeight = 30;
        _cols.Columns[1].FillWeight = 70;
        _cols.Columns[1].DefaultCellStyle.Font = Ui.Mono;
        // Changing the selected column reloads the header and value boxes from _colList.
        _cols.SelectionChanged += (_, _) => LoadColEditor();

        // buttons stay directly under the column list
        var btns = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        // Local factory that makes a 28 px button, wires its action and adds it to the button
        // strip directly under the column grid.
        Button B(string text, Action a)
        {
            var b = Ui.SecondaryButton(text);
            b.Height = 28;
            b.Click += (_, _) => { a(); };
            btns.Controls.Add(b);
            return b;
        }
        // The new column is added at the end and selected, and its header box is focused with the
        // text selected so typing replaces "New".
        B("+ Add column", () => { _colList.Add(new ListColumn { Header = "New", Template = "{PartNumber}" });
                                  FillCols(_colList.Count - 1); _colHead.Focus(); _colHead.SelectAll(); });
        // Removing is refused when nothing is selected or only one column is left, so the list
        // never becomes empty this way. Afterwards the next column takes the selection, or the
        // previous one if the last was removed. For example, removing index 3 of 4 selects index
        // 2.
        B("Remove", () => { int i = SelCol(); if (i >= 0 && _colList.Count > 1)
                            { _colList.RemoveAt(i); FillCols(Math.Min(i, _colList.Count - 1)); } });
        B("▲", () => MoveCol(-1));
        B("▼", () => MoveCol(1));
        // predefined column sets in one menu
        var sets = Ui.SecondaryButton("Load set ▾");
        sets.Height = 28;
        btns.Controls.Add(sets);
        var setMenu = Ui.Menu(true);
        setMenu.Items.Add("Cutting: laser / waterjet / plasma (file, material, thickness, qty, size)", null,
            (_, _) => { _colList = ListColumn.Laser(); FillCols(0); });
        setMenu.Items.Add("Full BOM", null,
            (_, _) => { _colList = ListColumn.FullBom(); FillCols(0); });
        setMenu.Items.Add("Minimal: file + qty", null,
            (_, _) => { _colList = ListColumn.Minimal(); FillCols(0); });
        // The menu opens just below the button.
        sets.Click += (_, _) => setMenu.Show(sets, new Point(0, sets.Height));

        // A single-column table keeps the button strip directly under the grid inside one cell of
        // the page layout.
        var colWrap = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0),
        };
        colWrap.Controls.Add(_cols);
        colWrap.Controls.Add(btns);
        Row(t, "", colWrap);

        // the token picker fills the header + value of the selected column
        _colPick.Items.Add("— choose a property for the selected column —");
        // Each PickItem shows the token group, a friendly name and, when there is a sample, an
        // example value. Index 0 is a placeholder that is not a PickItem.
        foreach (var x in _tokens) _colPick.Items.Add(new PickItem(x, _sample));
        _colPick.SelectedIndex = 0;
        // Choosing a property puts "{Token}" into the value box. That box's TextChanged handler
        // then updates _colList, the grid and the preview.
        _colPick.SelectedIndexChanged += (_, _) =>
        {
            // Selecting the placeholder, including the reset below, does nothing.
            if (_colPick.SelectedItem is not PickItem p) return;
            // If no column is selected, an empty column is appended and selected first, so the
            // picked property has a column to go into.
            if (SelCol() < 0) { _colList.Add(new ListColumn()); FillCols(_colList.Count - 1); SelCol(); }
            string friendly = NameBuilderDialog.Friendly(p.Token);
            // The friendly name replaces the header only when the header is blank or still "New",
            // so a header the user typed is kept.
            if (string.IsNullOrWhiteSpace(_colHead.Text) || _colHead.Text == "New")
                _colHead.Text = friendly;
            _colTpl.Text = "{" + p.Token.Token + "}";
            // The reset to the placeholder is posted so that it runs after this event finishes.
            // The same property can then be picked again.
            BeginInvoke(() => _colPick.SelectedIndex = 0);
        };
        _colHead.Dock = DockStyle.Top;
        // Writes header edits into the selected column and its grid cell, unless LoadColEditor is
        // filling the box.
        _colHead.TextChanged += (_, _) =>
        {
            if (_colSync) return;
            int i = SelCol();
            if (i < 0) return;
            _colList[i].Header = _colHead.Text;
            _cols.Rows[i].Cells[0].Value = _colHead.Text;
            RefreshPreview();
        };
        // Does the same for the value template, which goes into grid column 1.
        _colTpl.TextChanged += (_, _) =>
        {
            if (_colSync) return;
            int i = SelCol();
            if (i < 0) return;
            _colList[i].Template = _colTpl.Text;
            _cols.Rows[i].Cells[1].Value = _colTpl.Text;
            RefreshPreview();
        };
        Row(t, "Selected header", _colHead);
        Row(t, "Pick property", _colPick);
        Row(t, "Selected value", TokenAssist.Wrap(_colTpl, () => _tokens, () => _sample, _tip,
            "Parts list column value", "", " "));

        Header(t, "Preview (first rows of the current table)");
        _prev.Height = 150;
        _prev.Dock = DockStyle.Top;
        _prev.ReadOnly = true;
        _prev.RowHeadersVisible = false;
        _prev.AllowUserToAddRows = false;
        _prev.BackgroundColor = Ui.Card;
        _prev.BorderStyle = BorderStyle.FixedSingle;
        // Preview columns size to the cells that are displayed, so short values do not stretch
        // across the whole grid.
        _prev.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        _prev.ColumnHeadersDefaultCellStyle.Font = Ui.BodyBold;
        _prev.EnableHeadersVisualStyles = false;
        // The header row starts from the saved setting; the check box handler above toggles it
        // after that.
        _prev.ColumnHeadersVisible = _s.ListHeaders;
        Row(t, "", _prev);
        Row(t, "", Ui.Muted("{DxfFile}, {StepFile}, {PdfFile} … are filled with the names of the files written by the export, so they stay empty in this preview."));
        // The row filter and the sort order both change which rows appear in the preview, so each
        // change redraws it.
        _listRows.SelectedIndexChanged += (_, _) => RefreshPreview();
        _listSort.SelectedIndexChanged += (_, _) => RefreshPreview();

        Header(t, "Flat size → iProperties");
        _iprops.Checked = _s.WriteFlatIProps;
        Row(t, "", _iprops);
        _propL.Text = _s.FlatLengthProp;
        _propW.Text = _s.FlatWidthProp;
        Row(t, "Length property", _propL);
        Row(t, "Width property", _propW);
        Row(t, "", Ui.Muted("Values in the part's length units (with unit, e.g. 12.5 in). Useful for the BOM / parts list in drawings."));
        // Fills the grid from _colList and selects the first column, which also loads the editor
        // boxes and draws the first preview.
        FillCols(0);
        return tab;
    }

    /// <summary>
    /// Returns the index of the first selected grid row, or -1 when none is selected. Grid rows
    /// match _colList entries by position.
    /// </summary>
    private int SelCol() => _cols.SelectedRows.Count > 0 ? _cols.SelectedRows[0].Index : -1;

    /// <summary>
    /// Rebuilds the grid from _colList, selects the row at the given index if it exists, then
    /// reloads the editor boxes and the preview.
    /// </summary>
    private void FillCols(int select)
    {
        // Clearing and refilling the grid can raise SelectionChanged. LoadColEditor is called
        // again at the end so the editor boxes match the final selection.
        _cols.Rows.Clear();
        foreach (var x in _colList) _cols.Rows.Add(x.Header, x.Template);
        if (select >= 0 && select < _cols.Rows.Count)
        {
            _cols.ClearSelection();
            _cols.Rows[select].Selected = true;
            // CurrentCell is set as well as Selected so the grid's current row follows the
            // selection.
            _cols.CurrentCell = _cols.Rows[select].Cells[0];
        }
        LoadColEditor();
        RefreshPreview();
    }

    /// <summary>
    /// Loads the selected column into the header and value boxes, or clears and disables them when
    /// nothing is selected.
    /// </summary>
    private void LoadColEditor()
    {
        int i = SelCol();
        // _colSync is set while the text is loaded so the TextChanged handlers do not write it
        // back to _colList and the grid.
        _colSync = true;
        _colHead.Text = i >= 0 ? _colList[i].Header : "";
        _colTpl.Text = i >= 0 ? _colList[i].Template : "";
        _colHead.Enabled = _colTpl.Enabled = i >= 0;
        _colSync = false;
    }

    /// <summary>
    /// Swaps the selected column with its neighbour in direction d (-1 up, +1 down) and keeps that
    /// column selected.
    /// </summary>
    private void MoveCol(int d)
    {
        int i = SelCol();
        int j = i + d;
        // Moves past either end are ignored. For example, index 0 moved with d = -1 gives j = -1,
        // and the method returns.
        if (i < 0 || j < 0 || j >= _colList.Count) return;
        (_colList[i], _colList[j]) = (_colList[j], _colList[i]);
        FillCols(j);
    }

    /// <summary>
    /// Rebuilds the preview columns from the working column headers, then adds rows built from the
    /// current table with the page's row, sort and parts-only choices.
    /// </summary>
    private void RefreshPreview()
    {
        // The preview can be requested before ListTab has created the working list.
        if (_colList == null) return;
        _prev.Columns.Clear();
        // The columns are added even without table rows, so the headers still show when no table
        // was passed in.
        foreach (var c in _colList) _prev.Columns.Add("", c.Header);
        if (_rows == null) return;
        // The temporary settings carry the unsaved list choices, so the preview shows them without
        // changing _s.
        var temp = _s.Clone();
        temp.ListColumns = _colList;
        temp.ListRows = _listRows.SelectedIndex;
        temp.ListSort = _listSort.SelectedIndex;
        temp.ListPartsOnly = _listPartsOnly.Checked;
        // 6 is passed as the row count, and each returned row is added as one preview row.
        foreach (var r in PartsList.Preview(_rows, temp, 6)) _prev.Rows.Add(r);
    }

    private Panel TableTab()
    {
        var tab = NewPage("Table & look");
        var t = Grid(tab);
        Header(t, "What to collect from an assembly");
        var inc = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        // Each check box is paired with its saved value, set, spaced and stacked in the same loop.
        foreach (var (cb, v) in new[] { (_inSub, _s.IncludeSubAssemblies), (_inCC, _s.IncludeContentCenter),
                                        (_inRef, _s.IncludeReference), (_inMembers, _s.ExpandFactoryMembers) })
        { cb.Checked = v; cb.Margin = new Padding(0, 2, 0, 2); inc.Controls.Add(cb); }
        Row(t, "", inc);
        Row(t, "", Ui.Muted("Changing these reloads the table."));

        Header(t, "View");
        _treeView.Checked = _s.TreeView;
        Row(t, "", _treeView);

        Header(t, "Theme");
        // Theme values are 0 for following the host, 1 for light and 2 for dark. Fill maps the
        // radio buttons back to the same numbers.
        _thAuto.Checked = _s.Theme == 0; _thLight.Checked = _s.Theme == 1; _thDark.Checked = _s.Theme == 2;
        var theme = new FlowLayoutPanel { AutoSize = true };
        theme.Controls.Add(_thAuto);
        theme.Controls.Add(_thLight);
        theme.Controls.Add(_thDark);
        Row(t, "", theme);
        Row(t, "", Ui.Muted("The window reopens to apply a new theme; the loaded table is kept."));
        return tab;
    }

    /// <summary>
    /// Builds the License page. Activation and deactivation take effect at once through License and
    /// do not wait for OK.
    /// </summary>
    private Panel LicenseTab()
    {
        var page = NewPage("License");
        var t = Grid(page);

        var status = new Label { AutoSize = true, Font = Ui.BodyBold };
        var note = new Label { AutoSize = true, MaximumSize = new Size(560, 0) };
        var key = new TextBox { Multiline = true, Height = 66, Dock = DockStyle.Fill,
                                Font = Ui.Mono, ScrollBars = ScrollBars.Vertical, AcceptsReturn = false };
        var activate = Ui.PrimaryButton("Activate", 110, 30);
        var deactivate = Ui.SecondaryButton("Deactivate", 110);
        var buy = Ui.SecondaryButton("Get Pro…", 110);
        // The buy button is shown only when a buy URL is set.
        buy.Visible = !string.IsNullOrEmpty(License.BuyUrl);

        // Redraws the edition text, colour, note and deactivate state from License.Current. For
        // example, Pro with no email and no expiry reads "Pro  ·  no expiry", and a set expiry is
        // shown as a local date in yyyy-MM-dd form.
        void Refresh()
        {
            var s = License.Current;
            status.Text = s.IsPro
                ? $"Pro{(s.Email != "" ? " — licensed to " + s.Email : "")}{(s.ExpiresUtc == null ? "  ·  no expiry" : "  ·  valid until " + s.ExpiresUtc.Value.ToLocalTime().ToString("yyyy-MM-dd"))}"
                : "Lite";
            status.ForeColor = s.IsPro ? Ui.Ok : Ui.Warn;
            note.Text = s.IsPro ? "All features are unlocked." : s.Note;
            note.ForeColor = Ui.TextMuted;
            // Deactivate is also enabled for a non-Pro state whose Kind is not empty.
            deactivate.Enabled = s.IsPro || s.Kind != "";
        }
        // The status is read again each time the page becomes visible, so changes made elsewhere
        // are shown.
        page.VisibleChanged += (_, _) => { if (page.Visible) Refresh(); };

        activate.Click += (_, _) =>
        {
            // The wait cursor is reset in finally. If Activate throws, the cursor is restored and
            // the rest of the handler is skipped.
            Cursor = Cursors.WaitCursor;
            (bool ok, string msg) r;
            try { r = License.Activate(key.Text); }
            finally { Cursor = Cursors.Default; }
            Refresh();
            // The key box is cleared only after a successful activation, so a rejected key stays
            // in the box to be corrected.
            if (r.ok) { key.Clear(); Guide.Info(this, "Pro is on", r.msg + "\nThank you!"); }
            else Guide.Problem(this, "The key was not accepted", r.msg,
                "Copy the whole key from the email, including every character, and try again.");
        };
        deactivate.Click += (_, _) =>
        {
            // Continues only when Guide.Ask returns 0; any other result leaves the license as it
            // is.
            if (Guide.Ask(this, "Remove the license from this computer?",
                    "Export Expert Tool goes back to Lite here. You can activate the key again, here or on another computer.",
                    "Deactivate") != 0) return;
            Cursor = Cursors.WaitCursor;
            string msg;
            try { msg = License.Deactivate(); }
            finally { Cursor = Cursors.Default; }
            Refresh();
            Guide.Info(this, "Done", msg);
        };
        buy.Click += (_, _) => License.OpenBuyPage();

        Header(t, "Your edition");
        Row(t, "", status);
        Row(t, "", note);

        Header(t, "License key");
        Row(t, "Key", key);
        var kb = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        kb.Controls.Add(activate);
        kb.Controls.Add(deactivate);
        kb.Controls.Add(buy);
        Row(t, "", kb);
        Row(t, "", Ui.Muted("Paste the key from your purchase email and press Activate. Activation takes effect immediately\n(it does not wait for OK)."));

        Header(t, "This computer");
        var machine = new TextBox
        {
            ReadOnly = true, Text = License.MachineId, Width = 190, Font = Ui.Mono,
        };
        var copyId = Ui.SecondaryButton("Copy", 70);
        // Any exception from the clipboard is caught and ignored, so a failed copy leaves the
        // dialog open and unchanged.
        copyId.Click += (_, _) => { try { Clipboard.SetText(License.MachineId); } catch { } };
        var mRow = new FlowLayoutPanel { AutoSize = true };
        mRow.Controls.Add(machine);
        mRow.Controls.Add(copyId);
        Row(t, "Machine ID", mRow);
        Row(t, "", Ui.Muted("Needed only if you ask for a key tied to this computer."));

        Header(t, "Lite and Pro");
        Row(t, "", new Label
        {
            Text = $"Lite is free and limited:\n{License.LiteLimits}\n\nPro unlocks everything — batch PDF and full iPart support.",
            AutoSize = true, MaximumSize = new Size(560, 0),
        });

        Header(t, "Help and privacy");
        var help = Ui.SecondaryButton("Help (F1)", 110);
        var priv = Ui.SecondaryButton("Privacy policy…", 140);
        help.Click += (_, _) => HelpInfo.OpenHelp();
        priv.Click += (_, _) => { using var d = new PrivacyDialog(); d.ShowDialog(this); };
        var hp = new FlowLayoutPanel { AutoSize = true };
        hp.Controls.Add(help);
        hp.Controls.Add(priv);
        Row(t, "", hp);
        Row(t, "", Ui.Muted("Only the license key, computer name and an anonymous machine ID are sent when a Pro license is activated or checked.\nYour models and drawings never leave this computer."));

        // Fills the status once so the page is correct before it is first shown.
        Refresh();
        return page;
    }

    private Panel FilesTab()
    {
        var tab = NewPage("Drawings & files");
        var t = Grid(tab);
        Header(t, "Finding drawings");
        // The extra search folders are kept as one string separated by semicolons, as the row
        // label shows.
        _dwgFolders.Text = _s.DrawingSearchFolders;
        _dwgFolders.Dock = DockStyle.Fill;
        Row(t, "Extra folders (;)", _dwgFolders);
        Row(t, "", Ui.Muted("Drawings are found by file / member name: model folder, .\\Drawings, .\\IDW, parent folder,\nthen these folders (searched with sub folders)."));

        Header(t, "Writing files");
        _overwrite.Checked = _s.Overwrite;
        Row(t, "", _overwrite);
        _openAfter.Checked = _s.OpenFolderAfter;
        Row(t, "", _openAfter);
        return tab;
    }

    /// <summary>
    /// The top padding lines short labels up with the text of the controls next to them in a flow
    /// row.
    /// </summary>
    private static Label Lbl(string s) =>
        new() { Text = s, AutoSize = true, Padding = new Padding(4, 5, 4, 0) };

    private static void Header(TableLayoutPanel t, string text)
    {
        var l = new Label { Text = text, AutoSize = true, Font = Ui.BodyBold,
                            Margin = new Padding(0, 12, 0, 6) };
        t.Controls.Add(l);
        // Spanning both columns makes the header take a whole row of the grid.
        t.SetColumnSpan(l, 2);
    }

    private static void Row(TableLayoutPanel t, string label, Control c)
    {
        // A label is added even when the text is empty, to keep the label/control pairing. Without
        // it the next control would shift into the label column.
        t.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 5, 0, 0) });
        t.Controls.Add(c);
    }

    /// <summary>name box with token reference and a live preview.</summary>
    private void NameRow(TableLayoutPanel t, string label, TextBox box, string value, string ext)
    {
        // Fills the name box, adds a live preview line under it and places both in column 1 with
        // the label in column 0.
        box.Text = value;
        box.Dock = DockStyle.Fill;
        box.Font = Ui.Mono;
        var prev = new Label { AutoSize = true, ForeColor = Ui.Accent };
        // The preview is the pattern resolved against the sample plus the fixed extension. For
        // example, "{PartNumber}" with part number 1001 and ".pdf" shows "→ 1001.pdf".
        void Update() => prev.Text = _sample == null ? ""
              : "→ " + Naming.Build(box.Text, _sample) + ext;
        // The preview updates on each keystroke and is also filled once at build time.
        box.TextChanged += (_, _) => Update();
        Update();
        var cell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
        };
        // The token helper wraps the name box, and "_" is passed as the last argument here. The
        // DXF text and list value boxes pass " " in this position.
        cell.Controls.Add(TokenAssist.Wrap(box, () => _tokens, () => _sample, _tip,
            "File name — " + label, ext, "_"));
        cell.Controls.Add(prev);
        Row(t, label, cell);
    }

    /// <summary>Colour stored as "R;G;B"; empty or unparseable = Inventor default.</summary>
    private static Color? ParseColor(string? rgb)
    {
        // Blank text means the default colour, shown as null.
        if (string.IsNullOrWhiteSpace(rgb)) return null;
        var p = rgb.Split(';');
        // The text must be exactly three integers separated by ';', and each is clamped to 0..255.
        // For example, "300;-5;10" gives (255, 0, 10), while "1;2" or "a;b;c" gives null.
        return p.Length == 3 && int.TryParse(p[0], out int r) && int.TryParse(p[1], out int g)
               && int.TryParse(p[2], out int b)
            ? Color.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255)) : null;
    }

    private string? PickColor(string? current)
    {
        // The colour dialog opens on the current colour, or on red when there is none.
        using var dlg = new ColorDialog { FullOpen = true, Color = ParseColor(current) ?? Color.Red };
        // Returns the chosen colour as "R;G;B", or null if the dialog was cancelled.
        return dlg.ShowDialog(this) == DialogResult.OK
            ? $"{dlg.Color.R};{dlg.Color.G};{dlg.Color.B}" : null;
    }

    /// <summary>
    /// A cell with no colour reads "default" on the card background with a tooltip naming the
    /// default. A set colour fills the cell, even when it is selected, and its tooltip shows the
    /// "R;G;B" text.
    /// </summary>
    private static void PaintColor(DataGridViewCell c, string? rgb)
    {
        var col = ParseColor(rgb);
        c.Value = col == null ? "default" : "";
        c.Style.BackColor = col ?? Ui.Card;
        c.Style.SelectionBackColor = col ?? Ui.AccentLight;
        c.ToolTipText = col == null ? "Inventor default colour" : rgb;
    }

    /// <summary>
    /// The button shows the colour as its background, or the word "default" on the input
    /// background.
    /// </summary>
    private static void PaintButton(Button b, string? rgb)
    {
        var col = ParseColor(rgb);
        b.BackColor = col ?? Ui.Input;
        b.Text = col == null ? "default" : "";
    }

    /// <summary>
    /// Returns _s.Clone() filled from the current controls, so the DataIO link can use current
    /// values without writing them to _s.
    /// </summary>
    private Settings Snapshot()
    {
        var s = _s.Clone();
        Fill(s);
        return s;
    }

    /// <summary>
    /// Writes every control back into the given settings. Name patterns, layer names, text layer,
    /// search folders and property names are trimmed.
    /// </summary>
    private void Fill(Settings s)
    {
        s.NamePdf = _pdf.Text.Trim(); s.NameDxf = _dxf.Text.Trim();
        s.NameStep = _step.Text.Trim(); s.NameFlatStep = _flat.Text.Trim();
        s.NameList = _list.Text.Trim();
        // A missing selection (-1) falls back to the first protocol.
        s.StepProtocol = Protocols[Math.Max(0, _ap.SelectedIndex)].Value;
        // Line breaks are removed from the override. For example, "a\r\nb" is stored as "ab".
        s.DxfCustom = _dxfOpt.Text.Replace("\r", "").Replace("\n", "").Trim();
        // A null selection is stored as "2018".
        s.DxfVersion = (string)_acad.SelectedItem ?? "2018";
        s.FlatAsDwg = _flatType.SelectedIndex == 1;
        s.DxfBendLines = _lnBend.Checked;
        s.DxfTangentLines = _lnTangent.Checked;
        s.DxfFeatureLines = _lnFeature.Checked;
        s.DxfMergePolyline = _lnPoly.Checked;
        s.DxfSimplifySplines = _lnSpline.Checked;
        s.DxfRebase = _lnRebase.Checked;
        s.IncludeSubAssemblies = _inSub.Checked;
        s.IncludeContentCenter = _inCC.Checked;
        s.IncludeReference = _inRef.Checked;
        s.ExpandFactoryMembers = _inMembers.Checked;
        s.TreeView = _treeView.Checked;
        // Dark takes priority over light. If neither is checked, 0 (follow the host) is stored.
        s.Theme = _thDark.Checked ? 2 : _thLight.Checked ? 1 : 0;

        // The layer list starts from the defaults, so captions and keys come from LayerSpec. Only
        // the name and colour of row i are copied into entry i.
        var layers = LayerSpec.Defaults();
        for (int i = 0; i < _layers.Rows.Count && i < layers.Count; i++)
        {
            // Empty cells are stored as "". Colours come from the row Tag, where "" means the
            // default.
            layers[i].Name = Convert.ToString(_layers.Rows[i].Cells["name"].Value)?.Trim() ?? "";
            layers[i].Color = (string?)_layers.Rows[i].Tag ?? "";
        }
        s.DxfLayers = layers;
        s.DxfAddText = _txtOn.Checked;
        s.DxfTextTemplate = _txtTpl.Text;
        s.DxfTextHeightMm = (double)_txtH.Value;
        s.DxfTextLayer = _txtLayer.Text.Trim();
        s.DxfTextColor = _txtColorVal ?? "";
        s.PdfAllBlack = _black.Checked;
        s.PdfResolution = (int)_res.Value;
        s.DrawingSearchFolders = _dwgFolders.Text.Trim();
        s.Overwrite = _overwrite.Checked;
        s.OpenFolderAfter = _openAfter.Checked;
        s.ListAsCsv = _csv.Checked;
        // Columns whose header and template are both blank are dropped. A column with either one
        // set is kept.
        if (_colList != null)
            s.ListColumns = _colList.Where(x => !string.IsNullOrWhiteSpace(x.Header) ||
                                                       !string.IsNullOrWhiteSpace(x.Template)).ToList();
        s.ListHeaders = _listHeaders.Checked;
        s.ListPartsOnly = _listPartsOnly.Checked;
        // An index of -1 is stored as 0.
        s.ListRows = Math.Max(0, _listRows.SelectedIndex);
        s.ListSort = Math.Max(0, _listSort.SelectedIndex);
        s.WriteFlatIProps = _iprops.Checked;
        s.FlatLengthProp = _propL.Text.Trim();
        s.FlatWidthProp = _propW.Text.Trim();
    }

    /// <summary>One row of the token picker: a friendly name with an example of the result.</summary>
    private sealed class PickItem
    {
        public readonly TokenInfo Token;
        private readonly string _text;
        /// <summary>
        /// The example is the token resolved against the sample, and it is left out when there is
        /// no sample or the result is empty. The text takes the form "Group  ›  Friendly name
        /// = example".
        /// </summary>
        public PickItem(TokenInfo t, PartRow? sample)
        {
            Token = t;
            string ex = sample == null ? "" : Naming.Text("{" + t.Token + "}", sample);
            _text = t.Group + "  ›  " + NameBuilderDialog.Friendly(t) + (ex != "" ? "      = " + ex : "");
        }
        public override string ToString() => _text;
    }

    private void Collect()
    {
        // Ends any open layer-name edit so the typed value is in the cell before Fill reads it.
        _layers.EndEdit();
        // The caller's settings object is changed in place, and Result then points to that same
        // object.
        Fill(_s);
        Result = _s;
    }
}
