using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// Paste-hygiene passes for order text copied from chat messages or scanned flyers.
/// Strip removes chat timestamps and headers. Unmerge re-cuts a flyer whose line breaks were
/// lost, so that each item gets its own line. Normalize runs both repair passes and then
/// cleans each line: it drops headings, list markers and check marks.
/// </summary>
internal static class PastedTextPrep
{
    // ============ UNMERGE — re-cut a newline-collapsed flyer ============

    /// <summary>
    /// Turns explicit item separators into line breaks. It then splits each line into items
    /// wherever a line holds enough item boundaries.
    /// </summary>
    public static string Unmerge(string text)
    {
        if (ItemSeparator.IsMatch(text ?? ""))
            text = ItemSeparator.Replace(text ?? "", "\n");

        var lines = (text ?? "").Replace("\r", "").Split('\n')
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        // All-blank input is returned unchanged, whitespace included.
        if (lines.Count == 0) return text ?? "";

        // A line is only cut when enough items come out of it: two for a short paste,
        // three once there are more than three lines.
        int minParts = lines.Count > 3 ? 3 : 2;
        List<string> cut = new();
        foreach (var ln in lines)
        {
            var parts = SplitOne(ln).ToList();
            // A line that yields fewer than minParts pieces is kept whole.
            cut.AddRange(parts.Count >= minParts ? parts : new() { ln });
        }
        return string.Join("\n", cut);
    }

    private static IEnumerable<string> SplitOne(string line)
    {
        // Lines under 20 characters are never split.
        if (line.Length < 20) return new[] { line };

        // Tier 1 — a barcode EXISTS on this row. The barcode is the strongest item anchor,
        // so this tier owns any row that has one. Cut points land BEFORE the barcode that
        // starts the next item:
        //   12345678 뿌리파슬리 1box ... 88888888 냉이 300g ...
        // Tier 2 — no barcode. Cut after a quantity with a unit, or after a price that is
        // followed by the next item name.
        var boundaries = AnyBarcode.IsMatch(line)
            ? new[] { BarcodeStart }
            : new[] { QtyUnitBoundary, PriceThenNameBoundary };

        // The first boundary whose pieces all pass wins. Without a barcode, the quantity cut is
        // tried before the price cut.
        foreach (var boundary in boundaries)
        {
            // The barcode pattern is zero-width, so each barcode stays at the head of its piece.
            // The other two patterns consume only the whitespace between items.
            var parts = boundary.Split(line)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            // Every piece must look like an item: a name AND a number.
            if (parts.Count >= 2 && parts.All(x => HasDigit.IsMatch(x) && HasLetter.IsMatch(x)))
                return parts;
        }
        return new[] { line };
    }

    // ============ BARCODE GROUPS — barcode, name and numbers on separate lines ============

    public static string MergeBarcodeGroups(string text)
    {
        var lines = (text ?? "").Replace("\r", "").Split('\n').Select(x => x.Trim()).ToList();
        var merged = new List<string>();
        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            // Only the immediately next line is checked, so a blank line between barcode and name
            // prevents pairing.
            if (line.Length == 0) continue;

            string? code = null;
            string? nameLine = null;

            // name line, then a barcode-only line
            if (i + 1 < lines.Count)
            {
                var next = BarcodeOnlyLine.Match(lines[i + 1]);
                // The name line must hold a letter and not be a barcode itself, so two barcode
                // lines in a row never pair.
                if (next.Success && HasLetter.IsMatch(line) && !BarcodeOnlyLine.IsMatch(line))
                {
                    code = next.Groups["code"].Value;
                    nameLine = line;
                }
            }

            // barcode-only line, then a name line
            if (code == null)
            {
                var own = BarcodeOnlyLine.Match(line);
                if (own.Success && i + 1 < lines.Count && HasLetter.IsMatch(lines[i + 1])
                    && !BarcodeOnlyLine.IsMatch(lines[i + 1]))
                {
                    code = own.Groups["code"].Value;
                    nameLine = lines[i + 1];
                }
            }

            if (code == null)
            {
                merged.Add(line);
                continue;
            }

            string name = LeadingSeq.Replace(nameLine!, "").Trim();
            string numbers = "";
            // An optional following line of only numbers joins the row and is skipped too. "3 양파",
            // "8801234567890", "10 2,500" gives "8801234567890 양파 10 2,500".
            if (i + 2 < lines.Count && NumbersOnlyLine.IsMatch(lines[i + 2]) && lines[i + 2].Trim().Length > 0
                && !BarcodeOnlyLine.IsMatch(lines[i + 2]))
            {
                numbers = " " + lines[i + 2].Trim();
                i++;
            }
            merged.Add((code + " " + name + numbers).Trim());
            // Skips the partner line consumed with this one.
            i++;
        }
        return string.Join("\n", merged);
    }

    public static int CountBarcodeGroups(string text)
    {
        // Counts only merged rows that end in two numbers, such as a quantity and a price.
        return MergeBarcodeGroups(text ?? "").Split('\n')
            .Count(x => Regex.IsMatch(x, @"^\d{8,14}\s+\S.*\s[\d][\d,]*(?:\.\d+)?\s+[\d][\d,]*(?:\.\d+)?$"));
    }

    // ============ STRIP — chat timestamps ============

    public static string StripChatPrefixes(string text)
    {
        if (string.IsNullOrEmpty(text) || (!text.Contains('[') && !text.Contains("---", System.StringComparison.Ordinal)))
            return text ?? "";

        // Line ends become LF so the Multiline anchors and the date line's trailing newline match.
        string result = text.Replace("\r\n", "\n").Replace('\r', '\n');
        result = ChatDateLine.Replace(result, "");
        result = ChatHead.Replace(result, "");
        // Removes blank lines left at either end by stripped date lines.
        return result.Trim('\n');
    }

    // ============ NORMALIZE ============

    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";

        text = Unmerge(text);
        // Unmerge drops blank lines, so a barcode, name and numbers group split by blank lines
        // becomes adjacent and can still be merged here.
        text = MergeBarcodeGroups(text);

        var kept = new List<string>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.Replace('\t', ' ').Trim();
            // Fractions become decimals so digit checks see a quantity: "양파 ½" becomes "양파 0.5".
            foreach (var (fraction, value) in Fractions)
            {
                line = Regex.Replace(line, @"(?<=\d)" + Regex.Escape(fraction), value.Substring(1));
                line = line.Replace(fraction, value, System.StringComparison.Ordinal);
            }
            // Drops any whitespace-delimited token holding a half- or full-width question mark.
            line = QuestionToken.Replace(line, " ").Trim();
            line = line.Replace("**", "", System.StringComparison.Ordinal).Trim();
            line = ListMarker.Replace(line, "");
            line = PartySegment.Replace(line, " ").Trim();
            line = ReceiptCharges.AnyTag.Replace(line, " ").Trim();

            if (FenceLine.IsMatch(line) || VerifyLine.IsMatch(line)) continue;

            while (line.Contains("  ", System.StringComparison.Ordinal))
                line = line.Replace("  ", " ", System.StringComparison.Ordinal);

            if (line.Length != 0 && !HeaderOnly.IsMatch(line) && !SectionOnly.IsMatch(line))
                kept.Add(line);
        }

        // A name-only line followed by a quantity-only line becomes one row.
        var rows = new List<string>();
        for (int i = 0; i < kept.Count; i++)
        {
            string line = kept[i];
            // A line without digits is treated as a name. A name that was only a check mark is
            // dropped.
            if (!QuantityOnly.IsMatch(line) && !HasDigit.IsMatch(line))
            {
                string name = TrailingCheck.Replace(line, "").Trim();
                if (name.Length == 0) continue;
                if (i + 1 < kept.Count && QuantityOnly.IsMatch(kept[i + 1]))
                {
                    // "대파 v" followed by "2단" becomes "대파 2단".
                    rows.Add(name + " " + kept[i + 1].Trim());
                    i++;
                }
                else
                {
                    rows.Add(name);
                }
            }
            else
            {
                rows.Add(TrailingCheck.Replace(line, "").Trim());
            }
        }
        // Unlike the other passes, this joins with the platform newline, which is CRLF on Windows.
        return string.Join(System.Environment.NewLine, rows);
    }

    private static readonly Regex QuantityOnly = new(@"^\s*(?<qty>\d+(?:\.\d+)?)\s*(?<unit>[a-zA-Z가-힣]{0,6})\s*$", RegexOptions.Compiled);
    private static readonly Regex HasDigit = new(@"\d", RegexOptions.Compiled);
    private static readonly Regex TrailingCheck = new(@"[\s]*[vV√✓ㄴㅡ~]\s*$", RegexOptions.Compiled);
    private static readonly Regex SectionOnly = new(@"^\s*[\[(]\s*[^\])]{1,40}\s*[\])]\s*$", RegexOptions.Compiled);
    private static readonly Regex FenceLine = new(@"^\s*(`{3,}|~{3,})\s*\w*\s*$", RegexOptions.Compiled);
    private static readonly Regex ListMarker = new(@"^\s*(?:[-*•·]|\d{1,3}[.)])\s+(?=\S)", RegexOptions.Compiled);
    private static readonly Regex PartySegment = new(@"\[\s*(공급자|공급받는자|대상)\s*[:：][^\]]*\]", RegexOptions.Compiled);
    private static readonly Regex VerifyLine = new(@"^\s*[\[(]\s*(검증|확인|검사)\s*[:：]", RegexOptions.Compiled);
    private static readonly Regex HeaderOnly = new(@"^\s*(품\s*명|품목명|규\s*격|수\s*량|단\s*가|금\s*액|비\s*고|담당|발주일|입고일|발신|수신|한식|중식|일식|양식|분식|직원식당)\s*$", RegexOptions.Compiled);
    private static readonly Regex QuestionToken = new(@"(?<![^\s])[^\s]*[?？][^\s]*(?![^\s])", RegexOptions.Compiled);

    private static readonly (string, string)[] Fractions =
    {
        ("½", "0.5"), ("⅓", "0.33"), ("⅔", "0.67"), ("¼", "0.25"), ("¾", "0.75"),
    };

    /// <summary>
    /// Not at line start and not inside a digit run, so the split never yields an empty first piece
    /// or cuts a longer number.
    /// </summary>
    private static readonly Regex BarcodeStart = new(@"(?<!^)(?<!\d)(?=\d{8,14}\s+\S)", RegexOptions.Compiled);
    private static readonly Regex QtyUnitBoundary = new(@"(?<=\d\s?(?:box|BOX|Box|ea|EA|kg|KG|Kg|g|G|박스|상자|팩|단|망|봉|봉지|개|판|통|입|줄|묶음|자루|근|속))\s+(?=[가-힣A-Za-z])", RegexOptions.Compiled);
    /// <summary>
    /// Cuts after a space-led number when the next word is not a unit. "양파 10kg 2,500 대파 2단 3,000"
    /// gives "양파 10kg 2,500" and "대파 2단 3,000"; the quantity cut alone yields one piece there.
    /// </summary>
    private static readonly Regex PriceThenNameBoundary = new(@"(?<=\s\d[\d,]*)\s+(?!(?:kg|KG|Kg|g|G|box|BOX|Box|ea|EA|박스|상자|팩|단|망|봉|개|판|통|입|줄|묶음|자루|근|속|원|장|매)\b)(?=[가-힣A-Za-z(\[])", RegexOptions.Compiled);
    private static readonly Regex ItemSeparator = new(@"\s*(;;|\|\||¶)\s*", RegexOptions.Compiled);
    /// <summary>
    /// A run of 15 or more digits is not a barcode.
    /// </summary>
    private static readonly Regex AnyBarcode = new(@"(?<![\d])\d{8,14}(?![\d])", RegexOptions.Compiled);
    private static readonly Regex HasLetter = new(@"[가-힣A-Za-z]", RegexOptions.Compiled);
    private static readonly Regex BarcodeOnlyLine = new(@"^\s*(?<code>\d{8,14})\s*$", RegexOptions.Compiled);
    private static readonly Regex NumbersOnlyLine = new(@"^\s*[\d][\d,.\s]*$", RegexOptions.Compiled);
    /// <summary>
    /// Strips a 1–3 digit sequence number before the name, so "3 양파" becomes "양파".
    /// </summary>
    private static readonly Regex LeadingSeq = new(@"^\s*\d{1,3}\s+(?=\S)", RegexOptions.Compiled);
    private static readonly Regex ChatHead = new(@"^[ \t]*\[[^\]\n]{1,30}\][ \t]*\[(?:오전|오후)[ \t]*\d{1,2}:\d{2}\][ \t]*", RegexOptions.Multiline | RegexOptions.Compiled);
    private static readonly Regex ChatDateLine = new(@"^[ \t]*-{3,}[ \t]*\d{4}년[^\n]*(?:\n|$)", RegexOptions.Multiline | RegexOptions.Compiled);
}
