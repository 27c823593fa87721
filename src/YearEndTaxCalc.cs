/*
 * Works out a year-end tax settlement from gross pay, social insurance and tax already withheld
 * (Paid) plus the employee's deduction inputs (Input), giving decided income tax, local tax and
 * the settlement differences. Compute builds header lines, then runs its local Path function
 * twice, once with itemized deductions and once with the standard tax credit, and keeps the result
 * with the lower decided tax. The chosen path's explanation lines are appended to the header,
 * followed by a checklist. The helpers EarnedDeduction, EarnedCredit, CardDeduction, ChildCredit
 * and Truncate10 are pure calculations, and W formats every amount shown in the lines.
 */
namespace JalvaTec;

/// <summary>연말정산 세액 계산 — 총급여·이미 뗀 세금과 직원이 낸 공제 자료로 결정세액과 정산 차액을 구한다.
/// <list type="number">
/// <item>총급여: 비과세를 뺀 급여 합계</item>
/// <item>근로소득금액 = 총급여 − 근로소득공제</item>
/// <item>과세표준 = 근로소득금액 − 소득공제 합계</item>
/// <item>산출세액 = 과세표준 × 기본세율(원 미만 버림) → 결정세액 = 산출세액 − 세액공제 합계</item>
/// <item>지방소득세 = 결정세액의 10%(원 미만 버림)</item>
/// </list>
/// 항목별 공제와 표준세액공제 두 경로를 모두 계산해 결정세액이 적은 쪽을 쓴다.
/// <see cref="MinYear"/> 이전 귀속은 <see cref="Supported"/>=false이며 계산 결과에 경고 줄을 붙인다.</summary>
internal static class YearEndTaxCalc
{
    /// <summary>
    /// Besides Supported and the warning text, ChildCredit matches this value exactly to pick its
    /// middle rate set, so changing it also moves that branch.
    /// </summary>
    internal const int MinYear = 2024;

    /// <summary>
    /// Dependents excludes the employee, since Compute adds one for self. A BirthOrder of zero or
    /// below means no birth or adoption that year. Culture spending is merged into debit spending
    /// when gross pay is above 70,000,000.
    /// </summary>
    internal sealed record Input
    {
        public int Dependents { get; init; }
        public int Elderly { get; init; }
        public int Disabled { get; init; }
        public bool Woman { get; init; }
        public bool SingleParent { get; init; }
        public int Children { get; init; }
        public int BirthOrder { get; init; }
        public decimal Credit { get; init; }
        public decimal Debit { get; init; }
        public decimal Culture { get; init; }
        public decimal Market { get; init; }
        public decimal Transit { get; init; }
        public decimal Housing { get; init; }
        public decimal Insurance { get; init; }
        public decimal MedicalSelf { get; init; }
        public decimal MedicalOther { get; init; }
        public decimal Education { get; init; }
        public decimal Donation { get; init; }
        public decimal PensionSaving { get; init; }
        public decimal Irp { get; init; }
        public decimal Rent { get; init; }
    }

    /// <summary>
    /// Pension is deducted on both paths, but HealthLtc and Employment are deducted only on the
    /// itemized path.
    /// </summary>
    internal sealed record Paid(decimal Gross, decimal Pension, decimal HealthLtc, decimal Employment, decimal IncomeTaxPaid, decimal LocalTaxPaid);

    /// <summary>
    /// Standard records which path produced the figures, and Lines carries the full explanation
    /// text after Compute replaces it.
    /// </summary>
    internal sealed record Result(decimal EarnedDeduction, decimal EarnedIncome, decimal IncomeDeductions, decimal TaxBase,
                           decimal ComputedTax, decimal TaxCredits, bool Standard, decimal DecidedTax, decimal DecidedLocal,
                           decimal Diff, decimal DiffLocal, IReadOnlyList<string> Lines);

    /// <summary>
    /// Shows whole won with thousands separators, for example 1234567.8 becomes "1,234,568"; stored
    /// values are not changed by this.
    /// </summary>
    static string W(decimal v) => v.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>근로소득공제 — 총급여 구간식, 한도 2,000만 원.</summary>
    internal static decimal EarnedDeduction(decimal gross) =>
        Math.Min(20_000_000m, gross <= 5_000_000m ? gross * 0.7m
            : gross <= 15_000_000m ? 3_500_000m + (gross - 5_000_000m) * 0.4m
            : gross <= 45_000_000m ? 7_500_000m + (gross - 15_000_000m) * 0.15m
            : gross <= 100_000_000m ? 12_000_000m + (gross - 45_000_000m) * 0.05m
            : 14_750_000m + (gross - 100_000_000m) * 0.02m);

    /// <summary>근로소득세액공제 — 산출세액 130만 원까지 55%, 넘는 부분 30%, 총급여에 따라 줄어드는 한도 안에서(원 미만 버림).</summary>
    internal static decimal EarnedCredit(decimal computedTax, decimal gross)
    {
        // The two bands meet at 715,000 (1,300,000 × 0.55); for example, a computed tax of
        // 2,000,000 gives 715,000 + 700,000 × 0.30 = 925,000.
        decimal credit = computedTax <= 1_300_000m ? computedTax * 0.55m : 715_000m + (computedTax - 1_300_000m) * 0.30m;
        // Caps step down with gross pay but never fall below each band's floor; for example, gross
        // 38,000,000 gives 740,000 − 5,000,000 × 0.008 = 700,000.
        decimal cap = gross <= 33_000_000m ? 740_000m
            : gross <= 70_000_000m ? Math.Max(660_000m, 740_000m - (gross - 33_000_000m) * 0.008m)
            : gross <= 120_000_000m ? Math.Max(500_000m, 660_000m - (gross - 70_000_000m) * 0.5m)
            : Math.Max(200_000m, 500_000m - (gross - 120_000_000m) * 0.5m);
        // The cap applies before flooring, so the result is always a whole won.
        return Math.Floor(Math.Min(credit, cap));
    }

    /// <summary>신용카드 등 소득공제 — 총급여의 25%를 넘게 쓴 부분에 수단별 공제율을 곱하고, 기본 한도와 추가공제 한도를 적용한다.</summary>
    internal static decimal CardDeduction(decimal gross, Input i)
    {
        // rem is the spending threshold still to be absorbed, and it is used up category by
        // category in call order.
        decimal rem = gross * 0.25m;                                   // 총급여의 25% 초과분만 공제(지출 기본공제)
        decimal Take(decimal v)
        {
            // Take returns only the part of v above what remains of the threshold and lowers rem
            // by the part it absorbed. This means credit card spending, the 15% category, soaks up
            // the threshold first.
            decimal t = Math.Min(v, rem);
            rem -= t;
            return v - t;
        }
        // Example: gross 40,000,000 gives rem 10,000,000, so credit spending of 12,000,000 leaves
        // 2,000,000 and debit spending of 5,000,000 is kept in full, for a total of 300,000 +
        // 1,500,000 = 1,800,000.
        decimal credit = Take(i.Credit);
        bool lowIncome = gross <= 70_000_000m;
        decimal dc = Take(i.Debit + (lowIncome ? 0m : i.Culture));     // 총급여 7,000만 초과는 문화비를 직불카드에 합산
        decimal culture = lowIncome ? Take(i.Culture) : 0m;
        decimal market = Take(i.Market), transit = Take(i.Transit);
        decimal total = credit * 0.15m + dc * 0.30m + culture * 0.30m + market * 0.40m + transit * 0.40m;
        decimal limit = gross <= 70_000_000m ? 3_000_000m : 2_500_000m;
        decimal bonus = gross <= 70_000_000m ? 3_000_000m : 2_000_000m;  // 문화비·전통시장·대중교통 추가공제 한도
        // Only the amount over the basic limit can be added back, and it is capped by the culture,
        // market and transit share and by bonus. Example: a total of 3,600,000 with 400,000 from
        // market gives an extra of min(600,000, 400,000) = 400,000, so the deduction is 3,400,000.
        decimal extra = Math.Min(Math.Max(0m, total - limit), Math.Min(culture * 0.30m + market * 0.40m + transit * 0.40m, bonus));
        return Math.Floor(Math.Min(total, limit) + extra);
    }

    /// <summary>이 년도(귀속 연도)를 이 산식이 지원하는지 — <see cref="MinYear"/> 이전 귀속이면 계산 결과에 경고 줄을 붙인다.</summary>
    internal static bool Supported(int year) => year >= MinYear;

    /// <summary>자녀세액공제 — 8세 이상 자녀: 2025귀속부터 1명 25만/2명 55만 + 셋째부터 1명당 40만, 2024귀속 15만/35만 + 30만, 그 이전 15만/30만 + 30만.
    /// 출생·입양 추가공제: 첫째 30만/둘째 50만/셋째 이상 70만.</summary>
    internal static decimal ChildCredit(int year, int children, int birthOrder)
    {
        // p1 is always assigned by the switch below.
        decimal f, s, n, p1;        // 자녀 1명·2명·셋째부터 1명당 + 출생·입양 추가공제
        if (year >= 2025)
        {
            f = 250_000m; s = 550_000m; n = 400_000m;
        }
        else if (year == MinYear)
        {
            f = 150_000m; s = 350_000m; n = 300_000m;
        }
        else
        {
            f = 150_000m; s = 300_000m; n = 300_000m;
        }
        // Zero or negative children give nothing. Example for 2025: three children give 550,000 +
        // 400,000 × 1 = 950,000.
        decimal c8 = children <= 0 ? 0m : children == 1 ? f : s + n * (children - 2);
        // The case >= 3 pattern covers every higher order, and the default covers zero and
        // negative values.
        switch (birthOrder)
        {
            case 1: p1 = 300_000m; break;
            case 2: p1 = 500_000m; break;
            case >= 3: p1 = 700_000m; break;
            default: p1 = 0m; break;
        }
        return c8 + p1;
    }

    internal static Result Compute(int year, Paid p, Input i)
    {
        // Holds the header lines; the chosen path's lines and the checklist are added to it later.
        List<string> lines = new();
        // Example: gross 50,000,000 gives 12,000,000 + 5,000,000 × 0.05 = 12,250,000, so earned
        // income is 37,750,000.
        decimal ed = Math.Floor(EarnedDeduction(p.Gross));                              // 근로소득공제
        decimal earned = Math.Max(0m, p.Gross - ed);                                     // 근로소득금액
        lines.Add("■ 총급여 " + W(p.Gross) + "원 (비과세 빼고, 급여관리대장·추가 지급 합)");
        lines.Add($"  근로소득공제 {W(ed)}원 → 근로소득금액 {W(earned)}원");
        // The warning is only added as text; the calculation below still runs for any year.
        if (!Supported(year))
            lines.Add($"⚠ {MinYear - 1}년 이전 귀속은 지원하지 않습니다 — 세율·공제가 달라 홈택스 계산기를 쓰세요. 아래는 {MinYear}년 이후 계산식입니다.");

        int people = 1 + i.Dependents;
        // both only affects the explanation text. The women's deduction is dropped whenever
        // SingleParent is set.
        bool both = i.Woman && i.SingleParent;                         // 부녀자·한부모 둘 다 해당 시 한부모만
        bool woman = i.Woman && !i.SingleParent;
        // Example: two dependents and one elderly person give 1,500,000 × 3 + 1,000,000 =
        // 5,500,000.
        decimal personal = 1_500_000m * people + 1_000_000m * i.Elderly + 2_000_000m * i.Disabled
                           + (woman ? 500_000m : 0m) + (i.SingleParent ? 1_000_000m : 0m);   // 인적공제
        // Computed once and shared by both paths.
        decimal card = CardDeduction(p.Gross, i);                       // 신용카드 등 소득공제

        // 항목별 공제와 표준세액공제 두 경로를 계산해 결정세액이 적은 쪽을 고른다.
        Result Path(bool standard)
        {
            // On the standard path, health and long-term care, employment insurance and housing
            // amounts are not deducted.
            decimal plus = standard ? 0m : p.HealthLtc + p.Employment + i.Housing;   // 표준세액공제를 고르면 특별소득공제는 없음
            decimal deductions = personal + p.Pension + plus + card;
            decimal taxBase = Math.Max(0m, earned - deductions);
            decimal computed = Math.Floor(SeveranceCalc.BasicTax(taxBase));            // 산출세액(원 미만 버림)
            decimal credit1 = EarnedCredit(computed, p.Gross);                          // 근로소득세액공제
            decimal child = ChildCredit(year, i.Children, i.BirthOrder);                // 자녀세액공제
            // Pension savings count up to 6,000,000 and, together with IRP, up to 9,000,000; for
            // example, 7,000,000 and 4,000,000 give 9,000,000.
            decimal pensionCap = Math.Min(Math.Min(i.PensionSaving, 6_000_000m) + i.Irp, 9_000_000m);   // 연금계좌 합계(900만 한도)
            decimal pensionRate = p.Gross <= 55_000_000m ? 0.15m : 0.12m;               // 총급여 5,500만 이하 15%, 초과 12%
            decimal dcPension = Math.Min(i.PensionSaving, 6_000_000m);                  // 연금저축(600만 한도)
            // Each part is floored separately; for example, 6,000,000 × 0.15 + 3,000,000 × 0.15
            // gives 900,000 + 450,000.
            decimal pension = Math.Floor(dcPension * pensionRate) + Math.Floor((pensionCap - dcPension) * pensionRate);
            decimal insurance = 0m, medical = 0m, education = 0m, donation = 0m, rent = 0m;
            if (!standard)
            {
                insurance = Math.Floor(Math.Min(i.Insurance, 1_000_000m) * 0.12m);                  // 보장성 한도 100만
                decimal medThreshold = p.Gross * 0.03m;
                // Others' medical costs count only above 3% of gross, capped at 7,000,000. Any
                // threshold they leave unused is then taken from the employee's own costs.
                decimal excludedMedical = Math.Min(Math.Max(0m, i.MedicalOther - medThreshold), 7_000_000m);
                decimal includedMedical = Math.Max(0m, i.MedicalSelf - Math.Max(0m, medThreshold - i.MedicalOther));
                // Example: gross 40,000,000 gives a threshold of 1,200,000; others' costs of
                // 1,000,000 give 0, and own costs of 2,000,000 give 1,800,000, so the credit is
                // 270,000.
                medical = Math.Floor((excludedMedical + includedMedical) * 0.15m);
                education = Math.Floor(i.Education * 0.15m);
                // Example: a donation of 12,000,000 gives 1,500,000 + 2,000,000 × 0.30 =
                // 2,100,000.
                donation = Math.Floor(i.Donation <= 10_000_000m ? i.Donation * 0.15m : 1_500_000m + (i.Donation - 10_000_000m) * 0.30m);
                // Above 80,000,000 gross the rate is zero, so no rent credit is given.
                rent = Math.Floor(Math.Min(i.Rent, 10_000_000m) * (p.Gross <= 55_000_000m ? 0.17m : p.Gross <= 80_000_000m ? 0.15m : 0m));
            }
            decimal stdCredit = standard ? 130_000m : 0m;                                // 표준세액공제
            // Capping at computed keeps the decided tax from going below zero.
            decimal taxCredits = Math.Min(computed, credit1 + child + pension + insurance + medical + education + donation + rent + stdCredit);
            decimal decided = Math.Floor(computed - taxCredits);                        // 결정세액
            decimal local = Math.Floor(decided * 0.1m);                                 // 지방소득세(결정세액 10%, 원 미만 버림)
            // A positive diff means more is owed and a negative diff means a refund, which is the
            // sign Way reads.
            decimal diff = Truncate10(decided - p.IncomeTaxPaid);                       // 이미 뗀 세금과의 차이 — 10원 미만 절사
            decimal diffLocal = Truncate10(local - p.LocalTaxPaid);
            List<string> pathLines = new()
            {
                "■ 소득공제 " + W(deductions) + "원",
                $"  · 인적공제 {W(personal)}원 = 기본 150만 × {people}명(본인 포함)"
                    + (i.Elderly > 0 ? $" + 경로 100만 × {i.Elderly}" : "")
                    + (i.Disabled > 0 ? $" + 장애인 200만 × {i.Disabled}" : "")
                    + (woman ? " + 부녀자 50만" : "")
                    + (i.SingleParent ? " + 한부모 100만" : "")
                    + (both ? " (부녀자·한부모 둘 다 해당하면 한부모만 받습니다)" : ""),
                "  · 연금보험료(국민연금 직원 몫) " + W(p.Pension) + "원",
                standard ? "  · 특별소득공제 없음(표준세액공제를 선택한 경우)"
                    : "  · 특별소득공제 " + W(plus) + "원 = 건강·장기요양 " + W(p.HealthLtc) + " + 고용보험 " + W(p.Employment)
                      + (i.Housing > 0 ? " + 주택자금 " + W(i.Housing) : ""),
                "  · 신용카드 등 " + W(card) + "원 (총급여의 25% " + W(p.Gross * 0.25m) + "원을 넘게 쓴 부분)",
                "■ 과세표준 = " + W(earned) + " − " + W(deductions) + " = " + W(taxBase) + "원" + " → 산출세액 " + W(computed) + "원(기본세율)",
                "■ 세액공제 " + W(taxCredits) + "원" + (taxCredits == computed && computed > 0 ? " (산출세액까지만)" : ""),
                "  · 근로소득세액공제 " + W(credit1) + "원",
            };
            // This is the same list as pathLines, not a copy, so the additions below go into it.
            List<string> taxCreditLines = pathLines;
            if (child > 0)
                taxCreditLines.Add($"  · 자녀세액공제 {W(child)}원 (8세 이상 자녀 {i.Children}명"
                    + (i.BirthOrder > 0 ? ", 그해 출산·입양 " + (i.BirthOrder >= 3 ? "셋째 이상" : i.BirthOrder == 2 ? "둘째" : "첫째") : "") + ")");
            if (pension > 0) taxCreditLines.Add($"  · 연금계좌세액공제 {W(pension)}원 ({W(pensionCap)}원 × {(p.Gross <= 55_000_000m ? 15 : 12)}%)");
            if (standard)
            {
                taxCreditLines.Add("  · 표준세액공제 " + W(130_000m) + "원 (특별세액공제·특별소득공제 대신 — 이쪽이 세금이 적음)");
            }
            else
            {
                if (insurance > 0) taxCreditLines.Add("  · 보험료 " + W(insurance) + "원 (보장성 보험료 100만 원까지 × 12%)");
                if (medical > 0) taxCreditLines.Add($"  · 의료비 {W(medical)}원 (총급여 3% {W(p.Gross * 0.03m)}원 넘는 부분 × 15%)");
                if (education > 0) taxCreditLines.Add("  · 교육비 " + W(education) + "원 (× 15%)");
                if (donation > 0) taxCreditLines.Add("  · 기부금 " + W(donation) + "원");
                if (rent > 0) taxCreditLines.Add("  · 월세 " + W(rent) + "원");
            }
            taxCreditLines.Add($"■ 결정세액 {W(decided)}원 · 지방소득세 {W(local)}원");
            taxCreditLines.Add("■ 이미 뗀 세금(기납부) 소득세 " + W(p.IncomeTaxPaid)
                + "원 · 지방소득세 " + W(p.LocalTaxPaid) + "원");
            taxCreditLines.Add("■ 정산 결과: 소득세 " + Way(diff) + ", 지방소득세 " + Way(diffLocal));
            return new Result(ed, earned, deductions, taxBase, computed, taxCredits, standard, decided, local,
                              diff, diffLocal, taxCreditLines);
        }

        // Turns the sign of a difference into owe, refund or zero wording, showing the absolute
        // amount.
        string Way(decimal v) => v > 0 ? W(v) + "원 더 냄(2월 급여에서 더 뗌)"
            : v < 0 ? W(-v) + "원 환급(2월 급여 때 돌려줌)"
            : "0원(더 내거나 돌려받을 것 없음)";

        Result c = Path(false), s = Path(true);
        // On equal decided tax the itemized result is kept, because the comparison is strict.
        Result best = s.DecidedTax < c.DecidedTax ? s : c;
        lines.AddRange(best.Lines);
        lines.Add($"  (비교: 항목별 공제로 하면 결정세액 {W(c.DecidedTax)}원, 표준세액공제로 하면 {W(s.DecidedTax)}원 — 적은 쪽으로 계산)");
        lines.Add("■ 챙길 것");
        lines.Add("  · 직원에게 소득·세액공제 신고서와 홈택스 간소화 PDF를 받아 금액을 옮겨 적습니다(1월 15일부터 간소화 자료가 열림).");
        lines.Add("  · 정산 결과는 2월분 급여 때 더 떼거나 돌려주고, 3월 10일까지 원천세 신고(연말정산 A04)·근로소득 지급명세서를 냅니다.");
        lines.Add("  · 이 계산에 넣지 않은 것: 중소기업 취업자 감면, 주택자금 세부 한도, 외국인, 중도퇴사, 고향사랑·정치자금 기부, 결혼세액공제 — 해당하면 회계사무실과 확인하세요.");
        lines.Add("  · 신용카드 등: 그해에만 있던 공제율 한시 상향·소비 증가분 추가 공제(2024년 등)는 반영하지 않았습니다 — 해당하면 홈택스 계산기로 확인하세요.");
        // Added only for years from 2026 on.
        if (year >= 2026)
            lines.Add("  · 자녀 수에 따른 2026 카드 공제 한도 늘림은 반영하지 않았습니다 — 자녀가 있으면 카드 공제가 더 클 수 있어요(홈택스 계산기로 확인).");
        // The with expression copies the chosen result but swaps in the combined header, path and
        // checklist lines.
        return best with { Lines = lines };
    }

    /// <summary>10원 미만 절사 — 이미 뗀 세금과의 차이에 쓴다.</summary>
    internal static decimal Truncate10(decimal v)
    {
        // Example: 1,237 becomes 1,230.
        if (v >= 0) return Math.Floor(v / 10) * 10;
        // Example: −1,237 gives −floor(123.7) × 10 = −1,230, so negative values also move toward
        // zero.
        decimal r = -Math.Floor(-v / 10) * 10;
        return r;                                                     // 음수는 0 방향으로
    }
}
