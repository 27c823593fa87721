/*
 * Keeps several small side ledgers in SQLite: a trace species per report, partner meat licence
 * numbers, official letters stored as JSON, pallet contracts, per-partner item codes, DC-exempt
 * flags on slips, per-partner DC terms held in settings, checked slip payments and payroll
 * deduction items. Each public method opens its own connection, creates its table on first use,
 * runs parameterized SQL and disposes the connection when the method returns. Several of the
 * table-creating helpers set an instance flag so their DDL runs once per AppDb. Multi-statement
 * changes run inside one transaction, so their checks and writes commit or roll back together.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Upserts one row keyed on (kind, refId). The on-conflict target needs a unique index on those
    /// two columns, or SQLite rejects the statement. An empty species bypasses the list check and
    /// is stored as an empty string.
    /// </summary>
    public void SetMtraceSpecies(string kind, long refId, string species)
    {
        AppMode.EnsureWritable();
        // The check applies only to non-empty input, so "" is accepted and stored.
        if (species.Length > 0 && !Mtrace.SpeciesList.Contains(species))
            throw new ArgumentException("축종은 소·돼지·닭·오리 중 하나입니다.");
        using var db = Open();
        EnsureMtraceSchema(db);
        using var command = db.CreateCommand();
        command.CommandText = "insert into mtrace_reports(kind, ref_id, species) values(@k,@id,@sp)\r\n"
            + "on conflict(kind, ref_id) do update set species=@sp, updated_at=datetime('now','localtime')";
        AddParam(command, "@k", kind);
        AddParam(command, "@id", refId);
        AddParam(command, "@sp", species);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reuses the caller's connection so it can run inside a larger read. Rows with a blank licence
    /// are filtered out, so a partner missing from the map has no licence recorded.
    /// </summary>
    private static Dictionary<long, string> GetPartnerLicenses(SqliteConnection db)
    {
        var map = new Dictionary<long, string>();
        using var command = db.CreateCommand();
        command.CommandText = "select partner_id, license_no from partner_meat_info where license_no<>''";
        using var reader = command.ExecuteReader();
        while (reader.Read()) map[reader.GetInt64(0)] = reader.GetString(1);
        return map;
    }

    /// <summary>
    /// Opens its own connection and ensures the schema exists before delegating to the static
    /// overload.
    /// </summary>
    public Dictionary<long, string> GetPartnerLicenses()
    {
        using var db = Open();
        EnsureMtraceSchema(db);
        return GetPartnerLicenses(db);
    }

    /// <summary>
    /// A licence that cleans down to "" deletes the partner's row instead of storing a blank, which
    /// keeps the non-blank filter in GetPartnerLicenses consistent. Both parameters are bound
    /// whichever statement runs.
    /// </summary>
    public void SavePartnerLicense(long partnerId, string license)
    {
        AppMode.EnsureWritable();
        var value = Mtrace.CleanLicense(license);
        using var db = Open();
        EnsureMtraceSchema(db);
        using var command = db.CreateCommand();
        command.CommandText = value.Length == 0
            ? "delete from partner_meat_info where partner_id=@p"
            : "insert into partner_meat_info(partner_id, license_no) values(@p,@v)\r\n"
              + "on conflict(partner_id) do update set license_no=@v, updated_at=datetime('now','localtime')";
        AddParam(command, "@p", partnerId);
        AddParam(command, "@v", value);
        command.ExecuteNonQuery();
    }

    // 공문서 대장 — json 컬럼에 폼 전체를 담아 누른 내용 그대로 다시 연다(재인쇄가 같은 글자여야 하므로 합니다).
    private void EnsureLetterSchema(SqliteConnection db)
    {
        // The flag is set only after ExecuteSchema returns, so a failed create is retried on the
        // next call.
        if (_letterSchemaReady) return;
        ExecuteSchema(db, """
        create table if not exists official_letters (
            id integer primary key autoincrement,
            doc_no text not null default '',
            issue_date text not null default '',
            kind text not null default '',
            title text not null default '',
            recipient text not null default '',
            status text not null default '',
            json text not null default '{}',
            updated_at text not null default ''
        );
        """);
        _letterSchemaReady = true;
    }

    /// <summary>
    /// Id &gt; 0 updates that row, and any other Id inserts a new row. The json column holds the
    /// whole form so a reopened letter matches what was saved.
    /// </summary>
    public long SaveOfficialLetter(OfficialLetterData d)
    {
        using var db = Open();
        EnsureLetterSchema(db);
        using var command = db.CreateCommand();
        // Builds the recipient summary column. Three recipients A, B and C give "A 외 2곳", one
        // gives just A, and none falls back to d.To.
        var to = d.Recipients.Count > 0 ? d.Recipients.Count == 1 ? d.Recipients[0] : $"{d.Recipients[0]} 외 {d.Recipients.Count - 1}곳" : d.To;
        if (d.Id > 0)
        {
            command.CommandText = "update official_letters set doc_no=@n, issue_date=@d, kind=@k, title=@t, recipient=@r, status=@s, json=@j, updated_at=@u where id=@id";
            command.Parameters.AddWithValue("@id", d.Id);
        }
        else
        {
            command.CommandText = "insert into official_letters(doc_no, issue_date, kind, title, recipient, status, json, updated_at) values(@n,@d,@k,@t,@r,@s,@j,@u); select last_insert_rowid();";
        }
        command.Parameters.AddWithValue("@n", d.DocNo);
        command.Parameters.AddWithValue("@d", d.IssueDate);
        command.Parameters.AddWithValue("@k", d.Kind);
        command.Parameters.AddWithValue("@t", d.Title);
        command.Parameters.AddWithValue("@r", to);
        command.Parameters.AddWithValue("@s", d.Status);
        // Id is zeroed in the JSON so the row's id column is the only identity. GetOfficialLetters
        // puts it back when reading.
        command.Parameters.AddWithValue("@j", JsonSerializer.Serialize(d with { Id = 0 }));
        command.Parameters.AddWithValue("@u", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // The update path returns the Id it was given and does not look at how many rows changed.
        if (d.Id > 0)
        {
            command.ExecuteNonQuery();
            return d.Id;
        }
        // The trailing select last_insert_rowid() in the insert text is what gives ExecuteScalar
        // the new id here.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public List<OfficialLetterData> GetOfficialLetters()
    {
        using var db = Open();
        EnsureLetterSchema(db);
        using var command = db.CreateCommand();
        // issue_date is text, so the descending order is by string comparison. Letters with the
        // same date fall back to newest id first.
        command.CommandText = "select id, json from official_letters order by issue_date desc, id desc";
        using var reader = command.ExecuteReader();
        var result = new List<OfficialLetterData>();
        while (reader.Read())
        {
            try
            {
                var d = JsonSerializer.Deserialize<OfficialLetterData>(reader.GetString(1));
                // Rows whose JSON is the literal null deserialize to null and are dropped. The id
                // comes from the row, not from the JSON.
                if (d is not null) result.Add(d with { Id = reader.GetInt64(0) });
            }
            catch (JsonException)
            {
                // 옛 구조로 저장된 행은 건너뜁니다 — 대장 자체는 유지.
            }
        }
        return result;
    }

    /// <summary>
    /// Deleting an id that does not exist changes nothing and raises no error.
    /// </summary>
    public void DeleteOfficialLetter(long id)
    {
        using var db = Open();
        EnsureLetterSchema(db);
        using var command = db.CreateCommand();
        command.CommandText = "delete from official_letters where id=@id";
        command.Parameters.AddWithValue("@id", id);
        command.ExecuteNonQuery();
    }

    // 파렛트 계약은 수납·매출과 무관한 별도 장부.
    private void EnsurePalletContracts(SqliteConnection db)
    {
        // Same once-per-instance flag pattern as the letter table.
        if (_palletContractReady) return;
        ExecuteSchema(db, """
        create table if not exists pallet_contracts (
            id integer primary key autoincrement,
            company text not null default '',
            customer_no text not null default '',
            pallet_type text not null default '',
            daily_fee real not null default 0,
            move_fee real not null default 0,
            loss_fee real not null default 0,
            start_date text not null default '',
            end_date text not null default '',
            manager text not null default '',
            phone text not null default '',
            memo text not null default '',
            file_name text not null default '',
            file_note text not null default '',
            created_at text not null default current_timestamp
        );
        """);
        _palletContractReady = true;
    }

    /// <summary>
    /// Ordered by company, then by insertion id within a company. Fee columns are real and come
    /// back through GetValue into Dec to fill the decimal fields.
    /// </summary>
    public List<PalletContract> GetPalletContracts()
    {
        using var db = Open();
        EnsurePalletContracts(db);
        using var command = db.CreateCommand();
        command.CommandText = "select id, company, customer_no, pallet_type, daily_fee, move_fee, loss_fee, start_date, end_date, manager, phone, memo, file_name, file_note from pallet_contracts order by company, id";
        using var reader = command.ExecuteReader();
        var result = new List<PalletContract>();
        while (reader.Read())
            result.Add(new PalletContract(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                Dec(reader.GetValue(4)), Dec(reader.GetValue(5)), Dec(reader.GetValue(6)),
                reader.GetString(7), reader.GetString(8), reader.GetString(9), reader.GetString(10), reader.GetString(11),
                reader.GetString(12), reader.GetString(13)));
        return result;
    }

    public long SavePalletContract(PalletContract c)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsurePalletContracts(db);
        using var command = db.CreateCommand();
        command.CommandText = c.Id == 0
            ? """
              insert into pallet_contracts(company, customer_no, pallet_type, daily_fee, move_fee, loss_fee, start_date, end_date, manager, phone, memo, file_name, file_note)
              values(@co, @no, @type, @day, @move, @loss, @s, @e, @m, @ph, @memo, @f, @fn); select last_insert_rowid();
              """
            : """
              update pallet_contracts set company=@co, customer_no=@no, pallet_type=@type, daily_fee=@day, move_fee=@move, loss_fee=@loss, start_date=@s, end_date=@e,
                  manager=@m, phone=@ph, memo=@memo, file_name=@f, file_note=@fn where id=@id; select @id;
              """;
        // @id is bound on both paths. Only the update text refers to it.
        AddParam(command, "@id", c.Id);
        AddParam(command, "@co", c.Company.Trim());
        AddParam(command, "@no", c.CustomerNo.Trim());
        AddParam(command, "@type", c.PalletType.Trim());
        // Decimals are cast to double to match the real columns, so fees round to double precision
        // when stored.
        AddParam(command, "@day", (double)c.DailyFee);
        AddParam(command, "@move", (double)c.MoveFee);
        AddParam(command, "@loss", (double)c.LossFee);
        // Text fields are trimmed before saving. FileName and FileNote are stored exactly as
        // given.
        AddParam(command, "@s", c.Start.Trim());
        AddParam(command, "@e", c.End.Trim());
        AddParam(command, "@m", c.Manager.Trim());
        AddParam(command, "@ph", c.Phone.Trim());
        AddParam(command, "@memo", c.Memo.Trim());
        AddParam(command, "@f", c.FileName);
        AddParam(command, "@fn", c.FileNote);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Like the other pallet writes, this checks writability before opening the connection.
    /// </summary>
    public void DeletePalletContract(long id)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsurePalletContracts(db);
        using var command = db.CreateCommand();
        command.CommandText = "delete from pallet_contracts where id=@id";
        AddParam(command, "@id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches on digits only, so "123-45-67890" and "1234567890" both become "1234567890". Input
    /// that does not reduce to exactly 10 digits returns an empty list. Otherwise every partner of
    /// the kind is loaded and filtered in memory to active ones with the same digits, sorted by
    /// name and then id.
    /// </summary>
    internal List<Partner> GetPartnerAccounts(PartnerKind kind, string businessNumber)
    {
        var digits = ScanChecks.Digits(businessNumber);
        if (digits.Length != 10) return new List<Partner>();
        return GetPartners(kind, "").Where(p => p.IsActive && ScanChecks.Digits(p.BusinessNumber) == digits)
            .OrderBy(p => p.Name).ThenBy(p => p.Id).ToList();
    }

    /// <summary>
    /// Within one transaction, it collects the partner's sale ids and skips those already on an
    /// invoice. SnapshotLineVat runs for each of the rest. The return value counts every sale that
    /// was re-snapshotted, whether or not its VAT changed.
    /// </summary>
    public int RecomputePartnerSaleVats(long partnerId)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        using var tx = db.BeginTransaction();
        var saleIds = new List<long>();
        using (var command = db.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText = "select id from transactions where kind = 'Sale' and partner_id = @p";
            AddParam(command, "@p", partnerId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) saleIds.Add(reader.GetInt64(0));
        }

        // Invoiced sales keep their VAT as it was at invoicing, so they are excluded.
        var invoiced = GetInvoicedTransactionIds(db, tx, saleIds);
        var fixedCount = 0;
        foreach (var id in saleIds.Where(i => !invoiced.Contains(i)))
        {
            SnapshotLineVat(db, tx, id);
            fixedCount++;
        }

        // The log entry is written inside the same transaction and only when at least one sale was
        // processed.
        if (fixedCount > 0)
            LogActivityIn(db, tx, "거래처", "발행 사업자 바꿈", $"거래처 {partnerId} 매출 {fixedCount}건 부가세 다시 계산", "");
        tx.Commit();
        // The version bump comes after commit, so it reflects data that is already saved.
        BumpDataVersion();
        return fixedCount;
    }

    // 거래처별 품목코드.
    public Dictionary<long, string> GetPartnerItemCodes(long partnerId)
    {
        // Blank codes are excluded, so a product missing from the map has no code for this
        // partner.
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "select product_id, code from partner_item_codes where partner_id=@p and code <> ''";
        AddParam(command, "@p", partnerId);
        var result = new Dictionary<long, string>();
        using var reader = command.ExecuteReader();
        while (reader.Read()) result[reader.GetInt64(0)] = reader.GetString(1);
        return result;
    }

    /// <summary>
    /// Replaces the partner's whole code set. All existing rows are deleted and the given ones
    /// inserted in one transaction, so readers never see a half-replaced set.
    /// </summary>
    public void ReplacePartnerItemCodes(long partnerId, IReadOnlyDictionary<long, string> codes)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var del = db.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "delete from partner_item_codes where partner_id=@p";
            AddParam(del, "@p", partnerId);
            del.ExecuteNonQuery();
        }
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var saved = 0;
        foreach (var (productId, rawCode) in codes)
        {
            // A null code is treated as "" and then skipped with the blank ones.
            var code = (rawCode ?? "").Trim();
            // Entries with a non-positive product id or a blank code are skipped and not counted
            // in saved.
            if (productId <= 0 || code.Length == 0) continue;
            using var ins = db.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "insert or replace into partner_item_codes(partner_id, product_id, code, updated_at) values(@p, @pid, @c, @at)";
            AddParam(ins, "@p", partnerId);
            AddParam(ins, "@pid", productId);
            // Codes over 60 characters are cut down, so a 75-character code keeps only its first
            // 60.
            AddParam(ins, "@c", code.Length > 60 ? code[..60] : code);
            AddParam(ins, "@at", now);
            ins.ExecuteNonQuery();
            saved++;
        }
        tx.Commit();
        // Logged after commit, with the number of codes actually stored rather than the number
        // passed in.
        LogActivity("거래처", "거래처 품목코드 저장", $"거래처 #{partnerId} · {saved}개 품목");
    }

    // 결제 DC 의심 건을 「별도 할인」으로 표시/해제한다.
    private void EnsureDcExempt(SqliteConnection db)
    {
        // One row per exempt slip. The row's existence is the flag and carries no other data.
        if (_dcExemptReady) return;
        Execute(db, "create table if not exists transaction_dc_exempt (tx_id integer primary key, updated_at text not null default '')");
        _dcExemptReady = true;
    }

    /// <summary>
    /// Callers test membership in the returned set to see whether a slip is marked as a separate
    /// discount.
    /// </summary>
    public HashSet<long> GetDcExemptIds()
    {
        using var db = Open();
        EnsureDcExempt(db);
        using var command = db.CreateCommand();
        command.CommandText = "select tx_id from transaction_dc_exempt";
        using var reader = command.ExecuteReader();
        var set = new HashSet<long>();
        while (reader.Read()) set.Add(reader.GetInt64(0));
        return set;
    }

    public void SetDcExempt(long txId, bool exempt)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureDcExempt(db);
        using var command = db.CreateCommand();
        // Marking an already-marked slip only refreshes updated_at. Unmarking deletes the row, and
        // @at is bound only for the insert.
        command.CommandText = exempt
            ? "insert into transaction_dc_exempt(tx_id, updated_at) values(@id, @at) on conflict(tx_id) do update set updated_at=excluded.updated_at"
            : "delete from transaction_dc_exempt where tx_id=@id";
        AddParam(command, "@id", txId);
        if (exempt) AddParam(command, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
        // The log is written after the change on its own, with the slip id as the linked entity.
        LogActivity("수금·지급", "결제 DC", exempt ? $"전표 #{txId}을 결제 DC 제외(별도)로 표시" : $"전표 #{txId}의 결제 DC 제외를 풂", "transaction", txId);
    }

    // 거래처별 결제 DC 규정 — 설정에 거래처 단위로 저장합니다.
    private static string DcTermsKey(long partnerId) => "paydc." + partnerId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the setting under "paydc." plus the partner id, so partner 42 uses "paydc.42". A
    /// missing setting comes back as "", and System.Text.Json throws JsonException for empty input,
    /// which yields the default terms. A stored literal null also falls to the default.
    /// </summary>
    public PayDcTerms GetDcTerms(long partnerId)
    {
        try { return JsonSerializer.Deserialize<PayDcTerms>(GetSetting(DcTermsKey(partnerId), "")) ?? new PayDcTerms(0, 0, "결제할인", "", null); }
        catch (JsonException) { return new PayDcTerms(0, 0, "결제할인", "", null); }
    }

    /// <summary>
    /// Overwrites the partner's whole terms object in settings.
    /// </summary>
    public void SaveDcTerms(long partnerId, PayDcTerms terms) => SaveSetting(DcTermsKey(partnerId), JsonSerializer.Serialize(terms));

    // 명세서 빠른 수금/지급 — 검증과 삽입을 한 트랜잭션으로 묶는다.
    public long SaveSlipPaymentChecked(PaymentRecord payment)
    {
        // The date must fall in an open period before anything is read. Amounts must be 1 to
        // 999,999,999 and must reference a real slip id.
        AppMode.EnsureWritable();
        EnsureNotClosed(payment.Date, "수정");
        if (payment.Amount <= 0 || payment.Amount > 999_999_999 || payment.TransactionId <= 0)
            throw new ArgumentOutOfRangeException(nameof(payment), "금액이 올바르지 않습니다.");
        BumpDataVersion();
        using var db = Open();
        using var tx = db.BeginTransaction();
        // "수금" is a receipt and is checked against a Sale slip. Any other kind is treated as a
        // payment against a Purchase slip.
        var receivable = payment.Kind == "수금";
        // 전표가 지워졌거나 거래처가 바뀌었으면 실패시킨다.
        var slipExists = ScalarDecimalWithParams("select count(*) from transactions where id=@t and partner_id=@p and kind=@k", new (string, object)[] { ("@t", payment.TransactionId), ("@p", payment.PartnerId), ("@k", receivable ? "Sale" : "Purchase") }, db, tx);
        if (slipExists == 0) throw new InvalidOperationException("그사이 이 전표가 지워졌거나 거래처가 바뀌었습니다 — 저장하지 않았습니다. 목록을 다시 열어 주세요.");
        var slipTotal = ScalarDecimalWithParams("select coalesce(sum(amount), 0) from transaction_items where transaction_id=@t", new (string, object)[] { ("@t", payment.TransactionId) }, db, tx);
        var slipDone = ScalarDecimalWithParams("select coalesce(sum(amount), 0) from payments where transaction_id=@t and kind=@k", new (string, object)[] { ("@t", payment.TransactionId), ("@k", payment.Kind) }, db, tx);
        // Caps payments per slip. With a total of 100,000 and 60,000 already received, 50,000
        // fails because 110,000 is more than 100,000. The message names the prior amount only when
        // one exists.
        if (slipDone + payment.Amount > slipTotal)
            throw new InvalidOperationException(slipDone > 0 ? $"그사이 이 전표에 {UiHelpers.Money(slipDone)}원이 이미 {payment.Kind}됐습니다 — 저장하지 않았습니다." : "전표 금액보다 많습니다 — 저장하지 않았습니다.");
        // Net balance with the partner across all slips: sale lines add and purchase lines
        // subtract.
        var partnerNet = ScalarDecimalWithParams("""
            select coalesce(sum(case when t.kind='Sale' then i.amount else -i.amount end), 0)
            from transactions t join transaction_items i on i.transaction_id = t.id where t.partner_id = @p
            """, new (string, object)[] { ("@p", payment.PartnerId) }, db, tx);
        var partnerDone = ScalarDecimalWithParams("select coalesce(sum(amount), 0) from payments where partner_id=@p and kind=@k", new (string, object)[] { ("@p", payment.PartnerId), ("@k", payment.Kind) }, db, tx);
        // For a receipt, this is the net minus what has been received. For a payment, the net is
        // negated first. With sales of 100,000, purchases of 400,000 and 250,000 paid, the
        // remaining is 300,000 − 250,000 = 50,000.
        var remaining = (receivable ? partnerNet : -partnerNet) - partnerDone;
        // The message clamps a negative remainder to 0, so it never shows a negative amount.
        if (payment.Amount > remaining)
            throw new InvalidOperationException((receivable ? "받을" : "줄") + " 돈 " + UiHelpers.Money(Math.Max(0m, remaining)) + "원보다 많습니다(그사이 다른 곳에서 등록됐을 수 있음) — 저장하지 않았습니다.");
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            insert into payments(partner_id, kind, pay_date, amount, memo, transaction_id, group_id)
            values(@partner_id, @kind, @pay_date, @amount, @memo, @tx, null);
            select last_insert_rowid();
            """;
        AddParam(command, "@partner_id", payment.PartnerId);
        AddParam(command, "@kind", payment.Kind);
        AddParam(command, "@pay_date", payment.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(command, "@amount", payment.Amount);
        AddParam(command, "@memo", payment.Memo);
        AddParam(command, "@tx", payment.TransactionId);
        // The new payment is inserted with no group and linked to the slip. Its id comes from
        // last_insert_rowid().
        var id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        // Commits before logging, so LogPaymentSaved runs outside the transaction that did the
        // checks.
        tx.Commit();
        LogPaymentSaved(db, id, payment);
        // A second version bump after the save means a change is signalled both before and after
        // the write.
        BumpDataVersion();
        return id;
    }

    // 급여 기타 차감 항목 — 월·직원별로 이름과 금액을 적는다.
    private void EnsureDeductionItemSchema(SqliteConnection db) => ExecuteSchema(db, """
        create table if not exists payroll_deduction_items (
            id integer primary key, year_month text not null, employee_id integer not null, name text not null, amount real not null, sort integer not null default 0);
        create index if not exists ix_payroll_deduction_items on payroll_deduction_items(year_month, employee_id);
        """);

    /// <summary>
    /// The schema statements run on every call with "if not exists", since no ready flag is kept.
    /// ym must match the stored year_month text exactly. Items come back ordered by sort, with
    /// insertion order breaking ties.
    /// </summary>
    public List<(string Name, decimal Amount)> GetDeductionItems(string ym, long employeeId)
    {
        using var db = Open();
        EnsureDeductionItemSchema(db);
        using var command = db.CreateCommand();
        command.CommandText = "select name, amount from payroll_deduction_items where year_month=@y and employee_id=@e order by sort, id";
        AddParam(command, "@y", ym);
        AddParam(command, "@e", employeeId);
        using var reader = command.ExecuteReader();
        var result = new List<(string, decimal)>();
        while (reader.Read()) result.Add((reader.GetString(0), Dec(reader.GetValue(1))));
        return result;
    }
}
