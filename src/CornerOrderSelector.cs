/*
 * Shows a label and a corner dropdown whose first entry, "(선택)", stands for no corner. The panel
 * stays hidden until SetCorners supplies at least one corner. SetCorners rebuilds the items only
 * when the list differs, then selects the given corner. Programmatic selection runs under _silent,
 * so CornerChosen is raised only when a user commits a choice, and it passes "" for the
 * placeholder.
 */
using System.Drawing;

namespace JalvaTec;

internal sealed class CornerOrderSelector : FlowLayoutPanel
{
    readonly ComboBox _combo;
    /// <summary>
    /// Set while code changes the selection so OnSelectionCommitted stays quiet; every setter
    /// clears it in a finally block.
    /// </summary>
    bool _silent;

    public event Action<string>? CornerChosen;

    public CornerOrderSelector()
    {
        _combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 110,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            Margin = new Padding(4, 5, 0, 0),
        };
        AutoSize = true;
        WrapContents = false;
        Margin = new Padding(10, 0, 0, 0);
        Padding = new Padding(0);
        Visible = false;
        Controls.Add(new StandardIconLabel
        {
            Text = "이번 주문 코너",
            AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(0, 9, 0, 0),
        });
        Controls.Add(_combo);
        // With the 5-pixel top margin and a combo 25 pixels tall, the minimum height becomes 30.
        _combo.SizeChanged += AdaptPanelHeight;
        new HelpTip().SetToolTip(_combo, "선택하면 이제부터 새로 적는 행이 이 코너가 됩니다.\n코너가 빈 행이 있으면 같이 채울지 물어봅니다.");
        _combo.SelectionChangeCommitted += OnSelectionCommitted;
    }

    // MinimumSize tracks the combo so the panel is never shorter than it.
    void AdaptPanelHeight(object? _, EventArgs __) =>
        MinimumSize = new Size(0, _combo.Margin.Top + _combo.Height);

    void OnSelectionCommitted(object? _, EventArgs __)
    {
        if (!_silent) CornerChosen?.Invoke(Current);
    }

    public bool HasCorners { get; private set; }

    // "" when nothing, or the "(선택)" entry, is selected.
    public string Current => _combo.SelectedIndex > 0 ? Convert.ToString(_combo.SelectedItem) ?? "" : "";

    /// <summary>
    /// Skips index 0, the placeholder, so this list lines up one-to-one with the corners passed to
    /// SetCorners.
    /// </summary>
    public IReadOnlyList<string> Choices => _combo.Items.Cast<object>().Skip(1)
        .Select(x => Convert.ToString(x) ?? "").ToList();

    // Rebuilds the dropdown only when the set of corners actually changed.
    public void SetCorners(IReadOnlyList<string> corners, string current)
    {
        _silent = true;
        try
        {
            // SequenceEqual compares order too, so the same corners in a new order still rebuild
            // the list.
            if (!Choices.SequenceEqual(corners))
            {
                _combo.BeginUpdate();
                _combo.Items.Clear();
                _combo.Items.Add("(선택)");
                foreach (var corner in corners) _combo.Items.Add(corner);
                _combo.EndUpdate();
            }
            SetCurrentSilently(current);
            HasCorners = corners.Count > 0;
            Visible = HasCorners;
        }
        finally
        {
            _silent = false;
        }
    }

    // Selects without raising CornerChosen; a corner not in the list selects "(선택)".
    public void SetCurrentSilently(string corner)
    {
        _silent = true;
        try
        {
            // An empty corner selects index 0; an unknown one gets -1 from IndexOf, which Math.Max
            // turns into 0. With no items at all, nothing is selected.
            var index = corner.Length == 0 ? 0 : _combo.Items.IndexOf(corner);
            _combo.SelectedIndex = _combo.Items.Count == 0 ? -1 : Math.Max(0, index);
        }
        finally
        {
            _silent = false;
        }
    }

    // `corner` "" deselects.
    internal void ChooseForTest(string corner)
    {
        SetCurrentSilently(corner);
        // Raised directly because setting SelectedIndex in code does not fire
        // SelectionChangeCommitted.
        CornerChosen?.Invoke(Current);
    }
}
