using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

internal static partial class PurchaseOrderLink
{
    /// <summary>
    /// 발주처의 회신 하나를 매입 받은 목록(확인 전)에 올린다 — 보낸 수량·단가가 품목 줄이 되고, 품절 줄은
    /// 빼고 메모에 적는다. 같은 발주의 앞 회신이 아직 저장 전이면 그 건을 새 회신으로 바꾼다.
    /// 들인 줄 수를 돌려준다(이 PC가 보낸 발주가 아니거나 이미 들인 판이면 0).
    /// </summary>
    internal static int ImportReply(AppDb db, JsonElement reply)
    {
        var orderId = Str(reply, "order_id");
        var rev = Int(reply, "rev");
        var sent = (orderId.Length > 0 ? db.FindPoSentByOrder(orderId) : null)
                   ?? (Str(reply, "parent_id") is { Length: > 0 } parent ? db.FindPoSentByOrder(parent) : null);
        if (sent is null || (sent.OrderId == orderId && rev <= sent.ScanRev)) return 0;
        var date = DateTime.TryParseExact(Str(reply, "order_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : sent.Date;
        var partnerName = db.GetPartner(sent.PartnerId)?.Name ?? "";

        var lines = new List<GeminiScanLine>();
        var soldOut = new List<string>();
        var items = reply.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().ToList()
            : new List<JsonElement>();
        foreach (var item in items)
        {
            var name = Str(item, "name");
            var qty = Dec(item, "qty") ?? 0m;
            if ((item.TryGetProperty("soldout", out var so) && so.ValueKind == JsonValueKind.True) || qty == 0)
            {
                if (name.Length > 0) soldOut.Add(name);
                continue;
            }
            var price = Dec(item, "price") ?? 0m;
            var productId = ItemProductId(Str(item, "k"));
            lines.Add(new GeminiScanLine
            {
                RemoteKey = Str(item, "k"),
                Code = productId > 0 ? db.GetProduct(productId)?.Code ?? "" : "",
                Name = name, Spec = Str(item, "spec"), Unit = Str(item, "unit"),
                Quantity = qty, UnitPrice = price, Amount = Dec(item, "amount") ?? qty * price,
                Memo = Str(item, "memo"), Confidence = 1,
            });
        }
        if (lines.Count == 0) return 0;

        var total = lines.Sum(l => l.Amount);
        var result = new GeminiScanResult
        {
            PartnerName = partnerName, Date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), SceneType = "receipt",
            Provider = "po", LocalPartnerId = sent.PartnerId, GrandTotal = total, Items = lines,
        };
        bool vendorMade = IsVendorMade(reply);
        var text = new StringBuilder()
            .AppendLine($"📦 발주 회신 — {partnerName} · 입고일 {date:yyyy-MM-dd} · {rev}번째 회신")
            .AppendLine(vendorMade ? "업체가 적은 주문" : Str(reply, "memo"))
            .AppendLine();
        foreach (var l in lines)
            text.AppendLine($"{l.Name} {l.Spec} | {l.Quantity:#,0.###}{l.Unit} | {l.UnitPrice:#,0} | {l.Amount:#,0}");
        if (soldOut.Count > 0) text.AppendLine().AppendLine("품절: " + string.Join(", ", soldOut));
        text.AppendLine().AppendLine($"합계: {total:#,0}원");
        var path = ReceiptArchiveService.SaveBytes(Encoding.UTF8.GetBytes(text.ToString()), ".txt");
        var memo = $"발주 회신 {DateTime.Now:MM-dd HH:mm}" + (vendorMade ? " · " + VendorMadeMemo : "")
                   + (soldOut.Count > 0 ? " · 품절 " + string.Join(", ", soldOut) : "");
        // An earlier reply of the same order that is still waiting is replaced, never doubled.
        long replace = sent.OrderId == orderId && sent.ScanId > 0
                       && db.GetAutoScanItem(sent.ScanId) is { Status: "대기" or "스캔완료" } ? sent.ScanId : 0;
        var scanId = db.SaveAutoScanItem(new AutoScanItem(replace, "purchase", date, partnerName, path, "스캔완료", total,
            JsonSerializer.Serialize(result), memo, "", HashPrefix + orderId));
        db.MarkPoReplied(orderId, rev, scanId);
        EnsureInbox(db, scanId, vendorMade);
        return lines.Count;
    }
}
