namespace JalvaTec;

/// <summary>세금계산서 — 매출·매입 문서를 보기(임시보관함·전자발행·장부 기록·국세청 확인·종이·홈택스·거래처별)로 나눠 보고,
/// 작성·전자발행·수정발행·월말 일괄·인쇄·전송상태 확인·발행취소를 하는 화면</summary>
internal sealed class TaxInvoicePage : UserControl
{
    private readonly AppDb _db;
    private readonly Action<string>? _openPage;
    private readonly ComboBox _direction = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly ComboBox _view = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly PeriodPicker _period = new();
    private readonly TextBox _search = new() { Width = 160, PlaceholderText = "거래처·사업자번호 찾기" };
    private readonly DataGridView _grid = UiHelpers.Grid("TaxInvoice");
    private readonly Label _detail = new StandardIconLabel { Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(8, 6, 8, 6), BackColor = Color.White };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.SummaryFont };
    private readonly DataGridView _partners = UiHelpers.Grid("TaxInvoicePartners");
    private readonly TextBox _partnerFind = new() { Dock = DockStyle.Top, PlaceholderText = "거래처 찾기(이름·초성·번호)" };
    private readonly CheckBox _bothSides = new() { Dock = DockStyle.Top, Text = "매출·매입 모두", AutoSize = true };
    private List<TaxPartnerIndex.Entry> _entries = new();
    private string _partnerKey = "";
    private List<TaxInvoiceRecord> _rows = new();
    private Func<TaxInvoiceRecord, Partner?> _cards = _ => null;

    private static readonly (string View, string Text)[] Views =
    {
        (TaxInvoiceNav.ViewAll, "전체"), (TaxInvoiceNav.ViewDraft, "📝 임시보관함"), (TaxInvoiceNav.ViewElec, "⚡ 전자발행"),
        (TaxInvoiceNav.ViewNts, "국세청 전송 확인 필요"), (TaxInvoiceNav.ViewBook, "📒 장부에만 기록"),
        (TaxInvoiceNav.ViewPaper, "🖨 종이 발급"), (TaxInvoiceNav.ViewHometax, "🏛 홈택스 자료"),
    };

    /// <summary>이 프로그램에서 팝빌로 전자발행한 문서(문서번호가 있는 것).</summary>
    public static bool IsElectronic(TaxInvoiceRecord r) => r.MgtKey.Trim().Length > 0;

    internal DataGridView GridForTest => _grid;
    internal string DetailForTest => _detail.Text;

    public TaxInvoicePage(AppDb db, Action<string>? openPage = null)
    {
        _db = db;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(layout);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🧾 세금계산서",
            "매출·매입 세금계산서와 계산서를 모아 봅니다. 작성(더블클릭 수정)·전자발행·수정발행·인쇄를 여기서 합니다."));
        var add = UiHelpers.ToolbarPrimaryButton("+ 작성");
        add.Click += (_, _) => Edit(null);
        var issue = UiHelpers.ToolbarButton("⚡ 전자발행");
        issue.Click += (_, _) => IssueSelected();
        var copy = UiHelpers.ToolbarButton("복사 발행");
        copy.Click += (_, _) => CopySelected();
        var modify = UiHelpers.ToolbarButton("수정발행");
        modify.Click += (_, _) => ModifySelected();
        var batch = UiHelpers.ToolbarButton("📅 월말 일괄");
        batch.Click += (_, _) => { using var d = new TaxInvoiceBatchDialog(_db, _period.From, _period.To); d.ShowDialog(this); LoadRows(); };
        var states = UiHelpers.ToolbarButton("전송상태 확인");
        states.Click += async (_, _) => await CheckStatesAsync();
        var print = UiHelpers.ToolbarButton("🖨 인쇄");
        print.Click += (_, _) => PrintSelected();
        var more = UiHelpers.ToolbarMoreButton("taxinvoice.more",
            ("월별 합계", (Action)OpenMonthly),
            ("발행취소(국세청 전송 전)", () => _ = CancelSelectedAsync()),
            ("임시보관 문서 지우기", DeleteSelected),
            ("매달 같은 세금계산서 — 오늘 만들 것 만들기", RunRecurring),
            ("발행 방식(전자·종이)", () => { using var d = new IssueModeDialog(_db); d.ShowDialog(this); LoadRows(); }),
            ("연동 가입·인증서", () => { using var d = new TaxInvoiceOnboardingDialog(_db); d.ShowDialog(this); }),
            ("홈택스 자료 가져오기", () => _openPage?.Invoke("hometax_import")));
        _direction.Items.AddRange(new object[] { "매출", "매입" });
        _direction.SelectedIndex = 0;
        _view.Items.AddRange(Views.Select(v => (object)v.Text).ToArray());
        _view.SelectedIndex = 0;
        _direction.Margin = _view.Margin = _search.Margin = new Padding(0, 2, 6, 2);
        bar.Controls.AddRange(new Control[] { _direction, _view, _search, add, issue, copy, modify, batch, states, print, more });
        layout.Controls.Add(bar, 0, 0);
        layout.Controls.Add(_period, 0, 1);

        foreach (var (k, t) in new[]
        {
            ("Date", "작성일자"), ("Doc", "종류"), ("Partner", "거래처"), ("BizNo", "사업자번호"), ("Supply", "공급가액"),
            ("Tax", "세액"), ("Total", "합계"), ("Status", "상태"), ("Way", "발급"), ("Approval", "승인번호"), ("Memo", "비고"),
        })
            _grid.Columns.Add(k, t);
        UiHelpers.RightAlign(_grid, "Supply", "Tax", "Total");
        _grid.ReadOnly = true;
        _grid.MultiSelect = true;
        _grid.ContextMenuStrip = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        _grid.ContextMenuStrip.Items.Add("발행취소(국세청 전송 전)", null, (_, _) => _ = CancelSelectedAsync());
        GridLayoutKit.Apply(_grid, "TaxInvoice", required: new[] { "Date", "Partner", "Total" }, detail: new[] { "Approval", "Memo" });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Edit(Current); };
        _grid.SelectionChanged += (_, _) => ShowDetail();
        // 왼쪽: 거래처별 보기 — 고르면 그 거래처 문서만, 다시 누르면 풀린다.
        foreach (var (k, t) in new[] { ("Name", "거래처"), ("Count", "매출/매입"), ("Mark", "") }) _partners.Columns.Add(k, t);
        _partners.ReadOnly = true;
        _partners.MultiSelect = false;
        _partners.Dock = DockStyle.Fill;
        _partners.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0 || _partners.Rows[e.RowIndex].Tag is not TaxPartnerIndex.Entry en) return;
            _partnerKey = _partnerKey == en.Key ? "" : en.Key;
            LoadRows();
        };
        _partnerFind.TextChanged += (_, _) => FillPartners();
        _bothSides.CheckedChanged += (_, _) => { if (_partnerKey.Length > 0) LoadRows(); };
        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 260, FixedPanel = FixedPanel.Panel1 };
        split.Panel1.Controls.Add(_partners);
        split.Panel1.Controls.Add(_bothSides);
        split.Panel1.Controls.Add(_partnerFind);
        _grid.Dock = DockStyle.Fill;
        split.Panel2.Controls.Add(_grid);
        layout.Controls.Add(split, 0, 2);
        layout.Controls.Add(_detail, 0, 3);
        layout.Controls.Add(_summary, 0, 4);

        _direction.SelectedIndexChanged += (_, _) => LoadRows();
        _view.SelectedIndexChanged += (_, _) => LoadRows();
        _period.Changed += LoadRows;
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadRows(); } };
        LoadRows();
    }

    private bool Sales => _direction.SelectedIndex != 1;

    internal void LoadRows()
    {
        _cards = TaxInvoiceCopyRules.CardFinder(_db);
        var period = _db.GetTaxInvoices(_period.From, _period.To);
        _entries = TaxPartnerIndex.Build(period, _db.GetPartners(null, ""), _cards,
            biz => TaxPartnerIndex.MarkFromSaved(_db.GetSetting("bizcheck." + biz, "")), false);
        FillPartners();
        var pick = _partnerKey.Length > 0
            ? new TaxInvoiceNav.Pick(Sales, _bothSides.Checked ? TaxInvoiceNav.ViewPartnerAll : TaxInvoiceNav.ViewPartner, _partnerKey)
            : new TaxInvoiceNav.Pick(Sales, Views[Math.Max(0, _view.SelectedIndex)].View);
        var q = _search.Text.Trim();
        var digits = TaxInvoiceRules.Digits(q);
        _rows = period
            .Where(r => TaxInvoiceNav.Matches(r, pick))
            .Where(r => q.Length == 0 || r.PartnerName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                        || digits.Length >= 3 && TaxInvoiceRules.Digits(r.BusinessNumber).Contains(digits, StringComparison.Ordinal))
            .OrderByDescending(r => r.IssueDate).ThenByDescending(r => r.Id).ToList();
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            int i = _grid.Rows.Add(r.IssueDate.ToString("yyyy-MM-dd"), TaxInvoiceModifyRules.DocName(r),
                TaxInvoiceCopyRules.ShownName(r, _cards(r)), InputFormat.BusinessNumber(r.BusinessNumber),
                UiHelpers.Money(r.SupplyAmount), UiHelpers.Money(r.TaxAmount), UiHelpers.Money(r.SupplyAmount + r.TaxAmount),
                r.Status, PaperInvoice.WayText(r), r.ApprovalNo, r.Memo);
            _grid.Rows[i].Tag = r;
            if (r.Status == "취소") _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            else if (TaxInvoiceIssuer.IsOutstanding(r) || TaxInvoiceNav.NtsFailed(r)) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.DangerDark;
        }
        _grid.ResumeLayout();
        var live = _rows.Where(r => r.Status != "취소").ToList();
        _summary.Text = $"건수: {_rows.Count:#,0}   공급가액 {UiHelpers.Money(live.Sum(r => r.SupplyAmount))}원 · 세액 {UiHelpers.Money(live.Sum(r => r.TaxAmount))}원"
            + $" · 합계 {UiHelpers.Money(live.Sum(r => r.SupplyAmount + r.TaxAmount))}원"
            + (_rows.Count(TaxInvoiceNav.NeedsNtsCheck) is var n && n > 0 ? $"   · 국세청 전송 확인 필요 {n}건" : "");
        ShowDetail();
    }

    private void FillPartners()
    {
        _partners.Rows.Clear();
        foreach (var e in _entries.Where(e => TaxPartnerIndex.Matches(e, _partnerFind.Text)))
        {
            int i = _partners.Rows.Add(e.Name, $"{e.Sales}/{e.Purchase}", e.Mark);
            _partners.Rows[i].Tag = e;
            _partners.Rows[i].Cells["Name"].ToolTipText = (e.BizNo.Length > 0 ? e.BizNo + "\n" : "") + e.Detail;
            if (e.Key == _partnerKey) _partners.Rows[i].DefaultCellStyle.BackColor = UiTheme.AccentTint;
            if (e.Mark.Length > 0) _partners.Rows[i].Cells["Mark"].Style.ForeColor = UiTheme.DangerDark;
        }
    }

    private TaxInvoiceRecord? Current => _grid.CurrentRow?.Tag as TaxInvoiceRecord;

    private List<TaxInvoiceRecord> Selected => _grid.SelectedRows.Cast<DataGridViewRow>()
        .Select(r => r.Tag).OfType<TaxInvoiceRecord>().OrderBy(r => r.IssueDate).ToList();

    private void ShowDetail()
    {
        if (Current is not { } r) { _detail.Text = "문서를 고르면 상태와 다음 할 일이 여기에 보입니다."; _detail.ForeColor = UiTheme.TextMuted; return; }
        var (title, details, warn) = TaxInvoiceNav.Explain(r, _cards(r));
        _detail.Text = title + "\n" + string.Join("\n", details);
        _detail.ForeColor = warn ? UiTheme.DangerDark : UiTheme.TextPrimary;
    }

    private void Edit(TaxInvoiceRecord? record)
    {
        using var form = new TaxInvoiceEditForm(_db, record);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var saved = form.Value;
            var id = _db.SaveTaxInvoice(saved, true, form.PaperAssessment);
            saved = saved with { Id = id };
            if (form.RecordToLedger) RecordSale(saved);
            if (form.PaperIssued) { using var p = new TaxInvoicePrintForm(_db, saved, true); p.ShowDialog(this); }
            if (form.IssueAfterSave) Issue([saved]);
        }
        catch (Exception ex) when (ex is InvalidOperationException or LedgerClosedException or ReadOnlyModeException)
        {
            MessageBox.Show(this, ex.Message, "세금계산서", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        LoadRows();
    }

    /// <summary>세금계산서 내용으로 매출원장에 새 매출 전표를 만들고 서로 잇는다.</summary>
    private void RecordSale(TaxInvoiceRecord invoice)
    {
        var items = TaxInvoiceItems.Parse(invoice.ItemsJson);
        var lines = items.Select(i => new TransactionLine(0, "", i.Name, "", i.Spec, i.Unit, i.Qty, i.Price, i.Supply + i.Tax, "세금계산서")).ToList();
        var vats = items.Select(i => (LineVatRules.Result?)new LineVatRules.Result(
            i.Tax != 0 ? LineVatRules.Included : LineVatRules.Exempt, i.Supply, i.Tax)).ToList();
        var draft = new TransactionDraft(0, invoice.IssueDate, TransactionKind.Sale, invoice.PartnerId, invoice.PartnerName,
            "세금계산서 " + invoice.IssueDate.ToString("yyyy-MM-dd"), lines);
        _db.SaveTransactionWithLineVats(draft, vats, invoice, true);
    }

    private void IssueSelected()
    {
        var targets = Selected.Where(r => r.Status == "작성" && !IsElectronic(r)).ToList();
        if (targets.Count == 0)
        {
            MessageBox.Show(this, "임시보관함(작성) 문서를 골라 주세요 — 고른 문서를 그대로 전자발행합니다.", "전자발행");
            return;
        }
        Issue(targets);
    }

    /// <summary>지난 발행분을 새 세금계산서로 복사해 전자발행한다.</summary>
    private void CopySelected()
    {
        var targets = Selected.Where(r => r.Status != "작성").ToList();
        if (targets.Count == 0)
        {
            MessageBox.Show(this, "지난 발행분을 골라 주세요 — 고른 문서를 새 세금계산서로 복사해 전자발행합니다.", "복사 발행");
            return;
        }
        Issue(targets, false);
    }

    private void Issue(List<TaxInvoiceRecord> targets, bool inPlace = true)
    {
        using var dialog = new TaxInvoiceCopyDialog(_db, targets, inPlace && targets.Count == 1 ? targets[0].IssueDate : null, inPlace);
        if (dialog.ShowDialog(this) == DialogResult.OK) TaxInvoiceLedgerLink.OfferAfterIssue(this, _db, dialog.DoneIds);
        LoadRows();
    }

    private void ModifySelected()
    {
        if (Current is not { } r) return;
        if (!IsElectronic(r) || r.Status != "발행" || r.ApprovalNo.Trim().Length == 0)
        {
            MessageBox.Show(this, "수정세금계산서는 이 프로그램에서 전자발행해 승인번호를 받은 문서에서 만듭니다.", "수정발행");
            return;
        }
        var buyer = TaxInvoiceCopyRules.FindBuyer(_db, r);
        if (buyer is null)
        {
            MessageBox.Show(this, "거래처 카드에서 이 사업자번호를 찾지 못했습니다 — 거래처 관리에 등록해 주세요.", "수정발행");
            return;
        }
        using var dialog = new TaxInvoiceModifyDialog(_db, r, buyer);
        dialog.ShowDialog(this);
        LoadRows();
    }

    private void OpenMonthly()
    {
        using var dialog = new TaxInvoiceMonthlyDialog(_db.GetTaxInvoices(DateTime.Today.AddYears(-3), DateTime.Today.AddYears(1)), Sales);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Picked is not { } p) return;
        _direction.SelectedIndex = p.Sales ? 0 : 1;
        _search.Text = p.KeyName;
        LoadRows();
    }

    private void PrintSelected()
    {
        var picked = Selected;
        if (picked.Count == 0) return;
        if (picked.Count == 1) { using var form = new TaxInvoicePrintForm(_db, picked[0]); form.ShowDialog(this); return; }
        TaxInvoicePrintForm.PrintPages(this, _db, TaxInvoicePrintForm.Pages(picked, PaperPages.BothEach));
    }

    private void DeleteSelected()
    {
        var drafts = Selected.Where(r => r.Status == "작성" && !IsElectronic(r)).ToList();
        if (drafts.Count == 0) { MessageBox.Show(this, "임시보관함(작성) 문서만 지울 수 있습니다.", "지우기"); return; }
        if (MessageBox.Show(this, $"임시보관 문서 {drafts.Count}건을 지울까요?", "지우기", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            foreach (var r in drafts)
            {
                if (_db.GetTaxBatchDraftDeletion(r.Id) is { } batch)
                {
                    if (batch.Block.Length > 0) throw new InvalidOperationException(batch.Block);
                    _db.DeleteTaxBatchDrafts(r.Id, batch.InvoiceIds);
                }
                else _db.DeleteTaxInvoice(r.Id);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or LedgerClosedException or ReadOnlyModeException)
        { MessageBox.Show(this, ex.Message, "지우기"); }
        LoadRows();
    }

    /// <summary>고른 전자발행 문서를 팝빌에서 발행취소하고(국세청 전송 전만) 장부를 '취소'로 바꾼다.</summary>
    private async Task CancelSelectedAsync()
    {
        if (Current is not { } r || !IsElectronic(r) || r.Status != "발행" || TaxInvoiceNav.NtsDone(r))
        {
            MessageBox.Show(this, "국세청 전송 전인 전자발행 문서만 발행취소할 수 있습니다. 전송 뒤에는 수정발행을 하세요.", "발행취소");
            return;
        }
        if (MessageBox.Show(this, $"{r.PartnerName} {r.IssueDate:yyyy-MM-dd} 세금계산서를 발행취소할까요?", "발행취소", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            await TaxInvoiceIssuer.CancelAsync(_db, r.MgtKey, "발행취소");
            _db.SaveTaxInvoice(r with { Status = "취소", NtsState = "발행취소" });
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        { MessageBox.Show(this, TaxInvoiceIssuer.Friendly(ex.Message), "발행취소"); }
        if (!IsDisposed) LoadRows();
    }

    /// <summary>전자발행 문서의 팝빌 상태를 물어 장부에 반영한다 — 발행 확인 중인 문서는 접수·미접수를 확정한다.</summary>
    internal async Task CheckStatesAsync()
    {
        var targets = _db.GetTaxInvoices(DateTime.Today.AddYears(-2), DateTime.Today.AddDays(1))
            .Where(r => TaxInvoiceNav.NeedsNtsCheck(r)).ToList();
        if (targets.Count == 0) { UiHelpers.ShowToast(this, "확인할 전자발행 문서가 없습니다."); return; }
        try
        {
            var states = await TaxInvoiceIssuer.StatesAsync(_db, targets.Select(r => r.MgtKey).ToList(),
                targets.Where(TaxInvoiceIssuer.IsOutstanding).ToDictionary(r => r.MgtKey, r => r.IssueDate.ToString("yyyyMMdd")));
            int changed = 0;
            foreach (var r in targets)
            {
                if (!states.TryGetValue(r.MgtKey, out var st)) continue;
                if (TaxInvoiceIssuer.IsOutstanding(r)) { if (_db.ApplyTaxInvoiceIssueConfirmation(r, st)) changed++; continue; }
                var updated = r with
                {
                    NtsState = st.Text,
                    ApprovalNo = st.Nts.Trim().Length > 0 ? st.Nts.Trim() : r.ApprovalNo,
                    Status = st.Code / 100 == 6 ? "취소" : r.Status,
                };
                if (updated != r) { _db.SaveTaxInvoice(updated, false); changed++; }
            }
            UiHelpers.ShowToast(this, $"전송상태를 확인했습니다 — 바뀐 문서 {changed}건");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { MessageBox.Show(this, TaxInvoiceIssuer.Friendly(ex.Message), "전송상태 확인"); }
        if (!IsDisposed) LoadRows();
    }

    private void RunRecurring()
    {
        var made = RecurringTaxInvoices.RunDue(_db, DateTime.Today, true);
        var drafts = RecurringTaxInvoices.PendingDrafts(_db);
        MessageBox.Show(this, made.Count > 0
            ? $"매달 발급 규칙으로 오늘 만들 세금계산서 {made.Count}건을 임시보관함에 만들었습니다."
            : "오늘 새로 만들 세금계산서는 없습니다.", "매달 같은 세금계산서");
        if (drafts.Count > 0)
        {
            _view.SelectedIndex = 1;
            LoadRows();
        }
    }
}
