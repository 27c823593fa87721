/*
 * Declares the data records and exception types for AppDb's tax batch work, including a snapshot
 * identified by partner, date range, as-of time and digest, and a ledger that bundles that
 * snapshot with partner, transactions, products and payments.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Tables maps each string key to a list of rows, where each row maps strings to raw
    /// JsonElement values.
    /// </summary>
    internal sealed record PartnerTrashPayload(
        long PartnerId,
        Dictionary<string, List<Dictionary<string, JsonElement>>> Tables);

    internal sealed record ResetCount(string Table, long Rows);

    internal sealed record TaxBatchSnapshot(
        long PartnerId,
        DateTime From,
        DateTime To,
        DateTime AsOf,
        string Digest);

    internal sealed record TaxBatchGroupPart(
        TaxBatchSnapshot Snapshot,
        string RecipientDigest);

    internal sealed record TaxBatchLedger(
        Partner Partner,
        List<TransactionDraft> Transactions,
        Dictionary<long, List<LineVat>> LineVats,
        Dictionary<long, Product> Products,
        bool ExemptBusiness,
        List<PaymentRecord> Payments,
        Dictionary<long, PayDcPeriod> PaymentPeriods,
        HashSet<long> UsedPaymentIds,
        TaxBatchSnapshot Snapshot,
        string SourceBlock);

    internal sealed record TaxBatchDraftDeletion(
        List<long> InvoiceIds,
        string Block);

    /// <summary>
    /// Being a distinct subclass lets callers catch this case apart from other
    /// InvalidOperationException errors.
    /// </summary>
    internal sealed class TaxBatchSourceChangedException : InvalidOperationException
    {
        public TaxBatchSourceChangedException(string message) : base(message) { }
    }

    internal sealed class AlreadyInvoicedException : InvalidOperationException
    {
        /// <summary>
        /// The message reports how many of these transactions went into another tax invoice
        /// meanwhile and asks for a fresh query; sourceBlock defaults to empty.
        /// </summary>
        public AlreadyInvoicedException(int count, string sourceBlock = "")
            : base($"그사이 이 거래 {count}건이 다른 세금계산서에 들어갔습니다. {sourceBlock} 다시 조회해 주세요.")
        { }
    }

    internal sealed partial record TaxLedgerSale(
        TransactionDraft Draft,
        decimal Total,
        decimal Tax,
        string Digest);
}
