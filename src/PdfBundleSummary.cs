/*
 * Record holding one PDF bundle's pages, partner data, item count, total and check strings.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

internal sealed record PdfBundleSummary(
    int No,
    IReadOnlyList<PdfBundlePage> Pages,
    string Partner,
    string BizNo,
    string Date,
    int Items,
    decimal Total,
    IReadOnlyList<string> Checks
)
{
    public string PagesText => PdfBundles.PagesText(Pages.Select(p => p.Key));
    /// <summary>
    /// An empty Checks list makes this false.
    /// </summary>
    public bool NeedsCheck => Checks.Count > 0;
}
