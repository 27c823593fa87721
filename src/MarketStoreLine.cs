namespace JalvaTec;

/// <summary>일보의 '재고 현황' 표에 올라간 한 줄.</summary>
internal sealed record MarketStoreLine(
    string Name, string StandardName, string Category,
    decimal PurchaseQty, decimal PurchaseAmount,
    decimal SaleQty, decimal SaleAmount);
