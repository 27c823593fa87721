/*
 * Declares immutable records for received stock lots and sale report rows, with each report row
 * pointing to its lot through LotId.
 */
using System;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed record FishLot(long Id, string ImportNo, int Line, string Item, string Origin, string Supplier, DateTime ReceivedDate, decimal Kg, string Memo);
/// <summary>
/// DoneAt is held as a string, unlike SaleDate and Deadline, which are DateTime values.
/// </summary>
internal sealed record FishReport(long Id, long TransactionId, DateTime SaleDate, long PartnerId, string PartnerName,
    string Buyer, string Biz, string Item, string ProductName, string Origin, decimal Quantity, string Unit,
    decimal Kg, DateTime Deadline, long LotId, string Status, string Hold, string DoneAt);
