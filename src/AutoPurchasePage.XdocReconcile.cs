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

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{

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

    internal List<string> MatchRowTextsForTest =>
        _partnerMatchRow.Controls.OfType<Control>().Select(c => c.Text).ToList();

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

    /// <summary>
    /// Matches a digit, optional spaces and a weight or volume unit, but not when a letter or
    /// Hangul follows. "2kg" and "1 L" match; "5kgs" and "1 lb" do not.
    /// </summary>
    private static readonly Regex MeasureRe =
        new(@"\d\s*(kg|㎏|g|ml|㎖|l|ℓ|리터|키로)(?![a-z가-힣])", RegexOptions.IgnoreCase);
    private static readonly HashSet<string> EmptyNames = new();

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
}
