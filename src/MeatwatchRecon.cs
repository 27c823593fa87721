using System.Linq;

namespace JalvaTec;

/// <summary>
/// One intake row, lined up against what Meatwatch says it received.
/// </summary>
internal sealed record MeatReconRow(
    string State,
    string TraceNo,
    string Name,
    decimal LedgerKg,
    decimal SiteKg,
    IReadOnlyList<MeatLot> Lots,
    IReadOnlyList<MeatSiteRow> SiteRows)
{
    public MeatSiteRow? FirstSite => SiteRows.FirstOrDefault();
}

/// <summary>
/// Lines the barrow's 입고장부 up against Meatwatch's 입고이력.
///
/// Read-only by design: this never writes, it only reports. The point is to
/// see blind spots — carcasses the person keyed in that Meatwatch never heard
/// about, and Meatwatch arrivals the barrow got wrong — so someone can repair
/// the record deliberately instead of a cron doing it quietly.
/// </summary>
internal static class MeatwatchRecon
{
    /// <summary>
    /// State values are compared as text. LotState maps them to ledger labels, and SiteOnly maps to
    /// blank since it has no ledger line.
    /// </summary>
    public const string Same = "일치";
    public const string SiteOnly = "사이트에만 있음";
    public const string LedgerOnly = "장부에만 있음";
    public const string WeightDiff = "중량 차이";

    /// <summary>
    /// Within this many kg the two count as the same carcass.
    /// </summary>
    private const decimal WeightTolerance = 0.1m;

    public static List<MeatReconRow> Reconcile(
        IEnumerable<MeatLot> lots, IEnumerable<MeatSiteRow> siteRows,
        DateTime from, DateTime to)
    {
        // Domestic lots have no trace number to join on and every Meatwatch
        // row we are handed is an import, so they belong to neither side.
        var ledger = lots
            .Where(l => (l.PurchaseItemId != 0 || l.TraceNo.Length > 0)
                        && !l.TxDeleted && !MeatExport.IsDomestic(l.Origin))
            .GroupBy(l => MeatwatchRows.NormalizeTrace(l.TraceNo))
            .ToDictionary(g => g.Key, g => g.ToList());
        // Several site rows for one trace are summed into a single comparison.
        var site = siteRows
            .GroupBy(r => r.TraceNo)
            .ToDictionary(g => g.Key, g => g.ToList());

        var result = new List<MeatReconRow>();

        // Everything Meatwatch says we received, and how it compares with
        // what the barrow's 장부 has today.
        foreach (var (trace, rows) in site)
        {
            var siteKg = rows.Sum(r => r.Kg);
            if (!ledger.TryGetValue(trace, out var have))
            {
                result.Add(new MeatReconRow(SiteOnly, trace, rows[0].Part, 0m, siteKg,
                    Array.Empty<MeatLot>(), rows));
                continue;
            }
            var ledgerKg = have.Sum(l => l.InKg);
            // The bound is inclusive. Ledger 25.30 kg against site 25.38 is a 0.08 gap and counts
            // as Same, while against 25.45, a 0.15 gap, it is WeightDiff.
            var state = Math.Abs(ledgerKg - siteKg) <= WeightTolerance ? Same : WeightDiff;
            result.Add(new MeatReconRow(state, trace, have[0].Name, ledgerKg, siteKg, have, rows));
        }

        // Lots the barrow has that Meatwatch never mentioned. Only ones
        // inside the same window, so last year's un-traced rows don't drown
        // the list every time it is opened.
        foreach (var (trace, traceLots) in ledger)
        {
            if (site.ContainsKey(trace)) continue;
            // Lot dates must be exactly yyyy-MM-dd, and any other form keeps the lot out. Both
            // ends of the window count. Site rows are never filtered by date.
            var inWindow = traceLots.Where(l => DateTime.TryParseExact(l.Date, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d)
                && d >= from.Date && d <= to.Date).ToList();
            if (inWindow.Count == 0) continue;
            result.Add(new MeatReconRow(LedgerOnly, trace, inWindow[0].Name,
                inWindow.Sum(l => l.InKg), 0m, inWindow, Array.Empty<MeatSiteRow>()));
        }

        // Problems first, and within each group by trace number.
        return result
            .OrderBy(r => r.State == Same ? 1 : 0)
            .ThenBy(r => r.TraceNo, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// What to write against a ledger line's 검증 column for a
    /// reconciliation state; blank for any other state.
    /// </summary>
    public static string LotState(string reconState) => reconState switch
    {
        Same => Same,
        LedgerOnly => "사이트에 없음",
        WeightDiff => "수량 차이",
        _ => ""
    };
}
