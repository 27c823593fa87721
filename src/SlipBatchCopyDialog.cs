namespace JalvaTec;

/// <summary>
/// 일괄 복사 등록 — 체크한 전표를 한 날짜로 각각 복사해 저장한다.
/// 체크/새 날짜가 바뀔 때마다 건수와 합계를 다시 보여 준다.
/// </summary>
sealed class SlipBatchCopyDialog : Form
{
    readonly AppDb _db;
    readonly List<long> _ids;
    readonly TransactionKind _kind;
    readonly DateTimePicker _date = new() { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = DateTime.Today };
    readonly DataGridView _grid = UiHelpers.Grid("SlipBatchCopy");
    readonly Label _info = new() { AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 8, 12, 0) };
    readonly Button _ok = UiHelpers.PrimaryButton("등록");
    /// <summary>
    /// Each grid row's Tag holds its index in _rows, set by Reload. Picked returns those indexes,
    /// so they still match after the grid is sorted.
    /// </summary>
    List<SlipBatchCopy.Row> _rows = [];

    /// <summary>켜 두면 저장한 뒤 안내 창을 띄우지 않는다.</summary>
    internal static bool Quiet;

    /// <summary>새 날짜로 복사한 새 전표 — [등록]을 누르면 채워진다.</summary>
    internal List<long> NewIds { get; private set; } = [];

    internal SlipBatchCopyDialog(AppDb db, List<long> ids, TransactionKind kind)
    {
        _db = db;
        _ids = ids;
        _kind = kind;
        var label = kind == TransactionKind.Sale ? "매출 전표(거래명세표)" : "매입 전표";
        Text = $"일괄 복사 등록 — {label} {ids.Count}건, 날짜만 바꿔서";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 560);
        MinimumSize = new Size(680, 420);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 12, 4), WrapContents = true };
        head.Controls.Add(new Label { Text = "새 날짜:", AutoSize = true, Margin = new Padding(0, 6, 4, 0), Font = UiHelpers.HeaderFont });
        head.Controls.Add(_date);
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        (string Text, DateTime Day)[] quick = [("오늘", today), ("전월 말일", monthStart.AddDays(-1)), ("이번 달 말일", monthStart.AddMonths(1).AddDays(-1))];
        foreach (var (text, day) in quick)
        {
            var b = UiHelpers.QuickRangeButton(text);
            // Each foreach pass has its own day, so every button sets its own date.
            b.Click += (_, _) => _date.Value = day;
            head.Controls.Add(b);
        }

        var note = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(12, 0, 12, 6),
            ForeColor = UiTheme.TextSecondary,
            Text = "품목·수량·단가·금액·메모는 원본 그대로, 날짜만 바뀝니다. 수금·세금계산서는 옮기지 않습니다.\n같은 거래처·같은 날·같은 금액 전표가 이미 있으면 빼 두었습니다(두 번 등록 방지 — 넣으려면 체크)."
        };

        _grid.ReadOnly = false;                  // 체크박스만 편집한다 — 다른 칸은 열마다 읽기 전용이다
        _grid.AllowUserToAddRows = false;
        _grid.Dock = DockStyle.Fill;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.RowHeadersVisible = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "등록", Width = 50 });
        foreach (var (name, header, width) in new[] { ("Date", "원본 날짜", 95), ("Partner", "거래처", 170), ("Items", "품목", 220), ("Total", "합계", 100), ("Check", "확인", 200) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        UiHelpers.RightAlign(_grid, "Total");
        // Committing as soon as the box is dirty makes CellValueChanged fire on the click itself,
        // so the count and button update without leaving the cell.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == CheckColumn) UpdateInfo(); };

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 10) };
        var cancel = UiHelpers.OutlineButton("닫기");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        _ok.Click += (_, _) => SaveNow();
        bottom.Controls.Add(_ok);
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(_info);

        CancelButton = cancel;
        Controls.Add(_grid);
        Controls.Add(note);
        Controls.Add(head);
        Controls.Add(bottom);
        // A new date rebuilds every row, so ticks go back to the duplicate-based default for that
        // date.
        _date.ValueChanged += (_, _) => Reload();
        Reload();
    }

    void Reload()
    {
        _rows = SlipBatchCopy.Plan(_db, _ids, _date.Value);
        _grid.Rows.Clear();
        var index = 0;
        foreach (var r in _rows)
        {
            var src = r.Source;
            // A slip with three lines shows the first product plus " 외 2건". A slip with no lines
            // shows "-".
            var items = src.Lines.Count == 0 ? "-" : src.Lines[0].ProductName + (src.Lines.Count > 1 ? $" 외 {src.Lines.Count - 1}건" : "");
            // A row starts ticked unless it is flagged as a likely duplicate on the new date.
            var row = _grid.Rows.Add(!r.Duplicate, src.Date.ToString("yyyy-MM-dd"), src.PartnerName, items, UiHelpers.Money(r.Total), r.Duplicate ? $"⚠ {_date.Value:MM-dd}에 같은 금액 전표 있음" : "");
            _grid.Rows[row].Tag = index++;
            if (r.Duplicate) _grid.Rows[row].Cells["Check"].Style.ForeColor = UiTheme.Warning;
        }
        UpdateInfo();
    }

    const int CheckColumn = 0;           // 등록 꺾쇠 칸 — "등록" 열을 맨 앞에서 추가한다
    const string PickColumn = "Pick";
    /// <summary>
    /// Only a boxed true counts as picked. Null or false is unticked. A row whose Tag is not set
    /// yet is passed over: Mono raises CellValueChanged while Rows.Add fills the row, before Reload
    /// sets the Tag, and Reload counts again at its end.
    /// </summary>
    List<int> Picked() => Enumerable.Range(0, _grid.Rows.Count).Where(i => _grid.Rows[i].Cells[PickColumn].Value is true && _grid.Rows[i].Tag is int).Select(i => (int)_grid.Rows[i].Tag!).ToList();

    void UpdateInfo()
    {
        var picked = Picked();
        _info.Text = $"{picked.Count}건 · 합계 {UiHelpers.Money(picked.Sum(i => _rows[i].Total))}원 → {_date.Value:yyyy-MM-dd}";
        _ok.Text = $"{picked.Count}건 등록";
        // The button is disabled at zero, and SaveNow also returns early, so Save is never called
        // with nothing picked.
        _ok.Enabled = picked.Count > 0;
    }

    // 저장 — 체크한 전표를 새 날짜로 등록하고, 등록한 게 있으면 OK 로 닫는다.
    void SaveNow()
    {
        var picked = Picked();
        if (picked.Count == 0) return;
        var date = _date.Value.Date;
        var (ids, skipped) = SlipBatchCopy.Save(_db, picked.Select(i => _rows[i].Source), date);
        // NewIds is set whether or not the message is shown.
        NewIds = ids;
        if (!Quiet)
        {
            var hint = _kind == TransactionKind.Sale && ids.Count > 0
                ? "\n\n새 전표는 체크해 두었습니다 — 거래명세표는 오른쪽 클릭 [선택한 거래명세서 일괄 인쇄]로 뽑을 수 있습니다.\n세금계산서는 원장에서 새 전표를 체크하고 오른쪽 클릭 [세금계산서·계산서 발행]으로 끊습니다(거래처별 한 장)."
                : "";
            MessageBox.Show(this, $"{date:yyyy-MM-dd} 새 전표 {ids.Count}건을 등록했습니다." + (skipped.Count > 0 ? "\n\n" + string.Join("\n", skipped) : "") + hint, "일괄 복사 등록", MessageBoxButtons.OK, skipped.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        // The result is OK only when at least one new slip was saved. If every pick was skipped,
        // the dialog closes as Cancel.
        DialogResult = ids.Count > 0 ? DialogResult.OK : DialogResult.Cancel;
    }

    internal void SetDateForTest(DateTime d) => _date.Value = d;
    internal bool PickedForTest(int row) => _grid.Rows[row].Cells[PickColumn].Value is true;
    internal void SaveForTest() => SaveNow();
}
