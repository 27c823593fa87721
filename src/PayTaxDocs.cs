using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 급여·원천세 서류의 분류, 보관 연도, 동명이파일·충돌 방지 규칙.
/// 신고서 출력과 첨부 저장이 한 곳의 규칙을 쓰도록 모았다.
/// </summary>
internal static class PayTaxDocs
{
    /// <summary>직원보기의 '원천징수영수증'(귀속 연도에 맞춰 불러온 신고서)과 첨부의 종류를 같은 곳에서 쓴다.</summary>
    public const string WithholdingKind = "근로소득 원천징수영수증";

    /// <summary>급여·원천세 관련 증빙은 국세기본법에 따라 5년 보관.</summary>
    public const int KeepYears = 5;

    /// <summary>시험용: 다음 저장을 실패시킨다(실제 실패 경로를 검증하기 위한 장치).</summary>
    internal static bool FailNextWriteForTest;

    internal enum Cat
    {
        /// <summary>원천세 신고서 자료(원천징수영수증·지급명세서) — 5년 보관</summary>
        Withholding,
        /// <summary>임금명세서 — 귀속 월 단위</summary>
        Payslip,
        /// <summary>근로계약서·재직·경력증명 — 급여·원천세 보관 대상이 아님</summary>
        Paper,
        Other,
    }

    public static Cat CategoryOf(string type)
    {
        // Any type that contains either word counts as Withholding. This check runs first, so it
        // wins over the exact matches below.
        if (type.Contains("원천징수", StringComparison.Ordinal) ||
            type.Contains("지급명세서", StringComparison.Ordinal)) return Cat.Withholding;
        if (type == "임금명세서") return Cat.Payslip;
        if (type is "근로계약서" or "재직증명서" or "경력증명서") return Cat.Paper;
        return Cat.Other;
    }

    /// <summary>보관 연도 규칙을 쓰는 급여·원천세 서류인지.</summary>
    public static bool IsPayTax(string type)
        => CategoryOf(type) is Cat.Withholding or Cat.Payslip;

    // ─── 귀속 연도 ───────────────────────────────────────────────

    private static readonly Regex YearNoteRx = new(@"(20\d\d)년 귀속", RegexOptions.Compiled);
    private static readonly Regex MonthNoteRx = new(@"(20\d\d)년 (\d{1,2})월분", RegexOptions.Compiled);

    /// <summary>
    /// "2025", "2025년" and "2025 년" all yield 2025.
    /// </summary>
    private static readonly Regex FileYearRx = new(@"(20\d\d)\s*년?", RegexOptions.Compiled);

    /// <summary>메모 앞에 붙이는 귀속 연도 표시.</summary>
    public static string YearNote(int year) => $"{year}년 귀속 · ";

    /// <summary>
    /// 메모의 귀속 연도. 원천징수영수증은 신고서에 새길 귀속 연도를 '형식부터' 메모에
    /// 넣는다(자동으로 앞에 붙임). 임금명세서는 '2026년 3월분' 형식(자동 저장분)으로 월까지
    /// 안다. 형식에 없는 기록은 파일명·저장일로 판단한다.
    /// </summary>
    public static int YearOf(HrDocument d)
    {
        if (CategoryOf(d.DocType) == Cat.Payslip)
        {
            var m = MonthNoteRx.Match(d.Note);
            // For a payslip, the "YYYY년 M월분" note gives the year directly.
            if (m.Success) return int.Parse(m.Groups[1].Value);
        }
        var ym = YearNoteRx.Match(d.Note);
        if (ym.Success) return int.Parse(ym.Groups[1].Value);
        // Reads only the yyyy-MM-dd head of CreatedAt. If that head does not parse, today is used.
        DateTime addedOn = LeaveCalc.TryParseDate(d.CreatedAt.Length >= 10 ? d.CreatedAt[..10] : d.CreatedAt, out var x)
            ? x : DateTime.Today;
        if (CategoryOf(d.DocType) == Cat.Withholding)
            // 서류(원천징수영수증·지급명세서)는 보통 다음 해 초에 받는다 — 파일명·메모에
            // 귀속 연도("2025 원천징수영수증")가 있으면 그것을, 없으면 저장 전년으로 본다.
            return GuessYear((d.Note.Length > 0 && FileYearRx.Matches(Path.GetFileNameWithoutExtension(d.Note)).Cast<Match>()
                .Any(m => int.Parse(m.Groups[1].Value) is var y && y >= addedOn.Year - 10 && y <= addedOn.Year)
                ? d.Note : d.FileName), addedOn);
        return addedOn.Year;   // 그 밖에는 저장일의 연도로 본다
    }

    /// <summary>파일명·메모에서 가장 그럴듯한 연도(최근 10년 안), 없으면 저장 전년.</summary>
    public static int GuessYear(string fileName, DateTime today)
    {
        foreach (Match m in FileYearRx.Matches(Path.GetFileNameWithoutExtension(fileName)))
            if (int.TryParse(m.Groups[1].Value, out int y) && y >= today.Year - 10 && y <= today.Year) return y;
        return today.Year - 1;
    }

    public static int MonthOf(HrDocument d)
    {
        var m = MonthNoteRx.Match(d.Note);
        // Returns 0 when the note has no month, so callers must treat 0 as "month unknown".
        return m.Success ? int.Parse(m.Groups[2].Value) : 0;
    }

    /// <summary>같은 직원·연도·지급 종류의 기록을 모두 지운다(덮어쓰기). 지운 개수를 돌려준다.</summary>
    public static int RemoveSameYear(AppDb db, long employeeId, int year, long keepId = 0, string? docType = null)
    {
        int n = 0;
        // keepId is spared, and so are records typed exactly "원천징수영수증". A null docType matches
        // every withholding type.
        foreach (var d in db.GetHrDocuments(employeeId).Where(x => x.Id != keepId
                 && CategoryOf(x.DocType) == Cat.Withholding && x.DocType != "원천징수영수증"
                 && YearOf(x) == year
                 && (docType == null || x.DocType == docType)))
        {
            Delete(db, d);
            n++;
        }
        return n;
    }

    // ─── 파일명 ──────────────────────────────────────────────────

    /// <summary>윈도우 파일명으로 쓸 수 없는 글자(탭·줄바꿈 포함)를 빼고 길이를 줄인다.</summary>
    public static string SafeFileName(string name)
    {
        string ext = Path.GetExtension(name);
        char[] bad = Path.GetInvalidFileNameChars();
        string baseName = new(Path.GetFileNameWithoutExtension(name).Select(c =>
            bad.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        // The cut applies to the base name only, so a 100-character name plus ".pdf" becomes 80
        // characters plus ".pdf".
        if (baseName.Length > 80) baseName = baseName[..80];
        return baseName + ext;
    }

    // ─── 파일+기록 저장(파일 먼저) ──────────────────────────────

    /// <summary>
    /// 임시 이름에 쓰고 이름을 바꾼 뒤 기록을 넣는다. 어디서 실패해도 일이 어긋나지 않게
    /// 한다 — 파일도 기록도 없거나(원상복구) 둘 다 있는 상태(완료)만 남는다.
    /// 저장된 진짜 파일 이름을 <paramref name="savedName"/>으로 돌려준다(이름이 겹치면 앱이 새 이름을 고른다).
    /// </summary>
    public static long AddFileFirst(AppDb db, long employeeId, string kind, string wantName,
        string note, byte[] bytes, out string savedName)
    {
        Directory.CreateDirectory(ContractArchivePage.DocDir);
        // A free name is chosen before writing, so the later Move does not meet an existing
        // target.
        string name = UiHelpers.UniqueFileName(ContractArchivePage.DocDir, SafeFileName(wantName));
        string fullTarget = Path.Combine(ContractArchivePage.DocDir, name);
        // Bytes go to a ".saving" name first, so a half-written file never carries the final name.
        string tmp = fullTarget + ".saving";
        try
        {
            if (FailNextWriteForTest)
            {
                FailNextWriteForTest = false;
                throw new IOException("시험: 저장 실패");
            }
            File.WriteAllBytes(tmp, bytes);
            // Without overwrite, File.Move throws if the target already exists. This keeps an
            // existing file from being replaced.
            File.Move(tmp, fullTarget);
            // The record is added only after the file is in place. A record therefore never points
            // at a missing file from this path.
            long newId = db.AddHrDocument(employeeId, kind, name, note);
            savedName = name;
            return newId;
        }
        catch
        {
            // 실패하면 임시 파일을 지우고, 어떤 기록도 가리키지 않는 대상 파일도 지운다.
            try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try
            {
                // The target is removed only when no record names it, so a file that already got
                // its record is kept.
                if (!db.GetHrDocuments(employeeId).Any(d => d.FileName == name))
                    File.Delete(fullTarget);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Rethrows the original exception so callers still see why the save failed.
            throw;
        }
    }

    /// <summary>기록을 지우고 파일을 지운다(정리 화면·덮어쓰기 공용).</summary>
    public static void Delete(AppDb db, HrDocument d)
    {
        // The record goes first, so a file that cannot be deleted is left orphaned instead of a
        // record pointing at nothing.
        db.DeleteHrDocument(d.Id);
        try { File.Delete(Path.Combine(ContractArchivePage.DocDir, d.FileName)); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }   // 기록은 이미 지워졌다
    }

    /// <summary>보관 기한이 지난 급여·원천세 기록(전부) — 정리 화면이 보여 줄 대상.</summary>
    public static List<HrDocument> Expired(AppDb db, DateTime today)
        => db.GetHrDocuments().Where(d => IsPayTax(d.DocType) && YearOf(d) + KeepYears + 1 <= today.Year).ToList();
}
