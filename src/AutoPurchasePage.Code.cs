/*
 * Supports the AI purchase-entry grid. It caches whether any commission vendors exist, checks
 * whether any row has a non-blank value in a column, fills a row's commission vendor and rate from
 * the current partner's linked vendor, and colours barcode cells by check result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

// 자동 매입 입력(AI) 화면.
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{

    private bool HasCommissionVendors()
    {
        try
        {
            // The query runs only while the cached field is null. If it throws, the field stays
            // null, so the next call retries and this one reports false.
            _hasCommissionVendors ??= _db.GetCommissionVendors(true).Count > 0;
            return _hasCommissionVendors.Value;
        }
        catch
        {
            return false;
        }
    }

    private bool AnyRowValue(string column)
    {
        // A cell counts only when it is non-null, not DBNull, and either a non-zero decimal or
        // trimmed text other than "" or "0"; so " 0 " and 0m both count as empty.
        return _items.Rows.Cast<DataGridViewRow>().Any(r =>
        {
            if (r.IsNewRow)
                return false;
            object? value = r.Cells[column].Value;
            if (value == null || value is DBNull)
                return false;
            if (value is decimal number)
                return number != 0m;
            string text = (Convert.ToString(value) ?? "").Trim();
            return text.Length > 0 && text != "0";
        });
    }

    private void ApplyAutoCommission(DataGridViewRow row)
    {
        // A row is left alone if it is the new row, was opted out by the user, already has a
        // vendor id above zero, or has no item name.
        if (row.IsNewRow
            || _commissionOptOut.Contains(row)
            || Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["CommissionVendorId"].Value)) > 0
            || (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim().Length == 0)
            return;

        string partnerName = _partner.Text.Trim();
        if (partnerName.Length == 0)
            return;

        // An explicitly selected supplier wins. Otherwise the typed name is matched against active
        // cached suppliers, giving 0 when none match.
        long partnerId = _selectedSupplierId > 0
            ? _selectedSupplierId
            : PartnerEntryFilter.FindActiveByName(_supplierCache, partnerName)?.Id ?? 0;
        // The partner's vendor is looked up again only when the name or id differs from the last
        // lookup.
        if (!string.Equals(_autoVendorPartnerName, partnerName, StringComparison.Ordinal) || _autoVendorPartnerId != partnerId)
        {
            _autoVendorPartnerName = partnerName;
            _autoVendorPartnerId = partnerId;
            _autoVendorId = partnerId > 0 ? _db.GetPartnerCommissionVendor(partnerId) : 0;
        }

        // If the vendor is unknown or inactive, the row keeps its existing commission cells.
        var vendor = _commissionVendors.FirstOrDefault(x => x.Id == _autoVendorId && x.IsActive);
        if (vendor == null)
            return;
        row.Cells["CommissionVendorId"].Value = vendor.Id;
        row.Cells["CommissionRate"].Value = vendor.CommissionRate;
    }

    private static void RecolorBarcode(DataGridViewRow row)
    {
        if (row.DataGridView?.Columns.Contains("Barcode") != true)
            return;

        var cell = row.Cells["Barcode"];
        string code = (Convert.ToString(cell.Value) ?? "").Trim();
        if (code.Length == 0)
        {
            cell.Style.BackColor = Color.Empty;
            cell.Style.ForeColor = Color.Empty;
            cell.ToolTipText = "";
            return;
        }
        // Checks run in order: blank resets the style, valid shows green, a non-barcode-like
        // number is muted, and anything else is red with an explanation.
        if (BarcodeCheck.IsValid(code))
        {
            cell.Style.BackColor = Color.FromArgb(220, 252, 231);
            cell.Style.ForeColor = Color.FromArgb(20, 83, 45);
            cell.ToolTipText = "포스로 이 번호가 나갑니다.";
            return;
        }
        if (!BarcodeCheck.LooksLikeBarcode(code))
        {
            cell.Style.BackColor = Color.Empty;
            cell.Style.ForeColor = UiTheme.TextMuted;
            cell.ToolTipText = "바코드가 아닌 번호로 보입니다(품명번호·가게 코드 등) — 품목에 잇지 않습니다.";
            return;
        }
        cell.Style.BackColor = Color.FromArgb(254, 226, 226);
        cell.Style.ForeColor = Color.FromArgb(153, 27, 27);
        cell.ToolTipText = BarcodeCheck.Explain(code) + "\n이대로는 품목에 이어 두지 않습니다 — 수정하면 바로 이어집니다.";
    }
}
