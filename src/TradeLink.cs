/*
 * Turns sale slips into electronic statements and keeps an outbox of sends, revisions and
 * cancellations in step with the ledger. Whether sending or receiving is on comes from settings:
 * the shop must be a pilot shop, must have consented at the current PilotVersion, and must have
 * the matching switch set to "1". BuildStatement produces the JSON body and a content hash.
 * OnStatementPrinted queues a first send, and OnTransactionChanged (subscribed once by Register)
 * rewrites existing outbox rows when slips are saved, deleted or restored. Start, Kick and
 * ProbeIfDue launch or wake a single background loop, which runs CycleAsync under Gate about every
 * 60 seconds; failed sends are rescheduled by Retry using Backoff.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 명세서 보내기. 보낼 일감(xdoc_outbox)을 전표 저장·삭제·되돌리기에 맞춰 쌓고,
/// 뒤에서 돌며 보내기·상태 갱신·받은 명세서 가져오기를 한다.
/// </summary>
internal static partial class TradeLink
{
    /// <summary>
    /// The on/off keys here are compared against exactly "1", so an absent setting or any other
    /// value means off.
    /// </summary>
    public const string ReceiveKey    = "xdoc.receive_enabled";   // "1" = 받기 켬
    public const string SendKey       = "xdoc.send_enabled";      // "1" = 보내기 켬
    /// <summary>
    /// Holds the consent version string, which is trimmed and compared with PilotVersion; a consent
    /// stored under any other version does not count.
    /// </summary>
    public const string ConsentKey    = "xdoc.pilot_consent_version";
    public const string AllowedKey    = "xdoc.pilot_allowed";
    public const string ModeKey       = "xdoc.mode";
    public const string RecvHereKey   = "xdoc.recv_here";
    /// <summary>
    /// Holds a whole-number count of pending approvals; CycleAsync parses it, and a missing or
    /// non-numeric value is treated as nothing pending.
    /// </summary>
    public const string PendingKey    = "xdoc.pending_count";
    public const string LinksKey      = "xdoc.links";
    public const string PrefsKey      = "xdoc.prefs";
    /// <summary>
    /// Holds the time of the last status probe, parsed with the invariant culture in ProbeIfDue.
    /// </summary>
    public const string ProbeAtKey    = "xdoc.probe_at";
    public const string OpenTrialKey  = "xdoc.open_trial";

    // 동의 문구가 바뀌면 이 값도 바꾼다 — 옛 동의가 새 시범에 저절로 이어지지 않게.
    public const string PilotVersion = "xd-trial-2026-10-v2";
    public const string NoticeKey = "명세서 알림: ";
    public const string MemoPrefix = "📨 거래처 명세서";
    /// <summary>
    /// Marks scan hashes of received statements, which take the form "xdoc:" + peer + ":" + docKey.
    /// </summary>
    public const string HashPrefix = "xdoc:";
    /// <summary>
    /// Caps both directions: BuildStatement rejects slips with more lines than this, and
    /// PayloadLineVats reads only this many lines from a received body.
    /// </summary>
    public const int LinesMax = 500;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange, so the TransactionChanged handler is attached only once,
    /// even if Register is called from several places.
    /// </summary>
    static int _registered;
    /// <summary>
    /// Non-null while a loop is running; IsRunning reads it, and both Stop and a loop that finds
    /// itself inactive set it back to null.
    /// </summary>
    static CancellationTokenSource? _cts;
    /// <summary>
    /// The linked source for the current 60-second wait; cancelling it ends that wait early without
    /// stopping the loop, and it is null between waits.
    /// </summary>
    static CancellationTokenSource? _wake;
    /// <summary>
    /// When true, Start returns before launching the loop.
    /// </summary>
    internal static bool LoopDisabledForTest;
    internal const string CodeKeyPrefix = "〔발신처 코드〕";
    internal const string SpecKeyMark = " 〔규격〕";
    internal const int PagesMax = 5;
    internal const int PagesBytesMax = 1200000;
    internal const int PageBytesMax = 1048576;
    internal const int DocBytesMax = 2097152;
    const long PagePixelsMax = 30000000L;
    internal const int PageGap = 16;
    internal static Func<AppDb, TransactionDraft, StatementPages>? PagesRendererForTest;
    public const string FixFilePrefix = "xdocfix:";

    /// <summary>
    /// Builds the per-partner setting key; for example, partner 42 becomes "xdoc.partner.42".
    /// </summary>
    public static string PartnerKey(long partnerId) => "xdoc.partner." + partnerId;


    // ── 켜짐 판정 ─────────────────────────────────────────────

    /// <summary>실험 대상 상점인지</summary>
    public static bool PilotAllowed(AppDb db) => db.GetSetting(AllowedKey, "") == "1";

    /// <summary>지금 버전(PilotVersion)으로 동의한 기록이 있는지 — 옛 버전의 기록은 통과가 아니다.</summary>
    public static bool HasConsent(AppDb db) => db.GetSetting(ConsentKey, "").Trim() == PilotVersion;

    /// <summary>
    /// Only "1" counts as on; this flag does not feed into SendAvailable or ReceiveOn.
    /// </summary>
    public static bool OpenTrial(AppDb db) => db.GetSetting(OpenTrialKey, "") == "1";

    /// <summary>명세서 보내기를 쓸 수 있는 상점/PC인지 — 실험 상점 + 동의 + 보내기 켬</summary>
    public static bool SendAvailable(AppDb db)
        => PilotAllowed(db) && HasConsent(db) && db.GetSetting(SendKey, "") == "1";

    /// <summary>명세서를 받을 수 있는 상점/PC인지 — 실험 상점 + 동의 + 받기 켬</summary>
    public static bool ReceiveOn(AppDb db)
        => PilotAllowed(db) && HasConsent(db) && db.GetSetting(ReceiveKey, "") == "1";

    /// <summary>
    /// The loop stays alive while either direction is available; LoopAsync exits as soon as this
    /// turns false.
    /// </summary>
    public static bool Active(AppDb db) => SendAvailable(db) || ReceiveOn(db);

    // ── 거래처별 보내기 방식 ──

    public static PartnerSend GetPartnerSend(AppDb db, long partnerId)
    {
        // A non-positive id means there is no partner, so the setting store is not read and the
        // result is Auto.
        if (partnerId <= 0) return PartnerSend.Auto;
        // Any stored value other than "button" or "never", including an empty or unknown one,
        // falls through to Auto.
        var raw = db.GetSetting(PartnerKey(partnerId), "").Trim();
        return raw switch
        {
            "button" => PartnerSend.Button,
            "never"  => PartnerSend.Never,
            _        => PartnerSend.Auto,
        };
    }

    /// <summary>
    /// Auto is stored as an empty string, which GetPartnerSend reads back as Auto; non-positive ids
    /// are ignored.
    /// </summary>
    public static void SetPartnerSend(AppDb db, long partnerId, PartnerSend choice)
    {
        if (partnerId <= 0) return;
        db.SaveSetting(PartnerKey(partnerId), choice switch
        {
            PartnerSend.Button => "button",
            PartnerSend.Never  => "never",
            _                  => "",
        });
    }

    // ── 받은 명세서의 스캔 해시 ──

    public static bool IsXdocScan(AutoScanItem? item)
        => item != null && (item.ImageHash ?? "").StartsWith(HashPrefix, StringComparison.Ordinal);

    /// <summary>
    /// For example, peer "p1" and docKey "L:12:ab" give "xdoc:p1:L:12:ab"; ParseScanHash reverses
    /// this.
    /// </summary>
    public static string ScanHash(string peer, string docKey) => HashPrefix + peer + ":" + docKey;

    public static (string Peer, string DocKey)? ParseScanHash(string hash)
    {
        if (string.IsNullOrEmpty(hash) || !hash.StartsWith(HashPrefix, StringComparison.Ordinal)) return null;
        // Anything after the first space is dropped, and the text is split at the first colon, so
        // the docKey may itself contain colons; for example, "xdoc:p1:L:12:ab x" gives ("p1",
        // "L:12:ab").
        var rest = hash.Substring(HashPrefix.Length).Split(' ')[0];
        var colon = rest.IndexOf(':');
        // Requiring colon > 0 means the peer cannot be empty; a hash with no colon, or one that
        // starts with a colon, returns null.
        if (colon > 0) return (rest.Substring(0, colon), rest.Substring(colon + 1));
        return null;
    }

    /// <summary>보낸 명세서의 상태를 화면 글로</summary>
    public static string StatusText(string status) => status switch
    {
        "waiting"      => "보내는 중",
        "queued"       => "보냄 · 수신처 PC 대기",
        "pending"      => "보냄 · 수신처 승인 대기",
        "delivered"    => "수신처에 입력됨",
        "superseded"   => "수정판으로 변경됨",
        "undeliverable" => "전달 안 됨(받는 곳이 바로장부 시범 매장이 아니거나 받기를 꺼 둠)",
        "error"        => "보내지 못함",
        _              => status,
    };

    /// <summary>
    /// Hex SHA-256 of the text's UTF-8 bytes, computed by ScanChecks.Sha256Hex.
    /// </summary>
    static string Sha(string text) => ScanChecks.Sha256Hex(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// The key joins the ledger uid, the transaction id and the first 8 hex characters of the hash
    /// of the creation time plus salt. The same slip and salt always give the same key, and a new
    /// salt gives a new one. A missing creation time is hashed as an empty string.
    /// </summary>
    public static string DocKeyFor(AppDb db, long txId, string salt = "")
    {
        var t = db.GetTransactionCreatedAt(txId) ?? "";
        return db.XdocLedgerUid() + ":" + txId + ":" + Sha(t + salt)[..8];
    }

    // ── 보낼 일감(xdoc_outbox) ─────────────────────────

    static string Company(AppDb db, string key) => db.GetSetting("company." + key, "").Trim();

    /// <summary>전표에서 명세서 본문 — 품목명이 있는 줄만.</summary>
    public static BuiltDoc? BuildStatement(AppDb db, TransactionDraft draft, out string error)
    {
        // The error stays empty on success and is set only on paths that return null.
        error = "";
        if (draft.Kind != TransactionKind.Sale)
        {
            error = "매출 전표만 명세서로 보낼 수 있습니다.";
            return null;
        }
        var partner = db.GetPartner(draft.PartnerId);
        // The partner's business number must be exactly 10 digits after Digits strips everything
        // else; a missing partner or number fails here.
        var toBiz = ScanChecks.Digits(partner?.BusinessNumber);
        if (toBiz.Length != 10)
        {
            error = "거래처 사업자번호가 없어 보낼 수 없습니다 — 사업자등록번호가 있는 거래처에만 보냅니다(거래처 정보에서 입력).";
            return null;
        }
        var myBiz = ScanChecks.Digits(Company(db, "business_number"));
        if (myBiz.Length != 10)
        {
            error = "우리 사업자번호가 없습니다 — 환경설정 > 사업자 정보에 사업자번호를 넣어 주세요.";
            return null;
        }
        // The same number on both sides would send the statement to ourselves, so it is refused.
        if (toBiz == myBiz)
        {
            error = "우리 사업자번호와 같은 거래처에는 보내지 않습니다.";
            return null;
        }
        // 줄별 공급가액·세액은 모든 줄에 값이 있을 때만 싣는다.
        var lines = new JsonArray();
        // Sums Amount over the kept lines only; this becomes "total" and the base for supplyTotal
        // and the balance.
        decimal total = 0m;
        // Returns a matcher; each call takes the next unused VAT entry for that line's key.
        var vatFor = SendLineVats(db, draft);
        decimal taxTotal = 0m;
        // Turns false as soon as one line has no VAT entry; after that, every VAT field is removed
        // from the body.
        var allLineVat = true;
        // Lines with a blank product name are skipped completely: they are neither sent nor added
        // to the total.
        foreach (var l in draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)))
        {
            var o = new JsonObject
            {
                ["name"] = l.ProductName.Trim(),
                ["spec"] = l.Spec ?? "",
                ["unit"] = l.Unit ?? "",
                ["origin"] = l.Origin ?? "",
                ["grade"] = l.Grade ?? "",
                ["qty"] = l.Quantity,
                ["price"] = l.UnitPrice,
                ["amount"] = l.Amount,
                ["corner"] = (l.Corner ?? "").Trim(),
            };
            // "code" is written only when it is non-empty, so receivers see either a real code or
            // no key at all.
            var code = (l.ProductCode ?? "").Trim();
            if (code.Length > 0) o["code"] = code;
            // Two identical lines share a key, so they draw separate entries from the same queue,
            // in order.
            var lv = vatFor(l);
            if (lv != null)
            {
                o["vatKind"] = lv.Kind;
                o["supply"] = lv.Supply;
                o["tax"] = lv.Tax;
                taxTotal += lv.Tax;
            }
            else
            {
                allLineVat = false;
            }
            lines.Add(o);
            total += l.Amount;
        }
        // The limits are checked after the loop, so an empty or oversized slip fails only after
        // all of its lines have been read.
        if (lines.Count == 0)
        {
            error = "품목이 없는 전표는 보낼 수 없습니다.";
            return null;
        }
        if (lines.Count > LinesMax)
        {
            error = $"한 명세서는 {LinesMax}줄까지 보낼 수 있습니다.";
            return null;
        }
        // The date is always formatted as yyyy-MM-dd in the invariant culture. Supplier fields
        // come from the company.* settings. The buyer name falls back to the slip's PartnerName
        // when no partner record is found.
        var root = new JsonObject
        {
            ["v"] = 1,
            ["kind"] = "statement",
            ["date"] = draft.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["supplier"] = new JsonObject
            {
                ["name"] = Company(db, "name"),
                ["biz"] = myBiz,
                ["rep"] = Company(db, "representative"),
                ["phone"] = Company(db, "phone"),
                ["address"] = Company(db, "address"),
                ["bizType"] = Company(db, "business_type"),
                ["bizItem"] = Company(db, "business_category"),
            },
            ["buyer"] = new JsonObject { ["name"] = partner?.Name ?? draft.PartnerName, ["biz"] = toBiz },
            ["lines"] = lines,
            ["total"] = total,
        };
        if (allLineVat)
        {
            // For example, a total of 11000 with 1000 tax gives a supplyTotal of 10000.
            root["supplyTotal"] = total - taxTotal;
            root["taxTotal"] = taxTotal;
        }
        else
        {
            // Removes every VAT key that was already added to lines, so the body never carries VAT
            // for only some lines.
            StripVat(root);
        }
        // 명세서에 잔액을 찍는 거래처면 잔액도 본문에 넣는다.
        if (StatementBalanceSettings.ShouldPrint(db, draft.PartnerId))
        {
            try
            {
                // The balance is worked out as "now" = prev + total − discount − paid; for
                // example, 50000 + 11000 − 1000 − 20000 = 40000.
                var sb = db.GetStatementBalance(TransactionKind.Sale, draft.PartnerId, draft.Date, draft.Id);
                root["balance"] = new JsonObject
                {
                    ["prev"] = sb.Previous,
                    ["paid"] = sb.Paid,
                    ["discount"] = sb.Discount,
                    ["now"] = sb.Previous + total - sb.Discount - sb.Paid,
                };
            }
            catch (Exception)
            {
                // 잔액을 못 구해도 명세서는 잔액 없이 보낸다.
            }
        }

        // Body text is serialized with the shared JsonText options, and the hash below is made
        // with the same options.
        var body = root.ToJsonString(JsonText);
        // 내용 해시는 부가세 값을 뺀 본문으로 낸다.
        var hashBody = JsonNode.Parse(body)!.AsObject();
        StripVat(hashBody);
        // The content hash keeps only 16 hex characters. Because VAT is left out of it, a slip
        // whose VAT alone changed keeps its hash, and OnTransactionChanged sends no new revision
        // for it.
        return new BuiltDoc(body, Sha(hashBody.ToJsonString(JsonText))[..16], toBiz, draft.PartnerId, lines.Count, total);
    }

    /// <summary>
    /// 줄별 부가세 값 — 저장된 값이 전표의 모든 줄에 맞으면 그것을, 아니면 미리 계산한 값을 쓴다.
    /// DB를 읽지 못하면 모든 줄에 값이 없다.
    /// </summary>
    static Func<TransactionLine, LineVat?> SendLineVats(AppDb db, TransactionDraft draft)
    {
        // Stored VAT is used only for a saved slip, and only when every draft line's key is
        // present among the stored entries; otherwise PreviewLineVats recalculates it from the
        // draft.
        List<LineVat> vats;
        try
        {
            var saved = draft.Id > 0 ? db.GetLineVats(draft.Id) : new List<LineVat>();
            var keys = saved.Select(v => v.Key).ToHashSet();
            vats = saved.Count > 0 && draft.Lines.All(l => keys.Contains(LineVat.KeyOf(l)))
                ? saved
                : db.PreviewLineVats(draft.Lines, null, 0);
        }
        catch (Exception e) when (e is SqliteException || e is InvalidOperationException)
        {
            // On SQLite or invalid-operation errors, every line gets null, so the statement is
            // still built, just without VAT.
            return _ => null;
        }
        // Entries are grouped by line key into queues so duplicates are handed out one per line in
        // order; a line whose queue is empty or missing gets null.
        var pool = vats.GroupBy(v => v.Key).ToDictionary(g => g.Key, g => new Queue<LineVat>(g));
        return l => pool.TryGetValue(LineVat.KeyOf(l), out var queue) && queue.Count > 0 ? queue.Dequeue() : null;
    }

    /// <summary>본문에서 합계·줄별 부가세 값을 뺀다</summary>
    static void StripVat(JsonObject root)
    {
        // Removing keys that are not present does nothing, so this is safe to call on bodies that
        // never had VAT.
        root.Remove("supplyTotal");
        root.Remove("taxTotal");
        if (root["lines"] is JsonArray lines)
            foreach (var o in lines.OfType<JsonObject>())
            {
                o.Remove("vatKind");
                o.Remove("supply");
                o.Remove("tax");
            }
    }

    /// <summary>받은 본문 한 줄의 부가세 값 — 없거나 금액과 어긋나면 null</summary>
    internal static LineVat? PayloadLineVat(JsonElement l, decimal amount)
    {
        // The kind must be an integer from 0 to 3; otherwise the line has no usable VAT.
        if (l.ValueKind != JsonValueKind.Object ||
            !l.TryGetProperty("vatKind", out var vk) || vk.ValueKind != JsonValueKind.Number ||
            !vk.TryGetInt32(out var kind) || kind is < 0 or > 3)
            return null;
        if (!l.TryGetProperty("supply", out var sv) || sv.ValueKind != JsonValueKind.Number ||
            !sv.TryGetDecimal(out var supply) ||
            !l.TryGetProperty("tax", out var tv) || tv.ValueKind != JsonValueKind.Number ||
            !tv.TryGetDecimal(out var tax))
            return null;
        // Supply plus tax may differ from the amount by at most 1, and tax may not exceed the
        // amount in size; for example, amount 11000, supply 10000 and tax 1001 passes.
        if (Math.Abs(supply + tax - amount) > 1 || Math.Abs(tax) > Math.Abs(amount)) return null;
        // Kinds 0 and 2 must have zero tax, and kind 3 must have zero supply.
        if ((kind is 0 or 2) && tax != 0) return null;
        if (kind == 3 && supply != 0) return null;
        // Supply is recalculated as amount − tax, so any rounding gap of up to 1 let through above
        // is absorbed; both ids are 0 and the name is trimmed.
        return new LineVat(0, 0, Str(l, "name").Trim(), Num(l, "qty"), amount, kind,
            amount - tax, tax);
    }

    /// <summary>받은 본문의 줄별 부가세 값 — 한 줄이라도 값이 없으면 null</summary>
    internal static List<LineVat>? PayloadLineVats(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array)
            return null;
        var result = new List<LineVat>();
        // Lines past LinesMax are ignored rather than rejected.
        foreach (var l in lines.EnumerateArray().Take(LinesMax))
        {
            var qty = Num(l, "qty");
            var amount = Num(l, "amount");
            // When the amount reads as 0, qty × price is used instead; for example, qty 3 at price
            // 2000 is checked against 6000.
            var lv = PayloadLineVat(l, amount == 0 ? qty * Num(l, "price") : amount);
            // A single line without valid VAT voids the whole result, so callers get VAT for every
            // line or for none.
            if (lv == null) return null;
            result.Add(lv);
        }
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// A cancellation body carries only the kind and the supplier's name and business number.
    /// </summary>
    static string CancelPayload(AppDb db, XdocOutboxRow row) => new JsonObject
    {
        ["v"] = 1,
        ["kind"] = "cancel",
        ["supplier"] = new JsonObject { ["name"] = Company(db, "name"), ["biz"] = ScanChecks.Digits(Company(db, "business_number")) },
    }.ToJsonString(JsonText);

    /// <summary>
    /// Rewrites the same outbox row as the next revision of kind "cancel" with an empty hash.
    /// Attempts, NextTry and FirstAt are reset, so it is due at once and its 3-day retry window
    /// starts fresh.
    /// </summary>
    static void QueueCancel(AppDb db, XdocOutboxRow row, DateTime now)
    {
        db.SaveXdocOutbox(row with
        {
            Rev = row.Rev + 1,
            Kind = "cancel",
            Payload = CancelPayload(db, row),
            ContentHash = "",
            Status = "waiting",
            Attempts = 0,
            NextTry = now,
            FirstAt = now,
            LastError = "",
            UpdatedAt = now,
        });
    }

    /// <summary>
    /// 명세서를 인쇄한 뒤 보내기 — 매출 전표이고 거래처 방식이 Auto일 때만.
    /// 최근 전달 안 된 거래처에는 보내지 않는다. 인쇄는 막지 않는다.
    /// </summary>
    public static void OnStatementPrinted(AppDb db, TransactionDraft draft, Func<StatementPages>? pages = null)
    {
        // Every exception is swallowed, so queueing can never make printing fail.
        try
        {
            // Only saved sale slips are sent, only while sending is available, and only to
            // partners whose mode is Auto.
            if (draft.Id <= 0 || draft.Kind != TransactionKind.Sale || !SendAvailable(db) ||
                GetPartnerSend(db, draft.PartnerId) != PartnerSend.Auto)
                return;
            var toBiz = ScanChecks.Digits(db.GetPartner(draft.PartnerId)?.BusinessNumber);
            // Partners without a 10-digit business number are skipped, as are those that
            // XdocRecentlyUndeliverable reports for this number within its window of 7.
            if (toBiz.Length != 10 || db.XdocRecentlyUndeliverable(draft.PartnerId, toBiz, 7)) return;
            QueueStatement(db, draft.Id, false, pages, TradeIssue.Choice.None);
        }
        catch (Exception)
        {
        }
    }

    public static void Register()
    {
        // Exchange returns the old value, so only the first call attaches the handler.
        if (Interlocked.Exchange(ref _registered, 1) == 0)
            AppDb.TransactionChanged += OnTransactionChanged;
    }

    /// <summary>
    /// 보낸 전표가 바뀌었을 때: 저장 → 내용이 달라졌으면 새 판을, 받는 곳이 바뀌었으면 취소를 보낸다.
    /// 삭제 → 취소를 보낸다. 되돌리기 → 취소했던 명세서를 다시 보내거나 일감을 새 전표에 잇는다.
    /// </summary>
    internal static void OnTransactionChanged(AppDb db, TransactionChange change)
    {
        // While sending is unavailable, changes are not followed, and outbox rows are left as they
        // were.
        if (!SendAvailable(db)) return;
        // One timestamp is used for every field written in this change.
        var now = DateTime.Now;
        switch (change.Kind)
        {
            case TransactionChangeKind.Saved:
            {
                // Only slips that already have an outbox row react; rows that are cancellations,
                // undeliverable or in error are left alone.
                var row = db.GetXdocOutboxByTx(change.Id);
                if (row == null || row.Kind == "cancel" || row.Status is "undeliverable" or "error") return;
                var tx = db.GetTransaction(change.Id);
                var built = tx == null ? null : BuildStatement(db, tx, out _);
                if (built == null) return;
                // A changed recipient cancels what the old recipient holds; nothing is queued here
                // for the new one.
                if (built.ToBiz != row.ToBiz)
                {
                    QueueCancel(db, row, now);
                    Kick(db);
                    return;
                }
                // An unchanged hash means no content change, so nothing is re-sent.
                if (built.ContentHash == row.ContentHash) return;
                // The next revision reuses the same row with a fresh schedule and retry window.
                db.SaveXdocOutbox(row with
                {
                    PartnerId = built.PartnerId,
                    Rev = row.Rev + 1,
                    Payload = WithPages(db, tx!, built.PayloadJson, null),
                    ContentHash = built.ContentHash,
                    Status = "waiting",
                    Attempts = 0,
                    NextTry = now,
                    FirstAt = now,
                    LastError = "",
                    UpdatedAt = now,
                });
                Kick(db);
                return;
            }
            case TransactionChangeKind.Deleted:
            {
                var row = db.GetXdocOutboxByTx(change.Id);
                if (row == null || row.Kind == "cancel" || row.Status is "undeliverable" or "error") return;
                QueueCancel(db, row, now);
                Kick(db);
                return;
            }
            case TransactionChangeKind.Restored:
            {
                // A restore gives the slip a new id, so the outbox row is found under PreviousId.
                var row = change.PreviousId > 0 ? db.GetXdocOutboxByTx(change.PreviousId) : null;
                if (row == null) return;
                var tx = db.GetTransaction(change.Id);
                var built = tx == null ? null : BuildStatement(db, tx, out _);
                // A cancelled statement is brought back as a statement only if the restored slip
                // still builds and still goes to the same business number.
                if (row.Kind == "cancel" && built != null && built.ToBiz == row.ToBiz)
                {
                    db.SaveXdocOutbox(row with
                    {
                        TxId = change.Id,
                        Rev = row.Rev + 1,
                        Kind = "statement",
                        Payload = WithPages(db, tx!, built.PayloadJson, null),
                        ContentHash = built.ContentHash,
                        Status = "waiting",
                        Attempts = 0,
                        NextTry = now,
                        FirstAt = now,
                        LastError = "",
                        UpdatedAt = now,
                    });
                    Kick(db);
                    return;
                }
                // In every other case the row only moves to the new id without sending, so later
                // saves and deletes still find it.
                db.SaveXdocOutbox(row with { TxId = change.Id, UpdatedAt = now });
                return;
            }
            default:
                return;
        }
    }

    // ── 뒤에서 도는 고리 ─────────────────────────

    public static bool IsRunning => _cts != null;

    /// <summary>
    /// Set at the start of each cycle, before any sending or receiving.
    /// </summary>
    public static DateTime LastCycle { get; private set; }

    public static void Start(AppDb db)
    {
        Register();
        // Already running, disabled for tests, or neither direction available means no loop is
        // started.
        if (IsRunning || LoopDisabledForTest || !Active(db)) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The token is taken from the local cts, so this loop keeps its own token even if _cts is
        // later cleared or replaced.
        Task.Run(() => LoopAsync(db, cts.Token));
    }

    public static void Stop()
    {
        try
        {
            // Cancelling ends the current wait or the start delay; the loop then exits.
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        _cts = null;
    }

    /// <summary>고리가 없으면 띄우고, 있으면 기다림을 깨운다</summary>
    public static void Kick(AppDb db)
    {
        // When no loop is running, Start decides whether one is launched; it may decline if the
        // shop is inactive.
        if (!IsRunning)
        {
            Start(db);
            return;
        }
        try
        {
            // Ends the current 60-second wait so the next cycle runs now; during a cycle _wake is
            // null, so the kick has no effect.
            _wake?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// 시작할 때 상태 확인 — 실험 상점이 아니면 20시간에 한 번만. 30초 뒤에 상태를 받아 고리를 띄운다.
    /// </summary>
    public static void ProbeIfDue(AppDb db)
    {
        Register();
        // Without an install secret, nothing is probed.
        if (CentralPublisher.InstallSecret(db).Length == 0) return;
        // A missing or unreadable probe time counts as MinValue, which always makes the probe due.
        var probedAt = DateTime.TryParse(db.GetSetting(ProbeAtKey, ""), CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var at) ? at : DateTime.MinValue;
        // Pilot shops probe on every start; other shops probe only if 20 hours have passed since
        // the stored time.
        if (!PilotAllowed(db) && DateTime.Now - probedAt < TimeSpan.FromHours(20)) return;
        Task.Run(async () =>
        {
            try
            {
                // After a 30-second delay the state is refreshed, and only then does Start check
                // Active with the new settings.
                await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                await RefreshStateAsync(db, null).ConfigureAwait(false);
                db.SaveSetting(ProbeAtKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                Start(db);
            }
            catch (Exception e)
            {
                // Probe failures are recorded in LastError and are not rethrown.
                LastError = e.Message;
            }
        });
    }

    static async Task LoopAsync(AppDb db, CancellationToken token)
    {
        try
        {
            // The first cycle waits 3 seconds; a Stop during that time ends the loop before any
            // work.
            await Task.Delay(TimeSpan.FromSeconds(3), token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        while (!token.IsCancellationRequested)
        {
            // Active is checked again on each pass; clearing _cts lets a later Start or Kick
            // launch a new loop.
            if (!Active(db))
            {
                _cts = null;
                return;
            }
            try
            {
                await CycleAsync(db).ConfigureAwait(false);
                // LastError is cleared after each successful cycle, so it only reflects the latest
                // outcome.
                LastError = "";
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            // The source is linked to the loop token, so either Stop or Kick can end the wait.
            using (var wake = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                _wake = wake;
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(60), wake.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancel from Kick alone goes straight to the next cycle; a cancel of the
                    // loop token breaks out.
                    if (token.IsCancellationRequested) break;
                }
                finally
                {
                    _wake = null;
                }
            }
        }
    }

    /// <summary>
    /// 한 바퀴: 보낼 것 보내기(10분마다 보낸 상태 갱신), 받기 — 많이 밀려 있으면 최대 10번 더 가져온다.
    /// 승인 대기가 있으면 아는 상대의 것을 자동 승인한다(같은 대기 수는 10분에 한 번).
    /// </summary>
    public static async Task CycleAsync(AppDb db)
    {
        // Gate allows only one cycle at a time, including direct calls to CycleAsync.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            LastCycle = DateTime.Now;
            if (SendAvailable(db))
            {
                await SendDueAsync(db).ConfigureAwait(false);
                // Sent statuses are refreshed at most once every 10 minutes, and only while
                // sending is available.
                if (DateTime.Now - _lastStatusRefresh > TimeSpan.FromMinutes(10))
                {
                    _lastStatusRefresh = DateTime.Now;
                    await RefreshSentStatusAsync(db).ConfigureAwait(false);
                }
            }
            if (ReceiveOn(db))
            {
                var round = 0;
                // Each poll returns a count, and polling repeats while it is at least 5, up to 10
                // extra rounds, so there are at most 11 polls per cycle.
                while (round < 10 && await PollInboxAsync(db).ConfigureAwait(false) >= 5)
                    round++;
                // Auto-approval needs a positive pending count and a receiving PC that is this one
                // or not yet known.
                if (int.TryParse(db.GetSetting(PendingKey, ""), out var pending) && pending > 0 && RecvHereOrUnknown(db))
                {
                    // Approval runs only when the pending count has changed, or when 10 minutes
                    // have passed with the same count.
                    if (pending != _autoAllowSeen || DateTime.Now - _autoAllowAt > TimeSpan.FromMinutes(10))
                    {
                        _autoAllowSeen = pending;
                        _autoAllowAt = DateTime.Now;
                        // If anything was approved, one more poll fetches the newly approved
                        // statements.
                        if (await AutoAllowKnownAsync(db).ConfigureAwait(false) > 0)
                            await PollInboxAsync(db).ConfigureAwait(false);
                        // The count after approval is recorded, so an unchanged backlog is not
                        // retried for another 10 minutes.
                        _autoAllowSeen = int.TryParse(db.GetSetting(PendingKey, ""), out var after) ? after : 0;
                    }
                }
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Delays by attempt count: 1 or fewer → 1 minute, 2 → 5 minutes, 3 → 30 minutes, 4 → 2 hours,
    /// and 5 or more → 1 hour.
    /// </summary>
    internal static TimeSpan Backoff(int attempts) => attempts switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2    => TimeSpan.FromMinutes(5),
        3    => TimeSpan.FromMinutes(30),
        4    => TimeSpan.FromHours(2),
        _    => TimeSpan.FromHours(1),
    };

    /// <summary>다시 보낼 때를 미룬다 — 처음 보낸 지 3일이 넘으면 보내지 못함으로 끝낸다.</summary>
    static void Retry(AppDb db, XdocOutboxRow row, string message)
    {
        var now = DateTime.Now;
        var attempts = row.Attempts + 1;
        // A row with FirstAt of MinValue has no 3-day limit; past 3 days, the row ends in "error"
        // and no new NextTry is set.
        if (row.FirstAt != DateTime.MinValue && now - row.FirstAt > TimeSpan.FromDays(3))
        {
            db.SaveXdocOutbox(row with
            {
                Status = "error",
                Attempts = attempts,
                LastError = "3일 동안 보내지 못했습니다 — " + message,
                UpdatedAt = now,
            });
            return;
        }
        // For example, a row with Attempts 2 that fails again becomes attempt 3 and is retried 30
        // minutes later.
        db.SaveXdocOutbox(row with
        {
            Attempts = attempts,
            NextTry = now + Backoff(attempts),
            LastError = message,
            UpdatedAt = now,
        });
    }

    internal const string ShareOn = "주고받는 중";
    internal const string ShareBlocked = "막음";
    internal const string ShareNotYet = "상대가 아직 켜지 않음";
    internal const string UnknownName = "이름 모름";
}
