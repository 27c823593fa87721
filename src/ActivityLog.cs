/*
 * [파일명] ActivityLog.cs
 * [역할] 작업 이력 기록 — PC 등 다수의 실행 환경에서 일어난 변경을 누가/언제/무엇을 했는지 추적한다.
 *   - 대상: 거래 저장·수정·삭제, 거래처·품목 정보 변경, 학생·원생 등록, 일괄 변경
 *   - 항목: 시각(At) / 작업 PC(Environment.MachineName) / Windows 사용자명(Environment.UserName) / 분류 / 내용
 *   - ref_kind·ref_id·ref_date는 "날짜/키"를 복원하기 위한 참조값이다. 거래가 삭제돼도 이력은 남고,
 *     ref_date와 At(저장 시각)을 비교해 "날짜를 다시 확인해 주세요"를 표시한다.
 * [연관 파일]
 *   - Database.cs (activity_log 테이블 + log_activity + SearchActivityLog)
 *   - Form1.cs (이력 화면)
 *   - Models.cs (TransactionKind)
 */

namespace JalvaTec;

/// <summary>작업 이력 한 줄. ref_kind/ref_id/ref_date는 거래 등을 가리키는 참조값이다.</summary>
/// <param name="At">저장된 시각(activity_log.at). ref_date와 비교해 날짜가 어긋났는지 판단한다.</param>
/// <param name="Pc">Environment.MachineName — 작업한 PC 이름.</param>
/// <param name="UserName">Environment.UserName — Windows 로그인 사용자명.</param>
/// <param name="Category">화면 필터용 분류.</param>
/// <param name="Action">생성·수정·삭제 등 작업 종류.</param>
/// <param name="RefKind">상세로 이동하기 좋은 종류 키. 없으면 null.</param>
internal sealed record ActivityLogEntry(long Id, DateTime At, string Category, string Action, string Summary,
                                        string? RefKind, long RefId, DateTime? RefDate, string Pc, string UserName, string? Detail)
{
    /// <summary>
    /// ref_date가 저장 시각(At)보다 미래이거나, 1주일 넘게 과거면 "날짜 확인 필요"로 표시한다.
    /// </summary>
    public bool DateNeedsCheck => NeedsDateCheck(At, RefDate);

    public static bool NeedsDateCheck(DateTime savedAt, DateTime? refDate)
    {
        // Entries with no ref date are never flagged.
        if (refDate is not { } d) return false;
        // Any later calendar day is flagged, whatever the time of day, so a same-day date is never
        // flagged as future.
        if (d.Date > savedAt.Date) return true;
        // Only calendar days count. Saved on the 10th, a ref date of the 3rd is exactly 7 days and
        // is not flagged, while the 2nd is 8 days and is flagged.
        return (savedAt.Date - d.Date).TotalDays > 7;
    }
}

/// <summary>이력 조회 조건.</summary>
internal sealed class ActivityLogQuery
{
    /// <summary>
    /// The default range is seven days counting today, from Today-6 to Today.
    /// </summary>
    public DateTime From { get; set; } = DateTime.Today.AddDays(-6);
    public DateTime To { get; set; } = DateTime.Today;
    public string Search { get; set; } = "";
    public string? Category { get; set; }
    public bool OnlyDateCheck { get; set; }
}

/// <summary>저장된 거래의 요약 — 순번, 키, 날짜, 종류, 거래처.</summary>
internal sealed record SavedTransactionInfo(long Seq, long Id, DateTime Date, TransactionKind Kind, long PartnerId);
