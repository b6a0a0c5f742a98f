using System.Text.Json;

namespace InvExport;

// The quantities the tree lets you put in, kept per job root and per position in the tree.
public class QtyStore
{
    public string Root { get; set; } = "";
    // Parent key + "|" + node key for tree nodes; model path, or for iPart members
    // model path + "#" + member name, for flat rows.
    public Dictionary<string, int> Tree { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> Flat { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int Sets { get; set; }
    // When the quantities were last saved.
    public DateTime Changed { get; set; }

    // One file per job root: the quantities belong to one assembly.
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InvExport", "qty");

    private static string FileFor(string root)
    {
        using var sh = System.Security.Cryptography.SHA1.Create();
        // The root is lowercased before hashing, so paths that differ only in case share one file.
        // This matches the case-insensitive keys.
        var h = sh.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()));
        return Path.Combine(Dir,
            Path.GetFileNameWithoutExtension(root) + "_" + BitConverter.ToString(h, 0, 6).Replace("-", "") + ".json");
    }

    public static string Key(PartRow r)
        => r.Kind == RowKind.FactoryRow ? r.ModelPath + "#" + r.MemberName : r.ModelPath;

    /// <summary>
    /// Needs a parent; a node without one throws here.
    /// </summary>
    public static string Key(TreeNode n) => Key(n.Parent!.Row) + "|" + Key(n.Row);

    public static QtyStore Load(string root)
    {
        try
        {
            var f = FileFor(root);
            if (File.Exists(f))
            {
                var s = JsonSerializer.Deserialize<QtyStore>(File.ReadAllText(f));
                if (s != null)
                {
                    // The deserializer builds dictionaries with the default comparer, so they are
                    // rebuilt to be case-insensitive.
                    s.Tree = new(s.Tree ?? new(), StringComparer.OrdinalIgnoreCase);
                    s.Flat = new(s.Flat ?? new(), StringComparer.OrdinalIgnoreCase);
                    return s;
                }
            }
        }
        catch { }
        // A missing, unreadable or malformed file gives an empty store for this root.
        return new QtyStore { Root = root };
    }

    public bool IsEmpty => Tree.Count == 0 && Flat.Count == 0 && Sets == 0;

    public void Save()
    {
        try
        {
            var f = FileFor(Root);
            // Nothing to remember any more: do not write a blank file, and remove an earlier one.
            if (IsEmpty) { if (File.Exists(f)) File.Delete(f); return; }
            Directory.CreateDirectory(Dir);
            // Set only when the file is actually written.
            Changed = DateTime.Now;
            File.WriteAllText(f, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    // Applies the saved quantities to a fresh collection; returns how many were applied.
    public int ApplyTo(CollectResult data)
    {
        int n = 0;
        if (data.Root != null)
        {
            foreach (var node in data.Root.Descendants())
            {
                // A negative value means the model quantity is not yet recorded. It is captured
                // before a saved value overwrites QtyInParent.
                if (node.ModelQty < 0) node.ModelQty = node.QtyInParent;
                if (Tree.TryGetValue(Key(node), out var q))
                {
                    node.QtyInParent = q;
                    node.QtyEdited = true;
                    n++;
                }
            }
            // Totals are recomputed from the edited tree before the flat overrides are applied.
            Collector.ComputeTotals(data.Root, data);
        }
        foreach (var r in data.Rows)
            if (Flat.TryGetValue(Key(r), out var q))
            {
                r.QtyOverride = q;
                n++;
            }
        return n;
    }
}
