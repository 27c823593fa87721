using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Runs at most once per database: if the app_settings flag already reads "1" it returns at
    /// once. Otherwise it clears dangling product links, strips code prefixes, and writes the flag
    /// only as its last step, so an exception partway through leaves the flag unset and the fixups
    /// run again next time.
    /// </summary>
    private static void RunOneTimeLedgerFixups(SqliteConnection db)
    {
        using (var check = db.CreateCommand())
        {
            check.CommandText = "select value from app_settings where key=@key";
            AddParam(check, "@key", OneTimeLedgerFixupsKey);
            // When the key is absent, ExecuteScalar yields null and Convert.ToString turns it into
            // an empty string, which is not "1", so the fixups proceed.
            if (Convert.ToString(check.ExecuteScalar(), CultureInfo.InvariantCulture) == "1") return;
        }
        // Sets product_id to NULL on item rows whose product no longer exists, keeping the name
        // text but dropping the broken link.
        Execute(db, "update transaction_items set product_id=null where product_id is not null and not exists (select 1 from products p where p.id=transaction_items.product_id)");
        // Each pass strips one leading copy of the code, so repeated prefixes need several passes.
        // For code 123456 and name "123456123456 Widget", pass one leaves "123456 Widget", pass
        // two leaves "Widget", and pass three updates nothing and breaks. There are at most four
        // passes.
        for (var pass = 0; pass < 4; pass++)
        {
            // transaction_items만 — import_source_refs에 묶인 줄은 원장 원본이라 안 건드림.
            using var cmd = db.CreateCommand();
            // The glob in CodePrefixRule rejects any code containing a non-digit, so the code used
            // as a LIKE pattern carries no % or _ wildcards. The rule also requires a non-empty
            // remainder, so a name equal to its code is never blanked.
            cmd.CommandText = $"update transaction_items set product_name = trim(substr(product_name, length(product_code)+1))\r\n where {CodePrefixRule("product_code", "product_name")}\r\n   and transaction_id not in (select transaction_id from import_source_refs where transaction_id is not null)";
            if (cmd.ExecuteNonQuery() == 0) break;
        }
        using var markDone = db.CreateCommand();
        // An upsert is used so the flag is written whether or not the key row already exists.
        markDone.CommandText = "insert into app_settings(key, value, updated_at) values(@key, @value, @now)\r\non conflict(key) do update set value=excluded.value, updated_at=excluded.updated_at";
        AddParam(markDone, "@key", OneTimeLedgerFixupsKey);
        AddParam(markDone, "@value", "1");
        // Stored as local time in text form, matching the other timestamp strings written here.
        AddParam(markDone, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        markDone.ExecuteNonQuery();
    }

    // 숫자 6자+인 제품코드가 이름 머리에 붙고, 그 뒤에 이름이 남을 때 뺌.
    private static string CodePrefixRule(string codeColumn, string nameColumn) =>
        $"length({codeColumn}) >= 6 and {codeColumn} not glob '*[^0-9]*' " +
        $"and {nameColumn} like {codeColumn} || '%' " +
        $"and trim(substr({nameColumn}, length({codeColumn})+1)) <> ''";

    /// <summary>
    /// Checks each database path once per process; the static StatisticsChecked set is shared
    /// across instances and guarded by a lock. The size probe runs synchronously. Only the ANALYZE
    /// itself goes to the thread pool, where any exception is discarded.
    /// </summary>
    private void StartStatisticsCheck()
    {
        string key;
        try
        {
            // Normalizing to a full path lets relative and absolute spellings of one file share a
            // key. If normalization throws, the raw path is used instead.
            key = Path.GetFullPath(_databasePath);
        }
        catch (Exception)
        {
            key = _databasePath;
        }
        lock (StatisticsChecked)
        {
            // The key is recorded before probing, so a probe that fails or says no is not retried
            // later in the same process.
            if (!StatisticsChecked.Add(key)) return;
        }

        try
        {
            using var probe = Open();
            if (!StatisticsNeeded(probe)) return;
        }
        catch (SqliteException)
        {
            // A database error during the probe just skips the refresh; it is not surfaced.
            return;
        }
        // Fire-and-forget: the caller does not wait for ANALYZE, and nothing observes the task.
        _ = Task.Run(() =>
        {
            try
            {
                RefreshStatistics();
            }
            catch (Exception)
            {
            }
        });
    }

    // 큰데 통계가 없거나 오래된 경우만 돌립니다 — 통계가 이미 실제 건수에 가까우면 굳이 다시 안 돌립니다.
    internal static bool StatisticsNeeded(SqliteConnection db)
    {
        // Treats a null scalar as 0, so an empty result reads as zero rows.
        long Scalar(string sql)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
        }

        // max(id) serves as a cheap size figure that avoids a full count(*). Small tables stop
        // here without touching sqlite_stat1.
        var rows = Scalar("select coalesce(max(id), 0) from transaction_items");
        if (rows < StatisticsMinRows) return false;
        // The sqlite_stat1 table exists only after ANALYZE has run at least once, so its absence
        // means there are no statistics at all.
        if (Scalar("select count(*) from sqlite_master where type='table' and name='sqlite_stat1'") == 0) return true;

        string? stat;
        using (var cmd = db.CreateCommand())
        {
            // In sqlite_stat1, the first number of the stat column is the estimated row count of
            // the table.
            cmd.CommandText = "select stat from sqlite_stat1 where tbl='transaction_items' and idx is not null limit 1";
            stat = cmd.ExecuteScalar() as string;
        }

        // A missing row or an unparsable first word counts as having no usable statistics.
        if (!long.TryParse((stat ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var statRows))
            return true;
        // Example: with max(id) 100000 and stat rows 30000, 120000 ≥ 100000 returns false. With
        // stat rows 20000, the exact count is taken. An actual 90000 exceeds 80000 and returns
        // true, but an actual 70000, after deletions, returns false.
        if (statRows * 4 >= rows) return false;
        var actualRows = Scalar("select count(*) from transaction_items");
        return actualRows >= StatisticsMinRows && actualRows > statRows * 4;
    }

    public void RefreshStatistics()
    {
        if (_lanRole == LanRole.Sub) return;
        var sb = new SqliteConnectionStringBuilder(_connectionString) { Pooling = false };
        using var conn = new SqliteConnection(sb.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = _connectionPragmas + "; pragma analysis_limit=0; analyze";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs only for non-Sub roles and only when max(id) reaches StatisticsMinRows. analysis_limit
    /// caps rows scanned per index, and the 0x10002 mask asks optimize to analyze tables that need
    /// it across the whole schema. Every exception is swallowed so shutdown never fails here.
    /// </summary>
    public void OptimizeOnClose()
    {
        if (_lanRole == LanRole.Sub) return;
        try
        {
            using var probe = Open();
            using (var cmd = probe.CreateCommand())
            {
                cmd.CommandText = "select coalesce(max(id), 0) from transaction_items";
                if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) < StatisticsMinRows) return;
            }
            using var pragma = probe.CreateCommand();
            pragma.CommandText = "pragma analysis_limit=1000000; pragma optimize=0x10002";
            pragma.ExecuteNonQuery();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Builds a stamp from DataVersion, read before the query, together with the highest item id,
    /// the highest transaction id and the transaction count.
    /// </summary>
    private static LedgerStamp ReadLedgerStamp(SqliteConnection db)
    {
        var version = DataVersion;
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select (select coalesce(max(id), 0) from transaction_items),
       (select coalesce(max(id), 0) from transactions),
       (select count(*) from transactions)
""";
        using var reader = cmd.ExecuteReader();
        // A select of scalar subqueries always yields exactly one row, so Read's result is not
        // checked.
        reader.Read();
        return new LedgerStamp(version, reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
    }

    /// <summary>
    /// For scan rows whose scan_date has no space, meaning a date with no time, it takes the time
    /// from the image file name. That name must start with eight digits, an underscore and a valid
    /// HHmmss. For example, a suffix of 093015 turns scan_date into "&lt;scan_date&gt; 09:30:15";
    /// the date part always comes from the column, not the file name. Rows whose name does not
    /// match stay unchanged and are selected again on every call.
    /// </summary>
    private void BackfillScanTimes(SqliteConnection db)
    {
        var rows = new List<(long Id, string When)>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "select id, scan_date, image_path from auto_scan_items where scan_date not like '% %'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var match = Regex.Match(Path.GetFileNameWithoutExtension(reader.GetString(2)), @"^\d{8}_([01]\d|2[0-3])([0-5]\d)([0-5]\d)");
                if (match.Success) rows.Add((reader.GetInt64(0), $"{reader.GetString(1)} {match.Groups[1].Value}:{match.Groups[2].Value}:{match.Groups[3].Value}"));
            }
        }
        // Updates run only after the reader is disposed, since matches are first collected into a
        // list.
        foreach (var (id, when) in rows)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "update auto_scan_items set scan_date=@d where id=@id";
            AddParam(cmd, "@d", when);
            AddParam(cmd, "@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Strips product codes from product names in SQL passes, skipping products tied to
    /// import_master_refs, then cleans delivery_orders names in C#. The C# step tries each code
    /// against names starting with a digit.
    /// </summary>
    private static void CleanCodePrefixedNames(SqliteConnection db)
    {
        for (var pass = 0; pass < 4; pass++)
        {
            // import_master_refs에 묶인 상품은 원본과 똑같이 남긴다.
            using var cmd = db.CreateCommand();
            cmd.CommandText = $"update products set name = trim(substr(name, length(code)+1))\r\n where {CodePrefixRule("code", "name")}\r\n   and id not in (select local_id from import_master_refs where entity = 'product' and local_id is not null)";
            if (cmd.ExecuteNonQuery() == 0) break;
        }

        var codes = new List<string>();
        using (var cmd = db.CreateCommand())
        {
            // Uses the same length and digits-only test as CodePrefixRule, and excludes imported
            // products, so their codes are never stripped from delivery orders.
            cmd.CommandText = "select distinct code from products\r\n where length(code) >= 6 and code not glob '*[^0-9]*'\r\n   and id not in (select local_id from import_master_refs where entity = 'product' and local_id is not null)";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) codes.Add(reader.GetString(0));
        }
        // Longest codes first, so when one code is a prefix of another, the longer one is tried
        // before the shorter.
        codes.Sort((a, b) => b.Length.CompareTo(a.Length));
        var fixes = new List<(long Id, string Name)>();
        using (var cmd = db.CreateCommand())
        {
            // The glob keeps only names whose first character is a digit, since other names cannot
            // start with a digits-only code.
            cmd.CommandText = "select id, product_name from delivery_orders where product_name glob '[0-9]*'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                var original = reader.GetString(1);
                var name = original;
                bool again;
                do
                {
                    again = false;
                    foreach (var code in codes)
                    {
                        var stripped = UiHelpers.StripCodePrefix(name, code);
                        // StripCodePrefix returning the same string instance means no change. Any
                        // change restarts the scan from the longest code, so stacked prefixes from
                        // different codes are removed one at a time until no code matches.
                        if (!ReferenceEquals(stripped, name)) { name = stripped; again = true; break; }
                    }
                } while (again);
                // Only rows whose name actually changed are queued, and they are written after the
                // reader closes.
                if (name != original) fixes.Add((id, name));
            }
        }
        foreach (var (id, name) in fixes)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "update delivery_orders set product_name = @name where id = @id";
            AddParam(cmd, "@name", name);
            AddParam(cmd, "@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    private static void EnsureColumn(SqliteConnection db, string table, string column, string definition)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"pragma table_info({table})";
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        if (!SchemaWritesAllowed(db)) throw SubSchemaMissing($"{table}.{column}");
        Execute(db, $"alter table {table} add column {column} {definition}");
    }

    private static void Execute(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null value is sent as DBNull so it is stored as SQL NULL.
    /// </summary>
    private static void AddParam(SqliteCommand cmd, string name, object? value)
    {
        cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    public long SaveImportBatch(ImportBatch batch)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        if (batch.Id == 0)
        {
            cmd.CommandText = """
insert into import_batches(source, profile_id, period_from, period_to, file_name, file_hash, status,
    collected_count, new_count, duplicate_count, error_count)
values(@source, @profile_id, @period_from, @period_to, @file_name, @file_hash, @status,
    @collected_count, @new_count, @duplicate_count, @error_count);
select last_insert_rowid();
""";
        }
        else
        {
            cmd.CommandText = """
update import_batches
set source=@source, profile_id=@profile_id, period_from=@period_from, period_to=@period_to,
    file_name=@file_name, file_hash=@file_hash, status=@status,
    collected_count=@collected_count, new_count=@new_count,
    duplicate_count=@duplicate_count, error_count=@error_count
where id=@id;
select @id;
""";
            AddParam(cmd, "@id", batch.Id);
        }

        // The shared parameters are added after the branch; only the update path needs @id.
        AddImportBatchParams(cmd, batch);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Status is stored as the enum name, which ReadImportBatch parses back. An unknown batchId
    /// updates nothing and raises no error.
    /// </summary>
    public void UpdateImportBatchCounts(
        long batchId,
        int collected,
        int newCount,
        int duplicateCount,
        int errorCount,
        ImportBatchStatus status)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
update import_batches
set collected_count=@collected, new_count=@new_count, duplicate_count=@duplicate_count,
    error_count=@error_count, status=@status
where id=@id
""";
        AddParam(cmd, "@collected", collected);
        AddParam(cmd, "@new_count", newCount);
        AddParam(cmd, "@duplicate_count", duplicateCount);
        AddParam(cmd, "@error_count", errorCount);
        AddParam(cmd, "@status", status.ToString());
        AddParam(cmd, "@id", batchId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// An empty or whitespace source matches every batch. Results come newest first and are capped
    /// at limit.
    /// </summary>
    public List<ImportBatch> GetImportBatches(string source = "", int limit = 100)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, source, profile_id, period_from, period_to, file_name, file_hash, status,
       collected_count, new_count, duplicate_count, error_count, created_at
from import_batches
where @source = '' or source = @source
order by created_at desc, id desc
limit @limit
""";
        // The filter value is trimmed the same way AddImportBatchParams trims the stored source,
        // so the two compare alike.
        AddParam(cmd, "@source", source.Trim());
        AddParam(cmd, "@limit", limit);

        using var reader = cmd.ExecuteReader();
        var batches = new List<ImportBatch>();
        while (reader.Read())
        {
            batches.Add(ReadImportBatch(reader));
        }

        return batches;
    }

    /// <summary>
    /// Deduplicates on dedup_key: a conflict inserts nothing, and changes() then returns 0.
    /// changes() and last_insert_rowid are per connection, so both must run on this same connection
    /// right after the insert. When the row already exists, the existing id is returned with the
    /// inserted flag set to false.
    /// </summary>
    public BankRawSaveResult SaveBankTransactionRaw(BankTransactionRaw raw)
    {
        using var db = Open();
        using var insert = db.CreateCommand();
        insert.CommandText = """
insert into bank_transaction_raw(batch_id, account_id, transaction_at, description, deposit_amount,
    withdrawal_amount, fee_amount, balance_amount, branch, memo, raw_json, dedup_key, status, ledger_ref_id)
values(@batch_id, @account_id, @transaction_at, @description, @deposit_amount,
    @withdrawal_amount, @fee_amount, @balance_amount, @branch, @memo, @raw_json, @dedup_key, @status, @ledger_ref_id)
on conflict(dedup_key) do nothing;
select changes();
""";
        AddBankRawParams(insert, raw);
        var inserted = Convert.ToInt32(insert.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        if (inserted)
        {
            using var idCmd = db.CreateCommand();
            idCmd.CommandText = "select last_insert_rowid()";
            return new BankRawSaveResult(Convert.ToInt64(idCmd.ExecuteScalar(), CultureInfo.InvariantCulture), true);
        }

        using var selectCmd = db.CreateCommand();
        selectCmd.CommandText = "select id from bank_transaction_raw where dedup_key=@dedup_key";
        AddParam(selectCmd, "@dedup_key", raw.DedupKey);
        return new BankRawSaveResult(Convert.ToInt64(selectCmd.ExecuteScalar(), CultureInfo.InvariantCulture), false);
    }

    /// <summary>
    /// A batchId of 0 and a null status each disable their filter. Status compares against the
    /// stored enum name.
    /// </summary>
    public List<BankTransactionRaw> GetBankTransactionRaws(long batchId = 0, ImportRawStatus? status = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, batch_id, account_id, transaction_at, description, deposit_amount, withdrawal_amount,
       fee_amount, balance_amount, branch, memo, raw_json, dedup_key, status, ledger_ref_id
from bank_transaction_raw
where (@batch_id = 0 or batch_id = @batch_id)
  and (@status = '' or status = @status)
order by transaction_at desc, id desc
""";
        AddParam(cmd, "@batch_id", batchId);
        // A null status becomes an empty string, which the SQL treats as "no status filter".
        AddParam(cmd, "@status", status?.ToString() ?? "");
        using var reader = cmd.ExecuteReader();
        var rows = new List<BankTransactionRaw>();
        while (reader.Read())
        {
            rows.Add(ReadBankTransactionRaw(reader));
        }

        return rows;
    }

    /// <summary>
    /// Inserts one error row and returns its new id from the same command.
    /// </summary>
    public long SaveImportError(ImportError error)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
insert into import_errors(batch_id, row_number, raw_text, error_code, message, retry_status)
values(@batch_id, @row_number, @raw_text, @error_code, @message, @retry_status);
select last_insert_rowid();
""";
        AddParam(cmd, "@batch_id", error.BatchId);
        AddParam(cmd, "@row_number", error.RowNumber);
        AddParam(cmd, "@raw_text", error.RawText);
        AddParam(cmd, "@error_code", error.ErrorCode);
        AddParam(cmd, "@message", error.Message);
        AddParam(cmd, "@retry_status", error.RetryStatus);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public List<ImportError> GetImportErrors(long batchId = 0)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, batch_id, row_number, raw_text, error_code, message, retry_status, created_at
from import_errors
where @batch_id = 0 or batch_id = @batch_id
order by id desc
""";
        AddParam(cmd, "@batch_id", batchId);
        using var reader = cmd.ExecuteReader();
        var rows = new List<ImportError>();
        while (reader.Read())
        {
            // The ordinals follow the select list above. created_at is parsed with the invariant
            // culture, as written by the database.
            rows.Add(new ImportError(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetInt32(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                DateTime.Parse(reader.GetString(7), CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    /// <summary>
    /// These literals must equal ImportRawStatus names, since status is stored with ToString.
    /// </summary>
    public int CountImportReviewPending()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select count(*) from bank_transaction_raw
where status in ('New', 'Hold', 'Error')
""";
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Period dates are written as yyyy-MM-dd, or NULL when absent.
    /// </summary>
    private static void AddImportBatchParams(SqliteCommand cmd, ImportBatch batch)
    {
        AddParam(cmd, "@source", batch.Source.Trim());
        AddParam(cmd, "@profile_id", batch.ProfileId);
        AddParam(cmd, "@period_from", batch.PeriodFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@period_to", batch.PeriodTo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@file_name", batch.FileName);
        AddParam(cmd, "@file_hash", batch.FileHash);
        AddParam(cmd, "@status", batch.Status.ToString());
        AddParam(cmd, "@collected_count", batch.CollectedCount);
        AddParam(cmd, "@new_count", batch.NewCount);
        AddParam(cmd, "@duplicate_count", batch.DuplicateCount);
        AddParam(cmd, "@error_count", batch.ErrorCount);
    }

    private static void AddBankRawParams(SqliteCommand cmd, BankTransactionRaw raw)
    {
        AddParam(cmd, "@batch_id", raw.BatchId);
        AddParam(cmd, "@account_id", raw.AccountId);
        // The fixed yyyy-MM-dd HH:mm:ss form sorts correctly as text, which the order by
        // transaction_at in GetBankTransactionRaws relies on.
        AddParam(cmd, "@transaction_at", raw.TransactionAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@description", raw.Description);
        AddParam(cmd, "@deposit_amount", raw.DepositAmount);
        AddParam(cmd, "@withdrawal_amount", raw.WithdrawalAmount);
        AddParam(cmd, "@fee_amount", raw.FeeAmount);
        AddParam(cmd, "@balance_amount", raw.BalanceAmount);
        AddParam(cmd, "@branch", raw.Branch);
        AddParam(cmd, "@memo", raw.Memo);
        AddParam(cmd, "@raw_json", raw.RawJson);
        AddParam(cmd, "@dedup_key", raw.DedupKey);
        AddParam(cmd, "@status", raw.Status.ToString());
        AddParam(cmd, "@ledger_ref_id", raw.LedgerRefId);
    }

    /// <summary>
    /// The ordinals must match the GetImportBatches select list, so reordering either one breaks
    /// the other. Enum.Parse throws on a status text that is not an ImportBatchStatus name.
    /// </summary>
    private static ImportBatch ReadImportBatch(SqliteDataReader reader)
    {
        return new ImportBatch(
            reader.GetInt64(0),
            reader.GetString(1),
            reader.GetInt64(2),
            reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
            reader.IsDBNull(4) ? null : DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
            reader.GetString(5),
            reader.GetString(6),
            Enum.Parse<ImportBatchStatus>(reader.GetString(7)),
            reader.GetInt32(8),
            reader.GetInt32(9),
            reader.GetInt32(10),
            reader.GetInt32(11),
            DateTime.Parse(reader.GetString(12), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The ordinals follow the GetBankTransactionRaws select list, and the amount columns are read
    /// as decimal. An unknown status text makes Enum.Parse throw.
    /// </summary>
    private static BankTransactionRaw ReadBankTransactionRaw(SqliteDataReader reader)
    {
        return new BankTransactionRaw(
            reader.GetInt64(0),
            reader.GetInt64(1),
            reader.GetInt64(2),
            DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
            reader.GetString(4),
            reader.GetDecimal(5),
            reader.GetDecimal(6),
            reader.GetDecimal(7),
            reader.GetDecimal(8),
            reader.GetString(9),
            reader.GetString(10),
            reader.GetString(11),
            reader.GetString(12),
            Enum.Parse<ImportRawStatus>(reader.GetString(13)),
            reader.GetInt64(14));
    }

    private void SeedIfEmpty(SqliteConnection db)
    {
    }
}
