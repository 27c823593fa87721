namespace JalvaTec;

/// <summary>
/// 이용약관·개인정보 처리방침 보기 — 함께 싣는 문서(마크다운)를 서식 있는 글로 보이고(<see cref="LegalMarkdown"/>), 왼쪽 조항 목록으로
/// 옮겨 다닌다. anchor(예: "제6조")가 있으면 그 조항을 펼쳐 연다.
/// </summary>
internal sealed class LegalDocForm : FitDialogForm
{
    private readonly RichTextBox _text;
    private readonly ListBox _toc = new() { Dock = DockStyle.Left, Width = 200, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = UiTheme.PanelBg };
    private readonly IReadOnlyList<LegalMarkdown.Heading> _headings;

    private LegalDocForm(LegalDoc doc, string? anchor)
    {
        Text = "바로장부 " + LegalDocs.Title(doc);
        ClientSize = new Size(860, 660);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        var rendered = LegalMarkdown.ToRtf(LegalDocs.Load(LegalDocs.FileOf(doc)), 9000);
        _headings = rendered.Headings.Where(h => h.Level > 1).ToList();
        _text = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White, DetectUrls = false, Rtf = rendered.Rtf };
        foreach (var h in _headings) _toc.Items.Add(h.Text);
        _toc.SelectedIndexChanged += (_, _) => { if (_toc.SelectedIndex >= 0) Jump(_headings[_toc.SelectedIndex].Text); };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        bottom.Controls.Add(close);
        Controls.Add(_text);
        Controls.Add(_toc);
        Controls.Add(bottom);
        CancelButton = close;
        Shown += (_, _) =>
        {
            if (string.IsNullOrEmpty(anchor)) return;
            int i = _headings.ToList().FindIndex(h => h.Text.StartsWith(anchor, StringComparison.Ordinal));
            if (i >= 0) _toc.SelectedIndex = i;
        };
    }

    private void Jump(string heading)
    {
        int at = _text.Find(heading, RichTextBoxFinds.MatchCase);
        if (at < 0) return;
        _text.Select(at, 0);
        _text.ScrollToCaret();
        _text.Select(at, heading.Length);
    }

    public static void Open(IWin32Window? owner, LegalDoc doc, string? anchor)
    {
        using var form = new LegalDocForm(doc, anchor);
        form.ShowDialog(owner);
    }
}
