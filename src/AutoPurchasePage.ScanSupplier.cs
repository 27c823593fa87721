/*
 * Picks the supplier for a scanned purchase document and shows that document's picture.
 * ResolveSupplierForScan tries the special scan kinds first, then the business number read by OCR,
 * then an exact name, then a unique core name, and otherwise hands off to ShowScanSupplierChip,
 * which fills _partnerMatchRow with a reason label and candidate buttons. LoadImage resets the
 * viewer and paging fields before it loads a picture, and it turns on page-by-page viewing only
 * when a matching multi-page PDF exists. Rotation, the highlight box and the large viewer all read
 * the same _viewer state, and each one calls SyncZoomPopupIfOpen so an open popup follows along.
 */
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// Each stage returns as soon as it settles the supplier, so a later and weaker signal never
    /// overrides an earlier and stronger one. The chip row is the fallback when every stage fails.
    /// </summary>
    private void ResolveSupplierForScan(AutoScanItem item, GeminiScanResult? result)
    {
        // The cache is reloaded before any matching, because the name matching here and in
        // ShowScanSupplierChip reads only _supplierCache. Without the reload, a partner added
        // since the last scan would not be found.
        _supplierCache = _db.GetPartners(PartnerKind.Supplier);
        var readName = (item.PartnerName ?? "").Trim();          // 대조·자동 선택에 쓰는 이름

        // If ResolveXdocSupplier returns false, control falls through to the general
        // business-number and name path below.
        if (TradeLink.IsXdocScan(item))
        {
            if (ResolveXdocSupplier(readName, result))
            {
                return;
            }
        }
        if (HhtBatches.IsHhtScan(item))
        {
            if (ResolveHhtSupplier(item))
            {
                return;
            }
        }

        // OCR이 읽은 사업자번호로 매입처를 찾는다. 이름보다 번호가 강한 신호다.
        var biz = ScanChecks.CheckSupplierBizNo(_db, result?.BizNo, result?.PartnerName is { Length: > 0 } r ? r : readName);
        // The number check gets the OCR result's own partner name when it is non-empty, and the
        // trimmed item name otherwise. The result is kept in _scanBizNo for the rest of the page
        // to use.
        _scanBizNo = biz;
        // 같은 번호의 매입처가 하나가 아니면 사람이 고르게 띄운다.
        if (biz.Verdict == ScanChecks.BizNoVerdict.Ambiguous)
        {
            // Any previous selection is cleared first, so the user must pick one of the partners
            // that share the number.
            ClearSupplier(false);
            ShowScanSupplierChip(readName, biz);
            return;
        }
        Partner? recognized;
        // The pattern both tests the verdict and assigns recognized. A Matched result with a null
        // Partner falls through to name matching.
        if (biz is { Verdict: ScanChecks.BizNoVerdict.Matched } && (recognized = biz.Partner) is not null)
        {
            SelectSupplier(recognized);
            // The hint is replaced after selection so that it also carries the number-check
            // message.
            _partnerHint.Text = "✔ " + recognized.Name + " 선택됨 · " + biz.Message;   // 번호까지 맞았으면 확신을 한 줄 더한다
            return;
        }

        // 1) OCR이 읽은 이름과 정확히 일치하는 매입처
        var exact = readName.Length == 0 ? new List<Partner>()
            : _supplierCache.Where(x => x.IsActive && x.Name.Trim().Equals(readName, StringComparison.OrdinalIgnoreCase)).ToList();

        // 2) 법인표기를 뺀 핵심 상호가 같은 매입처가 딱 하나
        if (exact.Count == 0 && readName.Length > 0)
        {
            // This runs only when no exact match exists. It needs exactly one active hit: if two
            // suppliers reduce to the same core name, exact stays empty and the chips are shown
            // instead.
            var core = ScanChecks.CoreName(readName);
            var coreHits = _supplierCache.Where(x => x.IsActive && ScanChecks.CoreName(x.Name) == core).ToList();
            if (coreHits.Count == 1)
            {
                exact = coreHits;
            }
        }

        // Two or more active suppliers with the same exact name also fail this check and end up as
        // chips.
        if (exact.Count == 1)
        {
            SelectSupplier(exact[0]);
            // Under NameMismatch the supplier chosen by name is kept. The warning names the other
            // partner that owns the scanned number.
            if (biz.Verdict == ScanChecks.BizNoVerdict.NameMismatch)
            {
                _partnerHint.Text += "   (명세서 사업자번호는 '" + biz.Partner?.Name + "'의 번호입니다 — 확인해 주세요)";
                _partnerHint.ForeColor = UiTheme.WarningDark;
            }
            else if (biz.Verdict == ScanChecks.BizNoVerdict.NotFound && ScanChecks.Digits(exact[0].BusinessNumber).Length == 0)
            {
                // The save offer appears only when the chosen supplier has no digits stored as its
                // business number, so an existing number is never offered for overwrite.
                OfferSaveBizNo(exact[0], biz);   // 읽힌 번호를 원장에 저장 제안
            }
            return;
        }

        ShowScanSupplierChip(readName, biz);
    }

    // 자동 선택을 못 한 건에 매입처 후보 칩을 그린다.
    private void ShowScanSupplierChip(string readName, ScanChecks.BizNoResult biz)
    {
        // A supplier becomes a candidate if either name contains the other, or if the core-name
        // similarity is at least 0.6. Candidates are sorted by similarity, with ties going to the
        // shorter name, and at most 4 are kept. An empty read name gives no candidates.
        var suppliers = readName.Length == 0 ? new List<Partner>()
            : _supplierCache.Where(x => x.IsActive &&
                (x.Name.Contains(readName, StringComparison.OrdinalIgnoreCase) ||
                 readName.Contains(x.Name, StringComparison.OrdinalIgnoreCase) ||
                 GeminiScanService.NameSimilarity(ScanChecks.CoreName(readName), ScanChecks.CoreName(x.Name)) >= 0.6))
            .OrderByDescending(x => GeminiScanService.NameSimilarity(ScanChecks.CoreName(readName), ScanChecks.CoreName(x.Name)))
            .ThenBy(x => x.Name.Length).Take(4).ToList();

        // 후보 줄의 맨 왼쪽 글 — 사업자번호 판정으로 사정을 설명한다
        string leadText;
        var warn = false;
        var newButtonText = "＋새로 등록(F3)";
        // The verdict decides the lead text and the warning colour. For Ambiguous, the name
        // candidates are thrown away and replaced with up to 8 partners that share the scanned
        // digits.
        switch (biz.Verdict)
        {
            case ScanChecks.BizNoVerdict.Ambiguous:
                leadText = biz.Message;
                suppliers = _db.GetPartnerAccounts(PartnerKind.Supplier, biz.Digits).Take(8).ToList();   // 같은 번호의 거래처들(최대 8)
                warn = true;
                break;
            case ScanChecks.BizNoVerdict.NotFound:
                leadText = $"명세서의 공급자 '{(readName.Length > 0 ? readName : "상호 미상")}({biz.Formatted})'가 매입처에 없습니다";
                // The button text is chosen from _current, not from the item passed to
                // ResolveSupplierForScan.
                newButtonText = TradeLink.IsXdocScan(_current) ? "＋ 새 매입처로 등록" : "＋ 이 정보로 등록";
                warn = true;
                break;
            // The guard sends a NameMismatch with no partner to the default branch.
            case ScanChecks.BizNoVerdict.NameMismatch when biz.Partner is not null:
            {
                var byNumber = biz.Partner;
                leadText = biz.Message;
                // The partner found by number goes in front only if it is not already listed, so
                // the list can grow to five.
                if (!suppliers.Any(p => p.Id == byNumber.Id))
                {
                    suppliers.Insert(0, byNumber);   // 번호로 찾은 거래처를 후보 맨 앞에 — 이미 보이는 거래처는 두 번 넣지 않는다
                }
                warn = true;
                break;
            }
            default:
                // Three cases are covered: a read name with or without candidates, a failed scan,
                // and a blank name from a successful scan.
                leadText = readName.Length > 0 ? "AI가 읽은 이름: " + readName + (suppliers.Count > 0 ? " — 후보:" : " — 같은 매입처가 없습니다")
                    : _current?.Status == "실패" ? "AI스캔이 실패해 아직 읽지 못했습니다 — 이유는 사진 위 띠를 보세요" : "AI가 상호를 못 읽었습니다 — 검색해서 선택하세요";
                break;
        }
        // Invalid has no case of its own, so it gets the default text with the number message
        // appended.
        if (biz.Verdict == ScanChecks.BizNoVerdict.Invalid)
        {
            leadText += "  (" + biz.Message + ")";   // 번호 자체가 틀렸음을 후보 줄에도 함께 보낸다
        }

        // ResumeLayout sits in finally so the row is laid out again even if building a control
        // throws.
        _partnerMatchRow.SuspendLayout();
        try
        {
            // Old chips are removed so candidates from the previous scan do not pile up.
            ClearMatchRowControls();
            // 사유 글은 눌러지는 칩과 구별되게 그린다.
            _partnerMatchRow.Controls.Add(new StandardIconLabel
            {
                Text = leadText, AutoSize = true, Font = MatchButtonFont,
                ForeColor = warn ? Color.FromArgb(146, 64, 14) : UiTheme.TextSecondary,
                BackColor = warn ? Color.FromArgb(254, 243, 199) : Color.Transparent,   // 주의는 황색 띠로
                Padding = new Padding(4, 6, 6, 5), Margin = new Padding(0, 0, 4, 0),
            });
            foreach (var supplier in suppliers)
            {
                _partnerMatchRow.Controls.Add(MakeSupplierButton(supplier));
            }
            // New registration is hidden for Ambiguous, because the number already exists. For
            // NotFound it is shown even when no name was read.
            if (biz.Verdict != ScanChecks.BizNoVerdict.Ambiguous &&
                (readName.Length > 0 || biz.Verdict == ScanChecks.BizNoVerdict.NotFound))
            {
                var newButton = MakeChipButton(newButtonText, Color.FromArgb(236, 253, 245), Color.FromArgb(6, 95, 70));
                // ScanPrefillOrNull runs at click time, so it uses whatever scan is current at
                // that moment.
                newButton.Click += (_, _) => CreatePartner(ScanPrefillOrNull());
                _partnerMatchRow.Controls.Add(newButton);
            }
            // The manual pick button is added only in the warning cases.
            if (warn)
            {
                var pick = MakeChipButton("기존 매입처 선택(F2)", Color.White, UiTheme.TextSecondary);
                pick.Click += (_, _) => PickPartner();
                _partnerMatchRow.Controls.Add(pick);   // 칩이 후보를 놓쳤을 때 빠져나갈 길
            }
        }
        finally
        {
            _partnerMatchRow.ResumeLayout();
        }
    }

    // 원장에 번호가 비어 있는 매입처에 OCR이 읽은 번호를 저장할지 묻는다 — 저장되면 다음부터 번호로 인식된다.
    private void OfferSaveBizNo(Partner partner, ScanChecks.BizNoResult biz)
    {
        // This guard repeats the caller's condition, so the method does nothing unless the number
        // was not found.
        if (biz.Verdict != ScanChecks.BizNoVerdict.NotFound)
        {
            return;
        }
        // The prompt is appended after the controls already in the row, without clearing them.
        _partnerMatchRow.SuspendLayout();
        try
        {
            var ask = new StandardIconLabel
            {
                Text = "이 매입처에 사업자번호 " + biz.Formatted + "을 저장할까요?", AutoSize = true, Font = MatchButtonFont,
                ForeColor = UiTheme.TextSecondary, Padding = new Padding(10, 6, 4, 0),
            };
            var save = MakeChipButton("저장", Color.FromArgb(239, 246, 255), Color.FromArgb(30, 64, 175));
            save.Click += (_, _) =>
            {
                // The with expression saves a copy of the partner with only the digits of the
                // formatted number. The cache is then reloaded so the next resolution can match on
                // the new number.
                _db.SavePartner(partner with { BusinessNumber = ScanChecks.Digits(biz.Formatted) });
                _partnerHint.Text = "✔ 사업자번호를 저장했습니다 — 이제 이 매입처는 번호로 바로 인식됩니다";
                _supplierCache = _db.GetPartners(PartnerKind.Supplier);
            };
            _partnerMatchRow.Controls.Add(ask);
            _partnerMatchRow.Controls.Add(save);
        }
        finally
        {
            _partnerMatchRow.ResumeLayout();
        }
    }

    /// <summary>
    /// Every chip shares the same font, height and margin, so buttons from different calls line up
    /// in one row.
    /// </summary>
    private static Button MakeChipButton(string text, Color back, Color fore)
        => new StandardActionButton
        {
            Text = text, AutoSize = true, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = fore,
            // 칩줄의 단추는 한 글씨로 맞춘다
            Font = MatchButtonFont, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 4, 0),
            FlatAppearance = { BorderColor = UiTheme.Border },
        };

    // 스캔 건 사진의 실제 파일 위치
    private string? ResolveScanPath(AutoScanItem? item)
        => ScanImagePath.Resolve(item, _db);
    /// <summary>
    /// This overload resolves a stored path string, where the other overload resolves from an item.
    /// </summary>
    private string? ResolveScanPath(string? storedPath)
        => ScanImagePath.Resolve(storedPath, _db);

    /// <summary>
    /// The test hook exposes the resolved path of the current item.
    /// </summary>
    internal string? ResolvedCurrentImagePathForTest => ResolveScanPath(_current);

    /// <summary>
    /// The viewer, the PDF paging fields and the page button are all reset first, so no failure
    /// path below can leave the previous item's pages active.
    /// </summary>
    private void LoadImage(string path)
    {
        var resolved = ResolveScanPath(path);
        // If resolution fails, the raw path is remembered instead, and OpenLargeViewer uses it as
        // a fallback.
        _lastLoadedImagePath = resolved ?? path;
        _viewer.SetImage(null);
        _viewer.Text = "왼쪽 목록에서 스캔 건을 선택하면 사진이 여기에 보입니다";
        _viewer.PageLabel = "";
        _pagePdf = null;
        _pageCount = 0;
        _pageIndex = 0;
        _pageButton.Visible = false;
        ShowPastePanel(false);
        if (resolved is null)
        {
            _viewer.Text = ScanImagePath.MissingNotice(path);
            _viewer.Invalidate();
            SyncZoomPopupIfOpen();
            return;
        }

        try
        {
            // A text file is rendered as an image 960 pixels wide instead of being decoded as a
            // picture.
            if (resolved.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                _viewer.SetImage(UiHelpers.RenderTextImage(File.ReadAllText(resolved, Encoding.UTF8), 960));
                SyncZoomPopupIfOpen();
            }
            else
            {
                // The page count comes from the current item only when this path, raw or resolved,
                // is that item's image path. Any other image counts as 0 pages.
                var pageCount = _current is not null &&
                    (string.Equals(_current.ImagePath, path, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(_current.ImagePath, resolved, StringComparison.OrdinalIgnoreCase))
                    ? PhoneLink.PageCount(_current)
                    : 0;
                // 여러 장 명세서는 더 큰 상한으로 읽는다
                var img = ScanImagePath.LoadPreviewWithFallback(resolved, pageCount > 1 ? 9000 : 3200, 3200);
                // 긴 한 장짜리 명세서는 원본에 가깝게 다시 읽는다
                if (img is not null && pageCount <= 1 && Math.Max(img.Width, img.Height) >= 3180 &&
                    Math.Min(img.Width, img.Height) > 0 && (double)Math.Max(img.Width, img.Height) / Math.Min(img.Width, img.Height) >= 2.1)
                {
                    // A single page whose long side reached about the 3200 cap, with an aspect
                    // ratio of at least 2.1, is reloaded at up to 9000. For example, 3200×1400 has
                    // a ratio of 2.29 and is reloaded, while 3200×2000 has a ratio of 1.6 and is
                    // not.
                    var original = UiHelpers.LoadPreviewImage(resolved, 9000);   // 장축 최대 9,000px로 보기
                    // The first image is disposed only when the larger load succeeded. Otherwise
                    // it stays on screen.
                    if (original is not null) { img.Dispose(); img = original; }
                }
                // null: 사진을 열지 못한 경우
                if (img is null)
                {
                    _viewer.Text = ScanImagePath.UnreadableNotice(path);
                    _viewer.Invalidate();
                    SyncZoomPopupIfOpen();
                    return;
                }
                _viewer.SetImage(img);
                if (pageCount > 1)
                {
                    // 장별 보기는 스캔완료 건에만
                    if (_current is { Status: "스캔완료" } && !TradeLink.IsXdocScan(_current))
                    {
                        // The label is set before the PDF check, so it stays as plain "continues
                        // below" when page-by-page viewing is not enabled.
                        _viewer.PageLabel = $"{pageCount}장 · 아래로 이어짐";
                        var pdf = Path.ChangeExtension(resolved, ".pdf");
                        if (File.Exists(pdf))
                        {
                            // An unreadable PDF counts as 0 pages. Taking the minimum with the
                            // item's count keeps paging within both sources.
                            var pdfPages = Math.Min(pageCount, SafePdfPageCount(pdf));
                            if (pdfPages > 1 && !LooksStitched(img, pdf))
                            {
                                // These fields drive the page button. The index starts at 0, which
                                // matches the highlight rule that boxes belong to the first page.
                                _pagePdf = pdf;
                                _pageCount = pdfPages;
                                _pageIndex = 0;
                                _pageButton.Visible = true;
                                _viewer.PageLabel = $"1/{pdfPages}장 · 오른쪽 [다음 장]";
                            }
                        }
                    }
                }
                SyncZoomPopupIfOpen();   // 열린 크게 보기 창도 방금 고른 건으로 갈아 끼운다
            }
        }
        catch (Exception)
        {
            // Any exception while loading shows the unreadable notice. The paging fields keep the
            // reset values set at the top of the method.
            _viewer.Text = ScanImagePath.UnreadableNotice(path);
            _viewer.Invalidate();
        }
    }

    /// <summary>
    /// This wraps DocCabinet.PdfPageCount and returns 0 instead of throwing.
    /// </summary>
    private static int SafePdfPageCount(string pdf)
    {
        try { return DocCabinet.PdfPageCount(pdf); }
        catch (Exception) { return 0; }   // 손상된 PDF는 장별 보기를 넘어간다
    }

    /// <summary>
    /// These test hooks expose the paging state.
    /// </summary>
    internal int ScanPageCountForTest => _pageCount;
    internal int ScanPageIndexForTest => _pageIndex;

    private void RotateImage(int degrees)
    {
        if (_viewer.Image is null)
        {
            return;
        }

        // Adding 360 keeps the result non-negative for any step down to -360. For example, 0 with
        // -90 gives (0 - 90 + 360) % 360 = 270.
        _rotation = (_rotation + degrees + 360) % 360;
        _viewer.Rotation = _rotation;
        // The highlight and the popup are refreshed after the angle changes.
        UpdateHighlight();
        SyncZoomPopupIfOpen();   // 크게 보기 창도 돌린 각도로 다시 보이게
    }

    private void ToggleBoxHighlight()
    {
        // After the flag is flipped, UpdateBoxToggle refreshes the related toggle.
        _viewer.ShowHighlight = !_viewer.ShowHighlight;
        UpdateBoxToggle();
    }

    // 표에서 고른 품목 행의 추출 상자를 사진 위에 표시(선택한 사진 건의 추출이 있을 때만)
    private void UpdateHighlight()
    {
        // Highlight updates are skipped while the grid is being filled.
        if (_loadingGrid)
        {
            return;
        }
        DataGridViewRow? gridRow = null;
        try
        {
            // Reading CurrentRow can throw InvalidOperationException, and that case is treated as
            // having no row.
            gridRow = _items.CurrentRow;
        }
        catch (InvalidOperationException)
        {
        }
        // A box is drawn only on the first page, and only when its decoded scan id equals the
        // current item's id, so a box from another scan is never drawn.
        if (gridRow is not null && !gridRow.IsNewRow && _current is not null && _pageIndex == 0  // 상자는 첫 장의 그림이다
            && ScanChecks.TryDecodeBox(Str(gridRow, "Box"), out var rect, out var boxScanId) && boxScanId == _current.Id)
        {
            // 확신도가 낮은 품목(0.70 미만)의 상자는 주황으로 강조해 "다시 확인하세요"를 알린다.
            var conf = ConfidenceOf(gridRow);
            // A confidence of 0 counts as unknown and stays gold. For example, 0.65 turns orange,
            // while 0.70 stays gold.
            var color = conf > 0 && conf < 0.7 ? HighlightOrange : HighlightGold;
            _viewer.Highlight(rect, color, true);
            _zoomPopup?.SyncHighlight(rect, color);
        }
        else
        {
            // Clearing passes a null rectangle to both the viewer and the popup.
            _viewer.Highlight(null, HighlightGold, false);
            _zoomPopup?.SyncHighlight(null, HighlightGold);
        }
    }

    private void OpenLargeViewer()
    {
        // Without a loaded image, the user gets a message and no window opens.
        if (_viewer.Image is null)
        {
            MessageBox.Show(this, "크게 볼 스캔 건이나 사진을 먼저 선택해 주세요.", "크게 보기");
            return;
        }

        // The path falls back from the resolved path, to the last loaded path, to the stored path.
        var path = ResolveScanPath(_current) ?? _lastLoadedImagePath ?? _current?.ImagePath;
        string title;
        // The title uses the scanned partner name when one is present, and the partner text box
        // otherwise.
        title = _current?.PartnerName is { Length: > 0 } nm ? nm : _partner.Text;
        // 별도 창으로 띄운다
        ScanZoomForm.ShowOrUpdate(FindForm(), ref _zoomPopup, _viewer.Image, title, path,
            _viewer.Rotation, _viewer.HighlightRect, _viewer.HighlightColor, OnImageClicked, focusWindow: true);
    }

    /// <summary>
    /// A candidate is another finished text scan, not an xdoc, with a result, received within 40
    /// minutes of the image. Candidates are sorted nearest first: a scan 30 minutes away qualifies
    /// and one 41 minutes away does not.
    /// </summary>
    internal static List<AutoScanItem> PairCandidates(IEnumerable<AutoScanItem> items, AutoScanItem image) => items
        .Where(x => x.Id != image.Id &&
                    x.Status == "스캔완료" &&                   // 판독이 끝난 텍스트 건만
                    IsTextOrder(x) &&
                    !TradeLink.IsXdocScan(x) &&
                    !string.IsNullOrWhiteSpace(x.ResultJson) &&  // 판독 결과가 있는 건만
                    Math.Abs((x.ScanDate - image.ScanDate).TotalMinutes) <= 40)   // 받은 시각이 40분 이내
        .OrderBy(x => Math.Abs((x.ScanDate - image.ScanDate).TotalMinutes))
        .ToList();

    // 왼쪽 목록에서 id의 건을 찾아 고른다
    private bool SelectTreeItem(long id)
    {
        // Only the second tree level is searched, which is where the scan item nodes sit.
        foreach (TreeNode parent in (IEnumerable)_tree.Nodes)
        {
            foreach (TreeNode node in parent.Nodes)
            {
                if (node.Tag is AutoScanItem i && i.Id == id)
                {
                    _tree.SelectedNode = node;
                    node.EnsureVisible();
                    return true;
                }
            }
        }
        return false;
    }

    // 왼쪽 목록의 스캔 건 노드를 목록 순서대로
    private List<TreeNode> ScanNodesInOrder() => _tree.Nodes.Cast<TreeNode>()
        .SelectMany(p => p.Nodes.Cast<TreeNode>()).Where(n => n.Tag is AutoScanItem).ToList();

    // 다음에 할 건: 지금 건 뒤의 스캔완료 건 → 앞쪽 스캔완료 건 → 없으면 0
    private long FindNextPendingId(long currentId)
    {
        // If the current id is not found, idx is -1 and Skip(0) searches the whole list. Take the
        // list A, B (current), C (finished): the result is C. If nothing finished comes after B,
        // the search wraps to the first finished item before it, and it returns 0 when there is
        // none.
        var scanItems = ScanNodesInOrder().Select(n => (AutoScanItem)n.Tag!).ToList();
        var idx = scanItems.FindIndex(x => x.Id == currentId);
        var next = scanItems.Skip(idx + 1).FirstOrDefault(x => x.Status == "스캔완료" && x.Id != currentId)
            ?? scanItems.FirstOrDefault(x => x.Status == "스캔완료" && x.Id != currentId);
        return next?.Id ?? 0L;
    }
}
