/*
 * Builds a twelve-month grid of tax invoices for one direction, with one row per trading partner
 * and a chosen measure. Build filters records by direction, VatAggregate.Includes and the month
 * window, then groups them with KeyOf. It fills one amount slot and one count slot per month for
 * each row. Matches is a separate predicate for narrowing records by partner name or business
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaTec
{
    /// <summary>
    /// Amounts and Counts each have 12 slots, and slot 0 is the first month.
    /// </summary>
    internal sealed record TaxMonthlyRow(string Key, string Name, string BizNo,
        decimal[] Amounts, int[] Counts)
    {
        public decimal Total => Amounts.Sum();
        public int Count => Counts.Sum();
    }

    internal static class TaxInvoiceMonthly
    {
        internal enum Measure { Total, Supply, Tax, Count }

        /// <summary>
        /// Listed in the same order as Measure's members.
        /// </summary>
        internal static readonly string[] MeasureNames =
            { "합계(공급가+세액)", "공급가액", "세액", "장수" };

        /// <summary>검색창에 적은 말이 이 거래처에 해당하는가 — 상호 부분일치, 사업자번호.</summary>
        internal static bool Matches(TaxInvoiceRecord r, string query)
        {
            // A null or blank query matches every record.
            string q = (query ?? "").Trim();
            if (q.Length == 0)
                return true;
            string name = r.PartnerName.Replace(" ", "");
            string given = q.Replace(" ", "");
            if (name.Contains(given, StringComparison.OrdinalIgnoreCase))
                return true;
            string digits = VatAggregate.NormalizeBizNo(q);
            // The number path needs at least 3 characters, and the normalized query must be as
            // long as the query without spaces and hyphens. Any other character dropped by
            // normalization therefore disables it.
            return digits.Length >= 3 && digits.Length == given.Replace("-", "").Length
                   && VatAggregate.NormalizeBizNo(r.BusinessNumber).Contains(digits);
        }

        /// <summary>사업자번호로 한 줄에 묶고, 번호가 없으면 상호로 묶습니다.</summary>
        internal static string KeyOf(TaxInvoiceRecord r)
        {
            string bizNo = VatAggregate.NormalizeBizNo(r.BusinessNumber);
            // The name prefix keeps name-based keys apart from number keys.
            return bizNo is { Length: > 0 } ? bizNo : "명:" + r.PartnerName.Trim();
        }

        /// <summary>
        /// 첫 달부터 12개월 동안 한 방향의 세금계산서를 거래처별·월별로 집계합니다.
        /// </summary>
        internal static List<TaxMonthlyRow> Build(IEnumerable<TaxInvoiceRecord> records,
            string direction, DateTime firstMonth, Measure measure)
        {
            DateTime start = new(firstMonth.Year, firstMonth.Month, 1);
            // The end is exclusive, so the window covers the start month and the next eleven.
            DateTime end = start.AddMonths(12);
            return records
                .Where(r => r.Direction == direction && VatAggregate.Includes(r)
                            && r.IssueDate >= start && r.IssueDate < end)
                .GroupBy(KeyOf)
                .Select(g =>
                {
                    var amounts = new decimal[12];
                    var counts = new int[12];
                    foreach (var r in g)
                    {
                        // Month offset from start. For example, a November start and an invoice
                        // the next March give 12 + 3 − 11 = 4; the date filter keeps the result
                        // within 0–11.
                        int i = (r.IssueDate.Year - start.Year) * 12 + r.IssueDate.Month - start.Month;
                        // Counts grows under every measure, so Count stays the number of invoices
                        // even when Amounts holds supply or tax.
                        counts[i]++;
                        amounts[i] += measure switch
                        {
                            Measure.Supply => r.SupplyAmount,
                            Measure.Tax => r.TaxAmount,
                            Measure.Count => 1m,
                            _ => r.SupplyAmount + r.TaxAmount,
                        };
                    }
                    // The name and number come from the newest invoice, and the higher Id breaks
                    // ties on the same date.
                    var latest = g.OrderByDescending(r => r.IssueDate).ThenByDescending(r => r.Id).First();
                    return new TaxMonthlyRow(g.Key, latest.PartnerName,
                        VatAggregate.FormatBizNo(latest.BusinessNumber), amounts, counts);
                })
                .ToList();
        }
    }
}
