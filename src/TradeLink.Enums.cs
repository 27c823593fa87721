namespace JalvaTec;

// 거래처 연결: 사업체 PC끼리 서버의 /x/pc/ 끝점을 거쳐 문서를 주고받는다.
static partial class TradeLink
{
    internal sealed partial record PendingSender;

    /// <summary>
    /// An unset PartnerSend defaults to Auto, the zero member.
    /// </summary>
    internal enum PartnerSend
    {
        Auto,
        Button,
        Never,
    }

    internal enum RevisionChange
    {
        Same,
        Changed,
        Added,
        Removed,
        Kept = Same,
        None = Same,
    }
}
