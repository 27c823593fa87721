/*
 * Builds the purchase scan list, flags scans that look like duplicates, and loads a chosen scan
 * into the editing panes with its supplier resolved. RefreshTree reads the purchase scans, hides
 * saved ones, and groups the rest into error and pending roots next to the Hht group, starring the
 * ids returned by DuplicateSuspects. Selecting a node runs OnTreeSelect, which resets per-scan
 * state, parses the stored JSON result, resolves the supplier, and then fills the image, items and
 * banners while redraw is off. ResolveSupplierForScan tries the business number first, then an
 * exact name and then a core name, and otherwise fills the chip row through ShowScanSupplierChip.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>자동매입 — 왼쪽 스캔 목록, 가운데 이미지, 오른쪽 Gemini 추출 상품.</summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// Counts only the real database lookups made by HasSimilarPurchaseCached, so a test can tell
    /// cache hits from queries.
    /// </summary>
    internal int SimilarTxQueryCountForTest { get; private set; }

    /// <summary>
    /// Memoizes HasSimilarTransaction per (partner, date, total). The whole cache is dropped
    /// whenever AppDb.DataVersion differs from the version recorded at the last fill, so any change
    /// to that version invalidates every earlier answer. Example: two scans for partner 7 on the
    /// same day with a total of 55000 cost one query, and the second is answered from the cache.
    /// </summary>
    private bool HasSimilarPurchaseCached(long partnerId, DateTime date, decimal total)
    {
        long v = AppDb.DataVersion;
        if (_similarTxVersion != v)
        {
            _similarTxCache.Clear();
            _similarTxVersion = v;
        }
        var key = (partnerId, date, total);
        if (!_similarTxCache.TryGetValue(key, out bool hit))
        {
            SimilarTxQueryCountForTest++;
            hit = _db.HasSimilarTransaction(partnerId, date, total, TransactionKind.Purchase);
            // Negative answers are cached as well, so a miss is not queried again until the data
            // version changes.
            _similarTxCache[key] = hit;
        }
        return hit;
    }

    private void RefreshTree()
    {
        // DuplicateSuspects sees every returned scan, including saved ones, before the saved ones
        // are filtered out below. An unfinished photo can therefore be flagged against a scan that
        // is no longer listed.
        var scans = _db.GetAutoScanItemsForList("purchase", DateTime.Today);
        var dupSuspects = DuplicateSuspects(scans);
        var visible = scans.Where(x => x.Status != "저장완료").ToList();
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        // Xdoc scans are kept only while unfinished, while phone scans and other scans are not
        // filtered by IsUnfinished.
        var xdoc = visible.Where(x => TradeLink.IsXdocScan(x) && IsUnfinished(x.Status)).ToList();
        // AddHhtTreeGroup gets the same star rule as a mark function. If its root ends up first in
        // the tree, the block after the groups moves it to the end.
        var hht = AddHhtTreeGroup(visible, x => dupSuspects.Contains(x.Id) ? "★" : "");
        var phone = visible.Where(PhoneLink.IsPhoneScan).ToList();
        // Excludes all three special kinds, so each scan falls into at most one of xdoc, phone or
        // others, and Hht scans appear only in the Hht group.
        var others = visible
            .Where(x => !TradeLink.IsXdocScan(x) && !HhtBatches.IsHhtScan(x) && !PhoneLink.IsPhoneScan(x))
            .ToList();
        // Newest scan first, with the higher Id breaking ties between scans taken at the same
        // time.
        var pending = xdoc.Concat(phone).Concat(others)
            .OrderByDescending(x => x.ScannedAt)
            .ThenByDescending(x => x.Id)
            .ToList();

        // Builds one root titled with its count. An empty list adds no root.
        void AddGroup(string title, List<AutoScanItem> list, Color color)
        {
            if (list.Count == 0) return;
            var root = new TreeNode($"{title}  {list.Count}건") { ForeColor = color };
            foreach (var item in list)
            {
                // A failed scan always shows "!" even if it is also a duplicate suspect. The star
                // applies only to statuses that match neither case.
                string mark = item.Status switch
                {
                    "실패" => "!",
                    "저장완료" => "✓",
                    _ => dupSuspects.Contains(item.Id) ? "★" : ""
                };
                // A zero total is left out. Otherwise it is grouped with ko-KR separators, e.g.
                // 1234500 gives " · 1,234,500".
                string amount = item.TotalAmount == 0
                    ? ""
                    : " · " + item.TotalAmount.ToString("#,0", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
                var child = new TreeNode(
                    $"{mark} {item.ScanDate:M/d} {item.PartnerName}{amount}  ({item.CreatedBy})  [{StatusLabel(item.Status)}]")
                { Tag = item, ForeColor = color };
                // The check state is restored only for scans in "스캔완료".
                if (item.Status == "스캔완료") child.Checked = _checkedScanIds.Contains(item.Id);
                root.Nodes.Add(child);
            }
            root.Expand();
            _tree.Nodes.Add(root);
        }

        // IsReadError splits the pending list into two disjoint roots, and the error root is added
        // first.
        AddGroup("⚠ 오류", pending.Where(IsReadError).ToList(), UiTheme.Danger);
        AddGroup("📋 대기", pending.Where(x => !IsReadError(x)).ToList(), HhtPendingPurchaseColor);

        if (hht.Count > 0 && _tree.Nodes.Count > 0 && _tree.Nodes[0].Text.StartsWith("📟", StringComparison.Ordinal))
        {
            var h = _tree.Nodes[0];
            _tree.Nodes.RemoveAt(0);
            _tree.Nodes.Add(h);
        }

        var visibleIds = visible.Select(x => x.Id).ToHashSet();
        // Drops checked ids whose scans are no longer visible, so a saved or vanished scan does
        // not stay checked.
        _checkedScanIds.IntersectWith(visibleIds);
        // This pass covers children of every root, including the Hht root that AddGroup did not
        // build.
        foreach (TreeNode group in _tree.Nodes)
            foreach (TreeNode child in group.Nodes)
                if (child.Tag is AutoScanItem item && _checkedScanIds.Contains(item.Id))
                    child.Checked = true;
        _tree.EndUpdate();
        UpdateTrashButton();
        // The retry button appears only if a visible failed scan has a ScanDate within the last 30
        // days.
        if (_retryButton is not null)
            _retryButton.Visible = visible.Any(x => x.Status == "실패"
                                                    && x.ScanDate >= DateTime.Today.AddDays(-30));
    }

    /// <summary>
    /// 중복 의심 스캔 ID.
    /// 1) 사진 해시(sha256) 동일 — 같은 명세서를 두 번 찍은 것
    /// 2) 승인번호가 같은 것
    /// 3) 같은 매입처에 날짜·합계가 같은 매입 전표가 이미 있는 것
    /// 외에는 표시하지 않는다.
    /// </summary>
    private HashSet<long> DuplicateSuspects(List<AutoScanItem> items)
    {
        var suspects = new HashSet<long>();
        // Only unfinished scans with a hash form groups, keyed by the first space-separated token
        // of ImageHash.
        var byHash = items
            .Where(x => IsUnfinished(x.Status) && x.ImageHash.Length > 0)
            .GroupBy(x => x.ImageHash.Split(' ')[0], StringComparer.Ordinal);
        foreach (var group in byHash)
        {
            // Counts matches across all items, finished ones included, but flags only group
            // members. Example: an unfinished "abc" and a saved "abc 2" give a count of 2, and
            // only the unfinished one is flagged.
            int sameHash = items.Count(x => x.ImageHash.Split(' ')[0] == group.Key);
            if (sameHash > 1) suspects.UnionWith(group.Select(x => x.Id));
        }
        AddSameApproval(items, suspects);
        // The existing-purchase rule applies only to scans in "스캔완료" that carry a partner name.
        var scanned = items.Where(x => x.Status == "스캔완료" && !string.IsNullOrWhiteSpace(x.PartnerName));
        foreach (var item in scanned)
        {
            // Uses whatever _supplierCache was last loaded. A name that matches no active supplier
            // skips the check.
            var partner = PartnerEntryFilter.FindActiveByName(_supplierCache, item.PartnerName.Trim());
            if (partner is null) continue;
            // Both the stored TotalAmount and the parsed GrandTotal are tried. A match on either
            // flags the scan, and zero totals are skipped.
            var totals = new List<decimal> { item.TotalAmount };
            if (ParseResult(item.ResultJson) is { GrandTotal: > 0 } parsed) totals.Add(parsed.GrandTotal);
            if (totals.Any(t => t > 0 && HasSimilarPurchaseCached(partner.Id, item.ScanDate.Date, t)))
                suspects.Add(item.Id);
        }
        return suspects;
    }

    /// <summary>
    /// Runs the cached detection on a fresh read of the same list RefreshTree uses.
    /// </summary>
    internal HashSet<long> DuplicateSuspectsForTest() =>
        DuplicateSuspects(_db.GetAutoScanItemsForList("purchase", DateTime.Today));

    /// <summary>진단·테스트 전용 — 캐시를 쓰지 않는 원본 비교.</summary>
    internal HashSet<long> DuplicateSuspectsDirectForTest()
    {
        // Applies the same three rules, but calls HasSimilarTransaction directly for every total
        // without touching the cache or the query counter, so its set can be compared with the
        // cached one.
        var items = _db.GetAutoScanItemsForList("purchase", DateTime.Today);
        var dupSuspects = new HashSet<long>();
        foreach (var group in items
                     .Where(x => IsUnfinished(x.Status) && x.ImageHash.Length > 0)
                     .GroupBy(x => x.ImageHash.Split(' ')[0], StringComparer.Ordinal))
        {
            if (items.Count(x => x.ImageHash.Split(' ')[0] == group.Key) > 1)
                dupSuspects.UnionWith(group.Select(x => x.Id));
        }
        AddSameApproval(items, dupSuspects);
        foreach (var item in items)
        {
            if (item.Status != "스캔완료" || string.IsNullOrWhiteSpace(item.PartnerName))
                continue;
            var partner = PartnerEntryFilter.FindActiveByName(_supplierCache, item.PartnerName.Trim());
            if (partner is null) continue;
            var totals = new List<decimal> { item.TotalAmount };
            var parsed = ParseResult(item.ResultJson);
            if (parsed is not null && parsed.GrandTotal > 0) totals.Add(parsed.GrandTotal);
            if (totals.Any(t => t > 0 && _db.HasSimilarTransaction(partner.Id, item.ScanDate.Date, t, TransactionKind.Purchase)))
                dupSuspects.Add(item.Id);
        }
        return dupSuspects;
    }

    /// <summary>
    /// 승인번호가 같은 스캔이 둘 이상이면, 아직 마치지 않은 쪽을 중복 의심으로 본다.
    /// </summary>
    private static void AddSameApproval(List<AutoScanItem> items, HashSet<long> result)
    {
        // Scans whose ApprovalKey is empty take no part.
        var keyed = items.Select(x => (x, key: PhoneFix.ApprovalKey(x)))
            .Where(x => x.key.Length > 0).ToList();
        // Only keys shared by two or more scans count, and inside such a group only unfinished
        // scans are flagged. Example: a saved and a pending scan with the same key flag just the
        // pending one.
        foreach (var group in keyed.GroupBy(x => x.key, StringComparer.Ordinal).Where(g => g.Count() > 1))
            result.UnionWith(group.Where(x => IsUnfinished(x.x.Status)).Select(x => x.x.Id));
    }

    /// <summary>
    /// Gives 0 when the JSON is blank or unreadable.
    /// </summary>
    private static int ItemCountOf(AutoScanItem item) =>
        ParseResult(item.ResultJson)?.Items.Count ?? 0;

    /// <summary>
    /// Blank or malformed JSON yields null instead of an exception. Property names are matched
    /// without regard to case.
    /// </summary>
    private static GeminiScanResult? ParseResult(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<GeminiScanResult>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void OnTreeSelect(TreeNode? node)
    {
        // Group roots carry no AutoScanItem tag, so selecting one does nothing.
        if (node?.Tag is not AutoScanItem item) return;
        TreeSelectLoadsForTest++;
        // Redraw stays off and _selectingScan stays set while the fields are filled. The finally
        // block restores both even if loading throws.
        UiHelpers.SetRedraw(this, false);
        _selectingScan = true;
        try
        {
        // Per-scan state is reset before anything from the new scan is applied.
        _current = item;
        _rotation = 0;
        _editCount = 0;
        _phoneFixWaiting = false;
        _checkBanner.Cursor = Cursors.Default;
        _merged.Clear();
        var result = ParseResult(item.ResultJson);
        _currentResult = result;
        // Clears the supplier before resolving it, so a failed match does not leave the previous
        // scan's supplier selected.
        ClearSupplier(false);
        ResolveSupplierForScan(item, result);
        _date.Value = item.ScanDate;
        _viewer.Caption = Path.GetFileName(item.ImagePath) + "  |  " + StatusLabel(item.Status)
                          + (item.Status == "실패" ? "  |  " + item.Memo : "");
        LoadImage(item.ImagePath);
        if (TradeLink.IsXdocScan(item)) ShowXdocStatement(item, result);
        UpdateXdocReconcile(item);
        // A stored rotation is applied only if it is 90, 180 or 270 and the scan is not a .txt
        // text order.
        if (result is { Rotation: 90 or 180 or 270 } && !IsTextOrder(item))
        {
            _rotation = result.Rotation;
            _viewer.Rotation = _rotation;
        }
        LoadItems(item);
        SetMeatMode(result);
        UpdatePairBanner(item);
        // The banner starts with the failure notice or the phone check notice. The PDF note and
        // the reopen warning are then placed in front of it.
        _checkBanner.Text = item.Status == "실패"
            ? FailureNotice(item)
            : PhoneLink.CheckNotice(item, "매입처");
        ApplyHhtView(item);
        string pdfNote = ApplyPdfBundle(item);
        if (pdfNote.Length > 0) _checkBanner.Text = (pdfNote + "\n" + _checkBanner.Text).Trim();
        if (item.Memo.Contains("[다시 엶] 이미 매입으로 저장한 적 있는 사진", StringComparison.Ordinal))
            _checkBanner.Text = ("⚠ 이미 매입으로 저장한 사진입니다. 다시 저장하면 매입이 두 번 잡히니, 매입원장의 앞 전표를 삭제하거나 수정하세요.\n" + _checkBanner.Text).Trim();
        // The banner height is 8 plus 18 per line, so a two-line text gives 44.
        _checkBanner.Height = 8 + 18 * (_checkBanner.Text.Count(c => c == '\n') + 1);
        _checkBanner.Visible = _checkBanner.Text.Length > 0;
        _scanIsOffline = result?.Provider == "offline";
        _offlineBanner.Visible = _scanIsOffline;
        }
        finally
        {
            _selectingScan = false;
            UiHelpers.SetRedraw(this, true);
        }
        // These run after redraw is back on and outside the try, so an exception above skips them.
        UpdateTotal();
        UpdateHighlight();
        UnsavedEntry.MarkSaved(this);
        RefreshPdaBanner();
    }

    private Button MakeSupplierButton(Partner supplier)
    {
        // When several active suppliers share the name, the label adds the supplier Id and address
        // so the chips can be told apart.
        var button = MakeChipButton(
            _supplierCache.Count(p => p.IsActive && p.Name == supplier.Name) > 1
                ? $"{supplier.Name} · 거래처 {supplier.Id} · {supplier.Address}"
                : supplier.Name,
            Color.FromArgb(239, 246, 255), Color.FromArgb(30, 64, 175));
        button.FlatAppearance.BorderColor = Color.FromArgb(147, 197, 253);
        button.Click += (_, _) => SelectSupplier(supplier);
        return button;
    }

    private void ClearMatchRowControls()
    {
        // _partnerHint is kept out of the disposal list, so it survives the clear.
        var old = _partnerMatchRow.Controls.Cast<Control>().Where(c => c != _partnerHint).ToList();
        _partnerMatchRow.Controls.Clear();
        if (old.Count == 0) return;
        // Without a handle, BeginInvoke is not possible, so the controls are disposed at once
        // below.
        if (IsHandleCreated && !IsDisposed)
        {
            // 클릭 핸들러가 old의 버튼 위에서 실행 중일 수 있어 Dispose는 메시지 루프로 미룬다
            BeginInvoke(() => old.ForEach(c => c.Dispose()));
            return;
        }
        old.ForEach(c => c.Dispose()); // 테스트 등 핸들 없는 호출 경로 — 누수 방지
    }

    /// <summary>
    /// A .txt path marks a text order, which has no image to rotate.
    /// </summary>
    private static bool IsTextOrder(AutoScanItem item) =>
        item.ImagePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
}
