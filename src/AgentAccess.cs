/*
 * Answers remote read-only commands about the ledger and turns sales statements into share links,
 * all gated by the agent.enabled setting. Handle maps each command name to a query, reads string
 * arguments from the JSON object, and returns anonymous objects for serialization. Every partner
 * and item name passes through Mask, so a number like 010-1234-5678 becomes (번호 가림), while a digit
 * run touching further digits is left as is. Amounts become whole won, IDs and dates become
 * invariant strings, and list sizes and date spans are capped here. CallAsync runs from the PC
 * side: it asks the local endpoint whether the agent is allowed, stores the on/off result, and
 * re-applies the relay connection.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace JalvaTec;

/// <summary>원격 명령(공유 패드). 읽기 전용 카탈로그에 **안전한 데이터 명령만** 얹는다: 허용·쓰기는 손대지 않는다.
/// <para>데이터는 매번 앱에서 직접 읽는다. 노출은 <c>agent.enabled</c>=1일 때만(기본 꺼짐) — 꺼져 있으면 `{"error":"off"}`.</para>
/// <para>전화번호는 여기서도 가린다. 만들 수 있는 값의 상한(건수·기간)을 서버에서 정한다 — 백만 건짜리 문서를 받지 않는다.</para></summary>
internal static partial class AgentAccess
{
    /// <summary>값 0=꺼짐(기본), 1=켜짐. 중계 `cap.agent`도 같은 기준이다.</summary>
    public const string EnabledKey = "agent.enabled";
    /// <summary>
    /// These cap the receivables rows returned, the partner search results, and the widest date
    /// span in days. MaxReceivables also bounds the page size that Limit accepts.
    /// </summary>
    private const int MaxReceivables = 100;
    private const int MaxPartners = 30;
    private const int MaxDays = 366;
    internal const string Cap = "agent";

    /// <summary>전화번호(010-1234-5678·0512-12-3456 등)와 사업자번호(123-45-67890). 앞뒤로 숫자가 더 붙은 긴 숫자는 건드리지 않는다.</summary>
    private static readonly Regex PrivateNumberRegex = new(@"(?<!\d)(?:0\d{1,2}[-. ]?\d{3,4}[-. ]?\d{4}|\d{3}-\d{2}-\d{5})(?!\d)");
    private static Regex PrivateNumber() => PrivateNumberRegex;

    /// <summary>글자 속 전화번호를 가린다. 이름은 가리지 않는다.</summary>
    internal static string Mask(string text) => PrivateNumber().Replace(text ?? "", "(번호 가림)").Trim();

    /// <summary>명령 하나를 풀어 답을 돌려준다(정의에 맞지 않으면 `{"error":"server"}`).</summary>
    internal static object Handle(AppDb db, string ep, JsonElement args)
    {
        // This check runs before any argument is read, so a disabled agent reveals nothing, not
        // even whether a command name exists.
        if (db.GetSetting(EnabledKey, "") != "1") return new { error = "off" };
        // A yields the named property only when args is an object and the value is a JSON string.
        // Numbers, missing keys and non-object args all give an empty string, so numeric arguments
        // must arrive as strings.
        string A(string x) => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(x, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        try
        {
            switch (ep)
            {
                case "summary":
                    return Summary(db);
                case "receivables":
                    // Any kind other than purchase, including none, selects sales receivables.
                    return Receivables(db, A("kind") != "purchase");
                case "partners":
                    return new { partners = WebShareService.PartnersFor(db, A("kind") == "purchase" ? PartnerKind.Supplier : PartnerKind.Store, A("q")).Take(MaxPartners).Select(p => new { partner_id = Id(p.Id), partner_name = Mask(p.Name) }).ToList() };
                case "entries":
                    {
                        var (from, to) = Days(A("from"), A("to"));
                        int limit = Limit(A("limit"));
                        // Asks for one row more than the page size; the extra row only signals
                        // that another page exists. A partner_id that fails to parse is passed as
                        // 0, and an unknown kind is passed as null.
                        var rows = db.AgentEntries(A("kind") switch { "sale" => TransactionKind.Sale, "purchase" => TransactionKind.Purchase, _ => null }, long.TryParse(A("partner_id"), out long pid) ? pid : 0L, from, to, limit + 1, Cursor(A("cursor")));
                        var page = rows.Take(limit).ToList();
                        // With limit 20 and 21 rows back, the page keeps 20. next_cursor becomes
                        // the 20th row's date as yyyyMMdd, a dash, and its ID, which is the form
                        // Cursor parses on the next call.
                        return new { entries = page.Select(Entry).ToList(), next_cursor = rows.Count > limit ? page[^1].Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + "-" + Id(page[^1].Id) : null };
                    }
                case "entry":
                    {
                        // A malformed ID and a missing transaction both report not_found.
                        if (!long.TryParse(A("id"), out long id) || db.GetTransaction(id) is not { } d) return new { error = "not_found" };
                        return new { id = Id(id), date = Day(d.Date), kind = Kind(d.Kind), partner_id = Id(d.PartnerId), partner_name = Mask(d.PartnerName), summary = Head(d.Lines.Count > 0 ? d.Lines[0].ProductName : "", d.Lines.Count), total_amount = Won(d.Lines.Sum(l => l.Amount)), receipt_id = default(string), items = d.Lines.Select(l => new { name = Mask(l.ProductName), origin = l.Origin, spec = l.Spec, unit = l.Unit, quantity = l.Quantity, unit_price = l.UnitPrice, amount = Won(l.Amount) }).ToList() };
                    }
                case "share":
                    return Share(db, A("id"));
                case "item-prices":
                    {
                        // An empty search term is refused rather than listing every item price.
                        if (A("q").Length == 0) return new { error = "server" };
                        var (from, to) = Days(A("from"), A("to"));
                        int limit = Limit(A("limit"));
                        // Here kind defaults to purchase, unlike receivables, which defaults to
                        // sales.
                        var rows = db.AgentItemPrices(A("kind") == "sale" ? TransactionKind.Sale : TransactionKind.Purchase, A("q"), from, to, limit + 1);
                        return new { rows = rows.Take(limit).Select(r => new { date = Day(r.Date), partner_name = Mask(r.Partner), entry_id = Id(r.EntryId), name = Mask(r.Name), origin = r.Origin, spec = r.Spec, unit = r.Unit, quantity = r.Quantity, unit_price = r.UnitPrice, amount = Won(r.Amount) }).ToList(), more = rows.Count > limit };
                    }
                default:
                    return new { error = "server" };
            }
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or FormatException or IOException or OverflowException or ArgumentException)
        {
            // Only the listed database, format, I/O, overflow and argument errors become a server
            // error; any other exception still propagates to the caller.
            return new { error = "server" };
        }
    }

    /// <summary>판매 거래명세표를 공유 링크로 올리고, 보낼 문구와 함께 돌려준다.</summary>
    private static object Share(AppDb db, string idText)
    {
        if (!long.TryParse(idText, out long id) || db.GetTransaction(id) is not { } d) return new { error = "not_found" };
        if (d.Kind != TransactionKind.Sale) return new { error = "not_sale" }; // 매입 링크는 없다
        CentralPublisher.PublishResult r;
        // Blocks on the async publish. The off case is caught first as share_off; other publish,
        // HTTP, timeout and I/O failures become share_failed.
        try { r = CentralPublisher.PublishStatementAsync(db, d).GetAwaiter().GetResult(); }
        catch (CentralPublishException cp) when (cp.Kind == "꺼짐") { return new { error = "share_off" }; }
        catch (Exception ex) when (ex is CentralPublishException or HttpRequestException or TaskCanceledException or IOException) { return new { error = "share_failed" }; }
        long total = Won(d.Lines.Sum(l => l.Amount));
        string company = db.GetSetting("company.name", "").Trim();
        string title = $"{d.Date:M월 d일} 거래명세표";
        // The message puts the company name in brackets only when one is set. Then come the title,
        // the total with thousands separators, and the URL on a new line.
        return new { entry_id = Id(id), date = Day(d.Date), partner_id = Id(d.PartnerId), partner_name = Mask(d.PartnerName), summary = Head(d.Lines.Count > 0 ? d.Lines[0].ProductName : "", d.Lines.Count), total_amount = total, url = r.Url, expires_at = r.ExpiresAt, proof_code = r.ProofCode, message = $"{(company.Length > 0 ? "[" + company + "] " : "")}{title}입니다. 합계 {total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}원\n{r.Url}" };
    }

    // --- 읽는 법(PC 화면과 같은 조회를 그대로 쓴다) ---
    private static object Summary(AppDb db)
    {
        var today = DateTime.Today;
        // Both ledger queries cover only today; the monthly total starts from the first day of the
        // current month.
        var s = db.GetLedgerRows(TransactionKind.Sale, null, today, today);
        var p = db.GetLedgerRows(TransactionKind.Purchase, null, today, today);
        return new { date = Day(today), today_sale = Won(s.Sum(r => r.TotalAmount)), today_sale_count = s.Count, today_purchase = Won(p.Sum(r => r.TotalAmount)), today_purchase_count = p.Count, // 오늘 수금에 할인은 돈이 들어온 것이 아니에요
            today_collected = Won(db.GetPayments(partnerId: null, kind: "수금", from: today, to: today).Where(p => !PaymentKinds.IsDiscount(p.Memo)).Sum(p => p.Amount)),
            month_sale = Won(db.GetLedgerRows(TransactionKind.Sale, null, new DateTime(today.Year, today.Month, 1), today).Sum(r => r.TotalAmount)) };
    }

    private static object Receivables(AppDb db, bool store)
    {
        var raw = db.GetPartnerBalances();
        var paid = db.GetPaymentTotals(store ? "수금" : "지급");
        // Balance is the raw partner balance, sign-flipped for suppliers, minus payments of the
        // matching kind. A customer with raw 50000 and 20000 collected shows 30000; a supplier
        // with raw -80000 and 30000 paid shows 50000. Zero and negative balances are dropped.
        var all = db.GetPartners(store ? PartnerKind.Store : PartnerKind.Supplier)
            .Select(p => (p.Id, p.Name, Balance: (store ? 1 : -1) * raw.GetValueOrDefault(p.Id) - paid.GetValueOrDefault(p.Id)))
            .Where(x => x.Balance > 0)
            .OrderByDescending(x => x.Balance).ThenBy(x => x.Name, StringComparer.CurrentCulture).ToList();
        // count and total cover every partner with a positive balance, while rows keeps only the
        // largest 100.
        return new { kind = store ? "sale" : "purchase", count = all.Count, total = Won(all.Sum(x => x.Balance)), rows = all.Take(MaxReceivables).Select(x => new { partner_id = Id(x.Id), partner_name = Mask(x.Name), balance = Won(x.Balance) }).ToList() };
    }

    private static object Entry(AgentEntryRow r) => new { id = Id(r.Id), date = Day(r.Date), kind = Kind(r.Kind), partner_id = Id(r.PartnerId), partner_name = Mask(r.Partner), summary = Head(r.FirstItem, r.Items), total_amount = Won(r.Total), receipt_id = default(string) };

    /// <summary>첫 품목 이름에 나머지 건수를 붙인 요약(전화번호는 가림).</summary>
    private static string Head(string first, int count) => Mask(count > 1 ? $"{first} 외 {count - 1}건" : first);

    /// <summary>
    /// Midpoint values round away from zero: 1234.5 becomes 1235 and -1234.5 becomes -1235.
    /// </summary>
    private static long Won(decimal v) => (long)Math.Round(v, MidpointRounding.AwayFromZero);
    private static string Id(long id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    private static string Kind(TransactionKind k) => k == TransactionKind.Sale ? "sale" : "purchase";
    /// <summary>
    /// A missing or non-numeric limit gives 20. Numbers are clamped to 1..100, so 0 becomes 1 and
    /// 500 becomes 100.
    /// </summary>
    private static int Limit(string s) => int.TryParse(s, out int v) ? Math.Clamp(v, 1, MaxReceivables) : 20;
    private static (DateTime from, DateTime to) Days(string from, string to)
    {
        DateTime? D(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d) ? d : null;
        var t = D(to) ?? DateTime.Today;
        var f = D(from) ?? t.AddDays(-30);
        // A missing or unparsable to means today, and a missing from means thirty days before to.
        // A span over 366 days keeps to and moves from forward, so asking for 400 days yields the
        // last 366.
        return (t - f).TotalDays > MaxDays ? (t.AddDays(-MaxDays), t) : (f, t);
    }
    /// <summary>다음 쪽 커서(yyyyMMdd-ID)를 날짜와 ID로 푼다. 맞지 않으면 null.</summary>
    private static (string Date, long Id)? Cursor(string s)
    {
        var p = s.Split('-');
        // Accepts only a cursor with exactly one dash. The date is reshaped to yyyy-MM-dd before
        // it is handed to AgentEntries.
        return p.Length == 2 && DateTime.TryParseExact(p[0], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d) && long.TryParse(p[1], out long id) ? (Day(d), id) : null;
    }

    /// <summary>PC에서 공유 패드를 켜고 끈다.
    /// <para>로컬 허용 블록(`/m/pc/agent`)에 묻고, 켜짐 여부가 바뀌었거나 새 키가 나오면 설정을 저장한 뒤 중계 연결을 다시 맞춘다.</para></summary>
    public static async Task<AgentState> CallAsync(AppDb db, string action, long id = 0, string name = "") // localonly-ok: 로컬 허용 블록(`/m/pc/agent`)으로 간다
    {
        using var doc = await PhoneLink.PostAsync(db, "/m/pc/agent", new { action, id, name }, timeoutSec: 20);
        var state = AgentState.From(doc.RootElement);
        // 서버가 정본이다: 허용되지 않았으면 꺼진 것으로 본다
        bool on = state.Allowed && (state.Keys.Count > 0 || state.Linking);
        // The setting is written only when the on state differs from the stored one or a new key
        // arrives. The relay is re-applied after the write, so it sees the new value.
        if (on != (db.GetSetting(EnabledKey, "") == "1") || state.NewKey.Length > 0)
        {
            db.SaveSetting(EnabledKey, on ? "1" : "0");
            // If re-applying fails, the saved setting stays as written, and the state comes back
            // with a note asking to restart.
            try { await RelayLink.ApplyAsync(db); } catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { return state with { Note = "연결 준비를 마치지 못했습니다. 바로장부를 다시 켜 주세요." }; }
        }
        return state;
    }

}
