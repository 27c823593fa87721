using System.Text;

namespace JalvaTec;

/// <summary>
/// 영수증·주문을 "글"로 보낸 것을 받는다.
///   → 품목이 없는 긁어 보낸 글은 RawReceiptTextGuard가 걸러 "확인 필요"로 묶는다.
///   → 정리한 글은 거래처별로 나눠 검수함에 올린다.
/// 받은 원문은 글(txt)로 보관한다.
/// </summary>
internal static class TextOrderIntake
{
    internal sealed record Result(
        bool RawDump,            // 긁어 보낸 글인가? → "확인 필요"로 묶음
        RawReceiptTextGuard.Verdict Verdict,
        int Sheets,
        int ReadCount,
        string PartnerGuess,
        List<string> SheetNames,
        List<long> ScanIds);

    /// <summary>정리한 글·파일을 검수함에 올린다 (텔레그램 글과 같은 경로).</summary>
    internal static Result Accept(AppDb db, string sender, string text, string mode, string? memo = null)
    {
        // Chat prefixes are stripped before the guard so it judges the message body; null becomes
        // empty.
        text = PastedTextPrep.StripChatPrefixes(text ?? "");

        // 긁어 보낸 글 — 품목이 없는 글은 "확인 필요"로 묶는다
        var verdict = RawReceiptTextGuard.Inspect(text);
        if (verdict.IsRawDump)
        {
            db.SaveTelegramInboxItem(new(
                0, DateTime.Now, sender, SaveRawText(text), "확인 필요",
                "영수증을 그대로 읽은 글 — 정리가 필요합니다", Preview(text), mode,
                MobileInbox.SourceOfSender(sender)));
            return new Result(true, verdict, 0, 0, "", new(), new());
        }

        // 내보낸 파일 또는 짝지은 글 — 한 글에 거래처가 여럿일 수 있다
        var sheets = PastedReceiptSplitter.Split(text);
        string partner = "";
        int read = 0;
        var names = new List<string>();
        var ids = new List<long>();

        foreach (var sheet in sheets)
        {
            var (_, id, p, items) = TelegramService.AcceptTextOrder(db, sender, sheet.Text, mode, memo);
            ids.Add(id);
            // Take the larger of the two counts so a list of bare item names still counts; sales
            // skip the purchase parser.
            int n = Math.Max(items.Count,
                mode == "sale" ? 0 : PurchaseTextParser.Parse(sheet.Text).Count);   // 품목명만 나열한 글도 센다
            read += n;
            // The reported partner is the first non-empty one across sheets.
            if (partner.Length == 0) partner = p;
            names.Add($"{(p.Length > 0 ? p : sheet.PartnerHint.Length > 0 ? sheet.PartnerHint : "거래처 미상")} {n}품목");
        }
        return new Result(false, verdict, sheets.Count, read, partner, names, ids);
    }

    /// <summary>폰에 돌려보낼 안내.</summary>
    internal static string PhoneNote(Result r, string mode)
    {
        if (r.RawDump)
            return "영수증을 글자로 긁은 글 — 사진으로 다시 보내 주세요";
        string kind = mode == "sale" ? "매출" : "매입";
        if (r.ReadCount == 0)
            return kind + " 검수함 · 글 · 품목 자동인식 안 됨 (PC에서 정리)";
        return kind + " 검수함 · 글 · " + string.Join(", ", r.SheetNames);
    }

    /// <summary>받은 글을 글(txt)로 보관한다.</summary>
    internal static string SaveRawText(string text)
    {
        try
        {
            // A failed archive write yields an empty file name instead of throwing, so the inbox
            // item is still saved.
            string file = ReceiptArchiveService.SaveBytes(Encoding.UTF8.GetBytes(text), ".txt");
            return Path.GetFileName(file);
        }
        catch { return ""; }
    }

    internal static string Preview(string text)
    {
        var head = string.Join(" / ",
            text.Replace("\r", "").Split('\n').Take(3));
        // The first three lines are joined by " / " and cut at 120 characters plus an ellipsis, so
        // a 200-character head becomes 121.
        return head.Length <= 120 ? head : head[..120] + "…";
    }
}
