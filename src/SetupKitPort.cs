/*
 * Defines the data shapes of a setup kit, each mapped to fixed snake_case JSON names. They cover a
 * manifest that describes the kit and lists its entries with SHA-256 digest and byte size, a
 * signature record, settings for the target PC, and handover lists. SetupKitOpened holds these
 * parts together with the folder they were unpacked into. Its Dispose deletes that folder, so
 * callers dispose it once they are done reading.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// This is a plain exception that carries only a message, with no inner exception.
/// </summary>
internal sealed class SetupKitException(string message) : Exception(message);

internal sealed class SetupKitEntry
{
    /// <summary>
    /// Each entry pairs a SHA-256 digest string with the entry's size in bytes.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
}

internal sealed class SetupKitManifest
{
    [JsonPropertyName("format")] public string Format { get; set; } = "bjbsetup";
    [JsonPropertyName("format_version")] public int FormatVersion { get; set; } = 1;
    [JsonPropertyName("kit_id")] public string KitId { get; set; } = "";
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("expires_at")] public string ExpiresAt { get; set; } = "";
    [JsonPropertyName("app_version")] public string AppVersion { get; set; } = "1.37.0";
    [JsonPropertyName("operator_pc")] public string OperatorPc { get; set; } = "";
    [JsonPropertyName("store")] public string Store { get; set; } = "";
    [JsonPropertyName("biz")] public string Biz { get; set; } = "";
    [JsonPropertyName("target")] public string Target { get; set; } = "";
    [JsonPropertyName("target_pc_name")] public string TargetPcName { get; set; } = "";
    [JsonPropertyName("probe_id")] public string ProbeId { get; set; } = "";
    [JsonPropertyName("base_ledger_sha256")] public string BaseLedgerSha256 { get; set; } = "";
    [JsonPropertyName("installer_name")] public string InstallerName { get; set; } = "";
    [JsonPropertyName("installer_sha256")] public string InstallerSha256 { get; set; } = "";
    /// <summary>
    /// Entries are keyed by entry name. A newly created manifest compares keys ordinally, so names
    /// that differ only in letter case are separate entries.
    /// </summary>
    [JsonPropertyName("entries")] public Dictionary<string, SetupKitEntry> Entries { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// This is false unless the JSON sets it.
    /// </summary>
    [JsonPropertyName("replace_ledger")] public bool ReplaceLedger { get; set; }
}

internal sealed class SetupKitSignature
{
    [JsonPropertyName("sig")] public string Sig { get; set; } = "";
    [JsonPropertyName("signed_at")] public string SignedAt { get; set; } = "";
}

internal sealed class SetupKitSettings
{
    [JsonPropertyName("pc")] public Dictionary<string, string> Pc { get; set; } = new(StringComparer.Ordinal);
    [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
    [JsonPropertyName("open_lan_setup")] public bool OpenLanSetup { get; set; }
}

internal sealed class SetupKitHandover
{
    [JsonPropertyName("store")] public string Store { get; set; } = "";
    [JsonPropertyName("done")] public List<string> Done { get; set; } = [];
    [JsonPropertyName("remaining")] public List<string> Remaining { get; set; } = [];
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = [];
}

/// <summary>열어 둔 세팅키트. 다 쓰면 풀어 둔 작업 폴더를 지운다.</summary>
internal sealed class SetupKitOpened : IDisposable
{
    public required SetupKitManifest Manifest { get; init; }
    public required SetupKitSignature Signature { get; init; }
    public required SetupKitSettings Settings { get; init; }
    public required SetupKitHandover Handover { get; init; }
    public required string WorkDir { get; init; }
    /// <summary>
    /// Unlike the members above it is not required, so it stays null when no ledger path was given.
    /// </summary>
    public string LedgerPath { get; init; }
    public void Dispose()
    {
        // Pooled SQLite connections are cleared first, because a pooled connection can keep a
        // database file in WorkDir open and make the delete fail.
        SqliteConnection.ClearAllPools();
        // Deletes recursively. Any failure is swallowed, so Dispose never throws, and the folder
        // may be left behind.
        try { Directory.Delete(WorkDir, true); }
        catch { /* OS 임시 정리 */ }
    }
}
