/*
 * Nested helper types for AppDb ledger aggregates: a per-partner summary, a stamp and wrapper that
 * pair a value with the ledger counters it was computed under, barcode and stock records, a
 * recent-purchase memo, and an FNV-1a hash accumulator.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    internal sealed class AggPartnerLedgerSummary
    {
        public int Count { get; set; }
        public decimal Total { get; set; }
        public DateTime LastDate { get; set; } = DateTime.MinValue;
        public long LeadId { get; set; }          // 대표행(표시 기준 정렬의 1번째: 가장 최근 작업) Id, 0=없음
        public string LeadDate { get; set; } = ""; // 대표행과 같은 정렬 기준의 일자 문자열
    }
    /// <summary>
    /// As a record struct, two stamps are equal only when all four counters match.
    /// </summary>
    private readonly record struct LedgerStamp(
        long Version,
        long MaxItemId,
        long MaxTransactionId,
        long TransactionCount);

    private sealed record Cached<T>(LedgerStamp Stamp, T Value);

    public sealed record ProductBarcode(string Barcode, long ProductId, decimal QtyPerScan, string Kind, string Source);
    private sealed record StockMovement(decimal Purchased, decimal Sold, string LastDate);

    private struct AggHash
    {
        /// <summary>
        /// FNV-1a 64-bit offset basis: each step XORs in one byte, then multiplies by the FNV
        /// prime.
        /// </summary>
        private ulong _h = 14695981039346656037;
        public AggHash() { }
        public readonly ulong Value => _h;
        public void Add(long value)
        {
            // Takes the eight bytes lowest first, so 1 and 256 hash differently.
            for (var i = 0; i < 8; i++)
                _h = (_h ^ (byte)(value >> (i * 8))) * 1099511628211;
        }
        /// <summary>
        /// The trailing 0xff keeps ("ab","c") distinct from ("a","bc").
        /// </summary>
        public void Add(string value)
        {
            foreach (var c in value)
            {
                _h = (_h ^ (byte)c) * 1099511628211;
                // Mixing both bytes of each UTF-16 char keeps non-ASCII text such as Korean from
                // hashing as its low bytes only.
                _h = (_h ^ (byte)(c >> 8)) * 1099511628211;
            }
            _h = (_h ^ 0xff) * 1099511628211; // 필드 구분자
        }
    }

    private sealed record RecentPurchaseMemo(
        int SinceDays,
        DateTime Day,
        string Since,
        Dictionary<long, DateTime> Map);
}
