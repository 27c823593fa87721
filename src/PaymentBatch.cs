/*
 * Prepares, checks and saves a batch of slip payments, either collections or disbursements. Plan
 * turns transaction ids into rows, each with an outstanding amount and a warning, and reserves a
 * per-partner balance as it goes. OverPaid and ConfirmText work on (row, amount) pairs: one
 * re-checks the totals against fresh balances and the other builds the confirmation message. Save
 * writes one payment per pair and collects failures instead of stopping.
 */
using Microsoft.Data.Sqlite;

namespace JalvaTec;
static class PaymentBatch
{
    internal static readonly decimal MaxAmount = 999_999_999m;

    internal sealed record Row(long TransactionId, long PartnerId, string PartnerName, DateTime SlipDate,
        decimal Total, decimal Outstanding, string Warn);

    public static List<Row> Plan(AppDb db, IEnumerable<long> transactionIds, TransactionKind kind, DateTime payDate)
    {
        var receivable = kind == TransactionKind.Sale;
        var payKind = receivable ? "수금" : "지급";
        // Per-partner caches, each filled on a partner's first slip. outs holds the fetched
        // balance, remain is a running budget, and other holds this kind's payments on payDate.
        var outs = new Dictionary<long, decimal>();
        var remain = new Dictionary<long, decimal>();
        var other = new Dictionary<long, List<PaymentRecord>>();
        var rows = new List<Row>();
        // Duplicate ids are counted once. Missing transactions and those of another kind are
        // skipped without a row.
        foreach (var id in transactionIds.Distinct())
        {
            if (db.GetTransaction(id) is not { } t || t.Kind != kind) continue;
            var total = t.Lines.Sum(l => l.Amount);
            if (!outs.TryGetValue(t.PartnerId, out var o))
            {
                outs[t.PartnerId] = o = db.GetOutstandingBalance(t.PartnerId, receivable);
                remain[t.PartnerId] = o;
                other[t.PartnerId] = db.GetPayments(t.PartnerId, payKind, payDate.Date, payDate.Date);
            }
            var paid = System.Linq.Enumerable.Sum(db.GetPaymentsByTransaction(t.Id).Where(p => p.Kind == payKind), static p => p.Amount);
            // Negative paid sums count as zero. Example: total 100,000 with 30,000 paid gives
            // 70,000.
            var amt = total - Math.Max(0, paid);
            var na = receivable ? "받을" : "줄";
            // The first matching warning wins. Example: with a balance of 150,000 and two unpaid
            // 100,000 slips, the first slip passes and remain drops to 50,000. The second slip
            // then warns that its amount exceeds 50,000. The same-amount check compares against
            // the slip total, not the remaining amount.
            var warn = total <= 0 ? "금액 0원 이하" : paid >= total ? $"이 전표는 이미 {payKind}됨" : o <= 0 ? $"{na} 돈 없음(잔액 {UiHelpers.Money(o)}원)" : amt > remain[t.PartnerId] ? $"{na} 돈 {UiHelpers.Money(Math.Max(0, remain[t.PartnerId]))}원보다 많음" : other[t.PartnerId].Any(p => p.Amount == total) ? $"{payDate:MM-dd}에 같은 금액 {payKind} 있음" : "";
            // Only rows without a warning consume the budget. The row keeps the original balance
            // o, not the remaining one.
            if (warn.Length == 0) remain[t.PartnerId] -= amt;
            rows.Add(new Row(t.Id, t.PartnerId, t.PartnerName, t.Date, amt, o, warn));
        }
        return rows;
    }
    /// <summary>
    /// Balances are fetched again here, so payments saved after Plan ran are reflected. A partner
    /// is listed only when the picked sum strictly exceeds the balance.
    /// </summary>
    public static List<string> OverPaid(AppDb db, IReadOnlyList<(Row p, decimal a)> picked, bool receivable)
        => picked.GroupBy(p => p.p.PartnerId).Select(g => (g.First().p.PartnerName, s: g.Sum(x => x.a), o: db.GetOutstandingBalance(g.Key, receivable)))
            .Where(x => x.s > x.o).Select(x => $"   · {x.PartnerName}: 선택한 합계 {UiHelpers.Money(x.s)}원 > {(receivable ? "받을" : "줄")} 돈 {UiHelpers.Money(Math.Max(0, x.o))}원").ToList();
    public static string ConfirmText(IReadOnlyList<(Row p, decimal a)> picked, DateTime date, string method, string payKind)
    {
        var parties = picked.Select(p => p.p.PartnerId).Distinct().Count();
        // Example: 20 picks show 15 lines plus "… 외 5건".
        var rows = string.Join("\n", picked.Take(15).Select(p => $"   · {p.p.PartnerName}  {UiHelpers.Money(p.a)}원  ({p.p.SlipDate:MM-dd} 전표)"))
            + (picked.Count > 15 ? $"\n   … 외 {picked.Count - 15}건" : "");
        return $"{payKind} {picked.Count}건을 한 번에 등록합니다 — 거래처 {parties}곳 · 합계 {UiHelpers.Money(picked.Sum(p => p.a))}원\n"
            + $"{payKind} 날짜 {date:yyyy-MM-dd} · {method}\n\n{rows}\n\n금액·거래처가 맞습니까? 등록하면 원장 잔액·미수금에서 바로 빠집니다.";
    }
    public static (int ok, List<string> errors) Save(AppDb db, IEnumerable<(Row p, decimal a)> picked, DateTime date, string method, string note, string payKind)
    {
        int done = 0; var errors = new List<string>();
        foreach (var (p, a) in picked)
        {
            // A note is appended trimmed, and only when it is not blank.
            var m = $"{method} · {p.SlipDate:MM-dd} 전표" + (string.IsNullOrWhiteSpace(note) ? "" : " · " + note.Trim());
            // done counts only successful saves. A failed pick adds a message and the loop
            // continues, so saves already made stay in place.
            try { db.SaveSlipPaymentChecked(new PaymentRecord(0, p.PartnerId, payKind, date.Date, a, m, p.TransactionId, 0)); done++; }
            catch (Exception ex) when (ex is LedgerClosedException or InvalidOperationException or ArgumentOutOfRangeException or SqliteException or ReadOnlyModeException)
            { errors.Add($"✖ {p.PartnerName} {p.SlipDate:MM-dd} {UiHelpers.Money(a)}원: {ex.Message}"); }
        }
        return (done, errors);
    }
}
