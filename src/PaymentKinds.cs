namespace JalvaTec;

/// <summary>결제 종류 판별을 한 곳에 모읍니다.</summary>
internal static class PaymentKinds
{
    /// <summary>에누리로 보는 결제 메모인가 — 지난 버전들의 에누리 표기(과거 값·이전 프로그램 형식 포함)를 함께 받습니다.</summary>
    public static bool IsDiscount(string? memo)
    {
        var m = (memo ?? "").Trim();
        if (m.Length == 0) return false;
        // This is a prefix match, so any memo starting with the discount word counts. The two
        // older labels below must match exactly.
        if (m.StartsWith(SlipPayments.DiscountMemo, StringComparison.Ordinal)) return true;
        if (m == "외상 에누리(이전 프로그램 할인)" || m == "매입 공제(이전 프로그램 할인)") return true;
        return NarasarangMdbSource.LegacyDiscountMemos.Contains(m);
    }
}
