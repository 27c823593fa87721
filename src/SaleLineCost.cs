namespace JalvaTec;

/// <summary>
/// 매출 한 줄의 원가(선입선출로 맞춘 매입분 합계). Estimated는 매입분이 모자라 최근 단가로 채운 몫이 있을 때,
/// Unknown은 매입 기록이 없어 원가를 알 수 없을 때.
/// </summary>
internal sealed record SaleLineCost(decimal Cost, bool Estimated, bool Unknown);
