// Stands in for Inventor's STEP and PDF translator add-ins and the flat pattern's DataIO DXF/DWG writer: plain text files built from the arguments.
using System.Globalization;
using System.Text;

namespace Inventor;

/// <summary>
/// Writes the translator outputs as plain text built only from the values passed in: a STEP file
/// with product structure and at most one block, a PDF of text lines, and a DXF of a rectangle with
/// evenly spaced bend lines and centred texts.
/// </summary>
internal static class StepFile
{
    /// <summary>Writes an ISO-10303-21 file: a PRODUCT for the part, one per component (used by the part), and a BLOCK for a flat body.</summary>
    public static void Write(string path, int protocol, string partNumber, string description, IList<string> components, double[] flatBody)
    {
        string schema = protocol switch
        {
            2 => "CONFIG_CONTROL_DESIGN",
            5 => "AP242_MANAGED_MODEL_BASED_3D_ENGINEERING_MIM_LF",
            _ => "AUTOMOTIVE_DESIGN",
        };
        var sb = new StringBuilder();
        void L(string s) => sb.Append(s).Append('\n');
        L("ISO-10303-21;");
        L("HEADER;");
        L($"FILE_DESCRIPTION(('{S(description)}'),'2;1');");
        L($"FILE_NAME('{S(Path.GetFileName(path))}','{DateTime.Now:yyyy-MM-ddTHH:mm:ss}',(''),(''),'Autodesk Inventor','Autodesk Inventor','');");
        L($"FILE_SCHEMA(('{schema}'));");
        L("ENDSEC;");
        L("DATA;");
        L("#1=APPLICATION_CONTEXT('mechanical design');");
        L("#2=PRODUCT_CONTEXT('',#1,'mechanical');");
        L("#3=PRODUCT_DEFINITION_CONTEXT('part definition',#1,'design');");
        L($"#4=PRODUCT('{S(partNumber)}','{S(partNumber)}','{S(description)}',(#2));");
        L("#5=PRODUCT_DEFINITION_FORMATION('','',#4);");
        L("#6=PRODUCT_DEFINITION('design','',#5,#3);");
        int n = 7, i = 0;
        // Every component is linked straight under the top product, so sub-assembly nesting is not
        // kept as it is in Inventor's output.
        foreach (var c in components ?? Array.Empty<string>())
        {
            i++;
            L($"#{n}=PRODUCT('{S(c)}','{S(c)}','',(#2));");
            L($"#{n + 1}=PRODUCT_DEFINITION_FORMATION('','',#{n});");
            L($"#{n + 2}=PRODUCT_DEFINITION('design','',#{n + 1},#3);");
            L($"#{n + 3}=NEXT_ASSEMBLY_USAGE_OCCURRENCE('{i}','{S(c)}','',#6,#{n + 2},$);");
            n += 4;
        }
        // The block stands for the whole part; unlike Inventor's STEP output, no faces or edges of
        // the model are written.
        if (flatBody != null && flatBody.Length >= 3)
        {
            L($"#{n}=CARTESIAN_POINT('',(0.,0.,0.));");
            L($"#{n + 1}=AXIS2_PLACEMENT_3D('',#{n},$,$);");
            L($"#{n + 2}=BLOCK('flat',#{n + 1},{R(flatBody[0] * 10)},{R(flatBody[1] * 10)},{R(flatBody[2] * 10)});");
        }
        L("ENDSEC;");
        L("END-ISO-10303-21;");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>A Part 21 string body: ' and \ doubled, non-ASCII as \X2\hhhh\X0\.</summary>
    private static string S(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in s ?? "")
        {
            if (ch == '\'') sb.Append("''");
            else if (ch == '\\') sb.Append("\\\\");
            else if (ch < 32 || ch > 126) sb.Append("\\X2\\").Append(((int)ch).ToString("X4")).Append("\\X0\\");
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    private static string R(double v) => v.ToString("0.0#########", CultureInfo.InvariantCulture);
}

internal static class PdfFile
{
    /// <summary>Writes a PDF 1.4 with one A4 landscape page per entry, its lines set in Helvetica.</summary>
    public static void Write(string path, IList<string[]> pages)
    {
        var list = pages != null && pages.Count > 0 ? pages : new List<string[]> { Array.Empty<string>() };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();                                      // byte offset of object i+1 (all text is ASCII)
        void Obj(string body) { offsets.Add(sb.Length); sb.Append(offsets.Count).Append(" 0 obj\n").Append(body).Append("\nendobj\n"); }

        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        var kids = string.Join(" ", Enumerable.Range(0, list.Count).Select(p => $"{4 + 2 * p} 0 R"));
        Obj($"<< /Type /Pages /Kids [{kids}] /Count {list.Count} >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        // Each page shows only its text lines, where Inventor's PDF draws the sheet's views,
        // borders and title block.
        foreach (var page in list)
        {
            var lines = page ?? Array.Empty<string>();
            double size = Math.Max(4, Math.Min(10, 515.0 / Math.Max(1, lines.Length) / 1.2)), lead = size * 1.2;
            var text = new StringBuilder($"BT /F1 {F(size)} Tf {F(lead)} TL 40 {F(555 - size)} Td\n");
            foreach (var line in lines) text.Append('(').Append(Esc(line)).Append(") Tj T*\n");
            text.Append("ET");
            int me = offsets.Count + 1;
            Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents {me + 1} 0 R >>");
            Obj($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
        }
        int xref = sb.Length;
        sb.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n \n");
        sb.Append($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes(sb.ToString()));
    }

    private static string Esc(string s)
    {
        var sb = new StringBuilder();
        foreach (char ch in s ?? "")
        {
            if (ch == '(' || ch == ')' || ch == '\\') sb.Append('\\').Append(ch);
            else if (ch == '\t') sb.Append(' ');
            else sb.Append(ch < 32 || ch > 126 ? '?' : ch);
        }
        return sb.ToString();
    }

    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

internal static class DxfFile
{
    /// <summary>Writes an ASCII DXF of a flat pattern: outline, bend lines and texts on the layers the option string names.</summary>
    public static void Write(string path, string options, string units, double lengthCm, double widthCm, int bends, IList<string> texts)
    {
        // "FLAT PATTERN DXF?Key=Value&Key=Value…" (a custom string may lack the prefix)
        string query = options ?? "";
        int q = query.IndexOf('?');
        if (q >= 0) query = query.Substring(q + 1);
        var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var part in query.Split('&'))
        {
            int eq = part.IndexOf('=');
            if (eq <= 0) continue;
            string k = part.Substring(0, eq).Trim(), v = part.Substring(eq + 1).Trim();
            if (!opt.ContainsKey(k)) order.Add(k);
            opt[k] = v;
        }
        string Opt(string k) => opt.TryGetValue(k, out var v) && v.Length > 0 ? v : null;
        var invisible = new HashSet<string>((Opt("InvisibleLayers") ?? "").Split(';').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);

        string ver = (Opt("AcadVersion") ?? "").ToUpperInvariant() switch
        {
            "2013" => "AC1027", "2010" => "AC1024", "2007" => "AC1021", "2004" => "AC1018",
            "2000" => "AC1015", "R12" => "AC1009", _ => "AC1032",
        };
        bool r12 = ver == "AC1009";
        (int code, double f) u = (units ?? "mm").Trim().ToLowerInvariant() switch
        {
            "cm" => (5, 1.0), "m" => (6, 0.01), "in" => (1, 1 / 2.54), "ft" => (2, 1 / 30.48), _ => (4, 10.0),
        };
        double len = lengthCm * u.f, wid = widthCm * u.f;

        // Layers: each "<Key>Layer" the options name, plus the defaults of those drawn on.
        var layers = new List<(string name, string color)>();
        void AddLayer(string name, string color)
        {
            if (name != null && !layers.Any(l => string.Equals(l.name, name, StringComparison.OrdinalIgnoreCase))) layers.Add((name, color));
        }
        AddLayer("0", null);
        foreach (var k in order.Where(k => k.EndsWith("Layer", StringComparison.OrdinalIgnoreCase)))
            AddLayer(Opt(k), Opt(k + "Color"));
        string outer = Opt("OuterProfileLayer") ?? "IV_OUTER_PROFILE";
        string bend = Opt("BendLayer") ?? "IV_BEND";
        string textLayer = Opt("UnconsumedSketchesLayer") ?? "IV_UNCONSUMED_SKETCHES";
        // Only IV_BEND and IV_UNCONSUMED_SKETCHES are looked up in InvisibleLayers and the outer
        // profile is always drawn, where Inventor can hide any of its layers.
        bool drawBends = bends > 0 && !invisible.Contains("IV_BEND");
        var shown = (texts ?? Array.Empty<string>()).Where(t => !string.IsNullOrEmpty(t)).ToList();
        if (invisible.Contains("IV_UNCONSUMED_SKETCHES")) shown.Clear();
        AddLayer(outer, Opt("OuterProfileLayerColor"));
        if (drawBends) AddLayer(bend, Opt("BendLayerColor"));
        if (shown.Count > 0) AddLayer(textLayer, Opt("UnconsumedSketchesLayerColor"));

        var sb = new StringBuilder();
        void G(int code, object value) => sb.Append(code).Append('\n').Append(Clean(value)).Append('\n');
        void P(int code, double x, double y) { G(code, x); G(code + 10, y); G(code + 20, 0.0); }

        G(0, "SECTION"); G(2, "HEADER");
        G(9, "$ACADVER"); G(1, ver);
        G(9, "$INSUNITS"); G(70, u.code);
        G(9, "$EXTMIN"); P(10, 0, 0);
        G(9, "$EXTMAX"); P(10, len, wid);
        G(0, "ENDSEC");

        G(0, "SECTION"); G(2, "TABLES");
        G(0, "TABLE"); G(2, "LAYER"); G(70, layers.Count);
        foreach (var (name, color) in layers)
        {
            int[] rgb = ParseRgb(color);
            G(0, "LAYER"); G(2, name); G(70, 0);
            G(62, rgb == null ? 7 : NearestAci(rgb));
            if (rgb != null && !r12) G(420, rgb[0] * 65536 + rgb[1] * 256 + rgb[2]);
            G(6, "CONTINUOUS");
        }
        G(0, "ENDTAB");
        G(0, "ENDSEC");

        G(0, "SECTION"); G(2, "ENTITIES");
        // The outline is always a rectangle of the flat size, where Inventor writes the flat
        // pattern's real edges, holes and cutouts.
        double[][] corners = { new[] { 0, 0.0 }, new[] { len, 0 }, new[] { len, wid }, new[] { 0, wid } };
        bool merge = string.Equals(Opt("MergeProfilesIntoPolyline"), "True", StringComparison.OrdinalIgnoreCase);
        if (merge && !r12)
        {
            G(0, "LWPOLYLINE"); G(8, outer); G(90, 4); G(70, 1);
            foreach (var c in corners) { G(10, c[0]); G(20, c[1]); }
        }
        else if (merge)
        {
            G(0, "POLYLINE"); G(8, outer); G(66, 1); P(10, 0, 0); G(70, 1);
            foreach (var c in corners) { G(0, "VERTEX"); G(8, outer); P(10, c[0], c[1]); }
            G(0, "SEQEND"); G(8, outer);
        }
        else
        {
            for (int i = 0; i < 4; i++)
            {
                var a = corners[i]; var b = corners[(i + 1) % 4];
                G(0, "LINE"); G(8, outer); P(10, a[0], a[1]); P(11, b[0], b[1]);
            }
        }
        if (drawBends)
            for (int i = 1; i <= bends; i++)
            {
                // Bend lines are spaced evenly along the length, not placed where the part's bends
                // lie as in Inventor.
                double x = len * i / (bends + 1);
                G(0, "LINE"); G(8, bend); P(10, x, 0); P(11, x, wid);
            }
        if (shown.Count > 0)
        {
            int longest = shown.Max(t => t.Length);
            double h = Math.Min(wid / (shown.Count * 1.5 + 1), len * 0.8 / Math.Max(1, longest));
            if (h <= 0) h = 1;
            for (int i = 0; i < shown.Count; i++)
            {
                // Texts are stacked at the pattern's centre with a height fitted to it, because no
                // sketch position or justification reaches this writer.
                double y = wid / 2 + ((shown.Count - 1) / 2.0 - i) * h * 1.5;
                G(0, "TEXT"); G(8, textLayer); P(10, len / 2, y); G(40, h); G(1, shown[i]);
                G(72, 1); P(11, len / 2, y); G(73, 2);
            }
        }
        G(0, "ENDSEC");
        G(0, "EOF");
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>A group value on one line: numbers invariant, line breaks flattened.</summary>
    private static string Clean(object v) => v is double d
        ? d.ToString("0.0#########", CultureInfo.InvariantCulture)
        : Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\r", " ").Replace("\n", " ");

    private static int[] ParseRgb(string s)
    {
        var p = (s ?? "").Split(';', ',').Select(x => int.TryParse(x.Trim(), out int n) ? n : -1).ToArray();
        return p.Length == 3 && p.All(n => n >= 0 && n <= 255) ? p : null;
    }

    /// <summary>The AutoCAD colour index closest to an RGB colour.</summary>
    private static int NearestAci(int[] rgb)
    {
        int best = 7, bestD = int.MaxValue;
        for (int i = 1; i <= 255; i++)
        {
            var c = AciRgb(i);
            int d = (c[0] - rgb[0]) * (c[0] - rgb[0]) + (c[1] - rgb[1]) * (c[1] - rgb[1]) + (c[2] - rgb[2]) * (c[2] - rgb[2]);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>The ACI palette: 1-9 standard colours, 10-249 24 hues × 10 shades, 250-255 greys.</summary>
    private static int[] AciRgb(int i)
    {
        if (i < 10)
            return i switch
            {
                1 => new[] { 255, 0, 0 }, 2 => new[] { 255, 255, 0 }, 3 => new[] { 0, 255, 0 }, 4 => new[] { 0, 255, 255 },
                5 => new[] { 0, 0, 255 }, 6 => new[] { 255, 0, 255 }, 8 => new[] { 128, 128, 128 }, 9 => new[] { 192, 192, 192 },
                _ => new[] { 255, 255, 255 },
            };
        if (i >= 250) { int g = new[] { 51, 91, 132, 173, 214, 255 }[i - 250]; return new[] { g, g, g }; }
        double h = (i - 10) / 10 * 15.0, v = new[] { 1.0, 1.0, 0.8, 0.8, 0.6, 0.6, 0.5, 0.5, 0.3, 0.3 }[(i - 10) % 10];
        double s = (i - 10) % 2 == 0 ? 1.0 : 0.5, f = h / 60 - Math.Floor(h / 60);
        int x = (int)(v * 255), p = (int)(v * (1 - s) * 255), q = (int)(v * (1 - f * s) * 255), t = (int)(v * (1 - (1 - f) * s) * 255);
        return ((int)(h / 60) % 6) switch
        {
            0 => new[] { x, t, p }, 1 => new[] { q, x, p }, 2 => new[] { p, x, t },
            3 => new[] { p, q, x }, 4 => new[] { t, p, x }, _ => new[] { x, p, q },
        };
    }
}
