/*
 * Gathers money movements from pasted text, a typed amount, bank files or a screenshot, shows them
 * as queue rows, and records the checked ones. Each read path builds a new MoneyHelper context,
 * turns its input into rows, and hands them to Add. Add stores the rows in the database queue and
 * puts them at the top of the in-memory list. _rows is the page's working copy: each edit writes
 * its row back with UpdateMoneyQueueRow, and Fill redraws the grid from the list. Record posts the
 * checked rows and drops the ones that received a payment id. The static members at the end serve
 * toolbar pinning and the payment edit window.
 */
namespace JalvaTec;

/// <summary>
/// 입출금 도우미 — 은행 문자·카톡 글을 붙여 넣거나, 인터넷뱅킹 엑셀·캡처 사진을 열거나, 금액만 적으면
/// 줄마다 수금·지급·지출로 나눠 거래처를 잇고(<see cref="MoneyHelper.Classify"/>), 확인한 줄을 장부에 기록한다.
/// 읽은 줄은 대기 줄로 남아 창을 닫아도 이어서 할 수 있고, 휴대폰 알림으로 들어온 글도 여기에 쌓인다.
/// </summary>
internal sealed class MoneyHelperPage : UserControl
{
    private readonly AppDb _db;
    private readonly TextBox _input = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 10f),
        PlaceholderText = "은행 문자·카톡 글을 붙여 넣거나 금액만 적고 [읽기] (예: 5만원)" };
    private readonly DataGridView _grid = UiHelpers.Grid("MoneyHelper");
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.SummaryFont };
    /// <summary>
    /// Grid rows are tagged with these same objects, so actions on the current grid row change the
    /// list entries directly.
    /// </summary>
    private readonly List<MoneyHelperRow> _rows = new();
    /// <summary>
    /// Replaced with a new context built for today before each read and each record.
    /// </summary>
    private MoneyHelper.Context _c;

    /// <summary>
    /// Test hooks. RecordForTest records without the confirmation box or the result message.
    /// </summary>
    internal IReadOnlyList<MoneyHelperRow> RowsForTest => _rows;
    internal string SummaryForTest => _summary.Text;
    internal void ReadForTest(string text) { _input.Text = text; ReadText(); }
    internal List<MoneyRecordResult> RecordForTest() => Record(false);

    public MoneyHelperPage(AppDb db)
    {
        _db = db;
        _c = MoneyHelper.NewContext(db, DateTime.Today);
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The layout rows are the title bar (auto height), the 96-pixel input box, the action bar
        // (auto), the grid (all remaining space) and the 28-pixel summary.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(layout);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("💸 입출금 도우미",
            "은행 문자·카톡 글·엑셀·캡처 사진으로 들어온 입금과 나간 돈을 수금·지급·지출로 나눠 장부에 적습니다. 확인한 줄만 체크해 [장부에 기록]하세요."));
        layout.Controls.Add(bar, 0, 0);
        layout.Controls.Add(_input, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var read = UiHelpers.ToolbarPrimaryButton("읽기");
        read.Click += (_, _) => ReadText();
        var file = UiHelpers.ToolbarButton("📄 엑셀·은행 내역 열기");
        file.Click += (_, _) => ReadFiles();
        var capture = UiHelpers.ToolbarButton("📷 캡처 사진 읽기");
        capture.Click += async (_, _) => await ReadCaptureAsync();
        var partner = UiHelpers.ToolbarButton("거래처 고르기");
        partner.Click += (_, _) => PickPartner();
        var expense = UiHelpers.ToolbarButton("지출로");
        expense.Click += (_, _) => ToExpense();
        var monthEnd = UiHelpers.ToolbarButton("전월 말로/되돌리기");
        // Toggles the current row's booked date and saves it; with no row selected, nothing
        // happens.
        monthEnd.Click += (_, _) => { if (Current is { } r) { MoneyHelper.ToggleMonthEnd(_c, r); Touched(r); } };
        var skip = UiHelpers.ToolbarButton("빼기");
        skip.Click += (_, _) => Remove();
        var record = UiHelpers.ToolbarPrimaryButton("✔ 장부에 기록");
        record.Click += (_, _) => Record(true);
        actions.Controls.AddRange(new Control[] { read, file, capture, partner, expense, monthEnd, skip, record });
        layout.Controls.Add(actions, 0, 2);

        // Include is the only column left editable, which is why the grid itself is set to not
        // read-only below.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Include", HeaderText = "기록", Width = 50 });
        foreach (var (k, t) in new[] { ("Kind", "구분"), ("Partner", "거래처"), ("Who", "보낸 분·내용"), ("Amount", "금액"), ("Actual", "실제일"),
                     ("Booked", "장부일"), ("Method", "결제"), ("Judge", "판단"), ("Raw", "원문") })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = k, HeaderText = t, ReadOnly = true });
        UiHelpers.RightAlign(_grid, "Amount");
        _grid.ReadOnly = false;
        // Commits a checkbox click immediately; otherwise CellValueChanged would fire only when
        // the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty && _grid.CurrentCell?.OwningColumn?.Name == "Include") _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].Tag is not MoneyHelperRow row || _grid.Columns[e.ColumnIndex].Name != "Include") return;
            // Matching "is true" treats a null cell value as unchecked.
            row.Include = _grid.Rows[e.RowIndex].Cells["Include"].Value is true;
            _db.UpdateMoneyQueueRow(row);
            ShowSummary();
        };
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PickPartner(); };
        layout.Controls.Add(_grid, 0, 3);
        layout.Controls.Add(_summary, 0, 4);
        LoadQueue();
    }

    private MoneyHelperRow? Current => _grid.CurrentRow?.Tag as MoneyHelperRow;

    /// <summary>지난 30일에 읽어 두고 아직 기록하지 않은 대기 줄(휴대폰 알림 포함).</summary>
    private void LoadQueue()
    {
        // Reloads the unrecorded queue rows read from 30 days ago up to today, refreshing each one
        // against the new context.
        _c = MoneyHelper.NewContext(_db, DateTime.Today);
        _rows.Clear();
        foreach (var r in _db.GetMoneyQueueRows(DateTime.Today.AddDays(-30), DateTime.Today))
        {
            MoneyHelper.Refresh(_c, r, true);
            _rows.Add(r);
        }
        Fill();
    }

    private void Fill()
    {
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            // The booked date is shown only for rows whose date was moved; the raw text is
            // flattened to a single line.
            int i = _grid.Rows.Add(r.Include, r.Kind, r.PartnerName, r.Who, UiHelpers.Money(r.Amount), r.ActualDate.ToString("MM-dd"),
                r.Moved ? r.BookedDate.ToString("MM-dd") : "", r.Method, r.Judge, r.Raw.Replace("\n", " "));
            _grid.Rows[i].Tag = r;
            // Collections use the sale color, skipped rows the faint color, and every other kind
            // the purchase color.
            _grid.Rows[i].Cells["Kind"].Style.ForeColor = r.Kind == MoneyHelper.Collect ? UiHelpers.SaleColor : r.Kind == MoneyHelper.Skip ? UiTheme.TextFaint : UiHelpers.PurchaseColor;
            if (r.Warn) _grid.Rows[i].Cells["Judge"].Style.ForeColor = UiTheme.DangerDark;
        }
        ShowSummary();
    }

    private void ShowSummary()
    {
        var inc = _rows.Where(r => r.Include).ToList();
        _summary.Text = $"읽은 줄 {_rows.Count}건 · 기록할 줄 {inc.Count}건 (수금 {UiHelpers.Money(inc.Where(r => r.Kind == MoneyHelper.Collect).Sum(r => r.Amount))}원"
                        + $" · 지급 {UiHelpers.Money(inc.Where(r => r.Kind == MoneyHelper.Pay).Sum(r => r.Amount))}원"
                        + $" · 지출 {UiHelpers.Money(inc.Where(r => r.Kind == MoneyHelper.Expense).Sum(r => r.Amount))}원)";
    }

    private void Add(List<MoneyHelperRow> rows, List<string> unread)
    {
        // Rows are saved to the queue first, then inserted at the top so the newest reads appear
        // above older ones.
        MoneyHelper.AddQueueRows(_db, rows, DateTime.Now);
        _rows.InsertRange(0, rows);
        Fill();
        if (unread.Count > 0)
            MessageBox.Show(this, "금액을 찾지 못한 글 " + unread.Count + "건:\n\n" + string.Join("\n---\n", unread.Take(5)), "읽지 못한 글");
    }

    private void ReadText()
    {
        var text = _input.Text.Trim();
        if (text.Length == 0) return;
        _c = MoneyHelper.NewContext(_db, DateTime.Today);
        // 금액만 적었으면 — 잔액·최근 명세표와 같은 거래처를 보여 주고 묻는다.
        if (MoneyHelper.TryAmountOnly(text, out var amount))
        {
            var answer = MoneyAmountDialog.Show(FindForm(), _c, amount, MoneyHelper.AmountMatches(_c, amount));
            if (answer is null) return;
            // An expense answer is first built as a pay row with no partner, then ToExpense
            // converts it.
            var row = MoneyHelper.ManualRow(_c, amount, answer.Kind == MoneyHelper.Expense ? MoneyHelper.Pay : answer.Kind,
                answer.Kind == MoneyHelper.Expense ? null : answer.Partner, DateTime.Now);
            if (answer.Kind == MoneyHelper.Expense) MoneyHelper.ToExpense(_c, row, answer.Category, answer.Where, answer.Method);
            Add([row], []);
            _input.Clear();
            return;
        }
        var (items, unread) = MoneyHelper.ParseText(text, DateTime.Today);
        Add(MoneyHelper.Classify(_c, items), unread);
        _input.Clear();
    }

    private void ReadFiles()
    {
        using var dlg = new OpenFileDialog { Multiselect = true, Filter = "엑셀·CSV·글|*.xls;*.xlsx;*.csv;*.txt" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _c = MoneyHelper.NewContext(_db, DateTime.Today);
        var rows = new List<MoneyHelperRow>();
        var unread = new List<string>();
        // A failure in one file becomes an unread message, and the remaining files are still read.
        foreach (var path in dlg.FileNames)
        {
            try
            {
                var (items, skipped) = MoneyHelper.ReadFile(path, DateTime.Today);
                rows.AddRange(MoneyHelper.Classify(_c, items));
                unread.AddRange(skipped);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or InvalidOperationException)
            { unread.Add(Path.GetFileName(path) + ": " + ex.Message); }
        }
        Add(rows, unread);
    }

    private async Task ReadCaptureAsync()
    {
        using var dlg = new OpenFileDialog { Filter = "사진|*.jpg;*.jpeg;*.png" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var result = await AiVisionService.ScanAsync(_db, dlg.FileName, AiScanPurpose.MoneyHelper);
            // The page may have been closed while the scan was awaited; a disposed page adds
            // nothing.
            if (IsDisposed) return;
            _c = MoneyHelper.NewContext(_db, DateTime.Today);
            Add(MoneyHelper.Classify(_c, MoneyHelper.FromAi(result, MoneyHelper.InputCapture, dlg.FileName, DateTime.Today)), []);
        }
        catch (Exception ex) when (ex is AiServiceException or InvalidOperationException or HttpRequestException or TaskCanceledException)
        { MessageBox.Show(this, "사진을 읽지 못했습니다: " + ex.Message, "캡처 사진 읽기"); }
    }

    private void Touched(MoneyHelperRow row)
    {
        _db.UpdateMoneyQueueRow(row);
        Fill();
    }

    private void PickPartner()
    {
        // Expense rows have no partner to pick.
        if (Current is not { } row || row.Kind == MoneyHelper.Expense) return;
        var pick = MoneyHelperPartnerPicker.Show(FindForm() ?? (IWin32Window)this, _c, row);
        if (pick is null) return;
        row.PartnerPicked = true;
        // ForgetWho is the opposite of the picker's Remember choice.
        row.ForgetWho = !pick.Remember;
        MoneyHelper.Connect(_c, row, pick.Partner);
        Touched(row);
    }

    private void ToExpense()
    {
        if (Current is not { } row) return;
        var pick = MoneyExpensePicker.Show(FindForm() ?? (IWin32Window)this, _db, row);
        if (pick is null) return;
        MoneyHelper.ToExpense(_c, row, pick.Category, pick.Where, pick.Method);
        Touched(row);
    }

    private void Remove()
    {
        if (Current is not { } row) return;
        // Removes the row from both the database queue and the list, with no confirmation.
        _db.DeleteMoneyQueueRows([row.QueueId]);
        _rows.Remove(row);
        Fill();
    }

    private List<MoneyRecordResult> Record(bool ask)
    {
        var picked = _rows.Where(r => r.Include).ToList();
        if (picked.Count == 0) return new();
        if (ask && MessageBox.Show(this, $"체크한 {picked.Count}줄을 장부에 기록할까요?", "장부에 기록", MessageBoxButtons.YesNo) != DialogResult.Yes) return new();
        _c = MoneyHelper.NewContext(_db, DateTime.Today);
        var results = MoneyHelper.Record(_c, picked, DateTime.Now);
        // Only results with a payment id are removed from the list. Failed rows stay checked so
        // the user can try again.
        foreach (var r in results.Where(r => r.PaymentId > 0))
        {
            // 지출은 대기 줄을 따로 빼야 한다(수금·지급은 기록하며 빠졌다).
            if (r.Row.Kind == MoneyHelper.Expense && r.Row.QueueId > 0) _db.DeleteMoneyQueueRows([r.Row.QueueId]);
            _rows.Remove(r.Row);
        }
        Fill();
        var failed = results.Where(r => r.PaymentId == 0).ToList();
        if (ask)
            MessageBox.Show(this, $"기록 {results.Count - failed.Count}건" + (failed.Count > 0 ? $" · 못 함 {failed.Count}건\n\n"
                + string.Join("\n", failed.Select(f => $"{f.Row.Who} {UiHelpers.Money(f.Row.Amount)}원: {f.Error}")) : "")
                + (results.Any(r => r.BankLinked) ? $"\n은행 내역과 이은 줄 {results.Count(r => r.BankLinked)}건" : ""), "장부에 기록");
        return results;
    }

    /// <summary>윗줄 바로가기에 입출금 도우미를 한 번만 더한다(이미 있거나 18칸이 찼으면 두고, 다시 묻지 않는다).</summary>
    internal static List<string> PinOnce(AppDb db, List<string> keys, string settingKey)
    {
        // The flag is saved before the checks, so the pin is tried only once. If the key is
        // already present or the bar already holds 18 keys, it is still never tried again. For
        // example, 17 keys without money_helper become 18.
        const string pinnedKey = "toolbar.money_helper_pinned";
        if (db.GetSetting(pinnedKey, "") == "1") return keys;
        db.SaveSetting(pinnedKey, "1");
        if (keys.Contains("money_helper") || keys.Count >= 18) return keys;
        var pinned = keys.ToList();
        pinned.Add("money_helper");
        db.SaveSetting(settingKey, string.Join(",", pinned));
        return pinned;
    }

    // ── 수금·지급 수정 창에서 쓰는 출처 보기 ──

    /// <summary>도우미로 들어온 수금·지급이면 그 출처(원문·파일·날짜), 손으로 넣었으면 null.</summary>
    internal static PaymentSource? SourceOf(AppDb db, PaymentRecord payment)
        => db.GetPaymentSources().TryGetValue(payment.Id, out var s) ? s : null;

    /// <summary>
    /// The actual date is added only when it falls on a different day from the booked date.
    /// </summary>
    internal static string SourceLabel(PaymentSource source)
        => $"🔎 {source.InputKind}으로 들어옴 · {source.Label}" + (source.ActualDate.Date != source.BookedDate.Date ? $" · 실제 {source.ActualDate:M/d}" : "");

    internal static void ShowSource(IWin32Window owner, PaymentSource source)
    {
        // The file line appears only when a file path was recorded.
        var text = $"들어온 길: {source.InputKind} ({source.Label})\n실제 거래일 {source.ActualDate:yyyy-MM-dd} · 장부일 {source.BookedDate:yyyy-MM-dd}\n"
                   + $"기록한 때 {source.RecordedAt:yyyy-MM-dd HH:mm}\n"
                   + (source.FilePath.Length > 0 ? "파일: " + source.FilePath + "\n" : "")
                   + "\n원문:\n" + source.RawText;
        MessageBox.Show(owner, text, "입출금 도우미 원문");
    }
}
