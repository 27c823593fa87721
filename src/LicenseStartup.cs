/*
 * Contacts the license server at startup and on demand, and blocks on async calls through Sync.
 * SyncBlocking marks the day as used, lets LAN sub PCs join, re-registers with the central service
 * if needed, and skips the network when this PC already synced today with the same version string
 * and is not pending. Otherwise it sends a heartbeat (key present, business info unchanged) or an
 * activation. It turns the result into a SyncResult and writes the sync-day, trial-used and
 * trial-granted settings that LicenseService later reads. PendingNoticeOnce,
 * SyncInfoIfChangedAsync and Refresh are separate entry points.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec;

internal static class LicenseStartup
{
    private const string LastSyncDayKey = "license.last_sync_day";
    internal const string LastSyncVersionKey = "license.last_sync_version";
    private const int StartupTimeoutSec = 6;
    internal const string PendingNoticeDayKey = "license.pending_notice_day";

    // 비동기 작업을 스레드 풀에서 돌리고 끝날 때까지 기다린다 — UI 스레드에서 막고 기다려도 교착되지 않는다.
    internal static T Sync<T>(Func<System.Threading.Tasks.Task<T>> work)
        => System.Threading.Tasks.Task.Run(work).GetAwaiter().GetResult();

    // 관리자 승인 대기 상태를 하루 한 번만 안내한다.
    // 폼 무관 static → 폼을 띄우지 않고 검증할 수 있다.
    public static string? PendingNoticeOnce(AppDb db, DateTime? today = null)
    {
        var state = LicenseClient.CachedState(db);
        if (state is null || !state.IsPending) return null;

        // The optional day lets a caller pass a fixed date instead of the clock.
        var day = (today ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (db.GetSetting(PendingNoticeDayKey, "") == day) return null;
        // The day is saved before the text is returned, so a second call on the same day gets
        // null.
        db.SaveSetting(PendingNoticeDayKey, day);

        return "이 PC는 관리자 승인을 기다리는 중입니다.\n\n"
               + $"판매처(관리자)에 이 PC 등록 승인을 요청해 주세요. 승인 전에도 {state.ExpiresAt}까지는 "
               + "그대로 쓰실 수 있습니다.\n"
               + "승인되면 다음에 켤 때 저절로 정상으로 바뀝니다.";
    }

    public static SyncResult SyncBlocking(AppDb db)
    {
        LicenseClient.MarkUsedToday(db);

        LicenseCallResult? lanSuccess = null;
        if (db.LedgerLanRole == LanRole.Sub)
        {
            // An exception leaves lanSuccess null, so the early exit below applies only when a
            // result came back and was not Ok.
            try { lanSuccess = Sync(() => LanSubLicense.JoinIfNeededAsync(db, StartupTimeoutSec)); }
            catch (Exception) { }
        }
        if (CentralPublisher.InstallSecret(db).Length > 0
            && CentralPublisher.NeedsRebind(db.GetSetting("central.install_serial", ""), db.GetSetting("license.key", "")))
        {
            try { Sync(() => CentralPublisher.EnsureRegisteredAsync(db, true, StartupTimeoutSec)); }
            catch (Exception) { }
        }
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Read after the LAN and central steps, so it reflects any key those steps stored.
        bool hadKey = db.GetSetting("license.key", "").Trim().Length > 0;

        // LAN 하위 PC가 연결에 실패했고 인증키도 없으면 서버를 부르지 않는다.
        if (lanSuccess != null && !lanSuccess.Ok && !hadKey)
            return new SyncResult(false, false, null);

        bool infoNeedsSync = hadKey
            && LicenseClient.InfoNeedsSync(LicenseClient.InfoSignature(db), db.GetSetting("license.info_sent", ""));

        // 오늘 이미 확인한 PC는 네트워크 호출을 생략한다(승인 대기 중이면 다시 묻는다)
        if (hadKey && !infoNeedsSync
            && db.GetSetting(LastSyncDayKey, "") == today
            && db.GetSetting(LastSyncVersionKey, "") == "1.37.0")
        {
            var cached = LicenseClient.CachedState(db);
            // A pending state is asked again even after today's sync; a missing cache also forces
            // a call.
            if (cached is not null && !cached.IsPending)
                return new SyncResult(false, false, null);
        }

        LicenseCallResult result;
        try
        {
            // A heartbeat is used only when a key exists and the business info is unchanged;
            // otherwise an activation is sent with a longer timeout of 10 seconds instead of 6.
            result = hadKey && !infoNeedsSync
                ? Sync(() => LicenseClient.HeartbeatAsync(db, StartupTimeoutSec))
                : Sync(() => LicenseClient.ActivateAsync(db, 10));
        }
        catch (Exception)
        {
            return new SyncResult(false, false, null);
        }

        // Counts as contacted but does not record the sync day, so the next start calls the server
        // again.
        if (result.SeatLimit)
            return new SyncResult(true, false, result.Message);

        if (result.TrialUsed)
        {
            // LicenseService.TrialUsedState and BeginOfflineGraceIfFirstRun read this flag.
            db.SaveSetting("license.trial_used_business", "1");
            return new SyncResult(true, false, null, result.Message);
        }

        if (!result.Ok)
            return new SyncResult(false, false, null);

        // The sync day and version are recorded only after an Ok result, so any failure leads to a
        // retry on the next start.
        db.SaveSetting(LastSyncDayKey, today);
        db.SaveSetting(LastSyncVersionKey, "1.37.0");

        // True only when there was no key before and the server returned a trial state. The saved
        // flag stops BeginOfflineGraceIfFirstRun from starting a grace window later.
        bool trialJustGranted = !hadKey && result.State?.IsTrial == true;
        if (trialJustGranted) db.SaveSetting("license.trial_granted", "1");

        return new SyncResult(true, trialJustGranted, null);
    }

    // 사업자 정보가 바뀌었으면 서버에 다시 알린다.
    public static async System.Threading.Tasks.Task<bool> SyncInfoIfChangedAsync(AppDb db)
    {
        if (db.LedgerLanRole == LanRole.Sub)
            await LanSubLicense.JoinIfNeededAsync(db, 8);

        if (db.GetSetting("license.key", "").Trim().Length == 0
            || !LicenseClient.InfoNeedsSync(LicenseClient.InfoSignature(db), db.GetSetting("license.info_sent", "")))
            return false;

        try
        {
            // Only the four listed exception types turn into false; any other exception reaches
            // the caller.
            return (await LicenseClient.ActivateAsync(db, 12)).Ok;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Threading.Tasks.TaskCanceledException
                                       or InvalidOperationException or JsonException)
        {
            return false;
        }
    }

    public static LicenseCallResult Refresh(AppDb db)
    {
        // Has no try block, so network errors thrown by the sync call reach the caller.
        var result = db.GetSetting("license.key", "").Trim().Length > 0
            ? Sync(() => LicenseClient.HeartbeatAsync(db, 12))
            : Sync(() => LicenseClient.ActivateAsync(db, 12));
        if (result.Ok)
        {
            db.SaveSetting(LastSyncDayKey, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            db.SaveSetting(LastSyncVersionKey, "1.37.0");
        }
        return result;
    }

    /// <summary>
    /// Contacted is false whenever the server was skipped, unreachable or returned an ordinary
    /// failure.
    /// </summary>
    internal sealed record SyncResult(
        bool Contacted,
        bool TrialJustGranted,
        string? SeatLimitMessage,
        string? TrialUsedMessage = null);
}
