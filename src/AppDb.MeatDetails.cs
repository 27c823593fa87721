/*
 * Holds the SQLite schema and access code for meat detail records, traceability report state and
 * remembered document source paths. Meat details live in two tables of the same shape, one keyed
 * by purchase item and one by lot, and a bool picks the table for both reads and saves. A save is
 * an upsert guarded by a revision number, so an edit based on a stale read is rejected instead of
 * overwriting newer data. Document sources are recorded only when the stored document's hash
 * matches, and reading them works even before their table exists.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// 축산물 정보(축종·부위·등급·도축장…)와 이력추적 신고 표, 보관 서류의 원본 경로.
// 정보는 매입 줄(meat_trade_details, item_id)과 로트(meat_lot_details, lot_id)에 따로 붙는다.
internal sealed partial class AppDb
{
    /// <summary>
    /// The select in ReadMeatDetails, the insert in SaveMeatDetailCore and the MeatDetail
    /// deconstruction all follow this order; reading goes by position after the key column.
    /// </summary>
    private const string MeatDetailColumns =
        "species, part, grade, slaughterhouse, packer, packer_phone, verified_kg, evidence, hold, confirmed, revision";

    private static void EnsureMeatDetailSchema(SqliteConnection db)
    {
        // Both tables get the identical column layout; only the table name and the key column
        // differ.
        foreach (var (table, key) in new[] { ("meat_trade_details", "item_id"), ("meat_lot_details", "lot_id") })
            ExecuteSchema(db, $"""
                create table if not exists {table} (
                    {key} integer primary key,
                    species text not null default '',
                    part text not null default '',
                    grade text not null default '',
                    slaughterhouse text not null default '',
                    packer text not null default '',
                    packer_phone text not null default '',
                    verified_kg real null,
                    evidence text not null default '',
                    hold text not null default '',
                    confirmed integer not null default 0,
                    revision integer not null default 0,
                    updated_at text not null default ''
                );
                """);
    }

    /// <summary>lot이 true면 로트별, false면 매입 줄별 축산물 정보.</summary>
    private static Dictionary<long, MeatDetail> ReadMeatDetails(SqliteConnection db, bool lot, SqliteTransaction? tx = null)
    {
        // There is no filter, so every row of the chosen table is returned, keyed by item or lot
        // id; a null verified_kg stays null.
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = lot
            ? $"select lot_id, {MeatDetailColumns} from meat_lot_details"
            : $"select item_id, {MeatDetailColumns} from meat_trade_details";
        var map = new Dictionary<long, MeatDetail>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            map[r.GetInt64(0)] = new MeatDetail(r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
                r.GetString(6), r.IsDBNull(7) ? null : r.GetDecimal(7), r.GetString(8), r.GetString(9), r.GetInt64(10) != 0,
                r.GetInt32(11));
        return map;
    }

    /// <summary>
    /// 축산물 정보를 저장한다. detail.Revision은 읽을 때의 판 — 그사이 다른 곳에서 고쳤으면 저장하지 않고 예외.
    /// 저장하면 판이 하나 오른다.
    /// </summary>
    private static void SaveMeatDetailCore(SqliteConnection db, SqliteTransaction? tx, long id, MeatDetail detail, bool lot)
    {
        var (table, key) = lot ? ("meat_lot_details", "lot_id") : ("meat_trade_details", "item_id");
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // An insert stores @rev + 1, and a conflicting row is updated only while its stored
        // revision still equals @rev. For example, a detail read at revision 3 saves as 4; a
        // second save that also read 3 then matches no row. For a new id, a detail with revision 0
        // inserts revision 1.
        cmd.CommandText = $"""
            insert into {table}({key}, {MeatDetailColumns}, updated_at)
            values(@id, @species, @part, @grade, @slaughterhouse, @packer, @packer_phone, @kg, @evidence, @hold, @confirmed, @rev + 1, @now)
            on conflict({key}) do update set species=excluded.species, part=excluded.part, grade=excluded.grade,
                slaughterhouse=excluded.slaughterhouse, packer=excluded.packer, packer_phone=excluded.packer_phone,
                verified_kg=excluded.verified_kg, evidence=excluded.evidence, hold=excluded.hold, confirmed=excluded.confirmed,
                revision=excluded.revision, updated_at=excluded.updated_at
            where {table}.revision = @rev
            """;
        // The record's fields follow the column order of MeatDetailColumns.
        var (species, part, grade, slaughterhouse, packer, packerPhone, kg, evidence, hold, confirmed, revision) = detail;
        AddParam(cmd, "@id", id);
        AddParam(cmd, "@species", species);
        AddParam(cmd, "@part", part);
        AddParam(cmd, "@grade", grade);
        AddParam(cmd, "@slaughterhouse", slaughterhouse);
        AddParam(cmd, "@packer", packer);
        AddParam(cmd, "@packer_phone", packerPhone);
        AddParam(cmd, "@kg", kg);
        AddParam(cmd, "@evidence", evidence);
        AddParam(cmd, "@hold", hold);
        AddParam(cmd, "@confirmed", confirmed ? 1 : 0);
        AddParam(cmd, "@rev", revision);
        // updated_at is local time, written in an invariant yyyy-MM-dd HH:mm:ss form.
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // The count is 1 for an insert or for an update that passed the revision check, and 0 when
        // the check blocked the update.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("다른 화면에서 축산물 정보가 변경되었습니다. 새로고침 후 다시 저장하세요.");
    }

    // 이력추적 신고 상태(매입·판매 줄마다)와 거래처의 영업 허가번호
    private static void EnsureMtraceSchema(SqliteConnection db) => ExecuteSchema(db, """
        create table if not exists mtrace_reports (
            kind text not null,
            ref_id integer not null,
            species text not null default '',
            state text not null default '미신고',
            done_at text not null default '',
            done_by text not null default '',
            note text not null default '',
            updated_at text not null default (datetime('now','localtime')),
            primary key(kind, ref_id)
        );
        create table if not exists partner_meat_info (
            partner_id integer primary key,
            license_no text not null default '',
            updated_at text not null default (datetime('now','localtime'))
        );
        """);

    /// <summary>보건증·통장·도장 철의 서류는 로트 증빙으로 쓰지 않는다.</summary>
    internal static bool LotEvidenceAllowed(MeatDocument document) =>
        document.Folder is not (DocCabinet.KHealth or DocCabinet.KBank or DocCabinet.KSeal);

    /// <summary>보관한 서류를 어느 파일에서 담았는지 기억한다(같은 내용이 여러 곳에 있으면 모두).
    /// 서류의 해시가 hash와 같을 때만 적는다.</summary>
    internal void RememberDocumentSources(long docId, string hash, params IEnumerable<string> sources)
    {
        // The sources table is created here on demand; GetDocumentSources has to cope with it not
        // existing.
        using var db = Open();
        ExecuteSchema(db, """
            create table if not exists meat_doc_sources (
                doc_id integer not null,
                source text not null,
                primary key(doc_id, source)
            );
            """);
        // Blank paths are dropped, and paths differing only in case are collapsed. Trimming
        // happens after that step, so " a" and "a" both pass it; insert or ignore then keeps a
        // single row.
        foreach (var source in sources.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var cmd = db.CreateCommand();
            // The insert … select yields no row when the document id is missing or its sha256
            // differs from hash, so nothing is written in either case.
            cmd.CommandText = "insert or ignore into meat_doc_sources(doc_id, source) select id, @s from meat_docs where id=@d and sha256=@h";
            AddParam(cmd, "@d", docId);
            AddParam(cmd, "@h", hash);
            AddParam(cmd, "@s", source.Trim());
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>서류를 담은 원본 경로들(기억한 것이 없으면 빈 목록).</summary>
    internal List<string> GetDocumentSources(long docId)
    {
        var list = new List<string>();
        using var db = Open();
        // If no document has ever had sources remembered, the list is returned empty without
        // creating the table.
        if (!TableExists(db, "meat_doc_sources")) return list;
        using var cmd = db.CreateCommand();
        // Paths come back sorted by their text, not in the order they were remembered.
        cmd.CommandText = "select source from meat_doc_sources where doc_id=@d order by source";
        AddParam(cmd, "@d", docId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }
}
