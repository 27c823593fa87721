/*
 * Reads pallet movements from two sources and totals them per partner and pallet company:
 * quantities parsed from purchase and sale item memos, and rows typed into the pallet_moves table.
 * Also guards paper tax-invoice issuance against a pending electronic duplicate in the same month,
 * and records and reads back the paper issue history. Further methods total a partner's
 * transactions and payments per day, and replace a partner's app phone contacts. The last group
 * checks whether a partner can be removed, then moves the partner row and its dependent rows into
 * a trash_transactions JSON payload inside one transaction.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

internal sealed partial class AppDb
{
    internal List<PalletMove> GetPalletMoves(DateTime? from = null, DateTime? to = null)
    {
        var list = new List<PalletMove>();
        // Bounds are compared as yyyy-MM-dd text, so a missing end falls back to a string that
        // sorts below or above any real date, and the range is then unbounded on that side.
        string f = from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "0000-00-00";
        string t = to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "9999-99-99";
        using var db = Open();

        // 메모에서 읽어낸 수입·회수
        using var cmd = db.CreateCommand();
        // Only Purchase and Sale rows whose memo contains either code in any letter case are read.
        // substr keeps the first 10 characters, so a time part on tx_date does not push a row past
        // the end date.
        cmd.CommandText = @"select t.id, t.tx_date, t.partner_id, coalesce(p.name, ''), ti.product_name, ti.memo, t.kind
from transaction_items ti
join transactions t on t.id = ti.transaction_id
left join partners p on p.id = t.partner_id
where t.kind in ('Purchase', 'Sale') and substr(t.tx_date, 1, 10) between @f and @t
  and (upper(ti.memo) like '%AJU%' or upper(ti.memo) like '%KPP%')
order by t.tx_date, t.id, ti.id";
        AddParam(cmd, "@f", f);
        AddParam(cmd, "@t", t);
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                // An unparseable date becomes DateTime.MinValue, so the row is kept but sorts
                // ahead of every dated move.
                DateTime d = DateTime.TryParse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedTx) ? parsedTx.Date : DateTime.MinValue;
                string productName = r.GetString(4);
                string memo = r.GetString(5);
                bool sale = r.GetString(6) == "Sale";
                // One memo can yield several (company, quantity) pairs, or none when the LIKE
                // matched but PalletsInMemo finds nothing to parse.
                foreach (var (company, qty) in PalletsInMemo(memo))
                {
                    // Memo-derived moves get Id 0 and carry the source transaction id in the last
                    // argument. A sale becomes "ship" and a purchase becomes "in".
                    list.Add(new PalletMove(0, d, r.GetInt64(2), r.GetString(3), company, qty, sale ? "ship" : "in", (sale ? "매출" : "매입") + " " + productName,
                        sale ? "매출 메모" : "매입 메모", r.GetInt64(0)));
                }
            }
        }

        // 직접 입력한 수입·회수
        if (TableExists(db, "pallet_moves"))
        {
            // move_date is compared whole, not through substr, against the same text bounds as the
            // memo query.
            using var cmd2 = db.CreateCommand();
            cmd2.CommandText = @"select m.id, m.move_date, m.partner_id, coalesce(p.name, ''), m.company, m.quantity, m.direction, m.memo
from pallet_moves m left join partners p on p.id = m.partner_id
where m.move_date between @f and @t order by m.move_date, m.id";
            AddParam(cmd2, "@f", f);
            AddParam(cmd2, "@t", t);
            using var r2 = cmd2.ExecuteReader();
            while (r2.Read())
            {
                DateTime d = DateTime.TryParse(r2.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedMove) ? parsedMove.Date : DateTime.MinValue;
                // A partner_id of zero or less means the move belongs to the pallet company
                // itself, so only the shown name is replaced.
                long pid = r2.GetInt64(2);
                string company = r2.GetString(4);
                // 회사 파트너는 표시만 '파레트 회사'로 돌립니다. 저장값(company 칸)은 그대로입니다.
                list.Add(new PalletMove(r2.GetInt64(0), d, pid, pid <= 0 ? PalletCompanyPartnerName : r2.GetString(3), company,
                    (decimal)r2.GetDouble(5), r2.GetString(6), r2.GetString(7), "직접 입력", 0));
            }
        }

        // Moves are sorted by date, then memo-derived moves before typed ones, then by Id. All
        // memo rows share Id 0, and LINQ ordering is stable, so same-day memo rows keep the
        // query's transaction order.
        return list.OrderBy(m => m.Date).ThenBy(m => !m.FromMemo ? 1 : 0).ThenBy(m => m.Id).ToList();
    }

    /// <summary>
    /// Totals the whole history, since no date range is passed, per (partner id, company) pair.
    /// Each move adds its quantity to the in, out, ship or collect sum by its Kind; any other Kind
    /// value is counted in none. The name comes from the group's first move. Groups with the
    /// largest Left plus Uncollected come first.
    /// </summary>
    internal List<PalletBalance> GetPalletBalances() =>
        GetPalletMoves()
            .GroupBy(m => (m.PartnerId, m.Company))
            .Select(g => new PalletBalance(g.Key.PartnerId, g.First().PartnerName, g.Key.Company,
                g.Where(m => m.Kind == "in").Sum(m => m.Quantity),
                g.Where(m => m.Kind == "out").Sum(m => m.Quantity),
                g.Where(m => m.Kind == "ship").Sum(m => m.Quantity),
                g.Where(m => m.Kind == "collect").Sum(m => m.Quantity)))
            .OrderByDescending(b => b.Left + b.Uncollected).ThenBy(b => b.PartnerName, StringComparer.CurrentCulture).ThenBy(b => b.Company)
            .ToList();

    // 빈팔레트 수불부 열들이 같은 재고를 겹쳐 떠맡지 않도록, 회사별 재고(OnHand)를 한 곳에서 모읍니다
    internal static Dictionary<string, decimal> PalletOnHand(IEnumerable<PalletBalance> rows) =>
        rows.GroupBy(b => b.Company).ToDictionary(g => g.Key, g => g.Sum(b => b.OnHand));

    // 같은 달 paper-only 재발급을 발급 성공 전에 막음
    private static void EnsureNoPendingPaperDuplicate(
        SqliteConnection db,
        SqliteTransaction tx,
        TaxInvoiceRecord paper,
        IssueModes.PaperAssessment assessment)
    {
        using SqliteCommand selfCmd = db.CreateCommand();
        // With Microsoft.Data.Sqlite, a command on a connection with an open transaction must name
        // that transaction, or executing it throws.
        selfCmd.Transaction = tx;
        selfCmd.CommandText =
            "select value from app_settings where key='company.business_number'";
        // A missing setting comes back as null, which Convert.ToString turns into an empty string
        // before the digits are taken.
        string ownCandidate = TaxInvoiceRules.Digits(Convert.ToString(selfCmd.ExecuteScalar(), CultureInfo.InvariantCulture));
        // The search window runs from the first day of the paper invoice's month up to, but not
        // including, the first day of the next month. An invoice dated the 17th therefore checks
        // the 1st through the month's last day.
        DateTime month = new(paper.IssueDate.Year, paper.IssueDate.Month, 1);
        using SqliteCommand cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Candidates are other invoices still in '작성' status, outgoing sales with modify_code 0
        // and a management key, whose NTS state is one of the two outstanding states bound below.
        cmd.CommandText = @"select id, issue_date, direction, partner_name, business_number, supply_amount, tax_amount, status, memo, approval_no, is_card, is_fixed_asset, items_json, claim_type,
       tax_type, mgt_key, partner_id, modify_code, org_approval_no, nts_state, own_corp, paper_no
from tax_invoices
where id<>@id and status='작성' and direction='매출' and modify_code=0 and mgt_key<>''
  and issue_date>=@from and issue_date<@until and nts_state in (@pending, @not_received)";
        AddParam(cmd, "@id", paper.Id);
        AddParam(cmd, "@from", D(month));
        AddParam(cmd, "@until", D(month.AddMonths(1)));
        // Fills @pending and @not_received, which the query needs before it can run.
        BindTaxInvoiceOutstandingStates(cmd);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            TaxInvoiceRecord electronic = ReadTaxInvoice(reader);
            string electronicIssuer = TaxInvoiceRules.Digits(electronic.OwnCorp);
            // An issuer equal to the company's own number, or not exactly 10 digits, is folded to
            // an empty string. It then compares equal to an assessment whose Issuer is empty.
            if (electronicIssuer == ownCandidate || electronicIssuer.Length != 10) electronicIssuer = "";
            // Only invoices from the same issuer that PaperInvoice judges a pending duplicate of
            // this paper invoice go on to the buyer comparison.
            if (electronicIssuer != assessment.Issuer
                || !PaperInvoice.IsPendingDuplicate(electronic, paper)) continue;
            PaperInvoice.BuyerMatch match = PaperInvoice.MatchBuyer(
                electronic, paper);
            // Throwing here aborts the caller's transaction before the paper invoice is issued.
            if (match == PaperInvoice.BuyerMatch.Same)
                throw new InvalidOperationException(
                    "같은 금액의 전자발급이 확인 중입니다. 전송상태를 먼저 확인해 주세요.");
            // A near-match buyer blocks issuance unless the assessment lists this exact electronic
            // record among the conflicts the user already reviewed.
            if (match == PaperInvoice.BuyerMatch.Review
                && (assessment.ReviewedBuyerConflicts is null
                    || !assessment.ReviewedBuyerConflicts.Contains(electronic)))
                throw new InvalidOperationException(
                    "이름이 비슷한 전자발급 건이 있습니다. 같은 거래인지 다시 확인해 주세요.");
        }
    }

    // 종이 승인서 발급 사실과 판단근거를 남긴다.
    private static void RecordPaperIssue(SqliteConnection db, SqliteTransaction tx,
        long invoiceId, string number, IssueModes.PaperAssessment assessment)
    {
        // A missing history table is an error here, whereas GetPaperIssueHistory treats it as "no
        // history".
        if (!HasTaxBatchTable(db, tx, "tax_invoice_paper_history"))
            throw SubSchemaMissing("종이 발급 이력");
        using SqliteCommand cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // ON CONFLICT keeps the first record per invoice, so a repeated call for the same invoice
        // writes nothing.
        cmd.CommandText = @"insert into tax_invoice_paper_history(invoice_id,issued_at,paper_no,judgment,effective_from,evidence_source)
values(@id,@issued,@number,@judgment,@from,@source)
on conflict(invoice_id) do nothing";
        AddParam(cmd, "@id", invoiceId);
        // Stored in UTC round-trip format, which GetPaperIssueHistory parses back with
        // DateTimeOffset.Parse.
        AddParam(cmd, "@issued", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        AddParam(cmd, "@number", number);
        AddParam(cmd, "@judgment", assessment.Judgment);
        // With no evidence, both columns are stored as empty strings. On read, the empty date
        // fails TryParseExact and comes back as null.
        AddParam(cmd, "@from", assessment.Evidence?.EffectiveFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        AddParam(cmd, "@source", assessment.Evidence?.Source ?? "");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null both when the history table does not exist and when the invoice has no row.
    /// </summary>
    internal PaperIssueHistory? GetPaperIssueHistory(long invoiceId)
    {
        using var db = Open();
        if (!TableExists(db, "tax_invoice_paper_history")) return null;
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            "select issued_at,paper_no,judgment,effective_from,evidence_source from tax_invoice_paper_history where invoice_id=@id";
        AddParam(cmd, "@id", invoiceId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        DateTime? effective = DateTime.TryParseExact(reader.GetString(3), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedEffective)
            ? parsedEffective : null;
        return new PaperIssueHistory(
            DateTimeOffset.Parse(reader.GetString(0), CultureInfo.InvariantCulture),
            reader.GetString(1), reader.GetString(2), effective, reader.GetString(4));
    }

    public List<PartnerDayTotal> GetPartnerDayTotals(long partnerId, TransactionKind kind, DateTime from, DateTime to)
    {
        // 거래일별 건수·금액
        var day = new SortedDictionary<DateTime, (int count, decimal amount, decimal paid)>();
        using var db = Open();
        using (var cmd = db.CreateCommand())
        {
            // The inner query sums item amounts per transaction, so count(*) counts transactions,
            // not items. The left join keeps transactions with no items, with an amount of 0.
            cmd.CommandText = @"select d, count(*), coalesce(sum(amt), 0) from (
    select substr(t.tx_date, 1, 10) as d, coalesce(sum(i.amount), 0) as amt
    from transactions t
    left join transaction_items i on i.transaction_id = t.id
    where t.partner_id = @p and t.kind = @kind and t.tx_date between @from and @to
    group by t.id)
group by d";
            AddParam(cmd, "@p", partnerId);
            AddParam(cmd, "@kind", kind.ToString());
            AddParam(cmd, "@from", D(from));
            // Appending " 99" to the end bound makes it sort after any timestamp that starts with
            // that date, a space and a time, so the whole last day is included.
            AddParam(cmd, "@to", D(to) + " 99");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (DateTime.TryParse(r.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                {
                    var key = dt.Date;
                    // On a date's first appearance, GetValueOrDefault yields (0, 0, 0), so the
                    // sums start from zero.
                    var cur = day.GetValueOrDefault(key);
                    day[key] = (cur.count + r.GetInt32(1), cur.amount + Dec(r.GetValue(2)), cur.paid);
                }
            }
        }
        // 같은 기간의 수금·지급을 거래일별로 더합니다
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = @"select substr(pay_date, 1, 10), coalesce(sum(amount), 0) from payments
where partner_id = @p and kind = @kind and pay_date between @from and @to
group by substr(pay_date, 1, 10)";
            AddParam(cmd, "@p", partnerId);
            // Sales are matched with '수금' payments and every other kind with '지급'. A day with
            // payments but no transactions appears with count 0.
            AddParam(cmd, "@kind", kind == TransactionKind.Sale ? "수금" : "지급");
            AddParam(cmd, "@from", D(from));
            AddParam(cmd, "@to", D(to) + " 99");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (DateTime.TryParse(r.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                {
                    var key = dt.Date;
                    var cur = day.GetValueOrDefault(key);
                    day[key] = (cur.count, cur.amount, cur.paid + Dec(r.GetValue(1)));
                }
            }
        }
        // SortedDictionary keys are dates, so the result comes out in ascending date order.
        return day.Select(kv => new PartnerDayTotal(kv.Key, kv.Value.count, kv.Value.amount, kv.Value.paid)).ToList();
    }

    /// <summary>
    /// _partnerContactsReady makes the create statements run once per AppDb instance, on the first
    /// contacts call, rather than on every open.
    /// </summary>
    private void EnsurePartnerContactsSchema(SqliteConnection db)
    {
        if (_partnerContactsReady) return;
        using var cmd = db.CreateCommand();
        cmd.CommandText = @"create table if not exists partner_app_contacts (
    id integer primary key autoincrement,
    partner_id integer not null,
    label text not null default '',
    phone text not null default '',
    updated_at text not null default ''
);
create index if not exists ix_partner_app_contacts_partner on partner_app_contacts(partner_id);";
        cmd.ExecuteNonQuery();
        _partnerContactsReady = true;
    }

    public List<PartnerAppContact> GetPartnerAppContacts()
    {
        using var db = Open();
        EnsurePartnerContactsSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, partner_id, label, phone from partner_app_contacts order by partner_id, id";
        var list = new List<PartnerAppContact>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new PartnerAppContact(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    /// <summary>
    /// Deletes and inserts share one transaction, so if an insert throws, disposing tx without
    /// Commit rolls back the delete as well.
    /// </summary>
    public void ReplacePartnerAppContacts(long partnerId, IEnumerable<(string Label, string Phone)> rows)
    {
        using var db = Open();
        EnsurePartnerContactsSchema(db);
        using var tx = db.BeginTransaction();
        using (var del = db.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "delete from partner_app_contacts where partner_id=@p";
            AddParam(del, "@p", partnerId);
            del.ExecuteNonQuery();
        }
        // Phones are deduplicated by normalized digits. An empty number is skipped, and for a
        // repeated number only the first row's label is kept.
        var seen = new HashSet<string>();
        // Every row in one call gets the same local timestamp.
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        foreach (var (labelRaw, phoneRaw) in rows)
        {
            string label = (labelRaw ?? "").Trim();
            string digits = PhoneCatalog.PhoneDigits(phoneRaw);
            if (digits.Length == 0 || !seen.Add(digits)) continue;
            using var ins = db.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "insert into partner_app_contacts(partner_id, label, phone, updated_at) values(@p, @l, @n, @t)";
            AddParam(ins, "@p", partnerId);
            AddParam(ins, "@l", label);
            AddParam(ins, "@n", digits);
            AddParam(ins, "@t", now);
            ins.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Recognizes trash rows by the Kind prefix that TrashPartner writes, which is
    /// PartnerTrashPrefix followed by the partner kind.
    /// </summary>
    internal static bool IsPartnerTrash(TrashTransaction trash) =>
        trash.Kind.StartsWith(PartnerTrashPrefix, StringComparison.Ordinal);

    public PartnerDeleteCheck CheckPartnerDeletable(long partnerId)
    {
        // A missing partner throws instead of returning a result.
        var partner = GetPartner(partnerId) ?? throw new InvalidOperationException("거래처를 찾을 수 없습니다.");
        using var db = Open();
        var blockers = new List<string>();
        foreach (var (table, where, label, only) in PartnerBlockers)
        {
            // Entries flagged "only" apply to Store partners only.
            if (only && partner.Kind != PartnerKind.Store) continue;
            long n = CountWhere(db, table, where, partner);
            if (n > 0) blockers.Add($"{label} {n:N0}건");
        }
        var cleanUps = new List<string>();
        foreach (var (table, column, extra, label) in PartnerCleanUps)
        {
            // Clean-up rows are counted to be reported, not to block deletion. CanDelete depends
            // on blockers alone.
            long n = CountWhere(db, table, column + " = @id" + extra, partner);
            if (n > 0) cleanUps.Add($"{label} {n:N0}건");
        }
        return new(blockers.Count == 0, blockers, cleanUps);
    }

    private static long CountWhere(SqliteConnection db, string table, string where, Partner partner)
    {
        if (!TableExists(db, table)) return 0;
        using var c = db.CreateCommand();
        c.CommandText = "select count(*) from " + table + " where " + where;
        AddParam(c, "@id", partner.Id);
        AddParam(c, "@name", partner.Name.Trim());
        return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Looks the name up in sqlite_master, limited to type 'table'.
    /// </summary>
    private static bool TableExists(SqliteConnection db, string table)
    {
        using var c = db.CreateCommand();
        c.CommandText = "select count(*) from sqlite_master where type='table' and name=@t";
        AddParam(c, "@t", table);
        return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// The deletability check runs on its own connection before the transaction opens. The data
    /// version is bumped before the changes and again after the commit.
    /// </summary>
    public long TrashPartner(long partnerId)
    {
        AppMode.EnsureWritable();
        var partner = GetPartner(partnerId) ?? throw new InvalidOperationException("거래처를 찾을 수 없습니다.");
        var check = CheckPartnerDeletable(partnerId);
        if (!check.CanDelete)
            throw new InvalidOperationException("거래 기록이 있어 지울 수 없습니다: " + string.Join(", ", check.Blockers));
        BumpDataVersion();
        using var db = Open();
        using var tx = db.BeginTransaction();

        // 거래처 행과 딸린 것을 휴지통 기록에 통째로 담아 둡니다
        var dependents = new Dictionary<string, List<Dictionary<string, JsonElement>>> { ["partners"] = SnapshotRows(db, tx, "partners", "id = @id", partnerId) };
        // Each existing clean-up table is snapshotted and then deleted, within the same
        // transaction. Tables with no matching rows are left out of the payload.
        foreach (var (table, column, extra, _) in PartnerCleanUps)
        {
            if (!TableExists(db, table)) continue;
            var rows = SnapshotRows(db, tx, table, column + " = @id" + extra, partnerId);
            if (rows.Count == 0) continue;
            dependents[table] = rows;
            using var del = db.CreateCommand();
            del.Transaction = tx;
            del.CommandText = $"delete from {table} where {column} = @id{extra}";
            AddParam(del, "@id", partnerId);
            del.ExecuteNonQuery();
        }

        long trashId;
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = @"insert into trash_transactions(deleted_at, tx_date, kind, partner_name, total, payload)
values(@deleted_at, @tx_date, @kind, @partner_name, 0, @payload);
select last_insert_rowid();";
            AddParam(c, "@deleted_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            AddParam(c, "@tx_date", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // This prefix is what IsPartnerTrash checks.
            AddParam(c, "@kind", PartnerTrashPrefix + partner.Kind.ToString());
            AddParam(c, "@partner_name", partner.Name);
            AddParam(c, "@payload", JsonSerializer.Serialize(new PartnerTrashPayload(partnerId, dependents)));
            trashId = Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        using (var del = db.CreateCommand())
        {
            del.Transaction = tx;
            // The partner row is removed only after its dependents and the trash record are
            // written.
            del.CommandText = "delete from partners where id = @id";
            AddParam(del, "@id", partnerId);
            del.ExecuteNonQuery();
        }

        string kind = partner.Kind == PartnerKind.Store ? "매출처" : "매입처";
        // The log line also lists the clean-up counts computed by the earlier check, when there
        // are any.
        LogActivityIn(db, tx, "거래처", "거래처 완전 삭제",
            $"거래처 완전 삭제(휴지통으로): {partner.Name.Trim()} ({kind})" + (check.CleanUps.Count > 0 ? " · 함께 치움: " + string.Join(", ", check.CleanUps) : ""),
            "partner", partnerId, null, "");
        // Nothing takes effect until this commit. An exception before it rolls back the snapshots,
        // deletes and log together.
        tx.Commit();
        BumpDataVersion();
        return trashId;
    }

}
