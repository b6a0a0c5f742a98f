/*
 * Indexes .idw and .dwg files under semicolon-separated search folders once, at construction. For
 * a row, Find tries the member name and then the file name, first in folders around the model and
 * then in that index. A .dwg counts only when the Inventor FileManager reports it as an Inventor
 * drawing.
 */
using IOPath = System.IO.Path;

namespace InvExport;

// Finds a prepared .idw for a row. Takes the first hit, nothing smarter.
internal class DrawingFinder
{
    readonly Inventor.Application _app;
    readonly Dictionary<string, string> _index = new(StringComparer.OrdinalIgnoreCase);   // basename -> first .idw

    public DrawingFinder(Inventor.Application app, Settings s)
    {
        _app = app;
        // Blank entries are dropped, and folders that do not exist are skipped.
        var roots = (s.DrawingSearchFolders ?? "").Split(';').Select(x => x.Trim()).Where(x => x != "");
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            var dirs = new Queue<string>([root]);   // folder by folder, so one unreadable folder skips only itself
            while (dirs.Count > 0)
            {
                var dir = dirs.Dequeue();
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir)) dirs.Enqueue(sub);
                    foreach (var f in Directory.EnumerateFiles(dir))
                    {
                        var ext = IOPath.GetExtension(f).ToLowerInvariant();
                        if (ext != ".idw" && ext != ".dwg") continue;
                        var key = IOPath.GetFileNameWithoutExtension(f);
                        // A .dwg only fills an empty slot, while any .idw seen later replaces the
                        // current entry.
                        if (!_index.ContainsKey(key) || ext == ".idw") _index[key] = f;   // prefer idw
                    }
                }
                catch { /* skip unreadable dir */ }
            }
        }
    }

    public string Find(PartRow r)
    {
        var names = new List<string>();
        if (!string.IsNullOrEmpty(r.MemberName)) names.Add(r.MemberName);
        // Factory rows all share the factory's file name, so only their member name is tried.
        if (r.Kind != RowKind.FactoryRow) names.Add(r.FileNameNoExt);

        string dir = IOPath.GetDirectoryName(r.ModelPath) ?? "";
        // The model's own folder, its Drawings and IDW subfolders, and its parent folder. A parent
        // of a drive root is null, which becomes "" and is skipped.
        var near = new[] { dir, IOPath.Combine(dir, "Drawings"), IOPath.Combine(dir, "IDW"),
                           IOPath.GetDirectoryName(dir) ?? "" };

        // A .dwg only counts when it is an Inventor drawing.
        foreach (var name in names)
        {
            foreach (var n in near)
            {
                if (string.IsNullOrEmpty(n)) continue;

                string idwHit = IOPath.Combine(n, name + ".idw");
                if (System.IO.File.Exists(idwHit)) return idwHit;

                string dwgHit = IOPath.Combine(n, name + ".dwg");
                if (System.IO.File.Exists(dwgHit) && IsInvDwg(dwgHit)) return dwgHit;
            }
            // The index is consulted per name only after the nearby folders miss, and an indexed
            // .dwg is still checked.
            if (_index.TryGetValue(name, out var p))
            {
                if (p.EndsWith(".idw", StringComparison.OrdinalIgnoreCase) || IsInvDwg(p))
                    return p;
            }
        }
        return "";
    }

    bool IsInvDwg(string path)
    {
        // Any FileManager failure counts as not an Inventor drawing.
        try { return _app.FileManager.IsInventorDWG(path); } catch { return false; }
    }
}
