/*
 * Reads sale statistics and writes product prices, app settings and margin rules in the SQLite
 * database, and estimates a product's purchase cost from recent purchase lines of related
 * products. Most methods open their own connection with Open and dispose it on return, and
 * multi-step writes run inside one transaction so a failure rolls back every step.
 * ApplyPriceChangesBatch and UpdateSettingAtomic both write app_settings with the same upsert on
 * key. Margin rules are looked up from the most specific partner/product pair down to the global
 * 0/0 row, which InitializePricingAndCommission seeds and the delete paths never remove. Group
 * purchase cost collects up to 500 purchase lines, filters them by base unit, origin and grade,
 * and scales the newest one by package quantity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using System.Data;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Groups every sale line by partner. The amount sum counts only lines on or after recentFrom,
    /// while the min and max dates span the partner's whole sale history. Partners with no sale
    /// lines get no entry in the dictionary.
    /// </summary>
    public Dictionary<long, PartnerSaleStat> GetPartnerSaleStats(DateTime recentFrom)
    {
        // Returns null for text that does not parse, so one odd stored date does not abort the
        // whole read.
        static DateTime? ParseDate(string s) =>
            DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;

        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            select t.partner_id,
                   coalesce(sum(case when t.tx_date >= @from then i.amount else 0 end), 0),
                   min(t.tx_date), max(t.tx_date)
            from transactions t join transaction_items i on i.transaction_id = t.id
            where t.kind = 'Sale'
            group by t.partner_id
            """;
        // tx_date is compared as text, so the filter orders correctly only because both sides use
        // the yyyy-MM-dd form.
        AddParam(command, "@from", recentFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        var stats = new Dictionary<long, PartnerSaleStat>();
        while (reader.Read())
        {
            // The query groups by partner_id, so each partner appears in only one row and the
            // indexer never overwrites an entry.
            stats[reader.GetInt64(0)] = new PartnerSaleStat(
                reader.GetInt64(0),
                reader.GetDecimal(1),
                ParseDate(reader.GetString(2)),
                ParseDate(reader.GetString(3)));
        }
        return stats;
    }

    /// <summary>
    /// Discards the missing-product count and applies no extra setting updates.
    /// </summary>
    internal int ApplyPriceChangesBatch(IReadOnlyList<PriceCenter.Change> changes, string source, string why) =>
        ApplyPriceChangesBatch(changes, source, why, out _, null, null);

    /// <summary>
    /// Target 0 changes a product's default sale price. Targets 1 to 3 change a per-product tier
    /// setting. Returns how many prices actually changed. Product ids that are not found are
    /// counted in missing and added to missingIds when a set is passed. The settings pairs run in
    /// the same transaction after all price changes.
    /// </summary>
    internal int ApplyPriceChangesBatch(
        IReadOnlyList<PriceCenter.Change> changes,
        string source,
        string why,
        out int missing,
        IReadOnlyList<(string, Func<string, string>)> settings = null,
        ISet<long> missingIds = null)
    {
        // Zero or a negative value becomes an empty string, so a price of 0 clears a stored
        // setting instead of writing "0".
        static string PriceText(decimal value) =>
            value > 0 ? value.ToString(CultureInfo.InvariantCulture) : "";

        missing = 0;
        AppMode.EnsureWritable();
        using var db = Open();
        // One timestamp is taken for every setting written in this batch, so they all share the
        // same updated_at.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        // ReadSetting and WriteSetting use the same connection as the batch, so they run inside
        // the transaction that the raw begin statement opens below. A key with no row reads as
        // null.
        string ReadSetting(string key)
        {
            using var command = db.CreateCommand();
            command.CommandText = "select value from app_settings where key=@k";
            AddParam(command, "@k", key);
            return command.ExecuteScalar() as string;
        }

        void WriteSetting(string key, string value)
        {
            using var command = db.CreateCommand();
            command.CommandText = "insert into app_settings(key, value, updated_at) values(@k, @v, @u) on conflict(key) do update set value=excluded.value, updated_at=excluded.updated_at";
            AddParam(command, "@k", key);
            AddParam(command, "@v", value);
            AddParam(command, "@u", now);
            command.ExecuteNonQuery();
        }

        var changed = 0;
        // begin immediate takes SQLite's write lock at the start. Because of this, the current
        // values read below cannot change under another writer before the writes that depend on
        // them.
        Execute(db, "begin immediate");
        try
        {
            foreach (var change in changes)
            {
                var product = ReadProductById(db, change.ProductId, null);
                if (product is null)
                {
                    // A missing product does not fail the batch. It is counted, and the remaining
                    // changes still apply.
                    missing++;
                    missingIds?.Add(change.ProductId);
                }
                else if (change.Target == 0)
                {
                    // The write, the log entry and the count happen only when the price differs.
                    // An unchanged price leaves no trace. Unlike tier targets, this path has no
                    // range check on New.
                    if (product.DefaultSalePrice != change.New)
                    {
                        using (var command = db.CreateCommand())
                        {
                            command.CommandText = "update products set default_sale_price=@v where id=@id";
                            AddParam(command, "@v", change.New);
                            AddParam(command, "@id", change.ProductId);
                            command.ExecuteNonQuery();
                        }
                        // Passes the old record and a copy carrying the new price, together with
                        // the caller's source and reason text.
                        LogProductChanges(db, product, product with { DefaultSalePrice = change.New }, source, why);
                        var fixedKey = "pricing.fixed_sale." + change.ProductId.ToString(CultureInfo.InvariantCulture);
                        // The fixed-sale setting is kept in step only when it already holds a
                        // positive number. For example, stored "1500" and New 1800 give "1800",
                        // and New 0 clears it to "". An absent or empty fixed setting is left
                        // untouched.
                        if (decimal.TryParse(ReadSetting(fixedKey), NumberStyles.Number, CultureInfo.InvariantCulture, out var fixedPrice) && fixedPrice > 0)
                        {
                            WriteSetting(fixedKey, PriceText(change.New));
                        }
                        changed++;
                    }
                }
                else if (change.Target >= 1 && change.Target <= 3 && change.New >= 0 && change.New <= 999_999_999m)
                {
                    var key = PriceTiers.ProductKey(change.Target, change.ProductId);
                    // The comparison is on text. An absent key reads as "", so New 0 on an unset
                    // tier counts as no change. Decimal text keeps its scale, so 1500.0m
                    // ("1500.0") differs from a stored "1500" and gets rewritten.
                    if ((ReadSetting(key) ?? "") != PriceText(change.New))
                    {
                        WriteSetting(key, PriceText(change.New));
                        changed++;
                    }
                }
            }
            // Each update function gets the current value ("" when absent) and is written back
            // only if its result differs. These writes never add to changed.
            foreach (var (key, update) in settings ?? Array.Empty<(string, Func<string, string>)>())
            {
                var current = ReadSetting(key) ?? "";
                var next = update(current);
                if (next != current)
                {
                    WriteSetting(key, next);
                }
            }
            Execute(db, "commit");
        }
        catch
        {
            // Any exception, including one thrown by an update function, undoes every price and
            // setting write in the batch before it is rethrown.
            Execute(db, "rollback");
            throw;
        }
        // The data version moves only when a price or tier changed. A batch that only rewrote
        // settings does not bump it.
        if (changed > 0)
        {
            BumpDataVersion();
        }
        return changed;
    }

    /// <summary>
    /// Reads, transforms and writes one setting inside a single transaction and returns the new
    /// value, or the unchanged current value. An absent key is passed to change as "". If change
    /// throws, the transaction is disposed without Commit and nothing is written.
    /// </summary>
    internal string UpdateSettingAtomic(string key, Func<string, string> change)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        using var transaction = db.BeginTransaction();
        string current;
        using (var command = db.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "select value from app_settings where key=@k";
            AddParam(command, "@k", key);
            current = command.ExecuteScalar() as string ?? "";
        }
        var next = change(current);
        // When the function returns the same text, no row is written and updated_at keeps its old
        // value.
        if (next != current)
        {
            using var command = db.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "insert into app_settings(key, value, updated_at) values(@k, @v, @u) on conflict(key) do update set value=excluded.value, updated_at=excluded.updated_at";
            AddParam(command, "@k", key);
            AddParam(command, "@v", next);
            AddParam(command, "@u", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return next;
    }

    /// <summary>
    /// Returns each distinct product sold on or after from. Sale lines with no product id are left
    /// out. Dates are again compared as yyyy-MM-dd text.
    /// </summary>
    internal HashSet<long> GetProductIdsSoldSince(DateTime from)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            select distinct i.product_id from transaction_items i join transactions t on t.id = i.transaction_id
            where t.kind = 'Sale' and t.tx_date >= @from and i.product_id is not null
            """;
        AddParam(command, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        var ids = new HashSet<long>();
        while (reader.Read())
        {
            ids.Add(reader.GetInt64(0));
        }
        return ids;
    }

    /// <summary>
    /// Inserts slips sale transactions, each with lines items at a fixed quantity 2, unit price
    /// 1000 and amount 2000. The dates are spread evenly from `from` toward today. Both commands
    /// are prepared once and only their parameter values change in the loops. partners and products
    /// are indexed by modulo their Count, so an empty list ends in division by zero.
    /// </summary>
    internal void BulkInsertSalesForTest(IReadOnlyList<long> partners, IReadOnlyList<long> products, int slips, int lines, DateTime from)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        using var slipCommand = db.CreateCommand();
        slipCommand.Transaction = transaction;
        slipCommand.CommandText = "insert into transactions(tx_date, kind, partner_id, memo) values (@d, 'Sale', @p, ''); select last_insert_rowid();";
        var dateParam = slipCommand.Parameters.Add("@d", SqliteType.Text);
        var partnerParam = slipCommand.Parameters.Add("@p", SqliteType.Integer);
        using var lineCommand = db.CreateCommand();
        lineCommand.Transaction = transaction;
        lineCommand.CommandText = "insert into transaction_items(transaction_id, product_id, product_name, quantity, unit_price, amount) values (@t, @pr, @n, 2, 1000, 2000)";
        var transactionParam = lineCommand.Parameters.Add("@t", SqliteType.Integer);
        var productParam = lineCommand.Parameters.Add("@pr", SqliteType.Integer);
        var nameParam = lineCommand.Parameters.Add("@n", SqliteType.Text);
        // span is at least one day. For example, from 30 days ago with 10 slips puts slip 3 at
        // from plus 9 days (3 * 30 / 10). The long cast keeps slip * span from overflowing int.
        var span = Math.Max(1, (DateTime.Today - from).Days);
        for (var slip = 0; slip < slips; slip++)
        {
            dateParam.Value = from.AddDays((long)slip * span / slips).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            partnerParam.Value = partners[slip % partners.Count];
            // The second statement in the command returns the new transaction id, which the lines
            // below need as their foreign key.
            var transactionId = (long)slipCommand.ExecuteScalar();
            for (var line = 0; line < lines; line++)
            {
                transactionParam.Value = transactionId;
                productParam.Value = products[(slip * 7 + line * 13) % products.Count];
                nameParam.Value = "품목";
                lineCommand.ExecuteNonQuery();
            }
        }
        // One commit covers all inserted rows, so a failure part way leaves none of them.
        transaction.Commit();
        BumpDataVersion();
    }

    /// <summary>
    /// Creates the margin-rule and commission tables and their indexes only if they are missing, so
    /// it can run on every start. It adds the three commission columns to transaction_items and
    /// seeds the global default rule.
    /// </summary>
    private static void InitializePricingAndCommission(SqliteConnection db)
    {
        // In margin_rules, 0 in partner_id or product_id means "any". unique(partner_id,
        // product_id) is the conflict target that SaveMarginRule's upsert relies on.
        Execute(db, """
            create table if not exists margin_rules (
                id integer primary key autoincrement,
                partner_id integer not null default 0,
                product_id integer not null default 0,
                target_rate real not null default 20,
                minimum_rate real not null default 5,
                memo text not null default '',
                updated_at text not null default current_timestamp,
                unique(partner_id, product_id)
            );
            create index if not exists ix_margin_rules_partner_product on margin_rules(partner_id, product_id);

            create table if not exists commission_vendors (
                id integer primary key autoincrement,
                code text not null default '',
                name text not null,
                commission_rate real not null default 0,
                bank_account text not null default '',
                is_active integer not null default 1,
                is_default integer not null default 0,
                display_order integer not null default 0,
                memo text not null default '',
                created_at text not null default current_timestamp,
                updated_at text not null default current_timestamp
            );
            create index if not exists ix_commission_vendors_active on commission_vendors(is_active, display_order, name);

            create table if not exists commission_payments (
                id integer primary key autoincrement,
                vendor_id integer not null,
                payment_date text not null,
                amount real not null default 0,
                payment_method text not null default '계좌이체',
                memo text not null default '',
                created_at text not null default current_timestamp
            );
            create index if not exists ix_commission_payments_vendor_date on commission_payments(vendor_id, payment_date);
            """);
        EnsureColumn(db, "transaction_items", "commission_vendor_id", "integer not null default 0");
        EnsureColumn(db, "transaction_items", "commission_rate", "real not null default 0");
        EnsureColumn(db, "transaction_items", "commission_amount", "real not null default 0");
        // The not-exists guard keeps exactly one global 0/0 row, no matter how often
        // initialization runs.
        Execute(db, """
            create index if not exists ix_transaction_items_commission on transaction_items(commission_vendor_id);
            -- 품목별 줄 인덱스는 AppDb.Initialize 의 ix_transaction_items_product_cov (예전 _product_id 는 중복이라 지운다 — 여기서 다시 만들지 않는다)
            insert into margin_rules(partner_id, product_id, target_rate, minimum_rate, memo)
            select 0, 0, 20, 5, '전체 기본'
            where not exists(select 1 from margin_rules where partner_id=0 and product_id=0);
            """);
    }

    /// <summary>
    /// Sorts the global 0/0 row first, then orders the rest by partner and product.
    /// </summary>
    public List<MarginRule> GetMarginRules()
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            select id, partner_id, product_id, target_rate, minimum_rate, memo, updated_at
            from margin_rules
            order by case when partner_id=0 and product_id=0 then 0 else 1 end,
                     partner_id, product_id
            """;
        using var reader = command.ExecuteReader();
        var rules = new List<MarginRule>();
        while (reader.Read())
        {
            rules.Add(ReadMarginRule(reader));
        }
        return rules;
    }

    /// <summary>
    /// Candidates are rows whose partner and product are each 0 or equal the argument. The CASE
    /// ranks an exact pair 4, partner-wide 3, product-wide 2 and global 1. For example, partner 7
    /// and product 42 with rules (7,0) and (0,42) resolve to (7,0), so partner-wide beats
    /// product-wide. A zero argument only matches 0 in that column.
    /// </summary>
    public MarginRule ResolveMarginRule(long partnerId, long productId)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            select id, partner_id, product_id, target_rate, minimum_rate, memo, updated_at
            from margin_rules
            where (partner_id=0 or partner_id=@partner_id)
              and (product_id=0 or product_id=@product_id)
            order by case
                when @partner_id > 0 and @product_id > 0 and partner_id=@partner_id and product_id=@product_id then 4
                when @partner_id > 0 and partner_id=@partner_id and product_id=0 then 3
                when @product_id > 0 and partner_id=0 and product_id=@product_id then 2
                when partner_id=0 and product_id=0 then 1
                else 0 end desc
            limit 1
            """;
        AddParam(command, "@partner_id", partnerId);
        AddParam(command, "@product_id", productId);
        using var reader = command.ExecuteReader();
        // When no row matches, for example if the global row was removed outside DeleteMarginRule,
        // a default with Id 0 and the seeded rates is returned.
        return reader.Read()
            ? ReadMarginRule(reader)
            : new MarginRule(0, 0, 0, 20m, 5m, "전체 기본", DateTime.MinValue);
    }

    /// <summary>
    /// Negative ids are clamped to 0, meaning "any". When an existing non-global rule moves to a
    /// different pair, its old row is deleted first and the new pair is upserted. If that pair
    /// already has a rule, it is overwritten rather than duplicated. Editing the global row to a
    /// new pair keeps the global row and writes the new pair separately.
    /// </summary>
    public long SaveMarginRule(MarginRule rule)
    {
        using var db = Open();
        using var transaction = db.BeginTransaction();
        var partnerId = Math.Max(0L, rule.PartnerId);
        var productId = Math.Max(0L, rule.ProductId);
        if (rule.Id > 0)
        {
            using var delete = db.CreateCommand();
            delete.Transaction = transaction;
            delete.CommandText = """
                delete from margin_rules
                where id=@id and not(partner_id=0 and product_id=0)
                  and (partner_id<>@partner_id or product_id<>@product_id)
                """;
            AddParam(delete, "@id", rule.Id);
            AddParam(delete, "@partner_id", partnerId);
            AddParam(delete, "@product_id", productId);
            delete.ExecuteNonQuery();
        }
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        // On conflict the existing row keeps its id, so the trailing select returns the id of
        // whichever row now holds the pair, whether new or updated.
        command.CommandText = """
            insert into margin_rules(partner_id, product_id, target_rate, minimum_rate, memo, updated_at)
            values(@partner_id, @product_id, @target, @minimum, @memo, @updated_at)
            on conflict(partner_id, product_id) do update set
                target_rate=excluded.target_rate,
                minimum_rate=excluded.minimum_rate,
                memo=excluded.memo,
                updated_at=excluded.updated_at;
            select id from margin_rules where partner_id=@partner_id and product_id=@product_id;
            """;
        AddParam(command, "@partner_id", partnerId);
        AddParam(command, "@product_id", productId);
        AddParam(command, "@target", rule.TargetRate);
        AddParam(command, "@minimum", rule.MinimumRate);
        AddParam(command, "@memo", rule.Memo.Trim());
        AddParam(command, "@updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        var id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// The global 0/0 rule cannot be deleted here, and an unknown id changes nothing.
    /// </summary>
    public void DeleteMarginRule(long id)
    {
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = "delete from margin_rules where id=@id and not(partner_id=0 and product_id=0)";
        AddParam(command, "@id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Column order must match the select lists in GetMarginRules and ResolveMarginRule. An
    /// unparseable updated_at becomes DateTime.MinValue.
    /// </summary>
    private static MarginRule ReadMarginRule(SqliteDataReader reader)
    {
        return new MarginRule(
            reader.GetInt64(0),
            reader.GetInt64(1),
            reader.GetInt64(2),
            reader.GetDecimal(3),
            reader.GetDecimal(4),
            reader.GetString(5),
            DateTime.TryParse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.None, out var updatedAt) ? updatedAt : DateTime.MinValue);
    }

    /// <summary>
    /// Returns null when there is neither an id nor a name. Without an id, only the false form of
    /// LastPurchaseCostInfo runs. With an id, the true form runs first, and the false form is used
    /// only when it returns null.
    /// </summary>
    public PurchaseCostInfo GetLatestEffectivePurchaseCost(long productId, string productName, string spec = "", string grade = "", string unit = "", string origin = "")
    {
        productName = productName.Trim();
        if (productId <= 0 && productName.Length == 0)
        {
            return null;
        }
        using var db = Open();
        if (productId <= 0)
        {
            return LastPurchaseCostInfo(false, db, productId, productName, spec, grade, unit, origin);
        }
        return LastPurchaseCostInfo(true, db, productId, productName, spec, grade, unit, origin)
            ?? LastPurchaseCostInfo(false, db, productId, productName, spec, grade, unit, origin);
    }

    /// <summary>
    /// Estimates the cost of the target's package size from the newest purchase of a product in the
    /// same group, which is the same standard name, by scaling with the ratio of package
    /// quantities.
    /// </summary>
    public GroupPurchaseCostInfo GetLatestConvertibleGroupPurchaseCost(long targetProductId, long sourceHintProductId, string productName, string origin, string spec, string grade, string unit)
    {
        var target = targetProductId > 0 ? GetProduct(targetProductId) : null;
        var hint = sourceHintProductId > 0 ? GetProduct(sourceHintProductId) : null;
        // A distinct target and hint must share a non-blank standard name, compared without case.
        // Otherwise no cost is returned.
        if (target is not null && hint is not null && target.Id != hint.Id)
        {
            var targetGroup = target.StandardName.Trim();
            var hintGroup = hint.StandardName.Trim();
            if (targetGroup.Length == 0 || hintGroup.Length == 0 || !targetGroup.Equals(hintGroup, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        // Non-blank spec and unit arguments take precedence over the target product's own values.
        var targetSpec = spec.Trim().Length > 0 ? spec.Trim() : target?.Spec ?? "";
        var targetUnit = unit.Trim().Length > 0 ? unit.Trim() : target?.Unit ?? "";
        var targetHasMeasure = target is not null
            && target.NominalQuantityInBase > 0
            && PackageMeasure.NormalizeBaseUnit(target.BaseUnit).Length > 0;
        // A known target must carry its own nominal quantity and base unit. With no target, the
        // measure has to come from spec and unit alone.
        if (targetProductId > 0 && !targetHasMeasure)
        {
            return null;
        }
        var targetMeasure = PackageMeasure.Resolve(target?.NominalQuantityInBase ?? 0m, target?.BaseUnit ?? "", targetSpec, targetUnit);
        if (!targetMeasure.HasValue)
        {
            return null;
        }

        // Takes the first non-blank standard name, target before hint. If neither has one, it
        // falls back to the hint's name, then the target's name.
        var group = new[] { target?.StandardName, hint?.StandardName }
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? "";
        if (group.Length == 0)
        {
            group = hint?.Name.Trim() ?? target?.Name.Trim() ?? "";
        }
        // When ids exist but the group is blank, the query below can still match lines by product
        // id.
        if (group.Length == 0 && sourceHintProductId <= 0 && targetProductId <= 0)
        {
            return null;
        }

        using var db = Open();
        using var command = db.CreateCommand();
        // Matches purchase lines with positive quantity and non-zero price whose product is the
        // hint, the target, shares the group's standard name, or has no standard name but a name
        // equal to the group. Non-blank line-level origin, spec, grade and unit override the
        // product's values. The newest 500 lines are returned.
        command.CommandText = """
            select p.id, p.name,
                   coalesce(nullif(trim(ti.origin), ''), p.origin),
                   coalesce(nullif(trim(ti.spec), ''), p.spec),
                   coalesce(nullif(trim(ti.grade), ''), p.grade),
                   coalesce(nullif(trim(ti.unit), ''), p.unit),
                   p.nominal_qty_in_base, p.base_unit,
                   abs(ti.unit_price), max(0, coalesce(ti.commission_rate, 0)),
                   abs(coalesce(ti.commission_amount, 0)), abs(ti.quantity),
                   t.tx_date, ti.id
            from transaction_items ti
            join transactions t on t.id=ti.transaction_id
            join products p on p.id=ti.product_id
            where t.kind='Purchase' and ti.quantity > 0 and abs(ti.unit_price) > 0
              and (
                   (@hint>0 and p.id=@hint)
                   or (@target>0 and p.id=@target)
                   or (@group<>'' and trim(p.standard_name)=@group collate nocase)
                   or (@group<>'' and trim(p.standard_name)='' and p.name=@group collate nocase)
              )
            order by t.tx_date desc, ti.id desc
            limit 500
            """;
        AddParam(command, "@hint", sourceHintProductId);
        AddParam(command, "@target", targetProductId);
        AddParam(command, "@group", group);

        var candidates = new List<GroupCostCandidate>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var itemSpec = reader.GetString(3);
                var itemUnit = reader.GetString(5);
                var productId = reader.GetInt64(0);
                var nominalQuantity = reader.GetDecimal(6);
                var baseUnit = reader.GetString(7);

                PackageMeasure? measure;
                // A product with its own nominal quantity resolves its measure from that.
                // Otherwise only the hint product's lines may parse a measure from the line spec
                // and unit, and all other lines are dropped.
                if (nominalQuantity > 0 && PackageMeasure.NormalizeBaseUnit(baseUnit).Length > 0)
                {
                    measure = PackageMeasure.Resolve(nominalQuantity, baseUnit, itemSpec, itemUnit);
                }
                else if (productId == sourceHintProductId && sourceHintProductId > 0 && PackageMeasure.TryParse(itemSpec, itemUnit, out var parsed))
                {
                    measure = parsed;
                }
                else
                {
                    measure = null;
                }

                // Only lines in the target's base unit can be converted. A line measured in
                // another base unit cannot price this target and is skipped.
                if (!measure.HasValue || measure.Value.BaseUnit != targetMeasure.Value.BaseUnit)
                {
                    continue;
                }

                var purchasePrice = reader.GetDecimal(8);
                var commissionRate = reader.GetDecimal(9);
                var commissionAmount = reader.GetDecimal(10);
                var quantity = reader.GetDecimal(11);
                // Uses the stored commission divided by quantity when both are positive, otherwise
                // price times rate percent. For example, 300 over quantity 3 gives 100, and price
                // 2000 at rate 5 also gives 100.
                var commissionPerUnit = commissionAmount > 0 && quantity > 0
                    ? commissionAmount / quantity
                    : purchasePrice * commissionRate / 100m;
                var date = DateTime.Parse(reader.GetString(12), CultureInfo.InvariantCulture);
                candidates.Add(new GroupCostCandidate(
                    productId,
                    reader.GetString(1),
                    reader.GetString(2),
                    itemSpec,
                    reader.GetString(4),
                    itemUnit,
                    measure.Value,
                    purchasePrice,
                    commissionRate,
                    commissionPerUnit,
                    date,
                    reader.GetInt64(13)));
            }
        }
        if (candidates.Count == 0)
        {
            return null;
        }

        // When the hint is a different product and has its own lines, only those lines are used.
        // Otherwise the whole pool is kept.
        var hinted = sourceHintProductId > 0 && sourceHintProductId != targetProductId
            ? candidates.Where(x => x.ProductId == sourceHintProductId).ToList()
            : new List<GroupCostCandidate>();
        // Narrows by origin first, then by grade. Either step can empty the list.
        candidates = KeepCompatible(hinted.Count > 0 ? hinted : candidates, origin, x => x.Origin);
        candidates = KeepCompatible(candidates, grade, x => x.Grade);
        if (candidates.Count == 0)
        {
            return null;
        }

        // Repeats the SQL ordering, newest date then highest item id, because filtering may have
        // removed the first rows.
        var latest = candidates.OrderByDescending(x => x.Date).ThenByDescending(x => x.ItemId).First();
        // For example, a 10-unit target priced from a 5-unit purchase at 20000 plus 1000
        // commission gives ratio 2, a cost of 42000 and a price of 40000. Ratios of 0 or below, or
        // above 100,000, return null.
        var ratio = targetMeasure.Value.Quantity / latest.Measure.Quantity;
        if (ratio <= 0 || ratio > 100_000m)
        {
            return null;
        }
        // The first value includes commission and the second excludes it, both scaled to the
        // target size. The rate and the per-unit commission are returned unscaled, as on the
        // source line.
        return new GroupPurchaseCostInfo(
            (latest.PurchasePrice + latest.CommissionPerUnit) * ratio,
            latest.PurchasePrice * ratio,
            latest.CommissionRate,
            latest.CommissionPerUnit,
            latest.Date,
            latest.ProductId,
            latest.ProductName,
            latest.Spec,
            latest.Unit,
            latest.Measure.Quantity,
            targetMeasure.Value.Quantity,
            targetMeasure.Value.BaseUnit,
            group);
    }

    /// <summary>
    /// A blank target value keeps the list as it is. Otherwise exact case-insensitive matches are
    /// preferred, and if there are none, rows with a blank value are kept. For example, grade "A"
    /// over "a", "B" and "" keeps "a", but over "B" and "" keeps "". The result can be empty.
    /// </summary>
    private static List<GroupCostCandidate> KeepCompatible(List<GroupCostCandidate> source, string targetValue, Func<GroupCostCandidate, string> selector)
    {
        targetValue = targetValue.Trim();
        if (targetValue.Length == 0)
        {
            return source;
        }
        var matching = source
            .Where(x => selector(x).Trim().Equals(targetValue, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matching.Count > 0)
        {
            return matching;
        }
        return source.Where(x => selector(x).Trim().Length == 0).ToList();
    }
}
