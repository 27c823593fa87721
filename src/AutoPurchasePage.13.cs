/*
 * Builds the purchase intake screen's per-line VAT cells, the day-reconcile banner for statements
 * received from a trading partner, and the links from supplier item codes to the store's products,
 * plus the review colours, fonts and issue labels. A scanned line's document VAT is packed into a
 * pipe-separated text cell by DocVatCell and read back by DocVatFor, which reuses the document tax
 * only while the amount is unchanged. UpdateXdocReconcile rebuilds the banner from scratch on each
 * call, so it can be called whenever the selected scan changes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using JalvaTec.ReceivingFlow;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// Returns null unless the scan gave both a VAT kind and a tax figure. If Amount is zero, the
    /// line amount is Quantity × UnitPrice, so 3 × 500 gives "kind|tax|1500". Invariant formatting
    /// keeps the cell parseable by DocVatFor under any culture.
    /// </summary>
    private static string? DocVatCell(GeminiScanLine line)
    {
        if (line.DocVatKind is not int kind || line.DocVatTax is not decimal tax)
        {
            return null;
        }

        var lineAmt = line.Amount == 0m ? line.Quantity * line.UnitPrice : line.Amount;
        return FormattableString.Invariant($"{kind}|{tax}|{lineAmt}");
    }

    /// <summary>
    /// Rejects a cell that is not exactly three parts or whose kind is outside 0–3. If the amount
    /// still equals the document amount, the document tax is kept: "1|100|1100" with 1100 gives (1,
    /// 1000, 100). After an edit only kind 1 is re-split through TaxInvoiceRules; kind 3 puts the
    /// whole amount in the third field, and kinds 0 and 2 put it all in the second.
    /// </summary>
    internal static LineVatRules.Result? DocVatFor(string cell, decimal amount)
    {
        var p = (cell ?? "").Split('|');
        if (p.Length != 3
            || !int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var kind)
            || kind is < 0 or > 3
            || !decimal.TryParse(p[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var docTax)
            || !decimal.TryParse(p[2], NumberStyles.Number, CultureInfo.InvariantCulture, out var docAmount))
        {
            return null;
        }

        if (amount == docAmount)
        {
            return new LineVatRules.Result(kind, amount - docTax, docTax);
        }

        return kind switch
        {
            1 => new LineVatRules.Result(kind, amount - TaxInvoiceRules.Split(amount).Tax, TaxInvoiceRules.Split(amount).Tax),
            3 => new LineVatRules.Result(kind, 0m, amount),
            _ => new LineVatRules.Result(kind, amount, 0m),
        };
    }

    private Control BuildXdocReconcileBanner() => _xdocReconcileBanner;

    /// <summary>
    /// Old child controls are disposed before clearing, because Clear alone would leave them
    /// undisposed. The banner stays hidden when the scan hash is not a trade hash or when no inbox
    /// or report exists.
    /// </summary>
    private void UpdateXdocReconcile(AutoScanItem? item)
    {
        foreach (Control c in _xdocReconcileBanner.Controls)
        {
            c.Dispose();
        }

        _xdocReconcileBanner.Controls.Clear();
        _xdocReconcileBanner.Visible = false;
        ReconcileReportForTest = null;
        if (item is null || TradeLink.ParseScanHash(item.ImageHash) is not (var senderBiz, var senderName))
        {
            return;
        }

        var inbox = _db.GetXdocInbox(senderBiz, senderName);
        if (inbox is null)
        {
            return;
        }

        // The sender business number from the scan hash and the inbox's own sender fields are both
        // passed on.
        var report = TradeDayReconcile.Build(_db, senderBiz, inbox.SenderBiz, inbox.SenderName, item.ScanDate);
        if (report is null)
        {
            return;
        }

        ReconcileReportForTest = report;
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.White,
        };
        var suspectNote = report.HasSuspect ? " · 중복 의심 행을 확인해 주세요" : "";
        var msg = $"시킨 것·받은 것 맞추기 — 오늘 {report.SenderName} 명세서 {report.StatementCount}장"
                  + (report.HasPurchaseOrder ? "" : " (보낸 발주 없음 · 전화 주문 대조)")
                  + suspectNote;
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
            Text = msg,
            Margin = new Padding(0, 0, 0, 2),
        });
        // Follows the items grid width once it is laid out: 900 gives 872, 500 is raised to 520,
        // and a grid 200 wide or less falls back to 620.
        var gridWidth = _items.Width > 200 ? Math.Max(520, _items.Width - 28) : 620;
        panel.Controls.Add(TradeDayReconcile.CreateGrid(report, gridWidth));
        _xdocReconcileBanner.Controls.Add(panel);
        _xdocReconcileBanner.Visible = true;
    }

    internal TradeDayReconcile.Report? ReconcileReportForTest { get; private set; }
    internal bool ReconcileBannerVisibleForTest => _xdocReconcileBanner.Visible;

    internal List<string> MatchRowTextsForTest =>
        _partnerMatchRow.Controls.OfType<Control>().Select(c => c.Text).ToList();

    /// <summary>
    /// Only lines that came from a trade carry a source cell: the trimmed code and spec joined by
    /// the U+001F unit separator.
    /// </summary>
    private static string? TradeSrcCell(GeminiScanLine line) =>
        line.FromTrade ? line.TradeCode.Trim() + "\u001F" + line.Spec.Trim() : null;

    /// <summary>
    /// Splits at the first U+001F, so a cell without one yields null and the row is not treated as
    /// trade-sourced.
    /// </summary>
    private static (string Code, string Spec)? ParseTradeSrc(object? cell)
    {
        var s = System.Convert.ToString(cell) ?? "";
        var i = s.IndexOf('\u001F');
        return i < 0 ? null : (s[..i], s[(i + 1)..]);
    }

    /// <summary>
    /// The match tag has the form "link:{second link field}:{date as yyyy-MM-dd}". The result is
    /// null when the linked product id is absent from the given product list.
    /// </summary>
    private (Product Product, string MatchBy)? FindTradeLinkedProduct(
        GeminiScanLine line, List<Product> products, long partnerId)
    {
        if (!line.FromTrade || TradeLink.FindItemLink(_db, partnerId, line.TradeCode, line.Name, line.Spec) is not { } link)
        {
            return null;
        }

        var linked = products.FirstOrDefault(p => p.Id == link.Item1);
        return linked is null ? null : (linked, $"link:{link.Item2}:{link.Item3:yyyy-MM-dd}");
    }

    /// <summary>
    /// Throws if the product id is unknown, because First is used, and tags the row as matched by
    /// "user".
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

    /// <summary>
    /// Learns only for rows with a trade source cell, storing the code, spec and raw text against
    /// the chosen product.
    /// </summary>
    private void LearnTradeLink(DataGridViewRow row, long partnerId, long productId)
    {
        if (ParseTradeSrc(row.Cells[TradeSrcColumn].Value) is not (var code, var spec))
        {
            return;
        }

        TradeLink.LearnItemLink(_db, partnerId, code, System.Convert.ToString(row.Cells["Raw"].Value), spec, productId);
    }

    internal void OpenRecognitionLinks()
    {
        // The grid's new-row placeholder is skipped, and a null Raw value becomes an empty string.
        var raw = _items.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
            .Select(r => System.Convert.ToString(r.Cells["Raw"].Value) ?? "");
        using var dialog = new RecognitionLinksDialog(_db, PartnerKind.Supplier, _selectedSupplierId, raw);
        dialog.ShowDialog(this);
    }

    private static readonly Font MatchButtonFont = new("맑은 고딕", 8.5f, FontStyle.Bold);

    /// <summary>
    /// Review colours and fonts. The internal ones are also read from outside this class.
    /// </summary>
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
    /// Matches a digit, optional spaces and a weight or volume unit, but not when a letter or
    /// Hangul follows. "2kg" and "1 L" match; "5kgs" and "1 lb" do not.
    /// </summary>
    private static readonly Regex MeasureRe =
        new(@"\d\s*(kg|㎏|g|ml|㎖|l|ℓ|리터|키로)(?![a-z가-힣])", RegexOptions.IgnoreCase);

    private static readonly Font ToolButtonFont = new("맑은 고딕", 8.5f);
    private static readonly Color ChargeRow = Color.FromArgb(224, 231, 255);

    private static readonly string[] ColoredColumns =
        { "Name", "Shipper", "Grade", "Spec", "Origin", "Unit", "Qty", "UnitPrice", "Amount", "Memo" };

    /// <summary>
    /// An empty name set shared by callers, so no new set is allocated.
    /// </summary>
    private static readonly string[] ItemCells = { "Name", "Qty", "UnitPrice", "Amount" };
    private static readonly HashSet<string> EmptyNames = new();

    private static readonly Font TreeGroupFont = new("맑은 고딕", 9f, FontStyle.Bold);
    internal static readonly Color TreePendingColor = Color.FromArgb(194, 65, 12);
    internal static readonly Color TreeUnscannedColor = Color.FromArgb(29, 78, 216);
    internal static readonly Color TreeDoneColor = UiTheme.TextMuted;
    private static readonly Font TreePendingFont = new("맑은 고딕", 9f, FontStyle.Bold);

    /// <summary>
    /// Each issue kind is paired with a long label and a short label, in this fixed order.
    /// </summary>
    private static readonly (IssueKind, string, string)[] IssueOrder =
    {
        (IssueKind.Unlinked, "품목 미연결", "미연결"),
        (IssueKind.Fuzzy, "비슷한 이름 연결", "비슷한 이름"),
        (IssueKind.QtyZero, "수량 없음", "수량 없음"),
        (IssueKind.PriceZero, "단가 없음", "단가 없음"),
        (IssueKind.MathError, "계산 안 맞음", "계산"),
        (IssueKind.PriceJump, "단가 급변", "단가 급변"),
        (IssueKind.LowConfidence, "AI 자신 없음", "자신 없음"),
        (IssueKind.BadBarcode, "바코드 오류", "바코드"),
        (IssueKind.UnitDiff, "단위 다름", "단위"),
    };

    internal static readonly Color HhtPendingPurchaseColor = Color.FromArgb(29, 78, 216);
    internal static readonly Color TreeDoneGrey = Color.FromArgb(156, 163, 175);

    private static readonly string[] MeatVisibleColumns = { "MeatBoxes", "MeatKg", "MeatTrace", "MeatPart" };
    private static readonly Color MeatBadTrace = Color.FromArgb(254, 202, 202);

    /// <summary>
    /// Lower-case extensions, so a comparison against them must lower-case the file's extension
    /// first.
    /// </summary>
    private static readonly string[] ScanFileExtensions =
        { ".pdf", ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff" };

    /// <summary>
    /// The lazy group captures the shortest text ending in ".pdf" after the marker.
    /// </summary>
    private static readonly Regex OriginalNameRe =
        new(@"원본 (.+?\.pdf)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Columns are added hidden unless visible is passed.
    /// </summary>
    private void AddTextColumn(string name, string header, int width, bool visible = false)
    {
        var column = new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            Width = width,
            Visible = visible,
        };
        _items.Columns.Add(column);
    }

    /// A tree that keeps every node expanded and shows no horizontal scroll bar.
    private sealed class FlatListTree : TreeView
    {
        private const int TVS_NOHSCROLL = 0x8000;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // The style is applied when the window handle is created, so it holds for the
                // whole life of the control.
                cp.Style |= TVS_NOHSCROLL;
                return cp;
            }
        }

        protected override void OnBeforeCollapse(TreeViewCancelEventArgs e)
        {
            // Cancels every collapse, including one started by the user, so each node stays
            // expanded.
            e.Cancel = true;
            base.OnBeforeCollapse(e);
        }
    }

    /// <summary>
    /// Column names the cell the issue points at, and Tip holds the text shown for it.
    /// </summary>
    private sealed record Issue(IssueKind Kind, DataGridViewRow Row, string Column, string Tip);
}
