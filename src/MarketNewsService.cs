using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 중앙 사이트가 KAMIS 품목별 도소매 일별가격을 전국 단위로 모아 둔 시세 자료를 받아 갈무리한다.
/// KAMIS를 직접 두드리지 않고 중앙 사이트를 거친다.
/// raw JSON을 설정에 그대로 둔다 — 업체마다 품목이 달라 받은 행 모양을 그대로 보존한다.
/// </summary>
internal static class MarketNewsService
{
    internal const string SettingKey = "market.news";

    // 시세 옆에 붙이는 출처 표기.
    internal const string SourceShort = "출처: 한국농수산식품유통공사(KAMIS)";

    // 우리 가게 품목과 연결된 행이 없어 전체 시세에서 고른 카드에 붙이는 말.
    internal const string FallbackNote = "우리 가게 품목과 연결된 것이 없어 전체 시세에서 선택했습니다";
    internal const string PreparingNote = "시세 자료를 준비하고 있습니다. 잠시 뒤에 보여 드립니다.";

    // 시세 날짜가 이 일수보다 오래되면 지난 소식으로 보고 카드에 내지 않는다.
    internal const int StaleDays = 10;

    // 가게 품목을 모을 때 거슬러 보는 일수.
    internal const int StoreDays = 60;

    internal static readonly TimeSpan Ttl = TimeSpan.FromHours(1);
    internal static readonly TimeSpan RetryAfterFail = TimeSpan.FromMinutes(30);

    // 중앙 사이트가 첫 수집 중일 때의 재시도 — 정상 TTL(1시간)보다 훨씬 짧다.
    internal static readonly TimeSpan PreparingRetry = TimeSpan.FromMinutes(5);

    // preparing 빈 값을 캐시에 둘 수 있는 시간 — 이 동안만 카드가 "준비 중"을 보여 준다.
    internal static readonly TimeSpan PreparingShowFor = TimeSpan.FromHours(1);
    private static DateTime _nextTry = DateTime.MinValue;

    public static event Action? Changed;

    // 한 자재를 여러 시장 용어로 찾기 — KAMIS 품목명이 짧다("파" vs "대파·쪽파·실파").
    // =로 시작하는 값은 정확히 같은 이름일 때만 잡는다.
    internal static readonly Dictionary<string, string[]> Synonyms = new()
    {
        ["파"]         = new[] { "대파", "쪽파", "실파" },
        ["호박"]       = new[] { "애호박", "단호박", "주키니", "쥬키니", "늙은호박" },
        ["붉은고추"]   = new[] { "홍고추", "빨간고추" },
        ["풋고추"]     = new[] { "청양고추", "꽈리고추", "청고추", "오이고추", "아삭이고추", "=고추" },
        ["깐마늘(국산)"]= new[] { "깐마늘" },
        ["피마늘"]     = new[] { "통마늘", "햇마늘", "=마늘" },
        ["알배기배추"] = new[] { "알배추", "알배기" },
        ["새송이버섯"] = new[] { "새송이" },
        ["느타리버섯"] = new[] { "느타리" },
        ["팽이버섯"]   = new[] { "팽이" },
        ["방울토마토"] = new[] { "대추방울", "방울", "방토", "대추토마토" },
        ["건고추"]     = new[] { "홍건고추", "태양초" },
        ["얼갈이배추"] = new[] { "얼갈이" },
        ["파프리카"]   = new[] { "빨강파프리카", "노랑파프리카" },
        ["고춧가루"]   = new[] { "고추가루" },
        ["마른멸치"]   = new[] { "건멸치", "=멸치" },
        ["마른오징어"] = new[] { "건오징어" },
        ["물오징어"]   = new[] { "생물오징어", "생오징어", "=오징어" },
        ["마른미역"]   = new[] { "건미역", "=미역" },
        ["건다시마"]   = new[] { "다시마" },
        ["명태"]       = new[] { "생태", "동태" },
        ["감귤"]       = new[] { "밀감", "하우스귤", "노지귤", "=귤" },
        ["무"]         = new[] { "월동무", "세척무", "=무우" },
        ["배"]         = new[] { "신고배" },
        ["김"]         = new[] { "마른김" },
        ["콩"]         = new[] { "=백태", "=메주콩" },
        ["팥"]         = new[] { "=적두" },
        ["보리쌀"]     = new[] { "=보리" },
        ["키위"]       = new[] { "참다래" },
        ["멜론"]       = new[] { "메론" },
        ["브로콜리"]   = new[] { "브로커리" },
        ["포도"]       = new[] { "샤인머스켓", "샤인머스캣", "거봉", "캠벨" },
        ["사과"]       = new[] { "부사", "홍로", "시나노골드" },
        ["오이"]       = new[] { "다다기", "취청" },
        ["새우"]       = new[] { "흰다리", "=대하" },
    };

    // 시세와 연결할 이유가 없는 분류 — 이 분류의 품목은 시세 행에 잇지 않는다.
    private static readonly HashSet<string> UnrelatedCategories = new()
    {
        "육류", "축산물", "공산품", "유제품", "가공식품", "음료", "주류", "생활용품",
    };

    // 부재료 접미사 — "오이장아찌"·"배추김치"는 생것 시세가 아니다.
    // 이름에 이 접미사가 붙어 있으면 같은 접미사로 끝나는 시세 품목에만 포함으로 잇는다.
    private static readonly string[] ProcessedSuffixes =
    {
        "장아찌", "말랭이", "김치", "젓갈", "자반", "절임", "분말", "가루", "즙", "젓", "칩",
    };

    // 괄호 표기, 규격 숫자와 단위("1kg" "100g" "10개"), 글자 아닌 문자 — 이름을 견줄 때 지운다.
    private static readonly System.Text.RegularExpressions.Regex Brackets =
        new(@"\([^)]*\)|\[[^\]]*\]|（[^）]*）", RegexOptions.Compiled);
    /// <summary>
    /// The unit is optional, so bare digits are removed as well.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SpecPart =
        new(@"\d+(\.\d+)?\s*(kg|키로|g|ml|l|개입|개|박스|봉지|봉|단|망|포기|포|속|통|입|과|ea|팩|판|근|마리|미)?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// This removes digits, spaces and punctuation and keeps letters of any script.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NonWord =
        new(@"[^\p{L}]", RegexOptions.Compiled);

    internal static readonly Color UpColor = Color.FromArgb(220, 38, 38);
    internal static readonly Color DownColor = Color.FromArgb(37, 99, 235);

    /// <summary>
    /// 저장된 시세가 없거나 1시간(준비 중이면 5분) 넘었으면 중앙에서 다시 받는다. 네트워크·DB 오류는 삼킨다 — 시세가 없어도
    /// 다른 화면은 평소처럼 돌아간다. 반환: 저장값이 바뀌었는지.
    /// </summary>
    public static async Task<bool> RefreshAsync(AppDb db, bool force = false)
    {
        var now = DateTime.Now;

        MarketNewsData? cached = null;
        if (!force)
        {
            cached = LoadCached(db);
            // A cache stamped more than five minutes in the future skips the age check and is
            // treated as expired, so a clock moved backwards cannot pin an old cache forever.
            if (cached != null && cached.Fetched <= now.AddMinutes(5))  // 미래 시각 캐시는 만료로 친다
            {
                var age = now - cached.Fetched;
                // A "preparing" state expires after five minutes and real data after an hour.
                if (age < (cached.Preparing ? PreparingRetry : Ttl)) return false;
            }
            // _nextTry is static and shared by every AppDb, so one failure holds back all callers
            // until it passes.
            if (now < _nextTry)
            {
                // Nothing is fetched, but listeners still get Changed when the cached state is
                // preparing or stale, so the card can hide or expire it.
                NotifyIfStale(db, cached, now);
                return false;
            }
        }

        // 라이선스 키도 설치 비밀값도 없으면 요청하지 않는다.
        if (db.GetSetting("license.key", "").Trim().Length == 0
            && CentralPublisher.InstallSecret(db).Length == 0) return false;
        // Only one refresh runs at a time. A concurrent caller returns false at once and does not
        // wait for the running one.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return false;
        try
        {
            // This is set before the request, so an exception or an Invalid reply leaves a
            // 30-minute backoff. A Data reply also keeps it, but by then the one-hour TTL is the
            // stricter limit.
            _nextTry = now + RetryAfterFail;                  // 실패하면 30분 후에 다시 본다
            using var doc = FetchForTest is { } test
                ? await test(db).ConfigureAwait(false)
                : await PhoneLink.PostAsync(db, "/pt/market/news", new { }, 20).ConfigureAwait(false);
            // The stamp is taken after the await, so "fetched" is the reply time, not the start
            // time.
            var (reply, normalized) = ReadReply(doc.RootElement, DateTime.Now);
            // An Invalid reply never overwrites what is stored.
            if (reply == MarketReply.Invalid || normalized == null) return false;
            // RefreshSoon reads this to decide whether to retry once more.
            LastWasPreparing = reply == MarketReply.Preparing;
            if (reply == MarketReply.Preparing)
            {
                _nextTry = now + PreparingRetry;
                // cached is still null when force skipped the first load.
                cached ??= LoadCached(db);
                // A preparing reply does not replace cached rows that are still fresh. Stale rows
                // are replaced by the empty preparing state.
                if (cached is { Rows.Count: > 0 } && !IsStale(cached, now)) return false;
            }
            db.SaveSetting(SettingKey, normalized);
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                      or HttpRequestException or TaskCanceledException
                                      or JsonException or IOException or SqliteException)
        {
            NotifyIfStale(db, cached, now);
            return false;
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private static void NotifyIfStale(AppDb db, MarketNewsData? cached, DateTime now)
    {
        var data = cached ?? LoadCached(db);
        // Changed fires without a save so the card re-evaluates. A preparing state older than
        // PreparingShowFor, or stale rows, then produce no card.
        if (data is not null && (data.Preparing || IsStale(data, now))) Changed?.Invoke();
    }

    private static int _busy;

    /// <summary>로그인 직후·백그라운드. 실패해도 앱은 그대로다.</summary>
    public static void RefreshSoon(AppDb db)
    {
        // This is fire-and-forget on the thread pool, so Changed handlers run off the UI thread.
        // The extra 5 seconds lets _nextTry (now + PreparingRetry) pass before the second try.
        _ = Task.Run(async () =>
        {
            try
            {
                await RefreshAsync(db);
                if (LastWasPreparing && FetchForTest is null)
                {
                    await Task.Delay(PreparingRetry + TimeSpan.FromSeconds(5));
                    await RefreshAsync(db);
                }
            }
            catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException) { }
        });
    }

    /// <summary>테스트가 CI의 로컬 보안 저장소 상태에 기대지 않게 연결 판단을 끊는다.</summary>
    internal static Func<AppDb, Task<JsonDocument>>? FetchForTest;

    /// <summary>테스트가 다음 시도 시각을 확인한다.</summary>
    internal static DateTime NextTryForTest => _nextTry;

    /// <summary>
    /// This is written and read on pool threads, not under _busy.
    /// </summary>
    internal static volatile bool LastWasPreparing;

    internal static void ResetForTest()
    {
        _nextTry = DateTime.MinValue;
        FetchForTest = null;
    }

    /// <summary>
    /// Invalid keeps the cache. Data, Empty and Preparing all return JSON to store.
    /// </summary>
    internal static (MarketReply Reply, string? Normalized) ReadReply(JsonElement root, DateTime now)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("rows", out var rows)
            || rows.ValueKind != JsonValueKind.Array)
            return (MarketReply.Invalid, null);

        var normalized = Normalize(root, now);
        if (normalized != null) return (MarketReply.Data, normalized);

        // A rows array with entries but none holding an item is Invalid, not Empty.
        if (rows.GetArrayLength() > 0) return (MarketReply.Invalid, null);

        var preparing = root.TryGetProperty("preparing", out var p)
            && p.ValueKind == JsonValueKind.True;
        // Empty and Preparing are stored as an empty rows array with a fetched stamp. ParseRoot
        // accepts an empty array only when that stamp is present.
        return (preparing ? MarketReply.Preparing : MarketReply.Empty, StateJson(now, preparing));
    }

    private static string StateJson(DateTime now, bool preparing)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            // The "s" format carries no offset and is read back by ParseRoot with the invariant
            // culture as local time.
            w.WriteString("fetched", now.ToString("s", CultureInfo.InvariantCulture));
            w.WriteString("date", "");
            w.WriteString("source", "");
            w.WriteStartArray("rows");
            w.WriteEndArray();
            w.WriteBoolean("preparing", preparing);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>시세 날짜(없으면 받은 날)가 StaleDays일보다 오래됐거나, 둘 다 없으면 true.</summary>
    internal static bool IsStale(MarketNewsData data, DateTime now) =>
        (data.Date ?? (data.Fetched == DateTime.MinValue ? (DateTime?)null : data.Fetched.Date)) is { } d
            ? (now.Date - d.Date).TotalDays > StaleDays
            : true;

    internal static string? Normalize(JsonElement root, DateTime now)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("rows", out var rows)
            || rows.ValueKind != JsonValueKind.Array)
            return null;

        // 표준 열로 다시 그리지 않고 품목 이름이 있는 행을 받은 모양 그대로 둔다.
        var rawRows = rows.EnumerateArray()
            .Where(r => r.ValueKind == JsonValueKind.Object && Str(r, "item").Length > 0)
            .ToList();
        // A null result makes ReadReply fall through to the Empty/Preparing check.
        if (rawRows.Count == 0) return null;

        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("fetched", now.ToString("s", CultureInfo.InvariantCulture));
            w.WriteString("date", Str(root, "date"));
            w.WriteString("source", Str(root, "source"));
            w.WritePropertyName("rows");
            w.WriteStartArray();
            // Every property is copied, including ones ParseRoot ignores, so later readers can use
            // them without a new fetch.
            foreach (var r in rawRows) r.WriteTo(w);      // 중앙이 보낸 품목 모양 그대로 보존
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>설정에 저장된 JSON을 읽는다. 비었거나 깨졌으면 null.</summary>
    internal static MarketNewsData? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return ParseRoot(doc.RootElement);
        }
        catch (JsonException) { return null; }   // 손상 JSON은 없는 것으로 친다 — 예외가 흐름을 끊지 않게
    }

    /// <summary>
    /// 품목 이름이 있는 행만 읽는다. 행이 하나도 없으면 받은 시각이 있는 빈 배열(준비 중·빈 응답 상태)만 값으로 친다.
    /// </summary>
    internal static MarketNewsData? ParseRoot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("rows", out var rows)
            || rows.ValueKind != JsonValueKind.Array) return null;

        var list = new List<MarketPriceRow>();
        foreach (var r in rows.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object) continue;
            var item = Str(r, "item");
            if (item.Length == 0) continue;
            list.Add(new MarketPriceRow(
                Str(r, "se"), Str(r, "seCd"), Str(r, "ctgry"), Str(r, "ctgryCd"),
                item, Str(r, "itemCd"), Str(r, "vrty"), Str(r, "vrtyCd"),
                Str(r, "grd"), Str(r, "grdCd"), Str(r, "unit"), Str(r, "unitSz"),
                Money(r, "price"), Money(r, "unitPrice"),
                Pct(r, "d1"), Pct(r, "w1"), Pct(r, "m1"), Pct(r, "y1")));
        }

        // A missing stamp stays at MinValue, which IsStale treats as no stamp at all.
        var fetched = DateTime.MinValue;
        var haveFetched = DateTime.TryParse(Str(root, "fetched"), CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out var f);
        if (haveFetched) fetched = f;
        if (list.Count == 0)
        {
            // Rows that are present but unusable, or an empty array without a stamp, mean corrupt
            // data, not a state.
            if (!haveFetched || rows.GetArrayLength() != 0) return null;
            return new MarketNewsData(null, "", list, fetched,
                root.TryGetProperty("preparing", out var preparing)
                && preparing.ValueKind == JsonValueKind.True);
        }

        DateTime? date = null;
        // 중앙 사이트가 넣는 계약 형식("YYYY-MM-DD")은 하이픈 있는 쪽을 먼저 본다.
        // KAMIS 원본 "yyyyMMdd"도 그대로 받아들여 어느 쪽이든 뜻이 같게 나온다.
        if (DateTime.TryParseExact(Str(root, "date"), new[] { "yyyy-MM-dd", "yyyyMMdd", "yyyy.MM.dd", "yyyy/MM/dd" },
                                   CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            date = d.Date;

        return new MarketNewsData(date, Str(root, "source"), list, fetched, false);
    }

    public static MarketNewsData? LoadCached(AppDb db) => Parse(db.GetSetting(SettingKey, ""));

    // ───── JSON 값 꺼내기 (형식에 어긋나면 빈값 — 던지지 않는다) ─────
    private static string Str(JsonElement e, string name)
    {
        // Numbers come back as raw text, so a code sent as 200 or "200" compares the same, as the
        // CtgryCd test in BuildCard relies on.
        if (!e.TryGetProperty(name, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => (v.GetString() ?? "").Trim(),
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        };
    }

    private static decimal? Money(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        // String prices may carry thousands separators. "1,234" becomes 1234.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        if (v.ValueKind == JsonValueKind.String &&
            decimal.TryParse((v.GetString() ?? "").Replace(",", "").Trim(),
                             NumberStyles.Number, CultureInfo.InvariantCulture, out var m)) return m;
        return null;
    }

    // "-"는 전일대비가 없다는 표시 — 0%가 아니라 없음이다.
    private static double? Pct(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d))
            return double.IsFinite(d) ? d : null;
        if (v.ValueKind == JsonValueKind.String)
        {
            // "-3.5%" becomes -3.5 and "1,234.5" becomes 1234.5. Non-finite values are dropped.
            var s = (v.GetString() ?? "").Replace("%", "").Replace(",", "").Trim();
            if (s.Length > 0 && s != "-" &&
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                && double.IsFinite(parsed))
                return parsed;
        }
        return null;
    }

    // ───── 장바구니 연결 ─────
    /// <summary>맨 뒤에 붙은 부재료 접미사(예: "오이장아찌"→"장아찌")를 구한다. 부재료가 아니면 "".</summary>
    internal static string ProcessedSuffix(string normalized)
        => ProcessedSuffixes.FirstOrDefault(s => normalized.EndsWith(s, StringComparison.Ordinal)) ?? "";

    /// <summary>괄호 표기·규격 숫자와 단위·글자 아닌 문자를 지우고 소문자로 바꾼다.</summary>
    internal static string NormalizeName(string? s)
    {
        // Brackets go first, so a spec inside them goes with them. Specs go before NonWord, so the
        // digits and their unit leave together. "깐마늘(국산) 1kg" becomes "깐마늘".
        var t = Brackets.Replace(s ?? "", "");
        t = SpecPart.Replace(t, "");
        t = NonWord.Replace(t, "");
        return t.ToLowerInvariant();
    }

    /// <summary>
    /// Item is the market item returned on a match. Text is the normalized text compared. ItemText
    /// is the normalized item name used for the suffix rule.
    /// </summary>
    private sealed record Key(string Item, string Text, bool ExactOnly, string ItemText);

    private static List<Key> BuildKeys(IEnumerable<string> items)
    {
        var keys = new List<Key>();
        foreach (var it in items.Distinct())
        {
            var n = NormalizeName(it);
            // A one-letter name such as "배" or "무" matches only exactly.
            if (n.Length > 0) keys.Add(new Key(it, n, n.Length < 2, n));
            // Synonyms are looked up by the raw item string, so a key such as "깐마늘(국산)" must equal
            // the server's item name as sent.
            if (!Synonyms.TryGetValue(it, out var syns)) continue;
            foreach (var raw in syns)
            {
                bool pinned = raw.StartsWith('=');
                var t = NormalizeName(pinned ? raw[1..] : raw);
                // "=" pins a synonym to exact matching. ItemText stays the item's own name, not
                // the synonym.
                if (t.Length > 0) keys.Add(new Key(it, t, pinned || t.Length < 2, n));
            }
        }
        return keys;
    }

    /// <summary>
    /// 품목명을 시세 칸에 잇는다. 이름이 정확히 같을 때가 가장 강하고, 그 다음은 이름이 시세 칸 이름을 품을 때
    /// (긴 칸 이름이 이긴다). 정확 일치만 허용된 칸은 포함으로 잡지 않는다.
    /// </summary>
    internal static string? MatchItem(IEnumerable<string> items, string name,
                                      string standardName = "", string category = "")
        => MatchItem(BuildKeys(items), name, standardName, category);

    private static string? MatchItem(List<Key> keys, string name, string standardName, string category)
    {
        if (UnrelatedCategories.Contains(category.Trim())) return null;   // 이름이 "두부(판두부)"여도 가공품은 시세가 없다
        // Both the standard name and the line name are tried, and the best score across both wins.
        var candidates = new[] { NormalizeName(standardName), NormalizeName(name) }
            .Where(c => c.Length > 0).Distinct().ToList();
        string? best = null;
        int bestScore = 0;
        foreach (var cand in candidates)
        {
            var suffix = ProcessedSuffix(cand);
            foreach (var k in keys)
            {
                // An exact hit scores 1000 plus its length. Containment scores length times
                // StaleDays (10), so changing StaleDays changes this ranking. For "국산대파", key "대파"
                // scores 20 by containment, while "대파" itself scores 1002. With suffix "장아찌", key
                // "오이" scores 0 because "오이" does not end in "장아찌".
                int score = cand == k.Text ? 1000 + k.Text.Length
                    : !k.ExactOnly && cand.Contains(k.Text, StringComparison.Ordinal)
                        && (suffix.Length == 0 || k.ItemText.EndsWith(suffix, StringComparison.Ordinal))
                        ? k.Text.Length * StaleDays   // 1글자 시장 칸(배·무·콩)은 포함으로 안 잡는다
                        : 0;
                // Strict ">" means that on a tie the key built earlier (item order, then synonym
                // order) wins.
                if (score > bestScore) { bestScore = score; best = k.Item; }
            }
        }
        return best;
    }

    /// <summary>선택한 품목 안에서 고를 품종을 정한다. 정규화한 품종 이름(두 글자 이상, 품목명과 다름)이 이름에 들어 있으면
    /// 그중 가장 긴 것, 없으면 "".</summary>
    internal static string MatchVariety(IEnumerable<MarketPriceRow> rows, string item, string name)
    {
        var n = NormalizeName(name);
        var itemNorm = NormalizeName(item);
        // Varieties shorter than two letters, or equal to the item name, are ignored.
        var varieties = rows.Where(r => r.Item == item)
            .Select(r => r.Vrty).Distinct()
            .Select(v => (Raw: v, Norm: NormalizeName(v)))
            .Where(v => v.Norm.Length >= 2 && v.Norm != itemNorm && n.Contains(v.Norm, StringComparison.Ordinal))
            .OrderByDescending(v => v.Norm.Length);
        return varieties.Select(v => v.Raw).FirstOrDefault() ?? "";
    }

    /// <summary>거래 줄 → 연결된 시세 품목·품종별 매입·매출 금액과 수량 합(금액순, 같으면 수량·처음 나온 순).</summary>
    internal static List<MarketStoreItem> StoreItems(IEnumerable<MarketStoreLine> lines, MarketNewsData data)
    {
        var keys = BuildKeys(data.Rows.Select(r => r.Item));
        // Name is taken from the single line with the largest amount. Order is first-seen position
        // and breaks ties in the final sort.
        var sums = new Dictionary<(string Item, string Variety), (decimal Amount, decimal Qty, string Name, decimal BestAmount, int Order)>();
        int order = 0;
        foreach (var l in lines)
        {
            var item = MatchItem(keys, l.Name, l.StandardName, l.Category);
            if (item == null) continue;
            var variety = MatchVariety(data.Rows, item, l.Name);
            var amount = l.PurchaseAmount + l.SaleAmount;   // 매입·매출이 각각 따로 잡히면 금액을 더한다
            var qty = l.PurchaseQty + l.SaleQty;
            var key = (item, variety);
            // With equal amounts the earlier line's name is kept.
            sums[key] = sums.TryGetValue(key, out var s)
                ? (s.Amount + amount, s.Qty + qty, amount > s.BestAmount ? l.Name : s.Name, Math.Max(s.BestAmount, amount), s.Order)
                : (amount, qty, l.Name, amount, order++);
        }
        return sums.OrderByDescending(kv => kv.Value.Amount).ThenByDescending(kv => kv.Value.Qty)
            .ThenBy(kv => kv.Value.Order)
            .Select(kv => new MarketStoreItem(kv.Key.Item, kv.Key.Variety,
                                              kv.Value.Amount, kv.Value.Qty, kv.Value.Name))
            .ToList();
    }

    /// <summary>최근 60일 거래 줄로 가게 품목 목록을 만든다.</summary>
    public static List<MarketStoreItem> StoreItems(AppDb db, MarketNewsData data, DateTime today)
        => StoreItems(db.GetMarketStoreLines(today.AddDays(-StoreDays), today), data);

    /// <summary>품목의 기준 행 하나: 구분(기본 도매 "02")과 품종을 맞추고 상품 등급을 우선한다.</summary>
    internal static MarketPriceRow? DefaultRow(IReadOnlyList<MarketPriceRow> rows, string item,
                                               string variety = "", string seCd = "02")
    {
        var productRows = rows.Where(r => r.Item == item).ToList();
        if (productRows.Count == 0) return null;
        var byType = productRows.Where(r => r.SeCd == seCd).ToList();
        // When no row has the requested seCd, all of the item's rows are used.
        if (byType.Count == 0) byType = productRows;
        // An unknown or empty variety falls back to the first row's variety, so byVariety is never
        // empty.
        var pickVariety = variety.Length > 0 && byType.Any(r => r.Vrty == variety) ? variety : byType[0].Vrty;
        var byVariety = byType.Where(r => r.Vrty == pickVariety).ToList();
        // Grade code "04" or the grade text "상품" is preferred, else the first row in server order.
        return byVariety.FirstOrDefault(r => r.GrdCd == "04" || r.Grd == "상품") ?? byVariety[0];
    }

    /// <summary>
    /// 표시 칸 하나에 넣을 변동 한 개를 고른다 — 전주(1주) 비교를 우선하고, 전주 값이 없으면 전날, 그것도 없으면 전달.
    /// </summary>
    internal static (double? Pct, string Basis) PickMove(MarketPriceRow r) => r.W1 is { } w
        ? (w, "전주")
        : r.D1 is { } d ? (d, "전날")
        : r.M1 is { } m ? (m, "전달") : (null, "");

    /// <summary>변동률의 절댓값 — 소수 한 자리까지, 9.95 이상은 정수로.</summary>
    internal static string FormatPct(double abs)
        => Math.Abs(abs).ToString(Math.Abs(abs) >= 9.95 ? "0" : "0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// "전주" ends in a vowel and takes "와". "전날" and "전달" end in a consonant and take "과".
    /// </summary>
    private static string Particle(string basis) => basis == "전주" ? "와" : "과";

    /// <summary>
    /// 화면에 보이는 이름 — 품종만으로는 어느 품목인지 모를 수 있다.
    /// 품종이 곧 품목명이거나 품목명에 들어 있으면 품목명, 품종이 품목명을 품거나 그 품목의 비슷한 이름이면 품종, 아니면 "품목(품종)".
    /// </summary>
    internal static string DisplayName(MarketPriceRow r)
    {
        var v = r.Vrty.Trim();
        var vn = NormalizeName(v);
        var itemNorm = NormalizeName(r.Item);
        // Item "단감" with variety "부유" falls through to "단감(부유)". Item "파" with variety "대파"
        // returns "대파" below.
        if (vn.Length == 0 || vn == itemNorm || r.Item.Contains(v, StringComparison.Ordinal)) return r.Item;
        bool synonymOf = Synonyms.TryGetValue(r.Item, out var syns)
                         && syns.Any(s => NormalizeName(s.TrimStart('=')) == vn);
        return vn.Contains(itemNorm, StringComparison.Ordinal) || synonymOf ? v : r.Item + "(" + v + ")";
    }

    /// <summary>
    /// 칸에 쓸 한 줄을 짓는다 — "단감(부유) 도매가 전주보다 0.3% 내렸습니다 ▼"
    ///
    /// <para>앞 칸은 설명, 뒤 칸은 증감+화살표(오를 때 ▲, 내릴 때 ▼). 변동 값이 없으면 가격(또는 "가격 정보 없음")만 적는다.
    /// Direction: -1 내림 / 0 같음 / 1 오름 / 변동 값이 없으면 null.</para>
    /// </summary>
    internal static MarketCardLine Describe(MarketPriceRow r)
    {
        // Only "01" is labeled retail. Every other code reads as wholesale.
        var kind = r.SeCd == "01" ? "소매가" : "도매가";
        var name = DisplayName(r);
        var total = r.Price is { } t ? (r.UnitText + " " + UiHelpers.Money(t) + "원").Trim() : "";

        var (pct, basis) = PickMove(r);
        // abs holds the signed change, and its sign picks the direction below.
        if (pct is not { } abs) return new(r, $"{name} {kind}" + (total.Length > 0 ? " " + total : " (가격 정보 없음)"), "", null, "");

        var formatted = FormatPct(abs);
        // Anything that rounds to "0" (|pct| < 0.05) is reported as unchanged with direction 0.
        if (formatted == "0") return new(r, $"{name} {kind} {basis}{Particle(basis)} 같습니다", "", 0, total);
        return abs > 0
            ? new(r, $"{name} {kind} {basis}보다 ", formatted + "% 올랐습니다 ▲", 1, total)
            : new(r, $"{name} {kind} {basis}보다 ", formatted + "% 내렸습니다 ▼", -1, total);
    }

    /// <summary>상세 표의 변동 칸 — 값이 없으면 "-", 0이면 "0%".</summary>
    internal static string ChangeCell(double? pct)
    {
        // The value is signed. Null means no data, which is different from 0.
        if (pct is not { } abs) return "-";
        var formatted = FormatPct(abs);
        if (formatted == "0") return "0%";
        return abs > 0 ? "▲ " + formatted + "%" : "▼ " + formatted + "%";
    }

    /// <summary>
    /// 시세 소식 카드: 최근 거래 품목과 연결된 행을 변동이 큰 순으로 고르고, 연결된 행이 없을 때만
    /// 채소류·과일류(없으면 전체)에서 변동이 큰 행을 골라 안내 문구를 붙인다.
    /// </summary>
    internal static MarketCardView? BuildCard(MarketNewsData? data, IReadOnlyList<MarketStoreItem> store,
                                              int maxLines = 3, DateTime? now = null)
    {
        if (data == null) return null;

        // 한 시간이 지난 preparing이나 미래 시각의 preparing은 보여 주지 않는다.
        var time = now ?? DateTime.Now;
        // Empty rows give a "preparing" card only within an hour of the stamp and no more than
        // five minutes ahead of it. Otherwise they give no card.
        if (data.Rows.Count == 0)
            return data.Preparing && time - data.Fetched < PreparingShowFor
                && data.Fetched <= time.AddMinutes(5)
                ? new MarketCardView("📈 시세 소식", new List<MarketCardLine>(), PreparingNote, false, true)
                : null;
        if (IsStale(data, time)) return null;

        var stamp = data.Date is { } fetchDay
            ? $"📈 시세 소식 ({fetchDay.Month}/{fetchDay.Day} 기준)"
            : "📈 시세 소식";

        // 1) 연결 우선 — 최근 거래 상위 10개 품목의 기준 행 중 변동이 큰 maxLines줄.
        var matched = store.Take(10)
            .Select(s => DefaultRow(data.Rows, s.Item, s.Variety))
            .OfType<MarketPriceRow>().DistinctBy(r => (r.Item, r.Vrty)).ToList();
        // Several store items can resolve to the same default row, so duplicates are removed by
        // item and variety first.
        if (matched.Count > 0)
        {
            // CardMove compares strength before size, so any weekly change outranks daily or
            // monthly ones. W1 0.5 beats D1 20.
            var connected = matched.OrderByDescending(CardMove)
                .Take(maxLines).Select(Describe).ToList();
            return new MarketCardView(stamp, connected, "", true, false);
        }

        // 2) 연결된 행이 없으면 채소류·과일류 품목에서, 그것도 없으면 전체 품목에서 변동이 큰 순으로 고른다.
        var pickable = data.Rows.Where(r =>
                r.CtgryCd is "200" or "400"
                || r.Ctgry is "채소류" or "과일류")
            .Select(r => r.Item).Distinct().Select(i => DefaultRow(data.Rows, i))
            .OfType<MarketPriceRow>().ToList();
        // This applies when no row is in the vegetable or fruit category by code or by name.
        if (pickable.Count == 0)
            pickable = data.Rows.Select(r => r.Item).Distinct()
                .Select(i => DefaultRow(data.Rows, i)).OfType<MarketPriceRow>().ToList();
        var picked = pickable.OrderByDescending(CardMove)
            .Take(maxLines).Select(Describe).ToList();
        // This is null only when there are rows but no item yields a default row.
        return picked.Count > 0 ? new MarketCardView(stamp, picked, FallbackNote, false, false) : null;
    }

    /// <summary>상세 표에 보일 행: 구분으로 거르고, 가게 품목만이면 거래 순으로, 검색어는 품목·품종·연결 품목으로 거른다.</summary>
    internal static List<MarketPriceRow> FilterRows(MarketNewsData data, IReadOnlyList<MarketStoreItem> store,
                                                    bool storeOnly, string seCd, string search)
    {
        // Rows with any other SeCd never appear, whatever the other filters are.
        IEnumerable<MarketPriceRow> rows = data.Rows.Where(r => r.SeCd == seCd);
        if (storeOnly)
        {
            var rank = new Dictionary<string, int>();
            // TryAdd keeps an item's first, highest-amount position when it appears with several
            // varieties. OrderBy is stable, so rows within an item keep server order.
            for (int i = 0; i < store.Count; i++) rank.TryAdd(store[i].Item, i);
            rows = rows.Where(r => rank.ContainsKey(r.Item)).OrderBy(r => rank[r.Item]);
        }
        var q = NormalizeName(search);
        if (q.Length > 0)
        {
            // A search such as "대파" also reaches item "파" through the synonyms, though the text
            // does not contain it.
            var viaName = MatchItem(data.Rows.Select(r => r.Item), search);
            rows = rows.Where(r => NormalizeName(r.Item).Contains(q, StringComparison.Ordinal)
                                || NormalizeName(r.Vrty).Contains(q, StringComparison.Ordinal)
                                || r.Item == viaName);
        }
        return rows.ToList();
    }

    /// <summary>
    /// The tuple sorts by strength: 2 means a weekly value, 1 means only daily or monthly, 0 means
    /// no change at all.
    /// </summary>
    internal static (int Strength, double Value) CardMove(MarketPriceRow r)
    {
        if (r.W1 is { } w) return (2, Math.Abs(w));
        var pick = PickMove(r);
        return pick.Pct is { } p ? (1, Math.Abs(p)) : (0, 0);
    }

    /// <summary>상세 표 정렬: 숫자 열은 값 없는 행을 방향과 상관없이 뒤로, 글자 열은 한국어 순.</summary>
    internal static List<MarketPriceRow> SortRows(IEnumerable<MarketPriceRow> rows, string column, bool descending)
    {
        var list = rows.ToList();
        Func<MarketPriceRow, double?>? num = column switch
        {
            "Price" => r => r.Price is { } p ? (double)p : null,
            "D1" => r => r.D1,
            "W1" => r => r.W1,
            "M1" => r => r.M1,
            "Y1" => r => r.Y1,
            _ => null,
        };
        // Rows without a value go last in both directions. Descending [3, null, 7] gives [7, 3,
        // null].
        if (num != null)
            return descending
                ? list.Where(r => num(r).HasValue).OrderByDescending(r => num(r)).Concat(list.Where(r => !num(r).HasValue)).ToList()
                : list.Where(r => num(r).HasValue).OrderBy(r => num(r)).Concat(list.Where(r => !num(r).HasValue)).ToList();
        // The grade key puts the code first, so grades sort by code before text.
        Func<MarketPriceRow, string> key = column switch
        {
            "Vrty" => r => r.Vrty,
            "Grd" => r => r.GrdCd + r.Grd,
            "Unit" => r => r.UnitText,
            _ => r => r.Item,
        };
        // This uses Korean collation and is case-sensitive.
        var cmp = StringComparer.Create(CultureInfo.GetCultureInfo("ko-KR"), false);
        return (descending ? list.OrderByDescending(key, cmp) : list.OrderBy(key, cmp)).ToList();
    }
}
