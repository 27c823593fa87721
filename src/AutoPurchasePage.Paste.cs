/*
 * Handles choosing the supplier and reading pasted input on the automatic purchase page. Supplier
 * candidates come from pasted or scanned text or from the create dialog, and they are adopted only
 * through SelectSupplier, which resets the price cache and recolors the rows when the supplier
 * actually changes. Clipboard input is tried in a fixed order: slip file, then image, then text.
 * Text is checked for raw receipt dumps and split into sheets, and each sheet's lines are parsed
 * into grid rows that are matched to products by barcode or by name and spec. A multi-sheet paste
 * is held in _pendingSheets with _sheetIndex, and the internal ForTest members expose page state
 * and drive these same paths.
 */
using System.Collections.Concurrent;

namespace JalvaTec;

/// <summary>자동 매입</summary>
sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>매입처 후보 목록에서 골라 확정한다.
    ///
    /// <para>후보는 raw 문자열이 아니라 이 메서드를 통해서만 채택해, "현재 매입처"와
    /// 이미 채워진 상품 행이 서로 어긋나는 일을 막는다.</para></summary>
    private void SelectSupplier(Partner supplier)
    {
        // This is computed before the id is overwritten, so the block below can tell a real change
        // from picking the same supplier again.
        bool partnerChanged = _selectedSupplierId != supplier.Id;
        _selectedSupplierId = supplier.Id;
        _partner.Text = supplier.Name;
        _partner.ForeColor = UiTheme.TextStrong;
        // 골랐을 때만 녹색으로 칠한다.
        _partner.BackColor = UiHelpers.PickedPartnerBack;
        _partnerSearch.Clear();
        // An empty list with no message hides the candidate buttons once a supplier is chosen.
        ShowSupplierMatches(new List<Partner>(), null, false);
        _partnerHint.Text = "✔ " + supplier.Name + " 선택됨";
        _partnerHint.ForeColor = Color.FromArgb(20, 83, 45);

        // Item candidates are rebuilt on every call, even when the supplier is unchanged.
        BuildItemCands();
        // 매입처만 바꿔 넣을 때 행은 되돌리지 않는다.
        if (partnerChanged)
        {
            // The partner id and the price cache are reset only on a real change, so reselecting
            // the same supplier keeps cached prices and leaves the row colors as they are.
            _currentPartnerId = supplier.Id;
            _priceCache.Clear();
            // While _selectingScan is set, the recolor, total and banner refresh are skipped here.
            if (!_selectingScan)
            {
                // 매입처가 바뀌면 행을 한 번에 다시 칠하고 합계도 맞춘다.
                RecolorAllRows();
                UpdateTotal();
                RefreshPdaBanner();
            }
        }
    }

    /// <summary>매입처 입력창에는 raw 문자열을 넣지 않는다. 비운다(저장은 차단됨).</summary>
    private void ClearSupplier() { ClearSupplier(focus: true); }

    /// <summary>검증용: 매입처 배경색.</summary>
    internal System.Drawing.Color PartnerBackForTest => _partner.BackColor;

    /// <summary>
    /// All three supplier ids go to 0, which is the "nothing selected" state that
    /// TryMatchSupplierFromText and ScanPrefillOrNull test for. Rows and the hint label are not
    /// touched, and the focus flag decides whether the search box takes focus.
    /// </summary>
    private void ClearSupplier(bool focus)
    {
        _selectedSupplierId = 0;
        _currentPartnerId = 0;
        _candPartnerId = 0;
        _priceCache.Clear();
        _partner.Clear();
        _partner.ForeColor = UiTheme.TextMuted;
        _partner.BackColor = UiTheme.PanelBg;
        ShowSupplierMatches(new List<Partner>(), null, false);
        if (focus) _partnerSearch.Focus();
    }

    /// <summary>모든 행의 색을 한 번에 다시 칠한다.</summary>
    private void RecolorAllRows()
    {
        foreach (DataGridViewRow row in _items.Rows)
        {
            // The grid's placeholder new row at the end is skipped.
            if (!row.IsNewRow) RecolorRow(row);
        }
    }

    /// <summary>붙여넣은 글이 영수증을 그대로 읽은 글이면 표에 넣기 전에 묻는다.
    ///
    /// <para>false면 넣지 않는다.</para></summary>
    private bool ConfirmRawReceiptText(string text)
    {
        RawReceiptTextGuard.Verdict verdict = RawReceiptTextGuard.Inspect(text);
        // Text that is not judged a raw dump passes without a prompt.
        if (!verdict.IsRawDump) return true;
        // The verdict is stored only when the text looks raw.
        LastRawReceiptVerdictForTest = verdict;
        // With messages suppressed, a raw dump is refused rather than accepted.
        if (SuppressMessagesForTest) return false;
        // The default button is the second one (No), so pressing Enter rejects the text.
        return MessageBox.Show(this,
            RawReceiptTextGuard.Advice(verdict) + "\n\n그래도 이대로 표에 넣을까요?",
            "영수증을 그대로 읽은 글 같습니다",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>명세표 글에서 회사를 찾아 매입처 칸을 채운다.
    ///
    /// <para>하나만 맞으면 곧장 고르고, 여럿이면 후보를 보여 주고, 없으면 검색칸에 남긴다.</para></summary>
    private void TryMatchSupplierFromText(string text)
    {
        if (_selectedSupplierId > 0) return; // 이미 골랐으면 사용자 선택을 존중한다.

        PastedPartyNames.Parties names = PastedPartyNames.Extract(text);
        // 매입이다.
        string core = PastedPartyNames.ChooseFor(names, TransactionKind.Purchase, _db.GetSetting("company.name", ""));
        if (core.Length == 0) return;

        // The supplier list is reloaded on every match, which also refreshes the _supplierCache
        // that SetPartnerForTest reads.
        _supplierCache = _db.GetPartners(PartnerKind.Supplier, "");
        // Only active suppliers are considered, and the substring test runs both ways, ignoring
        // case. For example, core "Green Farm Co" matches a supplier named "Green Farm", and core
        // "Farm" matches it too.
        List<Partner> hits = _supplierCache
            .Where(x => x.IsActive && (x.Name.Contains(core, StringComparison.OrdinalIgnoreCase)
                                       || core.Contains(x.Name, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        if (hits.Count == 1)
        {
            SelectSupplier(hits[0]);
            return;
        }
        if (hits.Count > 1)
        {
            // 여러 곳이 맞으면 후보만 보여 주고 고르게 한다.
            ShowSupplierMatches(hits.Take(8).ToList(), null, false);
            return;
        }
        // With no hit, the extracted name is left in the search box.
        _partnerSearch.Text = core;
        ShowSupplierMatches(new List<Partner>(),
            "'" + core + "' 로 찾은 매입처가 없습니다 — [＋ 신규 매입처]로 만들어 주세요",
            false);
    }

    /// <summary>＋ 신규 매입처 — ERP 등록창을 열고, 저장하면 그 매입처를 곧장 건다.</summary>
    private void CreatePartner() => CreatePartner(ScanPrefillOrNull());

    /// <summary>매입처 등록창을 연다 — 명세표에서 읽힌 상호·사업자번호를 미리 채운다.</summary>
    private void CreatePartner(Partner prefill)
    {
        using PartnerEditForm dialog = new(PartnerKind.Supplier, prefill, _db);
        // 사업자번호가 10자리면 창이 뜨자마자 [상태확인]을 누른다.
        if (prefill is not null && ScanChecks.Digits(prefill.BusinessNumber).Length == 10)
        {
            // The button is found by its text after the dialog is shown. If no button has that
            // text, the null-conditional call simply does nothing.
            dialog.Shown += (_, _) => FindButton(dialog, "상태확인")?.PerformClick();
        }
        // Cancelling leaves the current supplier, cache and rows as they were.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The returned id is looked up in a freshly loaded list, so the partner that gets selected
        // is the database copy. If that id is not among the reloaded suppliers, nothing is
        // selected.
        long savedId = _db.SavePartner(dialog.Value);
        _db.SetPartnerCommissionVendor(savedId, dialog.CommissionVendorId);
        _supplierCache = _db.GetPartners(PartnerKind.Supplier, "");
        Partner? saved = _supplierCache.FirstOrDefault(x => x.Id == savedId);
        if (saved != null) SelectSupplier(saved);
    }

    /// <summary>대화상자 안에서 글자가 들어 있는 단추를 찾는다.</summary>
    private static Button? FindButton(Control root, string textPart)
    {
        // The search is depth-first, testing each child and then its descendants, so the first
        // match in control order wins. The ordinal partial match also accepts a longer label that
        // contains the text.
        foreach (Control c in root.Controls)
        {
            if (c is Button b && b.Text.Contains(textPart, StringComparison.Ordinal)) return b;
            Button? inner = FindButton(c, textPart);
            if (inner != null) return inner;
        }
        return null;
    }

    /// <summary>명세표에서 읽힌 상호와 사업자 번호. 매입처가 정해져 있지 않을 때만 — 이미 고른
    /// 것을 읽힌 글로 덮어쓰지 않는다.</summary>
    private Partner? ScanPrefillOrNull()
    {
        // Returns null when no scan is loaded or a supplier is already chosen, so a picked
        // supplier is never overwritten.
        if (_current is null || _selectedSupplierId > 0) return null;
        GeminiScanResult? result = _currentResult;
        // The name read from the scan is used when it is non-empty; otherwise the scan item's
        // stored PartnerName is used.
        string name = (result?.PartnerName is { Length: > 0 } scanned ? scanned : _current.PartnerName).Trim();
        // The business number is prefilled only for a checked number that no partner holds yet;
        // any other verdict, or no check at all, leaves it empty.
        string biz = _scanBizNo is { Verdict: ScanChecks.BizNoVerdict.NotFound }
            ? _scanBizNo.Formatted : "";
        if (name.Length == 0 && biz.Length == 0) return null;
        // Id 0 marks a record not yet saved. Phone and manager are never prefilled.
        return new Partner(Id: 0, Kind: PartnerKind.Supplier, Name: name, BusinessNumber: biz,
            Representative: (result?.Representative ?? "").Trim(), Phone: "",
            Address: (result?.Address ?? "").Trim(), Notes: "", IsActive: true,
            BusinessType: (result?.BizType ?? "").Trim(), BusinessItem: (result?.BizItem ?? "").Trim());
    }

    /// <summary>표 전체 비우기 — 붙여넣은 글과 품목을 모두 지우고 붙여넣기 칸을 연다.</summary>
    private void ClearPasteAndRows()
    {
        // Only rows with a non-blank name count, so a grid holding only blank rows is cleared
        // without a prompt.
        bool hasRows = _items.Rows.Cast<DataGridViewRow>().Any(r =>
            !r.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)));
        // With messages suppressed, the deletion goes ahead without asking.
        if (hasRows && !SuppressMessagesForTest
            && MessageBox.Show(this,
                "붙여넣은 글과 아래 표의 품목을 모두 삭제합니다.\n(저장한 매입은 그대로 남습니다)\n\n계속할까요?",
                "삭제 후 다시", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        _pasteText.Clear();
        _items.Rows.Clear();
        // The per-row side collections are emptied together with the rows, so nothing carries over
        // to rows read later.
        _humanCells.Clear();
        _commissionOptOut.Clear();
        _scanIsOffline = false;
        _offlineBanner.Visible = false;
        UpdateTotal();
        ShowPastePanel(true);
    }

    /// <summary>입력칸(글 붙여넣기 / 사진 보기)을 한 자리에 두고 펼친다.
    /// show면 글 칸을, 아니면 사진 보기를 앞에 둔다.</summary>
    private void ShowPastePanel(bool show)
    {
        // Both panels occupy the same spot; exactly one is visible and brought to the front.
        _pasteText.Visible = show;
        _viewer.Visible = !show;
        if (show) { _pasteText.BringToFront(); _pasteText.Focus(); }
        else _viewer.BringToFront();
    }

    /// <summary>자동 인식 붙여넣기 — 전표 파일 → 사진 → 글.</summary>
    internal async Task PasteAnyAsync()
    {
        // The clipboard is read once and reused for the slip and image checks.
        IDataObject? data = SafeClipboard();
        try
        {
            // The order matters: a slip file is tried first, an image only if no slip was
            // imported, and text only if neither consumed the paste.
            if (await TryImportSlipAsync(data)) return;
            // explicitClick is false here, so only scan files or a scan-like image send this
            // paste down the image path.
            bool screenshotCandidate = ScanFilesIn(data).Count > 0 || HasScanImage(data, false);
            if (screenshotCandidate && await PasteScanAsync(data, false)) return;
        }
        catch (Exception ex)
        {
            // An exception from slip or image import ends the paste with a notice; it does not
            // fall back to text.
            Notice("붙여넣은 사진을 넣지 못했습니다: " + ex.Message, UiTheme.Warning);
            return;
        }
        // Text is checked against the live clipboard, not the data object read above.
        if (System.Windows.Forms.Clipboard.ContainsText()) { PasteFromClipboard(); return; }
        Notice("붙일 것이 없습니다 — 영수증 사진·매입 글·명세표 링크를 복사(Ctrl+C)한 뒤 눌러 주세요.", UiTheme.Warning);
    }

    /// <summary>클립보드 글을 붙여넣기 칸 끝에 이어 붙이고 품목으로 읽는다.
    ///
    /// <para>칸에 적어 둔 글은 덮어쓰지 않는다.</para></summary>
    private void PasteFromClipboard()
    {
        string clip = System.Windows.Forms.Clipboard.ContainsText() ? System.Windows.Forms.Clipboard.GetText() : "";
        ShowPastePanel(true);
        if (clip.Trim().Length == 0)
        {
            MessageBox.Show(this, "클립보드에 텍스트가 없습니다.\n휴대폰 앱 등으로 옮긴 매입 내용을 복사한 뒤 다시 눌러 주세요.", "텍스트 붙여넣기");
            return;
        }
        // Existing text is kept and the clip is appended on a new line. For example, a box holding
        // "A 1 100" plus a clip " B 2 200 " becomes "A 1 100", a newline, then "B 2 200".
        _pasteText.Text = _pasteText.Text.Trim().Length > 0
            ? _pasteText.Text.TrimEnd() + Environment.NewLine + clip.Trim()
            : clip.Trim();
        // Only the newly added clip is parsed, so rows read from earlier text are not added again.
        ApplyPastedText(clip.Trim());
    }

    private void ApplyPastedText() => ApplyPastedText(_pasteText.Text);

    private void ApplyPastedText(string text)
    {
        if (text.Trim().Length == 0)
        {
            ShowPastePanel(true);
            MessageBox.Show(this, "붙여넣은 내용이 없습니다.", "텍스트 → 품목");
            return;
        }

        // 영수증을 그대로 읽은 글이면 넣기 전에 묻는다.
        if (!ConfirmRawReceiptText(text)) return;

        // 여러 장이 붙어 있으면 한 장씩 본다.
        List<PastedReceiptSplitter.Sheet> sheets = PastedReceiptSplitter.Split(text);
        // Only text that splits into more than one sheet uses the queue and LoadSheet. A single
        // sheet is applied onto the existing rows.
        if (sheets.Count > 1)
        {
            _pendingSheets.Clear();
            _pendingSheets.AddRange(sheets);
            _sheetIndex = 0;
            LoadSheet(0);
            return;
        }
        // A single sheet empties any queue and index left from an earlier multi-sheet paste.
        _pendingSheets.Clear();
        _sheetIndex = 0;
        ApplyOneSheet(text);
    }

    /// <summary>n장 붙여넣기의 한 장을 본다 — 옆 장의 품목이 섞이지 않게 표를 정리한다.</summary>
    private void LoadSheet(int index)
    {
        // An index outside the queue is ignored, so stepping past the last sheet does nothing.
        if (index < 0 || index >= _pendingSheets.Count) return;
        _sheetIndex = index;
        // Rows and supplier are cleared first so the previous sheet's items and supplier cannot
        // mix in. Clearing the supplier also lets TryMatchSupplierFromText run, because it returns
        // early while a supplier is selected.
        ClearRowsOnly();
        ClearSupplier();
        ApplyOneSheet(_pendingSheets[index].Text);
        UpdateSheetBanner();
    }

    private void UpdateSheetBanner()
    {
        // Zero or one sheet hides the banner.
        if (_pendingSheets.Count <= 1) { _sheetBanner.Visible = false; return; }
        PastedReceiptSplitter.Sheet sheet = _pendingSheets[_sheetIndex];
        string party = sheet.PartnerHint.Length > 0 ? " · " + sheet.PartnerHint : "";
        // The position is shown 1-based: index 1 of 3 sheets reads as "3장 중 2번째".
        _sheetBanner.Text = $"📄 붙여넣은 영수증 {_pendingSheets.Count}장 중 {_sheetIndex + 1}번째{party}"
            + "   —   이 장을 저장하면 다음 장이 자동으로 올라옵니다";
        _sheetBanner.Visible = true;
    }

    /// <summary>표만 비운다 — 적어 둔 입력칸의 글은 남긴다.</summary>
    private void ClearRowsOnly()
    {
        _items.Rows.Clear();
        _humanCells.Clear();
        _commissionOptOut.Clear();
        UpdateTotal();
    }

    /// <summary>글 한 장을 품목으로 읽는다.</summary>
    private void ApplyOneSheet(string text)
    {
        // Supplier matching runs before parsing, so it happens even when no item lines are found.
        TryMatchSupplierFromText(text);
        List<PurchaseTextParser.Item> items = PurchaseTextParser.Parse(text);
        if (items.Count == 0)
        {
            MessageBox.Show(this, "품목으로 읽을 행을 찾지 못했습니다.\n\n한 줄에 [품목명 규격 수량 단가] 순서로 있으면 잘 읽습니다.\n예)  대파 10kg 2 1,200",
                "텍스트 → 품목");
            return;
        }

        BuildItemCands();
        int added = 0;
        foreach (PurchaseTextParser.Item item in items)
        {
            // Each item gets a new row from AddOneBlankRow, and its returned index addresses every
            // cell written below.
            int idx = AddOneBlankRow();
            DataGridViewRow row = _items.Rows[idx];
            row.Cells["Name"].Value = item.Name;
            row.Cells["Spec"].Value = item.Spec;
            row.Cells["Qty"].Value = item.Qty;
            row.Cells["UnitPrice"].Value = item.UnitPrice;
            // Amount is Qty × UnitPrice, e.g. 2 × 1,200 = 2,400.
            row.Cells["Amount"].Value = item.Qty * item.UnitPrice;
            row.Cells["Raw"].Value = item.Raw;
            row.Cells["Barcode"].Value = item.Barcode;
            // Resolution runs after the cells are filled because it reads Name, Spec and Barcode.
            // The commission and color refresh come after so they see any product it attached.
            ResolveTextRow(idx);
            RefreshCommissionRow(row);
            RecolorRow(row);
            added++;
        }

        // 영수증의 할인·부가세 금액을 행으로 붙인다.
        ValueTuple<decimal, decimal> charges = ReceiptCharges.Extract(text);
        // The two extracted amounts are passed in order, with zero for the third charge.
        AddChargeRows(charges.Item1, charges.Item2, 0m);
        UpdateTotal();
        ShowPastePanel(false); // 결과는 표에 보인다 — 붙여넣기 칸은 접는다
        // The read count is appended to both the full and the short total text that UpdateTotal
        // just produced, keeping the current color.
        SetTotalText(_totalFull + $"    ·  붙여넣기로 {added}행을 읽었습니다", _totalShort + $" · {added}줄 읽음", _total.ForeColor);
    }

    /// <summary>붙여넣은 글 한 줄을 기록과 맞춘다.
    /// 바코드가 기록에 있으면 그 상품에 붙이고, 이름·규격이 같으면 상품에 붙인다.
    /// 새 상품을 만들지는 않는다.</summary>
    private void ResolveTextRow(int rowIndex)
    {
        DataGridViewRow row = _items.Rows[rowIndex];
        string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        // A row with a blank name is left unmatched.
        if (name.Length == 0) return;

        string barcode = (Convert.ToString(row.Cells["Barcode"].Value) ?? "").Trim();

        // Barcodes shorter than 8 characters are not looked up; for example "1234567" goes
        // straight to name matching.
        if (barcode.Length >= 8)
        {
            long byBarcode = _db.FindProductIdByBarcode(barcode);
            if (byBarcode > 0)
            {
                // If the id from the barcode lookup is not in the product list, control falls
                // through to name matching.
                Product? found = _db.GetProducts("").FirstOrDefault(x => x.Id == byBarcode);
                if (found != null)
                {
                    row.Cells["ProductId"].Value = found.Id;
                    row.Cells["Code"].Value = found.Code;
                    // On a barcode match, the row's name is replaced with the product's stored
                    // name.
                    row.Cells["Name"].Value = found.Name;
                    row.Cells["MatchBy"].Value = "barcode";
                    ApplyProductSpec(row, found.Spec);
                    return;
                }
            }
        }

        // 바코드 없이 글만 붙여넣거나 바코드가 기억에 없는 경우 — 이름·규격으로 찾는다.
        // 동명이 상품이 여러 개일 때는 규격이 같은 것으로 좁힌다.
        string spec = (Convert.ToString(row.Cells["Spec"].Value) ?? "").Trim();
        // Only active products whose name equals the row's name, ignoring case, are candidates.
        List<Product> candidates = _db.GetProducts("").Where(x => x.IsActive && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // Spec narrows the list only when several products share the name, and only if some
        // product has that spec. Two "Onion" products at "10kg" with the row at "5kg" stay
        // ambiguous, and nothing is attached.
        if (candidates.Count > 1 && spec.Length > 0)
        {
            List<Product> bySpec = candidates.Where(x => x.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase)).ToList();
            if (bySpec.Count > 0) candidates = bySpec;
        }

        if (candidates.Count == 1)
        {
            // MatchBy becomes "exact" only when the product id changes, so a row already on this
            // product keeps its earlier MatchBy.
            if (PidOf(row) != candidates[0].Id) row.Cells["MatchBy"].Value = "exact";
            row.Cells["ProductId"].Value = candidates[0].Id;
            row.Cells["Code"].Value = candidates[0].Code;
            ApplyProductSpec(row, candidates[0].Spec);
        }
        // 하나로 정해지지 않으면 그대로 둔다.
    }

    /// <summary>빈 행을 채워 두고 첫 빈 행의 품목 칸에 포커스를 둔다.</summary>
    private void AddManualItem()
    {
        // Candidates are rebuilt before blank rows are added, then the grid is topped up to 12
        // rows.
        BuildItemCands();
        // 행이 12줄이 될 때까지 빈 행을 채운다.
        while (_items.Rows.Count < 12) AddOneBlankRow();

        // 첫 빈 행의 품목 칸으로 간다.
        foreach (DataGridViewRow row in _items.Rows)
        {
            // The first row with a blank name gets the focus; if every row has a name, focus does
            // not move.
            if (!string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value))) continue;
            _items.CurrentCell = row.Cells["Name"];
            _items.Focus();
            return;
        }
    }

    /// <summary>검증용: 공급처 글상자가 그리기 전용으로 세팅됐는지.</summary>
    internal bool PartnerBoxDisplayOnlyForTest =>
        _partner.ReadOnly && !_partner.TabStop && !_partner.ShortcutsEnabled
        && _partner.ImeMode == ImeMode.Disable
        && _partner.Cursor == Cursors.Hand;

    /// <summary>검증용: 공급처 검색 타이핑.</summary>
    internal void SearchPartnerForTest(string keyword)
    {
        _partnerSearch.Text = keyword;
        // Candidate buttons are built without focusing the first one.
        SearchSupplier(false);
    }

    /// <summary>검증용: 첫 행의 상품ID·품목·수량·단가·바코드.</summary>
    internal long FirstRowProductIdForTest =>
        _items.Rows.Count == 0 ? 0L : Convert.ToInt64(UiHelpers.DecimalFrom(_items.Rows[0].Cells["ProductId"].Value));
    /// <summary>검증용</summary>
    internal string FirstRowNameForTest =>
        _items.Rows.Count == 0 ? "" : (Convert.ToString(_items.Rows[0].Cells["Name"].Value) ?? "").Trim();
    /// <summary>검증용</summary>
    internal decimal FirstRowQtyForTest =>
        _items.Rows.Count == 0 ? 0m : UiHelpers.DecimalFrom(_items.Rows[0].Cells["Qty"].Value);
    /// <summary>검증용</summary>
    internal decimal FirstRowPriceForTest =>
        _items.Rows.Count == 0 ? 0m : UiHelpers.DecimalFrom(_items.Rows[0].Cells["UnitPrice"].Value);
    /// <summary>검증용</summary>
    internal string FirstRowBarcodeForTest =>
        _items.Rows.Count == 0 ? "" : (Convert.ToString(_items.Rows[0].Cells["Barcode"].Value) ?? "").Trim();

    /// <summary>검증용: 내용이 비어 있는 행 수.</summary>
    internal int BlankRowCountForTest => _items.Rows.Cast<DataGridViewRow>()
        .Count(r => (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim().Length == 0);

    /// <summary>검증용: 읽힌 명세표 한 건을 표에 이어 붙인다.</summary>
    internal int MergeScanForTest(AutoScanItem scan)
    {
        // The scan is appended to the grid, recorded in _merged and the total refreshed; the
        // number of appended lines is returned.
        int n = AppendScanLines(scan);
        _merged.Add(scan);
        UpdateTotal();
        return n;
    }

    /// <summary>검증용: 이름이 있는 행의 품목·상품ID·금액.</summary>
    internal List<(string Name, long ProductId, decimal Amount)> RowsForTest()
    {
        // Only filled rows are returned, with ProductId converted through DecimalFrom to a long.
        return _items.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim().Length > 0)
            .Select(r => ((Convert.ToString(r.Cells["Name"].Value) ?? "").Trim(),
                Convert.ToInt64(UiHelpers.DecimalFrom(r.Cells["ProductId"].Value)),
                UiHelpers.DecimalFrom(r.Cells["Amount"].Value)))
            .ToList();
    }

    /// <summary>검증용: 붙은 색·굵기·펼쳐짐</summary>
    internal List<(string Parent, string Status, Color Color, bool Bold, bool Expanded)> TreeNodeStylesForTest()
    {
        // Yields one tuple per child node, carrying its parent's text and the parent's expanded
        // state.
        return _tree.Nodes.Cast<TreeNode>()
            .SelectMany(p => p.Nodes.Cast<TreeNode>()
                .Select(n => (p.Text, (n.Tag as AutoScanItem)?.Status ?? "", n.ForeColor, n.NodeFont?.Bold == true, p.IsExpanded)))
            .ToList();
    }

    /// <summary>검증용</summary>
    internal List<(string Parent, string Node)> TreeLabelsForTest()
    {
        return _tree.Nodes.Cast<TreeNode>()
            .SelectMany(p => p.Nodes.Cast<TreeNode>().Select(n => (p.Text, n.Text)))
            .ToList();
    }

    /// <summary>검증용: 트리에서 명세표를 골라 연다.</summary>
    internal void SelectScanForTest(long scanId)
    {
        // The tree is rebuilt first so the node is found among the current nodes.
        RefreshTree();
        // Setting SelectedNode may not trigger a load, for example when the node is already
        // selected. Comparing the load counter before and after calls OnTreeSelect directly only
        // in that case.
        foreach (TreeNode p in _tree.Nodes)
            foreach (TreeNode n in p.Nodes)
                if (n.Tag is AutoScanItem s && s.Id == scanId)
                { int loads = TreeSelectLoadsForTest; _tree.SelectedNode = n; if (TreeSelectLoadsForTest == loads) OnTreeSelect(n); return; }
    }

    /// <summary>검증용: 글을 붙여넣기 칸에 넣고 품목으로 읽는다.</summary>
    internal void PasteTextForTest(string text)
    {
        // Replaces the box text rather than appending to it, then follows the same path as a user
        // paste.
        _pasteText.Text = text;
        ApplyPastedText();
    }

    /// <summary>검증용</summary>
    internal int ItemRowCountForTest => _items.Rows.Cast<DataGridViewRow>()
        .Count(r => !r.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)));
}
