/*
 * Shows one group-buy campaign fetched from the server and lets the store fill in a quantity per
 * item. OpenAsync loads the view, shows the dialog modally, and turns the listed server and lookup
 * failures into a notice. Grid rows are created in the same order as view.Items, and Entries
 * relies on that by pairing each item with the row at the same index. SendAsync checks every
 * quantity against the item's step, posts them all, marks the inbox file processed when one was
 * given, and closes.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 공동구매 참여 — 다른 매장이 연 공동구매에 초대받았을 때 품목별 수량을 적어 보낸다. 마감 전에는 다시 열어 고칠 수 있다.
/// </summary>
internal sealed class GroupBuyEntryDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly GbView _view;
    /// <summary>
    /// An empty value means nothing is marked processed in the Telegram inbox after sending.
    /// </summary>
    private readonly string _inboxFile;
    private readonly DataGridView _grid = UiHelpers.Grid("GroupBuyEntry");
    private readonly Label _total = GroupBuyUi.Label("", 10.5f, true);

    private GroupBuyEntryDialog(AppDb db, GbView view, string inboxFile)
    {
        _db = db;
        _view = view;
        _inboxFile = inboxFile;
        var c = view.Campaign;
        Text = "🛒 공동구매 참여";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 520);
        Font = new Font("맑은 고딕", 9.5f);
        // Whether editing is allowed is decided once at construction. A deadline that passes while
        // the dialog is open does not lock it.
        var open = c.State == "open" && c.Deadline > DateTime.Now;
        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(12, 10, 12, 4) };
        head.Controls.Add(GroupBuyUi.Label($"{c.Title} — {view.Organizer}", 12, true));
        head.Controls.Add(GroupBuyUi.Label($"배달 {c.DeliveryDate:M/d}({GroupBuy.Dow(c.DeliveryDate)}) · 마감 {GroupBuy.DeadlineText(c.Deadline)} · {GroupBuy.StateLabel(c.State)}", 9.5f, false, UiTheme.TextSecondary));
        if (c.Note.Length > 0) head.Controls.Add(GroupBuyUi.Label(c.Note, 9.5f, false, UiTheme.TextSecondary));
        _grid.ReadOnly = !open;
        _grid.AllowUserToAddRows = false;
        // Qty is the only editable column. The other four columns describe the item.
        foreach (var (name, text, width, ro) in new[] { ("Item", "품목", 240, true), ("Unit", "단위", 70, true), ("Price", "단가", 90, true), ("Step", "주문 단위", 80, true), ("Qty", "수량", 90, false) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = text, Width = width, ReadOnly = ro });
        foreach (var col in new[] { "Price", "Step", "Qty" }) _grid.Columns[col]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // Quantities already above zero are pre-filled, so reopening before the deadline shows
        // what was sent. Zero shows as blank.
        foreach (var i in view.Items)
            _grid.Rows.Add($"{i.Icon} {i.Name}{(i.Spec.Length > 0 ? " " + i.Spec : "")}", i.Unit, UiHelpers.Money(i.Price), GroupBuy.Qty(i.Step), i.Qty > 0 ? GroupBuy.Qty(i.Qty) : "");
        _grid.CellEndEdit += (_, _) => UpdateTotal();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 6, 10, 6) };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var send = UiHelpers.PrimaryButton("수량 보내기");
        send.Enabled = open;
        // The button is passed in so that SendAsync can disable it while the request runs.
        send.Click += async (_, _) => await SendAsync(send);
        bottom.Controls.AddRange(new Control[] { close, send, _total });
        _grid.Dock = DockStyle.Fill;
        Controls.Add(_grid);
        Controls.Add(head);
        Controls.Add(bottom);
        CancelButton = close;
        UpdateTotal();
    }

    /// <summary>초대받은 공동구매를 받아 창을 연다. 서버에 못 닿으면 안내만 띄운다.</summary>
    public static async Task OpenAsync(IWin32Window owner, AppDb db, string campaignId, string inboxFile)
    {
        try
        {
            var view = await GroupBuy.ViewAsync(db, campaignId);
            using var d = new GroupBuyEntryDialog(db, view, inboxFile);
            d.ShowDialog(owner);
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException or KeyNotFoundException)
        {
            GroupBuyUi.Notice(owner, "공동구매를 열지 못했습니다 — " + e.Message);
        }
    }

    /// <summary>
    /// Row i is paired with item i, and every item is included even when its quantity is zero.
    /// </summary>
    private List<(int itemNo, decimal qty)> Entries()
        => _view.Items.Select((item, row) => (item.ItemNo, GroupBuyUi.Num(_grid.Rows[row].Cells["Qty"].Value))).ToList();

    private void UpdateTotal()
    {
        // Each quantity is multiplied by the matching item's price. For example, quantity 3 at a
        // price of 12,000 adds 36,000.
        var total = Entries().Sum(e => e.qty * _view.Items.First(i => i.ItemNo == e.itemNo).Price);
        _total.Text = $"합계 {UiHelpers.Money(total)}원";
    }

    private async Task SendAsync(Button send)
    {
        // Commits a quantity still being typed, so Entries reads the final value.
        _grid.EndEdit();
        var entries = Entries();
        foreach (var (itemNo, qty) in entries)
        {
            var item = _view.Items.First(i => i.ItemNo == itemNo);
            // Negative quantities are rejected, and a positive quantity must be a whole multiple
            // of Step. For example, step 5 accepts 10 but not 12, while 0 always passes. The first
            // bad item stops the send.
            if (qty < 0 || (qty > 0 && decimal.Remainder(qty, item.Step) != 0))
            {
                GroupBuyUi.Notice(this, $"{item.Name}은(는) {GroupBuy.Qty(item.Step)}{item.Unit} 단위로 적어 주세요.");
                return;
            }
        }
        // Disabling the button prevents a second send while the request is in flight. The finally
        // block re-enables it.
        send.Enabled = false;
        try
        {
            await GroupBuy.EntryAsync(_db, _view.Campaign.Id, entries);
            // Only items with a positive quantity are counted in the messages.
            var count = entries.Count(e => e.qty > 0);
            if (_inboxFile.Length > 0)
                _db.MarkTelegramInboxProcessed(_inboxFile, $"공동구매 수량 보냄 {count}품목 ({DateTime.Now.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)})");
            GroupBuyUi.Notice(this, $"{_view.Organizer}에 {count}품목 수량을 보냈습니다. 마감 전에는 다시 열어 고칠 수 있습니다.");
            DialogResult = DialogResult.OK;
            // In test mode the dialog stays open after DialogResult is set.
            if (!GroupBuyUi.SuppressForTest) Close();
        }
        catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            // Any other exception type propagates out of the click handler.
            GroupBuyUi.Notice(this, e.Message);
        }
        finally { send.Enabled = true; }
    }
}
