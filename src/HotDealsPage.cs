using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 🔥 추천가 — 주문 링크 손님 주문서 맨 위에 보일 추천 품목(추천가·한마디·끝나는 날·한정 수량)을 정해 올리고, 얼마나 팔렸는지 본다.
/// </summary>
internal sealed class HotDealsPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly DataGridView _grid = UiHelpers.Grid("HotDeals");
    private readonly DateTimePicker _from = new() { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _until = new() { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextSecondary };
    private List<long> _targets = [];

    public HotDealsPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("🔥 추천가", "주문 링크 손님 주문서 맨 위에 보일 품목입니다. [올리기]를 눌러야 손님에게 보입니다."));
        toolbar.Controls.AddRange(new Control[] { new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(0, 4, 2, 0) }, _from,
            new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 4, 2, 0) }, _until });
        var add = UiHelpers.ToolbarButton("＋ 품목"); add.Click += (_, _) => AddItem();
        var remove = UiHelpers.ToolbarButton("빼기"); remove.Click += (_, _) => { if (_grid.CurrentRow is { } r) _grid.Rows.Remove(r); };
        var targets = UiHelpers.ToolbarButton("보낼 매출처"); targets.Click += (_, _) => PickTargets();
        var upload = UiHelpers.ToolbarPrimaryButton("📤 올리기"); upload.Click += async (_, _) => await UploadAsync();
        var status = UiHelpers.ToolbarButton("판매 현황"); status.Click += async (_, _) => await RefreshStatusAsync();
        toolbar.Controls.AddRange(new Control[] { add, remove, targets, upload, status });
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        foreach (var (name, text, width, ro) in new[] { ("Name", "품목", 220, true), ("Price", "추천가", 90, false), ("Note", "한마디", 200, false),
                     ("Until", "끝나는 날", 100, false), ("Limit", "한정 수량", 80, false), ("Sold", "팔림", 70, true), ("Left", "남음", 70, true) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = text, Width = width, ReadOnly = ro });
        foreach (var c in new[] { "Price", "Limit", "Sold", "Left" }) _grid.Columns[c]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Controls.Add(_grid);
        Controls.Add(_status);
        Controls.Add(toolbar);
        Reload();
    }

    public void OnActivated() { }

    private void Reload()
    {
        var items = StoreOrderLink.LoadHot(_db, out var from, out var until);
        _from.Value = from;
        _until.Value = until < from ? from : until;
        _targets = StoreOrderLink.LoadHotTargets(_db);
        var products = _db.GetProductsByIds(items.Select(i => i.ProductId));
        _grid.Rows.Clear();
        foreach (var i in items.Where(i => products.ContainsKey(i.ProductId)))
            AddRow(products[i.ProductId], i.Price, i.Note, i.Until, i.Limit);
        _status.Text = $"보낼 매출처 {_targets.Count}곳";
    }

    private void AddRow(Product p, decimal? price, string note, DateTime? until, decimal? limit)
    {
        var r = _grid.Rows.Add(p.Name + (p.Spec.Length > 0 ? " " + p.Spec : ""), price?.ToString("#,0"), note, until?.ToString("yyyy-MM-dd"), limit?.ToString("#,0.###"), "", "");
        _grid.Rows[r].Tag = p.Id;
    }

    private void AddItem()
    {
        var p = ProductSearchDialog.Pick(FindForm() ?? (IWin32Window)this, _db, "", false, 0, TransactionKind.Sale);
        if (p == null || _grid.Rows.Cast<DataGridViewRow>().Any(r => r.Tag is long id && id == p.Id)) return;
        AddRow(p, p.DefaultSalePrice > 0 ? p.DefaultSalePrice : null, "", null, null);
    }

    private void PickTargets()
    {
        var links = _db.GetCoLinks().Select(l => l.PartnerId).ToHashSet();
        var stores = _db.GetPartners(PartnerKind.Store).Where(p => links.Contains(p.Id)).Select(p => (p.Id, p.Name)).ToList();
        var picked = PartnerPickDialog.Pick(FindForm(), "추천가 보낼 매출처", "주문 링크가 있는 매출처만 고를 수 있습니다.", stores, _targets, okText: "확인");
        if (picked == null) return;
        _targets = picked;
        _status.Text = $"보낼 매출처 {_targets.Count}곳 — [올리기]를 누르면 저장됩니다.";
    }

    private static decimal? Dec(object? v) => decimal.TryParse(Convert.ToString(v), NumberStyles.Number, CultureInfo.CurrentCulture, out var d) ? d : null;
    private static DateTime? Day(object? v) => DateTime.TryParse(Convert.ToString(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;

    private async Task UploadAsync()
    {
        _grid.EndEdit();
        var items = _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is long)
            .Select(r => new StoreOrderLink.HotItem((long)r.Tag!, Dec(r.Cells["Price"].Value), Convert.ToString(r.Cells["Note"].Value)?.Trim() ?? "",
                Day(r.Cells["Until"].Value), Dec(r.Cells["Limit"].Value))).ToList();
        if (_until.Value.Date < _from.Value.Date) { _status.Text = "끝나는 날이 시작일보다 앞입니다."; return; }
        try
        {
            await StoreOrderLink.UploadHotAsync(_db, items, _until.Value.Date, _targets, _from.Value.Date);
            _status.Text = $"✔ 추천 품목 {items.Count}개를 매출처 {_targets.Count}곳 주문서에 올렸습니다.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { _status.Text = ex.Message; }
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            var status = await StoreOrderLink.HotStatusAsync(_db);
            foreach (DataGridViewRow r in _grid.Rows)
                if (r.Tag is long id && status.TryGetValue(id, out var s))
                {
                    r.Cells["Sold"].Value = s.Sold.ToString("#,0.###");
                    r.Cells["Left"].Value = s.SoldOut ? "품절" : s.Left?.ToString("#,0.###") ?? "";
                }
            _status.Text = "판매 현황을 받았습니다.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { _status.Text = ex.Message; }
    }
}
