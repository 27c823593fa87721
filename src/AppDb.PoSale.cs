/*
 * Stores and looks up data for purchase-order-driven sales drafts on a SQLite database, with one
 * connection opened per call. ImportPoSaleDraft records each order's revision and open version in
 * po_sale_imports and decides whether an incoming scan replaces the linked auto_scan_items row or
 * gets a new one. Product links from a peer's remote item keys to local products are stored under
 * a scope string chosen by PoProductScopes: either "account:{partnerId}:{digits}" or the bare
 * business-number digits. The rest are helpers for barcodes, POS/PDA fix logs, a price-history
 * table that is idempotent per (source, source_key), and a steady-shipper suggestion.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Returns the saved scan id, or 0 when the order's revision or open version is not newer than
    /// what is stored; nothing is written in that case, because the early returns happen before the
    /// commit.
    /// </summary>
    internal long ImportPoSaleDraft(string orderId, int rev, AutoScanItem scan, int openVer = 0)
    {
        using var db = Open();
        EnsurePoSaleSchema(db);
        using var tx = db.BeginTransaction();
        long existing = 0;
        int currentRev = 0;
        int currentOpenVer = 0;
        // Reads the previous import for this order inside the transaction so the check and the
        // upsert below see the same state; an unknown order leaves all three values at 0.
        using (var find = db.CreateCommand())
        {
            find.Transaction = tx;
            find.CommandText = "select rev, scan_id, open_ver from po_sale_imports where order_id=@id";
            AddParam(find, "@id", orderId);
            using var reader = find.ExecuteReader();
            if (reader.Read())
            {
                currentRev = reader.GetInt32(0);
                existing = reader.GetInt64(1);
                currentOpenVer = reader.GetInt32(2);
            }
        }
        // A positive rev must be strictly higher than the stored one: stored 2 with incoming 2
        // returns 0, incoming 3 goes on.
        if (rev > 0)
        {
            if (rev <= currentRev) return 0;
        }
        else
        {
            // rev가 없는 주문최초(열기)는 오픈 버전이 오를 때만 신규로 본다.
            if (openVer <= 0 || openVer <= currentOpenVer) return 0;
            // An order already imported by revision but never opened (stored open_ver 0) ignores a
            // first open (openVer 1). Example: currentRev 3, currentOpenVer 0, openVer 1 returns
            // 0.
            if (currentRev > 0 && currentOpenVer == 0 && openVer == 1) return 0;
        }
        var existingStatus = "";
        // The status of the scan row linked to this order decides below whether that row is
        // reused.
        if (existing > 0)
        {
            using var st = db.CreateCommand();
            st.Transaction = tx;
            st.CommandText = "select status from auto_scan_items where id=@id";
            AddParam(st, "@id", existing);
            existingStatus = Convert.ToString(st.ExecuteScalar()) ?? "";
        }
        // The old row is reused only while it is in one of the three listed states (scan done,
        // waiting, failed); any other status, including a saved one, gives 0 so the linked row is
        // not passed in.
        var useExisting = existingStatus is "스캔완료" or "대기" or "실패" ? existing : 0;
        // A newer revision arriving after the linked scan was already saved gets a note appended
        // to its memo, unless the memo already carries one of the two marker phrases.
        if (rev > 0 && existingStatus == "저장완료"
            && !scan.Memo.Contains("추가 주문", StringComparison.Ordinal)
            && !scan.Memo.Contains("줄어든 품목", StringComparison.Ordinal))
            scan = scan with { Memo = scan.Memo + " · 기존 매출 저장 후 수정 회신: 차이 확인 필요" };
        // The id in the copied record carries the reuse decision made above into SaveAutoScanItem,
        // which shares this connection and transaction.
        long scanId = SaveAutoScanItem(db, tx, scan with { Id = useExisting });
        // An open-only import keeps the stored revision, and the open version never goes down:
        // stored 4 with incoming 0 stays 4.
        int savedRev = rev > 0 ? rev : currentRev;
        int savedOpenVer = Math.Max(currentOpenVer, openVer);
        using (var save = db.CreateCommand())
        {
            save.Transaction = tx;
            // One row per order_id; the upsert overwrites rev, scan_id and open_ver together.
            save.CommandText = "insert into po_sale_imports(order_id,rev,scan_id,open_ver) values(@id,@rev,@scan,@ov) on conflict(order_id) do update set rev=excluded.rev,scan_id=excluded.scan_id,open_ver=excluded.open_ver";
            AddParam(save, "@id", orderId);
            AddParam(save, "@rev", savedRev);
            AddParam(save, "@scan", scanId);
            AddParam(save, "@ov", savedOpenVer);
            save.ExecuteNonQuery();
        }
        tx.Commit();
        return scanId;
    }

    /// <summary>
    /// Returns link scopes in lookup order, account scope first. Example: digits 1234567890 with
    /// one store account of id 7, and only one store partner holding that number, gives
    /// ["account:7:1234567890", "1234567890"].
    /// </summary>
    private List<string> PoProductScopes(string peerBiz, long partnerId)
    {
        peerBiz = PoSaleDraft.Digits(peerBiz);
        var accounts = GetPartnerAccounts(PartnerKind.Store, peerBiz);
        // With no partner chosen, a single account for the number is picked automatically.
        if (partnerId == 0 && accounts.Count == 1) partnerId = accounts[0].Id;
        // A chosen partner must be one of the accounts for this number, otherwise an exception is
        // thrown.
        if (partnerId > 0 && !accounts.Any(p => p.Id == partnerId))
            throw new InvalidOperationException("선택한 매출 관리처의 사업자번호를 확인하세요.");
        // Several accounts and no choice is ambiguous, so no scope is returned; readers then find
        // nothing and SavePoProductLink refuses.
        if (partnerId == 0 && accounts.Count > 1) return new List<string>();
        var scopes = new List<string>();
        if (partnerId > 0) scopes.Add($"account:{partnerId}:{peerBiz}");
        // The bare number is a scope only while at most one store partner carries it.
        if (GetPartners(PartnerKind.Store).Count(p => PoSaleDraft.Digits(p.BusinessNumber) == peerBiz) <= 1)
            scopes.Add(peerBiz);
        return scopes;
    }

    /// <summary>
    /// Tries each scope in order and returns the first match, so an account-scoped link hides a
    /// bare-number link for the same remote key.
    /// </summary>
    internal PoProductLink? GetPoProductLink(string peerBiz, string remoteKey, long partnerId = 0)
    {
        using var db = Open();
        EnsurePoSaleSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select product_id,factor,remote_signature,local_signature from po_product_links where peer_biz=@b and remote_key=@k";
        foreach (var scope in PoProductScopes(peerBiz, partnerId))
        {
            // The command is reused across scopes, so its parameters are cleared before each run.
            cmd.Parameters.Clear();
            AddParam(cmd, "@b", scope);
            AddParam(cmd, "@k", remoteKey);
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
                return new PoProductLink(rd.GetInt64(0), decimal.Parse(rd.GetString(1), CultureInfo.InvariantCulture), rd.GetString(2), rd.GetString(3));
        }
        return null;
    }

    internal HashSet<string> GetPoLinkedBizNumbers()
    {
        using var db = Open();
        EnsurePoSaleSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select distinct peer_biz from po_product_links";
        using var rd = cmd.ExecuteReader();
        var set = new HashSet<string>();
        while (rd.Read())
        {
            string digits = PoSaleDraft.Digits(rd.GetString(0));
            // Keeping the last ten digits maps both scope forms to the business number:
            // "account:7:1234567890" reduces to digits 71234567890, and its last ten are
            // 1234567890. Scopes shorter than ten digits are left out.
            if (digits.Length >= 10) set.Add(digits.Substring(digits.Length - 10));
        }
        return set;
    }

    internal List<(string, string)> GetPoRemoteItems(string peerBiz, long partnerId = 0)
    {
        using var db = Open();
        EnsurePoSaleSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select remote_key,remote_signature from po_product_links where peer_biz=@b";
        var items = new List<(string, string)>();
        // The bare number is always added, so its links are listed even when PoProductScopes
        // leaves it out or returns nothing; Distinct stops it from being queried twice.
        foreach (var scope in PoProductScopes(peerBiz, partnerId).Append(PoSaleDraft.Digits(peerBiz)).Distinct())
        {
            cmd.Parameters.Clear();
            AddParam(cmd, "@b", scope);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var key = rd.GetString(0);
                // The first row seen for a key wins, so the signature from the earlier scope is
                // kept.
                if (!items.Any(i => i.Item1 == key)) items.Add((key, rd.GetString(1)));
            }
        }
        return items;
    }

    /// <summary>
    /// Copies every bare-number link into the account scope of the one other store partner with the
    /// same number. Once a second store partner shares the number, PoProductScopes stops using the
    /// bare scope, and this copy keeps the existing links reachable for the first partner.
    /// </summary>
    private void PreservePoProductAccount(SqliteConnection db, Partner partner)
    {
        if (partner.Kind != PartnerKind.Store) return;
        string biz = PoSaleDraft.Digits(partner.BusinessNumber);
        if (biz.Length != 10) return;
        var candidates = GetPartners(PartnerKind.Store).Where(p => PoSaleDraft.Digits(p.BusinessNumber) == biz).ToList();
        // Runs only when exactly one store partner has this number and it is not the given
        // partner.
        if (candidates.Count != 1 || candidates[0].Id == partner.Id) return;
        EnsurePoSaleSchema(db);
        using var cmd = db.CreateCommand();
        // Insert-or-ignore keeps any account-scoped row that already exists for a remote key.
        cmd.CommandText = "insert or ignore into po_product_links(peer_biz,remote_key,remote_signature,product_id,local_signature,factor) select @key,remote_key,remote_signature,product_id,local_signature,factor from po_product_links where peer_biz=@biz";
        AddParam(cmd, "@key", $"account:{candidates[0].Id}:{biz}");
        AddParam(cmd, "@biz", biz);
        cmd.ExecuteNonQuery();
    }

    internal void SavePoProductLink(string peerBiz, GeminiScanLine remote, Product? local, decimal factor, long partnerId = 0)
    {
        AppMode.EnsureWritable();
        // The factor must lie between 0.000001 and 1000000 with no more than six decimals: 0.5
        // passes, 1.2345678 fails rounding and is rejected.
        if (PoSaleDraft.Digits(peerBiz).Length != 10 || remote.RemoteKey.Length == 0
            || factor < 0.000001m || factor > 1000000m || decimal.Round(factor, 6) != factor)
            throw new InvalidOperationException("품목 연결과 환산 수량을 확인해 주세요.");
        // An empty scope list means the partner cannot be resolved, so saving is refused.
        var scopes = PoProductScopes(peerBiz, partnerId);
        if (scopes.Count == 0)
            throw new InvalidOperationException("같은 사업자번호의 관리 거래처를 먼저 선택하세요.");
        using var db = Open();
        EnsurePoSaleSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "insert into po_product_links(peer_biz,remote_key,remote_signature,product_id,local_signature,factor) values(@p,@k,@r,@i,@l,@f) on conflict(peer_biz,remote_key) do update set remote_signature=excluded.remote_signature,product_id=excluded.product_id,local_signature=excluded.local_signature,factor=excluded.factor";
        // The first scope is written, which is the account scope whenever a partner was resolved
        // and the bare number otherwise.
        AddParam(cmd, "@p", scopes[0]);
        AddParam(cmd, "@k", remote.RemoteKey); AddParam(cmd, "@r", PoSaleDraft.Signature(remote.Name, remote.Spec, remote.Unit));
        // A null local product stores product id 0 and an empty local signature.
        AddParam(cmd, "@i", local?.Id ?? 0); AddParam(cmd, "@l", local == null ? "" : PoSaleDraft.Signature(local.Name, local.Spec, local.Unit));
        // Invariant text keeps the exact decimal value for the decimal.Parse in GetPoProductLink.
        AddParam(cmd, "@f", factor.ToString(CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps each product to at most eight single-quantity barcodes; products without such a barcode
    /// are absent from the map.
    /// </summary>
    internal Dictionary<long, string[]> PoEntryBarcodes()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // qty_per_scan=1 만 입고 바코드로 쓴다.
        cmd.CommandText = "select product_id,barcode from product_barcodes where qty_per_scan=1 order by product_id,barcode";
        var rows = new List<(long Product, string Barcode)>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) rows.Add((rd.GetInt64(0), rd.GetString(1)));
        // Because of the ORDER BY, the eight kept are the lowest barcodes in text order.
        return rows.GroupBy(x => x.Product).ToDictionary(g => g.Key, g => g.Select(x => x.Barcode).Take(8).ToArray());
    }

    /// <summary>
    /// 수정 진단용: pos_sent_logs의 seq 구간(seq_from, seq_to) 목록. 최근 로그 우선으로 최대 2000건.
    /// </summary>
    public List<(long from, long to)> GetPosSentSeqRangesForDiag()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Rows with a non-positive start or with an end before the start are left out.
        cmd.CommandText = "select seq_from, seq_to from pos_sent_logs where seq_from > 0 and seq_to >= seq_from order by id desc limit 2000";
        using var rd = cmd.ExecuteReader();
        var rows = new List<(long, long)>();
        while (rd.Read()) rows.Add((rd.GetInt64(0), rd.GetInt64(1)));
        return rows;
    }

    /// <summary>
    /// PDA로 수정한 거래 1건을 고치기 전 스냅샷(JSON)과 함께 pos_pda_fix_logs에 보관한다.
    /// </summary>
    public void SavePosPdaFixLog(long transactionId, PdaGroup group, bool isReturn, string beforeJson, string summary)
    {
        using var db = Open();
        // The table is created if missing on every call, in the same command as the insert.
        using var cmd = db.CreateCommand(); cmd.CommandText =
            @"create table if not exists pos_pda_fix_logs (
    id integer primary key autoincrement,
    transaction_id integer not null default 0,
    sup_code integer not null default 0,
    pht_day integer not null default 0,
    pht_time integer not null default 0,
    inout text not null default 'P',
    before_json text not null default '',
    summary text not null default '',
    fixed_at text not null default ''
);
insert into pos_pda_fix_logs(transaction_id, sup_code, pht_day, pht_time, inout, before_json, summary, fixed_at)
values(@tx, @sup, @day, @time, @io, @before, @summary, @now);";
        AddParam(cmd, "@tx", transactionId); AddParam(cmd, "@sup", group.Supplier); AddParam(cmd, "@day", group.Day); AddParam(cmd, "@time", group.Time);
        // Returns are logged with inout R and everything else with P; fixed_at is local time text.
        AddParam(cmd, "@io", isReturn ? "R" : "P"); AddParam(cmd, "@before", beforeJson); AddParam(cmd, "@summary", summary); AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reports whether the transaction appears in hht_batches under a batch key starting with
    /// "pos:".
    /// </summary>
    public bool IsPosPdaImportedTx(long txId)
    {
        if (txId <= 0) return false;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Checks that the table exists first, so a database without hht_batches answers false
        // instead of failing.
        cmd.CommandText = "select count(*) from sqlite_master where type='table' and name='hht_batches'";
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) return false;
        cmd.CommandText = "select count(*) from hht_batches where tx_id = @tx and batch_key like 'pos:%'";
        AddParam(cmd, "@tx", txId);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// 상품의 바코드 목록: 바코드 사전 + pos_item_map에 적힌 바코드를 합침.
    /// </summary>
    public List<string> GetAllBarcodesOfProduct(long productId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // UNION removes duplicate raw barcodes across both tables; null and blank values are
        // skipped and the rest trimmed.
        cmd.CommandText = @"select barcode from product_barcodes where product_id = @p
union
select barcode from pos_item_map where product_id = @p";
        AddParam(cmd, "@p", productId);
        var list = new List<string>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) { if (!rd.IsDBNull(0) && rd.GetString(0).Trim().Length > 0) list.Add(rd.GetString(0).Trim()); }
        return list;
    }

    public int CountPosPdaFixLogs()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Gives 0 when the log table was never created, since only SavePosPdaFixLog creates it.
        cmd.CommandText = "select count(*) from sqlite_master where type='table' and name='pos_pda_fix_logs'";
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) return 0;
        cmd.CommandText = "select count(*) from pos_pda_fix_logs"; return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Creates the price-history table; unique(source, source_key) makes the insert-or-ignore in
    /// AddPriceHistory skip repeats. The transaction_history view exposes unit_price under the
    /// column name amount.
    /// </summary>
    private static void InitializePriceHistory(SqliteConnection db) => Execute(db, """
create table if not exists price_history (
    id integer primary key,
    source text not null,
    source_key text not null,
    kind text not null,
    tx_date text not null,
    partner_id integer not null default 0,
    partner_name text not null default '',
    product_id integer not null default 0,
    product_name text not null default '',
    unit text not null default '',
    origin text not null default '',
    quantity real not null default 0,
    unit_price real not null default 0,
    amount real not null default 0,
    created_at text not null,
    unique(source, source_key)
);
create index if not exists ix_price_history_product on price_history(product_id, kind, tx_date);
create index if not exists ix_price_history_partner_product on price_history(partner_id, product_id, kind, tx_date);
create index if not exists ix_price_history_name on price_history(product_name, kind, tx_date);
create view if not exists transaction_history as
select id, kind, tx_date as date, partner_id, product_id, product_name, unit_price as amount from price_history;
""");

    /// <summary>
    /// 단가 이력을 넣는다(INSERT OR IGNORE) — 같은 source+source_key는 두 번째부터 건너뛰어
    /// 여러 번 불러와도 안전하다. 반환값은 실제로 추가된 행 수.
    /// </summary>
    public int AddPriceHistory(string source, IEnumerable<PriceHistoryRow> rows)
    {
        if (string.IsNullOrWhiteSpace(source))
            throw new ArgumentException("단가 이력 출처(source)가 비었습니다.", nameof(source));
        // The rows are enumerated once into a list and every row is checked before any write, so
        // one bad row stops the whole batch with nothing saved.
        var list = rows.ToList();
        foreach (var r in list)
        {
            if (!IsPriceHistoryKind(r.Kind))
                throw new ArgumentException($"단가 이력 구분은 Sale/Purchase 만 됩니다: '{r.Kind}'", nameof(rows));
            if (string.IsNullOrWhiteSpace(r.SourceKey))
                throw new ArgumentException("단가 이력 원본키(SourceKey)가 비었습니다.", nameof(rows));
        }
        // An empty batch returns 0 without opening the database.
        if (list.Count == 0) return 0;
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        int added = 0;
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var sql = db.CreateCommand();
        sql.Transaction = tx;
        sql.CommandText = """
insert or ignore into price_history(source, source_key, kind, tx_date, partner_id, partner_name,
    product_id, product_name, unit, origin, quantity, unit_price, amount, created_at)
values(@source, @key, @kind, @date, @partner_id, @partner_name,
    @product_id, @product_name, @unit, @origin, @quantity, @unit_price, @amount, @now)
""";
        var ps = sql.Parameters.Add("@source", SqliteType.Text);
        var pk = sql.Parameters.Add("@key", SqliteType.Text);
        var pKind = sql.Parameters.Add("@kind", SqliteType.Text);
        var pd = sql.Parameters.Add("@date", SqliteType.Text);
        var pPartnerId = sql.Parameters.Add("@partner_id", SqliteType.Integer);
        var pPartnerName = sql.Parameters.Add("@partner_name", SqliteType.Text);
        var pProductId = sql.Parameters.Add("@product_id", SqliteType.Integer);
        var pProductName = sql.Parameters.Add("@product_name", SqliteType.Text);
        var pUnit = sql.Parameters.Add("@unit", SqliteType.Text);
        var pOrigin = sql.Parameters.Add("@origin", SqliteType.Text);
        var pQty = sql.Parameters.Add("@quantity", SqliteType.Real);
        var pUnitPrice = sql.Parameters.Add("@unit_price", SqliteType.Real);
        var pAmount = sql.Parameters.Add("@amount", SqliteType.Real);
        var pNow = sql.Parameters.Add("@now", SqliteType.Text);
        ps.Value = source.Trim();
        pNow.Value = now;
        // One prepared command serves every row; only the per-row parameter values change, and all
        // rows share the same created_at.
        sql.Prepare();
        foreach (var r in list)
        {
            // Keys are trimmed, so " A1" and "A1" from the same source count as the same row.
            pk.Value = r.SourceKey.Trim();
            // Kind is stored as exactly Sale or Purchase: " sale" becomes Sale.
            pKind.Value = NormalizePriceHistoryKind(r.Kind);
            pd.Value = r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Negative ids are stored as 0.
            pPartnerId.Value = Math.Max(0, r.PartnerId);
            pPartnerName.Value = (r.PartnerName ?? "").Trim();
            pProductId.Value = Math.Max(0, r.ProductId);
            pProductName.Value = (r.ProductName ?? "").Trim();
            pUnit.Value = (r.Unit ?? "").Trim();
            pOrigin.Value = (r.Origin ?? "").Trim();
            pQty.Value = r.Quantity;
            pUnitPrice.Value = r.UnitPrice;
            pAmount.Value = r.Amount;
            added += sql.ExecuteNonQuery(); // OR IGNORE — 중복이면 0
        }
        tx.Commit();
        // The data version is bumped only when at least one row was actually added.
        if (added > 0) BumpDataVersion();
        return added;
    }

    /// <summary>단가 이력을 source별로 비운다.</summary>
    public int ClearPriceHistory(string source)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from price_history where source = @source";
        // A null source is treated as an empty string, and the version is bumped only if something
        // was deleted.
        AddParam(cmd, "@source", (source ?? "").Trim());
        int n = cmd.ExecuteNonQuery();
        if (n > 0) BumpDataVersion();
        return n;
    }

    /// <summary>단가 이력 건수 — source별, 또는(null) 전체.</summary>
    public int CountPriceHistory(string? source = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The same parameter serves both the null test and the equality, so one query counts all
        // rows or one source.
        cmd.CommandText = "select count(*) from price_history where @source is null or source = @source";
        AddParam(cmd, "@source", source?.Trim());
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Trims and ignores case; null or any other word is rejected.
    /// </summary>
    private static bool IsPriceHistoryKind(string? kind) =>
        string.Equals(kind?.Trim(), "Sale", StringComparison.OrdinalIgnoreCase)
        || string.Equals(kind?.Trim(), "Purchase", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything not equal to Sale becomes Purchase, so it relies on IsPriceHistoryKind having
    /// passed first.
    /// </summary>
    private static string NormalizePriceHistoryKind(string kind) =>
        string.Equals(kind.Trim(), "Sale", StringComparison.OrdinalIgnoreCase) ? "Sale" : "Purchase";

    /// <summary>
    /// 정착 택배사 추천 — 이 거래처의 이 상품 최근 매입 3건이 모두 같은
    /// 택배사면 그 이름, 아니면 "".
    /// </summary>
    public string GetSteadyShipper(long partnerId, long productId)
    {
        // Non-positive ids return "" without a query.
        if (partnerId <= 0 || productId <= 0) return "";
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Only purchase lines with positive quantity and a non-blank shipper count, newest date
        // first and then newest line.
        cmd.CommandText = @"select trim(ti.shipper)
from transaction_items ti
join transactions t on t.id = ti.transaction_id
where t.kind = 'Purchase' and t.partner_id = @partner and ti.product_id = @pid
  and ti.quantity > 0 and trim(coalesce(ti.shipper, '')) <> ''
order by t.tx_date desc, ti.id desc
limit 3";
        AddParam(cmd, "@partner", partnerId);
        AddParam(cmd, "@pid", productId);
        var names = new List<string>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) names.Add(rd.GetString(0));
        // All fetched names must match ignoring case, and the newest spelling is returned: A, a, A
        // gives A. One or two matching lines are enough, because the count is not checked.
        return names.Count > 0 && names.All(n => n.Equals(names[0], StringComparison.OrdinalIgnoreCase))
            ? names[0] : "";
    }
}
