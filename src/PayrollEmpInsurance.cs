namespace JalvaTec;

/// <summary>
/// Per-employee 4대보험 opt-out, stored in the payroll.ins.{empId} setting.
/// Absent/default means 국민연금, 건강보험 and 고용보험 are all applied.
///
/// PensionBase is an optional 국민연금 기준소득월액 taken from the 공단 notice
/// (고지서/EDI), serialized as pbase. Blank means no fixed base is set.
/// </summary>
internal sealed record PayrollEmpInsurance(
    bool Pension = true,
    bool Health = true,
    bool Employment = true,
    decimal? PensionBase = null)
{
    public static readonly PayrollEmpInsurance Default = new();
    internal const string KeyPrefix = "payroll.ins.";

    public bool IsDefault =>
        Pension && Health && Employment && PensionBase == null;

    public static PayrollEmpInsurance Load(AppDb db, long empId)
    {
        var s = db.GetSetting(KeyPrefix + empId.ToString(System.Globalization.CultureInfo.InvariantCulture), "");
        return Parse(s);
    }

    public static void Save(AppDb db, long empId, PayrollEmpInsurance v)
    {
        // A default value is saved as an empty string, which Parse maps back to Default, so a
        // reset leaves no flags behind.
        db.SaveSetting(KeyPrefix + empId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            v.IsDefault ? "" : v.Serialize());
    }

    public string Serialize()
    {
        var s = $"pen={(Pension ? 1 : 0)};hea={(Health ? 1 : 0)};emp={(Employment ? 1 : 0)}";
        // pbase is written only when positive and with no fractional digits; Parse floors it again
        // on read.
        if (PensionBase is { } b && b > 0)
            s += ";pbase=" + b.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        return s;
    }

    public static PayrollEmpInsurance Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return Default;
        var pen = true; var hea = true; var emp = true;
        decimal? pbase = null;
        foreach (var pair in s.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // The limit of 2 keeps any further '=' inside the value instead of dropping the pair.
            var kv = pair.Split('=', 2);
            if (kv.Length != 2) continue;
            var t = kv[1].Trim();
            switch (kv[0].Trim())
            {
                // Any value other than "0" counts as applied, so an unreadable flag keeps that
                // insurance on.
                case "pen": pen = t != "0"; break;
                case "hea": hea = t != "0"; break;
                case "emp": emp = t != "0"; break;
                // Zero, negative or unparsable bases are ignored, leaving the base unset.
                case "pbase":
                    if (decimal.TryParse(t, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var dv) && dv > 0)
                        pbase = System.Math.Floor(dv);
                    break;
                default: break; // forward-compat, ignore
            }
        }
        return new(pen, hea, emp, pbase);
    }

    /// <summary>Compact summary for an employee row. "모두" when all default;
    /// otherwise the applied set, or "없음" when none applies.</summary>
    public string ShortText
    {
        get
        {
            if (IsDefault) return "모두";
            var parts = new List<string>();
            if (Pension)
                parts.Add(PensionBase is { } b && b > 0
                    ? "연금(" + (b / 10000m).ToString("0.#") + "만)"
                    : "연금");
            if (Health) parts.Add("건강");
            if (Employment) parts.Add("고용");
            return parts.Count == 0 ? "없음" : string.Join("·", parts);
        }
    }

    /// <summary>
    /// Suggests a 기준소득월액 from recorded pay. The reference year is the
    /// previous year from July on, otherwise the year before that. For each month
    /// of that year, this employee's 기본급 + 수당 plus taxable pay items are
    /// summed; months with a zero total are skipped and the rest averaged, then
    /// floored to 천원. Returns null with a reason when no month qualifies.
    /// </summary>
    public static (decimal? Value, string Reason) PensionBaseFromPay(AppDb db, long empId, DateTime month)
    {
        // For example, a month in July 2025 uses 2024, and June 2025 uses 2023.
        var ref2 = month.Month >= 7 ? month.Year - 1 : month.Year - 2;
        var byMonth = new Dictionary<string, decimal>();
        // base pay and allowance in the reference year, summed per month
        foreach (var p in db.GetPayrollsByYear(ref2).Where(p => p.EmployeeId == empId))
            byMonth[p.YearMonth] = byMonth.GetValueOrDefault(p.YearMonth) + p.BasePay + p.Allowance;
        // taxable custom items count toward the 기준소득월액 as well
        foreach (var item in db.GetPayItemsByYear(ref2).Where(i => i.EmployeeId == empId && i.Taxable && i.Amount > 0))
            byMonth[item.YearMonth] = byMonth.GetValueOrDefault(item.YearMonth) + item.Amount;
        // Months keyed by YearMonth with a zero total are dropped, so unpaid months do not pull
        // the average down.
        var qualifying = byMonth.Where(kv => kv.Value > 0).ToList();
        if (qualifying.Count == 0)
            return (null, $"{ref2}년 급여 기록이 바로장부에 없습니다 — 공단 고지서 금액을 넣으세요");
        var total = qualifying.Sum(kv => kv.Value);
        // For example, 8,000,000 over 3 months is 2,666,666.67, floored to 2,666,000.
        var avg = Math.Floor(total / qualifying.Count / 1000) * 1000;
        return (avg, $"{ref2}년 {qualifying.Count}개월 과세 급여 {UiHelpers.Money(total)} ÷ {qualifying.Count} (공단 결정액이 우선)");
    }

    /// <summary>Suffix for an employee's 급여 검증 panel: lists the opted-out
    /// insurances and a set 연금 base; empty when nothing deviates.</summary>
    public string Note
    {
        get
        {
            var off = new List<string>();
            // A base is listed only while pension applies.
            if (!Pension) off.Add("연금 미가입");
            else if (PensionBase is { } b && b > 0) off.Add("연금 기준 " + UiHelpers.Money(b));
            if (!Health) off.Add("건강 미가입");
            if (!Employment) off.Add("고용 미가입");
            return off.Count == 0 ? "" : " (" + string.Join(" · ", off) + ")";
        }
    }
}
