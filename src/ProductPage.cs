/*
 * Manages the product master. Reload reads every product once into _all, computes group badges and
 * rebuilds the category list. Fill then filters _all by search text, category and the inactive box
 * into _shown and the grid, tagging each row with its Product. Toolbar actions work on Current or
 * Selected, both read from those row tags. Edit and ToggleActive call Reload after they save, and
 * the barcode import reloads when its dialog returns OK. Fixed-price marks are read per product
 * from settings and cached until the next Reload.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 품목 관리 — 품목 목록(찾기·분류·중지 포함), 등록·수정(같은 품목이면 합치기), 사용 중지, 변경 이력,
/// 라벨 정보·라벨 출력, 바코드 엑셀 일괄 등록, 품목그룹 배지.
/// </summary>
internal sealed class ProductPage : UserControl
{
    /// <summary>
    /// When set, ToggleActive acts without asking for confirmation.
    /// </summary>
    internal static bool SuppressMessagesForTest;
    private readonly AppDb _db;
    private readonly TextBox _search = new() { Width = 240, PlaceholderText = "찾기 — 품목명·코드·바코드·분류" };
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    private readonly CheckBox _inactive = new() { Text = "사용 중지 품목도", AutoSize = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly CheckBox _badges = new() { Text = "품목그룹 배지", AutoSize = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly DataGridView _grid = UiHelpers.Grid("ProductPage.grid");
    private readonly Label _count = new() { AutoSize = true, Margin = new Padding(10, 7, 0, 0), ForeColor = UiTheme.TextSecondary };
    /// <summary>
    /// _all holds every product, inactive ones included. _shown is the filtered subset in grid row
    /// order, so a row index below _shown.Count maps to the same product.
    /// </summary>
    private List<Product> _all = new();
    private List<Product> _shown = new();
    /// <summary>
    /// Badge data per product id, refreshed on Reload and looked up by the grid's badge painter
    /// through each row's tag.
    /// </summary>
    private Dictionary<long, ProductGroupBadgeInfo> _groups = new();
    // 고정 칸 글(매입·판매) — 찾기 글자마다 다시 읽지 않도록 Reload까지 둔다.
    private readonly Dictionary<long, string> _fixedTexts = new();

    public ProductPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(10);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
        var add = UiHelpers.ToolbarPrimaryButton("＋ 품목 등록");
        var edit = UiHelpers.ToolbarButton("수정");
        var toggle = UiHelpers.ToolbarButton("사용 중지 / 다시 사용");
        var history = UiHelpers.ToolbarButton("변경 이력");
        var info = UiHelpers.ToolbarButton("라벨 정보");
        var label = UiHelpers.ToolbarButton("🏷 라벨 출력");
        var barcodes = UiHelpers.ToolbarButton("바코드 엑셀 등록");
        add.Click += (_, _) => Edit(null);
        edit.Click += (_, _) => Edit(Current);
        toggle.Click += (_, _) => ToggleActive();
        history.Click += (_, _) => { if (Current is { } p) ProductHistoryDialog.Show(FindForm(), _db, p); };
        info.Click += (_, _) => { if (Current is { } p) { using var f = new LabelInfoForm(_db, p); f.ShowDialog(FindForm()); } };
        label.Click += (_, _) => LabelQuickPrintForm.OpenFor(FindForm(), _db, Selected().Select(p => (p.Id, 1m)), false);
        barcodes.Click += (_, _) => ImportBarcodes();
        bar.Controls.AddRange(new Control[] { add, edit, toggle, history, info, label, barcodes });
        var filter = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        filter.Controls.AddRange(new Control[] { _search, _category, _inactive, _badges, _count });
        _search.TextChanged += (_, _) => Fill();
        _category.SelectedIndexChanged += (_, _) => Fill();
        _inactive.CheckedChanged += (_, _) => Fill();
        // Badges only change painting, so the grid is invalidated rather than refilled; the
        // setting is a static on ProductGroupHierarchy.
        _badges.CheckedChanged += (_, _) => { ProductGroupHierarchy.BadgesEnabled = _badges.Checked; _grid.Invalidate(); };

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.MultiSelect = true;
        foreach (var (name, head, w) in new[] { ("Code", "코드", 90), ("Name", "품목명", 220), ("Spec", "규격", 80), ("Origin", "원산지", 90), ("Unit", "단위", 60),
                     ("Category", "분류", 100), ("Group", "품목그룹", 150), ("Buy", "매입단가", 90), ("Sale", "판매가", 90), ("Tax", "과세", 50), ("Fixed", "고정", 70) })
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w };
            // Prices are added to the cells as numbers, which lets this "#,0" format apply to
            // them.
            if (name is "Buy" or "Sale") c.DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" };
            _grid.Columns.Add(c);
        }
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Edit(Current); };
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Edit(Current); e.Handled = true; } };
        // Rows without a Product tag or without group data get the default badge.
        ProductGroupHierarchy.AttachGridBadges(_grid, row => _grid.Rows[row].Tag is Product p && _groups.TryGetValue(p.Id, out var g) ? g : default);

        Controls.Add(_grid);
        Controls.Add(filter);
        Controls.Add(bar);
        Controls.Add(UiHelpers.PageHeader("📦 품목 관리", "품목을 등록·수정하고 바코드·라벨 정보·가격 고정을 정합니다 | 같은 이름·규격·원산지 품목은 저장할 때 합칠지 묻습니다"));
        Reload();
    }

    private Product? Current => _grid.CurrentRow?.Tag as Product;
    internal DataGridView GridForTest => _grid;
    internal void SearchForTest(string text) => _search.Text = text;

    private List<Product> Selected()
    {
        // Indices are kept only inside _shown's range and put in grid order, so the result follows
        // the list as shown rather than the order of clicks.
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).Where(i => i >= 0 && i < _shown.Count).OrderBy(i => i).ToList();
        // With no full-row selection, the current row alone is used, so the toolbar buttons still
        // work on a single clicked cell.
        if (rows.Count == 0 && Current is { } c) return new List<Product> { c };
        return rows.Select(i => (Product)_grid.Rows[i].Tag!).ToList();
    }

    internal void Reload()
    {
        _all = _db.GetProducts("");
        _groups = ProductGroupHierarchy.Analyze(_all);
        // The cached fixed-price marks are dropped here so that changes saved elsewhere show up
        // after a reload.
        _fixedTexts.Clear();
        var keep = _category.SelectedItem as string;
        _category.Items.Clear();
        _category.Items.Add("(모든 분류)");
        _category.Items.AddRange(_all.Select(p => p.Category.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.CurrentCulture).Cast<object>().ToArray());
        // The previous category stays selected if it still exists. Index 0, "all categories", is
        // used when none was chosen or the old one has disappeared.
        _category.SelectedIndex = keep is not null && _category.Items.IndexOf(keep) is var at && at > 0 ? at : 0;
        Fill();
    }

    private void Fill()
    {
        var q = _search.Text.Trim();
        var cat = _category.SelectedIndex > 0 ? _category.SelectedItem as string : null;
        // The barcode lookup runs only for queries of four or more ASCII digits: "8801" queries
        // the database, while "880" or any text does not. In those cases byBarcode stays 0.
        var byBarcode = q.Length >= 4 && q.All(char.IsAsciiDigit) ? _db.FindProductIdByBarcode(q) : 0;
        // A product passes when it is active (or inactive ones are shown), equals the chosen
        // category after trimming, and matches the query by barcode or by a case-insensitive
        // substring of name, code, category or group name. The result is sorted by name, then
        // spec.
        _shown = _all.Where(p => (_inactive.Checked || p.IsActive) && (cat is null || p.Category.Trim() == cat)
                && (q.Length == 0 || p.Id == byBarcode || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || p.Code.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Category.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || p.StandardName.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Name, StringComparer.CurrentCulture).ThenBy(p => p.Spec, StringComparer.CurrentCulture).ToList();
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var p in _shown)
        {
            // The mark reads "매입·판매", "매입", "판매" or empty, depending on which fixed prices load
            // above zero. It is computed once per product until the next Reload.
            if (!_fixedTexts.TryGetValue(p.Id, out var fixedText))
                _fixedTexts[p.Id] = fixedText = string.Join("·", new[] { ProductFixedCost.Load(_db, p.Id) > 0 ? "매입" : "", ProductFixedSale.Load(_db, p.Id) > 0 ? "판매" : "" }.Where(s => s.Length > 0));
            int r = _grid.Rows.Add(p.Code, p.Name, p.Spec, p.Origin, p.Unit, p.Category, p.StandardName, p.DefaultPurchasePrice, p.DefaultSalePrice,
                p.IsTaxable ? "과세" : "", fixedText);
            _grid.Rows[r].Tag = p;
            // Inactive products appear only when the checkbox allows them, and they are greyed
            // out.
            if (!p.IsActive) _grid.Rows[r].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        }
        _grid.ResumeLayout();
        _count.Text = $"{_shown.Count:#,0}개";
    }

    /// <summary>새 품목(product=null) 또는 고치기. 저장하면 같은 품목 합치기를 묻고 가격 정책을 건다.</summary>
    private void Edit(Product? product)
    {
        // A new product starts with id 0, unit "개", zero prices and active status.
        using var form = new ProductEditForm(product ?? new Product(0, "", "", "", "", "개", 0m, 0m, true), _db);
        if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
        // Saving may merge into an existing product, so the returned id is the one used for
        // pricing and reselection. An id of zero or below stops here.
        var id = ProductMerge.SaveWithMergePrompt(FindForm()!, _db, form.Value, "품목 관리");
        if (id <= 0) return;
        form.ApplyPricing(_db, id);
        // The data version is bumped only after the product and its pricing are both saved; the
        // page then reloads and moves the cursor to the saved product.
        AppDb.BumpDataVersion();
        Reload();
        SelectId(id);
    }

    private void SelectId(long id)
    {
        // If the filters hide the product, no row matches and the cursor stays where Reload left
        // it.
        var at = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Tag as Product)?.Id == id);
        if (at != null) _grid.CurrentCell = at.Cells["Name"];
    }

    /// <summary>고른 품목을 사용 중지하거나(쓰는 중이면) 다시 쓴다. 지우지 않는다.</summary>
    internal void ToggleActive()
    {
        var picked = Selected();
        if (picked.Count == 0) return;
        // Any active product in the selection means all of them are stopped; a selection is
        // reactivated only when every product in it is inactive. With two active and one inactive,
        // all three are stopped.
        bool stop = picked.Any(p => p.IsActive);
        if (!SuppressMessagesForTest && MessageBox.Show(FindForm(), $"품목 {picked.Count}개를 {(stop ? "사용 중지" : "다시 사용")}할까요?\n(거래 기록은 그대로 남습니다)",
                "품목 관리", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Each product is saved as a copy with only IsActive changed.
        foreach (var p in picked) _db.SaveProduct(p with { IsActive = !stop }, "품목 관리");
        Reload();
    }

    /// <summary>엑셀 한 줄 = (품목 코드 또는 이름, 낱개 바코드, 박스 바코드, 박스 입수). 이미 다른 품목에 붙은 바코드는 건너뛴다.</summary>
    private void ImportBarcodes()
    {
        var fields = new List<ImportField>
        {
            new("code", "품목 코드", new[] { "품목코드", "코드", "code" }),
            new("name", "품목명", new[] { "품목명", "품명", "상품명", "name" }),
            new("barcode", "바코드", new[] { "바코드", "낱개바코드", "barcode" }),
            new("box", "박스 바코드", new[] { "박스바코드", "박스", "box" }),
            new("pack", "박스 입수", new[] { "입수", "포장수량", "환산수량", "pack" }),
        };
        using var dialog = new BulkImportDialog("품목 바코드 엑셀 일괄등록", fields, rows =>
        {
            // Codes are trimmed, the first product per code wins, and lookups ignore case.
            var byCode = _all.Where(p => p.Code.Trim().Length > 0).GroupBy(p => p.Code.Trim()).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Only active products whose trimmed name is unique get a name entry, so an ambiguous
            // name matches nothing rather than one arbitrary product.
            var byName = _all.Where(p => p.IsActive).GroupBy(p => p.Name.Trim()).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            int saved = 0;
            foreach (var row in rows)
            {
                // The code is tried before the name. Rows that match neither are skipped and are
                // not counted.
                var id = byCode.TryGetValue(row["code"].Trim(), out var c) ? c : byName.TryGetValue(row["name"].Trim(), out var n) ? n : 0;
                if (id <= 0) continue;
                // A barcode already owned by a different product is blanked before saving; one
                // owned by this product or by nobody is passed through unchanged.
                var single = ProductBarcodeImport.ProductOf(_db, row["barcode"]) is var owner1 && owner1 > 0 && owner1 != id ? "" : row["barcode"];
                var box = ProductBarcodeImport.ProductOf(_db, row["box"]) is var owner2 && owner2 > 0 && owner2 != id ? "" : row["box"];
                saved += ProductBarcodeImport.Save(_db, id, single, box, row["pack"]);
            }
            // The handheld catalogue is invalidated only when at least one row was saved; the
            // count is returned to the dialog.
            if (saved > 0) HhtCatalog.Invalidate();
            return saved;
        });
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) Reload();
    }
}
