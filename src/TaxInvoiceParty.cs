namespace JalvaTec;

/// <summary>공급자/공급받는자 정보: 등록번호·상호(성명)·대표자·소재지(사업장 주소)·업태·종목.</summary>
internal sealed record TaxInvoiceParty(
    string BizNo, string Name, string Rep, string Address, string BizType, string BizItem);
