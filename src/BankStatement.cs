/*
 * Turns a bank transaction spreadsheet into a parsed statement and loads its rows into the
 * database. Read gets the table from TabularReader and hands it to Parse. Parse finds the header
 * row within the first 30 rows, takes bank, account number and holder from the cells above it, and
 * converts each later row with TryDate, Money and SignedMoney. Import resolves or creates the
 * account, records an import batch and inserts the rows under keys from Keys. Those keys depend
 * only on account and row content, so importing the same rows again yields the same keys.
 * BalanceBreaks later checks stored lines for running balances that do not add up.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

// 은행 거래내역 Excel 가져오기: 계좌 생성/매칭 + 거래별 키로 중복 없이 적재, 가져오기 묶음 기록.
internal static class BankStatement
{
    // 파일명/안의 암시용 은행명. 파일 안에 "하나은행 거래내역…" 같이 명시된 경우를 우선한다.
    private static readonly string[] Banks =
    [
        "하나","국민","농협","우리","신한","기업","새마을","신협","우체국","수협","카카오","토스","케이뱅크","제일","씨티","부산","대구","경남","광주","전북","제주","산업"
    ];

    /// <summary>
    /// A bank name found inside the file wins. The file name is consulted only when Parse found
    /// none, so a file named "하나_거래내역" yields "하나은행" through BankName.
    /// </summary>
    public static BankStatementFile Read(string path)
    {
        var file = Parse(TabularReader.Read(path));
        if (file.Bank.Length == 0)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // The first array entry contained in the name wins, so the order of Banks decides
            // ties.
            var hit = Banks.FirstOrDefault(b => name.Contains(b, StringComparison.Ordinal));
            if (hit is not null) file = file with { Bank = BankName(hit) };
        }
        return file;
    }

    /// <summary>
    /// Only the listed keys get fixed names. Any other key has "은행" appended, e.g. "국민" becomes
    /// "국민은행".
    /// </summary>
    private static string BankName(string key) => key switch
    {
        "새마을" => "새마을금고",
        "신협" => "신협",
        "우체국" => "우체국",
        "카카오" => "카카오뱅크",
        "토스" => "토스뱅크",
        "케이뱅크" => "케이뱅크",
        "제일" => "SC제일은행",
        _ => key + "은행",
    };

    /// <summary>
    /// Removes whitespace, underscores, hyphens, slashes, middle dots and parentheses, so a header
    /// "입금 (원)" is compared as "입금원".
    /// </summary>
    private static string Norm(string? s) => Regex.Replace(s ?? "", @"[\s_\-/·()]", "");

    // 실제 거래표 머리글인지(날짜·잔액 열과 입금·출금 중 하나 이상의 열이 있는지)
    private static Columns? FindColumns(string[] header)
    {
        // Returns the first column whose normalized header satisfies the predicate, or -1. A -1
        // later reads as an empty cell through Cell.
        int Find(Func<string, bool> pred)
        {
            for (int i = 0; i < header.Length; i++)
                if (pred(Norm(header[i]))) return i;
            return -1;
        }

        int date = Find(h => h is "거래일시" or "거래일자" or "거래날짜" or "거래일" or "일자" or "날짜" or "거래일자시간");
        int balance = Find(h => h.Contains("잔액", StringComparison.Ordinal));
        int deposit = Find(h => h is "입금" or "입금액" or "입금금액" or "맡기신금액" or "입금(원)" or "입금원");
        int withdrawal = Find(h => h is "출금" or "출금액" or "출금원" or "출금금액" or "지급금액" or "찾으신금액" or "출금(원)");
        // A row is accepted as the header only with a date column, a balance column and at least
        // one amount column.
        if (date < 0 || balance < 0 || (deposit < 0 && withdrawal < 0)) return null;
        return new Columns(
            Date: date,
            Time: Find(h => h is "거래시간" or "시간" or "시각"),
            Deposit: deposit,
            Withdrawal: withdrawal,
            Balance: balance,
            Description: Find(h => h is "적요" or "거래기록사항" or "내용" or "거래내용" or "기재내용" or "적요내용"),
            Counterparty: Find(h => h.Contains("의뢰인", StringComparison.Ordinal) || h.Contains("수취인", StringComparison.Ordinal)
                || h is "보낸분받는분" or "입금자" or "받는분" or "보낸분" or "상대방"),
            Memo: Find(h => h is "추가메모" or "메모" or "비고" or "거래메모"),
            Kind: Find(h => h is "구분" or "거래구분" or "거래종류"),
            Branch: Find(h => h is "거래점" or "취급점" or "거래점명" or "처리점")
        );
    }

    /// <summary>
    /// Zero-based column indexes, where -1 means the column is absent.
    /// </summary>
    private sealed record Columns(int Date, int Time, int Deposit, int Withdrawal, int Balance,
        int Description, int Counterparty, int Memo, int Kind, int Branch);

    internal static BankStatementFile Parse(List<string[]> table)
    {
        int head = -1;
        Columns? cols = null;
        // 거래내역은 위쪽 몇 줄(은행명, 계좌, 조회기간)이 붙고 그 아래 거래표가 온다.
        for (int i = 0; i < Math.Min(table.Count, 30); i++)
        {
            cols = FindColumns(table[i]);
            if (cols is not null) { head = i; break; }
        }
        // With no header in the first 30 rows, the result has header index -1, no rows and nothing
        // skipped.
        if (cols is null) return new BankStatementFile("", "", "", -1, Array.Empty<string>(), new List<BankStatementRow>(), 0);

        // Non-blank, trimmed cells above the header, flattened in row order. Each cell is scanned
        // below as one "line".
        var top = table.Take(head).SelectMany(r => r)
            .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).ToList();
        var topText = string.Join(" ", top);
        var bankHit = Banks.FirstOrDefault(b => topText.Contains(b, StringComparison.Ordinal));

        // Absent columns (-1) and rows shorter than the header both give "", so optional columns
        // never index out of range.
        string Cell(string[] row, int col) => col < 0 || col >= row.Length ? "" : (row[col] ?? "").Trim();

        string bank = bankHit is null ? "" : BankName(bankHit);
        string accountNo = "";
        string holder = "";
        for (int i = 0; i < top.Count; i++)
        {
            string line = top[i];
            if (accountNo.Length == 0)
            {
                // The dashed form is tried first. A bare 10–16 digit run is taken only from a cell
                // that mentions 계좌.
                // Dashed runs that read as dates (inquiry period, print date) are passed over.
                Match? m = Regex.Matches(line, @"\d{2,6}-\d{2,8}-\d{1,8}(?:-\d{1,6})?").Cast<Match>()
                    .FirstOrDefault(x => !TryDate(x.Value, null, out _, out _));
                // A dashed value such as 123-45-678901 fits no date format, so TryDate fails on it
                // and it is kept as the account number.
                if (m is not null) accountNo = m.Value;
                else if (line.Contains("계좌", StringComparison.Ordinal) && Regex.Match(line, @"\d{10,16}") is { Success: true } z)
                    accountNo = z.Value;
            }
            if (holder.Length == 0 && line.Contains("예금주", StringComparison.Ordinal))
            {
                string after = Regex.Replace(line, @".*예금주\s*[:：]?\s*", "").Trim();
                // Takes the text after "예금주" and an optional colon in the same cell. If the cell
                // holds only the label, the next cell is used instead.
                holder = after.Length > 0 ? after : (i + 1 < top.Count ? top[i + 1] : "");
            }
        }

        var rows = new List<BankStatementRow>();
        int skipped = 0;
        for (int i = head + 1; i < table.Count; i++)
        {
            var row = table[i];
            // Fully blank rows are dropped without being counted. Rows with an unreadable date are
            // counted in skipped.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            if (!TryDate(Cell(row, cols.Date), Cell(row, cols.Time), out DateTime at, out bool hasTime)) { skipped++; continue; }
            var deposit = Money(Cell(row, cols.Deposit));
            var withdrawal = Money(Cell(row, cols.Withdrawal));
            var balanceText = Cell(row, cols.Balance);
            // A row with zero amounts is still kept when it has balance text. Only rows with no
            // amounts and no balance count as skipped.
            if (deposit == 0 && withdrawal == 0 && balanceText.Length == 0) { skipped++; continue; }
            rows.Add(new BankStatementRow(
                At: at,
                HasTime: hasTime,
                Description: Cell(row, cols.Description),
                Counterparty: Cell(row, cols.Counterparty),
                Deposit: deposit,
                Withdrawal: withdrawal,
                Balance: SignedMoney(balanceText),
                Kind: Cell(row, cols.Kind),
                Branch: Cell(row, cols.Branch),
                Memo: Cell(row, cols.Memo)
            ));
        }
        return new BankStatementFile(bank, accountNo, holder, head, table[head].Select(h => (h ?? "").Trim()).ToList(), rows, skipped);
    }

    /// <summary>
    /// Amounts are stored as magnitudes, so "(1,000)" gives 1000 rather than -1000.
    /// </summary>
    internal static decimal Money(string? s) => Math.Abs(SignedMoney(s));

    internal static decimal SignedMoney(string? s)
    {
        // For example, "△1,500원" becomes "△1500" once the separators are stripped. It is flagged
        // negative, trimmed to "1500" and returned as -1500. Text that still fails to parse
        // returns 0.
        string t = (s ?? "").Replace(",", "").Replace("원", "").Replace("₩", "").Replace("￦", "").Replace("\\", "").Trim();
        bool neg = (t.StartsWith('(') && t.EndsWith(')')) || t.StartsWith('-') || t.StartsWith('△') || t.StartsWith('▲');
        t = t.Trim('(', ')', '-', '△', '▲', '+', ' ');
        if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)) return 0m;
        return neg ? -v : v;
    }

    internal static bool TryDate(string? dateText, string? timeText, out DateTime at, out bool hasTime)
    {
        at = default;
        hasTime = false;
        string d = Regex.Replace((dateText ?? "").Trim(), @"\s+", " ").Trim('.', ' ');
        if (d.Length == 0) return false;

        // 엑셀 날짜 일련번호
        if (double.TryParse(d, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) && serial is > 20000 and < 80000)
        {
            // A number is treated as an Excel day serial only inside this range. An eight-digit
            // yyyyMMdd value is above 80000, so it falls through to the format lists.
            at = DateTime.FromOADate(serial);
            hasTime = at.TimeOfDay != TimeSpan.Zero;
        }
        else if (DateTime.TryParseExact(d, DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out at))
            hasTime = true;
        else if (!DateTime.TryParseExact(d, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out at))
            return false;

        string t = (timeText ?? "").Trim();
        // A separate time column replaces the time of day taken from the date cell and marks the
        // row as timed.
        if (t.Length > 0 && DateTime.TryParseExact(t, new[] { "HH:mm:ss", "HH:mm", "H:mm:ss", "H:mm", "HHmmss", "HHmm" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime tm))
        {
            at = at.Date.Add(tm.TimeOfDay);
            hasTime = true;
        }
        // A parsed value is rejected when its year is outside 1991–2099, which also limits what
        // the two-digit-year formats can produce.
        return at.Year is > 1990 and < 2100;
    }

    /// <summary>
    /// Tried before DateFormats, so a value carrying a time keeps it.
    /// </summary>
    private static readonly string[] DateTimeFormats =
    {
        "yyyy-MM-dd HH:mm:ss","yyyy-MM-dd HH:mm","yyyy-MM-dd H:mm:ss","yyyy-MM-dd H:mm",
        "yyyy.MM.dd HH:mm:ss","yyyy.MM.dd HH:mm","yyyy/MM/dd HH:mm:ss","yyyy/MM/dd HH:mm",
        "yyyyMMdd HHmmss","yyyyMMddHHmmss","yyyy-MM-dd-HH:mm:ss","yyyy.MM.dd-HH:mm:ss"
    };
    /// <summary>
    /// Date-only formats. A match here leaves hasTime false unless the time column supplies one.
    /// </summary>
    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd","yyyy.MM.dd","yyyy/MM/dd","yyyyMMdd","yyyy. M. d","yyyy-M-d","yy-MM-dd","yy.MM.dd"
    };

    // ---- 저장/매칭 -------------------------------------------------------

    internal static List<(BankStatementRow Row, string Key, long Seq)> Keys(long accountId, IReadOnlyList<BankStatementRow> rows)
    {
        // 같은 거래를 같은 키로 만들되, 파일이 최신순이면 뒤집어 SeqNo를 오래된순 줄 순서로 둔다.
        var ordered = rows.Count > 1 && rows[0].At > rows[rows.Count - 1].At
            ? rows.Reverse().ToList() : rows.ToList();
        // Counts how often each basis has appeared so far. Two rows with the same time, amounts
        // and balance get suffixes 0 and 1, and so different keys. Because rows are walked oldest
        // first, a re-import assigns the same suffixes again.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var list = new List<(BankStatementRow Row, string Key, long Seq)>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            var r = ordered[i];
            // Timed rows are keyed to the minute and untimed rows to the day. Description,
            // counterparty and memo are not part of the key.
            string basis = string.Join("|",
                accountId.ToString(CultureInfo.InvariantCulture),
                r.HasTime ? r.At.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : r.At.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.Deposit.ToString("0.##", CultureInfo.InvariantCulture),
                r.Withdrawal.ToString("0.##", CultureInfo.InvariantCulture),
                r.Balance.ToString("0.##", CultureInfo.InvariantCulture));
            int n = seen.GetValueOrDefault(basis);
            seen[basis] = n + 1;
            string key = "bank2:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis + "|" + n)));
            // Seq is the row's position in oldest-first order, not its position in the file.
            list.Add((r, key, i));
        }
        return list;
    }

    internal static BankAccount? FindAccount(IEnumerable<BankAccount> accounts, string accountNo)
    {
        // 화면 표시는 현지화 숫자(٠١٢…)일 수 있으므로 표준 아라비아 숫자로 바꿔 비교한다.
        string digits = new([.. (accountNo ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit)]);
        // Inputs with fewer than six digits match nothing. Otherwise the first account whose
        // Digits are exactly equal is returned.
        return digits.Length < 6 ? null : accounts.FirstOrDefault(a => a.Digits == digits);
    }

    // 이미 account_id가 정해져 있으면 그것을 쓰고, 0이면 파일의 계좌번호로 매칭한다.
    internal static (BankAccount Account, int Saved, int Duplicate, int Skipped)? Import(AppDb db, BankStatementFile file, string fileName, long accountId = 0)
    {
        // An accountId that matches no stored account also leads to creating an account from the
        // file.
        var accounts = db.GetBankAccounts();
        var account = accountId > 0
            ? accounts.FirstOrDefault(a => a.Id == accountId)
            : FindAccount(accounts, file.AccountNo);
        if (account is null)
        {
            if (file.AccountNo.Length == 0) return null; // 계좌번호도 못 찾았으면 등록할 수 없다
            long accountId2 = db.SaveBankAccount(new BankAccount(0, file.Bank, file.AccountNo, "", file.Holder, true, ""));
            // The account list is reloaded so the returned record is the stored one with its
            // assigned id.
            account = db.GetBankAccounts().First(a => a.Id == accountId2);
        }

        // The batch spans the earliest to the latest row time, with both ends null when there are
        // no rows.
        long batchId = db.SaveImportBatch(new ImportBatch(0, "bank", 0,
            file.Rows.Count > 0 ? file.Rows.Min(r => r.At) : null,
            file.Rows.Count > 0 ? file.Rows.Max(r => r.At) : null,
            fileName, "", ImportBatchStatus.Collected, 0, 0, 0, 0, DateTime.Now));
        var (saved, dup) = db.InsertBankLines(batchId, account.Id, "엑셀", Keys(account.Id, file.Rows));
        // Counts are written only after the insert, and the batch status moves from Collected to
        // Reviewing.
        db.UpdateImportBatchCounts(batchId, file.Rows.Count, saved, dup, file.Skipped, ImportBatchStatus.Reviewing);
        return (account, saved, dup, file.Skipped);
    }

    // 잔액의 연속성 검사: 이전 거래 잔액 + 입금 - 출금 == 거래 잔액이어야 한다. 끊긴 줄을 돌려준다.
    internal static HashSet<long> BalanceBreaks(IReadOnlyList<BankLine> lines)
    {
        var broken = new HashSet<long>();
        // Each account is checked on its own, ordered by time, then Seq, then Id.
        foreach (var group in lines.GroupBy(l => l.AccountId))
        {
            BankLine? prev = null;
            foreach (var line in group.OrderBy(x => x.At).ThenBy(x => x.Seq).ThenBy(x => x.Id))
            {
                // Differences under 1 are tolerated. The later line of a mismatched pair is
                // flagged, and the first line of each account is never flagged.
                if (prev is not null && Math.Abs(prev.Balance + line.Deposit - line.Withdrawal - line.Balance) >= 1m)
                    broken.Add(line.Id);
                prev = line;
            }
        }
        return broken;
    }
}
