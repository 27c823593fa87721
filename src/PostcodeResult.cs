namespace JalvaTec;

/// <summary>
/// A null or blank road address falls back to the lot address, even if that is blank too.
/// </summary>
internal sealed record PostcodeResult(string ZipCode, string RoadAddress, string JibunAddress, string BuildingName)
{
    // 도로명 주소가 없으면 지번 주소
    public string BestAddress => string.IsNullOrWhiteSpace(RoadAddress) ? JibunAddress : RoadAddress;
}
