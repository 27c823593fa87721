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
