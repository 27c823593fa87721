/*
 * Decides whether the program may be used and which message to show, using only settings stored in
 * AppDb. Load looks for a cached server answer first, then for a flag saying this business number
 * already had its trial, and last falls back to a local offline grace window whose start date is
 * stored encrypted through SecretBox. A server answer is checked in a fixed order: clock rollback,
 * expiry date, suspension, pending approval, days since the last server contact, and finally
 * expiry with a 30-day view-only period. SaveIfValid only normalizes and format-checks a typed key
 * before storing it, and BeginOfflineGraceIfFirstRun starts the grace window once.
 */
using System.Text.RegularExpressions;

namespace JalvaTec;

internal static class LicenseService
{
    private const string LicenseSettingKey = "license.key";
    private const string TrialGrantedKey = "license.trial_granted";
    private const string OfflineSinceKey = "license.offline_since.enc";

    /// <summary>
    /// Sets the grace window length and also the fallback that makes an unreadable start date count
    /// as already used up.
    /// </summary>
    public const int OfflineGraceDays = 7;

    /// <summary>
    /// The pattern is anchored with \A and \z, so a trailing newline fails. Keys are uppercased
    /// before matching, which means lowercase hex digits in the last group are also accepted.
    /// </summary>
    private static readonly Regex KeyFormat = new(
        @"\ABJB-\d{8}-[A-Z0-9]{1,16}-[0-9A-F]{20}\z",
        RegexOptions.Compiled);

    // 캐시된 서버 응답(state)이 있으면 그것이 판단 근거다
    // 순서: 서버 응답 → 이미 체험을 받은 사업자번호 안내 → 오프라인 유예
    public static LicenseStatus Load(AppDb db)
    {
        // A null result can mean there is no cache or an unreadable expiry date, and both cases
        // fall through to the checks below.
        var local = ServerState(db);
        if (local != null) return local;

        return TrialUsedState(db) ?? OfflineGrace(db);
    }

    // 서버가 "이 사업자번호는 이미 체험을 받았다"고 알려 준 뒤에는 인증키 입력을 안내한다.
    private static LicenseStatus? TrialUsedState(AppDb db)
    {
        // LicenseStartup.SyncBlocking sets this flag when the server reports that the trial was
        // already used.
        if (db.GetSetting("license.trial_used_business", "") != "1") return null;
        return new LicenseStatus(false, null,
            "이 사업자번호로 이미 무료 체험을 받았습니다.\n\n"
            + "구매하셨거나 발급받은 인증키를 아래 칸에 넣어 주세요.\n"
            + "(같은 매장의 다른 PC에서 [도움말 > 🔑 라이선스 등록·확인 > 📋 이 PC의 인증키 복사]로 키를 "
            + "복사해 넣으셔도 됩니다.)\n\n"
            + "키를 모르시면: USB·NAS 등에 둔 장부 백업 파일이 있으면 아래 [🗂 장부 백업에서 복원]을 누르세요 — "
            + "인증키도 백업 안에 들어 있어 함께 돌아옵니다. 백업도 없으면 판매처에 문의해 주세요.", IsExpired: false);
    }

    private static LicenseStatus? ServerState(AppDb db)
    {
        var state = LicenseClient.CachedState(db);
        if (state is null) return null;
        // 컴퓨터 시각이 서버 시각보다 과거로 되어 있으면 시각을 되돌린 것으로 보고 막는다.
        if (LicenseClient.ClockRolledBack(db))
            return new LicenseStatus(false, null,
                "컴퓨터 시각이 서버 시각보다 과거로 되어 있습니다. 시간을 맞춘 뒤 인터넷에 연결해 주세요.", IsExpired: false);

        // If the date cannot be parsed, null is returned, so Load uses the trial-used or
        // offline-grace path instead of blocking.
        if (!DateTime.TryParseExact(state.ExpiresAt, "yyyy-MM-dd", null,
                System.Globalization.DateTimeStyles.None, out var expiresOn))
            return null;

        // Moves the cutoff to the last tick of the expiry day, so the whole expiry day still
        // counts as valid.
        var expiresAt = expiresOn.Date.AddDays(1).AddTicks(-1);
        // Suspension is checked before pending, offline and expiry, so a suspended key never shows
        // an expiry or offline message.
        if (state.Suspended)
            return new LicenseStatus(false, expiresAt,
                "이 인증키는 사용이 중지되었습니다. 판매처에 문의해 주세요.", IsExpired: false);

        // 관리자 승인 대기 PC도 이미 확보된 사용 기간 안에서는 그대로 쓴다.
        if (state.IsPending)
            return PendingStatus(expiresOn, expiresAt);

        // 마지막 서버 확인 뒤 14일이 넘으면 인터넷 연결을 요청한다.
        var offlineDays = (int)(DateTime.UtcNow - state.ServerTime.ToUniversalTime()).TotalDays;
        // Pending states are returned above and skip this check. The cast truncates, so 14.9 days
        // still passes and 15 days blocks; this happens even before expiry, with IsExpired false.
        if (offlineDays > 14)
            return new LicenseStatus(false, expiresAt,
                $"인터넷 연결이 {offlineDays}일째 확인되지 않아 라이선스를 확인할 수 없습니다.\n"
                + "인터넷에 한 번 연결하면 바로 정상으로 돌아옵니다.", IsExpired: false);

        if (DateTime.Now > expiresAt)
            return ExpiredStatus(expiresOn, expiresAt);

        // Counts whole calendar days, and Max stops the result going negative. Example: an expiry
        // three days away gives 3, which is at most 7, so the renewal warning is added.
        int remaining = Math.Max(0, (expiresOn.Date - DateTime.Now.Date).Days);
        string kind = state.IsTrial ? "무료 체험" : "정상 라이선스";
        string soon = remaining <= 7 ? $" ⚠ {remaining}일 남았습니다 — 연장 결제를 부탁드립니다." : "";
        return new LicenseStatus(true, expiresAt,
            $"{kind} — {expiresOn:yyyy-MM-dd}까지 (약 {remaining}일 남음) · "
            + $"등록 PC {state.SeatsUsed}/{state.Seats}대{soon}");
    }

    // 승인 대기 중인 PC — 사용 기간이 남아 있으면 평소대로 쓰고, 끝나면 보기만 되며
    // 승인을 요청해 달라는 안내를 내놓는다.
    internal static LicenseStatus PendingStatus(DateTime expiresOn, DateTime expiresAt)
    {
        // Unlike ExpiredStatus, a pending PC past its date stays view-only (IsExpired true) with
        // no 30-day limit.
        if (DateTime.Now > expiresAt)
        {
            return new LicenseStatus(false, expiresAt,
                "관리자 승인을 기다리는 중입니다.\n"
                + $"승인 전에 쓸 수 있는 기간({expiresOn:yyyy-MM-dd}까지)이 지나 지금은 보기만 됩니다.\n"
                + "판매처(관리자)에 승인을 요청해 주세요. 승인되면 바로 다시 쓰실 수 있습니다.",
                IsExpired: true);
        }
        int remaining = Math.Max(0, (expiresOn.Date - DateTime.Now.Date).Days);
        string note = $"관리자 승인을 기다리는 중입니다 — 승인 전에도 {expiresOn:yyyy-MM-dd}까지"
                      + $"(약 {remaining}일) 그대로 쓰실 수 있습니다. 승인되면 저절로 정상으로 바뀝니다.";
        return new LicenseStatus(true, expiresAt, note);
    }

    private static LicenseStatus OfflineGrace(AppDb db)
    {
        // If no start date is stored, it is written as today, so calling Load on a PC with no
        // server state begins the grace window as a side effect.
        var since = OfflineSince(db) ?? StartOfflineGrace(db);

        var today = DateTime.Today;
        // A stored start date later than today means the clock was set back; this blocks with
        // IsExpired true.
        if (since > today)
            return new LicenseStatus(false, null,
                "컴퓨터 날짜가 맞지 않습니다. 날짜를 맞춘 뒤 인터넷에 연결해 주세요.", IsExpired: true);

        var end = since.AddDays(OfflineGraceDays);
        // Example: a start two days ago gives end = today+5 and remaining 5; a start seven days
        // ago gives 0, which leads to the view-only branch.
        int remainingDays = (end - today).Days;

        bool hasKey = db.GetSetting(LicenseSettingKey, "").Trim().Length > 0;
        if (remainingDays > 0)
        {
            var message = hasKey
                ? $"인터넷에 연결되면 사용 기간을 자동으로 확인합니다 — 연결 전에도 {remainingDays}일 더 쓸 수 있습니다."
                : $"인터넷에 연결되면 1개월 무료 체험이 자동으로 시작됩니다 — 연결 전에도 {remainingDays}일 동안 쓸 수 있습니다.";
            // Usable until the last tick of the day before end.
            return new LicenseStatus(true, end.AddTicks(-1), message);
        }

        return new LicenseStatus(false, end.AddTicks(-1),
            "인터넷 연결이 확인되지 않아 사용 기간을 확인할 수 없습니다.\n"
            + "지금은 지난 자료를 보는 것만 됩니다. 인터넷에 연결하면 바로 다시 쓰실 수 있습니다.",
            IsExpired: true);
    }

    private static DateTime? OfflineSince(AppDb db)
    {
        string raw = db.GetSetting(OfflineSinceKey, "");
        if (raw.Length == 0) return null;
        // The fallback below puts the start seven days back, which makes remainingDays exactly 0.
        string plain = SecretBox.Unprotect(raw);
        // 손상된 값은 유예가 이미 끝난 것으로 본다.
        return DateTime.TryParseExact(plain, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed : DateTime.Today.AddDays(-OfflineGraceDays);
    }

    private static DateTime StartOfflineGrace(AppDb db)
    {
        var today = DateTime.Today;
        // Written in invariant yyyy-MM-dd so that OfflineSince can parse it back with the same
        // format.
        db.SaveSetting(OfflineSinceKey,
            SecretBox.Protect(today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        return today;
    }

    // 사용 기간이 끝난 뒤: 30일 동안은 지난 자료 조회만 허용하고, 그 뒤에는 조회도 잠근다.
    private static LicenseStatus ExpiredStatus(DateTime expiresOn, DateTime expiresAt)
    {
        int daysSinceExpiry = (DateTime.Now.Date - expiresOn.Date).Days;
        // Example: expired 10 days ago gives 20 view days left; at 30 days or more, viewing is
        // locked too.
        int viewDaysLeft = 30 - daysSinceExpiry;
        if (viewDaysLeft > 0)
        {
            return new LicenseStatus(false, expiresAt,
                $"사용 기간이 끝났습니다 (만료일 {expiresOn:yyyy-MM-dd}).\n"
                + $"지금은 지난 자료를 보는 것만 됩니다 — 새 입력·수정은 잠깁니다. (조회 {viewDaysLeft}일 남음)\n"
                + "연장하시면 바로 다시 쓰실 수 있습니다.",
                IsExpired: true);
        }

        // A full lock returns IsExpired false, which sets it apart from the view-only state above.
        return new LicenseStatus(false, expiresAt,
            $"사용 기간이 끝난 지 {daysSinceExpiry}일이 지나 조회도 잠겼습니다 (만료일 {expiresOn:yyyy-MM-dd}).\n"
            + "연장하시면 자료는 그대로 다시 보실 수 있습니다.",
            IsExpired: false);
    }

    // 최초 1회만 유예를 시작한다. 체험을 받았거나 키가 있거나 이미 유예가 있으면 시작하지 않는다.
    // returns true if the grace period was just started
    public static bool BeginOfflineGraceIfFirstRun(AppDb db)
    {
        // Any of these four checks stops the grace start, and true is returned only when a start
        // date was actually written.
        if (db.GetSetting(TrialGrantedKey, "") == "1") return false;
        if (db.GetSetting(LicenseSettingKey, "").Trim().Length > 0) return false;
        if (OfflineSince(db) is not null) return false;
        // 체험을 이미 받은 사업자번호임을 서버가 확인한 PC는 유예를 시작하지 않는다.
        if (db.GetSetting("license.trial_used_business", "") == "1") return false;

        StartOfflineGrace(db);
        return true;
    }

    public static LicenseStatus SaveIfValid(AppDb db, string licenseKey)
    {
        // Null or whitespace-only input becomes empty and gets its own message.
        string normalized = Normalize(licenseKey);
        if (normalized.Length == 0)
        {
            return new LicenseStatus(false, null, "라이선스 키가 입력되지 않았습니다.", IsExpired: false);
        }

        if (!KeyFormat.IsMatch(normalized))
        {
            return new LicenseStatus(false, null, "라이선스 형식이 올바르지 않습니다. 받은 인증키를 다시 확인해 주세요.", IsExpired: false);
        }

        // Only the format is checked here, with no server contact, so the returned status has no
        // expiry date.
        db.SaveSetting(LicenseSettingKey, normalized);
        db.SaveSetting("license.is_trial", "0");
        return new LicenseStatus(true, null, "인증키를 저장했습니다.", IsExpired: false);
    }

    /// <summary>
    /// Uses the same normalization as SaveIfValid, so spacing and case do not affect the result.
    /// </summary>
    internal static bool IsWellFormed(string licenseKey) => KeyFormat.IsMatch(Normalize(licenseKey));

    private static string Normalize(string? value)
    {
        return (value ?? "").Trim().ToUpperInvariant().Replace(" ", "");
    }
}
