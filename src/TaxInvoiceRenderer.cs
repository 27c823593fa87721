/*
 * Fills in a tax invoice form for both on-screen viewing and PDF saving. CompanyParty reads the
 * supplier from company settings. PartnerParty builds the buyer from a partner card or from the
 * record's name and business number. Draw then lays the form out from top to bottom with a running
 * vertical cursor: a title band, two party blocks, a date and amount row, a four-row item table
 * and a totals row, finished with a thick outer border. Every coordinate is scaled by
 * width/BaseWidth, and the method returns the height it drew.
 */
using System.Drawing;

namespace JalvaTec;

/// <summary>
/// 세금계산서 양식에 승인번호·종이번호, 공급자·공급받는자 정보, 금액, 품목을 그려 넣는 공용 렌더러.
/// 화면 보기와 PDF 저장이 모두 이 파일에서 그리므로, 필드·좌표 수정은 이 파일 한 곳에서 한다.
/// </summary>
static class TaxInvoiceRenderer
{
    /// <summary>
    /// Every fixed size in Draw is designed for a form this wide and multiplied by k = width / 740,
    /// so a 370-wide drawing uses k = 0.5 and 13-unit party rows.
    /// </summary>
    public const float BaseWidth = 740f;

    static readonly Color RedForm = Color.FromArgb(0xC2, 0x2A, 0x2A);
    static readonly Color BlueForm = Color.FromArgb(0x1D, 0x4E, 0xD8);

    /// <summary>공급자 = 내 회사 정보(업체설정)</summary>
    public static TaxInvoiceParty CompanyParty(AppDb db) => new(
        db.GetSetting("company.business_number", ""),
        db.GetSetting("company.name", ""),
        db.GetSetting("company.representative", ""),
        db.GetSetting("company.address", ""),
        db.GetSetting("company.business_type", ""),
        db.GetSetting("company.business_category", ""));

    /// <summary>
    /// 공급받는자 = 이 매입/매출금액에 입력된 거래처 정보.
    /// 거래처 목록에서 해당 카드를 찾으면 그 카드를 따르고, 찾지 못하면
    /// 행에 남은 거래처명과 사업자번호로 만든다.
    /// </summary>
    public static TaxInvoiceParty PartnerParty(AppDb db, TaxInvoiceRecord record)
    {
        // CardFinder returns a lookup function that is applied to this record; when it finds no
        // card, the name-based overload builds the party instead.
        var card = TaxInvoiceCopyRules.CardFinder(db)(record);
        if (card is null)
            return PartnerParty(db, record.PartnerName, record.BusinessNumber);

        // A business number typed on the record wins when it is non-blank after trimming;
        // otherwise the card's number is used.
        var bizNo = record.BusinessNumber.Trim().Length > 0 ? record.BusinessNumber.Trim() : card.BusinessNumber;
        return new TaxInvoiceParty(
            bizNo,
            TaxInvoiceRules.BuyerName(TaxInvoiceCopyRules.ShownName(record, card), TaxInvoiceRules.StripParen(db)),
            card.Representative.Trim(),
            (card.Address + " " + card.AddressDetail).Trim(),
            card.BusinessType.Trim(),
            card.BusinessItem.Trim());
    }

    /// <summary>
    /// 거래처 카드(이름으로 찾기)와 넘겨받은 사업자번호(없으면 카드의 번호)로
    /// 공급받는자 정보를 만든다(괄호 제거 설정 반영). 찾지 못하면 원본 이름·번호만.
    /// </summary>
    public static TaxInvoiceParty PartnerParty(AppDb db, string name, string bizNo)
    {
        // Searches Store partners first, then Supplier partners, matching the trimmed name without
        // regard to case, so a Store with the same name is chosen over a Supplier.
        string trimmed = name.Trim();
        var partner = (db.GetPartners(PartnerKind.Store).Concat(db.GetPartners(PartnerKind.Supplier)))
            .FirstOrDefault(x => x.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase));

        // With no matching partner, every card-derived field becomes an empty string, but the
        // trimmed name still passes through BuyerName.
        return new TaxInvoiceParty(
            bizNo.Trim().Length > 0 ? bizNo.Trim() : partner?.BusinessNumber ?? "",
            TaxInvoiceRules.BuyerName(trimmed, TaxInvoiceRules.StripParen(db)),
            partner?.Representative ?? "",
            ((partner?.Address ?? "") + " " + (partner?.AddressDetail ?? "")).Trim(),
            partner?.BusinessType ?? "",
            partner?.BusinessItem ?? "");
    }

    /// <summary>
    /// 세금계산서 한 장을 (x, y) 에 width 폭으로 그린다. forSupplierCopy 가 true면 공급자 보관용
    /// (빨간 양식), false면 공급받는자 보관용(파란 양식). 돌려주는 값은 그린 높이.
    /// isClaim은 합계 금액 칸 설명(청구/영수)에만 쓰인다.
    /// </summary>
    public static float Draw(Graphics g, float x, float y, float width,
        TaxInvoiceRecord record, TaxInvoiceParty supplier, TaxInvoiceParty buyer, List<TaxInvoiceItem> items,
        bool forSupplierCopy, bool isClaim, StampDraw? supplierStamp = null)
    {
        // All pixel constants below are multiplied by k, so the layout keeps its proportions at
        // any width.
        float k = width / BaseWidth;
        Color form = forSupplierCopy ? RedForm : BlueForm;
        // The minimum widths keep lines visible on small renderings: at k = 0.5 the thin pen would
        // be 0.55, so it stays at 1.
        using var pen = new Pen(form, Math.Max(1f, 1.1f * k));
        using var thickPen = new Pen(form, Math.Max(1.4f, 2.2f * k));
        using var labelFont = new Font("맑은 고딕", 8f * k, FontStyle.Bold);
        using var labelBrush = new SolidBrush(form);
        using var valueFont = new Font("맑은 고딕", 8.6f * k);
        using var textBrush = new SolidBrush(Color.FromArgb(0x1A, 0x1A, 0x1A));
        using var smallFont = new Font("맑은 고딕", 7.2f * k);
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoClip };
        using var left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoClip };
        using var rightAlign = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoClip };
        using var titleFont = new Font("맑은 고딕", 19f * k, FontStyle.Bold);
        using var moneyFont = new Font("맑은 고딕", 9.2f * k, FontStyle.Bold);

        float cy = y;

        // 제목 (계산서 = 면세이거나 세액이 전혀 없는 건, 단 영세율은 제외)
        bool isTextBook = record.TaxType == "면세"
            || (record.TaxType != "영세" && record.TaxAmount == decimal.Zero && record.SupplyAmount > decimal.Zero
                && items.Count > 0 && items.All(i => i.Tax == decimal.Zero));
        // The 계산서 title is used for 면세, or for any non-영세 record with zero tax, positive supply,
        // at least one item and zero tax on every item. A zero-tax record with no items keeps the
        // 세금계산서 title. 영세 always adds the suffix.
        string title = (isTextBook ? "계  산  서" : "세  금  계  산  서")
            + (record.TaxType == "영세" ? " (영세율)" : "");
        g.DrawString(title, titleFont, labelBrush, new RectangleF(x, cy, width, 40f * k), center);
        g.DrawString("( " + (forSupplierCopy ? "공급자" : "공급받는자") + " 보관용 )",
            labelFont, labelBrush, new RectangleF(x + width * 0.68f, cy + 10f * k, width * 0.32f, 22f * k), left);
        // 전자세금계산서: 종이(일련)번호 대신 국세청 승인번호가 생기면 그쪽을 그림
        if (record.ApprovalNo.Trim().Length > 0)
            g.DrawString("승인번호  " + record.ApprovalNo, smallFont, textBrush,
                new RectangleF(x, cy + 30f * k, width, 14f * k), rightAlign);
        else if (PaperInvoice.Parse(record.PaperNo) is { } paperNo)
            g.DrawString(paperNo.Text, smallFont, textBrush,
                new RectangleF(x, cy + 30f * k, width, 14f * k), rightAlign);
        // The title, copy label and approval or paper number all sit inside this 48*k band.
        cy += 48f * k;

        // 공급자 / 공급받는자
        float sideW = 22f * k;
        // The two blocks, each a side strip plus halfW, fill the width exactly: at k = 1, halfW =
        // (740 - 44) / 2 = 348.
        float halfW = (width - sideW * 2) / 2f;
        float rowH = 26f * k;

        void DrawParty(float px, TaxInvoiceParty p, string sideLabel)
        {
            g.DrawRectangle(pen, px, cy, sideW, rowH * 4);
            using (var side = new StringFormat(StringFormatFlags.DirectionVertical) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(sideLabel, labelFont, labelBrush, new RectangleF(px, cy, sideW, rowH * 4), side);
            float fieldX = px + sideW;
            float labelW = 58f * k;
            Cell(fieldX, cy, labelW, rowH, "등록번호");
            Cell(fieldX + labelW, cy, halfW - labelW, rowH, null, InputFormat.BusinessNumber(p.BizNo), center, moneyFont);
            // The trade name gets whatever is left after the label, the 36-wide 성명 label and the
            // 96-wide representative cell: 348 - 58 - 36 - 96 = 158 at k = 1.
            float repW = (halfW - labelW - 36f * k - 96f * k);
            Cell(fieldX, cy + rowH, labelW, rowH, "상  호");
            Cell(fieldX + labelW, cy + rowH, repW, rowH, null, p.Name);
            Cell(fieldX + labelW + repW, cy + rowH, 36f * k, rowH, "성명");
            Cell(fieldX + labelW + repW + 36f * k, cy + rowH, 96f * k, rowH, null, p.Rep, center);
            Cell(fieldX, cy + rowH * 2, labelW, rowH, "주  소");
            Cell(fieldX + labelW, cy + rowH * 2, halfW - labelW, rowH, null, p.Address, null, smallFont);
            // Half of the space left after the label and the 종목 label; the 종목 value takes the
            // remainder.
            float bizHalf = (halfW - labelW - 36f * k) * 0.5f;
            Cell(fieldX, cy + rowH * 3, labelW, rowH, "업  태");
            Cell(fieldX + labelW, cy + rowH * 3, bizHalf, rowH, null, p.BizType);
            Cell(fieldX + labelW + bizHalf, cy + rowH * 3, 36f * k, rowH, "종목");
            Cell(fieldX + labelW + bizHalf + 36f * k, cy + rowH * 3, halfW - labelW - bizHalf - 36f * k, rowH, null, p.BizItem);
        }

        DrawParty(x, supplier, "공 급 자");
        // The buyer block starts just past the supplier's side strip and fields.
        DrawParty(x + sideW + halfW, buyer, "공급받는자");

        // 공급자 도장은 공급자 성명 칸 위에 덧그림.
        // (공급받는자에는 붙이지 않는다.)
        float repCellX = x + sideW + 58f * k + (halfW - 58f * k - 36f * k - 96f * k) + 36f * k;
        // repCellX repeats DrawParty's arithmetic to locate the supplier's 성명 value cell (22 + 58
        // + 158 + 36 = 274 at k = 1), so it must change whenever that layout changes. The second
        // rectangle covers the whole supplier block.
        StampRender.Draw(g, supplierStamp, new RectangleF(repCellX, cy + rowH, 96f * k, rowH),
            width / 194f, new RectangleF(x, cy, sideW + halfW, rowH * 4));

        // cy moves only after the stamp, because the stamp rectangles use the party rows' top.
        cy += rowH * 4 + 4f * k;

        // 작성일자 / 공란수 / 공급가액 / 세액 / 비고
        float cellH = 20f * k;
        float valueH = 26f * k;
        float dateW = 120f * k;
        // 공란수 = 공급가액 11자리 칸 중 숫자가 차지하지 않는 칸 수
        int digits = ((long)Math.Abs(record.SupplyAmount)).ToString().Length;
        // Counts the digits of the whole part of the absolute supply amount: 1,234,567 has 7
        // digits, leaving 4 blanks. More than 11 digits gives 0.
        int blanks = Math.Max(0, 11 - digits);
        float blankW = 52f * k;
        float taxW = 130f * k;
        // The width left by the fixed columns is split 55/45: 740 - 120 - 52 - 130 = 438, giving
        // 240.9 for supply and 197.1 for tax at k = 1.
        float rest = width - dateW - blankW - taxW;
        float supplyW = rest * 0.55f;
        float taxAmtW = rest - supplyW;

        Cell(x, cy, dateW, cellH, "작 성 일 자");
        Cell(x + dateW, cy, blankW, cellH, "공란수");
        Cell(x + dateW + blankW, cy, supplyW, cellH, "공  급  가  액");
        Cell(x + dateW + blankW + supplyW, cy, taxAmtW, cellH, "세      액");
        Cell(x + dateW + blankW + supplyW + taxAmtW, cy, taxW, cellH, "비  고");
        Cell(x, cy + cellH, dateW, valueH, null, record.IssueDate.ToString("yyyy  MM  dd"), center, moneyFont);
        Cell(x + dateW, cy + cellH, blankW, valueH, null, blanks.ToString(), center);
        Cell(x + dateW + blankW, cy + cellH, supplyW, valueH, null, UiHelpers.Money(record.SupplyAmount), rightAlign, moneyFont);
        // A 계산서 shows no tax figure, even if TaxAmount is nonzero.
        Cell(x + dateW + blankW + supplyW, cy + cellH, taxAmtW, valueH, null, isTextBook ? "" : UiHelpers.Money(record.TaxAmount), rightAlign, moneyFont);
        Cell(x + dateW + blankW + supplyW + taxAmtW, cy + cellH, taxW, valueH, null, record.Memo, null, smallFont);

        cy += cellH + valueH + 4f * k;

        // 품목 표
        var itemCols = new[] { ("월일", 44f * k), ("품          목", 0f), ("규격", 56f * k), ("수량", 44f * k), ("단  가", 74f * k), ("공 급 가 액", 92f * k), ("세  액", 76f * k), ("비고", 88f * k) };
        // The fixed columns sum to 474 at k = 1, so the item-name column gets 266. Assigning
        // through the array index updates the stored tuple.
        float usedW = itemCols.Where(c => c.Item2 > 0).Sum(c => c.Item2);
        itemCols[1].Item2 = width - usedW;

        float hY = cellH;
        // Draws one box around the whole header row before the per-column boxes.
        Cell(x, cy, width, hY, null);
        float hx = x;
        foreach (var (label, cw) in itemCols)
        {
            Cell(hx, cy, cw, hY, label);
            hx += cw;
        }
        cy += hY;

        float rowHeight = 24f * k;
        var itemRows = new List<TaxInvoiceItem>(items);
        // Copying the list leaves the caller's items untouched. With more than four items, the
        // first three are kept and a fourth row sums the rest: six items give items 1–3 plus "외
        // 3건" carrying the supply and tax of items 4–6. Exactly four items are drawn as they are.
        if (itemRows.Count > 4)
        {
            var overflow = itemRows.Skip(3).ToList();
            itemRows = itemRows.Take(3).ToList();
            itemRows.Add(new TaxInvoiceItem("", $"외 {overflow.Count}건", "", "", 0m, 0m,
                overflow.Sum(i => i.Supply), overflow.Sum(i => i.Tax), "", 0));
        }

        // Always draws four rows and pads with empty cells, so the table height does not depend on
        // the item count.
        for (int r = 0; r < 4; r++)
        {
            var item = r < itemRows.Count ? itemRows[r] : null;
            float rx = x;
            var cells = item is null
                ? new[] { "", "", "", "", "", "", "", "" }
                : new[]
                {
                    item.MonthDay, item.Name, item.Spec,
                    item.Qty == 0 ? "" : UiHelpers.Money(item.Qty),
                    item.Price == 0 ? "" : UiHelpers.Money(item.Price),
                    item.Supply == 0 ? "" : UiHelpers.Money(item.Supply),
                    item.Tax == 0 ? "" : UiHelpers.Money(item.Tax),
                    item.Note
                };
            for (int c = 0; c < itemCols.Length; c++)
            {
                // The date and spec columns are centred, the quantity through tax columns are
                // right-aligned, and the name and note columns are left-aligned.
                StringFormat align = c == 0 || c == 2 ? center : (c >= 3 && c <= 6 ? rightAlign : left);
                Cell(rx, cy, itemCols[c].Item2, rowHeight, null, cells[c], align);
                rx += itemCols[c].Item2;
            }
            cy += rowHeight;
        }

        cy += 4f * k;

        // 합계
        float sumW = 150f * k;
        // The five labelled cells share the width left by the 150*k claim cell equally.
        float cellW = (width - sumW) / 5f;
        string[] labels = { "합 계 금 액", "현  금", "수  표", "어  음", "외상미수금" };
        // Only the grand total (supply plus tax) is filled in; the cash, cheque, bill and credit
        // cells stay blank.
        string[] values = { UiHelpers.Money(record.SupplyAmount + record.TaxAmount), "", "", "", "" };
        for (int i = 0; i < 5; i++)
        {
            Cell(x + cellW * i, cy, cellW, cellH, labels[i]);
            Cell(x + cellW * i, cy + cellH, cellW, valueH, null, values[i], rightAlign, i == 0 ? moneyFont : valueFont);
        }
        Cell(x + cellW * 5, cy, sumW, cellH + valueH, null);
        g.DrawString("이 금액을 (" + (isClaim ? "청구" : "영수") + ") 함", labelFont, textBrush,
            new RectangleF(x + cellW * 5, cy, sumW, cellH + valueH), center);
        cy += cellH + valueH;

        // 바깥 테두리(두껍게)
        g.DrawRectangle(thickPen, x - 2f * k, y - 2f * k, width + 4f * k, cy - y + 4f * k);

        // The returned height includes the border's 2*k outset plus extra margin, so callers can
        // stack forms without overlap.
        return cy - y + 6f * k;

        // The cy parameter shadows the running cursor, so each cell is drawn at the position
        // passed to it. Labels are centred in the form colour, and values are inset 4*k on each
        // side and left-aligned unless told otherwise.
        void Cell(float cx, float cy, float cw, float ch, string? label, string? value = null, StringFormat? valueAlign = null, Font? font = null)
        {
            g.DrawRectangle(pen, cx, cy, cw, ch);
            if (label is not null)
                g.DrawString(label, labelFont, labelBrush, new RectangleF(cx, cy, cw, ch), center);
            if (value is not null)
            {
                float pad = 4f * k;
                g.DrawString(value, font ?? valueFont, textBrush, new RectangleF(cx + pad, cy, cw - pad * 2, ch), valueAlign ?? left);
            }
        }
    }
}
