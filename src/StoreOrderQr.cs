using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 바로장부 납품주문서(주문서 그림)의 QR을 읽어 그 주문을 그대로 살린다.
/// 카카오에 받은 그림을 올리기만 하면 링크로 받은 주문과 똑같은 주문함 흐름이 된다
/// (출처 "주문서 이미지").
///
/// QR 문자열 형식(규칙이 바뀌면 값을 늘린다):
///   BJO1{"j":"<link-id>","h":"<co-order-hash>","m":"<전할 말>","d":"<납품 요청일>",
///        "a":1,"l":[[id,qty],...],"f":[["이름",qty],...]}
///   품목은 이 기기의 카탈로그 기준 — 카탈로그에서 빠진 행은 "품목번호 ..(못 찾음)" 줄로.
/// </summary>
static class StoreOrderQr
{
    /// <summary>
    /// Everything after these four characters is parsed as JSON.
    /// </summary>
    public const string Prefix = "BJO1";

    /// <summary>주문서 그림으로 들어온 주문의 출처.</summary>
    public const string Sender = "🖼 주문서 이미지";

    /// <summary>예전(🖼 주문서 그림) 표기 — 안의 QR은 똑같은 BJO1이라 이름만 바뀌었다. 이미 받은 주문과 그림의 짝짓기용.</summary>
    public const string OldSender = "🖼 주문서 그림";

    /// <summary>
    /// 그림 바이트에서 QR을 꺼내 바로장부 주문 QR이면 그 주문을 들인다.
    /// 주문 QR이 없으면 안내만 주고 끝낸다.
    /// </summary>
    public static CoQrResult ImportImage(AppDb db, byte[] imageBytes) {
        // When an image holds several order QRs, only the first is imported.
        var texts = MeatTraceScans.DecodeImage(imageBytes).Select(x => x.Value).Where(t => t.StartsWith(Prefix, StringComparison.Ordinal)).ToList();
        if (texts.Count == 0)
            return new CoQrResult(false, "이미지에서 바로장부 주문 QR을 찾지 못했습니다 — 흐리거나 잘렸으면 원본 이미지를 다시 받아 주세요.", 0, "");
        return ImportText(db, texts[0]);
    }

    /// <summary>QR로 읽은(또는 복사한) 문자열 하나를 주문으로 들인다.</summary>
    public static CoQrResult ImportText(AppDb db, string text) {
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            return new CoQrResult(false, "바로장부 주문서 QR이 아닙니다.", 0, "");
        JsonDocument doc;
        try {
            doc = JsonDocument.Parse(text[Prefix.Length..]);
        } catch (JsonException) {
            return new CoQrResult(false, "주문 QR 내용을 읽지 못했습니다.");
        }
        using (doc) {
            var r = doc.RootElement;

            // Returns "" for a missing key or a value that is not a string.
            string S(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

            // 이 PC의 주문 링크가 아니면 묶을 거래처가 없으므로 직접 넣으라고 안내한다.
            var link = db.GetCoLinks().FirstOrDefault(l => l.LinkId == S("j"));
            if (link == null)
                return new CoQrResult(false, "이 PC에서 만든 주문 링크의 주문서가 아닙니다(다른 매장 주문서이거나 링크를 다시 만든 경우) — 그림을 보고 직접 넣어 주세요.");
            var partner = db.GetPartner(link.PartnerId);
            var h = S("h");
            // Hashes shorter than 8 characters skip this check. That is also the shortest order
            // number the chat-text pattern accepts.
            if (h.Length >= 8) {
                var dup = db.FindCustomerOrderByCoOrderId(h);
                if (dup != null)
                    return new CoQrResult(false, $"이미 고객 주문함에 있는 주문입니다({dup.Value.id}번) — 주문 링크로 먼저 들어왔습니다.", dup.Value.id, partner?.Name ?? "");
            }
            // 이 그림 자체가 이미 들어온 적이 있으면 또 넣지 않는다.
            var imageHash = "qr-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).Substring(0, 10).ToLowerInvariant();
            var dupImage = db.FindCustomerOrderByCoOrderId(imageHash);
            if (dupImage != null)
                return new CoQrResult(false, $"이미 넣은 주문서 이미지입니다(고객 주문함 {dupImage.Value.id}번).", dupImage.Value.id, partner?.Name ?? "");

            // The first pass only gathers ids so the catalogue is loaded in one call. Rows without
            // a numeric quantity are skipped in the second pass.
            var pids = new List<long>();
            if (r.TryGetProperty("l", out var call) && call.ValueKind == JsonValueKind.Array) {
                foreach (var row in call.EnumerateArray()) {
                    if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 2)
                        continue;
                    // The id may be a JSON string or number. A number's raw text, for example 42,
                    // gives "42".
                    var idText = row[0].ValueKind == JsonValueKind.String ? row[0].GetString() : row[0].GetRawText();
                    if (long.TryParse(idText, out var pid))
                        pids.Add(pid);
                }
            }
            var products = db.GetProductsByIds(pids);       // ← 이 기기 카탈로그 기준
            var lines = new List<object>();
            if (r.TryGetProperty("l", out call) && call.ValueKind == JsonValueKind.Array) {
                foreach (var row in call.EnumerateArray()) {
                    if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() < 2 || row[1].ValueKind != JsonValueKind.Number)
                        continue;
                    var idText = row[0].ValueKind == JsonValueKind.String ? row[0].GetString() ?? "" : row[0].GetRawText();
                    if (long.TryParse(idText, out var pid) && products.TryGetValue(pid, out var p))
                        lines.Add(new { k = idText, name = p.Name, spec = p.Spec, unit = p.Unit, qty = row[1].GetDecimal(), free = false });
                    else
                        lines.Add(new { k = "", name = $"품목번호 {idText}(못 찾음)", spec = "", unit = "", qty = row[1].GetDecimal(), free = true });
                }
            }
            if (r.TryGetProperty("f", out call) && call.ValueKind == JsonValueKind.Array) {
                foreach (var row in call.EnumerateArray())
                    if (row.ValueKind == JsonValueKind.Array && row.GetArrayLength() >= 2 && row[0].ValueKind == JsonValueKind.String && row[1].ValueKind == JsonValueKind.Number)
                        lines.Add(new { k = "", name = row[0].GetString() ?? "", spec = "", unit = "", qty = row[1].GetDecimal(), free = true });
            }
            if (lines.Count == 0)
                return new CoQrResult(false, "주문 QR에 품목이 없습니다.");

            // Only a numeric 1 marks an extra order. A missing or other value means a normal
            // order.
            var isAdd = r.TryGetProperty("a", out var av) && av.ValueKind == JsonValueKind.Number && av.GetInt32() == 1;
            // order_id is the image key, not the "h" value.
            var order = JsonSerializer.SerializeToElement(new {
                order_id = imageHash,
                @ref = StoreOrderLink.Ref(link.PartnerId), label = partner?.Name ?? "",
                delivery_date = S("d"), lines,
                memo = S("m"),
                kind = isAdd ? "add" : "order", revises = "" });
            var id = StoreOrderLink.ImportOrder(db, link.PartnerId, order, Sender);
            // Raised only after the order is stored, so listeners see it.
            InboxEvents.Raise();
            return new CoQrResult(true, $"✔ {partner?.Name} 주문서 이미지를 읽어 고객 주문함에 넣었습니다({lines.Count}품목{(isAdd ? " · 추가 주문" : "")}).", id, partner?.Name ?? "");
        }
    }

}

/// <summary>QR 주문 처리 결과 — UI가 ok여부·안내 문구를 받는다.</summary>
internal sealed record CoQrResult(bool Ok, string Message, long CustomerOrderId = 0, string PartnerName = "");
