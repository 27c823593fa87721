using System.Globalization;
using System.Linq;

namespace JalvaTec;

/// <summary>세금신고 — 신고 전에 모아 회계사무실에 넘기는 준비자료.
/// 저장 파일은 `부가세 또는 소득세 > 기간 폴더 > 제출자료` 아래에 쌓는다.</summary>
internal sealed record TaxPrepFile(long Id, long ItemId, string PeriodKey, string RelPath);

internal static class TaxPrep
{
    // 구분·폴더 이름·세팅 키
    public const string Vat = "부가세";
    public const string Income = "종소세";
    public const string SeededKey = "taxprep.seeded";
    public const string FolderName = "세금신고";
    public const string SubFolder = "제출자료";

    /// <summary>상반기(1~6월) = 전 연도 2기, 하반기(7~12월) = 올해 1기.</summary>
    public static (int Year, int Half) DefaultPeriod(DateTime today)
    {
        // The first half of a year has no finished VAT period yet, so the last one is shown. March
        // 2025 gives (2024, 2) and August 2025 gives (2025, 1).
        return today.Month < 7 ? (today.Year - 1, 2) : (today.Year, 1);
    }

    // 기간 키·표시 문구
    public static string KeyOf(string category, int year, int half) => category == Vat ? $"{year}-{half}기" : year.ToString(CultureInfo.InvariantCulture);
    public static string LabelOf(string category, int year, int half) => category == Vat ? $"{year}년 {half}기" : $"{year}년";
    /// <summary>기간 키("2025-1기" 또는 "2025")를 정렬 순서(연도×10+기)로 바꾼다. 읽을 수 없으면 0.</summary>
    private static int OrderOfKey(string key)
    {
        var parts = key.Split('-');
        if (!int.TryParse(parts[0], CultureInfo.InvariantCulture, out var year)) return 0;
        // "2025-1기" becomes 20251 and "2025" becomes 20250. A key that cannot be read becomes 0,
        // so it sorts as the oldest and counts as earlier than any current period.
        return year * 10 + (parts.Length > 1 && int.TryParse(parts[1].TrimEnd('기'), CultureInfo.InvariantCulture, out var half) ? half : 0);
    }
    /// <summary>DB의 기간 키("2025-1기")를 화면 표시("2025년 1기")로. "-"가 없는 키("2025")는 "2025년"이 된다.</summary>
    public static string LabelOfKey(string key)
    {
        var parts = key.Split('-');
        return parts.Length > 1 ? $"{parts[0]}년 {parts[1]}" : key + "년";
    }

    // 지난 신고 모음 — 이 항목의 제출자료 중 현재 기간보다 이전인 것. 최신 기간이 먼저다.
    public static List<TaxPrepFile> PastFiles(IEnumerable<TaxPrepFile> files, TaxPrepItem item, int year, int half)
    {
        // The current period goes through KeyOf and then OrderOfKey, the same path as stored keys,
        // so both sides are compared on one scale.
        var now = OrderOfKey(KeyOf(item.Category, year, half));
        // Within one period, files with a higher Id come first.
        return files.Where(f => f.ItemId == item.Id && OrderOfKey(f.PeriodKey) < now).OrderByDescending(f => OrderOfKey(f.PeriodKey)).ThenByDescending(f => f.Id).ToList();
    }

    // 한 줄 요약 — "2025년 1기 2개" 모양(가장 최근 기간 하나와 건수).
    public static string PastSummary(IReadOnlyList<TaxPrepFile> past)
    {
        if (past.Count == 0) return "";
        // This relies on the list being newest-first, as PastFiles returns it.
        var latest = past[0].PeriodKey;
        return $"{LabelOfKey(latest)} {past.Count(f => f.PeriodKey == latest)}개";
    }

    // 기간별 폴더(부가세/26년 1기 처럼) 안의 고정 "제출자료" 폴더.
    public static string RelFolderOf(string category, int year, int half) => Path.Combine(PeriodFolderOf(category, year, half), SubFolder);
    /// <summary>
    /// VAT folders use a two-digit year: (2026, 1) gives "부가세/26년 1기". Income uses "소득세/2025년도",
    /// not the Income category name.
    /// </summary>
    private static string PeriodFolderOf(string category, int year, int half) =>
        category == Vat ? Path.Combine(Vat, $"{year % 100:00}년 {half}기") : Path.Combine("소득세", $"{year}년도");

    // 신고기한, 주말·공휴일이면 다음 영업일로 미룬다.
    public static DateTime DueOf(string category, int year, int half) => TaxCalendar.NextBusinessDay(category == Vat
            ? (half == 1 ? new DateTime(year, 7, 25) : new DateTime(year + 1, 1, 25))
            : new DateTime(year + 1, 5, 31));

    // 주소 칸: "www.hometax.go.kr"나 "hometax.go.kr"만 적어도 열린다. 주소가 아니면 빈 문자열.
    public static string NormalizeUrl(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return "";
        if (!t.Contains("://", StringComparison.Ordinal)) t = "https://" + t;
        // The host must contain a dot, so a bare "localhost" is rejected. Only http and https are
        // accepted.
        return Uri.TryCreate(t, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Contains('.') ? uri.AbsoluteUri : "";
    }

    // 제출 폴더 안 자료 이름: 파일 이름에 못 쓰는 글자를 _로.
    public static string SafeName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim();
        // A name that is empty after cleaning falls back to "자료".
        return name.Length == 0 ? "자료" : name;
    }
    // 같은 이름의 파일이 있으면 (2)(3)… 을 붙여 비킨다.
    public static string UniquePath(string path)
    {
        // Numbering starts at 2: "a.pdf" becomes "a (2).pdf", then "a (3).pdf".
        if (!File.Exists(path)) return path;
        var folder = Path.GetDirectoryName(path)!;
        var baseName = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(folder, $"{baseName} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
    // 기간 폴더 안인지 — 파일 지우기를 이 폴더 안으로만 허용한다(DB에 잘못 들어간 경로로 밖을 건드리지 않게).
    public static bool IsInside(string dir, string path) => Path.GetFullPath(path).StartsWith(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    // ── 기본 항목 ──
    public static IReadOnlyList<TaxPrepItem> Defaults { get; } = BuildDefaults();

    private static List<TaxPrepItem> BuildDefaults()
    {
        var list = new List<TaxPrepItem>();
        void Item(string cat, string name, string issuer, string url, string memo, string page = "") =>
            list.Add(new TaxPrepItem(0, cat, name, issuer, url, memo, page, list.Count));

        // 부가세
        Item(Vat, "매출 세금계산서·계산서 자료집계", "홈택스", "https://www.hometax.go.kr", "공동인증서로 로그인해 내려받습니다");
        Item(Vat, "매입 세금계산서·계산서 자료집계", "홈택스", "https://www.hometax.go.kr", "공동인증서로 로그인해 내려받습니다");
        // This is the only default with a page key, which drives its screen link.
        Item(Vat, "바로장부 부가세 자료집계", "바로장부", "", "[화면 열기]로 집계를 확인하고 엑셀로 저장한 뒤, 그 파일을 넣습니다", "vat_agg");
        Item(Vat, "포스 판매 자료", "포스 프로그램", "", "포스를 쓰는 매장만. 포스에서 뽑아 넣습니다. 매출에서 뺄 것이 있으면 회계사무실과 확인하세요");
        Item(Vat, "카드매입 과세·면세 구분", "카드사·PG", "", "카드 결제 내역을 받아 과세·면세로 나눠 회계사무실에 줍니다");
        Item(Vat, "카드·현금영수증 매출 집계표", "밴사(VAN)", "", "신고 전에 밴사에 요청합니다(팩스·메일)");
        // 종합소득세
        Item(Income, "4대보험 납부확인서", "사회보험통합징수포털", "https://si4n.nhis.or.kr", "공동인증서로 로그인해 납부확인서를 출력합니다");
        Item(Income, "전기요금 납부확인서", "한국전력 사이버지점", "https://cyber.kepco.co.kr", "고객번호 또는 사업자로 로그인합니다");
        Item(Income, "수도요금 납부내역", "관할 상수도사업본부", "", "고객번호로 조회합니다. 시·군 상수도 사이트를 적어 두세요");
        Item(Income, "통신요금(인터넷·TV·전화)", "통신사", "", "통신사 사이트를 적어 두세요");
        Item(Income, "휴대폰요금", "통신사", "", "각 통신사 마이페이지");
        Item(Income, "지방세 세목별 과세증명서", "위택스", "https://www.wetax.go.kr", "공동인증서로 로그인해 증명서를 발급합니다");
        Item(Income, "주민등록등본", "정부24", "https://www.gov.kr", "공동인증서 또는 간편인증");
        Item(Income, "사업용 계좌 거래내역", "거래 은행", "", "기업뱅킹에서 내려받습니다. 은행 사이트를 적어 두세요");
        Item(Income, "대출내역서", "거래 은행·금고", "", "대출 기관별로 받습니다");
        Item(Income, "보험 납입증명", "보험사", "", "");
        Item(Income, "자동차 할부내역", "캐피탈사", "", "");
        Item(Income, "급여명세서", "회계사무실", "", "회계사무실에서 메일로 받아 보관합니다");
        Item(Income, "원천징수영수증·지급명세서", "회계사무실", "", "연간분을 회계사무실에서 받아 보관합니다");
        Item(Income, "기부금영수증", "기부처", "", "기부처에서 직접 받습니다");
        // 직접 작성하는 서류
        Item(Income, "경조사비 지출내역", "자체 작성", "", "엑셀로 직접 정리합니다");
        Item(Income, "차량운행일지", "자체 작성", "", "차량별로 작성합니다");
        Item(Income, "사내 소비 내역", "자체 작성·포스", "", "매장 사용 물품 내역입니다");
        return list;
    }
}
