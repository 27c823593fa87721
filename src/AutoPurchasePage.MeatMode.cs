/*
 * Handles meat-statement mode and per-row pack data for scan-based purchase entry. SetMeatMode
 * reads the document kind and meat flag from a scan result into _docKind and _meatMode, shows or
 * hides the meat columns, repaints the trace cells and rebuilds the notice bar. Row splitting,
 * keeping a scan as a document and registering trace lots after a save all read that state and the
 * grid rows. The notice bar keeps its composed text in its Tag, so later refreshes without a scan
 * result keep the earlier scan warnings. Pack helpers write a pipe-separated hidden cell when a
 * line is applied and read it back at save to remember a supplier's case size.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// Photo-based auto purchase entry: meat statement mode (trace-number columns, the notice bar,
/// row splitting, keeping certificates as documents) and the per-row pack comparison cell.
/// </summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>Shows or hides the meat columns and the notice bar depending on whether the scan is a meat statement.</summary>
    private void SetMeatMode(GeminiScanResult? result)
    {
        // The kind is normalised first because the bar, BlockGradeCert and KeepScanAsDocument
        // compare it with fixed strings; a null result resets both fields.
        _docKind = MeatScan.NormalizeKind(result?.DocKind);
        _meatMode = MeatScan.IsMeatDoc(result);
        foreach (var c in MeatVisibleColumns)
        {
            var col = _items.Columns[c];
            GridColumnStore.SetColumnVisible(_items, col, _meatMode, col.Width);
        }
        // Every row is repainted because a mode change decides whether trace cells are coloured at
        // all; outside meat mode PaintMeatCells clears them.
        foreach (DataGridViewRow r in _items.Rows) PaintMeatCells(r);
        UpdateMeatBar(result);
    }

    /// <summary>
    /// The filter drops the new row, rows tagged true, nameless rows and charge rows. It matches
    /// the skip test in PaintMeatCells, so the bar's count equals the number of red cells.
    /// </summary>
    private IEnumerable<DataGridViewRow> MeatRows() => _items.Rows.Cast<DataGridViewRow>()
        .Where(r => !r.IsNewRow && r.Tag is not true && Str(r, "Name").Length > 0
                    && !ReceiptCharges.IsChargeName(Str(r, "Name")));

    /// <summary>Puts the staged photo into the 서류함 instead of a purchase — the move for a
    /// grade certificate, a handwritten ledger page or another document.</summary>
    private void KeepScanAsDocument()
    {
        // Throws when there is no current scan or its image path cannot be resolved.
        var kind = ResolveScanPath(_current);
        if (_current == null || kind == null) throw new InvalidOperationException("보관할 사진이 없습니다.");
        // Any kind other than certificate or ledger page, including a meat statement, is filed as
        // an other document.
        var label = _docKind switch { "grade_cert" => "등급판정·도축검사 증명서", "ledger_page" => "거래 장부(손글씨)", _ => "기타 서류" };
        // With an empty partner box, only the label remains after trimming.
        var who = ((_partner.Text.Trim().Length > 0 ? _partner.Text.Trim() + " " : "") + label).Trim();
        var docId = _db.FindOrAddMeatDocument(kind, label, who, _date.Value.Date, "사진 검수에서 보관");
        // Trim(' ', '·') removes the separator when the memo was empty. Example: "" becomes " ·
        // 서류함 보관", which is stored as "서류함 보관".
        _db.SaveAutoScanItem(_current with
        {
            Status = "저장완료",
            Memo = (_current.Memo + " · 서류함 보관").Trim(' ', '·'),
        });
        // The inbox entry is matched by file name only.
        _db.MarkTelegramInboxProcessed(Path.GetFileName(_current.ImagePath), $"서류함 보관 ({DateTime.Now:MM-dd HH:mm})");
        // All per-document state is cleared and ResetMeatMode empties the imported-page memory, so
        // the next scan starts fresh before the page is marked saved.
        _current = null;
        _currentResult = null;
        _items.Rows.Clear();
        _humanCells.Clear();
        ResetMeatMode();
        UpdateTotal();
        RefreshTree();
        UnsavedEntry.MarkSaved(this);
        ShowStatus($"🗂 서류함에 보관했습니다 ({label} #{docId}) — 축산물 관리 > 서류함에서 볼 수 있습니다", UiTheme.Success);
    }

    /// <summary>Splits the selected line so part of its weight or quantity can carry a different
    /// issuance number on a new row.</summary>
    private void SplitMeatRow()
    {
        var row = _items.CurrentRow;
        // Throws when no named, committed row is selected.
        if (row == null || row.IsNewRow || Str(row, "Name").Length == 0) throw new InvalidOperationException("나눌 행을 먼저 선택하세요.");
        var kg = UiHelpers.DecimalFrom(row.Cells[MeatKgColumn].Value);
        // The split is measured in kg when the row has a catch weight, otherwise in quantity. The
        // dialog suggests half, rounded to two places: 12.5 kg suggests 6.25.
        var qty = kg > 0 ? kg : UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        using var dlg = new MeatFieldsDialog($"행 나누기 — {Str(row, "Name")} ({(kg > 0 ? $"{kg:0.##}kg" : $"수량 {qty:0.##}")})",
            [kg > 0 ? "새 줄로 옮길 kg" : "새 줄로 옮길 수량", "새 줄 이력번호"], [Math.Round(qty / 2, 2).ToString(CultureInfo.CurrentCulture), ""]);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Non-numeric input throws here; SplitMeatRowCore checks the range.
        if (!decimal.TryParse(dlg.Values[0], NumberStyles.Number, CultureInfo.CurrentCulture, out var move)) throw new ArgumentException("숫자를 입력하세요.");
        SplitMeatRowCore(row, move, dlg.Values[1]);
    }

    /// <summary>The split itself, also called from tests.</summary>
    private DataGridViewRow SplitMeatRowCore(DataGridViewRow row, decimal move, string trace)
    {
        var kg = UiHelpers.DecimalFrom(row.Cells[MeatKgColumn].Value);
        var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        var amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
        var total = kg > 0 ? kg : qty;
        // The amount moved must lie strictly between zero and the row's kg or quantity, so neither
        // row is left empty or negative.
        if (move <= 0 || move >= total) throw new ArgumentException("옮길 양은 0보다 크고 지금 양보다 작아야 합니다.");
        // Example: kg 10, quantity 2 in a box unit, amount 100000, move 4 → frac 0.4, moved
        // quantity 0.8, moved amount 40000. The original keeps 6 kg, quantity 1.2 and 60000.
        var frac = move / total;
        var sameUnit = ScanChecks.SameUnit(Str(row, "Unit"), "kg");
        // When the unit is kg, the quantity is the weight and moves one-for-one; otherwise it is
        // scaled by frac to three places.
        var moveQty = kg > 0 ? (sameUnit ? move : Math.Round(qty * frac, 3)) : move;
        var moveAmount = Math.Round(amount * frac, 0, MidpointRounding.AwayFromZero);
        // The new row goes directly below and copies only text-box column values; cells of other
        // column types keep their defaults.
        _items.Rows.Insert(row.Index + 1, 1);
        var added = _items.Rows[row.Index + 1];
        foreach (DataGridViewColumn c in _items.Columns)
            if (c is DataGridViewTextBoxColumn) added.Cells[c.Index].Value = row.Cells[c.Index].Value;
        added.Cells["Qty"].Value = moveQty;
        added.Cells["Amount"].Value = moveAmount;
        added.Cells[MeatKgColumn].Value = kg > 0 ? move : null;   // catch weight stays a catch weight
        added.Cells[MeatBoxesColumn].Value = null;                // the box count stays with the original row
        added.Cells[MeatTraceColumn].Value = (trace ?? "").Trim();
        // The original keeps the remainder rather than a recomputed share, so the two rows always
        // sum to the old quantity and amount despite rounding.
        row.Cells["Qty"].Value = qty - moveQty;
        row.Cells["Amount"].Value = amount - moveAmount;
        if (kg > 0) row.Cells[MeatKgColumn].Value = kg - move;
        foreach (var (r, col) in new[] { (row, "Qty"), (row, "Amount"), (added, "Qty"), (added, "Amount"), (added, MeatTraceColumn) })
            MarkHuman(r, col);
        // Numbering, both rows' colours and the total are refreshed. UpdateMeatBar then runs
        // without a result, so the counts change but the scan warnings stay.
        RenumberItems(); RecolorRow(row); RecolorRow(added); UpdateTotal();
        UpdateMeatBar();
        return added;
    }

    private static bool IsTextPath(string path) => path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

    internal bool MeatModeForTest => _meatMode;
    internal bool MeatColumnsVisibleForTest => MeatVisibleColumns.All(c => _items.Columns[c].Visible);
    internal string MeatBarTextForTest => _meatBar.Visible ? _meatText.Text : "";
    internal Color MeatTraceBackForTest(int row) => _items.Rows[row].Cells[MeatTraceColumn].Style.BackColor;
    internal void SplitMeatRowForTest(int row, decimal move, string trace)
        => SplitMeatRowCore(_items.Rows[row], move, trace);
    internal void KeepScanAsDocumentForTest() => KeepScanAsDocument();
    /// <summary>Sets a cell and repaints it the way a grid edit would.</summary>
    internal void SetMeatCellForTest(int row, string column, object? value)
    {
        _items.Rows[row].Cells[column].Value = value;
        PaintMeatCells(_items.Rows[row]);
    }

    /// <summary>
    /// Stored as "1" or "0"; the default "0" means off.
    /// </summary>
    private bool FoldCharges => _db.GetSetting(FoldSettingKey, "0") == "1";

    /// <summary>The partner whose remembered pack sizes apply: the chosen supplier, else the main form's partner.</summary>
    private long PackPartnerId => _selectedSupplierId > 0 ? _selectedSupplierId : _currentPartnerId;

    /// <summary>flag|vat|lineTotal for a folded line: 1 when the line printed VAT, 0 when it printed none, null when unknown.</summary>
    private static string? FoldVatCell(GeminiScanLine line, decimal lineTotal)
    {
        // Example: VAT 1000 with total 11000 gives "1|1000|11000", VAT 0 gives "0|0|11000", and a
        // missing or negative VAT gives null.
        if (line.Vat is not { } vat) return null;
        if (vat > 0) return string.Create(CultureInfo.InvariantCulture, $"1|{vat}|{lineTotal}");
        return vat == 0 ? string.Create(CultureInfo.InvariantCulture, $"0|0|{lineTotal}") : null;
    }

    /// <summary>
    /// Pipes inside the note and flags become '/', so PackOf always splits exactly four fields,
    /// e.g. "3|12|note|b".
    /// </summary>
    private static string PackCell(decimal paperQty, decimal? aiPack, string note, string flags)
        => string.Create(CultureInfo.InvariantCulture, $"{paperQty}|{aiPack}|{note.Replace('|', '/')}|{flags.Replace('|', '/')}");
}
