namespace JalvaTec;

/// <summary>
/// 외상 관리 — 거래처별 (0=차단/1=허용) 규칙과 선택 한도. 관리 ON일 때는 규칙이 없는 거래처에
/// 외상을 줄 수 없음. 현금 손님은 외상을 줄 수 없음(현금가만) — 코드로 정함.
/// </summary>
internal static class CreditRules
{
    internal const string OnKey = "credit.rule.on";
    internal const string AllowPrefix = "credit.allow.";

    internal static string AllowKey(long partnerId) => AllowPrefix + partnerId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>규칙 ON 여부. 값이 아직 없으면(첫 실행/업그레이드) 시드로 정함.
    /// 시드 = "쓰고 있던 상가"는 OFF(예전처럼 다 받음). "쓰고 있던"은 현금 손님 말고 거래처가
    /// 있거나 거래 기록이 하나라도 있는 경우. 거래처 0개 + 거래 0건만 새 상가로 보고 ON.
    /// </summary>
    public static bool On(AppDb db)
    {
        var raw = db.GetRawSetting(OnKey);
        // Only a stored "1" counts as on. A missing value is seeded once, so the answer depends on
        // the ledger's data only on the first call.
        return raw == null ? InitDefault(db) : raw.Trim() == "1";
    }

    /// <summary>규칙 ON/OFF 저장.</summary>
    public static void SetOn(AppDb db, bool on) => db.SaveSetting(OnKey, on ? "1" : "0");

    internal static bool InitDefault(AppDb db)
    {
        var raw = db.GetRawSetting(OnKey);
        // Once seeded, the saved value stands even after partners or transactions are added later.
        if (raw != null) return raw.Trim() == "1"; // 이미 시드됨 — 다시 묻지도 덮어쓰지도 않음
        // "쓰고 있던 상가"(현금 손님 말고 거래처가 하나라도 있거나, 거래 기록이 하나라도 있으면)
        // ⇒ 예전 동작(OFF) 유지.
        var existingStore = db.GetPartners(PartnerKind.Store).Any(p => p.Name != "현금 손님" && p.Name.Trim().Length > 0)
                            || db.HasAnyTransaction();
        db.SaveSetting(OnKey, existingStore ? "0" : "1");
        return !existingStore;
    }

    /// <summary>거래처 1곳의 규칙. 기록이 없으면(Allowed=false) "못 준다".</summary>
    public static Rule Get(AppDb db, long partnerId) => Parse(db.GetSetting(AllowKey(partnerId)));

    private static Rule Parse(string raw)
    {
        raw = (raw ?? "").Trim();
        // An empty value means not allowed, which is what Set writes to block a partner.
        if (raw.Length == 0) return new Rule(false, 0);
        // Any non-empty value allows credit. An unreadable, zero or negative number becomes limit
        // 0, which means no limit.
        return new Rule(true, decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var lim) && lim > 0 ? lim : 0);
    }

    /// <summary>거래처id → 규칙(허용된 거래처만).</summary>
    public static Dictionary<long, Rule> All(AppDb db)
    {
        var result = new Dictionary<long, Rule>();
        foreach (var (key, val) in db.GetSettingsWithPrefix(AllowPrefix))
        {
            // Keys whose suffix is not a whole number are skipped.
            if (!long.TryParse(key.AsSpan(AllowPrefix.Length), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var id)) continue;
            var r = Parse(val);
            if (r.Allowed) result[id] = r;
        }
        return result;
    }

    /// <summary>규칙 한 거래처. 못 줌으로 되돌림 = 값 비움.</summary>
    public static void Set(AppDb db, long partnerId, bool allowed, decimal limit)
    {
        if (partnerId <= 0) return;
        // Limits are stored as whole numbers and never negative. Math.Round rounds halves to even,
        // so 1234.5 becomes 1234, and -5 becomes 0.
        db.SaveSetting(AllowKey(partnerId), allowed ? Math.Max(0, Math.Round(limit)).ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
    }

    /// <summary>여럿 묶어서 한 번에. limit=null =
    /// 거래처마다 정한 숫자 그대로(없으면 0=한도 없음).</summary>
    public static void SetMany(AppDb db, IEnumerable<long> partnerIds, bool allowed, decimal? limit)
    {
        var prev = All(db);
        var changes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in partnerIds.Where(i => i > 0).Distinct())
        {
            if (!allowed) { changes[AllowKey(id)] = ""; continue; }
            // With no shared limit, each partner keeps its old limit. A partner that was not
            // allowed before gets 0, meaning no limit.
            var lim = limit ?? (prev.TryGetValue(id, out var old) ? old.Limit : 0);
            changes[AllowKey(id)] = Math.Max(0, Math.Round(lim)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        if (changes.Count > 0) db.SaveSettings(changes);
    }

    /// <summary>외상 거래 기록 직전 확인.
    /// null = 괜찮음, 아니면 짧은 경고.</summary>
    public static string? Problem(AppDb db, Partner? partner, decimal amount, decimal balance)
    {
        if (partner == null || amount <= 0 || partner.Kind != PartnerKind.Store || !On(db)) return null;
        // This is checked before the rule, so an allow entry saved under this exact name still
        // cannot pass.
        if (partner.Name == "현금 손님") return "현장손님(현금 손님)은 외상을 줄 수 없습니다.";
        var rule = Get(db, partner.Id);
        if (!rule.Allowed) return $"{partner.Name}: 외상 허용이 안 된 거래처입니다.";
        // The limit itself is allowed. With a limit of 100,000 and a balance of 80,000, a 20,000
        // sale passes and 30,000 warns.
        if (rule.Limit > 0 && balance + amount > rule.Limit)
            return $"{partner.Name}: 외상 한도 {UiHelpers.Money(rule.Limit)}원을 넘습니다(지금 {UiHelpers.Money(balance)}원 + 이번 {UiHelpers.Money(amount)}원).";
        return null;
    }

    /// <summary>파일 화면용 묶음 — ON이면 {on:true, allow:{거래처이름: 한도}}, OFF는 {on:false}.</summary>
    internal static object Payload(AppDb db, IReadOnlyCollection<Partner> activeStores)
    {
        if (!On(db)) return new { on = false };
        var limits = All(db);
        var rules = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var p in activeStores)
            if (limits.TryGetValue(p.Id, out var r)) rules[p.Name.Trim()] = (long)r.Limit;
        return new { on = true, allow = rules };
    }

    public readonly record struct Rule(bool Allowed, decimal Limit)
    {
        public string Label => Allowed ? (Limit > 0 ? "한도 " + UiHelpers.Money(Limit) : "외상 허용") : "외상 안 됨";
    }
}
