/*
 * Builds a per-partner statement of receivables (sales) or payables (purchases). The constructor
 * computes an opening balance over the thirty years before the period, then fills Lines with the
 * period's ledger rows and collapsed payments, sorted by date with payments after charges on the
 * same day. Ordered attaches running balances to those lines once, caches them and optionally
 * regroups them newest first. The print document, direct PDF, preview and stacked-image paths then
 * cut that list into 30-row pages for DrawRowsPage. CloudRows and CloudMeta turn the same figures
 * into a table for online publishing; a successful publish sets CloudUrl, which QrPayload prefers.
 * BulkTotals computes the same opening and period totals for every partner at once without
 * building lines.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
namespace JalvaTec;

/// <summary>상대별 미수(거래처에서 받을 돈)/미지급(매입처에 줄 돈) 내역서.
/// 이월 잔액, 기간 거래·입금(지급) 줄과 누적 잔액, 기간 합계를 A4로 출력·저장한다. 한 페이지에 30줄.</summary>
internal sealed class PartnerStatementRenderer : IStatementRenderer
{
    /// <summary>한 페이지의 품목 줄 수.</summary>
    public const int RowsPerPage = 30;
    private readonly AppDb _db;
    /// <summary>품목 이름을 한 줄에 적는 폭(한글은 2칸으로 센다).</summary>
    internal const int ItemChunkWidth = 40;
    /// <summary>
    /// Cache filled on the first read of Ordered and never reset, so it reflects Lines as Build
    /// left them in the constructor.
    /// </summary>
    private List<(ReportLine L, decimal Balance)>? _ordered;

    /// <summary>상대별 "새로 거래한 순"(최근 거래부터, 잔액은 거꾸로). 거래처·매입처별로
    /// 따로 기억한다. 거짓이면 옛 방식(거래일순, 처음에 이월잔액).</summary>
    public bool NewestFirst { get; }

    public static string NewestFirstKey(long partnerId) => $"statement.newest_first.{partnerId}";

    /// <summary>
    /// Only the stored text "1" turns newest-first on; a missing setting or any other value keeps
    /// the date-order layout.
    /// </summary>
    public static bool NewestFirstFor(AppDb db, long partnerId)
        => db.GetSetting(NewestFirstKey(partnerId), "") == "1";

    /// <summary>상대별 품목을 어떻게 적나(0 요약, 1 다 적기, 2 품목별 단가·금액).</summary>
    public const int ViewSummary = 0, ViewNames = 1, ViewLines = 2;
    /// <summary>
    /// Indexed by the ViewSummary, ViewNames and ViewLines values 0, 1 and 2.
    /// </summary>
    public static readonly string[] ItemViewNames = { "요약(○○ 외 N건)", "품목 다 적기", "품목별 줄(단가·금액)" };
    public static string ItemViewKey(long partnerId) => $"statement.item_view.{partnerId}";
    /// <summary>
    /// Falls back to ViewSummary when the setting is missing, not a number, or outside 0 to 2.
    /// </summary>
    public static int ItemViewFor(AppDb db, long partnerId)
        => int.TryParse(db.GetSetting(ItemViewKey(partnerId), ""), out var v) && v is >= ViewSummary and <= ViewLines ? v : ViewSummary;
    public int ItemView { get; }

    public TransactionKind Kind { get; }
    public Partner Partner { get; }
    public DateTime From { get; }
    public DateTime To { get; }
    public decimal OpeningBalance { get; private set; }
    public List<ReportLine> Lines { get; } = new List<ReportLine>();

    public PartnerStatementRenderer(AppDb db, TransactionKind kind, Partner partner, DateTime from, DateTime to,
        bool? newestFirst = null, int? itemView = null)
    {
        _db = db;
        // Explicit arguments override the stored per-partner settings; passing null reads the
        // settings instead.
        NewestFirst = newestFirst ?? NewestFirstFor(db, partner.Id);
        ItemView = itemView ?? ItemViewFor(db, partner.Id);
        Kind = kind;
        Partner = partner;
        // Time-of-day parts are dropped so that all period queries work on whole dates.
        From = from.Date;
        To = to.Date;
        // Must stay last, because Build reads Kind, Partner, From, To and ItemView.
        Build();
    }

    /// <summary>게시된 온라인 내역의 주소. 있으면 QR이 이 주소를 담는다.</summary>
    public string? CloudUrl { get; set; }

    /// <summary>온라인 게시용 표. 이월 줄은 옛 방식이면 처음, 새로 거래한 순이면 마지막에 둔다.</summary>
    internal List<CentralPublisher.PublishRow> CloudRows()
    {
        var rows = new List<CentralPublisher.PublishRow>
        {
            new CentralPublisher.PublishRow("이월 잔액", "이월", "", 0m, 0m, 0m, UiHelpers.Money(OpeningBalance))
        };
        // Same running-balance rule as Ordered. Continuation lines carry zero charge and paid, so
        // they leave the balance unchanged.
        decimal balance = OpeningBalance;
        var body = new List<(ReportLine Line, CentralPublisher.PublishRow Row)>();
        foreach (var line in Lines)
        {
            balance += line.Charge - line.Paid;
            // Continuation rows carry only the description and item amount; they get no date, type
            // or balance.
            body.Add((line, line.Continuation
                ? new CentralPublisher.PublishRow(line.Description, "", "", 0m, 0m, line.ItemAmount ?? 0m, "")
                : new CentralPublisher.PublishRow(line.Description, line.Type, line.Date.ToString("yyyy-MM-dd"), 0m, line.Paid, line.Charge, UiHelpers.Money(balance))));
        }
        // Body rows are reversed by transaction unit, and the opening row is moved from the front
        // to the end so that it follows the oldest entry.
        if (NewestFirst)
        {
            rows.AddRange(NewestFirstOrder(body, x => x.Line).Select(x => x.Row));
            var opening = rows[0];
            rows.RemoveAt(0);
            rows.Add(opening);
            return rows;
        }
        rows.AddRange(body.Select(x => x.Row));
        return rows;
    }

    /// <summary>온라인 게시용 머리말·열 이름·합계.</summary>
    internal Dictionary<string, object> CloudMeta()
    {
        string label = Kind == TransactionKind.Sale ? "미수 잔액" : "미지급 잔액";
        var meta = new Dictionary<string, object>();
        meta["title"] = DocTitle(Kind);
        meta["period"] = $"{From:yyyy-MM-dd} ~ {To:yyyy-MM-dd}";
        meta["printed"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // For purchases the partner is the supplier; for sales it is the company name from
        // settings.
        meta["supplier"] = Kind == TransactionKind.Purchase ? Partner.Name : _db.GetSetting("company.name", "");
        // The generic table keys are relabelled as the date, type, content, charge and paid
        // columns, and remark is labelled as the balance at 111.
        meta["columns"] = new Dictionary<string, object>
        {
            ["unit"] = "날짜",
            ["specification"] = "구분",
            ["name"] = "내용",
            ["amount"] = "거래금액",
            ["unit_price"] = PaidHeader
        };
        meta["order"] = new[] { "unit", "specification", "name", "amount", "unit_price", "remark" };
        meta["widths"] = new Dictionary<string, object>
        {
            ["unit"] = "84px",
            ["specification"] = "40px",
            ["amount"] = "76px",
            ["unit_price"] = "70px",
            ["remark"] = "76px"
        };
        meta["remark_label"] = "잔액";
        meta["total_label"] = label;
        meta["total"] = (double)FinalBalance;
        meta["footer"] = new[]
        {
            $"기간 거래합계: {UiHelpers.Money(TotalCharges)}원      기간 {PaidHeader.Replace("액", "")}합계: {UiHelpers.Money(TotalPaid)}원",
            label + ": " + UiHelpers.Money(FinalBalance) + "원"
        };
        return meta;
    }

    /// <summary>내역을 온라인에 게시하고 주소를 CloudUrl에 둔다. 실패하면 거짓.</summary>
    public async Task<bool> PublishToCloudAsync(AppDb db)
    {
        try
        {
            // On success the published address is kept in CloudUrl for QrPayload. Any exception is
            // swallowed and leaves CloudUrl as it was.
            CloudUrl = (await CentralPublisher.PublishTableAsync(db, Partner.Name, To, CloudRows(), FinalBalance, "ledger", CloudMeta(), 8)).Url;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>QR에 담을 내용: 게시 주소, 미수면 폰 포털 주소, 그 밖엔 요약 글.</summary>
    internal string QrPayload()
    {
        // A published address wins. Otherwise sales statements use the phone portal address when
        // the phone service is reachable, and anything else falls back to a one-line text summary.
        if (CloudUrl != null) return CloudUrl;
        string? payload = Kind == TransactionKind.Sale && WebShareService.PhoneReachable
            ? WebShareService.GetOrCreateReceivablePortalUrl(_db, Partner.Id)
            : null;
        string label = Kind == TransactionKind.Sale ? "미수 잔액" : "미지급 잔액";
        return payload ?? $"{DocName(Kind)} {Partner.Name} {From:yyyy-MM-dd}~{To:yyyy-MM-dd} 거래 {UiHelpers.Money(TotalCharges)}원 {PaidHeader.Replace("액", "")} {UiHelpers.Money(TotalPaid)}원 {label} {UiHelpers.Money(FinalBalance)}원";
    }

    public static string DocName(TransactionKind kind) => kind == TransactionKind.Purchase ? "매입내역서" : "매출내역서";

    /// <summary>
    /// Puts a space between characters for the spaced-out title, e.g. "매입내역서" becomes "매 입 내 역 서".
    /// </summary>
    public static string DocTitle(TransactionKind kind) => string.Join(" ", DocName(kind).ToCharArray());

    public static (string To, string From) HeaderParties(TransactionKind kind, string partnerName, string company, string companyPhone)
    {
        // Uses a default name when no company name is set; the phone part is appended only when a
        // phone number is stored.
        string self = (string.IsNullOrEmpty(company) ? "바로장부" : company) + (string.IsNullOrEmpty(companyPhone) ? "" : "  ☎ " + companyPhone);
        // For purchases the partner is the seller. For sales the statement is addressed to the
        // partner and the company is the supplier.
        if (kind == TransactionKind.Purchase) return ("매입처: " + partnerName, "매입자: " + self);
        return (partnerName + " 귀하", "공급자: " + self);
    }

    public decimal TotalCharges => Lines.Sum(x => x.Charge);
    public decimal TotalPaid => Lines.Sum(x => x.Paid);
    /// <summary>
    /// Equals the running balance of the last line in date order.
    /// </summary>
    public decimal FinalBalance => OpeningBalance + TotalCharges - TotalPaid;
    public bool HasActivity => Lines.Count > 0 || OpeningBalance != 0;

    private string PaidHeader => Kind == TransactionKind.Sale ? "입금액" : "지급액";

    /// <summary>이월 잔액을 셀 때의 시작일(30년 전).</summary>
    private static DateTime OpeningFrom => DateTime.Today.AddYears(-30);

    /// <summary>
    /// Selects the payment category that offsets this kind of charge in both Build and BulkTotals.
    /// </summary>
    private static string PaymentKindOf(TransactionKind kind) => kind == TransactionKind.Sale ? "수금" : "지급";

    /// <summary>모든 상대의 이월 잔액·기간 줄 수·기간 합계를 한 번에 계산한다.</summary>
    internal static Dictionary<long, Totals> BulkTotals(AppDb db, TransactionKind kind, DateTime from, DateTime to)
    {
        // Mirrors Build for every partner: opening balance from the thirty-year window before the
        // period, plus period counts and sums.
        from = from.Date;
        to = to.Date;
        string paymentKind = PaymentKindOf(kind);
        DateTime openingFrom = OpeningFrom;
        // The opening window ends the day before the period, so no date is counted twice.
        DateTime openingTo = from.AddDays(-1);
        var chargesBefore = db.GetPartnerChargeTotalsBefore(kind, openingFrom, openingTo);
        var paymentsBefore = db.AggPaymentsByPartner(paymentKind, openingFrom, openingTo);
        var periodLines = db.GetPeriodLinesByPartner(kind, from, to);
        var periodPayments = db.AggPaymentsByPartner(paymentKind, from, to);
        var totals = new Dictionary<long, Totals>();
        // Takes the union of partner ids from all four sources, so a partner with only payments,
        // or only an old balance, still gets an entry.
        foreach (long id in chargesBefore.Keys.Concat(paymentsBefore.Keys).Concat(periodLines.Keys).Concat(periodPayments.Keys).Distinct())
        {
            var lines = periodLines.GetValueOrDefault(id);
            var payments = periodPayments.GetValueOrDefault(id);
            // Sources without an entry for this id contribute a default, zero-valued tuple or
            // value.
            totals[id] = new Totals(chargesBefore.GetValueOrDefault(id) - paymentsBefore.GetValueOrDefault(id).Item2,
                lines.Item1 + payments.Item1, lines.Item2, payments.Item2);
        }
        return totals;
    }

    private void Build()
    {
        string paymentKind = PaymentKindOf(Kind);
        string chargeLabel = Kind == TransactionKind.Sale ? "매출" : "매입";
        string paidLabel = Kind == TransactionKind.Sale ? "입금" : "지급";
        DateTime openingFrom = OpeningFrom;
        // Everything before From, back to OpeningFrom, goes into the opening balance.
        decimal chargedBefore = _db.GetPartnerChargeTotal(Kind, Partner.Id, openingFrom, From.AddDays(-1));
        decimal paidBefore = _db.AggPaymentTotal(Partner.Id, paymentKind, openingFrom, From.AddDays(-1));
        OpeningBalance = chargedBefore - paidBefore;

        var lines = new List<ReportLine>();
        // Item details are queried only when the view needs them; in the summary view itemsByRow
        // stays null.
        var itemsByRow = ItemView != ViewSummary ? _db.AggPartnerPeriodItemNames(Kind, Partner.Id, From, To) : null;
        foreach (LedgerRow row in _db.GetLedgerRows(Kind, Partner.Id, From, To, null))
        {
            // A ledger row with no item data falls back to a single summary line, even in the item
            // views.
            if (itemsByRow == null || !itemsByRow.TryGetValue(row.Id, out var items) || items.Count == 0)
            {
                lines.Add(new ReportLine(row.Date, chargeLabel, row.Summary, row.TotalAmount, 0m));
            }
            else if (ItemView == ViewLines)
            {
                // In the line view the header line carries the row total. Each item then follows
                // as a continuation with zero charge, showing name, quantity with Item3 appended,
                // and the price after "@". Its own amount goes in ItemAmount.
                lines.Add(new ReportLine(row.Date, chargeLabel, $"품목 {items.Count}건", row.TotalAmount, 0m));
                foreach (var item in items)
                    lines.Add(new ReportLine(row.Date, chargeLabel,
                        $">> {item.Item1.Trim()} {Qty(item.Item2)}{item.Item3.Trim()} @{UiHelpers.Money(item.Item4)}",
                        0m, 0m, true, item.Item5));
            }
            else
            {
                // In the names view the first chunk carries the row total; further chunks are
                // zero-amount continuations. ItemChunks always returns at least one element.
                var chunks = ItemChunks(items.Select(x => (x.Item1, x.Item2)));
                lines.Add(new ReportLine(row.Date, chargeLabel, chunks[0], row.TotalAmount, 0m));
                foreach (string chunk in chunks.Skip(1))
                    lines.Add(new ReportLine(row.Date, chargeLabel, chunk, 0m, 0m, true));
            }
        }
        // PaymentGroups.Collapse merges payments into lines, and each line enters as a paid line
        // for its group total.
        foreach (PaymentGroups.Line payment in PaymentGroups.Collapse(_db.GetPayments(Partner.Id, paymentKind, From, To)))
            lines.Add(new ReportLine(payment.Main.Date, paidLabel, PaymentGroups.MemoText(payment, paidLabel), 0m, payment.Total));

        Lines.Clear();
        // OrderBy is stable and false sorts before true, so a sale and a payment on the same date
        // list the sale first. Continuation lines share their header's date and type, so they stay
        // right after it.
        Lines.AddRange(lines.OrderBy(x => x.Date).ThenBy(x => x.Type == paidLabel));
    }

    /// <summary>품목 "이름 수량"을 쉼표로 이어 ItemChunkWidth 폭 안에서 여러 줄로 나눈다.</summary>
    internal static List<string> ItemChunks(IEnumerable<(string Name, decimal Quantity)> items)
    {
        // Characters at or above U+1100, which covers Hangul, count as two columns; everything
        // else counts as one.
        static int Width(string text) => text.Sum(ch => ch >= '\u1100' ? 2 : 1);

        var chunks = new List<string>();
        string current = "";
        foreach (var (name, quantity) in items)
        {
            string part = name.Trim() + " " + Qty(quantity);
            // Starts a new chunk when the ", " separator plus the next part would pass 40 columns,
            // e.g. 30 + 2 + 12 = 44. A single overlong part is still placed alone.
            if (current.Length > 0 && Width(current) + 2 + Width(part) > ItemChunkWidth)
            {
                // The trailing comma shows that the list goes on in the next line.
                chunks.Add(current + ",");
                current = part;
            }
            else
            {
                current = current.Length == 0 ? part : current + ", " + part;
            }
        }
        // Empty input yields a single empty string.
        chunks.Add(current);
        return chunks;
    }

    internal static string ItemNamesLine(IEnumerable<(string Name, decimal Quantity)> items)
        => string.Join(", ", items.Select(x => x.Name.Trim() + " " + Qty(x.Quantity)));

    /// <summary>
    /// Uses the invariant culture with thousands separators and up to three decimals, e.g. 1234.5
    /// gives "1,234.5" and 2 gives "2".
    /// </summary>
    private static string Qty(decimal quantity) => quantity.ToString("#,0.###", System.Globalization.CultureInfo.InvariantCulture);

    internal List<(ReportLine L, decimal Balance)> Ordered
    {
        get
        {
            if (_ordered != null) return _ordered;
            // Balances are accumulated in date order before any reordering. In newest-first mode
            // each row still shows the balance as of that transaction.
            decimal balance = OpeningBalance;
            var ordered = Lines.Select(l =>
            {
                balance += l.Charge - l.Paid;
                return (L: l, Balance: balance);
            }).ToList();
            if (NewestFirst) ordered = NewestFirstOrder(ordered, x => x.L);
            return _ordered = ordered;
        }
    }

    /// <summary>새로 거래한 순 배치. 거꾸로 보여 줄 때 묶음 품목의 "이어서" 줄이 대표 줄 앞에 오지 않도록
    /// 거래건(대표 줄+이어서)을 한 덩어리로 뒤집는다.</summary>
    internal static List<T> NewestFirstOrder<T>(List<T> rows, Func<T, ReportLine> line)
    {
        var units = new List<List<T>>();
        foreach (var row in rows)
        {
            // A continuation joins the previous unit; a continuation with no unit before it starts
            // its own.
            if (line(row).Continuation && units.Count > 0) units[^1].Add(row);
            else units.Add(new List<T> { row });
        }
        // Whole units are reversed, keeping each header before its items, e.g. [A, A-items, B]
        // becomes [B, A, A-items].
        units.Reverse();
        return units.SelectMany(u => u).ToList();
    }

    /// <summary>실제 인쇄와 같은 기본값: A4, 세로 방향, 저장된 여백.
    /// 미리보기와 PDF가 폼 설정을 물려받아 실제 출력과 다른 적이 있어, 한곳에서만 정한다.</summary>
    public void ConfigureDocument(PrintDocument doc)
    {
        PrintSupport.ApplySavedPrinter(doc.PrinterSettings, _db, PrintSupport.PartnerStatementPrinterKeys);
        doc.DefaultPageSettings.PaperSize = PrintSupport.A4(doc);
        doc.DefaultPageSettings.Landscape = false;
        // The RowsPerPage value 30 also serves as every margin, before the saved offset is
        // applied.
        doc.DefaultPageSettings.Margins = PrintSupport.WithOffset(_db, new Margins(RowsPerPage, RowsPerPage, RowsPerPage, RowsPerPage));
    }

    /// <summary>인쇄·미리보기에 쓰는 문서. 페이지마다 30줄씩 그린다.</summary>
    public PrintDocument CreateDocument()
    {
        var doc = new PicturePrintDocument();
        ConfigureDocument(doc);
        int printIndex = 0;
        // Resetting on BeginPrint lets the same document print again, for example after a preview
        // pass.
        doc.BeginPrint += (_, _) => printIndex = 0;
        doc.PrintPage += (_, e) =>
        {
            var rows = Ordered.Skip(printIndex).Take(RowsPerPage).ToList();
            bool first = printIndex == 0;
            printIndex += rows.Count;
            // With zero lines the first page is also the last, so it still shows the totals and
            // the opening row.
            bool last = printIndex >= Lines.Count;
            int pages = Math.Max(1, (int)Math.Ceiling(Lines.Count / (double)RowsPerPage));
            // The page number comes from rows consumed, e.g. with 45 lines page one reaches 30 and
            // gives 1, page two reaches 45 and gives ceil(1.5) = 2 of 2.
            int pageNo = Math.Max(1, (int)Math.Ceiling(printIndex / (double)RowsPerPage));
            DrawRowsPage(e.Graphics!, PrintSupport.SafeBounds(e), rows, first, last,
                pages > 1 ? $"{pageNo} / {pages}" : null);
            e.HasMorePages = !last;
        };
        return doc;
    }

    /// <summary>PDF 저장. "Microsoft Print to PDF" 프린터로 파일에 인쇄한다. 프린터가 없으면 거짓.</summary>
    public bool SavePdf(string path)
    {
        // Returns false without printing when no printer with that name is installed.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Any(x => x.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase))) return false;
        using var doc = CreateDocument();
        doc.PrinterSettings.PrinterName = "Microsoft Print to PDF";
        doc.PrinterSettings.PrintToFile = true;
        doc.PrinterSettings.PrintFileName = path;
        doc.Print();
        return true;
    }

    /// <summary>프린터가 없어도 같은 레이아웃(DrawRowsPage)으로 PDF를 직접 조립한다.</summary>
    public byte[] BuildPdfDirect(int scale = 2)
    {
        var pages = new List<ImagePdf.JpegPage>();
        for (int page = 0; page < TotalPages; page++)
        {
            int start = page * RowsPerPage;
            var rows = Ordered.Skip(start).Take(RowsPerPage).ToList();
            // The bitmap is scale times the 96dpi A4 size, and the ScaleTransform below lets
            // drawing use A4 pixel coordinates.
            using var bmp = new Bitmap(A4Pixels.Width * scale, A4Pixels.Height * scale);
            bmp.SetResolution(96f, 96f);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.ScaleTransform(scale, scale);
                DrawRowsPage(g, new Rectangle(24, 24, A4Pixels.Width - 48, A4Pixels.Height - 48), rows, page == 0,
                    start + rows.Count >= Lines.Count, TotalPages > 1 ? $"{page + 1} / {TotalPages}" : null);
            }
            // 595 is the A4 width in PDF points, so the factor maps bitmap pixels to points, e.g.
            // 595 / 1588 at scale 2.
            pages.Add(ImagePdf.Jpeg(bmp, 595f / (A4Pixels.Width * scale), 90L));
        }
        return ImagePdf.FromJpegs(pages);
    }

    /// <summary>미리보기가 그릴 첫 페이지 비트맵.</summary>
    public Bitmap RenderFirstPage(Size size)
    {
        var bmp = new Bitmap(size.Width, size.Height);
        using Graphics g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // The page counts as last only when every line fits on it; the caller owns and disposes
        // the returned bitmap.
        DrawRowsPage(g, new Rectangle(24, 24, size.Width - 48, size.Height - 48), Ordered.Take(RowsPerPage).ToList(), true, Lines.Count <= RowsPerPage,
            Lines.Count > RowsPerPage ? $"1 / {TotalPages}" : null);
        return bmp;
    }

    /// <summary>
    /// At least one page even with no lines, e.g. 61 lines give 3.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(Lines.Count / (double)RowsPerPage));

    /// <summary>모든 페이지를 세로로 이어 붙인 한 장 이미지. 배율을 주지 않으면 4쪽 이하는 2배, 그보다 많으면 1배.</summary>
    public Bitmap RenderImage(int scale = 0)
    {
        int pages = TotalPages;
        if (scale <= 0) scale = pages <= 4 ? 2 : 1;
        int w = A4Pixels.Width * scale, h = A4Pixels.Height * scale;
        // Pages are stacked with 14-pixel grey gaps, e.g. three pages at scale 1 give 1123 × 3 +
        // 28 = 3397 pixels.
        var bmp = new Bitmap(w, h * pages + 14 * (pages - 1));
        using Graphics g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(229, 231, 235));
        for (int page = 0; page < pages; page++)
        {
            int start = page * RowsPerPage;
            var rows = Ordered.Skip(start).Take(RowsPerPage).ToList();
            // Saving and restoring the state keeps each page's translate and scale from adding up.
            GraphicsState state = g.Save();
            g.TranslateTransform(0, page * (h + 14));
            g.FillRectangle(Brushes.White, 0, 0, w, h);
            g.ScaleTransform(scale, scale);
            DrawRowsPage(g, new Rectangle(24, 24, A4Pixels.Width - 48, A4Pixels.Height - 48), rows, page == 0,
                start + rows.Count >= Lines.Count, pages > 1 ? $"{page + 1} / {pages}" : null);
            g.Restore(state);
        }
        return bmp;
    }

    /// <summary>
    /// Saves as PNG at the default scale chosen by RenderImage.
    /// </summary>
    public void SaveImage(string path) { using var bmp = RenderImage(); bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); }

    /// <summary>
    /// Uses lines and a start balance supplied by the caller instead of Ordered, and draws them in
    /// the order given.
    /// </summary>
    public void DrawPage(Graphics g, Rectangle bounds, List<ReportLine> lines, decimal startBalance, bool isFirstPage, bool isLastPage, string? pageInfo)
    {
        decimal balance = startBalance;
        var rows = lines.Select(l => { balance += l.Charge - l.Paid; return (l, balance); }).ToList();
        DrawRowsPage(g, bounds, rows, isFirstPage, isLastPage, pageInfo);
    }

    private void DrawRowsPage(Graphics g, Rectangle bounds, List<(ReportLine L, decimal Balance)> rows, bool isFirstPage, bool isLastPage, string? pageInfo)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        int x = bounds.Left, y = bounds.Top, w = bounds.Width;
        using var pen = new Pen(Color.Black, 1f);
        using var titleFont = new Font("맑은 고딕", 22, FontStyle.Bold);
        using var headerFont = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        using var bodyFont = new Font("맑은 고딕", 9);
        using var totalFont = new Font("맑은 고딕", 13, FontStyle.Bold);
        using var brush = new SolidBrush(Color.Black);
        string title = DocTitle(Kind);
        var titleSize = g.MeasureString(title, titleFont);
        g.DrawString(title, titleFont, brush, x + (w - titleSize.Width) / 2, y);
        // The title is drawn on every page; the party header and the period line appear only on
        // the first.
        y += 48;
        if (isFirstPage)
        {
            var (toLine, fromLine) = HeaderParties(Kind, Partner.Name, _db.GetSetting("company.name", ""), _db.GetSetting("company.phone", ""));
            g.DrawString(toLine, headerFont, brush, x, y);
            var rightHeader = g.MeasureString(fromLine, bodyFont);
            g.DrawString(fromLine, bodyFont, brush, x + w - rightHeader.Width, y + 2);
            y += 24;
            g.DrawString($"기간: {From:yyyy-MM-dd} ~ {To:yyyy-MM-dd}    (출력 {DateTime.Now:yyyy-MM-dd HH:mm})", bodyFont, brush, x, y);
            y += 26;
        }
        float unit = bounds.Width / 100f;
        // Column shares of 12, 8, 36, 15, 14 and 15 percent add up to the full width.
        var columns = new[] { (int)(12 * unit), (int)(8 * unit), (int)(36 * unit), (int)(15 * unit), (int)(14 * unit), (int)(15 * unit) };
        var header = new[] { "날짜", "구분", "내용", "거래금액", PaidHeader, "잔액" };
        // FitColumns adjusts this page's own array, so column widths can differ from page to page.
        FitColumns(g, bodyFont, headerFont, columns, rows);
        DrawRow(g, pen, headerFont, brush, x, y, columns, header, true);
        y += headerFont.Height + 10;

        // In date order the opening row comes only at the top of the first page.
        if (isFirstPage && !NewestFirst)
        {
            // 옛 방식(거래일순)만 처음에 이월을 둔다. 새로 거래한 순은 마지막 페이지 끝에 둔다.
            DrawRow(g, pen, bodyFont, brush, x, y, columns, new[] { "", "이월", "이월 잔액", "", "", UiHelpers.Money(OpeningBalance) }, false);
            y += bodyFont.Height + 10;
        }
        // Only the first row on a page can be a resumed continuation. It gets the date and the
        // "이어서" marker so that a transaction split across pages stays readable.
        bool resumed = true;
        foreach (var (line, balance) in rows)
        {
            bool marker = line.Continuation && resumed;
            resumed = false;
            // Continuation lines show their item amount instead of a charge and leave the balance
            // cell blank.
            DrawRow(g, pen, bodyFont, brush, x, y, columns, new[] { line.Continuation && !marker ? "" : line.Date.ToString("yyyy-MM-dd"), marker ? "이어서" : line.Continuation ? "" : line.Type, line.Description, line.Charge == 0 ? line.AmountText : UiHelpers.Money(line.Charge), line.Paid == 0 ? "" : UiHelpers.Money(line.Paid), line.Continuation ? "" : UiHelpers.Money(balance) }, false);
            y += bodyFont.Height + 10;
        }
        if (isLastPage && NewestFirst)
        {
            DrawRow(g, pen, bodyFont, brush, x, y, columns, new[] { "", "이월", "이월 잔액", "", "", UiHelpers.Money(OpeningBalance) }, false);
            y += bodyFont.Height + 10;
        }

        if (isLastPage)
        {
            y += 12;
            decimal charges = TotalCharges, paid = TotalPaid, balance = FinalBalance;
            g.DrawLine(pen, x, y, x + w, y);
            y += 10;
            g.DrawString($"기간 거래합계: {UiHelpers.Money(charges)}원      기간 {PaidHeader.Replace("액", "")}합계: {UiHelpers.Money(paid)}원", headerFont, brush, x, y);
            y += 26;
            string label = Kind == TransactionKind.Sale ? "미수 잔액" : "미지급 잔액";
            string summary = $"{label}: {UiHelpers.Money(balance)}원";
            var summarySize = g.MeasureString(summary, totalFont);
            g.DrawString(summary, totalFont, brush, x + w - summarySize.Width, y);
            y += 44;
            string payload = QrPayload();
            bool isUrl = payload.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            // The 128-pixel QR is drawn only when it fits above the bottom edge with 10 pixels to
            // spare. The caption appears only when QrRender.Draw reports success.
            if (y + 128 < bounds.Bottom - 10 && QrRender.Draw(g, new Rectangle(x, y, 128, 128), payload))
                g.DrawString(isUrl ? "QR을 찍으면 폰에서 이 내역을 볼 수 있습니다" : "QR을 찍으면 요약을 확인할 수 있습니다", bodyFont, brush, x + 128 + 8, y + 64 - bodyFont.Height / 2);
        }
        if (pageInfo != null) g.DrawString(pageInfo, bodyFont, brush, x + w - 60, bounds.Bottom - bodyFont.Height - 2); // 페이지 번호는 항상 맨 아래 우측.
    }

    /// <summary>날짜·구분·금액 열이 내용을 다 담도록 넓히고, 그만큼 내용 열을 줄인다(내용 열은 3분의 1 아래로 줄이지 않는다).</summary>
    internal void FitColumns(Graphics g, Font bodyFont, Font headerFont, int[] columns, List<(ReportLine L, decimal Balance)> rows)
    {
        var need = new float[columns.Length];
        void Need(int index, string text, Font font)
        {
            if (text.Length > 0) need[index] = Math.Max(need[index], g.MeasureString(text, font).Width + 10);
        }

        // The sample date reserves the width of any yyyy-MM-dd date, whatever this page's rows
        // hold.
        Need(0, "2026-12-31", bodyFont);
        Need(0, "날짜", headerFont);
        Need(1, "이어서", bodyFont);
        Need(1, "구분", headerFont);
        Need(3, "거래금액", headerFont);
        Need(4, PaidHeader, headerFont);
        Need(5, "잔액", headerFont);
        Need(5, UiHelpers.Money(OpeningBalance), bodyFont);
        foreach (var (line, balance) in rows)
        {
            Need(1, line.Type, bodyFont);
            Need(3, line.Charge == 0 ? line.AmountText : UiHelpers.Money(line.Charge), bodyFont);
            Need(4, line.Paid == 0 ? "" : UiHelpers.Money(line.Paid), bodyFont);
            Need(5, UiHelpers.Money(balance), bodyFont);
        }
        // The floor is fixed at one third of the initial content width, before any column takes
        // space from it.
        int floorWidth = columns[2] / 3;
        // Columns are widened in priority order: date, charge, balance, paid, type. Each takes
        // only what remains above the floor, e.g. content 300 has floor 100, so all widening
        // together can take at most 200.
        foreach (int column in new[] { 0, 3, 5, 4, 1 })
        {
            int extra = Math.Min((int)Math.Ceiling(need[column]) - columns[column], columns[2] - floorWidth);
            // A negative extra is ignored, so columns are widened but never narrowed.
            if (extra > 0) { columns[column] += extra; columns[2] -= extra; }
        }
    }

    private static void DrawRow(Graphics g, Pen pen, Font font, Brush brush, int x, int y, int[] widths, string[] values, bool header)
    {
        // Row height is the font height plus 10, the same step DrawRowsPage adds to y after each
        // row.
        int height = font.Height + 10;
        int cx = x;
        for (int i = 0; i < widths.Length; i++)
        {
            var rect = new Rectangle(cx, y, widths[i], height);
            if (header) g.FillRectangle(Brushes.Gainsboro, rect);
            g.DrawRectangle(pen, rect);
            // 내용만 왼쪽, 숫자는 오른쪽으로 정렬한다.
            using var format = new StringFormat { Alignment = i == 2 ? StringAlignment.Near : i >= 3 ? StringAlignment.Far : StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // Text gets 3 pixels of side padding and is cut with an ellipsis instead of wrapping.
            var inner = Rectangle.Inflate(rect, -3, 0);
            g.DrawString(i < values.Length ? values[i] : "", font, brush, inner, format);
            cx += widths[i];
        }
    }

    /// <summary>96dpi 기준 A4 크기(픽셀).</summary>
    public static readonly Size A4Pixels = new Size(794, 1123);

    /// <summary>내역서 한 줄. Continuation은 앞 거래건에 이어지는 품목 줄.</summary>
    public sealed record ReportLine(DateTime Date, string Type, string Description, decimal Charge, decimal Paid, bool Continuation = false, decimal? ItemAmount = null)
    {
        /// <summary>
        /// Empty when the line has no item amount, so non-item lines show nothing in the charge
        /// column.
        /// </summary>
        public string AmountText => ItemAmount is decimal amount ? UiHelpers.Money(amount) : "";
    }

    /// <summary>상대 하나의 이월 잔액과 기간 합계.</summary>
    internal sealed record Totals(decimal OpeningBalance, int LineCount, decimal TotalCharges, decimal TotalPaid)
    {
        /// <summary>
        /// Same formula as the renderer's FinalBalance, applied to one partner's bulk totals.
        /// </summary>
        public decimal FinalBalance => OpeningBalance + TotalCharges - TotalPaid;
    }
}
