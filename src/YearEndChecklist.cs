using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalvaTec;

/// <summary>
/// 연말정산(모두채움) 진행표 — "지금 어디까지 됐나"를 보기.
/// 진짜 정산(세액 계산)은 회계사무실이 하고, 여기서는 그 사이 서류·일정만 챙긴다.
/// </summary>
internal static class YearEndChecklist
{
    /// <summary>서류 종류 이름 — 등록 문서에서 진행표를 채울 때 쓴다.</summary>
    internal const string DocDeclaration = "연말정산 공제신고서";
    internal const string DocSimplified = "연말정산 간소화 PDF";
    internal const string DocWithholding = "원천징수영수증";

    /// <summary>"12~3월에만 젤 위에 띄우기" 상태(settings)</summary>
    internal const string AlertKey = "payroll.yearend.alert";

    /// <summary>
    /// 단계 5개(순서가 곧 연말정산 진행순): 서류 받기 → 전달 → 원천징수영수증 → 교부.
    /// </summary>
    internal static readonly string[] Steps = ["공제신고서 수령", "간소화 PDF 수령", "회계사무실 전달", "원천징수영수증 수령", "직원 교부"];

    /// <summary>
    /// Step numbers are 1-based positions in Steps. Steps 3 and 5 have no document type, so they
    /// are only ever ticked by hand.
    /// </summary>
    internal static readonly (int Step, string Doc)[] DocSteps =
    [
        (1, DocDeclaration), (2, DocSimplified), (4, DocWithholding),
    ];

    /// <summary>
    /// 연말정산 달력(정부 일정 기준 — 바뀌면 수정, 편집 화면은 안 만든다).
    /// 12/1은 "준비"(필요서류·중도퇴사 건·부양가족), 1/15 직전후로 간소화 공개, 3/10 전후가 제출 마감.
    /// </summary>
    internal static IReadOnlyList<Event> Schedule(int taxYear)
    {
        // January to March events belong to the following calendar year, so a 2025 tax year ends
        // with 2026-03-10.
        var y = taxYear + 1; // 1~3월 일정 = 귀속년도 다음 해
        return
        [
            new(new DateTime(taxYear, 12, 1), "연말정산 준비", "직원에게 1월 일정 알리기 · 부양가족·주소 바뀐 것 확인"),
            new(new DateTime(y, 1, 15), "홈택스 간소화 자료 열림", "직원에게 간소화 PDF 내려받으라고 알리기"),
            new(new DateTime(y, 1, 31), "직원 서류 받기", "소득·세액공제 신고서 + 간소화 PDF → 회계사무실에 넘기기"),
            new(new DateTime(y, 2, DateTime.DaysInMonth(y, 2)), "2월분 급여 때 정산", "환급·추가 징수를 2월 급여에 반영"),
            new(new DateTime(y, 3, 10), "지급명세서 제출", "근로소득 지급명세서 제출(홈택스·회계사무실) · 원천징수영수증 직원에게"),
        ];
    }

    /// <summary>기준일이 속한 연말정산 귀속년도 — 1~3월은 전년, 그 외는 그해.</summary>
    internal static int TaxYearFor(DateTime today) => today.Month <= 3 ? today.Year - 1 : today.Year;

    /// <summary>이 일정에서 지금(기준일) 가장 가까운 일정(오늘~나중 것 중 처음). 다 지났으면 null.</summary>
    internal static Event? Next(int taxYear, DateTime today) => Schedule(taxYear).FirstOrDefault(e => e.Date >= today.Date);

    /// <summary>이번 연말정산에 서류·정산을 챙길 직원 — 그 귀속년도에 급여 기록이 있었던 사람과, 그해까지 입사한 재직자.</summary>
    internal static List<Employee> Targets(AppDb db, int taxYear)
    {
        // The first item of each Cells key is matched against employee Id, so anyone with any pay
        // record in the tax year counts, even if they have since left.
        var paid = YearEndCalc.Cells(db, taxYear).Keys.Select(k => k.Item1).ToHashSet();
        return db.GetEmployees(true)
            .Where(e => paid.Contains(e.Id)
                || (e.IsActive && (!DateTime.TryParse(e.HireDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var h) || h.Year <= taxYear)))
            .OrderBy(e => e.IsActive ? 0 : 1).ThenBy(e => e.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// 홈 배너 문구 — 12월~이듬해 3/10, 표시 설정이 켜져 있을 때만.
    /// 대상 직원 중 단계를 다 체크하지 않은 사람이 하나라도 남아 있으면 띄운다.
    /// </summary>
    /// <returns>제목·한 줄 요약 — 제목 '🧾 2025년 귀속 연말정산', 요약은 다가오는 날짜 + 진행률.</returns>
    internal static (string Title, string Summary)? Alert(AppDb db, DateTime today)
    {
        // Only an explicit "0" hides the banner, and a missing setting defaults to shown.
        if (db.GetSetting(AlertKey, "1") == "0") return null;
        int taxYear = TaxYearFor(today);
        // TaxYearFor maps January to March to the previous year, so one window works for both
        // ends. For example, 2026-02-05 gives tax year 2025 and the window 2025-12-01 to
        // 2026-03-10, both ends included.
        if (today.Date < new DateTime(taxYear, 12, 1) || today.Date > new DateTime(taxYear + 1, 3, 10)) return null;
        var targets = Targets(db, taxYear);
        if (targets.Count == 0) return null;
        var checks = db.GetYearEndChecks(taxYear);
        int docDone = targets.Count(e => checks.TryGetValue(e.Id, out var c) && c.Has(1) && c.Has(2));
        // Done means every step is checked, so the count must equal Steps.Length, which is 5.
        int done = targets.Count(e => checks.TryGetValue(e.Id, out var c) && c.Count == Steps.Length);
        if (done == targets.Count) return null; // 전원이 다 끝냈으면 배너가 할 일 없음

        // The window check above keeps today on or before 3/10, the last event, so ev is never
        // null here.
        var ev = Next(taxYear, today);
        var dday = (ev.Date - today.Date).Days;
        var title = $"🧾 {taxYear}년 귀속 연말정산";
        var summary = $"{ev.Date.Month}/{ev.Date.Day} {ev.Title} ({(dday == 0 ? "오늘" : $"D-{dday}")}) — {ev.Detail}\n서류 받은 직원 {docDone}/{targets.Count}명 · 다 끝난 직원 {done}명  ›";
        return (title, summary);
    }

    /// <summary>
    /// 서류 기록으로 진행표 채우기 — 공제신고서·간소화 PDF·원천징수영수증 단계를
    /// 귀속년도 12/1 이후 그 문서를 올린 날로 체크한다.
    /// 이미 체크된 칸이나 해당 문서가 없는 칸은 손대지 않는다(손으로 적은 정보가 덮어써지지 않게).
    /// </summary>
    /// <returns>채운 칸 수(바꾼 직원 수는 아님 — 화면에서 다시 그린다).</returns>
    internal static int SyncFromDocs(AppDb db, int taxYear)
    {
        // Uploads before December 1 of the tax year are ignored, so last season's documents do not
        // tick this year.
        var from = new DateTime(taxYear, 12, 1);
        var checks = db.GetYearEndChecks(taxYear);
        int filled = 0;
        foreach (var emp in Targets(db, taxYear))
        {
            var docs = db.GetHrDocuments(emp.Id);

            foreach (var (step, doc) in DocSteps)
            {
                if (checks.TryGetValue(emp.Id, out var cur) && cur.Has(step)) continue;
                // Only the first 10 characters, the date part, are parsed. Unparseable dates
                // become MinValue and are dropped by the from filter.
                var dates = docs.Where(d => d.DocType == doc).Select(d => DateTime.TryParse(d.CreatedAt.Length >= 10 ? d.CreatedAt[..10] : d.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTime.MinValue).Where(t => t >= from).ToList();
                if (dates.Count == 0) continue;
                db.SetYearEndStep(taxYear, emp.Id, step, true, dates.Min()); // '제일 먼저 올라온 날'을 받은 날로
                filled++;
            }
        }

        return filled;
    }

    /// <summary>
    /// 연말정산 달력 한 줄(정부·국세청이 정한 일정을 앱의 연말정산 진행표에 옮긴 것) — 언제 어떤 서류가 준비되는지 직원에게 안내할 때 쓴다.
    /// </summary>
    internal sealed record Event(DateTime Date, string Title, string Detail);
}

/// <summary>원천징수영수증(국세청 양식) — 대장과의 대조 문구·2월 정산 금액 도우미.</summary>
internal static class YearEndCompare
{
    /// <summary>
    /// 원천징수영수증 한 칸
    /// (원천징수영수증에서 비교·표시하는 칸 — 키로 영수증 값을 찾고, Ours()로 직원 대장 계산값을 붙인다).
    /// </summary>
    internal sealed record Field(string Key, string Label, string Where, bool Compare, string Hint);

    /// <summary>원천징수영수증에서 읽는 칸(대장과 비교하지 않는 칸은 Compare=false).</summary>
    internal static readonly Field[] Fields =
    [
        new("total", "총급여", "급여·상여 등 합계(총급여)", true, "급여관리대장에 저장 안 한 달·빠진 추가 지급, 또는 식대 등 비과세를 다르게 본 경우"),
        new("nontax", "비과세 소득", "비과세소득 계", true, "식대·교통비를 과세/비과세로 다르게 적은 경우"),
        new("pension", "국민연금보험료", "국민연금보험료(공적연금)", true, "공제를 손으로 수정한 달(추정)이 있거나 연금 기준소득월액이 다른 경우"),
        new("health", "건강보험료(장기요양 포함)", "건강보험료(노인장기요양보험료 포함)", true, "공제를 손으로 수정한 달(추정), 건강보험 연말 정산분이 들어간 경우"),
        new("employment", "고용보험료", "고용보험료", true, "공제를 손으로 수정한 달(추정)이 있는 경우"),
        new("paid_income", "기납부 소득세", "기납부세액 — 주(현)근무지 소득세", true, "공제를 손으로 수정한 달(추정)이거나 소득세를 직접 넣은 달이 있는 경우"),
        new("paid_local", "기납부 지방소득세", "기납부세액 — 주(현)근무지 지방소득세", true, "소득세와 같이 확인"),
        new("decided_income", "결정세액 소득세", "결정세액 — 소득세", false, ""),
        new("decided_local", "결정세액 지방소득세", "결정세액 — 지방소득세", false, ""),
    ];

    /// <summary>영수증 한 칸(항목 키)에 맞는 직원 대장 계산값 — 대장에 없는 칸은 0.</summary>
    internal static decimal Ours(string key, YearEndCalc.Line l) => key switch
    {
        "total" => l.Taxable,
        "nontax" => l.NonTaxable,
        "pension" => l.Pension,
        "health" => l.Health + l.Ltc,
        "employment" => l.Employment,
        "paid_income" => l.IncomeTax,
        "paid_local" => l.LocalTax,
        _ => 0m,
    };

    /// <summary>
    /// 원천징수영수증 vs 직원 대장 — (읽은 칸 수, 어긋난 칸 수). 영수증이 없으면 (0,0).
    /// </summary>
    internal static (int Read, int Mismatched) Status(IReadOnlyDictionary<string, decimal>? receipt, YearEndCalc.Line? line)
    {
        if (receipt == null) return (0, 0);
        int read = 0, miss = 0;
        foreach (var f in Fields.Where(f => f.Compare))
            if (receipt.TryGetValue(f.Key, out var v))
            {
                read++;
                // Without a ledger line every receipt value is compared with 0, so any nonzero
                // field counts as a mismatch.
                if (v != (line == null ? 0m : Ours(f.Key, line))) miss++;
            }

        return (read, miss);
    }

    /// <summary>진행(같음/차이) — '⚠ 차이 3' 또는 '✔ 같음'.</summary>
    internal static string StatusText(IReadOnlyDictionary<string, decimal>? receipt, YearEndCalc.Line? line)
    {
        var (read, miss) = Status(receipt, line);
        // An empty string results both for no receipt and for a receipt with none of the compared
        // fields.
        return read == 0 ? "" : miss == 0 ? "✔ 같음" : $"⚠ 차이 {miss}";
    }

    /// <summary>
    /// 결정세액 - 기납부세액(소득세·지방소득세) — 2월 급여 정산에서 직원 급여에 옮기는 금액(양수면 추가 징수, 음수면 환급). 영수증에 결정세액 소득세가 없으면 null.
    /// </summary>
    internal static (decimal Income, decimal Local)? Settlement(IReadOnlyDictionary<string, decimal>? receipt, YearEndCalc.Line? line)
    {
        if (receipt == null || !receipt.TryGetValue("decided_income", out var decided)) return null;
        // If the receipt has no decided local tax, it falls back to 10% of decided income tax,
        // passed through PayrollCalc.Floor10.
        var dl = receipt.TryGetValue("decided_local", out var dlv) ? dlv : PayrollCalc.Floor10(decided * 0.1m);
        var pi = receipt.TryGetValue("paid_income", out var pv) ? pv : line?.IncomeTax ?? 0m;
        // When the receipt gives paid income tax but not paid local tax, local is derived from
        // that receipt figure rather than the ledger, so both come from one source. The ledger is
        // used only when neither is present.
        var pl = receipt.TryGetValue("paid_local", out var plv) ? plv : receipt.ContainsKey("paid_income") ? PayrollCalc.Floor10(pi * 0.1m) : line?.LocalTax ?? 0m;
        // For example, decided 500,000 minus paid 620,000 gives -120,000, a refund.
        return (Income: decided - pi, Local: dl - pl);
    }

    /// <summary>'소득세 추가 징수 N원 · ... → 직원 급여에서 N원 더 뗌' 같은 문구.</summary>
    internal static string SettlementText((decimal Income, decimal Local) s)
    {
        // Income -120,000 plus Local -12,000 gives a total of -132,000, shown as 132,000 won paid
        // to the employee.
        decimal total = s.Income + s.Local;
        return $"2월 급여 정산: {win("소득세", s.Income)} · {win("지방소득세", s.Local)} → {(total == 0 ? "더하고 뺄 것 없음" : total < 0 ? "직원에게 " + UiHelpers.Money(-total) + "원 더 줌" : "직원 급여에서 " + UiHelpers.Money(total) + "원 더 뗌")}";
    }

    internal static string win(string name, decimal v) => v == 0 ? $"{name} 0원" : v > 0 ? $"{name} 추가 징수 {UiHelpers.Money(v)}원" : $"{name} 환급 {UiHelpers.Money(-v)}원";
}
