/*
 * Turns a leading emoji in control and menu text into a glyph from the Segoe Fluent Icons font, or
 * Segoe MDL2 Assets when that font is missing, and draws the glyph beside the rest of the text.
 * StandardUiIcons holds the emoji-to-glyph table, splits text with it, caches icon fonts by pixel
 * size and draws a glyph centered in a rectangle. The label, the group box and the menu renderer
 * each split their text at measure or paint time, and the label and group box fall back to stock
 * drawing when no known emoji leads it. The Text property itself is never rewritten: the emoji
 * stays in it and is only left out when painted, so measuring and painting have to split the text
 * the same way.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalvaTec;

internal static class StandardUiIcons
{
    /// <summary>
    /// Split scans this table in order and takes the first emoji the text starts with, so when an
    /// entry is listed twice, as the save emoji is, the first one wins. Each emoji is compared
    /// ordinally, code unit by code unit, so the variation-selector form of a symbol still matches
    /// its bare entry.
    /// </summary>
    internal static readonly (string Emoji, string Glyph, string Caption)[] Symbols =
    {
        ("🔍","\uE721","검색"),("🔎","\uE721","확대"),("✂","\uE8C6","잘라내기"),("💾","\uE74E","저장"),("🗑","\uE74D","삭제"),
        ("📁","\uE8B7","폴더"),("📂","\uE838","폴더 열기"),("📋","\uE77F","붙여넣기"),("🖨","\uE749","인쇄"),
        ("📎","\uE723","첨부"),("🏷","\uE8EC","지정"),("🧹","\uE894","삭제"),("🤖","\uE713","AI 도구"),
        ("⚙","\uE713","설정"),("↺","\uE7AD","왼쪽 회전"),("↻","\uE7AD","오른쪽 회전"),
        ("⟳","\uE72C","새로고침"),("🔄","\uE72C","새로고침"),("▶","\uE768","시작"),("⏹","\uE71A","중지"),
        ("＋","\uE710","추가"),("✕","\uE711","닫기"),("❌","\uE711","닫기"),("❎","\uE711","취소"),
        ("✅","\uE73E","완료"),("✔","\uE73E","확인"),("✓","\uE73E","확인"),("⚠","\uE7BA","주의"),
        ("ℹ","\uE946","안내"),("💡","\uE82F","도움말"),("❓","\uE897","도움말"),("📈","\uE9D9","추이"),
        ("📉","\uE9D9","추이"),("📊","\uE9D9","통계"),("💰","\uE8C7","수금"),("💵","\uE8C7","금액"),("💸","\uE8C7","지급"),
        ("💳","\uE8C7","카드"),("🏦","\uE80F","은행"),("📦","\uE7B8","품목"),("🛃","\uE9D5","유통이력"),("📟","\uE8EA","핸드터미널"),
        ("🛒","\uE7BF","매입"),
        ("🧾","\uE8A5","영수증"),("📒","\uE82D","장부"),("📃","\uE8A5","문서"),("📄","\uE8A5","문서"),("📝","\uE70F","작성"),
        ("✏","\uE70F","수정"),("✍","\uE70F","작성"),("📑","\uE8A5","문서 목록"),("📚","\uE82D","보관함"),
        ("📖","\uE82D","사용설명서"),("📕","\uE82D","장부"),("📌","\uE718","고정"),("📍","\uE707","위치"),
        ("🔗","\uE71B","연결"),("📢","\uE789","공지"),("📣","\uE789","공지"),("🔔","\uE7F4","알림"),
        ("📥","\uE896","가져오기"),("📤","\uE898","내보내기"),("💾","\uE74E","저장"),
        ("📨","\uE724","메시지"),("📩","\uE724","메시지"),("✉","\uE715","메일"),("✈","\uE724","전송"),
        ("🚀","\uE724","전송"),("📬","\uE715","수신함"),("👤","\uE77B","담당자"),("👥","\uE716","거래처"),
        ("🧑","\uE77B","담당자"),("🏢","\uE80F","사업장"),("🏪","\uE719","매장"),("🏠","\uE80F","홈"),
        ("☎","\uE717","전화"),("📞","\uE717","전화"),("📱","\uE8EA","휴대폰"),("📲","\uE8EA","휴대폰 연결"),
        ("💻","\uE7F8","PC"),("🖥","\uE7F4","화면"),("🔐","\uE72E","보안"),("🔒","\uE72E","잠금"),
        ("🔓","\uE785","잠금 해제"),("🔑","\uE8D7","인증키"),("☁","\uE753","클라우드"),
        ("🌐","\uE774","인터넷"),("📷","\uE722","사진"),("🖼","\uE91B","이미지"),("🎤","\uE720","음성"),
        ("🕒","\uE823","시간"),("⏰","\uE823","기한"),("⏳","\uE916","대기"),("📅","\uE787","날짜"),("🗓","\uE787","일정"),
        ("📆","\uE787","날짜"),("🔧","\uE90F","도구"),("🛠","\uE90F","도구"),("⚖","\uE8EF","무게"),
        ("🔀","\uE8B1","변환"),("↩","\uE7A7","되돌리기"),("↪","\uE7A6","다시 실행"),("◀","\uE72B","이전"),
        ("⤵","\uE896","아래로"),("★","\uE734","즐겨찾기"),("⭐","\uE734","즐겨찾기"),("🥩","\uE7B8","축산물"),("🥬","\uE7B8","농산물"),
        ("🎯","\uE81D","대상"),("📐","\uE8EF","규격"),("🧮","\uE8EF","계산"),("💬","\uE8F2","상담"),
        ("🆕","\uE710","신규"),("❗","\uE7BA","주의"),("🏭","\uE80F","매입처"),("🏬","\uE719","매장"),
        ("💼","\uE821","업무"),("🚚","\uE7B8","배송"),("🧰","\uE90F","도구"),("🛡","\uE72E","보안"),
        ("🔃","\uE72C","새로고침"),("⊕","\uE710","추가"),("➕","\uE710","추가")
    };

    /// <summary>
    /// Holds one shared Font per pixel size for the life of the process. Callers get the cached
    /// instance and must not dispose it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, Font> Fonts = new();

    /// <summary>
    /// Sizes under 10 pixels are raised to 10, so a 6-pixel request and a 10-pixel request share
    /// the same Font.
    /// </summary>
    internal static Font FontFor(int pixels) => Fonts.GetOrAdd(Math.Max(10, pixels), size =>
    {
        Font font = new("Segoe Fluent Icons", size, FontStyle.Regular, GraphicsUnit.Pixel);
        // When a requested family is not installed, System.Drawing substitutes another font, and
        // the Name it reports then differs. That mismatch is how the missing font is detected
        // before falling back to the older icon font.
        if (font.Name.Equals("Segoe Fluent Icons", StringComparison.OrdinalIgnoreCase))
            return font;
        font.Dispose();
        return new Font("Segoe MDL2 Assets", size, FontStyle.Regular, GraphicsUnit.Pixel);
    });

    internal static (string Glyph, string Text) Split(string value)
    {
        string text = (value ?? "").TrimStart();
        foreach ((string emoji, string glyph, _) in Symbols)
        {
            if (!text.StartsWith(emoji, StringComparison.Ordinal)) continue;
            // Drops the U+FE0F variation selector that often follows a symbol, along with any
            // spaces or tabs, so only the caption remains.
            string rest = text[emoji.Length..].TrimStart('\uFE0F', ' ', '\t');
            return (glyph, rest);
        }
        return ("", value ?? "");
    }

    internal static string CleanCaption(string text)
    {
        // Keeps a leading list number such as "2) " or "3. " and strips an emoji only when it
        // comes after that number. For example, "2) 📁 폴더" becomes "2) 폴더".
        var m = Regex.Match(text, @"^\s*\d+[.,)]\s*");
        if (m.Success) return m.Value + Split(text[m.Length..]).Text;
        return Split(text).Text;
    }

    internal static void Draw(Graphics graphics, string glyph, Rectangle bounds, Color color)
    {
        // Saving and restoring the state keeps the changed TextRenderingHint from leaking into
        // whatever the caller draws next on the same Graphics.
        GraphicsState state = graphics.Save();
        try
        {
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using SolidBrush brush = new(color);
            using StringFormat formatter = new()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            // The glyph fills 82% of the shorter side of the bounds. A 20×30 box gets a 16-pixel
            // font, and very small boxes still get the 10-pixel minimum from FontFor.
            graphics.DrawString(glyph, FontFor((int)(Math.Min(bounds.Width, bounds.Height) * 0.82f)),
                brush, bounds, formatter);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Returns a new square bitmap with the glyph drawn on a transparent background. The caller
    /// owns the bitmap and must dispose it.
    /// </summary>
    internal static Image Bitmap(string glyph, int size, Color color)
    {
        Bitmap bitmap = new(size, size);
        using Graphics g = Graphics.FromImage(bitmap);
        g.Clear(Color.Transparent);
        Draw(g, glyph, new Rectangle(0, 0, size, size), color);
        return bitmap;
    }

    /// <summary>
    /// Maps a page key to its glyph. Several keys share a glyph, and any key not listed gets the
    /// same glyph as "sales".
    /// </summary>
    internal static string ForPage(string key) => key switch
    {
        "dashboard" => "\uE80F",
        "purchases" or "purchase" or "partner_transaction_supplier" => "\uE7BF",
        "sales" or "partner_transaction_store" => "\uE8A5",
        "auto_purchase" or "order_input" or "ai_chat" => "\uE722",
        "partners" or "supplier_mgmt" or "partner_store" or "customer_mgmt" or "store_mgmt" or "partner_supplier" => "\uE716",
        "products" or "stock" or "standard_item" or "meat_report" or "product_mgmt" => "\uE7B8",
        "pass_report" => "\uE9D5",
        "pos_link" => "\uE8EA",
        "group_buy" => "\uE7BF",
        "telegram" or "po_board" or "co_links" or "po_vendors" or "telegram_inbox" or "delivery_order" or
        "delivery_staff" or "purchase_order" or "orders" or "co_hot" => "\uE724",
        "cash_flow" or "expense" or "payroll" or "commission" or "bank_transaction" or "card_expense" or
        "receivable_payable" => "\uE8C7",
        "sale_profit" or "price_trend" or "statistics" or "margin_analysis" or "partner_ranking" or
        "purchase_sales_summary" => "\uE9D9",
        "settings" or "extensions" or "env_settings" or "integration_settings" => "\uE713",
        "remote_support" or "remote" or "remote_support_lounge" => "\uE8F2",
        "business_card" or "employee_manage" => "\uE77B",
        "daily_closing" or "attendance" or "leave_manage" => "\uE787",
        "contract_archive" or "ledger" or "receipt_archive" or "help" => "\uE82D",
        "about" or "info" => "\uE946",
        "trash" => "\uE74D",
        "print" => "\uE749",
        "activity_log" => "\uE81C",
        "excel" or "hometax_import" => "\uE80A",
        "data_management" => "\uE74E",
        _ => "\uE8A5"
    };
}

/// <summary>
/// Draws a label whose text starts with a known emoji as a glyph at the left, with the remaining
/// text wrapped to its right.
/// </summary>
internal sealed class StandardIconLabel : Label
{
    public StandardIconLabel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.CacheText, true);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        var (glyph, text) = StandardUiIcons.Split(Text);
        // With no known emoji, an Image or a border, the label keeps stock measuring, so the glyph
        // layout below applies only to plain borderless text labels.
        if (glyph.Length == 0 || Image is not null || BorderStyle != BorderStyle.None)
            // Mono measures a label asked with no width on unwrapped lines and only then cuts the width
            // to MaximumSize, so a wrapping label told its panel too little height: ask at that width,
            // as Windows Forms does by itself.
            return base.GetPreferredSize(MaximumSize.Width > 0 && (proposedSize.Width <= 1 || proposedSize.Width > MaximumSize.Width)
                ? new Size(MaximumSize.Width, proposedSize.Height) : proposedSize);

        // Icon size is 20 pixels at 96 DPI, scaled with the DPI and never below 16. At 144 DPI it
        // is 30. OnPaint and this method must use the same formula, or the text will wrap
        // differently from how it was measured.
        int icon = Math.Max(16, (int)(20 * this.DeviceDpi / 96f));
        // A proposed width of 0, 1 or int.MaxValue means no width constraint, so the text is
        // measured on unwrapped lines unless MaximumSize narrows it.
        int width = proposedSize.Width > 1 && proposedSize.Width < int.MaxValue
            ? proposedSize.Width
            : int.MaxValue;
        if (MaximumSize.Width > 0) width = Math.Min(width, MaximumSize.Width);
        TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding |
                                (UseMnemonic ? TextFormatFlags.Default : TextFormatFlags.NoPrefix);
        // Leaves room for the padding, the icon and the 5-pixel gap before the text. For example,
        // a 200-pixel width with no padding at 96 DPI leaves 175 pixels for text, and the result
        // never drops below 1.
        int textWidth = width == int.MaxValue
            ? int.MaxValue
            : Math.Max(1, width - Padding.Horizontal - icon - 5);
        Size textSize = TextRenderer.MeasureText(text, Font, new Size(textWidth, int.MaxValue), flags);
        // Adds back the icon, the gap and the padding, plus one spare pixel so the measured text
        // is not clipped when painted.
        int preferredWidth = textSize.Width + icon + 5 + Padding.Horizontal + 1;
        // A single short line is still as tall as the icon.
        int preferredHeight = Math.Max(textSize.Height, icon) + Padding.Vertical;
        if (MaximumSize.Width > 0) preferredWidth = Math.Min(preferredWidth, MaximumSize.Width);
        if (MaximumSize.Height > 0) preferredHeight = Math.Min(preferredHeight, MaximumSize.Height);
        return new Size(Math.Max(preferredWidth, MinimumSize.Width), Math.Max(preferredHeight, MinimumSize.Height));
    }

    /// <summary>
    /// Paints the icon at the left of the padded content area and draws the remaining text to its
    /// right, taking its alignment from TextAlign.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var (glyph, text) = StandardUiIcons.Split(Text);
        // Uses the same test as GetPreferredSize, so a label that is measured by the stock code is
        // also painted by it.
        if (glyph.Length == 0 || Image is not null || BorderStyle != BorderStyle.None)
        {
            base.OnPaint(e);
            return;
        }
        Rectangle content = Rectangle.FromLTRB(Padding.Left, Padding.Top,
            Width - Padding.Right, Height - Padding.Bottom);
        int icon = Math.Max(16, (int)(20 * this.DeviceDpi / 96f));
        TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
        if (TextAlign is ContentAlignment.MiddleLeft or ContentAlignment.MiddleCenter or ContentAlignment.MiddleRight)
            flags |= TextFormatFlags.VerticalCenter;
        else if (TextAlign is ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight)
            flags |= TextFormatFlags.Bottom;
        if (TextAlign is ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter)
            flags |= TextFormatFlags.HorizontalCenter;
        else if (TextAlign is ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight)
            flags |= TextFormatFlags.Right;
        Color color = Enabled ? ForeColor : SystemColors.GrayText;
        int y = content.Y;
        // The icon is centered only for middle alignments. For top and bottom alignments it stays
        // at the top of the content.
        if ((flags & TextFormatFlags.VerticalCenter) != 0) y += Math.Max(0, (content.Height - icon) / 2);
        StandardUiIcons.Draw(e.Graphics, glyph, new Rectangle(content.X, y, icon, icon), color);
        content.X += icon + 5;
        // Clamped to zero so a label narrower than its icon does not get a negative text width.
        content.Width = Math.Max(0, content.Width - icon - 5);
        TextRenderer.DrawText(e.Graphics, text, Font, content, color, flags);
    }
}

/// <summary>
/// Draws a group box whose caption starts with a known emoji as a frame with the glyph and caption
/// in a header band across its top edge.
/// </summary>
internal sealed class StandardIconGroupBox : GroupBox
{
    public StandardIconGroupBox()
    {
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var (glyph, text) = StandardUiIcons.Split(Text);
        if (glyph.Length == 0)
        {
            base.OnPaint(e);
            return;
        }
        // The header is at least one text line plus 2 pixels tall, and at least the DPI-scaled
        // 20-pixel icon.
        int headerHeight = Math.Max(Font.Height + 2, (int)(20 * this.DeviceDpi / 96f));
        Color color = Enabled ? ForeColor : SystemColors.GrayText;
        using Pen border = new(UiTheme.Border);
        // The frame starts halfway down the header, so its top line runs through the middle of the
        // icon and caption.
        e.Graphics.DrawRectangle(border, 0, headerHeight / 2, Math.Max(0, Width - 1),
            Math.Max(0, Height - headerHeight / 2 - 1));
        Size textSize = TextRenderer.MeasureText(text, Font);
        using SolidBrush background = new(BackColor);
        // Paints the back color over the frame line behind the icon and caption. The fill starts 8
        // pixels in and is capped at Width − 16, so the frame line stays visible at both ends.
        e.Graphics.FillRectangle(background, 8, 0, Math.Min(Math.Max(0, Width - 16), textSize.Width + headerHeight + 10), headerHeight);
        StandardUiIcons.Draw(e.Graphics, glyph, new Rectangle(9, 0, headerHeight, headerHeight), color);
        // The caption is one line and gets an ellipsis when it runs past the right side of the
        // box.
        TextRenderer.DrawText(e.Graphics, text, Font,
            new Rectangle(14 + headerHeight, 0, Math.Max(0, Width - headerHeight - 24), headerHeight), color,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// Menu and tool strip renderer that removes leading emoji from drop-down menu text and draws a
/// glyph next to other items whose text starts with a known emoji.
/// </summary>
internal sealed class StandardIconMenuRenderer : ToolStripProfessionalRenderer
{
    public StandardIconMenuRenderer() { }
    public StandardIconMenuRenderer(ProfessionalColorTable table) : base(table) { }

    /// <summary>
    /// Removes a known emoji, then any other leading run of symbol characters followed by
    /// whitespace. For example, "→ 다음" becomes "다음" and "12. → 다음" becomes "12. 다음", while "→다음" is
    /// left as it is because no space follows the symbol. If nothing would remain, the original
    /// text is returned.
    /// </summary>
    internal static string PlainMenuText(string text)
    {
        string source = text ?? "";
        string withoutIcon = StandardUiIcons.Split(source).Text;
        // The first character may not be a letter, digit, whitespace, opening bracket or quote, so
        // bracketed or quoted captions are never stripped.
        Match symbol = Regex.Match(withoutIcon, @"^\s*[^\p{L}\p{N}\s(\[\{<'""][^\p{L}\p{N}(\[\{<'""]*?\s+");
        string value = symbol.Success ? withoutIcon[symbol.Length..] : withoutIcon;
        Match numbered = Regex.Match(value, @"^(\d{1,2}\.\s*)[^\p{L}\p{N}\s(\[\{<'""][^\p{L}\p{N}(\[\{<'""]*?\s+");
        // Requiring text after the match keeps a caption that is only a number and a symbol from
        // being cut down to the bare number.
        if (numbered.Success && numbered.Length < value.Length)
            value = numbered.Groups[1].Value + value[numbered.Length..];
        return value.Length > 0 ? value : source;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Items in drop-down menus get their text cleaned but no glyph. A new event argument is
        // built only when the cleaned text differs from the original.
        if (e.Item is ToolStripMenuItem && e.Item.Owner is ToolStripDropDownMenu)
        {
            string cleaned = PlainMenuText(e.Text);
            base.OnRenderItemText(cleaned == e.Text ? e : new ToolStripItemTextRenderEventArgs(e.Graphics, e.Item,
                cleaned, e.TextRectangle, e.TextColor, e.TextFont, e.TextFormat));
            return;
        }
        var (glyph, text) = StandardUiIcons.Split(e.Text);
        if (glyph.Length == 0)
        {
            if (e.Item.Image is null && e.Item is ToolStripMenuItem &&
                e.Item.Owner is ToolStripDropDownMenu menu && menu.ShowImageMargin)
            {
                string key = NewIconArt.MenuKeyFor(e.Text ?? "");
                if (!string.IsNullOrWhiteSpace(key))
                {
                    int icon = Math.Min(20, Math.Max(16, e.Item.Height - 4));
                    Bitmap? image = NewIconArt.Menu(key, icon, e.TextColor);
                    if (image is not null)
                    {
                        Rectangle rect = e.TextRectangle;
                        e.Graphics.DrawImage(image, Math.Max(2, rect.Left - icon - 5),
                            rect.Top + Math.Max(0, (rect.Height - icon) / 2), icon, icon);
                    }
                }
            }
            base.OnRenderItemText(e);
            return;
        }
        // Any other item with a known emoji gets the glyph drawn just left of its text rectangle,
        // 5 pixels from the text and at least 2 pixels from the edge, unless the item already
        // shows its own Image.
        Rectangle rectangle = e.TextRectangle;
        if (e.Item.Image is null)
        {
            // The icon is capped at 20 pixels and at the item's own height.
            int icon = Math.Min(20, e.Item.Height);
            StandardUiIcons.Draw(e.Graphics, glyph,
                new Rectangle(Math.Max(2, rectangle.Left - icon - 5),
                    rectangle.Top + Math.Max(0, (rectangle.Height - icon) / 2), icon, icon), e.TextColor);
        }
        // The text is always drawn without the emoji, even when the item's Image took the place of
        // the glyph.
        base.OnRenderItemText(new ToolStripItemTextRenderEventArgs(e.Graphics, e.Item, text,
            rectangle, e.TextColor, e.TextFont, e.TextFormat));
    }
}
