using System.Net.Http;

namespace JalvaTec;

/// <summary>
/// 약관·처리방침 동의 기록 — 이 PC에 먼저 적고(legal.ack), 서버에 보내지 못한 것은 표시해 두었다가(legal.ack_pending)
/// 다음 시작 때 다시 보낸다.
/// </summary>
internal static class LegalAck
{
    internal const string AckKey = "legal.ack";
    internal const string PendingKey = "legal.ack_pending";

    /// <summary>지금 판에 동의했는지.</summary>
    public static bool Current(AppDb db) => db.GetSetting(AckKey, "").StartsWith(LegalDocs.Version + "|", StringComparison.Ordinal);

    /// <summary>동의를 적고 서버로 보낸다(기다리지 않음).</summary>
    public static void Record(AppDb db)
    {
        db.SaveSetting(AckKey, LegalDocs.Version + "|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        db.SaveSetting(PendingKey, "1");
        _ = SendAsync(db);
    }

    /// <summary>보내지 못한 동의가 있으면 다시 보낸다.</summary>
    public static void ResendOnStart(AppDb db)
    {
        if (db.GetSetting(PendingKey, "") == "1") _ = SendAsync(db);
    }

    internal static async Task<bool> SendAsync(AppDb db)
    {
        var ack = db.GetSetting(AckKey, "").Split('|');
        if (ack.Length < 2) return false;
        try
        {
            using var _ = await PhoneLink.PostAsync(db, "/pt/legal-ack", new { version = ack[0], agreed_at = ack[1] }, 15);
            db.SaveSetting(PendingKey, "");
            return true;
        }
        // Offline or unregistered: stays pending for the next start.
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return false; }
    }
}
