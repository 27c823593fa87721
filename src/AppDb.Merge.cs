/*
 * Merges duplicate ledger transactions, reads sale and purchase lines from an older ledger file,
 * and fills and reads per-line VAT values in a SQLite ledger. MergeTransactions loads an
 * old-to-keep id map into a temp table, checks that each pair matches on partner, kind and date,
 * repoints every referencing column found by TransactionReferenceColumns, and then deletes the old
 * rows. BackfillLineVatOnce fills the columns that EnsureLineVatColumns adds, guarded by an
 * app_settings flag. The ReadLineVat* helpers read those stored values back for one transaction,
 * by product id, by name, or as an exact line-for-line match against a draft.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Runs entirely inside the caller's transaction and returns how many transactions rows were
    /// deleted. It also records in relinked how many rows were repointed, keyed by table name and
    /// column name.
    /// </summary>
    private static int MergeTransactions(SqliteConnection db, SqliteTransaction tx,
                                         IReadOnlyList<LegacyFixMerge> merges, Dictionary<string, int> relinked)
    {
        int Exec(string sql)
        {
            using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql;
            return c.ExecuteNonQuery();
        }
        long Scalar(string sql)
        {
            using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql;
            return Convert.ToInt64(c.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
        }
        // The temp map has old as its primary key, so an id listed under two different merges
        // makes the second insert fail.
        Exec("drop table if exists temp._lf_map; create temp table _lf_map(old integer primary key, keep integer not null)");
        try
        {
            using (var c = db.CreateCommand())
            {
                c.Transaction = tx;
                c.CommandText = "insert into _lf_map(old, keep) values(@old, @keep)";
                var pOld = c.Parameters.Add("@old", SqliteType.Integer);
                var pKeep = c.Parameters.Add("@keep", SqliteType.Integer);
                foreach (var merge in merges)
                {
                    // The keep id is never mapped to itself, and repeats are dropped: keep 5 with
                    // MergeIds [5,7,7,9] gives rows (7→5) and (9→5).
                    foreach (var old in merge.MergeIds.Where(x => x != merge.KeepId).Distinct())
                    {
                        pOld.Value = old; pKeep.Value = merge.KeepId;
                        c.ExecuteNonQuery();
                    }
                }
            }
            // 두 전표의 날짜·거래처가 다르면 되돌리기 불가능 — DELETE 전에 막는다.
            var mapped = Scalar("select count(*) from _lf_map");
            // Counts the pairs whose old and keep rows both exist and share partner, kind and
            // date, and whose keep is not itself being deleted. The inner joins leave out any id
            // that has no transactions row, so one missing or mismatched row makes this count
            // lower than mapped.
            var compatible = Scalar(
                @"select count(*) from _lf_map m
join transactions o on o.id = m.old
join transactions k on k.id = m.keep
where o.partner_id = k.partner_id and o.kind = k.kind and o.tx_date = k.tx_date
  and m.keep not in (select old from _lf_map)");
            if (compatible != mapped)
                throw new InvalidOperationException(
                    $"합칠 전표 {mapped - compatible:N0}장이 없거나 거래처·날짜가 달라 합칠 수 없습니다.");
            // transaction_id를 참조하는 모든 테이블을 발견한 순서대로 바꾼다.
            foreach (var (table, col) in TransactionReferenceColumns(db, tx))
            {
                // Doubles any embedded double quotes so names found in the schema can be used as
                // quoted SQL identifiers.
                var qt = table.Replace("\"", "\"\""); var qc = col.Replace("\"", "\"\"");
                // The correlated subquery looks up each row's keep id, and the where clause limits
                // the update to rows that point at an old id.
                var n = Exec($"update \"{qt}\" set \"{qc}\" = (select keep from _lf_map m where m.old = \"{qt}\".\"{qc}\") "
                             + $"where \"{qc}\" in (select old from _lf_map)");
                // The count is stored only when something changed; a repeated table.column key
                // overwrites the earlier count.
                if (n > 0) relinked[table + "." + col] = n;
            }
            // Only import refs whose source ends in ':sale' or ':purchase' are repointed here;
            // refs with other sources are left unchanged.
            var tiImports = Exec(
                @"update import_source_refs set transaction_id = (select keep from _lf_map m where m.old = import_source_refs.transaction_id)
where transaction_id in (select old from _lf_map) and (source like '%:sale' or source like '%:purchase')");
            if (tiImports > 0) relinked["import_source_refs.transaction_id"] = tiImports;
            // tax_invoice_links(transaction_id PK) — 이미 연결된 계산서가 keep에 있으면 중복을 버린다.
            var links = Exec(
                @"insert or ignore into tax_invoice_links(invoice_id, transaction_id)
select l.invoice_id, m.keep from tax_invoice_links l join _lf_map m on m.old = l.transaction_id");
            Exec("delete from tax_invoice_links where transaction_id in (select old from _lf_map)");
            if (links > 0) relinked["tax_invoice_links.transaction_id"] = links;
            using (var c = db.CreateCommand())
            {
                c.Transaction = tx;
                // 'memo <> @memo' skips writes that would not change the memo. A null Memo is
                // stored as the empty string.
                c.CommandText = "update transactions set memo=@memo where id=@id and memo <> @memo";
                var pm = c.Parameters.Add("@memo", SqliteType.Text);
                var pid = c.Parameters.Add("@id", SqliteType.Integer);
                foreach (var merge in merges)
                {
                    pm.Value = merge.Memo ?? ""; pid.Value = merge.KeepId;
                    c.ExecuteNonQuery();
                }
            }
            // DELETE가 다른 표에 걸리기 전에 줄이 남았는지 확인한다 — 줄이 남으면 중단한다.
            var leftover = Scalar("select count(*) from transaction_items where transaction_id in (select old from _lf_map)");
            if (leftover != 0)
                throw new InvalidOperationException($"옮기지 못한 줄 {leftover:N0}개가 남았습니다.");
            // Runs last, after every reference has been moved, so no remaining row points at a
            // deleted transaction.
            return Exec("delete from transactions where id in (select old from _lf_map)");
        }
        finally { Exec("drop table if exists temp._lf_map"); }
    }
    // transaction_id를 참조하는 열 — 실행 시점의 스키마에서 찾는다.
    private static List<(string Table, string Column)> TransactionReferenceColumns(
        SqliteConnection db, SqliteTransaction tx)
    {
        // Table names come from sqlite_master in the order it returns them, which sets the order
        // of the updates in MergeTransactions.
        var tables = new List<string>();
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "select name from sqlite_master where type='table' and name not like 'sqlite_%'";
            using var r = c.ExecuteReader();
            while (r.Read()) tables.Add(r.GetString(0));
        }
        // transactions 표는 MergeTransactions에서 직접 DELETE하므로 여기서는 건드리지 않는다.
        // import_source_refs·tax_invoice_links는 MergeTransactions에서 따로 고친다.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "import_source_refs", "tax_invoice_links", "transactions" };
        // A table may add two entries if it has both a transaction_id column and a source_tx_id
        // column. Both names are matched without regard to case.
        var found = new List<(string Table, string Column)>();
        foreach (var table in tables.Where(t => !skip.Contains(t)))
        {
            using var c = db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "pragma table_info(\"" + table.Replace("\"", "\"\"") + "\")";
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var col = r.GetString(1);
                if ((col.Equals("transaction_id", StringComparison.OrdinalIgnoreCase)
                     || col.Equals("source_tx_id", StringComparison.OrdinalIgnoreCase)))
                    found.Add((table, col));
            }
        }
        return found;
    }
    // 이미 들어와 있는 시세 원본 키의 전체 집합.
    public HashSet<string> GetPriceHistoryKeys(string source)
    {
        // Builds an ordinal, case-sensitive set of every source_key stored for the source. The
        // source is trimmed first, and null is read as the empty string.
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select source_key from price_history where source=@source";
        AddParam(cmd, "@source", (source ?? "").Trim());
        var set = new HashSet<string>(StringComparer.Ordinal);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) set.Add(rd.GetString(0));
        return set;
    }
    /// <summary>
    /// Returns the manual sale and purchase lines dated on or before the cutoff day, together with
    /// counts of the lines skipped as imported, out of range, or empty.
    /// </summary>
    internal static BeforeLedgerRead ReadBeforeLedgerManualLines(string path, DateTime cutoff)
    {
        // 현재 장부가 열려 있을 수 있으므로 임시 사본으로만 읽는다 — 원본은 건드리지 않는다.
        if (!File.Exists(path)) throw new FileNotFoundException("예전 장부 파일을 찾을 수 없습니다.", path);
        // A GUID-named folder keeps concurrent reads from sharing copy files. The finally block
        // deletes the folder, and any error from that delete is ignored.
        var copyDir = Path.Combine(Path.GetTempPath(), "bjb_beforeledger_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(copyDir);
        var copy = Path.Combine(copyDir, "before.db");
        try
        {
            File.Copy(path, copy);
            // WAL 모드 장부는 본 파일만으로는 최근 입력이 비어 보일 수 있다.
            foreach (var suffix in new[] { "-wal", "-shm" })
                if (File.Exists(path + suffix)) File.Copy(path + suffix, copy + suffix);
            // The copy is opened read-only, and pooling is off so the connection really closes
            // when the using scope ends. That happens before the finally block tries to delete the
            // copied files.
            var csb = new SqliteConnectionStringBuilder { DataSource = copy, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            using var db = new SqliteConnection(csb.ToString());
            db.Open();
            var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var c = db.CreateCommand())
            {
                c.CommandText = "select name from sqlite_master where type='table'";
                using var r = c.ExecuteReader();
                while (r.Read()) tables.Add(r.GetString(0));
            }
            // All four tables must be present; otherwise the file is rejected as not being a
            // ledger.
            if (!new[] { "transactions", "transaction_items", "partners", "products" }.All(tables.Contains))
                throw new InvalidDataException("바로장부 장부 파일이 아닙니다(거래·품목 표가 없습니다).");
            // Without import_source_refs, the join targets an empty subquery, so column 14 is 0
            // for every row and no line counts as imported.
            var sourceRef = tables.Contains("import_source_refs")
                ? @"left join (select distinct transaction_id as tid from import_source_refs
           where source like '%:sale' or source like '%:purchase') r on r.tid = t.id"
                : "left join (select 0 as tid where 0) r on r.tid = t.id";
            var lines = new List<BeforeLedgerLine>();
            var skippedImported = 0; var skippedBoundary = 0; var skippedEmpty = 0;
            using (var c = db.CreateCommand())
            {
                c.CommandText = $@"select t.id, i.id, t.tx_date, t.kind, t.partner_id, coalesce(p.name, ''), coalesce(i.product_id, 0), coalesce(i.product_name, ''),
       coalesce(i.spec, ''), coalesce(i.unit, ''), coalesce(i.origin, ''), i.quantity, i.unit_price, i.amount,
       case when r.tid is null then 0 else 1 end
from transactions t
join transaction_items i on i.transaction_id = t.id
left join partners p on p.id = t.partner_id
{sourceRef}
where t.kind in ('Sale', 'Purchase')
order by t.id, i.id";
                using var rd = c.ExecuteReader();
                while (rd.Read())
                {
                    // Lines of transactions linked to a ':sale' or ':purchase' import ref are
                    // counted and skipped.
                    if (rd.GetInt64(14) == 1) { skippedImported++; continue; } // 원본에서 가져온 전표
                    var date = ParseLedgerDate(rd.GetString(2));
                    // The cutoff's time of day is dropped, and a date that ParseLedgerDate returns
                    // as DateTime.MinValue is counted as a boundary skip.
                    if (date == DateTime.MinValue || date > cutoff.Date) { skippedBoundary++; continue; }
                    var product = rd.GetString(7).Trim();
                    // Column 12 is unit_price, so a line with no name or with a null or zero unit
                    // price is skipped as empty. This value is also what fills UnitPrice below.
                    var amount = rd.IsDBNull(12) ? 0m : rd.GetDecimal(12);
                    if (product.Length == 0 || amount == 0m) { skippedEmpty++; continue; }
                    lines.Add(new BeforeLedgerLine(
                        TransactionId: rd.GetInt64(0), ItemId: rd.GetInt64(1), Date: date, Kind: rd.GetString(3),
                        PartnerId: rd.GetInt64(4), PartnerName: rd.GetString(5).Trim(), ProductId: rd.GetInt64(6),
                        ProductName: product, Spec: rd.GetString(8).Trim(), Unit: rd.GetString(9).Trim(), Origin: rd.GetString(10).Trim(),
                        Quantity: rd.IsDBNull(11) ? 0m : rd.GetDecimal(11), UnitPrice: amount,
                        Amount: rd.IsDBNull(13) ? 0m : rd.GetDecimal(13)));
                }
            }
            return new BeforeLedgerRead(lines, skippedImported, skippedBoundary, skippedEmpty);
        }
        finally { try { Directory.Delete(copyDir, true); } catch (Exception) { } }
    }
    /// <summary>
    /// Each column is nullable; null marks a line that BackfillLineVatOnce has not filled yet.
    /// </summary>
    private static void EnsureLineVatColumns(SqliteConnection db)
    {
        EnsureColumn(db, "transaction_items", "vat_kind", "integer null");
        EnsureColumn(db, "transaction_items", "vat_supply", "real null");
        EnsureColumn(db, "transaction_items", "vat_tax", "real null");
    }
    /// <summary>
    /// Skips all work once the LineVatBackfillKey flag reads "1". The backfill and the flag are
    /// committed together, so a failure disposes the uncommitted transaction and leaves neither
    /// behind.
    /// </summary>
    private static void BackfillLineVatOnce(SqliteConnection db)
    {
        using (var check = db.CreateCommand())
        {
            check.CommandText = "select value from app_settings where key=@key";
            AddParam(check, "@key", LineVatBackfillKey);
            if (Convert.ToString(check.ExecuteScalar(), CultureInfo.InvariantCulture) == "1") return;
        }
        var tx = db.BeginTransaction();
        void Run(string sql)
        {
            using var c = db.CreateCommand(); c.Transaction = tx; c.CommandText = sql; c.ExecuteNonQuery();
        }
        try
        {
            // 부가세 줄 — 이름이 '부가세'이고 품목이 없거나 부대비용 품목인 줄.
            var vatRow = @"trim({0}.product_name) = '부가세' and ({0}.product_id is null or exists(select 1 from products px where px.id = {0}.product_id and px.category = '부대비용'))";
            // vat_kind is 3 for VAT rows. It is 2 for a taxable product whose transaction also
            // holds a nonzero VAT row, 1 for a taxable product without one, and 0 otherwise. Only
            // null values are filled.
            Run($@"update transaction_items set vat_kind = case
    when {string.Format(CultureInfo.InvariantCulture, vatRow, "transaction_items")} then 3
    when coalesce((select p.is_taxable from products p where p.id = transaction_items.product_id), 0) = 1 then
        case when exists(select 1 from transaction_items v where v.transaction_id = transaction_items.transaction_id and v.amount <> 0
                         and {string.Format(CultureInfo.InvariantCulture, vatRow, "v")}) then 2 else 1 end
    else 0 end
where vat_kind is null");
            // For kind 1 the tax is taken out of the amount: 11000 gives round(11000·10/11) =
            // 10000 supply, so the tax is 1000. Kind 3 puts the whole amount in tax, and kinds 0
            // and 2 get zero tax.
            Run("update transaction_items set vat_tax = case vat_kind when 3 then amount when 1 then round(amount) - round(round(amount) * 10.0 / 11.0) else 0 end where vat_tax is null and vat_kind is not null");
            // Runs after the tax step because supply is derived from the tax value just written:
            // for kind 1 with 11000 this gives 10000.
            Run("update transaction_items set vat_supply = amount - vat_tax where vat_supply is null and vat_kind is not null");
            using var mark = db.CreateCommand();
            mark.Transaction = tx;
            mark.CommandText = @"insert into app_settings(key, value, updated_at) values(@key, '1', @now)
on conflict(key) do update set value=excluded.value, updated_at=excluded.updated_at";
            AddParam(mark, "@key", LineVatBackfillKey);
            AddParam(mark, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            mark.ExecuteNonQuery();
            tx.Commit();
        }
        finally { tx.Dispose(); }
    }
    // 품목별 과세 여부 — 부가세 줄을 빼고 줄에 기록된 구분으로 읽는다.
    private static Dictionary<long, bool> ReadLineVatFlags(SqliteConnection db, SqliteTransaction tx, long transactionId)
    {
        var map = new Dictionary<long, bool>();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "select product_id, vat_kind from transaction_items where transaction_id=@id and product_id is not null and vat_kind is not null and vat_kind <> 3";
        AddParam(cmd, "@id", transactionId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) map[rd.GetInt64(0)] = LineVatRules.IsTaxableKind(rd.GetInt32(1));
        return map;
    }
    // 품목이 없는 줄은 이름으로 과세 여부를 읽는다.
    private static Dictionary<string, bool> ReadLineVatFlagsByName(SqliteConnection db, SqliteTransaction tx, long transactionId)
    {
        // Covers lines whose product_id is null or 0, keyed by the trimmed product name; a
        // repeated name keeps the last row's flag.
        var map = new Dictionary<string, bool>(StringComparer.Ordinal);
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "select product_name, vat_kind from transaction_items where transaction_id=@id and coalesce(product_id, 0) = 0 and vat_kind is not null and vat_kind <> 3";
        AddParam(cmd, "@id", transactionId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) map[rd.GetString(0).Trim()] = LineVatRules.IsTaxableKind(rd.GetInt32(1));
        return map;
    }
    // 저장된 줄별 부가세 값 — 현재 줄과 품목·이름·수량·금액이 1:1로 맞을 때만 돌려주고,
    // 맞지 않으면 null을 돌려준다.
    private static List<TrashLineVat>? ReadExactLineVatsIfSameLines(SqliteConnection db, SqliteTransaction tx, TransactionDraft draft)
    {
        // Builds a match key from the product id, trimmed name, and quantity and amount with up to
        // six decimals. For example, 12, " 사과 ", 2.5, 10000 gives "12|사과|2.5|10000".
        static string K(long pid, string name, decimal qty, decimal amount)
            => string.Create(CultureInfo.InvariantCulture, $"{pid}|{name.Trim()}|{qty:0.######}|{amount:0.######}");
        var dbLines = new List<TrashLineVat>();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "select coalesce(product_id, 0), product_name, quantity, amount, vat_kind, vat_supply, vat_tax from transaction_items where transaction_id=@id order by id";
            AddParam(cmd, "@id", draft.Id);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // One stored line with any VAT column still null means the values cannot be
                // reused, so null is returned.
                if (rd.IsDBNull(4) || rd.IsDBNull(5) || rd.IsDBNull(6)) return null;
                dbLines.Add(new(rd.GetInt64(0), rd.GetString(1), rd.GetDecimal(2), rd.GetDecimal(3), rd.GetInt32(4), rd.GetDecimal(5), rd.GetDecimal(6)));
            }
        }
        // Draft lines with blank names are not counted, so they do not have to match a stored
        // line.
        var uiLines = draft.Lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductName)).ToList();
        if (dbLines.Count == 0 || dbLines.Count != uiLines.Count) return null;
        var named = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
        // Groups stored line indexes by key, in id order, so duplicate identical lines are matched
        // one at a time.
        for (var i = 0; i < dbLines.Count; i++) { var k = K(dbLines[i].ProductId, dbLines[i].ProductName, dbLines[i].Quantity, dbLines[i].Amount); if (!named.TryGetValue(k, out var q)) named[k] = q = new Queue<int>(); q.Enqueue(i); }
        // A copy of the stored lines, in stored order; only the ProductId of lines matched by name
        // alone gets replaced.
        var byName = new List<AppDb.TrashLineVat>(dbLines);
        foreach (var line in uiLines)
        {
            // An exact key match uses up one stored line with that key.
            if (named.TryGetValue(K(line.ProductId, line.ProductName, line.Quantity, line.Amount), out var q) && q.Count > 0) { q.Dequeue(); continue; }
            // Otherwise, a draft line that has a product can take a stored line with no product
            // and the same name, quantity and amount; the returned line then carries the draft's
            // product id.
            if (line.ProductId > 0 && named.TryGetValue(K(0, line.ProductName, line.Quantity, line.Amount), out var unknown) && unknown.Count > 0) { var p = unknown.Dequeue(); byName[p] = byName[p] with { ProductId = line.ProductId }; continue; }
            return null;
        }
        // Because the counts are equal and every draft line used up a different stored line, every
        // stored line was matched.
        return byName;
    }
}
