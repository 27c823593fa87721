/*
 * Reconciles the purchase grid with handheld (PDA) receiving rows read from the POS, groups the
 * pages of multi-page PDF invoices, and shows server-delivered statements with their supplier.
 * RefreshPdaBanner checks in the background whether PDA groups exist and shows the banner.
 * OpenPdaMatch reads those groups, builds the grid lines with ReceiptLinesForPda and opens the
 * match dialog. ApplyPdaDecisions then edits the grid and stores the matched group in
 * _pdaMatchedGroup, and LinkPosPdaBatches closes that group once a save produces a transaction id.
 * The PDF bundle methods share _current, _merged and _lastSavedTxId with the save flow, so
 * ApplyPdfBundle must run before the save and FinishPdfBundleAfterSave after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// Builds a one-row strip holding _pdaText and a button that opens the match dialog. The
    /// returned _pdaBanner stays hidden until RefreshPdaBanner finds PDA groups.
    /// </summary>
    private Panel BuildPdaBanner()
    {
        var line = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var match = UiHelpers.OutlineButton("📟 PDA와 맞춰 보기");
        match.Margin = new Padding(0, 1, 0, 0);
        match.Click += (_, _) => OpenPdaMatch();
        line.Controls.Add(_pdaText);
        line.Controls.Add(match);
        _pdaBanner.Controls.Add(line);
        return _pdaBanner;
    }

    /// <summary>선택한 매입처와 연결된 포스 공급사 코드 — 연결이 없으면 0.</summary>
    private long CurrentPosSupplierCode() =>
        _selectedSupplierId > 0 && _db.GetPosPartnerMap().TryGetValue(_selectedSupplierId, out var code) ? code : 0;

    /// <summary>
    /// Matching applies only when a scan is open, that scan is not itself an HHT batch scan, and
    /// the POS link is both enabled and configured.
    /// </summary>
    private bool PdaMatchApplies() =>
        _current is not null && !HhtBatches.IsHhtScan(_current) && PosSettings.IsEnabled(_db) && PosSettings.IsConfigured(_db);

    /// <summary>이 매입처·이 날짜의 PDA 행이 포스에 있으면 안내 띠를 보인다. 새로 부르면 앞선 결과는 버린다.</summary>
    private void RefreshPdaBanner()
    {
        // Each call increments _pdaToken and captures the new value. A read that finishes after a
        // newer call holds an older token, so ShowPdaGroups drops it and a slow result for a
        // previous supplier or date never shows.
        var token = ++_pdaToken;
        // The banner is hidden first, so every early return below leaves it hidden.
        _pdaBanner.Visible = false;
        if (!PdaMatchApplies()) return;
        var code = CurrentPosSupplierCode();
        if (code <= 0) return;
        var day = PosPdaInbox.DayOf(_date.Value);
        // The test flag reads synchronously on the UI thread, so a test sees the banner right
        // after the call.
        if (PdaReadSyncForTest)
        {
            ShowPdaGroups(PosPdaInbox.ReadGroups(_db, code, day));
            return;
        }
        // The POS read runs off the UI thread. Faulted or cancelled reads are ignored, and so are
        // results for a control that is disposed or has no handle, since BeginInvoke needs one.
        Task.Run(() => PosPdaInbox.ReadGroups(_db, code, day)).ContinueWith(t =>
        {
            if (t.Status != TaskStatus.RanToCompletion || IsDisposed || !IsHandleCreated) return;
            // BeginInvoke marshals back to the UI thread because ShowPdaGroups changes controls.
            BeginInvoke(new Action(() => ShowPdaGroups(t.Result)));
        }, TaskScheduler.Default);

        void ShowPdaGroups(List<PdaGroup> groups)
        {
            // An empty group list keeps the banner hidden.
            if (token != _pdaToken || groups.Count == 0) return;
            _pdaText.Text = $"📟 포스 수신리스트에 이 매입처·이 날짜의 PDA 묶음 {groups.Count}개가 있습니다.";
            _pdaBanner.Visible = true;
        }
    }

    /// <summary>PDA와 맞춰 볼 전표 줄 — 빈 줄·지운 줄·수량 0·부대비용 줄은 뺀다.</summary>
    private List<(ReceiptMatchLine Line, DataGridViewRow Row)> ReceiptLinesForPda()
    {
        // Maps product id to POS item code; it supplies the first candidate code for each line.
        var posCodes = _db.GetPosItemMap();
        var lines = new List<(ReceiptMatchLine Line, DataGridViewRow Row)>();
        foreach (DataGridViewRow row in _items.Rows)
        {
            var name = Str(row, "Name");
            var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            // A Tag of true is the struck-out state that ApplyPdaDecisions checks before calling
            // ToggleStrike.
            if (row.IsNewRow || row.Tag is true) continue;
            // Zero quantities are skipped, but negative quantities are kept and flagged as returns
            // by qty < 0.
            if (name.Length == 0 || qty == 0 || ReceiptCharges.IsChargeName(name)) continue;
            var codes = new List<string>();
            var productId = PidOf(row);
            // The candidate codes are the POS code first, then the barcode when it differs. A
            // blank POS code adds nothing.
            if (productId > 0 && posCodes.TryGetValue(productId, out var posCode) && posCode.Trim().Length > 0)
                codes.Add(posCode.Trim());
            var barcode = Str(row, "Barcode");
            if (barcode is { Length: > 0 } && !codes.Contains(barcode)) codes.Add(barcode);
            // The grid row index becomes the line index. ApplyPdaDecisions maps decisions back to
            // rows by this index, so the grid must not change while the dialog is open.
            lines.Add((new ReceiptMatchLine(row.Index, name, codes, qty,
                UiHelpers.DecimalFrom(row.Cells["Amount"].Value), qty < 0), row));
        }
        return lines;
    }

    private void OpenPdaMatch()
    {
        var code = CurrentPosSupplierCode();
        // A code of 0 means the supplier has no POS link, so there is nothing to read.
        if (code <= 0)
        {
            MessageBox.Show(this, "이 매입처가 포스 공급사와 연결되지 않았습니다.\n포스로 한 번 보내며 거래처를 연결하면 다음부터 맞춰 볼 수 있습니다.", "PDA와 맞춰 보기");
            return;
        }
        List<PdaGroup> groups;
        try
        {
            // Unlike the banner, this read runs synchronously under a wait cursor. Only
            // SqlException is reported; other exceptions propagate, and finally restores the
            // cursor either way.
            Cursor = Cursors.WaitCursor;
            groups = PosPdaInbox.ReadGroups(_db, code, PosPdaInbox.DayOf(_date.Value));
        }
        catch (SqlException ex)
        {
            MessageBox.Show(this, "포스에 연결하지 못했습니다: " + PosLink.DescribeForSend(ex), "PDA와 맞춰 보기");
            return;
        }
        finally { Cursor = Cursors.Default; }
        if (groups.Count == 0)
        {
            // With nothing left on the POS, the banner is hidden so it stops offering the match.
            _pdaBanner.Visible = false;
            MessageBox.Show(this, "이 매입처·이 날짜로 포스 수신리스트에 PDA 행이 없습니다.\n(이미 포스에서 확정했거나 아직 PDA가 보내지 않았습니다)", "PDA와 맞춰 보기");
            return;
        }
        var lines = ReceiptLinesForPda();
        var partnerName = _db.GetPartner(_selectedSupplierId)?.Name ?? "";
        // The dialog gets only the match lines. The pairs in lines keep the grid rows so decisions
        // can be applied to them later.
        using var dlg = new PdaMatchDialog(_db, partnerName, code, _date.Value, lines.Select(l => l.Line).ToList(), groups);
        // The test hook shows the dialog modelessly and lets the callback drive it. CollectForTest
        // then fills the decisions, and the OK check is skipped.
        var test = PdaDialogForTest;
        if (test is not null)
        {
            dlg.Show();
            test(dlg);
            dlg.CollectForTest();
            dlg.Hide();
        }
        else if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The matched group is remembered so that ClosePdaMatchedBatches can close its batches
        // after the next save.
        _pdaMatchedGroup = dlg.Group;
        ApplyPdaDecisions(dlg.Decisions, lines.ToDictionary(l => l.Line.Index, l => l.Row));
    }

    /// <summary>PDA 대조 창에서 고른 대로 전표 줄을 고친다 — 수량 바꿈·뺌·PDA에만 있던 행 더함.</summary>
    private void ApplyPdaDecisions(IReadOnlyList<PdaMatchDialog.Decision> decisions, Dictionary<int, DataGridViewRow> rows)
    {
        // These counts go into the check banner and LastPdaApplyForTest.
        int updated = 0, skipped = 0, added = 0;
        foreach (var decision in decisions)
        {
            var receipt = decision.Row.Receipt;
            // A decision tied to an existing receipt line edits that row. A decision without one
            // can only add a new row, in the branch below.
            if (receipt is not null && rows.TryGetValue(receipt.Index, out var row))
            {
                if (decision.Choice == "제외")
                {
                    // The strike is applied only when the row is not already struck, because
                    // ToggleStrike would otherwise restore it.
                    if (row.Tag is not true)
                    {
                        ToggleStrike(row);
                        skipped++;
                    }
                }
                else if (decision.Choice == "PDA 수량" && (decimal)decision.Row.PdaQty != Math.Abs(receipt.Qty))
                {
                    // This runs only when the PDA quantity differs from the receipt's absolute
                    // quantity. The receipt's sign is kept, so receipt -3 with PDA 5 becomes -5.
                    var qty = (receipt.Qty < 0 ? -1 : 1) * (decimal)decision.Row.PdaQty;
                    var unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
                    var amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
                    row.Cells["Qty"].Value = qty;
                    // With a unit price, the amount is unit price times the new quantity. Without
                    // one, the old amount is scaled, so 12000 for qty 3 becomes 20000 for qty 5.
                    row.Cells["Amount"].Value = unitPrice != 0 ? Math.Round(unitPrice * qty, 0)
                        : receipt.Qty != 0 ? Math.Round(amount * qty / receipt.Qty, 0) : amount;
                    // Appends the invoice quantity to the memo with " · ", and an empty existing
                    // memo is dropped from the join.
                    row.Cells["Memo"].Value = string.Join(" · ",
                        new[] { Str(row, "Memo"), "PDA 수량(명세서 " + UiHelpers.Money(Math.Abs(receipt.Qty)) + ")" }.Where(s => s.Length > 0));
                    updated++;
                }
            }
            else if (decision.Row.State is PdaMatchState.PriceGroup or PdaMatchState.PdaOnly
                     && decision.Choice == "입력" && decision.Row.PdaRows.Count > 0)
            {
                // New rows are added only for price-group or PDA-only decisions chosen as 입력 that
                // have at least one PDA row. IsReturn makes both the quantity and the amount
                // negative.
                var sign = decision.Row.IsReturn ? -1 : 1;
                var qty = (decimal)decision.Row.PdaQty * sign;
                // The amount is the sum of BPrice over the group's PDA rows.
                var amount = (decimal)decision.Row.PdaRows.Sum(r => r.BPrice) * sign;
                var barcode = decision.Row.Barcode;
                // Looks the product up by barcode first, then by POS item code via SameBarcode.
                // FirstOrDefault on no match yields the default key, so productId stays at or
                // below 0.
                var productId = _db.FindProductIdByBarcode(barcode);
                if (productId <= 0)
                    productId = _db.GetPosItemMap().FirstOrDefault(kv => PosPdaInbox.SameBarcode(kv.Value, barcode)).Key;
                var product = productId > 0 ? _db.GetProduct(productId) : null;
                // AddOneBlankRow returns the index of the row it appends.
                var newRow = _items.Rows[AddOneBlankRow()];
                newRow.Cells["ProductId"].Value = product?.Id ?? 0L;
                newRow.Cells["Barcode"].Value = barcode;
                newRow.Cells["Code"].Value = product?.Code ?? "";
                // Without a known product the row gets ProductId 0, a name built from the barcode,
                // and an empty MatchBy.
                newRow.Cells["Name"].Value = product?.Name ?? "미등록 바코드 " + barcode;
                newRow.Cells["Spec"].Value = product?.Spec ?? "";
                newRow.Cells["Unit"].Value = product?.Unit ?? "";
                newRow.Cells["Qty"].Value = qty;
                // The unit price is derived from the amount, so 10000 over qty 3 gives 3333. A
                // zero quantity gives 0.
                newRow.Cells["UnitPrice"].Value = qty != 0 ? Math.Round(amount / qty, 0) : 0m;
                newRow.Cells["Amount"].Value = amount;
                newRow.Cells["Memo"].Value = decision.Row.State == PdaMatchState.PriceGroup ? "같은 단가 묶음(PDA 상품)" : "PDA에만 있던 행";
                newRow.Cells["MatchBy"].Value = product is null ? "" : "exact";
                // ScanId ties the added row to the open scan, or 0 when none is open.
                newRow.Cells["ScanId"].Value = _current?.Id ?? 0L;
                added++;
            }
        }
        // The per-supplier counter goes up once per apply whenever any price-group decision
        // exists, whatever was chosen. An unparsable stored value counts as 0.
        if (decisions.Any(d => d.Row.State == PdaMatchState.PriceGroup))
        {
            var code = CurrentPosSupplierCode();
            if (code > 0)
            {
                var key = PdaMatchDialog.PriceGroupKey(code);
                _db.SaveSetting(key, ((int.TryParse(_db.GetSetting(key, ""), out var count) ? count : 0) + 1)
                    .ToString(CultureInfo.InvariantCulture));
            }
        }
        // Recoloring and the total must follow all the edits above.
        RecolorAllRows();
        UpdateTotal();
        // Prepends the summary to the existing banner text. The height allows 18 per line plus 8,
        // so two lines give 44.
        _checkBanner.Text = ($"📟 PDA와 맞춰 봄 — 수량 바꿈 {updated} · 뺌 {skipped} · 더함 {added}. 저장한 뒤 포스로 보내면 그 PDA 행을 바로잡습니다.\n"
                             + _checkBanner.Text).Trim();
        _checkBanner.Height = 8 + 18 * (_checkBanner.Text.Count(c => c == '\n') + 1);
        _checkBanner.Visible = true;
        LastPdaApplyForTest = (updated, skipped, added);
    }

    /// <summary>테스트가 보는 마지막 PDA 대조 적용 건수(수량 바꿈·뺌·더함).</summary>
    internal (int Updated, int Skipped, int Added) LastPdaApplyForTest { get; private set; }

    /// <summary>저장한 매입에 들어간 포스 PDA 묶음 스캔을 저장됨으로 표시하고, PDA와 맞춰 본 묶음도 닫는다.</summary>
    private void LinkPosPdaBatches(long txId)
    {
        // A transaction id at or below 0 means nothing was saved, so no batch is closed.
        if (txId <= 0) return;
        // Covers the merged scans and the current scan. Only HHT batch scans whose batch key comes
        // from the POS import are marked saved.
        foreach (var s in _merged.Concat(_current is null ? Array.Empty<AutoScanItem>() : [_current]).Where(HhtBatches.IsHhtScan))
        {
            var batch = _db.GetHhtBatch(HhtBatches.BatchIdOf(s));
            if (batch is not null && PosPdaImport.IsPosKey(batch.BatchKey)) _db.MarkHhtBatchSaved(batch.Id, txId);
        }
        ClosePdaMatchedBatches(txId);
    }

    /// <summary>PDA와 맞춰 본 묶음(입고·반품)을 이 매입에 저장됨으로 닫고, 그 묶음의 스캔도 저장완료로 바꾼다.</summary>
    private void ClosePdaMatchedBatches(long txId)
    {
        // The group is cleared before the loop, so it is closed at most once even if a step below
        // throws.
        var group = _pdaMatchedGroup;
        if (group is null) return;
        _pdaMatchedGroup = null;
        // Closes both the receiving batch and the return batch of the group, and skips any batch
        // that is missing or already saved.
        foreach (var isReturn in new[] { false, true })
        {
            var batch = _db.GetHhtBatchByKey(PosPdaImport.KeyOf(group, isReturn));
            if (batch is null || batch.Status == "saved") continue;
            _db.MarkHhtBatchSaved(batch.Id, txId);
            // A batch without a scan is still marked saved. With a scan, the scan becomes 저장완료 and
            // its inbox entry, keyed by image file name, is marked processed.
            if (batch.ScanId <= 0) continue;
            var scan = _db.GetAutoScanItem(batch.ScanId);
            if (scan is null) continue;
            _db.SaveAutoScanItem(scan with { Status = "저장완료" });
            _db.MarkTelegramInboxProcessed(Path.GetFileName(scan.ImagePath), "명세서와 맞춰 저장");
        }
    }

    /// <summary>포스 PDA 행을 백그라운드에서 조용히 가져온다.</summary>
    private void ImportPosPdaInBackground()
    {
        // This fire-and-forget run is skipped in tests, and its count is ignored.
        if (!PosSettings.IsEnabled(_db) || !PosSettings.IsConfigured(_db) || SuppressMessagesForTest) return;
        Task.Run(() => PosPdaImport.RunQuiet(_db));
    }

    /// <summary>포스 수신리스트에서 아직 확정 안 한 PDA 행을 바로 가져오고 결과를 알린다.</summary>
    private void ImportPosPdaNow()
    {
        if (!PosSettings.IsEnabled(_db) || !PosSettings.IsConfigured(_db))
        {
            MessageBox.Show(this, "포스 연동이 켜져 있지 않습니다(환경설정 › 포스 연동).", "포스 PDA 행");
            return;
        }
        Cursor = Cursors.WaitCursor;
        int n;
        // The messages read the RunQuiet result as follows: below 0 is a connection failure, 0 is
        // nothing new, and any other value is the number of groups imported.
        try { n = PosPdaImport.RunQuiet(_db); }
        finally { Cursor = Cursors.Default; }
        // The scan list is refreshed even on failure or zero imports.
        RefreshScanList();
        var message = n < 0 ? "포스에 연결하지 못했습니다. 포스 연동 설정·네트워크를 확인해 주세요." + (PosLink.IsLockedOut ? "\n\n" + PosLink.LockReason : "")
            : n == 0 ? "새로 가져올 PDA 행이 없습니다(오늘·어제, 포스에서 아직 확정 안 한 것만 가져옵니다)."
            : $"포스 수신리스트에서 PDA 묶음 {n}개를 가져왔습니다 — 왼쪽 목록 맨 위 '📟 PDA'에 있습니다.";
        LastPosImportMessageForTest = message;
        if (!SuppressMessagesForTest) MessageBox.Show(this, message, "포스 PDA 행");
    }
    internal void ImportPosPdaNowForTest() => ImportPosPdaNow();

    internal void OpenPdaMatchForTest() => OpenPdaMatch();
    internal void RefreshPdaBannerForTest() => RefreshPdaBanner();

    /// <summary>PDF의 보이는 이름 — 그 PDF에서 온 스캔 메모의 「원본파일」, 없으면 파일 이름.</summary>
    private string PdfDisplayName(string pdf)
    {
        // Searches purchase scans from the last 60 days through tomorrow. The first scan that
        // resolves into this PDF and has an OriginalNameRe match in its memo supplies the name;
        // otherwise the file name is used.
        foreach (var item in _db.GetAutoScanItems("purchase", DateTime.Today.AddDays(-60), DateTime.Today.AddDays(1)))
        {
            string? bp = PdfBundles.Locate(ResolveScanPath(item) ?? item.ImagePath)?.Item1;
            // Paths are compared case-insensitively, as Windows file names are.
            if (bp is null || !string.Equals(bp, pdf, StringComparison.OrdinalIgnoreCase)) continue;
            var m = OriginalNameRe.Match(item.Memo);
            if (m.Success) return m.Groups[1].Value;
        }
        return Path.GetFileName(pdf);
    }

    internal string CheckBannerTextForTest => _checkBanner.Text;

    /// <summary>「📑 PDF 묶음」 — 여러 쪽으로 읽은 PDF의 쪽 묶음 창을 엽니다. pdf가 없으면 고르게 합니다.</summary>
    internal void OpenPdfBundles(string? pdf)
    {
        if (pdf is null)
        {
            var pdfs = _db.GetMultiPagePdfs();
            if (pdfs.Count == 0)
            {
                MessageBox.Show(this, "여러 쪽으로 읽은 PDF가 없습니다.\n[PDF·사진 불러오기]에서 여러 쪽 PDF를 고르고 [모든 쪽 불러오기] → [AI스캔] 뒤에 여세요.",
                    "PDF 묶음");
                return;
            }
            // A single PDF opens directly, and several go through the picker. Cancelling the
            // picker returns without opening anything.
            pdf = pdfs.Count == 1 ? pdfs[0] : PickPdf(pdfs);
            if (pdf is null) return;
        }
        using var dlg = new PdfBundleForm(_db, pdf, PdfDisplayName(pdf));
        dlg.ShowDialog(this);
        // The tree is refreshed after the dialog because bundle edits there can change it.
        RefreshTree();
    }

    private string? PickPdf(IReadOnlyList<string> pdfs)
    {
        using var f = new Form { Text = "PDF 묶음 — 어느 PDF를 나눌까요?", Width = 620, Height = 360,
            StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        // Items are added in pdfs order, so the list index maps straight back to the path.
        foreach (var p in pdfs) list.Items.Add($"{PdfDisplayName(p)}  ({_db.GetPdfPages(p).Count}쪽)");
        list.SelectedIndex = 0;
        var ok = new Button { Text = "이 PDF 열기", Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.OK };
        f.Controls.Add(list); f.Controls.Add(ok); f.AcceptButton = ok;
        // Returns the chosen path only on OK with a selection, otherwise null.
        return f.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0 ? pdfs[list.SelectedIndex] : null;
    }

    /// <summary>PDF 묶음에 든 건을 열 때의 안내 — 첫 쪽 건이면 아직 스캔만 된 나머지 쪽 품목을 이 표에 합친다.</summary>
    private string ApplyPdfBundle(AutoScanItem item)
    {
        // A scan that belongs to no bundle gets an empty notice.
        var bundle = _db.FindPdfBundleByScan(item.Id);
        if (bundle is null) return "";
        var pages = PdfBundles.PagesText(bundle.Pages.Split(','));
        if (bundle.Status == "저장완료")
            return $"📑 PDF 묶음 {pages} — 매입 저장됨(전표 #{bundle.TxId})";
        if (bundle.Status == "불일치")
            return $"⚠ PDF 묶음 {pages} — 일부 쪽만 전표 #{bundle.TxId}에 들어간 '불일치' 묶음입니다. 분리 PDF가 없으니 [📑 PDF 묶음]에서 확인하세요.";
        // A non-lead page only gets a notice; its lines are merged when the lead page is opened.
        if (item.Id != bundle.LeadScanId)
            return "📑 이 쪽은 PDF 묶음 " + pages + "의 일부입니다 — 첫 쪽 건을 열어 함께 검수·저장하세요.";
        int merged = 0, savedApart = 0;
        // Skips the first scan id and treats the rest as the following pages.
        foreach (var id in bundle.ScanIds.Skip(1))
        {
            var scan = _db.GetAutoScanItem(id);
            // Pages saved separately are counted. Only 스캔완료 pages not already in _merged are
            // appended, so reopening the lead adds no duplicate lines.
            if (scan is not null && scan.Status == "저장완료") savedApart++;
            else if (scan is not null && scan.Status == "스캔완료" && !_merged.Any(m => m.Id == id))
            {
                AppendScanLines(scan);
                _merged.Add(scan);
                merged++;
            }
        }
        // Any separately saved page overrides the merge notice, even when other pages were merged.
        if (savedApart > 0)
            return $"⚠ PDF 묶음 {pages}: {savedApart}쪽이 이미 따로 매입으로 저장됐습니다. 이 묶음은 '완료'로 표시하지 않습니다 — [📑 PDF 묶음]에서 묶음을 다시 확인하세요.";
        return $"📑 PDF 묶음 {pages}({bundle.PdfName}) — 이어지는 {merged}쪽을 이 표에 합쳤습니다. 저장하면 이 쪽들만 분리 PDF로 이 매입에 연결됩니다.";
    }

    /// <summary>확인된 PDF 묶음의 첫 쪽이 아닌 건은 따로 저장하지 못하게 막는다.</summary>
    private bool BlockPdfBundleNonLead()
    {
        // Only 확인됨 bundles block a save, and only for pages other than the lead.
        if (_current is not null)
        {
            var bundle = _db.FindPdfBundleByScan(_current.Id);
            if (bundle is not null && bundle.Status == "확인됨" && bundle.LeadScanId != _current.Id)
            {
                if (!SuppressMessagesForTest)
                    MessageBox.Show(this, $"이 쪽은 PDF 묶음 {PdfBundles.PagesText(bundle.Pages.Split(','))}의 일부입니다.\n첫 쪽 건을 열면 이 쪽 품목이 함께 붙습니다. 그 건에서 저장하세요.\n(따로 저장하려면 [📑 PDF 묶음]에서 이 쪽을 다른 묶음으로 나누세요.)", "PDF 묶음");
                return true;
            }
        }
        return false;
    }

    private string FinishPdfBundleAfterSave(string partnerName)
    {
        // Runs only after a save that produced a transaction id, and only for the lead page of an
        // unfinished bundle.
        if (_current is null || _lastSavedTxId <= 0) return "";
        var bundle = _db.FindPdfBundleByScan(_current.Id);
        if (bundle is null || bundle.LeadScanId != _current.Id || bundle.Status == "저장완료") return "";
        var keys = bundle.Pages.Split(',');
        // Keeps the pages of this bundle and orders them by their key's position in Pages. A key
        // missing from that list gets -1 and sorts first.
        var pages = _db.GetPdfPages(bundle.PdfPath).Where(p => bundle.ScanIds.Contains(p.ScanId))
            .OrderBy(p => Array.IndexOf(keys, p.Key)).ToList();
        // Every bundle scan must be the current scan or in _merged; otherwise the bundle is marked
        // mismatched with this transaction and no split PDF is made.
        var saved = _merged.Select(m => m.Id).Append(_current.Id).ToHashSet();
        if (!bundle.ScanIds.All(saved.Contains))
        {
            _db.MarkPdfBundleMismatch(bundle.Id, _lastSavedTxId);
            return $"PDF 묶음 {PdfBundles.PagesText(keys)} 중 일부 쪽이 이 매입에 들어가지 않아 분리 PDF를 만들지 않았습니다('불일치'). [📑 PDF 묶음]에서 확인하세요.";
        }
        return _db.FinishPdfBundle(bundle, _lastSavedTxId, partnerName, pages);
    }

    private void ShowXdocStatement(AutoScanItem item, GeminiScanResult? result)
    {
        try
        {
            // Only items whose ImageHash parses into a box and document id have an inbox
            // statement.
            if (TradeLink.ParseScanHash(item.ImageHash) is not { } hash) return;
            var (box, docId) = hash;
            var doc = _db.GetXdocInbox(box, docId);
            if (doc is null || doc.Payload.Length == 0) return;
            int pageCount;
            // Text orders are drawn as a statement image. Other payloads are JSON whose pageCount
            // defaults to 1 when absent or not an int.
            if (IsTextOrder(item))
            {
                _viewer.SetImage(TradeLink.RenderStatementLook(_db, doc.Payload, doc.SenderName, doc.SenderBiz, out pageCount));
            }
            else
            {
                using var tax = JsonDocument.Parse(doc.Payload);
                var root = tax.RootElement;
                pageCount = root.TryGetProperty("pageCount", out var pc) && pc.TryGetInt32(out var pn) ? pn : 1;
                var cur = _viewer.Image;
                // For multi-page documents, or images at least 1990 px on their long side, the
                // viewer image is replaced with a larger preview loaded from the original scan
                // file.
                if (cur is not null && (pageCount > 1 || Math.Max(cur.Width, cur.Height) >= 1990))
                {
                    var originalPath = ResolveScanPath(item);
                    if (originalPath is not null)
                    {
                        var original = ScanImagePath.LoadPreviewWithFallback(originalPath, 9000, 3200);
                        if (original is not null) _viewer.SetImage(original);
                    }
                }
            }
            // Any exception in this method is swallowed, which leaves the viewer as it was.
            _viewer.PageLabel = pageCount > 1 ? $"{pageCount}장 · 아래로 이어짐" : "";
            _viewer.Caption = $"📨 거래처 명세서 · {doc.SenderName}✔ · {result?.Items.Count ?? 0}품목 · {StatusLabel(item.Status)}"
                              + (doc.Rev > 1 ? $" · {doc.Rev}번째 판" : "");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>명세서의 사업자번호로 매입처를 찾는다 — 여러 곳이면 고르게 하고, 활성 거래처 하나면 바로 고른다. 번호가 10자리가 아니면 false.</summary>
    private bool ResolveXdocSupplier(string readName, GeminiScanResult? result)
    {
        // Keeps only the digits of the number. Anything other than 10 digits returns false, so the
        // caller resolves the supplier another way.
        var parsedBizNo = ScanChecks.Digits(result?.BizNo);
        if (parsedBizNo.Length != 10) return false;
        var accounts = _db.GetPartnerAccounts(PartnerKind.Supplier, parsedBizNo);
        // Several accounts share the number, so the supplier is cleared and an ambiguous chip asks
        // the user to pick one.
        if (accounts.Count > 1)
        {
            ClearSupplier(false);
            _scanBizNo = new(ScanChecks.BizNoVerdict.Ambiguous, parsedBizNo, null,
                $"같은 사업자번호의 관리 거래처 {accounts.Count}곳 · 이번 명세서의 매입처를 선택하세요");
            ShowScanSupplierChip(readName, _scanBizNo);
            return true;
        }
        // A single active account is selected directly.
        var match = PartnerAccounts.Unique(accounts);
        if (match is { IsActive: true })
        {
            _scanBizNo = new(ScanChecks.BizNoVerdict.Matched, parsedBizNo, match, "");
            SelectSupplier(match);
            _partnerHint.Text = $"✔ {match.Name} 선택됨 · 서버가 확인한 사업자번호 {InputFormat.BusinessNumber(parsedBizNo)}으로 찾음";
            return true;
        }
        // No unique active account gives a not-found chip. The method still returns true because
        // the number itself was valid.
        _scanBizNo = new(ScanChecks.BizNoVerdict.NotFound, parsedBizNo, null, "");
        ShowScanSupplierChip(readName, _scanBizNo);
        return true;
    }
}
