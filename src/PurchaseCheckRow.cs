/*
 * Immutable record holding one purchase line's traceability check result: positional identifiers,
 * supplier, quantities, trace data, a list of missing items and report text, plus init-only
 * optional lots, document page links, receipt paths and failure details.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Net.Http;
using System.Text.Json;
using QRCoder;
using SkiaSharp;
using PDFtoImage;

namespace JalvaTec
{
    internal sealed record PurchaseCheckRow(long ItemId, long TxId, DateTime Date, string Supplier, string Name, string Qty, decimal Kg, string TraceNo, string Lots, string Source, IReadOnlyList<string> Missing, string Report)
    {
        /// <summary>
        /// Defaults to true, so rows count as meat unless an initializer sets false.
        /// </summary>
        public bool Meat { get; init; } = true;
        public string Memo { get; init; } = "";
        public string SkipReason { get; init; } = "";
        public IReadOnlyList<MeatLot> LotList { get; init; } = Array.Empty<MeatLot>();
        public MeatTraceCheck OpenCheck { get; init; }
        public IReadOnlyList<(long Id, int Page)> DocLinks { get; init; } = Array.Empty<(long Id, int Page)>();
        public IReadOnlyList<string> ReceiptPaths { get; init; } = Array.Empty<string>();
        public string TraceCandidate { get; init; } = "";
        public string FailedImage { get; init; } = "";
        /// <summary>
        /// Joins the Missing entries with " · ", or returns a fixed placeholder when the list is
        /// empty.
        /// </summary>
        public string MissingText => Missing.Count == 0 ? "없음" : string.Join(" · ", Missing);
    }
}
