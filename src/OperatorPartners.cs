using System.Text.Json;

namespace JalvaTec;

// ================================================================
// 운영자 화면의 상점을 매출처(Store) 거래처에서 찾거나 새로 등록하기
// ================================================================
// 운영자 화면은 고객의 상호·사업자번호(`OperatorCustomer`)를 보여 줍니다. 이 값으로 `Partner`를 찾습니다.
//
// 사업자번호가 있으면:
//   · 같은 사업자번호의 매출처 중 상호도 같은 곳이 하나면 그곳,
//   · 아니면 같은 사업자번호의 매출처가 하나면 그곳,
//   · 같은 사업자번호의 매출처가 하나도 없을 때만, 사업자번호가 빈 같은 상호의 매출처 하나로 봅니다.
// 사업자번호가 없으면 상호가 같은 매출처가 하나일 때만 그곳으로 봅니다.
// 후보가 0 또는 2개 이상이면 '없음'으로 봅니다 — 우리 쪽에서 고르거나 덮어쓰지 않습니다.
static class OperatorPartners
{
    /// <summary>
    /// Keeps only ASCII digits, so "123-45-67890" and "1234567890" compare equal. Null becomes
    /// empty.
    /// </summary>
    static string Digits(string s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());

    // 운영자 화면 상점이 갖는 매출처를 찾습니다. 상호 비교는 trim 이후 원문 비교입니다.
    internal static Partner? FindExisting(AppDb db, OperatorCustomer customer)
    {
        string digits = Digits(customer.BizNo);
        var stores = db.GetPartners(PartnerKind.Store);
        // Without the length guard, an empty number would match every store that has no number.
        var sameNo = stores.Where(p => Digits(p.BusinessNumber) == digits && digits.Length > 0).ToList();
        if (digits.Length > 0)
        {
            // The name-only fallback runs only when no store has this number. If several do and
            // none is unique by name, the result stays null.
            return PartnerAccounts.Unique(sameNo.Where(p => string.Equals(p.Name.Trim(), customer.Store.Trim(), StringComparison.Ordinal)))
                ?? (PartnerAccounts.Unique(sameNo)
                    ?? (sameNo.Count > 0
                        ? null
                        : PartnerAccounts.Unique(stores.Where(p => string.Equals(p.Name.Trim(), customer.Store.Trim(), StringComparison.Ordinal) && Digits(p.BusinessNumber).Length == 0))));
        }

        return PartnerAccounts.Unique(stores.Where(p => string.Equals(p.Name.Trim(), customer.Store.Trim(), StringComparison.Ordinal)));
    }

    // 매출처 추가·확인 결과 — 실패도 짧은 글로 알려 줍니다.
    internal sealed record RegisterResult(bool Created, Partner? Partner, string Message);

    // 보이는 상점을 매출처(Store) 거래처로 등록합니다 — 이미 있으면 그 거래처를 돌려줍니다.
    // 같은 사업자번호의 매출처가 여러 곳이면 등록하지 않고 매출처 관리에서 직접 확인하도록 안내합니다.
    // 사업자번호 없이 등록하면 세금계산서 발행을 위해 넣어 달라고 알립니다.
    internal static RegisterResult RegisterStore(AppDb db, OperatorCustomer customer)
    {
        string name = customer.Store.Trim();
        if (name.Length == 0)
            return new RegisterResult(false, null, "상호가 없어 매출처로 등록할 수 없습니다.");
        Partner? existing = FindExisting(db, customer);
        string digits = Digits(customer.BizNo);
        // FindExisting returns null both for no match and for several stores with the same number.
        // Only the second case blocks registration, because a single match would already have been
        // returned.
        if (existing is null && db.GetPartners(PartnerKind.Store)
            .Count(p => Digits(p.BusinessNumber) == digits && digits.Length > 0) > 1)
        {
            return new RegisterResult(false, null,
                "같은 사업자번호의 관리 거래처가 여러 곳입니다. 매출처 관리에서 해당 관리처를 직접 확인하세요.");
        }

        if (existing is not null)
        {
            string noText = existing.BusinessNumber.Trim().Length > 0 ? $" ({existing.BusinessNumber})" : "";
            // Warns only when the stored partner lacks a number but the screen shows one.
            string missing = existing.BusinessNumber.Trim().Length == 0 && Digits(customer.BizNo).Length > 0
                ? $"\n※ 이 매출처에는 사업자번호가 없습니다 — 세금계산서를 발행하려면 매출처 관리에서 {InputFormat.BusinessNumber(Digits(customer.BizNo))}를 넣어 주세요."
                : "";
            return new RegisterResult(false, existing, $"이미 매출처에 있습니다: {existing.Name}{noText}{missing}");
        }

        string bizNo = digits;
        // Formats the phone only when it contains digits. Otherwise the trimmed text is kept as
        // typed.
        string phone = Digits(customer.Phone).Length > 0 ? InputFormat.Phone(customer.Phone) : customer.Phone.Trim();
        Partner partner = new(
            0, PartnerKind.Store, name, InputFormat.BusinessNumber(bizNo), customer.Owner.Trim(), phone,
            customer.Address.Trim(), "바로장부 이용 고객(운영자 화면에서 등록)", true);
        long id = db.SavePartner(partner);
        string warn = bizNo.Length == 0
            ? "\n※ 사업자번호가 없습니다 — 세금계산서를 발행하려면 매출처 관리에서 넣어 주세요."
            : "";
        // The partner was built with Id 0, so the returned copy carries the id from SavePartner.
        return new RegisterResult(true, partner with { Id = id }, $"매출처로 등록했습니다: {name}{warn}");
    }
}
