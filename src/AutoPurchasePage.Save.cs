// 자동 매입 — 매입 확정(SaveAsPurchase)·바코드 학습·영수증 보관.
using JalvaTec.Code;
namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated {
    /// <summary>
    /// Confirms the grid as one purchase slip and returns true only after the slip is saved. Every
    /// early guard returns false before anything is written. The row loop, however, already saves
    /// aliases, barcodes and new products, so a cancel at the later duplicate question returns
    /// false with that learning kept.
    /// </summary>
    private bool SaveAsPurchase() {
        // Cleared first so that a cancelled or failed save never shows the learned-link notice
        // from the previous save.
        _lastLearnedNotice = "";
        // 마감된 기간에는 저장하지 않는다.
        if (_db.IsPeriodClosed(_date.Value)) {
            ApplyClosedState();
            ShowStatus($"🔒 {_date.Value:yyyy-MM-dd}은 마감된 기간이라 저장하지 않았습니다.", UiTheme.WarningDark);
            return false;
        }if (BlockGradeCert()) return false;
        if (BlockPdfBundleNonLead()) return false;
        var partnerName = _partner.Text.Trim();
        // An explicitly selected supplier wins. Otherwise the typed name is matched against active
        // suppliers, and 0 means neither gave a supplier.
        var partnerId = _selectedSupplierId > 0 ? _selectedSupplierId : PartnerEntryFilter.FindActiveByName(_db.GetPartners(PartnerKind.Supplier), partnerName)?.Id ?? 0;
        if (partnerId <= 0) {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "매입처를 먼저 선택해 주세요.\n\n위쪽 [🔍 매입처 검색]에 이름 일부를 넣고 나오는 단추를 누르면 선택됩니다.\n목록에 없는 새 매입처라면 [＋ 신규 매입처]로 만들어 주세요.", "매입처 선택");
            _partnerSearch.Focus();
            return false;
        }
        // The master record's name replaces the typed text, so the slip, the receipt archive and
        // the status line all use it. The typed text stays only when the id is not found in the
        // list.
        partnerName = _db.GetPartners(PartnerKind.Supplier).FirstOrDefault(x => x.Id == partnerId)?.Name ?? partnerName;
        // Rows filled by the offline mock recognition do not come from the real receipt, so saving
        // them needs an explicit yes.
        if (_scanIsOffline && !Confirm("오프라인 모의 결과", "이 표는 '오프라인 모의' 인식으로 채워졌습니다 — 실제 영수증 내용이 아닙니다.\n(거래처·품목·금액이 실제와 다를 수 있습니다)\n\n그래도 매입으로 저장할까요?"))
            return false;
        // If the date memo is not confirmed, focus goes back to the date picker.
        if (!_dateMemo.Confirm(this, _date.Value.Date, SuppressMessagesForTest)) { _date.Focus(); return false; }
        if (!HhtCheckBeforeSave()) return false;
        // This sign is applied to every line's quantity and amount further down. A negative sign
        // turns each positive grid line into a negative one.
        var qtySign = HhtQtySign();
        var salePrices = new List<decimal?>();
        var lines = new List<TransactionLine>();
        var products = _db.GetProducts();
        var learnedNotes = new List<string>();   // "원본 글씨 → 품목"
        var backfilled = 0;                      // 바코드를 이어 둔 줄
        var codesFilled = 0;                     // 그중 품목코드까지 이어 둔 것
        var foundNotes = new List<string>();   // 새로 만든 품목
        var ambiguousNotes = new List<string>();   // 이름·규격이 같은 상품이 여럿이어서 품목을 자동으로 붙이지 않은 줄
        var invalidBarcodes = new List<string>();
        var dupBarcodeNotes = new List<string>();
        // Collects barcodes of 8 or more characters, after trimming, that occur on more than one
        // grid row, compared ordinally. For example, one case barcode typed on a 6-pack row and a
        // 24-pack row is collected once. All rows are counted here, including sample and
        // zero-quantity rows.
        var dupBarcodes = new HashSet<string>(
            _items.Rows.Cast<DataGridViewRow>()
                .Select(r => (Convert.ToString(r.Cells["Barcode"].Value) ?? "").Trim()).Where(x => x.Length >= 8)
                .GroupBy(x => x, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key), StringComparer.Ordinal);
        // Pairs each meat row with its index in lines, so RegisterMeatAfterSave can find the saved
        // line for each row.
        var rowOrder = new List<(DataGridViewRow Row, int TxIndex)>();
        // Holds exactly one entry per added line, null where the row has no document VAT. A single
        // non-null entry routes the save through SaveTransactionWithLineVats.
        var lineVats = new List<LineVatRules.Result?>();
        // Records every added row with its resolved product id, including 0 for unlinked lines.
        // The list is passed to RememberPackOnSave after the save.
        var tradeLinks = new List<(DataGridViewRow Row, long ProductId)>();
        // Keyed by the base product id plus the upper-cased new name. Rows sharing the same
        // renamed text under the same base are therefore asked only once.
        var renameModes = new Dictionary<(long ParentId, string Name), RenamedGroupMode>();
        // 이름을 바꾼 줄은 저장 전에 품목 그룹을 먼저 묻는다.
        foreach (DataGridViewRow row in _items.Rows) {
            // Both passes skip rows tagged true and rows with an empty name or zero quantity, so
            // the second pass sees the same rows the first pass asked about.
            if (row.Tag is bool key && key) continue;
            var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            var rowQty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            if (name.Length == 0 || rowQty == 0) continue;
            // The question is asked only for rows that have no product, came from renaming a
            // product, and whose new name matches no active product name, ignoring case. A Cancel
            // aborts the whole save before any line is processed.
            if (Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value)) <= 0 && _renamedFromProduct.TryGetValue(row, out var renameBase)
                && !products.Any(p => p.IsActive && p.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))) {
                var choiceKey = (renameBase.Id, name.ToUpperInvariant());
                if (!renameModes.ContainsKey(choiceKey)) {
                    var spec = Convert.ToString(row.Cells["Spec"].Value) ?? "";
                    var unit = Convert.ToString(row.Cells["Unit"].Value) ?? "";
                    _lastEditedVariantField.TryGetValue(row, out var lastField);
                    // The dialog's default answer comes from the base product, the row's name,
                    // spec and unit, and the field the user edited last.
                    var defaultSame = ProductGroupHierarchy.ShouldPreferSameGroup(renameBase, name, spec, unit, lastField);
                    var choice = RenamedProductGroupChoiceDialog.Ask(this, renameBase, name, defaultSame, !SuppressMessagesForTest);
                    if (choice == RenamedGroupMode.Cancel) return false;
                    renameModes[choiceKey] = choice;
                }
            }
        }
        // The second pass turns each remaining row into a transaction line and learns links,
        // aliases and barcodes from it as it goes.
        foreach (DataGridViewRow row in _items.Rows) {
            if (row.Tag is bool isSample && isSample) continue;
            var name = Convert.ToString(row.Cells["Name"].Value) ?? "";
            var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            if (name.Trim().Length == 0 || qty == 0) continue;
            var price = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
            var productId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
            var spec = Convert.ToString(row.Cells["Spec"].Value) ?? "";
            var code = Convert.ToString(row.Cells["Code"].Value) ?? "";
            var lineId = productId;
            var origin = Str(row, "Origin");
            var unit = Str(row, "Unit");
            Product? affiliation = null;
            // Product resolution runs only for unlinked rows or rows the user edited. Other rows
            // keep the id and code already in the grid.
            if (productId <= 0 || _editedRows.Contains(row)) {
                // Rebuilds the first pass's key with the same trim and upper-casing, so the stored
                // answer is found.
                if (productId <= 0 && _renamedFromProduct.TryGetValue(row, out var rawParent) && renameModes.TryGetValue((rawParent.Id, name.Trim().ToUpperInvariant()), out var choice)) {
                    var sameGroup = choice == RenamedGroupMode.SeparateGroup;
                    var enriched = MasterEnrichmentService.ResolveFromRenamedBase(_db, products, rawParent, name.Trim(), origin, spec, unit, "", sameGroup);
                    lineId = enriched.Product.Id;
                    code = enriched.Product.Code;
                    affiliation = enriched.Product;
                    if (enriched.CreatedVariant)
                        foundNotes.Add($"{enriched.Product.Name} ({(code.Length > 0 ? code : "코드없음")}, {(sameGroup ? "별도 품목그룹 '" + enriched.Product.StandardName + "'" : "'" + enriched.Product.StandardName + "' 그룹 파생")})");
                } else if (productId <= 0 && IsAmbiguousProductMatch(products, name, spec)) {
                    lineId = 0; code = "";   // 매입 잘못 기록 방지 — 상품 잘못 기록 방지
                    ambiguousNotes.Add(spec.Length > 0 ? $"{name} ({spec})" : name);
                } else {
                    // Origin and unit are passed to Resolve only when no active product has this
                    // name. Otherwise they are passed empty.
                    var askCreate = productId <= 0 && !products.Any(p => p.IsActive && p.Name.Trim().Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
                    var enriched = MasterEnrichmentService.Resolve(
                        _db, products, name.Trim(), askCreate ? origin : "", spec, askCreate ? unit : "", "", productId);
                    lineId = enriched.Product.Id;
                    code = enriched.Product.Code;
                    affiliation = enriched.Product;
                    if (enriched.CreatedVariant)
                        foundNotes.Add($"{enriched.Product.Name} ({(code.Length > 0 ? code : "코드없음")}{(enriched.Product.Category == "신규" ? ", 신규" : "")})");
                }
            }
            // Rows not resolved above are looked up by id, so origin and unit can fall back to the
            // product master.
            affiliation ??= lineId > 0 ? products.FirstOrDefault(p => p.Id == lineId) : null;
            var o = origin.Length > 0 ? origin : (affiliation?.Origin ?? "");
            // The unit comes from the row first, then the product, and finally "개" when both are
            // empty.
            var u = unit.Length > 0 ? unit : (affiliation?.Unit is { Length: > 0 } productUnit ? productUnit : "개");
            var shippingSupplierId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["CommissionVendorId"].Value));
            var shippingCommissionRate = UiHelpers.DecimalFrom(row.Cells["CommissionRate"].Value);
            var amount = PurchaseMath.LineAmount(qty, price, UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
            // The flip comes after the amount is computed, so the commission below carries the
            // same sign as the amount.
            if (qtySign < 0) { qty = -qty; amount = -amount; }
            // The commission is amount × rate / 100. For example, an amount of 50,000 at a rate of
            // 10 gives 5,000.
            lines.Add(new TransactionLine(lineId, code, name.Trim(), o, spec, u,
                qty, price, amount, Convert.ToString(row.Cells["Memo"].Value) ?? "",
                Str(row, "Grade"), shippingSupplierId, shippingCommissionRate, amount * shippingCommissionRate / 100m,
                "", 0, Str(row, "Shipper"), "", null));
            // Sale prices, VAT results and trade links each get one entry per added line, so their
            // indexes match lines.
            salePrices.Add(PurchaseSalePrice.Value(row));
            lineVats.Add(DocVatFor(Str(row, DocVatColumn), amount));
            tradeLinks.Add((row, lineId));
            // In meat mode, non-charge rows are recorded with their line index, and the meat part
            // is learned for the product.
            if (_meatMode && !ReceiptCharges.IsChargeName(name)) {
                rowOrder.Add((row, lines.Count - 1));
                MeatScan.LearnPart(_db, lineId, Str(row, MeatPartColumn));
            }
            var raw = Str(row, "Raw");
            // Links and aliases are learned only for linked rows that have raw recognised text and
            // are not charge lines.
            if (lineId > 0 && raw.Length > 0 && !ReceiptCharges.IsChargeName(name)) {
                LearnTradeLink(row, partnerId, lineId);
                var by = Str(row, "MatchBy");
                // A row counts as reviewed by the user when its Name cell was edited by hand or
                // the match came from the user; that alias is stored as manual. A scan row matched
                // fuzzily or by barcode is stored with the false flag. Any other row learns no
                // alias.
                var reviewByUser = HumanCellsOf(row).Contains("Name") || by == "user";
                var reviewByOur = ScanIdOf(row) > 0 && (by.StartsWith("fuzzy", StringComparison.Ordinal) || by == "barcode");
                // The notice shows at most 24 characters of the raw text. A 30-character text, for
                // example, shows its first 24 followed by an ellipsis.
                var rawShort = raw.Length > 24 ? raw.Substring(0, 24) + "…" : raw;
                if (reviewByUser) {
                    _db.LearnItemAlias(partnerId, raw, lineId);                            // 내가 고쳤음(수동)
                    if (!SameText(raw, name)) learnedNotes.Add($"'{rawShort}' → {name.Trim()}");
                } else if (reviewByOur) {
                    _db.LearnItemAlias(partnerId, raw, lineId, false);
                    if (!SameText(raw, name)) learnedNotes.Add($"'{rawShort}' → {name.Trim()}");
                }
            }
            var barcode = (Convert.ToString(row.Cells["Barcode"].Value) ?? "").Trim();
            // A value that looks like a barcode but fails the check is never linked and is only
            // reported. A valid barcode is saved only when it does not already point at this
            // product.
            if (lineId > 0 && BarcodeCheck.LooksLikeBarcode(barcode) && !BarcodeCheck.IsValid(barcode))
                invalidBarcodes.Add(name + ": " + BarcodeCheck.Explain(barcode));
            else if (lineId > 0 && BarcodeCheck.IsValid(barcode) && _db.FindProductIdByBarcode(barcode) != lineId) {
                _db.SaveProductBarcode(barcode, lineId, 1m, unit: "낱개", memo: "매입입력(자동)");
                // The POS map is filled only when the product has no POS entry yet and the barcode
                // appears on a single row. A repeated barcode is always noted instead.
                if (_db.GetPosItemMap().GetValueOrDefault(lineId, "").Trim().Length == 0 && !dupBarcodes.Contains(barcode))   // 같은 바코드 여러 줄은 품목을 알 수 없어 잇지 않음
                    _db.SavePosItemMap(lineId, barcode, "매입입력(자동)");
                else if (dupBarcodes.Contains(barcode)) dupBarcodeNotes.Add($"{name} ({barcode})");
                // Counts every barcode saved to a product, whether or not the POS map was written.
                backfilled++;
                // The product is read fresh from the database rather than from the list loaded
                // before the loop. The barcode becomes its code only when the code is empty.
                var p = _db.GetProducts().FirstOrDefault(x => x.Id == lineId);
                if (p != null && p.Code.Trim().Length == 0) { _db.SaveProduct(p with { Code = barcode }, "매입입력(자동) 바코드"); codesFilled++; }
            }
        }
        // Nothing reaches here as a transaction if every row was skipped.
        if (lines.Count == 0) { if (!SuppressMessagesForTest) MessageBox.Show(this, "저장할 품목이 없습니다.", "확정"); return false; }
        var amt = lines.Sum(x => x.Amount);
        // A purchase counts as a likely duplicate when it has the same supplier, date and total.
        // Under tests, ConfirmForTest decides, and a missing callback lets the save proceed.
        if (_db.HasSimilarTransaction(partnerId, _date.Value.Date, amt, TransactionKind.Purchase)
            && (SuppressMessagesForTest
                ? !(ConfirmForTest?.Invoke("중복 의심") ?? true)
                : MessageBox.Show(this, $"같은 매입처·같은 날짜·같은 금액({UiHelpers.Money(amt)}원)의 매입이 이미 있습니다.\n중복 입력일 수 있습니다. 그래도 저장할까요?",
                    "중복 의심", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes))
            return false;
        var draft = new TransactionDraft(0, _date.Value.Date, TransactionKind.Purchase, partnerId, partnerName, "매입입력(자동)", lines);
        var savedId = lineVats.Any(v => v != null)
            ? _db.SaveTransactionWithLineVats(draft, lineVats)
            : _db.SaveTransaction(draft);
        _lastSavedTxId = savedId;
        // The owner window is null under tests, so no dialog is shown for the sale-price update.
        SalePriceChangedForTest = PurchaseSalePrice.SaveAfterPurchase(_db, savedId, lines, salePrices, partnerName, SuppressMessagesForTest ? null : this);
        _lastSavedPartnerId = partnerId;
        RememberPackOnSave(tradeLinks, partnerId, partnerName);
        // Archives the current scan's image first, then the merged scans' images. Blank and
        // text-order paths are dropped, and the resolved paths are deduplicated case-insensitively
        // so one file is archived once. Each failure is only recorded.
        foreach (var p in _merged.Select(s => s.ImagePath)
            .Prepend(_current?.ImagePath)
            .Where(p => !string.IsNullOrWhiteSpace(p) && !IsTextPath(p))
            .Select(p => ResolveScanPath(p) ?? p).Distinct(StringComparer.OrdinalIgnoreCase)) ArchiveReceipt(p, savedId, partnerName, amt);
        // The PDF is built from the current scan alone. A null result leaves the PDF note and
        // tooltip out.
        var archivePath = ResolveScanPath(_current) ?? _current?.ImagePath;
        var pdf = ReceiptPdf.Save(archivePath, partnerName, _date.Value.Date, amt);
        var meatNote = RegisterMeatAfterSave(savedId, partnerName, rowOrder);
        var saveNotes = new List<string>();
        if (meatNote.Length > 0) saveNotes.Add(meatNote);
        if (backfilled > 0) saveNotes.Add($"바코드 {backfilled}건 이어 둠" + (codesFilled > 0 ? $"(그중 {codesFilled}건은 품목코드로)" : ""));
        if (foundNotes.Count > 0) saveNotes.Add($"새 품목 {foundNotes.Count}건 등록({foundNotes[0]}{(foundNotes.Count > 1 ? $" 외 {foundNotes.Count - 1}" : "")})");
        if (pdf != null) saveNotes.Add("🧾 영수증철·업체 폴더(PDF)에 보관");
        // The note numbers sheets from 1. After saving index 0 of 3 sheets, it reads "2/3".
        if (_pendingSheets.Count > 1 && _sheetIndex + 1 < _pendingSheets.Count) {
            var nextSheet = _pendingSheets[_sheetIndex + 1];
            saveNotes.Add($"다음 영수증({_sheetIndex + 2}/{_pendingSheets.Count}" + (nextSheet.PartnerHint.Length > 0 ? " · " + nextSheet.PartnerHint : "") + ")을 표에 올렸습니다");
        }
        // Shows the first learned pair plus a count of the rest. For example, three pairs show the
        // first and "외 2건".
        _lastLearnedNotice = learnedNotes.Count > 0
            ? $"📚 다음부터 자동 연결 {learnedNotes.Count}건: {learnedNotes[0]}" + (learnedNotes.Count > 1 ? $" 외 {learnedNotes.Count - 1}건" : "") : "";
        var duplicateNote = "";
        // Each review list shows at most five items, followed by an ellipsis when more exist.
        if (dupBarcodeNotes.Count > 0) duplicateNote += $"\n\n같은 바코드가 여러 줄에 있어 포스 연결은 넣지 않았습니다({dupBarcodeNotes.Count}건):\n - "
            + string.Join("\n - ", dupBarcodeNotes.Take(5)) + (dupBarcodeNotes.Count > 5 ? "\n - …" : "")
            + "\n묶음(6입·20입·24입)마다 포스 상품이 달라 어느 것인지 프로그램이 정할 수 없습니다.\n[핸드터미널(포스)] 화면에서 한 번 이어 두면 다음부터는 자동으로 나갑니다.";
        if (invalidBarcodes.Count > 0) duplicateNote += $"\n\n⚠ 성립하지 않는 바코드 {invalidBarcodes.Count}건은 품목에 잇지 않았습니다(잘못 읽힌 번호로 보입니다):\n - "
            + string.Join("\n - ", invalidBarcodes.Take(5)) + (invalidBarcodes.Count > 5 ? "\n - …" : "")
            + "\n바코드 칸에서 고치고 다시 저장하면 이어집니다.";
        if (ambiguousNotes.Count > 0) duplicateNote += $"\n\n동명 품목 연결 보류 {ambiguousNotes.Count}건:\n - "
            + string.Join("\n - ", ambiguousNotes.Distinct()) + "\n규격을 확인한 뒤 품목을 선택하면 다음 입력부터 정확히 연결됩니다.";
        ShowStatus($"✔ {partnerName} 매입 {lines.Count}품목 저장" + (saveNotes.Count > 0 ? " · " + string.Join(" · ", saveNotes) : "")
            + (_lastLearnedNotice.Length > 0 ? "  ·  " + _lastLearnedNotice : ""), UiTheme.Success);
        if (pdf != null) _statusTip.SetToolTip(_statusLine, $"{_statusLine.Text}\n\n🧾 영수증 원본: 영수증철(매입원장 [🧾 영수증 보기]) + 업체별 PDF {pdf}\n"
            + $"날짜·업체는 방금 입력한 매입 기준({_date.Value:yyyy-MM-dd} · {partnerName}) — 다르면 [영수증철]에서 고칠 수 있습니다.");
        // All review lists are gathered into one message box, shown after the status line is set.
        if (duplicateNote.Length > 0 && !SuppressMessagesForTest)
            MessageBox.Show(this, $"{partnerName} 매입 {lines.Count}품목을 저장했습니다. 아래를 확인해 주세요.{duplicateNote}", "저장 — 확인 사항");
        _recent?.RefreshPrices();
        UnsavedEntry.MarkSaved(this);
        OfferPosSend(savedId);
        // Moves to the next pending sheet. After the last sheet of a multi-sheet batch, the batch
        // is cleared and the banner hidden; a single sheet leaves both untouched.
        if (_pendingSheets.Count > 1 && _sheetIndex + 1 < _pendingSheets.Count)
            LoadSheet(_sheetIndex + 1);
        else if (_pendingSheets.Count > 1) { _pendingSheets.Clear(); _sheetBanner.Visible = false; }
        PetEvents.NotifySaved(PetSaveKind.Purchase);

        return true;

    }

    /// <summary>방금 저장한 매입전표를 포스(핸드터미널)로 보낼지 묻는다.</summary>
    private void OfferPosSend(long txId) {
        // Batch linking runs on every call, even under tests or with the POS off. The question
        // appears only when the POS is enabled and configured and the plan has sendable rows.
        LinkPosPdaBatches(txId);
        if (SuppressMessagesForTest || txId <= 0 || !PosSettings.IsEnabled(_db) || !PosSettings.IsConfigured(_db)) return;
        var tx = _db.GetTransaction(txId);
        if (tx == null) return;
        // The plan is built from the transaction as re-read from the database, together with the
        // current item, partner and group maps.
        var plan = PosSend.BuildPlan(tx, _db.GetPosItemMap(), _db.GetPosPartnerMap(), null, _db.GetPosGroupMap(),
            _db.GetProducts().ToDictionary(x => x.Id), PosSendKind.Purchase);
        if (plan.Rows.Count == 0) return;
        var text = "방금 저장한 매입을 포스(핸드터미널 수신함)로 보낼까요?\n\n"
            + $"보낼 수 있는 품목: {plan.Rows.Count}건"
            + (plan.Blockers.Count > 0 ? "\n\n전송 화면에서 해결할 것:\n - " + string.Join("\n - ", plan.Blockers.Take(4)) + (plan.Blockers.Count > 4 ? "\n - …" : "") : "");
        if (MessageBox.Show(this, text, "핸드터미널 전송", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The send dialog is given only the slip just saved.
        using var dlg = new PosSendDialog(_db, new List<TransactionDraft> { tx });
        dlg.ShowDialog(this);
    }

    /// <summary>스캔 사진을 영수증철에 보관하고 전표에 잇는다. 실패는 기록만 하고 저장을 막지 않는다.</summary>
    private void ArchiveReceipt(string imagePath, long txId, string partnerName, decimal amount) {
        if (string.IsNullOrWhiteSpace(imagePath)) return;
        try {
            ArchiveReceiptCore(imagePath, txId, partnerName, amount);
            // When the image came from a PDF page, the original PDF is stored as a separate record
            // with amount 0 and its page count in the memo.
            if (PcScanDocument.OriginalOf(imagePath) is { } original)
                _db.SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "auto_purchase_pdf", partnerName, 0m, original.Item1, Path.GetFileName(original.Item1), txId, $"원본 PDF {original.Item2}쪽"));
        }
        catch (Exception ex) {
            // Recording the failure is itself guarded, so neither archiving nor logging can stop
            // the purchase save.
            try { _db.RecordReceiptArchiveFailure(txId, imagePath, ex.Message); } catch (Exception) { }
        }
    }
    private void ArchiveReceiptCore(string imagePath, long txId, string partnerName, decimal amount) {
        // An image counts as already stored when it exists and its folder's full path equals the
        // receipt folder, compared case-insensitively. An existing record for it, or for its
        // same-name PDF, is then linked to the slip instead of creating a new one.
        var alreadyInStore = File.Exists(imagePath) && string.Equals(
            Path.GetFullPath(Path.GetDirectoryName(imagePath) ?? ""), Path.GetFullPath(AppPaths.ReceiptDir), StringComparison.OrdinalIgnoreCase);
        if (alreadyInStore) {
            var existing = _db.FindReceiptFileByPath(imagePath) ?? FindCompanionPdfReceipt(imagePath);
            if (existing != null) {
                _db.LinkReceiptToTransaction(existing.Id, txId, partnerName, amount);
                return;
            }
        }
        // Any path other than an already stored, already recorded file must exist. This throw is
        // caught in ArchiveReceipt and recorded.
        if (!File.Exists(imagePath)) throw new FileNotFoundException("원본 사진 파일이 없습니다.", imagePath);
        // A stored file with no record is registered in place. Any other file is first copied into
        // the store by Archive.
        var stored = alreadyInStore ? imagePath : ReceiptArchiveService.Archive(imagePath);
        _db.SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "auto_purchase", partnerName, amount, stored, Path.GetFileName(imagePath), txId, ""));
    }

    /// <summary>사진과 같은 이름의 PDF가 영수증철에 있으면 그 기록을 돌려준다.</summary>
    private ReceiptFile? FindCompanionPdfReceipt(string imagePath) {
        // PDFs and blank paths return null. For an image "a.jpg", the lookup is for "a.pdf" in the
        // same folder.
        if (string.IsNullOrWhiteSpace(imagePath) || imagePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return null;
        var pdf = Path.ChangeExtension(imagePath, ".pdf");
        return File.Exists(pdf) ? _db.FindReceiptFileByPath(pdf) : null;
    }

    /// <summary>현재 스캔 건을 휴지통으로 보낸다. 저장된 원장은 건드리지 않음.</summary>
    private void DeleteCurrent() {
        if (_current == null) { MessageBox.Show(this, "휴지통으로 보낼 스캔 건을 선택하세요.", "휴지통으로"); return; }
        // A scan already saved is deleted from the list outright, not sent to the trash. Unsaved
        // scans take the trash path below.
        if (_current.Status == "저장완료") {
            if (MessageBox.Show(this, $"저장완료된 스캔 기록을 목록에서 삭제할까요?\n{Path.GetFileName(_current.ImagePath)}\n(이미 저장한 전표는 원장에 그대로 남습니다.)",
                    "기록 삭제", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            _db.DeleteAutoScanItem(_current.Id);
            ClearCurrentScan();
            RefreshTree();
            return;
        }
        if (MessageBox.Show(this, $"선택한 스캔 건을 휴지통으로 보낼까요?\n{Path.GetFileName(_current.ImagePath)}\n\n" +
                "매출·매입 원장에는 영향이 없고, 30일 안에 [휴지통]에서 복원할 수 있습니다.", "휴지통으로", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _db.TrashAutoScanItems(new[] { _current });
        ClearCurrentScan();
        RefreshTree();
    }

    /// <summary>현재 건의 사진을 명함철로 옮기고 스캔 목록에서는 휴지통으로 보낸다.</summary>
    private void MoveCurrentToCard() {
        // Text orders and scans whose image path cannot be resolved are refused.
        var path = _current != null && !IsTextOrder(_current) ? ResolveScanPath(_current) : null;
        if (_current == null || path == null) {
            MessageBox.Show(this, "명함 사진이 있는 스캔 건을 왼쪽 목록에서 먼저 선택하세요.", "명함철로");
            return;
        }
        // The scan is captured before the dialog opens, and that captured item is the one sent to
        // the trash.
        var cur = _current;
        using var form = new BusinessCardEditForm(null, _db);
        form.CreateControl();
        form.StoreImage(path);
        // When the test hook is set, it replaces the dialog and decides acceptance, and the
        // closing message is skipped.
        var ok = CardFormForTest != null ? CardFormForTest(form) : form.ShowDialog(this) == DialogResult.OK;
        if (!ok) return;
        // The card is saved before the scan is trashed. A cancel leaves both untouched.
        _db.SaveBusinessCard(form.Value);
        _db.TrashAutoScanItems(new[] { cur });
        ClearCurrentScan();
        RefreshTree();
        if (CardFormForTest == null)
            MessageBox.Show(this, "명함철에 넣었습니다. 이 사진은 매입 목록에서 뺐습니다(휴지통에서 30일 안 복원할 수 있음).", "명함철로");
    }

    internal void MoveCurrentToCardForTest() => MoveCurrentToCard();
}
