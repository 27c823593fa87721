using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 위생점검 일지 — 하루 한 장. 업종별 점검 항목(온도는 숫자, 나머지는 적합/부적합)과 조치를 적고 저장한다.
/// 저장한 일지를 고치면 예전 판은 이력으로 남는다. 월간 점검표(A4 가로)를 PNG로 저장할 수 있다.
/// </summary>
internal sealed class HygieneLogPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly ComboBox _template = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _checker = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 160, MaxLength = 80 };
    private readonly DataGridView _grid = UiHelpers.Grid("HygieneLog");
    private readonly TextBox _note = new() { Dock = DockStyle.Bottom, Height = 54, Multiline = true, PlaceholderText = "메모(특이사항)" };
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 28, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextSecondary, Padding = new(4, 4, 0, 0) };
    /// <summary>불러온 일지의 판(-1 = 아직 없음). 저장할 때 그사이 바뀌었는지 본다.</summary>
    private int _revision = -1;
    private bool _loading;

    public HygieneLogPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PageBg;
        Padding = new Padding(6);

        _template.Items.AddRange(HygieneTemplates.Names);
        var saved = db.GetSetting("hygiene.template", "");
        _template.SelectedItem = HygieneTemplates.Names.Contains(saved) ? saved : HygieneTemplates.Butcher;

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "점검 항목", ReadOnly = true, Width = 300 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Standard", HeaderText = "기준", ReadOnly = true, Width = 240 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "결과(온도 ℃ 또는 적합/부적합)", Width = 200 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Action", HeaderText = "조치", Width = 260 });
        _grid.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) Mark(_grid.Rows[e.RowIndex]); };
        _grid.DataError += (_, e) => e.ThrowException = false;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🧼 위생점검 일지", "하루 한 장 — 온도는 숫자로, 나머지는 적합/부적합으로 적고 부적합은 조치를 남깁니다."));
        bar.Controls.AddRange(new Control[]
        {
            _date, _template, new Label { Text = "점검자", AutoSize = true, Padding = new Padding(6, 8, 0, 0) }, _checker,
            Tool("✔ 모두 적합", AllOk), Tool("💾 저장", Save), Tool("담당자 목록", EditCheckers), Tool("항목 편집", EditItems),
            Tool("🖨 이 달 점검표", MonthSheet)
        });

        Controls.Add(_grid);
        Controls.Add(_note);
        Controls.Add(bar);
        Controls.Add(_status);
        _date.ValueChanged += (_, _) => LoadDay();
        _template.SelectedIndexChanged += (_, _) =>
        {
            if (_loading) return;
            _db.SaveSetting("hygiene.template", (string)_template.SelectedItem!);
            LoadDay();
        };
        OnActivated();
    }

    private Button Tool(string text, Action click) => FishTracePage.Tool(this, "위생점검 일지", text, click);

    public void OnActivated()
    {
        _checker.Items.Clear();
        _checker.Items.AddRange(HygieneCheckers.Load(_db).Cast<object>().ToArray());
        LoadDay();
    }

    private string Day => _date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>그날 일지가 있으면 그대로, 없으면 업종의 항목을 빈 칸으로 띄운다.</summary>
    private void LoadDay()
    {
        _loading = true;
        try
        {
            var log = _db.GetHygieneLog(Day);
            _revision = log?.Revisions ?? -1;
            if (log != null && HygieneTemplates.Names.Contains(log.Template)) _template.SelectedItem = log.Template;
            var results = log?.Results ?? HygieneTemplates.Load(_db, (string)_template.SelectedItem!)
                .Select(i => new HygieneResult(i.Name, i.Standard, i.Max, "", "")).ToList();
            _checker.Text = log?.Checker ?? HygieneCheckers.Default(_db);
            _note.Text = log?.Note ?? "";
            _grid.Rows.Clear();
            foreach (var r in results)
            {
                var i = _grid.Rows.Add(r.Name, r.Standard, r.Value, r.Action);
                _grid.Rows[i].Tag = r;
                Mark(_grid.Rows[i]);
            }
            var history = log == null ? 0 : _db.GetHygieneHistoryCount(Day);
            _status.Text = log == null ? $"{Day} 일지 미작성"
                : $"{Day} 저장됨 {log.SavedAt}" + (history > 0 ? $" · 고친 기록 {history}회" : "")
                  + (!log.Complete ? " · 빈 항목 있음" : log.Bad > 0 ? $" · 부적합 {log.Bad}건" : " · 모두 적합");
        }
        finally { _loading = false; }
    }

    private HygieneResult ResultOf(DataGridViewRow row)
    {
        var r = (HygieneResult)row.Tag!;
        return r with { Value = (Convert.ToString(row.Cells["Value"].Value) ?? "").Trim(), Action = (Convert.ToString(row.Cells["Action"].Value) ?? "").Trim() };
    }

    /// <summary>부적합은 빨간 글자, 빈 칸은 노란 바탕.</summary>
    private void Mark(DataGridViewRow row)
    {
        var r = ResultOf(row);
        row.Cells["Value"].Style.BackColor = r.Empty ? UiTheme.WarningTint : Color.Empty;
        row.DefaultCellStyle.ForeColor = !r.Empty && !r.Ok ? UiTheme.DangerDark : Color.Empty;
    }

    /// <summary>빈 글 항목만 '적합'으로 채운다 — 온도 칸은 직접 잰 값을 적어야 한다.</summary>
    private void AllOk()
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var r = ResultOf(row);
            if (r.Empty && r.Max == null) row.Cells["Value"].Value = "적합";
            Mark(row);
        }
    }

    private void Save()
    {
        _grid.EndEdit();
        var checker = _checker.Text.Trim();
        if (checker.Length == 0) throw new ArgumentException("점검자를 적으세요.");
        var results = _grid.Rows.Cast<DataGridViewRow>().Select(ResultOf).ToList();
        var missingAction = results.Where(r => !r.Empty && !r.Ok && r.Action.Length == 0).Select(r => r.Name).ToList();
        if (missingAction.Count > 0
            && MessageBox.Show(this, "부적합 항목에 조치가 비어 있습니다:\n - " + string.Join("\n - ", missingAction) + "\n\n그대로 저장할까요?",
                "위생점검 일지", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _db.SaveHygieneLog(new HygieneLog(Day, (string)_template.SelectedItem!, checker, results, "", 0, _note.Text), _revision);
        LoadDay();
    }

    private void EditCheckers()
    {
        using var dialog = new HygieneCheckersDialog(_db, HygieneCheckers.Load(_db), HygieneCheckers.MainOf(_db));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        HygieneCheckers.Save(_db, dialog.Names, dialog.MainName);
        OnActivated();
    }

    private void EditItems()
    {
        var template = (string)_template.SelectedItem!;
        using var dialog = new HygieneItemsDialog(HygieneTemplates.Load(_db, template), template);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        HygieneTemplates.Save(_db, template, dialog.Items);
        // 이미 저장한 일지는 저장한 항목 그대로 둔다 — 새로 쓰는 날부터 바뀐 항목이 나온다.
        LoadDay();
    }

    private void MonthSheet()
    {
        var month = new DateTime(_date.Value.Year, _date.Value.Month, 1);
        var logs = _db.GetHygieneLogs(month.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            month.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var save = new SaveFileDialog { Filter = "PNG 그림|*.png", FileName = $"위생점검표_{month:yyyy-MM}.png" };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        var template = logs.FirstOrDefault()?.Template is { Length: > 0 } used ? used : (string)_template.SelectedItem!;
        using var sheet = HygieneSheet.Render(_db, month, template, logs, 2f);
        sheet.Save(save.FileName, System.Drawing.Imaging.ImageFormat.Png);
        _status.Text = $"{month:yyyy-MM} 점검표를 저장했습니다(일지 {logs.Count}일): {save.FileName}";
    }
}

