/*
 * Sorts a store's paperwork into folders. It guesses each file's folder, title, person and issue
 * date from its file name and parent folders. It plans and runs imports that merge identical files
 * by SHA-256 content, and turns PDFs and photos into thumbnails, a bundled image PDF or printed
 * pages. The classifiers (FolderOf, Classify and the ByName, ByFolder and title helpers) feed the
 * import plan and also the grouping, essential-set and expiry views. PlanFiles must run before
 * Import, because Import rehashes every planned source and refuses any that changed. Rendering
 * goes through one shared lock and a process-wide thumbnail cache keyed by hash, and Pages hands
 * out lazy page builders that BuildBundle and PrintPages call one page at a time.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>서류함 — 가게 서류를 폴더로 나누고, 가져오고, 묶어 내고, 인쇄합니다.</summary>
internal static class DocCabinet
{
    /// <summary>페이지 간 이동 키 — 업무 페이지로 가도 이 이름으로 돌아옵니다.</summary>
    public const string PageKey = "doc_cabinet";

    /// <summary>출처 경로의 고정 꼬리표 — 이것으로 서류함이 끌어올린 원본을 알아봅니다.</summary>
    public const string SourceTag = "서류함";

    /// <summary>
    /// Folder keys shared by Defaults, the classifiers and the views below. KOther is the last
    /// resort for cabinet files. KMeatTrade catches documents that did not come from the cabinet,
    /// and Counts hides it while it holds nothing.
    /// </summary>
    public const string KBiz = "biz", KPermit = "permit", KMailOrder = "mailorder", KTrace = "trace",
        KHealth = "health", KEdu = "edu", KBank = "bank", KSeal = "seal",
        KOtherPermit = "otherpermit", KOther = "other", KMeatTrade = "meattrade";

    /// <summary>테스트 전용 — 미리보기 창을 띄우지 않고 인쇄 설정만 걸어 봅니다.</summary>
    internal static Func<PrintDocument, bool>? PreviewForTest;

    /// <summary>
    /// Fixed built-in list, independent of folders the user adds. DefaultName looks entries up by
    /// key, and FolderOf matches a document's Kind against their names, so renaming an entry
    /// changes how existing documents classify.
    /// </summary>
    public static readonly DocFolder[] Defaults =
    [
        new(KBiz, "사업자등록증·증명", "🏢", "#2563EB", 10, true),
        new(KPermit, "영업신고증·신고필증", "📜", "#16A34A", 20, true),
        new(KMailOrder, "통신판매업신고", "🛒", "#0891B2", 30, true),
        new(KTrace, "이력추적관리 등록증", "🔖", "#7C3AED", 40, true),
        new(KHealth, "보건증", "🩺", "#DC2626", 50, true),
        new(KEdu, "위생교육 수료증", "🎓", "#CA8A04", 60, true),
        new(KBank, "통장사본", "🏦", "#0F766E", 70, true),
        new(KSeal, "도장·서명", "🔴", "#B91C1C", 80, true),
        new(KOtherPermit, "기타 인허가·확인증", "📋", "#475569", 90, true),
        new(KOther, "기타", "📁", "#64748B", 100, true),
        new(KMeatTrade, "축산물 거래 서류", "🥩", "#9F1239", 110, true),
    ];

    public static readonly string[] Icons = ["📁", "📄", "📜", "📋", "🏢", "🏪", "🛒", "🔖", "🩺", "🎓", "🏦", "🔴", "✅", "⭐", "🧾", "🥩", "🐟", "🍞", "🧪", "🔥"];
    public static readonly string[] Colors =
        ["#2563EB", "#16A34A", "#0891B2", "#7C3AED", "#DC2626", "#CA8A04", "#0F766E", "#B91C1C",
         "#475569", "#EA580C", "#DB2777", "#64748B"];

    /// <summary>
    /// Office files can be imported (Supported) but are not printable. RenderThumb draws a
    /// placeholder plate for them, and Pages skips them with a message.
    /// </summary>
    public static readonly string[] OfficeExtensions = [".hwp", ".hwpx", ".xlsx", ".xls", ".docx", ".doc"];
    public static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png"];

    /// <summary>
    /// An unknown key comes back unchanged, e.g. "custom1" gives "custom1".
    /// </summary>
    public static string DefaultName(string key) => Defaults.FirstOrDefault(d => d.Key == key)?.Name ?? key;

    public static System.Drawing.Color ColorOf(DocFolder f)
    {
        // A blank color falls back to slate "#64748B". A string FromHtml cannot parse throws and
        // lands on SlateGray, so a bad stored value never stops drawing.
        try { return System.Drawing.ColorTranslator.FromHtml(f.Color.Length > 0 ? f.Color : "#64748B"); }
        catch { return System.Drawing.Color.SlateGray; }
    }

    /// <summary>넣을 수 있는 파일인지 — PDF·사무 문서·사진.</summary>
    public static bool Supported(string path)
    {
        // The extension is lower-cased first, so "SCAN.PDF" and "photo.JPG" are accepted. A file
        // with no extension yields "" and is rejected.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".pdf" || ImageExtensions.Contains(ext) || OfficeExtensions.Contains(ext);
    }

    /// <summary>이 프로그램이 바로 인쇄할 수 있는 파일인지 — PDF·사진만.</summary>
    public static bool IsPrintable(string path)
    {
        // Only PDFs and JPEG/PNG images pass; Office files return false here.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".pdf" || ImageExtensions.Contains(ext);
    }

    public static bool IsPdf(string path) => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    // ────────────────────────────────────────── 분류

    /// <summary>서류 한 장의 폴더 — 명시 지정이 우선하고, 없으면 종류 이름으로, 그것도 아니면 제목으로 잡습니다.</summary>
    public static string FolderOf(MeatDocument d, IReadOnlyCollection<DocFolder>? folders = null)
    {
        // An explicit folder wins only if it is in the given list; with no list, any non-empty
        // value wins. A document whose folder was deleted therefore falls through to the
        // name-based rules.
        if (d.Folder.Length > 0 && (folders is null || folders.Any(f => f.Key == d.Folder))) return d.Folder;
        DocFolder? byKind = Defaults.FirstOrDefault(f => f.Name == d.Kind);
        if (byKind is not null) return byKind.Key;
        // Spaces are removed so that "보건 증" still matches "보건증". The checks below run in order, so
        // the first keyword hit decides; health is tested before permits and business
        // registration.
        string joined = (d.Kind + " " + d.Title).Replace(" ", "");
        if (Has(joined, "보건증", "건강진단")) return KHealth;
        if (Has(joined, "수료", "위생교육")) return KEdu;
        if (Has(joined, "영업신고", "신고필증", "영업허가", "영업등록")) return KPermit;
        if (Has(joined, "사업자등록")) return KBiz;
        if (Has(joined, "통신판매")) return KMailOrder;
        if (Has(joined, "이력추적")) return KTrace;
        if (Has(joined, "통장")) return KBank;
        // Last resort: documents tagged with SourceTag go to KOther, and every other source goes
        // to KMeatTrade.
        return d.Source == SourceTag ? KOther : KMeatTrade;
    }

    /// <summary>
    /// True when any of the words appears anywhere in the text, ignoring case.
    /// </summary>
    private static bool Has(string text, params string[] words) =>
        words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>끌어와 이름에 남은 복사본 꼬리표 — ` - 복사본`/` - 복사본 (2)`/` - DESKTOP-…` 같은 PC 이름·`(1)` 같은 번호를 뗍니다. 네 번까지 거듭 봅니다.</summary>
    public static string StripCopy(string name)
    {
        // Runs at most four passes and stops as soon as a pass changes nothing. Example: "사업자등록증 -
        // 복사본 (2) (1)". In pass one, CopyMark removes " - 복사본 (2)" and TrailingNumber removes "
        // (1)", leaving "사업자등록증". Pass two changes nothing and ends the loop.
        string value = name;
        for (int step = 0; step < 4; step++)
        {
            string before = value;
            value = CopyMark.Replace(value, "");
            value = TrailingNumber.Replace(value, "");
            value = PcSuffix.Replace(value, "");
            // Also strips "-<this PC's name>" even when PcSuffix misses it. One-letter machine
            // names are ignored so that a single trailing letter is not cut.
            string machine = Environment.MachineName;
            if (machine.Length > 1 && value.EndsWith("-" + machine, StringComparison.OrdinalIgnoreCase))
                value = value[..^(machine.Length + 1)];
            value = value.Trim();
            if (value == before) break;
        }
        // If stripping removes everything, e.g. a name that is only "(1)", the trimmed original
        // name is returned so a title is never empty.
        return value.Length > 0 ? value : name.Trim();
    }

    /// <summary>이름에 붙은 복사본 꼬리표의 수 — 같은 파일 여럿 가운데 원본다운 것을 고를 때 씁니다.</summary>
    public static int CopyMarks(string name) =>
        CopyMark.Matches(name).Count + (TrailingNumber.IsMatch(name) ? 1 : 0) + (PcSuffix.IsMatch(name) ? 1 : 0);

    /// <summary>
    /// Matches " - 복사본", "-Copy (3)" or " - 사본" anywhere, ignoring case. CopyMarks counts each
    /// occurrence separately.
    /// </summary>
    private static readonly Regex CopyMark = new(@"\s*-\s*(복사본|Copy|사본)(\s*\(\d+\))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only a parenthesised number at the very end, such as " (2)".
    /// </summary>
    private static readonly Regex TrailingNumber = new(@"\s*\(\d+\)\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A trailing hyphen segment shaped like a device name. It covers
    /// DESKTOP/LAPTOP/NOTEBOOK/PC/WIN prefixes, hyphen-joined upper-case or digit chunks, an
    /// upper-case run of five or more starting with a letter, or a word ending in upper-case PC
    /// plus digits, optionally followed by "-number". There is no IgnoreCase, so lower-case
    /// suffixes are left alone. An ordinary code like "-ABC12" matches too and is removed.
    /// </summary>
    private static readonly Regex PcSuffix = new(
        @"-(?:(?:DESKTOP|LAPTOP|NOTEBOOK|PC|WIN)[-A-Z0-9]*|[A-Z0-9]{2,}(?:-[A-Z0-9]+)+|[A-Z][A-Z0-9]{4,}|[가-힣A-Za-z0-9]*PC\d*)(?:-\d+)?\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>이름 안의 발행일 — 가장 먼저 나오는 날짜. 틀린 달력 날짜는 붙이지 않습니다.</summary>
    public static DateTime? DateIn(string name)
    {
        // The patterns are tried in order: separated yyyy-m-d, compact yyyymmdd, then six-digit
        // yymmdd. Each pattern is scanned to the end before the next one is tried. The lookarounds
        // keep matches from starting or ending inside a longer digit run. Example: "보건증_20260401"
        // fails the first pattern and gives 2026-04-01 from the second.
        foreach (string pattern in new[] { @"(?<!\d)(20\d{2})[-._](\d{1,2})[-._](\d{1,2})(?!\d)", @"(?<!\d)(20\d{2})(\d{2})(\d{2})(?!\d)", @"(?<!\d)(\d{2})(\d{2})(\d{2})(?!\d)" })
        {
            foreach (Match match in Regex.Matches(name, pattern, RegexOptions.CultureInvariant))
            {
                int year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                if (year < 100) year += 2000; // 260401의 둘은 연도입니다
                int month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                int day = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                // Impossible dates are skipped rather than handed to the DateTime constructor,
                // which would throw. For example "260431" is rejected because April 2026 has 30
                // days, and the next match is tried.
                if (year >= 2000 && year <= 2099 && month is >= 1 and <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
                    return new DateTime(year, month, day);
            }
        }
        return null;
    }

    /// <summary>
    /// Parent folders are searched nearest-first (Reverse, since dirs run from root to leaf), and
    /// only then the file name. It returns 0 when no 19xx/20xx year appears. Example: dirs ["서류",
    /// "2025년"] with name "보건증" gives 2025.
    /// </summary>
    public static int YearIn(IEnumerable<string> folders, string name)
    {
        foreach (string folder in folders.Reverse())
        {
            // The optional "년" lets both "2025" and "2025년" match. The trailing lookahead rejects
            // "20251", because no digit may follow the year.
            Match match = Regex.Match(folder, @"(?<!\d)((?:19|20)\d{2})\s*년?(?!\d)", RegexOptions.CultureInvariant);
            if (match.Success) return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        Match year = Regex.Match(name, @"(?<!\d)((?:19|20)\d{2})(?!\d)", RegexOptions.CultureInvariant);
        return year.Success ? int.Parse(year.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    /// <summary>보건증 곁의 사람 이름 — 괄호·"보건증_이름"·"이름보건증". 직책·업무 이름은 빼고 봅니다.</summary>
    public static string PersonIn(string name)
    {
        // First form: a bracketed name right after the keyword. "보건증(이름)" and "건강진단결과서[이름]" both
        // give "이름".
        Match match = Regex.Match(name, @"(?:보건증|건강진단(?:결과서)?)\s*[\(\[]\s*([^\)\]]+?)\s*[\)\]]", RegexOptions.CultureInvariant);
        if (match.Success) return match.Groups[1].Value.Trim();
        // Second form: keyword, then a space, underscore or hyphen, then 2–4 Hangul letters not
        // followed by more Hangul, so a longer word does not count as a name.
        match = Regex.Match(name, @"(?:보건증|건강진단(?:결과서)?)[\s_\-]+([가-힣]{2,4})(?![가-힣])", RegexOptions.CultureInvariant);
        if (match.Success) return match.Groups[1].Value;
        // Third form: 2–4 Hangul letters directly before the keyword, with no Hangul before them.
        match = Regex.Match(name, @"(?<![가-힣])([가-힣]{2,4})[\s_\-]*(?:보건증|건강진단)", RegexOptions.CultureInvariant);
        // Role and trade words are not names, so "직원보건증" gives "" rather than "직원".
        if (match.Success && match.Groups[1].Value is not ("직원" or "사장" or "대표" or "식품")) return match.Groups[1].Value;
        return "";
    }

    /// <summary>파일 이름으로 정하는 폴더 — 잡히지 않으면 null.</summary>
    internal static string? ByName(string baseName)
    {
        // This order differs from FolderOf. Mail-order and traceability are tested before business
        // registration and permits, so "이력추적관리 등록증" becomes KTrace before the generic "등록증" rule
        // at the end can catch it.
        string n = baseName.Replace(" ", "");
        if (Has(n, "보건증", "건강진단")) return KHealth;
        if (Has(n, "통신판매")) return KMailOrder;
        if (Has(n, "이력추적")) return KTrace;
        if (Has(n, "사업자등록")) return KBiz;
        if (Has(n, "영업신고", "신고필증", "영업등록", "영업허가")) return KPermit;
        if (Has(n, "통장", "계좌")) return KBank;
        if (Has(n, "수료증", "위생교육", "교육수료")) return KEdu;
        // "사인" counts only as a standalone word (no Hangul on either side), so "사인_2026" matches
        // but "검사인" does not.
        if (Has(n, "도장", "직인", "인감", "서명", "stamp", "seal", "signature") || Regex.IsMatch(n, @"(^|[^가-힣])사인($|[^가-힣])")) return KSeal;
        // Generic certificate words fall into the other-permit folder. Returning null lets
        // Classify try the parent folders next.
        if (Has(n, "확인증", "등록증", "허가증", "신고증", "지정서", "인증서", "가맹점", "필증")) return KOtherPermit;
        return null;
    }

    /// <summary>
    /// Reads the parent folder names (joined, spaces removed) and is consulted only when the file
    /// name gave nothing. An empty path returns null, so Classify lands on KOther. Education is
    /// tested first here, so a folder named with "교육" wins over the later checks.
    /// </summary>
    private static string? ByFolder(string folders)
    {
        string d = folders.Replace(" ", "");
        if (d.Length == 0) return null;
        if (Has(d, "수료증", "교육")) return KEdu;
        if (Has(d, "보건증", "건강진단")) return KHealth;
        if (Has(d, "통장")) return KBank;
        if (Has(d, "도장", "직인", "서명")) return KSeal;
        if (Has(d, "사업자")) return KBiz;
        if (Has(d, "통신판매")) return KMailOrder;
        if (Has(d, "이력추적")) return KTrace;
        if (Has(d, "영업", "영엉", "신고필증", "신고증")) return KPermit;
        return null;
    }

    /// <summary>파일 이름에서 종류가 되는 말만 남깁니다 — 연도·날짜는 따로 받아 두었으니 제목에는 두지 않습니다.</summary>
    public static string CleanTitle(string baseName)
    {
        // Dates are replaced by a space: compact 20xxxxxx, any six digits, or separated yyyy-m-d.
        // Example: "사업자등록증_20260401" becomes "사업자등록증_ ", then "사업자등록증· " after the underscore
        // swap, and finally "사업자등록증" after the collapse and trim below.
        string name = Regex.Replace(baseName, @"(?<!\d)(20\d{6}|\d{6}|20\d{2}[-._]\d{1,2}[-._]\d{1,2})(?!\d)", " ", RegexOptions.CultureInvariant);
        name = name.Replace('_', '·');
        // 붙여 쓴 괄호("보건증(이름)엘리베이터")는 사람 이름과 뒤따르는 말을 나눕니다
        name = Regex.Replace(name, @"\)(?=[^\s\)·])", ") ", RegexOptions.CultureInvariant);
        // Collapses runs of whitespace and trims leftover separators (space, hyphen, middle dot,
        // period) from both ends.
        name = Regex.Replace(name, @"\s+", " ", RegexOptions.CultureInvariant).Trim(' ', '-', '·', '.');
        // A name made only of a date, e.g. "20260401", would clean to nothing, so the original
        // name is kept instead.
        return name.Length > 0 ? name : baseName.Trim();
    }

    /// <summary>수료증 이름은 업종 이름만 — "2026년 온라인 즉석판매제조ㆍ가공업 위생교육 수료증"을 "즉석판매제조·가공업 위생교육 수료증"으로 줄입니다.</summary>
    public static string EduTitle(string baseName)
    {
        // Years and spaces are removed before the keyword tests. The tests run in order, so "즉석"
        // beats "축산물" when both appear. Example: "2025 식육판매업 위생교육" gives "축산물(식육판매업) 위생교육 수료증".
        string removed = Regex.Replace(baseName, @"(?<!\d)(19|20)\d{2}\s*년?(?!\d)", "", RegexOptions.CultureInvariant).Replace(" ", "");
        string industry;
        if (removed.Contains("즉석", StringComparison.Ordinal)) industry = "즉석판매제조·가공업";
        else if (removed.Contains("기타식품", StringComparison.Ordinal)) industry = "기타식품판매업";
        else if (removed.Contains("소분", StringComparison.Ordinal)) industry = "식품소분업";
        else if (removed.Contains("식육", StringComparison.Ordinal) || removed.Contains("축산물", StringComparison.Ordinal)) industry = "축산물(식육판매업)";
        else
        {
            // With no known industry, the years and generic education words are stripped and the
            // rest is cleaned. Example: "2026 위생교육 수료증" strips to blanks, CleanTitle returns "",
            // and the result is "영업자 위생교육 수료증".
            industry = CleanTitle(Regex.Replace(baseName, @"(?<!\d)(19|20)\d{2}\s*년?(?!\d)|온라인|위생교육|수료증|교육", " ", RegexOptions.CultureInvariant));
            if (industry.Length == 0) industry = "영업자";
        }
        return industry + " 위생교육 수료증";
    }

    /// <summary>파일 하나를 어느 서류로 보고, 어떤 이름·남은 날·발행일로 넣을지 정합니다.</summary>
    public static DocGuess Classify(string relativePath, DateTime? fallback = null, IReadOnlyCollection<DocFolder>? folders = null)
    {
        // Both slash kinds are treated as separators and empty segments are dropped. Example:
        // "서류/2026년/보건증_이름.pdf" gives dirs ["서류", "2026년"] and file "보건증_이름.pdf".
        string[] parts = relativePath.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        string fileName = parts.Length > 0 ? parts[^1] : relativePath;
        string[] dirs = parts.Length > 1 ? parts[..^1] : [];
        string baseName = StripCopy(Path.GetFileNameWithoutExtension(fileName));

        // 사용자가 직접 만든 폴더 이름이 파일 이름·상위 폴더 중 하나에 있으면 그 폴더로 둡니다(결정62)
        string key = folders is null ? null! : folders
            .Where(f => !f.Builtin && f.Name.Replace(" ", "").Length >= 2)
            .OrderByDescending(f => f.Name.Length)
            .FirstOrDefault(f => (string.Join("", dirs) + baseName).Replace(" ", "")
                .Contains(f.Name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))?.Key;
        // A user folder match (longest name first, names under two characters ignored, checked
        // against all parent folders plus the base name) beats everything. Otherwise the file name
        // decides, then the parent folders, then KOther.
        key ??= ByName(baseName) ?? ByFolder(string.Join(" ", dirs)) ?? KOther;

        // The year comes from the full date when there is one, and otherwise from the folders or
        // the name.
        DateTime? date = DateIn(baseName);
        int year = date?.Year ?? YearIn(dirs, baseName);
        // A person is extracted only for health certificates. Other folders get "", so their
        // titles never carry a name.
        string person = key == KHealth ? PersonIn(baseName) : "";
        string title = key switch
        {
            KHealth => person.Length > 0 ? "보건증 — " + person : "보건증",
            KEdu => EduTitle(baseName),
            _ => CleanTitle(baseName),
        };
        // Date chain: an exact date in the name, then 1 January of a found year, then the fallback
        // (PlanFiles passes the file's last-write date), then "". Example: "2025년/수료증.pdf" with no
        // date gives "2025-01-01".
        string written = date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            ?? (year > 0 ? $"{year:0000}-01-01" : fallback?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        // BaseName is kept in the guess because PlanFiles uses it to spot several versions of one
        // document in the same folder.
        return new DocGuess(key, title, written, person, year, baseName);
    }

    /// <summary>보건증의 기본 남은 날 — 검진일로부터 1년에서 하루를 뺀 날.</summary>
    public static string DefaultExpiry(string folder, string date) =>
        folder == KHealth && DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime done)
            ? done.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "";

    /// <summary>만료일의 모양과 성분 — (글, 0 보통·1 곧 됨·2 지남), 남은 날이 적은 것부터 봅니다.</summary>
    public static (string Text, int Level) ExpiryBadge(MeatDocument d, DateTime today)
    {
        // An empty or unparsable Expires gives ("", 0), which means no badge and no alert.
        if (!DateTime.TryParseExact(d.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime until)) return ("", 0);
        // Compares calendar days only. Example: today 2026-04-01 and expiry 2026-04-20 give 19
        // days, level 1 and "19일 뒤 만료 (04-20)". A certificate expiring today has 0 days and still
        // counts as level 1.
        int days = (until.Date - today.Date).Days;
        if (days < 0) return ($"만료 {until:yyyy-MM-dd}", 2);
        if (days <= 30) return ($"{days}일 뒤 만료 ({until:MM-dd})", 1);
        return ($"{until:yyyy-MM-dd}까지", 0);
    }

    /// <summary>
    /// Only the newest certificate per person (or per title when no person is set) is checked,
    /// chosen via Latest. An expired old card that has a newer one stored therefore raises no
    /// alert. Returns null when nothing needs attention.
    /// </summary>
    public static string? ExpiryAlert(IEnumerable<MeatDocument> docs, DateTime today)
    {
        var marks = docs
            .Where(d => FolderOf(d) == KHealth)
            .GroupBy(d => d.Person.Length > 0 ? d.Person : d.Title)
            .Select(g => Latest(g))
            .Select(d => (d, tag: ExpiryBadge(d, today)))
            .Where(x => x.tag.Level > 0)
            .Select(x => (x.d.Person.Length > 0 ? x.d.Person : x.d.Title) + "(" + (x.tag.Level == 2 ? "⚠ 지남" : x.tag.Text) + ")")
            .ToList();
        return marks.Count == 0 ? null : "보건증 만료 확인: " + string.Join(", ", marks) + " — 새로 받으면 서류함에 넣어 두세요";
    }

    // ────────────────────────────────────────── 묶음

    public static List<(DocFolder Folder, int Count)> Counts(IReadOnlyCollection<DocFolder> folders, IEnumerable<MeatDocument> docs)
    {
        // Counts by the folder each document resolves to against this list. A document resolving
        // to a key missing from the list is counted in the map but never shown.
        var map = docs.GroupBy(d => FolderOf(d, folders)).ToDictionary(g => g.Key, g => g.Count());
        // Every listed folder appears, even with zero documents. The meat-trade folder is the one
        // exception and appears only when it holds something.
        return folders.Select(f => (f, map.GetValueOrDefault(f.Key))).Where(x => x.f.Key != KMeatTrade || x.Item2 > 0).ToList();
    }

    /// <summary>같은 서류의 해까지 — 같은 판의 다른 파일로 보는 기준.</summary>
    public static string VersionKey(MeatDocument d, string folder) =>
        $"{folder}|{d.Title.Trim()}|{d.Person.Trim()}" + (folder == KEdu ? "|" + YearOf(d) : "");

    /// <summary>
    /// Documents with the same version key form one group, ordered newest-first by Order. Groups
    /// sort by their folder's position in the list (a folder not in the list gets -1 and sorts
    /// first). Education groups then sort newest year first through the negated year, and
    /// everything else by title.
    /// </summary>
    public static List<DocGroup> Groups(IEnumerable<MeatDocument> docs, IReadOnlyCollection<DocFolder> folders) =>
        docs.Select(d => (d, folder: FolderOf(d, folders)))
            .GroupBy(x => VersionKey(x.d, x.folder))
            .Select(g => new DocGroup(g.Key, g.First().folder, Order(g.Select(x => x.d)).ToList()))
            .OrderBy(g => folders.ToList().FindIndex(f => f.Key == g.Folder))
            .ThenBy(g => g.Folder == KEdu ? -YearOf(g.Top) : 0)
            .ThenBy(g => g.Top.Title, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Dates are "yyyy-MM-dd" strings, so ordinal descending order is newest first, and empty dates
    /// sort last. Ties prefer the PDF, then the higher Id.
    /// </summary>
    public static IEnumerable<MeatDocument> Order(IEnumerable<MeatDocument> docs) =>
        docs.OrderByDescending(d => d.Date, StringComparer.Ordinal).ThenByDescending(d => IsPdf(d.FileName)).ThenByDescending(d => d.Id);

    /// <summary>
    /// First() throws on empty input. Every caller in this class passes a non-empty group.
    /// </summary>
    private static MeatDocument Latest(IEnumerable<MeatDocument> docs) => Order(docs).First();

    // ────────────────────────────────────────── 필수 묶음 카드

    /// <summary>발행 기관에 내는 필수 서류(사업자등록증·영업신고증) + 출입 직원 보건증 + 올해 수료증. withOthers면 통신판매업신고·이력추적 등록증도 함께 받습니다(이력추적 대상일 때).</summary>
    public static List<EssentialTile> EssentialSet(IReadOnlyCollection<MeatDocument> docs, DateTime today, bool withBank = false, bool withOthers = false)
    {
        // Tiles come out in a fixed order: business registration, permits, health certificates,
        // education, then mail-order and traceability, then the bank copy. A placeholder tile with
        // a null document stands in when a required item is missing.
        var list = new List<EssentialTile>();
        // Uses FolderOf without a folder list, so a document's explicit folder key is trusted as
        // is.
        List<MeatDocument> inFolder(string key) => docs.Where(d => FolderOf(d) == key).ToList();
        // Documents with no readable year (0) or a future year are left out of the education tile.
        bool upToThisYear(MeatDocument d)
        {
            int y = YearOf(d);
            return y > 0 && y <= today.Year;
        }

        // 사업자등록증·영업신고증 — 잘못 넣은 옛 파일 때문에 증명과 등록증이 한 카드에 겹치면 등록증을 고릅니다
        List<MeatDocument> bizAll = inFolder(KBiz);
        // Prefers titles without "증명". Only when every business file is a "증명" is one of those
        // used instead.
        List<MeatDocument> bizCards = bizAll.Where(d => !d.Title.Contains("증명", StringComparison.Ordinal)).ToList();
        list.Add(bizAll.Count == 0
            ? new EssentialTile(KBiz, null, "사업자등록증", "아직 없음 — [＋ 서류 등록]로 넣어 두세요")
            : new EssentialTile(KBiz, Latest(bizCards.Count > 0 ? bizCards : bizAll), "사업자등록증", ""));
        List<MeatDocument> permits = inFolder(KPermit);
        if (permits.Count == 0) list.Add(new EssentialTile(KPermit, null, "영업신고증·신고필증", "아직 없음 — [＋ 서류 등록]로 넣어 두세요"));
        // One tile per distinct permit title, each showing its newest file.
        foreach (var g in permits.GroupBy(d => d.Title).OrderBy(g => g.Key, StringComparer.Ordinal))
            list.Add(new EssentialTile(KPermit, Latest(g), g.Key, ""));                 // 영업신고증과 신고필증을 따로 봅니다

        List<MeatDocument> health = inFolder(KHealth);
        if (health.Count == 0) list.Add(new EssentialTile(KHealth, null, "보건증", "아직 없음 — 직원마다 넣어 두세요"));
        // One tile per person (or per title when unnamed). The newest file decides the expiry
        // note.
        foreach (var g in health.GroupBy(d => d.Person.Length > 0 ? d.Person : d.Title).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            MeatDocument d = Latest(g);
            var tag = ExpiryBadge(d, today);
            string note = tag.Level == 2 ? tag.Text + " — 새로 받아야 함" : tag.Level == 1 ? tag.Text : "";
            list.Add(new EssentialTile(KHealth, d, d.Person.Length > 0 ? "보건증 — " + d.Person : d.Title, note));
        }

        var edu = inFolder(KEdu).Where(upToThisYear).ToList();
        if (edu.Count == 0) list.Add(new EssentialTile(KEdu, null, $"{today.Year}년 위생교육 수료증", "아직 없음 — 위생교육·수료증철에서 넣을 수 있어요"));
        else
        {
            // Only the latest year up to this year is shown, with one tile per title from that
            // year. Example: today is in 2026 and only 2025 certificates exist; the tiles read
            // "2025년 …" and carry the note "올해(2026년) 것은 아직 없음".
            int year = edu.Max(YearOf);
            foreach (var g in edu.Where(d => YearOf(d) == year).GroupBy(d => d.Title).OrderBy(g => g.Key, StringComparer.Ordinal))
                list.Add(new EssentialTile(KEdu, Latest(g), $"{year}년 {g.Key}", year < today.Year ? $"올해({today.Year}년) 것은 아직 없음" : ""));
        }

        if (withOthers)
        {
            // These optional folders add no placeholder tile when empty.
            foreach (string key in new[] { KMailOrder, KTrace }) // 통신판매업신고 → 이력추적 등록증
                foreach (var g in inFolder(key).GroupBy(d => d.Title).OrderBy(g => g.Key, StringComparer.Ordinal))
                    list.Add(new EssentialTile(key, Latest(g), g.Key, ""));
        }

        if (withBank) // 계좌개설 때만 — 보통 신고에는 통장사본이 필요 없습니다
        {
            List<MeatDocument> bank = inFolder(KBank);
            if (bank?.Count > 0) list.Add(new EssentialTile(KBank, Latest(bank), "통장사본", ""));
        }
        return list;
    }

    /// <summary>
    /// Reads the first four characters of Date. NumberStyles.None rejects signs and spaces.
    /// "2026-04-01" gives 2026, while "" or "abcd" gives 0.
    /// </summary>
    public static int YearOf(MeatDocument d) => d.Date.Length >= 4 && int.TryParse(d.Date[..4], NumberStyles.None, CultureInfo.InvariantCulture, out int y) ? y : 0;

    // ────────────────────────────────────────── 가져오기

    public static ImportPlan PlanFolder(AppDb db, string root)
    {
        // Recurses into subfolders, skips hidden and system files, and ignores folders it cannot
        // open instead of throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System };
        List<string> files = Directory.EnumerateFiles(root, "*", options).ToList();
        return PlanFiles(db, files, root);
    }

    /// <summary>폴더에서 걷어 내거나 고른 파일 묶음 — root가 없으면 파일 이름을 제목으로 삼습니다.</summary>
    public static ImportPlan PlanFiles(AppDb db, IReadOnlyCollection<string> files, string? root)
    {
        // Gathers the folder list once, drops unsupported extensions, and collects hashes already
        // in storage so that duplicates of stored files can be flagged.
        List<DocFolder> folders = db.GetDocFolders();
        List<string> supported = files.Where(Supported).ToList();
        HashSet<string> stored = db.ReadDocuments(false).Select(d => d.Hash).ToHashSet(StringComparer.Ordinal);
        // 원본은 끌어오기 전에 같은 파일 여러 곳이 있는지 먼저 내용으로 묶습니다 — 끌어온 뒤에는 보관함이 작은 것을 남기기 때문에 가진 곳들을 잃습니다
        var hashed = new List<(string Path, string RelPath, string Hash)>();
        // A file that cannot be opened or read is dropped silently. It is counted neither as a
        // skipped copy nor as unsupported.
        foreach (string path in supported)
        {
            string hash;
            try
            {
                using FileStream stream = File.OpenRead(path);
                // Upper-case hex SHA-256 of the content. Import compares against it
                // case-insensitively.
                hash = Convert.ToHexString(SHA256.HashData(stream));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // Without a root, the relative path is just the file name, so no parent folders help
            // the classification.
            string rel = root is null ? Path.GetFileName(path) : Path.GetRelativePath(root, path);
            hashed.Add((path, rel, hash));
        }
        var rows = new List<ImportCandidate>();
        int skippedCopies = 0;
        // One row per distinct content. Files with identical bytes collapse into a single row that
        // remembers all their locations.
        foreach (var group in hashed.GroupBy(h => h.Hash))
        {
            // The keeper has the fewest copy marks, then the shortest relative path, then the
            // first in ordinal order. Example: "보건증.pdf" (0 marks) is kept over "보건증 - 복사본.pdf" (1
            // mark).
            var keep = group.OrderBy(h => CopyMarks(Path.GetFileNameWithoutExtension(h.Path))).ThenBy(h => h.RelPath.Length).ThenBy(h => h.RelPath, StringComparer.Ordinal).First();
            DateTime written = DateTime.Today;
            // The keeper's last-write date is the fallback issue date. If it cannot be read, today
            // is used.
            try { written = File.GetLastWriteTime(keep.Path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            DocGuess guess = Classify(keep.RelPath, written.Date, folders);
            skippedCopies += group.Count() - 1;
            var row = new ImportCandidate
            {
                Path = keep.Path, RelPath = keep.RelPath, Hash = keep.Hash, Guess = guess, Written = written,
                Folder = guess.Category, Title = guess.Title, Date = guess.Date, Person = guess.Person,
                SkippedCopies = group.Count() - 1, AlreadyStored = stored.Contains(keep.Hash),
                SourcePaths = group.Select(h => Path.GetFullPath(h.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            };
            // Rows already in storage start unchecked. Import still visits them to remember their
            // source paths.
            row.Import = !row.AlreadyStored;
            rows.Add(row);
        }
        // 판은 진짜 판이 여럿일 때만 묶습니다 — 같은 서류의 해가 다른 날짜 따라 엇갈린 파일은 따로 둡니다
        foreach (var group in rows.GroupBy(r => (Path.GetDirectoryName(r.RelPath) ?? "", r.Guess.BaseName.ToLowerInvariant())).Where(g => g.Count() > 1))
        {
            // Rows sharing a relative directory and a lower-cased base name, but with different
            // content, are marked as versions of one document. Example: "보건증.pdf" and "보건증.jpg" in
            // the same folder with different bytes both get Versions = 2.
            foreach (var row in group) row.Versions = group.Count();
        }
        // Sorted by folder position, then base name, then newest date and newest write time, then
        // title.
        rows = rows
            .OrderBy(r => folders.ToList().FindIndex(f => f.Key == r.Folder))
            .ThenBy(r => r.Guess.BaseName, StringComparer.Ordinal)
            .ThenByDescending(r => r.Date, StringComparer.Ordinal)
            .ThenByDescending(r => r.Written)
            .ThenBy(r => r.Title, StringComparer.Ordinal)
            .ToList();
        // Totals: all files offered, extra identical copies folded away, and files with
        // unsupported extensions.
        return new ImportPlan(rows, files.Count, skippedCopies, files.Count - supported.Count);
    }

    public static (int Added, int Replaced, List<string> Failed) Import(AppDb db, IEnumerable<ImportCandidate> rows)
    {
        int added = 0, replaced = 0;
        var failed = new List<string>();
        // Rows not checked for import are still visited when already stored, so their new source
        // locations get recorded.
        foreach (ImportCandidate r in rows.Where(r => r.Import || r.AlreadyStored))
        {
            try
            {
                // Every recorded source is rehashed before anything is written. A change since
                // planning throws, the row goes to the failed list, and the loop moves on.
                foreach (string source in (r.SourcePaths.Count > 0 ? r.SourcePaths : new[] { r.Path }))
                {
                    using FileStream before = File.OpenRead(source);
                    if (!Convert.ToHexString(SHA256.HashData(before)).Equals(r.Hash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("선택 후 원본 출처 파일이 바뀌었습니다. 다시 선택하세요.");
                }

                // An already-stored file only gains the new source paths on its existing record.
                // Its folder and title are left as they are.
                if (r.AlreadyStored)
                {
                    MeatDocument? existing = db.GetMeatDocuments().FirstOrDefault(d => d.Hash.Equals(r.Hash, StringComparison.OrdinalIgnoreCase));
                    if (existing is not null) db.RememberDocumentSources(existing.Id, r.Hash, r.SourcePaths.Count > 0 ? r.SourcePaths : [r.Path]);
                    continue; // 같은 파일이 이미 있으면 건너뜁니다 — 이 기록에도 새 종류를 덧씌우지 않습니다
                }
                using FileStream stream = File.OpenRead(r.Path);
                // The kept file is hashed again right before it is copied, so the stored bytes
                // match the hash that was planned.
                if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(r.Hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("선택 후 원본 파일이 바뀌었습니다. 다시 선택하세요.");
                // An unparsable or empty planned date falls back to today.
                DateTime seen = DateTime.TryParseExact(r.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : DateTime.Today;
                // A person is stored only for health certificates. A row marked as another version
                // gets a note naming its own file.
                var result = db.AddCabinetDocument(r.Path, r.Folder, r.Title, seen, r.Folder == KHealth ? r.Person : "", r.RelPath,
                    r.OtherVersion ? "다른 판(" + Path.GetFileName(r.Path) + ")" : "");
                db.RememberDocumentSources(result.Id, r.Hash, r.SourcePaths.Count > 0 ? r.SourcePaths : [r.Path]);
                // When storage reports the content already existed, nothing is counted, but the
                // sources above were still remembered.
                if (result.Existed) continue;
                if (r.OtherVersion) replaced++;
                else added++;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                // Each failure is recorded as "relative path: message", and the remaining rows
                // continue.
                failed.Add(r.RelPath + ": " + DocumentReviewBatch.Friendly(ex));
            }
        }
        return (added, replaced, failed);
    }

    // ────────────────────────────────────────── 그림

    private static readonly object RenderLock = new();
    /// <summary>
    /// Keyed by hash alone, so once one size is cached, later calls for the same hash return that
    /// bitmap whatever width and height they ask for. No entry is ever removed, and the bitmaps are
    /// shared, so a caller disposing one would break later users.
    /// </summary>
    private static readonly Dictionary<string, System.Drawing.Bitmap> ThumbCache = new(StringComparer.Ordinal);

    public static System.Drawing.Bitmap? CachedThumb(string hash)
    {
        // Locks the dictionary itself because Thumb may be called from several threads.
        lock (ThumbCache)
            return ThumbCache.TryGetValue(hash, out System.Drawing.Bitmap? bmp) ? bmp : null;
    }

    /// <summary>디스크에 저장해 두는 줄인 그림의 경로 — 해시와 칸 크기로 나눕니다.</summary>
    internal static string ThumbFile(AppDb db, string hash, int width, int height) =>
        Path.Combine(db.MeatDocumentDirectory, ".미리보기", hash + "_" + width + "x" + height + ".png");

    /// <summary>줄여 읽어 두는 그림 — 메모리와 디스크에 두고 다시 씁니다.</summary>
    public static System.Drawing.Bitmap? Thumb(AppDb db, MeatDocument doc, int width = 240, int height = 300)
    {
        // Lookup order: memory, then the PNG on disk, then a fresh render that is saved to disk
        // for next time.
        System.Drawing.Bitmap? memory = CachedThumb(doc.Hash);
        if (memory is not null) return memory;
        string disk = ThumbFile(db, doc.Hash, width, height);
        System.Drawing.Bitmap? bmp = null;
        try
        {
            if (File.Exists(disk))
            {
                using System.Drawing.Bitmap full = new(disk);
                bmp = new System.Drawing.Bitmap(full);  // 파일을 붙잡지 않게 한 장 복사해 둡니다
            }
        }
        catch (Exception) { bmp = null; }
        if (bmp is null)
        {
            // A missing or unverifiable file, or a render failure, gives null. Nothing is cached,
            // so the next call tries again.
            try { bmp = RenderThumb(db.VerifiedMeatDocumentPath(doc), width, height); }
            catch (Exception) { bmp = null; }
            if (bmp is null) return null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
                // A unique temporary name keeps concurrent writers apart. The overwriting move
                // then publishes a complete file, so a reader never sees a half-written PNG.
                string temp = disk + "." + Guid.NewGuid().ToString("N") + ".tmp";
                bmp.Save(temp, System.Drawing.Imaging.ImageFormat.Png);
                File.Move(temp, disk, true);
            }
            catch (Exception) { }
        }
        lock (ThumbCache)
        {
            // If another thread cached this hash first, our bitmap is disposed and theirs is
            // returned, so each hash has exactly one shared instance.
            if (ThumbCache.TryGetValue(doc.Hash, out var raced)) { bmp.Dispose(); return raced; }
            ThumbCache[doc.Hash] = bmp;
        }
        return bmp;
    }

    /// <summary>
    /// The first PDF page is rendered at twice the larger cell side and then shrunk, for a sharper
    /// thumbnail. Example: 240×300 renders with a long side of 600.
    /// </summary>
    internal static System.Drawing.Bitmap? RenderThumb(string path, int width, int height)
    {
        if (!IsPrintable(path))
            return OfficePlate(path, width, height);     // 사무 문서는 모양을 그려 낼 수 없어 판으로 둡니다
        using System.Drawing.Bitmap full = IsPdf(path) ? RenderPdfPage(path, 0, Math.Max(width, height) * 2)
            : MeatInspectionPdf.LoadImage(path);
        return Shrink(full, width, height);
    }

    /// <summary>칸에 맞춰 줄인 그림 — 주인이 얹어 그릴 수 있게 한 장으로 돌려줍니다.</summary>
    public static System.Drawing.Bitmap Shrink(System.Drawing.Bitmap full, int width, int height)
    {
        // A single scale keeps the aspect ratio. Example: 1200×1600 into 240×300 gives min(0.2,
        // 0.1875) = 0.1875, so the result is 225×300. Each side is at least one pixel.
        float fit = Math.Min((float)width / full.Width, (float)height / full.Height);
        int w = Math.Max(1, (int)(full.Width * fit)), h = Math.Max(1, (int)(full.Height * fit));
        var bmp = new System.Drawing.Bitmap(w, h);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        // A white fill first, so transparent areas of PNGs show as paper.
        g.Clear(System.Drawing.Color.White);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(full, 0, 0, w, h);
        return bmp;
    }

    public static System.Drawing.Bitmap RenderPdfPage(string path, int page, int longSide)
    {
        // The lock serializes all page rendering and page counting through the PDF library.
        lock (RenderLock)
        {
            // The file is read once and handed over in two separate MemoryStreams: one for
            // measuring the page, one for rendering it.
            byte[] bytes = File.ReadAllBytes(path);
            using var probe = new MemoryStream(bytes);
            System.Drawing.SizeF size = PDFtoImage.Conversion.GetPageSize(probe, page);
            // Scales the longer page side to longSide. Example: a 595×842 page with longSide 2000
            // gives scale ≈2.375 and an image of 1413×2000.
            float scale = longSide / Math.Max(1f, Math.Max(size.Width, size.Height));
            using var stream = new MemoryStream(bytes);
            using SkiaSharp.SKBitmap canvas = PDFtoImage.Conversion.ToImage(stream, page, options: new PDFtoImage.RenderOptions(
                Dpi: 300, Width: Math.Max(1, (int)(size.Width * scale)), Height: Math.Max(1, (int)(size.Height * scale)), WithFormFill: true));
            // The Skia bitmap is encoded to PNG and decoded by GDI+. The final Bitmap copy keeps
            // the result usable after the stream it was loaded from is disposed.
            using var encoded = canvas.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var png = new MemoryStream(encoded.ToArray());
            using var image = System.Drawing.Image.FromStream(png);
            return new System.Drawing.Bitmap(image);
        }
    }

    public static int PdfPageCount(string path)
    {
        lock (RenderLock)
        {
            // Uses the same lock as rendering, so counting never overlaps a render.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            return PDFtoImage.Conversion.GetPageCount(stream);
        }
    }

    private static System.Drawing.Bitmap OfficePlate(string path, int width, int height)
    {
        // Draws a placeholder card for Office files: the shell's associated icon if one can be
        // extracted (failures ignored), the upper-case extension, and an application hint.
        var bmp = new System.Drawing.Bitmap(width, height);
        using var g = System.Drawing.Graphics.FromImage(bmp);
        g.Clear(System.Drawing.Color.FromArgb(248, 250, 252));
        try
        {
            using System.Drawing.Icon? icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is not null) { using System.Drawing.Bitmap ico = icon.ToBitmap(); g.DrawImage(ico, (width - 64) / 2, height / 2 - 80, 64, 64); }
        }
        catch (Exception) { }
        string name = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        using var big = new System.Drawing.Font("맑은 고딕", 22, System.Drawing.FontStyle.Bold);
        using var small = new System.Drawing.Font("맑은 고딕", 10);
        // Example: ".docx" becomes "DOCX" and the hint "워드". Any extension not starting with HWP
        // or XLS also gets "워드".
        string app = name.StartsWith("HWP", StringComparison.Ordinal) ? "한글" : name.StartsWith("XLS", StringComparison.Ordinal) ? "엑셀" : "워드";
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        using var center = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center };
        using var text = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(51, 65, 85));
        g.DrawString(name, big, text, new System.Drawing.RectangleF(0, height / 2f, width, 44), center);
        g.DrawString(app + " 파일 — 눌러서 열기", small, System.Drawing.Brushes.Gray, new System.Drawing.RectangleF(0, height / 2f + 46, width, 24), center);
        return bmp;
    }

    // ────────────────────────────────────────── 넘겨 보기

    /// <summary>저장된 회전을 적용해 읽어 둡니다 — 묶어 내거나 인쇄할 때 회전해 놓은 대로 나갑니다</summary>
    public static void Rotate(System.Drawing.Bitmap b, int degrees)
    {
        // Normalises any angle into 0–359 first, so -90 becomes 270. Angles that are not 90, 180
        // or 270 (such as 45) leave the bitmap unchanged. The rotation is applied in place.
        System.Drawing.RotateFlipType flip = ((degrees % 360 + 360) % 360) switch
        {
            90 => System.Drawing.RotateFlipType.Rotate90FlipNone,
            180 => System.Drawing.RotateFlipType.Rotate180FlipNone,
            270 => System.Drawing.RotateFlipType.Rotate270FlipNone,
            _ => System.Drawing.RotateFlipType.RotateNoneFlipNone,
        };
        if (flip != System.Drawing.RotateFlipType.RotateNoneFlipNone) b.RotateFlip(flip);
    }

    /// <summary>
    /// Returns the same bitmap after rotating it, so the page builders can rotate inside a single
    /// expression.
    /// </summary>
    private static System.Drawing.Bitmap Rotated(System.Drawing.Bitmap b, int degrees)
    {
        Rotate(b, degrees);
        return b;
    }

    /// <summary>서류 묶음의 그림 — PDF는 쪽 수만큼(30쪽까지), 사진은 한 장씩. 사무 문서는 건너뜁니다.</summary>
    public static List<(MeatDocument Doc, Func<System.Drawing.Bitmap> Page, string Caption)> Pages(AppDb db, IEnumerable<MeatDocument> docs, List<string> skipped,
        IReadOnlyDictionary<long, int>? rotations = null)
    {
        // Nothing is rendered here. Each entry holds a closure that renders its page when called,
        // so a bundle or print job holds one page bitmap at a time, and the caller owns and
        // disposes each result.
        var map = new List<(MeatDocument, Func<System.Drawing.Bitmap>, string)>();
        foreach (MeatDocument d in docs)
        {
            string path;
            // A document whose stored file cannot be verified is reported in skipped and left out.
            try { path = db.VerifiedMeatDocumentPath(d); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { skipped.Add(d.Title + ": " + ex.Message); continue; }
            if (!IsPrintable(path))
            {
                skipped.Add(d.Title + ": " + Path.GetExtension(path) + " 파일은 [다른 프로그램으로 열기]에서 인쇄하세요");
                continue;
            }
            // Rotation is looked up by document Id, 0 when absent. Every page of a multi-page PDF
            // gets the same turn.
            int turn = rotations?.GetValueOrDefault(d.Id) ?? 0;
            string caption = d.Title + " · " + d.Date;
            if (IsPdf(path))
            {
                int pages;
                // A PDF the library cannot open is reported in skipped by exception type and left
                // out.
                try { pages = PdfPageCount(path); }
                catch (Exception ex) { skipped.Add(d.Title + ": PDF를 열지 못함 (" + ex.GetType().Name + ")"); continue; }
                // At most 30 pages per PDF. Captions still show the full count, so a 45-page file
                // produces pages "(1/45쪽)" through "(30/45쪽)".
                for (int p = 0; p < Math.Min(pages, 30); p++)
                {
                    // A copy of the loop variable for the closure. A for-loop variable is shared
                    // across iterations, so capturing p directly would render the page after the
                    // last one.
                    int index = p;
                    // Pages for bundling and printing render with a 2000-pixel long side.
                    map.Add((d, () => Rotated(RenderPdfPage(path, index, 2000), turn), pages > 1 ? $"{caption} ({index + 1}/{pages}쪽)" : caption));
                }
            }
            else
            {
                map.Add((d, () => Rotated(MeatInspectionPdf.LoadImage(path), turn), caption));
            }
        }
        return map;
    }

    public static (byte[] Pdf, int Pages, List<string> Skipped) BuildBundle(AppDb db, IReadOnlyList<MeatDocument> docs, string title, bool cover,
        IReadOnlyDictionary<long, int>? rotations = null)
    {
        var skipped = new List<string>();
        // Pages runs before the cover is drawn, so skipped already lists every excluded document
        // when the cover prints its "넣지 못한 것" line.
        List<(MeatDocument Doc, Func<System.Drawing.Bitmap> Page, string Caption)> pages = Pages(db, docs, skipped, rotations);
        var jpegs = new List<ImagePdf.JpegPage>();
        if (cover) using (var page = Cover(db, title, docs, skipped)) jpegs.Add(ImagePdf.Jpeg(page, 0.5f, 85));
        foreach (var (_, page, caption) in pages) using (var bmp = MeatInspectionPdf.ImagePage(caption, page)) jpegs.Add(ImagePdf.Jpeg(bmp, 0.5f, 80));
        // With no renderable page this throws, even when a cover was requested, so a cover-only
        // PDF is never produced.
        if (pages.Count == 0) throw new InvalidOperationException("PDF로 묶을 수 있는 서류가 없습니다(PDF·사진만 묶을 수 있어요).\n" + string.Join("\n", skipped));
        // The page count includes the cover.
        return (ImagePdf.FromJpegs(jpegs), jpegs.Count, skipped);
    }

    private static System.Drawing.Bitmap Cover(AppDb db, string title, IReadOnlyList<MeatDocument> docs, List<string> skipped)
    {
        List<DocFolder> folders = db.GetDocFolders();
        var (bmp, g) = MeatInspectionPdf.NewPage(false);
        using (g)
        {
            using (var big = MeatInspectionPdf.F(28, System.Drawing.FontStyle.Bold))
            using (var medium = MeatInspectionPdf.F(13.5f, System.Drawing.FontStyle.Regular))
            using (var small = MeatInspectionPdf.F(11, System.Drawing.FontStyle.Regular))
            {
                g.DrawString(title, big, System.Drawing.Brushes.Black, 56, 80);
                // Company name, representative and a formatted business number come from settings;
                // any blank one is simply left out of the line.
                string company = db.GetSetting("company.name", "").Trim(), representative = db.GetSetting("company.representative", "").Trim(), bizNumber = InputFormat.BusinessNumber(db.GetSetting("company.business_number", ""));
                g.DrawString((company.Length > 0 ? company : "(상호 없음)") + (representative.Length > 0 ? "  ·  대표 " + representative : "") + (bizNumber.Length > 0 ? "  ·  " + bizNumber : ""), medium, System.Drawing.Brushes.DimGray, 58, 128);
                // Entries start at y = 190 and step 28. When y passes the limit, the rest is
                // summarised as one line. Example: with 30 documents, entries 1–29 are listed and
                // number 30 becomes "… 외 1건".
                float y = 190; int number = 1;
                for (; number <= docs.Count; number++)
                {
                    MeatDocument d = docs[number - 1];
                    if (y > 983) { g.DrawString($"… 외 {docs.Count - number + 1}건", medium, System.Drawing.Brushes.Gray, 70, y); break; }
                    // Shows the user's folder name when the document's folder is in the list, and
                    // otherwise its Kind.
                    string kind = folders.FirstOrDefault(f => f.Key == FolderOf(d, folders))?.Name ?? d.Kind;
                    string line1 = $"{number}. {kind} · {d.Title} · {d.Date}" + (d.Expires.Length > 0 ? " · 만료 " + d.Expires : "");
                    g.DrawString(line1, medium, System.Drawing.Brushes.Black, new System.Drawing.RectangleF(70, y, 664, 24));
                    y += 28;
                }
                if (skipped.Count > 0) g.DrawString("넣지 못한 것: " + string.Join(" / ", skipped), small, System.Drawing.Brushes.Firebrick, new System.Drawing.RectangleF(56, 993, 684, 50));
                MeatInspectionPdf.Footer(g, title, false);
            }
        }
        return bmp;
    }

    /// <param name="rotations">문서 번호 → 저장해 둔 회전(도) — 검토 칸에서 돌려 놓은 그림을 인쇄에도 그대로 씁니다</param>
    public static int Print(IWin32Window? owner, AppDb db, IReadOnlyList<MeatDocument> docs, List<string> skipped,
        IReadOnlyDictionary<long, int>? rotations = null)
        => PrintPages(owner, db, Pages(db, docs, skipped, rotations).Select(p => (p.Page, p.Caption)).ToList(), skipped);

    /// <summary>미리보기로 보이던 그대로 — 쪽마다 저장해 둔 회전이 적용된 그림을 넘겨줍니다</summary>
    public static int PrintPages(IWin32Window? owner, AppDb db, List<(Func<System.Drawing.Bitmap> Page, string Caption)> pages, List<string> skipped)
    {
        // Throws when nothing can be printed, listing the skipped reasons.
        if (pages.Count == 0) throw new InvalidOperationException("인쇄할 수 있는 서류가 없습니다(PDF·사진만 바로 인쇄돼요).\n" + string.Join("\n", skipped));
        using var document = new PrintDocument { DocumentName = "바로장부 서류함" };
        // Starts from the saved printer, A4 portrait with 30-unit margins (hundredths of an inch
        // in PrintDocument).
        PrintSupport.ApplySavedPrinter(document.PrinterSettings, db, PrintSupport.A4DocumentPrinterKeys);
        document.DefaultPageSettings.PaperSize = PrintSupport.A4(document);
        document.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(30, 30, 30, 30);
        document.DefaultPageSettings.Landscape = false;
        int index = 0;
        var printableArea = new PrintSupport.AreaMemo();
        // The counter resets on each BeginPrint because the preview and the real print run the
        // same document, and each must start at page one.
        document.BeginPrint += (_, _) => index = 0;
        document.PrintPage += (_, e) =>
        {
            System.Drawing.Graphics g = e.Graphics!;
            // AreaMemo supplies the printable rectangle for this page.
            System.Drawing.Rectangle area = printableArea.SafeBounds(e);
            try
            {
                using System.Drawing.Bitmap full = pages[index].Page();
                // Scales each page to fit the area while keeping its aspect ratio, and centres it
                // on both axes.
                float fit = Math.Min((float)area.Width / full.Width, (float)area.Height / full.Height);
                float w = full.Width * fit, h = full.Height * fit;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(full, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
            }
            catch (Exception ex)
            {
                // A page that fails to render prints its caption and error in red instead of
                // aborting the whole job.
                using var small = new System.Drawing.Font("맑은 고딕", 12);
                g.DrawString(pages[index].Caption + ": 그리지 못했습니다 — " + ex.Message, small, System.Drawing.Brushes.Firebrick, area);
            }
            e.HasMorePages = ++index < pages.Count;
        };
        // The test hook replaces both dialogs and reports pages.Count on success, 0 otherwise.
        if (PreviewForTest is { } test) return test(document) ? pages.Count : 0;
        // Cancelling the preview, or the print dialog below, returns 0 and prints nothing.
        using var preview = new DocPrintPreviewForm(document, pages.Count);
        if (preview.ShowDialog(owner) != DialogResult.OK) return 0;
        // Orientation is saved before the print dialog and restored after it, and the paper is set
        // back to A4, because the dialog can change the page settings.
        bool intendedLandscape = document.DefaultPageSettings.Landscape;
        using (var dialog = PrintSupport.CreatePrintDialog(document))
            if (dialog.ShowDialog(owner) != DialogResult.OK) return 0;
        document.DefaultPageSettings.PaperSize = PrintSupport.A4(document);
        document.DefaultPageSettings.Landscape = intendedLandscape;
        document.Print();
        // Returns the number of page images sent, not physical sheets.
        return pages.Count;
    }

    // ────────────────────────────────────────── 폴더로 내보내기

    public static List<string> ExportTo(AppDb db, IEnumerable<MeatDocument> docs, string folder, List<string> skipped)
    {
        // Each copy is named "folder_title_date" plus the original extension, with unsafe
        // characters replaced. Files that fail verification are reported in skipped; errors from
        // File.Copy are not caught and reach the caller, with earlier files already written.
        Directory.CreateDirectory(folder);
        List<DocFolder> folders = db.GetDocFolders();
        var written = new List<string>();
        foreach (MeatDocument d in docs)
        {
            string src;
            try { src = db.VerifiedMeatDocumentPath(d); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { skipped.Add(d.Title + ": " + ex.Message); continue; }
            string kind = folders.FirstOrDefault(f => f.Key == FolderOf(d, folders))?.Name ?? d.Kind;
            string safe = SafeName($"{kind}_{d.Title}_{d.Date}");
            string ext = Path.GetExtension(src);
            string dest = Path.Combine(folder, safe + ext);
            int n = 2;
            // Name clashes get a counter starting at 2. Example: a second "기타_견적_2026-04-01.pdf"
            // is saved as "기타_견적_2026-04-01 (2).pdf".
            while (File.Exists(dest)) { dest = Path.Combine(folder, $"{safe} ({n}){ext}"); n++; }
            File.Copy(src, dest, false);
            written.Add(dest);
        }
        return written;
    }

    public static string SafeName(string text)
    {
        // Invalid file-name characters become '_', the em dash becomes '-', and the result is
        // trimmed and cut to 120 characters. Example: "a/b" becomes "a_b".
        char[] bad = Path.GetInvalidFileNameChars();
        string result = new(text.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        result = result.Replace('—', '-').Trim();
        return result.Length > 120 ? result[..120] : result;
    }

    // ────────────────────────────────────────── 직원과의 관계

    /// <summary>보건증의 주인 직원 — 이름이 정확히 같은 재직 직원.</summary>
    public static Employee? EmployeeFor(AppDb db, MeatDocument doc)
    {
        // Only health certificates with a person are matched, and only against active employees
        // whose trimmed name is exactly equal; the first match wins.
        if (FolderOf(doc) != KHealth || doc.Person.Trim().Length == 0) return null;
        return db.GetEmployees(true).FirstOrDefault(e => e.IsActive && e.Name.Trim() == doc.Person.Trim());
    }

    /// <summary>
    /// Returns "" when the employee has no HR record.
    /// </summary>
    public static string EmployeeFoodCheck(AppDb db, Employee emp) => db.GetEmployeeHrInfo().GetValueOrDefault(emp.Id)?.FoodCheck ?? "";

    /// <summary>보건증의 검진일을 사원 정보의 식품 종사자 검진일로 옮깁니다 — 직원 표에 이미 적힌 값을 덮어 씁니다.</summary>
    public static void CopyDateToEmployee(AppDb db, MeatDocument doc)
    {
        // Throws with guidance when no active employee's name matches the certificate.
        Employee emp = EmployeeFor(db, doc)
            ?? throw new InvalidOperationException("이름이 같은 재직 직원이 없습니다. 사원관리대장의 이름과 보건증 주인 이름을 맞춰 주세요.");
        // A missing HR record is created blank, and the `with` copy changes only FoodCheck,
        // keeping the other fields.
        EmployeeHrInfo hr = db.GetEmployeeHrInfo().GetValueOrDefault(emp.Id) ?? new EmployeeHrInfo(emp.Id, "", false, "", "");
        db.SaveEmployeeHrInfo(hr with { FoodCheck = doc.Date });
    }
}
