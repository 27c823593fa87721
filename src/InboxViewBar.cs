// 보낸 메일·휴지통을 자료 화면 맨 위에 두는 가로 바(할 일/완료 와 같은 모양).
using System.Drawing;

namespace JalvaTec;

internal sealed class InboxViewBar : FlowLayoutPanel
{
    public InboxView View { get; private set; } = InboxView.Todo;
    public event Action? ViewChanged;
    public event Action? TrashClicked;
    /// <summary>
    /// This flag is static, so setting it affects every bar; ShowsAll only reports it back.
    /// </summary>
    internal static bool ShowEverythingForTests;
    public bool ShowsAll => ShowEverythingForTests;

    /// <summary>
    /// When true, the trash button only raises TrashClicked, so View can never become Trash through
    /// Pick.
    /// </summary>
    private readonly bool _trashIsPage;
    private readonly Dictionary<InboxView, Button> _buttons = new();
    /// <summary>
    /// Each bar has its own label dictionary, so the label overrides below change only this
    /// instance.
    /// </summary>
    private readonly Dictionary<InboxView, string> _labels = new()
    {
        [InboxView.Todo] = "📌 할 일",
        [InboxView.Done] = "✔ 완료",
        [InboxView.Trash] = "🗑 휴지통",
    };

    public InboxViewBar(bool trashIsPage = false, string? trashLabel = null, string? todoLabel = null, string? doneLabel = null)
    {
        _trashIsPage = trashIsPage;
        // 읽지 않은 보낸메일용: "할 일/완료" 대신 "읽지 않음/읽음"으로 써 보냄함과 구분.
        if (trashLabel != null) _labels[InboxView.Trash] = trashLabel;
        if (todoLabel != null) _labels[InboxView.Todo] = todoLabel;
        if (doneLabel != null) _labels[InboxView.Done] = doneLabel;
        AutoSize = true;
        WrapContents = false;
        Dock = DockStyle.Top;
        Margin = new Padding(0, 0, 0, 6);
        foreach (var view in new[] { InboxView.Todo, InboxView.Done, InboxView.Trash })
        {
            var btn = UiHelpers.OutlineButton(_labels[view]);
            btn.AutoSize = false;
            btn.Size = new Size(110, 30);
            btn.Margin = new Padding(0, 0, 8, 0);
            // C# foreach gives each iteration its own copy of view, so each button picks its own
            // view.
            btn.Click += (_, _) => Pick(view);
            _buttons[view] = btn;
            Controls.Add(btn);
        }
        Repaint();
    }

    public void Pick(InboxView view)
    {
        if (view == InboxView.Trash && _trashIsPage)
        {
            TrashClicked?.Invoke();
            return;
        }
        // Picking the view that is already shown does nothing and raises no ViewChanged.
        if (View == view) return;
        View = view;
        Repaint();
        ViewChanged?.Invoke();
    }

    public void SetCounts(int todo, int done, int? trash = null)
    {
        _buttons[InboxView.Todo].Text = $"{_labels[InboxView.Todo]}  {todo}";
        _buttons[InboxView.Done].Text = $"{_labels[InboxView.Done]}  {done}";
        _buttons[InboxView.Trash].Text = trash is int n ? $"{_labels[InboxView.Trash]}  {n}" : _labels[InboxView.Trash];
        // 할 일이 남으면 바로 눈에 띄게(오렌지), 다 비우면 다시 평범하게.
        _buttons[InboxView.Todo].ForeColor = todo > 0 ? Color.FromArgb(194, 65, 12) : UiTheme.TextStrong;
    }

    /// <summary>
    /// Changes only colours, font and border, so the count text set by SetCounts is kept.
    /// </summary>
    private void Repaint()
    {
        foreach (var (view, btn) in _buttons)
        {
            var active = view == View;
            btn.BackColor = active ? PickBack : Color.White;
            btn.Font = active ? PickFont : NormalFont;
            btn.FlatAppearance.BorderColor = active ? Color.FromArgb(37, 99, 235) : UiTheme.BorderLight;
            btn.FlatAppearance.BorderSize = active ? 2 : 1;
        }
    }

    internal string TextForTest(InboxView view) => _buttons[view].Text;

    private static readonly Font PickFont = new("맑은 고딕", 10f, FontStyle.Bold);
    private static readonly Font NormalFont = new("맑은 고딕", 10f);
    private static readonly Color PickBack = Color.FromArgb(219, 234, 254);
}
