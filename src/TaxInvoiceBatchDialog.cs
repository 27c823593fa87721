/*
 * Builds a dialog that plans tax-invoice drafts for a date range, one row per partner, and saves
 * the checked rows to the drafts box. Reload calls TaxInvoiceBatch.Plan, fills the grid with each
 * plan row stored in the grid row's Tag, and builds a lookup of rows by business-number digits for
 * finding same-business partners. Edits to the check or target cells go through RefreshRow and
 * RefreshSummary, which recompute the ready set, the notes and whether the two save buttons are
 * enabled. The queried range is kept in _loaded, and any mismatch with the date pickers blocks
 * saving until the user queries again. Saving goes through SaveAndFinish, which collects the new
 * draft ids in CreatedIds and can hand exactly those to the e-issue dialog.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>세금계산서 일괄발행 확인창. 기간의 거래를 거래처별로 보여 주고 체크된 거래처만 임시보관함에
/// 저장한다 — 국세청에는 아직 보내지 않는다.
/// 확인된 카드·현금영수증 수금만 뺀다. 발행할 금액 칸은 손으로 고칠 수 있다.</summary>
internal sealed class TaxInvoiceBatchDialog : FitDialogForm
{
    /// <summary>설정되면 확인 메시지 상자 대신 이걸 부른다(실험·자동화용).</summary>
    internal static Func<string, bool>? ConfirmForTest;

    /// <summary>
    /// Database handle used by Plan, Create, CreateGrouped and GetTaxInvoices; the dialog never
    /// opens or disposes it.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// True while the code itself is filling or bulk-changing the grid. The CellValueChanged,
    /// CurrentCellChanged and RefreshSummary handlers return early, so the summary is not
    /// recomputed against a half-filled grid.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Partner grid. Every row's Tag holds its TaxInvoiceBatch.Row, which RowAt relies on. Only the
    /// Sel and Target columns are left editable.
    /// </summary>
    private readonly DataGridView _grid = UiHelpers.Grid("TaxInvoiceBatch2");
    private readonly DateTimePicker _from = new() { Width = 128, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Margin = new Padding(3, 6, 3, 3) };
    private readonly DateTimePicker _to = new() { Width = 128, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Margin = new Padding(3, 6, 3, 3) };
    private readonly Label _info = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.Accent, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 6, 0, 2) };
    private readonly Label _makeNote = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 6, 12, 0) };
    private readonly Button _make = UiHelpers.PrimaryButton("🧾 임시보관함 저장");
    private readonly Button _makeGroup = UiHelpers.OutlineButton("동일사업자 한장으로");
    private readonly DataGridView _detail = UiHelpers.Grid("TaxInvoiceBatchDetail");

    private readonly Label _detailHead = new StandardIconLabel
    {
        AutoSize = true,
        Font = UiHelpers.HeaderFont,
        ForeColor = UiTheme.TextStrong,
        Padding = new Padding(0, 8, 0, 4),
    };

    /// <summary>[임시보관함 저장] 뒤 만든 임시보관함 id들 — 저장 전에 닫혔으면 비어 있다. 호출자는 이걸 받아
    /// 전자발행 확인 화면에 넘겨 이 임시들만 바로 보낼 수 있다.</summary>
    public List<long> CreatedIds { get; } = [];

    /// <summary>
    /// When only from is given, the range runs to the end of that month. When nothing is given, it
    /// defaults to the whole previous month. The constructor finishes by querying, so the dialog
    /// opens with a loaded list.
    /// </summary>
    public TaxInvoiceBatchDialog(AppDb db, DateTime? from = null, DateTime? to = null)
    {
        _db = db;
        Text = "세금계산서 일괄발행";
        Size = new Size(1180, 820);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        DateTime firstOfThisMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        _from.Value = from ?? firstOfThisMonth.AddMonths(-1);
        // From falls on the 10th of a 30-day month: its first day plus one month minus one day
        // gives the 30th of that month. With no from, the first of this month minus one day is the
        // last day of the previous month.
        _to.Value = to ?? (from.HasValue ? new DateTime(from.Value.Year, from.Value.Month, 1).AddMonths(1).AddDays(-1) : firstOfThisMonth.AddDays(-1));

        TableLayoutPanel panel = new()
        {
            Dock = DockStyle.Fill,
            RowCount = 6,
            Padding = new Padding(14),
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 조건줄
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 설명·체크 도움말
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 62f));   // 거래처 목록(위주)
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 상세 제목줄
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 38f));   // 거래·수금 상세(행을 누르면 보임)
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 합계·저장 단추
        Controls.Add(panel);

        FlowLayoutPanel refreshRow = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        refreshRow.Controls.Add(new StandardIconLabel { Text = "거래 기간:", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 9, 4, 0) });
        refreshRow.Controls.Add(_from);
        refreshRow.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 9, 2, 0) });
        refreshRow.Controls.Add(_to);
        Button lastMonth = UiHelpers.QuickRangeButton("지난 달");
        // Quick ranges go through SetRange, so the picker change events do not invalidate, and the
        // list is reloaded at once.
        lastMonth.Click += (_, _) => SetRange(firstOfThisMonth.AddMonths(-1), firstOfThisMonth.AddDays(-1));
        Button thisMonth = UiHelpers.QuickRangeButton("이번 달");
        // This month ends today, not at the month's end.
        thisMonth.Click += (_, _) => SetRange(firstOfThisMonth, DateTime.Today);
        Button custom = UiHelpers.QuickRangeButton("기간 지정…");
        custom.Click += (_, _) =>
        {
            using PeriodPickDialog dialog = new(_from.Value.Date, _to.Value.Date);
            // The picked range is applied only when the user confirms the period dialog with OK.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                SetRange(dialog.From, dialog.To);
            }
        };
        refreshRow.Controls.AddRange([lastMonth, thisMonth, custom]);
        // A hand-made change to either picker after a load clears the list and locks saving.
        // Before the first load, or after an earlier invalidate, _loaded is null and nothing
        // happens.
        _from.ValueChanged += (_, _) =>
        {
            if (!_settingRange && _loaded != null) Invalidate("기간을 바꿨습니다 — [조회]를 눌러 주세요");
        };
        _to.ValueChanged += (_, _) =>
        {
            if (!_settingRange && _loaded != null) Invalidate("기간을 바꿨습니다 — [조회]를 눌러 주세요");
        };
        Button refresh = UiHelpers.OutlineButton("조회");
        refresh.Click += (_, _) => Reload();
        refreshRow.Controls.Add(refresh);
        panel.Controls.Add(refreshRow, 0, 0);

        FlowLayoutPanel help = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        help.Controls.Add(_info);
        help.Controls.Add(new StandardIconLabel
        {
            AutoSize = true,
            MaximumSize = new Size(1060, 0),
            ForeColor = UiTheme.TextSecondary,
            Padding = new Padding(0, 2, 0, 6),
            Text = "매출 전표나 결제 기간이 확인된 카드·현금영수증 수금만 뺍니다. 차감 보류 사유는 아래 수금 내역에서 확인하세요. "
                   + "노란 칸에서 발행할 금액을 고칠 수 있습니다.\n"
                   + "체크: 칸을 누르거나 스페이스바 · 맨 위 ✓ 를 누르면 전체 선택/해제 · 행을 누르면 아래에 기간 거래·수금이 보입니다.",
        });
        panel.Controls.Add(help, 0, 1);

        _grid.ReadOnly = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "✓", Width = 40, ToolTipText = "누르면 전체 선택 / 전체 해제" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "거래처", Width = 210, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "WriteDate", HeaderText = "작성일자", Width = 95, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Count", HeaderText = "거래", Width = 50, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sales", HeaderText = "매출 합계", Width = 108, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Card", HeaderText = "확인된 카드 차감", Width = 118, ReadOnly = true, ToolTipText = "매출과 연결된 카드·현금영수증 수금만 표시합니다." });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Other", HeaderText = "현금·이체 수금", Width = 112, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Target", HeaderText = "발행할 금액 ✏", Width = 118 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kind", HeaderText = "종류", Width = 112, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Note", HeaderText = "확인 사항", Width = 300, ReadOnly = true });
        // Header clicks never sort, so a click on the ✓ header only runs ToggleAll.
        foreach (DataGridViewColumn c in _grid.Columns) { c.SortMode = DataGridViewColumnSortMode.NotSortable; }
        foreach (string n in new[] { "Count", "Sales", "Card", "Other", "Target" }) { _grid.Columns[n]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
        _grid.Columns["Target"]!.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);   // 노란 칸 = 손대는 칸
        _grid.Columns["Target"]!.DefaultCellStyle.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);

        // Committing right away makes CellValueChanged fire on the click itself, instead of when
        // the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>     // 체크박스를 한 번에 바뀌게
        {
            if (_grid.CurrentCell is DataGridViewCheckBoxCell) { _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); }
        };
        _grid.CellBeginEdit += (_, e) =>     // 막힌 행은 고칠 수 없다
        {
            // This cancels any edit in a blocked row, including its checkbox. ToggleRow and
            // ToggleAll skip blocked rows too, so the user cannot check them.
            if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is TaxInvoiceBatch.Row r && r.Block.Length > 0) { e.Cancel = true; }
        };
        // Each user change to a check or target rewrites that row's note and then the summary.
        _grid.CellValueChanged += (_, e) => { if (!_filling && e.RowIndex >= 0) RefreshRow(e.RowIndex); };
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (_grid.Columns[e.ColumnIndex].Name == "Sel") { ToggleAll(); }
        };
        _grid.KeyDown += (_, e) =>
        {
            // Space toggles the check only outside edit mode, so a space typed into a Target cell
            // stays text. SuppressKeyPress keeps the grid from also handling the key.
            if (e.KeyCode == Keys.Space && !_grid.IsCurrentCellInEditMode && _grid.CurrentRow != null)
            {
                ToggleRow(_grid.CurrentRow.Index);
                e.Handled = e.SuppressKeyPress = true;
            }
        };
        _grid.CurrentCellChanged += (_, _) =>
        {
            if (_filling) return;
            // A missing current row passes -1, which shows the empty-detail prompt.
            ShowDetail(_grid.CurrentRow?.Index ?? -1);
            // The current row decides whether the group button is enabled, so the summary is
            // refreshed on every focus change.
            RefreshSummary();   // 묶기 단추는 현재 행에 딸리므로 다시 맞춘다
        };
        panel.Controls.Add(_grid, 0, 2);

        panel.Controls.Add(_detailHead, 0, 3);
        _detail.ReadOnly = true;
        _detail.AllowUserToAddRows = false;
        _detail.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _detail.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "날짜", Width = 100 });
        _detail.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kind", HeaderText = "구분", Width = 110 });
        _detail.Columns.Add(new DataGridViewTextBoxColumn { Name = "What", HeaderText = "품목·메모", Width = 520 });
        _detail.Columns.Add(new DataGridViewTextBoxColumn { Name = "Amount", HeaderText = "금액", Width = 130 });
        _detail.Columns["Amount"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        panel.Controls.Add(_detail, 0, 4);

        TableLayoutPanel foot = new() { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 8, 0, 0) };
        foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        foot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        foot.Controls.Add(_makeNote, 0, 0);
        FlowLayoutPanel buttons = new() { AutoSize = true, WrapContents = false };
        Button cancel = UiHelpers.SoftButton("닫기");
        cancel.Click += (_, _) => Close();
        _make.Click += (_, _) => Make();
        _makeGroup.Click += (_, _) => MakeGroup();
        buttons.Controls.Add(_makeGroup);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_make);
        foot.Controls.Add(buttons, 1, 0);
        panel.Controls.Add(foot, 0, 5);

        // Loading in the constructor makes the default or passed range visible as soon as the
        // dialog opens.
        Reload();
    }

    /// <summary>빠른 기간 단추로 날짜를 바꾸는 동안 참 — 그때는 목록을 비우지 않는다.</summary>
    private bool _settingRange;

    /// <summary>마지막으로 조회한 조건. 기간이 달라졌으면 저장을 막고 다시 조회하게 한다.</summary>
    private (DateTime from, DateTime to)? _loaded;

    /// <summary>
    /// The flag covers both picker assignments, so neither ValueChanged handler invalidates. Reload
    /// then rejects a reversed range or records the new range in _loaded.
    /// </summary>
    private void SetRange(DateTime from, DateTime to)
    {
        _settingRange = true;
        _from.Value = from;
        _to.Value = to;
        _settingRange = false;
        Reload();
    }

    /// <summary>기간 입력칸과 화면이 서로 다를 수 있는 상태를 숨기지 않는다 — 목록을 비우고 버튼을 잠근다.</summary>
    private void Invalidate(string why)
    {
        // The rows and the lookup are emptied together, so NoteFor and BusinessPeers cannot see
        // stale plan rows.
        _rows = [];
        _businessRows = _rows.ToLookup(BusinessNumber);
        // Suppresses row events while the grid is cleared.
        _filling = true;
        _grid.Rows.Clear();
        _filling = false;
        // With _loaded null, RefreshSummary treats the view as stale and disables both save
        // buttons.
        _loaded = null;
        ShowDetail(-1);
        RefreshSummary();
        // The reason is written after RefreshSummary because RefreshSummary overwrites _info with
        // its own summary text.
        _info.Text = why;
        _info.ForeColor = UiTheme.Danger;
    }

    /// <summary>
    /// Every grid row gets its Tag in Reload, so any index in range is safe to cast.
    /// </summary>
    private TaxInvoiceBatch.Row RowAt(int gridIndex) =>
        (TaxInvoiceBatch.Row)_grid.Rows[gridIndex].Tag!;

    /// <summary>
    /// Plan rows from the last query, in grid order.
    /// </summary>
    private List<TaxInvoiceBatch.Row> _rows = [];
    /// <summary>
    /// Rows keyed by business-number digits. Reload puts only rows with a valid business number
    /// into it, so a partner with an invalid number has no peers.
    /// </summary>
    private ILookup<string, TaxInvoiceBatch.Row> _businessRows = Array.Empty<TaxInvoiceBatch.Row>().ToLookup(BusinessNumber);

    private void Reload()
    {
        // A reversed range is never sent to Plan. The list is cleared and the reason is shown
        // instead.
        if (_to.Value.Date < _from.Value.Date)
        {
            Invalidate("종료일이 시작일보다 앞입니다 — 날짜를 고쳐 주세요");
            return;
        }
        _info.ForeColor = UiTheme.Accent;
        Cursor = Cursors.WaitCursor;
        try
        {
            // Plan gets today as its reference date. The finally block restores the cursor even
            // when Plan throws, and the exception still propagates from here.
            _rows = TaxInvoiceBatch.Plan(_db, _from.Value.Date, _to.Value.Date, DateTime.Today);
        }
        finally
        {
            Cursor = Cursors.Default;
        }

        _businessRows = _rows.Where(static r => TaxInvoiceRules.IsValidBizNo(r.Partner.BusinessNumber)).ToLookup(BusinessNumber);
        _filling = true;
        _grid.Rows.Clear();
        foreach (TaxInvoiceBatch.Row r in _rows)
        {
            bool blocked = r.Block.Length > 0;
            DateTime writeDate = r.To.Date > DateTime.Today ? DateTime.Today : r.To.Date;   // 기간 끝이 훗날이어도 작성일자는 오늘을 넘기지 않는다
            // The values follow the column order. A row starts checked only when it is not blocked
            // and its DefaultTarget is above zero. Card and Other show blank for zero, and Note
            // stays empty until RefreshRow fills it.
            int gi = _grid.Rows.Add(blocked ? false : r.DefaultTarget > 0, r.Partner.Name, writeDate.ToString("yyyy-MM-dd"), r.Txs.Count,
                UiHelpers.Money(r.Sales), r.Card == 0 ? "" : UiHelpers.Money(r.Card), r.OtherPaid == 0 ? "" : UiHelpers.Money(r.OtherPaid),
                UiHelpers.Money(r.DefaultTarget), KindText(r), "");
            DataGridViewRow row = _grid.Rows[gi];
            row.Tag = r;
            if (blocked)
            {
                // Blocked rows are greyed, and their Target cell is also made read-only.
                row.DefaultCellStyle.ForeColor = Color.FromArgb(156, 163, 175);
                row.Cells["Target"].ReadOnly = true;
            }
            // Only a positive card deduction is drawn in amber.
            if (r.Card > 0) { row.Cells["Card"].Style.ForeColor = Color.FromArgb(180, 83, 9); }
        }
        _filling = false;
        // _loaded must be set before the RefreshRow loop and RefreshSummary. Otherwise the summary
        // would see a stale view and keep the buttons disabled.
        _loaded = (_from.Value.Date, _to.Value.Date);
        for (int i = 0; i < _grid.Rows.Count; i++) RefreshRow(i);  // 행마다 확인 사항을 채운다
        RefreshSummary();
        // The first row's detail is shown; an empty list shows the prompt.
        ShowDetail(_grid.Rows.Count > 0 ? 0 : -1);
    }

    private static string KindText(TaxInvoiceBatch.Row r)
    {
        // Each document maps to one kind, with zero-rated checked before taxable. Duplicates are
        // removed in first-seen order, so two taxable documents and one exempt document give
        // "세금계산서+계산서". An empty Docs list gives "".
        List<string> kinds = r.Docs.Select(d => d.ZeroRated ? "세금계산서(영세)" : d.Taxable ? "세금계산서" : "계산서").Distinct().ToList();
        return string.Join("+", kinds);
    }

    /// <summary>
    /// An empty or null cell parses to null, the same as text that is not a number.
    /// </summary>
    private decimal? TargetOf(int i) => ParseWon(Convert.ToString(_grid.Rows[i].Cells["Target"].Value));

    /// <summary>발행할 금액 칸 읽기. 숫자만 받는다(천 단위 쉼표·원 표시도 허용). 빈 칸이나 말이 안 되는 칸은 null.</summary>
    internal static decimal? ParseWon(string? text)
    {
        // Surrounding whitespace is trimmed first, then each character is passed through
        // UiHelpers.ToAsciiDigit.
        string t = new((text ?? "").Trim().Select(UiHelpers.ToAsciiDigit).ToArray());
        // Commas and spaces are removed anywhere in the text, so "1,000 000" reads as 1000000.
        t = t.Replace(",", "").Replace(" ", "");
        // Only one trailing 원 is removed, so "1,000,000원" becomes "1000000".
        if (t.EndsWith('원')) { t = t[..^1]; }
        // At most 15 characters, a minus sign included, and only an optional leading minus
        // followed by digits. Decimal points and words such as 만 give null. Negative values do
        // parse; Ready later drops any target at or below zero.
        if (t.Length == 0 || t.Length > 15 || !System.Text.RegularExpressions.Regex.IsMatch(t, "^-?[0-9]+$")) return null;
        return decimal.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only a boxed true counts; a cell never set, holding null, reads as unchecked.
    /// </summary>
    private bool Picked(int i) => _grid.Rows[i].Cells["Sel"].Value is true;

    /// <summary>
    /// Builds the note in this order: the block reason, then the target check or the deduction
    /// breakdown, then Plan's warnings, then same-business hints. This order puts any ✖ note before
    /// the others.
    /// </summary>
    private string NoteFor(int i)
    {
        TaxInvoiceBatch.Row r = RowAt(i);
        List<string> notes = [];
        if (r.Block.Length > 0) { notes.Add("✖ " + r.Block); }
        decimal? target = TargetOf(i);
        if (target is null) { notes.Add("✖ 발행할 금액은 원 단위 숫자로(예: 1,000,000) — '만'·소수점은 안 됩니다"); }
        else if (target > r.Sales) { notes.Add("✖ 매출 합계보다 많습니다"); }
        else if (target > 0)
        {
            // The card deduction for the entered target comes from AutomaticCardAmount, and
            // whatever is left below Sales counts as a manual reduction. Sales of 1,100,000 with a
            // target of 900,000 and a card share of 100,000 leave a manual reduction of 100,000.
            decimal cardUse = r.AutomaticCardAmount(target.Value);
            decimal other = r.Sales - target.Value - cardUse;
            if (cardUse > 0) { notes.Add("카드·현금영수증 " + UiHelpers.Money(cardUse) + "원 차감"); }
            if (other > 0) { notes.Add("금액 고침 " + UiHelpers.Money(other) + "원"); }
            // With card payments present, a target above the default target gets this extra note.
            if (r.Card > 0 && target > r.DefaultTarget) { notes.Add("직접 입력액 적용 · 카드 자동 차감 없음"); }
        }
        notes.AddRange(r.Warns);
        // Peers are looked up even for blocked rows or rows with a bad target, so the hint always
        // shows.
        List<TaxInvoiceBatch.Row>? peers = BusinessPeers(r)?.ToList();
        if (peers is { Count: > 0 })
        {
            // One groupable peer is enough for the positive hint. Otherwise only the problem with
            // the first peer is shown.
            notes.Add(peers.Any(p => TaxInvoiceBatch.GroupingProblem(r.Partner, p.Partner) is null)
                ? "같은 사업자번호 · 받을 곳이 같으면 묶기 가능"
                : "같은 사업자번호 · " + TaxInvoiceBatch.GroupingProblem(r.Partner, peers[0].Partner)!);
        }
        return string.Join(" · ", notes);
    }

    /// <summary>한 행의 확인 사항을 다시 쓴다. ✖로 시작하면 붉게, 아니면 회색으로 보여 준다.</summary>
    private void RefreshRow(int i)
    {
        DataGridViewCell noteCell = _grid.Rows[i].Cells["Note"];
        noteCell.Value = NoteFor(i);
        noteCell.ToolTipText = (string)noteCell.Value;
        // Because NoteFor adds its ✖ notes first, a note is red exactly when it starts with one of
        // them.
        noteCell.Style.ForeColor = noteCell.Value is string note && note.StartsWith('✖') ? UiTheme.Danger : UiTheme.TextSecondary;
        // The summary is refreshed after every row, so Reload recomputes it once per row and once
        // more at the end.
        RefreshSummary();
    }

    private bool OneMonth => TaxInvoiceBatch.OneMonth(_from.Value.Date, _to.Value.Date);

    /// <summary>저장되는 것 = 체크했고 막히지 않았으며 발행할 금액이 0보다 크고 매출 합계 이하인 거래처만.</summary>
    private List<(TaxInvoiceBatch.Row Row, decimal Target)> Ready()
    {
        List<(TaxInvoiceBatch.Row, decimal)> ready = [];
        for (int i = 0; i < _grid.Rows.Count; i++)
        {
            TaxInvoiceBatch.Row r = RowAt(i);
            // Checked blocked rows are skipped here; the summary still counts them as selected.
            if (!Picked(i) || r.Block.Length > 0) continue;
            decimal? target = TargetOf(i);
            // Zero and negative targets are skipped without being reported as bad.
            if (target is null || target > r.Sales || target <= 0) continue;   // 숫자 아닌 칸은 RefreshRow가 친다
            ready.Add((r, target.Value));
        }
        return ready;
    }

    /// <summary>
    /// The digits of the business number are the key for the lookup and for group membership.
    /// </summary>
    private static string? BusinessNumber(TaxInvoiceBatch.Row row) => TaxInvoiceRules.Digits(row.Partner.BusinessNumber);

    /// <summary>
    /// Same digits but a different Partner.Id. A key that is not in the lookup yields no peers.
    /// </summary>
    private IEnumerable<TaxInvoiceBatch.Row> BusinessPeers(TaxInvoiceBatch.Row row) =>
        _businessRows[BusinessNumber(row)!].Where(p => p.Partner.Id != row.Partner.Id);

    /// <summary>포커스 행과 같은 사업자번호로 체크된 행들만 묶기 대상으로 본다. 포커스 행이 맨 앞이다.</summary>
    private List<(TaxInvoiceBatch.Row Row, decimal Target)> PickGroup(int focused)
    {
        // Grouping works only for a one-month range and a checked focused row. Every other case
        // returns an empty group, which disables the button.
        if (!OneMonth || focused < 0 || focused >= _grid.Rows.Count || !Picked(focused))
        {
            return [];
        }

        TaxInvoiceBatch.Row? primary = RowAt(focused);
        if (!TaxInvoiceRules.IsValidBizNo(primary.Partner.BusinessNumber))
        {
            return [];
        }

        string? biz = BusinessNumber(primary);
        // Every checked row with the same digits, the focused row included, in grid order.
        List<int> picked = Enumerable.Range(0, _grid.Rows.Count)
            .Where(i => Picked(i) && BusinessNumber(RowAt(i)) == biz)
            .ToList();
        // If any member is blocked, has a target that is not above zero, has a target above its
        // Sales, or cannot be grouped with the primary partner, the whole group is rejected. It is
        // never trimmed to the valid members.
        bool ok = picked.Count >= 2 && !picked.Any(i => RowAt(i).Block.Length > 0
            || TargetOf(i) is not > 0m || TargetOf(i) > RowAt(i).Sales
            || TaxInvoiceBatch.GroupingProblem(primary.Partner, RowAt(i).Partner) is not null);
        // false sorts before true, so the focused row comes first. OrderBy is stable, so the other
        // rows keep their grid order.
        return ok
            ? picked
                .OrderBy(i => i != focused)
                .Select(i => (RowAt(i), TargetOf(i)!.Value))
                .ToList()
            : [];
    }

    /// <summary>
    /// A bad pick is checked, not blocked, and has an unparsable target or one above Sales. Zero
    /// and negative targets are not counted.
    /// </summary>
    private int BadPicked() => Enumerable.Range(0, _grid.Rows.Count).Count(i => Picked(i) && RowAt(i).Block.Length == 0 && (TargetOf(i) is not { } t || t > RowAt(i).Sales));

    private void RefreshSummary()
    {
        if (_filling) return;
        List<(TaxInvoiceBatch.Row Row, decimal Target)> ready = Ready();
        // This count includes blocked and bad rows, unlike the ready count.
        int picked = Enumerable.Range(0, _grid.Rows.Count).Count(Picked);
        // Only ready rows contribute to the card total shown in the header.
        decimal allCard = ready.Sum(x => x.Row.AutomaticCardAmount(x.Target));
        _info.Text = _rows.Count == 0
            ? $"{_from.Value:yyyy-MM-dd} ~ {_to.Value:yyyy-MM-dd} 매출이 있는 거래처가 없습니다"
            : $"{_rows.Count}곳 · 매출 {UiHelpers.Money(_rows.Sum(r => r.Sales))}원 · 선택 {picked}곳 · 발행할 금액 {UiHelpers.Money(ready.Sum(x => x.Target))}원"
              + (allCard > 0 ? $" (카드결제 {UiHelpers.Money(allCard)}원 제함)" : "");
        _make.Text = ready.Count == 0 ? "🧾 임시보관함 저장" : $"🧾 임시보관함 저장 ({ready.Count}곳)";
        bool stale = _loaded is not { } loaded || loaded.from != _from.Value.Date || loaded.to != _to.Value.Date;
        // One bad checked row disables saving for every row, even when others are ready.
        _make.Enabled = !stale && OneMonth && ready.Count > 0 && BadPicked() == 0;
        _makeGroup.Enabled = !stale && PickGroup(_grid.CurrentRow?.Index ?? -1).Count > 1;
        _makeNote.ForeColor = UiTheme.TextSecondary;
        // The first matching case wins: stale view, then multi-month range, then bad picks, then
        // nothing ready, then the ready message.
        _makeNote.Text = stale ? "기간을 바꿨으면 [조회]를 눌러 주세요 — 조회한 표로만 만듭니다."
            : !OneMonth ? "여러 달 기간은 금액만 봅니다. 임시보관함 저장은 한 달 안의 기간(예: 지난 달, 1~15일)으로 조회했을 때 켜집니다."
            : BadPicked() > 0 ? "빨간 '확인 사항'이 있는 행을 수정하거나 체크를 풀면 켜집니다."
            : ready.Count == 0 ? "발행할 거래처를 체크하세요. 회색 줄은 이미 발행했거나 발행할 수 없는 곳입니다."
            : $"체크한 {ready.Count}곳을 임시보관함에 저장합니다. 국세청에는 아직 안 갑니다 — 다음 확인 창이나 임시보관함 [⚡ 전자발행]에서 보냅니다.";
        if (BadPicked() > 0) { _makeNote.ForeColor = UiTheme.Danger; }
    }

    private void ToggleRow(int i)
    {
        // Setting the cell value fires CellValueChanged, so the note and summary follow as they do
        // after a click.
        if (i < 0 || RowAt(i).Block.Length > 0) { return; }
        _grid.Rows[i].Cells["Sel"].Value = !Picked(i);
    }

    /// <summary>전체 체크/해제. 막힌 행은 건드리지 않는다.</summary>
    private void ToggleAll()
    {
        // Commits a pending edit so the check states read below are current.
        _grid.EndEdit();
        List<int> rows = Enumerable.Range(0, _grid.Rows.Count).Where(i => RowAt(i).Block.Length == 0).ToList();
        // If every unblocked row is already checked, all are cleared; otherwise all are checked.
        // With no unblocked rows, All is true and nothing changes.
        bool turnOn = !rows.All(Picked);
        // Notes do not depend on the check state, so per-cell RefreshRow is suppressed and only
        // the summary is redone.
        _filling = true;
        foreach (int i in rows) { _grid.Rows[i].Cells["Sel"].Value = turnOn; }
        _filling = false;
        RefreshSummary();
        _grid.Invalidate();   // 머리칸 ✓를 전체 상태로 다시 그린다
    }

    private void Make()
    {
        // Commits a Target value still being typed, so Ready reads what the user sees.
        _grid.EndEdit();
        List<(TaxInvoiceBatch.Row row, decimal target)> ready = Ready();
        if (!_make.Enabled || ready.Count == 0) { return; }     // 버튼이 잠겼으면 아무것도 하지 않는다
        // Saving also stops if any ready row was planned for a range other than the one shown.
        if (_loaded is not { } shown || shown.from != _from.Value.Date || shown.to != _to.Value.Date
            || ready.Any(x => x.row.From != shown.from || x.row.To != shown.to))
        {
            Invalidate("기간이 바뀌었습니다 — [조회]를 다시 눌러 주세요");
            return;
        }
        decimal autoCard = ready.Sum(x => x.row.AutomaticCardAmount(x.target));
        // Manual reduction is the total shortfall below Sales minus the card share. Sales of
        // 3,000,000 with targets of 2,500,000 and a card share of 300,000 give 200,000.
        decimal manual = ready.Sum(x => x.row.Sales - x.target) - autoCard;
        string verb = "임시보관함에 저장";
        string msg = $"{shown.from:yyyy-MM-dd} ~ {shown.to:yyyy-MM-dd} 거래로 {ready.Count}곳 · 합계 {UiHelpers.Money(ready.Sum(x => x.target))}원을 {verb}합니다"
                     + $"(작성일자 {(shown.to > DateTime.Today ? DateTime.Today : shown.to):yyyy-MM-dd}).\n\n"
                     + (autoCard > 0 ? "· 확인된 카드·현금영수증 " + UiHelpers.Money(autoCard) + "원을 차감합니다.\n" : "")
                     + (manual > 0 ? "· 직접 조정한 금액 " + UiHelpers.Money(manual) + "원을 뺍니다.\n" : "")
                     + "· 국세청에는 아직 보내지 않습니다.\n" +
                     "· 저장하면 기간 거래가 세금계산서와 연결되어 두 번 발행되지 않습니다.\n\n" +
                     "저장할까요?";
        bool approved = ConfirmForTest?.Invoke(msg)
            ?? MessageBox.Show(this, msg, "임시보관함 저장", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
            == DialogResult.Yes;   // 기본 단추 [아니요] — 실수 클릭 한 번에 장부가 바뀌면 안 된다
        if (!approved) { return; }
        SaveAndFinish(() =>
        {
            // Rows are created one at a time and their ids appended. An exception stops the loop,
            // and the ids of earlier rows stay in CreatedIds.
            foreach ((TaxInvoiceBatch.Row row, decimal target) in ready) { CreatedIds.AddRange(TaxInvoiceBatch.Create(_db, row, target)); }
        });
    }

    /// <summary>선택한 거래처가 같은 사업자번호일 때 하나의 세금계산서로 묶는다.</summary>
    private void MakeGroup()
    {
        _grid.EndEdit();
        List<(TaxInvoiceBatch.Row Row, decimal Target)> group = PickGroup(_grid.CurrentRow?.Index ?? -1);
        // The same stale-range check as Make, because MakeGroup can also be called directly.
        if (!_makeGroup.Enabled || group.Count < 2 || _loaded is not { } shown || shown.from != _from.Value.Date || shown.to != _to.Value.Date)
        {
            return;
        }

        // PickGroup puts the focused row first, so the confirmation addresses its partner. Blank
        // contact parts are left out.
        Partner first = group[0].Row.Partner;
        string names = string.Join("\n", group.Select(x => $"· {x.Row.Partner.Name} {UiHelpers.Money(x.Target)}원"));
        string contact = string.Join(" · ", new[] { first.Name, first.BusinessNumber, first.Email, first.Email2 }
            .Where(static s => !string.IsNullOrWhiteSpace(s)));
        string msg = $"{contact} 앞으로 한 장으로 합쳐 임시보관함에 저장합니다.\n{names}\n" +
                     $"합계 {UiHelpers.Money(group.Sum(x => x.Target))}원 · 과세 종류별 한 장\n\n" +
                     "같은 종사업장에서 받는 거래인지 확인해 주세요. 원장과 수금은 거래처 카드별로 유지합니다.\n\n" +
                     "합쳐서 저장할까요?";
        bool approved = ConfirmForTest?.Invoke(msg)
            ?? MessageBox.Show(this, msg, "동일사업자 한장으로", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
            == DialogResult.Yes;
        if (approved)
        {
            // All the group's ids come from a single CreateGrouped call.
            SaveAndFinish(() => CreatedIds.AddRange(TaxInvoiceBatch.CreateGrouped(_db, group)));
        }
    }

    /// <summary>일괄 저장과 묶음 저장의 공통 출구. 저장에 실패하면 이유를 보여 주고 다시 조회한다.</summary>
    private void SaveAndFinish(Action save)
    {
        // Only these four exception types are caught and shown; any other exception propagates to
        // the caller.
        try
        {
            save();
        }
        catch (Exception e) when (e is ReadOnlyModeException or LedgerClosedException or InvalidOperationException or SqliteException)
        {
            // The count prefix is taken from CreatedIds as it stands when the failure happens.
            string stopped = (CreatedIds.Count > 0 ? $"앞의 {CreatedIds.Count}건은 만들었고, 그다음에서 멈췄습니다(멈춘 거래처는 아무것도 저장하지 않았습니다).\n\n" : "") + e.Message;
            if (ConfirmForTest is null) { MessageBox.Show(this, stopped, "임시보관함 저장"); }
            LastErrorForTest = stopped;    // 실험과 표시에 같은 문구가 간다
        }
        // With the test hook, or when nothing was created, the dialog stays open and reloads.
        // After a partial failure without the hook, the error box is followed by the success
        // prompt and the dialog closes.
        if (ConfirmForTest is not null || CreatedIds.Count == 0)
        {
            Reload();   // 실험·실패 뒤에는 체크 상태를 지우고 현재 화면을 다시 맞춘다
            return;
        }
        if (MessageBox.Show(this, $"임시보관함에 {CreatedIds.Count}건을 저장했습니다.\n\n지금 전자발행 확인 창을 열까요?\n(나중에 하려면 [아니요] — 세금계산서 화면 왼쪽 '임시보관함'에 있습니다)",
                "임시보관함 저장", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        { OpenIssue(); }
        // Setting DialogResult closes the modal dialog with OK, whether or not the issue dialog
        // was opened.
        DialogResult = DialogResult.OK;
    }

    /// <summary>방금 만든 임시들만 전자발행 확인 창에 넘긴다 — 이미 있던 다른 임시는 넘기지 않는다.</summary>
    private void OpenIssue()
    {
        // Invoices within twenty years either side of today are fetched, and only the ids just
        // created are kept, sorted by partner name in the current culture.
        List<TaxInvoiceRecord> targets = _db.GetTaxInvoices(DateTime.Today.AddYears(-20), DateTime.Today.AddYears(20))
            .Where(x => CreatedIds.Contains(x.Id)).OrderBy(x => x.PartnerName, StringComparer.CurrentCulture).ToList();
        if (targets.Count == 0) { return; }
        using TaxInvoiceCopyDialog dialog = new(_db, targets, targets.Count == 1 ? targets[0].IssueDate : null, true);
        // Only the ids the issue dialog reports as done go on to OfferAfterIssue.
        if (dialog.ShowDialog(this) == DialogResult.OK) { TaxInvoiceLedgerLink.OfferAfterIssue(this, _db, dialog.DoneIds); }
    }

    private void ShowDetail(int i)
    {
        // The old detail is cleared first, so an invalid index leaves only the prompt.
        _detail.Rows.Clear();
        if (i < 0 || i >= _grid.Rows.Count || _grid.Rows[i].Tag == null)
        {
            _detailHead.Text = "▼ 행을 누르면 기간 거래·수금이 여기에 보입니다";
            return;
        }
        TaxInvoiceBatch.Row r = RowAt(i);
        // The header totals every line amount of the period's sales and, when there are payments,
        // their count and sum.
        _detailHead.Text = $"▼ {r.Partner.Name} · {r.From:yyyy-MM-dd} ~ {r.To:MM-dd} — 거래 {r.Txs.Count}건 {UiHelpers.Money(r.Txs.Sum(t => t.Lines.Sum(l => l.Amount)))}원"
                           + (r.Pays.Count > 0 ? $" · 수금 {r.Pays.Count}건 {UiHelpers.Money(r.Pays.Sum(x => x.Amount))}원" : "");
        // 같은 사업자번호인 다른 거래처를 먼저 알려 준다
        foreach (TaxInvoiceBatch.Row peer in BusinessPeers(r))
        {
            // Peer rows are added before the sorted list, so they always appear at the top with
            // blank date and amount.
            _detail.Rows.Add("", "같은 사업자번호", peer.Partner.Name + " · " + (TaxInvoiceBatch.GroupingProblem(r.Partner, peer.Partner) ?? "받을 곳이 같으면 묶기 가능"), "");
        }
        List<(DateTime date, int order, string kind, string what, decimal amount)> lines = [];
        foreach (TransactionDraft t in r.Txs)
        {
            List<string> names = t.Lines.Where(l => l.ProductName.Trim().Length > 0).Select(l => l.ProductName.Trim()).ToList();
            // Only non-blank product names count: three named lines give "first name 외 2건".
            string what = names.Count == 0 ? "" : names[0] + (names.Count > 1 ? $" 외 {names.Count - 1}건" : "");
            lines.Add((t.Date, 0, "매출", what, t.Lines.Sum(l => l.Amount)));
        }
        // Ids of payments already applied against sales, used to mark them as linked.
        var allocated = r.AppliedCards.Select(a => a.PaymentId).ToHashSet();
        foreach (PaymentRecord p in r.Pays)
        {
            string m = TaxInvoiceBatch.MethodOf(p.Memo);
            // A held reason takes precedence over the linked mark.
            string prefix = r.HeldCards.TryGetValue(p.Id, out string? held) ? "차감 보류 · " + held
                : allocated.Contains(p.Id) ? "매출 연결 확인" : "";
            string memo = prefix.Length == 0 ? p.Memo : prefix + " · " + p.Memo;
            lines.Add((p.Date, 1, m == "카드" ? "카드 수금" : m.Length > 0 ? "수금(" + m + ")" : "수금", memo, p.Amount));
        }
        // Sorted by date; on the same day, sales (order 0) come before payments (order 1).
        foreach ((DateTime date, int order, string kind, string what, decimal amount) in lines.OrderBy(x => x.date).ThenBy(x => x.order))
        {
            int gi = _detail.Rows.Add(date.ToString("yyyy-MM-dd"), kind, what, UiHelpers.Money(amount));
            // Payment rows are amber for card and green otherwise; sales rows keep the default
            // colour.
            if (order == 1)
                _detail.Rows[gi].DefaultCellStyle.ForeColor = kind.Contains("카드") ? Color.FromArgb(180, 83, 9) : Color.FromArgb(21, 128, 61);
        }
    }

    internal TaxInvoiceBatch.Row RowForTest(string name) => RowAt(IndexOf(name));
    /// <summary>실험/자동화: 거래처 이름과 칸 이름으로 표의 값을 글로 읽는다.</summary>
    internal string CellForTest(string name, string col) =>
        Convert.ToString(_grid.Rows[IndexOf(name)].Cells[col].Value) ?? "";

    /// <summary>실험/자동화: 행 이름으로 체크 칸 다루기.</summary>
    internal bool PickedForTest(string name) => Picked(IndexOf(name));
    /// <summary>
    /// Sets the value directly without CellBeginEdit, and CellValueChanged still refreshes the row.
    /// </summary>
    internal void SetPickedForTest(string name, bool on) => _grid.Rows[IndexOf(name)].Cells["Sel"].Value = on;
    internal void SetTargetForTest(string name, string value) => _grid.Rows[IndexOf(name)].Cells["Target"].Value = value;
    internal void SpaceForTest(string name) => ToggleRow(IndexOf(name));
    internal void HeaderClickForTest() => ToggleAll();

    /// <summary>실험/자동화: 이름으로 행을 골라 아래 상세를 채운다.</summary>
    internal void SelectForTest(string name) => ShowDetail(IndexOf(name));
    /// <summary>
    /// Takes the same path as a quick-range button, including the reload.
    /// </summary>
    internal void SetRangeForTest(DateTime from, DateTime to) => SetRange(from, to);
    /// <summary>실험/자동화: 아래 상세 표의 행을 글로 읽는다.</summary>
    internal List<string> DetailForTest => _detail.Rows.Cast<DataGridViewRow>()
        .Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)))).ToList();
    internal string DetailHeadForTest => _detailHead.Text;
    /// <summary>실험/자동화: 위 안내 줄을 읽는다.</summary>
    internal string InfoForTest => _info.Text;
    /// <summary>실험/자동화: 저장 과정에서 잡힌 오류 문구(메시지 상자 대신 여기에 남는다).</summary>
    internal string? LastErrorForTest { get; private set; }

    /// <summary>
    /// Sets the pickers without the range flag, so after a load it invalidates just like typing a
    /// date by hand.
    /// </summary>
    internal void SetPickersForTest(DateTime from, DateTime to) { _from.Value = from; _to.Value = to; }
    internal void QueryForTest() => Reload();
    internal int RowCountForTest => _grid.Rows.Count;
    internal string MakeNoteForTest => _makeNote.Text;
    internal bool MakeEnabledForTest => _make.Enabled;
    internal void MakeForTest() => Make();

    /// <summary>
    /// Moving the current cell fires CurrentCellChanged, which fills the detail and recomputes
    /// whether the group button is enabled.
    /// </summary>
    internal void SelectGroupForTest(string name) => _grid.CurrentCell = _grid.Rows[IndexOf(name)].Cells["Name"];
    internal bool MakeGroupEnabledForTest => _makeGroup.Enabled;
    internal void MakeGroupForTest() => MakeGroup();

    /// <summary>
    /// The first row with that partner name wins. First throws InvalidOperationException when no
    /// row matches.
    /// </summary>
    private int IndexOf(string name) => Enumerable.Range(0, _grid.Rows.Count).First(i => RowAt(i).Partner.Name == name);
}
