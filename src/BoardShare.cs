namespace JalvaTec;

/// <summary>재고주문판 자동 공유(board.share.enabled). 상태는 BoardShareState 하나를 앱 전체가 같이 쓴다.</summary>
internal static class BoardShare
{
    public const string EnabledKey = "board.share.enabled";

    /// <summary>이 앱의 공유 상태.</summary>
    public static readonly BoardShareState Shared = new();

    public static bool Enabled(AppDb db) => db.GetSetting(EnabledKey, "") == "1";

    /// <summary>판이 바뀌었다고 적는다 — 보낸 모양을 비워 다음 공유 때 다시 보내게 하고, 실패 대기를 푼다.</summary>
    public static void Nudge(BoardShareState state)
    {
        lock (state)
        {
            var now = DateTime.Now;
            if (state.FirstChange == DateTime.MinValue) state.FirstChange = now;
            state.LastChange = now;
            state.SentFp = "";
            state.RetryAfter = DateTime.MinValue;
        }
    }
}
