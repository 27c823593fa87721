/*
 * Toggle switch drawn entirely in OnPaint, with an optional caption on its left or an on/off label
 * on its right. Click and Space both go through the Checked setter, which repaints and raises
 * CheckedChanged only when the value actually changes. FitCaption sizes the control for the
 * current caption at the current DPI.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalvaTec;

/// 토글 스위치 — 켜짐/꺼짐을 그리는 칸. 옆 글씨(Caption)를 주면 글씨 오른쪽에 스위치를 그린다.
internal sealed class DeskSwitch : Control
{
    internal event EventHandler? CheckedChanged;
    private bool _checked;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool Checked
    {
        get => _checked;
        // An unchanged value returns early, so assigning the same state raises no event.
        set { if (_checked == value) return; _checked = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// 옆 글씨가 없을 때 스위치 옆에 켜짐/꺼짐을 적을지 여부.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool ShowText { get; set; } = true;

    /// 스위치 왼쪽에 적는 글씨 — 비우면 스위치와 켜짐/꺼짐만 그린다.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal string Caption { get; set; } = "";

    /// 글씨와 스위치가 함께 들어가게 크기를 맞춘다.
    internal void FitCaption()
    {
        float z = DashboardStyle.Dpi(this) / 96f;
        // Width is the caption width plus an 8z gap, the 40z track and 4 px of slack. Height is
        // 26z or the font height plus 6, whichever is larger. At 96 DPI a 60 px caption gives a
        // width of 112.
        Size = new Size(TextRenderer.MeasureText(Caption, Font).Width + (int)(8 * z) + (int)(40 * z) + 4, Math.Max((int)(26 * z), Font.Height + 6));
        AccessibleName = Caption;     // 읽어 주는 도구엔 글씨 자신이 이름
    }

    internal DeskSwitch()
    {
        // Setting a transparent back colour requires SupportsTransparentBackColor, and it lets the
        // parent show through around the track.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        // 키보드로도 — 스페이스로 바꾼다.
        TabStop = true;
        // The default size is in raw pixels and is not scaled for DPI. FitCaption replaces it.
        Size = new Size(96, 26);
        AccessibleRole = AccessibleRole.CheckButton;
        Click += (_, _) => Checked = !Checked;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Space) Checked = !Checked; };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        float z = DashboardStyle.Dpi(this) / 96f;
        // The caption layout puts the track 8z after the measured text and returns early, so the
        // focus rectangle below is drawn only in the layout without a caption.
        if (Caption.Length > 0)
        {
            int textWidth = TextRenderer.MeasureText(Caption, Font).Width;
            TextRenderer.DrawText(e.Graphics, Caption, Font, new Rectangle(0, 0, textWidth + 2, Height), DeskArt.Ink, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            var captionBody = new RectangleF(textWidth + 8 * z, (Height - 22 * z) / 2, 40 * z, 22 * z);
            DeskArt.Switch(e.Graphics, captionBody, _checked);
            return;
        }
        else
        {
            // The track starts 1 px from the left and is vertically centred. The label starts 10z
            // to the right of the track and takes the rest of the width.
            var body = new RectangleF(1, (Height - 22 * z) / 2, 40 * z, 22 * z);
            DeskArt.Switch(e.Graphics, body, _checked);
            if (ShowText)
                TextRenderer.DrawText(e.Graphics, _checked ? "켜짐" : "꺼짐", Font, new Rectangle((int)(body.Right + 10 * z), 0, Width - (int)(body.Right + 10 * z), Height), _checked ? DeskArt.Green : DeskArt.Sub, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        if (Focused)
            ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
    }

    // 초점이 바뀌면 다시 그린다 — 초점 표시를 위해
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
