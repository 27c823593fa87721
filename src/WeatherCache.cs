/*
 * Immutable records describe weather forecasts: days split into morning and afternoon values,
 * hourly points, and a cache entry tying the data to a fetch time and region key.
 */
namespace JalvaTec;

internal sealed record WeatherDay(
    DateTime Date,
    double? Min,
    double? Max,
    int? SkyAm,
    int? SkyPm,
    int? PtyAm,
    int? PtyPm,
    int? PopAm,
    int? PopPm,
    string Pcp,
    string Sno)
{
    /// <summary>
    /// Higher of the two halves, a missing half counting as 0; null only when both are missing, so
    /// null and 40 gives 40.
    /// </summary>
    public int? Pop => PopAm is null && PopPm is null ? null : Math.Max(PopAm ?? 0, PopPm ?? 0);

    public bool HasValue =>
        Min is not null || Max is not null ||
        SkyAm is not null || SkyPm is not null ||
        PtyAm is not null || PtyPm is not null ||
        PopAm is not null || PopPm is not null ||
        Pcp.Length > 0 || Sno.Length > 0;
}

internal sealed record WeatherHour(
    DateTime Time,
    double? Temp,
    int? Sky,
    int? Pty,
    int? Pop);

internal sealed record WeatherData(
    string Base,
    WeatherNow Now,
    IReadOnlyList<WeatherDay> Days,
    IReadOnlyList<WeatherHour> Hourly,
    string Source)
{
    public bool HasForecast => Hourly.Count > 0 || Days.Any(d => d.HasValue);

    /// <summary>
    /// Null unless Base matches yyyy-MM-dd HH:mm exactly, parsed culture-independently.
    /// </summary>
    public DateTime? BaseTime => DateTime.TryParseExact(
        Base, "yyyy-MM-dd HH:mm",
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var t) ? t : null;
}

internal sealed record WeatherCache(
    DateTime Fetched,
    string RegionKey,
    WeatherData Data);
