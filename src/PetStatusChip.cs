using System.Drawing.Drawing2D;

namespace JalvaTec;

/// <summary>상태줄의 수달 칩 — 마우스를 올리거나 메뉴가 열린 동안 둥근 바탕을 그린다.</summary>
internal sealed class PetStatusChip : ToolStripStatusLabel
{
    private bool _hover;

    /// <summary>메뉴가 열려 있는지 — 열린 동안 눌린 모양으로 그린다.</summary>
    internal Func<bool>? IsMenuOpen { get; set; }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        bool open = IsMenuOpen?.Invoke() == true;
        if (_hover || open)
        {
            var state = e.Graphics.Save();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var body = new RectangleF(1, 1, Width - 3, Height - 3);
            DeskArt.FillRound(e.Graphics, open ? UiTheme.AccentSoft : Color.FromArgb(236, 239, 243), body, body.Height / 2);
            DeskArt.StrokeRound(e.Graphics, open ? UiTheme.Accent : UiTheme.BorderLight, 1f, body, body.Height / 2);
            e.Graphics.Restore(state);
        }
        base.OnPaint(e);
    }
}

/// <summary>수달 메뉴의 그림 — 흰 바탕, 둥근 강조 줄, 옅은 구분선.</summary>
internal sealed class PetMenuRenderer : ToolStripProfessionalRenderer
{
    internal PetMenuRenderer() : base(new MenuColorTable()) { RoundedEdges = true; }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) => e.Graphics.Clear(Color.White);

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(UiTheme.BorderLight);
        e.Graphics.DrawRectangle(pen, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected || !e.Item.Enabled) return;
        var state = e.Graphics.Save();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        DeskArt.FillRound(e.Graphics, UiTheme.AccentSoft, new RectangleF(3, 1, e.Item.Width - 6, e.Item.Height - 2), 6);
        e.Graphics.Restore(state);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(UiTheme.BorderLight);
        int y = e.Item.Height / 2;
        e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
    }
}
