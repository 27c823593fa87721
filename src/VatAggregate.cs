/*
 * Rolls tax-invoice records into one row per business, for one direction and one document kind, so
 * every screen shows the same totals. Build filters with Includes and IsTaxInvoice and groups by
 * the digits-only business number, falling back to the partner name. It sums the amounts, fills
 * the two extra columns differently for sales and purchases, picks a display name, and sorts by
 * business number. Number formatting and half-year and quarter date ranges are here too.
 */
namespace JalvaTec;

/// <summary>부가세 사업자별 합계의 한 행.</summary>
internal sealed record VatAggRow(
    string BizNo, string Name, int Count,
    decimal Supply, decimal Tax, decimal Total, decimal Extra1, decimal Extra2);

/// <summary>
/// 부가세 사업자별 합계 계산의 공용 로직.
/// 같은 장부의 수치가 화면마다 갈리지 않도록 집계를 한곳에 둔다.
/// </summary>
internal static class VatAggregate
{
    /// <summary>숫자만 남겨 장부 키로 쓴다(하이픈 차이로 같은 사업장이 둘로 갈라지지 않게).</summary>
    public static string NormalizeBizNo(string bizNo) => new(bizNo.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    /// <summary>숫자 10자리면 XXX-XX-XXXXX 형식으로, 아니면 받은 그대로 낸다.</summary>
    public static string FormatBizNo(string bizNo)
    {
        var d = NormalizeBizNo(bizNo);
        // Any other digit count, such as 11, returns the caller's original string untouched, not
        // the stripped digits.
        return d.Length == 10 ? $"{d[..3]}-{d[3..5]}-{d[5..]}" : bizNo;
    }

    /// <summary>집계 대상인가: 상태가 작성이나 취소인 것은 뺀다.</summary>
    internal static bool Includes(TaxInvoiceRecord invoice) => invoice.Status is not "작성" and not "취소";

    /// <summary>
    /// 사업자별 합계를 과목(isTaxInvoice=true면 세금계산서, false면 계산서)·구분(매출/매입)으로 모은다.
    /// 사업자번호가 없으면 거래처명으로 묶는다.
    /// Extra1/Extra2는 매출이면 카드 과세분 합계(공급가액+세액)와 카드 세액 0원분 공급가액,
    /// 매입이면 고정자산의 공급가액과 세액이다.
    /// </summary>
    public static List<VatAggRow> Build(IEnumerable<TaxInvoiceRecord> invoices, string direction, bool isTaxInvoice,
        Func<TaxInvoiceRecord, string>? nameOf = null)
    {
        return invoices
            .Where(x => x.Direction == direction && Includes(x) && IsTaxInvoice(x) == isTaxInvoice)
            .GroupBy(x => { var n = NormalizeBizNo(x.BusinessNumber); return n.Length > 0 ? n : "명:" + x.PartnerName.Trim(); })
            .Select(g =>
            {
                // Name-keyed groups get an empty BizNo, so under ordinal ordering they sort ahead
                // of every numbered row.
                var bn = NormalizeBizNo(g.First().BusinessNumber);
                decimal fixedSupply, fixedTax;
                if (direction == "매출")
                {
                    // For sales, Extra1 is supply plus tax of card rows with nonzero tax, and
                    // Extra2 is the supply of card rows with zero tax.
                    fixedSupply = g.Where(x => x.IsCard && x.TaxAmount != 0).Sum(x => x.SupplyAmount + x.TaxAmount);
                    fixedTax = g.Where(x => x.IsCard && x.TaxAmount == 0).Sum(x => x.SupplyAmount);
                }
                else
                {
                    fixedSupply = g.Where(x => x.IsFixedAsset).Sum(x => x.SupplyAmount);
                    fixedTax = g.Where(x => x.IsFixedAsset).Sum(x => x.TaxAmount);
                }
                // nameOf가 주어지면 거래처명과 다른 이름을 처음 돌려준 것을 쓰고, 없으면 첫 행의 이름을 쓴다.
                string name;
                if (nameOf != null)
                {
                    // When every nameOf result equals the partner name, FirstOrDefault returns the
                    // default tuple, whose Named is null. The ?? then falls back to nameOf on the
                    // first row.
                    name = g.Select(x => (Named: nameOf(x), Generic: x.PartnerName))
                            .FirstOrDefault(n => n.Named != n.Generic).Named
                           ?? nameOf(g.First());
                }
                else
                {
                    name = g.First().PartnerName;
                }
                return new VatAggRow(BizNo: bn, Name: name, Count: g.Count(),
                    Supply: g.Sum(x => x.SupplyAmount), Tax: g.Sum(x => x.TaxAmount),
                    Total: g.Sum(x => x.SupplyAmount + x.TaxAmount),
                    Extra1: fixedSupply, Extra2: fixedTax);
            })
            .OrderBy(r => r.BizNo, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// 세율이 영세면 세금계산서, 면세면 계산서, 그 밖에는 세액이 0이 아니면 세금계산서.
    /// </summary>
    public static bool IsTaxInvoice(TaxInvoiceRecord x) => x.TaxType switch
    {
        "영세" => true,
        "면세" => false,
        _ => x.TaxAmount != 0,
    };

    /// <summary>반기 기간. half=1이 상반기(1~6월), 그 밖은 하반기(7~12월).</summary>
    public static (DateTime Start, DateTime End) HalfPeriod(int year, int half)
        => half == 1 ? (new DateTime(year, 1, 1), new DateTime(year, 6, 30))
            : (new DateTime(year, 7, 1), new DateTime(year, 12, 31));

    /// <summary>분기 기간(1~4분기).</summary>
    public static (DateTime Start, DateTime End) QuarterPeriod(int year, int quarter)
    {
        // For example, quarter 3 starts July 1, and adding three months minus one day gives
        // September 30. A quarter outside 1–4 yields an invalid month, and the DateTime
        // constructor throws.
        var start = new DateTime(year, (quarter - 1) * 3 + 1, 1);
        return (start, start.AddMonths(3).AddDays(-1));
    }
}
