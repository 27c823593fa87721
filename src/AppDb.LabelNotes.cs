/*
 * Stores and reads data in SQLite for four areas: per-day label notes, label synchronization
 * records kept between HQ and store clients, lease contracts with their attached-file rows and
 * document JSON, and the legal_docs table. Nearly every method opens its own connection
 * (OpenLabel, OpenLabelSync or Open), runs one parameterized command and disposes both before
 * returning, so no connection or reader outlives a call. The sync, lease and legal tables are
 * created lazily by Ensure methods, each guarded by a ready flag; sync methods reach theirs
 * through OpenLabelSync, and lease methods call EnsureLeaseSchema right after Open. Most writes
 * are upserts on a table's primary key or key column, and SetSyncSent and SetHqHeld turn a null
 * argument into a delete.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
namespace JalvaTec;

internal sealed partial class AppDb {
    /* ---- label day notes ---- */

    /* date key -> note text, only days that have one */
    public Dictionary<string, string> GetLabelNotesBetween(string from, string to) {
        // The range test compares text and includes both ends, so days only order correctly when
        // every date key uses the same zero-padded format.
        using var con = OpenLabel();
        using var cmd = con.CreateCommand();
        // Notes made only of whitespace are left out, so a day saved as "  " is absent from this
        // map even though GetLabelNote still returns its text.
        cmd.CommandText = "select date, content from label_notes where date between @f and @t and trim(content) <> ''";
        AddParam(cmd, "@f", from); AddParam(cmd, "@t", to);
        using var r = cmd.ExecuteReader();
        // Rows are stored with the indexer rather than Add, so a repeated date would overwrite
        // instead of throwing; SaveLabelNote's conflict on date keeps it to one row per day.
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        while (r.Read()) {
            dict[r.GetString(0)] = r.GetString(1);
        }
        return dict;
    }

    /* one day's note text ("" when none) */
    public string GetLabelNote(string date) {
        using var con = OpenLabel();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "select content from label_notes where date=@d";
        AddParam(cmd, "@d", date);
        // ExecuteScalar gives null when no row matches, and the as-cast also turns a database null
        // into null, so both cases come back as "".
        return cmd.ExecuteScalar() as string ?? "";
    }

    /* write one day's note */
    public void SaveLabelNote(string date, string content) {
        // The writable check runs before any connection is opened.
        AppMode.EnsureWritable();
        using var con = OpenLabel();
        using var cmd = con.CreateCommand();
        // The conflict target requires date to be unique in label_notes; saving "" keeps the row
        // with empty text rather than deleting it.
        cmd.CommandText = "insert into label_notes(date, content) values(@d, @c) "
                        + "on conflict(date) do update set content=excluded.content";
        AddParam(cmd, "@d", date); AddParam(cmd, "@c", content);
        cmd.ExecuteNonQuery();
    }

    /* ---- label synchronization (HQ <-> store clients) - sync_sent / label_remote / label_day_flags ---- */
    /* the label connection with the sync tables ensured once per process */
    Microsoft.Data.Sqlite.SqliteConnection OpenLabelSync() {
        // Callers own the returned connection and dispose it; the sync tables exist before it is
        // handed back.
        var con = OpenLabel();
        EnsureLabelSyncSchema(con);
        return con;
    }

    void EnsureLabelSyncSchema(Microsoft.Data.Sqlite.SqliteConnection db) {
        // Once the flag is set, later connections skip the DDL script entirely.
        if (_labelSyncSchemaReady) {
            return;
        }
        using (var cmd = db.CreateCommand()) {
            // Every table here uses create if not exists, so running the script on a database that
            // already has them changes nothing; label_hq_late is the only table with an
            // autoincrement id, which GetHqLate uses for insertion order.
            cmd.CommandText =
                "create table if not exists sync_sent (\r\n" +
                "    kind text not null, key text not null, hash text not null default '', date text not null default '',\r\n" +
                "    primary key(kind, key)\r\n" +
                ");\r\n" +
                "create table if not exists label_remote (\r\n" +
                "    kind text not null, key text not null, date text not null default '', store text not null default '',\r\n" +
                "    store_key text not null default '', item text not null default '', qty integer not null default 0,\r\n" +
                "    pages integer not null default 0, at text not null default '', primary key(kind, key)\r\n" +
                ");\r\n" +
                "create index if not exists ix_label_remote_date on label_remote(date);\r\n" +
                "create table if not exists label_day_flags (\r\n" +
                "    date text not null, flag text not null, at text not null default '', primary key(date, flag)\r\n" +
                ");\r\n" +
                "create table if not exists label_hq_held (\r\n" +
                "    key text primary key, date text not null default '', payload text not null default ''\r\n" +
                ");\r\n" +
                "create table if not exists label_hq_late (\r\n" +
                "    id integer primary key autoincrement, date text not null default '', change text not null default '',\r\n" +
                "    store text not null default '', item text not null default '', old_qty integer not null default 0,\r\n" +
                "    new_qty integer not null default 0, at text not null default ''\r\n" +
                ");\r\n" +
                "create index if not exists ix_label_hq_late_date on label_hq_late(date);";
            // The command object only carries the script text; ExecuteSchema receives the
            // connection and the text.
            ExecuteSchema(db, cmd.CommandText);
        }
        // The flag is set only after ExecuteSchema returns, so if the script throws the flag stays
        // false and the next call retries.
        _labelSyncSchemaReady = true;
    }

    /* key -> (hash, date) of what was already sent for one kind */
    public Dictionary<string, (string hash, string date)> GetSyncSent(string kind) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // Since (kind, key) is the primary key, each key appears once; a kind with nothing
        // recorded yields an empty dictionary.
        cmd.CommandText = "select key, hash, date from sync_sent where kind=@k";
        AddParam(cmd, "@k", kind);
        using var r = cmd.ExecuteReader();
        var dict = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        while (r.Read()) {
            dict[r.GetString(0)] = (r.GetString(1), r.GetString(2));
        }
        return dict;
    }

    /* hash == null removes the record, else insert or update */
    public void SetSyncSent(string kind, string key, string? hash, string date) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // A null hash selects the delete, yet @h and @d are still bound below; the delete
        // statement just does not use them.
        cmd.CommandText = hash == null
            ? "delete from sync_sent where kind=@k and key=@key"
            : "insert into sync_sent(kind, key, hash, date) values(@k, @key, @h, @d) "
              + "on conflict(kind, key) do update set hash=excluded.hash, date=excluded.date";
        AddParam(cmd, "@k", kind); AddParam(cmd, "@key", key);
        AddParam(cmd, "@h", hash ?? ""); AddParam(cmd, "@d", date);
        cmd.ExecuteNonQuery();
    }

    /* insert or update one HQ-origin order by its key */
    public void UpsertHqLabelOrder(string hqKey, string date, string store, string item, int qty) {
        using var con = OpenLabelSync();
        // The id lookup only decides between insert and update; its value is otherwise unused.
        using (var find = con.CreateCommand()) {
            find.CommandText = "select id from label_orders where hq_key=@k";
            AddParam(find, "@k", hqKey);
            var existing = find.ExecuteScalar();
            using var cmd = con.CreateCommand();
            // An insert marks the row source 'hq' and stores the fixed text bound to @t as its
            // time; an update rewrites date, store, item and qty but leaves time and source as
            // they were.
            cmd.CommandText = existing == null
                ? "insert into label_orders(date, store, item, qty, time, source, hq_key) "
                  + "values(@d, @s, @i, @q, @t, 'hq', @k)"
                : "update label_orders set date=@d, store=@s, item=@i, qty=@q where hq_key=@k";
            AddParam(cmd, "@d", date); AddParam(cmd, "@s", store); AddParam(cmd, "@i", item);
            AddParam(cmd, "@q", qty); AddParam(cmd, "@t", "본사"); AddParam(cmd, "@k", hqKey);
            cmd.ExecuteNonQuery();
        }
    }

    public void SetLabelItemStockReceived(long id, string stock) {
        // Stores the trimmed stock text on one label_items row; an id with no row updates nothing
        // and raises no error.
        using var con = OpenLabel();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "update label_items set stock=@st where id=@id";
        AddParam(cmd, "@st", stock.Trim());
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /* HQ-origin row removed */
    public void DeleteHqLabelOrder(string hqKey) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // The source='hq' condition limits removal to rows inserted as HQ-origin; rows with any
        // other source and the same hq_key stay.
        cmd.CommandText = "delete from label_orders where hq_key=@k and source='hq'";
        AddParam(cmd, "@k", hqKey);
        cmd.ExecuteNonQuery();
    }

    /* this side's own (non-HQ) orders in a date range */
    public List<LabelOrder> GetLocalLabelOrdersBetween(string from, string to)
        => GetLabelOrdersBetween(from, to).Where(o => !o.FromHq).ToList();

    /* label print records in a date range */
    public List<(long id, string date, string store, int pages, string at)> GetLabelPrintsBetween(string from, string to) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // Ordered by id, so records come back in insertion order.
        cmd.CommandText = "select id, date, store, pages, at from label_prints where date between @f and @t order by id";
        AddParam(cmd, "@f", from); AddParam(cmd, "@t", to);
        using var r = cmd.ExecuteReader();
        var list = new List<(long, string, string, int, string)>();
        while (r.Read()) {
            // pages is read as a 64-bit integer and narrowed to int for the tuple.
            list.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), (int)r.GetInt64(3), r.GetString(4)));
        }
        return list;
    }

    public void UpsertLabelRemote(LabelRemote x) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // On a repeated (kind, key) every other column is replaced by the incoming values, so the
        // stored row always mirrors the latest LabelRemote passed in.
        cmd.CommandText =
            "insert into label_remote(kind, key, date, store, store_key, item, qty, pages, at) values(@k, @key, @d, @s, @sk, @i, @q, @p, @a)\r\n" +
            "on conflict(kind, key) do update set date=excluded.date, store=excluded.store, store_key=excluded.store_key,\r\n" +
            "    item=excluded.item, qty=excluded.qty, pages=excluded.pages, at=excluded.at";
        AddParam(cmd, "@k", x.Kind);
        AddParam(cmd, "@key", x.Key);
        AddParam(cmd, "@d", x.Date);
        AddParam(cmd, "@s", x.Store);
        AddParam(cmd, "@sk", x.StoreKey);
        AddParam(cmd, "@i", x.Item);
        AddParam(cmd, "@q", x.Qty);
        AddParam(cmd, "@p", x.Pages);
        AddParam(cmd, "@a", x.At);
        cmd.ExecuteNonQuery();
    }

    public void DeleteLabelRemote(string kind, string key) {
        // Deleting a (kind, key) that has no row is a no-op.
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "delete from label_remote where kind=@k and key=@key";
        AddParam(cmd, "@k", kind);
        AddParam(cmd, "@key", key);
        cmd.ExecuteNonQuery();
    }

    /* a day flag: the stamp it was set at, "" when off */
    public string GetLabelDayFlag(string date, string flag) {
        // An empty date returns "" before any connection is opened or schema is ensured.
        if (date.Length == 0) {
            return "";
        }
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "select at from label_day_flags where date=@d and flag=@f";
        AddParam(cmd, "@d", date);
        AddParam(cmd, "@f", flag);
        return cmd.ExecuteScalar() as string ?? "";
    }

    /* turning the flag on stamps its time; turning it off drops the row */
    public void SetLabelDayFlag(string date, string flag, bool on) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // Turning a flag on again overwrites the stamp with the current time; turning it off
        // deletes the row, and the @a bound below goes unused.
        cmd.CommandText = on
            ? "insert into label_day_flags(date, flag, at) values(@d, @f, @a) on conflict(date, flag) do update set at=excluded.at"
            : "delete from label_day_flags where date=@d and flag=@f";
        AddParam(cmd, "@d", date);
        AddParam(cmd, "@f", flag);
        // Local time at minute precision with invariant culture, so the stamp does not depend on
        // the user's regional settings.
        AddParam(cmd, "@a", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /* one flag's rows in a date range, date order */
    public List<(string date, string at)> GetLabelDayFlags(string flag, string from, string to) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // Only the one flag is returned, sorted by date text, with the same inclusive range as the
        // other range queries.
        cmd.CommandText = "select date, at from label_day_flags where flag=@f and date between @from and @to order by date";
        AddParam(cmd, "@f", flag);
        AddParam(cmd, "@from", from);
        AddParam(cmd, "@to", to);
        using var r = cmd.ExecuteReader();
        var list = new List<(string date, string at)>();
        while (r.Read()) {
            list.Add((r.GetString(0), r.GetString(1)));
        }
        return list;
    }

    /* date of an HQ-origin row ("" when none) */
    public string GetHqLabelOrderDate(string hqKey) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // Rows whose source is not 'hq' are ignored even when their hq_key matches.
        cmd.CommandText = "select date from label_orders where hq_key=@k and source='hq'";
        AddParam(cmd, "@k", hqKey);
        return cmd.ExecuteScalar() as string ?? "";
    }

    /* one HQ-origin row by its key */
    public LabelOrder? GetHqLabelOrder(string hqKey) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "select id, date, store, item, qty, time, source from label_orders where hq_key=@k and source='hq'";
        AddParam(cmd, "@k", hqKey);
        using var r = cmd.ExecuteReader();
        // Only the first matching row is read; columns map by position to the LabelOrder
        // constructor, and qty is narrowed from 64-bit to int.
        return r.Read() ? new LabelOrder(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), (int)r.GetInt64(4), r.GetString(5), r.GetString(6)) : null;
    }

    /* late-change log */
    public void AddHqLate(LabelLateChange c) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // No conflict clause: each call appends a new row, so the same change logged twice appears
        // twice.
        cmd.CommandText = "insert into label_hq_late(date, change, store, item, old_qty, new_qty, at) "
                        + "values(@d, @c, @s, @i, @o, @n, @a)";
        AddParam(cmd, "@d", c.Date); AddParam(cmd, "@c", c.Change); AddParam(cmd, "@s", c.Store);
        AddParam(cmd, "@i", c.Item); AddParam(cmd, "@o", c.OldQty); AddParam(cmd, "@n", c.NewQty);
        // The stamp is taken from the clock here, not from the change object, in the same minute
        // format as the day flags.
        AddParam(cmd, "@a", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public List<LabelLateChange> GetHqLate(string date) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // The at column is not read back; LabelLateChange is built from the other six columns, in
        // insertion order.
        cmd.CommandText = "select date, change, store, item, old_qty, new_qty from label_hq_late where date=@d order by id";
        AddParam(cmd, "@d", date);
        using var r = cmd.ExecuteReader();
        var list = new List<LabelLateChange>();
        while (r.Read()) {
            list.Add(new LabelLateChange(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
                (int)r.GetInt64(4), (int)r.GetInt64(5)));
        }
        return list;
    }

    /* held entries by key; date == null removes the entry */
    public void SetHqHeld(string key, string? date, string payload) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // A null date selects the delete; the payload is still bound but unused there.
        cmd.CommandText = date == null
            ? "delete from label_hq_held where key=@k"
            : "insert into label_hq_held(key, date, payload) values(@k, @d, @p) "
              + "on conflict(key) do update set date=excluded.date, payload=excluded.payload";
        AddParam(cmd, "@k", key); AddParam(cmd, "@d", date ?? ""); AddParam(cmd, "@p", payload);
        cmd.ExecuteNonQuery();
    }

    public List<(string key, string date, string payload)> GetHqHeld() {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // Sorted by date text, then by key for entries on the same day.
        cmd.CommandText = "select key, date, payload from label_hq_held order by date, key";
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string, string)>();
        while (r.Read()) {
            list.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
        }
        return list;
    }

    public List<LabelRemote> GetLabelRemote(string from, string to) {
        using var con = OpenLabelSync();
        using var cmd = con.CreateCommand();
        // Sorted by date and then store; rows of different kinds are mixed within that order.
        cmd.CommandText = "select kind, key, date, store, store_key, item, qty, pages, at from label_remote where date between @f and @t order by date, store";
        AddParam(cmd, "@f", from);
        AddParam(cmd, "@t", to);
        using var r = cmd.ExecuteReader();
        var list = new List<LabelRemote>();
        while (r.Read()) {
            list.Add(new LabelRemote(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.GetString(5), (int)r.GetInt64(6), (int)r.GetInt64(7), r.GetString(8)));
        }
        return list;
    }

    /* ---- leases (contracts + attached files) ---- */
    void EnsureLeaseSchema(Microsoft.Data.Sqlite.SqliteConnection db) {
        // Same lazy pattern as the sync schema: the flag is checked first and set only after the
        // script succeeds.
        if (_leaseReady) {
            return;
        }
        using (var cmd = db.CreateCommand()) {
            // lease_files carries lease_id with no foreign key, which is why DeleteLease removes
            // matching file rows itself; created_at falls back to SQLite's current_timestamp.
            cmd.CommandText =
                "create table if not exists lease_contracts (\r\n" +
                "    id integer primary key autoincrement,\r\n" +
                "    kind text not null default '',\r\n" +
                "    party text not null default '',\r\n" +
                "    party_phone text not null default '',\r\n" +
                "    place text not null default '',\r\n" +
                "    deposit real not null default 0,\r\n" +
                "    monthly_rent real not null default 0,\r\n" +
                "    manage_fee real not null default 0,\r\n" +
                "    start_date text not null default '',\r\n" +
                "    end_date text not null default '',\r\n" +
                "    pay_day integer not null default 0,\r\n" +
                "    vat_included integer not null default 0,\r\n" +
                "    memo text not null default '',\r\n" +
                "    created_at text not null default current_timestamp\r\n" +
                ");\r\n" +
                "create table if not exists lease_files (\r\n" +
                "    id integer primary key autoincrement,\r\n" +
                "    lease_id integer not null,\r\n" +
                "    file_name text not null,\r\n" +
                "    note text not null default '',\r\n" +
                "    created_at text not null default current_timestamp\r\n" +
                ");";
            ExecuteSchema(db, cmd.CommandText);
        }
        _leaseReady = true;
    }

    public List<LeaseContract> GetLeases() {
        // Leases live in the database reached through Open, not the label database.
        using var con = Open();
        EnsureLeaseSchema(con);
        using var cmd = con.CreateCommand();
        // An empty end_date is sorted as '9999', so open-ended leases come after every lease whose
        // four-digit end year is lower; ties fall back to id.
        cmd.CommandText = "select id, kind, party, party_phone, place, deposit, monthly_rent, manage_fee, start_date, "
            + "end_date, pay_day, vat_included, memo from lease_contracts order by case when end_date = '' then '9999' else end_date end, id";
        using var reader = cmd.ExecuteReader();
        var list = new List<LeaseContract>();
        while (reader.Read()) {
            // The three money columns are read with GetValue and passed through Dec; vat_included
            // counts as true only when it equals 1.
            list.Add(new LeaseContract(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), Dec(reader.GetValue(5)), Dec(reader.GetValue(6)), Dec(reader.GetValue(7)),
                reader.GetString(8), reader.GetString(9), reader.GetInt32(10), reader.GetInt32(11) == 1, reader.GetString(12)));
        }
        return list;
    }
    public long SaveLease(LeaseContract l) {
        using var con = Open();
        EnsureLeaseSchema(con);
        using var cmd = con.CreateCommand();
        // Id 0 inserts and returns last_insert_rowid; any other id updates and echoes @id back, so
        // ExecuteScalar returns the row id in both branches, including an update whose id matched
        // no row.
        cmd.CommandText = l.Id == 0
            ? "insert into lease_contracts(kind, party, party_phone, place, deposit, monthly_rent, manage_fee, start_date, end_date, pay_day, vat_included, memo)\r\n"
              + "values(@kind, @party, @phone, @place, @dep, @rent, @fee, @start, @end, @day, @vat, @memo); select last_insert_rowid();"
            : "update lease_contracts set kind=@kind, party=@party, party_phone=@phone, place=@place, deposit=@dep, monthly_rent=@rent, manage_fee=@fee,\r\n"
              + "    start_date=@start, end_date=@end, pay_day=@day, vat_included=@vat, memo=@memo where id=@id; select @id;";
        AddParam(cmd, "@id", l.Id);
        AddParam(cmd, "@kind", l.Kind.Trim());
        AddParam(cmd, "@party", l.Party.Trim());
        AddParam(cmd, "@phone", l.PartyPhone.Trim());
        AddParam(cmd, "@place", l.Place.Trim());
        AddParam(cmd, "@dep", l.Deposit);
        AddParam(cmd, "@rent", l.MonthlyRent);
        AddParam(cmd, "@fee", l.ManageFee);
        AddParam(cmd, "@start", l.StartDate.Trim());
        AddParam(cmd, "@end", l.EndDate.Trim());
        // pay_day is kept within 0 to 31, so 40 is stored as 31 and -3 as 0.
        AddParam(cmd, "@day", Math.Clamp(l.PayDay, 0, 31));
        AddParam(cmd, "@vat", l.VatIncluded ? 1 : 0);
        AddParam(cmd, "@memo", l.Memo.Trim());
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
    public void DeleteLease(long id) {
        using var con = Open();
        EnsureLeaseSchema(con);
        using var cmd = con.CreateCommand();
        // Both deletes run in one command text: first the contract, then its file rows by
        // lease_id.
        cmd.CommandText = "delete from lease_contracts where id=@id; delete from lease_files where lease_id=@id;";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    // contract document values, kept as JSON on the lease row
    public LeaseDocData? GetLeaseDoc(long leaseId) {
        using var con = Open();
        EnsureLeaseSchema(con);
        // doc_json is not in the create script, so it is ensured before reading, with '' as its
        // declared default.
        EnsureColumn(con, "lease_contracts", "doc_json", "text not null default ''");
        using var cmd = con.CreateCommand();
        cmd.CommandText = "select doc_json from lease_contracts where id=@id";
        AddParam(cmd, "@id", leaseId);
        // An unknown lease gives a null scalar, which Convert.ToString turns into "", so both a
        // missing row and an empty column return null below.
        var json = Convert.ToString(cmd.ExecuteScalar()) ?? "";
        if (json.Length == 0) {
            return null;
        }
        try {
            return System.Text.Json.JsonSerializer.Deserialize<LeaseDocData>(json);
        } catch (System.Text.Json.JsonException) {
            return null;
        }
    }
    public void SaveLeaseDoc(long leaseId, LeaseDocData d) {
        // Only this method and SaveLabelNote check writability before writing.
        AppMode.EnsureWritable();
        using var con = Open();
        EnsureLeaseSchema(con);
        EnsureColumn(con, "lease_contracts", "doc_json", "text not null default ''");
        using var cmd = con.CreateCommand();
        // Update only: a lease id with no row saves nothing, and no error is raised.
        cmd.CommandText = "update lease_contracts set doc_json=@j where id=@id";
        AddParam(cmd, "@id", leaseId);
        AddParam(cmd, "@j", System.Text.Json.JsonSerializer.Serialize(d));
        cmd.ExecuteNonQuery();
    }

    public List<LeaseFile> GetLeaseFiles(long leaseId) {
        using var con = Open();
        EnsureLeaseSchema(con);
        using var cmd = con.CreateCommand();
        // Newest attachment first, by descending id.
        cmd.CommandText = "select id, lease_id, file_name, note, created_at from lease_files where lease_id=@id order by id desc";
        AddParam(cmd, "@id", leaseId);
        using var reader = cmd.ExecuteReader();
        var list = new List<LeaseFile>();
        while (reader.Read()) {
            list.Add(new LeaseFile(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        }
        return list;
    }
    public void AddLeaseFile(long leaseId, string fileName, string note) {
        using var con = Open();
        EnsureLeaseSchema(con);
        using var cmd = con.CreateCommand();
        // created_at is filled by the column default, not by this insert.
        cmd.CommandText = "insert into lease_files(lease_id, file_name, note) values(@id, @f, @n)";
        AddParam(cmd, "@id", leaseId);
        AddParam(cmd, "@f", fileName);
        AddParam(cmd, "@n", note);
        cmd.ExecuteNonQuery();
    }
    public void DeleteLeaseFile(long id) {
        using var con = Open();
        EnsureLeaseSchema(con);
        using var cmd = con.CreateCommand();
        // Removes only the record row by its own id, not by lease.
        cmd.CommandText = "delete from lease_files where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /* ---- legal docs: create table if missing ---- */
    void EnsureLegalSchema(Microsoft.Data.Sqlite.SqliteConnection db) {
        // Same lazy pattern: the flag is set only after ExecuteSchema returns, so a failed script
        // is retried on the next call.
        if (_legalReady) {
            return;
        }
        ExecuteSchema(db,
            "create table if not exists legal_docs (\r\n" +
            "    id integer primary key autoincrement,\r\n" +
            "    template text not null default '',\r\n" +
            "    data_json text not null default '',\r\n" +
            "    signs_json text not null default '',\r\n" +
            "    file text not null default '',\r\n" +
            "    file_note text not null default '',\r\n" +
            "    created_at text not null default '',\r\n" +
            "    updated_at text not null default ''\r\n" +
            ");");
        _legalReady = true;
    }
}
