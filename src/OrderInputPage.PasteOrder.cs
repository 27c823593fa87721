/*
 * Turns pasted order text into sales rows on the order input page. PasteIncomingOrder is the entry
 * point. It first tries to take a numbered customer order straight from the local database. It
 * then checks whether the text looks like a purchase receipt that should go to the purchase page,
 * and asks whether to append to or replace an order already in progress. ApplyOrderTextOrSheets
 * moves the sale date to a delivery date and splits the text into sheets, which LoadSheet and
 * AdvanceSheetAfterSave show one at a time through the shared _pendingSheets and _sheetIndex.
 * ApplyOrderTextCore parses item lines per corner section into grid rows through AddParsedRow,
 * adds return rows, and offers to save unknown corners to the store.
 */
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// Quick sales input from pasted kakao order text.
/// </summary>
internal sealed partial class OrderInputPage : UserControl, IPageActivated
{
    /// <summary>
    /// Returns true when our company is the buyer but not also the supplier, or when at least two
    /// lines look like barcode rows and the supplier is not us. supplier is always set to the
    /// extracted supplier, even when false is returned.
    /// </summary>
    internal static bool LooksLikePurchaseReceipt(string text, string ourCompanyName, out string supplier)
    {
        PastedPartyNames.Parties parties = PastedPartyNames.Extract(text);
        supplier = parties.Supplier;
        // 공급받는자가 우리 상호면 매입 영수증이 확실합니다. 공급자까지 우리 상호면 받는자로 확정하지 않습니다.
        bool byBuyer = parties.Buyer.Length > 0 && PastedPartyNames.IsOurCompany(parties.Buyer, ourCompanyName) &&
            (parties.Supplier.Length <= 0 || !PastedPartyNames.IsOurCompany(parties.Supplier, ourCompanyName));
        // Carriage returns are removed first, so CRLF and LF text split alike. A matching line has
        // a code of 8 to 14 digits, whitespace, a non-space character, and then at least one later
        // digit, for example "8801234567890 Milk 2 1500".
        int barcodedRows = text.Replace("\r", "").Split('\n').Count(l => Regex.IsMatch(l, @"^\s*\d{8,14}\s+\S.*\d"));
        // 공급자가 우리 상호면 바코드 행이 있어도 매입 영수증으로 보지 않습니다.
        bool ourSupplierMaterial = parties.Supplier.Length > 0 && PastedPartyNames.IsOurCompany(parties.Supplier, ourCompanyName);
        // Requiring two barcode rows means a single numeric line in an ordinary order does not
        // trigger the purchase prompt.
        return byBuyer || (barcodedRows >= 2 && !ourSupplierMaterial);
    }

    internal void PasteIncomingOrder(string text)
    {
        // Blank or whitespace-only text returns at once and leaves the current order untouched.
        if (string.IsNullOrWhiteSpace(text)) return;
        // 바로장부 고객 앱 주문이 같이 적은 주문번호 — 글을 해석하지 않고 그 주문 그대로
        // 매출 입력으로 보냅니다.
        if (TryPasteBaroOrder(text)) return;
        // 매입 영수증을 매출로 넣으면 바코드가 품목, 단가가 수량으로 잘못 들어가 거래처 단가를 망칩니다.
        if (LooksLikePurchaseReceipt(text, _db.GetSetting("company.name", ""), out var supplier))
        {
            string question =
                "이 글은 매입 영수증 같습니다" + (supplier.Length > 0 ? $"(공급자: {supplier} → 받는 곳: 우리 매장)" : "(바코드·수량·단가 행)") + ".\n" +
                "여기는 매출(우리가 파는 것) 화면이라 바코드가 품목명에, 단가가 수량에 잘못 들어갑니다.\n\n" +
                "예: 매입 입력(자동)으로 옮겨 바로 붙여넣기\n" +
                "아니요: 그래도 매출로 넣기\n" +
                "취소: 붙여넣지 않음";
            // When the test hook is set it answers in place of the dialog. The dialog's default
            // button is Yes, which is the purchase route.
            DialogResult purchaseRoute = PurchaseGuardForTest?.Invoke(question)
                ?? MessageBox.Show(this, question, "매입 영수증 같습니다", MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (purchaseRoute == DialogResult.Cancel) return;
            if (purchaseRoute == DialogResult.Yes)
            {
                // The clipboard is written only when the real dialog was used, so tests never
                // touch it. An ExternalException from the clipboard is swallowed, and the purchase
                // page still opens.
                if (PurchaseGuardForTest is null)
                {
                    try { Clipboard.SetText(text); }
                    catch (System.Runtime.InteropServices.ExternalException) { }
                }
                OpenedPageForTest = "auto_purchase_paste";
                _openPage.Invoke("auto_purchase_paste");
                return;
            }
        }

        // A non-zero parsed row count means an order is in progress. The first prompt line says
        // whether the same text is being pasted again; the comparison ignores carriage returns and
        // outer whitespace.
        if (ParsedNameRowCountForTest > 0)
        {
            string reaching = _orderText.Text.Replace("\r", "").Trim() == text.Replace("\r", "").Trim()
                ? "같은 주문 내용을 다시 붙여넣으려 합니다.\n" : "현재 입력 중인 주문이 있습니다.\n";
            string question =
                reaching +
                "예: 기존 주문 아래에 추가\n" +
                "아니요: 현재 내용을 지우고 새 주문으로 교체\n" +
                "취소: 붙여넣지 않음";
            // The default button is Cancel, so pressing Enter pastes nothing.
            DialogResult choice = PasteChoiceForTest?.Invoke(question)
                ?? MessageBox.Show(this, question, "주문 붙여넣기", MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button3);
            if (choice == DialogResult.Cancel) return;
            if (choice == DialogResult.Yes)
            {
                // Appending keeps the existing text and adds the new text on a new line. Only the
                // new text is parsed, and append mode keeps existing rows, the selected store and
                // the scan source.
                _orderText.Text = (_orderText.Text.TrimEnd() + Environment.NewLine + text).Trim();
                ApplyOrderText(text, append: true);
                return;
            }
            // Choosing No clears pending sheets and the order, then falls through to the same path
            // as a fresh paste.
            ClearPendingSheets();
            ClearOrder();
        }

        _orderText.Text = text;
        ApplyOrderTextOrSheets(text);
    }

    // 바로장부 주문번호 처리 결과(화면 테스트)
    internal string LastBaroOrderNoteForTest { get; private set; } = "";

    /// <summary>
    /// Returns true when the paste is fully handled here, whether it was sent, skipped as already
    /// entered, or declined. Returns false to let the caller parse the text normally. The number is
    /// looked up locally and then matched by id against today's customer order list; if either step
    /// fails, matched stays default with Id 0.
    /// </summary>
    private bool TryPasteBaroOrder(string text)
    {
        string number = KakaoOrderNo.Find(text);
        if (number.Length == 0) return false;
        (long Id, long StoreId, string Customer, DateTime ForDate, string Sender, string Detail, string OcrText, string Status, string Extra) matched =
            KakaoOrderNo.FindLocal(_db, number) is { } local
                ? _db.GetCustomerOrdersForList(DateTime.Today).FirstOrDefault(o => o.Item1 == local.Item1)
                : default;
        if (matched.Id == 0)
        {
            LastBaroOrderNoteForTest = "못 찾음";
            // The notice is shown only outside tests. Returning false makes the text be parsed as
            // an ordinary order.
            if (BaroOrderConfirmForTest is null)
                MessageBox.Show(this,
                    $"바로장부 주문번호 {number[..8]}… 주문을 고객 주문함에서 찾지 못했습니다(다른 매장 주문이거나 인터넷 연결 문제).\n" +
                    "글을 읽어서 넣습니다 — 품목을 꼭 확인하세요.",
                    "바로장부 주문번호");
            return false;
        }
        // An order already marked as entered needs confirmation. Declining still returns true, so
        // the text is not parsed a second time.
        if (matched.Status == "처리완료(매출 입력됨)" &&
            !AskPasteYesNo($"이 주문은 이미 매출 입력이 끝났습니다(고객 주문함 {matched.Id}번 · {matched.Customer}).\n그래도 다시 넣을까요?"))
        {
            LastBaroOrderNoteForTest = "이미 처리";
            return true;
        }
        // Declining to replace the order in progress also returns true and keeps that order as it
        // is.
        if (ParsedNameRowCountForTest > 0 &&
            !AskPasteYesNo("지금 입력 중인 주문을 지우고, 카톡 주문(바로장부 주문번호)으로 바꿀까요?"))
            return true;
        ClearPendingSheets();
        ClearOrder();
        // Only a waiting order changes status. Any other status, including an already-entered
        // order the user chose to resend, is left unchanged.
        if (matched.Status == "대기") _db.UpdateCustomerOrderStatus(matched.Id, "매출입력으로 보냄");
        // The stored OCR text, store, order id and date are set on AiInboxHandoff before
        // ConsumeAiInboxHandoff is called. The date is passed only for senders listed in
        // OnlineOrderSenders and is null otherwise.
        AiInboxHandoff.PendingSaleText = matched.OcrText;
        AiInboxHandoff.PendingSaleStoreId = matched.StoreId;
        AiInboxHandoff.PendingSaleDate = AppDb.OnlineOrderSenders.Contains(matched.Sender) ? matched.ForDate : null;
        AiInboxHandoff.PendingSaleOrderId = matched.Id;
        ConsumeAiInboxHandoff();
        LastBaroOrderNoteForTest = "넣음";
        UiHelpers.ShowToast(this, $"✔ 바로장부 주문번호로 찾았습니다 — {matched.Customer} 주문(고객 주문함 {matched.Id}번)을 글 해석 없이 그대로 넣었습니다.", UiHelpers.SaleColor, 6000);
        return true;
    }

    private void ResetOrderInput()
    {
        // Does nothing while a scan is running.
        if (_scanBusy) return;
        // Confirmation is asked only when something could be lost: parsed rows, typed text or
        // pending sheets. Declining returns with everything kept.
        if ((ParsedNameRowCountForTest > 0 || !string.IsNullOrWhiteSpace(_orderText.Text) || _pendingSheets.Count > 0) &&
            !(ResetChoiceForTest?.Invoke() ?? MessageBox.Show(this,
                "입력한 주문과 대기 중인 주문 묶음을 지우고 새로 입력할까요?\n저장된 매출전표는 지워지지 않습니다.",
                "새로 입력", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes))
            return;
        ClearPendingSheets();
        ClearOrder();
        // After clearing, the page is marked saved, so the empty form does not count as unsaved
        // work.
        UnsavedEntry.MarkSaved(this);
        _orderText.Focus();
    }

    internal void ResetOrderForTest()
    {
        ResetOrderInput();
    }

    /// <summary>
    /// The section-to-store rules come from the order.section_store setting and rewrite the text
    /// first. A delivery date found in the text then replaces the sale date, but only when it
    /// differs from the picker's date.
    /// </summary>
    private void ApplyOrderTextOrSheets(string text)
    {
        // 거래처 발주서(섹션 격자)는 섹션의 고정 매장으로 묶습니다.
        text = StoreColumnOrders.ApplySectionStoreRules(text, StoreColumnOrders.SectionStoreRules(_db.GetSetting("order.section_store", "직원식당=샘플매장")));

        // 거래처 발주서는 입고 예정일을 매출일로 삼습니다. 다르면 그 날로 옮겨 줍니다.
        if (StoreColumnOrders.FindDeliveryDate(text, DateTime.Today) is { } deliveryDate && deliveryDate.Date != _date.Value.Date)
        {
            _date.Value = deliveryDate;
            _deliveryDateNote = $"📅 발주서 입고일 {deliveryDate:yyyy-MM-dd}로 매출 날짜를 맞췄습니다";
            UiHelpers.ShowToast(this, _deliveryDateNote, UiHelpers.SaleColor, 8000);
        }

        // When the split gives more than one sheet, only the first is loaded and the rest wait in
        // _pendingSheets. A single sheet clears any earlier batch and is applied directly.
        var sheets = PastedReceiptSplitter.Split(text);
        if (sheets.Count > 1)
        {
            _pendingSheets.Clear();
            _pendingSheets.AddRange(sheets);
            LoadSheet(0);
            return;
        }

        ClearPendingSheets();
        ApplyOrderText(text);
    }

    /// <summary>묶음 하나를 입력칸과 품목표에 올립니다.</summary>
    private void LoadSheet(int index)
    {
        // Out-of-range indexes are ignored. Each sheet starts with an empty order and no selected
        // store, so the previous sheet's store does not carry over.
        if (index < 0 || index >= _pendingSheets.Count) return;
        _sheetIndex = index;
        ClearOrder();
        ClearStoreSelection();
        PastedReceiptSplitter.Sheet sheet = _pendingSheets[index];
        _orderText.Text = sheet.Text;
        ApplyOrderText(sheet.Text);
        UpdateSheetBanner();
        // _sheetScans is checked against its own count because it may be shorter than
        // _pendingSheets. A scan is restored only if one was stored for this sheet.
        if ((uint)index < (uint)_sheetScans.Count && _sheetScans[index] is { } scan) _currentInboxScan = scan;
    }

    private void UpdateSheetBanner()
    {
        // The banner is hidden when there are zero sheets or one.
        if (_pendingSheets.Count <= 1)
        {
            _sheetBanner.Visible = false;
            return;
        }
        // With 3 sheets and _sheetIndex 1, the banner reads sheet 2 of 3. It is followed by the
        // buyer hint or, if that is empty, the partner hint.
        _sheetBanner.Text =
            $"📄 붙여넣은 주문 {_pendingSheets.Count}묶음 중 {_sheetIndex + 1}번째{SheetLabel(_pendingSheets[_sheetIndex])}" +
            $"   —   이 묶음을 저장하면 다음 묶음이 자동으로 올라옵니다";
        _sheetBanner.Visible = true;
    }

    private static string SheetLabel(PastedReceiptSplitter.Sheet sheet)
    {
        string hint = sheet.BuyerHint.Length > 0 ? sheet.BuyerHint : sheet.PartnerHint;
        return hint.Length > 0 ? $" · {hint}" : "";
    }

    private void ClearPendingSheets()
    {
        _pendingSheets.Clear();
        _sheetScans.Clear();
        _sheetIndex = 0;
        _sheetBanner.Visible = false;
    }

    /// <summary>저장된 뒤 다음 묶음이 남았으면 바로 올립니다. 남았는지 돌려줍니다.</summary>
    private bool AdvanceSheetAfterSave()
    {
        // With 3 sheets, saving index 0 loads index 1 and returns true, while saving index 2
        // clears the batch and returns false. A single sheet is always cleared.
        if (_pendingSheets.Count > 1 && _sheetIndex + 1 < _pendingSheets.Count)
        {
            LoadSheet(_sheetIndex + 1);
            return true;
        }
        ClearPendingSheets();
        return false;
    }

    /// <summary>
    /// A fresh parse drops the scan source and the current inbox scan, while an append keeps them.
    /// BeginPriceMemo and EndPriceMemo bracket the parse, and finally makes the end call run even
    /// if parsing throws.
    /// </summary>
    private void ApplyOrderText(string text, bool skipPartnerMatch = false, bool append = false)
    {
        // 새로 쓴 글이면 앞서 넘겨받은 스캔 출처를 끊습니다.
        if (!append && _poSaleSource is not null)
        {
            _poSaleSource = null;
            _currentInboxScan = null;
        }
        BeginPriceMemo();
        try { ApplyOrderTextCore(text, skipPartnerMatch, append); }
        finally { EndPriceMemo(); }
    }

    private void ApplyOrderTextCore(string text, bool skipPartnerMatch, bool append)
    {
        // ConfirmRawReceiptText can stop the whole parse before anything changes.
        if (!ConfirmRawReceiptText(text))
            return;

        if (!skipPartnerMatch)
            TryMatchStoreFromText(text);

        // Lines are trimmed and blank ones dropped. Text with no content lines leaves the grid as
        // it was.
        var lines = text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (lines.Count == 0)
            return;

        // Hot prices are read once from the full text and looked up per item by name and spec.
        Dictionary<string, decimal> hotPrices = StoreOrderLink.HotPricesFromText(text);

        List<Partner> storeMatches;
        List<string> itemLines;
        string firstToken;
        if (append)
        {
            // 이어 붙이기는 새 주문의 첫 줄이 매출처명이면 떼어 냅니다(기존 매출처는 그대로).
            itemLines = lines;
            IReadOnlyCollection<string> headerNames = HeaderCornerNames();
            string partnerLineCorner = "";
            firstToken = lines[0].Split((char[])[' ', '\t'])[0].TrimEnd(':', ',');
            // In append mode the first line is dropped only when its first word resembles the
            // already selected store's name. The selected store itself is not changed.
            if (!skipPartnerMatch && _selectedStoreId != 0 && GeminiScanService.NameSimilarity(firstToken, _selectedStore.Text) >= FuzzyCutoff)
            {
                itemLines = lines.Skip(1).ToList();
                partnerLineCorner = CornerTools.FindCornerInPartnerLine(lines[0], headerNames);
            }
            // 끝의 빈 행을 지우고 그 뒤에 이어 붙입니다.
            for (int index = _parsed.Rows.Count - 1; index >= 0; index--)
            {
                // Rows with a blank Name are removed from the bottom up, stopping at the first
                // named row, so appended rows follow the real items.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(_parsed.Rows[index].Cells["Name"].Value))) break;
                _parsed.Rows.RemoveAt(index);
            }
            List<Product> productsForAppend = _db.GetActiveProducts();
            // Each append gets the next batch number, at least 2: a sequence of 0 or 1 gives 2,
            // and 3 gives 4. This keeps its rows apart from the first paste's batch 1.
            _pasteBatchSeq = Math.Max(1, _pasteBatchSeq) + 1;
            foreach ((string itemText, string corner) in CornerTools.SplitByHeaders(string.Join("\n", itemLines), headerNames, partnerLineCorner, HeaderStoreNames()))
            foreach (var item in OrderTextParser.Parse(itemText))
                ApplyPastedCorner(
                    AddParsedRow(productsForAppend, item.Name, item.Qty, StoreOrderLink.HotPriceFor(hotPrices, item.Name, item.Spec), item.Spec, item.Unit, item.Weight),
                    corner);
            AddReturnRows(text, productsForAppend);
            // Unlike a fresh paste, an append renumbers and redraws the rows and does not prompt
            // about unknown corners.
            RenumberRows();
            RefreshDuplicateMarks();
            ShowParsedGrid();
            _parsed.Invalidate(); // 새 행의 중복 경고가 바로 보이도록.
            return;
        }
        // 첫 줄 첫 낱말이 등록된 매장명과 비슷하면 그 매장들을 후보로 보여 줍니다.
        firstToken = lines[0].Split((char[])[' ', '\t'])[0].TrimEnd(':', ',');
        // Up to 8 stores scoring at least FuzzyCutoff against the first word become candidates,
        // best first. skipPartnerMatch gives no candidates.
        storeMatches = skipPartnerMatch
            ? []
            : _stores
                .Select(s => new { Store = s, score = GeminiScanService.NameSimilarity(firstToken, s.Name) })
                .Where(x => x.score >= FuzzyCutoff)
                .OrderByDescending(x => x.score)
                .Take(8)
                .Select(x => x.Store)
                .ToList();

        itemLines = lines;
        // When there are candidates, the first line is taken as the store name and left out of the
        // items.
        if (storeMatches.Count > 0)
        {
            ShowMatches(storeMatches, null);
            itemLines = lines.Skip(1).ToList();
        }

        // A fresh paste clears the grid and every per-row tracking collection, and restarts the
        // batch at 1.
        _parsed.Rows.Clear();
        _editedRows.Clear();
        _manualPriceRows.Clear();
        _pasteBatch.Clear();
        _dupRows.Clear();
        _cornerHints.Clear();
        _pasteBatchSeq = 1;
        var productList = _db.GetActiveProducts();
        // Without a store match the whole original text is parsed, so its first line is also read
        // as an item.
        string itemsText = storeMatches.Count > 0 ? string.Join("\n", itemLines) : text;
        IReadOnlyCollection<string> cornerNames = HeaderCornerNames();
        // 첫 줄 매장명에 적힌 코너는 머리말로 나뉘지 않은 묶음의 코너가 됩니다.
        string matchedLineCorner = storeMatches.Count > 0 ? CornerTools.FindCornerInPartnerLine(lines[0], cornerNames) : "";
        // Each section comes with its corner name. Each item's price is its hot price, or 0 so
        // that AddParsedRow can choose an automatic price.
        foreach ((string sectionText, string corner) in CornerTools.SplitByHeaders(itemsText, cornerNames, matchedLineCorner, HeaderStoreNames()))
        foreach (var item in OrderTextParser.Parse(sectionText))
            ApplyPastedCorner(
                AddParsedRow(productList, item.Name, item.Qty, StoreOrderLink.HotPriceFor(hotPrices, item.Name, item.Spec), item.Spec, item.Unit, item.Weight),
                corner);
        AddReturnRows(text, productList);
        RefreshDuplicateMarks();
        ShowParsedGrid();
        NotifyUnknownCorners();
    }

    /// <summary>반품 줄을 음수 수량 행으로 더하고, 반품 대상일 무렵의 판매 단가를 씁니다.</summary>
    private void AddReturnRows(string text, List<Product> products)
    {
        // For each return the product is found by id in the given list, or else fetched from the
        // database. The price is the store's sale trade price that GetTradePriceOn finds for the
        // return's From date. The product is placed first in the list given to AddParsedRow, and
        // the quantity is negated.
        foreach (StoreOrderLink.CoReturn coReturn in StoreOrderLink.ReturnsFromText(text))
        {
            Product? product = coReturn.ProductId > 0
                ? products.FirstOrDefault(x => x.Id == coReturn.ProductId) ?? _db.GetProduct(coReturn.ProductId)
                : null;
            (decimal Price, DateTime SaleDate)? priceAt = product is null
                ? null
                : _db.GetTradePriceOn(TransactionKind.Sale, _selectedStoreId, product.Id, coReturn.From);
            List<Product> rowProducts = product is null ? products : [product, .. products.Where(x => x.Id != product.Id)];
            DataGridViewRow row = AddParsedRow(
                rowProducts, product?.Name ?? coReturn.Name, -coReturn.Qty,
                priceAt?.Price ?? 0, product?.Spec ?? "", product?.Unit ?? "");
            // The memo names the return date. It adds a check-price note when no price was found,
            // or the price's sale date when that differs. For example, a 3/5 return priced from a
            // 3/2 sale gives "반품 3/5분 · 3/2 단가". The note goes before any existing memo.
            string note = $"반품 {coReturn.From:M/d}분" +
                (priceAt is null ? " · 단가 확인(그 무렵 판매 없음)" : priceAt.Value.SaleDate != coReturn.From.Date ? $" · {priceAt.Value.SaleDate:M/d} 단가" : "");
            string baseMemo = Convert.ToString(row.Cells["Memo"].Value) ?? "";
            row.Cells["Memo"].Value = baseMemo.Length > 0 ? note + " · " + baseMemo : note;
        }
    }

    /// <summary>코너 목록에 없는 구역이 있으면 '코너 더하기'로 매출처에 저장합니다.</summary>
    private void NotifyUnknownCorners()
    {
        // Runs only with a selected store whose corner list is not empty.
        if (_selectedStoreId <= 0 || _corner == null || _corner.Corners.Count == 0) return;
        // Counted rows are rows of this grid with an empty corner cell and a hint missing from the
        // store's corners, grouped case-insensitively. For example, two rows hinting "Bakery" give
        // "Bakery 2행".
        List<string> unknownCorners = _cornerHints
            .Where(kv => kv.Key.DataGridView == _parsed && CornerColumn.Get(kv.Key).Length == 0
                         && !_corner.Corners.Any(c => c.Equals(kv.Value, StringComparison.OrdinalIgnoreCase)))
            .Select(kv => kv.Value)
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .Select(g => $"{g.Key} {g.Count()}행")
            .ToList();
        _unknownCornerNote = unknownCorners.Count == 0 ? "" :
            $"⚠ {_selectedStore.Text.Trim()} 코너 목록에 없는 구역: {string.Join(", ", unknownCorners)} — 코너 칸이 비어 있습니다(매출처 수정에서 코너를 더하면 다음부터 자동)";
        if (_unknownCornerNote.Length == 0) return;

        // The same rows are reduced to distinct names, compared without case, for saving.
        List<string> names = _cornerHints
            .Where(kv => kv.Key.DataGridView == _parsed && CornerColumn.Get(kv.Key).Length == 0
                         && !_corner.Corners.Any(c => c.Equals(kv.Value, StringComparison.OrdinalIgnoreCase)))
            .Select(kv => kv.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The test hook answers first. Otherwise SuppressPromptsForTest counts as No, and failing
        // both the dialog decides.
        bool add = AddCornersAnswerForTest?.Invoke(names)
                   ?? (!SuppressPromptsForTest
                       && MessageBox.Show(this,
                           $"{_selectedStore.Text.Trim()}의 코너 목록에 없는 구역이 있습니다: {string.Join(", ", unknownCorners)}\n\n" +
                           "코너 목록에 더하고 이 줄들의 코너로 넣을까요?\n(매출처 관리의 코너 목록에 저장되어 다음 발주서부터 자동으로 들어갑니다)",
                           "코너 더하기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        if (add) AddStoreCorners(names);
        else UiHelpers.ShowToast(this, _unknownCornerNote, UiHelpers.PurchaseColor, 8000);
    }

    private void AddStoreCorners(IReadOnlyList<string> names)
    {
        Partner? store = _db.GetPartner(_selectedStoreId);
        if (store == null || names.Count == 0) return;
        // Existing corners keep their order. New names are appended only when not already present,
        // ignoring case, and the list is stored joined by newlines.
        List<string> merged = [.. store.CornerNames];
        merged.AddRange(names.Where(n => !merged.Contains(n, StringComparer.OrdinalIgnoreCase)));
        Partner updated = store with { Corners = string.Join("\n", merged) };
        _db.SavePartner(updated);
        // The cached store list is updated too, so later matching sees the new corners.
        int index = _stores.FindIndex(s => s.Id == updated.Id);
        if (index >= 0) _stores[index] = updated;
        _corner?.SetCorners(updated.CornerNames);
        _cornerSelector.SetCorners(updated.CornerNames, _cornerSelector.Current);
        // Hints are reapplied so the flagged rows can take the newly added corners.
        ApplyCornerHints();
        _unknownCornerNote = "";
        UiHelpers.ShowToast(this, $"✔ {updated.Name} 코너 목록에 {string.Join(", ", names)}을(를) 더했습니다", UiHelpers.SaleColor, 8000);
    }

    internal string DeliveryDateNoteForTest => _deliveryDateNote;
    internal string UnknownCornerNoteForTest => _unknownCornerNote;
    internal DateTime DateForTest => _date.Value.Date;

    private DataGridViewRow AddParsedRow(List<Product> products, string name, decimal qty, decimal price, string parsedSpec = "", string parsedUnit = "", string parsedWeight = "")
    {
        // 이 매출처가 쓰는 품목 별칭이 있으면 그 품목으로 맞춥니다.
        long? aliasProductId = _db.FindAliasProductId(_selectedStoreId, name);
        // A store alias, when found, gives the product id; otherwise 0 is passed.
        Product? product = MatchProduct(products, name, parsedSpec, "", parsedUnit, aliasProductId ?? 0);
        decimal rowPrice = price;
        // A price of 0 or less falls back to AutoSalePrice when a product matched. An unmatched
        // item keeps the price it was given.
        if (rowPrice <= 0 && product is not null)
            rowPrice = AutoSalePrice(product);
        // 본문에 적힌 규격·단위가 있으면 그것을, 없으면 품목의 것을 씁니다.
        string spec = parsedSpec.Length > 0 ? parsedSpec : product?.Spec ?? "";
        // The unit defaults to "개" when neither the text nor a product supplies one.
        string unit = parsedUnit.Length > 0 ? parsedUnit : product?.Unit ?? "개";
        string note = "";
        if (parsedWeight.Length > 0)
        {
            // Without a matched product, the weight word from the order becomes the unit.
            if (product is null)
                unit = parsedWeight;
            // 주문서가 kg를 수량으로 적고 제품은 40kg 박스라면 수량은 박스 수입니다.
            else if (parsedWeight == "kg" && PackageMeasure.TryParse(product.Spec, product.Unit, out PackageMeasure package) &&
                package.BaseUnit == "kg" && package.Quantity > 0m && package.Quantity != 1m)
            {
                // For example, 80 kg ordered of a 40 kg box product gives qty 2. 50 kg gives 1.25,
                // rounded to 3 decimals, and the memo records the kg ordered.
                decimal requestedKg = qty;
                qty = Math.Round(requestedKg / package.Quantity, 3);
                note = $"발주 {requestedKg:0.###}kg → {qty:0.###}{unit}";
            }
            else if (parsedWeight == "kg" && !unit.Equals("kg", StringComparison.OrdinalIgnoreCase))
                note = $"발주 {qty:0.###}kg";
        }

        // _fillingParsed stays set while the row is added and is reset in finally even if adding
        // fails.
        _fillingParsed = true;
        int rowIndex;
        try
        {
            rowIndex = _parsed.Rows.Add(_parsed.Rows.Count + 1, product?.Code ?? "", product?.Id ?? 0, name, product?.Name ?? name,
                product?.Origin ?? "", product?.Grade ?? "", spec, unit, UiHelpers.NormalizeDecimal(qty), UiHelpers.NormalizeDecimal(rowPrice), UiHelpers.NormalizeDecimal(qty * rowPrice), 0, note);
        }
        finally
        {
            _fillingParsed = false;
        }
        RecalcRow(rowIndex);
        RecolorRow(_parsed.Rows[rowIndex]);
        // The batch number is recorded only when it is positive.
        if (_pasteBatchSeq > 0) _pasteBatch[_parsed.Rows[rowIndex]] = _pasteBatchSeq;
        // Only a price passed in by the caller, such as a hot or return price, marks the row as
        // manually priced; an automatic price does not.
        if (price > 0) _manualPriceRows.Add(_parsed.Rows[rowIndex]);
        return _parsed.Rows[rowIndex];
    }
}
