/*
 * Adds token help to a name-template TextBox. Wrap lays out a row with the box, an optional Build…
 * button and an Insert ▾ button, and creates a TokenAssist that subscribes to the box's events.
 * Typing, caret keys and mouse clicks run Update, which looks for an unclosed '{' before the caret
 * and shows a filtered, owner-drawn ListBox on the form just below that brace. While the list is
 * visible, KeyDown takes over the arrow keys, Enter, Tab and Escape, and Accept replaces the text
 * from the '{' with the chosen token. Previews come from Naming.Text applied to the sample row,
 * recomputed on each menu build and each item draw.
 */
namespace InvExport;

/// <summary>
/// Wraps a name template textbox with a token helper: an insert menu of every token in the
/// assembly (grouped, with live preview), a "Build…" button that opens the visual name builder,
/// and inline autocomplete that pops up while you type {Prop:… .
/// </summary>
internal sealed class TokenAssist
{
  private readonly TextBox _box;
  /// <summary>
  /// Both delegates are called again on each Show and each draw, so the popup uses the current
  /// token list and sample row.
  /// </summary>
  private readonly Func<List<TokenInfo>> _tokens;
  private readonly Func<PartRow> _sample;
  /// <summary>
  /// Hosted directly on the form, not the box's parent, so it can overlap other controls; its
  /// bounds are computed in form client coordinates.
  /// </summary>
  private readonly ListBox _list = new();
  /// <summary>
  /// A value of -1 means no popup is active: Hide resets it, and Accept does nothing but hide while
  /// it is negative.
  /// </summary>
  private int _start = -1;       // index of the triggering '{'

  private TokenAssist(TextBox box, Func<List<TokenInfo>> tokens, Func<PartRow> sample)
  {
    _box = box; _tokens = tokens; _sample = sample;
    _list.DrawMode = DrawMode.OwnerDrawFixed;
    _list.ItemHeight = 22;
    _list.IntegralHeight = false;
    _list.Visible = false;
    _list.BorderStyle = BorderStyle.FixedSingle;
    _list.BackColor = Ui.Card;
    _list.ForeColor = Ui.TextMain;
    _list.Font = Ui.Body;
    _list.TabStop = false;
    _list.DrawItem += DrawItem;
    _list.MouseClick += (_, _) => Accept();
    box.TextChanged += (_, _) => Update();
    box.KeyUp += (_, e) => { if (e.KeyCode is Keys.Left or Keys.Right or Keys.Home or Keys.End) Update(); };
    box.MouseUp += (_, _) => Update();
    box.KeyDown += KeyDown;
    // Marking these keys as input keys only while the list is open lets them reach KeyDown instead
    // of moving focus or acting as dialog keys on the form.
    box.PreviewKeyDown += (_, e) => { if (_list.Visible && e.KeyCode is Keys.Enter or Keys.Tab or Keys.Escape) e.IsInputKey = true; };
    // The check is deferred with BeginInvoke so it runs after focus has moved; if the click went
    // to the list, it stays open so MouseClick can call Accept.
    box.Leave += (_, _) => box.BeginInvoke(new Action(() => { if (!_list.Focused) Hide(); }));
    // The list can only join a form once the box has one, so Attach runs on handle creation and
    // also right away if the handle already exists.
    box.HandleCreated += (_, _) => Attach();
    if (box.IsHandleCreated) Attach();
  }

  public static Control Wrap(TextBox box, Func<List<TokenInfo>> tokens, Func<PartRow> sample, ToolTip tt,
    string builderTitle = null, string ext = "", string defaultSep = "_")
  {
    // The instance is referenced only by the handlers it subscribed on the box and list, which
    // keep it alive.
    var _ = new TokenAssist(box, tokens, sample);

    var row = new TableLayoutPanel
    {
      Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Margin = new Padding(0),
    };
    // Column 0 takes all spare width and the buttons size to their text, giving box, Build, Insert
    // or box, Insert.
    row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    box.Dock = DockStyle.Fill;

    var btn = new Button
    {
      Text = "Insert ▾", AutoSize = true, Height = 25, FlatStyle = FlatStyle.Flat,
      BackColor = Ui.Card, Margin = new Padding(4, 0, 0, 0), Cursor = Cursors.Hand, Font = Ui.Body,
    };
    btn.FlatAppearance.BorderColor = Ui.Border;
    tt?.SetToolTip(btn, "Insert a variable (built-in and custom iProperties, parameters…). Tip: type { in the box.");
    // The menu is rebuilt on every click so that its groups and previews are current.
    btn.Click += (_, _) => BuildMenu(box, tokens(), sample()).Show(btn, new Point(0, btn.Height));

    row.Controls.Add(box, 0, 0);
    if (builderTitle != null)
    {
      var build = new Button
      {
        Text = "Build…", AutoSize = true, Height = 25, FlatStyle = FlatStyle.Flat,
        BackColor = Ui.AccentLight, ForeColor = Ui.Accent, Margin = new Padding(4, 0, 0, 0),
        Cursor = Cursors.Hand, Font = Ui.BodyBold,
      };
      build.FlatAppearance.BorderColor = Ui.Accent;
      tt?.SetToolTip(build, "Pick properties from a list to build the name — no typing");
      build.Click += (_, _) =>
      {
        using var dlg = new NameBuilderDialog(builderTitle, box.Text, tokens(), sample(), ext, defaultSep);
        if (dlg.ShowDialog(box.FindForm()) == DialogResult.OK && dlg.Result != null)
          box.Text = dlg.Result;
      };
      row.Controls.Add(build, 1, 0);
      row.Controls.Add(btn, 2, 0);
    }
    else
      row.Controls.Add(btn, 1, 0);

    return row;
  }

  private static ContextMenuStrip BuildMenu(TextBox box, List<TokenInfo> tokens, PartRow sample)
  {
    var m = Ui.Menu(false);
    foreach (var grp in tokens.GroupBy(t => t.Group))
    {
      var sub = new ToolStripMenuItem(grp.Key);
      foreach (var t in grp)
      {
        var val = Value(t, sample);
        // The label is the braced token, followed by six spaces and the sample value shortened by
        // Short when that value is not empty.
        var item = new ToolStripMenuItem("{" + t.Token + "}" + (val != "" ? "      " + Short(val) : ""))
        {
          ToolTipText = t.Hint,
        };
        var tok = t.Token;
        item.Click += (_, _) =>
        {
          // The selection is replaced, and the caret lands after the closing brace: inserting a
          // 5-character token at 3 puts it at 3 + 5 + 2 = 10.
          var pos = box.SelectionStart;
          box.Text = box.Text.Remove(pos, box.SelectionLength).Insert(pos, "{" + tok + "}");
          box.SelectionStart = pos + tok.Length + 2;
          box.Focus();
        };
        sub.DropDownItems.Add(item);
      }
      m.Items.Add(sub);
    }
    m.Items.Add(new ToolStripSeparator());
    // Disabled entries serve only as syntax hints.
    m.Items.Add(new ToolStripMenuItem("[ … ]  optional block — dropped if a token inside is empty") { Enabled = false });
    m.Items.Add(new ToolStripMenuItem("\\  creates a sub folder") { Enabled = false });
    return m;
  }

  private static string Value(TokenInfo t, PartRow sample) =>
    sample == null ? "" : Naming.Text("{" + t.Token + "}", sample);

  /// <summary>
  /// A string longer than 28 characters keeps its first 27 plus an ellipsis, so a 40-character
  /// value shows as 28.
  /// </summary>
  private static string Short(string s) => s.Length > 28 ? s[..27] + "…" : s;

  private void Attach()
  {
    var f = _box.FindForm();
    // Without a form yet, Attach is retried when the box's parent changes.
    if (f == null) { _box.ParentChanged += (_, _) => Attach(); return; }
    if (_list.Parent != f) f.Controls.Add(_list);
  }

  private void Update()
  {
    var pos = _box.SelectionStart;
    var text = _box.Text;
    // '&&' binds tighter than '||', so the popup hides when there is no '{' or when its '}' lies
    // before the caret. For "a{Pa}b" with the caret at 4, open is 1 and close is 4, and the filter
    // is "Pa". With the caret at 5, close is less than pos, so the popup hides.
    var open = pos > 0 ? text.LastIndexOf('{', pos - 1) : -1;
    var close = open >= 0 ? text.IndexOf('}', open) : -1;
    if (open < 0 || close >= 0 && close < pos) { Hide(); return; }
    _start = open;
    var filter = text.Substring(open + 1, pos - open - 1);
    Show(filter);
  }

  private void Show(string filter)
  {
    Attach();
    // Tokens that contain the filter, ignoring case, are listed with prefix matches first; OrderBy
    // is stable, so the original order is kept otherwise, and at most 200 are shown.
    var items = _tokens()
      .Where(t => filter == "" || t.Token.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
      .OrderBy(t => t.Token.StartsWith(filter, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
      .Take(200).ToList();
    if (items.Count == 0) { Hide(); return; }
    _list.BeginUpdate();
    _list.Items.Clear();
    foreach (var t in items) _list.Items.Add(t);
    _list.SelectedIndex = 0;
    _list.EndUpdate();

    var form = _box.FindForm();
    // The popup is anchored one pixel below the box, at the x position of the triggering '{'.
    var p = form.PointToClient(_box.PointToScreen(new Point(
      Math.Max(0, _box.GetPositionFromCharIndex(Math.Max(0, _start)).X), _box.Height + 1)));
    var width = 440;
    // The height shows up to 10 rows, e.g. 3 items give 3 * 22 + 4 = 70 pixels.
    var height = Math.Min(10, items.Count) * _list.ItemHeight + 4;
    // The popup moves left if it would pass the form's right edge and flips above the box if it
    // would pass the bottom.
    if (p.X + width > form.ClientSize.Width) p.X = Math.Max(0, form.ClientSize.Width - width - 4);
    if (p.Y + height > form.ClientSize.Height) p.Y = form.PointToClient(_box.PointToScreen(Point.Empty)).Y - height - 1;
    _list.SetBounds(p.X, p.Y, width, height);
    _list.Visible = true;
    _list.BringToFront();
  }

  private void Hide() { _list.Visible = false; _start = -1; }

  private void KeyDown(object sender, KeyEventArgs e)
  {
    // Ctrl+Space inserts a '{' at the caret to open the popup, and SuppressKeyPress keeps the
    // space out of the text.
    if (e.Control && e.KeyCode == Keys.Space)
    {
      var pos = _box.SelectionStart;
      _box.Text = _box.Text.Insert(pos, "{");
      _box.SelectionStart = pos + 1;
      Update();   // setting Text ran it with the caret at the start
      e.SuppressKeyPress = true;
      return;
    }
    if (!_list.Visible) return;
    switch (e.KeyCode)
    {
      case Keys.Down:
        // The selection is clamped at the ends rather than wrapping.
        _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
        e.Handled = e.SuppressKeyPress = true; break;
      case Keys.Up:
        _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1);
        e.Handled = e.SuppressKeyPress = true; break;
      case Keys.Enter:
      case Keys.Tab:
        Accept();
        e.Handled = e.SuppressKeyPress = true; break;
      case Keys.Escape:
        Hide();
        e.Handled = e.SuppressKeyPress = true; break;
    }
  }

  private void Accept()
  {
    if (_list.SelectedItem is not TokenInfo t || _start < 0) { Hide(); return; }
    var pos = _box.SelectionStart;
    var text = _box.Text;
    var close = text.IndexOf('}', pos);   // the rest of the token under the caret goes too, closing brace and all
    // The text is replaced through the next '}' only when no '{' comes between the caret and it.
    // With "x{Pa|rt}y" the whole "{Part}" goes; otherwise the replacement stops at the caret.
    var end = close >= 0 && text.IndexOf('{', pos, close - pos) < 0 ? close + 1 : pos;
    var token = "{" + t.Token + "}";
    var caret = _start + token.Length;   // setting Text runs Update, which clears _start
    _box.Text = text.Substring(0, _start) + token + text.Substring(end);
    _box.SelectionStart = caret;
    Hide();
    _box.Focus();
  }

  private void DrawItem(object sender, DrawItemEventArgs e)
  {
    // Index is -1 when there is no item to draw.
    if (e.Index < 0) return;
    var t = (TokenInfo)_list.Items[e.Index];
    using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Ui.AccentLight : Ui.Card))
      e.Graphics.FillRectangle(bg, e.Bounds);
    var r = e.Bounds; r.X += 6;
    // The token is drawn in a fixed 220-pixel column, and the rest of the row shows the preview in
    // the accent color, or the group name muted when the preview is empty.
    TextRenderer.DrawText(e.Graphics, "{" + t.Token + "}", Ui.Mono, new Rectangle(r.X, r.Y, 220, r.Height),
      Ui.TextMain, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    var val = Value(t, _sample());
    var right = val != "" ? Short(val) : t.Group;
    TextRenderer.DrawText(e.Graphics, right, Ui.Small, new Rectangle(r.X + 225, r.Y, r.Width - 235, r.Height),
      val != "" ? Ui.Accent : Ui.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
  }
}
