/*
 * Holds one partner's ledger line: date, kind, text and amount.
 */
using System;

namespace JalvaTec;

internal sealed record BalanceLedgerLine(long PartnerId, DateTime Date, string Kind, string Text, decimal Amount);
