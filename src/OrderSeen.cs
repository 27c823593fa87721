namespace JalvaTec;

/// <summary>
/// 본 주문의 기록: 지문 · 언제 · 누가.
/// </summary>
internal sealed record OrderSeen(string Key, DateTime At, string By);
