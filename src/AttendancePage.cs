/*
 * An editable month grid of attendance per employee and day. LoadRows rebuilds the columns and
 * rows from the saved month and keeps those records in _saved as the baseline. Every cell edit
 * goes through SetCell, which compares against that baseline and keeps only real differences in
 * _changed. Save writes _changed in one call and reloads. Changing the month or adding leave first
 * asks whether to save or drop pending edits, and activation reloads only when nothing is pending,
 * because LoadRows clears _changed.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 근태관리대장 — 직원 × 날짜 표에 출근·지각·조퇴·결근·연차·반차를 적는다. 칸을 누르면 상태가 돌아가고, 오른쪽 단추로
/// 골라 넣을 수도 있다. [저장]하면 고친 칸을 한 번에 적는다. 연차·반차는 연월차관리대장의 '사용'에 바로 잡힌다.
/// </summary>
internal sealed class AttendancePage : UserControl, IPageActivated
{
    /// <summary>연차·반차 글씨색 — 연월차관리대장도 미리 넣은 연차를 이 색으로 보인다.</summary>
    internal static readonly Color LeaveInk = Color.FromArgb(13, 118, 110);

    /// <summary>칸에 넣을 수 있는 상태(빈 칸 = 기록 없음).</summary>
    internal static readonly string[] Statuses = ["출근", "지각", "조퇴", "결근", "휴가", "반차"];

    private readonly AppDb _db;
    private readonly DateTimePicker _month = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy년 M월", ShowUpDown = true, Width = 110 };
    private readonly DataGridView _grid = UiHelpers.Grid("Attendance");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label _upcoming = new StandardIconLabel { AutoSize = true, ForeColor = LeaveInk, Padding = new Padding(0, 4, 0, 4) };
    /// <summary>
    /// Keyed by (employee id, yyyy-MM-dd date), holds edits that differ from _saved; an empty
    /// status marks a saved record to be cleared.
    /// </summary>
    private readonly Dictionary<(long, string), (string Status, string Memo)> _changed = new();
    private List<Employee> _emps = [];
    private Dictionary<(long, string), AttendanceRecord> _saved = new();
    /// <summary>
    /// True while LoadRows rebuilds the grid, so a ConfirmDiscard call during that time returns
    /// true without a prompt.
    /// </summary>
    private bool _loading;
    internal static bool SuppressMessagesForTest;

    public void OnActivated() { if (_changed.Count == 0) LoadRows(); }

    public AttendancePage(AppDb db)
    {
        _db = db;
        // Set before ValueChanged is hooked, so it does not trigger a load; the constructor loads
        // once at its end.
        _month.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var (main, bar) = ContractArchivePage.PageFrame(this, "🗓 근태관리대장",
            "칸을 누르면 출근 → 지각 → 조퇴 → 결근 → 휴가(연차) → 반차 → 빈칸 순으로 바뀝니다.\n· 오른쪽 단추로 골라 넣을 수도 있습니다.\n· 일요일·공휴일 출근은 휴일근로로 급여관리대장에 표시됩니다.", 2);
        var prev = UiHelpers.ToolbarButton("◀");
        prev.Click += (_, _) => _month.Value = _month.Value.AddMonths(-1);
        var next = UiHelpers.ToolbarButton("▶");
        next.Click += (_, _) => _month.Value = _month.Value.AddMonths(1);
        // A month change reloads only after ConfirmDiscard has saved or dropped the pending edits.
        _month.ValueChanged += (_, _) => { if (ConfirmDiscard()) LoadRows(); };
        var save = UiHelpers.ToolbarPrimaryButton("💾 저장");
        save.Click += (_, _) => Save();
        var leave = UiHelpers.ToolbarButton("🏖 연차 넣기");
        leave.Click += (_, _) => AddLeave();
        bar.Controls.AddRange([prev, _month, next, save, leave]);
        main.Controls.Add(bar, 0, 0);
        main.Controls.Add(_upcoming, 0, 1);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // The grid is read-only, so edits come only from these clicks. Clicks on the header row or
        // on the Id, Name and Sum columns are ignored because DayOf gives 0 for them.
        _grid.CellClick += (_, e) => { if (e.RowIndex >= 0 && DayOf(e.ColumnIndex) > 0) Cycle(e.RowIndex, e.ColumnIndex); };
        _grid.CellMouseClick += (_, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && DayOf(e.ColumnIndex) > 0) ShowMenu(e.RowIndex, e.ColumnIndex); };
        main.Controls.Add(_grid, 0, 2);
        main.Controls.Add(_status, 0, 3);
        LoadRows();
    }

    private DateTime Month => new(_month.Value.Year, _month.Value.Month, 1);

    /// <summary>
    /// Day columns are named D1 to D31, so the number after D is the day; any other column, or
    /// index -1, gives 0. Example: column D15 gives 15.
    /// </summary>
    private int DayOf(int col) => col >= 0 && _grid.Columns[col].Name.StartsWith("D", StringComparison.Ordinal)
        && int.TryParse(_grid.Columns[col].Name[1..], out var d) ? d : 0;

    /// <summary>
    /// One-character mark for each known status; an unknown status shows its first character and an
    /// empty one shows nothing.
    /// </summary>
    private static string Short(string status) => status switch
    {
        "출근" => "○", "지각" => "지", "조퇴" => "조", "결근" => "✕", "휴가" => "연", "반차" => "반", _ => status.Length > 0 ? status[..1] : "",
    };

    private bool ConfirmDiscard()
    {
        // Returns true when it is fine to move on: nothing pending, a load in progress, or tests
        // suppressing prompts. Yes saves, No drops the edits, and Cancel returns false and keeps
        // them.
        if (_loading || _changed.Count == 0 || SuppressMessagesForTest) return true;
        var r = MessageBox.Show(this, $"저장하지 않은 근태 {_changed.Count}칸이 있습니다. 저장할까요?", "근태관리대장", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (r == DialogResult.Yes) { Save(); return true; }
        if (r == DialogResult.No) { _changed.Clear(); return true; }
        return false;
    }

    internal void LoadRows()
    {
        _loading = true;
        _changed.Clear();
        var month = Month;
        var ym = month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var records = _db.GetAttendanceMonth(ym);
        // When the month holds several records for one employee and date, the last one returned
        // wins.
        _saved = records.GroupBy(r => (r.EmployeeId, r.WorkDate)).ToDictionary(g => g.Key, g => g.Last());
        // Inactive employees are listed only when they have a record in this month.
        _emps = _db.GetEmployees(true).Where(e => e.IsActive || records.Any(r => r.EmployeeId == e.Id)).ToList();

        _grid.SuspendLayout();
        _grid.Rows.Clear();
        _grid.Columns.Clear();
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "직원", Width = 80, Frozen = true });
        int days = DateTime.DaysInMonth(month.Year, month.Month);
        for (int d = 1; d <= days; d++)
        {
            var date = month.AddDays(d - 1);
            // The header shows the day and its weekday letter; DayOfWeek is 0 for Sunday, which
            // matches the first letter of the weekday string.
            var col = new DataGridViewTextBoxColumn
            {
                Name = "D" + d, HeaderText = d + "\n" + "일월화수목금토"[(int)date.DayOfWeek], Width = 34,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter },
            };
            // Days that are not scheduled work days are shaded. Saturday headers are blue, other
            // off days use the danger colour, and the tooltip carries the holiday name.
            if (!PayrollCalc.IsScheduledDay(date))
            {
                col.DefaultCellStyle.BackColor = Color.FromArgb(243, 244, 246);
                col.HeaderCell.Style.ForeColor = date.DayOfWeek == DayOfWeek.Saturday ? Color.FromArgb(37, 99, 235) : UiTheme.Danger;
                col.ToolTipText = KoreanDayStyle.HolidayName(date);
            }
            _grid.Columns.Add(col);
        }
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sum", HeaderText = "이달 요약", Width = 320, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        foreach (var e in _emps)
        {
            int row = _grid.Rows.Add();
            _grid.Rows[row].Cells["Id"].Value = e.Id;
            _grid.Rows[row].Cells["Name"].Value = e.Name;
            if (!e.IsActive) _grid.Rows[row].Cells["Name"].Style.ForeColor = Color.Gray;
            // Only days with a saved record are painted; other cells stay empty and have no Tag.
            for (int d = 1; d <= days; d++)
                if (_saved.TryGetValue((e.Id, month.AddDays(d - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), out var rec))
                    Paint(row, d, rec.Status, rec.Memo);
            Summarize(row);
        }
        _grid.ResumeLayout();
        _loading = false;
        var upcoming = LeaveEntry.UpcomingFrom(_db, _emps, DateTime.Today);
        // Lists at most eight upcoming leave entries and counts the rest. Example: 11 entries show
        // eight plus a count of 3.
        _upcoming.Text = upcoming.Count == 0 ? "" : "🏖 다가오는 연차: " + string.Join(" · ", upcoming.Take(8).Select(LeaveEntry.Describe)) + (upcoming.Count > 8 ? $" 외 {upcoming.Count - 8}건" : "");
        _upcoming.Visible = upcoming.Count > 0;
        UpdateStatus();
    }

    private void Paint(int row, int day, string status, string memo)
    {
        var cell = _grid.Rows[row].Cells["D" + day];
        cell.Value = Short(status);
        // The full status lives in Tag, which Cycle and Summarize read; the cell text is only the
        // short mark.
        cell.Tag = status;
        cell.ToolTipText = status + (memo.Length > 0 ? " — " + memo : "");
        cell.Style.ForeColor = status is "휴가" or "반차" ? LeaveInk : status == "결근" ? UiTheme.Danger : status is "지각" or "조퇴" ? UiTheme.WarningDark : Color.Empty;
        cell.Style.Font = status is "휴가" or "반차" ? UiHelpers.HeaderFont : null;
    }

    /// <summary>
    /// Builds the summary from the cell Tags rather than from _saved, so unsaved edits are counted;
    /// memos are left empty because the summary does not use them.
    /// </summary>
    private void Summarize(int row)
    {
        var id = Convert.ToInt64(_grid.Rows[row].Cells["Id"].Value);
        var month = Month;
        var recs = new List<AttendanceRecord>();
        for (int d = 1; d <= DateTime.DaysInMonth(month.Year, month.Month); d++)
            if (_grid.Rows[row].Cells["D" + d].Tag is string st && st.Length > 0)
                recs.Add(new AttendanceRecord(0, id, month.AddDays(d - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), st, ""));
        _grid.Rows[row].Cells["Sum"].Value = PayrollCalc.Summarize(month.Year, month.Month, recs).Describe();
    }

    /// <summary>칸의 상태를 바꾸고 저장할 목록에 올린다.</summary>
    internal void SetCell(int row, int day, string status)
    {
        var id = Convert.ToInt64(_grid.Rows[row].Cells["Id"].Value);
        var date = Month.AddDays(day - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // An edit keeps the memo of the saved record for that day.
        var memo = _saved.TryGetValue((id, date), out var rec) ? rec.Memo : "";
        Paint(row, day, status, memo);
        // Setting a cell back to its saved status, or clearing a day that had no record, removes
        // the pending edit; anything else is stored, and clearing drops the memo. Example: a saved
        // 출근 set to 지각 and then back to 출근 from the menu leaves nothing pending.
        if (rec is not null && rec.Status == status) _changed.Remove((id, date));
        else if (rec is null && status.Length == 0) _changed.Remove((id, date));
        else _changed[(id, date)] = (status, status.Length == 0 ? "" : memo);
        // Pending cells get a pale yellow background, and cells that match the saved value again
        // lose it.
        _grid.Rows[row].Cells["D" + day].Style.BackColor = _changed.ContainsKey((id, date)) ? Color.FromArgb(254, 249, 195) : Color.Empty;
        Summarize(row);
        UpdateStatus();
    }

    private void Cycle(int row, int col)
    {
        var now = _grid.Rows[row].Cells[col].Tag as string ?? "";
        // IndexOf gives -1 for an empty cell, so cycling starts at 출근. For 반차, i is 5 and 6 is not
        // below the 6 statuses, so the cell goes empty.
        int i = Array.IndexOf(Statuses, now);
        SetCell(row, DayOf(col), i + 1 < Statuses.Length ? Statuses[i + 1] : "");
    }

    private void ShowMenu(int row, int col)
    {
        var menu = new ContextMenuStrip();
        foreach (var st in Statuses.Append(""))
        {
            var s = st;
            menu.Items.Add(s.Length == 0 ? "지우기" : s == "휴가" ? "휴가(연차 1일)" : s == "반차" ? "반차(0.5일)" : s, null, (_, _) => SetCell(row, DayOf(col), s));
        }
        // The menu is disposed after it closes, with the disposal deferred through BeginInvoke
        // until the current close handling has finished.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        UiHelpers.ShowMenuAtCursorSmart(menu);
    }

    /// <summary>고친 칸을 한 번에 적는다(한 트랜잭션).</summary>
    internal void Save()
    {
        // Nothing is written or logged when no cell changed.
        if (_changed.Count == 0) return;
        // The count is taken before the write because the LoadRows call below clears _changed.
        var n = _changed.Count;
        _db.SetAttendanceMany(_changed.Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Value.Status, kv.Value.Memo)).ToList());
        _db.LogActivity("인사", "근태 저장", $"{Month:yyyy-MM} {n}칸");
        LoadRows();
        if (!SuppressMessagesForTest) UiHelpers.ShowToast(this, $"근태 {n}칸을 저장했습니다.", UiHelpers.SaleColor);
    }

    /// <summary>연차 넣기 창에서 고른 날들을 휴가·반차로 바로 적는다.</summary>
    private void AddLeave()
    {
        // Pending edits must be saved or dropped first, because the reload after adding leave
        // clears them.
        if (!ConfirmDiscard()) return;
        // Preselects the employee on the current row, or 0 when no row is current.
        var current = _grid.CurrentRow?.Cells["Id"].Value is { } v ? Convert.ToInt64(v) : 0L;
        using var dlg = new LeaveEntryDialog(_db, _db.GetEmployees(false), current);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Dates.Count == 0) return;
        // Every chosen date gets the same status, 반차 when Half is set and 휴가 otherwise, and the
        // same memo. The rows go straight to the store without passing through _changed.
        _db.SetAttendanceMany(dlg.Dates.Select(d => (dlg.EmployeeId, d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), dlg.Half ? "반차" : "휴가", dlg.Memo)).ToList());
        _db.LogActivity("인사", "연차 넣기", $"{dlg.Dates[0]:yyyy-MM-dd} 등 {dlg.Dates.Count}일");
        LoadRows();
    }

    private void UpdateStatus()
    {
        var month = Month;
        // Shows the month's scheduled work days and the number of employees listed, plus the
        // pending cell count when there are unsaved edits.
        _status.Text = $"  {month:yyyy년 M월} 소정근로일 {PayrollCalc.WorkDays(month.Year, month.Month)}일 · 직원 {_emps.Count}명"
            + (_changed.Count > 0 ? $" · ✏ 저장 안 한 칸 {_changed.Count}개 — [저장]을 누르세요" : "");
    }

    internal void SetMonthForTest(DateTime month) => _month.Value = month;
    internal int RowOfForTest(long employeeId) => _grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToInt64(r.Cells["Id"].Value) == employeeId).Index;
    internal string SummaryForTest(int row) => Convert.ToString(_grid.Rows[row].Cells["Sum"].Value) ?? "";
    internal int ChangedCountForTest => _changed.Count;
}
