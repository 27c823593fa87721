namespace JalvaTec;

/// <summary>세금계산서 거래처 한 명(공급자/공급받는자) 사업자 정보.</summary>
internal sealed record TaxInvoiceParty(string BizNo, string Name, string Rep, string Address, string BizType, string BizItem);
