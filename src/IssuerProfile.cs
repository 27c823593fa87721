using System.Text.Json.Serialization;

namespace JalvaTec;

/// <summary>발행자(공급자) 프로필 — 본(사업)자 + 부(현장)사업자.
/// 앱은 이 스냅샷을 신원의 정본으로 쓴다(③-app): 일감·전송은 placeSeqNo만 보내고
/// 국세청 등록 데이터는 범용 전송(organizations/upsert, jangbuToken)만으로
/// 서버 DB에 보관되므로 공급자 정보는 다시 보내지 않는다. 스냅샷(issuers.json)은
/// 서버 저장 전 캐시·표시·오프라인 폴백이며 연결이 되면 서버 조회가 항상 우선한다.
/// Label은 차별화된 표시 이름·Removed는 지움 표시, ServerStatus/NtsCheckedAt은
/// 서버 등록 상태·최근 국세청 확인 시각을 캐시한다(등록 미확인·분실은 서버 조회
/// 결과가 정본이며 스냅샷은 폴백, 저장만으로 분실을 복원하는 경로는 없다).</summary>
internal sealed record IssuerProfile(
    string BizNo,                      // 사업자등록번호 — 표시는 하이픈 포함, 내부 키는 숫자만
    string CorpName,                   // 법인명/상호 (공급자상호)
    string CeoName,                    // 대표자명 (공급자성명)
    string Addr = "",                  // 사업장주소 (공급자사업장주소)
    string BizType = "",               // 업태
    string BizClass = "",              // 종목
    string ContactName = "",           // 공급자(담당)자명 (공급자담당자명)
    string Email = "",                 // 전자우편 (공급자이메일)
    string Tel = "",                   // 연락처 (공급자연락처)
    string TaxTypeCd = "",             // 과세종류 코드 (NTS IssuerSnapshot.taxationType)
    bool? Corporation = null,          // 법인사업자 여부 — 국세청 bsnm 터미네이터(법인/개별), null=불명
    int FiscalEndMonth = 12,           // 사업연도 종료월 — 9월 결산 법인은 다르다
    string OpenDate = "",              // 개업일 (비움=모름)
    string Label = "",                 // 지점/용도 구분명 — 미기재면 국세청 상호를 쓴다
    string ServerStatus = "",          // 서버 연결 시 등록 상태: verified/mismatch/unreachable/"" (미확인)
    string NtsCheckedAt = "",          // 국세청 확인 시각 (UTC ISO, "" = 미확인)
    bool Removed = false)              // '뺀 사업자' — 드롭다운에서 숨김, 일괄 반영에서 제외
{
    /// <summary>본 사업자(업무용 상단 프로필 = 법인사업자, 삭제 불가).</summary>
    [JsonIgnore]
    public bool IsMain { get; init; }

    /// <summary>신원 키(숫자만 10자리) — 본 사업자는 ""(키 필드 null).
    /// 일감에 까먹음 없이 기록되는 값이며 서버의 공급자별 배분 단위다.</summary>
    [JsonIgnore]
    public string Key => IsMain ? "" : TaxInvoiceRules.Digits(BizNo);

    /// <summary>법인사업자 여부. 터미네이터가 불분명하면 사업자번호 8·9 규칙으로 판단한다.</summary>
    [JsonIgnore]
    public bool IsCorporation => Corporation ?? IssuerProfiles.LooksCorporation(BizNo);

    /// <summary>일상 표시용 짧은 명칭 — 입력란에는 이걸 넣는다("사업자는 늘 짧은 명칭으로").</summary>
    [JsonIgnore]
    public string ShortName => IsMain ? "본 사업자" :
        (Label.Trim().Length > 0 ? Label.Trim() : CorpName.Trim());

    /// <summary>사업자관리 목록·위젯 표기 — "구분명 — 상호 (사업자번호)", 본 사업자는 "본 사업자 — 상호".
    /// 지운 부(현장)사업자에는 "(뺀 사업자)" 접두어 — 숨김 상태가 목록에서 한눈에 보이게.</summary>
    [JsonIgnore]
    public string DisplayName => IsMain ? "본 사업자 — " + CorpName.Trim() :
        (Removed ? "(뺀 사업자) " : "") +
        (Label.Trim().Length > 0 ? Label.Trim() + " — " + CorpName.Trim() : CorpName.Trim()) +
        " (" + InputFormat.BusinessNumber(Key) + ")";

    /// <summary>발행 작업에 쓸 수 있는지 — 본 사업자이거나 국세청 확인을 마친(verified) 부 사업자.
    /// 지운 항목·미확인·틀림은 false(등록되지 않은 공급자 번호로는 발행하지 않는 부수 필터).</summary>
    [JsonIgnore]
    public bool Usable => IsMain || (!Removed && ServerStatus == "verified");
}
