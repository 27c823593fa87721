/*
 * Builds a one-day comparison table of workshop items per delivery store and shows it in a grid.
 * It puts three sources side by side: the main PC order lines, the workshop's own "shop_order"
 * entries, and its "label_print" records. The static Build merges these into sorted
 * WorkshopStatusRow values. LoadRows then fills the grid and a status note from them. LoadRows
 * runs again when the date changes, and also after the refresh button pulls new data through
 * SiblingSync.TickAsync.
 */
namespace JalvaTec;

using System.Drawing.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 작업장 현황 한 줄 — 납품처·품목별 메인 PC 주문, 작업장 입력, 라벨 인쇄 기록.
/// </summary>
sealed record WorkshopStatusRow(string Store, string Item, int HqQty, int ShopQty, string PrintedAt, int Pages)
{
    /// <summary>메인 PC 주문과 작업장 입력이 둘 다 있어 겹칠 수 있는 줄.</summary>
    public bool Overlap => HqQty > 0 && ShopQty > 0;
    /// <summary>주문이 있는데 라벨 인쇄 기록이 없는 줄.</summary>
    public bool NotPrinted => PrintedAt.Length == 0 && (HqQty > 0 || ShopQty > 0);
}

sealed class WorkshopStatusForm : Form
{
    private readonly AppDb _db;
    internal DataGridView StatusGrid => _grid;

    private readonly DateTimePicker _date = new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd (ddd)",
        Width = 170, Font = new Font("맑은 고딕", 11),
    };
    private readonly DataGridView _grid = LabelMainForm.Grid(11);
    private readonly Label _note = new() { AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139),
        Margin = new Padding(12, 8, 0, 0) };

    public WorkshopStatusForm(AppDb db, DateTime day)
    {
        _db = db;
        Text = "🏭 작업장 현황 — 메인 PC 주문·작업장 입력·라벨 인쇄";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(920, 560);
        Font = new Font("맑은 고딕", 10);

        // The date is set before ValueChanged is hooked. Otherwise LoadRows would run here, before
        // any grid columns exist, and Rows.Add would get more values than there are columns.
        _date.Value = day.Date;
        _date.ValueChanged += (_, _) => LoadRows();

        var refresh = new Button { Text = "🔄 작업장 소식 받기", AutoSize = true, Height = 32,
            FlatStyle = FlatStyle.Flat };
        // The button stays disabled while TickAsync runs, so it cannot start a second overlapping
        // pull. Because the finally block re-enables it and reloads, the grid is refreshed from
        // local data even when the pull throws.
        refresh.Click += async (_, _) =>
        {
            refresh.Enabled = false;
            try { await SiblingSync.TickAsync(_db, null); }
            catch (Exception ex) { MessageBox.Show(this, $"작업장 소식을 받지 못했습니다.\n{ex.Message}", "작업장 현황"); }
            finally { refresh.Enabled = true; LoadRows(); }
        };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 0, 0) };
        bar.Controls.AddRange(new Control[] { new Label { Text = "납품일", AutoSize = true, Margin = new Padding(0, 6, 6, 0) }, _date, refresh, _note });

        _grid.Columns.Add("store", "납품처");
        _grid.Columns.Add("item", "작업장 품목");
        _grid.Columns.Add("hq", "메인 PC 주문");
        _grid.Columns.Add("shop", "작업장 입력");
        _grid.Columns.Add("label", "라벨 인쇄");
        _grid.Columns.Add("note", "확인");
        _grid.Columns["store"].Width = 170;
        _grid.Columns["item"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        foreach (var col in new[] { "hq", "shop" })
        {
            _grid.Columns[col].Width = 90;
            _grid.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }
        _grid.Columns["label"].Width = 140;
        _grid.Columns["note"].Width = 150;

        Controls.Add(_grid);
        Controls.Add(bar);
        LoadRows();
    }

    /// <summary>
    /// Sums the main PC quantities and the workshop quantities per (store name, item) pair. It then
    /// emits one row for every pair found in either source, so a pair with only one side gets 0 for
    /// the other. The pairs are ordered by store and then item, using ordinal string order.
    /// </summary>
    internal static List<WorkshopStatusRow> Build(AppDb db, DateTime day)
    {
        var iso = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // 메인 PC 주문 — 이 날짜 하루치만 본다.
        var hq = new Dictionary<(string Store, string Item), int>();
        foreach (var o in SiblingSync.HqOrderLines(db, day, day))
        {
            var k = (o.Store, o.Item);
            // Duplicate lines for the same store and item accumulate. For example, two lines with
            // 3 and 2 give 5.
            hq[k] = (hq.TryGetValue(k, out var q) ? q : 0) + o.Qty;
        }
        var stores = db.GetLabelStores(false);
        var remote = db.GetLabelRemote(iso, iso);
        // A remote StoreKey of the form "s:<Id>" is mapped to that store's current name, so it
        // lines up with the main PC keys. When no store matches, the name recorded on the remote
        // row is used.
        var shop = remote.Where(r => r.Kind == "shop_order")
            .GroupBy(r => (Store: stores.FirstOrDefault(s => "s:" + s.Id == r.StoreKey)?.Name ?? r.Store, r.Item))
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Qty));
        // Print records are grouped by store only, not by item. The latest At string and the total
        // page count are kept. A null maximum becomes "", which the row treats as not printed.
        var prints = remote.Where(r => r.Kind == "label_print")
            .GroupBy(r => stores.FirstOrDefault(s => "s:" + s.Id == r.StoreKey)?.Name ?? r.Store)
            .ToDictionary(g => g.Key, g => (At: g.Max(r => r.At) ?? "", Pages: g.Sum(r => r.Pages)));
        return hq.Keys.Concat(shop.Keys).Distinct()
            .OrderBy(k => k.Store, StringComparer.Ordinal).ThenBy(k => k.Item, StringComparer.Ordinal)
            .Select(k => new WorkshopStatusRow(k.Store, k.Item,
                hq.TryGetValue(k, out var h) ? h : 0, shop.TryGetValue(k, out var s) ? s : 0,
                prints.TryGetValue(k.Store, out var p) ? p.At : "", prints.TryGetValue(k.Store, out var p2) ? p2.Pages : 0))
            .ToList();
    }

    private void LoadRows()
    {
        _grid.Rows.Clear();
        var rows = Build(_db, _date.Value.Date);
        foreach (var row in rows)
        {
            // Zero quantities are shown as blank cells, so only the side that actually ordered
            // shows a number.
            var i = _grid.Rows.Add(row.Store, row.Item,
                row.HqQty > 0 ? (object)row.HqQty : "",
                row.ShopQty > 0 ? (object)row.ShopQty : "",
                row.PrintedAt.Length > 0 ? $"✔ {row.PrintedAt} ({row.Pages}장)" : "아직",
                row.Overlap ? "⚠ 겹침 의심" : row.NotPrinted ? "라벨 미출력" : "");
            // An overlap gets the orange-brown colour; every other row gets red, which only shows
            // when the note reads not printed.
            _grid.Rows[i].Cells["note"].Style.ForeColor = row.Overlap
                ? Color.FromArgb(194, 65, 12) : Color.FromArgb(185, 28, 28);
            _grid.Rows[i].Cells["label"].Style.ForeColor = row.PrintedAt.Length > 0
                ? Color.FromArgb(5, 150, 105) : Color.FromArgb(217, 119, 6);
        }
        var pulled = _db.GetSetting("sync.last_pull", "");
        // 작업장 마감이 서 있으면 이 날짜 메인 PC 주문이 반영되지 않는다 — 안내문에 함께 보여 준다.
        var closed = SiblingSync.WorkshopClosedAt(_db, _date.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // The closed-workshop warning comes first. If there are no rows, the empty-day message
        // follows it; otherwise the last-pull time follows, when one is stored.
        _note.Text = (closed.Length > 0 ? $"🔒 작업장 주문마감({closed}) — 이 날짜 메인 PC 주문은 작업장이 마감을 풀 때까지 반영되지 않습니다.  " : "")
            + (rows.Count == 0 ? "이 날 작업장 품목 주문이 없습니다."
                : pulled.Length > 0 ? $"작업장 소식 마지막으로 받음 {pulled}" : "");
        _note.ForeColor = closed.Length > 0 ? Color.FromArgb(185, 28, 28) : Color.FromArgb(100, 116, 139);
    }
}
