using System.Drawing.Imaging;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 영업자 위생교육 규칙 — 종류는 "정기"(매년)와 "신규"(영업을 시작한 해). 수료증 파일은 사진·PDF만 받고,
/// 서류함이 담지 못하는 그림(BMP·GIF·TIFF)은 PNG로 바꿔 담는다.
/// </summary>
internal static class HygieneEduRules
{
    private static readonly string[] Kept = [".pdf", ".jpg", ".jpeg", ".png"];
    private static readonly string[] Converted = [".bmp", ".gif", ".tif", ".tiff"];

    public static string Title(string kind) => kind == "신규" ? "신규 영업자 위생교육" : "영업자 정기 위생교육";

    public static string TitleLong(string kind) => kind == "신규"
        ? "신규 영업자 위생교육 — 영업을 시작하기 전(또는 시작한 해)에 한 번"
        : "영업자 정기 위생교육 — 매년 한 번";

    public static decimal DefaultHours(string kind) => kind == "신규" ? 6m : 3m;

    public static bool Accepts(string path)
    {
        var ext = Path.GetExtension(path ?? "").ToLowerInvariant();
        return Kept.Contains(ext) || Converted.Contains(ext);
    }

    /// <summary>서류함에 담을 경로. 바꿔야 하는 그림은 임시 PNG를 만들어 그 경로를 돌려주고 temporary에도 적는다.</summary>
    public static string Normalize(string file, out string? temporary)
    {
        temporary = null;
        var ext = Path.GetExtension(file).ToLowerInvariant();
        if (Kept.Contains(ext)) return file;
        if (!Converted.Contains(ext)) throw new ArgumentException("수료증은 사진(JPG·PNG)이나 PDF로 넣어 주세요.");
        var png = Path.Combine(Path.GetTempPath(), "hygiene_cert_" + Guid.NewGuid().ToString("N") + ".png");
        using (var image = Image.FromFile(file)) image.Save(png, ImageFormat.Png);
        temporary = png;
        return png;
    }

    /// <summary>받아야 할 교육: 정기는 늘, 신규는 영업 시작일(company.open_date)이 올해일 때.</summary>
    public static List<string> RequiredKinds(AppDb db)
    {
        var kinds = new List<string> { "정기" };
        if (DateTime.TryParse(db.GetSetting("company.open_date", ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var open)
            && open.Year == DateTime.Today.Year)
            kinds.Insert(0, "신규");
        return kinds;
    }

    public static string StatusText(AppDb db, HygieneCert? cert, int year, string kind, DateTime today)
    {
        if (cert != null)
            return $"✔ 이수 {cert.DoneDate} · {cert.Hours:0.#}시간" + (cert.Org.Length > 0 ? " · " + cert.Org : "")
                + (cert.DocId > 0 ? " · 수료증 보관" : " · 수료증 파일 없음");
        if (!RequiredKinds(db).Contains(kind)) return "기록 없음";
        return year < today.Year ? $"✖ {year}년 이수 기록 없음" : $"✖ 아직 이수 기록 없음 — {year}년 12월 31일까지 받으세요";
    }

    /// <summary>오늘 할 일에 붙일 안내 — 올해 받아야 할 교육의 이수 기록이 없으면 한 줄, 다 있으면 null.</summary>
    public static string? TodayAlert(AppDb db, DateTime today)
    {
        var missing = RequiredKinds(db).Where(k => db.GetHygieneCert(today.Year, k) == null).Select(Title).ToList();
        return missing.Count == 0 ? null
            : $"위생교육: {today.Year}년 {string.Join("·", missing)} 이수 기록 없음 — [위생·교육 › 교육·수료증철]에 적어 두세요";
    }
}
