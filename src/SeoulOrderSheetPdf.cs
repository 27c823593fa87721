/*
 * Reads a supplier's order sheet from the letters of one PDF page, without AI. TryRead opens the
 * file, keeps each non-blank letter with its left and right edges and baseline, and passes the
 * list to FromGlyphs. FromGlyphs groups letters into rows by baseline and checks the title text.
 * It then finds the header row, derives five column cuts from the header letters' positions, and
 * splits every later row into six cells. Every item row, the total row's amount and the total
 * row's quantity must pass arithmetic checks, or the whole result is null.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace JalvaTec;

/// <summary>
/// 서울청과(주) 주문 내역서 PDF 인식기.
///
/// AI 없이 PDF의 텍스트 글자(UglyToad.PdfPig 글리프 단위)로 표를 읽습니다.
/// </summary>
internal static class SeoulOrderSheetPdf
{
    /// <summary>판독 결과에 표시할 provider 문자열.</summary>
    public const string Provider = "PDF 글자(AI 없음) · 주문 내역서";

    /// <summary>
    /// Accepts only years starting with 20 and one- or two-digit month and day; these are
    /// zero-padded later before strict parsing.
    /// </summary>
    private static readonly Regex DateRx =
        new(@"(20\d\d)-(\d{1,2})-(\d{1,2})", RegexOptions.Compiled);
    /// <summary>
    /// Either comma-grouped thousands or plain digits, with optional minus and decimals, so "3,240"
    /// and "3240.5" pass while "32,40" fails.
    /// </summary>
    private static readonly Regex NumRx =
        new(@"^-?\d{1,3}(?:,\d{3})*(?:\.\d+)?$|^-?\d+(?:\.\d+)?$", RegexOptions.Compiled);

    /// <summary>글리프 하나. 좌우 끝 위치 + 글밑선 높이.</summary>
    internal readonly record struct Glyph(double Left, double Right, double Base, string Text);

    /// <summary>
    /// PDF 페이지의 글자(PdfPig)로 주문 내역서를 읽습니다.
    /// 주문 내역서가 아니거나 페이지가 범위 밖이면 null.
    /// </summary>
    public static GeminiScanResult? TryRead(string pdfPath, int page)
    {
        using var doc = PdfDocument.Open(pdfPath);
        // Pages are 1-based here.
        if (page < 1 || page > doc.NumberOfPages) return null;
        // Blank letters are dropped, so they never start a row or land in a cell.
        var glyphs = doc.GetPage(page).Letters
            .Where(l => !string.IsNullOrWhiteSpace(l.Value))
            .Select(l => new Glyph(l.GlyphRectangle.Left, l.GlyphRectangle.Right,
                l.StartBaseLine.Y, l.Value))
            .ToList();
        return FromGlyphs(glyphs);
    }

    /// <summary>
    /// 글자 묶음 → 판독 결과. 문서 제목이나 표 헤더가 없으면 null.
    /// 산수가 맞지 않는 행이 있어도 null(틀린 값을 조용히 담지 않음).
    /// </summary>
    internal static GeminiScanResult? FromGlyphs(IReadOnlyList<Glyph> glyphs)
    {
        var rows = Rows(glyphs);
        // All rows are joined with no separators, so the title words match even when split across
        // letters.
        var doc = string.Concat(rows.Select(r => string.Concat(r.Select(g => g.Text))));
        if (!doc.Contains("전송거래시스템", StringComparison.Ordinal)
            || !doc.Contains("주문내역서", StringComparison.Ordinal)) return null;
        // 반품·취소 문서는 발주 문서가 아니므로 건너뜁니다.
        if (Regex.IsMatch(doc, "반품|취소")) return null;

        var hIdx = rows.FindIndex(r => Joined(r).Contains("주문수량입고수량단가금액",
            StringComparison.Ordinal));
        if (hIdx < 0) return null;
        var header = rows[hIdx];
        var htext = Joined(header);
        // Positions in htext are used directly as indexes into header, which holds only while each
        // header letter is one character.
        int Ci(string s, int from = 0) => htext.IndexOf(s, from, StringComparison.Ordinal);
        Glyph G(int index) => header[index];

        var iName = Ci("명");
        var iQty = Ci("주문수량");
        var iShip = Ci("입고수량");
        var iUnit = Ci("단가");
        var iAmt = Ci("금액");
        var iCat = Ci("상품분류");
        if (iName < 0 || iQty < 0 || iShip < 0 || iUnit < 0 || iAmt < 0 || iCat < 0)
            return null;

        // 열(列) 경계 = 이웃한 두 제목 글자 사이의 가운데(헤더 기준).
        double Gap(int leftEnd, int rightStart) =>
            (G(leftEnd).Right + G(rightStart).Left) / 2;
        // Cuts fall midway between the end of one title and the start of the next; +3 reaches the
        // last letter of a four-letter title, +1 the last of a two-letter one. Five cuts give six
        // cells: name, ordered, shipped, unit price, amount, category.
        var cuts = new[]
        {
            Gap(iName, iQty),
            Gap(iQty + 3, iShip),
            Gap(iShip + 3, iUnit),
            Gap(iUnit + 1, iAmt),
            Gap(iAmt + 1, iCat),
        };
        // Returns how many cuts lie left of the letter's centre. With cuts 110 and 160, a centre
        // of 115 gives cell 1; a centre exactly on a cut stays in the left cell.
        int Col(Glyph g)
        {
            var c = (g.Left + g.Right) / 2;
            var i = 0;
            while (i < cuts.Length && c > cuts[i]) i++;
            return i;
        }

        var lines = new List<GeminiScanLine>();
        decimal? grand = null;
        decimal? totalQty = null;
        var rawParts = new List<string>();

        // Only rows below the header are read, top to bottom. Any non-blank row that is neither
        // the total row nor a valid item rejects the whole page.
        foreach (var row in rows.Skip(hIdx + 1))
        {
            var cols = new string[6];
            for (var k = 0; k < 6; k++)
                cols[k] = string.Concat(row.Where(g => Col(g) == k)
                    .OrderBy(g => g.Left).Select(g => g.Text)).Trim();
            if (cols.All(c => c.Length == 0)) continue;
            rawParts.Add(string.Join(" | ", cols));

            var name = cols[0];
            // 띄어쓰기를 빼고 합계 줄을 가립니다.
            if (name.Replace(" ", "") == "합계")
            {
                // The total row's quantity comes from the shipped-quantity cell.
                if (!TryNum(cols[4], out var amt) || !TryNum(cols[2], out var qty)) return null;
                grand = amt;
                totalQty = qty;
                continue;
            }
            if (name.Length < 2) return null;

            // 입고수량 × 단가가 금액과 맞아야 신뢰합니다.
            if (!TryNum(cols[2], out var q) || !TryNum(cols[3], out var up)
                || !TryNum(cols[4], out var amtv)) return null;
            if (q <= 0 || up <= 0 || amtv <= 0) return null;
            // A gap of up to 1 is allowed: 3 × 1,080 = 3,240 accepts an amount of 3,241 but
            // rejects 3,242.
            if (Math.Abs(q * up - amtv) > 1) return null;
            var orderOnly = TryNum(cols[1], out var ordq);
            var memo = cols[5].Length > 0 ? $"상품 분류 {cols[5]}" : "";
            // Ordered 5 but shipped 3 adds the ordered count; with no category, the Trim drops the
            // leading separator.
            if (orderOnly && ordq > 0 && ordq != q)
                memo = (memo + $" · 주문 {ordq:0.##}").Trim(' ', '·');
            lines.Add(new GeminiScanLine
            {
                Name = Regex.Replace(name.Replace('_', ' '), @"\s+", " ").Trim(),
                Quantity = q,
                UnitPrice = up,
                Amount = amtv,
                Confidence = 0.95,
                Memo = string.IsNullOrEmpty(memo) ? "주문 내역서 PDF(행 금액 확인)" : memo,
            });
        }

        // Without a total row, nothing can be cross-checked, so the page is rejected.
        if (lines.Count == 0 || grand is null) return null;
        // The row sum becomes both total and supply total with no VAT; GrandTotal keeps the total
        // row's own figure.
        var sum = lines.Sum(i => i.Amount);
        // 합계 줄 금액과 본문 행의 합이 맞아야 통째로 신뢰합니다.
        if (Math.Abs(sum - grand.Value) > 2) return null;
        // 합계 줄의 수량도 본문 수량의 합과 같아야 합니다.
        if (totalQty is decimal tq && tq != lines.Sum(i => i.Quantity)) return null;

        var date = "";
        // Searches all rows, including those above the header; an invalid month or day leaves the
        // date empty.
        var dateLine = rows.Select(Joined).FirstOrDefault(t => t.Contains("거래일자",
            StringComparison.Ordinal));
        if (dateLine is not null)
        {
            var m = DateRx.Match(dateLine);
            if (m.Success && DateTime.TryParseExact(
                    $"{m.Groups[1].Value}-{int.Parse(m.Groups[2].Value):00}-{int.Parse(m.Groups[3].Value):00}",
                    "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                date = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        return new GeminiScanResult
        {
            Provider = Provider,
            PartnerName = Supplier,
            Date = date,
            RawText = string.Join("\n", rawParts),
            TotalAmount = sum,
            SupplyTotal = sum,
            VatTotal = 0m,
            GrandTotal = grand.Value,
            Items = lines,
        };
    }

    /// <summary>한 줄의 글자를 띄어쓰기 없이 이어 붙입니다.</summary>
    private static string Joined(List<Glyph> row) =>
        string.Concat(row.Select(g => g.Text)).Replace(" ", "");

    public const string Supplier = "서울청과(주)";

    /// <summary>"3,240" 같은 산수에 쓸 수 있는 수만 읽습니다.</summary>
    private static bool TryNum(string s, out decimal value)
    {
        // A failed read always leaves value at 0.
        value = 0;
        s = s.Replace(" ", "");
        // The pattern check runs first, so badly grouped commas are rejected before commas are
        // stripped for parsing.
        return NumRx.IsMatch(s)
               && decimal.TryParse(s.Replace(",", ""), NumberStyles.Number,
                   CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Rows come out top to bottom, because PDF Y grows upward, and each row is sorted left to
    /// right.
    /// </summary>
    private static List<List<Glyph>> Rows(IReadOnlyList<Glyph> glyphs)
    {
        // 글밑선(Y) 단위 묶음 — 줄의 첫 글자와 3pt 안쪽이면 같은 줄로 봅니다.
        var rows = new List<List<Glyph>>();
        foreach (var g in glyphs.OrderByDescending(g => g.Base))
        {
            // Each letter is compared with a row's first letter, not a running average, so rows
            // cannot drift; the first row within 3pt wins.
            var found = rows.FirstOrDefault(r => Math.Abs(r[0].Base - g.Base) <= 3.0);
            if (found is null) rows.Add([g]);
            else found.Add(g);
        }
        foreach (var r in rows) r.Sort((a, b) => a.Left.CompareTo(b.Left));
        return rows;
    }
}
