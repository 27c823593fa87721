/*
 * Immutable employee and monthly payroll records with derived display text and rest-day rules.
 * Employee's comma-separated RestDays names are matched against DayNames to decide IsRestWeekday,
 * and IsWorkDay combines that with PayrollCalc's public-holiday check. PayrollRecord recomputes
 * net pay from its stored amounts.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed record Employee(
    long Id, string Name, string Position, string HireDate,
    string Phone, string Account, decimal BasePay, bool IsActive, string Memo,
    string PayType = "월급",  // 월급 / 시급 / 일당 / 알바(건별)
    int PayDay = 0,          // 지급일 — 1~31 (31은 말일), 0 = 미지정
    string RestDays = "",    // 주휴/휴무 요일 — 콤마 구분(예: "토,일"), 비우면 토·일
    string Department = "",  // 부서
    string ZipCode = "", string Address = "", string AddressDetail = "",
    string Bank = "",
    string RrnMasked = "",     // 주민번호 — 마스킹본
    string RrnProtected = "")  // 주민번호 — 보호본
{
    /// <summary>
    /// Order follows DayOfWeek numbering (Sunday = 0), so (int)dow indexes this array directly.
    /// </summary>
    public static readonly string[] DayNames = { "일", "월", "화", "수", "목", "금", "토" };
    public static readonly string[] PayTypes = { "월급", "시급", "일당", "알바(건별)" };

    /// <summary>
    /// Parts are trimmed and empty ones dropped; e.g. ZipCode "12345", blank Address and detail
    /// "101" give "(12345) 101".
    /// </summary>
    public string FullAddress =>
        string.Join(" ", new[] { ZipCode.Length > 0 ? "(" + ZipCode + ")" : "", Address, AddressDetail }
            .Select(x => x.Trim()).Where(x => x.Length > 0));

    /// <summary>해당 요일이 '휴무(주휴 대상)' 요일인지 — 등록값 우선, 비우면 토·일.</summary>
    public bool IsRestWeekday(DayOfWeek dow)
    {
        if (RestDays.Trim().Length == 0) return dow == DayOfWeek.Sunday || dow == DayOfWeek.Saturday;
        // Each item is trimmed and must equal the day name exactly; "토,일" matches Saturday and
        // Sunday, and unknown names match nothing.
        return RestDays.Split(',').Any(x => x.Trim() == DayNames[(int)dow]);
    }

    /// <summary>실근무일 = '주휴요일도 공휴일도 아닌 날'.</summary>
    public bool IsWorkDay(DateTime d) => !IsRestWeekday(d.DayOfWeek) && !PayrollCalc.IsPublicHoliday(d);

    public string RestText => RestDays.Trim().Length == 0
        ? "토·일"
        : string.Join("·", RestDays.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));

    /// <summary>
    /// Any value of 31 or more reads as month end; zero or negative gives empty text.
    /// </summary>
    public string PayDayText => PayDay <= 0 ? "" : (PayDay >= 31 ? "매월 말일" : $"매월 {PayDay}일");

    /// <summary>
    /// An empty PayType counts as monthly, the same fallback PayText uses.
    /// </summary>
    public bool Monthly => PayType is "" or "월급";

    /// <summary>"시급 12,000" 처럼 — 급여형태와 금액.</summary>
    public string PayText =>
        BasePay > 0 ? (PayType.Length > 0 ? PayType : "월급") + " " + UiHelpers.Money(BasePay)
                    : (PayType.Length > 0 ? PayType : "월급");
}

internal sealed record PayrollRecord(
    long Id, long EmployeeId, string YearMonth,
    decimal BasePay, decimal Allowance, decimal Deduction, decimal NetPay, string PayDate, string Memo,
    decimal NonTax = 0)
{
    /// <summary>
    /// NonTax is added like Allowance: 2,000,000 + 100,000 + 200,000 − 150,000 = 2,150,000,
    /// independent of the stored NetPay.
    /// </summary>
    public decimal ComputedNet => BasePay + Allowance + NonTax - Deduction;
}
