/*
 * Collapses payment rows that share a positive GroupId into one display line per group. Collapse
 * builds the lines, MemoText adds the group's discount total to the memo, Parts loads a payment's
 * rows from the database, and Split picks the first main row and the first discount row.
 */
namespace JalvaTec;

// 묶음 지급(본건+DC 등): 한 지급의 분할 행이 같은 group_id, 화면엔 1줄.
static class PaymentGroups
{
    public sealed record Line(PaymentRecord Main, decimal Total, decimal Dc, int PartCount);

    public static List<Line> Collapse(IEnumerable<PaymentRecord> payments)
    {
        var all = payments.ToList();
        var groups = all.Where(p => p.GroupId > 0).GroupBy(p => p.GroupId)
            .ToDictionary(g => g.Key, g => g.ToList());
        var lines = new List<Line>(all.Count);
        var seen = new HashSet<long>();
        foreach (var p in all)
        {
            // Ungrouped rows, and groups with only one row here, pass through singly.
            if (p.GroupId <= 0 || !groups.TryGetValue(p.GroupId, out var parts) || parts.Count < 2)
            {
                lines.Add(new Line(p, p.Amount,
                    PaymentKinds.IsDiscount(p.Memo) && p.GroupId > 0 ? p.Amount : 0m, 1));
                continue;
            }
            // Only a group's first row emits its line.
            if (!seen.Add(p.GroupId)) continue;
            // Main is the first non-discount row, or else the first row; rows of 100 and DC 10
            // give Total 110 and Dc 10.
            var main = parts.FirstOrDefault(x => !PaymentKinds.IsDiscount(x.Memo)) ?? parts[0];
            var dc = parts.Where(x => PaymentKinds.IsDiscount(x.Memo)).Sum(x => x.Amount);
            lines.Add(new Line(main, parts.Sum(x => x.Amount), dc, parts.Count));
        }
        return lines;
    }

    public static string MemoText(Line line, string fallback)
    {
        var memo = line.Main.Memo.Length > 0 ? line.Main.Memo : fallback;
        return line.PartCount > 1 && line.Dc > 0
            ? memo + " (DC " + line.Dc.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) + " 포함)"
            : memo;
    }

    /// <summary>
    /// Falls back to the payment alone if it is ungrouped or no rows load.
    /// </summary>
    public static List<PaymentRecord> Parts(AppDb db, PaymentRecord payment)
        => payment.GroupId > 0 ? db.GetPaymentGroup(payment.GroupId) is { Count: > 0 } parts
            ? parts : [payment] : [payment];

    // 본건과 DC 행을 나눈다.
    public static (PaymentRecord? Main, PaymentRecord? Dc) Split(IReadOnlyList<PaymentRecord> parts)
        => (parts.FirstOrDefault(x => !PaymentKinds.IsDiscount(x.Memo)),
            parts.FirstOrDefault(x => PaymentKinds.IsDiscount(x.Memo)));
}
