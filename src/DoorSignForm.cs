namespace JalvaTec;

/// <summary>
/// 받는 분 서명 — 문앞 QR로 받은 서명 그림과 서명한 분·시각을 전표 요약과 함께 보인다. [명세표]로 그 전표의 명세표를 연다.
/// </summary>
internal sealed class DoorSignForm : FitDialogForm
{
    public DoorSignForm(DoorSign sign, string partnerName, DateTime date, decimal amount, Action openStatement)
    {
        Text = "받는 분 서명 — " + partnerName;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(560, 480);
        Font = UiHelpers.BaseFont;
        var info = new Label
        {
            Dock = DockStyle.Top, Height = 54, Padding = new Padding(12, 8, 12, 0),
            Text = $"{partnerName} · {date:yyyy-MM-dd} · {UiHelpers.Money(amount)}원\n서명 {sign.Name} · {sign.SignedAt} (받은 때 {sign.ReceivedAt})",
        };
        var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        try { picture.Image = Image.FromStream(new MemoryStream(sign.Png)); }
        catch (ArgumentException) { info.Text += "\n(서명 그림을 읽지 못했습니다)"; }
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var statement = UiHelpers.SoftButton("🧾 명세표");
        statement.Click += (_, _) => { Close(); openStatement(); };
        bottom.Controls.AddRange(new Control[] { close, statement });
        Controls.Add(picture);
        Controls.Add(info);
        Controls.Add(bottom);
        CancelButton = close;
        Disposed += (_, _) => picture.Image?.Dispose();
    }
}
