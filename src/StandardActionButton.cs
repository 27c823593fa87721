using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace JalvaTec;

// Flat action button that draws its leading Unicode symbol
// -- 🔍 ✂ 💾 🗑 📁 📋 🖨 📎 🏷 🧹 🤖 ⚙ ↺ ↻ ⟳ ▶ ⏹ ＋ ✕ -- as the matching
// Windows standard icon glyph (Segoe Fluent Icons, else Segoe MDL2
// Assets), centred beside the caption. Anything not in the table keeps
// the default button behaviour.
internal sealed class StandardActionButton : Button {
    private static readonly (string Emoji, string Icon, string Name)[] Symbols = {
        ("🔍", "\uE721", "검색"),
        ("🔎", "\uE721", "확대"),
        ("✂", "\uE8C6", "잘라내기"),
        ("💾", "\uE74E", "저장"),
        ("🗑", "\uE74D", "삭제"),
        ("📁", "\uE8B7", "폴더"),
        ("📂", "\uE8B7", "폴더 열기"),
        ("📋", "\uE77F", "붙여넣기"),
        ("🖨", "\uE749", "인쇄"),
        ("📎", "\uE723", "첨부"),
        ("🏷", "\uE8EC", "지정"),
        ("🧹", "\uE894", "삭제"),
        ("🤖", "\uE713", "AI 도구"),
        ("⚙", "\uE713", "설정"),
        ("↺", "\uE7AD", "왼쪽 회전"),
        ("↻", "\uE7AD", "오른쪽 회전"),
        ("⟳", "\uE72C", "새로고침"),
        ("▶", "\uE768", "시작"),
        ("⏹", "\uE71A", "중지"),
        ("＋", "\uE710", "추가"),
        ("✕", "\uE711", "삭제"),
    };

    // Back colour a flat, coloured button shows while disabled
    internal static readonly Color DisabledBack = Color.FromArgb(229, 231, 235);

    private Font? _symbolFont;
    private int _fontDpi;
    private bool _hover;
    private bool _pressed;
    // The enabled back parked while the button is disabled, and whether
    // the disabled back was put there by this button itself
    private Color? _enabledBack;
    private bool _ownSwap;
    private bool _quiet;

    public StandardActionButton() {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw
                | ControlStyles.CacheText,
            true);
    }

    // The leading emoji maps onto its standard-icon glyph; anything
    // without one keeps the emoji (and the default button paint). The
    // fourth value marks ↺, which shares ↻'s glyph and is drawn mirrored
    private (string Icon, string Caption, string Name, bool Flip) Symbol() {
        string text = Text.TrimStart();
        foreach ((string emoji, string icon, string name) in StandardUiIcons.Symbols) {
            if (text.StartsWith(emoji, StringComparison.Ordinal)) {
                return (
                    icon,
                    text[emoji.Length..].TrimStart('\uFE0F', ' ', '\t'),
                    name,
                    emoji == "↺");
            }
        }

        // An empty Icon makes sizing and painting fall back to the base button.
        return ("", text, "", false);
    }

    private Font SymbolFont() {
        // The cached font is tied to the DPI it was built for. A DPI change disposes it and builds
        // a new one, so the glyph keeps its 16px-per-96-DPI size.
        if (_symbolFont != null && _fontDpi == this.DeviceDpi) {
            return _symbolFont;
        }

        _symbolFont?.Dispose();
        _fontDpi = this.DeviceDpi;
        // 16px at 96 DPI, scaled with the device DPI; Segoe Fluent Icons
        // where present (Win11), else Segoe MDL2 Assets (Win10)
        float size = 16f * this.DeviceDpi / 96f;
        Font font = new("Segoe Fluent Icons", size, FontStyle.Regular, GraphicsUnit.Pixel);
        // The Font constructor quietly substitutes another family when the named one is not
        // installed, so the resulting Name shows whether Segoe Fluent Icons really exists.
        if (!font.Name.Equals("Segoe Fluent Icons", StringComparison.OrdinalIgnoreCase)) {
            font.Dispose();
            font = new Font("Segoe MDL2 Assets", size, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        return _symbolFont = font;
    }

    protected override void OnMouseEnter(EventArgs e) {
        _hover = true;
        KeepHoverReadable();
        base.OnMouseEnter(e);
        Invalidate();
    }

    // A mouse-over or pressed colour that cannot carry the ink (contrast
    // below 3:1) is replaced by a shade of the back colour, the pressed
    // one shaded harder.
    internal void KeepHoverReadable() {
        if (FlatStyle != FlatStyle.Flat || BackColor.A == 0) {
            return;
        }

        Color hover = FlatAppearance.MouseOverBackColor;
        // An empty hover colour is always replaced by a shade. An empty pressed colour is left
        // alone, and the paint darkens the back by 8% instead.
        if (hover.IsEmpty || Contrast(ForeColor, hover) < 3.0) {
            FlatAppearance.MouseOverBackColor = Shade(BackColor, ForeColor, 0.12f);
        }

        Color pressed = FlatAppearance.MouseDownBackColor;
        if (!pressed.IsEmpty && Contrast(ForeColor, pressed) < 3.0) {
            FlatAppearance.MouseDownBackColor = Shade(BackColor, ForeColor, 0.20f);
        }
    }

    /// <summary>
    /// Picks black for light ink (luminance over 0.5) and white for dark ink, so the shaded back
    /// moves away from the ink.
    /// </summary>
    internal static Color Shade(Color back, Color ink, float amount) =>
        UiTheme.Blend(back, Luminance(ink) > 0.5
            ? Color.Black
            : Color.White, amount);

    // WCAG contrast ratio of two colours
    internal static double Contrast(Color a, Color b) {
        double la = Luminance(a), lb = Luminance(b);
        // The 0.05 keeps the ratio finite: black on white gives (1 + 0.05) / (0 + 0.05) = 21, and
        // equal colours give 1.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private static double Luminance(Color c) {
        double Ch(int v) {
            double x = v / 255.0;
            // Converts an sRGB channel to linear light before weighting.
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Ch(c.R) + 0.7152 * Ch(c.G) + 0.0722 * Ch(c.B);
    }

    // The custom symbol paint reads ForeColor on every repaint, so a late
    // colour change must not leave the glyph in the old ink
    protected override void OnForeColorChanged(EventArgs e) {
        base.OnForeColorChanged(e);
        // While disabled, the back is the neutral one, so hover colours are not adjusted against
        // it.
        if (Enabled) {
            KeepHoverReadable();
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e) {
        _hover = false;
        _pressed = false;
        base.OnMouseLeave(e);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        // Only the left button shows the pressed colour.
        _pressed = e.Button == MouseButtons.Left;
        base.OnMouseDown(e);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        _pressed = false;
        base.OnMouseUp(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e) {
        if (!Enabled) {
            SwapToDisabledBack();
        } else if (_enabledBack is Color enabled) {
            _enabledBack = null;
            // Restore the enabled back unless something restyled the
            // button while it was disabled -- a forced new colour stays
            if (BackColor.ToArgb() == DisabledBack.ToArgb()
                && _ownSwap) {
                SetBackQuietly(enabled);
            }

            _ownSwap = false;
        }

        base.OnEnabledChanged(e);
        Invalidate();
    }

    // A back set while disabled becomes the new enabled back, and the
    // disabled back is swapped in again
    protected override void OnBackColorChanged(EventArgs e) {
        // Colour changes made by SetBackQuietly are ignored here. Otherwise parking the disabled
        // back would look like an outside restyle and discard the parked enabled back.
        if (!_quiet && !Enabled) {
            _ownSwap = false;
            _enabledBack = null;
            SwapToDisabledBack();
        }

        base.OnBackColorChanged(e);
        if (Enabled) {
            KeepHoverReadable();
            Invalidate();
        }
    }

    private void SwapToDisabledBack() {
        if (FlatStyle == FlatStyle.Flat && BackColor.A > 0
            && BackColor.ToArgb() != DisabledBack.ToArgb()) {
            _enabledBack = BackColor;
            SetBackQuietly(DisabledBack);
            _ownSwap = true;
        }
    }

    private void SetBackQuietly(Color c) {
        _quiet = true;
        try {
            BackColor = c;
        } finally {
            _quiet = false;
        }
    }

    protected override void OnTextChanged(EventArgs e) {
        base.OnTextChanged(e);
        var symbol = Symbol();
        // An icon-only button keeps its role in accessibility tooling
        if (symbol.Icon.Length > 0 && symbol.Caption.Length == 0
            && string.IsNullOrEmpty(AccessibleName)) {
            AccessibleName = symbol.Name;
        }

        Invalidate();
    }

    public override Size GetPreferredSize(Size proposedSize) {
        var symbol = Symbol();
        if (symbol.Icon.Length == 0 || Image != null
            || FlatStyle != FlatStyle.Flat) {
            return base.GetPreferredSize(proposedSize);
        }

        // 27px icon slot with a caption, 20px icon-only, 6px trailing
        // and 10px vertical slack; all scaled by the device DPI
        float k = this.DeviceDpi / 96f;
        var caption = symbol.Caption.Length == 0
            ? Size.Empty
            : TextRenderer.MeasureText(
                symbol.Caption,
                Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding
                    | TextFormatFlags.SingleLine
                    | (UseMnemonic
                        ? 0
                        : TextFormatFlags.NoPrefix));

        // The 27px slot is the 20px icon plus the 7px gap used by the paint. Example at 144 DPI (k
        // = 1.5): 41 + caption + padding + borders + 9.
        int width = (int)Math.Ceiling((symbol.Caption.Length == 0 ? 20 : 27) * k)
            + caption.Width + Padding.Horizontal
            + FlatAppearance.BorderSize * 2
            + (int)Math.Ceiling(6 * k);
        // The height is never below the 20px icon, and 10px of slack is added. At 144 DPI that is
        // at least 30 + 15.
        int height = Math.Max(
                caption.Height,
                (int)Math.Ceiling(20 * k))
            + Padding.Vertical + FlatAppearance.BorderSize * 2
            + (int)Math.Ceiling(10 * k);
        width = Math.Max(MinimumSize.Width, width);
        height = Math.Max(MinimumSize.Height, height);
        if (MaximumSize.Width > 0) {
            width = Math.Min(MaximumSize.Width, width);
        }

        if (MaximumSize.Height > 0) {
            height = Math.Min(MaximumSize.Height, height);
        }

        return new Size(width, height);
    }

    protected override void OnPaint(PaintEventArgs e) {
        var symbol = Symbol();
        // Images, non-flat styles and unmapped text all keep the base paint and sizing.
        if (symbol.Icon.Length == 0 || Image != null
            || FlatStyle != FlatStyle.Flat) {
            base.OnPaint(e);
            return;
        }

        var g = e.Graphics;
        Color back = BackColor;
        if (Enabled && _hover && !FlatAppearance.MouseOverBackColor.IsEmpty) {
            back = FlatAppearance.MouseOverBackColor;
        }

        if (Enabled && _pressed) {
            back = FlatAppearance.MouseDownBackColor.IsEmpty
                ? ControlPaint.Dark(back, 0.08f)
                : FlatAppearance.MouseDownBackColor;
        }

        using (var brush = new SolidBrush(back)) {
            g.FillRectangle(brush, ClientRectangle);
        }

        int borderWidth = FlatAppearance.BorderSize;
        if (borderWidth > 0) {
            using var pen = new Pen(
                FlatAppearance.BorderColor.IsEmpty
                    ? UiTheme.Border
                    : FlatAppearance.BorderColor,
                borderWidth);
            if (borderWidth == 1) {
                // A 1px pen is drawn at Width − 1 / Height − 1 so the right and bottom edges stay
                // inside. Thicker pens straddle the path, so the rectangle is inset by half the
                // width.
                g.DrawRectangle(pen, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            } else {
                g.DrawRectangle(
                    pen,
                    borderWidth / 2f,
                    borderWidth / 2f,
                    Width - borderWidth,
                    Height - borderWidth);
            }
        }

        // Disabled buttons draw in the system grey regardless of ForeColor.
        Color ink = Enabled ? ForeColor : SystemColors.GrayText;
        float k = this.DeviceDpi / 96f;
        int icon = (int)Math.Ceiling(20 * k);
        int gap = symbol.Caption.Length == 0
            ? 0
            : (int)Math.Ceiling(7 * k);
        var captionFlags = TextFormatFlags.SingleLine
            | TextFormatFlags.NoPadding
            | TextFormatFlags.VerticalCenter
            | TextFormatFlags.EndEllipsis;
        // Without mnemonics "&" is shown literally. With mnemonics but hidden keyboard cues, the
        // underline is hidden and the prefix is still consumed.
        if (!UseMnemonic) {
            captionFlags |= TextFormatFlags.NoPrefix;
        } else if (!ShowKeyboardCues) {
            captionFlags |= TextFormatFlags.HidePrefix;
        }

        int maxWidth = Math.Max(
            0,
            Width - Padding.Horizontal - 2 * borderWidth);
        // Measured without ellipsis to get the full width, then clipped to what is left after the
        // icon and gap. EndEllipsis shortens the drawn text to fit.
        int captionWidth = symbol.Caption.Length == 0
            ? 0
            : Math.Min(
                Math.Max(0, maxWidth - icon - gap),
                TextRenderer.MeasureText(
                        symbol.Caption,
                        Font,
                        new Size(int.MaxValue, int.MaxValue),
                        captionFlags
                            & ~TextFormatFlags.EndEllipsis)
                    .Width);
        int totalWidth = icon + gap + captionWidth;
        // Centred, but never starting inside the left border or padding. Icon-only buttons are
        // centred on the full width instead.
        int x = Math.Max(
            borderWidth + Padding.Left,
            (Width - totalWidth) / 2);
        if (symbol.Caption.Length == 0) {
            x = (Width - icon) / 2;
        }

        int y = (Height - icon) / 2;
        // The mirror transform and text hint are undone before the caption is drawn, so only the
        // glyph is flipped.
        var state = g.Save();
        try {
            g.TextRenderingHint =
                TextRenderingHint.AntiAliasGridFit;
            // A flipped icon is mirrored within its own slot; the caption
            // is drawn afterwards, unflipped
            if (symbol.Flip) {
                // Mirrors about the centre of the icon slot. A point p moves to 2x + icon − p, so
                // with x = 10 and icon = 20 the slot 10..30 maps onto itself.
                g.TranslateTransform(2 * x + icon, 0);
                g.ScaleTransform(-1, 1);
            }

            using var ink_ = new SolidBrush(ink);
            using var format = new StringFormat {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
            g.DrawString(
                symbol.Icon,
                SymbolFont(),
                ink_,
                new RectangleF(x, y, icon, icon),
                format);
        } finally {
            g.Restore(state);
        }

        if (captionWidth > 0) {
            TextRenderer.DrawText(
                g,
                symbol.Caption,
                Font,
                new Rectangle(
                    x + icon + gap,
                    0,
                    captionWidth,
                    Height),
                ink,
                captionFlags);
        }

        // The base button's focus cue is skipped along with its paint
        if (Focused && ShowFocusCues) {
            ControlPaint.DrawFocusRectangle(
                g,
                Rectangle.Inflate(ClientRectangle, -4, -4),
                ink,
                back);
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            _symbolFont?.Dispose();
        }

        base.Dispose(disposing);
    }
}
