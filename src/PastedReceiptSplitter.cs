using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 붙여넣은 글이 여러 장부가 합쳐진 것이면 머리선([공급자:/[공급받는자:/[대상:)과 줄긋기로 장부마다 나눈다.
/// </summary>
internal static class PastedReceiptSplitter
{
    // 거래명세서 본문 머리선([공급자:/[공급받는자:/[대상:, 괄호 표기 포함).
    private static readonly Regex HeadLine = new(@"^\s*[\[(]\s*(공급자|공급받는자|대상)\s*[:：]", RegexOptions.Compiled);
    /// <summary>
    /// Divider lines themselves are never kept in any sheet's text.
    /// </summary>
    private static readonly Regex Divider = new(@"^\s*([-=*_]\s*){3,}$", RegexOptions.Compiled);

    // 머리 문구([공급자: …] 등)를 지운 뒤에도 남는 글이 있는지 보려고 쓴다.
    private static readonly Regex PartyOnly = new(@"\[\s*(공급자|공급받는자|대상)\s*[:：][^\]]*\]", RegexOptions.Compiled);

    // 일자·검사([납기: …]·[입고: …]·[검증: …]) 같은 조각은 거래 칸이 아니라 딸려 온 기록이다.
    private static readonly Regex MetaOnly =
        new(@"^\s*\[\s*(입고\s*일자?|납품\s*일자?|배송\s*일자?|납기\s*일?|발주\s*일자?|날짜|검증|확인|검사)\s*[:：][^\]]*\]\s*$", RegexOptions.Compiled);

    /// <summary>저장 한 칸 = 거래처 표기(머리선) + 글. Split의 결과는 이 형태다.</summary>
    public sealed record Sheet(string PartnerHint, string Text, string BuyerHint = "");

    /// <summary>글을 장부 칸으로 나눈다 — 한 장부(글 조각=거래처 표기 1개+내용)가 둘 이상이면 둘 이상의 칸.</summary>
    public static List<Sheet> Split(string text)
    {
        var chunks = new List<List<string>>();
        var cur = new List<string>();
        foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
        {
            if (Divider.IsMatch(line))
            {
                // A divider closes the current piece only once it has content. Tag or date lines
                // seen before it carry into the next piece, and repeated dividers make no empty
                // sheets.
                if (HasContent(cur)) { chunks.Add(cur); cur = new(); }
            }
            else
            {
                // A header line starts a new sheet only after content, so consecutive [공급자:] and
                // [공급받는자:] lines stay in one sheet.
                if (HeadLine.IsMatch(line) && HasContent(cur)) { chunks.Add(cur); cur = new(); }
                cur.Add(line);
            }
        }
        if (HasContent(cur)) chunks.Add(cur);
        return chunks.Select(x => new Sheet(PartnerOf(x), string.Join("\n", x).Trim(), PastedPartyNames.Extract(string.Join("\n", x)).Buyer)).Where(x => x.Text.Length > 0).ToList();
    }

    private static bool HasContent(List<string> lines) =>
        lines.Any(x => !Divider.IsMatch(x) && !MetaOnly.IsMatch(x) && CornerTools.BracketSection(x).Length == 0 && PartyOnly.Replace(x, " ").Trim().Length > 0);

    /// <summary>그 장부가 가리키는 거래처 표기(머리선의 법인명 — 공급자·대상·공급받는자 순) — 여러 장부를 나눌 때 쓴다.</summary>
    private static string PartnerOf(List<string> lines)
    {
        var p = PastedPartyNames.Extract(string.Join("\n", lines));
        // The order here is supplier, target, buyer, and our company name is not checked. This
        // differs from ChooseFor.
        return p.Supplier.Length > 0 ? p.Supplier : p.Target.Length > 0 ? p.Target : p.Buyer;
    }
}
