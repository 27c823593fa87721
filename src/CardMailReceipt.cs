namespace JalvaTec;

/// <summary>카드·PG 결제 메일 한 통에서 읽은 결제 한 건. 취소 메일은 금액이 음수다.</summary>
internal sealed class CardMailReceipt
{
    /// <summary>저장된 행의 중복 키(읽어 온 것). 비어 있으면 <see cref="DedupKey"/>가 내용으로 만든다.</summary>
    public string StoredKey { get; set; } = "";
    public string Pg { get; set; } = "";
    public DateTime Date { get; set; }
    public string Vendor { get; set; } = "";
    public string Item { get; set; } = "";
    public long Amount { get; set; }
    public string Card { get; set; } = "";
    public string ApprovalNo { get; set; } = "";
    public string ReceiptUrl { get; set; } = "";
    /// <summary>받은 메일함 주소.</summary>
    public string Account { get; set; } = "";
    public long MoneyRecordId { get; set; }
    /// <summary>보관한 원본 파일(receipts 폴더 기준 상대 경로).</summary>
    public string MailFile { get; set; } = "";
    public CardMailSlip? Slip { get; set; }
    public string MailFrom { get; set; } = "";
    public string MailSubject { get; set; } = "";
    public DateTime MailDate { get; set; }
    public string MailHtml { get; set; } = "";
    public string MailText { get; set; } = "";

    public bool IsCancel => Amount < 0;

    /// <summary>같은 결제를 알아보는 키 — 승인번호가 있으면 PG·승인번호·금액, 없으면 PG·분 단위 시각·금액·상점·품목.</summary>
    public string DedupKey => StoredKey.Length > 0 ? StoredKey
        : ApprovalNo.Trim().Length > 0 ? $"{Pg}|{ApprovalNo.Trim()}|{Amount}"
        : $"{Pg}|{Date:yyyyMMddHHmm}|{Amount}|{Vendor.Trim()}|{Item.Trim()}";

    /// <summary>저장된 행을 가리키는 키(= <see cref="DedupKey"/>).</summary>
    public string Key => DedupKey;
}

/// <summary>카드 메일에 붙은 매출전표의 금액 구성(공급가·세액·면세·봉사료·합계)과 사업자번호·파일.</summary>
internal sealed record CardMailSlip(long Supply, long Tax, long Free, long Service, long Total, string BizNo, string File);
