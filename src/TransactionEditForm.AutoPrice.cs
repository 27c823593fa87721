/*
 * Works out unit prices for the rows of a transaction item grid and fills or rebinds rows when a
 * product is picked, scanned, typed or changed to another variant. Instance methods try a chain of
 * price sources through MemoPrice, which caches each answer until AppDb.DataVersion changes. The
 * static AutoPrice methods run a similar chain straight against the database. For sales, a price
 * can then be discounted, and the discount found by the last lookup is kept in _lastDiscount.
 * ApplyPriceMemo reads that value when it writes the row's automatic memo, so each caller clears
 * or sets it just before calling ApplyPriceMemo. Cell edits pass through OnCellEndEdit, which
 * keeps the row's product binding, its amount and the form total consistent.
 */
using System.Data;
using JalvaTec;

namespace JalvaTec;

internal sealed partial class TransactionEditForm : FitDialogForm
{
    /// <summary>
    /// Only acts on rows of _items that are not the placeholder new row. When the quick adjust
    /// reports a change, the stock panel is invalidated and the recent panel reloads its stock and
    /// prices.
    /// </summary>
    private void OpenStockAdjust(DataGridViewRow row)
    {
        if (row == null || row.IsNewRow || row.DataGridView != _items) return;
        // Commits any pending edit, so the Name and Unit read below hold what the user just typed.
        if (_items.IsCurrentCellInEditMode) _items.EndEdit();

        string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        string unit = Convert.ToString(row.Cells["Unit"].Value) ?? "";
        if (StockQuickAdjust.Run(this, _db, EntryStockColumn.ProductIdOf(row), name, unit, SuppressMessagesForTest))
        {
            _stock?.Invalidate();
            _recent?.InvalidateStock();
            _recent?.RefreshPrices();
        }
    }

    /// <summary>
    /// Returns -1 for rows the user has edited by hand, 0 when no product is bound or the cell does
    /// not parse as a long, and the bound product id otherwise.
    /// </summary>
    private long ScanRowProductId(int r)
    {
        if (_editedRows.Contains(_items.Rows[r])) return -1;
        object? value = _items.Rows[r].Cells["ProductId"].Value;
        if (value is null or DBNull) return 0;
        return long.TryParse(Convert.ToString(value), out long id) ? id : 0;
    }

    /// <summary>
    /// Returns false when the id is not among the suggestion candidates, leaving the row untouched.
    /// </summary>
    private bool FillRowFromScan(int r, long productId)
    {
        ItemSuggest.Cand? cand = EnsureCands().FirstOrDefault(c => c.ProductId == productId);
        if (cand == null) return false;
        FillRowFromCand(r, cand);
        return true;
    }

    /// <summary>
    /// Returns the first existing row with no bound product and a blank name. Edited rows count
    /// too, since ScanRowProductId gives -1 for them. Otherwise it adds three rows and returns the
    /// first of them, or -1 once the grid holds 500 rows.
    /// </summary>
    private int ScanBlankRow()
    {
        for (int i = 0; i < _items.Rows.Count; i++)
        {
            DataGridViewRow row = _items.Rows[i];
            if (!row.IsNewRow && ScanRowProductId(i) <= 0 && string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value)))
                return i;
        }
        if (_items.Rows.Count >= 500) return -1;

        // The placeholder new row stays last, so the first added row takes its current index. With
        // 10 rows including the placeholder, first is 9.
        int first = _items.Rows.Count - (_items.AllowUserToAddRows ? 1 : 0);
        AddEmptyRows(3);
        return Math.Max(0, first);
    }

    /// <summary>
    /// Binds the row to the candidate and clears the edited and renamed tracking, so the row is
    /// treated as product-bound again.
    /// </summary>
    private void FillRowFromCand(int rowIndex, ItemSuggest.Cand c)
    {
        DataGridViewRow row = _items.Rows[rowIndex];
        _editedRows.Remove(row);
        _renamedFromProduct.Remove(row);
        row.Cells["ProductId"].Value = c.ProductId;
        row.Cells["Code"].Value = c.Code;
        row.Cells["Name"].Value = c.Name;
        row.Cells["Origin"].Value = c.Origin;
        row.Cells["Grade"].Value = c.Grade;
        row.Cells["Spec"].Value = c.Spec;
        row.Cells["Unit"].Value = c.Unit;

        // Auto pricing only runs when no unit price is set yet; a price the user entered is kept.
        if (UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == 0m)
        {
            decimal price = LookupAutoPrice(c);
            // A zero result leaves the cell alone, but the memo is still updated for this product.
            if (price > 0m) row.Cells["UnitPrice"].Value = price;
            ApplyPriceMemo(row, c.ProductId, price);
        }
        else if (c.ProductId > 0)
        {
            // Clears any discount left from an earlier lookup, so the memo for a kept manual price
            // carries no discount.
            _lastDiscount = null;
            ApplyPriceMemo(row, c.ProductId, -1m);
        }

        // Amount is always recomputed as Qty × UnitPrice, for example 3 × 1200 = 3600.
        row.Cells["Amount"].Value = UiHelpers.DecimalFrom(row.Cells["Qty"].Value) * UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        ApplyDefaultCorner(row);
        ApplyShipperForProduct(row);
        RefreshPricingForRow(row);
        UpdateTotalLabel();
        Renumber();
    }

    private decimal LookupAutoPrice(ItemSuggest.Cand c)
    {
        decimal master = _kind == TransactionKind.Sale ? c.SalePrice : c.PurchasePrice;
        return LookupAutoPrice(c.ProductId, c.Name, c.Grade, master);
    }

    private decimal LookupAutoPrice(Product p)
    {
        decimal master = _kind == TransactionKind.Sale ? p.DefaultSalePrice : p.DefaultPurchasePrice;
        return LookupAutoPrice(p.Id, p.Name, p.Grade, master);
    }

    /// <summary>
    /// The first source that gives a value wins: partner price (P), price tier (T, sales only),
    /// fixed price (F), newer group purchase price (G, purchases only), the partner's last price
    /// (L), then the item's last price (I). After those comes the product's master price if it is
    /// positive. Otherwise a sale uses the last effective purchase cost (C) and a purchase uses the
    /// last sale price, and the result is 0 when nothing is found.
    /// </summary>
    private decimal LookupAutoPrice(long productId, string name, string grade, decimal master)
    {
        long partnerId = ResolvePartner()?.Id ?? 0L;
        TransactionKind otherKind = _kind == TransactionKind.Sale ? TransactionKind.Purchase : TransactionKind.Sale;

        decimal price =
            (partnerId > 0 ? MemoPrice('P', partnerId, productId, name, grade, _kind) : null)
            ?? (partnerId > 0 && productId > 0 && _kind == TransactionKind.Sale ? MemoPrice('T', partnerId, productId, "", "", _kind) : null)
            ?? (productId > 0 ? MemoPrice('F', 0, productId, "", "", _kind) : null)
            ?? (productId > 0 && _kind == TransactionKind.Purchase ? MemoPrice('G', 0, productId, name, "", _kind) : null)
            ?? (partnerId > 0 ? MemoPrice('L', partnerId, productId, name, "", _kind) : null)
            ?? MemoPrice('I', 0, productId, name, "", _kind)
            ?? (master > 0m
                ? master
                : MemoPrice(_kind == TransactionKind.Sale ? 'C' : 'I', 0, productId, name, "", otherKind).GetValueOrDefault());

        // Reset on every lookup, so _lastDiscount only ever describes the price this call returns.
        _lastDiscount = null;
        // Checking the discount list first avoids loading the product when no discounts are
        // defined at all.
        if (_kind == TransactionKind.Sale && productId > 0 && price > 0m && PriceDiscounts.Load(_db).Count > 0)
        {
            Product? product = _db.GetProduct(productId);
            if (product != null && PriceDiscounts.AnyFor(_db, _date.Value.Date, partnerId, product))
            {
                // The discount is applied to a list-style base of partner price, tier, fixed price
                // or master price, never to a last-paid price. Only when none of these exists does
                // it fall back to the chain's result.
                decimal? basePrice =
                    (partnerId > 0 ? MemoPrice('P', partnerId, productId, name, grade, _kind) : null)
                    ?? (partnerId > 0 ? MemoPrice('T', partnerId, productId, "", "", _kind) : null)
                    ?? MemoPrice('F', 0, productId, "", "", _kind)
                    ?? (master > 0m ? master : (decimal?)null);
                var (discounted, discount) = PriceDiscounts.Apply(_db, _date.Value.Date, partnerId, product, basePrice ?? price);
                price = discounted;
                _lastDiscount = discount;
            }
        }
        return price;
    }

    /// <summary>
    /// Writes a note from PriceNotes into the Memo cell of sale rows. A memo the user typed is
    /// never overwritten; only an empty memo or the memo this method wrote before is replaced.
    /// </summary>
    private void ApplyPriceMemo(DataGridViewRow row, long productId, decimal autoPrice)
    {
        if (_kind != TransactionKind.Sale || row.IsNewRow) return;

        string memo = Convert.ToString(row.Cells["Memo"].Value) ?? "";
        string? autoMemo = _autoMemo.GetValueOrDefault(row);
        if (memo.Length > 0 && memo != autoMemo) return;

        // The discount is only mentioned when the cell still holds the price the lookup produced.
        // Callers pass -1 to keep the discount out of the note.
        PriceDiscounts.Discount? discount =
            _lastDiscount != null && UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == autoPrice ? _lastDiscount : null;
        string? note = PriceNotes.For(_db, _date.Value.Date, ResolvePartner()?.Id ?? 0L, productId, discount);
        // With no note, a memo written earlier by this method is cleared, while an empty memo
        // stays as it is.
        if (note == null)
        {
            if (autoMemo != null)
            {
                row.Cells["Memo"].Value = "";
                _autoMemo.Remove(row);
            }
            return;
        }
        row.Cells["Memo"].Value = note;
        _autoMemo[row] = note;
    }

    internal string MemoOfRowForTest(int row) => Convert.ToString(_items.Rows[row].Cells["Memo"].Value) ?? "";

    internal void FillRowFromProductForTest(int row, Product p) => FillRowFromProduct(row, p);

    internal void SetRowMemoForTest(int row, string memo) => _items.Rows[row].Cells["Memo"].Value = memo;

    /// <summary>
    /// Counts cache misses in MemoPrice, that is, actual database lookups.
    /// </summary>
    internal int PriceLookupCountForTest { get; private set; }

    /// <summary>
    /// The fn letter picks the source, and any unlisted letter, such as 'I', falls through to the
    /// item's last price. The cache key holds every argument, so the same letter with another kind
    /// is stored as a separate entry.
    /// </summary>
    private decimal? MemoPrice(char fn, long partnerId, long productId, string name, string grade, TransactionKind kind)
    {
        // Any database write that moves DataVersion drops every cached price, so stale prices are
        // not reused.
        if (_priceMemoVersion != AppDb.DataVersion)
        {
            _priceMemo.Clear();
            _priceMemoVersion = AppDb.DataVersion;
        }

        var key = (fn, partnerId, productId, name, grade, kind);
        // Null results are cached too, so a source with no price is not queried again for the same
        // key.
        if (_priceMemo.TryGetValue(key, out decimal? cached)) return cached;

        PriceLookupCountForTest++;
        decimal? price = fn switch
        {
            'P' => _db.GetPartnerPrice(partnerId, productId, name, kind, grade),
            'L' => _db.GetPartnerItemLastPrice(partnerId, productId, name, kind),
            'C' => _db.GetItemLastEffectivePurchaseCostWithGroup(productId, name),
            'F' => FixedPrice(_db, productId, kind),
            'G' => _db.GetGroupNewerPurchasePrice(productId, name, false),
            'T' => PriceTiers.SalePrice(_db, partnerId, productId),
            _ => _db.GetItemLastPrice(productId, name, kind),
        };
        _priceMemo[key] = price;
        return price;
    }

    /// <summary>
    /// Passing a null date makes AutoPriceOrNull use today's date.
    /// </summary>
    internal decimal DirectAutoPriceForTest(Product p) => AutoPrice(_db, _kind, ResolvePartner()?.Id ?? 0L, p, null, true);

    internal static decimal AutoPrice(AppDb db, TransactionKind kind, long partnerId, Product p, DateTime? date = null, bool withDiscount = true)
        => AutoPriceOrNull(db, kind, partnerId, p, date, withDiscount).GetValueOrDefault();

    /// <summary>
    /// Works like LookupAutoPrice without the cache or form state. It returns null when no positive
    /// price is found and applies a sale discount only when withDiscount is set and a discount
    /// exists for that day, partner and product.
    /// </summary>
    internal static decimal? AutoPriceOrNull(AppDb db, TransactionKind kind, long partnerId, Product p, DateTime? date = null, bool withDiscount = true)
    {
        decimal price = AutoPriceBeforeDiscount(db, kind, partnerId, p);
        if (price <= 0m) return null;

        DateTime day = (date ?? DateTime.Today).Date;
        if (!withDiscount || kind != TransactionKind.Sale || p.Id <= 0 || !PriceDiscounts.AnyFor(db, day, partnerId, p))
            return price;

        return PriceDiscounts.Apply(db, day, partnerId, p, DiscountBase(db, partnerId, p) ?? price).Item1;
    }

    /// <summary>
    /// Gives the base for a sale discount: partner price if a partner is given, then tier, then
    /// fixed price, then the default sale price if it is positive. It returns null when none of
    /// them exists.
    /// </summary>
    internal static decimal? DiscountBase(AppDb db, long partnerId, Product p)
    {
        return (partnerId > 0 ? db.GetPartnerPrice(partnerId, p.Id, p.Name, TransactionKind.Sale, p.Grade) : null)
            ?? PriceTiers.SalePrice(db, partnerId, p.Id)
            ?? FixedPrice(db, p.Id, TransactionKind.Sale)
            ?? (p.DefaultSalePrice > 0m ? p.DefaultSalePrice : (decimal?)null);
    }

    /// <summary>
    /// Like AutoPriceOrNull with discounting on, but it returns a 0 price instead of null and also
    /// gives back the discount that was applied, if any.
    /// </summary>
    internal static (decimal, PriceDiscounts.Discount?) AutoSalePriceOn(AppDb db, long partnerId, Product p, DateTime day)
    {
        decimal price = AutoPriceBeforeDiscount(db, TransactionKind.Sale, partnerId, p);
        if (price <= 0m || p.Id <= 0 || !PriceDiscounts.AnyFor(db, day.Date, partnerId, p))
            return (price, null);
        return PriceDiscounts.Apply(db, day.Date, partnerId, p, DiscountBase(db, partnerId, p) ?? price);
    }

    /// <summary>
    /// Follows the same order as the instance chain. Here the tier is asked for any sale and the
    /// fixed price for any product id, without the partner and product id checks used there.
    /// </summary>
    private static decimal AutoPriceBeforeDiscount(AppDb db, TransactionKind kind, long partnerId, Product p)
    {
        decimal master = kind == TransactionKind.Sale ? p.DefaultSalePrice : p.DefaultPurchasePrice;
        TransactionKind otherKind = kind == TransactionKind.Sale ? TransactionKind.Purchase : TransactionKind.Sale;

        return (partnerId > 0 ? db.GetPartnerPrice(partnerId, p.Id, p.Name, kind, p.Grade) : null)
            ?? (kind == TransactionKind.Sale ? PriceTiers.SalePrice(db, partnerId, p.Id) : null)
            ?? FixedPrice(db, p.Id, kind)
            ?? (kind == TransactionKind.Purchase ? db.GetGroupNewerPurchasePrice(p.Id, p.Name, false) : null)
            ?? (partnerId > 0 ? db.GetPartnerItemLastPrice(partnerId, p.Id, p.Name, kind) : null)
            ?? db.GetItemLastPrice(p.Id, p.Name, kind)
            ?? (master > 0m
                ? master
                : (kind == TransactionKind.Sale
                    ? db.GetItemLastEffectivePurchaseCostWithGroup(p.Id, p.Name)
                    : db.GetItemLastPrice(p.Id, p.Name, otherKind)).GetValueOrDefault());
    }

    internal decimal AutoPriceForTest(Product p) => LookupAutoPrice(p);

    /// <summary>
    /// A stored fixed price of zero or less counts as no fixed price, so the chain moves on to the
    /// next source.
    /// </summary>
    internal static decimal? FixedPrice(AppDb db, long productId, TransactionKind kind)
    {
        decimal price = kind == TransactionKind.Sale ? ProductFixedSale.Load(db, productId) : ProductFixedCost.Load(db, productId);
        return price > 0m ? price : null;
    }

    private void SyncRecentPanelToCurrentRow()
    {
        // If the grid throws InvalidOperationException here, it is ignored and the panel keeps its
        // current filter.
        try
        {
            _recent?.RequestItemFilter(Convert.ToString(_items.CurrentRow?.Cells["Name"].Value));
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void MoveToQtyAfterPick(int rowIndex)
    {
        try
        {
            // Setting CurrentCell can throw when the grid cannot move the cell at this moment; the
            // cursor then stays where it is.
            _items.CurrentCell = _items.Rows[rowIndex].Cells["Qty"];
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// With no usable current row, or when the current row is the new-row placeholder, one empty
    /// row is added instead of inserting one.
    /// </summary>
    private void InsertRowBelowCurrent()
    {
        int current = _items.CurrentCell?.RowIndex ?? -1;
        // Commits a pending edit before the rows shift, so the value stays in the row being
        // edited.
        if (_items.IsCurrentCellInEditMode) _items.EndEdit();
        if (current < 0 || current >= _items.Rows.Count || _items.Rows[current].IsNewRow)
        {
            AddEmptyRows(1);
            return;
        }

        int inserted = current + 1;
        _items.Rows.Insert(inserted, 1);
        Renumber();
        try
        {
            // Puts the cursor on the Name cell of the inserted row; if the grid refuses, the
            // cursor stays where it was.
            _items.CurrentCell = _items.Rows[inserted].Cells["Name"];
        }
        catch (InvalidOperationException)
        {
        }
    }

    internal void InsertRowBelowForTest(int row)
    {
        _items.CurrentCell = _items.Rows[row].Cells["Name"];
        InsertRowBelowCurrent();
    }

    internal string RowNameForTest(int row) => Convert.ToString(_items.Rows[row].Cells["Name"].Value) ?? "";

    private void AddEmptyRows(int count)
    {
        for (int i = 0; i < count; i++) _items.Rows.Add();
    }

    /// <summary>
    /// Opens the partner editor for a store on sales or a supplier on purchases. On OK it saves the
    /// partner, reloads the combos and selects the new partner if it is in the reloaded list.
    /// </summary>
    private void AddPartner()
    {
        PartnerKind partnerKind = _kind == TransactionKind.Sale ? PartnerKind.Store : PartnerKind.Supplier;
        using var form = new PartnerEditForm(partnerKind, null, _db);
        if (form.ShowDialog(this) != DialogResult.OK) return;

        long id = _db.SavePartner(form.Value);
        LoadCombos();
        int index = _partners.FindIndex(x => x.Id == id);
        // The index found in _partners is used directly as the combo's SelectedIndex.
        if (index >= 0) _partner.SelectedIndex = index;
    }

    private void OnCellEndEdit(int rowIndex, int columnIndex)
    {
        if (rowIndex < 0 || rowIndex >= _items.Rows.Count) return;

        DataGridViewRow row = _items.Rows[rowIndex];
        string column = _items.Columns[columnIndex].Name;
        // A manual purchase cost only changes the pricing display and the total, never the amount.
        if (column == "ManualPurchaseCost")
        {
            RefreshPricingForRow(row);
            UpdateTotalLabel();
            return;
        }

        // Corner and Shipper do not change prices; a shipper value is only trimmed.
        if (column is "Corner" or "Shipper")
        {
            if (column == "Shipper")
            {
                string? shipper = Convert.ToString(row.Cells["Shipper"].Value);
                if (shipper != null && shipper != shipper.Trim()) row.Cells["Shipper"].Value = shipper.Trim();
            }
            return;
        }

        // Changing a variant field first tries to rebind the row to the matching same-name
        // product. If that does not work, the row is marked as edited and the changed field is
        // remembered.
        if (column is "Origin" or "Grade" or "Spec" or "Unit")
        {
            if (SwitchToSameNameVariant(row)) return;
            _lastEditedVariantField[row] = column;
            _editedRows.Add(row);
        }

        string name = Convert.ToString(row.Cells["Name"].Value) ?? "";
        // A cleared name drops the rename and variant tracking for the row.
        if (column == "Name" && string.IsNullOrWhiteSpace(name))
        {
            _renamedFromProduct.Remove(row);
            _lastEditedVariantField.Remove(row);
        }
        // If the typed name still matches the bound product, ignoring case and outer spaces, the
        // binding is kept. Otherwise the text is resolved by code or name.
        if (column == "Name" && !string.IsNullOrWhiteSpace(name))
        {
            long pickedId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
            Product? picked = pickedId > 0 ? _products.FirstOrDefault(x => x.Id == pickedId) : null;
            bool samePicked = picked != null && picked.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase);
            Product? typed = samePicked ? null : ResolveTypedProduct(row, name);
            if (typed != null)
            {
                _renamedFromProduct.Remove(row);
                _lastEditedVariantField.Remove(row);
                row.Cells["ProductId"].Value = typed.Id;
                row.Cells["Code"].Value = typed.Code;
                row.Cells["Name"].Value = typed.Name;
                row.Cells["Origin"].Value = typed.Origin;
                row.Cells["Grade"].Value = typed.Grade;
                row.Cells["Spec"].Value = typed.Spec;
                row.Cells["Unit"].Value = typed.Unit;

                // autoPrice stays -1 when a manual price is kept, so ApplyPriceMemo leaves the
                // discount out of the note.
                decimal autoPrice = -1m;
                _lastDiscount = null;
                if (UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == 0m)
                    row.Cells["UnitPrice"].Value = autoPrice = LookupAutoPrice(typed);
                ApplyPriceMemo(row, typed.Id, autoPrice);
                ApplyShipperForProduct(row);
            }
            else if (!samePicked)
            {
                if (picked != null) _renamedFromProduct[row] = picked;
                _lastEditedVariantField[row] = "Name";
                row.Cells["ProductId"].Value = 0;
                row.Cells["Code"].Value = "";
                _editedRows.Add(row);
            }
            ApplyDefaultCorner(row);
        }

        decimal qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        decimal unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        // Writes the parsed decimal back, so the edited cell holds a number rather than the typed
        // text.
        if (column is "Qty" or "UnitPrice")
            row.Cells[columnIndex].Value = column == "Qty" ? qty : unitPrice;

        // When Amount is edited, the unit price is worked out from it, but only when Qty is not
        // zero. With Qty 0 the unit price is left as it is.
        if (column == "Amount")
        {
            decimal amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
            row.Cells["Amount"].Value = amount;
            if (qty != 0m) row.Cells["UnitPrice"].Value = UiHelpers.UnitPriceFromAmount(amount, qty);
        }
        else
        {
            row.Cells["Amount"].Value = qty * unitPrice;
        }

        RefreshPricingForRow(row);
        UpdateTotalLabel();
    }

    /// <summary>
    /// Treats null as empty, ignores outer spaces and is case-insensitive.
    /// </summary>
    private static bool SameText(string? a, string? b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies only when the row is bound to a product whose name equals the row's name and whose
    /// spec, grade or unit differs from the cells. It rebinds the row only when exactly one product
    /// with that name and those values exists, searching all products, including inactive ones.
    /// </summary>
    private bool SwitchToSameNameVariant(DataGridViewRow row)
    {
        long pickedId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
        Product? picked = pickedId > 0 ? _products.FirstOrDefault(x => x.Id == pickedId) : null;
        string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        if (picked == null || name.Length == 0 || !picked.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return false;

        string spec = CellText("Spec");
        string grade = CellText("Grade");
        string unit = CellText("Unit");
        if (SameText(spec, picked.Spec) && SameText(grade, picked.Grade) && SameText(unit, picked.Unit)) return false;

        // Take(2) is enough to tell a unique match from an ambiguous one.
        List<Product> matches = _products
            .Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && SameText(spec, x.Spec) && SameText(grade, x.Grade) && SameText(unit, x.Unit))
            .Take(2)
            .ToList();
        if (matches.Count != 1) return false;

        Product variant = matches[0];
        decimal current = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        // The row is repriced only when it has no price or still holds the old product's automatic
        // price, so a manual price survives the switch.
        bool reprice = current == 0m || current == LookupAutoPrice(picked);

        // Only ProductId, Code and Origin are rewritten. Name, Spec, Grade and Unit already match
        // the variant apart from case and spaces, so they stay as typed.
        row.Cells["ProductId"].Value = variant.Id;
        row.Cells["Code"].Value = variant.Code;
        row.Cells["Origin"].Value = variant.Origin;
        _editedRows.Remove(row);
        _renamedFromProduct.Remove(row);

        if (reprice)
        {
            _lastDiscount = null;
            decimal price = LookupAutoPrice(variant);
            row.Cells["UnitPrice"].Value = price;
            ApplyPriceMemo(row, variant.Id, price);
        }

        row.Cells["Amount"].Value = UiHelpers.DecimalFrom(row.Cells["Qty"].Value) * UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        ApplyShipperForProduct(row);
        RefreshPricingForRow(row);
        UpdateTotalLabel();
        return true;

        string CellText(string columnName) => (Convert.ToString(row.Cells[columnName].Value) ?? "").Trim();
    }

    /// <summary>
    /// Sets the cell directly and then runs the same end-edit handling as a real edit.
    /// </summary>
    internal void SetRowCellForTest(int row, string column, object value)
    {
        _items.Rows[row].Cells[column].Value = value;
        OnCellEndEdit(row, _items.Columns[column].Index);
    }

    internal (long, decimal) RowProductPriceForTest(int row)
    {
        return (Convert.ToInt64(UiHelpers.DecimalFrom(_items.Rows[row].Cells["ProductId"].Value)),
            UiHelpers.DecimalFrom(_items.Rows[row].Cells["UnitPrice"].Value));
    }

    /// <summary>
    /// Looks only at active products. A unique exact code wins, then a unique exact name. When
    /// several products share the name, they are narrowed by the row's non-empty Spec, Grade and
    /// Unit, for example two "Rice" products where Spec "20kg" picks one. Any remaining ambiguity
    /// gives null.
    /// </summary>
    private Product? ResolveTypedProduct(DataGridViewRow row, string text)
    {
        text = text.Trim();
        IEnumerable<Product> active = _products.Where(x => x.IsActive);

        // Duplicate codes make this match fail, so resolution continues by name.
        List<Product> byCode = active.Where(x => x.Code.Equals(text, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        if (byCode.Count == 1) return byCode[0];

        List<Product> byName = active.Where(x => x.Name.Equals(text, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byName.Count == 1) return byName[0];
        if (byName.Count < 2) return null;

        string spec = (Convert.ToString(row.Cells["Spec"].Value) ?? "").Trim();
        string grade = (Convert.ToString(row.Cells["Grade"].Value) ?? "").Trim();
        string unit = (Convert.ToString(row.Cells["Unit"].Value) ?? "").Trim();
        List<Product> narrowed = byName
            .Where(x => (spec.Length == 0 || x.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase))
                && (grade.Length == 0 || x.Grade.Equals(grade, StringComparison.OrdinalIgnoreCase))
                && (unit.Length == 0 || x.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase)))
            .Take(2)
            .ToList();
        return narrowed.Count == 1 ? narrowed[0] : null;
    }

    /// <summary>
    /// Takes a price picked in the recent panel and recomputes the amount, pricing and total. Memo
    /// and discount are left as they are.
    /// </summary>
    private void ApplyRecentPriceToCurrentRow(decimal price)
    {
        DataGridViewRow? row = _items.CurrentRow;
        if (row == null || row.IsNewRow) return;

        row.Cells["UnitPrice"].Value = price;
        decimal qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        row.Cells["Amount"].Value = qty * price;
        RefreshPricingForRow(row);
        UpdateTotalLabel();
    }
}
