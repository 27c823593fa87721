/*
 * Fills the inbox grid from the loaded rows and keeps the selection stable across refills.
 * VisibleRows filters _rows by the current view and the search text. FillGrid draws those rows,
 * re-applies the user's sort and re-selects the row whose RowKey matches the key it was given.
 * MarkCurrentSeen updates a single row in place when the user opens a new order.
 */
namespace JalvaTec;

internal sealed partial class OrderInboxPage
{
    /// <summary>
    /// Identity that survives a reload: pending groups by store id, or by name when unregistered;
    /// done scans, trash entries and customer orders by their ids with distinct prefixes. A null
    /// row gives an empty key, which FillGrid treats as no key.
    /// </summary>
    static string RowKey(OrderInbox.Row? r) => r?.Pending != null
        ? (r.Pending.StoreId > 0 ? "#" + r.Pending.StoreId : "n:" + r.Pending.Name)
        : r?.DoneScan != null ? "s" + r.DoneScan.Id
        : r?.Trash != null ? "t" + r.Trash.Id
        : r != null ? "c" + r.CustomerOrderId : "";

    /// <summary>
    /// Search matches store, raw text or summary, case-insensitively in the current culture;
    /// results are ordered newest first.
    /// </summary>
    List<OrderInbox.Row> VisibleRows()
    {
        var q = _search.Text.Trim();
        return _rows
            // 대기에는 '확인(○)'한 주문까지 포함합니다 — 눌러 본 주문이 대기 목록에서 사라지지 않게.
            .Where(r => r.View == _view || (_view == OrderInboxView.New && r.View == OrderInboxView.Seen))
            .Where(r => q == "" || r.Store.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || r.Raw.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || r.Summary.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(r => r.At)
            .ToList();
    }

    void FillGrid(string? keepKey)
    {
        _filling = true; // 채우는 동안의 정렬 풀기·선택 이동이 정렬 선택을 덮어씁니다.
        try
        {
            _grid.Rows.Clear();
            DataGridViewRow? keep = null;
            foreach (var r in VisibleRows())
            {
                var mark = r.View == OrderInboxView.New ? "●" : r.View == OrderInboxView.Seen ? "○" : r.View == OrderInboxView.Done ? "✔" : "🗑";
                var idx = _grid.Rows.Add(mark, r.Store, r.Source, r.At, r.Summary, r.Note);
                var row = _grid.Rows[idx];
                row.Tag = r;
                if (r.View == OrderInboxView.New)
                {
                    row.DefaultCellStyle.Font = NewRowFont;
                    row.DefaultCellStyle.BackColor = NewBack;
                    row.Cells["Mark"].Style.ForeColor = Orange;
                }
                if (r.Pending is { StoreId: <= 0 }) row.Cells["Store"].Style.ForeColor = UiTheme.WarningDark;
                if (!string.IsNullOrEmpty(keepKey) && RowKey(r) == keepKey) keep = row;
            }
            // 사용자가 고른 정렬(이름순·시간순…)을 다시 채운 뒤에도 지킵니다.
            if (_sortColumn is { } sc && _grid.Columns[sc] is not null) _grid.Sort(_grid.Columns[sc], _sortDirection);
            // With no key, or no match, the first row is selected; an empty grid leaves nothing
            // selected.
            keep ??= _grid.Rows.Count > 0 ? _grid.Rows[0] : null;
            if (keep is not null) { _grid.CurrentCell = keep.Cells["Store"]; keep.Selected = true; }
            // _current is set here explicitly because CurrentCellChanged is ignored while _filling
            // is true.
            _current = keep?.Tag as OrderInbox.Row;
        }
        finally { _filling = false; }
        // Called after the flag is cleared, so the detail pane always reflects the new selection.
        ShowDetail();
    }

    /// <summary>
    /// Only pending rows still in the new state change. The seen mark is stored in the database,
    /// and the row is swapped for a copy in both _rows and the grid row's Tag, with its new-row
    /// styling reset, so no reload is needed.
    /// </summary>
    void MarkCurrentSeen()
    {
        if (_grid.CurrentRow?.Tag is not OrderInbox.Row r || r.Pending is null || r.View != OrderInboxView.New) return;
        _db.MarkOrdersSeen(OrderInbox.Keys(r.Pending), OrderInbox.Me());
        var seen = new OrderSeen("", DateTime.Now, OrderInbox.Me());
        var moved = r with { View = OrderInboxView.Seen, Seen = seen };
        var i = _rows.IndexOf(r);
        if (i >= 0) _rows[i] = moved;
        var row = _grid.CurrentRow;
        row.Tag = moved;
        row.Cells["Mark"].Value = "○";
        row.DefaultCellStyle.Font = null;
        row.DefaultCellStyle.BackColor = Color.Empty;
        row.Cells["Mark"].Style.ForeColor = Color.Empty;
        _current = moved;
    }
}
