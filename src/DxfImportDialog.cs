/*
 * Builds a modal dialog that lists the layers of a DXF file and lets the user assign one layer to
 * each export role. The constructor adds one grid row per entry in Targets and pre-selects a layer
 * for it by trying that role's regex alternatives in order against the layer names. A layer picked
 * for an earlier role cannot be picked again for a later one. Picking a layer in a row's combo
 * commits at once and refreshes that row's colour swatch and summary through UpdateRow. Apply runs
 * Collect, which fills Mapping from the final combo values for the caller to read alongside
 * TakeVersion and TakePolyline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace InvExport
{
    /// \brief Shows the layers of a DXF and asks which one plays which role. \c Mapping: role key -> (layer name, rgb) or ("",""). Pre-filled by name, but always confirmed.
    internal class DxfImportDialog : Form
    {
        /// <summary>
        /// Kept so that LayerOf can turn the name shown in a combo cell back into the layer record.
        /// </summary>
        private readonly DxfInfo _info;
        private readonly DataGridView _g = new DataGridView();
        private readonly CheckBox _ver = new CheckBox {AutoSize = true};
        private readonly CheckBox _poly = new CheckBox {AutoSize = true};

        /// <summary>
        /// Order matters twice: earlier roles claim layers first, and within Hints the alternatives
        /// are tried left to right. For example, "BEND(?!.*DOWN)" rejects "BEND_DOWN" for
        /// BendLayer, which leaves that layer free for BendDownLayer.
        /// </summary>
        private static readonly (string Role, string Label, string Hints)[] Targets = {
            ("OuterProfileLayer", "Outer profile (cut)", "^IV_OUTER|OUTER|OUTSIDE|CONTOUR|AUSSEN|EXTERN|^OUT|^CUT$|CUT.?OUT"),
            ("InteriorProfilesLayer", "Inner profiles / holes (cut)", "^IV_INTERIOR|INNER|INSIDE|INTERIOR|HOLE|INNEN|^IN$|^IN[_ -]"),
            ("BendLayer", "Bend lines - up", "^IV_BEND$|BEND.?UP|^UP|BEND(?!.*DOWN)"),
            ("BendDownLayer", "Bend lines - down", "^IV_BEND_DOWN|BEND.?DOWN|^DOWN|BEND.?DN"),
            ("TangentLayer", "Tangent lines", "TANGENT"),
            ("FeatureProfilesLayer", "Feature profiles - up (etch)", "^IV_FEATURE_PROFILES$|FEATURE(?!.*DOWN)|SCRIBE|ENGRAV"),
            ("FeatureProfilesDownLayer", "Feature profiles - down (etch)", "FEATURE.*DOWN"),
            ("Text", "Text on the flat (part number)", "^ETCH$|ETCH|ENGRAV|^TEXT$|TEXT|LABEL|(?<!CENTER_?)MARK"),
        };

        /// <summary>
        /// This is the first combo item, and LayerOf finds no layer for it, so a row showing it
        /// ends up as ("", "") in Mapping.
        /// </summary>
        public const string Default = "(Inventor default)";

        /// <summary>What the user has chosen: role key -> (layer name, rgb), empty strings for the Inventor default.</summary>
        public Dictionary<string, (string Layer, string Color)> Mapping { get; } = new Dictionary<string, (string, string)>();

        /// <summary>
        /// Version and Polyline echo what the file reported, while TakeVersion and TakePolyline say
        /// whether the user left the matching checkbox ticked.
        /// </summary>
        public string Version { get; }
        public bool Polyline { get; }
        public bool TakeVersion => _ver.Checked;
        public bool TakePolyline => _poly.Checked;

        public DxfImportDialog(DxfInfo info)
        {
            _info = info;
            Version = info.AcadVersion;
            Polyline = info.UsesPolylines;

            Text = "Import contour settings from DXF";
            Load += (_, _) => { Ui.ApplyTheme(this); Ui.ThemeGrid(_g); };
            Font = Ui.Body;
            BackColor = Ui.Surface;
            Size = new Size(860, 560);
            MinimumSize = new Size(720, 460);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;

            var head = new Label
            {
                Text = "Which layer is which?", Font = Ui.Title, Dock = DockStyle.Top,
                Height = 34, Padding = new Padding(14, 10, 0, 0)
            };
            var info_line = new Label
            {
                Text = Path.GetFileName(info.File) + ": "
                     + info.Layers.Count + " layer(s)"
                     + (info.AcadVersion != "" ? ", AutoCAD " + info.AcadVersion : "") + ". "
                     + "The layers were matched by name — check the choices, colours are taken from the file.",
                Dock = DockStyle.Top, Height = 40, Padding = new Padding(14, 2, 14, 0), ForeColor = Ui.TextMuted
            };

            _g.Dock = DockStyle.Fill;
            _g.AllowUserToAddRows = false; _g.AllowUserToDeleteRows = false;
            _g.RowHeadersVisible = false; _g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _g.RowTemplate.Height = 28; _g.BorderStyle = BorderStyle.FixedSingle;
            _g.EditMode = DataGridViewEditMode.EditOnEnter;
            _g.Columns.Add(new DataGridViewTextBoxColumn { Name = "what", HeaderText = "Lines", ReadOnly = true, FillWeight = 30 });
            var cmb = new DataGridViewComboBoxColumn { Name = "layer", HeaderText = "Layer in your DXF", FillWeight = 30, FlatStyle = FlatStyle.Flat };
            cmb.Items.Add(Default);
            // Ordering by a bool puts layers holding entities first. OrderByDescending is stable,
            // so file order is kept within each group.
            foreach (var l in info.Layers.OrderByDescending(l => l.Count > 0)) cmb.Items.Add(l.Name);
            _g.Columns.Add(cmb);
            _g.Columns.Add(new DataGridViewTextBoxColumn { Name = "color", HeaderText = "Colour", ReadOnly = true, FillWeight = 10 });
            _g.Columns.Add(new DataGridViewTextBoxColumn { Name = "has", HeaderText = "Contains", ReadOnly = true, FillWeight = 30 });
            // A combo edit only raises CellValueChanged once it is committed. Committing while
            // dirty updates the swatch as soon as an item is picked, not when the cell loses
            // focus.
            _g.CurrentCellDirtyStateChanged += (_, _) => { if (_g.IsCurrentCellDirty) _g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Column 1 is the layer combo, and a negative RowIndex means the header.
            _g.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 1) UpdateRow(_g.Rows[e.RowIndex]); };
            _g.DataError += (_, e) => e.ThrowException = false;

            // Pre-filled by name; each layer is used only once, otherwise "IN" would be picked for both holes and inner profiles.
            var used = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (role, roleName, hints) in Targets)
            {
                // The first pattern with any match wins; within it a layer that holds entities is preferred over an empty one.
                DxfInfo.Layer pick = null;
                // Each alternative is tested on its own, so priority follows its position in the
                // string. For example, with layers "IN" and "HOLES", the inner role reaches "HOLE"
                // before "^IN$" and picks HOLES.
                foreach (var alt in hints.Split('|'))
                {
                    var matches = info.Layers.Where(l => !used.Contains(l.Name) && Regex.IsMatch(l.Name, alt, RegexOptions.IgnoreCase)).ToList();
                    // Among the layers this alternative matches, one with Count > 0 wins, and an
                    // empty layer is only the fallback.
                    pick = matches.FirstOrDefault(l => l.Count > 0) ?? matches.FirstOrDefault();
                    if (pick != null) break;
                }
                if (pick != null && role != "Text") used.Add(pick.Name);

                // The four values fill the four columns; the colour and contents cells are then
                // set by UpdateRow. The row's Tag holds the role key that Collect uses as the
                // Mapping key.
                int r = _g.Rows.Add(roleName, pick?.Name ?? Default, "", "");
                _g.Rows[r].Tag = role;
                UpdateRow(_g.Rows[r]);
            }

            var mid = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 4) };
            mid.Controls.Add(_g);

            var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12, 4, 0, 0) };
            _ver.Text = info.AcadVersion != ""
                ? "Use AutoCAD version " + info.AcadVersion + " (from the file)"
                : "AutoCAD version unknown — keep current";
            // The version option can only be used when the file named a version; otherwise it
            // stays unticked and disabled.
            _ver.Checked = info.AcadVersion != "";
            _ver.Enabled = info.AcadVersion != "";
            _poly.Text = info.UsesPolylines
                ? "The file uses polylines → merge profiles into polylines"
                : "The file uses lines / arcs → don't merge into polylines";
            // Ticked either way; the label tells the user whether the file's profiles are
            // polylines or lines and arcs.
            _poly.Checked = true;
            foot.Controls.Add(_ver);
            foot.Controls.Add(_poly);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
            var ok = Ui.PrimaryButton("Apply", 110, 32); ok.DialogResult = DialogResult.OK;
            var cancel = Ui.SecondaryButton("Cancel", 100); cancel.Height = 32; cancel.DialogResult = DialogResult.Cancel;
            // Mapping is filled only through Apply, so after Cancel it stays empty.
            ok.Click += (_, _) => Collect();
            bottom.Controls.Add(ok); bottom.Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            // Docking is laid out from the last added control backwards. Bottom and foot therefore
            // take the lower edge and head sits above info_line, and the fill panel added first
            // gets the remaining space.
            Controls.Add(mid);
            Controls.Add(info_line);
            Controls.Add(head);
            Controls.Add(foot);
            Controls.Add(bottom);
        }

        private DxfInfo.Layer LayerOf(DataGridViewRow r)
        {
            // Convert.ToString gives an empty string for a null cell, so no layer matches. The
            // name comparison here is case-sensitive.
            string name = Convert.ToString(r.Cells["layer"].Value);
            return _info.Layers.FirstOrDefault(l => l.Name == name);
        }

        private void UpdateRow(DataGridViewRow r)
        {
            var l = LayerOf(r);
            var cell = r.Cells["color"];
            string rgb = l?.Rgb ?? "";
            // Rgb is read as "R;G;B". For example, "255;0;0" paints a red swatch with no text.
            // Anything else clears the colour and shows "default" if a layer is chosen, or nothing
            // for the Inventor default.
            string[] p = rgb.Split(';');
            if (p.Length == 3
                && int.TryParse(p[0], out int R) && int.TryParse(p[1], out int G) && int.TryParse(p[2], out int B))
            {
                cell.Style.BackColor = Color.FromArgb(R, G, B);
                cell.Style.SelectionBackColor = cell.Style.BackColor;
                cell.Value = "";
            }
            else
            {
                cell.Style.BackColor = Color.Empty;
                cell.Style.SelectionBackColor = Color.Empty;
                cell.Value = l == null ? "" : "default";
            }
            r.Cells["has"].Value = l?.Summary ?? "";
        }

        private void Collect()
        {
            // Commits an edit still in progress so that the last selection is the one read below.
            _g.EndEdit();
            foreach (DataGridViewRow r in _g.Rows)
            {
                var l = LayerOf(r);
                // An empty tuple tells the caller to keep Inventor's default for that role.
                Mapping[(string)r.Tag] = l == null ? ("", "") : (l.Name, l.Rgb);
            }
        }
    }
}
