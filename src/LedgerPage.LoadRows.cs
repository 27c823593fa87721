/*
 * Rebuilds the ledger grid for the current kind, partner and date range, and drives the strips
 * above it that react to a reload. LoadRows turns transactions, optional item names, drafts and
 * sync-import markers into rows. With a partner chosen, it merges the transactions with grouped
 * payment lines and keeps a running balance; without one, it lists the transactions alone. Drafts
 * are always put on top, and the total labels are filled last. LoadRows also rebuilds `_sameDay`,
 * which the same-day bar and the confirm button read. AddTransaction notes the last saved sequence
 * before its dialog opens, so ShowSavedNoticeIfOutside only reacts to a save made in that dialog.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>매출/매입 원장</summary>
internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    private void RefreshBalance()
    {
        var partnerId = SelectedPartnerId();
        // With no partner chosen, the balance text is cleared and the grid still reloads, so
        // callers can always use this as the full refresh.
        if (!partnerId.HasValue)
        {
            _balance.Text = "";
            UpdateToolbarLayout();
            LoadRows();
            return;
        }
        // Thirty years back stands in for "all time", so the balance is every charge minus every
        // payment up to today. For example, charges of 500,000 and payments of 300,000 show an
        // outstanding 200,000.
        var all = DateTime.Today.AddYears(-30);
        var charge = _db.GetPartnerChargeTotal(_kind, partnerId.Value, all, DateTime.Today);
        var pay = _db.AggPaymentTotal(partnerId.Value, _kind == TransactionKind.Sale ? "수금" : "지급",
            all, DateTime.Today);
        _balance.Text = _kind == TransactionKind.Sale
            ? "(미수금 " + UiHelpers.Money(charge - pay) + "원)"
            : "(미지급 " + UiHelpers.Money(charge - pay) + "원)";
        UpdateToolbarLayout();
        LoadRows();              // 잔액 칸이 이 거래처의 잔액이라서다
    }

    /// <summary>기간 두 칸을 한 번에 바꾸고 목록은 한 번만 다시 불러온다</summary>
    private void SetDateRange(DateTime from, DateTime to)
    {
        // The flag is up while both pickers change, so the reload happens once below rather than
        // once per picker.
        _suspendReload = true;
        _from.Value = from;
        _to.Value = to;
        _suspendReload = false;
        ResetChecks();
        LoadRows();
    }

    /// <summary>
    /// The sign of the total decides first: a total of -10,000 gets the return label whatever the
    /// kind. Otherwise the label follows sale or purchase.
    /// </summary>
    internal static string KindLabel(TransactionKind kind, decimal total) =>
        total < 0 ? "반품" : (kind == TransactionKind.Sale ? "매출" : "매입");

    /// <summary>원장 목록과 합계 줄을 다시 채웁니다.</summary>
    private void LoadRows()
    {
        // `_loadingRows` stays true until the rows are added and the checks restored. The cached
        // menu cells are dropped because the rows they point to are about to be cleared.
        _loadingRows = true;
        _menuCell = null;
        _pendingMenuCell = null;
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        var rows = _db.GetLedgerRows(_kind, SelectedPartnerId(), _from.Value.Date, _to.Value.Date);
        var itemNames = _itemNames.Checked
            ? _db.AggPartnerPeriodItemNames(_kind, SelectedPartnerId(), _from.Value.Date, _to.Value.Date)
            : null;
        // Drafts are fetched separately and never enter `rows`, so every sum and count below that
        // uses `rows` leaves them out.
        var drafts = _db.GetDraftLedgerRows(_kind, SelectedPartnerId(), _from.Value.Date, _to.Value.Date); // 98: 마저 안 채운 임시 거래 — 합계 집계에는 들어가지 않는다.
        // Imported-ID sets are only loaded when the setting is exactly "1". Otherwise they stay
        // null, and every later lookup checks for null first.
        var legacy = _db.GetSetting("legacy.sync.enabled", "") == "1";
        var imported = legacy ? _db.AggImportedTransactionIds() : null; // 맞춰 가져온 거래
        var importedPayments = legacy ? _db.AggImportedPaymentIds() : null; // 맞춰 가져온 입금·지급
        // 39: 잔액 칸은 "이 거래처" 기준이라 고르지 않았을 때는 숨긴다.
        var selPartner = SelectedPartnerId();
        GridLayoutKit.SetProgramVisible(_grid.Columns["Balance"], selPartner.HasValue);
        // 24: 면세사업자의 매출은 공급가액·세액이 본래 비어 있다. 두 칸을 접는다. (합계는 그대로 남는다.)
        var exemptSale = _kind == TransactionKind.Sale
            && (selPartner.HasValue
                ? PartnerIssuers.ExemptSale(_db, selPartner.Value)
                : VatPolicy.IsExemptBusiness(_db));
        GridLayoutKit.SetProgramVisible(_grid.Columns["Supply"], !exemptSale);
        GridLayoutKit.SetProgramVisible(_grid.Columns["Tax"], !exemptSale);
        var converted = new List<DataGridViewRow>(rows.Count);
        // A row counts as unconfirmed when it is flagged in `_sameDay` and its key is not in the
        // confirmed set. Only those rows drive the bar and the filter.
        var sameOk = _sameDayOk = LedgerSameDay.LoadOk(_db);
        _sameDay = LedgerSameDay.Find(rows);   // 모아보기 표시·건수는 확인된 건을 뺀 뒤 나온다
        var unconfirmedRows = rows.Where(r => _sameDay.TryGetValue(r.Id, out var m) && !sameOk.Contains(m.Key)).ToList();
        if (_sameDayFilterOn && unconfirmedRows.Count == 0)
            _sameDayFilterOn = false;   // 모두 확인되면 건수 0짜리 필터가 남는 사고가 없게 한다.
        UpdateSameDayBar(unconfirmedRows);
        // When the filter is on, `rows` itself is narrowed. The grid, the transaction total and
        // the count label then describe only the unconfirmed rows.
        if (_sameDayFilterOn)
        {
            var keepIds = unconfirmedRows.Select(r => r.Id).ToHashSet();
            rows = rows.Where(r => keepIds.Contains(r.Id)).ToList();
        }
        var typeName = _kind == TransactionKind.Sale ? "수금" : "지급";
        List<PaymentRecord>? gPayments = null;
        if (selPartner.HasValue)
        {
            var partnerId = selPartner.Value;
            var farPast = DateTime.Today.AddYears(-30);
            // The opening balance covers everything up to the day before `_from`. The running
            // column therefore continues from it, instead of starting at zero inside the range.
            decimal balance = _db.GetPartnerChargeTotal(_kind, partnerId, farPast, _from.Value.Date.AddDays(-1))
                - _db.AggPaymentTotal(partnerId, typeName, farPast, _from.Value.Date.AddDays(-1));
            var general = _db.GetPayments(partnerId, typeName, _from.Value.Date, _to.Value.Date);
            gPayments = general;   // 합계 줄도 같은 목록에서 집계한다.
            var gSources = _db.GetPaymentSources();   // 누가/어디에 — 메모 앞에 붙이는 말
            var sameDayRows = PaymentGroups.Collapse(general);   // 같은 날 묶어 낸 건 한 줄로 접힌다
            // Transactions and payment groups become one tuple list. On the same date,
            // transactions (0) sort before payment lines (1), and ties are broken by Id.
            var gMerged = rows.Select(r => (date: r.Date, seq: r.Id, row: (LedgerRow?)r, line: (PaymentGroups.Line?)null))
                .Concat(sameDayRows.Select(p => (date: p.Main.Date, seq: p.Main.Id, row: (LedgerRow?)null, line: (PaymentGroups.Line?)p)))
                .OrderBy(e => e.date).ThenBy(e => e.line == null ? 0 : 1).ThenBy(e => e.seq).ToList();   // 0618: 거래가 먼저 나가고 입금이 나중에 쌓인다
            decimal gCum = balance;
            var gConverted = new List<DataGridViewRow>(gMerged.Count);
            // The running balance adds each transaction total and subtracts each payment group's
            // total. For example, 100,000 opening, then a 50,000 sale, gives 150,000; a 30,000
            // payment after that gives 120,000.
            foreach (var e in gMerged)
            {
                var gRow = new DataGridViewRow();
                if (e.row is { } r)   // 거래표의 한 줄 — 음수 합계는 '반품'으로 적는다
                {
                    gCum += r.TotalAmount;
                    bool wasImported = imported != null && imported.Contains(r.Id);
                    gRow.CreateCells(_grid, r.Id, 0, r.Date.ToString("yyyy-MM-dd"), r.PartnerName,
                        (wasImported ? "🔄" : "") + KindLabel(r.Kind, r.TotalAmount), LineSummary(r, itemNames), r.Quantity.ToString("#,0.##"),
                        UiHelpers.Money(r.SupplyAmount), UiHelpers.Money(r.TaxAmount), UiHelpers.Money(r.TotalAmount),
                        UiHelpers.Money(gCum), r.Memo);
                    gRow.Cells[4].Style.ForeColor = UiHelpers.KindColor(r.Kind == TransactionKind.Sale);
                    gRow.Cells[4].Style.Font = BoldCell;
                    if (wasImported)
                        gRow.Cells[4].ToolTipText = "🔄 기존 프로그램에서 맞춰 가져온 자료";
                    MarkSameDayRow(gRow, r);
                }
                else                  // 입금·지급 묶음 한 줄
                {
                    // `line` is non-null whenever `row` is null, because each merged entry was
                    // built with exactly one of the two set.
                    var p = e.line!;
                    var pr = p.Main;
                    gCum -= p.Total;
                    gRow.Tag = pr;   // 누르면 묶인 전체를 불러와 나눠서 고칠 수 있게
                    bool wasImported = importedPayments != null && importedPayments.Contains(pr.Id);
                    bool isRefund = Refunds.IsRefund(pr) && p.PartCount == 1;   // 묶음이면 환불로 따로 표시하지 않는다
                    // A positive total lowers the balance and shows as "-30,000". A negative
                    // total, such as -5,000, raises it and shows as "+5,000".
                    string amount = p.Total < 0 ? "+" + UiHelpers.Money(-p.Total) : "-" + UiHelpers.Money(p.Total);
                    // Payment rows get DBNull as their Id, so the grid does not treat them as
                    // transactions. The payment record travels in Tag instead.
                    gRow.CreateCells(_grid, System.DBNull.Value, 0, pr.Date.ToString("yyyy-MM-dd"), _selectedPartner?.Name ?? "",
                        (wasImported ? "🔄" : "") + (isRefund ? "↩환불" : "💰" + typeName),
                        (gSources.TryGetValue(pr.Id, out var gSource) ? gSource.Label + " · " : "") + PaymentGroups.MemoText(p, typeName),
                        "", "", "", amount, UiHelpers.Money(gCum), "");
                    if (isRefund)
                        gRow.Cells[4].ToolTipText = Refunds.Label(typeName) + " — 잔액에 더해집니다.";
                    // Received amount is the total minus the DC. For example, a total of 100,000
                    // with 5,000 DC shows 95,000 received plus 5,000 DC.
                    if (p.PartCount > 1)
                        gRow.Cells[5].ToolTipText = $"받은 돈 {UiHelpers.Money(p.Total - p.Dc)}원 + DC {UiHelpers.Money(p.Dc)}원 — 두 번 누르면 나눠서 고칠 수 있습니다.";
                    // When a payment is both imported and a refund, this tooltip replaces the
                    // refund tooltip set above.
                    if (wasImported)
                        gRow.Cells[4].ToolTipText = "🔄 기존 프로그램에서 맞춰 가져온 자료";
                    Color gBack = Color.FromArgb(209, 250, 229);   // 63: 입금·지급 줄은 초록으로 구분한다.
                    Color gText = Color.FromArgb(6, 95, 70);
                    gRow.DefaultCellStyle.BackColor = gBack;
                    gRow.DefaultCellStyle.ForeColor = gText;
                    gRow.DefaultCellStyle.SelectionBackColor = Color.FromArgb(167, 243, 208);
                    gRow.DefaultCellStyle.SelectionForeColor = gText;
                    gRow.Cells[4].Style.Font = BoldCell;
                    gRow.Cells[5].Style.Font = BoldCell;   // 37c: 내역·금액도 같이
                    gRow.Cells[9].Style.Font = BoldMoney;
                }
                gConverted.Add(gRow);
            }
            // The balance had to be accumulated oldest first. Reversing afterwards puts the newest
            // entry on top, and numbering after the reverse makes that entry No. 1.
            gConverted.Reverse();   // descending
            for (int i = 0; i < gConverted.Count; i++)
                gConverted[i].Cells[1].Value = i + 1;
            converted = gConverted;
        }
        else
        {
            // Without a partner, rows keep the query's order and are numbered from 1. The balance
            // cell is left empty, matching the hidden Balance column.
            int i = 0;
            foreach (var r in rows)
            {
                var row = new DataGridViewRow();
                row.CreateCells(_grid, r.Id, ++i, r.Date.ToString("yyyy-MM-dd"), r.PartnerName,
                    (imported != null && imported.Contains(r.Id) ? "🔄" : "") + KindLabel(r.Kind, r.TotalAmount),
                    LineSummary(r, itemNames), r.Quantity.ToString("#,0.##"),
                    UiHelpers.Money(r.SupplyAmount), UiHelpers.Money(r.TaxAmount), UiHelpers.Money(r.TotalAmount), "", r.Memo);
                row.Cells[4].Style.ForeColor = UiHelpers.KindColor(r.Kind == TransactionKind.Sale);
                row.Cells[4].Style.Font = BoldCell;
                if (imported != null && imported.Contains(r.Id))
                    row.Cells[4].ToolTipText = "🔄 기존 프로그램에서 맞춰 가져온 자료";
                MarkSameDayRow(row, r);
                converted.Add(row);
            }
        }
        // 98: 임시 거래는 맨 위에 "📝임시" 태그로 표시한다.
        foreach (var d in drafts)
        {
            // The draft's Id is carried in Tag behind the DraftRowTag prefix. The row Id cell
            // holds DBNull, like a payment row.
            var row = new DataGridViewRow { Tag = DraftRowTag + d.Id };   // 태그로 확정 저장 대상을 식별
            row.CreateCells(_grid, System.DBNull.Value, 0, d.Date.ToString("yyyy-MM-dd"), d.PartnerName,
                "📝임시", d.Summary, d.Quantity.ToString("#,0.##"), UiHelpers.Money(d.SupplyAmount),
                "", UiHelpers.Money(d.TotalAmount), "",
                d.Memo.Length > 0
                    ? d.Memo
                    : "단가를 채워 저장하면 정식 매출이 됩니다");
            row.DefaultCellStyle.BackColor = DraftBack;
            row.DefaultCellStyle.ForeColor = DraftText;
            row.DefaultCellStyle.SelectionBackColor = DraftSelBack;
            row.DefaultCellStyle.SelectionForeColor = DraftText;
            row.Cells[4].Style.Font = BoldCell;
            row.Cells[4].ToolTipText = "두 번 누르면 단가·수량을 채워 확정 저장합니다. 확정 전에는 합계·미수금에 들어가지 않습니다.";
            // Each draft is inserted at index 0, so drafts end up in reverse of their query order,
            // above all other rows.
            converted.Insert(0, row);
        }
        // All rows are added in one call while layout is suspended. The multi-select state is
        // reset and the checks restored before layout resumes.
        _grid.Rows.AddRange([.. converted]);
        _multiActive = false;
        _multiSnapshot = null;
        RestoreChecks();
        _grid.ResumeLayout();
        _loadingRows = false;
        UpdateSelColumn();
        decimal total = rows.Sum(x => x.TotalAmount);
        // With a partner, the paid total reuses the exact payment list that built the grid.
        // Without one, payments are fetched for a null partner over the same range.
        var payments = gPayments ?? _db.GetPayments(SelectedPartnerId(),
            _kind == TransactionKind.Sale ? "수금" : "지급", _from.Value.Date, _to.Value.Date);
        decimal paid = payments.Sum(x => x.Amount);
        // The count is `rows.Count`, so drafts are reported separately and the number shrinks when
        // the same-day filter is on.
        _countLabel.Text = $"건수: {rows.Count:#,0}건"
            + (drafts.Count > 0 ? $"  📝임시 {drafts.Count}건(합계 제외)" : "")
            + (legacy ? "  (🔄=맞춰 가져온 거래)" : "");
        _countLabel.ForeColor = drafts.Count > 0 ? DraftText : System.Drawing.Color.Empty;
        _totalLabel.Text = _kind == TransactionKind.Sale ? "매출합계: " + UiHelpers.Money(total) + "원" : "매입합계: " + UiHelpers.Money(total) + "원";
        _paidLabel.Text = _kind == TransactionKind.Sale ? "수금합계: " + UiHelpers.Money(paid) + "원" : "결제합계: " + UiHelpers.Money(paid) + "원";
        _outstandingLabel.Text = _kind == TransactionKind.Sale ? "외상매출: " + UiHelpers.Money(total - paid) + "원" : "외상매입: " + UiHelpers.Money(total - paid) + "원";
        // The current cell is only moved when there are transaction rows, even if drafts fill the
        // top of the grid. The detail pane then loads for whatever row is current.
        if (rows.Count > 0)
        {
            // 15: 들어왔을 때 맨 앞 줄을 현재 행으로 둡니다.
            try { _grid.CurrentCell = _grid.Rows[0].Cells["Date"]; }
            catch (InvalidOperationException) { } // 첫 행에 둘 수 없을 때는 그대로 둔다.
        }
        LoadDetail();
    }

    private void AddTransaction()
    {
        // Comparing sequences after the dialog stops an older save from bringing up the notice
        // when this dialog was cancelled.
        long seqBefore = AppDb.LastSavedTransactionSeq;   // 저장하지 않고 닫아도 알림이 뜨지 않는다.
        using var dlg = new TransactionEditForm(_db, _kind, null, defaultPartnerId: SelectedPartnerId());
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            LoadPartners();      // 새 거래처가 있을 수 있음
            RefreshBalance();   // 위 잔액 표시와 목록을 함께 새로 — 잔액 없이 보면 목록만
        }
        // Runs whatever the dialog result was; the sequence check above decides whether anything
        // new was saved.
        ShowSavedNoticeIfOutside(seqBefore);
    }

    /// <summary>저장한 전표가 지금 보는 기간 밖일 때 띄우는 알림 줄을 만듭니다.</summary>
    private Control BuildSavedNotice()
    {
        var box = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = UiTheme.WarningTint,
            Padding = new Padding(6, 2, 6, 2),
            Margin = new Padding(0, 0, 0, 2),
            Visible = false,
        };
        // The panel and label are kept in fields so that Show/HideSavedNotice can change them
        // later. The notice starts hidden.
        _savedNotice = box;
        _savedNoticeText = new StandardIconLabel
        {
            AutoSize = true,
            Font = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold),
            ForeColor = UiTheme.WarningDark,
            Margin = new Padding(0, 0, 6, 0),
            Anchor = AnchorStyles.Left,
        };
        var go = UiHelpers.ToolbarButton("그 날짜로 보기");
        go.Anchor = AnchorStyles.Left;
        go.Click += (_, _) => ViewSavedDate();
        var close = UiHelpers.QuickRangeButton("✕");   // 글자 한 칸짜리 조각 버튼을 그대로 쓴다
        close.Margin = new Padding(4, 1, 0, 1);
        close.Anchor = AnchorStyles.Left;
        close.Click += (_, _) => HideSavedNotice();
        new HelpTip().SetToolTip(close, "알림 닫기");
        box.Controls.Add(_savedNoticeText);
        box.Controls.Add(go);
        box.Controls.Add(close);
        // Any change to either picker, including one made in code, hides the notice and clears its
        // target.
        _from.ValueChanged += (_, _) => HideSavedNotice();   // 직접 기간을 바꾸면 알림은 할 일이 끝난 것이다.
        _to.ValueChanged += (_, _) => HideSavedNotice();
        return box;
    }

    internal bool SameDayBarVisibleForTest => _sameDayBar?.Visible == true;

    internal void ToggleSameDayFilterForTest()
    {
        _sameDayFilterOn = !_sameDayFilterOn;
        LoadRows();
    }

    /// <summary>같은 날 중복 의심 거래를 알리는 줄을 표 위에 만든다.</summary>
    private Control BuildSameDayReviewBar()
    {
        var box = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            BackColor = SameDayBack,
            Padding = new Padding(6, 2, 6, 2),
            Margin = new Padding(0, 0, 0, 2),
            Visible = false,
        };
        _sameDayBar = box;
        _sameDayBarText = new StandardIconLabel
        {
            AutoSize = true,
            Font = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold),
            ForeColor = SameDayText,
            Margin = new Padding(0, 0, 6, 0),
            Anchor = AnchorStyles.Left,
        };
        _sameDayFilterBtn = UiHelpers.ToolbarButton("같은 날 중복거래 모아보기");
        _sameDayFilterBtn.Anchor = AnchorStyles.Left;
        // Flipping the flag and reloading is enough: LoadRows narrows the rows and
        // UpdateSameDayBar relabels this button.
        _sameDayFilterBtn.Click += (_, _) =>
        {
            _sameDayFilterOn = !_sameDayFilterOn;
            LoadRows();
        };
        _sameDayConfirmBtn = UiHelpers.ToolbarButton("선택 행 중복거래 확인");
        _sameDayConfirmBtn.Margin = new Padding(4, 1, 0, 1);
        _sameDayConfirmBtn.Anchor = AnchorStyles.Left;
        _sameDayConfirmBtn.Click += (_, _) => ConfirmSelectedOrNextSameDay();
        new HelpTip().SetToolTip(_sameDayConfirmBtn, "실제 두 번 거래한 건으로 확인해 중복 경고를 끕니다.");
        box.Controls.Add(_sameDayBarText);
        box.Controls.Add(_sameDayFilterBtn);
        box.Controls.Add(_sameDayConfirmBtn);
        return box;
    }

    private void UpdateSameDayBar(List<LedgerRow> unconfirmed)
    {
        // The bar has not been built yet, so there is nothing to update.
        if (_sameDayBar == null || _sameDayBarText == null || _sameDayFilterBtn == null)
            return;
        // The bar stays visible while the filter is on, even with nothing left, so the user can
        // switch back to the full list.
        if (unconfirmed.Count == 0 && !_sameDayFilterOn)
        {
            _sameDayBar.Visible = false;
            return;
        }
        // 건수·품목 일치도는 확인된 건을 뺀, 이미 걸러진 목록 기준으로 센다.
        int amount = unconfirmed.Count(r => _sameDay.TryGetValue(r.Id, out var m) && m.SameAmount);
        int items = unconfirmed.Count(r => _sameDay.TryGetValue(r.Id, out var m) && m.SameItems);
        // Colour follows the same-amount count, but the text prefers the same-items count. For
        // example, 2 same-items and 3 same-amount rows give the dark style and the items wording.
        bool danger = amount > 0;   // 금액이 같으면 진하게, 아니면 연하게.
        _sameDayBar.BackColor = danger ? SameDayDupBack : SameDayBack;
        _sameDayBarText.ForeColor = danger ? SameDayDupText : SameDayText;
        string kind = _kind == TransactionKind.Sale ? "매출" : "매입";
        _sameDayBarText.Text = $"⚠ {kind} 중복거래 의심 {unconfirmed.Count}건"
            + (items > 0 ? $" (품목·금액 같음 {items}건)" : amount > 0 ? $" (금액 같음 {amount}건)" : "");
        _sameDayFilterBtn.Text = _sameDayFilterOn ? "전체 거래 다시 보기" : "같은 날 중복거래 모아보기";
        _sameDayBar.Visible = true;
    }

    internal void ConfirmSelectedOrNextSameDay()
    {
        var okSet = LedgerSameDay.LoadOk(_db);
        // If the current row is flagged and unconfirmed, it is confirmed directly. Otherwise the
        // first such row from the top is made current and confirmed. If no row qualifies, nothing
        // happens.
        if (CurrentTransactionId() is { } id && _sameDay.TryGetValue(id, out var current)
            && !okSet.Contains(current.Key))
        {
            ToggleSameDayOk();
            return;
        }
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (RowTransactionId(row) is not { } rowId || !_sameDay.TryGetValue(rowId, out var mark)
                || okSet.Contains(mark.Key))
                continue;
            try { _grid.CurrentCell = row.Cells["Date"]; }
            catch (InvalidOperationException) { }
            ToggleSameDayOk();
            return;
        }
    }

    /// <summary>저장한 전표일이 현재 기간 밖이면 목록에 안 보이는 사유를 설명합니다.</summary>
    internal static string OutOfPeriodNoticeText(DateTime saved, DateTime from, DateTime to)
    {
        // The short month-day form is used only when the saved date, both ends of the range and
        // today all fall in one year. Otherwise every date is written in full as yyyy-MM-dd.
        bool sameYear = saved.Year == from.Year && from.Year == to.Year && to.Year == DateTime.Today.Year;
        string F(DateTime d) => sameYear ? $"{d.Month}-{d.Day}" : d.ToString("yyyy-MM-dd");
        return $"저장한 전표({F(saved)})는 지금 보시는 기간({F(from)}~{F(to)}) 밖이라 목록에 안 보입니다.";
    }

    private void ShowSavedNoticeIfOutside(long seqBefore)
    {
        var saved = AppDb.LastSavedTransaction;
        // No notice appears when there is no new save, the saved kind differs from this page's
        // kind, or the notice controls are not built.
        if (saved == null || saved.Seq <= seqBefore || saved.Kind != _kind || _savedNotice == null || _savedNoticeText == null)
            return;   // 저장한 게 이 화면 종류가 아니면 조용히 넘긴다.
        var from = _from.Value.Date;
        var to = _to.Value.Date;
        if (saved.Date >= from && saved.Date <= to)
        {
            HideSavedNotice();   // 이번에 보이면 이전 알림이 남아 있을 수 있다.
            return;
        }
        // The saved transaction is kept as the target so the notice's date button can refer to it.
        _savedNoticeTarget = saved;
        _savedNoticeText.Text = OutOfPeriodNoticeText(saved.Date, from, to);
        _savedNotice.Visible = true;
        _savedNoticeShown = true;
    }

    private void HideSavedNotice()
    {
        // The shown flag gates the reset, so the picker handlers can call this freely while no
        // notice is up.
        if (!_savedNoticeShown) return;
        _savedNoticeShown = false;
        _savedNoticeTarget = null;
        if (_savedNotice != null) _savedNotice.Visible = false;
    }
}
