/*
 * Lists customer orders from the database and lets the user hand one to the sale input page, mark
 * it skipped or set it back to waiting. It also exposes static helpers that the sale input and
 * inbox views use. Orders travel as nine-item tuples: id, store id, store name, target date,
 * contact, phone, order text, status and received time, as the named HandOff parameter shows.
 * HandOff moves a waiting order to the sent status. It leaves the order's text, store, date and id
 * in the static fields of AiInboxHandoff for the sale input page to pick up.
 */
namespace JalvaTec;

/// <summary>고객 주문함에서 매출 입력으로 넘길 대기 주문 한 건.</summary>
internal sealed record WaitingOrder(long Id, long StoreId, string Partner, DateTime Created, DateTime ForDate, string Contact, string OrderJson);

/// <summary>
/// 예전 고객 주문함 — 주문 링크·QR·미출고로 들어온 주문(customer_orders)을 보고, 매출 입력으로 넘기거나 『안 함』으로 둔다.
/// </summary>
internal sealed class CustomerOrderInboxPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly Action<string> _openPage;
    private readonly DataGridView _grid = UiHelpers.Grid("CustomerOrderInbox");
    private readonly TextBox _detail = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = new Font("맑은 고딕", 10f) };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont };
    /// <summary>
    /// Each grid row's Tag holds the same tuple, which Selected unboxes.
    /// </summary>
    private List<(long, long, string, DateTime, string, string, string, string, string)> _rows = [];

    public CustomerOrderInboxPage(AppDb db, Action<string> openPage)
    {
        _db = db;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("📝 고객 주문함", "주문 링크·주문 QR·미출고로 들어온 주문입니다. 더블클릭 = 매출 입력으로 넘기기"));
        var refresh = UiHelpers.ToolbarButton("새로고침"); refresh.Click += (_, _) => Reload();
        var toSale = UiHelpers.ToolbarPrimaryButton("➡ 매출 입력으로"); toSale.Click += (_, _) => SendSelected();
        var skip = UiHelpers.ToolbarButton("안 함"); skip.Click += (_, _) => SetSelected(AppDb.OrderStatusSkipped);
        var back = UiHelpers.ToolbarButton("대기로 되돌리기"); back.Click += (_, _) => SetSelected("대기");
        var links = UiHelpers.ToolbarButton("주문 링크·QR"); links.Click += (_, _) => _openPage("co_links");
        toolbar.Controls.AddRange(new Control[] { refresh, toSale, skip, back, links });

        foreach (var (name, text, width) in new[] { ("Id", "번호", 60), ("Date", "받을 날", 90), ("Store", "매출처", 170), ("Contact", "보낸 곳", 120), ("Status", "상태", 130), ("Created", "받은 때", 130) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = text, Width = width });
        _grid.Columns["Store"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // Shows the order text. Newlines become Environment.NewLine so the multiline TextBox
        // breaks lines.
        _grid.SelectionChanged += (_, _) => _detail.Text = Selected() is { } r ? r.Item7.Replace("\n", Environment.NewLine) : "";
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) SendSelected(); };

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 600 };
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_detail);
        Controls.Add(split);
        Controls.Add(_summary);
        Controls.Add(toolbar);
        Reload();
    }

    public void OnActivated() => Reload();

    private void Reload()
    {
        _rows = _db.GetCustomerOrdersForList(DateTime.Today);
        _grid.Rows.Clear();
        foreach (var o in _rows)
        {
            // Only the month and day of the target date are shown. The received time is shown as
            // stored text.
            var i = _grid.Rows.Add(o.Item1, o.Item4.ToString("MM-dd"), o.Item3, o.Item5, o.Item8, o.Item9);
            _grid.Rows[i].Tag = o;
            // Waiting orders are shown in bold.
            if (o.Item8 == "대기") _grid.Rows[i].DefaultCellStyle.Font = UiHelpers.HeaderFont;
        }
        _summary.Text = $"대기 {_rows.Count(o => o.Item8 == "대기")}건 · 전체 {_rows.Count}건";
    }

    private (long, long, string, DateTime, string, string, string, string, string)? Selected()
        => _grid.CurrentRow?.Tag as (long, long, string, DateTime, string, string, string, string, string)?;

    private void SendSelected()
    {
        if (Selected() is not { } o) return;
        HandOff(_db, o);
        // HandOff runs first, so the pending fields are already set when the sale input page
        // opens.
        _openPage("order_input");
    }

    private void SetSelected(string status)
    {
        if (Selected() is not { } o) return;
        _db.UpdateCustomerOrderStatus(o.Item1, status);
        // Putting an order back to waiting clears its seen mark, keyed as 'c' plus the id, e.g.
        // 'c42'.
        if (status == "대기") _db.ClearOrdersSeen([$"c{o.Item1}"]);
        // This is the same flag HandOff sets after a status change.
        PhoneOrderStates.Dirty = true;
        Reload();
    }

    /// <summary>아직 매출 입력으로 넘기지 않은(대기) 주문 — 받은 주문 목록·매출 수신함이 쓴다.</summary>
    internal static List<(long, long, string, DateTime, string, string, string, string, string)> PendingForInbox(AppDb db)
        => db.GetCustomerOrdersForList(DateTime.Today).Where(o => o.Item8 == "대기").ToList();

    /// <summary>매출 입력 화면의 [📬 받은 주문] 목록 — 오래된 주문이 먼저.</summary>
    internal static List<WaitingOrder> Waiting(AppDb db)
        => PendingForInbox(db).OrderBy(o => o.Item1)
            .Select(o => new WaitingOrder(o.Item1, o.Item2, o.Item3, ParseCreated(o.Item9, o.Item4), o.Item4, o.Item5, o.Item7)).ToList();

    /// <summary>
    /// Parses the received text with the invariant culture. If it does not parse, the order's
    /// target date is used instead.
    /// </summary>
    private static DateTime ParseCreated(string text, DateTime fallback)
        => DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at) ? at : fallback;

    /// <summary>주문을 매출 입력으로 건넨다 — 대기 주문은 『매출입력으로 보냄』으로 바꾼다.</summary>
    internal static void HandOff(AppDb db, WaitingOrder o)
        => HandOff(db, (o.Id, o.StoreId, o.Partner, o.ForDate, o.Contact, "", o.OrderJson, "대기", ""));

    internal static void HandOff(AppDb db, (long Id, long StoreId, string Store, DateTime ForDate, string Contact, string Phone, string Text, string Status, string Created) o)
    {
        // Only waiting orders change status. Handing off a sent or skipped order leaves its status
        // unchanged but still fills the pending fields. The WaitingOrder overload always passes
        // '대기', so its orders are always updated.
        if (o.Status == "대기") db.UpdateCustomerOrderStatus(o.Id, AppDb.OrderStatusSentToInput);
        AiInboxHandoff.PendingSaleText = o.Text;
        AiInboxHandoff.PendingSaleStoreId = o.StoreId;
        // The order's date is carried only for contacts listed in OnlineOrderSenders; for other
        // contacts it is null.
        AiInboxHandoff.PendingSaleDate = AppDb.OnlineOrderSenders.Contains(o.Contact) ? o.ForDate : null;
        AiInboxHandoff.PendingSaleOrderId = o.Id;
        PhoneOrderStates.Dirty = true;
    }
}
