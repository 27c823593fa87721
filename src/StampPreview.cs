/*
 * Builds a fixed two-item sample statement and draws it onto a white bitmap so a stamp can be
 * previewed. Supplier fields come from saved settings. RenderSample gets its data from SampleData
 * and passes it, with the stamp, to the portrait statement template.
 */
using System.Drawing;
using System.Drawing.Text;

namespace JalvaTec;

/// <summary>인감 항목 미리보기/샘플 렌더 헬퍼.</summary>
internal static class StampPreview
{
    public static StatementRenderData SampleData(AppDb db, StampDraw stamp)
    {
        // 업체정보 설정이 비어 있으면 보기용 기본값을 쓴다.
        string D(string key, string fallback)
        {
            string own = db.GetSetting(key, "").Trim();
            return own.Length > 0 ? own : fallback;
        }
        var data = new StatementRenderData
        {
            Supplier = new StatementParty(D("company.name", "우리 가게"), D("company.business_number", "000-00-00000"), D("company.representative", "대표자"),
                D("company.phone", ""), D("company.fax", ""), D("company.address", "주소"), D("company.business_type", "도소매"), D("company.business_category", "식품")),
            Customer = new StatementParty("보기 거래처", "", "김보기", "", "", "", "", ""),
            IssueDate = new DateTime(2026, 10, 10), PrintTime = new DateTime(2026, 10, 10, 9, 0, 0),
            Items =
            [
                new TransactionLine(0L, "", "보기 품목 1", "국산", "", "박스", 2m, 15000m, 30000m, "", "", 0L, 0m, 0m, "", 0L, "", "", null),
                new TransactionLine(0L, "", "보기 품목 2", "국산", "", "kg", 5m, 4000m, 20000m, "", "", 0L, 0m, 0m, "", 0L, "", "", null),
            ],
            ShowBalance = false,
            Stamp = stamp,
        };
        return data;
    }

    public static Bitmap RenderSample(AppDb db, StampDraw stamp)
    {
        var pageW = 794;
        var pageH = 1123;
        // The caller owns the returned bitmap and must dispose it.
        var bmp = new Bitmap(pageW, pageH);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // Inflating by -30 leaves a 30-pixel margin, giving a 734 by 1063 box at 30,30.
        var box = Rectangle.Inflate(new Rectangle(0, 0, pageW, pageH), -30, -30);
        var data = SampleData(db, stamp);
        // The scale is the box width over the constant: 734 / 549.92126 ≈ 1.335.
        StatementTemplates.RenderPortrait(g, box, data, new PortraitOptions(0.92f, false, false, 0.5f, null, 26, null, 0, false, 0, false),
            box.Width / 549.92126f, data.Items, 1, (1, 1));
        return bmp;
    }
}
