/*
 * Reads and writes settings, business documents, employees, payroll rows and inbox records in the
 * app's SQLite database. Each method opens its own connection through Open and binds values with
 * AddParam. Setting reads go through GetRawSetting, which checks the per-PC store before the
 * app_settings table; GetSetting decrypts "enc:"-prefixed values for keys in SecretSettingKeys,
 * and SaveSetting encrypts them before SaveRawSetting writes. The inbox list methods build on one
 * date-range query and add older pending rows, and every inbox read relies on
 * ReadTelegramInboxRows and the column order it expects.
 */
using System.Data;
using System.Transactions;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// SQLite 데이터 접근 계층.
internal sealed partial class AppDb
{
    public bool HasBusinessDocuments(string docType)
    {
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // exists() yields 0 or 1, so the scalar converts to a simple flag.
            cmd.CommandText = "select exists(select 1 from business_documents where doc_type = @type)";
            AddParam(cmd, "@type", docType);
            return Convert.ToInt64(cmd.ExecuteScalar()) != 0;
        }
        catch (SqliteException)
        {
            // Any SQLite error, such as a missing table, is reported as true, so callers act as if
            // documents of this type exist when the check cannot run.
            return true;
        }
    }

    // 원본 AppDb.get_business_documents
    public List<BusinessDocument> GetBusinessDocuments(string docType, DateTime from, DateTime to)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // doc_date is compared as text and between includes both ends, so a stored yyyy-MM-dd
        // equal to the bound is included, but a longer value with a time part sorts after the bare
        // upper bound and is left out.
        cmd.CommandText = @"select id, doc_type, doc_date, partner_name, title, total_amount, status, memo,
       items_json, vat_mode, valid_days, biz_no
from business_documents
where doc_type=@type and doc_date between @from and @to
order by doc_date desc, id desc";
        AddParam(cmd, "@type", docType);
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var rdr = cmd.ExecuteReader();
        var result = new List<BusinessDocument>();
        while (rdr.Read())
        {
            // Columns 8 to 11 may be NULL and fall back to "", "별도", 30 and ""; columns 0 to 7 are
            // read without a null check.
            result.Add(new BusinessDocument(
                rdr.GetInt64(0),
                rdr.GetString(1),
                DateTime.Parse(rdr.GetString(2), CultureInfo.InvariantCulture),
                rdr.GetString(3),
                rdr.GetString(4),
                rdr.GetDecimal(5),
                rdr.GetString(6),
                rdr.GetString(7),
                rdr.IsDBNull(8) ? "" : rdr.GetString(8),
                rdr.IsDBNull(9) ? "별도" : rdr.GetString(9),
                rdr.IsDBNull(10) ? 30 : rdr.GetInt32(10),
                rdr.IsDBNull(11) ? "" : rdr.GetString(11)));
        }
        return result;
    }

    public string GetSetting(string key, string defaultValue = "")
    {
        string? raw = GetRawSetting(key);
        if (raw == null) return defaultValue;
        // 민감값(SecretSettingKeys)은 저장 시 SecretBox로 암호화된다. 저장값이
        // 암호화됐으면(enc: 접두) 풀어 반환하고, 평문이면 그대로 돌려준다.
        if (SecretSettingKeys.Contains(key) && raw.StartsWith("enc:", StringComparison.Ordinal))
        {
            string unprotected = SecretBox.Unprotect(raw);
            // An empty decrypted result is replaced by defaultValue, so it reads the same as an
            // unset key.
            return unprotected.Length > 0 ? unprotected : defaultValue;
        }
        return raw;
    }

    // GetSetting의 복호화를 거치지 않은 저장값 그대로의 읽기 — PC별 저장값을
    // 먼저 보고, 없으면 app_settings 테이블을 읽는다.
    internal string? GetRawSetting(string key)
    {
        // A per-PC value takes precedence even when app_settings has the same key.
        if (TryGetPcSetting(key, out string? pcValue)) return pcValue;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select value from app_settings where key=@key";
        AddParam(cmd, "@key", key);
        object? value = cmd.ExecuteScalar();
        // A missing row and a NULL value both come back as null, which GetSetting turns into
        // defaultValue.
        return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    // 원본 AppDb.settings_with_prefix
    internal Dictionary<string, string> GetSettingsWithPrefix(string prefix)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // SQLite의 length()/substr()은 문자 수 단위이므로 key의 앞부분이
        // prefix와 같은 행만 고른다.
        cmd.CommandText = "select key, value from app_settings where substr(key, 1, length(@prefix)) = @prefix";
        AddParam(cmd, "@prefix", prefix);
        // Keys are compared ordinally, so keys that differ only in case stay separate entries.
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            string key = rdr.GetString(0);
            // Secret keys are dropped from the table results, so their stored values do not appear
            // here; the later per-PC merge is not filtered by this check.
            if (SecretSettingKeys.Contains(key)) continue;
            // A NULL value leaves the key out of the dictionary rather than mapping it to an empty
            // string.
            if (!rdr.IsDBNull(1)) data[key] = rdr.GetString(1)!;
        }
        // 저장값 위에 PC별 저장값을 얹는다.
        MergePcSettings(data, prefix);
        return data;
    }

    // 원본 AppDb.setting_keys_with_prefix — 값을 읽지 않는 키 목록
    internal List<string> GetSettingKeysWithPrefix(string prefix)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select key from app_settings where substr(key, 1, length(@prefix)) = @prefix order by key";
        AddParam(cmd, "@prefix", prefix);
        var keys = new List<string>();
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read()) keys.Add(rdr.GetString(0));
        // The table keys come in sorted by key and are handed to MergePcSettingKeys, whose
        // returned list is what the caller gets.
        return MergePcSettingKeys(keys, prefix);
    }

    // 원본 AppDb.migrate_secret_settings — 평문으로 남은 민감값(SecretSettingKeys)을
    // 암호화해 다시 저장한다(이미 enc: 접두면 건너뜀 — 여러 번 불러도 안전).
    public int MigrateSecretSettings()
    {
        int changed = 0;
        foreach (string key in SecretSettingKeys)
        {
            // Reads through GetRawSetting, so a per-PC value is what gets checked and re-saved
            // when one exists.
            string? raw = GetRawSetting(key);
            // Null or empty values have nothing to encrypt and are not counted.
            if (string.IsNullOrEmpty(raw)) continue;
            if (raw.StartsWith("enc:", StringComparison.Ordinal)) continue;
            SaveSetting(key, raw);   // SaveSetting 이 평문을 암호화해 저장
            changed++;
        }
        // 팝빌 권한키는 DB에 두지 않는다 — 남아 있으면 비운다.
        foreach (string key in new[] { "popbill.id", "popbill.secret" })
        {
            // These keys are emptied by saving "", and an empty value is stored as is, never
            // encrypted.
            if (!string.IsNullOrEmpty(GetRawSetting(key)))
            {
                SaveSetting(key, "");
                changed++;
            }
        }
        // Skipped when nothing changed, so repeated calls with nothing left to migrate do no file
        // rewrite; vacuum rebuilds the file so freed pages holding the replaced values are not
        // kept.
        if (changed > 0)
        {
            // 변경분이 있으면 vacuum.
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "vacuum";
            cmd.ExecuteNonQuery();
        }
        return changed;
    }

    public void SaveSetting(string key, string value)
    {
        if (SecretSettingKeys.Contains(key))
        {
            // 빈 값과 이미 암호화된 값은 그대로 저장한다.
            if (value.Length > 0 && !value.StartsWith("enc:", StringComparison.Ordinal))
                value = SecretBox.Protect(value);
        }
        // Example: a secret key saved as "abc" is stored as Protect("abc"), while "" or an
        // "enc:..." value is stored unchanged.
        SaveRawSetting(key, value);
    }

    internal void SaveRawSetting(string key, string value)
    {
        // When the per-PC store takes the key, app_settings is not written at all.
        if (TrySavePcSetting(key, value)) return;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Upsert on key: a new key is inserted, an existing one gets its value and updated_at
        // replaced; updated_at uses local time.
        cmd.CommandText = @"insert into app_settings(key, value, updated_at)
values(@key, @value, @updated_at)
on conflict(key) do update set value=excluded.value, updated_at=excluded.updated_at";
        AddParam(cmd, "@key", key);
        AddParam(cmd, "@value", value);
        AddParam(cmd, "@updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public void BackupTo(string destPath)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // vacuum into writes a compacted copy of the database to destPath; SQLite fails it if that
        // file already exists and is not empty.
        cmd.CommandText = "vacuum into @dest";
        AddParam(cmd, "@dest", destPath);
        cmd.ExecuteNonQuery();
    }

    // 원본 AppDb.vacuum — (정리 전 파일 크기, 후 파일 크기, 바이트). 장부 정리(메뉴 운영)
    public (long Before, long After) Vacuum()
    {
        // Sub role is rejected before any file size is read or connection opened.
        if (_lanRole == LanRole.Sub)
            throw new InvalidOperationException("서브 컴에서는 장부 정리를 할 수 없습니다 — 메인 컴에서 해 주세요.");
        // Measures only the main database file, not any WAL file beside it.
        long before = new FileInfo(AppPaths.DatabasePath).Length;
        // Clears pooled connections for this connection string so idle pooled connections are
        // closed before the file is rewritten.
        SqliteConnection.ClearPool(new SqliteConnection(_connectionString));
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "vacuum";
            cmd.ExecuteNonQuery();
            // truncate mode copies the WAL into the main file and cuts the WAL to zero length, so
            // the After size is taken after the rewritten pages reach the main file.
            cmd.CommandText = "pragma wal_checkpoint(truncate)";
            cmd.ExecuteNonQuery();
        }
        long after = new FileInfo(AppPaths.DatabasePath).Length;
        return (before, after);
    }

    // 원본 AppDb.get_employees — 부서·급여형태/지급일·주소·계좌까지 포함 로드
    public List<Employee> GetEmployees(bool includeInactive = true)
    {
        using var conn = Open();
        // EnsurePaySchema runs on the same connection before the select that reads the pay,
        // address and bank columns.
        EnsurePaySchema(conn);
        using var cmd = conn.CreateCommand();
        // @all = 1 returns every row; 0 keeps only is_active = 1. Active employees sort first,
        // then by name.
        cmd.CommandText = @"select id, name, position, hire_date, phone, account, base_pay, is_active, memo, pay_type, pay_day, rest_days, department,
    zip_code, address, address_detail, bank, rrn_masked, rrn_protected
from employees where @all = 1 or is_active = 1 order by is_active desc, name";
        AddParam(cmd, "@all", includeInactive ? 1 : 0);
        using var rdr = cmd.ExecuteReader();
        var result = new List<Employee>();
        // base_pay goes through Dec; every other column is read directly as a string or int.
        while (rdr.Read())
            result.Add(new Employee(rdr.GetInt64(0), rdr.GetString(1), rdr.GetString(2), rdr.GetString(3), rdr.GetString(4),
                rdr.GetString(5), Dec(rdr.GetValue(6)), rdr.GetInt32(7) == 1, rdr.GetString(8), rdr.GetString(9), rdr.GetInt32(10), rdr.GetString(11),
                rdr.GetString(12), rdr.GetString(13), rdr.GetString(14), rdr.GetString(15), rdr.GetString(16), rdr.GetString(17), rdr.GetString(18)));
        return result;
    }

    // 원본 AppDb.save_employee
    public long SaveEmployee(Employee e)
    {
        using var conn = Open();
        EnsurePaySchema(conn);
        using var cmd = conn.CreateCommand();
        // Id 0 means a new row; both statements end with a select, so ExecuteScalar returns the
        // new rowid on insert and the same id on update.
        if (e.Id == 0)
        {
            cmd.CommandText = @"insert into employees(name, position, hire_date, phone, account, base_pay, is_active, memo, pay_type, pay_day, rest_days, department,
    zip_code, address, address_detail, bank, rrn_masked, rrn_protected)
values(@name, @position, @hire, @phone, @account, @base, @active, @memo, @paytype, @payday, @rest, @dept,
    @zip, @addr, @addr2, @bank, @rrnm, @rrnp);
select last_insert_rowid();";
        }
        else
        {
            cmd.CommandText = @"update employees set name=@name, position=@position, hire_date=@hire, phone=@phone,
    account=@account, base_pay=@base, is_active=@active, memo=@memo, pay_type=@paytype, pay_day=@payday, rest_days=@rest, department=@dept,
    zip_code=@zip, address=@addr, address_detail=@addr2, bank=@bank, rrn_masked=@rrnm, rrn_protected=@rrnp where id=@id;
select @id;";
            AddParam(cmd, "@id", e.Id);
        }
        AddParam(cmd, "@name", e.Name.Trim());
        AddParam(cmd, "@position", e.Position.Trim());
        AddParam(cmd, "@hire", e.HireDate.Trim());
        AddParam(cmd, "@phone", e.Phone.Trim());
        AddParam(cmd, "@account", e.Account.Trim());
        AddParam(cmd, "@base", e.BasePay);
        AddParam(cmd, "@active", e.IsActive ? 1 : 0);
        AddParam(cmd, "@memo", e.Memo.Trim());
        // A blank pay type is stored as "월급".
        AddParam(cmd, "@paytype", e.PayType.Trim().Length > 0 ? e.PayType.Trim() : "월급");
        // Pay day is clamped to 0..31, so 45 is stored as 31 and -3 as 0.
        AddParam(cmd, "@payday", Math.Clamp(e.PayDay, 0, 31));
        AddParam(cmd, "@rest", (e.RestDays ?? "").Trim());
        AddParam(cmd, "@dept", (e.Department ?? "").Trim());
        AddParam(cmd, "@zip", (e.ZipCode ?? "").Trim());
        AddParam(cmd, "@addr", (e.Address ?? "").Trim());
        AddParam(cmd, "@addr2", (e.AddressDetail ?? "").Trim());
        AddParam(cmd, "@bank", (e.Bank ?? "").Trim());
        AddParam(cmd, "@rrnm", (e.RrnMasked ?? "").Trim());
        // Unlike the other text fields, rrn_protected is stored without trimming.
        AddParam(cmd, "@rrnp", e.RrnProtected ?? "");
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // 원본 AppDb.delete_employee — 급여 이력·급여 항목까지 함께 지운다
    public void DeleteEmployee(long id)
    {
        using var conn = Open();
        EnsurePaySchema(conn);
        using var cmd = conn.CreateCommand();
        // Payroll and pay item rows for the employee are deleted first, then the employee row, all
        // in one command.
        cmd.CommandText = "delete from payrolls where employee_id=@id; delete from pay_items where employee_id=@id; delete from employees where id=@id;";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    // 원본 AppDb.get_payrolls
    public List<PayrollRecord> GetPayrolls(string yearMonth)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Exact match on year_month, with no ordering.
        cmd.CommandText = @"select id, employee_id, year_month, base_pay, allowance, deduction, net_pay, pay_date, memo, nontax
from payrolls where year_month=@ym";
        AddParam(cmd, "@ym", yearMonth);
        using var rdr = cmd.ExecuteReader();
        var result = new List<PayrollRecord>();
        while (rdr.Read())
            result.Add(new PayrollRecord(rdr.GetInt64(0), rdr.GetInt64(1), rdr.GetString(2), Dec(rdr.GetValue(3)),
                Dec(rdr.GetValue(4)), Dec(rdr.GetValue(5)), Dec(rdr.GetValue(6)), rdr.GetString(7), rdr.GetString(8), Dec(rdr.GetValue(9))));
        return result;
    }

    // 원본 AppDb.get_payrolls_by_year
    public List<PayrollRecord> GetPayrollsByYear(int year)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"select id, employee_id, year_month, base_pay, allowance, deduction, net_pay, pay_date, memo, nontax
from payrolls where year_month like @y order by year_month";
        // A year Y becomes the LIKE pattern "Y-%", matching every year_month that starts with that
        // year and a hyphen.
        AddParam(cmd, "@y", year + "-%");
        using var rdr = cmd.ExecuteReader();
        var result = new List<PayrollRecord>();
        while (rdr.Read())
            result.Add(new PayrollRecord(rdr.GetInt64(0), rdr.GetInt64(1), rdr.GetString(2), Dec(rdr.GetValue(3)),
                Dec(rdr.GetValue(4)), Dec(rdr.GetValue(5)), Dec(rdr.GetValue(6)), rdr.GetString(7), rdr.GetString(8), Dec(rdr.GetValue(9))));
        return result;
    }

    // 원본 AppDb.save_payroll — 급여(년/월) 저장. 금액이 모두 0이면 그 달 기록을 지운다.
    public void SavePayroll(PayrollRecord p)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // When all five amounts are zero, the month's row is removed instead of saved as zeros,
        // and the method returns.
        if (p.BasePay == 0 && p.Allowance == 0 && p.NonTax == 0 && p.Deduction == 0 && p.NetPay == 0)
        {
            cmd.CommandText = "delete from payrolls where employee_id=@emp and year_month=@ym";
            AddParam(cmd, "@emp", p.EmployeeId);
            AddParam(cmd, "@ym", p.YearMonth);
            cmd.ExecuteNonQuery();
            return;
        }
        // The upsert on (employee_id, year_month) keeps at most one payroll row per employee per
        // month; a second save overwrites every amount, the date and the memo.
        cmd.CommandText = @"insert into payrolls(employee_id, year_month, base_pay, allowance, deduction, net_pay, pay_date, memo, nontax)
values(@emp, @ym, @base, @allow, @deduct, @net, @paydate, @memo, @nontax)
on conflict(employee_id, year_month) do update set
    base_pay=@base, allowance=@allow, deduction=@deduct, net_pay=@net, pay_date=@paydate, memo=@memo, nontax=@nontax";
        AddParam(cmd, "@emp", p.EmployeeId);
        AddParam(cmd, "@ym", p.YearMonth);
        AddParam(cmd, "@base", p.BasePay);
        AddParam(cmd, "@allow", p.Allowance);
        AddParam(cmd, "@deduct", p.Deduction);
        AddParam(cmd, "@net", p.NetPay);
        AddParam(cmd, "@paydate", p.PayDate);
        AddParam(cmd, "@memo", p.Memo);
        AddParam(cmd, "@nontax", p.NonTax);
        cmd.ExecuteNonQuery();
    }

    // 원본 AppDb.save_settings
    public void SaveSettings(IDictionary<string, string> values)
    {
        // Each entry goes through SaveSetting, so secret keys are encrypted; each save opens its
        // own connection.
        foreach (var kv in values) SaveSetting(kv.Key, kv.Value);
    }

    // 원본 AppDb.save_telegram_inbox_item — 추가/수정 공통. 수정 때 source 가
    // 비어 있으면 기존 값을 유지한다.
    public long SaveTelegramInboxItem(TelegramInboxItem item)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Id 0 inserts and returns last_insert_rowid(); otherwise the update selects @id back so
        // both paths return the row id.
        if (item.Id == 0)
        {
            cmd.CommandText = @"insert into telegram_inbox(received_at, sender, file_name, status, result_summary, memo, mode, source)
values(@received_at, @sender, @file_name, @status, @result, @memo, @mode, @source);
select last_insert_rowid();";
        }
        else
        {
            cmd.CommandText = @"update telegram_inbox
set received_at=@received_at, sender=@sender, file_name=@file_name,
    status=@status, result_summary=@result, memo=@memo, mode=@mode,
    source = case when @source <> '' then @source else source end
where id=@id;
select @id;";
            AddParam(cmd, "@id", item.Id);
        }
        AddParam(cmd, "@received_at", item.ReceivedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@sender", item.Sender);
        AddParam(cmd, "@file_name", item.FileName);
        AddParam(cmd, "@status", item.Status);
        AddParam(cmd, "@result", item.ResultSummary);
        AddParam(cmd, "@memo", item.Memo);
        // An empty or null mode is stored as "purchase".
        AddParam(cmd, "@mode", string.IsNullOrEmpty(item.Mode) ? "purchase" : item.Mode);
        // A null source becomes "", which on update means keep the existing value.
        AddParam(cmd, "@source", item.Source ?? "");
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // 원본 AppDb.get_telegram_inbox_items
    public List<TelegramInboxItem> GetTelegramInboxItems(DateTime from, DateTime to)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"select id, received_at, sender, file_name, status, result_summary, memo, mode, source
from telegram_inbox
where date(received_at) between @from and @to
order by received_at desc, id desc";
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return ReadTelegramInboxRows(cmd);
    }

    // 수신함 목록이 보는 기본 범위의 시작일(30일 전).
    public static DateTime TelegramInboxFrom(DateTime today) => today.Date.AddDays(-30);

    // 기간 안의 기록에, 기간 밖(그 전 1년 이내)이지만 아직 '대기'인 기록을
    // 덧붙여 돌려준다.
    public List<TelegramInboxItem> GetTelegramInboxForList(DateTime from, DateTime to)
    {
        var recent = GetTelegramInboxItems(from, to);
        var idsInRange = recent.Select(x => x.Id).ToHashSet();
        // The older window is the 365 days ending the day before `from`; only '대기' rows not
        // already in the range result are kept, and they follow the range rows in the merged list.
        var older = GetTelegramInboxItems(from.Date.AddDays(-365), from.Date.AddDays(-1))
            .Where(x => x.Status == "대기" && !idsInRange.Contains(x.Id));
        var merged = new List<TelegramInboxItem>();
        merged.AddRange(recent);
        merged.AddRange(older);
        return merged;
    }

    /// <summary>
    /// Uses the default 30-day list plus older pending rows, then keeps only '대기', so processed
    /// rows in the recent range are dropped.
    /// </summary>
    public List<TelegramInboxItem> GetTelegramInboxPending(DateTime today) =>
        GetTelegramInboxForList(TelegramInboxFrom(today), today.Date).Where(x => x.Status == "대기").ToList();

    // 대기 건 가운데 주문(order) 건을 뺀 목록.
    public List<TelegramInboxItem> GetTelegramInboxPendingPurchase(DateTime today) =>
        GetTelegramInboxPending(today).Where(x => !MobileInbox.IsOrderInboxItem(x)).ToList();

    // 원본 AppDb.get_telegram_inbox_items_after(id) — 이후 새 기록만(상한 200)
    public List<TelegramInboxItem> GetTelegramInboxItemsAfter(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Returns only ids strictly above the given one, ascending and capped at 200, so a caller
        // can pass the last id it saw to get the next batch.
        cmd.CommandText = @"select id, received_at, sender, file_name, status, result_summary, memo, mode, source
from telegram_inbox
where id > @id
order by id
limit 200";
        AddParam(cmd, "@id", id);
        return ReadTelegramInboxRows(cmd);
    }

    public long MaxTelegramInboxId()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // An empty table gives 0, so passing this value to GetTelegramInboxItemsAfter returns no
        // existing rows.
        cmd.CommandText = "select coalesce(max(id), 0) from telegram_inbox";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // telegram_inbox 목록 한 줄씩 읽기
    private static List<TelegramInboxItem> ReadTelegramInboxRows(SqliteCommand cmd)
    {
        // Both select lists must keep this column order; the date column is parsed with the
        // invariant culture.
        using var rdr = cmd.ExecuteReader();
        var result = new List<TelegramInboxItem>();
        while (rdr.Read())
            result.Add(new TelegramInboxItem(
                rdr.GetInt64(0),
                DateTime.Parse(rdr.GetString(1), CultureInfo.InvariantCulture),
                rdr.GetString(2), rdr.GetString(3), rdr.GetString(4), rdr.GetString(5), rdr.GetString(6),
                rdr.GetString(7), rdr.GetString(8)));
        return result;
    }

    // 원본 AppDb.mark_telegram_inbox_processed — 요약이 거래처 이름으로 시작하는
    // 대기 건 하나를 먼저 처리하고, 없으면 파일명만으로 처리한다.
    public void MarkTelegramInboxProcessed(string fileName, string summary, string partnerHint)
    {
        // The targeted update runs only when both the file name and the partner hint are
        // non-blank.
        if (!string.IsNullOrWhiteSpace(fileName) && !string.IsNullOrWhiteSpace(partnerHint))
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"update telegram_inbox
set status='처리완료',
    result_summary = case when @summary <> '' then @summary else result_summary end
where id = (select id from telegram_inbox where file_name=@file_name and status='대기' and result_summary like @prefix order by id limit 1)";
            AddParam(cmd, "@file_name", fileName);
            AddParam(cmd, "@summary", summary);
            AddParam(cmd, "@prefix", partnerHint.Trim() + " / %");
            // When exactly that row was updated, other pending rows with the same file name are
            // left pending.
            if (cmd.ExecuteNonQuery() > 0) return;
        }
        // No matching row, or a blank hint or file name, falls back to marking every pending row
        // with this file name.
        MarkTelegramInboxProcessed(fileName, summary);
    }

    // 원본 AppDb.mark_telegram_inbox_processed — 파일명이 같은 대기 건을 모두 처리완료로
    public void MarkTelegramInboxProcessed(string fileName, string summary)
    {
        // A blank file name changes nothing.
        if (string.IsNullOrWhiteSpace(fileName)) return;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"update telegram_inbox
set status='처리완료',
    result_summary = case when @summary <> '' then @summary else result_summary end
where file_name=@file_name and status='대기'";
        AddParam(cmd, "@file_name", fileName);
        AddParam(cmd, "@summary", summary);
        cmd.ExecuteNonQuery();
    }

    // 원본 AppDb.delete_telegram_inbox_item
    public void DeleteTelegramInboxItem(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Removes one row by id; deleting an id that does not exist is not an error.
        cmd.CommandText = "delete from telegram_inbox where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }
}
