/*
 * Builds a stock-and-order board on a DataGridView. Board items run down the left side and stores
 * run across the top, and each row also has stock, sum and left columns. The row and column slot
 * lists, theme, lock state, font overrides, split cells and origin colours are all stored as
 * strings or JSON in AppDb settings. LoadLayout reads the slot lists and font overrides, and
 * RefreshAll rebuilds every row and column from BoardData for the chosen date. Edits write
 * settings and then call NotifyChanged, which raises the static DataChanged event so other open
 * boards queue a redraw. SiblingSync events and a 20-second timer also refresh the board, and on a
 * mirror PC the keys are remapped through SlotKey and editing is turned off.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 재고주문판 화면 — 위 줄은 업체, 왼쪽 줄은 품목.
/// </summary>
internal sealed partial class LabelBoardPage : UserControl
{
    /// <summary>
    /// The four themes are matched by Name against the saved ThemeKey value, so changing a name
    /// string orphans boards that saved it, and they fall back to Themes[0]. Only the first theme
    /// passes a sixteenth colour (Select). The others leave it as Color.Empty, and RefreshAll then
    /// uses its fixed selection colours.
    /// </summary>
    internal static readonly BoardTheme[] Themes =
    [
        new("순한맛(흰 바탕)", C(0xFFFFFF), C(0x000000), C(0x9E9E9E),
            C(0xE6E6E6), C(0x000000), C(0xE6E6E6), C(0x000000),
            C(0xFFF9C4), C(0x0000FF), C(0xCCCCCC), C(0x000000),
            C(0xF2F2F2), C(0x000000), C(0xF2F2F2), C(0xEA580C), C(0xDDDDDD)),
        new("진청(밤 백보드)", C(0x0B1F3A), C(0xFFFFFF), C(0x4A6A9A),
            C(0x132F56), C(0xFFFFFF), C(0x1E3A5F), C(0xFFFFFF),
            C(0xFACC15), C(0x0B1F3A), C(0x16A34A), C(0xFFFFFF),
            C(0x0E7690), C(0xFFFFFF), C(0x1E3A5F), C(0xEA580C)),
        new("칠판(초록)", C(0x1F3B2D), C(0xFFFFFF), C(0x6B8F7A),
            C(0x14532D), C(0xFFFFFF), C(0x2D5A43), C(0xFFFFFF),
            C(0xFDE68A), C(0x422006), C(0x15803D), C(0xFFFFFF),
            C(0x0E7490), C(0xFFFFFF), C(0x2D4A3B), C(0xEA580C)),
        new("고대비(검정·노랑)", C(0x000000), C(0xFFFF00), C(0x666666),
            C(0x1F2937), C(0xFFFFFF), C(0x111827), C(0xFFFFFF),
            C(0xFFFF00), C(0x000000), C(0x22C55E), C(0x000000),
            C(0x38BDF8), C(0x000000), C(0x1F2937), C(0xFF8C00)),
    ];

    static readonly JsonSerializerOptions Readable = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // 줄·칸 배치는 장부 설정에 저장하고, 없으면 기본 수만큼 빈 칸으로 시작합니다.
    internal const string RowsKey = "label.board.rows";
    internal const string ColsKey = "label.board.cols";
    /// <summary>
    /// Locked treats any value other than exactly "0" as locked, including a missing setting, so a
    /// new database starts with the board locked.
    /// </summary>
    internal const string LockKey = "label.board.locked";
    internal const int DefaultRows = 7;
    internal const int DefaultCols = 10;
    /// <summary>
    /// ThemeKey holds a theme Name; FontsKey holds a JSON object that maps font-override keys to
    /// pixel sizes, or "" when there are none.
    /// </summary>
    internal const string ThemeKey = "label.board.theme";
    internal const string FontsKey = "label.board.fonts";

    /// <summary>
    /// Empty colours unused slots and rows whose item no longer exists, Short colours the Left cell
    /// when a row runs short, and a default Select means the fixed selection colours are used.
    /// </summary>
    internal sealed record BoardTheme(
        string Name, Color Back, Color Text, Color Line,
        Color StoreBack, Color StoreText,
        Color ItemBack, Color ItemText,
        Color StockBack, Color StockText,
        Color SumBack, Color SumText,
        Color LeftBack, Color LeftText,
        Color Empty, Color Short, Color Select = default);

    /// <summary>
    /// T is re-read from the settings on every access rather than cached, and it goes through
    /// SlotKey so a mirror PC shows the theme it received.
    /// </summary>
    BoardTheme T => Themes.FirstOrDefault(t => t.Name == _db.GetSetting(SlotKey(_db, ThemeKey), "")) ?? Themes[0];

    /// <summary>
    /// The caller supplies the key already passed through SlotKey where needed; ReadSlots itself
    /// reads the key exactly as given.
    /// </summary>
    List<string> Read(string key, int count) => ReadSlots(_db, key, count);

    readonly AppDb _db;
    readonly LabelDateBox _date;

    /// <summary>작업장 판을 그대로 보여 주는 PC인가 — 그때는 판을 직접 고치지 않습니다.</summary>
    bool Mirror => SiblingSync.MirrorsShop(_db);
    internal bool MirrorForTest => Mirror;
    bool _wasMirror;

    // 칸·머리글마다 사용자가 정한 글자 크기(px) — 키는 "i:품목", "n:품목|업체", "h:머리글".
    Dictionary<string, int> _fontOv = new(StringComparer.Ordinal);
    /// <summary>
    /// While font mode is on, the grid allows multi-select, clicks pick targets instead of editing,
    /// and both the refresh timer and queued refreshes skip their redraw.
    /// </summary>
    bool _fontMode;
    /// <summary>
    /// Holds header keys (a store name or "#Item" and similar) picked in font mode; FontTargets
    /// joins them, with an "h:" prefix, to the selected cells.
    /// </summary>
    readonly HashSet<string> _selHeads = new(StringComparer.Ordinal);
    readonly Button _fontModeBtn = new()
    {
        Text = "🔠 글자 크기", Height = 54, AutoSize = true, FlatStyle = FlatStyle.Flat,
        Font = new("맑은 고딕", 12.5f, FontStyle.Bold), Margin = new(14, 0, 0, 0), Cursor = Cursors.Hand,
    };
    readonly FlowLayoutPanel _fontBar = new() { AutoSize = true, WrapContents = false, Margin = new(4, 0, 0, 0), Visible = false };
    readonly Label _fontVal = new()
    {
        Text = "—", AutoSize = false, Size = new(96, 54), TextAlign = ContentAlignment.MiddleCenter,
        Font = new("맑은 고딕", 14, FontStyle.Bold), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
    };
    readonly Label _offBoardNote = new()
    {
        AutoSize = true, Font = new("맑은 고딕", 12, FontStyle.Bold), ForeColor = Color.FromArgb(185, 28, 28),
        Padding = new(10, 18, 0, 0), Visible = false,
    };
    readonly Label _stockNote = new()
    {
        AutoSize = true, Font = new("맑은 고딕", 12, FontStyle.Bold), ForeColor = Color.FromArgb(29, 78, 216),
        Padding = new(10, 18, 0, 0), Visible = false,
    };
    readonly ToolTip _tip = new();

    /// <summary>판 재고 출처 단추 — 본사 PC(지점이 있을 때)만 보입니다.</summary>
    readonly RadioButton _ownStock = StockModeButton(OwnStockText), _extStock = StockModeButton(ExternalStockText);
    readonly FlowLayoutPanel _stockMode = new() { AutoSize = true, WrapContents = false, Margin = new(14, 8, 0, 0), Visible = false };

    // 주문 칸 출처 단추 — 라벨출력기 안에서는 숨깁니다.
    internal const string LedgerOrderText = "📝 주문장 주문";
    internal const string LabelOrderText = "🏷 라벨 주문";
    /// <summary>
    /// Paired the same way inside _orderMode; RefreshAll sets their Checked state from the stored
    /// order source on each rebuild.
    /// </summary>
    readonly RadioButton _ledgerOrders = StockModeButton(LedgerOrderText), _labelOrders = StockModeButton(LabelOrderText);
    readonly FlowLayoutPanel _orderMode = new() { AutoSize = true, WrapContents = false, Margin = new(14, 8, 0, 0) };
    /// <summary>
    /// Set by EnableFocusButton; RefreshAll reads it so the order-source buttons stay hidden after
    /// every rebuild, not only once.
    /// </summary>
    bool _inLabelPrinter;

    internal RadioButton LedgerOrderButtonForTest => _ledgerOrders;
    internal RadioButton LabelOrderButtonForTest => _labelOrders;

    /// <summary>출처 라디오 단추 — 굵고 눈에 띄는 단추 모양(기본 RadioButton은 점이 작아 잘 안 보입니다).</summary>
    static RadioButton StockModeButton(string text) => new()
    {
        Text = text, Appearance = Appearance.Button, AutoSize = true,
        MinimumSize = new Size(0, 46), TextAlign = ContentAlignment.MiddleCenter,
        FlatStyle = FlatStyle.Flat, Font = new("맑은 고딕", 13, FontStyle.Bold),
        Margin = new(0, 0, 4, 0), Cursor = Cursors.Hand, BackColor = Color.White,
    };

    internal const string OwnStockText = "📦 내부 재고";
    internal const string ExternalStockText = "🔗 외부 재고";

    internal RadioButton OwnStockButtonForTest => _ownStock;
    internal RadioButton ExternalStockButtonForTest => _extStock;
    internal bool StockModeVisibleForTest => _stockMode.Visible;

    readonly Label _mirrorNote = new()
    {
        AutoSize = true, Font = new("맑은 고딕", 13, FontStyle.Bold), ForeColor = Color.FromArgb(14, 116, 144),
        Padding = new(10, 16, 0, 0), Visible = false,
    };
    internal Label MirrorNoteForTest => _mirrorNote;
    internal Button LockButtonForTest => _lock;

    readonly ComboBox _theme = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 210,
        Font = new("맑은 고딕", 13, FontStyle.Bold), Margin = new(12, 12, 0, 0),
    };

    readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, AllowUserToResizeColumns = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false, BorderStyle = BorderStyle.None,
        EnableHeadersVisualStyles = false,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
        CellBorderStyle = DataGridViewCellBorderStyle.Single, EditMode = DataGridViewEditMode.EditOnEnter,
    };
    readonly Button _lock = new()
    {
        Height = 54, Width = 190, FlatStyle = FlatStyle.Flat, Font = new("맑은 고딕", 15, FontStyle.Bold), Cursor = Cursors.Hand,
    };
    readonly FlowLayoutPanel _editBar = new() { AutoSize = true, WrapContents = false, Margin = new(14, 0, 0, 0) };
    readonly FlowLayoutPanel _top = new() { Dock = DockStyle.Top, Height = 70, WrapContents = true, Padding = new(10, 8, 10, 0) };

    internal const string ShopStockTip = "작업장 재고가 기준입니다";
    internal const string MirrorNote = "작업장 판을 그대로 보여 줍니다 (작업장에서 고치세요)";

    // 미러 PC는 받은 판의 키에서 읽습니다.
    internal static string SlotKey(AppDb db, string key) => SiblingSync.MirrorsShop(db) ? SiblingSync.MirrorKey(key) : key;

    // 판의 품목(재고 포함)과 그날 주문.
    internal static (Dictionary<string, LabelItem> Items, List<LabelOrder> Orders) BoardData(AppDb db, string date) =>
        (BoardItems(db), SiblingSync.BoardOrders(db, date));

    /// <summary>
    /// Items sharing a FullName collapse to the first one. In own-stock mode, ledger stock is
    /// loaded only if some item linked to a product (ProductId &gt; 0) has blank stock, and only
    /// those blank items are filled from it. In external mode every item's stock is replaced by the
    /// shop value for its name, or "" when the shop sent none.
    /// </summary>
    static Dictionary<string, LabelItem> BoardItems(AppDb db)
    {
        var items = db.GetLabelItems(false).GroupBy(i => i.FullName, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        if (!SiblingSync.ExternalStock(db))
        {
            // 재고가 빈 품목은 딸린 장부 품목의 재고를 씁니다 — 장부 재고는 한 번만 모읍니다.
            if (!items.Values.Any(i => i.ProductId > 0 && (i.Stock ?? "").Trim().Length == 0))
                return items;
            var ledger = BoardSources.LedgerStock(db);
            return items.ToDictionary(kv => kv.Key, kv => kv.Value.ProductId > 0 && (kv.Value.Stock ?? "").Trim().Length == 0
                && ledger.TryGetValue(kv.Value.ProductId, out var s)
                ? kv.Value with { Stock = BoardSources.StockText(s) } : kv.Value, StringComparer.Ordinal);
        }
        // 외부 재고 — 판은 이 PC 것 그대로, 재고 칸만 작업장이 보낸 값으로 덮어씁니다.
        var shop = SiblingSync.ShopStockByName(db);
        return items.ToDictionary(kv => kv.Key,
            kv => kv.Value with { Stock = shop.TryGetValue(kv.Key, out var s) ? s : "" }, StringComparer.Ordinal);
    }

    /// <summary>크게 보기(풀스크린) 요청 — 참이면 켬, 거짓이면 끔.</summary>
    internal event Action<bool>? FocusRequested;
    /// <summary>
    /// Mirrors the last SetFocusMode call; the focus button raises FocusRequested with the opposite
    /// value and leaves the actual switching to whoever handles the event.
    /// </summary>
    bool _focused;

    /// <summary>[크게 보기] 단추 모양을 켬/끔 상태에 맞춥니다.</summary>
    internal void SetFocusMode(bool on)
    {
        // Only the field and the button's look change here; nothing is raised, so the host must
        // call this after acting on FocusRequested.
        _focused = on;
        _focus.Text = on ? "↙ 기본 보기" : "⛶ 크게 보기";
        _focus.BackColor = on ? Color.FromArgb(226, 232, 240) : Color.FromArgb(11, 31, 58);
        _focus.ForeColor = on ? Color.FromArgb(11, 31, 58) : Color.White;
    }

    /// <summary>라벨출력기 안에서 [크게 보기]·[따로 띄우기]를 보이고 주문 출처 단추를 숨깁니다.</summary>
    internal void EnableFocusButton()
    {
        _focus.Visible = true;
        _detach.Visible = true;
        // RefreshAll keeps _orderMode hidden while this flag is set, so hiding it here is not
        // undone by the next rebuild.
        _inLabelPrinter = true;
        _orderMode.Visible = false;  // 라벨출력기에선 판이 곧 주문장 — 출처 둘을 두면 매장이 헷갈립니다
    }

    /// <summary>[따로 띄우기]를 눌렀을 때 — 판만 따로 창으로 띄우기 요청.</summary>
    internal event Action? DetachRequested;

    /// <summary>따로 띄운 판 창 안의 화면인가.</summary>
    internal bool Detached { get; private set; }

    /// <summary>따로 띄운 판 창에서는 [크게 보기]·[따로 띄우기]를 숨깁니다.</summary>
    internal void SetDetached()
    {
        Detached = true;
        _focus.Visible = false;
        _detach.Visible = false;
    }

    readonly Button _focus = new()
    {
        Height = 54, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = new("맑은 고딕", 13, FontStyle.Bold),
        Cursor = Cursors.Hand, BackColor = Color.FromArgb(11, 31, 58), ForeColor = Color.White,
        Margin = new(14, 0, 0, 0), Visible = false, Text = "⛶ 크게 보기",
    };
    readonly Button _detach = new()
    {
        Height = 54, AutoSize = true, FlatStyle = FlatStyle.Flat, Font = new("맑은 고딕", 13, FontStyle.Bold),
        Cursor = Cursors.Hand, BackColor = Color.FromArgb(226, 232, 240), ForeColor = Color.FromArgb(11, 31, 58),
        Margin = new(6, 0, 0, 0), Visible = false, Text = "🗗 따로 띄우기",
    };

    internal bool DetachButtonVisibleForTest => _detach.Visible;
    internal void ClickDetachForTest() => _detach.PerformClick();

    internal bool FocusButtonVisibleForTest => _focus.Visible;
    internal void ClickFocusForTest() => _focus.PerformClick();

    // FitSizes가 정한 기본 글자 크기(px) — 숫자 칸·품목 칸·머리글·품목 머리글.
    float _numPx = 28, _itemPx = 20, _headPx = 20, _itemHeadPx = 20;

    /// <summary>
    /// The page passes itself as the sender so its own OnBoardChanged can ignore the change it just
    /// caused.
    /// </summary>
    void NotifyChanged() => DataChanged?.Invoke(this);

    /// <summary>같은 앱의 다른 라벨판이 고쳤다는 알림 — 자기 것은 뺍니다.</summary>
    internal static event Action<LabelBoardPage>? DataChanged;

    bool _refreshQueued;
    /// <summary>
    /// Pixel fonts are shared by FitFont and PxFont and handed straight to cell styles and
    /// painting, so they stay alive until the page's Disposed handler frees them all together.
    /// </summary>
    readonly Dictionary<(float Size, FontStyle Style), Font> _fitFonts = [];
    readonly TextBox _stockBox = new()
    {
        Visible = false, TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
    };
    /// <summary>
    /// The grid row the overlay stock box is editing, or -1 when the box is closed; CommitStock
    /// reads it and resets it first.
    /// </summary>
    int _stockRow = -1;
    Font? _stockFont;
    /// <summary>
    /// The cell size _stockFont was fitted for; BeginStockEdit fits a new font only when the stock
    /// cell's size differs from this.
    /// </summary>
    Size _stockFontFor;
    /// <summary>
    /// Remembers FitFont results by text, box size, whole-pixel maximum and style; FitFont clears
    /// it past 2000 entries and ReloadLayout clears it outright.
    /// </summary>
    readonly Dictionary<(string Text, Size Box, int MaxPx, FontStyle Style), Font> _fitCache = [];

    /// <summary>
    /// Merges bursts of notifications into one redraw. It does nothing before the window handle
    /// exists because BeginInvoke needs one. The queued call skips the reload while a cell is being
    /// edited, the stock box is open or font mode is on, so typing is not thrown away, and it
    /// reloads the settings as well as the grid.
    /// </summary>
    void QueueRefresh()
    {
        if (_refreshQueued || IsDisposed || !IsHandleCreated) return;
        _refreshQueued = true;
        // 알림이 여러 번 와도 한 턴에 한 번만 다시 그립니다.
        BeginInvoke(() =>
        {
            _refreshQueued = false;
            if (!IsDisposed && Visible && !_grid.IsCurrentCellInEditMode
                && !_stockBox.Visible && !_fontMode) ReloadLayout();
        });
    }

    void OnBoardChanged(LabelBoardPage from)
    {
        // DataChanged is static, so every live board receives each change, including the board
        // that raised it.
        if (from != this) QueueRefresh();
    }

    void OnSyncRequested() => QueueRefresh();

    void OnPulled(AppDb db) => QueueRefresh();

    /// <summary>
    /// Splits a 24-bit 0xRRGGBB integer into its three bytes; for example, C(0x123456) gives red
    /// 0x12, green 0x34 and blue 0x56.
    /// </summary>
    static Color C(int rgb) => Color.FromArgb(rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF);
    private readonly Label _title = new()
    {
        AutoSize = true, Font = new("맑은 고딕", 20, FontStyle.Bold), ForeColor = C(0x0B1F3A), Padding = new(10, 10, 0, 0),
    };
    /// <summary>
    /// Ticks every 20 000 ms and runs only while the page is visible. Unlike QueueRefresh it calls
    /// RefreshAll without reloading the layout settings.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 20000 };

    /// <summary>
    /// Slot lists: "" is an empty slot (shown as "＋" when unlocked), a row holds an item FullName,
    /// a column holds a store name, and column index n becomes grid column "S{n}".
    /// </summary>
    List<string> _rows = [], _cols = [];
    /// <summary>
    /// True while RefreshAll pushes values into controls, so the Checked, SelectedIndexChanged and
    /// SelectionChanged handlers do not save those values back as user choices.
    /// </summary>
    bool _loading;

    /// <summary>테스트 전용 — 창 없이 제목과 후보 이름을 받아 '|'로 이은 선택을 돌려줍니다(null = 취소).</summary>
    internal static Func<string, IReadOnlyList<string>, string?>? PickForTest;

    /// <summary>
    /// Created on the first call to SaveFontsSoon, which also ties its final save and disposal to
    /// the page's Disposed event.
    /// </summary>
    System.Windows.Forms.Timer? _fontSave;
    // 고르는 창의 장부 품목·거래처 값 앞머리 — 고르면 라벨 품목·납품처를 만들어 넣습니다.
    internal const string LedgerItemKey = "p:", LedgerStoreKey = "s:";

    int _selRow = -1, _selCol = -1;  // 뺄 줄 — 한 번 눌러 고름(주황 외곽선), -1 = 선택 없음

    /// <summary>
    /// Keyed by the exact button text; UpdateEditButtons switches on the same strings, so renaming
    /// a button means changing both places.
    /// </summary>
    readonly Dictionary<string, Button> _editButtons = [];

    // 테스트 전용 — 삭제 확인 창 대신 답합니다.
    internal static Func<string, bool>? RemoveConfirmForTest;

    // 따로 포장하는 (업체, 품목) 칸과 원산지 글자색.
    HashSet<(string Store, string Item)> _split = [];
    /// <summary>
    /// Maps an origin word to its text colour; RefreshAll reloads it on each rebuild, and painting
    /// and the right-click menu read it.
    /// </summary>
    Dictionary<string, Color> _originColors = new(StringComparer.Ordinal);
    bool _rightClick;  // 방금 누른 게 오른쪽 클릭이었나 — 메뉴를 여는 동작을 왼쪽 클릭과 가르려고 적어 둡니다.

    /// <summary>
    /// The constructor builds the controls and subscribes to the static events, removing those
    /// subscriptions again on Disposed. It then calls LoadLayout before RefreshAll, because
    /// RefreshAll reloads the layout only when mirror mode changes.
    /// </summary>
    public LabelBoardPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        _date = new LabelDateBox(db, DateTime.Today);
        // Changing the date rebuilds the whole board, since quantities and the title depend on the
        // selected day.
        _date.DateChanged += (_, _) => RefreshAll();
        var top = _top;
        _editBar.WrapContents = true;
        top.Resize += (_, _) => FitTop();
        top.Layout += (_, _) =>
        {
            // FitTop runs later through BeginInvoke, so any height change it makes happens after
            // the current layout pass rather than inside it.
            if (IsHandleCreated) BeginInvoke(new Action(FitTop));
        };
        top.Controls.Add(_date);
        top.Controls.Add(_title);
        _lock.Click += (_, _) =>
        {
            // On a mirror PC the click is ignored; Locked is already always true there, and
            // RefreshAll also disables the button.
            if (!Mirror) SetLocked(!Locked);
        };
        top.Controls.Add(_lock);
        _focus.Click += (_, _) => FocusRequested?.Invoke(!_focused);
        _detach.Click += (_, _) => DetachRequested?.Invoke();
        _tip.SetToolTip(_detach, "판만 따로 창으로 띄웁니다 — 다른 모니터에 켜 두고, 이 창에서는 주문을 입력하세요. 입력하면 따로 띄운 판도 바로 바뀝니다.");
        DataChanged += OnBoardChanged;
        SiblingSync.SyncRequested += OnSyncRequested;
        SiblingSync.Pulled += OnPulled;
        Disposed += (_, _) =>
        {
            DataChanged -= OnBoardChanged;
            SiblingSync.SyncRequested -= OnSyncRequested;
            SiblingSync.Pulled -= OnPulled;
        };
        _tip.SetToolTip(_focus, "왼쪽 메뉴와 위 띠를 숨기고 판만 크게 봅니다. 마우스를 화면 왼쪽 끝으로 가져가거나 [↙ 기본 보기]를 누르면 돌아옵니다.");
        top.Controls.Add(_focus);
        top.Controls.Add(_detach);

        _theme.Items.AddRange(Themes.Select(t => (object)t.Name).ToArray());
        // The current theme is selected before the change handler is attached, so building the
        // page does not save a theme.
        _theme.SelectedItem = T.Name;
        _theme.SelectedIndexChanged += (_, _) =>
        {
            // RefreshAll re-selects the theme while _loading is true, so this guard keeps that
            // sync, and any mirror PC, from writing the setting back.
            if (_loading || Mirror) return;
            _db.SaveSetting(ThemeKey, Convert.ToString(_theme.SelectedItem) ?? Themes[0].Name);
            RefreshAll();
        };

        // Reacts only when a button becomes checked, so the pair's automatic uncheck does not
        // cause a second save. ReloadLayout then rebuilds the board before other boards are told.
        void PickStockMode(RadioButton b, string mode) => b.CheckedChanged += (_, _) =>
        {
            if (_loading || !b.Checked) return;
            SiblingSync.SetStockMode(_db, mode);
            ReloadLayout();
            NotifyChanged();
        };
        // Saves the chosen order source under its own settings key, then rebuilds this board and
        // notifies the other boards.
        void PickOrderSource(RadioButton b, string source) => b.CheckedChanged += (_, _) =>
        {
            if (_loading || !b.Checked) return;
            _db.SaveSetting("label.board.order_source", source);
            RefreshAll();
            NotifyChanged();
        };
        PickStockMode(_ownStock, "own");
        PickOrderSource(_ledgerOrders, "ledger");
        PickOrderSource(_labelOrders, "label");
        _orderMode.Controls.Add(_ledgerOrders);
        _orderMode.Controls.Add(_labelOrders);
        _tip.SetToolTip(_ledgerOrders, "매출 입력으로 생기는 주문장(업체 × 품목 × 납품일)의 수량을 주문 칸에 저절로 넣습니다. 재고 칸은 적어 두지 않으면 장부 재고입니다.");
        _tip.SetToolTip(_labelOrders, "라벨출력기 '주문 입력'으로 넣은 주문을 씁니다(라벨출력기를 쓰는 매장).");
        PickStockMode(_extStock, "external");
        _stockMode.Controls.Add(_ownStock);
        _stockMode.Controls.Add(_extStock);
        _tip.SetToolTip(_ownStock, "이 장부의 재고로 판을 씁니다(기본). 재고는 여기서 고칩니다.");
        _tip.SetToolTip(_extStock, "판(품목·납품처)은 이 PC 것 그대로, 같은 품목의 재고 칸만 작업장 PC(라벨출력기)가 보낸 값으로 보여 줍니다. 그 재고는 작업장에서 고칩니다.");

        var colorRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0), MinimumSize = new Size(0, 60) };
        colorRow.Controls.Add(new Label { Text = "색:", AutoSize = true, Font = new("맑은 고딕", 13, FontStyle.Bold), Padding = new(10, 16, 0, 0) });
        colorRow.Controls.Add(_theme);
        var originButton = new Button
        {
            Text = "🎨 원산지 색", AutoSize = true, Height = 44, FlatStyle = FlatStyle.Flat,
            Font = new("맑은 고딕", 12, FontStyle.Bold), BackColor = Color.FromArgb(226, 232, 240),
            Margin = new(8, 10, 0, 0), Cursor = Cursors.Hand,
        };
        originButton.Click += (_, _) => ShowOriginColors();
        _tip.SetToolTip(originButton, "품목 이름 끝 원산지 글자색 — 중국산 빨강, 수입산·혼합 등도 정할 수 있습니다");
        colorRow.Controls.Add(originButton);
        top.Controls.Add(colorRow);

        // Each button's label is also its key in _editButtons and in UpdateEditButtons.
        foreach (var (text, act) in new (string, Action)[]
        {
            ("▲ 줄 위로", () => MoveRow(-1)), ("▼ 줄 아래로", () => MoveRow(1)),
            ("◀ 칸 왼쪽", () => MoveCol(-1)), ("▶ 칸 오른쪽", () => MoveCol(1)),
            ("＋ 줄", AddRow), ("－ 줄", RemoveRow), ("＋ 칸", AddCol), ("－ 칸", RemoveCol),
        })
        {
            var button = new Button
            {
                Text = text, Height = 54, AutoSize = true, FlatStyle = FlatStyle.Flat,
                Font = new("맑은 고딕", 12.5f, FontStyle.Bold), BackColor = Color.FromArgb(226, 232, 240),
                Margin = new(4, 0, 0, 0), Cursor = Cursors.Hand,
            };
            button.Click += (_, _) => act();
            _editBar.Controls.Add(button);
            _editButtons[text] = button;
        }
        // Runs once at start, when no row or column is picked, so the move and remove buttons
        // begin disabled.
        UpdateEditButtons();
        _fontModeBtn.Click += (_, _) => SetFontMode(!_fontMode);
        _editBar.Controls.Add(_fontModeBtn);
        // The entry with empty text only marks where the _fontVal size label goes, between the
        // minus and plus buttons; sizes change in steps of 2 px.
        foreach (var (text, act) in new (string, Action)[]
        {
            ("글자 −", () => StepFont(-2)), ("", () => { }), ("+", () => StepFont(2)), ("기본으로", ResetFontSize),
        })
        {
            if (text.Length == 0)
            {
                _fontBar.Controls.Add(_fontVal);
                continue;
            }
            var button = new Button
            {
                Text = text, Height = 54, AutoSize = true, FlatStyle = FlatStyle.Flat,
                Font = new("맑은 고딕", 12.5f, FontStyle.Bold), BackColor = Color.FromArgb(254, 243, 199),
                Margin = new(4, 0, 0, 0), Cursor = Cursors.Hand,
            };
            button.Click += (_, _) => act();
            _fontBar.Controls.Add(button);
        }
        _editBar.Controls.Add(_fontBar);
        top.Controls.Add(_editBar);
        top.Controls.Add(_stockNote);
        // The stock note is moved right after the title in the flow order, and the off-board note
        // right after that.
        top.Controls.SetChildIndex(_stockNote, top.Controls.IndexOf(_title) + 1);
        top.Controls.Add(_offBoardNote);
        top.Controls.SetChildIndex(_offBoardNote, top.Controls.IndexOf(_stockNote) + 1);
        top.Controls.Add(_mirrorNote);
        top.Controls.Add(_stockMode);
        top.Controls.Add(_orderMode);
        _tip.SetToolTip(_fontModeBtn, "켜고 칸이나 제목(업체 이름)을 누르세요 — Ctrl·Shift·끌기로 여러 칸. − / + 로 글자 크기, [기본으로]는 자동 크기.");

        var hint = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, WrapContents = false, Padding = new(12, 6, 0, 0) };
        hint.Controls.Add(new Label
        {
            Text = "재고 칸(노랑)을 눌러 숫자 넣기", AutoSize = true, ForeColor = Color.FromArgb(71, 85, 105),
            Font = new("맑은 고딕", 11), Margin = Padding.Empty,
        });
        var info = UiHelpers.InfoMark("재고 칸(노랑)은 눌러서 숫자 넣기 — 장부 화면 재고와 같이 바뀝니다.\n합계 · 남음(재고 − 합계, 모자라면 주황)\n주문 칸 오른쪽 클릭 = 따로 포장(재고 145/11)\n품목 칸 오른쪽 클릭 = 원산지 글자색\n🔓 편집에서 품목·업체 이름 칸을 누르면 고르기\n'색'에서 판 색 바꾸기");
        info.Font = new("맑은 고딕", 12);
        hint.Controls.Add(info);
        // The Fill grid is added first so that the later top and bottom docks claim their space
        // before it, and the grid takes what is left.
        Controls.Add(_grid);
        Controls.Add(hint);
        Controls.Add(top);

        _grid.DefaultCellStyle.SelectionBackColor = C(0x2563EB);
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;
        _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.CellClick += (_, e) =>
        {
            // A right click also raises CellClick after CellMouseDown has set the flag, so that
            // click is swallowed here instead of opening a picker.
            if (_rightClick)
            {
                _rightClick = false;
                return;
            }
            // Clicking any non-Item cell clears a picked row or column outline; Item clicks keep
            // it because OnCellClick decides the selection itself.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name != "Item"
                && (_selRow >= 0 || _selCol >= 0))
                SelectLine(-1, -1);
            OnCellClick(e.RowIndex, e.ColumnIndex);
        };
        _grid.CellMouseDown += (_, e) => _rightClick = e.Button == MouseButtons.Right;
        _grid.CellMouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) ShowSplitMenu(e.RowIndex, e.ColumnIndex);
        };
        // SelectedRow and SelectedCol fall back to the current cell, so moving it can enable or
        // disable the move and remove buttons.
        _grid.CurrentCellChanged += (_, _) => UpdateEditButtons();
        _grid.ColumnHeaderMouseClick += (_, e) => OnHeaderClick(e.ColumnIndex);
        // A double click passes replace = true, so the picker opens even on a filled slot; the
        // first click of the pair has already selected the line.
        _grid.CellDoubleClick += (_, e) => OnCellClick(e.RowIndex, e.ColumnIndex, true);
        _grid.ColumnHeaderMouseDoubleClick += (_, e) => OnHeaderClick(e.ColumnIndex, true);
        _grid.CellEndEdit += (_, e) => OnStockEdited(e.RowIndex, e.ColumnIndex);
        _grid.Controls.Add(_stockBox);
        _stockBox.KeyDown += (_, e) =>
        {
            // Tab, Enter and Down save and move to the next row that holds an item, which lets
            // stock be entered down the column.
            if (e.KeyCode is Keys.Tab or Keys.Enter or Keys.Down)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                CommitStock(true);
                return;
            }
            if (e.KeyCode == Keys.Up)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                CommitStock(false, true);
                return;
            }
            // Escape hides the box and clears _stockRow before focus moves, so the Leave event
            // that follows finds the box hidden and saves nothing.
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                _stockBox.Visible = false;
                _stockRow = -1;
                _grid.Focus();
            }
        };
        // Leaving, scrolling or resizing saves the open value, because the overlay box would no
        // longer sit over its cell.
        _stockBox.Leave += (_, _) => CommitStock(false);
        _grid.Scroll += (_, _) => CommitStock(false);
        _grid.Resize += (_, _) => CommitStock(false);
        _grid.KeyPress += (_, e) =>
        {
            // Typing a digit while a stock cell is current opens the overlay with that digit as
            // its start text, so the keystroke is not lost.
            if (char.IsDigit(e.KeyChar) && _grid.CurrentCell is { RowIndex: >= 0 } cell
                && _grid.Columns[cell.ColumnIndex].Name == "Stock")
            {
                e.Handled = true;
                BeginStockEdit(cell.RowIndex, e.KeyChar.ToString());
            }
        };
        _grid.CellFormatting += (_, e) =>
        {
            // 재고 0은 빈 칸으로 보입니다.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Stock"
                && Convert.ToString(e.Value)?.Trim() == "0")
            {
                // Only the display changes; the cell value stays "0", and BeginStockEdit likewise
                // opens a "0" stock as an empty box.
                e.Value = "";
                e.FormattingApplied = true;
            }
        };
        // A second Resize handler refits the row heights and fonts after the first one has saved
        // any open stock edit.
        _grid.Resize += (_, _) => FitSizes();
        _grid.DataError += (_, e) => e.ThrowException = false;
        _grid.CellPainting += OnCellPainting;
        _grid.SelectionChanged += (_, _) =>
        {
            if (!_fontMode || _loading) return;
            // In font mode, a plain click or drag (no Ctrl or Shift) on cells drops any picked
            // headers, so the targets become just those cells.
            if ((ModifierKeys & (Keys.Control | Keys.Shift)) == 0 && _grid.SelectedCells.Count > 0 && _selHeads.Count > 0)
            {
                _selHeads.Clear();
                _grid.Invalidate();
            }
            ShowFontValue();
        };
        Disposed += (_, _) =>
        {
            foreach (var font in _fitFonts.Values) font.Dispose();
        };
        _grid.EditingControlShowing += (_, e) =>
        {
            // The grid's own edit box gets a bold font of min(55% of cell height, width ÷ 2.3) px,
            // clamped to 12–80. A 100 × 120 cell gives min(55, 52.2) = 52.2 px.
            if (e.Control is not TextBox box || _grid.CurrentCell == null) return;
            var r = _grid.GetCellDisplayRectangle(_grid.CurrentCell.ColumnIndex, _grid.CurrentCell.RowIndex, false);
            float px = Math.Clamp(Math.Min(r.Height * 0.55f, r.Width / 2.3f), 12f, 80f);
            box.Font = new Font("맑은 고딕", px, FontStyle.Bold, GraphicsUnit.Pixel);
            box.TextAlign = HorizontalAlignment.Center;
        };
        _refresh.Tick += (_, _) =>
        {
            // Skips the same cases as QueueRefresh, so a timed rebuild never replaces rows while
            // the user is typing or picking font targets.
            if (Visible && !_grid.IsCurrentCellInEditMode && !_stockBox.Visible && !_fontMode) RefreshAll();
        };
        VisibleChanged += (_, _) =>
        {
            if (!IsDisposed) _refresh.Enabled = Visible;
        };
        Disposed += (_, _) => _tip.Dispose();
        _refresh.Start();
        Disposed += (_, _) => _refresh.Dispose();
        LoadLayout();
        RefreshAll();
    }

    internal LabelDateBox DateBox => _date;

    /// <summary>
    /// A mirror PC is always locked; otherwise only the exact stored value "0" unlocks the board.
    /// </summary>
    bool Locked => Mirror || _db.GetSetting(LockKey, "") != "0";

    /// <summary>
    /// Uses a 16 pt title below 1500 px width and 20 pt otherwise, and caps the edit bar at width −
    /// 30 (at least 200) so it wraps. Height is the larger of the preferred height and the lowest
    /// visible child's bottom, plus 10, and never below 70; with a bottom of 130 the strip becomes
    /// 140.
    /// </summary>
    void FitTop()
    {
        int width = _top.ClientSize.Width;
        if (width <= 0) return;
        float titlePt = width < 1500 ? 16f : 20f;
        if (Math.Abs(_title.Font.Size - titlePt) > 0.1f) _title.Font = new Font("맑은 고딕", titlePt, FontStyle.Bold);
        _editBar.MaximumSize = new Size(Math.Max(200, width - 30), 0);
        int bottom = _top.Controls.Cast<Control>().Where(c => c.Visible)
            .Select(c => c.Bottom + c.Margin.Bottom).DefaultIfEmpty(0).Max() + _top.Padding.Bottom;
        int height = Math.Max(70, Math.Max(_top.GetPreferredSize(new Size(width, 0)).Height, bottom) + 10);
        if (_top.Height != height) _top.Height = height;
    }

    /// <summary>칸에 들어가는 가장 큰 글꼴 — 먼저 낱말이 끊기지 않는 크기, 없으면 줄만 맞는 크기.</summary>
    Font FitFont(Graphics g, string text, Size box, float maxPx, FontStyle style)
    {
        // The key truncates maxPx to a whole number, so maxima that floor to the same value share
        // one cached result.
        var key = (text, box, (int)maxPx, style);
        if (_fitCache.TryGetValue(key, out var cached)) return cached;

        Font Get(float px)
        {
            if (!_fitFonts.TryGetValue((px, style), out var font))
            {
                font = new Font("맑은 고딕", px, style, GraphicsUnit.Pixel);
                _fitFonts[(px, style)] = font;
            }
            return font;
        }

        bool Fits(Font font, bool wholeWords) =>
            TextRenderer.MeasureText(g, text, font, new Size(box.Width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height <= box.Height
            && (!wholeWords || text.Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .All(w => TextRenderer.MeasureText(g, w, font, Size.Empty, TextFormatFlags.NoPrefix).Width <= box.Width));

        float start = MathF.Floor(maxPx);
        Font? found = null;
        for (float px = start; px >= Math.Max(9d, Math.Floor(start * 0.6f)) && found == null; px--)
            if (Fits(Get(px), true)) found = Get(px);
        for (float px = start; px >= 9f && found == null; px--)
            if (Fits(Get(px), false)) found = Get(px);
        found ??= Get(9f);
        if (_fitCache.Count > 2000) _fitCache.Clear();
        _fitCache[key] = found;
        return found;
    }

    /// <summary>
    /// Reads both slot lists and font overrides through SlotKey; a missing or unreadable list
    /// becomes DefaultRows or DefaultCols empty slots.
    /// </summary>
    void LoadLayout()
    {
        _rows = Read(SlotKey(_db, RowsKey), DefaultRows);
        _cols = Read(SlotKey(_db, ColsKey), DefaultCols);
        _fontOv = ReadFonts(_db);
    }

    /// <summary>
    /// Clears the fit cache along with reloading, so painting re-measures text with the sizes the
    /// reloaded settings give.
    /// </summary>
    internal void ReloadLayout()
    {
        LoadLayout();
        _fitCache.Clear();
        RefreshAll();
    }

    /// <summary>
    /// An empty or malformed value gives an empty map, and a good one is copied into an
    /// ordinal-compare dictionary like the one the page keeps.
    /// </summary>
    internal static Dictionary<string, int> ReadFonts(AppDb db)
    {
        try
        {
            var raw = db.GetSetting(SlotKey(db, FontsKey), "");
            if (raw.Length > 0 && JsonSerializer.Deserialize<Dictionary<string, int>>(raw) is { } fonts)
                return new Dictionary<string, int>(fonts, StringComparer.Ordinal);
        }
        catch (JsonException) { }
        return new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>품목 이름이 바뀌면 판의 줄·글자 크기·라벨 칸 설정도 새 이름으로 옮깁니다.</summary>
    internal static void RenameItem(AppDb db, string oldFull, string newFull)
    {
        if (oldFull.Length == 0 || oldFull == newFull) return;
        if (db.GetSetting(RowsKey, "").Length > 0)
        {
            var rows = ReadSlots(db, RowsKey, DefaultRows);
            if (rows.Contains(oldFull))
                db.SaveSetting(RowsKey, JsonSerializer.Serialize(rows.Select(r => r == oldFull ? newFull : r).ToList(), Readable));
        }
        var fonts = ReadFontsRaw(db.GetSetting(FontsKey, ""));
        if (fonts.Count > 0)
        {
            var renamed = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var (key, px) in fonts)
            {
                var newKey = key == "i:" + oldFull ? "i:" + newFull
                    : key.StartsWith("n:" + oldFull + "|", StringComparison.Ordinal) ? "n:" + newFull + key.Substring(2 + oldFull.Length)
                    : key;
                renamed.TryAdd(newKey, px);
            }
            // Saves only when some key actually changed, compared in order, which avoids a
            // pointless write and notification.
            if (!renamed.Keys.SequenceEqual(fonts.Keys))
                db.SaveSetting(FontsKey, JsonSerializer.Serialize(renamed, Readable));
        }
        var slots = LabelItemBoard.Parse(db.GetSetting("label.item_slots", ""));
        // The item's entry in label.item_slots moves to the new name, but TryAdd will not
        // overwrite an entry that already exists for the new name.
        if (slots.Remove(oldFull, out var slot))
        {
            slots.TryAdd(newFull, slot);
            db.SaveSetting("label.item_slots", LabelItemBoard.Format(slots));
        }
    }

    /// <summary>
    /// Does the same parsing as ReadFonts but on a raw string, so RenameItem can read the unmapped
    /// FontsKey rather than the mirror key.
    /// </summary>
    static Dictionary<string, int> ReadFontsRaw(string raw)
    {
        try
        {
            if (raw.Length > 0 && JsonSerializer.Deserialize<Dictionary<string, int>>(raw) is { } fonts)
                return new Dictionary<string, int>(fonts, StringComparer.Ordinal);
        }
        catch (JsonException) { }
        return new Dictionary<string, int>(StringComparer.Ordinal);
    }

    /// <summary>
    /// An empty JSON list is treated like a missing one, so callers always get at least one slot
    /// and the board never has zero rows or columns.
    /// </summary>
    internal static List<string> ReadSlots(AppDb db, string key, int count)
    {
        var raw = db.GetSetting(key, "");
        if (raw.Length > 0)
        {
            try
            {
                if (JsonSerializer.Deserialize<List<string>>(raw) is { Count: > 0 } slots) return slots;
            }
            catch (JsonException) { }
        }
        return Enumerable.Repeat("", count).ToList();
    }

    /// <summary>
    /// Writes the plain keys, then notifies other boards, which reload the layout through their
    /// queued refresh.
    /// </summary>
    void SaveLayout()
    {
        _db.SaveSetting(RowsKey, JsonSerializer.Serialize(_rows, Readable));
        _db.SaveSetting(ColsKey, JsonSerializer.Serialize(_cols, Readable));
        NotifyChanged();
    }

    internal void SetLocked(bool locked)
    {
        _db.SaveSetting(LockKey, locked ? "1" : "0");
        // Clears a picked row or column so no outline remains. RefreshAll then hides or shows the
        // edit bar and turns font mode off if the board is now locked.
        _selRow = _selCol = -1;
        RefreshAll();
        UpdateEditButtons();
    }

    internal int RebuildCountForTest { get; private set; }

    /// <summary>
    /// Any open stock edit is saved first, because the rows are about to be rebuilt and _stockRow
    /// would point at the wrong row. The layout is reloaded only when entering or leaving mirror
    /// mode. The column order is Item, Stock, S0…Sn, Sum, Left, with one row per _rows slot and a
    /// final sum row.
    /// </summary>
    public void RefreshAll()
    {
        RebuildCountForTest++;
        if (_stockBox.Visible) CommitStock(false);
        _loading = true;
        bool mirror = Mirror;
        if (mirror || _wasMirror) LoadLayout();
        _wasMirror = mirror;
        // The stock-source buttons appear only on a head-office PC that has a branch and has
        // labels enabled; the order-source buttons need labels and must not be inside the label
        // printer.
        bool hqWithBranch = _db.GetSetting("sync.role", "") == "hq" && _db.GetSetting("sync.has_branch", "") == "1";
        bool labels = LabelFeature.Enabled(_db);
        _stockMode.Visible = hqWithBranch && labels;
        _orderMode.Visible = !_inLabelPrinter && labels;

        void StyleModeButton(RadioButton b)
        {
            b.BackColor = b.Checked ? C(0xDBEAFE) : Color.White;
            b.ForeColor = b.Checked ? C(0x0B1F3A) : C(0x64748B);
            b.FlatAppearance.BorderColor = b.Checked ? C(0x2563EB) : C(0xCBD5E1);
            b.FlatAppearance.BorderSize = b.Checked ? 2 : 1;
        }

        bool ledger = BoardSources.OrderSource(_db) == "ledger";
        _ledgerOrders.Checked = ledger;
        _labelOrders.Checked = !ledger;
        foreach (var b in new[] { _ledgerOrders, _labelOrders }) StyleModeButton(b);
        bool external = SiblingSync.StockMode(_db) == "external";
        _extStock.Checked = external;
        _ownStock.Checked = !external;
        foreach (var b in new[] { _ownStock, _extStock }) StyleModeButton(b);

        var mirrorAt = _db.GetSetting("label.mirror.at", "");
        // Shows a fixed slice of the stored mirror time when it has at least 16 characters, a
        // "nothing received yet" note when it is empty, and no suffix otherwise.
        _mirrorNote.Text = "📺 " + MirrorNote + (mirrorAt.Length >= 16 ? " · " + mirrorAt.Substring(5, 11) + " 판"
            : mirrorAt.Length == 0 ? " · 아직 받은 판 없음" : "");
        _mirrorNote.Visible = mirror;
        _lock.Enabled = !mirror;
        _theme.Enabled = !mirror;
        // Re-selects the theme name only when it differs; _loading is already true, so the combo's
        // change handler does not save it.
        if (Convert.ToString(_theme.SelectedItem) != T.Name) _theme.SelectedItem = T.Name;
        bool locked = Locked;
        _lock.Text = mirror ? "📺 작업장 판" : locked ? "🔒 잠김" : "🔓 편집 중";
        _lock.BackColor = Color.White;
        _lock.FlatAppearance.BorderColor = !mirror && !locked ? C(0xEA580C) : C(0xCBD5E1);
        _lock.FlatAppearance.BorderSize = !mirror && !locked ? 3 : 1;

        var theme = T;
        _grid.BackgroundColor = theme.Back;
        _grid.GridColor = theme.Line;
        _grid.DefaultCellStyle.BackColor = theme.Back;
        _grid.DefaultCellStyle.ForeColor = theme.Text;
        _grid.DefaultCellStyle.SelectionBackColor = theme.Select.IsEmpty ? C(0x2563EB) : theme.Select;
        _grid.DefaultCellStyle.SelectionForeColor = theme.Select.IsEmpty ? Color.White : theme.Text;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = theme.StoreBack;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = theme.StoreText;
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = theme.StoreBack;
        _lock.ForeColor = C(0x0B1F3A);
        _editBar.Visible = !locked;
        if (locked && _fontMode) SetFontModeCore(false);
        _grid.MultiSelect = _fontMode;
        _title.Text = $"{_date.Value:M월 d일 (ddd)} 재고주문판";
        bool shopStock = SiblingSync.StockFromShop(_db);
        _stockNote.Text = shopStock ? "🏭 " + SiblingSync.ShopStockLine(_db, null) : "";
        _stockNote.Visible = shopStock;
        FitTop();

        var (items, orders) = BoardData(_db, _date.Day);
        _split = BoardSplit.ReadSplit(_db.GetSetting(SlotKey(_db, "label.board.split"), ""));
        _originColors = BoardSplit.ReadOriginColors(_db.GetSetting(SlotKey(_db, "label.board.origin_colors"), ""));
        // qty gives one cell's total per (item, store). itemQty totals every order of the item,
        // including stores that have no column. For orders S1 3, S2 2 and off-board X 4, the cells
        // show 3 and 2, but 9 goes to BoardNumbers.Of.
        var qty = orders.GroupBy(o => (o.Item, o.Store)).ToDictionary(g => g.Key, g => g.Sum(o => o.Qty));
        var itemQty = orders.GroupBy(o => o.Item).ToDictionary(g => g.Key, g => g.Sum(o => o.Qty), StringComparer.Ordinal);
        // Column headers use the short store names, falling back to the full name for any store
        // missing from the returned map.
        var shortNames = LabelLogic.ShortStoreNames(_cols.Where(c => c.Length > 0));
        _offBoardNote.Text = OffBoardNote(orders, _cols);
        _offBoardNote.Visible = _offBoardNote.Text.Length > 0;
        FitTop();

        // The current cell is remembered by index and restored after the rebuild when it is still
        // in range; otherwise the selection is cleared.
        int curRow = _grid.CurrentCell?.RowIndex ?? -1;
        int curCol = _grid.CurrentCell?.ColumnIndex ?? -1;
        _grid.SuspendLayout();
        _grid.Columns.Clear();
        _grid.Rows.Clear();
        var itemCol = Col("Item", "품목 / 업체", 1.7f, true);
        itemCol.DefaultCellStyle.BackColor = theme.ItemBack;
        itemCol.DefaultCellStyle.ForeColor = theme.ItemText;
        itemCol.DefaultCellStyle.SelectionBackColor = theme.ItemBack;
        itemCol.DefaultCellStyle.SelectionForeColor = theme.ItemText;
        var stockCol = Col("Stock", "재고", 1f, true);
        stockCol.DefaultCellStyle.BackColor = theme.StockBack;
        stockCol.DefaultCellStyle.ForeColor = theme.StockText;
        stockCol.HeaderCell.Style.BackColor = theme.StockBack;
        stockCol.HeaderCell.Style.ForeColor = theme.StockText;
        if (shopStock) stockCol.ToolTipText = ShopStockTip;
        for (int s = 0; s < _cols.Count; s++)
        {
            var store = _cols[s];
            // An empty slot's header is "＋" while unlocked and blank while locked, so clicking it
            // opens the store picker.
            var storeCol = Col($"S{s}", store.Length == 0 ? locked ? "" : "＋" : shortNames.GetValueOrDefault(store, store), 1f, true);
            if (store.Length == 0)
            {
                storeCol.HeaderCell.Style.BackColor = theme.Empty;
                storeCol.HeaderCell.Style.ForeColor = theme.Text;
            }
        }
        var sumCol = Col("Sum", "합계", 1f, true);
        sumCol.DefaultCellStyle.BackColor = theme.SumBack;
        sumCol.DefaultCellStyle.ForeColor = theme.SumText;
        sumCol.HeaderCell.Style.BackColor = theme.SumBack;
        sumCol.HeaderCell.Style.ForeColor = theme.SumText;
        var leftCol = Col("Left", "남음", 1f, true);
        leftCol.DefaultCellStyle.BackColor = theme.LeftBack;
        leftCol.DefaultCellStyle.ForeColor = theme.LeftText;
        leftCol.HeaderCell.Style.BackColor = theme.LeftBack;
        leftCol.HeaderCell.Style.ForeColor = theme.LeftText;

        var colSums = new int[_cols.Count];
        foreach (var key in _rows)
        {
            var row = _grid.Rows[_grid.Rows.Add()];
            // An empty slot or an item missing from the board items (for example, deactivated)
            // becomes a placeholder row with read-only stock and no Tag. Stock edits and the
            // right-click menu need a LabelItem Tag, so they skip these rows.
            if (key.Length == 0 || !items.TryGetValue(key, out var item))
            {
                row.Cells["Item"].Value = key.Length == 0 ? locked ? "" : "＋ 품목" : key + " (없음)";
                row.Cells["Item"].Style.BackColor = theme.Empty;
                row.Cells["Stock"].ReadOnly = true;
                row.Cells["Stock"].Style.BackColor = theme.Empty;
                continue;
            }
            row.Cells["Item"].Value = RowLabel(item);
            row.Cells["Stock"].Value = item.Stock;
            if (shopStock) row.Cells["Stock"].ToolTipText = ShopStockTip;
            int total = itemQty.GetValueOrDefault(key);
            int split = 0;
            for (int s = 0; s < _cols.Count; s++)
            {
                // Empty column slots always count 0, even if some order has an empty store name.
                int n = _cols[s].Length == 0 ? 0 : qty.GetValueOrDefault((key, _cols[s]));
                var cell = row.Cells[$"S{s}"];
                cell.Value = n > 0 ? n.ToString() : "";
                colSums[s] += n;
                // Quantities in split cells are added into split and passed to BoardNumbers.Of
                // with the row total; the cell text takes the split colour.
                if (_cols[s].Length > 0 && _split.Contains((_cols[s], key)))
                {
                    split += n;
                    cell.Style.ForeColor = BoardSplit.SplitColor;
                    cell.Style.SelectionForeColor = BoardSplit.SplitColor;
                    cell.ToolTipText = "따로 포장 — 재고 '/' 뒤 숫자에서 나갑니다(오른쪽 클릭으로 풀기)";
                }
            }
            var (sum, left, isShort) = BoardNumbers.Of(item.Stock ?? "", total, split);
            row.Cells["Sum"].Value = sum;
            row.Cells["Left"].Value = left;
            if (isShort)
            {
                row.Cells["Left"].Style.BackColor = theme.Short;
                row.Cells["Left"].Style.ForeColor = Color.White;
            }
            row.Tag = item;
        }
        // The sum row adds only board columns, so its Sum can be smaller than the sum of the row
        // Sums when orders come from off-board stores.
        var sumRow = _grid.Rows[_grid.Rows.Add()];
        sumRow.Cells["Item"].Value = "합계";
        sumRow.Cells["Stock"].ReadOnly = true;
        for (int s = 0; s < _cols.Count; s++)
            sumRow.Cells[$"S{s}"].Value = colSums[s] > 0 ? colSums[s].ToString() : "";
        sumRow.Cells["Sum"].Value = colSums.Sum() > 0 ? colSums.Sum().ToString() : "";
        foreach (DataGridViewCell cell in sumRow.Cells)
        {
            cell.Style.BackColor = theme.SumBack;
            cell.Style.ForeColor = theme.SumText;
        }
        _grid.ResumeLayout();
        FitSizes();
        if (curRow >= 0 && curRow < _grid.Rows.Count && curCol >= 0 && curCol < _grid.Columns.Count)
        {
            // Setting CurrentCell can throw InvalidOperationException when the grid refuses the
            // change, so the restore is simply skipped then.
            try { _grid.CurrentCell = _grid.Rows[curRow].Cells[curCol]; }
            catch (InvalidOperationException) { }
        }
        else
        {
            _grid.CurrentCell = null;
            _grid.ClearSelection();
        }
        _loading = false;
    }

    /// <summary>
    /// A non-blank alias wins. Otherwise the name is followed by a newline and the origin, then a
    /// space and the spec unless the name already contains it. Name "Apple", Origin "Chile", Spec
    /// "5kg" gives "Apple\nChile 5kg".
    /// </summary>
    internal static string RowLabel(LabelItem item) =>
        (item.Alias ?? "").Trim().Length > 0
            ? item.Alias!.Trim()
            : item.Name + (item.Origin.Length > 0 ? "\n" + item.Origin : "")
              + (item.Spec.Length > 0 && !item.Name.Contains(item.Spec) ? " " + item.Spec : "");

    DataGridViewTextBoxColumn Col(string name, string header, float weight, bool readOnly)
    {
        // Columns share the width by FillWeight, so the 1.7 item column gets 170 against 100 for
        // the others, and user sorting is off.
        var column = new DataGridViewTextBoxColumn
        {
            Name = name, HeaderText = header, ReadOnly = readOnly, SortMode = DataGridViewColumnSortMode.NotSortable,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = weight * 100f,
        };
        column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _grid.Columns.Add(column);
        return column;
    }

    /// <summary>
    /// Sizes rows, headers and fonts from the grid size. For a 1300 × 900 grid with 8 rows and 13
    /// columns: firstRowH = 810/8 = 101, colW = 1300/12.7 ≈ 102.4, header font min(30.3, 22.3) =
    /// 22.3 px, header height 73, rowH = 825/8 = 103, number font min(63.9, 49.9) = 49.9 px, and
    /// item font min(33.0, 26.8) = 26.8 px.
    /// </summary>
    void FitSizes()
    {
        if (_grid.Rows.Count == 0 || _grid.Height <= 0) return;
        int firstRowH = Math.Clamp((_grid.Height - 90) / Math.Max(1, _grid.Rows.Count), 44, 140);
        float colUnits = Math.Max(1f, _grid.Columns.Count - 1 + 0.7f);
        float colW = _grid.Width / colUnits;
        var headFont = new Font("맑은 고딕", Math.Clamp(Math.Min(firstRowH * 0.3f, colW / 4.6f), 11f, 30f), FontStyle.Bold, GraphicsUnit.Pixel);
        int headH = (int)Math.Max(70f, headFont.Size * 3.3f);
        int rowH = Math.Clamp((_grid.Height - headH - 2) / Math.Max(1, _grid.Rows.Count), 44, 140);
        var numFont = new Font("맑은 고딕", Math.Clamp(Math.Min(rowH * 0.62f, colW / 2.05f), 14f, 90f), FontStyle.Bold, GraphicsUnit.Pixel);
        _grid.ColumnHeadersHeight = headH;
        _grid.ColumnHeadersDefaultCellStyle.Font = headFont;
        _grid.DefaultCellStyle.Font = numFont;
        _grid.RowTemplate.Height = rowH;
        foreach (DataGridViewRow row in _grid.Rows) row.Height = rowH;
        var itemFont = new Font("맑은 고딕", Math.Clamp(Math.Min(rowH * 0.32f, colW * 1.7f / 6.5f), 12f, 36f), FontStyle.Bold, GraphicsUnit.Pixel);
        if (_grid.Columns.Contains("Item")) _grid.Columns["Item"]!.DefaultCellStyle.Font = itemFont;
        if (_grid.Columns.Contains("Item"))
            _grid.Columns["Item"]!.HeaderCell.Style.Font = new Font("맑은 고딕",
                Math.Clamp(Math.Min(headFont.Size, colW * 1.7f / 6.6f), 11f, 30f), FontStyle.Bold, GraphicsUnit.Pixel);
        _numPx = numFont.Size;
        _itemPx = itemFont.Size;
        _headPx = headFont.Size;
        _itemHeadPx = _grid.Columns.Contains("Item")
            ? _grid.Columns["Item"]!.HeaderCell.Style.Font?.Size ?? headFont.Size
            : headFont.Size;
        // Saved overrides are applied after the base sizes are set, so an override always wins
        // over the automatic size.
        ApplyFontOverrides();
    }

    /// <summary>
    /// Uses the same font cache as FitFont, so an override size creates at most one bold font,
    /// which the Disposed handler frees.
    /// </summary>
    Font PxFont(float px)
    {
        if (!_fitFonts.TryGetValue((px, FontStyle.Bold), out var font))
        {
            font = new Font("맑은 고딕", px, FontStyle.Bold, GraphicsUnit.Pixel);
            _fitFonts[(px, FontStyle.Bold)] = font;
        }
        return font;
    }

    string? RowKey(int row)
    {
        if (row < 0 || row >= _grid.Rows.Count) return null;
        // Rows past the slot list, which is only the sum row, use the fixed key "#합계"; empty slots
        // return null and cannot hold an override.
        if (row >= _rows.Count) return "#합계";
        return _rows[row].Length > 0 ? _rows[row] : null;
    }

    string? HeadKey(string colName)
    {
        // "S3" maps to the store in slot 3, or null when that slot is empty or missing. "Stock"
        // and "Sum" fail the number parse and become "#Stock" and "#Sum".
        if (colName.StartsWith('S') && int.TryParse(colName.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var slot))
            return slot < _cols.Count && _cols[slot].Length > 0 ? _cols[slot] : null;
        return "#" + colName;
    }

    /// <summary>
    /// Item cells get "i:" plus the row key, and other cells get "n:row|head". The sum row's Sum
    /// cell becomes "n:#합계|#Sum", and an item row under an empty store column has no key.
    /// </summary>
    string? CellKey(int row, int col)
    {
        var rowKey = RowKey(row);
        if (rowKey == null || col < 0 || col >= _grid.Columns.Count) return null;
        var name = _grid.Columns[col].Name;
        if (name == "Item") return "i:" + rowKey;
        var head = HeadKey(name);
        return head == null ? null : "n:" + rowKey + "|" + head;
    }

    /// <summary>
    /// Chooses which automatic size an unset key starts from: item cells, number cells, the item
    /// header, or the other headers.
    /// </summary>
    float BasePx(string key) =>
        key.StartsWith("i:", StringComparison.Ordinal) ? _itemPx
        : key.StartsWith("n:", StringComparison.Ordinal) ? _numPx
        : key == "h:#Item" ? _itemHeadPx
        : _headPx;

    int CurrentPx(string key) => _fontOv.TryGetValue(key, out var px) ? px : (int)Math.Round(BasePx(key));

    /// <summary>
    /// Only the Stock, Sum and Left headers take override fonts here; store headers and Item cells
    /// are drawn in OnCellPainting, which reads the overrides itself. A null font means the cell
    /// falls back to the column or grid default.
    /// </summary>
    void ApplyFontOverrides()
    {
        foreach (DataGridViewColumn column in _grid.Columns)
        {
            if (column.Name is "Stock" or "Sum" or "Left")
                column.HeaderCell.Style.Font = _fontOv.TryGetValue("h:#" + column.Name, out var headPx) ? PxFont(headPx) : null;
        }
        for (int r = 0; r < _grid.Rows.Count; r++)
        {
            foreach (DataGridViewCell cell in _grid.Rows[r].Cells)
            {
                if (_grid.Columns[cell.ColumnIndex].Name == "Item") continue;
                var key = CellKey(r, cell.ColumnIndex);
                var font = key != null && _fontOv.TryGetValue(key, out var cellPx) ? PxFont(cellPx) : null;
                // Assigns only on a change, and leaves cells with no style and no override alone,
                // so a rebuild does not give every cell its own style object.
                if (cell.Style.Font != font && (font != null || cell.HasStyle)) cell.Style.Font = font;
            }
        }
        _grid.Invalidate();
    }

    List<string> FontTargets()
    {
        var keys = new List<string>();
        foreach (DataGridViewCell cell in _grid.SelectedCells)
        {
            // Cells with no key, such as items under an empty column, are skipped, and each key
            // appears once however many cells map to it.
            if (CellKey(cell.RowIndex, cell.ColumnIndex) is { } key && !keys.Contains(key)) keys.Add(key);
        }
        foreach (var head in _selHeads)
        {
            if (!keys.Contains("h:" + head)) keys.Add("h:" + head);
        }
        return keys;
    }

    void SetFontMode(bool on)
    {
        // Font mode cannot start while locked; turning it off always works.
        if (on && Locked) return;
        SetFontModeCore(on);
        if (!on)
        {
            _grid.ClearSelection();
            _grid.Invalidate();
        }
        // Refreshes the size box, which shows "—" once the selection is cleared on leaving.
        ShowFontValue();
    }

    /// <summary>
    /// RefreshAll calls this directly to force font mode off without clearing the selection.
    /// Entering saves any open stock edit, and FitTop runs because the font bar changes the strip
    /// width.
    /// </summary>
    void SetFontModeCore(bool on)
    {
        _fontMode = on;
        _fontBar.Visible = on;
        _fontModeBtn.BackColor = on ? C(0xEA580C) : Color.FromArgb(226, 232, 240);
        _fontModeBtn.ForeColor = on ? Color.White : Color.Black;
        _fontModeBtn.Text = on ? "🔠 글자 크기 끝내기" : "🔠 글자 크기";
        _grid.MultiSelect = on;
        _selHeads.Clear();
        if (on) CommitStock(false);
        FitTop();
    }

    void ShowFontValue()
    {
        // One size shows as a number, differing sizes as "min~max" (for example "20~24"), and no
        // targets as "—".
        var sizes = FontTargets().Select(CurrentPx).ToList();
        _fontVal.Text = sizes.Count == 0 ? "—"
            : sizes.Min() == sizes.Max() ? sizes[0].ToString(CultureInfo.InvariantCulture)
            : $"{sizes.Min()}~{sizes.Max()}";
        _tip.SetToolTip(_fontVal, sizes.Count <= 1 ? "고른 칸의 글자 크기"
            : $"고른 칸 {sizes.Count}개 — 크기가 {_fontVal.Text}. − / + 는 각 칸을 같은 만큼 바꿉니다.");
    }

    void SaveFonts()
    {
        // An empty map is stored as "", which ReadFonts reads back as no overrides.
        _db.SaveSetting(FontsKey, _fontOv.Count == 0 ? "" : JsonSerializer.Serialize(_fontOv, Readable));
        NotifyChanged();
    }

    // 누를 때마다 저장하지 않고, 멈춘 뒤 한 번 저장합니다.
    void SaveFontsSoon()
    {
        if (_fontSave == null)
        {
            _fontSave = new System.Windows.Forms.Timer { Interval = 700 };
            _fontSave.Tick += (_, _) =>
            {
                _fontSave.Stop();
                SaveFonts();
            };
            Disposed += (_, _) =>
            {
                if (_fontSave.Enabled) SaveFonts();
                _fontSave.Dispose();
            };
        }
        _fontSave.Stop();
        _fontSave.Start();
    }

    internal void FlushFontSaveForTest()
    {
        if (_fontSave is { Enabled: true })
        {
            _fontSave.Stop();
            SaveFonts();
        }
    }

    /// <summary>
    /// Each target moves from its own current size and is clamped to 9–140; targets at 20 and 138
    /// with +2 become 22 and 140. Nothing is saved or redrawn when there are no targets, and 0 is
    /// returned.
    /// </summary>
    int StepFont(int delta)
    {
        var targets = FontTargets();
        foreach (var key in targets)
            _fontOv[key] = Math.Clamp(CurrentPx(key) + delta, 9, 140);
        if (targets.Count == 0) return 0;
        SaveFontsSoon();
        ApplyFontOverrides();
        ShowFontValue();
        return targets.Count;
    }

    void ResetFontSize()
    {
        var targets = FontTargets();
        if (targets.Count == 0) return;
        // Removing a key makes that cell or header go back to the automatic size from FitSizes.
        foreach (var key in targets) _fontOv.Remove(key);
        SaveFontsSoon();
        ApplyFontOverrides();
        ShowFontValue();
    }

    /// <summary>
    /// Marks a picked header or cell with a translucent fill and a thick frame inset by 3 px.
    /// </summary>
    static void MarkHead(Graphics g, Rectangle r)
    {
        using var brush = new SolidBrush(Color.FromArgb(48, 249, 115, 22));
        g.FillRectangle(brush, r);
        using var pen = new Pen(Color.FromArgb(234, 88, 12), 5f);
        g.DrawRectangle(pen, Rectangle.Inflate(r, -3, -3));
    }

    void PickHead(int col, bool add)
    {
        // Non-store columns such as Stock map to "#" keys and can be picked; only empty store
        // slots return null and are ignored.
        var key = HeadKey(_grid.Columns[col].Name);
        if (key == null) return;
        if (!add)
        {
            _selHeads.Clear();
            _grid.ClearSelection();
        }
        // Without a modifier, the selection becomes just this header. With Ctrl or Shift, a header
        // already picked is removed and one not picked is added.
        if (!_selHeads.Remove(key) || !add) _selHeads.Add(key);
        _grid.Invalidate();
        ShowFontValue();
    }

    /// <summary>
    /// Store and Item headers and Item cells are always drawn by hand with FitFont. Stock, Sum and
    /// Left values containing '/' are drawn in two colours. Other cells use default painting unless
    /// they need the font-mode mark or the line outline.
    /// </summary>
    void OnCellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.ColumnIndex < 0 || e.Graphics == null) return;
        var g = e.Graphics;
        var name = _grid.Columns[e.ColumnIndex].Name;
        bool head = e.RowIndex == -1 && (SlotOf(name) >= 0 || name == "Item");
        bool item = e.RowIndex >= 0 && name == "Item";
        bool outline = !_fontMode && IsOutlined(e.RowIndex, name);
        bool mark = e.RowIndex == -1 && _fontMode && HeadKey(name) is { } headKey && _selHeads.Contains(headKey);
        // In font mode, selected body cells show the mark; the selection background is left out
        // when they are painted.
        if (_fontMode && e.RowIndex >= 0 && (e.State & DataGridViewElementStates.Selected) != 0) mark = true;

        void Finish()
        {
            if (mark) MarkHead(g, e.CellBounds);
            if (outline) DrawOutline(g, e.CellBounds, e.RowIndex, e.ColumnIndex);
            e.Handled = true;
        }

        // 재고 "145/11" — '/' 뒤는 따로 포장 색으로.
        if (!head && !item && e.RowIndex >= 0 && name is "Stock" or "Sum" or "Left"
            && Convert.ToString(e.FormattedValue) is { } text && text.Contains('/') && e.CellStyle is { } style)
        {
            // Everything except the text is drawn first; DrawTwoColor then draws the value, with
            // the part from '/' onward in its own colour.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            int slash = text.IndexOf('/');
            // On a short-coloured background, the part after the slash is drawn in white instead
            // of the split colour so it stays readable.
            bool shortRow = style.BackColor == T.Short;
            DrawTwoColor(g, e.CellBounds, style.Font ?? _grid.Font, text[..slash], style.ForeColor,
                text[slash..], shortRow ? Color.White : BoardSplit.SplitColor);
            Finish();
            return;
        }
        if (!head && !item)
        {
            if (!mark && !outline) return;
            // The cell is drawn without its selection background, so a picked or outlined cell
            // keeps its normal colour under the mark or frame.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.SelectionBackground);
            Finish();
            return;
        }
        var value = Convert.ToString(e.FormattedValue) ?? "";
        e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
        if (value.Length > 0 && e.CellStyle is { } cellStyle)
        {
            var box = Rectangle.Inflate(e.CellBounds, -4, -3);
            var baseFont = cellStyle.Font ?? _grid.Font;
            string? key = head ? "h:" + HeadKey(name) : (RowKey(e.RowIndex) is { } rowKey ? "i:" + rowKey : null);
            // An override is used as given in pixels; otherwise the point size becomes pixels at
            // the device DPI, so 15 pt at 96 DPI gives 20 px.
            float px = key != null && _fontOv.TryGetValue(key, out var ov) ? ov : baseFont.SizeInPoints * g.DpiY / 72f;
            var font = FitFont(g, value, box.Size, px, baseFont.Style);
            var fore = !head && (e.State & DataGridViewElementStates.Selected) != 0 ? cellStyle.SelectionForeColor : cellStyle.ForeColor;
            // When the label ends in an origin that has a colour, OriginPart returns the name
            // part, the origin text and the colour key, and the origin is drawn in that colour.
            if (item && BoardSplit.OriginPart(value, _originColors, false) is { } part)
                DrawItemWithOrigin(g, box, font, part.Item1, fore, part.Item2, _originColors[part.Item3]);
            else
                TextRenderer.DrawText(g, value, font, box, fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
        Finish();
    }

    void OnStockEdited(int row, int col)
    {
        // Handles ordinary grid edits of a Stock cell; it ignores rows with no LabelItem Tag and
        // values set during a rebuild.
        if (_loading || row < 0 || col < 0 || _grid.Columns[col].Name != "Stock" || _grid.Rows[row].Tag is not LabelItem item) return;
        var text = (Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "").Trim();
        if (text == item.Stock) return;
        _db.SetLabelItemStock(item.Id, text);
        if (_db.GetSetting("sync.role", "") == "branch") SiblingSync.RequestSync();
        NotifyChanged();
        // The rebuild is deferred so the grid is not cleared from inside its own end-edit event.
        BeginInvoke(new Action(RefreshAll));
    }

    void OnCellClick(int row, int col, bool replace = false)
    {
        // In font mode a click only picks targets, which the grid's selection already records, so
        // just the size box updates.
        if (_fontMode)
        {
            ShowFontValue();
            return;
        }
        if (row >= 0 && col >= 0 && _grid.Columns[col].Name == "Stock")
        {
            // When stock comes from the shop or the board is a mirror, stock cannot be edited
            // here, and a short tip explains why.
            if (SiblingSync.StockFromShop(_db) || Mirror)
            {
                var r = _grid.GetCellDisplayRectangle(col, row, false);
                _tip.Show("작업장 재고가 기준입니다 — 작업장에서 고치면 여기로 옵니다.", _grid, r.Left, r.Bottom, 2500);
                return;
            }
            BeginStockEdit(row);
            return;
        }
        // Item clicks do nothing while locked or on the sum row; a single click on a filled row
        // only picks the line for moving or removing.
        if (row < 0 || col < 0 || Locked || row >= _rows.Count || _grid.Columns[col].Name != "Item") return;
        if (!replace && _rows[row].Length > 0)
        {
            SelectLine(row, -1);
            var r = _grid.GetCellDisplayRectangle(col, row, false);
            _tip.Show("이 줄을 골랐습니다 — ▲▼로 옮기거나 [－ 줄]로 빼기. 다른 품목으로 바꾸려면 두 번 누르세요.", _grid, r.Left, r.Bottom, 2500);
            return;
        }
        var labelItems = _db.GetLabelItems(true);
        // Label items already on another row are left out so an item appears once; ledger products
        // without a label item are added at the end.
        var choices = Labeled(labelItems
            .Where(i => !_rows.Contains(i.FullName) || i.FullName == _rows[row])
            .Select(i => (WithSpec((i.Alias ?? "").Trim().Length > 0 ? i.Alias!.Trim() : i.FullName, i.Spec), i.FullName))
            .Concat(LedgerProductChoices(labelItems)));
        var picked = PickMany($"{row + 1}번째 줄부터 품목", choices, _rows[row]);
        if (picked == null) return;
        Place(_rows, row, ResolveLedgerItems(picked));
        SaveLayout();
        RefreshAll();
    }

    /// <summary>
    /// Offers active products outside the excluded category that are not yet linked to a label item
    /// by ProductId or by matching full name. Each is shown as "📦 name spec (origin)" with the
    /// value "p:" plus its id.
    /// </summary>
    IEnumerable<(string, string)> LedgerProductChoices(List<LabelItem> labelItems)
    {
        var linked = labelItems.Where(i => i.ProductId > 0).Select(i => i.ProductId).ToHashSet();
        var names = labelItems.Select(i => i.FullName).ToHashSet(StringComparer.Ordinal);
        return _db.GetProducts("")
            .Where(p => p.IsActive && p.Category != "부대비용" && !linked.Contains(p.Id)
                && !names.Contains(LabelOrderParser.FullName(p.Name.Trim(), p.Origin.Trim())))
            .OrderBy(p => p.Name, StringComparer.CurrentCulture)
            .Select(p => ("📦 " + string.Join(" ", new[] { p.Name, p.Spec, p.Origin.Length > 0 ? "(" + p.Origin + ")" : "" }.Where(x => x.Length > 0)),
                LedgerItemKey + p.Id.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Offers active store partners not yet linked to a label store by PartnerId or by matching
    /// name, with the value "s:" plus the id.
    /// </summary>
    IEnumerable<(string, string)> LedgerStoreChoices(List<LabelStore> labelStores)
    {
        var linked = labelStores.Where(s => s.PartnerId > 0).Select(s => s.PartnerId).ToHashSet();
        var names = labelStores.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
        return _db.GetPartners(PartnerKind.Store, "")
            .Where(p => p.IsActive && !linked.Contains(p.Id) && !names.Contains(p.Name.Trim()))
            .OrderBy(p => p.Name, StringComparer.CurrentCulture)
            .Select(p => ("🏪 " + p.Name, LedgerStoreKey + p.Id.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Values without the "p:" prefix or with a bad id pass through unchanged. A prefixed id whose
    /// product no longer exists is dropped. Otherwise a label item is created when none has that
    /// full name, a duplicate error from a parallel save is ignored, and the full name is returned
    /// in the picked order.
    /// </summary>
    internal List<string> ResolveLedgerItems(List<string> picked)
    {
        var result = new List<string>();
        foreach (var value in picked)
        {
            if (!value.StartsWith(LedgerItemKey, StringComparison.Ordinal)
                || !long.TryParse(value.Substring(LedgerItemKey.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                result.Add(value);
                continue;
            }
            var product = _db.GetProducts("").FirstOrDefault(x => x.Id == id);
            if (product == null) continue;
            var full = LabelOrderParser.FullName(product.Name.Trim(), product.Origin.Trim());
            if (!_db.GetLabelItems(false).Any(i => i.FullName == full))
            {
                try
                {
                    _db.SaveLabelItem(new LabelItem(0, product.Name.Trim(), product.Spec.Trim(), product.Origin.Trim(), "",
                        product.Id, true, _db.GetLabelItems(false).Count, "", false, ""));
                }
                catch (LabelDuplicateException) { }
            }
            result.Add(full);
        }
        return result;
    }

    /// <summary>
    /// Follows the same rules as ResolveLedgerItems for "s:" values, creating a label store linked
    /// to the partner and returning its trimmed name.
    /// </summary>
    internal List<string> ResolveLedgerStores(List<string> picked)
    {
        var result = new List<string>();
        foreach (var value in picked)
        {
            if (!value.StartsWith(LedgerStoreKey, StringComparison.Ordinal)
                || !long.TryParse(value.Substring(LedgerStoreKey.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                result.Add(value);
                continue;
            }
            var partner = _db.GetPartners(PartnerKind.Store, "").FirstOrDefault(x => x.Id == id);
            if (partner == null) continue;
            var name = partner.Name.Trim();
            if (!_db.GetLabelStores(false).Any(s => s.Name == name))
            {
                try
                {
                    _db.SaveLabelStore(new LabelStore(0, name, "", partner.Id, true, _db.GetLabelStores(false).Count));
                }
                catch (LabelDuplicateException) { }
            }
            result.Add(name);
        }
        return result;
    }

    /// <summary>
    /// "Apple" with spec "5kg" gives "Apple 5kg", while "Apple 5kg" with spec "5KG" stays as it is,
    /// because the check ignores case.
    /// </summary>
    static string WithSpec(string label, string spec)
    {
        var trimmed = (spec ?? "").Trim();
        return trimmed.Length != 0 && !label.Contains(trimmed, StringComparison.OrdinalIgnoreCase) ? label + " " + trimmed : label;
    }

    /// <summary>검색어 낱말마다 이름에 들어 있거나(빈칸·괄호·별표·가운뎃점 무시), 초성만 쓴 낱말은 초성으로 맞는가.</summary>
    internal static bool PickMatches(string label, string query)
    {
        static string Compact(string t) =>
            new((t ?? "").Where(c => !char.IsWhiteSpace(c) && c is not ('(' or ')' or '*' or '·')).ToArray());

        // Both label and query drop whitespace, brackets, asterisks, middle dots and the picker's
        // emoji markers. "📦 Apple (Red)" becomes "AppleRed", so the query "red apple" matches word
        // by word.
        var compact = Compact(label.Replace("📦", "").Replace("🏪", ""));
        foreach (var word in (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var part = Compact(word);
            if (part.Length == 0 || compact.Contains(part, StringComparison.OrdinalIgnoreCase)) continue;
            // A word that is not found only gets a second chance when every character is a Hangul
            // initial consonant, in which case it is checked against initials. An empty query
            // matches every label.
            if (!part.All(c => c >= 'ㄱ' && c <= 'ㅎ') || !LabelQuickOrigins.MatchChosung(compact, part, null)) return false;
        }
        return true;
    }

    // 같은 이름이 또 나오면 " *2", " *3"을 붙여 고르는 창에서 가릅니다.
    static List<(string Label, string Value)> Labeled(IEnumerable<(string, string)> raw)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<(string Label, string Value)>();
        foreach (var (label, value) in raw)
        {
            var unique = label;
            int n = 2;
            while (!seen.Add(unique))
            {
                unique = $"{label} *{n}";
                n++;
            }
            result.Add((unique, value));
        }
        return result;
    }

    /// <summary>첫 선택은 그 자리에, 나머지는 그 뒤 빈 자리에(없으면 끝에) 넣습니다. 빈 선택은 그 자리를 비웁니다.</summary>
    internal static void Place(List<string> slots, int start, IReadOnlyList<string> picked)
    {
        if (picked.Count == 0)
        {
            slots[start] = "";
            return;
        }
        slots[start] = picked[0];
        int at = start + 1;
        foreach (var value in picked.Skip(1))
        {
            while (at < slots.Count && slots[at].Length > 0) at++;
            if (at < slots.Count) slots[at] = value;
            else slots.Add(value);
            at++;
        }
    }

    void BeginStockEdit(int row, string? typed = null)
    {
        // Only rows carrying a LabelItem can be edited, and not in font mode, on a mirror, or when
        // stock comes from the shop.
        if (row < 0 || row >= _grid.Rows.Count || _grid.Rows[row].Tag is not LabelItem item) return;
        if (_fontMode || SiblingSync.StockFromShop(_db) || Mirror) return;
        // An edit open on another row is saved before the box moves.
        if (_stockBox.Visible && _stockRow != row) CommitStock(false);
        int col = _grid.Columns["Stock"]!.Index;
        var r = _grid.GetCellDisplayRectangle(col, row, false);
        if (r.Width <= 0 || r.Height <= 0) return;
        // The font starts at 60% of the cell height (clamped 12–90) and shrinks 1 px until "000"
        // fits the width minus 8 and the height, stopping at 12 px; an 80 px cell starts at 48 px.
        // The old font is freed only after the box has the new one.
        float px = MathF.Floor(Math.Clamp(r.Height * 0.6f, 12f, 90f));
        if (_stockFont == null || _stockFontFor != r.Size)
        {
            var old = _stockFont;
            Font font;
            while (true)
            {
                font = new Font("맑은 고딕", px, FontStyle.Bold, GraphicsUnit.Pixel);
                var size = TextRenderer.MeasureText("000", font);
                if (px <= 12f || size.Width <= r.Width - 8 && size.Height <= r.Height) break;
                font.Dispose();
                px--;
            }
            _stockFont = font;
            _stockFontFor = r.Size;
            _stockBox.Font = _stockFont;
            old?.Dispose();
        }
        // The box background is white, so dark themes get black text instead of their light stock
        // text colour.
        _stockBox.ForeColor = T.StockText == Color.Empty ? Color.Black
            : T.Back.GetBrightness() < 0.5f ? Color.Black : T.StockText;
        _stockBox.Width = r.Width - 2;
        _stockBox.Location = new Point(r.X + 1, r.Y + Math.Max(0, (r.Height - _stockBox.Height) / 2));
        _stockRow = row;
        // A typed digit replaces the value with the caret at the end; opening by click selects the
        // existing text, with a stored "0" shown empty.
        _stockBox.Text = typed ?? (item.Stock.Trim() == "0" ? "" : item.Stock);
        _stockBox.Visible = true;
        _stockBox.BringToFront();
        _stockBox.Focus();
        if (typed == null) _stockBox.SelectAll();
        else _stockBox.SelectionStart = _stockBox.Text.Length;
    }

    /// <summary>
    /// The box is hidden and _stockRow reset before anything is saved, so the Leave or Scroll
    /// events this work raises return at once.
    /// </summary>
    void CommitStock(bool next, bool up = false)
    {
        if (!_stockBox.Visible) return;
        int row = _stockRow;
        _stockBox.Visible = false;
        _stockRow = -1;
        if (row < 0 || row >= _grid.Rows.Count || _grid.Rows[row].Tag is not LabelItem item) return;
        var text = _stockBox.Text.Trim();
        if (text != item.Stock)
        {
            _db.SetLabelItemStock(item.Id, text);
            if (_db.GetSetting("sync.role", "") == "branch") SiblingSync.RequestSync();
            NotifyChanged();
            // Only this row is updated in place, with no full rebuild. The Tag gets the new stock,
            // and Left becomes StockHead − Sum when StockHead gives an integer. For 40 against a
            // Sum of 52, Left shows −12 in the short colour; otherwise Left is blank.
            var gridRow = _grid.Rows[row];
            gridRow.Tag = item with { Stock = text };
            gridRow.Cells["Stock"].Value = text;
            int sum = int.TryParse(Convert.ToString(gridRow.Cells["Sum"].Value), out var s) ? s : 0;
            var left = gridRow.Cells["Left"];
            left.Style.BackColor = Color.Empty;
            left.Style.ForeColor = Color.Empty;
            if (int.TryParse(LabelLogic.StockHead(text), out var head))
            {
                int rest = head - sum;
                left.Value = rest.ToString(CultureInfo.InvariantCulture);
                if (rest < 0)
                {
                    left.Style.BackColor = T.Short;
                    left.Style.ForeColor = Color.White;
                }
            }
            else
            {
                left.Value = "";
            }
        }
        // Moves to the nearest row above or below that holds an item. The new edit opens through
        // BeginInvoke, after the current key event has finished; with no such row, focus returns
        // to the grid.
        if (next || up)
        {
            int step = up ? -1 : 1;
            for (int n = row + step; n >= 0 && n < _grid.Rows.Count; n += step)
            {
                if (_grid.Rows[n].Tag is LabelItem)
                {
                    int target = n;
                    BeginInvoke(() => BeginStockEdit(target));
                    return;
                }
            }
        }
        _grid.Focus();
    }

    void OnHeaderClick(int col, bool replace = false)
    {
        if (_fontMode && col >= 0)
        {
            // In font mode any header can be picked, and holding Ctrl or Shift adds to the picked
            // set.
            PickHead(col, (ModifierKeys & (Keys.Control | Keys.Shift)) != 0);
            return;
        }
        if (Locked || col < 0) return;
        int slot = SlotOf(_grid.Columns[col].Name);
        if (slot < 0) return;
        // A single click on a filled store header only picks that column; double clicking or
        // clicking an empty slot opens the picker.
        if (!replace && _cols[slot].Length > 0)
        {
            SelectLine(-1, slot);
            var r = _grid.GetCellDisplayRectangle(col, -1, false);
            _tip.Show("이 칸을 골랐습니다 — ◀▶로 옮기거나 [－ 칸]으로 빼기. 다른 납품처로 바꾸려면 두 번 누르세요.", _grid, r.Left, r.Bottom, 2500);
            return;
        }
        var labelStores = _db.GetLabelStores(true);
        var choices = Labeled(labelStores.Select(s => s.Name)
            .Where(n => !_cols.Contains(n) || n == _cols[slot])
            .Select(n => (n, n))
            .Concat(LedgerStoreChoices(labelStores)));
        var picked = PickMany($"{slot + 1}번째 칸부터 업체", choices, _cols[slot]);
        if (picked == null) return;
        Place(_cols, slot, ResolveLedgerStores(picked));
        SaveLayout();
        RefreshAll();
        // The current cell is placed in the edited column's first row; the grid always has at
        // least the sum row.
        try { _grid.CurrentCell = _grid.Rows[0].Cells[col]; }
        catch (InvalidOperationException) { }
    }

    /// <summary>여러 개를 누른 순서대로 고르는 창 — null = 취소, 빈 목록 = 그 칸 비우기.</summary>
    List<string>? PickMany(string title, IReadOnlyList<(string Label, string Value)> choices, string current)
    {
        // The hook receives the labels and returns them joined by '|'. Each part maps to the value
        // of the choice whose label or value matches it, and an unknown part passes through as raw
        // text.
        if (PickForTest is { } pick)
        {
            var answer = pick(title, [.. choices.Select(c => c.Label)]);
            if (answer == null) return null;
            return answer.Split('|', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => choices.FirstOrDefault(c => c.Label == l || c.Value == l).Value ?? l).ToList();
        }
        using var form = new Form
        {
            Text = title, StartPosition = FormStartPosition.CenterParent, Size = new Size(560, 700),
            Font = new("맑은 고딕", 15), MinimizeBox = false, MaximizeBox = false,
        };
        var list = new CheckedListBox
        {
            Dock = DockStyle.Fill, Font = new("맑은 고딕", 17, FontStyle.Bold), IntegralHeight = false, CheckOnClick = true,
        };
        // order keeps the checked labels in click order, starting with the slot's current value if
        // it is still among the choices.
        var order = new List<string>();
        if (current.Length > 0 && choices.FirstOrDefault(c => c.Value == current).Label is { } now) order.Add(now);
        bool filling = false;

        // Filtering keeps checked items visible whatever the query. The filling flag stops the
        // ItemCheck events from re-adding items from reordering order.
        void Fill(string query)
        {
            filling = true;
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var c in choices.Where(c => PickMatches(c.Label, query) || order.Contains(c.Label)))
                list.Items.Add(c.Label, order.Contains(c.Label));
            list.EndUpdate();
            filling = false;
        }

        Fill("");
        var search = new TextBox { Dock = DockStyle.Top, Font = new("맑은 고딕", 14), PlaceholderText = "검색: 이름·규격·원산지·초성" };
        search.TextChanged += (_, _) => Fill(search.Text);
        var ok = new Button
        {
            Text = "추가", Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(37, 99, 235),
            ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
        };
        search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // 남은 후보가 하나면 Enter로 고릅니다.
                e.SuppressKeyPress = true;
                // Enter checks a candidate only when exactly one unchecked item is visible after
                // filtering.
                var open = Enumerable.Range(0, list.Items.Count).Where(i => !list.GetItemChecked(i)).ToList();
                if (open.Count == 1)
                {
                    list.SetItemChecked(open[0], true);
                    search.SelectAll();
                }
            }
            else if (e.KeyCode == Keys.Down && list.Items.Count > 0)
            {
                e.SuppressKeyPress = true;
                list.Focus();
                list.SelectedIndex = 0;
            }
        };
        list.ItemCheck += (_, e) =>
        {
            if (filling) return;
            // ItemCheck fires before the state changes, so the new state is read from e.NewValue;
            // a checked label moves to the end of the order.
            var label = (string)list.Items[e.Index];
            order.Remove(label);
            if (e.NewValue == CheckState.Checked) order.Add(label);
            ok.Text = order.Count <= 1 ? "추가" : $"넣기 ({order.Count}개 — 누른 순서대로)";
        };
        var clear = new Button
        {
            Text = "✕ 선택 칸 제외", Dock = DockStyle.Bottom, Height = 50, FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(220, 38, 38), ForeColor = Color.White, Font = new("맑은 고딕", 14, FontStyle.Bold),
        };
        bool cleared = false;
        clear.Click += (_, _) =>
        {
            cleared = true;
            // Clearing also closes with OK, but the flag makes the method return an empty list,
            // which Place turns into an empty slot.
            form.DialogResult = DialogResult.OK;
        };
        ok.Click += (_, _) => form.DialogResult = DialogResult.OK;
        form.Controls.Add(list);
        form.Controls.Add(clear);
        form.Controls.Add(ok);
        // The search box is shown, and focused on open, only when there are more than 8 choices.
        if (choices.Count > 8) form.Controls.Add(search);
        form.Controls.Add(new Label
        {
            Text = "여러 개를 눌러 한꺼번에 넣을 수 있습니다(누른 순서대로 이 칸부터 빈 칸에).", Dock = DockStyle.Top, Height = 34,
            Font = new("맑은 고딕", 10.5f), ForeColor = Color.FromArgb(71, 85, 105), Padding = new(6, 8, 0, 0),
        });
        if (choices.Count > 8) form.Shown += (_, _) => search.Focus();
        // Any close other than OK returns null, and callers then leave the layout unchanged; OK
        // with nothing checked also returns an empty list.
        if (form.ShowDialog(FindForm()) != DialogResult.OK) return null;
        if (cleared) return [];
        return order.Select(l => choices.First(c => c.Label == l).Value).ToList();
    }

    /// <summary>
    /// "S12" gives 12, while "Stock" and "Sum" give -1 because their tails are not digits;
    /// NumberStyles.None also rejects signs and spaces.
    /// </summary>
    static int SlotOf(string columnName) =>
        columnName.Length > 1 && columnName[0] == 'S'
        && int.TryParse(columnName.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out var slot) ? slot : -1;

    /// <summary>
    /// Passing -1 clears that part of the selection; the edit buttons and the outline repaint from
    /// the new values.
    /// </summary>
    void SelectLine(int row, int col)
    {
        _selRow = row;
        _selCol = col;
        UpdateEditButtons();
        _grid.Invalidate();
    }

    int SelectedRow()
    {
        // An explicit row pick wins. Otherwise the current cell counts only when it is in the Item
        // column of a board row and no column is picked.
        if (_selRow >= 0 && _selRow < _rows.Count) return _selRow;
        if (_selCol < 0 && _grid.CurrentCell is { } cell && cell.RowIndex < _rows.Count
            && _grid.Columns[cell.ColumnIndex].Name == "Item")
            return cell.RowIndex;
        return -1;
    }

    int SelectedCol()
    {
        // An explicit column pick wins. Otherwise the current cell counts when it is in a store
        // column and no row is picked.
        if (_selCol >= 0 && _selCol < _cols.Count) return _selCol;
        if (_selRow < 0 && _grid.CurrentCell is { } cell)
        {
            int slot = SlotOf(_grid.Columns[cell.ColumnIndex].Name);
            if (slot >= 0 && slot < _cols.Count) return slot;
        }
        return -1;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a cell is outlined when its store slot is the picked
    /// column or its row is the picked row.
    /// </summary>
    bool IsOutlined(int row, string colName) =>
        _selCol >= 0 && SlotOf(colName) == _selCol || _selRow >= 0 && row == _selRow;

    void DrawOutline(Graphics g, Rectangle r, int row, int col)
    {
        using var pen = new Pen(Color.FromArgb(234, 88, 12), 4f);
        int left = r.Left + 2, top = r.Top + 2, right = r.Right - 3, bottom = r.Bottom - 3;
        // For a column, each cell draws its left and right edges, the header adds the top and the
        // last row adds the bottom, forming one frame. For a row, cells draw top and bottom, and
        // the first and last visible columns add the sides.
        if (_selCol >= 0)
        {
            g.DrawLine(pen, left, r.Top, left, r.Bottom);
            g.DrawLine(pen, right, r.Top, right, r.Bottom);
            if (row == -1) g.DrawLine(pen, left, top, right, top);
            if (row == _grid.Rows.Count - 1) g.DrawLine(pen, left, bottom, right, bottom);
        }
        else
        {
            g.DrawLine(pen, r.Left, top, r.Right, top);
            g.DrawLine(pen, r.Left, bottom, r.Right, bottom);
            if (col == _grid.Columns.GetFirstColumn(DataGridViewElementStates.Visible)?.Index)
                g.DrawLine(pen, left, top, left, bottom);
            if (col == _grid.Columns.GetLastColumn(DataGridViewElementStates.Visible, DataGridViewElementStates.None)?.Index)
                g.DrawLine(pen, right, top, right, bottom);
        }
    }

    void UpdateEditButtons()
    {
        bool hasRow = SelectedRow() >= 0;
        bool hasCol = SelectedCol() >= 0;
        foreach (var (text, button) in _editButtons)
        {
            // Add buttons are always enabled; move and remove need a row or column from
            // SelectedRow or SelectedCol.
            button.Enabled = text switch
            {
                "▲ 줄 위로" or "▼ 줄 아래로" or "－ 줄" => hasRow,
                "◀ 칸 왼쪽" or "▶ 칸 오른쪽" or "－ 칸" => hasCol,
                _ => true,
            };
        }
    }

    void MoveRow(int delta)
    {
        int from = SelectedRow();
        int to = from + delta;
        // A move past either end does nothing; after the swap, the line is re-picked at its new
        // place so repeated clicks keep moving it.
        if (from < 0 || to < 0 || to >= _rows.Count) return;
        (_rows[from], _rows[to]) = (_rows[to], _rows[from]);
        SaveLayout();
        RefreshAll();
        SelectLine(to, -1);
        try { _grid.CurrentCell = _grid.Rows[to].Cells["Item"]; }
        catch (InvalidOperationException) { }
    }

    void MoveCol(int delta)
    {
        int from = SelectedCol();
        int to = from + delta;
        if (from < 0 || to < 0 || to >= _cols.Count) return;
        (_cols[from], _cols[to]) = (_cols[to], _cols[from]);
        SaveLayout();
        RefreshAll();
        SelectLine(-1, to);
        try { _grid.CurrentCell = _grid.Rows[0].Cells[$"S{to}"]; }
        catch (InvalidOperationException) { }
    }

    void AddRow()
    {
        int at = SelectedRow();
        // Inserts an empty slot after the picked row, or at the end; with 7 rows and none picked,
        // slot 7 is added and picked.
        _rows.Insert(at >= 0 ? at + 1 : _rows.Count, "");
        SaveLayout();
        RefreshAll();
        SelectLine(at >= 0 ? at + 1 : _rows.Count - 1, -1);
    }

    void AddCol()
    {
        int at = SelectedCol();
        _cols.Insert(at >= 0 ? at + 1 : _cols.Count, "");
        SaveLayout();
        RefreshAll();
        SelectLine(-1, at >= 0 ? at + 1 : _cols.Count - 1);
    }

    /// <summary>
    /// The hook's answer, when set, replaces the dialog; the dialog defaults to No so that pressing
    /// Enter does not delete.
    /// </summary>
    bool AskRemove(string text) =>
        RemoveConfirmForTest?.Invoke(text)
        ?? MessageBox.Show(this, text, "삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    void SayPickFirst(string text)
    {
        // With the confirmation hook set, this notice is skipped so no message box blocks.
        if (RemoveConfirmForTest == null)
            MessageBox.Show(this, text, "삭제", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void RemoveRow()
    {
        int at = SelectedRow();
        if (at < 0)
        {
            SayPickFirst("뺄 줄의 품목 이름을 먼저 한 번 누르세요(주황 외곽선이 생깁니다).");
            return;
        }
        // The last remaining slot cannot be removed, so the layout never ends up empty.
        if (_rows.Count <= 1) return;
        var key = _rows[at];
        if (key.Length > 0)
        {
            // Only a filled slot asks first, and the question mentions that day's orders for the
            // item; an empty slot is removed without asking.
            int count = _db.GetLabelOrders(_date.Day).Where(o => o.Item == key).Sum(o => o.Qty);
            var label = Convert.ToString(_grid.Rows[at].Cells["Item"].Value) ?? key;
            var question = count > 0
                ? $"[{label}] 줄을 판에서 뺄까요?\n오늘 이 품목 주문 {count}개가 있습니다 — 주문은 지워지지 않고 판에서만 안 보입니다(합계에는 그대로)."
                : "[" + label + "] 줄을 판에서 뺄까요?";
            if (!AskRemove(question)) return;
        }
        _rows.RemoveAt(at);
        SaveLayout();
        RefreshAll();
        SelectLine(-1, -1);
    }

    void RemoveCol()
    {
        int at = SelectedCol();
        if (at < 0)
        {
            SayPickFirst("뺄 칸의 업체 이름(맨 위 제목)을 먼저 한 번 누르세요(주황 외곽선이 생깁니다).");
            return;
        }
        // Keeps at least one column, like RemoveRow, and asks before removing a filled slot,
        // giving that day's order count for the store.
        if (_cols.Count <= 1) return;
        var store = _cols[at];
        if (store.Length > 0)
        {
            int count = _db.GetLabelOrders(_date.Day).Where(o => o.Store == store).Sum(o => o.Qty);
            var question = count > 0
                ? $"[{store}] 칸을 판에서 뺄까요?\n오늘 이 납품처 주문 {count}개가 있습니다 — 주문은 지워지지 않고 판 위 빨간 알림으로 보입니다."
                : "[" + store + "] 칸을 판에서 뺄까요?";
            if (!AskRemove(question)) return;
        }
        _cols.RemoveAt(at);
        SaveLayout();
        RefreshAll();
        SelectLine(-1, -1);
    }

    internal void SelectRowForTest(int row) => SelectLine(row, -1);
    internal void SelectColForTest(int slot) => SelectLine(-1, slot);
    internal void ClearLineForTest() => SelectLine(-1, -1);
    internal bool EditButtonEnabledForTest(string text) => _editButtons[text].Enabled;
    internal void RemoveColForTest() => RemoveCol();
    internal void RemoveRowForTest() => RemoveRow();
    internal int ColsCountForTest => _cols.Count;
    internal int RowCountForTest => _grid.Rows.Count;
    internal int ColCountForTest => _grid.Columns.Count;
    internal string CellForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "";
    internal string HeaderForTest(string col) => _grid.Columns[col]!.HeaderText;
    internal void ClickItemForTest(int row, bool replace = true) => OnCellClick(row, 0, replace);
    internal void ClickHeaderForTest(int slot, bool replace = true) => OnHeaderClick(_grid.Columns[$"S{slot}"]!.Index, replace);

    /// <summary>
    /// Goes through the same open, type and commit path a user would.
    /// </summary>
    internal void EditStockForTest(int row, string value)
    {
        BeginStockEdit(row);
        _stockBox.Text = value;
        CommitStock(false);
    }

    internal bool StockBoxVisibleForTest => _stockBox.Visible;
    internal string StockDisplayForTest(int row) => Convert.ToString(_grid.Rows[row].Cells["Stock"].FormattedValue) ?? "";
    internal void BeginStockForTest(int row) => BeginStockEdit(row);
    internal Rectangle StockBoxBoundsForTest => _stockBox.Bounds;
    internal Size StockTextSizeForTest => TextRenderer.MeasureText(_stockBox.Text, _stockBox.Font);

    internal void SelectForTest(int row, string col)
    {
        _selRow = _selCol = -1;
        _grid.CurrentCell = _grid.Rows[row].Cells[col];
    }

    internal void MoveRowForTest(int d) => MoveRow(d);
    internal void MoveColForTest(int d) => MoveCol(d);
    internal bool EditBarVisibleForTest => _editBar.Visible;
    internal void FontModeForTest(bool on) => SetFontMode(on);
    internal bool FontBarVisibleForTest => _fontBar.Visible;

    internal void SelectCellsForTest(params (int Row, string Col)[] cells)
    {
        _grid.ClearSelection();
        foreach (var (row, col) in cells) _grid.Rows[row].Cells[col].Selected = true;
    }

    internal void ClickCellForTest(int row, string col) => OnCellClick(row, _grid.Columns[col]!.Index);
    internal void PickHeadForTest(string col, bool add) => PickHead(_grid.Columns[col]!.Index, add);

    internal int StepFontForTest(int delta)
    {
        int changed = StepFont(delta);
        FlushFontSaveForTest();
        return changed;
    }

    internal void ResetFontForTest()
    {
        ResetFontSize();
        FlushFontSaveForTest();
    }

    internal string FontValueForTest => _fontVal.Text;
    internal int SelectedCountForTest => _grid.SelectedCells.Count;
    internal float CellFontPxForTest(int row, string col) => _grid.Rows[row].Cells[col].Style.Font?.Size ?? 0f;
    internal float HeaderFontPxForTest(string col) => _grid.Columns[col]!.HeaderCell.Style.Font?.Size ?? 0f;
    internal float NumBasePxForTest => _numPx;

    /// <summary>판에 칸이 없는 납품처의 주문 알림 — 없으면 빈 글.</summary>
    internal static string OffBoardNote(IEnumerable<LabelOrder> orders, IReadOnlyCollection<string> cols)
    {
        var missing = orders.Where(o => o.Qty > 0 && !cols.Contains(o.Store))
            .GroupBy(o => o.Store, StringComparer.Ordinal)
            .Select(g => $"{g.Key} {g.Sum(o => o.Qty)}개")
            .ToList();
        return missing.Count == 0 ? ""
            : "⚠ 판에 칸이 없는 주문: " + string.Join(" · ", missing) + " — 🔓 잠금을 풀고 빈 칸이나 칸 이름을 눌러 그 납품처를 고르세요";
    }

    internal string OffBoardNoteForTest => _offBoardNote.Visible ? _offBoardNote.Text : "";
    internal string StockNoteForTest => _stockNote.Visible ? _stockNote.Text : "";
    internal string StockTipForTest(int row) => _grid.Rows[row].Cells["Stock"].ToolTipText;

    /// <summary>
    /// Renders the grid alone into a bitmap at least 1 × 1 px.
    /// </summary>
    internal Bitmap PaintForTest()
    {
        var bitmap = new Bitmap(Math.Max(1, _grid.Width), Math.Max(1, _grid.Height));
        _grid.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        return bitmap;
    }

    /// <summary>
    /// "145/11" is split into "145" and "/11". One font is fitted for the whole string, the two
    /// parts are measured on one line, and they are drawn side by side, centred as a pair.
    /// </summary>
    void DrawTwoColor(Graphics g, Rectangle cell, Font baseFont, string first, Color firstColor, string second, Color secondColor)
    {
        const TextFormatFlags line = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        var box = Rectangle.Inflate(cell, -3, -2);
        var font = FitFont(g, first + second, box.Size, baseFont.SizeInPoints * g.DpiY / 72f, baseFont.Style);
        var firstSize = TextRenderer.MeasureText(g, first, font, box.Size, line);
        var secondSize = TextRenderer.MeasureText(g, second, font, box.Size, line);
        int x = box.X + Math.Max(0, (box.Width - firstSize.Width - secondSize.Width) / 2);
        int y = box.Y + Math.Max(0, (box.Height - Math.Max(firstSize.Height, secondSize.Height)) / 2);
        TextRenderer.DrawText(g, first, font, new Point(x, y), firstColor, line);
        TextRenderer.DrawText(g, second, font, new Point(x + firstSize.Width, y), secondColor, line);
    }

    // 품목 이름 뒤 원산지를 다른 색으로 — 한 줄에 안 들어가면 원산지를 아랫줄에.
    static void DrawItemWithOrigin(Graphics g, Rectangle box, Font font, string head, Color fore, string origin, Color originColor)
    {
        const TextFormatFlags line = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        const TextFormatFlags wrap = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter;
        var name = head.TrimEnd();
        var nameSize = TextRenderer.MeasureText(g, name + " ", font, box.Size, line);
        var originSize = TextRenderer.MeasureText(g, origin, font, box.Size, line);
        if (!head.Contains('\n') && nameSize.Width + originSize.Width <= box.Width)
        {
            int x = box.X + (box.Width - nameSize.Width - originSize.Width) / 2;
            int y = box.Y + (box.Height - nameSize.Height) / 2;
            TextRenderer.DrawText(g, name + " ", font, new Point(x, y), fore, line);
            TextRenderer.DrawText(g, origin, font, new Point(x + nameSize.Width, y), originColor, line);
            return;
        }
        var wrapped = TextRenderer.MeasureText(g, name, font, new Size(box.Width, 0), wrap);
        int top = box.Y + Math.Max(0, (box.Height - wrapped.Height - originSize.Height) / 2);
        TextRenderer.DrawText(g, name, font, new Rectangle(box.X, top, box.Width, wrapped.Height), fore, wrap);
        TextRenderer.DrawText(g, origin, font, new Rectangle(box.X, top + wrapped.Height, box.Width, originSize.Height), originColor,
            wrap | TextFormatFlags.SingleLine);
    }

    /// <summary>
    /// Only rows with a LabelItem get a menu, and a mirror shows only a disabled notice. A store
    /// cell whose split is off and whose stock lacks two numbers gets no menu. The toggle is
    /// disabled while locked, and an Item cell with a recognised origin gets the colour entries
    /// instead.
    /// </summary>
    void ShowSplitMenu(int row, int col)
    {
        if (row < 0 || col < 0 || row >= _grid.Rows.Count || _grid.Rows[row].Tag is not LabelItem item) return;
        var name = _grid.Columns[col].Name;
        var menu = new ContextMenuStrip { Font = new("맑은 고딕", 12) };
        if (Mirror)
        {
            menu.Items.Add("작업장에서 수정").Enabled = false;
        }
        else
        {
            int slot = SlotOf(name);
            if (slot >= 0 && slot < _cols.Count && _cols[slot].Length > 0)
            {
                var store = _cols[slot];
                bool on = _split.Contains((store, item.FullName));
                if (!on && !HasSplitStock(item)) return;
                var toggle = new ToolStripMenuItem($"✂ {store} · {RowLabel(item).Replace('\n', ' ')} 따로 포장(빨강)")
                {
                    Checked = on, Enabled = !Locked,
                };
                toggle.Click += (_, _) => SetSplit(store, item.FullName, !on);
                menu.Items.Add(toggle);
                menu.Items.Add(Locked ? "🔓 잠김 풀고 수정" : "따로 포장: 재고 145/11").Enabled = false;
            }
            else if (name == "Item" && BoardSplit.OriginPart(RowLabel(item), _originColors, true) is { } part)
            {
                // A coloured origin offers just its own key; an uncoloured one offers each word
                // BoardSplit.OriginWords finds in the origin text.
                List<string> keys = _originColors.ContainsKey(part.Item3) ? [part.Item3] : BoardSplit.OriginWords(part.Item2);
                foreach (var key in keys)
                    menu.Items.Add("🎨 '" + key + "' 글자색 고르기…", null, (_, _) => PickOriginColor(key));
                if (_originColors.ContainsKey(part.Item3))
                    menu.Items.Add("'" + part.Item3 + "' 색 없애기", null, (_, _) => SetOriginColor(part.Item3, null));
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("🎨 원산지 글자색…", null, (_, _) => ShowOriginColors());
                menu.Items.Add("판에만 적용").Enabled = false;
            }
            else
            {
                return;
            }
        }
        var r = _grid.GetCellDisplayRectangle(col, row, false);
        UiHelpers.ShowMenuSmart(menu, _grid, new Point(r.Left + r.Width / 2, r.Top + r.Height / 2));
    }

    /// <summary>재고가 '앞/뒤' 두 숫자(본점/분점)로 적힌 품목만 따로 포장을 켤 수 있다.</summary>
    static bool HasSplitStock(LabelItem item) => BoardNumbers.ParseStock(item.Stock).New is not null;

    internal bool SplitMenuAvailableForTest(int row, string store) =>
        _grid.Rows[row].Tag is LabelItem item && !Locked
        && (_split.Contains((store, item.FullName)) || HasSplitStock(item));

    /// <summary>
    /// Reads, changes and rewrites the whole split set, then rebuilds this board and tells the
    /// others.
    /// </summary>
    internal void SetSplit(string store, string item, bool on)
    {
        var split = BoardSplit.ReadSplit(_db.GetSetting("label.board.split", ""));
        if (on) split.Add((store, item));
        else split.Remove((store, item));
        _db.SaveSetting("label.board.split", BoardSplit.FormatSplit(split));
        RefreshAll();
        NotifyChanged();
    }

    void PickOriginColor(string key)
    {
        // The dialog starts at the origin's current colour, or the split colour when it has none.
        using var dialog = new ColorDialog
        {
            Color = _originColors.TryGetValue(key, out var current) ? current : BoardSplit.SplitColor, FullOpen = true,
        };
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) SetOriginColor(key, dialog.Color);
    }

    /// <summary>
    /// Passing null removes the origin's colour, so its text goes back to the normal item colour.
    /// </summary>
    internal void SetOriginColor(string key, Color? color)
    {
        var colors = BoardSplit.ReadOriginColors(_db.GetSetting("label.board.origin_colors", ""));
        if (color is { } c) colors[key] = c;
        else colors.Remove(key);
        SaveOriginColors(colors);
    }

    /// <summary>
    /// OriginColorForm also calls this as its save callback, so saving there rebuilds and notifies
    /// at once.
    /// </summary>
    internal void SaveOriginColors(Dictionary<string, Color> map)
    {
        _db.SaveSetting("label.board.origin_colors", BoardSplit.FormatOriginColors(map));
        RefreshAll();
        NotifyChanged();
    }

    void ShowOriginColors()
    {
        if (Mirror)
        {
            MessageBox.Show(FindForm(), "작업장 판을 보여 주는 중입니다. 원산지 글자색은 작업장에서 정해 주세요.", "원산지 글자색");
            return;
        }
        using var form = new OriginColorForm(BoardSplit.ReadOriginColors(_db.GetSetting("label.board.origin_colors", "")), SaveOriginColors);
        form.ShowDialog(FindForm());
    }

    internal string CellTextForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "";
    internal Color CellForeForTest(int row, string col) => _grid.Rows[row].Cells[col].Style.ForeColor;
    internal Color CellSelForeForTest(int row, string col) => _grid.Rows[row].Cells[col].Style.SelectionForeColor;

    /// <summary>
    /// Turns the cell's grid-relative rectangle into page coordinates by going through screen
    /// coordinates.
    /// </summary>
    internal Rectangle CellRectForTest(int row, string col)
    {
        var r = _grid.GetCellDisplayRectangle(_grid.Columns[col]!.Index, row, false);
        return new Rectangle(PointToClient(_grid.PointToScreen(r.Location)), r.Size);
    }

    internal Color CellBackForTest(int row, string col) => _grid.Rows[row].Cells[col].Style.BackColor;
}
