/*
 * Builds a Korean standard labor contract in one of three kinds (open-ended, fixed-term,
 * part-time) from a LaborContractData record, and paints it onto an A4-sized page of 794x1123
 * pixels. Example fills a record with default hours and minimum-wage pay chosen by kind. Clauses
 * turns a record into labeled rows, using blank placeholders where fields are missing. Draw lays
 * out the title, clauses, contract date, both party blocks and a footer, moving down the page
 * through one running y coordinate. Render wraps Draw in a white bitmap scaled by a factor, and
 * the static fonts are shared by every call.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// 표준근로계약서 A4 미리보기.
/// 고용노동부 표준근로계약서(별지 제1호/제2호/단시간 제1호) 양식을
/// 직원 정보에서 뽑아 바로 보여주고, 이미지로 그린다.
/// 한글 폰트는 WinForms·GDI 전용.
/// </summary>
internal static class LaborContract
{
    /// <summary>
    /// These kind strings are also the values stored in Kind and compared in Example, Title and
    /// Clauses, so editing the text changes which branch a stored record matches.
    /// </summary>
    public const string Regular = "정규직(기간의 정함이 없는 경우)";
    public const string Fixed = "기간제(기간의 정함이 있는 경우)";
    public const string PartTime = "단시간(아르바이트)";

    public static readonly string[] Kinds = { Regular, Fixed, PartTime };
    public static readonly string[] LeaveChoices = { "근로기준법대로 부여", "5인 미만 — 적용 안 함" };
    /// <summary>
    /// LeaveText matches only this exact key; any other rule value, empty included, gets the
    /// statutory annual-leave sentence.
    /// </summary>
    public const string LeaveUnder5 = "under5";
    public const string OldExampleJob = "상품 진열·판매·배송 보조";

    public static string LeaveText(string rule) =>
        rule == LeaveUnder5 ? "상시근로자 5인 미만 사업장으로 근로기준법 제60조(연차유급휴가)를 적용하지 않음"
                            : "연차유급휴가는 근로기준법에서 정하는 바에 따라 부여함";

    /// <summary>
    /// Falls back to 10320 when the table returns no entry or an entry whose hourly value is not
    /// positive.
    /// </summary>
    public static decimal MinHourly(int year)
    {
        var min = PayrollTables.MinWageFor(year, out _);
        return min is { Hourly: > 0 } m ? m.Hourly : 10320m;
    }

    /// <summary>
    /// Keeps every field of basis except StartDate (parsed from basis, else today), Place (only
    /// when empty), ContractDate, Bonus, OtherPay and the four insurance boxes, all set to checked.
    /// </summary>
    public static LaborContractData Example(LaborContractData basis, DateTime today)
    {
        decimal min = MinHourly(today.Year);
        DateTime start = LeaveCalc.TryParseDate(basis.StartDate, out var s) ? s : today;
        var d = basis with
        {
            StartDate = start.ToString("yyyy-MM-dd"),
            Place = basis.Place.Length > 0 ? basis.Place : "본사 매장",
            Job = basis.Job,
            ContractDate = today.ToString("yyyy-MM-dd"),
            Bonus = "없음",
            OtherPay = "없음",
            Employment = true, Accident = true, Pension = true, Health = true,
        };
        // Part-time gets 14:00–18:00 at the hourly minimum with no break; the other kinds get
        // 09:00–18:00 with a lunch break and monthly pay of min × 209. For a fixed-term start on
        // the 1st of a month, EndDate lands on the last day of the previous month one year later.
        return basis.Kind switch
        {
            PartTime => d with
            {
                WorkFrom = "14:00", WorkTo = "18:00", BreakFrom = "", BreakTo = "",
                WorkDays = "매주 5일(월~금), 하루 4시간(주 20시간)",
                WeeklyHoliday = "매주 일요일(주 15시간 이상이면 유급 주휴)",
                PayType = "시급", Pay = min,
                OtherPay = "주휴수당: 1주 소정근로 15시간 이상이면 지급",
                EndDate = "",
            },
            Fixed => d with
            {
                WorkFrom = "09:00", WorkTo = "18:00", BreakFrom = "12:00", BreakTo = "13:00",
                WorkDays = "매주 5일(월~금)", WeeklyHoliday = "매주 일요일",
                PayType = "월급", Pay = min * 209,
                EndDate = Fixed == basis.Kind ? start.AddYears(1).AddDays(-1).ToString("yyyy-MM-dd") : "",
            },
            _ => d with
            {
                WorkFrom = "09:00", WorkTo = "18:00", BreakFrom = "12:00", BreakTo = "13:00",
                WorkDays = "매주 5일(월~금)", WeeklyHoliday = "매주 일요일",
                PayType = "월급", Pay = min * 209,
                EndDate = "",
            },
        };
    }

    /// <summary>직위·부서로 업무 내용을 제안한다(재직증명서와 같은 규칙, 없으면 부서 업무).</summary>
    public static string JobFor(Employee e)
    {
        // When SuggestJob gives null or empty, the trimmed department plus " 업무" is used; if the
        // department is blank too, the result is empty.
        var r = EmploymentCertificate.SuggestJob(e.Position, e.Department);
        return !string.IsNullOrEmpty(r) ? r : (e.Department.Trim().Length > 0 ? e.Department.Trim() + " 업무" : "");
    }

    public static string Title(LaborContractData d) => d.Kind switch
    {
        Fixed => "표준근로계약서(기간의 정함이 있는 경우)",
        PartTime => "단시간근로자 표준근로계약서",
        _ => "표준근로계약서(기간의 정함이 없는 경우)",
    };

    /// <summary>
    /// An unparseable or null date prints a spaced blank so the field can be filled in by hand.
    /// </summary>
    private static string KDate(string? text) =>
        LeaveCalc.TryParseDate(text, out var dt) ? $"{dt.Year}년 {dt.Month}월 {dt.Day}일" : "      년    월    일";

    private static string Box(bool on) => on ? "☑" : "☐";

    /// <summary>서식 조항 행(라벨, 값).</summary>
    public static List<(string, string)> Clauses(LaborContractData d)
    {
        // Only the fixed-term kind shows an end date; the other kinds print just the start.
        string period = d.Kind == Fixed ? $"{KDate(d.StartDate)}부터 {KDate(d.EndDate)}까지" : $"{KDate(d.StartDate)}부터";
        string work = $"{Or(d.WorkFrom, "  :  ")}부터 {Or(d.WorkTo, "  :  ")}까지"
            + ((d.BreakFrom.Length > 0 && d.BreakTo.Length > 0) ? $" (휴게시간: {d.BreakFrom} ~ {d.BreakTo})" : "");
        // Any PayType other than 시급 or 일급, including empty, is labeled as monthly pay.
        string payLabel = d.PayType switch { "시급" => "시간급", "일급" => "일급", _ => "월급" };
        string payValue = d.Pay > 0 ? UiHelpers.Money(d.Pay) + "원" : "               원";
        // PayDay of 31 or more prints month-end, 1–30 prints that day in invariant digits, and 0
        // or less leaves a blank.
        return new List<(string, string)>
        {
            ("1. 근로계약기간", period),
            ("2. 근 무 장 소", Or(d.Place, "")),
            ("3. 업무의 내용", Or(d.Job, "")),
            ("4. 소정근로시간", work),
            ("5. 근무일/휴일", Or(d.WorkDays, "매주   일 근무") + ", 주휴일 " + Or(d.WeeklyHoliday, "매주   요일")),
            ("6. 임      금",
                $"{payLabel}: {payValue}\n상여금: {Or(d.Bonus, "있음(      원) / 없음")}\n기타급여(제수당 등): {Or(d.OtherPay, "있음(      원) / 없음")}\n" +
                $"임금지급일: 매월 {(d.PayDay >= 31 ? "말" : d.PayDay > 0 ? d.PayDay.ToString(System.Globalization.CultureInfo.InvariantCulture) : "   ")}일(휴일의 경우에는 전일 지급)\n" +
                $"지급방법: {Box(!d.PayToAccount)} 근로자에게 직접지급   {Box(d.PayToAccount)} 근로자 명의 예금통장에 입금"),
            ("7. 연차유급휴가", LeaveText(d.LeaveRule)),
            ("8. 사회보험 적용여부", $"{Box(d.Employment)} 고용보험   {Box(d.Accident)} 산재보험   {Box(d.Pension)} 국민연금   {Box(d.Health)} 건강보험"),
            ("9. 근로계약서 교부", "사업주는 근로계약을 체결함과 동시에 본 계약서를 사본하여 근로자의 교부요구와 관계없이 근로자에게 교부함(근로기준법 제17조 이행)"),
            ("10. 성실한 이행의무", "사업주와 근로자는 각자가 근로계약, 취업규칙, 단체협약을 지키고 성실하게 이행하여야 함"),
            ("11. 기      타", (d.Extra.Length > 0 ? d.Extra + "\n" : "") + "이 계약에 정함이 없는 사항은 근로기준법령에 의함"),
        };
    }

    /// <summary>
    /// Whitespace-only input counts as blank; non-blank values are returned trimmed.
    /// </summary>
    private static string Or(string? value, string blank) =>
        string.IsNullOrWhiteSpace(value) ? blank : value!.Trim();

    /// <summary>
    /// Sizes are in pixels, so text lines up with the 794-pixel page coordinates used by Draw and
    /// is independent of the device DPI.
    /// </summary>
    private static readonly Font DocTitleFont = new("맑은 고딕", 24f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static readonly Font DocHeadFont = new("맑은 고딕", 14.5f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static readonly Font DocBodyFont = new("맑은 고딕", 14.5f, FontStyle.Regular, GraphicsUnit.Pixel);
    private static readonly Font DocSmallFont = new("맑은 고딕", 12f, FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>근로자 서명 아래 안내문 — 10.5px.</summary>
    private static readonly Font DocSignNoteFont = new("맑은 고딕", 10.5f, FontStyle.Regular, GraphicsUnit.Pixel);

    // ===== 그리기 (794x1123 px 기준) =====

    public const int PageW = 794;
    public const int PageH = 1123;

    /// <summary>
    /// Draws without a stamp, worker signature or note.
    /// </summary>
    public static void Draw(Graphics g, LaborContractData d) => Draw(g, d, null);
    public static void Draw(Graphics g, LaborContractData d, Image? stamp, Image? workerSign = null, string? signNote = null)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        using var pen = new Pen(Color.FromArgb(51, 51, 51), 1f);
        // 70-pixel margins on each side leave a 654-pixel content width.
        var left = 70f; var right = PageW - 70f;
        var y = 64f;
        float width = right - left;
        using StringFormat center = new StringFormat { Alignment = StringAlignment.Center };

        g.DrawString(Title(d), DocTitleFont, Brushes.Black, new RectangleF(left, y, width, 40f), center);
        y += 56f;
        string intro = $"{Or(d.Employer, "               ")}(이하 \"사업주\"라 함)과(와) {Or(d.Worker, "            ")}(이하 \"근로자\"라 함)은 다음과 같이 근로계약을 체결한다.";
        y += DrawWrapped(g, intro, DocBodyFont, left, y, width) + 14f;

        // Each label sits at the left margin and its value in a column 150 pixels further right;
        // each '\n' piece is wrapped on its own, its height plus 2 pixels is summed, and a row
        // takes at least 22 pixels plus a 9-pixel gap.
        foreach (var (label, value) in Clauses(d))
        {
            g.DrawString(label, DocHeadFont, Brushes.Black, left, y);
            float h = 0f;
            foreach (var line in value.Split('\n'))
            {
                h += DrawWrapped(g, line, DocBodyFont, left + 150f, y + h, width - 150f) + 2f;
            }
            y += Math.Max(h, 22f) + 9f;
        }

        y += 12f;
        g.DrawString(KDate(d.ContractDate), DocHeadFont, Brushes.Black, new RectangleF(left, y, width, 24f), center);
        y += 42f;
        // 당사자 블록 — 라벨 90px, 줄 간격 24px. 사업주는 도장(72px), 근로자는 서명 이미지(최대 170x64px).
        DrawParty("(사업주)", new[]
        {
            ("사업체명", Or(d.Employer, "")),
            ("주    소", Or(d.EmployerAddress, "")),
            ("전    화", Or(d.EmployerPhone, "")),
            ("대 표 자", Or(d.EmployerCeo, "")),
        }, true, null);
        // DrawParty moves y through the closure, so the worker block starts where the employer
        // block ended; the order of these two calls sets the layout.
        DrawParty("(근로자)", new[]
        {
            ("주    소", Or(d.WorkerAddress, "")),
            ("연 락 처", Or(d.WorkerPhone, "")),
            ("성    명", Or(d.Worker, "")),
        }, false, workerSign);

        // 하단 안내문(최저임금 표시)
        int y2 = LeaveCalc.TryParseDate(d.ContractDate, out var cdt) ? cdt.Year : DateTime.Today.Year;
        // The footer's minimum wage uses the contract date's year, falling back to the current
        // year when the date does not parse.
        decimal min = MinHourly(y2);
        string footer = $"※ {y2}년 최저임금 시간급 {UiHelpers.Money(min)}원(월 209시간 기준 {UiHelpers.Money(min * 209)}원). 계약서는 2부 작성하여 1부를 근로자에게 교부합니다. — 바로장부";
        // The footer is pinned at a fixed height near the page bottom and does not follow y.
        g.DrawLine(pen, left, 1053f, right, 1053f);
        g.DrawString(footer, DocSmallFont, Brushes.DimGray, new RectangleF(left, 1059f, width, 36f));

        // 당사자란(사업주·근로자) 한 블록을 그린다.
        void DrawParty(string label, (string Key, string Value)[] rows, bool seal = false, Image? sign = null)
        {
            // Rows go 24 pixels apart starting at y; "(서명)" is drawn on the last row, 60 pixels in
            // from the right margin.
            g.DrawString(label, DocHeadFont, Brushes.Black, left, y);
            float row = y;
            foreach (var (key, val) in rows)
            {
                g.DrawString($"{key}:  {val}", DocBodyFont, Brushes.Black, left + 90f, row);
                row += 24f;
            }
            g.DrawString("(서명)", DocBodyFont, Brushes.Gray, right - 60f, row - 24f);
            // 사업주 칸에만 도장.
            if (seal && d.Stamp && stamp != null)
            {
                float bw = 72f; float bh = 72f;
                // Uniform scale fits the stamp into 72x72. For example, a 144x96 image gives
                // min(0.5, 0.75) = 0.5 and is drawn at 72x48, centered 38 pixels left of the
                // margin and 10 pixels below the top of the last row.
                float sw = Math.Min(bw / stamp.Width, bh / stamp.Height);
                float nw = stamp.Width * sw; float nh = stamp.Height * sw;
                float cx = right - 38f; float cy = row - 14f;
                using var ia = new ImageAttributes();
                // Matrix33 scales alpha, so the stamp is drawn at 93% opacity over the text
                // beneath it.
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = 0.93f });
                g.DrawImage(stamp, new Rectangle((int)(cx - nw / 2f), (int)(cy - nh / 2f), (int)nw, (int)nh),
                    0, 0, stamp.Width, stamp.Height, GraphicsUnit.Pixel, ia);
            }
            // 근로자 행 서명 칸(서명 이미지 또는 도장 PNG).
            if (sign != null)
            {
                float maxW = 170f; float maxH = 64f;
                // Same fit into 170x64; an image smaller than the box gets a factor above 1 and is
                // enlarged.
                float sw2 = Math.Min(maxW / sign.Width, maxH / sign.Height);
                float nw2 = sign.Width * sw2; float nh2 = sign.Height * sw2;
                float cx = right - 50f; float cy = row - 14f;
                g.DrawImage(sign, new RectangleF(cx - nw2 / 2f, cy - nh2 / 2f, nw2, nh2));
                // 서명 칸 아래 짧은 안내문(오른쪽 정렬).
                if (!string.IsNullOrEmpty(signNote))
                {
                    using StringFormat far = new() { Alignment = StringAlignment.Far };
                    g.DrawString(signNote, DocSignNoteFont, Brushes.DimGray,
                        new RectangleF(left, row + 2f, width, 16f), far);
                    // A drawn note pushes the block's end down 12 pixels so the next content
                    // clears it.
                    row += 12f;
                }
            }
            // Leaves a 14-pixel gap below the last row for whatever is drawn next.
            y = row + 14f;
        }
    }

    private static float DrawWrapped(Graphics g, string text, Font font, float x, float y, float width)
    {
        // Measures with the width truncated to int and draws into a box 2 pixels taller than
        // measured; the returned height lets callers stack lines without overlap.
        SizeF size = g.MeasureString(text, font, (int)width);
        g.DrawString(text, font, Brushes.Black, new RectangleF(x, y, width, size.Height + 2f));
        return size.Height;
    }

    public static Bitmap Render(LaborContractData d, float scale = 1f)
    {
        return Render(d, null, scale);
    }
    public static Bitmap Render(LaborContractData d, Image? stamp, float scale = 1f, Image? workerSign = null, string? signNote = null)
    {
        // Size is truncated to whole pixels; scale 2 gives 1588x2246. The caller owns and must
        // dispose the bitmap.
        var bmp = new Bitmap((int)(PageW * scale), (int)(PageH * scale));
        using (var g = Graphics.FromImage(bmp))
        {
            // A new bitmap starts transparent, so the page is filled white before drawing.
            g.Clear(Color.White);
            // Scaling the Graphics lets Draw keep working in 794x1123 page coordinates at any
            // output size.
            g.ScaleTransform(scale, scale);
            Draw(g, d, stamp, workerSign, signNote);
        }
        return bmp;
    }
}
