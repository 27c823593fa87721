/*
 * Finds the last purchase price before a date for a product, optionally for one partner, excluding
 * one transaction.
 */
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>새 매입 입력 전에 같은 거래처(+품목)의 직전 매입 단가를 조회합니다.</summary>
    public (decimal Price, DateTime Date)? GetPriorPurchasePrice(long partnerId, long productId, string productName, DateTime date, long excludeTxId)
    {
        using var conn = Open();
        // A partner id of zero or below drops the partner filter and searches all partners.
        string partnerFilter = partnerId > 0 ? " and t.partner_id = @partner_id" : "";
        if (productId > 0)
        {
            var byId = LastPurchasePriceBefore("ti.product_id = @id", conn, partnerFilter, partnerId, excludeTxId, date, productId, productName);
            // If no match is found by product id, items are matched by name, but only among those
            // without a product id.
            return byId ?? LastPurchasePriceBefore("(ti.product_id is null or ti.product_id = 0) and ti.product_name = @name", conn, partnerFilter, partnerId, excludeTxId, date, productId, productName);
        }
        return LastPurchasePriceBefore("ti.product_name = @name", conn, partnerFilter, partnerId, excludeTxId, date, productId, productName);
    }
}
