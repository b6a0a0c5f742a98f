using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace InvExport
{
    public partial class MainForm : Form
    {
        private void BuildCentre()
        {
            _split.Dock = DockStyle.Fill;
            // The preview panel keeps its width on resize; the grid takes the change.
            _split.FixedPanel = FixedPanel.Panel2;
            _split.SplitterWidth = 6;
            _split.BackColor = Ui.Surface;
            _split.Panel1.Padding = new Padding(8, 8, 0, 0);
            _split.Panel2.Padding = new Padding(0, 8, 8, 0);

            // ---- Grid ----
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            // Column order can change, which is why CopyTable follows DisplayIndex.
            _grid.AllowUserToOrderColumns = true;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.BackgroundColor = Ui.Card;
            _grid.BorderStyle = BorderStyle.None;
            _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            _grid.GridColor = Ui.GridLine;
            // Must be off, or the header colours below are ignored in favour of the system theme.
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Ui.Header, ForeColor = Ui.TextMuted, Font = Ui.BodyBold,
                SelectionBackColor = Ui.Header, Padding = new Padding(2, 0, 2, 0),
            };
            // Fixed, so the 32 px height holds.
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.ColumnHeadersHeight = 32;
            _grid.RowTemplate.Height = 26;
            _grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                Font = Ui.Body, ForeColor = Ui.TextMain, BackColor = Ui.Card,
                SelectionBackColor = Ui.AccentLight, SelectionForeColor = Ui.TextMain,
                Padding = new Padding(4, 0, 4, 0),
            };
            _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Ui.AltRow };
            // Double-click editing goes through Grid_CellDoubleClick instead. F2 matches the
            // context menu's rename label.
            _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            _grid.ShowCellToolTips = true;
            // Double buffering (hides grid flicker while scrolling).
            typeof(DataGridView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(_grid, true);

            _grid.ColumnHeaderMouseClick += Grid_HeaderClick;

            _grid.CellDoubleClick += Grid_CellDoubleClick;
            _grid.CellClick += Grid_CellClick;
            _grid.CellMouseClick += (_, e) =>
            {
                // Small expand arrow at the start of the File column.
                if (e.RowIndex >= 0 && e.Button == MouseButtons.Left &&
                    _grid.Columns[e.ColumnIndex].Name == ColFile && TreeMode)
                {
                    TreeNode n = NodeOf(_grid.Rows[e.RowIndex]);
                    if (n != null && n.Children.Count > 0)
                    {
                        int x = Indent(n) - 4;
                        // e.X is relative to the cell. The 22 px hit zone starts 4 px before the
                        // indent, covering the arrow drawn at indent-2, 18 px wide.
                        if (e.X >= x && e.X <= x + 22) ToggleExpand(n, null);
                    }
                }
            };
            _grid.CellMouseDown += (_, e) =>
            {
                // Right-click on a row outside the selection picks that row, so the
                // context menu acts on what was clicked.
                if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
                var row = _grid.Rows[e.RowIndex];
                if (!row.Selected) { _grid.ClearSelection(); row.Selected = true; }
                // Setting CurrentCell can throw. The row then stays selected without becoming
                // current.
                try { _grid.CurrentCell = row.Cells[e.ColumnIndex >= 0 ? e.ColumnIndex : 0]; } catch { }
            };

            // Checkbox toggles take effect straight away.
            _grid.CurrentCellDirtyStateChanged += (_, _) =>
            { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _grid.CellContentClick += (_, _) => { if (_grid.CurrentCell is DataGridViewCheckBoxCell) _grid.EndEdit(); };   // Mono raises no dirty state for a click
            _grid.CellValueChanged += Grid_CellValueChanged;
            _grid.CellPainting += Grid_CellPainting;
            // The preview follows the current row, or the first selected one.
            _grid.SelectionChanged += (_, _) => ShowDetails(CurrentRow());
            _grid.ContextMenuStrip = BuildContextMenu();
            // Conversion errors are swallowed instead of raised, so a bad value in a cell stops
            // nowhere.
            _grid.DataError += (_, e) => e.ThrowException = false;
            _grid.CellBeginEdit += (_, e) =>
            {
                // No edits while an export runs.
                if (_busy) { e.Cancel = true; return; }
                // "ip:" columns need Pro. When Require returns false the edit is cancelled.
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 &&
                    !License.IsPro && _grid.Columns[e.ColumnIndex].Name.StartsWith("ip:", StringComparison.Ordinal) &&
                    !License.Require(this, Feature.IPart))
                    e.Cancel = true;
            };
            _grid.CellEndEdit += Grid_CellEndEdit;

            // Empty state shown over the grid before a scan.
            _overlay.BackColor = Ui.Card;
            // Children use absolute positions inside this 460 px box: the 200 px button at 130 is
            // centred (130 + 100 = 230).
            _overlay.Size = new Size(460, 170);
            _ovTitle.Font = Ui.Title; _ovTitle.AutoSize = false; _ovTitle.TextAlign = ContentAlignment.MiddleCenter; _ovTitle.Bounds = new Rectangle(10, 14, 440, 30);
            _ovText.ForeColor = Ui.TextMuted; _ovText.AutoSize = false; _ovText.TextAlign = ContentAlignment.TopCenter; _ovText.Bounds = new Rectangle(10, 48, 440, 50);
            _ovButton.Bounds = new Rectangle(130, 108, 200, 36);
            _ovButton.Click += (_, _) => _ovAction?.Invoke();
            _overlay.Controls.AddRange(new Control[] { _ovTitle, _ovText, _ovButton });
            // As a child of the grid it sits over the cells; CenterOverlay recentres it on resize.
            _grid.Controls.Add(_overlay);
            _grid.Resize += (_, _) => CenterOverlay();

            // The 1 px padding on a Border-coloured panel draws the grid's border, since the grid
            // has none.
            var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(1), BackColor = Ui.Border };
            gridHost.Controls.Add(_grid);
            _split.Panel1.Controls.Add(gridHost);

            // ---- Preview panel (right) ----
            BuildDetails();
        }

        private void BuildDetails()
        {
            var card = Ui.CardPanel("Preview", out var body);
            body.AutoScroll = true;

            // Preview image (stretched to the panel width, aspect kept).
            _thumb.Dock = DockStyle.Top;
            _thumb.Height = 150;
            _thumb.SizeMode = PictureBoxSizeMode.Zoom;
            _thumb.BackColor = Ui.Thumb;

            _dTitle.Dock = DockStyle.Top; _dTitle.Font = Ui.Title; _dTitle.Height = 30; _dTitle.Padding = new Padding(0, 8, 0, 0);
            _dTitle.AutoEllipsis = true;
            _dDesc.Dock = DockStyle.Top; _dDesc.ForeColor = Ui.TextMuted; _dDesc.Height = 36;
            _dDesc.AutoEllipsis = true;

            _dTable.Dock = DockStyle.Top;
            // AutoSize lets the table grow with however many detail rows ShowDetails adds.
            _dTable.AutoSize = true;
            _dTable.ColumnCount = 2;
            // Labels get a fixed 84 px; values take the rest.
            _dTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
            _dTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var acts = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(0, 10, 0, 0) };
            _dOpenModel = Ui.SecondaryButton("Open model");
            _dOpenDwg = Ui.SecondaryButton("Open drawing");
            _dExplorer = Ui.SecondaryButton("Show in folder", glyph: "\uE8B7");
            _dOpenModel.Click += (_, _) => OpenInInventor(CurrentRow(), false);
            _dOpenDwg.Click += (_, _) => OpenInInventor(CurrentRow(), true);
            _dExplorer.Click += (_, _) => ShowInExplorer(CurrentRow());
            acts.Controls.AddRange(new Control[] { _dOpenModel, _dOpenDwg, _dExplorer });

            // Top-docked controls stack in reverse add order, so the last added, the thumbnail,
            // ends up on top and the action buttons at the bottom.
            body.Controls.Add(acts);
            body.Controls.Add(_dTable);
            body.Controls.Add(_dDesc);
            body.Controls.Add(_dTitle);
            body.Controls.Add(_thumb);

            card.Margin = new Padding(0);
            _split.Panel2.Controls.Add(card);
            // Called after the buttons exist, so their Enabled state is set from the start.
            ShowDetails(null);
        }

        private ContextMenuStrip BuildContextMenu()
        {
            // Builds an On/Off submenu that applies BulkFormat to one column.
            ToolStripMenuItem OnOff(string text, string col)
            {
                var m = new ToolStripMenuItem(text);
                m.DropDownItems.Add("On", null, (_, _) => BulkFormat(col, true));
                m.DropDownItems.Add("Off", null, (_, _) => BulkFormat(col, false));
                Ui.Theme(m.DropDown);
                return m;
            }

            var menu = Ui.Menu();
            var hint = new ToolStripLabel("Selected rows (and everything inside selected assemblies)") { Font = Ui.Small, ForeColor = Ui.TextMuted };
            menu.Items.Add(hint);
            menu.Items.Add(OnOff(ColPdf, ColPdf));
            menu.Items.Add(OnOff("DXF / DWG", ColDxf));
            menu.Items.Add(OnOff("Bend lines", ColBend));
            menu.Items.Add(OnOff(ColStep, ColStep));
            menu.Items.Add(OnOff("Flat STEP", ColFlat));
            menu.Items.Add("All formats off", null, (_, _) => BulkAllFormatsOff());
            menu.Items.Add("Set quantity…", null, (_, _) => BulkQty());
            menu.Items.Add("Reset quantity to the model", null,
                (_, _) => ResetQty(_grid.SelectedRows.Cast<DataGridViewRow>().Select(NodeOf).Where(n => n != null).ToList()));
            menu.Items.Add("Reset all quantities", null,
                (_, _) => { if (_data != null) ResetQty(_nodeOf.Values.ToList()); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Expand all", null, (_, _) => ExpandAll(true));
            menu.Items.Add("Collapse all", null, (_, _) => ExpandAll(false));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Tick selected rows", null, (_, _) => SetSelected(true));
            menu.Items.Add("Untick selected rows", null, (_, _) => SetSelected(false));
            // Unticks everything in scope first, then ticks the selection; the other order would
            // leave nothing ticked.
            menu.Items.Add("Tick only selected rows", null, (_, _) => { SetAll(false); SetSelected(true); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Open model", null, (_, _) => OpenInInventor(CurrentRow(), false));
            menu.Items.Add("Open drawing", null, (_, _) => OpenInInventor(CurrentRow(), true));
            menu.Items.Add("Choose drawing…", null, (_, _) => ChooseDrawing());
            menu.Items.Add("Show in folder", Ui.Glyph("\uE8B7", Ui.TextMain), (_, _) => ShowInExplorer(CurrentRow()));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Rename part number / file…  (F2)", null, (_, _) => RenameCurrent());
            menu.Items.Add("Rename files to part number (selected rows)…", null, (_, _) => RenameSelectedToPartNumber());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Preview file names", null, (_, _) => PreviewNames());
            menu.Items.Add("Copy table to clipboard (Excel)", null, (_, _) => CopyTable());
            return menu;
        }

        private void BuildBottom()
        {
            _bottomHost = new Panel { Dock = DockStyle.Bottom, Height = 166, Padding = new Padding(2, 4, 2, 2), BackColor = Ui.Surface };
            var host = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Ui.Surface,
            };
            // The two cards split what's left after the fixed 206 px export column, 58 to 42.
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 206));

            // --- Destination card ---
            var destCard = Ui.CardPanel("Destination", out var destBody);
            var dg = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4 };
            dg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            dg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            dg.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            dg.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            _folder.Dock = DockStyle.Fill;
            _folder.TextChanged += (_, _) => UpdateDestPreview();
            var browse = Ui.IconButton("\uE712", "Browse for folder…", _tt);
            browse.Click += (_, _) => BrowseFolder();
            var open = Ui.IconButton("\uE838", "Open the export folder in Explorer", _tt);
            open.Click += (_, _) => OpenExportFolder();

            _rbFolder.CheckedChanged += (_, _) => UpdateDestPreview();
            _rbModel.CheckedChanged += (_, _) => UpdateDestPreview();
            _cbSub.CheckedChanged += (_, _) => { _sub.Enabled = _cbSub.Checked; UpdateDestPreview(); };
            _sub.Width = 160;
            _sub.TextChanged += (_, _) => UpdateDestPreview();
            _tt.SetToolTip(_rbModel, "Each file is saved in the folder of its own model");
            _tt.SetToolTip(_cbSub, "Adds this folder under the destination, e.g. Export or DXF");

            dg.Controls.Add(_rbFolder, 0, 0);
            dg.Controls.Add(_folder, 1, 0);
            dg.Controls.Add(browse, 2, 0);
            dg.Controls.Add(open, 3, 0);
            dg.Controls.Add(_rbModel, 0, 1);
            dg.SetColumnSpan(_rbModel, 4);
            dg.Controls.Add(_cbSub, 0, 2);
            dg.Controls.Add(_sub, 1, 2);
            _sub.Anchor = AnchorStyles.Left;
            _destPreview.AutoEllipsis = true;
            _destPreview.AutoSize = false;
            _destPreview.Dock = DockStyle.Fill;
            dg.Controls.Add(_destPreview, 0, 3);
            dg.SetColumnSpan(_destPreview, 4);
            // Three 30 px rows for the controls and a 22 px line for the preview: 112 px in all.
            for (int i = 0; i < 4; i++) dg.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 3 ? 22 : 30));
            destBody.Controls.Add(dg);

            // --- Formats card ---
            var fmtCard = Ui.CardPanel("Formats", out var fmtBody);
            var fg = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3 };
            fg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fg.Controls.Add(FormatCheck(_cbPdf, "drawing"), 0, 0);
            fg.Controls.Add(FormatCheck(_cbStep, "3D model"), 1, 0);
            fg.Controls.Add(FormatCheck(_cbDxf, "flat pattern"), 0, 1);
            fg.Controls.Add(FormatCheck(_cbFlat, "flat 3D"), 1, 1);
            fg.Controls.Add(FormatCheck(_cbList, "xlsx / csv"), 0, 2);
            _tt.SetToolTip(_cbList, "Write a parts list (columns are set in Settings → Parts list) into the destination");
            _fmtSummary.Margin = new Padding(2, 7, 0, 0);
            _fmtSummary.LinkClicked += (_, _) => OpenSettings(1);
            _tt.SetToolTip(_fmtSummary, "Flat pattern options (DXF / DWG, lines, layers, text) — click to change in Settings");
            fg.Controls.Add(_fmtSummary, 1, 2);
            for (int i = 0; i < 3; i++) fg.RowStyles.Add(new RowStyle(SizeType.Absolute, 29));
            fmtBody.Controls.Add(fg);
            // Any format switch refreshes the format columns and the counts.
            foreach (var cb in new[] { _cbPdf, _cbDxf, _cbStep, _cbFlat, _cbList })
                cb.CheckedChanged += (_, _) => { UpdateFormatColumns(); UpdateCounts(); };

            // --- Export card ---
            var expHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 10, 6, 6) };
            _btnExport.Image = Ui.Glyph("\uEDE1", Color.White, 20); _btnExport.TextImageRelation = TextImageRelation.ImageBeforeText;
            // 12 + 182 = 194 leaves a margin inside the 206 px column.
            _btnExport.Bounds = new Rectangle(12, 10, 182, 48);
            // While busy, the same button sets _cancel instead of starting a second export.
            _btnExport.Click += (_, _) => { if (_busy) _cancel = true; else RunExport(); };
            _tt.SetToolTip(_btnExport, "Export the ticked rows (Ctrl+E)");
            _exportCount.Bounds = new Rectangle(12, 62, 182, 18);
            _exportCount.AutoSize = false;
            _exportCount.TextAlign = ContentAlignment.MiddleCenter;
            var close = Ui.SecondaryButton("Close", 182); close.Bounds = new Rectangle(12, 100, 182, 30);
            close.Click += (_, _) => Close();
            expHost.Controls.AddRange(new Control[] { _btnExport, _exportCount, close });

            host.Controls.Add(destCard, 0, 0);
            host.Controls.Add(fmtCard, 1, 0);
            host.Controls.Add(expHost, 2, 0);
            _bottomHost.Controls.Add(host);
        }

        /// <summary>
        /// A bold checkbox followed by a muted hint on one line.
        /// </summary>
        private static Control FormatCheck(CheckBox cb, string hint)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            cb.Font = Ui.BodyBold; cb.Margin = new Padding(2, 4, 0, 0);
            // 7 px top padding against the checkbox's 4 px margin.
            var tag = Ui.Muted(hint); tag.Padding = new Padding(0, 7, 0, 0);
            row.Controls.Add(cb); row.Controls.Add(tag);
            return row;
        }
    }
}
