using System.Text.Json;

namespace JalvaTec;

/// <summary>주문입력 페이지 — 거래처/주문일/주문장 텍스트를 입력하여 주문을 등록한다.</summary>
sealed partial class OrderInputPage : UserControl, IPageActivated
{
    /// <summary>긴 AI 동안 입력 영역을 잠그고 진행 표시를 보인다 — 손님이 접수·읽기 단추를
    /// 다시 누르거나 그 사이 표에 입력하면 두 갈래가 섞여 엉키는 것을 막는다(합의: 인식중 다른
    /// 버튼 비활성).</summary>
    private void SetScanBusy(bool busy, string text = "")
    {
        // Visibility is saved only on the idle-to-busy edge. The scan loop calls this once per
        // page, and saving again would record the already hidden (false, false) state, so the
        // inputs would stay hidden afterwards.
        if (busy && !_scanBusy)
        {
            _busyHidden = (_orderText.Visible, _parsed.Visible);
            _orderText.Visible = false;
            _parsed.Visible = false;
        }
        else if (!busy && _scanBusy)
        {
            // Restores exactly what was visible before locking. When not busy, a repeated call
            // skips this branch, so the second SetScanBusy(false) in the outer finally changes
            // nothing here.
            _orderText.Visible = _busyHidden.Text;
            _parsed.Visible = _busyHidden.Grid;
        }
        _scanBusy = busy;
        _busyLabel.Text = text;
        _busyLabel.Visible = busy;
        if (busy) _busyLabel.BringToFront();
        if (_actionButtons != null) _actionButtons.Enabled = !busy;
        if (_saveButton != null) _saveButton.Enabled = !busy;
        if (_draftButton != null) _draftButton.Enabled = !busy;
        // Paints the label now. The caller goes straight on to work that keeps the message loop
        // from painting it.
        _busyLabel.Refresh();   // 잠금 사실을 먼저 그림으로 보낸다(긴 작업 전)
    }

    internal bool ScanBusyForTest => _scanBusy;
    internal string BusyTextForTest => _busyLabel.Visible ? _busyLabel.Text : "";
    internal void SetScanBusyForTest(bool busy) =>
        SetScanBusy(busy, busy ? "🔎 AI가 주문서를 읽는 중입니다" : "");

    private async Task RunAiScanAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "PC의 주문서 PDF·팩스·사진 선택 — 여러 장은 Ctrl·Shift를 누른 채 선택하세요",
            Filter = "PDF·사진 파일|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff|PDF 파일|*.pdf|사진 파일|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileNames.Length == 0) return;
        // This asks only when the offline mock is active and a license key is set. Yes switches
        // the provider to "auto", and No goes on with the mock.
        if (AiVisionService.ResolveProvider(_db) is OfflineVisionProvider &&
            _db.GetSetting("license.key", "").Trim().Length > 0 && !SuppressPromptsForTest)
        {
            var api = MessageBox.Show(this,
                "AI 설정이 '오프라인 모의'(연습용 가짜 결과)로 되어 있어 실제 주문서를 읽지 않습니다.\n\n" +
                "[예] 회사 서버 AI로 바꾸고 읽기   [아니요] 연습용으로 그대로   [취소] 그만두기\n" +
                "(8.시스템 > 환경설정 > AI 공급자에서도 바꿀 수 있습니다)",
                "AI 인식", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
            if (api == DialogResult.Cancel) return;
            if (api == DialogResult.Yes) _db.SaveSetting("ai.provider", "auto");
        }
        if (!AiConsent.EnsureInteractive(this, _db)) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            // 이 PC 폴더의 주문서 PDF·팩스도 입력받는다(사장님: 팩스 PDF도 주문서 확장자).
            var pages = new List<string>();
            // Sorted by file name so page order does not depend on the order files were clicked.
            foreach (var file in dialog.FileNames.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase))
            {
                var prepared = await PcScanDocument.PrepareManyAsync(this, file);
                // Cancelling one file abandons the whole selection, including pages already
                // prepared.
                if (prepared is null) return;   // 암호 PDF를 푸는 중 취소함
                pages.AddRange(prepared);
            }
            if (pages.Count == 0) return;
            // Checked after preparation, since one PDF can expand into many pages.
            if (pages.Count > MaxScanPages)
            {
                MessageBox.Show(this, $"한 번에 {MaxScanPages}장(쪽)까지 읽을 수 있습니다. 지금 {pages.Count}장 — 나누어 선택해 주세요.", "PDF·사진 인식");
                return;
            }
            // AI결과 채우기는 표 전체를 교체하는 동작. 작성 중 내용이 있으면 확인.
            if (_parsed.Rows.Count > 0 &&
                MessageBox.Show(this, "현재 입력 내용을 새 인식 결과로 바꿀까요? 저장하지 않은 내용은 사라집니다.",
                    "새 문서 인식", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            if (!AiUsagePolicy.Confirm(this, _db, pages.Count)) return;
            var results = new List<(GeminiScanResult Result, string ImagePath)>();
            var failures = new List<string>();
            try
            {
                for (int i = 0; i < pages.Count; i++)
                {
                    SetScanBusy(true, "🔎 AI가 주문서를 읽는 중입니다" + (pages.Count > 1 ? $" ({i + 1}/{pages.Count}장)" : "") + "\n\n한 장에 10초쯤 걸립니다 — 끝날 때까지 기다려 주세요\n(그동안 다른 단추는 잠가 두었습니다)");
                    // With one page the filter is false, so the error reaches the outer catch and
                    // the whole scan stops with its message. With several pages, a failed page is
                    // only listed and the rest go on.
                    try { results.Add((await GeminiScanService.ScanAsync(_db, pages[i], "sale"), pages[i])); }
                    catch (Exception exception) when (pages.Count > 1)
                    {   // 여러 장: 한 장의 인식 실패로 모두 버리지 않는다 — 건너뛰고 알린다(합의)
                        failures.Add($"{i + 1}장({Path.GetFileName(pages[i])}): {exception.Message.Split('\n')[0]}");
                    }
                }
            }
            finally { SetScanBusy(false); }
            // This is reached only with several pages that all failed, so failures is non-empty
            // here.
            if (results.Count == 0)
            {
                MessageBox.Show(this, "읽은 장이 없습니다.\n" + string.Join("\n", failures), "AI스캔 실패");
                return;
            }
            // 거래처가 다른 장은 묶지 않고 거래처마다 따로 — 합치면 남의 품목에 엉뚱한 거래처가 붙어 저장돼 정리가 안 된다(2026-07-19 실제 일).
            var groups = StoreColumnOrders.Groups(results);
            // Registration runs before applying because ApplyScanGroups pairs scans[i] with
            // groups[i] by index.
            var scans = RegisterPcScans(groups, results.Count);
            ApplyScanGroups(groups, scans);
            if (failures.Count > 0)
            {
                MessageBox.Show(this,
                    $"{results.Count}장은 읽었고 {failures.Count}장은 읽지 못했습니다(읽은 장만 표에 올렸습니다).\n\n" + string.Join("\n", failures),
                    "PDF·사진 인식");
                // Returns early, so the multi-customer toast is not shown when some pages failed.
                return;
            }
            // 거래처가 여럿이면 거래처마다 따로 저장된다 — 끝나면 알린다.
            if (groups.Count > 1 && !SuppressPromptsForTest)
            {
                UiHelpers.ShowToast(this,
                    $"📥 {groups.Count}곳({string.Join(", ", groups.Select(g => g.Name.Length > 0 ? g.Name : "거래처 미인식"))})을 매입 수신함에도 '대기'로 넣었습니다 — 저장하면 그 건만 처리완료",
                    UiHelpers.SaleColor, 8000);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "AI스캔 실패");
        }
        finally
        {
            SetScanBusy(false);
            Cursor = Cursors.Default;
        }
    }

    /// <summary>PC에서 읽은 주문서를 텔레그램과 같은 처리 대기 목록에 넣는다 — 저장 시 그 건을
    /// 주문처리완료로 돌리려면 AutoScanItem 행이 있어야 한다
    /// (사장님: '주문서 인식 & 요청'에 넣어 합쳐진 내용을 주문 처리하고 처리완료 표시).</summary>
    private List<AutoScanItem> RegisterPcScans(IReadOnlyList<StoreColumnOrders.ScanGroup> groups, int pageCount)
    {
        var now = DateTime.Now;
        var memoBase = $"PC {now:MM-dd HH:mm} · {pageCount}장 인식";
        var registrations = new List<AutoScanItem>();
        foreach (var g in groups)
        {
            // Where a line has no Amount, qty × price is used instead. For example, 3 × 1500 gives
            // 4500. The total is written into the result before it is serialized, so the stored
            // JSON carries it.
            var amount = g.Result.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);
            g.Result.TotalAmount = amount;
            var date = ScanChecks.NormalizeScanDate(g.Result.Date, now, out var reason);
            var memo = reason == null ? memoBase : ScanChecks.AppendCheckReasons(memoBase, [reason]);
            var scan = new AutoScanItem(0, "sale", date, g.Name, g.Page,
                "스캔완료", amount, JsonSerializer.Serialize(g.Result), memo);
            scan = scan with { Id = _db.SaveAutoScanItem(scan) };
            _db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, "이 PC", Path.GetFileName(g.Page),
                                                            "대기",
                                                            $"{(g.Name.Length == 0 ? "거래처 미인식" : g.Name)} / {g.Result.Items.Count}품목",
                                                            memo, "sale", "pc"));
            registrations.Add(scan);
        }
        return registrations;
    }

    /// <summary>대기 중인 묶음과 수신 사진 건을 목록으로 보여주고, 고른 것을 지금 보이는 입력 위에 이어붙인다.</summary>
    private void AppendOtherPending()
    {
        if (_scanBusy) return;
        var choicesWithActions = new List<(string, Action)>();
        for (int i = 0; i < _pendingSheets.Count; i++)
        {
            if (i == _sheetIndex) continue;
            var index = i;   // 클로저가 캡처하는 값 — 루프 변수를 직접 잡지 않는다
            var sheet = _pendingSheets[index];
            var who = sheet.BuyerHint.Length > 0 ? sheet.BuyerHint
                : sheet.PartnerHint.Length > 0 ? sheet.PartnerHint : "거래처 미인식";
            var lines = OrderTextParser.Parse(sheet.Text).Count;
            choicesWithActions.Add(($"📄 대기 묶음 {index + 1}/{_pendingSheets.Count} · {who} ({lines}줄)",
                () => AppendSheet(index)));
        }
        var currentId = _currentInboxScan?.Id ?? 0;
        var sheetScanIds = _sheetScans.Where(x => x != null).Select(x => x!.Id).ToHashSet();
        // Excludes the scan on screen, scans tied to pending sheets and scans already merged, so
        // one scan cannot be appended twice. The list is capped at 30.
        foreach (var scan in PendingInboxScans(_db)
                     .Where(x => x.Id != currentId && !sheetScanIds.Contains(x.Id)
                         && _mergedScans.All(m => m.Id != x.Id)).Take(30))
        {
            var who = scan.PartnerName.Length > 0 ? scan.PartnerName : "거래처 미인식";
            // Source is inferred from the memo prefix. "PC " matches the memoBase written by
            // RegisterPcScans.
            var source = scan.Memo.StartsWith("PC ", StringComparison.Ordinal) ? "💻 PC"
                : scan.Memo.StartsWith("텔레그램") ? "✈ 텔레그램" : "📱 폰";
            choicesWithActions.Add(($"📲 수신 건 · {who} · {source} {scan.ScanDate:MM-dd}", () => AppendInboxScan(scan)));
        }
        if (choicesWithActions.Count == 0)
        {
            MessageBox.Show(this, "붙일 다른 건이 없습니다.\n(대기 중인 묶음이나 아직 저장하지 않은 수신사진 건만 붙일 수 있습니다)", "이어붙이기");
            return;
        }
        int choice;
        if (AppendPickForTest != null)
        {
            choice = AppendPickForTest(choicesWithActions.Select(c => c.Item1).ToList());
        }
        else
        {
            // 선택창 — 아래에 붙이기 / 위에 붙이기 / 취소.
            var form = new FitDialogForm { Text = "⊕ 이어붙이기 — 지금 표 아래에 붙일 건",
                ClientSize = new Size(560, 380), StartPosition = FormStartPosition.CenterParent,
                Font = UiHelpers.BaseFont, BackColor = Color.White, MinimizeBox = false, MaximizeBox = false };
            try
            {
                var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 10.5f), IntegralHeight = false };
                list.Items.AddRange(choicesWithActions.Select(c => (object)c.Item1).ToArray());
                list.SelectedIndex = 0;
                var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                var okBottom = UiHelpers.PrimaryButton("⤓ 아래에 붙이기");
                // The button sets the placement, and the caller reads it after the action runs. A
                // double-click appends at the bottom.
                okBottom.Click += (_, _) => { _appendOnTop = false; form.DialogResult = DialogResult.OK; };
                var okTop = UiHelpers.SoftButton("⤒ 위에 붙이기");
                okTop.Click += (_, _) => { _appendOnTop = true; form.DialogResult = DialogResult.OK; };
                var cancel = UiHelpers.SoftButton("취소");
                cancel.Click += (_, _) => { form.DialogResult = DialogResult.Cancel; };
                actions.Controls.Add(okBottom); actions.Controls.Add(okTop); actions.Controls.Add(cancel);
                list.DoubleClick += (_, _) => { _appendOnTop = false; form.DialogResult = DialogResult.OK; };
                form.Controls.Add(list);
                form.Controls.Add(actions);
                form.AcceptButton = okBottom;
                form.CancelButton = cancel;
                if (form.ShowDialog(FindForm()) != DialogResult.OK || list.SelectedIndex < 0) return;
                choice = list.SelectedIndex;
            }
            finally { form.Dispose(); }
        }
        if (choice < 0 || choice >= choicesWithActions.Count) return;
        // Counted before the action runs. Appended rows are assumed to land right after the
        // existing filled rows, at indices oldRows onward.
        var oldRows = FilledRowCount();
        // 항목이 위치까지 함께 고른다 — 어느 쪽에 붙일지 두 번 묻지 않고 한 번에 정한다(사장님 결정)
        choicesWithActions[choice].Item2();
        if (_appendOnTop || AppendOnTopForTest)
        {
            // Math.Max keeps the range non-negative if the filled count did not grow.
            var added = Enumerable.Range(oldRows, Math.Max(0, FilledRowCount() - oldRows))
                .Select(i => _parsed.Rows[i]).ToList();
            // int.MinValue as the target position puts the rows at the very top.
            MoveOrderRows(added, int.MinValue);   // 가장 위로
        }
        _appendOnTop = false;   // 한 번 쓰고 되돌린다 — 다음 이어붙이기에 남지 않게
    }

    /// <summary>
    /// Counts rows with a non-blank Name, excluding the new-row placeholder.
    /// </summary>
    private int FilledRowCount() => _parsed.Rows.Cast<DataGridViewRow>()
        .Count(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)));

    internal void AppendOtherPendingForTest() => AppendOtherPending();

    /// <summary>대기 목록의 한 묶음을 지금 화면에 붙인다 — 인식 없이 수동으로 나눈 묶음의 변환.
    /// 붙이기는 하되 아직 꺼내지지 않은 거래처 묶음은 "대기" 상태로 드러낸다(합의: 숨기지 않음).</summary>
    private void AppendSheet(int index)
    {
        // The sheet is read before removal. _sheetScans runs parallel to _pendingSheets but may be
        // shorter, hence the bound check.
        var sheet = _pendingSheets[index];
        ApplyOrderText(sheet.Text, append: true);
        if (index < _sheetScans.Count)
        {
            var scan = _sheetScans[index];
            if (scan != null) _mergedScans.Add(scan);   // 저장 때 같은 방식으로 처리완료
            // Both lists drop the same index so they stay aligned.
            _sheetScans.RemoveAt(index);
        }
        _pendingSheets.RemoveAt(index);
        // Keeps _sheetIndex pointing at the sheet still on screen when an earlier sheet is
        // removed.
        if (index < _sheetIndex) _sheetIndex--;
        if (_pendingSheets.Count <= 1)
        {
            // 하나만 남으면 대기 목록도 해제 — 남은 것도 이어붙이기로 붙은 것이므로 처리완료 대상
            var last = _sheetScans.Count > 0 ? _sheetScans[0] : null;
            _pendingSheets.Clear();
            _sheetScans.Clear();
            _sheetIndex = 0;
            if (_currentInboxScan == null) _currentInboxScan = last;
        }
        UpdateSheetBanner();
    }

    /// <summary>수신함에서 고른 건(폰 사진 등)의 인식 결과를 이 화면에 붙인다.
    /// 붙는 그 건도 저장하면 주문처리완료 — 명세 붙여넣기와 같은 방식(사장님 운영:
    /// PC 화면에 수신함 건을 보여주고 합쳐 한 번에 저장·처리완료). 거래처는 바꾸지 않는다.</summary>
    private void AppendInboxScan(AutoScanItem scan)
    {
        // Reply sale drafts are refused here, whether one is already open or one is being
        // appended. They must be opened alone to check item links per customer.
        if (_poSaleSource != null || scan.Memo.StartsWith("발주 회신 매출 초안 "))
        {
            MessageBox.Show(this, "회신 매출 초안은 단독으로 열어 거래처별 품목 연결을 확인해 주세요.", "품목 매칭");
            return;
        }
        try
        {
            var result = JsonSerializer.Deserialize<GeminiScanResult>(scan.ResultJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (result == null) return;
            // RawText가 있으면 그대로 집어넣기 — 원본 명세를 그대로 누른 것이 입력과 같다:
            string text;
            // RawText wins when present. Otherwise the sheet is rebuilt from a single group with
            // an empty name, so the current customer is not replaced.
            text = result.RawText is { Length: > 0 } rawText ? rawText
                : StoreColumnOrders.SheetsText([new StoreColumnOrders.ScanGroup("", result, scan.ImagePath)]);
            ApplyOrderText(text, append: true);
            // Added only after the text was applied. A JSON failure leaves the scan unmerged.
            _mergedScans.Add(scan);
        }
        catch (JsonException)
        {
            MessageBox.Show(this, "그 건의 인식 결과를 읽지 못했습니다.", "이어붙이기");
        }
    }

    /// <summary>AI스캔 결과를 거래처별로 주문항목(파싱 표)에 채운다.</summary>
    private void ApplyScanGroups(IReadOnlyList<StoreColumnOrders.ScanGroup> groups,
                                  IReadOnlyList<AutoScanItem?> scans)
    {
        if (groups.Count == 0) return;
        // A single customer skips the sheet split and links scans[0] directly.
        if (groups.Count == 1)
        {
            ApplyScanResult(groups[0].Result);
            _currentInboxScan = scans.Count > 0 ? scans[0] : null;
            ShowSaleScanImage(_currentInboxScan?.ImagePath, _currentInboxScan?.PartnerName);
            return;
        }
        // 거래처가 갈린다 — 붙여넣기 명세와 같은 거래처별 시트 묶음으로 쪼갠다:
        // 한 건에 다른 집의 품목을 엉뚱하게 담아 저장하지 않는다.
        ApplyOrderTextOrSheets(StoreColumnOrders.SheetsText(groups));
        _offlineMockScan = groups.Any(g => g.Result.Provider == "offline");
        // Scans are linked to sheets only when the split produced exactly one sheet per group.
        // Otherwise _sheetScans is left as it was.
        if (_pendingSheets.Count == groups.Count && scans.Count == groups.Count)
        {
            _sheetScans.Clear();
            _sheetScans.AddRange(scans);
            _currentInboxScan = _sheetScans[_sheetIndex];
            ShowSaleScanImage(_currentInboxScan?.ImagePath, _currentInboxScan?.PartnerName);
        }
    }

    internal void ApplyScanGroupsForTest(IReadOnlyList<(GeminiScanResult Result, string Page)> pages, bool register)
    {
        var groups = StoreColumnOrders.Groups(pages);
        // Without registration, a list of nulls of the same length keeps the index pairing.
        ApplyScanGroups(groups, register ? RegisterPcScans(groups, pages.Count) : groups.Select(_ => (AutoScanItem?)null).ToList());
    }

    internal void ApplyScanResultsForTest(IReadOnlyList<GeminiScanResult> results) =>
        ApplyScanGroupsForTest(results.Select((r, i) => (r, $"page{i + 1}.jpg")).ToList(), register: false);

    private void ApplyScanResult(GeminiScanResult result)
    {
        if (result.Provider == "po-sale")
        {
            ApplyPoSaleDraft(result, null);   // 수신함에서 고른 발주회신 건(JSON 안에 출처가 있다)
            return;
        }
        _poSaleSource = null;
        string? textSheet = StoreColumnOrders.SheetsTextFromScan(result);
        if (textSheet != null)
        {
            // ApplyOrderTextOrSheets may clear the link. The inbox scan that was open is put back
            // only if nothing replaced it.
            var pasteScan = _currentInboxScan;
            ApplyOrderTextOrSheets(textSheet);
            if (_currentInboxScan == null) _currentInboxScan = pasteScan;   // 수신함 건은 연결 유지
            _offlineMockScan = result.Provider == "offline";
            return;
        }
        _offlineMockScan = result.Provider == "offline";

        if (!string.IsNullOrWhiteSpace(result.PartnerName))
        {
            var exact = StoreColumnOrders.Match(_stores, result.PartnerName).Unique;
            // Only a single exact match is selected automatically. Otherwise candidates are shown:
            // exact matches first, then fuzzy ones at or above FuzzyCutoff by score, de-duplicated
            // by Id, at most 8.
            if (exact.Count == 1)
            {
                if (_selectedStoreId != exact[0].Id) SelectStore(exact[0]);
            }
            else
            {
                var top = _stores.Select(s => (Store: s, Score: GeminiScanService.NameSimilarity(result.PartnerName, s.Name)))
                    .Where(x => x.Score >= FuzzyCutoff)
                    .OrderByDescending(x => x.Score)
                    .Select(x => x.Store);
                var matches = exact.Concat(top).DistinctBy(s => s.Id).Take(8).ToList();
                ShowMatches(matches, "AI가 읽은 이름: " + result.PartnerName + " — 같은 매출처 없음");
            }
        }

        // 주문 번호·메모 같은 숫자열을 날짜로 착각하는 경우가 왕왕 있었다 — 합리 범위
        // 안일 때만 날짜관(주문일·출고일·목록 기간)에 넣는다(합의 안건 12).
        if (ScanChecks.PlausibleOrderDate(result.Date, DateTime.Today, out var dateNote) is { } plausibleDate)
            _date.Value = plausibleDate;
        if (dateNote != null)
        {
            _deliveryDateNote = "⚠ " + dateNote;
            UiHelpers.ShowToast(this, _deliveryDateNote, Color.FromArgb(180, 83, 9), 15000);
        }

        // The grid is replaced, so every per-row tracking set is cleared with it.
        _parsed.Rows.Clear();
        _editedRows.Clear();
        _manualPriceRows.Clear();
        _pasteBatch.Clear();
        _dupRows.Clear();
        _cornerHints.Clear();
        _pasteBatchSeq = 1;   // 첫 인식: 신규 품목 판정 없음(pasteSeq>1 조건)
        var allProducts = _db.GetActiveProducts("");
        // 발주서 인식이라도 표지의 '매출코너' 글자가 재확인되면 그 표지가 적힌 품목은 따로 담는다
        // — 표지는 인식 판단보다 우선한다(합의, 현장교육 예측실패).
        var cornerNames = HeaderCornerNames();
        // 거래처 명칭에 지점·코너가 있으면 발주서 줄의 코너 표지가 없을 때 그 코너로 담는다.
        var currentCorner = cornerNames.Count > 0
            ? CornerTools.FindCornerInPartnerLine(result.PartnerName ?? "", cornerNames) : "";
        var ignoredCorners = HeaderStoreNames();
        // Paired with EndPriceMemo in finally so the memo scope closes even if adding a row
        // throws.
        BeginPriceMemo();
        try
        {
            foreach (var item in result.Items)
            {
                // A header line adds no item. It only switches the corner for the lines that
                // follow, and the corner carries over until the next header or section.
                var headerCorner = cornerNames.Count > 0 ? CornerTools.FindHeaderCorner(item.Name, cornerNames, ignoredCorners) : "";
                if (headerCorner.Length > 0)
                    currentCorner = headerCorner;
                else
                {
                    // VLM은 큰 표지를 품목 줄의 코너 열(Section)에 그대로 넣기도 한다 —
                    // 등록된 코너 표준명과 같은 표지면 그 표준명으로 맞춘다.
                    var section = (item.Section ?? "").Trim();
                    if (section.Length > 0)
                        currentCorner = cornerNames.FirstOrDefault(c => CornerTools.IsBareHeader(section, c)) ?? section;
                    // An unmatched section is kept as read.
                    ApplyPastedCorner(AddParsedRow(allProducts, item.Name, item.Quantity, item.UnitPrice, item.Spec, item.Unit, ""), currentCorner);
                }
            }
        }
        finally
        {
            EndPriceMemo();
        }

        RefreshDuplicateMarks();   // 저장된 주문·방금 담은 품목과 품목코드 같은 줄에 겹칩 표시
        ShowParsedGrid();
    }

    internal bool OfflineMockForTest => _offlineMockScan;
    internal void ApplyScanResultForTest(GeminiScanResult result) => ApplyScanResult(result);

    /// <summary>AI스캔이면 수신함 처리 대기 건에 저장(사장님 결정: '주문서 인식 & 요청'에 쌓아 둠).
    /// 아직 저장 전이면 이번 저장 때 그 건도 주문처리완료로 돌린다.</summary>
    internal void RegisterAiScanForTest(GeminiScanResult result, string path)
    {
        ApplyScanResult(result);
        // Must follow ApplyScanResult, because the saved total comes from CurrentTotal of the
        // refilled grid.
        RegisterAiScan(result, path);
    }

    private void RegisterAiScan(GeminiScanResult result, string path)
    {
        // Combines the chosen order date with the current time of day.
        var scan = new AutoScanItem(0, "sale", _date.Value.Date + DateTime.Now.TimeOfDay,
            result.PartnerName, path, "스캔완료", CurrentTotal(), JsonSerializer.Serialize(result), "AI스캔");
        _currentInboxScan = scan with { Id = _db.SaveAutoScanItem(scan) };
    }

    internal AutoScanItem? CurrentInboxScanForTest => _currentInboxScan;
    internal bool DuplicateInboxBlockedForTest { get; private set; }
}
