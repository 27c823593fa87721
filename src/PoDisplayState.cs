namespace JalvaTec;

/// <summary>
/// 발주 행 표시 상태. 날짜·업체별로 설정 키(po.display.*)에 복사·리셋·기준선을 저장한다.
/// </summary>
internal static class PoDisplayState
{
    /// <summary>
    /// Keys are scoped per day, partner and part, for example
    /// po.display.&lt;yyyy-MM-dd&gt;.&lt;pid&gt;.copied, so each day's state stays separate.
    /// </summary>
    private static string Key(DateTime date, long pid, string part) => $"po.display.{date:yyyy-MM-dd}.{pid}.{part}";

    internal static bool Copied(AppDb db, DateTime date, long pid) =>
        db.GetSetting(Key(date, pid, "copied"), "") == "1";

    internal static void MarkCopied(AppDb db, DateTime date, long pid)
    {
        db.SaveSetting(Key(date, pid, "copied"), "1");
        // Copying clears an earlier reset flag, so that flag cannot later blank out the row.
        db.SaveSetting(Key(date, pid, "reset"), "");
    }

    /// <summary>"처리 완료" — 지금까지의 회신 번호를 기준선으로 잡고 복사 표시를 지운다.
    /// 기준선을 잡지 않으면 방금 처리한 발주가 [회신 접수]로 뜬다.</summary>
    internal static void Reset(AppDb db, DateTime date, long pid)
    {
        // With no sent record for this partner, or no reply number, the baseline is 0.
        var baseline = (db.GetPoSent(date).FirstOrDefault(s => s.PartnerId == pid)?.RepliedRev) ?? 0;
        db.SaveSetting(Key(date, pid, "floor"), baseline.ToString(System.Globalization.CultureInfo.InvariantCulture));
        db.SaveSetting(Key(date, pid, "copied"), "");
        db.SaveSetting(Key(date, pid, "reset"), "1");
    }

    /// <summary>한 발주의 처리 상태 문구. 취소(po.cancelled)·회신 대기 기준(po.reply_pending)과
    /// 리셋 기준선(floor)을 함께 본다.</summary>
    internal static string Reply(AppDb db, DateTime date, long pid, PoSent? sent)
    {
        // Without an order id there is nothing to track, so the row shows no status.
        if (sent is null || sent.OrderId.Length == 0) return "";
        if (db.GetSetting("po.cancelled." + sent.OrderId, "") == "1") return "발주 취소";
        // Missing or unparsable values leave 0, so any reply number above 0 counts.
        int.TryParse(db.GetSetting(Key(date, pid, "floor"), ""), out var f);
        int.TryParse(db.GetSetting("po.reply_pending." + sent.OrderId, ""), out var rp);
        // A reply counts as new only when it is above both the reset floor and the pending
        // baseline.
        if (sent.RepliedRev > Math.Max(f, rp)) return "회신 접수";
        if (Copied(db, date, pid)) return "회신 대기";
        // After a reset, an untouched row stays blank instead of going back to link ready.
        return db.GetSetting(Key(date, pid, "reset"), "") == "1" ? "" : "링크 준비";
    }
}
