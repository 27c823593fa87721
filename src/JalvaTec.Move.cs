/*
 * Defines the .bjbmove manifest and the export options that drive it. MoveManifest, MoveEntryInfo
 * and MoveManifestOptions map to snake_case JSON through System.Text.Json attributes. Dates are
 * kept as yyyy-MM-dd strings and parsed on demand into nullable DateTime values. MoveExportOptions
 * is the in-memory form the CLI fills, and MovePackageException signals a failed package check.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// Carries only a message, but the CLI's catch prints just the type name, so the message never
/// reaches its console output.
/// </summary>
sealed class MovePackageException : Exception
{
    /// <summary>인계 묶음 검증 실패.</summary>
    public MovePackageException(string message) : base(message) { }
}

/// <summary>
/// Holds one manifest entry's row count, byte length and SHA-256 text, stored in Entries under the
/// entry's name.
/// </summary>
sealed class MoveEntryInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("rows")] public int Rows { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("bytes")] public long Bytes { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

/// <summary>
/// Records three of the export switches in the manifest. IncludeCompany and ExcludeProducts have no
/// field here.
/// </summary>
sealed class MoveManifestOptions
{
    [System.Text.Json.Serialization.JsonPropertyName("products_as_reference")] public bool ProductsAsReference { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("active_masters_only")] public bool ActiveMastersOnly { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("corner_partners")] public List<string> CornerPartners { get; set; } = [];
}

/// <summary>
/// manifest.json 의 객체 모양.
/// </summary>
sealed class MoveManifest
{
    /// <summary>
    /// These defaults apply when a manifest is built in code; a deserialized manifest keeps them
    /// only when the JSON omits the field.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("format")] public string Format { get; set; } = "barojangbu-move";
    [System.Text.Json.Serialization.JsonPropertyName("format_version")] public int FormatVersion { get; set; } = 1;
    [System.Text.Json.Serialization.JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("created_by")] public string CreatedBy { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("source_kind")] public string SourceKind { get; set; } = "이전 프로그램";
    [System.Text.Json.Serialization.JsonPropertyName("source_tag")] public string SourceTag { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("available")] public List<string> Available { get; set; } = [];
    /// <summary>
    /// Ordinal comparers make count and entry keys case-sensitive, so Count("Stores") returns 0
    /// when only "stores" was stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("counts")] public Dictionary<string, int> Counts { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// These are kept as raw text. MinDate, MaxDate and Cutoff parse them and return null rather
    /// than throwing on a malformed value.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("date_min")] public string? DateMin { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("date_max")] public string? DateMax { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("cutoff_date")] public string? CutoffDate { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("options")] public MoveManifestOptions Options { get; set; } = new();
    /// <summary>항목명 → 그 항목의 크기·해시.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("entries")] public Dictionary<string, MoveEntryInfo> Entries { get; set; } = new(StringComparer.Ordinal);

    /// <summary>종류 count(없으면 0).</summary>
    public int Count(string key) => Counts.GetValueOrDefault(key, 0);

    /// <summary>인계 기준일 — <c>cutoff_date</c> 가 없거나 형식이 틀리면 없음.</summary>
    public DateTime? Cutoff => ParseDate(CutoffDate);
    /// <summary><c>date_min</c> 이 없거나 형식이 틀리면 없음.</summary>
    public DateTime? MinDate => ParseDate(DateMin);
    /// <summary><c>date_max</c> 가 없거나 형식이 틀리면 없음.</summary>
    public DateTime? MaxDate => ParseDate(DateMax);

    /// <summary><c>yyyy-MM-dd</c> → 날짜(Date 부분만). 없거나 형식이 틀리면 없음.</summary>
    internal static DateTime? ParseDate(string? text) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) ? date.Date : null;
}

/// <summary>인계 내보내기 옵션.</summary>
sealed class MoveExportOptions
{
    /// <summary>날짜 기준일.</summary>
    public DateTime? Cutoff { get; set; }
    /// <summary>활성 거래처만 보낸다.</summary>
    public bool ActiveMastersOnly { get; set; }
    /// <summary>상품을 참조용으로 보낸다.</summary>
    public bool ProductsAsReference { get; set; }
    /// <summary>함께 보낼 협력사 코드 목록.</summary>
    public List<string> CornerPartners { get; } = [];
    /// <summary>자기 회사 정보도 보낸다.</summary>
    public bool IncludeCompany { get; set; } = true;
    /// <summary>상품을 통째로 제외한다.</summary>
    public bool ExcludeProducts { get; set; }
}
