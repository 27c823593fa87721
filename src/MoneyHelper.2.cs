/*
 * Turns bank deposit and withdrawal text into MoneyParsed items, each holding an amount, a
 * direction, candidate names, a date and a month hint, and hands them to Classify to become review
 * rows. Sources are single typed amounts, message blocks, bank statement files and AI scan
 * results. Message blocks pass through FlushBlock into ParseMessage. ParseMessage runs Clean to
 * strip balances, clock times and account numbers and to pull dates, then FindAmount to choose one
 * amount, then Names to collect payer words. Manual entries come back as one ready row. Phone
 * alerts are classified and queued through AddQueueRows, which warns on and unchecks any row whose
 * fingerprint the queue already holds. AmountMatches and the expense helpers query the database to
 * suggest a partner or a category for a typed amount.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace JalvaTec;

// 입출금 내역을 읽어 수금·지급으로 바꾼다. 읽는 방법은 넷이다.
//  - 문자: 휴대폰 알림을 보고 손으로 옮긴 줄
//  - 엑셀·CSV: 인터넷뱅킹에서 받은 거래내역
//  - 캡처: 은행 앱 화면을 찍은 사진(인공지능)
//  - 폰 알림: 휴대폰 알림으로 받은 글을 할 일 목록에 쌓는다
// 잇는 일은 하나(Classify)로 같다.
internal static partial class MoneyHelper
{
    /// <summary>
    /// Row kinds, payment methods and input-source labels are compared as these exact strings
    /// across both files, so changing one value changes every comparison and every label that uses
    /// it.
    /// </summary>
    public const string InputManual = "직접 입력";
    public const string Expense = "지출";
    public const string ExpenseKind = "비용";
    /// <summary>
    /// Look-back window for AmountMatches: ledger rows from today minus 60 days up to today.
    /// </summary>
    private const int RecentDays = 60;
    public const string Collect = "수금";
    public const string Pay = "지급";
    public const string Skip = "제외";
    public const string Transfer = "계좌이체";
    public const string Card = "카드";
    public const string CashReceipt = "현금영수증";
    public const string InputText = "글";
    public const string InputExcel = "엑셀";
    public const string InputCapture = "캡처";
    public const string InputPhone = "폰 알림";

    // 금액만 적은 한 줄("50000", "5만원", "500만2천")을 읽는다. 100원 미만이나 1,000억 원 넘는 값은 금액으로 보지 않는다.
    public static bool TryAmountOnly(string text, out decimal amount)
    {
        // Text with a line break is rejected, so only one typed line counts. Inner spaces and tabs
        // are removed before the trailing 원 is cut, so "5 만 원" reads the same as "5만".
        amount = 0;
        string t = (text ?? "").Trim();
        if (t.Length == 0 || t.Contains('\n')) return false;
        t = t.Replace(" ", "").Replace("\t", "");
        if (t.EndsWith('원')) t = t[..^1];
        if (t.Length == 0) return false;

        decimal value;
        // Worked example: "500만2천" splits at 만 into "500" and "2천". TryNumber gives 500 and 2,000,
        // so the value is 500×10,000 + 2,000 = 5,002,000. A bare "만" or "0만" fails because the
        // part before 만 must be positive.
        int m = t.IndexOf('만');
        if (m >= 0)
        {
            // "500만" "500만2천" "5만원"
            if (!TryNumber(t[..m], out decimal man) || man <= 0) return false;
            string rest = t[(m + 1)..];
            decimal rest0 = 0;
            if (rest.Length > 0 && !TryNumber(rest, out rest0)) return false;
            value = man * 10000 + rest0;
        }
        else if (!TryNumber(t, out value))
        {
            return false;
        }
        // The range check covers both branches: "50" fails because it is below 100, and
        // 100,000,000,000 is the largest value accepted.
        if (value < 100 || value > 100000000000m) return false;

        amount = value;
        return true;
    }

    /// <summary>
    /// 이 금액일 수 있는 거래처. 오늘 잔액(이월+청구−입금)이 같은 곳과
    /// 최근 명세표·매입 합계가 같은 곳을 가까운 순으로 최대 8곳 돌려준다.
    /// </summary>
    public static List<MoneyAmountMatch> AmountMatches(Context c, decimal amount)
    {
        // found keeps one match per partner id. Add replaces the kept match only for a lower Rank,
        // or for the same Rank with a later Day. A balance match (rank 0) therefore beats any
        // ledger-total match (rank 1) for the same partner.
        var found = new Dictionary<long, MoneyAmountMatch>();
        void Add(MoneyAmountMatch m)
        {
            if (!found.TryGetValue(m.Partner.Id, out var prev) || m.Rank < prev.Rank
                || (m.Rank == prev.Rank && m.Day > prev.Day))
                found[m.Partner.Id] = m;
        }

        // Each side pairs a transaction kind with the partner kind it belongs to, the judgement to
        // report and the owed label. Both sides run the same two checks below.
        var sides = new[]
        {
            (TransactionKind.Sale, PartnerKind.Store, MoneyHelper.Collect, "미수"),
            (TransactionKind.Purchase, PartnerKind.Supplier, MoneyHelper.Pay, "미지급"),
        };
        foreach (var (kind, partnerKind, judge, owed) in sides)
        {
            // A partner matches only when opening + charges − paid equals the amount exactly. For
            // example, 300,000 + 200,000 − 150,000 matches 350,000. Ids missing from ById, which
            // holds active partners only, or of the other partner kind are skipped.
            foreach (var (id, bal) in PartnerStatementRenderer.BulkTotals(
                c.Db, kind, c.Today, c.Today))
            {
                if (!c.ById.TryGetValue(id, out var p) || p.Kind != partnerKind) continue;
                if (bal.OpeningBalance + bal.TotalCharges - bal.TotalPaid != amount) continue;
                Add(new MoneyAmountMatch(p, judge, owed + " 잔액과 같음", 0, c.Today));
            }

            // 최근 명세표·매입 합계와 같은 금액 — 이름이 겹치지 않는 거래처만
            var named = c.Partners.Where(p => p.Kind == partnerKind)
                .GroupBy(p => p.Name.Trim(), StringComparer.Ordinal)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // Ledger rows are tied to partners by trimmed name through named. A row whose name
            // belongs to two partners of that kind finds nothing and adds no match. The label
            // shows the row's day as M/d.
            foreach (var row in c.Db.GetLedgerRows(kind, null, c.Today.AddDays(-RecentDays), c.Today))
                if (row.TotalAmount == amount && named.TryGetValue(row.PartnerName.Trim(), out var nm))
                    Add(new MoneyAmountMatch(nm, judge, row.Date.ToString("M/d", CultureInfo.InvariantCulture)
                        + (judge == Collect ? " 명세표" : " 매입") + " 금액과 같음", 1, row.Date.Date));
        }
        // Results are ordered by rank, then by newest day, then by name in current-culture order,
        // and capped at 8.
        return found.Values.OrderBy(m => m.Rank).ThenByDescending(m => m.Day)
            .ThenBy(m => m.Partner.Name, StringComparer.CurrentCulture).Take(8).ToList();
    }

    /// <summary>입출금 도우미에서 넣은 수금·지급 한 건을 만든다.</summary>
    public static MoneyHelperRow ManualRow(Context c, decimal amount, string kind, Partner? partner, DateTime now)
    {
        // A chosen partner overrides the kind argument: a supplier gives Pay, any other partner
        // kind gives Collect.
        if (partner != null) kind = partner.Kind == PartnerKind.Supplier ? Pay : Collect;
        // The raw text carries the time to the second, so two entries of the same amount get
        // different fingerprints. The names list is empty, so Classify finds no partner by name.
        var input = new MoneyParsed($"{InputManual} {UiHelpers.Money(amount)}원 ({now:M/d HH:mm:ss})",
            Array.Empty<string>(),
            kind == Pay ? MoneyDirection.Out : MoneyDirection.In, amount, c.Today, null, InputManual, "", "");
        // Classify's guesses for kind and method are overwritten. Manual rows are always recorded
        // as Pay or Collect by transfer.
        var row = Classify(c, new[] { input })[0];
        row.Kind = kind;
        row.Method = Transfer;
        if (partner != null)
        {
            // With ForgetWho set, Record never saves a payer alias for a manual row even though
            // the partner was picked by hand.
            row.PartnerPicked = true;
            row.ForgetWho = true;
            // Connect fills in the partner and refreshes with recheck, which may move the booked
            // date and recomputes Include.
            Connect(c, row, partner);
        }
        else
        {
            // Refresh without recheck leaves Include as Classify set it, so it is forced false
            // here. The partner prompt is placed ahead of Refresh's judgement.
            Refresh(c, row);
            row.Include = false;
            row.Judge = "거래처를 선택해 주세요"
                + (row.Judge.Length > 0 ? " · " + row.Judge : "");
        }
        // Each manual row's Judge starts with the manual-input label, whichever branch ran.
        row.Judge = InputManual + (row.Judge.Length > 0 ? " · " + row.Judge : "");
        return row;
    }

    /// <summary>같은 금액으로 마지막에 넣은 비용. 분류를 미리 채우는 데 쓴다.</summary>
    public static MoneyRecord? ExpenseGuess(AppDb db, decimal amount, DateTime today)
        => db.GetMoneyRecords(ExpenseKind, today.AddDays(-400), today)
            .Where(r => r.Amount == amount && r.Category.Trim().Length > 0)
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).FirstOrDefault();

    /// <summary>같은 날에 같은 금액이 이미 있는지.</summary>
    public static bool SameDayExpense(AppDb db, decimal amount, DateTime day)
        => db.GetMoneyRecords(ExpenseKind, day.Date, day.Date).Any(r => r.Amount == amount);

    /// <summary>
    /// Blank or null categories throw instead of saving. Any method outside ExpenseMethods is
    /// stored as Transfer. The record is saved with ExpenseMemo as its memo, the category is then
    /// passed to ExpenseLists.Remember, and the new id is returned.
    /// </summary>
    public static long SaveExpense(AppDb db, decimal amount, string category,
        string where, string method, DateTime day)
    {
        var cat = (category ?? "").Trim();
        if (cat.Length == 0) throw new InvalidOperationException("분류를 선택해 주세요.");
        var m = ExpenseMethods.Contains(method) ? method : Transfer;
        var id = db.SaveMoneyRecord(new MoneyRecord(0, ExpenseKind, day.Date,
            cat, (where ?? "").Trim(), amount, m, ExpenseMemo, "", "", 0m, ""));
        ExpenseLists.Remember(db, ExpenseKind, cat);
        return id;
    }

    /// <summary>입출금 도우미에서 넣은 비용 한 건의 메모 머리말.</summary>
    public const string ExpenseMemo = "입출금 도우미 직접 입력";

    // ── 휴대폰 수신 문자를 할 일 목록에 쌓는다 ──

    /// <summary>알림 한 건을 할 일 목록에 넣는다. 바로 저장하지 않고 검토함에 쌓는다.</summary>
    public static string AcceptPhoneAlert(AppDb db, string text, string src, DateTime at)
    {
        // Status strings are returned instead of exceptions. Blank text queues nothing.
        if (string.IsNullOrWhiteSpace(text))
            return "알림 글 보관 기한이 지나 지워졌습니다";
        // Each item is relabelled as phone input. An item without a date takes the alert's own
        // date rather than the day it is processed.
        var items = ParseText(text, at.Date).Items.Select(i => i with
        { InputKind = InputPhone, Date = i.Date ?? at.Date }).ToList();
        if (items.Count == 0)
            return "입출금 도우미 · 금액을 찾지 못함";
        // Parsing uses the alert's date, but classification builds a fresh Context for the current
        // system date.
        var rows = Classify(NewContext(db, DateTime.Today), items);
        // The source name is appended once per row. This is skipped when the source is blank or
        // the Judge already contains it.
        foreach (var r in rows.Where(r => src.Trim().Length > 0
            && !r.Judge.Contains(src.Trim(), StringComparison.Ordinal)))
            r.Judge = (r.Judge.Length > 0 ? r.Judge + " · " : "") + "📱 " + src.Trim();
        // Rows go to the review queue only. Nothing is recorded as a payment here.
        AddQueueRows(db, rows, DateTime.Now);
        return $"입출금 도우미 · {rows.Count}줄";
    }

    /// <summary>할 일 목록에 넣는다. 같은 글이 이미 목록에 있었으면 이미 넣은 글임을 알리고
    /// 미체크로 넣는다 — 중복 저장의 마지막 방어이기도 하다.</summary>
    internal static void AddQueueRows(AppDb db, List<MoneyHelperRow> rows, DateTime now)
    {
        // Fingerprints are read once before the loop. The check only compares against what the
        // queue held before this call; repeats inside one batch are flagged earlier by Classify's
        // own set.
        var paid = db.GetMoneyQueueFingerprints();
        foreach (var r in rows)
        {
            // The second test stops the warning prefix from being added twice. Every row,
            // duplicate or not, is still added to the queue.
            if (paid.Contains(r.Fingerprint)
                && !r.Judge.Contains("이미 넣은 글", StringComparison.Ordinal))
            {
                r.Warn = true;
                r.Include = false;
                r.Judge = "⚠ 이미 넣은 글 · " + r.Judge;
            }
            db.AddMoneyQueueRow(r, now);
        }
    }

    // ── 붙여넣은 글을 풀다 ──

    private static readonly Regex CashWord = new("현금.{0,20}(입금|수금|지급|결제|받|줌|드림)", RegexOptions.Compiled);
    /// <summary>
    /// Singleline lets the gap cross line breaks, so a card word and an approval word on different
    /// lines of one message still match. CashWord, without it, stays within a line.
    /// </summary>
    private static readonly Regex CardApproved = new("카드.{0,30}승인|승인.{0,30}카드", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex CardCancelled = new("카드.{0,40}취소|취소.{0,40}카드", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Matches a line made up only of a sender or advertising tag, optionally in brackets or
    /// parentheses, ignoring case.
    /// </summary>
    private static readonly Regex NoiseLine = new(@"^[\[\(]?\s*(web\s*발신|웹\s*발신|국외\s*발신|광고)\s*[\]\)]?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 같은 날 묶음의 첫 줄에 붙는 날짜 제목 — 여러 날에 걸친 글에서 각 묶음의 날짜가 된다.
    private static readonly Regex DateHeading = new(
        @"^[-=\s]*(\d{4})\s*[년.\-/]\s*(\d{1,2})\s*[월.\-/]\s*(\d{1,2})\s*일?\s*([월화수목금토일]요일)?[-=\s]*$",
        RegexOptions.Compiled);

    // 금액으로 보지 않는다 — 잔액, 누적 같은 문구 바로 뒤의 숫자
    private static readonly Regex NotAmount = new(@"(잔액|잔고|누적|한도|수수료)\s*[:：]?\s*(금액)?\s*[\d,]+(\.\d+)?\s*원?",
        RegexOptions.Compiled);
    // 계좌번호(하이픈 셋 이상), 마스킹 계좌(1234**5678)
    private static readonly Regex Account = new(@"\d{2,6}(-[\d*]+){2,}|\d*\*{2,}[\d*]*",
        RegexOptions.Compiled);
    /// <summary>
    /// Clock times are removed before amounts are searched, so "14:30" never turns into a number.
    /// </summary>
    private static readonly Regex Time = new(@"(오전|오후)?\s*\d{1,2}:\d{2}(:\d{2})?", RegexOptions.Compiled);
    // "11월분" "5월 치" — 월만 밝힌 명세표나 결제금
    private static readonly Regex ForMonthWord = new(@"(?<!\d)(\d{1,2})\s*월\s*(분|치|달|대금|결제|미수|잔액)",
        RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind stops the year from starting in the middle of a longer digit run. Separators
    /// may be -, ., / or the Korean year and month words.
    /// </summary>
    private static readonly Regex FullDate = new(@"(?<!\d)(\d{4})\s*[-./년]\s*(\d{1,2})\s*[-./월]\s*(\d{1,2})\s*일?",
        RegexOptions.Compiled);
    /// <summary>
    /// Needs both the 월 and 일 words, so it never confuses a plain number with a date.
    /// </summary>
    private static readonly Regex MonthDay = new(@"(?<!\d)(\d{1,2})\s*월\s*(\d{1,2})\s*일", RegexOptions.Compiled);
    /// <summary>
    /// Digits or commas on either side block a match, so part of "1,200" or of a longer number is
    /// never read as a month/day pair.
    /// </summary>
    private static readonly Regex SlashDate = new(@"(?<![\d,])(\d{1,2})[/\-](\d{1,2})(?![\d,])", RegexOptions.Compiled);
    /// <summary>
    /// Examples: "1.5만" gives group 1 = 1.5, so 15,000; "3만 5천원" gives 30,000 + 5,000 = 35,000. The
    /// optional 원 is consumed, so the Won pass cannot re-read it.
    /// </summary>
    private static readonly Regex Manwon = new(@"(?<![\d,.])(\d[\d,]*(?:\.\d+)?)\s*만\s*(?:(\d+)\s*천)?\s*(?:원)?",
        RegexOptions.Compiled);
    /// <summary>
    /// Captures only the count of thousands. AmountHits multiplies it by 1000 afterwards.
    /// </summary>
    private static readonly Regex Cheonwon = new(@"(?<![\d,.])(\d+)\s*천\s*원", RegexOptions.Compiled);
    private static readonly Regex Won = new(@"(?<![\d,.])(\d[\d,]*)\s*원", RegexOptions.Compiled);
    /// <summary>
    /// Comma-grouped numbers without a unit, such as "1,234,000", get rank 1.
    /// </summary>
    private static readonly Regex Comma = new(@"(?<![\d,.])\d{1,3}(,\d{3})+(?![\d,])", RegexOptions.Compiled);
    /// <summary>
    /// Bare numbers from 1,000 to 999,999,999 with no leading zero get rank 2. Three-digit numbers
    /// are never taken as amounts this way.
    /// </summary>
    private static readonly Regex Bare = new(@"(?<![\d,.])[1-9]\d{3,8}(?![\d,])", RegexOptions.Compiled);

    private static readonly Regex InWord = new("입금|수금|받았|받음|받은|들어왔|들어옴", RegexOptions.Compiled);
    private static readonly Regex OutWord = new("출금|지급|송금함|송금했|이체함|이체했|납부", RegexOptions.Compiled);
    /// <summary>
    /// AnyWord anchors FindAmount's distance ordering, and its matches are erased before Names
    /// splits words.
    /// </summary>
    private static readonly Regex AnyWord = new("입금|수금|출금|지급|송금|이체|보냈|보냄|받았|받음|받은|들어왔|들어옴|납부|결제",
        RegexOptions.Compiled);
    private static readonly Regex Bracket = new(@"\[([^\]]*)\]", RegexOptions.Compiled);
    // 은행·카드사·채널 이름, 거래 종류 표시 — 입금자 이름이 아니다
    private static readonly Regex Bank = new("(?:삼성|현대|롯데|비씨|BC|KB|국민|신한|하나|우리|NH|농협|체크|신용)카드"
        + "|승인|농협|NH|국민|KB|신한|하나|우리|기업|IBK|카카오뱅크|카카오|토스뱅크|토스|케이뱅크"
        + "|새마을금고|새마을|신협|우체국|수협|SC제일|제일|부산|대구|경남|광주|전북|제주"
        + "|은행|뱅크|스마트뱅킹|알림",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// These helper and polite words are removed before splitting, so they never become candidate
    /// names.
    /// </summary>
    private static readonly Regex Filler = new(
        "타행|당행|계좌|입금자|보낸분|받는분|보낸이|받는이|거래|내역|금액|대금|전자금융|인터넷|모바일"
        + "|오늘|어제|했습니다|했어요|했음|합니다|드렸습니다|드립니다|드림|완료|처리|부탁|감사|확인|해주세요|했고요|입니다",
        RegexOptions.Compiled);
    /// <summary>
    /// Strips one honorific or particle ending, for example "가나상사님께" becomes "가나상사".
    /// </summary>
    private static readonly Regex NameTail = new("(님이|님께서|님께|님|에서|으로부터|로부터|에게)$", RegexOptions.Compiled);
    /// <summary>
    /// A match keeps card-bill text from being read as a card payment in MethodOfText. In Classify
    /// it sends a partnerless row to Skip.
    /// </summary>
    private static readonly Regex ExpenseWord = new(
        "카드대금|카드값|보험료?|통신비|관리비|월세|임대료|공과금|전기요금|수도요금|가스요금|대출이자|이자|국세|지방세|4대보험|ATM",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Rank 0 is an explicit unit (만, 천원, 원), 1 is a comma number, 2 is bare digits. Index and
    /// Length are positions in the searched string, used for overlap tests and for cutting amounts
    /// out in Names.
    /// </summary>
    private readonly record struct AmountHit(decimal Value, int Index, int Length, int Rank);

    /// <summary>
    /// An optional trailing 천 multiplies by 1000. Only ASCII digits and commas are allowed, with no
    /// leading comma. NumberStyles.None rejects signs and decimals. "2천" gives 2,000; "천" alone or
    /// "" fails.
    /// </summary>
    internal static bool TryNumber(string part, out decimal value)
    {
        value = 0;
        decimal unit = 1;
        if (part.EndsWith('천')) { part = part[..^1]; unit = 1000; }
        if (part.Length == 0 || part.Any(ch => !char.IsAsciiDigit(ch) && ch != ',') || part.StartsWith(',')) return false;
        if (!decimal.TryParse(part.Replace(",", ""), NumberStyles.None, CultureInfo.InvariantCulture, out decimal n)) return false;
        value = n * unit;
        return true;
    }

    /// <summary>
    /// Built once by NewContext and shared by every later call. Record adds to Fingerprints and
    /// Aliases as it saves, so later rows in the same session see those entries. ById holds active
    /// partners only.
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
    /// Mutable state passed by ref to FlushBlock. block holds the lines of the current message,
    /// context is the date taken from a date heading, and items and unread collect the output.
    /// </summary>
    private struct ParseState
    {
        public List<string> block;
        public DateTime? context;
        public DateTime today;
        public List<MoneyParsed> items;
        public List<string> unread;
        public bool blockHasAmount;
    }

    // 모아 둔 줄 묶음을 한 건으로 푼다. 금액을 찾지 못한 묶음은 읽지 못한 글로 남긴다.
    private static void FlushBlock(ref ParseState a)
    {
        // A date found in the block itself wins over the heading context. Failed blocks are kept
        // as unread only when they contain a digit or a money word, so plain chatter is dropped
        // without notice.
        if (a.block.Count > 0)
        {
            string text = string.Join("\n", a.block);
            var m = ParseMessage(text, a.context, a.today, "글", "");
            if (m != null)
                a.items.Add(m);
            else if (Regex.IsMatch(text, @"\d") || AnyWord.IsMatch(text))
                a.unread.Add(text);
        }
        // The block is cleared whether or not parsing succeeded, so a failed block never leaks
        // into the next one.
        a.block.Clear();
        a.blockHasAmount = false;
    }


    /// <summary>
    /// Unparsable text yields 0. AmountHits then drops any hit with a zero value.
    /// </summary>
    internal static decimal ToNumber(string t)
        => decimal.TryParse(t.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture,
            out decimal n) ? n : 0;
    /// <summary>
    /// Pass order sets priority. AddHits skips any match overlapping an earlier hit, so a unit
    /// match claims its digits before the comma and bare passes see them.
    /// </summary>
    private static List<AmountHit> AmountHits(string s)
    {
        var hits = new List<AmountHit>();
        // "3만5천원" gives 3×10,000 + 5×1,000 = 35,000 as a single rank-0 hit covering the whole
        // phrase.
        foreach (Match m in Manwon.Matches(s))
        {
            decimal v = ToNumber(m.Groups[1].Value) * 10000
                + (m.Groups[2].Success ? ToNumber(m.Groups[2].Value) * 1000 : 0);
            hits.Add(new AmountHit(v, m.Index, m.Length, 0));
        }
        AddHits(Cheonwon, 0, 1, s, hits); // "2천원" — 숫자만 담고 아래에서 1000을 곱한다
        // Only hits that match Cheonwon and contain no 만, meaning the ones just added, are
        // multiplied. "2천원" becomes 2 × 1000 = 2,000, while Manwon hits are left as computed.
        for (int h = hits.Count - 1; h >= 0; h--)
        {
            var a = hits[h];
            if (a.Rank == 0 && Cheonwon.IsMatch(s.Substring(a.Index, a.Length)) && !s.Substring(a.Index, a.Length).Contains('만'))
                hits[h] = a with { Value = a.Value * 1000 };
        }
        // "50,000원" becomes 50,000 at rank 0 unless the Manwon or Cheonwon passes already covered
        // those characters.
        AddHits(Won, 0, 1, s, hits);
        // 쉼표 금액과 맨 숫자는 낮은 순위
        AddHits(Comma, 1, 0, s, hits);
        AddHits(Bare, 2, 0, s, hits);
        return hits.Where(h => h.Value > 0).ToList();
    }

    // 앞에서 찾은 금액과 겹치지 않는 것만 더한다.
    private static void AddHits(Regex re, int rank, int group, string s, List<AmountHit> hits)
    {
        // Two spans overlap when each starts before the other ends. Adjacent spans do not count as
        // overlapping.
        foreach (Match m in re.Matches(s))
            if (!hits.Any(h => m.Index < h.Index + h.Length && h.Index < m.Index + m.Length))
                hits.Add(new AmountHit(ToNumber(m.Groups[group].Value), m.Index, m.Length, rank));
    }

    // 잔액·시각·계좌번호를 걷어 내고, 거래일과 '몇 월분'을 뽑는다.
    private static (string Text, DateTime? Date, DateTime? ForMonth) Clean(string raw, DateTime? today = null)
    {
        // With no today given, the system date is used for year guesses and for the words for
        // yesterday and today.
        DateTime now = today ?? DateTime.Today;
        // Balance, limit and fee figures are blanked first, so a trailing balance never wins as
        // the amount. Clock times go next.
        string s = NotAmount.Replace(raw, " ");
        s = Time.Replace(s, " ");

        DateTime? forMonth = null;
        var fm = ForMonthWord.Match(s);
        // Month n means the first of that month this year, or last year if that is after today.
        // Read in March, "11월분" means November of the previous year. Every occurrence is blanked
        // so its digits are not reused.
        if (fm.Success && int.TryParse(fm.Groups[1].Value, out int month) && month >= 1 && month <= 12)
        {
            var first = new DateTime(now.Year, month, 1);
            forMonth = first > now ? first.AddYears(-1) : first;
            s = ForMonthWord.Replace(s, " ");
        }

        DateTime? date = null;
        // A full year-month-day date is tried first. Only its first occurrence is removed from the
        // text.
        var full = FullDate.Match(s);
        if (full.Success && TryDate(full.Groups[1].Value, full.Groups[2].Value, full.Groups[3].Value, out var d))
        {
            date = d;
            s = FullDate.Replace(s, " ", 1);
        }
        else
        {
            // Month/day wording is tried before slash forms, and the first valid one wins with the
            // year taken from today. "12/30" read in January lands in the previous year.
            foreach (var re in new[] { MonthDay, SlashDate })
            {
                var m = re.Match(s);
                if (m.Success && TryDate(now.Year.ToString(CultureInfo.InvariantCulture),
                    m.Groups[1].Value, m.Groups[2].Value, out var md))
                {
                    // 연도가 없는 날짜가 내일보다 뒤면 작년 날짜다
                    date = md > now.AddDays(1) ? md.AddYears(-1) : md;
                    s = re.Replace(s, " ", 1);
                    break;
                }
            }
        }
        // The words for yesterday and today count only when no written date was found.
        if (date == null && s.Contains("어제", StringComparison.Ordinal)) date = now.Date.AddDays(-1);
        else if (date == null && s.Contains("오늘", StringComparison.Ordinal)) date = now.Date;

        // Account numbers are blanked last. Run earlier, the hyphen pattern would also swallow
        // dates such as "2024-01-05" before they are read.
        s = Account.Replace(s, " ");
        return (s, date, forMonth);
    }

    /// <summary>
    /// Accepts years 2000–2100 and checks the real length of the month, so 2/30 fails.
    /// </summary>
    private static bool TryDate(string y, string m, string d, out DateTime date)
    {
        date = default;
        if (int.TryParse(y, out int year) && int.TryParse(m, out int month) && int.TryParse(d, out int day)
            && month >= 1 && month <= 12 && day >= 1 && year >= 2000 && year <= 2100
            && day <= DateTime.DaysInMonth(year, month))
        {
            date = new DateTime(year, month, day);
            return true;
        }
        return false;
    }

    // 앞쪽 문구 가까이에 있는 금액 우선, 낮은 순위는 맨 뒤
    private static AmountHit? FindAmount(string s)
    {
        // Rank decides first, then distance from the first money word, or from the start when
        // there is none. For "출금 12,000원 입금 30,000원", both hits are rank 0 and 12,000 sits nearer
        // the word at index 0.
        var hits = AmountHits(s);
        if (hits.Count == 0) return null;

        var word = AnyWord.Match(s);
        int at = word.Success ? word.Index : 0;
        return hits.OrderBy(h => h.Rank).ThenBy(h => Math.Abs(h.Index - at)).First();
    }

    /// <summary>
    /// Returns null when no amount is found. The date falls back to the heading context and may
    /// still be null.
    /// </summary>
    private static MoneyParsed? ParseMessage(string raw, DateTime? context, DateTime today,
        string inputKind, string filePath)
    {
        var (cleaned, date, forMonth) = Clean(raw, today);
        var hit = FindAmount(cleaned);
        if (hit == null) return null;
        var am = hit.Value;

        var inWord = InWord.Match(cleaned);
        var outWord = OutWord.Match(cleaned);
        // An in-word wins only when no out-word appears before it. "입금 후 지급" gives In, while "지급 …
        // 입금" gives Out.
        var direction = inWord.Success && (!outWord.Success || inWord.Index < outWord.Index) ? MoneyDirection.In
            : outWord.Success ? MoneyDirection.Out
            : MoneyDirection.Unknown;
        return new MoneyParsed(raw, Names(cleaned), direction, am.Value, date ?? context, forMonth, inputKind, filePath, "");
    }

    // 이름을 뽑는다. 숫자·계좌번호·은행·수식어 따위를 걷어 낸 낱말을 쓰고, 그런 낱말이 없을 때만 [대괄호] 안을 쓴다.
    private static List<string> Names(string text)
    {
        // Bracket contents of two or more characters are kept only as a fallback.
        var names = Bracket.Matches(text).Select(m => m.Groups[1].Value.Trim())
            .Where(x => x.Length >= 2).ToList();

        var rest = Bracket.Replace(text, " ");
        // Amounts are cut from the end backwards, so earlier indices stay valid while the text
        // changes.
        foreach (var m in AmountHits(rest).OrderByDescending(h => h.Index))
            rest = rest.Remove(m.Index, m.Length).Insert(m.Index, " ");
        rest = AnyWord.Replace(rest, " ");
        rest = Bank.Replace(rest, " ");
        rest = Filler.Replace(rest, " ");

        // Words are split on whitespace and punctuation and their endings stripped. A word is kept
        // only if it has at least two characters and is not made only of digits and asterisks.
        // Duplicates are removed in first-seen order.
        var words = Regex.Split(rest, @"[\s,.:;!?~()'""“”‘’·/\-]+")
            .Select(t => NameTail.Replace(t.Trim(), ""))
            .Where(t => t.Length >= 2 && !t.All(c => char.IsDigit(c) || c == '*'))
            .Distinct().ToList();
        return words.Count > 0 ? words : names;
    }

    /// <summary>
    /// SaveExpense accepts only ExpenseMethods. Methods lists every method a row may carry.
    /// </summary>
    internal static readonly string[] ExpenseMethods = { Transfer, "현금" };
    internal static readonly string[] Methods = { Transfer, "현금", Card, CashReceipt, "기타" };

    /// <summary>파일에서 읽는다. 은행 거래내역 양식이면 행마다 한 건으로 만들고,
    /// 아니면 행의 칸을 이어 붙인 글로 푼다.</summary>
    public static (List<MoneyParsed> Items, List<string> Unread) ReadFile(string path, DateTime today)
    {
        // 거래내역 양식을 먼저 시험한다.
        var statement = BankStatement.Read(path);
        // A HeaderRow of 0 or more means a bank statement layout was found. Rows with neither a
        // deposit nor a withdrawal are skipped, and when both are positive the deposit wins.
        // BankFile is set to the path so Record imports the file and LinkBank searches only the
        // same day.
        if (statement.HeaderRow >= 0)
        {
            var notices = new List<MoneyParsed>();
            foreach (var r in statement.Rows)
            {
                if (r.Deposit <= 0 && r.Withdrawal <= 0) continue;
                var who = r.Counterparty.Trim().Length > 0 ? r.Counterparty.Trim() : r.Description.Trim();
                var memo = string.Join(" ", new[] { r.Description, r.Memo }.Where(x => !string.IsNullOrWhiteSpace(x)));
                var raw = $"{r.At:yyyy-MM-dd HH:mm} {who} {(r.Deposit > 0 ? "입금 " + r.Deposit.ToString("#,0", CultureInfo.InvariantCulture) : "출금 " + r.Withdrawal.ToString("#,0", CultureInfo.InvariantCulture))} {memo}".Trim();
                var monthHint = Clean(memo, today).ForMonth;
                notices.Add(new MoneyParsed(raw,
                    who.Length > 0 ? new[] { who } : Array.Empty<string>(),
                    r.Deposit > 0 ? MoneyDirection.In : MoneyDirection.Out,
                    r.Deposit > 0 ? r.Deposit : r.Withdrawal,
                    r.At.Date, monthHint, InputExcel, path, path));
            }
            return (notices, new List<string>());
        }

        // Otherwise each row's non-blank cells are joined with spaces, and rows are separated by a
        // blank line before ParseText. These items carry FilePath but no BankFile.
        var lines = TabularReader.Read(path)
            .Select(r => string.Join(" ", r.Where(x => !string.IsNullOrWhiteSpace(x))));
        var (items, unread) = ParseText(string.Join("\n\n", lines), today);
        return (items.Select(i =>
            i with { InputKind = InputExcel, FilePath = path }).ToList(), unread);
    }

    /// <summary>인공지능이 읽은 결과 표를 할 일 대상 줄로 바꾼다(필드는 프로그램이 정한 한국어).</summary>
    public static List<MoneyParsed> FromAi(GeminiScanResult result, string inputKind, string filePath, DateTime today)
    {
        // Lines with an amount of zero or less are skipped. The Unit field decides direction. Spec
        // is parsed as a date, and any date after tomorrow is dropped to null. The month hint
        // comes from the raw text.
        var items = new List<MoneyParsed>();
        foreach (var line in result.Items)
        {
            if (line.Amount <= 0) continue;
            var raw = line.Memo.Trim().Length > 0
                ? line.Memo.Trim()
                : $"{line.Name} {line.Unit} {line.Amount:#,0}".Trim();
            var direction = line.Unit.Contains("입금", StringComparison.Ordinal) ? MoneyDirection.In
                : line.Unit.Contains("출금", StringComparison.Ordinal) ? MoneyDirection.Out
                : MoneyDirection.Unknown;
            DateTime? when = DateTime.TryParse(line.Spec, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) && d <= today.AddDays(1) ? d.Date : null;
            items.Add(new MoneyParsed(raw,
                line.Name.Trim().Length > 0 ? new[] { line.Name.Trim() } : Array.Empty<string>(),
                direction, line.Amount, when, Clean(raw, today).ForMonth, inputKind, filePath, ""));
        }
        return items;
    }
}
