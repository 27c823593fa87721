/*
 * Replaces the set of evidence documents linked to one meat lot in a single transaction. The
 * reason, the pages and the document kinds are checked first. The current links are then read and
 * compared with the caller's before list, and the save is refused if they differ. After that,
 * links missing from after are deleted, the rest are upserted, and the counts are logged once the
 * transaction commits.
 */
namespace JalvaTec;

sealed partial class AppDb
{
    /// <summary>
    /// 로트의 증빙 서류 연결을 after 목록으로 바꾼다(쪽 0 = 모름). 저장 직전 연결이 before와 다르면(다른 PC·창에서 바뀜)
    /// 바꾸지 않고 알린다. 사유는 5자 이상이어야 하며 작업 기록에 남는다. 원본 서류는 지우지 않는다.
    /// </summary>
    public void SaveMeatLotEvidence(MeatLot lot, IReadOnlyList<(long DocId, int Page)> before,
        IReadOnlyList<(long DocId, int Page)> after, string reason)
    {
        AppMode.EnsureWritable();
        // The reason is trimmed before it is measured, so "  ab  " counts as 2 characters and is
        // rejected.
        if ((reason ?? "").Trim().Length < 5) throw new ArgumentException("연결/해제 사유를 5자 이상 입력하세요.");
        if (after.Any(a => a.Page < 0)) throw new ArgumentException("쪽은 0(사진·모름) 또는 PDF의 실제 쪽으로 입력하세요.");
        // If after names a document more than once, the last page wins: [(7,2),(7,5)] becomes {7:
        // 5}.
        var wanted = after.GroupBy(a => a.DocId).ToDictionary(g => g.Key, g => g.Last().Page);
        var docs = GetMeatDocuments().ToDictionary(d => d.Id);
        foreach (var id in wanted.Keys)
        {
            if (!docs.TryGetValue(id, out var doc)) throw new InvalidOperationException($"서류 {id}를 찾을 수 없습니다. 새로고침 후 다시 하세요.");
            if (!LotEvidenceAllowed(doc)) throw new ArgumentException("보건증·통장·도장 철 서류는 로트 증빙으로 연결하지 않습니다.");
        }

        using var db = Open();
        EnsureMeatScanSchema(db);
        using var tx = db.BeginTransaction();
        var current = new List<(long DocId, int Page)>();
        using (var read = db.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "select doc_id, page from meat_lot_docs where lot_id=@l order by doc_id";
            AddParam(read, "@l", lot.Id);
            using var r = read.ExecuteReader();
            while (r.Read()) current.Add((r.GetInt64(0), r.GetInt32(1)));
        }
        // Both lists are sorted by doc id and then compared by doc id and page together, so
        // another window changing only a page also triggers this refusal.
        if (!current.OrderBy(c => c.DocId).SequenceEqual(before.OrderBy(b => b.DocId)))
            throw new InvalidOperationException("그사이 이 로트의 증빙 연결이 바뀌었습니다. 창을 다시 열어 확인해 주세요.");
        // Only the link rows are deleted; the document rows in meat_docs stay as they are.
        foreach (var (docId, _) in current.Where(c => !wanted.ContainsKey(c.DocId)))
        {
            using var del = db.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "delete from meat_lot_docs where lot_id=@l and doc_id=@d";
            AddParam(del, "@l", lot.Id);
            AddParam(del, "@d", docId);
            del.ExecuteNonQuery();
        }
        foreach (var (docId, page) in wanted)
        {
            using var put = db.CreateCommand();
            put.Transaction = tx;
            // An existing link only has its page overwritten, so a page change counts as neither
            // added nor removed in the log.
            put.CommandText = "insert into meat_lot_docs(lot_id,doc_id,page) values(@l,@d,@p) on conflict(lot_id,doc_id) do update set page=excluded.page";
            AddParam(put, "@l", lot.Id);
            AddParam(put, "@d", docId);
            AddParam(put, "@p", page);
            put.ExecuteNonQuery();
        }
        tx.Commit();
        // Both counts come from the snapshot taken before the change: current {1,2} with wanted
        // {2,3} gives 1 added and 1 removed.
        int added = wanted.Keys.Count(k => current.All(c => c.DocId != k));
        int removed = current.Count(c => !wanted.ContainsKey(c.DocId));
        LogActivity("축산물", "증빙 연결", $"로트 {lot.Id} {lot.TraceNo} — 연결 {added}건 · 해제 {removed}건 · {reason.Trim()}");
    }
}
