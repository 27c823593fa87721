/*
 * Keeps the list of purchase photos waiting to be read: files become items with status "대기",
 * checked against the database by SHA-256 image hash, and later read one at a time by the vision
 * service. AddFilesAsync turns the chosen files, with PDF pages as separate paths, into list
 * items. RunScanAsync and RetryFailedAsync both hand their lists to ScanItemsAsync, which shares
 * the _scanning, _stopRequested and _scanStopNotice fields with the stop button, the progress bar
 * and the final notice. A failed read stores its reason at the end of Memo after FailureHead, and
 * every write through ApplyScanResult or the failure path cuts an older reason off first.
 */
using System.Text.Json;

namespace JalvaTec;

// 자동매입 — 사진·PDF 불러오기, AI스캔(읽기)·다시 읽기, 무료 AI 읽기, 목록 상태 글자.
internal sealed partial class AutoPurchasePage
{
    // 실패 건 메모 끝에 붙는 사유 — 다시 읽을 때 떼어 낸다.
    private const string FailureHead = " · 실패: ";

    /// <summary>목록·수신 알림에 보이는 상태 이름.</summary>
    internal static string StatusLabel(string status) => status switch
    {
        "대기" => "스캔 전",
        "스캔완료" => "확인 전",
        "저장완료" => "저장됨",
        "실패" => "읽기 실패",
        _ => status,
    };

    /// <summary>아직 매입으로 저장하지 않은 건인지(스캔 전·확인 전·읽기 실패).</summary>
    internal static bool IsUnfinished(string status) => status is "대기" or "스캔완료" or "실패";

    /// <summary>읽기가 실패했거나, 읽었는데 상호나 금액을 못 건진 건.</summary>
    private static bool IsReadError(AutoScanItem item) =>
        item.Status == "실패"
        || (item.Status == "스캔완료" && (string.IsNullOrWhiteSpace(item.PartnerName) || item.TotalAmount == 0));

    /// <summary>실패 건을 열었을 때 사진 위 띠의 안내.</summary>
    private static string FailureNotice(AutoScanItem item)
    {
        // The reason is everything after the first FailureHead in the memo. With no marker the
        // notice leaves out the " — reason" part. For example, a memo ending in " · 실패: timeout"
        // gives the reason "timeout".
        int i = item.Memo.IndexOf(FailureHead, StringComparison.Ordinal);
        string reason = i >= 0 ? item.Memo.Substring(i + FailureHead.Length) : "";
        return "⚠ AI가 이 사진을 읽지 못했습니다" + (reason.Length > 0 ? " — " + reason : "")
            + "\n[다시 읽기]로 한 번 더 읽거나, 표에 직접 적어 저장하세요.";
    }

    /// <summary>읽은 결과를 스캔 건에 담는다 — 날짜는 받은 때를 넘지 않게, 검수 사유는 메모에.</summary>
    internal static AutoScanItem ApplyScanResult(AutoScanItem item, GeminiScanResult result)
    {
        // Each line's Amount is used as given, and a line whose Amount is 0 falls back to Quantity
        // × UnitPrice. For example, lines (Amount 0, qty 3, price 1,500) and (Amount 2,000) total
        // 6,500.
        var amount = result.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);
        // The read date is normalized against ScannedAt, the time the item came in. A warning from
        // that step is listed before the ScanChecks.Verify reasons.
        var date = ScanChecks.NormalizeScanDate(result.Date, item.ScannedAt, out var dateWarning);
        var reasons = new List<string>();
        if (dateWarning != null) reasons.Add(dateWarning);
        reasons.AddRange(ScanChecks.Verify(result, "purchase"));
        // The copy keeps Id, image path, hash and kind from the original item. The whole result is
        // also kept as JSON so it can be loaded again later.
        return item with
        {
            ScanDate = date,
            PartnerName = result.PartnerName,
            Status = "스캔완료",
            TotalAmount = amount,
            ResultJson = JsonSerializer.Serialize(result),
            Memo = ScanChecks.AppendCheckReasons(WithoutFailure(item.Memo), reasons),
        };
    }

    /// <summary>
    /// Cuts the memo at the first FailureHead, or returns it unchanged when there is none. Writers
    /// call this before appending, so a failure reason does not pile up across retries.
    /// </summary>
    private static string WithoutFailure(string memo)
    {
        int i = memo.IndexOf(FailureHead, StringComparison.Ordinal);
        return i >= 0 ? memo.Substring(0, i) : memo;
    }

    /// <summary>사진·PDF 파일을 스캔 전 건으로 목록에 올린다. 같은 사진(해시)이 이미 있으면 건너뛴다.
    /// 목록 밖의 파일은 영수증 보관함에 복사해 둔다. (새로 넣은 수, 이미 있던 수)</summary>
    private (int Added, int Known) AddFilePaths(List<string> paths, string batch, string kind)
    {
        // Returns how many files were added and how many matched a stored hash. Files that no
        // longer exist are skipped without being counted.
        int added = 0, known = 0;
        var now = DateTime.Now;
        // Paths are compared case-insensitively, so the same file picked twice is handled once.
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(path)) continue;
            var hash = ScanChecks.FileSha256(path);
            // An empty hash skips the duplicate lookup, and that file is always added.
            if (hash.Length > 0 && _db.FindAutoScanByImageHash(hash) != null) { known++; continue; }
            // Files rendered from a PDF already sit in the receipt folder; anything else is copied in.
            bool inArchive = Path.GetFullPath(path).StartsWith(Path.GetFullPath(AppPaths.ReceiptDir), StringComparison.OrdinalIgnoreCase);
            // Archive's return value becomes the stored image path, so later reads use the
            // archived copy.
            var stored = inArchive ? path : ReceiptArchiveService.Archive(path);
            // A new item starts with Id 0, status "대기", amount 0 and a memo tagging it as a PC
            // import from this batch.
            _db.SaveAutoScanItem(new AutoScanItem(0, "purchase", now, "", stored, "대기", 0m, "",
                MobileInbox.PcMemoPrefix + batch, kind, ScanChecks.ComposeImageHash(hash)));
            added++;
        }
        // When nothing was added the list is left alone, and only the already-known count is
        // reported, if there is one.
        if (added > 0)
        {
            RefreshScanList();
            Notice($"📥 {added}건을 목록에 넣었습니다 — [▶ AI스캔]으로 읽으세요" + (known > 0 ? $" (이미 있던 {known}건은 건너뜀)" : ""), UiTheme.Success);
        }
        else if (known > 0) Notice($"이미 목록에 있는 사진입니다({known}건)", UiTheme.Warning);
        return (added, known);
    }

    /// <summary>[PDF·사진 불러오기] — 파일을 골라 목록에 넣는다. PDF 는 쪽마다 사진으로 바꾼다.</summary>
    private async Task AddFilesAsync()
    {
        string[] files;
        using (var dialog = new OpenFileDialog { Filter = PcScanDocument.Filter, Multiselect = true, Title = "매입 명세서·영수증 불러오기" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            files = dialog.FileNames;
        }
        var paths = new List<string>();
        foreach (var file in files)
        {
            // A null result from PrepareManyAsync adds nothing. The listed errors are reported per
            // file, and the loop goes on with the remaining files.
            try { if (await PcScanDocument.PrepareManyAsync(this, file) is { } pages) paths.AddRange(pages); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            { Notice(Path.GetFileName(file) + "을 열지 못했습니다: " + ex.Message, UiTheme.Warning); }
        }
        if (paths.Count > 0) AddScanPathsAndOpen(paths);
    }

    /// <summary>[▶ AI스캔] — 스캔 전 건(목록에서 체크했으면 그것만)을 차례로 AI로 읽는다. [■ 정지]로 멈춘다.</summary>
    internal async Task RunScanAsync() => await ScanItemsAsync(PendingScans());

    private List<AutoScanItem> PendingScans()
    {
        // Only items in "대기" count as pending. HHT scans, xdoc scans and text orders are left out,
        // and Id order reads the oldest first.
        var pending = _db.GetAutoScanItemsForList("purchase", DateTime.Today)
            .Where(x => x.Status == "대기" && !HhtBatches.IsHhtScan(x) && !TradeLink.IsXdocScan(x) && !IsTextOrder(x))
            .OrderBy(x => x.Id).ToList();
        // Checked ids that are not pending are ignored. When no pending item is checked, every
        // pending item is returned.
        var checkedOnes = pending.Where(x => _checkedScanIds.Contains(x.Id)).ToList();
        return checkedOnes.Count > 0 ? checkedOnes : pending;
    }

    /// <summary>[다시 읽기] — 최근 30일의 읽기 실패 건을 스캔 전으로 되돌려 다시 읽는다.</summary>
    private async Task RetryFailedAsync()
    {
        // Items keep their "실패" status when handed over. ScanItemsAsync reads them without looking
        // at status.
        var failed = _db.GetAutoScanItemsForList("purchase", DateTime.Today)
            .Where(x => x.Status == "실패" && x.ScanDate >= DateTime.Today.AddDays(-30))
            .OrderBy(x => x.Id).ToList();
        if (failed.Count == 0) { Notice("다시 읽을 실패 건이 없습니다", UiTheme.TextMuted); return; }
        await ScanItemsAsync(failed);
    }

    private async Task ScanItemsAsync(List<AutoScanItem> items)
    {
        // Guards against a second click while a run is going; the later call returns silently.
        if (_scanning) return;
        if (items.Count == 0)
        {
            Notice("AI로 읽을 '스캔 전' 건이 없습니다 — 사진·PDF를 먼저 넣어 주세요.", UiTheme.Warning);
            return;
        }
        // Consent and the usage confirmation come before any state changes, so declining leaves
        // the list and progress bar as they were.
        if (!AiConsent.EnsureInteractive(this, _db, false)) return;
        if (!AiUsagePolicy.Confirm(this, _db, items.Count, "")) return;
        _scanning = true;
        _stopRequested = false;
        _scanStopNotice = null;
        _progressBar.Maximum = items.Count;
        _progressBar.Value = 0;
        _progressBar.Visible = true;
        int read = 0, failed = 0, skipped = 0;
        try
        {
            foreach (var item in items)
            {
                if (_stopRequested)
                {
                    // Remaining = total − read − failed − skipped. For example, with 10 items, 3
                    // read, 1 failed and 0 skipped, the notice says 6 were left unread.
                    _scanStopNotice = $"■ 정지했습니다 — {read}건 읽고 {items.Count - read - failed - skipped}건은 스캔 전으로 두었습니다";
                    break;
                }
                Notice($"🔄 AI스캔 {read + failed + skipped + 1}/{items.Count} · {Path.GetFileName(item.ImagePath)}", UiTheme.TextSecondary);
                // Another item with the same hash that was already read or saved triggers a
                // question. The test hook answers it when set, and SuppressMessagesForTest counts
                // as yes. Answering no skips the item and leaves it unchanged.
                if (ReadBefore(item) is { } earlier && !(RereadDuplicateForTest?.Invoke(item) ?? (SuppressMessagesForTest || MessageBox.Show(this,
                        $"같은 사진을 {earlier.ScanDate:MM-dd}에 이미 읽었습니다({earlier.PartnerName} {UiHelpers.Money(earlier.TotalAmount)}원, {StatusLabel(earlier.Status)}).\n그래도 다시 읽을까요?",
                        "같은 사진", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)))
                {
                    skipped++;
                }
                else
                {
                    try
                    {
                        // Items with purpose "produce" are read as produce photos, and every other
                        // item is read as a purchase receipt.
                        var purpose = item.Purpose == "produce" ? AiScanPurpose.ProducePhoto : AiScanPurpose.PurchaseReceipt;
                        var result = await AiVisionService.ScanAsync(_db, ScanImagePath.Resolve(item, _db), purpose);
                        _db.SaveAutoScanItem(ApplyScanResult(item, result));
                        read++;
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // Only the first line of the exception message is stored as the reason.
                        // OutOfMemoryException is not caught, and the finally block still resets
                        // the scan state.
                        _db.SaveAutoScanItem(item with { Status = "실패", Memo = WithoutFailure(item.Memo) + FailureHead + ex.Message.Split('\n')[0] });
                        failed++;
                        // Without credits every further photo fails the same way, so the run stops here.
                        if (ex is AiServiceException { Kind: AiServiceErrorKind.Credits })
                        {
                            _scanStopNotice = ex.Message;
                            break;
                        }
                    }
                }
                // Min keeps the value within Maximum, which was set to items.Count.
                _progressBar.Value = Math.Min(items.Count, read + failed + skipped);
                RefreshScanList();
            }
        }
        finally
        {
            // Runs even if an exception escapes, so a later run is not blocked by _scanning.
            _scanning = false;
            _progressBar.Visible = false;
        }
        RefreshScanList();
        // A stop notice, from the user or from running out of credits, replaces the summary. Any
        // failure or stop shows the warning colour.
        Notice(_scanStopNotice ?? $"✔ AI스캔 끝 — {read}건 읽음" + (failed > 0 ? $" · {failed}건 실패(목록의 ⚠ 오류 — [다시 읽기])" : "")
                                 + (skipped > 0 ? $" · 같은 사진 {skipped}건 건너뜀" : ""),
            failed > 0 || _scanStopNotice != null ? UiTheme.Warning : UiTheme.Success);
    }

    // 같은 사진(해시)을 이미 읽은 다른 건.
    private AutoScanItem? ReadBefore(AutoScanItem item)
    {
        // Only the part of ImageHash before the first space is compared, and an item without one
        // is never treated as a repeat.
        string hash = item.ImageHash.Split(' ')[0];
        if (hash.Length == 0) return null;
        // Searches only the list for today's view, excluding the item itself and any item not yet
        // read or saved.
        return _db.GetAutoScanItemsForList("purchase", DateTime.Today)
            .FirstOrDefault(x => x.Id != item.Id && x.Status is "스캔완료" or "저장완료" && x.ImageHash.Split(' ')[0] == hash);
    }

    /// <summary>[🆓 다른 AI로 읽기] — 지금 사진(없으면 고른 파일)을 무료 AI에 넘기고, 붙여 온 답을 글 붙여넣기로 적용한다.</summary>
    private void OpenFreeAiRead()
    {
        // The current item and its merged pages are sent as their resolved image paths, dropping
        // files that no longer exist. Text orders send no image.
        var paths = new List<string>();
        if (_current is not null && !IsTextOrder(_current))
            paths.AddRange(_merged.Prepend(_current).Select(s => ScanImagePath.Resolve(s, _db)).Where(File.Exists));
        if (paths.Count == 0)
        {
            // The file picker is used only when there is no usable current image; cancelling ends
            // here.
            string[]? picked = FreeAiPickForTest != null ? FreeAiPickForTest() : PickImageFiles();
            if (picked is null || picked.Length == 0) return;
            paths.AddRange(picked);
        }
        // The page count passed is at least 1.
        using var dialog = new FreeAiReadDialog(paths, Math.Max(1, _pageCount), false);
        // The clipboard is pasted only when the dialog closed with OK and a paste was requested.
        bool paste = FreeAiDialogForTest != null ? FreeAiDialogForTest(dialog) : dialog.ShowDialog(this) == DialogResult.OK && dialog.PasteRequested;
        if (!paste) return;
        PasteFromClipboard();
    }

    private string[]? PickImageFiles()
    {
        // Returns null on cancel, which OpenFreeAiRead treats the same as an empty choice.
        using var dialog = new OpenFileDialog { Filter = "사진 파일|*.jpg;*.jpeg;*.png;*.bmp;*.webp", Multiselect = true, Title = "AI에 넘길 사진 고르기" };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileNames : null;
    }
}
