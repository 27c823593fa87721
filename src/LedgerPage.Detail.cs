/*
 * Fills and lays out the lower half of the ledger page. It has a summary strip that also works as
 * a drag splitter between the ledger grid and the item grid. It builds a bottom bar of total
 * labels and buttons that depend on whether the page shows sales or purchases. It fills the item
 * grid from the ledger grid's current row. Splitter drags write the height of `_root` row 2
 * through `SetGridSplitPercent`: repeatedly with `false` while moving, then once with `true` when
 * the drag ends. The bottom bar sets the height of `_root` row 5 itself, switching between one and
 * two rows as widths change.
 */
namespace JalvaTec;

internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    /// <summary>
    /// Turns `_detailSummary` into a horizontal splitter. It paints border lines and a grip, and
    /// resizes the grid rows while the left mouse button is held down on it.
    /// </summary>
    private void AttachDetailSplitter()
    {
        _detailSummary.Cursor = Cursors.HSplit;
        new HelpTip().SetToolTip(_detailSummary, "위아래로 끌어 원장 표와 아래 품목 표 높이를 조절합니다.");
        _detailSummary.Paint += (_, e) =>
        {
            var w = _detailSummary.ClientSize.Width;
            var h = _detailSummary.ClientSize.Height;
            // Painting is skipped entirely when the strip is too small to hold the lines.
            if (w <= 8 || h <= 4) return;
            using var line = new Pen(UiTheme.Border);
            e.Graphics.DrawLine(line, 0, 0, w - 1, 0);
            e.Graphics.DrawLine(line, 0, h - 1, w - 1, h - 1);
            var handleWidth = _detailSummary.LogicalToDeviceUnits(24);
            // The two-line grip is 24 logical units wide, right-aligned with an 8-unit inset, and
            // vertically centred; it is left out when too little width remains.
            var x = w - handleWidth - _detailSummary.LogicalToDeviceUnits(8);
            var y = h / 2;
            if (x <= 8) return;
            using var grip = new Pen(Color.FromArgb(148, 163, 184));
            e.Graphics.DrawLine(grip, x, y - 2, x + handleWidth, y - 2);
            e.Graphics.DrawLine(grip, x, y + 1, x + handleWidth, y + 1);
        };
        // `dragging` and `dragChanged` are shared by the three mouse handlers through the closure,
        // so a drag's state lives only in this method's lambdas.
        var dragging = false;
        var dragChanged = false;
        _detailSummary.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                dragging = true;
                dragChanged = false;
            }
        };
        _detailSummary.MouseMove += (_, e) =>
        {
            // The real button state is checked as well, so a drag also ends on the next move if
            // the left button was released without a `MouseUp` reaching this control.
            if (!dragging || (Control.MouseButtons & MouseButtons.Left) == 0)
            {
                // The final call with `true` happens only when the drag actually moved the split,
                // and it reuses the height already applied during the drag.
                if (dragging && dragChanged) SetGridSplitPercent(_root.RowStyles[2].Height, true);
                dragging = false;
                dragChanged = false;
                return;
            }
            var gridTop = _grid.Top;
            // `gridHeight` is the span from the ledger grid's top to the item grid's bottom, minus
            // the strip itself, which is the height the two grids share.
            var gridHeight = _detail.Bottom - gridTop - _detailSummary.Height;
            // `DetailCornerWidth` serves here as a minimum shared height; below it, drags are
            // ignored.
            if (gridHeight <= DetailCornerWidth) return;
            var p = _root.PointToClient(_detailSummary.PointToScreen(e.Location));
            // The strip's centre under the cursor becomes a percentage of the shared height,
            // clamped to 35–85. For example, with grid top 0, shared height 400, strip height 20
            // and cursor y 250, the value is (250 − 0 − 10) / 400 × 100 = 60.
            var value = Math.Clamp((p.Y - gridTop - _detailSummary.Height / 2f) / gridHeight * 100f, 35f, 85f);
            // Moves of less than half a percent leave the layout alone and do not mark the drag as
            // changed.
            if (Math.Abs(_root.RowStyles[2].Height - value) < 0.5f) return;
            SetGridSplitPercent(value, false);
            dragChanged = true;
        };
        _detailSummary.MouseUp += (_, _) =>
        {
            if (dragging && dragChanged) SetGridSplitPercent(_root.RowStyles[2].Height, true);
            dragging = false;
            dragChanged = false;
        };
    }

    /// <summary>
    /// Builds the bottom bar: a fill panel of count and total labels, plus a right-docked button
    /// strip whose buttons depend on `_kind`. It also stores the panels and buttons in fields for
    /// `UpdateBottomLayout` and other members.
    /// </summary>
    private Control BuildBottomBar()
    {
        var toolbar = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 0) };
        _bottomPanel = toolbar;
        // The total label is coloured as success for sales and as danger for purchases.
        _totalLabel.ForeColor = _kind == TransactionKind.Sale ? UiTheme.Success : UiTheme.Danger;
        _bottomLabels = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Margin = Padding.Empty
        };
        _bottomLabels.Controls.AddRange(new Control[] { _countLabel, _totalLabel, _paidLabel, _outstandingLabel, _checkedLabel });
        foreach (Control label in _bottomLabels.Controls)
            label.Anchor = AnchorStyles.Left;
        // `RightToLeft` flow places the first control added at the far right. So the "more" menu,
        // added first, ends up rightmost, and the batch-delete button, added last, ends up
        // leftmost.
        _bottomButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = Padding.Empty
        };
        var help = new HelpTip();
        var statementButton = UiHelpers.ToolbarButton("📨 " + PartnerStatementRenderer.DocName(_kind));
        statementButton.Click += (_, _) => OpenPartnerStatement();
        var payment = UiHelpers.ToolbarButton(_kind == TransactionKind.Sale ? "💰 수금 등록" : "💰 지급 등록");
        payment.Click += (_, _) => RegisterPayment();
        // Batch delete starts hidden; nothing in this method makes it visible.
        var batchDelete = _batchDeleteButton = UiHelpers.ToolbarButton("🗑 선택 삭제");
        batchDelete.Visible = false;
        help.SetToolTip(batchDelete, "체크(☑)하거나 여러 줄 선택한 항목을 한 번에 삭제합니다 (Delete).");
        batchDelete.Click += (_, _) => DeleteBatchSelection();
        if (_kind == TransactionKind.Sale)
        {
            _bottomButtons.Controls.Add(UiHelpers.ToolbarMoreButton("more.ledger.sale",
                ("📦 월말 일괄정산", OpenBatchStatement),
                ("결제 DC 계산", OpenPayDc),
                ("주문장 전송", SendToDeliveryOrder)));
            var statement = UiHelpers.ToolbarButton("🖨 거래명세서");
            help.SetToolTip(statement, "선택한 매출의 거래명세서를 엽니다. 여러 건을 체크하면 이어서 인쇄합니다.");
            statement.Click += (_, _) => OpenStatementOrBatch();
            var taxInvoice = UiHelpers.ToolbarButton("🧾 세금계산서");
            help.SetToolTip(taxInvoice, "체크(☑)한 거래로 세금계산서·계산서를 만듭니다. 체크가 없으면 선택한 거래처의 기간 매출 전체를 넣을지 묻습니다.");
            taxInvoice.Click += (_, _) => IssueTaxInvoice();
            _bottomButtons.Controls.AddRange(new Control[]
            {
                taxInvoice,
                statement,
                statementButton, payment, batchDelete
            });
        }
        else
        {
            // The purchase "more" menu uses `MoreItem` entries with an optional tooltip, whereas
            // the sale menu uses plain (text, action) pairs.
            _bottomButtons.Controls.Add(UiHelpers.ToolbarMoreButton("more.ledger.purchase",
                new MoreItem("🧾 영수증 보기", OpenLinkedReceipt, null, "선택한 매입에 연결된 영수증 원본 파일을 엽니다."),
                new MoreItem("📦 월말 일괄정산", OpenBatchStatement, null, null),
                new MoreItem("결제 DC 계산", OpenPayDc, null, null)));
            var slip = UiHelpers.ToolbarButton("🖨 매입전표");
            help.SetToolTip(slip, "선택한 매입을 매입전표로 인쇄합니다. 마진율을 넣으면 판매가 참고표로 출력됩니다.");
            slip.Click += (_, _) => OpenPurchaseSlip();
            var posSend = UiHelpers.ToolbarButton("📟 핸드터미널 전송");
            // The handheld-terminal button is only shown when POS settings are enabled in `_db`;
            // the reference is kept in `_posSendButton`.
            posSend.Visible = PosSettings.IsEnabled(_db);
            help.SetToolTip(posSend, "선택한 매입을 포스 핸드터미널 수신리스트로 보냅니다. 포스에서 확인 후 매입전표로 저장하세요.");
            posSend.Click += (_, _) => SendToPos();
            _posSendButton = posSend;
            _bottomButtons.Controls.AddRange(new Control[]
            {
                slip,
                statementButton, posSend, payment, batchDelete
            });
        }

        toolbar.Controls.Add(_bottomLabels);
        toolbar.Controls.Add(_bottomButtons);
        // Bringing the fill-docked labels to the front makes docking lay them out last. They then
        // take only the space left after the right- or bottom-docked buttons.
        _bottomLabels.BringToFront();
        // Relayout runs on every resize and every label text change, because either can change
        // whether the labels fit beside the buttons.
        toolbar.SizeChanged += (_, _) => UpdateBottomLayout();
        foreach (var label in new[] { _countLabel, _totalLabel, _paidLabel, _outstandingLabel, _checkedLabel })
            label.TextChanged += (_, _) => UpdateBottomLayout();
        return toolbar;
    }

    /// <summary>
    /// Chooses one or two rows for the bottom bar and sets `_root` row 5 to match. Two rows are
    /// used when the visible, non-empty labels are wider than the panel minus the button strip. For
    /// example, with a panel of 800, buttons of 500 and labels of 350, 350 &gt; 300 gives two rows.
    /// </summary>
    private void UpdateBottomLayout()
    {
        // This returns before the panel exists or has any width, so early events from
        // `BuildBottomBar` are ignored.
        if (_bottomPanel is null || _bottomPanel.Width <= 0) return;
        var labelWidth = _bottomLabels.Controls.Cast<Control>()
            .Where(c => c.Visible && c.Text.Length > 0)
            .Sum(c => c.PreferredSize.Width + c.Margin.Horizontal) + _bottomLabels.Padding.Horizontal;
        var buttonWidth = _bottomButtons.GetPreferredSize(Size.Empty).Width + _bottomButtons.Margin.Horizontal;
        var twoRows = labelWidth > _bottomPanel.Width - buttonWidth;
        var labelHeight = _bottomLabels.Controls.Cast<Control>()
            .Max(c => c.PreferredSize.Height + c.Margin.Vertical);
        var buttonHeight = _bottomButtons.GetPreferredSize(Size.Empty).Height + _bottomButtons.Margin.Vertical;
        var minSingleRow = Math.Max(
            UiHelpers.ToolbarHeight + 4,
            UiHelpers.SummaryFont.Height + 6);
        // Two rows stack the label height on the button height. A single row takes the taller of
        // the two plus 2, but never less than the toolbar or summary-font minimum.
        var height = twoRows
            ? labelHeight + buttonHeight
            : Math.Max(minSingleRow, Math.Max(labelHeight, buttonHeight) + 2);
        height += _bottomPanel.Margin.Vertical;
        // If the mode is unchanged and the height is within 1 pixel, nothing is redocked. This
        // keeps the `SizeChanged` and `TextChanged` triggers from relaying out needlessly.
        if (_bottomTwoRows == twoRows && Math.Abs(_root.RowStyles[5].Height - height) < 1)
            return;
        _bottomTwoRows = twoRows;
        _bottomPanel.SuspendLayout();
        // In two-row mode the buttons dock to the bottom, and the labels fill the row above them.
        _bottomButtons.Dock = twoRows ? DockStyle.Bottom : DockStyle.Right;
        _bottomPanel.ResumeLayout(true);
        _root.RowStyles[5].Height = height;
    }

    internal bool BottomTwoRowsForTest => _bottomTwoRows == true;

    /// <summary>
    /// Returns the current percentages of `_root` rows 2 and 4.
    /// </summary>
    internal (float, float) GridSplitPercentForTest =>
        (_root.RowStyles[2].Height, _root.RowStyles[4].Height);

    /// <summary>
    /// Creates the item grid's columns as (name, header, width) triples. `Name` fills the remaining
    /// width, `Code` stays hidden, and `Pass` only appears for sales.
    /// </summary>
    private void SetupDetailGrid()
    {
        _detail.RowHeadersVisible = false;
        _detail.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _detail.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        _detail.Margin = new Padding(0, 1, 0, 0);
        var columns = new[]
        {
            ("No", "No", 35), ("Code", "품목코드", DetailCornerWidth), ("Name", "품목명", 180),
            ("Origin", "원산지", 60), ("Grade", "등급", 50), ("Spec", "규격", 70), ("Unit", "단위", 45),
            ("Qty", "수량", 55), ("Price", "단가", DetailCornerWidth), ("Tax", "부가세", 70),
            ("Amount", "금액", 95), ("Pass", "유통이력", 130), ("Updated", "수정일시", 110),
            ("Memo", "비고", 100), ("Corner", "코너", DetailCornerWidth), ("Shipper", "출하자(생산자)", DetailShipperWidth)
        };
        foreach (var (name, header, width) in columns)
            _detail.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width });
        _detail.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _detail.Columns["Code"].Visible = false;
        _detail.Columns["Pass"].Visible = _kind == TransactionKind.Sale;
        var corner = _detail.Columns["Corner"];
        corner.Visible = false;
        // `Corner` is moved to display right after `No`, and `Shipper` right after `Name`. Both
        // start hidden and are toggled per load by `ShowDetailExtraColumns`.
        corner.DisplayIndex = _detail.Columns["No"].DisplayIndex + 1;
        var shipper = _detail.Columns["Shipper"];
        shipper.Visible = false;
        shipper.DisplayIndex = _detail.Columns["Name"].DisplayIndex + 1;
        foreach (var name in new[] { "Qty", "Price", "Tax", "Amount" })
            _detail.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _detail.CellFormatting += BlankZeroTax;
    }

    /// <summary>
    /// Refills the item grid from `_grid.CurrentRow` in one of three ways. A draft row shows its
    /// saved lines. A row with no transaction id shows only a summary. A transaction shows its
    /// stored items with VAT, pass status and totals.
    /// </summary>
    private void LoadDetail()
    {
        // While `_loadingRows` is set the grid is left untouched, including its old rows.
        if (_loadingRows) return;
        _detail.Rows.Clear();
        var row = _grid.CurrentRow;
        var id = row is null ? null : RowTransactionId(row);
        var date = Convert.ToString(row?.Cells["Date"].Value) ?? "";
        // 임시저장 거래는 저장해 둔 품목으로 보여 준다.
        if (DraftIdOf(row) is { } draftId)
        {
            var draft = _db.GetDraftTransaction(draftId);
            // If a draft id no longer resolves, the grid stays cleared and the summary empties.
            if (draft is null)
            {
                ShowDetailExtraColumns([]);
                _detailSummary.Text = "";
                return;
            }
            ShowDetailExtraColumns(draft.Lines);
            var n = 1;
            foreach (var (corner, draftLines, subtotal) in DetailGroups(draft.Lines, draft.PartnerName))
            {
                foreach (var l in draftLines)
                {
                    // A non-blank product code is prefixed to the displayed name, because the
                    // `Code` column itself is hidden.
                    var name = l.ProductCode.Trim().Length > 0 ? $"{l.ProductCode.Trim()} {l.ProductName}" : l.ProductName;
                    var index = _detail.Rows.Add(n++, l.ProductCode, name, l.Origin, l.Grade, l.Spec, l.Unit,
                        l.Quantity.ToString("#,0.##"),
                        l.UnitPrice > 0 ? UiHelpers.Money(l.UnitPrice) : "단가 미정",
                        "", l.Amount > 0 ? UiHelpers.Money(l.Amount) : "", "", date, l.Memo, CleanText(l.Corner), CleanText(l.Shipper));
                    _detail.Rows[index].Tag = l;
                    if (l.UnitPrice <= 0)
                    {
                        _detail.Rows[index].Cells["Price"].Style.ForeColor = DraftText;
                        _detail.Rows[index].Cells["Price"].Style.Font = BoldCell;
                    }
                }
                // Corner subtotal rows are added only when `DetailGroups` flagged that there are
                // several corners.
                if (subtotal) AddCornerSubtotalRow(corner, draftLines);
            }
            var pending = draft.Lines.Count(x => x.UnitPrice <= 0);
            _detailSummary.Text = $"📝 임시저장: {draft.PartnerName} {date} · {draft.Lines.Count}품목" +
                                  (pending > 0 ? $" (단가 미정 {pending}개)" : "") +
                                  " — 두 번 누르면 확정 저장";
            return;
        }
        if (id is null)
        {
            ShowDetailExtraColumns([]);
            var k = Convert.ToString(row?.Cells["Kind"].Value) ?? "";
            var total = Convert.ToString(row?.Cells["Total"].Value) ?? "";
            // For rows without a transaction, the summary shows the kind, date and total only when
            // the kind text contains one of the two characters checked; otherwise it is empty.
            _detailSummary.Text = k.Contains('금') || k.Contains('급') ? $"{k} {date} · {total}원" : "";
            return;
        }
        // `index2` starts at 1, so `index2 - 1` is the number of item lines added, and a value of
        // 1 means no lines.
        var index2 = 1;
        decimal totalAmount = 0, totalQty = 0;
        var reports = _db.GetPassReportsByTransaction(id.Value);
        var partnerName = Convert.ToString(row?.Cells["Partner"].Value) ?? "";
        var lines = _db.GetTransactionItems(id.Value);
        // VAT entries are paired to lines once. A line with no pair passes the default value to
        // `TaxText`.
        var vats = LineVat.Pair(lines, _db.GetLineVats(id.Value));
        ShowDetailExtraColumns(lines);
        var detailGroups = DetailGroups(lines, partnerName);
        foreach (var (corner, groupLines, subtotal) in detailGroups)
        {
            foreach (var line in groupLines)
            {
                var name = line.ProductCode.Trim().Length > 0 ? $"{line.ProductCode.Trim()} {line.ProductName}" : line.ProductName;
                // Pass status is looked up by product name against every report for this
                // transaction.
                var (passText, passColor) = PassLabelFor(reports, line.ProductName);
                var rowIndex = _detail.Rows.Add(index2++, line.ProductCode, name, line.Origin, line.Grade, line.Spec, line.Unit,
                    line.Quantity.ToString("#,0.##"), UiHelpers.Money(line.UnitPrice),
                    LineVatRules.TaxText(vats.GetValueOrDefault(line)),
                    UiHelpers.Money(line.Amount),
                    passText, date,
                    line.Memo, CleanText(line.Corner), CleanText(line.Shipper));
                _detail.Rows[rowIndex].Tag = line;
                if (passColor is { } accent)
                {
                    _detail.Rows[rowIndex].Cells["Pass"].Style.ForeColor = accent;
                    _detail.Rows[rowIndex].Cells["Pass"].Style.Font = BoldCell;
                }
                // The totals count only item lines; subtotal rows are not added in.
                totalAmount += line.Amount;
                totalQty += line.Quantity;
            }
            if (subtotal) AddCornerSubtotalRow(corner, groupLines);
        }
        var passInfo = "";
        if (reports.Count > 0)
        {
            var done = reports.Count(x => x.Status == "제출완료");
            passInfo = $" · 🛃 유통이력 {reports.Count}건" + (done > 0 ? $" (신고완료 {done})" : "");
        }
        // Only groups with a non-empty corner are counted, and the corner note appears only for
        // sales.
        var cornerCount = detailGroups.Count(g => g.Corner.Length > 0);
        var cornerSummary = _kind == TransactionKind.Sale && cornerCount > 0 ? $" · 코너 {cornerCount}곳" : "";
        _detailSummary.Text = index2 == 1 ? ""
            : $"▼ 선택 거래: {date} {partnerName} — {index2 - 1}품목 · 수량 {totalQty:#,0.##} · 합계 {UiHelpers.Money(totalAmount)}원{cornerSummary}{passInfo}";
    }
}
