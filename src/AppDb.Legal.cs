/*
 * Saves, lists and deletes stored legal forms in the legal_docs table, together with the signed
 * PDF file name and the collected signatures. Each method opens its own connection and calls
 * EnsureLegalSchema first, so the table exists before any read or write. Every write also calls
 * AppMode.EnsureWritable first. Form content is kept as LegalDocData JSON, with the template
 * copied into its own column.
 */
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>저장한 서식 한 건(문서정보 목록의 한 줄).</summary>
internal sealed record LegalDocRow(long Id, LegalDocData Data, string File, string FileNote, string CreatedAt, string UpdatedAt);

internal sealed partial class AppDb
{
    /// <summary>
    /// Fixed-width text to the second; GetLegalDocs sorts updated_at as text, which this format
    /// keeps chronological.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>서식을 저장한다 — id가 0이면 새로 넣고 새 id를, 아니면 고치고 그 id를 돌려준다.</summary>
    public long SaveLegalDoc(long id, LegalDocData d)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureLegalSchema(db);
        using var cmd = db.CreateCommand();
        // Insert returns last_insert_rowid; update echoes @id back, so the caller gets an id
        // either way, whether or not a row matched.
        cmd.CommandText = id == 0
            ? "insert into legal_docs(template, data_json, created_at, updated_at) values(@t, @j, @now, @now); select last_insert_rowid();"
            : "update legal_docs set template=@t, data_json=@j, updated_at=@now where id=@id; select @id;";
        AddParam(cmd, "@t", d.Template);
        AddParam(cmd, "@j", JsonSerializer.Serialize(d));
        AddParam(cmd, "@now", Now());
        // Bound for both statements; the insert text does not use it.
        AddParam(cmd, "@id", id);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>저장한 서식들, 최근에 고친 것부터. 읽지 못하는 값은 빈 서식으로 둔다.</summary>
    public List<LegalDocRow> GetLegalDocs()
    {
        using var db = Open();
        EnsureLegalSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, template, data_json, file, file_note, created_at, updated_at from legal_docs order by updated_at desc, id desc";
        using var r = cmd.ExecuteReader();
        var list = new List<LegalDocRow>();
        while (r.Read())
        {
            LegalDocData? d = null;
            // JSON that fails to parse, or parses to null, leaves d null, and the row falls back
            // to an empty form carrying only its template column.
            try { d = JsonSerializer.Deserialize<LegalDocData>(r.GetString(2)); } catch (JsonException) { }
            list.Add(new LegalDocRow(r.GetInt64(0), d ?? new LegalDocData { Template = r.GetString(1) }, r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6)));
        }
        return list;
    }

    /// <summary>
    /// Loads and parses every row to pick one, so the cost grows with the table.
    /// </summary>
    public LegalDocRow? GetLegalDoc(long id) => GetLegalDocs().FirstOrDefault(x => x.Id == id);

    public void DeleteLegalDoc(long id)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureLegalSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from legal_docs where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>서명 PDF를 보관한 파일 이름과 그 기록(서명 상태·지문).</summary>
    public void SetLegalDocFile(long id, string file, string note)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureLegalSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update legal_docs set file=@f, file_note=@n, updated_at=@now where id=@id";
        AddParam(cmd, "@f", file);
        AddParam(cmd, "@n", note);
        AddParam(cmd, "@now", Now());
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>서식에 받은 서명들(JSON). 없으면 "".</summary>
    public string GetLegalSigns(long id)
    {
        using var db = Open();
        EnsureLegalSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select signs_json from legal_docs where id=@id";
        AddParam(cmd, "@id", id);
        // A missing row or a NULL column both come back as an empty string.
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }

    /// <summary>
    /// Replaces the whole signs_json value and leaves updated_at untouched.
    /// </summary>
    public void SaveLegalSigns(long id, string json)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureLegalSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update legal_docs set signs_json=@s where id=@id";
        AddParam(cmd, "@s", json);
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }
}
