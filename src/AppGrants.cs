/*
 * Keeps the list of app grants that turn on phone and tablet features, stored as JSON under one
 * settings key, along with the feature catalogue, permission bundles, and the links and share text
 * handed to devices. Every grant edit goes through Update, which loads, changes and saves the
 * whole list under a lock. StatusAsync first retries staff removals that were left pending in a
 * comma-separated setting. It then asks the server for grant status and copies any returned "ot"
 * token back into the stored grants. PostAsync uses the test transport when one is set; otherwise
 * it requires a license key or install secret before calling PhoneLink.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 앱 권한 — 내 PC가 만든 링크 하나로 폰·태블릿을 켜고, 되돌릴 수 있게 한다.
/// </summary>
static partial class AppGrants
{
    public static bool IsExtra(string key) => key == "hyg" || key == "ledger" || key == "board" || key == "alert";

    static readonly HashSet<string> Offed = new();
    /// <summary>
    /// Serializes Update's load-change-save so two edits in this process cannot overwrite each
    /// other.
    /// </summary>
    static readonly object Gate = new();
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Keys with no case fall through to true, and "alert" is always hidden. The "hyg" result
    /// depends on today's date, so it can change from day to day.
    /// </summary>
    public static bool Visible(AppDb db, string key) { return key switch { "hyg" => PhoneHygieneRemote.Uses(db, DateTime.Today), "board" => LabelFeature.Enabled(db), "ft" => FeatureAccess.IsOperator(db) || FreshBoardLink.Enabled(db), "alert" => false, _ => true }; }

    /// <summary>
    /// None of these four keys has a case in Visible, so as the code stands all four pass the
    /// filter.
    /// </summary>
    public static string[] DefaultStaffPerms(AppDb db) => new[] { "po", "dl", "scan", "qs" }.Where(k => Visible(db, k)).ToArray();

    public static List<Grant> Load(AppDb db)
    {
        // An empty setting is not valid JSON, so it lands in the catch and yields an empty list. A
        // stored JSON null also yields an empty list.
        try { return JsonSerializer.Deserialize<List<Grant>>(db.GetSetting(Setting, "")) ?? []; }
        catch (JsonException) { return []; }
    }
    static void Save(AppDb db, List<Grant> all) => db.SaveSetting(Setting, JsonSerializer.Serialize(all, Json));
    static void Update(AppDb db, Action<List<Grant>> change)
    {
        // The callback mutates the freshly loaded list in place, and the whole list is then
        // rewritten.
        lock (Gate) { var all = Load(db); change(all); Save(db, all); }
    }

    static async Task RetryPendingAsync(AppDb db)
    {
        var sids = db.GetSetting(PendingStaffOff, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Loops over a copy because successful ids are removed from sids inside the loop.
        foreach (var sid in sids.ToList())
        {
            try
            {
                // A sid whose staff record is already gone is dropped without a server call.
                // Failures of the listed types keep the sid for the next retry. Any other
                // exception propagates and skips the save below.
                if (db.GetDeliveryStaff().Any(s => s.Sid == sid)) await DeliveryLink.RemoveAsync(db, sid).ConfigureAwait(false);
                sids.Remove(sid);
            }
            catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException) { }
        }
        // Writes back only the sids that still failed; an empty result stores an empty string.
        db.SaveSetting(PendingStaffOff, string.Join(",", sids));
    }

    /// <summary>사무실이 반복해서 고르는 직원 권한 묶음(설정에 JSON으로 둔다).
    /// 첫 칸이 묶음 이름, 나머지 칸이 권한 키(FEATURES에 같은 것만 남긴다).</summary>
    public static List<(string Rname, string[] Perms)> Roles(AppDb db)
    {
        // Built-in roles always come first and custom rows follow. A custom row may repeat a
        // built-in name, and both are kept.
        var list = BuiltInRoles.ToList();
        try
        {
            // Rows with a blank name are skipped, and permission keys not in Features are dropped.
            // For example, ["Driver","dl","xx"] becomes ("Driver", ["dl"]).
            foreach (var row in JsonSerializer.Deserialize<List<string[]>>(db.GetSetting(RolesSetting, "")) ?? [])
                if (row.Length >= 1 && row[0].Trim().Length > 0)
                    list.Add((row[0], row.Skip(1).Where(p => Features.Any(f => f.Key == p)).ToArray()));
        }
        catch (JsonException) { }
        return list;
    }
    public static void AddRole(AppDb db, string name, IEnumerable<string> perms)
    {
        List<string[]> rows;
        try { rows = JsonSerializer.Deserialize<List<string[]>>(db.GetSetting(RolesSetting, "")) ?? []; }
        catch (JsonException) { rows = []; }
        rows.RemoveAll(r => r.Length > 0 && r[0] == name);        // 같은 이름을 다시 쓰면 고친 값이 뒤에 붙지 않게
        // Stored as the name followed by the keys. Keys are not filtered here; Roles filters them
        // on read.
        rows.Add([name, .. perms]);
        db.SaveSetting(RolesSetting, JsonSerializer.Serialize(rows, Json));
    }

    public const string Setting = "app.grants";
    public const string RolesSetting = "app.roles";
    const string PendingStaffOff = "app.grants.staff_off";

    /// <summary>
    /// Ot starts empty and is filled in by StatusAsync when the server returns a token.
    /// </summary>
    internal sealed record Grant(string Gid, string Name, long EmployeeId, string[] Perms, string Link, string Pin, string Created, string Ot = "");

    internal sealed record Feature(string Key, string Name, string Note);

    /// <summary>
    /// Five random bytes give ten lowercase hex characters, so a gid is 11 characters starting with
    /// "g".
    /// </summary>
    public static string NewGid() => "g" + Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();

    public static string PermText(IEnumerable<string> perms)
    {
        // Names follow the order of Features, not of perms, and unknown keys are ignored.
        var name = Features.Where(f => perms.Contains(f.Key)).Select(f => f.Name).ToList();
        return name.Count == 0 ? "쓸 수 있는 기능 없음" : string.Join(", ", name);
    }

    internal static Func<string, object, JsonDocument>? TransportForTest;

    static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload)
    {
        var transport = TransportForTest;
        if (transport != null) return transport(path, payload);
        // Throws only when the license key is blank and the install secret is also empty.
        if (db.GetSetting("license.key", "").Trim().Length == 0 && CentralPublisher.InstallSecret(db).Length == 0)
            throw new InvalidOperationException("앱 권한은 라이선스를 등록한 PC에서 만들 수 있습니다.");
        return await PhoneLink.PostAsync(db, path, payload, 30).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns "" when the property is missing or is not a string.
    /// </summary>
    static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// A grant tied to an employee id above zero uses that employee's sid; otherwise the grant's
    /// own gid serves as the staff id.
    /// </summary>
    internal static string StaffSid(Grant g) => g.EmployeeId > 0 ? DeliveryPage.EmployeeSid(g.EmployeeId) : g.Gid;

    /// <summary>서버가 보낸 권한 목록을 가져와 기기 수·마지막 접속을 돌려준다.</summary>
    public static async Task<Dictionary<string, (int Devices, DateTime? LastUsed, string Kind)>> StatusAsync(AppDb db)
    {
        var map = new Dictionary<string, (int, DateTime?, string)>();
        var otMap = new Dictionary<string, string>();
        await RetryPendingAsync(db).ConfigureAwait(false);
        var r = await PostAsync(db, "/a/pc/grants", new { }).ConfigureAwait(false);
        try
        {
            if (r.RootElement.TryGetProperty("grants", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var o in arr.EnumerateArray())
                {
                    var gid = Str(o, "gid");
                    // last_used is in Unix seconds, and the fraction is truncated, so 1.5 becomes
                    // 1. A value that is zero, missing or non-numeric gives null.
                    DateTime? last = o.TryGetProperty("last_used", out var lu) && lu.ValueKind == JsonValueKind.Number && lu.GetDouble() > 0
                        ? DateTimeOffset.FromUnixTimeSeconds((long)lu.GetDouble()).LocalDateTime : null;
                    // A gid repeated by the server is overwritten by its later entry; missing
                    // devices count as 0.
                    map[gid] = (o.TryGetProperty("devices", out var dv) && dv.ValueKind == JsonValueKind.Number ? dv.GetInt32() : 0, last, Str(o, "kind"));
                    var ot = Str(o, "ot");
                    if (ot.Length > 0) otMap[gid] = ot;
                }
            // Saves only when a token arrived. Stored grants without a token are left alone, and
            // gids known only to the server are ignored.
            if (otMap.Count > 0)
                Update(db, list =>
                {
                    for (int i = 0; i < list.Count; i++)
                        if (otMap.TryGetValue(list[i].Gid, out var t) && list[i].Ot != t) list[i] = list[i] with { Ot = t };
                });
            return map;
        }
        finally { r?.Dispose(); }
    }

    public static string OpenLink(string link, string ot = "", string relayPepper = "")
    {
        // Turns the fragment form into the query form so ot can follow as a query parameter. For
        // example, ".../a/#g=abc" with ot "x y" becomes ".../a/?g=abc&ot=x%20y".
        var l = (link ?? "").Replace("/a/#g=", "/a/?g=", StringComparison.Ordinal);
        if (ot != null && ot.Length > 0 && l.Contains("/a/?g=", StringComparison.Ordinal) && !l.Contains("&ot=", StringComparison.Ordinal)) l += "&ot=" + Uri.EscapeDataString(ot);
        // The pepper goes into a fragment, and only when the link has none yet.
        return relayPepper.Length > 0 && l.Contains("/a/?g=", StringComparison.Ordinal) && !l.Contains('#')
            ? l + "#r=" + relayPepper : l;
    }

    /// <summary>
    /// Only grants that include "ledger" carry the relay pepper in their QR link.
    /// </summary>
    public static string QrLink(AppDb db, Grant g) => OpenLink(g.Link, g.Ot, g.Perms.Contains("ledger") ? RelayLink.Pepper(db) : "");

    public static string ShareText(AppDb db, Grant g)
    {
        var brand = db.GetSetting("company.name", "").Trim();
        // Calls OpenLink without a pepper, so the relay fragment appears only in the QR link,
        // never in shared text.
        return $"{(brand.Length > 0 ? brand + " " : "")}바로장부 앱 권한 — {g.Name}\n{OpenLink(g.Link, g.Ot)}\n코드 {g.Pin}\n" +
               "폰에서 위 링크를 열면 코드 입력 없이 바로 연결됩니다(수동 입력 시 코드 6자리).\n" +
               "안드로이드: 플레이스토어에서 '바로장부' 앱을 먼저 설치하세요(https://play.google.com/store/apps/details?id=com.example.ledgerapp). 그다음 위 링크를 누르면 앱으로 열립니다.\n" +
               "아이폰: 사파리에서 위 링크를 열고 아래 공유 □↑ › [홈 화면에 추가]를 누르면 앱처럼 씁니다.";
    }

    /// <summary>
    /// Order here sets the order of names in PermText, and Roles uses these keys to filter custom
    /// bundles.
    /// </summary>
    public static readonly Feature[] Features = new[]
    {
        new Feature("po", "매입 발주·재고조사", "폰 발주·카톡 전송, 창고 재고 조사"),
        new Feature("dl", "배송·영수증", "당일 배송, 영수증 인쇄(블루투스), 받는 분 서명·사진"),
        new Feature("ft", "태블릿 창고판", "만들기·옮기기·상인 가져감·배달·마감 세기"),
        new Feature("scan", "자동 입력", "영수증·주문서 사진·캡처·PDF·명함첩, 문자·전화 주문(앱)"),
        new Feature("qsa", "매장 판매·경매(관리자)", "빠른 판매·경매 입찰·시세 수정·가격표·계산기·외상"),
        new Feature("qs", "매장 판매·경매(직원)", "빠른 판매·경매 보조 입찰·즉판·명세표 인쇄·가격표·계산기"),
        new Feature("hyg", "위생점검", "외부에서 위생점검 작성(PC 켜지면 장부 저장)"),
        new Feature("ledger", "장부 보기", "관리자 장부·외부 장부 조회(보기 전용, 관리자 PIN)"),
        new Feature("board", "재고주문판", "품목×납품처 수량·재고 보기(작업장)"),
        new Feature("alert", "주문 알림", "매출처 주문·발주 회신 도착 알림"),
    };
    /// <summary>
    /// Not filtered against Features, unlike custom rows read in Roles.
    /// </summary>
    public static readonly (string Rname, string[] Perms)[] BuiltInRoles =
    {
        ("관리자(전부)", new[] { "po", "dl", "ft", "scan", "qsa", "hyg", "ledger", "board" }),
        ("사무실", new[] { "po", "scan" }),
        ("배송 기사", new[] { "dl" }),
        ("작업장 태블릿", new[] { "ft", "board" }),
        ("경매 보조·현장", new[] { "qs", "scan", "dl" }),
        ("직원 기본(추천)", new[] { "po", "dl", "scan", "qs" }),
    };
}
