/*
 * Tracks sign-up status for the two trial features, asking the central server through Transport
 * and caching each answer in settings. The readers (Status, Legacy, XdocOpen, AnyRequested) only
 * read those settings, so they keep returning the last answer while offline. RefreshAsync,
 * RequestAsync and WithdrawAsync all go through CallAsync. CallAsync records the check time,
 * throws on a non-200 reply, and passes the parsed body to ApplyAsync. ApplyAsync overwrites the
 * cached maps, restarts the trade or relay link when their feature moved, and raises Changed.
 * ProbeAtStartup schedules one delayed background refresh.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace JalvaTec;

/// 거래처 명세서 주고받기 · 공동구매 · 밖에서 장부 보기의 사용 신청(승인제). 신청·상태는 중앙 서버, 오프라인은 마지막 응답 보관.
internal static class PilotLink
{
    public const string Xdoc = "xdoc", Relay = "relay";
    public static readonly string[] Features = { Xdoc, Relay };
    public static readonly TimeSpan PagePollEvery = TimeSpan.FromMinutes(3);
    public const string StatusKey = "pilot.status", LegacyKey = "pilot.legacy", CheckedAtKey = "pilot.checked_at", XdocOpenKey = "pilot.xdoc_open";

    /// <summary>
    /// A settable delegate, so another sender can be assigned; it returns the status code and body
    /// text that CallAsync checks against 200.
    /// </summary>
    internal static Func<AppDb, string, object, Task<(int, string)>> Transport =
        (db, path, body) => PhoneLink.PostRawAsync(db, path, body, 20);

    public static event Action<AppDb>? Changed;

    public static string FeatureTitle(string feature) => feature switch
    {
        Xdoc => "거래처 명세서 주고받기 · 공동구매",
        Relay => "밖에서 장부 보기(보기 전용)",
        _ => feature,
    };

    /// <summary>
    /// Any other value, including "none", falls back to the not-requested label.
    /// </summary>
    public static string StatusText(string status) => status switch
    {
        "requested" => "승인 대기", "approved" => "사용 가능", "rejected" => "거절됨",
        "revoked" => "사용 중지됨(판매처)", _ => "신청 안 함",
    };

    /// <summary>
    /// Gives "none" when the feature is absent or the cached setting cannot be read.
    /// </summary>
    public static string Status(AppDb db, string feature) =>
        Read(db.GetSetting(StatusKey, "")).TryGetValue(feature, out var s) ? s : "none";

    public static bool Legacy(AppDb db, string feature) =>
        Read(db.GetSetting(LegacyKey, "")).TryGetValue(feature, out var s) && s == "1";

    public static bool XdocOpen(AppDb db) => db.GetSetting(XdocOpenKey, "") == "1";

    /// <summary>
    /// Requested or approved both count, which makes ProbeAtStartup refresh regardless of the last
    /// check time.
    /// </summary>
    public static bool AnyRequested(AppDb db) => Features.Any(f =>
    {
        var s = Status(db, f);
        return s == "requested" || s == "approved";
    });

    private static Dictionary<string, string> Read(string json)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // An empty setting parses as "{}", and malformed JSON is caught below; both give an
            // empty map.
            using var doc = JsonDocument.Parse(string.IsNullOrEmpty(json) ? "{}" : json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            { foreach (var p in doc.RootElement.EnumerateObject()) { map[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ValueKind == JsonValueKind.True ? "1" : ""; } }
        }
        catch (JsonException) { }
        return map;
    }

    public static Task RefreshAsync(AppDb db) => CallAsync(db, "/pilot/pc/status", new { });

    public static Task RequestAsync(AppDb db, IReadOnlyCollection<string> features)
    {
        // An empty selection is rejected before any network call.
        if (features.Count == 0) { throw new InvalidOperationException("신청할 시범 기능을 선택해 주세요."); }
        return CallAsync(db, "/pilot/pc/request", new { features = features.ToArray(), consentVersion = "xd-trial-2026-10-v2", agree = true });
    }

    public static Task WithdrawAsync(AppDb db, string feature) => CallAsync(db, "/pilot/pc/withdraw", new { feature });

    private static async Task CallAsync(AppDb db, string path, object body)
    {
        var (status, text) = await Transport(db, path, body).ConfigureAwait(false);
        // The check time is saved before the status test, so a failed call also counts as a check
        // in ProbeAtStartup's 20-hour window.
        db.SaveSetting(CheckedAtKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // On a non-200 reply the cached status stays as it was.
        if (status != 200) { throw new InvalidOperationException(PhoneLink.ServerMessage(status, text)); }
        // A body that is not JSON throws JsonException to the caller.
        using var doc = JsonDocument.Parse(text);
        await ApplyAsync(db, doc.RootElement).ConfigureAwait(false);
    }

    /// 서버 응답을 장부에 반영한다. 상태 조회·신청·철회 응답이 모두 같은 경로를 쓴다.
    internal static async Task ApplyAsync(AppDb db, JsonElement root)
    {
        // Snapshot taken before the settings are overwritten, so Moved can compare old against
        // new.
        var before = Read(db.GetSetting(StatusKey, ""));
        var now = new Dictionary<string, string>(StringComparer.Ordinal);
        var legacy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var f in Features)
        {
            // For a body like {"features":{"xdoc":"approved"}} this gives xdoc approved and relay
            // none. A missing object or a non-string value gives "none", and feature names outside
            // Features are ignored.
            now[f] = root.TryGetProperty("features", out var fs) && fs.ValueKind == JsonValueKind.Object && fs.TryGetProperty(f, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "none" : "none";
            legacy[f] = root.TryGetProperty("legacy", out var lg) && lg.ValueKind == JsonValueKind.Object && lg.TryGetProperty(f, out var lv) && lv.ValueKind == JsonValueKind.True ? "1" : "0";
        }
        db.SaveSetting(StatusKey, JsonSerializer.Serialize(now));
        db.SaveSetting(LegacyKey, JsonSerializer.Serialize(legacy));
        // Read before the save below, so this is the previous flag.
        var xdocWas = XdocOpen(db);
        var xdocNow = root.TryGetProperty("xdocOpen", out var xo) && xo.ValueKind == JsonValueKind.True;
        db.SaveSetting(XdocOpenKey, xdocNow ? "1" : "0");
        bool Moved(string f) => (before.TryGetValue(f, out var b) ? b : "none") != now[f];
        // A change in legacy flags alone does not count as a change.
        var changed = Features.Any(Moved) || xdocNow != xdocWas;
        // 명세서 주고받기 상태가 바뀌었거나, 승인됐는데 아직 막혀 있으면 거래 연결을 다시 맞춘다.
        if (Moved(Xdoc) || now[Xdoc] == "approved" && !TradeLink.PilotAllowed(db))
        {
            // Failures are swallowed; changed is forced true only when both the refresh and Start
            // succeed.
            try { await TradeLink.RefreshStateAsync(db, null).ConfigureAwait(false); TradeLink.Start(db); changed = true; } catch (Exception) { }
        }
        // The relay is restarted only when it has just become approved and "relay.enabled" is "1".
        if (Moved(Relay) && now[Relay] == "approved" && db.GetSetting("relay.enabled", "") == "1")
        {
            RelayLink.Stop();
            RelayLink.StartIfEnabled(db);
        }
        if (changed) { Changed?.Invoke(db); }
    }

    public static void ProbeAtStartup(AppDb db)
    {
        // Without an install secret there is no probe.
        if (CentralPublisher.InstallSecret(db).Length == 0) { return; }
        // A missing or unparseable time becomes MinValue, so the 20-hour test below passes.
        var last = DateTime.TryParse(db.GetSetting(CheckedAtKey, ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTime.MinValue;
        // A check 21 hours ago triggers a refresh; one 5 hours ago with nothing requested or
        // approved does not. The call runs 40 seconds later on a background task, and its errors
        // are swallowed.
        if (AnyRequested(db) || DateTime.Now - last >= TimeSpan.FromHours(20)) { _ = Task.Run(async () => { try { await Task.Delay(TimeSpan.FromSeconds(40)).ConfigureAwait(false); await RefreshAsync(db).ConfigureAwait(false); } catch (Exception) { } }); }
    }
}
