/*
 * Builds draft POS-link rows for products, proposes groups of products that share a base name
 * under one supplier, and imports POS suppliers as supplier partners. BuildPlan skips products
 * that already have a non-blank link, takes the top PosMatch suggestion for each remaining
 * product, and sorts the rows. ImportSuppliersAsPartners reads POS suppliers, partners and the
 * existing link map from AppDb. It then links or creates one partner per POS supplier code. Each
 * new link is written to the database and to in-memory copies, so later iterations of the same run
 * see it.
 */
namespace JalvaTec;

/// <summary>
/// 포스 연결 대량 검토의 순수 로직.
/// 화면과 분리해 두어 단위 테스트가 가능하다.
/// </summary>
internal static class PosBulkLink
{
    /// <summary>연결이 필요한 상품들의 초안. 이미 연결된 상품(alreadyLinked)은 건너뛴다.</summary>
    public static List<Row> BuildPlan(IEnumerable<Product> products, IReadOnlyList<PosItem> posItems,
        IReadOnlyDictionary<long, string>? alreadyLinked = null)
        => BuildPlan(products, PosMatchIndex.Build(posItems), alreadyLinked);

    public static List<Row> BuildPlan(IEnumerable<Product> products, PosMatchIndex index,
        IReadOnlyDictionary<long, string>? alreadyLinked = null)
    {
        var rows = new List<Row>();
        foreach (var p in products)
        {
            // A link that is only whitespace counts as unlinked, so that product still gets a row.
            if (alreadyLinked != null && alreadyLinked.TryGetValue(p.Id, out var keep)
                && keep.Trim().Length > 0)
                continue;                 // 이미 연결되어 있다 — 손대지 않는다
            // Only one suggestion is requested; when there is none, the row has no suggested item
            // and a score of 0.
            var best = PosMatch.Suggest(p, index, 1).FirstOrDefault();
            rows.Add(best == null
                ? new Row(p, null, 0, "비슷한 포스 상품 없음 — 직접 선택해 주세요")
                : new Row(p, best.Item, best.Score, best.Reason));
        }
        // In descending order true sorts before false, so a 0.97 row comes before a 0.8 row, which
        // comes before a row with no suggestion. Ties are ordered by name using the current
        // culture.
        return rows.OrderByDescending(r => r.IsSure)
                   .ThenByDescending(r => r.Suggested != null)
                   .ThenBy(r => r.Product.Name, StringComparer.CurrentCulture)
                   .ToList();
    }

    /// <summary>
    /// 같은 기본 이름을 가진 상품이 둘 이상인 묶음 제안(같은 공급사만). 상품 이름이 모두
    /// 기본 이름과 같으면 제외한다.
    /// </summary>
    public static List<(string Base, string SupplierName, int Count)> GroupOffers(
        IEnumerable<(Product Product, string SupplierName)> applied)
        => applied.Select(x => (Base: PosMatch.BaseName(x.Product.Name), x.SupplierName, x.Product))
                  .Where(x => x.Base.Length > 0)
                  .GroupBy(x => x.Base, StringComparer.OrdinalIgnoreCase)
                  .Where(g => g.Count() >= 2
                              && g.Select(x => x.SupplierName).Distinct().Count() == 1   // 같은 공급사로 제한
                              && g.Any(x => !x.Product.Name.Trim().Equals(x.Base, StringComparison.Ordinal)))
                  .Select(g => (Base: g.Key, g.First().SupplierName, Count: g.Count()))
                  .OrderByDescending(x => x.Count)
                  .ToList();

    /// <summary>포스 공급사를 거래처(공급사)로 가져오는 진행 보고용 — 마지막 호출의 "선택 필요" 수.</summary>
    internal static int SupplierImportNeedsChoice { get; private set; }

    /// <summary>포스 공급사를 거래처(공급사)에 연결하거나 새로 만든다. 같은 이름/사업자가 여럿이면 건너뛰고 보고한다.</summary>
    public static (int New, int Linked, int AlreadyLinked) ImportSuppliersAsPartners(AppDb db)
    {
        // Reset here so the count reflects only this call.
        SupplierImportNeedsChoice = 0;
        var posSuppliers = db.GetPosSuppliers();
        var suppliers = db.GetPartners(PartnerKind.Supplier, "").ToList();
        var map = db.GetPosPartnerMap();
        // Holds POS supplier codes that are already mapped, so a code seen again is counted as
        // AlreadyLinked.
        var taken = map.Values.ToHashSet();
        int linked = 0, newly = 0, already = 0;
        foreach (var sup in posSuppliers)
        {
            if (sup.Name.Trim().Length == 0) continue;
            if (taken.Contains(sup.SupCode)) { already++; continue; }
            // Business-number matching is tried only when exactly 10 digits remain after cleaning.
            var supBiz = tap(sup.BizNo);
            var bizHits = supBiz.Length == 10
                ? suppliers.Where(p => p.IsActive && tap(p.BusinessNumber) == supBiz).ToList()
                : new List<Partner>();
            // Names are compared trimmed and case-insensitively. A name hit is rejected only when
            // both sides have a business number and the numbers differ.
            var nameHits = suppliers.Where(p => p.IsActive && p.Name.Trim().Equals(sup.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                                             && (supBiz.Length == 0 || tap(p.BusinessNumber).Length == 0
                                                 || tap(p.BusinessNumber) == supBiz)).ToList();
            // A unique name hit takes priority over a unique business-number hit.
            var pick = PartnerAccounts.Unique(nameHits) ?? PartnerAccounts.Unique(bizHits);
            // Example: with 0 name hits and 2 business-number hits, the supplier is skipped and
            // counted instead of being linked to either partner.
            if (nameHits.Count > 1 || (bizHits.Count > 1 && nameHits.Count != 1))
            { SupplierImportNeedsChoice++; continue; }                    // 같은 이름/사업자에 여럿 — 한 곳으로 몰지 않는다
            long pid;
            if (pick == null)
            {
                pid = db.SavePartner(new Partner(0, PartnerKind.Supplier, sup.Name.Trim(), sup.BizNo, "", "", "", "포스 공급사 가져오기", true));
                // Adding the new partner to the local list lets a later POS supplier with the same
                // name or number match it rather than create another partner.
                suppliers.Add(new Partner(pid, PartnerKind.Supplier, sup.Name.Trim(), sup.BizNo, "", "", "", "", true));
                newly++;
            }
            else if (map.ContainsKey(pick.Id)) { SupplierImportNeedsChoice++; continue; }  // 다른 공급사 코드에 이미 연결됨
            else
            {
                pid = pick.Id;
                linked++;
            }
            // Updating map and taken keeps this partner from being linked to a second code, and
            // keeps this code from being handled twice.
            db.SavePosPartnerMap(pid, sup.SupCode, "master_import");
            map[pid] = sup.SupCode;
            taken.Add(sup.SupCode);
        }
        return (newly, linked, already);
    }
    /// <summary>
    /// A null input yields an empty string. Each character passes through UiHelpers.ToAsciiDigit,
    /// and only ASCII digits are kept.
    /// </summary>
    internal static string tap(string s)
    {
        var a = (s ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray();
        return new string(a);
    }

    /// <summary>상품 하나에 대한 연결 초안.</summary>
    internal sealed record Row(Product Product, PosItem? Suggested, double Score, string Reason)
    {
        /// <summary>
        /// A row is sure only when it has a suggestion with a score of at least 0.95; such rows
        /// sort first in BuildPlan.
        /// </summary>
        public bool IsSure => Suggested != null && Score >= 0.95;
    }
}
