/*
 * Lets the user turn a list of purchased items (id, name, sale price) into price promotions. Each
 * item gets a promo price in the grid, typed by hand or filled from a percentage off its sale
 * price. The dialog also collects the period and the store partners the promotion applies to. Save
 * groups the items by promo price and upserts one discount record per distinct price. Ask shows
 * the dialog modally, and the ForTest members set the same state and let tests call Save directly.
 */
#nullable enable
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>매입 입력 창에서 모아 부른다 — 품목마다 행사가를 넣고 기간·적용 매출처를 적어 할인 관리로 등록.
/// 적용 매출처를 고르지 않으면 등록하지 않으므로, 이 창에서 함께 받는다.</summary>
sealed class PromotionFromPurchaseDialog : Form
{
    readonly AppDb _db;
    readonly TextBox _name;
    readonly DateTimePicker _from, _to;
    readonly NumericUpDown _off;
    readonly DataGridView _grid;
    /// <summary>
    /// Input items in their original order; each grid row's Tag is an index into this list.
    /// </summary>
    readonly List<(long id, string name, decimal price)> _items;
    /// <summary>
    /// Filled only by the picker or SetPartnersForTest, and ignored when the all-partners box is
    /// checked.
    /// </summary>
    readonly List<long> _partnerIds;
    readonly CheckBox _allPartners;
    readonly Label _partnerText;

    PromotionFromPurchaseDialog(AppDb db, List<(long id, string name, decimal price)> items)
    {
        _db = db;
        _items = items;
        Text = $"행사로 넘기기 — {items.Count}품목";
        StartPosition = FormStartPosition.CenterParent;
        Size = new System.Drawing.Size(620, 520); MinimumSize = new(560, 400);
        Font = UiHelpers.BaseFont; ShowIcon = false;

        static Label L(string s) => new() { Text = s, AutoSize = true, Margin = new(6, 7, 2, 0) };
        _name = new() { Width = 220, Text = $"행사 {DateTime.Today:MM/dd}" };
        _from = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
        _to = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today.AddDays(6) };
        // Percentage off used by FillOff, limited to 0–90 and starting at 10.
        _off = new() { Minimum = 0, Maximum = 90, Value = 10, Width = 60, TextAlign = HorizontalAlignment.Center };
        _grid = UiHelpers.Grid("PromotionFromPurchase.grid");
        _partnerIds = [];
        _allPartners = new CheckBox { Text = "모든 매출처", AutoSize = true, Margin = new(8, 6, 0, 0) };
        _partnerText = new Label { AutoSize = true, Margin = new(6, 7, 0, 0) };

        var bar1 = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(10, 8, 10, 4), WrapContents = true };
        bar1.Controls.AddRange([L("행사 이름"), _name, L("기간"), _from, L("~"), _to]);

        var bar2 = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(10, 0, 10, 4) };
        var pick = UiHelpers.OutlineButton("매출처 선택");
        pick.Click += (_, _) =>
        {
            // Only active store-type partners are offered for picking.
            var list = db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).Select(p => (p.Id, p.Name)).ToList();
            var chosen = PartnerPickDialog.Pick(this, "행사 적용 매출처", "행사가로 팔 매출처를 체크하세요.", list, _partnerIds);
            // A null result (cancel) keeps the previous selection, while a real choice unchecks
            // the all-partners box so the explicit list takes effect.
            if (chosen is not null) { _partnerIds.Clear(); _partnerIds.AddRange(chosen); _allPartners.Checked = false; ShowPartners(); }
        };
        _allPartners.CheckedChanged += (_, _) => ShowPartners();
        bar2.Controls.AddRange([L("적용 매출처"), pick, _partnerText, _allPartners]);
        // Sets the label once up front, because no event has fired yet at this point.
        ShowPartners();

        var bar3 = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(10, 0, 10, 4) };
        var fill = UiHelpers.OutlineButton("행사가 채우기");
        fill.Click += (_, _) => FillOff();
        bar3.Controls.AddRange([L("판매가에서"), _off, L("% 할인한 값으로"), fill]);

        // Each row's Tag holds its index in _items, so FillOff and Save find an item's row even
        // after the user sorts the grid.
        _grid.ReadOnly = false; _grid.AllowUserToAddRows = false; _grid.Dock = DockStyle.Fill;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", Width = 220, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Price", HeaderText = "판매가", Width = 90, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Promo", HeaderText = "행사가", Width = 100, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0", Font = UiHelpers.HeaderFont } });
        for (var index = 0; index < items.Count; index++)
            _grid.Rows[_grid.Rows.Add(items[index].name, items[index].price > 0 ? (object)items[index].price : null, null)].Tag = index;

        var act = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new(8) };
        var save = UiHelpers.PrimaryButton("행사 등록");
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => Close();
        save.Click += (_, _) =>
        {
            // Commits a cell that is still being edited so Save reads its typed value.
            _grid.EndEdit();
            try
            {
                var made = Save();
                // Zero means no row held a promo price above zero, so the dialog stays open.
                if (made == 0) { MessageBox.Show(this, "행사가를 입력하세요.", Text); return; }
                MessageBox.Show(this, $"할인 관리에 행사 {made}건을 등록했습니다. 기간 안의 매출 입력에 자동으로 적용됩니다.", Text);
                DialogResult = DialogResult.OK; Close();
            }
            catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, Text); }
        };
        act.Controls.AddRange([save, close]);
        act.Controls.Add(new Label { Text = "선택한 매출처·기간만 행사가, 그 밖은 정상 판매가입니다.", AutoSize = true, ForeColor = UiTheme.TextMuted, Margin = new(0, 8, 10, 0) });

        // The grid is added first and the bars after it because WinForms docks from the last-added
        // control. So act takes the bottom, bar1 the top with bar2 and bar3 stacked under it, and
        // the fill grid gets the rest.
        Controls.Add(_grid);
        Controls.Add(bar3);
        Controls.Add(bar2);
        Controls.Add(bar1);
        Controls.Add(act);
        AcceptButton = save;
        CancelButton = close;
    }

    void ShowPartners() => _partnerText.Text = _allPartners.Checked ? "전체"
        : _partnerIds.Count == 0 ? "선택 안 함" : $"{_partnerIds.Count}곳";

    /// <summary>
    /// Linear search on Tag per call, so FillOff and Save do quadratic work; First throws if no row
    /// has that index.
    /// </summary>
    DataGridViewRow Row(int index) => _grid.Rows.Cast<DataGridViewRow>().First(r => (int)r.Tag! == index);

    void FillOff()
    {
        for (var index = 0; index < _items.Count; index++)
        {
            var (_, _, price) = _items[index];
            if (price <= 0) continue;
            // Rounds down to a multiple of 10. For example, 12,345 at 10% gives 11,110.5, then
            // 1,111.05 after dividing by 10, floored to 1,111, then 11,110. This overwrites typed
            // values but skips items priced zero or less.
            Row(index).Cells["Promo"].Value = Math.Floor(price * (100 - _off.Value) / 100 / 10m) * 10m;
        }
    }

    /// <summary>입력된 행사가를 가격별로 묶어 할인 관리에 등록하고, 등록한 건수를 돌려준다.</summary>
    internal int Save()
    {
        // Only the date parts are compared, so the time held by each picker does not matter.
        if (_to.Value.Date < _from.Value.Date) throw new ArgumentException("종료일이 시작일보다 빠릅니다.");
        if (!_allPartners.Checked && _partnerIds.Count == 0) throw new ArgumentException("행사를 적용할 매출처를 선택하세요.");
        // A blank name falls back to the start date.
        var title = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : $"행사 {_from.Value:MM/dd}";
        var priced = new List<(long id, decimal promo)>();
        for (var index = 0; index < _items.Count; index++)
        {
            var promo = UiHelpers.DecimalFrom(Row(index).Cells["Promo"].Value);
            // Only rows whose value parses above zero are registered.
            if (promo > 0) priced.Add((_items[index].id, promo));
        }
        // One record per distinct promo price: three items at 9,000 and one at 8,500 give two
        // records, and with more than one group each title gets its price appended so they can be
        // told apart.
        var groups = priced.GroupBy(p => p.promo).ToList();
        foreach (var group in groups)
        {
            // Each group gets a fresh 12-character id cut from a new Guid, and the partner list is
            // copied with ToList so later picker changes do not touch it.
            PriceDiscounts.Upsert(_db, new PriceDiscounts.Discount(
                Guid.NewGuid().ToString("N")[..12],
                groups.Count > 1 ? title + " " + PriceCenter.Money(group.Key) + "원" : title,
                _from.Value.Date, _to.Value.Date,
                _allPartners.Checked ? PriceDiscounts.Scope.All : PriceDiscounts.Scope.Picked,
                new List<int>(),
                _allPartners.Checked ? new List<long>() : _partnerIds.ToList(),
                PriceDiscounts.ItemScope.Picked,
                new List<string>(),
                group.Select(p => p.id).ToList(),
                PriceDiscounts.Kind.Price, group.Key, 0, false, DateTime.Now, "", false));
        }
        // The count equals the number of distinct promo prices, and it is 0 when nothing was
        // priced.
        return groups.Count;
    }

    internal static void Ask(IWin32Window owner, AppDb db, List<(long id, string name, decimal price)> items)
    {
        // The using disposes the dialog once the modal window closes.
        using var dialog = new PromotionFromPurchaseDialog(db, items);
        dialog.ShowDialog(owner);
    }

    internal static PromotionFromPurchaseDialog CreateForTest(AppDb db, List<(long id, string name, decimal price)> items) =>
        new(db, items);

    internal void SetForTest(DateTime from, DateTime to, int offPercent)
    {
        _from.Value = from;
        _to.Value = to;
        _off.Value = offPercent;
        // Refills the promo column from the new percentage, exactly as the fill button does.
        FillOff();
    }

    /// <summary>
    /// Uses the grid's display index, not the Tag, which matches the item index only while the grid
    /// is unsorted.
    /// </summary>
    internal void SetPromoForTest(int row, decimal? price) => _grid.Rows[row].Cells["Promo"].Value = price;

    internal void SetPartnersForTest(IEnumerable<long> ids, bool all)
    {
        _partnerIds.Clear();
        _partnerIds.AddRange(ids);
        // Setting Checked raises CheckedChanged, which refreshes the label text.
        _allPartners.Checked = all;
    }
}
