using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaTec;

/// <summary>
/// 앱 대 앱 명세서 교환. <c>server/trade.py</c> + <c>BaroJangbuPhone/XdocClient.cs</c>의
/// C# 리바이스. 명세서는 자료만 오가고 양식은 받는 쪽이 저장된 설정으로 직접 그린다
/// (docs/app-trade.md "자료이지 그림이 아니다"·양식 버저닝). 통신은 설계서 "앱이 거는 전화":
/// 실패가 치명적인 길(저장·조회·업로드·트리거·회신)은 상세 메시지를 띄우고, 실패해도
/// 작업을 막지 않는 길(명세서 가져오기)은 업무 쪽이 조용히 건너뛰고 다음에 다시 시도한다.
/// </summary>
internal static partial class TradeLink
{
    /// <summary>settings의 JSON 배열. 없거나 깨진 값은 빈 목록 — SaaS의 `_read_array`.</summary>
    private static List<JsonElement> ReadArray(AppDb db, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(db.GetSetting(key, "[]") is { Length: > 0 } raw ? raw : "[]");
            // A missing or empty setting parses as "[]". A root that is not an array gives an
            // empty list, and so does unparsable JSON through the catch below.
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList()
                : new List<JsonElement>();
        }
        catch (JsonException)
        {
            return new List<JsonElement>();
        }
    }

    /// <summary>
    /// 한 관계의 사업자번호 전부 — 구버전은 "bizs"가 없고 "biz"만 있다(SaaS `_link_bizs`).
    /// 같은 사람이 여러 사업자번호를 관리처로 쓰면 대표 하나만 보면 나머지가 숨는다.
    /// </summary>
    private static List<string> LinkBizs(JsonElement l)
    {
        // The legacy "biz" goes first, so after Distinct it stays the representative number
        // whenever it has 10 digits.
        var bizs = new List<string> { ScanChecks.Digits(Str(l, "biz")) };
        if (l.TryGetProperty("bizs", out var all) && all.ValueKind == JsonValueKind.Array)
            bizs.AddRange(all.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => ScanChecks.Digits(x.GetString())));
        // Distinct keeps the first occurrence, so order is preserved. Values that are not exactly
        // 10 digits are dropped, including a missing legacy "biz".
        return bizs.Where(b => b.Length == 10).Distinct().ToList();
    }

    /// <summary>아직 답하지 않은 요청(pending)을 보낸 상대 목록.</summary>
    internal static List<PendingSender> PendingSenders(AppDb db)
    {
        var names = PartnerNamesByBiz(db);
        var result = new List<PendingSender>();
        foreach (var l in ReadArray(db, LinksKey).Where(l => Str(l, "state") == "pending" && Str(l, "peer").Length > 0))
        {
            var bizs = LinkBizs(l);
            var biz = bizs.FirstOrDefault() ?? "";
            // Use the partner-book name of the first number that has one. Otherwise fall back to
            // the link's stored name, then to UnknownName.
            var name = bizs.Select(b => names.GetValueOrDefault(b)).FirstOrDefault(n => n is { Length: > 0 });
            // A missing or non-numeric "held" counts as 0.
            var held = l.TryGetProperty("held", out var h) && h.ValueKind == JsonValueKind.Number ? h.GetInt32() : 0;
            result.Add(new PendingSender(Str(l, "peer"), name ?? (Str(l, "name").Trim() is { Length: > 0 } n ? n : UnknownName), biz, held));
        }
        return result;
    }

    /// <summary>상대 목록을 SaaS의 표와 같은 모양으로 — 막음이 우선한다.</summary>
    internal static List<ShareRow> ShareRows(AppDb db)
    {
        var names = PartnerNamesByBiz(db);
        var rows = new List<(string Name, string Biz, string Peer, string State)>();
        foreach (var l in ReadArray(db, LinksKey))
        {
            var s = Str(l, "state");
            // Only decided links appear here. Pending links are listed by PendingSenders instead.
            if (s is not ("allowed" or "blocked")) continue;
            var bizs = LinkBizs(l);
            rows.Add((Str(l, "name").Trim(), bizs.FirstOrDefault() ?? "", Str(l, "peer"), s));
        }
        // 사업자번호로 정한 설정(prefs)도 같은 표 — 같은 사업자번호의 행이 있으면 합친다.
        foreach (var p in ReadArray(db, PrefsKey))
        {
            var biz = ScanChecks.Digits(Str(p, "biz"));
            // Any pref state other than "blocked" counts as allowed.
            var st = Str(p, "state") == "blocked" ? "blocked" : "allowed";
            // Only rows with a non-empty number can merge, and blocking wins. For example, an
            // allowed link plus a blocked pref for the same number gives one blocked row.
            var i = rows.FindIndex(r => r.Biz.Length > 0 && r.Biz == biz);
            if (i >= 0)
                rows[i] = rows[i] with { State = rows[i].State == "blocked" || st == "blocked" ? "blocked" : "allowed" };
            else
                rows.Add(("", biz, "", st));
        }
        return rows.Select(r =>
        {
            // 이름은 거래처 장부의 같은 사업자번호에서 먼저 고른다.
            var name = names.GetValueOrDefault(r.Biz) is { Length: > 0 } n ? n : r.Name.Length > 0 ? r.Name : UnknownName;
            // 막은 상대는 막음, 보낸 명세서가 닿지 않았으면 상대가 아직 켜지 않은 것.
            var st = r.State == "blocked" ? ShareBlocked
                : r.Biz.Length == 10 && db.XdocLastStatusToBiz(r.Biz) == "undeliverable" ? ShareNotYet
                : ShareOn;
            // The raw state is kept next to the display status, so a later decision can act on the
            // row as stored.
            return new ShareRow(name, r.Biz, r.Peer, r.State, st);
        }).ToList();
    }

    /// <summary>상대 목록에 있는 사업자번호 전부.</summary>
    internal static HashSet<string> ShareBizSet(AppDb db)
        => ShareRows(db).Select(r => r.Biz).Where(b => b.Length == 10).ToHashSet(StringComparer.Ordinal);

    /// <summary>상대 하나에 대한 결정을 서버에 보낸다. 실패하면 서버의 메시지로 던진다.</summary>
    private static async Task DecideOnlyAsync(AppDb db, string action, string? peer = null, string? biz = null)
    {
        // A peer takes precedence over the number. The anonymous type's property names become the
        // JSON keys.
        object body = peer is { Length: > 0 }
            ? new { peer, action }
            : new { biz = ScanChecks.Digits(biz), action };
        var (status, text) = await Transport(db, "/x/pc/decide", body).ConfigureAwait(false);
        // Any status other than 200 is an error, even another success code.
        if (status != 200)
            throw new InvalidOperationException(PhoneLink.ServerMessage(status, text));
    }

    /// <summary>
    /// 명세서 없이 서로 추가 — 양쪽이 "allow"를 보내면 이어맞춰져 양방향으로 active가 된다.
    /// 허용 시 나가는 명세서는 인쇄할 때 자동으로 나간다.
    /// </summary>
    internal static async Task<string> AddSharePartnersAsync(AppDb db, IEnumerable<string> bizList)
    {
        var own = ScanChecks.Digits(Company(db, "business_number"));
        var bizs = bizList.Select(ScanChecks.Digits)
            .Where(b => b.Length == 10 && b != own).Distinct().ToList();
        // Your own number, malformed numbers and duplicates have been removed. If nothing is left,
        // return without calling the server.
        if (bizs.Count == 0) return "추가할 사업자번호가 없습니다.";
        // Allows are sent one at a time. If one fails, the exception stops the loop: earlier
        // allows stay sent, and no partner settings change and no refresh runs.
        foreach (var b in bizs)
            await DecideOnlyAsync(db, "allow", null, b).ConfigureAwait(false);
        var sendAuto = 0;
        var multiple = 0;
        // 같은 사업자번호의 거래처가 하나일 때만 자동 전송으로 바꾼다 — 여럿이면 하나를 고르지 않는다.
        foreach (var peers in db.GetPartners().Where(p => p.IsActive && bizs.Contains(ScanChecks.Digits(p.BusinessNumber)))
                     .GroupBy(p => ScanChecks.Digits(p.BusinessNumber)))
        {
            // With several partners on one number, none is picked. Their send settings stay as
            // they are and are only counted.
            if (peers.Count() > 1) { multiple++; continue; }
            var peer = peers.Single();
            SetPartnerSend(db, peer.Id, PartnerSend.Auto);
            sendAuto++;
        }
        await RefreshStateAsync(db).ConfigureAwait(false);
        return $"{bizs.Count}곳을 추가했습니다 — 이제 서로 명세서를 주고받습니다"
               + (sendAuto > 0 ? "(매출 명세서는 인쇄할 때 자동으로 보냅니다)." : ".")
               + (multiple > 0 ? " 복수 관리처의 개별 전송 설정은 유지했습니다. 거래처 정보에서 각각 설정하세요." : "");
    }

    /// <summary>상대 목록의 허용/막음 — peer와 사업자번호 양쪽으로 결정을 보낸다.</summary>
    internal static async Task DecideShareAsync(AppDb db, ShareRow row, string action)
    {
        if (row.Peer.Length > 0) await DecideOnlyAsync(db, action, peer: row.Peer).ConfigureAwait(false);
        // A row can have both a peer and a number, so both decisions are sent. If the peer call
        // throws, the number call is skipped.
        if (row.Biz.Length == 10) await DecideOnlyAsync(db, action, biz: row.Biz).ConfigureAwait(false);
        await RefreshStateAsync(db).ConfigureAwait(false);
    }

    /// <summary>순수 통신 — <see cref="PhoneLink.PostRawAsync"/>를 앱의 제한 시간으로 돌린다. 테스트는 여기만 가짜로 바꾼다.</summary>
    internal static Func<AppDb, string, object, Task<(int status, string body)>> Transport =
        (db, path, body) => PhoneLink.PostRawAsync(db, path, body, 30);

    /// <summary>페이로드 JSON — HTML 이스케이프 없이 한글 그대로.</summary>
    private static readonly JsonSerializerOptions JsonText = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>한 번에 하나의 작업만 돌게 하는 잠금.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>마지막 통신 오류의 상세 문장.</summary>
    public static string LastError { get; private set; } = "";

    /// <summary>자동 허용을 마지막으로 확인한 값(-1은 아직 보지 않음).</summary>
    private static int _autoAllowSeen = -1;

    /// <summary>자동 허용을 마지막으로 확인한 시각.</summary>
    private static DateTime _autoAllowAt = DateTime.MinValue;

    /// <summary>마지막 상태 조회 시각(프로세스 시계).</summary>
    private static DateTime _lastStatusRefresh = DateTime.MinValue;

    /// <summary>전송용 그림을 줄일 때 차례로 시도하는 JPEG 품질.</summary>
    private static readonly long[] JpegQualities = [70L, 55L, 40L];

    /// <summary>전송용 그림에 관한 마지막 안내 문장.</summary>
    internal static string LastPagesNote { get; private set; } = "";

    /// <summary>
    /// 수정 창을 띄우는 통로. 창을 실제로 띄우면 모달이라 테스트가 돌아오지 않으므로
    /// 테스트는 이 칸을 바꿔 결과만 돌려준다.
    /// </summary>
    internal static Func<TransactionEditForm, System.Windows.Forms.IWin32Window, System.Windows.Forms.DialogResult>
        ShowFixFormHook = (form, owner) => form.ShowDialog(owner);

    /// <summary>
    /// 페이로드의 품목 줄을 비교용 모양으로 — SaaS `_payload_lines`.
    /// </summary>
    internal static List<(string Key, string Name, decimal Qty, decimal Price, decimal Amount)> PayloadLines(JsonElement root)
    {
        // A missing or non-array "lines" gives an empty list.
        if (!root.TryGetProperty("lines", out var lines) || lines.ValueKind != JsonValueKind.Array) return [];
        return lines.EnumerateArray().Select(x =>
            ($"{Str(x, "name")}|{Str(x, "spec")}|{Str(x, "unit")}",
             Str(x, "name"), Num(x, "qty"), Num(x, "price"), Num(x, "amount"))).ToList();
    }

    /// <summary>전송 대기열에 넣은 결과.</summary>
    internal sealed record QueueResult(bool Ok, string Message);
    internal sealed record BuiltDoc(string PayloadJson, string ContentHash, string ToBiz, long PartnerId, int LineCount, decimal Total);

    /// <summary>전송용으로 그린 명세서 쪽 그림.</summary>
    internal sealed record StatementPages(List<System.Drawing.Bitmap> Pages, bool LowerHalf, string ProofCode);

    /// <summary>고친 명세서 비교의 한 행.</summary>
    internal sealed partial record RevisionRow(
        RevisionChange Change, TransactionLine Line, TransactionLine? Before, int SavedIndex);
}
