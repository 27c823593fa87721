/*
 * Edits margin settings: the global default target and minimum rates in the header boxes, the
 * recommended-price rounding unit, and per-partner or per-product rules in an editable grid. The
 * grid's combo columns map ids to names, with 0 meaning all. RefreshLookups loads names and rules
 * and keeps the default rule out of the grid. Edits and deletions stay in memory until
 * SaveAllFromParent checks every row. It then deletes removed rules, saves the default, each rule
 * and the rounding unit, and reloads.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>환경설정 › 추천 매출단가 — 전체 기본 목표·최소 이익률, 추천가 반올림 단위,
/// 매출처·품목별 이익률 규칙(margin_rules). 저장은 환경설정의 [저장]이 SaveAllFromParent로 한다.</summary>
internal sealed class MarginSettingsControl : UserControl
{
    private readonly AppDb _db;
    private readonly NumericUpDown _target = Rate(), _minimum = Rate();
    private readonly ComboBox _rounding = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    private readonly DataGridView _grid = UiHelpers.Grid("MarginSettings.rules");
    /// <summary>
    /// Ids of stored rules removed from the grid; they are applied only on save and dropped by
    /// RefreshLookups.
    /// </summary>
    private readonly List<long> _deleted = new();
    private Dictionary<long, string> _partners = new(), _products = new();

    public MarginSettingsControl(AppDb db)
    {
        _db = db;
        Dock = DockStyle.Fill;
        Padding = new Padding(12);
        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, 0, 0, 6) };
        _rounding.Items.AddRange(new object[] { "1원", "10원", "100원", "1,000원" });
        head.Controls.AddRange(new Control[]
        {
            Caption("기본 목표 이익률"), _target, Caption("%   최소 이익률"), _minimum, Caption("%   추천가 올림 단위"), _rounding,
        });
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Partner", HeaderText = "매출처", Width = 200, FlatStyle = FlatStyle.Flat });
        _grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Product", HeaderText = "품목", Width = 240, FlatStyle = FlatStyle.Flat });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Target", HeaderText = "목표 %", Width = 80, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Minimum", HeaderText = "최소 %", Width = 80, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Memo", HeaderText = "메모", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        // A combo cell value with no matching lookup entry does not raise an exception.
        _grid.DataError += (_, e) => e.ThrowException = false;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var add = UiHelpers.SoftButton("규칙 추가");
        var del = UiHelpers.OutlineButton("규칙 삭제");
        // A new row starts as all partners and all products with the header rates; Tag 0 marks it
        // as not yet stored.
        add.Click += (_, _) => { int r = _grid.Rows.Add(0L, 0L, _target.Value, _minimum.Value, ""); _grid.Rows[r].Tag = 0L; _grid.CurrentCell = _grid.Rows[r].Cells["Partner"]; };
        del.Click += (_, _) =>
        {
            // Copies the selection first, because removing rows changes SelectedRows during the
            // loop.
            foreach (DataGridViewRow row in _grid.SelectedRows.Cast<DataGridViewRow>().ToList())
            {
                // Only stored rules, with a positive id in Tag, need a database delete; new rows
                // simply disappear.
                if (row.Tag is long id && id > 0) _deleted.Add(id);
                _grid.Rows.Remove(row);
            }
        };
        bar.Controls.AddRange(new Control[] { add, del, new Label
        {
            AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(10, 8, 0, 0),
            Text = "매출처·품목을 '(전체)'로 두면 모든 매출처·품목에 맞습니다. 가장 자세한 규칙이 먼저 쓰입니다.",
        } });
        Controls.Add(_grid);
        Controls.Add(bar);
        Controls.Add(head);
        RefreshLookups();
    }

    /// <summary>
    /// Range −100 to 99 with one decimal place, so a header rate can never reach 100%, where
    /// Recommend gives no price.
    /// </summary>
    private static NumericUpDown Rate() => new() { Minimum = -100, Maximum = 99, DecimalPlaces = 1, Width = 70, TextAlign = HorizontalAlignment.Right };
    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(4, 7, 4, 0) };

    /// <summary>매출처·품목 이름 목록과 규칙을 다시 읽는다(탭을 열 때).</summary>
    public void RefreshLookups()
    {
        _partners = new Dictionary<long, string> { [0] = "(전체)" };
        foreach (var p in _db.GetPartners(PartnerKind.Store)) _partners[p.Id] = p.Name;
        _products = new Dictionary<long, string> { [0] = "(전체)" };
        foreach (var p in _db.GetProducts()) _products[p.Id] = p.Spec.Length > 0 ? $"{p.Name} {p.Spec}" : p.Name;
        Bind((DataGridViewComboBoxColumn)_grid.Columns["Partner"], _partners);
        Bind((DataGridViewComboBoxColumn)_grid.Columns["Product"], _products);
        // Reloading discards pending deletions and any unsaved grid edits.
        _deleted.Clear();
        _grid.Rows.Clear();
        foreach (var r in _db.GetMarginRules())
        {
            // The rule with no partner and no product is the global default. It fills the header
            // boxes, clamped into their range, and gets no grid row.
            if (r.PartnerId == 0 && r.ProductId == 0)
            {
                _target.Value = Math.Max(_target.Minimum, Math.Min(_target.Maximum, r.TargetRate));
                _minimum.Value = Math.Max(_minimum.Minimum, Math.Min(_minimum.Maximum, r.MinimumRate));
                continue;
            }
            // 목록에 없는 매출처·품목(지웠거나 숨김)도 규칙은 보이게 이름을 채운다.
            if (!_partners.ContainsKey(r.PartnerId)) { _partners[r.PartnerId] = $"#{r.PartnerId}"; Bind((DataGridViewComboBoxColumn)_grid.Columns["Partner"], _partners); }
            if (!_products.ContainsKey(r.ProductId)) { _products[r.ProductId] = $"#{r.ProductId}"; Bind((DataGridViewComboBoxColumn)_grid.Columns["Product"], _products); }
            // Tag keeps the stored id, so saving writes back to the same rule.
            int row = _grid.Rows.Add(r.PartnerId, r.ProductId, r.TargetRate, r.MinimumRate, r.Memo);
            _grid.Rows[row].Tag = r.Id;
        }
        var unit = new MarginPricingService(_db).GetRoundingUnit();
        // Maps the stored unit to its list index; any other value shows as 10, at index 1.
        _rounding.SelectedIndex = unit switch { 1m => 0, 100m => 2, 1000m => 3, _ => 1 };
    }

    private static void Bind(DataGridViewComboBoxColumn column, Dictionary<long, string> names)
    {
        // Copies the entries into KeyValuePair items, so the column binds Key as the cell value
        // and Value as the shown text.
        column.DataSource = names.Select(kv => new KeyValuePair<long, string>(kv.Key, kv.Value)).ToList();
        column.ValueMember = "Key";
        column.DisplayMember = "Value";
        column.ValueType = typeof(long);
    }

    /// <summary>환경설정 [저장]. 이익률이 숫자가 아니거나 최소가 목표보다 크면 알리고 false.</summary>
    public bool SaveAllFromParent()
    {
        // Commits the cell being edited so its text is included in the checks.
        _grid.EndEdit();
        if (_minimum.Value > _target.Value)
        {
            MessageBox.Show(FindForm(), "최소 이익률이 목표 이익률보다 큽니다.", "추천 매출단가");
            return false;
        }
        var rules = new List<MarginRule>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Row rates are parsed with the current culture, and each row must satisfy minimum ≤
            // target < 100. The first bad row stops the save before anything is written.
            if (!decimal.TryParse(Convert.ToString(row.Cells["Target"].Value, CultureInfo.CurrentCulture), NumberStyles.Number, CultureInfo.CurrentCulture, out var target)
                || !decimal.TryParse(Convert.ToString(row.Cells["Minimum"].Value, CultureInfo.CurrentCulture), NumberStyles.Number, CultureInfo.CurrentCulture, out var minimum)
                || target >= 100 || minimum > target)
            {
                MessageBox.Show(FindForm(), $"{row.Index + 1}번째 규칙의 이익률을 확인해 주세요(최소 ≤ 목표 < 100).", "추천 매출단가");
                return false;
            }
            long partner = Convert.ToInt64(row.Cells["Partner"].Value ?? 0L), product = Convert.ToInt64(row.Cells["Product"].Value ?? 0L);
            // A row with both set to all would duplicate the default rule, so it is refused.
            if (partner == 0 && product == 0)
            {
                MessageBox.Show(FindForm(), $"{row.Index + 1}번째 규칙의 매출처나 품목을 골라 주세요(둘 다 전체면 기본 이익률입니다).", "추천 매출단가");
                return false;
            }
            rules.Add(new MarginRule(row.Tag is long id ? id : 0, partner, product, target, minimum, Convert.ToString(row.Cells["Memo"].Value) ?? "", DateTime.Now));
        }
        // Writes start only after every row passed. Deletions go first, then the default copied
        // from its resolved rule with the header rates, then each grid rule.
        foreach (var id in _deleted) _db.DeleteMarginRule(id);
        var basis = _db.ResolveMarginRule(0, 0);
        _db.SaveMarginRule(basis with { TargetRate = _target.Value, MinimumRate = _minimum.Value });
        foreach (var rule in rules) _db.SaveMarginRule(rule);
        decimal[] units = { 1m, 10m, 100m, 1000m };
        // Index −1, nothing selected, falls back to the first entry, 1.
        _db.SaveSetting(MarginPricingService.RoundingUnitKey, units[Math.Max(0, _rounding.SelectedIndex)].ToString(CultureInfo.InvariantCulture));
        // Re-reads names and rules from the database, so the grid shows the stored state with
        // stored ids in Tag.
        RefreshLookups();
        return true;
    }
}
