/*
 * Keeps the ledger's schema, per-PC settings, LAN main license and import and correction writes in
 * step with the LAN role held in _lanRole. Setting reads and writes go either to the per-PC file
 * at _pcSettingsPath or to the shared ledger at _databasePath, and a Sub PC can also fall back to
 * its own ledger's settings. Imports record every source key in import_source_refs. A source row
 * therefore creates or extends a transaction only once. Later, the legacy-fix loaders read those
 * refs back, and ApplyLegacyFix changes lines, merges slips and updates partner corners in one
 * transaction. It compares ledger snapshots taken before and after the changes, and rolls
 * everything back if they differ.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// When schema writes are not allowed, nothing is created. Each table named by a
    /// CreateTableIfNotExists match in the script must already exist, and the first missing one
    /// raises SubSchemaMissing.
    /// </summary>
    private static void ExecuteSchema(SqliteConnection db, string sql)
    {
        if (SchemaWritesAllowed(db))
        {
            Execute(db, sql);
            return;
        }

        foreach (Match m in CreateTableIfNotExists.Matches(sql))
        {
            string table = m.Groups[1].Value;
            if (!TableExists(db, table))
                throw SubSchemaMissing(table);
        }
    }

    /// <summary>LAN 환경에서 호출 측이 사본/주 설정 경로로 옮겨야 하는 키인지 — 단독(Solo) 환경에서는 항상 false.</summary>
    private bool UsesPcSettings(string key)
        => _lanRole != LanRole.Standalone && PcSettings.IsPerPcKey(key);

    /// <summary>
    /// A true result tells the caller to use value and skip the shared ledger. Value may still be
    /// null. Standalone roles and non-per-PC keys return false. A hit in the per-PC file returns
    /// that value. A Sub PC then tries its own ledger, and returns true with null if that also
    /// lacks the key, so it never reads a per-PC key from the shared ledger. A Main PC with no file
    /// entry returns false and reads the ledger.
    /// </summary>
    private bool TryGetPcSetting(string key, out string? value)
    {
        value = null;
        if (!UsesPcSettings(key)) return false;
        if (PcSettings.TryGet(_pcSettingsPath, key, out string pcValue))
        {
            value = pcValue;
            return true;
        }
        if (_lanRole == LanRole.Sub && OwnLedgerFallback().TryGetValue(key, out string? ownValue))
        {
            value = ownValue;
            return true;
        }
        return _lanRole == LanRole.Sub;
    }

    /// <summary>
    /// Returns an empty map when the settings path has no directory, or when path resolution
    /// throws. It also returns an empty map when the own-ledger file in that directory resolves,
    /// case-insensitively, to the database already open. That stops the shared ledger being read
    /// back as its own fallback.
    /// </summary>
    private Dictionary<string, string> OwnLedgerFallback()
    {
        string dir = Path.GetDirectoryName(_pcSettingsPath) ?? "";
        if (dir.Length == 0) return new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (string.Equals(Path.GetFullPath(OwnLedgerSettings.PathFor(dir)), Path.GetFullPath(_databasePath), StringComparison.OrdinalIgnoreCase))
                return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        return OwnLedgerSettings.Snapshot(dir, false);
    }

    /// <summary>
    /// Only a Sub PC merges. Its own-ledger values form the base and per-PC file values override
    /// them. For example, a fallback of {a=1, b=2} and a file of {b=3} give {a=1, b=3}.
    /// </summary>
    private Dictionary<string, string> PcSnapshotWithFallback()
    {
        Dictionary<string, string> pc = PcSettings.Snapshot(_pcSettingsPath);
        if (_lanRole != LanRole.Sub) return pc;
        Dictionary<string, string> merged = new(OwnLedgerFallback(), StringComparer.Ordinal);
        foreach (var (key, value) in pc) merged[key] = value;
        return merged;
    }

    /// <summary>
    /// True means the value went to the per-PC file, so the caller should not also write it to the
    /// shared ledger.
    /// </summary>
    private bool TrySavePcSetting(string key, string value)
    {
        if (!UsesPcSettings(key)) return false;
        PcSettings.Set(_pcSettingsPath, key, value);
        return true;
    }

    /// <summary>
    /// On a Sub PC, per-PC keys already loaded from the shared ledger are removed first, so another
    /// PC's values cannot show through. ToList copies the keys before removal, which avoids
    /// changing the map while it is enumerated. Only per-PC keys with the prefix are then copied
    /// in, and secret keys are never added here.
    /// </summary>
    private void MergePcSettings(Dictionary<string, string> map, string prefix)
    {
        if (_lanRole == LanRole.Standalone) return;
        if (_lanRole == LanRole.Sub)
        {
            foreach (string key in map.Keys.Where(PcSettings.IsPerPcKey).ToList())
                map.Remove(key);
        }
        foreach (var (key, value) in PcSnapshotWithFallback())
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal) && PcSettings.IsPerPcKey(key) && !SecretSettingKeys.Contains(key))
                map[key] = value;
        }
    }

    /// <summary>
    /// Outside Standalone, the result is distinct and sorted ordinally. The Standalone case returns
    /// the input list unchanged, so it keeps the caller's order.
    /// </summary>
    private List<string> MergePcSettingKeys(List<string> keys, string prefix)
    {
        if (_lanRole == LanRole.Standalone) return keys;
        IEnumerable<string> kept = _lanRole != LanRole.Sub ? keys : keys.Where(k => !PcSettings.IsPerPcKey(k));
        SortedSet<string> merged = new(kept, StringComparer.Ordinal);
        foreach (string key in PcSnapshotWithFallback().Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal) && PcSettings.IsPerPcKey(key))
                merged.Add(key);
        }
        return merged.ToList();
    }

    /// <summary>
    /// Works like MergePcSettings but applies to every per-PC key, with no prefix filter and no
    /// secret-key exclusion.
    /// </summary>
    private void OverlayPcSettings(Dictionary<string, string> current)
    {
        if (_lanRole == LanRole.Standalone) return;
        if (_lanRole == LanRole.Sub)
        {
            foreach (string key in current.Keys.Where(PcSettings.IsPerPcKey).ToList())
                current.Remove(key);
        }
        foreach (var (key, value) in PcSnapshotWithFallback())
        {
            if (PcSettings.IsPerPcKey(key))
                current[key] = value;
        }
    }

    internal LanRole LanRoleForTest => _lanRole;

    internal LanRole LedgerLanRole => _lanRole;

    /// <summary>
    /// Only a Main PC with a non-blank serial and fingerprint writes anything. The PC name is
    /// trimmed but may be blank. The lan_meta table is created here if it is missing, because this
    /// can run before any other code has made it.
    /// </summary>
    internal void SaveLanMainLicense(string serial, string fingerprint, string pcName)
    {
        if (_lanRole != LanRole.Main || serial.Trim().Length == 0 || fingerprint.Trim().Length == 0) return;
        using var db = Open();
        Execute(db, @"create table if not exists lan_meta (key text primary key, value text)");
        foreach (var (key, val) in new[] { (LanMetaMainLicense, serial.Trim()), (LanMetaMainFingerprint, fingerprint.Trim()), (LanMetaMainPcName, pcName.Trim()) })
        using (var c = db.CreateCommand())
        {
            // The upsert updates only when the stored value differs. The "is not" operator also
            // treats a NULL stored value as different.
            c.CommandText = @"insert into lan_meta(key, value) values(@k, @v)
on conflict(key) do update set value=excluded.value where value is not excluded.value";
            AddParam(c, "@k", key); AddParam(c, "@v", val);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns null when lan_meta is absent, when the serial or fingerprint is blank after
    /// trimming, or when SQLite throws. The query filters on literal key names while the lookups
    /// use the LanMeta constants, so the two must name the same keys.
    /// </summary>
    internal LanSubLicense.MainLicense? ReadLanMainLicense()
    {
        try
        {
            using var db = Open();
            if (!TableExists(db, "lan_meta")) return null;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var c = db.CreateCommand())
            {
                c.CommandText = "select key, value from lan_meta where key in ('main_license', 'main_fingerprint', 'main_pc_name')";
                using var r = c.ExecuteReader();
                while (r.Read()) map[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
            }
            var serial = map.GetValueOrDefault(LanMetaMainLicense, "").Trim();
            var fp = map.GetValueOrDefault(LanMetaMainFingerprint, "").Trim();
            return serial.Length > 0 && fp.Length > 0
                ? new LanSubLicense.MainLicense(serial, fp, map.GetValueOrDefault(LanMetaMainPcName, ""))
                : null;
        }
        catch (SqliteException) { return null; }
    }

    internal string LedgerPath => _databasePath;

    /// <summary>
    /// Maps each source key of one source to its transaction id. A NULL link, meaning the key is
    /// recorded but not yet linked, comes back as 0.
    /// </summary>
    public Dictionary<string, long> GetImportSourceRefMap(string source)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select source_key, transaction_id from import_source_refs where source=@source";
        AddParam(cmd, "@source", source);
        Dictionary<string, long> map = new(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read()) map[r.GetString(0)] = r.IsDBNull(1) ? 0 : r.GetInt64(1);
        return map;
    }

    /// <summary>
    /// Returns the new or extended transaction id, or 0 when nothing was written. The
    /// recent-purchase memo and data version are touched before the duplicate check, so they change
    /// even when the call writes nothing.
    /// </summary>
    public long SaveImportedMergedTransaction(TransactionDraft draft, string source,
        IReadOnlyList<string> sourceKeys, IReadOnlyList<long> appendCandidates,
        out bool inserted, out bool appended, out bool skippedLocked)
    {
        inserted = false;
        appended = false;
        skippedLocked = false;
        // An empty key list leaves all three flags false and returns before any cache or version
        // change.
        if (sourceKeys.Count == 0) return 0;
        InvalidateRecentPurchaseMemo();
        BumpDataVersion();
        using var db = Open();
        using var tx = db.BeginTransaction();

        // 1) 원본 행 중복 검사 — 모두 새 행일 때만 진행(하나라도 있으면 전체 건너뜀)
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"insert into import_source_refs(source, source_key) values(@source, @key)
on conflict(source, source_key) do nothing;
select changes();";
            var sourceParam = cmd.Parameters.Add("@source", SqliteType.Text); sourceParam.Value = source;
            var keyParam = cmd.Parameters.Add("@key", SqliteType.Text);
            foreach (string key in sourceKeys)
            {
                keyParam.Value = key;
                // changes() is 0 when the key already existed. Rolling back also undoes inserts of
                // earlier keys in the same call. For example, with keys [A, B] where B is known, A
                // is not kept either.
                if (Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                {
                    tx.Rollback();
                    return 0;
                }
            }
        }

        // 2) 이어 붙일 후보 중 잠금 없는 첫 거래
        string dateText = draft.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        long transactionId = 0;
        // Candidates are positive, distinct and tried in ascending id order. One must match kind,
        // partner and date. The first unlocked match wins, so skippedLocked can be true even when
        // appended is also true.
        foreach (long appendId in appendCandidates.Where(id => id > 0).Distinct().Order())
        {
            using var checkCmd = db.CreateCommand();
            checkCmd.Transaction = tx;
            checkCmd.CommandText = "select id from transactions where id=@id and kind=@kind and partner_id=@partner and tx_date=@date";
            AddParam(checkCmd, "@id", appendId);
            AddParam(checkCmd, "@kind", draft.Kind.ToString());
            AddParam(checkCmd, "@partner", draft.PartnerId);
            AddParam(checkCmd, "@date", dateText);
            object? exists = checkCmd.ExecuteScalar();
            if (exists is null or DBNull) continue;
            if (IsLockedForImportAppend(db, tx, appendId))
            {
                skippedLocked = true; // 신고가 진행됐거나 세금계산서가 연결된 거래
                continue;
            }
            transactionId = Convert.ToInt64(exists, CultureInfo.InvariantCulture);
            appended = true;
            break;
        }

        // 3) 새 거래 헤더
        if (transactionId == 0)
        {
            // With no usable candidate, a new header carries the draft memo. An appended
            // transaction keeps its own memo.
            using (var cmd = db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"insert into transactions(tx_date, kind, partner_id, memo)
values(@date, @kind, @partner_id, @memo);
select last_insert_rowid();";
                AddParam(cmd, "@date", dateText);
                AddParam(cmd, "@kind", draft.Kind.ToString());
                AddParam(cmd, "@partner_id", draft.PartnerId);
                AddParam(cmd, "@memo", draft.Memo);
                transactionId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        // 4) 품목 줄 추가
        foreach (TransactionLine line in draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)))
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"insert into transaction_items(transaction_id, product_id, product_code, product_name, origin, spec, unit, quantity, unit_price, amount, memo, grade,
    shipper, corner)
values(@transaction_id, @product_id, @product_code, @product_name, @origin, @spec, @unit, @quantity, @unit_price, @amount, @memo, @grade,
    @shipper, @corner)";
            AddParam(cmd, "@transaction_id", transactionId);
            AddParam(cmd, "@product_id", line.ProductId == 0 ? DBNull.Value : line.ProductId);
            AddParam(cmd, "@product_code", line.ProductCode);
            AddParam(cmd, "@product_name", line.ProductName);
            AddParam(cmd, "@origin", line.Origin);
            AddParam(cmd, "@spec", line.Spec);
            AddParam(cmd, "@unit", line.Unit);
            AddParam(cmd, "@quantity", line.Quantity);
            AddParam(cmd, "@unit_price", line.UnitPrice);
            AddParam(cmd, "@amount", line.Amount);
            AddParam(cmd, "@memo", line.Memo);
            AddParam(cmd, "@grade", line.Grade);
            AddParam(cmd, "@shipper", (line.Shipper ?? "").Trim());
            AddParam(cmd, "@corner", (line.Corner ?? "").Trim());
            cmd.ExecuteNonQuery();
        }

        // 5) 줄 부가세 스냅샷  6) 원본 행 → 거래 연결
        SnapshotLineVat(db, tx, transactionId, null, true, null);
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "update import_source_refs set transaction_id=@tid where source=@source and source_key=@key";
            var tidParam = cmd.Parameters.Add("@tid", SqliteType.Integer); tidParam.Value = transactionId;
            var sourceParam = cmd.Parameters.Add("@source", SqliteType.Text); sourceParam.Value = source;
            var keyParam = cmd.Parameters.Add("@key", SqliteType.Text);
            foreach (string key in sourceKeys)
            {
                keyParam.Value = key;
                cmd.ExecuteNonQuery();
            }
        }

        tx.Commit();
        // The data version is bumped a second time after commit, so readers who saw the first bump
        // still notice the committed rows.
        BumpDataVersion();
        inserted = true;
        return transactionId;
    }

    // 이어 붙이는 대상 거래에 세금계산서가 연결돼 있거나 대기·보류·제출 전 단계가 아닌 신고가 있으면 제외.
    private static bool IsLockedForImportAppend(SqliteConnection db, SqliteTransaction tx, long transactionId)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"select exists(select 1 from tax_invoice_links where transaction_id = @id)
    or exists(select 1 from pass_reports where transaction_id = @id and status not in ('대기','보류','합산대기','제출준비','제출중','오류'))";
        AddParam(cmd, "@id", transactionId);
        // Both EXISTS checks yield 0 or 1, so any tax invoice link, or any report in a status
        // outside the listed ones, locks the transaction.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    // ---------- 과거 거래 줄 보정 ----------

    /// <summary>보정 대상 원본(들)에서 들여온 전표 목록.</summary>
    public List<LegacyFixSlip> LoadLegacyFixSlips(IReadOnlyList<string> sources)
    {
        List<LegacyFixSlip> result = [];
        // Returns early on an empty list, because otherwise the IN clause would have no
        // placeholders. Each source gets its own @s0, @s1 and so on parameter.
        if (sources.Count == 0) return result;
        using var db = Open();
        using var cmd = db.CreateCommand();
        string[] placeholders = sources.Select((_, i) => "@s" + i).ToArray();
        // The inner join drops refs not yet linked to a transaction. There is one row per ref, so
        // a transaction fed by several source keys appears once for each key.
        cmd.CommandText = @"select r.id, r.source, r.source_key, t.id, t.partner_id, t.tx_date, t.kind, t.memo
from import_source_refs r
join transactions t on t.id = r.transaction_id
where r.source in (" + string.Join(",", placeholders) + @")
order by r.id";
        for (int i = 0; i < sources.Count; i++) AddParam(cmd, placeholders[i], sources[i]);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            result.Add(new LegacyFixSlip(
                r.GetInt64(0), r.GetString(1), r.GetString(2),
                r.GetInt64(3), r.GetInt64(4), ParseLedgerDate(r.GetString(5)),
                r.GetString(6), r.GetString(7)));
        }
        return result;
    }

    /// <summary>
    /// Each item appears once even if several refs point at its transaction. Nullable grade,
    /// shipper and corner come back as empty strings, and rows are grouped by transaction in
    /// item-id order.
    /// </summary>
    public List<LegacyFixLine> LoadLegacyFixLines(IReadOnlyList<string> sources)
    {
        List<LegacyFixLine> result = [];
        if (sources.Count == 0) return result;
        using var db = Open();
        using var cmd = db.CreateCommand();
        string[] placeholders = sources.Select((_, i) => "@s" + i).ToArray();
        cmd.CommandText = @"select i.id, i.transaction_id, i.product_code, i.product_name, i.quantity, i.unit_price, i.amount, i.memo,
       coalesce(i.grade, ''), coalesce(i.shipper, ''), coalesce(i.corner, '')
from transaction_items i
where i.transaction_id in (select transaction_id from import_source_refs where source in (" + string.Join(",", placeholders) + @"))
order by i.transaction_id, i.id";
        for (int i = 0; i < sources.Count; i++) AddParam(cmd, placeholders[i], sources[i]);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            result.Add(new LegacyFixLine(
                r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3),
                r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6), r.GetString(7),
                r.GetString(8), r.GetString(9), r.GetString(10)));
        }
        return result;
    }

    /// <summary>
    /// Returns transaction id mapped to its invoice ids joined in ascending order, for example 5 to
    /// "12,40". The fixed order makes equal link sets give equal strings.
    /// </summary>
    public Dictionary<long, string> GetTaxInvoiceLinkSets()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select transaction_id, invoice_id from tax_invoice_links order by transaction_id, invoice_id";
        Dictionary<long, List<long>> sets = new();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            long txId = r.GetInt64(0);
            if (!sets.TryGetValue(txId, out var list)) sets[txId] = list = [];
            list.Add(r.GetInt64(1));
        }
        return sets.ToDictionary(x => x.Key, x => string.Join(",", x.Value));
    }

    /// <summary>
    /// Only the first ten characters are parsed, so a trailing time part is ignored. Text that
    /// cannot be parsed becomes DateTime.MinValue rather than throwing.
    /// </summary>
    private static DateTime ParseLedgerDate(string text)
        => DateTime.TryParseExact(text.Length >= 10 ? text[..10] : text, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d.Date : DateTime.MinValue;

    /// <summary>품목 줄(등급·코너·출하주)·거래처 코너·전표 합치기를 한 트랜잭션으로 적용하고,
    /// 적용 전후 장부 값이 다르면 되돌린다.</summary>
    public LegacyFixApplyOutcome ApplyLegacyFix(IReadOnlyList<LegacyFixLineChange> changes,
        IReadOnlyList<LegacyFixMerge> merges, IReadOnlyDictionary<long, string> partnerCorners)
    {
        // The writability check runs before the connection opens. The moved-item map is created
        // outside the try block so that both failure paths can still return it.
        AppMode.EnsureWritable();
        Dictionary<string, int> movedItemsByTarget = new(StringComparer.Ordinal);
        using var db = Open();
        using var tx = db.BeginTransaction();
        try
        {
            // The before snapshot is read inside the same transaction as the changes, so both
            // snapshots see one consistent ledger.
            LegacyFixCheck before = LegacyFixCheck.Take(db, tx);

            int lineUpdated = 0;
            if (changes.Count > 0)
            {
                using var cmd = db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "update transaction_items set grade=@grade, corner=@corner, shipper=@shipper where id=@id";
                var gradeParam = cmd.Parameters.Add("@grade", SqliteType.Text);
                var cornerParam = cmd.Parameters.Add("@corner", SqliteType.Text);
                var shipperParam = cmd.Parameters.Add("@shipper", SqliteType.Text);
                var idParam = cmd.Parameters.Add("@id", SqliteType.Integer);
                // One prepared command is reused for every change, with only the parameter values
                // swapped. Each value is trimmed, and null becomes an empty string.
                cmd.Prepare();
                foreach (var c in changes)
                {
                    gradeParam.Value = (c.Grade ?? "").Trim();
                    cornerParam.Value = (c.Corner ?? "").Trim();
                    shipperParam.Value = (c.Shipper ?? "").Trim();
                    idParam.Value = c.ItemId;
                    // This counts rows actually updated, so item ids that no longer exist add 0.
                    lineUpdated += cmd.ExecuteNonQuery();
                }
            }

            int transactionsMerged = 0;
            if (merges.Count > 0)
                transactionsMerged = MergeTransactions(db, tx, merges, movedItemsByTarget);

            int cornerUpdated = 0;
            if (partnerCorners.Count > 0)
            {
                using var cmd = db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "update partners set corners=@corners where id=@id";
                var cornersParam = cmd.Parameters.Add("@corners", SqliteType.Text);
                var idParam = cmd.Parameters.Add("@id", SqliteType.Integer);
                foreach (var (id, raw) in partnerCorners)
                {
                    // Each partner's raw text goes through Partner.CornerText as a single-element
                    // list, so it is stored in that method's format.
                    cornersParam.Value = Partner.CornerText([raw ?? ""]);
                    idParam.Value = id;
                    cornerUpdated += cmd.ExecuteNonQuery();
                }
            }

            // A test-only hook runs after all writes and before the after snapshot, so a test can
            // change the ledger inside the transaction to make the check fail.
            LegacyFixBeforeVerifyForTest?.Invoke(db, tx);
            LegacyFixCheck after = LegacyFixCheck.Take(db, tx);
            // An empty string from Compare means the two snapshots agree. Any other text describes
            // the difference.
            string check = LegacyFixCheck.Compare(before, after, transactionsMerged);
            if (check.Length > 0)
            {
                // On a mismatch all three counts are reported as 0. movedItemsByTarget is still
                // returned as MergeTransactions left it.
                tx.Rollback();
                return new LegacyFixApplyOutcome(false, "합치기 전후 장부 값이 달라 되돌렸습니다(바뀐 것 없음): " + check,
                    0, 0, 0, movedItemsByTarget, "");
            }

            // Caches and aggregates are reset only after commit, and the reconciliation message
            // uses the after snapshot.
            tx.Commit();
            string reconciled = $"거래처 {after.PartnerCount:N0}곳의 잔액·날짜별 합계·줄 수({after.ItemCount:N0}줄)·품목별 수량이 보정 전과 같습니다.";
            BumpDataVersion();
            InvalidateRecentPurchaseMemo();
            AggForget();
            return new LegacyFixApplyOutcome(true, "", lineUpdated, transactionsMerged, cornerUpdated, movedItemsByTarget, reconciled);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // A failing rollback is ignored so that the original error message reaches the caller.
            // Other exception types propagate, and the transaction is disposed by its using
            // statement.
            try { tx.Rollback(); } catch (Exception) { }
            return new LegacyFixApplyOutcome(false, "보정 중 오류가 나서 되돌렸습니다(바뀐 것 없음): " + ex.Message, 0, 0, 0, movedItemsByTarget, "");
        }
    }
}
