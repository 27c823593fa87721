/*
 * Imports a tabular bank statement into the database as raw transaction rows grouped under one
 * import batch. RunFromFile reads every row, and TryDetect scores the first 20 rows against each
 * template to find the header row and a map from field keys to column indexes. Each later
 * non-blank row then goes through TryMap, which parses dates and amounts and builds a dedup key,
 * before it is saved. If no header is found, a failed batch with a single error is stored and the
 * method returns early. A failure in one row is logged as an import error and the loop carries on;
 * rows the save reports as not inserted count as duplicates.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

internal static class BankImport
{
    /// <summary>
    /// The templates differ only in their first date and description aliases. Only a strictly
    /// higher score replaces the best match, so on equal scores the earlier template in this array
    /// wins.
    /// </summary>
    private static readonly Template[] Templates =
    [
        new("국민은행", "KB", CommonFields("거래일시", "적요")),
        new("신한은행", "SHINHAN", CommonFields("거래일자", "내용")),
        new("농협은행", "NH", CommonFields("거래일자", "거래내용")),
        new("우리은행", "WOORI", CommonFields("거래일자", "적요")),
        new("하나은행", "HANA", CommonFields("거래일시", "적요"))
    ];

    public static BankImportResult RunFromFile(AppDb db, string path, BankImportOptions? options = null)
    {
        options ??= new BankImportOptions();
        var rows = TabularReader.Read(path);
        if (!TryDetect(rows, out var template, out var headerIndex, out var columnMap))
        {
            // The failed batch records zero rows and one error, and the result carries an empty
            // template name.
            var failedBatchId = db.SaveImportBatch(NewBatch(options, path, "bank", ImportBatchStatus.Failed));
            db.SaveImportError(new ImportError(0, failedBatchId, 0, Path.GetFileName(path), "TemplateNotFound", "은행 거래내역 헤더를 자동 판별하지 못했습니다.", "Pending", DateTime.Now));
            db.UpdateImportBatchCounts(failedBatchId, 0, 0, 0, 1, ImportBatchStatus.Failed);
            return new BankImportResult(failedBatchId, "", 0, 0, 0, 1);
        }

        var batchId = db.SaveImportBatch(NewBatch(options, path, "bank", ImportBatchStatus.Collected));
        var total = 0;
        var saved = 0;
        var dupes = 0;
        var errors = 0;
        // Rows at or above the detected header are never imported.
        for (var i = headerIndex + 1; i < rows.Count; i++)
        {
            var row = rows[i];
            // Blank rows are skipped before total is incremented, so they appear in no count.
            if (row.All(cell => string.IsNullOrWhiteSpace(cell)))
            {
                continue;
            }
            total++;
            try
            {
                if (!TryMap(row, columnMap, batchId, options.AccountId, out var raw, out var message))
                {
                    errors++;
                    // i + 1 is the one-based position of the row in the list read from the file,
                    // and the row itself is stored as JSON.
                    db.SaveImportError(new ImportError(0, batchId, i + 1, JsonSerializer.Serialize(row), "RowParseFailed", message, "Pending", DateTime.Now));
                    continue;
                }
                var result = db.SaveBankTransactionRaw(raw);
                if (result.Inserted) saved++;
                else dupes++;
            }
            catch (Exception ex)
            {
                // An exception from one row, including one thrown by the save, is counted as an
                // error rather than aborting the batch.
                errors++;
                db.SaveImportError(new ImportError(0, batchId, i + 1, JsonSerializer.Serialize(row), "UnexpectedError", ex.Message, "Pending", DateTime.Now));
            }
        }

        // The batch fails only when there were errors and nothing was inserted. For example, 2
        // duplicates plus 1 error gives Failed, while a file with no data rows gives Normalized.
        var status = errors > 0 && saved == 0 ? ImportBatchStatus.Failed : ImportBatchStatus.Normalized;
        db.UpdateImportBatchCounts(batchId, total, saved, dupes, errors, status);
        return new BankImportResult(batchId, template.Name, total, saved, dupes, errors);
    }

    private static ImportBatch NewBatch(BankImportOptions options, string path, string source, ImportBatchStatus status)
    {
        // FileHash opens and reads the whole file a second time, separately from TabularReader.
        return new ImportBatch(0, source, options.ProfileId, options.PeriodFrom, options.PeriodTo, Path.GetFileName(path), FileHash(path), status, 0, 0, 0, 0, DateTime.Now);
    }

    /// <summary>
    /// The score is the number of matched fields, plus 10 when date, description and balance are
    /// all found. A row without every required field is never chosen. For example, five matched
    /// fields including all three required ones score 15.
    /// </summary>
    private static bool TryDetect(List<string[]> rows, out Template template, out int headerIndex, out Dictionary<string, int> columnMap)
    {
        template = Templates[0];
        headerIndex = -1;
        columnMap = new Dictionary<string, int>();
        var best = 0;
        for (var index = 0; index < Math.Min(rows.Count, 20); index++)
        {
            foreach (var candidate in Templates)
            {
                var map = BuildColumnMap(rows[index], candidate);
                var required = candidate.Fields.Where(f => f.Required).All(f => map.ContainsKey(f.Key));
                var score = map.Count + (required ? 10 : 0);
                if (!required || score <= best) continue;
                best = score;
                template = candidate;
                headerIndex = index;
                columnMap = map;
            }
        }
        return headerIndex >= 0;
    }

    /// <summary>
    /// For each field, this takes the first column whose normalized header contains any normalized
    /// alias, ignoring case. Because it matches substrings, a short alias can match a longer
    /// header, and two fields can end up on the same column.
    /// </summary>
    private static Dictionary<string, int> BuildColumnMap(string[] headers, Template template)
    {
        var map = new Dictionary<string, int>();
        foreach (var field in template.Fields)
        {
            for (var i = 0; i < headers.Length; i++)
            {
                var header = Normalize(headers[i]);
                if (!field.Aliases.Any(alias => header.Contains(Normalize(alias), StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                map[field.Key] = i;
                break;
            }
        }
        return map;
    }

    private static bool TryMap(string[] row, Dictionary<string, int> map, long batchId, long accountId, out BankTransactionRaw raw, out string message)
    {
        // On failure the caller receives this placeholder, which has Error status.
        raw = new BankTransactionRaw(0, batchId, accountId, DateTime.MinValue, "", 0, 0, 0, 0, "", "", "", "", ImportRawStatus.Error, 0);
        message = "";
        var dateText = Get(row, map, "date");
        var timeText = Get(row, map, "time");
        if (!TryParseDateTime(dateText, timeText, out var txAt))
        {
            message = "거래일시를 읽을 수 없습니다.";
            return false;
        }
        var description = Get(row, map, "description");
        // Deposit, withdrawal and fee are stored as absolute values, while balance keeps its sign.
        var deposit = Math.Abs(ParseMoney(Get(row, map, "deposit")));
        var withdrawal = Math.Abs(ParseMoney(Get(row, map, "withdrawal")));
        var fee = Math.Abs(ParseMoney(Get(row, map, "fee")));
        var balance = ParseMoney(Get(row, map, "balance"));
        // A row is rejected here only when it has no amounts and no description; balance is not
        // checked.
        if (deposit == 0 && withdrawal == 0 && fee == 0 && description.Length == 0)
        {
            message = "거래내용과 금액이 비어 있습니다.";
            return false;
        }
        // The key leaves out description, fee, branch and memo. Two rows that share account,
        // timestamp, deposit, withdrawal and balance therefore get the same key.
        var dedupKey = BuildDedupKey(accountId, txAt, deposit, withdrawal, balance);
        raw = new BankTransactionRaw(0, batchId, accountId, txAt, description, deposit, withdrawal, fee, balance, Get(row, map, "branch"), Get(row, map, "memo"), JsonSerializer.Serialize(row), dedupKey, ImportRawStatus.New, 0);
        return true;
    }

    private sealed record Template(string Name, string BankCode, FieldSpec[] Fields);
    private sealed record FieldSpec(string Key, bool Required, params string[] Aliases);

    private static FieldSpec[] CommonFields(string dateAlias, string descriptionAlias) =>
    [
        new("date", true, dateAlias, "거래일자", "거래일시", "일자", "날짜"),
        new("time", false, "거래시간", "시간", "시각"),
        new("description", true, descriptionAlias, "거래내용", "내용", "적요", "기재내용", "보낸분/받는분"),
        new("deposit", false, "입금액", "입금금액", "입금", "받은금액"),
        new("withdrawal", false, "출금액", "출금금액", "출금", "지급금액", "찾은금액"),
        new("fee", false, "수수료"),
        new("balance", true, "잔액", "거래후잔액", "예금잔액"),
        new("branch", false, "거래점", "취급점", "거래점명", "채널"),
        new("memo", false, "메모", "비고")
    ];

    /// <summary>
    /// A missing key, or an index past the end of a short row, yields an empty string instead of
    /// throwing.
    /// </summary>
    private static string Get(string[] row, Dictionary<string, int> map, string key) =>
        map.TryGetValue(key, out var idx) && idx >= 0 && idx < row.Length ? row[idx].Trim() : "";

    /// <summary>
    /// Thousands separators and currency marks are removed, and an accounting-style value in
    /// parentheses becomes negative: "(1,200)" becomes "-1200", which parses to -1200. Any text
    /// that still fails to parse becomes 0 without an error.
    /// </summary>
    private static decimal ParseMoney(string value)
    {
        value = value.Replace(",", "", StringComparison.Ordinal)
            .Replace("원", "", StringComparison.Ordinal)
            .Replace("￦", "", StringComparison.Ordinal)
            .Trim();
        if (value.StartsWith("(", StringComparison.Ordinal) && value.EndsWith(")", StringComparison.Ordinal))
        {
            value = "-" + value[1..^1];
        }
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    private static bool TryParseDateTime(string dateText, string timeText, out DateTime value)
    {
        value = DateTime.MinValue;
        dateText = dateText.Trim();
        timeText = timeText.Trim();
        // A plain number between 20000 and 80000 is treated as a spreadsheet OLE Automation date
        // serial rather than as text.
        if (double.TryParse(dateText, NumberStyles.Any, CultureInfo.InvariantCulture, out var oa) && oa is > 20000 and < 80000)
        {
            value = DateTime.FromOADate(oa);
        }
        else
        {
            string[] dateFormats = ["yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd", "yyyyMMdd", "yy.MM.dd", "M/d/yyyy", "M/d/yy"];
            // The invariant exact formats are tried first, and only then a free parse in the
            // current culture.
            if (!DateTime.TryParseExact(dateText, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
                && !DateTime.TryParse(dateText, CultureInfo.CurrentCulture, DateTimeStyles.None, out value))
            {
                return false;
            }
        }
        // A time column that is empty or fails to parse leaves the time taken from the date text
        // unchanged, so a combined date-time cell keeps its time.
        if (timeText.Length > 0)
        {
            string[] timeFormats = ["HH:mm:ss", "HH:mm", "H:mm:ss", "H:mm", "HHmmss", "HHmm"];
            if (DateTime.TryParseExact(timeText, timeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var tm))
            {
                value = value.Date.Add(tm.TimeOfDay);
            }
        }
        return true;
    }

    private static string BuildDedupKey(long accountId, DateTime txAt, decimal deposit, decimal withdrawal, decimal balance)
    {
        // With the "0.##" format, 1500.00 and 1500 both become "1500", and values are rounded to
        // two decimals. This keeps the key stable across different number formatting in files.
        var raw = string.Join("|", accountId.ToString(CultureInfo.InvariantCulture), txAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            deposit.ToString("0.##", CultureInfo.InvariantCulture), withdrawal.ToString("0.##", CultureInfo.InvariantCulture), balance.ToString("0.##", CultureInfo.InvariantCulture));
        // The result is a 64-character uppercase hex string of the SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Headers and aliases are both normalized this way, so spacing, underscores, hyphens and
    /// slashes do not affect matching.
    /// </summary>
    private static string Normalize(string value) =>
        new(value.Where(ch => !char.IsWhiteSpace(ch) && ch != '_' && ch != '-' && ch != '/').ToArray());
}
