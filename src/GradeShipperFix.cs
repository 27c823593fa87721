/*
 * Finds person names that were stored in the grade field of purchase lines and moves them into the
 * shipper field. Candidates come from the database with a flag for values that look like names,
 * and the user then picks which values to move. Apply takes a backup before it changes anything.
 */
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 매입 줄의 등급 칸에 잘못 들어간 사람 이름을 찾아 출하자 칸으로 옮깁니다.
/// </summary>
internal static class GradeShipperFix
{
    /// <summary>
    /// Each character in this string is a single-character surname. A three-letter name must begin
    /// with one of them.
    /// </summary>
    private const string Surnames = "김이박최정강조윤장임한오서신권황안송류유전홍고문양손배백허남심노하곽성차주우구민진나지엄채원천방공현함변염여추도소석선설마길연위표명기반왕금옥육인맹제모탁국어은편용예봉경사부";
    private static readonly Regex HangulName = new(@"^[가-힣]{2,4}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> NotNames = new(StringComparer.Ordinal)
    {
        // 등급·산지 칸에 실제로 적히는 말
        "특대", "특상", "특품", "상품", "중품", "하품", "대품", "소품", "정품", "비품", "등외", "등외품", "최상", "최상품", "왕특",
        "국내산", "국산", "수입", "중국산", "미국산", "냉장", "냉동", "생물",
        "일반", "보통", "특별", "대과", "중과", "소과", "왕과", "대란", "특란", "왕란", "중란", "소란",
        "대짜", "중짜", "소짜", "한우", "육우", "한돈",
        "무농약", "유기농", "친환경", "저농약",
    };
    // 두 글자 성.
    private static readonly string[] DoubleSurnames = ["남궁", "황보", "제갈", "선우", "독고", "사공", "서문"];

    /// <summary>
    /// When set, this delegate replaces the real backup step.
    /// </summary>
    internal static Func<AppDb, (bool ok, string backupPath, string log)>? BackupForTest;

    internal static bool LooksLikeName(string value)
    {
        var v = (value ?? "").Trim();
        // A value is rejected if it is not 2–4 Hangul syllables, if it is a known grade or origin
        // word, or if LegacyFixEngine.LooksLikeCorner does not accept it.
        if (!HangulName.IsMatch(v) || NotNames.Contains(v) || !LegacyFixEngine.LooksLikeCorner(v)) return false;
        if (v.Length == 3) return Surnames.Contains(v[0]) && !v.EndsWith("농협", StringComparison.Ordinal);
        // A two-letter value never passes. A four-letter value passes only when it begins with a
        // two-character surname.
        return v.Length == 4 && DoubleSurnames.Any(d => v.StartsWith(d, StringComparison.Ordinal));
    }

    /// <summary>
    /// Suggested names are listed first, then values with more lines, then values in culture order.
    /// </summary>
    internal static List<Candidate> FindCandidates(AppDb db, DateTime? from = null)
        => db.GradeShipperCandidates(from)
             .Select(r => new Candidate(r.Value, r.Lines, r.Products, r.FirstDate, r.LastDate, LooksLikeName(r.Value)))
             .OrderByDescending(c => c.Suggested).ThenByDescending(c => c.Lines).ThenBy(c => c.Value, StringComparer.CurrentCulture)
             .ToList();

    internal static RunResult Apply(AppDb db, IReadOnlyCollection<string> values, DateTime? from = null)
    {
        // Values are trimmed and deduplicated, and blank ones are dropped. An empty selection
        // returns success with 0 lines before any backup or write.
        var targets = values.Select(v => v.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (targets.Count == 0) return new(true, "선택한 이름이 없습니다.", "", 0);
        AppMode.EnsureWritable();
        // The backup must succeed before MoveGradeToShipper runs. If it fails, the method returns
        // Ok false and leaves the ledger unchanged.
        var backup = BackupForTest?.Invoke(db) ?? LegacyFixEngine.MakeBackup(db);
        if (!backup.ok) return new(false, "백업을 만들지 못해 멈췄습니다. 장부는 바뀌지 않았습니다.\n" + backup.log, "", 0);
        var lines = db.MoveGradeToShipper(targets, from);
        db.LogActivity("시스템", "자료 정리", $"등급 칸 이름 → 출하자 옮기기{(from is null ? "" : $"({from:yyyy-MM-dd}부터)")}: 이름 {targets.Count}개 · 매입 줄 {lines:N0}개 (백업 {Path.GetFileName(backup.backupPath)})");
        return new(true, $"매입 줄 {lines:N0}개의 등급 칸 이름을 출하자로 옮겼습니다.", backup.backupPath, lines);
    }

    internal sealed record Candidate(string Value, int Lines, int Products, string FirstDate, string LastDate, bool Suggested);
    internal sealed record RunResult(bool Ok, string Message, string BackupPath, int Lines);
}
