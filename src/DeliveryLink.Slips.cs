/*
 * Turns a delivery record's item JSON into a sale transaction plus return holds, and downloads
 * phone signatures. MakeSlip resolves each item to a product, builds transaction lines, then
 * creates, updates or deletes the linked transaction. Non-visit outcomes, failures included, are
 * written back through Save with a status and note; visit records branch to MakeVisitSlips before
 * anything is written. FetchSignsAsync merges the ids it is given with those left over in
 * SignPendingSetting, fetches each missing signature, and stores back only the ids that still
 * failed.
 */
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

// 배송 기록 → 매출 전표, 폰에서 받은 서명 가져오기.
internal static partial class DeliveryLink
{
    /// <summary>
    /// Prefix for the sale memo; staff name and the record memo follow it.
    /// </summary>
    private const string DeliverySaleMemo = "🚚 배송 ";

    /// <summary>
    /// 배송 기록의 품목 줄(k 품목·bc 바코드·qty 수량, 음수는 반품·price 단가·why 반품 사유)로 매출 전표를 만들거나 고친다.
    /// 사유가 적힌 반품은 팔 수 있는 재고로 돌리지 않는다. 방문 기록은 입고·반품 전표로 나눈다.
    /// </summary>
    internal static DeliveryRecord MakeSlip(AppDb db, DeliveryRecord rec)
    {
        var partner = db.GetPartner(rec.PartnerId);
        // With no partner nothing is built; the record is only marked as needing a check.
        if (partner is null) return Save(db, rec with { Status = "확인 필요", Note = "거래처를 찾지 못했습니다: " + rec.StoreLabel });
        var lines = new List<TransactionLine>();
        var holds = new List<(long ProductId, decimal Quantity, string Unit)>();
        var notes = new List<string>();
        var check = false;
        // A blank ItemsJson is parsed as an empty array, so the loop runs zero times and lines
        // stays empty.
        using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(rec.ItemsJson) ? "[]" : rec.ItemsJson))
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var qty = Dec(e, "qty");
                // Zero-quantity items add nothing, not even a note.
                if (qty == 0) continue;
                var product = long.TryParse(Str(e, "k"), out var k) ? db.GetProduct(k) : null;
                var code = Str(e, "bc");
                // The barcode is only tried when the id lookup failed and a code exists, and only
                // a positive id counts as found.
                if (product is null && code.Length > 0 && db.FindProductIdByBarcode(code) is > 0 and var byCode) product = db.GetProduct(byCode);
                if (product is null)
                {
                    // Unknown items fall back to the barcode when no name is sent, e.g. code
                    // 880123 with qty 3 gives a note ending in "880123 3", and the record is
                    // flagged for checking.
                    notes.Add($"모르는 품목 {(Str(e, "name") is { Length: > 0 } n ? n : code)} {qty:#,0.###}");
                    check = true;
                    continue;
                }
                // A numeric price in the JSON wins; otherwise the cached price for this partner
                // and product is used.
                var price = e.TryGetProperty("price", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : CachedPrice(db, partner.Id, product);
                lines.Add(new TransactionLine(product.Id, product.Code, product.Name, product.Origin, product.Spec, product.Unit,
                    qty, price, qty * price));
                // A negative quantity is a return; with a reason it also becomes a hold of the
                // positive amount, so qty -2 with a reason holds 2.
                if (qty < 0 && Str(e, "why") is { Length: > 0 } why) holds.Add((product.Id, -qty, why));
            }
        if (IsVisit(rec.Id)) return MakeVisitSlips(db, rec, partner, lines, holds, notes, check);
        try
        {
            var existing = rec.TxId > 0 ? db.GetTransaction(rec.TxId) : null;
            // A record linked to a transaction that no longer exists throws here, and the catch
            // below turns that into a "check needed" status.
            if (rec.TxId > 0 && existing is null) throw new InvalidOperationException($"전표 #{rec.TxId}가 지워져 있습니다");
            var memo = DeliverySaleMemo + rec.StaffName + (rec.Memo.Length > 0 ? " · " + rec.Memo : "");
            long txId = rec.TxId;
            // When every item was skipped or unknown, the old transaction is deleted and the
            // record loses its link.
            if (lines.Count == 0)
            {
                if (existing is not null) db.DeleteTransaction(existing.Id);
                txId = 0;
            }
            else
                txId = existing is null
                    ? db.SaveTransaction(new TransactionDraft(0, rec.Day, TransactionKind.Sale, partner.Id, partner.Name, memo, lines), null, null, false)
                    : db.SaveTransaction(existing with { Date = rec.Day, PartnerId = partner.Id, PartnerName = partner.Name, Memo = memo, Lines = lines }, null, null, false);
            // Called even when holds is empty, so holds from an earlier run of the same record are
            // replaced too.
            db.ReplaceReturnHolds(rec.Id, rec.Day, holds);
            if (txId > 0)
            {
                notes.Insert(0, $"전표 #{txId}");
                db.LogActivity("매출", "배송 전표", $"{rec.StaffName} · {partner.Name} {rec.Day:yyyy-MM-dd} 배송 → 전표 #{txId}", "transaction", txId);
            }
            if (holds.Count > 0) notes.Add($"파손·유통기한 반품 {holds.Count}줄은 팔 수 있는 재고로 돌리지 않음(재고 조정 '반품 불량')");
            // The status follows txId and check: a slip plus unknown items gives "전표 · 확인 필요", no
            // slip but unknown items gives "확인 필요", and neither gives "품목 없음". TxRev records the
            // record revision the slip was built from.
            return Save(db, rec with { TxId = txId, TxRev = rec.Rev, Status = txId > 0 ? (check ? "전표 · 확인 필요" : "전표") : check ? "확인 필요" : "품목 없음",
                Note = string.Join(" / ", notes) });
        }
        catch (Exception e) when (e is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only these two exception types are turned into a saved status; others propagate to
            // the caller.
            return Save(db, rec with { Status = "확인 필요", Note = "전표를 만들지 못했습니다: " + e.Message });
        }
    }

    /// <summary>
    /// 서명을 받은 배송 기록의 서명 그림(과 서명이 들어간 명세서)을 받아 둔다. 받지 못한 것은 설정에 남겨 다음 맞추기 때 다시 받는다.
    /// </summary>
    internal static async Task FetchSignsAsync(AppDb db, List<(string Id, decimal At)> pending)
    {
        var ids = pending.Select(p => p.Id).ToList();
        // A missing or empty setting is read as an empty list, and malformed JSON is ignored so
        // only the new ids are tried.
        try { ids.AddRange(JsonSerializer.Deserialize<List<string>>(db.GetSetting(SignPendingSetting, "[]") is { Length: > 0 } raw ? raw : "[]") ?? []); }
        catch (JsonException) { }
        var left = new List<string>();
        // Blank ids are dropped and each duplicate is fetched once.
        foreach (var id in ids.Where(i => i.Length > 0).Distinct())
        {
            // Already downloaded when both the image and its info file exist.
            if (File.Exists(SignPath(id)) && File.Exists(SignInfoPath(id))) continue;
            try
            {
                using var doc = await PostAsync(db, "/d/pc/sign", new { id }).ConfigureAwait(false);
                var png = Str(doc.RootElement, "png");
                // No image yet from the server; the id is kept for the next sync.
                if (png.Length == 0) { left.Add(id); continue; }
                Directory.CreateDirectory(PhotoDir);
                File.WriteAllBytes(SignPath(id), Convert.FromBase64String(png));
                File.WriteAllText(SignInfoPath(id), JsonSerializer.Serialize(new { name = Str(doc.RootElement, "name"), at = Dec(doc.RootElement, "at") }));
                // The signed document is optional; only the image and info are required.
                if (Str(doc.RootElement, "doc") is { Length: > 0 } signed)
                    File.WriteAllBytes(SignDocPath(id), Convert.FromBase64String(signed));
            }
            catch (Exception e) when (e is HttpRequestException or InvalidOperationException or FormatException or IOException)
            {
                left.Add(id);
            }
        }
        // An empty string, not "[]", is stored when nothing is left.
        db.SaveSetting(SignPendingSetting, left.Count == 0 ? "" : JsonSerializer.Serialize(left));
    }
}
