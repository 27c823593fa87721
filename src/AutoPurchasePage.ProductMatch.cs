using System.Drawing.Printing;
using System.Text.Json;

namespace JalvaTec;

sealed partial class AutoPurchasePage : UserControl, IPageActivated
{

    internal RawReceiptTextGuard.Verdict? LastRawReceiptVerdictForTest; // 마지막에 연 확인창의 판정

    // 명세서에 적힌 이름으로 등록된 상품을 찾는다. 이름만으로는 모호할 수 있어 규격·단위도 함께 본다.
    static (Product? product, string by, double score) MatchProductEx(IEnumerable<Product> source, string name, string spec, string unit, long preferredId = 0)
    {
        // The list is materialised because the source is enumerated several times below.
        var all = source.ToList();
        name = name.Trim(); spec = spec.Trim(); unit = unit.Trim();
        // 이름만으로 이미 등록된 후보
        var byName = all.Where(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // 미리 골라 둔 품목은, 같은 이름의 다른 품목이 없거나 모두 신규 코드(009xxx)일 때 규격·단위가 맞으면 그대로 쓴다.
        if (preferredId > 0)
        {
            var preferred = all.FirstOrDefault(x => x.Id == preferredId);
            // The preferred product wins only if no other product claims this exact name.
            // Same-named products are ignored when they are all in the new category with a 009
            // code. A stated spec and unit must still equal the preferred product's.
            if (preferred is { } && (byName.Count == 0 || byName.Any(x => x.Id == preferredId)
                || byName.All(x => (x.Category is "신규" or "신규품목") && x.Code.StartsWith("009", StringComparison.Ordinal)))
                && (spec.Length == 0 || preferred.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase))
                && (unit.Length == 0 || preferred.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase)))
                return (preferred, "alias", 1.0);
        }
        // 명세에 규격·단위가 적혀 있으면 그것까지 맞는 품목을 찾는다.
        if (spec.Length > 0 || unit.Length > 0)
        {
            // Take(2) is enough to tell "exactly one" from "several".
            var strict = byName.Where(x => (spec.Length == 0 || x.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase))
                && (unit.Length == 0 || x.Unit.Equals(unit, StringComparison.OrdinalIgnoreCase))).Take(2).ToList();
            if (strict.Count == 1) return (strict[0], "exact", 1.0);
            // No product matched both name and spec or unit, but the name is unique. If the spec
            // is not a measurement, trust the name as long as the registered product has some spec
            // and its unit does not contradict the row.
            if (strict.Count == 0 && byName.Count == 1 && spec.Length > 0 && !LooksLikeMeasure(spec))
            {
                if (byName[0].Spec.Trim().Length > 0
                    && (unit.Length == 0 || byName[0].Unit.Equals(unit, StringComparison.OrdinalIgnoreCase))) return (byName[0], "exact", 1.0);
            }
            // The name exists but nothing fits the stated spec or unit, so return no match. Fuzzy
            // matching is not tried here, because it could pick a different product.
            if (byName.Count > 0) return (null, "", 0); // 추측으로 저장하지 않고 걸어 둔다
        }
        if (byName.Count == 1) return (byName[0], "exact", 1.0);
        // Two or more products share the exact name and nothing narrowed them down, so leave the
        // row unmatched.
        if (byName.Count > 1) return (null, "", 0);
        // 이름이 완전히 같은 품목은 없더라도, 유사한 품목이 뚜렷이 하나면 연결한다(표시는 '퍼지'로 구분).
        double fr(Product x) => GeminiScanService.NameSimilarity(name, x.Name);
        // Fuzzy matching skips products whose size conflicts with the row. It keeps only scores of
        // 0.75 or more and looks at the best two. A single candidate is used. With two, the top
        // one is used only if it leads by 0.05 or more. For example, 0.85 vs 0.79 links to the
        // first, but 0.82 vs 0.78 links to nothing.
        var fuzzy = all.Where(x => !ProductSize.Conflicts(name, spec, x)).Select(x => (p: x, s: fr(x))).Where(x => x.s >= 0.75).OrderByDescending(x => x.s).Take(2).ToList();
        return fuzzy.Count == 1 || (fuzzy.Count == 2 && fuzzy[0].s - fuzzy[1].s >= 0.05)
            ? (fuzzy[0].p, "fuzzy", fuzzy[0].s) : (null, "", 0);
    }

    /// <summary>
    /// Returns 0 when no product matched.
    /// </summary>
    internal static long MatchProductIdForTest(IEnumerable<Product> products, string name, string spec, string unit, long preferredId = 0)
        => MatchProduct(products, name, spec, unit, preferredId)?.Id ?? 0;

    internal static bool IsAmbiguousProductMatchForTest(IEnumerable<Product> products, string name, string spec, string unit)
        => IsAmbiguousProductMatch(products, name, spec, unit);

    /// <summary>시험 전용 — 자동완성기의 IME 준비 여부.</summary>
    internal bool NameImeReadyForTest => _autoComplete?.NameImeReadyForTest ?? false;

    internal GridBarcodeScan? Scan { get; private set; }

    void PickPartner()
    {
        using var dlg = new PartnerSearchDialog(_db, PartnerKind.Supplier, null, "", null);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected is null) return;
        // 그 창에서 새 매입처를 만들었을 수 있으니 목록을 새로 읽는다
        _supplierCache = _db.GetPartners(PartnerKind.Supplier, "");
        SelectSupplier(dlg.Selected);
    }

    // 이름의 일부를 써서 매입처 후보를 추려 보여 준다. 못 찾은 경우엔 그 까닭을 알려 준다.
    void SearchSupplier(bool focusFirst = false)
    {
        var keyword = _partnerSearch.Text.Trim();
        if (keyword.Length == 0) { ShowSupplierMatches(new List<Partner>(), null); return; }
        var hits = FindSuppliers(keyword);
        if (hits.Count == 0)
        {
            // The database is asked again only on a miss, so typing over cached hits costs no
            // query.
            _supplierCache = _db.GetPartners(PartnerKind.Supplier, "");   // 캐시 밖에서 바뀌었을 수 있으니 한 번 물어본다
            hits = FindSuppliers(keyword);
        }
        ShowSupplierMatches(hits, hits.Count == 0 ? ExplainSupplierMiss(keyword) : null, focusFirst);
    }

    /// <summary>찾은 매입처가 없을 때 그 까닭을 풀어 준다.</summary>
    internal string ExplainSupplierMiss(string keyword)
    {
        // When SearchSupplier calls this, the cache has just been reread. A deactivated supplier
        // is reported before a store-only match.
        if (_supplierCache.Any(x => !x.IsActive && x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            return $"'{keyword}' 매입처는 사용 중지 상태입니다 — [3.매입처 관리]에서 다시 켤 수 있습니다";
        if (_db.GetPartners(PartnerKind.Store, "").Any(x => x.IsActive && x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            return $"'{keyword}' 은(는) 매출처로만 등록돼 있습니다 — 매입처로도 쓰려면 [＋ 신규 매입처]로 만들어 주세요";
        return $"'{keyword}' 로 찾은 매입처가 없습니다 — [＋ 신규 매입처]로 만들어 주세요";
    }

    internal void PasteClipboardNow() => PasteFromClipboard();
}
