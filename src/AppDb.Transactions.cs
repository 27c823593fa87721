/*
 * Persists scanned receipt items, transaction deletion, the ledger closing date, AI usage metering
 * and stock lots. Most database methods open their own SQLite connection through Open and bind
 * every value with AddParam. Scan items are found, reopened, retargeted or deleted by file name,
 * matching a stored path that equals the name or ends in a separator plus that name. The lookup,
 * retarget and delete queries act only on rows in the statuses '대기', '스캔완료' or '실패'. The closing
 * date is kept as a setting and is checked through EnsureNotClosed before DeleteTransaction
 * removes anything; stock movement totals are cached against a ledger stamp and rebuilt only when
 * that stamp changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Changes the mode of every unsaved row for the file, whatever its partner, and a blank name
    /// returns without touching the database. The suffix pattern lets a bare name such as a.jpg
    /// match stored full paths that end in a separator followed by a.jpg.
    /// </summary>
    public void UpdatePendingAutoScanModeByFile(string fileName, string mode)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            update auto_scan_items
            set mode = @mode
            where status in ('대기', '스캔완료', '실패')
              and (image_path = @name or image_path like @suffix)
            """;
        AddParam(cmd, "@mode", mode);
        AddParam(cmd, "@name", fileName);
        AddParam(cmd, "@suffix", "%" + Path.DirectorySeparatorChar + fileName);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Tries the trimmed partner hint first. When the hint is blank or finds nothing, it falls back
    /// to the newest unsaved row for the file under any partner.
    /// </summary>
    public AutoScanItem? FindPendingAutoScanItemByFile(string fileName, string partnerHint)
        => (string.IsNullOrWhiteSpace(partnerHint) ? null : FindPendingAutoScanItemByFileCore(fileName, partnerHint.Trim()))
           ?? FindPendingAutoScanItemByFileCore(fileName, "");

    public AutoScanItem? FindPendingAutoScanItemByFile(string fileName)
        => FindPendingAutoScanItemByFileCore(fileName, "");

    private AutoScanItem? FindPendingAutoScanItemByFileCore(string fileName, string partner)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select id, mode, scan_date, partner_name, image_path, status, total_amount, result_json, memo, purpose
            from auto_scan_items
            where status in ('대기', '스캔완료', '실패')
              and (image_path = @name or image_path like @suffix)
              and (@partner = '' or partner_name = @partner)
            order by id desc
            limit 1
            """;
        AddParam(cmd, "@name", fileName);
        AddParam(cmd, "@suffix", "%" + Path.DirectorySeparatorChar + fileName);
        AddParam(cmd, "@partner", partner);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        // scan_date is parsed with the invariant culture, which matches the "yyyy-MM-dd HH:mm:ss"
        // text that SaveAutoScanItem writes.
        return new AutoScanItem(
            reader.GetInt64(0), reader.GetString(1), DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
            reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetDecimal(6),
            reader.GetString(7), reader.GetString(8), reader.GetString(9), "");
    }

    /// <summary>
    /// 매입으로 저장돼 '저장완료'가 된 자동 매입 목록 항목을 다시 '스캔완료'로 돌려 매입 화면에서 이어 처리한다.
    /// 이미 진행 중인 사진은 손대지 않는다.
    /// </summary>
    public bool ReopenSavedAutoScanByFile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        // Refuses to reopen when an unsaved row for the same file already exists, so the file
        // never gets a second row in progress.
        if (FindPendingAutoScanItemByFile(fileName) is not null) return false; // 이미 처리하다 만 건이 있다
        using var db = Open();
        using var cmd = db.CreateCommand();
        // 메모 앞에 '[다시 엶]' 표식을 붙인다 — 이미 붙어 있으면 메모를 그대로 둔다.
        cmd.CommandText = """
            update auto_scan_items
            set status = '스캔완료',
                memo = case when instr(memo, @mark) > 0 then memo when memo = '' then @mark else @mark || ' · ' || memo end
            where id = (select id from auto_scan_items
                        where status = '저장완료' and (image_path = @name or image_path like @suffix)
                        order by id desc limit 1)
            """;
        AddParam(cmd, "@name", fileName);
        AddParam(cmd, "@suffix", "%" + Path.DirectorySeparatorChar + fileName);
        AddParam(cmd, "@mark", ReopenedScanMemo);
        // Only the newest '저장완료' row for the file is reopened. A memo x becomes the mark, then " ·
        // ", then x; an empty memo becomes just the mark. Returns false when no saved row matched.
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Removes only unsaved rows, so '저장완료' rows for the same file stay in place.
    /// </summary>
    public void DeletePendingAutoScanItemsByFile(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            delete from auto_scan_items
            where status in ('대기', '스캔완료', '실패')
              and (image_path = @name or image_path like @suffix)
            """;
        AddParam(cmd, "@name", fileName);
        AddParam(cmd, "@suffix", "%" + Path.DirectorySeparatorChar + fileName);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs without a transaction, while the private overload lets a caller pass one.
    /// </summary>
    public long SaveAutoScanItem(AutoScanItem item)
    {
        using var db = Open();
        return SaveAutoScanItem(db, null, item);
    }

    private long SaveAutoScanItem(SqliteConnection db, SqliteTransaction? tx, AutoScanItem item)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        if (item.Id == 0)
            cmd.CommandText = """
                insert into auto_scan_items(mode, scan_date, partner_name, image_path, status, total_amount, result_json, memo, purpose, image_hash)
                values(@mode, @scan_date, @partner, @image_path, @status, @total, @json, @memo, @purpose, @image_hash);
                select last_insert_rowid();
                """;
        else
        {
            cmd.CommandText = """
                update auto_scan_items
                set mode=@mode, scan_date=@scan_date, partner_name=@partner, image_path=@image_path,
                    status=@status, total_amount=@total, result_json=@json, memo=@memo, purpose=@purpose,
                    image_hash=case when @image_hash = '' then image_hash else @image_hash end
                where id=@id;
                select @id;
                """;
            AddParam(cmd, "@id", item.Id);
        }
        // On update, an empty or null hash keeps the stored image_hash. Saving an item loaded
        // without its hash, as FindPendingAutoScanItemByFileCore returns it, therefore does not
        // wipe the hash.
        AddParam(cmd, "@image_hash", item.ImageHash ?? "");
        AddParam(cmd, "@mode", item.Mode);
        // Stored as invariant "yyyy-MM-dd HH:mm:ss" text, which both date(scan_date) in the list
        // queries and DateTime.Parse on reading understand.
        AddParam(cmd, "@scan_date", item.ScanDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@partner", item.PartnerName);
        AddParam(cmd, "@image_path", item.ImagePath);
        AddParam(cmd, "@status", item.Status);
        AddParam(cmd, "@total", item.TotalAmount);
        AddParam(cmd, "@json", item.ResultJson);
        AddParam(cmd, "@memo", item.Memo);
        AddParam(cmd, "@purpose", item.Purpose);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Both bounds are inclusive whole days, because date(scan_date) drops the time before the
    /// between test.
    /// </summary>
    public List<AutoScanItem> GetAutoScanItems(string mode, DateTime from, DateTime to)
        => QueryAutoScanItems("date(scan_date) between @from and @to",
            mode, from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// The window runs from three months before today to thirty days after it. A second query adds
    /// unsaved rows created within the last three months whose scan date falls outside that window.
    /// seen.Add returns false for an id already present, which drops duplicates, and the added rows
    /// are appended after the window rows rather than merged into their date order.
    /// </summary>
    public List<AutoScanItem> GetAutoScanItemsForList(string mode, DateTime today)
    {
        var rows = GetAutoScanItems(mode, today.AddMonths(-3), today.AddDays(30));
        var seen = rows.Select(x => x.Id).ToHashSet();
        // 거래일이 조회 기간 밖이라도 최근 석 달 안에 들어온, 아직 저장하지 않은 줄은 목록에 더한다.
        var createdSince = DateTime.SpecifyKind(today.Date.AddMonths(-3), DateTimeKind.Local).ToUniversalTime()
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        rows.AddRange(QueryAutoScanItems(
            "status <> '저장완료' and created_at >= @from and date(scan_date) not between @a and @b",
            mode, createdSince, "",
            today.AddMonths(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            today.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Where(x => seen.Add(x.Id)));
        return rows;
    }

    /// <summary>
    /// The where fragment is pasted into the SQL text, so it must be a fixed fragment and values
    /// must go through parameters. All five parameters are always bound, whether or not the
    /// fragment uses them.
    /// </summary>
    private List<AutoScanItem> QueryAutoScanItems(string where, string mode, string from, string to, string a = "", string b = "")
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, mode, scan_date, partner_name, image_path, status, total_amount, result_json, memo, purpose, image_hash, created_at\n"
            + "from auto_scan_items\nwhere mode=@mode and " + where + "\norder by scan_date desc, id desc";
        AddParam(cmd, "@mode", mode);
        AddParam(cmd, "@from", from);
        AddParam(cmd, "@to", to);
        AddParam(cmd, "@a", a);
        AddParam(cmd, "@b", b);
        using var reader = cmd.ExecuteReader();
        var rows = new List<AutoScanItem>();
        // created_at in column 11 may be null; it then becomes an empty string, which
        // ScanCreatedAt turns into a null creation time.
        while (reader.Read())
            rows.Add(new AutoScanItem(
                reader.GetInt64(0), reader.GetString(1), DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetDecimal(6),
                reader.GetString(7), reader.GetString(8), reader.GetString(9), reader.GetString(10),
                ScanCreatedAt(reader.IsDBNull(11) ? "" : reader.GetString(11))));
        return rows;
    }

    /// <summary>
    /// 최초 저장 DB시각(UTC로 넣은 형식 yyyy-MM-dd HH:mm:ss) → 이 PC의 현재 지역 시각. 파서가 못 읽으면 null.
    /// </summary>
    internal static DateTime? ScanCreatedAt(string raw)
        => DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)
            ? utc.ToLocalTime() : null;

    public void DeleteTransaction(long id)
    {
        // The order is: writability check, then cache invalidation and version bump, then the
        // closing check. The same invalidation and bump run again after the commit.
        AppMode.EnsureWritable();
        InvalidateRecentPurchaseMemo();
        BumpDataVersion();
        using var db = Open();
        // 마감된 날의 거래는 지우지 못한다.
        using (var probe = db.CreateCommand())
        {
            probe.CommandText = "select tx_date from transactions where id=@id";
            AddParam(probe, "@id", id);
            var lockedProbe = probe.ExecuteScalar() as string;
            // tx_date is parsed with the current culture, and a missing row or an unreadable date
            // skips the closing check. A closed date throws LedgerClosedException before anything
            // is written.
            if (lockedProbe is not null && DateTime.TryParse(lockedProbe, out var lockedDate)) EnsureNotClosed(lockedDate, "삭제");
        }
        // 지우기 전에 휴지통에 남긴다.
        try
        {
            // Loads the whole transaction so the trash row can hold its date, kind, partner, line
            // total and payload, and a missing id writes no trash row. The trash insert runs on
            // the same connection but outside the delete transaction.
            var victim = GetTransaction(id);
            if (victim is not null)
            {
                using var tcmd = db.CreateCommand();
                tcmd.CommandText = """
                    insert into trash_transactions(deleted_at, tx_date, kind, partner_name, total, payload)
                    values(@at, @date, @kind, @partner, @total, @payload)
                    """;
                AddParam(tcmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                AddParam(tcmd, "@date", victim.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                AddParam(tcmd, "@kind", victim.Kind.ToString());
                AddParam(tcmd, "@partner", victim.PartnerName);
                AddParam(tcmd, "@total", victim.Lines.Sum(x => x.Amount));
                AddParam(tcmd, "@payload", TrashPayloadWithLineVats(victim));
                tcmd.ExecuteNonQuery();
            }
        }
        catch { /* 휴지통 기록 실패가 본 삭제를 막지 않는다 */ }
        // 삭제 기록에 남길 거래 상태를 지우기 전에 읽어 둔다.
        var logState = ReadTxLogState(db, null, id);
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Payments are unlinked by setting transaction_id to 0 rather than deleted. Items, the
        // transaction row and its exemption row are deleted, and all four statements commit or
        // fail together.
        cmd.CommandText = """
            update payments set transaction_id = 0 where transaction_id = @id;
            delete from transaction_items where transaction_id = @id;
            delete from transactions where id = @id;
            delete from transaction_dc_exempt where tx_id = @id;
            """;
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
        tx.Commit();
        // Logging, the trace service hooks and the change event run only after the commit. An id
        // with no matching row still reaches them, because the deletes simply affect nothing.
        LogTransactionDeleted(db, id, logState);
        InvalidateRecentPurchaseMemo();
        BumpDataVersion();
        PassService.TryOnTransactionDeleted(this, id);
        FishTrace.TryOnTransactionDeleted(this, id);
        FoodTrace.TryOnTransactionDeleted(this, id);
        RaiseTransactionChanged(id, TransactionChangeKind.Deleted);
    }

    // ───────────── 장부 마감(마감하면 그 날짜까지는 못 고침) ─────────────

    public DateTime? GetLedgerClosedUntil()
    {
        // The setting holds "yyyy-MM-dd" text. An empty or unparsable value means there is no
        // closing date and returns null, and the time part is always dropped.
        var raw = GetSetting("ledger.closed_until", "");
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;
    }

    public void SetLedgerClosedUntil(DateTime? date)
    {
        // 마감일이 바뀌면 활동 기록에 남긴다.
        var from = GetLedgerClosedUntil();
        SaveSetting("ledger.closed_until", date.HasValue ? date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
        if (from != (date?.Date))
            LogActivity("설정", "장부 마감",
                $"장부 마감일 바꿈: {(from.HasValue ? DateText(from.Value) : "없음")} → {(date.HasValue ? DateText(date.Value) : "없음(마감 풀림)")}");
    }

    /// <summary>거래일이 마감일 이전(이하)이면 true.</summary>
    public bool IsPeriodClosed(DateTime date)
        => GetLedgerClosedUntil() is { } closed && date.Date <= closed;

    /// <summary>
    /// The test is inclusive: with a closing date of day D, a date on D throws and D plus one day
    /// passes. The action word goes into the message, for example "삭제" from DeleteTransaction.
    /// </summary>
    public void EnsureNotClosed(DateTime date, string action = "수정")
    {
        if (GetLedgerClosedUntil() is { } closed && date.Date <= closed)
            throw new LedgerClosedException(
                $"{closed:yyyy년 M월 d일}까지는 마감된 기간입니다.\n마감된 자료는 {action}할 수 없습니다.\n\n필요하면 8.시스템 > 장부 관리에서 마감을 해제하세요.");
    }

    public void LogAiUsage(string provider, string purpose, string imagePath, bool success, long durationMs, bool paid,
        string note = "", decimal? budgetUnits = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            insert into ai_usage_log(at, provider, purpose, image_path, success, duration_ms, paid, note, budget_units)
            values(@at, @provider, @purpose, @image, @success, @dur, @paid, @note, @units)
            """;
        // The timestamp is local time text, which GetAiBudgetUnits and GetAiCallCounts compare
        // against local date strings.
        AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@provider", provider);
        AddParam(cmd, "@purpose", purpose);
        AddParam(cmd, "@image", imagePath);
        AddParam(cmd, "@success", success ? 1 : 0);
        AddParam(cmd, "@dur", durationMs);
        AddParam(cmd, "@paid", paid ? 1 : 0);
        AddParam(cmd, "@note", note);
        // A paid call records budgetUnits, or 1 when none is given, so null gives 1 and 2.5 gives
        // 2.5. An unpaid call always records 0.
        AddParam(cmd, "@units", paid ? budgetUnits ?? 1m : 0m);
        cmd.ExecuteNonQuery();
    }

    public (decimal Today, decimal Month) GetAiBudgetUnits()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select coalesce(sum(case when at >= @today then budget_units else 0 end),0), coalesce(sum(budget_units),0) from ai_usage_log where paid=1 and at >= @month
            """;
        // The at column holds "yyyy-MM-dd HH:mm:ss" text and is compared with a "yyyy-MM-dd"
        // bound. A timestamp on that day shares the prefix and is longer, so it sorts after the
        // bound and is counted. Only paid rows since the first of the month count, coalesce gives
        // 0 for an empty month, and both sums are rounded to six places.
        AddParam(cmd, "@today", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@month", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        reader.Read();
        return (Math.Round(reader.GetDecimal(0), 6), Math.Round(reader.GetDecimal(1), 6));
    }

    public (int Today, int Month) GetAiCallCounts(bool paidOnly)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // When paidOnly is false, "@paidOnly = 0" is true and every call counts. sum is null when
        // no row matches, which becomes 0, and count(*) is the month total.
        cmd.CommandText = """
            select
                sum(case when at >= @today then 1 else 0 end),
                count(*)
            from ai_usage_log
            where at >= @monthStart and (@paidOnly = 0 or paid = 1)
            """;
        AddParam(cmd, "@today", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@monthStart", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@paidOnly", paidOnly ? 1 : 0);
        using var reader = cmd.ExecuteReader();
        if (reader.Read() && !reader.IsDBNull(1))
            return ((reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture)),
                reader.GetInt32(1));
        return (0, 0);
    }

    // ───────────── 재고 로트/유통기한 ─────────────

    public long SaveStockLot(StockLot lot)
    {
        // Only inserts and returns the new id. Expiry and manufacture dates are stored as the
        // lot's own strings, with no reformatting.
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            insert into stock_lots(product_id, product_name, transaction_id, intake_date, expiry_date, mfg_date, lot_no, barcode, quantity, memo)
            values(@pid, @pname, @tx, @intake, @expiry, @mfg, @lot, @barcode, @qty, @memo);
            select last_insert_rowid();
            """;
        AddParam(cmd, "@pid", lot.ProductId);
        AddParam(cmd, "@pname", lot.ProductName);
        AddParam(cmd, "@tx", lot.TransactionId);
        AddParam(cmd, "@intake", lot.IntakeDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@expiry", lot.ExpiryDate);
        AddParam(cmd, "@mfg", lot.MfgDate);
        AddParam(cmd, "@lot", lot.LotNo);
        AddParam(cmd, "@barcode", lot.Barcode);
        AddParam(cmd, "@qty", lot.Quantity);
        AddParam(cmd, "@memo", lot.Memo);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public List<StockLot> GetExpiringLots(int withinDays)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // There is no lower bound, so lots that have already expired are included, and withinDays
        // 0 lists lots expiring by today. Rows with an empty expiry are skipped. The text
        // comparison relies on expiry_date using the same yyyy-MM-dd form as @limit, and results
        // are ordered soonest first.
        cmd.CommandText = """
            select id, product_id, product_name, transaction_id, intake_date, expiry_date, mfg_date, lot_no, barcode, quantity, memo
            from stock_lots
            where expiry_date <> '' and expiry_date <= @limit
            order by expiry_date
            """;
        AddParam(cmd, "@limit", DateTime.Today.AddDays(withinDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        var list = new List<StockLot>();
        while (reader.Read())
            list.Add(new StockLot(
                reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetInt64(3),
                DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
                reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetString(8),
                reader.GetDecimal(9), reader.GetString(10)));
        return list;
    }

    // 품목별 매입·매출 수량 합계와 마지막 거래일 — 장부가 그대로면 캐시를 돌려준다.
    private Dictionary<long, StockMovement> GetStockMovements(SqliteConnection db)
    {
        // The cache field is read once into a local, so the stamp check and the returned value
        // come from the same snapshot. When the stamp differs, the totals are rebuilt and replace
        // the cache as a whole.
        var stamp = ReadLedgerStamp(db);
        var cache = _stockMovementCache;
        if (cache is not null && cache.Stamp == stamp) return cache.Value;
        using var cmd = db.CreateCommand();
        // Kinds other than 'Purchase' and 'Sale' add zero to both sums but still count toward
        // last_date, and lines without a product are left out. last_date is the largest tx_date
        // text.
        cmd.CommandText = """
            select ti.product_id,
                   sum(case when t.kind = 'Purchase' then ti.quantity else 0 end) as purchased,
                   sum(case when t.kind = 'Sale' then ti.quantity else 0 end) as sold,
                   max(t.tx_date) as last_date
            from transaction_items ti
            join transactions t on t.id = ti.transaction_id
            where ti.product_id is not null
            group by ti.product_id
            """;
        var map = new Dictionary<long, StockMovement>();
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
                map[reader.GetInt64(0)] = new StockMovement(Dec(reader.GetValue(1)), Dec(reader.GetValue(2)), reader.GetString(3));
        }
        _stockMovementCache = new Cached<Dictionary<long, StockMovement>>(stamp, map);
        // The returned dictionary is the cached instance itself, so callers must not modify it, or
        // later calls will see their changes.
        return map;
    }
}
