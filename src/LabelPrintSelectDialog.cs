/*
 * Lets the user choose, for each delivery store on one date, which label items to print and how
 * many sheets of each, then prints them through a preview. The constructor builds the store list
 * from the day's label orders and the set of already printed stores from the day's print log.
 * Choosing a store refills the grid from LabelLogic. Printing one store reads the ticked rows
 * through Picks, while print-all reads every store's stored orders. Both paths pass HoldCheck and
 * LabelLogic.BuildPages before LabelPreviewForm, and only a confirmed preview writes
 * AddLabelPrint, requests a sibling sync and marks stores as printed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>라벨 인쇄(M) — CGI `ajax_printing_label_select.html` 계승. 왼쪽 납품처 목록 + 오른쪽
/// [체크][품목][장수]. [장수]를 고쳐 부분 인쇄도 된다(라벨 승인).</summary>
internal sealed class LabelPrintSelectDialog : Form
{
    private readonly AppDb _db;
    private readonly string _date;
    private readonly ListBox _stores;
    private readonly DataGridView _grid;
    private readonly Label _storeTitle;
    /// <summary>
    /// Ordinal set of store names that already have a print record for this date; DrawStore uses it
    /// for the ✔ mark and green text, and it only grows after a confirmed preview.
    /// </summary>
    private readonly HashSet<string> _printed;
    /// <summary>
    /// Index-aligned with the items in _stores: DrawStore and CurrentStore look a name up by list
    /// index, so the two lists must keep the same order.
    /// </summary>
    private readonly List<string> _storeNames;

    // 장 수 상한 — 사장님 결정 999(라벨 승인). 상한을 넘는 주문이 있으면 경고하고 인쇄하지 않는다.
    internal const int MaxQty = 999;

    /// <summary>UI 테스트 전용: 양식의 질문창·완료창을 띄우지 않는다(사장님 말: "경고창이 계속 떠서 방해돼").</summary>
    internal static bool SuppressMessagesForTest;

    /// <summary>date(yyyy-MM-dd)에 주문이 있는 납품처를 라벨 대장 순서로 왼쪽에 늘어놓고, 첫 납품처를 고른다.</summary>
    public LabelPrintSelectDialog(AppDb db, string date)
    {
        _db = db;
        _date = date;
        Text = "라벨 인쇄 · " + date;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 640);
        MinimizeBox = false;
        Font = new Font("맑은 고딕", 13f);
        // Stores with at least one label order on the date, compared ordinally.
        var ordered = db.GetLabelOrders(date).Select(o => o.Store).ToHashSet(StringComparer.Ordinal);
        // Registry stores keep their registry order but are dropped when they have no order that
        // day.
        var sorted = db.GetLabelStores().Select(s => s.Name).Where(ordered.Contains).ToList();
        // Ordered stores missing from the registry follow, sorted by current culture; e.g.
        // registry [B, A] and orders {A, C, B} give [B, A, C].
        _storeNames = sorted.Concat(ordered.Where(s => !sorted.Contains(s)).OrderBy(s => s, StringComparer.CurrentCulture)).ToList();
        // Only the keys of the print log matter here: a store with any record counts as printed.
        _printed = db.GetLabelPrints(date).Keys.ToHashSet(StringComparer.Ordinal);

        _stores = new ListBox { Dock = DockStyle.Left, Width = 260, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 40, IntegralHeight = false };
        _stores.Items.AddRange(_storeNames.Cast<object>().ToArray());
        _stores.DrawItem += DrawStore;
        _stores.SelectedIndexChanged += OnStoreSelected;

        _storeTitle = new Label { Dock = DockStyle.Top, Height = 40, Font = new Font("맑은 고딕", 15f, FontStyle.Bold), ForeColor = LabelMainForm.Navy, TextAlign = ContentAlignment.MiddleLeft };
        _grid = LabelMainForm.Grid(13f);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "pick", HeaderText = "인쇄", Width = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "item", HeaderText = "품목", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "qty", HeaderText = "장 수", Width = 90, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.CurrentCellDirtyStateChanged += OnGridDirtyStateChanged;

        var print = LabelPreviewForm.BigButton("🖨 이 납품처 인쇄", LabelMainForm.Blue, 52);
        var all = LabelPreviewForm.BigButton("🖨 모두 인쇄", Color.FromArgb(124, 58, 237), 52);
        var close = LabelPreviewForm.BigButton("닫기", Color.FromArgb(100, 116, 139), 52);
        print.Width = 220; all.Width = 180; close.Width = 110;
        print.Click += OnPrintClick;
        all.Click += OnPrintAllClick;
        close.Click += (_, _) => Close();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 68, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        bottom.Controls.AddRange(new Control[] { close, all, print });
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 8, 4) };
        right.Controls.Add(_grid);
        right.Controls.Add(_storeTitle);
        Controls.Add(right);
        Controls.Add(_stores);
        Controls.Add(bottom);
        CancelButton = close;
        // Setting the index raises SelectedIndexChanged and so runs LoadStore; with no stores the
        // grid stays empty and the title blank.
        if (_storeNames.Count > 0) _stores.SelectedIndex = 0;
    }

    /// <summary>
    /// Owner-drawn store row: the selected row is blue with white text, others alternate white and
    /// light grey, and printed stores get a ✔ prefix and green text.
    /// </summary>
    private void DrawStore(object? sender, DrawItemEventArgs e)
    {
        // An index of -1 can arrive when the list has no items, and there is no name to draw.
        if (e.Index < 0) return;
        var name = _storeNames[e.Index];
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using var back = new SolidBrush(selected ? Color.FromArgb(37, 99, 235)
            : e.Index % 2 == 0 ? Color.White : Color.FromArgb(241, 245, 249));
        e.Graphics.FillRectangle(back, e.Bounds);
        var text = (_printed.Contains(name) ? "✔ " : "   ") + name;
        TextRenderer.DrawText(e.Graphics, text, e.Font!, e.Bounds,
            selected ? Color.White : _printed.Contains(name) ? Color.FromArgb(5, 150, 105) : Color.Black,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private string? CurrentStore => _stores.SelectedIndex >= 0 ? _storeNames[_stores.SelectedIndex] : null;

    /// <summary>
    /// Clears the rows before anything else, so switching stores never mixes items; every printable
    /// item from LabelLogic.Printable starts ticked with its ordered quantity.
    /// </summary>
    private void LoadStore()
    {
        _grid.Rows.Clear();
        var store = CurrentStore;
        if (store is null) return;
        _storeTitle.Text = "[" + store + "]";   // 자동 라벨: 제목이 납품처를 따라간다
        foreach (var (item, qty) in LabelLogic.Printable(_db, LabelLogic.StoreOrders(_db, _date, store)))
            _grid.Rows.Add(true, item, qty);
    }

    // 납품처를 고르면 오른쪽 표를 다시 채운다.
    private void OnStoreSelected(object? sender, EventArgs e) => LoadStore();

    // 체크 칸은 누르는 즉시 값이 들어가게 편집을 확정한다.
    private void OnGridDirtyStateChanged(object? sender, EventArgs e)
    {
        // Commits a checkbox click at once so the pick cell's Value is already true or false when
        // a print button is pressed; quantity text cells keep the normal edit flow.
        if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
            _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
    }

    private void OnPrintAllClick(object? sender, EventArgs e) => PrintAll();

    private void OnPrintClick(object? sender, EventArgs e) => PrintCurrent();

    /// <summary>체크된 줄의 (품목, 장수) — 장 수 칸을 고쳤으면 고친 값.</summary>
    internal List<(string Item, int Qty)> Picks() => Picks(out _);
    /// <summary>
    /// EndEdit first so a quantity still being typed is read. Only rows whose pick value is boxed
    /// true count. A quantity that fails LabelLogic.TryQty puts the item and reason into errors
    /// instead of picks; the parameterless overload discards those errors.
    /// </summary>
    internal List<(string Item, int Qty)> Picks(out List<string> errors)
    {
        _grid.EndEdit();
        var picks = new List<(string, int)>();
        errors = [];
        foreach (DataGridViewRow row in _grid.Rows)
            if (row.Cells["pick"].Value is true)
            {
                var item = Convert.ToString(row.Cells["item"].Value, CultureInfo.InvariantCulture) ?? "";
                if (LabelLogic.TryQty(Convert.ToString(row.Cells["qty"].Value, CultureInfo.InvariantCulture), out int q, out var reason))
                    picks.Add((item, q));
                else errors.Add("· " + item + ": " + reason);
            }
        return picks;
    }

    private void PrintCurrent()
    {
        var store = CurrentStore;
        if (store is null) return;
        var picks = Picks(out var errors);
        // Any bad quantity stops the whole store, valid rows included; at most ten lines are
        // listed, and the full list is kept for tests.
        if (errors.Count > 0)
        {
            if (!SuppressMessagesForTest)
                System.Windows.Forms.MessageBox.Show(this, "장 수를 확인해 주세요(1~" + MaxQty + "). 이 줄들 때문에 인쇄하지 않습니다.\n\n" + string.Join("\n", errors.Take(10)),
                    "라벨 인쇄", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            LastQtyErrorsForTest = errors;
            return;
        }
        // The hold check runs on the picked items only, after quantities passed.
        if (!HoldCheck(picks.Select(p => p.Item))) return;
        var pages = LabelLogic.BuildPages(_db, _date, store, picks);
        if (pages.Count == 0)
        {
            System.Windows.Forms.MessageBox.Show(this, "인쇄할 품목이 없습니다. 체크와 장 수를 확인해 주세요.", "라벨 인쇄");
            return;
        }
        // 인쇄를 곧장 보내지 않고 미리보기를 연다 — [인쇄]를 눌러야 나간다. 부분 인쇄여도 같다.
        //   미리보기에서 [인쇄]했을 때만 기록 + '이미 인쇄됨' 표시.
        if (LabelPreviewForm.Run(this, _db, pages, store))
        {
            // After a confirmed preview the store's page count is logged, the list is redrawn with
            // its ✔ mark. If the preview is closed without printing, LoadStore rebuilds the grid
            // from stored orders, so ticks and edited counts return to their defaults.
            _db.AddLabelPrint(_date, store, pages.Count);
            SiblingSync.RequestSync();
            _printed.Add(store);
            _stores.Invalidate();
        }
        else
        {
            // 인쇄하지 않고 닫으면 오른쪽 표를 다시 그린다.
            LoadStore();
        }
    }

    // rev.8 — 목록에 없는 품목 가드: 바로장부 상품·🏷️라벨 밖 품목이 끼면 한 장도 안 찍는다
    //  (여기는 최후 방어선). 반환 false면 호출부가 중단.
    private bool HoldCheck(IEnumerable<string> items)
    {
        // HeldReasons yields one reason per blocked item; an empty list means printing may go on.
        // At most eight reasons are shown, and the full list stays in LastHeldForTest.
        var held = LabelLogic.HeldReasons(_db, items);
        if (held.Count == 0) return true;
        if (!SuppressMessagesForTest)
            System.Windows.Forms.MessageBox.Show(this,
                "바로장부 상품과 다른 라벨이 있어 인쇄하지 않습니다.\n\n" + string.Join("\n", held.Take(8)) +
                "\n\n[⚙ 설정]의 품목에서 원산지·중량을 확인하고 저장하면 풀립니다.",
                "라벨 확인 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        LastHeldForTest = held;   // 테스트·진단: 막은 이유
        return false;
    }

    internal List<string>? LastHeldForTest { get; private set; }
    internal List<string>? LastQtyErrorsForTest { get; private set; }
    internal int LastAllPagesForTest { get; private set; }
    internal void PrintAllForTest() => PrintAll();   // select_all 예방 검증용(LabelUiTest) — PrintAll과 같은 길

    private void PrintAll()
    {
        // Print-all takes every store's stored orders, not the grid, so ticks and edited
        // quantities on the right side are not used here.
        var plans = _storeNames.Select(s => (Store: s, Picks: LabelLogic.StoreOrders(_db, _date, s))).ToList();
        if (!HoldCheck(plans.SelectMany(x => x.Picks.Select(p => p.Item))))
            return;   // 막힌 라벨이 하나라도 있으면 전부 중단
        // (엔진 안전) 비정상적으로 큰 장 수(오타·주문 실수)는 인쇄하기 전에 막는다 — 묻지도 않는다.
        var absurd = plans.SelectMany(o => o.Picks.Where(p => p.Qty > MaxQty).Select(p => $"· {o.Store} {p.Item} {p.Qty:N0}장")).ToList();
        // Quantities above MaxQty stop everything without a question; e.g. an order of 1,200 for
        // one item is listed as "· store item 1,200장", and LastAllPagesForTest is set to -1 to
        // mark this stop.
        if (absurd.Count > 0)
        {
            if (!SuppressMessagesForTest)
                System.Windows.Forms.MessageBox.Show(this, $"한 품목에 {MaxQty}장 넘게 잡힌 주문이 있어 인쇄하지 않습니다(숫자 잘못 친 것일 수 있습니다).\n\n" + string.Join("\n", absurd.Take(8)),
                    "라벨 인쇄", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            LastAllPagesForTest = -1;
            return;
        }
        // Only positive quantities are summed, as long; confirmation is asked only above 300
        // sheets, with No as the default button, so 250 sheets print without a question.
        var total = plans.Sum(o => o.Picks.Where(p => p.Qty > 0).Sum(p => (long)p.Qty));
        if (total > 300 && !SuppressMessagesForTest
            && System.Windows.Forms.MessageBox.Show(this, $"모든 납품처 라벨 {total:N0}장을 인쇄합니다. 맞습니까?", "라벨 인쇄",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        var pages = new List<LabelPage>();
        var counts = new List<(string Store, int N)>();
        // Pages are built per store so each store's own page count can be logged later.
        foreach (var (store, picks) in plans)
        {
            var built = LabelLogic.BuildPages(_db, _date, store, picks);
            pages.AddRange(built);
            counts.Add((store, built.Count));   // 납품처별 장 수 — 인쇄를 실제로 보낸 뒤에만 기록
        }
        LastAllPagesForTest = pages.Count;
        if (pages.Count == 0)
        {
            if (!SuppressMessagesForTest)
                System.Windows.Forms.MessageBox.Show(this, "인쇄할 라벨이 없습니다.", "라벨 인쇄");
            return;
        }
        // Under test suppression the run ends after the page count is known, with nothing logged.
        if (SuppressMessagesForTest) return;   // UI 테스트: 미리보기·인쇄 다이얼로그는 띄우지 않는다
        // '모두 인쇄'도 미리보기를 닫아 인쇄하지 않은 결과에는 이력을 남기지 않는다.
        if (LabelPreviewForm.Run(this, _db, pages, "모든 납품처"))
        {
            // Only stores that produced at least one page get a log record, but every listed store
            // is added to _printed.
            foreach (var (store, n) in counts.Where(x => x.N > 0))
                _db.AddLabelPrint(_date, store, n);
            SiblingSync.RequestSync();
            _printed.UnionWith(_storeNames);   // 납품처별 [인쇄됨 ✅]
            _stores.Invalidate();
        }
    }
}
