/*
 * Edits, for each active store partner, whether credit sales are allowed and up to what limit,
 * plus one global switch, and saves them as settings. The constructor loads the stored rules,
 * receivable balances and partner list once; LoadRows then rebuilds the grid from that cached list
 * through the search box and filter. Checkbox clicks, limit edits and the bulk buttons all go
 * through Set, which records only real changes in an overlay of unsaved rules. RefreshRow then
 * redraws the touched row, while the _filling flag keeps those code-driven cell writes from
 * re-entering the change handler. Save compares the overlay with a fresh read of the stored rules
 * and writes only the differing keys in a single SaveSettings call.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using static JalvaTec.UiHelpers;

namespace JalvaTec;

/// <summary>
/// 누가 외상받을 수 있는지 골라 두는 화면. 매출처마다 [허용] 체크와 한도를 정하고
/// `credit.rule.*` 설정을 저장한다. 규칙을 끄면 옛날처럼 아무나 외상된다. 한도 숫자는 [한도] 칸을 직접 고친다.
/// </summary>
internal sealed class CreditRulesForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly CheckBox _on;
    private readonly TextBox _search;
    private readonly ComboBox _filter;
    private readonly TextBox _bulkLimit;
    private readonly DataGridView _grid;
    private readonly Label _count;
    /// <summary>
    /// Starts as a copy of every stored rule and then takes the user's edits; an id missing here is
    /// drawn as not allowed with no limit.
    /// </summary>
    private readonly Dictionary<long, CreditRules.Rule> _edit = new();
    /// <summary>
    /// Filled once in the constructor; searching and filtering re-read this list and never query
    /// the database again.
    /// </summary>
    private List<(Partner Partner, decimal Balance)> _all = new();
    /// <summary>
    /// _dirty drives the unsaved-changes prompt on close; _filling is true while code writes grid
    /// cells so OnCellChanged ignores those writes.
    /// </summary>
    private bool _dirty, _filling;

    /// <summary>
    /// Number of partners whose rule differed from the stored one at the last Save; the global
    /// switch is not counted.
    /// </summary>
    public int SavedCount { get; private set; }

    public CreditRulesForm(AppDb db, IEnumerable<long>? preselect = null)
    {
        _db = db;
        Text = "외상 허용 관리";
        Size = new Size(900, 720);
        StartPosition = FormStartPosition.CenterParent;
        Font = MenuFont;
        KeyPreview = true;
        // KeyPreview lets Esc and F5 reach the form even while a grid cell has focus.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            else if (e.KeyCode == Keys.F5) Save();
        };
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(16);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 켜기
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 설명
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 찾기/거르기
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 묶어 바꾸기
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // 표
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 저장
        Controls.Add(layout);

        _on = new CheckBox
        {
            Text = "외상 규칙 켜기 — 허용한 매출처만 외상(나중에 받기)",
            AutoSize = true,
            Font = HeaderFont,
            Margin = new Padding(0, 4, 0, 4),
        };
        _on.Checked = CreditRules.On(db);
        // Toggling the switch only marks the form dirty and dims the grid; per-partner rules stay
        // as they are and remain editable.
        _on.CheckedChanged += (_, _) => { _dirty = true; UpdateEnabled(); };
        layout.Controls.Add(_on, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = "켜면 체크 안 된 매출처는 외상이 안 됩니다. 매장 폰은 막고(관리자 폰은 확인 뒤 가능), "
                 + "PC 매출 입력은 알림만 합니다. 현장손님은 늘 외상 안 됨.",
            AutoSize = true,
            MaximumSize = new Size(840, 0),
            ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(0, 0, 0, 8),
        }, 0, 1);

        var findRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        _search = new TextBox { Width = 200, PlaceholderText = "거래처 찾기" };
        // Each keystroke rebuilds the rows; unsaved edits survive because rows are drawn from
        // RuleOf, not from the old cells.
        _search.TextChanged += (_, _) => LoadRows();
        findRow.Controls.Add(_search);
        _filter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        _filter.Items.AddRange(new object[] { "전체", "외상 허용만", "외상 불가만", "미수금 있는 거래처" });
        _filter.SelectedIndex = 0;
        _filter.SelectedIndexChanged += (_, _) => LoadRows();
        findRow.Controls.Add(_filter);
        _count = new Label
        {
            AutoSize = true,
            ForeColor = UiTheme.TextSecondary,
            Padding = new Padding(8, 8, 0, 0),
        };
        findRow.Controls.Add(_count);
        layout.Controls.Add(findRow, 0, 2);

        // 여러 줄을 한 번에 바꾼다.
        var bulkRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 4, 0, 4) };
        var selectAll = OutlineButton("모두 선택");
        selectAll.Click += (_, _) => { _grid.SelectAll(); _grid.Focus(); };
        var bulkAllow = OutlineButton("선택 거래처 외상 허용");
        // A null limit keeps each selected partner's current limit.
        bulkAllow.Click += (_, _) => ApplyToSelected(true, null);
        var bulkBlock = OutlineButton("선택 거래처 외상 차단");
        bulkBlock.Click += (_, _) => ApplyToSelected(false, null);
        var bulkLimitButton = OutlineButton("선택 거래처 한도 입력");
        bulkLimitButton.Click += (_, _) =>
        {
            // Empty text passes as 0, so a blank box allows the partners with no limit.
            if (!TryMoney(_bulkLimit.Text, out var n))
            {
                MessageBox.Show(this, "한도는 숫자로 입력해 주세요(비우면 한도 없음).", "외상 한도");
                return;
            }
            // The limit is never null here, so even 0 overwrites an existing limit.
            ApplyToSelected(true, n);
        };
        var bulkTips = new HelpTip();
        bulkTips.SetToolTip(selectAll, "보이는 행을 모두 선택합니다. 한 줄씩 더 선택하려면 Ctrl을, 이어서 선택하려면 Shift를 누른 채 누르세요.");
        bulkTips.SetToolTip(bulkLimitButton, "선택한 거래처를 외상 허용으로 하고 왼쪽 칸의 한도를 입력합니다(비우면 한도 없음).");
        bulkRow.Controls.Add(selectAll);
        bulkRow.Controls.Add(bulkAllow);
        bulkRow.Controls.Add(bulkBlock);
        bulkRow.Controls.Add(new Label { Text = "한도", AutoSize = true, Padding = new Padding(12, 8, 4, 0) });
        _bulkLimit = new TextBox { Width = 110, TextAlign = HorizontalAlignment.Right, PlaceholderText = "한도 없음" };
        bulkRow.Controls.Add(_bulkLimit);
        bulkRow.Controls.Add(new Label { Text = "원", AutoSize = true, Padding = new Padding(2, 8, 4, 0) });
        bulkRow.Controls.Add(bulkLimitButton);
        layout.Controls.Add(bulkRow, 0, 3);

        _grid = UiHelpers.Grid();
        _grid.MultiSelect = true;
        _grid.ReadOnly = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.ColumnHeader;
        _grid.RowTemplate.Height = 30;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "Allow", HeaderText = "외상 허용", Width = 80,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Name", HeaderText = "매출처", Width = 230, ReadOnly = true,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Limit", HeaderText = "한도(원)", Width = 120,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Balance", HeaderText = "미수금", Width = 120, ReadOnly = true,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "State", HeaderText = "지금", Width = 160, ReadOnly = true,
        });
        foreach (var n in new[] { "Limit", "Balance" })
            _grid.Columns[n].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        // [허용]은 체크하는 순간 바로 반영돼야 한다.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // A checkbox cell normally commits only when the cell is left; committing now makes
            // CellValueChanged fire on the click itself.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => OnCellChanged(e.RowIndex, e.ColumnIndex);
        layout.Controls.Add(_grid, 0, 4);

        var foot = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 10, 0, 0),
        };
        var save = UiHelpers.PrimaryButton("저장(F5)");
        save.Click += (_, _) => Save();
        var cancel = UiHelpers.OutlineButton("닫기(Esc)");
        cancel.Click += (_, _) => Close();
        foot.Controls.Add(save);
        foot.Controls.Add(cancel);
        layout.Controls.Add(foot, 0, 5);

        foreach (var (id, rule) in CreditRules.All(db)) _edit[id] = rule;
        var bal = db.GetReceivablesAll();
        // 파는 곳으로 잡힌 매출처 중에서 고른다.
        _all = db.GetPartners(PartnerKind.Store)
            .Where(p => p.IsActive && p.Name != "현금 손님" && p.Name.Trim().Length > 0)
            .Select(p => (p, bal.GetValueOrDefault(p.Id)))
            .OrderBy(x => x.p.Name, StringComparer.CurrentCulture)
            .ToList();
        LoadRows();

        if (preselect != null)
        {
            var want = preselect.ToHashSet();
            // Makes the first matching row current (name column), then selects every matching row
            // that passes the current filter.
            void SelectWanted()
            {
                var first = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r =>
                    r.Tag is long id && want.Contains(id));
                if (first == null) return;
                _grid.CurrentCell = first.Cells[1];
                _grid.ClearSelection();
                foreach (DataGridViewRow r in _grid.Rows)
                    if (r.Tag is long id && want.Contains(id)) r.Selected = true;
            }
            SelectWanted();
            // Repeated once the form is shown so the preselection is what the user sees.
            Shown += (_, _) => SelectWanted();
        }

        UpdateEnabled();

        FormClosing += (_, e) =>
        {
            // Save sets DialogResult to OK before closing, which skips this prompt; the default
            // button is No, so pressing Enter keeps the form open.
            if (!_dirty || DialogResult == DialogResult.OK) return;
            if (MessageBox.Show(this, "수정한 내용을 저장하지 않고 닫을까요?",
                "외상 허용 관리", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) e.Cancel = true;
        };
    }

    /// <summary>
    /// Strips commas and the won sign, then parses with the invariant culture; for example
    /// "1,500,000원" gives 1500000, blank gives 0, and negative or non-numeric text fails.
    /// </summary>
    private static bool TryMoney(string text, out decimal value)
    {
        text = text.Replace(",", "").Replace("원", "").Trim();
        if (text.Length == 0) { value = 0; return true; }
        return decimal.TryParse(text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    /// <summary>아직 저장 전인 편집값 또는 저장된 설정값 — 표가 그리는 기준.</summary>
    private CreditRules.Rule RuleOf(long id) =>
        _edit.TryGetValue(id, out var r) ? r : new CreditRules.Rule(false, 0);

    private void UpdateEnabled()
    {
        // Only the text colour changes; the grid stays editable while the switch is off.
        _grid.DefaultCellStyle.ForeColor = _on.Checked ? UiTheme.TextPrimary : UiTheme.TextFaint;
    }

    private void LoadRows()
    {
        // Suppresses OnCellChanged while rows are cleared and re-added.
        _filling = true;
        _grid.Rows.Clear();
        var key = _search.Text.Trim();
        var rows = new List<DataGridViewRow>();
        foreach (var (partner, balance) in _all)
        {
            if (key.Length > 0 && !partner.Name.Contains(key, StringComparison.CurrentCultureIgnoreCase)) continue;
            var rule = RuleOf(partner.Id);
            // Filter indexes follow the item order: 1 allowed only, 2 not allowed only, 3 partners
            // with a positive balance.
            if (_filter.SelectedIndex == 1 && !rule.Allowed) continue;
            if (_filter.SelectedIndex == 2 && rule.Allowed) continue;
            if (_filter.SelectedIndex == 3 && balance <= 0) continue;
            var row = new DataGridViewRow { Tag = partner.Id };
            // Cell values follow the column order Allow, Name, Limit, Balance, State; a limit
            // shows only when allowed and above 0, so 0 means no limit.
            row.CreateCells(_grid,
                rule.Allowed,
                partner.Name,
                rule.Allowed && rule.Limit > 0 ? UiHelpers.Money(rule.Limit) : "",
                balance != 0 ? UiHelpers.Money(balance) : "",
                StateText(rule, balance));
            PaintState(row, rule, balance);
            rows.Add(row);
        }
        _grid.Rows.AddRange(rows.ToArray());
        // The first count is the rows shown; the allowed count covers all cached partners
        // regardless of search or filter.
        _count.Text = $"{rows.Count}곳 · 외상 허용 {_all.Count(x => RuleOf(x.Partner.Id).Allowed)}곳 / 매출처 {_all.Count}곳";
        _filling = false;
    }

    private static string StateText(CreditRules.Rule rule, decimal balance)
    {
        // With a limit of 500000, a balance of 620000 gives "한도 초과" and a balance of 200000 gives
        // "남은 한도" with 300000.
        if (!rule.Allowed) return balance > 0 ? "외상 불가(미수금 남음)" : "외상 안 됨";
        if (rule.Limit > 0 && balance > rule.Limit) return "한도 초과";
        return rule.Limit > 0 ? "남은 한도 " + UiHelpers.Money(rule.Limit - balance) : "외상 허용";
    }

    private static void PaintState(DataGridViewRow row, CreditRules.Rule rule, decimal balance)
    {
        // Cell 4 is the State column; over-limit rows are drawn in the danger colour.
        row.Cells[4].Style.ForeColor =
            !rule.Allowed ? UiTheme.TextSecondary
            : rule.Limit > 0 && balance > rule.Limit ? UiTheme.Danger
            : UiTheme.TextPrimary;
    }

    private void OnCellChanged(int rowIndex, int col)
    {
        // Ignores code-driven writes, header changes and rows without a partner id.
        if (_filling || rowIndex < 0 || _grid.Rows[rowIndex].Tag is not long id) return;
        var row = _grid.Rows[rowIndex];
        var rule = RuleOf(id);
        if (col == 0)
        {
            // Unchecking resets the limit to 0, so checking again does not bring the old limit
            // back.
            var alloc = row.Cells[0].Value is true;
            Set(id, new CreditRules.Rule(alloc, alloc ? rule.Limit : 0));
        }
        else if (col == 2)
        {
            // Invalid text falls back to the previous limit, and RefreshRow then puts that value
            // back in the cell.
            if (!TryMoney(Convert.ToString(row.Cells[2].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "",
                out var n))
            {
                MessageBox.Show(this, "한도는 숫자로 입력해 주세요(비우면 한도 없음).", "외상 한도");
                n = rule.Limit;
            }
            // A positive limit turns credit on; blank or 0 keeps an allowed partner allowed with
            // no limit and leaves a blocked partner blocked.
            Set(id, new CreditRules.Rule(rule.Allowed || n > 0, n));
        }
        RefreshRow(row);
    }

    private void Set(long id, CreditRules.Rule rule)
    {
        // An unchanged rule neither enters the overlay nor marks the form dirty.
        if (RuleOf(id) == rule) return;
        _edit[id] = rule;
        _dirty = true;
    }

    private void RefreshRow(DataGridViewRow row)
    {
        if (row.Tag is not long id) return;
        var rule = RuleOf(id);
        // An id not in the cached list yields the default tuple, so its balance is 0.
        var balance = _all.FirstOrDefault(x => x.Partner.Id == id).Balance;
        _filling = true;
        row.Cells[0].Value = rule.Allowed;
        row.Cells[2].Value = rule.Allowed && rule.Limit > 0 ? UiHelpers.Money(rule.Limit) : "";
        row.Cells[4].Value = StateText(rule, balance);
        PaintState(row, rule, balance);
        _filling = false;
    }

    internal void ApplyToSelected(bool allow, decimal? limit)
    {
        // Commits any cell still being edited, so it goes through OnCellChanged before the bulk
        // change overwrites it.
        _grid.EndEdit();
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().ToList();
        // With no full row selected, the row holding the current cell is used.
        if (rows.Count == 0 && _grid.CurrentRow != null) rows.Add(_grid.CurrentRow);
        if (rows.Count == 0)
        {
            MessageBox.Show(this, "표에서 매출처를 먼저 선택하세요(Ctrl·Shift로 여러 곳, [모두 고르기]로 전부).",
                "외상 허용 관리");
            return;
        }
        foreach (var row in rows)
        {
            if (row.Tag is not long id) continue;
            var current = RuleOf(id);
            Set(id, allow
                ? new CreditRules.Rule(true, limit ?? current.Limit)
                : new CreditRules.Rule(false, 0));
            RefreshRow(row);
        }
        // Rows are not re-filtered here, so a row that no longer matches the filter stays visible
        // until the next LoadRows.
        _count.Text = $"{_grid.Rows.Count}곳 · 외상 허용 {_all.Count(x => RuleOf(x.Partner.Id).Allowed)}곳 / 매출처 {_all.Count}곳";
    }

    private void Save()
    {
        _grid.EndEdit();
        // Compares with a fresh read of the stored rules, not with the snapshot taken when the
        // form opened.
        var before = CreditRules.All(_db);
        // 바뀐 매출처만 모아 한 번에 쓴다.
        var changed = _all.Select(x => x.Partner.Id)
            .Where(id => RuleOf(id) != before.GetValueOrDefault(id, new CreditRules.Rule(false, 0)))
            .ToList();
        var values = changed.ToDictionary(
            id => CreditRules.AllowKey(id),
            id =>
            {
                var rule = RuleOf(id);
                // Allowed partners store their limit rounded to whole won with banker's rounding
                // (1234.5 becomes 1234); blocked partners store an empty string.
                return rule.Allowed ? Math.Max(0, Math.Round(rule.Limit)).ToString(
                    System.Globalization.CultureInfo.InvariantCulture) : "";
            },
            StringComparer.Ordinal);
        // The global switch is written only when it differs from the stored value.
        if (_on.Checked != CreditRules.On(_db)) values["credit.rule.on"] = _on.Checked ? "1" : "0";
        if (values.Count > 0) _db.SaveSettings(values);
        SavedCount = changed.Count;
        _dirty = false;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// These members expose the grid, switch, bulk limit box and Save to test code.
    /// </summary>
    internal DataGridView GridForTest => _grid;
    internal CheckBox OnForTest => _on;
    internal TextBox BulkLimitForTest => _bulkLimit;
    internal void SaveForTest() => Save();
}
