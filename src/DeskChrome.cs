/*
 * Custom-painted controls: a rounded pill button whose colours follow its primary, picked, hover,
 * pressed and enabled state, a factory that builds those buttons with an 11pt font, and a round
 * weekday toggle. Mouse, focus and enabled changes only update fields and call Invalidate. Each
 * OnPaint then reads those fields and redraws the whole control, scaling sizes by the control's
 * DPI over 96.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace JalvaTec;

/// 모바일식 알약 단추 — 둥근 몸체에 음영(그림자·윗빛·눌림)을 넣고 글씨를 가운데 그린다.
internal sealed class DeskPillButton : Button
{
    /// <summary>
    /// The mouse overrides below keep the hover and pressed flags. Leaving the button clears both,
    /// so dragging off it does not leave it drawn as pressed.
    /// </summary>
    private bool _primary, _picked, _hover, _down;

    /// 주 단추 — 파랑 바닥에 흰 글씨.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Primary { get => _primary; set { _primary = value; Invalidate(); } }

    /// 선택된 상태 — 옅은 파랑 바닥에 굵은 글씨.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Picked { get => _picked; set { if (_picked == value) return; _picked = value; Invalidate(); } }

    internal DeskPillButton()
    {
        // With user painting and double buffering, OnPaint draws every pixel of the control
        // without flicker.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        UseMnemonic = false;   // '&'도 글씨 그대로 그린다
        Font = new Font("맑은 고딕", 10.5f);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = _down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _down = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _down = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing with the parent's colour blends the area outside the rounded corners into the
        // parent. If there is no parent, or its colour is not fully opaque, the area is cleared to
        // white.
        g.Clear(Parent?.BackColor is { A: 255 } pc ? pc : Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // z is the scale against 96 DPI. At 144 DPI it is 1.5, which makes the radius 15 px unless
        // the body is shorter.
        float z = DashboardStyle.Dpi(this) / 96f;
        var body = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // Half the body height caps the radius, so a short button becomes a full pill. At z 1 and
        // Height 16, the body height is 14.5 and the radius is 7.25 rather than 10.
        float radius = Math.Min(10 * z, body.Height / 2);

        Color top, bottom, text, shadow2;
        int shadowAlpha;
        // Colours follow a priority chain. For the primary style, disabled wins over pressed and
        // pressed over hover. The other style checks picked first, so a picked button keeps its
        // pale blue while hovered or pressed.
        if (_primary)
        {
            (top, bottom) = !Enabled ? (Color.FromArgb(185, 216, 252), Color.FromArgb(166, 203, 248))
                : _down ? (Color.FromArgb(0, 98, 208), Color.FromArgb(0, 72, 160))
                : _hover ? (Color.FromArgb(26, 140, 255), Color.FromArgb(0, 98, 214))
                         : (Color.FromArgb(15, 130, 255), Color.FromArgb(0, 89, 200));
            shadowAlpha = !Enabled ? 40 : _down ? 150 : 105;
            text = Color.White;
            shadow2 = Enabled ? Color.FromArgb(0, 63, 143) : Color.Empty;     // 파랑 단추 글씨의 짙은 그림자
        }
        else
        {
            (top, bottom) = _picked ? (Color.FromArgb(226, 238, 255), Color.FromArgb(198, 221, 250))
                : _down ? (Color.FromArgb(221, 223, 229), Color.FromArgb(203, 206, 213))
                : _hover ? (Color.FromArgb(243, 244, 247), Color.FromArgb(223, 225, 231))
                         : (Color.FromArgb(239, 240, 244), Color.FromArgb(216, 219, 225));
            // 눌릴 때 그림자가 진해진다
            shadowAlpha = !Enabled ? 25 : _down ? 110 : 72;
            text = !Enabled ? Color.FromArgb(160, 164, 170) : Color.FromArgb(0, 98, 214);
            shadow2 = Enabled ? Color.White : Color.Empty;
        }

        // The body shading is drawn first so that the focus ring and the text land on top of it.
        DeskArt.Inset(g, body, radius, bottom, top, shadowAlpha, 3 * z);

        if (Focused && ShowFocusCues)
            DeskArt.StrokeRound(g, Color.FromArgb(120, DeskArt.IosBlue), 2 * z, RectangleF.Inflate(body, -1, -1), radius);

        // The bold or regular copy of the font is made on each paint and disposed when OnPaint
        // ends. Primary and Picked both draw bold.
        using var font = new Font(Font, _primary || _picked ? FontStyle.Bold : FontStyle.Regular);
        Rectangle textRect = Rectangle.Round(body);
        if (_down) textRect.Offset(0, 1);   // 눌리면 글씨를 한 픽셀 내린다
        // The shadow copy is drawn first, one pixel off, so the main text lands over it. Disabled
        // buttons set shadow2 to Color.Empty, which skips the shadow.
        if (!shadow2.IsEmpty)
        {
            var textShadow = textRect;
            textShadow.Offset(0, _primary ? -1 : 1);   // 파랑 단추는 위로 짙은 그림자, 나머지는 아래로 흰 빛
            TextRenderer.DrawText(g, Text, font, textShadow, shadow2, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
        TextRenderer.DrawText(g, Text, font, textRect, text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// 알약 단추를 만드는 곳 — 폼 밖의 코드도 같은 단추를 쓴다.
internal static class DeskButtons
{
    /// 알약 단추 하나(기본 11pt 글씨).
    internal static DeskPillButton Make(string text, bool primary = false) => new()
    {
        Text = text,
        Primary = primary,
        Font = new Font("맑은 고딕", 11f),
    };

    /// 알약 단추가 아니면 무시한다.
    internal static void SetPrimary(Button b, bool primary)
    {
        if (b is DeskPillButton pill) pill.Primary = primary;
    }
}

/// 요일 칸 하나 — 켜지면 파란 원, 꺼지면 옅은 원. 일요일은 빨강, 토요일은 파랑 글씨.
internal sealed class DeskDayToggle : Control
{
    private bool _checked;
    internal int Day { get; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Checked
    {
        get => _checked;
        set { if (_checked == value) return; _checked = value; Invalidate(); }
    }

    /// <summary>
    /// day indexes the seven-letter string with Sunday at 0, so any value outside 0 to 6 throws
    /// when the string is indexed. The same index picks the red or blue ink in OnPaint.
    /// </summary>
    internal DeskDayToggle(int day)
    {
        Day = day;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.White;
        Cursor = Cursors.Hand;
        TabStop = true;
        Text = "일월화수목금토"[day].ToString();
        AccessibleRole = AccessibleRole.CheckButton;
        AccessibleName = Text + "요일";
        // Both a click and the Space key flip Checked, but only while the control is enabled. The
        // Checked setter then repaints.
        Click += (_, _) => { if (Enabled) Checked = !Checked; };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Space && Enabled) Checked = !Checked; };
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // The circle fills the shorter side minus 2 px and is centred. A 36 by 32 control gets a
        // 30 px circle at (3, 1), which leaves one pixel for the focus ring drawn one pixel
        // larger.
        float diameter = Math.Min(Width, Height) - 2;
        var circle = new RectangleF((Width - diameter) / 2, (Height - diameter) / 2, diameter, diameter);
        // A checked day that is disabled is filled pale blue instead of full blue.
        using (var fill = new SolidBrush(_checked ? (Enabled ? DeskArt.IosBlue : Color.FromArgb(179, 212, 252)) : DeskArt.IosFill))
            g.FillEllipse(fill, circle);
        // A checked day always uses white ink on its filled circle. Unchecked, Sunday and Saturday
        // keep their own colours.
        Color ink = _checked ? Color.White : Day == 0 ? DeskArt.IosRed : Day == 6 ? DeskArt.IosBlue : DeskArt.Ink;
        using var font = new Font("맑은 고딕", 11.5f, FontStyle.Bold);
        TextRenderer.DrawText(g, Text, font, Rectangle.Round(circle), ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        if (Focused && ShowFocusCues)
            using (var pen = new Pen(Color.FromArgb(120, DeskArt.IosBlue), 2))
                g.DrawEllipse(pen, RectangleF.Inflate(circle, 1, 1));
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
