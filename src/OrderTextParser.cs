/*
 * Turns pasted free-form order text into Item records carrying a name, quantity, spec, unit and
 * weight unit. Parse normalizes the text, folds full-width characters line by line, drops header
 * and link lines, and splits lines that hold several name-quantity tokens. It returns nothing if
 * two or more lines look like prices. Each remaining line goes first through the
 * parenthesized-quantity patterns, then the greeting and no-quantity filters, then
 * SplitProductSpecEx, whose patterns run from most to least specific. Every pattern that embeds
 * Units is built once from it, so editing Units changes all of them.
 */
#nullable enable
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

internal static class OrderTextParser
{
    /// <summary>
    /// Regex alternation tries these in order, so multi-letter forms are listed before their
    /// one-letter prefixes ("kg" before "k" and "g").
    /// </summary>
    private const string Units =
        "박스|상자|봉지|묶음|다발|포기|자루|키로|킬로|마리|송이|덩이|가마|kg|KG|Kg|k|K|근|단|속|개|봉|팩|병|캔|통|판|접|망|줄|알|뿌리|쪽|장|매|손|모|짝|EA|ea|Ea|BOX|Box|box|PACK|Pack|pack|pk|PK|g|袋";

    public static List<Item> Parse(string text)
    {
        var outList = new List<Item>();
        // Null or whitespace input yields an empty list.
        if (string.IsNullOrWhiteSpace(text))
        {
            return outList;
        }

        text = PastedTextPrep.Normalize(text);
        var raw = text.Replace("\r", string.Empty).Split('\n');
        // Filtering happens before splitting, so pieces produced by SplitMultiItems are not
        // checked against MetaRe or LinkOrPinRe again.
        var lines = raw.Select(l => NormalizeLine(l).Trim())
            .Where(l => l.Length > 0 && !MetaRe.IsMatch(l) && !LinkOrPinRe.IsMatch(l))
            .SelectMany(SplitMultiItems)
            .ToList();
        if (lines.Count == 0)
        {
            return outList;
        }

        var priceHits = lines.Count(l => PriceRe.IsMatch(l));
        // Two or more price-like lines reject the whole text, even if it also has valid item
        // lines.
        if (priceHits >= 2)
        {
            return outList;
        }

        foreach (var line in lines)
        {
            // Skips lines such as "사과 ()" that end in empty parentheses with no digits after them.
            if (EmptyParenEnd.IsMatch(line))
            {
                continue;
            }

            var m = NameParenLast.Match(line);
            // Only names that themselves contain '(' are handled here. For "배(대)(3)" the lazy name
            // grows to "배(대)" and the quantity is 3.
            if (m.Success && m.Groups["name"].Value.Contains('('))
            {
                var nm = m.Groups["name"].Value.Trim();
                // NameCore strips brackets, digits, spaces and punctuation, so the name must keep
                // at least one other character. A rejected line still hits the continue and is not
                // retried.
                if (NameCore.Replace(nm, string.Empty).Length > 0 && TryDec(m.Groups["qty"].Value, out var v) && v > 0m)
                {
                    outList.Add(new Item(nm, v, string.Empty, string.Empty));
                }

                continue;
            }

            // For "사과 (3박스) 빨리" this gives name "사과" and quantity 3. Any text after the number
            // inside the parentheses, or after them, is dropped.
            var closed = NameParenClosed.Match(line);
            if (closed.Success)
            {
                var nm = closed.Groups["name"].Value.Trim();
                var qt = closed.Groups["qty"].Value.Trim();
                if (nm.Length > 0 && qt.Length > 0 && NameCore.Replace(nm, string.Empty).Length > 0 &&
                    TryDec(qt, out var v) && v > 0m)
                {
                    outList.Add(new Item(nm, v, string.Empty, string.Empty));
                }

                continue;
            }

            // Covers "사과 (3", where the closing parenthesis is missing. The qty group is optional,
            // so "사과 (" matches but is rejected by the qt.Length check.
            var un = NameParenUnclosed.Match(line);
            if (un.Success)
            {
                var nm = un.Groups["name"].Value.Trim();
                var qt = un.Groups["qty"].Value.Trim();
                if (nm.Length > 0 && qt.Length > 0 && NameCore.Replace(nm, string.Empty).Length > 0 &&
                    TryDec(qt, out var v) && v > 0m)
                {
                    outList.Add(new Item(nm, v, string.Empty, string.Empty));
                }

                continue;
            }

            if (IsGreetingSkip(line))
            {
                continue;
            }

            if (NoQty.IsMatch(line))
            {
                continue;
            }

            // Unmatched text comes back with quantity 1, so any surviving free-text line becomes
            // an item named by the whole line.
            var (n2, s2, q2, u2, w2) = SplitProductSpecEx(line);
            if (n2.Length > 0 && q2 > 0m)
            {
                // The tuple order (name, spec, qty, unit, weight) differs from Item's constructor
                // order, so the fields are reordered here.
                outList.Add(new Item(n2, q2, s2, u2, w2));
            }
        }

        return outList;
    }

    /// <summary>
    /// Lines with '(' are never split because the parenthesis patterns need them whole. For "사과3박스
    /// 배2" this yields "사과3박스" and "배2".
    /// </summary>
    private static IEnumerable<string> SplitMultiItems(string line)
    {
        if (line.Contains('(') || !MultiLine.IsMatch(line))
        {
            yield return line;
            yield break;
        }

        var parts = MultiToken.Matches(line).Select(m => m.Value.Trim()).Where(x => x.Length > 0).ToList();
        if (parts.Count < 2)
        {
            yield return line;
            yield break;
        }

        foreach (var p in parts)
        {
            yield return p;
        }
    }

    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so each case variant is listed separately.
    /// </summary>
    private static readonly HashSet<string> WeightUnits = new(StringComparer.Ordinal)
    {
        "키로", "킬로", "kg", "KG", "Kg", "k", "K", "g", "근",
    };

    private static bool IsGreetingSkip(string line)
    {
        var lower = line.ToLowerInvariant();
        return Greetings.Any(lower.Contains) && !DigitRe.IsMatch(line);
    }

    public static (string Name, string Spec, decimal Qty, string Unit) SplitProductSpec(string raw)
    {
        var (n, s, q, u, _) = SplitProductSpecEx(raw);
        return (n, s, q, u);
    }

    /// <summary>
    /// Clears the unit and sets Weight instead. 500 g becomes 0.5 with Weight "kg", 근 stays 근, and
    /// every other weight unit is reported as kg unchanged.
    /// </summary>
    private static (string Name, string Spec, decimal Qty, string Unit, string Weight) AsWeight(
        string name,
        decimal val,
        string unit)
    {
        if (unit == "g")
        {
            // Rounds to three decimals: 1234 g gives 1.234.
            return (name, string.Empty, Math.Round(val / 1000m, 3), string.Empty, "kg");
        }

        if (unit == "근")
        {
            return (name, string.Empty, val, string.Empty, "근");
        }

        return (name, string.Empty, val, string.Empty, "kg");
    }

    internal static (string Name, string Spec, decimal Qty, string Unit, string Weight) SplitProductSpecEx(string raw)
    {
        // Null is treated as empty, and empty input returns quantity 1.
        var t = (raw ?? string.Empty).Trim();
        if (t.Length == 0)
        {
            return (t, string.Empty, 1m, string.Empty, string.Empty);
        }

        // Turns "사과:3" or "사과-2박스" into "사과 3" and "사과 2박스", because the patterns below need
        // whitespace before the number. A decimal like "1.5" is untouched because a digit precedes
        // the dot.
        t = SepNorm.Replace(t, "$1 $2");

        // "사과 2kg x 3박스" gives quantity 3 and unit 박스. The leading 2kg in groups 2 and 3 is
        // discarded.
        var m = PatMult.Match(t);
        if (m.Success)
        {
            var name = m.Groups[1].Value.Trim();
            var o = m.Groups[4].Value;
            var pkg = m.Groups[5].Value;
            return (name, string.Empty, ParseDec(o), pkg, string.Empty);
        }

        // Whichever of the two number-unit pairs carries a weight unit is skipped. "사과 5kg 2박스"
        // and "사과 2박스 5kg" both give 2 박스. When neither pair is a weight, the second pair wins.
        m = PatWeightQty.Match(t);
        if (m.Success)
        {
            var name = m.Groups[1].Value.Trim();
            var u1 = m.Groups[3].Value;
            var u2 = m.Groups[5].Value;
            if (WeightUnits.Contains(u1))
            {
                return (name, string.Empty, ParseDec(m.Groups[4].Value), u2, string.Empty);
            }

            if (WeightUnits.Contains(u2))
            {
                return (name, string.Empty, ParseDec(m.Groups[2].Value), u1, string.Empty);
            }

            return (name, string.Empty, ParseDec(m.Groups[4].Value), u2, string.Empty);
        }

        m = PatSingle.Match(t);
        if (m.Success)
        {
            // The TrimEnd catches "사과x 3", where the x lands at the end of the lazy name instead
            // of before the number.
            var nm = m.Groups[1].Value.Trim().TrimEnd('x', 'X', '×').Trim();
            var u = m.Groups[3].Value;
            var v = ParseDec(m.Groups[2].Value);
            if (!WeightUnits.Contains(u))
            {
                return (nm, string.Empty, v, u, string.Empty);
            }

            return AsWeight(nm, v, u);
        }

        // Handles a Hangul name with the number attached: "사과3개" gives 3 개, and "배500g" goes
        // through AsWeight to 0.5 kg.
        m = PatAttached.Match(t);
        if (m.Success)
        {
            var nm = m.Groups[1].Value.Trim();
            var u = m.Groups[3].Value;
            var v = ParseDec(m.Groups[2].Value);
            if (!WeightUnits.Contains(u))
            {
                return (nm, string.Empty, v, u, string.Empty);
            }

            return AsWeight(nm, v, u);
        }

        return (t, string.Empty, 1m, string.Empty, string.Empty);
    }

    private static string NormalizeLine(string line)
    {
        var sb = new StringBuilder(line.Length);
        foreach (var ch in line)
        {
            sb.Append(ch switch
            {
                >= '\uFF10' and <= '\uFF19' => (char)('0' + (ch - '\uFF10')),
                '（' => '(',
                '）' => ')',
                '\u3000' => ' ',
                '．' => '.',
                '，' => ',',
                '＊' => '*',
                _ => ch,
            });
        }

        return sb.ToString();
    }

    private static bool TryDec(string s, out decimal v) =>
        decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// A parse failure yields 0, which Parse's q2 &gt; 0 check then discards.
    /// </summary>
    private static decimal ParseDec(string s) => TryDec(s, out var v) ? v : 0m;

    /// <summary>
    /// Weight is non-empty only on results that went through AsWeight.
    /// </summary>
    internal sealed record Item(string Name, decimal Qty, string Spec, string Unit, string Weight = "");

    private static readonly string[] Greetings =
    [
        "주문", "배달", "감사", "안녕", "합계", "총", "연락", "전화",
    ];

    private static readonly Regex MetaRe = new(
        @"^\s*(=+\s*주문\s*내역|매출처\s*[:：]|매입처\s*[:：]|거래처\s*[:：]|날짜\s*[:：]|일자\s*[:：]|거래일\s*[:：]|합\s*계\s*[:：]|총\s*합계\s*[:：]|공급가액\s*[:：]|부가세\s*[:：]|===+\s*$|.*님의\s*메시지|주문서\s*$|수신\s*[:：]|발신\s*[:：])",
        RegexOptions.Compiled);

    private static readonly Regex LinkOrPinRe = new(
        @"https?://|s\.orderlink\.example|확인\s*번호|^\s*[※■▼]|^\s*📝",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex PriceRe = new(
        @"[\d,]+원|합\s*계|부가세|VAT", RegexOptions.Compiled);

    private static readonly Regex DigitRe = new(@"\d", RegexOptions.Compiled);

    private static readonly Regex EmptyParenEnd = new(@"\(\s*\)\s*[^\d()]*$", RegexOptions.Compiled);

    private static readonly Regex NameParenClosed = new(
        @"^\s*(?<name>.+?)\s*\(\s*(?<qty>\d+(?:\.\d+)?)\s*[^)]*\)\s*.*$", RegexOptions.Compiled);

    private static readonly Regex NameParenLast = new(@"^\s*(?<name>.+?\S)\s*\(\s*(?<qty>\d+(?:\.\d+)?)\s*\)\s*$", RegexOptions.Compiled);
    private static readonly Regex NameParenUnclosed = new(@"^\s*(?<name>.+?)\s*\(\s*(?<qty>\d+(?:\.\d+)?)?\s*[^()]*$", RegexOptions.Compiled);
    private static readonly Regex NoQty = new(@"^([가-힣a-zA-Z\[\]]+)\s*(\(\s*\))?\s*$", RegexOptions.Compiled);
    private static readonly Regex NameCore = new(@"[\(\)\s0-9.,\-]+", RegexOptions.Compiled);
    private static readonly Regex SepNorm = new(@"([^\d\s])\s*[.:;,\-]\s*(\d)", RegexOptions.Compiled);

    private static readonly Regex PatMult = new(
        @"^(.+?)\s+(\d+(?:\.\d+)?)\s*(" + Units + @")\s*[*×xX]\s*(\d+(?:\.\d+)?)\s*(" + Units + @")?\s*$",
        RegexOptions.Compiled);

    private static readonly Regex PatWeightQty = new(
        @"^(.+?)\s+(\d+(?:\.\d+)?)\s*(" + Units + @")\s+(\d+(?:\.\d+)?)\s*(" + Units + @")?\s*$",
        RegexOptions.Compiled);

    private static readonly Regex PatSingle = new(
        @"^(.+?)\s+[xX×]?\s*(\d+(?:\.\d+)?)\s*(" + Units + @")?\s*$",
        RegexOptions.Compiled);

    private static readonly Regex PatAttached = new(
        @"^([가-힣]+)(\d+(?:\.\d+)?)\s*(" + Units + @")?\s*$",
        RegexOptions.Compiled);

    private static readonly Regex MultiToken = new(
        @"[가-힣][가-힣A-Za-z]*\s*\d+(?:\.\d+)?\s*(?:" + Units + @")?",
        RegexOptions.Compiled);

    private static readonly Regex MultiLine = new(
        @"^[가-힣][가-힣A-Za-z]*\s*\d+(?:\.\d+)?\s*(?:" + Units + @")?(?:\s+[가-힣][가-힣A-Za-z]*\s*\d+(?:\.\d+)?\s*(?:" + Units + @")?)+$",
        RegexOptions.Compiled);
}
