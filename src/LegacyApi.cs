/*
 * Describes an old database import: records summarizing old contents and company details, a static
 * normalizer that rewrites legacy unit, spec, origin, grade and shipper strings into the new
 * notation, and mutable result and option classes for a run. Results keep per-entity counters
 * created on demand. Options carry the chosen entities, a date range and behaviour flags.
 */
namespace JalvaTec;

using System.Text.RegularExpressions;

/// <summary>옛 DB 내용을 개체별로 센 요약.</summary>
internal sealed record LegacySummary(
  IReadOnlyDictionary<LegacyEntity, int> Counts,
  DateTime? MinDate,
  DateTime? MaxDate);

/// <summary>옛 회사 정보 레코드.</summary>
internal sealed record LegacyCompanyInfo(
  string Name,              // 법인명
  string BusinessNumber,
  string Representative,
  string BusinessType,      // 업태
  string BusinessCategory, // 종목
  string Address,
  string Phone,
  string Fax,
  string BankName,
  string AccountNumber,
  string AccountHolder,
  string Email);

/// <summary>옛 값 표기 정돈 — 단위/규격/원산지/등급 변형을 신 표준 표기로 흡수.</summary>
internal static class LegacyNormalize
{
  /// <summary>
  /// Lookup is ordinal, so every case variant needs its own key. Already-standard values such as
  /// "kg" are absent and pass through unchanged.
  /// </summary>
  static readonly Dictionary<string, string> UnitMap = new(StringComparer.Ordinal)
  {
    ["KG"] = "kg",
    ["Kg"] = "kg",
    ["kG"] = "kg",
    ["봉지"] = "봉",
    ["백"] = "박스",
    ["BOX"] = "박스",
    ["box"] = "박스",
    ["EA"] = "개",
    ["ea"] = "개",
    ["PCS"] = "개",
    ["SET"] = "세트",
  };

  static readonly Dictionary<string, string> OriginMap = new(StringComparer.Ordinal)
  {
    ["국내"] = "국내산",
    ["국산"] = "국내산",
    ["국네산"] = "국내산",
    ["수입"] = "수입산",
    ["중국"] = "중국산",
    ["미국"] = "미국산",
    ["칠레"] = "칠레산",
    ["필리핀"] = "필리핀산",
  };

  /// <summary>
  /// Case-sensitive with the three variants spelled out, so "10 KG" becomes "10kg" while an
  /// existing "10kg" is left alone.
  /// </summary>
  static readonly Regex KgRe = new(@"(\d+(?:\.\d+)?)\s*(KG|Kg|kG)",
    RegexOptions.Compiled);
  /// <summary>
  /// Runs after the kg pass. The \b and the digits-then-spaces prefix keep it from touching "kg",
  /// e.g. "500 G" becomes "500g".
  /// </summary>
  static readonly Regex GRe = new(@"(\d+(?:\.\d+)?)\s*(G)\b",
    RegexOptions.IgnoreCase | RegexOptions.Compiled);

  public static string Unit(string unit)
  {
    // 알 수 없는 단위는 원문 보존(손실 없음).
    var k = (unit ?? "").Trim();
    // An empty unit defaults to a piece count instead of staying empty, unlike the other fields.
    if (k.Length == 0)
    {
      return "개";
    }

    return UnitMap.TryGetValue(k, out var v) ? v : k;
  }

  public static string Spec(string spec)
  {
    var s = (spec ?? "").Trim();
    // Zero placeholders mean no spec. Only these exact strings match, checked before unit
    // rewriting.
    if (s.Length == 0 || s == "0" || s == "0.0" || s == "0kg" || s == "0g")
    {
      return "";
    }

    s = KgRe.Replace(s, m => m.Groups[1].Value + "kg");
    s = GRe.Replace(s, m => m.Groups[1].Value + "g");
    return s;
  }

  public static string Origin(string origin)
  {
    var k = (origin ?? "").Trim();
    if (k.Length == 0 || k == "0" || k == "0.0")
    {
      return "";
    }

    return OriginMap.TryGetValue(k, out var v) ? v : k;
  }

  public static string Grade(string grade)
  {
    var k = (grade ?? "").Trim();
    // Grade is never mapped, only cleared when it holds a placeholder.
    return k is "0" or "0.0" or "00" or "-" ? "" : k;
  }

  public static string Shipper(string shipper)
  {
    var k = (shipper ?? "").Trim();
    return k is "0" or "-" or "~" ? "" : k;
  }
}

/// <summary>진행 콜백 인자.</summary>
internal sealed record LegacyProgress(int Done, int Total, string Line, LegacyLogKind Kind);

internal sealed class LegacyEntityResult
{
  public int Added;
  public int Duplicate;
  public int Error;
  public int Suspect;
  /// <summary>
  /// Computed on each read from the four counters, so it never needs separate updating.
  /// </summary>
  public int Total => Added + Duplicate + Error + Suspect;
}

internal sealed class LegacyResult
{
  public Dictionary<LegacyEntity, LegacyEntityResult> ByEntity { get; } = new();

  /// <summary>
  /// Returns the stored counter or creates and registers one, so callers can write
  /// result.For(e).Added++ without a prior check.
  /// </summary>
  public LegacyEntityResult For(LegacyEntity e)
  {
    if (!ByEntity.TryGetValue(e, out var r))
    {
      r = new LegacyEntityResult();
      ByEntity[e] = r;
    }

    return r;
  }

  public List<string> Errors { get; } = new();
  public List<string> Notes { get; } = new();

  // 회사 정보 채움으로 바뀐 회사 키 목록.
  public List<string> CompanyKeysFilled { get; } = new();

  public bool Canceled { get; set; }

  // 진행 중 실패 원인.
  public string FailureReason { get; set; } = "";

  public bool Failed { get; set; }
}

/// <summary>가져오기 옵션.</summary>
internal sealed class LegacyImportOptions
{
  public HashSet<LegacyEntity> Selected { get; } = new();
  public DateTime? From { get; set; }
  public DateTime? To { get; set; }
  public bool ActiveMastersOnly { get; set; }
  public bool OpeningBalance { get; set; }
  public bool VerifyBalances { get; set; }
  public bool ProductsAsReference { get; set; }
  public bool FillCompanyInfo { get; set; }
  /// <summary>
  /// Partner names match regardless of case.
  /// </summary>
  public HashSet<string> CornerPartners { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>기간 경계에서 신 버전 수동 입력과 겹치는 항목.</summary>
internal sealed record LegacyManualOverlap(LegacyEntity Entity, DateTime FirstManualDate);
