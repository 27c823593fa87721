/*
 * Product picker reached through Pick and PickMany. The private constructor loads the products
 * (optionally active only), a partner's recent prices and an exclusion set. Fill then filters them
 * with Matches and shows up to 500 rows, each tagged with its Product. Accept collects the chosen
 * rows into Picked and closes with OK only when something was chosen. Because the constructor
 * already runs Fill with the starting filter, Pick can read _shown before the window is shown and
 * skip the window when exactly one product matches.
 */
namespace JalvaTec;

/// <summary>
/// 품목 찾기 창. 이름·코드·바코드 일부나 초성(ㅅㅇㅁ)으로 품목마스터를 걸러 고른다.
/// 거래처를 주면 그 거래처와 최근 거래한 품목을 먼저, 최근 단가와 함께 보여 준다.
/// </summary>
internal sealed class ProductSearchDialog : FitDialogForm
{
    private readonly List<Product> _all;
    /// <summary>
    /// Maps product id to the unit price of the first entry per product, in the order the database
    /// returns them for that partner and kind; empty when no partner is given.
    /// </summary>
    private readonly Dictionary<long, decimal> _recent;
    private readonly TransactionKind _kind;
    /// <summary>
    /// Product ids already in the caller's list; these never appear in the grid.
    /// </summary>
    private readonly HashSet<long> _already;
    private readonly TextBox _search = new() { Dock = DockStyle.Top, Font = UiHelpers.BaseFont };
    private readonly DataGridView _grid = UiHelpers.Grid("ProductSearch");
    private readonly Label _count = new() { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.TextMuted, Padding = new Padding(6, 4, 0, 0) };
    private List<Product> _shown = new();

    /// <summary>고른 품목(여러 개 고르기에서는 체크·선택한 순서).</summary>
    public List<Product> Picked { get; } = new();

    private ProductSearchDialog(AppDb db, string filter, long partnerId, TransactionKind kind, bool many, IEnumerable<long>? already, bool activeOnly)
    {
        _kind = kind;
        _already = already?.ToHashSet() ?? new HashSet<long>();
        _all = db.GetProducts("").Where(p => !activeOnly || p.IsActive).ToList();
        _recent = partnerId > 0
            ? db.GetPartnerRecentProductPrices(partnerId, kind).Where(p => p.ProductId > 0)
                .GroupBy(p => p.ProductId).ToDictionary(g => g.Key, g => g.First().UnitPrice)
            : new Dictionary<long, decimal>();
        Text = many ? "품목 고르기 (여러 개)" : "품목 찾기";
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 560);
        MinimizeBox = false;

        _grid.MultiSelect = many;
        _grid.ReadOnly = true;
        _grid.Columns.Add("Code", "코드");
        _grid.Columns.Add("Name", "품명");
        _grid.Columns.Add("Spec", "규격");
        _grid.Columns.Add("Unit", "단위");
        _grid.Columns.Add("Price", kind == TransactionKind.Sale ? "판매가" : "매입가");
        _grid.Columns.Add("Recent", "최근 단가");
        _grid.Columns["Name"]!.FillWeight = 260;
        UiHelpers.RightAlign(_grid, "Price", "Recent");
        // The recent-price column appears only when the partner has recent prices.
        _grid.Columns["Recent"]!.Visible = _recent.Count > 0;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Accept(); };
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Handling and suppressing Enter keeps the grid from moving to the next row before
            // Accept reads the selection.
            e.Handled = e.SuppressKeyPress = true;
            Accept();
        };
        _search.Text = filter.Trim();
        _search.TextChanged += (_, _) => Fill();
        _search.KeyDown += (_, e) =>
        {
            // Down moves focus into the grid so results can be picked with the keyboard.
            if (e.KeyCode is Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); e.Handled = true; }
            else if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Accept(); }
        };
        var hint = new Label
        {
            Dock = DockStyle.Top, Height = 26, ForeColor = UiTheme.TextSecondary, Padding = new Padding(4, 6, 0, 0),
            Text = "이름·코드·바코드 일부나 초성(ㅅㅇㅁ)으로 찾습니다." + (many ? " Ctrl·Shift로 여러 개를 고릅니다." : ""),
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var ok = UiHelpers.PrimaryButton(many ? "고른 품목 넣기" : "선택");
        ok.Click += (_, _) => Accept();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 0) };
        body.Controls.Add(_grid);
        body.Controls.Add(_count);
        body.Controls.Add(_search);
        body.Controls.Add(hint);
        Controls.Add(body);
        Controls.Add(buttons);
        CancelButton = cancel;
        Shown += (_, _) => { _search.Focus(); _search.SelectionStart = _search.TextLength; };
        Fill();
    }

    /// <summary>이름·코드·바코드에 검색어가 들어 있거나, 초성만 쓴 검색어가 이름의 초성과 맞으면 true.</summary>
    internal static bool Matches(Product p, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        if (p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
            || p.StandardName.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        // Spaces are removed before the initial-consonant check, so "ㅅ ㅇ" is tried as "ㅅㅇ". Any
        // character outside ㄱ..ㅎ, as in "ㅅa", makes the check fail.
        var compact = q.Replace(" ", "");
        return compact.All(c => c >= 'ㄱ' && c <= 'ㅎ') && LabelQuickOrigins.MatchChosung(p.Name, compact);
    }

    private void Fill()
    {
        var q = _search.Text;
        // Excluded products are dropped, products the partner traded recently sort first, then the
        // rest follow by name and spec, and only the first 500 are kept.
        _shown = _all.Where(p => !_already.Contains(p.Id) && Matches(p, q))
            .OrderByDescending(p => _recent.ContainsKey(p.Id))
            .ThenBy(p => p.Name, StringComparer.CurrentCulture).ThenBy(p => p.Spec)
            .Take(500).ToList();
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var p in _shown)
            _grid.Rows[_grid.Rows.Add(p.Code, p.Name, p.Spec, p.Unit,
                UiHelpers.Money(_kind == TransactionKind.Sale ? p.DefaultSalePrice : p.DefaultPurchasePrice),
                _recent.TryGetValue(p.Id, out var price) ? UiHelpers.Money(price) : "")].Tag = p;
        _grid.ResumeLayout();
        // A result of exactly 500 also shows the cap message.
        _count.Text = _shown.Count >= 500 ? "500개까지 보입니다 — 더 좁혀 찾으세요." : $"{_shown.Count:#,0}개";
    }

    private void Accept()
    {
        Picked.Clear();
        // Selected rows are taken in grid order; without a full-row selection, the current row is
        // used.
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).ToList();
        if (rows.Count == 0 && _grid.CurrentRow != null) rows.Add(_grid.CurrentRow);
        // The single-result fallback applies only when there is neither a selection nor a current
        // row.
        if (rows.Count == 0 && _shown.Count == 1) Picked.Add(_shown[0]);
        Picked.AddRange(rows.Select(r => r.Tag).OfType<Product>());
        // With nothing picked, the dialog stays open instead of returning OK.
        if (Picked.Count == 0) return;
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// 품목 하나 고르기. pickSingle이면 검색어에 맞는 품목이 딱 하나일 때 창 없이 그 품목을 돌려준다.
    /// 거래처(partnerId)와 거래 종류로 최근 단가를 보여 준다. 취소하면 null.
    /// </summary>
    public static Product? Pick(IWin32Window owner, AppDb db, string filter, bool pickSingle, long partnerId, TransactionKind kind)
    {
        using var dialog = new ProductSearchDialog(db, filter ?? "", partnerId, kind, false, null, true);
        // With a non-empty filter and exactly one matching active product, that product is
        // returned without the window being shown.
        if (pickSingle && (filter ?? "").Trim().Length > 0 && dialog._shown.Count == 1) return dialog._shown[0];
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Picked.FirstOrDefault() : null;
    }

    /// <summary>품목 여러 개 고르기. 이미 있는 품목(already)은 목록에서 뺀다. 취소하면 빈 목록.</summary>
    public static List<Product> PickMany(IWin32Window owner, AppDb db, IEnumerable<long> already, bool activeOnly = false)
    {
        // No partner is given, so no recent prices are shown and the price column shows sale
        // prices. Inactive products are included unless activeOnly is set.
        using var dialog = new ProductSearchDialog(db, "", 0, TransactionKind.Sale, true, already, activeOnly);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Picked.ToList() : new List<Product>();
    }
}
