/*
 * Plans how to make a group's PDA rows match the rows to be sent. Each barcode in the send list
 * claims the lowest-Seq PDA row that PosPdaInbox.SameBarcode matches. Extra matches and unclaimed
 * PDA rows are deleted, and barcodes with no match become inserts. The plan is only computed here;
 * Apply writes it.
 */
namespace JalvaTec;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;

internal static partial class PosPdaFix
{
    public static PdaFixPlan Build(IReadOnlyList<PosSendRow> send, PdaGroup group, bool isReturn)
    {
        var pda = group.Rows.Where(r => r.IsReturn == isReturn).OrderBy(r => r.Seq).ToList();
        var updates = new List<(PdaRow, int, double)>();
        var deletes = new List<PdaRow>();
        var inserts = new List<PosSendRow>();
        var unchanged = new List<PdaRow>();
        var taken = new HashSet<long>();

        // Send rows are merged by barcode with leading zeros removed, so "0012" (qty 2, 1000) and
        // "12" (qty 1, 500) become one entry of qty 3 and amount 1500.
        foreach (var byCode in send.GroupBy(s => s.Barcode.Trim().TrimStart('0')))
        {
            var qty = byCode.Sum(s => s.Qty);
            var amt = (double)byCode.Sum(s => s.LineAmount);
            var candidates = pda.Where(r => !taken.Contains(r.Seq) && PosPdaInbox.SameBarcode(r.Barcode, byCode.First().Barcode)).ToList();
            if (candidates.Count == 0)
            {
                inserts.Add(byCode.First() with { Qty = qty, LineAmount = (decimal)amt });
                continue;
            }

            var keep = candidates[0];
            taken.Add(keep.Seq);
            // A kept row stays unchanged only if its quantity matches, its price is within 0.5 of
            // the summed amount, and it is the sole match; otherwise it is rewritten.
            if (keep.Qty == qty && Math.Abs(keep.BPrice - amt) < 0.5 && candidates.Count == 1)
                unchanged.Add(keep);
            else
                updates.Add((keep, qty, amt));
            foreach (var extra in candidates.Skip(1))
            {
                taken.Add(extra.Seq);
                deletes.Add(extra);
            }
        }

        // PDA rows no send barcode claimed are removed, so the group ends with one row per
        // barcode.
        deletes.AddRange(pda.Where(r => !taken.Contains(r.Seq)));
        return new PdaFixPlan(updates, deletes, inserts, unchanged);
    }
}
