/*
 * Reads a CSV of document-cabinet jobs, previews them against the ledger, then applies them. Each
 * job either moves a document to another folder or links it to a meat lot as evidence. Read turns
 * rows into DocWorkRow records by header name. Prepare checks every row without writing and fills
 * in the preview columns or an Issue message. Apply accepts only reviewed, issue-free rows, reruns
 * Prepare on the bare inputs to detect changes, takes a backup, then performs the moves and the
 * per-lot link saves and re-reads each result. Rehearse runs Apply on a temporary copy of the
 * database and the document files.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace JalvaTec;

/// <summary>CSV 서류 철 이동·로트 증빙 연결</summary>
static class DocWorkBatch
{
    /// <summary>
    /// The action cell must equal one of these two strings exactly after trimming; any other value
    /// becomes a row Issue in Prepare.
    /// </summary>
    public const string Move = "철이동";
    public const string Link = "증빙연결";

    /// <summary>읽기. 열 이름으로 찾고, 필요한 열이 없으면 ArgumentException.</summary>
    internal static List<DocWorkRow> Read(string path)
    {
        var t = TabularReader.Read(path);
        if (t.Count < 2) throw new ArgumentException("서류 작업 CSV의 머리글과 작업 행이 필요합니다.");
        // Headers are trimmed and a leading BOM is removed so the first column still matches; a
        // repeated header name makes ToDictionary throw.
        var headers = t[0].Select((s, i) => (s.Trim().TrimStart('\uFEFF'), i)).ToDictionary(x => x.Item1, x => x.Item2);
        // Only these five columns are mandatory; 대상철, 로트ID, 이력번호 and 쪽 may be absent, and then
        // Cell reads them as empty.
        string? need = new[] { "작업", "서류ID", "SHA256", "검수확정", "검수사유" }.FirstOrDefault(h => !headers.ContainsKey(h));
        if (need != null) throw new ArgumentException("필수 머리글 없음: " + need);
        // A missing column or a short row gives "" instead of an index error.
        string Cell(string h, string[] r) => headers.TryGetValue(h, out int i) && i < r.Length ? r[i].Trim() : "";
        // An empty cell becomes 0, so a blank 서류ID or 로트ID later fails its lookup in Prepare.
        // Non-integer text throws and names the line, e.g. "1.5".
        long Num(string h, string[] r, int line) =>
            Cell(h, r).Length == 0 ? 0
            : long.TryParse(Cell(h, r), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n
            : throw new ArgumentException($"작업 CSV {line}번째 줄 '{h}' 칸은 숫자로 입력하세요: {Cell(h, r)}");
        var rows = new List<DocWorkRow>();
        foreach (var (r, line) in t.Select((r, i) => (r, i + 1)).Skip(1).Where(x => x.Item1.Any(s => s.Trim().Length > 0)))
            rows.Add(new DocWorkRow(Cell("작업", r), Num("서류ID", r, line), Cell("SHA256", r),
                Cell("대상철", r), Num("로트ID", r, line), Cell("이력번호", r), (int)Num("쪽", r, line),
                Cell("검수확정", r) == "1", Cell("검수사유", r), line, "", "", "", "", "", ""));
        return rows;
    }

    /// <summary>검수용 미리보기. 장부는 바꾸지 않는다(임시 파일도 없음).</summary>
    internal static DocWorkPlan Prepare(AppDb db, IEnumerable<DocWorkRow> input)
    {
        var byId = db.GetMeatDocuments().ToDictionary(d => d.Id);
        var folders = db.GetDocFolders();
        var lots = db.GetMeatLots().ToDictionary(l => l.Id);
        var result = new List<DocWorkRow>();
        foreach (DocWorkRow r in input)
        {
            // p starts as the input row, so when a check below throws, the row keeps any fields
            // already filled, such as Title.
            DocWorkRow p = r;
            try
            {
                if (!byId.TryGetValue(r.DocId, out MeatDocument? doc)) throw new ArgumentException("서류ID가 없거나 휴지통에 있습니다.");
                // The comparison ignores case, so upper- and lower-case hex digests both match.
                if (!doc.Hash.Equals(r.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("SHA256이 현재 서류와 다릅니다. 서류함에서 다시 확인하세요.");
                string current = DocCabinet.FolderOf(doc, folders);
                p = p with { Title = doc.Title, CurrentFolder = current };
                // The reason length is enforced only on reviewed rows.
                if (r.Reviewed && r.Reason.Trim().Length < 5) throw new ArgumentException("검수사유를 5자 이상 입력하세요.");
                if (r.Action == Move)
                {
                    // A key match is tried before a name match, so a target equal to one folder's
                    // key and another folder's name resolves to the key.
                    DocFolder fol = folders.FirstOrDefault(f => f.Key == r.Target) ?? folders.FirstOrDefault(f => f.Name == r.Target)
                        ?? throw new ArgumentException($"대상철 '{r.Target}'이 없습니다. 철 이름이나 키를 그대로 입력하세요.");
                    // This blocks moves both into and out of the "meattrade" folder.
                    if (fol.Key == "meattrade" || current == "meattrade")
                        throw new ArgumentException("축산물 거래 서류 철은 이 작업으로 옮기지 않습니다.");
                    // TargetFolder is set even when the document is already there; Apply then
                    // records the row as unchanged.
                    p = p with { TargetFolder = fol.Key, Note = current == fol.Key ? "이미 그 철에 있음" : FolderName(folders, current) + " → " + fol.Name };
                }
                else if (r.Action == Link)
                {
                    if (!lots.TryGetValue(r.LotId, out MeatLot? lot)) throw new ArgumentException("로트ID가 없습니다.");
                    // This is an exact string comparison, so "0012" and "12" differ.
                    if (r.TraceNo.Length == 0 || lot.TraceNo != r.TraceNo)
                        throw new ArgumentException($"이력번호가 로트와 다릅니다(로트 {lot.TraceNo}). 선행 0까지 그대로 입력하세요.");
                    if (!AppDb.LotEvidenceAllowed(doc))
                        throw new ArgumentException("보건증·통장·도장 철 서류는 로트 증빙으로 연결하지 않습니다.");
                    // Page 0 is accepted as "unknown or photo"; any negative page is an Issue.
                    if (r.Page < 0) throw new ArgumentException("쪽은 0(사진·모름) 또는 PDF의 실제 쪽으로 입력하세요.");
                    var links = db.GetMeatLotDocumentLinks(lot.Id);
                    // This check only adds a warning to Note and never sets an Issue.
                    bool tagged = string.Join(" ", new[] { doc.Title, doc.Note }.Concat(db.GetDocumentSources(doc.Id))).Contains(r.TraceNo);
                    p = p with
                    {
                        LinksBefore = Links(links),
                        Note = (links.Any(b => b.DocId == doc.Id) ? "이미 연결됨" : $"로트 {lot.Id} {lot.Name}에 연결") +
                               (tagged ? "" : " · 서류 제목/출처에 이 이력번호가 없음 — 원본 대조 필요")
                    };
                }
                else throw new ArgumentException($"작업 '{r.Action}'은 알 수 없습니다. '{Move}' 또는 '{Link}'로 입력하세요.");
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
            {
                p = p with { Issue = ex.Message };
            }
            result.Add(p);
        }
        // 같은 작업·대상 중복 → 뒤의 행에 표기
        foreach (DocWorkRow d in result.Where(r => r.Issue.Length == 0)
            .GroupBy(r => (r.Action, r.DocId, r.Action == Link ? r.LotId : 0)).Where(g => g.Count() > 1).SelectMany(g => g.Skip(1)).ToList())
            result[result.IndexOf(d)] = d with { Issue = "같은 작업이 위 행에 이미 있습니다." };
        // 같은 서류를 서로 다른 철로 옮기는 충돌
        foreach (DocWorkRow d in result.Where(r => r.Action == Move && r.Issue.Length == 0)
            .GroupBy(r => r.DocId).Where(g => g.Select(r => r.TargetFolder).Distinct().Count() > 1).SelectMany(g => g).ToList())
            result[result.IndexOf(d)] = d with { Issue = "같은 서류를 서로 다른 철로 옮기는 행이 있습니다." };
        // The normalized business number travels with the plan so that Apply can reject a plan
        // built against a different ledger.
        return new DocWorkPlan(MeatReviewCsv.Biz(db.GetSetting("company.business_number", "")), result);
    }

    /// <summary>
    /// An unknown key is shown as the key itself.
    /// </summary>
    private static string FolderName(List<DocFolder> folders, string key) => folders.FirstOrDefault(f => f.Key == key)?.Name ?? key;
    /// <summary>
    /// Sorting by DocId makes the string stable for the equality check in Apply, e.g. "3:0,7:2".
    /// </summary>
    private static string Links(IEnumerable<(long DocId, int Page)> links) =>
        string.Join(",", links.OrderBy(l => l.DocId).Select(l => $"{l.DocId}:{l.Page}"));

    // ── 적용
    internal static DocWorkResult Apply(AppDb db, DocWorkPlan plan, string reviewer, bool makeBackup = true)
    {
        AppMode.EnsureWritable();
        // 보조컴에서는 백업 행·파일도 만들지 않는다
        if (db.LanRoleForTest == LanRole.Sub) throw new InvalidOperationException("서류 철 이동·증빙 연결 묶음은 메인컴에서 진행하세요.");
        // The plan's number must be 10 characters long and equal to what Biz returns for the
        // current setting.
        if (plan.CompanyBiz.Length != 10 || plan.CompanyBiz != MeatReviewCsv.Biz(db.GetSetting("company.business_number", "")))
            throw new InvalidOperationException("작업 목록의 사업장과 현재 장부가 다릅니다.");
        // Unreviewed rows are ignored, even those that carry an Issue.
        var rows = plan.Rows.Where(r => r.Reviewed).ToList();
        if (rows.Count == 0) throw new ArgumentException("검수확정=1로 체크한 행이 없습니다.");
        if (reviewer.Trim().Length == 0) throw new ArgumentException("검수 담당자를 입력하세요.");
        // The error message lists at most 20 blocked rows.
        var blocked = rows.Where(r => r.Issue.Length > 0).ToList();
        if (blocked.Count > 0) throw new ArgumentException(
            $"체크한 행 중 {blocked.Count}행을 저장할 수 없습니다.\n" +
            string.Join("\n", blocked.Take(20).Select(r => $"{r.Line}번째 줄 서류 {r.DocId}: {r.Issue}")));
        // 사람이 보고 수정한 열은 무시한다 — 검수 대상과 저장 대상을 같은 규칙으로
        List<DocWorkRow> fresh = Prepare(db, rows.Select(Strip)).Rows;
        // fresh[i] lines up with rows[i] because Prepare adds exactly one result per input, in
        // order. A new Issue or a changed folder, link list or target stops the whole batch before
        // anything is written.
        for (int i = 0; i < rows.Count; i++)
            if (fresh[i].Issue.Length > 0 || fresh[i].CurrentFolder != rows[i].CurrentFolder
                || fresh[i].LinksBefore != rows[i].LinksBefore || fresh[i].TargetFolder != rows[i].TargetFolder)
                throw new InvalidOperationException($"{rows[i].Line}번째 줄 서류 {rows[i].DocId}: 미리보기 뒤에 서류/철/연결이 바뀌었습니다. 미리보기를 다시 만드세요. {fresh[i].Issue}");
        // The backup is made only after every check passes; its path appears in the
        // move-verification error.
        string backup = makeBackup ? db.CreateReviewBackup("서류철증빙작업") : "";
        var saved = new List<DocWorkSaved>();
        var byId = db.GetMeatDocuments().ToDictionary(d => d.Id);
        foreach (DocWorkRow r in rows.Where(r => r.Action == Move))
        {
            // A row whose document is already in the target folder is recorded as unchanged and
            // writes nothing.
            if (r.CurrentFolder == r.TargetFolder) { saved.Add(new DocWorkSaved(r.Line, r.Action, r.DocId, 0, true, "")); continue; }
            MeatDocument d = byId[r.DocId];
            // Every field except the folder is passed back unchanged, so only the folder should
            // change.
            db.UpdateCabinetDocument(d.Id, r.TargetFolder, d.Title, DateTime.ParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture), d.Expires, d.Person, d.Note);
            // The re-read confirms the new folder and that the hash, title and date are unchanged;
            // a mismatch throws after earlier moves have already been saved.
            MeatDocument after = db.GetMeatDocuments().Single(x => x.Id == d.Id);
            if (DocCabinet.FolderOf(after, null) != r.TargetFolder || after.Hash != d.Hash || after.Title != d.Title || after.Date != d.Date)
                throw new InvalidOperationException($"서류 {d.Id} 이동 후 재조회 값이 다릅니다. 백업: {backup}");
            saved.Add(new DocWorkSaved(r.Line, r.Action, r.DocId, 0, false, ""));
        }
        var lotsById = db.GetMeatLots().ToDictionary(l => l.Id);
        // Grouping by lot saves each lot once with all of its new documents together.
        foreach (var g in rows.Where(r => r.Action == Link).GroupBy(r => r.LotId))
        {
            List<(long DocId, int Page)> before = db.GetMeatLotDocumentLinks(g.Key);
            // Documents already linked are recorded as unchanged, and their page is not updated.
            List<DocWorkRow> newly = g.Where(r => before.All(b => b.DocId != r.DocId)).ToList();
            foreach (DocWorkRow r in g.Except(newly)) saved.Add(new DocWorkSaved(r.Line, r.Action, r.DocId, r.LotId, true, ""));
            if (newly.Count == 0) continue;
            // 앞선 서류를 지우지 않도록 기존 연결을 되읽어 합집합으로 저장한다
            db.SaveMeatLotEvidence(lotsById[g.Key], before,
                before.Concat(newly.Select(r => (r.DocId, r.Page))).ToList(),
                string.Join(" / ", newly.Select(r => r.Reason.Trim()).Distinct()) + " · 담당 " + reviewer.Trim());
            // Unlike a move, a missing link is recorded as a message in the result instead of
            // being thrown.
            List<(long DocId, int Page)> after = db.GetMeatLotDocumentLinks(g.Key);
            foreach (DocWorkRow r in newly)
                saved.Add(after.Any(a => a.DocId == r.DocId) ? new DocWorkSaved(r.Line, r.Action, r.DocId, r.LotId, false, "")
                    : new DocWorkSaved(r.Line, r.Action, r.DocId, r.LotId, false, "재조회에서 연결을 찾지 못함"));
        }
        // Results are sorted by CSV line because moves were processed before links.
        return new DocWorkResult(backup, saved.OrderBy(r => r.Line).ToList(), false);
    }

    /// <summary>행에 쓸 입력만 남긴 사본 — 미리보기 계산 열은 버린다</summary>
    static DocWorkRow Strip(DocWorkRow r) => new(r.Action, r.DocId, r.Hash, r.Target, r.LotId, r.TraceNo, r.Page, r.Reviewed, r.Reason, r.Line, "", "", "", "", "", "");

    /// <summary>임시 사본에서 실제 적용을 예행한다.</summary>
    internal static DocWorkResult Rehearse(AppDb db, DocWorkPlan plan, string reviewer)
    {
        // A GUID folder name keeps separate rehearsals from sharing files.
        string temp = Path.Combine(Path.GetTempPath(), "bjb_docwork_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        string copy = Path.Combine(temp, "preview.db");
        db.BackupTo(copy);
        var c = new AppDb(copy);
        Directory.CreateDirectory(c.MeatDocumentDirectory);
        // Each document file is copied into the copy's own directory, so Apply on the copy never
        // touches the real files.
        foreach (MeatDocument d in db.GetMeatDocuments())
            File.Copy(db.VerifiedMeatDocumentPath(d), Path.Combine(c.MeatDocumentDirectory, d.FileName), true);
        // Apply runs without its own backup; the result reports the copy's path as Backup and is
        // flagged as a preview.
        return Apply(c, plan, reviewer, false) with { Backup = copy, Preview = true };
    }
}
