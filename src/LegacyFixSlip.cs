using System;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// ════════════════════════════════════════════════════════════
//  LegacyFixSlip — a corrected-slip entity found in a legacy store.
// ════════════════════════════════════════════════════════════
internal sealed record LegacyFixSlip(
    long RefId,
    string Source,
    string SourceKey,
    long TransactionId,
    long PartnerId,
    DateTime Date,
    string Kind,
    string Memo);
