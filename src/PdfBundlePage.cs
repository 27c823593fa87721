using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 섞인 PDF의 한 쪽(또는 쪽을 나눈 영역 조각)과 그 쪽을 읽은 결과 — 묶음(Bundle)은 화면에서 고친다.
/// Key는 쪽만이면 "3", 영역이면 "3-1".
/// </summary>
internal sealed class PdfBundlePage
{
    public long ScanId { get; init; }
    public string ImagePath { get; init; } = "";
    public int Page { get; init; }
    public int Region { get; init; }
    public string Status { get; init; } = "";
    public GeminiScanResult? Result { get; init; }
    /// <summary>영역 조각의 원본 쪽 안 위치(0~1 비율). 쪽 전체면 null.</summary>
    public RectangleF? Area { get; init; }
    public int Bundle { get; set; }

    public string Key => Region > 0
        ? Page.ToString(CultureInfo.InvariantCulture) + "-" + Region.ToString(CultureInfo.InvariantCulture)
        : Page.ToString(CultureInfo.InvariantCulture);

    /// <summary>읽은(분석 결과가 있는) 쪽인지.</summary>
    public bool Read => Result != null;
    public string Partner => (Result?.PartnerName ?? "").Trim();
    /// <summary>사업자번호 숫자만.</summary>
    public string Biz => ScanChecks.Digits(Result?.BizNo ?? "");
    public string Date => (Result?.Date ?? "").Trim();
    /// <summary>합계행(합계·공급가 합계)을 읽었는지 — 전표의 마지막 쪽 표시.</summary>
    public bool HasTotal => Result is { } r && (r.GrandTotal > 0 || r.SupplyTotal > 0);
}
