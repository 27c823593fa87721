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

    /// <summary>Opening a different document resets the imported-page memory — it belongs to one
    /// delivery run, not to the app.</summary>
    private void ResetMeatMode() { _printedPages.Clear(); SetMeatMode(null); }

    private void UpdateMeatBar(GeminiScanResult? result = null)
    {
        var pieces = new List<string>();
        // A certificate takes priority over meat mode, so no row counts are shown for it.
        if (_docKind == "grade_cert")
            pieces.Add("📄 등급판정·도축검사 증명서로 보입니다 — 매입 전표를 만들지 않습니다. 오른쪽 [🗂 서류함에 보관]을 누르세요.");
        else if (_meatMode)
        {
            var rows = MeatRows().ToList();
            // Counts use MeatRows, which skips the same rows PaintMeatCells leaves uncoloured.
            // Example: five rows with one bad and two empty trace numbers give 3 red rows (format
            // 1, empty 2).
            var bad = rows.Count(r => MeatScan.Trace(Str(r, MeatTraceColumn)) == MeatScan.TraceState.Bad);
            var empty = rows.Count(r => MeatScan.Trace(Str(r, MeatTraceColumn)) == MeatScan.TraceState.Empty);
            var line = $"🥩 축산물 명세서 — {rows.Count}줄 · 저장하면 이력번호 원장에 자동 등록하고 사진은 서류함에 보관합니다.";
            if (bad + empty > 0)
                line += $"\n   빨간 이력번호 칸 {bad + empty}줄(형식 틀림 {bad} · 빈 칸 {empty}) — 사진과 대조해 수정하세요. 그대로 저장하면 '이력번호 확인 필요'로 남습니다.";
            pieces.Add(line);
        }
        // With a result, its warnings are added except those starting with the trace-number and
        // grade-certificate prefixes, which the lines above already cover. Without a result, the "
        // ⚠" lines from the previous Tag text are carried over, so a refresh after an edit updates
        // the counts but keeps the scan warnings.
        if (result != null)
            pieces.AddRange(MeatScan.Warnings(result, _db).Where(w => !w.StartsWith("이력번호", StringComparison.Ordinal)
                                                                      && !w.StartsWith("등급판정", StringComparison.Ordinal)).Select(w => "   ⚠ " + w));
        else if (_meatBar.Tag is string prev)
            pieces.AddRange(prev.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(x => x.StartsWith("   ⚠", StringComparison.Ordinal)));

        // Tag is set before Text because the next call without a result reads its warning lines
        // back from Tag.
        _meatBar.Tag = string.Join("\n", pieces);
        _meatText.Text = (string)_meatBar.Tag;
        // Wrap the text inside the space left of the buttons instead of letting a long line
        // push them to the far right of the bar.
        _meatText.MaximumSize = new Size(Math.Max(300, _items.Width - 260), 0);
        // The split button appears only in meat mode; the keep button appears only for a
        // certificate, ledger page or other document.
        if (_meatSplitButton != null) _meatSplitButton.Visible = _meatMode;
        if (_meatKeepButton != null) _meatKeepButton.Visible =
            _docKind is "grade_cert" or "ledger_page" or "other";
        // Ledger pages and other documents show the bar even with no text, so that the keep button
        // can be reached.
        _meatBar.Visible = pieces.Count > 0 || _docKind is "ledger_page" or "other";
    }

    /// <summary>
    /// The filter drops the new row, rows tagged true, nameless rows and charge rows. It matches
    /// the skip test in PaintMeatCells, so the bar's count equals the number of red cells.
    /// </summary>
    private IEnumerable<DataGridViewRow> MeatRows() => _items.Rows.Cast<DataGridViewRow>()
        .Where(r => !r.IsNewRow && r.Tag is not true && Str(r, "Name").Length > 0
                    && !ReceiptCharges.IsChargeName(Str(r, "Name")));

    private void PaintMeatCells(DataGridViewRow row)
    {
        // The style is left untouched when the grid has no trace column.
        if (row.IsNewRow || !_items.Columns.Contains(MeatTraceColumn)) return;
        var cell = row.Cells[MeatTraceColumn];
        // Excluded rows get their colours and tooltip reset to empty, so leaving meat mode or
        // renaming a row to a charge clears any earlier red.
        if (!_meatMode || row.Tag is true || Str(row, "Name").Length == 0
            || ReceiptCharges.IsChargeName(Str(row, "Name")))
        {
            cell.Style.BackColor = Color.Empty;
            cell.Style.ForeColor = Color.Empty;
            cell.ToolTipText = "";
            return;
        }
        var state = MeatScan.Trace(Str(row, MeatTraceColumn));
        // Bad and Empty both get the warning background, but only Bad gets the danger text colour,
        // so malformed numbers stand out from blank ones.
        cell.Style.BackColor = state == MeatScan.TraceState.Ok ? Color.Empty : MeatBadTrace;
        cell.Style.ForeColor = state == MeatScan.TraceState.Bad ? UiTheme.Danger : Color.Empty;
        cell.ToolTipText = state switch
        {
            MeatScan.TraceState.Empty => "이력번호가 비었습니다 — 사진·포장 라벨의 번호를 입력하세요.",
            MeatScan.TraceState.Bad => "형식이 맞지 않습니다(숫자 12자리, L+숫자 14자리 또는 수입 묶음번호 숫자 24자리). 띄어쓰기·I/1·O/0을 사진과 대조하세요.",
            _ => "형식 확인 ✔ (실제 번호인지는 이력제 사이트에서 확인)",
        };
    }

    /// <summary>
    /// Returns true when a save must stop. The message box is skipped when SuppressMessagesForTest
    /// is set, but the status line is still shown.
    /// </summary>
    private bool BlockGradeCert()
    {
        if (_docKind != "grade_cert") return false;
        if (!SuppressMessagesForTest)
            MessageBox.Show(this, "이 사진은 등급판정·도축검사 증명서로 보입니다. 금액이 없는 증빙이라 매입으로 저장하지 않습니다.\n"
                            + "[🗂 서류함에 보관]을 눌러 보관하세요.", "매입 아님");
        ShowStatus("📄 증명서는 매입으로 저장하지 않습니다 — [🗂 서류함에 보관]을 누르세요", UiTheme.WarningDark);
        return true;
    }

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
            [kg > 0 ? "새 줄로 옮길 kg" : "새 줄로 옮길 수량", "새 줄 이력번호"], [Math.Round(qty / 2, 2).ToString(CultureInfo.InvariantCulture), ""]);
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

    /// <summary>
    /// Registers the saved rows' issuance numbers in the meat ledger once the purchase has been
    /// saved. A failure here never undoes the purchase — it is reported in the returned message.
    /// </summary>
    private string RegisterMeatAfterSave(long txId, string partnerName,
        List<(DataGridViewRow Row, int LineNo)> rows)
    {
        // An empty string tells the caller there is nothing to report.
        if (!_meatMode || rows.Count == 0) return "";
        var scans = _merged.Concat(_current != null ? [_current] : []).ToList();
        var lines = rows.Select(x =>
        {
            var r = x.Row;
            var rowScan = ScanIdOf(r);
            // Each row finds its photo by scan id among the merged scans and the current scan;
            // text-file scans give an empty path.
            var raw = scans.FirstOrDefault(s => s.Id == rowScan && !IsTextPath(s.ImagePath))?.ImagePath ?? "";
            var img = raw.Length > 0 ? ResolveScanPath(raw) ?? raw : raw;
            var kg = UiHelpers.DecimalFrom(r.Cells[MeatKgColumn].Value);
            var qty = UiHelpers.DecimalFrom(r.Cells["Qty"].Value);
            // Weight comes from the kg cell when positive, else from the quantity when the unit is
            // kg, else it stays null.
            decimal? weight = kg > 0 ? kg : (ScanChecks.SameUnit(Str(r, "Unit"), "kg") && qty > 0 ? qty : null);
            var boxes = UiHelpers.DecimalFrom(r.Cells[MeatBoxesColumn].Value);
            var orig = (int)UiHelpers.DecimalFrom(r.Cells[SrcPageColumn].Value);
            // When OriginalOf returns a value, the image path and source page are replaced by the
            // ones it returns.
            if (PcScanDocument.OriginalOf(img) is var vel && vel != null) (img, orig) = vel.Value;
            return new MeatScan.SaveLine(x.LineNo, Str(r, "Name"), Str(r, MeatTraceColumn), weight,
                boxes > 0 ? boxes : null, Str(r, MeatPartColumn), Str(r, MeatSpeciesColumn),
                Str(r, MeatGradeColumn), Str(r, MeatColdColumn), img, MeatScan.SourcePage(img, orig));
        }).ToList();
        // The current scan is listed first and the others follow without it; text paths are
        // dropped, and the rest are resolved and mapped to their originals.
        var sources = (_current != null ? scans.Where(s => s.Id != _current.Id).Prepend(_current) : scans)
            .Select(s => s.ImagePath).Where(p => !IsTextPath(p)).Select(p => ResolveScanPath(p) ?? p)
            .Select(p => PcScanDocument.OriginalOf(p)?.Path ?? p).ToList();
        // Any exception becomes a message that says the purchase was still saved; of several
        // returned errors, only the first is shown.
        try
        {
            var res = MeatScan.RegisterAfterPurchase(_db, txId, _date.Value.Date, partnerName, lines, sources);
            LastMeatResultForTest = res;
            var msg = $"🥩 이력번호 로트 {res.Lots}건 등록";
            if (res.Checks > 0) msg += $" · 확인 필요 {res.Checks}건(축산물 관리 > 오늘 할 일)";
            if (res.DocId > 0) msg += " · 원본 서류함 보관";
            return msg + (res.Errors.Count > 0 ? " · ⚠ " + res.Errors[0] : "");
        }
        catch (Exception ex) { return "⚠ 이력번호 원장 연결 실패(매입은 저장됨): " + ex.Message; }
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

    private void SetupFoldCharges()
    {
        _foldCharges.Checked = FoldCharges;
        // The setting is saved at once. The scan is re-read only if it has no edits and a scan
        // item is selected, so hand changes are never overwritten.
        _foldCharges.CheckedChanged += (_, _) =>
        {
            _db.SaveSetting(FoldSettingKey, _foldCharges.Checked ? "1" : "0");
            // Re-read an untouched scan so the switch applies right away.
            if (_current != null && _editCount == 0 && _tree.SelectedNode?.Tag is AutoScanItem)
                OnTreeSelect(_tree.SelectedNode);
        };
        new HelpTip().SetToolTip(_foldCharges, "켜면 명세서 줄의 '합계' 칸(공급가+부가세+보증금)을 그 품목 금액으로 넣고 부가세·공병보증금 행을 따로 붙이지 않습니다.\n줄 부가세는 명세서에 적힌 그대로 저장합니다. 합계 칸이 없는 명세서는 예전처럼 따로 붙입니다.");
    }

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
    /// Writes the hidden pack cell for a goods line and, when the line can be converted from
    /// cases to units, replaces the quantity and recomputes the unit price from the amount.
    /// </summary>
    private void ApplyPackToRow(DataGridViewRow row, GeminiScanLine line, long partnerId)
    {
        // Charge rows and catch-weight lines get no pack cell, and neither do rows with zero or
        // negative quantity (checked below).
        if (line == null || ReceiptCharges.IsChargeName(Str(row, "Name")) || line.Kg is > 0m) return;
        var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        if (qty <= 0) return;
        // The pack from the spec text is used only when the line printed a box count; the scanned
        // PackQty takes precedence over it as the shown pack.
        var specPack = line.Boxes is > 0m ? PurchasePack.FromSpec(line.Spec) : null;
        var aiPack = line.PackQty ?? specPack;
        var remembered = PurchasePack.Remembered(_db, partnerId, PidOf(row));
        var converted = PurchasePack.Convert(qty, line.Boxes, line.Ea, line.PackQty, remembered, specPack);
        var paperQty = converted?.Item2 ?? qty;
        // The printed quantity is kept as the paper quantity; flag "b" records that the quantity
        // equals the printed box count.
        row.Cells[PackColumn].Value = PackCell(paperQty, aiPack, converted?.Item4 ?? "",
            line.Boxes is > 0m && qty == line.Boxes ? "b" : "");
        if (converted is { } c)
        {
            // Only the quantity and unit price change; the amount stays as printed, and the price
            // is left alone when the amount is zero.
            var amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
            row.Cells["Qty"].Value = c.Item1;
            if (amount > 0) row.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(c.Item1, amount);
        }
    }

    /// <summary>
    /// Pipes inside the note and flags become '/', so PackOf always splits exactly four fields,
    /// e.g. "3|12|note|b".
    /// </summary>
    private static string PackCell(decimal paperQty, decimal? aiPack, string note, string flags)
        => string.Create(CultureInfo.InvariantCulture, $"{paperQty}|{aiPack}|{note.Replace('|', '/')}|{flags.Replace('|', '/')}");

    private static (decimal PaperQty, decimal? AiPack, string Note, bool ByBox, decimal? UserPack)? PackOf(DataGridViewRow row)
    {
        var parts = (Convert.ToString(row.Cells[PackColumn].Value) ?? "").Split('|');
        // The cell is treated as absent unless it has four fields and a positive paper quantity.
        if (parts.Length != 4 || !decimal.TryParse(parts[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var paperQty) || paperQty <= 0)
            return null;
        // A scanned pack of 1 or less counts as no pack.
        decimal? aiPack = decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var ai) && ai > 1 ? ai : null;
        var flags = parts[3].Split(',');
        // Flags are comma-separated; an entry starting with 'L' carries a learned pack. "b,L24"
        // gives ByBox true and UserPack 24, and a value below 1 is ignored.
        var learned = flags.FirstOrDefault(f => f.StartsWith('L'));
        decimal? userPack = learned != null && decimal.TryParse(learned.Substring(1), NumberStyles.Number, CultureInfo.InvariantCulture, out var u) && u >= 1 ? u : null;
        return (paperQty, aiPack, parts[2], flags.Contains("b"), userPack);
    }

    private void RememberPackOnSave(IEnumerable<(DataGridViewRow Row, long ProductId)> saved, long partnerId, string partnerName)
    {
        // Only rows with a learned pack and a saved product id are remembered for the partner.
        foreach (var (row, productId) in saved)
            if (PackOf(row)?.UserPack is { } pack && productId > 0)
                PurchasePack.Remember(_db, partnerId, productId, pack, Str(row, "Name"), partnerName);
    }
}
