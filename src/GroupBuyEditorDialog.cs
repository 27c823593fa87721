/*
 * Builds or edits a group-buy campaign from header fields, an item grid, a partner grid and an
 * optional per-partner price grid. Fill loads the existing campaign or sets defaults, and the
 * price grid is rebuilt whenever its tab is selected or when PricesFor needs it. SaveAsync checks
 * the input, creates or updates the campaign through GroupBuy, records it locally, and then
 * invites each newly ticked partner. _alreadyInvited is shared by these steps: Fill seeds it, and
 * each successful invite grows it. It keeps invited partners out of PickedPartners and lists them
 * first in the price grid.
 */
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>공동구매 만들기 창(새로 만들기·고치기·이어 만들기 공용).</summary>
internal sealed class GroupBuyEditorDialog : FitDialogForm
{
    private readonly AppDb _db;
    /// <summary>
    /// Null means create mode. When set, its Campaign, Items and Invitees fill the form and decide
    /// which partners count as already invited.
    /// </summary>
    private readonly GbSheet? _existing;
    private readonly TextBox _title = new() { Width = 260 };
    private readonly TextBox _note = new() { Width = 260 };
    private readonly DateTimePicker _delivery = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    private readonly DateTimePicker _deadline = new() { Format = DateTimePickerFormat.Custom,
        CustomFormat = "yyyy-MM-dd HH:mm", Width = 170 };
    private readonly CheckBox _perInvitee = new() { AutoSize = true,
        Text = "거래처마다 금액 다르게 (명세서 대신 금액표를 받습니다)" };
    private readonly DataGridView _items = new() { Dock = DockStyle.Fill, Height = 440 };
    private readonly DataGridView _partners = new() { Dock = DockStyle.Fill, Height = 460 };
    private readonly DataGridView _prices = new() { Dock = DockStyle.Fill, Height = 440 };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// It is only inside _tabs while the per-partner checkbox is ticked, so code must not assume
    /// the page is attached.
    /// </summary>
    private readonly TabPage _priceTab;
    private readonly Button _save = new() { Text = "지금 보내기",
        Width = 160, Height = 42, BackColor = UiTheme.Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// Only unrevoked invitees are added, so partners whose invitation was revoked can be ticked
    /// again.
    /// </summary>
    private readonly HashSet<long> _alreadyInvited; // 이미 초대한 거래처(다시 초대 방지)

    /// <summary>
    /// Stays null until the first successful create or update; a retried save reuses it instead of
    /// creating a second campaign.
    /// </summary>
    public string? CampaignId { get; private set; }

    /// <summary>existing 이 있으면 고치기, 없으면 delivery 날짜로 새로 만들기.</summary>
    public GroupBuyEditorDialog(AppDb db, GbSheet? existing, DateTime? delivery = null)
    {
        _db = db;
        _existing = existing;
        _alreadyInvited = new HashSet<long>();
        Text = existing is null ? "🛒 공동구매 만들기" : "🛒 공동구매 편집";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 640);
        MinimumSize = new Size(680, 520);
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);

        var head = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(14, 10, 14, 4) };
        // Each call adds a label and then its control, so with two columns every call fills
        // exactly one row.
        void Row(string label, Control c) { head.Controls.Add(GroupBuyUi.Label(label)); head.Controls.Add(c); }
        Row("제목", _title);
        Row("안내", _note);
        Row("배달일", _delivery);
        Row("마감", _deadline);
        // The empty label takes the first column so the checkbox lines up under the input
        // controls.
        head.Controls.Add(new Label { AutoSize = true });
        head.Controls.Add(_perInvitee);

        _items.AllowUserToAddRows = true;
        _items.Columns.Add("Icon", "아이콘"); _items.Columns.Add("Name", "품목"); _items.Columns.Add("Spec", "규격");
        _items.Columns.Add("Unit", "단위"); _items.Columns.Add("Origin", "원산지"); _items.Columns.Add("Price", "단가");
        _items.Columns.Add("Step", "주문 단위");
        _items.Columns["Icon"]!.Width = 60; _items.Columns["Name"]!.Width = 200;
        _items.Columns["Price"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _items.CellEndEdit += ItemCellEdited;
        _partners.AllowUserToAddRows = false;
        _partners.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "초대", Width = 50 });
        _partners.Columns.Add("Id", "Id"); _partners.Columns.Add("Name", "거래처"); _partners.Columns.Add("Biz", "사업자번호");
        _partners.Columns.Add("Note", "");
        _partners.Columns["Id"]!.Visible = false;
        foreach (var c in new[] { "Name", "Biz", "Note" }) _partners.Columns[c]!.ReadOnly = true;
        _partners.Columns["Name"]!.Width = 220;
        _prices.AllowUserToAddRows = false;

        var itemTab = new TabPage("품목");
        itemTab.Controls.Add(_items);
        var partnerTab = new TabPage("초대할 거래처");
        partnerTab.Controls.Add(_partners);
        _priceTab = new TabPage("거래처별 금액");
        _priceTab.Controls.Add(_prices);
        _tabs.TabPages.Add(itemTab);
        _tabs.TabPages.Add(partnerTab);
        _tabs.SelectedIndexChanged += TabsSelected;
        _perInvitee.CheckedChanged += PerInviteeChanged;

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 6, 10, 6) };
        var cancel = UiHelpers.SoftButton("닫기");
        cancel.Click += CancelClicked;
        _save.Click += SaveClicked;
        bottom.Controls.Add(_save);
        bottom.Controls.Add(cancel);
        CancelButton = cancel;

        // The Fill-docked tabs are added before the top and bottom panels, so the panels take
        // their edges first and the tabs get the space left between them.
        Controls.Add(_tabs);
        Controls.Add(head);
        Controls.Add(bottom);
        // Runs after the handlers are attached, so setting _perInvitee.Checked in Fill already
        // toggles the price tab.
        Fill(delivery);
    }

    private void Fill(DateTime? delivery)
    {
        DateTime tomorrow = DateTime.Today.AddDays(1);
        if (_existing is { } e)
        {
            _title.Text = e.Campaign.Title;
            _note.Text = e.Campaign.Note;
            // A DateTime.MinValue delivery date is treated as unset and replaced with tomorrow.
            _delivery.Value = e.Campaign.DeliveryDate == DateTime.MinValue ? tomorrow : e.Campaign.DeliveryDate;
            _deadline.Value = e.Campaign.Deadline;
            _perInvitee.Checked = e.Campaign.PriceMode == "per_invitee";
            foreach (GbItem it in e.Items)
                _items.Rows.Add(it.Icon, it.Name, it.Spec, it.Unit, it.Origin, GroupBuy.Qty(it.BasePrice), GroupBuy.Qty(it.Step));
            // Only local invitees with a positive PartnerId whose remote invitee exists and is not
            // revoked count as already invited.
            foreach (GbLocalInvitee l in _db.GetGroupBuyInvitees(e.Campaign.Id))
                if (l.PartnerId > 0 && e.Invitees.Any(i => i.Id == l.InviteeId && !i.Revoked))
                    _alreadyInvited.Add(l.PartnerId);
        }
        else
        {
            // A delivery date of today or later is kept; a null or past date falls back to
            // tomorrow, because a lifted comparison with null is false.
            var picked = delivery?.Date >= DateTime.Today ? delivery!.Value.Date : tomorrow;
            _delivery.Value = picked;
            // The default deadline is 18:00 the day before delivery, or two hours from now if that
            // time has passed. Example: delivery tomorrow at 10:00 now gives today 18:00, but at
            // 19:00 now it gives 21:00 today.
            _deadline.Value = picked.AddDays(-1).AddHours(18) > DateTime.Now ? picked.AddDays(-1).AddHours(18) : DateTime.Now.AddHours(2);
        }
        foreach (Partner p in _db.GetPartners(PartnerKind.Store, "").Where(p => p.IsActive))
        {
            bool dup = _alreadyInvited.Contains(p.Id);
            int row = _partners.Rows.Add(dup, p.Id, p.Name, p.BusinessNumber, dup ? "초대함" : "");
            // Already-invited rows are shown ticked but are locked and greyed; PickedPartners
            // skips them even if their tick changes.
            if (dup) { _partners.Rows[row].ReadOnly = true; _partners.Rows[row].DefaultCellStyle.ForeColor = UiTheme.TextMuted; }
        }
        TogglePriceTab();
    }

    /// <summary>금액문 탭은 '거래처마다 금액 다르게'를 켰을 때만 보인다.</summary>
    private void TogglePriceTab()
    {
        if (_perInvitee.Checked && !_tabs.TabPages.Contains(_priceTab)) _tabs.TabPages.Add(_priceTab);
        else if (!_perInvitee.Checked && _tabs.TabPages.Contains(_priceTab)) _tabs.TabPages.Remove(_priceTab);
    }

    /// <summary>품목 표 → 목록(비운 행은 뺀다). 한 줄도 없으면 빈 목록.</summary>
    internal List<GbItem> ReadItems()
    {
        var items = new List<GbItem>();
        foreach (DataGridViewRow row in _items.Rows)
        {
            // Skips the grid's placeholder row for new input.
            if (row.IsNewRow) continue;
            string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            // Rows with a blank name are dropped even if other cells are filled.
            if (name.Length == 0) continue;
            string icon = (Convert.ToString(row.Cells["Icon"].Value) ?? "").Trim();
            decimal step = GroupBuyUi.Num(row.Cells["Step"].Value);
            // ItemNo is the 1-based position among kept rows, so rows A, blank, B become items 1
            // and 2. Price columns "P1", "P2" and saved prices follow this position, not the item
            // itself.
            items.Add(new GbItem(items.Count + 1, name,
                (Convert.ToString(row.Cells["Spec"].Value) ?? "").Trim(),
                (Convert.ToString(row.Cells["Unit"].Value) ?? "").Trim(),
                (Convert.ToString(row.Cells["Origin"].Value) ?? "").Trim(),
                GroupBuyUi.Num(row.Cells["Price"].Value),
                step > 0 ? step : 1,
                icon.Length > 0 ? icon : GroupBuy.IconFor(name)));
        }
        return items;
    }

    /// <summary>고른 거래처 목록(초대함 줄 뺀다).</summary>
    private List<(long Id, string Name, string Biz)> PickedPartners()
    {
        return _partners.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Cells["Pick"].Value is true && !_alreadyInvited.Contains(Convert.ToInt64(r.Cells["Id"].Value)))
            .Select(r => (Convert.ToInt64(r.Cells["Id"].Value), Convert.ToString(r.Cells["Name"].Value) ?? "", Convert.ToString(r.Cells["Biz"].Value) ?? ""))
            .ToList();
    }

    /// <summary>금액문 표를 짠다 — 표에 적은 값은 그대로, 이미 초대한 거래처는 보낸 금액, 나머지는 기본 단가.</summary>
    private void BuildPriceGrid()
    {
        List<GbItem> items = ReadItems();
        // Snapshots the current grid as (partner id, item number) → price, so values typed before
        // a rebuild are kept.
        var keep = new Dictionary<(long, int), decimal>();
        foreach (DataGridViewRow row in _prices.Rows)
            foreach (DataGridViewColumn c in _prices.Columns)
                if (c.Name.StartsWith('P') && int.TryParse(c.Name[1..], out int no))
                    keep[(Convert.ToInt64(row.Cells["Id"].Value), no)] = GroupBuyUi.Num(row.Cells[c.Index].Value);

        _prices.Rows.Clear();
        _prices.Columns.Clear();
        _prices.Columns.Add("Id", "Id"); _prices.Columns.Add("Name", "거래처");
        _prices.Columns["Id"]!.Visible = false; _prices.Columns["Name"]!.ReadOnly = true;
        foreach (GbItem it in items)
        {
            _prices.Columns.Add("P" + it.ItemNo, it.Name);
            _prices.Columns["P" + it.ItemNo]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        var rows = new List<(long Id, string Name)>();
        // Already-invited partners come first, and their previously sent prices fill only the
        // cells the snapshot did not already hold.
        if (_existing is { } e)
            foreach (GbLocalInvitee l in _db.GetGroupBuyInvitees(e.Campaign.Id).Where(l => _alreadyInvited.Contains(l.PartnerId)))
            {
                rows.Add((l.PartnerId, l.PartnerName));
                GbInvitee? gi = e.Invitees.FirstOrDefault(i => i.Id == l.InviteeId);
                foreach (GbItem it in items)
                    if (gi is not null && gi.Prices.TryGetValue(it.ItemNo, out decimal pv) && !keep.ContainsKey((l.PartnerId, it.ItemNo)))
                        keep[(l.PartnerId, it.ItemNo)] = pv;
            }
        // Newly ticked partners follow. Partners unticked since the last build get no row, and
        // their typed prices are not kept.
        rows.AddRange(PickedPartners().Select(p => (p.Id, p.Name)));
        foreach ((long id, string name) in rows)
        {
            var cells = new List<object?> { id, name };
            // Each price cell shows the kept value if there is one, otherwise the item's base
            // price.
            cells.AddRange(items.Select(it => (object?)GroupBuy.Qty(keep.TryGetValue((id, it.ItemNo), out decimal v) ? v : it.BasePrice)));
            _prices.Rows.Add(cells.ToArray());
        }
    }

    /// <summary>거래처의 금액 목록(저장용). 금액문에 그 줄이 없으면 빈 목록.</summary>
    private List<(int ItemNo, decimal Price)> PricesFor(long partnerId, IReadOnlyList<GbItem> items)
    {
        // In single-price mode no per-partner prices are sent.
        if (!_perInvitee.Checked) return new();
        // Builds the grid if the price tab was never opened.
        if (_prices.Columns.Count == 0) BuildPriceGrid();
        DataGridViewRow? row = _prices.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToInt64(r.Cells["Id"].Value) == partnerId);
        if (row is null) return new();
        // Items without a matching column in the current grid are left out of the result.
        return items.Where(it => _prices.Columns.Contains("P" + it.ItemNo))
            .Select(it => (it.ItemNo, GroupBuyUi.Num(row.Cells["P" + it.ItemNo].Value))).ToList();
    }

    /// <summary>자동화 전용: 화면에 콤보·날짜 휠을 띄우지 않고 채운다(DataAuto test=campaign).</summary>
    internal void SetForTest(string title, DateTime delivery, DateTime deadline,
        IEnumerable<GbItem> items, IEnumerable<long> partnerIds, bool perInvitee = false)
    {
        // Setting the checkbox here also adds or removes the price tab through its handler.
        _title.Text = title; _delivery.Value = delivery; _deadline.Value = deadline;
        _perInvitee.Checked = perInvitee;
        _items.Rows.Clear();
        foreach (GbItem it in items)
            _items.Rows.Add(it.Icon, it.Name, it.Spec, it.Unit, it.Origin, GroupBuy.Qty(it.BasePrice), GroupBuy.Qty(it.Step));
        HashSet<long> set = partnerIds.ToHashSet();
        foreach (DataGridViewRow row in _partners.Rows)
            row.Cells["Pick"].Value = set.Contains(Convert.ToInt64(row.Cells["Id"].Value));
    }

    internal Task<bool> SaveForTest() => SaveAsync();

    private async Task<bool> SaveAsync()
    {
        List<GbItem> items = ReadItems();
        string title = _title.Text.Trim();
        // Drops seconds and smaller parts so the deadline matches the minute shown in the picker.
        DateTime deadline = new(_deadline.Value.Year, _deadline.Value.Month, _deadline.Value.Day,
            _deadline.Value.Hour, _deadline.Value.Minute, 0);
        if (title.Length == 0 || items.Count == 0)
        { GroupBuyUi.Notice(this, "제목과 품목을 1행 이상 입력해 주세요."); return false; }
        // Rejects a title with a number followed by 원. For example, "사과 10,000원" is refused, while
        // "사과 10kg" passes.
        if (Regex.IsMatch(title, @"\d[\d,.]*\s*원"))
        { GroupBuyUi.Notice(this, "제목에는 가격을 넣지 마세요(초대 알림에 그대로 보입니다). 가격은 품목 단가 칸에 입력해 주세요."); return false; }
        // The deadline must be later than now and no later than midnight ending the delivery day.
        // For delivery on the 5th, 23:59 on the 5th and 00:00 on the 6th pass, but 00:01 on the
        // 6th fails.
        if (deadline <= DateTime.Now || deadline > _delivery.Value.Date.AddDays(1))
        { GroupBuyUi.Notice(this, "마감은 지금보다 뒤, 배달일 안으로 정해 주세요."); return false; }

        // Blocks a second click while the awaits run; finally turns the button back on for both
        // success and failure.
        _save.Enabled = false;
        try
        {
            string id;
            if (_existing is null)
                id = CampaignId ?? await GroupBuy.CreateAsync(_db, title, _note.Text.Trim(),
                    _delivery.Value.Date, deadline, _perInvitee.Checked, items);
            else
            {
                id = _existing.Campaign.Id;
                var prices = new List<GbPrice>();
                // In edit mode only already-invited partners get updated prices here; newly picked
                // partners get theirs with their invite below.
                if (_perInvitee.Checked)
                    foreach (GbLocalInvitee l in _db.GetGroupBuyInvitees(id).Where(l => _alreadyInvited.Contains(l.PartnerId)))
                        prices.AddRange(PricesFor(l.PartnerId, items).Select(p => new GbPrice(l.InviteeId, p.ItemNo, p.Price)));
                await GroupBuy.UpdateAsync(_db, id, _existing.Campaign.Ver, title, _note.Text.Trim(),
                    _delivery.Value.Date, deadline, _perInvitee.Checked, items, prices);
            }
            CampaignId = id;
            // The local record is written before the invites, so it exists even if an invite then
            // throws.
            _db.SaveGroupBuyLocal(id, title, _delivery.Value.Date);

            int members = 0, guests = 0;
            foreach ((long pid, string name, string biz) in PickedPartners())
            {
                var prices = PricesFor(pid, items);
                // The first call passes false; any result other than "member" triggers a second
                // call with true. The stored kind is "member" or otherwise "guest".
                GbInviteResult r = await GroupBuy.InviteAsync(_db, id, name, biz, false, prices);
                if (r.Result != "member") r = await GroupBuy.InviteAsync(_db, id, name, biz, true, prices);
                // An empty InviteeId means nothing was created: the partner is not saved or
                // counted and stays pickable for the next save.
                if (r.InviteeId.Length == 0) continue;
                _db.SaveGroupBuyInvitee(new GbLocalInvitee(id, r.InviteeId, pid, name,
                    r.Result == "member" ? "member" : "guest", r.Link, r.Pin));
                // Marks the partner as invited so another save in this dialog does not invite it
                // again.
                _alreadyInvited.Add(pid);
                if (r.Result == "member") members++; else guests++;
            }
            string msg = $"저장했습니다. 새로 초대: 바로장부 매장 {members}곳(수신함에 초대가 갑니다) · 링크 {guests}곳";
            // The extra line appears only when at least one partner was invited by link.
            if (guests > 0) msg += "\n링크로 초대한 곳은 취합표 창에서 [안내문 복사]와 [확인번호 복사]를 따로 보내 주세요.";
            GroupBuyUi.Notice(this, msg);
            DialogResult = DialogResult.OK;
            // When notices are suppressed for automation, the dialog stays open so the caller can
            // inspect its state.
            if (!GroupBuyUi.SuppressForTest) Close();
            return true;
        }
        catch (InvalidOperationException ex) { GroupBuyUi.Notice(this, ex.Message); return false; }
        catch (HttpRequestException) { GroupBuyUi.Notice(this, "서버에 연결하지 못했습니다. 인터넷 연결을 확인하고 다시 눌러 주세요."); return false; }
        finally { _save.Enabled = true; }
    }

    /// <summary>품목 칸을 고친 뒤: 이름을 적으면 빈 아이콘을 채우고, 빈 단위 수량은 1로 둔다.</summary>
    private void ItemCellEdited(object? sender, DataGridViewCellEventArgs e)
    {
        DataGridViewRow row = _items.Rows[e.RowIndex];
        // Fills the icon from the name only when the icon cell is blank, so an icon the user typed
        // is kept.
        if (e.ColumnIndex == _items.Columns["Name"]!.Index && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Icon"].Value)))
            row.Cells["Icon"].Value = GroupBuy.IconFor(Convert.ToString(row.Cells["Name"].Value) ?? "");
        // Runs after an edit to any column, so a row gets step "1" as soon as one of its cells is
        // edited.
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Step"].Value)))
            row.Cells["Step"].Value = "1";
    }

    private void TabsSelected(object? sender, EventArgs e)
    {
        // Rebuilt on every visit, so item and partner changes made in the other tabs show up in
        // the price columns and rows.
        if (_tabs.SelectedTab == _priceTab) BuildPriceGrid();
    }

    private void PerInviteeChanged(object? sender, EventArgs e) => TogglePriceTab();

    private async void SaveClicked(object? sender, EventArgs e) => await SaveAsync();

    private void CancelClicked(object? sender, EventArgs e)
    {
        // Only this path sets Cancel; a successful save sets OK before closing.
        DialogResult = DialogResult.Cancel;
        Close();
    }
}
