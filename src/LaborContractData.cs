namespace JalvaTec;

/// <summary>근로계약서에 들어가는 칸 값(화면 ↔ HTML 주입 JSON). 사람/가게 정보는
/// 설정에 기억해 두고, 나머지(계약 종류·근로조건·주차·특약·도장)는 매번 다시 확인한다.</summary>
internal sealed record LaborContractData
{
    /// <summary>
    /// Record with init-only members, so edits produce a copy via `with`, and any value not set
    /// keeps the default shown here.
    /// </summary>
    public string Kind { get; set; } = "정규직(기간의 정함이 없는 경우)";

    // 사업주 / 근로자
    public string Employer { get; init; } = "";
    public string EmployerCeo { get; init; } = "";
    public string EmployerAddress { get; init; } = "";
    public string EmployerPhone { get; init; } = "";
    public string Worker { get; init; } = "";
    public string WorkerAddress { get; init; } = "";
    public string WorkerPhone { get; init; } = "";

    // 근로조건
    public string StartDate { get; init; } = "";
    public string EndDate { get; init; } = ""; // 정규직은 비운다
    public string Place { get; init; } = "";
    public string Job { get; init; } = "";
    public string WorkFrom { get; init; } = "09:00";
    public string WorkTo { get; init; } = "18:00";
    public string BreakFrom { get; init; } = "12:00";
    public string BreakTo { get; init; } = "13:00";
    public string WorkDays { get; init; } = "매주 5일(월~금)";
    public string WeeklyHoliday { get; init; } = "매주 일요일";
    public string PayType { get; init; } = "월급"; // 월급 | 시급 | 일급 | 주급 | 연봉
    /// <summary>
    /// The amount's unit follows PayType: monthly, hourly, daily, weekly or yearly pay.
    /// </summary>
    public decimal Pay { get; init; }
    public string Bonus { get; init; } = ""; // 있으면 금액(원) — 비면 "없음"
    public string OtherPay { get; init; } = ""; // 그 밖에
    public int PayDay { get; init; } = 10;
    public bool PayToAccount { get; init; } = true; // false면 "본인 직접 지급"
    /// <summary>
    /// Four insurance enrolment flags, employment, accident, pension and health, all checked unless
    /// cleared.
    /// </summary>
    public bool Employment { get; init; } = true;
    public bool Accident { get; init; } = true;
    public bool Pension { get; init; } = true;
    public bool Health { get; init; } = true;

    // 계약서·특약·도장
    public string ContractDate { get; init; } = "";
    public string Extra { get; init; } = "";
    public bool Stamp { get; init; } = true;
    /// <summary>연차 산정 기준(§9 (12)·연차휴가 산정기간) — 선택 입력이라 비워 두면 표준(1년 80% 출근)으로 찍는다</summary>
    public string LeaveRule { get; init; } = "";
}
