/*
 * Holds one row of the traceability report table and the helpers it shares: fixed kind and state
 * strings, a species guess from item name, part code or trace number, a six-digit part code pulled
 * from a memo, parsing of fifteen-character bundle numbers, license cleanup, and the text shown
 * for days left before a deadline. A row's Business, Deadline and Open values are recomputed from
 * its other fields on each read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// 이력추적에 올릴 표의 한 줄
internal sealed class MtraceLine
{
  public long RefId;          // 숨김 열
  public long LotId;          // 숨김 열
  public DateTime Date;
  public string Kind = Mtrace.Purchase;
  public long PartnerId;
  public string PartnerName = "";
  public string BizNo = "";
  public string License = "";
  public string PartnerRep = "";
  public string PartnerPhone = "";
  public string PartnerAddress = "";
  public string ItemName = "";
  public string Species = "";
  public bool SpeciesGuessed;    // 숨김 열. 미리보기에서 '종류 고침'을 보일지
  public decimal Kg;
  public string TraceNo = "";
  public string PartCode = "";
  public string State = Mtrace.Todo;
  public string DoneAt = "";
  public string Note = "";

  public bool Business => Kind == Mtrace.Purchase || BizNo.Length > 0;
  public DateTime Deadline => MeatwatchRules.Deadline(Date);
  public bool Open => Business && State == Mtrace.Todo;
}

/// 이력추적 업무(mTrace — 축산물 유통이력 시스템) 공통 부분.
internal static class Mtrace
{
  public const string SiteUrl = "https://www.mtrace.go.kr/";
  public const string LicenseKey = "mtrace.license_no";
  public const string BizKindKey = "mtrace.biz_kind";

  public static readonly string[] BizKinds =
    ["식육판매업", "식육포장처리업", "식육즉석판매가공업", "축산물유통전문판매업", "축산물판매업(닭·오리)", "기타"];
  public static readonly string[] SpeciesList = ["소", "돼지", "닭", "오리"];

  public const string Purchase = "매입";
  public const string Sale = "판매";
  public const string Todo = "미신고";
  public const string Done = "신고함";
  public const string Skip = "신고 제외";

  private static readonly string[] PorkWords =
    ["돼지", "한돈", "돈육", "삼겹", "목살", "앞다리", "뒷다리", "등뼈", "항정", "갈매기", "돈갈비", "돈등심", "돈안심", "족발", "미박"];
  private static readonly string[] BeefWords =
    ["한우", "육우", "소고기", "쇠고기", "우둔", "차돌", "양지", "채끝", "부채살", "홍두깨", "설도", "사태", "우족", "꼬리반골", "소갈비", "소등심", "소안심"];

  /// 품목명·부위코드·이력번호로 축종을 짐작한다.
  public static string GuessSpecies(string traceNo, string itemName, string partCode)
  {
    // Spaces are removed before matching. The order of checks decides overlaps: duck comes before
    // chicken, and pork words before beef words, so a name matching both word lists gives 돼지. Part
    // code and trace number are consulted only when the name matches nothing.
    string n = (itemName ?? "").Replace(" ", "");
    if (n.Contains("오리")) return "오리";
    if (n.Contains("닭") || n.Contains("계육")) return "닭";
    if (PorkWords.Any(n.Contains)) return "돼지";
    if (BeefWords.Any(n.Contains)) return "소";
    if ((partCode ?? "").StartsWith("4304", StringComparison.Ordinal)) return "돼지";
    string t = (traceNo ?? "").Trim();
    if (t.Length == 12 && t.All(char.IsAsciiDigit) && t[0] == '0') return "소";     // 개체 번호
    // The second character picks the species. Any value other than '0' or '1' gives "", even
    // though the length check passed.
    if (t.Length == 15 && t[0] == 'L')                                              // 묶음 번호
      return t[1] == '0' ? "소" : t[1] == '1' ? "돼지" : "";
    return "";
  }

  public static bool Poultry(string species) => species is "닭" or "오리";

  /// 메모에 적힌 부위코드
  public static string PartCodeFromNote(string note)
  {
    Match m = Regex.Match(note ?? "", @"부위코드\s*(\d{6})");
    // Falls back to six digits in parentheses after "부위 ", and returns "" if neither pattern
    // matches.
    if (!m.Success) m = Regex.Match(note ?? "", @"부위 [^·]*\((\d{6})\)");
    return m.Success ? m.Groups[1].Value : "";
  }

  /// 적힌 값이 묶음 번호 양식(L+종류+yyMMdd…)이면 (종류, 생산일자).
  public static (char Kind, DateTime Date)? ParseBundle(string value)
  {
    // Uppercasing lets a lowercase 'l' prefix through.
    string v = (value ?? "").Trim().ToUpperInvariant();
    if (v.Length != 15 || v[0] != 'L' || !v[1..].All(char.IsAsciiDigit)) return null;
    // An impossible date in those six digits, such as month 13, gives null.
    if (!DateTime.TryParseExact(v[2..8], "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
      return null;
    return (v[1], d);
  }

  /// 숫자와 하이픈만 남긴다
  public static string CleanLicense(string value)
    => new((value ?? "").Trim().Where(c => char.IsAsciiDigit(c) || c == '-').ToArray());

  /// '신고 기한 D-n' 표시
  public static string DueText(DateTime deadline, DateTime today)
  {
    // Counts whole days between the date parts. A deadline three days ahead gives "D-3", and one
    // two days behind gives "2일 지남".
    int d = (deadline.Date - today.Date).Days;
    if (d == 0) return "오늘까지";
    return d > 0 ? $"D-{d}" : $"{-d}일 지남";
  }
}
