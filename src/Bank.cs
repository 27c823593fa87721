namespace JalvaTec;

// ---- 은행/계좌 ---------------------------------------------------------------
// 입출금 거래내역의 '계좌/은행 선택'에 쓰인다. 계좌번호는 표시/검색만 하므로 여기서 운반만 한다.

/// <summary>등록된 계좌.</summary>
internal sealed record BankAccount(long Id, string Bank, string AccountNo, string Alias,
                                   string Holder, bool IsActive, string SourceRef = "")
{
    /// <summary>계좌번호의 숫자만.</summary>
    public string Digits => new(string.IsNullOrEmpty(AccountNo)
        ? []
        : AccountNo.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    /// <summary>드롭다운 표시명: 별칭, 없으면 "은행 뒤4".</summary>
    public string Display => string.IsNullOrWhiteSpace(Alias)
        ? $"{Bank} {(Digits.Length >= 4 ? Digits[^4..] : AccountNo)}".Trim()
        : Alias.Trim();
}

// ---- 은행 거래내역(연동 계좌의 원장) ------------------------------------------

/// <summary>은행 거래내역 1줄(거래처 키는 Counterparty).</summary>
internal sealed record BankLine(
    long Id, long AccountId, DateTime At, bool HasTime, string Description,
    string Counterparty, decimal Deposit, decimal Withdrawal, decimal Balance,
    string Kind, string Branch, string Memo, string Source, long Seq);

/// <summary>지출 레코드↔입출금 링크.</summary>
internal sealed record BankLink(long BankId, string RefKind, long RefId);

// ---- 고정지출 플래너 -----------------------------------------------------------

internal sealed record FixedExpense(
    long Id, string Name, string Category, decimal Amount, int Day,
    string StartDate, string EndDate, bool IsActive, string Memo);
