/*
 * Turns a {token} name template into an ordered list of parts that the user edits, then writes the
 * list back out as a template. The constructor builds the layout and then calls Parse, which
 * splits the incoming template into Part entries and picks the separator used most often.
 * FillRight lists the properties that match the search box. After every edit, Changed refreshes
 * the parts list and calls Build to show the template and a preview from Naming.Build. Build is
 * the inverse of Parse: it puts the separator between parts and wraps optional token parts in
 * brackets with their leading separator inside, and OK stores its output in Result.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace InvExport;

/// <summary>
/// Visual file-name construction kit. Left: the parts currently making up the name
/// (reorder, drop, add fixed text, make a part optional - with a live preview).
/// Right: every property of the active document with its current value.
/// The result is the same {token} template Naming understands, so manual
/// {Unit} tokens still work everywhere.
/// </summary>
internal class NameBuilderDialog : Form
{
    /// <summary>
    /// The model for the left list; the list's items are these same Part objects, re-added by
    /// Changed after every edit.
    /// </summary>
    private readonly List<Part> _parts = new();
    private readonly List<TokenInfo> _tokens;
    /// <summary>
    /// May be null, in which case property values read as empty and the preview shows a hint
    /// instead of a name.
    /// </summary>
    private readonly PartRow? _sample;
    /// <summary>
    /// Appended only to the preview text and never written into the template.
    /// </summary>
    private readonly string _ext;
    private readonly ListBox _left = new(), _right = new();
    private readonly TextBox _search = new() { PlaceholderText = "Search properties…" };
    private readonly ComboBox _sep = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly CheckBox _opt = new() { Text = "Skip this part when it is empty", AutoSize = true };
    private readonly Label _preview = new() { AutoSize = false, Height = 26, ForeColor = Ui.Accent, Font = Ui.BodyBold };
    private readonly Label _tpl = new() { AutoSize = false, Height = 20, ForeColor = Ui.TextMuted, Font = Ui.Mono };
    /// <summary>
    /// Set while a selection change pushes the part's Optional flag into the checkbox, so
    /// CheckedChanged does not write that value back and re-render.
    /// </summary>
    private bool _sync;

    /// <summary>
    /// defaultSep is used only when the template contains no separator characters at all.
    /// </summary>
    public NameBuilderDialog(string title, string template, List<TokenInfo> tokens, PartRow? sample, string ext, string defaultSep = "_")
    {
        _tokens = tokens; _sample = sample; _ext = ext ?? "";
        Text = title;
        Load += (_, _) => Ui.ApplyTheme(this);
        Font = Ui.Body; BackColor = Ui.Surface;
        Width = 820; Height = 600; MinimumSize = new Size(700, 480);
        StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ShowInTaskbar = false;

        // ---- left: parts in the name ----
        var cardL = Ui.CardPanel("Name parts (in order)", out var innerL);
        _left.Dock = DockStyle.Fill; _left.BorderStyle = BorderStyle.None; _left.IntegralHeight = false;
        _left.DrawMode = DrawMode.OwnerDrawFixed; _left.ItemHeight = 26;
        _left.DrawItem += DrawLeft;
        _left.SelectedIndexChanged += (_, _) =>
        {
            _sync = true;
            _opt.Enabled = Sel() >= 0;
            _opt.Checked = Sel() >= 0 && _parts[Sel()].Optional;
            _sync = false;
        };
        _left.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) Remove(); };
        // Passing keep keeps the same part selected after Changed clears and refills the list.
        _opt.CheckedChanged += (_, _) => { if (_sync || Sel() < 0) return; _parts[Sel()].Optional = _opt.Checked; Changed(keep: Sel()); };
        _opt.Dock = DockStyle.Bottom;
        innerL.Controls.Add(_left); innerL.Controls.Add(_opt);

        // ---- middle: arrow buttons (top aligned with the search box, same height) ----
        var mid = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill, Padding = new Padding(4, 40, 4, 0), WrapContents = false };
        Button B(string text, string tip, Action a, bool primary = false)
        {
            var b = primary ? Ui.PrimaryButton(text, 96, 32) : Ui.SecondaryButton(text, 96);
            b.Height = 32; b.Margin = new Padding(0, 0, 0, 6);
            b.Click += (_, _) => a();
            var tt = new ToolTip();
            // Each button gets its own ToolTip, which is disposed together with the button.
            b.Disposed += (_, _) => tt.Dispose();   // goes with the dialog
            tt.SetToolTip(b, tip);
            mid.Controls.Add(b); return b;
        }
        B("← Add", "Add the selected property to the name (or double-click it)", AddSelected, true);
        B("✕ Remove", "Remove the selected name part (Del)", Remove);
        B("▲ Up", "Move up", () => MoveSel(-1));
        B("▼ Down", "Move down", () => MoveSel(1));
        B("+ Text…", "Add fixed text, e.g. FLAT or REV", AddText);
        B("Clear", "Remove all parts", () => { _parts.Clear(); Changed(); });

        // ---- right: properties ----
        var cardR = Ui.CardPanel("Properties", out var innerR);
        _search.Dock = DockStyle.Top;
        _search.TextChanged += (_, _) => FillRight();
        // Marks Enter as an input key so KeyDown receives it and adds a property, instead of the
        // AcceptButton closing the dialog.
        _search.PreviewKeyDown += (_, e) => e.IsInputKey |= e.KeyCode == Keys.Enter;   // past the AcceptButton to KeyDown
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { AddSelected(); e.SuppressKeyPress = true; }
            // Down arrow moves focus from the search box into the property list so the user can
            // pick with the keyboard.
            if (e.KeyCode == Keys.Down) _right.Focus();
        };
        _right.Dock = DockStyle.Fill; _right.BorderStyle = BorderStyle.None; _right.IntegralHeight = false;
        _right.DrawMode = DrawMode.OwnerDrawFixed; _right.ItemHeight = 24;
        _right.DrawItem += DrawRight;
        _right.DoubleClick += (_, _) => AddSelected();
        _right.PreviewKeyDown += (_, e) => e.IsInputKey |= e.KeyCode == Keys.Enter;
        _right.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { AddSelected(); e.SuppressKeyPress = true; } };
        innerR.Controls.Add(_right);
        // WinForms docks the last-added control first, so the search box and this spacer take the
        // top edge before the Fill list gets the remaining space.
        innerR.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
        innerR.Controls.Add(_search);

        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(6),
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
        grid.Controls.Add(cardL, 0, 0);
        grid.Controls.Add(mid, 1, 0);
        grid.Controls.Add(cardR, 2, 0);

        // ---- bottom: separator + preview + result ----
        var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 104, ColumnCount = 2, Padding = new Padding(14, 4, 14, 0) };
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Labels are added in Seps order, so a combo index is also an index into Seps.
        foreach (var (label, value) in Seps) _sep.Items.Add(label);
        _sep.SelectedIndexChanged += (_, _) => Changed();
        bottom.Controls.Add(new Label { Text = "Separator", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, 0, 0);
        bottom.Controls.Add(_sep, 1, 0);
        bottom.Controls.Add(new Label { Text = "Result", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, 0, 1);
        _preview.Dock = DockStyle.Fill; bottom.Controls.Add(_preview, 1, 1);
        bottom.Controls.Add(new Label(), 0, 2);
        _tpl.Dock = DockStyle.Fill; bottom.Controls.Add(_tpl, 1, 2);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        var ok = Ui.PrimaryButton("OK", 100, 32); ok.DialogResult = DialogResult.OK;
        var cancel = Ui.SecondaryButton("Cancel", 100); cancel.Height = 32; cancel.DialogResult = DialogResult.Cancel;
        // Result is set in Click, before the button's DialogResult closes the dialog; Cancel
        // leaves it empty.
        ok.Click += (_, _) => Result = Build();
        bar.Controls.Add(ok); bar.Controls.Add(cancel);
        AcceptButton = ok; CancelButton = cancel;

        // The Bottom-docked bar is added last, so it is docked first and sits below the separator
        // and preview panel.
        Controls.Add(grid); Controls.Add(bottom); Controls.Add(bar);

        // Parse sets the separator index, which can already fire Changed; the explicit Changed
        // call below makes sure the first render happens either way.
        Parse(template, defaultSep);
        FillRight();
        Changed();
        Shown += (_, _) => _search.Focus();
    }

    public string Result { get; private set; } = "";

    // ---------------- model ----------------
    private sealed class Part { public string Piece = ""; public bool Optional; public bool IsText => !Piece.Contains("{"); }
    /// <summary>
    /// Returns -1 when no part is selected, and every caller checks for that.
    /// </summary>
    private int Sel() => _left.SelectedIndex;

    private void AddSelected()
    {
        // If no property is selected, the first one in the filtered list is used; with an empty
        // list nothing is added.
        if (_right.SelectedItem is not TokenInfo t)
        {
            if (_right.Items.Count > 0) _right.SelectedIndex = 0; else return;
            t = (TokenInfo)_right.SelectedItem!;
        }
        // Only the first property added to an empty name is required; later ones default to
        // optional so an empty value does not leave a stray separator.
        bool insertOpt = _parts.Count > 0;
        // New parts go right after the selected part, or at the end. For example, with parts [A,
        // B] and B selected at index 1, the new part is inserted at index 2.
        var idx = Sel() >= 0 ? Sel() + 1 : _parts.Count;
        _parts.Insert(idx, new Part { Piece = "{" + t.Token + "}", Optional = insertOpt });
        Changed(keep: idx);
    }

    private void AddText()
    {
        using var p = new PromptDialog("Fixed text", "Text to put in the name (e.g. FLAT, REV, LASER):", "");
        if (p.ShowDialog(this) != DialogResult.OK) return;
        // Braces and brackets are stripped so fixed text can never read as a token or an optional
        // group when the template is parsed again.
        var txt = p.Value.Replace("{", "").Replace("}", "").Replace("[", "").Replace("]", "");
        if (txt == "") return;
        var idx = Sel() >= 0 ? Sel() + 1 : _parts.Count;
        _parts.Insert(idx, new Part { Piece = txt });
        Changed(keep: idx);
    }

    private void Remove()
    {
        var i = Sel();
        if (i < 0) return;
        _parts.RemoveAt(i);
        // Keeps a neighbour selected. Removing index 2 of 3 parts leaves 2 parts, so index 1 is
        // selected; removing the only part gives -1, and nothing is selected.
        Changed(keep: System.Math.Min(i, _parts.Count - 1));
    }

    private void MoveSel(int d)
    {
        var i = Sel();
        var j = i + d;
        // A swap happens only when both indices are inside the list, so Up on the first part and
        // Down on the last part do nothing.
        if (i < 0 || j < 0 || j >= _parts.Count) return;
        (_parts[i], _parts[j]) = (_parts[j], _parts[i]);
        Changed(keep: j);
    }

    /// <summary>
    /// Falls back to the first entry (underscore) while the combo has no selection.
    /// </summary>
    private string SepValue => Seps[System.Math.Max(0, _sep.SelectedIndex)].value;

    /// <summary>
    /// Example: parts {Name} (required), {Rev} (optional) and text FLAT with separator "_" build
    /// "{Name}[_{Rev}]_FLAT". The first part gets no leading separator.
    /// </summary>
    private string Build()
    {
        var sb = new StringBuilder();
        var s = SepValue;
        for (int i = 0; i < _parts.Count; i++)
        {
            var p = _parts[i];
            var part = p.Piece;
            var lead = i == 0 ? "" : s;
            // optional = a property token (or bracket group) - text pieces are never dropped
            if (p.Optional && !p.IsText)
                sb.Append('[').Append(lead).Append(part).Append(']');
            else
                sb.Append(lead).Append(part);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The regex matches a bracket group without nested brackets, a whole {token}, or any single
    /// character that is not a bracket or brace. Separator characters end the current part, while
    /// other characters and tokens gather into it, so "{A}{B}" stays one part.
    /// </summary>
    private void Parse(string template, string defaultSep)
    {
        _parts.Clear();
        template ??= "";
        var seps = new List<string>();
        // tokenize into pieces, keeping each separator and optionality
        var cur = new StringBuilder();
        void Flush() { if (cur.Length > 0) { _parts.Add(new Part { Piece = cur.ToString() }); cur.Clear(); } }
        var re = new Regex(@"\[([^\[\]]*)\]|\{[^{}]+\}|[^\[\]{}]");
        foreach (Match m in re.Matches(template))
        {
            var v = m.Value;
            if (m.Groups[1].Success)                 // [ ... ] optional group
            {
                Flush();
                var content = m.Groups[1].Value;
                // A separator at the start of a bracket group is counted toward the separator
                // choice and removed; the rest becomes one optional part, and an empty rest adds
                // nothing.
                if (content.Length > 0 && "_- .".Contains(content[0])) { seps.Add(content[0].ToString()); content = content[1..]; }
                if (content != "") _parts.Add(new Part { Piece = content, Optional = true });
            }
            else if (v.Length == 1 && "_- .".Contains(v[0]))
            {
                Flush();
                seps.Add(v);
            }
            else cur.Append(v);                       // literal text or {token} chars accumulate into one part
        }
        Flush();
        // a literal text run with no token is fine as a part (e.g. "LASER")
        var sep = seps.GroupBy(x => x).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? defaultSep;
        var ix = System.Array.FindIndex(Seps, s => s.value == sep);
        // A separator not found in Seps selects the first entry.
        _sep.SelectedIndex = ix < 0 ? 0 : ix;
    }

    // ---------------- painting ----------------
    private void Changed(int? keep = null)
    {
        // The selection is captured first because clearing Items resets SelectedIndex.
        var k = keep ?? Sel();
        _left.BeginUpdate(); _left.Items.Clear();
        foreach (var p in _parts) _left.Items.Add(p);
        _left.EndUpdate();
        if (k >= 0 && k < _left.Items.Count) _left.SelectedIndex = k;
        var tpl = Build();
        _tpl.Text = tpl;
        _preview.Text = _sample == null ? "(load a document to see a preview)"
            : "→ " + Naming.Build(tpl, _sample) + _ext;
    }

    private void FillRight()
    {
        // Case-insensitive match on the friendly name or the group. An empty filter shows every
        // token, and the first hit is selected so Enter and Add work at once.
        var filter = _search.Text.Trim();
        _right.BeginUpdate(); _right.Items.Clear();
        foreach (var t in _tokens)
            if (filter == "" || Friendly(t).IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.Group.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0)
                _right.Items.Add(t);
        _right.EndUpdate();
        if (_right.Items.Count > 0) _right.SelectedIndex = 0;
    }

    /// <summary>
    /// A non-empty Label wins. Next, text after a colon at position 1 or later is used. Otherwise
    /// units are spelled out and camel case is split, so "SheetThickness_mm" becomes "Sheet
    /// Thickness (mm)".
    /// </summary>
    internal static string Friendly(TokenInfo t)
    {
        if (!string.IsNullOrEmpty(t.Label)) return t.Label;
        var tok = t.Token;
        int c = tok.IndexOf(':');
        if (c > 0) return tok[(c + 1)..];
        tok = tok.Replace("_mm", " (mm)").Replace("_in", " (in)");
        return Regex.Replace(tok, "(?<=[a-z])(?=[A-Z])", " ");
    }

    private string Value(string token)
    {
        if (_sample == null) return "";
        // Wraps the bare token in braces so Naming.Text resolves it as a one-token template
        // against the sample.
        return Naming.Text("{" + token + "}", _sample);
    }

    // short value for a part piece (can be {A}{B} style)
    private string PieceValue(string piece) { return _sample == null ? "" : Naming.Text(piece, _sample); }

    private static string PieceName(string piece)
    {
        // {Token}{UnitToken} → "Token + unit"
        var m = Regex.Match(piece, @"^\{(\w+)\}\{\w*Unit\}$");
        if (m.Success) return Friendly(new TokenInfo { Token = m.Groups[1].Value }) + " + unit";
        return PieceNameRaw(piece);
    }

    private static string PieceNameRaw(string piece)
    {
        // Splits a piece into tokens and literal runs. "{A}x{B}" is shown as A + "x" + B, with
        // literal text in quotes.
        var hits = Regex.Matches(piece, @"\{([^{}]+)\}|[^{}]+");
        return string.Join(" + ", hits.Select(m => m.Groups[1].Success ? Friendly(new TokenInfo { Token = m.Groups[1].Value }) : "\"" + m.Value + "\""));
    }

    private void DrawRight(object? sender, DrawItemEventArgs e)
    {
        // Index is -1 when the list is empty, and there is nothing to draw.
        if (e.Index < 0) return;
        var t = (TokenInfo)_right.Items[e.Index];
        var sel = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(sel ? Ui.AccentLight : Ui.Card)) e.Graphics.FillRectangle(b, e.Bounds);
        var name = Friendly(t);
        var val = Value(t.Token);
        var r = e.Bounds;
        TextRenderer.DrawText(e.Graphics, name, Ui.Body, new Rectangle(r.X + 6, r.Y, 190, r.Height), Ui.TextMain,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // Shows the sample value in the accent colour, or the token's group in muted text when the
        // value is empty or no document is loaded.
        TextRenderer.DrawText(e.Graphics, val != "" ? val : t.Group, Ui.Small, new Rectangle(r.X + 200, r.Y, r.Width - 206, r.Height),
            val != "" ? Ui.Accent : Ui.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private void DrawLeft(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        var p = (Part)_left.Items[e.Index];
        var sel = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(sel ? Ui.AccentLight : Ui.Card)) e.Graphics.FillRectangle(b, e.Bounds);
        var r = e.Bounds;
        // Text parts are shown quoted in the mono font, and token parts by their friendly name.
        var what = p.IsText ? "\"" + p.Piece + "\"" : PieceName(p.Piece);
        TextRenderer.DrawText(e.Graphics, (e.Index + 1) + ".  " + what, p.IsText ? Ui.Mono : Ui.Body,
            new Rectangle(r.X + 6, r.Y, r.Width - 110, r.Height), Ui.TextMain, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // The right-hand tag is "text" for fixed text, otherwise the piece's sample value or
        // "(empty)"; optional parts get a marker after it.
        var tag = p.IsText ? "text" : (PieceValue(p.Piece) is string v && v.Length > 0 ? v : "(empty)");
        if (p.Optional) tag += "  · optional";
        TextRenderer.DrawText(e.Graphics, tag, Ui.Small, new Rectangle(r.Right - 150, r.Y, 146, r.Height),
            Ui.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Entry order sets the combo index, and the first entry is the fallback for both SepValue and
    /// Parse.
    /// </summary>
    private static readonly (string label, string value)[] Seps = new[]
    {
        ("_  underscore", "_"), ("-  dash", "-"), ("space", " "), (".  dot", "."), ("none", ""),
    };
}
