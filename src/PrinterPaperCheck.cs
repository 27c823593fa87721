using System.Diagnostics;
using System.Drawing.Printing;

namespace JalvaTec;

// 인쇄 전에 "지금 드라이버가 A4 낱장인지 영수증 롤인지"를 잰다.
//
// 잉크젯에 영수증 명세서를 보내면 윈도우가 페이지를 프린터 최소 용지에 맞추려고 키운다.
// 결과는 글씨가 가운데에 떠 있고 명세서가 한 장에 겹쳐 찍힌다.
//
// 이 값은 "어떤 명세서를 만들까"를 정하는 입력이 아니다. 명세서 종류(A4/B5/영수증)는
// 운영자가 정하고, 이것은 고른 형식이 이 프린터에 맞는지 확인하는 잣대다.
internal static class PrinterPaperCheck
{
    internal enum PaperForm { A4, A5, Thermal80, Thermal57 }

    internal readonly record struct Paper(string Name, PaperKind Kind, int Width, int Height)
    {
        /// <summary>
        /// PaperSize units are hundredths of an inch, so 0.254 converts to mm; an A4 width of 827
        /// gives about 210.06mm.
        /// </summary>
        public float ShortMm => Math.Min(Width, Height) * 0.254f;
        public float LongMm => Math.Max(Width, Height) * 0.254f;
    }

    /// <summary>
    /// This threshold is used both to detect receipt-only printers and to allow thermal forms.
    /// </summary>
    private const float ReceiptMaxMm = 120f;

    /// <summary>
    /// These are matched by PaperKind, so a custom size with a sheet name is not counted as a
    /// sheet.
    /// </summary>
    private static readonly PaperKind[] SheetKinds =
    {
        PaperKind.A3, PaperKind.A4, PaperKind.A5, PaperKind.B4, PaperKind.B5,
        PaperKind.Letter, PaperKind.Legal, PaperKind.Executive,
    };

    public static string Label(PaperForm form) => form switch
    {
        PaperForm.A4 => "A4",
        PaperForm.A5 => "A5",
        PaperForm.Thermal80 => "감열 80mm",
        _ => "감열 57mm",
    };

    public static bool IsThermal(PaperForm form) =>
        form is PaperForm.Thermal80 or PaperForm.Thermal57;

    // 영수증만 찍히는 프린터: 낱장 종류가 없고 가장 넓은 용지도 영수증 폭(<120mm)이다.
    public static bool IsReceiptOnly(IReadOnlyList<Paper> papers) =>
        papers.Count > 0
        && !papers.Any(p => SheetKinds.Contains(p.Kind))
        && papers.Max(p => p.ShortMm) < ReceiptMaxMm;

    // 용지 종류 숫자가 아니라 이름과 치수로 잰다.
    // A4 사무기기는 이름에 "Roll"이 들어가지 않는다.
    public static bool HasRollPaper(IReadOnlyList<Paper> papers) =>
        papers.Any(p => LooksLikeRoll(p.Name) || (p.ShortMm <= 82f && p.LongMm >= 180f));

    private static bool LooksLikeRoll(string name)
    {
        var lower = (name ?? "").ToLowerInvariant();
        return lower.Contains("roll") || lower.Contains("receipt")
            || lower.Contains("롤") || lower.Contains("영수증");
    }

    // 형식과 프린터가 어긋나면 그 이유를, 맞으면 null.
    public static string? Mismatch(
        string printerName, PaperForm form, IReadOnlyList<Paper> papers, string document = "명세서")
    {
        // 목록을 읽지 못하면 막지 않는다. 안 찍히는 것보다 확인 대화 상자가 한 번 더 뜨는 쪽이 낫다.
        if (papers.Count == 0)
        {
            return null;
        }

        var name = string.IsNullOrWhiteSpace(printerName) ? "기본 프린터" : printerName.Trim();
        if (IsThermal(form))
        {
            // 롤지가 있거나 가장 넓은 용지도 영수증 폭이면 감열 형식을 찍을 수 있다.
            if (HasRollPaper(papers) || papers.Max(p => p.ShortMm) < ReceiptMaxMm)
            {
                return null;
            }

            return $"지금 프린터({name})는 A4 같은 낱장 종이 프린터라 {Label(form)} 영수증 {document}를 찍을 수 없습니다.";
        }

        // A sheet form is blocked only on a printer that offers receipt widths alone.
        if (!IsReceiptOnly(papers))
        {
            return null;
        }

        var receipt = papers.Where(p => LooksLikeRoll(p.Name) || (p.ShortMm <= 82f && p.LongMm >= 180f)).ToList();
        // If no paper looks like a roll, the narrowest side of the widest paper is shown instead;
        // 315 units round to 80mm.
        var width = (int)Math.Round((receipt.Count > 0 ? receipt : papers.ToList()).Max(p => p.ShortMm));
        return $"지금 프린터({name})는 영수증({width}mm) 프린터라 {Label(form)} {document}를 찍을 수 없습니다.";
    }

    // 프린터별로 한 번만 읽고 기억한다. 드라이버 조회는 느리다.
    private static readonly Dictionary<string, List<Paper>> Cache = new(StringComparer.OrdinalIgnoreCase);

    // 못 읽은 프린터를 검사할 때마다 느린 조회를 반복하지 않도록, 실패한 결과도 잠깐 기억한다.
    internal static readonly TimeSpan NegativeTtl = TimeSpan.FromMinutes(2);

    // 빈 목록을 돌려주는 데 이만큼 걸리면 응답 없는 프린터로 보고 실패를 기억한다.
    internal static readonly TimeSpan SlowFailure = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// This stores the time each failure was recorded, and entries expire after NegativeTtl.
    /// </summary>
    private static readonly Dictionary<string, DateTime> NegativeCache = new(StringComparer.OrdinalIgnoreCase);

    // 캐시 테스트용 시계. null이면 UTC.
    internal static Func<DateTime>? ClockForTest;

    private static DateTime Now => ClockForTest?.Invoke() ?? DateTime.UtcNow;

    // 테스트는 PrinterSettings 없이 용지 목록을 넣는다.
    internal static Func<string, List<Paper>>? PapersForTest;

    // PapersForTest가 목록을 주면 ReadPapers 전체를 건너뛰므로 캐시 경로를 타지 않는다.
    // 그 경로를 드라이버 없이 시험하려면 주입을 한 층 안쪽으로 내려 목록을 얻는 순간만 바꿔야 한다.
    internal static Func<string, List<Paper>>? DriverPapersForTest;

    public static List<Paper> ReadPapers(string printerName)
    {
        // An injected list returns before both caches, so nothing is stored or remembered as a
        // failure.
        if (PapersForTest?.Invoke(printerName) is { } injected)
        {
            return injected;
        }

        // An empty name returns an empty list, and Mismatch then lets printing go ahead.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            // 빈 이름은 기본 프린터로 풀린다. 지금 쓰는 프린터가 아니라 시스템 기본값을
            // 읽어 캐시에 저장하게 되므로 조회하지 않는다.
            return [];
        }

        // This one lock guards both Cache and NegativeCache.
        lock (Cache)
        {
            if (Cache.TryGetValue(printerName, out var cached))
            {
                return cached;
            }

            if (NegativeCache.TryGetValue(printerName, out var failedAt))
            {
                var age = Now - failedAt;
                // 음수는 시계가 거꾸로 간 것 → 갱신(영구 빈 목록 방지).
                if (age >= TimeSpan.Zero && age < NegativeTtl)
                {
                    return [];
                }

                NegativeCache.Remove(printerName);
            }
        }

        // 드라이버 조회는 락 밖에서 한다. 락을 쥔 채 돌리면 프린터마다 용지 목록
        // 조회가 전부 직렬화된다. 두 쪽이 같이 읽어도 결과는 같으므로 쓰기만 락으로 묶는다.
        var stopwatch = Stopwatch.StartNew();
        var papers = ReadFromDriver(printerName);
        // The test delay is added to the measured time so that a fast injected read can still
        // count as an unresponsive printer.
        var slow = stopwatch.Elapsed + (SlowDriverForTest ?? TimeSpan.Zero);

        lock (Cache)
        {
            // A successful read also clears any remembered failure, so one good read ends the wait
            // early.
            if (papers.Count > 0)
            {
                Cache[printerName] = papers;
                NegativeCache.Remove(printerName);
            }
            else if (slow >= SlowFailure)
            {
                // 얼른 끝난 빈 목록은 기억하지 않는다(사무실 용지 미등록 프린터 보호).
                // 다음 검사가 바로 다시 측정하며, 측정 비용이 300ms 한계 안이다.
                NegativeCache[printerName] = Now;
            }
        }

        return papers;
    }

    internal static void ClearCacheForTest()
    {
        lock (Cache)
        {
            Cache.Clear();
            NegativeCache.Clear();
        }
    }

    // 테스트가 드라이버 없는 PC에서도 응답 없는 프린터를 흉내 내도록 소요 시간을 더한다.
    internal static TimeSpan? SlowDriverForTest;

    private static List<Paper> ReadFromDriver(string printerName)
    {
        var papers = new List<Paper>();
        try
        {
            if (DriverPapersForTest is { } injected)
            {
                // null은 "목록을 못 읽음"과 같은 빈 목록으로 바꾼다.
                var result = injected(printerName);
                return result ?? [];
            }

            var settings = new PrinterSettings { PrinterName = printerName };
            // An invalid printer leaves the list empty. That is remembered as a failure only when
            // the read was slow.
            if (settings.IsValid)
            {
                foreach (PaperSize size in settings.PaperSizes)
                {
                    papers.Add(new Paper(size.PaperName ?? "", size.Kind, size.Width, size.Height));
                }
            }
        }
        catch (Exception)
        {
            // 어떤 실패든 "목록을 얻지 못함"으로 본다.
            papers.Clear();
        }

        return papers;
    }
}
