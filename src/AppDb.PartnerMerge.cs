/*
 * Restores a partner and its child rows from a trash entry, moves every record of one partner onto
 * another, lists likely duplicate partners, and records payment DC periods and settlements.
 * Restore and move each rewrite rows inside one SQLite transaction. InsertRow writes the
 * JSON-shaped rows that SnapshotRows produces, and FromJson converts each value back. The payment
 * DC writes take a SHA-256 fingerprint of the partner's ledger from PayDcStamp inside an immediate
 * transaction. They refuse to write unless it equals the stamp the caller computed earlier, so a
 * plan built on a ledger that has since changed is rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace JalvaTec;
internal sealed partial class AppDb
{
    /// <summary>
    /// Returns the partner id after the restore: the saved id when it is still free, otherwise a
    /// newly assigned one.
    /// </summary>
    public long RestorePartnerTrash(TrashTransaction trash)
    {
        AppMode.EnsureWritable();

        var payload = System.Text.Json.JsonSerializer.Deserialize<PartnerTrashPayload>(trash.Payload)
            ?? throw new InvalidOperationException("복구 데이터를 읽을 수 없습니다.");
        // Only the first row of the "partners" list is used. A payload without that row is
        // rejected before anything is written.
        if (!payload.Tables.TryGetValue("partners", out var partners) || partners.Count == 0)
        {
            throw new InvalidOperationException("복구 데이터에 거래처가 없습니다.");
        }
        BumpDataVersion();

        using var db = Open();
        using var tx = db.BeginTransaction();
        var row = partners[0];
        long oldId = payload.PartnerId;
        // If the saved id is taken, the id key is removed and oldId becomes 0. InsertRow then
        // leaves the id column out and SQLite assigns a new rowid.
        if (GetPartner(oldId) is not null)
        {
            // 같은 거래처 번호가 이미 있으면 새 번호를 받는다.
            row = row.Where(kv => kv.Key != "id").ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            oldId = 0;
        }
        long newId = InsertRow(db, tx, "partners", row, oldId);
        foreach (var (table, tableRows) in payload.Tables)
        {
            if (table == "partners" || !TableExists(db, table))
            {
                continue;
            }
            // Only tables with a non-empty partner column in PartnerCleanUps are restored. Other
            // tables in the payload, and tables no longer in the database, are skipped.
            var cleanUp = PartnerCleanUps.FirstOrDefault(x => x.Item1 == table).Item2;
            if (string.IsNullOrEmpty(cleanUp))
            {
                continue;
            }
            foreach (var childRow in tableRows)
            {
                var copy = new Dictionary<string, System.Text.Json.JsonElement>(childRow, StringComparer.Ordinal);
                // The partner column is rewritten only when the partner got a new id. Otherwise
                // child rows keep the saved reference.
                if (newId != payload.PartnerId)
                {
                    copy[cleanUp] = System.Text.Json.JsonSerializer.SerializeToElement(newId);
                }
                // Child rows keep their own id, because orIgnore keeps the id column, and are
                // inserted with "or ignore". A row whose id or unique key already exists is
                // silently skipped.
                InsertRow(db, tx, table, copy, 0, true);
            }
        }
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            // The trash entry is deleted in the same transaction, so the restored rows and the
            // removal commit or roll back together.
            cmd.CommandText = "delete from trash_transactions where id=@id";
            AddParam(cmd, "@id", trash.Id);
            cmd.ExecuteNonQuery();
        }
        LogActivityIn(db, tx, "거래처", "휴지통에서 복원", "거래처 되살림: " + trash.PartnerName, "partner", newId);
        tx.Commit();
        BumpDataVersion();
        return newId;
    }

    private static List<Dictionary<string, System.Text.Json.JsonElement>> SnapshotRows(
        SqliteConnection db, SqliteTransaction tx, string table, string where, long id)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "select * from " + table + " where " + where;
        AddParam(cmd, "@id", id);
        using var reader = cmd.ExecuteReader();
        var rows = new List<Dictionary<string, System.Text.Json.JsonElement>>();
        while (reader.Read())
        {
            var row = new Dictionary<string, System.Text.Json.JsonElement>(StringComparer.Ordinal);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                object? value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                row[reader.GetName(i)] = System.Text.Json.JsonSerializer.SerializeToElement(value);
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Inserts a JSON-shaped row, keeping only keys that name a real column, so stale keys are
    /// dropped and absent columns take their defaults. The id column is kept when forceId &gt; 0,
    /// with its value replaced by forceId, or when orIgnore is set, using the row's own value.
    /// Otherwise it is dropped so SQLite assigns one. Example: row {id:7, name:"A", gone:1} into a
    /// table with columns id and name. With forceId 0 this gives "insert into t(name)". With
    /// forceId 12 it gives (name, id) and id = 12.
    /// </summary>
    private static long InsertRow(SqliteConnection db, SqliteTransaction tx, string table,
        Dictionary<string, System.Text.Json.JsonElement> row, long forceId, bool orIgnore = false)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "pragma table_info(" + table + ")";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                columns.Add(reader.GetString(1));
            }
        }
        var names = row.Keys.Where(columns.Contains).Where(c => forceId > 0 || c != "id" || orIgnore).ToList();
        // A forced id is added even when the row has no id key.
        if (forceId > 0 && !names.Contains("id"))
        {
            names.Add("id");
        }
        using var insert = db.CreateCommand();
        insert.Transaction = tx;
        // Table and column names go into the SQL text, while values go through @p0..@pN in the
        // same order as names. If an "or ignore" insert is skipped, last_insert_rowid() keeps its
        // earlier value, so the returned id then belongs to a previous insert.
        insert.CommandText = $"insert {(orIgnore ? "or ignore " : "")}into {table}({string.Join(", ", names)}) " +
                             $"values({string.Join(", ", names.Select((_, i) => "@p" + i))}); select last_insert_rowid();";
        for (int i = 0; i < names.Count; i++)
        {
            object? value = names[i] == "id" && forceId > 0 ? forceId : FromJson(row[names[i]]);
            AddParam(insert, "@p" + i, value);
        }
        return Convert.ToInt64(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Backdates a trash entry's deleted_at by the given number of days, in local time, using the
    /// "yyyy-MM-dd HH:mm:ss" text format.
    /// </summary>
    internal void AgeTrashForTest(long trashId, int days)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update trash_transactions set deleted_at=@d where id=@id";
        AddParam(cmd, "@d", DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@id", trashId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps a JSON value to a SQLite parameter value. Integral numbers become long and others
    /// double ("3" → 3L, "2.5" → 2.5). Booleans become 1/0, and objects or arrays are stored as
    /// their raw JSON text.
    /// </summary>
    private static object? FromJson(System.Text.Json.JsonElement e) => e.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null => null,
        System.Text.Json.JsonValueKind.String => e.GetString(),
        System.Text.Json.JsonValueKind.Number => e.TryGetInt64(out long l) ? l : (object)e.GetDouble(),
        System.Text.Json.JsonValueKind.True => 1L,
        System.Text.Json.JsonValueKind.False => 0L,
        _ => e.GetRawText(),
    };

    /// <summary>
    /// Runs four separate counts on one connection without a transaction. Price history, aliases
    /// and item codes are moved by MovePartnerRecords but not counted here.
    /// </summary>
    public PartnerMoveCounts CountPartnerRecords(long partnerId)
    {
        using var db = Open();
        int Count(string sql)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            AddParam(cmd, "@id", partnerId);
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        return new PartnerMoveCounts(
            Count("select count(*) from transactions where partner_id=@id"),
            Count("select count(*) from payments where partner_id=@id"),
            Count("select count(*) from draft_transactions where partner_id=@id"),
            Count("select count(*) from tax_invoices where partner_id=@id"));
    }

    /// <summary>
    /// Takes the earliest transaction or payment date as text; min ignores NULLs, so this relies on
    /// dates being stored in a sortable format such as yyyy-MM-dd. With no records, or text that
    /// does not parse, it returns null. The time part is dropped.
    /// </summary>
    private DateTime? EarliestPartnerRecordDate(SqliteConnection db, long partnerId)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select min(d) from (
                select min(tx_date) as d from transactions where partner_id=@id
                union all select min(pay_date) from payments where partner_id=@id)
            """;
        AddParam(cmd, "@id", partnerId);
        return cmd.ExecuteScalar() is string value
            && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
            ? date.Date : null;
    }

    /// <summary>
    /// Reassigns the source partner's records to the target and returns the counts taken before the
    /// move, plus a note about DC terms. The source partner row itself is not changed.
    /// </summary>
    public PartnerMoveCounts MovePartnerRecords(long fromId, long toId)
    {
        AppMode.EnsureWritable();
        if (fromId <= 0 || toId <= 0 || fromId == toId)
        {
            throw new InvalidOperationException("옮길 거래처와 받을 거래처를 서로 다르게 선택해 주세요.");
        }
        var from = GetPartner(fromId) ?? throw new InvalidOperationException("옮길 거래처를 찾을 수 없습니다.");
        var to = GetPartner(toId) ?? throw new InvalidOperationException("받을 거래처를 찾을 수 없습니다.");
        PartnerMoveCounts counts = CountPartnerRecords(fromId);
        BumpDataVersion();

        // tx is declared before Run so the local function can capture it. It is assigned before
        // the first Run call.
        SqliteTransaction tx;
        using var db = Open();
        void Run(string sql)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            AddParam(cmd, "@from", fromId);
            AddParam(cmd, "@to", toId);
            AddParam(cmd, "@name", to.Name);
            cmd.ExecuteNonQuery();
        }
        // The earliest affected date goes through EnsureNotClosed before any write, so a move that
        // would touch a closed date throws with nothing changed.
        if (EarliestPartnerRecordDate(db, fromId) is DateTime first)
        {
            EnsureNotClosed(first, "수정");
        }
        EnsureMoneyHelperSchema(db);
        tx = db.BeginTransaction();
        try
        {
            Run("update transactions set partner_id=@to where partner_id=@from");
            Run("update payments set partner_id=@to where partner_id=@from");
            // Drafts also take the target's name, because they store a partner_name copy.
            Run("update draft_transactions set partner_id=@to, partner_name=@name where partner_id=@from");
            Run("update tax_invoices set partner_id=@to where partner_id=@from");
            Run("update price_history set partner_id=@to where partner_id=@from");
            // "update or ignore" skips rows that would break a uniqueness constraint under the
            // target. Those rows stay on the source partner.
            Run("update or ignore vendor_item_aliases set partner_id=@to where partner_id=@from");
            Run("update money_helper_aliases set partner_id=@to where partner_id=@from");
            Run("update or ignore partner_item_codes set partner_id=@to where partner_id=@from");
            // The commit happens before MovePayDcTerms, which runs outside this transaction. If
            // copying the terms fails, the record move stays committed.
            tx.Commit();
            BumpDataVersion();
            string note = MovePayDcTerms(fromId, toId);
            string target = $"{from.Name}(#{from.Id}) → {to.Name}(#{to.Id}) · 전표 {counts.Transactions}건 · 결제 {counts.Payments}건 · 임시 {counts.Drafts}건 · 세금계산서 {counts.TaxInvoices}건"
                + (note.Length > 0 ? " · " + note : "");
            LogActivity("거래처", "거래처 거래 옮기기", target);
            return counts with { Note = note };
        }
        finally
        {
            // Disposing a transaction that was never committed rolls it back, so any exception
            // before Commit undoes all the updates.
            tx.Dispose();
        }
    }

    /// <summary>
    /// 받는 거래처에 결제 DC 조건이 없으면 보내는 거래처의 조건을 옮긴다.
    /// </summary>
    /// <returns>조건을 그대로 두었을 때의 안내(비면 옮겼거나 옮길 것이 없음)</returns>
    private string MovePayDcTerms(long fromId, long toId)
    {
        // Terms count as empty only when the rate is 0, the words are blank and there are no
        // items.
        bool IsEmpty(PayDcTerms terms)
        {
            return terms.Rate == 0 && terms.Words.Trim().Length == 0 && (terms.Items == null || terms.Items.Length == 0);
        }
        var from = GetDcTerms(fromId);
        if (IsEmpty(from))
        {
            return "";
        }
        var to = GetDcTerms(toId);
        if (IsEmpty(to))
        {
            SaveDcTerms(toId, from);
            return "";
        }
        // Serializing both sides compares every field, including the item arrays. Identical terms
        // need neither a copy nor a note.
        if (System.Text.Json.JsonSerializer.Serialize(from) == System.Text.Json.JsonSerializer.Serialize(to))
        {
            return "";
        }
        // Example: target 2%, source 3.5% → the target keeps 2% and the note reports both rates.
        return $"결제 DC 조건이 달라 받는 곳의 {to.Rate.ToString("0.##", CultureInfo.InvariantCulture)}%를 그대로 두었습니다(보내는 곳 {from.Rate.ToString("0.##", CultureInfo.InvariantCulture)}%)";
    }

    /// <summary>사업자번호 10자리가 일치하거나 핵심 이름이 같은 사용 중인 거래처.</summary>
    public List<Partner> PartnerMergeCandidates(Partner from)
    {
        // The business-number match applies only when the source has exactly 10 digits. Otherwise
        // only the core name is compared. Candidates share the source's Kind, are active, and
        // exclude the source itself.
        string biz = ScanChecks.Digits(from.BusinessNumber);
        string core = ScanChecks.CoreName(from.Name);
        return GetPartners(from.Kind).Where(p =>
            p.Id != from.Id && p.IsActive
            && ((biz.Length == 10 && ScanChecks.Digits(p.BusinessNumber) == biz)
                || ScanChecks.CoreName(p.Name) == core)).ToList();
    }

    /// <summary>
    /// 고른 결제에 결제 DC 기간을 붙인다. 같은 묶음의 결제에도 같은 기간을 넣는다.
    /// </summary>
    internal void LinkExistingPayDc(long partnerId, string kind, IReadOnlyCollection<long> ids,
        DateTime from, DateTime to, string stamp)
    {
        // Attaches one DC period to the chosen payments and their group members. stamp must equal
        // PayDcStamp from when the user reviewed the ledger.
        AppMode.EnsureWritable();
        if (ids.Count == 0 || from.Date > to.Date)
        {
            throw new InvalidOperationException("결제와 기간을 선택해 주세요.");
        }
        var all = GetPayments(partnerId, kind, DateTime.MinValue, DateTime.MaxValue);
        var picked = all.Where(p => ids.Contains(p.Id)).ToList();
        // Every requested id must still exist for this partner and kind. Distinct lets duplicate
        // ids pass: ids {5,5,9} need two matches.
        if (picked.Count != ids.Distinct().Count())
        {
            throw new InvalidOperationException("결제 목록이 바뀌었습니다. 다시 확인해 주세요.");
        }
        // 주 결제만 골라도 같은 묶음의 결제까지 기간을 넣는다.
        var groups = picked.Where(p => p.GroupId > 0).Select(p => p.GroupId).ToHashSet();
        // Example: picking main payment 41 with group 41 also picks DC payment 42 in group 41.
        picked = all.Where(p => ids.Contains(p.Id) || (p.GroupId > 0 && groups.Contains(p.GroupId))).ToList();
        foreach (var p in picked)
        {
            EnsureNotClosed(p.Date, "수정");
        }
        using var db = Open();
        EnsurePayDcPeriods(db);
        // deferred: false begins an immediate transaction that takes the write lock at once. The
        // stamp check and the inserts then see the same ledger.
        using var tx = db.BeginTransaction(deferred: false);
        if (PayDcStamp(db, tx, partnerId) != stamp)
        {
            throw new InvalidOperationException("장부가 바뀌었습니다. 다시 확인해 주세요.");
        }
        foreach (var p in picked)
        {
            EnsureNotClosed(p.Date, "수정");
            // Throwing here leaves the transaction uncommitted, so periods already written in this
            // loop are rolled back on dispose.
            if (p.TransactionId != 0)
            {
                throw new InvalidOperationException("전표에 연결된 결제는 원장에서 확인해 주세요.");
            }
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // An existing period for the payment is replaced rather than duplicated.
            cmd.CommandText = "insert into payment_dc_periods(payment_id,period_from,period_to) "
                + "values(@id,@f,@t) on conflict(payment_id) do update set "
                + "period_from=excluded.period_from,period_to=excluded.period_to";
            AddParam(cmd, "@id", p.Id);
            AddParam(cmd, "@f", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@t", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
            LogActivityIn(db, tx, "수금·지급", "결제 기간 연결",
                $"결제 #{p.Id}: {from:yyyy-MM-dd} ~ {to:yyyy-MM-dd}", "payment", p.Id, p.Date);
        }
        tx.Commit();
        BumpDataVersion();
    }

    /// <summary>결제별 결제 DC 기간 테이블이 없으면 만든다.</summary>
    private static void EnsurePayDcPeriods(Microsoft.Data.Sqlite.SqliteConnection db)
    {
        // The check compares text dates, which is correct for the yyyy-MM-dd values written by
        // LinkExistingPayDc.
        Execute(db, """
            create table if not exists payment_dc_periods (
                payment_id integer primary key references payments(id) on delete cascade,
                period_from text not null, period_to text not null,
                check(period_from <= period_to));
            """);
    }

    /// <summary>이 거래처와 종류의 결제에 붙은 결제 DC 기간.</summary>
    internal Dictionary<long, PayDcPeriod> GetPayDcPeriods(long partnerId, string kind)
    {
        // When the table does not exist yet, an empty map is returned without creating it. Dates
        // in any format other than yyyy-MM-dd make ParseExact throw.
        using var db = Open();
        if (!TableExists(db, "payment_dc_periods"))
        {
            return new Dictionary<long, PayDcPeriod>();
        }
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select d.payment_id, d.period_from, d.period_to from payment_dc_periods d "
            + "join payments p on p.id=d.payment_id where p.partner_id=@p and p.kind=@k";
        AddParam(cmd, "@p", partnerId);
        AddParam(cmd, "@k", kind);
        using var reader = cmd.ExecuteReader();
        var map = new Dictionary<long, PayDcPeriod>();
        while (reader.Read())
        {
            map.Add(reader.GetInt64(0), new PayDcPeriod(
                DateTime.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.ParseExact(reader.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }
        return map;
    }

    /// <summary>기획안 적용에 거는 장부 지문(<see cref="AppDb.PayDcStamp(SqliteConnection, SqliteTransaction, long)"/> 참고).</summary>
    internal string PayDcStamp(long partnerId)
    {
        // A read transaction keeps all the stamp's selects on one consistent state of the
        // database.
        using var db = Open();
        using var tx = db.BeginTransaction(deferred: true);
        return PayDcStamp(db, tx, partnerId);
    }

    /// <summary>
    /// Builds one text line per row read, made of the SQL plus the row's values as a JSON array,
    /// and returns the uppercase hex SHA-256 of the whole text. Any added, removed, reordered or
    /// edited row in these selects changes the stamp. Because "select *" is used, so does a schema
    /// change. An existing but empty optional table adds no lines, so creating payment_dc_periods
    /// does not change a stamp taken before it existed. The legacy.opening settings are not
    /// partner-specific, so changing them changes every partner's stamp.
    /// </summary>
    private static string PayDcStamp(SqliteConnection db, SqliteTransaction tx, long partnerId)
    {
        var sb = new System.Text.StringBuilder();
        // 이 함수가 압축하는 항목을 빼놓으면 바뀐 원장에 이미 본 계획을 적용하게 된다.
        var selects = new List<string>
        {
            "select * from partners where id=@p",
            "select * from transactions where partner_id=@p order by id",
            "select i.* from transaction_items i join transactions t on t.id=i.transaction_id "
            + "where t.partner_id=@p order by i.id",
            // 부가세 구분이 없는 전표 항목은 품목의 과세 여부로 판정하므로 그 품목의 과세 설정도 넣는다.
            "select pr.id,pr.is_taxable from products pr where exists(select 1 from transaction_items i "
            + "join transactions t on t.id=i.transaction_id where t.partner_id=@p and i.product_id=pr.id "
            + "and i.vat_kind is null) order by pr.id",
            "select * from payments where partner_id=@p order by id",
            "select key,value from app_settings where key like 'legacy.opening%' order by key",
        };
        if (TableExists(db, "transaction_dc_exempt"))
        {
            selects.Add("select d.* from transaction_dc_exempt d join transactions t on t.id=d.tx_id "
                + "where t.partner_id=@p order by d.tx_id");
        }
        if (TableExists(db, "payment_dc_periods"))
        {
            selects.Add("select d.* from payment_dc_periods d join payments p on p.id=d.payment_id "
                + "where p.partner_id=@p order by d.payment_id");
        }
        foreach (var sql in selects)
        {
            using var read = db.CreateCommand();
            read.Transaction = tx;
            read.CommandText = sql;
            AddParam(read, "@p", partnerId);
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                sb.Append(sql).AppendLine(System.Text.Json.JsonSerializer.Serialize(values));
            }
        }
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// 결제 DC 계획대로 결제와 DC 결제를 기록한다. DC 결제는 주 결제와 같은 묶음으로 두고,
    /// 저장 전에 원장 지문을 다시 확인한다.
    /// </summary>
    internal long SavePayDcSettlement(PaymentRecord main, PayDcPlan plan, DateTime from, DateTime to, string dcMemo)
    {
        // Writes a new main payment and its DC payment as one group. The plan must match the
        // payment and period, carry a stamp, have nothing under review and no overlap.
        AppMode.EnsureWritable();
        EnsureNotClosed(main.Date, "수정");
        if (plan.PartnerId != main.PartnerId || plan.PaymentKind != main.Kind || plan.From != from.Date
            || plan.To != to.Date || plan.Stamp.Length == 0 || plan.Review.Length > 0 || plan.Overlap)
        {
            throw new InvalidOperationException("결제 대상 기간과 기존 지급 연결을 먼저 확인해 주세요.");
        }
        // The payment must be new and not linked to a transaction, and its amount must be between
        // 0 and ToPay. At least one of amount and DcDue must be positive.
        if (main.Id != 0 || main.TransactionId != 0 || main.Amount < 0 || main.Amount > plan.ToPay
            || (main.Amount == 0 && plan.DcDue == 0))
        {
            throw new InvalidOperationException("기록할 금액은 남은 결제 금액 안에서 입력해 주세요.");
        }
        using var db = Open();
        EnsurePayDcPeriods(db);
        using var tx = db.BeginTransaction(deferred: false);
        // 화면을 늘 다시 계산하지만 저장은 한 번 더 원장 지문을 확인한다.
        if (PayDcStamp(db, tx, main.PartnerId) != plan.Stamp)
        {
            throw new InvalidOperationException("계산한 뒤 장부가 바뀌었습니다. 다시 계산한 금액을 확인해 주세요.");
        }
        // 계산한 뒤 마감이 걸렸을 수 있으므로 쓰기 시점에도 확인한다.
        EnsureNotClosed(main.Date, "수정");
        var written = new List<(long id, PaymentRecord payment)>();
        // Example: ToPay 100000, DcDue 3000, amount 97000. The main row gets id 41 with no group,
        // then the DC row 42 is written with group 41. The update below sets row 41's group to 41
        // as well. With amount 0, only the DC row is written, with no group.
        long mainId = main.Amount > 0 ? InsertPaymentIn(db, tx, main with { GroupId = 0 }) : 0;
        long dcId = plan.DcDue > 0 ? InsertPaymentIn(db, tx, main with { Amount = plan.DcDue, Memo = dcMemo, GroupId = mainId }) : 0;
        if (mainId > 0 && dcId > 0)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "update payments set group_id=@id where id=@id";
            AddParam(cmd, "@id", mainId);
            cmd.ExecuteNonQuery();
        }
        if (mainId > 0)
        {
            // The records mirror the stored group ids, so the log matches the database.
            written.Add((mainId, main with { Id = mainId, GroupId = dcId > 0 ? mainId : 0 }));
        }
        if (dcId > 0)
        {
            written.Add((dcId, main with { Id = dcId, Amount = plan.DcDue, Memo = dcMemo, GroupId = mainId }));
        }
        foreach (var (id, payment) in written)
        {
            LogPaymentSaved(db, id, payment, tx);
        }
        tx.Commit();
        BumpDataVersion();
        // Returns the main payment's id, or the DC payment's id when only that was written.
        return mainId > 0 ? mainId : dcId;
    }

    /// <summary>트랜잭션 안에서 결제 한 건을 넣고 새 ID를 돌려준다.</summary>
    private static long InsertPaymentIn(SqliteConnection db, SqliteTransaction tx, PaymentRecord payment)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "insert into payments(partner_id,kind,pay_date,amount,memo,transaction_id,group_id)\r\n"
            + "values(@p,@k,@d,@a,@m,@t,@g); select last_insert_rowid();";
        AddParam(cmd, "@p", payment.PartnerId);
        AddParam(cmd, "@k", payment.Kind);
        AddParam(cmd, "@d", payment.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@a", payment.Amount);
        AddParam(cmd, "@m", payment.Memo);
        AddParam(cmd, "@t", payment.TransactionId);
        // A GroupId of 0 or less is stored as NULL. A TransactionId of 0 is stored as 0.
        AddParam(cmd, "@g", payment.GroupId > 0 ? payment.GroupId : (object)DBNull.Value);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
