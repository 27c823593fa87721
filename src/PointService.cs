/*
 * Keeps a points-and-allowance summary fetched from the server for display. RefreshAsync posts to
 * "/pt/summary", turns the reply into a Summary with Parse, stores it in Last, hands the same
 * reply to AiConsent and then raises Changed. On network, timeout, JSON or invalid-operation
 * failures it returns the previous Last unchanged. BadgeText and DetailText only format a Summary.
 * RequestChargeAsync sends a separate charge request and always returns a message, even when it
 * fails.
 */
namespace JalvaTec;

/// <summary>
/// 포인트 캐시. 포인트 서버를 조회해 받은 잔액·기본 제공량을 화면 표시용으로 보관한다.
/// 조회 실패는 직전 상태를 그대로 두고 조용히 넘긴다.
/// </summary>
internal static class PointService
{
    /// <summary>
    /// Raised only after a successful refresh. Because of Task.Run and ConfigureAwait(false),
    /// handlers may run off the UI thread.
    /// </summary>
    public static event Action? Changed;

    /// <summary>마지막으로 받은 요약. 앱 수명 동안만 유지된다.</summary>
    public static Summary? Last { get; private set; }

    public static async Task<Summary?> RefreshAsync(AppDb db)
    {
        // 라이선스 키나 설치 정체가 있을 때만 조회한다.
        if (db.GetSetting("license.key", "").Trim().Length == 0
            && CentralPublisher.InstallSecret(db).Length == 0) return null;
        try
        {
            using var j = await PhoneLink.PostAsync(db, "/pt/summary", new { }, 12).ConfigureAwait(false);
            // Last is assigned before ApplyServerStatus runs. If that call throws one of the
            // caught exceptions, Last is already new but Changed is not raised.
            Last = Parse(j.RootElement);
            AiConsent.ApplyServerStatus(db, j.RootElement);
            Changed?.Invoke();
            return Last;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return Last;   // 끊김·실패 — 표시는 직전 상태
        }
    }

    /// <summary>호출지는 UI 스레드일 수 있으므로 기다리지 않고 던진다.</summary>
    public static void RefreshSoon(AppDb db) =>
        Task.Run(() => RefreshAsync(db));

    /// <summary>응답 본문: points/ai{free,freeLeft,price,enabled}/tax{free,freeLeft,price,allowed}/plan.
    /// 키가 빠지면 0/""/false로 넘어간다.</summary>
    internal static Summary Parse(System.Text.Json.JsonElement r)
    {
        // Returns 0 when o is not an object, when the key is missing, or when the value is not an
        // Int32, such as 1.5 or a quoted number.
        static int I(System.Text.Json.JsonElement o, string k) =>
            o.ValueKind == System.Text.Json.JsonValueKind.Object
            && o.TryGetProperty(k, out var p) && p.TryGetInt32(out var v) ? v : 0;
        static bool B(System.Text.Json.JsonElement o, string k) =>
            o.ValueKind == System.Text.Json.JsonValueKind.Object
            && o.TryGetProperty(k, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.True;
        var ai = r.TryGetProperty("ai", out var ai0) ? ai0 : default;
        var tax = r.TryGetProperty("tax", out var tax0) ? tax0 : default;
        var plan = r.TryGetProperty("plan", out var p0) && p0.ValueKind == System.Text.Json.JsonValueKind.String ? p0.GetString() ?? "" : "";
        // Points is floored at 0 and both prices at 1. A missing price therefore becomes 1, so the
        // divisions in DetailText never divide by zero.
        return new Summary(Math.Max(0, I(r, "points")), plan,
                           I(ai, "free"), I(ai, "freeLeft"), Math.Max(1, I(ai, "price")), B(ai, "enabled"),
                           I(tax, "free"), I(tax, "freeLeft"), Math.Max(1, I(tax, "price")), B(tax, "allowed"));
    }

    /// <summary>한 줄 표시. 잔액이 0이어도 잔액을 보여준다.</summary>
    internal static string BadgeText(Summary s) => $"포인트 {s.Points:#,0}P";

    /// <summary>충전 요청. 이미 보낸 요청이 있으면("again") 그것도 성공으로 안내한다.</summary>
    public static async Task<string> RequestChargeAsync(AppDb db, string memo = "")
    {
        try
        {
            using var j = await PhoneLink.PostAsync(db, "/pt/charge-request", new { memo }, 12)
                                          .ConfigureAwait(false);
            // Only the JSON literal true counts as a repeat request; "true" as a string or 1 does
            // not.
            var was = j.RootElement.TryGetProperty("again", out var ag) && ag.ValueKind == System.Text.Json.JsonValueKind.True;
            return was ? "방금 보낸 충전 요청이 이미 판매처에 가 있습니다. 판매처에서 연락드립니다."
                       : "판매처에 포인트 충전 요청을 보냈습니다. 입금 안내 연락을 드립니다.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return "충전 요청을 보내지 못했습니다(인터넷 연결 확인). 판매처에 전화로 말씀해 주세요.";
        }
    }

    /// <summary>탭 상세. 요금제, 이번 달 기본 제공 잔량, 충전 포인트와 그것으로 더 쓸 수 있는 양.</summary>
    internal static string DetailText(Summary s)
    {
        var lines = new List<string>
        {
            "요금제: " + (s.Plan.Length > 0 ? s.Plan : "미지정"),
            "",
            "■ 이번 달 기본 제공 (매달 1일 새로 시작 · 남아도 이월 안 됨)",
            $"   · AI 스캔: {s.AiFreeLeft:#,0}장 남음 (월 {s.AiFree:#,0}장)",
            s.TaxAllowed ? $"   · 전자세금계산서: {s.TaxFreeLeft:#,0}건 남음 (월 {s.TaxFree:#,0}건)"
                         : "   · 전자세금계산서: 지금 요금제에서는 쓸 수 없음",
            "",
            $"■ 충전 포인트: {s.Points:#,0}P (이월됨 · 1P = 1원)",
        };
        lines.Add($"   기본 제공을 다 쓰면 AI 스캔 1장 {s.AiPrice:#,0}P"
                  + (s.TaxAllowed ? $", 세금계산서 1건 {s.TaxPrice:#,0}P" : "") + "씩 빠집니다.");
        // Integer division rounds down. For example, 2,500 points at a price of 300 gives 8 scans.
        // The tax count appears only when TaxAllowed is true.
        lines.Add($"   지금 포인트로 AI 스캔 {s.Points / s.AiPrice:#,0}장"
                  + (s.TaxAllowed ? $" 또는 세금계산서 {s.Points / s.TaxPrice:#,0}건" : "") + "을 더 쓸 수 있습니다.");
        lines.Add("");
        lines.Add("초과 요금이 자동으로 청구되지는 않습니다.");
        lines.Add("");
        lines.Add("포인트 충전이 필요하면 [예]를 누르세요 — 판매처에 충전 요청이 바로 갑니다.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>표시 스냅샷.</summary>
    internal sealed record Summary(int Points, string Plan,
                                   int AiFree, int AiFreeLeft, int AiPrice, bool AiEnabled,
                                   int TaxFree, int TaxFreeLeft, int TaxPrice, bool TaxAllowed);
}
