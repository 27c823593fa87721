/*
 * Immutable record pairing a Pid and day with a transaction id, hash, status and note.
 */
using System;

namespace JalvaTec;

internal sealed record FreshSlip(string Pid, DateTime Day, long TxId,
                                 string Hash, string Status, string Note);
