/*
 * Defines an immutable row for one past trade price of an item, compared by value.
 */
using Microsoft.Data.Sqlite;
namespace JalvaTec;

/// <summary>
/// Amount is stored as given, not computed from Quantity and UnitPrice.
/// </summary>
internal sealed record AgentPriceRow(
    DateTime Date, string Partner, long EntryId,
    string Name, string Origin, string Spec, string Unit,
    decimal Quantity, decimal UnitPrice, decimal Amount);
