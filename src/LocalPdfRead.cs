using System.Text.RegularExpressions;

namespace JalvaTec;

// ② 처방 — PDF "글자" → 표 복원 → 줄·건별합계·합계/세액 교차확인.
// 「AI·상담 없음 ①」(LocalImageScan.cs) 의 **문서판**:
// 텍스트가 박힌 PDF(PdfPig 로 글자 추출 가능)면 AI 없이 읽는다.
//
//   헤더 줄의 열 이름(수량·단가·금액/공급가액·세액/부가세) 순서대로 행 숫자를 해독한다.
//   세액 열은 없어도 된다.
//
// 확인: ① 행마다 수량×단가 = 금액 ② 건별 금액의 합 = 공급가액 줄 ③ 합계 줄 = 공급가액+세액
// (공급가액 줄이 없으면 합계 = 건별 합 또는 건별 합+세액). 하나라도 어긋나면 전부 넘김(=오인식 방지)
// → 기존 Gemini 경로로 위임. 서울시 발주서 양식은 SeoulOrderSheetPdf 가 먼저 맡는다.
// 글자가 없는 PDF(사진 스캔) 는 null → Gemini 폴백.

internal static class LocalPdfRead
{
    public const string Provider = "PDF 글자(AI 없음)";

    public static GeminiScanResult? TryRead(string imagePath, string ownBizDigits)
    {
        var orig = PcScanDocument.OriginalOf(imagePath);
        if (orig == null) return null;
        var (pdfPath, page) = orig.Value;
        // 서울시 발주서 양식이면 전용 해독기로 먼저 읽는다.
        try
        {
            var memo = SeoulOrderSheetPdf.TryRead(pdfPath, page);
            if (memo != null) return memo;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        string text;
        try { text = PageText(pdfPath, page); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
        return FromText(text, ownBizDigits);
    }

    /// <summary>한 페이지의 글자를 "줄" 단위로 복원(같은 줄 = 글자 하단이 비슷 → 좌→우 이음).</summary>
    internal static string PageText(string pdfPath, int page)
    {
        using var doc = UglyToad.PdfPig.PdfDocument.Open(pdfPath);
        // An out-of-range page gives empty text, which FromText rejects as too short.
        if (page < 1 || page > doc.NumberOfPages) return "";
        var words = doc.GetPage(page).GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
        var lines = new List<List<UglyToad.PdfPig.Content.Word>>();
        // Words are taken from the highest bottom down, so page text comes out top line first.
        foreach (var w in words.OrderByDescending(w => w.BoundingBox.Bottom))
        {
            var tol = Math.Max(1, w.BoundingBox.Height) * 0.5;
            // Lines are matched against each line's first word only, with a tolerance of half the
            // word height and at least 1. For example, a word 10 high joins a line whose first
            // word's bottom is less than 5 away.
            var line = lines.FirstOrDefault(l => Math.Abs(l[0].BoundingBox.Bottom - w.BoundingBox.Bottom) < tol);
            if (line == null) lines.Add([w]);
            else line.Add(w);
        }
        return string.Join("\n", lines.Select(l => string.Join("  ",
            l.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))));
    }

    private static decimal Num(string token) => decimal.Parse(token.Replace(",", ""),
        System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>줄 끝의 숫자 나열과 앞 글씨를 가른다.</summary>
    private static (string head, List<decimal> nums) Split(string line)
    {
        var toks = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        var nums = new List<decimal>();
        // Numbers are collected from the right and inserted at the front, so they keep their
        // left-to-right order.
        while (toks.Count > 0 && NumToken.IsMatch(toks[^1])) { nums.Insert(0, Num(toks[^1])); toks.RemoveAt(toks.Count - 1); }
        return (string.Join(" ", toks), nums);
    }

    /// <summary>"1,000원" 처럼 '원' 이 붙은 줄 끝 숫자도 숫자로 본다.</summary>
    private static List<decimal> TrailingNumbers(string line) => Split(Won.Replace(line, "")).nums;

    /// <summary>
    /// 품목 줄 1건을 열 순서대로 해독한다 — 뒤에서부터 order(보통 수량·단가·공급가액·세액)
    /// 개수만큼 "숫자" 토큰을 거둔다(숫자 모자라면 실패). 수량 칸은 "28kg" 처럼 단위가
    /// 붙어 있어도 허용한다. 거둔 뒤에도 숫자가 남으면 실패.
    /// </summary>
    private static bool TryRow(string line, List<Col> order, out string head, out decimal[] nums)
    {
        var toks = Won.Replace(line, "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        nums = new decimal[order.Count];
        head = "";
        for (var i = order.Count - 1; i >= 0; i--)
        {
            if (toks.Count == 0) return false;
            var t = toks[^1];
            if (NumToken.IsMatch(t)) nums[i] = Num(t);
            else if (order[i] == Col.Qty && QtyWithUnit.Match(t) is { Success: true } m)
                nums[i] = Num(m.Groups["n"].Value);            // "28kg" — 붙어 있는 단위
            else return false;
            toks.RemoveAt(toks.Count - 1);
        }
        // A number left over means the line has more numbers than the header has columns, so it is
        // not an item row.
        if (toks.Count > 0 && NumToken.IsMatch(toks[^1])) return false;   // 숫자가 남으면 묶음이 아님
        head = string.Join(" ", toks);
        return true;
    }

    private static List<Col>? HeaderOrder(string line)
    {
        var s = Regex.Replace(line, @"\s", "");
        var found = new List<(int index, Col col)>();
        void Find(Col c, params string[] words)
        {
            foreach (var w in words)
            {
                var i = s.IndexOf(w, StringComparison.Ordinal);
                // Only the first matching name counts for each column. "공급가액" is tried before
                // "금액", so its position is taken from the start of the longer word.
                if (i >= 0) { found.Add((i, c)); break; }
            }
        }
        // 헤더 줄에서 열 이름이 놓인 위치로 열 순서를 정한다(열마다 먼저 찾은 이름 하나).
        Find(Col.Qty, "수량");
        Find(Col.Price, "단가");
        Find(Col.Amount, "공급가액", "금액", "공급가");
        Find(Col.Vat, "세액", "부가세");
        if (!found.Any(f => f.col == Col.Qty) || !found.Any(f => f.col == Col.Price) || !found.Any(f => f.col == Col.Amount))
            return null;
        // Column order follows where each name sits in the header with whitespace removed.
        return found.OrderBy(f => f.index).Select(f => f.col).ToList();
    }

    // 합계 줄(합계·총액·총합계·합계금액·청구금액).
    private static readonly Regex TotalLine = new(@"^\s*(합\s*계|총\s*액|총\s*합\s*계|합계\s*금액|청구\s*금액)", RegexOptions.Compiled);
    private static readonly Regex Number = new(@"(?<![\d.])\d{1,3}(?:,\d{3})+(?![\d,])|(?<![\d.,])\d{3,}(?![\d,])", RegexOptions.Compiled);   // 쉼표금액 또는 3자리 이상
    private static readonly Regex DateRx = new(@"(20\d\d)\s*[-./년]\s*(\d{1,2})\s*[-./월]\s*(\d{1,2})", RegexOptions.Compiled);
    private static readonly Regex BizRx = new(@"(?<!\d)(\d{3})-(\d{2})-(\d{5})(?!\d)", RegexOptions.Compiled);
    // 줄 끝 숫자 토큰(76,000 / 30.00 / 28).
    private static readonly Regex NumToken = new(@"^-?\d{1,3}(?:,\d{3})+(?:\.\d+)?$|^-?\d+(?:\.\d+)?$", RegexOptions.Compiled);
    // 공급가액 줄, 부가세 줄(세액).
    private static readonly Regex SupplyLine = new(@"^\s*(공\s*급\s*가\s*액?|공급\s*금액)", RegexOptions.Compiled);
    private static readonly Regex VatLine = new(@"^\s*(세\s*액|부\s*가\s*세)", RegexOptions.Compiled);
    // '원'은 숫자 뒤에서만 뗀다(품목명 속 '원'은 살린다).
    private static readonly Regex Won = new(@"(?<=\d)\s*원(?=\s|$)", RegexOptions.Compiled);
    private static readonly Regex QtyWithUnit = new(@"^(?<n>\d+(?:\.\d+)?)(?:kg|KG|Kg|g|개|EA|ea|박스|팩|봉)$", RegexOptions.Compiled);   // 붙어 있는 단위

    private enum Col { Qty, Price, Amount, Vat }

    internal static GeminiScanResult? FromText(string text, string ownBizDigits)
    {
        if (text.Trim().Length < 20) return null;
        // 메모·수기 흔적 줄이 있으면 어느 게 결과 숫자인지 단정 못 해 안 읽음.
        if (MeatTradeLedgerPage.MemoTraceCandidates(text).Count > 0) return null;
        // 반품·환불·취소·할인 자료는 읽지 않는다.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"반품|환불|취소|할인|에누리")) return null;
        var lines = text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

        // Lines above the first header line are never read as rows.
        var head = lines.FindIndex(l => HeaderOrder(l) != null);
        if (head < 0) return null;
        var order = HeaderOrder(lines[head])!;
        decimal total = 0, supplyLine = 0, vatLine = 0, vatSum = 0;
        bool hasTotal = false, hasSupply = false, hasVat = false, hasVatCol = false;
        var items = new List<GeminiScanLine>();
        foreach (var line in lines.Skip(head + 1))
        {
            var h2 = HeaderOrder(line);                     // 페이지가 넘어가며 열 순서가 바뀌는 표
            if (h2 != null) { order = h2; continue; }
            var tail = TrailingNumbers(line);
            // The value is the last trailing number on the line. A total, supply or VAT line with
            // no number rejects the page.
            if (TotalLine.IsMatch(line)) { if (tail.Count == 0) return null; total = tail[^1]; hasTotal = true; }
            else if (SupplyLine.IsMatch(line)) { if (tail.Count == 0) return null; supplyLine = tail[^1]; hasSupply = true; }
            else if (VatLine.IsMatch(line)) { if (tail.Count == 0) return null; vatLine = tail[^1]; hasVat = true; }
            else if (line.Any(char.IsDigit))
            {
                // Any digit-bearing line that does not decode as a row, or has a name under 2
                // characters, rejects the whole page rather than skipping that line.
                if (!TryRow(line, order, out var head2, out var nums) || head2.Trim().Length < 2) return null;
                decimal get(Col c) => nums[order.IndexOf(c)];
                var qty = get(Col.Qty); var price = get(Col.Price); var amt = get(Col.Amount);
                var vat = order.Contains(Col.Vat) ? get(Col.Vat) : 0;
                // Zero or negative quantity, price or amount rejects the page.
                if (nums.Any(n => n < 0) || qty <= 0 || price <= 0 || amt <= 0) return null;
                // A difference of up to 1 is allowed for rounding. For example, 3 × 333.33 =
                // 999.99 still matches an amount of 1000.
                if (Math.Abs(qty * price - amt) > 1) return null;      // 수량×단가=금액(원 단위 반올림)
                items.Add(new GeminiScanLine { Name = head2.Trim(), Quantity = qty, UnitPrice = price,
                    Amount = amt, Confidence = 0.9, Memo = "PDF 텍스트로 읽음(행 금액 확인)" });
                if (order.Contains(Col.Vat)) { hasVatCol = true; vatSum += vat; }
            }
        }
        if (items.Count == 0 || total < 0 || supplyLine < 0 || vatLine < 0) return null;

        var sum = items.Sum(i => i.Amount);
        // Totals may differ by up to 2 to absorb rounding that builds up across rows.
        bool Near(decimal a, decimal b) => Math.Abs(a - b) <= 2;
        // When both a VAT line and a VAT column exist, they must agree.
        if (hasVat && hasVatCol && !Near(vatLine, vatSum)) return null;
        // The VAT line takes precedence, then the VAT column sum. It is null when neither exists.
        decimal? vatM = hasVat ? vatLine : (hasVatCol ? vatSum : (decimal?)null);
        if (hasSupply && !Near(sum, supplyLine)) return null;
        if (hasTotal)
        {
            // When a supply line exists, the total must equal supply plus a known VAT. Without
            // one, the total may equal the item sum alone or the item sum plus VAT.
            if (hasSupply ? !(vatM.HasValue && Near(supplyLine + vatM.Value, total))
                : !(Near(sum, total) || (vatM.HasValue && Near(sum + vatM.Value, total))))
                return null;
        }
        else if (!hasSupply) return null;           // 합계도 공급가액도 없으면 확정할 근거가 없다
        // Month and day are padded, so "2024.3.5" becomes 2024-03-05. Impossible dates fail
        // TryParseExact and are dropped. A date is set only if exactly one distinct date remains.
        var dates = DateRx.Matches(text).Select(d =>
            DateTime.TryParseExact($"{d.Groups[1].Value}-{int.Parse(d.Groups[2].Value):00}-{int.Parse(d.Groups[3].Value):00}",
                "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt)
                ? dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "")
            .Where(d => d.Length > 0).Distinct().ToList();
        // The caller's own number is excluded, and a supplier number is set only if one distinct
        // number remains.
        var bizs = BizRx.Matches(text).Select(m => m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value)
            .Where(b => b != ownBizDigits).Distinct().ToList();

        return new GeminiScanResult
        {
            Provider = Provider,
            RawText = text,
            Date = dates.Count == 1 ? dates[0] : "",
            BizNo = bizs.Count == 1 ? InputFormat.BusinessNumber(bizs[0]) : "",
            TotalAmount = sum,
            SupplyTotal = supplyLine,
            VatTotal = vatM ?? 0,
            GrandTotal = hasTotal ? total : supplyLine + (vatM ?? 0),
            Items = items,
        };
    }
}
