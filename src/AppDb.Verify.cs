/*
 * Stores hygiene records in SQLite: daily hygiene logs with revision-checked saves and archived
 * history, hygiene education entries, certificates that supersede the earlier one for the same
 * year and kind, per-product label fields, and a purchase-meat report built from transactions,
 * lots and trace numbers. Most public methods open their own connection and ensure the tables they
 * touch before querying. Multi-statement writes run inside one transaction so a failure leaves no
 * partial change. GetMeatTradeRows fills _meatCategory, and MeatCategoryOf reads it, so a category
 * is known only for items loaded by an earlier report call.
 */
namespace JalvaTec;

using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

sealed partial class AppDb
{
    // ── 위생일지

    public void SaveHygieneLog(HygieneLog log, int? expectedRevision = null)
    {
        using var db = Open();
        EnsureHygieneSchema(db);
        using var tx = db.BeginTransaction();
        // The check runs inside the write transaction. A missing row reads as -1, so a caller
        // saving a first log for a date must pass -1. Any mismatch throws before anything is
        // archived or written.
        if (expectedRevision is { } expected)
        {
            using var guard = db.CreateCommand();
            guard.Transaction = tx;
            guard.CommandText = "select revisions from hygiene_logs where log_date=@d";
            AddParam(guard, "@d", log.Date);
            var stored = guard.ExecuteScalar();
            var current = stored is null ? -1
                : Convert.ToInt32(stored, CultureInfo.InvariantCulture);
            if (current != expected)
                throw new InvalidOperationException("다른 화면에서 점검일지를 변경했습니다. 다시 불러온 뒤 확인하세요.");
        }

        // One timestamp is reused as the archived row's replaced_at and the new row's saved_at, so
        // a history entry lines up with the save that replaced it.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var revision = 0;
        using (var archive = db.CreateCommand())
        {
            archive.Transaction = tx;
            // The insert copies the current row for the date, if one exists, into history. The
            // select returns the next revision: the stored revision + 1, or 0 when no row exists.
            // For example, stored revision 2 archives one row and yields 3, while a first save
            // archives nothing and yields 0.
            archive.CommandText = """
                insert into hygiene_log_history(log_date, checker, results, note, saved_at, replaced_at)
                select log_date, checker, results, note, saved_at, @now from hygiene_logs where log_date=@d;
                select coalesce((select revisions + 1 from hygiene_logs where log_date=@d), 0);
                """;
            AddParam(archive, "@d", log.Date);
            AddParam(archive, "@now", now);
            revision = Convert.ToInt32(archive.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The upsert is keyed on log_date, so each date keeps a single current row whose fields
        // are all replaced. Results are stored as JSON text.
        cmd.CommandText = """
            insert into hygiene_logs(log_date, template, checker, results, note, saved_at, revisions) values(@d, @t, @c, @r, @n, @now, @rev)
            on conflict(log_date) do update set template=excluded.template, checker=excluded.checker, results=excluded.results,
                note=excluded.note, saved_at=excluded.saved_at, revisions=excluded.revisions
            """;
        AddParam(cmd, "@d", log.Date);
        AddParam(cmd, "@t", log.Template);
        AddParam(cmd, "@c", log.Checker.Trim());
        AddParam(cmd, "@r", System.Text.Json.JsonSerializer.Serialize(log.Results));
        AddParam(cmd, "@n", log.Note.Trim());
        AddParam(cmd, "@now", now);
        AddParam(cmd, "@rev", revision);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Counts archived versions for a date, which is the number of times an existing log for that
    /// date was overwritten by SaveHygieneLog.
    /// </summary>
    public int GetHygieneHistoryCount(string date)
    {
        using var db = Open();
        EnsureHygieneSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from hygiene_log_history where log_date=@d";
        AddParam(cmd, "@d", date);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // ── 위생교육

    public List<HygieneEdu> GetHygieneEdu()
    {
        using var db = Open();
        EnsureHygieneSchema(db);
        using var cmd = db.CreateCommand();
        // Newest education date comes first, and id desc orders entries that share a date.
        cmd.CommandText = "select id, edu_date, attendees, hours, content, teacher from hygiene_edu order by edu_date desc, id desc";
        using var r = cmd.ExecuteReader();
        var list = new List<HygieneEdu>();
        while (r.Read()) list.Add(new(r.GetInt64(0), r.GetString(1), r.GetString(2), Dec(r.GetValue(3)), r.GetString(4), r.GetString(5)));
        return list;
    }

    public long SaveHygieneEdu(HygieneEdu e)
    {
        using var db = Open();
        EnsureHygieneSchema(db);
        using var cmd = db.CreateCommand();
        // Id 0 means a new entry: insert it and return the generated rowid. Otherwise update and
        // echo @id, so the return value is the row id in both branches, even when the update
        // matched no row.
        cmd.CommandText = e.Id == 0
            ? "insert into hygiene_edu(edu_date, attendees, hours, content, teacher) values(@d, @a, @h, @c, @t); select last_insert_rowid();"
            : "update hygiene_edu set edu_date=@d, attendees=@a, hours=@h, content=@c, teacher=@t where id=@id; select @id;";
        // @id is bound on both branches, although the insert text never references it.
        AddParam(cmd, "@id", e.Id);
        AddParam(cmd, "@d", e.Date);
        AddParam(cmd, "@a", e.Attendees.Trim());
        AddParam(cmd, "@h", e.Hours);
        AddParam(cmd, "@c", e.Content.Trim());
        AddParam(cmd, "@t", e.Teacher.Trim());
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void DeleteHygieneEdu(long id)
    {
        using var db = Open();
        EnsureHygieneSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from hygiene_edu where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    // ── 식육 구매 — 과거 구매건 → 구매일자·거래처사업자번호·축산물이력번호·제품명·규격·수량·단위·원산지

    public List<MeatTradeRow> GetMeatTradeRows(DateTime from, DateTime to)
    {
        using var db = Open();
        EnsureHygieneSchema(db);
        EnsureMeatDetailSchema(db);
        // The first map is looked up by transaction item id below, the second by meat_lots id.
        var details = ReadMeatDetails(db, false);
        var additionalTraces = ReadMeatDetails(db, true);
        using var cmd = db.CreateCommand();
        // Only purchase lines in the date range with a product name and nonzero quantity are
        // selected. Left joins keep lines with no partner, product or typed trace, and coalesce
        // turns the missing values into '' or 0.
        cmd.CommandText = """
            select i.id, t.tx_date, coalesce(p.name, ''), coalesce(p.business_number, ''), i.product_name, coalesce(i.spec, ''),
                   i.quantity, coalesce(i.unit, ''), coalesce(pr.unit_weight_kg, 0), coalesce(i.origin, ''), coalesce(m.trace_no, ''),
                   coalesce(pr.category, ''), coalesce(p.phone, ''), coalesce(i.memo, '')
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            left join partners p on p.id = t.partner_id
            left join products pr on pr.id = i.product_id
            left join meat_trace_nos m on m.item_id = i.id
            where t.kind = 'Purchase' and t.tx_date between @from and @to and i.product_name <> '' and i.quantity <> 0
            order by t.tx_date, t.id, i.id
            """;
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        // meat_lots is read by the lot query, so its schema is ensured before that query runs.
        EnsureMeatManagementSchema(db);
        var itemLots = new Dictionary<long, List<string>>();
        var forcedFromTypedTraces = new Dictionary<long, HashSet<string>>();
        var lotDetails = new Dictionary<long, List<string>>();
        // The lot query is read to the end before the main reader opens. For each item it collects
        // distinct nonblank lot traces in lot id order, the trace numbers that EditedTraceMemo
        // finds in lot notes (group 1), and text for lots whose detail prints as nonempty.
        using (var lotCmd = db.CreateCommand())
        {
            lotCmd.CommandText = """
                select l.purchase_item_id, l.trace_no, l.note, l.id from meat_lots l
                join transaction_items i on i.id = l.purchase_item_id join transactions t on t.id = i.transaction_id
                where t.kind = 'Purchase' and t.tx_date between @from and @to order by l.id
                """;
            AddParam(lotCmd, "@from", D(from));
            AddParam(lotCmd, "@to", D(to));
            using var lotReader = lotCmd.ExecuteReader();
            while (lotReader.Read())
            {
                var itemId = lotReader.GetInt64(0);
                if (!itemLots.TryGetValue(itemId, out var traces)) itemLots[itemId] = traces = [];
                var trace = lotReader.GetString(1).Trim();
                if (trace.Length > 0 && !traces.Contains(trace)) traces.Add(trace);

                // A forced set is created for every item that has a lot, even when no note
                // matches.
                if (!forcedFromTypedTraces.TryGetValue(itemId, out var forced)) forcedFromTypedTraces[itemId] = forced = [];
                foreach (Match match in EditedTraceMemo.Matches(lotReader.GetString(2)))
                    forced.Add(match.Groups[1].Value);

                if (additionalTraces.TryGetValue(lotReader.GetInt64(3), out var lotDetail)
                    && lotDetail.PrintText().Length > 0)
                {
                    if (!lotDetails.TryGetValue(itemId, out var detailTexts)) lotDetails[itemId] = detailTexts = [];
                    // Each text is prefixed with the lot's trimmed trace, and the texts are later
                    // joined with " · " per item.
                    detailTexts.Add($"로트 {trace}: {lotDetail.PrintText()}");
                }
            }
        }
        var rows = new List<MeatTradeRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var qty = Dec(r.GetValue(6));
            var unit = r.GetString(7);
            var unitWeight = Dec(r.GetValue(8));
            // With unit "kg" in any case, the quantity is the weight. Otherwise the weight is
            // quantity × product unit weight when that weight is positive, else 0. For example, 3
            // boxes at 2.5 give 7.5 kg, and 3 boxes with no unit weight give 0.
            var kg = unit.Equals("kg", StringComparison.OrdinalIgnoreCase) ? qty
                : unitWeight > 0 ? qty * unitWeight : 0m;
            var itemId = r.GetInt64(0);
            // Items without a stored detail get an empty placeholder whose Confirmed flag is
            // false.
            var detail = details.GetValueOrDefault(itemId) ?? new MeatDetail("", "", "", "", "", "", null, "", "", false, 0);
            // A confirmed detail with empty Hold text and a verified weight replaces the computed
            // kg.
            if (detail.Confirmed && detail.Hold.Length == 0 && detail.VerifiedKg is { } precise) kg = precise;
            var trace = r.GetString(10).Trim();
            // Lot traces take part only when the item has at least one. Otherwise the typed trace
            // from meat_trace_nos stands as read.
            var traceFromLots = itemLots.TryGetValue(itemId, out var lotTraces) && lotTraces.Count > 0;
            if (traceFromLots)
            {
                trace = MergeTraces(trace, lotTraces!, forcedFromTypedTraces.GetValueOrDefault(itemId) ?? []);
            }
            rows.Add(new MeatTradeRow(itemId, DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture),
                r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
                qty, unit, kg, r.GetString(9), trace)
            { TraceFromLots = traceFromLots, Detail = detail, SupplierPhone = r.GetString(12), Memo = r.GetString(13),
              LotDetailText = string.Join(" · ", lotDetails.GetValueOrDefault(itemId) ?? []) });
            // The instance cache is overwritten per item on each call. Entries for items from
            // earlier calls stay in place.
            _meatCategory[itemId] = r.GetString(11);
        }
        return rows;
    }

    /// <summary>
    /// Typed entries come first: they are split on commas, trimmed, blanks and repeats dropped, and
    /// any entry listed as edited but absent from the lots is dropped. Lot traces not yet present
    /// are then appended. Example: typed "A, B, A", lots [C, A], edited {B} gives "A, C".
    /// </summary>
    internal static string MergeTraces(string typed, IReadOnlyList<string> lots, IReadOnlySet<string> edited)
    {
        var result = new List<string>();
        foreach (var t in typed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (result.Contains(t)) continue;
            if (edited.Contains(t) && !lots.Contains(t)) continue;
            result.Add(t);
        }
        foreach (var lot in lots)
        {
            if (result.Contains(lot)) continue;
            result.Add(lot);
        }
        return string.Join(", ", result);
    }

    /// <summary>
    /// Returns "" for any item not yet loaded by GetMeatTradeRows.
    /// </summary>
    internal string MeatCategoryOf(long itemId) => _meatCategory.GetValueOrDefault(itemId) ?? "";

    public void SetMeatTraceNo(long itemId, string traceNo)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureHygieneSchema(db);
        SetMeatTraceNoCore(db, tx: null, itemId, traceNo);
    }

    /// <summary>
    /// A value that is blank after trimming deletes the item's row. Anything else upserts the
    /// trimmed value. A null tx runs the command outside any transaction.
    /// </summary>
    static void SetMeatTraceNoCore(SqliteConnection db, SqliteTransaction? tx, long itemId, string traceNo)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = traceNo.Trim().Length == 0 ? "delete from meat_trace_nos where item_id=@id"
            : "insert into meat_trace_nos(item_id, trace_no) values(@id, @t) on conflict(item_id) do update set trace_no=excluded.trace_no";
        AddParam(cmd, "@id", itemId);
        AddParam(cmd, "@t", traceNo.Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Superseded certificates are kept as rows: replaced_at is '' only on the current row for a
    /// year and kind.
    /// </summary>
    void EnsureHygieneCertSchema(SqliteConnection db) => ExecuteSchema(db,
        """
        create table if not exists hygiene_certs (
            id integer primary key, year integer not null, kind text not null,
            done_date text not null default '', org text not null default '', hours text not null default '0',
            doc_id integer not null default 0, note text not null default '', replaced_at text not null default '',
            created_at text not null default (datetime('now','localtime')));
        """);

    /// <summary>
    /// A null year binds 0, which turns off the year filter. Only current rows are returned.
    /// </summary>
    public List<HygieneCert> GetHygieneCerts(int? year = null)
    {
        using var db = Open();
        EnsureHygieneCertSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, year, kind, done_date, org, hours, doc_id, note from hygiene_certs "
            + "where replaced_at='' and (@y = 0 or year=@y) order by year desc, kind, id desc";
        AddParam(cmd, "@y", year ?? 0);
        using var r = cmd.ExecuteReader();
        var list = new List<HygieneCert>();
        while (r.Read())
            list.Add(new(r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetString(4),
                Dec(r.GetValue(5)), r.GetInt64(6), r.GetString(7)));
        return list;
    }

    /// <summary>
    /// Given the ordering by kind then id desc, this picks the highest-id current row of that kind
    /// for the year.
    /// </summary>
    public HygieneCert? GetHygieneCert(int year, string kind) =>
        GetHygieneCerts(year).FirstOrDefault(c => c.Kind == kind);

    public long SaveHygieneCert(int year, string kind, DateTime doneDate, string org, decimal hours,
        string? file, string note)
    {
        AppMode.EnsureWritable();
        // Kind must be one of the two fixed values, the year must fall in 2000–2100, and hours
        // must be greater than 0 and at most 100.
        if (kind is not ("정기" or "신규")) throw new ArgumentException("교육 종류를 확인하세요.");
        if (year is < 2000 or > 2100) throw new ArgumentException("연도를 확인하세요.");
        if (hours <= 0 || hours > 100) throw new ArgumentException("교육 시간을 확인하세요.");
        // Without a new file, the current certificate's document id carries over, or 0 when there
        // is none.
        var currentDocId = GetHygieneCert(year, kind)?.DocId ?? 0;
        var docId = string.IsNullOrWhiteSpace(file) ? currentDocId
            : StoreHygieneCertFile(file!, year, kind, doneDate, note);
        using var db = Open();
        EnsureHygieneCertSchema(db);
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // All current rows for the year and kind are marked replaced and the new row is inserted
        // in one transaction. After commit, the new row is the only current one.
        cmd.CommandText = """
            update hygiene_certs set replaced_at=@now where year=@y and kind=@k and replaced_at='';
            insert into hygiene_certs(year, kind, done_date, org, hours, doc_id, note) values(@y, @k, @d, @o, @h, @doc, @n);
            select last_insert_rowid();
            """;
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@y", year);
        AddParam(cmd, "@k", kind);
        AddParam(cmd, "@d", D(doneDate));
        AddParam(cmd, "@o", org.Trim());
        // Hours are written as invariant-culture text into a text column and parsed back with Dec
        // when read.
        AddParam(cmd, "@h", hours.ToString(CultureInfo.InvariantCulture));
        AddParam(cmd, "@doc", docId);
        AddParam(cmd, "@n", note.Trim());
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Normalize may return a temporary copy, which is then hashed with SHA-256 as hex. A meat
    /// document with the same hash is reused by id. Otherwise a new document is added with a title
    /// built from the year and kind, a year + 2 end-of-year string, and a default note when the
    /// given note is blank.
    /// </summary>
    long StoreHygieneCertFile(string file, int year, string kind, DateTime doneDate, string note)
    {
        var normalized = HygieneEduRules.Normalize(file, out var temporary);
        try
        {
            string hash;
            using (var stream = File.OpenRead(normalized))
                hash = Convert.ToHexString(SHA256.HashData(stream));
            if (GetMeatDocuments().FirstOrDefault(d => d.Hash == hash) is { } duplicate)
                return duplicate.Id;
            return AddMeatDocument(
                normalized,
                "위생교육 수료증",
                $"{year}년 {HygieneEduRules.Title(kind)} 수료증",
                doneDate,
                "",
                $"{year + 2}-12-31",
                note.Trim().Length == 0 ? "위생교육·수료증철에서 보관" : note);
        }
        finally
        {
            // The temporary copy is deleted whether or not storing succeeded, and an IOException
            // during the delete is ignored.
            if (temporary is not null)
            {
                try { File.Delete(temporary); }
                catch (IOException)
                {
                }
            }
        }
    }

    internal (MeatDocument Document, string Path)? HygieneCertFile(HygieneCert cert)
    {
        // Returns null when no document is linked, when the id matches no document, or when
        // verifying its path throws one of the three listed exception types.
        if (cert.DocId <= 0) return null;
        var document = GetMeatDocuments().FirstOrDefault(d => d.Id == cert.DocId);
        if (document is null) return null;
        try { return (document, VerifiedMeatDocumentPath(document)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { return null; }
    }

    void EnsureLabelInfoTable(SqliteConnection db)
    {
        // The flag makes the schema statements run at most once per AppDb instance.
        if (_labelInfoReady) return;
        ExecuteSchema(db, """
            create table if not exists product_label_info (
                id integer primary key autoincrement,
                product_id integer not null,
                field text not null,
                name text not null default '',
                value text not null default '',
                is_default integer not null default 0,
                sort integer not null default 0
            );
            create index if not exists ix_product_label_info_product on product_label_info(product_id);
            """);
        _labelInfoReady = true;
    }

    /// <summary>품목 하나의 필드를 sort 순으로 읽는다.</summary>
    public List<LabelInfoValue> GetLabelInfo(long productId) =>
        GetLabelInfo([productId]).GetValueOrDefault(productId) ?? [];

    public Dictionary<long, List<LabelInfoValue>> GetLabelInfo(IEnumerable<long> productIds)
    {
        // Non-positive and duplicate ids are dropped. An empty list returns an empty dictionary
        // without opening the database.
        var ids = productIds.Where(i => i > 0).Distinct().ToList();
        var result = new Dictionary<long, List<LabelInfoValue>>();
        if (ids.Count == 0) return result;

        using var db = Open();
        EnsureLabelInfoTable(db);
        // Ids are inlined into the IN list as invariant-formatted integers, in chunks of 400, so
        // each statement stays bounded in length.
        foreach (var chunk in ids.Chunk(400))
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select product_id, field, name, value, is_default from product_label_info where product_id in ("
                + string.Join(",", chunk.Select(i => i.ToString(CultureInfo.InvariantCulture))) + ") order by product_id, sort, id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt64(0);
                // Products with no rows are absent from the dictionary, and the single-id overload
                // substitutes an empty list for them.
                if (!result.TryGetValue(id, out var items)) result[id] = items = [];
                items.Add(new LabelInfoValue(reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetInt64(4) != 0));
            }
        }
        return result;
    }

    /// <summary>품목 하나의 라벨표시정보를 전부 덮어쓴다(삭제 후 재삽입). sort는 넘겨받은 순서를 따른다.</summary>
    public void SaveLabelInfo(long productId, IEnumerable<LabelInfoValue> values)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureLabelInfoTable(db);
        using var tx = db.BeginTransaction();
        // The delete and the inserts share one transaction, so the product's rows are replaced all
        // at once. Sort runs from 0 in the order the values are enumerated.
        using (var del = db.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "delete from product_label_info where product_id=@p";
            AddParam(del, "@p", productId);
            del.ExecuteNonQuery();
        }
        var sort = 0;
        foreach (var v in values)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert into product_label_info(product_id, field, name, value, is_default, sort) values(@p, @f, @n, @v, @d, @s)";
            AddParam(cmd, "@p", productId);
            AddParam(cmd, "@f", v.Field);
            AddParam(cmd, "@n", v.Name);
            AddParam(cmd, "@v", v.Value);
            AddParam(cmd, "@d", v.IsDefault ? 1 : 0);
            AddParam(cmd, "@s", sort++);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>DB에 실제로 존재하는 필드명(DISTINCT). @양식 행은 제외한다.</summary>
    public List<string> GetLabelInfoFields()
    {
        using var db = Open();
        EnsureLabelInfoTable(db);
        using var cmd = db.CreateCommand();
        // The "@양식" field name is bound as a parameter and left out of the list.
        cmd.CommandText = "select distinct field from product_label_info where field<>@d order by field";
        AddParam(cmd, "@d", "@양식");
        using var reader = cmd.ExecuteReader();
        var list = new List<string>();
        while (reader.Read()) list.Add(reader.GetString(0));
        return list;
    }
}
