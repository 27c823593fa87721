using Microsoft.Data.Sqlite;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalvaTec;

/// <summary>반복 세금계산서(리스): 거래처·금액·날짜·품목을 미리 저장해 두고,
///  날짜가 되면 임시보관함에 「청구」 건을 하나 만든다. 규칙은 settings에 JSON 배열로 저장
///  (키 tax.recurring) — 새 테이블 0. 자동으로 바꾸는 것은 임시보관함의 작성 건 하나뿐이고,
///  금액·날짜 검증 → 홈택스 전송·이메일·상태는 전부 사람의 손으로 들어간다.</summary>
internal sealed record RecurringTaxRule(string Id, string OwnCorp, string BuyerName, string BuyerBizNo,
    long PartnerId, int Day, string ItemText, decimal Supply, string TaxType = "과세", bool Active = true,
    string LastMonth = "", long LastId = 0);

internal static class RecurringTaxInvoices
{
    public const string SettingKey = "tax.recurring";

    public static List<RecurringTaxRule> Load(AppDb db)
    {
        var json = db.GetSetting(SettingKey, "").Trim();
        if (json.Length == 0) return new();
        try
        {
            // Fields missing from the JSON come back null despite the non-nullable types, so they
            // are reset here. Rules without an Id are dropped because Upsert and Remove match on
            // it.
            return (JsonSerializer.Deserialize<List<RecurringTaxRule>>(json) ?? new())
                .Where(r => r != null && !string.IsNullOrEmpty(r.Id))
                .Select(r => r with { OwnCorp = r.OwnCorp ?? "", BuyerName = r.BuyerName ?? "",
                    BuyerBizNo = r.BuyerBizNo ?? "", ItemText = r.ItemText ?? "", TaxType = r.TaxType ?? "과세",
                    LastMonth = r.LastMonth ?? "" }).ToList();
        }
        catch (JsonException) { return new(); }
    }

    public static void Save(AppDb db, IEnumerable<RecurringTaxRule> rules) =>
        db.SaveSetting(SettingKey, JsonSerializer.Serialize(rules.ToList(), JsonOptions));

    public static void Upsert(AppDb db, RecurringTaxRule rule)
    {
        var rules = Load(db);
        var index = rules.FindIndex(r => r.Id == rule.Id);
        if (index >= 0) rules[index] = rule; else rules.Add(rule);
        Save(db, rules);
    }

    public static void Remove(AppDb db, string id) => Save(db, Load(db).Where(r => r.Id != id));

    /// <summary>이달치 품목 문구 — ○를 달로 치환(임대료 월별).</summary>
    public static string ItemFor(RecurringTaxRule rule, DateTime month) =>
        (rule.ItemText.Trim().Length > 0 ? rule.ItemText.Trim() : "○월 임대료").Replace("○", month.Month.ToString());

    /// <summary>이달 발생일 — 말일보다 큰 날은 그달 말일로 내린다.</summary>
    public static DateTime DueDate(RecurringTaxRule rule, DateTime month) =>
        new(month.Year, month.Month, Math.Clamp(rule.Day, 1, DateTime.DaysInMonth(month.Year, month.Month)));

    /// <summary>과세면 부가세=공급가액×10%(원 반올림), 면세·영세면 0 — 규칙 검산이 맞도록.</summary>
    public static decimal TaxOf(RecurringTaxRule rule) =>
        rule.TaxType == "과세" ? Math.Round(rule.Supply * 0.10m, 0) : 0m;

    /// <summary>발생일을 지난 규칙을 찾아, 그 달 청구서를 임시보관함에 만든다(달마다 1건).
    ///  이미 처리한 달(LastMonth)은 건너뛴다.
    ///  runsSharedJobs=false(별도 PC)는 처리하지 않는다.
    ///  반환: 이번에 새로 만든 건의 번호 목록.</summary>
    public static List<long> RunDue(AppDb db, DateTime today, bool runsSharedJobs)
    {
        var created = new List<long>();
        // Other PCs return an empty list so that two machines do not each write a draft for the
        // same month.
        if (!runsSharedJobs) return created;                  // 단일 실행자만
        var rules = Load(db);
        var changed = false;
        var month = today.ToString("yyyy-MM");
        for (var i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            // Only the current month is checked, so a month in which this never ran is not created
            // later. A LastMonth equal to this month means the draft already exists, which keeps
            // each rule to at most one draft per month.
            if (!rule.Active || rule.LastMonth == month || today.Date < DueDate(rule, today)) continue;
            // A Day of 31 falls on 28 February 2025, and a Day of 0 falls on the 1st.
            var due = DueDate(rule, today);
            // Math.Round without a mode rounds halves to even. A supply of 1,234,565 gives a tax
            // of 123,456, not 123,457.
            var tax = TaxOf(rule);
            var item = new TaxInvoiceItem(due.ToString("MMdd"), ItemFor(rule, today), "", "",
                0, 0, rule.Supply, tax, "");
            var invoice = new TaxInvoiceRecord(0, due, "매출", rule.BuyerName.Trim(), rule.BuyerBizNo.Trim(),
                rule.Supply, tax, "작성", "", "", false, false,
                TaxInvoiceItems.ToJson(new List<TaxInvoiceItem> { item }), "청구",
                rule.TaxType is "면세" or "영세" ? rule.TaxType : "과세",
                "", rule.PartnerId, 0, "", "", IssuerProfiles.NormalizeKey(db, rule.OwnCorp), "");
            var id = db.SaveTaxInvoice(invoice);             // 자동 외부행동 0건 — 작성 건 하나만
            created.Add(id);
            // PendingDrafts finds drafts only through LastId. A later month overwrites it, so only
            // the newest draft per rule is tracked.
            rules[i] = rule with { LastMonth = month, LastId = id };
            changed = true;
        }
        if (changed) Save(db, rules);
        return created;
    }

    public static void RunDueQuietly(AppDb db)
    {
        // Only these exception types are swallowed, and any other exception still reaches the
        // caller.
        try { RunDue(db, DateTime.Today, LanConfig.RunsSharedJobs); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or SqliteException or JsonException)
        { /* 반복 청구는 부가 기능 */ }
    }

    /// <summary>리스가 만든 작성중 건(임시보관함에서 아직 「작성」 상태인 것).</summary>
    public static List<TaxInvoiceRecord> PendingDrafts(AppDb db)
    {
        var ids = Load(db).Where(r => r.LastId > 0).Select(r => r.LastId).ToHashSet();
        if (ids.Count == 0) return new();
        // Drafts dated before two years ago or after one year ahead are not listed.
        return db.GetTaxInvoices(DateTime.Today.AddYears(-2), DateTime.Today.AddYears(1))
            .Where(x => ids.Contains(x.Id) && x.Status == "작성").ToList();
    }

    /// <summary>업무상황판 안내줄 — 가장 이른 작성 건 하나로.</summary>
    public static (string Label, string Detail)? Alert(AppDb db)
    {
        var pending = PendingDrafts(db);
        if (pending.Count == 0) return null;
        var first = pending.OrderBy(x => x.IssueDate).First();
        return ("🧾 임대료 세금계산서 작성됨 — 확인 후 발급",
            $"매달 자동 작성 {pending.Count}건이 임시보관함에 있습니다 ({first.PartnerName} {UiHelpers.Money(first.SupplyAmount + first.TaxAmount)}원{(pending.Count > 1 ? " 외" : "")}). 눌러서 확인하고 종이·전자로 발급하세요.");
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
