/*
 * Builds and records two meat reporting flows: domestic traceability reports kept line by line in
 * mtrace_reports, and imported-meat sale reports kept as batches of generated files. Both flows
 * start from ReadReportLots, which joins each lot to its purchase transaction's partner, and from
 * ReadLiveSales, which drops cancelled sale moves. A sale's partner is found by matching its note
 * text against partner names. GetMtraceLines and GetMeatSaleLines filter these by day and merge in
 * the stored state, and the Due methods narrow them to the last three months.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// 축산물 이력신고 — 국내산(mtrace_reports)과 수입축산물(신고 파일 묶음 meat_report_batches) 신고 상태.
// 매입 줄은 로트, 판매 줄은 로트의 '판매' 기록(메모 = 거래처 이름, 취소된 기록은 빼고)에서 온다.
internal sealed partial class AppDb
{
    /// <summary>유통이력 신고에서 아직 조치가 남은 상태 — 기간이 지나도 신고함에 보인다.</summary>
    internal static readonly string[] PassOpenStatuses = ["대기", "보류", "합산대기", "제출준비", "제출중", "오류"];

    /// <summary>
    /// An item's key is (batch, kind, ref), so a line appears at most once per batch but can appear
    /// in several batches; each sale move has at most one exclusion row.
    /// </summary>
    private static void EnsureMeatReportSchema(SqliteConnection db) => ExecuteSchema(db, """
        create table if not exists meat_report_batches (
            id integer primary key, trade text not null, file_path text not null, sha256 text not null,
            rows integer not null, status text not null default '파일 만듦',
            created_at text not null default (datetime('now','localtime')),
            done_at text not null default '', done_by text not null default '',
            site_counts text not null default '', note text not null default '');
        create table if not exists meat_report_items (
            batch_id integer not null references meat_report_batches(id), kind text not null, ref_id integer not null,
            primary key(batch_id, kind, ref_id));
        create table if not exists meat_sale_exclusions (
            move_id integer primary key, reason text not null,
            created_at text not null default (datetime('now','localtime')));
        """);

    /// <summary>로트 한 개와 그 매입처 — 신고 줄을 만드는 재료.</summary>
    private sealed record ReportLot(long Id, string Trace, string Name, string Origin, DateTime Date, decimal Kg, decimal Boxes,
        string Note, long PartnerId, string Partner, string BizNo, string Rep, string Phone, string Address);

    /// <summary>
    /// The left joins keep lots that lack a purchase transaction or partner; those lots get partner
    /// id 0 and empty strings.
    /// </summary>
    private static List<ReportLot> ReadReportLots(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select l.id, l.trace_no, l.name, l.origin, l.in_date, l.in_kg, l.boxes, l.note,
                   coalesce(p.id, 0), coalesce(p.name, ''), coalesce(p.business_number, ''), coalesce(p.representative, ''),
                   coalesce(p.phone, ''), coalesce(p.address, '')
            from meat_lots l left join transactions t on t.id = l.purchase_tx_id left join partners p on p.id = t.partner_id
            order by l.in_date, l.id
            """;
        var list = new List<ReportLot>();
        using var r = cmd.ExecuteReader();
        // in_date is parsed through FoodPD, while kg and boxes are read as raw values and
        // converted with Dec.
        while (r.Read())
            list.Add(new ReportLot(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), FoodPD(r.GetString(4)),
                Dec(r.GetValue(5)), Dec(r.GetValue(6)), r.GetString(7), r.GetInt64(8), r.GetString(9), r.GetString(10),
                r.GetString(11), r.GetString(12), r.GetString(13)));
        return list;
    }

    /// <summary>취소되지 않은 '판매' 기록들(id, 로트, kg, 날짜, 메모).</summary>
    private static List<MeatMovement> ReadLiveSales(SqliteConnection db)
    {
        // A move counts as cancelled when its id appears as original_id in the cancellations
        // table.
        var cancelled = new HashSet<long>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "select original_id from meat_move_cancellations";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cancelled.Add(r.GetInt64(0));
        }
        return ReadMeatMoves(db).Where(m => m.Kind == "판매" && !cancelled.Contains(m.Id)).ToList();
    }

    /// <summary>판매 메모의 거래처 이름과 같은 이름의 거래처(사업자번호가 있는 것을 먼저).</summary>
    private static Func<string, (long Id, string Biz, string Rep, string Phone, string Address)?> PartnerByName(SqliteConnection db)
    {
        var map = new Dictionary<string, (long, string, string, string, string)>(StringComparer.Ordinal);
        using var cmd = db.CreateCommand();
        // The sort expression business_number = '' is 0 for rows that have a number, so those rows
        // come first. TryAdd then keeps the first row per trimmed name: with id 3 "A" lacking a
        // number and id 5 "A" having one, the name "A" maps to 5.
        cmd.CommandText = "select id, name, business_number, representative, phone, address from partners order by business_number = '', id";
        using (var r = cmd.ExecuteReader())
            while (r.Read())
                map.TryAdd(r.GetString(1).Trim(), (r.GetInt64(0), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5)));
        // Lookup is an exact, case-sensitive match on the trimmed note; a null note is treated as
        // "".
        return name => map.TryGetValue((name ?? "").Trim(), out var p) ? p : null;
    }

    // ───────────────────────────── 국내산 이력신고

    /// <summary>기간 안의 국내산 매입(로트)·판매 줄과 그 신고 상태.</summary>
    public List<MtraceLine> GetMtraceLines(DateTime from, DateTime to)
    {
        using var db = Open();
        EnsureMeatManagementSchema(db);
        EnsureMeatDetailSchema(db);
        // All three schemas are ensured, so the reads below also work on a database where these
        // tables were never created.
        EnsureMtraceSchema(db);
        var lots = ReadReportLots(db).ToDictionary(l => l.Id);
        var details = ReadMeatDetails(db, true);
        var licenses = GetPartnerLicenses(db);
        var states = new Dictionary<(string, long), (string Species, string State, string DoneAt, string Note)>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "select kind, ref_id, species, state, done_at, note from mtrace_reports";
            using var r = cmd.ExecuteReader();
            while (r.Read()) states[(r.GetString(0), r.GetInt64(1))] = (r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5));
        }
        var partner = PartnerByName(db);
        var lines = new List<MtraceLine>();

        // Species is chosen in this order: the species saved on the report row, then the lot
        // detail's species if it is in SpeciesList, then a guess. SpeciesGuessed is true only in
        // the third case, and only when the guess is not empty.
        MtraceLine Line(string kind, long refId, ReportLot lot, DateTime date, decimal kg)
        {
            var saved = states.TryGetValue((kind, refId), out var s) ? s : (Species: "", State: Mtrace.Todo, DoneAt: "", Note: "");
            var partCode = Mtrace.PartCodeFromNote(lot.Note);
            var detailSpecies = details.TryGetValue(lot.Id, out var d) ? d.Species : "";
            var species = saved.Species.Length > 0 ? saved.Species
                : Mtrace.SpeciesList.Contains(detailSpecies) ? detailSpecies : Mtrace.GuessSpecies(lot.Trace, lot.Name, partCode);
            return new MtraceLine
            {
                RefId = refId, LotId = lot.Id, Date = date, Kind = kind, ItemName = lot.Name, TraceNo = lot.Trace,
                PartCode = partCode, Kg = kg, Species = species,
                SpeciesGuessed = saved.Species.Length == 0 && !Mtrace.SpeciesList.Contains(detailSpecies) && species.Length > 0,
                State = saved.State, DoneAt = saved.DoneAt, Note = saved.Note
            };
        }

        // Purchase lines are domestic lots whose in-date falls between from and to, counted by
        // whole days with both ends included; the ref id is the lot id.
        foreach (var lot in lots.Values.Where(l => MeatExport.IsDomestic(l.Origin) && l.Date >= from.Date && l.Date <= to.Date))
        {
            var line = Line(Mtrace.Purchase, lot.Id, lot, lot.Date, lot.Kg);
            line.PartnerId = lot.PartnerId; line.PartnerName = lot.Partner; line.BizNo = lot.BizNo; line.PartnerRep = lot.Rep;
            line.PartnerPhone = lot.Phone; line.PartnerAddress = lot.Address;
            line.License = licenses.GetValueOrDefault(lot.PartnerId, "");
            lines.Add(line);
        }
        foreach (var move in ReadLiveSales(db))
        {
            // Sales from unknown or non-domestic lots are skipped. A sale's ref id is its move id,
            // which stays apart from purchase lot ids because the kind differs.
            if (!lots.TryGetValue(move.LotId, out var lot) || !MeatExport.IsDomestic(lot.Origin)) continue;
            var date = FoodPD(move.Date);
            if (date < from.Date || date > to.Date) continue;
            var line = Line(Mtrace.Sale, move.Id, lot, date, move.Kg);
            // The note is kept as the partner name even when no partner matches, in which case the
            // id and business fields stay unset.
            line.PartnerName = move.Note.Trim();
            if (partner(move.Note) is { } p)
            {
                line.PartnerId = p.Id; line.BizNo = p.Biz; line.PartnerRep = p.Rep; line.PartnerPhone = p.Phone; line.PartnerAddress = p.Address;
                line.License = licenses.GetValueOrDefault(p.Id, "");
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>줄들의 신고 상태를 바꾼다. '미신고'로 되돌리면 신고일시는 비운다.</summary>
    public void SetMtraceState(IEnumerable<(string Kind, long RefId)> lines, string state, string by, string note)
    {
        AppMode.EnsureWritable();
        // Any state other than these three is rejected before the database is opened.
        if (state is not (Mtrace.Todo or Mtrace.Done or Mtrace.Skip)) throw new ArgumentException("신고 상태를 확인하세요.");
        using var db = Open();
        EnsureMtraceSchema(db);
        using var tx = db.BeginTransaction();
        foreach (var (kind, refId) in lines)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // species is never written here, so a new row keeps the default '' and an existing row
            // keeps its species.
            cmd.CommandText = """
                insert into mtrace_reports(kind, ref_id, state, done_at, done_by, note) values(@k, @id, @s, @at, @by, @n)
                on conflict(kind, ref_id) do update set state=@s, done_at=@at, done_by=@by, note=@n, updated_at=datetime('now','localtime')
                """;
            AddParam(cmd, "@k", kind);
            AddParam(cmd, "@id", refId);
            AddParam(cmd, "@s", state);
            AddParam(cmd, "@at", state == Mtrace.Todo ? "" : DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            AddParam(cmd, "@by", (by ?? "").Trim());
            AddParam(cmd, "@n", (note ?? "").Trim());
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>아직 신고하지 않은 국내산 줄(최근 석 달), 기한이 빠른 순.</summary>
    public List<MtraceLine> GetMtraceDue(DateTime today) =>
        GetMtraceLines(today.AddMonths(-3), today).Where(l => l.Open).OrderBy(l => l.Deadline).ToList();

    // ───────────────────────────── 수입축산물 신고

    /// <summary>기간 안의 판매 기록 — 거래처 이름이 사업자번호 있는 거래처와 같으면 신고 대상.</summary>
    public List<MeatSaleLine> GetMeatSaleLines(DateTime from, DateTime to)
    {
        // Unlike the domestic list, no origin filter is applied here; every live sale of a known
        // lot in range is returned.
        using var db = Open();
        EnsureMeatManagementSchema(db);
        EnsureMeatReportSchema(db);
        var lots = ReadReportLots(db).ToDictionary(l => l.Id);
        var partner = PartnerByName(db);
        var excluded = new Dictionary<long, string>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "select move_id, reason from meat_sale_exclusions";
            using var r = cmd.ExecuteReader();
            while (r.Read()) excluded[r.GetInt64(0)] = r.GetString(1);
        }
        var batchState = new Dictionary<long, string>();
        using (var cmd = db.CreateCommand())
        {
            // 같은 판매가 여러 파일에 들었으면 나중 파일의 상태를 따른다.
            cmd.CommandText = "select i.ref_id, b.status from meat_report_items i join meat_report_batches b on b.id = i.batch_id where i.kind='move' order by b.id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) batchState[r.GetInt64(0)] = r.GetString(1);
        }
        var list = new List<MeatSaleLine>();
        foreach (var move in ReadLiveSales(db))
        {
            if (!lots.TryGetValue(move.LotId, out var lot)) continue;
            var date = FoodPD(move.Date);
            if (date < from.Date || date > to.Date) continue;
            var part = MeatExport.DetectPart(lot.Name);
            var p = partner(move.Note);
            // An exclusion takes precedence over any batch status, and "미신고" is the default. Boxes
            // example: a 10-box, 200 kg lot with 30 kg sold gives 10 × 30 / 200 = 1.5, which
            // rounds to 2; a lot of 0 kg gives 0. A line starts selected only when its matched
            // partner has a business number.
            list.Add(new MeatSaleLine
            {
                MoveId = move.Id, Date = date, Kg = move.Kg, LotId = lot.Id, LotKg = lot.Kg, LotBoxes = lot.Boxes,
                // 박스는 로트의 박스를 판 kg 비율로 나눈 값(사용자가 표에서 고친다).
                Boxes = lot.Kg > 0 ? Math.Round(lot.Boxes * move.Kg / lot.Kg, 0, MidpointRounding.AwayFromZero) : 0m,
                State = excluded.ContainsKey(move.Id) ? "신고 제외" : batchState.GetValueOrDefault(move.Id, "미신고"),
                Note = excluded.GetValueOrDefault(move.Id, ""), TraceNo = lot.Trace, ItemName = lot.Name,
                PartnerName = move.Note.Trim(), BizNo = p?.Biz ?? "", Rep = p?.Rep ?? "",
                PartCode = part?.Code ?? "", PartName = part?.PartName ?? "", Origin = lot.Origin,
                Selected = p is { Biz.Length: > 0 }
            });
        }
        // Sorting by move id after date keeps same-day sales in a stable order.
        return list.OrderBy(l => l.Date).ThenBy(l => l.MoveId).ToList();
    }

    /// <summary>아직 신고를 끝내지 않은 업체 판매(수입육, 최근 석 달), 기한이 빠른 순.</summary>
    public List<MeatSaleLine> GetMeatSalesDue(DateTime today) =>
        GetMeatSaleLines(today.AddMonths(-3), today)
            .Where(l => !l.Domestic && l.Business && l.State is "미신고" or "파일 만듦")
            .OrderBy(l => l.Deadline).ToList();

    public void ExcludeMeatSale(long moveId, string reason)
    {
        AppMode.EnsureWritable();
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("신고하지 않는 이유를 적으세요.");
        using var db = Open();
        EnsureMeatReportSchema(db);
        using var cmd = db.CreateCommand();
        // Excluding a move again replaces its reason instead of adding a second row.
        cmd.CommandText = "insert into meat_sale_exclusions(move_id, reason) values(@id, @r) on conflict(move_id) do update set reason=@r";
        AddParam(cmd, "@id", moveId);
        AddParam(cmd, "@r", reason.Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>로트의 매입처(상호, 사업자번호, 대표자). 없으면 빈 값.</summary>
    public (string Supplier, string BizNo, string Rep) GetMeatLotSupplier(long lotId)
    {
        using var db = Open();
        EnsureMeatManagementSchema(db);
        // Every lot is read and the matching one is picked in memory; an unknown lot, or a lot
        // without a partner, yields empty strings.
        var lot = ReadReportLots(db).FirstOrDefault(l => l.Id == lotId);
        return lot == null ? ("", "", "") : (lot.Partner, lot.BizNo, lot.Rep);
    }

    /// <summary>만든 신고 파일을 묶음으로 남긴다 — 파일 지문(SHA-256)과 든 줄(판매 move·매입 lot).</summary>
    public long AddMeatReportBatch(string trade, string path, int rows, IEnumerable<(string Kind, long RefId)> items)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureMeatReportSchema(db);
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The fingerprint is taken from the file as it is at this moment, and the status takes its
        // table default.
        cmd.CommandText = "insert into meat_report_batches(trade, file_path, sha256, rows) values(@t, @p, @h, @n); select last_insert_rowid()";
        AddParam(cmd, "@t", trade);
        AddParam(cmd, "@p", path);
        AddParam(cmd, "@h", MeatwatchFile.Sha256(path));
        AddParam(cmd, "@n", rows);
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        foreach (var (kind, refId) in items)
        {
            using var item = db.CreateCommand();
            item.Transaction = tx;
            // A repeated (kind, refId) within the same batch is silently ignored.
            item.CommandText = "insert or ignore into meat_report_items(batch_id, kind, ref_id) values(@b, @k, @r)";
            AddParam(item, "@b", id);
            AddParam(item, "@k", kind);
            AddParam(item, "@r", refId);
            item.ExecuteNonQuery();
        }
        // If hashing or any insert throws, the commit is never reached and disposing the
        // transaction rolls back both the batch and its items.
        tx.Commit();
        return id;
    }

    public List<MeatReportBatch> GetMeatReportBatches()
    {
        using var db = Open();
        EnsureMeatReportSchema(db);
        using var cmd = db.CreateCommand();
        // Batches are listed newest first by id.
        cmd.CommandText = "select id, trade, file_path, sha256, rows, status, created_at, done_at, done_by, site_counts, note from meat_report_batches order by id desc";
        var list = new List<MeatReportBatch>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MeatReportBatch(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4), r.GetString(5),
                r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10)));
        return list;
    }

    /// <summary>사람이 사이트 목록에서 확인한 묶음을 '신고 완료'로. 확인한 사람은 꼭 적는다.</summary>
    public void MarkMeatReportDone(long batchId, string who, string siteCounts, string note)
    {
        AppMode.EnsureWritable();
        if (string.IsNullOrWhiteSpace(who)) throw new ArgumentException("확인한 사람을 적으세요.");
        using var db = Open();
        EnsureMeatReportSchema(db);
        using var cmd = db.CreateCommand();
        // Only a batch still in the '파일 만듦' state is updated, so a second call or an unknown id
        // changes 0 rows and throws.
        cmd.CommandText = "update meat_report_batches set status='신고 완료', done_at=@at, done_by=@w, site_counts=@c, note=@n where id=@id and status='파일 만듦'";
        AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@w", who.Trim());
        AddParam(cmd, "@c", (siteCounts ?? "").Trim());
        AddParam(cmd, "@n", (note ?? "").Trim());
        AddParam(cmd, "@id", batchId);
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("이미 완료 표시했거나 없는 신고 파일입니다. 새로고침하세요.");
    }

    // ───────────────────────────── 축산물 정보

    /// <summary>로트(lot=true) 또는 매입 줄의 축산물 정보를 정리해 저장한다. 읽은 뒤 다른 곳에서 고쳤으면 예외.</summary>
    public void SaveMeatDetail(long id, MeatDetail detail, bool lot)
    {
        AppMode.EnsureWritable();
        // The detail goes through MeatDetail.Clean before the save, and the revision-checked
        // upsert runs without a transaction.
        var clean = MeatDetail.Clean(detail, lot);
        using var db = Open();
        EnsureMeatDetailSchema(db);
        SaveMeatDetailCore(db, null, id, clean, lot);
    }
}
