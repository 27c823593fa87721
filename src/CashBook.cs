namespace JalvaTec;

/// <summary>
/// 현금 흐름 — 통장·거래처 수금/지급·지출/카드·급여를 날짜순으로 한데 모은다.
/// 통장 줄에 대응 입력이 있으면 그 분류로 보이고 대응 입력은 따로 잡지 않아 이중 가산을 막으며, 대응이 없는 통장 줄은 확인 전으로 표시한다.
/// </summary>
internal static class CashBook
{
    internal const string SrcBank = "은행";
    internal const string SrcPartner = "거래처";
    internal const string SrcExpense = "비용";
    internal const string SrcCard = "카드";
    internal const string SrcPayroll = "급여";
    internal const string CatCollect = "매출처 수금";
    internal const string CatPay = "매입처 지급";
    internal const string CatBankIn = "은행 입금(확인 전)";
    internal const string CatBankOut = "은행 출금(확인 전)";
    internal const string CatSkip = "은행 기타(이자·옮김 등)";
    internal static readonly string[] Sources = { SrcBank, SrcPartner, SrcExpense, SrcCard, SrcPayroll };

    /// <summary>거래처 수금·지급의 결제수단. 결제수단이 없던 옛 입력은 메모를 덧붙이지 않으므로 빈 문자열이 된다.</summary>
    internal static readonly string[] PayMethods =
        { "계좌이체", "현금", "카드", "현금영수증", "상계", "기타" };

    /// <summary>메모 선두에 덧붙이는 결제수단 — 화면에서 다시 입력받지 않고 메모에서 되짚어 상계·계좌이체를 가른다.</summary>
    internal static string MethodOf(string? memo)
    {
        var t = (memo ?? "").Trim();
        var i = t.IndexOf(" · ", StringComparison.Ordinal);
        // The i > 0 check keeps a memo that starts with the separator from giving an empty head.
        // "상계 · 3월분" gives "상계", and a memo of just "상계" also matches.
        var head = i > 0 ? t[..i] : t;
        return PayMethods.Contains(head) ? head : "";
    }

    /// <summary>급여가 실제로 나간 날 — 저장된 실지급일(지급 명단 값)이 있으면 그날, 없으면(옛 기록) 그 달 말일.</summary>
    internal static DateTime PayrollDate(PayrollRecord p)
    {
        // The time part is dropped, so the row lands on the calendar day.
        if (DateTime.TryParse(p.PayDate, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)) return d.Date;
        // YearMonth must be yyyy-MM or ParseExact throws. For example, "2024-02" gives 2024-02-29.
        var baseDt = DateTime.ParseExact(p.YearMonth + "-01", "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        return baseDt.AddMonths(1).AddDays(-1);
    }

    internal static List<CashRow> Build(AppDb db, DateTime from, DateTime to)
    {
        from = from.Date;
        to = to.Date;
        var links = db.GetBankLinks();
        // ToDictionary throws on a repeated BankId, so each bank line may carry at most one link.
        var byBank = links.ToDictionary(l => l.BankId);
        // Skip links point at no entry, so they are left out; every other linked entry is dropped
        // in steps 2 to 4 so it is counted once, through its bank line.
        var consumed = links.Where(l => l.RefKind != "skip").Select(l => (l.RefKind, l.RefId)).ToHashSet();
        var partners = db.GetPartners(null).ToDictionary(p => p.Id);
        var emps = db.GetEmployees(true).ToDictionary(e => e.Id);
        var accN = db.GetBankAccounts().ToDictionary(a => a.Id, a => a.Display);

        var rows = new List<CashRow>();

        // 대응에 쓰이는 원장은 널널하게(전년~명년) 한 번만 읽어 둔다.
        var payById = new Dictionary<long, PaymentRecord>();
        // The wider window lets a bank line in range resolve an entry dated outside it; otherwise
        // it would fall through to unconfirmed.
        foreach (var k in new[] { "수금", "지급" })
            foreach (var p in db.GetPayments(null, k, from.AddYears(-1), to.AddYears(1))) payById[p.Id] = p;
        var moneyById = new Dictionary<long, MoneyRecord>();
        foreach (var k in new[] { SrcExpense, "카드지출", "은행입출금" })
            foreach (var m in db.GetMoneyRecords(k, from.AddYears(-1), to.AddYears(1))) moneyById[m.Id] = m;
        var payrollById = new Dictionary<long, PayrollRecord>();
        for (var y = from.Year - 1; y <= to.Year + 1; y++)
            foreach (var p in db.GetPayrollsByYear(y)) payrollById[p.Id] = p;

        // 1) 통장 — 조회 기간 안에 들어오는 것만. 집계용이라 한도를 크게 준다.
        const int CashRowLimit = 50000;
        // Covers the whole last day: 2024-03-31 becomes 2024-03-31 23:59:59.9999999.
        var bk = db.GetBankLines(0, from, to.AddDays(1).AddTicks(-1), limit: CashRowLimit);
        foreach (var l in bk)
        {
            var acc = accN.GetValueOrDefault(l.AccountId, "");
            var who = string.IsNullOrWhiteSpace(l.Counterparty) ? l.Description.Trim() : l.Counterparty.Trim();
            // A line with no deposit is treated as a withdrawal.
            var category = l.Deposit > 0 ? CatBankIn : CatBankOut;
            var unconfirmed = true;
            if (byBank.TryGetValue(l.Id, out var link))
            {
                // 대응을 지은 줄은 지급·수금으로만 보이게 한다 — 이중 가산 방지.
                unconfirmed = false;
                switch (link.RefKind)
                {
                    // If the linked record isn't loaded, the guard fails and the line falls to
                    // default, staying unconfirmed.
                    case "pay" when payById.TryGetValue(link.RefId, out var p):
                        category = p.Kind == "수금" ? CatCollect : CatPay;
                        who = partners.TryGetValue(p.PartnerId, out var pp) ? pp.Name : who;
                        break;
                    case "money" when moneyById.TryGetValue(link.RefId, out var m):
                        // 원장 분류로 붙인다.
                        category = MoneyCategory(m);
                        // A blank partner name keeps the bank counterparty.
                        if (m.PartnerName.Trim().Length > 0) who = m.PartnerName.Trim();
                        break;
                    case "payroll" when payrollById.TryGetValue(link.RefId, out var p):
                        category = SrcPayroll;
                        who = emps.TryGetValue(p.EmployeeId, out var e) ? e.Name : who;
                        break;
                    case "skip":   // 이자·옮김·계좌 입출금 — 손익에는 안 잡되, 줄이 사라져 보이지 않도록 적는다.
                        category = CatSkip;
                        break;
                    default:       // 대응 원장이 없으면 미확인 그대로.
                        unconfirmed = true;
                        break;
                }
            }
            rows.Add(new CashRow(l.At.Date, l.Deposit, l.Withdrawal, SrcBank, category, who,
                l.Description.Trim(), acc, "bank", l.Id, unconfirmed));
        }

        // 2) 거래처 수금·지급 — 결제수단이 상계인 것은 뺀다.
        foreach (var p in payById.Values.Where(p => p.Date.Date >= from && p.Date.Date <= to))
        {
            if (PaymentKinds.IsDiscount(p.Memo) || consumed.Contains(("pay", p.Id))) continue;  // 할인금 증빙·중복 방지
            var method = MethodOf(p.Memo);
            // An offset payment moves no cash, so it gets no cash row.
            if (method == "상계") continue;
            var who = partners.TryGetValue(p.PartnerId, out var pp) ? pp.Name : "(삭제된 거래처)";
            var isIn = p.Kind == "수금";
            // A bank-transfer payment with no linked bank line is flagged, since its bank line
            // should turn up.
            rows.Add(new CashRow(p.Date.Date, isIn ? p.Amount : 0, isIn ? 0 : p.Amount,
                SrcPartner, isIn ? CatCollect : CatPay, who, p.Memo, method, "pay", p.Id, method == "계좌이체"));
        }

        // 3) 지출·카드·수기 입출금
        foreach (var m in moneyById.Values.Where(m => m.Date.Date >= from && m.Date.Date <= to))
        {
            if (consumed.Contains(("money", m.Id))) continue;   // 통장 대응과 중복 방지
            // Only bank entries marked 입금 are inflows; expenses and card spending are always
            // outflows.
            var dep = m.Kind == "은행입출금" && m.PaymentMethod == "입금";
            var src = m.Kind switch { "카드지출" => SrcCard, "은행입출금" => SrcBank, _ => SrcExpense };
            rows.Add(new CashRow(m.Date.Date, dep ? m.Amount : 0, dep ? 0 : m.Amount,
                src, MoneyCategory(m), m.PartnerName, m.Memo,
                m.Kind == "은행입출금" ? "직접 적음" : m.PaymentMethod, "money", m.Id));
        }

        // 4) 월간 급여 — 저장된 실수령액(NetPay)을 실지급일(없으면 그 달 말일)에 나간 것으로 잡는다.
        foreach (var p in payrollById.Values)
        {
            var date = PayrollDate(p);
            // Zero net pay adds no row.
            if (date < from || date > to || p.NetPay == 0m) continue;
            if (consumed.Contains(("payroll", p.Id))) continue;
            var nm = emps.TryGetValue(p.EmployeeId, out var e) ? e.Name : "(삭제된 직원)";
            rows.Add(new CashRow(date, 0, p.NetPay, SrcPayroll, SrcPayroll, nm, p.Memo, "", "payroll", p.Id));
        }

        // 5) 추가 지급 내역(상여·수당 등)과 퇴직금 — 저장된 금액 그대로, 지급일에 잡는다.
        for (var year = from.Year; year <= to.Year; year++)
        {
            foreach (var r in db.GetPayItemsByYear(year))
            {
                // Items with an unparsable pay date are skipped.
                if (!DateTime.TryParse(r.PayDate, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d)) continue;
                if (d.Date < from || d.Date > to || r.Amount == 0m) continue;
                var nm = emps.TryGetValue(r.EmployeeId, out var e) ? e.Name : "(삭제된 직원)";
                rows.Add(new CashRow(d.Date, 0, r.Amount, SrcPayroll, r.Kind == "퇴직금" ? "퇴직금" : "급여(추가 지급)", nm, r.Kind + (r.Memo.Length > 0 ? " · " + r.Memo : ""), "", "payitem", r.Id));
            }
        }

        // Same-day rows put larger inflows first, then order by source with ordinal comparison, so
        // the order is stable whatever the culture.
        return rows.OrderBy(r => r.Date).ThenByDescending(r => r.In).ThenBy(r => r.Source, StringComparer.Ordinal).ToList();
    }

    /// <summary>원장 한 줄의 분류 — 지출은 계정과목, 카드는 '카드: 종류',
    /// 은행 입출금은 계정과목 또는 입금/출금(직접).</summary>
    internal static string MoneyCategory(MoneyRecord m) => m.Kind switch
    {
        "카드지출" => "카드: " + (string.IsNullOrWhiteSpace(m.Category) ? "기타" : m.Category.Trim()),
        "은행입출금" => string.IsNullOrWhiteSpace(m.Category) ? (m.PaymentMethod == "입금" ? "은행 입금(직접)" : "은행 출금(직접)") : m.Category.Trim(),
        _ => string.IsNullOrWhiteSpace(m.Category) ? "비용(분류 없음)" : m.Category.Trim(),
    };

    /// <summary>해당 연도 월간 집계 — 분류별 12개월 합계.</summary>
    internal static List<FlowLine> Monthly(AppDb db, int year)
    {
        var rows = Build(db, new DateTime(year, 1, 1), new DateTime(year, 12, 31));
        var map = new Dictionary<(string Category, bool IsIn), decimal[]>();
        foreach (var r in rows)
        {
            // A row with both amounts non-zero adds to both the inflow line and the outflow line.
            if (r.In != 0) Add(r.Category, true, r.Date.Month, r.In);
            if (r.Out != 0) Add(r.Category, false, r.Date.Month, r.Out);
        }
        return map.Select(kv => new FlowLine(kv.Key.Category, kv.Key.IsIn, kv.Value))
                  .OrderByDescending(l => l.IsIn).ThenByDescending(l => l.Total).ToList();
        void Add(string cat, bool isIn, int month, decimal v)
        {
            if (!map.TryGetValue((cat, isIn), out var m)) map[(cat, isIn)] = m = new decimal[12];
            // January goes in index 0.
            m[month - 1] += v;
        }
    }

    /// <summary>월간 집계 한 줄 — 분류 하나(입·출 구분) + 12개월 금액(1월이 [0]).</summary>
    internal sealed record FlowLine(string Category, bool IsIn, decimal[] Months)
    {
        public decimal Total => Months.Sum();
    }
}
