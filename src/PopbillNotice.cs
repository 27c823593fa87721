namespace JalvaTec;

/// <summary>
/// 전자세금계산서·계산서를 팝빌(링크허브) 서비스로 발행하면서 생기는 안내를 한 군데에 모았다.
/// 발행 전 동의 팝업은 <see cref="LegalDocs"/>의 동의문을 쓴다.
/// 프로그램 밖(푸터 등)이 보여 줄 때 쓰는 공개 문구도 이 클래스에 둔다.
/// </summary>
internal static class PopbillNotice
{
    /// <summary>이용약관 링크.</summary>
    public const string TermsUrl = "https://www.popbill.com/Policy/Agreement";

    /// <summary>개인정보처리방침 링크.</summary>
    public const string PrivacyUrl = "https://www.popbill.com/Policy/Privacy";

    /// <summary>
    /// 우리 소개글·PDF 푸터(화면 밖)에서 쓰는 한 줄.
    /// </summary>
    public const string ShortLine = "· 팝빌(㈜링크허브) 서비스로 발행·전송됩니다 — 요금·약관은 [연동 가입·인증서] 창에서 볼 수 있습니다.\n";

    /// <summary>발행 직전 동의를 받는 팝업의 본문 조각.</summary>
    public static ConsentParts Consent() => ParseConsent(LegalDocs.PopbillConsent);

    /// <summary>
    /// 동의문을 제목(처음 나오는 비어 있지 않은 줄)·본문·체크 문구(□ 줄)·동의문 버전 줄로 나눈다.
    /// 본문은 제목 다음 줄부터이며 □ 줄과 버전 줄은 빼고, 빈 줄은 연달아 넣지 않고 끝의 빈 줄은 지운다.
    /// </summary>
    internal static ConsentParts ParseConsent(string text)
    {
        List<string> all = text.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()).ToList();
        int first = all.FindIndex(l => l.Trim().Length > 0);
        string title = first >= 0 ? all[first].Trim() : "";
        // Takes the first □ line anywhere in the text, even one above the title. Only that line's
        // text is kept; later □ lines are dropped from the body.
        string check = all.FirstOrDefault(l => l.TrimStart().StartsWith('□'))?.TrimStart().TrimStart('□').Trim() ?? "";
        string version = all.FirstOrDefault(l => l.TrimStart().StartsWith("동의문 버전", StringComparison.Ordinal))?.Trim() ?? "";
        var body = new List<string>();
        // When every line is blank, first is -1 and this guard leaves the body empty instead of
        // scanning from index 0.
        for (int i = first + 1; i < all.Count && first >= 0; i++)
        {
            string l = all[i].TrimStart();
            if (l.StartsWith('□') || l.StartsWith("동의문 버전", StringComparison.Ordinal)) continue;
            // A blank line is kept only after a non-blank body line, so leading blanks are dropped
            // and runs of blanks shrink to one "". Non-blank lines keep their leading indentation.
            if (all[i].Trim().Length != 0 || (body.Count > 0 && body[^1].Length != 0))
                body.Add(all[i].Trim().Length == 0 ? "" : all[i]);
        }
        while (body.Count > 0 && body[^1].Length == 0) body.RemoveAt(body.Count - 1);
        // With no □ line, the fixed sentence is used, so the checkbox always has wording.
        return new ConsentParts(title, body, check.Length > 0 ? check : "위 내용을 읽었으며 개인정보 제3자 제공에 동의합니다.", version);
    }

    /// <summary>동의문 본문의 ■ 줄이 제공받는 자·이용 목적·보유·이용 기간 중 하나로 시작하는지.</summary>
    internal static bool IsKeyLine(string line)
    {
        // Strips ■ and the spaces around it, so lines with or without the marker both match.
        string t = line.TrimStart().TrimStart('■').TrimStart();
        return t.StartsWith("제공받는 자", StringComparison.Ordinal)
            || t.StartsWith("이용 목적", StringComparison.Ordinal)
            || t.StartsWith("보유·이용 기간", StringComparison.Ordinal);
    }

    /// <summary>가입 창의 요금·안내 칸에 넣는 전체 안내.</summary>
    public static string Full(int pricePoints, int freeMonthly = 50) =>
        "■ 전자세금계산서·전자계산서는 ㈜링크허브의 '팝빌' 전자문서 서비스를 통해 발행되고 국세청으로 전송됩니다.\n"
        + "■ 발행하면 우리 사업자 정보와 받는 곳 정보(상호·사업자번호·대표자·주소·업태·종목·이메일)와 품목·금액이 팝빌로 전달됩니다.\n"
        + PriceLine(pricePoints, freeMonthly) + "\n"
        + "■ 연동 가입하면 이 사업자 이름으로 팝빌 연동회원이 만들어지고, 공동인증서(전자세금계산서용)는 팝빌 화면에서 직접 등록합니다.\n"
        + "■ 팝빌 이용약관과 개인정보처리방침이 함께 적용됩니다(아래 링크).";

    /// <summary>요금 한 줄 — 무료 건수가 있으면 그에 맞춰 표시한다.</summary>
    public static string PriceLine(int pricePoints, int freeMonthly) =>
        (freeMonthly > 0
            ? $"■ 요금: 매달 {freeMonthly:#,0}건까지는 무료(요금제 기본 제공)입니다. 그보다 많이 발행하면 그때부터 1건에 {Math.Max(1, pricePoints):#,0}원({Math.Max(1, pricePoints):#,0}P)씩 바로장부 포인트에서 빠집니다."
            : $"■ 요금: 1건에 {Math.Max(1, pricePoints):#,0}원({Math.Max(1, pricePoints):#,0}P)씩 바로장부 포인트에서 빠집니다.")
        + " 발행취소해도 돌아오지 않습니다. 팝빌에 따로 요금을 내지 않습니다.";

    /// <summary>제목·본문(□는 분리)·체크 문구·동의문 버전.</summary>
    internal sealed record ConsentParts(string Title, IReadOnlyList<string> Lines, string CheckText, string VersionLine);
}
