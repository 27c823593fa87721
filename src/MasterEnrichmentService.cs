/*
 * Matches one voucher line (name, origin, spec, unit, grade) against the caller's product list and
 * either picks an existing product, fills its blank fields, asks the user to pick a size, or
 * inserts a new variant or product group. Resolve is the main path: it tries the hinted product,
 * then SizeChoices, then the most compatible same-name product via Compat and EnrichIfNeeded, and
 * finally creates a variant whose code comes from AllocateVariantCode. ResolveFromRenamedBase and
 * SplitToSeparateGroup build new variants or groups from an existing product using
 * AllocateRepresentativeCode and BuildIndependentGroupName. The `all` list is shared state: after
 * each save through AppDb, the matching entry is replaced or the new product appended, so later
 * calls and code allocation see the saved data.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>전표 입력 시 마스터 보강과 품목 변형 생성.</summary>
internal static class MasterEnrichmentService
{
    /// <summary>전표의 품목명 외 필드가 모두 비어 있을 때 선택할 ‘사이즈’ 후보(원본 소품목, 겹치는 규격이 2개 이상일 때만).</summary>
    public static IReadOnlyList<Product> SizeChoices(
        List<Product> all, string name, string origin, string spec, string unit, string grade, long hintProductId)
    {
        // Blank treats "0", "0.0", "0kg" and "0g" as empty, so a spec of "0" still leads on to the
        // size question. Origin and unit are not checked here.
        if (!Blank(spec) || !Blank(grade))
        {
            return Array.Empty<Product>();
        }

        name = name.Trim();
        // Spec and grade are passed as empty strings, so only origin and unit can rule a same-name
        // product out; any spec passes.
        var candidates = all.Where(p => p.IsActive
            && p.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)
            && Compat(p, origin.Trim(), "", unit.Trim(), "").Ok).ToList();
        if (hintProductId > 0 && candidates.Any(p => p.Id == hintProductId))
        {
            // 화살표로 이미 고른 제품이 후보에 있으면 다시 묻지 않는다.
            return Array.Empty<Product>();
        }

        // Specs are compared trimmed and ignoring case. For example, specs "1kg", "1KG" and "2kg"
        // count as 2, so every candidate is returned, including any with a blank spec. With fewer
        // than two distinct specs, an empty list is returned.
        var distinctSpecs = candidates.Select(p => p.Spec.Trim()).Where(s => !Blank(s))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        return distinctSpecs < 2 ? new List<Product>() : candidates;
    }

    /// <summary>
    /// A null Product with a non-empty Choices list means the caller must ask for a pick.
    /// CreatedVariant is true only when a new product row was inserted.
    /// </summary>
    internal sealed record Result(Product? Product, bool CreatedVariant)
    {
        public IReadOnlyList<Product> Choices { get; init; } = Array.Empty<Product>();
        public bool Ambiguous => Choices.Count > 0;
    }

    /// <summary>전표 한 줄에서 품목마스터에 없는 규격을 만났을 때 호출한다.</summary>
    public static Result Resolve(AppDb db, List<Product> all,
        string name, string origin, string spec, string unit, string grade, long hintProductId)
    {
        // Inputs are trimmed once here, so every comparison and the product created in step 3 use
        // trimmed values.
        name = name.Trim();
        origin = origin.Trim();
        spec = spec.Trim();
        unit = unit.Trim();
        grade = grade.Trim();

        // Unlike SizeChoices, this list is filtered only by active state and name. Compatibility
        // is checked separately in each step.
        var candidates = all.Where(p => p.IsActive
            && p.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();

        // 1. 화살표로 고른 품목(같은 이름이 둘 이상일 수 있음)
        if (hintProductId > 0)
        {
            // If the hinted product is found but contradicts the line, control falls through to
            // the later steps instead of failing.
            var hinted = candidates.FirstOrDefault(p => p.Id == hintProductId);
            if (hinted is not null)
            {
                var ok = Compat(hinted, origin, spec, unit, grade);
                if (ok.Ok)
                {
                    return new Result(EnrichIfNeeded(db, all, hinted, ok.Fills), false);
                }
            }
            else
            {
                // 화살표로 고른 품목이 비활성이어도 이름과 내용이 맞으면 그대로 선택한다.
                var restored = all.FirstOrDefault(p => p.Id == hintProductId);
                // An inactive hinted product is returned as stored: it is not saved, reactivated
                // or enriched with blank fields.
                if (restored is not null
                    && !restored.IsActive
                    && restored.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)
                    && Compat(restored, origin, spec, unit, grade).Ok)
                {
                    return new Result(restored, false);
                }
            }
        }

        // 1-b. 명칭 외 입력 0개(사이즈 칸만): 겹치는 규격이 2개 이상인 원본 소품목은 화살표 선택을 기다린다.
        var sizeChoices = SizeChoices(all, name, origin, spec, unit, grade, hintProductId);
        if (sizeChoices.Count > 0)
        {
            return new Result(null, false) { Choices = sizeChoices };
        }

        // 2. 타이핑으로 이름만 같은 기존 품목. 겹치는 필드가 가장 많고, 서로 모순되지 않는 품목.
        Product? best = null;
        // The loop keeps the compatible candidate that needs the fewest fills, i.e. the one
        // already agreeing on the most supplied fields. Ties keep the earlier item in list order.
        // Example: with input origin "KR" and spec "1kg", a product with origin "KR" and an empty
        // spec needs one fill, while one with both values set needs zero, so the second wins.
        var bestFills = new Dictionary<string, string>();
        var bestOverlap = int.MaxValue;
        foreach (var item in candidates)
        {
            var result = Compat(item, origin, spec, unit, grade);
            if (!result.Ok)
            {
                continue;
            }

            if (result.Fills.Count < bestOverlap)
            {
                best = item;
                bestFills = result.Fills;
                bestOverlap = result.Fills.Count;
                if (bestOverlap == 0)
                {
                    // Zero fills cannot be beaten, so the search stops early.
                    break;
                }
            }
        }

        if (best is not null)
        {
            return new Result(EnrichIfNeeded(db, all, best, bestFills), false);
        }

        // 3. 전혀 다른 이 품목만의 규격 → 같은 이름의 변형 생성. 같은 이름의 원본도 없으면 새 품목군.
        var root = hintProductId > 0 ? candidates.FirstOrDefault(s => s.Id == hintProductId) : null;
        // The group parent is the hinted product, then the first candidate with a group name, then
        // any candidate. It is null when no active product has this name.
        var groupParent = root
            ?? candidates.FirstOrDefault(s => s.StandardName.Trim().Length > 0) ?? candidates.FirstOrDefault();
        var parentCode = groupParent?.Code.Trim()
            ?? candidates.Select(s => s.Code.Trim()).FirstOrDefault(c => c.Length > 0);
        // The group name is taken from root or the group parent when non-blank; otherwise the
        // typed name starts a new group.
        var stdName = root is null
            ? (groupParent?.StandardName.Trim() is { Length: > 0 } sn ? sn : name)
            : (root.StandardName.Trim().Length > 0 ? root.StandardName.Trim() : name);
        // 부모에 품목그룹이나 환산기준량이 없으면 변형을 만들기 전에 먼저 채워 저장한다.
        if (groupParent is not null)
        {
            var stamped = groupParent;
            if (stamped.StandardName.Trim().Length == 0)
            {
                stamped = stamped with { StandardName = stdName };
            }
            // A missing nominal quantity is derived from the parent's own spec and unit, when they
            // parse.
            if (stamped.NominalQuantityInBase <= 0
                && PackageMeasure.TryParse(stamped.Spec, stamped.Unit, out var oldMeasure))
            {
                stamped = stamped with
                {
                    NominalQuantityInBase = oldMeasure.Quantity,
                    BaseUnit = oldMeasure.BaseUnit
                };
            }
            // Record value equality means the parent is saved only when a field actually changed.
            if (stamped != groupParent)
            {
                db.SaveProduct(stamped, "전표 입력(품목그룹 환산 승계)", "");
                var idx = all.FindIndex(p => p.Id == groupParent.Id);
                if (idx >= 0)
                {
                    all[idx] = stamped;
                }
                groupParent = stamped;
            }
        }

        var category = groupParent?.Category;
        if (string.IsNullOrEmpty(category))
        {
            // If the parent has no category, the first non-blank candidate category is used. With
            // no same-name product at all, the category falls back to "신규".
            category = candidates.Select(s => s.Category)
                .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))
                ?? (candidates.Count == 0 ? "신규" : "");
        }

        var taxSource = groupParent ?? candidates.FirstOrDefault();
        // The taxable flag is inherited from the parent or the first candidate, and defaults to
        // false when none exists.
        var tax = taxSource?.IsTaxable ?? false;
        // 같은 이름이 있으면 그 부모 옆에 같은 대/중 분류로 넣어 제품 형태가 섞이지 않게 한다.
        var productCode = AllocateVariantCode(parentCode, candidates, all) ?? "";
        // When spec and unit do not parse, the new product gets a zero quantity and an empty base
        // unit.
        PackageMeasure? measure = PackageMeasure.TryParse(spec, unit, out var parsed) ? parsed : null;
        var created = new Product(0, productCode, name, origin, spec, unit.Length > 0 ? unit : "개", 0, 0, true,
            category, stdName, grade, tax,
            measure?.Quantity ?? 0m, measure?.BaseUnit ?? "");
        // SaveProduct returns the new id, which is copied into the record before it is appended,
        // so the list holds the stored id.
        var id = db.SaveProduct(created);
        created = created with { Id = id };
        all.Add(created);
        return new Result(created, true);
    }

    /// <summary>사용자가 제품명을 바꿨음을 저장까지 마친 뒤, 방금 고른 기존 제품에서 새 제품명의 변형
    /// 또는 새 품목그룹을 만든다. 이름이 원래부터 맞는 제품에는 호출하지 않는다.</summary>
    public static Result ResolveFromRenamedBase(AppDb db, List<Product> all, Product baseProduct,
        string name, string origin, string spec, string unit, string grade, bool separateGroup)
    {
        name = name.Trim();
        origin = origin.Trim();
        spec = spec.Trim();
        unit = unit.Trim();
        grade = grade.Trim();

        // 기존 자료에 이미 같은 제품명이 있으면 그것을 먼저 선택하고, 새 이형은 만들지 않는다.
        if (all.Any(p => p.IsActive && p.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            // When the new name already exists on an active product, the decision is handed to
            // Resolve without a hint, and baseProduct is no longer used.
            return Resolve(db, all, name, origin, spec, unit, grade, 0);
        }

        // A blank category, or "신규품목", is normalised to "신규".
        var category = baseProduct.Category.Trim();
        if (string.IsNullOrEmpty(category)
            || category == "신규" || category == "신규품목")
        {
            category = "신규";
        }

        var tax = baseProduct.IsTaxable;
        PackageMeasure? measure = PackageMeasure.TryParse(spec, unit, out var parsed) ? parsed : null;
        string stdName;
        string productCode;
        string reason;

        if (separateGroup)
        {
            stdName = name;
            // The new group gets a representative code allocated from the category and base code,
            // or an empty code when none can be allocated.
            productCode = AllocateRepresentativeCode(category, baseProduct.Code, all) ?? "";
            reason = "전표 입력(별도 품목그룹 신규 생성)";
        }
        else
        {
            var oldStd = baseProduct.StandardName.Trim().Length > 0
                ? baseProduct.StandardName.Trim() : baseProduct.Name.Trim();
            // The list entry with the same id is preferred over the passed object, so changes
            // already written back to the list are kept when stamping.
            var latestBase = all.FirstOrDefault(p => p.Id == baseProduct.Id) ?? baseProduct;
            var stampedBase = latestBase;
            // 기존 부모에 품목그룹이 없으면 제품명 변경 전에 먼저 고정해, 변경 이력 조회가
            // 변경 후 이름으로 같은 이형을 찾지 않게 한다.
            if (stampedBase.StandardName.Trim().Length == 0)
            {
                stampedBase = stampedBase with { StandardName = oldStd };
            }
            if (stampedBase.NominalQuantityInBase <= 0
                && PackageMeasure.TryParse(stampedBase.Spec, stampedBase.Unit, out var oldMeasure))
            {
                stampedBase = stampedBase with
                {
                    NominalQuantityInBase = oldMeasure.Quantity,
                    BaseUnit = oldMeasure.BaseUnit
                };
            }
            if (stampedBase != latestBase)
            {
                db.SaveProduct(stampedBase, "전표 입력(품목그룹 환산 승계)", "");
                var idx = all.FindIndex(p => p.Id == latestBase.Id);
                if (idx >= 0)
                {
                    all[idx] = stampedBase;
                }
            }

            stdName = oldStd;
            // Siblings are every product in the old group, inactive ones included. The new code
            // continues from the base product's code.
            var sameStd = all.Where(p => p.StandardName.Trim()
                .Equals(stdName, StringComparison.OrdinalIgnoreCase)).ToList();
            productCode = AllocateVariantCode(stampedBase.Code.Trim(), sameStd, all) ?? "";
            reason = "전표 입력(품목그룹 파생 생성)";
        }

        var created = new Product(0, productCode, name, origin, spec, unit.Length > 0 ? unit : "개", 0, 0, true,
            category, stdName, grade, tax,
            measure?.Quantity ?? 0m, measure?.BaseUnit ?? "");
        var id = db.SaveProduct(created, reason, baseProduct.Name);
        // The stored row is reloaded so the list receives what AppDb saved. The local copy with
        // the new id is used only if the reload returns null.
        var saved = db.GetProduct(id) ?? (created with { Id = id });
        all.Add(saved);
        return new Result(saved, true);
    }

    /// <summary>현재 전표 행을 품목 옵션의 기존값과 무관하게 쓰는 별도 품목군으로 만든다.</summary>
    public static Product SplitToSeparateGroup(AppDb db, List<Product> all, Product product)
    {
        var oldGroup = product.StandardName.Trim();
        var newGroup = BuildIndependentGroupName(product, all);
        var category = product.Category.Trim();
        // Unlike ResolveFromRenamedBase, placeholder categories become empty. As a result,
        // AllocateRepresentativeCode returns null unless the current code is six digits.
        if (string.IsNullOrEmpty(category) || category is "신규" or "신규품목")
        {
            category = "";
        }

        // 공식 루트 코드가 아니면 새 대표코드를 받는다.
        var code = product.Code.Trim();
        // Codes that ProductGroupHierarchy accepts as root codes are kept. Others are replaced
        // only when a representative code can be allocated.
        if (!ProductGroupHierarchy.IsOfficialRootCode(code))
        {
            var allocated = AllocateRepresentativeCode(category, code, all);
            if (!string.IsNullOrEmpty(allocated))
            {
                code = allocated;
            }
        }

        var changed = product with { StandardName = newGroup, Code = code };
        db.SaveProduct(changed, "별도 품목그룹 분리", oldGroup);
        var authoritative = db.GetProduct(product.Id) ?? changed;
        var index = all.FindIndex(p => p.Id == product.Id);
        if (index >= 0)
        {
            all[index] = authoritative;
        }
        return authoritative;
    }

    /// <summary>
    /// The product's name becomes the group name if no other active product uses it. Otherwise a
    /// suffix is added: the first non-blank of spec, unit or origin, else "별도". Example: "Apple"
    /// with spec "5kg" gives "Apple(5kg)". If that is taken, it becomes "Apple(5kg·2)", then
    /// "Apple(5kg·3)". The serial loop also counts inactive products.
    /// </summary>
    internal static string BuildIndependentGroupName(Product product, IReadOnlyList<Product> all)
    {
        var baseName = product.Name.Trim();
        if (baseName.Length == 0)
        {
            // An empty name keeps the current group name unchanged.
            return product.StandardName.Trim();
        }

        var occupied = all.Any(p => p.Id != product.Id && p.IsActive
            && p.StandardName.Trim().Equals(baseName, StringComparison.OrdinalIgnoreCase));
        if (!occupied)
        {
            return baseName;
        }

        var suffix = product.Spec.Trim().Length > 0 ? product.Spec.Trim()
            : product.Unit.Trim().Length > 0 ? product.Unit.Trim()
            : product.Origin.Trim().Length > 0 ? product.Origin.Trim()
            : "별도";
        var candidate = baseName + "(" + suffix + ")";
        var serial = 2;
        while (all.Any(p => p.Id != product.Id
            && p.StandardName.Trim().Equals(candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = baseName + "(" + suffix + "·" + serial + ")";
            serial++;
        }
        return candidate;
    }

    internal static string? AllocateRepresentativeCode(string category, string baseCode, List<Product> all)
    {
        // 공식 품목그룹 코드(숫자 6자리)만 중립 베이스 코드로 인정한다.
        static bool IsSixDigit(string s) => s.Length == 6 && s.All(char.IsDigit);

        var trimmedBase = (baseCode ?? "").Trim();
        // Without a category, only a six-digit base code can anchor allocation.
        if (category.Length == 0 && !IsSixDigit(trimmedBase))
        {
            return null;
        }

        var used = all.Select(p => p.Code.Trim()).Where(c => c.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sameCategorySixDigit = category.Length == 0
            ? new List<int>()
            : all.Where(p => p.Category.Trim() == category).Select(p => p.Code.Trim())
                .Where(IsSixDigit).Select(int.Parse).ToList();
        // 전에 지운 품목군이 있어도 돌려쓰지 않게, 같은 분류의 숫자 코드 가운데 가장 큰 값 다음부터 본다.
        // 같은 분류에 숫자 코드가 없으면 베이스 코드, 그것도 아니면 전체 숫자 코드 가운데 가장 큰 값에서 시작한다.
        var maxCode = sameCategorySixDigit.Count > 0
            ? sameCategorySixDigit.Max()
            : (IsSixDigit(trimmedBase)
                ? int.Parse(trimmedBase)
                : all.Select(p => p.Code.Trim()).Where(IsSixDigit).Select(int.Parse).ToList() is { Count: > 0 } any
                    ? any.Max()
                    : 900000);
        // Codes advance in steps of 100 from the next hundred above the maximum. Example: a
        // maximum of 123456 gives 1235 * 100 = 123500, then 123600, and so on up to 999900. With
        // no six-digit code anywhere, the first try is 900100. Null is returned when every slot is
        // used.
        for (var next = (maxCode / 100 + 1) * 100; next <= 999900; next += 100)
        {
            var candidate = next.ToString("D6", CultureInfo.InvariantCulture);
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    private static readonly string[] FieldOrder = { "origin", "spec", "unit", "grade" };

    private static Product EnrichIfNeeded(AppDb db, List<Product> all, Product product, Dictionary<string, string> fills)
    {
        // With nothing to fill, the product is returned unsaved.
        if (fills.Count == 0)
        {
            return product;
        }

        // Fields missing from fills keep their stored values.
        var updated = product with
        {
            Origin = fills.GetValueOrDefault("origin", product.Origin),
            Spec = fills.GetValueOrDefault("spec", product.Spec),
            Unit = fills.GetValueOrDefault("unit", product.Unit),
            Grade = fills.GetValueOrDefault("grade", product.Grade),
        };
        // The quantity is recalculated when none is stored, or when the stored quantity and base
        // unit equal what the old spec and unit parse to. A differing, separately set quantity is
        // left untouched.
        if (product.NominalQuantityInBase <= 0
            || (PackageMeasure.TryParse(product.Spec, product.Unit, out var old)
                && old.Quantity == product.NominalQuantityInBase
                && old.BaseUnit == PackageMeasure.NormalizeBaseUnit(product.BaseUnit)))
        {
            // 저장된 환산기준량이 옛 규격에서 나온 값일 때만 새 규격으로 다시 계산하고, 따로 정한 값은 보존한다.
            if (PackageMeasure.TryParse(updated.Spec, updated.Unit, out var changed))
            {
                updated = updated with
                {
                    NominalQuantityInBase = changed.Quantity,
                    BaseUnit = changed.BaseUnit
                };
            }
            else
            {
                // If the new spec no longer parses, a derived quantity would be stale, so it is
                // cleared.
                updated = updated with { NominalQuantityInBase = 0, BaseUnit = "" };
            }
        }

        db.SaveProduct(updated, "전표 입력(빈칸 자동보강)", "");
        var index = all.FindIndex(p => p.Id == product.Id);
        if (index >= 0)
        {
            all[index] = updated;
        }
        return updated;
    }

    private static bool Blank(string? value)
    {
        var v = (value ?? "").Trim();
        // Comparisons are case-sensitive, so "0KG" is not blank. Null and whitespace are blank.
        return v.Length == 0 || v is "0" or "0.0" or "0kg" or "0g";
    }

    private static (bool Ok, Dictionary<string, string> Fills) Compat(
        Product c, string origin, string spec, string unit, string grade)
    {
        var fills = new Dictionary<string, string>();
        // For each field, a blank incoming value is ignored, and a blank stored value records a
        // fill. Two non-blank values that differ, ignoring case, reject the product with no fills.
        // Example: stored origin "KR" with an empty spec, against input "kr" and "2kg", gives
        // (true, {spec: 2kg}).
        foreach (var (key, current, incoming) in new[]
        {
            ("origin", c.Origin, origin),
            ("spec", c.Spec, spec),
            ("unit", c.Unit, unit),
            ("grade", c.Grade, grade),
        })
        {
            var a = (current ?? "").Trim();
            var b = (incoming ?? "").Trim();
            if (Blank(b))
            {
                continue;
            }

            if (Blank(a))
            {
                fills[key] = b;
            }
            else if (!a.Equals(b, StringComparison.OrdinalIgnoreCase))
            {
                return (false, new Dictionary<string, string>());
            }
        }
        return (true, fills);
    }

    /// <summary>숫자 코드는 다음 번호, 그렇지 않으면 부모 코드에 A–Z를 붙인다.</summary>
    internal static string? AllocateVariantCode(string? parentCode, List<Product> siblings, List<Product> all)
    {
        var used = all.Select(p => p.Code.Trim()).Where(c => c.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A numeric parent code is tried first. A non-numeric one yields null from
        // NextFromNumericBase and falls through.
        if (!string.IsNullOrEmpty(parentCode))
        {
            var fromParent = NextFromNumericBase(parentCode, used);
            if (fromParent is not null)
            {
                return fromParent;
            }
        }

        // Sorting by length and then ordinally picks the numerically largest all-digit sibling
        // code.
        var baseForSiblings = siblings
            .Select(s => s.Code.Trim())
            .Where(c => c.Length > 0 && c.All(char.IsDigit))
            .OrderByDescending(c => c.Length)
            .ThenByDescending(c => c, StringComparer.Ordinal)
            .FirstOrDefault();
        if (baseForSiblings is not null)
        {
            var fromSibling = NextFromNumericBase(baseForSiblings, used);
            if (fromSibling is not null)
            {
                return fromSibling;
            }
        }

        // 부모·형제 코드로 번호를 못 받으면 전체 숫자 코드 가운데 가장 큰 값 다음 번호(8자리)를 쓴다.
        var numericCodes = used.Where(c => c.All(char.IsDigit)).Select(long.Parse).ToList();
        if (numericCodes.Count > 0)
        {
            var fallback = (numericCodes.Max() + 1).ToString().PadLeft(8, '0');
            if (!used.Contains(fallback))
            {
                return fallback;
            }
        }

        if (!string.IsNullOrEmpty(parentCode))
        {
            // Letter suffixes are the last resort. For example, "AB12" gives "AB12A" through
            // "AB12Z". Null is returned when all of these are taken.
            for (var c = 'A'; c <= 'Z'; c++)
            {
                var candidate = parentCode + c;
                if (!used.Contains(candidate))
                {
                    return candidate;
                }
            }
        }
        return null;
    }

    internal static string? NextFromNumericBase(string baseStr, HashSet<string> used)
    {
        if (baseStr.Length == 0 || !baseStr.All(char.IsDigit))
        {
            return null;
        }

        var n = long.Parse(baseStr);
        var width = baseStr.Length;
        for (var step = 1; step < 100; step++)
        {
            // Candidates are n+1 up to n+99, padded to the base width. For example, "000120" with
            // "000121" taken gives "000122", and "99" gives "100". Null is returned after 99 taken
            // candidates.
            var candidate = (n + step).ToString().PadLeft(width, '0');
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
}
