/*
 * Fills a report grid with one row per sales partner, ranked by sales since the period start,
 * followed by a total row. It also writes the period's sale and purchase counts, totals and
 * per-slip averages into the status line. Reload takes the period from the base page, and the
 * partner names, per-partner stats and ledger totals from AppDb.
 */
namespace JalvaTec;

/// <summary>
/// 통계 — 매출처마다 기간 시작일부터의 매출·비중, 첫 거래일과 마지막 거래일(얼마나 오래 안 왔는지)을 보여 주고,
/// 아래 줄에 기간의 매출·매입 건수·합계·건당 평균을 적는다.
/// </summary>
internal sealed class StatisticsPage : ReportPageBase
{
    /// <summary>마지막 매출 뒤 이만큼 지나면 뜸해진 거래처로 칠한다.</summary>
    internal const int QuietDays = 30;

    public StatisticsPage(AppDb db)
        : base(db, "📈 통계", "매출처별 매출과 비중, 첫 거래·마지막 거래를 봅니다. 오래 안 온 거래처는 붉게 보입니다.", "Statistics", "통계")
    {
        AddCol("Rank", "순위", 55);
        AddCol("Name", "매출처", 200, false);
        AddCol("Sales", "기간 매출", 130);
        AddCol("Share", "비중", 70);
        AddCol("First", "첫 거래", 110, false);
        AddCol("Last", "마지막 거래", 110, false);
        AddCol("Quiet", "안 온 지", 80);
        Grid.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
    }

    protected override void Reload()
    {
        // With no columns yet there is nothing to fill, so the call returns.
        if (Grid.Columns.Count == 0) return;
        var names = Db.AggPartnerNames();
        var today = DateTime.Today;
        // A partner is kept when it has sales since the period start, or when its last sale falls
        // within one year before the start. A partner with no period sales whose last sale was
        // eleven months before the start still appears; one at thirteen months drops out.
        var stats = Db.GetPartnerSaleStats(Period.From)
            .Where(x => x.Value.RecentSales != 0 || (x.Value.LastSale ?? DateTime.MinValue) >= Period.From.AddYears(-1))
            .OrderByDescending(x => x.Value.RecentSales).ToList();
        var total = stats.Sum(x => x.Value.RecentSales);
        Grid.Rows.Clear();
        int rank = 0;
        foreach (var (id, s) in stats)
        {
            // Counts whole calendar days from today. No last sale gives 0, which shows the same
            // text as a sale made today.
            int quiet = s.LastSale is { } last ? (today - last.Date).Days : 0;
            int index = Grid.Rows.Add((++rank).ToString(), names.GetValueOrDefault(id, $"#{id}"), Money(s.RecentSales),
                total > 0 ? (s.RecentSales / total).ToString("0.0%") : "",
                s.FirstSale?.ToString("yyyy-MM-dd") ?? "", s.LastSale?.ToString("yyyy-MM-dd") ?? "", quiet > 0 ? $"{quiet}일" : "오늘");
            // Turns red only after more than QuietDays, so a partner at exactly 30 days stays
            // plain.
            if (quiet > QuietDays) Grid.Rows[index].Cells["Quiet"].Style.ForeColor = UiTheme.DangerDark;
        }
        if (stats.Count > 0) StyleTotalRow(Grid.Rows.Add("", "합계", Money(total), "100.0%", "", "", ""));
        // 기간의 전표 합계: 매출·매입 각각 건수·금액·건당 평균.
        var slips = Db.AggLedgerTotals(Period.From, Period.To);
        string Part(TransactionKind kind, string word)
        {
            var list = slips.Where(x => x.Kind == kind.ToString()).ToList();
            var sum = list.Sum(x => x.Total);
            // The average is rounded to whole won with Math.Round's default to-even rule. No slips
            // give 0 rather than a division by zero.
            return $"{word} {list.Count:#,0}건 {Money(sum)}원(건당 {Money(list.Count > 0 ? Math.Round(sum / list.Count) : 0)}원)";
        }
        Status.Text = $"  {Part(TransactionKind.Sale, "매출")} · {Part(TransactionKind.Purchase, "매입")} · 뜸한 매출처({QuietDays}일 넘게) {stats.Count(x => x.Value.LastSale is { } l && (today - l.Date).Days > QuietDays)}곳";
    }

    internal void ReloadForTest() => Reload();
    internal DataGridView GridForTest => Grid;
    internal string StatusForTest => Status.Text;
}
