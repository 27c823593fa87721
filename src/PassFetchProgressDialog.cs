namespace JalvaTec;

/// <summary>
/// 유통이력 사이트 자동 작업의 진행 안내 창 — 단계 목록에 지금 단계를 표시하고, 실패·완료를 보여 준다.
/// [취소]를 누르면 Cancelled가 불린다(사이트 창이 작업을 멈추고 닫는다).
/// </summary>
internal sealed class PassFetchProgressDialog : Form
{
    public static readonly string[] FetchSteps =
        ["로그인", "양수내역 화면으로 이동", "양수내역 조회", "엑셀 내려받기", "신고함(잔량 원장)에 반영"];
    public static readonly string[] UploadSteps =
        ["로그인", "유통이력신고 메뉴 열기", "일괄등록 화면 열기", "신고파일 선택"];

    private readonly Label[] _steps;
    private readonly Label _detail = new() { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(16, 4, 16, 0), ForeColor = UiTheme.TextSecondary };
    private readonly Button _cancel = UiHelpers.SoftButton("취소");
    private bool _finished;

    public event Action? Cancelled;

    public PassFetchProgressDialog() : this("양수내역 받는 중", "  📥  사이트에서 양수내역을 받고 있습니다", FetchSteps) { }

    public PassFetchProgressDialog(string title, string heading, string[] steps)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new Size(460, 120 + steps.Length * 30);
        Font = new Font("맑은 고딕", 10f);

        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(24, 6, 0, 0) };
        _steps = steps.Select(s => new Label { Text = "○ " + s, AutoSize = true, ForeColor = UiTheme.TextMuted, Margin = new Padding(0, 4, 0, 4) }).ToArray();
        list.Controls.AddRange(_steps);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        _cancel.Click += (_, _) =>
        {
            if (_finished) { Close(); return; }
            Cancelled?.Invoke();
        };
        bottom.Controls.Add(_cancel);

        Controls.Add(list);
        Controls.Add(new Label { Text = heading, Dock = DockStyle.Top, Height = 36, Font = new Font("맑은 고딕", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
        Controls.Add(_detail);
        Controls.Add(bottom);
        // The title-bar X counts as cancelling while the work still runs.
        FormClosing += (_, e) =>
        {
            if (!_finished && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Cancelled?.Invoke(); }
        };
    }

    /// <summary>index 앞 단계는 끝남, index 단계는 진행 중으로 표시하고 detail을 보여 준다.</summary>
    public void SetStep(int index, string detail)
    {
        if (IsDisposed) return;
        for (var i = 0; i < _steps.Length; i++)
        {
            var name = _steps[i].Text[2..];
            _steps[i].Text = (i < index ? "✔ " : i == index ? "▶ " : "○ ") + name;
            _steps[i].ForeColor = i < index ? UiTheme.Success : i == index ? Color.FromArgb(29, 78, 216) : UiTheme.TextMuted;
        }
        _detail.Text = detail;
    }

    /// <summary>index 단계에서 멈췄다는 표시. 창은 닫기 단추로만 닫힌다.</summary>
    public void Fail(int index, string message)
    {
        if (IsDisposed) return;
        SetStep(index, message);
        if (index >= 0 && index < _steps.Length)
        {
            _steps[index].Text = "✖ " + _steps[index].Text[2..];
            _steps[index].ForeColor = UiTheme.DangerDark;
        }
        _detail.ForeColor = UiTheme.DangerDark;
        _finished = true;
        _cancel.Text = "닫기";
    }

    /// <summary>모든 단계를 끝남으로 표시하고 결과 글을 보여 준다.</summary>
    public void Complete(string message)
    {
        if (IsDisposed) return;
        SetStep(_steps.Length, message);
        _detail.ForeColor = UiTheme.Success;
        _finished = true;
        _cancel.Text = "닫기";
    }
}
