namespace JalvaTec;

/// <summary>
/// 입력 표의 재고칸 — 줄에 연결된 품목의 지금 재고(매입 − 매출 + 조정, [재고 현황]과 같은 값)를
/// 읽기 전용으로 보여 주고, 칸을 누르면 재고 조정을 연다. 재고는 데이터 판(AppDb.DataVersion)이
/// 바뀔 때까지 품목별로 한 번만 묻는다.
/// </summary>
internal sealed class EntryStockColumn
{
    internal const string ColumnName = "Stock";

    /// <summary>재고칸이 없는 화면의 자리표시 — 아무것도 보이거나 묻지 않는다.</summary>
    internal static readonly EntryStockColumn Hidden = new();

    private readonly DataGridView? _grid;
    private readonly AppDb? _db;
    private readonly Action<DataGridViewRow>? _openAdjust;
    private readonly Dictionary<long, decimal> _onHand = new();
    private long _version = -1;

    internal int QueryCountForTest { get; private set; }

    private EntryStockColumn() { }

    public EntryStockColumn(DataGridView grid, AppDb db, Action<DataGridViewRow> openAdjust)
    {
        _grid = grid;
        _db = db;
        _openAdjust = openAdjust;
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != ColumnName) return;
            e.Value = TextFor(grid.Rows[e.RowIndex], false, out var color);
            if (color != Color.Empty) e.CellStyle.ForeColor = color;
            e.FormattingApplied = true;
        };
        grid.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].Name == ColumnName)
                Open(e.RowIndex);
        };
    }

    /// <summary>표에 넣을 재고칸(읽기 전용, 오른쪽 맞춤).</summary>
    internal static DataGridViewColumn CreateColumn() => new DataGridViewTextBoxColumn
    {
        Name = ColumnName,
        HeaderText = "재고",
        Width = 56,
        ReadOnly = true,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        ToolTipText = "지금 남아 있는 수량입니다(매입 − 매출 + 실사·폐기 조정). 누르면 재고를 조정합니다.",
        DefaultCellStyle = new DataGridViewCellStyle
        {
            Alignment = DataGridViewContentAlignment.MiddleRight,
            BackColor = Color.FromArgb(247, 248, 250),
        },
    };

    /// <summary>줄의 ProductId 칸(없거나 숫자가 아니면 0).</summary>
    internal static long ProductIdOf(DataGridViewRow row) =>
        row.DataGridView?.Columns.Contains("ProductId") == true
            ? (long)UiHelpers.DecimalFrom(row.Cells["ProductId"].Value)
            : 0L;

    /// <summary>재고를 다시 묻게 하고 칸을 다시 그린다(재고 조정·저장 뒤).</summary>
    public void Invalidate()
    {
        _onHand.Clear();
        _version = -1;
        _grid?.InvalidateColumn(_grid.Columns[ColumnName].Index);
    }

    /// <summary>줄의 재고 글자 — 품목이 없으면 빈칸. 음수는 빨강, 0은 흐리게.</summary>
    internal string TextFor(DataGridViewRow row, bool withUnit, out Color color)
    {
        color = Color.Empty;
        long pid = ProductIdOf(row);
        if (_db is null || pid <= 0) return "";
        decimal qty = OnHand(pid);
        color = qty < 0 ? UiTheme.Danger : qty == 0 ? UiTheme.TextFaint : Color.Empty;
        string unit = withUnit && row.DataGridView?.Columns.Contains("Unit") == true
            ? (Convert.ToString(row.Cells["Unit"].Value) ?? "").Trim()
            : "";
        return qty.ToString("#,0.##") + (unit.Length > 0 ? " " + unit : "");
    }

    internal bool ClickForTest(int rowIndex) => Open(rowIndex);

    private bool Open(int rowIndex)
    {
        if (_grid is null || _openAdjust is null || rowIndex < 0 || rowIndex >= _grid.Rows.Count) return false;
        var row = _grid.Rows[rowIndex];
        if (ProductIdOf(row) <= 0) return false;
        _openAdjust(row);
        return true;
    }

    private decimal OnHand(long productId)
    {
        if (_version != AppDb.DataVersion)
        {
            _onHand.Clear();
            _version = AppDb.DataVersion;
        }
        if (!_onHand.TryGetValue(productId, out var qty))
        {
            QueryCountForTest++;
            // Every product of the grid is asked at once, so painting a long slip is one query.
            var ids = _grid!.Rows.Cast<DataGridViewRow>().Select(ProductIdOf)
                .Where(id => id > 0 && !_onHand.ContainsKey(id)).Append(productId).Distinct().ToList();
            var found = _db!.GetOnHandByProducts(ids);
            foreach (var id in ids) _onHand[id] = found.GetValueOrDefault(id);
            qty = _onHand[productId];
        }
        return qty;
    }
}
