using System.Text;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// Meat compliance workflow: part detection from item names, the candidate
/// filter for imported meat, and the transaction CSV export.
/// </summary>
internal static class MeatExport
{
    /// <summary>
    /// One export row. Selected starts true, so BuildCsv writes a line unless it is unticked.
    /// </summary>
    internal sealed class MeatLine
    {
        public long TransactionId;
        public DateTime Date;
        public TransactionKind Kind;
        public string PartnerName = "";
        public string PartnerBizNo = "";
        public string PartnerRep = "";
        public string ItemName = "";
        public string Origin = "";
        public decimal Quantity, WeightKg;
        public string LotNo = "";
        public string PartCode = "";
        public string PartName = "";
        public bool Selected = true;
    }

    internal enum Species { Beef, Pork }

    private const string ExcludeKey = "meat.exclude_items";

    /// <summary>Which animal a dictionary meat name belongs to. The leading
    /// 돼지/소 keyword is one the sale line itself spells out, so it is the most
    /// reliable signal we have — and decisive on names that are BOTH a beef and
    /// a pork cut (목살 = pork neck, 목심 = beef neck).</summary>
    public static PartMatch? DetectPart(string itemName)
    {
        if (string.IsNullOrWhiteSpace(itemName)) return null;
        // Spaces are dropped from the name and from each keyword, so "돼지 목살" and "돼지목살" match
        // alike.
        var n = itemName.Replace(" ", "");

        Species? speciesHint = null;
        // When a name carries both a pork and a beef word, pork wins.
        if (PorkHints.Any(n.Contains)) speciesHint = Species.Pork;
        else if (BeefHints.Any(n.Contains)) speciesHint = Species.Beef;

        PartMatch? best = null;
        foreach (var (sp, code, name, keywords) in Parts)
            foreach (var kw in keywords)
            {
                var k = kw.Replace(" ", "");
                if (!n.Contains(k)) continue;
                // An ambiguous cut whose own name names a species is only
                // counted on a line of THAT species; otherwise 돼지목살 would be
                // filed as 한우목심.
                if (speciesHint is { } h && h != sp) continue;
                // A shared CUT name with no animal word on the line is a
                // coin-flip (안심·등심·갈비·앞다리 each exist in both tables),
                // and a wrong code is worse than an honest blank.
                if (speciesHint is null && IsSharedPartName(kw)) continue;
                // Only a strictly longer keyword replaces the best so far, so on equal length the
                // earlier Parts entry stays. For example, "살치살" matches 살치 (BF005, 2 chars) and
                // 살치살 (BF002, 3 chars), and BF002 등심 wins.
                if (best is null || kw.Length > best.MatchedKeyword.Length)
                    best = new PartMatch(sp, code, name, kw);
            }
        return best;
    }

    /// <summary>Names present in BOTH species' tables — see DetectPart.</summary>
    private static bool IsSharedPartName(string keyword) =>
        keyword is "안심" or "등심" or "갈비" or "앞다리" or "전지" or "목심";

    /// <summary>
    /// A null or blank origin is never domestic. Hints must be prefixes: "미국산" contains 국산 but does
    /// not start with it, so it is not domestic.
    /// </summary>
    public static bool IsDomestic(string origin)
    {
        var o = (origin ?? "").Replace(" ", "");
        return o.Length > 0 && DomesticHints.Concat(new[] { "한국", "대한민국" }).Any(h => o.StartsWith(h, StringComparison.Ordinal));
    }

    /// <summary>An item lands here when it is not excluded, not domestic, and
    /// either a part is detected on it or its name carries a beef/pork word.</summary>
    public static bool IsCandidate(string itemName, string origin, IReadOnlyCollection<string> excluded)
    {
        // Compares the trimmed name using the caller's set comparer. GetExcluded builds an ordinal
        // one.
        if (excluded.Contains(itemName.Trim())) return false;
        // An empty origin is not domestic, so a line with no origin still counts.
        if (IsDomestic(origin)) return false;
        if (DetectPart(itemName) is not null) return true;
        // Reached when no part was detected. A bare 안심 line has no animal word either, so it is
        // not a candidate.
        var n = itemName.Replace(" ", "");
        return BeefHints.Any(n.Contains) || PorkHints.Any(n.Contains);
    }

    /// <summary>Dropdown entries, "BF003 채끝(소)" style.</summary>
    public static string[] PartChoices() =>
        Parts.Select(p => $"{p.Code} {p.PartName}({(p.Species == Species.Beef ? "소" : "돼지")})")
             .Distinct().OrderBy(x => x).ToArray();

    /// <summary>
    /// "BF003 채끝(소)" gives ("BF003", "채끝"). Null gives ("", ""). A string with no space comes back
    /// whole as the code, with an empty name.
    /// </summary>
    public static (string Code, string PartName) ParseChoice(string? choice)
    {
        var s = (choice ?? "").Trim();
        var sp = s.IndexOf(' ');
        if (sp <= 0) return (s, "");
        var name = s[(sp + 1)..];
        var paren = name.IndexOf('(');
        // Text from the first '(' on is cut only when something comes before it.
        if (paren > 0) name = name[..paren];
        return (s[..sp], name);
    }

    public static string BuildCsv(IEnumerable<MeatLine> lines)
    {
        var sb = new StringBuilder();
        // The header row is written even when no line is selected.
        sb.AppendLine(string.Join(",", CsvHeaders.Select(Escape)));
        int seq = 0;
        foreach (var x in lines.Where(x => x.Selected))
        {
            // Numbering starts at 1 and counts selected lines only, so unticked lines leave no
            // gaps.
            seq++;
            // One row per transaction; quantity/weight are that line's own.
            sb.AppendLine(string.Join(",", new[]
            {
                x.Date.ToString("yyyy-MM-dd"), seq.ToString(),
                x.Kind == TransactionKind.Purchase ? "매입" : "매출",
                "", // 반품구분 — blank is the normal case; left for the user
                x.PartnerBizNo, x.PartnerName, x.PartnerRep,
                "", // 입출고창고 사업자등록번호
                "", // 입출고연계번호
                x.LotNo, x.PartCode,
                x.PartName.Length > 0 ? x.PartName : x.ItemName,
                x.Quantity.ToString("0.##"), x.WeightKg.ToString("0.##"),
            }.Select(Escape)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Code page 949 is not built into .NET. Without the code-pages provider, GetEncoding(949)
    /// throws.
    /// </summary>
    public static void WriteCsvFile(string path, IEnumerable<MeatLine> lines)
    {
        // Written in cp949 (code page 949).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        File.WriteAllText(path, BuildCsv(lines), Encoding.GetEncoding(949));
    }

    private static string Escape(string value)
    {
        // A value holding a comma, double quote or newline is quoted, with inner quotes doubled:
        // a"b becomes "a""b".
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n')) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    // ── per-item memory + exclusions ─────────────────────────────────────────
    public static HashSet<string> GetExcluded(AppDb db) =>
        db.GetSetting(ExcludeKey, "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// A name already present after trimming leaves the setting unwritten. The set is saved
    /// newline-joined, in no fixed order.
    /// </summary>
    public static void AddExcluded(AppDb db, string itemName)
    {
        var s = GetExcluded(db);
        if (s.Add(itemName.Trim())) db.SaveSetting(ExcludeKey, string.Join('\n', s));
    }

    /// <summary>
    /// Keyed by the trimmed item name. Returns "" when no lot was saved for it.
    /// </summary>
    public static string GetLastLot(AppDb db, string itemName) =>
        db.GetSetting("meat.lot." + itemName.Trim(), "");

    public static void SaveLastLot(AppDb db, string itemName, string lotNo)
    {
        // A blank lot never overwrites the remembered one.
        if (!string.IsNullOrWhiteSpace(lotNo)) db.SaveSetting("meat.lot." + itemName.Trim(), lotNo.Trim());
    }

    // ── 품명 → 부위명/부위코드 ───────────────────────────────────────────────
    // The longest matching keyword wins.
    internal sealed record PartMatch(Species Species, string Code, string PartName, string MatchedKeyword);

    /// <summary>
    /// Order matters, because equal-length ties keep the first entry. BF005, BF010 and PK004 appear
    /// twice, which is why PartChoices calls Distinct.
    /// </summary>
    private static readonly (Species Species, string Code, string PartName, string[] Keywords)[] Parts =
    {
        // Beef
        (Species.Beef, "BF003", "채끝", new[] { "채끝" }),
        (Species.Beef, "BF006", "우둔", new[] { "우둔", "홍두깨" }),
        (Species.Beef, "BF007", "설도", new[] { "설도", "보섭", "설깃", "도가니", "삼각살" }),
        (Species.Beef, "BF008", "양지", new[] { "양지", "차돌", "업진", "치마살", "치마양지" }),
        (Species.Beef, "BF009", "사태", new[] { "사태", "아롱사태", "상박살" }),
        (Species.Beef, "BF010", "갈비", new[] { "본갈비", "꽃갈비", "참갈비", "마구리", "토시살", "안창살", "제비추리", "엘에이", "LA갈비" }),
        (Species.Beef, "BF005", "앞다리", new[] { "부채살", "꾸리살", "살치" }),
        (Species.Beef, "BF012", "부산물", new[] { "사골", "우족", "꼬리", "도가니탕", "선지", "양깃", "천엽", "곱창", "대창", "막창", "우설" }),

        // Pork
        (Species.Pork, "PK006", "삼겹살", new[] { "삼겹", "갈매기살", "등갈비", "오돌" }),
        (Species.Pork, "PK003", "목심", new[] { "목살", "목심살" }),
        (Species.Pork, "PK004", "앞다리", new[] { "항정살", "앞사태", "주걱살" }),
        (Species.Pork, "PK005", "뒷다리", new[] { "뒷다리", "볼기살", "뒷사태", "후지" }),
        (Species.Pork, "PK009", "부산물", new[] { "족발", "껍데기", "돈피", "머리고기", "순대", "오소리감투" }),

        // Ambiguous names: `DetectPart` refuses a 안심/등심/갈비 line with no
        // species word (see IsSharedPartName), so a bare 안심살 stays for a human to code.
        (Species.Beef, "BF001", "안심", new[] { "안심" }),
        (Species.Beef, "BF002", "등심", new[] { "등심", "살치살" }),
        (Species.Beef, "BF004", "목심", new[] { "목심" }),
        (Species.Beef, "BF005", "앞다리", new[] { "앞다리", "전지" }),
        (Species.Beef, "BF010", "갈비", new[] { "갈비" }),
        (Species.Pork, "PK001", "안심", new[] { "안심" }),
        (Species.Pork, "PK002", "등심", new[] { "등심" }),
        (Species.Pork, "PK004", "앞다리", new[] { "앞다리", "전지" }),
        (Species.Pork, "PK007", "갈비", new[] { "갈비" }),
    };

    // Sale lines spell the animal out; pork words are checked before beef words.
    private static readonly string[] BeefHints = { "소", "쇠", "한우", "육우", "우육", "소고기", "쇠고기", "비프", "앵거스", "와규" };
    /// <summary>
    /// The lone syllable 돈 makes any name containing it read as pork, and pork hints are checked
    /// first.
    /// </summary>
    private static readonly string[] PorkHints = { "돼지", "돈육", "포크", "한돈", "흑돼지", "이베리코", "돈" };
    /// <summary>
    /// Matched as prefixes of the origin, together with 한국 and 대한민국.
    /// </summary>
    private static readonly string[] DomesticHints = { "국내", "국산", "한우", "한돈" };

    /// <summary>
    /// Fourteen columns, in the same order as the row array in BuildCsv. Change both together.
    /// </summary>
    public static readonly string[] CsvHeaders =
    {
        "매입.매출일자", "매입.매출번호", "거래구분", "반품구분", "매입.매출처 사업자등록번호 또는 교부번호",
        "매입.매출처명", "매입.매출처 대표자명", "입출고창고 사업자등록번호", "입출고연계번호",
        "이력번호", "부위코드", "부위명(제품명)", "매입.매출 수량(박스)", "매입.매출 중량(Kg)",
    };
}
