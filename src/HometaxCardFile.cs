/*
 * Reads a grid of string rows, either loaded from a file path through TabularReader or passed in
 * directly, and turns the rows of a card-usage or cash-receipt purchase listing into Row records.
 * Parse first calls FindHeaderRow, then resolves every column index once from the normalized
 * header cells, and reads each later row through those indexes. The file kind comes from which
 * columns are present, plus the text above the header. Rows with no readable date or with an
 * unreadable amount are counted as skipped, except blank rows and summary lines. Cancelled rows
 * get negative amounts.
 */
namespace JalvaTec;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// 홈택스에서 내려받는 <c>사업자 신용카드 등 사용내역</c>과 <c>현금영수증 매입내역(지출증빙)</c> 파일을 읽는다.
///
/// 두 문서는 거의 같은 표(가맹점 / 사업자번호 / 카드사 / 카드번호 / 공급가액 / 세액 / 합계 / 공제여부결정…)라서
/// 컬럼 위치가 아니라 <b>제목행</b>을 찾아 머리말로 컬럼을 잡는다.
/// 제목행 위에는 상호·사업자번호·기간이 적혀 있어 파일 종류를 가릴 때 함께 본다.
/// 파일 종류는 제목행의 컬럼으로 정한다: 현금영수증 파일에는 카드번호·카드사가 없고 발행구분·승인번호가 있다.
/// </summary>
internal static class HometaxCardFile
{
    internal enum FileKind
    {
        Card,
        CashReceipt
    }

    // 홈택스는 컬럼을 두세 가지 말로 쓴다 — 되는 대로 받아들인다.
    private static readonly string[] DateNames = ["승인일자", "승인일시", "매입일자", "매입일시", "거래일자", "거래일시", "사용일자", "사용일시", "이용일자", "이용일"];
    private static readonly string[] TimeNames = ["승인시간", "승인시각", "거래시간", "매입시간"];
    private static readonly string[] MerchantNames = ["가맹점명", "가맹점", "상호", "상점명", "가맹점상호", "사용처"];
    private static readonly string[] MerchantBizNames = ["가맹점사업자번호", "가맹점사업자등록번호", "사업자번호", "사업자등록번호", "가맹점사업자"];
    private static readonly string[] CardCompanyNames = ["카드사", "카드사명", "카드구분"];
    private static readonly string[] CardNoNames = ["카드번호", "카드번호(마스킹)"];
    private static readonly string[] SupplyNames = ["공급가액", "공급가"];
    private static readonly string[] TaxNames = ["세액", "부가세", "부가가치세"];
    private static readonly string[] ServiceNames = ["봉사료", "비과세"];
    private static readonly string[] TotalNames = ["합계", "합계금액", "총금액", "거래금액", "승인금액", "이용금액", "사용금액", "매입금액"];
    private static readonly string[] MerchantTypeNames = ["가맹점유형", "과세유형", "가맹점구분"];
    private static readonly string[] BizTypeNames = ["업태"];
    private static readonly string[] IndustryNames = ["업종", "업종명", "가맹점업종"];
    private static readonly string[] DeductionNames = ["공제여부결정", "공제여부", "공제구분"];
    private static readonly string[] ApprovalNames = ["승인번호"];
    private static readonly string[] DealTypeNames = ["거래구분", "승인구분", "취소여부"];
    private static readonly string[] RemarkNames = ["비고"];
    private static readonly string[] IssueTypeNames = ["발행구분", "발급수단", "용도구분"];

    /// <summary>
    /// Header cells and candidate names both go through Key, so a header such as "합계(원)" matches
    /// the name "합계". Matching only works because both sides are normalized the same way.
    /// </summary>
    private static string Key(string text) => HometaxInvoiceFile.Norm(text).Replace("(원)", "").Replace("(₩)", "");

    // ---- 한 줄 ----
    internal sealed record Row(
        int Line,
        DateTime Date,               // 승인일자
        string Time,                 // 승인시간
        string CardCompany,
        string CardNo,
        string Merchant,
        string MerchantBizNo,
        string MerchantType,         // 과세유형(일반·간이·면세)
        string BizType,              // 업태
        string Industry,             // 업종
        decimal Supply, decimal Tax, decimal Service, decimal Total,
        string Deduction,            // 공제여부결정
        string ApprovalNo,
        string Remark,
        bool IsCancel)
    {
        /// <summary>카드번호 끝 네 자리.</summary>
        public string CardTail
        {
            get
            {
                // Each character is mapped with ToAsciiDigit and non-digits are dropped, so
                // "1234-****-****-5678" becomes "12345678" and the tail is "5678". With fewer than
                // four digits, every digit is returned, possibly an empty string.
                string digits = new(CardNo.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
                return digits.Length < 4 ? digits : digits[^4..];
            }
        }

        /// <summary>홈택스가 공제여부결정에 "불공제"라 적어 준 줄.</summary>
        public bool IsNonDeductible => HometaxInvoiceFile.Norm(Deduction).Contains("불공제");
    }

    internal sealed record ParseResult(FileKind Kind, int HeaderRow, List<Row> Rows, int SkippedRows)
    {
        /// <summary>
        /// Any kind other than CashReceipt gets the card label.
        /// </summary>
        public string KindText => Kind == FileKind.CashReceipt ? "현금영수증 매입내역(지출증빙)" : "사업용 신용카드 사용내역";
    }

    public static ParseResult? ParseFile(string path) => Parse(TabularReader.Read(path));

    public static ParseResult? Parse(IReadOnlyList<string[]> rows)
    {
        // A negative value means no header was found in the first 30 rows. Returning null keeps
        // "not this kind of file" apart from a file that has a header but no data rows.
        int header = FindHeaderRow(rows);
        if (header < 0)
        {
            return null;
        }

        string[] cells = rows[header].Select(Key).ToArray();
        // Candidate names are tried in list order, and the first one found wins, so earlier names
        // take precedence when a header holds several. It returns -1 when none match, and Cell
        // later turns -1 into an empty string.
        int Col(string[] names)
        {
            foreach (string name in names)
            {
                int index = Array.IndexOf(cells, Key(name));
                if (index >= 0)
                {
                    return index;
                }
            }
            return -1;
        }

        int iDate = Col(DateNames), iTime = Col(TimeNames), iMerchant = Col(MerchantNames), iBizNo = Col(MerchantBizNames);
        int iCompany = Col(CardCompanyNames), iCardNo = Col(CardNoNames);
        int iSupply = Col(SupplyNames), iTax = Col(TaxNames), iService = Col(ServiceNames), iTotal = Col(TotalNames);
        int iMerchantType = Col(MerchantTypeNames), iBizType = Col(BizTypeNames), iIndustry = Col(IndustryNames);
        int iDeduction = Col(DeductionNames), iApproval = Col(ApprovalNames), iDealType = Col(DealTypeNames), iRemark = Col(RemarkNames), iIssueType = Col(IssueTypeNames);

        // 제목행 위쪽(상호·기간 부근) — 파일 종류는 이 주변의 머리말로도 잡는다
        string headerArea = string.Join(" ", rows.Take(header).SelectMany(r => r));
        // Card is the default. Cash receipt is chosen only when both the card-number and
        // card-company columns are absent, and there is also an issue-type or approval column or
        // the word "현금영수증" above the header. An approval column alone does not decide the kind
        // while card columns exist.
        FileKind kind = iCardNo < 0 && iCompany < 0 && (iIssueType >= 0 || iApproval >= 0 || headerArea.Contains("현금영수증"))
            ? FileKind.CashReceipt : FileKind.Card;

        List<Row> result = [];
        int skipped = 0;
        // Row.Line is stored as r + 1, a 1-based position in the grid.
        for (int r = header + 1; r < rows.Count; r++)
        {
            string[] row = rows[r];
            if (row.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            string Cell(int c) => c < 0 || c >= row.Length ? "" : (row[c] ?? "").Trim();
            string merchant = Cell(iMerchant);
            DateTime? date = ParseDate(Cell(iDate), out string time);
            if (date is null)
            {
                // A row without a date is counted as skipped only when its merchant cell is
                // non-empty and does not start with the total markers. Footer summary lines and
                // rows with an empty merchant are dropped without being counted.
                if (merchant.Length > 0 && !Key(merchant).StartsWith("합계", StringComparison.Ordinal) && !Key(merchant).StartsWith("총", StringComparison.Ordinal))
                {
                    skipped++;
                }
                continue;
            }

            // 금액 칸이 하나라도 읽히지 않는 줄은 건너뛴다.
            if (new[] { iSupply, iTax, iService, iTotal }.Any(c => !HometaxInvoiceFile.MoneyReadable(Cell(c))))
            {
                skipped++;
                continue;
            }

            decimal supply = BulkImportDialog.ParseMoney(Cell(iSupply));
            decimal tax = BulkImportDialog.ParseMoney(Cell(iTax));
            decimal service = BulkImportDialog.ParseMoney(Cell(iService));
            // The total comes from the total column when there is one, otherwise from the sum of
            // the parts.
            decimal total = iTotal >= 0 ? BulkImportDialog.ParseMoney(Cell(iTotal)) : supply + tax + service;
            // A zero total with non-zero parts is replaced by their sum. For example, supply 10000
            // and tax 1000 with a total cell of 0 gives a total of 11000.
            if (total == 0 && supply + tax + service != 0)
            {
                total = supply + tax + service;
            }

            string dealType = Cell(iDealType), remark = Cell(iRemark);
            // A negative total by itself already marks the row as a cancellation.
            bool isCancel = total < 0 || dealType.Contains("취소") || remark.Contains("취소");
            // 홈택스는 취소를 음수 합계로 보이기도 하고 양수로 보이기도 한다 — 거래구분이 취소면 부호가 비어 있어도 음수로 잡는다.
            if (isCancel && total > 0)
            {
                // For example, a total of 11000 with a cancel deal type becomes -11000, and supply
                // 10000 and tax 1000 become -10000 and -1000. Math.Abs keeps parts negative that
                // were already negative. A row whose total was already negative keeps its parts
                // unchanged.
                total = -total;
                supply = -Math.Abs(supply);
                tax = -Math.Abs(tax);
                service = -Math.Abs(service);
            }

            string timeText = Cell(iTime);
            // A dedicated time column wins over the time split off the date cell. The business
            // number is reduced to digits, and the approval number loses its hyphens and spaces.
            result.Add(new Row(r + 1, date.Value, timeText.Length > 0 ? timeText : time, Cell(iCompany), Cell(iCardNo),
                merchant, Digits(Cell(iBizNo)), Cell(iMerchantType), Cell(iBizType), Cell(iIndustry),
                supply, tax, service, total, Cell(iDeduction), Cell(iApproval).Replace("-", "").Replace(" ", ""), remark, isCancel));
        }

        return new ParseResult(kind, header, result, skipped);
    }

    /// <summary>홈택스 파일은 제목행 위에 상호·기간·조회건수가 있다 — 머리말 줄은 앞쪽 30줄 안에서 찾는다.</summary>
    private static int FindHeaderRow(IReadOnlyList<string[]> rows)
    {
        // At most the first 30 rows are scanned. A row qualifies only when it names a merchant, a
        // date and an amount (total or supply) column, and the first such row wins.
        for (int r = 0; r < Math.Min(rows.Count, 30); r++)
        {
            HashSet<string> cells = rows[r].Select(Key).ToHashSet();
            bool hasMerchant = MerchantNames.Any(n => cells.Contains(Key(n)));
            bool hasDate = DateNames.Any(n => cells.Contains(Key(n)));
            bool hasAmount = TotalNames.Any(n => cells.Contains(Key(n))) || SupplyNames.Any(n => cells.Contains(Key(n)));
            if (hasMerchant && hasDate && hasAmount)
            {
                return r;
            }
        }
        return -1;
    }

    /// <summary>승인일자는 <c>20260707</c>·<c>2026-07-07</c> 같은 문자 또는 엑셀 날짜코드로 온다.</summary>
    internal static DateTime? ParseDate(string text, out string time)
    {
        time = "";
        string t = (text ?? "").Trim();
        if (t.Length == 0)
        {
            return null;
        }

        // Numbers between 30000 and 80000 without a hyphen are read as OLE Automation date
        // serials, and a fractional part becomes the time, so 45000.5 gives 12:00:00. Text like
        // "20260707" is above 80000, so it falls through to the text path below.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) && serial is > 30000 and < 80000 && !t.Contains('-'))
        {
            DateTime dt = DateTime.FromOADate(serial);
            if (dt.TimeOfDay.Ticks > 0)
            {
                time = dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return dt.Date;
        }

        // The text is split at the first space into date and time. The trimmed text is non-empty,
        // so parts[0] always exists.
        string[] parts = t.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Dots and slashes become hyphens, and a trailing separator such as the one in
        // "2026.07.07." is removed.
        string date = parts[0].Replace(".", "-").Replace("/", "-").TrimEnd('-');
        if (parts.Length > 1)
        {
            time = parts[1];
        }

        // Eight bare digits are split into year, month and day, so "20260707" becomes
        // "2026-07-07".
        if (date.Length == 8 && date.All(char.IsDigit))
        {
            date = $"{date[..4]}-{date[4..6]}-{date[6..8]}";
        }

        // Both padded and unpadded month and day are accepted. Any other form returns null, and
        // Parse then treats the row as a non-data row.
        return DateTime.TryParseExact(date, ["yyyy-MM-dd", "yyyy-M-d"], CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result)
            ? result : null;
    }

    /// <summary>
    /// Uses the same digit mapping as CardTail; a null value gives an empty string.
    /// </summary>
    internal static string Digits(string value) => new((value ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// Mirrors the local Cell in Parse: a negative or out-of-range index, or a null cell, gives an
    /// empty string.
    /// </summary>
    internal static string Cell(string[] row, int index) => index < 0 || index >= row.Length ? "" : (row[index] ?? "").Trim();
}
