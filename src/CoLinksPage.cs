namespace JalvaTec;

/// <summary>
/// 주문 링크 — 매출처마다 손님이 폰으로 주문하는 링크를 만들고(주소·확인번호), 주문서에 보일 품목 명단(별칭·묶음·숨김)과 보기 방식을 정한다.
/// 명단은 다른 매출처에 복사할 수 있고, 바뀐 명단은 뒤에서 서버에 올라간다.
/// </summary>
internal sealed class CoLinksPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly Action<string> _openPage;
    private readonly ListBox _stores = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, Font = new Font("맑은 고딕", 10f) };
    private readonly DataGridView _items = UiHelpers.Grid("CoItems");
    private readonly ComboBox _view = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly Label _link = new() { AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = UiTheme.TextStrong, Margin = new Padding(0, 6, 8, 0) };
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextSecondary };
    private List<Partner> _storeRows = [];
    private List<CoItem> _itemRows = [];
    private bool _loading;

    public CoLinksPage(AppDb db, Action<string> openPage)
    {
        _db = db;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("🔗 주문 링크", "매출처에 주문 링크를 보내면 손님이 폰에서 품목을 골라 주문하고, 주문은 매출 수신함으로 들어옵니다."));
        Button Tool(string text, Func<Task> act, bool primary = false)
        {
            var b = primary ? UiHelpers.ToolbarPrimaryButton(text) : UiHelpers.ToolbarButton(text);
            b.Click += async (_, _) => await Guard(act);
            toolbar.Controls.Add(b);
            return b;
        }
        Tool("＋ 매출처", () => { AddStores(); return Task.CompletedTask; });
        Tool("▲", () => { Move(-1); return Task.CompletedTask; });
        Tool("▼", () => { Move(1); return Task.CompletedTask; });
        Tool("빼기", () => { RemoveStore(); return Task.CompletedTask; });
        Tool("🔗 링크 만들기·보내기", MakeLinkAsync, true);
        Tool("🔁 주소 다시 받기", ReissueAsync);
        Tool("⛔ 링크 끄기", DisableAsync);
        Tool("📥 받은 주문", () => { _openPage(OrderInboxPage.PageKey); return Task.CompletedTask; });

        var itemBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var addItems = UiHelpers.ToolbarButton("＋ 품목");
        addItems.Click += (_, _) => AddItem();
        var recent = UiHelpers.ToolbarButton("최근 판 품목 넣기");
        recent.Click += (_, _) => AddRecent();
        var copy = UiHelpers.ToolbarButton("다른 매출처에 명단 복사");
        copy.Click += (_, _) => CopyToOthers();
        foreach (var v in StoreOrderLink.Views) _view.Items.Add(v.Label);
        _view.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || Current is not { } p || _view.SelectedIndex < 0) return;
            StoreOrderLink.SaveView(_db, p.Id, StoreOrderLink.Views[_view.SelectedIndex].Value);
        };
        itemBar.Controls.AddRange(new Control[] { addItems, recent, copy, new Label { Text = "주문서 보기", AutoSize = true, Margin = new Padding(8, 8, 4, 0) }, _view });

        _items.ReadOnly = false;
        _items.AllowUserToAddRows = false;
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", Width = 200, ReadOnly = true });
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Alias", HeaderText = "주문서에 보일 이름", Width = 180, MaxInputLength = 80 });
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Group", HeaderText = "묶음", Width = 100 });
        _items.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Hidden", HeaderText = "숨김", Width = 50 });
        GridAliasEditor.Attach(_items, "Alias");
        _items.CurrentCellDirtyStateChanged += (_, _) => { if (_items.IsCurrentCellDirty && _items.CurrentCell is DataGridViewCheckBoxCell) _items.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _items.CellValueChanged += (_, e) => SaveItem(e.RowIndex, e.ColumnIndex);
        _stores.SelectedIndexChanged += (_, _) => ShowStore();

        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 2, 0, 4) };
        head.Controls.Add(_link);
        var right = new Panel { Dock = DockStyle.Fill };
        right.Controls.Add(_items);
        right.Controls.Add(itemBar);
        right.Controls.Add(head);
        var left = new Panel { Dock = DockStyle.Left, Width = 220, Padding = new Padding(0, 0, 6, 0) };
        left.Controls.Add(_stores);
        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(_status);
        Controls.Add(toolbar);
    }

    // Filled when shown: a list box filled while its page is still hidden keeps a stale top row under Mono.
    public void OnActivated() => Reload();

    private Partner? Current => _stores.SelectedIndex >= 0 && _stores.SelectedIndex < _storeRows.Count ? _storeRows[_stores.SelectedIndex] : null;

    /// <summary>묶음 순서대로 물품을 세운다 — 순서에 없는 묶음과 묶음 없는 물품은 뒤에, 같은 묶음 안은 원래 차례 그대로.</summary>
    internal static List<(long, string)> OrderByGroups(List<(long, string)> items, IReadOnlyList<string> order)
    {
        int Rank(string group) { var k = order.ToList().IndexOf(group.Trim()); return k >= 0 ? k : order.Count; }
        return items.Select((item, i) => (Item: item, At: i)).OrderBy(x => Rank(x.Item.Item2)).ThenBy(x => x.At).Select(x => x.Item).ToList();
    }

    private void Reload()
    {
        var keep = Current?.Id;
        var partners = _db.GetPartners(PartnerKind.Store).ToDictionary(p => p.Id);
        _storeRows = _db.GetCoStores().Where(partners.ContainsKey).Select(id => partners[id]).ToList();
        var links = _db.GetCoLinks().ToDictionary(l => l.PartnerId);
        _loading = true;
        _stores.Items.Clear();
        foreach (var p in _storeRows) _stores.Items.Add(p.Name + (links.ContainsKey(p.Id) ? "  🔗" : ""));
        _loading = false;
        if (_storeRows.Count > 0) _stores.SelectedIndex = Math.Max(0, _storeRows.FindIndex(p => p.Id == keep));
        else ShowStore();
        _status.Text = $"매출처 {_storeRows.Count}곳 · 링크 {links.Count}개" + (StoreOrderLink.HasConsent(_db) ? "" : " · 링크를 처음 만들 때 안내에 동의를 받습니다");
    }

    private void ShowStore()
    {
        _loading = true;
        try
        {
            _items.Rows.Clear();
            var p = Current;
            var link = p == null ? null : _db.GetCoLinks().FirstOrDefault(l => l.PartnerId == p.Id);
            _link.Text = p == null ? "왼쪽에 매출처를 넣으세요." : link == null ? $"{p.Name} — 아직 링크가 없습니다."
                : $"{p.Name} 주문 링크: {link.Link}   확인번호 {link.Pin}" + (link.LastOrderAt is { } at ? $"   · 마지막 주문 {at:MM-dd HH:mm}" : "");
            if (p == null) return;
            _view.SelectedIndex = Math.Max(0, Array.FindIndex(StoreOrderLink.Views, v => v.Value == StoreOrderLink.View(_db, p.Id)));
            var coItems = _db.GetCoItems(p.Id);
            var products = _db.GetProductsByIds(coItems.Select(i => i.ProductId));
            _itemRows = coItems.OrderBy(i => i.SortNo).Where(i => products.ContainsKey(i.ProductId)).ToList();
            foreach (var i in _itemRows)
            {
                var prod = products[i.ProductId];
                _items.Rows.Add(prod.Name + (prod.Spec.Length > 0 ? " " + prod.Spec : ""), i.Alias, i.Group, i.Hidden);
            }
        }
        finally { _loading = false; }
    }

    private void SaveItem(int row, int col)
    {
        if (_loading || row < 0 || row >= _itemRows.Count || Current is not { } p) return;
        var item = _itemRows[row];
        var cells = _items.Rows[row].Cells;
        if (_items.Columns[col].Name == "Group")
            _db.SetCoItemGroup(p.Id, item.ProductId, Convert.ToString(cells["Group"].Value)?.Trim() ?? "");
        else
            _db.SaveCoItemOptions(p.Id, item.ProductId, Convert.ToString(cells["Alias"].Value)?.Trim() ?? "", cells["Hidden"].Value is true);
        _status.Text = $"{p.Name} 명단을 고쳤습니다 — 잠시 뒤 손님 주문서에도 반영됩니다.";
    }

    private void AddStores()
    {
        var have = _storeRows.Select(p => p.Id).ToHashSet();
        var candidates = _db.GetPartners(PartnerKind.Store).Where(p => p.IsActive && !have.Contains(p.Id)).Select(p => (p.Id, p.Name)).ToList();
        var picked = PartnerPickDialog.Pick(FindForm(), "＋ 주문 링크 매출처", "주문 링크를 보낼 매출처를 고르세요.", candidates);
        if (picked is not { Count: > 0 }) return;
        _db.AddCoStores(picked);
        Reload();
    }

    private void Move(int step)
    {
        var i = _stores.SelectedIndex;
        if (i < 0 || i + step < 0 || i + step >= _storeRows.Count) return;
        var ids = _storeRows.Select(p => p.Id).ToList();
        (ids[i], ids[i + step]) = (ids[i + step], ids[i]);
        _db.SetCoStoreOrder(ids);
        Reload();
        _stores.SelectedIndex = i + step;
    }

    private void RemoveStore()
    {
        if (Current is not { } p) return;
        _db.RemoveCoStore(p.Id);
        Reload();
    }

    private void AddItem()
    {
        if (Current is not { } p) return;
        var product = ProductSearchDialog.Pick(FindForm() ?? (IWin32Window)this, _db, "", false, p.Id, TransactionKind.Sale);
        if (product == null || _itemRows.Any(i => i.ProductId == product.Id)) return;
        _db.ReplaceCoItems(p.Id, _itemRows.Select(i => (i.ProductId, i.Group)).Append((product.Id, "")).ToList());
        ShowStore();
    }

    private void AddRecent()
    {
        if (Current is not { } p) return;
        var recent = _db.GetRecentSaleItemsByPartner(DeliveryLink.RecentDays, 40).GetValueOrDefault(p.Id) ?? [];
        var have = _itemRows.Select(i => i.ProductId).ToHashSet();
        var extra = recent.Where(id => !have.Contains(id)).ToList();
        _db.ReplaceCoItems(p.Id, _itemRows.Select(i => (i.ProductId, i.Group)).Concat(extra.Select(id => (id, ""))).ToList());
        _status.Text = $"최근 판 품목 {extra.Count}개를 넣었습니다.";
        ShowStore();
    }

    private void CopyToOthers()
    {
        if (Current is not { } p) return;
        var targets = _storeRows.Where(s => s.Id != p.Id).Select(s => (s.Id, s.Name)).ToList();
        var picked = PartnerPickDialog.Pick(FindForm(), "명단 복사", $"{p.Name}의 품목 명단과 묶음을 붙일 매출처를 고르세요(있는 품목은 그대로).", targets);
        if (picked is not { Count: > 0 }) return;
        var added = _db.CopyCoItems(p.Id, picked);
        var (changed, _) = _db.CopyCoGroups(p.Id, picked);
        _status.Text = $"{picked.Count}곳에 품목 {added}개를 붙이고 묶음 {changed}개를 맞췄습니다.";
    }

    private bool EnsureConsent()
    {
        if (StoreOrderLink.HasConsent(_db)) return true;
        if (MessageBox.Show(FindForm(), StoreOrderLink.ConsentText, "주문 링크", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return false;
        StoreOrderLink.SetConsent(_db, true);
        return true;
    }

    private async Task MakeLinkAsync()
    {
        if (Current is not { } p || !EnsureConsent()) return;
        var text = await StoreOrderLink.InviteAsync(_db, p, p.Name);
        try { Clipboard.SetText(text); } catch (System.Runtime.InteropServices.ExternalException) { }
        _status.Text = $"✔ {p.Name} 주문 링크 안내문을 복사했습니다 — 카톡·문자로 보내세요.";
        Reload();
    }

    private async Task ReissueAsync()
    {
        if (Current is not { } p) return;
        var r = await StoreOrderLink.ReissueAsync(_db, p.Id);
        _status.Text = $"{p.Name} 주문 링크 주소와 확인번호를 새로 받았습니다({r.Pin}). 예전 주소는 더 열리지 않습니다.";
        Reload();
    }

    private async Task DisableAsync()
    {
        if (Current is not { } p) return;
        if (MessageBox.Show(FindForm(), $"{p.Name} 주문 링크를 끌까요? 손님이 더 주문할 수 없습니다.", "주문 링크", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        await StoreOrderLink.DisableAsync(_db, p.Id);
        Reload();
    }

    private async Task Guard(Func<Task> act)
    {
        try { await act(); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            if (!IsDisposed) MessageBox.Show(FindForm(), ex.Message, "주문 링크");
        }
    }
}
