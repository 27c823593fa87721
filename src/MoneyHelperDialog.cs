/*
 * Holds the data carriers for a money entry helper and the banner panel painted at its top.
 * MoneyParsed is one deposit or payment line read from input. MoneyHelperRow is an editable row
 * whose flags decide what later runs may overwrite. MoneyRecordResult pairs a row with the outcome
 * of recording it. MoneyHelperHero paints its content itself: every size is in 96-DPI units scaled
 * to the device, content is stacked top to bottom, and a sample table is added on the right only
 * in wide, non-compact layouts.
 */
namespace JalvaTec;

/// <summary>텍스트·이미지(PDF)·AI 결과에서 뽑아낸 입금/지급 한 줄.</summary>
internal sealed record MoneyParsed(
    string Raw,
    IReadOnlyList<string> Names,
    MoneyDirection Direction,
    decimal Amount,
    DateTime? Date,
    DateTime? ForMonth,
    string InputKind,
    string FilePath = "",
    string BankFile = "");

/// <summary>월별 정리 표 한 줄.</summary>
internal sealed class MoneyHelperRow
{
    public bool Include;
    public string Kind = "수금";
    public long PartnerId;
    public string PartnerName = "";
    public string Who = "";
    public decimal Amount;
    public DateTime ActualDate;
    public DateTime BookedDate;
    public string Method = "계좌이체";
    public string Note = "";
    public bool Warn;
    public string Judge = "";
    public string Raw = "";
    public string InputKind = "";
    public string FilePath = "";
    public string BankFile = "";
    public string Fingerprint = "";
    /// <summary>지출 줄의 분류와 사용처(비용 관리에 적을 값).</summary>
    public string ExpenseCategory = "";
    public string ExpenseWhere = "";
    /// <summary>실제 확인한 날짜를 손댔으면 true — 재분석에서 OCR 값으로 안 덮어쓴다(1.35.25).</summary>
    public bool DateTouched;
    /// <summary>컬럼D는 AI가 요약한 후보다. 후보 2순위라 이력이 이겨도 여기로 덮이면 안 된다(1.35.27).</summary>
    public bool PartnerPicked;
    /// <summary>사용자가 ☓한 줄 — 같은 이체로 다시 올려도 돌아오지 않게(1.35.28).</summary>
    public bool ForgetWho;
    /// <summary>중복검사 대기열 행 ID(1.37.0). 기록하지 않은 행은 0.</summary>
    public long QueueId;
    /// <summary>대기열에서 꺼낸 시각. "오늘 기록한 분" 집계는 이 시각을 기준으로 한다.</summary>
    public DateTime RecognizedAt;

    /// <summary>실제 거래일과 장부 기록일이 다르면 true.</summary>
    public bool Moved => ActualDate.Date != BookedDate.Date;
}

/// <summary>기록 시도 결과.</summary>
internal sealed record MoneyRecordResult(
    MoneyHelperRow Row, long PaymentId, string Error, bool BankLinked);

/// <summary>수금/지급 도우미 맨 위 설명 패널.</summary>
internal sealed class MoneyHelperHero : Panel
{
    /// <summary>
    /// Tags are drawn left to right in this order, and drawing stops at the first one that does not
    /// fit, so later entries drop out first as the panel narrows.
    /// </summary>
    private static readonly string[] Sources = { "은행 문자", "카톡 글", "엑셀·은행 내역", "캡처 사진" };

    /// <summary>
    /// Fixed example rows for the right-hand table; a Kind of "수금" is drawn in the accent colour,
    /// and any other Kind in the secondary colour.
    /// </summary>
    private static readonly (string Kind, string Partner, string Amount, string Result)[] Samples =
    {
        ("수금", "가나상회", "40,000", "미수 349,000원과 대조"),
        ("수금", "다라마트", "25,000", "10월분으로 잡음"),
        ("지급", "한빛농산", "88,000", "은행 내역과 연결"),
    };

    public MoneyHelperHero()
    {
        // Double buffering stops flicker, and ResizeRedraw repaints the whole control on every
        // resize, which the width-dependent layout below needs.
        DoubleBuffered = true;
        ResizeRedraw = true;
        Cursor = Cursors.IBeam;
        BackColor = Color.White;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Calling the base first keeps any attached Paint handlers running before the custom
        // drawing.
        base.OnPaint(e);
        var g = e.Graphics;
        // SelectableLabel.TextRenderer와 같은 기반 — GDI 기본 경로는 한글이 끊겨 찍힌다(1.34.12).
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // S converts 96-DPI units to device pixels; at 144 DPI k is 1.5, so pad becomes S(18) =
        // 27.
        float k = this.DeviceDpi / 96f;
        int S(float v) => (int)Math.Round(v * k);
        int pad = S(18f);

        bool compact = ScreenMode.IsCompact;
        bool wide = !compact && ClientSize.Width >= S(760f);
        // Font sizes are in points and scale with DPI on their own, so only rectangles and offsets
        // pass through S.
        using var titleFont = new Font("맑은 고딕", 14f, FontStyle.Bold);

        // left is the width of the left column, not a position: at 96 DPI and 1000 px wide this
        // gives 460 − 18 = 442 when wide, and 1000 − 36 = 964 otherwise.
        int left = wide ? (int)(ClientSize.Width * 0.46f) - pad : ClientSize.Width - pad * 2;
        int y = S(14f);

        TextRenderer.DrawText(g, "복사해서 붙여넣기만 하세요", titleFont,
            new Rectangle(pad, y, left, S(30f)), UiTheme.AccentDark,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        y += S(32f);

        using (var bodyFont = new Font("맑은 고딕", 9.5f))
        {
            // Compact mode skips both explanatory sentences, so the tags sit directly under the
            // title.
            if (!compact)
            {
                TextRenderer.DrawText(g, "Ctrl+V 또는 끌어다 놓기. 여러 건을 섞어서 한 번에 넣어도 됩니다.",
                    bodyFont, new Rectangle(pad, y, left, S(22f)), UiTheme.TextSecondary,
                    TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                y += S(32f);
            }

            using var tagFont = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            int tagX = pad;
            using (var tagPen = new Pen(UiTheme.Accent, 1f))
            {
                foreach (var src in Sources)
                {
                    // Each tag gets 16 units of horizontal padding around its measured text.
                    int tagW = TextRenderer.MeasureText(g, src, tagFont).Width + S(16f);
                    // Because this is a break and not a skip, a shorter tag later in the list is
                    // not drawn once an earlier one overflows.
                    if (tagX + tagW > pad + left) break;
                    var r = new Rectangle(tagX, y, tagW, S(28f));
                    using (var path = Round(r, S(6f)))
                    using (var fill = new SolidBrush(UiTheme.AccentSoft))
                    {
                        g.FillPath(fill, path);
                        g.DrawPath(tagPen, path);
                    }
                    TextRenderer.DrawText(g, src, tagFont, r, UiTheme.AccentDark,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    tagX += tagW + S(6f);
                }
            }
            // The tag row always takes 40 units, even when no tag fits.
            y += S(40f);

            if (!compact)
            {
                TextRenderer.DrawText(g, "거래처를 찾아 수금·지급으로 나누고, 확인한 줄만 장부에 기록합니다.",
                    bodyFont, new Rectangle(pad, y, left, S(22f)), UiTheme.TextPrimary,
                    TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                y += S(24f);
            }

            using var smallFont = new Font("맑은 고딕", 8.5f);
            TextRenderer.DrawText(g, "금액만 입력해도 됩니다(890000 Enter) · 캡처는 AI 사용", smallFont,
                new Rectangle(pad, y, left, S(20f)), UiTheme.TextMuted,
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

            // Returning here still disposes smallFont, tagFont and bodyFont through their using
            // scopes.
            if (!wide) return;

            // 넓을 때만 우측에 예시 표 — 저장은 오른쪽 끝 버튼이라 표 안에 두지 않는다(1.35.8).
            int rx = pad + left + S(28f);
            int rw = ClientSize.Width - rx - pad;
            int ry = S(16f);
            TextRenderer.DrawText(g, "이렇게 나뉩니다 (예시)", tagFont,
                new Rectangle(rx, ry, rw, S(22f)), UiTheme.TextSecondary,
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            ry += S(26f);

            // Widths of the first three columns; the result column takes whatever remains, clamped
            // at zero.
            var cols = new[] { S(52f), S(110f), S(84f) };
            int rowH = S(32f);
            using var gridPen = new Pen(UiTheme.Border);
            // A rule is drawn above the first row and then below each row, so n samples give n + 1
            // lines.
            g.DrawLine(gridPen, rx, ry, rx + rw, ry);

            foreach (var (kind, partner, amount, result) in Samples)
            {
                int cx = rx + S(4f);
                TextRenderer.DrawText(g, kind, tagFont, new Rectangle(cx, ry, cols[0], rowH),
                    kind == "수금" ? UiTheme.AccentDark : UiTheme.TextSecondary,
                    TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                cx += cols[0];
                TextRenderer.DrawText(g, partner, bodyFont, new Rectangle(cx, ry, cols[1], rowH),
                    UiTheme.TextPrimary,
                    TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                cx += cols[1];
                // The amount cell is right-aligned and stops 14 units short of its column, leaving
                // a gap before the result text.
                TextRenderer.DrawText(g, amount, tagFont, new Rectangle(cx, ry, cols[2] - S(14f), rowH),
                    UiTheme.TextPrimary,
                    TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
                cx += cols[2];
                TextRenderer.DrawText(g, result, bodyFont, new Rectangle(cx, ry, Math.Max(0, rx + rw - cx), rowH),
                    UiTheme.TextMuted,
                    TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                ry += rowH;
                g.DrawLine(gridPen, rx, ry, rx + rw, ry);
            }
        }
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs of diameter 2 × radius, going
    /// clockwise from the top-left corner. The caller owns the returned path and must dispose it.
    /// Tags pass S(6), giving a 12-unit diameter inside a 28-unit-high rectangle.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath Round(Rectangle r, int radius)
    {
        int d = radius * 2;
        var p = new System.Drawing.Drawing2D.GraphicsPath();
        p.AddArc(r.X, r.Y, d, d, 180f, 90f);
        p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        p.CloseFigure();
        return p;
    }
}
