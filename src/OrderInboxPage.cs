/*
 * Hosts the sales order inbox page: a switch bar, a toolbar with view tabs, period, search and
 * menu, and a split area with the order grid on the left and the detail pane on the right. Reload
 * loads rows for the saved period and updates the counts and the hidden-orders notice; FillGrid
 * then redraws the grid and ShowDetail rebuilds the pane. A row signature lets non-forced reloads
 * from activation and inbox events skip redrawing when nothing changed. _filling marks
 * programmatic grid changes so the sort, selection and period handlers ignore them.
 */
using System.ComponentModel;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>주문 1줄 = 매출거래처 1곳.
/// 같은 병원/매장이 준 주문(폰 문자·전화 받아쓰기·이지오더·주문 사진·가게별 시트)은 한 줄로 합쳐서 올립니다.
/// 누가 보냈는지가 아니라 누구에게 줬는가가 기준입니다.</summary>
internal sealed partial class OrderInboxPage : UserControl, IPageActivated
{
    internal const string PageKey = "order_inbox";

    /// <summary>
    /// Parallel to DayValues: labels for periods of 1, 3, 7 and 30 days, and for 0, which means
    /// all.
    /// </summary>
    static readonly string[] DayLabels = ["오늘", "최근 3일", "최근 7일", "최근 30일", "전체"];
    static readonly int[] DayValues = [1, 3, 7, 30, 0];
    static readonly Font PickFont = new("맑은 고딕", 11.5f, FontStyle.Bold);
    static readonly Font NormalFont = new("맑은 고딕", 11.5f);
    static readonly Font NewRowFont = new("맑은 고딕", 10f, FontStyle.Bold);
    static readonly Font TitleFont = new("맑은 고딕", 15f, FontStyle.Bold);
    static readonly Font HeadFont = new("맑은 고딕", 10.5f, FontStyle.Bold);
    static readonly Font BodyFont = new("맑은 고딕", 10.5f);
    static readonly Font RawFont = new("맑은 고딕", 10f);
    static readonly Font SmallFont = new("맑은 고딕", 9.5f);
    static readonly Color PickBack = Color.FromArgb(219, 234, 254);
    static readonly Color NewBack = Color.FromArgb(255, 247, 224);
    static readonly Color Orange = Color.FromArgb(194, 65, 12);

    /// <summary>
    /// Circled numbers for the first nine indexes, then parenthesized numbers: index 0 gives ①,
    /// index 9 gives (10).
    /// </summary>
    static string Num(int i) => i < 9 ? "①②③④⑤⑥⑦⑧⑨"[i].ToString() : $"({i + 1})";

    /// <summary>
    /// New and Seen share one label, so both appear as one pending tab; any other value falls to
    /// the trash label.
    /// </summary>
    static string Label(OrderInboxView v) => v switch
    {
        OrderInboxView.New or OrderInboxView.Seen => "📌 대기",
        OrderInboxView.Done => "✔ 완료",
        _ => "🗑 휴지통",
    };

    readonly AppDb _db;
    readonly Action<string>? _openPage;
    readonly Dictionary<OrderInboxView, Button> _viewButtons = new();
    OrderInboxView _view;
    readonly DataGridView _grid = UiHelpers.Grid("OrderInbox.list");
    readonly Panel _detailHost = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(14, 10, 14, 10) };
    readonly FlowLayoutPanel _actions = new()
    {
        Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = true,
        Padding = new Padding(8, 6, 8, 6), BackColor = UiTheme.PanelBg,
    };
    readonly ComboBox _days = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(3, 2, 3, 2) };
    readonly TextBox _search = new() { Width = 180, Margin = new Padding(3, 2, 3, 2), PlaceholderText = "거래처·품목 찾기" };
    readonly Label _summary = new StandardIconLabel { AutoSize = true, Padding = new Padding(8, 5, 8, 0), ForeColor = UiTheme.TextSecondary };
    readonly Button _primary = UiHelpers.PrimaryButton("매출 입력 ▶");
    readonly Button _showOld = UiHelpers.OutlineButton("오래된 주문 보기");
    readonly InboxSwitchBar _switch;
    /// <summary>
    /// Sort chosen by the user, re-applied after every refill; null means unsorted.
    /// </summary>
    string? _sortColumn;
    ListSortDirection _sortDirection;
    List<OrderInbox.Row> _rows = [];
    OrderInbox.Row? _current;
    /// <summary>
    /// True while FillGrid changes the grid, so event handlers don't treat those changes as user
    /// actions.
    /// </summary>
    bool _filling;
    /// <summary>
    /// Signature of the last loaded rows, compared by non-forced reloads.
    /// </summary>
    string _sig = "";
    /// <summary>
    /// Debounces width changes: a rebuild runs once, 150 ms after the last resize.
    /// </summary>
    readonly System.Windows.Forms.Timer _resizeDelay = new() { Interval = 150 };
    /// <summary>
    /// Skips confirmation dialogs, which then count as Yes.
    /// </summary>
    internal static bool SuppressPromptsForTest;
    internal ProvisionalOrders.Order? OpenedForTest;

    public OrderInboxPage(AppDb db, Action<string>? openPage)
    {
        _db = db;
        _openPage = openPage;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.PageBg;
        Font = UiHelpers.BaseFont;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Controls.Add(layout);

        _switch = new InboxSwitchBar(purchase: false, openPage);
        layout.Controls.Add(_switch, 0, 0);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        var tabs = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 2) };
        foreach (var v in new[] { OrderInboxView.New, OrderInboxView.Done, OrderInboxView.Trash })
        {
            var b = UiHelpers.OutlineButton(Label(v));
            b.AutoSize = false;
            b.Size = new Size(110, 30);
            b.Margin = new Padding(0, 0, 8, 0);
            b.Click += (_, _) => PickView(v);
            _viewButtons[v] = b;
            tabs.Controls.Add(b);
        }
        bar.Controls.Add(tabs);
        bar.SetFlowBreak(tabs, true);
        _days.Items.AddRange(DayLabels);
        // Selects the saved period; an unknown saved value makes IndexOf return -1, so Math.Max
        // falls back to the first entry.
        _days.SelectedIndex = Math.Max(0, Array.IndexOf(DayValues, ProvisionalOrders.Days(db)));
        // User changes store the period and reload; changes made while _filling is set are
        // ignored.
        _days.SelectedIndexChanged += (_, _) => { if (_filling) return; _db.SaveSetting("provisional.days", DayValues[_days.SelectedIndex].ToString()); Reload(); };
        bar.Controls.Add(new StandardIconLabel { Text = "기간", AutoSize = true, Padding = new Padding(10, 5, 2, 0) });
        bar.Controls.Add(_days);
        // Search refills from the rows already loaded and keeps the selection when it still
        // matches.
        _search.TextChanged += (_, _) => FillGrid(RowKey(_current));
        bar.Controls.Add(_search);
        var refreshButton = UiHelpers.ToolbarButton("새로고침");
        refreshButton.Margin = new Padding(6, 2, 3, 2);
        // Reloads local data at once and starts a server poll without awaiting it.
        refreshButton.Click += (_, _) => { Reload(); _ = RefreshFromServerAsync(); };
        bar.Controls.Add(refreshButton);
        var more = UiHelpers.ToolbarMoreButton("more.orderinbox",
            ("지금 목록 주문 모두 삭제", () => TrashAllInView()),
            ("가게별로 보기(가주문장·A4 인쇄)", () => ProvisionalOrderForm.ShowSheet(FindForm(), _db, _openPage)),
            ("주문 링크·QR 만들기", () => _openPage?.Invoke("co_links")),
            ("예전 고객 주문함", () => _openPage?.Invoke("customer_order_inbox")));
        more.Margin = new Padding(6, 2, 3, 2);
        bar.Controls.Add(more);
        bar.Controls.Add(_summary);
        _showOld.Margin = new Padding(0, 2, 3, 2);
        _showOld.Visible = false;
        _showOld.Click += (_, _) => ShowOldOrders();
        bar.Controls.Add(_showOld);
        layout.Controls.Add(bar, 0, 1);
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        // Initial left width; FitPane replaces it with the total of the visible columns.
        var leftColumn = new ColumnStyle(SizeType.Absolute, this.LogicalToDeviceUnits(600));
        split.ColumnStyles.Add(leftColumn);
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.Controls.Add(split, 0, 2);

        BuildGrid();

        // 좌측 표의 열을 숨기거나 폭을 바꾸면 왼쪽 칸을 보이는 열 폭 합계에 맞춘다.
        void FitPane()
        {
            var cols = _grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Sum(c => c.Width);
            // Left pane width is the sum of visible column widths plus a scroll bar and 4 and 8
            // logical units, capped at 900 logical units; e.g. columns totaling 542 px with a 17
            // px scroll bar at 96 DPI give 571.
            var want = Math.Min(this.LogicalToDeviceUnits(900),
                cols + SystemInformation.VerticalScrollBarWidth + this.LogicalToDeviceUnits(4) + this.LogicalToDeviceUnits(8));
            // Assigns only on a change of more than half a pixel, so an equal value is never
            // reapplied.
            if (Math.Abs(leftColumn.Width - want) > 0.5f) leftColumn.Width = want;
        }
        FitPane();
        _grid.ColumnWidthChanged += (_, _) => FitPane();
        _grid.ColumnStateChanged += (_, _) => FitPane();
        _grid.HandleCreated += (_, _) => FitPane();

        split.Controls.Add(new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) }, 0, 0);
        split.Controls[0].Controls.Add(_grid);
        var right = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0), BackColor = Color.White };
        right.Controls.Add(_detailHost);
        right.Controls.Add(_actions);
        split.Controls.Add(right, 1, 0);

        _primary.Click += (_, _) => PutIntoSale();

        // On each tick, rebuilds only if no build is running and the width still differs from the
        // last build.
        _resizeDelay.Tick += (_, _) =>
        {
            _resizeDelay.Stop();
            if (!_showingDetail && !IsDisposed && _detailWidth != _detailHost.Width) ShowDetail();
        };
        Disposed += (_, _) => _resizeDelay.Dispose();
        // Resize is ignored while building. A height change resizes just the photo at once, while
        // a width change restarts the timer, so dragging yields a single rebuild.
        _detailHost.Resize += (_, _) =>
        {
            if (_showingDetail) return;
            if (_detailHeight != _detailHost.ClientSize.Height) FitDetailPhoto();
            if (_detailWidth != _detailHost.Width) { _resizeDelay.Stop(); _resizeDelay.Start(); }
        };
        InboxEvents.Changed += OnInboxChanged;
        // Unsubscribes on dispose so the event no longer reaches this page.
        Disposed += (_, _) => InboxEvents.Changed -= OnInboxChanged;
        Repaint();
        Reload();
        // Deferred with BeginInvoke, so any open request is handled once the handle exists and
        // queued messages run.
        HandleCreated += (_, _) => BeginInvoke(new Action(TakeShowOldRequest));
    }

    /// <summary>화면(차림) 켜짐.</summary>
    public void OnActivated()
    {
        // Non-forced: the list is redrawn only when the loaded rows' signature changed.
        Reload(force: false);
        // 다른 화면에 있다가 돌아와도 열 때 요청을 처리합니다.
        TakeShowOldRequest();
    }

    /// <summary>수신함을 열 때 기간보다 오래된 주문까지 바로 보여 달라는 요청.</summary>
    internal static bool ShowOldOnOpen { get; set; }

    /// <summary>수신함을 열 때 대기 목록을 보여 달라는 요청 — 새 주문이 없고 확인한 주문만 있으면 그 목록을 켭니다.</summary>
    internal static bool FocusPendingOnOpen { get; set; }

    internal static bool SuppressMessagesForTest { get; set; }

    /// <summary>
    /// Consumes the two static open requests once, clearing both flags before acting. Showing old
    /// orders wins when any are hidden; otherwise the focus request picks the pending tab if there
    /// are seen rows but no new ones.
    /// </summary>
    void TakeShowOldRequest()
    {
        var show = ShowOldOnOpen;
        var focus = FocusPendingOnOpen;
        if (!show && !focus) return;
        ShowOldOnOpen = false;
        FocusPendingOnOpen = false;
        Reload();
        if (show && ProvisionalOrders.LastHidden > 0) { ShowOldOrders(); return; }
        if (focus && !_rows.Any(r => r.View == OrderInboxView.New))
        {
            // PickView maps Seen to the pending tab, so this switches to that tab unless it is
            // already shown.
            if (_rows.Any(r => r.View == OrderInboxView.Seen)) PickView(OrderInboxView.Seen);
        }
    }

    /// <summary>
    /// The reload is marshalled onto the UI thread through BeginInvoke and runs only if the page is
    /// still alive and visible; a closed handle throws InvalidOperationException, which is ignored.
    /// </summary>
    void OnInboxChanged()
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(() => { if (!IsDisposed && Visible) Reload(force: false); })); }
        catch (InvalidOperationException) { } // 닫히며 핸들이 없어진 경우
    }

    /// <summary>
    /// Polls twice in sequence. Because of ConfigureAwait(false), the continuation may run off the
    /// UI thread, so the reload goes through BeginInvoke and happens only when the two polls
    /// returned a positive total. Exceptions that BackgroundLoop.KeepGoing accepts are swallowed;
    /// others fault the discarded task.
    /// </summary>
    async Task RefreshFromServerAsync()
    {
        try
        {
            var drafts = await PoSaleDraft.PollOnceAsync(_db).ConfigureAwait(false);
            var open = await PoSaleDraft.PollOpenOrdersAsync(_db).ConfigureAwait(false);
            if (drafts + open > 0 && !IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(() => { if (!IsDisposed) Reload(); }));
        }
        catch (Exception ex) when (BackgroundLoop.KeepGoing(ex, System.Threading.CancellationToken.None)) { }
    }

    void BuildGrid()
    {
        // Columns start unsortable; four are switched to automatic sorting below, which leaves
        // Mark and Note fixed.
        void Col(string name, string header, int width) => _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = header,
            Width = this.LogicalToDeviceUnits(width),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.RowHeadersVisible = false;
        _grid.RowTemplate.Height = this.LogicalToDeviceUnits(34);
        Col("Mark", "", 28);
        Col("Store", "거래처", 130);
        Col("Source", "출처", 96);
        Col("At", "수신일시", 90);
        Col("Summary", "주문", 150);
        Col("Note", "비고", 140);
        _grid.Columns["Mark"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        foreach (var n in new[] { "Store", "Source", "At", "Summary" }) _grid.Columns[n].SortMode = DataGridViewColumnSortMode.Automatic;
        _grid.Columns["At"].DefaultCellStyle.Format = "M'/'d HH:mm";
        GridLayoutKit.Apply(_grid, "OrderInbox.list2", ["Store", "At", "Summary"], null, ListWidths);
        // Records the user's sort so FillGrid can restore it after a refill.
        _grid.Sorted += (_, _) =>
        {
            if (_filling) return; // 정렬 풀기는 채우기 중의 clear·Sort에 따라옴 — 사용자의 선택을 덮어씁니다.
            _sortColumn = _grid.SortedColumn?.Name;
            _sortDirection = _grid.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        };
        // Keeps _current and the pane in step with user selection; FillGrid sets both itself for
        // its own changes.
        _grid.CurrentCellChanged += (_, _) => { if (!_filling) { _current = _grid.CurrentRow?.Tag as OrderInbox.Row; ShowDetail(); } };
        _grid.CellMouseClick += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            // 행을 누르면 '확인(○)'으로 표시합니다.
            MarkCurrentSeen();
        };
        _grid.KeyUp += (_, e) =>
        {
            // Keyboard navigation marks the row it lands on as seen, the same as a mouse click.
            if (e.KeyCode is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End) MarkCurrentSeen();
        };
        _grid.KeyDown += (_, e) =>
        {
            // Enter = '처리' — 지금 버튼이 뜬(주문) 목록에서만. 휴지통·매출로 넣은 주문에서는 뜻이 다릅니다.
            if (e.KeyCode == Keys.Enter && _primary.Visible) { e.Handled = true; e.SuppressKeyPress = true; PutIntoSale(); }
        };
        // 더블클릭 = '처리' — 버튼·Enter·더블클릭, 같은 것으로 갑니다.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _primary.Visible) PutIntoSale(); };
    }

    /// <summary>
    /// Seen is folded into New because they share a tab, and choosing the tab already shown does
    /// nothing. A new view refills with no key, which selects the first row.
    /// </summary>
    void PickView(OrderInboxView v)
    {
        if (v == OrderInboxView.Seen) v = OrderInboxView.New;
        if (_view == v) return;
        _view = v;
        Repaint();
        FillGrid(null);
    }

    void Repaint()
    {
        foreach (var pair in _viewButtons)
        {
            var on = pair.Key == _view;
            pair.Value.BackColor = on ? PickBack : Color.White;
            pair.Value.Font = on ? PickFont : NormalFont;
            pair.Value.FlatAppearance.BorderColor = on ? Color.FromArgb(37, 99, 235) : UiTheme.BorderLight;
            pair.Value.FlatAppearance.BorderSize = on ? 2 : 1;
        }
    }

    /// <summary>
    /// Reads rows for the saved period; on a load error the message goes to the summary and the old
    /// rows stay. The signature of view, key, summary and note per row lets a non-forced call stop
    /// when nothing changed, while a forced call always redraws.
    /// </summary>
    internal void Reload(bool force = true)
    {
        List<OrderInbox.Row> rows;
        try { rows = OrderInbox.Load(_db, ProvisionalOrders.Days(_db)); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        { _summary.Text = "주문을 읽지 못했습니다: " + ex.Message; return; }

        var sig = string.Join("|", rows.Select(r => $"{(int)r.View}:{RowKey(r)}:{r.Summary}:{r.Note}"));
        if (!force && sig == _sig) return;
        _sig = sig;
        _rows = rows;
        // The pending count includes seen rows; it colors the pending tab and goes to the switch
        // bar along with the purchase pending count.
        var newN = _rows.Count(r => r.View is OrderInboxView.New or OrderInboxView.Seen);
        _viewButtons[OrderInboxView.New].Text = $"{Label(OrderInboxView.New)}  {newN}";
        _viewButtons[OrderInboxView.New].ForeColor = newN > 0 ? Orange : UiTheme.TextStrong;
        _switch.SetCounts(InboxSwitchBar.PurchasePending(_db), newN);
        _viewButtons[OrderInboxView.Done].Text = $"{Label(OrderInboxView.Done)}  {_rows.Count(r => r.View == OrderInboxView.Done)}";
        _viewButtons[OrderInboxView.Trash].Text = $"{Label(OrderInboxView.Trash)}  {_rows.Count(r => r.View == OrderInboxView.Trash)}";
        // Hidden older orders are announced in the summary with the period label, and the show-old
        // button appears only when there are any.
        var hidden = ProvisionalOrders.LastHidden;
        _summary.Text = hidden > 0 ? $"기간({DayLabels[Math.Max(0, _days.SelectedIndex)]})보다 오래된, 아직 매출로 안 넣은 주문 {hidden}건이 숨어 있습니다" : "";
        _showOld.Text = $"오래된 주문 {hidden}건 보기";
        _showOld.Visible = hidden > 0;
        // The refill keeps the current selection by key.
        FillGrid(RowKey(_current));
    }

    /// <summary>숨은 오래된 주문을 한 번에 보여 줍니다 — '그 전 주문이 뭐가 왔어?'에 휴지통을 뒤지지 않게.</summary>
    internal void ShowOldOrders()
    {
        // Setting the index raises SelectedIndexChanged when the index actually changes, which
        // saves the all-period setting and reloads; the view then switches to pending and refills
        // with the first row selected.
        _days.SelectedIndex = Array.IndexOf(DayValues, 0); // 전체
        _view = OrderInboxView.New;
        Repaint();
        FillGrid(null);
        if (!SuppressMessagesForTest)
            UiHelpers.ShowToast(this, "지난 주문까지 모두 보입니다.\n안 넣은 주문은 [매출 넣기], 필요 없으면 [삭제]", UiHelpers.SaleColor, 6000);
    }
}
