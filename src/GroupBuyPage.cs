namespace JalvaTec;

/// <summary>
/// 공동구매 — 이 매장이 연 공동구매를 달마다 보고(품목 합계·참여 매장), 새로 열고, 취합표를 연다. 다른 매장에서 받은 초대도 여기서 열어 수량을 보낸다.
/// </summary>
internal sealed class GroupBuyPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly DateTimePicker _month = new() { Width = 100, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM", ShowUpDown = true };
    private readonly DataGridView _mine = UiHelpers.Grid("GroupBuyCalendar");
    private readonly DataGridView _invites = UiHelpers.Grid("GroupBuyInvites");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextSecondary };
    private List<GbCalendarCampaign> _campaigns = [];
    private List<GbInvite> _inviteRows = [];

    public GroupBuyPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        _month.Value = DateTime.Today;
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("🛒 공동구매", "거래처 매장들에게 한 번에 주문을 받습니다. 더블클릭 = 취합표 열기"));
        toolbar.Controls.Add(_month);
        var load = UiHelpers.ToolbarButton("🔍 조회"); load.Click += async (_, _) => await ReloadAsync();
        var add = UiHelpers.ToolbarPrimaryButton("＋ 공동구매 열기"); add.Click += async (_, _) => await CreateAsync();
        var sheet = UiHelpers.ToolbarButton("취합표"); sheet.Click += async (_, _) => await OpenSheetAsync();
        var entry = UiHelpers.ToolbarButton("받은 초대 열기"); entry.Click += async (_, _) => await OpenInviteAsync();
        toolbar.Controls.AddRange(new Control[] { load, add, sheet, entry });
        foreach (var (name, text) in new[] { ("Delivery", "배달일"), ("Title", "제목"), ("State", "상태"), ("Deadline", "마감"), ("Stores", "참여"), ("Totals", "품목 합계") })
            _mine.Columns.Add(name, text);
        _mine.Columns["Totals"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _mine.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await OpenSheetAsync(); };
        foreach (var (name, text) in new[] { ("Organizer", "연 곳"), ("Title", "제목"), ("Delivery", "배달일"), ("Deadline", "마감"), ("Verified", "확인") })
            _invites.Columns.Add(name, text);
        _invites.Columns["Title"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _invites.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await OpenInviteAsync(); };
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
        _mine.Dock = _invites.Dock = DockStyle.Fill;
        split.Panel1.Controls.Add(_mine);
        split.Panel2.Controls.Add(_invites);
        split.Panel2.Controls.Add(new Label { Dock = DockStyle.Top, Height = 24, Text = "받은 초대", Font = UiHelpers.HeaderFont });
        _month.ValueChanged += async (_, _) => await ReloadAsync();
        Controls.Add(split);
        Controls.Add(_status);
        Controls.Add(toolbar);
    }

    public void OnActivated() => _ = ReloadAsync();

    private async Task ReloadAsync()
    {
        try
        {
            _campaigns = await GroupBuy.CalendarAsync(_db, _month.Value);
            _inviteRows = await GroupBuy.InvitesAsync(_db);
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException or KeyNotFoundException)
        {
            _status.Text = "공동구매 서버에 닿지 못했습니다 — " + e.Message;
            return;
        }
        if (IsDisposed) return;
        _campaigns = _campaigns.OrderBy(c => c.DeliveryDate).ToList();
        _mine.Rows.Clear();
        foreach (var c in _campaigns)
            _mine.Rows[_mine.Rows.Add($"{c.DeliveryDate:M/d}({GroupBuy.Dow(c.DeliveryDate)})", $"{c.Icon} {c.Title}", GroupBuy.StateLabel(c.State), GroupBuy.DeadlineText(c.Deadline),
                c.Stores + "곳", string.Join(", ", c.Totals.Where(t => t.Qty > 0).Select(t => $"{t.Name} {GroupBuy.Qty(t.Qty)}{t.Unit}")))].Tag = c;
        _invites.Rows.Clear();
        foreach (var i in _inviteRows)
            _invites.Rows[_invites.Rows.Add(i.Organizer, i.Title, i.DeliveryDate, GroupBuy.DeadlineText(i.Deadline), i.Verified ? "✔ 바로장부" : "")].Tag = i;
        _status.Text = $"{_month.Value:yyyy-MM} 공동구매 {_campaigns.Count}건 · 받은 초대 {_inviteRows.Count}건";
    }

    private async Task CreateAsync()
    {
        using var d = new GroupBuyEditorDialog(_db, null, DateTime.Today.AddDays(1));
        if (d.ShowDialog(FindForm()) == DialogResult.OK) await ReloadAsync();
    }

    private async Task OpenSheetAsync()
    {
        if (_mine.CurrentRow?.Tag is not GbCalendarCampaign c) return;
        await GroupBuySheetDialog.OpenAsync(FindForm() ?? (IWin32Window)this, _db, c.Id);
        await ReloadAsync();
    }

    private async Task OpenInviteAsync()
    {
        if (_invites.CurrentRow?.Tag is not GbInvite i) return;
        await GroupBuyEntryDialog.OpenAsync(FindForm() ?? (IWin32Window)this, _db, i.CampaignId, "");
        await ReloadAsync();
    }
}
