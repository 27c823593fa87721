/*
 * Controls a warehouse tablet that sends outgoing, incoming and return records; those records are
 * matched into sales slips for each partner and day. Every network action on the page runs through
 * Guard, which turns known network, JSON and state errors into a message and then reloads the
 * page. The records tab sums one day's events and lists that day's slips, the lists tab chooses
 * which active stores and products go to the tablet, and the stock tab edits per-warehouse counts
 * and uploads only the cells that changed. FreshBoardLink.Changed triggers a reload of the day
 * view, and the subscription is removed when the page is disposed.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 태블릿 창고판 — 창고에 둔 태블릿에서 출고·배달·반품·이동을 적으면 장부가 받아 거래처·날짜마다 매출 전표를 맞춘다.
/// 여기서 태블릿을 켜고(링크·PIN) 끄며, 태블릿에 올릴 거래처·품목 명단과 가격표, 창고와 재고를 정하고,
/// 날짜별 기록 합계와 전표 상태를 보고 전표를 다시 맞춘다.
/// </summary>
internal sealed class FreshBoardPage : UserControl
{
    /// <summary>
    /// When set, Tell writes only the status line and shows no message box.
    /// </summary>
    internal static bool SuppressMessagesForTest;
    private readonly AppDb _db;
    private readonly Label _state = new() { AutoSize = true, Font = new Font("맑은 고딕", 11f, FontStyle.Bold), Margin = new Padding(4, 8, 12, 0) };
    private readonly Button _on = UiHelpers.ToolbarPrimaryButton("태블릿 켜기(새 링크)");
    private readonly Button _pair = UiHelpers.ToolbarButton("연결 글자로 잇기");
    private readonly Button _off = UiHelpers.ToolbarButton("끄기");
    private readonly CheckBox _auto = new() { Text = "전표 저절로 넣기", AutoSize = true, Margin = new Padding(8, 8, 0, 0) };
    private readonly CheckedListBox _partners = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly CheckedListBox _products = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly DateTimePicker _day = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
    private readonly DataGridView _totals = UiHelpers.Grid("FreshBoard.totals");
    private readonly DataGridView _slips = UiHelpers.Grid("FreshBoard.slips");
    private readonly DataGridView _stock = UiHelpers.Grid("FreshBoard.stock");
    private readonly Label _status = new() { AutoSize = true, Margin = new Padding(10, 8, 0, 0), ForeColor = UiTheme.TextSecondary };
    /// <summary>
    /// Kept in the same order as the items in _partners and _products, so a checked index points
    /// straight into these lists.
    /// </summary>
    private List<Partner> _stores = new();
    private List<Product> _items = new();
    /// <summary>
    /// The stock sheet last shown; the save button compares edited cells against it to find what
    /// changed.
    /// </summary>
    private FreshBoardLink.StockSheet? _sheet;

    public FreshBoardPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(10);
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        _on.Click += async (_, _) => await Guard(async () =>
        {
            // A new link and PIN are issued, and the message warns that the previous link stops
            // working.
            var (link, pin) = await FreshBoardLink.SetupAsync(_db);
            Tell($"태블릿에서 이 주소를 열고 PIN을 넣으세요.\n\n{link}\nPIN {pin}\n\n(예전 링크는 이제 못 씁니다)");
        });
        _pair.Click += async (_, _) => await Guard(async () =>
        {
            var code = LabelMainForm.Prompt(FindForm(), "태블릿 잇기", "태블릿 화면에 나온 글자 6개를 넣어 주세요.", "");
            // A cancelled or empty prompt skips pairing, but Guard still reloads afterwards.
            if (code is { Length: > 0 }) await FreshBoardLink.PairAsync(_db, code);
        });
        _off.Click += async (_, _) => await Guard(() => FreshBoardLink.OffAsync(_db));
        // Reload assigns _auto.Checked from storage, which also fires this handler and writes the
        // same value back as "1" or "0".
        _auto.CheckedChanged += (_, _) => _db.SaveSetting(FreshBoardLink.AutoSlipSetting, _auto.Checked ? "1" : "0");
        top.Controls.AddRange(new Control[] { _state, _on, _pair, _off, _auto, _status });

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(new TabPage("기록·전표") { Controls = { BuildRecords() } });
        tabs.TabPages.Add(new TabPage("명단·가격표") { Controls = { BuildMaster() } });
        tabs.TabPages.Add(new TabPage("창고·재고") { Controls = { BuildStock() } });
        Controls.Add(tabs);
        Controls.Add(top);
        // Added last, so the header docks at the very top, above the toolbar.
        Controls.Add(UiHelpers.PageHeader("📦 태블릿 창고판", "창고 태블릿에 적은 출고·배달·반품을 받아 매출 전표로 맞춥니다 | 1분마다 받아 옵니다"));
        FreshBoardLink.Changed += OnChanged;
        // Changed is a static event, so without this removal the disposed page would stay
        // subscribed.
        Disposed += (_, _) => FreshBoardLink.Changed -= OnChanged;
        Reload();
    }

    private void OnChanged()
    {
        // BeginInvoke needs a window handle, so events that arrive before the handle exists or
        // after disposal are dropped.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() => { if (!IsDisposed) LoadDay(); }));
    }

    private async Task Guard(Func<Task> work)
    {
        // Only the listed exception types are turned into a message; Reload runs afterwards
        // whether the work succeeded or one of those errors was caught.
        try { await work(); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Tell(ex.Message);
        }
        if (!IsDisposed) Reload();
    }

    private void Tell(string text)
    {
        // The status line shows only the first line, so multi-line messages such as the link and
        // PIN appear in full only in the message box.
        _status.Text = text.Split('\n')[0];
        if (!SuppressMessagesForTest) MessageBox.Show(FindForm(), text, "태블릿 창고판");
    }

    internal void Reload()
    {
        bool on = FreshBoardLink.Enabled(_db);
        _state.Text = on ? "● 켜짐" : "○ 꺼짐";
        _state.ForeColor = on ? Color.FromArgb(5, 150, 105) : UiTheme.TextMuted;
        _off.Enabled = on;
        _auto.Checked = FreshBoardLink.AutoSlip(_db);
        LoadMaster();
        LoadDay();
    }

    // ───── 기록·전표 ─────

    private Control BuildRecords()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var pull = UiHelpers.SoftButton("지금 받기");
        var rebuild = UiHelpers.OutlineButton("고른 전표 다시 맞추기");
        _day.ValueChanged += (_, _) => LoadDay();
        pull.Click += async (_, _) => await Guard(async () => { var n = await FreshBoardLink.SyncOnceAsync(_db); _status.Text = $"기록 {n}건을 받았습니다."; });
        rebuild.Click += (_, _) =>
        {
            if (_slips.CurrentRow?.Tag is not FreshSlip s) return;
            // Rebuilds the slip for this row's partner key and day, then reports the resulting
            // status and note.
            var r = FreshBoardLink.ForceRebuild(_db, s.Pid, s.Day);
            _status.Text = $"{r.Status} {r.Note}";
            LoadDay();
        };
        bar.Controls.AddRange(new Control[] { new Label { Text = "날짜", AutoSize = true, Margin = new Padding(0, 8, 4, 0) }, _day, pull, rebuild });
        _totals.Dock = DockStyle.Top;
        // Both grids are read-only; only the stock grid is editable.
        _totals.ReadOnly = _slips.ReadOnly = true;
        _totals.Height = 240;
        foreach (var (name, head, w) in new[] { ("Name", "품목", 220), ("Unit", "단위", 60), ("Export", "나감", 90), ("Import", "들어옴", 90) })
            _totals.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w });
        _slips.Dock = DockStyle.Fill;
        foreach (var (name, head, w) in new[] { ("Pid", "거래처", 200), ("Tx", "전표", 90), ("Status", "상태", 120), ("Note", "설명", 360) })
            _slips.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w });
        panel.Controls.Add(_slips);
        panel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 28, Text = "거래처별 전표", Padding = new Padding(0, 8, 0, 0) });
        panel.Controls.Add(_totals);
        panel.Controls.Add(bar);
        return panel;
    }

    private void LoadDay()
    {
        var day = _day.Value.Date;
        _totals.Rows.Clear();
        // Sums one day's tablet events, leaving out cancelled ones, into per-item outgoing and
        // incoming totals.
        foreach (var t in FreshBoardLink.Totals(_db.GetFreshEvents(day, day).Where(e => !e.Cancelled)))
            _totals.Rows.Add(t.Name, t.Unit, t.Export.ToString("#,0.##", CultureInfo.InvariantCulture), t.Import.ToString("#,0.##", CultureInfo.InvariantCulture));
        // Maps each store's slip key to its name; a slip whose key matches no store shows its raw
        // key instead.
        var names = _db.GetPartners(PartnerKind.Store).ToDictionary(p => FreshBoardLink.PartnerSlipKey(p.Id), p => p.Name);
        _slips.Rows.Clear();
        foreach (var s in _db.GetFreshSlips(day, day))
        {
            // A TxId of 0 or less means no transaction exists yet, so the cell is left blank.
            int r = _slips.Rows.Add(names.GetValueOrDefault(s.Pid) ?? s.Pid, s.TxId > 0 ? s.TxId.ToString(CultureInfo.InvariantCulture) : "", s.Status, s.Note);
            _slips.Rows[r].Tag = s;
        }
    }

    // ───── 명단·가격표 ─────

    private Control BuildMaster()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(6) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        var upload = UiHelpers.PrimaryButton("명단 올리기");
        var prices = UiHelpers.SoftButton("가격표 올리기");
        upload.Click += async (_, _) => await Guard(async () =>
        {
            // Checked indices are turned into records through _stores and _items, which LoadMaster
            // filled in the same order as the list boxes.
            var partners = _partners.CheckedIndices.Cast<int>().Select(i => _stores[i]).ToList();
            var products = _products.CheckedIndices.Cast<int>().Select(i => _items[i]).ToList();
            // The upload replaces the tablet's lists with exactly the checked partners and
            // products.
            await FreshBoardLink.UploadMasterAsync(_db, partners, products, replace: true);
            _status.Text = $"거래처 {partners.Count}곳 · 품목 {products.Count}개를 올렸습니다.";
        });
        // A false return from UploadPricesAsync is shown as prices not uploaded because the board
        // is off.
        prices.Click += async (_, _) => await Guard(async () => _status.Text = await FreshBoardLink.UploadPricesAsync(_db) ? "가격표를 올렸습니다." : "가격표를 올리지 않았습니다(꺼짐).");
        bar.Controls.AddRange(new Control[] { upload, prices, new Label { AutoSize = true, Margin = new Padding(8, 8, 0, 0), ForeColor = UiTheme.TextSecondary,
            Text = $"품목은 {FreshBoardLink.MaxItems}개, 거래처는 {FreshBoardLink.MaxPartners}곳까지 올라갑니다." } });
        panel.Controls.Add(bar, 0, 0);
        panel.SetColumnSpan(bar, 2);
        panel.Controls.Add(LabelMainForm.Card(_partners, "태블릿에 올릴 거래처"), 0, 1);
        panel.Controls.Add(LabelMainForm.Card(_products, "태블릿에 올릴 품목"), 1, 1);
        return panel;
    }

    private void LoadMaster()
    {
        var (onPartners, onProducts) = FreshBoardLink.OnBoard(_db);
        // Only active stores and products are listed, sorted by name in the current culture; the
        // box is checked when the id is already on the board.
        _stores = _db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        _items = _db.GetProducts("").Where(p => p.IsActive).OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        _partners.Items.Clear();
        foreach (var p in _stores) _partners.Items.Add(p.Name, onPartners.Contains(p.Id));
        _products.Items.Clear();
        foreach (var p in _items) _products.Items.Add(FreshBoardLink.ItemName(p), onProducts.Contains(p.Id));
    }

    // ───── 창고·재고 ─────

    private Control BuildStock()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var open = UiHelpers.SoftButton("재고 불러오기");
        var warehouses = UiHelpers.OutlineButton("창고 정하기");
        var save = UiHelpers.PrimaryButton("고친 재고 올리기");
        open.Click += async (_, _) => await Guard(async () => ShowSheet(await FreshBoardLink.StockAsync(_db)));
        warehouses.Click += async (_, _) => await Guard(async () =>
        {
            var now = await FreshBoardLink.WarehousesAsync(_db);
            var text = LabelMainForm.Prompt(FindForm(), "창고 정하기", "창고 이름을 쉼표로 나눠 적어 주세요(예: 냉장, 냉동, 상온).", string.Join(", ", now.Select(w => w.Name)));
            if (text is null) return;
            var names = text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // A name that matches an existing warehouse keeps its Wid, and any other name gets "w"
            // plus its 1-based position. For example, with 냉장 stored as w1, the input "냉장, 냉동"
            // keeps w1 for 냉장 and gives 냉동 w2.
            var save2 = names.Select((n, i) => (now.FirstOrDefault(w => w.Name == n)?.Wid ?? "w" + (i + 1).ToString(CultureInfo.InvariantCulture), n)).ToList();
            await FreshBoardLink.WarehousesAsync(_db, save2);
            ShowSheet(await FreshBoardLink.StockAsync(_db));
        });
        save.Click += async (_, _) => await Guard(async () =>
        {
            if (_sheet is null) return;
            // Commits a cell that is still being edited, so its typed value is counted.
            _stock.EndEdit();
            var counts = new Dictionary<(string Wid, string K), double>();
            foreach (DataGridViewRow r in _stock.Rows)
                for (int c = 0; c < _sheet.Warehouses.Count; c++)
                {
                    // Warehouse columns start after the name and unit columns, hence c + 2; the
                    // row Tag holds the item key set in ShowSheet.
                    var key = (_sheet.Warehouses[c].Wid, (string)r.Tag!);
                    // Only cells that parse and differ from the loaded sheet, or had no entry
                    // there, are sent. If a cell was loaded as 3, typing 3 sends nothing and
                    // typing 5 sends 5; blank cells are skipped.
                    if (double.TryParse(Convert.ToString(r.Cells[c + 2].Value, CultureInfo.CurrentCulture), NumberStyles.Number, CultureInfo.CurrentCulture, out var v)
                        && (!_sheet.Stock.TryGetValue(key, out var old) || old != v)) counts[key] = v;
                }
            // The changed counts are uploaded together with the previous sheet, and the sheet that
            // comes back is shown.
            ShowSheet(await FreshBoardLink.StockAsync(_db, counts, _sheet));
            _status.Text = $"재고 {counts.Count}칸을 올렸습니다.";
        });
        bar.Controls.AddRange(new Control[] { open, warehouses, save });
        _stock.Dock = DockStyle.Fill;
        _stock.ReadOnly = false;
        _stock.AllowUserToAddRows = false;
        panel.Controls.Add(_stock);
        panel.Controls.Add(bar);
        return panel;
    }

    private void ShowSheet(FreshBoardLink.StockSheet sheet)
    {
        _sheet = sheet;
        _stock.Rows.Clear();
        // Columns are rebuilt each time because the set of warehouse columns comes from the sheet.
        _stock.Columns.Clear();
        _stock.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", Width = 220, ReadOnly = true });
        _stock.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "단위", Width = 60, ReadOnly = true });
        foreach (var (wid, name) in sheet.Warehouses)
            _stock.Columns.Add(new DataGridViewTextBoxColumn { Name = "W" + wid, HeaderText = name, Width = 90, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        foreach (var (k, name, unit) in sheet.Items)
        {
            var cells = new List<object> { name, unit };
            // A warehouse with no stock entry for this item shows an empty cell, and the save
            // skips empty cells.
            cells.AddRange(sheet.Warehouses.Select(w => (object)(sheet.Stock.TryGetValue((w.Wid, k), out var v) ? v.ToString("0.##", CultureInfo.CurrentCulture) : "")));
            int r = _stock.Rows.Add(cells.ToArray());
            // The item key is stored on the row so the save can rebuild each cell's (Wid, item)
            // key.
            _stock.Rows[r].Tag = k;
        }
    }
}
