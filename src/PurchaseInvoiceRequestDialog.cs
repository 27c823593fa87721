/*
 * Shows, per supplier and date range, how much tax invoice to request, using rows computed by
 * PurchaseInvoiceRequest.Plan. Reload puts those rows in the upper grid, keeps each row object in
 * its Tag, and writes the totals line. Selecting a row makes ShowDetail fill the lower grid with
 * that supplier's purchases and counted payments. SetRange and the _setting flag make sure a range
 * change causes only one Reload. The connect button opens PayDcExistingDialog for the selected
 * supplier and reloads afterwards.
 */
using System.Globalization;

namespace JalvaTec;

/// 매입처별 "세금계산서 요구 금액" = 그 기간 매입 − 그 기간 카드·현금영수증 지급(뺌)으로
/// 낼 몫. 카드/현금영수증으로 다 냈으면 0원, 매입보다 더 냈으면 확인 사항에 표시.
internal sealed class PurchaseInvoiceRequestDialog : Form
{
    private readonly AppDb _db;
    /// <summary>
    /// True only inside SetRange. While it is set, the pickers' ValueChanged handlers skip Reload,
    /// so setting _from does not reload once with the old _to and then again.
    /// </summary>
    private bool _setting;
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };
    private readonly DataGridView _grid = UiHelpers.Grid("PurchaseInvoiceRequest");
    private readonly DataGridView _detail = UiHelpers.Grid("PurchaseInvoiceRequestDetail");
    private readonly Label _total = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont, Padding = new Padding(0, 8, 0, 0) };

    public PurchaseInvoiceRequestDialog(AppDb db, DateTime? from = null, DateTime? to = null)
    {
        {
            _db = db;
            Text = "매입처별 세금계산서 요구 금액";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(980, 700);
            MinimumSize = new Size(760, 520);
            MinimizeBox = false;
            Font = UiHelpers.BaseFont;
            BackColor = Color.White;
            Padding = new Padding(16);
            // 달력 기준 기본값
            DateTime now = DateTime.Today;
            // Quick ranges come from this first day. first.AddMonths(-1) through first.AddDays(-1)
            // covers the whole previous month. It is captured once, so "이번 달" starts at the month
            // the dialog opened in and ends at DateTime.Today at the time of the click.
            DateTime first = new(now.Year, now.Month, 1);

            FlowLayoutPanel filter = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
            filter.Controls.Add(new StandardIconLabel { Text = "거래 기간:", AutoSize = true, Padding = new Padding(0, 8, 4, 0) });
            filter.Controls.Add(_from);
            filter.Controls.Add(new Label { Text = "~", AutoSize = true, Padding = new Padding(2, 8, 2, 0) });
            filter.Controls.Add(_to);
            Button reload = UiHelpers.SoftButton("🔍 조회");
            reload.AccessibleName = "매입처별 요구 금액 조회";
            reload.Click += (_, _) => Reload();
            filter.Controls.Add(reload);
            Button mtd = UiHelpers.QuickRangeButton("지난달");
            mtd.Click += (_, _) => SetRange(first.AddMonths(-1), first.AddDays(-1));
            Button today = UiHelpers.QuickRangeButton("이번 달");
            today.Click += (_, _) => SetRange(first, DateTime.Today);
            filter.Controls.Add(mtd);
            filter.Controls.Add(today);

            Label help = new StandardIconLabel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(0, 6, 0, 8),
                Text = "요구할 금액 = 기간 매입 − 그 기간 카드·현금영수증 지급. 지난달 매입을 이번 달 카드로 냈으면 [결제 기간 연결]로 그 달에 이어 주세요."
            };

            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.ReadOnly = true;
            _grid.Dock = DockStyle.Fill;
            _grid.Columns.AddRange(
                Col("Name", "매입처", 180, false),
                Col("Biz", "사업자번호", 110, false),
                Col("Phone", "전화", 120, false),
                Col("Purchases", "매입 합계", 110, true),
                Col("NoInvoice", "카드·현금영수증", 118, true),
                Col("Target", "청구 금액", 118, true),
                Col("Note", "확인 사항", 175, false));
            _grid.Columns["Target"].DefaultCellStyle.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            _grid.Columns["Target"].DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
            // Reload also calls ShowDetail at its end, so the detail grid follows the current row
            // after every refresh.
            _grid.SelectionChanged += (_, _) => ShowDetail();
            GridLayoutKit.Apply(_grid, "PurchaseInvoiceRequest",
                new[] { "Name", "Purchases", "NoInvoice", "Target" },
                essential: new[] { "Biz", "Phone", "Note" });

            _detail.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _detail.AllowUserToAddRows = false;
            _detail.ReadOnly = true;
            _detail.Dock = DockStyle.Fill;
            _detail.Columns.AddRange(
                Col("Date", "날짜", 100, false),
                Col("Kind", "구분", 130, false),
                Col("What", "내용", 400, false),
                Col("Amount", "금액", 110, true));
            GridLayoutKit.Apply(_detail, "PurchaseInvoiceRequestDetail",
                new[] { "Date", "Kind", "What", "Amount" });

            // The supplier grid gets 62% of the height and the detail grid 38%.
            TableLayoutPanel body = new() { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            body.Controls.Add(_grid, 0, 0);
            body.Controls.Add(_detail, 0, 1);

            TableLayoutPanel bottom = new() { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 4,
                Padding = new Padding(0, 10, 0, 0) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle());
            bottom.ColumnStyles.Add(new ColumnStyle());
            bottom.ColumnStyles.Add(new ColumnStyle());
            Button connect = UiHelpers.OutlineButton("결제 기간 연결");
            connect.Margin = new Padding(0, 0, 8, 0);
            connect.Click += (_, _) =>
            {
                // Reload stores the plan row in Tag. If there is no current row, the click does
                // nothing.
                if (_grid.CurrentRow?.Tag is not PurchaseInvoiceRequest.Row row) return;
                using PayDcExistingDialog p = new(_db, row.Partner, TransactionKind.Purchase, _from.Value.Date, _to.Value.Date);
                p.ShowDialog(this);
                // Reloads after the dialog closes, whatever it returned, so any change it made
                // shows up in the amounts.
                Reload();
            };
            Button export = UiHelpers.OutlineButton("엑셀 저장");
            export.Margin = new Padding(0, 0, 8, 0);
            // Exports the upper supplier grid only, not the detail lines.
            export.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, "매입처별 세금계산서 요구 금액", false);
            Button close = UiHelpers.OutlineButton("닫기");
            close.Margin = new Padding(0);
            close.Click += (_, _) => Close();
            // Lets Esc close the dialog.
            CancelButton = close;
            bottom.Controls.Add(_total, 0, 0);
            bottom.Controls.Add(connect, 1, 0);
            bottom.Controls.Add(export, 2, 0);
            bottom.Controls.Add(close, 3, 0);

            // The Fill panel is added first, so the top and bottom docked controls added after it
            // take their edges and the body gets the space that is left.
            Controls.Add(body);
            Controls.Add(bottom);
            Controls.Add(help);
            Controls.Add(filter);

            _from.ValueChanged += (_, _) => { if (!_setting) Reload(); };
            _to.ValueChanged += (_, _) => { if (!_setting) Reload(); };
            // A missing argument falls back to the previous calendar month. SetRange performs the
            // first Reload.
            SetRange(from ?? first.AddMonths(-1), to ?? first.AddDays(-1));
        }
    }

    private static DataGridViewTextBoxColumn Col(string name, string text, int width, bool right = false)
        => new()
        {
            Name = name, HeaderText = text, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft }
        };

    /// <summary>
    /// Sets both pickers under the _setting guard, then reloads exactly once.
    /// </summary>
    private void SetRange(DateTime from, DateTime to)
    {
        _setting = true;
        _from.Value = from.Date;
        _to.Value = to.Date;
        _setting = false;
        Reload();
    }

    /// <summary>
    /// Rebuilds the supplier grid and the totals from Plan for the picked dates, then refreshes the
    /// detail for whatever row is now current.
    /// </summary>
    internal void Reload()
    {
        List<PurchaseInvoiceRequest.Row> rows = PurchaseInvoiceRequest.Plan(_db, _from.Value.Date, _to.Value.Date);
        _grid.Rows.Clear();
        foreach (PurchaseInvoiceRequest.Row r in rows)
        {
            // Only the first matching check supplies the note: later card payment, then payments
            // above purchases, then zero target, then a blank business number. For example,
            // Purchases 100,000 with NoInvoice 120,000 and LaterCard 0 shows the overpaid note. A
            // zero target with no business number shows only the "다 냄" note.
            string note = r.LaterCard > 0 ? "뒤에 낸 카드 " + UiHelpers.Money(r.LaterCard) + "원 확인"
                : r.NoInvoice > r.Purchases ? "카드가 매입보다 많음 · 지난 거래분 확인"
                : r.Target == 0 ? "카드·현금영수증으로 다 냄"
                : r.Partner.BusinessNumber.Trim().Length == 0 ? "사업자번호 없음" : "";
            // Mobile is shown when it is non-empty, otherwise Phone. A zero NoInvoice is left
            // blank instead of being formatted.
            int i = _grid.Rows.Add(r.Partner.Name, r.Partner.BusinessNumber,
                r.Partner.Mobile.Length > 0 ? r.Partner.Mobile : r.Partner.Phone,
                UiHelpers.Money(r.Purchases), r.NoInvoice == 0 ? "" : UiHelpers.Money(r.NoInvoice),
                UiHelpers.Money(r.Target), note);
            _grid.Rows[i].Tag = r;
        }
        // Sums run over every listed row. With no rows the text reads 0곳 with all sums at zero.
        _total.Text = $"{rows.Count}곳 · 매입 {UiHelpers.Money(rows.Sum(r => r.Purchases))}원"
                    + $" · 카드·현금영수증 {UiHelpers.Money(rows.Sum(r => r.NoInvoice))}원"
                    + $" · 요구할 금액 {UiHelpers.Money(rows.Sum(r => r.Target))}원";
        ShowDetail();
    }

    /// <summary>
    /// Clears the detail grid first, so it stays empty when no supplier row is selected.
    /// </summary>
    private void ShowDetail()
    {
        _detail.Rows.Clear();
        if (_grid.CurrentRow?.Tag is not PurchaseInvoiceRequest.Row row) return;
        DateTime from = _from.Value.Date, to = _to.Value.Date;
        // Payment periods linked to this supplier, passed to Counts to decide which payments
        // belong to the range.
        Dictionary<long, PayDcPeriod> periods = _db.GetPayDcPeriods(row.Partner.Id, "지급");
        // Purchases come only from the range itself. Payments are fetched 13 months either side,
        // with discount memos dropped, and are then filtered by Counts. A payment dated outside
        // the range can therefore appear when Counts accepts it through a linked period.
        foreach (var x in _db.GetLedgerRows(TransactionKind.Purchase, row.Partner.Id, from, to)
                 .Select(x => (x.Date, Sort: 0, Kind: "매입", What: x.Summary, Amount: x.TotalAmount, Strike: false))
                 .Concat(_db.GetPayments(row.Partner.Id, "지급", from.AddMonths(-13), to.AddMonths(13))
                     .Where(p => !PaymentKinds.IsDiscount(p.Memo)
                                 && PurchaseInvoiceRequest.Counts(_db, p, periods, from, to))
                     .Select(p =>
                     {
                         string method = TaxInvoiceBatch.MethodOf(p.Memo);
                         // Payments made by a method with no tax invoice are labelled "(뺌)" and
                         // coloured amber. Other payments show their method in brackets, or plain
                         // "지급" when the memo yields no method.
                         bool strike = TaxInvoiceBatch.IsNoInvoiceMethod(p.Memo);
                         return (p.Date, Sort: 1, Kind: strike ? $"{method} 지급(뺌)" : method.Length > 0 ? $"지급({method})" : "지급",
                             What: p.Memo, p.Amount, Strike: strike);
                     }))
                 .OrderBy(x => x.Date).ThenBy(x => x.Sort))
        {
            // The invariant culture keeps the date text the same whatever the machine's locale.
            int i = _detail.Rows.Add(x.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), x.Kind, x.What, UiHelpers.Money(x.Amount));
            if (x.Strike) _detail.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(180, 83, 9);
        }
    }

    /// <summary>
    /// Read-only access to the grids and the totals text for tests.
    /// </summary>
    internal DataGridView GridForTest => _grid;
    internal DataGridView DetailForTest => _detail;
    internal string TotalForTest => _total.Text;
}
