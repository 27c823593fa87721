using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 상품가격관리 — ① 가격 일괄 변경(기본가·등급가 A/B/C에 공통 규칙, 바로 적용 또는 날짜 예약),
/// ② 예약·가격 노트, ③ 할인 관리(기간·거래처·품목 범위의 할인), ④ 매출처 등급(최근 매출로 제안).
/// single이면 tab 하나만 보인다(메뉴 '할인 관리').
/// </summary>
internal sealed class PriceCenterPage : UserControl
{
    internal static bool SuppressMessagesForTest;
    private readonly AppDb _db;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };

    // ① 일괄 변경
    private readonly DataGridView _items = UiHelpers.Grid("PriceCenter.items");
    private readonly TextBox _find = new() { Width = 200, PlaceholderText = "찾기 — 품목명·분류" };
    private readonly ComboBox _target = Combo(120), _method = Combo(200), _round = Combo(150);
    private readonly NumericUpDown _value = new() { Minimum = -999_999_999, Maximum = 999_999_999, DecimalPlaces = 1, Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly DateTimePicker _due = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today.AddDays(1) };
    private readonly CheckBox _notes = new() { Text = "가격 노트 남기기", AutoSize = true, Checked = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly Label _preview = new() { AutoSize = true, Margin = new Padding(8, 7, 0, 0), ForeColor = UiTheme.TextSecondary };
    private List<Product> _products = new();
    private readonly Dictionary<long, decimal[]> _current = new();

    // ② 예약·노트
    private readonly DataGridView _schedule = UiHelpers.Grid("PriceCenter.schedule");
    private readonly DataGridView _noteGrid = UiHelpers.Grid("PriceCenter.notes");
    // ③ 할인
    private readonly DataGridView _discounts = UiHelpers.Grid("PriceCenter.discounts");
    // ④ 등급
    private readonly DataGridView _partners = UiHelpers.Grid("PriceCenter.partners");

    public PriceCenterPage(AppDb db, int tab, bool single)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(10);
        var pages = new[]
        {
            new TabPage("가격 일괄 변경") { Controls = { BuildBulk() } },
            new TabPage("예약·가격 노트") { Controls = { BuildSchedule() } },
            new TabPage("할인 관리") { Controls = { BuildDiscounts() } },
            new TabPage("매출처 등급") { Controls = { BuildTiers() } },
        };
        tab = Math.Clamp(tab, 0, pages.Length - 1);
        Controls.Add(UiHelpers.PageHeader(single ? "🏷 할인 관리" : "🏷 상품가격관리",
            single ? "기간·매출처·품목을 정해 할인가를 매출 입력에 자동으로 넣습니다" : "기본가와 등급가(A/B/C)를 규칙으로 한 번에 바꾸고, 날짜를 정해 예약합니다"));
        if (single)
        {
            var only = pages[tab].Controls[0];
            only.Dock = DockStyle.Fill;
            Controls.Add(only);
            only.BringToFront();
        }
        else
        {
            _tabs.TabPages.AddRange(pages);
            _tabs.SelectedIndex = tab;
            Controls.Add(_tabs);
            _tabs.BringToFront();
        }
        ReloadAll();
    }

    private static ComboBox Combo(int width) => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = width };
    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 7, 4, 0) };

    internal void ReloadAll()
    {
        LoadItems();
        LoadSchedule();
        LoadDiscounts();
        LoadPartners();
    }

    // ───── ① 가격 일괄 변경 ─────

    private Control BuildBulk()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        for (int t = 0; t <= PriceTiers.Count; t++) _target.Items.Add(PriceCenter.ColumnName(t));
        _target.SelectedIndex = 0;
        foreach (var (_, name) in PriceCenter.Methods) _method.Items.Add(name);
        _method.SelectedIndex = 1;
        foreach (var (_, name) in PriceCenter.Roundings) _round.Items.Add(name);
        _round.SelectedIndex = 2;
        foreach (var c in new Control[] { _target, _method, _round }) ((ComboBox)c).SelectedIndexChanged += (_, _) => ShowPreview();
        _value.ValueChanged += (_, _) => ShowPreview();
        _find.TextChanged += (_, _) => LoadItems();
        var rule = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        var apply = UiHelpers.PrimaryButton("바로 적용");
        var reserve = UiHelpers.SoftButton("이 날 적용 예약");
        var all = UiHelpers.OutlineButton("보이는 것 모두 체크");
        apply.Click += (_, _) => ApplyNow();
        reserve.Click += (_, _) => ReserveChanges();
        all.Click += (_, _) => { foreach (DataGridViewRow r in _items.Rows) r.Cells["On"].Value = true; ShowPreview(); };
        rule.Controls.AddRange(new Control[] { _find, all, Caption("대상"), _target, Caption("방법"), _method, _value, Caption("끝수"), _round });
        var act = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        act.Controls.AddRange(new Control[] { apply, Caption("또는"), _due, reserve, _notes, _preview });

        _items.Dock = DockStyle.Fill;
        _items.ReadOnly = false;
        _items.AllowUserToAddRows = false;
        _items.Columns.Add(new DataGridViewCheckBoxColumn { Name = "On", HeaderText = "✓", Width = 34 });
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", Width = 220, ReadOnly = true });
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "분류", Width = 90, ReadOnly = true });
        for (int t = 0; t <= PriceTiers.Count; t++)
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "P" + t, HeaderText = PriceCenter.ColumnName(t), Width = 90, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "New", HeaderText = "바뀔 값", Width = 100, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = Color.FromArgb(29, 78, 216) } });
        _items.CurrentCellDirtyStateChanged += (_, _) => { if (_items.IsCurrentCellDirty) _items.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _items.CellValueChanged += (_, e) => { if (e.ColumnIndex == 0) ShowPreview(); };
        panel.Controls.Add(_items);
        panel.Controls.Add(act);
        panel.Controls.Add(rule);
        return panel;
    }

    private void LoadItems()
    {
        var keep = CheckedIds().ToHashSet();
        var q = _find.Text.Trim();
        _products = _db.GetProducts("").Where(p => p.IsActive && (q.Length == 0
            || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Category.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Category, StringComparer.CurrentCulture).ThenBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        var tiers = PriceTiers.LoadAll(_db);
        _items.Rows.Clear();
        foreach (var p in _products)
        {
            var cur = new decimal[PriceTiers.Count + 1];
            cur[0] = p.DefaultSalePrice;
            if (tiers.TryGetValue(p.Id, out var t)) for (int i = 1; i <= PriceTiers.Count; i++) cur[i] = t[i];
            _current[p.Id] = cur;
            int r = _items.Rows.Add(keep.Contains(p.Id), p.Spec.Length > 0 ? $"{p.Name} {p.Spec}" : p.Name, p.Category,
                PriceCenter.Money(cur[0]), PriceCenter.Money(cur[1]), PriceCenter.Money(cur[2]), PriceCenter.Money(cur[3]), "");
            _items.Rows[r].Tag = p;
        }
        ShowPreview();
    }

    private IEnumerable<long> CheckedIds() =>
        _items.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["On"].Value is true && r.Tag is Product).Select(r => ((Product)r.Tag!).Id);

    internal void SetRuleForTest(int target, PriceCenter.Method method, decimal value, int rounding)
    {
        _target.SelectedIndex = target;
        _method.SelectedIndex = Array.FindIndex(PriceCenter.Methods, m => m.Key == method);
        _value.Value = value;
        _round.SelectedIndex = rounding;
    }

    internal void CheckForTest(long productId)
    {
        foreach (DataGridViewRow r in _items.Rows) if (r.Tag is Product p && p.Id == productId) r.Cells["On"].Value = true;
    }

    /// <summary>체크한 품목에 지금 규칙을 적용했을 때 바뀌는 칸(값이 그대로인 칸은 뺀다).</summary>
    internal List<PriceCenter.Change> Changes()
    {
        int target = Math.Max(0, _target.SelectedIndex);
        var method = PriceCenter.Methods[Math.Max(0, _method.SelectedIndex)].Key;
        var round = PriceCenter.Roundings[Math.Max(0, _round.SelectedIndex)].Key;
        var list = new List<PriceCenter.Change>();
        foreach (var id in CheckedIds())
        {
            var cur = _current[id];
            if (target == PriceCenter.Base && method == PriceCenter.Method.SameAsBase) continue;
            var next = PriceCenter.Compute(cur[target], cur[0], method, _value.Value, round);
            if (next is { } n && n != cur[target]) list.Add(new PriceCenter.Change(id, target, cur[target], n));
        }
        return list;
    }

    private void ShowPreview()
    {
        var changes = Changes().ToDictionary(c => c.ProductId, c => c.New);
        foreach (DataGridViewRow r in _items.Rows)
            r.Cells["New"].Value = r.Tag is Product p && changes.TryGetValue(p.Id, out var n) ? (n > 0 ? PriceCenter.Money(n) : "(비움)") : "";
        _preview.Text = $"바뀔 칸 {changes.Count}개";
    }

    internal int ApplyNow()
    {
        var changes = Changes();
        if (changes.Count == 0) { Tell("바뀔 칸이 없습니다. 품목을 체크하고 규칙을 정하세요."); return 0; }
        if (!SuppressMessagesForTest && MessageBox.Show(FindForm(), $"가격 {changes.Count}칸을 지금 바꿀까요?", "가격 일괄 변경",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        var why = $"{PriceCenter.ColumnName(changes[0].Target)} {_method.Text} {_value.Value:0.#}";
        var notes = _notes.Checked ? PriceNotes.FromChanges(changes, DateTime.Today, PriceNotes.Days(_db)) : null;
        var n = PriceCenter.Apply(_db, changes, why, out var missing, notes);
        Tell($"가격 {n}칸을 바꿨습니다." + (missing > 0 ? $" (없어진 품목 {missing}개는 건너뜀)" : ""));
        LoadItems();
        LoadSchedule();
        return n;
    }

    internal PriceCenter.Reservation? ReserveChanges()
    {
        var changes = Changes();
        if (changes.Count == 0) { Tell("바뀔 칸이 없습니다. 품목을 체크하고 규칙을 정하세요."); return null; }
        if (_due.Value.Date <= DateTime.Today) { Tell("예약은 내일 이후 날짜로 정하세요. 오늘은 [바로 적용]을 쓰세요."); return null; }
        var r = PriceCenter.Reserve(_db, _due.Value, $"{PriceCenter.ColumnName(changes[0].Target)} {_method.Text} {_value.Value:0.#}", changes,
            _notes.Checked ? PriceNotes.Days(_db) : 0);
        Tell($"{r.Due:M/d}에 가격 {changes.Count}칸을 바꾸도록 예약했습니다.");
        LoadSchedule();
        return r;
    }

    // ───── ② 예약·가격 노트 ─────

    private Control BuildSchedule()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        _schedule.Dock = DockStyle.Top;
        _schedule.Height = 220;
        foreach (var (name, head, w) in new[] { ("Due", "적용 날짜", 100), ("Note", "내용", 300), ("Count", "칸 수", 70), ("Created", "예약한 때", 140) })
            _schedule.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w });
        _noteGrid.Dock = DockStyle.Fill;
        foreach (var (name, head, w) in new[] { ("Product", "품목", 220), ("Tier", "대상", 70), ("Text", "노트", 200), ("From", "부터", 100), ("To", "까지", 100) })
            _noteGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w });
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var cancel = UiHelpers.OutlineButton("고른 예약 취소");
        var due = UiHelpers.SoftButton("기한 된 예약 지금 적용");
        var noteDel = UiHelpers.OutlineButton("고른 노트 지우기");
        cancel.Click += (_, _) =>
        {
            foreach (var r in _schedule.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<PriceCenter.Reservation>().ToList()) PriceCenter.Cancel(_db, r.Id);
            LoadSchedule();
        };
        due.Click += (_, _) => { var n = PriceCenter.ApplyDue(_db, DateTime.Today); Tell($"예약 {n}건을 적용했습니다."); LoadItems(); LoadSchedule(); };
        noteDel.Click += (_, _) =>
        {
            foreach (var n in _noteGrid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<PriceNotes.Note>().ToList()) PriceNotes.Remove(_db, n.Id);
            LoadSchedule();
        };
        bar.Controls.AddRange(new Control[] { cancel, due, noteDel });
        panel.Controls.Add(_noteGrid);
        panel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 28, Text = "가격 노트 — 바뀐 단가를 매출 입력에서 잠깐 알려 줍니다", Padding = new Padding(0, 8, 0, 0) });
        panel.Controls.Add(_schedule);
        panel.Controls.Add(bar);
        return panel;
    }

    private void LoadSchedule()
    {
        _schedule.Rows.Clear();
        foreach (var r in PriceCenter.LoadSchedule(_db))
        {
            int i = _schedule.Rows.Add(r.Due.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.Note, r.Changes.Count, r.Created.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            _schedule.Rows[i].Tag = r;
        }
        var names = _db.GetProducts("").ToDictionary(p => p.Id, p => p.Name);
        _noteGrid.Rows.Clear();
        foreach (var n in PriceNotes.Load(_db))
        {
            int i = _noteGrid.Rows.Add(names.GetValueOrDefault(n.ProductId) ?? $"#{n.ProductId}", n.Tier == 0 ? "기본가" : PriceCenter.GradeName(n.Tier), n.Text,
                n.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), n.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            _noteGrid.Rows[i].Tag = n;
        }
    }

    // ───── ③ 할인 관리 ─────

    private Control BuildDiscounts()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        _discounts.Dock = DockStyle.Fill;
        foreach (var (name, head, w) in new[] { ("Status", "상태", 70), ("Name", "이름", 200), ("Period", "기간", 190), ("Kind", "할인", 110), ("Partner", "매출처", 200), ("Product", "품목", 220) })
            _discounts.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w });
        _discounts.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditDiscount(_discounts.Rows[e.RowIndex].Tag as PriceDiscounts.Discount); };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var add = UiHelpers.PrimaryButton("새 할인");
        var edit = UiHelpers.SoftButton("고치기");
        var off = UiHelpers.SoftButton("끄기 / 켜기");
        var del = UiHelpers.OutlineButton("삭제");
        add.Click += (_, _) => EditDiscount(null);
        edit.Click += (_, _) => EditDiscount(_discounts.CurrentRow?.Tag as PriceDiscounts.Discount);
        off.Click += (_, _) => { if (_discounts.CurrentRow?.Tag is PriceDiscounts.Discount d) { PriceDiscounts.SetOff(_db, d.Id, !d.Off); LoadDiscounts(); } };
        del.Click += (_, _) =>
        {
            if (_discounts.CurrentRow?.Tag is not PriceDiscounts.Discount d) return;
            if (!SuppressMessagesForTest && MessageBox.Show(FindForm(), $"[{d.Name}] 할인을 지울까요?", "할인 관리", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            PriceDiscounts.Remove(_db, d.Id);
            LoadDiscounts();
        };
        bar.Controls.AddRange(new Control[] { add, edit, off, del });
        panel.Controls.Add(_discounts);
        panel.Controls.Add(bar);
        return panel;
    }

    private void EditDiscount(PriceDiscounts.Discount? d)
    {
        using var dlg = new DiscountEditDialog(_db, d);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK || dlg.Result is null) return;
        PriceDiscounts.Upsert(_db, dlg.Result);
        LoadDiscounts();
    }

    internal void LoadDiscounts()
    {
        var partners = _db.GetPartners(PartnerKind.Store).ToDictionary(p => p.Id, p => p.Name);
        var products = _db.GetProducts("").ToDictionary(p => p.Id, p => p.Name);
        _discounts.Rows.Clear();
        foreach (var d in PriceDiscounts.Load(_db))
        {
            int i = _discounts.Rows.Add(PriceDiscounts.StatusText(d, DateTime.Today), d.Name, $"{d.From:yyyy-MM-dd} ~ {d.To:yyyy-MM-dd}",
                PriceDiscounts.KindText(d), PriceDiscounts.PartnerText(d, partners), PriceDiscounts.ProductText(d, products));
            _discounts.Rows[i].Tag = d;
            if (d.Off || d.To.Date < DateTime.Today) _discounts.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        }
    }

    // ───── ④ 매출처 등급 ─────

    private Control BuildTiers()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        _partners.Dock = DockStyle.Fill;
        _partners.ReadOnly = false;
        _partners.AllowUserToAddRows = false;
        _partners.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "매출처", Width = 220, ReadOnly = true });
        _partners.Columns.Add(new DataGridViewTextBoxColumn { Name = "Region", HeaderText = "지역", Width = 140, ReadOnly = true });
        _partners.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sales", HeaderText = "최근 3달 매출", Width = 130, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        var tier = new DataGridViewComboBoxColumn { Name = "Tier", HeaderText = "등급", Width = 90, FlatStyle = FlatStyle.Flat };
        tier.Items.AddRange("(없음)", "A", "B", "C");
        _partners.Columns.Add(tier);
        _partners.Columns.Add(new DataGridViewTextBoxColumn { Name = "Suggest", HeaderText = "제안", Width = 70, ReadOnly = true });
        _partners.CurrentCellDirtyStateChanged += (_, _) => { if (_partners.IsCurrentCellDirty) _partners.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _partners.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0 || _partners.Columns[e.ColumnIndex].Name != "Tier" || _partners.Rows[e.RowIndex].Tag is not Partner p) return;
            var text = Convert.ToString(_partners.Rows[e.RowIndex].Cells["Tier"].Value) ?? "";
            PriceTiers.SetPartnerTier(_db, p.Id, text switch { "A" => 1, "B" => 2, "C" => 3, _ => 0 });
        };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var take = UiHelpers.SoftButton("제안대로 정하기");
        take.Click += (_, _) =>
        {
            foreach (DataGridViewRow r in _partners.Rows)
                if (Convert.ToString(r.Cells["Suggest"].Value) is { Length: > 0 } s) r.Cells["Tier"].Value = s;
        };
        bar.Controls.AddRange(new Control[] { take, new Label { AutoSize = true, Margin = new Padding(8, 8, 0, 0), ForeColor = UiTheme.TextSecondary,
            Text = "최근 3달 매출이 많은 순서로 A 20% · B 30% · C 나머지를 제안합니다. 등급 단가는 ① 가격 일괄 변경에서 정합니다." } });
        panel.Controls.Add(_partners);
        panel.Controls.Add(bar);
        return panel;
    }

    private void LoadPartners()
    {
        var sales = _db.GetPeriodLinesByPartner(TransactionKind.Sale, DateTime.Today.AddMonths(-3), DateTime.Today)
            .ToDictionary(kv => kv.Key, kv => kv.Value.Total);
        var suggest = PriceCenter.SuggestTiers(sales);
        _partners.Rows.Clear();
        foreach (var p in _db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).OrderByDescending(p => sales.GetValueOrDefault(p.Id)).ThenBy(p => p.Name, StringComparer.CurrentCulture))
        {
            var tier = PriceTiers.PartnerTier(_db, p.Id);
            int i = _partners.Rows.Add(p.Name, PriceCenter.Region(p.Address), PriceCenter.Money(sales.GetValueOrDefault(p.Id)),
                tier == 0 ? "(없음)" : PriceCenter.GradeName(tier), suggest.TryGetValue(p.Id, out var s) ? PriceCenter.GradeName(s) : "");
            _partners.Rows[i].Tag = p;
        }
    }

    private void Tell(string text)
    {
        if (!SuppressMessagesForTest) MessageBox.Show(FindForm(), text, "상품가격관리");
    }
}
