using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalvaTec;

/// <summary>추가 발행사(사업자등록번호별) 업무용 정보.</summary>
/// <remarks>
/// settings.tax.sub_issuers JSON. 메인 사업자(company 설정)는 항상 포함 — 별도 행 없음.
/// </remarks>
internal static class IssuerProfiles
{
    /// <summary>
    /// Stored as a JSON array of IssuerProfile records; the main business is never written here.
    /// </summary>
    public const string SettingKey = "tax.sub_issuers";
    public const int MaxSubs = 5;
    public const string PendingHelp = "판매처가 확인하면 쓸 수 있습니다(보통 하루 안).";

    /// <summary>국세청 사업자 구분 → 법인(과세유형 자동 세팅 기준). NTS 법인세 신고구분 전체 — 81 내국(영리)·82 내국(비영리, 수익사업자는 의무)·
    /// 83 외국·84 신설·85 이자·86 외국인투자전담·87 외투복수전담·88 신설(외투규정).</summary>
    public static bool LooksCorporation(string bizNo)
    {
        var d = TaxInvoiceRules.Digits(bizNo);
        // Only the 4th and 5th digits are checked, so "1238112345" gives "81" and counts as a
        // corporation. Any input that is not exactly 10 digits returns false.
        return d.Length == 10 && d[3..5] is "81" or "82" or "83" or "84" or "85" or "86" or "87" or "88";
    }

    /// <summary>메인 사업자(설정된 상호·대표자).</summary>
    public static IssuerProfile Primary(AppDb db)
    {
        // Every company setting is trimmed, and a missing setting becomes "".
        string S(string k) => db.GetSetting(k, "").Trim();
        var (tax, sch) = TaxInvoiceRules.CompanyProfile(db);
        return new IssuerProfile(
            TaxInvoiceRules.Digits(S("company.business_number")),
            S("company.name"), S("company.representative"), S("company.address"),
            S("company.business_type"), S("company.business_category"),
            S("company.representative"), S("company.email"), S("company.phone"),
            S("company.tax_type_cd"), tax, sch, S("company.open_date"),
            "", "", S("company.nts_verified_at"), false)
        { IsMain = true };
    }

    public static List<IssuerProfile> All(AppDb db)
    {
        var json = db.GetSetting(SettingKey, "").Trim();
        // An empty or missing setting means there are no extra businesses.
        if (json.Length == 0) return [];
        try
        {
            // 등록번호 10자리만 통과시킨다 — Upsert가 항상 Digits(p.BizNo)로 저장하므로, 비어 있거나 10자리가 아닌 행은
            // 같은 사업자로 묶이지 않는 잘못된 값이다.
            // 같은 등록번호의 중복 행은 마지막 것만 남긴다.
            return [.. (JsonSerializer.Deserialize<List<IssuerProfile>>(json) ?? [])
                .Where(p => p is not null && TaxInvoiceRules.Digits(p.BizNo).Length == 10)
                .Select(p => p! with
                {
                    // Fields missing from older JSON come back as null, so they are replaced with
                    // "". A FiscalEndMonth outside 1..12 becomes 12.
                    CorpName = p.CorpName ?? "", CeoName = p.CeoName ?? "", Addr = p.Addr ?? "", BizType = p.BizType ?? "",
                    BizClass = p.BizClass ?? "", ContactName = p.ContactName ?? "", Email = p.Email ?? "", Tel = p.Tel ?? "",
                    TaxTypeCd = p.TaxTypeCd ?? "", OpenDate = p.OpenDate ?? "", Label = p.Label ?? "",
                    ServerStatus = p.ServerStatus ?? "", NtsCheckedAt = p.NtsCheckedAt ?? "",
                    FiscalEndMonth = p.FiscalEndMonth is >= 1 and <= 12 ? p.FiscalEndMonth : 12
                })
                .GroupBy(p => TaxInvoiceRules.Digits(p.BizNo))
                .Select(g => g.Last())];
        }
        catch (JsonException) { return []; }
    }

    /// <summary>삭제(Removed) 표시된 항목을 뺀 활성 발행사.</summary>
    public static List<IssuerProfile> Subs(AppDb db) => [.. All(db).Where(p => p.Removed == false)];

    public static bool HasSubs(AppDb db) => Subs(db).Count > 0;

    /// <summary>발행 시 선택 가능한 사업자 — 메인 + 활성 추가 발행사.</summary>
    public static List<IssuerProfile> IssueChoices(AppDb db)
    {
        // The main business always comes first, so index 0 is the main business.
        var all = Primary(db);
        var subs = Subs(db);
        var list = new List<IssuerProfile>(1 + subs.Count) { all };
        list.AddRange(subs);
        return list;
    }

    /// <summary>
    /// The business number is stored as digits only, so keys compare equal however the number was
    /// typed.
    /// </summary>
    public static void SaveAll(AppDb db, IEnumerable<IssuerProfile> list) =>
        // IsMain은 선택 UI의 판정 필드다 — 저장하는 값은 항상 false.
        // 레코드째 직렬화하면 필드 추가가 구조적으로 누락될 수 없다.
        db.SaveSetting(SettingKey, JsonSerializer.Serialize(
            list.Select(p => p with { BizNo = TaxInvoiceRules.Digits(p.BizNo), IsMain = false }).ToList(), JsonOptions));

    public static void Upsert(AppDb db, IssuerProfile p)
    {
        var key = TaxInvoiceRules.Digits(p.BizNo);
        var list = All(db);
        var idx = list.FindIndex(x => x.Key == key);
        // The whole record is replaced, so the caller's Removed value is kept as given.
        var normalized = p with { BizNo = key, IsMain = false };
        if (idx >= 0) list[idx] = normalized; else list.Add(normalized);
        SaveAll(db, list);
    }

    /// <summary>서버가 알려준 활성화 상태(사용 가능/대기/차단)를 로컬에 반영한다.</summary>
    public static void SetStatus(AppDb db, string key, string status)
    {
        var k = TaxInvoiceRules.Digits(key);
        var list = All(db);
        var i = list.FindIndex(p => p.Key == k && p.Removed == false);
        // Nothing is written when the status is unchanged. Soft-deleted entries are never updated.
        if (i >= 0 && list[i].ServerStatus != status) { list[i] = list[i] with { ServerStatus = status }; SaveAll(db, list); }
    }

    public static void Remove(AppDb db, string key)
    {
        var k = TaxInvoiceRules.Digits(key);
        var corps = db.GetTaxInvoiceOwnCorps();
        var hasData = corps.Contains(k);
        var list = All(db);
        // 기록이 있으면 소프트 삭제(드롭다운 숨김·보관분 집계는 유지), 기록이 없으면 목록에서 제거한다.
        SaveAll(db, hasData ? list.Select(p => p.Key == k ? p with { Removed = true } : p) : list.Where(p => p.Key != k));
    }

    /// <summary>저장(선택/필터)용 정규화 — 메인 사업자와 10자리가 아닌 번호는 빈 키.</summary>
    public static string NormalizeKey(AppDb db, string key)
    {
        var k = TaxInvoiceRules.Digits(key);
        // "123-45-67890" becomes "1234567890". The main business's own number maps to "", the same
        // key the main business uses elsewhere.
        return k.Length != 10 || k == TaxInvoiceRules.Digits(db.GetSetting("company.business_number", "")) ? "" : k;
    }

    /// <summary>정규화 키로 보관분 사업자 정보를 찾는다. 메인("")은 설정 상호·대표자, 등록 기록이 없는 사업자는
    /// 정보 미등록 상태로 돌려준다.</summary>
    public static IssuerProfile Find(AppDb db, string key)
    {
        var k = NormalizeKey(db, key);
        return k.Length == 0 ? Primary(db) : All(db).FirstOrDefault(p => p.Key == k) ?? Unknown(k);
    }

    private static IssuerProfile Unknown(string key) =>
        new(key, "(등록 정보 없음)", "", "", "", "", "", "", "", "", null, 12, "", "", "", "", true);

    /// <summary>화면·드롭다운에 표시할 업무 대상 목록(기록이 남은 삭제분 포함, 메인 먼저).</summary>
    public static List<IssuerProfile> Choices(AppDb db)
    {
        var all = All(db);
        var list = new List<IssuerProfile> { Primary(db) };
        list.AddRange(all.Where(p => p.Removed == false));
        // Businesses that have invoice records but are missing from the active list are still
        // offered. Soft-deleted ones show as removed, and unregistered ones get a placeholder.
        foreach (var k in db.GetTaxInvoiceOwnCorps().Select(TaxInvoiceRules.Digits).Where(k => k.Length == 10).Distinct())
        {
            if (list.All(p => p.Key != k))
            {
                var prov = all.FirstOrDefault(p => p.Key == k);
                list.Add(prov is null ? Unknown(k) : prov with { Removed = true });
            }
        }
        return list;
    }

    /// <summary>사업자별로 조회·집계를 분리한다. key "" = 메인.</summary>
    public static IEnumerable<TaxInvoiceRecord> ForBusiness(IEnumerable<TaxInvoiceRecord> rows, string key) =>
        rows.Where(r => r.OwnCorp == key);

    #region 세금계산서 탭 선택 사업자

    /// <summary>사용자별 선택 사업자 설정 키.</summary>
    private static string SelectedSettingKey => $"tax.selected_corp.{new string(Environment.UserName.Where(char.IsLetterOrDigit).ToArray())}";

    /// <summary>세금계산서 탭이 보여줄 사업자. ""=메인 사업자.</summary>
    /// <remarks>
    /// 저장값이 선택 가능한 사업자 목록 밖이면(사업자 제거 등) 빈 키를 돌려준다.
    /// </remarks>
    public static string SelectedKey(AppDb db)
    {
        var stored = NormalizeKey(db, db.GetSetting(SelectedSettingKey, ""));
        // "" (main) always passes. A stored business that is no longer a choice falls back to the
        // main business.
        return stored.Length == 0 || Choices(db).Any(p => p.Key == stored) ? stored : "";
    }

    public static void SaveSelected(AppDb db, string key) => db.SaveSetting(SelectedSettingKey, NormalizeKey(db, key));

    #endregion

    #region 업무 대상별 서버 전송 상태

    /// <summary>서버 연동 가능 여부 — 라이선스 키 또는 설치 비밀이 있으면 참.</summary>
    public static bool ServerAvailable(AppDb db)
    {
        return db.GetSetting("license.key", "").Trim().Length > 0 || CentralPublisher.InstallSecret(db).Length > 0;
    }

    /// <summary>
    /// Any other value, including "", means the business is not registered on the server yet.
    /// </summary>
    public static string StatusText(string status) => status switch
    {
        "verified" => "사용 가능",
        "pending"  => "판매처 확인 대기",
        "blocked"  => "사용 막힘 — 판매처 문의",
        _          => "서버 등록 전"
    };

    /// <summary>사업자(메인 또는 보관분)의 세금계산서 발행자 정보.</summary>
    public static TaxInvoiceParty Party(AppDb db, string key)
    {
        var p = Find(db, key);
        return p.IsMain ? TaxInvoiceRenderer.CompanyParty(db)
            : new TaxInvoiceParty(InputFormat.BusinessNumber(p.Key), p.CorpName, p.CeoName, p.Addr, p.BizType, p.BizClass);
    }

    /// <summary>사업자(메인 또는 보관분)의 문서용 사업자 정보. 메인은 ReasonDocData.CompanyParty를 쓴다.</summary>
    public static ReasonParty ReasonPartyOf(AppDb db, string key)
    {
        var p = Find(db, key);
        return p.IsMain ? ReasonDocData.CompanyParty(db)
            : new ReasonParty(p.CorpName.Trim(), InputFormat.BusinessNumber(p.Key), p.CeoName.Trim(), p.Addr.Trim(), p.Tel.Trim());
    }

    #endregion

    #region 서버 연동 — 사업자별 상태

    /// <summary>서버가 이 설치에 묶인 사업자 전체를 돌려준 뒤: 활성화 상태를 반영하고, 로컬에 없는 사업자는
    /// 서버가 준 상호·대표자로 추가한다. 기존 기본 정보는 덮어쓰지 않는다.</summary>
    public static void ApplyServer(AppDb db, IReadOnlyList<SubIssuerClient.CorpInfo> corps)
    {
        // An empty reply changes nothing, so local statuses are kept.
        if (corps.Count == 0) return;
        // The main business and numbers that are not 10 digits are ignored.
        var subs = corps.Where(c => c.Main == false && c.Corp.Length == 10).ToList();
        var list = All(db);
        for (var i = 0; i < list.Count; i++)
        {
            var c = subs.FirstOrDefault(c => c.Corp == list[i].Key);
            list[i] = c is null
                ? list[i].Removed == false ? list[i] with { ServerStatus = "" } : list[i]       // 서버에서 사라진 보관분은 서버 항목만 비운다(소프트 삭제분은 보존)
                : list[i] with { ServerStatus = c.Status, Removed = false };
        }
        // Businesses known only to the server are added with just their name, representative and
        // status.
        foreach (var c in subs.Where(c => list.All(p => p.Key != c.Corp)))
            list.Add(new IssuerProfile(c.Corp, c.Name, c.Ceo, "", "", "", "", "", "", "", null, 12, "", "", c.Status, "", false));
        SaveAll(db, list);
    }

    #endregion

    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
