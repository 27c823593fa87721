using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>명세서 인식 결과의 사람 검산 검문들 — 순수 로직만 (테스트 대상). 폰 사진 수신 배치가 쓴다.</summary>
internal static class ScanChecks
{
    // ── 1. 명세서 날짜 정규화 ──
    // AI가 적은 날짜는 틀릴 수 있다. 받은 날(received)은 확실하므로, 떨어진 정도로 따진다:
    //   • 비교는 "달력 날짜"로 한다(날짜끼리의 차이)
    //   • 받은 날보다 MaxPastDays 일 넘게 과거면 날짜만 받은 날로 대체 + 경고
    //   • 받은 날보다 미래면 받은 날로 대체하고, futureIsNormal 이 아니면 경고한다
    //   • 폰 원본 이미지의 날짜 보정(PlausibleOrderDate)은 오늘 기준 과거 45일 ~ 미래 14일을 자연스러운 범위로 본다
    public const int MaxPastDays = 90;
    /// <summary>
    /// DateReasonHead plus "로 읽음" is the exact text DateReasonRe parses back in DateFromReason, so
    /// change the two together.
    /// </summary>
    public const string DateReasonHead = "날짜 ";
    private const string CheckHead = "확인 필요: ";

    // 폰 원본 이미지 날짜가 자연스러운 범위: 오늘 기준 과거 OrderPastDays 일 ~ 미래 OrderFutureDays 일
    public const int OrderPastDays = 45;
    public const int OrderFutureDays = 14;
    public const string ItemNoHead = "품번 ";

    // 규격 앞 세 글자를 사람 이름으로 볼 때 첫 글자가 되어야 하는 성씨들
    private const string Surnames = "김이박최정강조윤장임한오서신권황안송류유전홍고문양손배백허남심노하곽성차주우구민나진지엄채원천방공현함변염여추도소석선설마길연위표명기반왕금옥육인맹제모탁국어은편용예봉경사부";

    /// <summary>읽은 날짜가 받은 날로부터 너무 멀면 받은 날로 보정한다. warn이 null이 아니면 사람이 봐야 할 경고문.</summary>
    public static DateTime NormalizeScanDate(string? aiDate, DateTime received, out string? warn,
        bool futureIsNormal = false)
    {
        warn = null;
        string text = (aiDate ?? "").Trim();
        // Empty or unreadable text falls back to the receipt date without a warning.
        if (text.Length == 0 || !TryParseDate(text, received.Date, futureIsNormal, out DateTime d)) return received;
        if (d.Date > received.Date)
        {
            if (!futureIsNormal) warn = $"{DateReasonHead}{d:yyyy-MM-dd}로 읽음";
            return received; // 미래 날짜는 쓰지 않는다 — futureIsNormal 이면 경고만 생략
        }
        // A date exactly 90 days before receipt is still accepted; one day earlier is replaced and
        // warned.
        if (d.Date < received.Date.AddDays(-MaxPastDays))
        {
            warn = $"{DateReasonHead}{d:yyyy-MM-dd}로 읽음";
            return received;
        }
        // Only the calendar day comes from the scan; the receipt's time of day is kept.
        return d.Date + received.TimeOfDay;
    }

    // ── 2. 주문서 연결 기준 날짜 ──

    /// <summary>폰 원본 이미지에서 읽은 날짜가 오늘 기준 자연스러운 범위(과거 45일 ~ 미래 14일) 안인지 확인한다.
    /// 연도만 어긋났으면 가까운 연도로 보정하고 note에 안내를 남기며, 범위 밖이면 null.</summary>
    public static DateTime? PlausibleOrderDate(string? aiDate, DateTime today, out string? note)
    {
        note = null;
        string text = (aiDate ?? "").Trim();
        if (text.Length == 0 || !TryParseDate(text, today.Date, futureIsNormal: true, out DateTime d)) return null;
        // 과거 45일 ~ 미래 14일
        bool Plausible(DateTime x) => x.Date >= today.Date.AddDays(-OrderPastDays) && x.Date <= today.Date.AddDays(OrderFutureDays);
        if (Plausible(d)) return d.Date;
        // 같은 월일이지만 연도가 어긋남 — 작년·올해·내년 중 가장 가까운 날이 범위 안이면 보정
        int[] years = [today.Year - 1, today.Year, today.Year + 1];
        // Only the year is replaced, and the candidate nearest to today wins. With today
        // 2026-01-05, a reading of 2024-12-30 becomes 2025-12-30, six days back. A 29 Feb is
        // dropped for non-leap years.
        DateTime? fixedAt = years.Select(y => TryMakeDate(y, d.Month, d.Day, out DateTime c) ? (DateTime?)c : null)
            .OfType<DateTime>().OrderBy(c => Math.Abs((c.Date - today.Date).TotalDays)).FirstOrDefault();
        // When no candidate year gives a valid date, FirstOrDefault yields DateTime.MinValue
        // rather than null, and Plausible then rejects it.
        if (fixedAt != default && Plausible(fixedAt.Value))
        {
            note = $"사진 날짜를 {d:yyyy-MM-dd}로 읽었는데 연도가 맞지 않아 {fixedAt.Value:yyyy-MM-dd}로 수정했습니다 — 원본을 확인해 주세요";
            return fixedAt.Value.Date;
        }
        note = $"사진 날짜를 {d:yyyy-MM-dd}로 읽었는데 오늘과 너무 멀어 쓰지 않았습니다 — 날짜를 확인해 주세요";
        return null;
    }

    private static bool TryParseDate(string text, DateTime refDate, bool futureIsNormal, out DateTime date)
    {
        date = default;
        string[] formats = ["yyyy-MM-dd", "yyyy-M-d", "yyyy.MM.dd", "yyyy.M.d", "yyyy/MM/dd", "yyyy/M/d", "yyyyMMdd"];
        if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
        // 6자리 숫자(yyMMdd)
        if (text.Length == 6 && text.All(char.IsAsciiDigit)
            && TryMakeDate(2000 + int.Parse(text[..2], CultureInfo.InvariantCulture), int.Parse(text.Substring(2, 2), CultureInfo.InvariantCulture), int.Parse(text.Substring(4, 2), CultureInfo.InvariantCulture), out date)) return true;
        // 본문에서 전체 연도 날짜를 찾는다
        Match m = FullYearDateRe.Match(text);
        if (m.Success && TryMakeDate(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), out date)) return true;
        // 명세서식 "14.05.26" — 맨 앞의 두 자리가 연도
        Match s = ShortYearDateRe.Match(text);
        // The first two digits are always the year, so "14.05.26" becomes 2014-05-26 and day-first
        // order is never tried.
        if (s.Success && TryMakeDate(2000 + int.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(s.Groups[2].Value, CultureInfo.InvariantCulture),
            int.Parse(s.Groups[3].Value, CultureInfo.InvariantCulture), out date)) return true;
        // 연도 없는 월일("4/24") — 올해 날짜가 기준일(futureIsNormal 이면 +30일)을 넘지 않으면 올해, 아니면 지난해로 읽는다
        Match md = MonthDayOnlyRe.Match(text);
        if (md.Success)
        {
            int mo = int.Parse(md.Groups[1].Value, CultureInfo.InvariantCulture), da = int.Parse(md.Groups[2].Value, CultureInfo.InvariantCulture);
            // The month-day form has no year. With refDate 2026-03-10, "12/25" passes the limit
            // and becomes 2025-12-25. With futureIsNormal the limit is 2026-04-09, so "4/5" stays
            // 2026-04-05.
            DateTime limit = futureIsNormal ? refDate.AddDays(30) : refDate;
            if (TryMakeDate(refDate.Year, mo, da, out DateTime ts) && ts <= limit) { date = ts; return true; }
            if (TryMakeDate(refDate.Year - 1, mo, da, out DateTime ly)) { date = ly; return true; }
        }
        // This is the last resort: invariant culture first, then the machine's current culture, so
        // the same text can parse differently on another PC.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
            || DateTime.TryParse(text, out date);
    }

    private static bool TryMakeDate(int year, int month, int day, out DateTime date)
    {
        date = default;
        // Years outside 1990–2099 and impossible days such as 31 April are refused instead of
        // throwing.
        if (year is < 1990 or > 2099 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        date = new DateTime(year, month, day);
        return true;
    }

    private static readonly Regex DateReasonRe = new(@"^날짜 (\d{4}-\d{2}-\d{2})로 읽음", RegexOptions.Compiled);

    // 전체 연도 날짜: "2026.04.24" / "2026-4-24" / "2026/04/24" / "2026년 04월 24일" — 앞에 숫자가 붙은 조각은 잡지 않는다
    private static readonly Regex FullYearDateRe = new(@"(?<!\d)(\d{4})\s*(?:[-./]|년)\s*(\d{1,2})\s*(?:[-./]|월)\s*(\d{1,2})(?:\s*일|\s*\.|\b)", RegexOptions.Compiled);
    // 연도가 두 자리인 형태 "14.05.26" — 앞에 숫자가 붙은 조각은 잡지 않는다
    private static readonly Regex ShortYearDateRe = new(@"(?<!\d)(\d{2})\s*(?:[-./]|년)\s*(\d{1,2})\s*(?:[-./]|월)\s*(\d{1,2})(?:\s*일|\s*\.|\b)", RegexOptions.Compiled);
    private static readonly Regex MonthDayOnlyRe = new(@"^\s*(\d{1,2})\s*(?:[-./]|월)\s*(\d{1,2})\s*(?:일|\.)?(?:\s*\([^)]*\))?(?:\s+\d{1,2}:\d{2}(?::\d{2})?)?\s*$", RegexOptions.Compiled);

    /// <summary>경고 사유 "날짜 yyyy-MM-dd로 읽음"에서 날짜만 뽑는다 — 형식이 아니면 null.</summary>
    public static string? DateFromReason(string reason)
    {
        Match m = DateReasonRe.Match(reason.Trim());
        return m.Success ? m.Groups[1].Value : null;
    }

    // ── 3. 사람 검산 확인 (마침 처리 전에) ──

    /// <summary>메모 끝에 확인 사유들을 붙인다(이미 "확인 필요: " 가 있으면 이어서, 없으면 새로).</summary>
    public static string AppendCheckReasons(string? memo, IEnumerable<string> reasons)
    {
        memo ??= "";
        var add = reasons.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (add.Count == 0) return memo;
        int i = memo.IndexOf(CheckHead, StringComparison.Ordinal);
        // With no existing header, the reasons start a new " · "-separated section; a blank memo
        // gets the header alone.
        if (i < 0) return (memo.Trim().Length == 0 ? "" : memo.TrimEnd() + " · ") + CheckHead + string.Join(" / ", add);
        int start = i + CheckHead.Length;
        // The section ends at the next " · ", so text after it is preserved.
        int end = memo.IndexOf(" · ", start, StringComparison.Ordinal);
        if (end < 0) end = memo.Length;
        List<string> existing = [.. memo[start..end].Split(" / ", StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())];
        // New reasons already in the section are skipped and the existing order is kept.
        List<string> all = [.. existing.Concat(add.Where(a => !existing.Contains(a)))];
        return memo[..start] + string.Join(" / ", all) + memo[end..];
    }

    /// <summary>폰 사진 수신이 적어 둔 메모("텔레그램 MM-dd HH:mm" / "폰 업로드 MM-dd HH:mm")에서 접수 시각을 뽑는다 — 없으면 ScanDate 로.</summary>
    public static string ReceivedLabel(AutoScanItem item)
    {
        Match t = Regex.Match(item.Memo ?? "", @"^(?:텔레그램|폰(?: 업로드)?) (\d{2}-\d{2} \d{2}:\d{2})");
        return t.Success ? t.Groups[1].Value : item.ScanDate.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
    }

    // ── 4. 공급가액·품목 합 대조 ──

    public sealed record TotalVerdict(bool HasPrinted, bool Match, decimal Printed, decimal Ours, decimal Diff, string Basis);

    // 반올림 오차 허용폭: 기준액의 0.5%, 최소 2원(키로단가 명세서의 소수점 단가 때문)
    public static decimal Tolerance(decimal basis) => Math.Max(2m, Math.Abs(basis) * 0.005m);

    /// <summary>명세서의 총액과 품목 합을 대조한다 — 합계가 있으면 품목+부대비용과 합계를, 없으면 품목 합과 공급가액을 비교한다.</summary>
    public static TotalVerdict CompareTotals(decimal itemsSum, decimal chargesSum, decimal supplyTotal, decimal grandTotal)
    {
        // A printed grand total takes priority over the supply total. When both are zero, the
        // result counts as a match with HasPrinted false.
        if (grandTotal > 0)
        {
            decimal ours = itemsSum + chargesSum;
            decimal diff = ours - grandTotal;
            // Tolerance is 0.5% of the printed amount with a floor of 2 won: a printed 100,000
            // allows ±500, and a printed 300 allows ±2.
            return new TotalVerdict(true, Math.Abs(diff) <= Tolerance(grandTotal), grandTotal, ours, diff, "grand");
        }
        if (supplyTotal > 0)
        {
            decimal diff = itemsSum - supplyTotal;
            return new TotalVerdict(true, Math.Abs(diff) <= Tolerance(supplyTotal), supplyTotal, itemsSum, diff, "supply");
        }
        return new TotalVerdict(false, true, 0, itemsSum + chargesSum, 0, "");
    }

    /// <summary>인식 결과를 검산해 사람이 확인할 사유들을 돌려준다 — 비어 있으면 통과.</summary>
    public static List<string> Verify(GeminiScanResult r, string mode)
    {
        List<GeminiScanLine> items = r.Items ?? [];
        if (items.Count == 0) return ["품목을 하나도 못 읽음"];
        var reasons = new List<string>();
        // A confidence of 0 is treated as not reported, not as unsure.
        int unsure = items.Count(x => x.Confidence > 0 && x.Confidence < 0.7);
        if (mode == "sale")
        {
            if (items.Any(x => x.Quantity <= 0)) reasons.Add("수량 0인 행이 있음");
        }
        else
        {
            // 줄 금액 허용폭: 금액의 1%, 최소 2원 — 수량×단가가 안 맞아도 kg×단가가 맞으면 통과
            decimal LineTol(GeminiScanLine x) => Math.Max(2m, Math.Abs(x.Amount) * 0.01m);
            // Rows with zero amount are skipped. A row also passes when kg × unit price lands
            // within 1% (minimum 2 won) of the amount.
            int mismatched = items.Count(x => x.Amount != 0 && Math.Abs(x.Quantity * x.UnitPrice - x.Amount) > LineTol(x)
                && !(x.Kg is > 0m && Math.Abs(x.Kg.Value * x.UnitPrice - x.Amount) <= LineTol(x)));
            if (mismatched > 0) reasons.Add($"수량×단가≠금액 {mismatched}건");
            // Rows without an amount contribute quantity × unit price to the sum.
            decimal sum = items.Sum(x => x.Amount != 0 ? x.Amount : x.Quantity * x.UnitPrice);
            decimal supply = r.SupplyTotal;
            decimal grand = r.GrandTotal;
            if (supply > 0 || grand > 0)
            {
                // Four readings are accepted: items against supply, items against grand, items
                // plus 10% rounded against grand (10,000 → 11,000), and items plus VAT and deposit
                // against grand.
                bool matched = Near(sum, supply) || Near(sum, grand) || Near(Math.Round(sum * 1.1m), grand)
                    || Near(sum + r.VatTotal + r.DepositTotal, grand);
                if (!matched) reasons.Add($"품목 합 {sum:#,0} ≠ 영수증 합계 {Math.Max(supply, grand):#,0}");
            }
            int badBarcodes = items.Count(x => BarcodeCheck.CanCheck(x.Barcode) && !BarcodeCheck.IsValid(x.Barcode));
            // More than max(1, 20%) bad barcodes are needed: 10 rows need 3, and 3 rows need 2.
            if (badBarcodes > Math.Max(1d, items.Count * 0.2)) reasons.Add($"바코드 검사숫자 틀림 {badBarcodes}개");
        }
        // With 5 rows, 3 unsure rows trigger the reason.
        if (unsure > items.Count * 0.4) reasons.Add($"불확실한 줄 {unsure}/{items.Count}");
        return reasons;

        // A non-positive basis never counts as near, so an unprinted zero total cannot match.
        bool Near(decimal value, decimal basis) => basis > 0 && Math.Abs(value - basis) <= Tolerance(basis);
    }

    // "출하자: …" / "생산자 …" 같은 접두사 + 구분자(콜론 또는 공백) + 이름
    private static readonly Regex ShipperLabelRe = new(@"^(?:출하주|출하자|생산자)(?:\s*[:：]\s*|\s+)(?<name>\S.*)$", RegexOptions.Compiled);

    /// <summary>
    /// The name is exactly three Hangul syllables. A digit or Latin letter may follow directly
    /// without being consumed, so a spec with a name glued to "500g" splits into the name and
    /// "500g".
    /// </summary>
    private static readonly Regex SpecNameRe = new(@"^(?<name>[가-힣]{3})(?:\s*[-/_~·]\s*|\s+|(?=[0-9A-Za-z]))(?<rest>\S.*)$", RegexOptions.Compiled);
    private static readonly HashSet<string> NotPersonNames = ["한라봉", "천혜향", "황금향", "황금배", "진지향", "고당도", "유기농", "무농약", "저농약", "국내산", "수입산", "중국산", "미국산", "신고배", "원황배", "추황배", "장십랑", "홍로사", "부사과", "감홍사", "시나노", "설향딸", "금실딸", "죽향딸", "매향딸", "성주참", "고랭지", "하우스", "노지산", "제주산", "청송사", "충주사", "영주사", "나주배", "상주곶", "대봉시", "반시감", "왕대추", "왕특대", "특대과", "대과일", "소과일", "중과일", "조생귤", "만생귤", "황제타", "경매품", "정품과", "명품과"];

    // 규격에서 무게 뒤에 급이 붙은 표기: "500g / 신고배", "1.5kg 특"
    private static readonly Regex WeightGradeRe = new(@"^(?<n>\d+(?:\.\d+)?)\s*(?<u>kg|k|㎏|키로|g)(?![a-z])\s*(?:[-/_·~]\s*|\s+)(?<rest>[^*xX×\s][^*×]*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>규격 앞에 붙은 세 글자 사람 이름을 출하자로 떼어 낸다. 판정은 보수적으로 —
    /// 성씨로 시작하고 품종·산지 단어가 아니며 품명에 없고, 출하자가 이미 있으면 같은 이름일 때만.</summary>
    public static (string Shipper, string Spec) SplitShipperFromSpec(string? shipper, string? spec, string? name = null)
    {
        string left = (shipper ?? "").Trim();
        string right = (spec ?? "").Trim();
        Match m = SpecNameRe.Match(right);
        if (!m.Success) return (left, right);
        string candidate = m.Groups["name"].Value, rest = m.Groups["rest"].Value.Trim();
        // Any failed test keeps both fields unchanged. An existing shipper is only confirmed,
        // never replaced.
        if (rest.Length == 0 || !Surnames.Contains(candidate[0]) || NotPersonNames.Contains(candidate)
            || (name ?? "").Contains(candidate, StringComparison.Ordinal) || (left.Length > 0 && !SameName(left, candidate)))
            return (left, right);
        return (candidate, rest);
    }

    /// <summary>공백을 한 칸으로 정리하고 "출하자:" 같은 접두사를 떼며 40자로 자른다.</summary>
    public static string CleanShipper(string? text)
    {
        string t = Regex.Replace((text ?? "").Trim(), @"\s+", " ");
        Match m = ShipperLabelRe.Match(t);
        if (m.Success) t = m.Groups["name"].Value.Trim();
        return t.Length > 40 ? t[..40].TrimEnd() : t;
    }

    /// <summary>규격 "500g / 신고배"처럼 무게 뒤에 급이 붙은 표기를 (무게, 급)으로 나눈다 — 단위는 "g" 또는 "kg"로 통일하고 소수점은 그대로 둔다. 나눌 수 없으면 null.</summary>
    public static (string Spec, string Grade)? SplitWeightGrade(string? spec)
    {
        // The rest may not start with *, x, × or a space, so "500g x 10" is not a weight/grade
        // pair.
        Match m = WeightGradeRe.Match((spec ?? "").Trim());
        if (!m.Success) return null;
        string rest = m.Groups["rest"].Value.Trim();
        // 뒤쪽도 수치+단위면 급이 아니다
        if (rest.Length == 0 || Regex.IsMatch(rest, @"^\d+(?:\.\d+)?\s*(kg|k|g|ml|l|㎏|키로)$", RegexOptions.IgnoreCase)) return null;
        // Every unit except g becomes "kg": "1.5키로 특" gives ("1.5kg", "특").
        string unit = m.Groups["u"].Value.ToLowerInvariant() == "g" ? "g" : "kg";
        return (m.Groups["n"].Value + unit, rest);
    }

    /// <summary>인식된 한 줄을 정돈한다 — 출하자 접두사 제거, 규격의 이름·무게/급 분리, 메모에 있는 출하자 정리, 바코드가 아닌 코드는 메모에 품번으로.</summary>
    public static void TidyLine(GeminiScanLine line)
    {
        // The shipper is cleaned first so that the name comparisons below see the tidied text.
        line.Shipper = CleanShipper(line.Shipper);
        // 규격 앞에 붙은 사람 이름은 출하자로
        (line.Shipper, line.Spec) = SplitShipperFromSpec(line.Shipper, line.Spec, line.Name);
        // 급 칸이 비어 있을 때만 규격의 무게/급을 나눈다
        if (string.IsNullOrWhiteSpace(line.Grade))
        {
            var wg = SplitWeightGrade(line.Spec);
            if (wg is not null) (line.Spec, line.Grade) = wg.Value;
        }
        string memo = (line.Memo ?? "").Trim();
        if (memo.Length > 0)
        {
            var kept = new List<string>();
            bool memoChanged = false;
            foreach (string seg in Regex.Split(memo, @"\s*[,/·]\s*").Select(x => x.Trim()).Where(x => x.Length > 0))
            {
                Match sm = ShipperLabelRe.Match(seg);
                string claim = sm.Success ? CleanShipper(sm.Groups["name"].Value) : "";
                // Only the first labelled shipper in the memo fills an empty shipper field; a
                // later different name stays in the memo.
                if (claim.Length > 0 && line.Shipper.Length == 0)
                {
                    line.Shipper = claim;
                    memoChanged = true;
                }
                else if (line.Shipper.Length > 0 && (SameName(seg, line.Shipper) || SameName(claim, line.Shipper)))
                    memoChanged = true; // 같은 출하자가 메모에도 있으면 메모에서 뺀다
                else kept.Add(seg);
            }
            // The memo is rejoined with ", " only when a segment was removed; otherwise its
            // original separators survive.
            if (memoChanged) memo = string.Join(", ", kept);
        }
        string code = (line.Barcode ?? "").Trim();
        if (code.Length == 0) line.Barcode = "";
        else if (BarcodeCheck.LooksLikeBarcode(code)) line.Barcode = Digits(code); // 바코드로 보이면 숫자만
        else
        {
            line.Barcode = "";
            string d = Digits(code);
            // 품번이 이미 메모에 있으면 덧붙이지 않는다
            bool already = d.Length > 0 ? Digits(memo).Contains(d, StringComparison.Ordinal) : memo.Contains(code, StringComparison.Ordinal);
            // The literal ", 품번 " repeats the ItemNoHead text and must stay in step with it.
            if (!already) memo = memo.Length == 0 ? ItemNoHead + code : memo + ", 품번 " + code;
        }
        line.Memo = memo;
    }

    // 공백을 빼고 대소문자를 무시해 같은 이름인지
    private static bool SameName(string a, string b)
    {
        string x = Regex.Replace(a ?? "", @"\s", ""), y = Regex.Replace(b ?? "", @"\s", "");
        // Two empty names are never equal.
        return x.Length > 0 && x.Equals(y, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>숫자만 뽑기(하이픈·공백 제거, 전각 숫자는 아스키로).</summary>
    public static string Digits(string s) => new((s ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    // ── 5. 사업자번호(10자리) 검산 + 거래처 찾기 ──

    public enum BizNoVerdict { None, Ours, Invalid, Matched, NameMismatch, NotFound, Ambiguous }
    public sealed record BizNoResult(BizNoVerdict Verdict, string Digits, Partner? Partner, string Message)
    {
        public string Formatted => InputFormat.BusinessNumber(Digits);
    }

    /// <summary>사업자등록번호 10자리의 검사숫자가 맞는지.</summary>
    public static bool IsValidBizNo(string raw)
    {
        string d = Digits(raw);
        if (d.Length != 10) return false;
        int[] w = [1, 3, 7, 1, 3, 7, 1, 3, 5];
        int sum = 0;
        for (int i = 0; i < 9; i++) sum += (d[i] - '0') * w[i];
        // The ninth digit counts twice: once with weight 5 in the loop and again as the tens of
        // digit×5. A ninth digit of 7 therefore adds 35 and then 3.
        sum += (d[8] - '0') * 5 / 10;
        // The tenth digit must equal (10 − sum mod 10) mod 10. A sum of 120 needs 0, and a sum of
        // 123 needs 7.
        return (10 - sum % 10) % 10 == d[9] - '0';
    }

    /// <summary>거래처 이름을 비교용 핵으로 — 회사명 약칭/공백/대소문자 정규화.</summary>
    public static string CoreName(string name) => Regex.Replace(PastedPartyNames.Clean(name ?? ""), @"\s", "").ToLowerInvariant();

    /// <summary>명세서 사업자번호 칸을 검산하고 등록된 공급처로 찾는다 — 읽은 상호가 등록 이름과 많이 다르면 확인을 묻는다.</summary>
    public static BizNoResult CheckSupplierBizNo(AppDb db, string bizNo, string readName)
    {
        string d = Digits(bizNo);
        if (d.Length == 0) return new BizNoResult(BizNoVerdict.None, "", null, "");
        string ours = Digits(db.GetSetting("company.business_number", ""));
        // Our own number, read for example from the buyer block, is recognised before the checksum
        // is applied.
        if (ours.Length == 10 && d == ours) return new BizNoResult(BizNoVerdict.Ours, d, null, "");
        if (!IsValidBizNo(d)) return new BizNoResult(BizNoVerdict.Invalid, d, null, "사업자번호를 확실히 못 읽었습니다");
        // 같은 번호의 공급처 계정이 여럿이면 하나를 고르지 않는다
        List<Partner> found = db.GetPartnerAccounts(PartnerKind.Supplier, d);
        // Several accounts share this number, so none is chosen and the user must pick.
        if (found.Count > 1) return new BizNoResult(BizNoVerdict.Ambiguous, d, null, $"같은 사업자번호의 관리 거래처 {found.Count}곳 · 이번 매입의 거래처를 선택하세요");
        Partner? p = PartnerAccounts.Unique(found);
        if (p is not null)
        {
            string name = (readName ?? "").Trim();
            // Names are compared after CoreName normalisation, and a similarity below 0.5 asks for
            // confirmation instead of rejecting.
            if (name.Length > 0 && GeminiScanService.NameSimilarity(CoreName(name), CoreName(p.Name)) < 0.5)
                return new BizNoResult(BizNoVerdict.NameMismatch, d, p, $"번호는 {p.Name}와 같은데 이름이 다릅니다 — 맞나요?");
            return new BizNoResult(BizNoVerdict.Matched, d, p, $"사업자번호 {InputFormat.BusinessNumber(d)}으로 찾음 ✔");
        }
        return new BizNoResult(BizNoVerdict.NotFound, d, null, "");
    }

    // ── 6. 조각 자르기 ──
    // 상자 좌표는 1000 기준 [y1,x1,y2,x2].

    /// <summary>[y1,x1,y2,x2](0~1000)를 0~1 사각형으로 — 범위 밖·뒤집힘·면적 60% 초과·page가 1보다 크면 null.</summary>
    public static RectangleF? ParseBox(int[] box, int page = 0)
    {
        // Page numbers above 1 are refused; this is also how EncodeBox blanks such boxes.
        if (box is null || box.Length != 4 || page > 1) return null;
        int y1 = box[0], x1 = box[1], y2 = box[2], x2 = box[3];
        // A zero-width or zero-height box is refused, as is any coordinate outside 0–1000.
        if (box.Any(v => v < 0 || v > 1000) || x2 <= x1 || y2 <= y1) return null;
        float h = (y2 - y1) / 1000f, w = (x2 - x1) / 1000f;
        // [0,0,800,800] covers 0.64 of the page and is dropped.
        if (h * w > 0.6f) return null; // 면적 60%를 넘는 상자는 버린다
        // The stored order is y first, while RectangleF takes x, y, width and height.
        return new RectangleF(x1 / 1000f, y1 / 1000f, w, h);
    }

    /// <summary>상자를 "y1,x1,y2,x2,page,scanId" 문자열로 — 상자가 올바르지 않으면 "".</summary>
    public static string EncodeBox(int[] box, int page, long scanId)
        => ParseBox(box, page) is not null
            ? $"{box[0]},{box[1]},{box[2]},{box[3]},{page},{scanId}"
            : "";

    /// <summary>EncodeBox 문자열을 풀어 0~1 사각형과 scanId 로 — 형식이나 상자가 올바르지 않으면 false.</summary>
    public static bool TryDecodeBox(string text, out RectangleF rect, out long scanId)
    {
        rect = RectangleF.Empty; scanId = 0;
        string[] p = (text ?? "").Split(',');
        // At least six fields are required; anything after the sixth is ignored.
        int[]? b = p.Length >= 6 && p.Take(5).All(s => int.TryParse(s, out _)) && long.TryParse(p[5], out scanId)
            ? p.Take(5).Select(int.Parse).ToArray() : null;
        // The assignment inside the condition stores the rectangle only when every earlier check
        // has passed; comparing it with itself is always true.
        return b is not null && ParseBox(b[..4], b[4]) is { } v && (rect = v) == v;
    }

    /// <summary>0~1 점을 시계방향 90/180/270도 돌린다.</summary>
    public static PointF RotatePoint(PointF p, int deg) => (((deg % 360) + 360) % 360) switch
    {
        90 => new PointF(1 - p.Y, p.X),
        180 => new PointF(1 - p.X, 1 - p.Y),
        270 => new PointF(p.Y, 1 - p.X),
        _ => p,
    };

    /// <summary>0~1 사각형을 시계방향으로 돌린다 — 두 모서리를 돌려 다시 사각형으로 만든다.</summary>
    public static RectangleF RotateRect(RectangleF r, int deg)
    {
        // After rotation the two corners are no longer top-left and bottom-right, hence the
        // min/max. At 90°, (0.1,0.2)–(0.3,0.5) becomes (0.5,0.1)–(0.8,0.3).
        PointF a = RotatePoint(new PointF(r.Left, r.Top), deg);
        PointF b = RotatePoint(new PointF(r.Right, r.Bottom), deg);
        return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    }

    /// <summary>점이 든 상자 중 가장 작은 것의 Index — 없으면 -1.</summary>
    public static int HitTest(IEnumerable<(int Index, RectangleF Box)> boxes, PointF p)
        => boxes.Where(b => b.Box.Contains(p)).OrderBy(b => b.Box.Width * b.Box.Height)
            .Select(b => (int?)b.Index).FirstOrDefault() ?? -1;

    // 단위 비교용 키 — 박스/개/kg/봉 표기를 하나로
    private static string UnitKey(string? unit)
    {
        string u = (unit ?? "").Trim().ToLowerInvariant();
        return u switch
        {
            "박스" or "bx" or "상자" or "box" or "ctn" => "box",
            "ea" or "개입" or "pcs" or "개" => "ea",
            "키로" or "킬로" or "kg" or "㎏" => "kg",
            "봉지" or "봉" => "봉",
            _ => u,
        };
    }

    /// <summary>두 단위가 같은지 — 한쪽이 비어 있으면 같다고 본다.</summary>
    public static bool SameUnit(string? a, string? b)
    {
        string x = UnitKey(a), y = UnitKey(b);
        // An empty unit matches any unit; unknown units are compared lowercased as written.
        return x.Length == 0 || y.Length == 0 || x == y;
    }

    // ── 7. 이미지 해시 ──

    /// <summary>사진/첨부의 해시 표기 — SHA-256 뒤에 텔레그램 고유 id가 있으면 " tg:"로 붙인다.</summary>
    public static string ComposeImageHash(string sha, string telegramUniqueId = "")
        => (sha.Trim() + (telegramUniqueId.Trim().Length > 0 ? " tg:" + telegramUniqueId.Trim() : "")).Trim();

    /// <summary>바이트의 SHA-256(소문자 16진).</summary>
    public static string Sha256Hex(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>파일의 SHA-256(소문자 16진) — 못 읽으면(손상/권한/없음) "".</summary>
    public static string FileSha256(string path)
    {
        // The file is shared for read and write so that it can be hashed while another process
        // still has it open.
        try
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return ""; }
    }
}
