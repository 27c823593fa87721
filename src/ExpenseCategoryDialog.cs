namespace JalvaTec;

/// <summary>분류 관리 — 고르기 목록에 나올 분류를 더하고 빼고 순서를 바꾼다. 장부에 쓰인 건수·금액을 옆에 보인다.</summary>
internal sealed class ExpenseCategoryDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly string _kind;
    private readonly DataGridView _grid = UiHelpers.Grid("ExpenseCategories");
    private readonly TextBox _name = new() { Width = 200, PlaceholderText = "새 분류 이름" };
    private readonly List<string> _list;
    private readonly Dictionary<string, (int Rows, decimal Amount)> _totals;

    internal IReadOnlyList<string> ListForTest => _list;
    internal void AddForTest(string name) { _name.Text = name; Add(); }
    internal void RemoveForTest(int index) { Select(index); Remove(); }
    internal void SaveForTest() => Save();

    public ExpenseCategoryDialog(AppDb db, string kind)
    {
        _db = db;
        _kind = kind;
        _list = ExpenseLists.Saved(db, kind);
        _totals = db.GetCategoryTotals(new[] { "비용", "카드지출" });
        Text = "분류 관리";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 520);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        Controls.Add(layout);
        layout.Controls.Add(UiHelpers.PageHeader("분류 관리", "비용·카드지출을 적을 때 고르는 분류입니다. 위에 있을수록 먼저 나옵니다."), 0, 0);

        var bar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        var add = UiHelpers.SoftButton("+ 더하기");
        add.Click += (_, _) => Add();
        var remove = UiHelpers.SoftButton("빼기");
        remove.Click += (_, _) => Remove();
        var up = UiHelpers.SoftButton("▲");
        up.Click += (_, _) => Move(-1);
        var down = UiHelpers.SoftButton("▼");
        down.Click += (_, _) => Move(1);
        bar.Controls.AddRange(new Control[] { _name, add, remove, up, down });
        layout.Controls.Add(bar, 0, 1);

        _grid.Columns.Add("Name", "분류");
        _grid.Columns.Add("Rows", "쓴 건수");
        _grid.Columns.Add("Amount", "금액");
        UiHelpers.RightAlign(_grid, "Rows", "Amount");
        foreach (DataGridViewColumn column in _grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        layout.Controls.Add(_grid, 0, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var ok = UiHelpers.PrimaryButton("저장");
        ok.Click += (_, _) => { Save(); DialogResult = DialogResult.OK; };
        var cancel = UiHelpers.OutlineButton("닫기");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        layout.Controls.Add(buttons, 0, 3);
        CancelButton = cancel;
        _name.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Add(); } };
        Fill();
    }

    private void Fill(int select = -1)
    {
        _grid.Rows.Clear();
        foreach (var c in _list)
        {
            var t = _totals.TryGetValue(c, out var v) ? v : (0, 0m);
            _grid.Rows.Add(c, t.Item1 > 0 ? t.Item1.ToString("#,0") : "", t.Item2 != 0 ? UiHelpers.Money(t.Item2) : "");
        }
        if (select >= 0 && select < _grid.Rows.Count) Select(select);
    }

    private void Select(int index) => _grid.CurrentCell = _grid.Rows[index].Cells[0];

    private int Current => _grid.CurrentRow?.Index ?? -1;

    private void Add()
    {
        var name = _name.Text.Trim();
        if (name.Length == 0) return;
        if (!_list.Contains(name, StringComparer.CurrentCultureIgnoreCase)) _list.Add(name);
        _name.Text = "";
        Fill(_list.FindIndex(x => string.Equals(x, name, StringComparison.CurrentCultureIgnoreCase)));
    }

    private void Remove()
    {
        int i = Current;
        if (i < 0 || i >= _list.Count) return;
        _list.RemoveAt(i);
        Fill(Math.Min(i, _list.Count - 1));
    }

    private void Move(int by)
    {
        int i = Current, j = i + by;
        if (i < 0 || j < 0 || j >= _list.Count) return;
        (_list[i], _list[j]) = (_list[j], _list[i]);
        Fill(j);
    }

    private void Save() => ExpenseLists.Save(_db, _kind, _list);
}
