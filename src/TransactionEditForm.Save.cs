/*
 * Turns the item grid, partner box, date and memo of this single-slip window into transaction
 * lines and writes them as a new slip, an edit, an append to an existing same-day sale, or a
 * draft. Save runs a fixed order: commit the grid edit, resolve the partner, require a named row,
 * confirm a changed date, decide on appending, resolve or create products for unmatched rows,
 * build signed lines, check same-day overlap, write through _db, then run follow-ups such as
 * purchase cost saving, meat registration, credit warnings and refund offers before closing with
 * OK. SuppressMessagesForTest, set by the test hooks, skips or auto-answers dialogs along that
 * path, and the ForTest members expose results. The corner and shipper helpers fill per-row
 * defaults keyed by the resolved partner.
 */
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace JalvaTec;

/// <summary>
/// 외상 매출 / 외상 매입 / 반품 단일 전표 입력·수정 창.
/// </summary>
internal sealed partial class TransactionEditForm : FitDialogForm
{
    /// <summary>
    /// Test hook that applies a loaded commission vendor to one grid row; First throws if no vendor
    /// with that id is loaded.
    /// </summary>
    internal void ApplyCommissionForTest(int rowIndex, long vendorId)
    {
        var v = _commissionVendors.First(x => x.Id == vendorId);
        ApplyCommission(_items.Rows[rowIndex], v);
    }

    internal decimal? EffectiveCostAtForTest(int rowIndex)
    {
        // Yields the cell value only when it is a boxed decimal; null, text or any other type
        // gives null.
        return _items.Rows[rowIndex].Cells[EffectiveCostColumn].Value is decimal v ? v : null;
    }

    internal string EffectiveCostTextForTest(int rowIndex)
    {
        // Reads FormattedValue, so the result follows the column's display format rather than the
        // stored number.
        return Convert.ToString(_items.Rows[rowIndex].Cells[EffectiveCostColumn].FormattedValue) ?? "";
    }

    internal bool EffectiveCostColumnReadOnlyForTest =>
        _items.Columns[EffectiveCostColumn].ReadOnly;

    internal string FeeSummaryForTest => _feeSummary.Text;
    internal string TotalTextForTest => _total.Text;

    internal RecentPricePanel RecentPanelForTest => _recent;

    internal bool CmdKeyForTest(Keys keys)
    {
        // The blank Message has Msg zero, so ProcessCmdKey sees the key with no key-down repeat
        // information.
        var msg = new Message();
        return ProcessCmdKey(ref msg, keys);
    }

    // ▣ 2025-11-06 ⭐— 실제 자동반복은 WM_KEYDOWN이 반복 플래그(bit 30)와 함께 옴. 유닛테스트는 그 입력을 재현한다.
    internal bool CmdKeyRepeatForTest(Keys keys)
    {
        const int WM_KEYDOWN = 0x0100;
        // The LParam carries a repeat count of 1 in its low word and sets bit 30 (key was already
        // down), which marks the message as an auto-repeat.
        var msg = new Message { Msg = WM_KEYDOWN, WParam = (nint)keys, LParam = (nint)0x40000001 };
        return ProcessCmdKey(ref msg, keys);
    }

    internal bool SaveForTest()
    {
        // The flag stays set after this call returns, so later actions on the same form also skip
        // dialogs.
        SuppressMessagesForTest = true;   // 경고·확인창을 건너뛰고 저장
        // Save sets the flag only after the database write and purchase follow-ups, so any early
        // return leaves false.
        _savedForTest = false;
        Save();
        return _savedForTest;
    }

    private Partner? ResolvePartner()
    {
        // The selected item is trusted only while the combo text still matches its name; if the
        // user typed over the selection, the name search below decides instead, e.g. selection "A"
        // with text "B" resolves by "B".
        if (_partner.SelectedIndex >= 0 && _partner.SelectedIndex < _partners.Count)
        {
            var selected = _partners[_partner.SelectedIndex];
            if (selected.Name.Equals(_partner.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                return selected;
        }

        var text = _partner.Text.Trim();
        // Blank text means no partner, which makes Save and KeepAsDraft stop with a prompt.
        if (text.Length == 0) return null;
        // 마스터에 있는 이름과 같으면 그 거래처 — 비활성 것도 포함(활성 쪽부터 찾는다).
        return _partners.FirstOrDefault(x => x.Name.Equals(text, StringComparison.OrdinalIgnoreCase))
            ?? _partnersAll.FirstOrDefault(x => x.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>▣ 30차: 날짜를 고친 전표는 저장 직전에 한 번 더 확인(딱 한 번)한다.</summary>
    private bool ConfirmDateIfNeeded()
    {
        // Only the date part is compared, so the time of day never triggers a new confirmation.
        var date = _date.Value.Date;
        // Once a date is confirmed, saving again with that same date skips the prompt; picking a
        // different date asks again.
        if (_dateConfirmedFor is { } done && done == date) return true;
        // On refusal focus returns to the date picker and the caller aborts its save.
        if (!EntryDateGuard.Confirm(this, date, _originalDate, SuppressMessagesForTest))
        {
            _date.Focus();
            return false;
        }
        _dateConfirmedFor = date;
        return true;
    }

    /// <summary>▣ 27차: 새 매출 전표가 같은 날·이 거래처로 들어갈 것이면 "첫 번째 전표에 추가할까요?"를 묻는다.
    /// "예"면 같은 날 전표의 id를 뽑아 저장 때 합친다.
    /// 반품·수정(_id>0)·수주 칸이 없는 거래처는 묻지 않는다.</summary>
    private bool DecideSameDayAppend(Partner partner, bool withPayment,
                                     out long appendTo, out LedgerRow? sameDay)
    {
        // Outputs are cleared first so every early exit means "do not append"; returning true
        // always means saving may continue.
        appendTo = 0;
        sameDay = null;
        if (_kind != TransactionKind.Sale || _id != 0 || _return.Checked || partner.CornerNames.Count == 0)
            return true;

        // No matching same-day sale means the slip is saved on its own without asking.
        var guess = CornerTools.FindSameDaySale(_db, partner.Id, _date.Value.Date);
        if (guess is null) return true;

        // Cancel stops the whole save, First targets the found slip's id, and any other answer
        // saves a separate slip.
        switch (CornerTools.AskAppend(this, partner.Name, guess, SuppressMessagesForTest, withPayment))
        {
            case EntryChoice.Cancel:
                return false;
            case EntryChoice.First:
                appendTo = guess.Id;
                sameDay = guess;
                return true;
            default:
                return true;
        }
    }

    private void Save()
    {
        if (_closedView) return;     // 마감된 달 전표를 연 보기용 창 — 손대지 못하게
        // Commits the cell being edited so its value is read below; if the grid refuses the
        // commit, nothing is saved.
        if (!_items.EndEdit()) return;

        var partner = ResolvePartner();
        if (partner is null)
        {
            MessageBox.Show(this, "거래처를 선택하세요. (이름 일부를 입력하고 [🔍 검색(F2)]으로 찾을 수 있습니다.)", "알림");
            _partner.Focus();
            return;
        }

        // Only rows with a non-blank Name count here; quantity and price are not checked.
        if (!_items.Rows.Cast<DataGridViewRow>().Any(r =>
                !r.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value))))
        {
            MessageBox.Show(this, "품목을 1개 이상 입력하세요.", "알림");
            return;
        }

        if (!ConfirmDateIfNeeded()) return;     // ▣ 30차: 날짜를 고쳤으면 확인 먼저

        // ▣ 2025-11-04 ⭐ B-1: 새 매출 저장 시 — 그 날 그 거래처 매출 전표에 추가할지 묻습니다
        long appendTo = 0;
        // A preset append target overrides the same-day question entirely.
        if (_presetAppendTo is { } preset)
            appendTo = preset;
        else if (!DecideSameDayAppend(partner, false, out appendTo, out _))
            return;

        var lines = new List<TransactionLine>();
        var editedCosts = new List<decimal?>();
        // The product list is fetched once and shared by the size picker, the rename check and
        // product resolution below.
        var allProducts = _db.GetProducts("");
        // Each purchase row is paired with its index in lines so meat validation and registration
        // can map grid rows to saved lines.
        var purchaseRows = new List<(DataGridViewRow Row, int LineIndex)>();
        var createdVariantNames = new List<string>();   // ▣ 2026-03-03 저장하며 새로 만든 품목(변형) — 저장 뒤에 알려준다
        // Size choice is offered only for rows with no product id or edited since loading; a false
        // result means the user backed out.
        if (!SizeChoiceDialog.PickForRows(this, _items, _items.Rows.Cast<DataGridViewRow>(),
                allProducts,
                row => Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value)) <= 0
                    || _editedRows.Contains(row),
                !SuppressMessagesForTest))
            return;

        // ▣ 2026-04-20 ⭐ 선택형 4단계: 이름·종류·원산지가 바뀐 줄은 그룹 처리를 고른다.
        // 저장하기 전에 전부 물어본다. 같은 그룹의 여러 줄은 처음 고른 답을 재사용한다.
        var renamedChoices = new Dictionary<(long BaseId, string Name), RenamedGroupMode>();
        // First pass asks every group question before anything is written; it only handles named
        // rows with no product id, a remembered base product, and a name not already used by an
        // active product.
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (row.IsNewRow) continue;
            var nm = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            if (nm.Length == 0 || Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value)) > 0
                || !_renamedFromProduct.TryGetValue(row, out var baseP)) continue;
            // A trimmed, case-insensitive match to an active product means the name resolves to an
            // existing item, so no group question is needed.
            if (allProducts.Any(p => p.IsActive
                && p.Name.Trim().Equals(nm, StringComparison.OrdinalIgnoreCase))) continue;
            // The key uses the upper-cased name, so "beef" and "BEEF" renamed from the same base
            // product share one answer.
            if (renamedChoices.ContainsKey((baseP.Id, nm.ToUpperInvariant()))) continue;

            var spec = Convert.ToString(row.Cells["Spec"].Value) ?? "";
            var unit = Convert.ToString(row.Cells["Unit"].Value) ?? "";
            _lastEditedVariantField.TryGetValue(row, out var lastField);
            var suggestSame = ProductGroupHierarchy.ShouldPreferSameGroup(baseP, nm, spec, unit, lastField);
            var mode = RenamedProductGroupChoiceDialog.Ask(this, baseP, nm, suggestSame, !SuppressMessagesForTest);
            // Cancel on any row aborts the whole save before any line is built or written.
            if (mode == RenamedGroupMode.Cancel) return;
            renamedChoices[(baseP.Id, nm.ToUpperInvariant())] = mode;
        }

        // Second pass builds one TransactionLine per named row, resolving product ids and signing
        // amounts.
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (row.IsNewRow) continue;
            var name = Convert.ToString(row.Cells["Name"].Value) ?? "";
            if (string.IsNullOrWhiteSpace(name)) continue;

            var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            var unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
            var origin = Convert.ToString(row.Cells["Origin"].Value) ?? "";
            var grade = Convert.ToString(row.Cells["Grade"].Value) ?? "";
            var spec = Convert.ToString(row.Cells["Spec"].Value) ?? "";
            var unit = Convert.ToString(row.Cells["Unit"].Value) ?? "개";
            var productId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
            var code = Convert.ToString(row.Cells["Code"].Value) ?? "";

            // ▣ 2026-08-30 ⭐ ID가 있어도 다른 품목으로 바꿨으면 다시 찾는다.
            if (productId <= 0 || _editedRows.Contains(row))
            {
                // Renamed rows with a recorded group answer go through ResolveFromRenamedBase;
                // rows that still carry an id but were edited, or have no answer, go through
                // Resolve with their current id.
                if (productId <= 0 && _renamedFromProduct.TryGetValue(row, out var baseP)
                    && renamedChoices.TryGetValue((baseP.Id, name.Trim().ToUpperInvariant()), out var mode))
                {
                    var separate = mode == RenamedGroupMode.SeparateGroup;
                    var rr = MasterEnrichmentService.ResolveFromRenamedBase(
                        _db, allProducts, baseP, name.Trim(), origin, spec, unit, grade, separate);
                    productId = rr.Product.Id;
                    code = rr.Product.Code;
                    // Created variants are only collected here and listed in one message after the
                    // save succeeds.
                    if (rr.CreatedVariant)
                    {
                        var how = separate ? $"별도 품목그룹 '{rr.Product.StandardName}'"
                                           : $"'{rr.Product.StandardName}' 그룹 파생";
                        createdVariantNames.Add($"{rr.Product.Name} ({(code.Length > 0 ? code : "코드없음")}, {how})");
                    }
                }
                else
                {
                    var r = MasterEnrichmentService.Resolve(_db, allProducts, name.Trim(), origin, spec, unit, grade,
                                                            productId);
                    // An ambiguous name stops the whole save with a request to enter the size
                    // spec.
                    if (r.Ambiguous)
                    {
                        if (!SuppressMessagesForTest)
                            MessageBox.Show(this, $"{name.Trim()}은(는) 크기별 품목이 여럿입니다. 규격을 입력해 주세요.", "알림");
                        return;
                    }

                    productId = r.Product.Id;
                    code = r.Product.Code;
                    if (r.CreatedVariant)
                    {
                        // A product in the "신규" category is labelled as new in the summary;
                        // otherwise its unit is shown.
                        var detail = r.Product.Category == "신규" ? "신규" : unit;
                        createdVariantNames.Add($"{r.Product.Name} ({(code.Length > 0 ? code : "코드없음")}{(detail == "신규" ? ", 신규" : ", " + unit)})");
                    }
                }
            }

            // Return mode forces a negative quantity whatever sign was typed: 3 and -3 both become
            // -3.
            decimal signedQty = _return.Checked ? -Math.Abs(qty) : qty;

            // Commission vendor and rate are read only for purchases; sale lines store zero.
            var commVendorId = _kind == TransactionKind.Purchase
                ? Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["CommissionVendorId"].Value)) : 0L;
            var commRate = _kind == TransactionKind.Purchase
                ? UiHelpers.DecimalFrom(row.Cells["CommissionRate"].Value) : 0m;

            // A typed amount wins; only when it is zero and the quantity is not is it derived,
            // e.g. a return with qty 2 at 5,000 and blank amount gives -2 × 5,000 = -10,000.
            var typedAmount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
            var signedAmount = _return.Checked ? -Math.Abs(typedAmount) : typedAmount;
            if (signedAmount == 0 && signedQty != 0)
                signedAmount = signedQty * unitPrice;

            // 수수료는 입력된 단가가 아니라 실제 저장할 금액 기준으로 계산합니다.
            var commAmount = signedAmount * commRate / 100m;

            // The index is taken before Add, so it equals the position of the line added next.
            if (_kind == TransactionKind.Purchase)
                purchaseRows.Add((row, lines.Count));
            lines.Add(new TransactionLine(productId, code, name.Trim(), origin, spec, unit, signedQty, unitPrice,
                                          signedAmount, Convert.ToString(row.Cells["Memo"].Value) ?? "", grade,
                                          commVendorId, commRate, commAmount,
                                          Convert.ToString(row.Cells["LastModified"].Value) ?? "",
                                          Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["SourceLotId"].Value)),
                                          ShipperOf(row), CornerColumn.Get(row), SaleManualCost.Value(row)));
            // editedCosts stays one-to-one with lines: a purchase row with a positive sale price
            // cell gives that value, every other row gives null.
            editedCosts.Add(_kind == TransactionKind.Purchase
                            && UiHelpers.DecimalFrom(row.Cells[SalePriceColumn].Value) is > 0 and var cost
                ? cost : null);
        }

        if (lines.Count == 0)
        {
            MessageBox.Show(this, "품목을 1개 이상 입력하세요.", "알림");
            return;
        }

        // Manual meat rows on a purchase must pass validation before anything is written.
        if (!ValidateManualPurchaseMeat(purchaseRows)) return;

        // The memo is copied so the addon path can tag it without changing the text box.
        var met = _memo.Text;

        // ▣ 2026-03-04 ⭐ 추가분(Addon) 점검 — 새 매출 저장 직전에 같은 날 겹치는 전표를 검사한다.
        SameDaySaleGuard.OverlapContext? ctx = null;
        // Overlap is checked only for new, non-appended, non-return sales.
        if (_kind == TransactionKind.Sale && _id == 0 && appendTo == 0 && !_return.Checked)
        {
            var ctxOverlap = SameDaySaleGuard.FindOverlap(_db, partner, _date.Value.Date, lines);
            if (ctxOverlap is not null)
            {
                var pick = SameDaySaleGuard.AskBeforeSave(this, ctxOverlap, SuppressMessagesForTest);
                switch (pick)
                {
                    // CancelWrong stops without saving; MergeIntoPrior closes this window as
                    // Cancel and opens the earlier sale under the owner, or this form when there
                    // is none, also without saving; SendAddon saves with a tagged memo and links
                    // afterwards.
                    case SameDaySaleGuard.Choice.CancelWrong:
                        return;
                    case SameDaySaleGuard.Choice.MergeIntoPrior:
                        DialogResult = DialogResult.Cancel;
                        var mergeOwner = Owner ?? (IWin32Window)this;
                        SameDaySaleGuard.OpenPriorSale(mergeOwner, _db, ctxOverlap.PriorTx.Id);
                        return;
                    case SameDaySaleGuard.Choice.SendAddon:
                        ctx = ctxOverlap;
                        met = SameDaySaleGuard.WithAddonMemo(met);
                        break;
                    default:
                        break;
                }
            }
        }

        long txId;
        try
        {
            // An append returns the target slip id; when there is no target, or the append returns
            // zero, SaveTransaction writes the slip with _id, which is 0 for a new slip.
            txId = appendTo > 0
                ? CornerTools.AppendLines(_db, appendTo, lines, met)
                : 0L;
            if (txId <= 0)
                txId = _db.SaveTransaction(new TransactionDraft(_id, _date.Value.Date, _kind, partner.Id, partner.Name,
                                                                met, lines));
        }
        catch (Exception ex) when (ex is LedgerClosedException or ReadOnlyModeException)
        {
            // Only a closed ledger or read-only mode is caught here; any other exception leaves
            // Save.
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, ex.Message, ex is LedgerClosedException ? "장부 마감" : "조회 전용",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            PetEvents.NotifyMoment(PetMoment.Oops);   // ▣ 10차: 쓰기가 막혔다
            return;
        }

        // ▣ 2026-08-22 외상매출 실현원가 — 이 화면에서 직접 입력/수정한 매입 원가는 저장된 줄에 남는 최종 확인값이다.
        SalePriceChangedForTest = SavePurchaseSalePrices(
            txId, appendTo > 0, lines, editedCosts, partner.Name);
        // SaveAndShowStatement reads this id to open the printed statement.
        _savedTransactionId = txId;
        if (ctx is not null && txId > 0)
        {
            // Records which earlier sale this addon follows, with its time and proof code, then
            // offers the reply text to copy.
            SameDaySaleGuard.SaveAddonLink(_db, txId, ctx.PriorTx.Id, ctx.PriorTime, ctx.PriorProofCode);
            var ctxOwner = Owner ?? (IWin32Window)this;
            SameDaySaleGuard.ShowReplyCopyDialog(ctxOwner, _db, txId,
                "추가분 매출 전표를 따로 저장했습니다.", SuppressMessagesForTest);
        }

        // ▣ 26차(24차 이월): 새로 적은 매입의 고기 품목을 이력번호로 잡고, 저울 묶음·재입력 중복을 몇 건 건너뛰었는지 안내한다.
        var purchaseNote = RegisterManualPurchaseMeat(
            txId, partner.Name, purchaseRows,
            appendTo > 0 ? Math.Max(0, _db.TransactionItemIds(txId).Count - lines.Count) : 0);
        // When appending, the offset passed above is the count of items already on the slip: 7
        // items after appending 3 lines gives 4, and Math.Max keeps it from going below zero. The
        // note is shown only when non-empty.
        if (purchaseNote.Length > 0 && !SuppressMessagesForTest)
            MessageBox.Show(this, purchaseNote, "매입 저장 · 이력번호 연결 결과");
        SavedTransactionIdForTest = txId;          // ▣ 거래명세서 즉시 출력용 — 저장된 전표 번호

        // Success is flagged here, before the purely informational messages and follow-ups below.
        _savedForTest = true;
        if (createdVariantNames.Count > 0 && !SuppressMessagesForTest)
            MessageBox.Show(this,
                $"새 품목(변형) 자동 등록 {createdVariantNames.Count}건:\n - "
                    + string.Join("\n - ", createdVariantNames)
                    + "\n\n(기존 품목은 그대로 두고, 바뀐 규격/단위/원산지는 새 코드로 추가했습니다.)",
                "품목 자동 등록");

        if (!SuppressMessagesForTest)
        {
            // The result text appears as a toast on the owner, coloured as a warning when it
            // contains the warning sign.
            var pass = PassService.DescribeTransactionResult(_db, txId);
            if (pass is { Length: > 0 })
                UiHelpers.ShowToast(Owner, pass,
                    pass.Contains('⚠') ? UiHelpers.PurchaseColor : UiHelpers.SaleColor, 8000);
        }

        // ▣ 39차: 외상 매출 저장 직후 미수 상태·관리 메모를 눈에 띄게 알린다.
        CreditWarningForTest = null;
        // The credit check runs only for non-return sales while the credit rules are switched on.
        if (_kind == TransactionKind.Sale && !_return.Checked && CreditRules.On(_db))
        {
            var saleSum = lines.Sum(l => l.Amount);
            // The receivable already includes this slip, so subtracting the slip total gives the
            // balance before it: 150,000 after a 50,000 sale means 100,000 before.
            var balNow = _db.GetReceivablesAll().GetValueOrDefault(partner.Id);   // 전표에 이미 반영됨
            var balBefore = balNow - saleSum;
            CreditWarningForTest = CreditRules.Problem(_db, partner, saleSum, balBefore);
            if (CreditWarningForTest is { } cw && !SuppressMessagesForTest)
                UiHelpers.ShowToast(Owner, "⚠ 외상 확인 — " + cw + " 외상으로 두지 말고 결제를 받으세요.",
                                    UiHelpers.PurchaseColor, 12000);
        }

        // ▣ 2026-01-08 ⭐ 반품 전표 직후 환불/차감을 여기서 바로 묻는다 — 사용자가 장부 반대편 저장을 잊는 문제.
        if (_id == 0 && appendTo == 0 && _return.Checked)
        {
            // Return line amounts are negative, so the negated sum is the positive amount to
            // refund; only new, non-appended returns are offered this.
            OfferRefund(partner, txId, -lines.Sum(l => l.Amount));
        }

        // A purchase-order reply is offered after each new non-return sale when dialogs are shown.
        if (_kind == TransactionKind.Sale && _id == 0 && !_return.Checked
            && !SuppressMessagesForTest)
            PoSaleReply.OfferAfterSale(Owner, _db, txId);

        PetEvents.NotifySaved(_kind == TransactionKind.Sale ? PetSaveKind.Sale : PetSaveKind.Purchase);
        // Setting OK closes the dialog and tells the caller the slip was saved.
        DialogResult = DialogResult.OK;
    }

    /// <summary>▣ 2026-01-08 ⭐ 반품 금액을 현금/계좌이체로 환불했는지, 외상에서 차감만 할지 묻는다.</summary>
    private void OfferRefund(Partner partner, long savedTxId, decimal amount)
    {
        // A zero or negative amount asks nothing.
        if (amount <= 0) return;
        var outstanding = _db.GetOutstandingBalance(partner.Id, _kind == TransactionKind.Sale);
        // Only a negative outstanding balance gives something to refund.
        if (outstanding >= 0) return;        // 환불할 미수/미지급 없음 — 묻지 않는다
        // The refund is capped at that balance: a 30,000 return against -20,000 outstanding
        // refunds 20,000.
        amount = Math.Min(amount, -outstanding);

        // A test delegate takes precedence, then suppressed messages default to deduct-only,
        // otherwise the user is asked.
        var choice = RefundPrompt.ChoiceForTest is { } force
            ? force(amount)
            : SuppressMessagesForTest ? RefundChoice.DeductOnly : RefundPrompt.Ask(this, _kind, amount);
        // Deduct-only leaves the return as a balance reduction with no refund record.
        if (choice == RefundChoice.DeductOnly) return;

        try
        {
            // A sale refund is stored as "수금" and a purchase one as "지급", paid in cash or by
            // transfer, with the memo and link pointing at the return slip.
            _db.SaveRefund(partner.Id, _kind == TransactionKind.Sale ? "수금" : "지급", _date.Value.Date,
                           amount, choice == RefundChoice.Cash ? "현금" : "계좌이체",
                           $"반품 전표 {savedTxId}", savedTxId);
            RefundSavedForTest = true;
        }
        catch (Exception ex) when (ex is LedgerClosedException or ReadOnlyModeException)
        {
            // The return slip is already saved at this point, so a blocked refund is only
            // reported.
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "반품은 저장했지만 환불은 기록하지 못했습니다.\r\n" + ex.Message,
                                "환불", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    internal bool RefundSavedForTest { get; private set; }

    /// <summary>▣ 2026-04-15 ⭐ 임시저장 전표에서 연 창임을 표시한다.</summary>
    internal void MarkAsDraftSource(long draftId)
    {
        // The keep-draft button shows only for a positive draft id.
        _draftSourceId = draftId;
        if (_keepDraftButton is not null)
            _keepDraftButton.Visible = draftId > 0;
        if (draftId > 0)
        {
            Text = $"{Text} — 📝 임시저장 (단가를 채워 저장하면 정식 매출이 됩니다)";
            var today = DateTime.Today;
            var src = _date.Value.Date;
            // When EntryDateGuard.NeedsConfirm reports no confirmation for the draft date against
            // today, that date counts as the original, so saving it unchanged does not ask.
            if (!EntryDateGuard.NeedsConfirm(src, today, null))
                _originalDate = src;
        }
    }

    internal bool KeptAsDraftForTestOrCaller() => _keptAsDraft;

    private void KeepAsDraft()
    {
        // Drafts skip product resolution, sign handling, commission and the overlap check; each
        // line's amount is simply qty × price.
        if (!_items.EndEdit()) return;
        var partner = ResolvePartner();
        if (partner is null)
        {
            MessageBox.Show(this, "거래처를 선택하세요.", "임시저장");
            _partner.Focus();
            return;
        }

        var lines = new List<TransactionLine>();
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (row.IsNewRow) continue;
            var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            if (name.Length == 0) continue;
            var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            var unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
            lines.Add(new TransactionLine(
                Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value)),
                Convert.ToString(row.Cells["Code"].Value) ?? "", name,
                Convert.ToString(row.Cells["Origin"].Value) ?? "",
                Convert.ToString(row.Cells["Spec"].Value) ?? "",
                Convert.ToString(row.Cells["Unit"].Value) ?? "개",
                qty, unitPrice, qty * unitPrice,
                Convert.ToString(row.Cells["Memo"].Value) ?? "",
                Convert.ToString(row.Cells["Grade"].Value) ?? "",
                0, 0, 0, "",
                0,
                ShipperOf(row),
                CornerColumn.Get(row),
                SaleManualCost.Value(row)));
        }
        if (lines.Count == 0)
        {
            MessageBox.Show(this, "품목을 1개 이상 입력하세요.", "임시저장");
            return;
        }
        // Unlike Save, the date is confirmed only after the lines are built and found non-empty.
        if (!ConfirmDateIfNeeded()) return;     // ▣ 30차: 날짜를 고쳤으면 확인 먼저

        // The draft is always written with id 0, with the source draft id passed alongside.
        _db.SaveDraftTransaction(
            new TransactionDraft(0, _date.Value.Date, _kind, partner.Id, partner.Name, _memo.Text, lines),
            _draftSourceId);
        // Marks the window result as kept-as-draft so callers can tell it from a real save.
        _keptAsDraft = true;
        _savedForTest = true;
        DialogResult = DialogResult.OK;
    }

    internal void KeepAsDraftForTest() => KeepAsDraft();

    private void SaveAndShowStatement()
    {
        // Statements exist only for sales; other kinds do nothing.
        if (_kind != TransactionKind.Sale) return;
        Save();
        // Save signals success only through an OK result and a positive saved id; any earlier stop
        // leaves no statement.
        if (DialogResult != DialogResult.OK || _savedTransactionId <= 0) return;
        TransactionDraft? draft;
        // A failed reload is swallowed, so the slip stays saved without a statement.
        try { draft = _db.GetTransaction(_savedTransactionId); }
        catch (Exception) { draft = null; }
        if (draft is null) return;
        // A test opener replaces the popup.
        if (StatementOpenerForTest is { } opener) { opener(draft); return; }
        try
        {
            using var popup = new StatementPrintForm(_db, draft);
            // The HeldF9 filter is active only while the popup is modal and is removed in finally
            // even if ShowDialog throws.
            Application.AddMessageFilter(HeldF9);
            try { popup.ShowDialog(this); }
            finally { Application.RemoveMessageFilter(HeldF9); }
        }
        catch (Exception ex)
        {
            // The message states the save already succeeded, so the user only reopens the
            // statement from the list.
            MessageBox.Show(this, "저장은 됐습니다. 명세서를 여는 중 문제가 생겼습니다 — 목록에서 [거래명세서]로 열어 주세요.\n" + ex.Message, "거래명세서");
        }
    }

    internal void SaveAndShowStatementForTest()
    {
        SuppressMessagesForTest = true;
        SaveAndShowStatement();
    }

    internal bool SavePrintButtonVisibleForTest
    {
        get
        {
            var b = _savePrintButton;
            // Counts as visible only when shown, parented and lying fully inside the parent's
            // client area, so a clipped button reports false.
            return b != null && b.Visible && b.Parent != null && b.Parent.ClientRectangle.Contains(b.Bounds);
        }
    }
    internal string SavePrintButtonTextForTest => _savePrintButton?.Text ?? "";

    // ▣ 43차 ⭐ 수주 칸
    private void UpdateCornerColumn()
    {
        var p = ResolvePartner();
        // An unresolved partner gives no corners.
        var corners = p?.CornerNames ?? Array.Empty<string>();
        _corner?.SetCorners(corners);
        var last = p is not null && _lastCorner.TryGetValue(p.Id, out var lc) ? lc : "";
        // The selector gets no corners when the grid has no corner column, and preselects this
        // partner's last remembered corner.
        _cornerSelector.SetCorners(_corner is null ? Array.Empty<string>() : corners, last);
        if (_gridHint is not null)
            _gridHint.Visible = !_cornerSelector.HasCorners;
    }

    private void OnCornerPicked(string corner)
    {
        var p = ResolvePartner();
        // The pick is remembered per partner id and later fills new rows.
        if (p is not null)
            _lastCorner[p.Id] = corner;
        // 44차 ⭐ 선택은 장부에 손대지 않는다 — 화면 표시만.
        _cornerSelector.SetCurrentSilently(corner);
    }

    /// <summary>44차: 수주 선택기에서 고른 수주 — 수주가 빈 줄을 채울지 묻고, 이후 줄 기본값으로 쓴다.</summary>
    private void OnOrderCornerChosen(string corner)
    {
        // Needs both a corner column and a resolved partner.
        if (_corner is null || ResolvePartner() is not { } p) return;
        // An empty choice forgets the remembered corner for this partner.
        if (corner.Length == 0)
        {
            _lastCorner.Remove(p.Id);
            return;
        }

        _lastCorner[p.Id] = corner;
        // Blank corner cells are filled only after the user agrees.
        var n = CornerTools.BlankCornerRows(_items);
        if (n > 0 && CornerTools.AskFillBlank(this, corner, n, SuppressMessagesForTest))
            _corner.FillBlank(corner);
    }

    /// <summary>▣ 43차: 새로 추가한 줄에만 마지막 수주를 채운다 — 불러온 줄/품목으로 채워진 줄은 그대로 둔다.</summary>
    private void ApplyDefaultCorner(DataGridViewRow row)
    {
        // Skips the placeholder new row and rows loaded from the saved slip.
        if (_corner is null || row.IsNewRow || _loadedRows.Contains(row))
            return;
        if (CornerColumn.Get(row).Length > 0)   // 불러온 줄/그리드에서 채워진 줄은 그대로 둔다
            return;
        // Fills only when this partner has a remembered corner that is still in the column's list.
        if (ResolvePartner() is not { } p
            || !_lastCorner.TryGetValue(p.Id, out var last)
            || !_corner.Corners.Contains(last))
            return;
        row.Cells["Corner"].Value = last;
    }

    /// <summary>▣ 30차: 출하처 셀 값을 trim해서 돌려준다.</summary>
    private static string ShipperOf(DataGridViewRow row) =>
        (Convert.ToString(row.Cells["Shipper"].Value) ?? "").Trim();

    /// <summary>▣ 29차/30차: 매출 전표에는 출하처를 두지 않는다(Sale = 빈 값).
    /// 매입이면 비어 있는 출하처에 이 거래처·품목의 늘 쓰던 출하처를 채운다.</summary>
    private void ApplyShipperForProduct(DataGridViewRow row)
    {
        // Sales always clear the shipper, even one already typed.
        if (_kind == TransactionKind.Sale)
        {
            row.Cells["Shipper"].Value = "";
            return;
        }

        if (ShipperOf(row).Length > 0)
            return;                // 이미 고른 값은 덮어쓰지 않는다

        // An unresolved partner or product queries with id 0.
        var productId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
        var partnerId = ResolvePartner()?.Id ?? 0L;
        // Database or invalid-operation errors are swallowed and leave the cell blank.
        try
        {
            var steady = _db.GetSteadyShipper(partnerId, productId);
            if (steady.Length > 0)
                row.Cells["Shipper"].Value = steady;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { }
    }

    /// <summary>▣ 30차: 출하처 셀이 편집될 때만 편집 TextBox에 자동완성(AutoCompleteCustomSource)을 붙인다.</summary>
    private void PrepareShipperEditor(TextBox? tb)
    {
        if (tb is null) return;
        // The editing TextBox is reused across text columns, so autocomplete is switched off when
        // another column is edited; otherwise shipper suggestions would appear there.
        if (_items.CurrentCell?.OwningColumn?.Name != "Shipper")
        {
            if (tb.AutoCompleteMode != AutoCompleteMode.None)
            {
                tb.AutoCompleteMode = AutoCompleteMode.None;
                tb.AutoCompleteSource = AutoCompleteSource.None;
            }
            return;
        }
        // The suggestion source is rebuilt each time a shipper cell starts editing.
        tb.AutoCompleteCustomSource = ShipperSource();
        tb.AutoCompleteSource = AutoCompleteSource.CustomSource;
        tb.AutoCompleteMode = AutoCompleteMode.Suggest;
        // Switches the input method to Hangul for typing shipper names.
        tb.ImeMode = ImeMode.Hangul;
    }
}
