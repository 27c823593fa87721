using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace JalvaTec;


internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>오늘 날짜 PDA 가져오기 알림.</summary>
    internal string? LastPosImportMessageForTest { get; private set; }

    internal void ImportPosPdaNowForTest() => ImportPosPdaNow();

    /// <summary>테스트가 부수 창 없이 적용한 숫자.</summary>
    internal (int Added, int Updated, int Through) LastPdaApplyForTest { get; private set; }

    /// <summary>테스트가 PDA 목록 창을 띄우는 곳을 대신하는 직접 진입점.</summary>
    internal void OpenPdaMatchForTest() => OpenPdaMatch();

    internal void RefreshPdaBannerForTest() => RefreshPdaBanner();

    /// <summary>
    /// Looks only at purchase scans from 60 days ago through tomorrow. Paths are compared
    /// case-insensitively. The first matching memo with "원본 ….pdf" wins, otherwise the file name is
    /// used.
    /// </summary>
    private string PdfDisplayName(string pdf)
    {
        foreach (var item in _db.GetAutoScanItems("purchase", DateTime.Today.AddDays(-60), DateTime.Today.AddDays(1)))
        {
            var located = PdfBundles.Locate(ResolveScanPath(item) ?? item.ImagePath);
            var path = located?.Item1;
            if (path == null || !string.Equals(path, pdf, StringComparison.OrdinalIgnoreCase)) continue;
            var match = OriginalNameRe.Match(item.Memo);
            if (match.Success) return match.Groups[1].Value;
        }
        return Path.GetFileName(pdf);
    }

    internal string CheckBannerTextForTest => _checkBanner.Text;

    internal void OpenPdfBundles(string? pdf)
    {
        if (pdf == null)
        {
            var pdfs = _db.GetMultiPagePdfs();
            if (pdfs.Count == 0)
            {
                MessageBox.Show(this, "여러 쪽으로 읽은 PDF가 없습니다.\n[PDF·사진 불러오기]에서 여러 쪽 PDF를 고르고 [모든 쪽 불러오기] → [AI스캔] 뒤에 여세요.", "PDF 묶음");
                return;
            }
            // With a single PDF there is nothing to choose, so the picker is skipped.
            pdf = pdfs.Count == 1 ? pdfs[0] : PickPdf(pdfs);
            if (pdf == null) return;
        }
        using var form = new PdfBundleForm(_db, pdf, PdfDisplayName(pdf));
        form.ShowDialog(this);
        // The tree is refreshed because the dialog may have changed bundle states.
        RefreshTree();
    }

    private string? PickPdf(List<string> pdfs)
    {
        using var dialog = new Form
        {
            Text = "PDF 묶음 — 어느 PDF를 나눌까요?", Width = 620, Height = 360,
            StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont
        };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        foreach (var pdf in pdfs)
            list.Items.Add(PdfDisplayName(pdf) + $"  ({_db.GetPdfPages(pdf).Count}쪽)");
        // The caller only opens the picker with two or more PDFs, so index 0 always exists. List
        // positions match the pdfs positions.
        list.SelectedIndex = 0;
        var open = new Button { Text = "이 PDF 열기", Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.OK };
        dialog.Controls.Add(list);
        dialog.Controls.Add(open);
        dialog.AcceptButton = open;
        return dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0 ? pdfs[list.SelectedIndex] : null;
    }

    /// <summary>
    /// Only the lead scan merges the other pages. Pages already saved on their own are counted, not
    /// merged, and pages already in _merged are never added twice.
    /// </summary>
    private string ApplyPdfBundle(AutoScanItem item)
    {
        var record = _db.FindPdfBundleByScan(item.Id);
        if (record == null) return "";
        var pages = PdfBundles.PagesText(record.Pages.Split(','));
        if (record.Status == "저장완료")
            return $"📑 PDF 묶음 {pages} — 매입 저장됨(전표 #{record.TxId})";
        if (record.Status == "불일치")
            return $"⚠ PDF 묶음 {pages} — 일부 쪽만 전표 #{record.TxId}에 들어간 '불일치' 묶음입니다. 분리 PDF가 없으니 [📑 PDF 묶음]에서 확인하세요.";
        if (item.Id != record.LeadScanId)
            return "📑 이 쪽은 PDF 묶음 " + pages + "의 일부입니다 — 첫 쪽 건을 열어 함께 검수·저장하세요.";

        var appended = 0;
        var savedElsewhere = 0;
        // The first id is skipped because it is the lead, which is this item.
        foreach (var id in record.ScanIds.Skip(1))
        {
            var scan = _db.GetAutoScanItem(id);
            if (scan != null && scan.Status == "저장완료")
                savedElsewhere++;
            else if (scan != null && scan.Status == "스캔완료" && !_merged.Any(m => m.Id == id))
            {
                AppendScanLines(scan);
                _merged.Add(scan);
                appended++;
            }
        }
        // This check runs after merging, so pages still awaiting save stay in the table even when
        // the warning is shown.
        if (savedElsewhere > 0)
            return $"⚠ PDF 묶음 {pages}: {savedElsewhere}쪽이 이미 따로 매입으로 저장됐습니다. 이 묶음은 '완료'로 표시하지 않습니다 — [📑 PDF 묶음]에서 묶음을 다시 확인하세요.";
        return $"📑 PDF 묶음 {pages}({record.PdfName}) — 이어지는 {appended}쪽을 이 표에 합쳤습니다. 저장하면 이 쪽들만 분리 PDF로 이 매입에 연결됩니다.";
    }

    /// <summary>
    /// Blocks saving only for a non-lead page of a bundle in the '확인됨' state. Other states let the
    /// page save alone.
    /// </summary>
    private bool BlockPdfBundleNonLead()
    {
        if (_current == null) return false;
        var record = _db.FindPdfBundleByScan(_current.Id);
        if (record == null || record.Status != "확인됨" || record.LeadScanId == _current.Id) return false;

        if (!SuppressMessagesForTest)
            MessageBox.Show(this, "이 쪽은 PDF 묶음 " + PdfBundles.PagesText(record.Pages.Split(',')) + "의 일부입니다.\n첫 쪽 건을 열면 이 쪽 품목이 함께 붙습니다. 그 건에서 저장하세요.\n(따로 저장하려면 [📑 PDF 묶음]에서 이 쪽을 다른 묶음으로 나누세요.)", "PDF 묶음");
        return true;
    }

    /// <summary>
    /// Runs only on the lead scan after a successful save (_lastSavedTxId &gt; 0), and never twice
    /// for a bundle already '저장완료'.
    /// </summary>
    private string FinishPdfBundleAfterSave(string partnerName)
    {
        if (_current == null || _lastSavedTxId <= 0) return "";
        var record = _db.FindPdfBundleByScan(_current.Id);
        if (record == null || record.LeadScanId != _current.Id || record.Status == "저장완료") return "";

        var keys = record.Pages.Split(',');
        // Pages are put back in the order of the keys stored in record.Pages, not in database
        // order.
        var savedPages = _db.GetPdfPages(record.PdfPath)
            .Where(p => record.ScanIds.Contains(p.ScanId))
            .OrderBy(p => Array.IndexOf(keys, p.Key))
            .ToList();
        // The current scan is added because _merged holds only the appended pages, not the lead.
        var mergedIds = _merged.Select(x => x.Id).Append(_current.Id).ToHashSet();
        // 묶음의 모든 쪽이 이 매입에 들어가야 한다. 한 쪽이라도 빠지면 '분리 PDF'를 만들지 않고
        // '불일치'로 남긴다.
        if (!record.ScanIds.All(mergedIds.Contains))
        {
            _db.MarkPdfBundleMismatch(record.Id, _lastSavedTxId);
            return "PDF 묶음 " + PdfBundles.PagesText(keys) + " 중 일부 쪽이 이 매입에 들어가지 않아 분리 PDF를 만들지 않았습니다('불일치'). [📑 PDF 묶음]에서 확인하세요.";
        }
        return _db.FinishPdfBundle(record, _lastSavedTxId, partnerName, savedPages);
    }

    /// <summary>
    /// The statement view is decoration only: any failure here, including malformed JSON, is
    /// written to Debug and swallowed so the scan can still be checked.
    /// </summary>
    private void ShowXdocStatement(AutoScanItem item, GeminiScanResult result)
    {
        try
        {
            if (TradeLink.ParseScanHash(item.ImageHash) is not { } ident) return;
            var row = _db.GetXdocInbox(ident.Item1, ident.Item2);
            if (row == null || row.Payload.Length == 0) return;
            int pageCount;
            if (IsTextOrder(item))
            {
                _viewer.SetImage(TradeLink.RenderStatementLook(_db, row.Payload, row.SenderName, row.SenderBiz, out pageCount));
            }
            else
            {
                using var doc = System.Text.Json.JsonDocument.Parse(row.Payload);
                // A payload without a readable integer "pageCount" counts as one page.
                pageCount = doc.RootElement.TryGetProperty("pageCount", out var pc) && pc.TryGetInt32(out var n) ? n : 1;
                // 긴 그림으로 다시 그린다(analysisMaxSide 3200 경계, 원본이 보존돼 있을 때만).
                if (_viewer.Image is { } shown && (pageCount > 1 || Math.Max(shown.Width, shown.Height) >= 1990) && ResolveScanPath(item) is { } path)
                {
                    var image = ScanImagePath.LoadPreviewWithFallback(path, 9000, 3200, loadFull: null);
                    if (image != null) _viewer.SetImage(image);
                }
            }
            _viewer.PageLabel = pageCount > 1 ? $"{pageCount}장 · 아래로 이어짐" : "";
            _viewer.Caption = $"📨 거래처 명세서 · {row.SenderName}✔ · {result?.Items.Count ?? 0}품목 · {StatusLabel(item.Status)}"
                              + (row.Rev > 1 ? $" · {row.Rev}번째 판" : "");
        }
        catch (Exception e) { Debug.WriteLine("xdoc statement: " + e.Message); }
    }

    /// <summary>
    /// Returns false only when the read business number is not exactly 10 digits. Ambiguous,
    /// inactive and unknown suppliers all return true after setting _scanBizNo and showing the
    /// chip.
    /// </summary>
    private bool ResolveXdocSupplier(string readName, GeminiScanResult result)
    {
        var biz = ScanChecks.Digits(result?.BizNo);
        if (biz.Length != 10) return false;

        var accounts = _db.GetPartnerAccounts(PartnerKind.Supplier, biz);
        // Several managed accounts share this number, so none is picked and the user chooses.
        if (accounts.Count > 1)
        {
            ClearSupplier(resetScan: false);
            _scanBizNo = new(ScanChecks.BizNoVerdict.Ambiguous, biz, null, $"같은 사업자번호의 관리 거래처 {accounts.Count}곳 · 이번 명세서의 매입처를 선택하세요");
            ShowScanSupplierChip(readName, _scanBizNo); return true;
        }

        var partner = PartnerAccounts.Unique(accounts);
        // A unique account that is inactive is reported as NotFound, like no account at all.
        if (partner is { IsActive: true })
        {
            _scanBizNo = new(ScanChecks.BizNoVerdict.Matched, biz, partner);
            SelectSupplier(partner);
            _partnerHint.Text = $"✔ {partner.Name} 선택됨 · 서버가 확인한 사업자번호 {InputFormat.BusinessNumber(biz)}으로 찾음";
            return true;
        }

        _scanBizNo = new(ScanChecks.BizNoVerdict.NotFound, biz, null);
        ShowScanSupplierChip(readName, _scanBizNo);
        return true;
    }

    /// <summary>명세서의 품목별 세금 조각 — "종류|세액|공급가". "|"로 나눈다.</summary>
    private static string? DocVatCell(GeminiScanLine line)
    {
        if (line.DocVatKind is not { } kind || line.DocVatTax is not { } tax) return null;
        // A line read without an amount falls back to quantity × unit price. For example, 3 × 1500
        // gives 4500.
        var amount = line.Amount == 0 ? line.Quantity * line.UnitPrice : line.Amount;
        // Invariant culture keeps the decimal point fixed, so DocVatFor can parse the cell back on
        // any system locale.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{kind}|{tax}|{amount}");
    }

    /// <summary>
    /// Null, a cell without exactly three parts, or a kind outside 0–3 gives null. If the row
    /// amount still equals the read amount, the read tax is kept: "1|100|1100" with amount 1100
    /// gives (1, 1000, 100). After an edit, kind 1 re-splits the new amount as tax-inclusive with
    /// the tax rounded up. Kind 3 puts the whole amount in the last slot, and kinds 0 and 2 put it
    /// in the middle slot with 0 tax.
    /// </summary>
    internal static LineVatRules.Result? DocVatFor(string? cell, decimal amount)
    {
        var part = (cell ?? "").Split('|');
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (part.Length != 3 || !int.TryParse(part[0], System.Globalization.NumberStyles.Integer, inv, out var kind)
            || kind is < 0 or > 3
            || !decimal.TryParse(part[1], System.Globalization.NumberStyles.Number, inv, out var lineTax)
            || !decimal.TryParse(part[2], System.Globalization.NumberStyles.Number, inv, out var lineAmount))
            return null;
        if (amount == lineAmount) return new(kind, amount - lineTax, lineTax);

        return kind switch
        {
            1 => new(kind, amount - TaxInvoiceRules.Split(amount, vatInclusive: true, ceilVat: true).Tax, TaxInvoiceRules.Split(amount, vatInclusive: true, ceilVat: true).Tax),
            3 => new(kind, 0, amount),
            _ => new(kind, amount, 0)
        };
    }

    private Control BuildXdocReconcileBanner() => _xdocReconcileBanner;

    private void UpdateXdocReconcile(AutoScanItem? item)
    {
        // Controls.Clear does not dispose the removed controls, so they are disposed first to free
        // their handles and fonts.
        foreach (Control c in _xdocReconcileBanner.Controls) c.Dispose();
        _xdocReconcileBanner.Controls.Clear();
        _xdocReconcileBanner.Visible = false;
        // Reset before any early return, so a report from an earlier item never lingers.
        ReconcileReportForTest = null;
        if (item == null || TradeLink.ParseScanHash(item.ImageHash) is not { } ident) return;
        var row = _db.GetXdocInbox(ident.Item1, ident.Item2);
        if (row == null) return;
        var report = TradeDayReconcile.Build(_db, ident.Item1, row.SenderBiz, row.SenderName, item.ScanDate);
        if (report == null) return;
        ReconcileReportForTest = report;
        var stack = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Color.White
        };
        stack.Controls.Add(new Label
        {
            AutoSize = true, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
            Text = "시킨 것·받은 것 맞추기 — 오늘 " + report.SenderName + " 명세서 " + report.StatementCount + "장" +
                   (report.HasPurchaseOrder ? "" : " (보낸 발주 없음 · 전화 주문 대조)") +
                   (report.HasSuspect ? " · 중복 의심 행을 확인해 주세요" : ""),
            Margin = new Padding(0, 0, 0, 2)
        });
        // The grid follows the table width less 28, with a floor of 520. While the table is still
        // narrower than 200, 620 is used. A width of 1000 gives 972, and 400 gives 520.
        var reportWidth = _items.Width > 200 ? Math.Max(520, _items.Width - 28) : 620;
        stack.Controls.Add(TradeDayReconcile.CreateGrid(report, reportWidth));
        _xdocReconcileBanner.Controls.Add(stack);
        _xdocReconcileBanner.Visible = true;
    }

    // 검증용: 마지막으로 화면에 띄운 대조표(띠가 숨었어도 남는다).
    internal TradeDayReconcile.Report? ReconcileReportForTest { get; private set; }
    internal bool ReconcileBannerVisibleForTest => _xdocReconcileBanner.Visible;

    /// <summary>현재 후보 버튼 글.</summary>
    internal List<string> MatchRowTextsForTest => [.. _partnerMatchRow.Controls.Cast<Control>().Select(c => c.Text)];

    /// <summary>매입처 교환내역서에서 읽어 만든 행의 교환코드와 규격을 돌려준다(아니면 null).</summary>
    private static string? TradeSrcCell(GeminiScanLine line)
        => line.FromTrade ? line.TradeCode.Trim() + "\u001F" + line.Spec.Trim() : null;

    private static (string Code, string Spec)? ParseTradeSrc(object? cell)
    {
        var text = Convert.ToString(cell) ?? "";
        var cut = text.IndexOf('\u001F');
        if (cut >= 0) return (text[..cut], text[(cut + 1)..]);
        return null;
    }

    private (Product Product, string By)? FindTradeLinkedProduct(GeminiScanLine line, List<Product> products, long partnerId)
    {
        // A learned link whose product is not in the given list yields no match rather than an
        // error.
        if (!line.FromTrade || TradeLink.FindItemLink(_db, partnerId, line.TradeCode, line.Name, line.Spec) is not { } link)
            return null;
        var product = products.FirstOrDefault(p => p.Id == link.Item1);
        if (product == null) return null;
        // The MatchBy value records the link's second field and date, for example
        // "link:x:2024-01-31".
        return (product, $"link:{link.Item2}:{link.Item3:yyyy-MM-dd}");
    }

    internal void PickProductForTest(int rowIndex, long productId)
    {
        var product = _db.GetProducts("").First(x => x.Id == productId);
        var row = _items.Rows[rowIndex];
        row.Cells["ProductId"].Value = product.Id;
        row.Cells["Code"].Value = product.Code;
        row.Cells["Name"].Value = product.Name;
        row.Cells["Spec"].Value = product.Spec;
        row.Cells["MatchBy"].Value = "user";
        MarkHuman(row, "Name");
    }

    /// <summary>
    /// Rows not read from a trade statement carry no source cell and teach nothing.
    /// </summary>
    private void LearnTradeLink(DataGridViewRow row, long partnerId, long productId)
    {
        if (ParseTradeSrc(row.Cells[TradeSrcColumn].Value) is not { } src) return;
        TradeLink.LearnItemLink(_db, partnerId, src.Code, Convert.ToString(row.Cells["Raw"].Value), src.Spec, productId);
    }

    internal void OpenRecognitionLinks()
    {
        // The grid's blank new-entry row is left out.
        var raws = _items.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => Convert.ToString(r.Cells["Raw"].Value) ?? "");
        using var dialog = new RecognitionLinksDialog(_db, PartnerKind.Supplier, _selectedSupplierId, raws);
        dialog.ShowDialog(this);
    }

    private static readonly Font MatchButtonFont = new("맑은 고딕", 8.5f, FontStyle.Bold);
    internal static readonly Color LowConfidence = Color.FromArgb(253, 230, 138);
    private static readonly Color MathError = Color.FromArgb(254, 226, 226);
    private static readonly Color MathErrorText = UiTheme.Danger;
    private static readonly Color PriceWarn = Color.FromArgb(255, 237, 213);
    private static readonly Color PriceWarnText = Color.FromArgb(194, 65, 14);
    internal static readonly Color HumanEdited = Color.FromArgb(187, 247, 208);
    private static readonly Color HighlightGold = Color.FromArgb(234, 179, 8);
    private static readonly Color HighlightOrange = Color.FromArgb(234, 88, 12);
    private static readonly Font StripFont = new("맑은 고딕", 9f);
    private static readonly Font StripBoldFont = new("맑은 고딕", 9f, FontStyle.Bold);
    private static readonly Font StripLinkFont = new("맑은 고딕", 9f, FontStyle.Underline);
    private static readonly Font LegendFont = new("맑은 고딕", 8.5f);
    private static readonly Font ConfidenceBold = new("맑은 고딕", 9f, FontStyle.Bold);
    /// <summary>
    /// A unit directly followed by a Latin or Hangul letter does not count, so "5 grams" is not
    /// read as g.
    /// </summary>
    private static readonly Regex MeasureRe = new(@"\d\s*(kg|㎏|g|ml|㎖|l|ℓ|리터|키로)(?![a-z가-힣])", RegexOptions.IgnoreCase);
    private static readonly Font ToolButtonFont = new("맑은 고딕", 8.5f);
    private static readonly Color ChargeRow = Color.FromArgb(224, 231, 255);
    private static readonly string[] ColoredColumns = ["Name", "Shipper", "Grade", "Spec", "Origin", "Unit", "Qty", "UnitPrice", "Amount", "Memo"];
    private static readonly string[] ItemCells = ["Name", "Qty", "UnitPrice", "Amount"];
    private static readonly HashSet<string> EmptyNames = [];
    private static readonly Font TreeGroupFont = new("맑은 고딕", 9f, FontStyle.Bold);
    internal static readonly Color TreePendingColor = Color.FromArgb(194, 65, 12);
    internal static readonly Color TreeUnscannedColor = Color.FromArgb(29, 78, 216);
    internal static readonly Color TreeDoneColor = UiTheme.TextMuted;
    private static readonly Font TreePendingFont = new("맑은 고딕", 9f, FontStyle.Bold);
    private static readonly (IssueKind Kind, string Label, string Short)[] IssueOrder =
    [
        (IssueKind.Unlinked, "품목 미연결", "미연결"),
        (IssueKind.Fuzzy, "비슷한 이름 연결", "비슷한 이름"),
        (IssueKind.QtyZero, "수량 없음", "수량 없음"),
        (IssueKind.PriceZero, "단가 없음", "단가 없음"),
        (IssueKind.MathError, "계산 안 맞음", "계산"),
        (IssueKind.PriceJump, "단가 급변", "단가 급변"),
        (IssueKind.LowConfidence, "AI 자신 없음", "자신 없음"),
        (IssueKind.BadBarcode, "바코드 오류", "바코드"),
        (IssueKind.UnitDiff, "단위 다름", "단위")
    ];
    internal static readonly Color HhtPendingPurchaseColor = Color.FromArgb(29, 78, 216);
    internal static readonly Color TreeDoneGrey = Color.FromArgb(156, 163, 175);
    private static readonly string[] MeatVisibleColumns = ["MeatBoxes", "MeatKg", "MeatTrace", "MeatPart"];
    private static readonly Color MeatBadTrace = Color.FromArgb(254, 202, 202);
    private static readonly string[] ScanFileExtensions = [".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff"];
    private static readonly Regex OriginalNameRe = new(@"원본 (.+?\.pdf)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
