/*
 * Client side of a receipt-exchange network: records consent, calls the server through the phone
 * link as sender or directly over HTTPS with a stored receiver token, and caches sent and received
 * documents in settings. Refresh and CompleteReceived share a single-slot semaphore, so their
 * cache reads and writes don't interleave. ApplySender writes approved quantities back into the
 * sender's own sale, and ShareUrl offers a view link only while a saved revision still matches the
 * current draft. ImportPurchase books an approved document as a purchase once per source. Settings
 * keys hold the state: cache, consent, per-revision draft snapshots, share fragments and product
 * code mappings.
 */
using System.Text.Json.Nodes;

namespace JalvaTec;
internal static class ReceiptNetwork
{
    /// <summary>
    /// Used only on the receiver path; sender calls go through PhoneLink with their own timeout
    /// argument.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Count 1, so only one Refresh or CompleteReceived runs at a time in this process.
    /// </summary>
    static readonly SemaphoreSlim RefreshGate = new(1, 1);
    internal const string Consent = "receipt-network-2026-10-v1";
    /// <summary>
    /// The token is stored protected through SecretBox; an empty unprotected value means no
    /// receiver account.
    /// </summary>
    internal const string TokenKey = "receipt.receiver.protected";
    internal static bool Released => false;
    internal const string ConsentText = """
거래 연결 이용 안내

공급자가 초대한 거래처끼리 명세서·검수 수량·사유·확인자·승인 담당자를 주고받습니다. 사업자번호만으로는 연결되지 않으며 공급자가 연결을 승인해야 합니다.

서버 보관: 명세서·검수 내용은 마지막 처리 후 30일, 공지는 발송 후 30일, 처리 이력은 90일. 수신 계정은 마지막 이용 후 1년, 동의 변경 기록은 1년까지 보관합니다. 복구용 백업은 최대 7일 뒤 삭제됩니다. PC에 저장한 매입 자료는 직접 관리합니다.

보기 QR 링크를 아는 사람은 해당 명세서를 볼 수 있으므로 거래 상대방에게만 전달하세요. 보기 링크로 검수·승인을 할 수는 없습니다.

거래처 일반 공지와 특가 홍보는 각각 수신을 선택하며, 기본은 받지 않음입니다. 연결 관리에서 언제든 수신을 끄거나 연결을 해제할 수 있습니다.

무료 매입 수신함은 받은 명세표 확인·검수·매입 보관용이며 사용 기한이 없습니다. 일반 장부 기능은 별도 이용권이 필요합니다.

위 내용을 확인하고 이용에 동의하시겠습니까?
""";
    /// <summary>
    /// A missing node parses as "0", and the invariant culture means a dot is the decimal
    /// separator; non-numeric text throws.
    /// </summary>
    internal static decimal Number(JsonNode? node)
        => decimal.Parse(node?.ToString() ?? "0", System.Globalization.CultureInfo.InvariantCulture);
    internal static bool HasReceiver(AppDb db) => SecretBox.Unprotect(db.GetSetting(TokenKey)).Length > 0;
    internal static bool Agree(IWin32Window owner, AppDb db)
    {
        // 개정 문안이 준비되기 전에는 거래 연결 동의를 열지 않는다.
        if (!Released) throw new InvalidOperationException("거래 연결은 약관 개정 안내 후 공개할 예정입니다.");
        // Consent counts only if the stored value equals this exact version, so a new version asks
        // again; it is saved only after Yes.
        if (db.GetSetting("receipt.consent") == Consent) return true;
        if (MessageBox.Show(owner, ConsentText, "거래 연결 이용 안내", MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) != DialogResult.Yes) return false;
        db.SaveSetting("receipt.consent", Consent);
        return true;
    }
    /// <summary>
    /// sender picks the route: PhoneLink's /receipt/pc, or a direct POST to /receipt/join when join
    /// is set and to /receipt/receiver otherwise.
    /// </summary>
    internal static async Task<JsonObject> Call(AppDb db, bool sender, JsonObject body, bool join = false)
    {
        int status; string text;
        if (sender)
        {
            (status, text) = await PhoneLink.PostRawAsync(db, "/receipt/pc", body, 30);
        }
        else
        {
            var baseUrl = db.GetSetting("central.base_url", "https://api.receipt-service.example").TrimEnd('/');
            // Only an absolute https address is accepted; anything else throws before a request is
            // built.
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var serverUri) || serverUri.Scheme != "https")
                throw new InvalidOperationException("안전한 서버 주소를 확인해 주세요.");
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + (join ? "/receipt/join" : "/receipt/receiver"));
            var token = SecretBox.Unprotect(db.GetSetting(TokenKey));
            // The token header is added only when one is stored, so a call can go out before any
            // token exists.
            if (token.Length > 0) request.Headers.Add("X-Receipt-Token", token);
            request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            using var result = await Http.SendAsync(request);
            status = (int)result.StatusCode; text = await result.Content.ReadAsStringAsync();
        }
        // This is checked before parsing, since such a body need not be JSON.
        if (status == 404 && text.Contains("Not Found", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("서버에 거래 연결 기능 업데이트가 필요합니다. 받은 자료 보관은 계속 사용할 수 있습니다.");
        var node = JsonNode.Parse(text) as JsonObject ?? throw new InvalidOperationException("서버 응답을 확인하지 못했습니다.");
        // For a non-2xx status the server's "detail" text becomes the exception message.
        if (status is < 200 or >= 300) throw new InvalidOperationException(node["detail"]?.ToString() ?? "서버에 연결하지 못했습니다.");
        return node;
    }
    internal static async Task<JsonObject> Refresh(AppDb db, bool sender)
    {
        await RefreshGate.WaitAsync();
        try { return await RefreshCore(db, sender); }
        finally { RefreshGate.Release(); }
    }
    static async Task<JsonObject> RefreshCore(AppDb db, bool sender)
    {
        // The cached copy's cursor is sent, so listing continues from where the last refresh
        // stopped.
        var cached = Cached(db, sender);
        // The loop is capped at 50 pages even if the server keeps reporting more.
        const int maxPages = 50;
        for (var page = 0; page < maxPages; page++)
        {
            // DeepClone is needed because a JsonNode can have only one parent.
            var body = new JsonObject { ["action"] = "list", ["cursor"] = cached["cursor"]?.DeepClone() };
            var data = await Call(db, sender, body);
            // 다음 화면을 불러와도 처음 열 때의 화면을 덮어쓰지 않도록 합친다.
            foreach (var key in new[] { "documents", "notices" })
            {
                // Merge by id: fresh items keep the server's version, and cached items the page
                // lacks are appended. E.g. cache A,B plus page B,C gives B,C,A with the new B.
                var incoming = (data[key] as JsonArray) ?? [];
                var seen = incoming.Select(x => x?["id"]?.ToString()).ToHashSet();
                if (cached[key] is JsonArray old)
                    foreach (var item in old)
                        if (item is not null && !seen.Contains(item["id"]?.ToString())) incoming.Add(item.DeepClone());
                if (data[key] is null) data[key] = incoming;
            }
            // The cache is saved after every page, so a failure later keeps the pages already
            // fetched.
            db.SaveSetting(sender ? "receipt.sent" : "receipt.received", data.ToJsonString());
            cached = data;
            // Only an explicit true in "more" fetches another page.
            if (data["more"]?.GetValue<bool>() != true) break;
        }
        return cached;
    }
    internal static async Task CompleteReceived(AppDb db, JsonObject data)
    {
        await RefreshGate.WaitAsync();
        try
        {
            // The data argument is replaced by the cache read under the gate, so a stale copy from
            // the caller is not written back.
            data = Cached(db, false);
            foreach (var doc in (data["documents"] as JsonArray ?? []).OfType<JsonObject>()
                         .Where(d => d["state"]?.ToString() == "sender_applied"))
            {
                // 매입 반영 전에 승인 명세서를 먼저 보관하므로, 반영 뒤 서버 기록이 실패해도 재시도 시 결과를 이어받는다.
                db.SaveSetting("receipt.book." + doc["id"], doc.ToJsonString());
                await Call(db, false, new JsonObject { ["action"] = "applied", ["id"] = doc["id"]!.ToString() });
                doc["state"] = "complete";
            }
            db.SaveSetting("receipt.received", data.ToJsonString());
        }
        finally { RefreshGate.Release(); }
    }
    /// <summary>
    /// Returns the first live matching revision's link, or null; while Released is false it always
    /// returns null.
    /// </summary>
    internal static string? ShareUrl(AppDb db, TransactionDraft draft)
    {
        if (!Released) return null;
        var key = TradeLink.DocKeyFor(db, draft.Id);
        foreach (var d in ((Cached(db, true)["documents"] as JsonArray) ?? []).OfType<JsonObject>())
        {
            if (d["source_key"]?.ToString() != key) continue;
            if (d["state"]?.ToString() == "superseded") continue;
            if (!double.TryParse(d["updated"]?.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var updated)) continue;
            // 거래처가 처리하지 않아 만료된 판은 쓰지 않는다.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - updated > 86400L * 30) continue;
            // Each sent revision has its own draft snapshot; a revision without one cannot yield a
            // link.
            var savedJson = db.GetSetting("receipt.tx." + key + "." + d["revision"]);
            if (savedJson.Length == 0) continue;
            var saved = System.Text.Json.JsonSerializer.Deserialize<TransactionDraft>(savedJson, JsonOptions);
            if (saved is null) continue;
            // 거래처가 승인한 내용만 저장 판과 비교한다. 미승인 제안이나 거절 후 수정은 값을 옮기지 못한다.
            var comparable = saved;
            // Approved quantities and amounts are overlaid by position only when the line counts
            // match; otherwise the raw snapshot is compared.
            if (d["state"]?.ToString() is "sender_applied" or "complete"
                    && d["proposal"]?["lines"] is JsonArray approvedLines
                    && approvedLines.Count == saved.Lines.Count)
                comparable = saved with { Lines = saved.Lines.Select((line, i) => line with
                        { Quantity = Number(approvedLines[i]!["qty"]), Amount = Number(approvedLines[i]!["amount"]) }).ToList() };
            // 머리글과 품목이 모두 일치해야 링크를 보여 준다.
            if (!SameBusinessContent(comparable, draft)) continue;
            var stored = db.GetSetting("receipt.share." + key + "." + d["revision"]);
            if (stored.Length > 0)
                return db.GetSetting("central.base_url", "https://api.receipt-service.example").TrimEnd('/') + "/receipt/view#" + stored;
        }
        return null;
    }
    internal static JsonObject Cached(AppDb db, bool sender)
    {
        try { return JsonNode.Parse(db.GetSetting(sender ? "receipt.sent" : "receipt.received")) as JsonObject ?? []; }
        catch (System.Text.Json.JsonException) { return []; }
    }
    /// <summary>
    /// Unknown states are shown as their raw text.
    /// </summary>
    internal static string State(string state) => state switch
    {
        "sent" => "검수 전", "proposed" => "검수 승인 대기", "approved" => "승인 · 매출 반영 대기",
        "sender_applied" => "매출 반영 완료 · 매입 확정 대기", "complete" => "양쪽 반영 완료",
        "rejected" => "검수 요청 반려", "superseded" => "새 명세서로 변경", "pending" => "연결 승인 대기",
        "active" => "연결됨", "blocked" => "연결 해제", "invited" => "초대 중", _ => state
    };
    internal static string DraftJson(TransactionDraft draft) => System.Text.Json.JsonSerializer.Serialize(draft);
    /// <summary>
    /// Idempotent: if the ledger already equals the approved version nothing happens. If it has
    /// drifted from the sent snapshot the method throws, and only an unchanged sale is overwritten.
    /// </summary>
    internal static void ApplySender(AppDb db, JsonObject doc)
    {
        var key = doc["source_key"]!.ToString();
        var original = System.Text.Json.JsonSerializer.Deserialize<TransactionDraft>(
                           db.GetSetting("receipt.tx." + key + "." + doc["revision"]), JsonOptions)
            ?? throw new InvalidOperationException("이 PC에 원래 전표가 없습니다. 보낸 PC에서 반영해 주세요.");
        var current = db.GetTransaction(original.Id) ?? throw new InvalidOperationException("원래 전표가 삭제되었습니다. 장부를 확인해 주세요.");
        var proposal = doc["proposal"]?["lines"] as JsonArray ?? throw new InvalidOperationException("승인된 검수 내용이 없습니다.");
        if (proposal.Count != original.Lines.Count) throw new InvalidOperationException("품목 수가 달라 자동 반영하지 않았습니다.");
        // Proposal line i replaces only Quantity and Amount of original line i; price, name and
        // the other fields keep the snapshot's values.
        var edited = original with { Lines = original.Lines.Select((l, i) => l with
            { Quantity = Number(proposal[i]!["qty"]), Amount = Number(proposal[i]!["amount"]) }).ToList() };
        if (SameBusinessContent(current, edited)) return;
        if (!SameBusinessContent(current, original))
            throw new InvalidOperationException("명세서를 보낸 뒤 전표가 수정되었습니다. 자동 반영을 멈췄습니다. 변경 내용을 대조해 주세요.");
        // 승인 판을 매출에 반영한다.
        db.SaveTransaction(edited, original);
    }
    /// <summary>
    /// Header fields and lines are compared in order by record equality, with UpdatedAt blanked so
    /// timestamps alone never count as a change.
    /// </summary>
    internal static bool SameBusinessContent(TransactionDraft a, TransactionDraft b)
        => a.Id == b.Id && a.Date == b.Date && a.Kind == b.Kind && a.PartnerId == b.PartnerId
           && a.PartnerName == b.PartnerName && a.Memo == b.Memo && a.Lines.Select(l => l with { UpdatedAt = "" })
               .SequenceEqual(b.Lines.Select(l => l with { UpdatedAt = "" }));
    // 외부 코드 대신 이름·규격·산지·단위·등급이 정확히 같은 품목의 내부 코드를 기억한다.
    // 화면의 선택값과 무관하게 저장된 내부 코드만 반영에 쓴다.
    internal static string CodeKey(string connection, JsonNode line)
        => "receipt.code." + connection + "."
           + ScanChecks.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(string.Join("\n",
               new[] { "name", "spec", "unit", "origin", "grade" }.Select(k => line[k]?.ToString() ?? ""))));
    internal static void ImportPurchase(AppDb db, JsonObject doc, long? supplierId = null)
    {
        // Checks run before any write: writable mode, license, supplier, products, closed date,
        // then duplicate source.
        AppMode.EnsureWritable();
        // 매입 반영은 이용권 기능이다. 수신함 자체는 받은 자료 보관을 제공한다.
        if (!LicenseService.Load(db).IsValid)
            throw new InvalidOperationException("일반 장부 반영은 사용 중인 장부 이용권이 필요합니다. 무료 수신함의 보관은 계속 가능합니다.");
        var p = doc["proposal"] ?? throw new InvalidOperationException("승인된 내용이 없습니다.");
        // 사업자번호가 같다는 정보만으로는 같은 거래처로 보지 않는다(지점·명의만 다른 경우).
        // 사람이 명시적으로 고른 거래처 id가 있으면 그것을 우선한다.
        var candidates = db.GetPartnerAccounts(PartnerKind.Supplier, p["supplier"]!["biz"]!.ToString());
        // An explicit supplierId must be among the accounts with the document's business number;
        // otherwise PartnerAccounts.Unique picks one.
        var registered = supplierId is { } sid ? candidates.SingleOrDefault(a => a.Id == sid)
            : PartnerAccounts.Unique(candidates);
        // With several candidates and no resolved account, the user has to choose, which also
        // covers a supplierId outside the candidates.
        if (registered is null && candidates.Count > 1)
            throw new InvalidOperationException("같은 사업자번호의 관리 거래처가 여러 곳입니다. 이번 명세서의 매입처를 직접 선택하세요.");
        if (registered is null || !registered.IsActive)
            throw new InvalidOperationException("매입처 관리에서 받은 명세서의 사업자번호로 매입처를 등록한 뒤 다시 반영해 주세요.");
        var products = db.GetActiveProducts("");
        var lines = new List<TransactionLine>();
        foreach (var line in (JsonArray)p["lines"]!)
        {
            if (line is null) continue;
            var code = db.GetSetting(CodeKey(doc["connection_id"]!.ToString(), line));
            // A line matches only through its remembered code; with no stored code nothing
            // matches, and exactly one active product must carry it.
            var matched = products.Where(x => code.Length > 0 && x.Code == code).ToArray();
            if (matched.Length != 1) throw new InvalidOperationException(line["name"] + ": 명세서 열기에서 우리 장부의 품목코드를 지정해 주세요.");
            var product = matched[0];
            lines.Add(new TransactionLine(product.Id, product.Code, product.Name,
                line["origin"]?.ToString() ?? "", line["spec"]?.ToString() ?? "", line["unit"]?.ToString() ?? "",
                Number(line["qty"]), Number(line["price"]), Number(line["amount"]), "거래처 검수 승인",
                Grade: line["grade"]?.ToString() ?? ""));
        }
        // 마감된 날짜에는 반영하지 않는다.
        var date = DateTime.ParseExact(p["date"]!.ToString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        db.EnsureNotClosed(date, "수정");
        // 같은 승인서를 다시 누른 경우에는 한 건으로 식별한다.
        // 같은 원 명세서의 앞선 판이 이미 반영되었으면 멈춘다.
        var sourcePrefix = doc["connection_id"] + ":" + doc["source_key"] + ":";
        var source = sourcePrefix + doc["id"];
        var existingSources = db.GetImportSourceKeys("receipt-network");
        if (existingSources.Contains(source)) return;
        if (existingSources.Any(k => k.StartsWith(sourcePrefix, StringComparison.Ordinal)))
            throw new InvalidOperationException("이 명세서는 앞선 판으로 이미 매입에 반영되었습니다. 기존 매입을 대조해 주세요.");
        // Id 0 makes this a new purchase under the resolved supplier's id and name.
        var draft = new TransactionDraft(0, date, TransactionKind.Purchase, registered.Id, registered.Name,
            "거래 연결 승인 명세서 " + doc["id"], lines);
        db.SaveImportedTransaction(draft, "receipt-network", source, out _);
    }
}
