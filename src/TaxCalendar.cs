namespace JalvaTec;

/// <summary>세무 일정 — 사업자 형태(법인·간이·면세·직원 유무)에 맞춘 국세청 신고·납부 기한. 기한이 주말·공휴일이면 다음 영업일.
/// 책상 달력(설정 desk.tax_schedule, 기본 켜짐)·신고 임박 알림·홈 카드가 같은 목록을 쓴다.</summary>
internal static class TaxCalendar
{
    public const string SettingKey = "desk.tax_schedule";

    /// <summary>일정에 넣을 사업자 형태.</summary>
    internal sealed record Profile(bool Corporation, bool Simplified, bool Exempt, bool Employees, int FiscalEndMonth = 12);

    /// <summary>신고·납부 기한 한 건.</summary>
    internal sealed record Event(string Title, DateTime Start, string Memo);

    public static bool Enabled(AppDb db) => db.GetSetting(SettingKey, "") != "0";

    private const string IdPrefix = "tax:";

    /// <summary>책상 달력에 넣을 그날의 기한들(알림 없음, 반복 없음).</summary>
    public static List<DeskEvent> On(AppDb db, DateTime day) =>
        Year(day.Year, ProfileOf(db)).Where(e => e.Start.Date == day.Date)
            .Select((e, i) => new DeskEvent($"{IdPrefix}{e.Start:yyyyMMdd}.{i}", e.Start.Date, e.Title, e.Memo, -1, "없음", null, false))
            .ToList();

    /// <summary>달력 일정 가운데 세무 기한인 것.</summary>
    public static bool IsTax(DeskEvent entry) => entry.Id.StartsWith(IdPrefix, StringComparison.Ordinal);

    public static Profile ProfileOf(AppDb db)
    {
        var main = IssuerProfiles.Primary(db);
        var type = main.TaxTypeCd.Trim();
        return new Profile(main.IsCorporation, type == "02", type == "04" || VatPolicy.IsExemptBusiness(db),
            db.GetEmployees(includeInactive: false).Any(e => e.IsActive), main.FiscalEndMonth is >= 1 and <= 12 ? main.FiscalEndMonth : 12);
    }

    /// <summary>그날이 주말·공휴일이면 다음 영업일.</summary>
    public static DateTime NextBusinessDay(DateTime d) => TaxInvoiceRules.NextBusinessDay(d.Date);

    /// <summary>한 해의 신고·납부 기한(기한 순).</summary>
    public static List<Event> Year(int year, Profile p)
    {
        var list = new List<Event>();
        void Add(int month, int day, string title, string memo) =>
            list.Add(new Event(title, NextBusinessDay(new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)))), memo));

        if (p.Employees)
        {
            for (int m = 1; m <= 12; m++)
                Add(m, 10, "원천세 신고·납부(전월분)", "직원 급여에서 뗀 소득세·지방소득세를 신고·납부합니다(반기별 납부 승인을 받았으면 1·7월).");
            Add(1, 15, "연말정산 간소화 자료 제공", "직원 연말정산 간소화 자료가 홈택스에 열립니다.");
            Add(3, 10, "지급명세서 제출(근로소득)", "지난해 근로소득 지급명세서를 제출합니다.");
        }
        if (!p.Exempt)
        {
            if (p.Simplified)
                Add(1, 25, "부가세 신고·납부(간이과세자, 지난해분)", "간이과세자는 1년에 한 번 지난해 1~12월분을 신고합니다.");
            else
            {
                Add(1, 25, "부가세 2기 확정신고·납부(지난해 7~12월)", "");
                Add(7, 25, "부가세 1기 확정신고·납부(1~6월)", "");
                Add(4, 25, p.Corporation ? "부가세 1기 예정신고·납부(1~3월)" : "부가세 1기 예정고지 납부", p.Corporation ? "" : "세무서가 보낸 고지서대로 냅니다.");
                Add(10, 25, p.Corporation ? "부가세 2기 예정신고·납부(7~9월)" : "부가세 2기 예정고지 납부", p.Corporation ? "" : "세무서가 보낸 고지서대로 냅니다.");
            }
        }
        Add(2, 10, "면세사업자 사업장현황신고", "면세사업자는 지난해 수입금액을 신고합니다.");
        if (p.Corporation)
        {
            // 사업연도 종료월 말일부터 3개월 안(12월 결산이면 3월 31일), 중간예납은 6개월째 달 뒤 2개월.
            int due = (p.FiscalEndMonth + 3 - 1) % 12 + 1;
            Add(due, 31, "법인세 신고·납부", "사업연도 종료일이 속하는 달의 말일부터 3개월 안입니다.");
            int mid = (p.FiscalEndMonth + 8 - 1) % 12 + 1;
            Add(mid, 31, "법인세 중간예납", "");
        }
        else
        {
            Add(5, 31, "종합소득세 신고·납부", "지난해 사업소득을 신고합니다.");
            Add(6, 30, "종합소득세 성실신고확인 대상 신고·납부", "성실신고확인 대상 사업자만 해당합니다.");
            Add(11, 30, "종합소득세 중간예납", "세무서 고지서대로 냅니다.");
        }
        return list.OrderBy(e => e.Start).ToList();
    }
}
