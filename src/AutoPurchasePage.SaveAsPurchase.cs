/*
 * Turns parsed receipt scans into rows of the item grid and then saves that grid as one purchase
 * transaction. AppendScanLines adds rows for one scan result without saving anything. It also
 * keeps the printed totals for each page in _printedPages and running totals in _scanGrand,
 * _scanVat, _scanDeposit and _scanSupply, which later serve as a cross-check. SaveAsPurchase runs
 * a chain of guards and then makes two passes over the grid. The first pass asks about renamed
 * products, and the second builds transaction lines while learning aliases and barcodes. It writes
 * to the ledger only after every check has passed. RecordEditMetric keeps a running edit average
 * in two settings.
 */
using System.Text;

namespace JalvaTec;

/// <summary>
/// 자동매입입력 — 영수증 이미지에서 읽은 품목을 표로 보여 주고 매입으로 저장합니다.
/// </summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>인식 결과의 품목 줄을 품목표에 붙입니다. 저장하지 않습니다.</summary>
    private int AppendScanLines(AutoScanItem scan)
    {
        // If the result cannot be parsed, the method returns 0 and leaves the grid and all running
        // totals untouched.
        var parsed = ParseResult(scan.ResultJson);
        if (parsed is null) return 0;

        // Reloads products on every call, so products created since the previous scan are used for
        // matching and for the group badges.
        var products = _db.GetProducts();
        _productById = products.ToDictionary(p => p.Id);
        _groupBadges = ProductGroupHierarchy.Analyze(products);
        var forEntry = ProductEntryFilter.ForNewEntry(products);
        // A supplier picked explicitly wins; when none is picked (id 0 or less), the page's
        // current partner is used.
        var supplierId = _selectedSupplierId > 0 ? _selectedSupplierId : _currentPartnerId;
        var added = 0;
        // 육류표면 '합계' 줄이 품목으로 오인되지 않도록 MeatScan이 따로 잡습니다.
        var meatDoc = MeatScan.IsMeatDoc(parsed);
        // Folding needs all three conditions. When it holds, the fold flag is passed to each row
        // and the separate VAT/deposit rows at the end are not added.
        var fold = FoldCharges && !meatDoc && PurchasePack.CanFold(parsed.Items, parsed.GrandTotal);
        // Items with blank names are neither added nor counted, so the returned count can be lower
        // than parsed.Items.Count.
        foreach (var line in parsed.Items.Where(x => x.Name.Trim().Length > 0))
        {
            if (meatDoc && MeatScan.IsTotalLine(line)) continue;     // '합계' 줄이 품목으로 잡히지 않도록
            // The |= keeps a flag that is already set; an "xdoc" provider marks every line of this
            // scan as coming from a trade document.
            line.FromTrade |= parsed.Provider == "xdoc";
                      AddScanLineRow(line, forEntry, supplierId, scan.Id, fold);
            added++;
        }
        // VAT and deposit become their own rows only when charges were not folded into the item
        // rows.
        if (!fold) AddChargeRows(parsed.VatTotal, parsed.DepositTotal, 0);
        RenumberItems();
        // The first meat document switches meat mode on; if the mode is already on, every row is
        // repainted, earlier rows included.
        if (meatDoc && !_meatMode) SetMeatMode(parsed);
        else if (_meatMode)
        {
            foreach (DataGridViewRow r in _items.Rows) PaintMeatCells(r);
            UpdateMeatBar();
        }
        // 영수증마다 본문에 찍힌 합계를 쪽합계로 모아 둡니다
        (decimal Grand, decimal TaxFree) shell = _printedPages.Count == 0 ? (_scanGrand, 0) : _printedPages[0];
        if (_printedPages.Count == 0) _printedPages.Add(shell);
        // Each page stores its printed grand total and, in the second slot, its item sum (meat
        // total lines excluded) plus VAT and deposit. Example: items 10,000 and 5,000 with VAT
        // 1,500 give 16,500.
        _printedPages.Add((parsed.GrandTotal,
            parsed.Items.Where(x => !meatDoc || !MeatScan.IsTotalLine(x)).Sum(x => x.Amount)
            + parsed.VatTotal + parsed.DepositTotal));
        var printed = MeatScan.CombinedPrinted(_printedPages);
        // Only pages with a positive grand total count here, and the shell in slot 0 is among
        // them.
        var parsedSum = _printedPages.Where(p => p.Grand > 0).Sum(p => p.Grand);
        // Example: the shell holds 30,000 and the new page 20,000, so parsedSum is 50,000. If
        // CombinedPrinted returns 48,000, _scanGrand becomes 48,000 and the supply total is
        // cleared.
        if (_scanGrand > 0 && parsed.GrandTotal > 0 && printed > 0 && printed != parsedSum)
        {
            _scanGrand = printed;        // 쪽합계가 이긴다
            _scanSupply = default;
        }
        else if (_scanGrand > 0 && parsed.GrandTotal > 0)
        {
            _scanGrand += parsed.GrandTotal;
            _scanVat += parsed.VatTotal;
            _scanDeposit += parsed.DepositTotal;
            // The supply total is kept only while both the running value and this page are known;
            // otherwise it drops to 0.
            _scanSupply = _scanSupply > 0 && parsed.SupplyTotal > 0 ? _scanSupply + parsed.SupplyTotal : 0;
        }
        else if (_scanGrand == 0 && _scanSupply > 0 && parsed.SupplyTotal > 0)
            _scanSupply += parsed.SupplyTotal;
        else
            _scanSupply = _scanVat = _scanDeposit = _scanGrand = 0;          // 한쪽이라도 합계를 못 읽으면 검산 생략
        // The offline flag is only ever set here, never cleared, and SaveAsPurchase then asks for
        // confirmation before saving.
        if (parsed.Provider == "offline") { _scanIsOffline = true; _offlineBanner.Visible = true; }
        return added;
    }

    /// <summary>
    /// 확정 때 고친 칸 수를 누적해 저장 한 건당 평균 수정 칸 수를 보여 줍니다.
    /// </summary>
    private void RecordEditMetric(int cells)
    {
        // A stored value that cannot be parsed restarts from 0, and negative input adds nothing,
        // although the message below still shows the raw value.
        int cellsAcc = (int.TryParse(_db.GetSetting("scan.metric.cells", "0"), out int c) ? c : 0)
            + Math.Max(0, cells);
        // The count grows on every call, even when no cells were edited.
        int runCount = (int.TryParse(_db.GetSetting("scan.metric.count", "0"), out int n) ? n : 0) + 1;
        _db.SaveSetting("scan.metric.cells", cellsAcc.ToString());
        _db.SaveSetting("scan.metric.count", runCount.ToString());
        // Example: stored cells 9 and count 4, this time 3 cells, give 12/5 = 2.4, shown as "2.4".
        // That is above 2, so the warning color is used.
        double avg = runCount > 0 ? (double)cellsAcc / runCount : 0;
        _progress.Text = $"확정 완료 — 이번 {cells}칸 수정 · 평균 {avg:0.0}칸/건 (누적 {runCount}건)";
        _progress.ForeColor = avg <= 2 ? UiTheme.Success : UiTheme.Warning;
    }

    /// <summary>
    /// 매입으로 저장 — 품목은 거래처 품목에 참고로 남기고 거래 원장에 매입으로 남깁니다.
    /// 매입처는 필수(거래·분류의 기준), 표에 품명이 있는 줄만 저장합니다.
    /// </summary>
    private bool SaveAsPurchase()
    {
        // Cleared first, so any early return leaves no stale learned-alias notice.
        _lastLearnedNotice = "";
        // A closed period is checked before any other guard, and nothing is written to the
        // database.
        if (_db.IsPeriodClosed(_date.Value))
        {
            ApplyClosedState();
            ShowStatus($"🔒 {_date.Value:yyyy-MM-dd}은 마감된 기간이라 저장하지 않았습니다.", UiTheme.WarningDark);
            return false;
        }
        if (BlockGradeCert()) return false;
        if (BlockPdfBundleNonLead()) return false;
        var partnerName = _partner.Text.Trim();
        // The selected supplier wins; otherwise the typed name must match an active supplier, and
        // 0 means no match.
        long partnerId = _selectedSupplierId > 0
            ? _selectedSupplierId
            : PartnerEntryFilter.FindActiveByName(_db.GetPartners(PartnerKind.Supplier), partnerName)?.Id ?? 0;
        if (partnerId <= 0)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "매입처를 먼저 선택해 주세요.\n\n위쪽 [🔍 매입처 검색]에 이름 일부를 넣고 나오는 단추를 누르면 선택됩니다.\n목록에 없는 새 매입처라면 [＋ 신규 매입처]로 만들어 주세요.",
                    "매입처 선택");
            _partnerSearch.Focus();
            return false;
        }
        // The saved name is taken from the supplier record when found, so it matches the partner
        // id rather than the typed text.
        partnerName = _db.GetPartners(PartnerKind.Supplier).FirstOrDefault(x => x.Id == partnerId)?.Name ?? partnerName;
        if (_scanIsOffline && !Confirm("오프라인 모의 결과",
            "이 표는 '오프라인 모의' 인식으로 채워졌습니다 — 실제 영수증 내용이 아닙니다.\n"
            + "(거래처·품목·금액이 실제와 다를 수 있습니다)\n\n그래도 매입으로 저장할까요?")) return false;
        if (!_dateMemo.Confirm(this, _date.Value.Date, SuppressMessagesForTest))
        {
            _date.Focus();
            return false;
        }
        if (!HhtCheckBeforeSave()) return false;

        // A negative sign flips quantity and amount on every saved line below, so the whole
        // transaction is stored with negative amounts.
        int sign = HhtQtySign();

        // items, itemSalePrices, lineVats and packRows receive exactly one entry per saved row in
        // the same order. Position i refers to the same grid row in each, and meatRows stores that
        // position.
        var items = new List<TransactionLine>();
        var itemSalePrices = new List<decimal?>();
        var products = _db.GetProducts();
        var learnedNames = new List<string>();
        var addedNames = new List<string>();
        var ambiguousNames = new List<string>();
        int barcodeAdded = 0, barcodeCodeAdded = 0;
        var barcodeSkipped = new List<string>();                 // 검사 숫자가 안 맞는 바코드(잘못 읽힌 번호)
        var posDupSkipped = new List<string>();                  // 같은 바코드가 여러 줄에 있음 — 포스 연결 보류
        // 표 안에서 같은 바코드가 두 줄 이상에 나온 바코드
        var duplicateBarcodeTokens = _items.Rows.Cast<DataGridViewRow>()
            .Select(r => (Convert.ToString(r.Cells["Barcode"].Value) ?? "").Trim())
            .Where(x => x.Length >= 8).GroupBy(x => x, StringComparer.Ordinal)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
        var meatRows = new List<(DataGridViewRow Row, int Index)>();
        var lineVats = new List<LineVatRules.Result?>();
        var packRows = new List<(DataGridViewRow Row, long ProductId)>();
        // The key is the previous product id plus the upper-cased new name, so the same rename
        // repeated on several rows is asked only once.
        var ambiguousRenamedGroupChoices = new Dictionary<(long PreviousId, string Name), RenamedGroupMode>();

        // ① 이름을 바꾼 품목은 저장 전에 품목그룹을 먼저 묻습니다
        foreach (DataGridViewRow r in _items.Rows)
        {
            if (r.Tag is bool isTotal && isTotal) continue;
            var ambiguousName = (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim();
            var ambiguousQuantity = UiHelpers.DecimalFrom(r.Cells["Qty"].Value);
            if (ambiguousName.Length == 0 || ambiguousQuantity == 0) continue;
            // Rows already linked to a product need no group decision.
            if (Convert.ToInt64(UiHelpers.DecimalFrom(r.Cells["ProductId"].Value)) > 0) continue;
            if (!_renamedFromProduct.TryGetValue(r, out var renamedBase)) continue;
            // When an active product already has the new name, it is used by name and no question
            // is needed.
            if (products.Any(p => p.IsActive && p.Name.Trim().Equals(ambiguousName, StringComparison.OrdinalIgnoreCase))) continue;
            var decisionKey = (renamedBase.Id, ambiguousName.ToUpperInvariant());
            if (ambiguousRenamedGroupChoices.ContainsKey(decisionKey)) continue;
            var ambiguousSpec = Convert.ToString(r.Cells["Spec"].Value) ?? "";
            var ambiguousUnit = Convert.ToString(r.Cells["Unit"].Value) ?? "";
            _lastEditedVariantField.TryGetValue(r, out var axis);
            var preferSame = ProductGroupHierarchy.ShouldPreferSameGroup(renamedBase, ambiguousName, ambiguousSpec, ambiguousUnit, axis);
            var mode = RenamedProductGroupChoiceDialog.Ask(this, renamedBase, ambiguousName, preferSame, !SuppressMessagesForTest);
            // Cancelling here aborts the whole save before anything has been written.
            if (mode == RenamedGroupMode.Cancel) return false;
            ambiguousRenamedGroupChoices[decisionKey] = mode;
        }

        // ② 입력값을 검증해 저장할 행을 만듭니다
        foreach (DataGridViewRow r in _items.Rows)
        {
            if (r.Tag is bool isTotal && isTotal) continue; // 합계·세금 줄은 품목 저장에서 제외
            var name = Convert.ToString(r.Cells["Name"].Value) ?? "";
            var qty = UiHelpers.DecimalFrom(r.Cells["Qty"].Value);
            // This is the same skip rule as in the first pass, so every decision key built there
            // is found again here.
            if (name.Trim().Length == 0 || qty == 0) continue;
            var price = UiHelpers.DecimalFrom(r.Cells["UnitPrice"].Value);
            long productId = Convert.ToInt64(UiHelpers.DecimalFrom(r.Cells["ProductId"].Value));
            var spec = Convert.ToString(r.Cells["Spec"].Value) ?? "";
            var code = Convert.ToString(r.Cells["Code"].Value) ?? "";
            var origin = Str(r, "Origin");
            var unit = Str(r, "Unit");

            Product? trackedProduct = null;
            // Product resolution runs only for unlinked rows or rows the user edited; other rows
            // keep their product id as it is.
            if (productId <= 0 || _editedRows.Contains(r))
            {
                if (productId <= 0 && _renamedFromProduct.TryGetValue(r, out var renamedBase)
                    && ambiguousRenamedGroupChoices.TryGetValue(
                        (renamedBase.Id, name.Trim().ToUpperInvariant()), out var renamedMode))
                {
                    var separate = renamedMode == RenamedGroupMode.SeparateGroup;
                    // The separate flag makes the resolved product a new product group instead of
                    // a variant of the renamed product's group.
                    var resolved = MasterEnrichmentService.ResolveFromRenamedBase(
                        _db, products, renamedBase, name.Trim(), origin, spec, unit, "", separate);
                    productId = resolved.Product.Id;
                    code = resolved.Product.Code;
                    trackedProduct = resolved.Product;
                    if (resolved.CreatedVariant)
                    {
                        var how = separate
                            ? $"별도 품목그룹 '{resolved.Product.StandardName}'"
                            : $"'{resolved.Product.StandardName}' 그룹 파생";
                                addedNames.Add($"{resolved.Product.Name} ({(code.Length > 0 ? code : "코드없음")}, {how})");
                    }
                }
                else if (productId <= 0 && IsAmbiguousProductMatch(products, name, spec, ""))
                {
                    // 수량·단가·거래처는 원장에 남겨 정확한 연결 뒤 다시 저장하게 합니다.
                    productId = 0;
                    code = "";
                    ambiguousNames.Add(spec.Length > 0 ? $"{name} ({spec})" : name);
                }
                else
                {
                    // A product counts as new only when the row is unlinked and no active product
                    // has the same name; only then are the row's origin and unit passed on.
                    var isNew = productId <= 0 && !products.Any(p => p.IsActive
                        && p.Name.Trim().Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
                    var resolved = MasterEnrichmentService.Resolve(
                        _db, products, name.Trim(), isNew ? origin : "", spec, isNew ? unit : "", "", productId);
                    productId = resolved.Product.Id;
                    code = resolved.Product.Code;
                    trackedProduct = resolved.Product;
                    if (resolved.CreatedVariant)
                        addedNames.Add($"{resolved.Product.Name} ({(code.Length > 0 ? code : "코드없음")}{(resolved.Product.Category == "신규" ? ", 신규" : "")})");
                }
            }
            // The linked product supplies a default origin and unit for rows that leave those
            // cells empty.
            trackedProduct ??= productId > 0 ? products.FirstOrDefault(p => p.Id == productId) : null;
            var commissionRate = UiHelpers.DecimalFrom(r.Cells["CommissionRate"].Value);
            var lineAmount = PurchaseMath.LineAmount(qty, price, UiHelpers.DecimalFrom(r.Cells["Amount"].Value));
            if (sign < 0)
            {
                qty = -qty;
                lineAmount = -lineAmount;
            }
            // The unit falls back from the row to the product's unit and then to "개". The
            // commission is lineAmount × rate / 100 (200,000 at 3 gives 6,000) and becomes
            // negative along with the amount when the sign is flipped.
            items.Add(new TransactionLine(productId, code, name.Trim(),
                origin.Length == 0 ? trackedProduct?.Origin ?? "" : origin, spec,
                unit.Length == 0 ? trackedProduct?.Unit is { Length: > 0 } u ? u : "개" : unit, qty, price,
                lineAmount, Convert.ToString(r.Cells["Memo"].Value) ?? "",
                Str(r, "Grade"),
                // 영수증의 위탁 수수료를 화면(표)에서 읽어 거래 한 줄에 얹는다.
                Convert.ToInt64(UiHelpers.DecimalFrom(r.Cells["CommissionVendorId"].Value)),
                commissionRate, lineAmount * commissionRate / 100m, "", 0L,
                Str(r, "Shipper")));
            itemSalePrices.Add(PurchaseSalePrice.Value(r));
            lineVats.Add(DocVatFor(Str(r, DocVatColumn), lineAmount));
            packRows.Add((r, productId));
            if (_meatMode && !ReceiptCharges.IsChargeName(name))      // row index == items index
            {
                meatRows.Add((r, items.Count - 1));
                MeatScan.LearnPart(_db, productId, Str(r, MeatPartColumn));
            }
            // 영수증 원문 이름을 이 매입처의 품목 별칭으로 학습합니다.
            var raw = Str(r, "Raw");
            // Alias learning needs a linked product, raw receipt text and a non-charge name.
            if (productId > 0 && raw.Length > 0 && !ReceiptCharges.IsChargeName(name))
            {
                LearnTradeLink(r, partnerId, productId);
                var matchBy = Str(r, "MatchBy");
                // A match the user confirmed (MatchBy "user" or a hand-edited Name cell) is
                // learned with the default call. Scan matches made by fuzzy or barcode matching
                // pass false instead, and any other match learns nothing.
                bool byUser = matchBy == "user" || HumanCellsOf(r).Contains("Name");
                bool fromScan = ScanIdOf(r) > 0;
                // The raw text is cut to 24 characters plus an ellipsis for the notice only; the
                // full text is what gets learned.
                var shortRaw = raw.Length > 24 ? raw.Substring(0, 24) + "…" : raw;
                if (byUser)
                {
                    _db.LearnItemAlias(partnerId, raw, productId);
                    if (!SameText(raw, name)) learnedNames.Add($"'{shortRaw}' → {name.Trim()}");
                }
                else if (fromScan && (matchBy.StartsWith("fuzzy", StringComparison.Ordinal) || matchBy == "barcode"))
                {
                    _db.LearnItemAlias(partnerId, raw, productId, false);
                    if (!SameText(raw, name)) learnedNames.Add($"'{shortRaw}' → {name.Trim()}");
                }
            }
            {
                var barcode = (Convert.ToString(r.Cells["Barcode"].Value) ?? "").Trim();
                // A barcode whose check digit fails is not linked, and it is reported so it can be
                // corrected and saved again.
                if (productId > 0 && BarcodeCheck.LooksLikeBarcode(barcode) && !BarcodeCheck.IsValid(barcode))
                {
                    // 바코드 검사 숫자가 맞지 않으면 잘못 읽힌 번호로 보고 잇지 않는다
                    barcodeSkipped.Add($"{name}: {BarcodeCheck.Explain(barcode)}");
                }
                else if (productId > 0 && BarcodeCheck.IsValid(barcode) && _db.FindProductIdByBarcode(barcode) != productId)
                {
                    _db.SaveProductBarcode(barcode, productId, 1m, "낱개", "매입입력(자동)");
                    // 같은 바코드가 여러 줄에 있으면 포스 연결을 저절로 얹지 않고 사용자에게 정리 요청
                    var prevCode = _db.GetPosItemMap().GetValueOrDefault(productId, "");
                    // A POS link is added only when the product has none yet and the barcode
                    // appears on a single row. If a link already exists and the barcode is unique,
                    // nothing is added and nothing is reported.
                    if (string.IsNullOrWhiteSpace(prevCode) && !duplicateBarcodeTokens.Contains(barcode))
                    {
                        _db.SavePosItemMap(productId, barcode, "매입입력(자동)");
                    }
                    else if (duplicateBarcodeTokens.Contains(barcode))
                        posDupSkipped.Add($"{name} ({barcode})");
                    // This counts barcodes linked to products, whether or not a POS link was
                    // written.
                    barcodeAdded++;
                    // Products are read again from the database so the code check sees changes
                    // made earlier in this loop; an empty code is filled with the barcode.
                    var handlerode = _db.GetProducts().FirstOrDefault(p => p.Id == productId);
                    if (handlerode is not null && handlerode.Code.Trim().Length == 0)
                    {
                        _db.SaveProduct(handlerode with { Code = barcode }, "매입입력(자동) 바코드", "");
                        barcodeCodeAdded++;
                    }
                }
            }
        }

        // When every row was skipped, nothing is written.
        if (items.Count == 0)
        {
            if (!SuppressMessagesForTest) MessageBox.Show(this, "저장할 품목이 없습니다.", "확정");
            return false;
        }

        // The total is taken after the sign flip and is used for the duplicate check, the archive
        // and the PDF.
        var amount = items.Sum(x => x.Amount);
        if (_db.HasSimilarTransaction(partnerId, _date.Value.Date, amount, TransactionKind.Purchase))
        {
            // In test mode the ConfirmForTest delegate decides, and a missing delegate counts as a
            // yes.
            if (SuppressMessagesForTest ? !(ConfirmForTest?.Invoke("중복 의심") ?? true) : MessageBox.Show(this, $"같은 매입처·같은 날짜·같은 금액({UiHelpers.Money(amount)}원)의 매입이 이미 있습니다.\n중복 입력일 수 있습니다. 그래도 저장할까요?", "중복 의심", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;
        }

        // ③ 검증을 모두 통과한 뒤 원장에 씁니다
        var tx = new TransactionDraft(0, _date.Value.Date, TransactionKind.Purchase, partnerId, partnerName, "매입입력(자동)", items);
        // The per-line VAT path is used as soon as any single row carries a document VAT value.
        long txId = lineVats.Any(v => v.HasValue)
            ? _db.SaveTransactionWithLineVats(tx, lineVats, null, false)
            : _db.SaveTransaction(tx, null, null, false);
        _lastSavedTxId = txId;
        // Sale prices are saved after the transaction id exists, using the items and
        // itemSalePrices lists in the same order; in test mode no owner window is passed.
        SalePriceChangedForTest = PurchaseSalePrice.SaveAfterPurchase(
            _db, txId, items, itemSalePrices, partnerName, SuppressMessagesForTest ? null : this);
        _lastSavedPartnerId = partnerId;                                         // 포장 단위 학습용
        RememberPackOnSave(packRows, partnerId, partnerName);

        // 이번 매입에 쓰인 영수증 원본을 거래에 묶어 보관합니다
        foreach (var archivedPath in _merged.Select(s => s.ImagePath)
            .Prepend(_current?.ImagePath)
            .Where(p => !string.IsNullOrWhiteSpace(p) && !IsTextPath(p))
            .Select(p => ResolveScanPath(p) ?? p).Distinct(StringComparer.OrdinalIgnoreCase))
            ArchiveReceipt(archivedPath, txId, partnerName, amount);

        // 영수증 PDF 보관
        var savedPath = ResolveScanPath(_current) ?? _current?.ImagePath;
        // A null result means no PDF was stored, so the notice and the tooltip about it are left
        // out.
        var receiptPdf = ReceiptPdf.Save(savedPath, partnerName, _date.Value.Date, amount);
        var meatNotice = RegisterMeatAfterSave(txId, partnerName, meatRows);

        // 연결 결과를 한 줄에 모아 알립니다.
        var parts = new List<string>();
        if (meatNotice.Length > 0) parts.Add(meatNotice);
        if (barcodeAdded > 0) parts.Add($"바코드 {barcodeAdded}건 이어 둠" + (barcodeCodeAdded > 0 ? $"(그중 {barcodeCodeAdded}건은 품목코드로)" : ""));
        if (addedNames.Count > 0) parts.Add($"새 품목 {addedNames.Count}건 등록({addedNames[0]}{(addedNames.Count > 1 ? $" 외 {addedNames.Count - 1}" : "")})");
        if (receiptPdf is not null) parts.Add("🧾 영수증철·업체 폴더(PDF)에 보관");
        // The next sheet is shown as 1-based: with _sheetIndex 0 and three sheets, the text reads
        // "2/3".
        if (_pendingSheets.Count > 1 && _sheetIndex + 1 < _pendingSheets.Count)
            parts.Add($"다음 영수증({_sheetIndex + 2}/{_pendingSheets.Count}" + (_pendingSheets[_sheetIndex + 1].PartnerHint is { Length: > 0 } h ? $" · {h}" : "") + ")을 표에 올렸습니다");
        // Only the first learned pair is shown, followed by a count of the rest; the text is kept
        // in the field for later display.
        _lastLearnedNotice = learnedNames.Count > 0
            ? $"📚 다음부터 자동 연결 {learnedNames.Count}건: {learnedNames[0]}"
              + (learnedNames.Count > 1 ? $" 외 {learnedNames.Count - 1}건" : "")
            : "";

        ShowStatus(
            $"✔ {partnerName} 매입 {items.Count}품목 저장" + (parts.Count > 0 ? " · " + string.Join(" · ", parts) : "")
            + (_lastLearnedNotice.Length > 0 ? "  ·  " + _lastLearnedNotice : ""),
            UiTheme.Success);
        if (receiptPdf is not null)
            _statusTip.SetToolTip(_statusLine, $"{_statusLine.Text}\n\n🧾 영수증 원본: 영수증철(매입원장 [🧾 영수증 보기]) + 업체별 PDF {receiptPdf}\n"
                + $"날짜·업체는 방금 입력한 매입 기준({_date.Value:yyyy-MM-dd} · {partnerName}) — 다르면 [영수증철]에서 고칠 수 있습니다.");

        // 연결이 보류된 품목은 화면에서 바로 고칠 수 있게 알립니다
        var notice = new StringBuilder();
        // Each list shows at most five entries and then an ellipsis; the ambiguous names below are
        // deduplicated instead of cut off.
        if (posDupSkipped.Count > 0)
            notice.Append($"\n\n같은 바코드가 여러 줄에 있어 포스 연결은 넣지 않았습니다({posDupSkipped.Count}건):\n - "
                + string.Join("\n - ", posDupSkipped.Take(5)) + (posDupSkipped.Count > 5 ? "\n - …" : "")
                + "\n묶음(6입·20입·24입)마다 포스 상품이 달라 어느 것인지 프로그램이 정할 수 없습니다.\n"
                + "[핸드터미널(포스)] 화면에서 한 번 이어 두면 다음부터는 자동으로 나갑니다.");
        if (barcodeSkipped.Count > 0)
            notice.Append($"\n\n⚠ 성립하지 않는 바코드 {barcodeSkipped.Count}건은 품목에 잇지 않았습니다(잘못 읽힌 번호로 보입니다):\n - "
                + string.Join("\n - ", barcodeSkipped.Take(5)) + (barcodeSkipped.Count > 5 ? "\n - …" : "")
                + "\n바코드 칸에서 고치고 다시 저장하면 이어집니다.");
        if (ambiguousNames.Count > 0)
            notice.Append($"\n\n동명 품목 연결 보류 {ambiguousNames.Count}건:\n - "
                + string.Join("\n - ", ambiguousNames.Distinct()) + "\n"
                + "규격을 확인한 뒤 품목을 선택하면 다음 입력부터 정확히 연결됩니다.");
        // The dialog appears only when at least one item was held back.
        if (notice.Length > 0 && !SuppressMessagesForTest)
            MessageBox.Show(this, $"{partnerName} 매입 {items.Count}품목을 저장했습니다. 아래를 확인해 주세요." + notice,
                "저장 — 확인 사항");
        _recent?.RefreshPrices();           // 저장한 단가가 최근 단가에 보이도록 갱신
        UnsavedEntry.MarkSaved(this);       // 저장 직후 '수정 중인 입력' 해제
        OfferPosSend(txId);             // 표의 품목을 [핸드터미널(포스)]에 보낼지 확인
        // 다음 영수증이 이어서 올라옵니다
        if (_pendingSheets.Count > 1 && _sheetIndex + 1 < _pendingSheets.Count)
            LoadSheet(_sheetIndex + 1);
        else if (_pendingSheets.Count > 1)
        {
            _pendingSheets.Clear();
            _sheetBanner.Visible = false;
        }
        PetEvents.NotifySaved(PetSaveKind.Purchase);
        return true;
    }
}
