/*
 * Stores card transactions imported from the tax service, the learned per-merchant category and
 * VAT rules, and the version checks that let a second ("sub") computer share the main computer's
 * SQLite ledger. The import methods set up their tables lazily behind a per-instance flag, then
 * read or write money_records linked to hometax_card_imports through import_key. For sharing, the
 * main side creates every table, adds change-counting triggers and writes its version values into
 * lan_meta. A sub side checks those values when it first opens and installs temporary triggers
 * that abort writes while the main's recorded version is not compatible.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace JalvaTec
{
    internal sealed partial class AppDb
    {
        /// <summary>
        /// Sets _hometaxCardTablesReady only after every statement has run, so a failure leaves the
        /// flag false and the next call retries; "if not exists" makes repeated runs harmless. The
        /// flag belongs to this instance, so each new AppDb repeats the check once.
        /// </summary>
        private void EnsureHometaxCardTables(SqliteConnection db)
        {
            if (_hometaxCardTablesReady) return;
            using var c = db.CreateCommand();
            c.CommandText = @"create table if not exists hometax_card_imports (
    import_key text primary key,
    money_record_id integer not null default 0,
    imported_at text not null default current_timestamp
);
create table if not exists expense_category_rules (
    merchant_key text primary key,
    category text not null,
    updated_at text not null default current_timestamp
);";
            ExecuteSchema(db, c.CommandText);
            EnsureColumn(db, "hometax_card_imports", "biz_no", "text not null default ''");
            ExecuteSchema(db, @"create table if not exists merchant_vat_rules (
    merchant_key text primary key,
    vat_class text not null,
    updated_at text not null default current_timestamp
);");
            _hometaxCardTablesReady = true;
        }

        /// <summary>
        /// The join keeps only keys whose linked money record still exists, so an import row whose
        /// record was deleted is left out and that transaction can be imported again. Keys are
        /// compared ordinally, which means exact and case-sensitive.
        /// </summary>
        public HashSet<string> GetHometaxCardImportKeys()
        {
            using var db = Open();
            EnsureHometaxCardTables(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = @"select k.import_key from hometax_card_imports k
join money_records m on m.id = k.money_record_id";
            using var reader = cmd.ExecuteReader();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read()) keys.Add(reader.GetString(0));
            return keys;
        }

        // ─── 가져온 건(카드·추가 모두) → 저장된 기록 id 보관 / 매입매출세금계산서에서 종류·분류 수정용 ───

        public Dictionary<string, HometaxCardImported> GetHometaxCardImportMap()
        {
            // Uses the same join as the key set, so only keys with a live record appear.
            // import_key is the primary key, so each key maps to exactly one record; NULL
            // payment_method or vat_class values come back as empty strings.
            using var db = Open();
            EnsureHometaxCardTables(db);
            // Called before the query because the query reads m.vat_class from money_records.
            EnsureMoneyExtraColumns(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = @"select k.import_key, m.id, m.payment_method, m.vat_class from hometax_card_imports k
join money_records m on m.id = k.money_record_id";
            using var reader = cmd.ExecuteReader();
            var map = new Dictionary<string, HometaxCardImported>(StringComparer.Ordinal);
            while (reader.Read())
                map[reader.GetString(0)] = new HometaxCardImported(
                    reader.GetInt64(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                    reader.IsDBNull(3) ? "" : reader.GetString(3));
            return map;
        }

        /// <summary>메모의 불공제 표시는 vat_class 변경에 따라 함께 맞춘다(저장할 때는 항상 앞에 둠).</summary>
        public bool UpdateHometaxCardVatClass(long id, string vatClass)
        {
            AppMode.EnsureWritable();
            using var db = Open();
            EnsureMoneyExtraColumns(db);
            string memo;
            using (var read = db.CreateCommand())
            {
                read.CommandText = "select memo from money_records where id=@id";
                AddParam(read, "@id", id);
                var v = read.ExecuteScalar();
                // ExecuteScalar gives null when no row has this id, so an unknown id returns false
                // and nothing is updated; a NULL memo comes back as DBNull and is treated as
                // empty.
                if (v == null) return false;
                memo = v is DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            }
            // The memo is a " · "-joined list. Every existing 불공제 segment is removed first, so the
            // marker appears at most once and disappears when the class changes to anything else.
            // Example: "A · B" set to 불공제 becomes "A · 불공제 · B", and setting it back gives "A ·
            // B"; a single-segment memo "A" becomes "A · 불공제".
            var memoParts = memo.Split(" · ", StringSplitOptions.None).Where(p => p != "불공제").ToList();
            if (vatClass == "불공제") memoParts.Insert(Math.Min(1, memoParts.Count), "불공제"); // 카드 종류 바로 뒤
            using var cmd = db.CreateCommand();
            cmd.CommandText = "update money_records set vat_class=@vat, memo=@memo where id=@id";
            AddParam(cmd, "@vat", vatClass);
            AddParam(cmd, "@memo", string.Join(" · ", memoParts));
            AddParam(cmd, "@id", id);
            // True only when the row was actually updated.
            return cmd.ExecuteNonQuery() > 0;
        }

        public int InsertHometaxCardRecords(IReadOnlyList<(string Key, MoneyRecord Record)> rows)
        {
            // Overload for callers with no management numbers: every row gets an empty BizNo, so
            // biz_no is stored as '' and FillHometaxCardBizNos can fill it in later.
            return InsertHometaxCardRecords(rows.Select(r => (r.Key, r.Record, "")).ToList());
        }

        public int InsertHometaxCardRecords(IReadOnlyList<(string Key, MoneyRecord Record, string BizNo)> rows)
        {
            AppMode.EnsureWritable();
            // seen is loaded on its own connection before the transaction and holds only keys with
            // live records. seen.Add also rejects a key repeated inside rows itself, so only the
            // first occurrence of a key is inserted.
            var seen = GetHometaxCardImportKeys();
            using var db = Open();
            EnsureHometaxCardTables(db);
            EnsureMoneyExtraColumns(db);
            // Both inserts for every row share this transaction; if anything throws, disposing it
            // without Commit rolls back all rows, so no money record is left without its import
            // link.
            using var tx = db.BeginTransaction();
            var inserted = 0;
            foreach (var (key, record, bizNo) in rows)
            {
                if (!seen.Add(key)) continue;
                long recordId;
                using (var insert = db.CreateCommand())
                {
                    insert.Transaction = tx;
                    insert.CommandText = @"insert into money_records(kind, record_date, category, partner_name, amount, payment_method, memo, vat_class)
values(@kind, @date, @category, @partner, @amount, @method, @memo, @vat);
select last_insert_rowid();";
                    AddParam(insert, "@kind", record.Kind);
                    AddParam(insert, "@date", record.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    AddParam(insert, "@category", record.Category);
                    AddParam(insert, "@partner", record.PartnerName);
                    AddParam(insert, "@amount", record.Amount);
                    AddParam(insert, "@method", record.PaymentMethod);
                    AddParam(insert, "@memo", record.Memo);
                    AddParam(insert, "@vat", record.VatClass);
                    // last_insert_rowid() in the same command returns the id of the money record
                    // just inserted on this connection.
                    recordId = Convert.ToInt64(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                using (var insert = db.CreateCommand())
                {
                    insert.Transaction = tx;
                    // A key whose earlier record was deleted still has its import row, because
                    // seen filtered it out through the join. A plain insert would hit the primary
                    // key, so "or replace" points the old key at the new record.
                    insert.CommandText = @"insert or replace into hometax_card_imports(import_key, money_record_id, biz_no) values(@key, @id, @biz)";
                    AddParam(insert, "@key", key);
                    AddParam(insert, "@id", recordId);
                    AddParam(insert, "@biz", bizNo ?? "");
                    insert.ExecuteNonQuery();
                }
                // Counts only rows actually written. Example: keys A, A, B where B is already
                // imported with a live record gives 1.
                inserted++;
            }
            tx.Commit();
            return inserted;
        }

        /// <summary>체크한 거래들의 분류(카테고리)만 일괄 변경 — 종류·금액·수기입력구분(payment_method)은 건드리지 않는다(결산 계산 안전).</summary>
        public int UpdateMoneyCategory(IEnumerable<long> ids, string category)
        {
            AppMode.EnsureWritable();
            // A null or blank category returns 0 before any database work.
            var cat = (category ?? "").Trim();
            if (cat.Length == 0) return 0;
            using var db = Open();
            using var tx = db.BeginTransaction();
            var updated = 0;
            // Distinct stops a repeated id from being counted twice, and "category<>@c" skips rows
            // that already have the category. The total therefore counts real changes only;
            // unknown ids add 0. Example: ids {1, 1, 2} where record 2 already has the category
            // gives 1.
            foreach (var id in ids.Distinct())
            {
                using var cmd = db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "update money_records set category=@c where id=@id and category<>@c";
                AddParam(cmd, "@c", cat);
                AddParam(cmd, "@id", id);
                updated += cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return updated;
        }

        /// <summary>카드 거래 record_id → 관리번호(biz_no) 매핑.</summary>
        public Dictionary<long, string> GetCardMerchantBizNos()
        {
            using var db = Open();
            EnsureHometaxCardTables(db);
            using var cmd = db.CreateCommand();
            // Only non-empty numbers are read. If several import rows point at one record with
            // different numbers, max picks one value, so each record id appears once.
            cmd.CommandText = "select money_record_id, max(biz_no) from hometax_card_imports where biz_no <> '' group by money_record_id";
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, string>();
            while (r.Read()) map[r.GetInt64(0)] = r.GetString(1);
            return map;
        }

        /// <summary>관리번호는 엑셀 신용승인내역에만 있어서, 이후 홈택스 거래내역만 들어온 건에 나중에 채운다.</summary>
        public void FillHometaxCardBizNos(IReadOnlyList<(long RecordId, string BizNo)> rows)
        {
            // An empty list returns before the writable check and before opening the database.
            if (rows.Count == 0) return;
            AppMode.EnsureWritable();
            using var db = Open();
            EnsureHometaxCardTables(db);
            using var tx = db.BeginTransaction();
            // Rows with an empty BizNo are skipped, so a blank never replaces anything.
            foreach (var row in rows.Where(r => r.BizNo.Length > 0))
            {
                using var cmd = db.CreateCommand();
                cmd.Transaction = tx;
                // "biz_no=''" fills only blank numbers and never overwrites one already stored.
                // Every import row linked to that record is updated.
                cmd.CommandText = "update hometax_card_imports set biz_no=@biz where money_record_id=@id and biz_no=''";
                AddParam(cmd, "@biz", row.BizNo);
                AddParam(cmd, "@id", row.RecordId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        public Dictionary<string, string> GetMerchantVatRules()
        {
            using var db = Open();
            EnsureHometaxCardTables(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select merchant_key, vat_class from merchant_vat_rules";
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            while (r.Read()) map[r.GetString(0)] = r.GetString(1);
            return map;
        }

        public void SaveMerchantVatRule(string merchantKey, string vatClass)
        {
            // An empty key is ignored. A null vatClass deletes the merchant's rule; any other
            // value inserts it or updates the existing row with a new timestamp.
            if (merchantKey.Length == 0) return;
            AppMode.EnsureWritable();
            using var db = Open();
            EnsureHometaxCardTables(db);
            using var cmd = db.CreateCommand();
            if (vatClass == null)
            {
                cmd.CommandText = "delete from merchant_vat_rules where merchant_key=@key";
            }
            else
            {
                cmd.CommandText = @"insert into merchant_vat_rules(merchant_key, vat_class, updated_at) values(@key, @vat, current_timestamp)
on conflict(merchant_key) do update set vat_class=excluded.vat_class, updated_at=current_timestamp";
                AddParam(cmd, "@vat", vatClass);
            }
            // @key is added after the branch because both statements use it; only the upsert needs
            // @vat.
            AddParam(cmd, "@key", merchantKey);
            cmd.ExecuteNonQuery();
        }

        public Dictionary<string, string> GetLearnedExpenseCategories()
        {
            using var db = Open();
            EnsureHometaxCardTables(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select merchant_key, category from expense_category_rules";
            using var reader = cmd.ExecuteReader();
            var categories = new Dictionary<string, string>(StringComparer.Ordinal);
            while (reader.Read()) categories[reader.GetString(0)] = reader.GetString(1);
            return categories;
        }

        public void SaveLearnedExpenseCategory(string merchantKey, string category)
        {
            // An empty key is ignored. A category that is blank after trimming deletes the learned
            // rule; otherwise the trimmed category is upserted.
            if (merchantKey.Length == 0) return;
            AppMode.EnsureWritable();
            using var db = Open();
            EnsureHometaxCardTables(db);
            using var cmd = db.CreateCommand();
            if (category.Trim().Length == 0)
            {
                cmd.CommandText = "delete from expense_category_rules where merchant_key=@key";
            }
            else
            {
                cmd.CommandText = @"insert into expense_category_rules(merchant_key, category, updated_at) values(@key, @category, current_timestamp)
on conflict(merchant_key) do update set category=excluded.category, updated_at=current_timestamp";
                AddParam(cmd, "@category", category.Trim());
            }
            AddParam(cmd, "@key", merchantKey);
            cmd.ExecuteNonQuery();
        }

        internal string DatabasePathForTest => _databasePath;

        /// <summary>SQLite 파일이 WAL 방식인지 확인한다. WAL 본체는 네트워크 공유에서 락(-shm)이 깨져 손상이 잘 나므로
        /// 메인 컴은 DELETE 저널로 전환하고, 서브 컴은 이 상태면 접속을 거부한다.</summary>
        internal static bool IsWalFile(string dbPath)
        {
            // Reads the first 100 bytes, the size of the SQLite file header, using share flags so
            // that connections already holding the file do not block the read. The loop is there
            // because Read can return fewer bytes than asked. A shorter file, an IO error or
            // denied access counts as not WAL.
            try
            {
                using var fs = new FileStream(dbPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                var header = new byte[100];
                var total = 0;
                while (total < header.Length)
                {
                    var read = fs.Read(header, total, header.Length - total);
                    if (read <= 0) break;
                    total += read;
                }
                if (total != header.Length) return false;
                // Checks the 15-character format text, then bytes 18 and 19 (the file format write
                // and read versions), which SQLite sets to 2 when the file is in WAL mode.
                return Encoding.ASCII.GetString(header, 0, 15) == "SQLite format 3" && header[18] == 2 && header[19] == 2;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static void RequireSubLedgerFile(string databasePath)
        {
            // A missing file gets a message that includes the path. A WAL-mode file gets the
            // shared LanNotSharedMessage.
            if (!File.Exists(databasePath))
            {
                throw new InvalidOperationException(
                    "메인 컴 장부를 찾을 수 없습니다 — 메인 컴이 켜져 있는지, 공유 폴더에 들어갈 수 있는지 확인해 주세요.\n(" + databasePath + ")");
            }
            if (IsWalFile(databasePath))
            {
                throw new InvalidOperationException(LanNotSharedMessage);
            }
        }

        private void InitializeSub()
        {
            // Registering the connection string first makes SchemaWritesAllowed return false for
            // connections opened here, including the probe. On failure the pooled connections for
            // this string are cleared, so a connection that failed the check is not reused, and
            // the exception is rethrown.
            SubConnectionStrings[_connectionString] = 0;
            try
            {
                using var probe = Open();
                CheckLanVersion(probe);
                _subVersionChecked = true;
            }
            catch (Exception)
            {
                SqliteConnection.ClearPool(new SqliteConnection(_connectionString));
                throw;
            }
            // Runs only after the version check has passed.
            BumpDataVersion();
        }

        /// <summary>서브 컴 연결에 쓰기 막음 트리거와 권한 검사기를 단다 — 메인 장부의 버전과 호환되지 않으면 쓰기를 거부한다.
        /// 표 목록은 schema_version이 바뀔 때만 다시 만든다.</summary>
        private static void PrepareSubWriteGuard(SqliteConnection db)
        {
            // These locals are captured by both SQL functions registered below, so they keep their
            // state for as long as this connection keeps those functions. The trigger condition
            // passes the current data_version to NeedsCheck, which stores it and returns true
            // unless that version has already passed the check. A Compatible result marks it as
            // checked, so later writes skip rereading lan_meta until another connection changes
            // the file and data_version moves.
            long checkedVersion = -1, observedVersion = -1;
            bool NeedsCheck(long version)
            {
                observedVersion = version;
                return checkedVersion != version;
            }

            // Returns 0 for compatible, 2 when this sub needs an update and 1 for any other
            // result; the triggers turn 2 and 1 into abort messages.
            int WritePolicy(string? version, string? protocol, string? minimumSub)
            {
                var result = LanCompatibility.Evaluate(version, protocol, minimumSub);
                if (result == LanCompatibility.Result.Compatible)
                {
                    if (observedVersion >= 0) checkedVersion = observedVersion;
                    return 0;
                }
                return result == LanCompatibility.Result.UpdateSub ? 2 : 1;
            }

            // Registered as non-deterministic because the results depend on captured state and on
            // lan_meta, not only on the arguments.
            db.CreateFunction<long, bool>("bj_lan_needs_check", NeedsCheck, isDeterministic: false);
            db.CreateFunction<string?, string?, string?, int>("bj_lan_version_ok", WritePolicy, isDeterministic: false);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "pragma main.schema_version";
            var schema = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            var guard = SubGuardTables.GetOrCreateValue(db.Handle);
            // The guard is stored per native handle. When its schema matches the current
            // schema_version, the triggers and authorizer are already in place and only the two
            // functions above are registered again.
            if (schema == guard.Schema) return;

            // A deferred transaction reads the table list and creates the triggers against one
            // consistent view of the schema.
            using var tx = db.BeginTransaction(deferred: true);
            cmd.Transaction = tx;
            cmd.CommandText = "select name from pragma_table_list where schema='main' and type='table' and name not glob 'sqlite_*'";
            var tables = new List<string>();
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) tables.Add(reader.GetString(0));

            // The temporary view reads the three lan_meta values through the policy function each
            // time a trigger queries it, so it always sees the current values.
            var triggers = new StringBuilder("create temp view if not exists bj_lan_write_policy as select bj_lan_version_ok(\n" +
                "    (select value from main.lan_meta where key='app_version'),\n" +
                "    (select value from main.lan_meta where key='compatibility_protocol'),\n" +
                "    (select value from main.lan_meta where key='minimum_sub_version')) as result;");
            foreach (var table in tables)
            {
                // Doubling the double quotes keeps any table name valid as a quoted identifier.
                var quoted = table.Replace("\"", "\"\"");
                foreach (var operation in new[] { "insert", "update", "delete" })
                {
                    // The triggers are temporary and live only on this connection, so the shared
                    // file is not changed; "if not exists" lets a rerun after a schema change add
                    // triggers only for new tables. When the result is 0, no "when" branch
                    // matches, the case yields NULL and the write goes ahead.
                    triggers.Append($$"""
                        create temp trigger if not exists "bj_lan_{{operation}}_{{quoted}}" before {{operation}} on main."{{quoted}}"
                        when bj_lan_needs_check((select data_version from pragma_data_version))
                        begin select case result
                            when 2 then raise(abort,'이 PC를 업데이트하세요.')
                            when 1 then raise(abort,'메인 컴을 먼저 업데이트하세요.')
                            end from bj_lan_write_policy; end;
                        """);
                }
            }
            cmd.CommandText = triggers.ToString();
            cmd.ExecuteNonQuery();
            tx.Commit();
            guard.Tables = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);
            // Registers the authorizer with the guard as its state, using the table set just
            // stored. guard.Schema is set last, so if registration throws, the next call does the
            // whole setup again.
            SqliteException.ThrowExceptionForRC(SQLitePCL.raw.sqlite3_set_authorizer(db.Handle, CheckSubWriteTable, guard), db.Handle);
            guard.Schema = schema;
        }

        /// <summary>서브 컴이 메인과 호환되는 버전일 때만 접속을 허락한다 —
        /// 호환되지 않는 메인에 붙으면 장부(SQLite)가 깨질 수 있어서 여기서 막는다.</summary>
        private static void CheckLanVersion(SqliteConnection db)
        {
            // A missing key reads as null and is returned as an empty, trimmed string.
            string Meta(string key)
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = "select value from lan_meta where key=@k";
                AddParam(cmd, "@k", key);
                return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture)?.Trim() ?? "";
            }

            // A ledger with no lan_meta table, or no app_version in it, is treated as one that was
            // never prepared for sharing. Otherwise the exception carries whether this sub is the
            // side that needs updating.
            if (!TableExists(db, "lan_meta")) throw new InvalidOperationException(LanNotSharedMessage);
            string mine;
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "select value from lan_meta where key='app_version'";
                mine = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture)?.Trim() ?? "";
            }
            if (mine.Length == 0) throw new InvalidOperationException(LanNotSharedMessage);
            var protocol = Meta("compatibility_protocol");
            var minimumSub = Meta("minimum_sub_version");
            var mismatch = LanVersionMismatch(mine, protocol, minimumSub);
            if (mismatch != null) throw new LanCompatibilityException(mismatch, LanCompatibility.Evaluate(mine, protocol, minimumSub) == LanCompatibility.Result.UpdateSub);
        }

        internal static string? LanVersionMismatch(string mainVersion, string? protocol = "", string? minimumSub = "")
        {
            // Returns null when compatible. UpdateMain gets the main-side message and every other
            // non-compatible result gets the sub-side message, each followed by the note about not
            // re-entering the connection number.
            var result = LanCompatibility.Evaluate(mainVersion, protocol, minimumSub);
            if (result == LanCompatibility.Result.Compatible) return null;
            return (result == LanCompatibility.Result.UpdateMain ? "메인 컴을 먼저 업데이트하세요." : "이 서브 컴을 업데이트하세요.")
                + "\n연결 번호를 다시 입력할 필요는 없습니다.";
        }

        /// <summary>장부에 지시 버전을 적어 둔다 — 버전이 맞지 않는 서브 컴은 접속을 거부한다.</summary>
        private void StampLanVersion(SqliteConnection db)
        {
            if (_lanRole == LanRole.Main)
            {
                // 메인 컴: 이번 버전이 쓰는 표가 장부에 다 있도록 맞춘 뒤 지시 버전을 찍는다.
                PrepareSharedLedger(db);
                Execute(db, "create table if not exists lan_meta (key text primary key, value text)");
            }
            else
            {
                DropLanChangeTriggers(db); // 서브 컴: 남아 있는 변경 추적 트리거를 걷어낸다
                // A sub that finds no lan_meta stops here. If lan_meta exists, the sub writes the
                // same values below.
                if (!TableExists(db, "lan_meta")) return;
            }
            using var tx = db.BeginTransaction();
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // "where value is not excluded.value" skips the update when the stored value already
            // matches, so an unchanged row is not rewritten.
            cmd.CommandText = @"insert into lan_meta(key, value) values('app_version', @v)
on conflict(key) do update set value=excluded.value where value is not excluded.value";
            AddParam(cmd, "@v", "1.37.0");
            cmd.ExecuteNonQuery();
            foreach (var (meta, value) in new[]
            {
                ("compatibility_protocol", "1"),
                ("minimum_sub_version", "0.973.0"),
            })
            {
                // The same command is reused for each key, so the previous parameters must be
                // cleared before new ones are added.
                cmd.Parameters.Clear();
                cmd.CommandText = "insert into lan_meta(key,value) values(@k,@v) on conflict(key) do update set value=excluded.value where value is not excluded.value";
                AddParam(cmd, "@k", meta);
                AddParam(cmd, "@v", value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>메인 컴용 — 이번 버전이 쓰는 모든 표·칸을 공유 장부에 미리 만들어 둔다.</summary>
        private void PrepareSharedLedger(SqliteConnection db)
        {
            EnsureBankSchema(db);
            EnsureCashFlowSchema(db);
            EnsureGroupBuySchema(db);
            EnsureHometaxCardTables(db);
            EnsurePaySchema(db);
            EnsureReceiveSchema(db);
            EnsureYearEndSchema(db);
            EnsureHygieneSchema(db);
            EnsureMeatManagementSchema(db);
            EnsureMeatDetailSchema(db);
            EnsureMeatReviewSchema(db);
            EnsureMeatScanSchema(db);
            EnsureHygieneCertSchema(db);
            EnsureHrInfo(db);
            EnsureLeaseSchema(db);
            EnsureScaleCatalogSchema(db);
            EnsureMeatTraceScanSchema(db);
            EnsureMtraceSchema(db);
            EnsureLabelSchema(db);
            EnsureLabelSyncSchema(db);
            EnsureCardFax(db);
            EnsurePoSaleSchema(db);
            EnsurePurchaseOrderSchema(db);
            EnsureStoreOrderSchema(db);
            EnsureStockAreasSchema(db);
            EnsureLanChangeTriggers(db); // 맨 끝: 방금 만든 표에도 추적 트리거를 단다
        }

        /// <summary>감시 대상 표에 쓰기 추적 트리거를 단다 — 추가·수정·삭제가 있을 때마다 lan_changes의 번호가 하나 오른다.</summary>
        private static void EnsureLanChangeTriggers(SqliteConnection db)
        {
            // The counter is a single row with id 1; "insert or ignore" keeps an existing seq
            // instead of resetting it.
            Execute(db, "create table if not exists lan_changes (id integer primary key, seq integer not null default 0)");
            Execute(db, "insert or ignore into lan_changes(id, seq) values(1, 0)");
            foreach (var table in LanWatchedTables)
            {
                // Tables this ledger does not have are skipped. The table name goes into the
                // trigger text unquoted.
                if (!TableExists(db, table)) continue;
                foreach (var (suffix, verb) in new[] { ("i", "insert"), ("u", "update"), ("d", "delete") })
                    Execute(db, $"create trigger if not exists {LanTriggerPrefix}{table}_{suffix} after {verb} on {table} begin update lan_changes set seq=seq+1 where id=1; end");
            }
        }

        /// <summary>변경 추적 트리거와 lan_changes 표를 걷어낸다.</summary>
        private static void DropLanChangeTriggers(SqliteConnection db)
        {
            // Without lan_changes the method returns early and leaves the triggers alone.
            if (!TableExists(db, "lan_changes")) return;
            var names = new List<string>();
            using (var cmd = db.CreateCommand())
            {
                // Matching with substr on the prefix length, rather than LIKE, means characters in
                // the prefix are never read as wildcards.
                cmd.CommandText = "select name from sqlite_master where type='trigger' and substr(name, 1, length(@p))=@p";
                AddParam(cmd, "@p", LanTriggerPrefix);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) names.Add(reader.GetString(0));
            }
            // Quotes are stripped from the name before it is wrapped in double quotes for the drop
            // statement.
            foreach (var name in names) Execute(db, "drop trigger if exists \"" + name.Replace("\"", "") + "\"");
            Execute(db, "drop table if exists lan_changes");
        }

        /// <summary>변경 추적 번호를 읽는다 — 읽을 수 없으면 null.</summary>
        internal long? ReadLanChangeSeq()
        {
            // A missing table throws SqliteException and gives null; a missing row gives null
            // through the DBNull check.
            try
            {
                using var db = Open();
                using var cmd = db.CreateCommand();
                cmd.CommandText = "select seq from lan_changes where id=1";
                var value = cmd.ExecuteScalar();
                return value is null || value is DBNull ? null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (SqliteException)
            {
                return null; // 표가 아직 없으면 null
            }
        }

        /// <summary>장부를 체크포인트한 뒤 DELETE 저널로 전환한다. 파일이 없거나 전환되면 true,
        /// 실패하면 false.</summary>
        internal static bool SwitchToDeleteJournal(string databasePath)
        {
            // A missing file counts as success. All pools are cleared so that pooled connections
            // release the file before the journal change, and this connection is opened with
            // pooling off so it does not linger afterwards.
            if (!File.Exists(databasePath)) return true;
            SqliteConnection.ClearAllPools();
            try
            {
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = databasePath,
                    Pooling = false,
                    Mode = SqliteOpenMode.ReadWrite
                };
                using var conn = new SqliteConnection(builder.ToString());
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The TRUNCATE checkpoint copies the WAL contents into the main file and
                    // empties the log before the mode is switched.
                    cmd.CommandText = "pragma wal_checkpoint(TRUNCATE)";
                    cmd.ExecuteNonQuery();
                }
                using var cmd2 = conn.CreateCommand();
                cmd2.CommandText = "pragma journal_mode=delete";
                // journal_mode returns the mode actually in effect, so the result is true only
                // when it really became "delete"; comparing it ignores case.
                return string.Equals(
                    Convert.ToString(cmd2.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "",
                    "delete",
                    StringComparison.OrdinalIgnoreCase
                );
            }
            catch (SqliteException)
            {
                return false;
            }
        }

        /// <summary>서브 컴 연결이면 장부 구조를 바꾸지 않는다.</summary>
        internal static bool SchemaWritesAllowed(SqliteConnection db)
        {
            // Matches on the exact connection string that InitializeSub registered.
            return !SubConnectionStrings.ContainsKey(db.ConnectionString);
        }

        /// <summary>서브 컴에서 필요한 장부 자리가 없을 때 내는 오류.</summary>
        private static InvalidOperationException SubSchemaMissing(string what) =>
            new($"메인 컴 장부에 아직 '{what}' 자리가 없습니다 — 메인 컴 프로그램을 최신으로 업데이트한 뒤 메인 컴에서 한 번 켜 주세요.");
    }
}
