/*
 * A panel that lists pending delivery visit records, prices their lines and turns ticked records
 * into statements or deletes them. ReloadAsync fetches the visits, and Fill draws one top-grid row
 * per visit with its visit object in the row Tag. Selecting a row makes ShowDetail re-price that
 * visit's lines into the lower grid, using the delivery date as currently edited. Both action
 * buttons read the ticked rows through Checked, call the remote service once per visit, then
 * reload. Each network call can be replaced through a static test delegate, and
 * SuppressPromptsForTest skips every message box so the flows can run unattended.
 */
using System.Windows.Forms;
using System.Data;
using System.Text.Json;

namespace JalvaTec;

/// <summary>Delivery visit records - the staff write a few order and return lines the day before a
/// delivery. Nothing here touches stock or balances: the operator reviews the record, ticks the rows
/// and presses [명세표 만들기] - only then do the purchase and return entries exist.
/// Deletion removes the record only.</summary>
internal sealed class DeliveryVisitPanel : UserControl
{
    private readonly AppDb _db;
    private readonly DataGridView _grid = UiHelpers.Grid("DeliveryVisits");
    private readonly DataGridView _detail = UiHelpers.Grid("DeliveryVisitLines");
    private readonly Label _status = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont, Padding = new Padding(0, 8, 0, 0) };
    private readonly Button _make = UiHelpers.PrimaryButton("명세표 만들기");
    private readonly Button _discard = UiHelpers.OutlineButton("삭제");
    private List<DeliveryVisit> _visits = [];
    /// <summary>
    /// Set while Fill clears and re-adds rows, so SelectionChanged does not rebuild the detail grid
    /// for each added row; Fill calls ShowDetail once at the end instead.
    /// </summary>
    private bool _filling;

    /// <summary>Tests swap in these instead of the network paths; the real UI leaves them null.</summary>
    internal static Func<Task<List<DeliveryVisit>>>? FetchForTest;
    internal static Func<string, DateTime, Task<string>>? ConfirmForTest;
    internal static Func<string, Task>? DiscardForTest;
    internal static bool SuppressPromptsForTest;
    /// <summary>
    /// Holds the last message shown or suppressed, or an exception's text after a failed reload, so
    /// tests can check the outcome without a dialog.
    /// </summary>
    internal string? LastMessageForTest;

    public DeliveryVisitPanel(AppDb db)
    {
        _db = db;
        Dock = DockStyle.Fill;
        BackColor = Color.White;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var reload = UiHelpers.OutlineButton("다시 받기");
        reload.Click += async (_, _) => await ReloadAsync();
        bar.Controls.Add(reload);
        bar.Controls.Add(new StandardIconLabel
        {
            AutoSize = true, ForeColor = UiTheme.TextSecondary,
            Padding = new Padding(8, 8, 0, 4),
            Text = "담당자가 전날 적은 발주·반품 예정입니다. [명세표 만들기]를 누르면 입고·반품 전표가 생기고, 그때부터 재고·잔액에 들어갑니다. 납품일 칸은 고칠 수 있습니다."
        });
        layout.Controls.Add(bar, 0, 0);

        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.ReadOnly = false;
        // The check-box column has no ReadOnly setting, so the rows can be ticked even though
        // every Col column except Day is created read-only.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "✔", Width = 40 });
        _grid.Columns.AddRange(Col("At", "작성 시각", 96), Col("Staff", "담당자", 80),
            Col("Store", "거래처", 190), Col("Day", "납품일 ✏", 96, editable: true),
            Col("Order", "발주", 130, true), Col("Return", "반품 예정", 130, true),
            Col("Warn", "확인 사항", 280), Col("Memo", "메모", 160));
        _grid.Columns["Day"]!.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
        _grid.SelectionChanged += (_, _) => { if (!_filling) ShowDetail(); };
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // A check-box click stays in edit mode until focus leaves the cell; committing at once
            // updates the cell value immediately, so Checked sees the tick straight away.
            if (_grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Stops the grid from raising an exception dialog when a cell value cannot be shown or
        // stored.
        _grid.DataError += (_, e) => e.ThrowException = false;
        GridLayoutKit.Apply(_grid, "DeliveryVisits", ["Pick", "Store", "Day", "Order", "Return"],
            null, null, null, null, ["At", "Staff", "Warn", "Memo"]);
        layout.Controls.Add(_grid, 0, 1);

        _detail.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _detail.AllowUserToAddRows = false;
        _detail.ReadOnly = true;
        _detail.Columns.AddRange(Col("Kind", "구분", 70), Col("Name", "품목", 260),
            Col("Qty", "수량", 70, true), Col("Price", "단가(어림)", 90, true),
            Col("Amount", "금액(어림)", 100, true), Col("Why", "사유", 80),
            Col("Exp", "유통기한", 96), Col("Warn", "확인 사항", 200));
        GridLayoutKit.Apply(_detail, "DeliveryVisitLines", ["Kind", "Name", "Qty"],
            null, null, null, null, ["Price", "Amount", "Why", "Exp", "Warn"]);
        layout.Controls.Add(_detail, 0, 2);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, WrapContents = true,
            Margin = new Padding(0, 6, 0, 0)
        };
        _make.Margin = new Padding(0, 2, 12, 0);
        _make.Click += async (_, _) => await MakeCheckedAsync();
        _discard.Margin = new Padding(0, 2, 12, 0);
        _discard.Click += async (_, _) => await DiscardCheckedAsync();
        actions.Controls.AddRange(new Control[] { _make, _discard, _status });
        layout.Controls.Add(actions, 0, 3);
    }

    /// <summary>
    /// Builds a text column that is read-only unless editable is set and cannot be sorted, so row
    /// order always matches the order of _visits.
    /// </summary>
    private static DataGridViewTextBoxColumn Col(string name, string head, int width,
        bool right = false, bool editable = false) => new()
    {
        Name = name, HeaderText = head, Width = width, ReadOnly = !editable,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        DefaultCellStyle = { Alignment = right ? DataGridViewContentAlignment.MiddleRight
            : DataGridViewContentAlignment.MiddleLeft }
    };

    /// <summary>The record's lines, priced for the partner on the given day. Lines whose product
    /// is no longer in the ledger get no price and a warning; short stock is flagged as well.</summary>
    internal static List<DeliveryVisitLine> LinesOf(AppDb db, DeliveryVisit v, DateTime day,
        IReadOnlyDictionary<long, StockRow> stock)
    {
        var result = new List<DeliveryVisitLine>();
        using var doc = JsonDocument.Parse(v.ItemsJson);
        foreach (var line in doc.RootElement.EnumerateArray())
        {
            // A missing or non-numeric qty becomes 0. A negative qty marks a return line: for qty
            // -3 at price 1200, the line gets IsReturn true, Qty 3 and Amount 3600.
            decimal qty = line.TryGetProperty("qty", out var q) && q.ValueKind == JsonValueKind.Number
                ? q.GetDecimal() : 0m;
            string key = line.TryGetProperty("k", out var ktext) ? ktext.GetString() ?? "" : "";
            string name = line.TryGetProperty("name", out var ntext) ? ntext.GetString() ?? "" : "";
            // A key that does not parse as a number is treated like a product that is gone from
            // the ledger, so the line keeps price 0 and gets the missing-item warning.
            Product? product = long.TryParse(key, out long id) ? db.GetProduct(id) : null;
            string warn = "";
            decimal price = 0m;
            if (product is null) warn = "장부에 없는 품목 — 전표에서 빠짐";
            else
            {
                price = TransactionEditForm.AutoSalePriceOn(db, v.PartnerId, product, day).Item1;
                if (price <= 0) warn = "단가 없음";
                // The short-stock warning only applies to order lines (qty above 0) and only to
                // products with some purchase history. It is appended after any no-price warning,
                // joined by " · ".
                if (qty > 0 && stock.TryGetValue(product.Id, out var stockRow)
                    && stockRow.Purchased > 0 && stockRow.OnHand < qty)
                    warn = (warn.Length > 0 ? warn + " · " : "") + "재고 " + UiHelpers.Money(stockRow.OnHand) + " 뿐";
            }
            result.Add(new DeliveryVisitLine(
                qty < 0, name, Math.Abs(qty), price,
                Math.Round(Math.Abs(qty) * price, 0, MidpointRounding.AwayFromZero),
                line.TryGetProperty("why", out var why) ? why.GetString() ?? "" : "",
                line.TryGetProperty("exp", out var exp) ? exp.GetString() ?? "" : "", warn));
        }
        return result;
    }

    /// <summary>Fetches the pending visits and repaints; shows a plain message on failure.</summary>
    internal async Task ReloadAsync()
    {
        try
        {
            // Only the listed exception types are caught below; on failure _visits and the grids
            // keep what they last showed.
            _visits = FetchForTest is not null ? await FetchForTest() : await DeliveryLink.FetchVisitsAsync(_db);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
            or InvalidOperationException or JsonException)
        {
            _status.Text = "방문 기록을 받지 못했습니다. 인터넷을 확인해 주세요.";
            LastMessageForTest = ex.Message;
            return;
        }
        // The await can finish after the panel has been closed, so the grid is not touched once
        // the panel is disposed.
        if (!IsDisposed) Fill();
    }

    /// <summary>
    /// Groups by product and keeps the first row of each group, so several stock rows for one
    /// product do not make ToDictionary throw on a duplicate key.
    /// </summary>
    private Dictionary<long, StockRow> StockMap() =>
        _db.GetStockRows("", "", true).GroupBy(s => s.ProductId).ToDictionary(g => g.Key, g => g.First());

    private void Fill()
    {
        var stock = StockMap();
        _filling = true;
        _grid.Rows.Clear();
        foreach (var v in _visits)
        {
            var lines = LinesOf(_db, v, v.PlanDay, stock);
            // Only the first three warned lines reach the summary column; the detail grid shows
            // every warning.
            string warnings = string.Join(" · ", lines.Where(x => x.Warn.Length > 0)
                .Select(x => x.Name + " " + x.Warn).Take(3));
            // Each new row starts ticked, so pressing a button right after a reload acts on every
            // listed visit.
            int r = _grid.Rows.Add(true,
                v.At.ToString("MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), v.Staff, v.Store,
                v.PlanDay.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                PartSummary(lines.Where(x => !x.IsReturn)), PartSummary(lines.Where(x => x.IsReturn)), warnings, v.Memo);
            _grid.Rows[r].Tag = v;
        }
        _filling = false;
        _status.Text = _visits.Count == 0 ? "확인할 방문 기록이 없습니다."
            : $"확인할 방문 {_visits.Count}건";
        // Buttons are usable only when there is at least one visit. This runs after every reload,
        // so it settles the state that MakeCheckedAsync leaves in its finally block.
        _make.Enabled = _discard.Enabled = _visits.Count > 0;
        ShowDetail();
    }

    private void ShowDetail()
    {
        _detail.Rows.Clear();
        if (_grid.CurrentRow?.Tag is not DeliveryVisit v) return;
        var stock = StockMap();
        // Uses the Day cell as currently edited when it parses, so the prices match the date the
        // statement will use. A date that does not parse falls back to the planned day.
        foreach (var line in LinesOf(_db, v, DayOf(_grid.CurrentRow) ?? v.PlanDay, stock))
        {
            int r = _detail.Rows.Add(line.IsReturn ? "반품 예정" : "발주", line.Name,
                UiHelpers.Money(line.Qty), UiHelpers.Money(line.Price),
                UiHelpers.Money(line.Amount), line.Why, line.Exp, line.Warn);
            if (line.IsReturn) _detail.Rows[r].DefaultCellStyle.ForeColor = UiTheme.Danger;
        }
    }

    /// <summary>The delivery date as edited; null when it does not parse.</summary>
    private static DateTime? DayOf(DataGridViewRow row)
        => DateTime.TryParse(Convert.ToString(row.Cells["Day"].Value),
            System.Globalization.CultureInfo.GetCultureInfo("ko-KR"),
            System.Globalization.DateTimeStyles.None, out var day) ? day.Date : null;

    private List<DataGridViewRow> Checked()
    {
        // Commits a Day edit still being typed, so the dates read afterwards match what the
        // operator sees.
        _grid.EndEdit();
        return _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Tag is DeliveryVisit && r.Cells["Pick"].Value is true).ToList();
    }

    private void Message(string text)
    {
        LastMessageForTest = text;
        if (!SuppressPromptsForTest) MessageBox.Show(FindForm(), text, "방문 기록");
    }

    /// <summary>Confirms each checked visit with its delivery date, then reads the resulting
    /// delivery records, reports lines that need checking and offers to print the statements.</summary>
    internal async Task MakeCheckedAsync()
    {
        var rows = Checked();
        if (rows.Count == 0) { Message("명세표를 만들 방문을 체크해 주세요."); return; }
        // Every ticked row's date is checked before any visit is confirmed, so one bad date stops
        // the whole batch rather than leaving it half done.
        if (rows.FirstOrDefault(r => DayOf(r) is null) is { } bad)
        {
            Message(((DeliveryVisit)bad.Tag!).Store + ": 납품일을 2026-11-07처럼 입력해 주세요.");
            return;
        }
        // The default button is the second one, so pressing Enter does not create statements.
        if (!SuppressPromptsForTest &&
            MessageBox.Show(FindForm(), $"{rows.Count}건의 입고·반품 명세표를 만들까요?\n\n"
                + "전표가 생기고 재고·잔액에 들어갑니다. 실제 수량은 납품할 때 담당자가 고칠 수 있습니다.",
                "방문 기록", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _make.Enabled = false;
        var made = new List<string>();
        var failed = new List<string>();
        List<DeliveryRecord> records;
        string message;
        try
        {
            foreach (var row in rows)
            {
                var v = (DeliveryVisit)row.Tag!;
                // Each visit has its own try, so a failed visit is listed in the report while the
                // remaining ones are still confirmed.
                try
                {
                    var day = DayOf(row)!.Value;
                    made.Add(ConfirmForTest is not null
                        ? await ConfirmForTest(v.Id, day)
                        : await DeliveryLink.ConfirmVisitAsync(_db, v.Id, day));
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                    or IOException or InvalidOperationException or JsonException)
                {
                    failed.Add(v.Store + ": " + ex.Message);
                }
            }
            // Runs only on the real network path and only when at least one confirmation
            // succeeded, so the newly made delivery records can be read from the local database
            // below.
            if (ConfirmForTest is null && made.Count > 0)
                await DeliveryLink.SyncOnceAsync(_db, false);
        }
        finally { _make.Enabled = true; }
        // Visits whose record has not arrived locally give no record and are dropped here; that is
        // why the notice below can report zero statements even when confirmations succeeded.
        records = made.Select(_db.GetDeliveryRecord).OfType<DeliveryRecord>().ToList();
        var notes = records.Where(r => r.Status.Contains("확인 필요", StringComparison.Ordinal))
            .Select(r => r.StoreLabel + ": " + r.Note).Concat(failed).ToList();
        // One visit can give two statements: a purchase and a return. For example, a visit with
        // both order and return lines counts 2, and an id of 0 means that part was not made.
        var ids = records.SelectMany(r => new[] { r.TxId, r.ReturnTxId }).Where(x => x > 0).ToList();
        // Reloading before the report removes the confirmed visits from the list while the message
        // is on screen.
        await ReloadAsync();
        message = $"명세표 {ids.Count}장을 만들었습니다."
            + (notes.Count > 0 ? "\n\n확인 사항:\n" + string.Join("\n", notes) : "");
        if (SuppressPromptsForTest) { LastMessageForTest = message; return; }
        if (ids.Count == 0)
        {
            Message(message + (made.Count > 0
                ? "\n\n전표가 아직 안 만들어졌으면 [오늘 배송 확인]에서 [지금 받기]를 눌러 주세요." : ""));
            return;
        }
        if (MessageBox.Show(FindForm(), message + "\n\n지금 인쇄할까요?", "방문 기록",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Each statement opens in its own modal print form, one after another; ids whose
        // transaction cannot be read are skipped.
        foreach (var t in ids.Select(_db.GetTransaction).OfType<TransactionDraft>())
        {
            using var form = new StatementPrintForm(_db, t);
            form.ShowDialog(FindForm());
        }
    }

    /// <summary>Removing a record - no transaction exists yet, so only the record goes.</summary>
    internal async Task DiscardCheckedAsync()
    {
        var rows = Checked();
        if (rows.Count == 0) { Message("지울 방문을 체크해 주세요."); return; }
        if (!SuppressPromptsForTest &&
            MessageBox.Show(FindForm(), $"방문 기록 {rows.Count}건을 삭제할까요?\n\n전표는 만들지 않습니다.",
                "방문 기록", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            // Unlike MakeCheckedAsync, the loop shares a single try, so the first failure stops
            // the remaining deletions; the reload still runs and shows what is left.
            foreach (var row in rows)
                await (DiscardForTest is not null ? DiscardForTest(((DeliveryVisit)row.Tag!).Id)
                    : DeliveryLink.DiscardVisitAsync(_db, ((DeliveryVisit)row.Tag!).Id));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or InvalidOperationException) { Message("삭제하지 못했습니다: " + ex.Message); }
        await ReloadAsync();
    }

    /// <summary>Line count and summed amount of one part, as "N줄 · 금액원"; empty when there are none.</summary>
    internal static string PartSummary(IEnumerable<DeliveryVisitLine> part)
    {
        var list = part.ToList();
        if (list.Count == 0) return "";
        // For two lines of 3600 and 1500, this gives "2줄 · " followed by UiHelpers.Money of 5100
        // and "원".
        return $"{list.Count}줄 · {UiHelpers.Money(list.Sum(x => x.Amount))}원";
    }

    internal DataGridView GridForTest => _grid;
    internal DataGridView DetailForTest => _detail;
}
