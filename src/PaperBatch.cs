/*
 * Builds a preview of recurring sales tax invoices, one per month from the start month, then saves
 * only the rows that are not marked as skipped. Plan creates each month's record from the rule and
 * checks invoices already issued that month for the same buyer. For paper issuance it also gives
 * each record a paper number, counted separately per year. Issue takes Plan's rows and saves each
 * one that is not skipped, returning the saved records.
 */
namespace JalvaTec;

/// <summary>정기 세금계산서를 여러 달치 미리 만들어 보고 발급한다 — 같은 달에 같은 거래처로 이미 발급된 건은 건너뛰고, 종이 발급이면 번호를 매긴다.</summary>
internal static class PaperBatch
{
    /// <summary>
    /// Skip is empty for a row that should be issued; otherwise it holds the reason text shown to
    /// the user. BuyerReview is true when the month already has issued invoices, but none of them
    /// matched this buyer as Same.
    /// </summary>
    internal sealed record Row(TaxInvoiceRecord Record, string Skip, bool BuyerReview = false);

    public static List<Row> Plan(AppDb db, RecurringTaxRule rule, DateTime startMonth, int months, bool paper)
    {
        var ownKey = IssuerProfiles.NormalizeKey(db, rule.OwnCorp);
        // Holds the next paper sequence number for each due year. The first row in a year reads it
        // from the database, and later rows count up locally, because nothing is saved until Issue
        // runs.
        var nextPer = new Dictionary<int, int>();
        var rows = new List<Row>();
        // months is clamped to 1..24, so zero or a negative value still plans one month, and 36
        // plans 24.
        for (var i = 0; i < Math.Clamp(months, 1, 24); i++)
        {
            // Moving to the first of the month before adding i makes every step land on a month
            // start, whatever day startMonth has.
            var month = new DateTime(startMonth.Year, startMonth.Month, 1).AddMonths(i);
            var due = RecurringTaxInvoices.DueDate(rule, month);
            var supply = rule.Supply;
            var tax = RecurringTaxInvoices.TaxOf(rule);
            var item = new TaxInvoiceItem(due.ToString("MMdd"), RecurringTaxInvoices.ItemFor(rule, month), "", "", 0m, 0m, supply, tax, "", 0);
            var j = new TaxInvoiceRecord(0, due, "매출", rule.BuyerName.Trim(), rule.BuyerBizNo.Trim(), supply, tax,
                paper ? "종이 발급" : "작성", "", "", false, false, TaxInvoiceItems.ToJson(new List<TaxInvoiceItem> { item }),
                "청구", (rule.TaxType is "면세" or "영세") ? rule.TaxType : "과세", "", rule.PartnerId, 0, "", "", ownKey, "");
            var sameMonth = PaperInvoice.SameMonthIssued(db, j);
            var existing = sameMonth.FirstOrDefault(r => PaperInvoice.MatchBuyer(r, j) == PaperInvoice.BuyerMatch.Same);
            if (existing != null)
            {
                var why = TaxInvoiceIssuer.IsOutstanding(existing) ? "접수 확인 필요" : "이미 발급";
                rows.Add(new Row(j, $"건너뜀 — {why}({existing.IssueDate:MM-dd} {UiHelpers.Money(existing.SupplyAmount + existing.TaxAmount)}원 {PaperInvoice.WayText(existing)})"));
                continue;
            }
            if (paper)
            {
                // If the database's next number for a year is 7, the first row due in that year
                // gets 7 and the second gets 8.
                if (!nextPer.TryGetValue(due.Year, out var n)) n = PaperInvoice.SeqOfPublic(PaperInvoice.Next(db, ownKey, due.Year));
                j = j with { PaperNo = PaperInvoice.FromSeq(due.Year, n).Stored };
                nextPer[due.Year] = n + 1;
            }
            rows.Add(new Row(j, "", sameMonth.Count > 0));
        }
        return rows;
    }

    /// <summary>
    /// Rows with a non-empty Skip are dropped. Each saved record comes back with the Id returned by
    /// SaveTaxInvoice.
    /// </summary>
    public static List<TaxInvoiceRecord> Issue(AppDb db, IEnumerable<Row> rows, IssueModes.PaperAssessment? assessment = null)
        => rows.Where(r => r.Skip.Length == 0).Select(r => r.Record with { Id = db.SaveTaxInvoice(r.Record, false, assessment) }).ToList();
}
