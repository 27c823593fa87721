/*
 * Keeps three groups of records in the local SQLite database: stock-count logs that also turn
 * count differences into stock adjustments, document records attached to tax invoices, and a
 * tax-filing checklist. The checklist has items, per-period done marks and per-period file
 * records, and the files themselves sit in a folder next to the database file. The stock-count and
 * checklist tables are created on first use by EnsureStockCounts and EnsureTaxPrep. Write paths
 * call AppMode.EnsureWritable first. Timestamps are stored as invariant "yyyy-MM-dd HH:mm:ss"
 * text, so comparing them as strings matches comparing them in time order.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    // v1.28.0 — 재고 실사 로그 (제품별 최신 행이 현재 실사 기준선)
    private void EnsureStockCounts(SqliteConnection db)
    {
        // The flag is set only after the schema script has run, so each AppDb instance sends the
        // create statements once, on the first connection that needs them.
        if (_stockCountReady) return;
        ExecuteSchema(db, """
            create table if not exists stock_counts (
                id integer primary key autoincrement,
                counted_at text not null,
                product_id integer not null,
                book_qty real not null default 0,
                counted_qty real not null default 0,
                pc text not null default ''
            );
            create index if not exists ix_stock_counts_product on stock_counts(product_id, counted_at);
            """);
        _stockCountReady = true;
    }

    /// <summary>
    /// Writes one log row per entry in a single transaction, then posts an adjustment for each
    /// entry whose count differs from the book quantity. It returns the number of rows logged,
    /// including rows that matched.
    /// </summary>
    public int SaveStockCounts(IReadOnlyList<(long ProductId, string Name, decimal Book, decimal Counted)> rows, DateTime at)
    {
        AppMode.EnsureWritable();
        // With an empty list nothing is written and no activity is logged.
        if (rows.Count == 0) return 0;
        using (var db = Open())
        {
            EnsureStockCounts(db);
            using var tx = db.BeginTransaction();
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert into stock_counts(counted_at, product_id, book_qty, counted_qty, pc) values(@at, @p, @b, @c, @pc)";
            // One prepared command is reused for every row, with only the parameter values swapped
            // inside the loop. The machine name and the timestamp are the same for every row, so
            // they are set once before the loop.
            var pAt = cmd.CreateParameter(); pAt.ParameterName = "@at"; cmd.Parameters.Add(pAt);
            var pP = cmd.CreateParameter(); pP.ParameterName = "@p"; cmd.Parameters.Add(pP);
            var pB = cmd.CreateParameter(); pB.ParameterName = "@b"; cmd.Parameters.Add(pB);
            var pC = cmd.CreateParameter(); pC.ParameterName = "@c"; cmd.Parameters.Add(pC);
            AddParam(cmd, "@pc", Environment.MachineName);
            pAt.Value = at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            foreach (var r in rows)
            {
                pP.Value = r.ProductId;
                pB.Value = (double)r.Book;
                // The decimals are stored as SQLite real values; Dec converts them back when the
                // rows are read.
                pC.Value = (double)r.Counted;
                cmd.ExecuteNonQuery();
            }
            // The log rows are committed before any adjustment is saved, so a failing adjustment
            // leaves the count log in place.
            tx.Commit();
        }
        // 차이가 난 품목만 실사 조정 행으로 장부 재고를 옮김(감사 흔적 = 조정 + 실사 로그)
        var diffs = rows.Where(r => r.Counted != r.Book).ToList();
        // The adjustment is the counted quantity minus the book quantity. A book of 10 and a count
        // of 7 posts −3, dated to the count's day without its time.
        foreach (var r in diffs)
            SaveStockAdjustment(r.ProductId, at.Date, r.Counted - r.Book, "실사", "");
        // If no entry differed, no adjustment is written, so the data version is bumped here
        // directly.
        if (diffs.Count == 0) BumpDataVersion();
        // The detail text lists at most the first 50 items, while the summary counts cover every
        // row.
        LogActivity("재고", "실사",
            $"재고 실사 {rows.Count}품목 저장 — 차이 {diffs.Count}품목 조정, 일치 {rows.Count - diffs.Count}품목",
            "", 0, null, string.Join("\n", rows.Take(50).Select(r => $"{r.Name}: 장부 {r.Book:#,0.##} → 실사 {r.Counted:#,0.##}")));
        return rows.Count;
    }

    // 제품별 최신 실사: (실사일시, 조정수량=실사−장부)
    public Dictionary<long, (DateTime At, decimal Adjust)> GetLastStockCounts()
    {
        // The result is keyed by product id and holds the latest count time and the difference for
        // that count (counted − book).
        var result = new Dictionary<long, (DateTime, decimal)>();
        using (var db = Open())
        {
            EnsureStockCounts(db);
            using var cmd = db.CreateCommand();
            // "Latest" means the highest id for the product, which is the most recently inserted
            // row, not the largest counted_at value.
            cmd.CommandText = """
                select s.product_id, s.counted_at, s.counted_qty - s.book_qty from stock_counts s
                where s.id = (select max(id) from stock_counts t where t.product_id = s.product_id)
                """;
            using var reader = cmd.ExecuteReader();
            // Rows whose counted_at text does not parse are skipped, so such a product is missing
            // from the result.
            while (reader.Read())
                if (DateTime.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
                    result[reader.GetInt64(0)] = (at, Dec(reader.GetValue(2)));
        }
        return result;
    }

    // 기간별 실사 기록(최신 순, 로그 화면용)
    public List<StockCountEntry> GetStockCounts(DateTime from, DateTime to, string search = "")
    {
        var list = new List<StockCountEntry>();
        using (var db = Open())
        {
            EnsureStockCounts(db);
            using var cmd = db.CreateCommand();
            // Rows whose product no longer exists still appear, under a placeholder name and an
            // empty spec.
            cmd.CommandText = """
                select s.id, s.counted_at, s.product_id, coalesce(p.name, '(지운 품목)'), coalesce(p.spec, ''), s.book_qty, s.counted_qty, s.pc
                from stock_counts s left join products p on p.id = s.product_id
                where s.counted_at >= @f and s.counted_at < @t
                order by s.id desc
                """;
            // The range is half-open on whole days. The upper bound is the day after `to`, so
            // every time on the `to` day is included, and the text comparison works because of the
            // stored timestamp format.
            AddParam(cmd, "@f", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@t", to.Date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            using var reader = cmd.ExecuteReader();
            // A null or empty search gives no terms, and All over no terms is true, so every row
            // in the range is kept.
            var terms = (search ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            while (reader.Read())
            {
                if (!DateTime.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) continue;
                var entry = new StockCountEntry(reader.GetInt64(0), at, reader.GetInt64(2), reader.GetString(3), reader.GetString(4),
                    Dec(reader.GetValue(5)), Dec(reader.GetValue(6)), reader.GetString(7));
                // Each space-separated term must appear, ignoring case, in either the product name
                // or the spec. The terms may be split across the two fields. This filtering
                // happens in memory after the SQL read.
                if (terms.All(w => entry.ProductName.Contains(w, StringComparison.OrdinalIgnoreCase) || entry.Spec.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    list.Add(entry);
            }
        }
        return list;
    }

    // ── v1.29.0 세금계산서 첨부 문서 기록 ──

    public long SaveReasonDoc(long invoiceId, string kind, string path, string sha256, DateTime createdAt)
    {
        using (var db = Open())
        {
            using var cmd = db.CreateCommand();
            // The insert and last_insert_rowid() run on the same connection in one command, so the
            // scalar is the id of the row just inserted.
            cmd.CommandText = "insert into tax_invoice_docs(invoice_id, kind, path, sha256, created_at) values(@i, @k, @p, @s, @c);\r\n" +
                              "select last_insert_rowid();";
            AddParam(cmd, "@i", invoiceId);
            AddParam(cmd, "@k", kind);
            AddParam(cmd, "@p", path);
            AddParam(cmd, "@s", sha256);
            AddParam(cmd, "@c", createdAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    public List<TaxInvoiceDocRecord> GetReasonDocs(long invoiceId)
    {
        using (var db = Open())
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select id, invoice_id, kind, path, sha256, created_at from tax_invoice_docs where invoice_id=@i order by id";
            AddParam(cmd, "@i", invoiceId);
            using var r = cmd.ExecuteReader();
            var list = new List<TaxInvoiceDocRecord>();
            while (r.Read())
                list.Add(new TaxInvoiceDocRecord(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
                    DateTime.ParseExact(r.GetString(5), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            return list;
        }
    }


    // ── v1.30 신고 도우미 항목·구분 + 신고기간별 파일 보관 ──

    /// <summary>보관 폴더(DB 파일이 있는 폴더/receipts/세금신고). 파일은 DB에 넣지 않고 이 폴더에 둔다.</summary>
    internal string TaxPrepRoot =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!, "receipts", "세금신고");

    /// <summary>신고 도우미의 표(항목・신고기간별 파일)가 이미 만들어졌는지 확인한다.</summary>
    internal bool TaxPrepTablesExist()
    {
        using (var db = Open()) return TableExists(db, "tax_prep_items");
    }

    /// <summary>
    /// Done marks are unique per item and period key, and file records are unique per item, period
    /// and relative path. Both tables reference the item with on delete cascade.
    /// </summary>
    private static void EnsureTaxPrep(SqliteConnection db)
    {
        Execute(db, """
            create table if not exists tax_prep_items (
                id integer primary key autoincrement,
                category text not null, name text not null, issuer text not null default '',
                url text not null default '', memo text not null default '', page_key text not null default '',
                sort_no integer not null default 0);
            create table if not exists tax_prep_done (
                item_id integer not null references tax_prep_items(id) on delete cascade,
                period_key text not null, done_at text not null default '',
                primary key(item_id, period_key));
            create table if not exists tax_prep_files (
                id integer primary key autoincrement,
                item_id integer not null references tax_prep_items(id) on delete cascade,
                period_key text not null, rel_path text not null, added_at text not null default '',
                unique(item_id, period_key, rel_path));
            """);
    }

    private static void InsertTaxPrepItem(SqliteConnection db, SqliteTransaction? tx, TaxPrepItem item)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "insert into tax_prep_items(category,name,issuer,url,memo,page_key,sort_no) values(@c,@n,@i,@u,@m,@p,@s)";
        AddParam(cmd, "@c", item.Category);
        AddParam(cmd, "@n", item.Name);
        AddParam(cmd, "@i", item.Issuer);
        AddParam(cmd, "@u", item.Url);
        AddParam(cmd, "@m", item.Memo);
        AddParam(cmd, "@p", item.PageKey);
        AddParam(cmd, "@s", item.SortNo);
        cmd.ExecuteNonQuery();
    }

    /// <summary>항목 전체와 완료 상태. 처음에는 추천 항목을 넣는다.
    /// 「처음」은 설정의 <c>taxprep.seeded</c> 플래그로 정한다 — 표가 비었는지로 판단하지 않는다.</summary>
    internal List<TaxPrepItem> GetTaxPrepItems()
    {
        using (var db = Open())
        {
            EnsureTaxPrep(db);
            // The setting is read first without a transaction as a cheap test. Read-only mode
            // never seeds.
            if (GetSetting("taxprep.seeded", "") != "1" && !AppMode.ReadOnly)
            {
                using var tx = db.BeginTransaction();
                using (var check = db.CreateCommand())
                {
                    check.Transaction = tx;
                    check.CommandText = "select value from app_settings where key=@k";
                    AddParam(check, "@k", "taxprep.seeded");
                    // The flag is read again inside the transaction. If another connection seeded
                    // in the meantime, the defaults are not inserted a second time.
                    if (Convert.ToString(check.ExecuteScalar()) != "1")
                    {
                        // The defaults and the seeded flag are committed together, so either both
                        // are saved or neither is.
                        foreach (var d in TaxPrep.Defaults) InsertTaxPrepItem(db, tx, d);
                        using var mark = db.CreateCommand();
                        mark.Transaction = tx;
                        mark.CommandText = "insert into app_settings(key,value,updated_at) values(@k,'1',@now) on conflict(key) do update set value='1',updated_at=excluded.updated_at";
                        AddParam(mark, "@k", "taxprep.seeded");
                        AddParam(mark, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                        mark.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            var items = new List<TaxPrepItem>();
            using var cmd = db.CreateCommand();
            // Items in the '부가세' category come first. After that, items are ordered by sort_no and
            // then by insertion id.
            cmd.CommandText = "select id,category,name,issuer,url,memo,page_key,sort_no from tax_prep_items order by case category when '부가세' then 0 else 1 end, sort_no, id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                items.Add(new TaxPrepItem(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                    r.GetString(4), r.GetString(5), r.GetString(6), r.GetInt32(7)));
            return items;
        }
    }

    /// <summary>항목 추가(<paramref name="item"/>.Id=0)·수정. 이미 넣어 둔 파일은 제자리에 남으니
    /// 첨부가 있는 항목의 구분은 바꾸지 못하게 한다.</summary>
    internal long SaveTaxPrepItem(TaxPrepItem item)
    {
        AppMode.EnsureWritable();
        if (item.Name.Trim().Length == 0) throw new InvalidOperationException("항목 이름을 입력해 주세요.");
        using var db = Open();
        EnsureTaxPrep(db);
        if (item.Id == 0)
        {
            InsertTaxPrepItem(db, null, item);
            // The new id is read from the same connection that did the insert.
            return Scalar(db, "select last_insert_rowid()");
        }
        using (var guard = db.CreateCommand())
        {
            // This counts files of this item only when the stored category differs from the
            // requested one. Changing the category of an item that has files throws, while edits
            // that keep its category pass.
            guard.CommandText = "select count(*) from tax_prep_files f join tax_prep_items i on i.id=f.item_id "
                              + "where f.item_id=@id and i.category<>@c";
            AddParam(guard, "@id", item.Id);
            AddParam(guard, "@c", item.Category);
            if (Convert.ToInt64(guard.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                throw new InvalidOperationException("파일을 넣어 둔 항목은 구분을 바꿀 수 없습니다.\n다른 구분에 필요하면 [+ 항목 추가]로 새로 만들어 주세요.");
        }
        using var cmd = db.CreateCommand();
        // page_key and sort_no are not part of the update, so they keep their stored values.
        cmd.CommandText = "update tax_prep_items set category=@c,name=@n,issuer=@i,url=@u,memo=@m where id=@id";
        AddParam(cmd, "@c", item.Category);
        AddParam(cmd, "@n", item.Name.Trim());
        AddParam(cmd, "@i", item.Issuer.Trim());
        AddParam(cmd, "@u", item.Url);
        AddParam(cmd, "@m", item.Memo);
        AddParam(cmd, "@id", item.Id);
        // Zero affected rows means no row has this id any more, so the error asks the user to
        // reopen the screen.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException("다른 PC에서 삭제한 항목입니다. 화면을 다시 열어 주세요.");
        return item.Id;
    }

    /// <summary>항목을 지운다(보관 폴더의 파일은 남는다).</summary>
    internal void DeleteTaxPrepItem(long id)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureTaxPrep(db);
        using var cmd = db.CreateCommand();
        // Only the database row is deleted. Files in the storage folder stay on disk.
        cmd.CommandText = "delete from tax_prep_items where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>지운 추천 항목을 다시 넣는다(이름이 같은 것은 건너뜀). 보관 중인 파일은 건드리지 않는다.</summary>
    internal int RestoreTaxPrepDefaults()
    {
        AppMode.EnsureWritable();
        // This goes through GetTaxPrepItems, so a database that was never seeded is seeded first,
        // and then nothing is missing. Defaults are matched to existing items by exact,
        // case-sensitive name.
        var have = GetTaxPrepItems().Select(i => i.Name).ToHashSet(StringComparer.Ordinal);
        var add = TaxPrep.Defaults.Where(d => !have.Contains(d.Name)).ToList();
        if (add.Count == 0) return 0;
        using var db = Open();
        using var tx = db.BeginTransaction();
        foreach (var d in add) InsertTaxPrepItem(db, tx, d);
        tx.Commit();
        return add.Count;
    }

    /// <summary>완료 상태 전부. 행마다 DB를 한 번 읽지 않도록 표로 받아 간다.</summary>
    internal HashSet<(long ItemId, string PeriodKey)> GetTaxPrepDone()
    {
        using var db = Open();
        EnsureTaxPrep(db);
        // The whole done table is loaded into a set of (item id, period key) pairs, so each screen
        // row can be checked without a query.
        var done = new HashSet<(long, string)>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select item_id, period_key from tax_prep_done";
        using var r = cmd.ExecuteReader();
        while (r.Read()) done.Add((r.GetInt64(0), r.GetString(1)));
        return done;
    }

    internal void SetTaxPrepDone(long itemId, string periodKey, bool done)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureTaxPrep(db);
        SetTaxPrepDone(db, null, itemId, periodKey, done);
    }

    private static void SetTaxPrepDone(SqliteConnection db, SqliteTransaction? tx, long itemId, string periodKey, bool done)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Marking done twice keeps the first row and its original done_at. Clearing a mark that
        // does not exist deletes nothing.
        cmd.CommandText = done
            ? "insert or ignore into tax_prep_done(item_id,period_key,done_at) values(@i,@k,@at)"
            : "delete from tax_prep_done where item_id=@i and period_key=@k";
        AddParam(cmd, "@i", itemId);
        AddParam(cmd, "@k", periodKey);
        if (done) AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>보관한 파일 전부(ID 순 = 첨부한 순서).</summary>
    internal List<TaxPrepFile> GetTaxPrepFiles()
    {
        using var db = Open();
        EnsureTaxPrep(db);
        var list = new List<TaxPrepFile>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id,item_id,period_key,rel_path from tax_prep_files order by id";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new TaxPrepFile(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3)));
        return list;
    }

    /// <summary>파일을 항목별 폴더에 보관하고 이력에 넣는다(완료 표시도 함께).
    /// 이미 보관 폴더 안에 있는 파일은 복사하지 않고 그 자리를 이력에만 넣는다
    /// (이력은 UNIQUE(항목·기간·경로) — 같은 경로는 한 번만 들어간다).
    /// 넣은 개수와 실패한 파일 목록을 돌려준다.</summary>
    internal (int Attached, List<string> Failures) AttachTaxPrepFiles(TaxPrepItem item, int year, int half, IEnumerable<string> paths)
    {
        AppMode.EnsureWritable();
        // The period key and the item's folder both come from the category, year and half. Every
        // file in this call is filed under the same period.
        var key = TaxPrep.KeyOf(item.Category, year, half);
        var root = TaxPrepRoot;
        var folderRel = TaxPrep.RelFolderOf(item.Category, year, half);
        // folderAbs is the directory that Path.GetDirectoryName gives for the item's folder path.
        // A source already under it is recorded by its path relative to the root and is not
        // copied.
        var folderAbs = Path.GetDirectoryName(Path.Combine(root, folderRel))!;
        int attached = 0;
        var failures = new List<string>();
        using var db = Open();
        EnsureTaxPrep(db);
        foreach (var src in paths)
        {
            // This holds only a copy made in this iteration. A file recorded where it already was
            // is never deleted on failure.
            string? copied = null; // 넣기 실패 시 롤백할, 방금 새로 넣은 파일
            try
            {
                if (!File.Exists(src)) throw new FileNotFoundException("파일이 없습니다.");
                string rel;
                if (TaxPrep.IsInside(folderAbs, src))
                    rel = Path.GetRelativePath(root, src);
                else
                {
                    var dir = Path.Combine(root, folderRel);
                    Directory.CreateDirectory(dir);
                    // The copy's name is the cleaned item name, an underscore and the original
                    // file name, passed through UniquePath. File.Copy is called without overwrite
                    // and throws if the target exists.
                    copied = TaxPrep.UniquePath(Path.Combine(dir, TaxPrep.SafeName(item.Name) + "_" + Path.GetFileName(src)));
                    File.Copy(src, copied);
                    rel = Path.Combine(folderRel, Path.GetFileName(copied));
                }
                // Each file gets its own transaction. A failure on one file does not undo files
                // that were attached earlier in the loop.
                using var tx = db.BeginTransaction();
                using (var cmd = db.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // A path that is already recorded for this item and period is ignored. The
                    // count below still goes up and the done mark is still set.
                    cmd.CommandText = "insert or ignore into tax_prep_files(item_id,period_key,rel_path,added_at) values(@i,@k,@r,@at)";
                    AddParam(cmd, "@i", item.Id);
                    AddParam(cmd, "@k", key);
                    AddParam(cmd, "@r", rel);
                    AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    cmd.ExecuteNonQuery();
                    SetTaxPrepDone(db, tx, item.Id, key, true);
                }
                tx.Commit();
                attached++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or SqliteException)
            {
                // Removing the new copy keeps the folder in line with the records. An error while
                // deleting it is ignored so that the original error is still reported.
                if (copied != null) try { File.Delete(copied); } catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
                failures.Add($"{Path.GetFileName(src)}: {ex.Message}");
            }
        }
        return (attached, failures);
    }

    /// <summary>보관 기록 한 줄을 지운다(파일 자체는 지우지 않는다).
    /// 이 항목 이 기간에 남은 파일이 없으면 완료 표시도 지운다.</summary>
    internal void RemoveTaxPrepFile(TaxPrepFile file)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureTaxPrep(db);
        using var tx = db.BeginTransaction();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "delete from tax_prep_files where id=@id";
            AddParam(cmd, "@id", file.Id);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "select count(*) from tax_prep_files where item_id=@i and period_key=@k";
            AddParam(cmd, "@i", file.ItemId);
            AddParam(cmd, "@k", file.PeriodKey);
            if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                SetTaxPrepDone(db, tx, file.ItemId, file.PeriodKey, false);
        }
        tx.Commit();
    }

    /// <summary>면세사업자 설정을 저장하고, 원하면 지난 매출 줄의 부가세를 면세로 바꾼다.
    /// 돌려주는 값: 지난 매출 줄의 부가세를 면세로 바꾼 개수.</summary>
    public int SetExemptBusiness(bool exempt, bool convertPastSales)
    {
        // The setting is saved before any other step. With exempt false or convertPastSales false,
        // only the setting changes and 0 is returned.
        SaveSetting("company.vat_exempt", exempt ? "1" : "");
        if (!exempt || !convertPastSales) return 0;
        AppMode.EnsureWritable();
        BumpDataVersion();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Sale lines are set to vat_kind 0, with supply equal to the amount and tax zero. The
        // where clause skips lines already in that state, so the returned count is only the lines
        // actually changed.
        cmd.CommandText = "update transaction_items set vat_kind = 0, vat_supply = amount, vat_tax = 0\r\n" +
                          "where transaction_id in (select id from transactions where kind = 'Sale')\r\n" +
                          "  and (vat_kind is null or vat_kind <> 0 or coalesce(vat_tax, 0) <> 0 or coalesce(vat_supply, 0) <> amount)";
        var n = cmd.ExecuteNonQuery();
        BumpDataVersion();
        LogActivity("설정", "면세사업자", $"면세사업자로 바꿈 — 지난 매출 줄 {n}개 부가세를 면세로", "", 0, null, "");
        return n;
    }
}
