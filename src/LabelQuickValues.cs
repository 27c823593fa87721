namespace JalvaTec;

// The values a 라벨 QUICK label is composed from. A record, so value-equality comes with it.
// 라벨 QUICK 라벨을 구성하는 값 객체. record라 값 비교가 따라온다.
//
//  Product        the selected item.
//  Barcode        the barcode string to encode.
//  Made           the item's 만든날짜.
//  Inputs         free-form strings keyed by 입력명.
//  Company        the 회사정보 snapshot (name, address, phone).
//  Discounted     the manual 할인가 (null = none).
//  Trace          the 생산이력 text; empty by default.
//  Info           additional name → value details; null = none.
//  To             the recipient of the item; null = none.
internal sealed record LabelQuickValues(
    Product Product,
    string Barcode,
    DateTime Made,
    IReadOnlyDictionary<string, string> Inputs,
    LabelQuickCompany Company,
    decimal? Discounted = null,
    string Trace = "",
    IReadOnlyDictionary<string, string>? Info = null,
    Partner? To = null);
