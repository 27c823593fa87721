/*
 * Answers settings and ledger questions straight from SQLite, letting SQL do the grouping and
 * summing so full transaction objects are never built. Period queries bind kind, partner and the
 * D(from)/D(to) bounds as parameters, read the rows and fold them into dictionaries or lists keyed
 * by partner, transaction or product id. The Cached methods wrap these aggregates in AggMemo,
 * which reuses a result only while DataVersion and a cheap stamp query both still match. Because
 * of this, every cached call still runs its stamp query first, and only the heavy aggregate is
 * skipped. Settings helpers compare requested values with stored ones and log changed keys without
 * recording secret contents.
 */
using System.Collections;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// 큰 장부의 기간 집계를 SQL로 통째 내린다 — 행을 전부 만들지 않고 DB가 합친다.
// 기간의 장부에 적힌 제품명·묶음 키·총액, 기간의 결제액. 쪽수·집계는 전부 SQL.
internal sealed partial class AppDb
{
    /// <summary>
    /// Returns the requested keys whose value differs from the current one. Any exception ends the
    /// work silently and returns whatever keys were collected up to that point.
    /// </summary>
    internal List<string> ChangedSettingKeys(IReadOnlyDictionary<string, string> values)
    {
        var changed = new List<string>();
        try
        {
            // Ordinal comparer, so keys differing only in case are distinct entries; a database
            // NULL becomes "".
            var before = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var conn = Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "select key, value from app_settings";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    before[reader.GetString(0)] = reader.IsDBNull(1)
                        ? ""
                        : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? "";
            }

            // Must come after the table read, so whatever OverlayPcSettings puts into the
            // dictionary is what gets compared.
            OverlayPcSettings(before);

            foreach (var (key, requested) in values)
            {
                // A key with no stored value counts as "", so requesting "" or null for an absent
                // key is not a change.
                var current = before.GetValueOrDefault(key, "");
                // For secret keys the raw stored text starting with "enc:" is not compared; the
                // value GetSetting returns for that key is used instead.
                if (SecretSettingKeys.Contains(key) && current.StartsWith("enc:", StringComparison.Ordinal))
                    current = GetSetting(key, "");
                if (!string.Equals(current, requested ?? "", StringComparison.Ordinal))
                    changed.Add(key);
            }
        }
        catch (Exception)
        {
        }
        return changed;
    }

    /// <summary>
    /// Duplicates are removed before counting, and an empty set writes no log entry.
    /// </summary>
    internal void LogSettingsChanged(string where, IEnumerable<string> changedKeys)
    {
        var keys = changedKeys.Distinct(StringComparer.Ordinal).ToList();
        if (keys.Count == 0) return;
        var secretCount = keys.Count(IsSecretSettingKey);
        var normalKeys = keys.Where(k => !IsSecretSettingKey(k)).ToList();
        var detail = new List<string>();
        // At most eight plain key names go into the message; for example 11 keys give the first
        // eight followed by " 외 3개".
        if (normalKeys.Count > 0)
            detail.Add(string.Join(", ", normalKeys.Take(8)) + (normalKeys.Count > 8 ? $" 외 {normalKeys.Count - 8}개" : ""));
        if (secretCount > 0) detail.Add($"비밀값 {secretCount}개(내용은 남기지 않음)");
        // Secret keys only add to the count, while the last argument carries every plain key name,
        // one per line and not cut to eight.
        LogActivity("설정", "설정 저장", $"{where} 저장: " + string.Join(" · ", detail), "", 0, null,
            string.Join("\n", normalKeys));
    }

    /// <summary>
    /// The pattern is a case-insensitive substring match, so a key containing any of these words
    /// anywhere, such as "ApiToken", counts as secret even if it is not in SecretSettingKeys.
    /// </summary>
    internal static bool IsSecretSettingKey(string key)
        => SecretSettingKeys.Contains(key)
        || System.Text.RegularExpressions.Regex.IsMatch(key, "(?i)(key|token|secret|password|passwd|pwd|pin|hmac|license)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // ── 큰 장부의 기간 집계를 SQL로 내린다 ──
    // 기간은 그대로 날짜만 — `between`이 사전순 비교라 TEXT 날짜 칸에 맞는다.

    // 기간 거래 한 건의 총액 — 종류·날짜·거래처 이름과 함께.
    internal sealed record AggLedgerTotal(long Id, string Kind, string Date, string Partner, decimal Total);

    // 기간(from~to, 날짜 그대로)의 거래처별 거래 쪽수·총액.
    public Dictionary<long, AggPartnerLedgerSummary> GetPartnerLedgerSummaries(
        TransactionKind kind, DateTime from, DateTime to)
    {
        // Both ends of the period are inclusive. The inner join on partners leaves out
        // transactions with no partner row, and the left join keeps transactions that have no
        // items, with a total of 0.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select t.id, t.partner_id, t.tx_date, coalesce(sum(i.amount), 0)\n"
                        + "from transactions t\n"
                        + "join partners p on p.id = t.partner_id\n"
                        + "left join transaction_items i on i.transaction_id = t.id\n"
                        + "where t.kind = @kind and t.tx_date between @from and @to\n"
                        + "group by t.id";
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        // One row arrives per transaction, and each row is folded into the summary for its
        // partner.
        var acc = new Dictionary<long, AggPartnerLedgerSummary>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            long id = r.GetInt64(0), pid = r.GetInt64(1);
            string date = r.GetString(2);
            decimal amount = r.GetDecimal(3);
            if (!acc.TryGetValue(pid, out var a)) acc[pid] = a = new AggPartnerLedgerSummary();
            a.Count++;
            a.Total += amount;
            var when = DateTime.Parse(date, CultureInfo.InvariantCulture);
            // LastDate is the largest parsed date; the first row for a partner always sets it.
            if (a.Count == 1 || when > a.LastDate) a.LastDate = when;
            // LeadDate/LeadId track the latest transaction by ordinal date text, with the larger
            // id winning ties. Example: rows (id 5, same date) then (id 9, same date) leave LeadId
            // 9.
            int cmp = string.CompareOrdinal(date, a.LeadDate);
            if (a.Count == 1 || cmp > 0 || (cmp == 0 && id > a.LeadId))
            {
                a.LeadDate = date;
                a.LeadId = id;
            }
        }

        return acc;
    }

    // 한 거래처의 기간 거래 총액 — 전표마다 합친 값을 더한다.
    public decimal GetPartnerChargeTotal(TransactionKind kind, long partnerId, DateTime from, DateTime to)
    {
        // Because the query groups by transaction, there is one summed row per transaction, and
        // the loop adds them up. If nothing matches, no rows come back and the result is 0.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select coalesce(sum(i.amount), 0)\n"
                        + "from transactions t\n"
                        + "join partners p on p.id = t.partner_id\n"
                        + "left join transaction_items i on i.transaction_id = t.id\n"
                        + "where t.kind = @kind and t.partner_id = @partner_id\n"
                        + "  and t.tx_date between @from and @to\n"
                        + "group by t.id";
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@partner_id", partnerId);
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        decimal total = 0;
        using var r = cmd.ExecuteReader();
        while (r.Read()) total += r.GetDecimal(0);
        return total;
    }

    // 한 거래처의 기간 결제액 합.
    public decimal AggPaymentTotal(long partnerId, string kind, DateTime from, DateTime to)
    {
        // Payment rows are summed in C#, not in SQL; kind is compared as the given string.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select amount from payments\n"
                        + "where kind = @kind and pay_date between @from and @to and partner_id = @partner_id";
        AddParam(cmd, "@kind", kind);
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        AddParam(cmd, "@partner_id", partnerId);
        decimal total = 0;
        using var r = cmd.ExecuteReader();
        while (r.Read()) total += r.GetDecimal(0);
        return total;
    }

    // 거래처별 기간 거래 건수·총액 — 전표마다 한 줄로 합쳐 거래처별로 모은다.
    private Dictionary<long, (int Count, decimal Total)> AggChargesByPartner(
        TransactionKind kind, DateTime from, DateTime to)
    {
        // Count is the number of transactions per partner, not item lines, because each
        // transaction yields one row.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select t.partner_id, coalesce(sum(i.amount), 0)\n"
                        + "from transactions t\n"
                        + "join partners p on p.id = t.partner_id\n"
                        + "left join transaction_items i on i.transaction_id = t.id\n"
                        + "where t.kind = @kind and t.tx_date between @from and @to\n"
                        + "group by t.id";               // 전표마다 한 줄 — 줄 수 더하기가 제자리
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var acc = new Dictionary<long, (int, decimal)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var pid = r.GetInt64(0);
            // A missing partner starts from (0, 0) and then becomes (1, that transaction's total).
            var (n, total) = acc.GetValueOrDefault(pid);
            acc[pid] = (n + 1, total + r.GetDecimal(1));
        }

        return acc;
    }

    // 기간 이월 총액 — 거래처별 합(한 방).
    public Dictionary<long, decimal> GetPartnerChargeTotalsBefore(
        TransactionKind kind, DateTime ancient, DateTime before)
        => AggChargesByPartner(kind, ancient, before).ToDictionary(x => x.Key, x => x.Value.Item2);

    // 기간의 쪽·총액을 "종류 필터"가 한 질문으로 처리.
    public Dictionary<long, (int Count, decimal Total)> GetPeriodLinesByPartner(
        TransactionKind kind, DateTime from, DateTime to)
        => AggChargesByPartner(kind, from, to);

    // 기간의 결제 거래처별 쪽수·총액 — 한 방의 합으로.
    public Dictionary<long, (int Count, decimal Total)> AggPaymentsByPartner(
        string kind, DateTime from, DateTime to)
    {
        // Count here is the number of payment rows per partner in the period.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select partner_id, amount from payments where kind = @kind and pay_date between @from and @to";
        AddParam(cmd, "@kind", kind);
        AddParam(cmd, "@from", D(from)); AddParam(cmd, "@to", D(to));
        var acc = new Dictionary<long, (int, decimal)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var pid = reader.GetInt64(0);
            var (n, total) = acc.GetValueOrDefault(pid);
            acc[pid] = (n + 1, total + reader.GetDecimal(1));
        }
        return acc;
    }

    // 모든 거래처의 이름.
    public Dictionary<long, string> AggPartnerNames()
    {
        // Covers every partner row, with no kind or period filter.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select id, name from partners";
        var acc = new Dictionary<long, string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) acc[r.GetInt64(0)] = r.GetString(1);
        return acc;
    }

    // 기간의 모든 거래 총액 한 방에.
    // 같은 날짜는 id 큰 쪽(나중에 쓴 거래)이 앞 — 날짜 내림차순, 그다음 id 내림차순.
    public List<AggLedgerTotal> AggLedgerTotals(DateTime from, DateTime to)
    {
        // Covers every transaction kind, and Kind is returned as the stored text. The left join
        // gives 0 for transactions with no items.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select t.id, t.kind, t.tx_date, p.name, coalesce(sum(i.amount), 0)\n"
                        + "from transactions t\n"
                        + "join partners p on p.id = t.partner_id\n"
                        + "left join transaction_items i on i.transaction_id = t.id\n"
                        + "where t.tx_date between @from and @to\n"
                        + "group by t.id\n"
                        + "order by t.tx_date desc, t.id desc";
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var acc = new List<AggLedgerTotal>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            acc.Add(new AggLedgerTotal(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetDecimal(4)));
        return acc;
    }

    // 한 거래처의 기간 거래 줄 — 날짜 내림차순(같은 날짜는 id 큰 거래 먼저), 거래 안에서는 줄 순서대로.
    public List<(DateTime, TransactionLine)> AggPartnerPeriodItems(
        TransactionKind kind, long partnerId, DateTime from, DateTime to)
    {
        // Uses an inner join on items, so transactions with no lines are left out; lines within
        // one transaction follow item id order.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select t.tx_date,\n"
                        + "       coalesce(i.product_id, 0), i.product_code, i.product_name, i.origin, i.spec, i.unit, i.quantity, i.unit_price, i.amount, i.memo, i.grade,\n"
                        + "       i.commission_vendor_id, i.commission_rate, i.commission_amount, coalesce(i.updated_at, ''), coalesce(i.source_purchase_item_id, 0), i.manual_unit_cost,\n"
                        + "       coalesce(i.shipper, '')\n"
                        + "from transactions t\n"
                        + "join partners p on p.id = t.partner_id\n"
                        + "join transaction_items i on i.transaction_id = t.id\n"
                        + "where t.kind = @kind and t.partner_id = @partner_id\n"
                        + "  and t.tx_date between @from and @to\n"
                        + "order by t.tx_date desc, t.id desc, i.id";
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@partner_id", partnerId);
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var acc = new List<(DateTime, TransactionLine)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var date = DateTime.Parse(r.GetString(0), CultureInfo.InvariantCulture);
            // manual_unit_cost keeps NULL as null. Null product_id, updated_at and
            // source_purchase_item_id are turned into 0 or "" in SQL, and null shipper becomes "".
            decimal? manualUnitCost = r.IsDBNull(17) ? null : r.GetDecimal(17);
            // Column 18, shipper, is passed before an empty string, followed by the manual unit
            // cost.
            acc.Add((date, new TransactionLine(
                r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6),
                r.GetDecimal(7), r.GetDecimal(8), r.GetDecimal(9), r.GetString(10), r.GetString(11),
                r.GetInt64(12), r.GetDecimal(13), r.GetDecimal(14), r.GetString(15), r.GetInt64(16),
                r.GetString(18), "", manualUnitCost)));
        }
        return acc;
    }

    // 기간 거래별 품목 재료(품목명·수량·단위·단가·금액) — 거래 id로 묶는다. partnerId가 없으면 모든 거래처.
    public Dictionary<long, List<(string, decimal, string, decimal, decimal)>> AggPartnerPeriodItemNames(
        TransactionKind kind, long? partnerId, DateTime from, DateTime to)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // "@partner_id = 0" switches off the partner filter, so both a null partnerId and an id of
        // 0 mean all partners.
        cmd.CommandText = "select t.id, i.product_name, i.quantity, i.unit, i.unit_price, i.amount\n"
                        + "from transactions t\n"
                        + "join transaction_items i on i.transaction_id = t.id\n"
                        + "where t.kind = @kind and (@partner_id = 0 or t.partner_id = @partner_id)\n"
                        + "  and t.tx_date between @from and @to\n"
                        + "order by t.id, i.id";
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@partner_id", partnerId.GetValueOrDefault());
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var acc = new Dictionary<long, List<(string, decimal, string, decimal, decimal)>>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetInt64(0);
            // Rows are ordered by transaction id and then item id, so each list keeps its item
            // lines in id order.
            if (!acc.TryGetValue(id, out var lines)) acc[id] = lines = new List<(string, decimal, string, decimal, decimal)>();
            lines.Add((r.GetString(1), r.GetDecimal(2), r.GetString(3), r.GetDecimal(4), r.GetDecimal(5)));
        }
        return acc;
    }

    // 품목별 마지막 거래일.
    public Dictionary<long, DateTime> AggProductLastDates()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Lines with no product id are skipped. max() on the date text picks the lexically
        // greatest date, which is then parsed.
        cmd.CommandText = "select ti.product_id, max(t.tx_date)\n"
                        + "from transactions t\n"
                        + "cross join transaction_items ti on ti.transaction_id = t.id\n"
                        + "where ti.product_id is not null\n"
                        + "group by ti.product_id";
        using var r = cmd.ExecuteReader();
        var acc = new Dictionary<long, DateTime>();
        while (r.Read())
            acc[r.GetInt64(0)] = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture);
        return acc;
    }

    // ── 화면 캐시 — 데이터 버전과 장부 표식이 그대로면 집계를 다시 돌리지 않는다 ──
    // 버전이 바뀌면 옛 버전의 항목은 모두 버린다.
    private T AggMemo<T>(string key, string stamp, Func<T> compute) where T : class
    {
        // The version is read before computing, and the stored entry is tagged with that value.
        var version = DataVersion;
        lock (_aggMemoLock)
        {
            if (_aggMemo.TryGetValue(key, out var hit) && hit.Item1 == version && hit.Item2 == stamp)
                return (T)hit.Item3;
        }

        // compute runs outside the lock, so a slow query does not block other readers. Two callers
        // that miss at the same time may both compute, and the later store wins.
        var value = compute();
        lock (_aggMemoLock)
        {
            // Entries from other versions are dropped only when a new value is stored, never on a
            // lookup.
            foreach (var stale in _aggMemo.Where(x => x.Value.Item1 != version).Select(x => x.Key).ToList())
                _aggMemo.Remove(stale);
            _aggMemo[key] = (version, stamp, value);
        }
        return value;
    }

    // 장부의 가벼운 표식 — 최대 품목 줄 id·최대 거래 id·거래 수.
    internal string AggLedgerStamp()
    {
        // Produces "maxItemId/maxTransactionId/count"; any change to these three values makes a
        // cached ledger result miss.
        using var conn = Open();
        var stamp = ReadLedgerStamp(conn);
        return $"{stamp.MaxItemId}/{stamp.MaxTransactionId}/{stamp.TransactionCount}";
    }

    /// <summary>
    /// Empties the whole cache whatever the version, so the next cached call recomputes.
    /// </summary>
    internal void AggForget()
    {
        lock (_aggMemoLock)
        {
            _aggMemo.Clear();
        }
    }

    // 캐시에서 읽는 집계 — 같은 장부마다 한 방.
    public IReadOnlyDictionary<long, decimal> AggCachedPartnerBalances()
        => AggMemo<Dictionary<long, decimal>>("partner_balances", AggLedgerStamp(), GetPartnerBalances);

    /// <summary>
    /// The period is part of the key, so each from/to pair has its own entry.
    /// </summary>
    public IReadOnlyDictionary<long, DateTime> AggCachedLastTransactionDates(DateTime from, DateTime to)
        => AggMemo<Dictionary<long, DateTime>>("last_tx_dates|" + D(from) + "|" + D(to), AggLedgerStamp(),
            () => GetLastTransactionDates(from, to));

    public IReadOnlyDictionary<long, AggPartnerLedgerSummary> AggCachedPartnerLedgerSummaries(
        TransactionKind kind, DateTime from, DateTime to)
        => AggMemo<Dictionary<long, AggPartnerLedgerSummary>>($"partner_ledger|{kind}|{D(from)}|{D(to)}", AggLedgerStamp(),
            () => GetPartnerLedgerSummaries(kind, from, to));

    // 품목 표식과 장부 표식이 모두 같을 때만 캐시를 쓴다.
    public IReadOnlyDictionary<long, DateTime> AggCachedProductLastDates()
        => AggMemo<Dictionary<long, DateTime>>("product_last_dates", AggProductsStamp() + "|" + AggLedgerStamp(),
            AggProductLastDates);

    // 가져온 거래·결제 id — 가져오기 참조 표식이 같으면 캐시.
    public IReadOnlySet<long> AggImportedTransactionIds()
        => AggMemo<HashSet<long>>("imported_tx_ids", AggImportRefsStamp(), GetImportedTransactionIds);

    public IReadOnlySet<long> AggImportedPaymentIds()
        => AggMemo<HashSet<long>>("imported_pay_ids", AggImportRefsStamp(), GetImportedPaymentIds);

    /// <summary>
    /// Uses max rowid and row count; an empty table gives "0/0".
    /// </summary>
    private string AggImportRefsStamp()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select coalesce(max(rowid), 0), count(*) from import_source_refs";
        using var r = cmd.ExecuteReader();
        return r.Read() ? $"{r.GetInt64(0)}/{r.GetInt64(1)}" : "";
    }

    // 품목 표식 — 품목 수와 코드·이름·분류·규격·단위·사용 여부의 해시.
    internal string AggProductsStamp()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Columns 1 to 5 are read as text, column 6 as an integer; the stamp is the row count plus
        // the final AggHash value in 16 hex digits.
        cmd.CommandText = "select id, code, name, category, spec, unit, is_active from products";
        using var r = cmd.ExecuteReader();
        var hash = new AggHash();
        int count = 0;
        while (r.Read())
        {
            count++;
            hash.Add(r.GetInt64(0));
            for (int col = 1; col <= 5; col++)
                hash.Add(r.IsDBNull(col) ? "\u0001" : r.GetString(col));
            // A NULL is_active is hashed as -1, which keeps it distinct from 0.
            hash.Add(r.IsDBNull(6) ? -1L : r.GetInt64(6));
        }
        return $"{count}:{hash.Value:x16}";
    }

    // 재고 조정 표식 — 건수·최대 id·수량/품목/가중 합.
    internal string AggStockAdjustmentsStamp()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // total() returns a floating-point value and gives 0.0 on an empty table. Weighting by id
        // * quantity means moving quantity between rows changes the stamp even when the plain sums
        // stay the same.
        cmd.CommandText = "select count(*), coalesce(max(id), 0), total(quantity), total(product_id), total(id * quantity) from stock_adjustments";
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return "";
        // Round-trip "R" formatting under the invariant culture keeps the text the same for equal
        // values on any system locale.
        return string.Create(CultureInfo.InvariantCulture,
            $"{r.GetInt64(0)}/{r.GetInt64(1)}/{r.GetDouble(2):R}/{r.GetDouble(3):R}/{r.GetDouble(4):R}");
    }

    // 사업자등록번호(숫자 10자리)로 거래처를 찾는다 — 자릿수가 맞지 않으면 null.
    public Partner? FindPartnerByBizNo(PartnerKind kind, string digits)
    {
        // The input is reduced with ScanChecks.Digits before the length check; anything other than
        // exactly 10 characters returns null without querying.
        digits = ScanChecks.Digits(digits);
        if (digits.Length != 10) return null;
        return PartnerAccounts.Unique(GetPartnerAccounts(kind, digits));
    }
}
