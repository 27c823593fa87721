/*
 * Turns withholding rows from WithholdingCalc.Build into lines for the simple (A01), daily (A03)
 * and retirement (A22) pay statements, and describes when each statement is due. Build filters the
 * rows by income code and then shapes them by kind: simple rows are merged per employee with a
 * derived work span, daily rows stay one line each, and retirement rows take their exit date from
 * the memo of the matching pay item. Due and Build both take periods as "yyyy-MM" month strings
 * and expand them to first and last days themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

// ══════════════════════════════════════════════════════════════════════════
// 지급명세서(간이·일용·퇴직) 작성용 줄 계산
// ══════════════════════════════════════════════════════════════════════════
/// <summary>
/// 원천징수 내역에서 간이(A01)·일용(A03)·퇴직(A22) 지급명세서에 들어갈 줄을 만들고
/// 제출기한을 설명문으로 알려 줌.
/// </summary>
static class PayStatementCalc
{
    /// <summary>
    /// Each kind selects both the income code Build filters on and the deadline rule Due applies.
    /// </summary>
    internal enum Kind { Simple, Daily, Retire }

    /// <summary>지급명세서 제출기한 설명문(기한이 휴일이면 다음 영업일).</summary>
    internal static string Due(Kind kind, string from, string to)
    {
        // Gives the last day of the month after `to`: the first of `to`, plus two months, minus
        // one day, so a June `to` gives the end of July.
        var last = DateTime.ParseExact(to + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                           .AddMonths(2).AddDays(-1);
        // Retire ignores `last` and uses March 10 of the year after the year in the first four
        // characters of `to`.
        var (d, label) = kind switch
        {
            Kind.Simple => (last, "지급한 달·반기의 다음 달 말일"),
            Kind.Daily => (last, "지급한 달의 다음 달 말일"),
            _ => (new DateTime(int.Parse(to[..4], System.Globalization.CultureInfo.InvariantCulture) + 1, 3, 10),
                 "지급한 해의 다음 해 3월 10일"),
        };
        // The holiday remark is added only when NextBusinessDay actually moved the date.
        var nb = TaxInvoiceRules.NextBusinessDay(d);
        return $"{nb:yyyy-MM-dd}까지({label}" + (nb != d ? " — 휴일이라 다음 영업일" : "") + ")";
    }

    /// <summary>
    /// The full number is returned only when requested, the protected value is non-empty and Reveal
    /// gives non-null; otherwise the masked form, then a placeholder, is used. A null employee
    /// gives "".
    /// </summary>
    internal static string Rrn(Employee? e, bool full)
    {
        if (e is null) return "";
        if (full && e.RrnProtected.Length > 0) { var x = EmployeeRrn.Reveal(e.RrnProtected); if (x is not null) return x; }
        return e.RrnMasked.Length > 0 ? e.RrnMasked : "(주민번호 없음)";
    }

    internal sealed record Line(long EmployeeId, string Name, string Rrn, string Period, string WorkFrom, string WorkTo,
                                decimal Days, decimal Taxable, decimal NonTaxable, decimal IncomeTax, decimal LocalTax, string Note);

    internal static List<Line> Build(AppDb db, Kind kind, string from, string to, bool fullRrn)
    {
        // Keyed by Id so row employee ids can be looked up; ToDictionary throws if two employees
        // share an Id.
        var emps = db.GetEmployees(true).ToDictionary(e => e.Id);
        // Ids missing from the dictionary get a deleted-employee label instead of failing.
        string N(long id) => emps.TryGetValue(id, out var e) ? e.Name : "(삭제된 직원)";
        var rows = WithholdingCalc.Build(db, from, to).Rows;
        // pFrom is the first day of the `from` month and pTo the last day of the `to` month; they
        // bound simple work spans.
        var pFrom = DateTime.ParseExact(from + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var pTo = DateTime.ParseExact(to + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).AddMonths(1).AddDays(-1);
        switch (kind)
        {
            case Kind.Simple:
            {
                // 근무 시작 = 입사일(기간 전 입사면 기간 첫날), 근무 끝 = 기간 말일(퇴사자면 마지막 급여 달 말일)
                Line Mk(IGrouping<long, WithholdingCalc.Row> g)
                {
                    var e = emps.GetValueOrDefault(g.Key);
                    DateTime start = e != null && DateTime.TryParse(e.HireDate, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var h) ? h : pFrom;
                    // A hire date before the period is clamped to the period start; a missing
                    // employee or an unparsable hire date already fell back to pFrom.
                    start = start > pFrom ? start : pFrom;
                    // 가장 늦은 급여 달의 말일
                    var lastM = DateTime.ParseExact(g.Max(r => r.Ym) + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).AddMonths(1).AddDays(-1);
                    // The end moves earlier only for an inactive employee whose last pay month
                    // ends before pTo, e.g. a January–June period with last pay in April ends in
                    // April.
                    DateTime end = e != null && !e.IsActive && lastM < pTo ? lastM : pTo;
                    return new Line(g.Key, N(g.Key), Rrn(e, fullRrn),
                        from == to ? from : from + "~" + to, start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"),
                        0m, g.Sum(r => r.Taxable), g.Sum(r => r.NonTaxable), g.Sum(r => r.IncomeTax), g.Sum(r => r.LocalTax),
                        (e is not null && !e.IsActive ? "퇴사 — 근무 끝은 마지막 급여 달로 둠(실제 퇴사일로 수정하세요) · " : "") + "인정상여 0");
                }
                // Gives one line per employee, summing all A01 rows across months; Days stays 0
                // here.
                return rows.Where(r => r.Code == "A01").GroupBy(r => r.EmployeeId).Select(Mk).OrderBy(l => l.Name, StringComparer.CurrentCulture).ToList();
            }
            case Kind.Daily:
                // Rows are not merged, so a worker paid in three months yields three lines; a zero
                // day count gets a warning note.
                return rows.Where(r => r.Code == "A03").OrderBy(r => r.Name, StringComparer.CurrentCulture).ThenBy(r => r.Ym)
                    .Select(r => new Line(r.EmployeeId, r.Name, Rrn(emps.GetValueOrDefault(r.EmployeeId), fullRrn),
                        r.Ym, "", "", r.Days, r.Taxable, r.NonTaxable, r.IncomeTax, r.LocalTax,
                        (r.Days == 0m ? "⚠ 일한 날수를 몰라요 — 직접 입력하세요 · " : "") + r.Note)).ToList();
            default: // 퇴직 — 퇴직일은 급여 항목 메모의 「퇴직일 yyyy-MM-dd」에서 읽음
                return rows.Where(r => r.Code == "A22").Select(r =>
                {
                    var e = emps.GetValueOrDefault(r.EmployeeId);
                    // 근무 끝 = 퇴직일 전날
                    var memo = db.GetPayItems(r.Ym).FirstOrDefault(i => i.Id == r.PayItemId)?.Memo ?? "";
                    var m = System.Text.RegularExpressions.Regex.Match(memo, @"퇴직일\s*(\d{4}-\d{2}-\d{2})");
                    var rt = m.Success ? m.Groups[1].Value : "";
                    var exit = DateTime.TryParse(rt, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var rd) ? rd.AddDays(-1).ToString("yyyy-MM-dd") : "";
                    // The period column carries the pay date, and the non-taxable amount is forced
                    // to 0.
                    return new Line(r.EmployeeId, r.Name, Rrn(e, fullRrn), r.PayDate, e?.HireDate ?? "", exit,
                        0m, r.Taxable, 0m, r.IncomeTax, r.LocalTax,
                        rt.Length == 0 ? "⚠ 퇴직일을 몰라요(퇴직금 계산에서 기록하면 들어갑니다)"
                        : "IRP로 보냈으면 '연금계좌 입금' 칸에 적고 세금 0");
                }).ToList();
        }
    }
}
