namespace JalvaTec;

/// <summary>
/// 장소의 해 뜨고 지는 시각 — 위도·경도로 계산한다(NOAA 간이식, 분 단위 정확도).
/// 장소는 대시보드 날씨 지역이고, 정하지 않았으면 서울이다.
/// </summary>
internal static class DeskSky
{
    internal sealed record Place(string Name, double Lat, double Lon);

    /// <summary>Rise and Set are null on days the sun does not rise or set there.</summary>
    internal sealed record SkyNow(bool IsDay, DateTime? Rise, DateTime? Set);

    internal static readonly Place Seoul = new("서울", 37.5665, 126.9780);

    /// <summary>날씨 지역의 대표 지점(시청·구청), 지역이 없거나 모르면 서울.</summary>
    internal static Place PlaceOf(AppDb db)
    {
        var region = WeatherService.GetRegion(db);
        var place = WeatherRegions.FindPlace(region?.Name);
        return place is null ? Seoul : new Place(region!.ShortName, place.Lat, place.Lon);
    }

    internal static SkyNow Now(DateTime now, Place place)
    {
        // The day is the place's own solar day, so a computer kept on another time zone still gets
        // the sunrise and sunset around its moment.
        var (rise, set) = Sun(now.ToUniversalTime().AddHours(place.Lon / 15).Date, place);
        bool day = rise is { } r && set is { } s ? now >= r && now < s : now.Hour is >= 6 and < 18;
        return new SkyNow(day, rise, set);
    }

    /// <summary>그 장소 날짜의 일출·일몰(이 컴퓨터의 현지 시각으로).</summary>
    internal static (DateTime? Rise, DateTime? Set) Sun(DateTime date, Place place)
    {
        int n = date.DayOfYear;
        double gamma = 2 * Math.PI / (DateTime.IsLeapYear(date.Year) ? 366 : 365) * (n - 1);
        double eqTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(gamma) - 0.032077 * Math.Sin(gamma)
            - 0.014615 * Math.Cos(2 * gamma) - 0.040849 * Math.Sin(2 * gamma));
        double decl = 0.006918 - 0.399912 * Math.Cos(gamma) + 0.070257 * Math.Sin(gamma) - 0.006758 * Math.Cos(2 * gamma)
            + 0.000907 * Math.Sin(2 * gamma) - 0.002697 * Math.Cos(3 * gamma) + 0.00148 * Math.Sin(3 * gamma);
        double lat = place.Lat * Math.PI / 180;
        double cosHa = Math.Cos(90.833 * Math.PI / 180) / (Math.Cos(lat) * Math.Cos(decl)) - Math.Tan(lat) * Math.Tan(decl);
        if (cosHa is < -1 or > 1) return (null, null);
        double ha = Math.Acos(cosHa) * 180 / Math.PI;
        // Minutes after UTC midnight of that date.
        double riseMin = 720 - 4 * (place.Lon + ha) - eqTime;
        double setMin = 720 - 4 * (place.Lon - ha) - eqTime;
        var midnight = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Utc);
        return (midnight.AddMinutes(riseMin).ToLocalTime(), midnight.AddMinutes(setMin).ToLocalTime());
    }
}
