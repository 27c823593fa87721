/*
 * Keeps a fixed table of reason documents for tax invoices and answers lookups by kind or text
 * code. Title and Suggest build on that table and on the kind enum. Suggest returns which
 * documents to register for a modify code.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

internal static class ReasonDocKinds
{
    /// <summary>
    /// Scans All in order and throws if the kind has no entry, because First finds no match.
    /// </summary>
    public static Info Get(ReasonDocKind kind) => All.First(i => i.Kind == kind);

    /// <summary>
    /// Returns null when no entry has this code; the match is an exact, case-sensitive string
    /// comparison.
    /// </summary>
    public static Info? ByCode(string code) => All.FirstOrDefault(i => i.Code == code);

    public static string Title(ReasonDocKind kind, bool taxable)
    {
        var info = Get(kind);
        // For non-taxable invoices, "수정(전자)세금계산서 발급 확인서" becomes "수정(전자)계산서 발급 확인서".
        if (!taxable) return info.BaseTitle.Replace("세금계산서", "계산서");
        return info.BaseTitle;
    }

    /// <summary>수정사유 코드(0=정발행)로 추천하는 수기 등록 버튼. 정발행은 지연발급 안내문,
    /// 수정발급은 사유별 문서와 수정(전자)세금계산서 발급 확인서를 받는다. late면 지연발급 안내문을 더한다.</summary>
    public static IReadOnlyList<ReasonDocKind> Suggest(int modifyCode, bool late = false)
    {
        // Codes 5, 7 and up, or negative codes, fall to the default and yield only ModifyConfirm.
        List<ReasonDocKind> list = modifyCode switch
        {
            0 => [ReasonDocKind.LateNotice],
            3 => [ReasonDocKind.ReturnConfirm, ReasonDocKind.ModifyConfirm],
            4 => [ReasonDocKind.CancelAgreement, ReasonDocKind.ModifyConfirm],
            2 => [ReasonDocKind.PriceChange, ReasonDocKind.ModifyConfirm],
            1 or 6 => [ReasonDocKind.ErrorInternal, ReasonDocKind.ModifyConfirm],
            _ => [ReasonDocKind.ModifyConfirm],
        };
        // Code 0 already lists LateNotice, so the guard keeps it from appearing twice.
        if (late && modifyCode != 0) list.Add(ReasonDocKind.LateNotice);
        return list;
    }

    /// <summary>목록 행 한 건에 대한 추천 버튼.</summary>
    public static IReadOnlyList<ReasonDocKind> SuggestFor(TaxInvoiceRecord r)
        => Suggest(r.ModifyCode > 0 ? r.ModifyCode : 0);

    public sealed record Info(ReasonDocKind Kind, string Code, string Mark, string BaseTitle, string FileTag, string Help);

    /// <summary>
    /// Each kind appears exactly once, so Get and ByCode return a single entry, in this ①–⑥ order.
    /// </summary>
    public static readonly Info[] All =
    [
        new(ReasonDocKind.LateNotice, "late", "①", "세금계산서 지연발급 안내문", "지연발급안내문",
            "거래처에 보내는 안내문 — 늦어진 사유·가산세 안내·사과"),
        new(ReasonDocKind.ModifyConfirm, "modify", "②", "수정(전자)세금계산서 발급 확인서", "수정발급확인서",
            "당초 문서·법정 사유·수정 금액을 양쪽이 확인"),
        new(ReasonDocKind.ReturnConfirm, "return", "③", "반품(환입) 확인서", "반품확인서",
            "반품 품목·수량·사유와 인계·인수 서명"),
        new(ReasonDocKind.CancelAgreement, "cancel", "④", "계약해제 합의서", "계약해제합의서",
            "물건 인도 전 계약 전부 해제·대금 반환 방법"),
        new(ReasonDocKind.PriceChange, "price", "⑤", "공급가액 변동 합의서", "공급가액변동합의서",
            "변동 전후 단가·금액과 늘거나 준 금액"),
        new(ReasonDocKind.ErrorInternal, "error", "⑥", "착오정정·이중발급 내부 확인서", "착오정정확인서",
            "잘못 적은 항목·바른 값·근거(내부 보관용)"),
    ];
}

/// <summary>공급자/공급받는자 — 확인서 양쪽에 같은 정보라서 한 번만 적는다.</summary>
internal sealed record ReasonParty(string Name, string BizNo, string Rep, string Address, string Phone);

/// <summary>반품 품목 한 줄.</summary>
internal sealed record ReturnLine(string Name, string Spec, string Unit, decimal Qty, decimal Price, decimal Amount);
