namespace JalvaTec;

// 위수탁 상세 데이터 한 줄
internal sealed record CommissionDetailRow(
    DateTime Date,
    string SupplierName,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Amount,
    decimal CommissionRate,
    decimal CommissionAmount,
    // 판매 품목이 여러 거래처 것을 섞은 묶음일 때 그 품목의 실제 매입처.
    string VendorName = "");
