using System.Globalization;

namespace JalvaTec;

/// <summary>재고주문판이 숫자를 가져오는 곳 — 주문은 라벨출력기 주문 또는 장부 주문장(label.board.order_source),
/// 재고는 적어 둔 값이 없으면 장부 재고.</summary>
internal static class BoardSources
{
    public const string OrderSourceKey = "label.board.order_source";

    /// <summary>"ledger"(매출 입력으로 생기는 주문장) 또는 "label"(라벨출력기 주문 입력, 기본).</summary>
    public static string OrderSource(AppDb db) => db.GetSetting(OrderSourceKey, "") == "ledger" ? "ledger" : "label";

    /// <summary>그날 납품할 장부 주문장 줄을 라벨 주문 모양으로 — 업체 이름 × 품명(원산지), 수량은 반올림.</summary>
    public static List<LabelOrder> LedgerOrders(AppDb db, string date)
    {
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            return new List<LabelOrder>();
        return db.GetDeliveryOrders(day, day)
            .Select(o => new LabelOrder(o.Id, date, o.StoreName.Trim(),
                LabelOrderParser.FullName(o.ProductName.Trim(), (o.Origin ?? "").Trim()),
                (int)Math.Round(o.Quantity, MidpointRounding.AwayFromZero), "", "ledger"))
            .Where(o => o.Qty > 0)
            .ToList();
    }

    /// <summary>장부 상품에 딸린 라벨 품목의 장부 재고(상품 id → 현재고).</summary>
    public static Dictionary<long, decimal> LedgerStock(AppDb db) =>
        db.GetOnHandByProducts(db.GetLabelItems(false).Where(i => i.ProductId > 0).Select(i => i.ProductId).Distinct());

    public static string StockText(decimal onHand) => onHand.ToString("#,0.##", CultureInfo.InvariantCulture);
}
