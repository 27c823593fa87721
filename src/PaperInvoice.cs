/*
 * Handles paper tax invoices: it numbers them by book, sheet and serial, finds same-month invoices
 * that may duplicate a new one, and summarises paper records by buyer. Next reads a year's sales
 * records through AppDb and turns the highest sequence found into the next number with FromSeq.
 * Before saving, ConfirmDuplicate calls SameMonthIssued, which uses MatchBuyer, and then
 * DuplicateMessage to decide whether to block, ask or let the save go ahead.
 * DuplicateConfirmForTest and TaxInvoiceEditForm.QuietForTest let callers skip the message boxes.
 */
namespace JalvaTec;

/// <summary>종이 세금계산서 기록 규칙.</summary>
internal static class PaperInvoice
{
    public const string Status = "종이 발급";
    public const int SheetsPerBook = 50;
    public const string PurchaseStatus = "종이 수취";
    /// <summary>
    /// When set, its result replaces the Yes/No dialog in ConfirmDuplicate, and QuietForTest is
    /// then not checked.
    /// </summary>
    internal static Func<string, bool>? DuplicateConfirmForTest;

    public static bool IsPaper(TaxInvoiceRecord r)
        => r.Status is Status or PurchaseStatus;
    public static bool IsIssuedPaper(TaxInvoiceRecord r) => r.Status == Status;

    internal sealed record No(int Book, int Sheet, string Serial)
    {
        /// <summary>
        /// Any "|" in the serial is removed, so Parse always finds exactly three parts.
        /// </summary>
        public string Stored => $"{Book}|{Sheet}|{Serial.Replace("|", "")}";
        public string Text => $"책번호 {Book}권 {Sheet}호 · 일련번호 {Serial}";
    }

    /// <summary>
    /// Returns null for null text, a count of parts other than three, or a book or sheet that is
    /// not an integer. The serial part is not checked.
    /// </summary>
    public static No? Parse(string? stored)
    {
        var p = (stored ?? "").Split('|');
        return p.Length == 3 && int.TryParse(p[0], out int b) && int.TryParse(p[1], out int s)
            ? new No(b, s, p[2]) : null;
    }

    /// <summary>
    /// Uses the digits after the last '-' in the serial, so a serial ending in "-0057" gives 57. If
    /// they do not parse to a positive number, it falls back to (Book-1)*50+Sheet, so book 2, sheet
    /// 7 also gives 57.
    /// </summary>
    private static int SeqOf(No n)
        => int.TryParse(n.Serial.Contains('-') ? n.Serial[(n.Serial.LastIndexOf('-') + 1)..] : n.Serial, out int v) && v > 0
            ? v : (n.Book - 1) * SheetsPerBook + n.Sheet;

    /// <summary>
    /// Takes the highest sequence among that year's sales records for the same normalized corp that
    /// have a parseable paper number, and adds one. If there are none, DefaultIfEmpty gives 0, so
    /// the result is book 1, sheet 1.
    /// </summary>
    public static No Next(AppDb db, string corp, int year)
    {
        string key = IssuerProfiles.NormalizeKey(db, corp);
        int max = db.GetTaxInvoices(new DateTime(year, 1, 1), new DateTime(year, 12, 31))
            .Where(r => r.Direction == "매출" && IssuerProfiles.NormalizeKey(db, r.OwnCorp) == key && Parse(r.PaperNo) != null)
            .Select(r => SeqOf(Parse(r.PaperNo)!)).DefaultIfEmpty(0).Max();
        return FromSeq(year, max + 1);
    }

    /// <summary>
    /// This is the reverse of SeqOf. For n=57 it gives book (56/50)+1=2, sheet (56%50)+1=7, and a
    /// serial made of the year and "-0057".
    /// </summary>
    public static No FromSeq(int year, int n)
        => new((n - 1) / SheetsPerBook + 1, (n - 1) % SheetsPerBook + 1,
            $"{year}-{n:0000}");

    public static int SeqOfPublic(No n) => SeqOf(n);

    /// <summary>실제 발급으로 보는 기준 — 전자, 종이, 또는 승인번호가 있는 발행 건.</summary>
    public static bool IsIssued(TaxInvoiceRecord r)
        => VatAggregate.Includes(r)
            && (TaxInvoicePage.IsElectronic(r) || IsPaper(r) || r.Status == "발행" && r.ApprovalNo.Trim().Length > 0);

    public static string WayText(TaxInvoiceRecord r)
        => TaxInvoiceIssuer.IsOutstanding(r) ? "전자 접수 확인 중"
           : TaxInvoicePage.IsElectronic(r) || r.ApprovalNo.Trim().Length > 0 ? "전자"
           : IsPaper(r) ? "종이" : "장부 기록";

    internal enum BuyerMatch { Different, Same, Review }

    /// <summary>
    /// Checks are made in order of strength. Two 10-digit business numbers decide the result. If
    /// not, two positive partner ids decide it. If neither applies, matching names with whitespace
    /// removed can only give Review, never Same. An empty candidate name gives Different.
    /// </summary>
    internal static BuyerMatch MatchBuyer(TaxInvoiceRecord existing, TaxInvoiceRecord candidate)
    {
        static string Name(string value) => string.Concat(value.Where(c => !char.IsWhiteSpace(c)));
        string oldNo = TaxInvoiceRules.Digits(existing.BusinessNumber);
        string newNo = TaxInvoiceRules.Digits(candidate.BusinessNumber);
        if (oldNo.Length == 10 && newNo.Length == 10)
            return oldNo == newNo ? BuyerMatch.Same : BuyerMatch.Different;
        if (existing.PartnerId > 0 && candidate.PartnerId > 0)
            return existing.PartnerId == candidate.PartnerId ? BuyerMatch.Same : BuyerMatch.Different;
        string name = Name(candidate.PartnerName);
        return name.Length > 0 && Name(existing.PartnerName) == name ? BuyerMatch.Review : BuyerMatch.Different;
    }

    /// <summary>
    /// Only sales records are checked, and any other direction gets an empty list. The search
    /// covers the calendar month of the issue date, leaves out the record itself by Id and modified
    /// invoices, and keeps issued or outstanding invoices of the same corp whose buyer is not
    /// Different.
    /// </summary>
    public static List<TaxInvoiceRecord> SameMonthIssued(AppDb db, TaxInvoiceRecord r)
    {
        if (r.Direction != "매출") return new();
        string key = IssuerProfiles.NormalizeKey(db, r.OwnCorp);
        DateTime from = new(r.IssueDate.Year, r.IssueDate.Month, 1), to = from.AddMonths(1).AddDays(-1);
        return db.GetTaxInvoices(from, to)
            .Where(x => x.Id != r.Id && x.Direction == "매출" && x.ModifyCode == 0 && (IsIssued(x) || TaxInvoiceIssuer.IsOutstanding(x))
                && IssuerProfiles.NormalizeKey(db, x.OwnCorp) == key && MatchBuyer(x, r) != BuyerMatch.Different)
            .OrderBy(x => x.IssueDate).ToList();
    }

    public static string? DuplicateMessage(IReadOnlyList<TaxInvoiceRecord> found, TaxInvoiceRecord r)
    {
        if (found.Count == 0) return null;
        // Review matches are listed first, and at most six lines are shown.
        var lines = found.OrderByDescending(x => MatchBuyer(x, r) == BuyerMatch.Review).Take(6)
            .Select(x => $"· {x.IssueDate:yyyy-MM-dd} · {x.PartnerName} · {UiHelpers.Money(x.SupplyAmount + x.TaxAmount)}원 · {WayText(x)}");
        // Only the supply amount is compared here; tax is not.
        bool sameAmount = found.Any(x => x.SupplyAmount == r.SupplyAmount);
        bool hasReview = found.Any(x => MatchBuyer(x, r) == BuyerMatch.Review);
        string title = hasReview ? "이름이 비슷한 거래처가 있습니다. 같은 거래인지 확인해 주세요." : found.Any(TaxInvoiceIssuer.IsOutstanding) ? "이번 달 발급했거나 접수를 확인 중인 세금계산서가 있습니다" : "이미 이번 달 발급한 세금계산서가 있습니다";
        return $"{title} — {r.PartnerName}\n" + string.Join("\n", lines)
            + (sameAmount ? "\n\n⚠ 공급가액까지 같습니다 — 두 번 발급이 아닌지 확인해 주세요." : "")
            + (hasReview ? "\n\n다른 거래임을 확인하고 계속할까요?" : "\n\n그래도 계속할까요?");
    }

    public static bool ConfirmDuplicate(System.Windows.Forms.IWin32Window owner, AppDb db, TaxInvoiceRecord r)
        => ConfirmDuplicate(owner, db, r, out _);
    internal static bool ConfirmDuplicate(System.Windows.Forms.IWin32Window owner, AppDb db, TaxInvoiceRecord r,
        out List<TaxInvoiceRecord> reviewed)
    {
        reviewed = new();
        var found = SameMonthIssued(db, r);
        // If an outstanding electronic invoice with the same buyer, tax type and amounts is found,
        // the save is blocked without asking.
        if (found.Any(x => MatchBuyer(x, r) == BuyerMatch.Same && IsPendingDuplicate(x, r)))
        {
            if (!TaxInvoiceEditForm.QuietForTest) System.Windows.Forms.MessageBox.Show(owner, "같은 금액의 전자발급이 확인 중입니다. 전송상태를 먼저 확인해 주세요.", Status);
            return false;
        }
        if (DuplicateMessage(found, r) is not { } msg) return true;
        var hits = found.Where(x => MatchBuyer(x, r) == BuyerMatch.Review).ToList();
        // More than six name-only matches cannot all be listed, so the save is refused instead of
        // asking.
        if (hits.Count > 6)
        {
            if (!TaxInvoiceEditForm.QuietForTest)
                System.Windows.Forms.MessageBox.Show(owner, "이름이 비슷한 문서가 많습니다. 거래처 카드를 먼저 확인해 주세요.", "같은 달 세금계산서 확인");
            return false;
        }
        // Because ?? binds more loosely than ||, a set hook decides the result alone. Without a
        // hook, QuietForTest returns true without showing a dialog. Otherwise the dialog starts on
        // No.
        bool ok = DuplicateConfirmForTest?.Invoke(msg)
            ?? TaxInvoiceEditForm.QuietForTest
            || System.Windows.Forms.MessageBox.Show(owner, msg, "같은 달 세금계산서 확인",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning,
                System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes;
        // The Review hits are handed back only when the user goes ahead.
        if (ok) reviewed = hits;
        return ok;
    }

    internal static bool IsPendingDuplicate(TaxInvoiceRecord pending, TaxInvoiceRecord paper)
        => TaxInvoiceIssuer.IsOutstanding(pending)
            && pending.TaxType == paper.TaxType
            && pending.SupplyAmount == paper.SupplyAmount
            && pending.TaxAmount == paper.TaxAmount;

    internal sealed record SumRow(string BizNo, string Name, int Count, decimal Supply, decimal Tax);
    /// <summary>
    /// Groups by the digits of the business number. When there are no digits, it groups by "명:"
    /// plus the trimmed name, and those groups get an empty BizNo, so they sort first. The name
    /// shown comes from the group's latest record.
    /// </summary>
    public static List<SumRow> Summary(IEnumerable<TaxInvoiceRecord> rows)
        => rows.Where(r => r.Direction == "매출" && IsPaper(r))
            .GroupBy(r => { string n = TaxInvoiceRules.Digits(r.BusinessNumber); return n.Length > 0 ? n : "명:" + r.PartnerName.Trim(); })
            .Select(g => new SumRow(TaxInvoiceRules.Digits(g.First().BusinessNumber),
                                    g.OrderByDescending(x => x.IssueDate).First().PartnerName.Trim(),
                                    g.Count(), g.Sum(x => x.SupplyAmount), g.Sum(x => x.TaxAmount)))
            .OrderBy(r => r.BizNo, StringComparer.Ordinal).ThenBy(r => r.Name, StringComparer.CurrentCulture).ToList();

    /// <summary>오늘이 속한 부가세 반기 기간.</summary>
    public static (DateTime From, DateTime To) CurrentHalf(DateTime today)
        => VatAggregate.HalfPeriod(today.Year, today.Month <= 6 ? 1 : 2);

    /// <summary>한 방향(매출/매입)의 전자·종이·장부 기록 건수와 공급가액 표시.</summary>
    public static string SplitText(IEnumerable<TaxInvoiceRecord> rows, string direction, bool isTax)
    {
        var g = rows.Where(x => x.Direction == direction && VatAggregate.Includes(x) && VatAggregate.IsTaxInvoice(x) == isTax).ToList();
        var el = g.Where(x => TaxInvoicePage.IsElectronic(x) || x.ApprovalNo.Trim().Length > 0).ToList();
        var pa = g.Where(IsPaper).ToList();
        // Records that are neither electronic nor paper count as ledger-only, and they are shown
        // only when the count is above zero.
        int other = g.Count - el.Count - pa.Count;
        return $"전자 {el.Count}건 {UiHelpers.Money(el.Sum(x => x.SupplyAmount))}원 · 종이 {pa.Count}건 {UiHelpers.Money(pa.Sum(x => x.SupplyAmount))}원"
            + (other > 0 ? $" · 장부 기록 {other}건" : "");
    }
}
