using System.Globalization;

namespace JalvaTec;

/// <summary>
/// Thrown from every write chokepoint once the license period has ended.
/// </summary>
internal sealed class ReadOnlyModeException : InvalidOperationException
{
    /// <summary>
    /// A catch for InvalidOperationException also catches this.
    /// </summary>
    public ReadOnlyModeException(string message) : base(message) { }
}

/// <summary>
/// Read-only mode: the single process-wide switch the license gate throws.
/// Entering it touches no widget — the write chokepoints and the banner do the work.
/// </summary>
internal static class AppMode
{
    /// <summary>Within this many days of expiry the tray shows a soft "renew soon" notice.</summary>
    public const int WarnDays = 7;

    /// <summary>
    /// Only EnterReadOnly and the test Reset change it.
    /// </summary>
    public static bool ReadOnly { get; private set; }
    public static string Reason { get; private set; } = "";

    /// <summary>
    /// Once read-only, stays read-only for the rest of the run.
    /// </summary>
    public static void EnterReadOnly(string reason)
    {
        ReadOnly = true;
        // The last reason wins if this is called more than once.
        Reason = reason;
    }

    /// <summary>Test seam: the static flag must not leak between harness cases.</summary>
    public static void Reset()
    {
        ReadOnly = false;
        Reason = "";
    }

    /// <summary>Single write chokepoint: every row save and delete calls this first.</summary>
    public static void EnsureWritable()
    {
        if (ReadOnly)
            throw new ReadOnlyModeException(
                "지금은 조회만 가능합니다 (사용 기간 종료).\n\n" +
                "새로 입력하거나 고치려면 사용 기간을 연장해 주세요.\n" +
                "연장 후 [도움말 > 라이선스]에서 [🔄 지금 확인]을 누르면 바로 풀립니다.");
    }

    /// <summary>The read-only banner text.</summary>
    public static string BannerText =>
        "🔒 조회 전용 — 사용 기간이 끝나 새 입력·수정이 잠겨 있습니다. 지난 자료는 그대로 보실 수 있습니다. " +
        "[도움말 > 라이선스]에서 연장을 확인하세요.";

    public const int ReadOnlyDays = 30;

    /// <summary>
    /// The soft "license runs out soon" notice (or the pending-approval notice),
    /// or null when there is nothing to say. Works from the cached state only.
    /// </summary>
    public static string? ExpiryWarning(AppDb db)
    {
        if (ReadOnly) return null; // the red banner already says it
        var state = LicenseClient.CachedState(db);
        if (state is null || state.Suspended) return null;
        // The pending notice comes before any day count, however far off the expiry is.
        if (state.IsPending)
            return "🖥 관리자 승인을 기다리는 중입니다 — 승인 전에도 " + state.ExpiresAt +
                   "까지 그대로 쓰실 수 있습니다. 승인되면 이 띠가 사라집니다.";
        // An unparsable expiry gives no notice rather than an exception.
        if (!DateTime.TryParseExact(state.ExpiresAt, "yyyy-MM-dd",
                null, DateTimeStyles.None, out var expiry)) return null;
        // Whole days. Expiry tomorrow gives 1, expiry today 0, and a past date a negative number.
        var days = (expiry.Date - DateTime.Today).Days;
        // Outside the renewal window there is nothing to say.
        if (days is < 0 or > WarnDays) return null;
        var what = state.IsTrial ? "무료 체험" : "사용 기간";
        if (days == 0)
            return $"⏰ {what}이 오늘로 끝납니다 ({state.ExpiresAt}). 연장하지 않으면 내일부터는 조회만 됩니다.";
        return $"⏰ {what}이 {days}일 남았습니다 ({state.ExpiresAt}까지). 미리 연장해 두시면 끊김 없이 쓰실 수 있습니다.";
    }

    /// <summary>
    /// The free-trial heads-up, or null when there is nothing to say (read-only,
    /// not a trial, or a week or less left).
    /// </summary>
    public static string? TrialNotice(AppDb db)
        => ReadOnly ? null : TrialNoticeFor(LicenseClient.CachedState(db), DateTime.Today);

    /// <summary>Pure, so the gate and the boundary days are tested without a clock.</summary>
    internal static string? TrialNoticeFor(LicenseState? state, DateTime today)
    {
        // Suspended and paid licenses get no trial notice.
        if (state is null || !state.IsTrial || state.Suspended) return null;

        if (!DateTime.TryParseExact(state.ExpiresAt, "yyyy-MM-dd",
                null, DateTimeStyles.None, out var expiry)) return null;
        // today.Date, so a time of day in the argument cannot shift the count.
        var daysLeft = (expiry.Date - today.Date).Days;
        // Starts where ExpiryWarning's window stops. With 8 or more days left this notice shows;
        // with 0 to 7 the expiry countdown takes over.
        if (daysLeft > WarnDays)
            return $"🎁 무료 체험 중입니다({daysLeft}일 남음, {state.ExpiresAt}까지) — 구매하신 라이선스 키가 있으면 여기를 눌러 입력하세요.";
        return null;
    }

    /// <summary>
    /// One-line license summary: kind, expiry and key.
    /// </summary>
    internal static string LicenseSummaryFor(LicenseState? state, DateTime today)
    {
        if (state is null) return "라이선스 정보를 아직 받지 못했습니다 — 인터넷에 연결되면 확인합니다.";

        // A 20-character key shows its first 12 characters plus "…"; keys of 12 or fewer show
        // whole.
        var serial = state.Serial.Length > 12 ? state.Serial[..12] + "…" : state.Serial;
        if (state.Suspended)
            return $"사용이 중지된 라이선스입니다 — 판매처에 문의해 주세요. (키 {serial})";

        // int.MinValue marks an unparsable expiry, which leaves the date part empty.
        var days = DateTime.TryParseExact(state.ExpiresAt, "yyyy-MM-dd",
                       null, DateTimeStyles.None, out var e)
            ? (e.Date - today.Date).Days
            : int.MinValue;
        var when = days == int.MinValue ? "" :
            days < 0 ? $"사용 기간이 끝났습니다({state.ExpiresAt})"
                     : $"{state.ExpiresAt}까지({days}일 남음)";

        // Pending is checked before the trial and paid forms; seat counts appear only for paid.
        if (state.IsPending)
            return $"관리자 승인 대기 중 · 승인 전 사용 {when} · 키 {serial}";
        if (!state.IsTrial)
            return $"정품 · {when} · 등록 PC {state.SeatsUsed}/{state.Seats}대 · 키 {serial}";
        return $"무료 체험 · {when} · 키 {serial}";
    }
}
