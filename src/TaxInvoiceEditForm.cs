/*
 * Runs a dialog that creates or edits one tax invoice record, either a sale ("매출") or a purchase
 * ("매입"). The constructor builds the layout, copies the passed record into the controls and then
 * attaches the tax-type handlers. Edits to the item grid flow through OnItemCellEdited and
 * RecomputeTotals into the supply and tax boxes, and the _syncingTotals flag stops the supply box
 * from deriving a fresh tax while that happens. Save and PaperIssue validate through CheckBasics,
 * rebuild Value with BuildValue and close with DialogResult.OK, after which the caller reads Value
 * and the public flags. Business-number status lookups are cached in settings for 30 days per
 * ten-digit number.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// The caller should read Value, PaperIssued, PaperAssessment, IssueAfterSave and RecordToLedger
/// only after the dialog closes with DialogResult.OK. Both paths that set OK (Save and PaperIssue)
/// first replace Value with a record built from the current controls.
/// </summary>
internal sealed class TaxInvoiceEditForm : FitDialogForm
{
    /// <summary>종이로 발급했으면(부가세 신고 때 세금계산서 합계표에 적는다).</summary>
    public bool PaperIssued { get; private set; }
    /// <summary>전자발행 버튼을 보여 주나 — 발행 방식이 종이일 때 숨긴다.</summary>
    private bool _issueNowShown;
    /// <summary>
    /// Holds the decision ApplyTheme made for _paperIssue. While the form is hidden the button's
    /// Visible getter reads false, so PaperVisibleForTest reads this flag instead.
    /// </summary>
    private bool _paperShown;
    /// <summary>그 발급에서 사용자가 실제 검토·확인한 문구(1회용).</summary>
    internal IssueModes.PaperAssessment? PaperAssessment { get; private set; }
    /// <summary>저장과 동시에 전자발행도 이어서 한다.</summary>
    public bool IssueAfterSave { get; private set; }

    /// <summary>매출을 매출원장에 함께 기록할까.</summary>
    public bool RecordToLedger => _ledgerAllowed && _toLedger.Checked;
    internal void SetRecordToLedgerForTest(bool on) => _toLedger.Checked = on;
    internal bool RecordToLedgerVisibleForTest => _ledgerAllowed;

    /// <summary>
    /// Starts as the passed record, or as a blank one. BuildValue copies it with "with", so fields
    /// this form never edits (PaperNo, ModifyCode and others) carry over into the saved record
    /// unchanged.
    /// </summary>
    public TaxInvoiceRecord Value { get; private set; }

    /// <summary>
    /// Red for a purchase and blue otherwise. It is read both by the panel border painters and by
    /// ApplyTheme, so a change of direction must be followed by an Invalidate of the panels.
    /// </summary>
    private Color Theme => Convert.ToString(_direction.SelectedItem) == "매입" ? Color.FromArgb(194, 42, 42) : Color.FromArgb(29, 78, 216);

    public TaxInvoiceEditForm(AppDb db, TaxInvoiceRecord? record)
    {
        _db = db;
        // An _id of 0 marks a new invoice. That changes the title, hides the status text and lets
        // ShowPartnerInfo overwrite the business number freely.
        _id = record?.Id ?? 0;
        // A blank record dated today, set to sale, status "작성", claim "청구" and tax type "과세". The
        // rest of the constructor reads every initial control value from this record.
        Value = record ?? new TaxInvoiceRecord(0, DateTime.Today, "매출", "", "", 0, 0, "작성", "", "", false, false, "", "청구", "과세", "", 0, 0, "", "", "", "");
        // 이 거래에 기록된 법인 — 저장된 값이 있으면 우선
        _ownCorp = IssuerProfiles.NormalizeKey(db, Value.OwnCorp);
        // This choice list also drives the picker below; the list gains an extra entry when the
        // stored corporation is missing from it.
        _corps = IssuerProfiles.Choices(db);
        // 기록된 법인이 선택 목록에 없으면 이름으로라도 보여·선택되게 둔다 —
        // 그대로 두면 목록에서 다른 걸 누르자마자 저장된 값이 다른 값으로 바뀐다.
        if (_corps.All(p => p.Key != _ownCorp)) _corps.Add(IssuerProfiles.Find(db, _ownCorp));

        // The window title only tells a new record (id 0) apart from an edit.
        Text = _id == 0 ? "세금계산서 입력" : "세금계산서 수정";
        Size = new Size(960, 710); StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont; BackColor = Color.White;

        _direction.Items.AddRange(["매출", "매입"]);
        // The two paper statuses are included so that a record saved as a paper invoice can be
        // selected in the hidden status combo when it is reloaded.
        _status.Items.AddRange(["작성", "발행", "수취", "취소", "종이 발급", "종이 수취"]);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 7 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));          // 제목
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));          // 작성일·날짜 버튼·비고
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));         // 공급자·공급받는자
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));          // 품목 + 장부에서 불러오기 · 종류(과세/면세/영세)
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));          // 품목 표
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));          // 공급가액 · 세액 · 합계 · 청구/영수 · 매달 발급
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));          // 버튼(2줄)
        Controls.Add(layout);

        // 제목 + 발행 법인 — 대표 계정이 여러 사업자를 대행할 때 어느 법인 건인지 골라 기록한다
        var titleRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        titleRow.Controls.Add(_title);
        // The corporation picker appears only when there is more than one issuer to choose from.
        // With a single issuer _corpBox stays empty, which is exactly what CorpPickVisibleForTest
        // tests.
        if (_corps.Count > 1)
        {
            titleRow.Controls.Add(new StandardIconLabel { Text = "사업자", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(24, 10, 4, 0) });
            _corpBox.Items.AddRange([.. _corps.Select(p => (object)p.DisplayName)]);
            // FindIndex returns -1 when no profile key matches, so Math.Max falls back to the
            // first entry instead of leaving the combo without a selection.
            _corpBox.SelectedIndex = Math.Max(0, _corps.FindIndex(p => p.Key == _ownCorp));
            _corpBox.Margin = new Padding(0, 7, 0, 0);
            _corpBox.SelectedIndexChanged += (_, _) =>
            {
                // Keeps the index inside _corps, so a deselection (index -1) leaves _ownCorp
                // unchanged.
                if (_corpBox.SelectedIndex >= 0 && _corpBox.SelectedIndex < _corps.Count)
                {
                    _ownCorp = _corps[_corpBox.SelectedIndex].Key;
                    ApplyTheme();     // 공급자 헤더(법인명)
                }
            };
            titleRow.Controls.Add(_corpBox);
        }
        layout.Controls.Add(titleRow, 0, 0);

        // 날짜 버튼은 그 칸을 채우는 흐름 세로판에 담아 표의 것과 눈높이를 맞춘다(키우지 않는다)
        var dateRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        dateRow.Controls.Add(new StandardIconLabel { Text = "작성일", AutoSize = true, Padding = new Padding(8, 8, 2, 0) });
        dateRow.Controls.Add(_date);
        // The first shortcut takes the first day of the current month and subtracts one day, which
        // always lands on the previous month's last day. In January it gives the last day of the
        // previous year's December.
        foreach (var (text, pick) in new (string, Func<DateTime>)[]
                 {("전월 말일", () => { var n = DateTime.Today; return new DateTime(n.Year, n.Month, 1).AddDays(-1); }), ("오늘", () => DateTime.Today)})
        {
            var b = UiHelpers.SoftButton(text);
            b.Height = 28; b.Margin = new Padding(4, 3, 0, 0);
            // Each foreach iteration has its own pick variable, so each button calls its own date
            // function rather than the last one in the array.
            b.Click += (_, _) => _date.Value = pick();
            dateRow.Controls.Add(b);
        }
        dateRow.Controls.Add(_directionText);
        _direction.Visible = false; _status.Visible = false;          // 매출/매입·상태는 눈에 보이는 기본 정보가 아님
        // Code throughout the form reads the direction from this hidden combo's SelectedItem. It
        // has to stay in the control tree and keep a valid selection even though it is never
        // shown.
        dateRow.Controls.Add(_direction);                             // 호환: 매출/매입 값은 이 숨은 콤보에서 읽는다
        dateRow.Controls.Add(_status);
        dateRow.Controls.Add(new StandardIconLabel { Text = "비고(양식 인쇄)", AutoSize = true, Padding = new Padding(8, 8, 2, 0) });
        dateRow.Controls.Add(_memo);
        dateRow.Controls.Add(_statusText);
        layout.Controls.Add(dateRow, 0, 1);

        // 출력 양식과 같은 눈높이 — 공급자(여기) 맞은편이 공급받는자(보내는/받는 것에 따라 내가 받는 자)
        var makerPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        makerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        makerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _companyPanel.Paint += (_, e) =>
        {
            // The rectangle runs to Width-1 and Height-1 so that the right and bottom edges fall
            // inside the client area. ApplyTheme invalidates the panels so the border is redrawn
            // in the new Theme colour.
            using var pen = new Pen(Theme) { Width = 1f };
            e.Graphics.DrawRectangle(pen, 0, 0, _companyPanel.Width - 1, _companyPanel.Height - 1);
        };
        _partnerPanel.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme) { Width = 1f };
            e.Graphics.DrawRectangle(pen, 0, 0, _partnerPanel.Width - 1, _partnerPanel.Height - 1);
        };
        _companyPanel.Controls.Add(_companyInfo);          // 채우기 — 남는 공간은 아래로 늘어난다
        // This header is added after the Fill label. Docking then places the header along the top
        // first, and the info label fills whatever space is left; the partner panel below relies
        // on the same order.
        _companyPanel.Controls.Add(_companyHeader);
        var partnerFields = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Padding = new Padding(4, 2, 0, 0) };
        _partner.Width = 160; _bizNo.Width = 115;
        partnerFields.Controls.Add(new StandardIconLabel { Text = "상호", AutoSize = true, Padding = new Padding(4, 8, 2, 0) });
        partnerFields.Controls.Add(_partner);
        partnerFields.Controls.Add(new StandardIconLabel { Text = "등록번호", AutoSize = true, Padding = new Padding(6, 8, 2, 0) });
        partnerFields.Controls.Add(_bizNo);
        var verify = UiHelpers.SoftButton("🔍 국세청 확인");
        verify.Height = 28;
        verify.Margin = new Padding(4, 3, 0, 0);
        new HelpTip().SetToolTip(verify, "국세청에 계속·휴업·폐업과 과세유형(일반·간이·면세)을 묻습니다. 결과는 30일 동안 기억해 다시 묻지 않습니다.");
        // force=true bypasses both the 30-day cache and the AutoBizCheck switch, so the button
        // always queries again.
        verify.Click += async (_, _) => await CheckBizAsync(true);
        partnerFields.Controls.Add(verify);
        partnerFields.SetFlowBreak(verify, true);
        partnerFields.Controls.Add(_partnerInfo);          // 거래처 카드에서 채워진 것
        partnerFields.SetFlowBreak(_partnerInfo, true);
        partnerFields.Controls.Add(new StandardIconLabel { Text = "이메일", AutoSize = true, Padding = new Padding(4, 8, 2, 0) });
        partnerFields.Controls.Add(_email1); partnerFields.Controls.Add(_email2);   // 세금계산서를 받을 이메일
        new HelpTip().SetToolTip(_email1, "세금계산서를 받을 이메일 — 수정하면 거래처 카드에도 저장됩니다.");
        partnerFields.SetFlowBreak(_email2, true);    // 등록번호·이메일이 한 묶음 — 오른쪽에 빈 칸이 생기지 않게
        partnerFields.Controls.Add(_bizCheck);        // 이 거래처의 마지막 국세청 조회 결과
        _partnerPanel.Controls.Add(partnerFields);
        _partnerPanel.Controls.Add(_partnerHeader);
        makerPanel.Controls.Add(_companyPanel, 0, 0);
        makerPanel.Controls.Add(_partnerPanel, 1, 0);
        layout.Controls.Add(makerPanel, 0, 2);

        // The delegate is read each time suggestions are needed. ReloadPartnerAutoComplete assigns
        // a new list rather than changing the old one, so passing the list itself would leave the
        // suggestions frozen.
        PartnerSuggest.Attach(_partner, () => _partnerNames);
        ReloadPartnerAutoComplete();
        // A change of direction swaps the colour theme, the partner kind offered in suggestions
        // (supplier or store) and the eligibility for the sales-ledger option.
        _direction.SelectedIndexChanged += (_, _) => { ApplyTheme(); ReloadPartnerAutoComplete(); ShowLedgerChoice(); };
        _partner.Leave += (_, _) => FillBizNoFromPartner();
        _partner.TextChanged += (_, _) => ShowPartnerInfo();
        InputFormat.Attach(_bizNo, InputFormat.BusinessNumber);
        // Leaving the box runs a non-forced check, which shows a cached result or queries only
        // when AutoBizCheck is on.
        _bizNo.Leave += async (_, _) => await CheckBizAsync(false);

        // 품목 머리줄 — 장부에서 불러오기 · 과세 종류 · 영세율 사유
        var itemHeader = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        itemHeader.Controls.Add(new StandardIconLabel { Text = "품목", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 8, 12, 0) });
        var fromLedger = UiHelpers.OutlineButton("📥 장부에서 불러오기");
        new HelpTip().SetToolTip(fromLedger, "이 거래처의 기간 매출/매입 합계를 '대표품목 외 N건' 한 줄로 채웁니다.");
        fromLedger.Click += (_, _) => LoadFromLedger();
        itemHeader.Controls.Add(fromLedger);
        itemHeader.Controls.Add(new StandardIconLabel { Text = "종류", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(24, 8, 6, 0) });
        itemHeader.Controls.Add(_taxable);
        itemHeader.Controls.Add(_exempt);
        itemHeader.Controls.Add(_zero);
        new HelpTip().SetToolTip(_exempt, "면세(계산서)는 세액이 없습니다 — 쌀·채소·과일·생선·고기 등 가공하지 않은 농축수산물.");
        new HelpTip().SetToolTip(_zero, "영세율 세금계산서 — 세율 0%(세액 0원). 구매확인서·내국신용장으로 수출업자에게 공급, 직수출, 농어민에게 공급하는 농·축산·임·어업용 기자재 등.\n" +
            "비고에 적용 사유와 번호를 적어야 합니다(비우면 일반 과세 거래로 볼 수 있음). 첨부서류(구매확인서 등)는 부가세 신고 때 냅니다.");
        _zeroKind.Items.AddRange([.. TaxInvoiceRules.ZeroReasons]);
        // Index 0 is preselected, so a new zero-rate invoice always has a kind even before the
        // user picks one.
        _zeroKind.SelectedIndex = 0;
        _zeroRow.Controls.Add(new StandardIconLabel { Text = "영세율 사유 *", AutoSize = true, ForeColor = Color.FromArgb(180, 83, 9), Font = UiHelpers.HeaderFont, Padding = new Padding(0, 8, 4, 0) });
        _zeroRow.Controls.Add(_zeroKind);
        _zeroRow.Controls.Add(_zeroNo);
        itemHeader.Controls.Add(_zeroRow);
        layout.Controls.Add(itemHeader, 0, 3);

        // Rows cannot be added or deleted by the user. The grid keeps its fixed rows, and only the
        // constructor's load step grows it when a stored invoice has more items than that.
        _items.ReadOnly = false; _items.AllowUserToAddRows = false; _items.AllowUserToDeleteRows = false;
        _items.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;   // 칸 넓이는 열마다 정한 넓이를 따른다
        _items.RowTemplate.Height = 30;
        var itemColumns = new (string Name, string Header, int Width)[]
        {
            ("MonthDay", "월일", 55), ("Name", "품          목", 220), ("Spec", "규격", 70), ("Unit", "단위", 55),
            ("Qty", "수량", 65), ("Price", "단  가", 90), ("Supply", "공 급 가 액", 100), ("Tax", "세  액", 90), ("Note", "비고", 90),
        };
        foreach (var (name, header, width) in itemColumns)
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });
        _items.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        foreach (var n in new[] { "Qty", "Price", "Supply", "Tax" })
        {
            _items.Columns[n].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // 세 자리 쉼표식
            _items.Columns[n].DefaultCellStyle.Format = "#,0.##";
        }
        _items.CellEndEdit += (_, e) => OnItemCellEdited(e.RowIndex, e.ColumnIndex);
        GridLiveComma.Attach(_items, "Qty", "Price", "Supply", "Tax");     // 수정 완료를 기다리지 않고 지금 콤마식
        _items.CellClick += (_, e) =>          // 월일 칸을 직접 누르면 세금계산서 날짜로 맞춘다
        {
            // Header clicks (index -1) and clicks on any column other than MonthDay are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _items.Columns[e.ColumnIndex].Name != "MonthDay") return;
            var row = _items.Rows[e.RowIndex];
            // A row counts as filled when any cell other than MonthDay holds text. Clicking the
            // month-day cell of an empty row therefore leaves it blank.
            var filled = row.Cells.Cast<DataGridViewCell>().Any(c => c.OwningColumn.Name != "MonthDay" && !string.IsNullOrWhiteSpace(Convert.ToString(c.Value)));
            var want = Md(_date.Value);
            if (filled && (Convert.ToString(row.Cells["MonthDay"].Value) ?? "").Trim() != want)
            {
                // Cancels the open edit first. Otherwise ending that edit would write the old
                // editor text back over the new date.
                if (_items.IsCurrentCellInEditMode) _items.CancelEdit();
                row.Cells["MonthDay"].Value = want;
                _items.RefreshEdit();                // 셀을 누르기만 해도 바뀐 값이 숨지 않게
            }
        };
        // Enter moves to the right and skips the month-day and unit columns. This applies only
        // when UiHelpers.Grid returned an EnterFlowGrid.
        if (_items is EnterFlowGrid flowGrid) { flowGrid.EnterMovesRight = true; flowGrid.EnterCommitColumn = null; flowGrid.FlowSkipColumns.Add("MonthDay"); flowGrid.FlowSkipColumns.Add("Unit"); }
        // Six blank rows are always present. Load, ledger import and the test helpers all write
        // into existing rows instead of adding them.
        for (int i = 0; i < 6; i++) _items.Rows.Add();      // 품목 6줄
        layout.Controls.Add(_items, 0, 4);

        // This holds the month-day text of the previous issue date, so the handler can tell which
        // rows were simply following the date and which were set by hand.
        var lastDateMmdd = Md(_date.Value);
        _date.ValueChanged += (_, _) =>          // 월일이 비었거나 예전 작성일과 같던 행은 새 작성일을 따른다
        {
            var stamp = Md(_date.Value);
            foreach (DataGridViewRow row in _items.Rows)
            {
                var md = (Convert.ToString(row.Cells["MonthDay"].Value) ?? "").Trim();
                if (!row.Cells.Cast<DataGridViewCell>().Any(c => c.OwningColumn.Name != "MonthDay" && !string.IsNullOrWhiteSpace(Convert.ToString(c.Value)))) continue;
                // If the issue date moves from 07/31 to 08/31, a filled row showing "07/31" or an
                // empty month-day becomes "08/31", while a row set by hand to "07/15" keeps its
                // date. Rows loaded as "0731" are shown through ShowMd as "07/31", so they match
                // as well.
                if (md.Length == 0 || md == lastDateMmdd) row.Cells["MonthDay"].Value = stamp;
            }
            lastDateMmdd = stamp;
        };

        // 공급가액 · 세액 · 합계 · 청구/영수 · 매달 같은 세금계산서
        var totalRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        totalRow.Controls.Add(new StandardIconLabel { Text = "공급가액", AutoSize = true, Padding = new Padding(0, 10, 4, 0), Font = UiHelpers.HeaderFont });
        totalRow.Controls.Add(_supply);
        totalRow.Controls.Add(new StandardIconLabel { Text = "세액", AutoSize = true, Padding = new Padding(10, 10, 4, 0), Font = UiHelpers.HeaderFont });
        totalRow.Controls.Add(_tax);
        totalRow.Controls.Add(_noTax);
        totalRow.Controls.Add(_total);
        totalRow.Controls.Add(new StandardIconLabel { Text = "이 금액을", AutoSize = true, Padding = new Padding(18, 10, 2, 0) });
        _claimBill.Padding = new Padding(0, 8, 0, 0);
        _claimReceipt.Padding = new Padding(0, 8, 0, 0);
        totalRow.Controls.Add(_claimBill);
        totalRow.Controls.Add(_claimReceipt);
        totalRow.Controls.Add(new StandardIconLabel { Text = "함", AutoSize = true, Padding = new Padding(2, 10, 0, 0) });
        var monthly = new LinkLabel { Text = "📅 이 거래처에 매달 같은 세금계산서", AutoSize = true, Padding = new Padding(16, 10, 0, 0) };
        monthly.LinkClicked += (_, _) => OpenMonthlyRule();
        totalRow.Controls.Add(monthly);
        var batch = new LinkLabel { Text = "📅 월별 일괄 발급", AutoSize = true, Padding = new Padding(10, 10, 0, 0) };
        batch.LinkClicked += (_, _) =>
        {
            using var dialog = new PaperBatchDialog(_db, CurrentRule());
            dialog.ShowDialog(this);
        };
        totalRow.Controls.Add(batch);
        layout.Controls.Add(totalRow, 0, 5);
        // Typing a supply of 150,000 while the invoice is taxable sets the tax to 15,000. While
        // _syncingTotals is true, as during loading and RecomputeTotals, the tax box is left as it
        // is.
        _supply.ValueChanged += (_, _) => { if (!_syncingTotals) _tax.Value = TaxOf(_supply.Value); UpdateTotal(); };
        _tax.ValueChanged += (_, _) => UpdateTotal();

        // 급하면 바로 전자발행 — 이 창을 닫으면 장부에서 목록을 찾아 눌러야 해서 발행할 엄두를 잘 못 냅니다.
        var doneRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var saveDraft = UiHelpers.SoftButton("장부에만 기록(F5)");
        new HelpTip().SetToolTip(saveDraft, "국세청에 보내지 않고 장부에만 '발행'(매입은 '수취')으로 적습니다 — 홈택스 등 다른 곳에서 이미 발행한 것을 옮겨 적을 때.");
        saveDraft.Click += (_, _) => Save(false);
        var draftOnly = UiHelpers.SoftButton("임시저장");
        new HelpTip().SetToolTip(draftOnly, "'작성' 상태로 임시보관함에 둡니다 — 나중에 열어 마저 쓰거나, 임시보관함에서 여러 건을 한 번에 전자발행하세요.");
        draftOnly.Click += (_, _) => Save(true);
        _issueNow.Width = 200;
        new HelpTip().SetToolTip(_issueNow, "임시보관함에 저장한 뒤 바로 전자발행 창을 엽니다 — 거기서 한 번 더 확인하면 팝빌을 거쳐 국세청으로 전송됩니다.");
        // IssueAfterSave is set before Save because CheckBasics and the duplicate check read it.
        // It is cleared again when validation stops the save, so a later plain save is not taken
        // as issue-after-save.
        _issueNow.Click += (_, _) => { IssueAfterSave = true; Save(true); if (DialogResult != DialogResult.OK) IssueAfterSave = false; };
        var cancel = UiHelpers.SoftButton("취소(Esc)"); cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var formButton = UiHelpers.SoftButton("🖨 세금계산서 양식 (F9)");
        formButton.Width = 180; formButton.Click += (_, _) => ShowFormPreview();
        UiHelpers.ApplyButtonRole(_paperIssue, Color.White);    // 눈에 띄는 강조색
        new HelpTip().SetToolTip(_paperIssue, "종이 세금계산서로 발급합니다 — 책번호·일련번호를 매기고 두 장(공급자 보관용 적색·공급받는자 보관용 청색)을 인쇄합니다.\n" +
            "국세청에 보내지 않으니 부가세 신고 때 합계표에 적습니다(전자 의무 대상이면 가산세).");
        _paperIssue.Click += (_, _) => PaperIssue();
        // With RightToLeft flow, the first control added appears at the far right, so _issueNow
        // sits at the right edge of the row.
        doneRow.Controls.AddRange([_issueNow, _paperIssue, saveDraft, draftOnly, cancel, formButton, _toLedger]);
        doneRow.SetFlowBreak(formButton, true);    // 매출원장 기록 체크는 다음 줄로
        new HelpTip().SetToolTip(_toLedger, "체크하면 이 세금계산서 내용으로 매출원장에 새 매출 전표를 만듭니다(잔액·미수금에 들어감).\n" +
            "[장부에만 기록]·[종이로 발급]은 저장할 때, [저장하고 전자발행]은 발행된 뒤 기록합니다. [임시저장]은 기록하지 않습니다.\n" +
            "나중에 기록하려면 목록에서 오른쪽 클릭 후 [새 매출 전표로 기록]을 선택하세요.");
        // The send button exists only for a paper invoice that was already issued and saved with
        // an id; in every other case _paperSend stays null.
        if (PaperInvoice.IsIssuedPaper(Value) && Value.Id > 0)
        {
            _paperSend = PaperSend.Button(this, _db, () => Value);
            doneRow.Controls.Add(_paperSend);
        }
        layout.Controls.Add(doneRow, 0, 6);
        // Pressing Enter triggers saveDraft, which saves with draft=false and records the invoice
        // as "발행" or "수취".
        AcceptButton = saveDraft; CancelButton = cancel;
        KeyPreview = true;
        // KeyPreview lets the form see F9 before the focused control does, including while a grid
        // cell is being edited.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F9) { ShowFormPreview(); e.Handled = true; } };   // F9 — 양식 보기

        // 값 채우기
        _date.Value = Value.IssueDate;
        // Selecting the direction fires ApplyTheme and the partner reload. A direction the combo
        // does not list falls back to index 0, which is "매출".
        _direction.SelectedItem = Value.Direction; if (_direction.SelectedIndex < 0) _direction.SelectedIndex = 0;
        ShowLedgerChoice();
        _partner.Text = Value.PartnerName;
        _bizNo.Text = Value.BusinessNumber;
        // The flag keeps the stored tax instead of letting the supply handler recompute it. A
        // saved supply of 100,001 with a tax of 10,001 loads as 10,001, not 10,000.
        _syncingTotals = true; _supply.Value = Value.SupplyAmount; _tax.Value = Value.TaxAmount; _syncingTotals = false;
        // An empty status shows as "작성". A status missing from the list falls back to index 0,
        // which is also "작성".
        _status.SelectedItem = string.IsNullOrEmpty(Value.Status) ? "작성" : Value.Status;
        if (_status.SelectedIndex < 0) _status.SelectedIndex = 0;
        _memo.Text = Value.Memo;
        _statusText.Text = _id == 0 ? "" : $"지금 상태: {Value.Status}";
        _claimReceipt.Checked = Value.ClaimType == "영수"; _claimBill.Checked = !_claimReceipt.Checked;
        _exempt.Checked = Value.TaxType == "면세";
        _zero.Checked = Value.TaxType == "영세";
        _taxable.Checked = !_exempt.Checked && !_zero.Checked;
        // The tax box can be edited only for a taxable invoice; OnTaxTypeChanged keeps this rule
        // after load.
        _tax.Enabled = _taxable.Checked;
        if (_zero.Checked)
        {
            // 영세율은 사유를 별도 칸에 둔다 — 저장된 비고의 머리표에서 되읽는다(모르는 종류면 기타)
            var why = TaxInvoiceRules.ZeroReason(Value.Memo);
            // The first kind in ZeroReasons that the stored reason starts with, by ordinal
            // comparison, is taken. The rest of the text after that prefix goes into the number
            // box; with no match the kind is "기타" and the whole reason goes into the box.
            var kind = TaxInvoiceRules.ZeroReasons.FirstOrDefault(k => why.StartsWith(k, StringComparison.Ordinal));
            _zeroKind.SelectedItem = kind ?? "기타";
            _zeroNo.Text = kind == null ? why : why[kind.Length..].Trim();
            // Only the memo without its zero-rate reason is shown. BuildValue puts the reason back
            // through WithZeroReason on save, so the reason is not duplicated.
            _memo.Text = TaxInvoiceRules.WithoutZeroReason(Value.Memo);
        }
        // Stored invoices with more than six items add rows until every item fits; shorter ones
        // leave the remaining rows blank.
        var rows = TaxInvoiceItems.Parse(Value.ItemsJson);
        while (_items.Rows.Count < rows.Count) _items.Rows.Add();
        for (int i = 0; i < rows.Count; i++) SetItemRow(i, rows[i]);
        // The handlers are attached only after the radio buttons are set from the record. Attached
        // earlier, loading would run OnTaxTypeChanged and overwrite the stored item taxes and
        // totals.
        _exempt.CheckedChanged += (_, _) => OnTaxTypeChanged();
        _zero.CheckedChanged += (_, _) => OnTaxTypeChanged();
        ShowTaxKind();
        ShowPartnerInfo();
        ApplyTheme();
        UpdateTotal();
        DialogFit.Apply(this);
    }

    private readonly AppDb _db;
    private long _id;
    private readonly DateTimePicker _date = new() { Width = 120, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly ComboBox _direction = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly TextBox _partner = new() { Width = 240 };
    private readonly TextBox _bizNo = new() { Width = 130, PlaceholderText = "000-00-00000" };
    /// <summary>
    /// Both amount boxes accept ±9,999,999,999. RecomputeTotals clamps item sums to these limits,
    /// because assigning a value outside them would throw.
    /// </summary>
    private readonly NumericUpDown _supply = new() { Minimum = -9_999_999_999, Maximum = 9_999_999_999, ThousandsSeparator = true, TextAlign = HorizontalAlignment.Right, Width = 130 };
    private readonly NumericUpDown _tax = new() { Minimum = -9_999_999_999, Maximum = 9_999_999_999, ThousandsSeparator = true, TextAlign = HorizontalAlignment.Right, Width = 110 };
    private readonly ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly TextBox _memo = new() { Width = 280 };
    private readonly Button _issueNow = UiHelpers.PrimaryButton("⚡ 저장하고 전자발행");
    private readonly Button _paperIssue = UiHelpers.PrimaryButton("🖨 종이로 발급");
    private Button? _paperSend;                 // 발급된 종이 세금계산서만
    private readonly CheckBox _toLedger = new() { Text = "매출원장에도 기록", AutoSize = true, Checked = false,
        Margin = new Padding(0, 9, 18, 0), Font = new Font("맑은 고딕", 10),
        AccessibleName = "매출원장에도 기록" };                  // 매출만 — 매입이거나 이미 장부에 연결됐으면 숨긴다(ShowLedgerChoice)
    /// <summary>
    /// Set only by ShowLedgerChoice. It is read by RecordToLedger and by the test property.
    /// </summary>
    private bool _ledgerAllowed;
    private readonly Label _directionText = new StandardIconLabel { AutoSize = true, Font = new Font("맑은 고딕", 10, FontStyle.Bold), Padding = new Padding(2, 7, 6, 0) };
    private readonly Label _statusText = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(8, 8, 0, 0) };
    private readonly Label _partnerInfo = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = UiTheme.TextSecondary, Font = new Font("맑은 고딕", 8.5f), Padding = new Padding(4, 2, 0, 0) };
    private readonly TextBox _email1 = new() { Width = 170, PlaceholderText = "이메일" };
    private readonly TextBox _email2 = new() { Width = 170, PlaceholderText = "이메일 2(있으면)" };
    private readonly Label _bizCheck = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(420, 0), Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold), Padding = new Padding(4, 2, 0, 0) };   // 이 거래처의 마지막 국세청 조회 결과
    /// <summary>
    /// The id of the partner card whose details are shown now, or 0 when none is. It stops
    /// ShowPartnerInfo from reloading and overwriting the emails on every keystroke within the same
    /// partner name.
    /// </summary>
    private long _infoPartnerId;
    // 테스트: 확인 창을 띄우지 않는다 / 0원 품목 확인의 답
    internal static bool QuietForTest;
    internal static bool ZeroOkForTest;
    private readonly Label _total = new StandardIconLabel { AutoSize = true, Font = new Font("맑은 고딕", 12, FontStyle.Bold), ForeColor = Color.FromArgb(15, 63, 120), Padding = new Padding(10, 6, 0, 0) };
    private readonly DataGridView _items = UiHelpers.Grid("TaxInvoiceItems");  // 사장님마다 다른 자리·넓이("세금계산서 · 품목")
    private readonly RadioButton _claimBill = new() { Text = "청구", AutoSize = true, Checked = true };
    private readonly RadioButton _claimReceipt = new() { Text = "영수", AutoSize = true };
    private readonly RadioButton _taxable = new() { Text = "과세 (세금계산서)", AutoSize = true, Checked = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly RadioButton _exempt = new() { Text = "면세 (계산서 · 농축수산물 등)", AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
    private readonly RadioButton _zero = new() { Text = "영세율 (세율 0%)", AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
    private readonly ComboBox _zeroKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly TextBox _zeroNo = new() { Width = 220, PlaceholderText = "번호·내용(예: 구매확인서 번호)" };
    private readonly FlowLayoutPanel _zeroRow = new() { AutoSize = true, WrapContents = false, Visible = false, Margin = new Padding(12, 0, 0, 0) };
    private readonly Label _noTax = new StandardIconLabel { Text = "세액 없음(계산서)", AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(4, 10, 0, 0), Visible = false };
    /// <summary>
    /// True while code writes the supply and tax together; the supply handler then skips its 10%
    /// tax derivation.
    /// </summary>
    private bool _syncingTotals;
    // 발행 법인 — 대표 계정이 여러 사업자를 대행할 때
    private readonly ComboBox _corpBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };   // 등록번호·상호·대표가 잘리지 않게 넓게
    private readonly List<IssuerProfile> _corps;
    /// <summary>
    /// The key of the issuing corporation. It changes with the picker and is written into the
    /// record as OwnCorp.
    /// </summary>
    private string _ownCorp;
    private readonly Label _title = new StandardIconLabel { AutoSize = true, Font = new Font("맑은 고딕", 15, FontStyle.Bold) };
    private readonly Label _companyHeader = new StandardIconLabel { Dock = DockStyle.Top, Height = 26, Font = new Font("맑은 고딕", 9, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    private readonly Label _partnerHeader = new StandardIconLabel { Dock = DockStyle.Top, Height = 26, Font = new Font("맑은 고딕", 9, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    private readonly Label _companyInfo = new StandardIconLabel { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 9),
        Padding = new Padding(8, 4, 4, 0) };      // 남는 공간을 채운다 — 상호가 길어 줄이 넘쳐도 잘리지 않는다
    private readonly Panel _companyPanel = new() { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 6, 0) };
    private readonly Panel _partnerPanel = new() { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(6, 0, 0, 0) };
    /// <summary>
    /// Active partners of the current direction's kind; the list is replaced, not changed, by
    /// ReloadPartnerAutoComplete.
    /// </summary>
    private List<string> _partnerNames = [];
    /// <summary>
    /// The settings key is this prefix plus the ten digits. The stored value is "yyyy-MM-dd HH:mm|"
    /// followed by an optional "!" warning mark and the label text.
    /// </summary>
    private const string BizCacheKey = "bizcheck.";
    internal static Func<PaperInvoice.No, PaperInvoice.No?>? PaperNumberForTest;
    internal static Func<string, bool?>? StampAskForTest;

    internal IReadOnlyList<string> PartnerNamesForTest => _partnerNames;
    internal Partner? MatchPartnerForTest() => MatchPartner();

    // --- 국세청 사업자등록 상태 조회 ---
    // 휴·폐업자, 계산서만 발급하는 면세 공급자와 세금계산서를 주고받는 실수를 미리 막는다.
    internal static bool AutoBizCheck = true;        // 창이 열리고 등록번호가 바뀔 때 저절로 조회 — 끄면 [🔍 국세청 확인]으로만

    private bool Exempt => _exempt.Checked;
    private bool Zero => _zero.Checked;
    /// <summary>
    /// Math.Round here uses banker's rounding: a supply of 25 gives 2.5, which rounds to 2, while
    /// 35 gives 3.5, which rounds to 4. Both exempt and zero-rate invoices yield 0.
    /// </summary>
    private decimal TaxOf(decimal supply) => Exempt || Zero ? 0 : Math.Round(supply * 0.1m, 0);

    /// <summary>세액 셀 — 면세는 '세액 없음'이라 세액이 생기지 않고, 숫자 셀 대신 빈칸으로 둔다.</summary>
    private object TaxCell(decimal supply) => Exempt ? "" : TaxOf(supply);

    private void ShowTaxKind()
    {
        _zeroRow.Visible = Zero;
        // With _tax hidden on exempt invoices, the total label still adds _tax.Value.
        // OnTaxTypeChanged has set it to 0 through TaxOf or the item sums.
        _tax.Visible = !Exempt;                                     // 면세엔 세액이 없으니 합계 쪽 세액칸도 숨긴다
        _noTax.Visible = Exempt;
    }

    /// <summary>
    /// No handler is attached to _taxable. Going back to taxable unchecks _exempt or _zero, whose
    /// CheckedChanged still runs this method. Moving directly between exempt and zero runs it
    /// twice, and both runs end in the same state.
    /// </summary>
    private void OnTaxTypeChanged()
    {
        _tax.Enabled = !Exempt && !Zero;           // 면세·영세율은 세액이 없다 — 칸에 숫자가 남지 않게 막는다
        ShowTaxKind();
        foreach (DataGridViewRow row in _items.Rows)   // 품목별 세액을 지금 종류에 맞춘다
        {
            if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value))) continue;
            var supply = UiHelpers.DecimalFrom(row.Cells["Supply"].Value);
            // Rows with no supply get an empty tax cell rather than 0, whatever the tax type.
            row.Cells["Tax"].Value = supply == 0 ? "" : TaxCell(supply);
        }
        // When named items exist, the totals are summed from the grid. Otherwise the typed supply
        // is kept and only its tax is derived again for the new type.
        if (ItemsFromGrid().Count > 0) RecomputeTotals();
        else _tax.Value = TaxOf(_supply.Value);
        ApplyTheme();                                           // 제목(계산서·영세율)
    }

    /// <summary>
    /// Zero quantities and amounts are shown as blank cells rather than 0, which matches how
    /// OnItemCellEdited treats a cleared cell.
    /// </summary>
    private void SetItemRow(int rowIndex, TaxInvoiceItem item) =>
        _items.Rows[rowIndex].SetValues(ShowMd(item.MonthDay), item.Name, item.Spec, item.Unit,
            item.Qty != 0 ? item.Qty : "", item.Price != 0 ? item.Price : "", item.Supply != 0 ? item.Supply : "", item.Tax != 0 ? item.Tax : "", item.Note);

    private void ApplyTheme()
    {
        var purchase = Convert.ToString(_direction.SelectedItem) == "매입";
        _title.Text = (Exempt ? "계 산 서" : "세 금 계 산 서") + (Zero ? " (영세율)" : "") + (purchase ? "  (매입)" : "  (매출)");   // 면세엔 '세금계산서' 대신 '계산서' — 세액 없음
        _directionText.Text = purchase ? "· 매입(받은 것)" : "· 매출(보내는 것)";
        var mode = IssueModes.Mode(_db, _ownCorp);
        // 종이 고르기 — 파일이 아니라 바로 인쇄해서 건넨다 — 저장하고 전자발행 옆에 둔다.
        _issueNowShown = !purchase && !TaxInvoicePage.IsElectronic(Value) && !PaperInvoice.IsPaper(Value) && mode != IssueMode.Paper;
        _issueNow.Visible = _issueNowShown;
        // Paper issuing is hidden for purchases, for electronic records, for cancelled ones and
        // for an issuer in electronic-only mode. An already issued paper invoice keeps the button,
        // which is relabelled as a corrected reprint.
        _paperShown = !purchase && !TaxInvoicePage.IsElectronic(Value) && Value.Status != "취소" && mode != IssueMode.Electronic;
        _paperIssue.Visible = _paperShown;
        _paperIssue.Text = PaperInvoice.IsIssuedPaper(Value) ? "🖨 고쳐서 다시 인쇄" : "🖨 종이로 발급";
        _directionText.ForeColor = Theme; _title.ForeColor = Theme; _companyHeader.ForeColor = Theme; _partnerHeader.ForeColor = Theme;
        var corp = IssuerProfiles.Find(_db, _ownCorp);
        var actor = corp.IsMain ? $"내 사업자 (환경설정 > 사업자 정보)" : $"서브 사업자 {corp.ShortName}";
        _companyHeader.Text = purchase ? $"공급받는자 — {actor}" : $"공 급 자 — {actor}";        // 발행 법인 이름 표시
        _partnerHeader.Text = purchase ? "공 급 자 — 거래처" : "공급받는자 — 거래처";
        // The main business reads its details from the "company.*" settings, and any other issuer
        // profile from its own fields. The business number is formatted in both cases.
        _companyInfo.Text = corp.IsMain
            ? $"등록번호  {InputFormat.BusinessNumber(_db.GetSetting("company.business_number", ""))}    성명  {_db.GetSetting("company.representative", "")}\n" +
              $"상호  {_db.GetSetting("company.name", "")}\n업태  {_db.GetSetting("company.business_type", "")}   종목  {_db.GetSetting("company.business_category", "")}"
            : $"등록번호  {InputFormat.BusinessNumber(corp.Key)}    성명  {corp.CeoName}\n상호  {corp.CorpName}\n업태  {corp.BizType}   종목  {corp.BizClass}";
        _items.GridColor = Theme;
        _items.ColumnHeadersDefaultCellStyle.ForeColor = Theme;
        _companyPanel.Invalidate();
        _partnerPanel.Invalidate();
    }

    private void ReloadPartnerAutoComplete()
    {
        var kind = Convert.ToString(_direction.SelectedItem) == "매입" ? PartnerKind.Supplier : PartnerKind.Store;
        // Inactive partners are left out of the suggestions, although MatchPartner still finds
        // them.
        _partnerNames = _db.GetPartners(kind).Where(x => x.IsActive).Select(x => x.Name).ToList();
    }

    /// <summary>상호칸 글자로 현재 거래처를 찾는다 — 과세유형 자동 조회·공급받는자 정보가 같은 기준.</summary>
    private Partner? MatchPartner()
    {
        var name = _partner.Text.Trim();
        if (name.Length == 0) return null;
        var kind = Convert.ToString(_direction.SelectedItem) == "매입" ? PartnerKind.Supplier : PartnerKind.Store;
        var all = _db.GetPartners(kind);
        // FindByName is tried with its flag set to false first, then with true, and the first hit
        // wins. Unlike the suggestion list, this searches all partners of the kind, including
        // inactive ones.
        return PartnerEntryFilter.FindByName(all, name, false) ?? PartnerEntryFilter.FindByName(all, name, true);
    }

    /// <summary>작성일 기본값 — 전월 말일.</summary>
    internal static DateTime DefaultIssueDate(DateTime today) => new DateTime(today.Year, today.Month, 1).AddDays(-1);

    /// <summary>
    /// Month and day are both zero-padded, so the seventh of March gives "03/07".
    /// </summary>
    internal static string Md(DateTime d) => $"{d.Month:00}/{d.Day:00}";

    /// <summary>월일 칸 저장값("0731") → 보여 줄 글("07/31").</summary>
    internal static string ShowMd(string? stored)
    {
        // Each character is mapped through ToAsciiDigit and only ASCII digits are kept. "0731"
        // becomes "07/31", while "7/31" keeps only three digits and comes back as stored.
        var digits = new string((stored ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 4 ? digits[..2] + "/" + digits[2..] : stored ?? "";
    }

    /// <summary>입력 칸 글("07/31" · "731" · "0731") → DB에 적을 4자리 숫자.</summary>
    internal static string StoreMd(string shown)
    {
        var digits = new string((shown ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        // "7/31" gives "731", which is padded to "0731", and "1/12" gives "0112". Text with two or
        // five digits, such as "1/2", is returned trimmed as it was typed.
        if (digits.Length == 3) digits = "0" + digits;
        return digits.Length == 4 ? digits : (shown ?? "").Trim();   // 엉성한 글은 손대지 않는다
    }

    /// <summary>거래처 카드에서 채워 넣은 정보(대표자·업태·주소·이메일)를 보여 준다.</summary>
    private void ShowPartnerInfo()
    {
        var p = MatchPartner();
        if (p == null)
        {
            // The emails and the status line are cleared only when switching away from a matched
            // partner. Emails typed for a name with no partner card are therefore not wiped on
            // each keystroke.
            if (_infoPartnerId != 0) { _partnerInfo.Text = ""; _email1.Text = _email2.Text = ""; _bizCheck.Text = ""; }   // ← 조회 기억도
            _infoPartnerId = 0;
            _partnerInfo.Text = _partner.Text.Trim().Length > 0 ? "거래처 카드에 없는 상호입니다 — 등록번호를 직접 넣어 주세요." : "";
            return;
        }
        if (p.Id == _infoPartnerId) return;             // 키 입력마다 DB를 다시 읽지 않는다
        _infoPartnerId = p.Id;
        // The card's number replaces the box when the box is empty, when the invoice is new, or
        // when the box digits differ from the saved record's. Reopening a saved invoice with its
        // original number leaves that number alone.
        if (p.BusinessNumber.Length > 0)
            if (_bizNo.Text.Trim().Length == 0 || _id == 0 || TaxInvoiceRules.Digits(_bizNo.Text) != TaxInvoiceRules.Digits(Value.BusinessNumber))
                _bizNo.Text = p.BusinessNumber;           // 저장된 세금계산서의 등록번호가 그대로면 손대지 않는다
        var people = new List<string>();
        if (p.Representative.Trim().Length > 0) people.Add($"대표 {p.Representative.Trim()}");
        var trade = string.Join(" / ", new[] { p.BusinessType.Trim(), p.BusinessItem.Trim() }.Where(x => x.Length > 0));
        if (trade.Length > 0) people.Add(trade);
        var address = (p.Address + " " + p.AddressDetail).Trim();
        if (address.Length > 0) people.Add(address);
        _partnerInfo.Text = people.Count > 0 ? $"✔ {string.Join(" · ", people)}" : "✔ 거래처 카드에 있음(대표자·업태·주소는 비어 있음 — 거래처 관리에서 채우면 양식에 나옵니다)";
        _email1.Text = p.Email; _email2.Text = p.Email2;   // 거래처 카드의 이메일 — 세금계산서 발송 주소
        ShowCachedBiz();                                // 이메일처럼 거래처별로 보여 준다
        // Fire-and-forget: the lookup runs only when no valid cached result exists for the current
        // digits, so reopening a checked partner does not query again.
        if (AutoBizCheck && BizCache(TaxInvoiceRules.Digits(_bizNo.Text)) == null) _ = CheckBizAsync(false);
    }

    /// <summary>마지막 조회 결과(라벨 문장, 휴·폐업이면 ⚠ 붙음) — 30일 안의 기록만. </summary>
    private (DateTime At, string Text, bool Warn)? BizCache(string digits)
    {
        // Any input other than exactly ten digits, including empty text, has no cache entry.
        if (digits.Length != 10) return null;        // 등록번호 10자리가 아니면 사업자 상태 조회 대상 아님
        var raw = _db.GetSetting(BizCacheKey + digits, "");
        var bar = raw.IndexOf('|');
        // A value without "|", or with a time that does not parse under the invariant culture,
        // counts as no cache.
        if (bar < 0 || !DateTime.TryParse(raw[..bar], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at)) return null;
        // Only calendar days are compared, so a check made exactly 30 days ago still counts and
        // one made 31 days ago returns null.
        if ((DateTime.Today - at.Date).TotalDays > 30) return null;
        var text = raw[(bar + 1)..];
        // A leading "!" marks a warning result and is stripped from the returned text.
        return text.StartsWith("!", StringComparison.Ordinal) ? (at, text[1..], true) : (at, text, false);
    }

    private void ShowCachedBiz()
    {
        var c = BizCache(TaxInvoiceRules.Digits(_bizNo.Text));
        if (c == null) { _bizCheck.Text = ""; return; }
        // The label shows the cached text with its month-day; a warning result is shown in the
        // danger colour and a normal one in green.
        _bizCheck.Text = $"{c.Value.Text}  (국세청 확인 {c.Value.At:MM-dd})";
        _bizCheck.ForeColor = c.Value.Warn ? UiTheme.Danger : Color.FromArgb(21, 128, 61);
    }

    /// <summary>사업자등록 상태·과세유형을 국세청에 조회한다 — 30일간 기억.</summary>
    private async Task CheckBizAsync(bool force)
    {
        var digits = TaxInvoiceRules.Digits(_bizNo.Text);
        if (digits.Length != 10)
        {
            if (force) { _bizCheck.Text = "등록번호 10자리를 넣어 주세요."; _bizCheck.ForeColor = UiTheme.Danger; }
            return;
        }
        // A non-forced call shows a cached result without a query; with no cache it queries only
        // while AutoBizCheck is on.
        if (!force && BizCache(digits) != null) { ShowCachedBiz(); return; }
        if (!force && !AutoBizCheck) return;
        _bizCheck.Text = "⏳ 국세청에 확인하는 중…"; _bizCheck.ForeColor = UiTheme.TextMuted;
        try
        {
            var list = await BizCheckClient.StatusAsync(_db, [digits]);
            // The form may have closed while the request was waiting, so nothing is touched once
            // the form is disposed.
            if (IsDisposed) return;
            var (text, warn) = BizText(list.FirstOrDefault(), purchase: Convert.ToString(_direction.SelectedItem) == "매입", exempt: Exempt);
            // The result is cached even when it is a warning, so the warning stays on screen for
            // the whole 30 days without another query.
            _db.SaveSetting(BizCacheKey + digits, $"{DateTime.Now:yyyy-MM-dd HH:mm}|{(warn ? "!" : "")}{text}");
            ShowCachedBiz();
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or
            System.Text.Json.JsonException or KeyNotFoundException)
        {
            if (IsDisposed) return;
            _bizCheck.Text = "국세청 확인을 못 했습니다(인터넷·라이선스 확인) — 저장은 그대로 됩니다.";
            _bizCheck.ForeColor = UiTheme.TextMuted;
        }
    }

    /// <summary>국세청 응답을 입력창 문장으로 — 휴·폐업이면 저장 전 경고(세금계산서 오류 차단).</summary>
    internal static (string Text, bool Warn) BizText(BizStatus? s, bool purchase, bool exempt)
    {
        // A null or unregistered status is treated as an unknown number, which is a warning.
        if (s is not { Registered: true })
            return ("✖ 국세청에 등록되지 않은 사업자번호입니다 — 번호를 다시 확인해 주세요.", true);
        // The state name from the reply is preferred; otherwise codes 01, 02 and 03 map to active,
        // suspended and closed, and any other code gives an empty name.
        var stateName = s.State.Length > 0 ? s.State : s.StateCode switch
        {
            "01" => "계속사업자",
            "02" => "휴업자",
            "03" => "폐업자",
            _ => ""
        };
        var tax = s.TaxType.Length > 0 ? s.TaxType : "";
        // A closed business is checked before a suspended one, and both warn for sales and
        // purchases alike.
        if (s.StateCode == "03")
            return ($"✖ 폐업한 사업자입니다{(s.ClosedDate.Length > 0 ? "(" + s.ClosedDate + ")" : "")} — 세금계산서를 주고받을 수 없습니다.", true);
        if (s.StateCode == "02")
            return ($"⚠ 휴업 중인 사업자입니다 · {tax}", true);
        var text = $"✔ 정상({stateName}) · {tax}";
        // Only a purchase checks whether the supplier may issue the document in question: a tax
        // invoice when taxable, an invoice when exempt. Sales never warn at this stage.
        if (purchase && !exempt && !s.CanTaxInvoice)
            return (text + " — 이 공급자는 세금계산서를 발급할 수 없습니다(계산서·영수증 확인).", true);
        if (purchase && exempt && !s.CanInvoice)
            return (text + " — 이 공급자는 계산서를 발급할 수 없습니다.", true);
        return (text, false);
    }

    /// <summary>입력한 이메일이 거래처 카드와 다르면 카드에 저장한다.</summary>
    private void SaveEmailsToPartner()
    {
        var p = MatchPartner();
        if (p == null) return;
        var e1 = _email1.Text.Trim(); var e2 = _email2.Text.Trim();
        // The card is written only when an email differs after trimming, so unchanged emails cause
        // no database write.
        if (e1 == p.Email.Trim() && e2 == p.Email2.Trim()) return;
        _db.SavePartner(p with { Email = e1, Email2 = e2 });
    }

    /// <summary>상호로 거래처 카드를 찾아 등록번호를 채워 넣는다(비어 있을 때만 — 직접 넣은 번호는 덮지 않는다).</summary>
    private void FillBizNoFromPartner()
    {
        if (_bizNo.Text.Trim().Length != 0) return;
        var p = MatchPartner();
        // With no matched partner the comparison is null, which is not greater than zero, so the
        // box stays empty.
        if (p?.BusinessNumber.Length > 0) _bizNo.Text = p.BusinessNumber;
    }

    private void OnItemCellEdited(int rowIndex, int columnIndex)
    {
        if (rowIndex < 0 || columnIndex < 0) return;
        var row = _items.Rows[rowIndex];
        decimal D(string name) => UiHelpers.DecimalFrom(row.Cells[name].Value);
        var col = _items.Columns[columnIndex].Name;
        // Amount cells are normalised to a decimal, and a cleared cell stays blank instead of
        // becoming 0.
        if (col is "Qty" or "Price" or "Supply" or "Tax")
        {
            var typed = (Convert.ToString(row.Cells[col].Value) ?? "").Trim();
            row.Cells[col].Value = typed.Length == 0 ? "" : D(col); // 비우면 0원이 들어가 다른 값을 덮어쓰는 일을 막는다
        }
        // Editing any other cell of a row without a month-day stamps the issue date's month-day
        // into it.
        if (col != "MonthDay" && !string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[col].Value)) && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["MonthDay"].Value)))
            row.Cells["MonthDay"].Value = Md(_date.Value);
        if (col is "Qty" or "Price")
        {
            var supply = D("Qty") * D("Price");
            // Quantity 3 at a price of 12,000 gives a supply of 36,000 and, when taxable, a tax of
            // 3,600. A product of zero or less, for example while the price is still blank, leaves
            // the existing supply and tax untouched.
            if (supply > 0) { row.Cells["Supply"].Value = supply; row.Cells["Tax"].Value = TaxCell(supply); }
        }
        else if (col == "Supply")
        {
            row.Cells["Tax"].Value = TaxCell(D("Supply"));          // 면세는 세액이 없다(칸은 비워 둔다)
        }
        else if (col == "Tax" && (Exempt || Zero))
        {
            row.Cells["Tax"].Value = Exempt ? "" : 0m;              // 영세율도 세액은 0 — '세액 없음(계산서)'이 아니다
        }
        // Every edit ends by summing the grid into the total boxes, including edits to the text
        // columns.
        RecomputeTotals();
    }

    private void RecomputeTotals()
    {
        var items = ItemsFromGrid();
        // With no named items, the hand-typed totals are kept rather than reset to zero.
        if (items.Count == 0) return;
        _syncingTotals = true;
        _supply.Value = Math.Clamp(items.Sum(x => x.Supply), _supply.Minimum, _supply.Maximum);
        _tax.Value = Math.Clamp(items.Sum(x => x.Tax), _tax.Minimum, _tax.Maximum);
        _syncingTotals = false;
        UpdateTotal();
    }

    private List<TaxInvoiceItem> ItemsFromGrid()
    {
        var list = new List<TaxInvoiceItem>();
        foreach (DataGridViewRow row in _items.Rows)
        {
            string S(string c) => (Convert.ToString(row.Cells[c].Value) ?? "").Trim();
            decimal D(string c) => UiHelpers.DecimalFrom(row.Cells[c].Value);
            var name = S("Name");
            // Rows without an item name are skipped even when they hold amounts, so those amounts
            // never reach the totals or the saved items.
            if (name.Length == 0) continue;
            // Month-days are converted back to the stored four-digit form through StoreMd.
            list.Add(new TaxInvoiceItem(StoreMd(S("MonthDay")), name, S("Spec"), S("Unit"), D("Qty"), D("Price"), D("Supply"), D("Tax"), S("Note"), 0));
        }
        return list;
    }

    private void LoadFromLedger()
    {
        var partner = MatchPartner();
        if (partner == null) { MessageBox.Show(this, "거래처명을 먼저 입력하세요. (거래처 관리에 등록된 이름과 같아야 합니다)", "장부에서 불러오기"); return; }
        // The period offered by default is the whole previous month, from its first day to its
        // last.
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        using var dialog = new LedgerLoadDialog(monthStart.AddMonths(-1), monthStart.AddDays(-1));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var kind = Convert.ToString(_direction.SelectedItem) == "매입" ? TransactionKind.Purchase : TransactionKind.Sale;
        var rows = _db.GetLedgerRows(kind, partner.Id, dialog.From, dialog.To);
        if (rows.Count == 0) { MessageBox.Show(this, $"{partner.Name}의 {dialog.From:yyyy-MM-dd}~{dialog.To:yyyy-MM-dd} 거래가 없습니다.", "장부에서 불러오기"); return; }

        var total = rows.Sum(x => x.TotalAmount);
        // A VAT-included total is divided by 1.1 with halves rounded away from zero, and the tax
        // is the remainder, so supply + tax always equals the ledger total: 1,000 gives 909 and
        // 91. Otherwise the tax is 10% of the total rounded half to even. Exempt and zero-rate put
        // everything in supply.
        decimal supply, tax;
        if (Exempt || Zero) { supply = total; tax = 0; }            // 면세·영세율은 전액이 공급가액, 세액 없음
        else if (dialog.VatIncluded) { supply = Math.Round(total / 1.1m, 0, MidpointRounding.AwayFromZero); tax = total - supply; }
        else { supply = total; tax = Math.Round(total * 0.1m, 0); }

        // With the summaries "사과 외 2건" and "배", the first becomes "사과" and the item becomes "사과 외
        // 1건". A single row keeps its full summary.
        var first = rows[0].Summary.Split(" 외")[0].Trim();
        var itemName = rows.Count > 1 ? $"{first} 외 {rows.Count - 1}건" : rows[0].Summary.Trim();
        // Confirmation is asked only when named items exist; answering no keeps the grid and the
        // totals as they were.
        if (ItemsFromGrid().Count > 0 && MessageBox.Show(this, "기존 품목 행을 지우고 불러온 한 줄로 바꿀까요?", "장부에서 불러오기", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Every row is blanked across all nine columns before the single imported line is written
        // into row 0.
        foreach (DataGridViewRow row in _items.Rows) row.SetValues("", "", "", "", "", "", "", "", "");
        // The line's month-day is the period's end date in "MMdd" form, and its note is the period
        // as "MM.dd~MM.dd".
        SetItemRow(0, new TaxInvoiceItem(dialog.To.ToString("MMdd"), itemName, "", "", 0, 0, supply, tax, $"{dialog.From:MM.dd}~{dialog.To:MM.dd}", 0));
        RecomputeTotals();
    }

    private void UpdateTotal() =>
        _total.Text = "합계 " + UiHelpers.Money(_supply.Value + _tax.Value) + " 원";

    private TaxInvoiceRecord BuildValue(string? forceStatus = null)
    {
        // A missing direction selection is saved as "매출".
        var direction = Convert.ToString(_direction.SelectedItem) ?? "매출";
        // The record is built from Value, so the id, paper number and other fields the form does
        // not show come from the loaded or previously built record.
        return Value with
        {
            Id = _id,
            IssueDate = _date.Value.Date,
            Direction = direction,
            PartnerName = _partner.Text.Trim(), BusinessNumber = _bizNo.Text.Trim(),
            SupplyAmount = _supply.Value, TaxAmount = _tax.Value,
            Status = forceStatus ?? Convert.ToString(_status.SelectedItem) ?? "작성", Memo = Zero ? TaxInvoiceRules.WithZeroReason(ZeroReasonText, _memo.Text) : _memo.Text.Trim(),
            ItemsJson = TaxInvoiceItems.ToJson(ItemsFromGrid()),
            ClaimType = _claimReceipt.Checked ? "영수" : "청구",
            TaxType = Exempt ? "면세" : (Zero ? "영세" : "과세"),
            PartnerId = PartnerIdFor(direction),
            OwnCorp = _ownCorp,                               // 어느 법인 건인지 — 선택한 발행 법인
        };
    }

    /// <summary>세금계산서에 기록할 거래처 — 저장된 세금계산서의 거래처·등록번호가 그대로면 그 거래처로,
    /// 아니면 상호로 찾은 거래처 카드(등록번호가 맞을 때만)로.</summary>
    private long PartnerIdFor(string direction)
    {
        if (direction == Value.Direction && _partner.Text.Trim() == Value.PartnerName.Trim()
            && TaxInvoiceRules.Digits(_bizNo.Text) == TaxInvoiceRules.Digits(Value.BusinessNumber) && Value.PartnerId > 0)
            return Value.PartnerId;
        var digits = TaxInvoiceRules.Digits(_bizNo.Text);
        var p = MatchPartner();
        return p != null && (digits.Length == 0 || TaxInvoiceRules.Digits(p.BusinessNumber) == digits) ? p.Id : 0;
    }

    private void ShowFormPreview()
    {
        // The preview uses a record built from the current controls but does not assign it to
        // Value, so closing the preview changes nothing.
        if (string.IsNullOrWhiteSpace(_partner.Text)) { MessageBox.Show(this, "거래처명을 입력하세요.", "세금계산서"); return; }
        using var preview = new TaxInvoicePrintForm(_db, BuildValue(), false);
        preview.ShowDialog(this);
    }

    /// <summary>영세율 사유 — 종류 + 번호·내용('기타'면 번호·내용만).</summary>
    private string ZeroReasonText
    {
        get
        {
            var kind = Convert.ToString(_zeroKind.SelectedItem) ?? "기타";
            var no = _zeroNo.Text.Trim();
            return kind == "기타" ? no : (kind + " " + no).Trim();
        }
    }

    private bool CheckBasics(bool draft)
    {
        if (string.IsNullOrWhiteSpace(_partner.Text))
        {
            if (!QuietForTest) MessageBox.Show(this, "거래처명을 입력하세요.", "세금계산서");
            return false;
        }
        // The zero-amount checks apply only to sales that are not modification invoices
        // (ModifyCode 0), and only when the save is final or issue-after-save.
        if ((!draft || IssueAfterSave) && Convert.ToString(_direction.SelectedItem) != "매입" && Value.ModifyCode == 0)
        {
            var zeroItems = ItemsFromGrid().Where(i => i.Supply == 0).Select(i => i.Name).ToList();
            if (zeroItems.Count > 0)
            {
                // In quiet mode the answer comes from ZeroOkForTest. The dialog defaults to "no",
                // so pressing Enter does not accept a zero-amount item.
                var ok = QuietForTest
                    ? ZeroOkForTest
                    : MessageBox.Show(this, "금액이 0원인 품목이 있습니다.\n\n" + string.Join("\n", zeroItems.Take(5).Select(n => "· " + n)) +
                        "\n\n무료 보상처럼 일부러 0원이면 [예]\n단가를 빠뜨렸으면 [아니요]", "0원 품목 확인",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                if (!ok) return false;
            }
            // A total of zero or less always stops these saves, even after zero-amount items were
            // accepted.
            if (_supply.Value + _tax.Value <= 0)
            {
                if (!QuietForTest) MessageBox.Show(this, "합계가 0원입니다.\n수량·단가를 넣어 주세요.", "세금계산서");
                return false;
            }
        }
        // In quiet mode a future date passes without asking.
        if (_date.Value.Date > DateTime.Today && !QuietForTest
            && MessageBox.Show(this, $"작성일이 오늘보다 뒤({_date.Value:yyyy-MM-dd})입니다.\n미래 날짜의 세금계산서는 전자발행할 수 없습니다.\n\n그래도 이 날짜로 저장할까요?",
                "작성일 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return false;
        // The zero-rate number is required only when draft is false, which is the case for
        // Save(false) and PaperIssue.
        if (Zero && !draft && _zeroNo.Text.Trim().Length == 0)
        {
            if (!QuietForTest)
                MessageBox.Show(this, "영세율 사유의 번호·내용을 입력해 주세요.\n예: 구매확인서 번호, 내국신용장 번호, 수출신고필증 번호, 농업용 기자재 공급 등\n\n(비고에 들어갑니다. 구매확인서 등 첨부서류는 부가세 신고 때 냅니다.)", "영세율 세금계산서");
            _zeroNo.Focus();
            return false;
        }
        return true;
    }

    /// <summary>매출원장 기록 체크 — 매출이고, 아직 장부에 연결되지 않았고, 취소·수정 세금계산서가 아닐 때만.</summary>
    private void ShowLedgerChoice()
    {
        var sales = Convert.ToString(_direction.SelectedItem) == "매출";
        // Only a saved invoice (id > 0) can have live ledger links. A new one is never counted as
        // linked.
        var linked = _id > 0 && _db.GetLiveTaxInvoiceLinks(_id).Count > 0;
        _ledgerAllowed = sales && !linked && Value.Status != "취소" && Value.ModifyCode == 0;
        _toLedger.Visible = _ledgerAllowed;
        if (!_ledgerAllowed) _toLedger.Checked = false;
    }

    private void Save(bool draft)
    {
        if (!CheckBasics(draft)) return;
        // The duplicate check runs on a provisional record whose status is "작성" for drafts and
        // "발행" otherwise. Purchases skip it.
        if ((!draft || IssueAfterSave) && Convert.ToString(_direction.SelectedItem) != "매입"
            && !PaperInvoice.ConfirmDuplicate(this, _db, BuildValue(draft ? "작성" : "발행")))
            return;
        // A draft is saved as "작성". A final save of a record still in "작성" becomes "수취" for a
        // purchase or "발행" for a sale. Any other status gives null, so BuildValue keeps the
        // combo's current status.
        var status = draft ? "작성"
            : Convert.ToString(_status.SelectedItem) == "작성" ? (Convert.ToString(_direction.SelectedItem) == "매입" ? "수취" : "발행")
            : null;
        Value = BuildValue(status);
        SaveEmailsToPartner();
        // The emails are written to the partner card before the dialog closes, even for drafts.
        DialogResult = DialogResult.OK;
    }

    private void PaperIssue()
    {
        // The confirmations run in this order: basic checks, the paper assessment prompt, the
        // duplicate check, the stamp question and the number dialog. Declining any of them returns
        // without touching Value or DialogResult.
        if (!CheckBasics(false)) return;
        var assessment = IssueModes.AssessPaper(_db, _ownCorp, DateTime.Today);
        if (!IssueModes.ConfirmPaper(this, assessment)) return;
        var record = BuildValue("종이 발급");
        if (!PaperInvoice.ConfirmDuplicate(this, _db, record, out var conflicts)) return;
        if (!AskStampOnce()) return;
        // An already numbered invoice proposes its own number again. Otherwise the next number for
        // this issuer in the invoice date's year is proposed.
        var proposed = PaperInvoice.Parse(Value.PaperNo) ?? PaperInvoice.Next(_db, _ownCorp, _date.Value.Year);
        PaperInvoice.No? chosen;
        if (PaperNumberForTest != null) chosen = PaperNumberForTest(proposed);
        else if (QuietForTest) chosen = proposed;
        else
        {
            using var dialog = new PaperNumberDialog(proposed, IssuerProfiles.Find(_db, _ownCorp).DisplayName);
            chosen = dialog.ShowDialog(this) == DialogResult.OK ? dialog.Value : null;
        }
        if (chosen == null) return;
        // The record is built before the number is chosen and receives the stored form of the
        // chosen number only at this point.
        Value = record with { PaperNo = chosen.Stored };
        SaveEmailsToPartner();
        PaperIssued = true;
        PaperAssessment = assessment with { ReviewedBuyerConflicts = conflicts };
        DialogResult = DialogResult.OK;
    }

    /// <summary>도장이 없으면 한 번만 물어 도장을 고르게 한다 — 창을 닫으면 발급도 멈춘다.</summary>
    private bool AskStampOnce()
    {
        // One flag per issuer, with "main" used for an empty key. A stamp that already exists or a
        // flag already set skips the question.
        var key = "tax.paper.stamp_asked." + (_ownCorp.Length > 0 ? _ownCorp : "main");
        if (StampSettings.For(_db, StampDoc.TaxInvoice, _ownCorp) != null || _db.GetSetting(key, "") == "1") return true;
        bool? pick;
        if (StampAskForTest != null) pick = StampAskForTest("도장이 없습니다");
        else if (QuietForTest) pick = false;
        else
        {
            using var ask = new FitDialogForm { Text = "도장", StartPosition = FormStartPosition.CenterParent, Size = new Size(460, 210), Font = UiHelpers.BaseFont, BackColor = Color.White };
            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16) };
            body.Controls.Add(new StandardIconLabel
            {
                Text = "도장이 없습니다 — 종이 세금계산서의 공급자 (인) 자리에 찍을 도장을 고를까요?\n(한 번만 묻습니다. 나중에 환경설정의 도장에서 넣을 수 있습니다)",
                AutoSize = true, MaximumSize = new Size(420, 0)
            });
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 0) };
            var choose = UiHelpers.PrimaryButton("도장 선택");
            choose.Click += (_, _) => ask.DialogResult = DialogResult.Yes;
            var skip = UiHelpers.SoftButton("도장 없이");
            skip.Click += (_, _) => ask.DialogResult = DialogResult.No;
            buttons.Controls.AddRange([choose, skip]);
            body.Controls.Add(buttons);
            ask.Controls.Add(body);
            pick = ask.ShowDialog(this) switch
            {
                DialogResult.Yes => true,
                DialogResult.No => false,
                _ => null
            };
        }
        // Closing the question dialog stops the paper issue and does not set the flag, so the
        // question is asked again next time.
        if (pick == null) return false;
        // Either answer sets the flag, so "without a stamp" is never asked again for this issuer.
        _db.SaveSetting(key, "1");
        // The stamp editor opens only on "yes" through the real dialog. The test hook only records
        // the answer.
        if (pick.Value && StampAskForTest == null)
        {
            using var editor = new StampEditorForm(_db, null);
            editor.SelectIssuer(_ownCorp);
            editor.ShowDialog(this);
        }
        return true;
    }

    private void OpenMonthlyRule()
    {
        using var dialog = new RecurringTaxDialog(_db, CurrentRule());
        dialog.ShowDialog(this);
    }

    /// <summary>지금 입력한 내용으로 매달 발급 규칙 초안을 만든다 — 품목 앞의 'N월'은 '○월'로.</summary>
    private RecurringTaxRule CurrentRule()
    {
        var firstName = ItemsFromGrid().FirstOrDefault()?.Name ?? "";
        // A leading one- or two-digit month is replaced, so "7월 임대료" and "12월 관리비" become "○월 임대료"
        // and "○월 관리비". With no item the default name is used.
        var itemName = firstName.Length > 0 ? Regex.Replace(firstName, "^[0-9]{1,2}월", "○월") : "○월 임대료";
        // The rule id is the first 12 hex characters of a new GUID. The day of issue copies the
        // current issue date's day.
        return new RecurringTaxRule(Guid.NewGuid().ToString("N")[..12], _ownCorp, _partner.Text.Trim(), _bizNo.Text.Trim(),
            MatchPartner()?.Id ?? 0, _date.Value.Day, itemName, _supply.Value, Exempt ? "면세" : Zero ? "영세" : "과세", true, "", 0);
    }

    internal void SetItemForTest(string monthDay, string name, decimal qty, decimal price)
    {
        var row = _items.Rows.Cast<DataGridViewRow>().First(r => string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)));
        // The row's supply is qty × price and its tax is 10% of that, whatever the selected tax
        // type; RecomputeTotals then sums the grid into the boxes.
        SetItemRow(row.Index, new(monthDay, name, "", "", qty, price, qty * price, Math.Round(qty * price * 0.1m, 0), "", 0));
        RecomputeTotals();
    }

    internal decimal SupplyForTest => _supply.Value;
    internal decimal TaxForTest => _tax.Value;
    internal void SetPartnerForTest(string name) => _partner.Text = name;

    /// <summary>
    /// Runs the same path as the Enter-key save (draft false) and reports whether the dialog
    /// reached OK.
    /// </summary>
    internal bool SaveForTest() { Save(false); return DialogResult == DialogResult.OK; }
    internal bool CorpPickVisibleForTest => _corpBox.Items.Count > 0;
    internal string CompanyInfoForTest => _companyInfo.Text;

    /// <summary>
    /// Checking one radio button unchecks the others in the same container, which runs
    /// OnTaxTypeChanged through the exempt handler.
    /// </summary>
    internal void SetExemptForTest(bool exempt) { (exempt ? _exempt : _taxable).Checked = true; }

    internal void SetZeroForTest(string kind, string no) { _zero.Checked = true; _zeroKind.SelectedItem = kind; _zeroNo.Text = no; }

    internal string TaxCellForTest(int row) => Convert.ToString(_items.Rows[row].Cells["Tax"].Value) ?? "";
    internal bool TotalTaxVisibleForTest => _tax.Visible;             // false면 합계는 공급가액만
    internal string MemoBoxForTest => _memo.Text;                     // 영세율 사유를 비고에서 분리했는지 확인용
    internal string ZeroNoForTest => _zeroNo.Text;                    // 영세율 사유 번호·내용 칸
    internal string TitleForTest => _title.Text;                      // 면세면 '계산서'로 바뀌는지 확인용
    internal int ItemRowCountForTest => _items.Rows.Count;

    internal bool SaveDraftForTest() { Save(true); return DialogResult == DialogResult.OK; }

    internal void SetBizNoForTest(string bizNo) => _bizNo.Text = bizNo;
    internal bool IssueNowVisibleForTest => _issueNowShown;           // 종이 발행 방식이면 숨는다
    internal bool PaperVisibleForTest => _paperShown;                 // 전자발행만이면 숨는다
    internal bool PaperIssueForTest() { PaperIssue(); return DialogResult == DialogResult.OK; }
    internal bool SendButtonVisibleForTest => _paperSend != null;
    internal EnterFlowGrid? ItemsGridForTest => _items as EnterFlowGrid;
    /// <summary>품목 셀 편집 — 셀 값을 넣고 편집 완료 처리까지 한다.</summary>
    internal void EditItemCellForTest(int row, string col, object value)
    {
        // Writing the cell directly does not raise CellEndEdit, so the edit handler is called by
        // hand to run the same derivations.
        _items.Rows[row].Cells[col].Value = value;
        OnItemCellEdited(row, _items.Columns[col].Index);
    }
    /// <summary>
    /// Follows the _issueNow click: a draft save with IssueAfterSave set, and the flag cleared
    /// again when validation stops the save.
    /// </summary>
    internal bool SaveAndIssueForTest()
    {
        IssueAfterSave = true;
        Save(true);
        if (DialogResult != DialogResult.OK) IssueAfterSave = false;
        return DialogResult == DialogResult.OK;
    }
    internal DateTime DateForTest => _date.Value.Date;
    internal string BizNoForTest => _bizNo.Text;
    internal string PartnerInfoForTest => _partnerInfo.Text;          // 거래처 카드에 없으면 '직접 넣어 주세요' 안내
    internal string Email1ForTest => _email1.Text;                    // 거래처 이메일(공급받는자 칸)
    internal void SetEmailForTest(string e) => _email1.Text = e;
    internal string MonthDayCellForTest(int row) => Convert.ToString(_items.Rows[row].Cells["MonthDay"].Value) ?? "";
    internal bool DirectionPickVisibleForTest => _direction.Visible || _status.Visible;   // false여야 한다 — 눈에 보이는 기본 정보가 아님
    internal void SetDateForTest(DateTime d) => _date.Value = d;      // 작성일만 바꿨을 때 월일 칸이 따라오는지
    internal string BizCheckTextForTest => _bizCheck.Text;            // 국세청 조회 결과 표시
    /// <summary>
    /// Awaiting the returned task lets a test observe the finished label text, which the event
    /// handlers never wait for.
    /// </summary>
    internal Task CheckBizForTest(bool force) => CheckBizAsync(force);
}
