// 음성 비서 큐 처리 — 말로 들어온 거래처·거래·수금/지급을 장부에 넣는다

using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// Reads the "assists" array from a parsed QR queue document and turns each spoken item's actions
/// into partner, transaction and payment records in AppDb. Each item with an id is checked against
/// the done list and then claimed in a shared setting, so only one machine/process works on it at a
/// time. Its actions then run in order under keys "&lt;id&gt;.&lt;n&gt;", and a result message is
/// saved. Row ids made per key are remembered under MadeKey, and memo tags "#a&lt;key&gt;" are
/// written, so a rerun after an interruption finds what was already inserted instead of inserting
/// it again. The done list, claims, made map and results all live in settings rewritten through
/// UpdateSettingAtomic.
/// </summary>
internal static class DoorQrAssist
{
    /// <summary>
    /// Setting holding a JSON list of finished item ids, trimmed to the newest 2000 on each write.
    /// </summary>
    public const string DoneKey = "door.assist_done";
    /// <summary>
    /// Setting holding a JSON list of Result records, at most one per id and only the newest 50.
    /// </summary>
    public const string ResultKey = "door.assist_results";
    /// <summary>
    /// Setting holding a JSON map from "&lt;action key&gt;:tx" or "&lt;action key&gt;:pay" to the
    /// inserted row id, capped at 5000 entries.
    /// </summary>
    public const string MadeKey = "door.assist_made";
    /// <summary>
    /// Setting holding a JSON map from item id to "machine:pid|yyyy-MM-dd HH:mm:ss", naming who
    /// holds the item and since when.
    /// </summary>
    public const string ClaimKey = "door.assist_claim";

    /// <summary>
    /// Called with "&lt;key&gt;:tx" or "&lt;key&gt;:pay" right after a row and its made entry are
    /// stored, so a test can stop the run between steps.
    /// </summary>
    internal static Action<string>? AfterStepForTest;

    /// <summary>
    /// Ok is false when any action threw an expected error; Msg joins the actions' non-empty
    /// messages with " / ".
    /// </summary>
    internal sealed record Result(string Id, bool Ok, string Msg);

    /// <summary>QR 큐의 음성 비서 항목을 장부에 넣는다.</summary>
    internal static List<Result> Apply(AppDb db, JsonElement r)
    {
        var results = new List<Result>();
        // A missing or non-array "assists" returns an empty list without touching any setting.
        if (!r.TryGetProperty("assists", out var assists) || assists.ValueKind != JsonValueKind.Array)
            return results;
        // Read once before the loop and extended locally when an item finishes, so a repeated id
        // later in the same batch is skipped.
        var done = DoorQrLink.DoneList(db, DoneKey);
        foreach (var a in assists.EnumerateArray())
        {
            string id = Str(a, "id");
            if (id.Length == 0) continue;
            // A finished item is not reported again in the returned list. It only gets a
            // placeholder result if none is stored, for example after it fell out of the 50 kept
            // results.
            if (done.Contains(id))
            {
                if (!HasResult(db, id))
                    SaveResult(db, new Result(id, true, "장부에 넣음(자세한 내용은 PC 작업 기록)"));
                continue;
            }
            // If another live owner holds the claim, the item is skipped this round and left for a
            // later pass.
            if (!Claim(db, id)) continue;
            var msgs = new List<string>();
            bool allOk = true, unfinished = false;
            int seq = 0;
            var acts = a.TryGetProperty("actions", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray() : Enumerable.Empty<JsonElement>();
            foreach (var act in acts)
            {
                // Keys depend on position: the third action of item "x" is "x.2". Retries match
                // earlier rows only if the same action keeps the same index.
                string act_key = $"{id}.{seq++}";
                try { msgs.Add(ApplyOne(db, act, act_key)); }
                catch (Exception ex) when (ex is InvalidOperationException or LedgerClosedException or ArgumentException)
                {
                    // Validation and closed-ledger errors only mark the item not ok. The following
                    // actions still run, and the item is still finished.
                    allOk = false;
                    msgs.Add("⚠ " + ex.Message);
                }
                catch (Exception ex)
                {
                    // 저장소 잠김·유니크 충돌(같은 키가 두 번 들어가려 한 일) 등 '음성 비서'의 말을 끊지 않캄 붙잡는다
                    try { db.LogActivity("매출", "음성 비서", $"⚠ \"{Str(a, "text")}\" 넣는 도중 멈춤 — 다음 맞추기 때 이어서 넣습니다({ex.GetType().Name})", "", 0L, null, ""); } catch (Exception) { }
                    // Any other failure stops the item without a result or done entry. The claim
                    // is released so the next pass retries every action, and already stored
                    // actions are recognised by their keys.
                    unfinished = true;
                    break;
                }
            }
            // A failing release is ignored; the claim then expires after 10 minutes.
            if (unfinished) { try { Release(db, id); } catch (Exception) { } continue; }
            // Empty messages, such as the one from an unknown action type, are dropped from the
            // joined text.
            var res = new Result(id, allOk, string.Join(" / ", msgs.Where(m => m.Length > 0)));
            db.LogActivity("매출", "음성 비서", "\"" + Str(a, "text") + "\" → " + res.Msg);
            // The result is stored before the done entry. If the run stops between them, the retry
            // finds its rows through the made map or the tags instead of adding them twice.
            SaveResult(db, res);
            // ★ 처리 완료를 기록한 '직후' 즉시 해제 — 손님이 10분을 기다리지 않고 바로 다음 말을 할 수 있다
            db.UpdateSettingAtomic(DoneKey, raw =>
            {
                List<string> d;
                try { d = JsonSerializer.Deserialize<List<string>>(raw.Length > 0 ? raw : "[]") ?? new List<string>(); }
                catch (JsonException) { d = new List<string>(); }
                if (!d.Contains(id)) d.Add(id);
                // Only the newest 2000 ids are kept, so an id older than that would be treated as
                // new if it came back.
                return JsonSerializer.Serialize(d.TakeLast(2000).ToList());
            });
            done.Add(id);
            // The claim is dropped only after the done entry is written.
            Release(db, id);
            results.Add(res);
        }
        return results;
    }

    // ── 이중 실행 막기: 말 하나를 여러 PC가 동시에 처리하지 않는다 ──

    /// <summary>클레임을 아직 안 달았으면 달고 true — 이미 다른 PC가 치는 중이면 false.</summary>
    static bool Claim(AppDb db, string id)
    {
        // Owner identity combines machine name and process id, so two processes on one PC are
        // separate claimants.
        string me = Environment.MachineName + ":" + Environment.ProcessId;
        bool got = false;
        db.UpdateSettingAtomic(ClaimKey, raw =>
        {
            var m = Map(raw);
            var now = DateTime.Now;
            // Claims whose stamp fails to parse or is older than 10 minutes are removed. A claim
            // stamped 10:00:00 is gone at a check at 10:10:01. Stamps use local time.
            foreach (var stale in m.Where(x => !DateTime.TryParseExact(x.Value.Split('|').Last(), "yyyy-MM-dd HH:mm:ss",
                                                CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) || now - t > TimeSpan.FromMinutes(10)).Select(x => x.Key).ToList())
                m.Remove(stale); // 10분 넘은 클레임은 죽은 PC의 것 — 다른 PC가 이어받는다
            // A claim held by a different owner is written back unchanged and got stays false. The
            // same owner re-claims and refreshes its stamp.
            if (m.TryGetValue(id, out var mine) && mine.Split('|')[0] != me) return JsonSerializer.Serialize(m);
            m[id] = me + "|" + now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            got = true;
            return JsonSerializer.Serialize(m);
        });
        return got;
    }

    /// <summary>
    /// Removes the entry whatever owner it names.
    /// </summary>
    static void Release(AppDb db, string id)
        => db.UpdateSettingAtomic(ClaimKey, raw => { var m = Map(raw); m.Remove(id); return JsonSerializer.Serialize(m); });

    static Dictionary<string, string> Map(string raw)
    {
        // An empty or malformed setting yields an empty map, so the next write replaces the
        // corrupt value.
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(raw.Length > 0 ? raw : "{}") ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>"#a(키)" 태그는 거래 메모에 붙지만 일부는 보이지 않는 결제 행에 간다 — 그래서 '넣은 행 번호'를 따로 기억해, 메모에 기대지 않고 그 행을 안다(표시 칸 중복 걱정도 없다).</summary>
    static long Made(AppDb db, string key, string what)
        => Map(db.GetSetting(MadeKey, "{}")).TryGetValue(key + ":" + what, out var s) && long.TryParse(s, out var v) ? v : 0;

    static void RememberMade(AppDb db, string key, string what, long rowId)
        => db.UpdateSettingAtomic(MadeKey, raw =>
        {
            var m = Map(raw);
            m[key + ":" + what] = rowId.ToString(CultureInfo.InvariantCulture);
            // Past 5000 entries, only the last 5000 in the dictionary's enumeration order are
            // kept.
            return JsonSerializer.Serialize(m.Count > 5000 ? m.Skip(m.Count - 5000).ToDictionary() : m);
        });

    /// <summary>거래처 하나 + 품목을 몇 줄이든 한 번에. 누가 얼마를 언제 넣었는지(note)를 돌려준다.
    /// 확인 타임아웃으로 다시 들어오면 조금 전 넣은 것을 또 넣지 않도록 키(#a&lt;말 id&gt;.&lt;순서&gt;)를 가진 거래·수금/지급은 한 번만 넣는다 — 알림·장부의 표시도 그 키다.</summary>
    static string ApplyOne(AppDb db, JsonElement act, string key)
    {
        string type = Str(act, "type");
        // 이름이 비면 partner로 폴백 — kind/purchase/sale/payment와 동일
        string name = Str(act, "name").Length > 0 ? Str(act, "name") : Str(act, "partner");
        switch (type)
        {
            case "partner_create":
            case "partner_kind":
            {
                // Any kind other than "store", including a missing one, means supplier.
                var kind = Str(act, "kind") == "store" ? PartnerKind.Store : PartnerKind.Supplier;
                if (name.Length == 0) throw new ArgumentException("거래처 이름이 없습니다");
                if (type == "partner_create")
                {
                    // Only the requested kind is searched, comparing the stored name trimmed
                    // against the already trimmed spoken name.
                    if (db.GetPartners(kind).FirstOrDefault(p => p.Name.Trim() == name) is not null)
                        return $"{KindName(kind)} {name} 이미 있음";
                    db.SavePartner(new Partner(0, kind, name, "", "", "", "", "음성 비서가 만듦", true));
                    return $"{KindName(kind)} {name} 만듦";
                }
                return FixKind(db, name, kind);
            }
            case "purchase":
            case "sale":
                return ApplyTx(db, act, key, type == "purchase" ? TransactionKind.Purchase : TransactionKind.Sale, name);
            case "payment":
            {
                // Only "out" pays a supplier; any other or missing direction receives from a
                // store.
                bool receive = Str(act, "direction") != "out"; // receive=거래처 수금, out=매입처 지급. 기본 정방향(수금)
                decimal amt = Dec(act, "amount") ?? 0;
                if (amt <= 0) throw new ArgumentException($"{name} 금액이 없습니다");
                string verb = receive ? "수금" : "지급";
                string tag = " #a" + key;
                long made = Made(db, key, "pay");
                // The payment counts as done if the remembered row still exists or any payment
                // memo carries this key's tag.
                if (made > 0 && db.PaymentExists(made) || db.FindPaymentIdByMemoTag(tag) > 0) return $"{name} {verb} 이미 넣음";
                var p = FindOrMake(db, name, receive ? PartnerKind.Store : PartnerKind.Supplier, out _);
                var date = Date(act);
                var method = MethodName(Str(act, "method"));
                // The tag ends the memo so FindPaymentIdByMemoTag can find the row on a retry.
                long payId = db.SavePayment(new PaymentRecord(0, p.Id, verb, date, amt, method + " · 음성 비서" + tag));
                RememberMade(db, key, "pay", payId);
                AfterStepForTest?.Invoke(key + ":pay");
                return $"{p.Name} {verb} {amt:#,0}원({method})";
            }
            default:
                // Returns an empty message, which Apply leaves out of the result text.
                return ""; // 알 수 없는 액션
        }
    }

    /// <summary>분류를 바로잡는다(매출처↔매입처). 거래가 없으면 분류만 바꾸고, 거래·수금/지급이 딸려 있으면 거래는 손대지 않고 새 분류로 하나를 더 만든다.</summary>
    static string FixKind(AppDb db, string name, PartnerKind want)
    {
        if (db.GetPartners(want).Any(p => p.Name.Trim() == name)) return name + "은 이미 " + KindName(want);
        var other = want == PartnerKind.Supplier ? PartnerKind.Store : PartnerKind.Supplier;
        var wrong = db.GetPartners(other).FirstOrDefault(p => p.Name.Trim() == name);
        if (wrong is null) { db.SavePartner(new Partner(0, want, name, "", "", "", "", "음성 비서가 만듦", true)); return KindName(want) + " " + name + " 만듦"; }
        // Only a partner with no transactions and no payments is re-kinded in place. Otherwise a
        // copy with Id 0 is saved as a new partner, leaving the old one and its records untouched.
        if (db.CountPartnerTransactions(wrong.Id) == 0 && db.CountPartnerPayments(wrong.Id) == 0)
        {
            // The Trim removes the leading separator when the old notes were empty.
            db.SavePartner(wrong with { Kind = want, Notes = (wrong.Notes + " · 음성 비서가 분류를 " + KindName(want) + "로 수정").Trim('·', ' ') });
            return $"{name} 분류 {KindName(other)} → {KindName(want)}로 고침";
        }
        db.SavePartner(wrong with { Id = 0, Kind = want, Notes = "음성 비서가 만듦(같은 이름 " + KindName(other) + "는 거래가 있어 그대로 둠)" });
        return $"같은 이름 {KindName(want)} {name}를 하나 더 만듦 — 예전 {KindName(other)}와 그 거래·잔액은 그대로";
    }

    /// <summary>이름으로 거래처를 찾고, 없으면 분류를 바로잡거나 지금 만든다(그 결과를 note에 표시).</summary>
    static Partner FindOrMake(AppDb db, string name, PartnerKind kind, out string note)
    {
        note = "";
        if (name.Length == 0) throw new ArgumentException("거래처 이름이 없습니다");
        // An active partner is preferred; an inactive one with the same name is the fallback.
        var p = db.GetPartners(kind).FirstOrDefault(x => x.IsActive && x.Name.Trim() == name)
             ?? db.GetPartners(kind).FirstOrDefault(x => x.Name.Trim() == name);
        if (p is not null) return p;
        note = FixKind(db, name, kind);
        // Every FixKind branch leaves or saves a partner of this kind and name, which First then
        // picks up.
        return db.GetPartners(kind).First(x => x.Name.Trim() == name);
    }

    static string ApplyTx(AppDb db, JsonElement act, string key, TransactionKind tk, string name)
    {
        // The transaction tag carries " · " before "#a", while payment tags use only a space.
        string tag = " · #a" + key;
        string pay = Str(act, "pay"); // cash|card|transfer → 거래+결제, credit/미지정 → 거래만
        string verb = tk == TransactionKind.Purchase ? "지급" : "수금";
        // 같은 키로 이미 넣은 전표가 있으면 다시 넣지 않고, 빠진 결제만 채운다
        long made = Made(db, key, "tx");
        // The remembered row id wins if that transaction still exists; otherwise the memo tag is
        // searched.
        long existing = made > 0 && db.GetTransaction(made) is not null ? made : db.FindTransactionIdByMemoTag(tag);
        // For a transaction already stored, its id is re-recorded and only a missing payment is
        // added. Its lines are not rebuilt.
        if (existing > 0 && db.GetTransaction(existing) is { } ex)
        {
            RememberMade(db, key, "tx", existing);
            bool addedPay = EnsurePay(db, ex, existing, key, pay, verb);
            return ex.PartnerName + " 전표 이미 넣음" + (addedPay ? $" · 빠졌던 {MethodName(pay)} {verb} 넣음" : "");
        }
        if (name.Length == 0) throw new ArgumentException("거래처 이름이 없습니다");
        // 날짜는 장부에 저장하는 순간이 아니라 "말한 때" — 10분 재개가 있어도 같은 날로 들어간다
        var date = Date(act);
        var products = db.GetProducts();
        var lineSrc = new List<(string Item, string Unit, decimal Qty, decimal Price, decimal? Amount, Product? Existing)>();
        foreach (var ln in act.TryGetProperty("lines", out var la) && la.ValueKind == JsonValueKind.Array ? la.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            string item = Str(ln, "name"), unit = Str(ln, "unit");
            decimal qty = Dec(ln, "qty") ?? 0, price = Dec(ln, "price") ?? 0;
            // Lines without a name or with a quantity of zero or less are skipped without a
            // message.
            if (item.Length == 0 || qty <= 0) continue;
            // 단위까지 맞는 품목을 먼저 — 같은 이름·다른 단위에 손님이 말한 가격으로 '새 품목'을 만들지 않는다
            var known = products.FirstOrDefault(x => x.IsActive && x.Name == item && (unit.Length == 0 || x.Unit == unit))
                  ?? products.FirstOrDefault(x => x.IsActive && x.Name == item && SameUnit(x.Unit, unit));
            // An item known only under an unrelated unit rejects the whole action rather than
            // creating a second product with the spoken price.
            if (known is null && unit.Length > 0 && products.FirstOrDefault(x => x.IsActive && x.Name == item) is { } onOtherUnit)
                throw new ArgumentException($"{name} — {item}는 장부에 '{onOtherUnit.Unit}' 품목인데 '{unit}'로 말해서 넣지 않았습니다. 단위를 맞춰 다시 말해 주세요");
            lineSrc.Add((item, unit, qty, price, Dec(ln, "amount"), known));
        }
        // All lines are checked before FindOrMake, so a rejected action creates no partner.
        if (lineSrc.Count == 0) throw new ArgumentException(name + " 품목·수량을 못 알아들었습니다");
        var p = FindOrMake(db, name, tk == TransactionKind.Purchase ? PartnerKind.Supplier : PartnerKind.Store, out var created);
        var lines = new List<TransactionLine>();
        var madeNames = new List<string>();
        foreach (var (item, unit, qty, price, amountSaid, exist) in lineSrc)
        {
            // 앞 줄에서 같은 이름의 품목을 방금 만들었을 수 있다 — 목록을 다시 본다
            var prod = exist ?? products.FirstOrDefault(x => x.IsActive && x.Name == item && (unit.Length == 0 || x.Unit == unit));
            if (prod is null)
            {
                // The spoken price fills one of the two price fields, depending on purchase or
                // sale, and the other is 0.
                long pid = db.SaveProduct(new Product(0, "", item, "", "", unit, tk == TransactionKind.Purchase ? price : 0, tk == TransactionKind.Sale ? price : 0, true), "음성 비서", "#a" + key);
                products = db.GetProducts();
                prod = products.First(x => x.Id == pid);
                madeNames.Add(item);
            }
            // 손님 말 금액이 우선 — 단위 이름이 같아도 소·대 환산이 달라질 수 있으니 가격×수량을 강제하지 않는다
            decimal amount = amountSaid ?? Math.Round(qty * price, 0, MidpointRounding.AwayFromZero);
            lines.Add(new TransactionLine(prod.Id, prod.Code, prod.Name, prod.Origin, prod.Spec, prod.Unit, qty, price, amount, Grade: prod.Grade));
        }
        // Credit or an unrecognised method adds no method text to the memo.
        string madeNote = "음성 비서" + (MethodName(pay) is { Length: > 0 } pm && pay != "credit" ? " · " + pm : "")
            + (madeNames.Count > 0 ? " · 신규 품목: " + string.Join(", ", madeNames) : "") + tag;
        var draft = new TransactionDraft(0, date, tk, p.Id, p.Name, madeNote, lines);
        // If the run stops before the made entry below, the tag in the memo still lets a retry
        // find this transaction.
        long id = db.SaveTransaction(draft); // 전표는 저장됐다는 것이 곧 품목이 다 들어갔다는 뜻 — 표시는 그 다음
        RememberMade(db, key, "tx", id);
        AfterStepForTest?.Invoke(key + ":tx"); // 시험용 중단점
        decimal total = lines.Sum(l => l.Amount);
        // The draft still has Id 0, so the saved id is passed separately for the payment link.
        string paid = EnsurePay(db, draft, id, key, pay, verb) ? " · " + MethodName(pay) + " " + verb : "";
        // Any note from FindOrMake about creating or re-kinding the partner is put first.
        return (created.Length > 0 ? created + " / " : "")
            + $"{p.Name} {(tk == TransactionKind.Purchase ? "매입" : "매출")} {lines.Count}줄 {total:#,0}원{paid}";
    }

    /// <summary>손님이 말한 단위 표기("12입","한단")가 장부 단위("제곱미터(12매)")에 들어 있으면 같은 것으로 본다.</summary>
    static bool SameUnit(string have, string said)
        => said.Length == 0 || (have.Length > 0 && (have.Contains(said) || said.Contains(have)));

    /// <summary>현금/카드/이체 매출·매입에는 결제가 따라가야 돈(미수금·미지급)이 맞는다 — 같은 거래에 결제가 없으면 지금 넣는다.</summary>
    static bool EnsurePay(AppDb db, TransactionDraft tx, long txId, string key, string pay, string payKind)
    {
        // Only cash, card or transfer with a positive total gets a payment.
        decimal total = tx.Lines.Sum(l => l.Amount);
        if (pay is not ("cash" or "card" or "transfer") || total <= 0) return false;
        string tag = " #a" + key;
        // Skipped if this transaction already has a payment of the same kind, or any payment
        // carries this key's tag.
        if (db.GetPaymentsByTransaction(txId).Any(p => p.Kind == payKind) || db.FindPaymentIdByMemoTag(tag) > 0) return false;
        // The payment covers the full line total and uses the transaction's date, not today.
        long payId = db.SavePayment(new PaymentRecord(0, tx.PartnerId, payKind, tx.Date, total, MethodName(pay) + " · 음성 비서" + tag, txId, 0));
        RememberMade(db, key, "pay", payId);
        AfterStepForTest?.Invoke(key + ":pay");
        return true;
    }

    static string KindName(PartnerKind k) => k == PartnerKind.Supplier ? "매입처" : "매출처";

    /// <summary>
    /// Accepts the English codes or the Korean words; anything else gives "".
    /// </summary>
    static string MethodName(string m) => m switch { "cash" or "현금" => "현금", "card" or "카드" => "카드",
        "계좌이체" or "transfer" => "계좌이체", "외상" or "credit" => "외상", _ => "" };

    /// <summary>
    /// A missing or non-"yyyy-MM-dd" date falls back to today on the machine running this.
    /// </summary>
    static DateTime Date(JsonElement a)
        => DateTime.TryParseExact(Str(a, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Today;

    // ── 결과 저장 ──
    static bool HasResult(AppDb db, string id)
    {
        // Unreadable results count as absent, which makes Apply write a placeholder.
        try { return (JsonSerializer.Deserialize<List<Result>>(db.GetSetting(ResultKey, "[]")) ?? new List<Result>()).Any(x => x.Id == id); }
        catch (JsonException) { return false; }
    }

    static void SaveResult(AppDb db, Result res)
        => db.UpdateSettingAtomic(ResultKey, raw =>
        {
            List<Result> l;
            try { l = JsonSerializer.Deserialize<List<Result>>(raw.Length > 0 ? raw : "[]") ?? new List<Result>(); }
            catch (JsonException) { l = new List<Result>(); }
            // Any earlier result for the same id is replaced, keeping one per id.
            l.RemoveAll(x => x.Id == res.Id);
            l.Add(res);
            return JsonSerializer.Serialize(l.TakeLast(50).ToList());
        });

    internal static object[] Results(AppDb db)
    {
        try
        {
            var l = JsonSerializer.Deserialize<List<Result>>(db.GetSetting(ResultKey, "[]")) ?? new List<Result>();
            // Messages are cut to 300 characters and exposed as anonymous objects with lowercase
            // property names.
            return l.Select(x => (object)new { id = x.Id, ok = x.Ok, msg = x.Msg.Length > 300 ? x.Msg[..300] : x.Msg }).ToArray();
        }
        catch (JsonException) { return Array.Empty<object>(); }
    }

    static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";

    static decimal? Dec(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
}
