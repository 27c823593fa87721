/*
 * Turns the editable sale grid into a saved sale slip and then resets the page. SaveOrder runs a
 * chain of guards first: busy scan, pending cell edit, store selection, mock-scan warning,
 * linked-order rows, empty grid, already-saved inbox scans, date confirmation and the same-day
 * corner append. It then resolves each row to a product, stores the slip, writes delivery orders
 * and closes the inbox or customer order it came from. It builds one summary message, clears the
 * screen and may load the next waiting order. The remaining members are test hooks that read grid,
 * notice, corner and sheet state or drive the same private methods.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 01. 매출 입력 — 한 눈에 들어오는 한 장의 매출 전표.
///
/// 이 화면은 거래처 선택 → 주문서 텍스트 붙여넣기 → 표에서 수량·단가·품목 수정 →
/// 저장까지 전표 화면 하나에서 처리한다.
/// </summary>
internal sealed partial class OrderInputPage : UserControl, IPageActivated
{
    private void SaveOrder()
    {
        // 인식 작업이 끝나기 전에는 다시 저장하지 않는다 (재진입 방어).
        if (_scanBusy) return;
        // Commits the cell being edited so the loops below read the typed value; if the grid
        // rejects the edit, nothing is saved.
        if (!_parsed.EndEdit()) return;
        // A store id of 0 means no partner is chosen. The id is needed later for alias learning,
        // the overlap check and the slip itself.
        if (_selectedStoreId == 0)
        {
            MessageBox.Show(this, "거래처를 먼저 선택하세요. (검색 F2 또는 신규 매출처 F3)", "매출 등록");
            return;
        }
        if (!_parsed.Visible && !string.IsNullOrWhiteSpace(_orderText.Text))
            ApplyOrderTextOrSheets(_orderText.Text); // 표가 아직 안 만들어졌으면 저장 직전에 만든다

        // Asks only when the rows came from offline mock recognition. No is the default button.
        // When prompts are suppressed, the question is skipped and saving continues.
        if (_offlineMockScan && !SuppressPromptsForTest &&
            MessageBox.Show(this,
                "이 표는 '오프라인 모의' 인식으로 채워졌습니다 — 실제 주문서 내용이 아닙니다.\n\n그래도 매출로 저장할까요?",
                "오프라인 모의 결과", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // 주문 번호가 있는 판매 연동 행은 먼저 변경 가능 여부를 검사한다.
        if (!ValidatePoSaleRows()) return;

        // Needs at least one row with a non-blank name and a quantity other than zero. A negative
        // quantity passes this check; only zero is rejected.
        if (!_parsed.Rows.Cast<DataGridViewRow>().Any(r =>
            (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim().Length > 0 &&
            UiHelpers.DecimalFrom(r.Cells["Qty"].Value) != 0))
        {
            MessageBox.Show(this, "저장할 품목이 없습니다.", "매출 등록");
            return;
        }

        // 현재 주문과 합친 주문 가운데 이미 매출로 저장된 것.
        var alreadySaved = new[] { _currentInboxScan }.Concat(_mergedScans)
            .Where(x => x is { Id: > 0 })
            .Where(x => _db.GetAutoScanItem(x!.Id) is { } f && f.Status == "저장완료")
            .ToList();
        // The list holds the current inbox scan and every merged scan that has a stored id and a
        // stored status of 저장완료. A null current scan is dropped by the pattern test.
        if (alreadySaved.Count > 0)
        {
            // 묻지 않는 모드에서는 중복 저장을 바로 막는다.
            DuplicateInboxBlockedForTest = SuppressPromptsForTest;
            // When prompts are suppressed, the flag records the block and the method returns
            // without asking. Otherwise the prompt lists the distinct partner names, using a
            // fallback label for scans with an empty name.
            if (SuppressPromptsForTest || MessageBox.Show(this,
                    $"이 주문({string.Join(", ", alreadySaved.Select(x => x!.PartnerName.Length > 0 ? x.PartnerName : "받은 주문").Distinct())})은 이미 매출로 넣었습니다.\n또 저장하면 같은 주문 전표가 하나 더 생깁니다.\n\n그래도 저장할까요?",
                    "매출 등록", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }

        // If the date is not confirmed, focus goes back to the date picker so the user can change
        // it before saving again.
        if (!_dateMemo.Confirm(this, _date.Value.Date, SuppressPromptsForTest))
        {
            _date.Focus();
            return;
        }

        // 코너를 쓰는 거래처에 같은 날 매출전표가 있으면 그 전표에 이어 붙일지 물어본다.
        long appendToSaleId = 0;
        // The append offer only applies when the store's corner settings contain at least one
        // corner.
        if (_corner is { Corners.Count: > 0 })
        {
            var sameDay = CornerTools.FindSameDaySale(_db, _selectedStoreId, _date.Value.Date);
            if (sameDay != null)
            {
                // EntryChoice.First appends to the found slip and Cancel aborts. Any other answer
                // leaves appendToSaleId at 0, so a new slip is saved.
                var choice = CornerTools.AskAppend(this, _selectedStore.Text, sameDay, SuppressPromptsForTest);
                if (choice == EntryChoice.First) appendToSaleId = sameDay.Id;
                else if (choice == EntryChoice.Cancel) return;
            }
        }

        // Only `lines` is stored. createdVariantNames and learnedAliases feed the summary message
        // alone.
        var lines = new List<TransactionLine>();
        var products = _db.GetProducts();
        var createdVariantNames = new List<string>();
        var learnedAliases = new List<string>();

        // 품목이 아직 정해지지 않았거나 손으로 고친 행은 규격을 골라 확정한다.
        if (!SizeChoiceDialog.PickForRows(this, _parsed, _parsed.Rows.Cast<DataGridViewRow>(),
                products, r => UiHelpers.DecimalFrom(r.Cells["Qty"].Value) > 0
                              && (Convert.ToInt64(UiHelpers.DecimalFrom(r.Cells["ProductId"].Value)) <= 0
                              || _editedRows.Contains(r)),
                !SuppressPromptsForTest))
            return;

        // 행별로 다른 새 이름/기준품목 조합이 선택을 공유하지 않도록 조합 단위로 결정한다.
        var renamedGroupModeByName = new Dictionary<(long BaseId, string Name), RenamedGroupMode>();
        // The first pass asks the group question once per pair of base product id and upper-cased
        // name, before any product is resolved. Rows are skipped if they have a blank name, zero
        // quantity, an existing product id, no rename record, or a name that already matches an
        // active product. For example, two rows renamed from base 7 to "Apple" and "apple" share
        // the key (7, "APPLE") and get one question.
        foreach (DataGridViewRow row in _parsed.Rows)
        {
            var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            if (name.Length == 0 || qty == 0) continue;
            var pid = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
            if (pid > 0) continue;
            if (!_renamedFromProduct.TryGetValue(row, out var baseP)) continue;
            if (products.Any(p => p.IsActive
                                   && p.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
                continue;                                  // 입력된 이름에 맞는 기존 품목이 따로 있다
            // The name is upper-cased so that case variants share one decision. The second loop
            // rebuilds the key the same way for its lookup.
            var key = (baseP.Id, name.ToUpperInvariant());
            if (renamedGroupModeByName.ContainsKey(key)) continue;
            var spec = Convert.ToString(row.Cells["Spec"].Value) ?? "";
            var unit = Convert.ToString(row.Cells["Unit"].Value) ?? "";
            // 이름이 바뀐 행은 기준 품목의 실제 그룹과 마지막으로 고친 칸에 따라 기본 선택을 정한다.
            _lastEditedVariantField.TryGetValue(row, out var manualSpecField);
            // The default answer depends on the base product, the new name, spec and unit, and the
            // field the user edited last. If no edited field is recorded, TryGetValue leaves
            // manualSpecField at its default.
            var preferSameGroup = ProductGroupHierarchy.ShouldPreferSameGroup(
                baseP, name, spec, unit, manualSpecField);
            // Showing the dialog is switched off when prompts are suppressed. A Cancel answer ends
            // the save before any row is resolved.
            var mode = RenamedProductGroupChoiceDialog.Ask(this, baseP, name, preferSameGroup,
                !SuppressPromptsForTest);
            if (mode == RenamedGroupMode.Cancel) return;
            renamedGroupModeByName[key] = mode;
        }
        // In the second pass, rows that have a product id and were not edited keep their id and
        // code as they are. Other rows are resolved or created below.
        foreach (DataGridViewRow row in _parsed.Rows)
        {
            var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            if (name.Length == 0 || qty == 0) continue;
            var price = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
            var pid = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
            var origin = Convert.ToString(row.Cells["Origin"].Value) ?? "";
            var spec = Convert.ToString(row.Cells["Spec"].Value) ?? "";
            var unit = Convert.ToString(row.Cells["Unit"].Value) ?? "개";
            var grade = Convert.ToString(row.Cells["Grade"].Value) ?? "";
            var rowCode = Convert.ToString(row.Cells["Code"].Value) ?? "";
            var createdProductId = pid;
            // 품목이 정해지지 않았거나 고친 행은 규격/단위/원산지/등급으로 품목을 찾거나 새로 만든다.
            if (pid <= 0 || _editedRows.Contains(row))
            {
                // The renamed-base path needs all three: no product id, a rename record, and a
                // mode stored by the first pass. Rows skipped there because an active product
                // already has the typed name fall through to Resolve instead.
                if (pid <= 0 && _renamedFromProduct.TryGetValue(row, out var baseP)
                    && renamedGroupModeByName.TryGetValue(
                        (baseP.Id, name.Trim().ToUpperInvariant()), out var variantMode))
                {
                    var createSeparateGroup = variantMode == RenamedGroupMode.SeparateGroup;
                    // The result is either an existing product or a new variant. A SeparateGroup
                    // answer asks for a new product group; otherwise the variant is built within
                    // the base product's group. Only newly created variants are listed in the
                    // summary.
                    var renamedResult = MasterEnrichmentService.ResolveFromRenamedBase(
                        _db, products, baseP, name.Trim(), origin, spec, unit, grade, createSeparateGroup);
                    createdProductId = renamedResult.Product.Id;
                    rowCode = renamedResult.Product.Code;
                    if (renamedResult.CreatedVariant)
                    {
                        var basis = createSeparateGroup
                            ? $"별도 품목그룹 '{renamedResult.Product.StandardName}'"
                            : $"'{renamedResult.Product.StandardName}' 그룹 파생";
                        createdVariantNames.Add(
                            $"{renamedResult.Product.Name} ({(rowCode.Length > 0 ? rowCode : "코드없음")}, {basis})");
                    }
                }
                else
                {
                    // The row's product id is passed as well, so an edited row can resolve to its
                    // old product or to a new variant when its spec, unit, origin or grade
                    // changed. An ambiguous result stops the whole save, because the name matched
                    // several size products and the user must enter a spec.
                    var result = MasterEnrichmentService.Resolve(
                        _db, products, name.Trim(), origin, spec, unit, grade, pid);
                    if (result.Ambiguous)
                    {
                        if (!SuppressPromptsForTest)
                            MessageBox.Show(this,
                                $"{name.Trim()}은(는) 크기별 품목이 여럿입니다. 규격을 입력해 주세요.",
                                "매출 등록");
                        return;
                    }
                    createdProductId = result.Product.Id;
                    rowCode = result.Product.Code;
                    if (result.CreatedVariant)
                    {
                        // Category 신규 marks a newly priced item. The summary then shows ", 신규" in
                        // place of the unit, for example "Apple (A12, 신규)" against "Apple (A12,
                        // 박스)".
                        var newPriceItem = result.Product.Category == "신규";
                        createdVariantNames.Add(
                            $"{result.Product.Name} ({(rowCode.Length > 0 ? rowCode : "코드없음")}"
                            + $"{(newPriceItem ? ", 신규" : ", " + (unit.Length > 0 ? unit : "개"))})");
                    }
                }
            }
            // The amount comes from ShownAmount, so the slip stores what the grid displays rather
            // than a fresh qty × price. Corner and manual cost are read through their own row
            // helpers.
            lines.Add(new TransactionLine(createdProductId, rowCode, name.Trim(), origin, spec, unit, qty, price,
                                          ShownAmount(row, qty, price),
                                          Convert.ToString(row.Cells["Memo"].Value) ?? "",
                                          Convert.ToString(row.Cells["Grade"].Value) ?? "",
                                          0, 0, 0, "", 0, "", CornerColumn.Get(row), SaleManualCost.Value(row)));
            var rawInput = Convert.ToString(row.Cells["Raw"].Value) ?? "";
            // 주문서 원문 이름과 확정한 품목을 이 거래처 기준으로 기억해 둔다.
            if (_poSaleSource == null && createdProductId > 0 && rawInput.Trim().Length > 0)
            {
                // Aliases are learned only for entries not coming from a linked order, with a
                // resolved product and non-blank raw text. They are listed in the summary only
                // when the raw text differs from the final name, ignoring case.
                _db.LearnItemAlias(_selectedStoreId, rawInput, createdProductId);
                if (!rawInput.Trim().Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
                    learnedAliases.Add(rawInput.Trim() + " → " + name.Trim());
            }
        }
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "저장할 품목이 없습니다.", "매출 등록");
            return;
        }

        // 새 전표로 저장할 때만 같은 날 겹치는 매출이 있는지 확인한다. 기존 전표에 더하기
        // (appendToSaleId)나 판매 연동 주문에서는 확인하지 않는다.
        var saleNote = "매출입력(자동)";
        SameDaySaleGuard.OverlapContext? overlapContext = null;
        // firstSaveBatch is false for a linked-order source and for inbox scans whose hash starts
        // with "po-sale:". Comparing with `!= true` makes a missing current scan count as a first
        // batch.
        var firstSaveBatch = _poSaleSource == null && _currentInboxScan?.ImageHash.StartsWith("po-sale:", StringComparison.Ordinal) != true;
        if (appendToSaleId == 0 && firstSaveBatch && _selectedStoreId > 0)
        {
            var newPartner = _db.GetPartner(_selectedStoreId);
            var overlap = SameDaySaleGuard.FindOverlap(_db, newPartner, _date.Value.Date, lines);
            if (overlap != null)
            {
                // CancelWrong and MergeIntoPrior both return without saving; MergeIntoPrior also
                // opens the earlier slip. SendAddon keeps the overlap for linking after the save
                // and adds the add-on memo. Any other answer saves normally.
                switch (SameDaySaleGuard.AskBeforeSave(this, overlap, SuppressPromptsForTest))
                {
                    case SameDaySaleGuard.Choice.CancelWrong:
                        // 잘못 입력한 주문이면 전표 없이 끝낸다.
                        return;
                    case SameDaySaleGuard.Choice.MergeIntoPrior:
                        // 기존 전표는 수정하지 않고 그 전표 창으로 옮겨 준다.
                        var owner = FindForm() ?? (Control)this;
                        SameDaySaleGuard.OpenPriorSale(owner, _db, overlap.PriorTx.Id);
                        return;
                    case SameDaySaleGuard.Choice.SendAddon:
                        overlapContext = overlap;
                        saleNote = SameDaySaleGuard.WithAddonMemo(saleNote);
                        break;
                }
            }
        }

        // 마지막으로 저장한 전표 ID.
        long txId;
        // 장부 마감이나 조회 전용 모드로 저장이 거부되면 안내만 하고 편집 상태로 돌아간다.
        try
        {
            // 같은 날 전표에 이어 붙이기로 했으면 그 전표에 품목들을 덧붙인다.
            txId = appendToSaleId > 0
                ? CornerTools.AppendLines(_db, appendToSaleId, lines, "")
                : 0;
            // A new slip is saved when no append was chosen or AppendLines returned 0 or less.
            // appendToSaleId is reset to 0 so the delivery-order and message steps treat it as a
            // new sale.
            if (txId <= 0)
            {
                appendToSaleId = 0;
                txId = _db.SaveTransaction(new TransactionDraft(0, _date.Value.Date, TransactionKind.Sale, _selectedStoreId,
                   _selectedStore.Text, saleNote, lines));
            }
        }
        catch (Exception ex) when (ex is LedgerClosedException or ReadOnlyModeException)
        {
            // Only ledger-closed and read-only refusals are caught here; any other exception
            // leaves the method. The grid keeps its rows so the user can retry.
            if (!SuppressPromptsForTest)
                MessageBox.Show(this, ex.Message, ex is LedgerClosedException ? "장부 마감" : "조회 전용",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            PetEvents.NotifyMoment(PetMoment.Oops);
            return;
        }
        // The id is kept for tests to inspect.
        LastSavedTransactionIdForTest = txId;

        // 추가분으로 따로 저장했으면 앞 전표와 연결하고 답장 문구를 보여 준다.
        if (overlapContext != null && txId > 0)
        {
            // The link needs both the new id and the earlier slip's time and proof code captured
            // by FindOverlap.
            SameDaySaleGuard.SaveAddonLink(_db, txId, overlapContext.PriorTx.Id,
                overlapContext.PriorTime, overlapContext.PriorProofCode);
            var owner = FindForm() ?? (Control)this;
            SameDaySaleGuard.ShowReplyCopyDialog(owner, _db, txId,
                "추가분 매출 전표를 따로 저장했습니다.", SuppressPromptsForTest);
        }

        // Runs after every successful save, whether the slip was new or appended.
        OfferBackorder(_selectedStoreId, _selectedStore.Text);

        // 판매 연동 주문은 저장한 전표로 답장을 보낸다. 그 밖의 매출은 답장 여부를 물어본다.
        var poSale = _poSaleSource;
        // A reply is sent automatically only for a linked order with a non-empty order id and an
        // item version above 0. Other linked sources get neither the send nor the offer, because
        // the else branch requires no linked source.
        if (poSale?.PoOrderId is { Length: > 0 } && poSale.PoItemsVer > 0)
        {
            var owner = FindForm() ?? (Control)this;
            PoSaleReply.SendFromSavedDraftSoon(owner, _db, poSale, txId);
        }
        else if (_poSaleSource == null && !SuppressPromptsForTest)
        {
            PoSaleReply.OfferAfterSale(FindForm(), _db, txId);
        }
        // 저장한 매출 품목으로 납품 주문장을 만든다.
        var salePo = lines.Select(l => new DeliveryOrderRow(0, _selectedStore.Text, _date.Value.Date,
            l.ProductName, l.Spec, l.Origin, l.Quantity, l.Unit, "매출입력(자동)", "", false, "")).ToList();
        // One delivery row is made per saved line, all carrying the fixed source note.
        if (appendToSaleId > 0)
            _db.AppendDeliveryOrders(salePo, txId); // 덧붙인 전표엔 새 줄만 추가(기존 납품 기록 보존)
        else
            _db.SaveDeliveryOrders(salePo, txId);

        // 받은 주문에서 불러온 것이면 저장완료로 표시해 다시 저장되지 않게 한다.
        var activeInbox = false;
        // Linked-order scans are closed by MarkPoSaleScanSaved. Other scans are stored with the
        // chosen store name and 저장완료, which the duplicate check at the top looks for. The original
        // partner name is captured first as the inbox hint.
        if (_currentInboxScan != null)
        {
            var placeHint = _currentInboxScan.PartnerName;
            if (_currentInboxScan.ImageHash.StartsWith("po-sale:", StringComparison.Ordinal))
            {
                _db.MarkPoSaleScanSaved(_currentInboxScan);
            }
            else
            {
            _db.SaveAutoScanItem(_currentInboxScan with { PartnerName = _selectedStore.Text, Status = "저장완료" });
            }
            _db.MarkTelegramInboxProcessed(Path.GetFileName(_currentInboxScan.ImagePath),
                $"{_selectedStore.Text} / {lines.Count}품목 매출 저장", placeHint);
            _currentInboxScan = null;
            activeInbox = true;
        }
        // Merged scans keep their own partner names. The list is cleared afterwards so the next
        // order starts without merges.
        foreach (var merged in _mergedScans)
        {
            _db.SaveAutoScanItem(merged with { Status = "저장완료" });
            _db.MarkTelegramInboxProcessed(Path.GetFileName(merged.ImagePath), _selectedStore.Text + " 매출에 합쳐 저장", merged.PartnerName);
        }
        _mergedScans.Clear();

        // The wording depends on whether lines were appended; appendToSaleId is already 0 here if
        // the append fell back to a new slip.
        string msg = appendToSaleId > 0
            ? $"{_selectedStore.Text} 같은 날 전표에 {lines.Count}품목을 더하고 납품 주문장으로 보냈습니다.\n(3.거래/문서 > 03.주문장에서 확인·인쇄)"
            : $"{_selectedStore.Text} 매출 {lines.Count}품목을 등록하고 납품 주문장으로 보냈습니다.\n(3.거래/문서 > 03.주문장에서 확인·인쇄)";
        if (createdVariantNames.Count > 0)
            msg += $"\n\n새 품목(변형) 자동 등록 {createdVariantNames.Count}건:\n - "
                + string.Join("\n - ", createdVariantNames)
                + "\n\n(기존 품목은 그대로 두고, 바뀐 규격/단위/원산지/등급은 새 코드로 추가했습니다.)";
        if (learnedAliases.Count > 0)
            msg += $"\n\n✔ 주문서 이름 연결을 기억했습니다 ({learnedAliases.Count}건):\n - "
                + string.Join("\n - ", learnedAliases)
                + "\n\n다음 주문부터 왼쪽 이름이 오면 오른쪽 품목으로 자동 연결됩니다.";

        // 묶음에 다음 주문이 남아 있으면 같이 알려준다.
        if (_pendingSheets.Count > 1 && _sheetIndex + 1 < _pendingSheets.Count)
            msg += $"\n\n다음 주문 묶음({_sheetIndex + 2}/{_pendingSheets.Count}{SheetLabel(_pendingSheets[_sheetIndex + 1])})을 표에 올립니다.";

        // 받은 주문을 불러와 저장한 경우 — 그 주문을 완료로 닫고, 아직 남은 대기 주문이 있는지 적어 둔다.
        int waitingAfter = 0;
        // The flag is cleared before the try, so a database failure cannot leave it set. If the
        // count query throws, waitingAfter stays 0. The count covers today's orders whose first
        // Rest value is 대기.
        if (_fromCustomerOrder)
        {
            _fromCustomerOrder = false;
            try
            {
                if (_handoffOrderId > 0)
                {
                    _db.MarkCustomerOrderDone(_handoffOrderId, txId);
                    _handoffOrderId = 0;
                }
                _db.ReconcileOnlineOrders();
                waitingAfter = _db.GetCustomerOrdersForList(DateTime.Today).Count(o => o.Rest.Item1 == "대기");
            }
            // 매출은 이미 저장됐으므로 완료 표시 실패로 오류 창을 띄우지 않는다.
            catch (SqliteException) { }
            if (waitingAfter > 0)
                msg += $"\n\n받은 주문이 {waitingAfter}건 더 있습니다. [예]를 누르면 다음 주문을 바로 불러옵니다.";
        }
        LastSaveWaitingOrdersForTest = waitingAfter;

        // 받은 주문(폰·수신함)에서 불러와 저장했으면 수신함에 남은 주문이 있는지 센다.
        int scansAfter = 0;
        // Inbox scans are counted only when no customer order is waiting and no further sheet
        // remains in the batch, so at most one follow-up offer is made.
        if (activeInbox && waitingAfter == 0 && !(_pendingSheets.Count > 1 && _sheetIndex + 1 < _pendingSheets.Count))
        {
            try { scansAfter = ProvisionalOrders.NextScans(_db).Count; }
            catch (SqliteException) { } // 수신함을 못 읽어도 오류 창을 띄우지 않는다
            if (scansAfter > 0)
                msg += $"\n\n받은 주문(폰·수신함)이 {scansAfter}건 더 있습니다. [예]를 누르면 다음 주문을 바로 불러옵니다.";
        }
        LastSaveWaitingScansForTest = scansAfter;

        // 다음 대기 주문을 불러올지는 사용자 선택으로만 결정한다.
        bool nextScanAnswer = NextScanAnswerForTest ?? false;
        bool WantLoadNext = false;
        if (!SuppressPromptsForTest)
        {
            if (scansAfter > 0)
            {
                // With waiting scans, the answer is stored in nextScanAnswer. Otherwise a Yes/No
                // box is shown for waiting customer orders, or an OK-only box whose result is
                // never Yes, so WantLoadNext stays false.
                nextScanAnswer = MessageBox.Show(this, msg, "매출 등록", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
            }
            else
            {
                WantLoadNext = waitingAfter > 0
                    ? MessageBox.Show(this, msg, "매출 등록", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                    : MessageBox.Show(this, msg, "매출 등록") == DialogResult.Yes;
            }
        }
        PetEvents.NotifySaved(PetSaveKind.Sale);
        // 전표 결과 안내가 있으면 대화창 뒤 작은 알림으로만 보여준다.
        string passNote = PassService.DescribeTransactionResult(_db, txId);
        // A note containing ⚠ is shown in the purchase color, any other note in the sale color,
        // for 8000 ms.
        if (!string.IsNullOrEmpty(passNote))
            UiHelpers.ShowToast(this, passNote, passNote.Contains('⚠') ? UiHelpers.PurchaseColor : UiHelpers.SaleColor, 8000);
        // The reset comes after the message boxes, because the message text used
        // _selectedStore.Text before ClearStoreSelection empties it.
        ClearOrder();
        ClearStoreSelection();
        _search.Clear();
        ShowMatches(new List<Partner>(), null, false);
        UnsavedEntry.MarkSaved(this); // 이 전표를 저장했으니 창을 닫으며 물어보지 않는다

        // 묶음에 다음 주문이 남아 있으면 이어서 표에 올리고, 없으면 거래처 검색으로 돌아간다.
        if (!AdvanceSheetAfterSave())
            _search.Focus();

        // 최근 입력 목록과 최근 가격을 새로고침한다.
        RefreshRecentEntries();
        _recent?.RefreshPrices();
        RefreshOrdersCount();

        // Waiting customer orders take priority. The inbox is read again here rather than reusing
        // the count, and the first entry is loaded.
        if (WantLoadNext)
        {
            var nextCustomers = CustomerOrderInboxPage.Waiting(_db);
            if (nextCustomers is { Count: > 0 })
            {
                OpenWaitingOrder(nextCustomers[0]);
            }
        }
        else if (nextScanAnswer && scansAfter > 0)
        {
            // 수신함의 다음 주문을 넘겨받아 불러온다.
            var scans = ProvisionalOrders.NextScans(_db);
            if (scans is { Count: > 0 })
            {
                // The scan is handed over through the static PendingSale slot, which
                // ConsumeAiInboxHandoff then reads.
                AiInboxHandoff.PendingSale = scans[0];
                ConsumeAiInboxHandoff();
            }
        }

        RefreshScanTree(); // 저장한 초안은 목록에서 빠진다(초안 트리 새로고침)
    }

    /// <summary>
    /// Holds the inbox-scan count computed by the last SaveOrder, or 0 when it was not counted.
    /// </summary>
    internal int LastSaveWaitingScansForTest { get; private set; }

    /// <summary>
    /// Holds the waiting customer-order count from the last SaveOrder.
    /// </summary>
    internal int LastSaveWaitingOrdersForTest { get; private set; }

    /// <summary>
    /// Makes the next save take the customer-order branch in SaveOrder.
    /// </summary>
    internal void MarkFromCustomerOrderForTest()
    {
        _fromCustomerOrder = true;
    }

    internal void ApplyOrderTextForTest(string text, bool append = false)
    {
        ApplyOrderText(text, false, append);
    }

    internal int DuplicateMarkCountForTest => _dupRows.Count;

    internal string DuplicateWarningForTest => _dupNoticeText;

    internal string NoticeTextForTest => (_dupWarn.Text + " " + _newWarn.Text).Trim();

    internal string NewNoticeTextForTest => _newWarn.Text;

    internal bool LegendVisibleForTest => _legend?.Visible ?? false;

    /// <summary>
    /// Subtracts one from the legend's child count; with no legend, (1) − 1 gives 0.
    /// </summary>
    internal int LegendEntryCountForTest => (_legend?.Controls.Count ?? 1) - 1;

    internal string CellAtForTest(int rowIndex, string column)
    {
        return Convert.ToString(_parsed.Rows[rowIndex].Cells[column].Value) ?? "";
    }

    internal Color CellBackForTest(int rowIndex, string column)
    {
        return _parsed.Rows[rowIndex].Cells[column].Style.BackColor;
    }

    internal string CellToolTipForTest(int rowIndex, string column)
    {
        return _parsed.Rows[rowIndex].Cells[column].ToolTipText;
    }

    /// <summary>
    /// An out-of-range index gives false. Otherwise the name cell counts as red when its fore color
    /// equals DupText.
    /// </summary>
    internal bool IsNameCellRedForTest(int rowIndex)
    {
        return rowIndex >= 0 && rowIndex < _parsed.Rows.Count
            && _parsed.Rows[rowIndex].Cells["Name"].Style.ForeColor == DupText;
    }

    /// <summary>
    /// Returns 0 for an out-of-range index or a row with no recorded paste batch.
    /// </summary>
    internal int PasteBatchAtForTest(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _parsed.Rows.Count
            || !_pasteBatch.TryGetValue(_parsed.Rows[rowIndex], out var batch))
            return 0;
        return batch;
    }

    /// <summary>
    /// Reads the id the same way SaveOrder does, returning 0 for an out-of-range index.
    /// </summary>
    internal long ProductIdAtForTest(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _parsed.Rows.Count) return 0;
        return Convert.ToInt64(UiHelpers.DecimalFrom(_parsed.Rows[rowIndex].Cells["ProductId"].Value));
    }

    internal string RawAtForTest(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= _parsed.Rows.Count) return "";
        return Convert.ToString(_parsed.Rows[rowIndex].Cells["Raw"].Value) ?? "";
    }

    /// <summary>
    /// An id not found among the loaded stores leaves the selection unchanged.
    /// </summary>
    internal void SelectStoreForTest(long storeId)
    {
        var store = _stores.FirstOrDefault(x => x.Id == storeId);
        if (store != null)
            SelectStore(store);
    }

    /// <summary>
    /// Replays the steps of a user name edit in order: resolve the product, recalculate, recolor,
    /// then refresh the duplicate marks.
    /// </summary>
    internal void EditRowNameForTest(int rowIndex, string name)
    {
        _parsed.Rows[rowIndex].Cells["Name"].Value = name;
        ResolveEditedProduct(rowIndex);
        RecalcRow(rowIndex, null);
        RecolorRow(_parsed.Rows[rowIndex]);
        RefreshDuplicateMarks();
    }

    internal void SaveOrderForTest()
    {
        SaveOrder();
    }

    internal bool CornerColumnVisibleForTest => _parsed.Columns["Corner"].Visible;

    internal int CornerDisplayIndexForTest => _parsed.Columns["Corner"].DisplayIndex;

    internal List<string> CornerChoicesForTest
    {
        get
        {
            if (_parsed.Columns["Corner"] is not DataGridViewComboBoxColumn column)
                return new List<string>();
            return column.Items.Cast<object>().Select(x => Convert.ToString(x) ?? "").ToList();
        }
    }

    internal void PickCornerForTest(int rowIndex, string corner)
    {
        _corner?.Pick(_parsed.Rows[rowIndex], corner);
    }

    internal void FillBlankCornersForTest(string corner)
    {
        _corner?.FillBlank(corner);
    }

    internal void AddManualItemForTest()
    {
        AddManualItem();
    }

    /// <summary>
    /// Reveals the column, opens the editor with its text selected, writes the text if the editor
    /// is a TextBox, and commits. It returns the stored value so tests see what the grid kept;
    /// other editor types leave the value unchanged.
    /// </summary>
    internal string CommitCellEditForTest(int rowIndex, string column, string text)
    {
        GridLayoutKit.RevealColumn(_parsed, column);
        _parsed.CurrentCell = _parsed.Rows[rowIndex].Cells[column];
        _parsed.BeginEdit(true);
        if (_parsed.EditingControl is TextBox editor)
            editor.Text = text;
        _parsed.EndEdit();
        return Convert.ToString(_parsed.Rows[rowIndex].Cells[column].Value) ?? "";
    }

    /// <summary>
    /// True only when the grid is an EnterFlowGrid whose Enter-key flow skips the Corner column.
    /// </summary>
    internal bool CornerFlowSkippedForTest =>
        _parsed is EnterFlowGrid grid && grid.FlowSkipColumns.Contains("Corner");

    /// <summary>
    /// Rebuilds the candidate list first, so the ids reflect the current grid and store.
    /// </summary>
    internal List<long> ItemCandIdsForTest()
    {
        BuildItemCands();
        return EnsureItemCands().Select(c => c.ProductId).ToList();
    }

    /// <summary>
    /// True once the candidate list has been built and not marked dirty since.
    /// </summary>
    internal bool ItemCandsBuiltForTest => !_itemCandsDirty;

    internal int ParsedRowCountForTest => _parsed.Rows.Count;

    internal void ShowMatchesForTest(List<Partner> matches, bool focusFirst)
    {
        ShowMatches(matches, null, focusFirst);
    }

    internal List<Control> MatchRowControlsForTest => _matchRow.Controls.Cast<Control>().ToList();

    internal RecentPricePanel RecentPanelForTest => _recent;

    internal List<ItemSuggest.Cand> ItemCandsForTest()
    {
        return EnsureItemCands();
    }

    internal void PasteTextForTest(string text)
    {
        _orderText.Text = text;
        ApplyOrderTextOrSheets(text);
    }

    internal int PendingSheetCountForTest => _pendingSheets.Count;

    internal int SheetIndexForTest => _sheetIndex;

    /// <summary>
    /// An empty string is returned while the banner is hidden.
    /// </summary>
    internal string SheetBannerForTest => _sheetBanner.Visible ? _sheetBanner.Text : "";

    internal string SelectedStoreNameForTest => _selectedStore.Text;
}
