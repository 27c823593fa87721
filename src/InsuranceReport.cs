// 4대사회보험 취득·상실을 "4insure" 등록 화면에 옮겨 적을 묶음.
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// Builds lists of insurance acquisition and loss rows for a "yyyy-MM" month from employee records
/// and stored settings, plus the matching guide text.
/// </summary>
internal static class InsuranceReport
{
    /// <summary>
    /// The id is formatted with the invariant culture so the settings key is the same in any UI
    /// culture.
    /// </summary>
    internal static string MonthlyKey(long id) => "hr.ins.monthly." + id.ToString(CultureInfo.InvariantCulture);
    internal static string LossKey(long id) => "hr.ins.loss." + id.ToString(CultureInfo.InvariantCulture);

    /// 월보수: 따로 넣은 값이 있으면 그 값, 아니면 월급=월급 / 시급=×209 / 일당=×22(월 22일) / 그 밖=0.
    internal static decimal MonthlyPay(AppDb db, Employee e)
    {
        // An override counts only if it parses as an invariant number above zero. Otherwise the
        // pay type decides: an hourly 10,000 gives 2,090,000, a daily 100,000 gives 2,200,000, and
        // an unknown type gives 0.
        if (decimal.TryParse(db.GetSetting(MonthlyKey(e.Id), ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var o) && o > 0) return o;
        return e.PayType switch
        {
            "월급" => e.BasePay,
            "시급" => Math.Round(e.BasePay * 209m),
            "일당" => e.BasePay * 22m,
            _ => 0,
        };
    }

    /// 상실일: 수동 입력 우선, 없으면 퇴사 정산에서 가져옴. 값 없으면 "" → 엑셀은 빈 칸.
    internal static string LossDate(AppDb db, Employee e)
    {
        var v = db.GetSetting(LossKey(e.Id), "");
        // A manual value is accepted only by its length of 10, as in yyyy-MM-dd, and is not
        // parsed; any other length falls through to the severance record.
        if (v.Length == 10) return v;
        // Uses the severance record's "Retire" string only if it strictly parses as yyyy-MM-dd.
        // Malformed JSON is caught and gives "".
        var j = db.GetSetting("hr.severance." + e.Id.ToString(CultureInfo.InvariantCulture), "");
        if (j.Length == 0) return "";
        try
        {
            using var d = JsonDocument.Parse(j);
            if (d.RootElement.ValueKind == JsonValueKind.Object && d.RootElement.TryGetProperty("Retire", out var r)
                && r.ValueKind == JsonValueKind.String && DateTime.TryParseExact(r.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch (JsonException) { }
        return "";
    }

    /// 주민번호 앞 7자리로 나이 계산. 주민번호가 없으면 null.
    internal static int? AgeAt(Employee e, DateTime day)
    {
        // Keeps only the digits of the masked number and pads them to 13 with zeros. At least 7
        // digits, the birth date plus the digit after it, are needed for BirthDate.
        string digits = new(e.RrnMasked.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length < 7 || EmployeeRrn.BirthDate(digits.PadRight(13, '0')) is not { } b) return null;
        // Subtracts one when this year's birthday is still ahead; born in August and measured in
        // May of the year they turn 60, the result is 59.
        return day.Year - b.Year - (day.Date < b.AddYears(day.Year - b.Year) ? 1 : 0);
    }

    /// 대상자 참고 줄: 60세 이상(국민연금 가입 대상 아님)·65세 이상(고용보험 실업급여 제외)·건별 알바·일당(근로내용확인신고).
    private static string AgeNote(Employee e, DateTime day, bool acquire)
    {
        int? age = AgeAt(e, day);
        var withheld = new List<string>();
        if (age == null) withheld.Add("주민번호가 없어 나이 확인 못 함");
        else
        {
            if (age >= 60) withheld.Add($"만 {age}세 — 국민연금 가입 대상 아님(원하면 임의계속가입)");
            if (acquire && age >= 65) withheld.Add("만 65세 이후 새로 고용 — 고용보험은 실업급여 빼고(고용안정·직업능력개발만)");
        }
        if (acquire && e.PayType == "알바(건별)") withheld.Add("건별 알바 — 월 60시간 미만·1개월 미만이면 국민연금·건강보험 제외, 일용이면 고용·산재는 근로내용확인신고");
        if (acquire && e.PayType == "일당") withheld.Add("일당 — 1개월 미만 일용이면 고용·산재는 근로내용확인신고(다음 달 15일)");
        // Returns "" when no note applies.
        return string.Join(" · ", withheld);
    }

    /// 취득 대상: 재직 중이고 입사일이 해당 월. allActive=true면 재직자 전원.
    internal static List<Row> Acquire(AppDb db, string ym, bool allActive, bool fullRrn)
    {
        // 2번째 정렬 키 = 이름(같은 날 입사자는 가나다순).
        var emps = db.GetEmployees(true).Where(e => allActive ? e.IsActive : e.HireDate.StartsWith(ym, StringComparison.Ordinal))
            .OrderBy(e => e.HireDate, StringComparer.Ordinal).ThenBy(e => e.Name, StringComparer.CurrentCulture).ToList();
        // The month match is a plain prefix test on the hire date string. An unparsable hire date
        // uses today for the age check, and acquisitions always carry zero yearly totals and
        // months.
        return emps.Select(e =>
        {
            var hire = DateTime.TryParse(e.HireDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var h) ? h : DateTime.Today;
            return new Row(e.Id, e.Name, PayStatementCalc.Rrn(e, fullRrn), e.HireDate, MonthlyPay(db, e), 0, 0, 0, AgeNote(e, hire, true));
        }).ToList();
    }

    /// 상실 대상: 퇴사자 중 상실일이 해당 월.
    internal static List<Row> Loss(AppDb db, string ym, bool fullRrn)
    {
        var rows = new List<Row>();
        foreach (var e in db.GetEmployees(true).Where(e => !e.IsActive).OrderBy(e => e.Name, StringComparer.CurrentCulture))
        {
            // An empty or malformed loss date still puts the employee in every month's list, with
            // a warning.
            var d = LossDate(db, e);
            // 상실일이 없으면 이달 목록에 넣고, 상실일을 넣으라는 안내를 붙입니다.
            if (d.Length != 10 || d.StartsWith(ym, StringComparison.Ordinal))
            {
                // The year for the pay totals comes from the loss date, or from the first day of
                // the requested month when there is none.
                var dt = d.Length == 10 && DateTime.TryParse(d, CultureInfo.InvariantCulture, DateTimeStyles.None, out var l)
                    ? l : DateTime.ParseExact(ym + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture);
                var cells = YearEndCalc.Cells(db, dt.Year);
                var a = cells.Where(kv => kv.Key.Item1 == e.Id).ToList();
                // Takes the entries whose key's first item is this employee, summing Taxable for
                // the year and the year before; Months counts only entries with Taxable above
                // zero.
                decimal lastYear = YearEndCalc.Cells(db, dt.Year - 1).Where(kv => kv.Key.Item1 == e.Id).Sum(kv => kv.Value.Taxable);
                // Trim removes the leftover " · " when the age note is empty; it trims only spaces
                // and dots, so the leading warning sign stays.
                var note = (d.Length == 10 ? "" : "⚠ 상실일을 넣어 주세요(마지막 근무일의 다음 날) · ") + AgeNote(e, dt, false)
                    + (dt.Month <= 3 ? " · 3월 보수총액 신고 전 퇴사면 전년도 보수총액도 함께" : "");
                rows.Add(new Row(e.Id, e.Name, PayStatementCalc.Rrn(e, fullRrn), d, MonthlyPay(db, e), a.Sum(kv => kv.Value.Taxable), lastYear, a.Count(kv => kv.Value.Taxable > 0), note.Trim(' ', '·')));
            }
        }
        return rows;
    }

    /// 4insure(4대사회보험 정보연계센터) 신고 절차 안내 — 기한·보수 기준·처음 값 고쳐 쓰기.
    internal static string Guide(bool acquire, string ym)
    {
        // First day of the month, plus one month, plus 14 days: for March this gives April 15.
        var due = DateTime.ParseExact(ym + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(1).AddDays(14);
        if (!acquire)
            return $"· 기한: 국민연금·고용보험·산재보험은 그만둔 달의 다음 달 15일({due:yyyy-MM-dd})까지, 건강보험은 상실일부터 14일 안.\n"
                + "· 상실일 = 마지막으로 일한 날의 다음 날. 4대사회보험 정보연계센터 › 사업장 › 자격상실신고에서 사유(자진퇴사·계약만료 등)를 고르고, 올해 보수총액·일한 달 수를 적습니다.\n"
                + "· 실업급여 신청이 걸리면 고용보험 상실 사유(권고사직·계약만료 등)를 정확히 — 이직확인서도 함께 냅니다.";
        return $"· 기한: 국민연금·고용보험·산재보험은 입사한 달의 다음 달 15일({due:yyyy-MM-dd})까지, 건강보험은 입사일부터 14일 안.\n"
            + "· 4대사회보험 정보연계센터(www.4insure.or.kr) › 사업장 › 자격취득신고에서 한 번에 냅니다. 월 보수액은 비과세(식대 등)를 뺀 금액, 처음 값은 고쳐 쓸 수 있어요.\n"
            + "· 주 소정근로시간·계약기간(기간제면 끝나는 달)·직종은 신고 화면에서 선택합니다.";
    }

    /// <summary>
    /// Date holds the hire date for acquisitions and the loss date, possibly "", for losses.
    /// </summary>
    internal sealed record Row(long EmployeeId, string Name, string Rrn, string Date, decimal MonthlyPay, decimal ThisYear, decimal LastYear, int Months, string Note);
}
