/*
 * Holds the plan and result types for PDA row fixes, the locked query that reads one PDA group,
 * and the comparison that detects whether that group changed since it was read.
 */
namespace JalvaTec;
using Microsoft.Data.SqlClient;

internal sealed record PdaFixPlan(
    List<(PdaRow Row, int Qty, double Amount)> Updates,
    List<PdaRow> Deletes,
    List<PosSendRow> Inserts,
    List<PdaRow> Unchanged)
{
    /// <summary>
    /// Unchanged rows are excluded, so a plan that only keeps rows counts as no change.
    /// </summary>
    public bool HasChanges => Updates.Count + Deletes.Count + Inserts.Count > 0;
    public string Summary() => $"그대로 {Unchanged.Count}줄 · 고침 {Updates.Count}줄 · 지움 {Deletes.Count}줄 · 더함 {Inserts.Count}줄";
}

internal sealed record PdaFixResult(bool Ok, string Message, long SeqFrom = 0, long SeqTo = 0);

internal static partial class PosPdaFix
{
    /// <summary>
    /// Selects the unsent, employee-stamped rows of one supplier, day, time and in/out code in Seq
    /// order, holding update locks for the rest of the transaction.
    /// </summary>
    public const string PdaGroupSql =
        "select pht_seq, pht_inout, pht_supplier, pht_barcode, pht_qty, pht_bprice, pht_sprice, pht_day, pht_time, pht_emp, pht_date\r\n" +
        "from purhht with (updlock, holdlock)\r\n" +
        "where pht_send is null and pht_supplier = @s and pht_day = @d and pht_time = @t and pht_emp is not null and pht_inout = @io\r\n" +
        "order by pht_seq";

    /// <summary>
    /// Both lists are sorted by Seq before pairing, so their order doesn't matter, and prices
    /// within 0.01 count as equal.
    /// </summary>
    private static bool SameRows(List<PdaRow> a, List<PdaRow> b)
    {
        if (a.Count != b.Count) return false;
        return a.OrderBy(x => x.Seq).Zip(b.OrderBy(x => x.Seq)).All(p => p.First.Seq == p.Second.Seq && p.First.Barcode == p.Second.Barcode && p.First.Qty == p.Second.Qty && Math.Abs(p.First.BPrice - p.Second.BPrice) < 0.01);
    }
}
