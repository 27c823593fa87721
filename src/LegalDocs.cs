using System.Reflection;

namespace JalvaTec;

/// <summary>
/// 프로그램에 함께 싣는 약관·개인정보 처리방침·동의문(src/Legal/*.txt, 어셈블리 리소스 "Legal.파일명").
/// </summary>
internal static class LegalDocs
{
    /// <summary>약관·처리방침의 현재 판 — 바뀌면 다시 안내하고 동의를 받는다.</summary>
    public const string Version = "legal-2026-01";

    /// <summary>전자(세금)계산서 발행 전 개인정보 제3자 제공 동의문.</summary>
    public static string PopbillConsent => Load("popbill_consent.txt");

    public static string FileOf(LegalDoc doc) => doc == LegalDoc.Privacy ? "privacy.md" : "terms.md";

    public static string Title(LegalDoc doc) => doc == LegalDoc.Privacy ? "개인정보 처리방침" : "이용약관";

    /// <summary>리소스 글. 없으면 "" — 호출한 화면이 빈 문서를 보여 줄 뿐 멈추지 않는다.</summary>
    public static string Load(string fileName)
    {
        using var s = typeof(LegalDocs).Assembly.GetManifestResourceStream("Legal." + fileName);
        if (s == null) return "";
        using var r = new StreamReader(s, System.Text.Encoding.UTF8);
        return r.ReadToEnd().Replace("\r\n", "\n");
    }
}
