// 급여 기준표 — 연도별 4대보험 요율·최저임금과 국세청 근로소득 간이세액표. 이 설치의 서버에서 받아
// 설정 표(SettingKey)에 두므로, 급여 계산은 네트워크 없이 한다.
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec;

internal static class PayrollTables
{
    internal const string SettingKey = "payroll.tables";

    /// <summary>한 해의 4대보험 요율(%)과 국민연금 기준소득월액 상·하한(원). H2는 7월부터의 상·하한.</summary>
    internal sealed record Insurance(int Year, decimal PensionTotal, decimal PensionLowerH1, decimal PensionUpperH1,
        decimal? PensionLowerH2, decimal? PensionUpperH2, decimal HealthTotal, decimal LtcIncomeRate, decimal EmpWorker,
        decimal StabLt150, decimal StabPriority, decimal StabLt1000, decimal StabGe1000);

    /// <summary>한 해의 최저임금 시간급. Fixed는 고시로 확정된 값인지.</summary>
    internal sealed record MinWage(int Year, decimal Hourly, bool Fixed)
    {
        /// <summary>주 40시간 기준 월 환산액(209시간).</summary>
        public decimal Monthly => Hourly * PayrollCalc.MonthlyHours;
    }

    /// <summary>간이세액표 한 줄 — 월급여 From 이상 To 미만, 공제대상가족 1~11명의 소득세.</summary>
    internal sealed record TaxRow(decimal From, decimal To, decimal[] Tax);

    /// <summary>Effective 날부터 쓰는 간이세액표.</summary>
    internal sealed record TaxTable(DateTime Effective, IReadOnlyList<TaxRow> Rows);

    /// <summary>서버가 보낸 안내 — 적용 기간(yyyy-MM)과 대상 사업장 구간(비면 모두).</summary>
    internal sealed record NoticeItem(string From, string To, string[] Sizes, string Text);

    private sealed record Data(List<Insurance> Insurance, List<MinWage> MinWage, List<TaxTable> Tax, List<NoticeItem> Notices, DateTime Fetched);

    private static readonly object Gate = new();
    private static Data _data = new([], [], [], [], DateTime.MinValue);

    // The table above 10,000,000 won a month is a formula the program does not carry.
    private const decimal TableTop = 10_000_000m;

    /// <summary>첫 화면용 — 저장해 둔 표만 읽는다(네트워크 없음). 깨진 값이면 가진 표를 그대로 둔다.</summary>
    public static void Load(AppDb db)
    {
        try { Apply(db.GetSetting(SettingKey, "")); }
        catch (JsonException) { }
        catch (FormatException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// 서버에서 받아 저장한다. 새 표가 들어오면 true. 하루 한 번까지이고(force 제외), 라이선스 키나 설치 비밀값이
    /// 있는 설치만 받는다.
    /// </summary>
    public static async Task<bool> RefreshAsync(AppDb db, bool force = false)
    {
        Data held;
        lock (Gate) held = _data;
        if (!force && DateTime.Now - held.Fetched < TimeSpan.FromDays(1) && held.Insurance.Count > 0) return false;
        if (string.IsNullOrWhiteSpace(db.GetSetting("license.key", "")) && CentralPublisher.InstallSecret(db).Length == 0)
            return false;
        try
        {
            int year = DateTime.Today.Year;
            using var doc = await PhoneLink.PostAsync(db, "/pt/payroll-tables", new { years = new[] { year - 1, year, year + 1 } }, 20);
            var normalized = Normalize(doc.RootElement, DateTime.Now);
            if (normalized == null) return false;
            db.SaveSetting(SettingKey, normalized);
            Apply(normalized);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or FormatException)
        { return false; }      // offline or an older server: keep what is held
    }

    /// <summary>받는 시점을 기다리지 않는 새로 고침.</summary>
    public static void RefreshSoon(AppDb db) => Task.Run(() => RefreshAsync(db));

    /// <summary>
    /// 응답을 검사해 저장 형식으로 다시 쓴다 — 요율이 하나도 없으면 null(가진 표를 지키게). 간이세액표는 줄마다
    /// 11칸이 다 있어야 쓴다.
    /// </summary>
    internal static string? Normalize(JsonElement root, DateTime now)
    {
        var data = Parse(root) with { Fetched = now };
        if (data.Insurance.Count == 0) return null;
        return JsonSerializer.Serialize(new
        {
            fetched = now.ToString("s", CultureInfo.InvariantCulture),
            insurance = data.Insurance.Select(i => new
            {
                year = i.Year, pension_total = i.PensionTotal, pension_lower_h1 = i.PensionLowerH1, pension_upper_h1 = i.PensionUpperH1,
                pension_lower_h2 = i.PensionLowerH2, pension_upper_h2 = i.PensionUpperH2, health_total = i.HealthTotal,
                ltc_income_rate = i.LtcIncomeRate, emp_worker = i.EmpWorker, stab_lt150 = i.StabLt150, stab_priority = i.StabPriority,
                stab_lt1000 = i.StabLt1000, stab_ge1000 = i.StabGe1000,
            }),
            min_wage = data.MinWage.Select(m => new { year = m.Year, hourly = m.Hourly, @fixed = m.Fixed }),
            tax = data.Tax.Select(t => new
            {
                effective = t.Effective.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                rows = t.Rows.Select(r => new object[] { r.From, r.To, r.Tax }),
            }),
            notices = data.Notices.Select(n => new { from = n.From, to = n.To, sizes = n.Sizes, text = n.Text }),
        }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    internal static void Apply(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        using var doc = JsonDocument.Parse(json);
        var data = Parse(doc.RootElement);
        var fetched = doc.RootElement.TryGetProperty("fetched", out var f) && DateTime.TryParse(f.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at : DateTime.MinValue;
        lock (Gate) _data = data with { Fetched = fetched };
    }

    private static Data Parse(JsonElement root)
    {
        static decimal D(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
        static decimal? N(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
        static IEnumerable<JsonElement> Arr(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];

        var insurance = Arr(root, "insurance")
            .Select(i => new Insurance((int)D(i, "year"), D(i, "pension_total"), D(i, "pension_lower_h1"), D(i, "pension_upper_h1"),
                N(i, "pension_lower_h2"), N(i, "pension_upper_h2"), D(i, "health_total"), D(i, "ltc_income_rate"), D(i, "emp_worker"),
                D(i, "stab_lt150"), D(i, "stab_priority"), D(i, "stab_lt1000"), D(i, "stab_ge1000")))
            // A year without pension and health rates is no usable table.
            .Where(i => i.Year > 2000 && i.PensionTotal > 0 && i.HealthTotal > 0)
            .GroupBy(i => i.Year).Select(g => g.Last()).OrderBy(i => i.Year).ToList();
        var minWage = Arr(root, "min_wage")
            .Select(m => new MinWage((int)D(m, "year"), D(m, "hourly"), m.TryGetProperty("fixed", out var fx) && fx.ValueKind == JsonValueKind.True))
            .Where(m => m.Year > 2000 && m.Hourly > 0)
            .GroupBy(m => m.Year).Select(g => g.Last()).OrderBy(m => m.Year).ToList();
        var tax = new List<TaxTable>();
        foreach (var t in Arr(root, "tax"))
        {
            if (!DateTime.TryParseExact(t.TryGetProperty("effective", out var ev) ? ev.GetString() : "", "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var effective)) continue;
            var rows = new List<TaxRow>();
            foreach (var r in Arr(t, "rows"))
            {
                if (r.ValueKind != JsonValueKind.Array || r.GetArrayLength() != 3) continue;
                var cols = r[2].ValueKind == JsonValueKind.Array ? r[2].EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Number).Select(c => c.GetDecimal()).ToArray() : [];
                if (r[0].ValueKind != JsonValueKind.Number || r[1].ValueKind != JsonValueKind.Number || cols.Length != 11) continue;
                rows.Add(new TaxRow(r[0].GetDecimal(), r[1].GetDecimal(), cols));
            }
            if (rows.Count > 0) tax.Add(new TaxTable(effective, rows.OrderBy(r => r.From).ToList()));
        }
        var notices = Arr(root, "notices")
            .Select(n => new NoticeItem(
                n.TryGetProperty("from", out var a) ? a.GetString() ?? "" : "",
                n.TryGetProperty("to", out var b) ? b.GetString() ?? "" : "",
                Arr(n, "sizes").Select(s => s.GetString() ?? "").ToArray(),
                n.TryGetProperty("text", out var x) ? (x.GetString() ?? "").Trim() : ""))
            .Where(n => n.Text.Length > 0).ToList();
        return new Data(insurance, minWage, tax.OrderBy(t => t.Effective).ToList(), notices, DateTime.MinValue);
    }

    /// <summary>그 해 요율. 없으면 가진 가장 가까운 지난해 요율(exact=false), 그것도 없으면 null.</summary>
    public static Insurance? InsuranceFor(int year, out bool exact)
    {
        Data d;
        lock (Gate) d = _data;
        var hit = d.Insurance.LastOrDefault(i => i.Year <= year);
        exact = hit?.Year == year;
        return hit;
    }

    /// <summary>그 해 최저임금. 없으면 가진 가장 가까운 지난해 값. fixedYear는 그 해 값이 고시로 확정돼 있을 때만 true.</summary>
    public static MinWage? MinWageFor(int year, out bool fixedYear)
    {
        Data d;
        lock (Gate) d = _data;
        var hit = d.MinWage.LastOrDefault(m => m.Year <= year);
        fixedYear = hit is { Fixed: true } && hit.Year == year;
        return hit;
    }

    /// <summary>그 달에 쓰는 간이세액표(시행일이 그 달 말일까지인 것 중 가장 새것). exact는 그 해에 시행된 표인지.</summary>
    public static TaxTable? TaxFor(DateTime month, out bool exact)
    {
        Data d;
        lock (Gate) d = _data;
        var end = new DateTime(month.Year, month.Month, 1).AddMonths(1);
        var hit = d.Tax.LastOrDefault(t => t.Effective < end);
        exact = hit?.Effective.Year == month.Year;
        return hit;
    }

    /// <summary>
    /// 간이세액표의 소득세 — 월급여(비과세 제외)가 든 줄의 공제대상가족 칸(1~11명, 넘으면 11명). 표 아래(첫 줄 미만)는 0,
    /// 월 1천만 원 이상은 표 밖이라 null.
    /// </summary>
    public static decimal? IncomeTax(TaxTable table, decimal taxable, int family)
    {
        if (taxable >= TableTop) return null;
        if (table.Rows.Count == 0 || taxable < table.Rows[0].From) return 0m;
        var row = table.Rows.LastOrDefault(r => r.From <= taxable && taxable < r.To);
        if (row is null) return taxable >= table.Rows[^1].To ? null : 0m;
        return row.Tax[Math.Clamp(family, 1, 11) - 1];
    }

    /// <summary>
    /// 급여 화면 위 안내 — 그 달에 쓰는 표가 그 해 것이 아니거나 없을 때, 서버 안내 중 그 달·사업장 구간에 맞는 것.
    /// 여러 건은 " · "로 잇는다. 없으면 "".
    /// </summary>
    public static string Notice(int year, DateTime month, PayrollCalc.BizSize size)
    {
        var parts = new List<string>();
        var ins = InsuranceFor(year, out var insExact);
        if (ins is null) parts.Add("4대보험 요율을 아직 받지 못해 공제는 직접 입력해야 합니다");
        else if (!insExact) parts.Add($"{year}년 4대보험 요율을 아직 받지 못해 {ins.Year}년 요율로 계산합니다");
        var tax = TaxFor(month, out _);
        if (tax is null) parts.Add("간이세액표를 아직 받지 못해 소득세는 직접 입력해야 합니다");
        var mw = MinWageFor(year, out _);
        if (mw is not null && mw.Year != year) parts.Add($"{year}년 최저임금을 아직 받지 못해 {mw.Year}년 기준({mw.Hourly:#,##0}원)으로 확인합니다");
        Data d;
        lock (Gate) d = _data;
        var ym = month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        foreach (var n in d.Notices)
            if ((n.From.Length == 0 || string.CompareOrdinal(n.From, ym) <= 0) && (n.To.Length == 0 || string.CompareOrdinal(ym, n.To) <= 0)
                && (n.Sizes.Length == 0 || n.Sizes.Contains(size.ToString())))
                parts.Add(n.Text);
        return string.Join(" · ", parts);
    }
}
