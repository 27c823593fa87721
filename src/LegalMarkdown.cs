/*
 * Converts a limited Markdown dialect into an RTF document and collects its headings. ToRtf reads
 * the input line by line and picks one paragraph style per line. It tests table, rule, heading,
 * quote, bullet, numbered and circled-number forms in that order, and anything else becomes a
 * plain paragraph. Runs of lines starting with a pipe go to AppendTable, which sizes columns from
 * the width of the cell text. Inline text goes through AppendInline, which turns paired ** markers
 * into bold, and text is passed through Escape before output.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

internal static class LegalMarkdown
{
    private static readonly Regex BulletRe = new("^(\\s*)[-*]\\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex NumberRe = new("^(\\s*)(\\d+)\\.\\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex RuleRe = new("^\\s*-{3,}\\s*$", RegexOptions.Compiled);
    private static readonly Regex TableSepRe = new("^\\s*\\|?[\\s:|-]+\\|?\\s*$", RegexOptions.Compiled);
    /// <summary>
    /// The \cfN, \brdrcfN and \clcbpatN indices used below count from 1 into these entries, and the
    /// empty leading entry is index 0.
    /// </summary>
    private const string ColorTable = "{\\colortbl;\\red30\\green41\\blue59;\\red30\\green64\\blue175;\\red100\\green116\\blue139;\\red238\\green242\\blue247;\\red203\\green213\\blue225;\\red15\\green23\\blue42;}";

    public static Rendered ToRtf(string markdown, int tableWidthTwips)
    {
        // Raises small or negative widths to 3000 twips, which also sets the shortest rule below
        // at 20 characters.
        tableWidthTwips = Math.Max(3000, tableWidthTwips);
        var headings = new List<Heading>();
        var sb = new StringBuilder(markdown.Length * 3);
        sb.Append("{\\rtf1\\ansi\\ansicpg949\\deff0\\uc1{\\fonttbl{\\f0\\fnil\\fcharset129 Malgun Gothic;}}" + ColorTable + "\n");
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var raw = lines[i].TrimEnd();
            var line = raw.TrimStart();
            if (line.Length == 0) continue;

            if (line.StartsWith('|'))
            {
                var block = new List<string>();
                while (i < lines.Length && lines[i].TrimStart().StartsWith('|')) block.Add(lines[i++].Trim());
                // The while loop leaves i on the first line that is not part of the table, so
                // stepping back one lets the for loop's increment land on that line instead of
                // skipping it.
                i--;
                AppendTable(sb, block, tableWidthTwips);
                continue;
            }
            if (RuleRe.IsMatch(raw))
            {
                // Uses one box-drawing character per 150 twips, kept between 20 and 160, so 9000
                // twips gives 60 characters.
                var count = Math.Clamp(tableWidthTwips / 150, 20, 160);
                sb.Append("\\pard\\plain\\f0\\fs14\\cf5\\sb60\\sa120 ").Append(Escape(new string('─', count))).Append("\\par\n");
                continue;
            }
            if (line.StartsWith('#'))
            {
                // Depth is the count of leading '#' characters, and no space is needed after them;
                // depths above 3 share the level-4 style.
                var depth = line.TakeWhile(c => c == '#').Count();
                var title = PlainInline(line[depth..].Trim());
                headings.Add(new Heading(depth, title));
                var (size, before, after, color) = depth switch { 1 => (34, 60, 200, 6), 2 => (25, 320, 120, 2), 3 => (22, 220, 80, 6), _ => (21, 160, 60, 6) };
                sb.Append($"\\pard\\plain\\f0\\keepn\\sb{before}\\sa{after}\\fs{size}\\cf{color}\\b ").Append(Escape(title)).Append("\\b0\\par\n");
                continue;
            }
            if (line.StartsWith('>'))
            {
                // Every leading '>' is removed, so nested quotes render at the same single indent.
                var text = line.TrimStart('>').Trim();
                var bm = BulletRe.Match(text);
                if (bm.Success)
                {
                    sb.Append("\\pard\\plain\\f0\\li640\\fi-220\\tx640\\sa50\\sl300\\slmult1\\fs19\\cf3 ").Append(Escape("•")).Append("\\tab ");
                    AppendInline(sb, bm.Groups[2].Value);
                }
                else { sb.Append("\\pard\\plain\\f0\\li420\\sa50\\sl300\\slmult1\\fs19\\cf3 "); AppendInline(sb, text); }
                sb.Append("\\par\n");
                continue;
            }
            // This is matched against raw rather than line so that leading whitespace survives and
            // sets the nesting level.
            var bullet = BulletRe.Match(raw);
            if (bullet.Success)
            {
                // Each two whitespace characters add one level, capped at 3: four leading spaces
                // give indent 2, left = 400 + 2 * 380 = 1160 twips, and a dash instead of a
                // bullet.
                var indent = Math.Min(3, bullet.Groups[1].Value.Length / 2);
                var left = 400 + indent * 380;
                sb.Append($"\\pard\\plain\\f0\\li{left}\\fi-220\\tx{left}\\sa40\\sl300\\slmult1\\fs20\\cf1 ").Append(Escape(indent == 0 ? "•" : "–")).Append("\\tab ");
                AppendInline(sb, bullet.Groups[2].Value);
                sb.Append("\\par\n");
                continue;
            }
            var number = NumberRe.Match(raw);
            if (number.Success)
            {
                var indent = Math.Min(3, number.Groups[1].Value.Length / 2);
                var left = 360 + indent * 380;
                sb.Append($"\\pard\\plain\\f0\\li{left}\\fi-300\\tx{left}\\sa50\\sl300\\slmult1\\fs20\\cf1 ").Append(number.Groups[2].Value).Append(".\\tab ");
                AppendInline(sb, number.Groups[3].Value);
                sb.Append("\\par\n");
                continue;
            }
            // Covers the circled digits one through twenty, which sit in one contiguous Unicode
            // range, but only when a space follows.
            if (line.Length > 1 && line[0] is >= '①' and <= '⑳' && line[1] == ' ')
            {
                sb.Append("\\pard\\plain\\f0\\li300\\fi-300\\tx300\\sb40\\sa60\\sl300\\slmult1\\fs20\\cf1 ").Append(Escape(line[..1])).Append("\\tab ");
                AppendInline(sb, line[2..]);
                sb.Append("\\par\n");
                continue;
            }
            sb.Append("\\pard\\plain\\f0\\sa60\\sl300\\slmult1\\fs20\\cf1 ");
            AppendInline(sb, line);
            sb.Append("\\par\n");
        }
        sb.Append('}');
        return new Rendered(sb.ToString(), headings);
    }

    private static void AppendTable(StringBuilder sb, List<string> block, int totalTwips)
    {
        var rows = new List<string[]>();
        // The second row counts as a header separator only if it contains a dash, because the
        // regex alone also accepts rows made of just pipes and spaces.
        var hasHeader = block.Count > 1 && TableSepRe.IsMatch(block[1]) && block[1].Contains('-');
        for (int i = 0; i < block.Count; i++)
        {
            if (hasHeader && i == 1) continue;
            rows.Add(SplitRow(block[i]));
        }
        if (rows.Count == 0) return;
        var cols = rows.Max(r => r.Length);
        var weights = new double[cols];
        for (int c = 0; c < cols; c++)
        {
            var values = rows.Select(r => c < r.Length ? DisplayLength(PlainInline(r[c])) : 0).ToList();
            // The weight is the mean of the longest and the average cell width, clamped to 8..60:
            // cells of width 10 and 30 give (30 + 20) / 2 = 25.
            weights[c] = Math.Clamp((values.Max() + values.Average()) / 2.0, 8, 60);
        }
        var weightSum = weights.Sum();
        var edges = new int[cols];
        double edge = 0;
        // Edges add up in a double and are rounded only when stored, so rounding errors do not
        // pile up and the last edge lands on totalTwips.
        for (int c = 0; c < cols; c++) { edge += totalTwips * weights[c] / weightSum; edges[c] = (int)Math.Round(edge); }
        for (int r = 0; r < rows.Count; r++)
        {
            var header = hasHeader && r == 0;
            sb.Append("\\trowd\\trgaph90\\trleft0");
            for (int c = 0; c < cols; c++)
            {
                if (header) sb.Append("\\clcbpat4");
                sb.Append("\\clvertalt\\clbrdrt").Append("\\brdrs\\brdrw10\\brdrcf5").Append("\\clbrdrl").Append("\\brdrs\\brdrw10\\brdrcf5").Append("\\clbrdrb").Append("\\brdrs\\brdrw10\\brdrcf5").Append("\\clbrdrr").Append("\\brdrs\\brdrw10\\brdrcf5").Append("\\cellx").Append(edges[c]);
            }
            sb.Append("\\pard\\plain\\intbl\\f0\\sb50\\sa50\\fs19\\cf1 ");
            for (int c = 0; c < cols; c++)
            {
                // Short rows are padded with empty cells so that each row emits cols \cell marks,
                // matching its \cellx definitions.
                var value = c < rows[r].Length ? rows[r][c] : "";
                if (header)
                {
                    sb.Append("\\b ");
                    // With bold: true, AppendInline emits no \b0 of its own, which would otherwise
                    // end the header bold partway through the cell.
                    AppendInline(sb, value, bold: true);
                    sb.Append("\\b0");
                }
                else AppendInline(sb, value);
                sb.Append("\\cell ");
            }
            sb.Append("\\row\n");
        }
        // A small spacer paragraph follows the last \row.
        sb.Append("\\pard\\plain\\f0\\fs10\\sa80\\par\n");
    }

    internal static string[] SplitRow(string row)
    {
        var t = row.Trim();
        // Only one outer pipe is removed from each end, so '| a | b |' yields a and b, while
        // '|a||b|' keeps an empty middle cell.
        if (t.StartsWith('|')) t = t[1..];
        if (t.EndsWith('|')) t = t[..^1];
        return t.Split('|').Select(x => x.Trim()).ToArray();
    }

    // 한글·CJK·전각 문자는 RTF 표 열 폭 계산 시 2배폭으로 친다.
    internal static int DisplayLength(string s) => s.Sum(c => c >= '\u1100' ? 2 : 1);

    internal static string PlainInline(string s) => s.Replace("**", "");

    private static void AppendInline(StringBuilder sb, string text, bool bold = false)
    {
        var parts = text.Split("**");
        for (int i = 0; i < parts.Length; i++)
        {
            // Odd-indexed parts lie between markers. With an odd number of markers the part count
            // is even and the last part has no closing marker, so it stays plain: 'a**b' prints
            // 'ab' with nothing bold.
            var strong = !bold && i % 2 == 1 && (parts.Length % 2 == 1 || i < parts.Length - 1);
            if (strong) sb.Append("\\b ");
            sb.Append(Escape(parts[i]));
            if (strong) sb.Append("\\b0 ");
        }
    }

    internal static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length + 16);
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '{': sb.Append("\\{"); break;
                case '}': sb.Append("\\}"); break;
                case '\t': sb.Append("\\tab "); break;
                default:
                    if (c < 128) sb.Append(c);
                    else sb.Append("\\u").Append(((short)c).ToString(CultureInfo.InvariantCulture)).Append('?');
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Level is the count of '#' marks, and Text has its ** markers removed.
    /// </summary>
    internal sealed record Heading(int Level, string Text);
    internal sealed record Rendered(string Rtf, IReadOnlyList<Heading> Headings);
}
