using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 탁상달력 일정의 저장과 반복 계산, 음력 변환. 일정은 설정(desk.calendar.events)에 JSON 목록으로
/// 둔다. 음력은 KoreanLunisolarCalendar(918~2050년)로 바꾼다.
/// </summary>
internal static class DeskSchedule
{
    internal const string Key = "desk.calendar.events";
    private static readonly KoreanLunisolarCalendar LunarCalendar = new();

    /// <summary>일정이 더해지거나 고쳐지거나 지워지면 알린다.</summary>
    internal static event Action? Changed;

    internal static List<DeskEvent> Load(AppDb db)
    {
        var json = db.GetSetting(Key, "");
        if (string.IsNullOrWhiteSpace(json)) return [];
        return JsonSerializer.Deserialize<List<DeskEvent>>(json) ?? [];
    }

    /// <summary>같은 Id가 있으면 바꿔 넣고(반복 전체), 없으면 더한다.</summary>
    internal static void Save(AppDb db, DeskEvent entry)
    {
        var all = Load(db);
        var index = all.FindIndex(x => x.Id == entry.Id);
        if (index >= 0) all[index] = entry; else all.Add(entry);
        Write(db, all);
    }

    internal static void Delete(AppDb db, string id)
    {
        var all = Load(db);
        if (all.RemoveAll(x => x.Id == id) > 0) Write(db, all);
    }

    private static void Write(AppDb db, List<DeskEvent> all)
    {
        db.SaveSetting(Key, JsonSerializer.Serialize(all.OrderBy(x => x.Start).ToList()));
        Changed?.Invoke();
    }

    /// <summary>
    /// 그날 일정이 있으면 그 시각(날짜 + 시작 시각), 없으면 null. 시작일 전과 반복 종료일 뒤는 없고,
    /// 매월·매년 반복은 그 날짜가 없는 달·해를 건너뛴다(31일, 2월 29일). 음력 일정은 해마다 같은
    /// 음력 날짜에, 윤달이면 같은 윤달이 있는 해에만 온다.
    /// </summary>
    internal static DateTime? Occurrence(DeskEvent entry, DateTime date)
    {
        var day = date.Date;
        var start = entry.Start;
        if (day < start.Date || (entry.Until is { } until && day > until.Date)) return null;
        var at = day + start.TimeOfDay;
        if (entry.IsLunar)
        {
            var origin = LunarParts(start);
            var here = LunarParts(day);
            return origin is { } o && here is { } h && o.Month == h.Month && o.Day == h.Day && o.Leap == h.Leap ? at : null;
        }
        return entry.Repeat switch
        {
            "매일" => at,
            "매주" => day.DayOfWeek == start.DayOfWeek ? at : null,
            "매월" => day.Day == start.Day ? at : null,
            "매년" => day.Month == start.Month && day.Day == start.Day ? at : null,
            _ => day == start.Date ? at : null,
        };
    }

    /// <summary>양력 날짜의 음력 (년, 월, 일, 윤달) — 지원 범위 밖이면 null.</summary>
    internal static (int Year, int Month, int Day, bool Leap)? LunarParts(DateTime date)
    {
        var d = date.Date;
        if (d < LunarCalendar.MinSupportedDateTime || d > LunarCalendar.MaxSupportedDateTime) return null;
        int year = LunarCalendar.GetYear(d), index = LunarCalendar.GetMonth(d), day = LunarCalendar.GetDayOfMonth(d);
        // GetMonth counts the leap month as its own month: with a leap after month 6, GetLeapMonth
        // is 7, index 7 is 윤6월 and index 9 is 8월.
        int leapIndex = LunarCalendar.GetLeapMonth(year);
        bool leap = leapIndex > 0 && index == leapIndex;
        int month = leapIndex > 0 && index >= leapIndex ? index - 1 : index;
        return (year, month, day, leap);
    }

    /// <summary>음력 날짜의 양력 날짜 — 그해에 없는 날(윤달·30일)이면 ArgumentException.</summary>
    internal static DateTime FromLunar(int year, int month, int day, bool leap)
    {
        if (year < 918 || year > 2050 || month is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(year), "음력 지원 범위 밖입니다.");
        int leapIndex = LunarCalendar.GetLeapMonth(year);
        if (leap && leapIndex != month + 1) throw new ArgumentException("그해에는 그 윤달이 없습니다.", nameof(leap));
        int index = leap || (leapIndex > 0 && month >= leapIndex) ? month + 1 : month;
        if (day < 1 || day > LunarCalendar.GetDaysInMonth(year, index)) throw new ArgumentOutOfRangeException(nameof(day), "그달에 없는 날입니다.");
        return LunarCalendar.ToDateTime(year, index, day, 0, 0, 0, 0);
    }

    /// <summary>음력 표시 — "음 8.15", 윤달은 "음 윤6.3", 범위 밖이면 "".</summary>
    internal static string Lunar(DateTime date)
        => LunarParts(date) is { } p ? $"음 {(p.Leap ? "윤" : "")}{p.Month}.{p.Day}" : "";
}
