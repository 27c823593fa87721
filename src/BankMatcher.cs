namespace JalvaTec;

/// <summary>
/// 통장 거래 맞추기. 통장의 입출금을 이미 적어 둔 수금·지급·비용·급여와 잇는다.
/// 이을 것이 없으면 이름이 맞는 거래처로 수금·지급을 새로 적자고 제안한다.
/// </summary>
static class BankMatcher
{
    /// <summary>제안. Action 은 pay(수금·지급 실적에 잇기)·money(비용·은행입출금에 잇기)·
    /// payroll(급여에 잇기)·collect(수금 새로 등록)·pay-new(지급 새로 등록) 가운데 하나이다.</summary>
    internal sealed record Suggestion(BankLine Line, string Action, long RefId, long PartnerId, string Text, int Strength)
    {
        /// <summary>이미 있는 기록에 잇는 제안.</summary>
        internal bool IsLink => Action is "pay" or "money" or "payroll";
        /// <summary>수금·지급을 새로 적는 제안.</summary>
        internal bool IsCreate => Action is "collect" or "pay-new";
    }

    /// <summary>통장 거래 하나하나에 맞는 것을 견주어 보여 준다. includeLinked 이면 이미 이어진
    /// 거래도 무엇에 이었는지 함께 보여 준다.</summary>
    internal static List<Suggestion> Suggest(AppDb db, DateTime from, DateTime to, bool includeLinked = false)
    {
        var links = db.GetBankLinks();
        var linkedBank = links.Select(l => l.BankId).ToHashSet();
        // 이미 이어진 기록(맞출 것 없음 제외)은 다시 제안하지 않는다.
        var used = links.Where(l => l.RefKind != "skip")
            .Select(l => (l.RefKind, l.RefId)).ToHashSet();
        // The end bound runs to the last tick of the final day, so lines late on that day are
        // included.
        var banks = db.GetBankLines(0, from.Date, to.Date.AddDays(1).AddTicks(-1), "", 50000).Where(b => includeLinked || !linkedBank.Contains(b.Id)).ToList();
        var stores = db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).ToList();     // 입금 쪽 거래처
        var suppliers = db.GetPartners(PartnerKind.Supplier).Where(p => p.IsActive).ToList();
        var names = db.GetPartners().ToDictionary(p => p.Id, p => p.Name);                 // 모든 거래처 이름
        var employees = db.GetEmployees(true).ToDictionary(e => e.Id);

        // 옮겨 둔 결제일이 있으면 그 날짜로 견준다.
        var moved = db.GetMovedPaymentDates();
        DateTime movedAt(PaymentRecord p) => moved.TryGetValue(p.Id, out var d) ? d : p.Date;
        // 수금·지급 실적 — 옮겨 둔 날이 있으면 더 앞까지 읽는다. 할인 기록은 뺀다.
        var pays = new[] { "수금", "지급" }.SelectMany(k => db.GetPayments(null, k, from.AddDays(moved.Count > 0 ? -70 : -7), to.AddDays(7)))
            .Where(p => (p.Date >= from.AddDays(-7) || moved.ContainsKey(p.Id)) && !PaymentKinds.IsDiscount(p.Memo)).Where(p => !used.Contains(("pay", p.Id))).ToList();
        // 비용·은행입출금 기록.
        var moneys = db.GetMoneyRecords("비용", from.AddDays(-7), to.AddDays(7)).Concat(db.GetMoneyRecords("은행입출금", from.AddDays(-7), to.AddDays(7)))
            .Where(m => !used.Contains(("money", m.Id))).ToList();
        // A range crossing a year end reads payrolls for every year it touches.
        var payrolls = Enumerable.Range(from.Year, to.Year - from.Year + 1).SelectMany(db.GetPayrollsByYear)
            .Where(p => p.NetPay > 0 && !used.Contains(("payroll", p.Id))).ToList();
        // The first bank line in statement order claims a record, and later lines with the same
        // amount must fall through to another record or to a new entry.
        var taken = new HashSet<(string, long)>();
        var result = new List<Suggestion>();
        foreach (var b in banks)
        {
            if (linkedBank.Contains(b.Id))
            {
                // 이미 이어진 것 — 무엇에 이었는지 보여 준다.
                var existing = links.First(x => x.BankId == b.Id);
                // A "linked:" action is neither IsLink nor IsCreate, so it never enters the taken
                // set.
                result.Add(new Suggestion(b, "linked:" + existing.RefKind, existing.RefId, 0,
                    existing.RefKind == "skip" ? "맞출 것 없음으로 둠" : "이어 둠", 0));
                continue;
            }
            Suggestion? s = null;
            // A line with no deposit is treated as a withdrawal.
            bool isIn = b.Deposit > 0;
            decimal amount = isIn ? b.Deposit : b.Withdrawal;
            string who = (b.Counterparty.Trim().Length > 0 ? b.Counterparty : b.Description).Trim();
            if (s == null)                                 // 수금·지급 실적에 잇기
            {
                var pay = pays.Where(p => p.Kind == (isIn ? "수금" : "지급") && p.Amount == amount
                                          && Math.Abs((movedAt(p).Date - b.At.Date).TotalDays) <= 3
                                          && !taken.Contains(("pay", p.Id)))
                              // 이름이 맞는 것을 앞에, 그다음 날짜가 가까운 것.
                              .OrderBy(p => NameScore(who, names.GetValueOrDefault(p.PartnerId, ""))).ThenBy(p => Math.Abs((movedAt(p).Date - b.At.Date).TotalDays)).FirstOrDefault();
                if (pay != null) s = new Suggestion(b, "pay", pay.Id, pay.PartnerId,
                    $"이미 적은 {pay.Kind}과 잇기: {names.GetValueOrDefault(pay.PartnerId, "")} {pay.Date:MM-dd}", 3);
            }
            // Expense, bank transfer and payroll records are only matched against withdrawals.
            if (s == null && !isIn)                        // 비용·은행입출금에 잇기
            {
                var mat = moneys.Where(m => m.Amount == amount
                                         && Math.Abs((m.Date.Date - b.At.Date).TotalDays) <= 3
                                         && !taken.Contains(("money", m.Id))
                                         // 은행입출금 중 입금은 출금과 잇지 않는다.
                                         && !(m.Kind == "은행입출금" && m.PaymentMethod == "입금"))
                              .OrderBy(m => Math.Abs((m.Date.Date - b.At.Date).TotalDays)).FirstOrDefault();
                if (mat != null) s = new Suggestion(b, "money", mat.Id, 0,
                    $"이미 적은 {(mat.Kind == "비용" ? "비용" : "은행 출금")}과 잇기: {CashBook.MoneyCategory(mat)} {mat.PartnerName} {mat.Date:MM-dd}".TrimEnd(), 3);
                if (s == null)                             // 급여 잇기(직원 이름이 맞는 것을 앞에)
                {
                    // Payroll allows five days either side, wider than the three used elsewhere.
                    var pmat = payrolls.Where(p => p.NetPay == amount
                                                && Math.Abs((CashBook.PayrollDate(p) - b.At.Date).TotalDays) <= 5
                                                && !taken.Contains(("payroll", p.Id)))
                                     .OrderBy(p => NameScore(who, employees.TryGetValue(p.EmployeeId, out var e) ? e.Name : ""))
                                     .FirstOrDefault();
                    if (pmat != null) s = new Suggestion(b, "payroll", pmat.Id, 0,
                        $"급여와 잇기: {(employees.TryGetValue(pmat.EmployeeId, out var e) ? e.Name : "")} {pmat.YearMonth}", 3);
                }
            }
            // 같은 기록에 두 번 잇지는 않는다.
            if (s != null && s.IsLink) taken.Add((s.Action, s.RefId));
            if (s == null)                                 // 새로 등록 — 거래처 이름을 견준다
            {
                // Score 9 means no match. Ties go to the shorter partner name, so a bank name
                // matching both a short name and a longer one that starts with it picks the short
                // one.
                var p = (isIn ? stores : suppliers).Select(p => (p, n: NameScore(who, p.Name))).Where(x => x.n < 9)
                        .OrderBy(x => x.n).ThenBy(x => x.p.Name.Length).Select(x => x.p).FirstOrDefault();
                if (p != null)
                {
                    // 잔액이 금액과 같으면 강한 제안이 된다.
                    var owed = db.GetOutstandingBalance(p.Id, isIn);
                    // For example, 50,000 owed against a 50,000 line gives "잔액과 같음" and strength
                    // 3; any other positive balance is shown and gives strength 2.
                    var note = owed == amount ? " — 잔액과 같음" : owed > 0 ? $" — 잔액 {UiHelpers.Money(owed)}원" : "";
                    s = new Suggestion(b, isIn ? "collect" : "pay-new", 0, p.Id,
                        $"{(isIn ? "수금" : "지급")} 새로 등록: {p.Name}{note}", owed == amount ? 3 : 2);
                }
            }
            // Every bank line yields exactly one entry, even when nothing matched.
            result.Add(s ?? new Suggestion(b, "", 0, 0, "", 0)); // 고를 것이 없으면 빈 제안
        }
        return result;
    }

    /// <summary>이름이 얼마나 맞는지(낮을수록). 흔한 법인 표시 (주)·(유)는 떼고 견준다.</summary>
    internal static int NameScore(string bankName, string partnerName)
    {
        string b = PartnerMatch.Core(StripCorp(bankName)), p = PartnerMatch.Core(StripCorp(partnerName));
        // Names shorter than two characters after stripping score 9, the no-match value, so blank
        // or one-letter names never match anything.
        if (b.Length < 2 || p.Length < 2) return 9;
        if (b == p) return 0;
        if (b.StartsWith(p, StringComparison.Ordinal) || p.StartsWith(b, StringComparison.Ordinal)) return 1;
        if (b.Contains(p, StringComparison.Ordinal) || p.Contains(b, StringComparison.Ordinal)) return 2;
        return 9;
    }

    private static string StripCorp(string s) => System.Text.RegularExpressions.Regex.Replace(s ?? "",
        @"^\s*[(（]?(주|유)[)）]|[(（](주|유)[)）]?\s*$|㈜", "").Trim();

    /// <summary>채택. 잇기 제안은 통장 거래를 그 기록에 잇는다. 새로 등록하는 제안은 거래처로
    /// 수금·지급을 적은 뒤 통장 거래를 그 기록에 잇는다. partnerOverride > 0 이면 그 거래처로 적는다.</summary>
    internal static void Apply(AppDb db, Suggestion s, long partnerOverride = 0)
    {
        var l = s.Line;
        long partner = partnerOverride > 0 ? partnerOverride : s.PartnerId;
        // When a partner override is given, even a link suggestion records a new payment under
        // that partner instead of linking to the existing record.
        if (s.IsLink && partnerOverride == 0) { db.SetBankLink(l.Id, s.Action, s.RefId); return; }
        // An empty suggestion with no override ends up here.
        if (partner <= 0) throw new InvalidOperationException("거래처를 선택하지 않았습니다.");
        bool isIn = l.Deposit > 0;
        string who = (l.Counterparty.Trim().Length > 0 ? l.Counterparty : l.Description).Trim();
        long payId = db.SavePayment(new PaymentRecord(0, partner, isIn ? "수금" : "지급", l.At.Date,
            isIn ? l.Deposit : l.Withdrawal, ("계좌이체 · 은행 " + who).Trim()));
        db.SetBankLink(l.Id, "pay", payId);
    }
}
