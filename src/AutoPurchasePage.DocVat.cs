/*
 * Supports the purchase-entry page with PDF bundle helpers, per-line document VAT and trade-source
 * cell encoding, product linking from trade statements, test entry points, and shared colors and
 * fonts. DocVatCell packs a scanned line's VAT kind, tax and amount into a "|"-separated string.
 * DocVatFor parses that string back against the row's current amount. TradeSrcCell and
 * ParseTradeSrc pair the same way, using U+001F as the separator. PickPdf relies on PdfDisplayName
 * for each list entry, and BlockPdfBundleNonLead gates saving pages that belong to a confirmed
 * bundle.
 */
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

    /// <summary>
    /// Internal wrappers let tests call private page actions directly.
    /// </summary>
    internal void ImportPosPdaNowForTest() => ImportPosPdaNow();

    /// <summary>테스트가 부수 창 없이 적용한 숫자.</summary>
    internal (int Added, int Updated, int Through) LastPdaApplyForTest { get; private set; }

    /// <summary>테스트가 PDA 목록 창을 띄우는 곳을 대신하는 직접 진입점.</summary>
    internal void OpenPdaMatchForTest() => OpenPdaMatch();

    internal void RefreshPdaBannerForTest() => RefreshPdaBanner();

    /// <summary>
    /// Looks through purchase scan items from 60 days ago through tomorrow and takes the first
    /// whose located bundle PDF equals this path, ignoring case. Every call queries the database
    /// again.
    /// </summary>
    private string PdfDisplayName(string pdf)
    {
        foreach (var item in _db.GetAutoScanItems("purchase", DateTime.Today.AddDays(-60), DateTime.Today.AddDays(1)))
        {
            // When ResolveScanPath yields null, the item's stored ImagePath is located instead.
            var located = PdfBundles.Locate(ResolveScanPath(item) ?? item.ImagePath);
            var path = located?.Item1;
            if (path == null || !string.Equals(path, pdf, StringComparison.OrdinalIgnoreCase)) continue;
            var match = OriginalNameRe.Match(item.Memo);
            // An item whose memo does not match OriginalNameRe is skipped, and the search moves on
            // to later items. If nothing matches, the bare file name is returned.
            if (match.Success) return match.Groups[1].Value;
        }
        return Path.GetFileName(pdf);
    }

    internal string CheckBannerTextForTest => _checkBanner.Text;

    /// <summary>
    /// Shows a modal list of the bundle PDFs and returns the chosen path, or null if the dialog is
    /// closed without OK.
    /// </summary>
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
        // Requires pdfs to be non-empty, because selecting index 0 of an empty ListBox throws.
        list.SelectedIndex = 0;
        var open = new Button { Text = "이 PDF 열기", Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.OK };
        dialog.Controls.Add(list);
        dialog.Controls.Add(open);
        dialog.AcceptButton = open;
        // List rows were added in pdfs order, so the selected index maps straight back to a path.
        return dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0 ? pdfs[list.SelectedIndex] : null;
    }

    /// <summary>
    /// Returns true, meaning stop, only when the current scan is in a bundle with status "확인됨" and
    /// is not that bundle's lead scan. Every other case returns false.
    /// </summary>
    private bool BlockPdfBundleNonLead()
    {
        if (_current == null) return false;
        var record = _db.FindPdfBundleByScan(_current.Id);
        if (record == null || record.Status != "확인됨" || record.LeadScanId == _current.Id) return false;

        // Tests suppress the message box, but the method still returns true.
        if (!SuppressMessagesForTest)
            MessageBox.Show(this, "이 쪽은 PDF 묶음 " + PdfBundles.PagesText(record.Pages.Split(',')) + "의 일부입니다.\n첫 쪽 건을 열면 이 쪽 품목이 함께 붙습니다. 그 건에서 저장하세요.\n(따로 저장하려면 [📑 PDF 묶음]에서 이 쪽을 다른 묶음으로 나누세요.)", "PDF 묶음");
        return true;
    }

    /// <summary>명세서의 품목별 세금 조각 — "종류|세액|공급가". "|"로 나눈다.</summary>
    private static string? DocVatCell(GeminiScanLine line)
    {
        // Without both a VAT kind and a tax value, no cell is stored.
        if (line.DocVatKind is not { } kind || line.DocVatTax is not { } tax) return null;
        // A zero Amount falls back to quantity times unit price. For example, 3 × 1000 gives 3000.
        // Invariant culture keeps the decimal point as "." so that DocVatFor can parse it back.
        var amount = line.Amount == 0 ? line.Quantity * line.UnitPrice : line.Amount;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{kind}|{tax}|{amount}");
    }

    /// <summary>
    /// Returns null when the cell is missing, does not have exactly three parts, has a kind outside
    /// 0–3, or has a number that does not parse.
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
        // If the row amount still equals the amount stored with the cell, the document's own tax
        // is kept. For example, "1|100|1100" with amount 1100 gives (1, 1000, 100).
        if (amount == lineAmount) return new(kind, amount - lineTax, lineTax);

        // If the amount was changed, the document tax no longer applies. Kind 1 re-splits the new
        // amount with TaxInvoiceRules.Split. Kind 3 puts the whole amount in the third value.
        // Kinds 0 and 2 put it all in the second value.
        return kind switch
        {
            1 => new(kind, amount - TaxInvoiceRules.Split(amount, true, true).Tax, TaxInvoiceRules.Split(amount, true, true).Tax),
            3 => new(kind, 0, amount),
            _ => new(kind, amount, 0)
        };
    }

    /// <summary>
    /// Returns the same banner instance on every call.
    /// </summary>
    private Control BuildXdocReconcileBanner() => _xdocReconcileBanner;

    // 검증용: 마지막으로 화면에 띄운 대조표(띠가 숨었어도 남는다).
    internal TradeDayReconcile.Report? ReconcileReportForTest { get; private set; }
    internal bool ReconcileBannerVisibleForTest => _xdocReconcileBanner.Visible;

    /// <summary>매입처 교환내역서에서 읽어 만든 행의 교환코드와 규격을 돌려준다(아니면 null).</summary>
    private static string? TradeSrcCell(GeminiScanLine line)
        => line.FromTrade ? line.TradeCode.Trim() + "\u001F" + line.Spec.Trim() : null;

    /// <summary>
    /// Splits at the first U+001F: the code is before it and the spec after. A null cell or a text
    /// without the separator gives null.
    /// </summary>
    private static (string Code, string Spec)? ParseTradeSrc(object? cell)
    {
        var text = Convert.ToString(cell) ?? "";
        var cut = text.IndexOf('\u001F');
        if (cut >= 0) return (text[..cut], text[(cut + 1)..]);
        return null;
    }

    /// <summary>
    /// Applies only to trade-statement lines that have a stored item link for this partner. The
    /// product must be in the given list, or the result is null.
    /// </summary>
    private (Product Product, string By)? FindTradeLinkedProduct(GeminiScanLine line, List<Product> products, long partnerId)
    {
        if (!line.FromTrade || TradeLink.FindItemLink(_db, partnerId, line.TradeCode, line.Name, line.Spec) is not { } link)
            return null;
        var product = products.FirstOrDefault(p => p.Id == link.Item1);
        if (product == null) return null;
        // The match tag records the link's second field and its date as yyyy-MM-dd.
        return (product, $"link:{link.Item2}:{link.Item3:yyyy-MM-dd}");
    }

    /// <summary>
    /// Fills the row the same way a user pick would, tags it "user", and marks the name cell as
    /// human-edited. First throws if the id does not exist.
    /// </summary>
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
    private static readonly Font ToolButtonFont = new("맑은 고딕", 8.5f);
    private static readonly Color ChargeRow = Color.FromArgb(224, 231, 255);
    private static readonly string[] ColoredColumns = ["Name", "Shipper", "Grade", "Spec", "Origin", "Unit", "Qty", "UnitPrice", "Amount", "Memo"];
    private static readonly string[] ItemCells = ["Name", "Qty", "UnitPrice", "Amount"];
    private static readonly Font TreeGroupFont = new("맑은 고딕", 9f, FontStyle.Bold);
    internal static readonly Color TreePendingColor = Color.FromArgb(194, 65, 12);
    internal static readonly Color TreeUnscannedColor = Color.FromArgb(29, 78, 216);
    internal static readonly Color TreeDoneColor = UiTheme.TextMuted;
    private static readonly Font TreePendingFont = new("맑은 고딕", 9f, FontStyle.Bold);
    /// <summary>
    /// Nine issue kinds, each paired with a full label and a short label.
    /// </summary>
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
    /// <summary>
    /// Extensions are lowercase and include the leading dot.
    /// </summary>
    private static readonly string[] ScanFileExtensions = [".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff"];
}
