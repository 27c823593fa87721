using System.Linq;
namespace JalvaTec;

// ---------- DB 행: 수신함 ----------
sealed record XdocInboxRow(long Id, string SenderHash, string DocKey, int Rev, string Kind, string SenderName, string SenderBiz,
    long ScanId, string Payload, string Notice, DateTime ReceivedAt, long TxId = 0, string SavedPayload = "");

// ---------- 연말정산 점검 ----------
/// Done[i] 가 비어 있지 않으면 i+1 단계 완료.
sealed record YearEndCheck(long EmployeeId, string[] Done, string Memo)
{
    /// <summary>
    /// Step is 1-based, so step 0 or a step past Done's length throws IndexOutOfRangeException.
    /// </summary>
    public bool Has(int step) => Done[step - 1].Length > 0;
    /// <summary>
    /// A null entry in Done throws here too.
    /// </summary>
    public int Count => Done.Count(d => d.Length > 0);
}
