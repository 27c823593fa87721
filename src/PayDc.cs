/*
 * Builds a payment-discount (DC) plan for one partner over a date range and draws it as a
 * statement image. Plan reads the ledger slips in the range and their line VAT rows, and marks
 * each line as DC-exempt or DC-target by whole-slip exemption, chosen product ids or name words.
 * It then scans the partner's payments, finds each one's target period through KnownPeriod, and
 * adjusts the opening balance, the paid total and the DC already recorded. A stamp is read before
 * and after the work, and the plan is rejected if the ledger changed in between. DcNote writes
 * memo text whose date range KnownPeriod can parse back, and Render refuses a plan that still has
 * a review message or an overlap.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaTec;

// 선택한 기간의 수금·지급 내역서에 DC(결제 할인)를 붙인다.
internal static class PayDc
{
    /// <summary>
    /// Sale maps to 수금 and any other kind to 지급; the same word is the payment-kind key passed to
    /// GetPayments and GetPayDcPeriods.
    /// </summary>
    public static string KindWord(TransactionKind kind) => kind == TransactionKind.Sale ? "수금" : "지급";

    // DC 절사. 0 이하 금액은 0으로 둔다.
    public static decimal Round(decimal value, int mode)
    {
        if (value <= 0m) return 0m;
        // Mode 1 cuts down to a multiple of ten, mode 2 rounds half away from zero, and any other
        // mode drops the fraction: 1234.5 gives 1230, 1235 and 1234.
        return mode switch
        {
            1 => Math.Floor(value / 10m) * 10m,
            2 => Math.Round(value, 0, MidpointRounding.AwayFromZero),
            _ => Math.Floor(value),
        };
    }

    public static PayDcPlan Plan(AppDb db, TransactionKind kind, long partnerId,
        DateTime from, DateTime to, PayDcTerms terms)
    {
        // Rate is a percentage from 0 to 50 inclusive, and a reversed range is rejected before any
        // database read.
        if (from.Date > to.Date || terms.Rate < 0m || terms.Rate > 50m)
            throw new InvalidOperationException("기간과 DC율을 확인해 주세요.");
        _ = db.GetDcExemptIds();
        var stamp = db.PayDcStamp(partnerId);
        var whole = db.GetDcExemptIds();
        var rows = db.GetLedgerRows(kind, partnerId, from.Date, to.Date);
        var chosen = new HashSet<long>(terms.Items ?? Array.Empty<long>());
        var words = SplitWords(terms.Words);
        var slips = new List<PayDcSlip>();
        // The key is product id, name and reason, so one product with one reason across several
        // slips becomes a single row with summed quantity and amount.
        var items = new Dictionary<string, (long Id, string Name, decimal Qty, decimal Amount, string Reason)>(StringComparer.Ordinal);
        // Stays empty unless a check below needs manual review; a later message overwrites an
        // earlier one.
        var review = "";
        void Add(long id, string name, decimal qty, decimal amount, string reason)
        {
            var key = $"{id}:{name}:{reason}";
            var old = items.GetValueOrDefault(key, (Id: id, Name: name, Qty: 0m, Amount: 0m, Reason: reason));
            items[key] = (id, name, old.Qty + qty, old.Amount + amount, reason);
        }
        foreach (var s in rows.OrderBy(r => r.Date).ThenBy(r => r.Id))
        {
            var isWhole = whole.Contains(s.Id);
            // A whole-slip exemption comes first, then a chosen positive product id, then a word
            // found case-insensitively in the name with its whitespace removed; an empty result
            // marks a DC-target line.
            string Reason(LineVat l)
            {
                if (isWhole) return "전표";
                if (l.ProductId > 0 && chosen.Contains(l.ProductId)) return "품목";
                return words.Any(w => Squeeze(l.ProductName).Contains(w, StringComparison.OrdinalIgnoreCase)) ? "단어" : "";
            }
            decimal exemptAmount = 0m;
            var vats = db.GetLineVats(s.Id);
            // The total of Kind 2 lines and the exempt part of that total give the share used to
            // split each Kind 3 line below.
            var cashVat = vats.Where(l => l.Kind == 2).Sum(l => l.Amount);
            var zeroVat = vats.Where(l => l.Kind == 2 && Reason(l).Length > 0).Sum(l => l.Amount);
            foreach (var l in vats)
            {
                var reason = Reason(l);
                if (l.Kind == 3 && !isWhole && reason.Length == 0)
                {
                    // Example: cashVat 100000 and zeroVat 30000 give a ratio of 0.3, so a 10000
                    // line puts 3000 under 별도 품목 세액 and 7000 into the DC target.
                    var ratio = cashVat == 0 ? 0m : zeroVat / cashVat;
                    // Review is flagged when there are no Kind 2 amounts but some other line is
                    // exempt, or when the ratio leaves 0..1, which negative amounts can cause; the
                    // clamp still keeps the split within the line.
                    if (cashVat == 0m && vats.Any(x => x.Kind != 3 && Reason(x).Length > 0) || ratio < 0m || ratio > 1m)
                        review = "별도 부가세의 과세 품목 배분을 확인해 주세요. 이 전표는 자동 결제를 기록할 수 없습니다.";
                    var allocated = Math.Round(l.Amount * Math.Clamp(ratio, 0m, 1m), 0, MidpointRounding.AwayFromZero);
                    exemptAmount += allocated;
                    if (allocated != 0m) Add(l.ProductId, l.ProductName, 0m, allocated, "별도 품목 세액");
                    if (l.Amount != allocated) Add(l.ProductId, l.ProductName, l.Quantity, l.Amount - allocated, "");
                    continue;
                }
                if (reason.Length > 0) exemptAmount += l.Amount;
                Add(l.ProductId, l.ProductName, l.Quantity, l.Amount, reason);
            }
            slips.Add(new PayDcSlip(s.Id, s.Date, s.Summary, s.Memo, s.TotalAmount, isWhole, exemptAmount));
        }
        // Target is the sum of slip amounts minus the exempt sum, and DC is charged on the target
        // only.
        decimal total = slips.Sum(s => s.ExemptAmount), target = slips.Sum(s => s.Amount) - total;
        // Exempt rows are listed first, then rows are sorted by name in the current culture.
        var show = items.Values.Select(x => new PayDcItem(x.Id, x.Name, x.Qty, x.Amount, x.Reason))
            .OrderByDescending(x => x.Reason.Length > 0).ThenBy(x => x.Name, StringComparer.CurrentCulture).ToList();
        // 전체 기간의 잔액을 잇기 위해 기간 전 결제·받은 금액이 있는 거래처는 거래 전체 조회가 필요하다.
        var payments = db.GetPayments(partnerId, KindWord(kind), DateTime.MinValue, DateTime.MaxValue);
        var periods = db.GetPayDcPeriods(partnerId, KindWord(kind));
        decimal confirmed = 0m, dcDone = 0m;
        var overlap = false;
        var unknown = 0;
        var bulk = PartnerStatementRenderer.BulkTotals(db, kind, from.Date, to.Date);
        // A partner absent from BulkTotals starts from a zero opening balance.
        decimal opening = bulk.GetValueOrDefault(partnerId)?.OpeningBalance ?? 0m;
        foreach (var p in payments.Where(p => p.Amount != 0m))
        {
            var period = KnownPeriod(db, p, kind, periods);
            // Payments with no known period are ignored if dated before the range; those dated on
            // or after its start are counted as unknown.
            if (period is null) { if (p.Date.Date >= from.Date) unknown++; continue; }
            // A payment made in the range for an earlier period is taken off the opening balance,
            // and one made before the range for a period starting in it is added back.
            if (period.To < from.Date) { if (p.Date.Date >= from.Date) opening -= p.Amount; }
            if (period.From >= from.Date && p.Date.Date < from.Date) opening += p.Amount;
            if (period.From > to.Date || period.To < from.Date) continue;
            // A period that reaches past either end of the range still counts but sets Overlap,
            // and Render rejects such a plan.
            if (period.From < from.Date || period.To > to.Date) overlap = true;
            if (PaymentKinds.IsDiscount(p.Memo)) dcDone += p.Amount; else confirmed += p.Amount;
        }
        // This message replaces any VAT review message set above.
        if (unknown > 0) review = $"이 기간 시작일 뒤의 {KindWord(kind)} {unknown}건은 어느 기간 돈인지 모릅니다. " +
            "[기존 결제 연결]에서 선택해 주세요.";
        if (db.PayDcStamp(partnerId) != stamp) throw new InvalidOperationException("계산 도중 장부가 바뀌었습니다. 다시 계산해 주세요.");
        // DC due is the target times the rate, rounded: a target of 1234567 at 3% gives 37037.01,
        // which is 37030 under mode 1.
        return new PayDcPlan(slips, show, target, total, Round(target * terms.Rate / 100m, terms.Round), confirmed, dcDone, opening, overlap, false)
        { Stamp = stamp, PartnerId = partnerId, PaymentKind = KindWord(kind), From = from.Date, To = to.Date, Review = review };
    }

    // 결제의 대상 기간: 기록된 기간, 연결된 전표의 날짜, 메모의 "기간 대상" 순으로 찾는다.
    internal static PayDcPeriod KnownPeriod(AppDb db, PaymentRecord p, TransactionKind kind,
        IReadOnlyDictionary<long, PayDcPeriod> periods)
    {
        // A linked transaction counts only if its partner and kind match, and it gives a
        // single-day period.
        if (periods.TryGetValue(p.Id, out var known)) return known;
        if (p.TransactionId > 0)
        {
            var t = db.GetTransaction(p.TransactionId);
            // 전표 자체가 수금·지급 원장의 기간이다.
            if (t is not null && t.PartnerId == p.PartnerId && t.Kind == kind) return new PayDcPeriod(t.Date.Date, t.Date.Date);
        }
        // The memo must contain two yyyy-MM-dd dates joined by ~ and followed by 대상, as DcNote
        // writes; an invalid date or a start after the end gives null.
        var match = MemoPeriod.Match(p.Memo ?? "");
        return match.Success && DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var f) && DateTime.TryParseExact(match.Groups[2].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var t2) && f <= t2
            ? new PayDcPeriod(f, t2) : null;
    }
    private static readonly Regex MemoPeriod = new(@"(\d{4}-\d{2}-\d{2})~(\d{4}-\d{2}-\d{2}) 대상");

    // 전표·품목·단어 DC의 별도 대상 사유. 공백(스페이스·탭·줄바꿈)은 없는 것으로 보고 판단한다.
    private static string Squeeze(string text) => new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    // 쉼표·공백·탭으로 나눈 단어를 다듬어 2자 이상만 남긴다.
    internal static List<string> SplitWords(string words)
        => (words ?? "").Split([',', '，', '、', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim()).Where(w => w.Length >= 2).Distinct().ToList();

    /// <summary>
    /// The rate prints with up to two decimals in invariant format, so 2.5 stays 2.5, and the
    /// excluded part is appended only when it is non-zero.
    /// </summary>
    public static string DcNote(PayDcTerms terms, PayDcPlan plan, DateTime from, DateTime to)
        => $"{terms.Name} {terms.Rate.ToString("0.##", CultureInfo.InvariantCulture)}% {from:yyyy-MM-dd}~{to:yyyy-MM-dd} 대상 {UiHelpers.Money(plan.Target)}" +
            (plan.Exempt != 0 ? " 제외 " + UiHelpers.Money(plan.Exempt) : "");

    // 결제 내역서 이미지. 별도(DC 제외) 품목은 표시하고, DC 대상 금액에서 제외한다.
    public static Bitmap Render(string seller, Partner partner, TransactionKind kind, DateTime from, DateTime to,
        PayDcTerms terms, PayDcPlan plan)
    {
        if (plan.Review.Length > 0 || plan.Overlap)
            throw new InvalidOperationException("기존 결제의 대상 기간과 부가세를 확인한 뒤 내역서를 만들 수 있습니다.");
        var items = plan.Items.Where(x => x.Reason.Length > 0).ToList();
        // Height grows 34 per slip plus a 60-pixel header and 34 per exempt item: 5 slips and 2
        // items give 430 + 170 + 128 = 728.
        var height = 430 + plan.Slips.Count * 34 + (items.Count > 0 ? 60 + items.Count * 34 : 0);
        var bmp = new Bitmap(1000, height);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var title = new Font("맑은 고딕", 22f, FontStyle.Bold);
        using var bold = new Font("맑은 고딕", 12f, FontStyle.Bold);
        using var body = new Font("맑은 고딕", 11.5f);
        using var pen = new Pen(Color.Black, 1.2f);
        using var right = new StringFormat { Alignment = StringAlignment.Far };
        float y = 30f;
        g.DrawString("결제 내역서", title, Brushes.Black, 44f, y); y += 54f;
        g.DrawString($"{partner.Name}  ·  거래 기간 {from:yyyy-MM-dd} ~ {to:yyyy-MM-dd}", bold, Brushes.Black, 44f, y); y += 28f;
        g.DrawString(seller.Length > 0 ? "작성: " + seller : "", body, Brushes.Black, 44f, y); y += 36f;
        g.DrawLine(pen, 44f, y - 4f, 956f, y - 4f);
        void Cols(string d, string w, string a, string e, Font f)
        {
            g.DrawString(d, f, Brushes.Black, 44f, y);
            g.DrawString(w, f, Brushes.Black, 184f, y);
            // Amounts are right-aligned inside a box 180 wide that starts at x 524.
            g.DrawString(a, f, Brushes.Black, new RectangleF(524f, y, 180f, 34f), right);
            g.DrawString(e, f, Brushes.Black, 744f, y);
        }
        Cols("날짜", "내용", "금액", "DC 제외 금액", bold); y += 30f;
        g.DrawLine(pen, 44f, y - 4f, 956f, y - 4f);
        foreach (var s in plan.Slips)
        {
            // Slip text longer than 26 characters is cut and ends with an ellipsis.
            var what = s.What.Length > 26 ? s.What[..26] + "…" : s.What;
            Cols(s.Date.ToString("MM-dd", CultureInfo.InvariantCulture), what, UiHelpers.Money(s.Amount),
                s.ExemptAmount != 0 ? UiHelpers.Money(s.ExemptAmount) : "", body); y += 34f;
        }
        g.DrawLine(pen, 44f, y - 2f, 956f, y - 2f);
        if (items.Count > 0)
        {
            y += 10f;
            g.DrawString("DC 제외(별도) 품목", bold, Brushes.Black, 44f, y); y += 34f;
            foreach (var x in items)
            {
                g.DrawString(x.Name.Length > 34 ? x.Name[..34] + "…" : x.Name, body, Brushes.Black, 64f, y);
                g.DrawString(UiHelpers.Money(x.Amount), body, Brushes.Black, new RectangleF(524f, y, 180f, 34f), right); y += 34f;
            }
            g.DrawLine(pen, 44f, y - 2f, 956f, y - 2f);
        }
        y += 8f;
        // Each summary row draws a label and a right-aligned amount with 원, then moves down one
        // row.
        void Sum(string label, decimal value, Font f)
        {
            g.DrawString(label, f, Brushes.Black, 344f, y);
            g.DrawString(UiHelpers.Money(value) + "원", f, Brushes.Black, new RectangleF(584f, y, 372f, 34f), right);
            y += 34f;
        }
        Sum("DC 대상 금액", plan.Target, body);
        // Recorded and due DC are shown together as one negative amount.
        Sum(terms.Name + " (기록한 DC 포함)", -(plan.DcDone + plan.DcDue), body);
        Sum("DC 제외(별도) 금액", plan.Exempt, body);
        // The row for money already paid or received appears only when that amount is non-zero.
        if (plan.Paid != 0m) Sum("이미 " + KindWord(kind), -plan.Paid, body);
        Sum((kind == TransactionKind.Sale ? "받을" : "낼") + " 금액", plan.ToPay, bold);
        return bmp;
    }
}
