/*
 * Builds a short newline-joined quotation summary for a QR code: it recomputes the total with the
 * shared VAT rules, reads the company name and phone from settings, and adds title, recipient and
 * validity period.
 */
using JalvaTec;

namespace JalvaTec;

// 견적서 QR 요약 문구
internal static class QuotationShare
{
    // QR에 담을 요약(길이 제한이 있어 PDF 대신 주요 정보만). 합계/수신/문의처 등.
    public static string QrPayload(AppDb db, BusinessDocument doc)
    {
        // Empty or malformed item JSON parses to no items, so the total shown is 0.
        var (_, _, total) = QuotationMath.Compute(QuotationItems.Parse(doc.ItemsJson), doc.VatMode);
        string from = db.GetSetting("company.name", "");
        string phone = db.GetSetting("company.phone", "");
        var until = doc.DocDate.AddDays(doc.ValidDays);
        var lines = new List<string>
        {
            $"[견적서] {from}",
            doc.Title.Trim().Length > 0 ? doc.Title.Trim() : "견적",
            $"수신 {doc.PartnerName}",
            $"합계 {UiHelpers.Money(total)}원 (부가세 {doc.VatMode})",
            $"유효 {doc.DocDate:yyyy-MM-dd} ~ {until:yyyy-MM-dd}",
        };
        // The contact line is added only when the stored phone is not blank.
        if (phone.Trim().Length > 0) lines.Add("문의 " + phone);
        return string.Join("\n", lines);
    }
}
