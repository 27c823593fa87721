/*
 * Turns stored payroll into the figures for a monthly withholding-tax report: per-payment rows
 * under codes A01, A03 or A22, boxes that sum those rows, and notes. Build reads each year from
 * one before the start year to the end year and takes YearEndCalc.Cells lines keyed by employee
 * and accrual month. It pairs each line with its payroll record and pay items so salary can be
 * placed in the month it was actually paid. DailyTax and DailyTaxOf work out day-worker tax,
 * BuildBox totals rows, and Text renders a finished Report as plain lines.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 이 프로그램에 쌓인 기록으로 '원천징수이행상황신고'에 옮길 칸을 만든다 — 급여대장이 EmployeeId,
/// YearMonth 그대로라 연말정산 자료(YearEndCalc.Cells)를 읽어 쓴다. 원천세는 지급한 달마다 따로 내는 것이라
/// 같은 연도라도 행을 지급월 단위로 나눈다.
/// </summary>
internal static class WithholdingCalc
{
    /// <summary>
    /// DailyTaxOf takes only the part of a day's pay above DailyFree and multiplies it by
    /// DailyRate.
    /// </summary>
    internal const decimal DailyFree = 150000m;
    internal const decimal DailyRate = 0.027m;

    /// <summary>
    /// Settings key for a per-employee override of the day-worker flag that IsDaily reads.
    /// </summary>
    internal static string DailyKey(long employeeId)
        => "hr.daily." + employeeId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A stored "1" forces day-worker treatment and "0" forbids it; any other value, including
    /// none, falls back to the employee's PayType.
    /// </summary>
    internal static bool IsDaily(AppDb db, Employee e)
    {
        return db.GetSetting(DailyKey(e.Id), "") switch
        {
            "1" => true,
            "0" => false,
            _ => e.PayType is "일당" or "알바(건별)",
        };
    }

    /// <summary>
    /// from and to are "yyyy-MM" strings; to must also parse as a date once "-10" is appended, or
    /// the deadline step throws.
    /// </summary>
    internal static Report Build(AppDb db, string from, string to)
    {
        // Employees missing from this dictionary get a placeholder name and are never treated as
        // day workers.
        var emps = db.GetEmployees(true).ToDictionary(e => e.Id);
        // Ordinal comparison is enough because zero-padded "yyyy-MM" strings sort in date order;
        // both ends are inclusive.
        bool InRange(string ym) => string.CompareOrdinal(ym, from) >= 0 && string.CompareOrdinal(ym, to) <= 0;

        var rows = new List<Row>();
        // 귀속월과 지급월(PayrollRecord.PayDate)이 다르면 급여 줄은 지급월로 옮긴다 — 지급이 해를 넘길 수 있어
        // 시작 연도 한 해 전 기록부터 본다.
        for (int year = int.Parse(from[..4], CultureInfo.InvariantCulture) - 1; year <= int.Parse(to[..4], CultureInfo.InvariantCulture); year++)
        {
            // ToDictionary throws if a year holds two payroll records with the same employee and
            // accrual month.
            var recByKey = db.GetPayrollsByYear(year).ToDictionary(p => (p.EmployeeId, p.YearMonth));
            var items = db.GetPayItemsByYear(year);
            foreach (var (key, line) in YearEndCalc.Cells(db, year))
            {
                var (eid, ym) = key;
                PayrollRecord? rec = recByKey.GetValueOrDefault((eid, ym));
                string payDate = rec?.PayDate ?? "";
                // Example: accrual "2024-12" with PayDate "2025-01-05" gives "2025-01"; a missing,
                // short or unparsable PayDate keeps the accrual month.
                string monthKeyOf = payDate.Length >= 7 && DateTime.TryParse(payDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                    ? payDate[..7] : ym;

                var e = emps.GetValueOrDefault(eid);
                string name = e?.Name ?? "(삭제된 직원)";
                // Because daily is false whenever e is null, the e! uses in the day-worker
                // branches always receive an employee.
                bool daily = e is not null && IsDaily(db, e);
                // Severance items are left out here and reported separately as A22 further down.
                var empItems = items.Where(i => i.EmployeeId == eid && i.YearMonth == ym && i.Kind != "퇴직금").ToList();

                // When salary is paid in a different month, it is split: the salary row goes to
                // the pay month and extra pay items stay in the accrual month.
                if (rec is not null && monthKeyOf != ym)
                {
                    // Only BasePay plus Allowance moves, so this row always carries zero
                    // non-taxable pay.
                    decimal pay = rec.BasePay + rec.Allowance;
                    if (InRange(monthKeyOf) && pay > 0)
                    {
                        if (daily)
                        {
                            // An empty item list makes DailyTax divide the whole pay by the day
                            // rate; local tax is 10% of income tax, passed through
                            // PayrollCalc.Floor10.
                            var (gt, gnote, gd) = DailyTax(e!, pay, []);
                            rows.Add(new Row(eid, name, "A03", ym, payDate, pay, 0, gt, PayrollCalc.Floor10(gt * 0.1m), false, gnote, gd, 0, monthKeyOf));
                        }
                        else
                        {
                            // Income and local tax come straight from the Cells line; Estimated
                            // marks months whose deductions were edited by hand.
                            rows.Add(new Row(eid, name, "A01", ym, payDate, pay, 0, line.IncomeTax, line.LocalTax, line.Estimated > 0,
                                line.Estimated > 0 ? "공제를 손으로 수정한 달 — 소득세는 요율로 나눈 추정"
                                : line.Deduction == 0 ? "공제 없음(소득세 0)" : "", 0, 0, monthKeyOf));
                        }
                    }

                    // 같은 귀속월의 추가 지급은 실제 지급일 기준으로 귀속월 범위에서 따로 센다.
                    var pays = empItems.Where(i => i.Amount > 0).ToList();
                    // Taxable and non-taxable extra pay are summed separately so the row can show
                    // both.
                    decimal taxable = pays.Where(i => i.Taxable).Sum(i => i.Amount);
                    decimal nonTax = pays.Where(i => !i.Taxable).Sum(i => i.Amount);
                    if (InRange(ym) && (taxable > 0 || nonTax > 0))
                    {
                        if (daily)
                        {
                            var (dt, dnote, dd) = DailyTax(e!, taxable, pays);
                            rows.Add(new Row(eid, name, "A03", ym, string.Join(", ", pays.Select(i => i.PayDate).Distinct()),
                                taxable, nonTax, dt, PayrollCalc.Floor10(dt * 0.1m), false, dnote, dd, 0, ym));
                        }
                        else
                        {
                            // These extra rows carry zero tax because the month's income tax
                            // already sits on the salary row in the pay month.
                            rows.Add(new Row(eid, name, "A01", ym, string.Join(", ", pays.Select(i => i.PayDate).Distinct()),
                                taxable, nonTax, 0, 0, false,
                                "추가 지급 — 실제 지급일 기준(같은 달 급여는 " + monthKeyOf + "에 지급, 소득세는 급여 줄에)",
                                0, 0, ym));
                        }
                    }
                }
                else if (InRange(monthKeyOf))
                {
                    // With no record, or with pay in the accrual month itself, monthKeyOf equals
                    // ym and the whole line is reported once.
                    if (line.Taxable > 0 || line.NonTaxable > 0)
                    {
                        if (daily)
                        {
                            var (dt, dnote, dd) = DailyTax(e!, line.Taxable, empItems);
                            rows.Add(new Row(eid, name, "A03", ym, payDate, line.Taxable, line.NonTaxable, dt, PayrollCalc.Floor10(dt * 0.1m), false, dnote, dd, 0, monthKeyOf));
                        }
                        else
                        {
                            rows.Add(new Row(eid, name, "A01", ym, payDate, line.Taxable, line.NonTaxable, line.IncomeTax, line.LocalTax, line.Estimated > 0,
                                line.Estimated > 0 ? "공제를 손으로 수정한 달 — 소득세는 요율로 나눈 추정"
                                : line.Deduction == 0 ? "공제 없음(소득세 0)" : "", 0, 0, monthKeyOf));
                        }
                    }
                }

                // 퇴직금은 귀속월 기준으로, 메모에 적힌 세금을 읽어 A22 줄로 넣는다.
                if (InRange(ym))
                {
                    // Each severance item becomes its own row, and only this row type keeps the
                    // PayItemId.
                    foreach (var it in items.Where(i => i.EmployeeId == eid && i.YearMonth == ym && i.Kind == "퇴직금"))
                    {
                        // Either tax reads as 0 when the memo lacks that label, which switches the
                        // note to the missing-tax message.
                        decimal tax = MemoMoney(it.Memo, "퇴직소득세"), localTax = MemoMoney(it.Memo, "지방소득세");
                        rows.Add(new Row(eid, name, "A22", ym, it.PayDate, it.Amount, 0m, tax, localTax, false,
                            tax == 0 && localTax == 0 ? "메모에 세금 없음 — 퇴직금 계산에서 기록하면 들어갑니다" : "퇴직금 계산에서 기록한 세금",
                            0, it.Id, ym));
                    }
                }
            }
        }
        // Rows are ordered by code, then name, accrual month and pay date.
        rows = rows.OrderBy(r => r.Code).ThenBy(r => r.Name, StringComparer.CurrentCulture).ThenBy(r => r.Ym).ThenBy(r => r.PayDate, StringComparer.Ordinal).ToList();

        bool isRange = from != to;
        var earnText = rows.Where(r => r.Code == "A01").ToList();   // 간이세액(근로소득 A01)
        var dailyText = rows.Where(r => r.Code == "A03").ToList();  // 일용근로(A03)
        var b1a = BuildBox("A01", "근로소득 · 간이세액", earnText);
        var b1b = BuildBox("A03", "근로소득 · 일용근로", dailyText);
        if (isRange)
        {
            // For a range, A01 people counts only employees with taxable pay in the final month;
            // A03 adds distinct people per pay month, so someone paid in both 2025-01 and 2025-02
            // counts twice.
            b1a = b1a with { People = earnText.Where(r => r.PayYm == to && r.Taxable > 0).Select(r => r.EmployeeId).Distinct().Count() };
            b1b = b1b with { People = dailyText.Where(r => r.Taxable > 0).GroupBy(r => r.PayYm).Sum(g => g.Select(r => r.EmployeeId).Distinct().Count()) };
        }
        // A10 sums both row groups but takes its people count by adding the A01 and A03 counts
        // rather than counting again.
        var b1 = BuildBox("A10", "근로소득 · 가감계", rows.Where(r => r.Code == "A01" || r.Code == "A03")) with { People = b1a.People + b1b.People };
        var b3a = BuildBox("A22", "퇴직소득 · 그 외", rows.Where(r => r.Code == "A22"));
        // A20 repeats A22's totals under its own code and label.
        var b3b = b3a with { Code = "A20", Label = "퇴직소득 · 가감계" };
        // A99 totals every row, with people taken from A10 plus A20.
        var b4 = BuildBox("A99", "총합계", rows) with { People = b1.People + b3b.People };

        var notes = new List<string>();
        // Example: to "2025-06" gives 2025-06-10, plus one month 2025-07-10, then handed to
        // TaxInvoiceRules.NextBusinessDay.
        var due = DateTime.ParseExact($"{to}-10", "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var deadline = TaxInvoiceRules.NextBusinessDay(due.AddMonths(1));
        notes.Add($"신고·납부 기한: {deadline:yyyy-MM-dd}까지(지급한 달의 다음 달 10일, 반기 납부 승인을 받았으면 7월 10일·1월 10일 — 휴일이면 다음 영업일). 소득세가 0원이어도 지급한 것이 있으면 신고합니다.");
        decimal exTax = rows.Where(r => r.Code is "A01" or "A03").Sum(r => r.NonTaxable);
        if (exTax > 0) notes.Add($"⚠ 비과세 {UiHelpers.Money(exTax)}원은 총지급액에서 뺐습니다. 비과세 중 신고서 총지급액에 넣어야 하는 것(국외근로 등)이 있을 수 있습니다 — 회계사무실·홈택스에서 확인하세요.");
        notes.Add("홈택스: 세금신고 › 원천세 신고 › 정기신고(일반) — 귀속연월·지급연월을 고르고 아래 칸(코드)에 인원·총지급액·소득세를 옮겨 적습니다.");
        notes.Add($"지방소득세(특별징수) {UiHelpers.Money(b4.LocalTax)}원은 위택스에서 같은 기한에 따로 신고·납부합니다(홈택스 신고 뒤 '지방소득세 신고 바로가기').");
        if (rows.Any(r => r.Estimated)) notes.Add("⚠ 공제를 손으로 수정한 달이 있어 소득세를 요율로 나눈 추정이 섞여 있습니다 — 실제로 뗀 소득세와 맞는지 확인하세요.");
        if (rows.Any(r => r.Code == "A03")) notes.Add("일용근로(A03)는 하루 15만 원까지 세금이 없고, 일용근로소득 지급명세서는 지급한 달의 다음 달 말일까지 따로 냅니다.");
        if (rows.Any(r => r.Code == "A22")) notes.Add("퇴직금을 IRP 계좌로 보냈으면 A21(연금계좌, 세금 0)로 적고 퇴직소득세를 떼지 않습니다 — 회계사무실과 확인하세요.");
        // Leavers are A01 employees still in the dictionary whose IsActive is false.
        var leavers = rows.Where(IsLeaver).Select(r => r.Name).Distinct().ToList();
        if (leavers.Count > 0) notes.Add($"퇴사한 직원({string.Join(", ", leavers)})은 퇴사한 달 급여를 줄 때 중도퇴사 연말정산(A02)을 합니다 — 회계사무실에 퇴사일을 알려 주세요.");
        notes.Add("근로소득 간이지급명세서도 따로 냅니다(반기 또는 매월 — 그해 제출 주기는 홈택스·회계사무실 안내 확인). 이 자료는 참고용이며 최종 신고 숫자는 회계사무실·홈택스가 기준입니다.");

        return new Report(from, to, [b1a, b1b, b1, b3a, b3b, b4], rows, notes);

        bool IsLeaver(Row r)
            => r.Code == "A01" && emps.TryGetValue(r.EmployeeId, out var emp) && !emp.IsActive;
    }

    /// <summary>일용근로 줄 세액 — 일수·단가가 적힌 과세 지급 항목은 그 단가로, 나머지 과세 금액은 일당으로 나눈 일수로 계산한다.</summary>
    internal static (decimal tax, string note, decimal days) DailyTax(Employee e, decimal taxable, List<PayItem> items)
    {
        // Items with both a quantity and a unit price are taxed per item at their own day rate.
        var days = items.Where(i => i.Taxable && i.Quantity > 0 && i.UnitPrice > 0).ToList();
        decimal tax = days.Sum(i => DailyTaxOf(i.UnitPrice, i.Quantity));
        decimal qty = days.Sum(i => i.Quantity);
        var remainder = taxable - days.Sum(i => i.Amount);
        string note = days.Count > 0 ? $"추가 지급 일수·단가로 {days.Count}건" : "";
        if (remainder > 0)
        {
            decimal assumed = e.PayType == "일당" && e.BasePay > 0 ? e.BasePay : 0;   // "시간"은 qty가 시간이라 일당에 곱하면 안 맞는다
            if (assumed > 0)
            {
                // Example: remainder 400,000 and BasePay 200,000 give d = 2.0; a negative or zero
                // remainder is skipped.
                decimal d = Math.Round(remainder / assumed, 1);
                tax += DailyTaxOf(assumed, d);
                qty += d;
                note = (note.Length > 0 ? note + " + " : "") + $"일당 {UiHelpers.Money(assumed)} × {d:0.#}일로 나눔";
            }
            else note = (note.Length > 0 ? note + " + " : "") + "일당을 몰라 세금 0으로 봄(하루 15만 원 넘으면 확인)";
        }
        // days returns the summed quantities plus any estimated days, shown as Days on the row.
        return (tax, note, qty);
    }

    /// <summary>
    /// Reads the first number after the label, allowing spaces and commas: "퇴직소득세 1,234,000" gives
    /// 1234000, and a null memo or no match gives 0.
    /// </summary>
    private static decimal MemoMoney(string memo, string label)
    {
        var m = Regex.Match(memo ?? "", Regex.Escape(label) + @"\s*([\d,]+)");
        return m.Success && decimal.TryParse(m.Groups[1].Value.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// Boxes with nobody in them are dropped except A10 and A99, which always print so the totals
    /// appear.
    /// </summary>
    internal static string Text(Report r, string company)
    {
        var lines = new List<string>
        {
            $"원천징수이행상황신고 자료 — {company}",
            r.From == r.To ? $"지급연월 {r.From}" : $"지급연월 {r.From} ~ {r.To}(반기)",
            "",
            "[신고서 칸] 코드 · 구분 · 인원 · 총지급액 · 소득세 (지방소득세)",
        };
        lines.AddRange(r.Boxes.Where(b => b.People > 0 || b.Code is "A10" or "A99").Select(b =>
            $"{b.Code} {b.Label} · {b.People}명 · {UiHelpers.Money(b.Paid)}원 · {UiHelpers.Money(b.IncomeTax)}원 ({UiHelpers.Money(b.LocalTax)}원)"
            + (b.NonTaxable > 0 ? $" · 뺀 비과세 {UiHelpers.Money(b.NonTaxable)}원" : "")));
        lines.Add("");
        lines.Add("[직원별 근거] 코드 · 직원 · 귀속 · 지급일 · 과세 · 비과세 · 소득세 · 지방소득세 · 메모");
        lines.AddRange(r.Rows.Select(x =>
            $"{x.Code} · {x.Name} · {x.Ym} · {(x.PayDate.Length > 0 ? x.PayDate : "-")} · {UiHelpers.Money(x.Taxable)} · {UiHelpers.Money(x.NonTaxable)} · {UiHelpers.Money(x.IncomeTax)} · {UiHelpers.Money(x.LocalTax)}"
            + (x.Note.Length > 0 ? $" · {x.Note}" : "")));
        lines.Add("");
        lines.AddRange(r.Notes.Select(n => $"· {n}"));
        // Lines are joined with "\n" only, whatever the platform's line ending.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// People is the number of distinct employees with taxable pay above zero; every row still
    /// counts toward the sums.
    /// </summary>
    internal static Box BuildBox(string code, string label, IEnumerable<Row> rs)
    {
        var list = rs.ToList();
        return new Box(code, label,
            list.Where(r => r.Taxable > 0).Select(r => r.EmployeeId).Distinct().Count(),
            list.Sum(r => r.Taxable), list.Sum(r => r.IncomeTax), list.Sum(r => r.LocalTax), list.Sum(r => r.NonTaxable));
    }

    /// <summary>하루 15만 원을 넘는 일당에 요율을 곱한 세액(원 미만 버림) — 1,000원 미만이면 0.</summary>
    internal static decimal DailyTaxOf(decimal perDay, decimal days)
    {
        // Example: 200,000 for 1 day gives floor(50,000 × 0.027) = 1,350 and is kept; 180,000
        // gives 810, which falls under the 1,000 cutoff and becomes 0.
        decimal v = Math.Floor(Math.Max(0, perDay - DailyFree) * DailyRate * days);
        return v >= 1000 ? v : 0;
    }

    /// <summary>
    /// Ym is the accrual month and PayYm the month paid, which range mode uses to count people.
    /// </summary>
    internal sealed record Row(long EmployeeId, string Name, string Code, string Ym, string PayDate, decimal Taxable, decimal NonTaxable,
        decimal IncomeTax, decimal LocalTax, bool Estimated, string Note, decimal Days = 0m, long PayItemId = 0, string PayYm = "");

    /// <summary>
    /// Paid holds only taxable pay; non-taxable pay is kept apart for the note in Text.
    /// </summary>
    internal sealed record Box(string Code, string Label, int People, decimal Paid, decimal IncomeTax, decimal LocalTax, decimal NonTaxable = 0m);

    /// <summary>
    /// Boxes are always built in the order A01, A03, A10, A22, A20, A99.
    /// </summary>
    internal sealed record Report(string From, string To, IReadOnlyList<Box> Boxes, IReadOnlyList<Row> Rows, IReadOnlyList<string> Notes);
}
