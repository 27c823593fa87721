/*
 * Shows the photos, texts and order links received through Telegram and other mobile sources as a
 * filterable list beside a detail pane, and sends the chosen item on to purchase entry, sales
 * entry, the customer-order inbox, a group-buy dialog or a saved-trade fix window. LoadRows reads
 * the date range from the database and keeps the rows in _rows. FillGrid applies the to-do/done
 * view and the search text, rebuilds the grid and summary, then calls ShowDetail. ShowDetail
 * rebuilds the right pane for the current row. The _filling and _showingDetail flags stop grid
 * events and resize callbacks from running either step again while it is still running. Status
 * changes, mode switches, edits and trashing all write to the database, reload the rows and call
 * the changed callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 텔레그램으로 받은 명세서 사진. 한 화면에서 확인해 바로 매입/매출 입력식에 연결한다.
/// </summary>
sealed class TelegramInboxPage : UserControl, IPageActivated
{
    /// <summary>
    /// Logical widths keyed by grid column name, handed to GridLayoutKit.Apply for the columns that
    /// keep a fixed width; Col registers the same five columns with the same widths.
    /// </summary>
    internal static readonly Dictionary<string, int> ListWidths = new()
    {
        ["Partner"] = 140, ["Source"] = 86, ["ReceivedAt"] = 84, ["Mode"] = 64, ["Status"] = 56,
    };

    /// <summary>
    /// Every load, save, trash and lookup on this page goes through this one database instance.
    /// </summary>
    readonly AppDb _db;
    /// <summary>
    /// Navigation callback taking a page key such as "auto_purchase", "order_input",
    /// "customer_order_inbox" or "trash"; when it is null, those jumps do nothing.
    /// </summary>
    readonly Action<string>? _openPage;
    /// <summary>
    /// Invoked after any change saved from this page, so the caller can refresh whatever else
    /// depends on the inbox.
    /// </summary>
    readonly Action? _changed;
    readonly DataGridView _grid;
    readonly ComboBox _days;
    readonly TextBox _search;
    readonly Label _summary;
    readonly InboxSwitchBar _switch;
    readonly Panel _detailHost;
    readonly FlowLayoutPanel _actions;
    readonly Button _primary;
    /// <summary>
    /// The rows of the current date range that pass Shows; the view filter and search work on this
    /// list, and the view and summary counts are taken from it.
    /// </summary>
    List<TelegramInboxItem> _rows = [];
    /// <summary>
    /// Highest Id seen over all loads; it only grows, so a reload that returns fewer rows does not
    /// lower it.
    /// </summary>
    long _lastMaxId;
    /// <summary>
    /// Value of _lastMaxId before the latest load; FillGrid marks rows with a larger Id as just
    /// arrived, and 0 (the first load) marks none.
    /// </summary>
    long _seenBefore;
    /// <summary>
    /// True while FillGrid rebuilds the grid, so SelectionChanged does not rebuild the detail pane
    /// for each row and Sorted does not record the sort that FillGrid reapplies.
    /// </summary>
    bool _filling;
    /// <summary>
    /// The user's last sort column and direction, reapplied after every rebuild because clearing
    /// the rows drops the grid's own sort.
    /// </summary>
    string? _sortColumn;
    ListSortDirection _sortDirection;
    internal const int TreeMinWidth = 160;
    internal const string UnknownPartner = "거래처 미인식";
    internal const string DaysKey = "telegram_inbox.days";
    static readonly Font PendingFont = new("맑은 고딕", 9f, FontStyle.Bold);
    static readonly Font TitleFont = new("맑은 고딕", 15f, FontStyle.Bold);
    static readonly Font HeadFont = new("맑은 고딕", 10.5f, FontStyle.Bold);
    static readonly Font BodyFont = new("맑은 고딕", 10.5f);
    static readonly Font RawFont = new("맑은 고딕", 10f);
    static readonly Font SmallFont = new("맑은 고딕", 9.5f);
    static readonly Color JustArrived = Color.FromArgb(220, 252, 231);
    static readonly Color PendingBack = Color.FromArgb(255, 247, 224);
    static readonly Color DoneFore = Color.FromArgb(156, 163, 175);
    /// <summary>
    /// Parallel to DayValues: the label at index i stands for DayValues[i] days, and 0 means the
    /// whole history.
    /// </summary>
    static readonly string[] DayLabels = ["오늘", "최근 3일", "최근 7일", "최근 30일", "전체"];
    static readonly int[] DayValues = [1, 3, 7, 30, 0];
    readonly CheckBox _showSales;
    int _ordersPending;
    /// <summary>
    /// Detail-host width and height at the last build or fit; the resize handler compares against
    /// them to tell a width change, which needs a full rebuild, from a height change, which only
    /// refits the photo.
    /// </summary>
    int _detailWidth;
    int _detailHeight;
    /// <summary>
    /// Reentrancy guard for ShowDetail, also checked by the resize handlers so a layout change made
    /// while the pane is being built does not start a second build.
    /// </summary>
    bool _showingDetail;
    readonly System.Windows.Forms.Timer _resizeDelay;
    /// <summary>
    /// The photo box of the current detail, kept so a height change can resize it without a
    /// rebuild; it is set to null before old controls are disposed.
    /// </summary>
    PictureBox? _detailPic;
    readonly Button _xdocFix;
    readonly Panel _xdocDetailPanel;
    /// <summary>
    /// Row index used by SelectedItem when the grid has no CurrentRow, which happens when the
    /// grid's handle has not been created; -1 means none.
    /// </summary>
    int _selectedRowForTest;
    readonly InboxViewBar _view;

    public TelegramInboxPage(AppDb db, Action<string>? openPage = null, Action? changed = null)
    {
        _db = db;
        _openPage = openPage;
        _changed = changed;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.PageBg;
        Font = UiHelpers.BaseFont;

        // Four stacked rows: the purchase/sales switch, the view bar, the filter toolbar, and the
        // list/detail split that takes all remaining height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Controls.Add(layout);

        _switch = new InboxSwitchBar(purchase: true, openPage);
        layout.Controls.Add(_switch, 0, 0);
        // The trash is its own page, so the bar's trash button opens it and the list shows to-do or done.
        _view = new InboxViewBar(trashIsPage: true);
        _view.ViewChanged += OnViewChanged;
        _view.TrashClicked += OpenTrash;
        layout.Controls.Add(_view, 0, 1);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        _days = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(3, 2, 3, 2) };
        _days.Items.AddRange(DayLabels);
        // Selects the saved period; a stored value that is not in DayValues, such as 14, gives
        // IndexOf -1, and Math.Max turns that into index 0, the single-day period.
        _days.SelectedIndex = Math.Max(0, Array.IndexOf(DayValues, Days(db)));
        _days.SelectedIndexChanged += OnDaysChanged;
        bar.Controls.Add(new StandardIconLabel { Text = "기간", AutoSize = true, Padding = new Padding(4, 5, 2, 0) });
        bar.Controls.Add(_days);
        _search = new TextBox { Width = 180, Margin = new Padding(3, 2, 3, 2), PlaceholderText = "거래처·보낸 사람 찾기" };
        _search.TextChanged += OnSearchChanged;
        bar.Controls.Add(_search);
        var refreshButton = UiHelpers.ToolbarButton("새로고침");
        refreshButton.Margin = new Padding(6, 2, 3, 2);
        refreshButton.Click += OnRefreshClick;
        bar.Controls.Add(refreshButton);
        _showSales = new CheckBox { Text = "매출 보기", AutoSize = true, Margin = new Padding(8, 6, 3, 2) };
        // Only after this box is checked does Shows keep items from the sales order inbox in the
        // list.
        new HelpTip().SetToolTip(_showSales, "매출 수신함으로 보낸 건도 함께 봅니다.");
        _showSales.CheckedChanged += OnShowSalesChanged;
        bar.Controls.Add(_showSales);
        var more = UiHelpers.ToolbarMoreButton("more.telegraminbox",
            ("🖼 사진 보기", OnViewImage),
            ("✏ 기록 수정", OnEdit),
            ("🗑 휴지통", OpenTrash));
        more.Margin = new Padding(6, 2, 3, 2);
        bar.Controls.Add(more);
        _summary = new StandardIconLabel { AutoSize = true, Padding = new Padding(8, 5, 8, 0), ForeColor = UiTheme.TextSecondary };
        bar.Controls.Add(_summary);
        layout.Controls.Add(bar, 0, 2);

        _grid = UiHelpers.Grid();
        BuildGrid();
        // Right-pane body that ShowDetailCore clears and refills for each selected row; AutoScroll
        // lets long item lists or a large photo scroll.
        _detailHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, Padding = new Padding(14, 10, 14, 10) };
        // Hidden until UpdateXdocFixButton finds a change diff or a day reconcile report to show
        // above the detail body.
        _xdocDetailPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.White, Padding = new Padding(14, 6, 14, 6), Visible = false };
        // Right-to-left flow, so the first button added in ShowDetailCore ends up at the right
        // edge.
        _actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = true,
            Padding = new Padding(8, 6, 8, 6), BackColor = UiTheme.PanelBg,
        };
        // Created once and reused: ShowDetailCore only sets its text and visibility and adds it
        // back to the action bar, so its Click handler stays attached.
        _primary = UiHelpers.PrimaryButton("매입 입력 ▶");
        _primary.Click += OnPrimaryClick;
        _xdocFix = UiHelpers.OutlineButton("앞 매입 열어 수정");
        _xdocFix.Visible = false;
        _xdocFix.Click += OnXdocFixClick;

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel1 };
        split.Panel1.Controls.Add(_grid);
        var right = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
        right.Controls.Add(_detailHost);
        right.Controls.Add(_xdocDetailPanel);
        right.Controls.Add(_actions);
        split.Panel2.Controls.Add(right);
        layout.Controls.Add(split, 0, 3);
        // Persists the splitter under the "TelegramInbox.list" key, passing 600 logical units and
        // TreeMinWidth scaled to device units.
        SplitStore.Attach(split, "TelegramInbox.list", this.LogicalToDeviceUnits(600), () => split.LogicalToDeviceUnits(TreeMinWidth));

        // Width changes of the detail pane restart this 150 ms timer, so a drag-resize rebuilds
        // the pane once when the resizing stops, not on every step.
        _resizeDelay = new System.Windows.Forms.Timer { Interval = 150 };
        _resizeDelay.Tick += OnResizeDelayTick;
        Disposed += OnDisposed;
        _detailHost.Resize += OnDetailHostResize;
        SetupContextMenu();
        // The first load runs in the constructor, so the grid is filled before the page is shown;
        // OnActivated reloads each time the page is activated.
        LoadRows();
    }

    void BuildGrid()
    {
        // Adds a text column at a DPI-scaled width; every column sorts automatically unless
        // changed afterwards, as No is.
        void Col(string name, string header, int width, bool visible = true) => _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = name, HeaderText = header, Width = this.LogicalToDeviceUnits(width), Visible = visible,
            SortMode = DataGridViewColumnSortMode.Automatic,
        });
        _grid.ReadOnly = true;
        _grid.MultiSelect = true;
        _grid.RowTemplate.Height = this.LogicalToDeviceUnits(30);
        // The columns follow the value order of FillGrid, after the tick column that InboxCheck puts first.
        Col("Id", "Id", 40, visible: false);
        Col("No", "#", 36);
        Col("Partner", "거래처", 140);
        Col("Source", "받은 곳", 86);
        Col("ReceivedAt", "받은 시각", 84);
        Col("Mode", "구분", 64);
        Col("Status", "상태", 56);
        Col("Sender", "보낸 사람", 100);
        Col("FileName", "파일", 140);
        Col("Result", "읽은 내용", 200);
        Col("Memo", "메모", 120);
        // No is the 1-based position assigned in newest-first order at fill time, so sorting by it
        // would not mean anything.
        _grid.Columns["No"]!.SortMode = DataGridViewColumnSortMode.NotSortable;
        _grid.Columns["ReceivedAt"]!.DefaultCellStyle.Format = "M'/'d HH:mm";
        InboxCheck.Attach(_grid);
        GridLayoutKit.Apply(_grid, "TelegramInbox.list", ["Partner", "ReceivedAt", "Status"], ["Sender", "FileName", "Result", "Memo"], ListWidths, ["Id", InboxCheck.Column]);
        _grid.CellDoubleClick += OnCellDoubleClick;
        _grid.SelectionChanged += OnSelectionChanged;
        _grid.Sorted += OnSorted;
    }

    public void OnActivated() => LoadRows();

    /// <summary>
    /// Falls back to 30 days when the setting is missing, not a number, or negative; a stored 0 is
    /// valid and means the whole history.
    /// </summary>
    internal static int Days(AppDb db) =>
        int.TryParse(db.GetSetting(DaysKey, ""), out var d) && d >= 0 ? d : 30;

    /// <summary>
    /// Picks the display name of an item's business partner from the best source available, falling
    /// back to UnknownPartner when none of the rules match.
    /// </summary>
    internal static string PartnerOf(TelegramInboxItem item)
    {
        var source = MobileInbox.SourceOf(item);
        if (source is "xdoc" or "groupbuy")
        {
            // For xdoc and group-buy sources the sender is the partner; a trailing check mark and
            // the spaces around it are removed, so "ABC ✔" gives "ABC".
            var xdoc = (item.Sender ?? "").Trim().TrimEnd('✔').Trim();
            if (xdoc.Length > 0) return xdoc;
        }
        var summary = (item.ResultSummary ?? "").Trim();
        // Other sources carry the partner as the text before the first " / " in the summary: "ABC
        // / 3 items" gives "ABC". cut > 0 skips a summary that starts with the separator.
        var cut = summary.IndexOf(" / ", StringComparison.Ordinal);
        if (cut > 0)
        {
            var name = summary[..cut].Trim();
            if (name.Length > 0 && name != UnknownPartner) return name;
        }
        // 텍스트 주문은 요약이 "텍스트 ... · ... · 거래처" 모양이다.
        if (summary.StartsWith("텍스트 ", StringComparison.Ordinal))
        {
            // "텍스트 a · b · ABC" splits into three parts and gives "ABC"; with fewer than three
            // parts no partner is taken.
            var parts = summary.Split(" · ");
            if (parts.Length >= 3 && parts[^1].Trim().Length > 0) return parts[^1].Trim();
        }
        return UnknownPartner;
    }

    /// <summary>
    /// Any mode other than sale, card or evidence, including "purchase" itself, shows the purchase
    /// label.
    /// </summary>
    static string ModeLabel(TelegramInboxItem item) => item.Mode switch
    {
        "sale" => "📤 매출",
        "card" => "📇 명함",
        "evidence" => "📎 증빙",
        _ => "📥 매입",
    };

    void SetupContextMenu()
    {
        var menu = new ContextMenuStrip();
        // The menu items work on the current row or on the selection through the same methods that
        // the toolbar and action buttons use.
        menu.Items.Add("🖼 사진 보기", null, (_, _) => ViewSelectedImage());
        menu.Items.Add("▶ 처리", null, (_, _) => OpenProcessor());
        var switchItem = menu.Items.Add("⇄ 매입/매출 전환", null, (_, _) => ToggleSelectedMode());
        // Switching purchase/sale is enabled only while sales items are shown.
        menu.Opening += (_, _) => switchItem.Enabled = _showSales.Checked;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("↩ 대기로", null, (_, _) => SetSelectedStatus("대기"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("✏ 기록 수정", null, (_, _) => EditSelected());
        menu.Items.Add("🗑 삭제", null, (_, _) => DeleteSelected());
        _grid.ContextMenuStrip = menu;
        _grid.CellMouseDown += (_, e) =>
        {
            // A right-click on a row that is not selected moves the current cell there, so the
            // menu acts on the clicked row; a right-click inside a multi-selection leaves the
            // selection as it is.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!_grid.Rows[e.RowIndex].Selected) _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
        };
        _grid.KeyDown += (_, e) =>
        {
            // Delete goes through the same confirmation as the delete button, and the key is
            // marked handled so the grid does not process it as well.
            if (e.KeyCode == Keys.Delete) { DeleteSelected(); e.Handled = true; }
        };
    }

    /// <summary>매출 수신함 건은 매출 보기를 켜야 보인다.</summary>
    internal bool Shows(TelegramInboxItem x) =>
        !MobileInbox.IsOrderInboxItem(x) || _showSales.Checked || InboxViewBar.ShowEverythingForTests;

    (DateTime Since, DateTime Until) Range()
    {
        // Example: index 2 selects 7, so since is today minus 7 days; 1 means from today's
        // midnight, and 0 goes back 20 years, which stands for everything.
        var days = DayValues[Math.Max(0, _days.SelectedIndex)];
        var today = DateTime.Today;
        var since = days switch { 1 => today, 0 => today.AddYears(-20), _ => today.AddDays(-days) };
        return (since, today);
    }

    void LoadRows()
    {
        // Online orders are reconciled before reading the list so their inbox rows are current; a
        // SQLite error here is ignored so the list still loads.
        try { _db.ReconcileOnlineOrders(); } catch (Microsoft.Data.Sqlite.SqliteException) { }
        var (since, until) = Range();
        var all = _db.GetTelegramInboxForList(since, until);
        _rows = [.. all.Where(Shows)];
        // Both pending counts come from the database, not from _rows, so the switch bar counts do
        // not depend on the period or the sales checkbox.
        _ordersPending = InboxSwitchBar.OrdersPending(_db);
        _switch.SetCounts(InboxSwitchBar.PurchasePending(_db), _ordersPending);
        // Example: loads that see maximum Ids 10 and then 12 leave _seenBefore at 10, so rows 11
        // and 12 turn green; a third load with nothing new sets _seenBefore to 12 and the green
        // goes away.
        _seenBefore = _lastMaxId;
        _lastMaxId = _rows.Count > 0 ? Math.Max(_lastMaxId, _rows.Max(x => x.Id)) : _lastMaxId;
        FillGrid();
    }

    /// <summary>
    /// True when q occurs, ignoring case in the current culture, in any shown text: partner,
    /// sender, summary, file name, memo, source label or mode label.
    /// </summary>
    static bool Matches(TelegramInboxItem x, string q)
    {
        return PartnerOf(x).Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (x.Sender ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (x.ResultSummary ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (x.FileName ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (x.Memo ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || MobileInbox.SourceLabel(x).Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || ModeLabel(x).Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    void FillGrid()
    {
        var rows = _rows;
        var seenBefore = _seenBefore;
        var q = _search.Text.Trim();
        // The view filter and the search narrow the list; the default order is newest received
        // first, and a higher Id comes first among equal timestamps.
        var filtered = ViewRows().Where(x => q.Length == 0 || Matches(x, q))
            .OrderByDescending(x => x.ReceivedAt).ThenByDescending(x => x.Id).ToList();
        // The current row's Id is kept so the same item can be selected again after the rows are
        // rebuilt.
        var previousId = _grid.CurrentRow?.Cells["Id"].Value is null ? (long?)null : Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value);
        _selectedRowForTest = -1;
        _filling = true;
        try
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            var views = new List<DataGridViewRow>(filtered.Count);
            int n = 0;
            foreach (var x in filtered)
            {
                var row = new DataGridViewRow();
                // The values must follow the column order: the leading false fills the tick column
                // unchecked, then Id, the display number and the visible fields.
                row.CreateCells(_grid, false, x.Id, ++n, PartnerOf(x), MobileInbox.SourceLabel(x),
                    x.ReceivedAt, ModeLabel(x), x.Status, x.Sender, x.FileName, x.ResultSummary, x.Memo);
                var statusCell = row.Cells[_grid.Columns["Status"]!.Index];
                if (x.Status == "대기")
                {
                    // Pending rows are bold on a warm background with an orange status; finished
                    // rows are greyed with a green status.
                    row.DefaultCellStyle.BackColor = PendingBack; row.DefaultCellStyle.ForeColor = UiTheme.TextStrong; row.DefaultCellStyle.Font = PendingFont; statusCell.Style.ForeColor = Color.FromArgb(194, 65, 12); statusCell.Style.Font = PendingFont;
                }
                else { row.DefaultCellStyle.BackColor = Color.White; row.DefaultCellStyle.ForeColor = DoneFore; statusCell.Style.ForeColor = Color.FromArgb(21, 128, 61); }
                // A just-arrived row gets the green background even when it is pending, since it
                // is set after the status colours.
                if (seenBefore > 0 && x.Id > seenBefore) row.DefaultCellStyle.BackColor = JustArrived;
                views.Add(row);
            }
            _grid.Rows.AddRange([.. views]);
            // Reapplies the user's sort; a remembered column that no longer exists is skipped.
            if (_sortColumn is { } sortName && _grid.Columns[sortName] is { } sortedColumn) _grid.Sort(sortedColumn, _sortDirection);
            // 사진을 보고 있을 때 다시 불리면(새 사진이 들어왔거나 다른 화면 후 돌아옴) 선택을 풀지 않는다.
            var selected = previousId.HasValue
                ? _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToInt64(r.Cells["Id"].Value) == previousId.Value)
                : null;
            // When the previous item is gone or nothing was selected, the first row is selected;
            // an empty grid leaves no selection.
            selected ??= _grid.Rows.Count > 0 ? _grid.Rows[0] : null;
            if (selected is not null)
            {
                _grid.CurrentCell = selected.Cells["Partner"];
                // Setting CurrentCell can also select other cells, so the selection is cleared and
                // only the target row is selected.
                _grid.ClearSelection();
                selected.Selected = true;
            }
            _grid.ResumeLayout();
        }
        finally
        {
            _filling = false;
        }
        InboxCheck.UpdateHeader(_grid);
        // The view counts and the summary use all loaded rows, not the search result, so
        // to-do/done numbers stay the same while searching.
        _view.SetCounts(rows.Count(x => x.Status == "대기"), rows.Count(x => x.Status != "대기"));
        var pending = rows.Count(x => x.Status == "대기");
        var pendingSale = rows.Count(x => x.Status == "대기" && x.Mode == "sale");
        // Example: 2 pending from source A and 1 from B give "대기 3건 · A 2 · B 1"; the per-source
        // part appears only when more than one source is pending.
        var sources = string.Join(" · ", rows.Where(x => x.Status == "대기")
            .GroupBy(MobileInbox.SourceLabel).Select(g => $"{g.Key} {g.Count()}"));
        var distinctSources = rows.Where(x => x.Status == "대기")
            .Select(MobileInbox.SourceLabel).Distinct().Count();
        _summary.Text = pending > 0
            ? $"대기 {pending}건" + (pendingSale > 0 ? $" (매출 {pendingSale})" : "") + (distinctSources > 1 ? " · " + sources : "")
            : "대기 없음";
        // During a search the match count is put in front, followed by the unfiltered summary.
        if (q.Length > 0) _summary.Text = $"찾기: {q} {filtered.Count}건  |  전체 {_summary.Text}";
        _summary.ForeColor = pending > 0 ? UiTheme.Warning : UiTheme.TextSecondary;
        // The detail pane is rebuilt once here, after _filling is cleared, because
        // SelectionChanged was ignored during the fill.
        ShowDetail();
    }

    internal int DetailBuildCountForTest { get; private set; }

    /// <summary>
    /// Height-only resize path: resets the stored height and resizes the photo, without rebuilding
    /// the rest of the pane.
    /// </summary>
    void FitDetailPhoto()
    {
        _detailHeight = _detailHost.ClientSize.Height;
        var pic = _detailPic;
        if (pic is not null && !pic.IsDisposed) pic.Height = OrderInboxPage.PhotoHeight(_detailHost, this);
    }

    /// <summary>
    /// Rebuilds the detail pane unless a rebuild is already running; the sizes are stored again
    /// afterwards because building the pane can itself resize the host.
    /// </summary>
    void ShowDetail()
    {
        if (_showingDetail) return;
        _showingDetail = true;
        try { ShowDetailCore(); }
        finally { _showingDetail = false; _detailWidth = _detailHost.Width; _detailHeight = _detailHost.ClientSize.Height; }
    }

    void ShowDetailCore()
    {
        // The fix/reconcile panel is refreshed first, since the action buttons added below depend
        // on whether _xdocFix is now visible.
        UpdateXdocFixButton();
        DetailBuildCountForTest++;
        // Dispose 전에 먼저 끊어야, 바뀐 창 크기에 맞추는 창 크기 콜백(필요 시)이 죽은 사진 상자를 건드리지 않는다.
        _detailPic = null;
        _detailWidth = _detailHost.Width;
        _detailHeight = _detailHost.ClientSize.Height;
        // Width used for the list and for every label, box and picture inside it, taken from the
        // host through OrderInboxPage.DetailWidth.
        var width = OrderInboxPage.DetailWidth(_detailHost, this);
        _detailHost.SuspendLayout();
        _actions.SuspendLayout();
        try
        {
            // Old detail controls are disposed, not just removed, which releases the previous
            // thumbnail through the PictureBox's Disposed handler.
            foreach (var disposableChild in _detailHost.Controls.Cast<Control>().ToList()) disposableChild.Dispose();
            _detailHost.Controls.Clear();
            // _primary and _xdocFix are kept out of disposal because they are created once and
            // reused on every rebuild.
            foreach (var disposableChild in _actions.Controls.Cast<Control>().Where(c => c != _primary && c != _xdocFix).ToList()) disposableChild.Dispose();
            _actions.Controls.Clear();
            // Two columns: a stretching one for item names and an auto-sized one for quantities
            // and amounts; the fixed minimum and maximum width make the rows wrap at the pane
            // width.
            var list = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(0, 0), MaximumSize = new Size(width, 0), MinimumSize = new Size(width, 0) };
            list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            list.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _detailHost.Controls.Add(list);
            // Puts a control across both columns, for headings, rules and full-width blocks.
            void AddRow(Control c)
            {
                list.Controls.Add(c);
                list.SetColumnSpan(c, 2);
            }
            Label Text(string text, Font font, Color? color = null, int top = 2)
                => new StandardIconLabel { Text = text, AutoSize = true, Font = font, ForeColor = color ?? UiTheme.TextPrimary, MaximumSize = new Size(width - this.LogicalToDeviceUnits(8), 0), Margin = new Padding(2, top, 2, 2) };
            void AddRule()
            {
                AddRow(new Panel { Height = 1, Width = width - this.LogicalToDeviceUnits(8), BackColor = UiTheme.BorderLight, Margin = new Padding(2, 8, 2, 6) });
            }
            var item = SelectedItem();
            // The primary button is hidden at each rebuild and shown again below only for a
            // pending item that has a primary label.
            _primary.Visible = false;
            DetailTitleForTest = "";
            if (item is null)
            {
                // The empty-state text depends on whether the done view or the to-do view is
                // showing.
                AddRow(Text(_view.View == InboxView.Done ? "이 기간에 완료된 건이 없습니다." : "대기 중인 건이 없습니다. 폰·텔레그램으로 사진을 보내면 여기에 바로 보입니다.", BodyFont, UiTheme.TextSecondary, 8));
                return;
            }
            DetailTitleForTest = PartnerOf(item);
            AddRow(Text(DetailTitleForTest, TitleFont, top: 2));
            var head = new List<string> { MobileInbox.SourceLabel(item), item.ReceivedAt.ToString("M월 d일 HH:mm") + " 받음", ModeLabel(item), item.Status };
            if (!string.IsNullOrWhiteSpace(item.Sender)) head.Add(item.Sender!);
            AddRow(Text(string.Join("  ·  ", head), SmallFont, UiTheme.TextSecondary));
            // A FileName with a colon is a key such as "co:..." or "gb:..." and not an archived
            // file, so no path is looked up for it.
            var path = item.FileName.Contains(':') ? null : ReceiptArchiveService.ResolvePath(item.FileName);
            if (path is not null && path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                string content;
                // Line endings are normalised to \n so the line count is right; a read error
                // counts as empty text and the section is skipped.
                try { content = File.ReadAllText(path, System.Text.Encoding.UTF8).Replace("\r\n", "\n").Replace('\r', '\n'); }
                catch (IOException) { content = ""; }
                if (content.Trim().Length > 0)
                {
                    AddRule();
                    AddRow(Text("받은 글", HeadFont));
                    var lineCount = content.Split('\n').Length;
                    // Example: 5 lines give 5 box lines and a height of 10 + 5×18 = 100 logical
                    // units; one line is raised to 2, and 8 or more are capped at 8 and get a
                    // scrollbar.
                    var boxLines = Math.Clamp(lineCount, 2, 8);
                    var boxHeight = this.LogicalToDeviceUnits(10 + boxLines * 18);
                    // A multiline TextBox breaks lines only at \r\n, so the normalised text is
                    // converted back before it is shown.
                    var box = new TextBox { Text = content.Replace("\n", "\r\n"), ReadOnly = true, Multiline = true, ScrollBars = boxLines >= 8 ? ScrollBars.Vertical : ScrollBars.None, Font = RawFont, BackColor = UiTheme.PanelBg, BorderStyle = BorderStyle.FixedSingle, Width = width - this.LogicalToDeviceUnits(8), Height = boxHeight, Margin = new Padding(2, 2, 2, 4) };
                    AddRow(box);
                }
            }
            else if (path is not null && OrderInboxPage.LoadThumb(path) is { } img)
            {
                AddRule();
                AddRow(Text("받은 사진", HeadFont));
                var pic = new PictureBox { Image = img, SizeMode = PictureBoxSizeMode.Zoom, Width = width - this.LogicalToDeviceUnits(8), Height = OrderInboxPage.PhotoHeight(_detailHost, this), BackColor = UiTheme.PanelBg, Cursor = Cursors.Hand, Margin = new Padding(2, 2, 2, 4) };
                new HelpTip().SetToolTip(pic, "누르면 크게 봅니다");
                pic.Click += (_, _) => ViewSelectedImage();
                // The thumbnail is owned by this picture box and disposed together with it when
                // the pane is rebuilt.
                pic.Disposed += (_, _) => img.Dispose();
                _detailPic = pic;
                AddRow(pic);
            }
            // Gemini가 읽은 내용을 텍스트로 보여준다.
            GeminiScanResult? scanned = null;
            // The scan result is looked up only for pending items with a real file, using the
            // partner from the summary; an unknown partner is passed as an empty string.
            if (item.Status == "대기" && !item.FileName.Contains(':'))
                try
                {
                    var partner = (item.ResultSummary ?? "").Split(" / ")[0].Trim();
                    var pendingScan = _db.FindPendingAutoScanItemByFile(item.FileName, partner == UnknownPartner ? "" : partner);
                    if (!string.IsNullOrWhiteSpace(pendingScan?.ResultJson))
                        scanned = JsonSerializer.Deserialize<GeminiScanResult>(pendingScan.ResultJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (Exception ex) when (ex is JsonException or Microsoft.Data.Sqlite.SqliteException) { scanned = null; }
            if (scanned?.Items is { Count: > 0 } items)
            {
                AddRule();
                AddRow(Text("품목", HeadFont));
                foreach (var line in items)
                {
                    // Each scanned line fills both columns: the name and optional spec on the
                    // left, quantity and amount on the right.
                    list.Controls.Add(Text(line.Name + (line.Spec.Length > 0 ? " (" + line.Spec + ")" : ""), BodyFont));
                    // Example: quantity 2.5 in box and amount 12000 show "2.5 box  ·  12,000원"; a
                    // zero amount leaves out the price part.
                    list.Controls.Add(new StandardIconLabel { Text = $"{line.Quantity:0.###} {line.Unit}" + (line.Amount != 0 ? $"  ·  {line.Amount:#,0}원" : ""), AutoSize = true, Font = BodyFont, ForeColor = UiTheme.TextPrimary, Anchor = AnchorStyles.Right, Margin = new Padding(8, 2, 2, 2) });
                }
                if (scanned.TotalAmount != 0) AddRow(Text($"합계 {scanned.TotalAmount:#,0}원", HeadFont, top: 6));
            }
            else if (!string.IsNullOrWhiteSpace(item.ResultSummary))
            {
                AddRule();
                AddRow(Text("읽은 내용", HeadFont));
                AddRow(Text(item.ResultSummary, BodyFont));
            }
            if (!string.IsNullOrWhiteSpace(item.Memo)) AddRow(Text("메모: " + item.Memo, SmallFont, UiTheme.TextSecondary, 8));

            // Pending items get the primary action, the fix button and the send-over button;
            // finished items get a button to make them pending again. Delete is added in both
            // cases and, because of the right-to-left flow, sits furthest left.
            if (item.Status == "대기")
            {
                var primaryText = PrimaryLabel(item);
                if (primaryText is not null)
                {
                    _primary.Text = primaryText;
                    _primary.Visible = true;
                    _actions.Controls.Add(_primary);
                }
                if (_xdocFix.Visible) _actions.Controls.Add(_xdocFix);
                if (CanSendOver(item))
                {
                    var over = UiHelpers.OutlineButton(item.Mode == "sale" ? "매입으로" : "매출로");
                    new HelpTip().SetToolTip(over, item.Mode == "sale"
                        ? "매입 사진이 매출로 잘못 왔을 때 — 매입 대기로 옮깁니다."
                        : "매출 주문 사진이 매입으로 잘못 왔을 때 — 매출 수신함으로 옮깁니다.\n매출 수신함 [매입으로]로 되돌릴 수 있습니다.");
                    over.Click += (_, _) => ToggleSelectedMode();
                    _actions.Controls.Add(over);
                }
            }
            else
            {
                var undo = UiHelpers.OutlineButton("다시 대기로");
                undo.Click += (_, _) => SetSelectedStatus("대기");
                _actions.Controls.Add(undo);
            }
            var delete = UiHelpers.OutlineButton("삭제");
            delete.ForeColor = UiTheme.DangerDark;
            new HelpTip().SetToolTip(delete, "체크하거나 Ctrl·Shift로 선택한 건을 삭제합니다.\n30일 안에 [휴지통]에서 복원할 수 있습니다.");
            delete.Click += (_, _) => DeleteSelected();
            _actions.Controls.Add(delete);
        }
        finally
        {
            _actions.ResumeLayout();
            _detailHost.ResumeLayout();
        }
    }

    /// <summary>
    /// Checked in order: a saved-trade fix file gets no primary button since _xdocFix handles it,
    /// then group buy, then a customer order or sale, then card or evidence, otherwise purchase.
    /// </summary>
    static string? PrimaryLabel(TelegramInboxItem item)
    {
        if (TradeLink.ParseFixFileName(item.FileName) > 0) return null;
        if (MobileInbox.SourceOf(item) == "groupbuy") return "공동구매 열기 ▶";
        if (item.FileName.StartsWith("co:", StringComparison.Ordinal) || item.Mode == "sale") return "매출 입력 ▶";
        if (item.Mode is "card" or "evidence") return "입력하기 ▶";
        return "매입 입력 ▶";
    }

    /// <summary>
    /// Only photo items with purchase or sale mode can be moved between the two inboxes; keyed
    /// items, text orders and xdoc or group-buy items cannot.
    /// </summary>
    static bool CanSendOver(TelegramInboxItem item) =>
        item.Mode is "purchase" or "sale"
        && !item.FileName.Contains(':')
        && !item.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
        && MobileInbox.SourceOf(item) is not ("xdoc" or "groupbuy");

    internal string? DetailTitleForTest { get; private set; }
    internal bool PrimaryVisibleForTest => _primary.Visible;
    internal string PrimaryTextForTest => _primary.Text;
    internal List<string> ActionTextsForTest => _actions.Controls.Cast<Control>().Select(c => c.Text).ToList();
    internal void SearchForTest(string text) => _search.Text = text;
    internal void SortForTest(string column, bool descending) => _grid.Sort(_grid.Columns[column], descending ? ListSortDirection.Descending : ListSortDirection.Ascending);
    internal string PartnerAtForTest(int index) => Convert.ToString(_grid.Rows[index].Cells["Partner"].Value) ?? "";
    internal InboxSwitchBar SwitchForTest => _switch;

    /// <summary>
    /// Sends the selected item to the matching entry screen; with no selection it opens purchase
    /// entry. Group buy, fix and customer order are tried in that order, and the first that applies
    /// handles the item.
    /// </summary>
    void OpenProcessor()
    {
        var selected = SelectedItem();
        if (selected is null) { _openPage?.Invoke("auto_purchase"); return; }
        if (OpenGroupBuy(selected)) return;
        if (OpenXdocFix(selected)) return;
        if (OpenCustomerOrder(selected)) return;                     // 매출처 주문 → 매출 입력
        var summary = (selected.ResultSummary ?? "").Split(" / ")[0].Trim();
        // Same partner rule as in the detail pane: the pending scan for this file is found and
        // handed over as a prefill, null when there is none.
        var prefill = _db.FindPendingAutoScanItemByFile(selected.FileName, summary == UnknownPartner ? "" : summary);
        if (selected.Mode == "sale")
        {
            AiInboxHandoff.PendingSale = prefill;
            _openPage?.Invoke("order_input");
        }
        else
        {
            AiInboxHandoff.PendingPurchase = prefill;
            _openPage?.Invoke("auto_purchase");
        }
    }

    internal void OpenProcessorForTest() => OpenProcessor();

    /// <summary>
    /// Returns true for every "co:" item, including one whose order cannot be found, so the caller
    /// does not go on to the photo or scan paths.
    /// </summary>
    bool OpenCustomerOrder(TelegramInboxItem item)
    {
        if (!item.FileName.StartsWith("co:", StringComparison.Ordinal)) return false;
        // The text after the three-character "co:" prefix is the order id.
        var order = _db.GetCustomerOrderByCoOrderId(item.FileName[3..]);
        if (order is null)
        {
            System.Windows.Forms.MessageBox.Show(this, "이 주문을 고객 주문함에서 찾지 못했습니다.\n고객 주문함 화면을 엽니다.", "매출처 주문");
            _openPage?.Invoke("customer_order_inbox");
            return true;
        }
        // Only a pending order is marked as sent to sales entry; an order already moved on keeps
        // its status.
        if (order.Value.status == "대기") _db.UpdateCustomerOrderStatus(order.Value.id, "매출입력으로 보냄");
        // The scan prefill is cleared and the order's text, store and date are set instead, before
        // sales entry opens.
        AiInboxHandoff.PendingSale = null;
        AiInboxHandoff.PendingSaleText = order.Value.rawText;
        AiInboxHandoff.PendingSaleStoreId = order.Value.storeId;
        AiInboxHandoff.PendingSaleDate = order.Value.orderDate;
        _openPage?.Invoke("order_input");
        return true;
    }

    /// <summary>파일 이름으로 고침 건인지 판단하고 고침 창을 연다.</summary>
    bool OpenXdocFix(TelegramInboxItem? item)
    {
        var id = TradeLink.ParseFixFileName(item?.FileName);
        // A parsed id of 0 or less means the file name is not a fix entry, and the caller tries
        // the next route.
        if (id <= 0) return false;
        TradeLink.OpenSavedFix(this, _db, id);
        // Reloads after the fix window closes, since saving there can change the inbox row's
        // status.
        LoadRows();
        _changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Rebuilds the panel above the detail: for a fix entry it sets the fix button and shows the
    /// changed-lines diff; for an xdoc item it shows the day's ordered-versus-received report.
    /// </summary>
    void UpdateXdocFixButton()
    {
        foreach (var c in _xdocDetailPanel.Controls.Cast<Control>()) c.Dispose();
        _xdocDetailPanel.Controls.Clear();
        _xdocDetailPanel.Visible = false;
        XdocDiffLinesForTest = [];
        XdocReconcileForTest = null;
        var item = SelectedItem();
        var id = TradeLink.ParseFixFileName(item?.FileName);
        _xdocFix.Visible = id > 0;
        if (id > 0)
        {
            // A memo ending in "· 취소" marks a cancelled statement; its button opens the original
            // purchase for deletion and no diff is built.
            var balanced = (item!.Memo ?? "").EndsWith("· 취소", StringComparison.Ordinal);
            _xdocFix.Text = balanced ? "원래 매입 열어 삭제" : "앞 매입 열어 수정";
            if (!balanced)
            {
                var lines = TradeLink.BuildChangedSideBySide(_db, id, out var summary);
                XdocDiffLinesForTest = lines;
                if (lines.Count > 0 || summary.Length > 0)
                {
                    var host = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White };
                    var header = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Color.White, Margin = new Padding(0, 0, 0, 2) };
                    header.Controls.Add(new Label { AutoSize = true, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = UiTheme.TextStrong, Text = summary.Length > 0 ? summary : "수정된 명세서 변경 행", Padding = new Padding(0, 6, 8, 0) });
                    var diffFix = UiHelpers.OutlineButton("앞 매입 열어 수정");
                    diffFix.Click += (_, _) => OpenXdocFix(SelectedItem());
                    header.Controls.Add(diffFix);
                    host.Controls.Add(header);
                    if (lines.Count > 0)
                    {
                        // Example: a client width of 900 gives 872, 300 gives the 420 minimum, and
                        // a host of 200 or less, typically not laid out yet, gives 640.
                        var width = _detailHost.ClientSize.Width > 200 ? Math.Max(420, _detailHost.ClientSize.Width - 28) : 640;
                        host.Controls.Add(TradeLink.CreateChangedLinesGrid(lines, width));
                    }
                    _xdocDetailPanel.Controls.Add(host);
                    _xdocDetailPanel.Visible = true;
                }
            }
            return;
        }
        if (item is not null && MobileInbox.SourceOf(item) == "xdoc")
        {
            XdocInboxRow? row = null;
            if (!string.IsNullOrWhiteSpace(item.FileName))
            {
                // Looks first for a pending scan of this file; if there is none, it looks for a
                // purchase scan within 7 days either side of the receive date whose image file
                // name matches, ignoring case.
                var scan = _db.FindPendingAutoScanItemByFile(item.FileName, "")
                    ?? _db.GetAutoScanItems("purchase", item.ReceivedAt.Date.AddDays(-7), item.ReceivedAt.Date.AddDays(7))
                        .FirstOrDefault(s => string.Equals(Path.GetFileName(s.ImagePath), item.FileName, StringComparison.OrdinalIgnoreCase));
                if (scan is not null) row = _db.GetXdocInboxByScanId(scan.Id);
            }
            if (row is null)
            {
                var senderName = (item.Sender ?? "").Trim().TrimEnd('✔').Trim();
                // Without a matching scan, the sender's most recent xdoc inbox row is used, with
                // the check mark trimmed as in PartnerOf.
                if (senderName.Length > 0) row = _db.GetXdocInboxBySender("", "", senderName).LastOrDefault();
            }
            if (row is not null)
            {
                // Uses the statement date from the payload when it parses as yyyy-MM-dd, otherwise
                // the day the item was received.
                var date = DateTime.TryParseExact(TradeDayReconcile.PayloadDate(row.Payload), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : item.ReceivedAt.Date;
                var report = TradeDayReconcile.Build(_db, row.SenderHash, row.SenderBiz, row.SenderName, date);
                if (report is not null)
                {
                    XdocReconcileForTest = report;
                    var host = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White };
                    var summary = $"시킨 것·받은 것 맞추기 — 오늘 {report.SenderName} 명세서 {report.StatementCount}장" + (report.HasPurchaseOrder ? "" : " (보낸 발주 없음 · 전화 주문 대조)") + (report.HasSuspect ? " · 중복 의심 행을 확인해 주세요" : "");
                    host.Controls.Add(new Label { AutoSize = true, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = UiTheme.TextStrong, Text = summary, Margin = new Padding(0, 0, 0, 2) });
                    var width = _detailHost.ClientSize.Width > 200 ? Math.Max(420, _detailHost.ClientSize.Width - 28) : 640;
                    host.Controls.Add(TradeDayReconcile.CreateGrid(report, width));
                    _xdocDetailPanel.Controls.Add(host);
                    _xdocDetailPanel.Visible = true;
                }
            }
        }
    }

    internal bool XdocFixVisibleForTest => _xdocFix.Visible;
    internal string XdocFixTextForTest => _xdocFix.Text;
    internal bool XdocDetailVisibleForTest => _xdocDetailPanel.Visible;
    internal IReadOnlyList<TradeLink.DiffSummaryLine> XdocDiffLinesForTest { get; private set; } = [];
    internal TradeDayReconcile.Report? XdocReconcileForTest { get; private set; }
    internal void UpdateXdocFixForTest() => UpdateXdocFixButton();

    bool OpenGroupBuy(TelegramInboxItem item)
    {
        // Both conditions are needed: the group-buy source and the "gb:" key from which the
        // group-buy id is taken.
        if (MobileInbox.SourceOf(item) != "groupbuy" || !item.FileName.StartsWith("gb:", StringComparison.Ordinal)) return false;
        // The dialog is started without waiting; OpenGroupBuyAsync reloads the list when it
        // finishes.
        _ = OpenGroupBuyAsync(item);
        return true;
    }

    async Task OpenGroupBuyAsync(TelegramInboxItem item)
    {
        // The dialog is owned by the containing form, or by this control when it has no form.
        var owner = FindForm() ?? (IWin32Window)this;
        await GroupBuyEntryDialog.OpenAsync(owner, _db, item.FileName[3..], item.FileName);
        LoadRows();
        _changed?.Invoke();
    }

    /// <summary>
    /// ShowsAll returns the loaded list itself; otherwise the to-do view keeps pending rows and any
    /// other view keeps the rest.
    /// </summary>
    List<TelegramInboxItem> ViewRows() => _view.ShowsAll ? _rows : [.. _rows.Where(x => (x.Status == "대기") == (_view.View == InboxView.Todo))];

    internal InboxViewBar ViewBarForTest => _view;
    internal string OrdersLinkTextForTest => _switch.OrdersTextForTest;
    internal void ShowSalesForTest(bool on) => _showSales.Checked = on;
    internal void CheckRowForTest(int row) => InboxCheck.Toggle(_grid, _grid.Rows[row]);

    /// <summary>
    /// Resolves the current row to an item from _rows, or from the database over a ±20-year range
    /// when the row is no longer loaded; returns null for no row or an empty Id.
    /// </summary>
    TelegramInboxItem? SelectedItem()
    {
        var row = _grid.CurrentRow ?? (_selectedRowForTest >= 0 && _selectedRowForTest < _grid.Rows.Count ? _grid.Rows[_selectedRowForTest] : null);
        if (row?.Cells["Id"].Value is null) return null;
        var id = Convert.ToInt64(row.Cells["Id"].Value);
        return _rows.FirstOrDefault(x => x.Id == id)
            ?? _db.GetTelegramInboxItems(DateTime.Today.AddYears(-20), DateTime.Today.AddYears(20)).FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Opens the selected item: keyed items go to their own screens, text files open in a read-only
    /// text window, and images open in a zoom viewer. fallbackToEdit, used by double-click, opens
    /// the edit form instead of an error when the file is missing.
    /// </summary>
    void ViewSelectedImage(bool fallbackToEdit = false)
    {
        var item = SelectedItem();
        if (item is null) { System.Windows.Forms.MessageBox.Show(this, "행을 먼저 선택하세요.", "사진 보기"); return; }
        if (OpenGroupBuy(item) || OpenXdocFix(item) || OpenCustomerOrder(item)) return;
        var path = ReceiptArchiveService.ResolvePath(item.FileName);
        if (path is null)
        {
            if (fallbackToEdit) { EditItem(item); return; }
            System.Windows.Forms.MessageBox.Show(this, "보관된 사진을 찾을 수 없습니다.\n" + item.FileName + "\n(영수증철 폴더에서 삭제되었을 수 있습니다.)", "사진 보기");
            return;
        }
        if (path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            using var textViewer = new FitDialogForm { Text = $"✍ 텍스트 주문 — {item.Sender} ({item.ReceivedAt:yyyy-MM-dd HH:mm})", Size = new Size(520, 480), StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont };
            textViewer.Controls.Add(new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("맑은 고딕", 11f),
                Text = File.ReadAllText(path, System.Text.Encoding.UTF8).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n"),
                BackColor = Color.White,
            });
            textViewer.KeyPreview = true;
            textViewer.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) textViewer.Close(); };
            textViewer.ShowDialog(this);
            return;
        }
        using var viewer = new FitDialogForm { Text = $"{item.FileName} — {item.Sender} ({item.ReceivedAt:yyyy-MM-dd HH:mm})", Size = new Size(720, 900), StartPosition = FormStartPosition.CenterParent };
        // The file is opened with read-write sharing so a file another process has open can still
        // be read; stream and image stay alive until the dialog closes, since GDI+ needs the
        // stream for the image's lifetime.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var image = Image.FromStream(stream);
        viewer.Controls.Add(new ZoomPictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = image, BackColor = UiTheme.TextStrong });
        viewer.KeyPreview = true;
        viewer.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) viewer.Close(); };
        viewer.ShowDialog(this);
    }

    /// <summary>
    /// Switches only the current item between purchase and sale; any mode other than sale becomes
    /// sale. The pending scan for the file is moved with it, and InboxEvents notifies other
    /// listeners.
    /// </summary>
    void ToggleSelectedMode()
    {
        var item = SelectedItem();
        if (item is null) { System.Windows.Forms.MessageBox.Show(this, "행을 먼저 선택하세요.", "구분 전환"); return; }
        var mode = item.Mode == "sale" ? "purchase" : "sale";
        _db.SaveTelegramInboxItem(item with { Mode = mode });
        _db.UpdatePendingAutoScanModeByFile(item.FileName, mode);
        LoadRows();
        _changed?.Invoke();
        InboxEvents.Raise();
        if (!InboxViewBar.ShowEverythingForTests)
            UiHelpers.ShowToast(this, mode == "sale" ? "매출 수신함으로 보냈습니다" : "매입 대기로 옮겼습니다", UiHelpers.SaleColor, 3000);
    }

    /// <summary>
    /// Applies the status to every selected item that does not already have it; when none qualify,
    /// a message appears only if nothing at all is selected.
    /// </summary>
    void SetSelectedStatus(string status)
    {
        var items = SelectedItems().Where(i => i.Status != status).ToList();
        if (items.Count == 0)
        {
            if (SelectedItem() is null) System.Windows.Forms.MessageBox.Show(this, "행을 먼저 선택하세요.", "상태 변경");
            return;
        }
        var reopened = 0;
        foreach (var item in items)
        {
            // An item marked finished with an empty summary gets the "수동 처리" summary.
            _db.SaveTelegramInboxItem(item with { Status = status, ResultSummary = status == "처리완료" && string.IsNullOrEmpty(item.ResultSummary) ? "수동 처리" : item.ResultSummary });
            // Making a purchase or sale item pending again reopens its saved scan; each reopened
            // item is counted for the longer warning about posting it twice.
            if (status == "대기" && item.Mode is ("purchase" or "sale") && _db.ReopenSavedAutoScanByFile(item.FileName)) reopened++;
            // Marking an item finished removes its pending scans, so they do not come back as
            // prefill.
            if (status == "처리완료") _db.DeletePendingAutoScanItemsByFile(item.FileName);
        }
        LoadRows();
        _changed?.Invoke();
        UiHelpers.ShowToast(this,
            $"{items.Count}건을 {(status == "대기" ? "대기로 되돌렸습니다" : "완료로 옮겼습니다")}." + (reopened > 0 ? " 이미 저장한 매입은 원장에 그대로 있습니다 — 다시 저장하면 두 번 잡힙니다." : ""),
            UiHelpers.SaleColor, reopened > 0 ? 6000 : 3000);
    }

    /// <summary>
    /// Picks the items to act on: checked rows come first, then selected rows, then the current
    /// item alone; Ids not in _rows are dropped.
    /// </summary>
    List<TelegramInboxItem> SelectedItems()
    {
        var checkedIds = InboxCheck.CheckedRows(_grid).Select(r => Convert.ToInt64(r.Cells["Id"].Value)).ToHashSet();
        if (checkedIds.Count > 0) return [.. _rows.Where(x => checkedIds.Contains(x.Id))];
        var ids = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Cells["Id"].Value)
            .Where(v => v is not null).Select(v => Convert.ToInt64(v)).ToHashSet();
        if (ids.Count == 0) return SelectedItem() is { } one ? [one] : [];
        return [.. _rows.Where(x => ids.Contains(x.Id))];
    }

    void DeleteSelected()
    {
        var items = SelectedItems();
        if (items.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "삭제할 행을 먼저 체크하세요.", "삭제"); return; }
        var what = items.Count == 1 ? $"{items[0].ReceivedAt:MM-dd HH:mm} {items[0].Sender} — {items[0].FileName}" : $"선택한 {items.Count}건";
        // Anything other than Yes cancels; the message says the items go to the trash, where they
        // can be restored for 30 days.
        if (System.Windows.Forms.MessageBox.Show(this, what + "을(를) 삭제할까요?\n\n30일 안에 [휴지통]에서 복원할 수 있습니다.", "삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TrashItems(items);
    }

    void TrashItems(List<TelegramInboxItem> items)
    {
        _db.TrashTelegramInboxItems(items);
        LoadRows();
        _changed?.Invoke();
    }

    void EditSelected()
    {
        var item = SelectedItem();
        if (item is null) return;
        EditItem(item);
    }

    /// <summary>
    /// Saves the edited record; when the mode changed, the pending scan's mode is updated the same
    /// way ToggleSelectedMode does.
    /// </summary>
    void EditItem(TelegramInboxItem item)
    {
        using var form = new TelegramInboxEditForm(item);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _db.SaveTelegramInboxItem(form.Value);
        if (form.Value.Mode != item.Mode) _db.UpdatePendingAutoScanModeByFile(form.Value.FileName, form.Value.Mode);
        LoadRows();
        _changed?.Invoke();
    }

    internal void ReloadForTest() => LoadRows();

    /// <summary>
    /// Counts the whole date range without the Shows filter, so sales-inbox items are included.
    /// </summary>
    internal (int Total, int Pending) CountsForTest()
    {
        var (since, until) = Range();
        var all = _db.GetTelegramInboxForList(since, until);
        return (all.Count, all.Count(x => x.Status == "대기"));
    }

    /// <summary>
    /// The index is stored first so SelectedItem still works when the grid has no handle; setting
    /// the cell may throw on an unready grid and is then skipped.
    /// </summary>
    internal void SelectRowForTest(int index)
    {
        _selectedRowForTest = index;
        if (index >= 0 && index < _grid.Rows.Count && _grid.IsHandleCreated)
        {
            try { _grid.CurrentCell = _grid.Rows[index].Cells["Partner"]; }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException) { }
        }
        ShowDetail();
    }

    internal void SelectRowsForTest(IEnumerable<int> rows)
    {
        _grid.ClearSelection();
        foreach (var r in rows) _grid.Rows[r].Selected = true;
    }

    internal int RowCountForTest => _grid.Rows.Count;
    internal string FileNameAtForTest(int index) => Convert.ToString(_grid.Rows[index].Cells["FileName"].Value) ?? "";
    internal string SourceAtForTest(int index) => Convert.ToString(_grid.Rows[index].Cells["Source"].Value) ?? "";
    internal string SourceHeaderForTest => _grid.Columns["Source"]?.HeaderText ?? "";
    internal string SummaryForTest => _summary.Text;
    internal void SetStatusForTest(string status) => SetSelectedStatus(status);

    internal void SelectRowsForTest(params int[] indexes)
    {
        _grid.ClearSelection();
        foreach (var i in indexes) _grid.Rows[i].Selected = true;
    }

    internal int SelectedCountForTest => SelectedItems().Count;
    internal void TrashSelectedForTest() => TrashItems(SelectedItems());
    internal void ToggleModeForTest() => ToggleSelectedMode();
    internal int ContextMenuItemCountForTest => _grid.ContextMenuStrip?.Items.Count ?? 0;
    internal string ModeAtForTest(int index) => Convert.ToString(_grid.Rows[index].Cells["Mode"].Value) ?? "";
    internal string ResultAtForTest(int index) => Convert.ToString(_grid.Rows[index].Cells["Result"].Value) ?? "";
    internal DataGridView GridForTest => _grid;

    void OnViewChanged() { FillGrid(); }
    void OpenTrash() { TrashPage.PendingBack = ("telegram_inbox", "매입 수신함"); _openPage?.Invoke("trash"); }
    /// <summary>
    /// Stores the new period and reloads, since the period changes the database query, not only the
    /// filter.
    /// </summary>
    void OnDaysChanged(object? a, EventArgs b) { _db.SaveSetting(DaysKey, DayValues[Math.Max(0, _days.SelectedIndex)].ToString()); LoadRows(); }
    void OnSearchChanged(object? a, EventArgs b) => FillGrid();
    void OnRefreshClick(object? a, EventArgs b) => LoadRows();
    void OnShowSalesChanged(object? a, EventArgs b) => LoadRows();
    void OnViewImage() => ViewSelectedImage();
    void OnEdit() => EditSelected();
    void OnXdocFixClick(object? a, EventArgs b) => OpenXdocFix(SelectedItem());
    void OnCellDoubleClick(object? a, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) ViewSelectedImage(fallbackToEdit: true); }
    void OnSelectionChanged(object? a, EventArgs b) { if (!_filling) ShowDetail(); }
    /// <summary>
    /// Records only sorts made by the user; the re-sort done during FillGrid is ignored.
    /// </summary>
    void OnSorted(object? a, EventArgs b) { if (_filling) return; _sortColumn = _grid.SortedColumn?.Name; _sortDirection = _grid.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending; }
    void OnPrimaryClick(object? a, EventArgs b) => OpenProcessor();
    /// <summary>
    /// Runs once after width changes stop; skipped if a rebuild is running, the page is disposed,
    /// or the width is back to what the last build used.
    /// </summary>
    void OnResizeDelayTick(object? s, EventArgs e)
    {
        _resizeDelay.Stop();
        if (!_showingDetail && !IsDisposed && _detailWidth != _detailHost.Width) ShowDetail();
    }
    void OnDisposed(object? a, EventArgs b) => _resizeDelay.Dispose();
    /// <summary>
    /// A height change refits the photo at once; a width change waits for the timer, because only
    /// width changes the wrapping of the pane.
    /// </summary>
    void OnDetailHostResize(object? a, EventArgs b)
    {
        if (_showingDetail) return;
        if (_detailHeight != _detailHost.ClientSize.Height) FitDetailPhoto();
        if (_detailWidth != _detailHost.Width) { _resizeDelay.Stop(); _resizeDelay.Start(); }
    }
}
