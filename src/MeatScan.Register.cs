namespace JalvaTec;

// 사진으로 받은 축산물 매입을 저장한 뒤 이력번호 원장에 잇는다.
internal static partial class MeatScan
{
    /// <summary>
    /// 저장한 매입(txId)의 축산물 줄마다 이력번호 로트를 등록한다. 원본 사진·PDF는 축산물 서류함에
    /// '거래명세서 원본'으로 한 번씩 보관하고 로트에 잇는다. 이력번호나 중량을 제대로 못 읽은 줄은
    /// 로트를 만들지 않고 '확인 필요'(축산물 관리 › 오늘 할 일)로 남긴다. 줄마다의 실패는 Errors 에 모은다.
    /// </summary>
    internal static SaveResult RegisterAfterPurchase(AppDb db, long txId, DateTime date, string partnerName,
        IReadOnlyList<SaveLine> lines, IEnumerable<string> paths)
    {
        var errors = new List<string>();
        // 원본 서류 — 같은 파일(해시)은 서류함에 이미 있으면 그것을 쓴다.
        var docs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths.Concat(lines.Select(l => l.Image)).Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                docs[path] = db.FindOrAddMeatDocument(path, InvoiceDocKind,
                    $"{partnerName} 거래명세서 {date:yyyy-MM-dd}".Trim(), date, $"매입 전표 #{txId}");
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                errors.Add(Path.GetFileName(path) + " 보관 실패: " + ex.Message);
            }
        }
        // The first kept paper stands for the slip; lines without an image of their own point at it.
        long docId = paths.Where(p => p is not null && docs.ContainsKey(p)).Select(p => docs[p]).FirstOrDefault();
        if (docId == 0 && docs.Count > 0) docId = docs.Values.First();

        var itemIds = db.TransactionItemIds(txId);
        int lots = 0, checks = 0;
        foreach (var line in lines)
        {
            if (line.LineIndex < 0 || line.LineIndex >= itemIds.Count)
            {
                errors.Add($"{line.Name}: 저장한 매입 줄을 찾지 못했습니다");
                continue;
            }
            long itemId = itemIds[line.LineIndex];
            long lineDoc = line.Image.Length > 0 && docs.TryGetValue(line.Image, out var own) ? own : docId;
            string trace = line.Trace.Trim();
            // A line with neither a number nor a weight is not meat the ledger can follow.
            if (trace.Length == 0 && line.Kg is not > 0) continue;
            try
            {
                if (Trace(trace) == TraceState.Ok && line.Kg is > 0m)
                {
                    long lotId = db.AddMeatLot(itemId, trace, line.Kg.Value, line.Boxes ?? 0m, LotNote(line));
                    if (lineDoc > 0) db.LinkMeatLotDocument(lotId, lineDoc, line.Page);
                    lots++;
                    continue;
                }
                string reason = Trace(trace) switch
                {
                    TraceState.Empty => "이력번호를 못 읽음",
                    TraceState.Bad => "이력번호 형식이 맞지 않음",
                    _ => "중량을 못 읽음",
                };
                db.AddMeatTraceCheck(txId, itemId, line.Name, trace, line.Kg ?? 0m, line.Boxes ?? 0m, reason, lineDoc, line.Page);
                checks++;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // The lot was refused (a changed or returned line); the line is left for review.
                db.AddMeatTraceCheck(txId, itemId, line.Name, trace, line.Kg ?? 0m, line.Boxes ?? 0m, ex.Message, lineDoc, line.Page);
                checks++;
                errors.Add($"{line.Name}: {ex.Message}");
            }
        }
        return new SaveResult(lots, checks, docId, errors);
    }
}
