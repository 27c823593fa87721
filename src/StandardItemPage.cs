/*
 * Shows active products grouped by StandardName, or by product name when that is blank. It lets
 * the user rename a group, move picked products to another group, and edit each product's nominal
 * quantity in a base unit. Reload fetches the active products and their role badges, Fill groups
 * and filters them into _shown, and ShowMembers fills the grid from the selected group, tagging
 * each row with its Product. Every edit saves the products through AppDb and then reloads, so
 * _all, _badges and _shown are rebuilt together.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 품목그룹 관리 — 규격·등급만 다른 품목(예: '당근 1kg'·'당근 500g')을 한 품목그룹으로 묶어 두면 매입가를 규격으로 환산해
/// 추천 단가에 쓴다. 그룹마다 대표·소분·파생을 보여 주고, 그룹 이름 바꾸기, 품목을 다른 그룹으로 옮기기,
/// 그룹환산 수량(기준단위 kg·개·L)을 고친다.
/// </summary>
internal sealed class StandardItemPage : UserControl
{
    /// <summary>
    /// Set by tests to skip the message box that SaveMeasures shows for rejected rows.
    /// </summary>
    internal static bool SuppressMessagesForTest;
    private readonly AppDb _db;
    private readonly TextBox _search = new() { Width = 220, PlaceholderText = "그룹·품목 찾기" };
    private readonly ListBox _groups = new() { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("맑은 고딕", 11f) };
    private readonly DataGridView _grid = UiHelpers.Grid("StandardItem.members");
    private readonly Label _note = new() { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(6, 6, 0, 0), ForeColor = UiTheme.TextSecondary };
    private List<Product> _all = new();
    /// <summary>
    /// Groups in list-box order; an index from _groups is used directly on this list, so Fill
    /// rebuilds both together.
    /// </summary>
    private List<(string Name, List<Product> Members)> _shown = new();
    /// <summary>
    /// Role per product id from ProductGroupHierarchy.Analyze, used for the role column; products
    /// missing here get a blank role.
    /// </summary>
    private Dictionary<long, ProductGroupBadgeInfo> _badges = new();

    public StandardItemPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(10);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        var rename = UiHelpers.ToolbarButton("그룹 이름 바꾸기");
        var move = UiHelpers.ToolbarButton("고른 품목 다른 그룹으로");
        var save = UiHelpers.ToolbarPrimaryButton("환산 수량 저장");
        rename.Click += (_, _) => Rename();
        move.Click += (_, _) => Move();
        save.Click += (_, _) => SaveMeasures();
        _search.TextChanged += (_, _) => Fill();
        bar.Controls.AddRange(new Control[] { _search, rename, move, save });
        _groups.SelectedIndexChanged += (_, _) => ShowMembers();
        // Mono: a ListBox whose handle comes before its size scrolls the chosen first row out (top index 1): past the last row it fails to paint,
        // and where every row fits the first stays hidden; the top row goes back as it is sized.
        _groups.SizeChanged += (_, _) => { if (_groups.TopIndex > 0 && (_groups.TopIndex >= _groups.Items.Count || _groups.Items.Count * _groups.ItemHeight <= _groups.ClientSize.Height)) _groups.TopIndex = 0; };
        _grid.Dock = DockStyle.Fill;
        // The grid as a whole is editable, but each column's own ReadOnly flag below leaves only
        // the Qty and Base columns open to edits.
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.MultiSelect = true;
        foreach (var (name, head, w, ro) in new[] { ("Role", "구분", 70, true), ("Code", "코드", 90, true), ("Name", "품목명", 200, true), ("Spec", "규격", 90, true),
                     ("Unit", "단위", 60, true), ("Qty", "그룹환산 수량", 110, false), ("Base", "기준단위", 80, false), ("Measure", "읽은 환산", 110, true) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w, ReadOnly = ro });
        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 280 };
        split.Panel1.Controls.Add(_groups);
        split.Panel2.Controls.Add(_grid);
        split.Panel2.Controls.Add(_note);
        Controls.Add(split);
        Controls.Add(bar);
        Controls.Add(UiHelpers.PageHeader("🗂 품목그룹 관리", "규격만 다른 품목을 한 그룹으로 — 다른 규격의 매입가를 환산해 원가로 씁니다 | 비우면 품목명이 그룹"));
        Reload();
    }

    /// <summary>
    /// The group key is the trimmed StandardName, falling back to the trimmed Name, so a product
    /// with no group forms a group under its own name. Fill compares keys case-insensitively.
    /// </summary>
    internal static string GroupOf(Product p) => p.StandardName.Trim().Length > 0 ? p.StandardName.Trim() : p.Name.Trim();
    internal ListBox GroupsForTest => _groups;
    internal DataGridView GridForTest => _grid;

    internal void Reload()
    {
        _all = _db.GetProducts("").Where(p => p.IsActive).ToList();
        _badges = ProductGroupHierarchy.Analyze(_all);
        Fill();
    }

    private void Fill()
    {
        // Remembers the selected group by name so it stays selected after a search or reload
        // reorders the list.
        var keep = _groups.SelectedIndex >= 0 && _groups.SelectedIndex < _shown.Count ? _shown[_groups.SelectedIndex].Name : null;
        var q = _search.Text.Trim();
        // The search matches the group key or any member's name. Groups are ordered largest first,
        // then by name, and members by spec, so a group of three sorts above a group of one
        // whatever their names.
        _shown = _all.GroupBy(GroupOf, StringComparer.OrdinalIgnoreCase)
            .Where(g => q.Length == 0 || g.Key.Contains(q, StringComparison.OrdinalIgnoreCase) || g.Any(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.CurrentCulture)
            .Select(g => (g.Key, g.OrderBy(p => p.Spec, StringComparer.CurrentCulture).ToList())).ToList();
        _groups.Items.Clear();
        foreach (var (name, members) in _shown) _groups.Items.Add($"{name}  ({members.Count})");
        // If the kept group is gone or nothing was selected, FindIndex gives -1 and Math.Max falls
        // back to the first group. With no groups no selection change fires, so ShowMembers is
        // called directly to clear the grid.
        var at = _shown.FindIndex(g => g.Name == keep);
        if (_shown.Count > 0) _groups.SelectedIndex = Math.Max(0, at);
        else ShowMembers();
    }

    /// <summary>
    /// Returns an empty list when the selection index no longer fits _shown.
    /// </summary>
    private List<Product> Members => _groups.SelectedIndex >= 0 && _groups.SelectedIndex < _shown.Count ? _shown[_groups.SelectedIndex].Members : new List<Product>();

    private void ShowMembers()
    {
        _grid.Rows.Clear();
        foreach (var p in Members)
        {
            var role = _badges.TryGetValue(p.Id, out var b) ? b.Role switch
            {
                ProductGroupRole.Parent => "대표",
                ProductGroupRole.ChildSubdivided => "소분",
                ProductGroupRole.ChildVariant => "파생",
                _ => "",
            } : "";
            // The measure is whatever PackageMeasure works out from the stored quantity, spec and
            // unit; null shows as unknown.
            var measure = PackageMeasure.Resolve(p.NominalQuantityInBase, p.BaseUnit, p.Spec, p.Unit);
            int r = _grid.Rows.Add(role, p.Code, p.Name, p.Spec, p.Unit, p.NominalQuantityInBase > 0 ? p.NominalQuantityInBase.ToString("0.####", CultureInfo.InvariantCulture) : "",
                p.BaseUnit, measure?.Display ?? "모름");
            _grid.Rows[r].Tag = p;
        }
        _note.Text = Members.Count > 1 ? "환산을 모르는 품목은 다른 규격의 매입가를 이어받지 못합니다. 그룹환산 수량과 기준단위를 적어 주세요." : "한 품목뿐인 그룹입니다.";
    }

    /// <summary>
    /// Uses the fully selected rows if there are any. Otherwise it falls back to the current cell's
    /// row, so a single clicked cell still picks that product.
    /// </summary>
    private List<Product> PickedMembers() =>
        _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<Product>().ToList() is { Count: > 0 } rows
            ? rows : _grid.CurrentRow?.Tag is Product p ? new List<Product> { p } : new List<Product>();

    /// <summary>그룹의 모든 품목의 품목그룹 이름을 바꾼다.</summary>
    internal int Rename(string? newName = null)
    {
        var members = Members;
        if (members.Count == 0) return 0;
        // The prompt starts with the current group name; a blank or whitespace answer cancels with
        // 0.
        newName ??= LabelMainForm.Prompt(FindForm(), "그룹 이름 바꾸기", "이 그룹의 새 이름을 넣어 주세요.", GroupOf(members[0]));
        if (string.IsNullOrWhiteSpace(newName)) return 0;
        // Every member gets the same trimmed name, so members grouped only by product name now
        // carry an explicit StandardName.
        foreach (var p in members) _db.SaveProduct(p with { StandardName = newName.Trim() }, "품목그룹 관리");
        Reload();
        return members.Count;
    }

    /// <summary>고른 품목을 다른(새) 그룹으로 옮긴다.</summary>
    internal int Move(string? target = null)
    {
        var picked = PickedMembers();
        if (picked.Count == 0) return 0;
        // Grouping comes only from StandardName, so naming a group that does not exist yet creates
        // it.
        target ??= LabelMainForm.Prompt(FindForm(), "다른 그룹으로", $"품목 {picked.Count}개를 옮길 그룹 이름을 넣어 주세요(없으면 새로 생깁니다).", "");
        if (string.IsNullOrWhiteSpace(target)) return 0;
        foreach (var p in picked) _db.SaveProduct(p with { StandardName = target.Trim() }, "품목그룹 관리");
        Reload();
        return picked.Count;
    }

    /// <summary>표에서 고친 그룹환산 수량·기준단위를 저장한다. 기준단위는 kg·개·L만 받는다.</summary>
    internal int SaveMeasures()
    {
        // Commits a cell still in edit mode so its typed value is read below.
        _grid.EndEdit();
        int saved = 0;
        var bad = new List<string>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is not Product p) continue;
            var text = Convert.ToString(row.Cells["Qty"].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
            // Blank text means 0, which clears the conversion. Unparsable or negative text becomes
            // -1 and is rejected below. Parsing uses the invariant culture, so "0.5" is read as a
            // half.
            var qty = text.Length == 0 ? 0m : decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var q) && q >= 0 ? q : -1m;
            var unit = PackageMeasure.NormalizeBaseUnit(Convert.ToString(row.Cells["Base"].Value) ?? "");
            // A positive quantity needs a base unit that NormalizeBaseUnit accepts. Otherwise the
            // row is listed as bad and left unsaved, while the other rows still save.
            if (qty < 0 || (qty > 0 && unit.Length == 0)) { bad.Add(p.Name + " " + p.Spec); continue; }
            // 500 g is kept as 0.5 kg: the quantity is scaled with the unit.
            if (qty > 0) qty = PackageMeasure.Resolve(qty, Convert.ToString(row.Cells["Base"].Value) ?? "", "", "")!.Value.Quantity;
            // Unchanged rows are skipped: the same quantity, and the same unit when the quantity
            // is nonzero. Saving zero also clears BaseUnit.
            if (qty == p.NominalQuantityInBase && (qty == 0 || unit == p.BaseUnit)) continue;
            _db.SaveProduct(p with { NominalQuantityInBase = qty, BaseUnit = qty > 0 ? unit : "" }, "품목그룹 관리");
            saved++;
        }
        // Only the first eight bad rows are listed in the message.
        if (bad.Count > 0 && !SuppressMessagesForTest)
            MessageBox.Show(FindForm(), "환산 수량은 숫자, 기준단위는 kg·개·L로 적어 주세요:\n" + string.Join("\n", bad.Take(8)), "품목그룹 관리");
        // With nothing saved the grid is not reloaded, so rejected entries stay as typed for
        // correction.
        if (saved > 0) Reload();
        return saved;
    }
}
