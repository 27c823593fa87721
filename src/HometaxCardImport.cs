using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalvaTec;

/// 홈택스 > 계산서·영수증·카드 > 신용카드 매입 > 매입세액 공제 확인/변경 엑셀을 지출로 가져온다.
/// 못 읽은 행은 건너뛰되 숨기지 않고 알려준다.
internal static class HometaxCardImport
{
    /// 자료 구분.
    public const string Kind = "카드지출";
    public const string AutoMethod = "자동 — 카드사·끝번호로";
    public const string DefaultCategory = "기타";

    /// 이 가맹점을 기억해 뒀는지 찾을 때 쓰는 열쇠들(앞 것부터). 사업자번호가 있으면 번호가 먼저.
    public static IEnumerable<string> MerchantKeys(string merchant, string bizNo)
    {
        var digits = HometaxCardFile.Digits(bizNo);
        // The "B:" and "N:" prefixes keep business numbers and names from colliding in the same
        // map.
        if (digits.Length > 0) yield return "B:" + digits;
        // Company-form markers are stripped so that "(주)가나" and "가나" share one key.
        var name = HometaxInvoiceFile.Norm(merchant).Replace("(주)", "").Replace("㈜", "").Replace("주식회사", "");
        if (name.Length > 0) yield return "N:" + name;
    }

    /// 이 행을 뭐라고 적을지. 세 곳에서 왔고 그 출처를 같이 돌려준다 — 화면에서 보일 근거가 된다.
    public static (string Category, CategorySource Source) Categorize(
        HometaxCardFile.Row row,
        IReadOnlyDictionary<string, string> learned)
    {
        // A learned category with a non-empty value wins over the overseas check and the keyword
        // rules.
        foreach (var key in MerchantKeys(row.Merchant, row.MerchantBizNo))
            if (learned.TryGetValue(key, out var hit) && hit.Length > 0) return (hit, CategorySource.Learned);

        if (OverseasExpense.IsKnownOverseas(row.Merchant))
            return ("지급수수료", CategorySource.Rule);

        // Industry alone is tried first, so an industry match beats a word that only appears in
        // the merchant name, even if the name's rule comes earlier.
        foreach (var text in new[] { row.Industry, row.Industry + " " + row.BizType + " " + row.Merchant })
        {
            var hay = text.ToUpperInvariant();
            // The first matching category wins, and matching is by substring. For example, "KTX"
            // matches 여비교통비 before 통신비 can see its "KT".
            foreach (var (category, words) in Rules)
                if (words.Any(w => hay.Contains(w.ToUpperInvariant(), StringComparison.Ordinal)))
                    return (category, CategorySource.Rule);
        }
        return (DefaultCategory, CategorySource.Default);
    }

    public enum CategorySource { Learned, Rule, Default }

    // ===== 키 =====

    /// 행마다 같은 출처인지 가릴 열쇠. 승인번호가 있는 행은 승인번호·날짜·금액으로, 없는 행은
    /// 날짜·시각·카드사·끝번호·사업자번호·가맹점·금액에 파일 안에서 몇 번째인지를 붙여 만든다.
    public static List<string> BuildKeys(IReadOnlyList<HometaxCardFile.Row> rows)
    {
        var occurrence = new Dictionary<string, int>(StringComparer.Ordinal);
        var keys = new List<string>(rows.Count);
        foreach (var r in rows)
        {
            var day = r.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // Invariant "0.##" keeps keys independent of culture and separators: 12000 gives
            // "12000", 12000.5 gives "12000.5".
            var money = r.Total.ToString("0.##", CultureInfo.InvariantCulture);
            if (r.ApprovalNo.Length > 0)
            {
                // Approval keys carry no occurrence number, so repeated approval rows collapse
                // into one key.
                keys.Add(Hash("hc2:", $"A|{r.ApprovalNo}|{day}|{money}"));
                continue;
            }
            var basis = $"H|{day}|{r.Time}|{HometaxInvoiceFile.Norm(r.CardCompany)}|{r.CardTail}|{r.MerchantBizNo}|{HometaxInvoiceFile.Norm(r.Merchant)}|{money}";
            // Identical keyless rows get 1, 2, … in file order, so both are imported, and reading
            // the same file again rebuilds the same numbers and finds both.
            var n = occurrence.TryGetValue(basis, out var prev) ? prev + 1 : 1;
            occurrence[basis] = n;
            keys.Add(Hash("hc2:", basis + "|" + n.ToString(CultureInfo.InvariantCulture)));
        }
        return keys;
    }

    /// 예전(1.36까지)에 들어간 키 — '다시 가져오기'가 예전 건을 알아보도록 같이 본다(아래 BuildPlan).
    internal static List<string> BuildLegacyKeys(IReadOnlyList<HometaxCardFile.Row> rows)
    {
        var occurrence = new Dictionary<string, int>(StringComparer.Ordinal);
        var keys = new List<string>(rows.Count);
        foreach (var r in rows)
        {
            var day = r.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var money = r.Total.ToString("0.##", CultureInfo.InvariantCulture);
            var basis = r.ApprovalNo.Length > 0
                ? $"A|{r.ApprovalNo}|{day}|{money}"
                : $"H|{day}|{r.Time}|{r.CardTail}|{r.MerchantBizNo}|{HometaxInvoiceFile.Norm(r.Merchant)}|{money}";
            var n = occurrence.TryGetValue(basis, out var prev) ? prev + 1 : 1;
            occurrence[basis] = n;
            keys.Add(Hash("hc1:", basis + "|" + n.ToString(CultureInfo.InvariantCulture)));
        }
        return keys;
    }

    private static string Hash(string prefix, string text)
        => prefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 32);

    /// 우리 기록의 "카드사 *1234"와 홈택스의 카드사가 같은 카드인지 본다. 끝번호로만
    /// 맞추면 같은 번호의 다른 카드사 건이 합쳐질 수 있다.
    internal static bool SameCardCompany(string? recordMethod, HometaxCardFile.Row row)
    {
        var m = Regex.Match(recordMethod ?? "", @"^(.*?)\s*\*\d{1,4}$");
        // A method not shaped like "name *digits", such as "현금영수증" or a hand-picked method, cannot
        // be told apart and is treated as the same company. "신한카드 *1234" yields the name "신한카드".
        if (!m.Success || row.CardCompany.Trim().Length == 0) return true; // 형식이 다르면 이름으로는 못 가른다
        return HometaxInvoiceFile.Norm(m.Groups[1].Value) == HometaxInvoiceFile.Norm(row.CardCompany);
    }

    /// 이 가맹점에 정해 둔 공제 구분이 있으면 그 구분. 사업자번호 쪽을 이름보다 먼저 본다.
    public static string? RuleFor(IReadOnlyDictionary<string, string> rules, string merchant, string bizNo)
    {
        foreach (var key in MerchantKeys(merchant, bizNo))
            if (rules.TryGetValue(key, out var vat)) return vat;
        return null;
    }

    /// 가져오기 전에 무엇이 들어갈지 적어 본다. 들어가기 전에 보여 주고 고를 수 있게 한다.
    public static Plan BuildPlan(AppDb db, HometaxCardFile.ParseResult file)
    {
        var imported = db.GetHometaxCardImportMap();
        var ruleMap = db.GetMerchantVatRules();
        var learned = db.GetLearnedExpenseCategories();
        var keys = BuildKeys(file.Rows);
        var legacy = BuildLegacyKeys(file.Rows);
        var batch = new HashSet<string>(StringComparer.Ordinal);
        var planned = new List<PlannedRow>(file.Rows.Count);
        for (var i = 0; i < file.Rows.Count; i++)
        {
            var r = file.Rows[i];
            // 새 키로 먼저 찾고, 없으면 예전 키로 찾는다. 예전 키로 잡힌 건은 승인번호가 있거나
            // 카드사가 맞을 때만 같은 건으로 본다.
            var priorMatch = imported.TryGetValue(keys[i], out var m) ? m
                : imported.TryGetValue(legacy[i], out var lm) && (r.ApprovalNo.Length > 0 || SameCardCompany(lm.PaymentMethod, r)) ? lm
                : null;
            // Add returns false when the key was already seen in this file. Keyless rows are
            // numbered so they never repeat, but rows with the same approval number, day and
            // amount do, and every copy after the first counts as a duplicate.
            var inFile = !batch.Add(keys[i]);
            var dup = priorMatch != null || inFile;
            // 가맹점별 공제 규칙이 있으면 그것을 따른다. 해외와 정산대행 가맹점은 규칙을 건너뛴다.
            var ruledVat = OverseasExpense.IsKnownOverseas(r.Merchant) || CardMerchants.IsPaymentAgent(r.Merchant) ? null : RuleFor(ruleMap, r.Merchant, r.MerchantBizNo);
            var vat = ruledVat ?? VatClassFor(r);
            // 이미 있는 건의 공제 구분이 바뀌었으면 고친다. 다만 어느 쪽이든 해외면 넘기지 않는다.
            var vatChanged = priorMatch != null && !inFile
                && vat != "해외" && priorMatch.VatClass != "해외"
                && vat != priorMatch.VatClass;
            var (category, catSource) = Categorize(r, learned);
            planned.Add(new PlannedRow
            {
                Source = r, Key = keys[i], IsDuplicate = dup,
                ExistingId = (priorMatch?.Id) ?? 0L,
                VatChanged = vatChanged, NewVat = vatChanged ? vat : "", Vat = vat, ByRule = ruledVat != null,
                Category = category, CategorySource = catSource,
                // 새 건과 공제 칸만 바뀐 건을 미리 체크해 둔다(사람이 풀 수 있다).
                Selected = !dup || vatChanged
            });
        }
        return new Plan(file, planned);
    }

    /// 결제수단 칸. 고른 값이 있으면 그것을, 자동이면 현금영수증 또는 "카드사 *끝번호".
    public static string PaymentMethodFor(HometaxCardFile.Row row, HometaxCardFile.FileKind kind, string choice)
    {
        // A blank choice or AutoMethod means the method is derived from the row.
        if (choice.Trim().Length > 0 && choice != AutoMethod) return choice.Trim();
        if (kind == HometaxCardFile.FileKind.CashReceipt) return "현금영수증";
        // With no card company the result is "카드 *1234", or just "카드" when the tail is empty too.
        var company = row.CardCompany.Length > 0 ? row.CardCompany : "카드";
        return row.CardTail.Length > 0 ? company + " *" + row.CardTail : company;
    }

    /// 홈택스가 적은 공제 여부를 우리 표기로.
    public static string VatClassFor(HometaxCardFile.Row row)
        => OverseasExpense.IsKnownOverseas(row.Merchant) ? "해외"
           : row.IsNonDeductible ? "불공제"
           : "";

    public static string MemoFor(HometaxCardFile.Row row, HometaxCardFile.FileKind kind)
    {
        var bits = new List<string> { kind == HometaxCardFile.FileKind.Card ? "홈택스 카드내역" : "홈택스 현금영수증" };
        if (row.IsCancel) bits.Add("취소");
        if (row.IsNonDeductible) bits.Add("불공제");
        if (row.Tax != 0) bits.Add($"부가세 {row.Tax:#,0}");
        if (row.ApprovalNo.Length > 0) bits.Add("승인 " + row.ApprovalNo);
        return string.Join(" · ", bits);
    }

    /// 고른 건을 넣고, 이미 있는 건은 사업자번호와 공제 칸만 고치며, 바꾼 분류는 가맹점별로 기억한다.
    public static Outcome Execute(AppDb db, Plan plan, string paymentChoice)
    {
        // '고른' 건만 새로 넣는다(사람이 체크를 풀 수 있다).
        var toImport = plan.Rows.Where(r => r.Selected && !r.IsDuplicate).ToList();
        // A blank category falls back to DefaultCategory.
        var pending = toImport.Select(r => (r.Key, new MoneyRecord(0, Kind, r.Source.Date,
            r.Category.Trim().Length > 0 ? r.Category.Trim() : DefaultCategory,
            r.Source.Merchant, r.Source.Total, PaymentMethodFor(r.Source, plan.File.Kind, paymentChoice), MemoFor(r.Source, plan.File.Kind),
            r.ByRule || r.Vat.Length > 0 ? r.Vat : VatClassFor(r.Source), "", 0m, ""),
            HometaxCardFile.Digits(r.Source.MerchantBizNo))).ToList();
        var added = db.InsertHometaxCardRecords(pending);
        // 이미 들어 있던 건에 사업자번호를 보강한다 — 다음부터 학습이 잡도록. 금액·분류·메모는 손대지 않는다.
        db.FillHometaxCardBizNos(plan.Rows.Where(r => r.ExistingId > 0)
            .Select(r => (r.ExistingId, HometaxCardFile.Digits(r.Source.MerchantBizNo))).ToList());
        // 공제 칸만 바뀐 건 그 칸만 고친다 — 화면에서 사람이 고친 분류·메모를 건드리지 않는다.
        var vatUpdated = 0;
        // A row the user unticked keeps its stored deduction status even when it changed.
        foreach (var r in plan.Rows.Where(r => r.Selected && r.IsDuplicate && r.VatChanged && r.ExistingId > 0))
            if (db.UpdateHometaxCardVatClass(r.ExistingId, r.NewVat)) vatUpdated++;

        var learned = 0;
        // Rows are grouped by their first key, which is the business number if there is one and
        // otherwise the name. The last row in each group decides the category. Rows with neither
        // key are dropped.
        foreach (var group in plan.Rows.Where(r => r.CategoryChanged && r.Category.Trim().Length > 0)
                     .GroupBy(r => MerchantKeys(r.Source.Merchant, r.Source.MerchantBizNo).FirstOrDefault() ?? "")
                     .Where(g => g.Key.Length > 0))
        {
            var row = group.Last();
            // The category is saved under every key, so a later row that lacks a business number
            // still finds it by name.
            foreach (var key in MerchantKeys(row.Source.Merchant, row.Source.MerchantBizNo))
                db.SaveLearnedExpenseCategory(key, row.Category.Trim());
            learned++;
        }
        // 같은 파일을 다시 가져온 건이 건너뛰어진 수를 숨기지 않는다.
        var duplicates = plan.DuplicateCount + (toImport.Count - added);
        return new Outcome(added, duplicates,
            toImport.Count(r => r.Source.IsCancel),
            learned, toImport.Sum(r => r.Source.Total), vatUpdated);
    }

    public static string SummaryText(Outcome o, int unreadable)
    {
        var extra = new List<string>();
        if (o.VatUpdated > 0) extra.Add($"공제 여부 바뀐 {o.VatUpdated}건 고침");
        if (o.Duplicates > 0) extra.Add($"이미 있는 {o.Duplicates}건 건너뜀");
        if (o.Cancels > 0) extra.Add($"취소 {o.Cancels}건은 빼기로 넣음");
        if (o.Learned > 0) extra.Add($"사용처 {o.Learned}곳 분류 기억");
        if (unreadable > 0) extra.Add($"읽지 못한 행 {unreadable}건");
        return $"{o.Imported}건 등록 · 합계 {o.Total:#,0}원" + (extra.Count > 0 ? "\n" + string.Join(", ", extra) : "");
    }

    // ===== 흐름 =====

    public static bool Run(IWin32Window? owner, AppDb db)
    {
        using var dlg = new OpenFileDialog
        {
            Title = "홈택스 카드 내역 가져오기 — 홈택스에서 내려받은 파일 선택",
            Filter = "엑셀/CSV|*.xlsx;*.xls;*.csv|모든 파일|*.*"
        };
        // RunFile runs only when the dialog returns OK.
        return dlg.ShowDialog(owner) == DialogResult.OK && RunFile(owner, db, dlg.FileName);
    }

    public static bool RunFile(IWin32Window? owner, AppDb db, string path)
    {
        var filePath = path;
        HometaxCardFile.ParseResult? file;
        try { file = HometaxCardFile.ParseFile(filePath); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "파일을 읽지 못했습니다.\n" + ex.Message, "홈택스 카드 내역 가져오기");
            return false;
        }
        // Null means the file was read but not recognised, which is separate from a read failure.
        if (file == null)
        {
            MessageBox.Show(owner,
                "홈택스 카드 내역 파일이 아닌 것 같습니다.\n\n" +
                "홈택스 > 계산서·영수증·카드 > 신용카드 매입 > 사업용 신용카드 사용내역 >\n" +
                "매입세액 공제 확인/변경에서 [엑셀 내려받기]한 파일을 선택해 주세요.\n" +
                "(현금영수증 매입내역(지출증빙) 파일도 됩니다.)",
                "홈택스 카드 내역 가져오기");
            return false;
        }
        if (file.Rows.Count == 0)
        {
            MessageBox.Show(owner, "카드 내역 행이 없습니다. 조회 기간을 확인하고 다시 내려받아 주세요.", "홈택스 카드 내역 가져오기");
            return false;
        }

        var plan = BuildPlan(db, file);
        using var dlg = new HometaxCardImportDialog(db, Path.GetFileName(filePath), plan);
        if (dlg.ShowDialog(owner) != DialogResult.OK) return false;

        Outcome outcome;
        try { outcome = Execute(db, plan, dlg.PaymentChoice); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "가져오는 중 오류가 발생했습니다.\n" + ex.Message, "홈택스 카드 내역 가져오기");
            return false;
        }
        MessageBox.Show(owner, SummaryText(outcome, file.SkippedRows), "홈택스 카드 내역 가져오기 완료");
        // True only when something was stored, so a run that only skipped duplicates returns
        // false.
        return outcome.Imported > 0 || outcome.Learned > 0 || outcome.VatUpdated > 0;
    }

    // ===== 업종 분류 =====

    /// 업종·가맹점을 보고 적을 분류를 고르는 규칙. 위에서부터 맞는 것을 쓴다.
    internal static readonly IReadOnlyList<(string Category, string[] Words)> Rules =
    [
        ("차량유지비", new[] { "주유", "충전소", "가스충전", "LPG", "에너지", "오일", "칼텍스", "SK네트웍스", "S-OIL", "에쓰오일", "현대오일뱅크", "오일뱅크", "주차", "세차", "정비", "카센터", "타이어", "하이패스", "도로공사", "자동차" }),
        ("운반비", new[] { "택배", "퀵서비스", "퀵", "화물", "화물운송", "운송주선", "물류", "우체국", "CJ대한통운", "대한통운", "로젠", "한진", "용달" }),
        ("여비교통비", new[] { "택시", "철도", "코레일", "KTX", "SRT", "고속버스", "버스", "항공", "숙박", "호텔", "모텔", "여관", "콘도" }),
        ("통신비", new[] { "통신", "전화", "KT", "SKT", "SK텔레콤", "LGU", "LG유플러스", "유플러스", "인터넷", "케이블" }),
        ("수도광열비", new[] { "전기", "한국전력", "한전", "도시가스", "수도" }),
        ("사무용품비", new[] { "문구", "오피스", "사무용품", "인쇄", "복사" }),
        ("식비", new[] { "음식", "식당", "한식", "중식", "일식", "양식", "분식", "치킨", "피자", "제과", "베이커리", "커피", "카페", "음료", "도시락", "김밥", "국밥", "주점", "요식", "푸드", "레스토랑", "뷔페" }),
        ("소모품비", new[] { "마트", "슈퍼", "편의점", "다이소", "할인점", "잡화", "철물", "생활용품", "쿠팡", "이마트", "홈플러스", "롯데마트", "코스트코" }),
        ("수수료", new[] { "수수료", "결제대행", "PG" }),
        ("보험료", new[] { "보험", "손해보험", "화재" })
    ];

    internal sealed class PlannedRow
    {
        public required HometaxCardFile.Row Source { get; init; }
        public required string Key { get; init; }
        public required bool IsDuplicate { get; init; }
        public string Category { get; set; } = "";
        public CategorySource CategorySource { get; set; }
        public bool CategoryChanged { get; set; }
        public bool Selected { get; set; }
        public long ExistingId { get; init; }
        public bool VatChanged { get; init; }
        public string NewVat { get; init; } = "";
        public string Vat { get; init; } = "";
        public bool ByRule { get; init; }

        /// 골라서 걸러 낼 수 있는 건. 이미 있는 건은 뺀다. 공제 칸만 바뀐 건(VatChanged)은 고를 수 있다.
        public bool CanPick => !IsDuplicate || VatChanged;

        /// <summary>
        /// Any NewVat other than "불공제" is shown as deductible, since an empty class means
        /// deductible.
        /// </summary>
        public string StateText => !VatChanged
            ? (!IsDuplicate ? (Source.IsCancel ? "새로 등록(취소)" : "새로 등록") : "이미 있음")
            : NewVat == "불공제" ? "이미 있음 · 불공제로 바뀜" : "이미 있음 · 공제로 바뀜";

        public string SourceText => CategorySource switch { CategorySource.Learned => "배운 분류", CategorySource.Rule => "업종 규칙", _ => "기본" };
    }

    internal sealed record Plan(HometaxCardFile.ParseResult File, List<PlannedRow> Rows)
    {
        public int NewCount => Rows.Count(r => !r.IsDuplicate);
        public int DuplicateCount => Rows.Count(r => r.IsDuplicate);
    }

    internal sealed record Outcome(int Imported, int Duplicates, int Cancels, int Learned, decimal Total, int VatUpdated = 0);
}
