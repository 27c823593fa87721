/*
 * Shows trading partners (sales and purchase) as a grid or a card board, filtered by search text,
 * kind combo and an include-inactive checkbox. LoadRows is the single refresh point: it fetches
 * aggregated sales, receipt and payment totals, last-transaction dates and credit rules once,
 * builds all rows, and stores each shown partner's balance in _shownBalances. The card dialog and
 * the printed report read that map, so they show the same figures as the grid. Most actions read
 * the current row's Id, reload the partner from the database, open a dialog and then call
 * LoadRows. Messages and confirmations go through Say and Ask, which tests can silence.
 */
namespace JalvaTec;

/// <summary>거래처 명단</summary>
internal sealed class PartnerPage : UserControl
{
    readonly AppDb _db;
    /// <summary>
    /// When set, the page is locked to one kind. The kind combo is hidden, and LoadRows, import,
    /// cleanup review and Ctrl+N use this value instead of the combo.
    /// </summary>
    readonly PartnerKind? _fixedKind;
    /// <summary>
    /// Column names are the keys used by Cells["Id"], ["Kind"] and ["Name"]. LoadRows passes cell
    /// values to CreateCells in exactly this order and styles index 3 as Kind, so any reordering
    /// must change both places.
    /// </summary>
    readonly DataGridView _grid = UiHelpers.MakeGrid(
        ("Id", "번호", 56, DataGridViewContentAlignment.MiddleCenter),
        ("RowNo", "순번", 64, DataGridViewContentAlignment.MiddleCenter),
        ("Code", "코드", 90, DataGridViewContentAlignment.MiddleCenter),
        ("Kind", "구분", 80, DataGridViewContentAlignment.MiddleCenter),
        ("Name", "거래처명", 190, null),
        ("BusinessNumber", "사업자번호", 130, DataGridViewContentAlignment.MiddleCenter),
        ("Representative", "대표자", 100, DataGridViewContentAlignment.MiddleCenter),
        ("Phone", "전화", 130, DataGridViewContentAlignment.MiddleCenter),
        ("Address", "주소", 260, null),
        ("Balance", "잔액", 120, DataGridViewContentAlignment.MiddleRight),
        ("Status", "상태", 75, DataGridViewContentAlignment.MiddleCenter),
        ("Recent", "최근거래", 100, DataGridViewContentAlignment.MiddleCenter),
        ("Notes", "비고", 280, null),
        ("CreditInfo", "외상", 110, DataGridViewContentAlignment.MiddleCenter));
    readonly TextBox _search = UiHelpers.MakeSearchBox();
    /// <summary>
    /// Code reads SelectedIndex, not the item values. Index 0 means all kinds, 1 means 매출처 (Store)
    /// and 2 means 매입처 (Supplier).
    /// </summary>
    readonly ComboBox _kind = UiHelpers.MakeCombo(
        ("", "전체 구분"), ("매출처", "매출처"), ("매입처", "매입처"));
    readonly CheckBox _showInactive = new() { Text = "무효 포함", AutoSize = true };
    readonly Label _count = UiHelpers.MakeBadge();
    /// <summary>
    /// Typing restarts this debouncer, and its Changed event triggers LoadRows. LoadRows cancels it
    /// so a pending reload does not repeat a load that already used the current text.
    /// </summary>
    readonly ImeInputDebouncer _searchDebounce = new();
    readonly PartnerCardBoard _board = new();
    /// <summary>
    /// Assigned in the constructor because its click handler and label depend on the board's
    /// visibility.
    /// </summary>
    readonly Button _viewToggle;

    /// <summary>
    /// Points at the app-contacts button, which is hidden while the card board is shown.
    /// </summary>
    Control? _listModeButton;

    /// <summary>지금 보여 주는 잔액(화면에 표시되는 부호 그대로 = 아래 인쇄와 같은 값).
    /// 새로고침할 때마다 다시 채운다.</summary>
    Dictionary<long, decimal> _shownBalances = new();

    /// <summary>테스트가 규칙을 건드릴 때 확인 창과 체크 창을 앉히는 일이 없게 한다.</summary>
    internal bool QuietForTest;
    /// <summary>
    /// The value Ask returns when QuietForTest is set, in place of the user's Yes/No.
    /// </summary>
    internal bool AnswerYesForTest;

    internal PartnerCardBoard BoardForTest => _board;
    internal bool CardModeForTest => _board.Visible;
    internal void SetCardModeForTest(bool on) => SetCardMode(on);

    /// <summary>
    /// The grid and the board sit in the same layout cell, so exactly one of them is visible at a
    /// time. The toggle caption names the mode you would switch to.
    /// </summary>
    void SetCardMode(bool on)
    {
        _board.Visible = on;
        _grid.Visible = !on;
        if (_listModeButton != null) _listModeButton.Visible = !on;
        _viewToggle.Text = on ? "☰ 목록 보기" : "▦ 카드 보기";
        if (on) _board.Focus();
    }

    /// <summary>
    /// Cached from CreditRules.On on every LoadRows. It decides whether a store with no rule shows
    /// "외상 안 됨" or an empty credit cell.
    /// </summary>
    bool _creditOn;   // 외상 규칙이 켜져 있는지(새로고침 때 맞춘다)
    void SetCreditForSelected(bool allow)
    {
        // Only stores other than the cash customer are eligible. If no row qualifies, the method
        // stops before asking anything.
        var ids = SelectedPartnerIds();
        if (ids.Count == 0) { Say("매출처를 먼저 선택하세요(Ctrl·Shift로 여러 곳).", "외상"); return; }
        if (!Ask($"선택한 매출처 {ids.Count}곳을 외상 {(allow ? "허용" : "막기")}으로 할까요?", "외상")) return;

        // Saves all chosen ids in one call. When allowing while the rule switch is off, the user
        // is warned that the setting has no effect yet. LoadRows then refreshes the 외상 column.
        CreditRules.SetMany(_db, ids, allow, null);
        if (allow && !CreditRules.On(_db))
            Say("외상 규칙은 아직 꺼져 있어 지금은 누구나 외상이 됩니다.\n"
                + "[⋯ 더보기 › 외상 허용 관리] 맨 위 체크로 켜면 허용한 곳만 외상이 됩니다.", "외상");
        LoadRows();
    }
    internal void SetCreditForSelectedForTest(bool allow) => SetCreditForSelected(allow);

    /// <summary>외상/막기로 고를 매출처(현금 손님은 빼고).</summary>
    List<long> SelectedPartnerIds()
    {
        // Uses the multi-selection first and falls back to the current row only when nothing is
        // selected.
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().ToList();
        if (rows.Count == 0 && _grid.CurrentRow is { } cur) rows.Add(cur);
        // Keeps rows whose Kind text is 매출처 and whose name is not 현금 손님. For example, selecting a
        // supplier, the cash customer and one ordinary store yields one id.
        return rows
            .Where(r => r.Cells["Id"].Value != null
                && Convert.ToString(r.Cells["Kind"].Value) == "매출처"
                && Convert.ToString(r.Cells["Name"].Value) != "현금 손님")
            .Select(r => Convert.ToInt64(r.Cells["Id"].Value)).ToList();
    }

    /// <summary>거래처별 외상 허용 여부·한도를 한 화면에서.</summary>
    void OpenCreditRules(IEnumerable<long>? preselect = null)
    {
        // The preselected ids go straight to the rules form, and the list reloads only when the
        // form returns OK.
        using var form = new CreditRulesForm(_db, preselect);
        if (form.ShowDialog(this) == DialogResult.OK) LoadRows();
    }

    public PartnerPage(AppDb db, PartnerKind? fixedKind)
    {
        _db = db;
        _fixedKind = fixedKind;
        _board.Db = db;
        _board.CardOpened += OpenCard;
        // With a fixed kind, the combo stays at index 0 but is never read, because _fixedKind
        // takes precedence everywhere.
        if (fixedKind != null) _kind.Visible = false;
        UiHelpers.ApplyDisplayPreferences(_grid, db);

        Dock = DockStyle.Fill;
        Margin = Padding.Empty;

        var ledgerButton = UiHelpers.MakeButton("🗂 거래내역");
        ledgerButton.Click += (_, _) => OpenPartnerLedger();

        var duplicateReviewButton = UiHelpers.MakeButton("🧹 중복 정리 검토");
        duplicateReviewButton.Click += (_, _) => OpenCleanupReview();

        var priceButton = UiHelpers.MakeButton("💲 가격표");
        priceButton.Click += (_, _) => OpenPriceList();

        var creditRulesButton = UiHelpers.MakeButton("🔑 외상 허용 관리");
        creditRulesButton.Click += (_, _) => OpenCreditRules();

        var itemCodeButton = UiHelpers.MakeButton("🔖 품목코드 매칭");
        itemCodeButton.Click += (_, _) => OpenItemCodes();

        var inactiveButton = UiHelpers.MakeButton("⛔ 무효");
        inactiveButton.Click += (_, _) => SetActive(false);

        var restoreButton = UiHelpers.MakeButton("↩ 거래활성");
        restoreButton.Click += (_, _) => SetActive(true);

        var deleteButton = UiHelpers.MakeButton("🗑 완전 삭제");
        deleteButton.Click += (_, _) => DeletePartner();

        var importButton = UiHelpers.MakeButton("📥 엑셀 일괄등록");
        importButton.Click += (_, _) => ImportFromExcel();

        var printButton = UiHelpers.MakeButton("🖨 목록 인쇄");
        printButton.Click += (_, _) => PrintList();

        var exportButton = UiHelpers.MakeButton("⬇ 엑셀 내보내기");
        exportButton.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, "거래처");

        _viewToggle = UiHelpers.MakeButton("▦ 카드 보기");
        _viewToggle.Click += (_, _) => SetCardMode(!_board.Visible);

        var saleButton = UiHelpers.MakeButton("＋ 매출처 등록");
        saleButton.Click += (_, _) => EditPartner(PartnerKind.Store);

        var purchaseButton = UiHelpers.MakeButton("＋ 매입처 등록");
        purchaseButton.Click += (_, _) => EditPartner(PartnerKind.Supplier);

        var appButton = UiHelpers.MakeButton("📱 앱거래처 연동");
        appButton.Click += (_, _) => OpenAppContacts();
        // Kept so SetCardMode can hide this list-only button in card mode.
        _listModeButton = appButton;

        // ⊕버튼 — 매출처/매입처 중 골라 등록 폼을 연다.
        var addMenu = new ContextMenuStrip();
        addMenu.Items.Add($"{BillPrinter.GlyphChevron} 매출처로 등록", null, (_, _) => EditPartner(PartnerKind.Store));
        addMenu.Items.Add($"{BillPrinter.GlyphChevron} 매입처로 등록", null, (_, _) => EditPartner(PartnerKind.Supplier));
        var addAny = UiHelpers.MakeAccentButton("⊕ +");
        addAny.Click += (_, _) => addMenu.Show(addAny, new Point(0, addAny.Height));
        // The ⊕ button appears in the board's detail area and lets the user choose the kind before
        // opening the edit form.
        _board.ExtraDetailButtons = new Button[] { addAny };

        _grid.CellDoubleClick += (_, _) => EditSelected();
        // A right-click moves the current cell to the clicked row so the context menu acts on it.
        // If the row is already selected, the current cell is left alone so a multi-selection
        // survives for the bulk credit actions.
        _grid.CellMouseDown += (_, e) =>
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // Setting CurrentCell can throw InvalidOperationException, for example while the grid
            // is mid-edit. The click then simply leaves the current row unchanged.
            if (!_grid.Rows[e.RowIndex].Selected) try { _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex]; } catch (InvalidOperationException) { }
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add(UiHelpers.Action("수정", (_, _) => EditSelected()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiHelpers.Action("🗂 거래내역", (_, _) => OpenPartnerLedger()));
        menu.Items.Add(UiHelpers.Action("📄 매출·매입내역서", (_, _) => OpenPartnerStatement()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiHelpers.Action("💲 가격표", (_, _) => OpenPriceList()));
        menu.Items.Add(UiHelpers.Action("🔖 품목코드 매칭", (_, _) => OpenItemCodes()));
        menu.Items.Add(UiHelpers.Action("📱 앱거래처 연동", (_, _) => OpenAppContacts()));
        menu.Items.Add(UiHelpers.Action("🔑 이 거래처 외상 허용", (_, _) => SetCreditForSelected(true)));
        menu.Items.Add(UiHelpers.Action("🔑 이 거래처 외상 막기", (_, _) => SetCreditForSelected(false)));
        menu.Items.Add(UiHelpers.Action("🔑 선택한 거래처 외상 조건…", (_, _) => OpenCreditRules(SelectedPartnerIds())));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiHelpers.Action("무효", (_, _) => SetActive(false)));
        menu.Items.Add(UiHelpers.Action("활성", (_, _) => SetActive(true)));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(UiHelpers.Action("완전 삭제", (_, _) => DeletePartner()));
        _grid.ContextMenuStrip = menu;

        _count.Margin = new Padding(14, 9, 6, 2);
        _grid.Margin = new Padding(10, 2, 10, 14);

        _searchDebounce.Changed += delegate { LoadRows(); };
        // Text changes only restart the timer, so LoadRows runs once after typing pauses rather
        // than on every composed keystroke.
        _search.TextChanged += (_, _) => _searchDebounce.Restart();   // 한글 조합 중에는 표를 새로 그리지 않는다
        _kind.SelectedIndexChanged += (_, _) => LoadRows();
        _showInactive.CheckedChanged += (_, _) => LoadRows();

        // Appends controls to a panel that already exists. It is used below to add the count badge
        // after the search zone has been built.
        void Zone(FlowLayoutPanel zone, params Control[] ws)
        { zone.Margin = Padding.Empty; foreach (var w in ws) zone.Controls.Add(w); }
        var search = UiHelpers.Zone(_search, _kind, _showInactive);
        var enter = UiHelpers.Zone(_viewToggle, saleButton, purchaseButton, appButton);
        var view = UiHelpers.Zone(ledgerButton, duplicateReviewButton);
        // 부대 도구(가격표·외상·일괄 삭제 등)는 ⋯ 더보기로 묶었다.
        var lessUsed = BillPrinter.MakeOverflowMenu(priceButton, creditRulesButton, itemCodeButton,
            inactiveButton, restoreButton, deleteButton, importButton, printButton, exportButton);

        // Fixed-height rows hold the title, two toolbars and the hint; the last row takes all
        // remaining height for the grid or board.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTheme.BackgroundDeep,
            ColumnCount = 1, RowCount = 5, Padding = new Padding(20, 0, 20, 0) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));   // 제목
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));   // 1층: 찾기·등록
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));   // 2층: 보기·도구
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26)); // 안내
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        layout.Controls.Add(UiHelpers.MakeTitle("👥 거래처 명단"), 0, 0);
        layout.Controls.Add(UiHelpers.Bar(false, search, enter), 0, 1);
        layout.Controls.Add(UiHelpers.Bar(false, view, lessUsed), 0, 2);
        layout.Controls.Add(UiHelpers.MakeSubtitle("거래처를 고르고 [📄 매출·매입내역서]로 기간·동일거래처·외상을 확인합니다. [🔑 외상 조건]에 산 곳은 기준을 넘기면 자동으로 막힙니다(현금·직접 입력은 그대로)."), 0, 3);
        // 목록보기/카드보기 — 보드는 목록 칸 자리에 들어간다.
        _grid.Dock = DockStyle.Fill; layout.Controls.Add(_grid, 0, 4);
        _board.Dock = DockStyle.Fill; _board.Visible = false;
        _board.Margin = new Padding(10, 2, 10, 14);
        layout.Controls.Add(_board, 0, 4);
        // 총건수 — 검색창 옆에 작은 배지로 앉힌다.
        Zone(search, _count);

        Controls.Add(layout);
        UiHelpers.ApplyKeyboardA11y(_grid);
        // Fills the grid once at construction so the page is populated before any filter event
        // fires.
        LoadRows();
    }

    /// <summary>인쇄보관 — <b>지금 표에 보이는 목록 그대로</b>(검색어·무효 포함 필터).
    /// 찍어 둘 때마다 기준이 달라지지 않도록 설명줄에 적힌다.</summary>
    internal ListReport BuildPrintReport()
    {
        // The title word follows the fixed kind, and pages showing both kinds print 거래처.
        var word = _fixedKind switch { PartnerKind.Store => "매출처", PartnerKind.Supplier => "매입처", _ => "거래처" };
        var search = _search.Text.Trim();
        // Empty parts are dropped before joining. Search "abc" with inactive shown gives "검색 'abc'
        // · 무효 포함", and neither gives an empty filter line.
        var filter = string.Join(" · ", new[] { search.Length > 0 ? $"검색 '{search}'" : "", _showInactive.Checked ? "무효 포함" : "" }.Where(x => x.Length > 0));
        var report = ListReport.FromGrid(_grid, $"{word} 목록", filter,
            _db.GetSetting("company.name", "").Trim());

        // 합계 = 화면에 보이는 행의 잔액
        var shownIds = _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && r.Visible).Select(r => Convert.ToInt64(r.Cells["Id"].Value)).ToHashSet();
        // Negative balances (prepayments) count as zero. Balances 100, -30 and 50 sum to 150, and
        // two partners are counted as having a balance.
        var sum = shownIds.Sum(id => Math.Max(0, _shownBalances.GetValueOrDefault(id)));
        report.Facts.Add(("거래처", $"{shownIds.Count:N0}곳"));
        report.Facts.Add((_fixedKind == PartnerKind.Supplier ? "미지급 합계" : "미수 합계", UiHelpers.Money(sum) + "원"));
        report.Facts.Add(("잔액 있는 거래처", $"{shownIds.Count(id => _shownBalances.GetValueOrDefault(id) > 0):N0}곳"));

        // The board is built even if it has never been shown, so its cards can be read for the
        // report.
        _board.EnsureBuilt();
        // The period enum's integer value indexes the label array.
        var periodLabel = PartnerCardBoard.PeriodLabels[(int)_board.Period];
        foreach (var card in _board.Cards)
        {
            var store = card.Partner.Kind == PartnerKind.Store;
            // With Count 3 and last date March 5, detail is "3건 · 최근 3/5". A nonzero balance
            // appends " · 미수 " or " · 미지급 " plus the formatted amount.
            var detail = card.Count > 0
                ? $"{card.Count}건" + (card.LastDate > DateTime.MinValue ? $" · 최근 {card.LastDate:M'/'d}" : "")
                : "";
            if (card.Balance != 0)   // 잔액이 있으면 한 줄 꼬리에 실어 둔다
                detail += (detail.Length > 0 ? " · " : "") + (store ? "미수 " : "미지급 ") + UiHelpers.Money(card.Balance);
            report.Cards.Add(new ListReport.CardItem(
                card.Partner.Name,
                card.Amount != 0 ? UiHelpers.Money(card.Amount) + "원" : "거래 없음",
                periodLabel + (store ? " 매출" : " 매입"),
                detail,
                !card.Partner.IsActive ? "무효" : (_fixedKind == null && !store ? "매입처" : ""),
                card.Amount == 0));
        }
        // Cards are printed only when the board is on screen and the report has cards, and card
        // printing forces portrait.
        report.AsCards = _board.Visible && report.HasCards;
        if (report.AsCards) report.Landscape = false;
        return report;
    }

    void PrintList()
        => ListPrintPreviewForm.Show(this, BuildPrintReport(), _db);

    void OpenCard(Partner partner)
    {
        // Rereads the partner so the dialog shows current data, and falls back to the passed
        // object if the lookup returns null.
        var fresh = _db.GetPartner(partner.Id) ?? partner;
        // The flags are read inside the using block, and the follow-up window opens only after the
        // detail dialog is disposed. A ledger request takes precedence over an edit request.
        bool ledgerRequested, editRequested;
        using (var dialog = new PartnerCardDetailForm(_db, fresh, _shownBalances.GetValueOrDefault(fresh.Id)))
        {
            dialog.ShowDialog(this);
            ledgerRequested = dialog.LedgerRequested;
            editRequested = dialog.EditRequested;
        }
        if (ledgerRequested) ShowLedger(fresh);
        else if (editRequested) EditPartner(fresh.Kind, fresh);
    }

    /// <summary>
    /// Shows a message titled with the action when no row is current. It can also return null
    /// without a message when the database lookup finds nothing.
    /// </summary>
    Partner? SelectedPartner(string actionName)
    {
        if (_grid.CurrentRow?.Cells["Id"].Value == null)
        {
            MessageBox.Show(this, "거래처를 먼저 선택하세요.", actionName);
            return null;
        }

        return _db.GetPartner(Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value));
    }

    void OpenPartnerLedger()
    {
        var partner = SelectedPartner("거래내역");
        if (partner == null) return;
        ShowLedger(partner);
    }

    /// <summary>거래원장을 거래처 범위로 연 창(표·카드 보기 공용).</summary>
    void ShowLedger(Partner partner)
    {
        // Suppliers open the purchase ledger, and every other kind opens the sales ledger.
        var kind = partner.Kind == PartnerKind.Supplier ? TransactionKind.Purchase : TransactionKind.Sale;
        using var ledgerWindow = new FitDialogForm
        {
            Text = $"거래처 원장 — {partner.Name} (거래·반품·수금·잔액)",
            Size = new Size(1260, 800),
            StartPosition = FormStartPosition.CenterParent,
            Font = UiHelpers.BaseFont,
            KeyPreview = true
        };
        var ledger = new LedgerPage(_db, kind) { Dock = DockStyle.Fill };
        ledgerWindow.Controls.Add(ledger);
        ledger.FocusPartner(partner);
        // KeyPreview lets the form see Escape before the ledger's child controls, so Escape closes
        // the window from anywhere inside it.
        ledgerWindow.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) ledgerWindow.Close(); };
        ledgerWindow.ShowDialog(this);
        // Reloads after the modal ledger closes so balances and recent dates reflect anything done
        // there.
        LoadRows();
    }

    void OpenPartnerStatement()
    {
        var partner = SelectedPartner("매출·매입내역서");
        if (partner == null) return;
        var kind = partner.Kind == PartnerKind.Supplier ? TransactionKind.Purchase : TransactionKind.Sale;
        using var dialog = new PartnerStatementForm(_db, kind, partner);
        dialog.ShowDialog(this);
    }

    void OpenCleanupReview()
    {
        // Index 0 ("all") maps to a null kind. The cast gives the switch a nullable result type.
        var kind = _fixedKind ?? _kind.SelectedIndex switch { 1 => PartnerKind.Store, 2 => PartnerKind.Supplier, _ => (PartnerKind?)null };
        using var dialog = new CleanupReviewDialog(_db, false, kind);
        dialog.ShowDialog(this);
        // Reloads only when the dialog reports at least one change.
        if (dialog.Changed > 0) LoadRows();
    }

    /// <summary>
    /// Only deactivation asks for confirmation, and reactivation happens immediately. Deactivating
    /// also offers to deactivate same-name partners of the other kind.
    /// </summary>
    void SetActive(bool active)
    {
        if (_grid.CurrentRow?.Cells["Id"].Value == null)
        {
            MessageBox.Show(this, "거래처를 먼저 선택하세요.", active ? "거래활성" : "무효");
            return;
        }

        var id = Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value);
        var partner = _db.GetPartner(id);
        if (partner == null) return;
        if (!active && !Ask($"{partner.Name} 거래처를 무효로 할까요?\n장부 기록은 남고 [무효보기]에서 다시 볼 수 있습니다.", "무효")) return;
        // Saves a copy of the record with only IsActive changed.
        _db.SavePartner(partner with { IsActive = active });
        if (!active) EndSameNameOtherKind(partner);
        LoadRows();
    }

    /// <summary>같은 이름의 다른 구분(매출처↔매입처) 거래처도 함께 무효로 할지 묻는다.</summary>
    void EndSameNameOtherKind(Partner partner)
    {
        // Twins are active partners of the opposite kind whose normalized names are equal. The
        // user is not asked at all when none exist, and reactivation never touches twins.
        var otherKind = partner.Kind == PartnerKind.Store ? PartnerKind.Supplier : PartnerKind.Store;
        var twins = _db.GetPartners(otherKind, "")
            .Where(p => p.IsActive && PartnerMatch.Normalize(p.Name) == PartnerMatch.Normalize(partner.Name))
            .ToList();
        if (twins.Count == 0) return;
        var word = otherKind == PartnerKind.Store ? "매출처" : "매입처";
        if (Ask($"같은 이름의 {word}도 함께 무효로 할까요?\n({string.Join(", ", twins.Select(t => t.Name))})", "무효"))
            foreach (var twin in twins) _db.SavePartner(twin with { IsActive = false });
    }

    /// <summary>테스트가 DataGridView를 뒤져서 마우스 우클릭 순서를 흉내 내지 않게 한다.</summary>
    internal void SetActiveForTest(long partnerId, bool active)
    {
        // Moves the current cell to the matching row's Name cell. If no row has that id, SetActive
        // acts on whatever row is already current.
        foreach (DataGridViewRow row in _grid.Rows)
            if (Convert.ToInt64(row.Cells["Id"].Value) == partnerId) { _grid.CurrentCell = row.Cells["Name"]; break; }
        SetActive(active);
    }

    /// <summary>
    /// Flow: a deletability check, where InvalidOperationException is reported as a message.
    /// Blocked partners are offered deactivation instead. Otherwise the user confirms, the admin
    /// password is checked, and the partner is moved to the trash.
    /// </summary>
    void DeletePartner()
    {
        var partner = SelectedPartner("완전 삭제");
        if (partner == null) return;
        PartnerDeleteCheck check;
        try { check = _db.CheckPartnerDeletable(partner.Id); }
        catch (InvalidOperationException exception) { Say(exception.Message, "완전 삭제"); return; }
        if (!check.CanDelete)
        {
            var info = partner.Name + " — 거래 기록이 있어 완전 삭제할 수 없습니다.\n"
                + "남은 기록: " + string.Join(", ", check.Blockers) + "\n"
                + "[⛔ 무효]로 바꾸면 검색에서 빠지고 장부 기록은 남습니다.";
            // Ask runs only for active partners because of short-circuiting. If an active
            // partner's owner answers No, the else-if is false and nothing more is shown.
            if (partner.IsActive && Ask(info + "\n\n지금 무효로 바꿀까요?", "완전 삭제할 수 없음"))
            {
                _db.SavePartner(partner with { IsActive = false });
                LoadRows();
            }
            else if (!partner.IsActive)
                Say(info + "\n(이미 무효 거래처입니다.)", "완전 삭제할 수 없음");
            return;
        }

        // 30일 안에 휴지통에서 되돌릴 수 있다
        var cleanup = check.CleanUps.Count > 0
            ? "\n함께 정리: " + string.Join(", ", check.CleanUps) : "";
        if (!Ask($"{partner.Name} 거래처를 완전 삭제할까요?{cleanup}\n30일 안에 [휴지통]에서 복원할 수 있습니다.", "완전 삭제")) return;
        // The admin password is requested only after the Yes/No confirmation. A failed check stops
        // deletion with a message.
        if (!AdminPasswordDialog.Confirm(this, _db, $"'{partner.Name}' 거래처를 완전 삭제합니다.")) { Say("관리자 확인이 되지 않아 지우지 않았습니다.", "완전 삭제"); return; }
        // TrashPartner can still refuse with InvalidOperationException, which is shown, and the
        // list is not reloaded.
        try { _db.TrashPartner(partner.Id); }
        catch (InvalidOperationException exception) { Say(exception.Message, "완전 삭제"); return; }
        LoadRows();
        Say($"{partner.Name} 거래처를 휴지통으로 옮겼습니다. (30일 안 복원 가능)", "완전 삭제");
    }

    /// <summary>메시지창이 테스트를 멈추지 않게 하고, 무슨 말을 했는지 되돌려 준다.</summary>
    void Say(string text, string title)
    {
        // In quiet mode, the text is recorded for the test instead of opening a message box.
        if (QuietForTest) { LastMessageForTest = text; return; }
        MessageBox.Show(this, text, title);
    }

    bool Ask(string text, string title)
    {
        if (QuietForTest) { LastMessageForTest = text; return AnswerYesForTest; }
        // No is the default button, so pressing Enter declines the action.
        return MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>
    /// Updated only in quiet mode and holds just the most recent text.
    /// </summary>
    internal string? LastMessageForTest { get; private set; }

    internal void DeletePartnerForTest(long partnerId)
    {
        foreach (DataGridViewRow row in _grid.Rows)
            if (Convert.ToInt64(row.Cells["Id"].Value) == partnerId) { _grid.CurrentCell = row.Cells["Name"]; break; }
        DeletePartner();
    }

    /// <summary>실제 검색창에 글자가 들어간 경로를 테스트한다(같은 거래처가 두 줄로 보이던 일).</summary>
    internal void SearchForTest(string text)
    {
        // Setting the text fires TextChanged, which starts the debouncer. Cancelling it and
        // loading directly gives the test rows immediately, without a later second reload.
        _search.Text = text;
        _searchDebounce.Cancel();
        LoadRows();
    }

    internal DataGridView GridForTest => _grid;

    void LoadRows()
    {
        // Cancels any pending debounced reload, since this load already uses the current search
        // text.
        _searchDebounce.Cancel();
        // The fixed kind wins. Otherwise index 1 maps to Store, index 2 to Supplier, and anything
        // else to null for all kinds.
        var kind = _fixedKind ?? (_kind.SelectedIndex == 1 ? PartnerKind.Store : _kind.SelectedIndex == 2 ? PartnerKind.Supplier : null);
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        // 잔액을 거래처마다 따로 조회하지 않고 한 번만 모은다(거래처가 늘수록 화면이 무거워지던 일)
        var sales = _db.AggCachedPartnerBalances();
        var receipts = _db.GetPaymentTotals("수금");
        var payments = _db.GetPaymentTotals("지급");
        // Last-transaction dates cover three years back to today, and partners with nothing in
        // that range show "-".
        var lastDates = _db.AggCachedLastTransactionDates(DateTime.Today.AddYears(-3), DateTime.Today);
        _creditOn = CreditRules.On(_db);
        var credit = CreditRules.All(_db);
        var rowNo = 0;
        // 행을 먼저 모아 두고 한꺼번에 붙인다
        var rows = new List<DataGridViewRow>();
        var shown = new List<(Partner Partner, decimal Balance)>();
        foreach (var partner in _db.GetPartners(kind, _search.Text))
        {
            // GetPartners has already applied the search text. Inactive partners are dropped here
            // unless the checkbox is ticked.
            if (!partner.IsActive && !_showInactive.Checked) continue;
            var sale = sales.GetValueOrDefault(partner.Id);
            // A store's balance is sales minus receipts: 500,000 sold and 200,000 received gives
            // 미수 300,000, while 600,000 received gives 선입금 100,000. For suppliers, the aggregate
            // is negated before subtracting payments: -400,000 with 100,000 paid gives 미지급
            // 300,000.
            var balance = partner.Kind == PartnerKind.Store
                ? sale - receipts.GetValueOrDefault(partner.Id)
                : -sale - payments.GetValueOrDefault(partner.Id);
            var balanceText = balance == 0 ? ""
                : (partner.Kind == PartnerKind.Store ? balance >= 0 ? $"미수 {UiHelpers.Money(balance)}원" : $"선입금 {UiHelpers.Money(-balance)}원"
                    : balance >= 0 ? $"미지급 {UiHelpers.Money(balance)}원" : $"선지급 {UiHelpers.Money(-balance)}원");
            var recent = lastDates.TryGetValue(partner.Id, out var date) ? date.ToString("yyyy-MM-dd") : "-";

            var row = new DataGridViewRow();
            // Values follow the column order. The code is the id zero-padded to four digits (7
            // becomes "0007"), and the row number counts only shown rows. The credit cell is empty
            // for suppliers and the cash customer, shows the rule label when one exists, and
            // otherwise reads "외상 안 됨" only while rules are on.
            row.CreateCells(_grid, partner.Id, ++rowNo, partner.Id.ToString("D4"), partner.Kind == PartnerKind.Store ? "매출처" : "매입처", partner.Name, partner.BusinessNumber,
                partner.Representative, partner.Phone, partner.Address, balanceText, partner.IsActive ? "거래중" : "무효",
                recent, partner.Notes,
                // 외상은 매출처만 쓰는 것 — 자동 계산한 표시라서 저장하지 않는다
                partner.Kind != PartnerKind.Store || partner.Name == "현금 손님" ? ""
                : credit.TryGetValue(partner.Id, out var rule) ? rule.Label
                : _creditOn ? "외상 안 됨" : "");
            // Cell 3 is the Kind column, colored and bolded by kind.
            row.Cells[3].Style.ForeColor = UiHelpers.KindColor(partner.Kind == PartnerKind.Store);
            row.Cells[3].Style.Font = new Font("맑은 고딕", 9F, FontStyle.Bold);
            if (!partner.IsActive) row.DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            rows.Add(row);
            shown.Add((partner, balance));
        }

        // All rows are added in one call, inside the Suspend/ResumeLayout pair.
        _grid.Rows.AddRange(rows.ToArray());
        _grid.ResumeLayout();
        _count.Text = $"{rowNo}건";
        // 인쇄(BuildPrintReport)가 쓰는 잔액과 화면의 잔액이 같은 원천을 쓰게 한다
        _shownBalances = shown.ToDictionary(x => x.Partner.Id, x => x.Balance);
        _board?.SetPartners(shown);
    }

    void OpenAppContacts()
    {
        // Uses 0 when no row is current.
        var chosenId = _grid.CurrentRow?.Cells["Id"].Value is { } rawId ? Convert.ToInt64(rawId) : 0L;
        // A chosen partner supplies its own kind and falls back to Store if it cannot be loaded.
        // With no choice, the fixed kind or Store is used.
        var kind = chosenId > 0
            ? _db.GetPartner(chosenId)?.Kind ?? PartnerKind.Store
            : _fixedKind ?? PartnerKind.Store;
        using var dialog = new PartnerAppContactsForm(_db, chosenId, kind);
        dialog.ShowDialog(FindForm());
    }

    void EditSelected()
    {
        // Silently does nothing when no row is current, for example after a double-click on an
        // empty grid.
        if (_grid.CurrentRow?.Cells["Id"].Value == null) return;
        var partner = _db.GetPartner(Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value));
        if (partner != null) EditPartner(partner.Kind, partner);
    }

    void OpenItemCodes()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value == null)
        {
            MessageBox.Show(this, "품목코드를 맞출 거래처를 먼저 선택하세요.", "품목코드 매칭");
            return;
        }
        var partner = _db.GetPartner(Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value));
        if (partner == null) return;
        using var dialog = new PartnerItemCodeForm(_db, partner);
        dialog.ShowDialog(this);
    }

    void OpenPriceList()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value == null)
        {
            MessageBox.Show(this, "가격표를 관리할 거래처를 먼저 선택하세요.", "가격표");
            return;
        }
        var partner = _db.GetPartner(Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value));
        if (partner == null) return;
        using var dialog = new PartnerPriceForm(_db, partner);
        dialog.ShowDialog(this);
        // Price list changes trigger a reload here; closing the item-code dialog does not.
        LoadRows();
    }

    void ImportFromExcel()
    {
        // With the combo on "all", imports default to Store, and only index 2 imports suppliers.
        var kind = _fixedKind ?? (_kind.SelectedIndex == 2 ? PartnerKind.Supplier : PartnerKind.Store);
        var label = kind == PartnerKind.Store ? "매출처" : "매입처";
        // Each field lists the header aliases that can match a spreadsheet column. Only the name
        // field passes true as a fourth argument.
        var fields = new List<ImportField>
        {
            new("name", "거래처명", new[] { "거래처명", "상호", "업체명", "거래처", "name" }, true),
            new("biz", "사업자번호", new[] { "사업자번호", "사업자등록번호", "사업자", "bizno" }),
            new("rep", "대표자", new[] { "대표자", "대표", "성명" }),
            new("phone", "전화", new[] { "전화", "연락처", "휴대폰", "phone", "tel" }),
            new("address", "주소", new[] { "주소", "address" }),
            new("notes", "비고", new[] { "비고", "메모", "note" })
        };
        // The callback receives the mapped rows and returns how many partners it added.
        using var dialog = new BulkImportDialog($"{label} 엑셀 일괄등록", fields, rows =>
        {
            // 이미 있는 이름은 건너뜀(같은 목록을 두 번 올려도 거래처가 둘씩 늘지 않음)
            var existing = _db.GetPartners(kind, "").Select(partner => partner.Name.Trim()).ToHashSet();
            var added = 0;
            foreach (var row in rows)
            {
                var name = row["name"].Trim();
                // Blank names are skipped, and so are names already present, because HashSet.Add
                // returns false for them.
                if (name.Length == 0 || !existing.Add(name)) continue;
                // 거래처에서 등록하면 고유번호가 붙는다(가져온/첫 번째 컬럼 번호는 쓰지 않음 — 출처 표식은 비고에)
                _db.SavePartner(new Partner(
                    0, kind, name,
                    row["biz"], row["rep"], row["phone"], row["address"],
                    string.IsNullOrWhiteSpace(row["notes"]) ? "엑셀 일괄등록" : row["notes"], true));
                // Only rows actually saved are counted.
                added++;
            }
            return added;
        });
        // Reloads only when the import dialog returns OK.
        if (dialog.ShowDialog(this) == DialogResult.OK) LoadRows();
    }

    void EditPartner(PartnerKind kind, Partner? partner = null)
    {
        using var form = new PartnerEditForm(kind, partner, _db);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // The follow-up calls need the id that SavePartner returns, so the commission vendor,
        // issuer and credit choices can only be applied after the save.
        var id = _db.SavePartner(form.Value);
        _db.SetPartnerCommissionVendor(id, form.CommissionVendorId);
        form.ApplyIssuerChoice(id);
        form.ApplyCreditChoice(id);
        LoadRows();
    }

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        // Ctrl+N always opens a new partner form. Insert does so only when no text input has
        // focus, so Insert keeps its normal behavior in a text box. Returning true consumes the
        // key.
        if (keyData == (Keys.Control | Keys.N) || (keyData == Keys.Insert && !UiHelpers.TextInputFocused(this)))
        {
            // The kind is chosen like the import: the fixed kind, else Supplier for combo index 2,
            // else Store.
            EditPartner(_fixedKind ?? (_kind.SelectedIndex == 2 ? PartnerKind.Supplier : PartnerKind.Store));
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }
}
