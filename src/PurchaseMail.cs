/*
 * Tracks how many first-time-sender mails wait for approval and how many of those the user was
 * already told about, so a notice appears only for newly arrived mail. CallAsync posts an action
 * to the phone server's mail endpoint and refreshes that count from the reply.
 */
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec;

/// 매입 메일: 처음 온 주소에서 들어와 허용을 기다리는 메일을 폰 쪽 서버와 주고받는다.
internal static class PurchaseMail
{
    /// <summary>
    /// Held count at the last notice. SetHeld keeps it at or below Held.
    /// </summary>
    private static int _told;

    /// <summary>허용을 기다리는 메일 수.</summary>
    public static int Held { get; private set; }

    internal static void SetHeld(int n)
    {
        // Negative counts are clamped to zero.
        Held = Math.Max(0, n);
        if (Held < _told) _told = Held; // 받아서 치운 만큼 내린다
    }

    /// 창이 다시 앞으로 올 때: 새로 들어온 만큼만 한 번 짚고 끊는다(매 틱마다 새지 않게).
    internal static bool HasNews => Held > _told;

    /// 새로 들어온 것이 있으면 안내 문구를 돌려주고 본 것으로 친다. 없으면 빈 문자열.
    internal static string TakeNotice()
    {
        if (Held <= _told) return "";
        _told = Held;
        return $"📧 처음 온 주소의 메일 {Held}통이 허용을 기다립니다\n→ [매입 수신함]의 [매입 메일]에서 확인하세요";
    }

    public static async Task<MailState> CallAsync(AppDb db, string action,
        string id = "", string addr = "", bool always = false)
    {
        using JsonDocument j = await PhoneLink.PostAsync(db, "/m/pc/mail",
            new { action, id, addr, always },
            action == "accept" ? 90 : 20); // 수령은 바로잡기까지 걸릴 수 있다
        // The server reply sets Held, and the next line marks all of it as seen, so HasNews turns
        // false after any call.
        MailState st = MailState.From(j.RootElement);
        SetHeld(st.Held.Count);
        _told = Held; // 창 안에서 보고 있는데 알림이 뜨면 읽은 줄 안다
        // The setting is written only when it is not already "1".
        if (st.On && db.GetSetting("phone.inbox_enabled", "") != "1")
            db.SaveSetting("phone.inbox_enabled", "1");
        // 매입 메일이 켜져 있으면 백그라운드 연결도 켠다
        if (st.On && PhoneLink.FakeServerForTest == null) PhoneLink.StartIfEnabled(db);
        return st;
    }
}

internal sealed record MailHeld(string Id, DateTime At, string Sender, bool Verified, string Subject, int Files);
internal sealed record MailSender(string Addr, DateTime? Last, int Count);
