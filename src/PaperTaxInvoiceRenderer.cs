/*
 * Draws a Korean VAT tax invoice form, or the plain invoice form when TaxType is "면세", onto any
 * Graphics, from top to bottom: header note, title and book/serial cells, supplier and buyer
 * blocks, date and amount digit grid, four item rows, and a totals row with a receipt/claim mark.
 * Every size is a base value times k = width / BaseWidth, so one code path serves any output
 * width. Draw keeps a running vertical cursor cy that its local drawing functions read from the
 * enclosing scope, and Side also writes repCell and repEnd for the seal drawn afterwards.
 * DigitCells splits an amount into right-aligned one-digit cells for the amount grids.
 */
using System.Drawing;

namespace JalvaTec;

/// <summary>세금계산서·계산서 인쇄 명세 렌더러. 화면 미리보기와 인쇄가 같은 코드를 그리도록 Graphics 대상.</summary>
static class PaperTaxInvoiceRenderer
{
    /// <summary>
    /// Supplier copies use Red and buyer copies use Blue; Draw picks one ink for all lines, labels
    /// and the circle mark.
    /// </summary>
    static readonly Color Red = Color.FromArgb(200, 30, 30);
    static readonly Color Blue = Color.FromArgb(29, 70, 200);
    /// <summary>
    /// All hard-coded sizes below are given for this width; a width of 370 gives k = 0.5 and halves
    /// every size and font.
    /// </summary>
    public const float BaseWidth = 740f; // 기준 가로

    /// <returns>그리기가 끝난 아래쪽 세로 좌표(서식 경계선 하단).</returns>
    public static float Draw(Graphics g, float x, float y, float width, TaxInvoiceRecord r, TaxInvoiceParty supplier, TaxInvoiceParty buyer,
        List<TaxInvoiceItem> items, bool supplierCopy, bool isClaim, StampDraw stamp)
    {
        // Pen widths have fixed minimums, so lines stay visible when k is small.
        float k = width / BaseWidth;                       // 모든 치수를 동일 비율로
        Color ink = supplierCopy ? Red : Blue;
        using Pen pen = new(ink, Math.Max(0.8f, 0.9f * k)); // 본선 두께
        using Pen penThick = new(ink, Math.Max(1.4f, 2f * k));
        using SolidBrush inkB = new(ink), textB = new(Color.FromArgb(20, 20, 20));
        using Font tinyF = new("맑은 고딕", 6.2f * k), labelF = new("맑은 고딕", 7.4f * k, FontStyle.Bold), valueF = new("맑은 고딕", 8.4f * k),
                   strongF = new("맑은 고딕", 9.4f * k, FontStyle.Bold);
        using Font titleF = new("맑은 고딕", 17f * k, FontStyle.Bold);
        using Font copyF = new("맑은 고딕", 9.5f * k, FontStyle.Bold);
        // Shared single-line formats: c centres, l aligns left, rt aligns right; c and l end
        // clipped text with an ellipsis, rt does not.
        StringFormat c = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        StringFormat l = new() { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        StringFormat rt = new() { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };

        // The 12k note sits above the form; the form itself starts at ty, which is also where the
        // thick outer border begins.
        g.DrawString("■ 부가가치세법 시행규칙 [별지 제14호서식]", tinyF, textB, new RectangleF(x, y, width, 12 * k), l);
        float ty = y + 13 * k;
        // —— 서식명 칸(왼쪽) + 책번호·일련번호 칸(오른쪽 2행) ——
        float titleH = 50 * k;
        // The right block holds book and serial numbers, and the title cell takes the remaining
        // width.
        float approveW = 236 * k;
        float titleW = width - approveW;
        Box(x, ty, titleW, titleH);
        bool taxFree = r.TaxType == "면세";
        string fmName = taxFree ? "계  산  서" : "세  금  계  산  서";
        string copyName = supplierCopy ? "(공급자 보관용)" : "(공급받는자 보관용)";
        SizeF nz = g.MeasureString(fmName, titleF), cz = g.MeasureString(copyName, copyF);
        // Title and copy name are centred together as one run, with the copy name placed right
        // after the title and nudged 2k lower.
        float tx = x + (titleW - nz.Width - cz.Width) / 2f;
        g.DrawString(fmName, titleF, inkB, new PointF(tx, ty + (titleH - nz.Height) / 2f));
        g.DrawString(copyName, copyF, inkB, new PointF(tx + nz.Width, ty + (titleH - cz.Height) / 2f + 2 * k));

        // 책번호(권/호)와 일련번호
        PaperInvoice.No parsed = PaperInvoice.Parse(r.PaperNo);
        // parsed may be null, in which case the book, sheet and serial values are drawn as empty
        // cells.
        float ah = titleH / 2f;                           // 오른쪽 각 행 높이
        float aw = 62 * k;                                // 칸 이름표 너비
        BoxLabel(x + titleW, ty, aw, ah, "책 번 호");
        float vx0 = x + titleW;
        // The width after the label is split into four equal cells: book value, "권", sheet value,
        // "호".
        float cellW = (approveW - aw) / 4f;
        BoxVal(vx0 + aw, ty, cellW, ah, parsed?.Book.ToString() ?? "", rt, strongF);
        BoxLabel(vx0 + aw + cellW, ty, cellW, ah, "권");
        BoxVal(vx0 + aw + cellW * 2, ty, cellW, ah, parsed?.Sheet.ToString() ?? "", rt, strongF);
        BoxLabel(vx0 + aw + cellW * 3, ty, cellW, ah, "호");
        BoxLabel(vx0, ty + ah, aw, ah, "일련번호");
        BoxVal(vx0 + aw, ty + ah, approveW - aw, ah, parsed?.Serial ?? "", c, strongF);

        // —— 공급자 / 공급받는자 ——
        float cy = ty + titleH;
        float rowH = 27 * k;          // 공급자/공급받는자 행 높이
        float side = 20 * k;          // 공급자·공급받는자 라벨 스트립 너비
        float halfW = width / 2f;
        // 인감: 공급자 성명 칸에 성명 뒤로 이어 찍는다
        RectangleF repCell = default;
        // These stay default/null until Side runs for the supplier, so the seal can only be drawn
        // after that call.
        float? repEnd = null;
        using Font linking2 = new("맑은 고딕", 6.6f * k, FontStyle.Bold);
        // Both parties are drawn at the current cy; cy moves down past the four rows only after
        // the seal is drawn.
        Side(x, supplier, "공 급 자", true);
        Side(x + halfW, buyer, "공 급 받 는 자", false);
        StampRender.Draw(g, stamp, repCell, width / 194f, new RectangleF(x, cy, halfW, rowH * 4), repEnd, 1f);
        cy += rowH * 4;
        // —— 작성일자/공급가액/세액/비고 ——
        float h1 = 17 * k, h2 = 15 * k, hv = 25 * k;
        float[] dw = { 40 * k, 25 * k, 25 * k, 32 * k };   // 년/월/일/공란수
        float cell = 21 * k;
        float amtW = cell * 11, taxW = cell * 10;          // 공급가액 11칸, 세액 10칸
        // At k = 1 the date columns take 122, supply 231 and tax 210, so remarks start at x + 563
        // and get the last 177.
        float amtX = x + dw.Sum(), taxX = amtX + amtW, rmX = taxX + taxW, rmW = x + width - rmX;
        Label(x, cy, dw.Sum(), h1, "작        성", linking2);
        Label(amtX, cy, amtW, h1, "공   급   가   액", linking2);
        Label(taxX, cy, taxW, h1, "세        액", linking2);
        // The remarks label spans both header rows because it has no per-digit captions.
        Label(rmX, cy, rmW, h1 + h2, "비    고", linking2);
        string[] drl = { "년", "월", "일", "공란수" };
        float dx = x;
        for (int i = 0; i < 4; i++) { Label(dx, cy + h1, dw[i], h2, drl[i], tinyF); dx += dw[i]; }
        // Place-value captions for the 11 supply cells, highest first; the tax row skips the first
        // caption, so its 10 cells start one place lower.
        string[] row1 = { "백", "십", "억", "천", "백", "십", "만", "천", "백", "십", "일" };
        for (int i = 0; i < 11; i++) Label(amtX + cell * i, cy + h1, cell, h2, row1[i], tinyF);
        for (int i = 0; i < 10; i++) Label(taxX + cell * i, cy + h1, cell, h2, row1[i + 1], tinyF);
        float vy = cy + h1 + h2;
        string[] d = DigitCells(r.SupplyAmount, 11);
        // The blank-cell count is the number of leading empty digit cells, e.g. 1234 in 11 cells
        // gives 7; a minus sign fills a cell and is not counted.
        int idx = d.TakeWhile(s => s.Length == 0).Count();
        string[] dv = { r.IssueDate.ToString("yyyy"), r.IssueDate.ToString("MM"), r.IssueDate.ToString("dd"), idx.ToString() };
        dx = x;
        for (int i = 0; i < 4; i++) { BoxVal(dx, vy, dw[i], hv, dv[i], c, valueF); dx += dw[i]; }
        for (int i = 0; i < 11; i++) BoxVal(amtX + cell * i, vy, cell, hv, d[i], c, strongF);
        // Tax-free forms leave every tax digit cell blank.
        string[] td = taxFree ? new string[10].Select(_ => "").ToArray() : DigitCells(r.TaxAmount, 10);
        for (int i = 0; i < 10; i++) BoxVal(taxX + cell * i, vy, cell, hv, td[i], c, strongF);
        BoxVal(rmX, vy, rmW, hv, r.Memo, l, tinyF);
        cy = vy + hv;

        // —— 품목 표: 월일 품목 규격 수량 단가 공급가액 세액 비고 / 4행 ——
        float hItem = 18 * k, rowItem = 23 * k;
        var iw = new (string Title, float W)[] {
            ("월", 24 * k), ("일", 24 * k), ("품          목", 0), ("규 격", 56 * k), ("수 량", 46 * k),
            ("단  가", 76 * k), ("공 급 가 액", 98 * k), ("세  액", 82 * k), ("비 고", 70 * k) };
        // The item-name column starts at width 0, so the sum is of the other columns and the name
        // takes the rest: 740 − 476 = 264 at k = 1.
        iw[2].W = width - iw.Sum(t => t.W);
        float ix = x;
        foreach (var (name, ww) in iw) { Label(ix, cy, ww, hItem, name, linking2); ix += ww; }
        cy += hItem;
        // The list is copied, so the summarising below leaves the caller's list unchanged.
        var items4 = new List<TaxInvoiceItem>(items);
        // Exactly four items are shown as they are; six items give three rows plus a "외 3건" row
        // carrying the summed supply and tax of items four to six.
        if (items4.Count > 4)
        {
            // 4건 초과는 넷째 행부터 외N건 요약행 하나로 합친다
            var rest = items4.Skip(3).ToList();
            items4 = items4.Take(3).ToList();
            items4.Add(new TaxInvoiceItem("", $"외 {rest.Count}건", "", "", 0m, 0m, rest.Sum(i => i.Supply), rest.Sum(i => i.Tax), "", 0));
        }
        for (int row = 0; row < 4; row++)
        {
            // Rows past the item count are drawn as empty boxes.
            TaxInvoiceItem? it = row < items4.Count ? items4[row] : null;
            // 월일 값에서 숫자만 뽑아 월·일로 나눈다
            string md = new string((it?.MonthDay ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
            // Zero quantity, price, supply and tax show as blank, and tax is always blank on
            // tax-free forms.
            string[] cells = it == null ? new string[9].Select(_ => "").ToArray() : new[] { md.Length == 4 ? md[..2] : "", md.Length == 4 ? md[2..] : "", it.Name, it.Spec,
                it.Qty != 0m ? UiHelpers.Money(it.Qty) : "", it.Price != 0m ? UiHelpers.Money(it.Price) : "", it.Supply != 0m ? UiHelpers.Money(it.Supply) : "",
                !taxFree && it.Tax != 0m ? UiHelpers.Money(it.Tax) : "", it.Note };
            float px = x;
            // Month, day and spec are centred, the four numeric columns are right-aligned, and the
            // name and note are left-aligned; only the name uses the larger font.
            for (int i = 0; i < iw.Length; i++) { BoxVal(px, cy, iw[i].W, rowItem, cells[i], i <= 1 || i == 3 ? c : i >= 4 && i <= 7 ? rt : l, i == 2 ? valueF : tinyF); px += iw[i].W; }
            cy += rowItem;
        }
        // —— 합계 금액 | 현금 수표 어음 외상미수금 | 이 금액을 영수 ——
        float firstW = 150 * k;                          // "이 금액을 영수 함" 칸 너비
        // Five columns share the width left after the receipt cell, 118 each at k = 1.
        float secW = (width - firstW) / 5f;
        string[] trCap = { "합 계 금 액", "현    금", "수    표", "어    음", "외상미수금" };
        for (int i = 0; i < 5; i++)
        {
            Label(x + secW * i, cy, secW, hItem, trCap[i], linking2);
            // Only the first column gets a value, the record's supply plus tax; the payment-type
            // columns stay blank.
            BoxVal(x + secW * i, cy + hItem, secW, hv, i == 0 ? UiHelpers.Money(r.SupplyAmount + r.TaxAmount) : "", rt, strongF);
        }
        float rcX = x + secW * 5, rcW = (width - secW * 5);
        Box(rcX, cy, rcW, hItem + hv);
        float cellMid = cy + (hItem + hv) / 2f;
        g.DrawString("이 금액을", linking2, inkB, new RectangleF(rcX + 4 * k, cy, 52 * k, hItem + hv), l);
        // 영수/청구 중 해당하는 쪽에 동그라미
        float boxX = rcX + 60 * k, boxW = 40 * k;
        // The two words are stacked just above and below the vertical middle of the receipt cell.
        RectangleF badge = new(boxX, cellMid - 15 * k, boxW, 14 * k), bline = new(boxX, cellMid + 1 * k, boxW, 14 * k);
        g.DrawString("영 수", linking2, inkB, badge, c);
        g.DrawString("청 구", linking2, inkB, bline, c);
        RectangleF mark = isClaim ? bline : badge;
        // The circle marks "청 구" for a claim and "영 수" otherwise, drawn 1k larger than the word's
        // box.
        g.DrawEllipse(pen, RectangleF.Inflate(mark, 1 * k, 1 * k));
        g.DrawString("함", linking2, inkB, new RectangleF(boxX + boxW + 4 * k, cy, 20 * k, hItem + hv), l);
        cy += hItem + hv;
        // The thick border covers the form from ty down to the final cursor and leaves out the
        // header note.
        g.DrawRectangle(penThick, x, ty, width, cy - ty);   // 서식 외곽 굵은 테두리
        // The returned value is the height used from y plus a 2k gap.
        return cy - y + 2 * k;

        void Box(float bx, float by, float bw, float bh) => g.DrawRectangle(pen, bx, by, bw, bh);
        void BoxLabel(float bx, float by, float bw, float bh, string s, Font? font = null) { Box(bx, by, bw, bh); g.DrawString(s, font ?? labelF, inkB, new RectangleF(bx, by, bw, bh), c); }
        void BoxVal(float bx, float by, float bw, float bh, string s, StringFormat? fmt = null, Font? font = null)
        {
            Box(bx, by, bw, bh);
            float px = 3 * k;
            // Text is inset 3k on both sides, and by default it is left-aligned in valueF.
            g.DrawString(s, font ?? valueF, textB, new RectangleF(bx + px, by, bw - px * 2, bh), fmt ?? l);
        }
        // Draws one party's four-row block at horizontal position px and the current cy, using
        // halfW for its width.
        void Side(float px, TaxInvoiceParty p, string sideLabel, bool isSupplier)
        {
            Box(px, cy, side, rowH * 4);                    // 공급자/공급받는자 좌측 라벨 스트립
            using (var v = new StringFormat(StringFormatFlags.DirectionVertical) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(sideLabel, linking2, inkB, new RectangleF(px, cy, side, rowH * 4), v);
            float ix = px + side, iw2 = halfW - side;       // 셀 영역
            float valW = 52 * k;                            // 등록번호·상호·사업장주소·업태 라벨폭
            Cell(ix, cy, valW, rowH, "등록번호");
            BoxVal(ix + valW, cy, iw2 - valW, rowH, InputFormat.BusinessNumber(p.BizNo), c, strongF);
            // 상호(법인명) | 성명(대표자) 한 줄
            float nameW = 44 * k, repW = 80 * k, nameValW = iw2 - valW - nameW - repW;
            Cell(ix, cy + rowH, valW, rowH, "상    호\n(법인명)");
            BoxVal(ix + valW, cy + rowH, nameValW, rowH, p.Name);
            Cell(ix + valW + nameValW, cy + rowH, nameW, rowH, "성  명\n(대표자)");
            BoxVal(ix + valW + nameValW + nameW, cy + rowH, repW, rowH, p.Rep, l);
            // "(인)" is drawn right-aligned over the representative value cell, inset 2k from its
            // right edge.
            g.DrawString("(인)", tinyF, inkB, new RectangleF(ix + valW + nameValW + nameW, cy + rowH, repW - 2 * k, rowH), rt);
            if (isSupplier)
            {
                // 인감 셀과 성명 값이 끝나는 가로 위치
                repCell = new RectangleF(ix + valW + nameValW + nameW, cy + rowH, repW, rowH);
                // The name's end is the cell's left edge plus BoxVal's 3k padding plus the
                // measured name width in valueF, matching where the drawn name stops.
                repEnd = repCell.Left + 3 * k + g.MeasureString(p.Rep, valueF).Width;
            }
            Cell(ix, cy + rowH * 2, valW, rowH, "사 업 장\n주    소");
            BoxVal(ix + valW, cy + rowH * 2, iw2 - valW, rowH, p.Address, l, tinyF);
            // The type and item values share the remaining width equally, 127 each at k = 1.
            float typeW = (iw2 - valW - nameW) / 2f;
            Cell(ix, cy + rowH * 3, valW, rowH, "업    태");
            BoxVal(ix + valW, cy + rowH * 3, typeW, rowH, p.BizType);
            Cell(ix + valW + typeW, cy + rowH * 3, nameW, rowH, "종    목");
            BoxVal(ix + valW + typeW + nameW, cy + rowH * 3, iw2 - valW - typeW - nameW, rowH, p.BizItem);
        }
        void Cell(float bx, float by, float bw, float bh, string s) { Box(bx, by, bw, bh); g.DrawString(s, linking2, inkB, new RectangleF(bx, by, bw, bh), c); }
        void Label(float bx, float by, float bw, float bh, string s, Font f) { Box(bx, by, bw, bh); g.DrawString(s, f, inkB, new RectangleF(bx, by, bw, bh), c); }
    }

    /// <summary>금액을 cells 개 칸에 한 자리씩 오른쪽 정렬. 예) 금액=1234, 칸=7 → ["","","","1","2","3","4"] (공란 채움).</summary>
    internal static string[] DigitCells(decimal amount, int cells)
    {
        // 원 단위로 반올림
        string digits = ((long)Math.Round(Math.Abs(amount), 0)).ToString();
        // Digits come from the rounded absolute value, and Math.Round rounds halves to even, so
        // 2.5 gives "2".
        if (amount == 0) digits = "0";
        string[] arr = Enumerable.Repeat("", cells).ToArray();
        // An amount too long for the cells keeps only its lowest digits, e.g. 123456789012 in 11
        // cells becomes 23456789012.
        if (digits.Length > cells) digits = digits[^cells..]; // 칸을 넘으면 하위 자리만
        for (int i = 0; i < digits.Length; i++) arr[cells - digits.Length + i] = digits[i].ToString();
        // A minus sign goes in the cell just left of the first digit, and only when one is free,
        // e.g. −1234 in 7 cells gives ["","","-","1","2","3","4"].
        if (amount < 0 && digits.Length < cells) arr[cells - digits.Length - 1] = "-";
        return arr;
    }
}
