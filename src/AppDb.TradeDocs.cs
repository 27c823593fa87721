/*
 * Stores and checks trade documents and payroll data in the app's SQLite database. A return-type
 * tax amendment is checked against its source invoice inside the caller's transaction, and the
 * check throws when anything differs. Transaction changes are announced to static subscribers. The
 * xdoc_outbox and xdoc_inbox ledgers hold statements sent to and received from partners: rows are
 * upserted by document key, queried by time, status or sender, and linked to purchase transactions
 * through an applied-payload snapshot. Lookups for scan items and the lazily created year-end
 * tables sit alongside them.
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
    /// Returns at once for any modify code other than 3. Otherwise it throws
    /// InvalidOperationException on the first mismatch instead of returning a result, so the
    /// caller's save stops unless every check passes.
    /// </summary>
    private static void CheckTaxReturnReservation(SqliteConnection db, SqliteTransaction tx, TaxInvoiceRecord request, long sourceInvoiceId)
    {
        if (request.ModifyCode != 3)
        {
            return;
        }
        // Reads through the same connection and transaction, so the check sees the state the
        // caller is about to commit.
        var original = ReadTaxInvoiceForIssue(db, tx, sourceInvoiceId);
        // The source must exist and carry the issued status. It must be an unmodified original
        // (code 0) and have a management key and a non-blank approval number equal to the
        // request's after trimming. Direction, own company, tax type and business number must also
        // match; business numbers are compared by digits only, so "123-45-67890" equals
        // "1234567890".
        if (original is null || original.Status != "발행" || original.ModifyCode != 0 ||
            original.MgtKey.Length == 0 || original.ApprovalNo.Trim().Length == 0 ||
            original.ApprovalNo.Trim() != request.OrgApprovalNo.Trim() ||
            original.Direction != request.Direction || original.OwnCorp != request.OwnCorp ||
            original.TaxType != request.TaxType ||
            TaxInvoiceRules.Digits(original.BusinessNumber) !=
            TaxInvoiceRules.Digits(request.BusinessNumber))
        {
            throw new InvalidOperationException("당초 문서 또는 받는 사업자가 바뀌었습니다. 당초 문서를 다시 열어 주세요.");
        }
        var oldItems = TaxInvoiceItems.Parse(original.ItemsJson);
        var newItems = TaxInvoiceItems.Parse(request.ItemsJson);
        // Holds one slot per original line with the quantity returned against it; zero means no
        // new item has claimed that line yet.
        var returned = new decimal[oldItems.Count];
        for (var h = 0; h < newItems.Count; h++)
        {
            var item = newItems[h];
            var line = TaxInvoiceModifyRules.FindOriginalLine(oldItems, item);
            // Each new item must map to an original line, have a negative quantity, and claim a
            // line no earlier item claimed. A second item for the same line is caught here because
            // the first one always stored a positive value.
            if (line < 0 || item.Qty >= 0 || returned[line] != 0)
            {
                throw new InvalidOperationException("반품의 당초 품목과 수량을 확인해 주세요.");
            }
            // Stored as a positive amount, e.g. an item with Qty -3 records 3 for its line.
            returned[line] = -item.Qty;
            // Puts the 1-based original line number on the item, so the item sequence compared
            // with the rebuilt items below includes that link.
            newItems[h] = item with { OriginalLine = line + 1 };
        }
        var balance = ReadTaxReturnBalance(db, tx, original, request.Id);
        // Rebuilds the return on this side from the original, the returned quantities, today's
        // date and the balance. Only the first reported error is thrown.
        var (rebuilt, errors) = TaxInvoiceModifyRules.Build(original, 3, request.IssueDate, DateTime.Today, returned, 0, balance);
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(errors[0]);
        }
        // Supply, tax and every item, in order and by record equality, must equal what the request
        // carries. A client that computed from an outdated original fails here.
        if (rebuilt is null || rebuilt.Supply != request.SupplyAmount || rebuilt.Tax != request.TaxAmount
            || !rebuilt.Items.SequenceEqual(newItems))
        {
            throw new InvalidOperationException("반품의 공급가액이나 세액이 바뀌었습니다. 당초 문서를 다시 열어 주세요.");
        }
    }

    /// <summary>
    /// Static, so subscribers hear about changes from every AppDb instance; the first argument
    /// tells them which one raised it.
    /// </summary>
    internal static event Action<AppDb, TransactionChange>? TransactionChanged;

    /// <summary>
    /// Nothing is raised while suppression is on or for ids of zero or below.
    /// </summary>
    private void RaiseTransactionChanged(long id, TransactionChangeKind kind, long previousId = 0)
    {
        if (_suppressTransactionChanged || id <= 0) return;
        // Copying the delegate to a local keeps the null check and the calls below working on the
        // same subscriber list.
        var handlers = TransactionChanged;
        if (handlers is null) return;

        var change = new TransactionChange(id, kind, previousId);
        // Each subscriber is called separately and its exceptions are swallowed, so one failing
        // handler neither skips the rest nor fails the operation that raised the change.
        foreach (var handler in handlers.GetInvocationList().Cast<Action<AppDb, TransactionChange>>())
        {
            try { handler(this, change); } catch { }
        }
    }

    // 거래처와 주고받는 명세서 장부.
    // xdoc_outbox: 보낸 명세서(문서 키마다 한 행). xdoc_inbox: 받은 명세서(보낸 사람과 문서 키로 중복 제거).
    private static void InitializeTradeDocs(SqliteConnection db)
    {
        // The unique doc_key backs the upsert in SaveXdocOutbox, and the (status, next_try) index
        // serves the due-row query. Times are text in XdocTime's format, with an empty string
        // meaning unset.
        Execute(db, """
            create table if not exists xdoc_outbox (
                id integer primary key autoincrement,
                doc_key text not null unique,
                tx_id integer not null default 0,
                partner_id integer not null default 0,
                to_biz text not null default '',
                rev integer not null default 1,
                kind text not null default 'statement',
                payload text not null default '',
                content_hash text not null default '',
                status text not null default 'waiting',
                attempts integer not null default 0,
                next_try text not null default '',
                first_at text not null default '',
                last_error text not null default '',
                updated_at text not null default ''
            );
            create index if not exists ix_xdoc_outbox_tx on xdoc_outbox(tx_id);
            create index if not exists ix_xdoc_outbox_status on xdoc_outbox(status, next_try);

            create table if not exists xdoc_inbox (
                id integer primary key autoincrement,
                sender_hash text not null,
                doc_key text not null,
                rev integer not null default 1,
                kind text not null default 'statement',
                sender_name text not null default '',
                sender_biz text not null default '',
                scan_id integer not null default 0,
                payload text not null default '',
                notice text not null default '',
                received_at text not null default '',
                unique(sender_hash, doc_key)
            );
            """);
        // These columns are absent from the create statement and are added through EnsureColumn,
        // so inbox tables created without them gain them too.
        EnsureColumn(db, "xdoc_inbox", "tx_id", "integer not null default 0");
        EnsureColumn(db, "xdoc_inbox", "saved_payload", "text not null default ''");
    }

    /// <summary>
    /// DateTime.MinValue becomes an empty string. The fixed, zero-padded format sorts as text in
    /// time order, which the next_try and updated_at comparisons in the queries rely on.
    /// </summary>
    private static string XdocTime(DateTime t) =>
        t == DateTime.MinValue ? "" : t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns empty or malformed text into DateTime.MinValue, so an unset time survives a round trip
    /// through XdocTime.
    /// </summary>
    private static DateTime XdocParse(string s) =>
        DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTime.MinValue;

    // 원장 식별키: 설정에 없거나 형식이 틀리면 새로 만들어 저장한다.
    public string XdocLedgerUid()
    {
        var u = GetSetting("xdoc.ledger_uid", "").Trim();
        // Only exactly 32 hex digits, the Guid "N" shape, are accepted. The value is returned
        // lowercased, but an uppercase stored value is not rewritten.
        if (u.Length == 32 && u.All(Uri.IsHexDigit)) return u.ToLowerInvariant();
        // A missing or malformed value is replaced by a fresh Guid, which is saved so later calls
        // return the same key.
        u = Guid.NewGuid().ToString("N");
        SaveSetting("xdoc.ledger_uid", u);
        return u;
    }

    public string? GetTransactionCreatedAt(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select created_at from transactions where id=@id";
        AddParam(cmd, "@id", id);
        // Returns null when no row matches or the column is not text.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Column positions must match the select lists of the outbox queries; the four time columns go
    /// through XdocParse.
    /// </summary>
    private static List<XdocOutboxRow> ReadOutbox(SqliteCommand cmd)
    {
        var list = new List<XdocOutboxRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new XdocOutboxRow(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetInt64(3), r.GetString(4), r.GetInt32(5),
                r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetInt32(10), XdocParse(r.GetString(11)),
                XdocParse(r.GetString(12)), r.GetString(13), XdocParse(r.GetString(14))));
        return list;
    }

    public XdocOutboxRow? GetXdocOutboxByTx(long txId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Several rows can share a tx_id; only the one with the highest id is returned.
        cmd.CommandText = "select id, doc_key, tx_id, partner_id, to_biz, rev, kind, payload, content_hash, status, attempts, next_try, first_at, last_error, updated_at from xdoc_outbox where tx_id=@tx order by id desc limit 1";
        AddParam(cmd, "@tx", txId);
        return ReadOutbox(cmd).FirstOrDefault();
    }

    public XdocOutboxRow? GetXdocOutbox(string docKey)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // doc_key is unique, so at most one row comes back.
        cmd.CommandText = "select id, doc_key, tx_id, partner_id, to_biz, rev, kind, payload, content_hash, status, attempts, next_try, first_at, last_error, updated_at from xdoc_outbox where doc_key=@key";
        AddParam(cmd, "@key", docKey);
        return ReadOutbox(cmd).FirstOrDefault();
    }

    public List<XdocOutboxRow> GetXdocOutboxDue(DateTime now, int max = 20)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Returns waiting rows whose next_try has passed, oldest id first, at most max of them. An
        // empty next_try sorts before any formatted time, so such rows count as due at once.
        cmd.CommandText = "select id, doc_key, tx_id, partner_id, to_biz, rev, kind, payload, content_hash, status, attempts, next_try, first_at, last_error, updated_at " +
                          "from xdoc_outbox where status='waiting' and next_try <= @now order by id limit @max";
        AddParam(cmd, "@now", XdocTime(now));
        AddParam(cmd, "@max", max);
        return ReadOutbox(cmd);
    }

    // 지난 N일간 보낸 명세서. status가 비면 전부, 값이 있으면 그 상태만.
    public List<XdocOutboxRow> GetXdocOutboxRecent(int days, string? status = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // A null or empty status makes the first test true and returns every status. Results are
        // newest first, capped at 500.
        cmd.CommandText =
            "select id, doc_key, tx_id, partner_id, to_biz, rev, kind, payload, content_hash, status, attempts, " +
            "next_try, first_at, last_error, updated_at from xdoc_outbox " +
            "where updated_at >= @since and (@status = '' or status = @status) order by id desc limit 500";
        // With days = 7 the cutoff is seven days before now. Rows with an empty updated_at sort
        // below any cutoff and are left out.
        AddParam(cmd, "@since", XdocTime(DateTime.Now.AddDays(-days)));
        AddParam(cmd, "@status", status ?? "");
        return ReadOutbox(cmd);
    }

    public bool XdocRecentlyUndeliverable(long partnerId, string toBiz, int days)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // to_biz is matched exactly as stored, with no digit normalization, unlike the inbox
        // sender lookup.
        cmd.CommandText =
            "select count(*) from xdoc_outbox\n" +
            "where partner_id=@pid and to_biz=@biz and status='undeliverable' and updated_at >= @since";
        AddParam(cmd, "@pid", partnerId);
        AddParam(cmd, "@biz", toBiz);
        AddParam(cmd, "@since", XdocTime(DateTime.Now.AddDays(-days)));
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    public long SaveXdocOutbox(XdocOutboxRow row)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // On a doc_key conflict every column is overwritten with this row's values. The trailing
        // select then returns the id in both the insert and the update case.
        cmd.CommandText =
            "insert into xdoc_outbox(doc_key, tx_id, partner_id, to_biz, rev, kind, payload, content_hash, status, attempts, next_try, first_at, last_error, updated_at)\n" +
            "values(@key, @tx, @pid, @biz, @rev, @kind, @payload, @hash, @status, @attempts, @next, @first, @err, @updated)\n" +
            "on conflict(doc_key) do update set tx_id=excluded.tx_id, partner_id=excluded.partner_id, to_biz=excluded.to_biz, rev=excluded.rev,\n" +
            "    kind=excluded.kind, payload=excluded.payload, content_hash=excluded.content_hash, status=excluded.status, attempts=excluded.attempts,\n" +
            "    next_try=excluded.next_try, first_at=excluded.first_at, last_error=excluded.last_error, updated_at=excluded.updated_at;\n" +
            "select id from xdoc_outbox where doc_key=@key;";
        AddParam(cmd, "@key", row.DocKey);
        AddParam(cmd, "@tx", row.TxId);
        AddParam(cmd, "@pid", row.PartnerId);
        AddParam(cmd, "@biz", row.ToBiz);
        AddParam(cmd, "@rev", row.Rev);
        AddParam(cmd, "@kind", row.Kind);
        AddParam(cmd, "@payload", row.Payload);
        AddParam(cmd, "@hash", row.ContentHash);
        AddParam(cmd, "@status", row.Status);
        AddParam(cmd, "@attempts", row.Attempts);
        AddParam(cmd, "@next", XdocTime(row.NextTry));
        AddParam(cmd, "@first", XdocTime(row.FirstAt));
        AddParam(cmd, "@err", row.LastError);
        // An unset UpdatedAt is stamped with the current time, so every saved row falls inside the
        // time-window queries.
        AddParam(cmd, "@updated", XdocTime(row.UpdatedAt == DateTime.MinValue ? DateTime.Now : row.UpdatedAt));
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the first row is read. Column positions must match the inbox select lists; received_at
    /// goes through XdocParse.
    /// </summary>
    private static XdocInboxRow? ReadInbox(SqliteCommand cmd)
    {
        using var r = cmd.ExecuteReader();
        return r.Read()
            ? new XdocInboxRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4), r.GetString(5), r.GetString(6),
                r.GetInt64(7), r.GetString(8), r.GetString(9), XdocParse(r.GetString(10)), r.GetInt64(11), r.GetString(12))
            : null;
    }

    public XdocInboxRow? GetXdocInbox(string senderHash, string docKey)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // sender_hash and doc_key together are unique, so at most one row matches.
        cmd.CommandText = "select id, sender_hash, doc_key, rev, kind, sender_name, sender_biz, scan_id, payload, notice, received_at, tx_id, saved_payload from xdoc_inbox where sender_hash=@s and doc_key=@k";
        AddParam(cmd, "@s", senderHash);
        AddParam(cmd, "@k", docKey);
        return ReadInbox(cmd);
    }

    public XdocInboxRow? GetXdocInboxById(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, sender_hash, doc_key, rev, kind, sender_name, sender_biz, scan_id, payload, notice, received_at, tx_id, saved_payload from xdoc_inbox where id=@id";
        AddParam(cmd, "@id", id);
        return ReadInbox(cmd);
    }

    // 이 상대가 보낸 명세서. 보낸 사람 키나 사업자번호로 찾고, 사업자번호가 없으면 상호로 찾는다.
    public List<XdocInboxRow> GetXdocInboxBySender(string senderHash, string senderBiz, string senderName)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The three tests are OR-ed, and the name test applies only when no business number is
        // given. An empty hash or business number switches its own test off, so all-empty input
        // returns nothing.
        cmd.CommandText =
            "select id, sender_hash, doc_key, rev, kind, sender_name, sender_biz, scan_id, payload, notice, received_at, tx_id, saved_payload from xdoc_inbox\n" +
            "where (@h <> '' and sender_hash = @h)\n" +
            "   or (@b <> '' and sender_biz = @b)\n" +
            "   or (@b = '' and @n <> '' and sender_name = @n)\n" +
            "order by id";
        AddParam(cmd, "@h", senderHash ?? "");
        // The given business number is reduced to digits, but stored sender_biz is compared as
        // stored, so a stored value with dashes does not match.
        AddParam(cmd, "@b", ScanChecks.Digits(senderBiz));
        AddParam(cmd, "@n", (senderName ?? "").Trim());
        var list = new List<XdocInboxRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new XdocInboxRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4), r.GetString(5), r.GetString(6),
                r.GetInt64(7), r.GetString(8), r.GetString(9), XdocParse(r.GetString(10)), r.GetInt64(11), r.GetString(12)));
        return list;
    }

    public XdocInboxRow? GetXdocInboxByScanId(long scanId)
    {
        // Scan ids of zero or below return null without querying.
        if (scanId <= 0) return null;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, sender_hash, doc_key, rev, kind, sender_name, sender_biz, scan_id, payload, notice, received_at, tx_id, saved_payload from xdoc_inbox where scan_id=@scan order by id desc limit 1";
        AddParam(cmd, "@scan", scanId);
        return ReadInbox(cmd);
    }

    // 받은 스캔에 매입 거래를 연결하고 지금 내용을 적용된 스냅샷으로 남긴다.
    public void LinkXdocInboxTx(long scanId, long txId)
    {
        if (scanId <= 0 || txId <= 0) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Updates every inbox row with this scan id. Copying payload into saved_payload records
        // the content that was applied; a later revision saved with an empty snapshot leaves the
        // old snapshot in place.
        cmd.CommandText = "update xdoc_inbox set tx_id=@tx, saved_payload=payload where scan_id=@scan";
        AddParam(cmd, "@tx", txId);
        AddParam(cmd, "@scan", scanId);
        cmd.ExecuteNonQuery();
    }

    // 수정한 명세서를 매입에 적용했음을 기록하고 스냅샷을 갱신한다.
    public void MarkXdocRevisionApplied(long inboxId, long txId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Unlike the scan link above, this updates one row by its id and also replaces the notice.
        cmd.CommandText = "update xdoc_inbox set tx_id=@tx, saved_payload=payload, notice='수정한 명세서대로 매입을 고침' where id=@id";
        AddParam(cmd, "@tx", txId);
        AddParam(cmd, "@id", inboxId);
        cmd.ExecuteNonQuery();
    }

    // 이 상대에게 보낸 명세서의 마지막 상태.
    public string XdocLastStatusToBiz(string toBiz)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The latest row is chosen by updated_at text, then by id; an empty string is returned
        // when none exists.
        cmd.CommandText = "select status from xdoc_outbox where to_biz=@biz order by updated_at desc, id desc limit 1";
        AddParam(cmd, "@biz", toBiz);
        return cmd.ExecuteScalar() as string ?? "";
    }

    public long SaveXdocInbox(XdocInboxRow row)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // On a conflict the received fields are refreshed. tx_id and saved_payload change only
        // when the incoming row has a positive id or a non-empty snapshot, so a resent document
        // keeps its purchase link and applied snapshot.
        cmd.CommandText =
            "insert into xdoc_inbox(sender_hash, doc_key, rev, kind, sender_name, sender_biz, scan_id, payload, notice, received_at, tx_id, saved_payload)\n" +
            "values(@s, @k, @rev, @kind, @name, @biz, @scan, @payload, @notice, @at, @tx, @saved)\n" +
            "on conflict(sender_hash, doc_key) do update set rev=excluded.rev, kind=excluded.kind, sender_name=excluded.sender_name,\n" +
            "    sender_biz=excluded.sender_biz, scan_id=excluded.scan_id, payload=excluded.payload, notice=excluded.notice, received_at=excluded.received_at,\n" +
            "    tx_id=case when excluded.tx_id > 0 then excluded.tx_id else xdoc_inbox.tx_id end,\n" +
            "    saved_payload=case when excluded.saved_payload <> '' then excluded.saved_payload else xdoc_inbox.saved_payload end;\n" +
            "select id from xdoc_inbox where sender_hash=@s and doc_key=@k;";
        AddParam(cmd, "@tx", row.TxId);
        // A null snapshot is stored as empty text, which the conflict rule treats as keep the
        // existing one.
        AddParam(cmd, "@saved", row.SavedPayload ?? "");
        AddParam(cmd, "@s", row.SenderHash);
        AddParam(cmd, "@k", row.DocKey);
        AddParam(cmd, "@rev", row.Rev);
        AddParam(cmd, "@kind", row.Kind);
        AddParam(cmd, "@name", row.SenderName);
        AddParam(cmd, "@biz", row.SenderBiz);
        AddParam(cmd, "@scan", row.ScanId);
        AddParam(cmd, "@payload", row.Payload);
        AddParam(cmd, "@notice", row.Notice);
        // An unset ReceivedAt is stamped with the current time.
        AddParam(cmd, "@at", XdocTime(row.ReceivedAt == DateTime.MinValue ? DateTime.Now : row.ReceivedAt));
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public AutoScanItem? GetAutoScanItemByHash(string hash)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id from auto_scan_items where image_hash=@h order by id limit 1";
        AddParam(cmd, "@h", hash);
        // Takes the lowest matching id and loads the full item through GetAutoScanItem on a second
        // connection. Returns null when no hash matches.
        return cmd.ExecuteScalar() is long id ? GetAutoScanItem(id) : null;
    }

    public AutoScanItem? GetAutoScanItem(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, mode, scan_date, partner_name, image_path, status, total_amount, result_json, memo, purpose, image_hash " +
                          "from auto_scan_items where id=@id";
        AddParam(cmd, "@id", id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // scan_date is parsed with the invariant culture, and DateTime.Parse throws on text it
        // cannot read. total_amount goes through Dec.
        return new AutoScanItem(r.GetInt64(0), r.GetString(1), DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture),
            r.GetString(3), r.GetString(4), r.GetString(5), Dec(r.GetValue(6)), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10));
    }

    // 연말정산용 표(월별 공제액, 증빙 금액, 직원별 확인표)를 한 번만 만든다.
    private void EnsureYearEndSchema(SqliteConnection db)
    {
        // The flag is per AppDb instance and is set only after ExecuteSchema returns, so a failed
        // creation is retried on the next call.
        if (_yearEndSchemaReady) return;
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            create table if not exists payroll_deductions (
                employee_id integer not null,
                year_month text not null,
                pension real not null default 0,
                health real not null default 0,
                ltc real not null default 0,
                employment real not null default 0,
                income_tax real,
                local_tax real,
                saved_at text not null default current_timestamp,
                primary key(employee_id, year_month)
            );
            create table if not exists yearend_receipts (
                tax_year integer not null,
                employee_id integer not null,
                field text not null,
                amount real not null,
                primary key(tax_year, employee_id, field)
            );
            create table if not exists yearend_checklist (
                tax_year integer not null,
                employee_id integer not null,
                s1 text not null default '',
                s2 text not null default '',
                s3 text not null default '',
                s4 text not null default '',
                s5 text not null default '',
                memo text not null default '',
                primary key(tax_year, employee_id)
            );
            """;
        ExecuteSchema(db, cmd.CommandText);
        _yearEndSchemaReady = true;
    }

    // 직원의 월별 공제액을 저장한다. 공제액이 없으면 그 달의 행을 지운다.
    public void SavePayrollDeduction(long employeeId, string yearMonth, PayrollCalc.Deductions? d)
    {
        using var db = Open();
        EnsureYearEndSchema(db);
        using var cmd = db.CreateCommand();
        // A null deduction set deletes the employee's row for that month. The employee and month
        // parameters are bound after either branch.
        if (d is null)
        {
            cmd.CommandText = "delete from payroll_deductions where employee_id=@emp and year_month=@ym";
        }
        else
        {
            cmd.CommandText = "insert into payroll_deductions(employee_id, year_month, pension, health, ltc, employment, income_tax, local_tax, saved_at) " +
                              "values(@emp, @ym, @p, @h, @l, @e, @it, @lt, current_timestamp) " +
                              "on conflict(employee_id, year_month) do update set " +
                              "pension=@p, health=@h, ltc=@l, employment=@e, income_tax=@it, local_tax=@lt, saved_at=current_timestamp";
            AddParam(cmd, "@p", d.Pension);
            AddParam(cmd, "@h", d.Health);
            AddParam(cmd, "@l", d.Ltc);
            AddParam(cmd, "@e", d.Employment);
            // Income tax and local tax may be null. They are stored as SQL NULL, which the
            // nullable columns keep apart from zero.
            AddParam(cmd, "@it", (object?)d.IncomeTax ?? DBNull.Value);
            AddParam(cmd, "@lt", (object?)d.LocalTax ?? DBNull.Value);
        }
        AddParam(cmd, "@emp", employeeId);
        AddParam(cmd, "@ym", yearMonth);
        cmd.ExecuteNonQuery();
    }

    public Dictionary<long, YearEndCheck> GetYearEndChecks(int taxYear)
    {
        using var db = Open();
        EnsureYearEndSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select employee_id, s1, s2, s3, s4, s5, memo from yearend_checklist where tax_year=@y";
        AddParam(cmd, "@y", taxYear);
        using var r = cmd.ExecuteReader();
        var map = new Dictionary<long, YearEndCheck>();
        while (r.Read())
            map[r.GetInt64(0)] = new YearEndCheck(r.GetInt64(0),
                new[] { r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5) }, r.GetString(6));
        return map;
    }
}
