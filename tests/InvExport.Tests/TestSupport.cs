using System.Reflection;
using System.Runtime.InteropServices;
using InvExport;

// Windows Forms under Mono draws text from one thread only, and the tests share Application.OpenForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InvExport.Tests;

// What every test shares: a private application-data folder, model files in a temp folder,
// the add-in's private members, and a user who answers the modal dialogs.
public static class TestEnv
{
    // Settings, remembered quantities and the licence live under ApplicationData ($XDG_CONFIG_HOME under Mono).
    public static readonly string AppData = NewFolder();

    /// <summary>
    /// A static constructor runs before any member of TestEnv is used. That is why Init's empty
    /// body is enough to set the variable.
    /// </summary>
    static TestEnv() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);

    // Points the add-in at the test's own application-data folder; call first in every test class.
    public static void Init() { }

    public static string NewFolder()
    {
        // Eight hex characters of a GUID keep names short while still making clashes between runs
        // unlikely.
        var d = Path.Combine(Path.GetTempPath(), "iet-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    // A copy of stubs/samples in a temp folder.
    public static string Samples()
    {
        var src = Path.Combine(RepoRoot, "stubs", "samples");
        var dst = NewFolder();
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            // The path is made relative to src; the + 1 skips the separator. Subfolders are
            // recreated under dst.
            var to = Path.Combine(dst, f.Substring(src.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        return dst;
    }

    // Writes one model file (JSON) and hands back its full path.
    public static string Model(string folder, string name, string json)
    {
        var p = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, json);
        return p;
    }

    public static string RepoRoot
    {
        get
        {
            var d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "InvExport.slnx"))) d = Path.GetDirectoryName(d)!;
            return d;
        }
    }

    // Inventor's main frame: the add-in's window is owned by it.
    static readonly Form Frame = new() { ShowInTaskbar = false };

    // Inventor with the model opened as its active document.
    public static Inventor.Application Inventor(string? activePath = null)
    {
        Init();
        // Reading Handle creates the frame's window, giving the add-in a real owner for its form.
        var app = new Inventor.Application { MainFrameHWND = (int)Frame.Handle };
        if (activePath != null) app.Documents.Open(activePath, true);
        return app;
    }

    // The main window as the add-in opens it, shown and loaded from the active document.
    public static MainForm Window(Inventor.Application app, Settings? s = null)
    {
        (s ?? new Settings()).Save();
        var form = new MainForm(app);
        form.Show();
        form.LoadActiveDocument();
        return form;
    }

    // Types into a cell as the user does: the cell made current and its edit started (as a
    // double-click or a keystroke starts it), the text typed into the edit box, the edit ended.
    public static void Type(DataGridViewCell cell, string value)
    {
        var grid = cell.DataGridView!;
        grid.CurrentCell = cell;
        // Fails with a message when the cell is read-only instead of typing into nothing.
        Assert.True(grid.BeginEdit(true), "the cell can't be edited");
        grid.EditingControl!.Text = value;
        grid.EndEdit();
    }

    // Runs the action with a folder that it can't read, as root too: the folder gets mode 000 and this
    // thread drops CAP_DAC_OVERRIDE and CAP_DAC_READ_SEARCH meanwhile (Linux keeps capabilities per thread).
    public static void Unreadable(string folder, Action action)
    {
        var header = new CapHeader { Version = 0x20080522 };
        var caps = new CapData[2];
        capget(ref header, caps);
        var effective = caps[0].Effective;
        // Clears the two bits for the capabilities named above, in the effective set only. The
        // permitted set is kept so capset can raise them again in finally.
        caps[0].Effective &= ~6u;
        chmod(folder, 0);
        capset(ref header, caps);
        try { action(); }
        finally { caps[0].Effective = effective; capset(ref header, caps); chmod(folder, 0x1ED); }
    }

    struct CapHeader { public uint Version; public int Pid; }
    struct CapData { public uint Effective, Permitted, Inheritable; }
    [DllImport("libc")] static extern int capget(ref CapHeader header, [Out] CapData[] caps);
    [DllImport("libc")] static extern int capset(ref CapHeader header, CapData[] caps);
    [DllImport("libc")] static extern int chmod(string path, uint mode);
}

// The add-in's private members, as the window's own handlers reach them.
public static class Priv
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static object? Call(object target, string name, params object?[] args)
    {
        var t = target as Type ?? target.GetType();
        // Takes the first method with this name and argument count; overloads with the same count
        // aren't told apart.
        var m = t.GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == args.Length);
        try { return m.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    public static T Get<T>(object target, string name)
    {
        var t = target.GetType();
        var f = t.GetField(name, All);
        // Fields are tried before properties; a name that is neither throws
        // NullReferenceException.
        return (T)(f != null ? f.GetValue(target) : t.GetProperty(name, All)!.GetValue(target))!;
    }

    public static void Set(object target, string name, object? value) => target.GetType().GetField(name, All)!.SetValue(target, value);
}

// Answers each modal dialog the way a user would; records the text of every dialog it saw.
public sealed class User : IDisposable
{
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so it fires inside the message loop that
    /// ShowDialog runs.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    readonly HashSet<Form> _seen = new();
    readonly Func<Form, bool> _answer;
    public readonly List<string> Said = new();

    // answer: act on the dialog (click a button, set a field); return false to leave it open for now.
    public User(Func<Form, bool> answer)
    {
        _answer = answer;
        _timer.Tick += (_, _) =>
        {
            // ToList copies the forms first, because answering one closes it and changes
            // OpenForms. A dialog answered with false stays unseen and is tried again next tick.
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !_seen.Contains(f)).ToList())
            {
                // Recorded on every tick until the dialog is answered, so one dialog can appear in
                // Said more than once.
                Said.Add(string.Join(" | ", Texts(f)));
                if (_answer(f)) _seen.Add(f);
            }
        };
        _timer.Start();
    }

    // Clicks the button with this text (the first one that starts with it).
    public static bool Click(Form f, string text)
    {
        var b = Controls(f).OfType<Button>().FirstOrDefault(x => x.Text.StartsWith(text, StringComparison.Ordinal));
        if (b == null) return false;
        b.PerformClick();
        return true;
    }

    // Closes the dialog as Cancel / the window's X would.
    public static bool Cancel(Form f) { f.DialogResult = DialogResult.Cancel; return true; }

    /// <summary>
    /// Walks the whole control tree depth first, each parent before its children.
    /// </summary>
    public static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

    static IEnumerable<string> Texts(Form f) => new[] { f.Text }.Concat(Controls(f).OfType<Label>().Select(l => l.Text)).Where(t => !string.IsNullOrEmpty(t));

    public void Dispose() => _timer.Dispose();
}
