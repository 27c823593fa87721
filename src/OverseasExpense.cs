namespace JalvaTec;

/// <summary>해외 결제와 부가세 공제 구분의 표시. 해외 가맹점 결제는 국내 부가세 매입세액 공제 대상이 아니다.</summary>
internal static class OverseasExpense
{
    /// <summary>해외 결제로 알려진 가맹점 이름의 낱말(대문자로 견준다).</summary>
    private static readonly string[] OverseasWords =
    {
        "GOOGLE", "APPLE.COM", "ITUNES", "AMAZON", "AWS", "MICROSOFT", "MSFT", "NETFLIX", "ADOBE", "FACEBK", "FACEBOOK",
        "META PLATFORMS", "OPENAI", "ALIEXPRESS", "EBAY", "PAYPAL", "SPOTIFY", "YOUTUBE", "DROPBOX", "ZOOM.US", "GITHUB",
    };

    public static bool IsKnownOverseas(string merchant)
    {
        var m = (merchant ?? "").ToUpperInvariant();
        return m.Length > 0 && OverseasWords.Any(w => m.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>해외로 분류됐거나 외화 금액이 적힌 지출.</summary>
    public static bool IsOverseas(MoneyRecord r) => r.VatClass == "해외" || r.Currency.Trim().Length > 0;

    /// <summary>저장값 → 화면 이름. 빈 값은 공제.</summary>
    public static string VatName(string? vatClass) => (vatClass ?? "") switch
    {
        "" => "공제",
        "면세매입" => "면세 매입",
        "해외" => "해외(공제 비대상)",
        var other => other,
    };

    /// <summary>목록의 부가세 칸 — 외화 결제면 외화 금액을 붙인다.</summary>
    public static string VatText(MoneyRecord r)
        => VatName(r.VatClass) + (r.Currency.Trim().Length > 0 ? $" · {r.ForeignAmount:#,0.##} {r.Currency.Trim()}" : "");

    /// <summary>지출에 붙인 증빙 파일의 전체 경로(receipts 폴더 기준 상대 경로도 받는다).</summary>
    public static string EvidenceFullPathFor(AppDb db, string evidence) => CardMailArchive.FullPath(db, (evidence ?? "").Trim());
}
