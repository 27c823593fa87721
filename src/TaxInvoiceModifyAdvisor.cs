using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 수정세금계산서 사유 도우미 — "고쳐야 하는데 사유가 뭐예요?" 문제를 푼다 (사장님 2026-05-16).
/// 업무규칙 요약: TaxInvoiceRules 머리말 · 「세금계산서(수정세금계산서 포함) 적색·흑색기호 기재요령」.
/// 순수 로직 — UI·DB 의존 없음. Caller는 호스트 판매 데이터를 Answers로 모아 넘긴다.
/// 원장 불문(원칙 12): 어느 원장이든 이 도우미는 같은 규칙으로 문제를 푼다.
/// </summary>
internal static class TaxInvoiceModifyAdvisor
{
    /// <summary>
    /// Only Code results carry a code from 1 to 6. Info, Blocked and NeedMore always carry 0.
    /// </summary>
    internal enum Outcome { Code, Info, Blocked, NeedMore }

    /// <summary>결과 — Code가 있으면 수정사유코드(1~6), Info는 코드 없는 안내, Blocked는 수정 발행 불가.</summary>
    internal sealed record Result(Outcome Outcome, int Code, string Message);

    /// <summary>답변 — 위에서부터 처음 해당하는 사유 하나로 판정한다.</summary>
    internal sealed record Answers
    {
        /// <summary>계약 해제(전부 취소) — 물건이 안 넘어간 상태. 사유코드 4.</summary>
        public bool? CancelledBeforeDelivery { get; init; }
        /// <summary>환입(반품) — 물건은 돌아왔다. 사유코드 3.</summary>
        public bool? Returned { get; init; }
        /// <summary>수량이 늘어남 — 수정발행 대상이 아니다(추가 거래분으로 새 세금계산서).</summary>
        public bool QtyIncreased { get; init; }
        /// <summary>공급가액만 바뀜 — 에누리·단가 조정. 사유코드 2.</summary>
        public bool? PriceOnly { get; init; }
        /// <summary>판매장려금 — 공급가액에서 빼지 않아 수정발행 대상 아님.</summary>
        public bool Rebate { get; init; }
        /// <summary>착오에 의한 이중발급 — 같은 거래 두 장. 사유코드 6.</summary>
        public bool? Duplicate { get; init; }
        /// <summary>면세(농산물)를 과세로 발행 — (6)으로 되돌리고 계산서 전환.</summary>
        public bool? ExemptAsTaxable { get; init; }
        /// <summary>기재사항 착오·정정 — 사유코드 1.</summary>
        public bool? Mistake { get; init; }
        /// <summary>착오 — false는 착오 외 사유라 확정신고기한 다음 날부터 1년 한도가 적용된다.</summary>
        public bool? SimpleError { get; init; }
        /// <summary>세무조사 통지·과세자료 해명안내 통지·세무공무원 확인 착수 전이다.</summary>
        public bool NoInvestigation { get; init; }
    }

    /// <summary>
    /// 착오 외의 사유(조건 변동 등) 수정 데드라인 — 과세기간 확정신고기한의 다음 날부터 1년.
    /// 6개월이 아니다(기재요령 4.2 (1)(4)(5)).
    /// </summary>
    public static DateTime NonErrorLimit(DateTime orgWriteDate)
        => TaxInvoiceRules.ConfirmDeadline(orgWriteDate).AddYears(1);

    /// <summary>"2026년 1기" 형식.</summary>
    public static string PeriodName(DateTime d) => $"{d.Year}년 {(d.Month <= 6 ? 1 : 2)}기";

    /// <summary>답변으로 수정사유코드를 고른다. 위에서부터 처음 해당하는 사유가 이긴다.</summary>
    public static Result Decide(Answers a, DateTime orgWriteDate, DateTime today)
    {
        // Order is the rule here: the first true answer wins. QtyIncreased and Rebate are checked
        // before PriceOnly, so either one turns a price change into an Info with no code.
        if (a.CancelledBeforeDelivery == true)
            return new Result(Outcome.Code, 4, "계약의 해제 — 물건이 넘어가기 전에 계약이 전부 취소됐습니다. 해제된 날짜로 당초 금액 전체를 마이너스(−) 발행합니다.");
        if (a.Returned == true)
            return new Result(Outcome.Code, 3, "환입(반품) — 반품된 날짜로 돌아온 수량만큼 마이너스(−) 발행합니다.");
        if (a.QtyIncreased)
            return new Result(Outcome.Info, 0, "수량이 늘어난(추가로 더 나간) 경우는 수정세금계산서가 아니라, 늘어난 만큼 추가로 공급한 날짜로 세금계산서를 새로 발행하세요.");
        if (a.Rebate)
            return new Result(Outcome.Info, 0, "판매장려금(물건값과 별도로 주는 돈)은 공급가액에서 빼지 않으므로 수정세금계산서 대상이 아닙니다. 처리 방법은 세무사와 확인하세요.");
        if (a.PriceOnly == true)
            return new Result(Outcome.Code, 2, "공급가액 변동 — 금액이 바뀐 날짜로 늘거나 준 차액만 발행합니다(에누리·단가 조정).");
        // Duplicate and ExemptAsTaxable both give code 6. Duplicate is checked first, so its
        // message wins when both are true.
        if (a.Duplicate == true)
            return new Result(Outcome.Code, 6, "착오에 의한 이중발급 — 같은 거래를 두 번 발행했습니다. 당초 작성일자로 중복된 쪽을 전액 마이너스(−) 1장 발행합니다.");
        if (a.ExemptAsTaxable == true)
            return new Result(Outcome.Code, 6, "면세 농산물을 과세 세금계산서로 발행 — '착오에 의한 이중발급 등(6)'으로 당초 작성일자에 세금계산서를 전액 마이너스(−) 1장 발행한 뒤, 계산서(면세)를 새로 발행하세요.");

        if (a.Mistake == true)
        {
            // A null SimpleError means the question is unanswered, so the user is asked before any
            // deadline is worked out.
            if (a.SimpleError == null)
                return new Result(Outcome.NeedMore, 0, "단순히 잘못 적은 것(착오)인지, 거래 조건 판단이 달랐던 것(착오 외)인지 선택해 주세요.");
            var limit = NonErrorLimit(orgWriteDate);
            var limitText = limit.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The comparison is strict, so the limit day itself still passes. Simple errors (true)
            // skip this deadline entirely.
            if (a.SimpleError == false && today.Date > limit)
                return new Result(Outcome.Blocked, 0,
                    $"착오 외의 사유로 잘못 적은 경우는 당초 작성일자가 속한 과세기간({PeriodName(orgWriteDate)})의 확정신고기한 다음 날부터 1년({limitText})까지만 "
                    + "수정세금계산서를 발행할 수 있습니다 — 수정 기간이 지났습니다. 세무사와 상의하세요.");
            // This runs after the deadline check, so an expired non-error case reports the
            // deadline even when an investigation also applies.
            if (!a.NoInvestigation)
                return new Result(Outcome.Blocked, 0, "세무조사 통지·과세자료 해명안내 통지를 받았거나 세무공무원의 확인이 시작된 건은 수정세금계산서로 고칠 수 없습니다(세무서가 경정). 해당하지 않으면 확인란에 체크해 주세요.");
            return new Result(Outcome.Code, 1,
                "기재사항 착오·정정 — 당초 작성일자로 전체를 마이너스(−) 1장 발행한 뒤, 바른 내용으로 다시 발행합니다."
                + (a.SimpleError == false ? " 착오 외 사유라 " + limitText + "까지 발행해야 합니다." : ""));
        }

        // Only an explicit false lands here. A null Mistake with no other answer falls through to
        // NeedMore.
        if (a.Mistake == false)
            return new Result(Outcome.Info, 0, "선택한 답으로는 수정 사유를 정할 수 없습니다 — 수정세금계산서 대상이 아닐 수 있으니 세무사와 먼저 상의하세요.");
        return new Result(Outcome.NeedMore, 0, "질문에 답해 주세요.");
    }

    /// <summary>당초 작성일자로 발행하는 사유(1·6)가 이미 지난 확정신고기한에 들어가면 수정신고 안내를 낸다.</summary>
    public static string? AmendNotice(int code, DateTime orgWriteDate, DateTime today)
    {
        // Codes 1 and 6 are written on the original date. Other codes never get a notice here.
        var atOrgDate = code == 1 || code == 6;
        // The deadline day itself still counts as not passed.
        if (!atOrgDate || today.Date <= TaxInvoiceRules.ConfirmDeadline(orgWriteDate))
            return null;
        return "이 수정은 이미 신고한 " + PeriodName(orgWriteDate) + "에 들어갑니다 — 수정신고가 필요할 수 있습니다(세금이 늘면 과소신고·납부지연 가산세).";
    }

    /// <summary>수정 작성일자가 속한 과세기간과 신고 반영 방법을 안내한다.</summary>
    public static string AmendText(int code, DateTime orgWriteDate, DateTime newWriteDate, DateTime today, bool taxable = true)
    {
        var atOrgDate = code == 1 || code == 6;
        var writeDate = (atOrgDate ? orgWriteDate : newWriteDate).Date;
        var period = PeriodName(writeDate);
        var deadline = TaxInvoiceRules.ConfirmDeadline(writeDate);
        var deadlineText = deadline.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var writeText = writeDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Tax-exempt invoices return before the deadline check, so they never get the
        // amended-return wording.
        if (!taxable)
            return "계산서(면세)는 부가가치세 대신 계산서 합계표 등으로 반영됩니다 — 수정 작성일자는 " + writeText + "이며, 이미 제출한 기간이면 정정 여부를 세무 대리인과 확인하세요.";
        // This is checked before atOrgDate, so a code written on a new date also gets the
        // amended-return note once its own period's deadline has passed.
        if (today.Date > deadline)
            return $"수정 작성일자({writeText})가 이미 신고한 {period}(확정신고기한 {deadlineText})에 속합니다 — "
                + "수정신고가 필요할 수 있습니다(세금이 늘면 과소신고·납부지연 가산세).";
        if (!atOrgDate)
            return $"수정 작성일자가 속한 {period}에 반영합니다 — 당초 신고를 고치는 수정신고 대상이 아닙니다(확정신고기한 {deadlineText}).";
        return $"당초 작성일자가 속한 {period}의 확정신고기한({deadlineText}) 전입니다 — 그 기간 부가세 신고에 수정분을 함께 반영하면 됩니다(예정신고를 이미 했다면 확정신고 때 반영).";
    }
}
