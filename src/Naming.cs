/*
 * Turns a naming template into text or a relative output path for one part row. Expand first
 * handles each [ ... ] block, dropping it when any token inside resolves blank, then resolves the
 * tokens left outside. Resolve maps each token name to a property, parameter, quantity or output
 * file name of the row. Build splits the expanded text on either slash and cleans every piece,
 * while Text only trims. The {Job} token reads the static Job field, so Job needs its value before
 * names are built.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace InvExport;

public static class Naming
{
    public const string TokenHelp =
"""
{FileName}  {PartNumber}  {Description}  {Revision}  {Material}  {Qty} (x job qty)  {UnitQty}  {Job}  {Date}
{Thickness} {ThicknessUnit} (as in the file)  {Thickness_mm}  {Thickness_in}   {Size} {Length} {Width} {FlatUnit}  {Length_mm} …
{Prop:<iProperty>}  {Param:<parameter / iPart column>}
[ ... ]  optional block: removed if any token inside is empty, e.g. {PartNumber}[_{Thickness}{ThicknessUnit}]
\  creates sub folders, e.g. DXF\{Material}\{Thickness}{ThicknessUnit}\{PartNumber}
""";

    public static string Job = "";

    public static string Text(string template, PartRow r) => Expand(template ?? "", r).Trim();

    // Every path component cleaned. A component that comes out empty is dropped.
    public static string Build(string template, PartRow r)
    {
        // A blank or whitespace-only template falls back to {FileName}.
        if (string.IsNullOrWhiteSpace(template)) template = "{FileName}";
        // Splitting happens after expansion, so empty components from blank tokens or dropped
        // blocks vanish: "DXF\{Material}\{PartNumber}" with no material gives "DXF\\A1", which
        // splits to "DXF" and "A1".
        var parts = Expand(template, r).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Clean).Where(p => p != "").ToArray();
        // The fallback can still be empty when the row has neither a member name nor a file name.
        if (parts.Length == 0) return Clean(r.MemberName != "" ? r.MemberName : r.FileNameNoExt);
        return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
    }

    // [ ... ] removes the whole block if any token inside it is empty.
    private static string Expand(string template, PartRow r)
    {
        string ExpandBlock(Match m)
        {
            bool anyEmpty = false;
            // Whitespace-only values also count as empty:
            // "{PartNumber}[_{Thickness}{ThicknessUnit}]" gives "P1_3mm" with thickness 3 mm and
            // just "P1" with no thickness.
            var s = Token.Replace(m.Groups[1].Value, t =>
            {
                string v = Resolve(t.Groups[1].Value, r);
                if (string.IsNullOrWhiteSpace(v)) anyEmpty = true;
                return v;
            });
            return anyEmpty ? "" : s;
        }
        // Blocks are expanded first, so the second pass only sees tokens outside brackets.
        return Token.Replace(Optional.Replace(template, ExpandBlock), t => Resolve(t.Groups[1].Value, r));
    }

    private static string? PathOf(PartRow r, string fmt) => r.OutFiles.TryGetValue(fmt, out var p) ? p : null;

    private static string? FileOf(PartRow r, string fmt)
    {
        var p = PathOf(r, fmt);
        return p == null ? null : Path.GetFileName(p);
    }

    public static string CleanFileName(string s) => Clean(s);

    private static readonly Regex Token = new(@"\{([^{}]+)\}");
    /// <summary>
    /// Nested brackets are not matched as one block: in "[a[b]c]" only "[b]" is a block, and the
    /// outer brackets remain literal text.
    /// </summary>
    private static readonly Regex Optional = new(@"\[([^\[\]]*)\]");

    private static string Resolve(string token, PartRow r)
    {
        var k = token.Trim();

        int c = k.IndexOf(':');
        // A colon at position 0 does not count as a kind separator, and an unknown kind falls
        // through to the switch and the default property lookup with the whole key.
        if (c > 0)
        {
            var kind = k[..c].Trim().ToLowerInvariant();
            var name = k[(c + 1)..].Trim();
            if (kind == "prop") return r.Get(name);
            if (kind == "param")
            {
                // Exact iPart column first, then the model parameter as is, then the first column
                // whose header starts with the name plus a space, case-insensitively, so "Length"
                // matches "Length mm".
                if (r.IPartCols.TryGetValue(name, out var v)) return Collector.StripUnits(v);
                if (r.Params.TryGetValue(name, out var p)) return p;
                var m = r.IPartCols.FirstOrDefault(x => x.Key.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase));
                // A null key means no column matched.
                return m.Key == null ? "" : Collector.StripUnits(m.Value);
            }
        }

        switch (k.ToLowerInvariant())
        {
            case "filename":
                // An iPart member's own name beats the file name, so the members of one
                // factory come out with distinct names.
                if (r.Kind == RowKind.FactoryRow && r.MemberName != "") return r.MemberName;
                return r.FileNameNoExt;
            case "partnumber":
            {
                // No Part Number property: fall back to the iPart member name, then the file name.
                var pn = r.Get("Part Number");
                if (pn != "") return pn;
                return r.MemberName != "" ? r.MemberName : r.FileNameNoExt;
            }
            case "description":  return r.Get("Description");
            case "revision":     return r.Get("Revision Number");
            case "material":     return r.Get("Material");

            case "thickness":    return r.Get("Thickness");
            case "thickness_mm": return r.Get("Thickness_mm");
            case "thickness_in": return r.Get("Thickness_in");

            case "size":
                var fl = r.Get("FlatLength");
                // Blank when the flat length is blank; otherwise length x width, such as
                // "200x150".
                return fl == "" ? "" : r.Get("FlatLength") + "x" + r.Get("FlatWidth");
            case "length":       return r.Get("FlatLength");
            case "width":        return r.Get("FlatWidth");
            case "length_mm":    return r.Get("FlatLength_mm");
            case "length_in":    return r.Get("FlatLength_in");
            case "width_mm":     return r.Get("FlatWidth_mm");
            case "width_in":     return r.Get("FlatWidth_in");
            case "flatstepfile": return FileOf(r, "Flat STEP") ?? "";

            case "qty":
                return r.TotalQty.ToString();
            case "unitqty":
                return r.Qty.ToString();
            case "job":
                return Job ?? "";
            case "date":
                // The local date when the name is built, not when the model changed.
                return DateTime.Now.ToString("yyyy-MM-dd");

            case "type":         return r.TypeText;
            case "vendor":       return r.Get("Vendor");
            case "project":      return r.Get("Project");
            case "title":        return r.Get("Title");
            case "stock":        return r.Get("Stock Number");
            case "member":       return r.MemberName;

            case "folder":       return Path.GetDirectoryName(r.ModelPath) ?? "";
            case "factory":      return Path.GetFileNameWithoutExtension(r.FactoryPath ?? "");
            case "fullpath":     return r.ModelPath;

            case "stepfile":     return FileOf(r, "STEP") ?? "";
            case "dwgfile":      return FileOf(r, "DWG") ?? "";
            // Falls back to the DWG output name when there is no DXF entry.
            case "dxffile":      return FileOf(r, "DXF") ?? FileOf(r, "DWG") ?? "";
            case "pdffile":      return FileOf(r, "PDF") ?? "";
            case "drawingfile":  return Path.GetFileName(r.DrawingPath ?? "");
            case "files":        return string.Join("; ", r.OutputFiles.Select(Path.GetFileName));
            // Where the file actually went, DXF ahead of DWG.
            case "dxfpath":      return PathOf(r, "DXF") ?? PathOf(r, "DWG") ?? "";

            default:
                // Any other token is read as a property name, so "{Cost Center}" returns that
                // property of the row.
                return r.Get(k);
        }
    }

    // Filesystem-safe, keeping punctuation that is legal in a Windows file name.
    private static string Clean(string? s)
    {
        if (s == null) return "";
        var bad = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);
        foreach (var c in s) sb.Append(bad.Contains(c) ? '_' : c);
        // Invalid file-name characters become underscores, then whitespace and trailing dots are
        // removed: " Part.. " becomes "Part", and a run of dots becomes empty.
        return sb.ToString().Trim().TrimEnd('.');
    }
}
