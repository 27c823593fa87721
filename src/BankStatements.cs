namespace JalvaTec;

/// 거래내역 파일의 거래 한 줄입니다.
internal sealed record BankStatementRow(
    DateTime At,
    bool HasTime,
    string Description,
    string Counterparty,
    decimal Deposit,
    decimal Withdrawal,
    decimal Balance,
    string Kind,
    string Branch,
    string Memo);

/// 읽어 들인 거래내역 파일 하나입니다.
internal sealed record BankStatementFile(
    string Bank, string AccountNo, string Holder,
    int HeaderRow, IReadOnlyList<string> Headers,
    List<BankStatementRow> Rows, int Skipped);
