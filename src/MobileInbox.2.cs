/*
 * Classifies purchase-inbox items by where they came from and builds the labels and arrival
 * notices shown for them. SourceOf is the common entry point: it uses the item's stored Source
 * when present, and otherwise infers one from the memo and sender. SourceLabel, IsOrderInboxItem
 * and ArrivalMessages all go through SourceOf, so rows without a stored source still land in the
 * right group. The constants are the source keys and the fixed sender and memo texts that this
 * inference compares against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 매입 수신함 공용 라벨(WPF '폰 수신함' 대체).
/// 출처(폰/텔레그램/와이파이)·메모·도착 알림.
/// </summary>
static class MobileInbox
{
    public const string Title = "매입 수신함";
    public const string SourcePhone = "phone";
    public const string SourceTelegram = "telegram";
    public const string SourceWifi = "wifi";
    public const string SourcePc = "pc";
    public const string PcSender = "이 PC";
    public const string PcMemoPrefix = "PC ";
    public const string SourceXdoc = "xdoc";     // 거래처 명세서 연동(XDoc REST)
    public const string SourceGroupBuy = "groupbuy"; // 공동구매 초대(링크 제출 → 적용)
    public const string SourceHht = "hht";       // PDA(iData ScanClient) 매입 — 받으면 즉시 자동저장
    public const string SourcePo = "po";         // 본사 발주(PO) 회신 — 판매점에 자동 생성된 매입명세 카드
    public const string SourceCo = "corder";     // 매출처(판매점)→매장 발주(구 창고) 앱 주문
    public const string SourcePoSale = "po-sale"; // 대리점→본사 매출 회신(POSALE) — 폰 초대 처리 시 초안 카드
    public const string PhoneSender = "바로장부 폰";
    public const string WifiMemo = "폰 업로드";
    /// <summary>
    /// Matches memos that begin with the phone prefix followed by two-digit groups in the form
    /// dd-dd dd:dd; such a memo marks a phone upload even when the sender differs.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex PhoneMemoRe =
        new("^폰 \\d{2}-\\d{2} \\d{2}:\\d{2}", RegexOptions.Compiled);
    /// <summary>
    /// Source keys whose items count as order-inbox items; xdoc, groupbuy and po are not included.
    /// </summary>
    static readonly HashSet<string> OrderInboxSources = new()
    {
        SourcePhone, SourceTelegram, SourceWifi, SourcePc, SourceCo, SourcePoSale, SourceHht
    };

    /// <summary>신규 메시지 발신자명 → 수신함 출처(미분류 행은 보내는사람으로 판별).</summary>
    public static string SourceOfSender(string sender)
        => sender == PhoneSender ? SourcePhone : SourceTelegram;

    /// <summary>출처가 비어 있어도 보내는사람·메모로 폰 업로드를 판별합니다.</summary>
    public static bool IsOrderInboxItem(TelegramInboxItem item)
    {
        // Both conditions are required: the item's mode must be "sale", and its resolved source
        // must be in OrderInboxSources.
        if (item.Mode != "sale") return false;
        return OrderInboxSources.Contains(SourceOf(item));
    }

    public static string SourceOf(TelegramInboxItem item)
    {
        if (!string.IsNullOrEmpty(item.Source)) return item.Source;
        var memo = item.Memo ?? "";
        if (memo == WifiMemo) return SourceWifi;
        if (item.Sender == PhoneSender || PhoneMemoRe.IsMatch(memo)) return SourcePhone;
        // A sample memo resolves to an empty source, which SourceLabel shows as "기타" and which is
        // not an order-inbox source.
        return memo == "샘플" ? "" : SourceTelegram;
    }

    public static string SourceLabel(string source) => source switch
    {
        SourcePhone => "📱 폰",
        SourceTelegram => "✈ 텔레그램",
        SourceWifi => "📶 와이파이",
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
        var src = SourceOf(item);
        var baseLabel = SourceLabel(src);
        // Only xdoc items get the trimmed sender appended to their label, so that different
        // trading partners can be told apart.
        if (src == SourceXdoc && !string.IsNullOrWhiteSpace(item.Sender))
            return baseLabel + " · " + item.Sender.Trim();
        return baseLabel;
    }

    public static List<string> ArrivalMessages(IEnumerable<TelegramInboxItem> arrived)
    {
        static int Order(string key)
        {
            // Fixes the order of the notices; any source not listed here, such as pc, gets
            // order.Length and sorts after the empty key.
            var order = new[] { SourcePhone, SourceTelegram, SourceWifi, SourceXdoc, SourceGroupBuy, SourceHht, SourcePo, SourceCo, SourcePoSale, "" };
            int i = Array.IndexOf(order, key);
            return i < 0 ? order.Length : i;
        }
        var messages = new List<string>();
        foreach (var group in arrived.GroupBy(SourceOf).OrderBy(g => Order(g.Key)))
        {
            // Group-buy, customer-order, PO, PO-sale and PDA groups each produce one count-only
            // message and skip the file-name counting below.
            if (group.Key == SourceGroupBuy)
            {
                messages.Add($"🛒 공동구매 초대 {group.Count()}건이 도착했습니다");
                continue;
            }
            if (group.Key == SourceCo)
            {
                messages.Add($"📝 매출처 주문 {group.Count()}건이 도착했습니다 — 고객 주문함에서 확인해 주세요");
                continue;
            }
            if (group.Key == SourcePo)
            {
                messages.Add($"📦 발주 회신 {group.Count()}건이 도착했습니다 — 매입입력(자동)에서 확인해 주세요");
                continue;
            }
            if (group.Key == SourcePoSale)
            {
                messages.Add($"📦 회신 매출 초안 {group.Count()}건 — 매출 입력(자동)에서 품목 연결 후 저장해 주세요");
                continue;
            }
            if (group.Key == SourceHht)
            {
                messages.Add($"📟 PDA 매입 {group.Count()}건이 도착했습니다");
                continue;
            }
            // Items without a file name are counted as "#Id"; file names are de-duplicated
            // case-insensitively, so one file that arrives twice counts once.
            var labels = group.Select(x => string.IsNullOrEmpty(x.FileName)
                ? $"#{x.Id}"
                : x.FileName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (group.Key == SourceXdoc || group.Key == SourceGroupBuy)
            {
                messages.Add($"{SourceLabel(group.Key)} {labels.Count}건이 도착했습니다");
                continue;
            }
            // Every label that does not end in .txt counts as a photo, including the "#Id"
            // placeholders; for example a.jpg, b.TXT and #7 give two photos and one text.
            int photos = labels.Count(f => !f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase));
            int texts = labels.Count - photos;
            var parts = new List<string>();
            if (photos > 0) parts.Add($"사진 {photos}장");
            if (texts > 0) parts.Add($"글 {texts}건");
            if (parts.Count == 0) continue;
            var rawLabel = SourceLabel(group.Key);
            // The plain "기타" label is replaced with a wording for an unknown route, so the notice
            // reads as a location.
            var label = rawLabel == "기타" ? "📥 기타 경로" : rawLabel;
            messages.Add($"{label}에서 {string.Join("·", parts)}이 도착했습니다");
        }
        return messages;
    }
}
