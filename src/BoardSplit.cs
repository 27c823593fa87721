using System.Drawing;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// #2514 (v1.36.0) — 재고주문판의 '원산지 나누기'를 나타내는 순수 로직(모듈 레벨).
///
/// 검산대가 품목 이름 끝의 원산지를 '선택 가능 단어'로 보고 그 단어만 골라 새로
/// 떼어, 색이 다른 줄(= '분점줄')로 말해 준다. 이 모듈은 상태가 없고 계산뿐이다.
/// </summary>
internal static class BoardSplit
{
    /// <summary>원산지 낱말에 색을 안 줬을 때 붙는 기본 색. 사용자 결정: 중국산만 빨강.</summary>
    internal static readonly Color SplitColor = Color.FromArgb(220, 38, 38);

    /// <summary>처음대로(되돌리기)에 쓰는 기본표 — 사용자 결정: 중국산만 빨강.</summary>
    internal static readonly Dictionary<string, string> DefaultOriginColors = new()
    {
        ["중국"] = "#DC2626",
    };

    /// <summary>
    /// Settings key for the split pairs read by ReadSplit and written by FormatSplit.
    /// </summary>
    internal const string SplitKey = "label.board.split";
    internal const string OriginColorsKey = "label.board.origin_colors";

    /// <summary>
    /// 원산지 나누기 등록(JSON [[id, 원산지문자열], …])을 읽는다. 한 품목에 여러 원산지가
    /// 나올 수 있으니 '품목+원산지' 쌍 그대로 보관한다.
    /// 깨진 JSON·누락된 값은 조용히 빈 집합으로 처리한다.
    /// </summary>
    internal static HashSet<(string Id, string Origin)> ReadSplit(string raw)
    {
        var set = new HashSet<(string, string)>();
        try
        {
            if (raw.Length > 0)
            {
                // A JSON literal null gives a null list, which the ?? [] below turns into an empty
                // set.
                var pairs = JsonSerializer.Deserialize<List<string[]>>(raw);
                // Only entries of exactly two non-empty strings are kept, and repeated pairs
                // collapse in the set.
                foreach (var p in pairs?.Where(p => p.Length == 2 && p[0].Length > 0 && p[1].Length > 0) ?? [])
                    set.Add((p[0], p[1]));
            }
        }
        catch (JsonException)
        {
        }
        return set;
    }

    /// <summary>저장용 JSON — 정렬해 두면 같은 내용이 늘 같은 글자로 저장된다.</summary>
    internal static string FormatSplit(IEnumerable<(string Id, string Origin)> set)
        => set.Any()
            ? JsonSerializer.Serialize(set.OrderBy(p => p.Id, StringComparer.Ordinal)
                .ThenBy(p => p.Origin, StringComparer.Ordinal).Select(p => new[] { p.Id, p.Origin }).ToList())
            : "";

    /// <summary>원산지 낱말(단어) → 색. 저장값이 비었거나 못 읽으면 기본표(처음대로).</summary>
    internal static Dictionary<string, Color> ReadOriginColors(string raw)
    {
        Dictionary<string, string>? dict = null;
        try
        {
            if (raw.Length > 0) dict = JsonSerializer.Deserialize<Dictionary<string, string>>(raw);
        }
        catch (JsonException)
        {
        }
        // Defaults apply only when nothing was saved or it did not parse. A saved empty object
        // stays empty, so deleting every word sticks.
        dict ??= DefaultOriginColors;
        var map = new Dictionary<string, Color>(StringComparer.Ordinal);
        foreach (var (word, hex) in dict)
        {
            try
            {
                // Keys are trimmed, so two keys differing only in spaces share one entry and the
                // later one wins. A colour FromHtml rejects throws and is skipped.
                if (word.Trim().Length > 0) map[word.Trim()] = ColorTranslator.FromHtml(hex);
            }
            catch (Exception)
            {
                // 잘못 적힌 색 항목 하나는 건너뛴다.
            }
        }
        return map;
    }

    /// <summary>
    /// The ToHtml output here is what ReadOriginColors reads back with FromHtml.
    /// </summary>
    internal static string FormatOriginColors(Dictionary<string, Color> map)
        => JsonSerializer.Serialize(map.ToDictionary(p => p.Key, p => ColorTranslator.ToHtml(p.Value)));

    /// <summary>
    /// 품목 이름의 맨 끝 단어가 색을 줄 원산지면 (앞부분, 원산지 글자, 기준 단어)를,
    /// 아니면 null을 돌려준다. any=true면 색 목록에 없는 원산지 낱말도 돌려준다.
    /// </summary>
    internal static (string Lead, string Origin, string Base)? OriginPart(
        string text, IReadOnlyDictionary<string, Color> colors, bool any = false)
    {
        // Group 1 is everything up to the last whitespace before the final word, and trailing
        // spaces are ignored. "짜장양파 중국산" gives Lead "짜장양파 " and word "중국산". A name with no
        // whitespace never matches.
        var m = Regex.Match(text ?? "", @"^(.*[\s\n])([^\s\n]+)\s*$", RegexOptions.Singleline);
        if (!m.Success) return null;
        var word = m.Groups[2].Value;
        // "중국산" 처럼 '산' 을 붙인 값도 '중국' 과 같은 품목으로 본다(사용자 결정).
        // 색 목록의 낱말이 원산지 낱말 안에 통째로 들어 있으면 그 색(최장 일치).
        var base_ = colors.Keys.FirstOrDefault(k => OriginBase(k) == OriginBase(word))
                    ?? colors.Keys
                        .Where(k => OriginBase(k).Length >= 2 && word.Contains(OriginBase(k), StringComparison.Ordinal))
                        .OrderByDescending(k => OriginBase(k).Length).FirstOrDefault();
        // An exact match after dropping '산' wins first, then the longest key base of two or more
        // letters found inside the word. Base is the colour-list key, not the word.
        if (base_ != null) return (m.Groups[1].Value, word, base_);
        // In any mode an uncoloured word still counts if it looks like an origin word, and it
        // becomes its own Base.
        return any && IsOriginWord(word) ? (m.Groups[1].Value, word, word) : null;
    }

    /// <summary>원산지 낱말에 붙은 '산'을 뗀다(예: 중국산 → 중국). 한 글자는 건드리지 않는다.</summary>
    internal static string OriginBase(string s)
        => s.EndsWith('산') && s.Length > 1 ? s[..^1] : s;

    /// <summary>
    /// Allows 1 to 14 characters, each a Hangul syllable or one of ()·,/, containing two adjacent
    /// syllables or being a single syllable. "미국" passes; "(미)" and "A국" fail.
    /// </summary>
    internal static bool IsOriginWord(string word)
        => Regex.IsMatch(word, @"^[가-힣()·,/]{1,14}$") && Regex.IsMatch(word, @"[가-힣]{2}|^[가-힣]$");

    /// <summary>
    /// 원산지 글자 하나에서 잡히는 낱말들. 전체 단어를 먼저 넣고, 다음에 괄호·쉼표·
    /// 가운뎃점·슬래시로 나눈 두 글자 이상 조각을 겹치지 않게 넣는다.
    /// </summary>
    internal static List<string> OriginWords(string word)
    {
        // The whole word always comes first. "국산(호주)" gives ["국산(호주)", "국산", "호주"].
        var words = new List<string> { word };
        foreach (var p in Regex.Split(word, @"[()·,/]+").Select(p => p.Trim()).Where(p => p.Length >= 2))
            if (!words.Contains(p))
                words.Add(p);
        return words;
    }
}
