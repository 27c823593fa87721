namespace JalvaTec;

/// <summary>
/// 일괄 복사 등록 — 고른 전표들을 날짜만 바꿔 각각 새 전표로 저장한다. 품목·수량·단가·금액·메모는
/// 원본 그대로(이전 단가), 수금·세금계산서는 옮기지 않는다(<see cref="SlipCopy.Build"/>).
/// </summary>
internal static class SlipBatchCopy
{
    /// <summary>복사할 원본 한 건 — 합계와, 새 날짜에 같은 거래처·같은 금액 전표가 이미 있는지.</summary>
    internal sealed record Row(TransactionDraft Source, decimal Total, bool Duplicate);

    /// <summary>원본 전표들을 읽어 새 날짜 기준으로 두 번 등록될 것 같은 건을 표시한다(지운 전표는 뺀다).</summary>
    internal static List<Row> Plan(AppDb db, IEnumerable<long> ids, DateTime date)
    {
        var rows = new List<Row>();
        foreach (var id in ids.Distinct())
        {
            if (db.GetTransaction(id) is not { } source) continue;
            var total = source.Lines.Sum(l => l.Amount);
            rows.Add(new Row(source, total, db.HasSimilarTransaction(source.PartnerId, date.Date, total, source.Kind)));
        }
        return rows;
    }

    /// <summary>날짜만 바꾼 새 전표로 저장한다 — (새 전표 번호, 못 넣은 건의 사유).</summary>
    internal static (List<long> Ids, List<string> Skipped) Save(AppDb db, IEnumerable<TransactionDraft> sources, DateTime date)
    {
        var ids = new List<long>();
        var skipped = new List<string>();
        foreach (var source in sources)
        {
            try
            {
                var draft = SlipCopy.Build(db, source, date.Date, SlipCopy.PriceBasis.Then, keepQty: true, keepMemo: true);
                var id = db.SaveTransaction(draft);
                ids.Add(id);
                db.LogActivity(source.Kind == TransactionKind.Sale ? "매출" : "매입", "일괄 복사 등록",
                    $"{source.PartnerName} {source.Date:yyyy-MM-dd} 전표(#{source.Id})를 {date:yyyy-MM-dd} 새 전표로 복사", "transaction", id);
            }
            catch (Exception ex) when (ex is InvalidOperationException or LedgerClosedException or ArgumentException)
            {
                // A closed period or a read-only ledger refuses the save; the rest still go in.
                skipped.Add($"{source.PartnerName} {source.Date:yyyy-MM-dd}: {ex.Message}");
            }
        }
        return (ids, skipped);
    }
}
