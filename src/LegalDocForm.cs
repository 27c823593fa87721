namespace JalvaTec;

/// <summary>이용약관·개인정보 처리방침 보기 — anchor(예: "제6조")가 있으면 그 조항이 보이게 연다.</summary>
internal sealed class LegalDocForm : FitDialogForm
{
    private readonly RichTextBox _text;

    private LegalDocForm(LegalDoc doc, string? anchor)
    {
        Text = "바로장부 " + LegalDocs.Title(doc);
        ClientSize = new Size(720, 640);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        _text = new RichTextBox
        {
            Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White,
            Text = LegalDocs.Load(LegalDocs.FileOf(doc)).Replace("\n", Environment.NewLine), DetectUrls = false,
        };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        bottom.Controls.Add(close);
        Controls.Add(_text);
        Controls.Add(bottom);
        CancelButton = close;
        Shown += (_, _) => ShowAnchor(anchor);
    }

    private void ShowAnchor(string? anchor)
    {
        if (string.IsNullOrEmpty(anchor)) return;
        int at = _text.Text.IndexOf(anchor, StringComparison.Ordinal);
        if (at < 0) return;
        int end = _text.Text.IndexOf('\n', at);
        _text.Select(at, (end < 0 ? _text.TextLength : end) - at);
        _text.SelectionBackColor = Color.FromArgb(254, 243, 199);
        _text.SelectionFont = new Font(_text.Font, FontStyle.Bold);
        _text.Select(at, 0);
        _text.ScrollToCaret();
    }

    public static void Open(IWin32Window? owner, LegalDoc doc, string? anchor)
    {
        using var form = new LegalDocForm(doc, anchor);
        form.ShowDialog(owner);
    }
}
