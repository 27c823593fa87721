using System.Globalization;

namespace JalvaTec;

/// <summary>매출(전자)세금계산서 발행 계산 — 세법 규칙의 순수한 부분.
/// 발급 날짜·기한·가산세·과세 여부·금액을 가르고, 월합계 묶음을 만듭니다.
/// 전송 안 함 — 최종 제출은 사람이.</summary>
internal static class TaxInvoiceRules
{
    /// <summary>사업자 끝 괄호 제거 스위치 — "1"이면 구매자(공급받는자) 이름에서 끝 괄호를 뗍니다.
    /// 뭘 빼는지는 <see cref="IssueName"/>에 풉니다.</summary>
    public const string StripParenKey = "taxinvoice.buyer_strip_paren";

    /// <summary>
    /// Anything other than a trimmed "1", including a missing setting, leaves names unstripped.
    /// </summary>
    public static bool StripParen(AppDb db) => db.GetSetting(StripParenKey, "").Trim() == "1";

    /// <summary>구매자 상호 표시·발행 — 스위치에 따라 원본 또는 <see cref="IssueName"/> 결과.</summary>
    public static string BuyerName(string name, bool stripParen)
        => stripParen ? IssueName(name) : (name ?? "").Trim();

    /// <summary>사업자 끝 괄호를 떼어 세금계산서에 넣을 상호를 만듭니다 — 끝의 짝맞는 괄호 덩어리를 벗기되,
    /// 조합 형태 표시('(주)' '(유)' '(사)' '(재)' '(합)' '(합자)' '(합명)' '(株)')와 괄호만 있는 이름은 보존합니다.
    /// 끝이 ')'가 아니거나 짝이 안 맞으면 그대로 둡니다 — 잘못 잘라 남의 이름을 바꾸기보다
    /// 그대로 두고 사람이 보게 하는 쪽이 이 앱의 원칙.</summary>
    public static string IssueName(string? name)
    {
        string t = (name ?? "").Trim();
        if (!t.EndsWith(')') && !t.EndsWith('）')) return t;
        int depth = 0;
        // Scans back from the final ')'. depth counts unclosed closers, so nested groups are
        // skipped and only the outermost trailing group is removed. Half-width and full-width
        // brackets count as the same pair.
        for (int i = t.Length - 1; i >= 0; i--)
        {
            char c = t[i];
            if (c == ')' || c == '）') { depth++; continue; }
            if (c == '(' || c == '（')
            {
                if (--depth == 0)
                {
                    string inner = t[(i + 1)..^1].Trim();
                    string head = t[..i].Trim();
                    // A name that is only a bracket group ("(본점)") or that ends in a company-form
                    // mark ("가나(주)") stays whole. "가나상사(본점)" becomes "가나상사".
                    if (head.Length == 0 || inner is "합자" or "합명" or "株" or "사" or "유" or "재" or "주"
                        or "합") return t; // '(합)'·'(합자)'·'(합명)' — (주)와 같은 조합 표시
                    return head;
                }
            }
        }
        // Reached only when the brackets never balance, and then the name is kept unchanged.
        return t;
    }

    /// <summary>사업자등록번호 형식 검사(체크섬).</summary>
    public static bool IsValidBizNo(string? value)
    {
        string d = Digits(value);
        if (d.Length != 10 || d == "0000000000") return false;
        int[] w = { 1, 3, 7, 1, 3, 7, 1, 3, 5 };
        int sum = 0;
        for (int i = 0; i < 9; i++) sum += (d[i] - '0') * w[i];
        // Integer math runs left to right: the ninth digit times 5, divided by 10, adds its tens
        // digit. For example, 7 gives 35 / 10 = 3.
        sum += (d[8] - '0') * 5 / 10;
        // The check digit is the amount that brings sum up to a multiple of 10. The outer % 10
        // makes a sum already ending in 0 expect 0, not 10.
        return (10 - sum % 10) % 10 == d[9] - '0';
    }

    /// <summary>
    /// Anything that is not a digit after conversion, such as hyphens or spaces, is dropped.
    /// </summary>
    public static string Digits(string? value) => new string((value ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    // ── 공휴일 — 관공서의 공휴일에 관한 규정 기준. 양력 고정 공휴일은 규칙으로,
    //    음력 명절(설·추석, 부처님오신날) 등 해마다 다른 날은 연도별 기준표로 둡니다.

    /// <summary>양력 고정 공휴일 — 신정, 3·1절, 어린이날, 현충일, 광복절, 개천절, 한글날, 성탄절.</summary>
    private static readonly (int, int)[] FixedHolidays = { (1, 1), (3, 1), (5, 5), (6, 6), (8, 15), (10, 3), (10, 9), (12, 25) };

    /// <summary>토·일요일에 겹치면 다음 월요일이 대체공휴일인 날(신정·현충일은 해당 없음).</summary>
    private static readonly HashSet<(int Month, int Day)> WeekendSubstitute =
        new() { (3, 1), (5, 5), (8, 15), (10, 3), (10, 9), (12, 25) };

    /// <summary>2026년부터 더하는 고정 공휴일 — 근로자의 날(5월 1일)·제헌절(7월 17일).
    /// 토·일요일에 겹치면 다음 월요일이 대체공휴일입니다.</summary>
    private static readonly (int, int)[] FixedFrom2026 = { (5, 1), (7, 17) };

    /// <summary>해마다 날짜가 다른 공휴일 — 설날 연휴, 부처님오신날, 추석 연휴와 그 대체공휴일,
    /// 선거일 등. <see cref="HolidayTableLastYear"/>까지 들어 있습니다.</summary>
    private static readonly HashSet<DateTime> TableHolidays = new()
    {
        new(2025, 1, 27), new(2025, 1, 28), new(2025, 1, 29), new(2025, 1, 30), new(2025, 5, 6), new(2025, 6, 3),
        new(2025, 10, 5), new(2025, 10, 6), new(2025, 10, 7), new(2025, 10, 8), new(2026, 2, 16), new(2026, 2, 17),
        new(2026, 2, 18), new(2026, 5, 24), new(2026, 5, 25), new(2026, 6, 3), new(2026, 9, 24), new(2026, 9, 25),
        new(2026, 9, 26), new(2027, 2, 6), new(2027, 2, 7), new(2027, 2, 8), new(2027, 2, 9), new(2027, 5, 13),
        new(2027, 9, 14), new(2027, 9, 15), new(2027, 9, 16), new(2028, 1, 26), new(2028, 1, 27), new(2028, 1, 28),
        new(2028, 4, 12), new(2028, 5, 2), new(2028, 10, 2), new(2028, 10, 4), new(2028, 10, 5), new(2029, 2, 12),
        new(2029, 2, 13), new(2029, 2, 14), new(2029, 5, 20), new(2029, 5, 21), new(2029, 9, 21), new(2029, 9, 22),
        new(2029, 9, 23), new(2029, 9, 24),
    };

    /// <summary>기준표가 들어 있는 마지막 연도. 이 연도를 넘고 <see cref="HolidayService"/>도 그해 목록이 없으면
    /// <see cref="TableHolidays"/>에 없는 음력 공휴일이 '영업일'로 잡히므로, 임박 안내에 따로 확인하라는 말을 붙입니다.</summary>
    internal const int HolidayTableLastYear = 2029;

    /// <summary>토·일요일이거나 공휴일(<see cref="IsPublicHoliday"/>)이면 true.</summary>
    public static bool IsHoliday(DateTime d)
    {
        d = d.Date;
        if (d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) return true;
        return IsPublicHoliday(d);
    }

    /// <summary>공휴일 여부(토·일 제외).</summary>
    public static bool IsPublicHoliday(DateTime d)
    {
        d = d.Date;
        // A published list for the year replaces every rule below, including the fixed dates and
        // substitutes.
        if (HolidayService.TryGetYear(d.Year, out var published))
            return published.ContainsKey(d);   // 그해 공휴일 목록이 있으면 그것을 따름

        if (FixedHolidays.Contains((d.Month, d.Day))) return true;
        if (TableHolidays.Contains(d)) return true;
        if (d.Year >= 2026 && FixedFrom2026.Contains((d.Month, d.Day))) return true;
        // 대체 대상 공휴일이 토·일요일에 겹치면 다음 월요일이 대체공휴일
        if (d.DayOfWeek == DayOfWeek.Monday
            && (Substitutes(d.AddDays(-1)) || Substitutes(d.AddDays(-2)))) return true;
        return false;

        static bool Substitutes(DateTime d)
            => WeekendSubstitute.Contains((d.Month, d.Day))
               || (d.Year >= 2026 && FixedFrom2026.Contains((d.Month, d.Day)));
    }

    /// <summary>그 날이 토·일요일·공휴일(또는 5월 1일)이면 다음 영업일, 아니면 그 날.</summary>
    public static DateTime NextBusinessDay(DateTime d)
    {
        d = d.Date;
        // May 1 is skipped here in every year, but IsHoliday counts it only from 2026. Deadlines
        // roll past it even when IsHoliday(May 1) is false.
        while (IsHoliday(d) || (d.Month == 5 && d.Day == 1)) // 5월 1일(근로자의 날)은 해마다 건너뜀
            d = d.AddDays(1);
        return d;
    }

    /// <summary>발급기한 — 작성일자(<paramref name="writeDate"/>)의 다음 달 10일, 그 날이 쉬는 날이면 다음 영업일.</summary>
    public static DateTime IssueDeadline(DateTime writeDate)
    {
        // Starts from the 1st so AddMonths never clamps a day 31. The 1st plus 9 days is the 10th.
        // 2025-01-31 gives 2025-02-10 (Monday), which stays as is.
        var nextMonth = new DateTime(writeDate.Year, writeDate.Month, 1).AddMonths(1);
        return NextBusinessDay(nextMonth.AddDays(9));
    }

    /// <summary>확정신고기한 — 상반기(1~6월) 거래는 7월 25일, 하반기(7~12월) 거래는 다음 해 1월 25일(쉬는 날이면 다음 영업일).
    /// 이 날을 넘기면 '미발급'으로 보아 공급가액의 2%가 붙고, 거래처는 그 뒤 1년까지 경정청구로 매입세액 공제를 받습니다.</summary>
    public static DateTime ConfirmDeadline(DateTime writeDate)
        => NextBusinessDay(writeDate.Month <= 6
            ? new DateTime(writeDate.Year, 7, 25)
            : new DateTime(writeDate.Year + 1, 1, 25));

    /// <summary>계산서(면세)의 지연발급 한계일 — 개인사업자는 다음 해 1월 25일, 법인은 사업연도
    /// 종료일이 속한 달의 다음 달 25일.</summary>
    public static DateTime ExemptLateLimit(DateTime writeDate, bool corporation, int fiscalEndMonth = 12)
    {
        if (!corporation) return new DateTime(writeDate.Year + 1, 1, 25);
        int fem = Math.Clamp(fiscalEndMonth, 1, 12);
        // 사업연도 종료일(해당 월 마지막 날)이 속한 달의 다음 달 25일
        var ym = writeDate.Month <= fem
            ? new DateTime(writeDate.Year, fem, 1)
            : new DateTime(writeDate.Year + 1, fem, 1);
        ym = ym.AddMonths(1);
        // The 1st plus 24 days is the 25th.
        return ym.AddDays(24);
    }

    /// <summary>
    /// The day-name string is indexed by DayOfWeek, which starts at Sunday = 0.
    /// </summary>
    private static string Day(DateTime d) => $"{d:yyyy-MM-dd}({"일월화수목금토"[(int)d.DayOfWeek]})";

    internal enum DeadlineLevel { Ok, Soon, Late, TooLate, Expired }

    /// <summary>발행 시점에 따른 경과 단계 — 세액 계산과 안내의 단일 출처.
    /// Ok: 발급기한까지 4일 이상 / Soon: 3일 이내 / Late: 발급기한 경과(1%) /
    /// TooLate: 확정신고기한(계산서는 지연발급 한계일) 경과(2%) / Expired: 확정신고기한 1년 뒤까지 지남(거래처 공제 불가).</summary>
    internal sealed record Deadline(
        DeadlineLevel Level, DateTime IssueBy, DateTime LateLimit, DateTime? BuyerLimit, bool Taxable, string Message)
    {
        /// <summary>발급기한이 지난 단계(Late 이상)인지.</summary>
        public bool IsLate => Level >= DeadlineLevel.Late;
    }

    /// <summary>회사 프로필(<see cref="CompanyProfile"/>)의 법인 여부·사업연도 종료월로 가립니다.</summary>
    public static Deadline Assess(AppDb db, DateTime writeDate, DateTime today, bool taxable)
    {
        var (corporation, fem) = CompanyProfile(db);
        return Assess(writeDate, today, taxable, corporation, fem);
    }
    /// <summary>발행 주체 프로필이 있고 본사가 아니면 그 프로필의 법인 여부·사업연도 종료월로,
    /// 아니면 회사 프로필로 가립니다.</summary>
    public static Deadline Assess(
        AppDb db, IssuerProfile? issuer, DateTime writeDate, DateTime today, bool taxable)
    {
        // A main-office issuer still uses the company settings.
        if (issuer is { IsMain: false } i) return Assess(writeDate, today, taxable, i.IsCorporation, i.FiscalEndMonth);
        return Assess(db, writeDate, today, taxable);
    }

    /// <summary>작성일자와 오늘로 경과 단계·기한·안내문을 냅니다. 과세면 거래처의 경정청구 기한
    /// (확정신고기한 1년 뒤)도 함께 냅니다.</summary>
    public static Deadline Assess(DateTime writeDate, DateTime today, bool taxable = true, bool corporation = false, int fiscalEndMonth = 12)
    {
        var t = today.Date;
        var issueBy = IssueDeadline(writeDate);
        var lateLimit = taxable ? ConfirmDeadline(writeDate) : ExemptLateLimit(writeDate, corporation, fiscalEndMonth);
        // Null for exempt documents, so they can never reach Expired.
        DateTime? sixMonth = taxable ? lateLimit.AddYears(1) : null;
        // Checks go from most to least severe. Every comparison is strict, so the deadline day
        // itself still belongs to the milder level.
        if (sixMonth is { } expired && t > expired)
            return new(DeadlineLevel.Expired, issueBy, lateLimit, sixMonth, taxable,
                $"확정신고기한({Day(lateLimit)})이 지나고 1년({Day(expired)})도 넘었습니다 — 우리 가게 가산세 2%이고, 거래처는 이 세금계산서로 매입세액 공제를 받을 수 없습니다. 발행 전에 세무사와 꼭 상의하세요.");
        if (t > lateLimit)
            return new(DeadlineLevel.TooLate, issueBy, lateLimit, sixMonth, taxable,
                taxable
                ? $"확정신고기한({Day(lateLimit)})이 지났습니다 — '미발급'으로 보아 우리 가게에 공급가액의 2%(이 가산세는 한도 없음). 거래처는 {Day(sixMonth!.Value)}까지 경정청구를 하면 공제받습니다(0.5%). 이 매출을 그 기간 부가세 신고에서 빠뜨렸다면 수정신고가 필요합니다."
                : $"지연발급 한계일({Day(lateLimit)})이 지났습니다 — '미발급'으로 보아 공급가액의 2%가 붙을 수 있습니다(거래처에는 가산세 없음). 세무사와 먼저 상의하세요.");
        if (t > issueBy)
            return new(DeadlineLevel.Late, issueBy, lateLimit, sixMonth, taxable,
                taxable
                ? $"발급기한({Day(issueBy)})이 지났습니다 — 지금 발행하면 '지연발급': 우리 가게 공급가액의 1%, 거래처 0.5%(공제는 됨). 확정신고기한 {Day(lateLimit)}까지는 꼭 발행하세요(그 뒤 2%)."
                : $"발급기한({Day(issueBy)})이 지났습니다 — 지금 발행하면 '지연발급': 공급가액의 1%(거래처에는 가산세 없음). {Day(lateLimit)}이 지나면 2%입니다.");
        // 0 on the deadline day. With issueBy Feb 10, Feb 6 gives 4 (Ok) and Feb 7 gives 3 (Soon).
        int daysLeft = (issueBy - t).Days;
        if (daysLeft > 3)
            return new(DeadlineLevel.Ok, issueBy, lateLimit, sixMonth, taxable,
                $"발급기한 {Day(issueBy)}까지 {daysLeft}일 남았습니다.");
        return new(DeadlineLevel.Soon, issueBy, lateLimit, sixMonth, taxable,
            $"발급기한 {Day(issueBy)}까지 {daysLeft}일 남았습니다"
            + (issueBy.Year > HolidayTableLastYear && !HolidayService.Covers(issueBy.Year)
                ? "(설·추석 등 음력 공휴일은 따로 확인)." : "."));
    }

    /// <summary>발행 시점에 따른 경과 단계·안내문 — 개인사업자·12월 결산 기준.</summary>
    public static (DeadlineLevel Level, string Message) CheckDeadline(DateTime writeDate, DateTime today, bool taxable = true)
    {
        var d = Assess(writeDate, today, taxable); // 기본값(개인사업자·12월) — 법인은 Assess(DateTime, DateTime, bool, bool, int)를 직접
        return (d.Level, d.Message);
    }

    /// <summary>가산세 추정 — 지연발급 1%(과세면 거래처 0.5%, 매입세액 공제는 됨) ·
    /// 미발급 2%(과세면 거래처 0.5%, 경정청구 기한까지 공제) · 기한 1년 경과 시 거래처 공제 불가.</summary>
    public static (decimal Penalty, decimal? BuyerPenalty, string Note) EstimatePenalty(Deadline d, decimal supply)
    {
        // The absolute value keeps penalties positive for negative supply. Floor drops fractions
        // of a won. 1,234,567 at Late gives 12,345, and 6,172 for the buyer.
        decimal basis = Math.Abs(supply);
        return d.Level switch
        {
            DeadlineLevel.Late     => (Math.Floor(basis * 0.01m),  d.Taxable ? Math.Floor(basis * 0.005m) : null,
                                                                    d.Taxable ? "매입세액 공제는 됨" : "거래처 가산세 없음"),
            DeadlineLevel.TooLate  => (Math.Floor(basis * 0.02m),  d.Taxable ? Math.Floor(basis * 0.005m) : null,
                                                                    d.Taxable ? $"{d.BuyerLimit:yyyy-MM-dd}까지 경정청구하면 공제" : "거래처 가산세 없음"),
            DeadlineLevel.Expired  => (Math.Floor(basis * 0.02m),  null, "거래처 매입세액 공제 불가"),
            _                      => (decimal.Zero, null, ""),
        };
    }

    /// <summary>회사 프로필 — 법인 여부와 사업연도 종료월. 계산서(면세)의 지연발급 한계일
    /// (<see cref="ExemptLateLimit"/>)을 고르는 기준.</summary>
    public static (bool Corporation, int FiscalEndMonth) CompanyProfile(AppDb db)
    {
        string crp = db.GetSetting("company.corporation", "").Trim();
        // "1" forces corporation and "0" forces individual. Any other value falls back to guessing
        // from the business number.
        bool corporation = crp == "1" || (crp != "0" && IssuerProfiles.LooksCorporation(db.GetSetting("company.business_number", "")));
        // A missing or out-of-range month defaults to 12.
        int fem = int.TryParse(db.GetSetting("company.fiscal_end_month", "").Trim(), out int v) && v >= 1 && v <= 12 ? v : 12;
        return (corporation, fem);
    }

    /// <summary>영세율 사유 선택지 — 메모에 <see cref="ZeroReasonHead"/>와 함께 적습니다.</summary>
    internal static readonly string[] ZeroReasons =
    {
        "구매확인서", "내국신용장", "수출(직수출)", "농·축산·임·어업용 기자재", "기타",
    };
    internal const string ZeroReasonHead = "영세율 사유: ";

    internal static string ZeroReason(string? memo)
    {
        string m = memo ?? "";
        int i = m.IndexOf(ZeroReasonHead, StringComparison.Ordinal);
        if (i < 0) return "";
        string rest = m[(i + ZeroReasonHead.Length)..];
        // The reason runs up to the first " · " separator, or to the end of the memo.
        int cut = rest.IndexOf(" · ", StringComparison.Ordinal);
        return (cut >= 0 ? rest[..cut] : rest).Trim();
    }

    internal static string WithoutZeroReason(string? memo)
    {
        string m = memo ?? "";
        int i = m.IndexOf(ZeroReasonHead, StringComparison.Ordinal);
        if (i < 0) return m.Trim();
        string rest = m[(i + ZeroReasonHead.Length)..];
        int cut = rest.IndexOf(" · ", StringComparison.Ordinal);
        // 3 is the length of " · ". "A · 영세율 사유: 구매확인서 · B" gives "A · B", and the trailing '·' of
        // the text before is trimmed away.
        string after = cut >= 0 ? rest[(cut + 3)..] : "";
        return string.Join(" · ",
            new[] { m[..i].Trim().TrimEnd('·').Trim(), after.Trim() }.Where(x => x.Length > 0));
    }

    internal static string WithZeroReason(string reason, string? memo)
        => string.Join(" · ",
            new[] { ZeroReasonHead + reason.Trim(), (memo ?? "").Trim() }.Where(x => x.Trim().Length > 0 && x != ZeroReasonHead));

    /// <summary>금액에서 공급가액·세액을 가릅니다 — '부가세 포함'이면 역산(원 미만은 공급가액을 반올림해
    /// 세액을 잔여로 둬 합계를 맞춤), 아니면 금액을 공급가액으로 보고 세액은 10%(원 미만 버림).</summary>
    public static (decimal Supply, decimal Tax) Split(decimal amount, bool taxable, bool includesVat)
    {
        // The amount is rounded to whole won before splitting, so supply + tax always equals the
        // rounded amount.
        amount = Math.Round(amount, 0, MidpointRounding.AwayFromZero);
        if (!taxable) return (amount, 0m);
        if (includesVat)
        {
                // 11,000 gives 10,000 + 1,000. 10,001 gives round(9,091.82) = 9,092, and tax is
                // the remainder, 909.
                decimal supply = Math.Round(amount * 10m / 11m, 0, MidpointRounding.AwayFromZero);
            return (supply, amount - supply);
        }
        // Truncate goes toward zero, so 10,005 gives 1,000 and a return of -10,005 gives -1,000.
        return (amount, Math.Truncate(amount / 10m));
    }

    /// <summary>체크한 매출 거래를 월합계 세금계산서(과세)·계산서(면세)로 묶습니다 — 같은 품목(이름·규격·단위)은
    /// 한 줄로 합치고, 품목이 99가지를 넘으면 98줄 뒤를 '기타' 한 줄로 합칩니다. 발행을 막는 문제는 Errors,
    /// 알아 둘 것은 Warnings에 담습니다.</summary>
    public static Plan BuildMonthly(IReadOnlyList<TransactionDraft> txs, Func<long, Product?> product, bool includesVat,
        DateTime? writeDate, DateTime today, ISet<long> alreadyInvoiced, Func<long, IReadOnlyList<LineVat>>? lineVats = null)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        // This is the only early return. Every other problem is collected so the user sees all
        // errors at once.
        if (txs.Count == 0)
            return new(new List<Doc>(), new List<string> { "세금계산서로 묶을 매출 거래를 먼저 체크해 주세요." }, warnings);

        if (txs.Any(t => t.Kind != TransactionKind.Sale))
            errors.Add("매출 거래만 묶을 수 있습니다.");
        if (txs.Select(t => t.PartnerId).Distinct().Count() > 1)
            errors.Add("한 거래처의 거래만 한 장으로 묶을 수 있습니다 — 거래처를 하나만 선택해 체크해 주세요.");

        var months = txs.Select(t => (t.Date.Year, t.Date.Month)).Distinct().OrderBy(m => m).ToList();
        if (months.Count > 1)
        {
            var lastMonth = months[^1];
            var earlier = txs.Where(t => (t.Date.Year, t.Date.Month) != lastMonth).ToList();
            warnings.Add($"{string.Join("·", months.Select(m => $"{m.Month}월"))} 거래를 {lastMonth.Month}월 작성일자 한 장으로 묶습니다. "
                + $"세법은 월합계를 같은 달 거래만 허용합니다 — 앞 달 거래 {earlier.Count}건({string.Join(", ", earlier.Take(3).Select(t => t.Date.ToString("MM-dd")))}{(earlier.Count > 3 ? "…" : "")})은 공급한 달과 작성일자가 달라 지연발급 등 가산세가 붙을 수 있습니다(회계사무실 확인).");
        }

        var invoiced = txs.Where(t => alreadyInvoiced.Contains(t.Id)).ToList();
        if (invoiced.Count > 0)
            errors.Add($"이미 세금계산서(계산서)에 넣은 거래가 {invoiced.Count}건 있습니다({string.Join(", ", invoiced.Take(3).Select(t => t.Date.ToString("MM-dd")))}…) — 같은 거래를 두 번 발행할 수 없습니다.");

        // 작성일자 — 지정하지 않으면 마지막 거래 달의 마지막 날(아직 안 왔으면 오늘)
        var last = txs.Max(t => t.Date);
        var monthEnd = new DateTime(last.Year, last.Month, 1).AddMonths(1).AddDays(-1);
        // The default is the last transaction month's final day, or today if that month has not
        // ended yet.
        var write = (writeDate ?? (monthEnd > today.Date ? today.Date : monthEnd)).Date;
        if (write > today.Date)
            errors.Add("작성일자가 오늘보다 뒤입니다 — 미래 날짜로는 발행할 수 없습니다.");
        if (write.Year != last.Year || write.Month != last.Month)
            errors.Add(months.Count == 1
                ? $"월합계 작성일자는 거래한 달({last:yyyy-MM}) 안의 날짜여야 합니다(보통 그 달 마지막 날)."
                : $"여러 달을 묶을 때 작성일자는 마지막 거래 달({last:yyyy-MM}) 안의 날짜여야 합니다(보통 그 달 마지막 날).");
        if (write < last.Date)
            errors.Add("작성일자가 마지막 거래일보다 앞섭니다 — 작성일자는 기간의 마지막 날 이후여야 합니다.");

        var groups = new Dictionary<(bool Taxable, string Name, string Spec, string Unit), (decimal Quantity, decimal Amount, decimal Supply, decimal Tax)>();
        int skippedExtra = 0, skippedZero = 0;
        decimal vatLineTax = 0m;
        foreach (var tx in txs)
        {
            var vats = LineVatsOf(tx, product, lineVats);
            // Kind 3: '부가세' 줄, Kind 2: 세액이 같은 전표의 '부가세' 줄에 따로 적힌 과세 품목
            decimal vatTax = vats.Where(v => v.Kind == 3).Sum(v => v.Tax);
            // vats[n] relies on LineVatsOf returning exactly one entry per line, which both of its
            // paths do.
            var covered = tx.Lines.Select((l, n) => (Line: l, Vat: vats[n]))
                .Where(x => x.Vat.Kind == 2 && x.Line.Amount != 0m
                            && (x.Line.ProductId <= 0 || product(x.Line.ProductId)?.Category != "부대비용"))
                .ToList();
            decimal coveredAmount = covered.Sum(x => x.Line.Amount);
            // Without any covered item there is nothing to carry the VAT line's tax, so none is
            // spread.
            decimal taxLeft = coveredAmount != 0m ? vatTax : 0m;
            int coveredSeen = 0;
            for (int i = 0; i < tx.Lines.Count; i++)
            {
                var line = tx.Lines[i];
                var vat = vats[i];
                var p = line.ProductId > 0 ? product(line.ProductId) : null;
                // VAT lines and 부대비용 lines are counted as extras before the zero check, never as
                // zero lines.
                if (vat.Kind == 3 || p?.Category == "부대비용") { skippedExtra++; continue; }
                if (line.Amount == 0m) { skippedZero++; continue; }

                bool taxable = LineVatRules.IsTaxableKind(vat.Kind);
                decimal supply, tax;
                if (!taxable)
                {
                    supply = Math.Round(line.Amount, 0, MidpointRounding.AwayFromZero);
                    tax = 0m;
                }
                else if (vat.Kind == 2)
                {
                    // '부가세' 줄의 세액을 금액 비율로 나누고, 마지막 품목이 나머지를 받아 합계를 맞춤
                    supply = Math.Round(line.Amount, 0, MidpointRounding.AwayFromZero);
                    coveredSeen++;
                    // The last covered item takes the remainder, so the shares always add up to
                    // vatTax. 1,000 over 1,000 and 2,000 gives 333, then 667.
                    tax = coveredSeen == covered.Count ? taxLeft
                        : coveredAmount == 0m ? 0m
                        : Math.Round(vatTax * line.Amount / coveredAmount, 0, MidpointRounding.AwayFromZero);
                    taxLeft -= tax;
                }
                else if (includesVat)
                {
                    supply = vat.Supply;
                    tax = vat.Tax;
                }
                else
                {
                    (supply, tax) = Split(line.Amount, true, false);
                }

                // Taxable status is part of the key, so the same product name under both kinds
                // stays on separate documents.
                var key = (taxable, line.ProductName.Trim(), (line.Spec ?? "").Trim(), (line.Unit ?? "").Trim());
                groups[key] = groups.TryGetValue(key, out var sum)
                    ? (sum.Quantity + line.Quantity, sum.Amount + line.Amount, sum.Supply + supply, sum.Tax + tax)
                    : (line.Quantity, line.Amount, supply, tax);
            }
            // Counts only VAT lines whose tax was actually spread over items, for the warning
            // below.
            if (covered.Count > 0) vatLineTax += vatTax;
        }

        if (skippedExtra > 0)
            warnings.Add($"부가세·공병보증금 같은 부대비용 줄 {skippedExtra}개는 품목으로 넣지 않았습니다."
                + (vatLineTax != 0m ? " ('부가세' 줄 " + UiHelpers.Money(vatLineTax) + "원은 같은 전표 과세 품목의 세액으로 넣었습니다)" : ""));
        if (skippedZero > 0)
            warnings.Add($"금액이 0원인 줄 {skippedZero}개는 넣지 않았습니다(단가 미입력 거래가 있으면 먼저 단가를 채워 주세요).");

        var docs = new List<Doc>();
        var ids = txs.Select(t => t.Id).ToList();
        string mmdd = write.ToString("MMdd", CultureInfo.InvariantCulture);
        // The exempt document is built first, then the taxable one.
        foreach (bool taxable in new[] { false, true })
        {
            // Sorting by amount puts the smallest rows into the combined '기타' line.
            var rows = groups.Where(g => g.Key.Taxable == taxable).OrderByDescending(g => g.Value.Amount).ToList();
            if (rows.Count == 0) continue;

            var items = new List<TaxInvoiceItem>();
            // Up to 99 rows fit as they are. From 100 rows up, 98 are kept plus one combined line,
            // still 99 items. 120 rows give 98 + "기타 22품목".
            foreach (var (key, sum) in rows.Take(rows.Count > 99 ? 98 : 99))
                items.Add(new TaxInvoiceItem(mmdd, key.Name, key.Spec, key.Unit, sum.Quantity,
                    sum.Quantity != 0m ? Math.Round(sum.Supply / sum.Quantity, 2) : 0m, sum.Supply, sum.Tax, "", 0));
            if (rows.Count > 99)
            {
                var rest = rows.Skip(98).ToList();
                items.Add(new TaxInvoiceItem(mmdd, $"기타 {rest.Count}품목", "", "", 0m, 0m,
                    rest.Sum(r => r.Value.Supply), rest.Sum(r => r.Value.Tax), "", 0));
                warnings.Add($"품목이 99가지를 넘어 {rest.Count}품목을 '기타'로 합쳤습니다.");
            }

            decimal supplyTotal = items.Sum(i => i.Supply);
            decimal taxTotal = items.Sum(i => i.Tax);
            // The document is still added so the totals stay visible, and the error blocks
            // issuing.
            if (supplyTotal <= 0m)
                errors.Add((taxable ? "과세" : "면세") + " 품목 합계가 0원 이하입니다(반품이 더 많음) — 발행할 수 없습니다.");
            docs.Add(new Doc(taxable, write, items, supplyTotal, taxTotal, ids));
        }

        // Docs can only be empty when every line was skipped as an extra or as zero.
        if (docs.Count == 0 && errors.Count == 0)
            errors.Add("발행할 금액이 있는 품목이 없습니다.");
        if (docs.Count == 2)
            warnings.Add("과세 품목과 면세 품목이 섞여 있어 세금계산서(과세)와 계산서(면세) 두 장으로 나눕니다.");
        if (docs.Any(d => d.Taxable))
            warnings.Add(includesVat
                ? "과세 품목 금액을 '부가세 포함'으로 보고 공급가액·세액을 나눴습니다."
                : "과세 품목 금액을 '부가세 별도'로 보고 10%를 더했습니다.");
        return new Plan(docs, errors, warnings);
    }

    /// <summary>거래 줄마다의 과세 구분·공급가액·세액 — 저장된 값이 모든 줄과 맞으면 그것을,
    /// 아니면 품목 정보로 새로 계산합니다.</summary>
    internal static List<LineVat> LineVatsOf(TransactionDraft t, Func<long, Product?> product, Func<long, IReadOnlyList<LineVat>>? lineVats)
    {
        if (lineVats != null && t.Id > 0)
        {
            // Saved entries are matched by key in line order. The queues let duplicate lines take
            // their own saved entries in turn.
            var saved = lineVats(t.Id).GroupBy(v => v.Key).ToDictionary(g => g.Key, g => new Queue<LineVat>(g));
            var found = new List<LineVat>(t.Lines.Count);
            foreach (var line in t.Lines)
            {
                // One unmatched line abandons all saved values, and the whole transaction is
                // recomputed.
                if (!saved.TryGetValue(LineVat.KeyOf(line), out var queue) || queue.Count <= 0) break;
                found.Add(queue.Dequeue());
            }
            if (found.Count == t.Lines.Count) return found;
        }

        var inputs = t.Lines.Select(l =>
        {
            var p = l.ProductId > 0 ? product(l.ProductId) : null;
            // A line counts as the VAT line only if its name matches and it has no product or a
            // 부대비용 product.
            bool isVatLine = LineVatRules.IsVatLineName(l.ProductName) && (l.ProductId == 0 || p?.Category == "부대비용");
            return new LineVatRules.Input(l.Amount, p?.IsTaxable ?? false, isVatLine, null, null);
        }).ToList();
        var results = LineVatRules.Compute(inputs);
        return t.Lines.Select((l, n) => new LineVat(0, l.ProductId, l.ProductName, l.Quantity, l.Amount,
            results[n].Kind, results[n].Supply, results[n].Tax)).ToList();
    }

    /// <summary>세금계산서(계산서) 한 장 — 과세 여부, 작성일자, 품목, 공급가액·세액, 묶은 거래.</summary>
    internal sealed record Doc(bool Taxable, DateTime WriteDate, List<TaxInvoiceItem> Items, decimal Supply, decimal Tax, List<long> TransactionIds, bool ZeroRated = false)
    {
        public decimal Total => Supply + Tax;
        /// <summary>문서 종류 이름 — 영세율은 세금계산서(영세율).</summary>
        public string KindName => ZeroRated ? "전자세금계산서(영세율)" : Taxable ? "전자세금계산서(과세)" : "전자계산서(면세)";
        /// <summary>과세 구분 — '영세'·'과세'·'면세'.</summary>
        public string TypeName => ZeroRated ? "영세" : Taxable ? "과세" : "면세";
    }

    /// <summary>월합계 묶음 결과 — 만들 문서와, 발행을 막는 오류·알림.</summary>
    internal sealed record Plan(List<Doc> Docs, List<string> Errors, List<string> Warnings);
}
