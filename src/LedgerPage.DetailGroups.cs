/*
 * Decides how corner and shipper data appear in the item grid. The corner column shows only for
 * sales whose lines carry a corner, and the shipper column only for purchases whose lines carry a
 * shipper. Sale lines with corners are grouped by `GroupByCorner`, with subtotals flagged only
 * when more than one group results.
 */
namespace JalvaTec;

internal sealed partial class LedgerPage
{
    private static string CleanText(string? value) => (value ?? "").Trim();

    private void ShowDetailExtraColumns(IReadOnlyCollection<TransactionLine> lines)
    {
        var hasCorner = _kind == TransactionKind.Sale && lines.Any(l => CleanText(l.Corner).Length > 0);
        var hasShipper = _kind == TransactionKind.Purchase && lines.Any(l => CleanText(l.Shipper).Length > 0);
        GridColumnStore.SetColumnVisible(_detail, _detail.Columns["Corner"], hasCorner, DetailCornerWidth);
        GridColumnStore.SetColumnVisible(_detail, _detail.Columns["Shipper"], hasShipper, DetailShipperWidth);
    }

    private List<(string Corner, List<TransactionLine> Lines, bool Subtotal)> DetailGroups(
        IReadOnlyList<TransactionLine> lines, string partnerName)
    {
        // Without corner data, or for purchases, everything returns as one unnamed group with no
        // subtotal.
        if (_kind != TransactionKind.Sale || !lines.Any(l => CleanText(l.Corner).Length > 0))
            return [("", lines.ToList(), false)];
        var groups = GroupByCorner(lines, PartnerCornersFor(partnerName));
        var subtotal = groups.Count > 1;
        return groups.Select(g => (g.Corner, g.Lines, subtotal)).ToList();
    }

    /// <summary>
    /// The selected partner's corners are used when the names match. Otherwise it takes the first
    /// partner with that name, active ones first, and an empty list if none exists.
    /// </summary>
    private IReadOnlyList<string> PartnerCornersFor(string partnerName) =>
        _selectedPartner is { } selected && selected.Name == partnerName
            ? selected.CornerNames
            : _partners.Where(p => p.Name == partnerName)
                .OrderByDescending(p => p.IsActive)
                .FirstOrDefault()?.CornerNames ?? [];
}
