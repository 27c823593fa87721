/*
 * Builds Korean employment and career certificates: For assembles default input from the employee
 * record, a remembered per-employee JSON copy, a labor-contract draft and company settings, and
 * Draw paints one A4 page from that data. Rows, Period, Sentence, KDate and FooterText turn the
 * data into the text that Draw lays out, and Render wraps Draw on a white bitmap at a chosen
 * scale. Issue numbers come from a per-year counter in settings; NextIssueNo only reads it and
 * TakeIssueNo increments it, so the number shown on screen is not reserved until TakeIssueNo runs.
 * CompanyStamp loads the current seal image and yields null on any failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 재직증명서·경력증명서 — 기본 입력값, 발급번호, A4 한 장 그리기.
/// </summary>
internal static class EmploymentCertificate
{
    /// <summary>
    /// The two certificate kinds; every branch tests only for Career, so any other Kind value is
    /// drawn as an employment certificate.
    /// </summary>
    public const string Employment = "재직증명서";
    public const string Career = "경력증명서";

    /// <summary>근무기간 — 경력증명서는 퇴사일, 재직증명서는 발급일까지의 근속을 덧붙인다</summary>
    public static string Period(EmploymentCertificateData d)
    {
        // With no parsable start date the period is a blank date template with no tenure.
        if (!LeaveCalc.TryParseDate(d.StartDate, out var from))
            return "      년    월    일 ~";
        // The end side shows a date only for a career certificate with a parsable end date;
        // otherwise it reads "현재", even on a career certificate.
        var to = d.Kind == Career && LeaveCalc.TryParseDate(d.EndDate, out var e) ? KDate(d.EndDate) : "현재";
        // Tenure is counted up to the career end date, else the issue date, else today.
        var basisOk = d.Kind == Career && LeaveCalc.TryParseDate(d.EndDate, out var e2) ? e2
                    : LeaveCalc.TryParseDate(d.IssueDate, out var i2) ? i2 : DateTime.Today;
        // 만 근속 "(X년 Y개월)" — 발급일/퇴사일 기준
        var months = (basisOk.Year - from.Year) * 12 + basisOk.Month - from.Month
                     - (basisOk.Day < from.Day ? 1 : 0);
        // Example: start on the 15th of March, basis on the 10th of March four years later gives
        // 48 - 1 = 47 months, so "3년 11개월"; a basis on the 15th gives 48, so "4년". A basis before
        // the start gives a negative count and no parentheses, and under one month shows "0개월".
        var tenure = months < 0 ? "" : months >= 12
            ? $"{months / 12}년" + (months % 12 > 0 ? $" {months % 12}개월" : "")
            : $"{months}개월";
        return KDate(d.StartDate) + " ~ " + to + (tenure.Length > 0 ? " (" + tenure + ")" : "");
    }

    /// <summary>(항목명, 내용) 8행</summary>
    public static List<(string Key, string Value)> Rows(EmploymentCertificateData d)
    {
        // Order is fixed: Draw reads rows[6].Key as the period row, so moving a row changes the
        // period label on the page.
        return new()
        {
            ("성      명", Or(d.Name, "")),
            // 주민등록번호가 없으면 "생년월일" 칸으로 인쇄한다
            (d.IdLabel == "주민등록번호" ? "주민등록번호" : "생 년 월 일", Or(d.Birth, "")),
            ("주      소", Or(d.Address, "")),
            ("소      속", Or(d.Department, "")),
            ("직      위", Or(d.Position, "")),
            ("담 당 업 무", Or(d.Job, "")),
            (d.Kind == Career ? "근 무 기 간" : "재 직 기 간", Period(d)),
            ("용      도", Or(d.Purpose, "")),
        };
    }

    /// <summary>
    /// Null, empty or whitespace becomes the given blank; anything else is trimmed.
    /// </summary>
    private static string Or(string v, string blank) => string.IsNullOrWhiteSpace(v) ? blank : v.Trim();

    /// <summary>
    /// Parsed dates print without zero padding, such as "2024년 3월 5일"; unparsable text leaves a
    /// blank template to fill in by hand.
    /// </summary>
    private static string KDate(string text) =>
        LeaveCalc.TryParseDate(text, out var d) ? $"{d.Year}년 {d.Month}월 {d.Day}일" : "      년    월    일";

    /// <summary>증명서 본문 — 재직증명서와 경력증명서는 문구가 다르다</summary>
    public static string Sentence(EmploymentCertificateData d) =>
        d.Kind == Career
            ? "위 사람은 위의 기간 동안 당사에 근무하였음을 증명합니다."
            : "위 사람은 현재 당사에 재직하고 있음을 증명합니다.";

    /// <summary>
    /// A4 is 210 × 297 mm, and at 96 dpi that is about 794 × 1123 pixels.
    /// </summary>
    public const int PageW = 794, PageH = 1123;   // A4 96dpi

    /// <summary>증명서 한 장 — 이중 외곽선, 회사명 워터마크, 인적/재직 사항 표, 회사 정보와 직인.
    /// 항상 794 × 1123으로 그려진다.</summary>
    public static void Draw(Graphics g, EmploymentCertificateData d, Image? stamp)
    {
        // All coordinates below are page pixels; Render scales them through the transform.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        // Strips spaces so the padded row key "근 무 기 간" can be compared as "근무기간".
        string Spaced(string bn)
        {
            return bn.Replace(" ", "");
        }
        // Font sizes are in pixels, so they scale with the world transform together with the
        // geometry.
        using var titleF = new Font(Serif, 40, FontStyle.Bold, GraphicsUnit.Pixel);
        using var enF = new Font("Times New Roman", 13, FontStyle.Italic, GraphicsUnit.Pixel);
        using var headF = new Font(Serif, 15, FontStyle.Bold, GraphicsUnit.Pixel);
        using var bodyF = new Font(Serif, 16, FontStyle.Regular, GraphicsUnit.Pixel);
        using var sentF = new Font(Serif, 19, FontStyle.Bold, GraphicsUnit.Pixel);
        using var issueF = new Font(Serif, 18, FontStyle.Regular, GraphicsUnit.Pixel);
        using var compF = new Font(Serif, 23, FontStyle.Bold, GraphicsUnit.Pixel);
        using var smallF = new Font(Serif, 12.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var uiF = new Font("맑은 고딕", 11, FontStyle.Regular, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(Ink);
        using var navy = new SolidBrush(Navy);
        using var gray = new SolidBrush(Color.FromArgb(107, 114, 128));
        using var rule = new Pen(Rule, 1);
        using var border = new Pen(Navy, 2.4f);
        using var border2 = new Pen(Navy, 0.8f);
        // center serves titles and key cells; leftMid keeps a value on one line and cuts it with
        // an ellipsis.
        var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var leftMid = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

        // 외곽 이중선
        g.DrawRectangle(border, 34, 34, PageW - 68, PageH - 68);
        // The inner line sits 7 pixels inside the thick outer one.
        g.DrawRectangle(border2, 41, 41, PageW - 82, PageH - 82);

        // 워터마크 — 회사명, 약 28도, 매우 연한 네이비
        var mark = Or(d.Company, "");
        if (mark.Length > 0)
        {
            // Save and Restore wrap the translate and rotate so nothing drawn later is rotated.
            var gs = g.Save();
            g.TranslateTransform(PageW / 2f, PageH / 2f + 40);
            g.RotateTransform(-28);
            using var wmF = new Font(Serif, 72, FontStyle.Bold, GraphicsUnit.Pixel);
            using var wm = new SolidBrush(Color.FromArgb(8, Navy));
            // The text box is twice the page width and centred on the rotated origin (40 pixels
            // below page centre), so long company names stay centred; alpha 8 of 255 keeps it
            // faint.
            g.DrawString(mark, wmF, wm, new RectangleF(-PageW, -60, PageW * 2f, 120), center);
            g.Restore(gs);
        }

        // Margins of 92 pixels leave a content width of 610.
        const float left = 92f, right = PageW - 92f, width = right - left;
        // y is the shared vertical cursor; section, grid and info all advance it, so drawing order
        // sets the layout.
        float y = 76f;

        // 발급번호 + 네이비 제목 + 가운데 밑줄
        g.DrawString("제 " + Or(d.IssueNo, "          ") + " 호", smallF, gray, left, y);
        y = 128f;
        // Letters of the kind are split by two spaces, such as "재  직  증  명  서".
        var spaced = string.Join("  ", d.Kind.ToCharArray());
        g.DrawString(spaced, titleF, navy, new RectangleF(left, y, width, 56), center);
        y += 60f;
        g.DrawString(d.Kind == Career ? "CERTIFICATE OF CAREER" : "CERTIFICATE OF EMPLOYMENT", enF, gray, new RectangleF(left, y, width, 20), center);
        y += 30f;
        // A 140 pixel underline centred on the page.
        g.DrawLine(border2, PageW / 2f - 70, y, PageW / 2f + 70, y);
        y += 40f;

        var rows = Rows(d);

        // Draws a small navy bar and heading, then moves y down 28.
        void section(string text)
        {
            g.FillRectangle(navy, left, y + 4, 4, 15);
            g.DrawString(text, headF, navy, left + 12, y);
            y += 28;
        }
        // Each cell is a 108 pixel shaded key box with a divider, and the value gets the rest of
        // the cell minus 128 pixels of padding.
        void field(float x, float w, string key, string value)
        {
            using (var soft = new SolidBrush(Soft))
                g.FillRectangle(soft, x, y, 108, 46);
            g.DrawLine(rule, x + 108, y, x + 108, y + 46);
            g.DrawString(key, headF, ink, new RectangleF(x, y, 108, 46), center);
            g.DrawString(value, bodyF, ink, new RectangleF(x + 108 + 14, y, w - 108 - 20, 46), leftMid);
        }
        // One row: the full width is split equally among the cells, separators go between cells
        // only, then y moves 46 and a rule closes the row.
        void grid(params (string k, string v)[] cells)
        {
            float cw = width / cells.Length;
            for (int i = 0; i < cells.Length; i++)
            {
                field(left + cw * i, cw, cells[i].k, cells[i].v);
                if (i > 0) g.DrawLine(rule, left + cw * i, y, left + cw * i, y + 46);
            }
            y += 46;
            g.DrawLine(rule, left, y, right, y);   // 행 구분선
        }

        section("인적 사항");
        // A thick navy line opens each table and another closes the second table.
        g.DrawLine(border, left, y, right, y);
        // This label is shorter than the Rows one so it fits the half-width cell.
        grid(("성 명", Or(d.Name, "")), (d.IdLabel == "주민등록번호" ? "주민번호" : "생년월일", Or(d.Birth, "")));
        grid(("주 소", Or(d.Address, "")));
        y += 26;
        section(d.Kind == Career ? "경력 사항" : "재직 사항");
        g.DrawLine(border, left, y, right, y);
        grid(("소 속", Or(d.Department, "")), ("직 위", Or(d.Position, "")));
        grid(("담당 업무", Or(d.Job, "")));
        // The label follows the key Rows chose from the kind, with spaces ignored.
        grid((Spaced(rows[6].Key) == "근무기간" ? "근무 기간" : "재직 기간", Period(d)));
        grid(("용 도", Or(d.Purpose, "")));
        g.DrawLine(border, left, y, right, y);

        // 본문 문구
        y += 62;
        g.DrawString(Sentence(d), sentF, ink, new RectangleF(left, y, width, 30), center);

        y += 64;
        g.DrawString(KDate(d.IssueDate), issueF, ink, new RectangleF(left, y, width, 28), center);

        // 회사명 + 회사 정보 + 대표자 + 직인
        y += 66;
        // The company block is indented 150 pixels from the left margin.
        var compX = left + 150f;
        g.DrawString(Or(d.Company, ""), compF, ink, compX, y);
        y += 44;
        // Gray label, value 92 pixels to its right, then 27 pixels down.
        void info(string k, string v)
        {
            g.DrawString(k, smallF, gray, compX, y + 2);
            g.DrawString(v, bodyF, ink, compX + 92, y);
            y += 27;
        }
        info("사업자번호", Or(d.BizNo, ""));
        info("주       소", Or(d.CompanyAddress, ""));
        // The phone row is drawn only when the trimmed phone is not empty.
        if (d.CompanyPhone.Trim().Length > 0) info("전       화", d.CompanyPhone.Trim());
        y += 10;
        var ceoLabel = "대 표 자";
        g.DrawString(ceoLabel, headF, gray, compX, y + 6);
        var ceoRaw = Or(d.Ceo, "");
        // The representative's name is spread one space per character.
        var ceoSpaced = string.Join(" ", ceoRaw.ToCharArray());
        var ceoX = compX + 92;
        g.DrawString(ceoSpaced, compF, ink, ceoX, y);
        // The name width is measured so "(인)" lands 40 pixels after it whatever the name length.
        var ceoW = g.MeasureString(ceoSpaced, compF).Width;
        var inkX = ceoX + ceoW + 40f;
        g.DrawString("(인)", headF, gray, inkX, y + 7);
        // The seal is drawn only when requested and an image is supplied, centred just right of
        // and below the start of "(인)".
        if (d.Stamp && stamp != null)
        {
            // 직인은 (인) 위에 80px 상자 안으로 비율을 지켜 겹쳐 찍는다
            float sealX = inkX + 14f;
            float sealY = y + 16f;
            // Example: a 200 × 100 image gives fit = min(0.4, 0.8) = 0.4, so 80 × 40.
            float fit = Math.Min(80f / stamp.Width, 80f / stamp.Height);
            float sealW = stamp.Width * fit;
            float sealH = stamp.Height * fit;
            using var ia = new ImageAttributes();
            // Matrix33 scales alpha to 93% so the seal lets the mark beneath show slightly.
            ia.SetColorMatrix(new ColorMatrix { Matrix33 = 0.93f });
            g.DrawImage(stamp, new Rectangle((int)(sealX - sealW / 2f), (int)(sealY - sealH / 2f), (int)sealW, (int)sealH), 0, 0, stamp.Width, stamp.Height, GraphicsUnit.Pixel, ia);
        }

        // 푸터 — 진위 확인 안내 + 발급번호
        g.DrawLine(rule, left, PageH - 92, right, PageH - 92);
        g.DrawString(FooterText(d), uiF, gray, left, PageH - 84);
        // "-" stands in when there is no issue number; measuring the text right-aligns it on the
        // right margin.
        var pageText = "발급번호 " + Or(d.IssueNo, "-");
        var pageW = g.MeasureString(pageText, uiF).Width;
        g.DrawString(pageText, uiF, gray, right - pageW, PageH - 66);
    }

    /// <summary>푸터 문구 — 회사명·전화번호로 진위 확인 안내</summary>
    public static string FooterText(EmploymentCertificateData d)
    {
        // Trimmed company name and phone, empty ones skipped, joined by a space.
        var contact = string.Join(" ", new[] { d.Company.Trim(), d.CompanyPhone.Trim() }.Where(x => x.Length > 0));
        return "본 증명서는 발급일 현재의 사실을 증명합니다." + (contact.Length > 0 ? " 진위 확인: " + contact : "");
    }

    /// <summary>A4 이미지 — 794 × 1123에 배율을 곱한 크기</summary>
    public static Bitmap Render(EmploymentCertificateData d, Image? stamp, float scale = 1)
    {
        // Size is truncated to whole pixels, so scale 2 gives 1588 × 2246; the caller owns the
        // returned bitmap.
        var bmp = new Bitmap((int)(PageW * scale), (int)(PageH * scale));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // Scaling the transform lets Draw keep its page coordinates while filling the larger
        // bitmap.
        g.ScaleTransform(scale, scale);
        Draw(g, d, stamp);
        return bmp;
    }

    /// <summary>도장 이미지 — 도장 설정에서 현재 쓰는 도장 파일</summary>
    public static Bitmap? CompanyStamp(AppDb db)
    {
        try
        {
            // Any exception while reading settings or loading the file yields null, so a
            // certificate can still be drawn without a seal.
            var config = StampSettings.Effective(db, "");
            if (config != null && config.File is { Length: > 0 })
            {
                var stamp = StampSettings.LoadImage(StampSettings.FullPath(db, config.File));
                // The loaded image is copied into a new Bitmap before returning.
                if (stamp != null) return new Bitmap(stamp);
            }
            return null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>발급번호 — 연도별 순번. 화면에는 다음 번호만 보인다</summary>
    public static string NextIssueNo(AppDb db, DateTime day) =>
        $"{day:yyyy}-{(int.TryParse(db.GetSetting(SeqKey(day), ""), out var n) ? n + 1 : 1):000}";

    /// <summary>해당 연도 순번을 1 증가시켜 저장한다</summary>
    public static void TakeIssueNo(AppDb db, DateTime day) =>
        db.SaveSetting(SeqKey(day), ((int.TryParse(db.GetSetting(SeqKey(day), ""), out var n) ? n : 0) + 1).ToString());

    /// <summary>
    /// One counter key per year, so numbering restarts each year. NextIssueNo shows stored value +
    /// 1 as "yyyy-008" for a stored 7, or "-001" when missing or not numeric; past 999 it prints
    /// four digits.
    /// </summary>
    private static string SeqKey(DateTime day) => $"hr.certificate.seq.{day:yyyy}";

    /// <summary>증명서 화면의 기본 입력값 — 회사 정보는 환경설정에서, 인적 사항은 직원 정보와
    /// 직원별로 기억한 마지막 증명서에서 가져온다.</summary>
    public static EmploymentCertificateData For(AppDb db, Employee e, DateTime today)
    {
        // The last certificate saved for this employee; malformed JSON is ignored and treated as
        // none.
        EmploymentCertificateData? remembered = null;
        try
        {
            var raw = db.GetSetting(MemoryKey(e), "");
            if (raw.Length > 0) remembered = JsonSerializer.Deserialize<EmploymentCertificateData>(raw);
        }
        catch (JsonException) { }
        // Address comes from the employee record, then the remembered certificate, then the
        // contract draft.
        var address = e.FullAddress.Length > 0 ? e.FullAddress : remembered?.Address ?? "";
        // 주소가 없으면 근로계약서 초안의 근로자 주소를 쓴다
        if (address.Length == 0)
        {
            try
            {
                var raw = db.GetSetting($"contract.draft.{e.Id}", "");
                if (raw.Length > 0)
                {
                    var contract = JsonSerializer.Deserialize<LaborContractData>(raw);
                    if (contract != null) address = contract.WorkerAddress;
                }
            }
            catch (JsonException) { }
        }
        // Active employees default to an employment certificate and others to a career one;
        // IssueNo is only a preview here.
        var data = new EmploymentCertificateData
        {
            Kind = e.IsActive ? Employment : Career,
            IssueNo = NextIssueNo(db, today),
            Name = e.Name,
            Address = address,
        };
        // A masked resident number fills the birth field when present, and IdLabel switches the
        // printed label to match.
        data.Birth = e.RrnMasked.Length > 0 ? e.RrnMasked : remembered?.Birth ?? "";
        data.IdLabel = e.RrnMasked.Length > 0 ? "주민등록번호" : "생년월일";
        data.Department = e.Department.Length > 0 ? e.Department : remembered?.Department ?? "";
        data.Position = e.Position;
        // A remembered non-empty job wins over a suggestion from position or department.
        data.Job = remembered?.Job is { Length: > 0 } previousJob ? previousJob : SuggestJob(e.Position, e.Department);
        // The hire date is normalised to yyyy-MM-dd; if it cannot be parsed it is left empty and
        // Period prints a blank template.
        data.StartDate = LeaveCalc.TryParseDate(e.HireDate, out var hire) ? hire.ToString("yyyy-MM-dd") : "";
        data.EndDate = remembered?.EndDate ?? "";
        // "제출용" is the default when nothing was remembered or the remembered purpose is null.
        data.Purpose = remembered?.Purpose ?? "제출용";
        data.IssueDate = today.ToString("yyyy-MM-dd");
        data.Company = db.GetSetting("company.name", "");
        data.BizNo = db.GetSetting("company.business_number", "");
        data.Ceo = db.GetSetting("company.representative", "");
        data.CompanyAddress = db.GetSetting("company.address", "");
        data.CompanyPhone = db.GetSetting("company.phone", "");
        // The seal is on by default.
        data.Stamp = true;

        return data;
    }

    public static string MemoryKey(Employee e) => $"hr.certificate.last.{e.Id}";

    /// <summary>직위, 없으면 부서 문구로 담당업무 본보기를 고른다</summary>
    public static string SuggestJob(string position, string department)
    {
        // The first match in JobExamples order wins, position before department, by ordinal
        // substring. "부점장" is listed before "점장" because it contains it. With no match,
        // FirstOrDefault gives a default tuple whose null Job falls through to "".
        return JobExamples.FirstOrDefault(x => position.Contains(x.Contains, StringComparison.Ordinal)).Job
            ?? JobExamples.FirstOrDefault(x => department.Contains(x.Contains, StringComparison.Ordinal)).Job
            ?? "";
    }

    public static readonly string[] Kinds = { Employment, Career };

    public static readonly (string Contains, string Job)[] JobExamples =
    {
        ("부점장", "매장 운영 보조 및 직원 관리"), ("점장", "매장 운영 총괄"), ("매니저", "매장 운영 보조 및 직원 관리"),
        ("정육", "정육 가공 및 판매"), ("배송", "상품 배송 및 납품"), ("사무", "회계 및 사무 관리"),
        ("경리", "회계 및 사무 관리"), ("계산", "계산 및 고객 응대"), ("캐셔", "계산 및 고객 응대"),
        ("판매", "상품 진열 및 판매"), ("진열", "상품 진열 및 판매"), ("매입", "상품 매입 및 재고 관리"),
        ("창고", "입출고 및 재고 관리"),
    };
    /// <summary>담당업무 콤보용 입력 본보기</summary>
    public static readonly string[] JobChoices =
    {
        "매장 운영 총괄", "매장 운영 총괄(매입·판매·직원 관리)", "매장 운영 보조 및 직원 관리",
        "상품 매입 및 재고 관리", "상품 진열 및 판매", "정육 가공 및 판매",
        "상품 배송 및 납품", "입출고 및 재고 관리", "계산 및 고객 응대", "회계 및 사무 관리",
    };
    public static readonly string[] Purposes = { "제출용", "금융기관 제출용", "관공서 제출용", "비자·여권 발급용", "어린이집·학교 제출용", "기타" };
    /// <summary>바탕체가 설치되어 있으면 바탕, 아니면 맑은 고딕</summary>
    private static readonly string Serif =
        new InstalledFontCollection().Families.Any(f => f.Name == "바탕" || f.Name == "Batang") ? "바탕" : "맑은 고딕";
    /// <summary>
    /// Ink is near-black body text, Navy serves titles, borders and watermark, Rule the thin lines
    /// and Soft the key cells.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(26, 26, 26);
    private static readonly Color Navy = Color.FromArgb(31, 42, 68);
    private static readonly Color Rule = Color.FromArgb(138, 147, 163);
    private static readonly Color Soft = Color.FromArgb(244, 245, 248);
}
