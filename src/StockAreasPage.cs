/*
 * Shows physical stock counts per storage area as a row of cards, each holding a two-column grid
 * of product name and quantity, plus an optional read-only card built from label items.
 * RefreshCards reads everything from the database and turns the structural parts into a JSON
 * signature. It rebuilds the cards only when that signature changes; otherwise it reorders rows
 * and rewrites quantities, tooltips and colours in place. A lock toggle switches between entering
 * quantities and layout editing: adding areas and items, drag or Alt+arrow reordering, font sizes
 * and cell colours. Every save refreshes the view and restarts a short one-shot timer that runs
 * SyncNow in the background, while a five-second timer refreshes when the page is idle. The flags
 * _loading, _busy, _dragging, _sizesLoading and _changingMode keep refreshes, syncs and event
 * handlers from re-entering each other.
 */
using System.Data;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// 위치별 실사 재고 그물판입니다.
internal sealed class StockAreasPage : UserControl, IPageActivated
{
    public const string PageKey = "stock_areas";
    /// <summary>
    /// Key handed to Open for the label board; Open treats any key other than "stock" as that
    /// board.
    /// </summary>
    public const string WorkshopKey = "workshop_stock";
    /// <summary>
    /// Card id of the read-only label-item card. It shares one key space with area ids in _grids,
    /// _looks and the saved card order, but it is filtered out whenever the area order is written
    /// to the database.
    /// </summary>
    private const string Workshop = "workshop";
    /// <summary>
    /// Setting that holds a JSON list of card ids in display order; CardOrder reads it and card
    /// drops write it.
    /// </summary>
    private const string CardOrderKey = "stock.areas.card_order";
    /// <summary>
    /// Data format name of drag payloads; ReadDrag only accepts data stored under this name.
    /// </summary>
    internal const string DragFormat = "BaroJangbu.StockAreaMove";
    private readonly AppDb _db;
    private readonly Action<string>? _openPage;
    private readonly StockCardsPanel _cards = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Card id to grid. At the end of RefreshCards it is refilled in card order, so enumerating it
    /// follows the on-screen order; the edit toggle and card drops depend on that.
    /// </summary>
    private readonly Dictionary<string, DataGridView> _grids = [];
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 32, AutoEllipsis = true };
    private readonly FlowLayoutPanel _editBar = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
    private readonly Label _target = new() { AutoSize = true, Margin = new(12, 8, 4, 0) };
    private readonly NumericUpDown _itemSize = new() { Minimum = 9, Maximum = 32, Width = 55 };
    private readonly NumericUpDown _qtySize = new() { Minimum = 10, Maximum = 44, Width = 55 };
    /// <summary>
    /// Cache of fonts by size and weight, filled by FontAt and disposed together when the page is
    /// disposed.
    /// </summary>
    private readonly Dictionary<(float Size, bool Bold), Font> _fonts = [];
    private readonly CheckBox _edit = new()
    {
        Text = "🔒 편집 잠김", Appearance = Appearance.Button, AutoSize = true,
        UseVisualStyleBackColor = false, BackColor = Color.FromArgb(243, 244, 246), ForeColor = Color.FromArgb(75, 85, 99),
        AccessibleDescription = "위치·품목 배치와 디자인 편집을 켜거나 잠급니다. 수량 입력은 일반 보기에서 가능합니다."
    };
    private readonly CheckBox _simple = new() { Text = "간편 보기", AutoSize = true, Margin = new(12, 8, 8, 0) };
    /// <summary>
    /// Periodic refresh that picks up changes made elsewhere; its tick skips work while the user
    /// edits, drags or a sync is running.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 5000 };
    /// <summary>
    /// One-shot debounce: every save restarts it and the tick stops it before syncing, so several
    /// saves within 900 ms lead to a single sync.
    /// </summary>
    private readonly System.Windows.Forms.Timer _sync = new() { Interval = 900 };
    /// <summary>
    /// Set while RefreshCards rebuilds or writes cells, so the cell handlers ignore values written
    /// by code.
    /// </summary>
    private bool _loading;
    private bool _busy;
    private bool _dragging;
    /// <summary>
    /// Set while SelectArea pushes a card's sizes into the spinners, so SaveSizes does not write
    /// them straight back.
    /// </summary>
    private bool _sizesLoading;
    /// <summary>
    /// Set while a checkbox is being reverted after a failed commit, so the reverted change does
    /// not run the handler again.
    /// </summary>
    private bool _changingMode;
    /// <summary>
    /// Signature of the last built layout; being empty, the first refresh always builds the cards.
    /// </summary>
    private string _layout = "";
    /// <summary>
    /// Card the edit bar acts on; it stays empty until a card is clicked or editing is turned on.
    /// </summary>
    private string _selected = "";
    private Dictionary<string, StockAreaLook> _looks = [];
    private Dictionary<string, string> _areaNames = [];
    internal IEnumerable<DataGridView> GridsForTest => _grids.Values;
    internal int LayoutBuildsForTest { get; private set; }

    /// <summary>
    /// Builds the toolbar, the edit bar and a three-row layout, wires the timers, then calls
    /// RefreshCards last so every control it touches already exists.
    /// </summary>
    public StockAreasPage(AppDb db, Action<string>? openPage = null)
    {
        // Local helper that creates a toolbar button, binds its click to the action and appends it
        // to the given bar.
        void Button(FlowLayoutPanel bar, string text, Action action)
        {
            var button = UiHelpers.ToolbarButton(text);
            button.Click += (_, _) => action();
            bar.Controls.Add(button);
        }

        _db = db;
        _openPage = openPage;
        DoubleBuffered = true;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        _simple.Checked = db.GetSetting("stock.areas.simple", "") != "0"; // 저장값이 없으면 간편 보기로 시작합니다.
        FlowLayoutPanel tools = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new(0, 0, 0, 2) };
        Button(tools, "전체 재고", () => Open("stock")); Button(tools, "재고주문판", () => Open(WorkshopKey));
        // A forced redraw from the database first, then a fire-and-forget sync whose failures
        // surface only in the status line.
        Button(tools, "새로고침", () => { RefreshCards(true); _ = SyncNow(); });
        Button(tools, "휴대폰 연결", () =>
        {
            using var page = new PoBoardPage(db, null);
            page.ShowMobileDialog();
            // Records a setting only when mobile use ended up enabled after the dialog closed,
            // then syncs at once.
            if (PoMobile.Enabled(db)) db.SaveSetting("stock.areas.mobile", "1");
            _ = SyncNow();
        });
        tools.Controls.AddRange([_simple, _edit]);
        // Pending quantity edits are committed before the mode changes. If any grid refuses, the
        // checkbox is put back under _changingMode so the user can fix the value first.
        _edit.CheckedChanged += (_, _) =>
        {
            if (_changingMode) return;
            if (!EndEdits()) { _changingMode = true; _edit.Checked = !_edit.Checked; _changingMode = false; return; }
            _edit.Text = _edit.Checked ? "🔓 편집 중" : "🔒 편집 잠김";
            _edit.BackColor = _edit.Checked ? Color.FromArgb(21, 128, 61) : Color.FromArgb(243, 244, 246);
            _edit.ForeColor = _edit.Checked ? Color.White : Color.FromArgb(75, 85, 99);
            _editBar.Visible = _edit.Checked; RefreshCards();
            // Selects the first card when none is selected, so the edit bar immediately has a
            // target for sizes and colours.
            if (_selected.Length == 0 && _grids.Count > 0) SelectArea(_grids.Keys.First());
        };
        _edit.Enabled = !AppMode.ReadOnly; // 휴대폰 조회용 복사본은 수량·위치를 수정하지 않습니다.
        _simple.CheckedChanged += (_, _) =>
        {
            if (_changingMode) return;
            if (!EndEdits()) { _changingMode = true; _simple.Checked = !_simple.Checked; _changingMode = false; return; }
            // Stores "1" or "0", which the constructor reads back; any stored value other than "0"
            // means simple view.
            db.SaveSetting("stock.areas.simple", _simple.Checked ? "1" : "0");
            RefreshCards();
        };
        Button(_editBar, "＋ 위치 추가", () =>
        {
            // Prompt returns null on cancel, so nothing is added; a non-empty name is already
            // trimmed.
            var name = Prompt("위치 추가", "창고·라인 이름 (예: 내부, 외부, 업체)", "");
            if (name is not null) Run(() => db.AddStockArea(name));
        });
        _editBar.Controls.Add(_target);
        _editBar.Controls.Add(new Label { Text = "품목 글자", AutoSize = true, Margin = new(8, 8, 2, 0) });
        _editBar.Controls.Add(_itemSize);
        _editBar.Controls.Add(new Label { Text = "수량 글자", AutoSize = true, Margin = new(8, 8, 2, 0) });
        _editBar.Controls.Add(_qtySize);
        // Each spinner change saves straight away; SaveSizes ignores changes made by SelectArea or
        // made outside edit mode.
        _itemSize.ValueChanged += (_, _) => SaveSizes();
        _qtySize.ValueChanged += (_, _) => SaveSizes();
        Button(_editBar, "셀 색상", () =>
        {
            if (!_grids.ContainsKey(_selected)) return;
            using var dialog = new ColorDialog { FullOpen = true };
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK) SetCellColor(dialog.Color);
        });
        Button(_editBar, "색상 초기화", () => SetCellColor(null));
        _editBar.Controls.Add(new Label
        {
            Text = "위치 제목·품목을 끌어 순서 변경 · Alt+↑↓: 품목 이동",
            AutoSize = true, Margin = new(10, 8, 0, 0), ForeColor = UiTheme.TextSecondary
        });
        _editBar.Visible = false;
        FlowLayoutPanel top = new() { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        // Caps the widths of both flow panels at the available width, with a 200 px floor, so
        // their buttons wrap onto new lines instead of widening the page.
        top.SizeChanged += (_, _) => tools.MaximumSize = _editBar.MaximumSize = new(Math.Max(200, top.ClientSize.Width - 12), 0);
        top.Controls.Add(new Label { Text = "창고별 재고", AutoSize = true, Font = UiHelpers.HeaderFont });
        top.Controls.Add(tools);
        top.Controls.Add(_editBar);
        // 위쪽 도구 영역, 카드 영역, 상태 줄을 세 행으로 나눕니다.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = Padding.Empty };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.Margin = _cards.Margin = _status.Margin = Padding.Empty;
        _status.Dock = DockStyle.Fill;
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(_cards, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        Controls.Add(layout);
        // Skips the periodic refresh while hidden, syncing, editing the layout, dragging, or
        // typing into a quantity cell, since a refresh could replace the value being typed.
        _refresh.Tick += (_, _) =>
        {
            if (Visible && !_busy && !_edit.Checked && !_dragging && !_grids.Values.Any(grid => grid.IsCurrentCellInEditMode))
                RefreshCards();
        };
        _sync.Tick += async (_, _) =>
        {
            // Stops the one-shot timer before awaiting, so it cannot tick again mid-sync; the next
            // save restarts it.
            _sync.Stop();
            await SyncNow();
        };
        _refresh.Start();
        // Timers and cached fonts belong to this page and are released with it; fonts in use by
        // grids are released only here.
        Disposed += (_, _) =>
        {
            _refresh.Dispose();
            _sync.Dispose();
            foreach (var font in _fonts.Values) font.Dispose();
        };
        RefreshCards();
    }

    /// <summary>
    /// Asks the host to switch pages when a callback was supplied; otherwise shows the requested
    /// page in a modal window of its own.
    /// </summary>
    private void Open(string key)
    {
        if (_openPage is not null) { _openPage(key); return; }
        using var window = new Form
        {
            Text = key == "stock" ? "전체 재고" : "재고주문판", Size = new(1200, 800),
            StartPosition = FormStartPosition.CenterParent
        };
        Control child = key == "stock" ? new StockPage(_db) : new LabelBoardPage(_db);
        child.Dock = DockStyle.Fill;
        window.Controls.Add(child);
        window.ShowDialog(FindForm());
    }

    public async void OnActivated()
    {
        // Shows the current database state before the network sync starts, so the page is usable
        // while the sync runs.
        RefreshCards(true);
        await SyncNow();
    }

    // 진행 중인 수량을 확정하고 실제 성공을 확인합니다. 실패 값을 저장하지 않으며, 사용자가 고칠 수 있게 편집을 유지합니다.
    private bool EndEdits() => _grids.Values.All(grid => grid.EndEdit());

    /// <summary>
    /// Runs a database change, then refreshes and schedules a sync. An InvalidOperationException
    /// only puts its message in the status line; other exceptions are not caught here.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); RefreshCards(); _sync.Start(); }
        catch (InvalidOperationException ex) { _status.Text = ex.Message; }
    }

    // 네트워크 응답을 기다리는 동안 새 동기화를 섞지 않습니다. 저장은 이미 PC에 있으며,
    // 휴대폰 동기화가 실패해도 표 편집을 막지 않고 다음 시도를 기다립니다.
    private async Task SyncNow()
    {
        // Returns at once while a sync is running, so overlapping calls are dropped rather than
        // queued.
        if (_busy || IsDisposed) return;
        _busy = true;
        try
        {
            // The sync runs on the thread pool so the UI stays responsive; the follow-up refresh
            // is skipped whenever a refresh could disturb user input.
            await Task.Run(() => StockAreaSync.SyncAsync(_db));
            if (!IsDisposed && !_edit.Checked && !_dragging && !_grids.Values.Any(g => g.IsCurrentCellInEditMode))
                RefreshCards();
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
            or TaskCanceledException or JsonException or SqliteException)
        {
            if (!IsDisposed) _status.Text = $"PC 저장됨 · 휴대폰 연동 대기: {ex.Message}";
        }
        finally { _busy = false; }
    }

    // 표시 카드는 사용자가 끌어 정한 순서를 따릅니다.
    // 유효하지 않은 설정은 무시하고 DB 순서에 안전하게 이어 붙입니다.
    private List<string> CardOrder(IEnumerable<string> ids)
    {
        // Saved ids are kept only if they still exist, duplicates are dropped, and unseen ids are
        // appended in database order. Example: saved [b, x, a, b] and ids [a, b, c] give [b, a,
        // c]. Malformed JSON falls back to the database order.
        var all = ids.ToList();
        try
        {
            var saved = JsonSerializer.Deserialize<List<string>>(
                _db.GetSetting(CardOrderKey, "")) ?? [];
            return saved.Where(all.Contains).Distinct().Concat(all.Except(saved)).ToList();
        }
        catch (JsonException) { return all; }
    }

    // 구성이 바뀐 때만 카드를 다시 만들고, 그 밖에는 행 순서·수량·상태만 갱신합니다.
    internal void RefreshCards(bool force = false)
    {
        // A quantity cell being edited would be overwritten by the rewrite below, so the whole
        // refresh waits for the next tick or save.
        if (_loading || _dragging || _grids.Values.Any(grid => grid.IsCurrentCellInEditMode)) return;
        var products = _db.GetStockAreaProducts(); // DB 읽기를 먼저 수행해 실패해도 화면을 지우지 않습니다.
        var areas = _db.GetStockAreas();
        var items = _db.GetStockAreaItems();
        // Label items take part only when the feature is on and their Stock text is not blank; the
        // label card is added to the order only if at least one qualifies.
        var labelItems = LabelFeature.Enabled(_db)
            ? _db.GetLabelItems(true).Where(item => item.Stock.Trim().Length > 0).ToList() : [];
        var order = CardOrder(areas.Select(a => a.Id).Concat(labelItems.Count > 0 ? [Workshop] : []));
        // Looks are loaded for every card id, including the label card, and are used both in the
        // signature and when painting.
        _looks = order.ToDictionary(a => a, a => StockAreaLook.Load(_db, a));
        _areaNames = areas.ToDictionary(a => a.Id, a => a.Name);
        // Signature of everything that changes card structure or appearance: area names, area
        // items with product details, label items, both mode flags and the looks. Quantities and
        // conflict or pending flags are left out, so a plain count change never rebuilds the
        // cards.
        var layout = JsonSerializer.Serialize(new
        {
            areas = areas.OrderBy(a => a.Id).Select(a => new { a.Id, a.Name }),
            items = items.OrderBy(i => i.AreaId).ThenBy(i => i.ProductId)
                .Select(i => new { i.AreaId, i.ProductId, product = products.TryGetValue(i.ProductId, out var p) ? new { p.Name, p.Origin, p.Spec, p.Unit } : null }),
            shop = labelItems.Select(i => new { i.Id, i.Alias, i.FullName }),
            simple = _simple.Checked,
            edit = _edit.Checked,
            looks = _looks.OrderBy(i => i.Key)
        });
        _loading = true;
        try
        {
            if (layout != _layout)
            {
                // Captures each grid's selected cells as product id and column name before the
                // grids are disposed, so the selection can be found again in the new grids.
                var selected = _grids.ToDictionary(g => g.Key, g => g.Value.SelectedCells.Cast<DataGridViewCell>()
                    .Select(c => ((long)_grids[g.Key].Rows[c.RowIndex].Tag!, c.OwningColumn.Name)).ToList());
                _layout = layout;
                LayoutBuildsForTest++;
                // AutoScrollPosition reads back negative offsets but is set with positive ones,
                // hence the negation below. Example: a read of (0, -300) is restored by setting
                // (0, 300).
                var scroll = _cards.AutoScrollPosition;
                _cards.SuspendLayout();
                try
                {
                    // Copies the child list first because removing controls while enumerating the
                    // live collection would change it.
                    foreach (Control control in _cards.Controls.Cast<Control>().ToArray()) { _cards.Controls.Remove(control); control.Dispose(); }
                    _grids.Clear();
                    // 위치와 품목이 생기거나 사라질 때만 조각을 다시 만듭니다. 선택·스크롤은 보존합니다.
                    foreach (var id in order)
                    {
                        var area = areas.FirstOrDefault(a => a.Id == id);
                        if (area is not null)
                        {
                            // Items whose product is missing from the product map are skipped. The
                            // detail line joins the non-empty origin, spec and unit with " · ";
                            // for example origin "A", an empty spec and unit "kg" give "A · kg".
                            var currentItems = items.Where(i => i.AreaId == id && products.ContainsKey(i.ProductId))
                                .Select(i => (i.ProductId, products[i.ProductId].Name, string.Join(" · ",
                                    (new[] { products[i.ProductId].Origin, products[i.ProductId].Spec, products[i.ProductId].Unit }).Where(x => x.Length > 0))))
                                .ToList();
                            BuildCard(id, area.Name, currentItems);
                        }
                        else if (id == Workshop)
                        {
                            // Label rows use the alias, or the full name when the alias is empty,
                            // and have no detail line.
                            BuildCard(id, "재고주문판 재고", labelItems.Select(i =>
                                (i.Id, i.Alias.Length > 0 ? i.Alias : i.FullName, "")).ToList());
                        }
                    }
                    // With no cards at all, a hint label takes the empty area.
                    if (order.Count == 0) _cards.Controls.Add(new Label
                    {
                        AutoSize = true, Margin = new(4, 8, 0, 0),
                        Text = "[편집 잠김]을 눌러 편집을 켜고 [＋ 위치 추가]로 위치·품목을 등록하세요.\n"
                            + "수량을 적고 Enter를 누르면 위치별 합계가 장부 재고에 반영됩니다."
                    });
                    // Restores the selection by product id and column name; rows or columns that
                    // no longer exist are skipped.
                    foreach (var entry in _grids)
                        if (selected.TryGetValue(entry.Key, out var selectedCells))
                        {
                            entry.Value.ClearSelection();
                            foreach (var selection in selectedCells)
                            {
                                var row = entry.Value.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (long)r.Tag! == selection.Item1);
                                if (row is not null && entry.Value.Columns.Contains(selection.Item2)) row.Cells[selection.Item2].Selected = true;
                            }
                        }
                }
                finally
                {
                    _cards.ResumeLayout();
                    _cards.AutoScrollPosition = new(-scroll.X, -scroll.Y);
                }
            }
            // Row order follows the database on every refresh, even without a rebuild, so a
            // reorder saved elsewhere shows up without losing the grids.
            foreach (var entry in _grids)
            {
                var id = entry.Key; var grid = entry.Value;
                var items2 = id == Workshop ? labelItems.Select(i => i.Id).ToList()
                    : items.Where(i => i.AreaId == id && products.ContainsKey(i.ProductId)).Select(i => i.ProductId).ToList();
                ReorderRows(grid, items2);
            }
            // 카드(표의 부모) 순서를 저장된 순서와 맞춥니다.
            _cards.SuspendLayout();
            try
            {
                for (var i = 0; i < order.Count; i++)
                    if (_grids.TryGetValue(order[i], out var moved))
                        _cards.Controls.SetChildIndex(moved.Parent!, i);
            }
            finally { _cards.ResumeLayout(); }
            // Refills _grids in display order so later enumeration matches the screen.
            var orderedGrids = order.Where(_grids.ContainsKey)
                .Select(id => (Id: id, Grid: _grids[id])).ToList();
            _grids.Clear();
            foreach (var (Id, Grid) in orderedGrids) _grids[Id] = Grid;
            // ToDictionary requires each area and product pair to appear only once in the items.
            var dictionary = items.ToDictionary(i => (i.AreaId, i.ProductId));
            var labels = labelItems.ToDictionary(i => i.Id);
            foreach (var entry in _grids)
            {
                var (id, grid) = entry;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    var product = (long)row.Tag!;
                    var item = dictionary.GetValueOrDefault((id, product));
                    // Label rows show their Stock text as it is. Area rows format Quantity with up
                    // to three decimals in the current culture, and a null quantity becomes blank.
                    // Example: 12.5000 → "12.5", 1.23456 → "1.235".
                    var qty = id == Workshop
                        ? labels.GetValueOrDefault(product)?.Stock ?? ""
                        : item?.Quantity?.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) ?? "";
                    // Writes only changed text, so an unchanged refresh does not reset cells.
                    if (Convert.ToString(row.Cells["Qty"].Value) != qty) row.Cells["Qty"].Value = qty;
                    // A row without an area item is a label row. Otherwise conflict wins over
                    // pending, which wins over saved, followed by the item's update time.
                    var tip = item is null ? "재고주문판 재고 · 조회 전용"
                        : (item.Conflict ? "다른 기기에서도 변경됨 · 수량 확인 필요" : item.Pending ? "휴대폰 반영 대기" : "저장됨") + " · " + item.Updated;
                    if (row.Cells["Qty"].ToolTipText != tip) row.Cells["Qty"].ToolTipText = tip;
                    PaintRow(_looks[id], row, item);
                }
            }
            // Status priority: any conflict first, then edit-mode hints, then entry hints; the
            // label-card note is appended to whichever was chosen.
            var text = items.Any(i => i.Conflict) ? "다른 기기에서도 바뀐 수량이 있습니다. 빨간 행의 수량을 확인하세요."
                : _edit.Checked ? "Ctrl·Shift+클릭: 여러 품목 선택 · ⋯ → 선택 품목 제외 · Alt+↑↓: 순서 이동"
                : "수량 입력 후 Enter로 저장 · 빈칸: 미조사 · 0: 재고 없음";
            if (labelItems.Count > 0) text += " · 재고주문판 재고는 조회 전용이며 위치 합계에 넣지 않습니다.";
            if (_status.Text != text) _status.Text = text;
        }
        finally { _loading = false; }
    }

    // 폰트 객체는 GDI 핸들을 차지하므로 같은 크기/굵기의 논리적 폰트 하나만 화면 수명 동안 재사용합니다.
    private Font FontAt(float size, bool bold = false)
    {
        // Keyed by size and boldness, so every card with the same size shares one Font object.
        if (!_fonts.TryGetValue((size, bold), out var font))
            _fonts[(size, bold)] = font = new("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular);
        return font;
    }

    // 셀 색상과 충돌·반영 대기 상태를 행 배경에 칠합니다.
    private static void PaintRow(StockAreaLook look, DataGridViewRow row, StockAreaItem? item)
    {
        var product = (long)row.Tag!;
        foreach (DataGridViewCell cell in row.Cells)
        {
            // Custom colours are stored per look under "productId:columnName" as ARGB integers,
            // and 0 means no custom colour.
            var color = look.Colors?.GetValueOrDefault($"{product}:{cell.OwningColumn.Name}") ?? 0;
            // Without a custom colour the quantity column is light blue and the name column white.
            var background = color == 0
                ? cell.ColumnIndex == 1 ? Color.FromArgb(239, 246, 255) : Color.White
                : Color.FromArgb(color);
            // A conflict colours the whole row and overrides custom colours; pending tints only
            // the quantity cell, and only when it has no custom colour.
            if (item?.Conflict == true) background = Color.MistyRose;
            else if (item?.Pending == true && cell.ColumnIndex == 1 && color == 0) background = Color.FromArgb(255, 251, 224);
            // Assigns only on change. Text turns white on backgrounds with brightness below 0.5,
            // so it stays readable on dark custom colours.
            if (cell.Style.BackColor != background)
            {
                cell.Style.BackColor = background; cell.Style.ForeColor = background.GetBrightness() < 0.5 ? Color.White : UiTheme.TextStrong;
            }
        }
    }

    // 위치 카드: 색 머리글 아래에 품목/수량 표를 둡니다.
    private void BuildCard(string id, string name, List<(long Product, string Item, string Spec)> items)
    {
        var look = _looks[id];
        // Row height fits two lines of item text in simple view or three in detailed view, or two
        // lines of quantity text if that is taller. Example: sizes 12 and 18 give max(36, 48) = 48
        // in simple view and max(48, 48) = 48 in detailed view.
        var rowHeight = (int)Math.Max(look.ItemSize * (_simple.Checked ? 2 : 3) + 12, look.QuantitySize * 2 + 12);
        var card = new Panel
        {
            Width = _simple.Checked ? 420 : 370,
            Height = Math.Clamp(80 + items.Count * rowHeight, 132, 680),
            Margin = new(0, 0, 14, 14), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
            Tag = id, AllowDrop = true
        };
        var grid = UiHelpers.Grid();
        grid.Tag = id;
        grid.ReadOnly = AppMode.ReadOnly || _edit.Checked || id == Workshop; // 배치 편집 중과 재고주문판 재고는 수량을 바꾸지 않습니다.
        grid.SelectionMode = DataGridViewSelectionMode.CellSelect; // 한 칸이 행·열 선택으로 서식 값을 오해하지 않게 합니다.
        grid.MultiSelect = true;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.RowTemplate.Height = rowHeight;
        grid.AllowDrop = true;
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; // 긴 품목명은 줄바꿈합니다.
        // The column names "Name" and "Qty" are used as keys for colours, saved selections and
        // quantity updates.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", ReadOnly = true, FillWeight = 73, SortMode = DataGridViewColumnSortMode.NotSortable });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "수량", FillWeight = 27, SortMode = DataGridViewColumnSortMode.NotSortable });
        grid.Columns[0].DefaultCellStyle.Font = FontAt(look.ItemSize);
        grid.Columns[1].DefaultCellStyle.Font = FontAt(look.QuantitySize, true);
        grid.Columns[1].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        foreach (var item in items)
        {
            // Detailed view puts the detail line under the name. The product id in each row's Tag
            // is how every other method finds rows, so each row must carry one.
            var row = grid.Rows[grid.Rows.Add(_simple.Checked ? item.Item : $"{item.Item}\n{item.Spec}", "")];
            row.Tag = item.Product;
            row.Cells[0].ToolTipText = $"{item.Item} · {item.Spec}";
        }
        // Blank is accepted and means not counted. Otherwise the text must parse in the current
        // culture as a number from 0 to 10,000,000 inclusive; cancelling keeps the editor open.
        // Example: "-1" and "abc" are rejected.
        grid.CellValidating += (_, e) =>
        {
            if (e.ColumnIndex != 1 || _loading || grid.ReadOnly) return;
            var text = Convert.ToString(e.FormattedValue)?.Trim() ?? "";
            if (text.Length > 0 && (!decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var value) || value < 0 || value > 10_000_000))
            {
                e.Cancel = true; _status.Text = "수량은 0~10,000,000 사이의 숫자로 입력하세요.";
            }
        };
        // Blank saves null. A non-blank value passed the same culture parse in CellValidating, so
        // Parse here accepts it. A rejected save only shows its message, and the cell keeps the
        // typed value until the next refresh.
        grid.CellEndEdit += (_, e) =>
        {
            if (_loading || grid.ReadOnly || e.ColumnIndex != 1 || e.RowIndex < 0) return;
            var row = grid.Rows[e.RowIndex];
            var raw = Convert.ToString(row.Cells[1].Value)?.Trim() ?? "";
            try
            {
                _db.SaveStockAreaCount(id, (long)row.Tag!,
                    raw.Length == 0 ? null : decimal.Parse(raw, System.Globalization.CultureInfo.CurrentCulture));
                _status.Text = "수량 저장됨 · 전체 장부 재고 반영";
                _sync.Start();
            }
            catch (InvalidOperationException ex) { _status.Text = ex.Message; }
        };
        // Clicking any cell makes this card the edit bar's target.
        grid.CellClick += (_, _) => SelectArea(id);
        grid.KeyDown += (_, e) =>
        {
            // Alt+Up or Alt+Down moves the current product in edit mode; SuppressKeyPress stops
            // the grid's own arrow navigation.
            if (_edit.Checked && id != Workshop && e.Alt && (e.KeyCode is Keys.Up or Keys.Down)
                && grid.CurrentRow?.Tag is long product)
            {
                MoveItem(id, product, e.KeyCode == Keys.Up ? -1 : 1);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        };
        ((EnterFlowGrid)grid).PopupKeyHandler = keys =>
        {
            // The same move reached through the grid's key hook; masking with Keys.KeyCode strips
            // Alt to read the arrow, and returning true reports the key as handled.
            if (!_edit.Checked || id == Workshop || keys is not (Keys.Alt | Keys.Up) and not (Keys.Alt | Keys.Down)
                || grid.CurrentRow?.Tag is not long product) return false;
            MoveItem(id, product, (keys & Keys.KeyCode) == Keys.Up ? -1 : 1);
            return true;
        };
        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 44, WrapContents = false,
            BackColor = Color.FromArgb(30, 64, 110), AllowDrop = true
        };
        var title = new Label
        {
            Text = name, AutoEllipsis = true, Width = _edit.Checked ? card.Width - 200 : card.Width - 12, Height = 42,
            TextAlign = ContentAlignment.MiddleLeft, Font = FontAt(14, true), ForeColor = Color.White,
            Padding = new(8, 0, 0, 0), Cursor = _edit.Checked ? Cursors.SizeAll : Cursors.Hand
        };
        // Keeps the title width in step with the card, with a 60 px floor.
        card.SizeChanged += (_, _) => title.Width = Math.Max(60, card.ClientSize.Width - (_edit.Checked ? 200 : 12));
        title.Click += (_, _) => SelectArea(id);
        header.Controls.Add(title);
        if (_edit.Checked && id != Workshop)
        {
            var add = UiHelpers.SoftButton("＋ 품목");
            add.Click += (_, _) =>
            {
                // Uses the form as dialog owner when there is one, otherwise this control.
                IWin32Window owner = (IWin32Window?)FindForm() ?? this;
                // Passes the product ids already on this card along to the picker; only a
                // non-empty pick triggers a save.
                var picked = ProductSearchDialog.PickMany(owner, _db, items.Select(i => i.Product), true);
                if (picked.Count > 0) Run(() => _db.AddStockAreaItems(id, picked.Select(p => p.Id)));
            };
            header.Controls.Add(add);
            var manage = UiHelpers.SoftButton("⋯");
            var menu = new ContextMenuStrip();
            menu.Items.Add("선택 품목 제외", null, (_, _) =>
            {
                // Uses every distinct product under the selected cells, so selecting both cells of
                // a row counts that product once.
                var ids = SelectedProducts(grid);
                if (ids.Count > 0 && MessageBox.Show(FindForm(),
                        $"이 위치에서 선택한 {ids.Count}개 품목과 실사 수량을 제외할까요? 장부 재고는 유지됩니다.",
                        "선택 품목 제외", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    Run(() => _db.RemoveStockAreaItems(id, ids));
            });
            menu.Items.Add("위치명 변경", null, (_, _) =>
            {
                var newName = Prompt("위치명 변경", "위치명", name);
                if (newName is not null) Run(() => _db.RenameStockArea(id, newName));
            });
            menu.Items.Add("위치 삭제", null, (_, _) =>
            {
                if (MessageBox.Show(FindForm(), $"[{name}] 위치를 삭제할까요? 장부 재고는 유지됩니다.",
                        "위치 삭제", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    Run(() => _db.RemoveStockArea(id));
            });
            manage.Click += (_, _) => UiHelpers.ShowMenuSmart(menu, manage);
            // The menu is not a child control, so it is disposed with its card when the cards are
            // rebuilt.
            card.Disposed += (_, _) => menu.Dispose();
            header.Controls.Add(manage);
        }
        // Dragging the title carries no product, which marks it as a whole-card move.
        AttachDrag(title, () => new StockAreaDrag(id, null));
        // Drop handling is attached to all four surfaces because each covers a different part of
        // the card.
        AttachDrop(card, id, grid);
        AttachDrop(header, id, grid);
        AttachDrop(grid, id, grid);
        AttachDrop(title, id, grid);
        // 편집 중에는 품목 칸을 끌어 같은 위치 안에서 순서를 바꿉니다.
        Point start = new();
        long? dragged = null;
        grid.MouseDown += (_, e) =>
        {
            start = e.Location;
            var hit = grid.HitTest(e.X, e.Y);
            // Item drags begin only in edit mode, on a real row, in the name column, and never on
            // the label card.
            dragged = _edit.Checked && id != Workshop && hit.RowIndex >= 0 && hit.ColumnIndex == 0
                ? (long?)grid.Rows[hit.RowIndex].Tag : null;
        };
        grid.MouseMove += (_, e) =>
        {
            // Starts the drag only after the pointer leaves the system drag rectangle, so small
            // movements stay clicks; clearing dragged allows one drag per press.
            if (e.Button == MouseButtons.Left && dragged is { } product &&
                (Math.Abs(e.X - start.X) > SystemInformation.DragSize.Width ||
                 Math.Abs(e.Y - start.Y) > SystemInformation.DragSize.Height))
            {
                dragged = null;
                Drag(grid, new StockAreaDrag(id, product));
            }
        };
        card.Controls.Add(grid);
        card.Controls.Add(header);
        _cards.Controls.Add(card);
        _grids[id] = grid;
    }

    /// <summary>
    /// An unknown id falls back to item size 12 and quantity size 18. _sizesLoading stops the
    /// spinner updates from being saved as user changes.
    /// </summary>
    private void SelectArea(string id)
    {
        _selected = id;
        _target.Text = id == Workshop ? "재고주문판 재고" : _areaNames.GetValueOrDefault(id) ?? "";
        var look = _looks.GetValueOrDefault(id) ?? new StockAreaLook(12, 18, null);
        _sizesLoading = true; _itemSize.Value = (decimal)look.ItemSize; _qtySize.Value = (decimal)look.QuantitySize; _sizesLoading = false;
    }

    // 선택한 위치의 품목·수량 글자 크기를 저장합니다.
    private void SaveSizes()
    {
        // Saves only in edit mode and only for a card that exists; the look is reloaded from the
        // database so other saved settings are kept.
        if (_sizesLoading || !_edit.Checked || !_grids.ContainsKey(_selected)) return;
        var look = StockAreaLook.Load(_db, _selected) with
        {
            ItemSize = (float)_itemSize.Value,
            QuantitySize = (float)_qtySize.Value
        };
        look.Save(_db, _selected);
        RefreshCards();
    }

    // 실사 색상은 위치 단위입니다. 같은 품목이라도 창고마다 다르게 칠해질 수 있도록
    // 현재 위치와 DataGridView의 품목 ID/열 이름을 묶어 저장합니다. 선택이 없으면 아무것도 바꾸지 않습니다.
    private void SetCellColor(Color? color)
    {
        if (!_edit.Checked || !_grids.TryGetValue(_selected, out var grid)) return;
        var look = StockAreaLook.Load(_db, _selected);
        var colors = look.Colors ?? new Dictionary<string, int>();
        foreach (DataGridViewCell cell in grid.SelectedCells)
        {
            // Builds the same "productId:columnName" key that PaintRow reads.
            var key = $"{(long)grid.Rows[cell.RowIndex].Tag!}:{cell.OwningColumn.Name}";
            if (color is { } picked) colors[key] = picked.ToArgb();
            else colors.Remove(key);
        }
        (look with { Colors = colors }).Save(_db, _selected);
        RefreshCards();
    }

    // 편집 잠금 상태에서는 끌기를 시작하지 않습니다.
    // 드래그 거리 안의 미세한 클릭은 선택 동작으로 남겨 둡니다.
    private void AttachDrag(Control control, Func<StockAreaDrag> value)
    {
        // Each control keeps its own press point, captured in this closure.
        Point start = new();
        control.MouseDown += (_, e) => start = e.Location;
        control.MouseMove += (_, e) =>
        {
            // Only a left-button move beyond the system drag distance in edit mode starts the
            // drag.
            if (_edit.Checked && e.Button == MouseButtons.Left &&
                (Math.Abs(e.X - start.X) > SystemInformation.DragSize.Width ||
                 Math.Abs(e.Y - start.Y) > SystemInformation.DragSize.Height))
                Drag(control, value());
        };
    }

    /// <summary>
    /// DoDragDrop blocks until the drop ends. _dragging keeps refreshes from disposing the controls
    /// being dragged, and the finally block refreshes once afterwards.
    /// </summary>
    private void Drag(Control control, StockAreaDrag data)
    {
        _dragging = true;
        try { control.DoDragDrop(new DataObject(DragFormat, JsonSerializer.Serialize(data)), DragDropEffects.Move); }
        finally { _dragging = false; RefreshCards(); } // 손을 놓으면 끄는 동안 미뤄 둔 표시 갱신을 실행합니다.
    }

    // 드래그 데이터는 전역 설정이 아닌 DataObject에만 둡니다. 다른 창/브라우저에서 길이나
    // 형식을 속인 값은 최소한의 방어만 통과시키고 DB에 들어가기 전에 DB 메서드가 다시 검증합니다.
    private static StockAreaDrag? ReadDrag(IDataObject? data)
    {
        // Accepts only string data under the page's format, shorter than 200 characters; malformed
        // JSON yields null instead of an exception.
        try { return data?.GetData(DragFormat) is string text && text.Length < 200
            ? JsonSerializer.Deserialize<StockAreaDrag>(text) : null; }
        catch (JsonException) { return null; }
    }

    // 카드·머리글·제목·표에 놓으면 같은 위치 안의 품목 순서나 위치 카드 순서를 저장합니다.
    private void AttachDrop(Control target, string area, DataGridView grid)
    {
        target.AllowDrop = true;
        // Card drags are accepted by any card, item drags only inside their own area; any other
        // data leaves the effect at None.
        target.DragEnter += (_, e) => { if (_edit.Checked && ReadDrag(e.Data) is { } d && (d.Product is null || d.Area == area)) e.Effect = DragDropEffects.Move; };
        target.DragDrop += (_, e) =>
        {
            if (!_edit.Checked || ReadDrag(e.Data) is not { } d) return;
            // For drags started on this page, _dragging is still set here, so the refresh inside
            // Run is skipped and Drag's finally block performs it.
            Run(() =>
            {
                // 같은 위치 안에서 품목을 끌면 놓은 행의 위·아래 절반에 따라 앞이나 뒤에 끼워 넣습니다.
                if (d.Product is { } sourceProduct && d.Area == area)
                {
                    // Works from the database order rather than the grid rows, so items whose
                    // product is hidden keep their place in the saved list.
                    var current = _db.GetStockAreaItems()
                        .Where(i => i.AreaId == area).Select(i => i.ProductId).ToList();
                    var point = grid.PointToClient(new Point(e.X, e.Y));
                    var hit = grid.HitTest(point.X, point.Y);
                    var hitProduct = hit.RowIndex >= 0 ? (long?)grid.Rows[hit.RowIndex].Tag : null;
                    // Dropping a product onto its own row changes nothing.
                    if (hitProduct == sourceProduct) return;
                    var insertAfter = hit.RowIndex >= 0 &&
                        point.Y > grid.GetRowDisplayRectangle(hit.RowIndex, false).Top + grid.Rows[hit.RowIndex].Height / 2;
                    current.Remove(sourceProduct);
                    // 행 밖에 놓으면 표 위쪽은 맨 앞, 아래쪽은 맨 뒤로 보냅니다.
                    var insert = hitProduct is { } product
                        ? Math.Max(0, current.IndexOf(product)) + (insertAfter ? 1 : 0)
                        : point.Y < 0 ? 0 : current.Count;
                    // Clamps the position so an index past the end becomes an append.
                    current.Insert(Math.Min(insert, current.Count), sourceProduct);
                    _db.SaveStockAreaItemOrder(area, current);
                    return;
                }
                // 위치 카드 제목을 다른 카드 위에 놓으면 카드들의 순서를 저장합니다.
                if (d.Product is null && d.Area != area)
                {
                    // Starts from the saved order limited to the current cards, then moves the
                    // dragged card next to the target.
                    var cards = CardOrder(_grids.Keys);
                    cards.Remove(d.Area);
                    var card = grid.Parent!;
                    var point = card.PointToClient(new Point(e.X, e.Y));
                    // The split line is half the card, but never above the middle of the first
                    // row, so short cards still have a usable lower half. Example: cards [a, b, c]
                    // with c dropped on a's upper half give [c, a, b]; on its lower half they give
                    // [a, c, b].
                    var boundary = Math.Max(card.Height / 2, 44 + grid.ColumnHeadersHeight + grid.RowTemplate.Height / 2);
                    var insert = Math.Max(0, cards.IndexOf(area)) + (point.Y > boundary ? 1 : 0);
                    cards.Insert(Math.Min(insert, cards.Count), d.Area);
                    _db.SaveStockAreaOrder(cards.Where(i => i != Workshop)); // 재고주문판 카드는 위치 목록에 넣지 않습니다.
                    // The full list, including the label card, goes into the display-order
                    // setting.
                    _db.SaveSetting(CardOrderKey, JsonSerializer.Serialize(cards));
                }
            });
        };
    }

    // Alt+↑↓로 품목을 한 칸 옮기고 순서를 저장합니다.
    private void MoveItem(string area, long product, int delta)
    {
        // Reads the area's order from the database, so products missing from the grid still keep
        // their slots.
        var current = _db.GetStockAreaItems().Where(i => i.AreaId == area).Select(i => i.ProductId).ToList();
        var index = current.IndexOf(product); var next = index + delta;
        // Moving the first item up or the last item down does nothing.
        if (index < 0 || next < 0 || next >= current.Count) return;
        (current[index], current[next]) = (current[next], current[index]);
        try
        {
            // Saves directly rather than through Run, so only this grid's rows move and the cards
            // are not rebuilt.
            _db.SaveStockAreaItemOrder(area, current);
            // After reordering, the current cell follows the moved item by product id and keeps
            // focus for repeated moves. Only items shown in the grid take part in the row order.
            if (_grids.TryGetValue(area, out var grid))
            {
                // Only products that have a row take part, since ReorderRows needs exactly the
                // grid's rows.
                var shown = grid.Rows.Cast<DataGridViewRow>().Select(r => (long)r.Tag!).ToHashSet();
                var order = current.Where(shown.Contains).ToList();
                ReorderRows(grid, order); grid.CurrentCell = grid.Rows[order.IndexOf(product)].Cells[0]; grid.Focus();
            }
            _sync.Start();
        }
        catch (InvalidOperationException ex) { _status.Text = ex.Message; }
    }

    /// <summary>
    /// Distinct product ids under the selected cells, in selection order.
    /// </summary>
    internal static List<long> SelectedProducts(DataGridView grid) =>
        grid.SelectedCells.Cast<DataGridViewCell>().Select(cell => (long)grid.Rows[cell.RowIndex].Tag!).Distinct().ToList();

    // 행을 주어진 품목 순서로 옮기고 현재 칸과 선택을 복원합니다.
    private static void ReorderRows(DataGridView grid, List<long> ids)
    {
        // Expects ids to list exactly the grid's rows; when the order already matches, nothing is
        // touched.
        if (Enumerable.SequenceEqual(grid.Rows.Cast<DataGridViewRow>().Select(r =>
            (long)r.Tag!), ids)) return;
        var currentProduct = grid.CurrentRow?.Tag as long?;
        var currentColumn = grid.CurrentCell?.ColumnIndex ?? 0;
        var selected = grid.SelectedCells.Cast<DataGridViewCell>()
            .Select(c => ((long)grid.Rows[c.RowIndex].Tag!, c.ColumnIndex)).ToList();
        var rows = grid.Rows.Cast<DataGridViewRow>().ToDictionary(r => (long)r.Tag!);
        grid.SuspendLayout();
        try
        {
            // Each step puts the wanted row at the current position, leaving earlier positions
            // fixed. Example: rows [A, B, C] and ids [C, A, B] need one move of C to index 0.
            for (var index = 0; index < ids.Count; index++)
            {
                if ((long)grid.Rows[index].Tag! == ids[index]) continue;
                var row = rows[ids[index]];
                grid.Rows.Remove(row);
                grid.Rows.Insert(index, row);
            }
            // Keeps the current product and column after the rows have moved.
            if (currentProduct is { } active && rows.TryGetValue(active, out var current))
                grid.CurrentCell = current.Cells[currentColumn];
            // Clears the selection first, because moving rows can leave cells selected at their
            // old positions.
            grid.ClearSelection();
            foreach (var (product, column) in selected)
                if (rows.TryGetValue(product, out var row)) row.Cells[column].Selected = true;
        }
        finally { grid.ResumeLayout(); }
    }

    // 위치 이름을 받는 작은 입력창입니다.
    private string? Prompt(string title, string hint, string value)
    {
        using var form = new Form { Text = title, Size = new Size(420, 185), StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont, MinimizeBox = false, MaximizeBox = false };
        // Names are limited to 40 characters by the text box.
        var box = new TextBox { Text = value, Dock = DockStyle.Top, MaxLength = 40 };
        var save = UiHelpers.PrimaryButton("저장"); save.Dock = DockStyle.Bottom;
        // Blank text keeps the dialog open, so a whitespace-only name is never returned.
        save.Click += (_, _) => { if (box.Text.Trim().Length > 0) { form.DialogResult = DialogResult.OK; form.Close(); } };
        form.Controls.Add(box); form.Controls.Add(new Label { Text = hint, Dock = DockStyle.Top, Height = 32 }); form.Controls.Add(save); form.AcceptButton = save;
        // Returns the trimmed name, or null when the dialog is closed without saving.
        return form.ShowDialog(FindForm()) == DialogResult.OK ? box.Text.Trim() : null;
    }
    internal void SetEditForTest(bool value) => _edit.Checked = value;
    internal void SetSimpleForTest(bool value) => _simple.Checked = value;
    internal void SelectAreaForTest(string area) => SelectArea(area);
    /// <summary>
    /// Each assignment raises ValueChanged, so this can save the sizes twice.
    /// </summary>
    internal void SizesForTest(decimal item, decimal qty) => (_itemSize.Value, _qtySize.Value) = (item, qty);
    internal void ColorForTest(Color? color) => SetCellColor(color);
}
