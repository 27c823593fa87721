/*
 * Stores, reads and previews per-line VAT results for transaction items, and also holds unrelated
 * data helpers. SnapshotLineVat runs inside the caller's SQLite transaction. It reads a
 * transaction's items and turns each into a LineVatRules input. Returned products borrow the tax
 * rate of the latest earlier matching line. It then computes results with LineVatRules.Compute, or
 * with VatPolicy.ExemptAll for an exempt partner's sales, and writes vat_kind, vat_supply and
 * vat_tax back. Snapshots travel in the trash JSON payload and return through the static
 * _restoreLineVats field, which SaveTransactionWithLineVats sets around SaveTransaction and
 * ApplyRestoredLineVat reads and clears. The remaining methods total products per period, count
 * payments, and keep a lazily created money helper queue of JSON rows.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace JalvaTec;

internal sealed partial class AppDb
{
    #region 2026.07.03 — 이 거래의 줄별 부가세판을 기록에 그대로 붙인다. 판은 확정 순간에 한 번만 만들고, 기록에는 져장된 판을 그대로 부어 넣는다. (조회와 표시는 이 판을 읽을 뿐 다시 폰사하지 않는다.)

    /// <summary>2026.07.03 — 이 거래의 줄별 부가세판을 기록에 그대로 붙인다. 판은 확정 순간에 한 번만 만들고, 기록에는 져장된 판을 그대로 부어 넣는다. (조회와 표시는 이 판을 읽을 뿐 다시 폰사하지 않는다.)</summary>
    private static void SnapshotLineVat(SqliteConnection db, SqliteTransaction tx, long transactionId,
        IReadOnlyDictionary<long, bool>? keep = null, bool onlyMissing = false, IReadOnlyDictionary<string, bool>? keepByName = null)
    {
        string kind = ""; string date = ""; long partnerId = 0;
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "select kind, partner_id, tx_date from transactions where id=@id";
            AddParam(c, "@id", transactionId);
            using var r = c.ExecuteReader();
            // A missing transaction id is a silent no-op, so no item is touched.
            if (!r.Read()) return;
            kind = r.GetString(0); partnerId = r.GetInt64(1); date = r.GetString(2);
        }

        // NeedKind is true when the item has no stored vat_kind yet. Items are ordered by id, so
        // lines[i], inputs[i] and results[i] always describe the same item.
        var lines = new List<(long Id, long ProductId, string Name, decimal Qty, decimal Amount, bool Taxable, string Category, bool NeedKind)>();
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            // vat_kind is null에 해당하는 줄(새로 적힌 줄)만 값을 채운다. 기재된 줄은 다시 폰사하지 않아 다른 거래가 바뀌어도 그대로 남는다.
            c.CommandText =
                "select i.id, coalesce(i.product_id, 0), i.product_name, i.quantity, i.amount, coalesce(p.is_taxable, 0), coalesce(p.category, ''), i.vat_kind is null\r\n"
              + "from transaction_items i left join products p on p.id = i.product_id\r\n"
              + "where i.transaction_id = @id order by i.id";
            AddParam(c, "@id", transactionId);
            using var r = c.ExecuteReader();
            while (r.Read())
                lines.Add((r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4), r.GetInt64(5) == 1L, r.GetString(6), r.GetInt64(7) == 1L));
        }
        // With no items there is nothing to compute or write.
        if (lines.Count == 0) return;

        var inputs = new List<LineVatRules.Input>(lines.Count);
        foreach (var l in lines)
        {
            // A line counts as a VAT line only if its name passes IsVatLineName and it is either
            // free-typed (no product) or a product in the "부대비용" category. Any other product with
            // such a name is treated as an ordinary line.
            bool isVatLine = LineVatRules.IsVatLineName(l.Name) && (l.ProductId == 0 || l.Category == "부대비용");
            bool taxable = l.Taxable;
            // The keep map, looked up by product id, wins. keepByName applies only to free-typed
            // lines or products missing from keep, and matches on the trimmed name. Otherwise the
            // product's is_taxable flag is used, which is 0 when there is no product row.
            if (keep != null && l.ProductId > 0 && keep.TryGetValue(l.ProductId, out var kept)) taxable = kept; // 이번 입력판에서 기재된 줄은 이전 저장값을 유지한다
            else if (keepByName != null && (l.ProductId == 0 || keep == null || !keep.ContainsKey(l.ProductId)) && keepByName.TryGetValue(l.Name.Trim(), out var keepedT)) taxable = keepedT; // 직접 적은 줄은 같은 이름의 직전 저장값을 이어 간다
            decimal? unit = null;
            // Only negative-quantity product lines (returns) look up a prior line. VAT lines and
            // free-typed returns skip this and keep the taxable value chosen above.
            if (!isVatLine && l.Qty < 0 && l.ProductId > 0)
            {
                // 같은 거래처·같은 물건의 직전 줄 부가세 판을 끌어온다
                using var c = db.CreateCommand();
                c.Transaction = tx;
                // Finds the newest positive-quantity line for the same product, kind and partner
                // that already has a vat_kind. It must come from another transaction dated on or
                // before this one, and ties on the same date go to the highest item id.
                c.CommandText =
                    "select i.vat_kind, i.amount, i.vat_tax, t.tx_date, i.id\r\n"
                  + "from transaction_items i join transactions t on t.id = i.transaction_id\r\n"
                  + "where i.product_id = @pid and t.kind = @kind and t.partner_id = @partner and i.quantity > 0\r\n"
                  + "  and i.vat_kind is not null and t.id <> @tid and t.tx_date <= @date\r\norder by t.tx_date desc, i.id desc limit 1";
                AddParam(c, "@pid", l.ProductId);
                AddParam(c, "@kind", kind);
                AddParam(c, "@partner", partnerId);
                AddParam(c, "@tid", transactionId);
                AddParam(c, "@date", date);
                using var r = c.ExecuteReader();
                if (r.Read())
                {
                    int pKind = r.GetInt32(0);
                    // When a prior line is found, its stored kind decides taxability and overrides
                    // both keep maps.
                    taxable = LineVatRules.IsTaxableKind(pKind);
                    decimal pAmount = r.GetDecimal(1);
                    decimal? cReturned = null;
                    // A unit rate is taken only for kind 1, which ReadLineVats uses for taxable
                    // products, with a nonzero amount and a stored tax. This guard keeps the
                    // division below from dividing by zero.
                    if (pKind == 1 && pAmount != 0 && !r.IsDBNull(2))
                    {
                        decimal pTax = r.GetDecimal(2);
                        // The rate is tax per amount. For example, a prior line of 11000 with tax
                        // 1000 gives 1000/11000, about 0.0909.
                        unit = pTax / pAmount;
                        // 그 줄 이후에 이미 돌려준 줄들을 합쳐, 합계가 원래 줄과 맞으면 남은 세액만큼으로 자른다 — 같은 날 안의 순서는 i.id로 가른다
                        using var g = db.CreateCommand();
                        g.Transaction = tx;
                        // Sums the kind-1 returns of the same product made after the original line
                        // (a later date, or the same date with a larger item id), up to this
                        // transaction's date and excluding this transaction.
                        g.CommandText =
                            "select coalesce(sum(i.amount), 0), coalesce(sum(i.vat_tax), 0)\r\n"
                          + "from transaction_items i join transactions t on t.id = i.transaction_id\r\n"
                          + "where i.product_id = @pid and t.kind = @kind and t.partner_id = @partner and i.quantity < 0\r\n"
                          + "  and i.vat_kind = @included and t.id <> @tid and t.tx_date <= @date\r\n"
                          + "  and (t.tx_date > @odate or (t.tx_date = @odate and i.id > @oid))";
                        AddParam(g, "@pid", l.ProductId);
                        AddParam(g, "@kind", kind);
                        AddParam(g, "@partner", partnerId);
                        AddParam(g, "@tid", transactionId);
                        AddParam(g, "@date", date);
                        AddParam(g, "@odate", r.GetString(3));
                        AddParam(g, "@oid", r.GetInt64(4));
                        AddParam(g, "@included", 1);
                        using var x = g.ExecuteReader();
                        // The cap applies only when earlier returns plus this line exactly cancel
                        // the original amount. Example: original 11000 with tax 1000, an earlier
                        // return of -5500 with tax -500, and this line -5500. Then -5500 + -5500 =
                        // -11000, so cReturned = -(1000 - 500) = -500, and the total returned tax
                        // equals the original 1000.
                        if (x.Read() && x.GetDecimal(0) + l.Amount == -pAmount)
                            cReturned = -(pTax + x.GetDecimal(1)); // 한도를 넘기지 않도록 이미 돌려준 세액을 뺀 만큼으로 자른다
                    }
                    // continue skips the generic add below, so each line adds exactly one input
                    // and inputs stay aligned with lines.
                    inputs.Add(new LineVatRules.Input(l.Amount, taxable, isVatLine, unit, cReturned));
                    continue;
                }
            }
            // Reached by non-returns, VAT lines, free-typed returns and returns with no prior
            // match. unit is null for all of these.
            inputs.Add(new LineVatRules.Input(l.Amount, taxable, isVatLine, unit, null));
        }
        // 2026.07.13 — 면세 매출로 판정된 거래처의 매출은 전체 줄을 면세로 저장한다
        var results = kind == "Sale" && PartnerIssuers.ExemptSale(db, tx, partnerId)
            ? VatPolicy.ExemptAll(inputs)
            : LineVatRules.Compute(inputs);
        // results is read by the same index as lines, relying on one result per input.
        for (int i = 0; i < lines.Count; i++)
        {
            // With onlyMissing, results are still computed from every line, but only lines whose
            // vat_kind was null are updated.
            if (onlyMissing && !lines[i].NeedKind) continue; // 2026.07.08 — 판이 이미 적힌 줄은 건드리지 않는다
            using var u = db.CreateCommand();
            u.Transaction = tx;
            u.CommandText = "update transaction_items set vat_kind=@k, vat_supply=@s, vat_tax=@t where id=@id";
            AddParam(u, "@k", results[i].Kind); AddParam(u, "@s", results[i].Supply); AddParam(u, "@t", results[i].Tax);
            AddParam(u, "@id", lines[i].Id);
            u.ExecuteNonQuery();
        }
    }

    /// <summary>2026.07.03 — 이 거래의 기록에 남아 있는 줄별 부가세판을 읽는다.</summary>
    public List<LineVat> GetLineVats(long transactionId)
    {
        using var db = Open();
        // Opens its own connection and reads outside any transaction.
        return ReadLineVats(db, transactionId);
    }

    /// <summary>2026.07.05 — 줄별 부가세판을 읽는다. 판이 없는 줄은 상품의 과세 여부로 채운다.</summary>
    private static List<LineVat> ReadLineVats(SqliteConnection db, long transactionId, SqliteTransaction? tx = null)
    {
        using var c = db.CreateCommand();
        c.Transaction = tx;
        // For items with no stored snapshot, kind becomes 1 for taxable products and 0 otherwise,
        // and tax becomes round(amount) − round(round(amount)·10/11). For example, 11000 gives
        // 11000 − 10000 = 1000. Free-typed and non-taxable lines get tax 0.
        c.CommandText =
            "select i.id, coalesce(i.product_id, 0), i.product_name, i.quantity, i.amount,\r\n"
          + "       coalesce(i.vat_kind, case when pr.is_taxable = 1 then 1 else 0 end), coalesce(i.vat_tax, case when pr.is_taxable = 1 then round(i.amount) - round(round(i.amount) * 10.0 / 11.0) else 0 end)\r\n"
          + "from transaction_items i left join products pr on pr.id = i.product_id\r\n"
          + "where i.transaction_id = @id order by i.id";
        AddParam(c, "@id", transactionId);
        using var r = c.ExecuteReader();
        var vats = new List<LineVat>();
        while (r.Read())
        {
            decimal amount = r.GetDecimal(4);
            decimal tax = r.GetDecimal(6);
            // Supply is computed as amount minus tax, not read from the vat_supply column.
            vats.Add(new LineVat(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetDecimal(3), amount, r.GetInt32(5), amount - tax, tax));
        }
        return vats;
    }

    /// <summary>2026.07.04 — 휴지통에 거래 기록을 옮길 때 줄별 부가세 판을 함께 실어 둔다. 판이 없는 줄은 지금 규칙으로 채운다.</summary>
    internal string TrashPayloadWithLineVats(TransactionDraft draft)
    {
        // The draft is serialized to a JSON object so the snapshot array can be added beside its
        // own properties under TrashLineVatsProp.
        var node = System.Text.Json.JsonSerializer.SerializeToNode(draft)!.AsObject();
        // Any failure while reading snapshots leaves the payload without that property, and
        // ReadTrashLineVats then returns null for it.
        try
        {
            // Reads through a separate connection by draft.Id. Lines with no stored kind get
            // ReadLineVats' fallback, and item ids are dropped because restored items get new ids.
            var vats = GetLineVats(draft.Id)
                .Select(v => new TrashLineVat(v.ProductId, v.ProductName, v.Quantity, v.Amount, v.Kind, v.Supply, v.Tax))
                .ToList();
            node[TrashLineVatsProp] = System.Text.Json.JsonSerializer.SerializeToNode(vats);
        }
        catch { /* 선택 필드 */ }
        return node.ToJsonString();
    }

    /// <summary>2026.07.05 — 휴지통 기록에 실어 둔 부가세 판을 읽는다.</summary>
    internal static List<TrashLineVat>? ReadTrashLineVats(string payload)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            // A root that is not an object, or a missing or non-array property, gives null rather
            // than an empty list. Only JsonException is turned into null.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty(TrashLineVatsProp, out var e) || e.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            return System.Text.Json.JsonSerializer.Deserialize<List<TrashLineVat>>(e);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>2026.07.09 — 실어 둔 부가세 판을 되살아난 기록의 줄에 옮긴다. 줄은 품목·이름·수량·금액이 같은 것끼리 원본 순서대로 짝짓는다.</summary>
    private static void ApplyRestoredLineVat(SqliteConnection db, SqliteTransaction tx, long transactionId)
    {
        // The static field is taken and cleared first, so one set of snapshots is applied at most
        // once.
        var vats = _restoreLineVats;
        _restoreLineVats = null;
        if (vats == null || vats.Count == 0) return;
        // Items are keyed by product id, trimmed name, quantity and amount. Each key holds a queue
        // in stored order, so two identical lines receive the first and second stored snapshots in
        // turn.
        var queues = vats
            .GroupBy(v => (v.ProductId, v.ProductName.Trim(), v.Quantity, v.Amount))
            .ToDictionary(g => g.Key, g => new Queue<TrashLineVat>(g));
        var lines = new List<(long Id, (long ProductId, string Name, decimal Qty, decimal Amount) Key)>();
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "select id, coalesce(product_id, 0), product_name, quantity, amount from transaction_items where transaction_id=@id order by id";
            AddParam(c, "@id", transactionId);
            using var r = c.ExecuteReader();
            while (r.Read()) lines.Add((r.GetInt64(0), (r.GetInt64(1), r.GetString(2).Trim(), r.GetDecimal(3), r.GetDecimal(4))));
        }
        foreach (var (id, key) in lines)
        {
            // Items with a key that has no snapshots left also fall through, for example a third
            // identical line when only two were stored.
            if (!queues.TryGetValue(key, out var q) || q.Count == 0) continue; // 짝이 없는 줄은 지금 규칙 그대로 둔다
            var v = q.Dequeue();
            using var u = db.CreateCommand();
            u.Transaction = tx;
            u.CommandText = "update transaction_items set vat_kind=@k, vat_supply=@s, vat_tax=@t where id=@id";
            AddParam(u, "@k", v.Kind); AddParam(u, "@s", v.Supply); AddParam(u, "@t", v.Tax);
            AddParam(u, "@id", id);
            u.ExecuteNonQuery();
        }
    }

    /// <summary>2026.07.03 — 입력판에 골라 적은 줄별 판을 거래 한 건과 함께 저장한다.</summary>
    public long SaveTransactionWithLineVats(TransactionDraft draft, IReadOnlyList<LineVatRules.Result?> vats, TaxInvoiceRecord? sourceTaxInvoice = null, bool requireEmptyTaxInvoiceMonth = false)
    {
        // Only draft lines with a non-null chosen result get an entry. Lines beyond vats.Count are
        // skipped, so those lines have nothing to match on restore.
        var trash = new List<TrashLineVat>();
        for (int i = 0; i < draft.Lines.Count && i < vats.Count; i++)
            if (vats[i] is { } vat)
            {
                var line = draft.Lines[i];
                trash.Add(new TrashLineVat(line.ProductId, line.ProductName, line.Quantity, line.Amount, vat.Kind, vat.Supply, vat.Tax));
            }
        // _restoreLineVats is static, so it is shared by every AppDb instance while this save
        // runs.
        _restoreLineVats = trash; // 저장하는 동안만 잠깐 실어 둔다
        try { return SaveTransaction(draft, null, sourceTaxInvoice, requireEmptyTaxInvoiceMonth); }
        finally { _restoreLineVats = null; } // 예외가 나도 다음 저장에 남지 않게 비운다
    }

    /// <summary>2026.07.03 — DB를 바꾸지 않고 확정할 때와 같은 규칙으로 미리 보여 줄 판을 조립한다.</summary>
    public List<LineVat> PreviewLineVats(IReadOnlyList<TransactionLine> lines, TransactionKind? kind = null, long partnerId = 0)
    {
        // GetProduct is called once per distinct product id, not once per line.
        var products = lines.Where(l => l.ProductId > 0).Select(l => l.ProductId).Distinct()
            .ToDictionary(id => id, GetProduct);
        var inputs = lines.Select(l =>
        {
            var p = l.ProductId > 0 ? products[l.ProductId] : null;
            bool isVatLine = LineVatRules.IsVatLineName(l.ProductName) && (l.ProductId == 0 || p?.Category == "부대비용");
            // Preview passes no unit rate and no cap, and has no keep maps. Returns are therefore
            // not matched to earlier lines the way SnapshotLineVat matches them, and preview
            // results can differ for returns.
            return new LineVatRules.Input(l.Amount, p?.IsTaxable ?? false, isVatLine, null, null);
        }).ToList();
        // When no partner is given, partnerId 0 is what ExemptSale receives.
        var r = kind == TransactionKind.Sale && PartnerIssuers.ExemptSale(this, partnerId) ? VatPolicy.ExemptAll(inputs) : LineVatRules.Compute(inputs);
        // Item ids are 0 because nothing has been stored.
        return lines.Select((l, n) => new LineVat(0, l.ProductId, l.ProductName, l.Quantity, l.Amount, r[n].Kind, r[n].Supply, r[n].Tax)).ToList();
    }
    #endregion
    /// <summary>2026.07.10 — 기간 안의 품목별 매입/매출 수량과 금액을 모은다.</summary>
    public List<MarketStoreLine> GetMarketStoreLines(DateTime from, DateTime to)
    {
        // Totals are grouped by the item's own product name plus the product's standard name and
        // category. The same product typed under two names gives two rows. Items with an empty
        // name are excluded, and the date range is inclusive at both ends.
        const string sql = @"select i.product_name, coalesce(pr.standard_name, ''), coalesce(pr.category, ''),
       coalesce(sum(case when t.kind='Purchase' then i.quantity else 0 end), 0),
       coalesce(sum(case when t.kind='Purchase' then i.amount else 0 end), 0),
       coalesce(sum(case when t.kind='Sale' then i.quantity else 0 end), 0),
       coalesce(sum(case when t.kind='Sale' then i.amount else 0 end), 0)
from transactions t
join transaction_items i on i.transaction_id = t.id
left join products pr on pr.id = i.product_id
where t.tx_date between @from and @to and i.product_name <> ''
group by i.product_name, coalesce(pr.standard_name, ''), coalesce(pr.category, '')";
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Line endings in the verbatim SQL are normalized to CRLF regardless of how the source
        // file stores them.
        cmd.CommandText = sql.Replace("\r\n", "\n").Replace("\n", "\r\n"); AddParam(cmd, "@from", D(from)); AddParam(cmd, "@to", D(to));
        var rows = new List<MarketStoreLine>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(new MarketStoreLine(r.GetString(0), r.GetString(1), r.GetString(2), Dec(r.GetValue(3)), Dec(r.GetValue(4)), Dec(r.GetValue(5)), Dec(r.GetValue(6))));
        return rows;
    }

    /// <summary>2026.07.10 — 거래에 묶인 입출금 기록 개수.</summary>
    public int CountPaymentsForTransaction(long transactionId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from payments where transaction_id=@id";
        AddParam(cmd, "@id", transactionId);
        // ExecuteScalar returns the count, which is converted to int.
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>2026.07.12 — 돈길잡이용 표(입출금 원문, 별칭, 대기 줄)를 없으면 만든다.</summary>
    private void EnsureMoneyHelperSchema(SqliteConnection db)
    {
        // Once the flag is set, later calls skip the DDL entirely.
        if (_moneyHelperReady) return;
        using var cmd = db.CreateCommand();
        // Every statement uses "if not exists", so running it again leaves existing tables and
        // indexes untouched.
        cmd.CommandText = @"create table if not exists payment_sources (
    payment_id integer primary key,
    input_kind text not null default '',
    raw_text text not null default '',
    file_path text not null default '',
    actual_date text not null default '',
    booked_date text not null default '',
    recorded_at text not null default '',
    edited integer not null default 0,
    fingerprint text not null default ''
);
create index if not exists ix_payment_sources_fingerprint on payment_sources(fingerprint);
create table if not exists money_helper_aliases (
    who text primary key,
    partner_id integer not null,
    updated_at text not null default ''
);
create table if not exists money_helper_queue (
    id integer primary key autoincrement,
    recognized_at text not null default '',
    fingerprint text not null default '',
    data text not null default ''
);
create index if not exists ix_money_helper_queue_at on money_helper_queue(recognized_at);";
        cmd.ExecuteNonQuery();
        _moneyHelperReady = true;
    }

    /// <summary>2026.07.12 — 인식한 줄을 대기 줄에 넣고 받은 번호를 줄에 적는다.</summary>
    public void AddMoneyQueueRow(MoneyHelperRow row, DateTime at)
    {
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        using var cmd = db.CreateCommand();
        // The insert and last_insert_rowid run as one command, and ExecuteScalar returns the new
        // id from the second statement.
        cmd.CommandText = "insert into money_helper_queue(recognized_at, fingerprint, data) values(@at, @fp, @data);\r\nselect last_insert_rowid();";
        // RecognizedAt is set before serializing, so the JSON data and the recognized_at column
        // agree.
        row.RecognizedAt = at;
        // The format must match the ParseExact call in GetMoneyQueueRows, or the row is skipped
        // when read.
        AddParam(cmd, "@at", at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@fp", row.Fingerprint);
        AddParam(cmd, "@data", JsonSerializer.Serialize(row, QueueJson));
        row.QueueId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>2026.07.12 — 대기 줄의 내용을 고쳐 저장한다.</summary>
    public void UpdateMoneyQueueRow(MoneyHelperRow row)
    {
        // A row that was never queued (QueueId 0 or less) is ignored without error.
        if (row.QueueId <= 0) return;
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update money_helper_queue set data=@data where id=@id";
        AddParam(cmd, "@id", row.QueueId);
        AddParam(cmd, "@data", JsonSerializer.Serialize(row, QueueJson));
        cmd.ExecuteNonQuery();
    }

    /// <summary>2026.07.14 — 대기 줄에서 주어진 줄들을 지운다.</summary>
    public void DeleteMoneyQueueRows(IEnumerable<long> ids)
    {
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        // Each id is deleted by its own command with no surrounding transaction. Ids that do not
        // exist delete nothing.
        foreach (var id in ids)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "delete from money_helper_queue where id=@id";
            AddParam(cmd, "@id", id);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>2026.07.12 — 기간 안에 인식된 대기 줄을 최근 순으로 읽는다. 읽을 수 없는 줄은 건너뛴다.</summary>
    public List<MoneyHelperRow> GetMoneyQueueRows(DateTime from, DateTime to)
    {
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        using var cmd = db.CreateCommand();
        // The range is half-open on text: from from's date up to the day after to's date. The
        // fixed "yyyy-MM-dd HH:mm:ss" format sorts as text, so with from = to = the 12th, every
        // time on the 12th falls between "…-12" and "…-13".
        cmd.CommandText = "select id, recognized_at, data from money_helper_queue where recognized_at >= @from and recognized_at < @to order by recognized_at desc, id";
        AddParam(cmd, "@from", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.Date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var list = new List<MoneyHelperRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            try
            {
                var row = JsonSerializer.Deserialize<MoneyHelperRow>(r.GetString(2), QueueJson);
                if (row != null)
                {
                    // The id and time from the columns replace whatever the JSON data holds.
                    row.QueueId = r.GetInt64(0);
                    row.RecognizedAt = DateTime.ParseExact(r.GetString(1), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    list.Add(row);
                }
            }
            catch (Exception ex) when (ex is JsonException or FormatException) { }
        }
        return list;
    }

    /// <summary>2026.07.12 — 같은 메시지를 중복으로 넣지 않도록 대기 줄의 지문을 모두 읽는다.</summary>
    public HashSet<string> GetMoneyQueueFingerprints()
    {
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        using var cmd = db.CreateCommand();
        // Reads every row regardless of date, and compares fingerprints with ordinal (exact,
        // case-sensitive) string comparison.
        cmd.CommandText = "select fingerprint from money_helper_queue";
        var set = new HashSet<string>(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }
}
