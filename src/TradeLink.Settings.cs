using System.Text.Json;

namespace JalvaTec;

// 거래처 연결 칸(환경설정)이 부르는 상태 조회·켜기·끄기·허용/막기·설정 바꾸기.
internal static partial class TradeLink
{
    /// <summary>
    /// 서버의 연결 상태(시험 대상 여부·상대 목록·대기 수·받는 방식)를 받아 설정에 적는다.
    /// minGap 을 주면 그 시간 안에 이미 받았을 때 다시 부르지 않는다.
    /// </summary>
    public static async Task RefreshStateAsync(AppDb db, TimeSpan? minGap = null)
    {
        if (minGap is { } gap && DateTime.Now - _lastStatusRefresh < gap) return;
        var (status, text) = await Transport(db, "/x/pc/state", new { biz = ScanChecks.Digits(Company(db, "business_number")) }).ConfigureAwait(false);
        if (status != 200) throw new InvalidOperationException(PhoneLink.ServerMessage(status, text));
        using var doc = JsonDocument.Parse(text);
        var r = doc.RootElement;
        if (r.TryGetProperty("allowed", out var allowed))
            db.SaveSetting(AllowedKey, allowed.ValueKind == JsonValueKind.True ? "1" : "");
        if (r.TryGetProperty("links", out var links) && links.ValueKind == JsonValueKind.Array)
            db.SaveSetting(LinksKey, links.GetRawText());
        if (r.TryGetProperty("pending", out var pending) && pending.TryGetInt32(out var n))
            db.SaveSetting(PendingKey, n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (r.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } mode)
            db.SaveSetting(ModeKey, mode);
        _lastStatusRefresh = DateTime.Now;
    }

    /// <summary>동의한 매장에서 보내기·받기를 모두 켠다.</summary>
    public static Task TurnOnAsync(AppDb db)
    {
        if (!HasConsent(db)) throw new InvalidOperationException("먼저 거래처 명세서 주고받기 안내에 동의해 주세요.");
        return SetAsync(db, true, true, null, null);
    }

    /// <summary>보내기·받기를 모두 끄고, 아직 전달되지 않은 명세서는 서버에서 지운다.</summary>
    public static async Task WithdrawAsync(AppDb db)
    {
        var (status, text) = await Transport(db, "/x/pc/withdraw", new { }).ConfigureAwait(false);
        if (status != 200) throw new InvalidOperationException(PhoneLink.ServerMessage(status, text));
        db.SaveSetting(SendKey, "");
        db.SaveSetting(ReceiveKey, "");
        Stop();
        await RefreshStateAsync(db).ConfigureAwait(false);
    }

    /// <summary>보내려는 상대 한 곳을 받기(allow)·막기(block)로 정한다.</summary>
    public static async Task DecideAsync(AppDb db, string action, string? peer, string? biz = null)
    {
        await DecideOnlyAsync(db, action, peer, biz).ConfigureAwait(false);
        await RefreshStateAsync(db).ConfigureAwait(false);
    }

    /// <summary>보내기·받기·받는 방식·이 PC에서 받기 가운데 준 것만 바꾼다(null 은 그대로).</summary>
    public static async Task SetAsync(AppDb db, bool? send, bool? receive, string? mode, bool? recvHere)
    {
        var (status, text) = await Transport(db, "/x/pc/set", new { send, receive, mode, recvHere }).ConfigureAwait(false);
        if (status != 200) throw new InvalidOperationException(PhoneLink.ServerMessage(status, text));
        if (send is { } s) db.SaveSetting(SendKey, s ? "1" : "");
        if (receive is { } rcv) db.SaveSetting(ReceiveKey, rcv ? "1" : "");
        if (mode is { Length: > 0 }) db.SaveSetting(ModeKey, mode);
        if (recvHere is { } here) db.SaveSetting(RecvHereKey, here ? "1" : "0");
        await RefreshStateAsync(db).ConfigureAwait(false);
        if (Active(db)) Start(db); else Stop();
    }
}
