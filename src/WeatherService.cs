using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalvaTec;

/// 기상청 초단기실황+단기예보 — 우리 서버(/pt/weather) 경유, 지역은 기상청 격자(nx, ny).
/// 지역·최신 예보는 app_settings에 저장 → 서버가 꺼져 있어도 카드는 계속 보인다(맨 마지막 갱신 시각을 밝혀 둔다).
/// 서버 응답은 기상청 원 응답 전체가 아니라 필요한 값과 요약만 돌려준다. 검증은 서버 기준, 이쪽은 범위·존재 정도만.
internal static class WeatherService
{
    internal const string RegionSettingKey = "weather.region";        // {"name","nx","ny"}
    internal const string CacheSettingKey = "weather.cache";          // {"fetched","region"(격자 키),"data"(서버 응답 객체)}
    internal static readonly TimeSpan Ttl = TimeSpan.FromMinutes(60);             // 캐시 유효
    internal static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(10); // 실패 직후 이 시간만큼은 재시도하지 않는다(같은 지역)
    internal const int ServerTimeoutSeconds = 30;                     // 서버 응답을 기다리는 한도(초)
    private static readonly object Gate = new();
    private static Task<WeatherRefreshResult>? _inflight;           // 동시에 두 요청을 보내지 않는다 — 뒤섞인 응답으로 화면이 흔들리므로
    private static string _inflightKey = "";                        // 비행 요청은 지역별이다 — 다른 지역이면 따라가지 않고 후속 요청으로 이어진다
    private static string _failedKey = "";
    private static DateTime _failedAt;
    private static bool _offline;                                   // 마지막 조회가 실패했거나 빈 응답이었다
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        // 마을 이름(읍면동)이 한글이다 — 이스케이프하면 app_settings에 \uXXXX로 남는다(읽기는 해도 백업·진단에서 보기 힘들다).
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// 화면을 새로 그려야 할 때(지역 변경·새 예보 저장·갱신 실패) — UI 스레드가 아닐 수 있다
    public static event Action? Updated;

    /// 캐시 판정·재시도 제한의 기준 시각, 테스트에서만 바꾼다(캐시 유효 60분·실패 10분을 실제 시간을 안 건드리고 검증).
    internal static Func<DateTime>? ClockForTest;
    /// 기상청 조회 자체를 가짜로 바꾼다(서버·인터넷을 아예 보지 않고 응답만 지어 낸다 — 테스트 전용). 게이트·합류·캐시·스위치 처리는 실제와 같은 경로다.
    internal static Func<AppDb, object, Task<System.Text.Json.JsonDocument>>? PostForTest;
    private static DateTime Now => ClockForTest?.Invoke() ?? DateTime.Now;

    /// 마지막 조회가 실패했는지 — 목록 갱신 버튼의 빗금·알림 문구가 같은 기준을 보도록 여기 둔다.
    public static bool Offline { get { lock (Gate) return _offline; } }

    /// 판정에 쓰는 현재 시각(테스트 시계 포함) — 판정의 기준선을 밖에서 비교하기 위함
    internal static DateTime CurrentTime => Now;

    /// 조회 기준 지역 — ① 사장님이 옮긴 지점 ② 기본 주소(시공 위치). 둘을 구분해 알려 준다(주소에서 짐작했으면 guessed).
    public static WeatherRegion? GetRegion(AppDb db, out bool guessed)
    {
        guessed = false;
        if (ParseRegion(db.GetSetting(RegionSettingKey)) is { } explicitRegion) return explicitRegion;
        var baseAddress = db.GetSetting("company.address_base");
        // 기본주소가 비었으면 예전 버전처럼 표시 주소(회사정보의 영수증 주소)에서 짐작한다 — 저장된 옛 설치본은 기본주소가 아직 비어 있다.
        var region = WeatherRegions.GuessFromAddress(baseAddress.Trim().Length > 0 ? baseAddress : db.GetSetting("company.address"));
        // guessed is true only when the address produced a region. A stored region always gives
        // false.
        guessed = region is not null;
        return region;
    }

    public static WeatherRegion? GetRegion(AppDb db) => GetRegion(db, out _);

    internal static WeatherRegion? ParseRegion(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var name = Str(root, "name").Trim();
            var nx = Int(root, "nx"); var ny = Int(root, "ny");
            // The grid bounds are nx 1–149 and ny 1–253. A region with a blank name or
            // out-of-range cell reads as unset, so GetRegion falls back to the address guess.
            return name.Length > 0 && nx is >= 1 and <= 149 && ny is >= 1 and <= 253 ? new WeatherRegion(name, nx.Value, ny.Value) : null;
        }
        catch (JsonException) { return null; }  // 손상된 저장값 → 없는 것으로 본다(기본 주소에서 다시 짐작)
    }

    public static void SaveRegion(AppDb db, WeatherRegion region)
    {
        db.SaveSetting(RegionSettingKey, JsonSerializer.Serialize(new { name = region.Name, nx = region.Nx, ny = region.Ny }, JsonOpts));
        // The cache is not cleared here. IsFresh compares region keys, so the old cache simply
        // stops counting as fresh.
        Updated?.Invoke();
    }

    public static WeatherCache? LoadCache(AppDb db)
    {
        var text = db.GetSetting(CacheSettingKey);
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A cache without a readable time or a data object is treated as absent. A missing
            // region gives "", which never matches a region key.
            if (!DateTime.TryParse(Str(root, "fetched"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fetched)
                || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return null;
            return new WeatherCache(fetched, Str(root, "region"), Parse(data));
        }
        catch (JsonException) { return null; }
    }

    internal static void SaveCache(AppDb db, string regionKey, JsonElement data, DateTime fetched)
    {
        // The "s" sortable format with invariant culture round-trips through LoadCache's invariant
        // TryParse whatever the machine's culture.
        db.SaveSetting(CacheSettingKey, JsonSerializer.Serialize(
            new { fetched = fetched.ToString("s", System.Globalization.CultureInfo.InvariantCulture), region = regionKey, data }, JsonOpts));
    }

    /// <summary>
    /// now &gt;= Fetched treats a cache stamped in the future (clock moved back) as stale instead
    /// of fresh for longer than Ttl. A cache saved for another region key is never fresh.
    /// </summary>
    public static bool IsFresh(WeatherCache? cache, WeatherRegion region, DateTime now)
        => cache is not null && cache.RegionKey == region.Key && now >= cache.Fetched && now - cache.Fetched < Ttl;

    /// 지금 새로 받아야 하나 — 지역이 있고 그 지역 캐시가 낡았거나 없을 때
    public static bool NeedsRefresh(AppDb db)
    {
        var region = GetRegion(db);
        return region is not null && !IsFresh(LoadCache(db), region, Now);
    }

    internal static bool HasLicense(AppDb db)
        => db.GetSetting("license.key").Trim().Length > 0 || CentralPublisher.InstallSecret(db).Length > 0;

    /// 창 밖에서 예보를 가져온다(결과를 기다리지 않는다).
    public static void RefreshSoon(AppDb db)
        => Task.Run(() => RefreshAsync(db));

    public static async Task<WeatherRefreshResult> RefreshAsync(AppDb db, bool force = false)
    {
        Task<WeatherRefreshResult> task;
        while (true)
        {
            var region = GetRegion(db);
            if (region is null) return WeatherRefreshResult.NoRegion;
            var now = Now;
            if (!force && IsFresh(LoadCache(db), region, now)) return WeatherRefreshResult.Fresh;
            if (!HasLicense(db)) return WeatherRefreshResult.NoLicense; // 라이선스 없음 — 네트워크 시도 안 함
            bool waited = false;
            lock (Gate)
            {
                // A finished task can still sit here when its awaiting caller has not yet reached
                // its finally. Without this sweep, a new caller would join it and get a stale
                // result.
                if (_inflight is { IsCompleted: true }) { _inflight = null; _inflightKey = ""; }  // 끝난 작업이 남아 있으면 치운다
                if (_inflight is null)
                {
                    // now >= _failedAt keeps a clock set backwards from blocking a region
                    // indefinitely; if the clock moved behind the failure time, retrying is
                    // allowed again. Empty answers also set _failedKey, so they are throttled for
                    // 10 minutes too.
                    if (!force && _failedKey == region.Key && now >= _failedAt && now - _failedAt < RetryAfterFailure)
                        return WeatherRefreshResult.Throttled;  // 방금 실패한 지역을 다시 치지 않는다 — 막힌 망에서 재시도 폭주 방지
                    _inflight = Task.Run(() => FetchAsync(db, region));
                    _inflightKey = region.Key;
                }
                else if (_inflightKey != region.Key)
                {
                    // The loop goes round again after waiting: region, freshness and license are
                    // all re-read, because the other request may have finished, saved a cache or
                    // changed what is needed.
                    waited = true;   // 비행 요청이 다른 지역이다 — 결과를 쓰지 않고 끝나기만 기다린 뒤 새로 판정해 이 지역의 후속 요청으로 잇는다
                }
                task = _inflight;
            }
            if (!waited) break;
            // Exceptions from the other region's request are swallowed here; only its completion
            // matters.
            try { await task.ConfigureAwait(false); }
            catch (Exception) { }   // 다른 지역 요청의 실패는 여기서 다루지 않는다 — 끝나기만 기다린다
        }
        try
        {
            return await task.ConfigureAwait(false);
        }
        finally
        {
            lock (Gate)
            {
                // Only clear the slot if it still holds this task. A newer request may have taken
                // it after the finished task was swept at the top of the loop, and that request
                // must stay joinable.
                if (ReferenceEquals(_inflight, task)) { _inflight = null; _inflightKey = ""; }
            }
        }
    }

    private static async Task<WeatherRefreshResult> FetchAsync(AppDb db, WeatherRegion region)
    {
        WeatherRefreshResult result;
        try
        {
            var body = new { nx = region.Nx, ny = region.Ny };
            using var resp = PostForTest is not null
                ? await PostForTest(db, body).ConfigureAwait(false)
                : await PhoneLink.PostAsync(db, "/pt/weather", body, ServerTimeoutSeconds).ConfigureAwait(false);
            var data = Parse(resp.RootElement);
            // The region is re-read after the response arrives. The caller may have saved a new
            // region while the request was running.
            if (GetRegion(db)?.Key != region.Key)
                result = WeatherRefreshResult.Superseded; // 조회하는 사이 지역이 바뀜 — 예전 지역 예보로 새 지역 캐시를 덮지 않는다
            else if (data.HasForecast)
            {
                // The raw server object is stored, not the parsed WeatherData, and LoadCache
                // parses it again. The time is taken after the response, so Ttl counts from
                // arrival.
                SaveCache(db, region.Key, resp.RootElement, Now);
                result = WeatherRefreshResult.Updated;
            }
            else
                result = WeatherRefreshResult.Empty;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
        {
            // 실패 꼬리표도 새 지역에 옮기지 않는다(같은 이유)
            result = GetRegion(db)?.Key != region.Key ? WeatherRefreshResult.Superseded : WeatherRefreshResult.Failed;
        }
        // A superseded result leaves _offline, the failure mark and Updated untouched, so the new
        // region's card is not marked offline or throttled by the old region's outcome.
        if (result == WeatherRefreshResult.Superseded) return result;
        lock (Gate)
        {
            _offline = result != WeatherRefreshResult.Updated;
            if (!_offline) { _failedKey = ""; _failedAt = default; }
            else { _failedKey = region.Key; _failedAt = Now; }
        }
        Updated?.Invoke();
        return result;
    }

    internal static void ResetForTest()
    {
        lock (Gate) { _inflight = null; _inflightKey = ""; _failedKey = ""; _failedAt = default; _offline = false; }
        PostForTest = null; ClockForTest = null;
    }

    // ---- 파싱(순수 함수) ----

    internal static WeatherData Parse(JsonElement r)
    {
        WeatherNow? now = null;
        if (r.TryGetProperty("now", out var n) && n.ValueKind == JsonValueKind.Object)
            now = new WeatherNow(Str(n, "at"), Dbl(n, "temp"), Int(n, "pty") ?? 0, Str(n, "rn1"), Int(n, "reh"), Dbl(n, "wsd"));
        var days = new List<WeatherDay>();
        if (r.TryGetProperty("days", out var ds) && ds.ValueKind == JsonValueKind.Array)
            foreach (var d in ds.EnumerateArray())
            {
                // Days with a malformed date are dropped, not kept with a default date. The result
                // is sorted because lookups take the first match per date.
                if (d.ValueKind != JsonValueKind.Object
                    || !DateTime.TryParseExact(Str(d, "date"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)) continue;
                days.Add(new WeatherDay(date, Dbl(d, "min"), Dbl(d, "max"),
                    Int(d, "skyAm"), Int(d, "skyPm"), Int(d, "ptyAm"), Int(d, "ptyPm"), Int(d, "popAm"), Int(d, "popPm"),
                    Str(d, "pcp"), Str(d, "sno")));
            }
        var hourly = new List<WeatherHour>();
        if (r.TryGetProperty("hourly", out var hs) && hs.ValueKind == JsonValueKind.Array)
            foreach (var h in hs.EnumerateArray())
            {
                // 틀린 모양의 시각(숫자·빈 문자열)은 버린다(예보 표시가 그 시각을 못 찾는다)
                if (h.ValueKind != JsonValueKind.Object
                    || !DateTime.TryParseExact(Str(h, "time"), "yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)) continue;
                hourly.Add(new WeatherHour(t, Dbl(h, "temp"), Int(h, "sky"), Int(h, "pty"), Int(h, "pop")));
            }
        return new WeatherData(Str(r, "base"), now, days.OrderBy(d => d.Date).ToList(), hourly.OrderBy(h => h.Time).ToList(), Str(r, "source"));
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" } : "";

    private static double? Dbl(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        // Numbers sent as strings are accepted. Unparsable strings and other kinds give null
        // rather than 0.
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : null;
    }

    private static int? Int(JsonElement e, string name)
    {
        var v = Dbl(e, name);
        // Rounds half away from zero: 2.5 becomes 3 and -2.5 becomes -3. The ±100000 bound keeps
        // the int cast from overflowing.
        return v is { } d && !double.IsNaN(d) && Math.Abs(d) <= 100000 ? (int)Math.Round(d, MidpointRounding.AwayFromZero) : null; // 지원 범위 밖이나 NaN은 '없음'으로 본다 — 있는 것처럼 지어 내지 않는다
    }

    // 기상청 코드 정리(근거: 공공데이터포털 VilageFcstInfoService_2.0 단기예보 가이드).
    // 하늘 상태: 1 맑음 / 3 구름 많음 / 4 흐림. 강수 형태: 0 없음 / 1 비 / 2 비·눈 / 3 눈 / 4 소나기 / 5 빗방울 / 6 빗방울·눈날림 / 7 눈날림.
    // 강수 형태가 없을 때만 하늘을 쓴다 — 강수가 하늘 상태보다 앞선다.

    public static WeatherKind KindOf(int? sky, int? pty) => pty switch
    {
        1 or 5 => WeatherKind.Rain,
        2 or 6 => WeatherKind.RainSnow,
        3 or 7 => WeatherKind.Snow,
        4 => WeatherKind.Shower,
        _ => sky switch
        {
            1 => WeatherKind.Clear,
            3 => WeatherKind.PartlyCloudy,
            4 => WeatherKind.Cloudy,
            _ => WeatherKind.None,
        },
    };

    public static string Emoji(WeatherKind kind) => kind switch
    {
        WeatherKind.Clear => "☀️",
        WeatherKind.PartlyCloudy => "⛅",
        WeatherKind.Cloudy => "☁️",
        WeatherKind.Rain => "🌧",
        WeatherKind.Snow => "🌨",
        WeatherKind.Shower => "🌦",
        WeatherKind.RainSnow => "🌧❄",
        _ => "",
    };

    public static string Emoji(int? sky, int? pty) => Emoji(KindOf(sky, pty));

    public static string Label(int? sky, int? pty) => pty switch
    {
        1 => "비",
        2 => "비/눈",
        3 => "눈",
        4 => "소나기",
        5 => "빗방울",
        6 => "빗방울·눈날림",
        7 => "눈날림",
        _ => sky switch
        {
            1 => "맑음",
            3 => "구름많음",
            4 => "흐림",
            _ => "",
        },
    };

    /// 하루의 대표 상태 — 오전·오후 중 강수가 있는 쪽(둘 다면 강수확률이 더 높은 쪽, 같으면 오후)을 고른다.
    /// 강수가 없으면 구름은 '더 짙은' 쪽(흐림)으로 본다.
    public static (int? sky, int? pty) DaySummary(WeatherDay d)
    {
        bool amPty = d.PtyAm > 0, pmPty = d.PtyPm > 0;
        if (amPty || pmPty)
        {
            // Both halves with precipitation: the afternoon wins ties. For example, PopAm 70 and
            // PopPm 70 picks the afternoon; PopAm 80 and PopPm 70 picks the morning. A missing
            // chance counts as 0.
            bool pm = pmPty && (!amPty || (d.PopPm ?? 0) >= (d.PopAm ?? 0));
            return pm ? (d.SkyPm, d.PtyPm) : (d.SkyAm, d.PtyAm);
        }
        // Without precipitation, the higher code is the heavier sky. For example, 1 (clear) and 4
        // (cloudy) gives 4. If one half is null, the other is used.
        var sky = d.SkyAm is { } a && d.SkyPm is { } p ? Math.Max(a, p) : d.SkyAm ?? d.SkyPm;
        return (sky, d.PtyAm ?? d.PtyPm);
    }

    // ---- 화면용 조립 ----

    public static string Deg(double? t, string unit = "°")
        => t is { } v ? (Math.Round(v, MidpointRounding.AwayFromZero) < 0 ? "−" : "") + Math.Abs((int)Math.Round(v, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture) + unit : "—";

    /// 작업 참고 한 줄 — 예보 값에서 읽히는 조건만. 가장 봐야 할 것 두 가지까지.
    public static List<string> Hints(WeatherData data, DateTime now)
    {
        var today = data.Days.FirstOrDefault(d => d.Date == now.Date);
        var tomorrow = data.Days.FirstOrDefault(d => d.Date == now.Date.AddDays(1));
        var hints = new List<string>();
        if (tomorrow is not null)
        {
            if (new[] { tomorrow.PtyAm ?? 0, tomorrow.PtyPm ?? 0 }.Any(p => p is 2 or 3 or 6 or 7))
                hints.Add("내일 눈 — 배송 길 미끄럼 주의");
            else if (tomorrow.Pop is >= 60)
                hints.Add($"내일 비 소식({tomorrow.Pop}%) — 배송·채소 보관 주의");
            if (tomorrow.Min is { } mn && Math.Round(mn, MidpointRounding.AwayFromZero) <= 3)
                hints.Add("내일 아침 최저 " + Deg(mn, "℃") + " — 냉해·동파 주의");
        }
        if (today?.Max is { } to_ && Math.Round(to_, MidpointRounding.AwayFromZero) >= 33)
            hints.Add("낮 최고 " + Deg(to_, "℃") + " — 신선식품 냉장 보관 주의");
        else if (tomorrow?.Max is { } tMax && Math.Round(tMax, MidpointRounding.AwayFromZero) >= 33)
            hints.Add("내일 낮 최고 " + Deg(tMax, "℃") + " — 신선식품 냉장 보관 주의");
        // For example, today's max 20 and tomorrow's 11 gives a drop of 9, shown as "−9℃".
        if (today?.Max is { } tmax && tomorrow?.Max is { } tmx && tmax - tmx >= 8)
            hints.Add("내일 기온 뚝(" + Deg(tmx - tmax, "℃") + ") — 난방·보관 온도 확인");
        // The order of adding is the priority: snow or rain, then frost, then heat, then the
        // temperature drop. Only the first two are shown.
        return hints.Take(2).ToList();
    }

    /// 화면에 보일 자료로 조립(시각은 가까운 쪽 예보에서 고른다 — 받아 둔 게 며칠 묵어도 엉뚱한 날 값을 보이지 않도록)
    public static WeatherView BuildView(WeatherData data, WeatherRegion region, DateTime now, DateTime fetched, bool offline)
    {
        var localName = region.ShortName;
        // A forecast issued on another day shows its date as well, so an old forecast cannot pass
        // for today's.
        var stamp = data.BaseTime is { } b ? (b.Date == now.Date ? b.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : b.ToString("M/d HH:mm", System.Globalization.CultureInfo.InvariantCulture)) + " 발표" : "";
        var title = "🌤 날씨 · " + localName + (stamp.Length > 0 ? " (" + stamp + ")" : "");
        var today = data.Days.FirstOrDefault(d => d.Date == now.Date);
        // now >= fetched rejects a fetch time in the future. Outside two hours the observed
        // reading is ignored and the nearest hourly forecast is used instead.
        bool fresh = data.Now is not null && now - fetched < TimeSpan.FromHours(2) && now >= fetched; // 2시간 안이면 지금 온도(하늘·강수는 아래에서 시간별 예보로 본다)
        double? temp = (fresh ? data.Now!.Temp : null) ?? Nearest(data, now, h => h.Temp is not null)?.Temp;  // 초단기실황이 없으면 가까운 시각의 시간별 예보 온도로
        var near = Nearest(data, now, h => h.Sky is not null || h.Pty > 0);   // 하늘 상태는 빠질 수 있다 — 비어 있지 않은 가장 가까운 시각
        // With no hourly value within 90 minutes, the sky comes from today's half-day value
        // matching the clock: the afternoon from 12:00, with the other half as fallback.
        int? sky = near?.Sky ?? (today is not null ? (now.Hour >= 12 ? today.SkyPm ?? today.SkyAm : today.SkyAm ?? today.SkyPm) : null);
        // The observed value wins only when it reports precipitation. A dry observation falls back
        // to the nearest hour, which may show rain.
        int? pty = fresh && data.Now!.Pty > 0 ? data.Now.Pty : (near?.Pty ?? 0);
        var range = today is not null && (today.Min is not null || today.Max is not null) ? "최저 " + Deg(today.Min, "°") + " · 최고 " + Deg(today.Max, "°") : "";
        var pop = today?.Pop is { } pp ? $"강수확률 {pp}%" : "";
        var days = data.Days.Where(d => d.Date > now.Date && d.HasValue).Take(4).Select(y =>
        {
            var (sk, p) = DaySummary(y);
            return new WeatherDayCell(DayLabel(y.Date, now), KindOf(sk, p), Label(sk, p), Deg(y.Min, "°") + " / " + Deg(y.Max, "°"), y.Pop is { } yp ? $"강수 {yp}%" : "", y.Pop is >= 60, y.Date.Date, DayTone(y.Date));
        }).ToList();
        var note = "출처: 기상청";
        if (offline) note += " · (연결 안 됨 — 마지막으로 받은 예보)";
        else if (data.BaseTime is { } at && now - at > TimeSpan.FromHours(12)) note += " · (오래된 예보)";  // 받았는데 12시간 넘게 낡은 예보 — 시각만으론 알아채기 어려우니 밝힌다
        return new WeatherView(title, localName, stamp, Deg(temp, "°"), KindOf(sky, pty), Label(sky, pty), range, pop, today?.Pop >= 60, days, Hints(data, now), note, offline, DayLabel(now.Date, now), DayTone(now.Date));
    }

    public static string DayLabel(DateTime date, DateTime now)
    {
        // Weekday names always come from ko-KR, whatever the machine's UI culture.
        var wd = date.ToString("ddd", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
        var md = date.ToString("M/d", System.Globalization.CultureInfo.InvariantCulture) + "(" + wd + ")";
        // Only today and tomorrow get a prefix. Past dates and later dates show the bare date.
        return (date.Date - now.Date).Days switch { 0 => "오늘 " + md, 1 => "내일 " + md, _ => md };
    }

    public static WeatherDayTone DayTone(DateTime date) => KoreanDayStyle.Kind(date) switch
    {
        KoreanDayKind.Saturday => WeatherDayTone.Saturday,
        KoreanDayKind.Sunday or KoreanDayKind.Holiday => WeatherDayTone.Holiday,
        _ => WeatherDayTone.Weekday,
    };

    /// <summary>
    /// Ties keep list order, and Parse sorted Hourly by time, so the earlier hour wins. At 12:30,
    /// 12:00 is chosen over 13:00.
    /// </summary>
    private static WeatherHour? Nearest(WeatherData d, DateTime now, Func<WeatherHour, bool> has)   // 지금에 가장 가까운(90분 안) 값이 있는 예보 시각
        => d.Hourly.Where(h => has(h) && Math.Abs((h.Time - now).TotalMinutes) <= 90).OrderBy(h => Math.Abs((h.Time - now).TotalMinutes)).FirstOrDefault();
}
