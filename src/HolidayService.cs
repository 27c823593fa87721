// Cache of the public-holiday calendar and the 24 seasonal division days (절기),
// fetched through this install's server and held locally in the settings table,
// so lookups need no network at all.
//
// Both kinds are stored in the same compact format and kept as separate caches:
// holidays under SettingKey, seasons under SeasonsKey.
using System.Globalization;
using System.Net.Http;
using System.Text;

namespace JalvaTec;

internal static class HolidayService
{
    internal const string SettingKey = "holidays.kasi";
    internal const string SeasonsKey = "holidays.kasi_seasons";

    private static readonly object Gate = new();

    // year -> date -> holiday name.
    private static Dictionary<int, Dictionary<DateTime, string>> _years = new();

    // year -> date -> season name (절기), never a holiday.
    private static Dictionary<int, Dictionary<DateTime, string>> _seasons = new();

    // A season year is only served when it carries all 24 terms.
    public static bool TryGetSeasons(int year, out IReadOnlyDictionary<DateTime, string> days)
    {
        lock (Gate)
            if (_seasons.TryGetValue(year, out var d) && d.Count == SeasonsPerYear)
            { days = d; return true; }
        // A miss still hands back an empty dictionary, never null.
        days = new Dictionary<DateTime, string>();
        return false;
    }

    private static bool HasSeasons { get { lock (Gate) return _seasons.Count > 0; } }

    // A holiday year with fewer named days than this is treated as incomplete.
    private const int MinDaysPerYear = 8;

    // 절기 are never a holiday, so a season cache carries ALL 24 or is refused.
    private const int SeasonsPerYear = 24;

    public static bool TryGetYear(int year,
        out IReadOnlyDictionary<DateTime, string> days)
    {
        lock (Gate)
            if (_years.TryGetValue(year, out var d) && d.Count >= MinDaysPerYear)
            { days = d; return true; }
        days = new Dictionary<DateTime, string>();
        return false;
    }

    public static bool Covers(int year)
        => TryGetYear(year, out _);

    // When the last successful fetch ran; drives the refresh throttle.
    public static DateTime Fetched { get { lock (Gate) return _fetched; } }
    private static DateTime _fetched = DateTime.MinValue;

    // Synchronous load for first paint — no network.
    public static void Load(AppDb db)
    {
        // Each cache is loaded on its own. Parse throws before Apply assigns anything, so a bad
        // saved blob leaves that cache as it was and does not stop the other one from loading.
        try { Apply(db.GetSetting(SettingKey, "")); }
        catch (System.Text.Json.JsonException) { }
        catch (FormatException) { }
        catch (InvalidOperationException) { }
        try { ApplySeasons(db.GetSetting(SeasonsKey, "")); }
        catch (System.Text.Json.JsonException) { }
        catch (FormatException) { }
        catch (InvalidOperationException) { }
    }

    // Pull from the server and cache. True when a newer holiday calendar landed.
    // Throttled to one call per three days once seasons are held; only an install
    // that is licensed or holds an install secret fetches at all.
    public static async Task<bool> RefreshAsync(AppDb db, bool force = false)
    {
        // A held season year is required before the three-day throttle applies, so an install with
        // no seasons cached asks the server on every call; force skips the throttle.
        if (!force && DateTime.Now - Fetched < TimeSpan.FromDays(3) && HasSeasons)
            return false;
        // The fetch is skipped only when both the license key is blank and the install secret is
        // empty; either one is enough to go on.
        if (string.IsNullOrWhiteSpace(db.GetSetting("license.key", ""))
            && CentralPublisher.InstallSecret(db).Length == 0)
            return false;

        try
        {
            int year = DateTime.Today.Year;
            // The window spans last year to two years ahead: in 2025 it asks for 2024, 2025, 2026
            // and 2027.
            using var doc = await PhoneLink.PostAsync(db,
                "/pt/holidays", new
                {
                    years = new[] { year - 1, year, year + 1, year + 2 },
                    seasons = true,
                }, timeoutSec: 20);

            // Seasons are saved only when the response carried a usable block, so a
            // reply without one never overwrites the held cache.
            var seasons = NormalizeSeasons(doc.RootElement, DateTime.Now);
            // Seasons are written before holidays, so a reply with usable seasons but no usable
            // holiday block still refreshes the seasons while the method returns false.
            if (seasons != null)
            {
                db.SaveSetting(SeasonsKey, seasons);
                ApplySeasons(seasons);
            }

            var normalized = Normalize(doc.RootElement, DateTime.Now);
            // A null result leaves the held holidays and the fetch time untouched, so the throttle
            // lets the next call try again.
            if (normalized == null) return false;

            db.SaveSetting(SettingKey, normalized);
            Apply(normalized);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException)
        { return false; }      // offline / older server: keep what we have
    }

    // Fire-and-forget refresh — callers don't care when it lands.
    public static void RefreshSoon(AppDb db)
        => Task.Run(() => RefreshAsync(db));

    internal static string Normalize(System.Text.Json.JsonElement root, DateTime now)
        => NormalizeBlock(root, "years", now, n => n >= MinDaysPerYear);

    internal static string NormalizeSeasons(System.Text.Json.JsonElement root, DateTime now)
        => NormalizeBlock(root, "seasons", now, n => n == SeasonsPerYear);

    // Shape-check one block of the response and re-emit it as our compact internal
    // cache format: `{"fetched":"...","years":{"<yyyy>":{"<yyyy-MM-dd>":"<name>"}}}`.
    // Normalized here (not trusted from the wire) so a malformed blob can never
    // poison the caches.
    private static string NormalizeBlock(System.Text.Json.JsonElement root, string block,
        DateTime now, Func<int, bool> enough)
    {
        if (!root.TryGetProperty(block, out var years) || years.ValueKind
            != System.Text.Json.JsonValueKind.Object)
            return null;

        var years0 = new SortedDictionary<string, SortedDictionary<string, string>>();
        foreach (var yp in years.EnumerateObject())
        {
            if (!int.TryParse(yp.Name, out int y)) continue;
            if (!(yp.Value.TryGetProperty("days", out var d) && d.ValueKind
                == System.Text.Json.JsonValueKind.Array)) continue;
            var byDate = new SortedDictionary<string, string>();
            foreach (var day in d.EnumerateArray())
            {
                string key = day.TryGetProperty("date", out var dv) ? dv.GetString() ?? "" : "";
                // A date must fall in the year it is filed under: "2025-12-31" listed under "2026"
                // is dropped.
                if (!DateTime.TryParseExact(key, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    || date.Year != y)
                    continue;
                // A repeated date keeps the last name and counts once. A missing name is stored as
                // an empty string.
                byDate[key] = day.TryGetProperty("name", out var n)
                    ? (n.GetString() ?? "").Trim() : "";
            }
            // A year that fails the count is left out entirely rather than kept partial. Holidays
            // need at least 8 days; seasons need exactly 24.
            if (enough(byDate.Count)) years0[yp.Name] = byDate;
        }
        // When no year passes, the result is null and callers keep what they already hold.
        if (years0.Count == 0) return null;
        // The "s" format gives a sortable, culture-free stamp such as 2025-03-04T09:15:00. Relaxed
        // escaping keeps Hangul names readable in the stored setting.
        return System.Text.Json.JsonSerializer.Serialize(new { fetched = now.ToString("s",
            CultureInfo.InvariantCulture), years = years0 },
            new System.Text.Json.JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
    }

    internal static void Apply(string json)
    {
        var (map, fetched) = Parse(json);
        // The whole map is swapped under the lock, so a dictionary already handed to a reader is
        // never changed afterwards.
        lock (Gate) { _years = map; _fetched = fetched; }
    }

    internal static void ApplySeasons(string json)
    {
        // The seasons blob's own stamp is ignored; only the holiday fetch drives Fetched.
        var (map, _) = Parse(json);
        lock (Gate) _seasons = map;
    }

    private static (Dictionary<int, Dictionary<DateTime, string>>, DateTime) Parse(string json)
    {
        var map = new Dictionary<int, Dictionary<DateTime, string>>();
        var fetched = DateTime.MinValue;
        // A blank blob yields an empty map and MinValue, which the throttle treats as never
        // fetched.
        if (!string.IsNullOrWhiteSpace(json))
            using (var doc = System.Text.Json.JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                if (root.TryGetProperty("fetched", out var f) && DateTime.TryParse(
                    f.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ft))
                    fetched = ft;
                if (root.TryGetProperty("years", out var years)
                    && years.ValueKind == System.Text.Json.JsonValueKind.Object)
                    foreach (var yp in years.EnumerateObject())
                    {
                        if (!int.TryParse(yp.Name, out int y)) continue;
                        if (yp.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            var byDate = new Dictionary<DateTime, string>();
                            foreach (var dp in yp.Value.EnumerateObject())
                                if (DateTime.TryParseExact(dp.Name, "yyyy-MM-dd",
                                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                                    byDate[dt.Date] = dp.Value.GetString() ?? "";
                            // Years are kept whatever their size here; the completeness check
                            // happens at lookup.
                            map[y] = byDate;
                        }
                    }
            }
        return (map, fetched);
    }

    internal static void ResetForTest()
    {
        Apply(null);          // nulls take the empty branch
        ApplySeasons(null);
    }
}
