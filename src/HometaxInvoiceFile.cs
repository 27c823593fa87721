/*
 * Reads a Hometax electronic invoice export, given as rows of string cells, into typed invoice
 * records. Parse first finds the header row. It then maps each needed field to a column index by
 * its whitespace-free header name, and looks up supplier and buyer fields only inside each party's
 * own column block. The rows above the header supply the owner's business number, name,
 * representative and the table title. Each data row that passes the approval, date and amount
 * checks becomes an Invoice, and rejected rows are counted. The sales/purchase direction comes
 * from the title, or else from which side the owner's number appears on more often.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 홈택스(국세청 hometax.go.kr) 전자(세금)계산서 조회 엑셀을 읽는다.
///
/// - 매입매출장(VatCalc.ParseFile)과는 다른 양식이라 열 이름으로 머리줄과 열을 찾는다.
/// - 승인번호와 작성일자가 읽히고 공급가액·세액·합계금액이 숫자로 읽히는 줄만 거래로 받는다.
/// </summary>
static class HometaxInvoiceFile
{
    /// <summary>
    /// Email2 defaults to empty and is filled only for the buyer, which can have a second email
    /// column.
    /// </summary>
    internal sealed record Party(
        string BizNo, string SubNo, string Name, string Ceo, string Address, string Email, string Email2 = "");

    internal sealed record Item(
        string Date, string Name, string Spec, decimal Qty, decimal UnitPrice, decimal Supply, decimal Tax, string Remark)
    {
        /// <summary>
        /// Date, UnitPrice and Remark are not checked, so an item holding only a unit price still
        /// counts as empty.
        /// </summary>
        public bool IsEmpty => Name.Length == 0 && Spec.Length == 0 && Supply == 0 && Tax == 0 && Qty == 0;
    }

    /// <summary>
    /// Line is the 1-based position in the input rows (r + 1), so rows above and including the
    /// header are counted. ModifyCode is 0 unless IsModified is true.
    /// </summary>
    internal sealed record Invoice(
        int Line, DateTime WriteDate, string ApprovalNo, DateTime? IssueDate,
        Party Supplier, Party Buyer, decimal Total, decimal Supply, decimal Tax,
        string Category, string Type, string IssueType, string Remark, string ClaimType,
        Item FirstItem,
        bool IsModified, string OriginalApproval, int ModifyCode);

    /// <summary>
    /// Direction equals TitleDirection when the title names one, otherwise the value inferred from
    /// business numbers; HeaderRow is a 0-based row index.
    /// </summary>
    internal sealed record ParseResult(
        string Direction, string TitleDirection, string OwnerBizNo, string OwnerName, string OwnerCeo, string Title,
        string Kind, int HeaderRow, List<Invoice> Invoices, int SkippedRows);

    /// <summary>
    /// These lists are matched against normalized header cells, ignoring case. The two
    /// business-number lists also mark where each party's column block starts.
    /// </summary>
    static readonly string[] SupplierBizNames = { "공급자사업자등록번호", "공급자등록번호", "공급자사업자번호" };
    static readonly string[] BuyerBizNames = { "공급받는자사업자등록번호", "공급받는자등록번호", "공급받는자사업자번호" };
    /// <summary>
    /// Names such as the plain trade-name header appear once per party, so they are only looked up
    /// inside a party block (see IdInBlock).
    /// </summary>
    static readonly string[] NameNames = { "상호", "상호(법인명)", "법인명", "상호명", "업체명", "공급자상호", "공급받는자상호" };
    static readonly string[] CeoNames = { "대표자명", "대표자", "성명", "대표자성명", "공급자대표자명", "공급받는자대표자명" };
    static readonly string[] AddressNames = { "주소", "사업장주소", "공급자주소", "공급받는자주소" };
    static readonly string[] SubNoNames = { "종사업장번호", "종사업장", "공급자종사업장번호", "공급받는자종사업장번호" };

    /// <summary>수정계산서를 발행하며 홈택스에 적은 당초 승인번호. 비고/작성사유 어디에 있든 "당초" 바로 뒤에서 나온다.</summary>
    static readonly Regex OriginalApprovalPattern = new(@"당초\s*승인\s*번호\s*[:：]?\s*[\(\[]?\s*([0-9A-Za-z][0-9A-Za-z\-]{10,40})", RegexOptions.Compiled);

    /// <summary>공백을 모두 뺀다(열 이름·라벨 비교용).</summary>
    public static string Norm(string text) => new([.. (text ?? "").Where(c => !char.IsWhiteSpace(c))]);

    /// <summary>
    /// Returns null when no header row is found.
    /// </summary>
    public static ParseResult? ParseFile(string path) => Parse(TabularReader.Read(path));

    public static ParseResult? Parse(IReadOnlyList<string[]> rows)
    {
        int headerRow = FindHeaderRow(rows);
        if (headerRow < 0) return null;

        string[] header = [.. rows[headerRow].Select(Norm)];
        // Returns the first column in [from, to) whose normalized header exactly equals one of the
        // names, else -1. An exact match keeps the tax column from hitting the item-tax header.
        int IdOf(IEnumerable<string> names, int from = 0, int to = int.MaxValue)
        {
            var hs = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
            for (int i = Math.Max(0, from); i < header.Length && i < to; i++)
                if (hs.Contains(header[i])) return i;
            return -1;
        }
        // "~분류/~종류"는 첫 칸을 쓴다. '품목분류' 같은 품목 열은 뺀다.
        int FirstIdOf(Func<string, bool> match)
        {
            for (int i = 0; i < header.Length; i++)
                if (match(header[i])) return i;
            return -1;
        }
        // 공급자·공급받는자 열은 각 사업자등록번호 열 뒤에서, 다음 사업자등록번호 열이나 합계금액 열 앞까지에서 찾는다.
        int supplierBiz = IdOf(SupplierBizNames);
        int buyerBiz = IdOf(BuyerBizNames);
        int totalCol = IdOf(new[] { "합계금액", "합계" });
        // A block ends at the nearest anchor column to its right. Example: supplier at 5, buyer at
        // 10, total at 16 gives supplier fields in 6..9 and buyer fields in 11..15; with no anchor
        // to the right, the block runs to the header end.
        int EndOfPartyBlock(int start)
        {
            var lims = new[] { supplierBiz, buyerBiz, totalCol }.Where(x => x > start).ToList();
            return lims.Count > 0 ? lims.Min() : header.Length;
        }
        int supplierEnd = supplierBiz >= 0 ? EndOfPartyBlock(supplierBiz) : -1;
        int buyerEnd = buyerBiz >= 0 ? EndOfPartyBlock(buyerBiz) : -1;
        // A missing anchor yields -1, which Cell later turns into an empty string.
        int IdInBlock(string[] names, int start, int end) => start >= 0 ? IdOf(names, start + 1, end) : -1;

        var c = new
        {
            WriteDate = IdOf(new[] { "작성일자", "작성일" }),
            Approval = IdOf(new[] { "승인번호", "국세청승인번호" }),
            IssueDate = IdOf(new[] { "발급일자", "발행일자" }),
            Total = totalCol,
            Supply = IdOf(new[] { "공급가액" }),
            Tax = IdOf(new[] { "세액" }),
            Category = FirstIdOf(h => h.EndsWith("분류", StringComparison.Ordinal) && !h.StartsWith("품목", StringComparison.Ordinal)),
            Type = FirstIdOf(h => h.EndsWith("종류", StringComparison.Ordinal) && !h.StartsWith("품목", StringComparison.Ordinal)),
            IssueType = IdOf(new[] { "발급유형", "발행유형" }),
            Remark = IdOf(new[] { "비고" }),
            Claim = FirstIdOf(h => h.Contains("영수", StringComparison.Ordinal) && h.Contains("청구", StringComparison.Ordinal)),
            SupplierEmail = FirstIdOf(h => IsEmailHeader(h) && h.Contains("공급자", StringComparison.Ordinal) && !h.Contains("받는", StringComparison.Ordinal)),

            // 공급받는자 이메일 첫째·둘째 칸
            BuyerEmail1 = BuyerEmailColumn(header, 1),
            BuyerEmail2 = BuyerEmailColumn(header, 2),

            // 당사자 블록 안의 열들
            SupplierSub = IdInBlock(SubNoNames, supplierBiz, supplierEnd),
            SupplierName = IdInBlock(NameNames, supplierBiz, supplierEnd),
            SupplierCeo = IdInBlock(CeoNames, supplierBiz, supplierEnd),
            SupplierAddr = IdInBlock(AddressNames, supplierBiz, supplierEnd),
            BuyerSub = IdInBlock(SubNoNames, buyerBiz, buyerEnd),
            BuyerName = IdInBlock(NameNames, buyerBiz, buyerEnd),
            BuyerCeo = IdInBlock(CeoNames, buyerBiz, buyerEnd),
            BuyerAddr = IdInBlock(AddressNames, buyerBiz, buyerEnd),

            ItemDate = IdOf(new[] { "품목일자", "품목월일" }),
            ItemName = IdOf(new[] { "품목명", "품목" }),
            ItemSpec = IdOf(new[] { "품목규격", "규격" }),
            ItemQty = IdOf(new[] { "품목수량", "수량" }),
            ItemPrice = IdOf(new[] { "품목단가", "단가" }),
            ItemSupply = IdOf(new[] { "품목공급가액" }),
            ItemTax = IdOf(new[] { "품목세액" }),
            ItemRemark = IdOf(new[] { "품목비고" }),
        };
        // An index of -1 or one past the row's end reads as empty, so absent columns never throw.
        string Cell(string[] row, int index) => index >= 0 && index < row.Length ? (row[index] ?? "").Trim() : "";

        // 가져오는 사업자 본인의 상호/대표자/사업자번호 + 표 제목이 들어있는 윗부분
        string ownerBiz = "", ownerName = "", ownerCeo = "", title = "";
        // Scans only the rows above the header; for each field the first labelled value found is
        // kept.
        for (int r = 0; r < headerRow; r++)
        {
            var cells = rows[r];
            for (int i = 0; i < cells.Length; i++)
            {
                string k = Norm(cells[i]);
                if ((k == "사업자등록번호" || k == "등록번호") && ownerBiz.Length == 0) ownerBiz = Digits(ValueRightOf(cells, i));
                else if ((k == "상호" || k == "상호(법인명)") && ownerName.Length == 0) ownerName = ValueRightOf(cells, i);
                else if ((k == "대표자명" || k == "대표자" || k == "성명") && ownerCeo.Length == 0) ownerCeo = ValueRightOf(cells, i);
            }
            // The first row whose joined non-empty cells contain the invoice word becomes the
            // title.
            string line = string.Join(" ", cells.Select(x => x.Trim()).Where(x => x.Length > 0));
            if (title.Length == 0 && line.Contains("계산서", StringComparison.Ordinal)) title = line;
        }

        // A tax column in the header marks the whole file as the taxed kind. Without one, every
        // tax amount below is forced to 0.
        string kind = c.Tax >= 0 ? "세금계산서" : "계산서";
        var invoices = new List<Invoice>();
        int skipped = 0;
        for (int r = headerRow + 1; r < rows.Count; r++)
        {
            var cells = rows[r];
            // Fully blank rows are ignored and not counted as skipped.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;

            string approval = NormalizeApproval(Cell(cells, c.Approval));
            bool dateOk = TryParseDate(Cell(cells, c.WriteDate), out DateTime wd);
            // A row needs both a non-empty approval number and a readable write date.
            if (approval.Length == 0 || !dateOk)
            {
                // A row with neither is treated as a totals or filler line and ignored silently. A
                // row with only one of them is counted in SkippedRows.
                if (approval.Length > 0 || dateOk) skipped++;  // 합계줄·빈줄은 거래가 아니다
                continue;
            }
            // An empty amount cell passes here (read later as 0); only cells with text that is not
            // a number reject the row.
            if (!MoneyReadable(Cell(cells, c.Supply)) || !MoneyReadable(Cell(cells, c.Tax)) || !MoneyReadable(Cell(cells, c.Total)))
            {
                skipped++;
                continue;
            }

            DateTime? issued = TryParseDate(Cell(cells, c.IssueDate), out var id) ? id : null;
            var supplier = new Party(Digits(Cell(cells, supplierBiz)), Cell(cells, c.SupplierSub), Cell(cells, c.SupplierName), Cell(cells, c.SupplierCeo), Cell(cells, c.SupplierAddr), Cell(cells, c.SupplierEmail));
            var buyer = new Party(Digits(Cell(cells, buyerBiz)), Cell(cells, c.BuyerSub), Cell(cells, c.BuyerName), Cell(cells, c.BuyerCeo), Cell(cells, c.BuyerAddr), Cell(cells, c.BuyerEmail1), Cell(cells, c.BuyerEmail2));

            decimal supply = ParseMoney(Cell(cells, c.Supply));
            decimal tax = kind == "계산서" ? 0 : ParseMoney(Cell(cells, c.Tax));
            // The total is used when its column exists and is non-empty; otherwise supply plus
            // tax, e.g. 100000 + 10000 = 110000.
            decimal total = c.Total >= 0 && Cell(cells, c.Total).Length > 0 ? ParseMoney(Cell(cells, c.Total)) : supply + tax;
            var first = new Item(Cell(cells, c.ItemDate), Cell(cells, c.ItemName), Cell(cells, c.ItemSpec),
                ParseMoney(Cell(cells, c.ItemQty)), ParseMoney(Cell(cells, c.ItemPrice)),
                ParseMoney(Cell(cells, c.ItemSupply)), kind == "계산서" ? 0 : ParseMoney(Cell(cells, c.ItemTax)),
                Cell(cells, c.ItemRemark));

            string cat = Cell(cells, c.Category), type = Cell(cells, c.Type), remark = Cell(cells, c.Remark);
            // Any claim cell without the receipt word, including an empty one, becomes the claim
            // value.
            string issueType = Cell(cells, c.IssueType), claim = Cell(cells, c.Claim).Contains("영수", StringComparison.Ordinal) ? "영수" : "청구";
            string original = OriginalApprovalOf(remark);
            // Any one signal marks a modified invoice: the modify word in category or type, a
            // negative supply or total, or an original approval number in the remark.
            bool modified = cat.Contains("수정", StringComparison.Ordinal) || type.Contains("수정", StringComparison.Ordinal)
                || supply < 0 || total < 0 || original.Length > 0;
            // The remark, category and type are joined so a reason keyword in any of them picks
            // the code.
            int modifyCode = modified ? ModifyCodeOf($"{remark} {cat} {type}") : 0;

            invoices.Add(new Invoice(r + 1, wd, approval, issued, supplier, buyer, total, supply, tax,
                cat, type, issueType, remark, claim, first, modified, original, modifyCode));
        }

        // A direction word in the title wins over the business-number count below.
        string titleDir = title.Contains("매출", StringComparison.Ordinal) ? "매출" : title.Contains("매입", StringComparison.Ordinal) ? "매입" : "";
        string dir = "";
        if (ownerBiz.Length > 0 && invoices.Count > 0)
        {
            int asSupplier = invoices.Count(x => x.Supplier.BizNo == ownerBiz);
            int asBuyer = invoices.Count(x => x.Buyer.BizNo == ownerBiz);
            // Counts invoices where the owner is supplier versus buyer; a tie, including 0 against
            // 0, leaves the direction empty.
            dir = asSupplier > asBuyer ? "매출" : asBuyer > asSupplier ? "매입" : "";
        }
        return new ParseResult(titleDir.Length > 0 ? titleDir : dir, titleDir, ownerBiz, ownerName, ownerCeo, title, kind, headerRow, invoices, skipped);
    }

    /// <summary>처음 30줄 안에서 작성일자·승인번호·공급가액·사업자등록번호 열 이름이 모두 있는 첫 줄.</summary>
    public static int FindHeaderRow(IReadOnlyList<string[]> rows)
    {
        // Only the first 30 rows are searched. The first row holding a write-date name, the
        // approval and supply names, and at least one business-number name is the header.
        for (int r = 0; r < rows.Count && r < 30; r++)
        {
            var hs = rows[r].Select(Norm).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!(hs.Contains("작성일자") || hs.Contains("작성일"))) continue;
            if (!(hs.Contains("승인번호") && hs.Contains("공급가액"))) continue;
            if (!(SupplierBizNames.Any(hs.Contains) || BuyerBizNames.Any(hs.Contains))) continue;
            return r;
        }
        return -1;
    }

    static bool IsEmailHeader(string h) =>
        h.Contains("이메일", StringComparison.Ordinal) || h.Contains("메일", StringComparison.Ordinal)
        || h.Contains("email", StringComparison.OrdinalIgnoreCase) || h.Contains("e-mail", StringComparison.OrdinalIgnoreCase);

    /// <summary>공급받는자 이메일 열 가운데 nth번째. 끝에 그 번호가 붙은 열을 먼저 찾고,
    /// 없으면 번호 없는 열을 차례로 센다.</summary>
    static int BuyerEmailColumn(string[] header, int nth)
    {
        // Only headers that both look like an email column and contain the buyer word are
        // candidates.
        var keyed = header.Select((h, i) => (h, i)).Where(x => IsEmailHeader(x.h) && x.h.Contains("공급받는자", StringComparison.Ordinal)).ToList();
        var numbered = keyed.FirstOrDefault(x => x.h.EndsWith(nth.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal));
        if (numbered != default) return numbered.i;
        // A header ending in another digit is left out of the bare list. Example: headers with no
        // suffix and with suffix 2 give nth 1 the first and nth 2 the second.
        var bare = keyed.Where(x => !char.IsDigit(x.h[^1])).ToList();
        return nth - 1 < bare.Count ? bare[nth - 1].i : -1;
    }

    static string ValueRightOf(string[] cells, int labelIndex)
    {
        for (int i = labelIndex + 1; i < cells.Length; i++)
        {
            string v = (cells[i] ?? "").Trim();
            // The first non-empty cell right of the label is the value. If that cell is itself
            // another label, the result is empty, so a blank field never takes the next label as
            // its value.
            if (v.Length > 0) return Norm(v) is "상호" or "성명" or "주소" or "상호(법인명)" or "사업자등록번호" or "대표자명" or "대표자" ? "" : v;
        }
        return "";
    }

    /// <summary>숫자만 남긴다(전각 숫자도 ASCII 숫자로 읽는다).</summary>
    public static string Digits(string value) => new([.. (value ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit)]);

    /// <summary>승인번호 — 대시(-)와 공백을 떼고 일렬로 잇는다.</summary>
    public static string NormalizeApproval(string raw) => new([.. (raw ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c))]);

    /// <summary>수정계산서의 "당초 승인번호"를 비고/작성사유 칸에서 찾는다(홈택스 표준 표기)</summary>
    public static string OriginalApprovalOf(string remark)
    {
        // The captured number must be 11 to 41 letters, digits or dashes starting with a letter or
        // digit; dashes are then removed.
        var m = OriginalApprovalPattern.Match(remark ?? "");
        return m.Success ? NormalizeApproval(m.Groups[1].Value) : "";
    }

    /// <summary>글에서 수정사유 코드(1~6)를 고른다. 알 수 없으면 2.</summary>
    public static int ModifyCodeOf(string text)
    {
        // Checks run from code 6 down and the first keyword found wins. Text with no keyword falls
        // back to 2, the same code as the explicit supply-change keyword.
        var s = Norm(text);
        if (s.Contains("이중발급", StringComparison.Ordinal)) return 6;
        if (s.Contains("내국신용장", StringComparison.Ordinal)) return 5;
        if (s.Contains("계약의해제", StringComparison.Ordinal) || s.Contains("계약해제", StringComparison.Ordinal) || s.Contains("계약의해지", StringComparison.Ordinal)) return 4;
        if (s.Contains("환입", StringComparison.Ordinal)) return 3;
        if (s.Contains("공급가액변동", StringComparison.Ordinal)) return 2;
        if (s.Contains("착오", StringComparison.Ordinal) || s.Contains("정정", StringComparison.Ordinal)) return 1;
        return 2;
    }

    /// <summary>날짜 문자열(시각이 붙어 있으면 떼고)과 엑셀이 숫자로 준 날짜를 모두 받는다</summary>
    public static bool TryParseDate(string raw, out DateTime date)
    {
        date = default;
        string s = (raw ?? "").Trim();
        if (s.Length == 0) return false;
        // Anything after the first space or 'T' (a time part) is dropped. A separator at index 0
        // leaves the string whole.
        int sep = s.IndexOfAny([' ', 'T']);
        // A trailing period left after dotted dates is trimmed before exact matching.
        string head = (sep > 0 ? s[..sep] : s).TrimEnd('.');
        if (DateTime.TryParseExact(head, ["yyyy-MM-dd", "yyyy.MM.dd", "yyyyMMdd", "yyyy/MM/dd", "yyyy-M-d", "yyyy.M.d", "yyyy/M/d"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
        // The serial-number fallback parses the full trimmed string and accepts only values from
        // 20000 up to but not including 80000.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double oa) && oa is >= 20000 and < 80000)
        {
            // The fractional part (time of day) is dropped so only the date remains.
            date = DateTime.FromOADate(Math.Floor(oa));
            return true;
        }
        return false;
    }

    /// <summary>빈 칸은 0원으로 보는 게 홈택스 관례다(계산서의 세액). 엉뚱한 글자가 들어간 칸만 건너뛴다</summary>
    public static bool MoneyReadable(string raw)
    {
        // Commas, the won sign and character, and spaces are removed before parsing.
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
        // separator.
        string s = (raw ?? "").Replace(",", "").Replace("원", "").Replace("₩", "").Replace(" ", "").Trim();
        if (s.StartsWith('(') && s.EndsWith(')')) s = s[1..^1];
        // An empty result counts as readable, matching ParseMoney's 0 for empty cells.
        return s.Length == 0 || decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }
    public static decimal ParseMoney(string raw)
    {
        string s = (raw ?? "").Replace(",", "").Replace("원", "").Replace("₩", "").Replace(" ", "").Trim();
        if (s.Length == 0) return 0;
        bool parenZero = false;
        if (s.StartsWith('(') && s.EndsWith(')')) { parenZero = true; s = s[1..^1]; }  // 괄호는 음수로 읽는다
        // Text that still fails to parse reads as 0 instead of throwing. Parse only reaches here
        // for amount fields after MoneyReadable has passed them.
        if (!decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal v)) return 0;
        return parenZero ? -v : v;
    }
}
