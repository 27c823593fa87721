/*
 * Takes a PDA batch request, checks each JSON field and builds a canonical text of the batch whose
 * SHA-256 hash decides whether a repeated key is answered with the first stored batch or refused
 * as a conflict. New batches have their lines matched to goods by goodsId or barcode, then are
 * stored with flags for an unknown supplier, unmatched lines and a questionable date. When the
 * inbox setting is off, purchase batches stop there and are answered at once. Otherwise one scan
 * row tagged hht:<batch id> in image_hash, a text attachment and a Telegram inbox row are created
 * before the reply. Helpers read that tag and the stored line JSON back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>HHT(PDA) 묶음을 받아 스캔발주함에 올리고(📟 태그), 기기에 회신합니다.
/// 📟 출처 태그는 image_hash 필드를 씁니다 — 발주함 출처(file/dir/zip/telegram) 전부가
/// 이미 이 필드를 쓰고 있어 출처가 단일 컬럼이며, 별도 표기 없이 필드값 자체가 태그입니다:
/// <c>hht:&lt;묶음ID&gt;</c>.</summary>
internal static class HhtBatches
{
    /// <summary>
    /// BatchIdOf reads the digits after this prefix up to the first space, so "hht:42" yields 42.
    /// </summary>
    public const string HashPrefix = "hht:";
    /// <summary>발주함 메모 앞 문구 — 뒤에 받은 시각·기기 이름·구분이 붙습니다.</summary>
    public const string MemoPrefix = "PDA ";
    /// <summary>이름 없는 미등록 바코드 줄의 이름 앞 표식.</summary>
    public const string UnknownPrefix = "미등록 바코드 ";
    /// <summary>값이 1이면 PDA 매입 스캔을 단말기 매입 대신 발주함으로 올립니다.</summary>
    public const string PurchaseInboxKey = "hht.purchase.inbox";
    /// <summary>PDA 매입 줄의 결과 칸 — 단말기매입장에는 올리되 거래처원장에는 담지 않는 출처입니다(바코드 통합과 같은 규칙).</summary>
    public const string PosOnlyFlag = "pos_only";
    /// <summary>
    /// Once this setting holds "1", HidePendingPurchases returns 0 without querying again.
    /// </summary>
    private const string CleanedKey = "hht.purchase.cleaned";

    /// <summary>PDA 매입 스캔을 발주함으로 올리는가(아니면 단말기 매입으로 바로 올립니다).</summary>
    public static bool PurchaseToInbox(AppDb db) =>
        db.GetSetting(PurchaseInboxKey, "") == "1";

    /// <summary>예전에 PDA 묶음으로 만든 적 있는데 아직 확인·저장(scanned)하지 않은 발주함 줄을 숨깁니다.
    /// 이미 저장된 줄은 건드리지 않고, 한 번만 합니다.</summary>
    public static int HidePendingPurchases(AppDb db)
    {
        // Nothing is hidden while inbox mode is on, because those rows are then wanted. The
        // setting is saved even when nothing was trashed, so the cleanup runs only once.
        if (PurchaseToInbox(db) || db.GetSetting(CleanedKey, "") == "1") return 0;
        var gone = db.GetAutoScanItemsForList("purchase", DateTime.Today)
            .Where(x => IsHhtScan(x) && AutoPurchasePage.IsUnfinished(x.Status))
            .ToList();
        // Returns the count reported by TrashAutoScanItems, or 0 without calling it when the list
        // is empty.
        var n = gone.Count > 0 ? db.TrashAutoScanItems(gone) : 0;
        db.SaveSetting(CleanedKey, "1");
        return n;
    }

    /// <summary>
    /// A null item or null hash counts as an empty string, so the result is false; the prefix check
    /// is ordinal and case-sensitive.
    /// </summary>
    public static bool IsHhtScan(AutoScanItem? item) =>
        (item?.ImageHash ?? "").StartsWith(HashPrefix, StringComparison.Ordinal);

    /// <summary>📟 출처 줄의 묶음 번호 — 묶음 상세·회신에 씁니다(없으면 0).</summary>
    public static long BatchIdOf(AutoScanItem item) =>
        IsHhtScan(item) && long.TryParse(item.ImageHash[HashPrefix.Length..].Split(' ')[0], out var id) ? id : 0;

    /// <summary>묶음에 보관한 줄 목록(JSON)을 읽습니다(읽지 못하면 빈 목록).</summary>
    public static List<HhtLine> LinesOf(HhtBatchRow? batch)
    {
        // A null batch, empty payload, malformed JSON or a JSON null all give an empty list
        // instead of an exception.
        if (batch is null || batch.Payload.Length == 0) return [];
        try { return JsonSerializer.Deserialize<List<HhtLine>>(batch.Payload) ?? []; }
        catch (JsonException) { return []; }
    }

    // ─── 받기 ───

    internal static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" }
            : "";

    /// <summary>숫자 필드 — 값 없음·null 은 true(value=null), 형식이 틀리면 false.</summary>
    private static bool TryNum(JsonElement e, string name, out decimal? value)
    {
        // Set first so that every false return also leaves value null.
        value = null;
        // A missing field, an explicit null or a non-object parent all count as a valid absent
        // value.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return true;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) { value = d; return true; }
        // Numeric strings are accepted with commas removed under the invariant culture, so "1,200"
        // becomes 1200.
        if (v.ValueKind == JsonValueKind.String &&
            decimal.TryParse((v.GetString() ?? "").Replace(",", "").Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out d)) { value = d; return true; }
        // A blank string is treated as absent; any other string, or a bool, array or object, is a
        // format error.
        return v.ValueKind == JsonValueKind.String && (v.GetString() ?? "").Trim().Length == 0;
    }

    /// <summary>
    /// Drops trailing zeros, so 2.50m gives "2.5" and 3m gives "3". The canonical hash therefore
    /// does not change between 2.5 and "2.50".
    /// </summary>
    private static string N(decimal d) => d.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Over-long text is truncated silently rather than rejected.
    /// </summary>
    private static string Cut(string s, int max) => s.Length > max ? s[..max] : s;

    /// <summary>묶음 하나를 받습니다 — 기기 인증을 통과한 뒤 호출됩니다.</summary>
    public static HhtResponse Receive(AppDb db, HhtRequest req, HhtDevice device)
    {
        const int maxQty = 1_000_000;
        // The size limit is checked before any parsing work.
        if (req.Body.Length > 4 * 1024 * 1024) return HhtApi.Error(413, "too_large", "묶음이 너무 큽니다(4MB 이하).");
        JsonElement body;
        // Clone is needed because the parsed document is disposed when the try block ends.
        try { using var doc = JsonDocument.Parse(req.Body); body = doc.RootElement.Clone(); }
        catch (JsonException) { return HhtApi.Error(400, "bad_json", "요청 형식(JSON)이 올바르지 않습니다."); }
        // A root that parses but is not an object, such as an array, is rejected the same way as
        // bad JSON.
        if (body.ValueKind != JsonValueKind.Object) return HhtApi.Error(400, "bad_json", "요청 형식(JSON)이 올바르지 않습니다.");

        // Str also returns a number's raw text, so a numeric key is accepted as text.
        var key = Str(body, "key").Trim();
        if (key.Length is 0 or > 200) return HhtApi.Error(400, "key", "key(기기번호+묶음번호)가 필요합니다(200자 이하).");
        var mode = Str(body, "mode").Trim().ToUpperInvariant();
        if (mode is not ("P" or "R" or "S" or "SR")) return HhtApi.Error(400, "mode", "mode 는 P(매입)·R(매입 반품)·S(매출)·SR(매출 반품)입니다.");
        var isSale = mode is "S" or "SR";
        // True only for SR; it chooses the sign applied to totals and quantities further down.
        var sale = mode == "SR";
        var tradeDay = Str(body, "tradeDay").Trim();
        // Only the format is checked; the original string is kept and hashed.
        if (!DateTime.TryParseExact(tradeDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _))
            return HhtApi.Error(400, "trade_day", "tradeDay 는 yyyy-MM-dd 입니다.");
        // An absent supplierId becomes 0; negative or fractional values such as 12.5 are rejected.
        if (!(TryNum(body, "supplierId", out var sid)) || sid is { } sidv && (sidv < 0 || sidv != Math.Floor(sidv)))
            return HhtApi.Error(400, "supplier_id", "supplierId 가 올바르지 않습니다.");
        var supplierId = (long)(sid ?? 0);
        var supplierName = Cut(Str(body, "supplierName").Trim(), 100);
        if (!body.TryGetProperty("lines", out var arr) || arr.ValueKind != JsonValueKind.Array) return HhtApi.Error(400, "lines", "lines(품목 줄)가 필요합니다.");
        var n = arr.GetArrayLength();
        // Allows from 1 to 2000 lines.
        if (n == 0 || n > 2000) return HhtApi.Error(400, "lines", $"품목 줄은 1~{2000}줄입니다.");
        var raw = new List<(int No, string Barcode, long GoodsId, string Name, decimal Qty, decimal BuyPrice, decimal? SalePrice, decimal UnitQty, string Note)>();
        // Header fields start the canonical text, and each line is appended after a newline with
        // '|' between fields.
        var canon = new StringBuilder($"{mode}|{supplierId}|{supplierName}|{tradeDay}");
        var idx = 0;
        foreach (var it in arr.EnumerateArray())
        {
            idx++;
            // idx counts from 1, so error messages match the device's line numbering.
            if (it.ValueKind != JsonValueKind.Object) return HhtApi.Error(400, "line", $"{idx}번째 줄 형식이 올바르지 않습니다.");
            var barcode = Cut(Str(it, "barcode").Trim(), 64);
            var name = Cut(Str(it, "name").Trim(), 200);
            var note = Cut(Str(it, "note").Trim(), 200);
            if (!TryNum(it, "goodsId", out var gid) || gid is { } gidv && (gidv < 0 || gidv != Math.Floor(gidv)))
                return HhtApi.Error(400, "line_goods", $"{idx}번째 줄 goodsId 가 올바르지 않습니다.");
            // A missing qty is null, which the negated range pattern also catches, so every line
            // must carry a positive quantity. Returns are sent as positive values as well.
            if (!TryNum(it, "qty", out var qty) || qty is not (> 0 and <= maxQty))
                return HhtApi.Error(400, "line_qty", $"{idx}번째 줄 수량(qty)은 0보다 크고 1,000,000 이하입니다(반품도 플러스로).");
            if (!TryNum(it, "buyPrice", out var bp) || bp is { } bpv && (bpv < 0 || bpv > 1_000_000_000))
                return HhtApi.Error(400, "line_price", $"{idx}번째 줄 매입단가(buyPrice)가 올바르지 않습니다.");
            if (!TryNum(it, "salePrice", out var sp) || sp is { } spv && (spv < 0 || spv > 1_000_000_000))
                return HhtApi.Error(400, "line_price", $"{idx}번째 줄 판매단가(salePrice)가 올바르지 않습니다.");
            if (!TryNum(it, "unitQty", out var uq) || uq is { } uqv && (uqv < 0 || uqv > 100000))
                return HhtApi.Error(400, "line_unit_qty", $"{idx}번째 줄 입수(unitQty)가 올바르지 않습니다.");
            var goodsId = (long)(gid ?? 0);
            // Each line needs at least one way to identify it.
            if (barcode.Length == 0 && goodsId <= 0 && name.Length == 0)
                return HhtApi.Error(400, "line_item", $"{idx}번째 줄에 바코드·goodsId·이름이 모두 없습니다.");
            // qty is non-null here because the range check above rejected null.
            raw.Add((idx, barcode, goodsId, name, qty!.Value, bp ?? 0, sp, uq ?? 0, note));
            // An absent salePrice is hashed as an empty field, so it differs from an explicit 0.
            canon.Append('\n').Append(string.Join("|",
                barcode, goodsId, name, N(qty!.Value), N(bp ?? 0), sp is { } spn ? N(spn) : "", N(uq ?? 0), note));
        }
        // Lowercase hex SHA-256 of the UTF-8 canonical text. The key and device are not part of
        // it, so the same content under a new key becomes a new batch.
        var payloadHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canon.ToString()))).ToLowerInvariant();

        // 되감기 — 같은 key 가 또 오면 저장하지 않고 처음 저장한 묶음을 다시 알려줍니다(충돌·읽기전용·카탈로그보다 앞서).
        var existing = db.GetHhtBatchByKey(key);
        // The duplicate check runs before the read-only check, so a retry is still answered while
        // the app is in read-only mode.
        if (existing is not null)
            return existing.PayloadHash == payloadHash
                ? Answer(existing, false, req)
                : HhtApi.Error(409, "key_conflict", "같은 key 로 다른 내용이 이미 들어왔습니다. 새 key 로 보내 주세요.");
        if (AppMode.ReadOnly)
            return HhtApi.Error(503, "read_only", "바로장부가 조회 전용 상태라 받을 수 없습니다. 기기에 보관해 두었다가 다시 보내 주세요.");

        // 품목은 goodsId, 없으면 바코드로 붙입니다 — 찾지 못한 줄은 추측으로 메우지 않고 미등록으로 남깁니다.
        var cat = HhtCatalog.Get(db, false);
        var lines = new List<HhtLine>();
        foreach (var r in raw)
        {
            // A goodsId counts only if it exists in the catalog's ById map; otherwise the barcode
            // is tried next.
            var g = r.GoodsId > 0 && cat.ById.TryGetValue(r.GoodsId, out var exact) ? exact : null;
            var matched = r.Barcode;
            // Lookup returns the goods and the barcode it matched. After a hit the catalog is
            // fetched again, so later lines' goodsId lookups use that fresh copy.
            if (g is null && r.Barcode.Length > 0 && HhtApi.Lookup(db, r.Barcode) is { } hit)
            {
                g = hit.Item1; matched = hit.Item2; cat = HhtCatalog.Get(db, false);
            }
            if (g is not null)
                lines.Add(new HhtLine(r.No, r.Barcode, matched, g.Id, g.Name, g.Spec, g.Unit, g.Origin, g.Code,
                    r.Qty, r.BuyPrice, r.SalePrice, r.UnitQty, r.Note, false));
            else
            {
                // Unknown is set only when a barcode exists, so a name-only line has Unknown false
                // but GoodsId 0.
                var fallback = r.Name.Length > 0 ? r.Name : UnknownPrefix + r.Barcode;
                lines.Add(new HhtLine(r.No, r.Barcode, r.Barcode, 0, fallback, "", "", "", "", r.Qty, r.BuyPrice, r.SalePrice, r.UnitQty, r.Note,
                    r.Barcode.Length > 0));
            }
        }

        // A supplier is accepted only if it exists, is active and has the kind that fits the mode:
        // Store for sales, Supplier for purchases. Otherwise the request's name is kept and the
        // stored id is 0.
        var supplier = supplierId > 0 ? db.GetPartner(supplierId) : null;
        var supplierOk = supplier is not null && supplier.IsActive && supplier.Kind == (isSale ? PartnerKind.Store : PartnerKind.Supplier);
        var bookName = supplierOk ? supplier!.Name : supplierName;
        var now = DateTime.Now;
        var normDate = ScanChecks.NormalizeScanDate(tradeDay, now, out var dateWarn, false);
        var flags = new List<string>();
        if (!supplierOk) flags.Add("supplier_unknown");
        // Both unknown barcodes and name-only lines are counted. For example, one of each gives
        // the flag "unknown:2".
        var unknown = lines.Count(x => x.Unknown || x.GoodsId == 0);
        if (unknown > 0) flags.Add("unknown:" + unknown);
        if (dateWarn != null) flags.Add("date");
        // 매입 + "PDA 스캔으로 매입장에 바로 올리지 않음"(기본) → 단말기 매입으로, 줄은 pos_only 로 하나의 금액에만 담습니다(바코드 통합과 같은 규칙).
        var posOnly = !isSale && !PurchaseToInbox(db);
        if (posOnly) flags.Add(PosOnlyFlag);

        // Always summed as positive amounts, so 2×1,500 plus 1×800 gives 3,800 even for returns.
        var total = lines.Sum(x => x.Qty * x.BuyPrice);
        // The batch is stored as "received" with scan id 0, and its flags are joined with commas.
        var batch = new HhtBatchRow(0, key, device.DeviceId, device.Name, mode, supplierOk ? supplierId : 0, bookName,
            tradeDay, lines.Count, total, JsonSerializer.Serialize(lines), payloadHash, 0,
            "received", 0, now, string.Join(",", flags));
        var id = db.InsertHhtBatch(batch);
        // An id of 0 or less means no row was inserted, so the key is read again to tell a
        // harmless retry from a conflict.
        if (id <= 0)
        {   // 넣는 사이에 같은 key 가 왔음
            var raced = db.GetHhtBatchByKey(key);
            return raced is not null && raced.PayloadHash == payloadHash
                ? Answer(raced, false, req)
                : HhtApi.Error(409, "key_conflict", "같은 key 로 다른 내용이 이미 들어왔습니다.");
        }
        batch = batch with { Id = id };
        // In this case ScanId stays 0 in both the stored row and the reply.
        if (posOnly) return Answer(batch, true, req);   // 발주함·스캔 행 없음 — 단말기 매입으로 바로 올라갑니다

        var kindText = mode switch { "R" => "반품", "S" => "매출", "SR" => "매출 반품", _ => "매입" };
        // Only SR is negated, so an SR batch of 3,800 becomes a GrandTotal of -3,800.
        var sign = sale ? -1m : 1m;
        var text = BatchText(batch, lines, dateWarn);
        // 한 묶음이 스캔 한 장입니다 — 발주함에도 단일 줄로 올라옵니다(줄이 제품).
        var result = new GeminiScanResult
        {
            PartnerName = bookName, Date = tradeDay, SceneType = "receipt", Provider = "hht",
            GrandTotal = sign * total,
            Items = lines.Select(x => new GeminiScanLine
            {
                Code = x.Code, Name = x.Name, Spec = x.Spec, Unit = x.Unit, Origin = x.Origin,
                Quantity = sign * x.Qty, UnitPrice = x.BuyPrice, Amount = sign * x.Qty * x.BuyPrice,
                Barcode = x.MatchedBarcode,
                Memo = string.Join(" · ", new[] { x.Note, x.UnitQty > 1 ? "입수 " + N(x.UnitQty) : "" }.Where(s => s.Length > 0)),
                Confidence = 1,
            }).ToList(),
        };
        // Format is prefix, received month-day and time, device name, then kind text, separated by
        // " · ".
        var memo = $"{MemoPrefix}{now:MM-dd HH:mm} · {device.Name} · {kindText}";
        // 텍스트 첨부 — 발주함 미리보기에 묶음 내용이 실려 옵니다(전송과 같은 보관 폴더).
        var path = ReceiptArchiveService.SaveBytes(Encoding.UTF8.GetBytes(text), ".txt");
        // 출처 태그는 image_hash 필드에 둡니다(hht:<묶음ID>) — 행 자체에서 바코드 스캔과 구분됩니다.
        var scanId = db.SaveAutoScanItem(new AutoScanItem(0, isSale ? "sale" : "purchase",
            normDate, bookName, path, "스캔완료", sign * total, JsonSerializer.Serialize(result), memo, "",
            HashPrefix + id));
        // Links the batch to its scan row, which carries "hht:" plus the batch id for BatchIdOf.
        db.SetHhtBatchScan(id, scanId);
        // 텔레그램 수신함에도 기기 이름을 출처로 한 줄을 올립니다.
        db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, "📟 " + device.Name, Path.GetFileName(path), "대기",
            $"{(bookName.Length > 0 ? bookName : isSale ? "매출처 미정" : "매입처 미정")} / {lines.Count}품목 / {total:#,0}원 · PDA {kindText}",
            memo, isSale ? "sale" : "purchase", "hht"));
        // Raised only after the scan and Telegram rows are both saved.
        InboxEvents.Raise();
        // The reply carries the ScanId that was just stored.
        return Answer(batch with { ScanId = scanId }, true, req);
    }

    /// <summary>
    /// duplicate is always the opposite of received. unknownBarcodes skips the 8 characters of
    /// "unknown:" and falls back to 0. supplierKnown is false only when the supplier_unknown flag
    /// is present.
    /// </summary>
    private static HhtResponse Answer(HhtBatchRow b, bool received, HhtRequest req) =>
        HhtApi.Ok(new
        {
            ok = true, received, duplicate = !received, inboxId = b.Id, lineCount = b.LineCount, total = b.Total,
            unknownBarcodes = b.Flags.Split(',').FirstOrDefault(f => f.StartsWith("unknown:", StringComparison.Ordinal)) is { } u &&
                           int.TryParse(u[8..], out var uk) ? uk : 0,
            supplierKnown = !b.Flags.Split(',').Contains("supplier_unknown"), status = b.Status,
        }, req);

    /// <summary>묶음의 사람이 읽는 문구 — 전송 목록 미리보기·텔레그램 알림이 같은 말을 합니다.</summary>
    internal static string BatchText(HhtBatchRow b, List<HhtLine> lines, string? dateWarn)
    {
        var sb = new StringBuilder();
        var isSale = b.Mode is "S" or "SR";
        sb.AppendLine($"📟 PDA {b.Mode switch { "R" => "반품", "S" => "매출", "SR" => "매출 반품", _ => "매입" }} 묶음 #{b.Id}");
        sb.AppendLine($"기기: {b.DeviceName}   받은 시각: {b.ReceivedAt:yyyy-MM-dd HH:mm}");
        var kind = isSale ? "매출처" : "매입처";
        // The warning depends on SupplierId alone, so a name without a matching partner still
        // shows it.
        sb.AppendLine($"{kind}: {(b.SupplierName.Length > 0 ? b.SupplierName : "(미정)")}" + (b.SupplierId <= 0 ? $"  ⚠ 바로장부 {kind}에서 찾지 못함" : ""));
        sb.AppendLine($"거래일: {b.TradeDay}" + (dateWarn != null ? "  ⚠ 날짜 확인" : ""));
        sb.AppendLine();
        sb.AppendLine(isSale ? "No | 품목 | 바코드 | 수량 | 판매단가 | 금액 |" : "No | 품목 | 바코드 | 수량 | 매입단가 | 금액 | 판매가");
        // A ⚠ marks lines without goods; a missing sale price leaves that cell blank.
        foreach (var l in lines)
            sb.AppendLine($"{l.No} | {(l.GoodsId <= 0 ? "⚠ " + l.Name : l.Name)} | {l.Barcode} | {l.Qty:#,0.##} | {l.BuyPrice:#,0} | {l.Qty * l.BuyPrice:#,0} | {l.SalePrice?.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) ?? ""}");
        sb.AppendLine();
        // The note is added for both R and SR modes.
        sb.AppendLine($"합계: {b.Total:#,0}원{(b.Mode is "R" or "SR" ? " (반품 — 저장하면 마이너스로 들어갑니다)" : "")}");
        return sb.ToString();
    }

}
