/*
 * Loads a scale's exported item table and compares it with that scale's stored PLU list, and ranks
 * search hits. Norm and PluKey build the comparison keys used everywhere else. Preview decodes the
 * bytes, guesses the separator and column layout, splits each line, and labels each row against
 * the stored codes. It also lists active stored codes the file leaves out and checks whether the
 * same file bytes were imported before.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 저울 표준코드(PLU) 대장의 규칙 — 검색용 글자 정리, PLU 비교 키, 초성, 검색 순위,
/// 저울에서 내려받은 품목표(CSV·TSV) 읽기와 가져오기 미리보기.
/// </summary>
internal static class ScaleCatalog
{
    /// <summary>
    /// These are the 19 Hangul leading consonants in Unicode order. Chosung indexes into this list.
    /// </summary>
    private const string Initials = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";

    /// <summary>검색용 — 전각을 반각으로, 공백을 빼고, 영문은 대문자로.</summary>
    public static string Norm(string? text) =>
        new string(TextWidth.Half(text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>PLU 비교 키 — 앞의 0을 뗀다("00123" → "123", "000" → "0"). 숫자가 아니면 정리한 글자 그대로.</summary>
    public static string PluKey(string? plu)
    {
        // Norm runs first, so full-width digits become ASCII and spaces are dropped before the
        // digit test.
        var p = Norm(plu);
        if (p.Length == 0 || !p.All(char.IsAsciiDigit)) return p;
        var key = p.TrimStart('0');
        // An all-zero code keeps a single "0", so it still differs from an empty key. Blank keys
        // mark a row as unreadable.
        return key.Length == 0 ? "0" : key;
    }

    /// <summary>한글 음절은 초성으로 바꾸고 나머지 글자는 그대로 둔다("삼겹살" → "ㅅㄱㅅ").</summary>
    public static string Chosung(string? text)
    {
        var sb = new StringBuilder((text ?? "").Length);
        foreach (var c in text ?? "")
            sb.Append(c >= '가' && c <= '힣' ? Initials[(c - '가') / 588] : c);
        return sb.ToString();
    }

    /// <summary>
    /// 검색 순위 — 0 PLU 키 같음, 1 이름 같음, 2 숫자 검색이 PLU 앞부분, 3 이름이 검색어로 시작, 4 이름에 들어 있음,
    /// 5 초성 검색. 맞지 않으면 -1. q와 qKey는 Norm·PluKey를 거친 검색어.
    /// </summary>
    public static int MatchRank(string q, string qKey, string plu, string name, bool chosungOnly)
    {
        var k = PluKey(plu);
        if (k == qKey) return 0;
        var n = Norm(name);
        if (n == q) return 1;
        // Rank 2 applies only to all-digit queries. For example, q "12" against PLU "00123" has
        // key "123", which starts with "12".
        if (q.All(char.IsAsciiDigit) && k.StartsWith(qKey, StringComparison.Ordinal)) return 2;
        if (n.StartsWith(q, StringComparison.Ordinal)) return 3;
        if (n.Contains(q, StringComparison.Ordinal)) return 4;
        if (chosungOnly && Chosung(n).Contains(q, StringComparison.Ordinal)) return 5;
        return -1;
    }

    /// <summary>UTF-8(BOM 있거나 글자가 깨지지 않으면), 아니면 한국어 윈도(CP949)로 읽는다.</summary>
    internal static (string Text, string EncodingName) Decode(byte[] content)
    {
        try
        {
            // Strict mode throws on invalid byte sequences instead of substituting, and that
            // exception triggers the CP949 fallback.
            var strict = new UTF8Encoding(false, true);
            var text = strict.GetString(content);
            return (text.TrimStart('\uFEFF'), "utf-8");
        }
        catch (DecoderFallbackException)
        {
            // .NET only exposes code page 949 after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return (Encoding.GetEncoding(949).GetString(content), "cp949");
        }
    }

    private static readonly string[] PluHeads = { "PLU", "PLU번호", "상품번호", "품번", "코드", "상품코드", "번호" };
    private static readonly string[] NameHeads = { "품명", "상품명", "이름", "품목", "품목명" };
    private static readonly string[] SectionHeads = { "부문", "코너", "분류", "섹션", "그룹" };
    private static readonly string[] UnitHeads = { "단위" };
    /// <summary>
    /// Header names are matched after Norm, so case and spaces in the file's header row do not
    /// matter.
    /// </summary>
    private static readonly string[] PriceHeads = { "단가", "가격", "판매가", "금액" };
    private static readonly string[] BarcodeHeads = { "바코드", "BARCODE" };
    private static readonly string[] ActiveHeads = { "사용", "사용여부", "상태" };

    private static string[] Split(string line, char sep)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // A doubled quote inside a quoted cell yields one literal quote. For example, the cell
            // `""""` reads as `"`.
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == sep && !quoted) { cells.Add(sb.ToString().Trim()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last cell is always added, so a line without separators gives one cell.
        cells.Add(sb.ToString().Trim());
        return cells.ToArray();
    }

    /// <summary>
    /// 품목표를 읽어 이 저울의 대장과 견준다. 첫 줄에 머리글(PLU·품명…)이 있으면 그 순서로, 없으면 PLU·품명·부문·단위·단가·바코드 순서로 본다.
    /// 줄마다 새로/바뀜/같음, 파일 안에서 PLU가 겹치면 '겹침', PLU나 품명이 없으면 '못 읽음'. 대장에 있는데 파일에 없는 사용 중 코드는 Missing.
    /// </summary>
    public static ScaleImportPreview Preview(AppDb db, long deviceId, string fileName, byte[] content)
    {
        var (text, encoding) = Decode(content);
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var first = lines.FirstOrDefault(l => l.Trim().Length > 0) ?? "";
        // A tab wins if one is present. A semicolon is used only when the line has no comma, so
        // "a;b,c" splits on commas.
        char sep = first.Contains('\t') ? '\t' : first.Contains(';') && !first.Contains(',') ? ';' : ',';
        // These are the default positions for PLU, name, section, unit, price, barcode and active.
        // Active is -1, which treats every row as in use.
        int[] col = { 0, 1, 2, 3, 4, 5, -1 };
        int start = 0;
        for (; start < lines.Length && lines[start].Trim().Length == 0; start++) { }
        if (start < lines.Length)
        {
            var head = Split(lines[start], sep).Select(h => Norm(h)).ToArray();
            int Find(string[] names) => Array.FindIndex(head, h => names.Any(n => Norm(n) == h));
            // A header row needs both a PLU and a name column. Otherwise the first line is read as
            // data with the default order.
            if (Find(PluHeads) >= 0 && Find(NameHeads) >= 0)
            {
                col = new[] { Find(PluHeads), Find(NameHeads), Find(SectionHeads), Find(UnitHeads), Find(PriceHeads), Find(BarcodeHeads), Find(ActiveHeads) };
                start++;
            }
        }
        // Stored codes are grouped by PluKey, so "00123" and "123" compare as one code, and the
        // first stored one is kept.
        var existing = db.GetScalePlus(deviceId, true).GroupBy(p => PluKey(p.Plu)).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<ScaleImportRow>();
        for (int i = start; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length == 0) continue;
            var cells = Split(lines[i], sep);
            string Cell(int c) => c >= 0 && c < cells.Length ? cells[c] : "";
            var plu = Cell(col[0]);
            var name = Cell(col[1]);
            var active = col[6] < 0 || Cell(col[6]) is not ("0" or "N" or "n" or "미사용" or "사용안함" or "false");
            // i + 1 is the 1-based line number in the file, with blank lines still counted.
            var row = new ScaleImportRow(i + 1, plu, name, Cell(col[2]), Cell(col[3]), Cell(col[4]), Cell(col[5]), active, "", "");
            var key = PluKey(plu);
            if (key.Length == 0 || name.Length == 0)
                row = row with { Status = "못 읽음", Detail = key.Length == 0 ? "PLU가 없습니다" : "품명이 없습니다" };
            else if (!seen.Add(key))
                row = row with { Status = "겹침", Detail = "파일 안에 같은 PLU가 또 있습니다(처음 줄을 씁니다)" };
            else if (!existing.TryGetValue(key, out var old))
                row = row with { Status = "새로" };
            else if (old.Name != name || old.Section != row.Section || old.Unit != row.Unit || old.Price != row.Price || old.Barcode != row.Barcode || old.Active != active)
                row = row with { Status = "바뀜", Detail = old.Name != name ? $"{old.Name} → {name}" : "부문·단위·단가·바코드 중 바뀜" };
            else
                row = row with { Status = "같음" };
            rows.Add(row);
        }
        // Only readable rows enter seen. A stored code whose file row lacks a name therefore still
        // shows as missing.
        var missing = existing.Values.Where(p => p.Active && !seen.Contains(PluKey(p.Plu))).ToList();
        // The hash covers the raw bytes, so the same text saved in another encoding counts as a
        // different file.
        var same = db.ScaleImportExists(deviceId, Convert.ToHexString(SHA256.HashData(content)));
        return new ScaleImportPreview(deviceId, Path.GetFileName(fileName), content, encoding, rows, missing, same);
    }
}
