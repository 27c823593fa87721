using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 할인율 설정의 제품 목록입니다.
/// </summary>
internal sealed partial class DiscountProductGrid : UserControl
{
    private readonly AppDb _db;
    /// <summary>
    /// True only while Fill rebuilds the rows.
    /// </summary>
    private bool _filling;

    /// <summary>체크한 제품 번호.</summary>
    internal IReadOnlyCollection<long> Checked => _checked;
    /// <summary>
    /// Survives Fill and Reload, so checks stay on products hidden by the search.
    /// </summary>
    private readonly HashSet<long> _checked = [];
    private readonly TextBox _find = new() { Width = 220, PlaceholderText = "찾기 — 품목명·규격·분류·매입처" };
    private readonly CheckBox _onlyChecked = new() { Text = "체크한 것만", AutoSize = true,
                                                      Margin = new Padding(10, 5, 0, 0) };
    private readonly Label _count = new() { AutoSize = true, ForeColor = UiTheme.TextSecondary,
                                             Margin = new Padding(10, 6, 0, 0) };
    private readonly DataGridView _grid = UiHelpers.Grid(null);
    private List<Product> _products = [];

    // ── 최근 매입가·매입처 ──
    private Dictionary<long, (decimal, long)> _lastBuy = [];
    /// <summary>
    /// The price shown is Item1 of _lastBuy. Here Item1 is the supplier name and Item2 the date
    /// shown with a two-digit year.
    /// </summary>
    private Dictionary<long, (string, DateTime)> _lastSupplier = [];

    internal DiscountProductGrid(AppDb db)
    {
        _db = db;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false,
                                         Padding = new Padding(0, 2, 0, 2) };
        bar.Controls.AddRange([_find, _onlyChecked, _count]);

        _grid.Dock = DockStyle.Fill;
        // Every other visible column sets ReadOnly itself and Id is hidden, so only On, Buy and
        // Sale take input.
        _grid.ReadOnly = false;             // 체크 열과 기본가 열만 편집 — 나머지 열은 ReadOnly
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // Each column gets its own Clone, so setting BackColor on Buy and Sale below does not also
        // tint LastBuy through a shared style object.
        var right = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight,
                                                 Format = "#,0" };
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "On", HeaderText = "✓", Width = 34 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목명", Width = 180,
                                                           ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Spec", HeaderText = "규격", Width = 80,
                                                           ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "분류", Width = 70,
                                                           ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastBuy", HeaderText = "최근 매입가",
                                                           Width = 86, ReadOnly = true, DefaultCellStyle = right.Clone() });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastDate", HeaderText = "최근 매입일",
                                                           Width = 86, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Supplier", HeaderText = "매입처", Width = 110,
                                                           ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Buy", HeaderText = "매입 기본가", Width = 86,
                                                           DefaultCellStyle = right.Clone() });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sale", HeaderText = "판매 기본가", Width = 86,
                                                           DefaultCellStyle = right.Clone() });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });

        // 편집할 수 있는 칸은 입력 칸 색으로
        foreach (var name in new[] { "Buy", "Sale" })
        {
            _grid.Columns[name].DefaultCellStyle.BackColor = EntryZoneColors.InputCell;
            _grid.Columns[name].ToolTipText = "수정하면 품목에 바로 저장됩니다";
        }
        _grid.Columns["Name"].ToolTipText = "두 번 누르면 품목 수정 창";

        // The grid is added before the bar. Docking lays out later-added controls first, so the
        // bar takes its top strip and the Fill grid gets the rest.
        Controls.Add(_grid);
        Controls.Add(bar);

        _find.TextChanged += (_, _) => Fill();
        _onlyChecked.CheckedChanged += (_, _) => Fill();

        // A checkbox cell keeps its new value uncommitted until the cell is left. Committing at
        // once makes CellValueChanged fire on the click itself.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.CurrentCell?.OwningColumn.Name == "On" && _grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += OnCellValueChanged;
        _grid.CellDoubleClick += (_, e) =>
        {
            // Row -1 is the header. Only the descriptive columns open the editor.
            if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name is "Name" or "Spec" or "Category")
                EditProduct(e.RowIndex);
        };
        // Bad cell input is swallowed here instead of throwing.
        _grid.DataError += (_, e) => e.ThrowException = false;

        Reload();
    }

    /// <summary>
    /// Replaces the whole set, and duplicate ids collapse into one.
    /// </summary>
    internal void SetChecked(IEnumerable<long> ids)
    {
        _checked.Clear();
        _checked.UnionWith(ids);
        Fill();
    }

    private void Reload()
    {
        // Inactive products are never listed.
        _products = _db.GetProducts("").Where(p => p.IsActive).ToList();
        _lastBuy = _db.GetHhtLastPurchase();
        _lastSupplier = _db.GetLastPurchaseSuppliers();
        Fill();
    }

    private void Fill()
    {
        // A blank or whitespace-only query shows every product. The search also matches the last
        // supplier name, ignoring case.
        var q = _find.Text.Trim();
        // Taken before Rows.Clear so the same product, found by Id, becomes current again after
        // filtering and sorting move it. If it is filtered out, no row is restored.
        var currentId = CurrentId();
        _filling = true;
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        // 체크한 품목을 위로, 그 안에서는 이름 순
        var shown = _products
            .Where(p => !_onlyChecked.Checked || _checked.Contains(p.Id))
            .Where(p => q.Length == 0
                || $"{p.Name} {p.Spec} {p.Category} {SupplierOf(p.Id)}"
                    .Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(p => _checked.Contains(p.Id))
            .ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .ToList();
        var rows = new List<DataGridViewRow>(shown.Count);
        foreach (var p in shown)
        {
            var row = new DataGridViewRow();
            // Values must follow the column order, On through Id. A product with no last purchase
            // leaves LastBuy blank. LastDate comes from the supplier entry's date, not from
            // _lastBuy.
            row.CreateCells(_grid,
                _checked.Contains(p.Id), p.Name, p.Spec, p.Category,
                _lastBuy.TryGetValue(p.Id, out var buy) ? buy.Item1 : null!,
                _lastSupplier.TryGetValue(p.Id, out var sup)
                    ? sup.Item2.ToString("yy-MM-dd", CultureInfo.InvariantCulture) : "",
                SupplierOf(p.Id), p.DefaultPurchasePrice, p.DefaultSalePrice, p.Id);
            rows.Add(row);
        }
        _grid.Rows.AddRange(rows.ToArray());
        _grid.ResumeLayout();
        _filling = false;
        if (currentId is long id)
        {
            int index = IndexOf(id);
            if (index >= 0)
                _grid.CurrentCell = _grid.Rows[index].Cells["Name"];
        }
        UpdateCount();
    }

    private string SupplierOf(long id) =>
        _lastSupplier.TryGetValue(id, out var sup) ? sup.Item1 : "";

    /// <summary>
    /// The Id cell holds a boxed long. Any other value counts as no current row.
    /// </summary>
    private long? CurrentId() =>
        _grid.CurrentRow?.Cells["Id"].Value is long id ? id : null;

    private int IndexOf(long id)
    {
        for (int r = 0; r < _grid.Rows.Count; r++)
            if (_grid.Rows[r].Cells["Id"].Value is long rowId && rowId == id)
                return r;
        return -1;
    }

    private void UpdateCount() =>
        _count.Text = $"체크 {_checked.Count}개 · 보이는 품목 {_grid.Rows.Count:#,0}개";

    private void EditProduct(int rowIndex)
    {
        if (_grid.Rows[rowIndex].Cells["Id"].Value is not long id) return;
        var product = _db.GetProduct(id);
        // A product no longer in the database leaves the grid unchanged.
        if (product is null) return;
        using var form = new ProductEditForm(product, _db, null);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        form.ApplyPricing(_db, ProductMerge.SaveWithMergePrompt(this, _db, form.Value, "할인 관리"));
        AppDb.BumpDataVersion();
        // Rereads products and purchase data so the edited row shows the saved values.
        Reload();
    }

    /// <summary>
    /// 체크 칸은 체크 목록에, 매입·판매 기본가 칸은 그 품목에 바로 저장한다. 숫자가 아니거나 음수면 원래 값으로 되돌린다.
    /// </summary>
    private void OnCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        if (_filling || e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var row = _grid.Rows[e.RowIndex];
        if (row.Cells["Id"].Value is not long id) return;
        var column = _grid.Columns[e.ColumnIndex].Name;
        if (column == "On")
        {
            if (row.Cells["On"].Value is true) _checked.Add(id); else _checked.Remove(id);
            UpdateCount();
            return;
        }
        if (column is not ("Buy" or "Sale")) return;
        int index = _products.FindIndex(p => p.Id == id);
        if (index < 0) return;
        var product = _products[index];
        var old = column == "Buy" ? product.DefaultPurchasePrice : product.DefaultSalePrice;
        var value = UiHelpers.DecimalFrom(row.Cells[column].Value);
        if (value < 0 || (Convert.ToString(row.Cells[column].Value) ?? "").Trim().Length == 0)
        {
            _filling = true;
            row.Cells[column].Value = old;
            _filling = false;
            return;
        }
        if (value == old) return;
        product = column == "Buy" ? product with { DefaultPurchasePrice = value } : product with { DefaultSalePrice = value };
        _db.SaveProduct(product);
        _products[index] = product;
        AppDb.BumpDataVersion();
    }

    internal int RowCountForTest => _grid.Rows.Count;

    internal string CellForTest(int row, string col) =>
        Convert.ToString(_grid.Rows[row].Cells[col].FormattedValue, CultureInfo.InvariantCulture) ?? "";

    internal void SetCellForTest(int row, string col, object? value) =>
        _grid.Rows[row].Cells[col].Value = value;

    internal void FindForTest(string text) => _find.Text = text;
}
