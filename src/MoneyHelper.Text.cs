using System.Text.RegularExpressions;

namespace JalvaTec;

static partial class MoneyHelper
{
    /// <summary>
    /// 붙여 넣은 글을 문자 한 통씩으로 나눠 읽는다. 빈 줄이 한 통의 끝이고, 이미 금액이 나온 통에
    /// 금액이 든 줄이 또 오면 새 통으로 본다. 「2025년 3월 4일」 같은 날짜 제목 줄은 뒤 통들의 날짜가 되고,
    /// [Web발신]·광고 표시 줄은 버린다. 금액을 못 찾은 통 가운데 숫자·거래 낱말이 있는 것은 못 읽은 글로 돌려준다.
    /// </summary>
    internal static (List<MoneyParsed> Items, List<string> Unread) ParseText(string text, DateTime today)
    {
        var a = new BlockState { block = [], context = null, today = today, items = [], unread = [] };
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) { FlushBlock(ref a); continue; }
            if (NoiseLine.IsMatch(line)) continue;
            var heading = DateHeading.Match(line);
            if (heading.Success && TryDate(heading.Groups[1].Value, heading.Groups[2].Value, heading.Groups[3].Value, out var day))
            {
                FlushBlock(ref a);
                a.context = day;
                continue;
            }
            var hasAmount = FindAmount(Clean(line, today).Text) is not null;
            if (hasAmount && a.blockHasAmount) FlushBlock(ref a);
            a.block.Add(line);
            a.blockHasAmount |= hasAmount;
        }
        FlushBlock(ref a);
        return (a.items, a.unread);
    }
}
