/*
 * Draws a complete quotation onto any GDI+ Graphics inside a given rectangle, working from top to
 * bottom with one running vertical cursor, `cy`. The sections come in order: title, recipient info
 * on the left with the supplier grid on the right, the total banner, the item table, the VAT
 * summary, the notes with a QR code, the contact footer, and finally an outer frame. Every size is
 * a base measurement multiplied by `k = width / 720`, so the same layout scales to any target.
 * Amounts come from `QuotationMath`, and company details come from `AppDb` settings.
 */
namespace JalvaTec;

/// <summary>
/// 견적서를 A4 한 벨 도면으로 그린다. 미리보기(PictureBox)와 PDF(SKSurface)가 공용.
/// 입력란 구분선이 끊김 없이 이어지는 엑셀 도면 틀.
/// </summary>
internal static class QuotationRenderer
{
    /// <summary>
    /// Design width that all base sizes refer to. For example, drawing at width 1440 gives a scale
    /// k of 2, so a 24-unit row becomes 48 units tall.
    /// </summary>
    public const float BaseWidth = 720f;
    /// <summary>품목 행 공간(비우고 손으로 적는 칸) 수</summary>
    public const int BlankRows = 22;

    static readonly Color Ink = Color.FromArgb(30, 41, 59);
    static readonly Color Line = Color.FromArgb(51, 65, 85);
    static readonly Color Accent = Color.FromArgb(29, 78, 216);

    /// <summary>
    /// Returns an empty string when both inputs are zero, so an unfilled quote shows blank boxes
    /// instead of 0. The test looks at supply, not at the value being shown: supply 0 with value 0
    /// gives "", but supply 0 with value 5000 still prints 5000.
    /// </summary>
    internal static string TotalText(decimal supply, decimal value) =>
        (supply == 0 && value == 0) ? "" : UiHelpers.Money(value);

    /// <summary>지정 사각형에 그린다. qrPayload가 있으면(vN 공유 링크) 그 링크에 연결된 QR을 그린다.</summary>
    public static void Draw(Graphics g, float x, float y, float width, float height, AppDb db, BusinessDocument doc, string? qrPayload = null)
    {
        var items = QuotationItems.Parse(doc.ItemsJson);
        var (supply, vat, total) = QuotationMath.Compute(items, doc.VatMode);
        // Scale factor applied to every font, pen, gap and column width below. The pens are
        // clamped to a minimum thickness so lines stay visible at small preview sizes.
        float k = width / BaseWidth;
        using var pen = new Pen(Line, Math.Max(1f, 1.0f * k));
        using var ink = new Pen(Ink, Math.Max(1.6f, 2.4f * k));
        using var fAccent = new SolidBrush(Accent);
        using var fLabel = new SolidBrush(Ink);
        using var fText = new SolidBrush(Color.FromArgb(17, 24, 39));

        using var fTitle = new Font("맑은 고딕", 26f * k, FontStyle.Bold);
        using var fSmall = new Font("맑은 고딕", 7.4f * k);
        using var fLabelF = new Font("맑은 고딕", 8.2f * k, FontStyle.Bold);
        using var fValue = new Font("맑은 고딕", 8.8f * k);
        using var fItem = new Font("맑은 고딕", 9.4f * k, FontStyle.Bold);
        using var fTotal = new Font("맑은 고딕", 11f * k, FontStyle.Bold);
        var cen = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        var lef = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        var rig = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        var lefTop = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisWord };

        float cy = y;
        g.DrawString("견     적     서", fTitle, fAccent, new RectangleF(x, cy, width, 52f * k), cen);
        cy += 60f * k;

        // Draws a bordered cell. A label is centred over the whole cell, while a value is inset by
        // 5k on each side and uses the given alignment, defaulting to left. Adjacent cells share
        // edges, which is what makes the grid lines look continuous. A null value draws only the
        // border.
        void cell(float cx, float cellY, float cw, float ch, string? label, string? value, StringFormat? valueAlign = null, Font? font = null, Brush? valueBrush = null)
        {
            g.DrawRectangle(pen, cx, cellY, cw, ch);
            if (label != null) g.DrawString(label, fLabelF, fLabel, new RectangleF(cx, cellY, cw, ch), cen);
            if (value != null)
            {
                float pad = 5f * k;
                g.DrawString(value, font ?? fValue, valueBrush ?? fText, new RectangleF(cx + pad, cellY, cw - pad * 2, ch), valueAlign ?? lef);
            }
        }

        float rowH = 24f * k;

        // 좌상 견적 정보
        float sRight = width * 0.46f;
        // The left info column takes whatever the supplier block (46% of the width) and a 14k
        // gutter leave over. At width 720 that is 720 - 331.2 - 14 = 374.8.
        float leftW = width - sRight - 14f * k;
        float lx = x;
        string company = db.GetSetting("company.name", "");
        // Writes one label/value line and underlines only the value area. It then advances the
        // shared `cy` by the row height plus 4k, so the calls must stay in display order.
        void infoRow(string label, string value)
        {
            g.DrawString(label, fLabelF, fLabel, new RectangleF(lx, cy, 62f * k, rowH), lef);
            g.DrawString(value, fValue, fText, new RectangleF(lx + 64f * k, cy, leftW - 64f * k, rowH), lef);
            g.DrawLine(pen, lx + 64f * k, cy + rowH - 2f * k, lx + leftW, cy + rowH - 2f * k);
            cy += rowH + 4f * k;
        }
        infoRow("견적일자", doc.DocDate.ToString("yyyy년 MM월 dd일"));
        // Blank partner names fall back to a placeholder. A blank title falls back to the company
        // name plus a suffix.
        infoRow("수    신", (doc.PartnerName.Trim().Length > 0 ? doc.PartnerName.Trim() : "(거래처)") + "  귀하");
        infoRow("제    목", doc.Title.Trim().Length > 0 ? doc.Title.Trim() : company + " 견적");
        infoRow("유효기간", $"견적일로부터 {doc.ValidDays}일");
        g.DrawString("아래와 같이 견적합니다.", fLabelF, fAccent, new RectangleF(lx, cy, leftW, rowH), lef);

        // 우측 공급자 블록 (4행)
        float sTop = y + 60f * k;
        // The supplier block starts at the same top as the first info row (y + 60k), beside the
        // left column rather than below it.
        float sx = x + leftW + 14f * k;
        float labW = 52f * k;
        float srh = rowH * 1.05f;
        g.DrawString("공  급  자", fLabelF, fAccent, new RectangleF(sx, sTop - 18f * k, sRight, 16f * k), lef);
        cell(sx, sTop, labW, srh, "등록\n번호", null);
        cell(sx + labW, sTop, sRight - labW, srh, null, InputFormat.BusinessNumber(db.GetSetting("company.business_number", "")), lef, fItem);
        float nameW = sRight - labW - 84f * k;
        cell(sx, sTop + srh, labW, srh, "상호", null);
        cell(sx + labW, sTop + srh, nameW, srh, null, company, lef, fItem);
        cell(sx + labW + nameW, sTop + srh, 30f * k, srh, "성명", null);
        cell(sx + labW + nameW + 30f * k, sTop + srh, sRight - labW - nameW - 30f * k, srh, null, db.GetSetting("company.representative", ""), cen);
        cell(sx, sTop + srh * 2f, labW, srh, "주소", null);
        cell(sx + labW, sTop + srh * 2f, sRight - labW, srh, null, db.GetSetting("company.address", ""), lef, fSmall);
        float typeW = (sRight - labW - 30f * k) * 0.5f;
        cell(sx, sTop + srh * 3f, labW, srh, "업태", null);
        cell(sx + labW, sTop + srh * 3f, typeW, srh, null, db.GetSetting("company.business_type", ""), lef, fSmall);
        cell(sx + labW + typeW, sTop + srh * 3f, 30f * k, srh, "종목", null);
        cell(sx + labW + typeW + 30f * k, sTop + srh * 3f, sRight - labW - typeW - 30f * k, srh, null, db.GetSetting("company.business_category", ""), lef, fSmall);
        // The stamp receives the value cell next to the representative label, a scale of
        // width/192, and the bounds of the whole four-row supplier grid.
        StampRender.Draw(g, StampSettings.For(db, StampDoc.Quotation), new RectangleF(sx + labW + nameW + 30f * k, sTop + srh, sRight - labW - nameW - 30f * k, srh), width / 192f,
            new RectangleF(sx, sTop, sRight + 1f, srh * 4f + 1f));

        cy = Math.Max(cy + rowH, sTop + srh * 4f) + 14f * k;

        // 합계 띠
        float bannerH = 30f * k;
        // An empty cell used only as the frame for the total banner.
        cell(x, cy, width, bannerH, null, null);
        g.DrawString("합 계 금 액", fLabelF, fAccent, new RectangleF(x + 8f * k, cy, 90f * k, bannerH), lef);
        // When the total is zero, the banner keeps its label but shows no amount.
        if (total != 0)
        {
            g.DrawString(KoreanMoney.Formal(total), fTotal, fText, new RectangleF(x + 100f * k, cy, width * 0.52f, bannerH), lef);
            g.DrawString("(₩ " + UiHelpers.Money(total) + " -)", fItem, fText, new RectangleF(x, cy, width - 10f * k, bannerH), rig);
        }
        cy += bannerH + 8f * k;

        float headTop = cy;
        // 품목 표
        float headH = 22f * k;

        // Column widths in base units. The item-name column is given 0 here and receives the
        // remaining width afterwards.
        var columns = new[]
        {
            ("No", 34f * k), ("품목코드", 76f * k), ("품          목", 0f),
            ("규격", 66f * k), ("단위", 44f * k), ("수량", 54f * k),
            ("단  가", 84f * k), ("공 급 가 액", 96f * k),
        };
        // The fixed columns sum to 454k. At width 720, the item-name column therefore gets 720 -
        // 454 = 266.
        float fixedW = columns.Where(c => c.Item2 > 0).Sum(c => c.Item2);
        columns[2] = ("품          목", width - fixedW);

        float totHeadH = 16f * k;
        float rowItemH = 24f * k;
        float notesH = 96f * k;
        float footH = 24f * k;
        // Height reserved below the table for the summary header and row, the notes box, the
        // footer and two 12k gaps, totalling 184k.
        float bottomReserve = totHeadH + rowItemH + 12f * k + notesH + 12f * k + footH;
        float blankUntil = y + height - headTop - headH - bottomReserve;
        int rowsN = Math.Max(BlankRows, items.Count);
        // The table always stretches to fill the remaining page height. At least 22 rows are
        // drawn; with more items, every row gets proportionally shorter.
        float itemH = blankUntil / rowsN;

        using (var headFill = new SolidBrush(Color.FromArgb(238, 242, 251)))
        {
            g.FillRectangle(headFill, x, cy, width, headH);
        }
        float cx = x;
        foreach (var (label, cw) in columns)
        {
            cell(cx, cy, cw, headH, label, null);
            cx += cw;
        }
        cy += headH;

        for (int i = 0; i < rowsN; i++)
        {
            QuotationItem? it = i < items.Count ? items[i] : null;
            cx = x;
            // Rows past the item list get an array of nulls, so `cell` draws only the empty
            // bordered boxes for handwriting.
            string[] values = it == null
                ? new string[8]
                : new[] { (i + 1).ToString(), it.Code, it.Name, it.Spec, it.Unit, it.Qty != 0 ? UiHelpers.Money(it.Qty) : "", it.Price != 0 ? UiHelpers.Money(it.Price) : "", it.Amount != 0 ? UiHelpers.Money(it.Amount) : "" };
            // One alignment code per column, in the same order as `columns`: C for centre, R for
            // right, anything else for left.
            char[] alignChars = { 'C', 'C', 'L', 'L', 'C', 'R', 'R', 'R' };
            for (int ci = 0; ci < columns.Length; ci++)
            {
                var align = alignChars[ci] switch
                {
                    'C' => cen,
                    'R' => rig,
                    _ => lef,
                };
                cell(cx, cy, columns[ci].Item2, itemH, null, values[ci], align);
                cx += columns[ci].Item2;
            }
            cy += itemH;
        }

        // 하단 우측: 부가세 요약
        float totW = 100f * k;
        // The three summary columns are each 100k wide, and the label cell takes the rest. At
        // width 720 that leaves 420.
        float totLeftW = width - totW * 3;
        g.DrawRectangle(pen, x, cy, totLeftW, totHeadH);
        // Summary header cell: the fill is inset by 0.6 so it does not paint over the border just
        // drawn.
        void totHead(float hx, string t)
        {
            g.DrawRectangle(pen, hx, cy, totW, totHeadH);
            using var fill = new SolidBrush(Color.FromArgb(238, 242, 251));
            g.FillRectangle(fill, hx + 0.6f, cy + 0.6f, totW - 1.2f, totHeadH - 1.2f);
            g.DrawString(t, fSmall, fAccent, new RectangleF(hx, cy, totW, totHeadH), cen);
        }
        totHead(x + totLeftW, "공급가액계");
        totHead(x + totLeftW + totW, "세액계");
        totHead(x + totLeftW + totW * 2, "합계금액");
        cy += totHeadH;
        cell(x, cy, totLeftW, rowItemH, null, "합            계", rig, fLabelF);
        cell(x + totLeftW, cy, totW, rowItemH, null, TotalText(supply, supply), rig, fItem);
        // In tax-exempt mode the tax column shows the exempt label instead of an amount.
        cell(x + totLeftW + totW, cy, totW, rowItemH, null, doc.VatMode == "면세" ? "면세" : TotalText(supply, vat), rig, fItem);
        cell(x + totLeftW + totW * 2, cy, totW, rowItemH, null, TotalText(supply, total), rig, fItem);
        cy += rowItemH + 12f * k;

        // 특기사항 + 공유 QR
        float qrColW = 92f * k;
        // The notes box spans the width minus the QR column.
        float notesW = width - qrColW;
        string notes = QuotationMath.NotesFor(doc.Memo, doc.VatMode, doc.ValidDays);
        cell(x, cy, notesW, notesH, null, null);
        g.DrawString("특기사항", fLabelF, fAccent, new RectangleF(x + 8f * k, cy + 5f * k, 100f * k, 16f * k), lef);
        g.DrawString(notes, fValue, fText, new RectangleF(x + 10f * k, cy + 24f * k, notesW - 20f * k, notesH - 28f * k), lefTop);
        cell(x + notesW, cy, qrColW, notesH, null, null);
        // An explicitly supplied share link takes precedence. Otherwise a payload is built from
        // the database and the document.
        string payload = qrPayload ?? QuotationShare.QrPayload(db, doc);
        // The QR side is the smaller of the column width minus 12k and the box height minus 24k.
        // At k = 1 that is min(80, 72) = 72, leaving room for the caption below it.
        float qrSz = Math.Min(qrColW - 12f * k, notesH - 24f * k);
        QrRender.Draw(g, new Rectangle((int)(x + notesW + (qrColW - qrSz) / 2f), (int)(cy + 5f * k), (int)qrSz, (int)qrSz), payload);
        using (var qrCap = new Font("맑은 고딕", 6.6f * k))
        {
            g.DrawString("바로장부 ledger-app.example", qrCap, fLabel, new RectangleF(x + notesW, cy + notesH - 15f * k, qrColW, 14f * k), cen);
        }
        cy += notesH + 12f * k;

        // 하단 연락처
        float footer3W = width / 3f;
        // Each footer third has a 52k label cell followed by a centred value cell.
        float flw = 52f * k;
        void footCell(float fx, float fw, string label, string value)
        {
            cell(fx, cy, flw, footH, label, null);
            cell(fx + flw, cy, fw - flw, footH, null, value, cen);
        }
        footCell(x, footer3W, "담당자", db.GetSetting("company.representative", ""));
        footCell(x + footer3W, footer3W, "전  화", db.GetSetting("company.phone", ""));
        // The last cell takes width minus two thirds, so any rounding in width/3 is absorbed and
        // the row ends exactly at the right edge.
        footCell(x + footer3W * 2, width - footer3W * 2, "팩  스", db.GetSetting("company.fax", ""));

        // The heavy outer frame is drawn last, 3k outside the target rectangle, so it surrounds
        // all the content.
        g.DrawRectangle(ink, x - 3f * k, y - 3f * k, width + 6f * k, height + 6f * k);
    }
}
