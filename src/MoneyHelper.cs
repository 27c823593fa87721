/*
 * Turns loose money text into review rows and then into saved records. The text can be pasted
 * messages, phone alerts, spreadsheet or bank-statement rows, AI scan results or a typed amount.
 * Parsing strips balances, times, dates and account numbers (Clean), picks the best amount
 * (AmountHits, FindAmount), reads the direction from in/out words and collects payer-name
 * candidates (Names). Classify then matches partners, spots expenses, card bills, cancellations
 * and repeats by fingerprint, and Suggest and Evaluate set the booked date, warnings and Include.
 * A Context from NewContext holds the database, today, active partners, remembered aliases, known
 * fingerprints and the closed-until date; Record adds to its Fingerprints and Aliases, so later
 * rows in the same session see earlier ones.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

static partial class MoneyHelper
{
    public const string InputManual = "직접 입력";
    public const string Expense = "지출";

    /// <summary>
    /// Accepts text only when it is a single line holding nothing but an amount, e.g. "4만2천원" gives
    /// m=4 and rest "2천" read as 2000, so 42000. The result must fall between 100 and
    /// 100,000,000,000 won, or the method returns false with amount 0.
    /// </summary>
    public static bool TryAmountOnly(string text, out decimal amount)
    {
        amount = 0;
        var one = (text ?? "").Trim();
        // Any line break means a whole message rather than a bare amount, so it is left to the
        // message parser.
        if (one.Length == 0 || one.Contains('\n')) return false;
        // Inner spaces and tabs are dropped so "4 만 6050" reads the same as "4만6050".
        one = one.Replace(" ", "").Replace("\t", "");
        if (one.EndsWith('원')) one = one[..^1];
        if (one.Length == 0) return false;
        decimal won;
        var man = one.IndexOf('만');   // 4만6050·2천300 도 이 자리에서 받는다
        if (man >= 0)
        {
            // The part before 만 must be a positive number, so "만" alone or "0만" is rejected.
            if (!TryParseWon(one[..man], out var m) || m <= 0) return false;
            var rest = one[(man + 1)..];
            var thou = 0m;
            // The part after 만 is optional, but if it is present and not a number the whole input
            // fails rather than being read as just the 만 part.
            if (rest.Length > 0 && !TryParseWon(rest, out thou)) return false;
            won = m * 10000 + thou;
        }
        else if (!TryParseWon(one, out won)) return false;
        // Outside 100 won to 100 billion won the text is treated as not an amount, which keeps
        // stray small counts or long ID numbers out.
        if (won < 100 || won > 100000000000m) return false;
        amount = won;
        return true;
    }
    public const string ExpenseKind = "비용";
    public const string ExpenseMemo = "입출금 도우미 직접 입력";

    /// <summary>
    /// Look-back window in days for ledger rows that AmountMatches compares against.
    /// </summary>
    private const int RecentDays = 60;
    /// <summary>
    /// The only payment methods an expense may carry; ToExpense and SaveExpense fall back to
    /// Transfer for anything else.
    /// </summary>
    internal static readonly string[] ExpenseMethods = ["계좌이체", "현금"];

    /// <summary>
    /// Scanned in order by GuessExpense, and the first word found in the raw text wins. The
    /// specific insurance words come before the generic "보험" for that reason. Each Prefer list is
    /// tried in order as a substring of the stored category names.
    /// </summary>
    private static readonly (string Word, string[] Prefer)[] ExpenseHints =
    [
        ("국민건강", ["4대보험", "보험"]),
        ("건강보험", ["4대보험", "보험"]),
        ("국민연금", ["4대보험", "보험", "연금"]),
        ("고용보험", ["4대보험", "보험"]),
        ("산재", ["4대보험", "보험"]),
        ("보험", ["보험"]),
        ("전기", ["전기", "공과금"]),
        ("수도", ["수도", "공과금"]),
        ("가스", ["가스", "공과금"]),
        ("관리비", ["관리비"]),
        ("통신", ["통신"]),
        ("월세", ["임차", "월세", "임대"]),
        ("임대료", ["임차", "월세", "임대"]),
        ("이자", ["이자"]),
        ("국세", ["세금", "세"]),
        ("지방세", ["세금", "세"]),
        ("부가세", ["세금", "세"]),
        ("원천세", ["세금", "세"]),
        ("렌탈", ["렌탈", "임차"]),
        ("리스", ["리스", "임차"]),
    ];

    /// <summary>
    /// Row kinds: collection and payment go to partner payments, Expense goes to expense records,
    /// and Skip rows are never recorded.
    /// </summary>
    public const string Collect = "수금";
    public const string Pay = "지급";
    public const string Skip = "제외"; // 넣지 않고 뺀 글

    /// <summary>
    /// Cash word followed within 20 characters by a settling verb; MethodOfText uses it to pick
    /// cash over transfer.
    /// </summary>
    private static readonly Regex CashWord = new("현금.{0,20}(입금|수금|지급|결제|받|줌|드림)", RegexOptions.Compiled);

    public const string Transfer = "계좌이체";
    public const string Card = "카드";
    public const string CashReceipt = "현금영수증";

    /// <summary>
    /// Payment methods offered for partner rows; LinkBank only tries to link rows whose method is
    /// Transfer.
    /// </summary>
    internal static readonly string[] Methods = [Transfer, "현금", Card, CashReceipt, "기타"];
    /// <summary>
    /// Input kinds are hashed into the fingerprint, so the same text from two different input kinds
    /// does not count as a repeat.
    /// </summary>
    public const string InputText = "글";
    public const string InputExcel = "엑셀";
    public const string InputCapture = "캡처";
    public const string InputPhone = "폰 알림";

    // 카드 승인 글 / 취소 글
    private static readonly Regex CardApproved =
        new("카드.{0,30}승인|승인.{0,30}카드", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Matched only when the method is already Card; a hit turns the row into Skip.
    /// </summary>
    private static readonly Regex CardCancelled =
        new("카드.{0,40}취소|취소.{0,40}카드", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Matches a line made up only of a sender or ad tag, with optional brackets, ignoring case.
    /// </summary>
    private static readonly Regex NoiseLine = new(
        @"^[\[\(]?\s*(web\s*발신|웹\s*발신|국외\s*발신|광고)\s*[\]\)]?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 날짜 제목에는 요일이 붙기도 한다.
    private static readonly Regex DateHeading = new(
        @"^[-=\s]*(\d{4})\s*[년.\-/]\s*(\d{1,2})\s*[월.\-/]\s*(\d{1,2})\s*일?\s*([월화수목금토일]요일)?[-=\s]*$",
        RegexOptions.Compiled);

    // 숫자가 돈이 아닌 곳 — 잔액·한도·수수료는 금액으로 읽지 않는다
    private static readonly Regex NotAmount = new(
        @"(잔액|잔고|누적|한도|수수료)\s*[:：]?\s*(금액)?\s*[\d,]+(\.\d+)?\s*원?",
        RegexOptions.Compiled);

    /// <summary>
    /// Dashed account numbers such as 123-45-6789 and masked runs such as ***1234. Clean removes
    /// them last, after dates are taken, because a dashed date like 2024-05-01 also fits this
    /// pattern.
    /// </summary>
    private static readonly Regex Account = new(@"\d{2,6}(-[\d*]+){2,}|\d*\*{2,}[\d*]*", RegexOptions.Compiled);
    /// <summary>
    /// Clock times are blanked before the date and amount search so "14:30" digits never become an
    /// amount.
    /// </summary>
    private static readonly Regex Time = new(@"(오전|오후)?\s*\d{1,2}:\d{2}(:\d{2})?", RegexOptions.Compiled);

    // 월 뒤에 붙는 말이 있을 때만 대금 월로 읽는다 — "4월12일"이 "4월 12"월로 읽히지 않게
    private static readonly Regex ForMonthWord =
        new(@"(?<!\d)(\d{1,2})\s*월\s*(분|치|달|대금|결제|미수|잔액)", RegexOptions.Compiled);

    /// <summary>
    /// A four-digit year with dot, dash, slash or Korean unit separators; TryDate rejects
    /// impossible values.
    /// </summary>
    private static readonly Regex FullDate =
        new(@"(?<!\d)(\d{4})\s*[-./년]\s*(\d{1,2})\s*[-./월]\s*(\d{1,2})\s*일?", RegexOptions.Compiled);
    /// <summary>
    /// Month-day forms take the current year in Clean and roll back a year when they land too far
    /// ahead.
    /// </summary>
    private static readonly Regex MonthDay = new(@"(?<!\d)(\d{1,2})\s*월\s*(\d{1,2})\s*일", RegexOptions.Compiled);
    /// <summary>
    /// The comma guards keep pieces of grouped numbers like "1,2/3" from being read as dates.
    /// </summary>
    private static readonly Regex SlashDate = new(@"(?<![\d,])(\d{1,2})[/\-](\d{1,2})(?![\d,])", RegexOptions.Compiled);

    /// <summary>
    /// 만 amounts with an optional decimal and 천 part: "4.5만" gives 45000, and "3만 2천원" gives 30000
    /// + 2000 = 32000.
    /// </summary>
    private static readonly Regex Manwon = new(@"(?<![\d,.])(\d[\d,]*(?:\.\d+)?)\s*만\s*(?:(\d+)\s*천)?\s*(?:원)?", RegexOptions.Compiled);
    /// <summary>
    /// Captures only the digits; AmountHits multiplies these hits by 1000 afterwards.
    /// </summary>
    private static readonly Regex Cheonwon = new(@"(?<![\d,.])(\d+)\s*천\s*원", RegexOptions.Compiled);
    /// <summary>
    /// Any digits ending in 원, commas allowed.
    /// </summary>
    private static readonly Regex Won = new(@"(?<![\d,.])(\d[\d,]*)\s*원", RegexOptions.Compiled);
    /// <summary>
    /// Grouped numbers without a unit get rank 1, below unit-marked amounts.
    /// </summary>
    private static readonly Regex Comma = new(@"(?<![\d,.])\d{1,3}(,\d{3})+(?![\d,])", RegexOptions.Compiled);
    /// <summary>
    /// Unmarked 4 to 9 digit numbers not starting with 0 (1000 to 999,999,999) get the lowest rank,
    /// 2.
    /// </summary>
    private static readonly Regex Bare = new(@"(?<![\d,.])[1-9]\d{3,8}(?![\d,])", RegexOptions.Compiled);

    /// <summary>
    /// Direction is In when an in-word appears before any out-word. Only past forms of 송금 and 이체
    /// count as out here.
    /// </summary>
    private static readonly Regex InWord = new("입금|수금|받았|받음|받은|들어왔|들어옴", RegexOptions.Compiled);
    private static readonly Regex OutWord = new("출금|지급|송금함|송금했|이체함|이체했|납부", RegexOptions.Compiled);
    /// <summary>
    /// Any transaction word; FindAmount measures distance from its first match and Names strips all
    /// of them.
    /// </summary>
    private static readonly Regex AnyWord = new("입금|수금|출금|지급|송금|이체|보냈|보냄|받았|받음|받은|들어왔|들어옴|납부|결제", RegexOptions.Compiled);

    /// <summary>
    /// Bracket contents are kept as a fallback name list when nothing else survives the stripping
    /// in Names.
    /// </summary>
    private static readonly Regex Bracket = new(@"\[([^\]]*)\]", RegexOptions.Compiled);
    /// <summary>
    /// Card issuers, bank and app names and alert words are removed from name candidates, ignoring
    /// case.
    /// </summary>
    private static readonly Regex Bank = new(
        "(?:삼성|현대|롯데|비씨|BC|KB|국민|신한|하나|우리|NH|농협|체크|신용)카드|승인"
        + "|농협|NH|국민|KB|신한|하나|우리|기업|IBK|카카오뱅크|카카오|토스뱅크|토스|케이뱅크"
        + "|새마을금고|새마을|신협|우체국|수협|SC제일|제일|부산|대구|경남|광주|전북|제주"
        + "|은행|뱅크|스마트뱅킹|알림",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Everyday transaction and politeness words removed so they are not taken as payer names.
    /// </summary>
    private static readonly Regex Filler = new(
        "타행|당행|계좌|입금자|보낸분|받는분|보낸이|받는이|거래|내역|금액|대금|전자금융|인터넷|모바일"
        + "|오늘|어제|했습니다|했어요|했음|합니다|드렸습니다|드립니다|드림|완료|처리|부탁|감사|확인|해주세요|했고요|입니다",
        RegexOptions.Compiled);

    /// <summary>
    /// Strips one trailing honorific or particle from a token, e.g. "가나다님이" becomes "가나다".
    /// </summary>
    private static readonly Regex NameTail = new("(님이|님께서|님께|님|에서|으로부터|로부터|에게)$", RegexOptions.Compiled);

    /// <summary>
    /// Marks text as an expense only when no partner matched and money is not coming in. It also
    /// stops MethodOfText from calling card-bill text a card purchase.
    /// </summary>
    private static readonly Regex ExpenseWord = new(
        "카드대금|카드값|보험료?|통신비|관리비|월세|임대료|공과금|전기요금|수도요금|가스요금|대출이자|이자|국세|지방세"
        + "|4대보험|ATM|자동출금|국민건강|건강보험|국민연금|고용보험|산재보험|원천세|부가세|렌탈|리스료",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A subset of the expense words; these rows become Skip because card bills are tracked
    /// elsewhere.
    /// </summary>
    private static readonly Regex CardBill = new("카드대금|카드값|카드결제대금", RegexOptions.Compiled);

    /// <summary>
    /// Snapshot shared by every call in one session. ById and Partners hold active partners only,
    /// so aliases pointing at inactive partners are ignored. Record adds to Fingerprints and
    /// Aliases as it saves. A null ClosedUntil means no period is closed.
    /// </summary>
    internal sealed class Context
    {
        public required AppDb Db;
        public required DateTime Today;
        public required List<Partner> Partners;
        public required Dictionary<long, Partner> ById;
        public required Dictionary<string, long> Aliases;
        public required HashSet<string> Fingerprints;
        public DateTime? ClosedUntil;
    }

    /// <summary>
    /// Accumulator for cutting pasted text into message blocks; FlushBlock turns the current block
    /// into an item or an unread entry.
    /// </summary>
    private struct BlockState
    {
        public List<string> block;
        public DateTime? context;
        public DateTime today;
        public List<MoneyParsed> items;
        public List<string> unread;
        public bool blockHasAmount;
    }

    /// <summary>
    /// Text being searched plus the hits found so far, passed by ref so AddHits can append.
    /// </summary>
    private struct HitState
    {
        public string s;
        public List<AmountHit> hits;
    }

    /// <summary>
    /// Reads digits and commas only, with an optional trailing 천 that multiplies by 1000: "2,500"
    /// gives 2500 and "3천" gives 3000. Signs, decimal points, a leading comma or an empty remainder
    /// such as a bare "천" all fail with value 0.
    /// </summary>
    internal static bool TryParseWon(string part, out decimal value)
    {
        value = 0;
        var un = 1m;
        if (part.EndsWith('천')) { part = part[..^1]; un = 1000; }
        if (part.Length == 0 || part.Any(ch => !char.IsAsciiDigit(ch) && ch != ',') || part.StartsWith(','))
            return false;
        if (!decimal.TryParse(part.Replace(",", ""), NumberStyles.None, CultureInfo.InvariantCulture, out var x))
            return false;
        value = x * un;
        return true;
    }

    /// <summary>
    /// Parses the joined block with the last seen heading date as the fallback date. It always
    /// clears the block afterwards, so a failed parse never leaks lines into the next block.
    /// </summary>
    private static void FlushBlock(ref BlockState a)
    {
        if (a.block.Count > 0)
        {
            var text = string.Join("\n", a.block);
            var item = ParseMessage(text, a.context, a.today, InputText, "");
            if (item is not null) a.items.Add(item);
            else if (Regex.IsMatch(text, @"\d") || AnyWord.IsMatch(text)) a.unread.Add(text);   // 숫자·거래 단서가 있는데 못 읽은 글
        }
        a.block.Clear();
        a.blockHasAmount = false;
    }

    /// <summary>
    /// Rank 0 is unit-marked (만, 천, 원), 1 is comma-grouped and 2 is bare digits. Index and Length
    /// are used for overlap checks and for cutting amounts out of name text.
    /// </summary>
    private readonly record struct AmountHit(decimal Value, int Index, int Length, int Rank);

    /// <summary>
    /// Returns 0 when the text does not parse; AmountHits drops zero-valued hits, so a failed parse
    /// simply disappears.
    /// </summary>
    internal static decimal ParseNumber(string t)
        => decimal.TryParse(t.Replace(",", ""), NumberStyles.Number,
                            CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Adds a match only if it overlaps no earlier hit, so the call order in AmountHits sets
    /// priority. With "50,000원", Won takes it first and the Comma match over "50,000" is skipped.
    /// </summary>
    private static void AddHits(Regex re, int rank, int group, ref HitState a)
    {
        foreach (Match m in re.Matches(a.s))
            if (!a.hits.Any(h => m.Index < h.Index + h.Length && h.Index < m.Index + m.Length))
                a.hits.Add(new AmountHit(ParseNumber(m.Groups[group].Value), m.Index, m.Length, rank));
    }

    /// <summary>
    /// Offers partners whose open balance equals the amount (rank 0) or who had a ledger row of
    /// that amount in the last 60 days (rank 1). It keeps one match per partner and returns at most
    /// 8, best rank first, then newest day, then name.
    /// </summary>
    public static List<MoneyAmountMatch> AmountMatches(Context c, decimal amount)
    {
        var found = new Dictionary<long, MoneyAmountMatch>();
        void Add(MoneyAmountMatch m)
        {
            // A partner's entry is replaced only by a better rank or, at equal rank, a later day.
            if (!found.TryGetValue(m.Partner.Id, out var x) || m.Rank < x.Rank || m.Rank == x.Rank && m.Day > x.Day)
                found[m.Partner.Id] = m;
        }

        (TransactionKind Tx, PartnerKind Kind, string Side, string Label)[] sides =
        [
            (TransactionKind.Sale, PartnerKind.Store, Collect, "미수"),
            (TransactionKind.Purchase, PartnerKind.Supplier, Pay, "미지급"),
        ];
        foreach (var (tx, partnerKind, side, label) in sides)
        {
            // Balance is opening plus charges minus paid, totalled from today to today, and must
            // equal the amount exactly.
            foreach (var (id, totals) in PartnerStatementRenderer.BulkTotals(c.Db, tx, c.Today, c.Today))
            {
                if (c.ById.TryGetValue(id, out var partner) && partner.Kind == partnerKind
                    && totals.OpeningBalance + totals.TotalCharges - totals.TotalPaid == amount)
                    Add(new MoneyAmountMatch(partner, side, label + " 잔액과 같음", 0, c.Today));
            }

            // Ledger rows carry a name, not an id, so only names that are unique within the
            // partner kind can be mapped back; duplicate names are skipped as ambiguous.
            var byName = c.Partners
                .Where(p => p.Kind == partnerKind)
                .GroupBy(p => p.Name.Trim(), StringComparer.Ordinal)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            foreach (var ledger in c.Db.GetLedgerRows(tx, null, c.Today.AddDays(-RecentDays), c.Today, null))
            {
                if (ledger.TotalAmount == amount && byName.TryGetValue(ledger.PartnerName.Trim(), out var named))
                    Add(new MoneyAmountMatch(named, side,
                        ledger.Date.ToString("M/d", CultureInfo.InvariantCulture) + " " + (side == Collect ? "명세표" : "매입") + " 금액과 같음",
                        1, ledger.Date.Date));
            }
        }
        // Rank ascending, then most recent day, then name in the current culture's order.
        return found.Values
            .OrderBy(m => m.Rank)
            .ThenByDescending(m => m.Day)
            .ThenBy(m => m.Partner.Name, StringComparer.CurrentCulture)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Builds a row for a typed amount. A given partner's kind overrides the kind argument. The
    /// synthetic text includes the time to the second, so each entry gets its own fingerprint
    /// unless two equal amounts are typed in the same second.
    /// </summary>
    public static MoneyHelperRow ManualRow(Context c, decimal amount, string kind, Partner? partner, DateTime now)
    {
        if (partner is not null)
            kind = partner.Kind == PartnerKind.Supplier ? Pay : Collect;
        var parsed = new MoneyParsed($"{InputManual} {UiHelpers.Money(amount)}원 ({now:M/d HH:mm:ss})", [],
            kind == Pay ? MoneyDirection.Out : MoneyDirection.In, amount, c.Today, null, InputManual, "", "");
        // Goes through Classify so the row gets the same fingerprint, date and warnings as parsed
        // input; kind and method are then forced.
        var row = Classify(c, [parsed])[0];
        row.Kind = kind;
        row.Method = Transfer;
        if (partner is not null)
        {
            // ForgetWho stops Record from storing an alias for the synthetic Who text.
            row.PartnerPicked = true;
            row.ForgetWho = true;
            Connect(c, row, partner);
        }
        else
        {
            Refresh(c, row);
            // Without a partner the row stays excluded until one is picked, whatever Classify
            // decided.
            row.Include = false;
            row.Judge = "거래처를 선택해 주세요" + (row.Judge.Length > 0 ? " · " + row.Judge : "");
        }
        // The manual-input label always leads the judge text, after any partner prompt has been
        // put in front.
        row.Judge = InputManual + (row.Judge.Length > 0 ? " · " + row.Judge : "");
        return row;
    }

    /// <summary>
    /// Finds the most recent expense within 400 days with exactly this amount and a non-blank
    /// category, breaking ties by the higher Id; null when none.
    /// </summary>
    public static MoneyRecord? ExpenseGuess(AppDb db, decimal amount, DateTime today)
        => db.GetMoneyRecords(ExpenseKind, today.AddDays(-400), today)
             .Where(r => r.Amount == amount && r.Category.Trim().Length > 0)
             .OrderByDescending(r => r.Date)
             .ThenByDescending(r => r.Id)
             .FirstOrDefault();

    /// <summary>
    /// Leaves an existing category alone. It first copies category, place and an allowed method
    /// from a past expense of the same amount. Failing that, it picks a category from the first
    /// hint word found in the raw text, and finally uses the payer name as the place.
    /// </summary>
    public static void GuessExpense(Context c, MoneyHelperRow row)
    {
        if (row.ExpenseCategory.Length > 0) return;
        if (row.Amount > 0 && ExpenseGuess(c.Db, row.Amount, c.Today) is { } last)
        {
            row.ExpenseCategory = last.Category.Trim();
            row.ExpenseWhere = last.PartnerName.Trim();
            if (ExpenseMethods.Contains(last.PaymentMethod)) row.Method = last.PaymentMethod;
            return;
        }

        var cats = ExpenseLists.CategoryItems(c.Db, ExpenseKind);
        foreach (var (word, prefer) in ExpenseHints)
        {
            // The loop stops at the first hint word found, even when none of its preferred
            // categories exist, so a later hint is never tried.
            if (!row.Raw.Contains(word, StringComparison.Ordinal)) continue;
            var pick = prefer
                .Select(n => cats.FirstOrDefault(x => x.Contains(n, StringComparison.Ordinal)))
                .FirstOrDefault(x => x is not null);
            if (pick is not null) row.ExpenseCategory = pick;
            break;
        }
        if (row.ExpenseWhere.Length == 0 && row.Who.Length > 0)
            row.ExpenseWhere = row.Who;
    }

    /// <summary>
    /// Turns a row into an expense: the partner is cleared and an unknown method falls back to
    /// Transfer. A row moved to a month end is set back to its actual date. Refresh with recheck
    /// then recomputes warnings and Include.
    /// </summary>
    public static void ToExpense(Context c, MoneyHelperRow row, string category, string where, string method)
    {
        row.Kind = Expense;
        row.PartnerId = 0;
        row.PartnerName = "";
        row.ExpenseCategory = (category ?? "").Trim();
        row.ExpenseWhere = (where ?? "").Trim();
        row.Method = ExpenseMethods.Contains(method) ? method : Transfer;
        if (row.Moved) SetBooked(row, row.ActualDate);
        Refresh(c, row, recheck: true);
    }

    /// <summary>
    /// True when an expense of the same amount is already stored on that day; Evaluate treats it as
    /// a hard stop.
    /// </summary>
    public static bool SameDayExpense(AppDb db, decimal amount, DateTime day)
        => db.GetMoneyRecords(ExpenseKind, day.Date, day.Date).Any(r => r.Amount == amount);

    /// <summary>
    /// Saves one expense record and remembers its category. It throws InvalidOperationException
    /// when the category is blank; Record catches that and reports the message.
    /// </summary>
    public static long SaveExpense(AppDb db, decimal amount, string category, string where, string method, DateTime day)
    {
        var cat = (category ?? "").Trim();
        if (cat.Length == 0) throw new InvalidOperationException("분류를 선택해 주세요.");
        var how = ExpenseMethods.Contains(method) ? method : Transfer;
        var id = db.SaveMoneyRecord(new MoneyRecord(0, ExpenseKind, day.Date, cat, (where ?? "").Trim(), amount, how, ExpenseMemo, "", "", 0, ""));
        ExpenseLists.Remember(db, ExpenseKind, cat);
        return id;
    }

    /// <summary>
    /// Parses a phone alert with the alert's date as today. Items without a date take that date.
    /// The rows are classified and queued, and a status string comes back in every case, even when
    /// nothing was found.
    /// </summary>
    public static string AcceptPhoneAlert(AppDb db, string text, string src, DateTime at)
    {
        if (string.IsNullOrWhiteSpace(text)) return "알림 글 보관 기한이 지나 지워졌습니다";
        var items = ParseText(text, at.Date).Item1;
        if (items.Count == 0) return "입출금 도우미 · 금액을 찾지 못함";
        items = items.Select(i => i with { InputKind = InputPhone, Date = i.Date ?? at.Date }).ToList();
        var rows = Classify(NewContext(db, DateTime.Today), items);
        // The source label is appended only when non-blank and not already in the judge text, so
        // it never appears twice.
        foreach (var row in rows.Where(r => src.Trim().Length > 0 && !r.Judge.Contains(src.Trim(), StringComparison.Ordinal)))
            row.Judge = (row.Judge.Length > 0 ? row.Judge + " · " : "") + "📱 " + src.Trim();
        AddQueueRows(db, rows, DateTime.Now);
        return $"입출금 도우미 · {rows.Count}줄";
    }

    /// <summary>
    /// Every row is queued. One whose fingerprint is already in the queue is warned and excluded
    /// first, and the Contains check keeps the prefix from being added twice.
    /// </summary>
    internal static void AddQueueRows(AppDb db, List<MoneyHelperRow> rows, DateTime now)
    {
        var queued = db.GetMoneyQueueFingerprints();
        foreach (var row in rows)
        {
            if (queued.Contains(row.Fingerprint) && !row.Judge.Contains("이미 넣은 글", StringComparison.Ordinal))
            {
                row.Warn = true;
                row.Include = false;
                row.Judge = "⚠ 이미 넣은 글 · " + row.Judge;
            }
            db.AddMoneyQueueRow(row, now);
        }
    }

    /// <summary>
    /// Order matters here. Balances, fees and times go first so they can't become amounts. Then a
    /// billing-month word, then one date, then yesterday/today, and account numbers last. The
    /// returned text is what amount and name search see.
    /// </summary>
    private static (string Text, DateTime? Date, DateTime? ForMonth) Clean(string raw, DateTime? today = null)
    {
        var now = today ?? DateTime.Today;
        var s = NotAmount.Replace(raw, " ");
        s = Time.Replace(s, " ");

        DateTime? forMonth = null;
        var fm = ForMonthWord.Match(s);
        if (fm.Success && int.TryParse(fm.Groups[1].Value, out var month) && month >= 1 && month <= 12)
        {
            var first = new DateTime(now.Year, month, 1);
            // A billing month still ahead of today belongs to last year: on 2/10, "12월분" gives
            // this year's 12/1, which is later than today, so it becomes the previous year's 12/1.
            forMonth = first > now ? first.AddYears(-1) : first;
            s = ForMonthWord.Replace(s, " ");
        }

        DateTime? date = null;
        var full = FullDate.Match(s);
        if (full.Success && TryDate(full.Groups[1].Value, full.Groups[2].Value, full.Groups[3].Value, out var d))
        {
            date = d;
            // Only the first date found is removed; a second date stays in the text.
            s = FullDate.Replace(s, " ", 1);
        }
        else
        {
            foreach (var re in new[] { MonthDay, SlashDate })
            {
                var m = re.Match(s);
                if (m.Success && TryDate(now.Year.ToString(CultureInfo.InvariantCulture), m.Groups[1].Value, m.Groups[2].Value, out var md))
                {
                    // A date more than a day ahead rolls back a year: on 1/5, "12/28" gives this
                    // year's 12/28, which is after 1/6, so it becomes last year's.
                    date = md > now.AddDays(1) ? md.AddYears(-1) : md;
                    s = re.Replace(s, " ", 1);
                    break;
                }
            }
        }

        // Relative words count only when no explicit date was found, and yesterday is checked
        // before today.
        if (date is null && s.Contains("어제", StringComparison.Ordinal)) date = now.Date.AddDays(-1);
        else if (date is null && s.Contains("오늘", StringComparison.Ordinal)) date = now.Date;

        s = Account.Replace(s, " ");
        return (s, date, forMonth);
    }

    /// <summary>
    /// Years 2000 to 2100 and real calendar days only, so "2/30" or a four-digit account number
    /// read as a year fails.
    /// </summary>
    private static bool TryDate(string y, string m, string d, out DateTime date)
    {
        date = default;
        if (int.TryParse(y, out var year) && int.TryParse(m, out var month) && int.TryParse(d, out var day)
            && month >= 1 && month <= 12 && day >= 1 && year >= 2000 && year <= 2100
            && day <= DateTime.DaysInMonth(year, month))
        {
            date = new DateTime(year, month, day);
            return date != default;
        }
        return false;
    }

    /// <summary>
    /// Collects candidate amounts in priority order: 만 forms, then 천원, then 원, then comma-grouped,
    /// then bare numbers. Overlap checks in AddHits keep each span counted once.
    /// </summary>
    private static List<AmountHit> AmountHits(string s)
    {
        var a = new HitState { s = s, hits = [] };
        foreach (Match m in Manwon.Matches(a.s))
        {
            var value = ParseNumber(m.Groups[1].Value) * 10000
                        + (m.Groups[2].Success ? ParseNumber(m.Groups[2].Value) * 1000 : 0);
            a.hits.Add(new AmountHit(value, m.Index, m.Length, 0));
        }
        AddHits(Cheonwon, 0, 1, ref a);
        // Cheonwon hits were stored as their digit count. Rank-0 spans that match the 천원 pattern
        // and contain no 만 are scaled now, e.g. "5천원" goes from 5 to 5000. 만 hits already include
        // their 천 part.
        for (var i = a.hits.Count - 1; i >= 0; i--)
        {
            var h = a.hits[i];
            if (h.Rank != 0) continue;
            var part = a.s.Substring(h.Index, h.Length);
            if (Cheonwon.IsMatch(part) && !part.Contains('만'))
                a.hits[i] = h with { Value = h.Value * 1000 };
        }
        AddHits(Won, 0, 1, ref a);
        AddHits(Comma, 1, 0, ref a);
        AddHits(Bare, 2, 0, ref a);
        return a.hits.Where(h => h.Value > 0).ToList();
    }

    /// <summary>
    /// The lowest rank wins; ties go to the hit closest to the first transaction word, or to the
    /// start when there is none. In "1,000 ... 입금 25,000" both are rank 1, and 25,000 sits nearer
    /// the word.
    /// </summary>
    private static AmountHit? FindAmount(string s)
    {
        var hits = AmountHits(s);
        if (hits.Count == 0) return null;
        var a = AnyWord.Match(s);
        var at = a.Success ? a.Index : 0;
        return hits.OrderBy(h => h.Rank).ThenBy(h => Math.Abs(h.Index - at)).First();
    }

    /// <summary>
    /// Returns null when no amount is found. The date falls back to the block's context date. Names
    /// and direction are read from the cleaned text, while the original raw text is kept for
    /// display and the fingerprint.
    /// </summary>
    private static MoneyParsed? ParseMessage(string raw, DateTime? context, DateTime today,
                                             string inputKind, string filePath)
    {
        var (cleaned, date, forMonth) = Clean(raw, today);
        var amount = FindAmount(cleaned);
        if (amount is null) return null;

        var inWord = InWord.Match(cleaned);
        var outWord = OutWord.Match(cleaned);
        // Direction is Unknown only when neither an in-word nor an out-word appears.
        var dir = inWord.Success && (!outWord.Success || inWord.Index < outWord.Index) ? MoneyDirection.In
                : outWord.Success ? MoneyDirection.Out
                : MoneyDirection.Unknown;

        return new MoneyParsed(raw, Names(cleaned), dir, amount.Value.Value, date ?? context, forMonth,
                               inputKind, filePath, "");
    }

    // 입금자 후보 — [] 안은 보낸 분
    private static List<string> Names(string text)
    {
        // Bracket contents of at least two characters are used only when nothing survives the
        // stripping below.
        var fromBracket = Bracket.Matches(text).Select(m => m.Groups[1].Value.Trim()).Where(x => x.Length >= 2).ToList();
        var s = Bracket.Replace(text, " ");
        // Amounts are cut from the end backwards so earlier indexes stay valid; a space goes in so
        // neighbouring words do not merge into one name.
        foreach (var h in AmountHits(s).OrderByDescending(h => h.Index))
            s = s.Remove(h.Index, h.Length).Insert(h.Index, " ");
        s = AnyWord.Replace(s, " ");
        s = Bank.Replace(s, " ");
        s = Filler.Replace(s, " ");
        // Tokens are split on spaces and punctuation. Tokens shorter than two characters or made
        // only of digits and asterisks are dropped, and repeats are removed in first-seen order.
        var names = Regex.Split(s, @"[\s,.:;!?~()'""“”‘’·/\-]+")
                         .Select(t => NameTail.Replace(t.Trim(), ""))
                         .Where(t => t.Length >= 2 && !t.All(c => char.IsDigit(c) || c == '*'))
                         .Distinct().ToList();
        return names.Count > 0 ? names : fromBracket;
    }

    /// <summary>
    /// A file not recognised as a bank statement has each row's non-blank cells joined, with rows
    /// separated by blank lines, and is parsed as text. For a statement, each row with a deposit or
    /// withdrawal becomes one item, and BankFile is set so Record can import and link it.
    /// </summary>
    public static (List<MoneyParsed> Items, List<string> Skipped) ReadFile(string path, DateTime today)
    {
        var bank = BankStatement.Read(path);
        if (bank.HeaderRow < 0)
        {
            var lines = TabularReader.Read(path)
                .Select(r => string.Join(" ", r.Where(c => !string.IsNullOrWhiteSpace(c))));
            var (parsed, skipped) = ParseText(string.Join("\n\n", lines), today);
            return (parsed.Select(i => i with { InputKind = InputExcel, FilePath = path }).ToList(), skipped);
        }

        var items = new List<MoneyParsed>();
        foreach (var r in bank.Rows)
        {
            // Rows with no money movement, such as balance-only lines, are skipped.
            if (r.Deposit <= 0 && r.Withdrawal <= 0) continue;
            // The counterparty is the payer name; the description stands in when it is blank.
            var who = r.Counterparty.Trim().Length > 0 ? r.Counterparty.Trim() : r.Description.Trim();
            var memo = string.Join(" ", new[] { r.Description, r.Memo }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // A row with both columns filled is read as a deposit.
            var amountText = r.Deposit > 0
                ? "입금 " + r.Deposit.ToString("#,0", CultureInfo.InvariantCulture)
                : "출금 " + r.Withdrawal.ToString("#,0", CultureInfo.InvariantCulture);
            // Date and time go into the raw text so two same-amount lines from one statement get
            // different fingerprints.
            var raw = $"{r.At:yyyy-MM-dd HH:mm} {who} {amountText} {memo}".Trim();
            items.Add(new MoneyParsed(raw, who.Length > 0 ? [who] : [],
                r.Deposit > 0 ? MoneyDirection.In : MoneyDirection.Out,
                r.Deposit > 0 ? r.Deposit : r.Withdrawal, r.At.Date,
                Clean(memo, today).ForMonth, InputExcel, path, path));
        }
        return (items, []);
    }

    // AI 읽기(Gemini) 결과를 입출금 도우미 행으로 바꾼다
    public static List<MoneyParsed> FromAi(GeminiScanResult result, string inputKind, string filePath, DateTime today)
    {
        var items = new List<MoneyParsed>();
        foreach (var row in result.Items)
        {
            if (row.Amount <= 0) continue;
            var raw = row.Memo.Trim().Length > 0 ? row.Memo.Trim() : $"{row.Name} {row.Unit} {row.Amount:#,0}".Trim();
            var dir = row.Unit.Contains("입금", StringComparison.Ordinal)
                ? MoneyDirection.In
                : row.Unit.Contains("출금", StringComparison.Ordinal) ? MoneyDirection.Out : MoneyDirection.Unknown;
            var date = DateTime.TryParse(row.Spec, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) && d <= today.AddDays(1) ? d.Date : (DateTime?)null;
            items.Add(new MoneyParsed(raw, row.Name.Trim().Length > 0 ? [row.Name.Trim()] : [],
                dir, row.Amount, date, Clean(raw, today).ForMonth, inputKind, filePath, ""));
        }
        return items;
    }

    /// <summary>
    /// Loads active partners only and keeps today's date without its time; aliases, fingerprints
    /// and the closed date are read once here and then changed in memory.
    /// </summary>
    public static Context NewContext(AppDb db, DateTime today)
    {
        var partners = db.GetPartners(null).Where(p => p.IsActive).ToList();
        return new Context
        {
            Db = db,
            Today = today.Date,
            Partners = partners,
            ById = partners.ToDictionary(p => p.Id),
            Aliases = db.GetMoneyHelperAliases(),
            Fingerprints = db.GetPaymentFingerprints(),
            ClosedUntil = db.GetLedgerClosedUntil(),
        };
    }

    internal static string AliasKey(string who) => PartnerMatch.Core(who);

    // 기억한 짝 우선
    public static bool ApplyAlias(Context c, MoneyHelperRow row)
    {
        var key = AliasKey(row.Who);
        if (row.PartnerId > 0 || key.Length < 2) return false;
        if (!c.Aliases.TryGetValue(key, out var id) || !c.ById.TryGetValue(id, out var p)) return false;
        Connect(c, row, p);
        row.Judge = $"지난번에 선택한 거래처(입금자 {row.Who})" + (row.Judge.Length > 0 ? " · " + row.Judge : "");
        return true;
    }

    /// <summary>
    /// Skip and Expense rows switch to Pay or Collect by the partner's kind; any other kind is kept
    /// even if it mismatches, and Evaluate then flags it.
    /// </summary>
    public static void Connect(Context c, MoneyHelperRow row, Partner partner)
    {
        row.PartnerId = partner.Id;
        row.PartnerName = partner.Name;
        if (row.Kind is Skip or Expense)
            row.Kind = partner.Kind == PartnerKind.Supplier ? Pay : Collect;
        Refresh(c, row, recheck: true);
    }

    /// <summary>
    /// A remembered alias wins at once with score -1. Otherwise the lowest name score over all
    /// partners and names wins, where 9 means no match, and a representative-name match counts as
    /// 1. A partner is returned only when exactly one remains; otherwise the count of tied
    /// candidates is returned.
    /// </summary>
    private static (Partner? Partner, int Score, int Count, string Shown) MatchPartner(
        Context c, IReadOnlyList<string> names, MoneyDirection direction)
    {
        // 기억한 짝이 먼저
        foreach (var name in names)
            if (c.Aliases.TryGetValue(AliasKey(name), out var id) && c.ById.TryGetValue(id, out var p))
                return (p, -1, 1, name);

        var kind = direction == MoneyDirection.Out ? PartnerKind.Supplier
                 : direction == MoneyDirection.In ? PartnerKind.Store : (PartnerKind?)null;

        var best = 9;
        var hits = new List<(Partner Partner, string Name)>();
        foreach (var p in c.Partners)
            foreach (var name in names)
            {
                var score = BankMatcher.NameScore(name, p.Name);
                // 대표자 이름으로 들어온 돈도 그 거래처로 본다
                if (score == 9 && p.Representative.Trim().Length >= 2 && PartnerMatch.Core(p.Representative) == PartnerMatch.Core(name))
                    score = 1;
                // A better score restarts the list; equal scores below 9 add to it, so e.g. two
                // partners at score 1 give count 2 and no partner.
                if (score < best) { best = score; hits.Clear(); }
                if (score == best && score < 9) hits.Add((p, name));
            }

        // 방향이 적혀 있으면 같은 종류 거래처만 남긴다
        if (kind is not null && hits.Any(h => h.Partner.Kind == kind))
            hits = hits.Where(h => h.Partner.Kind == kind).ToList();

        // Distinct ids, because one partner can hit through several names.
        var count = hits.Select(h => h.Partner.Id).Distinct().Count();
        // Shows the name that matched, or the first candidate when nothing matched.
        var shown = hits.FirstOrDefault().Name ?? names.FirstOrDefault() ?? "";
        return count == 1 ? (hits[0].Partner, best, 1, shown) : (null, best, count, shown);
    }

    /// <summary>
    /// Whitespace is removed so reflowed text hashes the same, and the input kind is prefixed. The
    /// first 32 hex characters of the SHA-256 digest are kept.
    /// </summary>
    public static string FingerprintOf(string raw, string inputKind)
    {
        var normalized = Regex.Replace(raw ?? "", @"\s+", "");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inputKind + "|" + normalized)))[..32];
    }

    /// <summary>
    /// Cash receipt is checked first because its text also contains the cash word. Card applies
    /// unless the text looks like an expense such as a card bill. Otherwise it is cash when a cash
    /// phrase appears, else transfer.
    /// </summary>
    internal static string MethodOfText(string raw)
    {
        if (raw.Contains(CashReceipt, StringComparison.Ordinal)) return CashReceipt;
        if (raw.Contains(Card, StringComparison.Ordinal) && !ExpenseWord.IsMatch(raw)) return Card;
        return CashWord.IsMatch(raw) ? "현금" : Transfer;
    }

    public static List<MoneyHelperRow> Classify(Context c, IEnumerable<MoneyParsed> items)
    {
        var rows = new List<MoneyHelperRow>();
        // Catches repeats inside this one batch as well as those already stored in the context.
        var seenInBatch = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var method = MethodOfText(item.Raw);
            // 방향이 없는 카드 승인 글은 나간 돈이다
            var parsedMsg = item.Direction == MoneyDirection.Unknown
                            && method == Card
                            && CardApproved.IsMatch(item.Raw)
                ? item with { Direction = MoneyDirection.Out }
                : item;
            var (partner, score, cnt, shown) = MatchPartner(c, parsedMsg.Names, parsedMsg.Direction);
            // Items without a date use today; the judge text notes that below.
            var date = (parsedMsg.Date ?? c.Today).Date;

            var row = new MoneyHelperRow
            {
                Who = shown,
                Method = method,
                Amount = parsedMsg.Amount,
                ActualDate = date,
                BookedDate = date,
                Raw = parsedMsg.Raw,
                InputKind = parsedMsg.InputKind,
                FilePath = parsedMsg.FilePath,
                BankFile = parsedMsg.BankFile,
                Fingerprint = FingerprintOf(parsedMsg.Raw, parsedMsg.InputKind),
            };

            // Unknown direction defaults to collection unless a matched partner's kind says
            // otherwise.
            row.Kind = parsedMsg.Direction == MoneyDirection.Out ? Pay : Collect;
            if (parsedMsg.Direction == MoneyDirection.Unknown && partner is not null)
                row.Kind = partner.Kind == PartnerKind.Supplier ? Pay : Collect;
            if (partner is not null)
            {
                row.PartnerId = partner.Id;
                row.PartnerName = partner.Name;
            }

            // Expense detection applies only when no partner matched and money is not known to be
            // coming in.
            var isExpense = partner is null && parsedMsg.Direction != MoneyDirection.In && ExpenseWord.IsMatch(parsedMsg.Raw);
            var isCardBill = isExpense && CardBill.IsMatch(parsedMsg.Raw);
            if (isCardBill)
            {
                // 카드대금은 카드지출에서 관리하므로 제외로 둔다
                row.Kind = Skip;
            }
            else if (isExpense)
            {
                row.Kind = Expense;
                GuessExpense(c, row);
            }

            var isCancelled = method == Card && CardCancelled.IsMatch(parsedMsg.Raw);
            if (isCancelled) row.Kind = Skip;

            // HashSet.Add returns false for a fingerprint already seen earlier in this batch.
            var duplicated = !seenInBatch.Add(row.Fingerprint) || c.Fingerprints.Contains(row.Fingerprint);

            // Suggest must run before Evaluate, which reads the booked date and whether the row
            // was moved.
            Suggest(c, row, parsedMsg.ForMonth);
            var (hardStop, judge) = Evaluate(c, row);
            var judge2 = new List<string>();
            if (isCardBill) judge2.Add("카드대금 · 카드지출에서 관리");
            else if (isExpense) judge2.Add("비용으로 보임");
            if (isCancelled) judge2.Add("카드 취소로 보임");
            if (partner is null && !isExpense) judge2.Add(cnt > 1 ? $"후보 {cnt}곳 · 거래처를 선택해 주세요" : "거래처를 선택해 주세요");
            if (partner is not null && score == 2) judge2.Add("이름 일부만 같음");
            if (partner is not null && score == -1) judge2.Add(shown.Length > 0 ? $"지난번 선택 거래처(입금자 {shown})" : "지난번 선택 거래처");
            else if (partner is not null && partner.Representative.Trim().Length >= 2
                     && AliasKey(partner.Representative) == AliasKey(shown))
                judge2.Add("대표자 이름으로 입금");
            if (parsedMsg.Direction == MoneyDirection.Unknown) judge2.Add("입금·출금이 안 적힘");
            if (parsedMsg.Date is null) judge2.Add("날짜가 없어 오늘로");
            if (duplicated) judge2.Add("⚠ 이미 넣은 글");

            row.Warn = hardStop || duplicated;
            row.Judge = string.Join(" · ", judge2.Concat(judge.Length > 0 ? new[] { judge } : []));

            // Card bills are never included. Expenses need a category, a date, no warning and no
            // cancellation. Partner rows also need a unique partner with score 1 or better, a
            // known direction, a date and no warning.
            row.Include = !isCardBill
                          && (isExpense
                              ? row.ExpenseCategory.Length > 0 && parsedMsg.Date is not null && !row.Warn && !isCancelled
                              : partner is not null && !isCancelled && score <= 1
                                && parsedMsg.Direction != MoneyDirection.Unknown
                                && parsedMsg.Date is not null && !row.Warn);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Skip and Expense rows keep their actual date. A billing-month word books to that month's end
    /// when it falls before the actual date, e.g. actual 5/3 with "4월분" gives 4/30. Otherwise, when
    /// the partner's balance through the previous month end equals the amount, it books there. A
    /// closed day is never chosen.
    /// </summary>
    private static void Suggest(Context c, MoneyHelperRow row, DateTime? forMonth)
    {
        if (row.Kind == Skip || row.Kind == Expense) return;
        DateTime? bookTo = null;
        if (forMonth is { } m)
        {
            var end = m.AddMonths(1).AddDays(-1);
            if (end < row.ActualDate) bookTo = end;
        }
        else if (row.PartnerId > 0)
        {
            var prevEnd = PreviousMonthEnd(row.ActualDate);
            var carried = c.Db.GetOutstandingThrough(row.PartnerId, row.Kind == Collect, prevEnd);
            // The carried balance must be positive and exactly equal; partial payments stay on
            // their actual date.
            if (carried > 0 && carried == row.Amount) bookTo = prevEnd;
        }
        if (bookTo is { } day && !IsClosed(c, day))
            SetBooked(row, day);
    }

    /// <summary>
    /// First of the month minus one day: 3/15 gives 2/28, or 2/29 in a leap year.
    /// </summary>
    internal static DateTime PreviousMonthEnd(DateTime date)
        => new DateTime(date.Year, date.Month, 1).AddDays(-1);

    /// <summary>
    /// With no closed-until date, no day counts as closed.
    /// </summary>
    private static bool IsClosed(Context c, DateTime day)
        => c.ClosedUntil is { } until && day.Date <= until;

    /// <summary>
    /// The note text depends only on the actual date and kind, so it is built before the date
    /// changes. A moved row gets that note added once in front. A row back on its own date loses
    /// the note when it is the whole note or leads it.
    /// </summary>
    public static void SetBooked(MoneyHelperRow row, DateTime day)
    {
        var noteText = ActualNote(row);
        row.BookedDate = day.Date;
        if (row.Moved)
        {
            if (!row.Note.Contains(noteText, StringComparison.Ordinal))
                row.Note = row.Note.Trim().Length == 0 ? noteText : noteText + " · " + row.Note.Trim();
        }
        else if (row.Note == noteText)
            row.Note = "";
        else if (row.Note.StartsWith(noteText + " · ", StringComparison.Ordinal))
            row.Note = row.Note[(noteText.Length + 3)..];
    }

    /// <summary>
    /// Gives e.g. "5/3 입금" or "5/3 지급".
    /// </summary>
    internal static string ActualNote(MoneyHelperRow row) => $"{row.ActualDate.Month}/{row.ActualDate.Day} {(row.Kind == Pay ? Pay : "입금")}";

    /// <summary>
    /// Flips between the actual date and the previous month end. It returns false only when the
    /// month end is closed. DateTouched keeps later Refresh calls from re-suggesting a date.
    /// </summary>
    public static bool ToggleMonthEnd(Context c, MoneyHelperRow row)
    {
        var back = PreviousMonthEnd(row.ActualDate);
        if (row.Moved)
        {
            SetBooked(row, row.ActualDate);
        }
        else
        {
            if (IsClosed(c, back)) return false;
            SetBooked(row, back);
        }
        row.DateTouched = true;
        Refresh(c, row);
        return true;
    }

    /// <summary>
    /// Re-suggests a date only with recheck, an untouched and unmoved date and a set partner.
    /// Warnings come from Evaluate plus already-stored fingerprints, not from batch repeats.
    /// Include is recomputed only with recheck.
    /// </summary>
    public static void Refresh(Context c, MoneyHelperRow row, bool recheck = false)
    {
        if (!row.DateTouched && row.PartnerId > 0 && !row.Moved && recheck)
            Suggest(c, row, null);
        var (hardStop, judge) = Evaluate(c, row);
        row.Warn = hardStop || c.Fingerprints.Contains(row.Fingerprint);
        row.Judge = (c.Fingerprints.Contains(row.Fingerprint) ? "⚠ 이미 넣은 글 · " : "") + judge;
        if (recheck)
            // 지출은 분류가 있으면 넣는 것이다 — 거래처가 없는 것이 정상이다
            row.Include = row.Kind == Expense ? row.ExpenseCategory.Length > 0 && !row.Warn
                        : row.PartnerId > 0 && row.Kind != Skip && !row.Warn;
    }

    /// <summary>
    /// Returns whether to stop the row plus the judge text. Skip rows get nothing. Expenses are
    /// checked for card use, a same-day same-amount expense and a closed day. Partner rows are
    /// checked for kind mismatch, balance, nearby same-amount payments and a closed day.
    /// </summary>
    private static (bool HardStop, string Judge) Evaluate(Context c, MoneyHelperRow row)
    {
        if (row.Kind == Skip) return (false, "");

        if (row.Kind == Expense)
        {
            var parsed = new List<string> { row.ExpenseCategory.Length > 0 ? "비용 관리에 기록" : "분류를 선택해 주세요" };
            var warn = false;
            // Card or cash-receipt expenses belong to card spending, so they count as a hard stop
            // here.
            if (row.Method == Card || row.Method == CashReceipt)
            {
                parsed.Add("⚠ 카드로 쓴 돈은 카드지출 관리에서");
                warn = true;
            }
            if (row.Amount > 0 && SameDayExpense(c.Db, row.Amount, row.BookedDate))
            {
                parsed.Add($"⚠ {row.BookedDate:M/d} 같은 금액 비용 있음");
                warn = true;
            }
            if (IsClosed(c, row.BookedDate))
            {
                parsed.Add($"⚠ {c.ClosedUntil:M/d}까지 마감됨");
                warn = true;
            }
            return (warn, string.Join(" · ", parsed));
        }

        var parsedBanking = new List<string>();
        var hard = false;

        if (row.PartnerId > 0)
        {
            var isIn = row.Kind == Collect;
            // A collection from a supplier or a payment to a store is a hard stop.
            if (c.ById.GetValueOrDefault(row.PartnerId) is { } p
                && (isIn ? p.Kind == PartnerKind.Supplier : p.Kind == PartnerKind.Store))
            {
                parsedBanking.Add(isIn ? "⚠ 매입처인데 입금" : "⚠ 매출처인데 출금");
                hard = true;
            }

            var carriedName = isIn ? "미수" : "미지급";
            if (row.Moved)
            {
                // A moved row is compared with the balance through its booked date, not the
                // current balance.
                var carried = c.Db.GetOutstandingThrough(row.PartnerId, isIn, row.BookedDate);
                parsedBanking.Add(carried == row.Amount
                    ? $"{row.BookedDate.Month}월 {carriedName}와 금액 같음"
                    : $"{row.BookedDate.Month}월분으로 잡음");
            }
            else
            {
                // Paying more than the open balance is a hard stop; a negative balance is shown as
                // 0.
                var balance = c.Db.GetOutstandingBalance(row.PartnerId, isIn);
                if (balance == row.Amount)
                    parsedBanking.Add(carriedName + "와 금액 같음");
                else if (row.Amount > balance)
                {
                    parsedBanking.Add($"⚠ {carriedName} {UiHelpers.Money(Math.Max(0, balance))}원보다 많음");
                    hard = true;
                }
                else parsedBanking.Add(carriedName + " " + UiHelpers.Money(balance) + "원");
            }

            // A same-kind payment of equal amount within three days of the actual date, or on the
            // booked date when moved, counts as a likely double entry.
            var dup = c.Db
                .GetPayments(row.PartnerId, row.Kind, row.ActualDate.AddDays(-3), row.ActualDate.AddDays(3))
                .Concat(row.Moved ? c.Db.GetPayments(row.PartnerId, row.Kind, row.BookedDate, row.BookedDate)
                                  : new List<PaymentRecord>())
                .FirstOrDefault(p => p.Amount == row.Amount);
            if (dup is not null)
            {
                parsedBanking.Add($"⚠ 같은 금액 {dup.Date:M/d} {row.Kind} 있음");
                hard = true;
            }
        }

        if (row.Method == Card || row.Method == CashReceipt) parsedBanking.Add("세금계산서 제외");

        // A booked date on or before the closed date stops the row, whether or not it was moved
        // there.
        if (IsClosed(c, row.BookedDate))
        {
            parsedBanking.Add($"⚠ {c.ClosedUntil:M/d}까지 마감됨");
            hard = true;
        }

        return (hard, string.Join(" · ", parsedBanking));
    }

    /// <summary>
    /// Returns null when the row can be saved, otherwise the first blocking reason. It checks only
    /// kind, category, partner, amount, card method and closed date; soft warnings from Evaluate do
    /// not block.
    /// </summary>
    public static string? BlockReason(Context c, MoneyHelperRow row)
    {
        if (row.Kind == Skip) return "제외한 행입니다.";
        if (row.Kind == Expense)
        {
            if (row.ExpenseCategory.Trim().Length == 0) return "분류를 선택하지 않았습니다.";
            if (row.Amount <= 0) return "금액이 없습니다.";
            return (row.Method == Card || row.Method == CashReceipt)
                ? "카드로 쓴 돈은 카드지출 관리에서 넣어 주세요."
                : IsClosed(c, row.BookedDate) ? $"{c.ClosedUntil:M월 d일}까지 마감되었습니다." : null;
        }
        if (row.PartnerId <= 0) return "거래처를 선택하지 않았습니다.";
        return row.Amount <= 0
            ? "금액이 없습니다."
            : IsClosed(c, row.BookedDate) ? $"{c.ClosedUntil:M월 d일}까지 마감되었습니다." : null;
    }

    /// <summary>
    /// Imports any bank files first so their lines exist for linking. Each row is then checked,
    /// saved as an expense or payment, its fingerprint remembered, a chosen payer alias stored and
    /// a bank line linked. Every row yields exactly one result, with the message as warning or
    /// error.
    /// </summary>
    public static List<MoneyRecordResult> Record(Context c, IEnumerable<MoneyHelperRow> rows, DateTime now)
    {
        var results = new List<MoneyRecordResult>();
        var rowList = rows.ToList();

        foreach (var path in rowList.Select(r => r.BankFile).Where(f => f.Length > 0).Distinct())
            TryImportBank(c.Db, path);
        // Bank lines already linked; LinkBank adds to this set so one line is never linked to two
        // payments in the same run.
        var links = c.Db.GetBankLinks().Select(l => l.BankId).ToHashSet();

        foreach (var row in rowList)
        {
            var blocked = BlockReason(c, row);
            if (blocked is not null)
            {
                results.Add(new MoneyRecordResult(row, 0, blocked, false));
                continue;
            }

            if (row.Kind == Expense)
            {
                try
                {
                    var expenseId = SaveExpense(c.Db, row.Amount, row.ExpenseCategory,
                                                row.ExpenseWhere, row.Method, row.BookedDate);
                    // Added right after saving so a repeat later in the same list is caught.
                    c.Fingerprints.Add(row.Fingerprint);
                    results.Add(new MoneyRecordResult(row, expenseId, "", false));
                }
                catch (Exception ex) when (ex is LedgerClosedException or ReadOnlyModeException
                                               or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
                {
                    results.Add(new MoneyRecordResult(row, 0, ex.Message, false));
                }
                continue;
            }

            try
            {
                var method = row.Method.Length > 0 ? row.Method : Transfer;
                var memo = PaymentEditDialog.JoinMemo(method, row.Note);
                // The last argument tells the save whether this fingerprint is already known.
                var paymentId = c.Db.SaveHelperPayment(
                    new PaymentRecord(0, row.PartnerId, row.Kind, row.BookedDate.Date, row.Amount, memo, 0, 0),
                    new PaymentSource(0, row.InputKind, row.Raw, row.FilePath, row.ActualDate.Date, row.BookedDate.Date, now, false, row.Fingerprint),
                    row.QueueId, c.Fingerprints.Contains(row.Fingerprint));
                c.Fingerprints.Add(row.Fingerprint);

                var warn = "";

                try
                {
                    // Stores an alias only when the user picked the partner, the row is not marked
                    // to forget, the key has two or more characters and the payer name does not
                    // already score 1 or better against the partner.
                    if (row.PartnerPicked && !row.ForgetWho && AliasKey(row.Who).Length >= 2 && BankMatcher.NameScore(row.Who, row.PartnerName) > 1)
                    {
                        c.Db.SaveMoneyHelperAlias(AliasKey(row.Who), row.PartnerId);
                        c.Aliases[AliasKey(row.Who)] = row.PartnerId;
                    }
                }
                catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException) { warn = "입금자 이름은 기억하지 못했습니다."; }

                bool linked;
                // Only transfers are linked to bank lines; a link failure leaves the payment saved
                // and only adds a warning.
                try { linked = row.Method == Transfer && LinkBank(c.Db, row, paymentId, links); }
                catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
                {
                    linked = false;
                    warn = (warn.Length > 0 ? warn + " " : "") + "은행 행과는 연결하지 못했습니다.";
                }

                results.Add(new MoneyRecordResult(row, paymentId, warn, linked));
            }
            catch (AppDb.MoneyHelperAlreadyRecordedException ex)
            {
                // An already-recorded row still adds its fingerprint so the same text is not tried
                // again this session.
                c.Fingerprints.Add(row.Fingerprint);
                results.Add(new MoneyRecordResult(row, 0, ex.Message, false));
            }
            catch (Exception ex) when (ex is LedgerClosedException or ReadOnlyModeException
                                           or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
            {
                results.Add(new MoneyRecordResult(row, 0, ex.Message, false));
            }
        }

        // Results with a positive id include saved expenses; the log is written only when at least
        // one row was saved, with totals split by kind.
        var same = results.Where(r => r.PaymentId > 0).ToList();
        if (same.Count > 0)
            c.Db.LogActivity("수금·지급", "입출금 도우미",
                $"입출금 도우미로 {same.Count}건 기록(수금 {UiHelpers.Money(same.Where(r => r.Row.Kind == Collect).Sum(r => r.Row.Amount))}원, "
                + $"지급 {UiHelpers.Money(same.Where(r => r.Row.Kind == Pay).Sum(r => r.Row.Amount))}원"
                + (same.Any(r => r.Row.Kind == Expense) ? $", 지출 {UiHelpers.Money(same.Where(r => r.Row.Kind == Expense).Sum(r => r.Row.Amount))}원" : "") + ")");
        return results;
    }

    /// <summary>
    /// Reads and imports a statement file. Failures of the listed kinds are ignored, so recording
    /// goes on and linking just finds fewer lines.
    /// </summary>
    private static void TryImportBank(AppDb db, string path)
    {
        try
        {
            var bank = BankStatement.Read(path);
            if (bank.HeaderRow >= 0) BankStatement.Import(db, bank, Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or InvalidOperationException) { }
    }

    /// <summary>
    /// Rows from a bank file search their exact day; others allow one day either side. For actual
    /// 5/3 without a file that runs from 5/2 00:00 to the last tick of 5/4. Only unlinked lines on
    /// the matching side with the same amount count. Several are narrowed by name score or a
    /// payer-name substring, and a link is made only when exactly one line is left.
    /// </summary>
    private static bool LinkBank(AppDb db, MoneyHelperRow row, long paymentId, HashSet<long> links)
    {
        var isIn = row.Kind == Collect;
        var margin = row.BankFile.Length > 0 ? 0 : 1;
        var near = db.GetBankLines(0, row.ActualDate.AddDays(-margin), row.ActualDate.AddDays(margin + 1).AddTicks(-1), "", 50000)
            .Where(b => !links.Contains(b.Id) && (isIn ? b.Deposit : b.Withdrawal) == row.Amount)
            .ToList();
        if (near.Count > 1)
            near = near.Where(b => BankMatcher.NameScore((b.Counterparty.Trim().Length > 0 ? b.Counterparty : b.Description).Trim(), row.PartnerName) < 9
                                   || row.Who.Length > 0 && (b.Counterparty + " " + b.Description).Contains(row.Who, StringComparison.Ordinal)).ToList();
        if (near.Count != 1) return false;
        db.SetBankLink(near[0].Id, "pay", paymentId);
        links.Add(near[0].Id);
        return true;
    }

    /// <summary>
    /// Payments with no stored source show the manual-entry label.
    /// </summary>
    public static string EntryLabel(IReadOnlyDictionary<long, PaymentSource> sources, long paymentId)
        => sources.TryGetValue(paymentId, out var s) ? s.Label : "수기";
}
