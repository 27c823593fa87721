namespace JalvaTec;

/// <summary>
/// 열린 화면 탭 하나. 글을 누르면 그 화면으로(Activated), ✕나 가운데 단추를 누르면 닫기(CloseRequested).
/// 바탕색은 주인이 정하고, Active면 글씨를 희게 그린다.
/// </summary>
internal sealed class TabChip : Control
{
    private bool _active;
    private bool _hoverClose;

    public event EventHandler? Activated;
    public event EventHandler? CloseRequested;

    public TabChip(string title)
    {
        Text = StandardUiIcons.CleanCaption(title);
        Font = UiHelpers.BaseFont;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 4, 0);
        BackColor = Color.FromArgb(221, 228, 236);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = GetPreferredSize(Size.Empty);
    }

    public bool Active
    {
        get => _active;
        set { if (_active == value) return; _active = value; Invalidate(); }
    }

    private int CloseSize => Math.Max(14, Font.Height - 2);

    public override Size GetPreferredSize(Size proposedSize)
    {
        var text = TextRenderer.MeasureText(Text, Font);
        return new Size(Math.Min(220, text.Width + 14 + CloseSize + 6), Math.Max(26, text.Height + 8));
    }

    private Rectangle CloseBox => new(Width - CloseSize - 6, (Height - CloseSize) / 2, CloseSize, CloseSize);

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Size = GetPreferredSize(Size.Empty);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var fore = _active ? Color.White : UiTheme.TextStrong;
        var textRect = new Rectangle(8, 0, Width - CloseSize - 14, Height);
        TextRenderer.DrawText(g, Text, _active ? UiHelpers.HeaderFont : Font, textRect, fore,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        var box = CloseBox;
        if (_hoverClose)
            using (var hover = new SolidBrush(_active ? UiTheme.Blend(BackColor, Color.White, 0.25) : UiTheme.Border))
                g.FillRectangle(hover, box);
        using var pen = new Pen(fore, 1.5f);
        int pad = box.Width / 4;
        g.DrawLine(pen, box.Left + pad, box.Top + pad, box.Right - pad, box.Bottom - pad);
        g.DrawLine(pen, box.Right - pad, box.Top + pad, box.Left + pad, box.Bottom - pad);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var over = CloseBox.Contains(e.Location);
        if (over != _hoverClose) { _hoverClose = over; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverClose) { _hoverClose = false; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Left && CloseBox.Contains(e.Location))
            CloseRequested?.Invoke(this, EventArgs.Empty);
        else if (e.Button == MouseButtons.Left)
            Activated?.Invoke(this, EventArgs.Empty);
    }
}
