/*
 * Builds a KakaoTalk message from raw order text whose footer carries the order number, and reads
 * that number back to locate the order. MessageText writes the footer; StripFooter removes it;
 * Find extracts it with No. FetchOrder and FindLocal block for at most 18 seconds on network
 * calls, and FindLocal checks the local database both before and after one poll.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 카카오톡으로 받은 주문서 텍스트 — 전송문 하단의 "🔢 바로장부 주문번호" 줄을 보고 그 주문을
/// 곧바로 찾는다(고객 주문함에 쌓인 주문이면 로컬에서, 아직이면 링크 서버를 캐는 동안).
/// </summary>
static class KakaoOrderNo
{
    /// <summary>
    /// Captures 8 to 16 hex digits after the phrase, e.g. "🔢 바로장부 주문번호 1a2b3c4d" gives "1a2b3c4d".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex No = new(@"바로장부\s*주문번호\s*([0-9a-fA-F]{8,16})\b", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Lines starting with "※" are notes; every other non-blank line is an item. Returns null
    /// without an order-number note, and returns unrecognised notes as extras.
    /// </summary>
    public static (string text, List<string> lines)? MessageText(string customer, DateTime day, string raw, string receiver)
    {
        var orderNo = "";
        var deliveryMemo = "";
        var isExtra = false;
        var items = new List<string>();
        var retItems = new List<string>();
        var extras = new List<string>();
        foreach (var bn in raw.Replace("\r", "").Split('\n')) {
            var line = bn.Trim();
            if (line.Length == 0)
                continue;
            if (line.StartsWith("※", StringComparison.Ordinal)) {
                var note = line[1..].Trim();
                if (note.StartsWith("주문 번호", StringComparison.Ordinal)) {
                    // A later order-number note overwrites an earlier one.
                    orderNo = note["주문 번호".Length..].Trim();
                } else if (note.StartsWith("전할 말:", StringComparison.Ordinal)) {
                    deliveryMemo = note["전할 말:".Length..].Trim();
                } else if (note.StartsWith("주문 링크로 받은 주문", StringComparison.Ordinal)) {
                    // The link-origin note goes into neither the text nor extras.
                    continue;
                } else if (note.StartsWith("↩ 반품:", StringComparison.Ordinal)) {
                    var rt = note["↩ 반품:".Length..].Trim();
                    // Cuts a trailing " [r:" tag; rc > 0 keeps a tag at position 0.
                    var rc = rt.LastIndexOf(" [r:", StringComparison.Ordinal);
                    rt = rc > 0 ? rt[..rc] : rt;

                    // "목살 (2.5) · 파손" becomes "· 목살 2.5 — 파손"; unmatched text keeps only the
                    // bullet.
                    var m = System.Text.RegularExpressions.Regex.Match(rt, @"^(.*\S)\s*\(([0-9.]+)\)\s*·\s*(.+)$");
                    retItems.Add(m.Success ? "· " + m.Groups[1].Value + " " + m.Groups[2].Value + " — " + m.Groups[3].Value
                                     : "· " + rt);
                } else {
                    // Any "➕ 추가 주문" note switches the header to an additional order, and the note
                    // is still kept in extras.
                    isExtra |= note.StartsWith("➕ 추가 주문", StringComparison.Ordinal);
                    extras.Add(note);
                }
                continue;
            }
            {
                // "삼겹살 (3)" becomes "· 삼겹살 3".
                var m = System.Text.RegularExpressions.Regex.Match(line, @"^(.*\S)\s*\(([0-9.]+)\)$");
                items.Add(m.Success ? "· " + m.Groups[1].Value + " " + m.Groups[2].Value : "· " + line);
            }
        }
        if (orderNo.Length == 0) return null;
        var b = new System.Text.StringBuilder();
        b.Append("📥 ").Append(customer).Append(isExtra ? " 추가 주문" : " 주문").Append('\n');
        b.Append("받는 곳: ").Append(receiver).Append('\n');
        b.Append("납품 요청일: ").Append(day.ToString("M월 d일(ddd)", new System.Globalization.CultureInfo("ko-KR"))).Append("\n\n");
        foreach (var it in items)
            b.Append(it).Append('\n');
        if (retItems.Count > 0) {
            b.Append("\n[반품]\n");
            foreach (var ri in retItems)
                b.Append(ri).Append('\n');
        }
        b.Append('\n');
        if (deliveryMemo.Length > 0)
            b.Append("💬 ").Append(deliveryMemo).Append('\n');
        // This line matches No, so Find reads it back and StripFooter removes it.
        b.Append("🔢 바로장부 주문번호 ").Append(orderNo).Append('\n');
        b.Append("(바로장부 납품주문서)");
        return (b.ToString(), extras);
    }

    /// <summary>
    /// Drops every line matching No, plus the exact closing marker line.
    /// </summary>
    internal static string StripFooter(string text) => string.Join("\n", text.Replace("\r", "").Split('\n')
                                                                                 .Where(l => !No.IsMatch(l) && l.Trim() != "(바로장부 납품주문서)"));

    internal static string Find(string? text) {
        var m = No.Match(text ?? "");
        // Returns an empty string when there is no match or the text is null.
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
    }

    /// <summary>주문번호로 주문 본문을 가져온다 — FindOrderAsync는 네트워크를 타므로 잠깐 멈추게.</summary>
    internal static JsonElement? FetchOrder(AppDb db, string no) {
        try {
            var t = Task.Run(() => StoreOrderLink.FindOrderAsync(db, no));
            // A timeout returns null while the task keeps running; a faulted task makes Wait throw
            // AggregateException, which also yields null.
            return t.Wait(TimeSpan.FromSeconds(18)) ? t.Result : null;
        } catch (AggregateException) {
            return null;
        }
    }

    /// <summary>
    /// 바로장부 주문번호로 그 주문(고객 주문함의 한 건)을 찾는다. 없으면 링크 서버를 한 번 캐서 주문함을
    /// 먼저 채운 다음 다시 찾는다.
    /// </summary>
    internal static (long id, string partner)? FindLocal(AppDb db, string no) {
        var got = db.FindCustomerOrderByCoOrderId(no);
        if (got != null)
            return got;
        try {
            // A timed-out or failed poll still falls through to the second lookup.
            Task.Run(() => StoreOrderLink.PollOnceAsync(db)).Wait(TimeSpan.FromSeconds(18));
        } catch (AggregateException) {
        }
        return db.FindCustomerOrderByCoOrderId(no);
    }
}
