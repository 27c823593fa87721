using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// What Meatwatch's spreadsheet gives us, read into plain rows.
/// Kept apart from CDP so it can be tested against a saved file.
/// </summary>
internal sealed record MeatSiteRow(string TraceNo, DateTime? Date, string Partner, string Part, decimal Boxes, decimal Kg, string TradeType);

/// <summary>
/// Parsing only, with no fetching or writing here. Every row returned carries a trace number of at
/// least 10 ASCII letters or digits after NormalizeTrace.
/// </summary>
internal static class MeatwatchRows
{
    /// <summary>
    /// Rows out of the Meatwatch 입고이력 / 출고이력 spreadsheet (the .xls that downloads).
    /// </summary>
    public static List<MeatSiteRow> FromTable(IReadOnlyList<string[]> table)
    {
        var rows = new List<MeatSiteRow>();
        // The header is the row with 이력번호 in it — row 0 is a title.
        var headerAt = -1;
        // The first row with 이력번호 in any cell becomes the header. If no row has it, the result is
        // an empty list.
        for (var i = 0; i < table.Count && headerAt < 0; i++)
            if (table[i].Any(c => Clean(c).Contains("이력번호"))) headerAt = i;
        if (headerAt < 0) return rows;
        var header = table[headerAt].Select(Clean).ToArray();

        // Gives the first header cell that matches, or -1 when none does. Cell turns -1 into an
        // empty string, so a missing column reads as blank instead of throwing.
        int Col(Func<string, bool> pick) => Array.FindIndex(header, x => x.Length > 0 && pick(x));
        var trace = Col(x => x.Contains("이력번호"));
        // 입고이력 says 입고일자, 출고이력 says 출고일자.
        var date = Col(x => x.Contains("일자") || x.Contains("날짜") || x.Contains("거래일"));
        // Headers holding 번호 or 대표 are excluded, so a column like that beside the partner name is
        // not taken for it.
        var partner = Col(x => (x.Contains("처명") || x.Contains("상호") || x.Contains("업체명")
                                 || x.Contains("거래처") || x.Contains("판매처") || x.Contains("매입처")
                                 || x.Contains("매출처"))
                                && !x.Contains("번호") && !x.Contains("대표"));
        var part = Col(x => x.Contains("부위명") || x.Contains("제품명") || x.Contains("품목"));
        // A bare 부위 column is used only when no name-like column exists.
        if (part < 0) part = Col(x => x.Contains("부위"));
        var kg = Col(x => (x.Contains("중량") || x.Contains("kg", StringComparison.OrdinalIgnoreCase)));
        // Excluding 중량 keeps the weight column from also being read as the count.
        var qty = Col(x => (x.Contains("수량") || x.Contains("박스")) && !x.Contains("중량"));
        var trade = Col(x => x.Contains("거래구분") || x.Contains("처리상태"));
        // Exact match only; a header that merely contains 구분 or 상태 is not taken.
        if (trade < 0) trade = Col(x => x == "구분" || x == "상태");

        for (var i = headerAt + 1; i < table.Count; i++)
        {
            var r = table[i];
            string Cell(int c) => c < 0 || c >= r.Length ? "" : (r[c] ?? "").Trim();
            var no = NormalizeTrace(Cell(trace));
            // Trace values shorter than 10 characters after normalizing are skipped.
            if (no.Length < 10) continue;                 // the 합계 row, or blanks
            // A row with a total label in any cell is skipped, even if it carries a trace-like
            // value.
            if (r.Any(c => { var x = Clean(c); return x is "합계" or "소계" or "총계"; })) continue;

            rows.Add(new MeatSiteRow(
                TraceNo: no,
                Date: ParseDate(Cell(date)),
                Partner: Cell(partner),
                Part: Cell(part),
                Boxes: Num(Cell(qty)),
                Kg: Num(Cell(kg)),
                TradeType: Cell(trade)));
        }
        return rows;
    }

    /// <summary>
    /// The page itself: the /bs/record search result is a normal HTML table.
    /// </summary>
    public static List<MeatSiteRow> FromHtml(string html)
    {
        var rows = new List<MeatSiteRow>();
        foreach (Match m in Regex.Matches(html ?? "", "<table\\b.*?</table>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline))
            rows.AddRange(FromTable(TabularReader.ReadHtmlTable(m.Value)));
        // Records compare by value, so identical rows, whether repeated across tables or genuinely
        // the same twice, come out once.
        return rows.Distinct().ToList();
    }

    /// <summary>
    /// /bs/record search result: one row per transaction (매입 record_p.do /
    /// 매출 record_s.do). The document number is the link into /bs/rstock_*.do,
    /// and it is the only thing that joins back to the carcass.
    /// </summary>
    public static List<ListRow> ListFromTable(IReadOnlyList<string[]> table)
    {
        var rows = new List<ListRow>();
        var headerAt = -1;
        for (var i = 0; i < table.Count && headerAt < 0; i++)
            if (table[i].Any(c => Clean(c) is "매입번호" or "매출번호"))
                headerAt = i;
        if (headerAt < 0) return rows;
        var header = table[headerAt].Select(Clean).ToArray();

        int Col(params string[] names) => Array.FindIndex(header, x => names.Contains(x));
        var date = Col("매입일자", "매출일자");
        var no = Col("매입번호", "매출번호");
        var who = Col("매입처명", "매출처명");
        var place = Col("입고처", "출고처");
        var regType = Col("등록구분");

        for (var i = headerAt + 1; i < table.Count; i++)
        {
            var r = table[i];
            // 매출 list has no 입고처 column, so the cells are one left of the
            // header's. Align by the document-number column instead.
            var shift = r.Length - header.Length;
            string Cell(int c) => c < 0 || c + shift < 0 || c + shift >= r.Length
                ? "" : (r[c + shift] ?? "").Trim();
            // Rows lacking a document number or a date are skipped.
            if (Cell(no).Length == 0 || Cell(date).Length == 0) continue;
            rows.Add(new ListRow(ParseDate(Cell(date)), Cell(no), Cell(who), Cell(place), Cell(regType)));
        }
        return rows;
    }

    /// <summary>
    /// /bs/rstock_*.do?record_no=…: one transaction's items. A 매입 holds one
    /// carcass and 매출 several, but both show up once each here.
    /// </summary>
    public static List<MeatSiteRow> FromDetail(string html, ListRow head)
        => FromHtml(html)
            .Select(r => r with
            {
                Date = r.Date ?? head.Date,
                Partner = r.Partner.Length > 0 ? r.Partner : head.Partner,
                TradeType = r.TradeType.Length > 0 ? r.TradeType : head.RegType
            })
            .ToList();

    public sealed record ListRow(DateTime? Date, string No, string Partner, string Place, string RegType);

    /// <summary>
    /// Keeps only ASCII letters and digits, upper-cased, so "ab-12 3" becomes "AB123". Site rows
    /// and ledger lots both pass through this, so they join on the same form.
    /// </summary>
    public static string NormalizeTrace(string raw)
        => new string((raw ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string Clean(string s)
        => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// "1,234.5 kg" becomes 1234.5. Blank or unreadable text gives 0, never null.
    /// </summary>
    private static decimal Num(string s)
    {
        var d = new string((s ?? "").Where(c => char.IsAsciiDigit(c) || c == '-' || c == '.').ToArray());
        return decimal.TryParse(d, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }

    /// <summary>
    /// Only the date part is kept. Text that matches no format but starts with a yyyy-MM-dd date
    /// still parses; anything else gives null.
    /// </summary>
    private static DateTime? ParseDate(string s)
    {
        var t = (s ?? "").Trim();
        foreach (var f in new[] { "yyyy-MM-dd", "yyyyMMdd", "yyyy.MM.dd", "yyyy/MM/dd",
                "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" })
            if (DateTime.TryParseExact(t, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d.Date;
        // Some screens print one kind of date, others the timestamp.
        if (t.Length >= 10 && DateTime.TryParseExact(t[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d2))
            return d2;
        return null;
    }
}
