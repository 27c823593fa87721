/*
 * Works out which channel an inbox item arrived through, gives that channel a display label, and
 * builds short arrival notices. SourceOf prefers an item's explicit Source. When there is none, it
 * infers the channel from the memo and sender. IsOrderInboxItem, SourceLabel and ArrivalMessages
 * all depend on it. ArrivalMessages groups new items by channel, sorts the groups by a fixed rank,
 * and writes one line per group, either a plain count or a split into photos and texts.
 */
using System.Text.RegularExpressions;

namespace JalvaTec;

// 모바일 수신함.
internal static class MobileInbox
{
    public const string Title = "매입 수신함";

    public const string SourcePhone = "phone";
    public const string SourceTelegram = "telegram";
    public const string SourceWifi = "wifi";
    public const string SourcePc = "pc";
    public const string PcSender = "이 PC";
    public const string PcMemoPrefix = "PC ";
    public const string SourceMail = "mail";
    public const string MailSenderPrefix = "메일 ";
    public const string SourceAgent = "agent";
    public const string AgentSenderPrefix = "AI ";
    public const string SourceXdoc = "xdoc";
    public const string SourceGroupBuy = "groupbuy";
    public const string SourceHht = "hht";
    public const string SourcePo = "po";
    public const string SourceCo = "corder";
    public const string SourcePoSale = "po-sale";
    public const string PhoneSender = "바로장부 폰";
    public const string WifiMemo = "폰 업로드";
    /// <summary>
    /// Xdoc, groupbuy and po are not in this set, so sale items from those channels never count as
    /// order inbox items.
    /// </summary>
    private static readonly HashSet<string> OrderInboxSources = new() { SourcePhone, SourceTelegram, SourceWifi, SourcePc, SourceCo, SourcePoSale, SourceHht, SourceMail, SourceAgent };
    // 폰 메모는 "폰 05-20 12:00" 형태 — 이 형태면 폰 수신함으로 분류한다.
    private static readonly Regex PhoneMemoRe = new(@"^폰 \d{2}-\d{2} \d{2}:\d{2}", RegexOptions.Compiled);

    // 보낸 이 이름으로 경로를 정한다.
    public static string SourceOfSender(string sender) =>
        sender == PhoneSender ? SourcePhone :
        sender.StartsWith(MailSenderPrefix, StringComparison.Ordinal) ? SourceMail :
        SourceTelegram;

    /// <summary>
    /// Both conditions are required: the item's Mode must be exactly "sale" and its resolved source
    /// must be in the set above.
    /// </summary>
    public static bool IsOrderInboxItem(TelegramInboxItem item) => item.Mode == "sale" && OrderInboxSources.Contains(SourceOf(item));

    public static string SourceOf(TelegramInboxItem item)
    {
        // A non-empty stored Source always wins, even when the memo or sender would point to
        // another channel.
        if (!string.IsNullOrEmpty(item.Source)) return item.Source;
        string memo = item.Memo ?? "";
        // The checks run in order: the exact upload memo means wifi, then the phone sender name or
        // the phone memo pattern means phone, then the sample memo, and anything else counts as
        // telegram.
        if (memo == WifiMemo) return SourceWifi;
        if (item.Sender == PhoneSender || PhoneMemoRe.IsMatch(memo)) return SourcePhone;
        // An empty source has no label of its own and falls to "기타".
        if (memo == "샘플") return "";
        return SourceTelegram;
    }

    public static string SourceLabel(string source) => source switch
    {
        SourcePhone => "📱 폰",
        SourceTelegram => "✈ 텔레그램",
        SourceWifi => "📶 와이파이",
        SourceMail => "📧 메일",
        SourceAgent => "🤖 AI",
        SourcePc => "💻 PC",
        SourceXdoc => "📨 거래처 명세서",
        SourceGroupBuy => "🛒 공동구매",
        SourceHht => "📟 PDA",
        SourcePo => "📦 발주 회신",
        SourceCo => "📝 매출처 주문",
        SourcePoSale => "📦 회신 매출 초안",
        _ => "기타",
    };

    public static string SourceLabel(TelegramInboxItem item)
    {
        string source = SourceOf(item);
        string label = SourceLabel(source);
        // Only supplier statements get the sender's trimmed name appended after " · "; a blank
        // sender leaves the plain label.
        return source == SourceXdoc && !string.IsNullOrWhiteSpace(item.Sender)
            ? label + " · " + item.Sender.Trim()
            : label;
    }

    // 도착 토스트용 — 경로별로 묶어 사진·글을 나눴다.
    public static List<string> ArrivalMessages(IEnumerable<TelegramInboxItem> arrived)
    {
        // The empty key ranks last among the listed keys; any key not listed, such as pc, ranks
        // after it at order.Length.
        string[] order = { SourcePhone, SourceTelegram, SourceWifi, SourceMail, SourceAgent, SourceXdoc, SourceGroupBuy, SourceHht, SourcePo, SourceCo, SourcePoSale, "" };
        int Rank(string key) { int i = Array.IndexOf(order, key); return i < 0 ? order.Length : i; }
        var result = new List<string>();
        // OrderBy is stable, so groups with the same rank keep the order in which their first item
        // appeared.
        foreach (var g in arrived.GroupBy(SourceOf).OrderBy(g => Rank(g.Key)))
        {
            if (g.Key == SourceGroupBuy)
                result.Add($"🛒 공동구매 초대 {g.Count()}건이 도착했습니다");
            else if (g.Key == SourceCo)
                result.Add($"{SourceLabel(g.Key)} {g.Count()}건이 도착했습니다 — 고객 주문함에서 확인해 주세요");
            else if (g.Key == SourcePo)
                result.Add($"{SourceLabel(g.Key)} {g.Count()}건이 도착했습니다 — 매입입력(자동)에서 확인해 주세요");
            else if (g.Key == SourcePoSale)
                result.Add($"{SourceLabel(g.Key)} {g.Count()}건 — 매출 입력(자동)에서 품목 연결 후 저장해 주세요");
            else if (g.Key == SourceHht)
                result.Add($"📟 PDA 매입 {g.Count()}건이 도착했습니다");
            else if (g.Key == SourceAgent)
                result.Add($"🤖 AI가 보낸 건 {g.Count()}건이 도착했습니다");
            else
            {
                // File names are deduplicated case-insensitively, and items without a file name
                // use "#" plus their Id, so these channels report distinct files rather than raw
                // item counts.
                var names = g.Select(x => string.IsNullOrEmpty(x.FileName) ? "#" + x.Id : x.FileName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (g.Key is SourceXdoc or SourceGroupBuy)
                    result.Add($"{SourceLabel(g.Key)} {names.Count}건이 도착했습니다");
                else
                {
                    // Any name not ending in .txt counts as a photo, e.g. "a.jpg", "A.JPG" and
                    // "b.txt" collapse to two names: 1 photo and 1 text.
                    int photos = names.Count(f => !f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
                    int texts = names.Count - photos;
                    var parts = new List<string>();
                    if (photos > 0) parts.Add("사진 " + photos + "장");
                    if (texts > 0) parts.Add("글 " + texts + "건");
                    if (parts.Count > 0)
                    {
                        string label = SourceLabel(g.Key);
                        // The "기타" label is replaced with wording for an unknown route, and the
                        // parts are joined with "·".
                        result.Add((label == "기타" ? "📥 기타 경로" : label) + "에서 " + string.Join("·", parts) + "이 도착했습니다");
                    }
                }
            }
        }
        return result;
    }
}
