using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 파레트 이동 기록 하나.
/// </summary>
internal sealed record PalletMove(long Id, DateTime Date, long PartnerId, string PartnerName, string Company, decimal Quantity, string Kind, string Memo, string Source, long TransactionId)
{
    public const string SourceManual = "직접 입력";
    /// <summary>
    /// Any Source other than this exact text counts as FromMemo, so changing the text reclassifies
    /// rows carrying the old value.
    /// </summary>
    public bool FromMemo => Source != SourceManual;
}

/// <summary>파레트 거래처별 잔량. Received = 보낸 수(받은 파레트), Returned = 가져온 수. Left = 보낸 수 − 가져온 수.</summary>
internal sealed record PalletBalance(long PartnerId, string PartnerName, string Company, decimal Received, decimal Returned, decimal Shipped = 0m, decimal Collected = 0m)
{
    public decimal Left => Received - Returned;          // 받은 수 기준으로 아직 반납하지 않은 수
    public decimal Uncollected => Shipped - Collected;   // 화물차에 보낸 수 기준으로 아직 수거하지 않은 수
    /// <summary>
    /// For example, received 10, collected 4, shipped 6 and returned 3 leaves 5 on hand.
    /// </summary>
    public decimal OnHand => Received + Collected - Shipped - Returned; // 실제 창고에 있는 수
}

/// <summary>고객앱 발주 연락처 한 줄. Label 은 화면에 보이는 이름.</summary>
internal sealed record PartnerAppContact(long Id, long PartnerId, string Label, string Phone);

/// <summary>거래처 삭제 가능 여부와 막히는 사유·같이 정리되는 항목.</summary>
internal sealed record PartnerDeleteCheck(bool CanDelete, IReadOnlyList<string> Blockers, IReadOnlyList<string> CleanUps);

/// <summary>거래처를 다른 거래처에 합칠 때 함께 옮겨지는 항목 개수.</summary>
internal sealed record PartnerMoveCounts(int Transactions, int Payments, int Drafts, int TaxInvoices)
{
    public string Note { get; init; } = "";
    /// <summary>
    /// Note is ignored, so a move with only a note still counts as empty.
    /// </summary>
    public bool Empty => Transactions + Payments + Drafts + TaxInvoices == 0;
}
