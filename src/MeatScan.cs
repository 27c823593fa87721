using System.Globalization;

namespace JalvaTec;

/// <summary>Field rules for a scanned sheet — the safety net in front of auto-save.</summary>
internal static partial class MeatScan
{
    /// <summary>The source kinds Gemini reports for one page.</summary>
    public const string MeatInvoice = "meat_invoice";
    public const string PurchaseSlip = "purchase_slip";
    public const string SupplyReceipt = "supply_receipt";
    public const string LedgerPage = "ledger_page";
    public const string GradeCert = "grade_cert";
    public const string Other = "other";
    public const string InvoiceDocKind = "거래명세서 원본";
    public const string CertDocKind = "등급판정·도축검사 증명서";
    private static readonly string[] Kinds =
        { MeatInvoice, PurchaseSlip, SupplyReceipt, LedgerPage, GradeCert, Other };

    public static string NormalizeKind(string? kind)
    {
        // Spaces and hyphens become underscores, so "Meat-Invoice " reads as meat_invoice. Any
        // kind not in Kinds comes back as "", which callers treat as unclassified.
        var k = (kind ?? "").Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
        return Kinds.Contains(k) ? k : "";
    }

    public enum TraceState { Empty, Ok, Bad }

    public static TraceState Trace(string? value)
    {
        var v = (value ?? "").Trim();
        if (v.Length == 0) return TraceState.Empty;
        return MeatManagementRules.TraceFormat(v) ? TraceState.Ok : TraceState.Bad;
    }

    public static bool FormatOk(string? value) => Trace(value) == TraceState.Ok;

    /// <summary>A document counts as a meat invoice when Gemini classified it as one, or —
    ///   unless it is a supply receipt, a grading certificate or a ledger page — when it
    ///   carries at least one row with a trace number.</summary>
    public static bool IsMeatDoc(GeminiScanResult? r)
    {
        if (r == null) return false;
        var kind = NormalizeKind(r.DocKind);
        if (kind == MeatInvoice) return true;
        if (kind is SupplyReceipt or GradeCert or LedgerPage) return false;
        // For an unknown or other kind, one non-blank trace number is enough.
        return r.Items.Any(x => (x.TraceNo ?? "").Trim().Length > 0);
    }

    /// <summary>Only a grading certificate stays out of the purchase list.</summary>
    public static bool CreatesPurchase(GeminiScanResult? r) =>
        NormalizeKind(r?.DocKind) != GradeCert;

    /// <summary>A line whose 계산 column cannot be backed by its own quantity and unit price,
    ///   worth a second look. null = nothing to check (no amount shown, or no unit price).</summary>
    public static string? AmountWarning(string name, decimal qty, decimal? kg, decimal price, decimal amount)
    {
        if (amount <= 0m || price <= 0m) return null;
        // The tolerance is 2 or 1% of the amount, whichever is larger. An amount of 150,000 allows
        // 1,500, and an amount of 100 allows 2.
        var tol = Math.Max(2m, amount * 0.01m);
        // qty×단가 — or kg×단가 when the quantity column is a box count on a weight-priced line.
        var viaQty = qty > 0m && Math.Abs(qty * price - amount) <= tol;
        var viaKg = kg is > 0m && Math.Abs(kg.Value * price - amount) <= tol;
        if (viaQty || viaKg) return null;
        var basis = kg is > 0m
            ? $"kg {kg.Value:0.##}×단가 {price:#,0}={kg.Value * price:#,0}"
            : $"수량 {qty:0.##}×단가 {price:#,0}={qty * price:#,0}";
        return $"{name}: 금액 {amount:#,0}원이 {basis}과 다릅니다";
    }

    /// <summary>A line's (quantity, unit) as the 입고 screen should show it: the printed quantity,
    ///   unless only the weight backs the line's amount.</summary>
    public static (decimal qty, string unit) LineQuantity(GeminiScanLine line)
    {
        if (line.Kg is not (> 0m and var kg)) return (line.Quantity, line.Unit);
        if (line.Quantity <= 0m) return (kg, "kg");
        var tol = Math.Max(2m, line.Amount * 0.01m);
        var byKg = line.UnitPrice > 0m && line.Amount > 0m && Math.Abs(kg * line.UnitPrice - line.Amount) <= tol;
        var byQty = line.UnitPrice > 0m && line.Amount > 0m && Math.Abs(line.Quantity * line.UnitPrice - line.Amount) <= tol;
        // The weight is used only when it alone backs the amount. Three boxes, 12.5 kg, 단가 8,000
        // and 금액 100,000 gives (12.5, "kg"). When both the weight and the quantity fit, the
        // printed quantity is kept.
        return (byKg && !byQty) ? (kg, "kg") : (line.Quantity, line.Unit);
    }

    private static readonly string[] TotalWords =
        { "합계", "소계", "총계", "누계", "전미수", "현미수", "총미수", "미수금",
          "전잔액", "현잔액", "잔액", "당일합계", "금일합계", "페이지합계" };

    /// <summary>A 소계/합계/누계 printed as a row of its own, possibly INSIDE the table (the
    ///   page subtotal of a long invoice). Such a line is a printed total, not bought stock.</summary>
    public static bool IsTotalLine(GeminiScanLine line)
    {
        var name = (line.Name ?? "").Replace(" ", "");
        // The name must be 8 characters or fewer once spaces are removed, so a product name that
        // contains 합계 is not caught. An exact word always matches. A word that only starts the
        // name matches only when the quantity is 0 or less.
        return name.Length > 0 && name.Length <= 8
            && TotalWords.Any(w => name == w || (name.StartsWith(w, StringComparison.Ordinal)
                                                 && line.Quantity <= 0m));
    }

    /// <summary>What a multi-page photo is really worth, given each page's printed amount and
    ///   its subtotal:
    ///   a single printed amount is taken as it is;
    ///   the last printed amount matching the sum of all subtotals wins when more than one page
    ///   has a subtotal;
    ///   all printed amounts equal, but not each matching its own subtotal → one of them;
    ///   otherwise every printed amount is summed.</summary>
    public static decimal CombinedPrinted(IReadOnlyList<(decimal Page, decimal Subtotal)> pages)
    {
        var printed = pages.Where(p => p.Page > 0m).ToList();
        if (printed.Count == 0) return 0m;
        if (printed.Count == 1) return printed[0].Page;
        // This sums every page, including pages with no printed amount, because a page can carry a
        // subtotal without a printed total.
        var pagesSum = pages.Sum(p => p.Subtotal);
        // LastOrDefault gives (0, 0) when no printed amount is within tolerance of the subtotal
        // sum, which is why the next line tests total.Page > 0.
        var total = printed.LastOrDefault(p => Math.Abs(p.Page - pagesSum) <= ScanChecks.Tolerance(p.Page));
        // Pages (50,000, 50,000) and (120,000, 70,000) have subtotals summing to 120,000, so the
        // second page's 120,000 is the grand total rather than 170,000.
        if (total.Page > 0m && pages.Count(p => p.Subtotal > 0m) > 1)
            return total.Page;
        // Pages (120,000, 0) and (120,000, 0) repeat one total on every sheet, so the result is
        // 120,000, not 240,000.
        if (printed.All(p => p.Page == printed[0].Page)
            && !printed.All(p => Math.Abs(p.Page - p.Subtotal) <= ScanChecks.Tolerance(p.Page)))
            return printed[0].Page;
        // Pages (50,000, 50,000) and (70,000, 70,000) each print only their own amount, so the
        // result is 120,000.
        return printed.Sum(p => p.Page);
    }

    /// <summary>What the gates warn about, in plain words — the editor shows them before 저장.</summary>
    public static List<string> Warnings(GeminiScanResult r, AppDb? db = null)
    {
        var warnings = new List<string>();
        var kind = NormalizeKind(r.DocKind);
        // A certificate gets only this warning, and none of the row checks run.
        if (kind == GradeCert)
        {
            warnings.Add("등급판정·도축검사 증명서로 보입니다 — 매입으로 저장하지 않습니다. [🗂 서류함에 보관]을 누르세요.");
            return warnings;
        }
        if (kind == LedgerPage)
            warnings.Add("손글씨 장부로 보입니다 — 여러 날짜·거래처를 한 전표로 합치지 말고 거래마다 나눠 입력하세요.");
        // Documents that are not meat documents stop here, with at most the ledger warning.
        if (!IsMeatDoc(r)) return warnings;
        // Total rows are left out here so they are not counted as lines with a missing trace
        // number.
        var items = r.Items.Where(x => !IsTotalLine(x)).ToList();
        var badTrace = items.Count(x => Trace(x.TraceNo) == TraceState.Bad);
        var emptyTrace = items.Count(x => Trace(x.TraceNo) == TraceState.Empty);
        if (badTrace > 0)
            warnings.Add($"이력번호 형식이 맞지 않는 줄 {badTrace}개(빨간 칸) — " +
                         "숫자 12자리, L+숫자 14자리 또는 수입 묶음번호 숫자 24자리. 글자를 사진과 대조해 수정하세요.");
        if (emptyTrace > 0)
            warnings.Add($"이력번호가 빈 줄 {emptyTrace}개 — 저장해도 매입은 되고, " +
                         "축산물 관리 [오늘 할 일]에 '이력번호 확인 필요'로 남습니다.");
        // At most three amount warnings are shown.
        foreach (var w in items.Select(x => AmountWarning(x.Name, x.Quantity, x.Kg, x.UnitPrice, x.Amount)).OfType<string>().Take(3))
            warnings.Add(w);
        if (db != null)
        {
            var myName = ScanChecks.CoreName(db.GetSetting("company.name", ""));
            // The length check keeps a blank or one-letter shop name from matching every partner.
            if (myName.Length >= 2 && ScanChecks.CoreName(r.PartnerName) == myName)
                warnings.Add("읽은 매입처가 우리 가게 이름입니다 — 명세서의 공급자(파는 쪽) 상호로 선택하세요.");
        }
        return warnings;
    }

    // ── 부위 — the part the operator confirmed, learned per product ────

    public static string LearnedPartKey(long productId) =>
        "meat.part." + productId.ToString(CultureInfo.InvariantCulture);

    /// <summary>The part to propose for a line: the one recorded last time this product arrived,
    ///   else MeatExport's own reading of the printed name.</summary>
    public static string SuggestPart(AppDb db, long productId, string itemName)
    {
        if (productId > 0)
        {
            // A learned part takes precedence over reading the name. When productId is 0 or less,
            // the lookup is skipped.
            var learned = db.GetSetting(LearnedPartKey(productId), "").Trim();
            if (learned.Length > 0) return learned;
        }
        return MeatExport.DetectPart(itemName)?.PartName ?? "";
    }

    public static void LearnPart(AppDb db, long productId, string part)
    {
        part = (part ?? "").Trim();
        if (productId <= 0 || part.Length == 0) return;
        // The setting is written only when the part has changed.
        if (db.GetSetting(LearnedPartKey(productId), "") != part)
            db.SaveSetting(LearnedPartKey(productId), part);
    }

    /// <summary>page is 1-based for a PDF, 0 for a picture.</summary>
    internal static int SourcePage(string image, int page) =>
        page > 0 && image.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? page : 0;

    internal sealed record SaveLine(int LineIndex, string Name, string Trace, decimal? Kg, decimal? Boxes,
                                    string Part, string Species, string Grade, string Cold,
                                    string Image = "", int Page = 0);

    /// <summary>The note of a lot registered from a scanned purchase: species, part, grade and
    ///   storage, whichever are filled in.</summary>
    private static string LotNote(SaveLine line)
    {
        // The fixed first entry means the note is never empty. Blank fields are skipped.
        var parts = new List<string> { "사진 매입에서 자동 등록" };
        if (line.Species.Trim().Length > 0) parts.Add(line.Species.Trim());
        if (line.Part.Trim().Length > 0) parts.Add("부위 " + line.Part.Trim());
        if (line.Grade.Trim().Length > 0) parts.Add("등급 " + line.Grade.Trim());
        if (line.Cold.Trim().Length > 0) parts.Add(line.Cold.Trim());
        return string.Join(" · ", parts);
    }

    internal sealed record SaveResult(int Lots, int Checks, long DocId, List<string> Errors);
}
