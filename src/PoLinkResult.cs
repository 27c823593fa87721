namespace JalvaTec;

/// <summary>
/// 발주서·주문 링크를 만든 결과 — 서버의 주문(링크) 번호, 주소, 확인번호, 이미 있던 링크를 그대로 썼는지.
/// </summary>
internal sealed record PoLinkResult(string OrderId, string Link, string Pin, bool Reused);
