/*
 * Takes scanned evidence from paste or drag-and-drop into the purchase scan list, and reconciles
 * the receipt grid against PDA rows read from the POS receive list. Pasted files are each prepared
 * as an evidence image, and a bare image is saved as png. The added paths are then listed under a
 * batch name, and the newest one is selected. For matching, the grid's receipt lines and the POS
 * supplier's PDA groups go into PdaMatchDialog, and its decisions are written back into the grid.
 * After saving, LinkPosPdaBatches closes the POS-sourced PDA batches against the saved
 * transaction.
 */
using Microsoft.Data.SqlClient;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;

namespace JalvaTec;

partial class AutoPurchasePage
{

    /// <summary>PasteScanAsync의 fire-and-forget 껍질. 이벤트 핸들러에서 비동기 메서드를 직접 부르면 예외가 조용히 삼켜진다.</summary>
    private async Task PasteScanGuardedAsync(IDataObject? data)
    {
        // Pasting passes explicitClick as false, so ScanImageIn can treat it differently from a
        // drag-drop, which passes true.
        try { await PasteScanAsync(data, false); }
        catch (Exception ex) { Notice("붙여넣은 사진을 넣지 못했습니다: " + ex.Message, UiTheme.Warning); }
    }

    /// <summary>클립보드/끌어다 놓은 것을 받아 목록에 넣고 연다. 받아 넣었으면 true.
    /// <para>파일이 있으면 파일마다 증빙 문서로 준비하고, 없으면 그림을 받아 png로 저장한다.
    /// 받을 것이 없으면 false를 돌려준다.</para></summary>
    internal async Task<bool> PasteScanAsync(IDataObject? data, bool explicitClick)
    {
        // 복사한 파일 → 증빙 문서 파일로. 여러 개면 전부 받는다.
        IReadOnlyList<string> files = ScanFilesIn(data);
        var paths = new List<string>();
        if (files.Count > 0)
        {
            foreach (string file in files)
            {
                // A null from PrepareAsync is skipped without a notice. An exception only warns
                // about that one file, and the loop goes on to the rest.
                try { string? png = await PcScanDocument.PrepareAsync(this, file); if (png != null) { paths.Add(png); } }
                catch (Exception) { Notice(Path.GetFileName(file) + "을 열지 못했습니다 — 20MB 이하의 정상 PDF·사진인지 확인해 주세요.", UiTheme.Warning); }
            }
        }
        else
        {
            Bitmap? pasted = ScanImageIn(data, explicitClick);
            if (pasted == null)
            {
                // False tells the caller the data held neither files nor an image, so the paste
                // can be handled elsewhere.
                return false;   // 받을 것이 아니었다
            }
            using (pasted)
            {
                paths.Add(SavePastedImage(pasted));
            }
        }
        // True still means the data was taken in: failed files were already reported one by one,
        // so there is nothing to open.
        if (paths.Count == 0) { return true; }   // 받긴 했다(모두 실패해도 — 안내는 위에서 했다)
        AddScanPathsAndOpen(paths);
        return true;
    }

    /// <summary>넣은 증빙 파일을 배치 이름으로 목록에 올리고, 방금 넣은 것 가운데 가장 새 것을 목록에서 고른다.
    /// 배치 이름이 비어 있으면 지금 시각으로 짓는다.</summary>
    private void AddScanPathsAndOpen(List<string> paths)
    {
        string batch = _batchName.Text.Trim();
        if (batch.Length == 0)
        {
            // An empty batch name is filled with the current month-day and hour:minute, and
            // written back to the box so later adds reuse it.
            batch = $"배치 {DateTime.Now:MM-dd HH:mm}";
            _batchName.Text = batch;
        }
        // With photo mode checked, the third argument is "produce"; otherwise it is empty.
        var added = AddFilePaths(paths, batch, _photoMode.Checked ? "produce" : "");
        // Item1 is the count of newly added entries. When it is zero, nothing is selected.
        if (added.Item1 == 0) { return; }   // 새로 넣은 것이 없다
        // 방금 넣은 경로로 목록에서 집는다.
        var justAdded = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        // Rereads purchase scans from three months ago up to tomorrow, keeps those whose ImagePath
        // is one just added (case-insensitive), and picks the highest Id.
        var newest = _db.GetAutoScanItems("purchase", DateTime.Today.AddMonths(-3), DateTime.Today.AddDays(1))
            .Where(x => justAdded.Contains(x.ImagePath)).OrderByDescending(x => x.Id).FirstOrDefault();
        if (newest != null) { SelectTreeItem(newest.Id); }
    }

    /// <summary>이 화면과 그 안의 모든 컨트롤이 파일 끌어다 놓기를 받게 한다.
    /// 글 입력 칸과 이미 끌어다 놓기를 받는 칸은 자기 처리를 그대로 둔다.</summary>
    private void WireScanDrop()
    {
        void Wire(Control c)
        {
            // A skipped control keeps its own drop handling, but Walk still recurses into its
            // children.
            if (c is TextBoxBase || c.AllowDrop) { return; }   // 주요 칸은 자기 drop 처리를 따로 갖는다
            c.AllowDrop = true;
            c.DragEnter += OnScanDragEnter;
            c.DragDrop += OnScanDragDrop;
        }
        void Walk(Control root)
        {
            Wire(root);
            foreach (Control child in root.Controls) { Walk(child); }
        }
        Walk(this);
    }

    /// <summary>
    /// This is an async void event handler, so the try/catch keeps a failed paste from escaping the
    /// UI event.
    /// </summary>
    private async void OnScanDragDrop(object? sender, DragEventArgs e)
    {
        // 사용자가 직접 끌어다 놓은 것이라 명시적인 것으로 넘긴다.
        try { await PasteScanAsync(e.Data, true); }
        catch (Exception ex) { Notice("끌어다 놓은 파일을 넣지 못했습니다: " + ex.Message, UiTheme.Warning); }
    }
    internal long? CurrentScanIdForTest => _current?.Id;
    /// <summary>목록 트리에서 그 항목 줄에 보이는 이름(테스트). 없으면 빈 글자.</summary>
    internal string TreeLabelForTest(long id)
    {
        // The tree has two levels, group nodes and item nodes, so only the item nodes'
        // AutoScanItem tags are searched.
        TreeNode? node = _tree.Nodes.Cast<TreeNode>().SelectMany(g => g.Nodes.Cast<TreeNode>())
            .FirstOrDefault(n => n.Tag is AutoScanItem x && x.Id == id);
        return node?.Text ?? "";
    }

    //  ---- PDA 행 맞추기: 명세서의 행과 포스 수신리스트의 PDA 행을 맞춰 본다 ----

    /// <summary>맞춰 보기 띠의 글자(테스트). 보이지 않으면 빈 글자.</summary>
    internal string PdaBannerForTest => _pdaBanner.Visible ? _pdaText.Text : "";

    /// <summary>'맞춰 보기' 띠 — 평소엔 숨어 있고, 현재 거래처가 포스에 이어져 있고 PDA 행이 있으면 내민다.</summary>
    private Panel BuildPdaBanner()
    {
        // The strip holds the banner text and the match button side by side without wrapping.
        // Whether _pdaBanner shows is decided elsewhere.
        var strip = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        Button match = UiHelpers.OutlineButton("📟 PDA와 맞춰 보기");
        match.Margin = new Padding(0, 1, 0, 0);
        match.Click += (_, _) => OpenPdaMatch();
        strip.Controls.Add(_pdaText);
        strip.Controls.Add(match);
        _pdaBanner.Controls.Add(strip);
        return _pdaBanner;
    }

    /// <summary>현재 거래처의 포스 거래처번호(정수) — 없으면 0.</summary>
    private long CurrentPosSupplierCode()
    {
        // Returns 0 when no supplier is selected or the supplier has no entry in the POS partner
        // map. Callers treat 0 or less as not linked.
        return _selectedSupplierId > 0 && _db.GetPosPartnerMap().TryGetValue(_selectedSupplierId, out long code) ? code : 0;
    }

    /// <summary>맞춰 볼 명세서 행들 — 새 줄·뺀 줄·이름 없는 줄·수량 0·부대비용 줄은 빼고, 포스 상품코드와 바코드를 함께 싣는다.</summary>
    private List<(ReceiptMatchLine Line, DataGridViewRow Row)> ReceiptLinesForPda()
    {
        Dictionary<long, string> posItems = _db.GetPosItemMap();
        var lines = new List<(ReceiptMatchLine Line, DataGridViewRow Row)>();
        foreach (DataGridViewRow row in _items.Rows)
        {
            string name = Str(row, "Name");
            decimal qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            // A Tag of true marks a struck-out row, so struck and placeholder rows never reach the
            // dialog.
            if (row.IsNewRow || row.Tag is true) { continue; }
            if (name.Length == 0 || qty == 0 || ReceiptCharges.IsChargeName(name)) { continue; }
            var barcodes = new List<string>();
            long pid = PidOf(row);
            // The POS item code for the linked product goes first, then the grid's own barcode if
            // it differs. Either may be missing, leaving an empty list.
            if (pid > 0 && posItems.TryGetValue(pid, out string? posCode) && posCode.Trim().Length > 0)
            {
                barcodes.Add(posCode.Trim());
            }
            string? barcode = Str(row, "Barcode");
            if (barcode != null && barcode.Length > 0 && !barcodes.Contains(barcode))
            {
                barcodes.Add(barcode);
            }
            // The row index becomes the line's Index and is used later to find the grid row again.
            // Negative quantities are flagged as returns.
            lines.Add((new ReceiptMatchLine(row.Index, name, barcodes, qty, UiHelpers.DecimalFrom(row.Cells["Amount"].Value), qty < 0), row));
        }
        return lines;
    }

    private void OpenPdaMatch()
    {
        long code = CurrentPosSupplierCode();
        if (code <= 0)
        {
            MessageBox.Show(this, "이 매입처가 포스 공급사와 연결되지 않았습니다.\n포스로 한 번 보내며 거래처를 연결하면 다음부터 맞춰 볼 수 있습니다.", "PDA와 맞춰 보기");
            return;
        }
        List<PdaGroup> groups;
        try
        {
            Cursor = Cursors.WaitCursor;
            // Reads only PDA groups for this POS supplier on the statement date's day.
            groups = PosPdaInbox.ReadGroups(_db, code, PosPdaInbox.DayOf(_date.Value));
        }
        catch (SqlException ex)
        {
            // Only SqlException is caught here. The finally block restores the cursor on every
            // path.
            MessageBox.Show(this, "포스에 연결하지 못했습니다: " + PosLink.DescribeForSend(ex), "PDA와 맞춰 보기");
            return;
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        if (groups.Count == 0)
        {
            // With no PDA rows for this supplier and day, the banner is hidden so it stops
            // offering a match.
            _pdaBanner.Visible = false;
            MessageBox.Show(this, "이 매입처·이 날짜로 포스 수신리스트에 PDA 행이 없습니다.\n(이미 포스에서 확정했거나 아직 PDA가 보내지 않았습니다)", "PDA와 맞춰 보기");
            return;
        }
        var lines = ReceiptLinesForPda();
        string supplierName = _db.GetPartner(_selectedSupplierId)?.Name ?? "";
        using var dialog = new PdaMatchDialog(_db, supplierName, code, _date.Value, lines.Select(l => l.Line).ToList(), groups);
        // In tests the dialog is shown modeless, driven by the hook, and collected. Its decisions
        // are then applied as though OK was pressed.
        Action<PdaMatchDialog>? hook = PdaDialogForTest;
        if (hook != null)
        {
            dialog.Show();
            hook(dialog);
            dialog.CollectForTest();
            dialog.Hide();
        }
        else if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        _pdaMatchedGroup = dialog.Group;
        // Decisions are mapped back to grid rows through each receipt line's Index.
        ApplyPdaDecisions(dialog.Decisions, lines.ToDictionary(l => l.Line.Index, l => l.Row));
    }

    /// <summary>맞춰 보기에서 고른 대로 목록을 고친다 — PDA 수량으로 바꾸기, 빼기(줄 긋기), PDA에만 있던 행 더하기.</summary>
    private void ApplyPdaDecisions(IReadOnlyList<PdaMatchDialog.Decision> decisions, Dictionary<int, DataGridViewRow> rows)
    {
        int changedQty = 0;
        int struck = 0;
        int added = 0;
        foreach (PdaMatchDialog.Decision decision in decisions)
        {
            ReceiptMatchLine? receipt = decision.Row.Receipt;
            if (receipt != null && rows.TryGetValue(receipt.Index, out DataGridViewRow? row))
            {
                if (decision.Choice == "제외")
                {
                    // Rows that already carry the struck Tag are left alone, so struck counts only
                    // rows newly struck here.
                    if (row.Tag is not true)
                    {
                        ToggleStrike(row);
                        struck++;
                    }
                }
                else if (decision.Choice == "PDA 수량" && (decimal)decision.Row.PdaQty != Math.Abs(receipt.Qty))
                {
                    // The receipt line's sign is kept. For a return of -3 with PDA qty 5, qty
                    // becomes -5; at a unit price of 1200 the amount becomes -6000.
                    decimal qty = (receipt.Qty < 0 ? -1 : 1) * (decimal)decision.Row.PdaQty;
                    decimal unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
                    decimal amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
                    row.Cells["Qty"].Value = qty;
                    // With no unit price, the old amount is scaled by the ratio of quantities:
                    // -3600 × -5 / -3 = -6000. With a zero receipt quantity the amount stays
                    // unchanged.
                    row.Cells["Amount"].Value = unitPrice != 0 ? Math.Round(unitPrice * qty, 0)
                        : receipt.Qty != 0 ? Math.Round(amount * qty / receipt.Qty, 0) : amount;
                    // The receipt's original quantity is added to the memo, joined after any
                    // existing memo with " · ".
                    row.Cells["Memo"].Value = string.Join(" · ", new[] { Str(row, "Memo"), "PDA 수량(명세서 " + UiHelpers.Money(Math.Abs(receipt.Qty)) + ")" }
                        .Where(s => s.Length > 0));
                    changedQty++;
                }
            }
            else if (decision.Row.State is PdaMatchState.PdaOnly or PdaMatchState.PriceGroup
                && decision.Choice == "입력" && decision.Row.PdaRows.Count > 0)
            {
                int sign = decision.Row.IsReturn ? -1 : 1;
                decimal qty = (decimal)decision.Row.PdaQty * sign;
                // The amount is the sum of the PDA rows' BPrice, with the return sign applied to
                // both qty and amount.
                decimal amount = (decimal)decision.Row.PdaRows.Sum(r => r.BPrice) * sign;
                string barcode = decision.Row.Barcode;
                long productId = _db.FindProductIdByBarcode(barcode);
                if (productId <= 0)
                {
                    // This falls back to the POS item map by barcode. With no match the default
                    // key 0 leaves product null.
                    productId = _db.GetPosItemMap().FirstOrDefault(kv => PosPdaInbox.SameBarcode(kv.Value, barcode)).Key;
                }
                Product? product = productId > 0 ? _db.GetProduct(productId) : null;
                int index = AddOneBlankRow();
                DataGridViewRow newRow = _items.Rows[index];
                newRow.Cells["ProductId"].Value = product?.Id ?? 0L;
                newRow.Cells["Barcode"].Value = barcode;
                newRow.Cells["Code"].Value = product?.Code ?? "";
                newRow.Cells["Name"].Value = product?.Name ?? "미등록 바코드 " + barcode;
                newRow.Cells["Spec"].Value = product?.Spec ?? "";
                newRow.Cells["Unit"].Value = product?.Unit ?? "";
                newRow.Cells["Qty"].Value = qty;
                // The unit price is derived from the PDA totals: amount 6000 over qty 4 gives
                // 1500. A zero qty gives 0.
                newRow.Cells["UnitPrice"].Value = qty != 0 ? Math.Round(amount / qty, 0) : 0m;
                newRow.Cells["Amount"].Value = amount;
                newRow.Cells["Memo"].Value = decision.Row.State == PdaMatchState.PriceGroup ? "같은 단가 묶음(PDA 상품)" : "PDA에만 있던 행";
                // MatchBy is "exact" only when a product was found, and the name falls back to the
                // unregistered-barcode label otherwise.
                newRow.Cells["MatchBy"].Value = product == null ? "" : "exact";
                newRow.Cells["ScanId"].Value = _current?.Id ?? 0L;
                added++;
            }
        }
        // Keeps a per-POS-supplier counter of how often price groups were involved in a match. A
        // missing or unparseable setting counts as 0, so the first save writes 1.
        if (decisions.Any(d => d.Row.State == PdaMatchState.PriceGroup))
        {
            long code = CurrentPosSupplierCode();
            if (code > 0)
            {
                string key = PdaMatchDialog.PriceGroupKey(code);
                int count = int.TryParse(_db.GetSetting(key, ""), out int saved) ? saved : 0;
                _db.SaveSetting(key, (count + 1).ToString(CultureInfo.InvariantCulture));
            }
        }
        RecolorAllRows();
        UpdateTotal();
        // The summary line is prepended above earlier check messages rather than replacing them.
        _checkBanner.Text = ($"📟 PDA와 맞춰 봄 — 수량 바꿈 {changedQty} · 뺌 {struck} · 더함 {added}. 저장한 뒤 포스로 보내면 그 PDA 행을 바로잡습니다.\n"
            + _checkBanner.Text).Trim();
        // The height grows 18 per text line over a base of 8, so three lines give 8 + 54 = 62.
        _checkBanner.Height = 8 + 18 * (_checkBanner.Text.Count(c => c == '\n') + 1);
        _checkBanner.Visible = true;
        LastPdaApplyForTest = (changedQty, struck, added);
    }

    /// <summary>저장한 거래에 포스에서 가져온 PDA 묶음을 잇고 저장됨으로 닫는다.</summary>
    private void LinkPosPdaBatches(long txId)
    {
        // Without a saved transaction id there is nothing to link.
        if (txId <= 0) { return; }
        IEnumerable<AutoScanItem> current = _current != null ? new[] { _current } : Array.Empty<AutoScanItem>();
        // Looks at the merged scans plus the current one. Only HHT scans whose batch key is a POS
        // key are marked saved, and other HHT batches are left as they are.
        foreach (AutoScanItem scan in _merged.Concat(current).Where(HhtBatches.IsHhtScan))
        {
            HhtBatchRow? batch = _db.GetHhtBatch(HhtBatches.BatchIdOf(scan));
            if (batch != null && PosPdaImport.IsPosKey(batch.BatchKey))
            {
                _db.MarkHhtBatchSaved(batch.Id, txId);
            }
        }
        ClosePdaMatchedBatches(txId);
    }

    private void ImportPosPdaInBackground()
    {
        // Skips the import when the POS link is off or unconfigured, or when tests suppress
        // messages.
        if (!PosSettings.IsEnabled(_db) || !PosSettings.IsConfigured(_db) || SuppressMessagesForTest) { return; }
        // Runs on a worker thread so the UI is not blocked. The returned count is discarded.
        _ = Task.Run(() => PosPdaImport.RunQuiet(_db));
    }

    private void ImportPosPdaNow()
    {
        if (!PosSettings.IsEnabled(_db) || !PosSettings.IsConfigured(_db))
        {
            MessageBox.Show(this, "포스 연동이 켜져 있지 않습니다(환경설정 › 포스 연동).", "포스 PDA 행");
            return;
        }
        Cursor = Cursors.WaitCursor;
        int count;
        try
        {
            // This runs on the UI thread under a wait cursor, and the finally restores the cursor
            // even if it throws.
            count = PosPdaImport.RunQuiet(_db);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        RefreshScanList();
        // A negative count means the connection failed, and it adds the lock reason when the link
        // is locked out. Zero means nothing new, and a positive count is the number of groups
        // imported.
        string message = count < 0
            ? "포스에 연결하지 못했습니다. 포스 연동 설정·네트워크를 확인해 주세요." + (PosLink.IsLockedOut ? "\n\n" + PosLink.LockReason : "")
            : count == 0
                ? "새로 가져올 PDA 행이 없습니다(오늘·어제, 포스에서 아직 확정 안 한 것만 가져옵니다)."
                : $"포스 수신리스트에서 PDA 묶음 {count}개를 가져왔습니다 — 왼쪽 목록 맨 위 '📟 PDA'에 있습니다.";
        LastPosImportMessageForTest = message;
        if (!SuppressMessagesForTest)
        {
            MessageBox.Show(this, message, "포스 PDA 행");
        }
    }
}
