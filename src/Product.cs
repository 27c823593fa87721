namespace JalvaTec;

/// <summary>
/// 한 품명(Product)의 단위 체계. 항목을 물리적으로 나눠 표준단위(대)와 소단위만 보존하고
/// 중단위 열(종류·기준수량·이름)은 모델·DB에 두지 않는다(2026-05-21).
/// <para>대(BigWeight): 표준단위(PRODUCT.BaseUnit 지정 시)로 입력 — 경매장정산에서 쓰는
/// topWeight·저울 기본 단위 통일.</para>
/// <para>소(SmallWeight): 저울이 보내는 실측 단위. 숙지한 기준수량(PRODUCT.NominalQuantityInBase)으로
/// "대" 값을 구할 수 있음. 표준단위가 미지정이면 NominalQuantityInBase=0/BaseUnit="" 유지.</para>
/// </summary>
sealed record Product(long Id, string Code, string Name,
               string Origin, string Spec,
               string Unit,
               decimal DefaultPurchasePrice, decimal DefaultSalePrice,
               bool IsActive,
               string Category = "",
               string StandardName = "",
               string Grade = "",
               bool IsTaxable = false,
               decimal NominalQuantityInBase = 0m,
               string BaseUnit = "");

/// <summary>품명 입력 시 노출할 필터. 사용 불가 표시항목은 노출 대상에서 제외.</summary>
internal static class ProductEntryFilter
{
    /// <summary>
    /// Returns a new list holding only active products in source order. An empty input gives an
    /// empty list.
    /// </summary>
    public static List<Product> ForNewEntry(this IEnumerable<Product> products)
        => products.Where(p => p.IsActive).ToList();
}

/// <summary>
/// 거래처 입력/조회 시 노출할 필터. 사용 불가(IsActive=false) 표시항목은 신규 입력창에서 숨김.
/// <para>화면(ComboBox·QuickPick) 준비 전용이다(2026-05-21). 매칭·재계산 경로는 이 필터를 쓰지 않는다.</para>
/// </summary>
internal static class PartnerEntryFilter
{
    /// <summary>준비 전용: 사용 가능한 거래처. IsActive=false 거래처는 노출 대상에서 제외.</summary>
    public static List<Partner> ForNewEntry(this IEnumerable<Partner> partners)
        => partners.Where(p => p.IsActive).ToList();

    /// <summary>
    /// 준비 전용: 신규 거래 입력용 거래처 해석(2026-05-21). <paramref name="name"/>과 정확히 일치하는
    /// 사용 가능(IsActive) 거래처를 반환하고, 없거나 비활성이면 null — 거래처 미지정으로 둔다.
    /// <para>비활성 합의명을 신규 거래에 붙이지 않는 입력 편의일 뿐, 매칭 정책이 아니다 —
    /// 저장된 거래에는 합의명 텍스트가 그대로 보존되고 COALESCE 역참조 그룹으로 합쳐져 보인다.
    /// 매칭·재계산 경로는 IsActive를 보지 않으므로 과거 거래 귀속 회귀 없음.</para>
    /// </summary>
    public static Partner? FindActiveByName(this IEnumerable<Partner> partners, string name)
        => partners.Where(p => p.IsActive).FindByName(name);

    /// <summary>
    /// 거래처명으로 합의명을 해석한다(2026-05-21). 정확 일치 후보가 여럿이면 사용 가능(IsActive)한 것을
    /// 우선하고, 그래도 동률이면 먼저 정의된 것을 채택한다(<see cref="PartnerAccounts.Unique"/>) —
    /// 예전 <c>First()</c>의 원본 순서 의존을 결정적인 규칙으로 대체(ITEM-262).
    /// <para>화면 선택값 해석(거래처별 전표 대상·거래 입력/수정 창)의 단일 경로
    /// 그룹화 재설계의 합의명 해석 기반. 화면별로 복제하던 이 로직을 한 곳으로 모은다.</para>
    /// </summary>
    public static Partner? FindByName(this IEnumerable<Partner> partners, string name, bool ignoreSpaces = false)
    {
        // Only the plain space character is removed, not tabs or other whitespace. Both sides are
        // stripped the same way, so "A B" matches a partner named "AB".
        var key = ignoreSpaces ? name.Replace(" ", "") : name;
        // The match is ordinal and ignores case, with no culture rules, so "abc" and "ABC" count
        // as the same name.
        var candidates = partners
            .Where(p => (ignoreSpaces ? p.Name.Replace(" ", "") : p.Name)
                        .Equals(key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Candidates keep their source order. Any tie left among the active ones is settled by
        // PartnerAccounts.Unique.
        var active = candidates.Where(p => p.IsActive).ToList();
        // When no exact match is active, the inactive matches are still passed on, so a name on a
        // stored deal keeps resolving to its partner. FindActiveByName filters to active partners
        // first, so it never gets this fallback.
        return PartnerAccounts.Unique(active.Count > 0 ? active : candidates);
    }
}

/// <summary>
/// 선별 장부 한 행: N건의 매수/매도.
/// 여러 묶음이 한 거래(Transaction)로 엄연히 별개 요청으로 보관·분할·수정된다.
/// 대표 집계 지표만 담고 있으며 하위 매수 2건, 매도 3건도 최초 3.0.2d부터 분리 보관한다.
/// 화면 "금액"은 TotalAmount이며, Balance는 이 행까지 반영한 거래처 미수금/미지급금 잔액.
/// </summary>
sealed record LedgerRow(
    long Id,
    DateTime Date,
    TransactionKind Kind,
    string PartnerName,
    string Summary,
    decimal Quantity,
    decimal SupplyAmount,      // 공급가액(순수 상품대금)
    decimal TaxAmount,         // 부가세
    decimal TotalAmount,       // = SupplyAmount + TaxAmount
    decimal Balance,
    string Memo,
    decimal TaxableAmount = 0,   // 묶음(ITEM) 과세금액
    decimal ChargeTax = 0        // 서버 역산 비용 부가세(경매장정산 — 우리 비용이라 공급가액·외상금에
                                 // 미반영). 표시 전용이라 Balance 합산에서 제외(ITEM-026)
);
