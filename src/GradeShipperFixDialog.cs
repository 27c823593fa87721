/*
 * Lets an operator review the distinct values found in the grade field of purchase lines and move
 * the checked ones into the shipper field. Reload asks GradeShipperFix.FindCandidates for the
 * values, optionally limited to purchases on or after the picked date. It fills one grid row per
 * candidate, pre-checks the box from the candidate's Suggested flag, and keeps the candidate
 * object in the row's Tag. ApplyFix collects the checked values, asks for confirmation, passes
 * them to GradeShipperFix.Apply with the same date limit, reports the result and backup path, and
 * then reloads the list.
 */
namespace JalvaTec;

/// <summary>
/// 등급 항목 이름 → 출하자 이동(운영자) — 매입 줄 등급 칸의 값들을 보여 주고, 사람 이름으로 보이는 것은 미리 체크한다.
/// 고른 값만 백업 뒤 출하자 칸으로 옮긴다.
/// </summary>
internal sealed class GradeShipperFixDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly DataGridView _grid = UiHelpers.Grid("GradeShipperFix");
    private readonly CheckBox _useFrom = new() { Text = "이 날짜 이후 매입만", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// The picker stays disabled until _useFrom is checked, and its default start is six months
    /// before today.
    /// </summary>
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Short, Width = 115, Value = DateTime.Today.AddMonths(-6), Enabled = false };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(8, 6, 0, 0), ForeColor = UiTheme.TextSecondary };

    public GradeShipperFixDialog(AppDb db)
    {
        _db = db;
        Text = "등급 항목 이름 → 출하자 이동";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 600);
        Font = UiHelpers.BaseFont;

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "옮김", Width = 50 });
        foreach (var (name, head) in new[] { ("Value", "등급 칸 값"), ("Lines", "매입 줄"), ("Products", "품목 수"), ("First", "처음"), ("Last", "마지막"), ("Hint", "판단") })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, ReadOnly = true });

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        var reload = UiHelpers.SoftButton("다시 찾기");
        reload.Click += (_, _) => Reload();
        // Toggling the checkbox both enables the picker and re-runs the search, so the grid
        // follows the current filter.
        _useFrom.CheckedChanged += (_, _) => { _from.Enabled = _useFrom.Checked; Reload(); };
        // Every date change re-queries. While _useFrom is unchecked, From ignores the date, so the
        // search result stays the same.
        _from.ValueChanged += (_, _) => Reload();
        top.Controls.AddRange(new Control[] { _useFrom, _from, reload });

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var close = UiHelpers.OutlineButton("닫기");
        close.DialogResult = DialogResult.Cancel;
        var apply = UiHelpers.PrimaryButton("체크한 값 옮기기");
        apply.Click += (_, _) => ApplyFix();
        bottom.Controls.AddRange(new Control[] { close, apply });

        // WinForms docks from the last-added control backwards. The top bar therefore sits above
        // the explanation label, the status label lands under the button row, and the grid fills
        // what remains.
        Controls.Add(_grid);
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 0), ForeColor = UiTheme.TextSecondary,
            Text = "매입 줄의 '등급' 칸에 들어간 사람 이름(출하자)을 '출하자' 칸으로 옮깁니다. 이름으로 보이는 값은 미리 체크했습니다 — 등급이면 체크를 푸세요. 옮기기 전에 장부를 백업합니다." });
        Controls.Add(top);
        Controls.Add(bottom);
        Controls.Add(_status);
        CancelButton = close;
        // The first search runs here, so the grid is already filled when the dialog appears.
        Reload();
    }

    /// <summary>
    /// Null means no date limit. Date drops the time, so the filter starts at midnight of the
    /// chosen day.
    /// </summary>
    private DateTime? From => _useFrom.Checked ? _from.Value.Date : null;

    private void Reload()
    {
        _grid.Rows.Clear();
        var candidates = GradeShipperFix.FindCandidates(_db, From);
        foreach (var c in candidates)
        {
            // The first cell is the checkbox, set from Suggested, so values that look like names
            // start checked and carry the hint text.
            var i = _grid.Rows.Add(c.Suggested, c.Value, c.Lines, c.Products, c.FirstDate, c.LastDate, c.Suggested ? "이름으로 보임" : "");
            // The candidate is kept in Tag so that ApplyFix reads its Value rather than the
            // displayed cell text.
            _grid.Rows[i].Tag = c;
        }
        _status.Text = candidates.Count == 0 ? "등급 칸에 값이 있는 매입 줄이 없습니다." : $"등급 칸 값 {candidates.Count}개 · 이름으로 보이는 값 {candidates.Count(c => c.Suggested)}개";
    }

    private void ApplyFix()
    {
        // EndEdit commits a checkbox the user just clicked. Without it, the last toggle can still
        // be pending in the editor, and its cell Value would not yet be true.
        _grid.EndEdit();
        // Only a cell whose value is boolean true counts. An untouched cell with a null value is
        // treated as unchecked.
        var values = _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["Sel"].Value is true)
            .Select(r => ((GradeShipperFix.Candidate)r.Tag!).Value).ToList();
        if (values.Count == 0) { _status.Text = "옮길 값을 체크하세요."; return; }
        // The prompt lists at most eight values and adds an ellipsis when there are more. For
        // example, 10 checked values show the first 8 followed by "…".
        if (MessageBox.Show(this, $"값 {values.Count}개({string.Join(", ", values.Take(8))}{(values.Count > 8 ? " …" : "")})를 출하자 칸으로 옮깁니다.\n장부를 먼저 백업합니다. 진행할까요?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try
        {
            var result = GradeShipperFix.Apply(_db, values, From);
            // An empty BackupPath leaves out the backup line. Ok chooses between the information
            // and warning icons.
            MessageBox.Show(this, result.Message + (result.BackupPath.Length > 0 ? "\n백업: " + result.BackupPath : ""), Text,
                MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The list is re-read whether Apply reported success, a warning, or a caught failure.
        Reload();
    }
}
