/*
 * Builds the store QR screen. Its rows are: store info fields, the store QR image with its link
 * and phone-link buttons, a product grid that sets which items customers see, which show prices as
 * specials and in what order, and a sync status line. Every choice is stored in AppDb settings
 * under door.* keys. The constructor lays out the controls and wires events, LoadAll reads
 * settings and statistics, and Fill rebuilds the grid from the in-memory product list. Checkbox
 * edits, bulk buttons and moves write the id sets and order back to settings at once. A sync goes
 * through DoorQrLink.SyncOnceAsync and then reloads everything. The _loading flag must be set
 * whenever code changes controls or cells itself, so handlers don't save those changes back.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 매장 QR 화면 — 손님에게 보일 품목·특가·순서를 고르고, 매장 QR과 관리자·직원 폰 연결 QR을 한 화면에 보여 줍니다.
/// </summary>
sealed class DoorQrPage : UserControl
{
    /// <summary>
    /// The order of these labels is the index ViewMatches switches on: 0 shows everything, 1 and 2
    /// need a last sale within 30 or 90 days, 3 a last purchase within 30 days, and 4 keeps
    /// products with no sale statistics entry.
    /// </summary>
    static readonly string[] Views = { "전체 품목", "최근 1달 판매", "최근 3달 판매", "최근 1달 매입", "1년 판매 없음" };
    readonly AppDb _db;
    readonly CheckBox _on = new() { Text = "매장 QR 사용", AutoSize = true, Margin = new(0, 8, 16, 0), Font = UiHelpers.HeaderFont };
    readonly TextBox _kind = new() { Width = 160, PlaceholderText = "예: 청과 도매 · 소매" },
        _tel = new() { Width = 260, PlaceholderText = "예: 010-1234-5678, 041-123-4567" },
        _say = new() { Width = 420, PlaceholderText = "손님 화면 안내 한 줄(비우면 기본 문구)" };
    /// <summary>
    /// DropDown style lets the user type a supplier name that is not in the list; SaveInfo stores
    /// whatever text is there, trimmed.
    /// </summary>
    readonly ComboBox _auction = new() { Width = 170, DropDownStyle = ComboBoxStyle.DropDown, Margin = new(0, 4, 8, 0) };
    readonly TextBox _find = new() { Width = 220, PlaceholderText = "🔍 품목 찾기" };
    readonly CheckBox _onlyPicked = new() { Text = "선택한 품목만", AutoSize = true, Margin = new(8, 6, 0, 0) };
    readonly ComboBox _view = new() { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new(8, 4, 0, 0) };
    /// <summary>찾기 칸 — 한 글자마다 표를 새로 그리지 않도록(품목이 많을 때 타자가 버벅임) 잠깐 기다립니다.</summary>
    readonly System.Windows.Forms.Timer _findTimer = new() { Interval = 250 };
    /// <summary>
    /// Sale statistics keyed by product id. When the query throws SqliteException, LoadAll swaps in
    /// empty maps, so lookups use GetValueOrDefault or TryGetValue and treat a missing entry as a
    /// blank cell.
    /// </summary>
    Dictionary<long, ProductSaleStat> _sale = new();
    /// <summary>
    /// Last purchase date per product id, read in LoadAll for the last 365 days.
    /// </summary>
    Dictionary<long, DateTime> _buy = new();
    /// <summary>화면에서만 정렬합니다 — 손님에게 보이는 순서(순서 칸)는 그대로.</summary>
    string _sortCol = "";
    /// <summary>
    /// Direction for _sortCol; it only matters while _sortCol is non-empty.
    /// </summary>
    bool _sortDesc;
    /// <summary>
    /// Each row's Tag holds the product id as a long, and every handler maps rows back to products
    /// through it.
    /// </summary>
    readonly DataGridView _grid = UiHelpers.Grid("DoorQr.items");
    readonly Label _status = new() { Dock = DockStyle.Fill, ForeColor = UiTheme.TextSecondary, TextAlign = ContentAlignment.MiddleLeft };
    readonly PictureBox _qr = new() { Width = 150, Height = 150, BackColor = Color.White, Margin = new(0, 4, 12, 0) };
    readonly Label _link = new() { AutoSize = true, MaximumSize = new(360, 0), ForeColor = UiTheme.TextSecondary };
    /// <summary>
    /// Active products in the stored customer order. Index plus one is the number in the 순서 column,
    /// and Move and SortByName rearrange this list before saving it.
    /// </summary>
    List<Product> _products = new();
    /// <summary>
    /// Ids shown to customers (door.items). Grid edits keep every _hot id inside this set: turning
    /// a special on adds the id here, and hiding removes it from both sets.
    /// </summary>
    HashSet<long> _picked = new();
    HashSet<long> _hot = new();
    /// <summary>
    /// True while code itself sets controls or grid cells. OnCheck and the view and on/off handlers
    /// check it so those changes are not saved back and do not start another Fill.
    /// </summary>
    bool _loading;

    /// <summary>자동 시험이 질문 대화에서 멈추지 않고 넘어가게 합니다.</summary>
    internal static bool QuietForTest;

    internal DataGridView GridForTest => _grid;

    /// <summary>
    /// Builds a four-row layout of info row, QR row, grid area and a fixed 26 px status row. It
    /// wires every event and ends with LoadAll, so the database settings must be readable at
    /// construction.
    /// </summary>
    public DoorQrPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new(6);

        // 매장 정보 줄 + 매장 QR 줄 + 품목 표 + 동기화 줄
        var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 26)); // 동기화 줄 — 자리를 항상 잡아 표가 그때마다 출렁이지 않게
        Controls.Add(t);

        // 1줄 — 매장 정보
        var info = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true,
            Margin = new(0, 0, 0, 4) };
        info.Controls.Add(UiHelpers.ToolbarTitle("매장 QR",
            "매장 QR 하나로 손님 폰은 주문서(수량만, 특가만 가격), 매장 폰은 매출 명세표를 씁니다.\n" +
            "매장 폰에서 확정한 명세표는 1분 안에 매출 전표로 들어옵니다(거래처 이름이 같으면 그 거래처, 아니면 '현금 손님')."));
        var save = UiHelpers.ToolbarPrimaryButton("저장·지금 동기화");
        save.Click += async (_, _) => await SaveAndSyncAsync();
        // Puts a small caption from L and its input box in one non-wrapping panel, so a pair never
        // splits across lines when the info row wraps.
        FlowLayoutPanel Pair(string label, Control box)
        {
            box.Margin = new(0, 2, 4, 2);
            return new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty,
                Controls = { L(label), box },
            };
        }
        // Compact screens shrink the phone and notice boxes, the QR picture and the search box,
        // and move three bulk buttons into a more-menu.
        var compact = ScreenMode.IsCompact;
        if (compact) { _tel.Width = 200; _say.Width = 300; }
        _on.Margin = new(0, 4, 10, 0);
        _auction.Margin = new(0, 2, 6, 2);
        new HelpTip().SetToolTip(_tel, "광고판과 손님 화면에 보이는 전화번호");
        info.Controls.AddRange(new Control[] { _on, Pair("업종", _kind), Pair("전화", _tel), Pair("안내", _say),
            Pair("기본 경매처", _auction), save });
        t.Controls.Add(info, 0, 0);

        // 2줄 — 매장 QR — 광고판 링크·QR과 두 폰 등록 QR을 한 칸에.
        var phones = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true,
            Margin = new(0, 0, 0, 4) };
        var copy = UiHelpers.ToolbarButton("매장 QR 주소 복사");
        // Link is read from settings on each click, so copying does nothing until a sync has
        // stored door.link.
        copy.Click += (_, _) => { if (Link.Length > 0) UiHelpers.CopyText(copy, Link); };
        var qrAdmin = UiHelpers.ToolbarButton("📱 관리자 폰 연결 QR");
        // Passes the stored staff key; ShowPhoneQr draws nothing and asks for a sync while that
        // key is empty.
        qrAdmin.Click += (_, _) => ShowPhoneQr("관리자 폰", _db.GetSetting("door.staff"),
            "명세표 쓰기·고객 주문 확정·오늘 시세(판매가) 수정");
        var qrPhone = UiHelpers.ToolbarButton("📱 직원 폰 연결 QR");
        qrPhone.Click += (_, _) => ShowPhoneQr("직원 폰", _db.GetSetting("door.clerk"),
            "명세표 쓰기·고객 주문 확정(시세는 못 고침)");
        // Each item renews one role only: the first passes clerk=true and the second staff=true,
        // through RenewAsync to SyncAsync.
        var renewQr = UiHelpers.ToolbarMoreButton("more.doorqr", new[]
        {
            new MoreItem("직원 폰 연결 새로 만들기(예전 직원 폰 끊김)", () => RenewAsync(false, true)),
            new MoreItem("관리자 폰 연결 새로 만들기(예전 관리자 폰 끊김)", () => RenewAsync(true, false)),
        });
        var linkCol = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        linkCol.Controls.Add(new Label { Text = "광고판 QR", AutoSize = true, Font = UiHelpers.HeaderFont,
            Margin = new(0, 2, 0, 2) });
        linkCol.Controls.Add(_link);
        var linkRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new(560, 0) };
        var open = UiHelpers.ToolbarButton("👀 손님 화면 열어 보기");
        open.Click += (_, _) => OpenGuest();
        var assign = UiHelpers.ToolbarButton("📱 직원 등록·앱 권한");
        // After the grants dialog closes, LoadAll rereads every setting and list, because the
        // dialog works on the same database.
        assign.Click += (_, _) => { using var f = new AppGrantsForm(_db, _ => { }, 0); f.ShowDialog(FindForm()); LoadAll(); };
        linkRow.Controls.AddRange(new Control[] { open, copy, assign, qrAdmin, qrPhone, renewQr });
        linkCol.Controls.Add(linkRow);
        // ShowLink draws the QR at 150 px; Zoom scales it down to 96 or 124 px here.
        _qr.Size = compact ? new(96, 96) : new(124, 124);
        _qr.SizeMode = PictureBoxSizeMode.Zoom;
        if (compact) { _link.MaximumSize = new(900, 0); linkRow.MaximumSize = new(1200, 0);
            linkCol.Controls[0].Margin = new(0, 0, 0, 2); }
        phones.Controls.AddRange(new Control[] { _qr, linkCol });
        t.Controls.Add(phones, 0, 1);

        // 3줄 — 손님에게 보일 품목
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var bar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        var up = UiHelpers.ToolbarButton("▲ 위로");
        up.Click += (_, _) => Move(-1);
        var down = UiHelpers.ToolbarButton("▼ 아래로");
        down.Click += (_, _) => Move(1);
        var abc = UiHelpers.ToolbarButton("가나다순");
        abc.Click += (_, _) => SortByName();
        var allOn = UiHelpers.ToolbarButton("모두 노출");
        allOn.Click += (_, _) => SetAll(true);
        var allOff = UiHelpers.ToolbarButton("모두 숨김");
        allOff.Click += (_, _) => SetAll(false);
        new HelpTip().SetToolTip(up, "선택한 품목을 한 칸 위로 (Alt+↑). 손님 화면도 이 순서입니다.");
        new HelpTip().SetToolTip(down, "선택한 품목을 한 칸 아래로 (Alt+↓).");
        new HelpTip().SetToolTip(allOn, "지금 표에 보이는 품목(찾기로 줄였으면 그것만)을 모두 손님 화면에 노출합니다.");
        new HelpTip().SetToolTip(allOff, "지금 표에 보이는 품목을 모두 손님 화면에서 숨깁니다(특가도 함께).");
        var showRows = UiHelpers.ToolbarButton("선택 행 노출");
        showRows.Click += (_, _) => SetSelected(true);
        var hideRows = UiHelpers.ToolbarButton("선택 행 숨김");
        hideRows.Click += (_, _) => SetSelected(false);
        new HelpTip().SetToolTip(showRows, "Ctrl·Shift를 누른 채 행을 여러 개 선택한 뒤 누르면 그 줄들만 노출합니다(스페이스바도 됩니다).");
        new HelpTip().SetToolTip(hideRows, "선택한 줄들만 손님 화면에서 숨깁니다(특가도 함께).");
        _view.Items.AddRange(Views);
        _view.SelectedIndex = 0;
        _view.Margin = new(6, 2, 0, 2);
        _find.Margin = new(0, 2, 0, 2);
        _onlyPicked.Margin = new(8, 4, 4, 0);
        new HelpTip().SetToolTip(_view, "최근에 팔거나 사들인 품목만 보기. 칸 머리(최근 판매·판매 횟수 등)를 누르면 그 순서로 정렬됩니다.");
        // 위 영역(매장 정보·매장 QR)을 접어 아래 품목 표를 넓게 봅니다.
        var fold = UiHelpers.ToolbarButton("▲ 위 영역 접기");
        // Only hides or shows the two upper rows and swaps the caption; saving is done by the
        // click handler.
        void ApplyFold(bool folded)
        {
            info.Visible = !folded;
            phones.Visible = !folded;
            fold.Text = folded ? "▼ 위 영역 펼치기" : "▲ 위 영역 접기";
        }
        fold.Click += (_, _) =>
        {
            // The new folded state is the reverse of what is shown: a visible info row means this
            // click folds. It is saved as "1" or "0" under FoldKey and read back below at
            // start-up.
            var folded = info.Visible;
            ApplyFold(folded);
            _db.SaveSetting(FoldKey, folded ? "1" : "0");
        };
        new HelpTip().SetToolTip(fold, "매장 정보·매장 QR 칸을 접어 아래 품목 표를 넓게 봅니다. 다시 누르면 펼칩니다.");
        // Any value other than "1", including no setting at all, starts unfolded.
        ApplyFold(_db.GetSetting(FoldKey, "") == "1");
        if (compact)
        {
            _find.Width = 160;
            var moreBulk = UiHelpers.ToolbarMoreButton("more.doorqr.bulk",
                ("가나다순", SortByName),
                ("모두 노출", () => SetAll(true)),
                ("모두 숨김", () => SetAll(false)));
            // 간단 화면에서는 줄에 올리지 않는 버튼이라 화면과 함께 치웁니다.
            Disposed += (_, _) => { abc.Dispose(); allOn.Dispose(); allOff.Dispose(); };
            bar.Controls.AddRange(new Control[] { new Label { Text = "손님에게 보일 품목", AutoSize = true,
                Font = UiHelpers.HeaderFont, Margin = new(0, 5, 10, 0) }, fold, _find, _view, _onlyPicked,
                up, down, showRows, hideRows, moreBulk });
        }
        else bar.Controls.AddRange(new Control[] { new Label { Text = "손님에게 보일 품목", AutoSize = true,
            Font = UiHelpers.HeaderFont, Margin = new(0, 5, 10, 0) }, fold, _find, _view, _onlyPicked, up, down, abc,
            allOn, allOff, showRows, hideRows });
        body.Controls.Add(bar, 0, 0);

        // Only Show and Hot can be edited; every text column below is ReadOnly.
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // This column order must match the argument order of CreateCells in Fill, which fills
        // cells by position.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "No", HeaderText = "순서", Width = 50, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Show", HeaderText = "노출", Width = 60 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Hot", HeaderText = "특가(가격 보임)", Width = 110 });
        foreach (var (n, h, w) in new[] { ("Name", "품목명", 200), ("Spec", "규격", 90), ("Unit", "단위", 60),
                     ("Price", "기본 매출단가", 110) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, ReadOnly = true });
        foreach (var (n, h, w) in new[] { ("LastBuy", "최근 매입", 82), ("LastSale", "최근 판매", 82),
                     ("Freq", "판매 횟수(3달)", 104), ("Qty", "1년 판매량", 92), ("Amt", "1년 판매액", 110) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w, ReadOnly = true });
        foreach (var n in new[] { "Price", "Freq", "Qty", "Amt" })
            _grid.Columns[n].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        foreach (var n in new[] { "LastBuy", "LastSale" })
            _grid.Columns[n].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // Programmatic mode stops the grid from sorting rows itself. Header clicks go to SortBy,
        // which re-fills and sets the glyphs.
        foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.Programmatic;
        _grid.MultiSelect = true;
        _grid.ColumnHeaderMouseClick += (_, e) => SortBy(_grid.Columns[e.ColumnIndex].Name);
        GridLayoutKit.Apply(_grid, "DoorQrItems", new[] { "No", "Show", "Hot", "Name" });
        // Commits a checkbox click at once, so CellValueChanged, and through it OnCheck, fires on
        // the click instead of when the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) => OnCheck(e.RowIndex, e.ColumnIndex);
        _grid.KeyDown += (_, e) =>
        {
            // Alt+Up/Down do the same as the move buttons; Handled stops the grid from also moving
            // the selection.
            if (e.Alt && e.KeyCode is Keys.Up or Keys.Down) { Move(e.KeyCode == Keys.Up ? -1 : 1); e.Handled = true; }
            // 선택한 줄이 여럿이면 스페이스바로 노출을 한꺼번에 바꿉니다(하나라도 숨김이면 모두 노출).
            else if (e.KeyCode == Keys.Space && !e.Control && !e.Alt && _grid.SelectedRows.Count > 1)
            {
                // Passes true if any selected row is hidden. A mixed selection therefore becomes
                // all shown, and only a fully shown selection becomes all hidden.
                SetSelected(_grid.SelectedRows.Cast<DataGridViewRow>().Any(
                    r => r.Cells["Show"].Value is not true));
                e.Handled = true;
                // SuppressKeyPress stops the space from also toggling the checkbox in the current
                // cell.
                e.SuppressKeyPress = true;
            }
        };
        body.Controls.Add(_grid, 0, 1);
        t.Controls.Add(body, 0, 2);
        t.Controls.Add(_status, 0, 3); // 동기화 상태 줄

        // Each keystroke restarts the 250 ms timer, so Fill runs once typing pauses. The Tick
        // stops the timer first, so it fires only once.
        _find.TextChanged += (_, _) => { _findTimer.Stop(); _findTimer.Start(); };
        _findTimer.Tick += (_, _) => { _findTimer.Stop(); Fill(); };
        Disposed += (_, _) => _findTimer.Dispose();
        // This handler does not check _loading, so when LoadAll changes this box, a Fill also runs
        // before LoadAll's own final Fill.
        _onlyPicked.CheckedChanged += (_, _) => Fill();
        _view.SelectedIndexChanged += (_, _) => { if (!_loading) Fill(); };
        _on.CheckedChanged += (_, _) =>
        {
            // Saves "1" or an empty string right away, unless LoadAll is setting the box. The
            // status line refreshes either way.
            if (!_loading) _db.SaveSetting("door.on", _on.Checked ? "1" : "");
            ShowStatus();
        };
        LoadAll();
    }

    /// <summary>표를 넓게 볼 때 위 영역을 접은 상태를 저장하는 키.</summary>
    internal const string FoldKey = "doorqr.fold_top";

    /// <summary>
    /// Read from settings on every use, so it follows the latest sync without caching; it stays
    /// empty until a sync stores it.
    /// </summary>
    string Link => _db.GetSetting("door.link");

    /// <summary>
    /// Rereads every setting, list and statistic this screen uses under _loading, then redraws the
    /// grid, the link and QR, and the status line.
    /// </summary>
    void LoadAll()
    {
        _loading = true;
        try
        {
            _on.Checked = DoorQrLink.Enabled(_db);
            _kind.Text = _db.GetSetting("door.kind");
            _tel.Text = _db.GetSetting("door.tel");
            _say.Text = _db.GetSetting("door.say");
            _auction.Items.Clear();
            // Offers active suppliers whose names are not blank, trimmed and deduplicated. Text is
            // restored separately, so a stored name missing from the list still shows.
            _auction.Items.AddRange(_db.GetPartners(PartnerKind.Supplier).Where(p => p.IsActive && p.Name.Trim().Length > 0)
                .Select(p => (object)p.Name.Trim()).Distinct().ToArray());
            _auction.Text = _db.GetSetting("door.auction_supplier");
            // DoorQrLink.Ordered decides the order of the active products, and _products keeps
            // that order.
            _products = DoorQrLink.Ordered(_db, _db.GetProducts().Where(p => p.IsActive));
            _picked = DoorQrLink.Ids(_db, "door.items");
            _hot = DoorQrLink.Ids(_db, "door.hot");
            // The picked-only filter starts on whenever anything is already picked.
            _onlyPicked.Checked = _picked.Count > 0;
            try
            {
                _sale = _db.GetProductSaleStats();
                _buy = _db.GetProductLastDates(TransactionKind.Purchase, false, false, 365);
            }
            catch (SqliteException) // 통계를 읽지 못하면 표시만 비웁니다.
            {
                _sale = new();
                _buy = new();
            }
        }
        finally { _loading = false; }
        Fill();
        ShowLink();
        ShowStatus();
    }

    /// <summary>
    /// Rebuilds all grid rows from _products. It filters by the picked-only box, the view combo and
    /// the search text, applies any view-only sort, caps the rows at 3000 and resets the header
    /// glyphs.
    /// </summary>
    void Fill()
    {
        // Stops a pending search timer, so a Fill started elsewhere is not followed by a second
        // one.
        _findTimer.Stop();
        // Spaces are removed from the query and from Name+Spec. "사과10kg" therefore matches a
        // product named "사과" with spec "10 kg".
        var q = _find.Text.Replace(" ", "", StringComparison.Ordinal);
        var today = DateTime.Today;
        var view = _view.SelectedIndex;
        // Dates in the current year print as MM-dd, such as 03-05; older dates print as yy-MM-dd,
        // which keeps the narrow date columns short.
        string When(DateTime d) => d.Year != today.Year
            ? d.ToString("yy-MM-dd", CultureInfo.InvariantCulture)
            : d.ToString("MM-dd", CultureInfo.InvariantCulture);
        var orderOf = new Dictionary<long, int>(_products.Count); // No 칸 — 저장된 순서 번호(정렬해도 그대로)
        // Numbers come from the position in _products, so the third stored product shows 3 even
        // when a sort puts it first.
        for (var i = 0; i < _products.Count; i++) orderOf[_products[i].Id] = i + 1;
        var shown = _products.Where(p =>
        {
            if (_onlyPicked.Checked && !_picked.Contains(p.Id)) return false;
            if (!ViewMatches(p, view, today)) return false;
            return q.Length == 0 || (p.Name + p.Spec).Replace(" ", "", StringComparison.Ordinal)
                .Contains(q, StringComparison.CurrentCultureIgnoreCase);
        });
        // At most 3000 rows are shown. Later matches stay out of the grid, so SetAll and other
        // actions on visible rows skip them too.
        var list = Sorted(shown, orderOf).Take(3000).ToList();
        // _loading covers row creation, so checkbox values in the new rows don't reach OnCheck.
        _loading = true;
        _grid.SuspendLayout();
        try
        {
            _grid.Rows.Clear();
            var rows = new List<DataGridViewRow>(list.Count);
            foreach (var p in list)
            {
                // Null when a product has no statistics entry; those cells stay empty, and zero
                // counts or amounts print empty as well.
                var st = _sale.GetValueOrDefault(p.Id);
                var row = new DataGridViewRow();
                row.CreateCells(_grid, orderOf[p.Id], _picked.Contains(p.Id), _hot.Contains(p.Id), p.Name, p.Spec, p.Unit,
                    p.DefaultSalePrice > 0 ? p.DefaultSalePrice.ToString("#,0", CultureInfo.InvariantCulture) : "",
                    _buy.TryGetValue(p.Id, out var bd) ? When(bd) : "",
                    st is null ? "" : When(st.LastSale), st is null || st.Freq90 == 0 ? "" : st.Freq90.ToString("#,0", CultureInfo.InvariantCulture),
                    st is null || st.Qty365 == 0 ? "" : st.Qty365.ToString("#,0.##", CultureInfo.InvariantCulture),
                    st is null || st.Amount365 == 0 ? "" : st.Amount365.ToString("#,0", CultureInfo.InvariantCulture));
                row.Tag = p.Id;
                rows.Add(row);
            }
            // All rows are added in one AddRange while layout is suspended, instead of one by one.
            _grid.Rows.AddRange(rows.ToArray());
            // Only the sorted column gets an arrow; with no sort every header shows none.
            foreach (DataGridViewColumn c in _grid.Columns)
                c.HeaderCell.SortGlyphDirection = c.Name == _sortCol
                    ? (_sortDesc ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
        }
        finally { _grid.ResumeLayout(); _loading = false; }
    }

    /// <summary>보기 콤보 — 최근에 팔거나 사들인 품목만 고릅니다.</summary>
    bool ViewMatches(Product p, int view, DateTime today)
    {
        // Missing sale stats fail views 1 and 2 and pass view 4; a missing purchase date fails
        // view 3.
        var st = _sale.GetValueOrDefault(p.Id);
        return view switch
        {
            1 => st is not null && st.LastSale >= today.AddDays(-30),
            2 => st is not null && st.LastSale >= today.AddDays(-90),
            3 => _buy.TryGetValue(p.Id, out var b) && b >= today.AddDays(-30),
            4 => st is null,
            _ => true,
        };
    }

    /// <summary>글씨는 현재 문화권 순서로, 나머지는 값 그대로 비교합니다.</summary>
    static readonly Comparer<IComparable> SortKeyComparer = Comparer<IComparable>.Create((a, b) =>
        a is string x && b is string y ? string.Compare(x, y, StringComparison.CurrentCulture) : a.CompareTo(b));

    /// <summary>칸 머리를 누르면 보기만 정렬합니다 — 글씨 칸은 오름차순, 나머지는 내림차순부터. 같은 칸을 다시 누르면 뒤집습니다.</summary>
    internal void SortBy(string col)
    {
        // Clicking No, or passing an empty name, clears the sort. The same column flips direction.
        // A new column starts ascending for text and descending otherwise, so clicking Amt shows
        // the largest sales first and a second click shows the smallest first.
        if (col is "" or "No") _sortCol = "";
        else if (col == _sortCol) _sortDesc = !_sortDesc;
        else
        {
            _sortCol = col;
            _sortDesc = col is not ("Name" or "Spec" or "Unit");
        }
        Fill();
        // Adds the view-only warning to the status line only while a sort is active.
        ShowStatus(_sortCol.Length > 0 ? "보기만 정렬했습니다(손님 화면 순서는 그대로 · [순서] 칸 머리를 누르면 원래 순서). " : "");
    }

    /// <summary>정렬 칸의 실제 값 — 글씨는 글씨로, 숫자는 숫자로, 체크는 체크로. 같으면 저장 순서대로.</summary>
    IEnumerable<Product> Sorted(IEnumerable<Product> list, Dictionary<long, int> rank)
    {
        // With no sort, the input is returned as is, and it is already in stored order.
        if (_sortCol.Length == 0) return list;
        // Returns the raw value, so numbers and dates compare as values and not as formatted cell
        // text. A missing stat becomes 0 or DateTime.MinValue, which puts such products last in a
        // descending sort.
        IComparable Key(Product p)
        {
            var st = _sale.GetValueOrDefault(p.Id);
            return _sortCol switch
            {
                "Show" => _picked.Contains(p.Id) ? 1 : 0,
                "Hot" => _hot.Contains(p.Id) ? 1 : 0,
                "Name" => p.Name,
                "Spec" => p.Spec,
                "Unit" => p.Unit,
                "Price" => p.DefaultSalePrice,
                "LastBuy" => _buy.TryGetValue(p.Id, out var d) ? d : DateTime.MinValue,
                "LastSale" => st?.LastSale ?? DateTime.MinValue,
                "Freq" => st?.Freq90 ?? 0,
                "Qty" => st?.Qty365 ?? 0,
                "Amt" => st?.Amount365 ?? 0,
                _ => rank[p.Id], // No
            };
        }
        // Ties fall back to the stored rank, so equal values keep the customer order.
        return _sortDesc
            ? list.OrderByDescending(Key, SortKeyComparer).ThenBy(p => rank[p.Id])
            : list.OrderBy(Key, SortKeyComparer).ThenBy(p => rank[p.Id]);
    }

    /// <summary>선택한 줄들(없으면 현재 줄)을 한꺼번에 노출하거나 숨깁니다.</summary>
    internal void SetSelected(bool on)
    {
        // Ids come from row Tags. With no full row selected, the current row is used instead, and
        // with neither the call does nothing.
        var ids = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<long>().ToList();
        if (ids.Count == 0 && CurrentId is { } cur) ids.Add(cur);
        if (ids.Count == 0) return;
        // Rereads both sets from settings before changing them, so the save below starts from what
        // is stored.
        _picked = DoorQrLink.Ids(_db, "door.items");
        _hot = DoorQrLink.Ids(_db, "door.hot");
        foreach (var id in ids)
        {
            // Hiding also drops the special, so a hidden item can never stay a special.
            if (on) _picked.Add(id);
            else { _picked.Remove(id); _hot.Remove(id); }
        }
        DoorQrLink.SaveIds(_db, "door.items", _picked);
        DoorQrLink.SaveIds(_db, "door.hot", _hot);
        // Sets door.layout_dirty to "1", as Show changes and order changes do elsewhere in this
        // class.
        _db.SaveSetting("door.layout_dirty", "1");
        // Only the affected cells are set, under _loading, so OnCheck doesn't run once per row.
        _loading = true;
        try
        {
            // 표는 다시 그리지 않고 해당 줄의 체크칸만 맞춥니다 — 품목이 많을 때도 바로 바뀌게
            foreach (DataGridViewRow row in _grid.Rows)
                if (row.Tag is long id && ids.Contains(id))
                {
                    row.Cells["Show"].Value = _picked.Contains(id);
                    row.Cells["Hot"].Value = _hot.Contains(id);
                }
        }
        finally { _loading = false; }
        ShowStatus($"{ids.Count}개를 {(on ? "노출" : "숨김")}으로 바꿨습니다. ");
    }

    /// <summary>
    /// Handles one Show or Hot edit. Header row −1, programmatic changes and rows without an id are
    /// ignored, and any other column returns before anything is saved.
    /// </summary>
    void OnCheck(int row, int col)
    {
        if (_loading || row < 0 || _grid.Rows[row].Tag is not long id) return;
        _picked = DoorQrLink.Ids(_db, "door.items");
        _hot = DoorQrLink.Ids(_db, "door.hot");
        var col2 = _grid.Columns[col].Name;
        // "is true" treats a null cell value as unchecked.
        var on = _grid.Rows[row].Cells[col].Value is true;
        if (col2 == "Show")
        {
            // Unchecking Show also clears Hot. Only Show edits set door.layout_dirty; Hot-only
            // edits just save the two sets.
            if (on) _picked.Add(id); else { _picked.Remove(id); _hot.Remove(id); }
            _db.SaveSetting("door.layout_dirty", "1");
        }
        else if (col2 == "Hot")
        {
            // Checking Hot also shows the item; unchecking Hot leaves it shown.
            if (on) { _hot.Add(id); _picked.Add(id); } else _hot.Remove(id);
        }
        else return;
        DoorQrLink.SaveIds(_db, "door.items", _picked);
        DoorQrLink.SaveIds(_db, "door.hot", _hot);
        _loading = true;
        try // 특가를 켜면 품목도 같이 켭니다(표도 맞춤)
        {
            // Both cells are written back, because the rules above may have changed the other
            // column of this row.
            _grid.Rows[row].Cells["Show"].Value = _picked.Contains(id);
            _grid.Rows[row].Cells["Hot"].Value = _hot.Contains(id);
        }
        finally { _loading = false; }
        ShowStatus();
    }

    /// <summary>
    /// Null when the grid has no current row.
    /// </summary>
    long? CurrentId => _grid.CurrentRow?.Tag as long?;

    /// <summary>
    /// Moves the current product one visible row up (-1) or down (+1) in the stored order. It
    /// refuses while a view sort is active, because visible neighbours would not then be stored
    /// neighbours.
    /// </summary>
    internal void Move(int dir)
    {
        if (CurrentId is not { } id) return;
        if (_sortCol.Length > 0)
        {
            ShowStatus("정렬해서 보는 중에는 순서를 못 바꿉니다 — [순서] 칸 머리를 눌러 원래 순서로 돌아온 뒤 옮겨 주세요. ");
            return;
        }
        // The neighbour comes from the visible rows, so with a filter it can be far away in
        // _products, and only the two products are swapped. For example, if stored positions 2 and
        // 7 are adjacent on screen, moving down swaps 2 and 7 and leaves 3–6 where they were.
        var shown = _grid.Rows.Cast<DataGridViewRow>().Select(r => (long)r.Tag!).ToList();
        var i = shown.IndexOf(id);
        var to = i + dir;
        // Moving the first row up or the last row down does nothing.
        if (i < 0 || to < 0 || to >= shown.Count) return;
        var a = _products.FindIndex(p => p.Id == id);
        var b = _products.FindIndex(p => p.Id == shown[to]);
        (_products[a], _products[b]) = (_products[b], _products[a]);
        SaveOrderAndRefill(id);
    }

    /// <summary>
    /// After a confirmation, which QuietForTest skips, sorts _products by name in the current
    /// culture and clears the stored order.
    /// </summary>
    void SortByName()
    {
        if (!QuietForTest && MessageBox.Show(this, "품목 순서를 가나다순으로 되돌릴까요? 직접 바꾼 순서는 없어집니다.",
                "매장 QR", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _products = _products.OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        _db.SaveSetting("door.order", ""); // 비우면 가나다순으로 돌아갑니다
        // Passing CurrentId keeps the selection on the same product after the refill.
        SaveOrderAndRefill(CurrentId);
    }


    /// <summary>
    /// Marks the layout dirty and saves the order of _products when a custom order already exists
    /// or a product to keep is given. It then refills and puts the current cell on that product's
    /// Name cell, so the selection follows the moved row.
    /// </summary>
    void SaveOrderAndRefill(long? keep)
    {
        _db.SaveSetting("door.layout_dirty", "1");
        if (_db.GetSetting("door.order").Length > 0 || keep is not null)
            DoorQrLink.SaveOrder(_db, _products.Select(p => p.Id));
        Fill();
        foreach (DataGridViewRow row in _grid.Rows)
            if (row.Tag is long id && id == keep) { _grid.CurrentCell = row.Cells["Name"]; break; }
        ShowStatus("순서를 바꿨습니다(1분 안에 손님 화면에도). ");
    }

    /// <summary>
    /// Acts on every row in the grid now, so the search, view and picked-only filters limit what
    /// changes. Unlike SetSelected and OnCheck, it works on the in-memory sets without rereading
    /// settings.
    /// </summary>
    internal void SetAll(bool on)
    {
        foreach (DataGridViewRow row in _grid.Rows)
            if (row.Tag is long id)
            {
                if (on) _picked.Add(id);
                else { _picked.Remove(id); _hot.Remove(id); }
            }
        DoorQrLink.SaveIds(_db, "door.items", _picked);
        DoorQrLink.SaveIds(_db, "door.hot", _hot);
        _db.SaveSetting("door.layout_dirty", "1");
        // Unchecking fires CheckedChanged, which calls Fill, so this branch needs no separate
        // Fill.
        if (!on && _onlyPicked.Checked) _onlyPicked.Checked = false; // 없앤 품목을 계속 보고 있으면 보기가 텅 비어 버립니다
        else Fill();
        ShowStatus();
    }

    void OpenGuest()
    {
        // Before the first sync there is no link, so the user is asked to sync.
        if (Link.Length == 0)
        {
            MessageBox.Show(this, "먼저 [저장·지금 맞추기]를 눌러 서버와 맞춰 주세요.", "매장 QR");
            return;
        }
        // UseShellExecute lets the system open the URL in the default browser; the two caught
        // exception types cover a failed launch.
        try { Process.Start(new ProcessStartInfo(Link) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(this, "브라우저를 열지 못했습니다. [매장 QR 주소 복사]로 주소를 복사해 열어 주세요.", "매장 QR");
        }
    }

    /// <summary>자동 시험 전용 — 노출·특가를 고른 것처럼 저장합니다.</summary>
    internal void PickForTest(long id, bool show, bool hot)
    {
        // Test helper: changes and saves both sets without touching grid cells or
        // door.layout_dirty.
        if (show) _picked.Add(id); else _picked.Remove(id);
        if (hot) _hot.Add(id); else _hot.Remove(id);
        DoorQrLink.SaveIds(_db, "door.items", _picked);
        DoorQrLink.SaveIds(_db, "door.hot", _hot);
    }

    /// <summary>
    /// Saves the five header fields, trimmed. door.on is stored as "1" or empty, the same way the
    /// checkbox handler stores it.
    /// </summary>
    void SaveInfo()
    {
        _db.SaveSetting("door.on", _on.Checked ? "1" : "");
        _db.SaveSetting("door.kind", _kind.Text.Trim());
        _db.SaveSetting("door.tel", _tel.Text.Trim());
        _db.SaveSetting("door.say", _say.Text.Trim());
        _db.SaveSetting("door.auction_supplier", _auction.Text.Trim());
    }

    async Task SaveAndSyncAsync()
    {
        // The header is saved first, so edits are kept even when QR is off or the empty-list
        // prompt is declined.
        SaveInfo();
        if (!_on.Checked)
        {
            _status.Text = "저장했습니다. [매장 QR 켜기]를 체크해야 손님 화면이 열립니다.";
            return;
        }
        // The prompt appears only when nothing is picked, and QuietForTest skips it and goes on.
        if (_picked.Count == 0 && !QuietForTest && MessageBox.Show(this,
            "손님에게 보일 품목을 아직 고르지 않았습니다. 이대로 올리면 손님 화면은 '곧 열립니다'로 남습니다. 계속할까요?",
            "매장 QR", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        await SyncAsync();
    }

    async Task RenewAsync(bool staff, bool clerk)
    {
        // Asks with a warning icon because renewal cuts off phones linked through the old QR, then
        // syncs with the renew flag for that role only.
        if (!QuietForTest && MessageBox.Show(this, (staff ? "관리자" : "직원") + " 폰 연결을 새로 만들면 예전에 연결한 폰은 더 이상 매장 화면을 못 엽니다. 새 QR로 다시 연결해야 합니다. 계속할까요?",
                "매장 QR", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        await SyncAsync(staff, clerk);
    }

    /// <summary>
    /// Runs one sync, which can also import confirmed phone slips; n is how many were imported. The
    /// listed exception types end up as a message in the status line, and any other exception
    /// propagates.
    /// </summary>
    async Task SyncAsync(bool staff = false, bool clerk = false)
    {
        _status.Text = "서버와 동기화 중…";
        try
        {
            var n = await DoorQrLink.SyncOnceAsync(_db, staff, clerk);
            // LoadAll already redraws the link and status; the calls below repeat that so the
            // final status line starts with the sync result.
            LoadAll();
            ShowLink();
            ShowStatus(n > 0 ? $"✔ 폰 명세표 {n}장을 매출 전표로 넣었습니다. " : "✔ 올렸습니다. ");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException or IOException)
        {
            _status.Text = "서버와 동기화하지 못했습니다: " + ex.Message;
        }
    }

    /// <summary>
    /// Shows the stored link and a fresh QR of it, or a hint and no image before the first sync.
    /// </summary>
    void ShowLink()
    {
        var link = Link;
        _link.Text = link.Length > 0 ? link
            : "아직 서버와 맞추지 않았습니다 — [저장·지금 맞추기]를 누르면 이 매장의 QR(설치 전에 만든 것과 같음)이 나옵니다.";
        // The old bitmap is disposed only after the PictureBox has switched to the new one, so it
        // never paints a disposed image.
        var old = _qr.Image;
        _qr.Image = link.Length > 0 ? QrBitmap(link, 150) : null;
        old?.Dispose();
    }

    /// <summary>
    /// Builds the status line: an optional head message, on/off, counts of shown and special items
    /// from the in-memory sets, today's field summary when present, and the last sync time from
    /// door.at.
    /// </summary>
    void ShowStatus(string head = "")
    {
        var last = _db.GetSetting("door.at");
        var field = "";
        // 서버에서 받은 오늘 현장 요약이 있으면 상태 줄에 붙입니다(없어도 정상). 미지정 즉판은 따로 표시합니다.
        var sum = _db.GetSetting("door.today_summary");
        if (sum.Length > 0)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(sum);
                var r = doc.RootElement;
                // Missing properties count as zero, and the summary is added only when there is at
                // least one bid or slip. For example, bid_count 2, bid_total 150000, slip_count 3
                // and unassigned_count 1 give "경매낙찰 2건(150,000원), 판매 3건 (⚠미지정 즉판 1건)".
                var bid = r.TryGetProperty("bid_count", out var bidCount) ? bidCount.GetInt32() : 0;
                var bidTotal = r.TryGetProperty("bid_total", out var bidTot) ? bidTot.GetDecimal() : 0m;
                var slip = r.TryGetProperty("slip_count", out var slipCount) ? slipCount.GetInt32() : 0;
                var unassigned = r.TryGetProperty("unassigned_count", out var unassignedCount) ? unassignedCount.GetInt32() : 0;
                if (bid > 0 || slip > 0)
                    field = $" · 오늘 현장: 경매낙찰 {bid}건({bidTotal:#,0}원), 판매 {slip}건" +
                            (unassigned > 0 ? $" (⚠미지정 즉판 {unassigned}건)" : "");
            }
            catch (System.Text.Json.JsonException) { } // 요약은 부가 정보 — 잘못돼도 상태 줄은 그대로 보입니다
        }
        _status.Text = head + (_on.Checked ? "켜짐" : "꺼짐") + $" · 손님에게 보일 품목 {_picked.Count}개(특가 {_hot.Count})"
            + field + (last.Length > 0 ? " · 최근 동기화 " + last : "") + " · 켜 두면 1분마다 자동 동기화됩니다.";
    }

    /// <summary>입력창 앞에 붙는 작은 이름표.</summary>
    static Label L(string t) => new()
    {
        Text = t, AutoSize = true, Margin = new Padding(6, 5, 4, 0), ForeColor = UiTheme.TextSecondary,
    };

    /// <summary>관리자·직원 폰 연결 QR을 창으로 보여 줍니다.</summary>
    void ShowPhoneQr(string who, string key, string can)
    {
        // The key is empty until a sync stores it, so the user is asked to sync first.
        if (key.Length == 0)
        {
            MessageBox.Show(this, "먼저 [저장·지금 맞추기]를 눌러 서버와 맞춰 주세요.", "매장 QR");
            return;
        }
        // DoorQrLink.StaffLink turns the key into the link that the QR encodes and the button
        // copies.
        var link = DoorQrLink.StaffLink(key);
        using var form = new Form
        {
            Text = who + " 연결", StartPosition = FormStartPosition.CenterParent, Size = new(420, 520),
            MinimizeBox = false, MaximizeBox = false, Font = UiHelpers.BaseFont, BackColor = Color.White,
        };
        var note = new Label
        {
            Dock = DockStyle.Top, Height = 70, Padding = new(10),
            Text = who + "으로 이 QR을 한 번 찍으세요. 그 뒤로는 매장 QR을 찍어도 매장 화면(" + can + ")이 열립니다.\r\n" +
                   "이 QR은 매장 사람에게만 보여 주세요.",
        };
        // A 300 px QR, zoomed to fill the space the dialog leaves between the note and the button.
        var stage = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = QrBitmap(link, 300) };
        var copy = UiHelpers.OutlineButton("링크 복사(카톡으로 보내기)");
        copy.Dock = DockStyle.Bottom;
        copy.Click += (_, _) => UiHelpers.CopyText(copy, link);
        // The Fill picture is added first, so the later Top note and Bottom button claim their
        // edges and the picture gets the rest.
        form.Controls.Add(stage);
        form.Controls.Add(note);
        form.Controls.Add(copy);
        // Modal. The using statement disposes the form afterwards, and the QR bitmap is disposed
        // explicitly on the next line.
        form.ShowDialog(FindForm());
        stage.Image?.Dispose();
    }

    /// <summary>
    /// Returns a new square bitmap that the caller owns and must dispose, as ShowLink and
    /// ShowPhoneQr do. It clears to white, then QrRender draws the code over the whole square.
    /// </summary>
    static Bitmap QrBitmap(string text, int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        QrRender.Draw(g, new Rectangle(0, 0, size, size), text);
        return bmp;
    }
}
