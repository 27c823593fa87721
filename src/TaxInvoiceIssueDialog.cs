/*
 * Builds monthly tax invoice (taxable) and invoice (exempt) documents from one buyer's
 * transactions, and then either records them in the ledger or enables electronic issuing. Rebuild
 * is the hub. The write date, the VAT mode, the issuer choice, buyer or company edits and each
 * async status probe all rerun it. It recomputes the plan from the already-invoiced transaction
 * ids, refills both grids and rewrites the check list. It also re-evaluates the late-issue panel
 * and finishes with UpdateButtons, which reads the state that Rebuild just set. The
 * issuing-service status and the buyer's business status arrive asynchronously after Shown. Every
 * continuation after an await checks IsDisposed before it touches the form.
 */
namespace JalvaTec;

/// <summary>
/// 세금계산서(전자)·계산서 월합계 발행 창.
/// 거래처·발행 사업자 정보와 발급기한·중복 발행·거래처 사업자 상태를 점검한 뒤
/// 장부에만 기록하거나 전자발행한다.
/// </summary>
internal sealed partial class TaxInvoiceIssueDialog : FitDialogForm
{
    readonly AppDb _db;
    /// <summary>
    /// Not readonly because FixBuyer replaces it with the record re-read after saving, so checks
    /// and the header reflect the saved values.
    /// </summary>
    Partner _buyer;                              // 수정 저장 후 다시 읽은 값으로 갱신
    readonly List<TransactionDraft> _txs;
    readonly Button _fixBuyer, _fixOwn;
    Label _head;                                 // 거래처 수정 뒤 다시 그린다
    readonly DateTimePicker _writeDate;
    readonly RadioButton _vatIn, _vatOut, _claim, _receipt;
    readonly DataGridView _docs, _items;
    readonly Label _checks;
    readonly Label _dupBanner;                   // 이미 발행한 거래가 섞였을 때 알림
    /// <summary>
    /// Its Ready flag gates the issue button in UpdateButtons, and its Changed event reruns only
    /// UpdateButtons, not the whole Rebuild.
    /// </summary>
    readonly LateNoticePanel _late = new();      // 지연발행 사유·발행 동의 + 경위서
    readonly Button _setup;
    /// <summary>
    /// Stays null until the lookup in Shown succeeds, and it is reset to null on a lookup failure,
    /// so BuyerIssue then adds no warning.
    /// </summary>
    BizStatus? _buyerStatus;                     // 조회한 거래처의 사업자 상태(폐업·휴업 감지)
    readonly Button _recordButton, _issueButton;
    readonly Label _why;
    /// <summary>
    /// Placeholder status shown until TaxInvoiceIssuer.StatusAsync answers; IssuerChangedAsync puts
    /// the same placeholder back while a new issuer is probed.
    /// </summary>
    TaxInvoiceIssuer.PbStatus _pb = new(false, false, false, "서버 확인 중…", 0, 0, 220, null, false, "", "", "", 50, null, false);
    /// <summary>
    /// Starts empty so members that read _plan before the first Rebuild see no documents, errors or
    /// warnings.
    /// </summary>
    TaxInvoiceRules.Plan _plan =
        new(new List<TaxInvoiceRules.Doc>(), new List<string>(), new List<string>());
    /// <summary>
    /// Counts documents written by RecordOnly, one per planned document, for the caller to read
    /// after the dialog closes.
    /// </summary>
    public int RecordedCount { get; private set; }
    /// <summary>
    /// Passed to the invoiced-id query so these originals are handled separately, and a non-empty
    /// set keeps the record-only button disabled.
    /// </summary>
    readonly IReadOnlyCollection<long> _replacing;   // 이 발행이 대체하는 원본

    // 발행할 사업자 — 기본은 바로장부 본사. 서브가 하나라도 있으면 보낼 사업자를 고른다.
    // 거래처가 서브에 묶여 있으면 그 서브가 기본이다.
    readonly ScrollBody _body;                      // 거래처·문서·항목·합계 + 경고·확인에 밀리면 스크롤하고, 버튼줄은 밖에 둔다
    readonly ComboBox _issuerBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330 };
    readonly List<IssuerProfile> _issuers;
    readonly bool _issuerPickShown;
    string _issuerKey;
    IssuerProfile? _issuerCache;
    bool _setupWanted;
    /// <summary>
    /// Lazily resolved from _issuerKey and cached; Rebuild, IssuerChangedAsync and FixOwn null the
    /// cache so the next read goes back to the database.
    /// </summary>
    IssuerProfile Issuer => _issuerCache ??= IssuerProfiles.Find(_db, _issuerKey);

    public TaxInvoiceIssueDialog(AppDb db, Partner buyer, List<TransactionDraft> txs,
        IReadOnlyCollection<long>? replacing = null, string? ownCorp = null)
    {
        _db = db;
        _buyer = buyer;
        _txs = txs;
        // A null argument becomes an empty collection, so later code can test Count without null
        // checks.
        _replacing = replacing ?? [];
        _issuers = IssuerProfiles.IssueChoices(db);
        // 지정이 없으면 거래처에 묶인 사업자가 기본.
        string want = IssuerProfiles.NormalizeKey(db, ownCorp ?? PartnerIssuers.KeyOf(db, buyer.Id));
        // Checked before _issuerPickShown is computed, so re-adding a removed issuer can by itself
        // make the picker appear.
        if (want.Length > 0 && _issuers.All(p => p.Key != want)) _issuers.Add(IssuerProfiles.Find(db, want));   // 뺀 사업자의 과거 발행 건 보기
        _issuerKey = want;
        _issuerPickShown = _issuers.Count > 1;
        _late.UseIssuer(Issuer);
        Text = "세금계산서·계산서 발행 — " + buyer.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 820);   // 화면에 맞춰 다시 깐다(DialogFit.Apply)
        MinimumSize = new Size(900, 680);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        // 작성일자 기본값은 작성월의 말일 — 월합계를 그 달 안에 보낼 수 있게.
        DateTime maxTxDate = _txs.Count > 0 ? _txs.Max(t => t.Date) : DateTime.Today;
        // First day of the latest transaction's month, plus one month, minus one day gives that
        // month's last day; for example, a latest transaction on the 10th yields the 30th or 31st.
        // A future month end is clamped to today below.
        DateTime monthEnd = new DateTime(maxTxDate.Year, maxTxDate.Month, 1).AddMonths(1).AddDays(-1);
        _writeDate = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 130,
            Value = monthEnd > DateTime.Today ? DateTime.Today : monthEnd,
        };
        _vatIn = new RadioButton { Text = "부가세 포함 금액", AutoSize = true, Checked = true };
        _vatOut = new RadioButton { Text = "부가세 별도 금액", AutoSize = true };
        _claim = new RadioButton { Text = "청구 (외상)", AutoSize = true, Checked = true };
        _receipt = new RadioButton { Text = "영수 (받음)", AutoSize = true };
        // 거래처별로 지난번 고른 부가세 포함/별도를 되살린다
        string vatChoice = db.GetSetting($"taxinv.vat_included.{buyer.Id}", "");
        // Only a stored "0" means VAT-exclusive; the empty default and any other value select
        // VAT-inclusive. The value is saved again by SaveVatChoice.
        _vatOut.Checked = vatChoice == "0";
        _vatIn.Checked = vatChoice != "0";
        _docs = UiHelpers.Grid("TaxIssueDocs");
        _items = UiHelpers.Grid("TaxIssueItems");
        _checks = new Label
        {
            AutoSize = true, Font = new Font("맑은 고딕", 10f), Margin = new Padding(0, 6, 0, 4),
            // AutoSize만으로는 스크롤 본문 안에서 크기를 못 잡아 최소 높이를 둔다.
            MinimumSize = new Size(0, 40), MaximumSize = new Size(940, 0),
        };
        _dupBanner = new Label
        {
            AutoSize = true, Visible = false, MaximumSize = new Size(940, 0),
            Padding = new Padding(12, 8, 12, 8), Margin = new Padding(0, 6, 0, 2),
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            BackColor = UiTheme.DangerTint, ForeColor = UiTheme.DangerDark,
        };

        _setup = UiHelpers.SoftButton("🧭 처음 설정 안내");
        _recordButton = UiHelpers.SoftButton("장부에만 기록");
        _issueButton = UiHelpers.PrimaryButton("전자발행…");
        _fixBuyer = UiHelpers.SoftButton("✏ 거래처 정보 수정");
        _fixOwn = UiHelpers.SoftButton("🏢 당사 사업자 정보");
        _why = new Label
        {
            AutoSize = true, ForeColor = Color.FromArgb(180, 83, 9),
            Padding = new Padding(0, 10, 12, 0),
        };

        var body = new TableLayoutPanel
        {
            ColumnCount = 1, RowCount = 6, Padding = new Padding(12, 12, 12, 4),
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // 0 요약
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // 1 옵션
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));// 2 문서 목록
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));// 3 품목
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // 4 경고·확인
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // 5 지연발행
        // 확인 줄 줄바꿈 너비 = 본문 폭 − 좌우 여백 — 폭이 바뀌어도 여백이 유지된다.
        body.Resize += (_, _) => _checks.MaximumSize = new Size(
            Math.Max(200, body.ClientSize.Width - body.Padding.Horizontal - 8), 0);
        // 스크롤 본문·버튼줄 — body가 마진을 내고, 창을 줄이면 본문만 스크롤된다
        _body = new ScrollBody(body, 100);
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        page.Controls.Add(_body, 0, 0);
        Controls.Add(page);

        _head = new Label { AutoSize = true, Font = UiHelpers.HeaderFont, Margin = new Padding(0, 0, 0, 6) };
        body.Controls.Add(_head, 0, 0);
        // _head must already be assigned here because ShowHead returns early while it is still
        // null.
        ShowHead();

        var options = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 6) };
        // The picker is built only when more than one issuer is available; otherwise _issuerBox is
        // never added to the form and stays empty.
        if (_issuerPickShown)
        {
            var pick = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 18, 0) };
            pick.Controls.Add(new Label { Text = "발행 사업자:", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 6, 0, 0) });
            _issuerBox.Items.AddRange(_issuers.Select(p => (object)p.DisplayName).ToArray());
            // FindIndex returns -1 when the key is missing, and Math.Max turns that into the first
            // entry instead of no selection.
            _issuerBox.SelectedIndex = Math.Max(0, _issuers.FindIndex(p => p.Key == _issuerKey));
            // Fires only after the initial SelectedIndex is set above, so construction does not
            // trigger a status probe.
            _issuerBox.SelectedIndexChanged += async (_, _) => await IssuerChangedAsync();
            pick.Controls.Add(_issuerBox);
            options.Controls.Add(pick);
        }
        options.Controls.Add(new Label { Text = "작성일자:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        options.Controls.Add(_writeDate);
        var vat = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(18, 0, 0, 0) };
        vat.Controls.Add(new Label { Text = "과세 품목 금액은:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        vat.Controls.AddRange(new Control[] { _vatIn, _vatOut });
        var purpose = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(18, 0, 0, 0) };
        purpose.Controls.AddRange(new Control[] { _claim, _receipt });
        options.Controls.AddRange(new Control[] { vat, purpose });
        body.Controls.Add(options, 0, 1);

        _docs.Columns.Add("Kind", "문서");
        _docs.Columns.Add("Date", "작성일자");
        _docs.Columns.Add("Count", "품목 행");
        _docs.Columns.Add("Supply", "공급가액");
        _docs.Columns.Add("Tax", "세액");
        _docs.Columns.Add("Total", "합계");
        UiHelpers.RightAlign(_docs, "Count", "Supply", "Tax", "Total");
        // Rows must stay in plan order because ShowItems uses the current row index directly as an
        // index into _plan.Docs.
        foreach (DataGridViewColumn column in _docs.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        _docs.SelectionChanged += (_, _) => ShowItems();
        body.Controls.Add(_docs, 0, 2);

        foreach (var column in new[]
        {
            ("Name", "품목"), ("Spec", "규격"), ("Unit", "단위"), ("Qty", "수량"),
            ("Price", "단가"), ("Supply", "공급가액"), ("Tax", "세액"),
        })
        {
            _items.Columns.Add(column.Item1, column.Item2);
        }
        UiHelpers.RightAlign(_items, "Qty", "Price", "Supply", "Tax");
        body.Controls.Add(_items, 0, 3);

        // 점검·지연발행 안내는 창 밖이 아니라 스크롤 본문 안(본문 맨 밑으로 스크롤하면 보인다).
        var warnings = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = Padding.Empty, Dock = DockStyle.Fill,
        };
        warnings.Controls.Add(_dupBanner);
        warnings.Controls.Add(_checks);
        body.Controls.Add(warnings, 0, 4);
        body.Controls.Add(_late, 0, 5);

        // 버튼줄은 스크롤되지 않는다 — 창을 줄이면 본문만 스크롤된다
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Margin = new Padding(12, 4, 12, 10),
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => Close();
        _issueButton.Click += async (_, _) => await IssueAsync();
        _recordButton.Click += (_, _) => RecordOnly();
        // Hidden until Rebuild finds that setup or consent is still missing.
        _setup.Visible = false;
        _setup.Click += async (_, _) =>
        {
            var self = Issuer;        // 설정 중 서브를 바꿔도 이 창이 본 사업자를 보낸다
            using (var dlg = new TaxInvoiceOnboardingDialog(_db, self.IsMain ? null : self)) dlg.ShowDialog(this);
            _pb = await TaxInvoiceIssuer.StatusAsync(_db, Issuer);
            // Reprobes Issuer as it is after the setup dialog, which may differ from self if the
            // picker changed meanwhile.
            if (!IsDisposed) Rebuild();     // Dispose된 창은 건드리지 않는다
        };
        _fixBuyer.Visible = _fixOwn.Visible = false;    // 점검표에 빈칸이 생기면 그때 보여 준다
        _fixBuyer.Click += (_, _) => FixBuyer();
        _fixOwn.Click += (_, _) => FixOwn();
        buttons.Controls.AddRange(new Control[]
        {
            cancel, _issueButton, _recordButton, _setup, _fixBuyer, _fixOwn, _why,
        });
        page.Controls.Add(buttons, 0, 1);

        DialogFit.Apply(this);

        // Handlers are attached after layout, so construction does not rebuild; the first Rebuild
        // runs on Shown.
        _writeDate.ValueChanged += (_, _) => Rebuild();
        // One handler covers both VAT radios, because switching the pair always toggles
        // _vatIn.Checked.
        _vatIn.CheckedChanged += (_, _) => Rebuild();
        _late.Changed += UpdateButtons;
        _late.MakeLetterRequested += () =>
        {
            // Only the first planned document is used for the delay letter, and nothing happens
            // when the plan is empty.
            if (_plan.Docs.Count > 0) LateNoticePanel.OpenLetter(
                this, _db, _plan.Docs[0], _buyer, Purpose, _late.ReasonText, Issuer.Key);
        };
        Shown += async (_, _) =>
        {
            // Runs once with the placeholder status so the grids and checks appear before the
            // network probe finishes.
            Rebuild();
            _pb = await TaxInvoiceIssuer.StatusAsync(_db, Issuer);
            if (!IsDisposed) Rebuild();
            // 거래처 상태 — 발행 전에 폐업·휴업을 보여 준다.
            if (_pb.Allowed && TaxInvoiceRules.IsValidBizNo(_buyer.BusinessNumber))
            {
                try
                {
                    var statuses = await BizCheckClient.StatusAsync(_db, [_buyer.BusinessNumber]);
                    _buyerStatus = statuses.FirstOrDefault();
                }
                catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                    or TaskCanceledException or System.Text.Json.JsonException) { _buyerStatus = null; }
                if (!IsDisposed) Rebuild();
            }
        };
    }

    /// <summary>
    /// Test hooks such as this one set state directly and then call Rebuild, so the checks and
    /// buttons are computed exactly as they would be after a real probe.
    /// </summary>
    internal void SetStatusForTest(TaxInvoiceIssuer.PbStatus s)
    {
        _pb = s;
        Rebuild();
    }

    internal TaxInvoiceRules.Plan PlanForTest => _plan;

    internal bool IssueEnabledForTest => _issueButton.Enabled;

    internal bool RecordEnabledForTest => _recordButton.Enabled;

    internal string ChecksTextForTest => _checks.Text;

    internal IReadOnlyCollection<long> ReplacingForTest => _replacing;

    internal string DupBannerForTest => _dupBanner.Visible ? _dupBanner.Text : "";

    internal (Color Record, Color Issue, string Why) LookForTest => (_recordButton.BackColor, _issueButton.BackColor, _why.Text);

    internal void SetVatIncludedForTest(bool included) => (included ? _vatIn : _vatOut).Checked = true;

    internal void SetWriteDateForTest(DateTime d) => _writeDate.Value = d;

    /// <summary>지연발행 동의 체크를 코드로 켠다 — 버튼을 누르는 단위 검사에서 쓴다(실제 화면에서는 직접 체크한다).</summary>
    internal void AcceptLateForTest() => _late.FillForTest(0, "시험", true, true, false);

    internal void SetBuyerStatusForTest(BizStatus s)
    {
        _buyerStatus = s;
        Rebuild();
    }

    internal bool SetupVisibleForTest => _setupWanted;

    internal LateNoticePanel LateForTest => _late;

    internal bool IssuerPickVisibleForTest => _issuerPickShown;

    internal string IssuerKeyForTest => _issuerKey;

    internal void SelectIssuerForTest(string key) =>
        _issuerBox.SelectedIndex = _issuers.FindIndex(p => p.Key == key);

    internal Dictionary<string, object> PayloadForTest(int doc, string mgtKey) =>
        BuildPayload(_plan.Docs[doc], mgtKey, []);

    internal void FitForTest(Rectangle area) => DialogFit.Apply(this, area);

    /// <summary>창에 딸린 검사 — 발행·기록 버튼이 창 안에 보이고, 좁아지면 스크롤한다.</summary>
    internal bool ButtonsVisibleForTest => DialogFit.FullyInside(_issueButton, this) && DialogFit.FullyInside(_recordButton, this);

    internal bool BodyScrollsForTest => _body.Scrolls;

    internal bool LateReachableForTest => DialogFit.FullyInside(_late, _body.Content);

    async Task IssuerChangedAsync()
    {
        int i = _issuerBox.SelectedIndex;
        // Ignores out-of-range selections and reselecting the current issuer, so no probe or
        // rebuild runs in those cases.
        if (i < 0 || i >= _issuers.Count || _issuers[i].Key == _issuerKey) return;   // 바뀐 때만
        _issuerKey = _issuers[i].Key;
        _issuerCache = null;
        var asked = _issuerKey;                 // 확인 왕복 동안 사업자를 또 바꿔도 마지막 것만 채택
        _late.UseIssuer(Issuer);
        // Resets to the placeholder so the issue button reflects the new issuer's unknown status
        // while the probe is pending.
        _pb = new TaxInvoiceIssuer.PbStatus(false, false, false, "서버 확인 중…", 0, 0, 220, null, false, "", "", "", 50, null, false);
        Rebuild();
        var probe = await TaxInvoiceIssuer.StatusAsync(_db, Issuer);
        // A slower probe for an issuer that was already replaced is discarded, so only the latest
        // selection's status is stored.
        if (IsDisposed || asked != _issuerKey) return;   // Dispose 뒤엔 만지지 않는다
        _pb = probe;
        Rebuild();
    }

    /// <summary>
    /// Reads the issuer once so the company name in the email subject and the issuer passed to the
    /// payload are the same profile.
    /// </summary>
    Dictionary<string, object> BuildPayload(TaxInvoiceRules.Doc d, string mgtKey, string[] remarks)
    {
        var i = Issuer;     // 발행할 사업자
        return TaxInvoiceIssuer.Payload(_db, d, _buyer, Purpose, mgtKey, 0, "",
            _late.Payload(), remarks, _late.EmailSubject(d.WriteDate, i.CorpName), i);
    }

    void Rebuild()
    {
        _issuerCache = null;                     // 같은 창에서 목록을 다시 그리면 달라졌을 수 있다
        // Ids of these transactions that already have invoices; the plan builder and the duplicate
        // banner both read this same set.
        var invoiced = _db.GetInvoicedTransactionIds(_txs.Select(t => t.Id), _replacing);
        _plan = TaxInvoiceRules.BuildMonthly(_txs, _db.GetProduct, _vatIn.Checked,
            _writeDate.Value.Date, DateTime.Today, invoiced, _db.GetLineVats);
        _docs.Rows.Clear();
        foreach (var d in _plan.Docs)
        {
            _docs.Rows.Add(d.KindName, d.WriteDate.ToString("yyyy-MM-dd"), d.Items.Count,
                UiHelpers.Money(d.Supply), UiHelpers.Money(d.Tax), UiHelpers.Money(d.Total));
        }
        ShowItems();

        var lines = new List<string>();
        // Each duplicate is shown as month-day. With six duplicates, the banner shows a count of
        // 6, lists the first four, and adds an ellipsis.
        var dupDates = _txs.Where(t => invoiced.Contains(t.Id)).Select(t => t.Date.ToString("MM-dd")).ToList();
        _dupBanner.Visible = dupDates.Count > 0;
        _dupBanner.Text = dupDates.Count == 0 ? "" :
            $"⛔ 중복 발행 — 이미 세금계산서를 발행한 거래가 {dupDates.Count}건 들어 있습니다({string.Join(", ", dupDates.Take(4))}{(dupDates.Count > 4 ? "…" : "")}).\n"
            + "같은 거래는 두 번 발행할 수 없어 [전자발행]이 꺼져 있습니다(프로그램 고장이 아닙니다).\n"
            + "다시 발행하려면: 매출원장에서 그 거래를 오른쪽 클릭 → [세금계산서 발행 이력 풀기] 후 다시 선택하세요.";
        // While the banner is visible, plan errors that start with the "already invoiced" text are
        // dropped so the same problem is not listed twice.
        foreach (var error in _plan.Errors.Where(e => dupDates.Count == 0 || !e.StartsWith("이미 세금계산서", StringComparison.Ordinal))) lines.Add("✖ " + error);

        var issuer = Issuer;        // 발행 사업자
        if (!TaxInvoiceRules.IsValidBizNo(issuer.BizNo))
            lines.Add(issuer.IsMain
                ? "✖ 우리 사업자번호가 비었거나 틀립니다 — 환경설정 > 사업자 정보를 확인해 주세요."
                : "✖ 발행 사업자의 사업자번호가 비었거나 틀립니다 — [🏢 서브 사업자]에서 확인해 주세요.");
        if (issuer.CorpName.Length == 0 || issuer.CeoName.Length == 0)
            lines.Add(issuer.IsMain
                ? "✖ 우리 상호·대표자가 비었습니다 — 환경설정 > 사업자 정보를 채워 주세요."
                : "✖ 발행 사업자의 상호·대표자가 비었습니다 — [🏢 서브 사업자]에서 고쳐 주세요.");
        // A removed sub-issuer gets only the removal line. The server-status messages apply only
        // to sub-issuers that are still registered but not usable.
        if (issuer is { IsMain: false, Removed: true })
            lines.Add("✖ " + issuer.ShortName + ": 뺀 서브 사업자입니다 — [🏢 서브 사업자]에서 다시 등록해야 이 사업자로 발행할 수 있습니다.");
        else if (!issuer.IsMain && !issuer.Usable)
            lines.Add(issuer.ServerStatus switch
            {
                "pending" => $"⏳ {issuer.ShortName}: 판매처 확인 대기 — 판매처가 확인하면 쓸 수 있습니다(보통 하루 안). 그 전에는 장부에만 기록할 수 있습니다.",
                "blocked" => "✖ " + issuer.ShortName + ": 사용 막힘 — 판매처에 문의해 주세요(장부 기록은 됩니다).",
                _ => "ℹ " + issuer.ShortName + ": 서버 등록 전 — [🏢 서브 사업자] 창을 열면 다시 등록합니다.",
            });
        if (!TaxInvoiceRules.IsValidBizNo(_buyer.BusinessNumber))
            lines.Add("✖ 거래처 사업자번호가 비었거나 틀립니다 — 거래처 관리에서 고쳐 주세요(사업자가 아닌 곳은 세금계산서 대상이 아닙니다).");
        var buyerGaps = BuyerGaps(_buyer);
        // An empty representative is listed separately as an error (✖), while BuyerGaps entries
        // are only warnings (⚠), because HasBlocking also checks the representative.
        if (_buyer.Representative.Trim().Length == 0)
            lines.Add("✖ 거래처 대표자가 비었습니다 — 세금계산서 필수 칸입니다. [✏ 거래처 정보 수정]으로 채워 주세요.");
        if (buyerGaps.Count > 0)
            lines.Add("⚠ 거래처 " + IGa(string.Join("·", buyerGaps)) + " 비어 있습니다 — 세금계산서에 빈칸으로 찍히고"
                + (buyerGaps.Contains("이메일") ? ", 거래처가 메일로 받지 못합니다(홈택스에서는 조회됨)" : "") + ". [✏ 거래처 정보 수정]");
        var issuerGaps = IssuerGaps(issuer);
        if (issuerGaps.Count > 0)
            lines.Add("⚠ 우리 " + IGa(string.Join("·", issuerGaps)) + " 비어 있습니다 — "
                + (issuerGaps.Contains("이메일") ? "받는 쪽 메일에 보낸 사람 메일이 빠지고, " : "")
                + "세금계산서 공급자 칸이 빈칸으로 찍힙니다. "
                + (issuer.IsMain ? "[🏢 우리 사업자 정보]" : "[🏢 서브 사업자]에서 고쳐 주세요"));
        // The fix-buyer button appears for warning gaps and for the blocking missing
        // representative, but not for an invalid business number.
        _fixBuyer.Visible = buyerGaps.Count > 0 || _buyer.Representative.Trim().Length == 0;
        // Shown only when the main company is the issuer; sub-issuer gaps point the user to the
        // sub-issuer screen in the message text instead.
        _fixOwn.Visible = issuerGaps.Count > 0 && issuer.IsMain;   // 서브 발행에선 [🏢 서브 사업자] 안내가 맞다
        // 과세·면세 문서별 발급기한
        foreach (var d in _plan.Docs.DistinctBy(d => d.Taxable))
        {
            var deadline = TaxInvoiceRules.Assess(_db, issuer, d.WriteDate, DateTime.Today, d.Taxable);
            lines.Add((deadline.Level switch
            {
                TaxInvoiceRules.DeadlineLevel.Ok => "✔ ",
                TaxInvoiceRules.DeadlineLevel.Soon => "⚠ ",
                _ => "✖ ",
            })
                + (_plan.Docs.Count > 1 ? d.Taxable ? "[세금계산서] " : "[계산서] " : "") + deadline.Message);
        }
        // 발행 사업자 기준으로 지연발행 블록을 다시 판단한다
        _late.UseIssuer(issuer);
        // Must run before UpdateButtons at the end, because the issue button reads the panel's
        // Ready flag that this evaluation sets.
        _late.Evaluate(_db, _plan.Docs.Select(d => (d.WriteDate, d.Taxable, d.Supply)), DateTime.Today, false);
        // Plan warnings that contain the monthly-total tax-law phrase are marked ⚠; all other
        // warnings are informational (ℹ).
        lines.AddRange(_plan.Warnings.Select(w => (w.Contains("세법은 월합계", StringComparison.Ordinal) ? "⚠ " : "ℹ ") + w));
        if (BuyerIssue() is { } buyerWarn) lines.Add(buyerWarn);
        if (OwnTaxTypeIssue() is { } ownWarn) lines.Add(ownWarn);
        lines.Add((_pb.Ready ? "✔ " : "ℹ ") + _pb.Message);
        // Stored separately from the button's Visible property so tests can read the wanted state
        // even when the form is not displayed.
        _setupWanted = _pb.NeedsSetup || _pb.ConsentMissing;
        _setup.Visible = _setupWanted;
        _checks.Text = string.Join("\n", lines);
        // Runs last because HasBlocking depends on the plan, the issuer cache and the late panel,
        // all of which were refreshed above.
        UpdateButtons();
    }

    /// <summary>
    /// 거래처 사업자상태(폐업·휴업)로 낼 경고. 폐업 전 공급분이면 발행은 가능, 폐업 후 공급분은 차단.
    /// </summary>
    string? BuyerIssue()
    {
        // No warning is shown before a status has arrived or when there is nothing to issue.
        if (_buyerStatus is null || _plan.Docs.Count == 0) return null;
        if (!_buyerStatus.Registered)
            return "⚠ 거래처 사업자번호가 국세청에 등록돼 있지 않습니다 — 번호를 다시 확인해 주세요.";
        if (_buyerStatus.StateCode == "03")
        {
            // Writing before or on the closure date only warns. Any document dated after it makes
            // ClosedBeforeWrite true, which returns the blocking line and also blocks through
            // HasBlocking.
            if (!ClosedBeforeWrite)
                return "⚠ 거래처가 폐업했습니다(" + FormatDate(_buyerStatus.ClosedDate)
                    + ") — 폐업 전 공급분이면 발행할 수 있지만, 폐업한 거래처에는 나중에 수정발행이 안 됩니다.";
            return "✖ 거래처가 폐업했습니다(" + FormatDate(_buyerStatus.ClosedDate)
                + ") — 폐업일 뒤 공급분은 사업자 세금계산서로 발행할 수 없습니다(세무사 확인).";
        }
        if (_buyerStatus.StateCode == "02")
            return "⚠ 거래처가 휴업 중으로 조회됩니다 — 거래 사실을 확인해 주세요.";
        return null;
    }

    bool ClosedBeforeWrite =>
        _buyerStatus is { StateCode: "03" } b
        && DateTime.TryParseExact(b.ClosedDate, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var closed)
        && _plan.Docs.Any(d => d.WriteDate.Date > closed.Date);

    static string FormatDate(string yyyymmdd) =>
        yyyymmdd.Length == 8 ? $"폐업일 {yyyymmdd[..4]}-{yyyymmdd[4..6]}-{yyyymmdd[6..]}" : "폐업일 미상";

    /// <summary>
    /// 발행하려는 문서 종류(과세/면세)가 발행 사업자의 과세 구분과 맞는지 미리 보여 준다.
    /// </summary>
    string? OwnTaxTypeIssue() => TaxInvoiceIssuer.OwnTaxTypeIssue(
        Issuer, _plan.Docs.Any(d => d.Taxable));

    /// <summary>
    /// Shared by both buttons and by RecordOnly's guard. Deadline and service readiness are not
    /// part of it; UpdateButtons applies those only to the issue button.
    /// </summary>
    bool HasBlocking =>
        _plan.Errors.Count > 0 || _plan.Docs.Count == 0 || ClosedBeforeWrite
        || OwnTaxTypeIssue() is not null
        || !TaxInvoiceRules.IsValidBizNo(_buyer.BusinessNumber)
        || IssuerBlocking || _buyer.Representative.Trim().Length == 0;

    /// <summary>받침 있는 낱말은 "이". '이/가' 같은 표기 없이 한 글자로 짓는다.</summary>
    internal static string IGa(string word)
    {
        var last = word.Length > 0 ? word[^1] : ' ';
        // Hangul syllables run from 가 to 힣 in blocks of 28, and a remainder of 0 means no final
        // consonant. For example, "주소" ends in 소 and takes "가", while "이메일" ends in 일 and takes
        // "이". An empty word or a non-Hangul last character takes "가".
        bool batchim = last >= '가' && last <= '힣' && (last - '가') % 28 != 0;
        return word + (batchim ? "이" : "가");
    }

    /// <summary>세금계산서 칸이 비어 있으면 그 이름들 — 비우면 빈칸으로 찍힌다.</summary>
    internal static List<string> BuyerGaps(Partner p)
    {
        var gaps = new List<string>();
        // The address counts as present if either the main part or the detail part has text.
        if ((p.Address + p.AddressDetail).Trim().Length == 0) gaps.Add("주소");
        if (p.BusinessType.Trim().Length == 0) gaps.Add("업태");
        if (p.BusinessItem.Trim().Length == 0) gaps.Add("종목");
        // Either email field is enough; Email2 may be null.
        if (p.Email.Trim().Length == 0 && (p.Email2 ?? "").Trim().Length == 0) gaps.Add("이메일");
        return gaps;
    }

    internal static List<string> IssuerGaps(IssuerProfile i)
    {
        var gaps = new List<string>();
        if (i.Addr.Trim().Length == 0) gaps.Add("주소");
        if (i.BizType.Trim().Length == 0) gaps.Add("업태");
        if (i.BizClass.Trim().Length == 0) gaps.Add("종목");
        if (i.Email.Trim().Length == 0) gaps.Add("이메일");
        return gaps;
    }

    void ShowHead()
    {
        // Guards the call made from the constructor before the header label exists.
        if (_head is null) return;
        // With no transactions, both ends of the range show today's date.
        var minDate = _txs.Count > 0 ? _txs.Min(t => t.Date) : DateTime.Today;
        var b = _buyer;
        _head.Text = $"{b.Name}  ·  사업자번호 {b.BusinessNumber}  ·  이메일 {(b.Email.Length > 0 ? b.Email : "(없음)")}{((b.Email2 ?? "").Trim().Length > 0 ? ", " + b.Email2!.Trim() : "")}  ·  거래 {_txs.Count}건 ({minDate:yyyy-MM-dd} ~ {(_txs.Count > 0 ? _txs.Max(t => t.Date) : minDate):yyyy-MM-dd})";
    }

    /// <summary>테스트에서 편집 창 대신 값을 돌려주는 자리 — 표시 단위 시험이 모달을 열지 않게 한다.</summary>
    internal static Func<Partner, Partner?>? EditBuyerForTest;

    void FixBuyer()
    {
        Partner? edited;
        if (EditBuyerForTest is { } f) edited = f(_buyer);
        else
        {
            using var form = new PartnerEditForm(_buyer.Kind, _buyer, _db);
            edited = form.ShowDialog(this) == DialogResult.OK ? form.Value : null;
        }
        // A cancelled edit returns before saving, so nothing is written and the form is not
        // rebuilt.
        if (edited is null) return;
        // The original Id is forced so the edit updates this buyer instead of creating or
        // overwriting another record.
        _db.SavePartner(edited with { Id = _buyer.Id });
        // Falls back to the edited value if the re-read finds nothing, so _buyer never becomes
        // null.
        _buyer = _db.GetPartner(_buyer.Id) ?? edited;
        ShowHead();
        Rebuild();
    }

    void FixOwn()
    {
        if (CompanyInfoDialog.Edit(this, _db))
        {
            _issuerCache = null;     // 사업자를 고쳤으니 다시 읽는다(이 창은 본사가 주인일 때만 보인다)
            Rebuild();                 // 사업자번호가 채워지면 발행 가능으로 바뀐다
        }
    }

    internal void FixBuyerForTest() => FixBuyer();

    internal bool FixBuyerVisibleForTest => _fixBuyer.Visible;

    internal bool FixOwnVisibleForTest => _fixOwn.Visible;

    bool IssuerBlocking
    {
        get
        {
            var i = Issuer;
            return !TaxInvoiceRules.IsValidBizNo(i.BizNo) || i.CorpName.Length == 0
                || i.CeoName.Length == 0 || i is { IsMain: false, Removed: true };
        }
    }

    /// <summary>
    /// 두 버튼이 어떻게 보이는지 한곳에서 정한다. 발행은 팝빌이 준비됐고 지연발행 확인이
    /// 끝났을 때만 켜진다 — 그 전엔 회색이라 [장부에만 기록]으로 유도한다.
    /// </summary>
    void UpdateButtons()
    {
        bool lateBlocked = !_late.Ready;        // 기한 지남 — 사유·발행 동의가 남았다
        // Record-only is also disabled whenever this dialog replaces earlier invoices, so a
        // replacement can only go through electronic issuing.
        _recordButton.Enabled = !HasBlocking && _replacing.Count == 0;
        _issueButton.Enabled = !HasBlocking && _pb.Ready && !lateBlocked;
        PaintState(_recordButton, UiTheme.AccentSoft, UiTheme.AccentDark);
        PaintState(_issueButton, UiTheme.Accent, Color.White);
        // Only the first unmet condition is explained, in this order: blocking errors, service not
        // ready (setup-specific text when setup is needed), then late-issue confirmation.
        _why.Text = HasBlocking ? "✖ 표시 항목을 수정하면 버튼이 활성화됩니다."
            : !_pb.Ready
                ? _pb.NeedsSetup ? "처음 설정(팝빌 가입·인증서)이 남았습니다 — [🧭 처음 설정 안내]를 눌러 주세요."
                    : "전자발행은 아직 쓸 수 없어 '장부에만 기록'만 됩니다 — 아래 ℹ 안내 참고."
            : lateBlocked
                ? "발급기한이 지났습니다 — 빨간 칸에서 사유를 고르고 '알고 발행합니다'를 체크해야 전자발행이 켜집니다."
            : "";
    }

    static void PaintState(Button b, Color on, Color onText)
    {
        // Disabled buttons get the same gray whatever colors were passed, so both buttons look
        // identical when off.
        b.BackColor = b.Enabled ? on : Color.FromArgb(229, 231, 235);
        b.ForeColor = b.Enabled ? onText : Color.FromArgb(156, 163, 175);
    }

    void ShowItems()
    {
        _items.Rows.Clear();
        // With no current row, the first document is shown; an index past the plan, including an
        // empty plan, leaves the item grid empty.
        int i = _docs.CurrentRow?.Index ?? 0;
        if (i < 0 || i >= _plan.Docs.Count) return;
        foreach (var it in _plan.Docs[i].Items)
        {
            // Quantities show thousands separators and up to two decimals, and trailing zero
            // decimals are dropped.
            _items.Rows.Add(it.Name, it.Spec, it.Unit, it.Qty.ToString("#,0.##"),
                UiHelpers.Money(it.Price), UiHelpers.Money(it.Supply), UiHelpers.Money(it.Tax));
        }
    }

    string Purpose => _receipt.Checked ? "영수" : "청구";

    void SaveVatChoice() => _db.SaveSetting($"taxinv.vat_included.{_buyer.Id}", _vatIn.Checked ? "1" : "0");

    void RecordOnly()
    {
        // Guard repeated here because this method is also reachable from code, not only through
        // the enabled button.
        if (HasBlocking) return;
        SaveVatChoice();
        foreach (var d in _plan.Docs)
        {
            // Every document gets the same memo with the first and last transaction month-day and
            // the transaction count, plus the current issuer's key.
            TaxInvoiceIssuer.Record(_db, d, _buyer, Purpose, "작성",
                $"월합계 {_txs.Min(t => t.Date):MM.dd}~{_txs.Max(t => t.Date):MM.dd} · 거래 {_txs.Count}건 (장부 기록)", Issuer.Key);
            RecordedCount++;
        }
        MessageBox.Show(this,
            $"세금계산서 목록(임시보관함)에 {_plan.Docs.Count}장 기록했습니다.\n"
            + "전자발행은 하지 않았습니다 — 국세청에는 전송되지 않습니다.", "장부에 기록",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // OK tells the caller that RecordedCount holds the number of documents written.
        DialogResult = DialogResult.OK;
        Close();
    }

    bool MixedMonths =>
        _txs.Select(t => (t.Date.Year, t.Date.Month)).Distinct().Count() > 1;

    internal string ConfirmText()
    {
        var docLines = string.Join("\n", _plan.Docs.Select(d =>
            $"   · {d.KindName}  작성일자 {d.WriteDate:yyyy-MM-dd}  합계 {UiHelpers.Money(d.Total)}원 (공급가액 {UiHelpers.Money(d.Supply)} · 세액 {UiHelpers.Money(d.Tax)})"));
        // 발행 주체가 서브면 그 사업자를 밝힌다
        var issuerName = Issuer.IsMain ? "" : "발행 사업자: " + Issuer.DisplayName + "\n";
        var gaps = BuyerGaps(_buyer);
        var own = IssuerGaps(Issuer);
        var gapNote = (gaps.Count > 0 ? "⚠ 거래처 " + string.Join("·", gaps) + " 빈칸\n" : "")
            + (own.Count > 0 ? "⚠ 우리 " + string.Join("·", own) + " 빈칸\n" : "");
        // Lines are added only when they apply: the test-server prefix, the issuer name, the gap
        // notes and the mixed-month warning. Months are listed by month number in ascending order,
        // for example "3월·4월".
        return "아래 문서를 " + (_pb.Test ? "[팝빌 테스트 서버로] " : "") + "실제로 발행합니다.\n\n"
            + issuerName
            + $"받는 곳: {_buyer.Name} ({_buyer.BusinessNumber})\n{docLines}\n\n"
            + (gapNote.Length > 0 ? gapNote + "   (빈칸 그대로 세금계산서에 찍힙니다 — 고치려면 [아니요] 후 수정 단추)\n\n" : "")
            + (MixedMonths ? "⚠ " + string.Join("·", _txs.Select(t => t.Date.Month).Distinct().OrderBy(m => m).Select(m => $"{m}월")) + " 거래를 한 장으로 묶어 발행합니다 — 앞 달 거래는 공급한 달과 작성일자가 달라 가산세가 붙을 수 있습니다(회계사무실 확인).\n\n" : "")
            + "· " + TaxInvoiceCopyDialog.NtsSendLine(_pb.Test)
            + "\n· 국세청 전송 전에는 '발행취소'가 되지만, 전송 뒤에는 고칠 때 수정세금계산서(반품·매출취소 등)를 따로 발행해야 합니다.\n"
            + "· 이번 달 기본 제공 건수에서 1장씩, 다 쓰면 포인트에서 차감됩니다.\n"
            + "· 팝빌(㈜링크허브) 서비스로 발행·전송됩니다 — 요금·약관은 [연동 가입·인증서] 창에서 볼 수 있습니다.\n\n"
            + "발행할까요?";
    }
}
