using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>서브 PC 에 라이선스 자동 합류 — 메인 PC 로부터 전달받은 직렬키/지문으로 서버에 합류한다.</summary>
internal static class LanSubLicense
{
    public const string MainSerialKey = "license.main_serial";
    public const string MainFingerprintKey = "license.main_fingerprint";
    public const string MainPcNameKey = "license.main_pc_name";
    public const string RoleKey = "license.role";
    public const string JoinedKey = "license.sub_joined";
    public const string OwnSerialKey = "license.own_serial";
    public const string FailKey = "license.sub_join_refused";
    public const string JoinPath = "/lic/sub-join";

    /// <summary>실패한 합류 뒤 다음 시도 시각 — 매 실행 때마다 실패 호출을 반복하지 않도록 30분에 한 번만 시도한다.</summary>
    private static DateTime _nextTry = DateTime.MinValue;

    /// <summary>실패한 합류 시도 간격을 지운다 — 테스트용.</summary>
    internal static void ResetThrottleForTest() => _nextTry = DateTime.MinValue;

    /// <summary>4xx 거절이 난 조건(오늘 날짜·메인 직렬키·메인 지문)을 한 줄로 묶은 표시 값 — 새 설정 키 없이 FailKey 하나에 둔다.</summary>
    internal static string FailMark(string day, string mainSerial, string mainFingerprint)
        => $"{day}|{mainSerial.Trim().ToUpperInvariant()}|{mainFingerprint.Trim().ToLowerInvariant()}";

    internal sealed record MainLicense(string Serial, string Fingerprint, string PcName);

    internal sealed record JoinPlan(string MainSerial, string MainFingerprint, string OwnSerial);

    /// <summary>POST(경로, 본문, 타임아웃)을 응답코드+본문으로 돌려준다 — 실제 구현은 <see cref="LicenseClient.PostJsonAsync"/>.</summary>
    internal delegate Task<(int Status, string Raw)> Transport(string path, Dictionary<string, object?> payload, int timeoutSec);

    /// <summary>합류가 필요한지 판단한다 — 서브 역할이고 메인 정보가 다 있을 때만. 자기 키가 메인 직렬키와 같고 이미 합류한 상태면 건너뛰고, 오늘 같은 조건으로 거절된 이력이 있으면 다시 시도하지 않는다.</summary>
    public static JoinPlan? Decide(LanRole role, string licenseKey, MainLicense? main, string joined, string failMark = "", string today = "")
    {
        if (role != LanRole.Sub || main == null || main.Serial.Trim().Length == 0 || main.Fingerprint.Trim().Length == 0) return null;
        var ownSerial = licenseKey.Trim().ToUpperInvariant();
        var mainSerial = main.Serial.Trim().ToUpperInvariant();
        // The join is skipped only when this PC uses the main serial itself and has already joined
        // it. With its own serial, it joins again on every call.
        if (ownSerial == mainSerial && string.Equals(joined.Trim(), mainSerial, StringComparison.OrdinalIgnoreCase)) return null;
        // An empty failMark never blocks. A mark blocks only if it is from the same day with the
        // same main serial and fingerprint. FailMark upper-cases the serial and lower-cases the
        // fingerprint, so a change in letter case alone does not clear a refusal.
        if (failMark.Length > 0 && failMark == FailMark(today, mainSerial, main.Fingerprint)) return null;
        // An empty OwnSerial means this PC uses the main key. JoinAsync then leaves OwnSerialKey
        // untouched.
        return new JoinPlan(mainSerial, main.Fingerprint.Trim().ToLowerInvariant(), ownSerial == mainSerial ? "" : ownSerial);
    }

    /// <summary>메인 정보를 읽는다 — 먼저 페어링 정보를 쓰고, 없으면 설정에 저장된 직렬키/지문을 쓴다.</summary>
    public static MainLicense? ReadMain(AppDb db)
    {
        // Pairing info wins over the settings copy. In the settings copy the PC name may be empty.
        var fromPair = db.ReadLanMainLicense();
        if (fromPair != null) return fromPair;
        var serial = db.GetSetting(MainSerialKey).Trim();
        var fingerprint = db.GetSetting(MainFingerprintKey).Trim();
        return serial.Length > 0 && fingerprint.Length > 0 ? new MainLicense(serial, fingerprint, db.GetSetting(MainPcNameKey)) : null;
    }

    /// <summary>페어링으로 받은 메인 직렬키/지문/PC 이름을 PC별 설정 파일에 저장하고 역할을 서브로 둔다.</summary>
    public static void StorePairInfo(string localDir, LanPairInfo info)
    {
        // If the serial or fingerprint is blank, nothing is written and the role stays as it was.
        if (info.LicenseSerial.Trim().Length == 0 || info.MainFingerprint.Trim().Length == 0) return;
        PcSettings.SetMany(PcSettings.PathFor(localDir), new[]
        {
            new KeyValuePair<string, string>(MainSerialKey, info.LicenseSerial.Trim()),
            new KeyValuePair<string, string>(MainFingerprintKey, info.MainFingerprint.Trim()),
            new KeyValuePair<string, string>(MainPcNameKey, info.MainPcName.Trim()),
            new KeyValuePair<string, string>(RoleKey, "sub"),
        });
    }

    /// <summary>앱 시작 때 호출 — 합류가 필요할 때만 서버에 요청한다. 초기화를 막지 않도록 짧은 시간 초과를 둔다.</summary>
    public static async Task<LicenseCallResult?> JoinIfNeededAsync(AppDb db, int timeoutSec = 8,
        Transport? transport = null, DateTime? now = null)
    {
        if (db.LedgerLanRole != LanRole.Sub) return null;
        var current = now ?? DateTime.Now;
        // This must use the same invariant yyyy-MM-dd format as the fallback in JoinAsync, or a
        // stored refusal mark would never match today's mark.
        var mark = current.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        JoinPlan? plan;
        try
        {
            // If settings cannot be read, startup skips the join instead of failing.
            plan = Decide(db.LedgerLanRole, db.GetSetting("license.key"), ReadMain(db),
                db.GetSetting(JoinedKey), db.GetSetting(FailKey), mark);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or SqliteException) { return null; }
        // The throttle lives only in memory, so a fresh process start tries again at once. Within
        // one process, a failed attempt blocks further attempts for 30 minutes.
        if (plan == null || current < _nextTry) return null;
        var result = await JoinAsync(db, plan, timeoutSec, transport, mark);
        // Every non-Ok result starts the 30-minute wait, including network errors and 429, which
        // never get a refusal mark.
        if (!result.Ok) _nextTry = current.AddMinutes(30);
        return result;
    }

    public static async Task<LicenseCallResult> JoinAsync(AppDb db, JoinPlan plan, int timeoutSec = 8,
        Transport? transport = null, string? today = null)
    {
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["main_serial"] = plan.MainSerial,
                ["main_fingerprint"] = plan.MainFingerprint,
                ["fingerprint"] = MachineIdentity.Code(db),
                ["pc_name"] = Environment.MachineName,
                ["app_version"] = "1.37.0",
                ["install_id"] = CentralPublisher.InstallId(db),
                ["own_serial"] = plan.OwnSerial,
            };
            var (status, raw) = await (transport ?? ((path, body, sec) => LicenseClient.PostJsonAsync(db, path, body, sec)))(JoinPath, payload, timeoutSec);
            var result = LicenseClient.HandleResponse(db, status, raw, true, true);
            if (result is { Ok: true, State: { } joined })
            {
                // The stored serial comes from the server's reply, not from the plan.
                db.SaveSetting(JoinedKey, joined.Serial);
                db.SaveSetting(RoleKey, "sub");
                if (plan.OwnSerial.Length > 0) db.SaveSetting(OwnSerialKey, plan.OwnSerial);
                // Success clears any refusal mark, so a later failure starts fresh.
                db.SaveSetting(FailKey, "");
            }
            else if (status >= 400 && status < 500 && status != 429)
            {
                // 서버가 이 조합을 거절 — 오늘 다시 시도하지 않는다. 직렬키/지문/날짜 가운데 하나라도 바뀌면 달라진다.
                db.SaveSetting(FailKey, FailMark(today ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    plan.MainSerial, plan.MainFingerprint));
            }
            // 429 는 거절 기록으로 남기지 않는다.
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException or JsonException or SqliteException)
        {
            // Only the listed exception types become a failed result; any other exception
            // propagates. No refusal mark is written here, so the join is retried later.
            return new LicenseCallResult(false, null, "서버에 연결하지 못했습니다: " + ex.Message, false, false, null);
        }
    }
}
