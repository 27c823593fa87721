using System;
using System.Text.Json;

namespace JalvaTec;

// ════════════════════════════════════════════════════════════
//  HhtDevice — device registry row.
// ════════════════════════════════════════════════════════════
internal sealed record HhtDevice(
    long Id,
    string DeviceId,
    string Name,
    string TokenHash,
    DateTime CreatedAt,
    DateTime LastSeen,
    string LastIp,
    bool Revoked);

// ════════════════════════════════════════════════════════════
//  HhtBatchRow — HHT batch with its device and status state.
// ════════════════════════════════════════════════════════════
internal sealed record HhtBatchRow(
    long Id,
    string BatchKey,
    string DeviceId,
    string DeviceName,
    string Mode,
    long SupplierId,
    string SupplierName,
    string TradeDay,
    int LineCount,
    decimal Total,
    string Payload,
    string PayloadHash,
    long ScanId,
    string Status,
    long TxId,
    DateTime ReceivedAt,
    string Flags);
