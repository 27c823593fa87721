namespace JalvaTec;

// 서식 증빙(견적/청구서) "금 (금액)정" 한글 금액 표시 — 세무 서식 관행(일금 OO원정).
// 0은 "영"(12,000,000→일천이백만).
internal static class KoreanMoney
{
    private static readonly string[] digit = ["", "일", "이", "삼", "사", "오", "육", "칠", "팔", "구"];
    private static readonly string[] small = ["", "십", "백", "천"];
    private static readonly string[] big = ["", "만", "억", "조", "경"];

    // 소수 절사한 절대값의 한글 금액 (0 => "영")
    public static string ToHangul(decimal amount)
    {
        // Sign and fraction are dropped; amounts beyond the long range throw OverflowException.
        long n = (long)Math.Abs(Math.Truncate(amount));
        if (n == 0) return "영";
        var parts = new List<string>();
        for (int g = 0; n > 0; g++, n /= 10000)
        {
            int grp = (int)(n % 10000);
            // A zero group is skipped so its unit never appears: 100,000,000 gives 일억.
            if (grp == 0) continue;
            var sb = new System.Text.StringBuilder();
            for (int p = 3; p >= 0; p--)
            {
                int d = (grp / (int)Math.Pow(10, p)) % 10;
                // Zero digits emit nothing, and one keeps 일 before its unit, as in 일천.
                if (d > 0) sb.Append(digit[d]).Append(small[p]);
            }
            sb.Append(big[g]);
            parts.Insert(0, sb.ToString());
        }
        return string.Concat(parts);
    }

    // 서식 증빙 괄호 표기: "일금 〇〇원정" (금액 앞은 호출측이 "금 "으로 둔다)
    public static string Formal(decimal amount) =>
        "일금 " + ToHangul(amount) + "원정";
}
