/*
 * Totals the item grid of a transaction slip, marks per-line pricing, VAT, commission and
 * import-report warnings, and runs the combined save-and-pay flow. PayAndSave sums the Amount
 * cells and lets DecideSameDayAppend pick an existing same-day slip to merge into. It then works
 * out the partner's balance without this slip and opens PaymentQuickDialog with any payment
 * already on that slip. After the user confirms, it calls Save with _presetAppendTo set and
 * records the payment against _savedTransactionId. Recalculate first refreshes every filled row
 * through RefreshPricingForRow, then UpdateTotalLabel rebuilds the VAT cells, _gridSavedTotal, the
 * fee summary and the total label. The many internal members ending in ForTest expose grid state
 * to tests and drive the same handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class TransactionEditForm : FitDialogForm
{
    /// <summary>전표 + 결제를 묶어서 저장한다 (두 번 저장 방지).
    /// 결제 금액란을 전표 합계에 맞추고, 확인하면 저장 뒤 수금/지급을 잡는다.</summary>
    private void PayAndSave()
    {
        // A closed view never pays or saves; it returns without any prompt.
        if (_closedView) return;
        var p = ResolvePartner();
        if (p is null)
        {
            MessageBox.Show(this, "거래처를 먼저 선택해 주세요.", "결제");
            _partner.Focus();
            return;
        }
        // Commits a cell still being edited so its Amount counts in the sum; if the commit throws
        // InvalidOperationException, the values the cells already hold are used.
        try { _items.EndEdit(); } catch (InvalidOperationException) { }
        // Sums the raw Amount of each non-placeholder row, without the return sign, so a grid
        // whose amounts net to zero or below is sent to the ledger's payment entry instead.
        decimal total = 0m;
        foreach (DataGridViewRow row in _items.Rows)
            if (!row.IsNewRow) total += UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
        if (total <= 0m)
        {
            MessageBox.Show(this, "품목을 먼저 입력해 주세요. (수금·지급만 잡으려면 원장의 [수금 등록]을 쓰세요)", "결제");
            return;
        }
        if (!ConfirmDateIfNeeded()) return;
        // When this picks a same-day slip, appendTo is above zero and append is then relied on as
        // non-null in the lines below.
        if (!DecideSameDayAppend(p, true, out long appendTo, out var append)) return;
        // Selects the slip whose existing payment is looked up: the merge target if there is one,
        // otherwise this form's own _id, which is 0 for a new slip.
        long editedId = appendTo > 0 ? appendTo : _id;
        // The dialog shows the merged total, e.g. a grid of 30,000 appended to a slip of 50,000
        // shows 80,000.
        var combined = total + (appendTo > 0 ? append!.TotalAmount : 0m);
        // 이 전표에 이미 걸린 수금/지급 — 다시 돌면 늘리지 않고 그 자리를 고친다.
        var payExi = editedId != 0 ? SlipPayments.MainPayment(_db, editedId) : null;
        // Balance before this slip, e.g. an outstanding 200,000 while editing a slip whose grid
        // totals 30,000 with a 10,000 payment gives 200,000 − 30,000 + 10,000 = 180,000.
        decimal baseBalance = 0m;
        try
        {
            bool isSale = _kind == TransactionKind.Sale;
            baseBalance = _db.GetOutstandingBalance(p.Id, isSale);
            if (_id != 0) baseBalance -= total;
            else if (appendTo > 0) baseBalance -= append!.TotalAmount;
            baseBalance += payExi?.Amount ?? 0m;
        }
        catch (Exception) { }
        // When merging, the amount field starts at the existing payment plus this grid, e.g.
        // 20,000 + 30,000 = 50,000; null leaves the dialog's own starting amount.
        decimal? mixField = appendTo > 0
            ? (payExi?.Amount ?? 0m) + total
            : null;

        // Passing the slip's main and discount payments lets the dialog edit them in place rather
        // than add a second pair.
        using var dialog = new PaymentQuickDialog(
            _kind, p.Name, combined, baseBalance, payExi,
            editedId != 0 ? SlipPayments.DiscountPayment(_db, editedId) : null,
            discountEnabled: true, startAmount: mixField);
        // Cancelling the dialog leaves nothing saved.
        if (ShowPaymentDialog(dialog) != DialogResult.OK) return;

        // The merge target is set only for the length of Save and is cleared in finally even if
        // Save throws.
        _presetAppendTo = appendTo;
        try { Save(); }
        finally { _presetAppendTo = null; }
        // Save reports success through the form's DialogResult; any other value means the slip was
        // not stored, so no payment is recorded.
        if (DialogResult != DialogResult.OK) return;
        try
        {
            string kindLabel = _kind == TransactionKind.Sale ? "수금" : "지급";
            // 합치기로 정한 전표가 그사이 잠기거나 지워져 새 전표로 저장된 경우 — 사연을 남긴다.
            bool rerouted = SlipPayments.Apply(_db, dialog, p.Id, kindLabel, _date.Value.Date, _savedTransactionId)
                || (appendTo > 0 && _savedTransactionId != appendTo);
            // Counts as rerouted when Apply says so or when a planned merge ended up under a
            // different slip id than the target.
            if (rerouted)
            {
                const string notice = "같은 날 전표가 그사이 세금계산서·유통이력 신고로 잠겼거나 지워져 따로 새 전표로 저장했습니다.\n"
                    + "그 전표의 결제는 그대로 두고 이번에 늘어난 몫만 새 전표에 잡았습니다 — 원장에서 결제를 한 번 확인해 주세요.";
                // Kept for tests even when the message box is suppressed.
                PaymentNoticeForTest = notice;
                if (!SuppressMessagesForTest) MessageBox.Show(this, notice, "결제", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            // The slip is already committed at this point, so a failure here is only reported and
            // nothing is rolled back.
            MessageBox.Show(this, "전표는 저장됐지만 수금/지급 기록에 실패했습니다: " + ex.Message
                + "\n원장의 [수금 등록]으로 직접 잡아 주세요.", "결제");
        }
    }

    /// <summary>합쳐질 결제 전표가 그사이 잠겨서 따로 저장한 경우의 사연.</summary>
    internal string? PaymentNoticeForTest { get; private set; }

    /// <summary>테스트가 대화상자를 막는 동안엔 결제하지 않은 것(취소)으로 돌려준다.</summary>
    private DialogResult ShowPaymentDialog(PaymentQuickDialog dialog)
    {
        // A test shim takes precedence; suppressed runs without a shim count as cancelled, so they
        // never pay.
        if (PaymentDialogForTest is { } shim) return shim(dialog);
        return SuppressMessagesForTest ? DialogResult.Cancel : dialog.ShowDialog(this);
    }

    /// <summary>
    /// True only when the send-document button was created.
    /// </summary>
    internal bool SendDocVisibleForTest => _sendDocButton != null;

    /// <summary>
    /// Row refresh must come before totals, because the purchase branch of RefreshPricingForRow
    /// writes CommissionAmount, which UpdateTotalLabel sums into feeSum.
    /// </summary>
    private void Recalculate()
    {
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (row.IsNewRow) continue;
            RefreshPricingForRow(row);
        }
        UpdateTotalLabel();
    }

    /// <summary>부가세 셀 표시(품목마다 다를 수 있어 행별).
    /// 언제나 실제 계산된 부가세를 값으로 넣는다.</summary>
    private (string Text, decimal Vat, bool Muted) LineVatText(DataGridViewRow row, decimal amount,
        IReadOnlyDictionary<long, Product> byId)
    {
        // A row with no chosen product yields a pid of 0 or less and is judged only by its name.
        long pid = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
        string name = Convert.ToString(row.Cells["Name"].Value) ?? "";
        // A tax line counts its whole amount as VAT.
        if (LineVatRules.IsVatLineName(name)) return ("세액", amount, false);                 // 세액 줄: 금액 전부가 부가세
        if (pid > 0 && byId.TryGetValue(pid, out var prod) && prod.IsTaxable)
        {
            // The amount already includes VAT, so the tax is split out of it rather than added on.
            decimal vat = TaxInvoiceRules.Split(amount, taxable: true, includesVat: true).Tax;
            return ("과세", vat, false);
        }
        // Named non-taxable lines show a muted "면세"; fully blank lines show empty text; both add 0
        // VAT.
        bool named = pid > 0 || name.Trim().Length > 0;
        return (named ? "면세" : "", 0m, true);
    }

    private void UpdateTotalLabel()
    {
        decimal total = 0, qty = 0, returnTotal = 0, feeSum = 0, vatTotal = 0;
        int count = 0;
        // When VAT is hidden, byId stays null, so VAT cells are not touched and no VAT note
        // appears. GroupBy with First keeps the first product when ids repeat, where a plain
        // ToDictionary would throw.
        var byId = _vatHidden ? null : _products.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (row.IsNewRow) continue;
            decimal amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
            total += amount;
            // 항상 그 줄에 부가세 칸을 채운다.
            if (byId is not null)
            {
                var (text, vat, muted) = LineVatText(row, amount, byId);
                // Text and color are rewritten only when the label changes. The tooltip is
                // refreshed every pass because the VAT amount can change while the label stays the
                // same.
                if (!Equals(row.Cells["Vat"].Value, text))
                {
                    row.Cells["Vat"].Value = text;
                    row.Cells["Vat"].Style.ForeColor = muted ? UiTheme.TextMuted : UiTheme.AccentDark;
                }
                row.Cells["Vat"].ToolTipText = muted ? "" : "부가세 " + UiHelpers.Money(vat) + "원 (금액에 포함)";
                vatTotal += vat;
            }
            // Every row's Amount adds to total, but count, qty, the signed total and fees only
            // include rows that have a name.
            bool hasItem = !string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value));
            if (!hasItem) continue;
            count++;
            decimal q = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            qty += q;
            // On a return the line is forced negative. A zero amount falls back to qty × unit
            // price, e.g. qty 3 at 1,000 on a return gives −3,000.
            decimal lt = _return.Checked ? -Math.Abs(amount) : amount;
            returnTotal += lt != 0 ? lt : (_return.Checked ? -Math.Abs(q) : q) * UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
            if (_kind == TransactionKind.Purchase)
                feeSum += Math.Abs(UiHelpers.DecimalFrom(row.Cells["CommissionAmount"].Value));
        }
        // The signed figure is stored, while the label below shows the unsigned total with a minus
        // prefix.
        _gridSavedTotal = returnTotal;
        RenderPartnerInfo();
        RenderFeeSummary(total, feeSum);
        string head = $"품목 {count} · 수량 {qty:#,0.##} · ";
        // The profit summary is only built for sales.
        string profit = _kind == TransactionKind.Sale ? BuildProfitSummary() : "";
        if (_return.Checked)
        {
            // Return totals carry no VAT note and no profit text.
            _total.Text = head + "반품 합계 -" + UiHelpers.Money(total) + "원";
            _total.ForeColor = UiTheme.DangerDark;
        }
        else
        {
            string vatNote = vatTotal != 0 ? " (부가세 " + UiHelpers.Money(vatTotal) + "원 포함)" : "";
            _total.Text = head + "합계 " + UiHelpers.Money(total) + "원" + vatNote + profit;
            _total.ForeColor = Color.FromArgb(15, 63, 120);
        }
    }

    /// <summary>매입 합계 옆 수수료 요약(총 수수료·수수료 포함액) — 화면에만.</summary>
    private void RenderFeeSummary(decimal total, decimal feeSum)
    {
        // Hidden for sales and for purchases with no commission.
        if (_kind != TransactionKind.Purchase || feeSum == 0m)
        {
            _feeSummary.Visible = false;
            _feeSummary.Text = "";
            return;
        }
        string sign = _return.Checked ? "-" : "";
        // Uses the absolute total, e.g. total 100,000 with fees 4,000 gives 104,000 fee-inclusive;
        // on a return both figures get a leading minus.
        _feeSummary.Text = $"수수료 {sign}{UiHelpers.Money(feeSum)}원 · 수수료 포함 {sign}{UiHelpers.Money(Math.Abs(total) + feeSum)}원";
        _feeSummary.Visible = true;
    }

    /// <summary>수입농산물 유통이력 신고 대상 → 원산지 셀을 보라색으로 + 툴팁 안내.</summary>
    private void MarkReportableRow(DataGridViewRow row)
    {
        string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        string origin = Convert.ToString(row.Cells["Origin"].Value) ?? "";
        var cell = row.Cells["Origin"];
        // Blank names skip the lookup and fall through to resetting the cell's style.
        if (name.Length > 0 && PassService.IsReportableLine(_db, name, origin))
        {
            cell.Style.BackColor = Color.FromArgb(237, 233, 254);
            cell.Style.ForeColor = Color.FromArgb(109, 40, 217);
            cell.Style.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            cell.ToolTipText = "🛃 수입농산물 유통이력 신고 대상 — 저장하면 신고함에 자동으로 올라갑니다.";
        }
        else
        {
            cell.Style.BackColor = Color.Empty;
            cell.Style.ForeColor = Color.Empty;
            cell.Style.Font = null;
            cell.ToolTipText = "";
        }
    }

    private void RefreshPricingForRow(DataGridViewRow row)
    {
        MarkReportableRow(row);
        string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        // Sales get a margin recommendation and a below-cost mark; purchases get commission and a
        // price-rise mark.
        if (_kind == TransactionKind.Sale)
        {
            var cell = row.Cells["RecommendedSalePrice"];
            // A blank line clears the recommendation and its Tag, so the MarkBelowCost call that
            // follows finds no recommendation.
            if (name.Length == 0)
            {
                cell.Value = null; cell.Tag = null;
                cell.Style.BackColor = Color.Empty;
                cell.Style.ForeColor = Color.Empty;
                cell.Style.SelectionBackColor = Color.Empty;
                cell.Style.SelectionForeColor = Color.Empty;
                cell.ToolTipText = "";
                MarkBelowCost(row);
                return;
            }
            long pid = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
            // For rows in _editedRows the second argument is 0 instead of pid; pid is still passed
            // again further down the list.
            var rec = _pricing.Recommend(
                ResolvePartner()?.Id ?? 0,
                _editedRows.Contains(row) ? 0 : pid,
                name,
                Convert.ToString(row.Cells["Spec"].Value) ?? "",
                Convert.ToString(row.Cells["Grade"].Value) ?? "",
                Convert.ToString(row.Cells["Unit"].Value) ?? "",
                UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
                pid,
                Convert.ToString(row.Cells["Origin"].Value) ?? "");
            // The result after SaleManualCost is what goes into Tag, and MarkBelowCost,
            // OnRecommendDisplayChanged and the test getters read it from there.
            rec = SaleManualCost.Apply(rec, row, _pricing);
            cell.Tag = rec;
            // The text is shown only for a positive price or a directly entered cost; otherwise
            // the cell is blank, but its colors and tooltip are still set.
            cell.Value = rec.RecommendedPrice > 0 || rec.CostSource == "이 매출의 직접 입력 원가"
                ? RecommendDisplay.Text(rec, _recommendParts) : null;
            var back = MarginPricingService.RateBackColor(rec.ActualRate, rec.MinimumRate, rec.TargetRate);
            var fore = MarginPricingService.RateForeColor(rec.ActualRate, rec.MinimumRate, rec.TargetRate);
            // Selection colors mirror the normal ones so a selected cell keeps its rate coloring.
            cell.Style.BackColor = cell.Style.SelectionBackColor = back;
            cell.Style.ForeColor = cell.Style.SelectionForeColor = fore;
            cell.ToolTipText = MarginPricingService.Tooltip(rec);
            // Runs after Tag is set, since it reads the recommendation from Tag.
            MarkBelowCost(row);
            return;
        }

        // Automatic commission is applied first because the vendor and rate it may set are read
        // right below.
        ApplyAutoCommission(row);
        MarkPurchaseRise(row);
        long vendorId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["CommissionVendorId"].Value));
        decimal rate = UiHelpers.DecimalFrom(row.Cells["CommissionRate"].Value);
        // Commission is |Amount| × rate / 100, e.g. 200,000 at 4 gives 8,000; it is written before
        // the vendor check below.
        decimal amount = Math.Abs(UiHelpers.DecimalFrom(row.Cells["Amount"].Value)) * rate / 100m;
        row.Cells["CommissionAmount"].Value = amount;
        var commission = row.Cells["Commission"];
        // Effective unit cost is only computed when both a vendor and a rate are set; a result of
        // 0 leaves the cell empty.
        decimal effective = vendorId > 0 && rate > 0
            ? PurchaseMath.EffectiveUnitCost(
                UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
                UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
                amount,
                rate)
            : 0m;
        row.Cells[EffectiveCostColumn].Value = effective > 0 ? effective : null;
        // Without a vendor or a rate the commission cell is cleared; the tooltip tells opted-out
        // rows apart from rows that never had a commission.
        if (vendorId <= 0 || rate <= 0)
        {
            commission.Value = null;
            commission.Style.BackColor = Color.Empty;
            commission.Style.ForeColor = Color.Empty;
            commission.ToolTipText = _commissionOptOut.Contains(row)
                ? "이 줄은 수수료를 뺐습니다. 다시 붙이려면 눌러서 업체를 선택하세요."
                : "상장수수료가 있는 품목만 눌러 업체와 요율을 선택하세요.\n(공판장처럼 늘 붙는 매입처는 [매입처 관리]에서 자동 적용을 켤 수 있습니다)";
            return;
        }

        // A vendor id missing from the loaded list still shows with a fallback name.
        string vendorName = _commissionVendors.FirstOrDefault(x => x.Id == vendorId)?.Name ?? "기존 수수료 업체";
        // Shows e.g. "4% / 8,000원".
        commission.Value = $"{rate:0.##}% / {UiHelpers.Money(amount)}원";
        commission.Style.BackColor = Color.FromArgb(254, 242, 242);
        commission.Style.ForeColor = UiTheme.Danger;
        commission.ToolTipText = vendorName + " · 매입금액과 별도로 계산되는 상장수수료";
    }

    /// <summary>원가 아래로 떨어진 매출 단가에 경고색을 붙인다(정보성 표시).</summary>
    private void MarkBelowCost(DataGridViewRow row)
    {
        if (_kind != TransactionKind.Sale || row.IsNewRow) return;
        var cell = row.Cells["UnitPrice"];
        // An empty warning means no mark. The Tag may be null when no recommendation was made.
        string tip = MarginPricingService.BelowCostWarning(
            row.Cells["RecommendedSalePrice"].Tag as MarginRecommendation,
            UiHelpers.DecimalFrom(cell.Value),
            UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
            _return.Checked);
        bool warn = tip.Length > 0;
        cell.Style.BackColor = warn ? MarginPricingService.BelowCostBack : Color.Empty;
        cell.Style.SelectionBackColor = warn ? MarginPricingService.BelowCostSelectionBack : Color.Empty;
        cell.Style.ForeColor = cell.Style.SelectionForeColor = warn ? MarginPricingService.BelowCostFore : Color.Empty;
        cell.ToolTipText = tip;
    }

    /// <summary>매입이면 그 품목의 직전 매입가를 찾아 오른 줄의 단가 칸을 연보라로 물들인다.
    /// 줄마다 DB를 치지 않도록 품목·날짜별로 한 번만 찾아 모아 둔다.</summary>
    private void MarkPurchaseRise(DataGridViewRow row)
    {
        if (_kind != TransactionKind.Purchase || row.IsNewRow) return;
        var cell = row.Cells["UnitPrice"];
        // The rise threshold is loaded once per form; a value of zero or below turns the mark off.
        decimal pct = _risePercent ??= PurchaseRise.Percent(_db);
        string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        decimal price = UiHelpers.DecimalFrom(cell.Value);
        string tip = "";
        if (pct > 0 && price > 0 && name.Length > 0)
        {
            // Cached per partner, product, name and date, so changing any of these triggers a new
            // lookup; whatever Find returns is stored and reused.
            var key = (ResolvePartner()?.Id ?? 0L, Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value)), name, _date.Value.Date);
            if (!_riseBasis.TryGetValue(key, out var basis))
            {
                basis = PurchaseRise.Find(_db, key.Item1, key.Item2, name, key.Item4, _id);
                _riseBasis[key] = basis;
            }
            tip = PurchaseRise.Warning(basis, price, pct, _return.Checked);
        }
        bool warn = tip.Length > 0;
        cell.Style.BackColor = warn ? PurchaseRise.Back : Color.Empty;
        cell.Style.SelectionBackColor = warn ? PurchaseRise.SelectionBack : Color.Empty;
        cell.Style.ForeColor = cell.Style.SelectionForeColor = warn ? PurchaseRise.Fore : Color.Empty;
        cell.ToolTipText = tip;
    }

    /// <summary>테스트가 단가 칸의 연보라색을 확인하는 자리.</summary>
    internal string RiseWarningForTest(int row) => _items.Rows[row].Cells["UnitPrice"].ToolTipText;

    /// <summary>추천판을 보여주는 방식이 바뀌면 여기로 온다 — 열도 칸마다 들고 있는 값도 새로 맞춘다.</summary>
    private void OnRecommendDisplayChanged(RecommendParts parts)
    {
        // Guards against the display-change callback arriving after the form or grid is gone.
        if (IsDisposed || _items.IsDisposed) return;
        _recommendParts = parts;
        // After updating the column, each row's text is rebuilt from its stored recommendation
        // without recalculating it.
        RecommendDisplay.ApplyColumn(_items, _items.Columns["RecommendedSalePrice"], parts, _kind == TransactionKind.Sale);
        foreach (DataGridViewRow r in _items.Rows)
        {
            var cell = r.Cells["RecommendedSalePrice"];
            if (cell.Tag is MarginRecommendation rec)
                cell.Value = rec.RecommendedPrice > 0 || rec.CostSource == "이 매출의 직접 입력 원가"
                    ? RecommendDisplay.Text(rec, parts) : null;
        }
    }

    /// <summary>이미 입력된 줄의 원가 미달·매입가 상승 표시를 다시 맞춘다.</summary>
    private void RefreshBelowCostMarks()
    {
        // Each mark method returns early for the other kind and for the placeholder row, so
        // calling both covers every case.
        foreach (DataGridViewRow row in _items.Rows)
        {
            MarkBelowCost(row);
            MarkPurchaseRise(row);
        }
    }

    internal Dictionary<string, bool> ColumnsForTest => _items.Columns
        .Cast<DataGridViewColumn>().ToDictionary(c => c.Name, c => c.Visible);
    internal AutoCompleteMode PartnerAutoCompleteModeForTest => _partner.AutoCompleteMode;
    internal PartnerSuggest PartnerSuggestForTest => _partnerSuggest;
    internal ComboBox PartnerComboForTest => _partner;
    internal void PartnerEnterForTest()
    {
        // Simulates Enter in the partner suggestion, then the same confirmation the form uses.
        _partnerSuggest.KeyForTest(Keys.Return);
        ConfirmPartnerAndFocusItems();
    }
    internal void SetPartnerTextForTest(string text) => _partner.Text = text;
    internal string PartnerTextForTest => _partner.Text;
    internal void ReloadCombosForTest() => LoadCombos();
    private void MarkPartnerPicked()
    {
        // 거래처가 목록에서 확정되면 연보라로 표시한다.
        var back = (_partner.SelectedIndex >= 0 || _partners.Any(p => p.Name == _partner.Text.Trim()))
            ? UiHelpers.PickedPartnerBack : SystemColors.Window;
        if (_partner.BackColor != back) _partner.BackColor = back;
    }
    internal Color PartnerBackForTest => _partner.BackColor;
    internal int PartnerComboCountForTest => _partner.Items.Count;
    internal IReadOnlyList<string> PartnerItemsForTest => _partner.Items.Cast<object>().Select(x => x.ToString() ?? "").ToList();
    internal Partner? ResolvePartnerForTest() => ResolvePartner();
    internal void SetReturnForTest(bool on) => _return.Checked = on;
    internal void BeginTypeForTest(string text)
    {
        // Starts editing Name on the first row and types the text with the caret at its end.
        _items.CurrentCell = _items.Rows[0].Cells["Name"];
        _items.BeginEdit(true);
        if (_items.EditingControl is TextBox box)
        {
            box.Text = text;
            box.SelectionStart = text.Length;
        }
    }
    internal string CurrentCellNameForTest => _items.CurrentCell?.OwningColumn?.Name ?? "";
    internal void ConfirmPartnerForTest() => ConfirmPartnerAndFocusItems();

    /// <summary>테스트가 품목 추천 드롭다운을 직접 띄운다.</summary>
    internal void ShowSuggestForTest(int rowIndex, string query) =>
        _autoComplete?.ShowForTest(rowIndex, query);

    /// <summary>추천 팝업 테스트용: 컨트롤러 자체.</summary>
    internal GridItemAutoComplete? AutoCompleteForTest => _autoComplete;
    internal int SuggestVisibleCountForTest => _autoComplete?.VisibleCountForTest ?? 0;
    internal void PickSuggestForTest(int candIndex) => _autoComplete?.PickForTest(candIndex);
    internal bool PopupKeyForTest(Keys k) => _autoComplete?.HandleKeyForTest(k) ?? false;
    internal int SuggestSelectedForTest => _autoComplete?.SelectedIndexForTest ?? -1;
    internal string GetCellForTest(int rowIndex, string col) => Convert.ToString(_items.Rows[rowIndex].Cells[col].Value) ?? "";
    /// <summary>
    /// The recommendation getters read the object stored in Tag and return 0 or empty when it is
    /// missing.
    /// </summary>
    internal decimal GetRecommendedPriceForTest(int rowIndex) => (_items.Rows[rowIndex].Cells["RecommendedSalePrice"].Tag as MarginRecommendation)?.RecommendedPrice ?? 0;
    internal decimal GetRecommendedCostForTest(int rowIndex) => (_items.Rows[rowIndex].Cells["RecommendedSalePrice"].Tag as MarginRecommendation)?.Cost ?? 0;
    internal string GetRecommendationSourceForTest(int rowIndex) => (_items.Rows[rowIndex].Cells["RecommendedSalePrice"].Tag as MarginRecommendation)?.CostSource ?? "";
    internal Color CellBackForTest(int rowIndex, string col) => _items.Rows[rowIndex].Cells[col].Style.BackColor;

    internal string CellToolTipForTest(int rowIndex, string col) => _items.Rows[rowIndex].Cells[col].ToolTipText;
    internal bool RecommendationSelectionColorForTest(int rowIndex)
    {
        var style = _items.Rows[rowIndex].Cells["RecommendedSalePrice"].Style;
        // True only when the cell is colored and its selection colors equal the normal ones.
        return style.BackColor != Color.Empty && style.BackColor == style.SelectionBackColor && style.ForeColor == style.SelectionForeColor;
    }
    internal void EditCellForTest(int rowIndex, string col, string value)
    {
        _items.Rows[rowIndex].Cells[col].Value = value;
        // Setting Value does not run the end-edit handler, so it is called directly.
        OnCellEndEdit(rowIndex, _items.Columns[col].Index);
    }
    internal void EnsureRowsForTest(int count)
    {
        while (_items.Rows.Count < count) _items.Rows.Add();
    }
    internal int RowCountForTest => _items.Rows.Count;
    internal EnterFlowGrid ItemsGridForTest => _items;
    internal ContextMenuStrip? ItemsMenuForTest => _itemsMenu;
    internal DataGridViewColumn RecommendColumnForTest => _items.Columns["RecommendedSalePrice"];
    internal void SetCurrentCellForTest(int rowIndex, string col = "Name")
    {
        GridLayoutKit.RevealColumn(_items, col);
        // Setting the current cell can throw InvalidOperationException; the test then keeps the
        // previous cell.
        try { _items.CurrentCell = _items.Rows[rowIndex].Cells[col]; }
        catch (InvalidOperationException) { }
    }
    internal void DeleteCurrentRowForTest() => DeleteCurrentItemRow();
    internal bool GridKeyForTest(Keys k) => _items.DataGridViewKeyForTest(k);
    internal List<long> ItemCandIdsForTest => EnsureCands().Select(c => c.ProductId).ToList();
    /// <summary>후보 index → 그 항목의 productId(코드/직접 입력은 0).</summary>
    internal long SuggestProductIdAtForTest(int index) => _autoComplete?.ShownProductIdForTest(index) ?? 0;
    internal string SuggestNameAtForTest(int index) => _autoComplete?.ShownNameForTest(index) ?? "";
    internal string SuggestSpecAtForTest(int index) => _autoComplete?.ShownSpecForTest(index) ?? "";
    internal string SuggestDisplayAtForTest(int index) => _autoComplete?.ShownDisplayForTest(index) ?? "";
    internal bool NameImeReadyForTest => _autoComplete?.NameImeReadyForTest ?? false;
    internal bool NameEditorPreparedForTest => _autoComplete?.NameEditorPreparedForTest ?? false;
    /// <summary>
    /// Reads the editor's starting text and then cancels, so the cell value is unchanged.
    /// </summary>
    internal string BeginEditTextForTest(int rowIndex, string col)
    {
        GridLayoutKit.RevealColumn(_items, col);
        _items.CurrentCell = _items.Rows[rowIndex].Cells[col];
        _items.BeginEdit(true);
        string text = (_items.EditingControl as TextBox)?.Text ?? "";
        _items.CancelEdit();
        _items.EndEdit();
        return text;
    }
    /// <summary>
    /// Returns the stored value after the grid parses the typed text.
    /// </summary>
    internal string CommitEditTextForTest(int rowIndex, string col, string text)
    {
        GridLayoutKit.RevealColumn(_items, col);
        _items.CurrentCell = _items.Rows[rowIndex].Cells[col];
        _items.BeginEdit(true);
        if (_items.EditingControl is TextBox box) box.Text = text;
        _items.EndEdit();
        return Convert.ToString(_items.Rows[rowIndex].Cells[col].Value) ?? "";
    }
    /// <summary>
    /// Keeps at least one row beyond rowIndex, e.g. rowIndex 0 ensures 2 rows, then sets Amount to
    /// qty × price and recalculates.
    /// </summary>
    internal void SetLineForTest(int rowIndex, string name, decimal qty, decimal price)
    {
        while (_items.Rows.Count <= rowIndex + 1) _items.Rows.Add();
        var row = _items.Rows[rowIndex];
        row.Cells["Name"].Value = name;
        row.Cells["Qty"].Value = qty;
        row.Cells["UnitPrice"].Value = price;
        row.Cells["Amount"].Value = qty * price;
        Recalculate();
    }
    internal void ShowCommissionPickerForTest(int rowIndex) => ShowCommissionPicker(rowIndex);
    /// <summary>
    /// True only while the commission menu exists and is not disposed.
    /// </summary>
    internal bool CommissionMenuAliveForTest => _commissionMenu is { IsDisposed: false };
    internal void CloseCommissionMenuForTest() => _commissionMenu?.Close();
    internal string ProfitSummaryForTest() => BuildProfitSummary();
    internal void PickLotForTest(int rowIndex, long lotId, PurchaseLot lot) => ApplyLot(_items.Rows[rowIndex], lotId, lot);
    internal long PickedLotIdForTest(int rowIndex) => Convert.ToInt64(UiHelpers.DecimalFrom(_items.Rows[rowIndex].Cells["SourceLotId"].Value));
    internal string LastModifiedAtForTest(int rowIndex) => Convert.ToString(_items.Rows[rowIndex].Cells["LastModified"].Value) ?? "";
    internal void ClearCommissionForTest(int rowIndex) => ClearCommission(_items.Rows[rowIndex]);
    internal long CommissionVendorAtForTest(int rowIndex) => Convert.ToInt64(UiHelpers.DecimalFrom(_items.Rows[rowIndex].Cells["CommissionVendorId"].Value));
}
