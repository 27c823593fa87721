/*
 * A record for one trace-number check row, linked to a purchase item and a document page.
 */
namespace JalvaTec;

internal sealed record MeatTraceCheck(long Id, long PurchaseTxId, long PurchaseItemId, string Date, string Supplier, string ItemName, string ReadTrace, decimal Kg, decimal Boxes, string Reason, long DocId, int DocPage = 0);
