namespace JalvaTec;

/// <summary>
/// 탁상달력 일정 한 건. Repeat is "없음", "매일", "매주", "매월" or "매년"; Until is the last day a
/// repeat may fall on; a negative ReminderMinutes means no reminder. IsLunar repeats yearly on the
/// lunar date of Start.
/// </summary>
internal sealed record DeskEvent(string Id, DateTime Start, string Title, string Memo, int ReminderMinutes,
    string Repeat, DateTime? Until, bool IsLunar);
