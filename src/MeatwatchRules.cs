namespace JalvaTec;

internal static class MeatwatchRules
{
    /// <summary>
    /// Report deadline: the fifth domestic business day after the sale
    /// (weekends and public holidays skipped).
    /// </summary>
    public static DateTime Deadline(DateTime saleDate)
    {
        // The time is dropped and the sale day itself never counts toward the five days.
        var d = saleDate.Date;
        // Counting starts the day after the sale. A Friday sale with no holidays reaches Mon, Tue,
        // Wed, Thu and the next Fri, so that next Friday is returned.
        for (var left = 5; left > 0;)
        {
            d = d.AddDays(1);
            var dow = d.DayOfWeek;
            var weekend = dow == DayOfWeek.Sunday || dow == DayOfWeek.Saturday;
            // A holiday that falls on a weekend is skipped only once, so it costs no extra day.
            if (!weekend && !TaxInvoiceRules.IsPublicHoliday(d))
            {
                left--;
            }
        }
        // This is always a business day, because the loop ends only right after counting one.
        return d;
    }
}

/// <summary>
/// One sale line about to be matched against the site; its report
/// status is kept in <see cref="State"/>.
/// </summary>
internal sealed class MeatSaleLine
{
    public long MoveId;
    public DateTime Date;

    /// <summary>Whether the origin counts as domestic.</summary>
    public bool Domestic => MeatExport.IsDomestic(Origin);

    /// <summary>True when the buyer has a business number.</summary>
    public bool Business => BizNo.Length > 0;
    /// <summary>Weight of the move.</summary>
    public decimal Kg;

    /// <summary>Id of the lot the line belongs to.</summary>
    public long LotId;
    public decimal LotKg;

    /// <summary>원장 상자 수 (not the site's count).</summary>
    public decimal LotBoxes;
    public decimal Boxes;
    /// <summary>미신고/파일 만듦/완료.</summary>
    public string State = "미신고";

    /// <summary>Whether the line is already present on the site.</summary>
    public bool OnSite;

    /// <summary>Whether the op wants it in the next file.</summary>
    public bool Selected = true;
    public string Note = "";

    /// <summary>개체번호 as given.</summary>
    public string TraceNo = "";
    public string ItemName = "";
    public string PartnerName = "";
    public string BizNo = "";
    public string Rep = "";
    public string PartCode = "";
    public string PartName = "";
    public string Origin = "";
    /// <summary>
    /// It is recomputed from Date on every read, so changing Date moves the deadline.
    /// </summary>
    public DateTime Deadline => MeatwatchRules.Deadline(Date);
}

/// <summary>
/// One exported report file and its upload status.
/// </summary>
internal sealed record MeatReportBatch(
    long Id, string Trade, string FilePath, string Sha256, int Rows,
    string Status, string CreatedAt, string DoneAt, string DoneBy,
    string SiteCounts, string Note);
