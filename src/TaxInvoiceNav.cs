/*
 * Decides which tax invoice records belong to a navigation view, and builds the title, detail
 * lines and warning flag shown for a selected record. Matches filters by direction unless the view
 * is partner_all, then applies the view's predicate, built from the electronic, paper,
 * approval-number and status checks here. Explain chooses one title by testing cancellation,
 * outstanding issue, electronic, paper and draft in that order, then appends email and memo lines.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>세금계산서 내비게이션 뷰와 설명 생성. 순수 로직.</summary>
internal static class TaxInvoiceNav
{
    /// <summary>
    /// These are the view codes understood by Matches. ViewAll, and any unknown code, falls through
    /// to the default case and matches every record of the chosen direction.
    /// </summary>
    internal const string ViewAll = "all";
    internal const string ViewDraft = "draft";
    internal const string ViewElec = "elec";
    internal const string ViewBook = "book";
    internal const string ViewNts = "nts";
    internal const string ViewPartner = "partner";
    internal const string ViewPaper = "paper";
    internal const string ViewPartnerAll = "partner_all";
    /// <summary>홈택스 자료(전자 세금계산서 발행) — 이 프로그램과 무관</summary>
    internal const string ViewHometax = "hometax";

    /// <summary>홈택스 등에서 국세청 승인번호를 받아 전자 세금계산서로 발행된 문서.
    /// 긴급 발행(종이)·임시보관함·취소는 제외 — 이건 이 프로그램에서 국세청으로 보낸 전자발행과 별개다.
    /// 매출·매입 모두 해당한다(받은 전자세금계산서도 홈택스/팝빌 자료)</summary>
    internal static bool IsHometaxElectronic(TaxInvoiceRecord r) =>
        !TaxInvoicePage.IsElectronic(r)
        && !PaperInvoice.IsPaper(r)
        && r.ApprovalNo.Trim().Length > 0
        && r.Status is "발행" or "수취";

    /// <summary>장부에만 있는 세금계산서(승인번호 없음) — 국세청 전송·문자 대상이 아닌 기록</summary>
    internal static bool IsBookOnly(TaxInvoiceRecord r) =>
        !TaxInvoicePage.IsElectronic(r) && r.ApprovalNo.Trim().Length == 0
        && r.Status is "발행" or "수취";

    /// <summary>
    /// Sales selects 매출 records when true and any other direction when false. PartnerKey is
    /// compared only in the partner views.
    /// </summary>
    internal sealed record Pick(bool Sales, string View, string PartnerKey = "", string PartnerName = "");

    /// <summary>거래처별 보기에서 거래처를 식별하는 키 — 사업자번호 정규화, 없으면 상호</summary>
    internal static string PartnerKey(TaxInvoiceRecord r)
    {
        var bno = TaxInvoiceRules.Digits(r.BusinessNumber);
        // For example "123-45-67890" becomes the key 1234567890. A number with any other digit
        // count falls back to "이름:" plus the trimmed partner name, so such partners group by name.
        return bno.Length == 10 ? bno : "이름:" + r.PartnerName.Trim();
    }

    /// <summary>
    /// These are substring checks, so any state text containing one of these phrases counts as
    /// sent.
    /// </summary>
    internal static bool NtsDone(TaxInvoiceRecord r) =>
        r.NtsState.Contains("전송완료") || r.NtsState.Contains("전송 완료") || r.NtsState.Contains("전송성공");

    internal static bool NtsFailed(TaxInvoiceRecord r) => r.NtsState.Contains("실패");

    /// <summary>국세청 전송 상태를 확인해야 하는 전자 세금계산서</summary>
    internal static bool NeedsNtsCheck(TaxInvoiceRecord r) =>
        TaxInvoicePage.IsElectronic(r) && r.Status != "취소" && !NtsDone(r);

    internal static bool Matches(TaxInvoiceRecord r, Pick p)
    {
        // partner_all ignores direction, so it shows both sales and purchases for the partner.
        if (p.View == ViewPartnerAll)
            return PartnerKey(r) == p.PartnerKey;
        if ((r.Direction == "매출") != p.Sales) return false;
        return p.View switch
        {
            ViewDraft => r.Status == "작성",
            ViewElec => TaxInvoicePage.IsElectronic(r),
            ViewBook => IsBookOnly(r),
            ViewHometax => IsHometaxElectronic(r),
            ViewNts => NeedsNtsCheck(r),
            ViewPartner => PartnerKey(r) == p.PartnerKey,
            ViewPaper => PaperInvoice.IsPaper(r),
            _ => true,
        };
    }

    /// <summary>선택한 문서의 상태·후속 조치 설명. Color는 경고 색을 쓸지 여부.</summary>
    internal static (string Title, List<string> Details, bool Color) Explain(TaxInvoiceRecord r, Partner? card)
    {
        var d = new List<string>();
        // The total is supply plus tax; the tax amount suffix is left out for 면세 records.
        d.Add($"{r.IssueDate:yyyy-MM-dd} · {r.PartnerName} ({InputFormat.BusinessNumber(r.BusinessNumber)}) · {TaxInvoiceModifyRules.DocName(r)} · 합계 {UiHelpers.Money(r.SupplyAmount + r.TaxAmount)}원" +
                 (r.TaxType == "면세" ? "" : $" (세액 {UiHelpers.Money(r.TaxAmount)})"));
        var items = TaxInvoiceItems.Parse(r.ItemsJson);
        // With three items the line shows the first item's name followed by " 외 2건".
        if (items.Count > 0) d.Add("품목: " + items[0].Name + (items.Count > 1 ? $" 외 {items.Count - 1}건" : ""));

        string title;
        var warn = false;
        // Branch order matters. A cancelled record that is also electronic or paper still gets the
        // cancelled title, and an outstanding issue takes precedence over the electronic branch.
        if (r.Status == "취소")
            title = "⛔ 취소된 문서입니다.";
        else if (TaxInvoiceIssuer.IsOutstanding(r))
        {
            // Only the exact state "미접수 확인됨" offers reissuing under the same number; any other
            // state asks for a status check.
            title = r.NtsState == "미접수 확인됨" ? "미접수 확인됨" : "발행 확인 중";
            d.Add("팝빌 문서번호 " + r.MgtKey);
            d.Add(r.NtsState == "미접수 확인됨"
                ? "같은 번호로 다시 발행할 수 있습니다."
                : "팝빌 접수 여부를 [전송상태 확인]에서 확인해 주세요.");
            warn = true;
        }
        else if (TaxInvoicePage.IsElectronic(r))
        {
            title = NtsDone(r) ? "✔ 전자발행 · 국세청 전송 완료"
                  : NtsFailed(r) ? "✖ 전자발행 · 국세청 전송 실패"
                  : "⚡ 전자발행됨 · 국세청 전송 대기";
            // Only a failed transmission raises the warning colour; a pending one does not.
            warn = NtsFailed(r);
            d.Add("승인번호 " + r.ApprovalNo + "   팝빌 문서번호 " + r.MgtKey +
                  (r.NtsState.Length > 0 ? "   팝빌 상태: " + r.NtsState : ""));
            if (!NtsDone(r) && !NtsFailed(r)) d.Add("발행 다음 날까지 국세청에 자동 전송");
            if (NtsFailed(r)) d.Add("계속 실패하면 판매처에 문의");
        }
        else if (PaperInvoice.IsPaper(r))
        {
            title = "🖨 종이로 발급 — 국세청에 보내지 않는 세금계산서입니다";
            var pn = PaperInvoice.Parse(r.PaperNo);
            if (pn is not null) d.Add(pn.Text);
            d.Add("부가세 신고 시 종이 발급 합계표에 포함");
        }
        else if (r.Status == "작성")
            title = "📝 임시보관함 — 아직 국세청에 보내지 않았습니다";
        else
        {
            // The records left here are hometax-issued electronic ones or book-only entries, and
            // each gets a title chosen by direction.
            title = TaxInvoiceNav.IsHometaxElectronic(r) ? r.Direction == "매출"
                    ? "🏛 홈택스 등에서 전자발행된 세금계산서 — 이 프로그램에서 국세청으로 보낸 것이 아닙니다"
                    : "🏛 전자로 받은 세금계산서(매입) — 홈택스 자료"
                  : r.Direction == "매출"
                    ? "📒 장부에만 기록 — 이 프로그램에서 국세청으로 보낸 것이 아닙니다"
                    : "📥 받은 세금계산서(매입) — 장부 기록";
            if (r.ApprovalNo.Trim().Length > 0)
                d.Add("승인번호 " + r.ApprovalNo);
            else if (r.Direction == "매출")
                d.Add("다른 사업장에서 발행한 것을 옮겨 입력한 기록");
        }

        // 이메일 상태 - 매출분만
        if (r.Direction == "매출" && card is not null && r.Status != "취소")
        {
            var mails = string.Join(", ", new[] { card.Email.Trim(), card.Email2.Trim() }.Where(x => x.Length > 0));
            d.Add(mails.Length > 0 ? "받는 메일: " + mails : "⚠ 거래처 이메일 없음");
            // A missing email raises the warning only for non-electronic drafts; for other records
            // it only adds the notice line.
            if (mails.Length == 0 && !TaxInvoicePage.IsElectronic(r) && r.Status == "작성") warn = true;
        }

        if (r.Memo.Trim().Length > 0) d.Add("비고: " + r.Memo.Trim());
        return (title, d, warn);
    }
}
