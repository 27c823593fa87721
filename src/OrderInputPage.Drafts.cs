/*
 * Handles the sale order-entry page's pasted text, recent-price and blank-row upkeep, the
 * recent-entries panel, and saving the parsed grid as a draft sale. Pasted text is matched to an
 * active store partner by name, and text that looks like a raw receipt dump is flagged before it
 * fills the grid. A draft save turns every named grid row into a transaction line, may merge them
 * into the earliest same-day draft for that store, then resets the page. The many ForTest members
 * expose page state, and SuppressPromptsForTest skips message boxes.
 */
using System.ComponentModel;
using System.Data;
using System.Text.Json;

namespace JalvaTec;

internal sealed partial class OrderInputPage : UserControl, IPageActivated
{
    private void TryMatchStoreFromText(string text)
    {
        // A store already chosen (id above zero) is never replaced by a guess from pasted text.
        if (_selectedStoreId > 0) return;
        // The party name is picked from the names extracted from the text, for a sale, with the
        // company.name setting passed in; an empty result means there is nothing to match.
        string partyName = PastedPartyNames.ChooseFor(PastedPartyNames.Extract(text), TransactionKind.Sale,
            _db.GetSetting("company.name", ""));
        if (partyName.Length == 0) return;

        // Only active store partners are candidates.
        var active = _db.GetPartners(PartnerKind.Store, "").Where(x => x.IsActive);
        (List<Partner> name, List<Partner> contains) = StoreColumnOrders.Match(active, partyName);
        // Order matters: a single hit in the first list wins, then a single hit in the contains
        // list; several contains hits show at most 8 choices and select nothing. Example: 2
        // first-list hits and 1 contains hit selects that contains hit.
        if (name.Count == 1) { SelectStore(name[0]); return; }
        if (contains.Count == 1) { SelectStore(contains[0]); return; }
        if (contains.Count > 1) { ShowMatches(contains.Take(8).ToList(), null, false); return; }

        // With no match, the name goes into the search box and is kept in _newStoreName so F3
        // registration can reuse it.
        _search.Text = partyName;
        _newStoreName = partyName;
        ShowMatches([], $"'{partyName}' 매출처 없음 — 신규 매출처(F3)로 등록", false);
    }

    /// <summary>시험용: 파일 없이 판정.</summary>
    internal void TryMatchStoreFromTextForTest(string text) => TryMatchStoreFromText(text);

    /// <summary>시험용: F3 등록이 기억한 거래처명.</summary>
    internal string NewStoreNameForTest => _newStoreName;

    private bool ConfirmRawReceiptText(string text)
    {
        // Text not judged a raw dump passes without a prompt.
        RawReceiptTextGuard.Verdict verdict = RawReceiptTextGuard.Inspect(text);
        if (!verdict.IsRawDump) return true;
        LastRawReceiptVerdictForTest = verdict;
        // Under test suppression a raw dump is rejected without asking; otherwise the default
        // button is No, so pressing Enter rejects it.
        if (SuppressPromptsForTest) return false;
        return MessageBox.Show(this, RawReceiptTextGuard.Advice(verdict) + "\n\n그래도 이대로 표에 넣을까요?",
            "영수증을 그대로 읽은 글 같습니다", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    internal long SelectedStoreIdForTest => _selectedStoreId;

    /// <summary>
    /// True only when all five display-only settings hold together.
    /// </summary>
    internal bool StoreBoxDisplayOnlyForTest =>
        _selectedStore.ReadOnly
        && !_selectedStore.TabStop
        && !_selectedStore.ShortcutsEnabled
        && _selectedStore.ImeMode == ImeMode.Disable
        && _selectedStore.Cursor == Cursors.Hand;

    /// <summary>
    /// Counts grid rows whose Name cell is not blank, ignoring every other column.
    /// </summary>
    internal int ParsedNameRowCountForTest =>
        _parsed.Rows.Cast<DataGridViewRow>().Count(r => !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)));

    internal void DetachForTest()
    {
        _recent?.DetachForTest();
    }

    internal Form RecentFloatForTest => _recent?.FloatForTest;

    internal DataGridView ParsedGridForTest => _parsed;

    internal System.Windows.Forms.DataGridViewColumn RecommendColumnForTest =>
        _parsed.Columns["RecommendedSalePrice"];

    internal bool HasRecommendationColumnForTest =>
        _parsed.Columns.Contains("RecommendedSalePrice")
        && _parsed.Columns["RecommendedSalePrice"]!.ReadOnly;

    internal static long MatchProductIdForTest(IEnumerable<Product> products, string name, string spec, string grade, string unit, long preferredId = 0)
        => MatchProduct(products, name, spec, grade, unit, preferredId)?.Id ?? 0;

    internal static Product MatchProductForSheet(IEnumerable<Product> products, string name, string spec, string unit, long aliasId)
        => MatchProduct(products, name, spec, "", unit, aliasId);

    private void ApplyRecentPrice(decimal price)
    {
        // Ignored when there is no current row or the grid is hidden.
        if (_parsed.CurrentRow is null || !_parsed.Visible) return;
        _parsed.CurrentRow.Cells["UnitPrice"].Value = price;
        // The row is recorded in _manualPriceRows before it is recalculated and the total
        // refreshed.
        _manualPriceRows.Add(_parsed.CurrentRow);
        RecalcRow(_parsed.CurrentRow.Index, null);
        UpdateTotal();
    }

    private void SyncRecentPanelToCurrentRow()
    {
        try
        {
            // The filter is the current row's Name while the grid is visible, and null otherwise.
            _recent?.RequestItemFilter(_parsed.Visible ? Convert.ToString(_parsed.CurrentRow?.Cells["Name"].Value) : null);
        }
        catch (InvalidOperationException)
        {
            // 숨은 표라 예외를 낼 수 있어도 창을 죽이지 않는다.
        }
    }

    internal int BlankRowsBeforeLastItemForTest()
    {
        var rows = _parsed.Rows.Cast<DataGridViewRow>()
            .Select(r => !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value))).ToList();
        // Example: named flags [T,F,T,F] give lastName 2; the rows before it [T,F] hold 1 blank.
        // Trailing blanks are not counted, and a grid with no names returns 0.
        int lastName = rows.LastIndexOf(true);
        return lastName < 0 ? 0 : rows.Take(lastName).Count(x => !x);
    }

    /// <summary>빈 줄을 붙인다. 포커스가 마지막 줄 둘 안에 있고 마지막 줄에 이름이 있을 때만 늘린다.</summary>
    private void EnsureTrailingBlankRows()
    {
        bool HasName(int r) => r >= 0 && r < _parsed.Rows.Count
            && !string.IsNullOrWhiteSpace(Convert.ToString(_parsed.Rows[r].Cells["Name"].Value));
        int current = _parsed.CurrentCell?.RowIndex ?? -1;
        // Rows are added only while the grid is not being filled, is visible, has a current cell
        // within the last two rows, and holds fewer than 500 rows. Example: with 10 rows, current
        // row 7 returns because 7 < 8, while row 8 goes on.
        if (_fillingParsed || !_parsed.Visible || current < 0 || current < _parsed.Rows.Count - 2 || _parsed.Rows.Count >= 500)
            return;
        // Only one row is added per call, and only when the last row already has a name.
        if (HasName(_parsed.Rows.Count - 1))
            AddOneBlankRow();
    }

    private void RefreshRecentEntries()
    {
        _recentEntries.Rows.Clear();
        // The value 7 is passed straight to GetRecentEntries, and each entry's date is shown as
        // MM-dd.
        foreach (RecentEntryRow item in _db.GetRecentEntries(TransactionKind.Sale, 7))
            _recentEntries.Rows.Add(item.TransactionId, item.Date.ToString("MM-dd"), item.PartnerName,
                UiHelpers.Money(item.TotalAmount), item.ItemCount);
    }

    private void LoadEntryDetail()
    {
        _entryDetail.Rows.Clear();
        if (_recentEntries.CurrentRow is null) return;
        // The Id cell goes through DecimalFrom before the Int64 conversion.
        long id = Convert.ToInt64(UiHelpers.DecimalFrom(_recentEntries.CurrentRow.Cells["Id"].Value));
        foreach (TransactionLine line in _db.GetTransactionItems(id))
            _entryDetail.Rows.Add(line.ProductName, line.Origin, line.Spec, line.Unit, line.Quantity,
                UiHelpers.Money(line.UnitPrice), UiHelpers.Money(line.Amount));
    }

    private void SaveOrderAsDraft()
    {
        if (_scanBusy) return;
        if (!_parsed.EndEdit()) return;   // 편집 마침에 실패하면 임시저장하지 않는다
        if (_selectedStoreId == 0)
        {
            MessageBox.Show(this, "거래처를 먼저 선택하세요. (검색 F2 또는 신규 매출처 F3)", "임시저장");
            return;
        }
        // When the grid is hidden but order text exists, the text is applied first so the draft is
        // built from it.
        if (!_parsed.Visible && !string.IsNullOrWhiteSpace(_orderText.Text))
            ApplyOrderTextOrSheets(_orderText.Text);
        var lines = new List<TransactionLine>();
        foreach (DataGridViewRow row in _parsed.Rows)
        {
            // Rows with a blank name are skipped, and a null Unit becomes 개. The amount comes from
            // ShownAmount, and the remaining fixed fields are zero or empty.
            string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            if (name.Length == 0) continue;
            decimal qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            decimal unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
            lines.Add(new TransactionLine(Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value)), Convert.ToString(row.Cells["Code"].Value) ?? "",
                name, Convert.ToString(row.Cells["Origin"].Value) ?? "",
                Convert.ToString(row.Cells["Spec"].Value) ?? "", Convert.ToString(row.Cells["Unit"].Value) ?? "개", qty, unitPrice,
                ShownAmount(row, qty, unitPrice), Convert.ToString(row.Cells["Memo"].Value) ?? "",
                Convert.ToString(row.Cells["Grade"].Value) ?? "", 0,
                decimal.Zero, decimal.Zero, "", 0, "", CornerColumn.Get(row), SaleManualCost.Value(row)));
        }
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "임시저장할 품목이 없습니다.", "임시저장");
            return;
        }
        // If the date memo is not confirmed, focus returns to the date picker and nothing is
        // saved.
        if (!_dateMemo.Confirm(this, _date.Value.Date, SuppressPromptsForTest)) { _date.Focus(); return; }
        const string DraftNote = "매출입력(자동) 임시저장";
        // Only drafts for this store on this exact date count, and the one with the lowest Id is
        // chosen.
        LedgerRow sameDay = _db.GetDraftLedgerRows(TransactionKind.Sale, _selectedStoreId, _date.Value.Date, _date.Value.Date)
            .OrderBy(r => r.Id).FirstOrDefault();
        TransactionDraft existing = sameDay is null ? null : _db.GetDraftTransaction(sameDay.Id);
        bool merged = false;
        // AppendDraftAnswerForTest, when set, replaces the prompt. Under suppression without it,
        // the answer is no and a separate draft is saved.
        if (existing is not null &&
            (AppendDraftAnswerForTest?.Invoke()
             ?? (!SuppressPromptsForTest && MessageBox.Show(this,
                $"같은 날 {_selectedStore.Text} 📝임시저장({existing.Lines.Count}품목)이 있습니다.\n" +
                $"그 임시저장에 이 {lines.Count}품목을 더할까요?\n\n" +
                "[예] 더하기(한 건으로)   [아니요] 따로 임시저장",
                "임시저장", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)))
        {
            // The new lines are appended after the existing ones and saved under the existing
            // draft's ledger id.
            _db.SaveDraftTransaction(existing with { Lines = [.. existing.Lines, .. lines] }, sameDay!.Id);
            merged = true;
        }
        if (!merged)
            _db.SaveDraftTransaction(new TransactionDraft(0, _date.Value.Date, TransactionKind.Sale,
                _selectedStoreId, _selectedStore.Text, DraftNote, lines), 0);
        UnsavedEntry.MarkSaved(this);
        // Lines with a unit price of zero or less count as priceless and are mentioned in the
        // message.
        int priceless = lines.Count(x => x.UnitPrice <= 0);
        if (!SuppressPromptsForTest)
            MessageBox.Show(this,
                $"{_selectedStore.Text} 주문 {lines.Count}품목을 임시저장했습니다." +
                (priceless > 0 ? $"\n(단가가 아직 없는 품목 {priceless}개)" : "") +
                "\n\n매출원장에서 📝임시 로 표시됩니다. 매출합계·미수금에는 아직 들어가지 않습니다.\n" +
                "단가가 정해지면 원장에서 그 행을 두 번 눌러 단가를 채우고 저장하세요.",
                "임시저장");
        // After saving, the order, store selection, search box and match list are cleared, and the
        // page is marked saved again.
        ClearOrder();
        ClearStoreSelection();
        _search.Clear();
        ShowMatches([], null, false);
        UnsavedEntry.MarkSaved(this);
        // The search box gets focus only when AdvanceSheetAfterSave returns false.
        if (!AdvanceSheetAfterSave()) _search.Focus();
    }

    internal void SaveOrderAsDraftForTest() => SaveOrderAsDraft();

    internal bool SaveButtonsFullyVisibleForTest()
    {
        Control bar = _saveButton?.Parent;
        if (bar is null || _draftButton is null)
            return false;

        Rectangle area = bar.ClientRectangle;
        // Both buttons must be at least 30 pixels high and lie wholly inside the parent's client
        // area.
        return _saveButton.Height >= 30
            && _draftButton.Height >= 30
            && area.Contains(_saveButton.Bounds)
            && area.Contains(_draftButton.Bounds);
    }
}
