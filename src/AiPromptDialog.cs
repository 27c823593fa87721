/*
 * Lists the prompt texts from AiPromptLibrary, shows the selected one with its purpose, and copies
 * it to the clipboard. It also draws a QR code of a phone page that carries the same texts. The
 * list and the library share one order: list index i is AiPromptLibrary.All[i], and both the
 * selection and copy handlers rely on that. The first entry is selected at the end of the
 * constructor, so text, purpose and copy caption are filled from the start.
 */
namespace JalvaTec;

/// <summary>
/// AI 지시문 보기 — 카카오톡 등의 AI(제미나이·챗지피티)에 사진과 함께 붙여 넣을 안내 문장(AiPromptLibrary)을
/// 골라 [📋 복사]한다. 폰에서 쓰려면 QR로 같은 문장 페이지(MobilePromptPage)를 연다.
/// </summary>
internal sealed class AiPromptDialog : FitDialogForm
{
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("맑은 고딕", 10.5f), Name = "PromptList" };
    private readonly TextBox _text = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Name = "PromptText" };
    private readonly Label _purpose = new() { Dock = DockStyle.Top, Height = 28, ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 6, 0, 0) };
    private readonly string _phoneUrl;

    internal AiPromptDialog(AppDb db)
    {
        Text = "AI 지시문 보기";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 640);
        MinimumSize = new Size(720, 480);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        // Built once from the stored bot user name, so a later change to that setting shows only
        // when the dialog is opened again.
        _phoneUrl = MobilePromptPage.UrlFor(db.GetSetting(TelegramService.BotUsernameKey, ""));

        var howTo = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 92, Padding = new Padding(12, 10, 12, 0), Text = AiPromptLibrary.HowTo, ForeColor = UiTheme.TextStrong };
        var tips = new Label { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(12, 6, 12, 0), Text = AiPromptLibrary.PhotoTips, ForeColor = UiTheme.TextSecondary };

        var phone = new Panel { Dock = DockStyle.Right, Width = 200, Padding = new Padding(8) };
        var qr = new PictureBox { Dock = DockStyle.Top, Height = 180, SizeMode = PictureBoxSizeMode.Zoom, Name = "PromptQr" };
        // The code is drawn into a fixed 170 px square on every paint rather than set as the
        // picture's image.
        qr.Paint += (_, e) => QrRender.Draw(e.Graphics, new Rectangle(10, 0, 170, 170), _phoneUrl);
        var phoneText = new Label { Dock = DockStyle.Fill, Text = AiPromptLibrary.PhoneHowTo, ForeColor = UiTheme.TextSecondary, Font = new Font("맑은 고딕", 8.5f) };
        phone.Controls.Add(phoneText);
        phone.Controls.Add(qr);

        var left = new Panel { Dock = DockStyle.Left, Width = 250, Padding = new Padding(12, 8, 8, 8) };
        left.Controls.Add(_list);
        var center = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 8, 8, 8) };
        var copy = UiHelpers.PrimaryButton("📋 복사");
        copy.Name = "PromptCopy";
        var copyBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
        var close = UiHelpers.SoftButton("닫기");
        close.DialogResult = DialogResult.Cancel;
        // Right-to-left flow puts close at the right edge with copy just to its left.
        copyBar.Controls.AddRange([close, copy]);
        center.Controls.Add(_text);
        center.Controls.Add(_purpose);
        center.Controls.Add(copyBar);

        // Fill panel added first, so the edge-docked panels added after it claim their space first
        // and center gets what is left.
        Controls.Add(center);
        Controls.Add(left);
        Controls.Add(phone);
        Controls.Add(tips);
        Controls.Add(howTo);
        // Esc closes the dialog through this button.
        CancelButton = close;

        foreach (var p in AiPromptLibrary.All) _list.Items.Add(p.Title);
        _list.SelectedIndexChanged += (_, _) =>
        {
            if (_list.SelectedIndex < 0) return;
            var p = AiPromptLibrary.All[_list.SelectedIndex];
            _purpose.Text = p.Purpose;
            _text.Text = p.Text;
        };
        copy.Click += (_, _) =>
        {
            if (_list.SelectedIndex < 0) return;
            // copy: true keeps the text on the clipboard after the dialog closes; up to 10 retries
            // 100 ms apart cover the clipboard being briefly held elsewhere.
            Clipboard.SetDataObject(AiPromptLibrary.All[_list.SelectedIndex].Text, copy: true, retryTimes: 10, retryDelay: 100);
            copy.Text = "✔ 복사됨";
        };
        // A second handler resets the caption, so 복사됨 shows only until another prompt is picked.
        _list.SelectedIndexChanged += (_, _) => copy.Text = "📋 복사";
        // Raises both selection handlers, filling the text and setting the caption.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }
}
