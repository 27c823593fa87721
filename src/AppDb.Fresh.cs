/*
 * Stores fresh-trade data in four SQLite tables: events keyed by id, one slip per (pid, day), a
 * pending set of (pid, day) pairs, and a per-kind key-to-local-id map. Every public method opens
 * its own connection and runs EnsureFreshSchema on it before touching the tables, and the
 * _freshSchemaReady flag makes later calls skip that work. Days are written and parsed as
 * yyyy-MM-dd text, so range filters and ordering are plain string comparisons that match calendar
 * order. Slips and pending entries share the (pid, day) key but are kept independently.
 */
namespace JalvaTec;

using System.Globalization;
using Microsoft.Data.Sqlite;

/// <summary>
/// 신선거래 이벤트·명세서·대기 목록·키 매핑 저장소.
/// </summary>
internal sealed partial class AppDb
{
    /// <summary>
    /// warn is not in the create statement, so it is added separately through EnsureColumn. The
    /// flag is set only after both steps return, so a failure in either makes the next call try
    /// again.
    /// </summary>
    private void EnsureFreshSchema(SqliteConnection db)
    {
        if (_freshSchemaReady) return;
        ExecuteSchema(db, @"create table if not exists fresh_events (
    id text primary key,
    seq integer not null default 0,
    day text not null,
    kind text not null,
    pid text not null default '',
    partner text not null default '',
    ret_mode text not null default '',
    lines_json text not null default '[]',
    cancelled integer not null default 0,
    at text not null default ''
);
create index if not exists ix_fresh_events_pid_day on fresh_events(pid, day);
create index if not exists ix_fresh_events_day on fresh_events(day);
create table if not exists fresh_slips (
    pid text not null,
    day text not null,
    tx_id integer not null default 0,
    hash text not null default '',
    status text not null default '',
    note text not null default '',
    primary key(pid, day)
);
create table if not exists fresh_pending (
    pid text not null,
    day text not null,
    primary key(pid, day)
);
create table if not exists fresh_map (
    kind text not null,
    key text not null,
    local_id integer not null,
    primary key(kind, key)
);");
        EnsureColumn(db, "fresh_events", "warn", "text not null default ''");
        _freshSchemaReady = true;
    }

    public void SaveFreshEvent(FreshEvent e)
    {
        using var db = Open();
        EnsureFreshSchema(db);
        // On a repeated id, only seq, cancelled, partner and warn change, and day, kind, pid,
        // ret_mode, lines_json and at keep their first values. Example: with seq 5 stored, an
        // event with seq 4 is dropped, while seq 5 or 6 overwrites.
        using var cmd = db.CreateCommand();
        // 충돌 시 seq 가 같거나 클 때만 갱신
        cmd.CommandText = @"insert into fresh_events(id, seq, day, kind, pid, partner, ret_mode, lines_json, cancelled, at, warn)
values(@id, @seq, @day, @kind, @pid, @partner, @ret, @lines, @cancelled, @at, @warn)
on conflict(id) do update set seq=excluded.seq, cancelled=excluded.cancelled, partner=excluded.partner, warn=excluded.warn
where excluded.seq >= fresh_events.seq";
        AddParam(cmd, "@id", e.Id);
        AddParam(cmd, "@seq", e.Seq);
        AddParam(cmd, "@day", e.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@kind", e.Kind);
        AddParam(cmd, "@pid", e.Pid);
        AddParam(cmd, "@partner", e.Partner);
        AddParam(cmd, "@ret", e.RetMode);
        AddParam(cmd, "@lines", e.LinesJson);
        AddParam(cmd, "@cancelled", e.Cancelled ? 1 : 0);
        // at is stored to the second, and GetFreshEvents parses it back leniently.
        AddParam(cmd, "@at", e.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@warn", e.Warn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>day 범위(선택적 pid 필터), day·seq 오름차순.</summary>
    public List<FreshEvent> GetFreshEvents(DateTime from, DateTime to, string? pid = null)
    {
        using var db = Open();
        EnsureFreshSchema(db);
        using var cmd = db.CreateCommand();
        // The pid clause and its parameter are added together, only when pid is given. Both bounds
        // are inclusive, and only the date part of from and to is used, so any time of day on them
        // is ignored.
        cmd.CommandText = "select id, seq, day, kind, pid, partner, ret_mode, lines_json, cancelled, at, warn from fresh_events where day >= @from and day <= @to" + (pid == null ? "" : " and pid = @pid") + " order by day, seq";
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        if (pid != null) AddParam(cmd, "@pid", pid);
        using var r = cmd.ExecuteReader();
        var list = new List<FreshEvent>();
        while (r.Read()) list.Add(new FreshEvent(r.GetString(0), r.GetInt64(1), DateTime.ParseExact(r.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetInt64(8) != 0, DateTime.TryParse(r.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : DateTime.MinValue, r.GetString(10)));
        return list;
    }

    /// <summary>
    /// Loads every slip of that day and returns the first with an exact pid match, or null when
    /// there is none. The (pid, day) primary key allows at most one such slip.
    /// </summary>
    public FreshSlip? GetFreshSlip(string pid, DateTime day)
        => GetFreshSlips(day, day).FirstOrDefault(s => s.Pid == pid);

    public List<FreshSlip> GetFreshSlips(DateTime from, DateTime to)
    {
        using var db = Open();
        EnsureFreshSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select pid, day, tx_id, hash, status, note from fresh_slips where day >= @from and day <= @to order by day, pid";
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = cmd.ExecuteReader();
        var list = new List<FreshSlip>();
        while (r.Read()) list.Add(new FreshSlip(r.GetString(0), DateTime.ParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture), r.GetInt64(2), r.GetString(3), r.GetString(4), r.GetString(5)));
        return list;
    }

    public void SaveFreshSlip(FreshSlip s)
    {
        using var db = Open();
        EnsureFreshSchema(db);
        using var cmd = db.CreateCommand();
        // Upsert on (pid, day). An existing slip has all four data columns replaced, so the table
        // holds only the latest save.
        cmd.CommandText = "insert into fresh_slips(pid, day, tx_id, hash, status, note) values(@pid, @day, @tx, @hash, @status, @note) on conflict(pid, day) do update set tx_id=excluded.tx_id, hash=excluded.hash, status=excluded.status, note=excluded.note";
        AddParam(cmd, "@pid", s.Pid);
        AddParam(cmd, "@day", s.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@tx", s.TxId);
        AddParam(cmd, "@hash", s.Hash);
        AddParam(cmd, "@status", s.Status);
        AddParam(cmd, "@note", s.Note);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// insert or ignore makes adding an existing pair a no-op, and removing a missing pair simply
    /// deletes nothing.
    /// </summary>
    public void AddFreshPending(string pid, DateTime day) => FreshPendingCommand("insert or ignore into fresh_pending(pid, day) values(@pid, @day)", pid, day);
    public void RemoveFreshPending(string pid, DateTime day) => FreshPendingCommand("delete from fresh_pending where pid = @pid and day = @day", pid, day);
    /// <summary>로컬 명세서만 삭제(이벤트·pending 은 그대로).</summary>
    public void DeleteFreshSlip(string pid, DateTime day) => FreshPendingCommand("delete from fresh_slips where pid = @pid and day = @day", pid, day);

    private void FreshPendingCommand(string sql, string pid, DateTime day)
    {
        using var db = Open();
        EnsureFreshSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        AddParam(cmd, "@pid", pid);
        AddParam(cmd, "@day", day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public List<(string Pid, DateTime Day)> GetFreshPending()
    {
        using var db = Open();
        EnsureFreshSchema(db);
        using var cmd = db.CreateCommand();
        // Returns the whole pending set, ordered by day and then by pid.
        cmd.CommandText = "select pid, day from fresh_pending order by day, pid";
        using var r = cmd.ExecuteReader();
        var list = new List<(string Pid, DateTime Day)>();
        while (r.Read()) list.Add((r.GetString(0), DateTime.ParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
        return list;
    }

    /// <summary>kind 별 key → 로컬 id.</summary>
    public Dictionary<string, long> GetFreshMap(string kind)
    {
        using var db = Open();
        EnsureFreshSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select key, local_id from fresh_map where kind = @kind";
        AddParam(cmd, "@kind", kind);
        using var r = cmd.ExecuteReader();
        // The ordinal comparer makes keys case-sensitive, matching the stored text exactly. The
        // primary key keeps one local_id per key within a kind.
        var dict = new Dictionary<string, long>(StringComparer.Ordinal);
        while (r.Read()) dict[r.GetString(0)] = r.GetInt64(1);
        return dict;
    }

    /// <summary>localId 가 0 이하면 매핑 삭제.</summary>
    public void SaveFreshMap(string kind, string key, long localId)
    {
        using var db = Open();
        EnsureFreshSchema(db);
        using var cmd = db.CreateCommand();
        // @id is bound in both cases; the delete statement just doesn't reference it. Example: a
        // localId of 0 or -3 removes the (kind, key) row, while 42 inserts it or replaces the
        // stored id.
        cmd.CommandText = localId > 0
            ? "insert into fresh_map(kind, key, local_id) values(@kind, @key, @id) on conflict(kind, key) do update set local_id=excluded.local_id"
            : "delete from fresh_map where kind = @kind and key = @key";
        AddParam(cmd, "@kind", kind);
        AddParam(cmd, "@key", key);
        AddParam(cmd, "@id", localId);
        cmd.ExecuteNonQuery();
    }
}
