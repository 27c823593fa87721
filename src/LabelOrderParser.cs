/*
 * Turns pasted label-order text into per-item quantity totals. Prepare drops everything from the
 * log separator onward and skips store lines. It splits each remaining line into item fragments
 * with SplitItems, reads a name and quantity from each with ParseLine, and resolves the name
 * against the active items through FindMatchesEx. FindMatchesEx tries alias, exact,
 * unit-qualified, containment and similarity matching, stopping at the first stage that finds
 * anything. Classify and FilterPaste reuse the same steps to grade or filter lines, and Options
 * turns an ambiguous entry into labelled choices. The class keeps no mutable state; only readonly
 * tables and compiled regexes are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 송장 산출 입력(라벨 주문) 해석 — 포트 from BaroJangbuPy/label_order.py.
/// 다건/저신뢰 매칭은 실패시키지 않고 Prepare()가 ambiguous 목록으로 되돌려준다.
/// 매칭되는 품목이 없으면 그 이름을 오류로 되돌려준다. 같은 품목의 수량은 합산한다.
/// </summary>
internal static class LabelOrderParser
{
    /// <summary>
    /// Prepare ignores this separator and all text after its first occurrence.
    /// </summary>
    public const string LogSeparator = "==============================";
    /// <summary>
    /// Word-to-count pairs used by Prenormalize; the lookup there compares whole words exactly.
    /// </summary>
    private static readonly (string Word, int N)[] KoreanNumbers =
    {
        ("하나", 1), ("한", 1), ("둘", 2), ("두", 2), ("셋", 3), ("세", 3), ("석", 3),
        ("넷", 4), ("네", 4), ("넉", 4), ("다섯", 5), ("여섯", 6), ("일곱", 7), ("여덟", 8),
        ("아홉", 9), ("열", 10),
    };

    /// <summary>
    /// The alternation is ordered longest first, so a two-syllable word is tried before a
    /// one-syllable one at the same position. The lookbehind stops a match inside a longer Hangul
    /// word, and a unit must follow, optionally after spaces.
    /// </summary>
    private static readonly Regex KoreanQty = new(
        "(?<![가-힣])(" + string.Join("|", KoreanNumbers.Select(k => k.Word).OrderByDescending(w => w.Length))
        + ")\\s*(개|박스|상자|단|봉|팩|근|망|박|키로|kg|ea)",
        RegexOptions.Compiled);

    /// <summary>
    /// Trailing separators, brackets, symbols and whitespace left on a name after the quantity is
    /// cut off.
    /// </summary>
    private const string Trail = @"[:.\-\s;\[\]*@#]+$";

    // ── 품목 약속 ──
    public static string FullName(string name, string origin) =>
        !string.IsNullOrWhiteSpace(origin) ? $"{name}({origin})" : name;

    /// <summary>
    /// Removes number-plus-unit tokens and then every character that is not a word character,
    /// Hangul or a parenthesis, spaces included; "양파 10kg!" becomes "양파". Because of \b, a unit
    /// glued to following Hangul, as in "3박스양파", is kept.
    /// </summary>
    public static string Normalize(string name)
    {
        name = Regex.Replace(name, @"\d*\.?\d+(kg|g|k|G|K|Kg|KG|L|ml|단|박스|개|봉|팩)\b", "",
            RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"[^\w가-힣()]", "");
        return name.Trim();
    }

    private static string StripTrail(string s) => Regex.Replace(s, Trail, "");

    /// <summary>
    /// Turns full-width digits into ASCII, then rewrites a Korean number word plus unit as digits
    /// plus unit; "사과 두 박스" becomes "사과 2박스".
    /// </summary>
    public static string Prenormalize(string line)
    {
        if (line.Any(c => c >= '０' && c <= '９'))
            line = new string(line.Select(c => c >= '０' && c <= '９' ? (char)('0' + (c - '０')) : c).ToArray());
        return KoreanQty.Replace(line, m =>
        {
            // First cannot fail, because group 1 can only hold one of the table's words.
            var (_, num) = KoreanNumbers.First(k => k.Word == m.Groups[1].Value);
            return num + m.Groups[2].Value;
        });
    }

    /// <summary>
    /// Splits on , / ; · or on the space after a number (with optional unit) that is followed by a
    /// name start and is not inside an open parenthesis; "양파 2 대파 3" gives two parts. The split is
    /// all or nothing: the whole prenormalized line comes back if there is only one part, if any
    /// named part finds no item, or if fewer than two parts have names.
    /// </summary>
    public static List<string> SplitItems(string line, IReadOnlyList<LabelItem> active)
    {
        line = Prenormalize(line.Trim());
        var parts = Regex.Split(line, @"\s*[,/;·]\s*|(?<=\d\s*(?:개|박스|상자|단|봉|팩|근|망|ea|EA)?)\s+(?=[가-힣A-Za-z""'“‘(\[])(?![^(]*\))")
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (parts.Count <= 1) return new() { line };
        foreach (var p in parts)
        {
            var n = ParseLine(p).Name;
            if (!string.IsNullOrEmpty(n) && FindMatches(n, active).Count == 0) return new() { line };
        }
        // Parts whose name is empty, such as a bare "3", are dropped.
        var real = parts.Where(x => !string.IsNullOrEmpty(ParseLine(x).Name)).ToList();
        return real.Count > 1 ? real : new() { line };
    }

    /// <summary>
    /// Patterns are tried in order. An empty line or one ending in empty parentheses has no name. A
    /// trailing "(number word)" becomes the quantity, and the word is reattached in parentheses, so
    /// "배추(3망)" gives ("배추(망)", 3). A trailing number with an optional unit comes next. Otherwise
    /// the last digit run is used, so "양파 10kg 2봉지" gives ("양파 10kg", 2). With no digits, the
    /// quantity is null.
    /// </summary>
    public static (string Name, int? Qty) ParseLine(string line)
    {
        line = Prenormalize(line.Trim());
        if (line.Length == 0 || Regex.IsMatch(line, @"\(\s*\)$"))
            return (null, null);
        var m = Regex.Match(line, @"\(\s*(\d+)\s*([a-zA-Z가-힣]*)\s*\)$");
        if (m.Success && int.TryParse(m.Groups[1].Value, out int qp))
        {
            string o = m.Groups[2].Value.Trim();
            string bp = StripTrail(line.Substring(0, m.Index).Trim());
            return (o.Length > 0 ? bp + "(" + o + ")" : bp, qp);
        }
        m = Regex.Match(line, @"(\d+)\s*(?:개|박스|단|봉|팩|근)?\s*$");
        if (m.Success && int.TryParse(m.Groups[1].Value, out int q))
            return (StripTrail(line.Substring(0, m.Index)), q);
        var trail = Regex.Matches(line, @"\d+");
        if (trail.Count > 0)
        {
            var tm = trail[^1];
            // A digit run too large for int leaves the quantity null.
            return (StripTrail(line.Substring(0, tm.Index)), int.TryParse(tm.Value, out int tq) ? tq : (int?)null);
        }
        return (StripTrail(line), null);
    }

    // ── 동음이의 감지 ──
    private static readonly string[][] AntiPairs =
        { new[] { "상추", "부추", "배추", "고추" }, new[] { "대파", "양파", "실파", "쪽파" } };
    /// <summary>
    /// Unlike Normalize, this also drops parentheses.
    /// </summary>
    private static string Clean(string s) => Regex.Replace(s, @"[^\w가-힣]", "");

    /// <summary>
    /// A line is a store line when its cleaned text has at least two characters and it and a
    /// cleaned store name contain one another. If the line has digits, the store name must have
    /// digits too, so an item line with a quantity is not taken for a store.
    /// </summary>
    public static bool IsStoreLine(string line, IReadOnlyList<string> stores)
    {
        string s = line.Trim();
        string c = Clean(s);
        if (c.Length < 2) return false;
        bool hasNum = Regex.IsMatch(s, @"\d+");
        foreach (var st in stores)
        {
            string cs = Clean(st);
            if (cs.Length == 0) continue;
            if ((cs.Contains(c, StringComparison.Ordinal) || c.Contains(cs, StringComparison.Ordinal))
                && (!hasNum || Regex.IsMatch(st, @"\d+")))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Scans lines in order and, for each line, stores in order. Lines shorter than two characters
    /// or with any digit are skipped, and raw trimmed text is compared. Returns the first store
    /// found, or null.
    /// </summary>
    public static string DetectStore(string text, IReadOnlyList<string> stores)
    {
        foreach (var raw in text.Split('\n'))
        {
            string c = raw.Trim();
            if (c.Length < 2 || Regex.IsMatch(c, @"\d")) continue;
            foreach (var st in stores)
                if (st.Length > 0 && (st.Contains(c, StringComparison.Ordinal) || c.Contains(st, StringComparison.Ordinal)))
                    return st;
        }
        return null;
    }

    /// <summary>
    /// True when a holds one word of a look-alike group and b holds a different word of the same
    /// group; ("상추", "부추무침") is forbidden. The containment, unit and similarity stages use this so
    /// near-identical vegetable names never match each other.
    /// </summary>
    internal static bool IsForbidden(string a, string b)
    {
        foreach (var pair in AntiPairs)
            foreach (string x in pair)
                if (a.Contains(x, StringComparison.Ordinal))
                    foreach (string y in pair)
                        if (y != x && b.Contains(y, StringComparison.Ordinal)) return true;
        return false;
    }

    // ── 표준 학습 모델 매칭 ──
    // useUnit = Python _find_category_matches_only의 unit_searched 가드. 단위 분해 후 재귀 호출은 false.
    public static List<LabelItem> FindMatches(string rawName, IReadOnlyList<LabelItem> active)
        => FindMatchesEx(rawName, active).Matches;

    /// <summary>"이름+[_(]단위끝" → (본이름, 단위class). 단위 없는/본이름 2자 미만이면 null. class: 박스|낱개|그대로.</summary>
    internal static (string Base, string Unit)? SplitUnit(string raw)
    {
        // Spaces are removed first. Because the base is lazy, the unit is the trailing unit word;
        // "배추(망)" gives base "배추(" trimmed to "배추", unit "망".
        var m = UnitTail.Match(raw.Trim().Replace(" ", ""));
        if (!m.Success) return null;
        string baseName = m.Groups["base"].Value.TrimEnd('(', '_', '-');
        string u = m.Groups["unit"].Value.ToLowerInvariant();
        // After lower-casing, "BOX" and "상자" map to 박스 and "EA" and "낱" map to 낱개; 망 and 낱개 pass
        // through.
        string unit = u is "상자" or "box" ? "박스" : u is "낱" or "ea" ? "낱개" : u;
        // A base shorter than two characters, as in "파박스", is rejected.
        if (baseName.Length < 2) return null;
        return (baseName, unit);
    }

    private static string UnitText(LabelItem i) => (i.Alias + i.Name + i.Spec).Replace(" ", "");

    /// <summary>
    /// For 박스, keeps items mentioning 박스 or 상자. If there are none, it falls back to items with a kg
    /// weight in spec or name that are not piece units. For 낱개 it keeps piece units, and any other
    /// unit is matched as plain text. An empty list means the unit found nothing.
    /// </summary>
    internal static List<LabelItem> FilterUnit(IEnumerable<LabelItem> candidates, string unit)
    {
        var list = candidates.ToList();
        switch (unit)
        {
            case "박스":
                var box = list.Where(i => UnitText(i).Contains("박스", StringComparison.Ordinal)
                                       || UnitText(i).Contains("상자", StringComparison.Ordinal)).ToList();
                return box.Count > 0 ? box
                    : list.Where(i => Regex.IsMatch(i.Spec + i.Name, @"\d+(\.\d+)?\s*(kg|KG|Kg|k|K)")
                                   && !IsPieceUnit(UnitText(i))).ToList();
            case "낱개":
                return list.Where(i => IsPieceUnit(UnitText(i))).ToList();
            default:
                return list.Where(i => UnitText(i).Contains(unit, StringComparison.Ordinal)).ToList();
        }
    }

    /// <summary>
    /// Each stage returns as soon as it has hits: alias and exact stages and the unit stage give
    /// Exact, containment gives Partial, similarity gives FuzzyClose or Fuzzy, and no hit gives
    /// None. The recursive call passes useUnit false so a base is never split twice.
    /// </summary>
    public static (List<LabelItem> Matches, LabelMatchKind Kind) FindMatchesEx(string rawName, IReadOnlyList<LabelItem> active, bool useUnit = true)
    {
        // ── 0. 별칭 정확 일치 ──
        string aliasKey = rawName.Trim().Replace(" ", "");
        // Aliases are compared with spaces removed, against the input before typo correction.
        var aliasHit = active.Where(i => (i.Alias ?? "").Length > 0 && i.Alias.Replace(" ", "") == aliasKey).ToList();
        if (aliasHit.Count > 0) return (aliasHit, LabelMatchKind.Exact);

        // ── 1. 정확 일치 (공백무시 → 괄호무시 → 정규화) ──
        string c = rawName.Replace("배차", "배추").Replace("양피", "양파");   // 오타 보정
        string rawStripped = c.Trim().Replace(" ", "");
        var matches = active.Where(i => i.Name.Replace(" ", "") == rawStripped).ToList();
        if (matches.Count > 0) return (matches, LabelMatchKind.Exact);

        // Typed "양파(국산)" matches an item named "양파국산".
        string rawNoParen = rawStripped.Replace("(", "").Replace(")", "");
        matches = active.Where(i => i.Name.Replace(" ", "").Replace("(", "").Replace(")", "") == rawNoParen).ToList();
        if (matches.Count > 0) return (matches, LabelMatchKind.Exact);

        string cleanName = Normalize(c);
        // Returning here matters: an empty cleaned name would be contained in every item name in
        // the containment stage.
        if (cleanName.Length == 0) return (new(), LabelMatchKind.None);

        string rawNoSpace = Regex.Replace(c, @"[^\w가-힣()]", "");
        // Matches typed "양파 (국산)" against an item whose name plus origin gives "양파(국산)".
        matches = active.Where(i => Regex.Replace(i.FullName, @"[^\w가-힣()]", "") == rawNoSpace).ToList();
        if (matches.Count > 0) return (matches, LabelMatchKind.Exact);

        matches = active.Where(i => Normalize(i.FullName) == cleanName).ToList();
        if (matches.Count > 0) return (matches, LabelMatchKind.Exact);

        // Resolves the base without its unit, then narrows by unit. A Fuzzy base result is
        // discarded so a guess is never promoted to Exact. If filtering the base hits leaves
        // nothing, every item whose normalized name plus alias contains the base, and is not
        // forbidden, is filtered instead.
        if (useUnit)
        {
            var su = SplitUnit(c);
            if (su is { } s)
            {
                var (inner, invKind) = FindMatchesEx(s.Base, active, useUnit: false);
                var unitHits = invKind == LabelMatchKind.Fuzzy ? new List<LabelItem>() : FilterUnit(inner, s.Unit);
                if (unitHits.Count == 0 && invKind != LabelMatchKind.Fuzzy)
                    unitHits = FilterUnit(active.Where(i => (Normalize(i.Name) + Normalize(i.Alias ?? ""))
                                        .Contains(Normalize(s.Base), StringComparison.Ordinal)
                                        && !IsForbidden(Normalize(s.Base), Normalize(i.Name))), s.Unit);
                if (unitHits.Count > 0) return (unitHits, LabelMatchKind.Exact);
            }
        }

        // ── 2. 포함 찾기 ──
        matches = active.Where(i =>
        {
            string n = Normalize(i.Name);
            // An item hits when its normalized name contains the typed name, parentheses kept;
            // typed "양파" finds "양파(국산)".
            return n.Contains(cleanName, StringComparison.Ordinal) && !IsForbidden(cleanName, n);
        }).ToList();
        if (matches.Count > 0) return (matches, LabelMatchKind.Partial);

        // ── 3. 오타 감지 (difflib 포트) ──
        var names = active.Select(i => Normalize(i.Name)).ToList();
        // Shorter names get a lower cutoff. Ratio("부추", "상추") is 2·1/4 = 0.5, which passes for two
        // characters, and IsForbidden then removes it.
        double cutoff = cleanName.Length <= 2 ? 0.5 : 0.6;
        var valid = CloseMatches(cleanName, names, 3, cutoff).Where(m => !IsForbidden(cleanName, m)).ToHashSet(StringComparer.Ordinal);
        if (valid.Count == 0) return (new(), LabelMatchKind.None);
        // The up-to-three close names can map to more items when names repeat.
        var typoHits = active.Where(i => valid.Contains(Normalize(i.Name))).ToList();
        // FuzzyClose when each hit's name, without parentheses, is contained in the typed name.
        // Typed "양파즙" against "양파" has ratio 2·2/5 = 0.8, and "양파즙" contains "양파". Prepare accepts
        // a single FuzzyClose hit outright.
        bool closeLen = typoHits.All(i => StripParens(cleanName).Contains(StripParens(Normalize(i.Name)), StringComparison.Ordinal));
        return (typoHits, closeLen ? LabelMatchKind.FuzzyClose : LabelMatchKind.Fuzzy);
    }

    internal static string Family(string name)
    {
        // Drops one trailing unit word; if fewer than two characters remain, as for "망", the whole
        // normalized name is returned.
        string s = Normalize(name);
        s = Regex.Replace(s, "(박스|상자|낱개|낱|망|개)$", "");
        return s.Length < 2 ? Normalize(name) : s;
    }

    /// <summary>difflib SequenceMatcher(isjunk=None) 비율 기반 get_close_matches 포트.</summary>
    internal static List<string> CloseMatches(string word, IEnumerable<string> possibilities, int n, double cutoff)
    {
        var scored = new List<(double Score, string S)>();
        foreach (var s in possibilities)
        {
            double r = Ratio(s, word);
            if (r >= cutoff) scored.Add((r, s));
        }
        // Highest score first; equal scores are ordered by descending ordinal string so the result
        // is deterministic.
        return scored.OrderByDescending(s => s.Score).ThenByDescending(s => s.S, StringComparer.Ordinal)
                     .Take(n).Select(s => s.S).ToList();
    }

    /// <summary>
    /// Returns 2·M/T, where M is the number of characters in matching blocks and T is the total
    /// length. The longest common block is taken, then the parts left and right of it are searched
    /// in the same way. An explicit stack replaces recursion; the sum does not depend on pop order.
    /// Two empty strings give 1.0.
    /// </summary>
    internal static double Ratio(string a, string b)
    {
        int length = a.Length + b.Length;
        if (length == 0) return 1.0;
        // Positions of each character of b, in ascending order, which LongestMatch relies on to
        // stop early.
        var b2j = new Dictionary<char, List<int>>();   // isjunk=None → junk 없음
        for (int i = 0; i < b.Length; i++)
        {
            if (!b2j.TryGetValue(b[i], out var l)) b2j[b[i]] = l = new List<int>();
            l.Add(i);
        }
        int matches = 0;
        var stack = new Stack<(int, int, int, int)>();
        stack.Push((0, a.Length, 0, b.Length));
        while (stack.Count > 0)
        {
            var (alo, ahi, blo, bhi) = stack.Pop();
            var (i, j, k) = LongestMatch(a, b2j, alo, ahi, blo, bhi);
            if (k == 0) continue;
            matches += k;
            // Only sides that are non-empty in both strings are searched.
            if (alo < i && blo < j) stack.Push((alo, i, blo, j));
            if (i + k < ahi && j + k < bhi) stack.Push((i + k, ahi, j + k, bhi));
        }
        return 2.0 * matches / length;
    }

    /// <summary>
    /// Row-by-row dynamic programming over a: j2len[j] is the length of the common run ending at
    /// a[i] and b[j], extended from the previous row's j-1. A strict &gt; keeps the earliest block
    /// on ties. With no common character, it returns size 0 at (alo, blo).
    /// </summary>
    private static (int I, int J, int K) LongestMatch(string a, Dictionary<char, List<int>> b2j, int alo, int ahi, int blo, int bhi)
    {
        int besti = alo, bestj = blo, bestsize = 0;
        var j2lenPrev = new Dictionary<int, int>();
        for (int i = alo; i < ahi; i++)
        {
            var j2len = new Dictionary<int, int>();
            if (b2j.TryGetValue(a[i], out var idxs))
            {
                foreach (int j in idxs)
                {
                    if (j < blo) continue;
                    // Positions are ascending, so nothing further can fall inside the window.
                    if (j >= bhi) break;
                    int k = (j2lenPrev.TryGetValue(j - 1, out int kp) ? kp : 0) + 1;
                    j2len[j] = k;
                    if (k > bestsize) { besti = i - k + 1; bestj = j - k + 1; bestsize = k; }
                }
            }
            // Only the previous row is needed to extend runs.
            j2lenPrev = j2len;
        }
        return (besti, bestj, bestsize);
    }

    // ── 줄 분류 ──
    public static LabelLineKind Classify(string line, IReadOnlyList<string> stores, IReadOnlyList<LabelItem> active)
    {
        string s = line.Trim();
        if (s.Length == 0) return LabelLineKind.Blank;
        // Store lines are checked before item parsing, so a store name is never graded as an
        // error.
        if (IsStoreLine(s, stores)) return LabelLineKind.Store;
        var items = SplitItems(s, active);
        if (items.Count > 1)
        {
            // Each fragment is graded on its own; any Error makes the line Error, otherwise any
            // Typo makes it Typo.
            var kinds = items.Select(x => Classify(x, stores, active)).ToList();
            if (kinds.Contains(LabelLineKind.Error)) return LabelLineKind.Error;
            return kinds.Contains(LabelLineKind.Typo) ? LabelLineKind.Typo : LabelLineKind.Valid;
        }
        string name = ParseLine(s).Name;
        // A line with no name, such as a bare number or "()", is an Error.
        if (string.IsNullOrEmpty(name)) return LabelLineKind.Error;
        var (matches, mk) = FindMatchesEx(name, active);
        if (matches.Count == 0) return LabelLineKind.Error;
        if (mk == LabelMatchKind.Exact) return LabelLineKind.Valid;
        // For Partial or fuzzy results, the line is still Valid if the uncorrected typed name
        // equals some candidate's name. This is checked ignoring spaces, ignoring parentheses, or
        // after normalizing the bare name or name plus origin.
        string rs = name.Trim().Replace(" ", ""), rsNoParen = rs.Replace("(", "").Replace(")", ""), nr = Normalize(name);
        bool asTyped = matches.Any(m => { string mn = m.Name.Replace(" ", ""); return mn == rs || mn.Replace("(", "").Replace(")", "") == rsNoParen || Normalize(m.Name) == nr || Normalize(m.FullName) == nr; });
        return asTyped ? LabelLineKind.Valid : LabelLineKind.Typo;
    }

    // ── 붙여넣기 1차 필터: 품목/매장 줄만 통과, 나머지=무시(설명/머리/운송메모 등) ──
    public static (List<string> Kept, List<string> Ignored) FilterPaste(
        string text, IReadOnlyList<string> stores, IReadOnlyList<LabelItem> active)
    {
        var kept = new List<string>();
        var ignored = new List<string>();
        // A line is kept if it is a store line, its parsed name matches an item, or it splits into
        // several items; the kept and ignored lines keep their input order.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            string name = ParseLine(line).Name;
            bool item = IsStoreLine(line, stores)
                || (!string.IsNullOrEmpty(name) && FindMatches(name, active).Count > 0)
                || SplitItems(line, active).Count > 1;
            (item ? kept : ignored).Add(line);
        }
        return (kept, ignored);
    }

    public static LabelParseResult Prepare(string text, IReadOnlyList<string> stores, IReadOnlyList<LabelItem> active)
    {
        // raw 입력 방어 — 로그 구분선 이하(전날 잔류 로그) 무시
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var ambMap = new Dictionary<string, LabelAmbiguous>(StringComparer.Ordinal);
        // The separator is searched after carriage returns are removed, the same text the
        // substring is taken from.
        int logAt = text.Replace("\r", "").IndexOf(LogSeparator, StringComparison.Ordinal);
        string orders = logAt < 0 ? text.Replace("\r", "") : text.Replace("\r", "").Substring(0, logAt);
        foreach (var raw in orders.Trim().Split('\n'))
        {
            string line = raw.Trim();
            // Store lines are skipped and recorded nowhere.
            if (line.Length == 0 || IsStoreLine(line, stores)) continue;
            foreach (var itemStr in SplitItems(line, active))
            {
                var (rawName, qty) = ParseLine(itemStr);
                if (string.IsNullOrEmpty(rawName)) continue;
                // A fragment without a number counts as one.
                int q = qty ?? 1;
                var (matches, kind) = FindMatchesEx(rawName, active);
                if (matches.Count == 0)
                    return new LabelParseResult(counts, ambMap.Values.ToList(), rawName);

                // A single Exact, Partial or FuzzyClose hit is counted directly. A single Fuzzy
                // hit still goes to the ambiguous list.
                if (matches.Count == 1 && kind != LabelMatchKind.Fuzzy)
                {
                    string fn = matches[0].FullName;
                    // Totals are keyed by full name, so different spellings that resolve to one
                    // item add up.
                    counts[fn] = counts.TryGetValue(fn, out int cur) ? cur + q : q;
                }
                else
                {
                    string key = rawName.Trim().Replace(" ", "");
                    // Keyed by the raw name without spaces, so "양 파 2" and "양파 3" merge into
                    // quantity 5. The merged entry keeps the first entry's candidates and Fuzzy
                    // flag.
                    ambMap[key] = ambMap.TryGetValue(key, out var prev)
                        ? prev with { Qty = prev.Qty + q }
                        : new LabelAmbiguous(key, rawName, q, matches,
                                             Fuzzy: kind == LabelMatchKind.Fuzzy);
                }
            }
        }
        return new LabelParseResult(counts, ambMap.Values.ToList(), null);
    }

    /// <summary>매칭 정밀도 점수(낮을수록 정밀) — Options 동점자 정렬용.</summary>
    public static int MatchScore(LabelItem item, string display)
    {
        string n = item.Name.Replace(" ", "");
        string d = display.Replace(" ", "");
        // Ranks 0 through 6: exact, equal without parentheses, name starts with display, display
        // starts with name, name contains display, display contains name, unrelated. Name "양파(국산)"
        // against "양파" scores 2.
        if (n == d) return 0;
        if (n.Replace("(", "").Replace(")", "") == d.Replace("(", "").Replace(")", "")) return 1;
        if (n.StartsWith(d, StringComparison.Ordinal)) return 2;
        if (d.StartsWith(n, StringComparison.Ordinal)) return 3;
        if (n.Contains(d, StringComparison.Ordinal)) return 4;
        return d.Contains(n, StringComparison.Ordinal) ? 5 : 6;
    }

    /// <summary> 모호 후보 목록 → (표시문자열, 품목) 쌍.
    /// 기본 표시는 원산지(입력과 품명이 다르면 "품명(원산지)"), 같은 표시가 겹치면 번호(*2, *3)를 붙여 구분.
    /// 후보끼리 원산지가 겹치면 별칭이 있는 항목은 별칭으로 표시하고, 별칭이 없는 항목은 기본 표시를 쓴다.</summary>
    public static List<(string Display, LabelItem Item)> Options(LabelAmbiguous amb)
    {
        string orig = amb.OriginalName.Replace(" ", "");
        var opts = new List<(string, LabelItem)>();
        var used = new HashSet<string>(StringComparer.Ordinal);
        // True when two candidates share a trimmed origin, including two empty ones, so origin
        // alone cannot tell them apart.
        bool dupName = amb.Matches.Select(m => m.Origin.Trim()).Distinct(StringComparer.Ordinal).Count() < amb.Matches.Count;
        // OrderBy is stable, so equal scores keep the candidates' order.
        foreach (var m in amb.Matches.OrderBy(m => MatchScore(m, amb.OriginalName)))
        {
            if (dupName && (m.Alias ?? "").Trim().Length > 0)
            {
                string alias = m.Alias.Trim();
                int n = 2;
                // Repeated labels get " *2", " *3" and so on; two aliases "특" become "특" and "특
                // *2".
                while (!used.Add(alias)) { alias = $"{m.Alias.Trim()} *{n}"; n++; }
                opts.Add((alias, m));
                continue;
            }
            string origin = string.IsNullOrWhiteSpace(m.Origin) ? "기본" : m.Origin;
            string nm = m.Name.Replace(" ", "");
            // When the item name equals the typed name, ignoring spaces and parentheses, only the
            // origin (or 기본) is shown. Otherwise it shows "name(origin)", or just the name when
            // there is no origin.
            string basic = nm == orig || nm.Replace("(", "").Replace(")", "") == orig.Replace("(", "").Replace(")", "")
                ? origin : (origin == "기본" ? m.Name : $"{m.Name}({origin})");
            string display = basic;
            int i = 2;
            while (!used.Add(display)) { display = $"{basic} *{i}"; i++; }
            opts.Add((display, m));
        }
        return opts;
    }

    /// <summary>
    /// Counts as a piece unit if it has 낱, ends with 개, or has digits followed by 개; "사과10개입"
    /// qualifies.
    /// </summary>
    internal static bool IsPieceUnit(string t) => t.Contains("낱", StringComparison.Ordinal)
                                       || t.EndsWith("개", StringComparison.Ordinal)
                                       || Regex.IsMatch(t, @"\d+개");
    internal static string StripParens(string s) => s.Replace("(", "").Replace(")", "");
    /// <summary>
    /// Case variants are listed because no ignore-case option is set; the unit may sit in
    /// parentheses at the very end.
    /// </summary>
    private static readonly Regex UnitTail = new(
        @"^(?<base>.+?)\(?(?<unit>박스|상자|낱개|낱|망|box|BOX|ea|EA)\)?$", RegexOptions.Compiled);
}
