/*
 * Turns one or more page scan results into per-store slip text, and reshapes such text. Groups,
 * Combine and SheetsTextFromScan split items either by the store on each item or by the partner
 * name as it changes from page to page. SheetsText and the two others then write the same layout:
 * an optional delivery-date tag, then blocks separated by "---", each with a supplied-party tag,
 * section headers and "name qtyunit ;;" item lines. ApplySectionStoreRules then moves a section's
 * rows into the store block a rule names, using rules that SectionStoreRules parses from a
 * setting. FindDeliveryDate reads the date tag back, and Match pairs a store name with partner
 * records.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// ★SCANORDERS: 한 전표(여러 매장이 열로 나란한 표)를 여러 건으로 가르는 순수 로직.
/// Gemini 추출 결과 또는 [공급받는자:]/[입고일:] 태그가 달린 전표를 가게별 전표 텍스트로 풀어 놓는다.
/// </summary>
static class StoreColumnOrders
{
    /// <summary>설정 키 — 구분별 기본 가게 규칙. "섹션명=가게(층)" 줄들.</summary>
    internal const string SectionStoreKey = "order.section_store";
    /// <summary>
    /// Used only when the setting is null; an empty setting string yields no rules, because blank
    /// lines are dropped.
    /// </summary>
    internal const string SectionStoreDefault = "직원식당=샘플가게";

    /// <summary>
    /// Matches a line that holds nothing but a supplied-party tag; group 1 is the store name, and
    /// either an ASCII or a full-width colon is accepted.
    /// </summary>
    static readonly Regex StoreTag = new(@"^\s*\[\s*공급받는자\s*[:：]\s*([^\]]+)\]\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a line that is only a bracketed name with no colon inside, which is a section
    /// header; tag lines with colons never match it.
    /// </summary>
    static readonly Regex SectionTag = new(@"^\s*\[\s*([^\]:：]+?)\s*\]\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Finds a date tag anywhere in the text under any of several label spellings; group 2 is the
    /// raw date text.
    /// </summary>
    static readonly Regex DateTag = new(@"\[\s*(입고\s*일자?|납품\s*일자?|배송\s*일자?|납기\s*일?)\s*[:：]\s*([^\]]+)\]", RegexOptions.Compiled);
    /// <summary>
    /// An optional 4- or 2-digit year, then month and day, separated by ".", "-", "/" or year/month
    /// markers; "3/5" matches with group 1 unset.
    /// </summary>
    static readonly Regex DateBody = new(@"(?:(\d{4}|\d{2})\s*[.\-/년]\s*)?(\d{1,2})\s*[.\-/월]\s*(\d{1,2})", RegexOptions.Compiled);

    /// <summary>설정 문자열("구분=가게(층)" 줄들) → 규칙 쌍. 형식이 어긋난 줄은 버린다.</summary>
    internal static List<(string Section, string Store)> SectionStoreRules(string? setting)
        => (setting ?? SectionStoreDefault).Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('=', 2))
            .Where(p => p.Length == 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
            .Select(p => (p[0].Trim(), p[1].Trim()))
            .ToList();

    /// <summary>전표 텍스트의 품목 섹션([구분])별 가게 배분 규칙 적용.
    /// 규칙의 가게 묶음이 전표에 있으면 다른 묶음에 있는 그 섹션의 행을 옮겨 그 묶음 끝에 단다.
    /// 가게 묶음이 둘 미만이거나 옮긴 행이 없으면 원문 그대로.</summary>
    public static string ApplySectionStoreRules(string text, IReadOnlyList<(string Section, string Store)> rules)
    {
        // With no text or no rules there is nothing to move, so the input is returned unchanged.
        if (string.IsNullOrEmpty(text) || rules.Count == 0) return text;
        var lines = text.Replace("\r", "").Split('\n').ToList();
        var blocks = new List<List<string>>();
        var head = new List<string>();
        List<string>? cur = null;
        foreach (var ln in lines)
        {
            // A separator closes the current block; the next line opens a new block lazily.
            if (ln.Trim() == "---") { cur = null; continue; }
            // A store tag opens a new block unless the current block has no tag yet, so lines
            // after "---" and before the tag stay in that tag's block.
            if (StoreTag.IsMatch(ln) && (cur == null || cur.Any(l => StoreTag.IsMatch(l)))) { cur = new(); blocks.Add(cur); }
            // Lines before the first block, such as the date tag, are kept in head and written
            // first.
            if (cur == null && blocks.Count == 0) { head.Add(ln); continue; }
            (cur ??= AddBlock(blocks)).Add(ln);
        }
        // With fewer than two blocks that name a store, there is no other column to take rows
        // from.
        if (blocks.Count(b => StoreOf(b) != null) < 2) return text; // 매장 열이 둘 이상일 때만
        List<string> AddBlock(List<List<string>> bl) { var b = new List<string>(); bl.Add(b); return b; }
        bool moved = false;
        foreach (var (section, store) in rules)
        {
            // Store names are compared through Key, so spelling differences that normalization
            // removes still match.
            var target = blocks.FirstOrDefault(b => StoreOf(b) is { } o && Key(o) == Key(store));
            if (target == null) continue; // 그 매장 열이 이 전표에 없으면 규칙 미적용
            var moving = new List<string>();
            foreach (var b in blocks.Where(b => b != target))
            {
                var inMoved = false;
                for (int i = 0; i < b.Count; i++)
                {
                    var sm = SectionTag.Match(b[i]);
                    // The in-section flag is recomputed at every store tag or section header. For
                    // rule section "A", it turns on at "[A]" and off at "[B]" or at the next store
                    // tag.
                    if (StoreTag.IsMatch(b[i]) || (sm.Success && !DateTag.IsMatch(b[i])))
                        inMoved = sm.Success && !StoreTag.IsMatch(b[i]) && Key(sm.Groups[1].Value) == Key(section);
                    if (!inMoved) continue;
                    // Rows inside the section are collected unless they are headers or blank, but
                    // every line of the section is removed; i-- keeps the index on the line that
                    // moved up.
                    if (!SectionTag.IsMatch(b[i]) && b[i].Trim().Length > 0) moving.Add(b[i]);
                    b.RemoveAt(i--);
                }
            }
            // One fresh header carrying the rule's section name is appended, so matching rows from
            // several blocks end up under a single header at the end of the target.
            if (moving.Count > 0) { target.Add($"[{section}]"); target.AddRange(moving); moved = true; }
        }
        // When nothing moved, the original text is returned exactly, including any carriage
        // returns.
        if (!moved) return text;
        var sb = new StringBuilder();
        foreach (var h in head) sb.Append(h).Append('\n');
        for (int k = 0; k < blocks.Count; k++)
        {
            if (k > 0) sb.Append("---\n");
            // Blank lines are dropped when rebuilding, and the output always uses "\n".
            foreach (var l in blocks[k].Where(l => l.Length > 0)) sb.Append(l).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>전표 텍스트의 [입고일:...] 태그 → DateTime. 없으면 null.</summary>
    public static DateTime? FindDeliveryDate(string? text, DateTime today)
    {
        // Only the first date tag in the text is read.
        var m = DateTag.Match(text ?? "");
        if (!m.Success) return null;
        var d = DateBody.Match(m.Groups[2].Value);
        if (!d.Success) return null;
        int month = int.Parse(d.Groups[2].Value, CultureInfo.InvariantCulture);
        int day = int.Parse(d.Groups[3].Value, CultureInfo.InvariantCulture);
        int year = today.Year;
        bool hadYear = d.Groups[1].Success;
        if (hadYear)
        {
            year = int.Parse(d.Groups[1].Value, CultureInfo.InvariantCulture);
            // A two-digit year is taken as 2000-based, so 24 becomes 2024.
            if (year < 100) year += 2000;
        }
        // Impossible dates such as month 13 or day 30 of month 2 return null before the DateTime
        // constructor can throw.
        if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;
        var result = new DateTime(year, month, day);
        // Without a year, a day more than 180 days in the past is taken as next year's, so "1/5"
        // read in late December lands in the coming January.
        if (!hadYear && result < today.AddDays(-180)) result = result.AddYears(1);
        return result;
    }

    /// <summary>가게 열 이름 → 거래처. 양방향 부분 포함으로 후보를 모으고, 정규화한 이름이 같은 것만 Unique.</summary>
    public static (List<Partner> Unique, List<Partner> All) Match(IEnumerable<Partner> partners, string declared)
    {
        // An empty name after cleaning matches nothing, so both lists are empty.
        var key = PartnerMatch.Normalize(PastedPartyNames.Clean(declared ?? ""));
        if (key.Length == 0) return (new(), new());
        // A partner is a candidate when either normalized name contains the other; "AB" against
        // "ABC" goes into All but not into Unique.
        var cand = partners.Select(p => (P: p, N: PartnerMatch.Normalize(p.Name)))
            .Where(x => x.N.Length > 0 && (x.N.Contains(key, StringComparison.Ordinal) || key.Contains(x.N, StringComparison.Ordinal)))
            .ToList();
        return (cand.Where(x => x.N == key).Select(x => x.P).ToList(), cand.Select(x => x.P).ToList());
    }

    /// <summary>가게 태그가 달린 추출 결과 → 전표 텍스트. 가게가 둘 미만이면 null.</summary>
    public static string? SheetsTextFromScan(GeminiScanResult result)
    {
        // Stores are deduplicated by exact trimmed text in first-seen order, unlike Groups, which
        // compares through StoreKey.
        var stores = result.Items.Select(i => (i.Store ?? "").Trim()).Where(s => s.Length > 0).Distinct().ToList();
        if (stores.Count < 2) return null;
        var sb = new StringBuilder();
        // The date tag is written only when the date parses, and it is then formatted as
        // year-month-day.
        if (DateTime.TryParse(result.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            sb.Append("[입고일: ").Append(dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("]\n");
        bool first = true;
        foreach (var store in stores)
        {
            if (!first) sb.Append("---\n");
            first = false;
            sb.Append("[공급받는자: ").Append(store).Append("]\n");
            string sec = "";
            foreach (var item in result.Items.Where(i => (i.Store ?? "").Trim() == store))
            {
                var s = (item.Section ?? "").Trim();
                // A header is written only when the section changes; an item with a blank section
                // stays under the previous header.
                if (s.Length > 0 && s != sec) { sb.Append('[').Append(s).Append("]\n"); sec = s; }
                sb.Append(LineText(item)).Append(" ;;\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>여러 장의 추출 결과 → 한 건. 가게 태그가 없고 장마다 거래처가 갈리면 결과 대신 거래처별 전표 텍스트를 돌려준다.</summary>
    public static (GeminiScanResult? Result, string? Text) Combine(IReadOnlyList<GeminiScanResult> results)
    {
        if (results.Count == 0) return (null, null);
        // A single page is returned as is, with no merging.
        if (results.Count == 1) return (results[0], null);
        // The merge takes the first non-blank partner and date, the first page's provider, and all
        // items in page order.
        var merged = new GeminiScanResult
        {
            PartnerName = results.Select(r => r.PartnerName ?? "").FirstOrDefault(n => n.Trim().Length > 0) ?? "",
            Date = results.Select(r => r.Date ?? "").FirstOrDefault(d => d.Trim().Length > 0) ?? "",
            Provider = results[0].Provider,
            SceneType = "order",
            Items = results.SelectMany(r => r.Items).ToList(),
        };
        int partnerCount = results.Select(r => PartnerMatch.Normalize(PastedPartyNames.Clean(r.PartnerName ?? "")))
            .Where(k => k.Length > 0).Distinct().Count();
        // Any store tag, or at most one distinct partner, keeps the merged result; only pages
        // split by partner become text.
        if (merged.Items.Any(i => (i.Store ?? "").Trim().Length > 0) || partnerCount <= 1) return (merged, null);
        var sb = new StringBuilder();
        if (DateTime.TryParse(merged.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            sb.Append("[입고일: ").Append(dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("]\n");
        string last = "";
        string sec = "";
        foreach (var r in results)
        {
            var k = PartnerMatch.Normalize(PastedPartyNames.Clean(r.PartnerName ?? ""));
            // A new block starts when a named page's partner differs from the last named one;
            // unnamed pages continue the current block, and a partner that returns later gets a
            // second block.
            if (k.Length > 0 && k != last)
            {
                if (last.Length > 0) sb.Append("---\n");
                sb.Append("[공급받는자: ").Append(r.PartnerName!.Trim()).Append("]\n");
                last = k;
                sec = "";
            }
            foreach (var item in r.Items)
            {
                var s = (item.Section ?? "").Trim();
                if (s.Length > 0 && s != sec) { sb.Append('[').Append(s).Append("]\n"); sec = s; }
                sb.Append(LineText(item)).Append(" ;;\n");
            }
        }
        return (null, sb.ToString());
    }

    /// <summary>줄 하나 → 전표 텍스트의 품목 줄("이름 수량단위"). 이름에 없는 규격은 이름 뒤에 붙인다.</summary>
    static string LineText(GeminiScanLine item)
    {
        var name = (item.Name ?? "").Trim();
        var spec = (item.Spec ?? "").Trim();
        // The spec is appended with "." unless the name, spaces removed, already contains it
        // ignoring case; for example name "Milk", spec "1L", qty 2, unit "ea" gives "Milk.1L 2ea".
        if (spec.Length > 0 && !name.Replace(" ", "").Contains(spec.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
            name += "." + spec;
        // A quantity of zero or less is written as "1"; otherwise up to two decimals, so 2.5 gives
        // "2.5" and 3 gives "3".
        var qty = item.Quantity > 0 ? item.Quantity.ToString("0.##", CultureInfo.InvariantCulture) : "1";
        return $"{name} {qty}{(item.Unit ?? "").Trim()}";
    }

    internal static string Key(string s) => PartnerMatch.Normalize(PastedPartyNames.Clean(s.Trim()));

    /// <summary>블록의 공급받는자(첫 태그). 없으면 null.</summary>
    internal static string? StoreOf(List<string> b) => b.Select(l => StoreTag.Match(l)).FirstOrDefault(m => m.Success)?.Groups[1].Value.Trim();

    /// <summary>전표 여러 장(프리스캔 1건 = 1장) → 가게별 묶음. 가게 태그 없는 줄은 첫 묶음에 붙인다.</summary>
    public static List<ScanGroup> Groups(IReadOnlyList<(GeminiScanResult R, string Page)> pages)
    {
        var groups = new List<ScanGroup>();
        if (pages.Count == 0) return groups;
        var date = pages.Select(p => p.R.Date ?? "").FirstOrDefault(d => d.Trim().Length > 0) ?? "";
        var provider = pages[0].R.Provider;
        GeminiScanResult New(string name) => new() { PartnerName = name, Date = date, Provider = provider, SceneType = "order" };
        var tagged = pages.SelectMany(p => p.R.Items.Select(i => (Item: i, Page: p.Page))).ToList();
        // Stores are deduplicated through StoreKey, keeping the first spelling seen as the group
        // name.
        var stores = tagged.Select(l => (l.Item.Store ?? "").Trim()).Where(s => s.Length > 0).GroupBy(StoreKey).Select(g => g.First()).ToList();
        if (stores.Count > 0) // 태그가 있는 전표(시트·사진) — 표가 가게별 묶음.
        {
            foreach (var store in stores)
            {
                // its is never empty because each store came from a tagged item; the group's page
                // is that of its first item.
                var its = tagged.Where(l => (l.Item.Store ?? "").Trim().Length > 0 && StoreKey(l.Item.Store!) == StoreKey(store)).ToList();
                var r = New(store);
                r.Items = its.Select(l => l.Item).ToList();
                groups.Add(new(store, r, its[0].Page));
            }
            var orphan = tagged.Where(l => (l.Item.Store ?? "").Trim().Length == 0).Select(l => l.Item).ToList();
            // Items with no store tag are added to the first store's group.
            groups[0].Result.Items.AddRange(orphan);
            return groups;
        }
        // away holds the last non-empty partner key; the first page always opens a group
        // regardless of it.
        string away = "\0"; // 거래처 이름이 바뀌는 장에서 새 묶음, 이름 없는 장은 앞 묶음에 붙는다
        foreach (var (rArg, page) in pages)
        {
            var r = rArg;
            var n = (r.PartnerName ?? "").Trim();
            var k = PartnerMatch.Normalize(PastedPartyNames.Clean(n));
            // A page opens a new group when it is the first page or names a partner different from
            // away; an unnamed page adds to the last group.
            if (groups.Count == 0 || (k.Length > 0 && k != away))
            {
                var g = New(n);
                // A page's own date overrides the shared first date for the group it opens.
                if ((r.Date ?? "").Length > 0) g.Date = r.Date;
                groups.Add(new(n, g, page));
                away = k.Length > 0 ? k : away;
            }
            groups[^1].Result.Items.AddRange(r.Items);
        }
        return groups;
    }

    /// <summary>가게 묶음 → 전표 텍스트([입고일]/[공급받는자]/[구분] 태그).</summary>
    public static string SheetsText(IReadOnlyList<ScanGroup> groups)
    {
        var sb = new StringBuilder();
        // The first non-blank date among the groups is used, and only if it parses.
        if (DateTime.TryParse(groups.Select(g => g.Result.Date ?? "").FirstOrDefault(d => d.Trim().Length > 0) ?? "",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            sb.Append("[입고일: ").Append(dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("]\n");
        for (int i = 0; i < groups.Count; i++)
        {
            if (i > 0) sb.Append("---\n");
            // A group with an empty name gets no supplied-party tag, so its items follow the
            // separator directly.
            if (groups[i].Name.Length > 0) sb.Append("[공급받는자: ").Append(groups[i].Name).Append("]\n");
            string sec = "";
            foreach (var item in groups[i].Result.Items)
            {
                var s = (item.Section ?? "").Trim();
                if (s.Length > 0 && s != sec) { sb.Append('[').Append(s).Append("]\n"); sec = s; }
                sb.Append(LineText(item)).Append(" ;;\n");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Page is the page the group's first item came from; Result holds that group's items.
    /// </summary>
    internal sealed record ScanGroup(string Name, GeminiScanResult Result, string Page);

    internal static string StoreKey(string s) => PartnerMatch.Normalize(PastedPartyNames.Clean(s.Trim()));
}
