/*
 * Lists activity-log entries in a grid, filtered by a date range, a category, search text and an
 * option to show only entries whose dates need checking. Entries are fetched in pages of PageSize
 * through _db.GetActivityLog, with the last loaded entry as the cursor. The results are appended
 * both to _rows and to the grid, and each grid row carries its entry in Tag. Moving the current
 * cell shows that entry's full text in the detail box. Double-clicking a row or pressing Enter
 * resolves the entry's reference and opens an editor, a message or another page, and reloads if
 * something was saved. _suspendReload lets code set both date pickers while triggering only one
 * reload.
 */
namespace JalvaTec;

/// <summary>작업 기록 화면 — 누가·언제 무엇을 저장·고침·삭제했는지, 그리고 날짜가 수상한 전표를 추려 본다.</summary>
/// <remarks>
/// 기록을 훑다가 <b>전표 날짜가 저장한 날과 7일 넘게 벌어진 건을 노랑</b>으로 표시하고,
/// 두 번 누르면 그 전표를 그 자리에서 연다.
/// </remarks>
internal sealed class ActivityLogPage : UserControl, IPageActivated
{
    /// <summary>
    /// Shared bold font for the selected category button and for highlighted cells in the category
    /// and document-date columns.
    /// </summary>
    private static readonly Font BoldCell = new("맑은 고딕", 9f, FontStyle.Bold);
    /// <summary>한 번에 그리는 건수. "더 보기"로 한 묶음씩 넘어간다.</summary>
    internal const int PageSize = 200;
    /// <summary>
    /// Label of the button that clears the category filter; choosing it stores null in _category
    /// rather than this text.
    /// </summary>
    private const string AllCategory = "전체";

    private readonly AppDb _db;
    /// <summary>
    /// Navigation callback that takes a page key; when it is null, the draft and tax-invoice cases
    /// open no page.
    /// </summary>
    private readonly Action<string>? _openPage;
    private readonly DataGridView _grid = UiHelpers.Grid("ActivityLog");
    private readonly DateTimePicker _from = new() { Width = 104, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _to = new() { Width = 104, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly TextBox _search = new() { Width = 220, PlaceholderText = "거래처·품목·금액·내용으로 찾기" };
    private readonly CheckBox _onlyDateCheck = new() { Text = "⚠ 날짜 확인할 것만", AutoSize = true, Margin = new Padding(10, 4, 0, 0) };
    /// <summary>
    /// Keyed by the button label, which is either AllCategory or one of the ActivityCategory.All
    /// names, so PaintCategoryButtons can compare it with the current filter.
    /// </summary>
    private readonly Dictionary<string, Button> _categoryButtons = new(StringComparer.Ordinal);
    private readonly Button _more = UiHelpers.ToolbarButton("더 보기 (200건씩)");
    private readonly Label _status = new StandardIconLabel { AutoSize = true, Font = UiHelpers.HeaderFont, Margin = new Padding(0, 5, 12, 0) };
    private readonly TextBox _detail = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        BackColor = UiTheme.PanelBg,
        BorderStyle = BorderStyle.FixedSingle,
        Font = UiHelpers.BaseFont,
    };
    /// <summary>
    /// Holds the entries in the same order as the grid rows; its last element is the cursor for the
    /// next page, so it must be cleared together with the grid.
    /// </summary>
    private readonly List<ActivityLogEntry> _rows = [];
    /// <summary>
    /// Null means no category filter.
    /// </summary>
    private string? _category;
    /// <summary>
    /// _hasMore is the flag returned by the last query and drives _more.Enabled; _suspendReload is
    /// true only while code sets the pickers, so their ValueChanged handlers skip reloading.
    /// </summary>
    private bool _hasMore, _suspendReload;
    /// <summary>여기를 마지막으로 보여 준 날. 그 뒤에 이 화면이 다시 펼쳐진 첫 날에만 "끝 날짜"를 따라간다(<see cref="OnActivated"/>).</summary>
    private DateTime _shownToday = DateTime.Today;

    /// <summary>펼쳐질 때마다 불린다 — 기간의 "끝 날짜"가 매일 영업일과 어긋나지 않게 한다.</summary>
    /// <remarks>
    /// 자정을 넘겨 다음 날 이 화면으로 돌아오면 끝 날짜가 어제에 멈춰 있어 방금 저장한 전표가 빠진다.
    /// 과거로 범위를 좁혀 둔 것은 건드리지 않고, <b>이전에 본 날짜</b>가 끝 날짜와 일치할 때만 따라간다 —
    /// 사용자가 과거를 고른 채로 다음 날 넘기는 것은 그대로 유지한다.
    /// </remarks>
    public void OnActivated() => ActivateOn(DateTime.Today);

    /// <summary>
    /// Example: the page was last shown on 3-4 with the end date at 3-4, and it is activated on
    /// 3-5, so the end date moves to 3-5 and the start date stays, widening the range by one day.
    /// An end date of 3-2 would stay where it is. A date earlier than _shownToday only updates the
    /// field. The method always reloads, even on the same day.
    /// </summary>
    private void ActivateOn(DateTime today)
    {
        today = today.Date;
        if (today != _shownToday)
        {
            if (_to.Value.Date == _shownToday && today > _shownToday)
            {
                // Suppressed so the single Reload below does the query instead of the picker's
                // change handler.
                _suspendReload = true;
                _to.Value = today;
                _suspendReload = false;
            }
            _shownToday = today;
        }

        Reload();
    }

    /// <summary>
    /// Builds the layout, wires every filter to Reload, and finally runs the first query with the
    /// default range of the last seven days.
    /// </summary>
    public ActivityLogPage(AppDb db, Action<string>? openPage = null)
    {
        _db = db;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // 안내 + 분류
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // 기간 + 찾기
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // 그리드
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f)); // 상세
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // 상태줄
        Controls.Add(layout);

        var head = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        head.Controls.Add(UiHelpers.ToolbarTitle("📋 작업 기록",
            "언제 무엇을 저장·고침·삭제했는지 모두 남습니다.\n행을 두 번 누르면 그 전표·거래처를 엽니다.\n" +
            "⚠ 노란 줄 = 전표 날짜가 저장한 날과 7일 넘게 다르거나 앞날짜 — 날짜를 잘못 넣지 않았는지 보세요."));
        // The button for all categories comes first, followed by one button for each name in
        // ActivityCategory.All.
        foreach (var cat in new[] { AllCategory }.Concat(ActivityCategory.All))
        {
            var button = UiHelpers.QuickRangeButton(cat);
            button.Margin = new Padding(0, 1, 4, 1);
            var picked = cat;
            button.Click += (_, _) => SetCategory(picked == AllCategory ? null : picked);
            _categoryButtons[cat] = button;
            head.Controls.Add(button);
        }
        layout.Controls.Add(head, 0, 0);

        var filter = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        // Today minus 6 to today is seven days inclusive.
        _from.Value = DateTime.Today.AddDays(-6);
        _to.Value = DateTime.Today;
        _from.Margin = new Padding(0, 2, 2, 2);
        _to.Margin = new Padding(0, 2, 4, 2);
        _from.ValueChanged += (_, _) => { if (!_suspendReload) Reload(); };
        _to.ValueChanged += (_, _) => { if (!_suspendReload) Reload(); };

        var period = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        period.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Margin = new Padding(0, 5, 4, 0) });
        period.Controls.Add(_from);
        period.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Margin = new Padding(2, 5, 4, 0) });
        period.Controls.Add(_to);
        filter.Controls.Add(period);
        // Each offset is days before today, counted inclusively: 0 gives today only, and 6 gives
        // seven days.
        foreach (var (label, days) in new[] { ("오늘", 0), ("7일", 6), ("한 달", 30), ("3개월", 91) })
        {
            var quick = UiHelpers.QuickRangeButton(label);
            // Goes through SetPeriod so setting both pickers produces one reload, not two.
            quick.Click += (_, _) => SetPeriod(DateTime.Today.AddDays(-days), DateTime.Today);
            filter.Controls.Add(quick);
        }

        _search.Margin = new Padding(10, 2, 4, 2);
        // Enter runs the search; SuppressKeyPress keeps the key from being passed on to the text
        // box.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Reload(); } };
        filter.Controls.Add(_search);
        var go = UiHelpers.ToolbarButton("🔍 찾기");
        go.Click += (_, _) => Reload();
        filter.Controls.Add(go);
        // Setting Checked from code also lands here, so it reloads whenever the value actually
        // changes.
        _onlyDateCheck.CheckedChanged += (_, _) => Reload();
        filter.Controls.Add(_onlyDateCheck);
        layout.Controls.Add(filter, 0, 1);

        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "At", HeaderText = "시각", FillWeight = 20f, MinimumWidth = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "분류", FillWeight = 11f, MinimumWidth = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Summary", HeaderText = "내용", FillWeight = 100f });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "RefDate", HeaderText = "전표 날짜", FillWeight = 14f, MinimumWidth = 96 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Who", HeaderText = "PC/사용자", FillWeight = 17f, MinimumWidth = 90 });
        GridLayoutKit.Apply(_grid, "ActivityLog", null, null, new Dictionary<string, int> { ["Summary"] = 320 });
        // Header sorting is turned off so the grid keeps the order in which pages were loaded and
        // appended.
        foreach (DataGridViewColumn column in _grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        _grid.ShowCellToolTips = true;
        // RowIndex is -1 for the header row, which must not open anything.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenCurrent(); };
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OpenCurrent(); } };
        _grid.CurrentCellChanged += (_, _) => ShowDetail();
        layout.Controls.Add(_grid, 0, 2);

        _detail.Margin = new Padding(0, 3, 0, 0);
        layout.Controls.Add(_detail, 0, 3);

        var foot = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Padding = new Padding(0, 3, 0, 0), Margin = Padding.Empty };
        _more.Click += (_, _) => LoadMore();
        foot.Controls.Add(_status);
        foot.Controls.Add(_more);
        layout.Controls.Add(foot, 0, 4);

        PaintCategoryButtons();
        Reload();

        TutorialGuide.AttachBulb(this, "activity_log", "작업 기록 사용법",
            "저장·수정·삭제·백업·오류가 시간순으로 남습니다. 분류 단추로 매입·매출만 선택해 보고, 노란 줄(날짜 확인)은 전표 날짜를 잘못 넣었을 수 있는 것입니다. 두 번 누르면 그 전표를 열어 바로 고칠 수 있습니다.");
    }

    /// <summary>
    /// The two dates are swapped when they are reversed, so a start of 3-10 and an end of 3-5 query
    /// 3-5 to 3-10. The search text is trimmed first.
    /// </summary>
    private ActivityLogQuery CurrentQuery() => new()
    {
        From = _from.Value.Date <= _to.Value.Date ? _from.Value.Date : _to.Value.Date,
        To = _from.Value.Date <= _to.Value.Date ? _to.Value.Date : _from.Value.Date,
        Category = _category,
        Search = _search.Text.Trim(),
        OnlyDateCheck = _onlyDateCheck.Checked,
    };

    private void SetCategory(string? category)
    {
        _category = category;
        PaintCategoryButtons();
        Reload();
    }

    /// <summary>
    /// Both pickers change under suppression; otherwise setting _from first would reload once with
    /// a mismatched range and then again.
    /// </summary>
    private void SetPeriod(DateTime from, DateTime to)
    {
        _suspendReload = true;
        _from.Value = from.Date;
        _to.Value = to.Date;
        _suspendReload = false;
        Reload();
    }

    private void PaintCategoryButtons()
    {
        foreach (var (category, button) in _categoryButtons)
        {
            // A null category selects the AllCategory button, so exactly one key can match.
            var selected = (_category ?? AllCategory) == category;
            button.BackColor = Color.White;
            button.ForeColor = selected ? UiTheme.TextStrong : UiTheme.TextSecondary;
            button.Font = selected ? BoldCell : UiHelpers.BaseFont;
            button.FlatAppearance.BorderColor = selected ? UiTheme.Accent : UiHelpers.OutlineBorder;
            button.FlatAppearance.BorderSize = selected ? 2 : 1;
        }
    }

    /// <summary>
    /// With _rows empty, LoadMore passes a null cursor (LastOrDefault of an empty list) and fetches
    /// from the start.
    /// </summary>
    private void Reload()
    {
        _rows.Clear();
        _grid.Rows.Clear();
        _hasMore = false;
        LoadMore();
    }

    /// <summary>
    /// 기록을 <see cref="PageSize"/>건씩 이어 붙인다. 끝 동점을 건너뛰거나 되풀이하지 않도록 <b>직전까지 본 마지막 행 그대로</b>
    /// 커서에 넘긴다.
    /// </summary>
    private void LoadMore()
    {
        // If the query throws, only the status text changes, and the grid and _rows stay as they
        // were.
        List<ActivityLogEntry> page;
        try
        {
            (page, _hasMore) = _db.GetActivityLog(CurrentQuery(), PageSize, _rows.LastOrDefault());
        }
        catch (Exception ex)
        {
            _status.Text = "작업 기록을 읽지 못했습니다: " + ex.Message;
            return;
        }

        // Read before appending, so this is true only for the first page after a Reload.
        var first = _rows.Count == 0;
        var gridRows = new List<DataGridViewRow>(page.Count);
        foreach (var e in page) gridRows.Add(MakeRow(e));
        _rows.AddRange(page);
        // The rows are built first and added in a single AddRange call rather than one call per
        // row.
        _grid.Rows.AddRange(gridRows.ToArray());
        _more.Enabled = _hasMore;

        // Counted over every loaded row, not just this page. For example, 200 loaded with 3
        // flagged gives "200건 조회 중 (더 있음) · ⚠ 날짜 확인 3건".
        var flagged = _rows.Count(r => r.DateNeedsCheck);
        _status.Text = _rows.Count == 0 ? "이 조건에 맞는 기록이 없습니다."
            : $"{_rows.Count:N0}건 조회 중" + (_hasMore ? " (더 있음)" : "") + (flagged > 0 ? $" · ⚠ 날짜 확인 {flagged}건" : "");
        _status.ForeColor = flagged > 0 ? UiTheme.WarningDark : UiTheme.TextStrong;
        // Only on the first page, so "더 보기" does not move the user's current position.
        if (first && _grid.Rows.Count > 0)
        {
            // 첫 줄을 가리켜 두어 화살표로 바로 훑을 수 있게 한다.
            try { _grid.CurrentCell = _grid.Rows[0].Cells["Summary"]; }
            catch (InvalidOperationException) { } // 셀이 보이지 않는 상태 등 — 그냥 넘어간다
        }
        ShowDetail();
    }

    /// <summary>
    /// Cell values follow the column order: time, category, summary, document date, and a PC/user
    /// text that joins only the non-empty parts with " / " and is blank when both parts are empty.
    /// </summary>
    private DataGridViewRow MakeRow(ActivityLogEntry e)
    {
        var row = new DataGridViewRow { Tag = e };
        var flagged = e.DateNeedsCheck;
        row.CreateCells(_grid, e.At.ToString("yyyy-MM-dd HH:mm:ss"), e.Category, e.Summary,
            e.RefDate is { } d ? (flagged ? "⚠ " : "") + d.ToString("yyyy-MM-dd") : "",
            string.Join(" / ", new[] { e.Pc, e.UserName }.Where(x => x.Length > 0)));
        row.Cells[2].ToolTipText = e.Summary;

        if (flagged && e.RefDate is { } refDate)
        {
            // The gap is measured in whole calendar days. Saved on 3-10 with a document date of
            // 3-20 gives 10 ("10일 뒤"); a document date of 3-1 gives -9, shown as "9일 앞".
            var gap = (refDate.Date - e.At.Date).Days;
            var why = gap > 0
                ? $"저장한 날({e.At:M-d})보다 {gap}일 뒤 날짜"
                : $"저장한 날({e.At:M-d})보다 {-gap}일 앞 날짜";
            row.DefaultCellStyle.BackColor = UiTheme.WarningTint;
            row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(253, 230, 138);
            row.Cells[3].Style.ForeColor = UiTheme.WarningDark;
            row.Cells[3].Style.Font = BoldCell;
            row.Cells[3].ToolTipText = why + " — 날짜를 잘못 넣지 않았는지 확인하세요(두 번 누르면 전표가 열립니다).";
        }

        // Errors get the danger colour, and sales and purchases get the kind colour, with true
        // meaning sales.
        if (e.Category == "오류")
        {
            row.Cells[1].Style.ForeColor = UiTheme.DangerDark;
            row.Cells[1].Style.Font = BoldCell;
        }
        else if (e.Category is "매출" or "매입")
        {
            row.Cells[1].Style.ForeColor = UiHelpers.KindColor(e.Category == "매출");
            row.Cells[1].Style.Font = BoldCell;
        }
        return row;
    }

    /// <summary>
    /// Null when there is no current row or its Tag holds no entry.
    /// </summary>
    private ActivityLogEntry? CurrentEntry() => _grid.CurrentRow?.Tag as ActivityLogEntry;

    private void ShowDetail()
    {
        if (CurrentEntry() is not { } e) { _detail.Text = ""; return; }
        var header = $"{e.At:yyyy-MM-dd HH:mm:ss} · {e.Category} · {e.Action}"
            + (e.RefDate is { } d ? $" · 전표 날짜 {d:yyyy-MM-dd}" : "")
            + (e.Pc.Length > 0 || e.UserName.Length > 0 ? " · " + string.Join(" / ", new[] { e.Pc, e.UserName }.Where(x => x.Length > 0)) : "");
        // Line breaks in Detail are turned into CRLF because a multiline TextBox only breaks lines
        // at \r\n.
        _detail.Text = header + "\r\n" + e.Summary + (e.Detail.Length > 0 ? "\r\n" + e.Detail.Replace("\n", "\r\n") : "");
    }

    /// <summary>기록 항목이 가리키는 대상을 다시 읽어 낸다 — 화면을 띄우지 않아 검증할 수 있게 따로 뺐다.</summary>
    internal (OpenKind Kind, object? Target) Resolve(ActivityLogEntry e)
    {
        try
        {
            // A lookup that returns null becomes Missing. Drafts and tax invoices load nothing,
            // and any unknown RefKind gives None.
            return e.RefKind switch
            {
                "transaction" => _db.GetTransaction(e.RefId) is { } t ? (OpenKind.Transaction, t) : (OpenKind.Missing, null),
                "draft" => (OpenKind.Draft, null),
                "payment" => _db.GetPaymentById(e.RefId) is { } p ? (OpenKind.Payment, p) : (OpenKind.Missing, null),
                "partner" => _db.GetPartner(e.RefId) is { } c ? (OpenKind.Partner, c) : (OpenKind.Missing, null),
                "product" => _db.GetProduct(e.RefId) is { } p ? (OpenKind.Product, p) : (OpenKind.Missing, null),
                "tax_invoice" => (OpenKind.TaxInvoice, null),
                _ => (OpenKind.None, null),
            };
        }
        catch (Exception)
        {
            // Any failure while reading is reported to the user as a missing record.
            return (OpenKind.Missing, null);
        }
    }

    /// <summary>
    /// OpenCurrent has no case for None, so such entries do nothing when opened.
    /// </summary>
    internal enum OpenKind { None, Transaction, Draft, Payment, Partner, Product, TaxInvoice, Missing }

    /// <summary>
    /// Each case also checks the target's type. A kind whose target does not match falls through
    /// silently, and changed stays false.
    /// </summary>
    private void OpenCurrent()
    {
        if (CurrentEntry() is not { } e) return;
        var (kind, target) = Resolve(e);
        var changed = false;
        switch (kind)
        {
            case OpenKind.Transaction when target is TransactionDraft draft:
                using (var edit = new TransactionEditForm(_db, draft.Kind, draft))
                    changed = edit.ShowDialog(this) == DialogResult.OK;
                break;
            case OpenKind.Payment when target is PaymentRecord payment:
                // An empty name is passed when the partner can no longer be found. A kind of "지급"
                // opens as a purchase, and anything else as a sale.
                var partnerName = _db.GetPartner(payment.PartnerId)?.Name ?? "";
                using (var edit = new PaymentEditDialog(_db, payment.Kind == "지급" ? TransactionKind.Purchase : TransactionKind.Sale, partnerName, payment))
                    changed = edit.ShowDialog(this) == DialogResult.OK && edit.Outcome != PaymentEditOutcome.None;
                break;
            case OpenKind.Partner when target is Partner partner:
                using (var edit = new PartnerEditForm(partner.Kind, partner, _db))
                    if (edit.ShowDialog(this) == DialogResult.OK)
                    {
                        // The form itself saves nothing here; the page saves the partner and then
                        // uses the returned id to store the commission vendor.
                        var id = _db.SavePartner(edit.Value);
                        _db.SetPartnerCommissionVendor(id, edit.CommissionVendorId);
                        changed = true;
                    }
                break;
            case OpenKind.Product when target is Product prod:
                using (var edit = new ProductEditForm(prod, _db))
                    if (edit.ShowDialog(this) == DialogResult.OK)
                    {
                        // The product is saved through the merge prompt, and that result is handed
                        // to ApplyPricing; the data version is bumped afterward.
                        edit.ApplyPricing(_db, ProductMerge.SaveWithMergePrompt(this, _db, edit.Value, "작업 기록"));
                        AppDb.BumpDataVersion();
                        changed = true;
                    }
                break;
            case OpenKind.Draft:
                MessageBox.Show(this, "임시저장 건은 매출·매입원장 맨 위의 📝임시 행을 두 번 눌러 엽니다.", "작업 기록");
                // The user is sent to the purchase ledger when the category is "매입", and to the
                // sales ledger otherwise.
                _openPage?.Invoke(e.Category == "매입" ? "partner_transaction_supplier" : "partner_transaction_store");
                break;
            case OpenKind.TaxInvoice:
                _openPage?.Invoke("tax_invoice");
                break;
            case OpenKind.Missing:
                // Transactions get a message that mentions the trash; other references get a
                // generic not-found message.
                MessageBox.Show(this, e.RefKind == "transaction"
                    ? "이 전표는 지금 장부에 없습니다(삭제했거나 합쳐졌습니다).\n삭제한 전표는 8.시스템 > 휴지통에서 30일 안에 복원할 수 있습니다."
                    : "이 자료는 지금 장부에 없습니다(삭제된 것 같습니다).", "작업 기록");
                break;
        }
        // A full Reload returns paging to the first page, so the edited entry's changes show.
        if (changed) Reload();
    }

    /// <summary>시험용 — 실제 표시 그대로의 행(전표 날짜 점검 노란 표시 포함).</summary>
    internal IReadOnlyList<ActivityLogEntry> RowsForTest => _rows;
    /// <summary>
    /// Test access to internal state and actions. These members go through the same paths as the
    /// UI, so setting the search or the checkbox reloads just as user input would.
    /// </summary>
    internal bool HasMoreForTest => _hasMore;
    internal DataGridView GridForTest => _grid;
    internal string StatusForTest => _status.Text;
    internal string DetailForTest => _detail.Text;
    internal void SetCategoryForTest(string category) => SetCategory(category);
    internal void SetPeriodForTest(DateTime from, DateTime to) => SetPeriod(from, to);
    internal void ActivateOnForTest(DateTime today) => ActivateOn(today);
    internal (DateTime From, DateTime To) PeriodForTest => (_from.Value.Date, _to.Value.Date);
    internal void SearchForTest(string text)
    {
        _search.Text = text;
        Reload();
    }
    internal void OnlyDateCheckForTest(bool on) => _onlyDateCheck.Checked = on;
    internal void LoadMoreForTest() => LoadMore();
    /// <summary>
    /// A row counts as highlighted exactly when its background equals WarningTint, the colour set
    /// in MakeRow.
    /// </summary>
    internal bool RowHighlightedForTest(int index) => _grid.Rows[index].DefaultCellStyle.BackColor == UiTheme.WarningTint;
    internal Button CategoryButtonForTest(string name) => _categoryButtons[name];
}
