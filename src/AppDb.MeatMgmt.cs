/*
 * Provides the data access for year-end tax settlement, payroll deduction lookups and a document
 * cabinet of folders, documents and a trash. Each public method opens its own connection, ensures
 * the schema it needs and then runs its statements. The folder list always comes from
 * GetDocFolders, which merges stored rows with the defaults kept in code, and the edit, move and
 * delete methods all re-read that list first. Documents are matched by a SHA-256 hash of their
 * file contents. Trashing marks the row and then moves the file, and replacing a file adds a new
 * document, trashes the old one and repoints its links.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 축산물 관리 데이터 계층 — 연말정산 진행도·영수증·메모, 급여 공제 조회, 서류 보관함(철·서류·휴지통).
/// </summary>
sealed partial class AppDb
{
    // M.yeSetStep / M.yeReceipts / M.yeReceipt / M.yeMemo — 연말정산 표2(계산기) 직원별 진행도·영수증·메모.
    public void SetYearEndStep(int taxYear, long employeeId, int step, bool done, DateTime? when = default)
    {
        // The step becomes part of the column name in the SQL text, so this check limits that name
        // to s1 through s5.
        if (step < 1 || step > 5)
        {
            throw new ArgumentOutOfRangeException("step");
        }

        using var db = Open();
        EnsureYearEndSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "insert into yearend_checklist(tax_year, employee_id, s" + step + ") values(@y, @e, @v)\r\n"
            + "on conflict(tax_year, employee_id) do update set s" + step + "=@v";
        AddParam(cmd, "@y", taxYear);
        AddParam(cmd, "@e", employeeId);
        // An unchecked step is stored as an empty string; a checked one is stored as a yyyy-MM-dd
        // date, which defaults to today when no date is given.
        AddParam(cmd, "@v", !done ? "" : (when ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        _ = cmd.ExecuteNonQuery();
    }

    public Dictionary<long, Dictionary<string, decimal>> GetYearEndReceipts(int taxYear)
    {
        using var db = Open();
        EnsureYearEndSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select employee_id, field, amount from yearend_receipts where tax_year=@y";
        AddParam(cmd, "@y", taxYear);
        using var reader = cmd.ExecuteReader();
        // Rows are grouped by employee, then by field name using ordinal comparison, so field
        // names that differ only in letter case stay separate.
        Dictionary<long, Dictionary<string, decimal>> byEmployee = [];
        while (reader.Read())
        {
            // The first row for an employee creates that employee's inner dictionary; later rows
            // for the same employee reuse it.
            if (!byEmployee.TryGetValue(reader.GetInt64(0), out Dictionary<string, decimal>? fields))
            {
                byEmployee[reader.GetInt64(0)] = fields = new Dictionary<string, decimal>(StringComparer.Ordinal);
            }

            fields[reader.GetString(1)] = Dec(reader.GetValue(2));
        }

        return byEmployee;
    }

    public void SetYearEndReceiptValue(int taxYear, long employeeId, string field, decimal? amount)
    {
        using var db = Open();
        EnsureYearEndSchema(db);
        using var cmd = db.CreateCommand();
        // A null amount deletes the stored field, so the field is absent from GetYearEndReceipts
        // rather than reading as zero.
        cmd.CommandText = !amount.HasValue
            ? "delete from yearend_receipts where tax_year=@y and employee_id=@e and field=@f"
            : "insert into yearend_receipts(tax_year, employee_id, field, amount) values(@y, @e, @f, @a)\r\n"
            + "on conflict(tax_year, employee_id, field) do update set amount=@a";
        AddParam(cmd, "@y", taxYear);
        AddParam(cmd, "@e", employeeId);
        AddParam(cmd, "@f", field);
        AddParam(cmd, "@a", amount ?? 0m);
        _ = cmd.ExecuteNonQuery();
    }

    public void SetYearEndMemo(int taxYear, long employeeId, string memo)
    {
        using var db = Open();
        EnsureYearEndSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "insert into yearend_checklist(tax_year, employee_id, memo) values(@y, @e, @m)\r\n"
            + "on conflict(tax_year, employee_id) do update set memo=@m";
        AddParam(cmd, "@y", taxYear);
        AddParam(cmd, "@e", employeeId);
        // The memo is trimmed before storing; it shares the checklist row with the step dates, and
        // the upsert leaves those date columns untouched.
        AddParam(cmd, "@m", memo.Trim());
        _ = cmd.ExecuteNonQuery();
    }

    public Dictionary<long, PayrollCalc.Deductions> GetPayrollDeductions(string yearMonth)
    {
        // Because the filter is an exact year_month match, each employee appears at most once, so
        // the result can be keyed by employee id alone.
        return QueryPayrollDeductions("year_month=@p", yearMonth).ToDictionary(x => x.Key.Item1, x => x.Value);
    }
    // 해당 연도(YYYY-MM)의 모든 월 4대보험 적용액 — 연말정산 보험료 불러오기용.
    public Dictionary<(long EmployeeId, string YearMonth), PayrollCalc.Deductions> GetPayrollDeductionsByYear(int year)
    {
        // The LIKE pattern is the year followed by "-%", which matches every stored year_month of
        // that year.
        return QueryPayrollDeductions("year_month like @p", year.ToString(CultureInfo.InvariantCulture) + "-%");
    }

    private Dictionary<(long EmployeeId, string YearMonth), PayrollCalc.Deductions> QueryPayrollDeductions(string where, string p)
    {
        using var db = Open();
        EnsureYearEndSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select employee_id, year_month, pension, health, ltc, employment, income_tax, local_tax from payroll_deductions where " + where;
        AddParam(cmd, "@p", p);
        using var reader = cmd.ExecuteReader();
        Dictionary<(long EmployeeId, string YearMonth), PayrollCalc.Deductions> byKey = [];
        while (reader.Read())
        {
            // The income tax and local tax columns can be NULL, and they stay null in the result
            // instead of becoming zero; the four insurance columns always go through Dec.
            byKey[(reader.GetInt64(0), reader.GetString(1))] = new PayrollCalc.Deductions(
                Dec(reader.GetValue(2)), Dec(reader.GetValue(3)), Dec(reader.GetValue(4)), Dec(reader.GetValue(5)),
                reader.IsDBNull(6) ? null : Dec(reader.GetValue(6)),
                reader.IsDBNull(7) ? null : Dec(reader.GetValue(7)));
        }

        return byKey;
    }

    // 빈 DB(거래 0건) 보호 가드(표3) — syncMeatAccountsToAccounting
    internal bool HasAnyTransaction()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // EXISTS yields 0 or 1, so the result is true as soon as any transaction row is present.
        cmd.CommandText = "select exists(select 1 from transactions)";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>(v10) 철(폴더) 스키마를 보장합니다. 기본 보관철(edu·meattrade)은 코드(DocCabinet.Defaults)에 두고,
    /// 함에는 내 철만 저장합니다 — 이름·아이콘·색·순서만 바뀌어도 DB 마이그레이션이 필요 없도록.</summary>
    private void EnsureDocFolderSchema(SqliteConnection db)
    {
        // Sort and builtin default to 0, so a row inserted without them sorts with the defaults.
        ExecuteSchema(db, "create table if not exists doc_folders (\r\n"
            + "    key text primary key, name text not null, icon text not null default '', color text not null default '',\r\n"
            + "    sort integer not null default 0, builtin integer not null default 0,\r\n"
            + "    created_at text not null default (datetime('now','localtime')));");
    }
    /// <summary>철 목록 — 기본 보관철(edu·meattrade) + 내 철, sort 오름차순.</summary>
    public List<DocFolder> GetDocFolders()
    {
        using var db = Open();
        EnsureMeatManagementSchema(db);
        Dictionary<string, DocFolder> folders = new(StringComparer.Ordinal);
        using (var cmd = db.CreateCommand())
        {
            // Saved rows are loaded first so that a saved change to a default folder can override
            // the copy kept in code.
            cmd.CommandText = "select key,name,icon,color,sort,builtin from doc_folders";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                folders[reader.GetString(0)] = new DocFolder(reader.GetString(0), reader.GetString(1),
                    reader.GetString(2), reader.GetString(3), reader.GetInt32(4), reader.GetInt32(5) == 1);
            }
        }
        // 기본 보관철은 항상 목록에 유지(삭제 불가) — 코드의 기본값 위에 DB에 저장된 변경(이름·색)을 덮어씁니다.
        foreach (DocFolder d in DocCabinet.Defaults)
        {
            // When a default folder has a saved row, that row wins but is forced to Builtin;
            // otherwise the default from code is used unchanged.
            folders[d.Key] = folders.TryGetValue(d.Key, out DocFolder? saved) ? saved with { Builtin = true } : d;
        }

        // The order is by Sort, then by position in DocCabinet.Defaults, with 999 for user
        // folders, then by name; for example, a default at index 0 and a user folder that both
        // have Sort 0 list the default first.
        return folders.Values.OrderBy(f => f.Sort).ThenBy(f => Array.FindIndex(DocCabinet.Defaults, d => d.Key == f.Key) is var i && i >= 0 ? i : 999)
            .ThenBy(f => f.Name, StringComparer.Ordinal).ToList();
    }

    private static void UpsertFolder(SqliteConnection db, DocFolder f)
    {
        using var cmd = db.CreateCommand();
        // The upsert writes every column, including builtin, so a default folder that is edited or
        // moved gets its own stored row.
        cmd.CommandText = "insert into doc_folders(key,name,icon,color,sort,builtin) values(@k,@n,@i,@c,@s,@b)\r\n"
            + "on conflict(key) do update set name=excluded.name, icon=excluded.icon, color=excluded.color, sort=excluded.sort, builtin=excluded.builtin";
        AddParam(cmd, "@k", f.Key);
        AddParam(cmd, "@n", f.Name.Trim());
        AddParam(cmd, "@i", f.Icon);
        AddParam(cmd, "@c", f.Color);
        AddParam(cmd, "@s", f.Sort);
        AddParam(cmd, "@b", f.Builtin ? 1 : 0);
        _ = cmd.ExecuteNonQuery();
    }

    private void CheckFolderName(string name, string? exceptKey)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("철 이름을 입력해 주세요.");
        }

        // The length limit is checked on the trimmed name; a 31-character name fails even if
        // spaces padded the input.
        if (name.Trim().Length > 30)
        {
            throw new ArgumentException("철 이름은 최대 30자까지 입력할 수 있습니다.");
        }

        // Names are compared trimmed and case-insensitively against every folder except exceptKey,
        // so renaming a folder to its own name passes.
        if (GetDocFolders().Any(f => f.Key != exceptKey && string.Equals(f.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("같은 이름의 철이 이미 있습니다.");
        }
    }

    /// <summary>내 철을 새로 만듭니다.</summary>
    public string AddDocFolder(string name, string icon, string color)
    {
        AppMode.EnsureWritable();
        CheckFolderName(name, null);
        List<DocFolder> folders = GetDocFolders();
        // The key is "u", then a yyMMddHHmmss timestamp, then four hex characters from a new GUID,
        // which keeps two folders made in the same second apart.
        string key = "u" + DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N")[..4];
        using var db = Open();
        EnsureMeatManagementSchema(db);
        UpsertFolder(db, new DocFolder(key, name.Trim(), icon.Length > 0 ? icon : "📁",
            color.Length > 0 ? color : "#64748B", folders.Max(f => f.Sort) + 10, false));
        return key;
    }

    /// <summary>철 이름·아이콘·색 변경 (기본 보관철도 변경 가능).</summary>
    public void EditDocFolder(string key, string name, string icon, string color)
    {
        AppMode.EnsureWritable();
        // The folder is looked up before the name check so that an unknown key fails with its own
        // message.
        DocFolder f = GetDocFolders().FirstOrDefault(x => x.Key == key) ?? throw new InvalidOperationException("철을 찾을 수 없습니다.");
        CheckFolderName(name, key);
        using var db = Open();
        EnsureMeatManagementSchema(db);
        using var tx = db.BeginTransaction();
        // The with expression keeps Sort and Builtin, so editing never reorders a folder or
        // changes whether it is a default.
        UpsertFolder(db, f with { Name = name.Trim(), Icon = icon, Color = color });
        // edu·meattrade 외의 철은 서류함에서 넣은 서류의 kind도 새 이름으로 맞춥니다.
        if (key is not "edu" and not "meattrade")
        {
            using var k = db.CreateCommand();
            k.CommandText = "update meat_docs set kind=@n where folder=@k and source=@s";
            AddParam(k, "@n", name.Trim());
            AddParam(k, "@k", key);
            AddParam(k, "@s", "서류함");
            _ = k.ExecuteNonQuery();
        }

        // The folder row and the document kinds are committed together, so a failure leaves
        // neither changed.
        tx.Commit();
    }

    /// <summary>철 순서 변경 (-1 앞으로 / 1 뒤로).</summary>
    public void MoveDocFolder(string key, int step)
    {
        AppMode.EnsureWritable();
        List<DocFolder> folders = GetDocFolders();
        int from = folders.FindIndex(f => f.Key == key), to = from + step;
        // A key that is not found, or a step past either end, does nothing.
        if (from < 0 || to < 0 || to >= folders.Count)
        {
            return;
        }

        (folders[from], folders[to]) = (folders[to], folders[from]);
        using var db = Open();
        EnsureMeatManagementSchema(db);
        using var tx = db.BeginTransaction();
        for (int i = 0; i < folders.Count; i++)
        {
            // Every folder is renumbered 10, 20, 30 in the new order; for example, moving C by -1
            // in A, B, C gives A 10, C 20, B 30.
            UpsertFolder(db, folders[i] with { Sort = (i + 1) * 10 });
        }

        tx.Commit();
    }

    /// <summary>그 철에 들어 있는 서류 수 (삭제 시 안내용).</summary>
    public int DocFolderUsage(string key)
    {
        List<DocFolder> folders = GetDocFolders();
        // Both live and trashed documents count, and each document's folder is resolved through
        // DocCabinet.FolderOf using the current folder list.
        return ReadDocuments(false).Concat(ReadDocuments(true)).Count(d => DocCabinet.FolderOf(d, folders) == key);
    }

    /// <summary>철 삭제 — 안에 든 서류는 `moveTo` 철로 옮깁니다(없으면 삭제 불가). 기본 보관철은 삭제 불가.</summary>
    public void DeleteDocFolder(string key, string moveTo)
    {
        AppMode.EnsureWritable();
        List<DocFolder> folders = GetDocFolders();
        DocFolder f = folders.FirstOrDefault(x => x.Key == key) ?? throw new InvalidOperationException("철을 찾을 수 없습니다.");
        if (f.Builtin)
        {
            throw new InvalidOperationException("기본 보관철은 삭제할 수 없으며, 이름·색상만 변경할 수 있습니다.");
        }

        int count = DocFolderUsage(key);
        DocFolder? target = null;
        if (count > 0)
        {
            // The target must be another existing folder and cannot be meattrade; the move target
            // is only required when the folder holds documents.
            target = folders.FirstOrDefault(x => x.Key == moveTo && x.Key != key && x.Key != "meattrade")
                ?? throw new ArgumentException($"이 철에 서류 {count}건이 있습니다 — 옮길 철을 선택하세요.");
        }

        using var db = Open();
        EnsureMeatManagementSchema(db);
        using var tx = db.BeginTransaction();
        if (target is not null)
        {
            using var u = db.CreateCommand();
            u.CommandText = "update meat_docs set folder=@t, kind=@n where folder=@k";
            AddParam(u, "@t", target.Key);
            // The edu kind matches the fixed kind that FolderKind assigns, and any other target
            // uses its folder name.
            AddParam(u, "@n", target.Key == "edu" ? "위생교육 수료증" : target.Name);
            AddParam(u, "@k", key);
            _ = u.ExecuteNonQuery();
        }

        using var d = db.CreateCommand();
        // The builtin=0 condition means a stored row for a default folder is never removed here.
        d.CommandText = "delete from doc_folders where key=@k and builtin=0";
        AddParam(d, "@k", key);
        _ = d.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>보관함 목록 — trash가 참이면 휴지통 목록입니다.</summary>
    public List<MeatDocument> GetCabinetDocuments(bool trash = false) => ReadDocuments(trash);

    /// <summary>
    /// Maps a folder key to the kind stored on a cabinet document: edu has a fixed kind, meattrade
    /// is rejected, and any other key uses its folder's name.
    /// </summary>
    private string FolderKind(string folder)
    {
        if (folder == "edu")
        {
            return "위생교육 수료증";
        }

        if (folder == "meattrade")
        {
            throw new ArgumentException("축산물 거래 서류는 축산물 관리에서 넣어 주세요.");
        }

        // An unknown or empty folder key throws here, so callers cannot store a document under a
        // missing folder.
        string kind = GetDocFolders().FirstOrDefault(f => f.Key == folder)?.Name ?? throw new ArgumentException("철을 선택하세요.");
        return kind;
    }

    /// <summary>보관함에 문서를 넣습니다 (SHA256 중복 검사 → 이미 있으면 기존 id 반환). (id, existed, shareFailed).</summary>
    public (long Id, bool Existed, bool ShareFailed) AddCabinetDocument(string source, string folder, string title, DateTime date, string person, string origName, string note, string? expires = null)
    {
        string kind = FolderKind(folder);
        string hash;
        using (FileStream fs = File.OpenRead(source))
        {
            // The whole file is hashed and stored as uppercase hex, which is the form compared
            // against the Hash values below.
            hash = Convert.ToHexString(SHA256.HashData(fs));
        }

        // Only live documents are checked, so a file that exists only in the trash is added again
        // as a new document.
        MeatDocument? same = ReadDocuments(false).FirstOrDefault(d => d.Hash == hash);
        if (same is not null)
        {
            return (same.Id, true, false);
        }

        // A missing expiry is filled from DocCabinet.DefaultExpiry for that folder; the person is
        // kept only for the health folder, and an empty original name falls back to the source
        // file name.
        string expiry = expires ?? DocCabinet.DefaultExpiry(folder, D(date));
        (long id, bool shareFailed) = AddDocumentCore(source, kind, title, date, expiry, "", note, folder == "health" ? person : "", "서류함", origName.Length > 0 ? origName : Path.GetFileName(source), true, folder);
        return (id, false, shareFailed);
    }

    /// <summary>서류 정보 수정 — 종류는 옮길 철 기준으로 정합니다.
    /// 축산물 거래 서류 철(meattrade)로는 옮길 수 없고, 그 철의 서류는 철·종류를 그대로 둡니다.</summary>
    public void UpdateCabinetDocument(long id, string folder, string title, DateTime date, string expires, string person, string note)
    {
        AppMode.EnsureWritable();
        MeatDocument old = ReadDocuments(false).FirstOrDefault(d => d.Id == id) ?? throw new InvalidOperationException("서류를 찾을 수 없습니다. 다른 PC에서 삭제했을 수 있으니 새로고침하세요.");
        bool fromTrade = folder == "meattrade"; // 매입서류 — 축산물 관리 화면에서만 넣는 서류
        // A document can be set to meattrade only if it already resolves to meattrade; in that
        // case its kind and folder are kept unchanged.
        if (fromTrade && DocCabinet.FolderOf(old, null) != "meattrade")
        {
            throw new ArgumentException("축산물 거래 서류 철로는 옮길 수 없습니다.");
        }

        string kind = fromTrade ? old.Kind : FolderKind(folder);
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException("제목을 입력해 주세요.");
        }

        // The expiry must be empty or parse exactly as yyyy-MM-dd; other formats are rejected.
        if (expires.Length > 0 && !DateTime.TryParseExact(expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            throw new ArgumentException("만료일은 yyyy-MM-dd로, 없으면 비워 두세요.");
        }

        using var db = Open();
        EnsureMeatManagementSchema(db);
        using var cmd = db.CreateCommand();
        // 매입서류는 철을 바꾸지 않습니다.
        cmd.CommandText = "update meat_docs set kind=@k,folder=@f,title=@t,doc_date=@d,expire_date=@e,person=@p,note=@n where id=@id and deleted_at=''";
        AddParam(cmd, "@k", kind);
        AddParam(cmd, "@f", fromTrade ? old.Folder : folder);
        AddParam(cmd, "@t", title.Trim());
        AddParam(cmd, "@d", D(date));
        AddParam(cmd, "@e", expires);
        AddParam(cmd, "@p", folder == "health" ? person.Trim() : "");
        AddParam(cmd, "@n", note.Trim());
        AddParam(cmd, "@id", id);
        if (cmd.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("서류를 찾을 수 없습니다. 다른 PC에서 삭제했을 수 있으니 새로고침하세요.");
        }
    }

    /// <summary>서류 파일 바꾸기 — 새 파일을 새 서류로 넣고 기존 서류를 휴지통으로 보낸 뒤 위생교육·로트 연결을 옮깁니다.</summary>
    public long ReplaceCabinetFile(long id, string newSource)
    {
        MeatDocument old = ReadDocuments(false).FirstOrDefault(d => d.Id == id) ?? throw new InvalidOperationException("서류를 찾을 수 없습니다.");
        // A stored date that fails to parse falls back to today for the new document.
        DateTime date = DateTime.TryParseExact(old.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed : DateTime.Today;
        string hash;
        using (FileStream fs = File.OpenRead(newSource))
        {
            hash = Convert.ToHexString(SHA256.HashData(fs));
        }

        // The new file must differ from the current one and from every other live document,
        // because AddCabinetDocument deduplicates by the same hash.
        if (hash == old.Hash)
        {
            throw new ArgumentException("지금 보관된 것과 똑같은 파일입니다.");
        }

        if (ReadDocuments(false).Any(x => x.Hash == hash))
        {
            throw new ArgumentException("이 파일은 이미 서류함에 따로 있습니다.");
        }

        // The new document copies every field of the old one except the file and file name, so it
        // appears in the same folder with the same kind.
        long newId = AddDocumentCore(newSource, old.Kind, old.Title, date, old.Expires, old.KeepUntil, old.Note, old.Person, old.Source, Path.GetFileName(newSource), true, old.Folder).Id;
        // The old document is trashed before links move; if that fails, the new document is trashed too.
        try
        {
            TrashDocument(id);
        }
        catch
        {
            // If the old document cannot be trashed, the new one is trashed as well, so two live
            // copies are not left behind.
            TrashDocument(newId);
            throw;
        }

        using (SqliteConnection db = Open())
        {
            // Links are repointed only after the old document is in the trash; a table that does
            // not exist is skipped.
            foreach ((string table, string sql) in new[] {
                ("hygiene_certs", "update hygiene_certs set doc_id=@n where doc_id=@o"),
                ("meat_lot_docs", "update or ignore meat_lot_docs set doc_id=@n where doc_id=@o")
            })
            {
                if (TableExists(db, table))
                {
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = sql;
                    AddParam(cmd, "@n", newId);
                    AddParam(cmd, "@o", id);
                    _ = cmd.ExecuteNonQuery();
                }
            }
        }

        return newId;
    }

    /// <summary>서류 삭제 (휴지통으로 이동) — 행은 지우지 않고 삭제 표시만 하며, 파일은 휴지통 폴더로 옮깁니다.</summary>
    public void TrashDocument(long id)
    {
        AppMode.EnsureWritable();
        MeatDocument doc = ReadDocuments(false).FirstOrDefault(d => d.Id == id) ?? throw new InvalidOperationException("서류를 찾을 수 없습니다. 이미 휴지통으로 이동되었을 수 있습니다.");
        // The stored file name must be a bare name with no directory part before it is combined
        // with the document and trash folders.
        if (Path.GetFileName(doc.FileName) != doc.FileName)
        {
            throw new InvalidDataException("잘못된 서류 경로입니다.");
        }

        _ = Directory.CreateDirectory(DocumentTrashDirectory);
        string source = Path.Combine(MeatDocumentDirectory, doc.FileName), target = Path.Combine(DocumentTrashDirectory, doc.FileName);
        using var db = Open();
        EnsureMeatManagementSchema(db);
        using var cmd = db.CreateCommand();
        // The deleted_at='' condition makes the update affect zero rows if the document was
        // already trashed, and that case raises the error below.
        cmd.CommandText = "update meat_docs set deleted_at=@at where id=@id and deleted_at=''";
        AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@id", id);
        if (cmd.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("다른 PC에서 이미 삭제했습니다.");
        }

        // 파일을 휴지통으로 옮기지 못하면 삭제 표시를 되돌립니다.
        try
        {
            // The file is moved only if it exists and the trash does not already hold a file with
            // that name; in either other case the row stays marked as deleted.
            if (File.Exists(source) && !File.Exists(target))
            {
                File.Move(source, target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            using var undo = db.CreateCommand();
            // Clearing deleted_at restores the document as live, so the row is not marked deleted
            // while its file stays in the document folder.
            undo.CommandText = "update meat_docs set deleted_at='' where id=@id";
            AddParam(undo, "@id", id);
            _ = undo.ExecuteNonQuery();
            throw new IOException("파일을 휴지통으로 옮기지 못했습니다 — 다른 프로그램에서 열려 있으면 닫고 다시 해 주세요.", ex);
        }
    }
}
