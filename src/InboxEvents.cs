namespace JalvaTec;

/// <summary>받은 편지함(주문·문서)이 바뀌었다는 신호 — 받는 쪽이 다시 읽는다. 어느 스레드에서 불러도 된다.</summary>
internal static class InboxEvents
{
    internal static event Action? Changed;

    internal static void Raise() => Changed?.Invoke();
}
