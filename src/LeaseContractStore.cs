namespace JalvaTec;

// ───────────────────────────────────────────────
//  임대차 계약 — 계약 정보(본체)는 이 파일에서 다룹니다.
//
//  "이 가게 상가건물 임대차 계약서에 나오는 정보 하나"를 다룹니다 —
//  계약 종류, 상대방, 소재지, 보증금, 차임(월세), 관리비, 계약 기간, 특약 등.
//
//  계약서 사본이나 도면처럼 계약에 붙인 파일은 LeaseFile 로 다룹니다.
// ───────────────────────────────────────────────

/// <summary>임대차 계약 하나</summary>
internal sealed record LeaseContract(
    long Id, string Kind, string Party, string PartyPhone, string Place,
    decimal Deposit, decimal MonthlyRent, decimal ManageFee,
    string StartDate, string EndDate,
    int PayDay, bool VatIncluded, string Memo)
{
    /// <summary>계약 종류 목록 — UI 선택 상자용.</summary>
    public static readonly string[] Kinds = ["임차(우리가 빌림)", "임대(우리가 빌려줌)", "코너 임대(매장 일부)", "창고·주차장", "기타"];

    /// <summary>계약 만료일까지 남은 일수 — endDate 가 없거나 읽을 수 없으면 null.</summary>
    public int? DaysLeft(DateTime today)
    {
        if (!LeaveCalc.TryParseDate(EndDate, out var end)) return null;
        // Both sides use only the date, so the time of day never changes the count. An end date
        // three days after today gives 3, and one day before gives -1.
        return (int)(end.Date - today.Date).TotalDays;
    }

    /// <summary>달력·목록용 짧은 상태 문구.</summary>
    public string StatusText(DateTime today)
    {
        var left = DaysLeft(today);
        if (left is null) return "기간 없음";
        // A negative count means the end date has passed. From 0 through 90 days the text gets a
        // warning mark, so a lease ending today still shows "⚠ 0일 남음" rather than expired.
        return left < 0 ? "만료됨" : left <= 90 ? $"⚠ {left}일 남음" : $"{left}일 남음";
    }
}

/// <summary>임대차 계약에 붙인 파일 하나</summary>
internal sealed record LeaseFile(long Id, long LeaseId, string FileName, string Note, string CreatedAt);
