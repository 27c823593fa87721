/*
 * Records for weather places grouped under a parent entry; each place builds Korean display labels
 * that change with IsCenter, and turns its latitude and longitude into a WeatherRegion through
 * WeatherRegions.ToGrid.
 */
using System.Collections.Generic;

namespace JalvaTec;

internal sealed record WeatherPlace(
    string Sido,
    string SidoShort,
    string Name,
    double Lat,
    double Lon,
    bool IsCenter)
{
    /// <summary>
    /// A center place uses SidoShort alone; any other place adds a space and Name after it.
    /// </summary>
    public string RegionName => IsCenter ? SidoShort : $"{SidoShort} {Name}";
    public string DisplayName => IsCenter ? $"{Name} (시청 기준)" : Name;
    public string OfficeName => IsCenter ? $"{Name}시청" : $"{Name}청";
    public string NearText => $"{OfficeName} 근처 날씨를 보여 드립니다";

    public WeatherRegion ToRegion()
    {
        // The grid pair from WeatherRegions.ToGrid becomes the region's nx and ny, paired with
        // RegionName.
        var (nx, ny) = WeatherRegions.ToGrid(Lat, Lon);
        return new WeatherRegion(RegionName, nx, ny);
    }

    public override string ToString() => DisplayName;
}

internal sealed record WeatherSido(
    string Name,
    string Short,
    string[] Aliases,
    bool Metro,
    IReadOnlyList<WeatherPlace> Places)
{
    public override string ToString() => Name;
}
