using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>발주 회신 → 매출 초안. 회신 요약(JSON)을 매출 스캔 결과로 바꿔 스캔 센터에 넣고(저장은 사람이), 자동 저장을 켠 거래처는 그 요약으로 매출 전표를 자동 저장할 수 있다.</summary>
internal static class PoSaleDraft
{
    public const string Provider = "po-sale";
    public const string MemoPrefix = "발주 회신 매출 초안 ";
    public const string UnrepliedMark = "발주서 도착(회신 전)";
    internal const string LinkSetting = "po.sale.linked_buyers";

    internal static bool IsUnrepliedMemo(string? memo) =>
        (memo ?? "").Contains(UnrepliedMark, StringComparison.Ordinal);

    /// <summary>테스트용 교환기 주입(주입 시 PhoneLink.PostAsync 대신 이걸 부른다).</summary>
    internal static Func<string, object, JsonDocument>? TransportForTest;
    /// <summary>발주서(회신 전) 전용 교환기 주입 — 테스트가 발주도착과 매출초안을 따로 검증할 때 쓴다.</summary>
    internal static Func<string, object, JsonDocument>? OpenTransportForTest;

    /// <summary>
    /// Keeps ASCII digits only, so hyphens and spaces in business numbers drop out.
    /// </summary>
    internal static string Digits(string? value) => new((value ?? "").Where(c => c is >= '0' and <= '9').ToArray());

    /// <summary>원격 품목 정체성 = 품명·규격·단위(약속 C3) — 규격은 잡음 제거 없이 원문 그대로(약속 C7).</summary>
    internal static string Signature(string name, string spec, string unit) =>
        JsonSerializer.Serialize(new[] { name.Trim(), spec.Trim(), unit.Trim() });

    private static string Str(JsonElement e, string key) =>
        e.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    private static decimal? Num(JsonElement e, string key) =>
        e.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Number ? UiHelpers.NormalizeDecimal(p.GetDecimal()) : null;

    internal static HashSet<string> LinkedBuyers(AppDb db)
    {
        try
        {
            // A missing or malformed setting yields an empty set instead of an error.
            return System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(db.GetSetting(LinkSetting, ""))
                ?? new HashSet<string>();
        }
        catch (JsonException) { return new HashSet<string>(); }
    }

    /// <summary>확인 화면 붙여넣기에서 회신 링크와 확인번호를 각각 정확히 하나씩 찾는다(약속 C9).</summary>
    internal static (string Token, string Proof) ParseProof(string text)
    {
        text = PinBadge.Plain(text);
        var token = Regex.Match(text, @"https://s\.order-reply\.example/o/#([A-Za-z0-9_-]{20,80})");
        // The look-ahead rejects a confirmation number longer than four digits. A full-width colon
        // is accepted as well as an ASCII one.
        var proof = Regex.Match(text, @"확인번호\s*[:：]?\s*([0-9]{4})(?![0-9])");
        if (!token.Success || !proof.Success)
            throw new InvalidOperationException("받은 발주서의 회신 링크와 '확인번호 1234'를 함께 붙여넣어 주세요.");
        return (token.Groups[1].Value, proof.Groups[1].Value);
    }

    /// <summary>공급자 쪽 PC에서 거래처를 연결한다. 회신 링크의 토큰과 확인번호를 서버에 보내고, 서버가 돌려준 연결을 저장한다(약속 C6/C9).</summary>
    internal static async Task<string> ConnectAsync(AppDb db, string text)
    {
        var (token, proof) = ParseProof(text);
        var req = new { token, pin = proof };
        using var doc = TransportForTest is { } t ? t("/o/pc/sales-connect", req)
            : await PhoneLink.PostAsync(db, "/o/pc/sales-connect", req);
        return RememberLink(db, doc.RootElement);
    }

    /// <summary>서버가 인증해 준 거래처 연결과 사입상품목을 이 판매사 PC용으로만 저장한다(약속 C9·C12). 연결 감시는 저장된 연결만 읽는다.</summary>
    internal static string RememberLink(AppDb db, JsonElement root)
    {
        var buyer = Str(root, "buyer_biz");
        // Nothing is stored unless the server returns a 10-character buyer number.
        if (buyer.Length != 10) throw new InvalidOperationException("거래처 연결 결과를 확인하지 못했습니다.");
        var linked = LinkedBuyers(db);
        // The set ignores duplicates, so linking the same buyer twice leaves one entry.
        linked.Add(buyer);
        db.SaveSetting(LinkSetting, System.Text.Json.JsonSerializer.Serialize(linked));
        if (root.TryGetProperty("catalog", out var cat) && cat.ValueKind == JsonValueKind.Array)
        {
            var catalog = cat.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(x => new CatalogItem(
                Str(x, "k"), Str(x, "name"), Str(x, "spec"), Str(x, "unit"))).Where(x => x.K.Length > 0 && x.Name.Length > 0).Take(500).ToList();
            if (catalog.Count > 0) db.SaveSetting(CatalogKey(buyer), System.Text.Json.JsonSerializer.Serialize(catalog));
        }
        return buyer;
    }

    internal static string CatalogKey(string buyerBiz) => "po.sale.catalog." + buyerBiz;

    internal sealed record CatalogItem(string K, string Name, string Spec, string Unit);

    internal static List<GeminiScanLine> Catalog(AppDb db, string buyerBiz)
    {
        try
        {
            // An unreadable catalog setting yields an empty list.
            return (System.Text.Json.JsonSerializer.Deserialize<List<CatalogItem>>(db.GetSetting(CatalogKey(buyerBiz), "")) ?? [])
                .Select(x => new GeminiScanLine { RemoteKey = x.K, Name = x.Name, Spec = x.Spec, Unit = x.Unit }).ToList();
        }
        catch (JsonException) { return []; }
    }

    /// <summary>미매핑 품목의 후보 상품(무결2). 품명·단위·규격이 같은 상품이 하나면 그것을, 규격이 맞는 것이 없을 때는 품명·단위가 같은 상품이 하나뿐이고 어느 한쪽 규격이 비어 있으면 그것을 준다.</summary>
    internal static Product? Suggest(IReadOnlyList<Product> products, GeminiScanLine remote)
    {
        var name = Fold(remote.Name);
        if (name.Length == 0) return null;
        var unit = Fold(remote.Unit); var spec = Fold(remote.Spec);
        // An empty remote unit matches products of any unit.
        var same = products.Where(p => Fold(p.Name) == name && (unit.Length == 0 || Fold(p.Unit) == unit)).ToList();
        var exact = same.Where(p => Fold(p.Spec) == spec).ToList();
        if (exact.Count == 1) return exact[0];
        // Used only when no exact spec match exists, a single same-name product, and one side's
        // spec is empty. For example, remote spec "" matches a lone product with spec "1kg".
        if (exact.Count == 0 && same.Count == 1 && (spec.Length == 0 || Fold(same[0].Spec).Length == 0)) return same[0];
        return null;
    }

    /// <summary>판매사 PC 쪽 연결만 끊는다. 이미 저장한 초안과 매출 전표는 되돌리지 않는다.</summary>
    internal static async Task DisconnectAsync(AppDb db, string buyerBiz)
    {
        var req = new { buyer_biz = buyerBiz };
        using var doc = TransportForTest is { } t ? t("/o/pc/sales-disconnect", req)
            : await PhoneLink.PostAsync(db, "/o/pc/sales-disconnect", req);
        // The local list is changed only after the server call completes without throwing. Saved
        // drafts and slips are kept.
        var linked = LinkedBuyers(db); linked.Remove(buyerBiz);
        db.SaveSetting(LinkSetting, System.Text.Json.JsonSerializer.Serialize(linked));
    }

    /// <summary>원격 품목 → 저장된 승인 링크(C9). 저장된 링크가 없으면 규격·단위가 같은 활성 상품 중 낱개(1x) 바코드가 맞는 상품이 정확히 하나일 때만 연결한다.</summary>
    internal static PoProductLink? Resolve(AppDb db, string peerBiz, GeminiScanLine remote,
        IReadOnlyList<Product>? activeProducts = null, long partnerId = 0)
    {
        var signature = Signature(remote.Name, remote.Spec, remote.Unit);
        var saved = db.GetPoProductLink(peerBiz, remote.RemoteKey, partnerId);
        var products = activeProducts ?? db.GetActiveProducts("");
        if (saved is not null)
        {
            // A remote item whose name, spec or unit has changed since linking loses its link,
            // with no fallback to barcode matching.
            if (saved.RemoteSignature != signature) return null;
            // A link with no local product is returned as is. TryAutoSave treats it as unmatched.
            if (saved.ProductId == 0) return saved; // 사입상품목 연결
            var product = products.FirstOrDefault(p => p.Id == saved.ProductId);
            // A product that is inactive or has been renamed or respecified also drops the link.
            if (product is null || saved.LocalSignature != Signature(product.Name, product.Spec, product.Unit)) return null;
            return saved;
        }
        var sameSpec = products.Where(p => p.Spec.Trim() == remote.Spec.Trim() && p.Unit.Trim() == remote.Unit.Trim()).ToList();
        // Only barcodes of length 8 or 12 to 14 with a valid check digit count, and only those
        // registered as single units (QtyPerScan 1).
        var barcodeIds = remote.Barcodes.Where(b => b.Length is 8 or (>= 12 and <= 14) && BarcodeCheck.IsValid(b))
            .SelectMany(b => db.FindBarcodeAll(b)).Where(b => b.QtyPerScan == 1).Select(b => b.ProductId).Distinct().ToHashSet();
        var candidates = sameSpec.Where(p => barcodeIds.Contains(p.Id)).ToList();
        // Two or more candidates give no link, so an ambiguous barcode never picks a product.
        return candidates.Count == 1
            ? new PoProductLink(candidates[0].Id, 1m, signature, Signature(candidates[0].Name, candidates[0].Spec, candidates[0].Unit))
            : null;
    }

    /// <summary>회신 요약 JSON → 매출 초안 항목/이력. 사업자등록번호가 같은 관리처로만 받는다. 이미 받은 회신 번호는 0.</summary>
    internal static long Import(AppDb db, JsonElement reply)
    {
        var mine = Digits(db.GetSetting("company.business_number", ""));
        var buyer = Str(reply, "buyer_biz");
        // Rejected when either business number is not 10 digits, when the reply is addressed to
        // another vendor, or when the buyer number is our own.
        if (mine.Length != 10 || mine != Str(reply, "vendor_biz") || buyer.Length != 10 || buyer == mine) return 0;
        // 사업자등록번호가 같은 활성 관리처로만 받는다.
        var matches = db.GetPartners(PartnerKind.Store)
            .Where(p => p.IsActive && Digits(p.BusinessNumber) == buyer).ToList();
        if (matches.Count == 0) return 0;
        // When no single account comes back, the draft gets a placeholder partner name and partner
        // id 0, and auto-save is skipped.
        var account = PartnerAccounts.Unique(matches);
        var partnerName = account?.Name ?? "관리처 선택 · " + InputFormat.BusinessNumber(buyer);
        var orderId = Str(reply, "order_id");
        // The cast truncates, so a fractional rev of 2.7 counts as 2.
        var rev = (int)(Num(reply, "rev") ?? 0);
        if (orderId.Length == 0 || rev <= 0 || !DateTime.TryParseExact(Str(reply, "order_date"), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var orderDate)) return 0;
        var prevRev = db.GetPoSaleVersion(orderId);
        // A reply number at or below the stored one is ignored, so a repeated poll does not make a
        // second draft.
        if (prevRev >= rev) return 0;

        // 품목 순서는 발주서 순(약속 C3) — 품목별 1줄이고 발주에 없는 내역(가산·반품쌍)도 확인용으로 담는다(약속 C7).
        var result = new GeminiScanResult
        {
            Provider = Provider,
            PartnerName = partnerName,
            LocalPartnerId = account?.Id ?? 0,
            BizNo = buyer,
            Date = orderDate.ToString("yyyy-MM-dd"),
            SceneType = "order",
        };
        var reply2 = reply.GetProperty("reply");
        // lines에 같은 k가 중복돼도 한 번만 적용한다(약속 C9) — 마지막 항목을 쓴다.
        var unreplied = reply2.GetProperty("lines").EnumerateArray()
            .GroupBy(l => Str(l, "k")).ToDictionary(g => g.Key, g => g.Last());

        var build = new StringBuilder().AppendLine($"발주 회신 매출 초안 · {partnerName} · {orderDate:yyyy-MM-dd}");
        // 단가 없이 온 반품 줄 → 원 거래일(약속 C8). 저장 단계에서 그날의 판매 단가를 찾는다.
        var returnAsOf = new Dictionary<GeminiScanLine, DateTime>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        foreach (var i2 in reply.GetProperty("items").EnumerateArray())
        {
            var k = Str(i2, "k");
            // Only items that have a reply line become sale lines. Sold-out lines are dropped
            // next.
            if (!unreplied.TryGetValue(k, out var rl)) continue;
            if (rl.TryGetProperty("soldout", out var so) && so.ValueKind == JsonValueKind.True) continue;
            // A quantity in the reply overrides the ordered quantity, and a zero result drops the
            // line.
            var qty = Num(rl, "qty") ?? Num(i2, "qty") ?? 0;
            if (qty == 0) continue;
            var ret = PurchaseOrders.TryParseReturnKey(k, out var sourceTxId, out var sourceDate);
            var month = ret && i2.TryGetProperty("ret", out var rt) && rt.ValueKind == JsonValueKind.Object ? Num(rt, "price") : null;
            // Return keys always end up negative. A positive quantity is flipped (3 becomes -3),
            // and one that is already negative is kept.
            if (ret && qty > 0) qty = -qty; // 반환건(반품) — 매출 반품(음수 수량, 판매 원단가로 되돌림, 약속 C8)
            // 회신에도 발주서에도 단가가 없는 반품 줄은 단가 확인 표시를 단다.
            var ask = ret && Num(rl, "price") is null && month is null;
            // Price order: the reply's price, then the order's return price, then 0. A zero-priced
            // return line is flagged for checking through ask.
            var price = Num(rl, "price") ?? month ?? 0;
            var line = new GeminiScanLine
            {
                RemoteKey = ret ? sourceTxId.ToString(System.Globalization.CultureInfo.InvariantCulture) : k,
                Name = Str(i2, "name"),
                Spec = Str(i2, "spec"),
                Unit = Str(i2, "unit"),
                Quantity = qty,
                UnitPrice = price,
                Amount = qty * price,
                Confidence = 1.0,
                Memo = ret ? $"반품 {sourceDate:M/d}분" + (ask ? " · 단가 확인" : "")
                    : Str(i2, "memo").StartsWith("➕추가", StringComparison.Ordinal) ? Str(i2, "memo") : "",
                Barcodes = i2.TryGetProperty("barcodes", out var bcs) && bcs.ValueKind == JsonValueKind.Array
                    ? bcs.EnumerateArray().Select(b => b.GetString() ?? "").ToArray() : [],
            };
            result.Items.Add(line);
            if (ask) returnAsOf[line] = sourceDate;
            build.AppendLine($"{Str(i2, "name")} {qty} {Str(i2, "unit")} × {price}");
        }
        // 발주서에 없는 항목(손수 가산·반품쌍 전표) — 회신에 그대로 실려 온 원격 전용 줄(약속 C7).
        if (reply2.TryGetProperty("extra", out var ex) && ex.ValueKind == JsonValueKind.Array)
        {
            foreach (var x in ex.EnumerateArray())
            {
                var qty = Num(x, "qty") ?? 0;
                var name = Str(x, "name");
                if (qty == 0 || name.Length == 0) continue;
                var k = Str(x, "k");
                // && binds tighter than ||. A line counts as free when it has no key, or when it
                // has a key and "free" is true. Free lines are keyed "free:" plus the name, so two
                // free lines with the same name share one key.
                var free = k.Length == 0 || x.TryGetProperty("free", out var fra) && fra.ValueKind == JsonValueKind.True; // 키가 없거나 "free"면 자유 입력 — 품명으로 키를 만든다(약속 C3)
                var price = Num(x, "price") ?? 0;
                result.Items.Add(new GeminiScanLine
                {
                    RemoteKey = free ? "free:" + name : k,
                    Name = name,
                    Spec = Str(x, "spec"),
                    Unit = Str(x, "unit"),
                    Quantity = qty,
                    UnitPrice = price,
                    Amount = qty * price,
                    Confidence = 1.0,
                    Memo = free ? "추가 · 직접 입력한 품목" : "추가",
                });
                build.AppendLine($"➕ {name} {qty} {Str(x, "unit")} × {price}{(free ? " (직접 입력 품목)" : "")}");
            }
        }

        // 회신 갱신: 앞 회신을 이미 매출로 저장했으면 늘어난 품목만 남긴다.
        var stored = db.GetPoSaleScan(orderId);
        // The last argument says whether the earlier draft for this order reached "저장완료". The
        // DeltaOnly, Lines, Decreased and Summary results below decide whether the whole reply,
        // only the increase, or a warning goes out.
        var delta = OrderRevision.Apply(db, "po.sale.rev." + orderId, result.Items, stored?.Status == "저장완료");
        var revNote = "";
        if (delta.DeltaOnly && delta.Lines.Count > 0)
        {
            // 앞 회신이 이미 매출로 저장됐고 그 뒤 늘어난 품목만 남았다 — 전체선택 저장이 같은 품목을 또 매출로 넣지 않도록 추가분만 보낸다.
            result.Items = delta.Lines;
            revNote = " · ➕ 추가 주문분만(앞 회신은 이미 매출 저장): " + delta.Summary;
            build.Insert(0, $"➕ 추가 주문 — 앞 회신은 이미 매출로 저장해서 늘어난 것만: {delta.Summary}\n\n");
            // delta.Lines replaces result.Items here. Because the map is keyed by instance,
            // clearing it means no line in this draft gets its price from the original sale date.
            returnAsOf.Clear(); // 변경분 줄에서는 반품 단가를 찾지 않는다
        }
        else if (delta.DeltaOnly) revNote = " · ⚠ 앞 회신과 수량이 같음(이미 매출 저장) — 중복이면 휴지통으로";
        else if (delta.Decreased) revNote = " · ⚠ 앞 회신을 매출로 저장한 뒤 줄어든 품목(" + delta.Summary + ") — 앞 매출 전표를 고쳐 주세요";
        // Totals are recomputed after the delta step, so they cover only the lines actually sent.
        result.TotalAmount = result.GrandTotal = result.Items.Sum(l => l.Amount);
        var text = Encoding.UTF8.GetBytes(build.ToString());
        var path = ReceiptArchiveService.SaveBytes(text, ".txt");
        var scan = new AutoScanItem(0, "sale", orderDate, partnerName, path, "스캔완료",
            result.GrandTotal, JsonSerializer.Serialize(result),
            $"{MemoPrefix}{DateTime.Now:MM-dd HH:mm} · {rev}번째 회신{revNote} · 확인 후 매출 저장", "",
            $"po-sale:{orderId}:{rev}");
        var id = db.ImportPoSaleDraft(orderId, rev, scan, 0);
        if (id > 0)
        {
            // 발주서(회신 전)가 먼저 왔으면 그 수신함과 빨간 밑줄 표시를 이 회신이 대체한다(약속 E3 오탐 방지).
            if (stored is not null)
            {
                // The earlier draft's inbox entry is closed so both versions are not left pending.
                db.MarkTelegramInboxProcessed(Path.GetFileName(stored.ImagePath), "수정 회신으로 갱신", partnerName);
                db.ClearOrdersSeen(["s" + id]);
            }
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, DateTime.Now, "📦 " + partnerName, Path.GetFileName(path),
                "대기", $"{partnerName} / {result.Items.Count}품목 / {result.GrandTotal:#,0}원 · {(delta.DeltaOnly && delta.Lines.Count > 0 ? "추가 주문 매출 초안" : "매출 초안")}", "발주 회신 매출 초안 매출 입력(자동)에서 확인 후 저장", "sale", Provider));
            // 자동 저장을 켠 거래처만 저장한다. 첫 회신, 아직 저장하지 않은 발주서(회신 전) 초안, 변경분만 남은 재수정이 대상이다.
            if ((stored is null || (prevRev == 0 && stored.Status is "스캔완료" or "대기" or "실패")
                    || (delta.DeltaOnly && delta.Lines.Count > 0))
                && account is not null && AutoSave(db, account.Id))
            {
                var saleId = TryAutoSave(db, account, result, orderId, orderDate, returnAsOf);
                if (saleId is { } saved)
                {
                    db.MarkTelegramInboxProcessed(Path.GetFileName(path), $"매출 자동 저장(전표 #{saved})", partnerName);
                    // Re-read the draft row after the auto-save so it is marked saved in its
                    // current state, not the copy built above.
                    var draft = db.GetAutoScanItem(id); // 자동 저장이 상태를 바꾼 뒤 최신 행
                    if (draft is not null) db.MarkPoSaleScanSaved(draft);
                }
            }
            InboxEvents.Raise();
        }
        return id;
    }

    /// <summary>발주서(회신 전) 가져오기. 이미 회신한 발주서와 이미 본 판(items_ver)은 건너뛴다.</summary>
    internal static long ImportOpen(AppDb db, JsonElement order)
    {
        if (order.TryGetProperty("replied", out var re) && re.ValueKind == JsonValueKind.True) return 0;
        var mine = Digits(db.GetSetting("company.business_number", ""));
        var buyer = Str(order, "buyer_biz");
        if (mine.Length != 10 || buyer.Length != 10 || buyer == mine) return 0;
        var matches = db.GetPartners(PartnerKind.Store).Where(p => p.IsActive && Digits(p.BusinessNumber) == buyer).ToList();
        if (matches.Count == 0) return 0;
        var account = PartnerAccounts.Unique(matches);
        var partnerName = account?.Name ?? "관리처 선택 · " + InputFormat.BusinessNumber(buyer);
        var orderId = Str(order, "order_id");
        // A missing or non-numeric items_ver counts as the first version.
        var itemsVer = order.TryGetProperty("items_ver", out var iv) && iv.ValueKind == JsonValueKind.Number ? iv.GetInt32() : 1;
        if (itemsVer <= 0) itemsVer = 1; // items_ver가 없거나 0 이하면 첫 판으로 본다
        if (orderId.Length == 0 || !DateTime.TryParseExact(Str(order, "order_date"), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var orderDate)) return 0;
        if (db.GetPoSaleOpenVersion(orderId) >= itemsVer) return 0; // 이미 본 발주서
        // 회신이 이미 온 발주서의 첫 판은 다시 만들지 않는다.
        if (db.GetPoSaleVersion(orderId) > 0 && db.GetPoSaleOpenVersion(orderId) == 0 && itemsVer == 1) return 0;
        if (!order.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) return 0;

        var result = new GeminiScanResult
        {
            Provider = Provider, PartnerName = partnerName, LocalPartnerId = account?.Id ?? 0, BizNo = buyer,
            Date = orderDate.ToString("yyyy-MM-dd"), SceneType = "order",
            PoOrderId = orderId, PoItemsVer = itemsVer, PoUnreplied = true,
        };
        var build = new StringBuilder().AppendLine($"받은 발주서(회신 전) · {partnerName} · 입고일 {orderDate:yyyy-MM-dd}");
        foreach (var item in items.EnumerateArray())
        {
            var k = Str(item, "k");
            var qty = Num(item, "qty") ?? 0;
            if (k.Length == 0 || qty == 0) continue;
            var ret = PurchaseOrders.TryParseReturnKey(k, out var sourceTxId, out var rd);
            var month = ret && item.TryGetProperty("ret", out var rtp) && rtp.ValueKind == JsonValueKind.Object ? Num(rtp, "price") : null;
            if (ret && qty > 0) qty = -qty; // 반품쌍 서명 줄 — 회신(받은 매출 초안 import)과 같은 부호 규칙(음수 수량, 약속 C8)
            var price = month ?? 0;
            var memo = Str(item, "memo");
            var line = new GeminiScanLine
            {
                RemoteKey = ret ? sourceTxId.ToString(System.Globalization.CultureInfo.InvariantCulture) : k, // 반품 줄은 원 거래 번호를 키로 쓴다(회신과 같은 키)
                ReplyKey = ret ? k : null, // 반품쌍 전용, 저장 경로는 매입 회신과 같은 키(약속 C8)
                Name = Str(item, "name"), Spec = Str(item, "spec"), Unit = Str(item, "unit"),
                Quantity = qty, UnitPrice = price,
                Amount = qty * price,
                Confidence = 1.0,
                Memo = ret ? $"반품 {rd:M/d}분" + (month is null ? " · 단가 확인" : "")
                    : memo.StartsWith("➕추가", StringComparison.Ordinal) ? memo : "",
                Barcodes = item.TryGetProperty("barcodes", out var pb) && pb.ValueKind == JsonValueKind.Array
                    ? pb.EnumerateArray().Select(b => b.GetString() ?? "").ToArray() : [],
            };
            result.Items.Add(line);
            build.AppendLine($"· {Str(item, "name")}{(Str(item, "spec").Length > 0 ? " (" + Str(item, "spec") + ")" : "")}  {qty:0.###}{Str(item, "unit")}"
                + (price > 0 ? $" × {price:#,0}원" : ""));
        }
        // An order whose lines all lack a key or quantity produces no draft.
        if (result.Items.Count == 0) return 0;

        var stored = db.GetPoSaleScan(orderId);
        var delta = OrderRevision.Apply(db, "po.sale.rev." + orderId, result.Items, stored?.Status == "저장완료");
        var revNote = "";
        if (delta.DeltaOnly && delta.Lines.Count > 0)
        {
            result.Items = delta.Lines;
            // Marks the draft as an increase to merge with the earlier reply, not a replacement.
            result.PoMergeReply = true; // 앞 회신과 합쳐질 증분(약속 C9)
            revNote = " · ➕ 추가 주문분만(앞 발주는 이미 매출 저장): " + delta.Summary;
            build.Insert(0, $"➕ 추가 주문 — 앞 발주는 이미 매출로 저장해서 늘어난 품목만 담았습니다: {delta.Summary}\n\n");
        }
        else if (delta.DeltaOnly)
        {
            // 잘림이 아니라 같은 수량 — 확인 완료를 적어 다음 에코가 다시 경보하지 않게 한다(약속 C9).
            db.AdvancePoSaleOpenVersion(orderId, itemsVer);
            return 0;
        }
        else if (delta.Decreased)
        {
            // 줄어든 수량은 발주 연결 없이 새 매출로 받는다(약속 C9).
            result.PoOrderId = null;
            result.PoItemsVer = 0;
            revNote = " · ⚠ 앞 발주를 매출로 저장한 뒤 줄어든 품목(" + delta.Summary + ") — 앞 매출 전표를 고쳐 주세요";
        }
        result.TotalAmount = result.GrandTotal = result.Items.Sum(l => l.Amount);
        var path = ReceiptArchiveService.SaveBytes(Encoding.UTF8.GetBytes(build.ToString()), ".txt");
        var scan = new AutoScanItem(0, "sale", orderDate, partnerName, path, "스캔완료",
            result.GrandTotal, JsonSerializer.Serialize(result),
            $"{MemoPrefix}{DateTime.Now:MM-dd HH:mm} · {UnrepliedMark}{revNote} · PC 매출 저장 시 회신 함께 전송", "",
            $"po-sale:{orderId}:open:{itemsVer}");
        var id = db.ImportPoSaleDraft(orderId, 0, scan, itemsVer);
        if (id > 0)
        {
            if (stored is not null)
            {
                db.MarkTelegramInboxProcessed(Path.GetFileName(stored.ImagePath), "발주 수정으로 갱신", partnerName);
                db.ClearOrdersSeen(["s" + id]);
            }
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, DateTime.Now, "📦 " + partnerName, Path.GetFileName(path),
                "대기", $"{partnerName} / {result.Items.Count}품목 · {(delta.DeltaOnly && delta.Lines.Count > 0 ? "추가 주문 발주서" : "받은 발주서(회신 전)")}",
                "발주 회신 매출 초안 매출 수신함·매출 입력(자동)에서 바로 매출 저장", "sale", Provider));
            InboxEvents.Raise();
        }
        return id;
    }

    internal static string AutoSaveKey(long partnerId) => "po.sale.autosave." + partnerId;

    internal static bool AutoSave(AppDb db, long partnerId) =>
        partnerId > 0 && db.GetSetting(AutoSaveKey(partnerId), "") == "1";

    /// <summary>회신 초안을 매출 전표로 저장한다. 모든 줄이 연결된 상품으로 맞춰져야 하며, 하나라도 맞지 않으면 건드리지 않는다(약속 C7). 단가 없는 반품 줄은 원 거래일의 판매 단가를 쓴다.</summary>
    internal static long? TryAutoSave(AppDb db, Partner account, GeminiScanResult result, string orderId, DateTime date,
        IReadOnlyDictionary<GeminiScanLine, DateTime>? noPriceReturns = null)
    {
        var products = db.GetActiveProducts("");
        var lines = new List<TransactionLine>();
        foreach (var remote in result.Items)
        {
            var link = Resolve(db, result.BizNo, remote, products, account.Id);
            var product = link is { ProductId: > 0 } ? products.FirstOrDefault(p => p.Id == link.ProductId) : null;
            // The whole draft is left unsaved if any line has no product link, a link with
            // ProductId 0, or a factor of zero or less. A partial slip is never written.
            if (product is null || link!.Factor <= 0) return null; // 품목이 맞지 않는 초안 — 손대지 않음
            // The link factor scales the remote quantity up and the unit price down, and the
            // amount stays as received. For example, 2 at 12000 with factor 10 gives 20 at 1200,
            // amount 24000.
            var qty = remote.Quantity * link.Factor;
            if (noPriceReturns is not null && noPriceReturns.TryGetValue(remote, out var asOf))
            {
                // 무단가 반품(약속 C8) — 원 거래일 기준 판매 단가로 되돌린다. 단가를 못 찾으면 저장하지 않는다.
                var unit = db.GetTradePriceOn(TransactionKind.Sale, account.Id, product.Id, asOf);
                // A return with no sale price on record for that date aborts the save, leaving the
                // draft for manual entry.
                if (unit is not (var price, var priceDate)) return null;
                lines.Add(new TransactionLine(product.Id, product.Code, product.Name, product.Origin, product.Spec, product.Unit,
                    qty, price, decimal.Round(qty * price, 0), $"반품 {asOf:M/d}분 · {priceDate:M/d} 매출 단가", product.Grade));
            }
            else lines.Add(new TransactionLine(product.Id, product.Code, product.Name, product.Origin, product.Spec, product.Unit,
                qty, decimal.Round(remote.UnitPrice / link.Factor, 6), remote.Amount,
                remote.Memo.Length > 0 ? remote.Memo : "", product.Grade));
        }
        if (lines.Count == 0) return null;
        try
        {
            var txId = db.SaveTransaction(new TransactionDraft(0, date, TransactionKind.Sale, account.Id, account.Name, "📦 발주 회신 자동 매출 · "
                + orderId[..Math.Min(8, orderId.Length)] + (result.Items.Any(i => i.Memo.StartsWith("추가 주문", StringComparison.Ordinal)) ? " · 추가 주문" : ""), lines)); // 거래처 연결로 확인받은 자동 매출
            db.LogActivity("매출", "발주 회신 자동 매출", $"{account.Name} {date:yyyy-MM-dd} 회신 → 전표 #{txId}", "transaction", txId);
            return txId;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException) { return null; }
    }

    /// <summary>/o/pc/sales-drafts 호출로 연결된 거래처의 회신을 가져온다(약속 C6).</summary>
    internal static async Task<int> PollOnceAsync(AppDb db)
    {
        // Polling needs a 10-digit business number and a license key, otherwise nothing is
        // requested.
        if (Digits(db.GetSetting("company.business_number", "")).Length != 10 || db.GetSetting("license.key", "").Trim().Length == 0) return 0;
        var linked = LinkedBuyers(db);
        if (linked.Count == 0) return 0;
        var buyers = db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).Select(p => Digits(p.BusinessNumber))
            .Where(linked.Contains).Distinct().ToArray();
        var built = 0;
        foreach (var part in buyers.Chunk(500)) // 한 요청에 500건까지(약속 C12)
        {
            // Only lowercase hex SHA-256 hashes of the business numbers go in the request. Buyers
            // are sent in batches of 500.
            var sha = part.Select(b => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(b)))).ToArray();
            var request = new { customer_hashes = sha, known = db.GetPoSaleVersions() };
            using var doc = TransportForTest is { } t ? t("/o/pc/sales-drafts", request)
                : await PhoneLink.PostAsync(db, "/o/pc/sales-drafts", request).ConfigureAwait(false);
            // A response without "drafts" skips that batch and moves to the next.
            if (!doc.RootElement.TryGetProperty("drafts", out var ds)) continue;
            foreach (var d in ds.EnumerateArray()) if (Import(db, d) > 0) built++;
        }
        return built;
    }

    /// <summary>발주서(회신 전) 주기 감시. 연결된 관리처의 발주서를 가져온다(/o/pc/sales-open).</summary>
    internal static async Task<int> PollOpenOrdersAsync(AppDb db)
    {
        if (Digits(db.GetSetting("company.business_number", "")).Length != 10 || db.GetSetting("license.key", "").Trim().Length == 0) return 0;
        var linked = LinkedBuyers(db);
        if (linked.Count == 0) return 0;
        var buyers = db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).Select(p => Digits(p.BusinessNumber))
            .Where(linked.Contains).Distinct().ToArray();
        if (buyers.Length == 0) return 0;
        var built = 0;
        // Tests without a separate open-order transport fall back to the general one.
        var transport = OpenTransportForTest ?? TransportForTest;
        foreach (var part in buyers.Chunk(500))
        {
            var sha = part.Select(b => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(b)))).ToArray();
            var request = new { customer_hashes = sha };
            using var doc = transport is { } t ? t("/o/pc/sales-open", request)
                : await PhoneLink.PostAsync(db, "/o/pc/sales-open", request).ConfigureAwait(false);
            if (!doc.RootElement.TryGetProperty("orders", out var orders) || orders.ValueKind != JsonValueKind.Array) continue;
            foreach (var o in orders.EnumerateArray()) if (ImportOpen(db, o) > 0) built++;
        }
        return built;
    }

    /// <summary>공백을 지우고 소문자로 맞춘 비교용 문자열.</summary>
    internal static string Fold(string? s) =>
        new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
