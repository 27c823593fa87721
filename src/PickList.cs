/*
 * Wraps a CheckedListBox with a search box and a count label. Checked keys live in a set that
 * survives refiltering, so items hidden by a search stay checked. Typing rebuilds the list through
 * Fill, and user clicks update the set in the ItemCheck handler.
 */
namespace JalvaTec;

/// <summary>찾기 + 체크 목록(거래처/분류 공용) — 항목은 (키, 표시 이름) 쌍, 체크한 항목이 위로 온다.</summary>
internal sealed class PickList : UserControl
{
    private readonly List<(string Key, string Label)> _items;
    private readonly HashSet<string> _checked = new();
    private readonly TextBox _find = new() { Dock = DockStyle.Top, PlaceholderText = "찾기" };
    private readonly CheckedListBox _list = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly Label _count = new() { Dock = DockStyle.Bottom, Height = 20, ForeColor = UiTheme.TextSecondary };
    /// <summary>
    /// Rows of _list follow this order, so an ItemCheck index maps back to its key here.
    /// </summary>
    private List<(string Key, string Label)> _shown = new();
    /// <summary>
    /// Set while Fill rebuilds the list, so the ItemCheck handler ignores check changes made by the
    /// rebuild itself.
    /// </summary>
    private bool _filling;

    internal IReadOnlyCollection<string> Checked => _checked;

    internal PickList(IEnumerable<(string Key, string Label)> items)
    {
        _items = items.ToList();
        Controls.Add(_list);
        Controls.Add(_find);
        Controls.Add(_count);
        _find.TextChanged += (_, _) => Fill();
        _list.ItemCheck += (_, e) =>
        {
            if (_filling || e.Index < 0 || e.Index >= _shown.Count) return;
            if (e.NewValue == CheckState.Checked) _checked.Add(_shown[e.Index].Key);
            else _checked.Remove(_shown[e.Index].Key);
            BeginInvokeCount();
        };
        Fill();
    }

    private void BeginInvokeCount()
    {
        // Once a handle exists, the count update is posted to run after the current event. Before
        // that it runs at once.
        if (IsHandleCreated) BeginInvoke(UpdateCount);
        else UpdateCount();
    }

    private void UpdateCount() => _count.Text = $"체크 {_checked.Count}개";

    internal void SetChecked(IEnumerable<string> keys)
    {
        _checked.Clear();
        _checked.UnionWith(keys);
        Fill();
    }

    private void Fill()
    {
        string q = _find.Text.Trim();
        _filling = true;
        _list.BeginUpdate();
        _list.Items.Clear();
        // Filters by label, ignoring case. OrderByDescending is stable, so checked items come
        // first and each group keeps its input order.
        _shown = _items
            .Where(i => q.Length == 0 || i.Label.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(i => _checked.Contains(i.Key))
            .ToList();
        foreach ((string key, string label) in _shown) _list.Items.Add(label, _checked.Contains(key));
        _list.EndUpdate();
        _filling = false;
        UpdateCount();
    }
}
