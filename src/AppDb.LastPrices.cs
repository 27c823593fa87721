/*
 * Finds the most recent unit price of a product from two sources, the saved transaction lines
 * (transaction_items joined to transactions) and the transaction_history view, and keeps whichever
 * is dated later. Each lookup matches by product id first and falls back to lines that carry only
 * a name. A partner id of 0 means no partner filter. Purchase cost lookups can fold line
 * commission into the unit price, and a newer group purchase can take the place of the item's own
 * cost. The same partial class also keeps line timestamps across re-saves, lists lines and recent
 * entries, and learns and resolves vendor item aliases, each public method opening its own
 * connection.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Searches across all partners by passing partner id 0, and returns the price together with
    /// its date so callers can compare dates against other sources.
    /// </summary>
    public (decimal Price, DateTime LastDate)? GetItemLastPriceWithDate(long productId, string productName, TransactionKind kind)
    {
        // Trims the name before the blank check, so a whitespace-only name returns null without
        // opening a connection.
        productName = productName.Trim();
        if (productName.Length == 0) return null;

        using var db = Open();

        // transaction_items(전표 원본)와 transaction_history(누적 이력) 모두 조회
        // 둘 중 가장 최근 날짜의 단가 선택 (partner_id 무관)
        var fromTransaction = LastTransactionUnitPrice(db, 0, productId, productName, kind);
        var fromItem = LastHistoryUnitPrice(db, 0, productId, productName, kind);

        // 둘 중 더 최근 날짜 선택
        if (fromItem != null && (fromTransaction == null || fromItem.Value.Date > fromTransaction.Value.Date))
        {
            return (fromItem.Value.Price, fromItem.Value.Date);
        }
        return fromTransaction != null ? (fromTransaction.Value.Price, fromTransaction.Value.Date) : null;
    }

    /// <summary>
    /// Uses the same date rule as GetItemLastPriceWithDate but returns only the price. Commission
    /// applies only to the transaction side, because history rows carry a plain amount.
    /// </summary>
    private static decimal? LastUnitPrice(SqliteConnection db, long partnerId, long productId,
                                          string productName, TransactionKind kind, bool withCommission = false)
    {
        var fromTransaction = LastTransactionUnitPrice(db, partnerId, productId, productName, kind, withCommission);
        var fromItem = LastHistoryUnitPrice(db, partnerId, productId, productName, kind);
        if (fromItem != null && (fromTransaction == null || fromItem.Value.Date > fromTransaction.Value.Date))
            return fromItem.Value.Price;
        return fromTransaction?.Price;
    }

    // 전체가 공유하는 품목 마스터 최신 매입가입니다. 수수료 반영값을 씁니다.
    public decimal? GetItemLastEffectivePurchaseCost(long productId, string productName)
    {
        // A blank name returns null before any query runs.
        productName = productName.Trim();
        if (productName.Length == 0) return null;
        using var db = Open();
        // Partner 0 with commission on: a transaction line with commission yields its effective
        // cost, while a newer history row still yields its raw amount.
        return LastUnitPrice(db, 0, productId, productName, TransactionKind.Purchase, true);
    }

    /// <summary>
    /// A newer group purchase price wins whenever GetGroupNewerPurchasePrice returns one; otherwise
    /// the item's own effective cost is used.
    /// </summary>
    public decimal? GetItemLastEffectivePurchaseCostWithGroup(long productId, string productName)
    {
        var latestGroup = GetGroupNewerPurchasePrice(productId, productName, true);
        return latestGroup ?? GetItemLastEffectivePurchaseCost(productId, productName);
    }

    // 현재 품목보다 새 그룹 매입이 있으면 그룹 단가, 아니면 null
    public decimal? GetGroupNewerPurchasePrice(long productId, string productName, bool withCommission = false)
    {
        // Without a positive product id there is no product to compare groups against, so the
        // lookup stops here.
        if (productId <= 0) return null;
        var product = GetProduct(productId);
        // Passes the product's origin and grade, or empty strings when the product is not found.
        var latestGroup = GetLatestConvertibleGroupPurchaseCost(
            productId, productId, productName, product?.Origin ?? "", "", product?.Grade ?? "", "");
        // Chooses the commission-inclusive or the plain purchase price; 0 stands for no group
        // purchase and is rejected on the next line.
        var latestGroupCost = latestGroup is null ? 0m : withCommission ? latestGroup.EffectiveUnitCost : latestGroup.PurchaseUnitPrice;
        // Returns null when there is no group purchase, when the newest group purchase came from
        // this same product, or when its cost is not positive.
        if (latestGroup is null || latestGroup.SourceProductId == productId || latestGroupCost <= 0) return null;

        // 현재 품목 최신 매입 날짜 확인 (직전 매입이 그룹 최신보다 최근이면 null 반환)
        var itemLastDate = GetItemLastPriceWithDate(productId, productName, TransactionKind.Purchase)?.LastDate;
        // The item's own purchase wins only when it is strictly later than the group purchase; on
        // the same day the group price is returned.
        if (itemLastDate.HasValue && latestGroup.Date < itemLastDate.Value) return null;

        // Rounds to whole units with midpoints away from zero, so 1234.5 becomes 1235.
        return Math.Round(latestGroupCost, 0, MidpointRounding.AwayFromZero);
    }

    private static (decimal Price, DateTime Date)? LastTransactionUnitPrice(SqliteConnection db, long partnerId, long productId,
                                                                             string productName, TransactionKind kind, bool withCommission = false)
    {
        // transaction_items(전표 원본) 조회
        // productName은 기존 history 품목에 대비해 보조 매칭 기준으로만 사용합니다.
        var from = partnerId > 0
            ? "from transactions t cross join transaction_items ti on ti.transaction_id = t.id"
            : "from transaction_items ti join transactions t on t.id = ti.transaction_id";
        var partnerFilter = partnerId > 0 ? " and t.partner_id=@partner_id" : "";
        // These three extra columns become indexes 2, 3 and 4, which ReadEffectiveCostAndDate
        // reads as rate, quantity and commission amount.
        var commissionColumns = withCommission ? ", ti.quantity, coalesce(ti.commission_amount, 0), coalesce(ti.commission_rate, 0)" : "";

        (decimal Price, DateTime Date)? ReadTransaction(string condition)
        {
            using var cmd = db.CreateCommand();
            // Sorting by transaction id and then line id after the date means several purchases on
            // the same day resolve to the most recently inserted line.
            cmd.CommandText = @$"select ti.unit_price, t.tx_date{commissionColumns}
{from}
where t.kind=@kind and {condition}{partnerFilter}
order by t.tx_date desc, t.id desc, ti.id desc limit 1";
            AddParam(cmd, "@kind", kind.ToString());
            // All four parameters are bound on every query even when the condition or partner
            // filter leaves some of them unused.
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@id", productId);
            AddParam(cmd, "@name", productName);
            return withCommission ? ReadEffectiveCostAndDate(cmd) : ReadPriceAndDate(cmd);
        }

        // With no usable product id, only the name can identify the line.
        if (productId <= 0)
        {
            return ReadTransaction("ti.product_name = @name");
        }

        // 1차: product_id로 직접 매칭
        var direct = ReadTransaction("ti.product_id = @id");
        // An id match is returned even when a name-only line is dated later; the name fallback
        // runs only when no line carries this id.
        if (direct != null) return direct;

        // 2차 폴백: product_id 매칭 실패 시, product_id가 없는 줄을 품명으로 찾습니다.
        return ReadTransaction("(ti.product_id is null or ti.product_id = 0) and ti.product_name = @name");
    }

    /// <summary>
    /// Mirrors LastTransactionUnitPrice against transaction_history, but without commission
    /// columns.
    /// </summary>
    private static (decimal Price, DateTime Date)? LastHistoryUnitPrice(SqliteConnection db, long partnerId, long productId,
                                                                         string productName, TransactionKind kind)
    {
        // transaction_history(누적 거래 이력: price_history 위의 뷰, amount = 단가) 조회
        var partnerFilter = partnerId > 0 ? " and ph.partner_id = @partner_id" : "";

        (decimal Price, DateTime Date)? ReadHistory(string condition)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select ph.amount, ph.date from transaction_history ph " +
                              "where ph.kind = @kind and " + condition +
                              partnerFilter +
                              " order by ph.date desc, ph.id desc limit 1";
            AddParam(cmd, "@kind", kind.ToString());
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@id", productId);
            AddParam(cmd, "@name", productName);
            return ReadPriceAndDate(cmd);
        }

        // With no usable product id, only the name can identify the row.
        if (productId <= 0)
        {
            return ReadHistory("ph.product_name = @name");
        }

        // 1차: product_id로 직접 매칭
        var direct = ReadHistory("ph.product_id = @id");
        // As on the transaction side, an id match is returned before any name-only row is
        // considered.
        if (direct != null) return direct;

        // 2차 폴백: product_id 매칭 실패 시, product_id=0이면서 product_name 일치하는 이력 찾기
        return ReadHistory("+ph.product_id = 0 and ph.product_name = @name");
    }

    /// <summary>
    /// Reads the first row only; no row or a null price gives null. The price goes through Convert
    /// so an integer or real column value both become decimal, and the date text is parsed with the
    /// invariant culture.
    /// </summary>
    private static (decimal Price, DateTime Date)? ReadPriceAndDate(SqliteCommand cmd)
    {
        using var reader = cmd.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(0)) return null;
        return (Convert.ToDecimal(reader.GetValue(0), CultureInfo.InvariantCulture),
                DateTime.Parse(reader.GetString(1),
                    CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Expects the column layout built by LastTransactionUnitPrice when commission is on: price,
    /// date, rate, quantity, commission amount.
    /// </summary>
    private static (decimal Price, DateTime Date)? ReadEffectiveCostAndDate(SqliteCommand cmd)
    {
        using var reader = cmd.ExecuteReader();
        if (!reader.Read() || reader.IsDBNull(0)) return null;
        var price = Convert.ToDecimal(reader.GetValue(0), CultureInfo.InvariantCulture);
        var date = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
        var quantity = reader.GetDecimal(3);
        var amount = reader.GetDecimal(4);
        // Lines without commission keep their stored unit price unchanged.
        if (!PurchaseMath.HasCommission(quantity, amount)) return (price, date);
        var effective = PurchaseMath.EffectiveUnitCost(price, reader.GetDecimal(2), quantity, amount);
        // Keeps the effective cost as is when it has at most two decimals, otherwise rounds to
        // whole units; 1234.5 stays 1234.5, while 1234.567 becomes 1235.
        var rounded = decimal.Round(effective, 2, MidpointRounding.AwayFromZero);
        return (rounded == effective ? effective : decimal.Round(effective, 0, MidpointRounding.AwayFromZero),
            date);
    }

    // 스냅샷 기반 타임스탬프 보존
    private static Dictionary<string, Queue<(string Signature, string UpdatedAt)>> SnapshotLines(SqliteConnection db, SqliteTransaction tx, long transactionId)
    {
        // Returns, per line key, a queue of signatures and stored updated_at values in line id
        // order, built inside the caller's transaction before lines are rewritten.
        var result = new Dictionary<string, Queue<(string, string)>>(StringComparer.Ordinal);
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"select coalesce(product_id, 0), product_name, origin, spec, unit, quantity, unit_price, amount, memo, grade,
       commission_vendor_id, commission_rate, coalesce(updated_at, ''), manual_unit_cost
from transaction_items where transaction_id = @id order by id";
        AddParam(cmd, "@id", transactionId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var key = LineKey(reader.GetInt64(0), reader.GetString(1));
            // 일반 줄의 원본 서명입니다. 저장하지 않고 비교 기준으로만 씁니다.
            var sig = string.Join("\u001F", [reader.GetString(2).Trim(), reader.GetString(3).Trim(), reader.GetString(4).Trim(), NormalizeNumber(reader.GetDecimal(5)), NormalizeNumber(reader.GetDecimal(6)), NormalizeNumber(reader.GetDecimal(7)), reader.GetString(8).Trim(), reader.GetString(9).Trim(), reader.GetInt64(10).ToString(CultureInfo.InvariantCulture), NormalizeNumber(reader.GetDecimal(11)), reader.IsDBNull(13) ? "" : NormalizeNumber(reader.GetDecimal(13))]);
            // Duplicate keys share one queue, so repeated lines of the same product are matched to
            // old lines in order.
            if (!result.TryGetValue(key, out var queue)) result[key] = queue = [];
            queue.Enqueue((sig, reader.GetString(12)));
        }
        return result;
    }
    /// <summary>
    /// Drops trailing zeros and keeps at most four decimals, so 1.50 and 1.5 both become "1.5" and
    /// 2.0000 becomes "2".
    /// </summary>
    private static string NormalizeNumber(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Lines with an id key on the id alone, so renaming keeps the key; otherwise the trimmed,
    /// lower-cased name is used, so " Apple " becomes "napple".
    /// </summary>
    private static string LineKey(long productId, string productName) => productId > 0 ? $"p{productId}" : "n" + productName.Trim().ToLowerInvariant();

    // 변경 없는 줄은 이전 시각 유지, 변경된 줄만 now
    private static string ResolveLineTimestamp(Dictionary<string, Queue<(string Signature, string UpdatedAt)>> previous, TransactionLine line, string now)
    {
        // An empty snapshot yields an empty timestamp instead of now.
        if (previous.Count == 0) return "";  // 신규 전표
        var key = LineKey(line.ProductId, line.ProductName);
        // A line whose key was not in the old snapshot, or whose key has more lines than before,
        // counts as changed.
        if (!previous.TryGetValue(key, out var queue) || queue.Count == 0) return now;
        // Dequeuing means each old line can give its timestamp to at most one new line.
        var old = queue.Dequeue();
        var signature = string.Join("\u001F", [line.Origin.Trim(), line.Spec.Trim(), line.Unit.Trim(), NormalizeNumber(line.Quantity), NormalizeNumber(line.UnitPrice), NormalizeNumber(line.Amount), line.Memo.Trim(), line.Grade.Trim(), line.CommissionVendorId.ToString(CultureInfo.InvariantCulture), NormalizeNumber(line.CommissionRate), line.ManualUnitCost.HasValue ? NormalizeNumber(line.ManualUnitCost.Value) : ""]);
        // An exact ordinal match of the signature keeps the old time, and any difference in a
        // field stamps now.
        return string.Equals(old.Signature, signature, StringComparison.Ordinal) ? old.UpdatedAt : now;
    }

    /// <summary>
    /// Returns lines in insertion order; null product id, updated_at, source item, shipper and
    /// corner come back as 0 or empty, and a null manual unit cost stays null.
    /// </summary>
    public List<TransactionLine> GetTransactionItems(long transactionId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = @"select coalesce(product_id, 0), product_code, product_name, origin, spec, unit, quantity, unit_price, amount, memo, grade,
       commission_vendor_id, commission_rate, commission_amount, coalesce(updated_at, ''), coalesce(source_purchase_item_id, 0),
       coalesce(shipper, ''), coalesce(corner, ''), manual_unit_cost
from transaction_items
where transaction_id = @id
order by id";
        AddParam(cmd, "@id", transactionId);
        using var reader = cmd.ExecuteReader();
        var list = new List<TransactionLine>();
        while (reader.Read())
        {
            list.Add(new TransactionLine(
                reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetString(5), reader.GetDecimal(6), reader.GetDecimal(7),
                reader.GetDecimal(8), reader.GetString(9), reader.GetString(10),
                reader.GetInt64(11), reader.GetDecimal(12), reader.GetDecimal(13), reader.GetString(14), reader.GetInt64(15),
                reader.GetString(16), reader.GetString(17),
                reader.IsDBNull(18) ? null : reader.GetDecimal(18)));
        }
        return list;
    }

    /// <summary>
    /// The cut-off is today minus the given days, compared as yyyy-MM-dd text and inclusive; with 7
    /// days, a transaction dated exactly seven days ago is still included.
    /// </summary>
    public List<RecentEntryRow> GetRecentEntries(TransactionKind kind, int days)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The left join keeps transactions with no lines, giving them total 0 and count 0; the
        // inner join on partners leaves out transactions without a matching partner row.
        cmd.CommandText = @"select t.id, t.tx_date, p.name, coalesce(sum(ti.amount), 0), count(ti.id)
from transactions t
join partners p on p.id = t.partner_id
left join transaction_items ti on ti.transaction_id = t.id
where t.kind = @kind and t.tx_date >= @from
group by t.id, t.tx_date, p.name
order by t.tx_date desc, t.id desc";
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@from", DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        var list = new List<RecentEntryRow>();
        while (reader.Read())
        {
            list.Add(new RecentEntryRow(
                reader.GetInt64(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                reader.GetString(2),
                reader.GetDecimal(3),
                reader.GetInt32(4)));
        }
        return list;
    }

    // 학습압축: 공급처 품명 하나에 품목 하나 기억.
    // 같은 공급처 + 품명이면 hit_count만 올리고 최신 product_id로 덮어씀.
    // partner_id=0 은 "모든 공급처"용 전역 폴백.
    public void LearnItemAlias(long partnerId, string rawName, long productId)
    {
        rawName = rawName.Trim();
        // Blank names and non-positive product ids are ignored, so nothing is learned from them.
        if (rawName.Length == 0 || productId <= 0)
        {
            return;
        }

        using var db = Open();
        // A specific partner writes both its own row and the global row with partner 0; partner 0
        // or below writes only the global row.
        var partnerIds = partnerId > 0 ? new[] { partnerId, 0L } : new[] { 0L };
        foreach (var pid in partnerIds)
        {
            using var upsert = db.CreateCommand();
            // The conflict clause relies on a uniqueness rule over partner_id and raw_name, so a
            // repeat overwrites the product id and increments hit_count.
            upsert.CommandText = @"insert into vendor_item_aliases(partner_id, raw_name, product_id, hit_count, updated_at)
values(@partner_id, @raw_name, @product_id, 1, @updated_at)
on conflict(partner_id, raw_name) do update set
    product_id=excluded.product_id,
    hit_count=vendor_item_aliases.hit_count + 1,
    updated_at=excluded.updated_at";
            AddParam(upsert, "@partner_id", pid);
            AddParam(upsert, "@raw_name", rawName);
            AddParam(upsert, "@product_id", productId);
            // Stored as local time in a sortable text form, which GetItemAliases uses for
            // ordering.
            AddParam(upsert, "@updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            upsert.ExecuteNonQuery();
        }
    }

    public long? FindAliasProductId(long partnerId, string rawName)
    {
        rawName = rawName.Trim();
        if (rawName.Length == 0) return null;
        using var db = Open();
        // Partner item options are checked first, only for a specific partner and only when that
        // table exists.
        if (partnerId > 0 && TableExists(db, "co_item_options"))
        {
            using var exact = db.CreateCommand();
            // Spaces are removed on both sides, and the name may match the alias alone or the
            // alias followed by the product spec; limit 2 is enough to detect an ambiguous match.
            exact.CommandText = @"select distinct o.product_id from co_item_options o
join co_items i on i.partner_id=o.partner_id and i.product_id=o.product_id
join products p on p.id=o.product_id and p.is_active=1
where o.partner_id=@p and o.hidden=0 and o.alias<>''
and (replace(o.alias,' ','')=replace(@n,' ','') or replace(o.alias||' '||p.spec,' ','')=replace(@n,' ','')) limit 2";
            AddParam(exact, "@p", partnerId); AddParam(exact, "@n", rawName);
            using var reader = exact.ExecuteReader();
            // Exactly one product returns its id; two different products return null at once,
            // without trying the learned aliases.
            if (reader.Read()) { var id = reader.GetInt64(0); return reader.Read() ? null : id; }
        }
        using var cmd = db.CreateCommand();
        // Sorting partner_id descending puts a partner-specific alias ahead of the global one;
        // aliases pointing at inactive products are skipped.
        cmd.CommandText = @"select a.product_id from vendor_item_aliases a
join products p on p.id = a.product_id and p.is_active = 1
where a.raw_name=@raw_name and (a.partner_id=@partner_id or a.partner_id=0)
order by a.partner_id desc
limit 1";
        AddParam(cmd, "@raw_name", rawName);
        AddParam(cmd, "@partner_id", partnerId);
        var result = cmd.ExecuteScalar();
        return result == null || result == DBNull.Value ? null : Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The left join keeps aliases whose product row no longer exists, showing an empty product
    /// name; newest updates come first.
    /// </summary>
    public List<VendorItemAlias> GetItemAliases()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = @"select a.id, a.partner_id, a.raw_name, a.product_id, coalesce(p.name, ''), a.hit_count, a.updated_at
from vendor_item_aliases a
left join products p on p.id = a.product_id
order by a.updated_at desc, a.id desc";
        using var reader = cmd.ExecuteReader();
        var list = new List<VendorItemAlias>();
        while (reader.Read())
        {
            list.Add(new VendorItemAlias(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.GetInt64(3),
                reader.GetString(4),
                reader.GetInt32(5),
                DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture)));
        }
        return list;
    }

    // 거래처별 품목 최근 단가 조회
    public decimal? GetPartnerItemLastPrice(long partnerId, string productName, TransactionKind kind)
        => GetPartnerItemLastPrice(partnerId, 0, productName, kind);

    /// <summary>
    /// Requires a positive partner id, so unlike the item lookup there is no cross-partner
    /// fallback. A product id of 0, as the name-only overload passes, restricts matching to the
    /// name.
    /// </summary>
    public decimal? GetPartnerItemLastPrice(long partnerId, long productId, string productName, TransactionKind kind)
    {
        productName = productName.Trim();
        if (partnerId <= 0 || productName.Length == 0) return null;

        using var db = Open();
        // 이미 저장한 전표 원본 + 누적 history를 모두 조회하여 최신 날짜 선택
        return LastUnitPrice(db, partnerId, productId, productName, kind);
    }

    /// <summary>
    /// Lists stored partner prices for one kind, sorted by product name and then grade, with each
    /// row mapped by ReadPartnerPrice.
    /// </summary>
    public List<PartnerPrice> GetPartnerPrices(long partnerId, TransactionKind kind)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = @"select id, partner_id, product_id, product_name, spec, grade, unit, unit_price, kind, memo, updated_at
from partner_prices
where partner_id = @partner_id and kind = @kind
order by product_name, grade";
        AddParam(cmd, "@partner_id", partnerId);
        AddParam(cmd, "@kind", kind.ToString());
        using var reader = cmd.ExecuteReader();
        var list = new List<PartnerPrice>();
        while (reader.Read())
        {
            list.Add(ReadPartnerPrice(reader));
        }
        return list;
    }
}
