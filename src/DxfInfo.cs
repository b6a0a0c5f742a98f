/*
 * Scans an ASCII DXF as pairs of group-code and value lines and gathers its layers, each layer's
 * colour, and how many entities of each kind sit on each layer. It also records the release name
 * from the header and flags for polylines, splines and text. Read drives a small state machine
 * over the SECTION, TABLE and code 0 object markers. Pending layer records and entities are held
 * in locals and written out by flush helpers whenever a new code 0 object starts, and once more at
 * the end. Layer colours come from either a 24-bit true colour or a colour index, which AciToRgb
 * and its helpers turn into "R;G;B".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows.Forms;

namespace InvExport
{
    /// <summary>The layers of a DXF file, with the entities on them and the layer colours.</summary>
    public class DxfInfo
    {
        /// <summary>
        /// Keyed by the $ACADVER header value; a code not listed here leaves AcadVersion empty.
        /// </summary>
        private static readonly Dictionary<string, string> Versions = new Dictionary<string, string>
        {   // AutoCAD version codes to release names
            {"AC1032","2018"},{"AC1027","2013"},{"AC1024","2010"},{"AC1021","2007"},{"AC1018","2004"},
            {"AC1015","2000"},{"AC1009","R12"},{"AC1012","R12"},{"AC1014","2000"}
        };
        public string File;
        public string AcadVersion = "";
        public List<Layer> Layers = new List<Layer>();
        /// <summary>
        /// Set by FlushEntity when it counts an LWPOLYLINE or POLYLINE, a SPLINE, or a TEXT or
        /// MTEXT on any layer.
        /// </summary>
        public bool UsesPolylines, UsesSplines, HasText;

        /// <summary>
        /// Read keeps one object per layer name, found case-insensitively, so the LAYER table
        /// record and the entities naming that layer share it. A layer that only entities refer to
        /// keeps Rgb empty.
        /// </summary>
        public class Layer
        {
            public string Name, Rgb = "";                                    // Rgb = "R;G;B" of the layer's colour
            public Dictionary<string, int> Entities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public int Count { get { return Entities.Values.Sum(); } }
            /// <summary>
            /// Kinds are listed from most to fewest, so {LINE:3, CIRCLE:5} reads "5 circle, 3
            /// line".
            /// </summary>
            public string Summary { get { return Count == 0 ? "empty" : string.Join(", ", Entities.OrderByDescending(e => e.Value).Select(e => e.Value + " " + e.Key.ToLowerInvariant())); } }
        }

        /// <summary>An AutoCAD colour index as an "R;G;B" string.</summary>
        public static string AciToRgb(int i)
        {
            // Example: index 252 picks the third ramp value and gives "132;132;132".
            if (i >= 250 && i <= 255) { var g = Gray(i); return g.R + ";" + g.G + ";" + g.B; }
            if (i > 255) return "255;255;255";
            // Read passes absolute values, so 0 reaches this branch and, matching none of 1-9,
            // falls through to white.
            if (i < 10)
            {                               // 1-9 are the standard colours
                Color k = i == 1 ? Color.FromArgb(255, 0, 0) : i == 2 ? Color.FromArgb(255, 255, 0) : i == 3 ? Color.FromArgb(0, 255, 0)
                        : i == 4 ? Color.FromArgb(0, 255, 255) : i == 5 ? Color.FromArgb(0, 0, 255) : i == 6 ? Color.FromArgb(255, 0, 255)
                        : i == 7 ? Color.FromArgb(255, 255, 255) : i == 8 ? Color.FromArgb(128, 128, 128)
                        : i == 9 ? Color.FromArgb(192, 192, 192) : Color.FromArgb(255, 255, 255);
                return k.R + ";" + k.G + ";" + k.B;
            }
            // Indices 10-249 are computed from hue, saturation and value rather than looked up.
            var c = Aci(i); return c.R + ";" + c.G + ";" + c.B;
        }
        /// <summary>The grey ramp of indices 250-255.</summary>
        private static Color Gray(int i)
        {
            // The index minus 250 selects one of the six ramp entries, so only 250-255 are valid
            // here.
            int[] v = { 51, 91, 132, 173, 214, 255 }; int g = v[i - 250];
            return Color.FromArgb(g, g, g);
        }
        private static Color Aci(int i)
        {
            // Integer division groups indices in tens: index 23 gives 13/10 = 1, a hue of 15
            // degrees, and shade n = 3, so v = 0.8 and s = 0.5.
            double h = ((i - 10) / 10) * 15.0;                          // 24 hues around the wheel
            int n = (i - 10) % 10;                                      // 10 shades per hue
            double[] vs = { 1.0, 1.0, 0.8, 0.8, 0.6, 0.6, 0.5, 0.5, 0.3, 0.3 };
            double v = vs[n];                                           // darker towards the end of the row
            double s = n % 2 == 0 ? 1.0 : 0.5;                          // odd shades are half saturated
            // For index 10 this is h = 0, s = 1, v = 1, which FromHsv turns into 255;0;0.
            return FromHsv(h, s, v);
        }
        private static Color FromHsv(double h, double s, double v)
        {
            // hi is the 60-degree sector of the hue and f the position inside it. Each switch case
            // orders x, p, q and t so one channel rises or falls across that sector. Example h =
            // 15, s = 1, v = 1: hi = 0, f = 0.25, t = 63, p = 0, giving 255;63;0.
            int hi = (int)(h / 60.0) % 6; double f = h / 60.0 - Math.Floor(h / 60.0);
            int x = (int)(v * 255), p = (int)(v * (1 - s) * 255), q = (int)(v * (1 - f * s) * 255), t = (int)(v * (1 - (1 - f) * s) * 255);
            switch (hi) { case 0: return Color.FromArgb(x, t, p); case 1: return Color.FromArgb(q, x, p); case 2: return Color.FromArgb(p, x, t); case 3: return Color.FromArgb(p, q, x); case 4: return Color.FromArgb(t, p, x); default: return Color.FromArgb(x, p, q); }
        }

        /// <summary>Reads the layers of an ASCII DXF: their colours and the entity counts per layer.</summary>
        public static DxfInfo Read(string path)
        {
            string[] lines;
            // The sharing flags let the file be read while another program still has it open for
            // writing or deleting.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Only enough bytes to hold the binary DXF signature are read; n can be smaller
                // for a tiny file, and the check still works on what was read.
                byte[] hdr = new byte[22]; int n = fs.Read(hdr, 0, hdr.Length);
                if (Encoding.ASCII.GetString(hdr, 0, n).StartsWith("AutoCAD Binary DXF"))
                    throw new FriendlyException("This is a binary DXF.", "Save it as an ASCII DXF in your CAD / CAM (DXF R12–2018 ASCII) and import that file.");
                // Rewinds so the StreamReader sees the whole file, including the bytes already
                // read for the signature check.
                fs.Position = 0;
                // Splitting on both CRLF and LF gives one entry per line. The loop below treats
                // each even entry as a group code and the next entry as its value.
                using (var r = new StreamReader(fs, Encoding.Default)) lines = r.ReadToEnd().Split(new[]{"\r\n","\n"}, StringSplitOptions.None);
            }
            var info = new DxfInfo { File = path };
            var byName = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);
            // section and table hold "?" right after a SECTION or TABLE marker until the code 2
            // name arrives. aci uses int.MinValue to mean that no colour index has been seen.
            string section = "", table = "", entity = null, entLayer = null; Layer curLayer = null; int aci = int.MinValue; string trueColor = null;
            Layer GetOrAddLayer(string name) { Layer lay; if (!byName.TryGetValue(name, out lay)) { lay = new Layer { Name = name }; byName[name] = lay; info.Layers.Add(lay); } return lay; }
            // A true colour wins over the index, and the index's sign is dropped before
            // conversion. The pending layer state is then reset for the next record.
            void FlushLayer() { if (curLayer == null) return; if (trueColor != null) curLayer.Rgb = trueColor; else if (aci != int.MinValue) curLayer.Rgb = AciToRgb(Math.Abs(aci)); curLayer = null; aci = int.MinValue; trueColor = null; }
            // An entity without a layer code, or with an empty one, is counted on layer "0".
            void FlushEntity() { if (entity == null) return; var lay = GetOrAddLayer(string.IsNullOrEmpty(entLayer) ? "0" : entLayer); int c; lay.Entities[entity] = lay.Entities.TryGetValue(entity, out c) ? c + 1 : 1;
                if (entity == "LWPOLYLINE" || entity == "POLYLINE") info.UsesPolylines = true; if (entity == "SPLINE") info.UsesSplines = true; if (entity == "TEXT" || entity == "MTEXT") info.HasText = true; entity = null; entLayer = null; }
            // The condition k + 1 < lines.Length stops before an unpaired last line, such as the
            // empty entry a trailing newline leaves.
            for (int k = 0; k + 1 < lines.Length; k += 2)
            {
                // The branches below are tried in order. The $ACADVER header variable takes its
                // value from k + 3, the value line of the following pair.
                string code = lines[k].Trim(), val = lines[k + 1].Trim();
                if (code == "0")
                {
                    // Every code 0 ends the previous object, so any pending entity or layer record
                    // is written out before the new marker is interpreted.
                    if (section == "ENTITIES" || section == "BLOCKS") FlushEntity();
                    if (table == "LAYER") FlushLayer();
                    // VERTEX and SEQEND are not counted, so a POLYLINE counts once. Their code 0
                    // still flushes the polyline, and their own layer codes are ignored because
                    // entity is null by then.
                    if (val == "SECTION") { section = "?"; }
                    else if (val == "ENDSEC") { section = ""; }
                    else if (val == "TABLE") { table = "?"; }
                    else if (val == "ENDTAB") { table = ""; }
                    else if (table == "LAYER" && val == "LAYER") { curLayer = new Layer(); }
                    else if (section == "ENTITIES" && val != "SEQEND" && val != "VERTEX") { entity = val; }
                }
                else if (section == "?" && code == "2") section = val;
                else if (table == "?" && code == "2") table = val;
                else if (section == "HEADER" && code == "9" && val == "$ACADVER" && k + 3 < lines.Length)
                    info.AcadVersion = Versions.TryGetValue(lines[k + 3].Trim(), out string release) ? release : "";
                else if (curLayer != null)
                {
                    // The placeholder made at the LAYER marker is swapped for the named layer, so
                    // codes 62 and 420 that follow apply to the shared object. Example: a 420
                    // value of 16711680 becomes 255;0;0.
                    if (code == "2") { var lay = GetOrAddLayer(val); lay.Rgb = curLayer.Rgb; curLayer = lay; }
                    else if (code == "62" && int.TryParse(val, out int v)) aci = v;
                    else if (code == "420" && int.TryParse(val, out int rgb)) trueColor = ((rgb >> 16) & 255) + ";" + ((rgb >> 8) & 255) + ";" + (rgb & 255);
                }
                else if (entity != null && code == "8") entLayer = val;
            }
            // Writes out whatever entity or layer record was still pending when the lines ran out.
            FlushEntity(); FlushLayer();
            // Layer 0 is removed only when nothing was counted on it.
            info.Layers.RemoveAll(l => l.Name == "0" && l.Count == 0);                   // empty default layer
            // Layer names starting with an asterisk are dropped whatever they hold.
            info.Layers.RemoveAll(l => l.Name.StartsWith("*"));
            if (info.Layers.Count == 0) throw new FriendlyException("No layers found in this DXF.", "Pick a DXF that was used for cutting (with the contours on their layers).");
            return info;
        }
    }
}
