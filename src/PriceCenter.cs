using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 상품가격관리 — 가격 일괄 변경. 기본가와 등급가 A/B/C를 지정 상품에 공통 규칙으로 적용한다.
/// 예약은 기존 setting 저장소(pricing.schedule)에 둔다.
/// 되돌리기는 구별하지 않고 기존 ApplyPriceChangesBatch(변경 시 자동 기록)에 맡긴다.
/// </summary>
internal static class PriceCenter
{
    /// <summary>대상열 번호 — 0=기본가, 1~3=등급 A/B/C.</summary>
    internal const int Base = 0;

    private const string ScheduleKey = "pricing.schedule";

    /// <summary>대상열 이름 — 대상 선택 줄과 이력(가격변경 기록)에 찍히는 이름을 한 곳으로 모은다.</summary>
    internal static string ColumnName(int target) => target switch
    {
        1 => "A",
        2 => "B",
        3 => "C",
        _ => "기본가",
    };

    /// <summary>등급 이름 — 1~3만 이름이 있고, 그 밖은 빈칸.</summary>
    internal static string GradeName(int tier) => tier switch { 1 => "A", 2 => "B", 3 => "C", _ => "" };

    /// <summary>끝수 처리 — 단위가 0 이하이면 원 단위 반올림, 아니면 단위로 올림 또는 반올림.</summary>
    internal static decimal Round(decimal v, Rounding r)
    {
        // A unit of 0 or less rounds to whole won. Otherwise, with unit 100, 1234 goes up to 1300
        // or rounds to 1200, and 1250 rounds away from zero to 1300.
        if (r.Unit <= 0) return Math.Round(v, 0, MidpointRounding.AwayFromZero);
        var q = v / r.Unit;
        return (r.Up ? Math.Ceiling(q) : Math.Round(q, 0, MidpointRounding.AwayFromZero)) * r.Unit;
    }

    /// <summary>
    /// Null means "leave this cell alone": the method needs a base or current price above 0 and
    /// there is none. For example, current 1000 with +5% and 100 up gives 1050, then 1100.
    /// </summary>
    internal static decimal? Compute(decimal current, decimal basePrice, Method method, decimal value, Rounding round)
    {
        decimal? v = method switch
        {
            Method.BasePlusAmount => basePrice > 0 ? basePrice + value : null,
            Method.BasePlusPercent => basePrice > 0 ? basePrice * (1 + value / 100m) : null,
            Method.CurrentPlusAmount => current > 0 ? current + value : null,
            Method.CurrentPlusPercent => current > 0 ? current * (1 + value / 100m) : null,
            Method.SetValue => value,
            Method.SameAsBase => basePrice > 0 ? basePrice : null,
            Method.Clear => 0m,
            _ => null,
        };
        if (v is null) return null;
        // A result of zero or less becomes 0 before rounding, so a negative value is never
        // rounded. For example, current 1000 at −150% gives −500, which becomes 0.
        var n = v.Value <= 0 ? 0 : Round(v.Value, round);
        return Math.Clamp(n, 0m, 999_999_999m);
    }

    /// <summary>대상열에 지금 든 값 — 0은 기본가, 1~3은 등급 단가(비어 있으면 0).</summary>
    internal static decimal[] Current(AppDb db, Product p) =>
        [p.DefaultSalePrice, PriceTiers.Load(db, p.Id, 1), PriceTiers.Load(db, p.Id, 2), PriceTiers.Load(db, p.Id, 3)];

    /// <summary>changes를 이력(ApplyPriceChangesBatch)과 함께 적용한다. 반환 = 바꾼 칸 수.</summary>
    internal static int Apply(AppDb db, IEnumerable<Change> changes, string why)
        => Apply(db, changes, why, out _);

    /// <summary>변경을 일괄 적용한다 — notes가 있으면 가격노트도, more가 있으면 그 설정 갱신도 같은 배치에서 처리한다.</summary>
    internal static int Apply(AppDb db, IEnumerable<Change> changes, string why, out int missing,
        IReadOnlyCollection<PriceNotes.Note>? notes = null,
        IReadOnlyList<(string Key, Func<string, string> Update)>? more = null)
    {
        // This copies more, so the caller's list is not changed by the note update added below.
        var merged = new List<(string, Func<string, string>)>(more ?? []);
        var gone = new HashSet<long>(); // 이번 배치에서 없어진 id — 노트에서 뺀다
        // The lambda reads gone when it runs, not when it is added. Ids put into gone during the
        // batch are still left out of the notes.
        if ((notes?.Count ?? 0) > 0) merged.Add(PriceNotes.AddInside(notes!, id => !gone.Contains(id)));
        var n = db.ApplyPriceChangesBatch(changes.ToList(), "상품가격관리", why, out missing, merged, gone);
        if (n > 0) db.LogActivity("품목", "상품가격관리", $"{why} — 가격 {n}건 변경");
        return n;
    }

    // ---- 예약 — 적용 날짜를 적어 두고, 기한이 되면 적용한다

    internal sealed record Reservation(string Id, DateTime Due, string Note, DateTime Created, List<Change> Changes, int NoteDays = 0);

    internal static List<Reservation> LoadSchedule(AppDb db) => ParseSchedule(db.GetSetting(ScheduleKey, ""));

    private static List<Reservation> ParseSchedule(string raw)
    {
        // Empty or malformed stored text reads as an empty list.
        try { return (raw.Length > 0 ? JsonSerializer.Deserialize<List<Reservation>>(raw) : null) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>일정 저장소를 조회·변경 한 번에 원자적으로 바꾼다.
    /// change가 true를 돌려주면 정렬해 저장하고, false면 그대로 둔다.</summary>
    private static void MutateSchedule(AppDb db, Func<List<Reservation>, bool> change)
    {
        db.UpdateSettingAtomic(ScheduleKey, raw =>
        {
            var list = ParseSchedule(raw);
            // Returning raw unchanged leaves the stored text exactly as it was.
            if (!change(list)) return raw;
            // An empty list is stored as an empty string, which ParseSchedule reads back as no
            // reservations.
            return list.Count > 0
                ? JsonSerializer.Serialize(list.OrderBy(r => r.Due).ThenBy(r => r.Created).ToList())
                : "";
        });
    }

    /// <summary>예약 — 지정한 날짜에 적용할 변경 묶음을 저장한다.</summary>
    internal static Reservation Reserve(AppDb db, DateTime due, string note, List<Change> changes, int noteDays = 0)
    {
        AppMode.EnsureWritable();
        // The id is the first 12 hex digits of a new GUID, and the time of day is dropped from
        // due.
        var r = new Reservation(Guid.NewGuid().ToString("N")[..12], due.Date, note.Trim(), DateTime.Now, changes, noteDays);
        MutateSchedule(db, list => { list.Add(r); return true; });
        db.LogActivity("품목", "상품가격관리 예약", $"{due:yyyy-MM-dd} 적용 예약 — 가격 {changes.Count}칸{(r.Note.Length > 0 ? " · " + r.Note : "")}");
        return r;
    }

    internal static void Cancel(AppDb db, string id)
    {
        Reservation? gone = null;
        // gone is set inside the update, and the activity is logged only when an entry was
        // actually removed.
        MutateSchedule(db, list => (gone = list.FirstOrDefault(r => r.Id == id)) is not null && list.Remove(gone));
        if (gone is null) return;
        db.LogActivity("품목", "상품가격관리 예약 취소", $"{gone.Due:yyyy-MM-dd} 예약 취소 — 가격 {gone.Changes.Count}칸");
    }

    /// <summary>기한이 된 예약을 적용하고 목록에서 지운다.
    /// 읽기 전용이면 적용하지 않는다. 반환 = 적용한 건수.</summary>
    internal static int ApplyDue(AppDb db, DateTime today)
    {
        // When nothing is due, this returns early and skips the per-reservation work.
        if (AppMode.ReadOnly
            || !LoadSchedule(db).Any(r => r.Due.Date <= today.Date)) return 0;
        var done = 0;
        Exception? failure = null;
        // The list is reloaded and copied, so removing entries while applying does not disturb
        // this loop.
        foreach (var r in LoadSchedule(db).Where(r => r.Due.Date <= today.Date).ToList())
        {
            string Live(string raw)
            {
                var list = ParseSchedule(raw);
                // A reservation cancelled after the list was read is no longer in the stored text.
                // Throwing here leaves the update, and the catch below skips that reservation
                // without counting it.
                if (list.RemoveAll(x => x.Id == r.Id) == 0) throw new ReservationGoneException(); // 방금 취소됐다
                // This uses the same ordering as MutateSchedule; keep the two in step.
                return list.Count > 0
                    ? JsonSerializer.Serialize(list.OrderBy(x => x.Due).ThenBy(x => x.Created).ToList())
                    : "";
            }

            try
            {
                // 가격이 바뀐 칸마다 가격노트를 남기고, 예약을 지우는 설정 갱신도 같은 배치로 넘긴다.
                Apply(db, r.Changes, $"{r.Due:yyyy-MM-dd} 예약 적용{(r.Note.Length > 0 ? " · " + r.Note : "")}", out _,
                    PriceNotes.FromChanges(r.Changes, r.Due, r.NoteDays),
                    [(ScheduleKey, Live)]);
                done++;
            }
            catch (ReservationGoneException) { }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or Microsoft.Data.Sqlite.SqliteException or ArgumentException)
            {
                // 한 건의 실패가 나머지 예약의 적용을 막지 않는다. 첫 실패는 모두 돌린 뒤 다시 던진다.
                failure ??= ex;
            }
        }
        // This rethrows only after every due reservation has been tried, and keeps the first
        // failure's original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return done;
    }

    /// <summary>예약 자동 적용에서 부른다 — 실패해도 멈추지 않고 기록만 남긴다.</summary>
    internal static void ApplyDueQuietly(AppDb db)
    {
        // Only the listed exception types are logged here; any other exception still propagates.
        try { ApplyDue(db, DateTime.Today); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Microsoft.Data.Sqlite.SqliteException or ArgumentException)
        { ErrorReportService.LogActivity(ex, "상품가격관리 예약 적용"); }
    }

    private sealed class ReservationGoneException : Exception;

    // ---- 제안 — 최근 판매가 많은 순서대로 A→B→C

    /// <summary>최근 판매량으로 등급 제안 — A 20% · B 30% · C 나머지, 많이 팔린 순. 안 팔린 품목은 결과에 없다.</summary>
    internal static Dictionary<long, int> SuggestTiers(IReadOnlyDictionary<long, decimal> recentSales, decimal aShare = 0.2m, decimal bShare = 0.3m)
    {
        // Ties are broken by id so the same sales always give the same tiers. Items with sales of
        // 0 or less are dropped.
        var ranked = recentSales.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => kv.Key).ToList();
        var map = new Dictionary<long, int>();
        // Ceiling favours the upper tiers on short lists. With 10 items, A gets 2, B gets
        // ceil(5)−2=3 and C gets 5. With 1 item, A gets 1 and B gets 0.
        var a = (int)Math.Ceiling(ranked.Count * aShare);
        var b = (int)Math.Ceiling(ranked.Count * (aShare + bShare)) - a;
        for (var i = 0; i < ranked.Count; i++) map[ranked[i]] = i < a ? 1 : (i < a + b ? 2 : 3);
        return map;
    }

    /// <summary>주소 지역 — 앞의 두 낱말까지만, 나머지 상세주소는 뺀다.</summary>
    internal static string Region(string address)
    {
        // A null address gives an empty result, and repeated spaces do not produce empty words.
        var parts = (address ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(" ", parts.Take(2));
    }

    /// <summary>
    /// Zero and negative amounts show as blank. The invariant culture always groups thousands with
    /// commas.
    /// </summary>
    internal static string Money(decimal v) => v > 0 ? v.ToString("#,0", CultureInfo.InvariantCulture) : "";

    // ---- 입력 선택지 — 눈에 보이는 목록으로 제시한다

    internal static readonly (Method Key, string Name)[] Methods =
    [
        (Method.BasePlusAmount, "기본가 + 금액"),
        (Method.BasePlusPercent, "기본가 + %"),
        (Method.CurrentPlusAmount, "현재 값 + 금액"),
        (Method.CurrentPlusPercent, "현재 값 + %"),
        (Method.SetValue, "이 값으로"),
        (Method.SameAsBase, "기본가와 같게(차등 없음)"),
        (Method.Clear, "비우기(등급 단가 안 씀)"),
    ];

    /// <summary>끝수 처리 선택지.</summary>
    internal static readonly (Rounding Key, string Name)[] Roundings =
    [
        (new Rounding(0, false), "끝수 그대로"),
        (new Rounding(10, true), "10원 단위 올림"),
        (new Rounding(100, true), "100원 단위 올림"),
        (new Rounding(10, false), "10원 단위 반올림"),
        (new Rounding(100, false), "100원 단위 반올림"),
        (new Rounding(1000, false), "1000원 단위 반올림"),
    ];

    /// <summary>끝수 처리 — Unit 단위로, Up이면 올림, 아니면 반올림.</summary>
    internal sealed record Rounding(int Unit, bool Up);

    /// <summary>한 칸의 가격 변경 — Target은 대상열 번호(0=기본가, 1~3=등급).</summary>
    internal sealed record Change(long ProductId, int Target, decimal Old, decimal New);

    internal enum Method
    {
        BasePlusAmount = 0,
        BasePlusPercent = 1,
        CurrentPlusAmount = 2,
        CurrentPlusPercent = 3,
        SetValue = 4,
        SameAsBase = 5,
        Clear = 6,
    }
}
