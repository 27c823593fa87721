namespace JalvaTec;

/// <summary>날씨를 받을 행정구역 하나 — 이름과 기상청 격자 좌표.</summary>
internal sealed record WeatherRegion(string Name, int Nx, int Ny)
{
    /// <summary>
    /// Built only from grid coordinates, so two regions on the same grid share a key. (60, 127)
    /// gives "60,127".
    /// </summary>
    public string Key => $"{Nx},{Ny}";

    public string ShortName => WeatherRegions.ShortLabel(Name);
}
