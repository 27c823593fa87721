/*
 * Immutable records nested in TradeLink: a revision plan that sets a saved transaction draft
 * beside its revised rows and totals, plus payment, diff-summary, share and pending-sender rows.
 */
using System.Text.Json;
using MimeKit;
using QRCoder;
using SkiaSharp;
namespace JalvaTec;

internal static partial class TradeLink
{
    internal sealed partial record RevisionRow;

    internal sealed record RevisionPlan(long InboxId, long TxId, string SenderName, int Rev, TransactionDraft Saved,
        DateTime? NewDate, List<RevisionRow> Rows, decimal NewTotal)
    {
        /// <summary>
        /// Computed on each access: keeps added and unchanged rows, dropping only those marked
        /// Removed.
        /// </summary>
        public List<TransactionLine> NewLines => Rows.Where(r => r.Change != RevisionChange.Removed).Select(r => r.Line).ToList();
        /// <summary>
        /// Sums the saved draft's line amounts so it can be compared with NewTotal.
        /// </summary>
        public decimal OldTotal => Saved.Lines.Sum(l => l.Amount);
        /// <summary>
        /// True if a new date was given or any row differs from Same.
        /// </summary>
        public bool HasChanges => NewDate is not null || Rows.Any(r => r.Change != RevisionChange.Same);
    }

    private sealed record PayLine(string Name, string Spec, string Unit, string Origin,
        string Grade, string Corner, decimal Qty, decimal Price, decimal Amount, string Code = "");

    internal sealed record DiffSummaryLine(string ItemName, string BeforeText, string AfterText, string NoteText);

    internal sealed record ShareRow(string Name, string Biz, string Peer, string State, string StatusText);
    internal sealed partial record PendingSender(string Peer, string Name, string Biz, int Held);
}
