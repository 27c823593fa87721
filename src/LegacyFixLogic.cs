using System.Text;

namespace JalvaTec;

/// <summary>거래처 하나의 코너 후보(값 목록과 전표·일·줄 수)</summary>
internal sealed class LegacyCornerCandidate
{
    public long PartnerId { get; init; } = 0;
    public string PartnerName { get; init; } = "";
    /// <summary>값과 전표 수</summary>
    public List<(string Value, int Slips)> Values { get; init; } = [];
    public int Slips { get; init; } = 0;
    public int Transactions { get; init; } = 0;
    public int Days { get; init; } = 0;
    public int MultiSlipDays { get; init; } = 0;
    public int Rows { get; init; } = 0;
    public int GradeRows { get; init; } = 0;
    public bool HasCorners { get; init; }
    public bool Suggested { get; init; }

    /// <summary>값 목록 중 코너 이름처럼 보이는 값의 개수</summary>
    public int CornerLikeValues => Values.Count(v => LegacyFixEngine.LooksLikeCorner(v.Value));
    /// <summary>줄 중 등급 칸에 값이 들어 있는 비율(%)</summary>
    public int GradePercent => Rows == 0 ? 0 : (int)Math.Round(GradeRows * 100.0 / Rows);
    /// <summary>값 목록을 보여 줄 문자열(최대 max개, 나머지는 ‘외 N개’로 줄임)</summary>
    public string ValuesText(int max = 8)
    {
        var shown = Values.Take(max).Select(v => $"{v.Value} {v.Slips:N0}").ToList();
        if (Values.Count > max) shown.Add($"외 {Values.Count - max}개");
        return string.Join(" · ", shown);
    }
}

/// <summary>보정 분석 결과</summary>
internal sealed class LegacyFixAnalysis
{
    public int SourceSlipCount { get; init; } = 0;
    /// <summary>원본 파일에 없는 전표 수</summary>
    public int SlipsMissingInSource { get; init; } = 0;
    /// <summary>원본과 맞지 않아 그대로 두는 줄 수</summary>
    public int LinesUnmatched { get; init; } = 0;
    /// <summary>판매틀에서 가져온 전표 수</summary>
    public int ImportedTransactionCount => Slips.Select(s => s.TransactionId).Distinct().Count();
    public string SourceTag { get; init; } = "";
    public List<LegacyFixSlip> Slips { get; init; } = [];
    public List<LegacyFixLine> Lines { get; init; } = [];
    /// <summary>전표ID → 원본 행</summary>
    public Dictionary<long, LegacyTxRow> Matched { get; init; } = [];
    /// <summary>원본과 맞지 않는 줄 예</summary>
    public List<string> UnmatchedExamples { get; init; } = [];
    public List<LegacyCornerCandidate> Candidates { get; init; } = [];
    /// <summary>현재 장부의 거래처 정보</summary>
    public Dictionary<long, Partner> Partners { get; init; } = [];
    public Dictionary<long, string> TaxLinkSets { get; init; } = [];
    /// <summary>거래처ID → 등급 값 목록</summary>
    public Dictionary<long, List<(string Value, int Slips)>> GradeValuesByPartner { get; init; } = [];
}

/// <summary>미리보기와 적용에 쓰는 보정 계획</summary>
internal sealed class LegacyFixPlan
{
    /// <summary>출하자를 채울 줄 수</summary>
    public int ShipperFills { get; set; } = 0;
    /// <summary>등급을 채울 줄 수</summary>
    public int GradeFills { get; set; } = 0;

    /// <summary>코너를 채울 줄 수</summary>
    public int CornerFills { get; set; } = 0;

    /// <summary>등급 칸에 있던 코너 이름을 코너 칸으로 옮길 줄 수</summary>
    public int GradeMovedToCorner { get; set; } = 0;

    /// <summary>전표 하나로 합칠 때 지우는 전표 수</summary>
    public int TransactionsRemoved => Merges.Sum(m => m.MergeIds.Count);

    /// <summary>합치기 조건이 맞지 않아 건너뛴 ‘거래처-날짜’ 수</summary>
    public int SkippedMergeDays { get; set; } = 0;

    /// <summary>
    /// Only the lists decide this; the fill counters are not checked.
    /// </summary>
    public bool HasWork => Changes.Count > 0 || Merges.Count > 0 || PartnerCorners.Count > 0;

    /// <summary>미리보기 화면에 보여 줄 글자</summary>
    public string Describe(LegacyFixAnalysis a)
    {
        var b = new StringBuilder();
        b.AppendLine($"판매틀에서 가져온 전표 {a.ImportedTransactionCount:N0}장 · 줄 {a.Lines.Count:N0}개를 원본과 맞춰 봤습니다.");
        b.AppendLine($"  원본과 맞는 줄 {a.Matched.Count:N0}개" + (a.LinesUnmatched > 0 ? $" · 맞지 않아 그대로 둘 줄 {a.LinesUnmatched:N0}개(바로장부에서 수정한 줄 등)" : "")
            );
        if (a.SlipsMissingInSource > 0) b.AppendLine($"  ⚠ 원본 파일에 없는 전표 {a.SlipsMissingInSource:N0}장 — 이 장부를 만든 판매틀 파일이 맞는지 확인하세요.");
        b.AppendLine();
        // Returning here means the unmatched examples are not listed when there is nothing to
        // change.
        if (!HasWork) { b.AppendLine("바꿀 것이 없습니다(이미 보정되어 있습니다)."); return b.ToString(); }
        b.AppendLine("적용하면 이렇게 바뀝니다 (금액·수량·잔액은 그대로):");
        b.AppendLine($"  · 출하자 채움: {ShipperFills:N0}줄");
        b.AppendLine($"  · 등급 채움: {GradeFills:N0}줄");
        b.AppendLine($"  · 코너 채움: {CornerFills:N0}줄" + (GradeMovedToCorner > 0 ? $" (등급 칸에 있던 코너 이름 {GradeMovedToCorner:N0}줄은 코너 칸으로 옮김)" : ""));
        if (Merges.Count > 0)
            b.AppendLine($"  · 같은 날 코너 전표 합치기: {Merges.Count:N0}일 — 전표 {Merges.Count + TransactionsRemoved:N0}장 → {Merges.Count:N0}장");
        // The tuple order (name, days, before, after, lines) must match the order used when
        // CornerStats is filled.
        foreach (var (name, days, before, after, lines) in CornerStats)
            b.AppendLine($"      {name}: 전표 {before:N0}장 → {after:N0}장 ({days:N0}일), 코너 {lines:N0}줄");
        if (PartnerCorners.Count > 0) b.AppendLine($"  · 거래처 코너 목록 저장: {PartnerCorners.Count:N0}곳");
        if (SkippedMergeDays > 0)
        {
            b.AppendLine($"  ⚠ 세금계산서 연결이 서로 달라 합치지 않는 날 {SkippedMergeDays:N0}일");
            // Examples are shown only under the skipped-day warning, so they are hidden when
            // SkippedMergeDays is zero.
            foreach (var s in SkippedMergeExamples) b.AppendLine("      " + s);
        }
        if (a.UnmatchedExamples.Count > 0)
        {
            b.AppendLine();
            b.AppendLine("원본과 맞지 않아 그대로 두는 줄 (예):");
            foreach (var u in a.UnmatchedExamples) b.AppendLine("      " + u);
        }
        return b.ToString();
    }

    public List<LegacyFixLineChange> Changes { get; } = [];
    public List<LegacyFixMerge> Merges { get; } = [];
    public Dictionary<long, string> PartnerCorners { get; } = [];

    public List<string> SkippedMergeExamples { get; } = [];

    /// <summary>합치기 결과 — 이름·일 수·합치기 전 전표 수·합친 뒤 전표 수·코너 줄 수</summary>
    public List<(string, int, int, int, int)> CornerStats { get; } = [];
}
