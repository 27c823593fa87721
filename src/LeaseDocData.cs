namespace JalvaTec;

/// <summary>
/// 임대차 계약서 한 부의 값 — 임대차 기록(lease_contracts.doc_json)에 JSON으로 둔다. 날짜는 "yyyy-MM-dd" 글.
/// BizNo·Birth가 둘 다 null이면(나누기 전에 저장한 계약서) 주민·사업자번호를 Id 한 칸으로 쓴다.
/// </summary>
internal sealed record LeaseDocData
{
    public string Type { get; init; } = LeaseDoc.Store;

    public string LessorName { get; init; } = "";
    public string LessorPhone { get; init; } = "";
    public string LessorFirm { get; init; } = "";
    public string LessorId { get; init; } = "";
    public string? LessorBizNo { get; init; }
    public string? LessorBirth { get; init; }
    public string LessorAddress { get; init; } = "";

    public string LesseeName { get; init; } = "";
    public string LesseePhone { get; init; } = "";
    public string LesseeFirm { get; init; } = "";
    public string LesseeId { get; init; } = "";
    public string? LesseeBizNo { get; init; }
    public string? LesseeBirth { get; init; }
    public string LesseeAddress { get; init; } = "";

    public string Place { get; init; } = "";     // 소재지
    public string Part { get; init; } = "";      // 임대할 부분
    public string Area { get; init; } = "";      // 면적(㎡)
    public string Use { get; init; } = "";       // 임차 목적

    public decimal Deposit { get; init; }
    public decimal DownPay { get; init; }
    public string DownPayDate { get; init; } = "";
    public decimal MiddlePay { get; init; }
    public string MiddlePayDate { get; init; } = "";
    public decimal Balance { get; init; }
    public string BalanceDate { get; init; } = "";
    public decimal Rent { get; init; }
    public bool RentVat { get; init; }
    /// <summary>차임 지급일 — 31 이상은 말일, 0은 빈칸.</summary>
    public int PayDay { get; init; }
    public decimal ManageFee { get; init; }
    public string ManageNote { get; init; } = "";
    public string Account { get; init; } = "";

    public string Start { get; init; } = "";
    public string End { get; init; } = "";
    public string ContractDate { get; init; } = "";
    public string Special { get; init; } = "";
    /// <summary>우리 쪽 서명란에 도장을 찍을지.</summary>
    public bool Stamp { get; init; } = true;
}
