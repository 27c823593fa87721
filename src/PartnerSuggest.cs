namespace JalvaTec;

/// <summary>
/// 거래처 이름칸의 후보 목록 — 글을 치면 거래처 찾기 규칙(초성·띄어쓰기 무시, PartnerMatch)으로 맞는 이름을
/// 칸 바로 아래에 띄운다. ↑↓로 고르고 Enter로 넣고, Esc나 칸을 떠나면 닫는다.
/// </summary>
internal sealed class PartnerSuggest
{
    private const int MaxShown = 12;
    private readonly Control _box;
    private readonly Func<IEnumerable<string>> _names;
    private readonly ListBox _list = new() { IntegralHeight = false, Visible = false, TabStop = false, Font = UiHelpers.BaseFont, BorderStyle = BorderStyle.FixedSingle };
    private bool _picking;

    private PartnerSuggest(Control box, Func<IEnumerable<string>> names)
    {
        _box = box;
        _names = names;
        box.TextChanged += (_, _) => Refresh();
        box.KeyDown += (_, e) => { if (HandleKey(e.KeyCode)) e.Handled = e.SuppressKeyPress = true; };
        box.Leave += (_, _) => { if (!_list.Focused) Close(); };
        box.Disposed += (_, _) => _list.Dispose();
        _list.MouseClick += (_, _) => { if (_list.SelectedItem is string name) Pick(name); };
    }

    /// <summary>이름칸(TextBox·ComboBox)에 후보 목록을 붙인다. 이름은 열 때마다 새로 읽는다.</summary>
    internal static PartnerSuggest Attach(Control box, Func<IEnumerable<string>> names) => new(box, names);

    internal bool IsOpen => _list.Visible;
    internal IReadOnlyList<string> Shown => _list.Items.Cast<string>().ToList();
    internal void KeyForTest(Keys key) => HandleKey(key);

    /// <summary>목록이 떠 있을 때만 키를 가져간다. 가져갔으면 true.</summary>
    private bool HandleKey(Keys key)
    {
        if (!IsOpen || _list.Items.Count == 0) return false;
        switch (key)
        {
            case Keys.Down:
                _list.SelectedIndex = Math.Min(_list.Items.Count - 1, _list.SelectedIndex + 1);
                return true;
            case Keys.Up:
                _list.SelectedIndex = Math.Max(0, _list.SelectedIndex - 1);
                return true;
            case Keys.Return:
                // 고른 줄이 없으면 맨 위 후보를 넣는다.
                Pick((string)(_list.SelectedItem ?? _list.Items[0]));
                return false;   // Enter는 칸의 원래 처리(다음 칸으로)도 받는다
            case Keys.Escape:
                Close();
                return true;
        }
        return false;
    }

    private void Refresh()
    {
        if (_picking) return;
        // Only typing into the box opens the list; text set by the program (loading a slip) does not.
        if (!_box.ContainsFocus) { Close(); return; }
        var text = _box.Text.Trim();
        var matches = text.Length == 0 ? new List<string>() : PartnerMatch.Filter(_names().Distinct().ToList(), x => x, text, MaxShown).ToList();
        // 이미 그 이름 그대로면 목록을 띄울 까닭이 없다.
        if (matches.Count == 0 || (matches.Count == 1 && matches[0] == text))
        {
            Close();
            return;
        }
        _list.BeginUpdate();
        _list.Items.Clear();
        _list.Items.AddRange(matches.Cast<object>().ToArray());
        _list.EndUpdate();
        _list.SelectedIndex = 0;
        Show();
    }

    private void Show()
    {
        var form = _box.FindForm();
        if (form == null || _box.Parent == null) { _list.Visible = true; return; }
        if (_list.Parent != form) form.Controls.Add(_list);
        var at = form.PointToClient(_box.Parent.PointToScreen(new Point(_box.Left, _box.Bottom)));
        _list.SetBounds(at.X, at.Y, Math.Max(_box.Width, 220), Math.Min(MaxShown, _list.Items.Count) * _list.ItemHeight + 4);
        _list.Visible = true;
        _list.BringToFront();
    }

    private void Close() => _list.Visible = false;

    private void Pick(string name)
    {
        _picking = true;
        try
        {
            _box.Text = name;
            if (_box is TextBox text) text.SelectionStart = text.TextLength;
            else if (_box is ComboBox combo) combo.SelectionStart = combo.Text.Length;
        }
        finally { _picking = false; }
        Close();
        _box.Focus();
    }
}
