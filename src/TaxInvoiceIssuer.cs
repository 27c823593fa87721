/*
 * Builds tax invoice requests, sends them to the server through PhoneLink, and turns the JSON
 * replies into status records, UI messages and issue outcomes. StatusAsync with FromStatusJson
 * decides whether electronic issuing is available. Payload builds the issue body.
 * IssuePreparedAsync first records a pending ledger row, then SendRecordedIssueAsync sends the
 * body and either applies the confirmation, records the rejection, or leaves the row pending
 * through IssuePendingException. The join, consent, withdraw and certificate-URL helpers follow
 * one pattern: for a sub issuer profile they add a "corp" key to the request, and for the main
 * business or a null issuer they leave it out.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>세금계산서 발행 — 바로장부 서버(팝빌 대행)를 경유한다(Pr2 의사결정 10).
/// 팝빌 키는 서버에만 있고, 이 PC는 라이선스 키만 실어 보낸다.</summary>
internal static class TaxInvoiceIssuer
{
    /// <summary>
    /// Its wording matches the first sentence of the unrecorded-consent text that JoinResultText
    /// returns.
    /// </summary>
    internal const string JoinConsentNotRecorded = "가입은 됐지만 서버가 동의 기록을 남기지 못했습니다 — 서버 업데이트 뒤 [연동 가입·인증서]에서 동의를 다시 기록해 주세요.";
    /// <summary>
    /// These two ledger NtsState values are the only ones IsOutstanding treats as still open.
    /// </summary>
    public const string PendingState = "발행 확인 중";
    public const string NotReceivedState = "미접수 확인됨";
    /// <summary>
    /// Every IssuePendingException uses this text as its message.
    /// </summary>
    public const string PendingNote = "팝빌 접수 여부를 확인 중입니다. 문서번호를 남겨 두었습니다. 목록에서 [전송상태 확인]을 눌러 주세요.";
    /// <summary>
    /// FromStatusJson fills this record. Ready is its combined go/no-go gate, and the defaults
    /// Price 220 and Free 50 match the fallbacks it uses. Member null means the server did not
    /// report membership.
    /// </summary>
    internal sealed record PbStatus(bool Ready, bool Allowed, bool Test, string Message,
        int FreeLeft, int CreditsLeft, int Price = 220, bool? Member = null,
        bool CertOk = false, string CertIssuer = "", string CertExpire = "",
        string CertError = "", int Free = 50, bool? ConsentRecorded = null,
        bool ConsentWithdrawn = false)
    {
        /// <summary>
        /// This is true only when the plan allows issuing and membership is known. If Member is
        /// null it stays false, so an unknown state is never reported as needing setup.
        /// </summary>
        public bool NeedsSetup => Allowed && Member is not null && (Member == false || !CertOk);
        /// <summary>
        /// Only an explicit false counts as missing consent. A null ConsentRecorded, meaning the
        /// field was absent, does not trigger this.
        /// </summary>
        public bool ConsentMissing => Member == true && ConsentRecorded == false;
    }

    /// <summary>연동 회원 가입 뒤 수신할 동의 상태. 불명확한 필드는 false로 보고 호출부에서 닫는다.</summary>
    internal sealed record JoinResult(bool Already, bool ConsentRecorded);

    /// <summary>서브 사업자면 corp를 싣는 요청 본문, 본 사업자면 빈 본문.</summary>
    internal static object CorpBody(IssuerProfile? issuer)
        => issuer is not null && !issuer.IsMain ? (object)new { corp = issuer.Key } : new { };

    /// <summary>가입 응답 해석 — 동의 기록 여부를 돌려준다(서버 신측만 필드를 실어 보낸다, Pr6).
    /// 필드가 없으면(구 서버) false — 호출부가 '동의 기록 안 됨'으로 닫는다.</summary>
    internal static JoinResult ParseJoin(JsonElement r)
    {
        // A flag is read only when the root is an object and the property is exactly JSON true. A
        // string "true", a number, null or an absent field all give false, so a reply without
        // consentRecorded reads as not recorded.
        bool B(string n) => r.ValueKind == JsonValueKind.Object && r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.True;
        return new JoinResult(B("already"), B("consentRecorded"));
    }

    /// <summary>가입 직후 결과 문구 — '가입 성공처럼 보이는 미기록'을 막는다(Pr6 지침 12/13).</summary>
    internal static (string Text, bool Error) JoinResultText(JoinResult r) => r switch
    {
        { ConsentRecorded: false } => ("⚠ 가입은 됐지만 서버가 동의 기록을 남기지 못했습니다 — 서버 업데이트 뒤 [연동 가입·인증서]에서 동의를 다시 기록해 주세요.\n[다음]을 눌러 계속할 수 있습니다.", true),
        { Already: true } => ("✔ 이미 가입돼 있습니다. [다음]을 눌러 주세요.", false),
        _ => ("✔ 팝빌 연동 가입을 마쳤습니다. [다음]을 눌러 주세요.", false),
    };

    /// <summary>계산서 철회 — 팝빌을 먼저 바로잡고 장부 행을 지운다(호출부가 순서를 보장).</summary>
    public static async Task CancelAsync(AppDb db, string mgtKey, string memo)
    {
        // The reply body is never inspected. The document is disposed at once, and any exception
        // from PostAsync reaches the caller.
        using var _ = await PhoneLink.PostAsync(db,
            "/pb/cancel", new { mgtKey, memo }, 30);
    }

    /// <summary>팝빌 원문을 그대로 되돌리던 문구를 UI용으로 다듬는다(Pr5 확정).</summary>
    public static string Friendly(string message)
    {
        // 사람 확인이 필요한 발행 — 코드 없는 사유만 남긴다.
        foreach (var prefix in new[] { "late_confirm_required: ", "cert_required: " })
            if (message.StartsWith(prefix, StringComparison.Ordinal))
                return message[prefix.Length..];
        // Only the two exact prefixes, each followed by ": ", are stripped. For example,
        // "cert_required: X" becomes "X", and any other message comes back unchanged.
        return message;
    }

    /// <summary>지연 발행 확인이 필요한 경우(등록일 익일 이후) — 사장님 확인 뒤 재시도(전송 흐름서 분기).</summary>
    public static bool IsLateConfirm(Exception ex) => ex.Message.StartsWith("late_confirm_required", StringComparison.Ordinal);

    /// <summary>발행 사업자가 간이과세자(02)·면세사업자(04)인데 과세 품목이 있으면 그 사유를, 아니면 null.</summary>
    public static string? OwnTaxTypeIssue(IssuerProfile issuer, bool anyTaxable)
    {
        // The code is trimmed, so "02 " with a trailing space still counts as the simplified-tax
        // type.
        string taxType = issuer.TaxTypeCd.Trim();
        string who = issuer.IsMain ? "우리 사업자" : "발행 사업자(" + issuer.ShortName + ")";
        // This returns null unless both conditions hold. A "02" or "04" issuer whose items are all
        // non-taxable passes.
        if (!(taxType is "02" or "04" && anyTaxable)) return null;
        return taxType == "02"
            ? "✖ " + who + "가 간이과세자(세금계산서 발급 불가)로 확인됐습니다 — 과세 품목은 세금계산서를 발행할 수 없습니다(세무사 확인)."
            : "✖ " + who + "가 면세사업자로 확인됐습니다 — 과세 세금계산서가 아니라 계산서만 발행합니다. 품목의 과세 표시를 확인해 주세요.";
    }

    /// <summary>발행 가능 여부와 안내 문구(서버 /pb/status). 쓸 수 없으면 '장부에만 기록'으로 안내한다.</summary>
    public static async Task<PbStatus> StatusAsync(AppDb db, IssuerProfile? issuer = null)
    {
        // The server is skipped only when both the license key and the install secret are empty.
        // Either one alone is enough to continue to the server call.
        if (db.GetSetting("license.key", "").Trim().Length == 0 && CentralPublisher.InstallSecret(db).Length == 0)
            return new(false, false, false, "라이선스가 등록되지 않아 전자발행을 쓸 수 없습니다 — 장부에만 기록할 수 있습니다.", 0, 0);
        // Sub is true only for a non-main profile. A null issuer is treated like the main
        // business.
        bool Sub = issuer is not null && !issuer.IsMain;
        // The tag prefixes every message: the sub profile's short name in brackets, a
        // main-business tag only when sub profiles exist, and otherwise nothing, which includes a
        // null issuer.
        string Tag = Sub ? "[" + issuer!.ShortName + "] " : (issuer is not null && IssuerProfiles.HasSubs(db) ? "[본 사업자] " : "");
        // The catch order matters. For a sub issuer, an InvalidOperationException shows its own
        // message after the tag. For the main business the same exception falls through to the
        // generic could-not-connect text, as do HTTP, cancellation and JSON errors. Any other
        // exception type propagates.
        try
        {
            using var doc = await PhoneLink.PostAsync(db, "/pb/status", CorpBody(issuer), 12);
            var st = FromStatusJson(doc.RootElement, Sub, Tag);
            // The profile is marked verified only after both the post and the parse succeed, so a
            // failure in either one leaves the stored status unchanged.
            if (Sub) IssuerProfiles.SetStatus(db, issuer!.Key, "verified");   // 응답 받은 건 '등록됨'
            return st;
        }
        catch (InvalidOperationException ex) when (Sub) { return new(false, false, false, Tag + ex.Message + " — 지금은 장부에만 기록할 수 있습니다.", 0, 0); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
        { return new(false, false, false, Tag + "바로장부 서버에 연결하지 못했습니다 — 지금은 장부에만 기록할 수 있습니다.", 0, 0); }
    }

    /// <summary>상태 응답 JSON 해석(서버 /pb/status — 단위테스트용으로 분리).
    /// member가 없으면(구 서버) 가입 전으로 본다.</summary>
    internal static PbStatus FromStatusJson(JsonElement r, bool sub, string tag = "")
    {
        bool B(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.True;
        int I(string n) => r.TryGetProperty(n, out var e) && e.TryGetInt32(out var v) ? v : 0;
        string S(string n) => r.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        bool? Tri(string n) => r.TryGetProperty(n, out var e) ? e.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null } : null;   // 구버전은 false로 내지 않고 필드가 없다
        // The service counts as available only when both configured and enabled are true.
        bool allowed = B("allowed"), cmsSvc = B("configured") && B("enabled");
        bool? member = Tri("member");
        // certKnown records whether the field exists at all. Without it, an absent certOk could
        // not be told apart from a false one.
        bool certKnown = r.TryGetProperty("certOk", out _), certOk = B("certOk");   // 필드가 없으면(구 서버) 모름 — 미등록과 구분한다(Pr5)
        // certExpire is parsed with DateTime.TryParse under the current culture. The warning
        // appears when 45 or fewer days remain, including dates already past. For example, expiry
        // in 30 days adds the warning, and an unparsable date adds nothing.
        string certExpire = S("certExpire"), corpName = S("corpName").Trim();
        // 공동인증서 만료 45일 전부터 미리 알린다.
        string certWarn = certOk && DateTime.TryParse(certExpire, out var certDay) && (certDay - DateTime.Today).TotalDays <= 45
            ? $" · ⚠ 공동인증서가 {certDay:yyyy-MM-dd}에 만료됩니다(미리 새로 받아 다시 등록)" : "";
        // The message comes from the first failing check, in this order: plan allowed, service
        // configured and enabled, corpReady, member, certificate. For example, allowed true with
        // enabled false gives the "preparing" text whatever member says. A null member counts as
        // not joined.
        string msg = !allowed ? "지금 요금제에서는 전자발행을 쓸 수 없습니다(유료 요금제 필요)." + (corpName.Length > 0 ? " 서버는 이 PC를 '" + corpName + "' 라이선스로 보고 있습니다 — 다르면 도움말 > 🔑 라이선스 등록·확인에서 키를 다시 [인증]해 주세요." : "")
             : !cmsSvc ? "전자발행은 준비 중입니다 — 지금은 장부에만 기록할 수 있습니다."
             : !B("corpReady") ? (sub ? "서버에서 이 서브 사업자를 아직 쓸 수 없습니다 — [🏢 서브 사업자]에서 상태를 확인해 주세요."
                 : "서버에 이 매장 사업자번호가 없습니다 — 환경설정 > 사업자 정보를 채우고 프로그램을 다시 켜 주세요.")
             : member != true ? "팝빌 연동 가입이 아직 안 됐습니다 — 세금계산서 화면의 [연동 가입·인증서] 처음 설정 안내를 따라 주세요."
             : certKnown && !certOk ? "공동인증서가 팝빌에 등록되지 않았습니다 — [연동 가입·인증서] 처음 설정 안내의 '인증서 등록'을 해 주세요." + (S("certError").Length > 0 ? " (" + S("certError") + ")" : "")
             : $"전자발행 가능 — 이번 달 기본 제공 {I("freeLeft")}건 남음 · 포인트 {I("points"):#,0}P(1건 {I("price"):#,0}P, {I("creditsLeft")}건 더 가능)" + certWarn
                 + (B("test") ? " · ⚠ 팝빌 테스트 서버(실제 국세청 전송 안 됨)" : "");
        // Ready follows the same checks, except that a missing certOk field does not block it.
        // CertOk is true when certOk is true, or when the field is absent and member is true.
        // Price falls back to 220 when it is 0 or missing. Free falls back to 50 only when the
        // field is absent, so "free":0 stays 0.
        return new PbStatus(allowed && cmsSvc && B("corpReady") && member == true && (!certKnown || certOk), allowed, B("test"), tag + msg, I("freeLeft"),
            I("creditsLeft"), I("price") > 0 ? I("price") : 220, member, certOk || (!certKnown && member == true), S("certIssuer"), certExpire,
            S("certError"), r.TryGetProperty("free", out _) ? I("free") : 50, Tri("consentRecorded"), B("consentWithdrawn"));
    }

    /// <summary>팝빌 문서번호(MgtKey) = BJ + yyyyMMdd + "-" + 장부 ID — 팝빌은 문서번호당 1건만 허용한다.</summary>
    public static string MgtKey(TaxInvoiceRules.Doc doc, long recordId)
        => "BJ" + doc.WriteDate.ToString("yyyyMMdd") + "-" + recordId;

    /// <summary>발행 요청 본문(팝빌 TaxInvoice 구조에 맞춘 목록). 공급받는자 = 거래처 장부값(프로필).</summary>
    public static Dictionary<string, object?> Payload(AppDb db, TaxInvoiceRules.Doc doc,
        Partner buyer, string purpose, string mgtKey, int modifyCode = 0, string orgMgtKey = "", object? late = null,
        IReadOnlyList<string>? remarks = null, string emailSubject = "", IssuerProfile? issuer = null)
    {
        // 서브 사업자가 발행하면 그 사업자를 공급자로 싣고, 본 사업자 발행에는 영향을 주지 않는다.
        IssuerProfile? sub = issuer is not null && !issuer.IsMain ? issuer : null;
        // Missing settings read as "", and all values are trimmed.
        string S(string k) => db.GetSetting(k, "").Trim();
        // A sub supplier's contact falls back to its CEO name when the contact name is blank. The
        // main business always uses the representative setting as its contact.
        object? supplier = sub is not null
            ? new  // 서브 사업자 — 공급자 자리
            {
                corpName = sub.CorpName.Trim(), ceoName = sub.CeoName.Trim(), addr = sub.Addr.Trim(),
                bizType = sub.BizType.Trim(), bizClass = sub.BizClass.Trim(),
                contactName = sub.ContactName.Trim().Length > 0 ? sub.ContactName.Trim() : sub.CeoName.Trim(), email = sub.Email.Trim(), tel = sub.Tel.Trim()
            }
            : new
            {
                corpName = S("company.name"), ceoName = S("company.representative"), addr = S("company.address"),
                bizType = S("company.business_type"), bizClass = S("company.business_category"),
                contactName = S("company.representative"), email = S("company.email"), tel = S("company.phone"),
            };
        // The (long) casts drop any fraction from the amounts. Quantity and price keep at most two
        // decimals, so 2 becomes "2", 1.5 becomes "1.5" and 1.234 becomes "1.23". Each item gets
        // the document's write date, and null remarks are sent as an empty list.
        var p = new Dictionary<string, object?>
        {
            ["mgtKey"] = mgtKey,
            ["invoice"] = new
            {
                writeDate = doc.WriteDate.ToString("yyyyMMdd"),
                purpose,                                                  // 영수 | 청구
                taxType = doc.TypeName,                                   // 세금계산서 | 계산서
                invoicer = supplier,
                buyer = BuyerPayload(buyer, TaxInvoiceRules.StripParen(db)),
                supply = (long)doc.Supply, tax = (long)doc.Tax, total = (long)doc.Total,
                remarks = remarks ?? [],
                items = doc.Items.Select(i => new
                {
                    date = doc.WriteDate.ToString("yyyyMMdd"),
                    name = i.Name, spec = i.Spec,
                    qty = i.Qty.ToString("0.##"), unitCost = i.Price.ToString("0.##"),
                    supply = (long)i.Supply, tax = (long)i.Tax,
                }).ToList(),
            },
        };
        // The modify block is added only for a positive code. orgMgtKey goes with it even when it
        // is empty.
        if (modifyCode > 0)
            p["modify"] = new { code = modifyCode, orgMgtKey };   // 수정 발행 — 수정사유 코드와 원본 문서번호
        // Each optional key is added only when it has a value, so the server sees the key as
        // absent rather than as null or empty.
        if (late is not null) p["late"] = late;                                                   // 선택: 익일 이후 발급 지연 확인
        if (emailSubject.Length > 0) p["emailSubject"] = emailSubject;
        // For a sub issuer, corp appears here at the top level as well as in the supplier data
        // above. Main-business requests never carry it.
        if (sub is not null) p["corp"] = sub.Key;                                 // 서브 사업자 발행
        return p;
    }

    /// <summary>공급받는자 페이로드 — 거래처 장부값을 그대로 담고, stripParen이면 괄호 별칭을 뗀 이름으로 보낸다.</summary>
    internal static object BuyerPayload(Partner buyer, bool stripParen = false) => new
    {
        corpNum = TaxInvoiceRules.Digits(buyer.BusinessNumber),
        corpName = stripParen ? TaxInvoiceRules.IssueName(buyer.Name) : buyer.Name,
        ceoName = buyer.Representative,
        addr = (buyer.Address + " " + buyer.AddressDetail).Trim(), bizType = buyer.BusinessType,
        bizClass = buyer.BusinessItem, email = buyer.Email,
        email2 = (buyer.Email2 ?? "").Trim(),   // 선택 필드
    };

    /// <summary>회원 가입(/pb/join, Pr3 — 약관·가입 전용).</summary>
    public static async Task<JoinResult> JoinAsync(AppDb db, string contactName, string contactEmail, string contactTel,
        IssuerProfile? issuer = null, bool consent = false)
    {
        // The consent result comes from ParseJoin, so a reply without consentRecorded reads as not
        // recorded, and JoinResultText reports it as an error.
        using var doc = await PhoneLink.PostAsync(db, "/pb/join", JoinBody(db, contactName, contactEmail, contactTel, issuer, consent), 30);
        return ParseJoin(doc.RootElement);
    }
    /// <summary>가입 요청 본문 — 서브키 연동이면 corp를 싣는다(Pr6 지침 7).</summary>
    internal static object JoinBody(AppDb db, string contactName, string contactEmail, string contactTel, IssuerProfile? issuer, bool consent = false)
    {
        // Main-business fields come from trimmed settings, while sub-business fields come from the
        // profile. Both bodies carry the consent flag as passed (default false) and the same
        // version label.
        string S(string k) => db.GetSetting(k, "").Trim();
        const string version = "2026-10 v1";
        return issuer is not null && !issuer.IsMain
            ? new { corp = issuer.Key, corpName = issuer.CorpName.Trim(), ceoName = issuer.CeoName.Trim(), addr = issuer.Addr.Trim(),
                bizType = issuer.BizType.Trim(), bizClass = issuer.BizClass.Trim(), contactName, contactEmail, contactTel,
                consent, consentVersion = version }
            : (object)new { corpName = S("company.name"), ceoName = S("company.representative"), addr = S("company.address"),
                bizType = S("company.business_type"), bizClass = S("company.business_category"), contactName,
                contactEmail, contactTel, consent, consentVersion = version };
    }

    /// <summary>연동 가입 뒤 개인정보 제3자 제공 동의를 따로 기록한다.</summary>
    public static async Task<bool> RecordConsentAsync(AppDb db, IssuerProfile? issuer = null)
    {
        // Only a literal true consentRecorded in the reply makes this return true.
        using var doc = await PhoneLink.PostAsync(db, "/pb/consent", ConsentBody(issuer), 20);
        return ParseJoin(doc.RootElement).ConsentRecorded;
    }
    /// <summary>
    /// The body always sends consent true, and the version label matches JoinBody's.
    /// </summary>
    internal static object ConsentBody(IssuerProfile? issuer)
        => issuer is not null && !issuer.IsMain
            ? new { consent = true, consentVersion = "2026-10 v1", corp = issuer.Key }   // 서브 사업자면 corp를 싣는다
            : (object)new { consent = true, consentVersion = "2026-10 v1" };

    /// <summary>
    /// A message starting with the server's 404 prefix means the endpoint is not on the server yet.
    /// Any other message goes through Friendly.
    /// </summary>
    internal static string ConsentRecordError(string message)
        => message.StartsWith("서버 응답 404", StringComparison.Ordinal)
            ? "동의 기록은 바로장부 서버 업데이트 뒤에 할 수 있습니다. 발행은 지금처럼 쓰실 수 있습니다."
            : "동의를 기록하지 못했습니다: " + Friendly(message);

    public static async Task<string> WithdrawConsentAsync(AppDb db, IssuerProfile? issuer = null)
    {
        // The body is the same as for status and cert-url: {} for the main business, and corp for
        // a sub issuer.
        using var doc = await PhoneLink.PostAsync(db, "/pb/consent-withdraw", CorpBody(issuer), 20);
        // A blank or non-string server message falls back to the default confirmation text.
        return ConsentWithdrawMessage(doc.RootElement);
    }

    /// <summary>동의 철회 응답 문구 — 서버 message가 있으면 그것을, 없으면 기본 안내를 돌려준다.</summary>
    internal static string ConsentWithdrawMessage(JsonElement r)
        => r.ValueKind == JsonValueKind.Object && r.TryGetProperty("message", out var m)
           && m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } message
            ? message
            : "팝빌 연동 가입을 위한 개인정보 제3자 제공 동의를 철회했습니다.";

    /// <summary>
    /// This follows the same 404 split as ConsentRecordError, with withdrawal wording.
    /// </summary>
    internal static string ConsentWithdrawError(string message)
        => message.StartsWith("서버 응답 404", StringComparison.Ordinal)
            ? "동의 철회는 바로장부 서버 업데이트 뒤에 쓸 수 있습니다. 급하시면 개인정보 보호책임자(010-0000-0000)에게 요청해 주세요."
            : "동의를 철회하지 못했습니다: " + Friendly(message);

    /// <summary>공동인증서 등록용 팝빌 URL을 받는다(/pb/cert-url).</summary>
    public static async Task<string> CertUrlAsync(AppDb db, IssuerProfile? issuer = null)
    {
        using var doc = await PhoneLink.PostAsync(db, "/pb/cert-url", CorpBody(issuer), 20);
        // GetProperty throws when "url" is absent, and a JSON null url gives "".
        return doc.RootElement.GetProperty("url").GetString() ?? "";
    }

    /// <summary>상태(화면 의뢰 응답) — MgtKey → (상태코드, 안내문).</summary>
    public static async Task<Dictionary<string, DocState>> StatesAsync(AppDb db, IReadOnlyList<string> mgtKeys,
        IReadOnlyDictionary<string, string>? checkMissing = null)
    {
        var result = new Dictionary<string, DocState>();
        // Empty keys are dropped and duplicates removed before batching in groups of 100. For
        // example, 250 keys mean three posts of 100, 100 and 50, and no usable keys means no
        // request and an empty result.
        foreach (var chunk in mgtKeys.Where(k => k.Length > 0).Distinct().Chunk(100))
        {
            // Each batch carries only the checkMissing entries whose keys are in that batch.
            var body = checkMissing is null
                ? (object)new { mgtKeys = chunk }
                : new { mgtKeys = chunk, checkMissing = chunk.Where(checkMissing.ContainsKey).ToDictionary(k => k, k => checkMissing[k]) };
            using var doc = await PhoneLink.PostAsync(db, "/pb/states", body, 30);
            // Each batch's parsed states are merged into the running result by rebuilding the
            // dictionary.
            result = result.Concat(ParseStates(doc.RootElement)).ToDictionary(x => x.Key, x => x.Value);
        }
        return result;
    }

    /// <summary>상태 응답 JSON 해석(서버 /pb/states 응답 = MgtKey → {stateCode, text} — 단위테스트용).</summary>
    internal static Dictionary<string, DocState> ParseStates(JsonElement root)
    {
        string S(JsonElement value, string key) => value.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? ""
            : "";
        var result = new Dictionary<string, DocState>();
        // A reply with no "states" object, or with one that is not an object, yields an empty
        // dictionary.
        if (root.TryGetProperty("states", out var states) && states.ValueKind == JsonValueKind.Object)
            foreach (var p in states.EnumerateObject())
            {
                var v = p.Value;
                // Entries that are not objects are skipped, so they do not appear in the result at
                // all.
                if (v.ValueKind != JsonValueKind.Object) continue;
                // Both spellings of the approval-number field are tried, and the first non-empty
                // one wins.
                var nts = S(v, "ntsConfirmNum");       // 팝빌 목록/상세 JSON의 실제 필드(대소문자 차이 포함)
                if (nts.Length == 0) nts = S(v, "ntsconfirmNum");
                // A missing or non-integer stateCode becomes 0. CanCancel and CanModify are true
                // only for a literal true.
                result[p.Name] = new DocState(
                    v.TryGetProperty("stateCode", out var sc) && sc.TryGetInt32(out var code) ? code : 0,
                    S(v, "text"),
                    v.TryGetProperty("canCancel", out var cc) && cc.ValueKind == JsonValueKind.True,   // 팝빌 StateResult canCancel/canModify
                    v.TryGetProperty("canModify", out var cm) && cm.ValueKind == JsonValueKind.True,
                    nts,
                    S(v, "issueStatus"));
            }
        return result;
    }

    internal sealed record DocState(int Code, string Text, bool CanCancel, bool CanModify, string Nts = "", string IssueStatus = "")
    {
        /// <summary>
        /// A row is accepted when issueStatus is "accepted", or when issueStatus is empty and the
        /// code is 300–399 or 600–699. For example, 305 with an empty issueStatus is accepted, but
        /// 305 with issueStatus "pending" is not.
        /// </summary>
        public bool IsAccepted => IssueStatus == "accepted"
            || (IssueStatus.Length == 0 && Code is >= 300 and < 400 or >= 600 and < 700);
    }

    /// <summary>접수 여부를 확정할 수 없는 발행 — 문서번호를 남기고 상태 확인을 기다린다.</summary>
    internal sealed class IssuePendingException : InvalidOperationException
    {
        /// <summary>
        /// There is no message parameter, so every pending case shows PendingNote.
        /// </summary>
        public IssuePendingException()
            : base(PendingNote)
        {
        }
    }

    /// <summary>
    /// Because it derives from InvalidOperationException, a catch for that type also catches this
    /// one unless an earlier clause handles it.
    /// </summary>
    internal sealed class IssueRejectedException : InvalidOperationException
    {
        /// <summary>
        /// providerConfirmed comes from ParseIssueReply's code-and-prefix checks.
        /// </summary>
        public IssueRejectedException(string message, bool providerConfirmed)
            : base(message)
        {
            ProviderConfirmed = providerConfirmed;
        }

        /// <summary>
        /// SendRecordedIssueAsync reads this on a retry to decide whether a rejection can be
        /// recorded as final.
        /// </summary>
        internal bool ProviderConfirmed { get; }
    }

    public static async Task<string> IssueAsync(AppDb db, object payload)
    {
        try
        {
            // The pair holds the HTTP status and the raw body, so ParseIssueReply can judge
            // non-2xx replies itself.
            var (status, body) = await PhoneLink.PostRawAsync(db, "/pb/issue", payload, 60);
            // This runs for any reply that arrives, before parsing, so point balances refresh even
            // when the reply turns out to be pending or rejected.
            PointService.RefreshSoon(db);
            string result = ParseIssueReply(status, body);
            // This is reached only after ParseIssueResult returned an approval number, or "" when
            // the reply had none.
            PetEvents.NotifyMoment(PetMoment.Stamp);    // 발행 → 펫 반응
            return result;
        }
        catch (Exception ex) when (IsUncertainTransport(ex))
        { throw new IssuePendingException(); }
    }

    /// <summary>
    /// OperationCanceledException also covers TaskCanceledException. An unreadable JSON body counts
    /// as an unknown outcome, not a failure.
    /// </summary>
    internal static bool IsUncertainTransport(Exception ex) => ex is HttpRequestException or OperationCanceledException
        or IOException or JsonException;

    /// <summary>
    /// A row counts as outstanding only when it has a document number and is in one of the two
    /// waiting states.
    /// </summary>
    internal static bool IsOutstanding(TaxInvoiceRecord r) => r.MgtKey.Length > 0
        && r.NtsState is PendingState or NotReceivedState;

    /// <summary>
    /// This builds a synthetic accepted state with code 300, which IsAccepted recognises.
    /// </summary>
    internal static DocState Accepted(string nts) => new(300, "", false, false, nts, "accepted");

    internal static async Task<string> IssuePreparedAsync(AppDb db, TaxInvoiceRecord original, TaxInvoiceRecord prepared,
        object payload, Func<object, Task<string>>? send = null, long sourceInvoiceId = 0, long unlinkInvoiceId = 0,
        IReadOnlyCollection<long>? replaceInvoiceIds = null)
    {
        // The pending row is written before anything is sent, so a crash in mid-send still leaves
        // the document number on record.
        var pending = db.BeginTaxInvoiceIssue(original, prepared, payload, sourceInvoiceId, unlinkInvoiceId,
            replaceInvoiceIds);
        return await SendRecordedIssueAsync(db, pending, payload, send);
    }

    internal static async Task<string> SendRecordedIssueAsync(AppDb db, TaxInvoiceRecord pending, object payload,
        Func<object, Task<string>>? send = null, bool retry = false)
    {
        string nts;
        // The send hook replaces IssueAsync for any caller that supplies one.
        try { nts = send is null ? await IssueAsync(db, payload) : await send(payload); }
        catch (IssueRejectedException ex) when (!retry || ex.ProviderConfirmed)
        {
            try
            {
                if (!db.RejectTaxInvoiceIssue(pending)) throw new IssuePendingException();
            }
            catch (Exception ex2) when (ex2 is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or IOException)
            { throw new IssuePendingException(); }
            // The original rejection is rethrown only after the ledger recorded it. If the record
            // call returns false or throws a database, invalid-operation or IO error, the outcome
            // stays pending.
            throw;
        }
        catch (Exception ex) when (IsUncertainTransport(ex) || ex is InvalidOperationException)
        { throw new IssuePendingException(); }        // 확인 가능한 300~399만 발행, 그 외에는 보류로 보존한다.
        // A successful send is still reported as pending if the confirmation cannot be written, so
        // the ledger never lags behind the provider silently.
        try
        {
            if (!db.ApplyTaxInvoiceIssueConfirmation(pending, Accepted(nts))) throw new IssuePendingException();
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException or IOException)
        { throw new IssuePendingException(); }
        // The approval number may be "" when the reply did not include one.
        return nts;
    }

    /// <summary>발행 응답의 안전한 해석 — 판정 불가 응답은 보류이며 발행으로 오해하지 않는다.</summary>
    internal static string ParseIssueReply(int status, string body)
    {
        // 500과 408은 처리 중이거나 응답 확인에 실패한 상태이다 — 거절로 오해하지 말고 같은 건만 조회·재시도하게 한다.
        if (status >= 500 || status == 408) throw new IssuePendingException();
        // Any JsonException while parsing, including a 2xx reply with a malformed body, ends as
        // pending. Rejection and pending exceptions thrown inside the try are not caught here.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (status is >= 200 and < 300)
            {
                return ParseIssueResult(doc.RootElement);
            }
            var root = doc.RootElement;
            // Statuses below 400 that are not 2xx, or an error body without a string "detail",
            // stay pending because the outcome cannot be judged.
            if (status is < 400 or >= 500 || root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("detail", out var detail) || detail.ValueKind != JsonValueKind.String)
            { throw new IssuePendingException(); }
            string msg = detail.GetString() ?? "";
            // A rejection counts as provider-confirmed only for these exact pairs: 409 with the
            // late-confirm prefix, 412 with the cert prefix, or 422 with one of the two listed
            // trailing codes.
            bool providerConfirmed = status == 409 && msg.StartsWith("late_confirm_required: ", StringComparison.Ordinal)
                || status == 412 && msg.StartsWith("cert_required: ", StringComparison.Ordinal)
                || status == 422 && (msg.EndsWith("(-10004010)", StringComparison.Ordinal)
                    || msg.EndsWith("(-10010030)", StringComparison.Ordinal));
            // An unconfirmed 409, 422 or 425 stays pending, while other 4xx replies become
            // unconfirmed rejections. For example, 422 with another suffix is pending, and 400 is
            // rejected with providerConfirmed false.
            if (!providerConfirmed && (status is 409 or 422 or 425))
            { throw new IssuePendingException(); }
            throw new IssueRejectedException(PhoneLink.ServerMessage(status, body), providerConfirmed);
        }
        catch (JsonException) { throw new IssuePendingException(); }
    }

    /// <summary>보류·처리 중(305)·ok가 아닌 응답은 보류로 닫고, 성공이면 국세청 승인번호를 돌려준다(없으면 빈 문자열).</summary>
    internal static string ParseIssueResult(JsonElement root)
    {
        // The reply is pending when the root is not an object, when pending is true, when the
        // numeric stateCode is 305, or when ok is missing or not exactly true.
        if (root.ValueKind != JsonValueKind.Object || root.TryGetProperty("pending", out var p)
            && p.ValueKind == JsonValueKind.True || root.TryGetProperty("stateCode", out var sc)
            && sc.ValueKind == JsonValueKind.Number && sc.TryGetInt32(out var code) && code == 305
            || !root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new IssuePendingException();
        // A missing or non-string ntsConfirmNum gives "", which still counts as success.
        return root.TryGetProperty("ntsConfirmNum", out var nts) && nts.ValueKind == JsonValueKind.String
            ? nts.GetString() ?? "" : "";
    }

    /// <summary>거래에서 만든 매출 세금계산서를 장부에 기록한다.</summary>
    public static long Record(AppDb db, TaxInvoiceRules.Doc doc, Partner buyer, string purpose, string status,
        string memo, string ownCorp = "")
        => db.SaveTaxInvoiceFromLedger(new TaxInvoiceRecord(0, doc.WriteDate, "매출", buyer.Name, buyer.BusinessNumber,
            doc.Supply, doc.Tax, status, memo, "", false, false,
            System.Text.Json.JsonSerializer.Serialize(doc.Items), purpose, doc.TypeName, "", buyer.Id, 0, "", "",
            ownCorp, ""), doc.TransactionIds);
}
