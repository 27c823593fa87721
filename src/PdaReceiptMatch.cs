/*
 * Compares one statement's receipt lines against PDA scan rows and gives each resulting row a
 * match state. PDA rows are first grouped by return flag and by barcode with leading zeros
 * stripped. Each receipt line then claims the first unused group with the same return flag whose
 * barcode matches any of its barcodes, and unclaimed groups become PDA-only rows. A second pass
 * relabels leftover receipt-only lines and PDA-only groups as price groups when their rounded unit
 * prices and total quantities agree.
 */
using System.Linq;

namespace JalvaTec;

/// <summary>PDA 상품확인에서 명세서 항목으로 식별하는 단서.</summary>
internal sealed record ReceiptMatchLine(
    int Index,
    string Name,
    IReadOnlyList<string> Barcodes,
    decimal Qty,
    decimal Amount,
    bool IsReturn);

/// <summary>
/// One report row. Receipt is null for PDA-only rows, and PdaRows is empty for receipt-only rows.
/// </summary>
internal sealed record PdaMatchRow(
    PdaMatchState State,
    ReceiptMatchLine? Receipt,
    List<PdaRow> PdaRows,
    bool IsReturn)
{
    /// <summary>
    /// Barcode prefers the first PDA row's barcode, then falls back to the receipt's first barcode,
    /// then to an empty string.
    /// </summary>
    public int PdaQty => PdaRows.Sum(r => r.Qty);
    public string Barcode => PdaRows.FirstOrDefault()?.Barcode
                          ?? Receipt?.Barcodes.FirstOrDefault() ?? "";
}

/// <summary>PDA 입력 묶음과 명세서 한 장을 맞춰 보는 차액 보고서만 만든다.</summary>
internal static class PdaReceiptMatch
{
    public static List<PdaMatchRow> Compare(IReadOnlyList<ReceiptMatchLine> receipt, IReadOnlyList<PdaRow> pda)
    {
        var r = new List<PdaMatchRow>();
        // Trimming and stripping leading zeros puts "00123" and "123" in one group; rows are
        // sorted by Seq, so Rows[0] is the earliest scan.
        var pdaGroups = pda.GroupBy(p => (p.IsReturn, p.Barcode.Trim().TrimStart('0')))
            .Select(g => (g.Key.IsReturn, Rows: g.OrderBy(x => x.Seq).ToList())).ToList();
        // 이미 짝지어진 PDA 묶음은 다른 명세서 행에 다시 쓰지 않는다.
        var consumed = new HashSet<int>();
        foreach (var line in receipt)
        {
            int gi = -1;
            for (int i = 0; i < pdaGroups.Count; i++)
            {
                // Only Rows[0] is compared, and the first qualifying group in list order wins.
                if (!consumed.Contains(i) && pdaGroups[i].IsReturn == line.IsReturn
                    && line.Barcodes.Any(b => PosPdaInbox.SameBarcode(b, pdaGroups[i].Rows[0].Barcode)))
                { gi = i; break; }
            }
            if (gi < 0) { r.Add(new PdaMatchRow(PdaMatchState.ReceiptOnly, line, new List<PdaRow>(), line.IsReturn)); continue; }
            consumed.Add(gi);
            var rows = pdaGroups[gi].Rows;
            int n = rows.Sum(x => x.Qty);
            // The receipt quantity is compared by absolute value, so a return line of -3 matches
            // PDA rows totalling 3.
            bool same = Math.Abs(line.Qty) == n;
            r.Add(new PdaMatchRow(same ? PdaMatchState.Same : PdaMatchState.QtyDiff, line, rows, line.IsReturn));
        }
        // PDA-only rows come after all receipt rows and keep their group order.
        for (int i = 0; i < pdaGroups.Count; i++)
            if (!consumed.Contains(i))
                r.Add(new PdaMatchRow(PdaMatchState.PdaOnly, null, pdaGroups[i].Rows, pdaGroups[i].IsReturn));
        return PriceGroups(r);
    }

    /// <summary>바코드로 짝을 못 찾은 명세서 행과 PDA 묶음을, 반품 여부와 단가가 같고
    /// 수량 합계가 맞을 때 <see cref="PdaMatchState.PriceGroup"/>으로 표시한다.</summary>
    private static List<PdaMatchRow> PriceGroups(List<PdaMatchRow> rows)
    {
        // Only receipt-only lines with a nonzero quantity and PDA-only groups with a positive
        // total quantity can join a price group.
        var s = rows.Where(r => r.State == PdaMatchState.ReceiptOnly && r.Receipt != null && r.Receipt.Qty != 0).ToList();
        var p = rows.Where(r => r.State == PdaMatchState.PdaOnly && r.PdaQty > 0).ToList();
        if (s.Count == 0 || p.Count == 0) return rows;
        var swap = new Dictionary<PdaMatchRow, PdaMatchRow>();
        // Candidate receipt lines are bucketed by return flag and rounded unit price; for example,
        // amount 12000 over qty 4 gives 3000.
        foreach (var g in s.GroupBy(r => (r.IsReturn, Total(r.Receipt!.Amount, r.Receipt.Qty))))
        {
            if (g.Key.Item2 <= 0) continue;
            // The PDA unit price is the sum of every row's BPrice divided by PdaQty. Groups
            // already placed in swap are skipped, so each group joins at most one bucket.
            var mates = p.Where(q => q.IsReturn == g.Key.Item1 && !swap.ContainsKey(q)
                && Total((decimal)q.PdaRows.Sum(x => x.BPrice), q.PdaQty) == g.Key.Item2).ToList();
            if (mates.Count == 0) continue;
            // A bucket is relabelled only when the PDA totals equal the summed absolute receipt
            // quantities; otherwise both sides stay unmatched.
            if (mates.Sum(q => q.PdaQty) == g.Sum(r => Math.Abs(r.Receipt!.Qty)))
            {
                foreach (var x in g) swap[x] = x with { State = PdaMatchState.PriceGroup };
                foreach (var y in mates) swap[y] = y with { State = PdaMatchState.PriceGroup };
            }
        }
        // Keeps the original row order and substitutes the relabelled copies.
        return rows.Select(r => swap.TryGetValue(r, out var o) ? o : r).ToList();
    }

    /// <summary>금액을 수량으로 나눈 단가(반올림). 수량이 0이면 0.</summary>
    internal static decimal Total(decimal amount, decimal qty) =>
        qty == 0 ? 0 : Math.Round(Math.Abs(amount) / Math.Abs(qty), 0);

    /// <summary>
    /// Any state without its own arm, including PdaOnly, gets the PDA-only text.
    /// </summary>
    public static string Label(PdaMatchState s) => s switch
    {
        PdaMatchState.Same => "✔ 일치",
        PdaMatchState.QtyDiff => "≠ 수량 다름",
        PdaMatchState.ReceiptOnly => "명세서에만",
        PdaMatchState.PriceGroup => "≈ 같은 단가 묶음",
        _ => "PDA에만",
    };
}
