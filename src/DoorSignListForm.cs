namespace JalvaTec;

/// <summary>받은 서명 모아 보기 — 문앞 QR로 받은 서명을 최근 것부터 보이고, 고르면 그 서명 그림을 보인다.</summary>
internal sealed class DoorSignListForm : FitDialogForm
{
    public DoorSignListForm(AppDb db)
    {
        Text = "받은 서명";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 500);
        Font = UiHelpers.BaseFont;
        var infos = db.GetDoorSignInfos();
        var grid = UiHelpers.Grid("DoorSigns");
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.Columns.Add("Name", "서명한 분");
        grid.Columns.Add("Signed", "서명 시각");
        grid.Columns.Add("Received", "받은 때");
        grid.Columns.Add("Rid", "받을 곳 번호");
        foreach (var i in infos) grid.Rows[grid.Rows.Add(i.Name, i.SignedAt, i.ReceivedAt, i.Rid)].Tag = i;
        var picture = new PictureBox { Dock = DockStyle.Right, Width = 300, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        grid.SelectionChanged += (_, _) =>
        {
            var old = picture.Image;
            picture.Image = null;
            old?.Dispose();
            if (grid.CurrentRow?.Tag is not DoorSignInfo info || info.Rid is not { } rid || db.GetDoorSign(rid) is not { } sign) return;
            try { picture.Image = Image.FromStream(new MemoryStream(sign.Png)); } catch (ArgumentException) { }
        };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        bottom.Controls.Add(close);
        Controls.Add(grid);
        Controls.Add(picture);
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(8, 6, 8, 0), ForeColor = UiTheme.TextSecondary, Text = infos.Count == 0 ? "받은 서명이 없습니다." : $"받은 서명 {infos.Count}건" });
        Controls.Add(bottom);
        CancelButton = close;
        Disposed += (_, _) => picture.Image?.Dispose();
    }
}
