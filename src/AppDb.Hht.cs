/*
 * Stores and reads SQLite data for two features: the local state of group-buy campaigns (invitees
 * and a one-time conversion claim), and handheld-terminal (HHT) ordering, which covers device
 * tokens, received order batches, barcode and unit-price lookups, and item change stamps. Each
 * public method opens its own connection, makes sure its tables exist (EnsureGroupBuySchema or
 * EnsureHht), runs parameterized SQL and disposes everything before returning.
 * TryClaimGroupBuyConversion and ReleaseGroupBuyConversion form a claim and undo pair around the
 * converted_at column. Batch rows are deduplicated by batch_key. Devices are matched by token
 * hash, and revoking a device blanks that hash.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

sealed internal partial class AppDb
{
    // ───────────────────────── 공동구매 ─────────────────────────

    /// <summary>캠페인의 로컬 초대 대상 목록(생성 순).</summary>
    public List<GbLocalInvitee> GetGroupBuyInvitees(string campaignId)
    {
        // Like every group-buy method here, this calls EnsureGroupBuySchema on the fresh
        // connection before querying, so the gb_local tables exist on first use.
        using var db = Open();
        EnsureGroupBuySchema(db);
        using var cmd = db.CreateCommand();
        // Ordering by created_at returns invitees in insertion order. An unknown campaign gives an
        // empty list, not null.
        cmd.CommandText = "select campaign_id, invitee_id, partner_id, partner_name, kind, link, pin" +
            " from gb_local_invitees where campaign_id=@c order by created_at";
        AddParam(cmd, "@c", campaignId);
        using var r = cmd.ExecuteReader();
        var rows = new List<GbLocalInvitee>();
        // Values are read by column position, so these ordinals must stay aligned with the select
        // list above. Ordinal 2 (partner_id) is read as Int64 and the rest as strings.
        while (r.Read()) rows.Add(new GbLocalInvitee(r.GetString(0), r.GetString(1), r.GetInt64(2),
            r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6)));
        return rows;
    }

    /// <summary>전환 완료 시각("yyyy-MM-dd HH:mm"), 미완료면 "".</summary>
    public string GroupBuyConvertedAt(string campaignId)
    {
        using var db = Open();
        EnsureGroupBuySchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select converted_at from gb_local_campaigns where campaign_id=@c";
        AddParam(cmd, "@c", campaignId);
        // ExecuteScalar yields null when the campaign row is missing, and Convert.ToString turns
        // that into "". A missing campaign and an unclaimed one therefore both return "".
        return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>전환 원자 예약: 캠페인 행 보장 + converted_at 표시를 한 트랜잭션으로 커밋한다.
    /// 아직 예약되지 않았던 경우에만 true.</summary>
    public bool TryClaimGroupBuyConversion(string campaignId, string title, DateTime deliveryDate)
    {
        using var db = Open();
        EnsureGroupBuySchema(db);
        // The insert and the mark share one transaction, so creating the row and claiming it
        // commit together.
        using var tx = db.BeginTransaction();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            // Insert-or-ignore skips the insert on a constraint conflict, such as a row already
            // existing for this campaign. In that case the stored title and delivery date are left
            // unchanged.
            cmd.CommandText = "insert or ignore into gb_local_campaigns(campaign_id, title, delivery_date) values(@c, @t, @d)";
            AddParam(cmd, "@c", campaignId);
            AddParam(cmd, "@t", title);
            AddParam(cmd, "@d", deliveryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
        using var mark = db.CreateCommand();
        mark.Transaction = tx;
        // Matching converted_at='' makes this a compare-and-set: only a row that has not yet been
        // claimed gets the timestamp. A second claimer finds a non-empty value and changes
        // nothing.
        mark.CommandText = "update gb_local_campaigns set converted_at=@now where campaign_id=@c and converted_at=''";
        AddParam(mark, "@c", campaignId);
        AddParam(mark, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        // Exactly one changed row means this call won the claim. Commit runs either way, so an
        // inserted campaign row persists even when the claim fails.
        bool claimed = mark.ExecuteNonQuery() == 1;
        tx.Commit();
        return claimed;
    }

    /// <summary>전환 예약을 무른다(converted_at 초기화).</summary>
    public void ReleaseGroupBuyConversion(string campaignId)
    {
        using var db = Open();
        EnsureGroupBuySchema(db);
        using var cmd = db.CreateCommand();
        // The reset is unconditional, so any later TryClaimGroupBuyConversion on this campaign can
        // succeed again. For an unknown campaign it changes nothing.
        cmd.CommandText = "update gb_local_campaigns set converted_at='' where campaign_id=@c";
        AddParam(cmd, "@c", campaignId);
        cmd.ExecuteNonQuery();
    }

    public bool HasTelegramInboxFile(string fileName)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from telegram_inbox where file_name=@f";
        AddParam(cmd, "@f", fileName);
        // Any count above zero returns true, so duplicate rows for one file name also return true.
        // No schema step runs here, so telegram_inbox must already exist.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    // ───────────────────────── HHT 수발주 ─────────────────────────

    private void EnsureHht(SqliteConnection db)
    {
        // _hhtReady is set only after the script succeeds, so a failed creation is retried on the
        // next call. Once it is set, later calls on this instance skip the DDL.
        if (_hhtReady) return;
        // The unique device_id, the unique batch_key and the product_id primary key are the
        // conflict targets for the upsert in SaveHhtDevice, the insert-or-ignore in InsertHhtBatch
        // and the upsert in StampHhtItems.
        Execute(db,
            """
            create table if not exists hht_devices (
                id integer primary key autoincrement,
                device_id text not null unique,
                name text not null default '',
                token_hash text not null default '',
                created_at text not null default '',
                last_seen text not null default '',
                last_ip text not null default '',
                revoked integer not null default 0
            );
            create index if not exists ix_hht_devices_token on hht_devices(token_hash);

            create table if not exists hht_batches (
                id integer primary key autoincrement,
                batch_key text not null unique,
                device_id text not null default '',
                device_name text not null default '',
                mode text not null default 'P',
                supplier_id integer not null default 0,
                supplier_name text not null default '',
                trade_day text not null default '',
                line_count integer not null default 0,
                total real not null default 0,
                payload text not null default '',
                payload_hash text not null default '',
                scan_id integer not null default 0,
                status text not null default 'received',
                tx_id integer not null default 0,
                received_at text not null default '',
                flags text not null default ''
            );
            create index if not exists ix_hht_batches_scan on hht_batches(scan_id);

            create table if not exists hht_item_stamps (
                product_id integer primary key,
                hash text not null default '',
                changed_at text not null default ''
            );
            """);
        _hhtReady = true;
    }

    /// <summary>ISO yyyy-MM-dd HH:mm:ss (초 단위).</summary>
    private static string HhtTime(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the exact HhtTime format parses. Any other text, including the '' column default,
    /// becomes DateTime.MinValue, which StampHhtItems treats as having no recorded time.
    /// </summary>
    private static DateTime HhtParse(string s) => DateTime.TryParseExact(
        s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    public List<HhtDevice> GetHhtDevices(bool includeRevoked = false)
    {
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        // Revoked devices are filtered out unless includeRevoked is set. Ordering by id lists
        // devices in registration order.
        cmd.CommandText = "select id, device_id, name, token_hash, created_at, last_seen, last_ip, revoked from hht_devices" +
                          (includeRevoked ? "" : " where revoked = 0") + " order by id";
        var list = new List<HhtDevice>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadHhtDevice(r));
        return list;
    }

    /// <summary>
    /// These ordinals follow the select lists in GetHhtDevices and FindHhtDeviceByTokenHash, so all
    /// three must change together.
    /// </summary>
    private static HhtDevice ReadHhtDevice(SqliteDataReader r) => new(
        Id: r.GetInt64(0), DeviceId: r.GetString(1), Name: r.GetString(2), TokenHash: r.GetString(3),
        CreatedAt: HhtParse(r.GetString(4)), LastSeen: HhtParse(r.GetString(5)), LastIp: r.GetString(6),
        Revoked: r.GetInt64(7) != 0);

    public HhtDevice? FindHhtDeviceByTokenHash(string tokenHash)
    {
        // An empty hash returns null before touching the database. Revoked devices carry
        // token_hash='' and are also excluded by revoked=0 in the query.
        if (string.IsNullOrEmpty(tokenHash)) return null;
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, device_id, name, token_hash, created_at, last_seen, last_ip, revoked" +
            " from hht_devices where token_hash=@h and revoked=0 limit 1";
        AddParam(cmd, "@h", tokenHash);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadHhtDevice(r) : null;
    }

    public long SaveHhtDevice(string deviceId, string name, string tokenHash, string ip)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        string now = HhtTime(DateTime.Now);
        // The upsert is keyed on device_id. Registering an existing device again replaces its
        // name, token hash, timestamps and IP, clears revoked and keeps the same id. The trailing
        // select returns that id on both the insert path and the update path.
        cmd.CommandText = """
            insert into hht_devices(device_id, name, token_hash, created_at, last_seen, last_ip, revoked)
            values(@d, @n, @h, @now, @now, @ip, 0)
            on conflict(device_id) do update set name=excluded.name, token_hash=excluded.token_hash,
                created_at=excluded.created_at, last_seen=excluded.last_seen, last_ip=excluded.last_ip, revoked=0;
            select id from hht_devices where device_id=@d;
            """;
        AddParam(cmd, "@d", deviceId);
        AddParam(cmd, "@n", name);
        AddParam(cmd, "@h", tokenHash);
        AddParam(cmd, "@now", now);
        AddParam(cmd, "@ip", ip);
        // The insert produces no rows, so the scalar comes from the following select of the device
        // id.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void TouchHhtDevice(long id, string ip)
    {
        // Only SqliteException is swallowed, and any other exception still propagates. An unknown
        // id updates nothing.
        try
        {
            using var db = Open();
            EnsureHht(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "update hht_devices set last_seen=@now, last_ip=@ip where id=@id";
            AddParam(cmd, "@now", HhtTime(DateTime.Now));
            AddParam(cmd, "@ip", ip);
            AddParam(cmd, "@id", id);
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // "database is locked" 등 — last_seen 갱신 실패는 무시한다.
        }
    }

    public void RevokeHhtDevice(long id)
    {
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        // Blanking token_hash as well as setting revoked means the old token can no longer match
        // in FindHhtDeviceByTokenHash. SaveHhtDevice with the same device_id reactivates the row.
        cmd.CommandText = "update hht_devices set revoked=1, token_hash='' where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// These ordinals match the column list shared by the three batch queries below. Total is
    /// stored as real and converted back through Dec, and line_count is narrowed to int.
    /// </summary>
    private static HhtBatchRow ReadHhtBatch(SqliteDataReader r) => new(
        Id: r.GetInt64(0), BatchKey: r.GetString(1), DeviceId: r.GetString(2), DeviceName: r.GetString(3),
        Mode: r.GetString(4), SupplierId: r.GetInt64(5), SupplierName: r.GetString(6),
        TradeDay: r.GetString(7), LineCount: (int)r.GetInt64(8), Total: Dec(r.GetValue(9)),
        Payload: r.GetString(10), PayloadHash: r.GetString(11), ScanId: r.GetInt64(12),
        Status: r.GetString(13), TxId: r.GetInt64(14), ReceivedAt: HhtParse(r.GetString(15)),
        Flags: r.GetString(16));

    public HhtBatchRow? GetHhtBatchByKey(string key)
    {
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, batch_key, device_id, device_name, mode, supplier_id, supplier_name, trade_day," +
            " line_count, total, payload, payload_hash, scan_id, status, tx_id, received_at, flags from hht_batches where batch_key=@k";
        AddParam(cmd, "@k", key);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadHhtBatch(r) : null;
    }

    public HhtBatchRow? GetHhtBatchByScan(long scanId)
    {
        // A scanId of zero or less means no scan (0 is the column default), so null is returned
        // without a query. If several batches share a scan, the newest id is returned.
        if (scanId <= 0) return null;
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, batch_key, device_id, device_name, mode, supplier_id, supplier_name, trade_day," +
            " line_count, total, payload, payload_hash, scan_id, status, tx_id, received_at, flags from hht_batches" +
            " where scan_id=@s order by id desc limit 1";
        AddParam(cmd, "@s", scanId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadHhtBatch(r) : null;
    }

    public HhtBatchRow? GetHhtBatch(long id)
    {
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, batch_key, device_id, device_name, mode, supplier_id, supplier_name, trade_day," +
            " line_count, total, payload, payload_hash, scan_id, status, tx_id, received_at, flags from hht_batches where id=@id";
        AddParam(cmd, "@id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadHhtBatch(r) : null;
    }

    public int CountHhtBatches()
    {
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from hht_batches";
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public long InsertHhtBatch(HhtBatchRow row)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        // Insert-or-ignore makes a resubmitted batch_key insert nothing. changes() is then 0, so
        // the method returns 0 rather than a stale last_insert_rowid; otherwise it returns the new
        // row id. Callers can fetch the existing row with GetHhtBatchByKey.
        cmd.CommandText = """
            insert or ignore into hht_batches(batch_key, device_id, device_name, mode, supplier_id, supplier_name, trade_day, line_count, total,
                payload, payload_hash, scan_id, status, tx_id, received_at, flags)
            values(@k, @d, @dn, @m, @sid, @sn, @day, @lc, @tot, @p, @ph, @scan, @st, @tx, @at, @f);
            select case when changes() = 0 then 0 else last_insert_rowid() end;
            """;
        AddParam(cmd, "@k", row.BatchKey);
        AddParam(cmd, "@d", row.DeviceId);
        AddParam(cmd, "@dn", row.DeviceName);
        AddParam(cmd, "@m", row.Mode);
        AddParam(cmd, "@sid", row.SupplierId);
        AddParam(cmd, "@sn", row.SupplierName);
        AddParam(cmd, "@day", row.TradeDay);
        AddParam(cmd, "@lc", row.LineCount);
        // Total is sent as double to fit the real column and is read back through Dec in
        // ReadHhtBatch.
        AddParam(cmd, "@tot", (double)row.Total);
        AddParam(cmd, "@p", row.Payload);
        AddParam(cmd, "@ph", row.PayloadHash);
        AddParam(cmd, "@scan", row.ScanId);
        AddParam(cmd, "@st", row.Status);
        AddParam(cmd, "@tx", row.TxId);
        // Formatting with HhtTime drops sub-second precision, so the value round-trips through
        // HhtParse.
        AddParam(cmd, "@at", HhtTime(row.ReceivedAt));
        AddParam(cmd, "@f", row.Flags);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void SetHhtBatchScan(long id, long scanId)
    {
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        // No status or existing scan_id is checked, so this overwrites any earlier link.
        cmd.CommandText = "update hht_batches set scan_id=@s where id=@id";
        AddParam(cmd, "@s", scanId);
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    public void MarkHhtBatchSaved(long id, long txId)
    {
        using var db = Open();
        EnsureHht(db);
        using var cmd = db.CreateCommand();
        // Moves the batch from the default 'received' status to 'saved' and records the
        // transaction id. The update is unconditional, so repeating it overwrites tx_id.
        cmd.CommandText = "update hht_batches set status='saved', tx_id=@tx where id=@id";
        AddParam(cmd, "@tx", txId);
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>상품별 바코드 목록. 같은 상품의 중복 바코드는 한 번만 넣고, 스캔당 수량은 최소 1.</summary>
    public Dictionary<long, List<(string Barcode, decimal Qty)>> GetHhtBarcodeMap()
    {
        var map = new Dictionary<long, List<(string, decimal)>>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // pos_item_map.barcode 도 조회 대상에 포함한다(스캔당 수량 1).
        cmd.CommandText = "select product_id, barcode, qty_per_scan from product_barcodes" +
            " union all select product_id, barcode, 1 from pos_item_map where trim(barcode) <> ''";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            long pid = r.GetInt64(0);
            // Trimming makes " 123" and "123" the same code. A code that is empty after trimming
            // is skipped.
            string code = (r.GetString(1) ?? "").Trim();
            if (code.Length == 0) continue;
            if (!map.TryGetValue(pid, out var list)) map[pid] = list = new List<(string, decimal)>();
            // Quantity has a floor of 1: a qty_per_scan of 12 stays 12, while 0 or a negative
            // value becomes 1. The duplicate check compares against the trimmed codes already kept
            // for the same product.
            if (!list.Any(x => x.Item1 == code)) list.Add((code, Math.Max(1m, Dec(r.GetValue(2)))));
        }
        return map;
    }

    /// <summary>거래처별 매입 단가(회계 이력 출처만).</summary>
    public Dictionary<long, (decimal Price, DateTime LastDate)> GetHhtSupplierLastPrices(long partnerId) =>
        GetHhtPartnerPrices(partnerId, TransactionKind.Purchase)
            .Where(kv => !kv.Value.PriceList)
            .ToDictionary(kv => kv.Key, kv => (kv.Value.Price, kv.Value.LastDate));

    /// <summary>파트너별 유효 단가와 그 출처 — 회계의 transaction_items(PriceList=false) 또는
    /// 등록단가표 partner_prices(PriceList=true).</summary>
    public Dictionary<long, (decimal Price, DateTime LastDate, bool PriceList)> GetHhtPartnerPrices(
        long partnerId, TransactionKind kind)
    {
        // The map is filled in two passes, and the second pass overwrites the first for any
        // product present in both.
        var map = new Dictionary<long, (decimal, DateTime, bool)>();
        using var db = Open();
        // 1) 회계 이력: 마지막 거래 단가(날짜 동률이면 행 id — 결정적).
        using (var cmd = db.CreateCommand())
        {
            // row_number keeps one row per product: the latest tx_date, with ties broken by the
            // higher item id. Zero or negative quantity or price and product 0 are excluded.
            // kind.ToString() means the stored kind text must equal the enum name.
            cmd.CommandText = """
                select product_id, unit_price, tx_date from (
                    select ti.product_id, ti.unit_price, t.tx_date,
                           row_number() over (partition by ti.product_id order by t.tx_date desc, ti.id desc) as rn
                    from transaction_items ti
                    join transactions t on t.id = ti.transaction_id
                    where t.kind = $kind and t.partner_id = $partner and ti.product_id > 0 and ti.quantity > 0 and ti.unit_price > 0
                ) where rn = 1
                """;
            cmd.Parameters.AddWithValue("$partner", partnerId);
            cmd.Parameters.AddWithValue("$kind", kind.ToString());
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // tx_date is parsed with invariant culture and reduced to its date part. Text that
                // cannot be parsed becomes DateTime.MinValue instead of failing the read.
                DateTime date = DateTime.TryParse(Convert.ToString(r.GetValue(2), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : DateTime.MinValue;
                map[r.GetInt64(0)] = (Dec(r.GetValue(1)), date, false);
            }
        }
        // 2) 등록단가표 — 기본(grade='') 행만. 같은 상품은 등록단가로 덮어쓴다.
        using (var cmd = db.CreateCommand())
        {
            // Only rows with the default grade '' count. Because these rows overwrite history, a
            // registered price wins even if it is older: a last purchase at 1000 and a list price
            // of 950 return 950 with PriceList true.
            cmd.CommandText = "select product_id, unit_price, updated_at from partner_prices " +
                "where partner_id = $partner and kind = $kind and product_id > 0 and unit_price > 0 and grade = ''";
            cmd.Parameters.AddWithValue("$partner", partnerId);
            cmd.Parameters.AddWithValue("$kind", kind.ToString());
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                DateTime date = DateTime.TryParse(Convert.ToString(r.GetValue(2), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : DateTime.MinValue;
                map[r.GetInt64(0)] = (Dec(r.GetValue(1)), date, true);
            }
        }
        return map;
    }

    /// <summary>상품별 최근 매입단가(거래처 무관 — 미등록 거래처 스캔용 폴백).</summary>
    public Dictionary<long, (decimal Price, long Partner)> GetHhtLastPurchase()
    {
        var map = new Dictionary<long, (decimal, long)>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Same window as GetHhtPartnerPrices but across all partners with kind fixed to
        // 'Purchase'. It returns the partner of each product's latest purchase instead of a date.
        cmd.CommandText = """
            select product_id, unit_price, partner_id from (
                select ti.product_id, ti.unit_price, t.partner_id,
                       row_number() over (partition by ti.product_id order by t.tx_date desc, ti.id desc) as rn
                from transaction_items ti
                join transactions t on t.id = ti.transaction_id
                where t.kind = 'Purchase' and ti.product_id > 0 and ti.quantity > 0 and ti.unit_price > 0
            ) where rn = 1
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read()) map[r.GetInt64(0)] = (Dec(r.GetValue(1)), r.GetInt64(2));
        return map;
    }

    /// <summary>delta 체크용 스탬프 갱신: 해시가 바뀐 상품은 now 로, 유지된 상품은 기존 시각으로. 반환=상품별 changed_at.</summary>
    public Dictionary<long, DateTime> StampHhtItems(IReadOnlyDictionary<long, string> hashes, DateTime now)
    {
        // The result holds one entry for each key in hashes. Stamped products missing from hashes
        // are neither returned nor changed.
        var result = new Dictionary<long, DateTime>();
        using var db = Open();
        EnsureHht(db);
        // All existing stamps are loaded up front and compared in memory, instead of querying once
        // per product.
        var existing = new Dictionary<long, (string Hash, DateTime Changed)>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "select product_id, hash, changed_at from hht_item_stamps";
            using var r = cmd.ExecuteReader();
            while (r.Read()) existing[r.GetInt64(0)] = (r.GetString(1), HhtParse(r.GetString(2)));
        }
        var stale = new List<long>();
        foreach (var (pid, hash) in hashes)
        {
            // The old time is kept only when the hash is unchanged and the stored time parsed. A
            // changed hash, a new product or an unreadable time gets now and is queued for
            // writing. Example: hashes {1:"a", 2:"b"} with stored {1:("a", T0)} gives {1:T0,
            // 2:now}, and only product 2 is written.
            if (existing.TryGetValue(pid, out var e) && e.Hash == hash && e.Changed > DateTime.MinValue)
                result[pid] = e.Changed;
            else
            {
                result[pid] = now;
                stale.Add(pid);
            }
        }
        // In read-only mode changed items still report now but nothing is saved, so later calls
        // keep reporting a fresh now for them.
        if (stale.Count > 0 && !AppMode.ReadOnly)
        {
            // All upserts run in one transaction, and one command is reused by resetting its three
            // parameter values for each product.
            using var tx = db.BeginTransaction();
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert into hht_item_stamps(product_id, hash, changed_at) values(@p, @h, @t)" +
                " on conflict(product_id) do update set hash=excluded.hash, changed_at=excluded.changed_at";
            var pp = cmd.Parameters.Add("@p", SqliteType.Integer);
            var hp = cmd.Parameters.Add("@h", SqliteType.Text);
            var tp = cmd.Parameters.Add("@t", SqliteType.Text);
            // The timestamp is formatted once, so every product stamped in this call shares the
            // same changed_at.
            string ts = HhtTime(now);
            foreach (long pid in stale)
            {
                pp.Value = pid;
                hp.Value = hashes[pid];
                tp.Value = ts;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        return result;
    }
}
