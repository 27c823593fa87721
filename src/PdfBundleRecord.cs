/*
 * Holds one PDF bundle's fields as a positional record with value equality.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// Equality compares ScanIds by list reference, not by the list's contents.
/// </summary>
internal sealed record PdfBundleRecord(
    long Id, string PdfHash, string PdfPath, string PdfName,
    string Pages, long LeadScanId, List<long> ScanIds,
    string Status, long TxId, string SplitPath);
