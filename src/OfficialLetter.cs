/*
 * Creates, numbers and lays out Korean official letters to customers, one A4 page per recipient.
 * New fills an OfficialLetterData from the per-kind Template, the company settings and the next
 * document number. NextDocNo only reads the per-year counter in settings, so TakeDocNo must run
 * when a letter is saved or issued, or the same number is offered again. Draw paints one page at
 * fixed 96dpi coordinates by moving a shared y cursor down the page. Render wraps Draw in a scaled
 * bitmap, and Pdf renders one bitmap per recipient and passes them to ImagePdf.Build.
 */
namespace JalvaTec;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text.RegularExpressions;

/// <summary>
/// 공문 — 거래처에 보내는 공식 안내문. 가격 인상·인하, 휴무, 거래 조건 변경.
///
/// 조정 품목 표에는 품목 이름이 있는 행만 싣는다.
/// </summary>
static class OfficialLetter
{
    public const string PageKey = "official_letters";

    /// <summary>
    /// These kind strings are both the values compared in Template and New and readable labels;
    /// Terms is also reused as its own template title.
    /// </summary>
    public const string PriceUp = "가격 인상 안내";
    public const string PriceDown = "가격 인하 안내";
    public const string Holiday = "휴무·배송 일정 안내";
    public const string Terms = "거래 조건 변경 안내";
    public const string General = "일반 공문";

    /// <summary>96dpi A4 한 쪽 크기.</summary>
    public const int PageW = 794;
    /// <summary>
    /// 794×1123 px at 96 dpi is A4. Draw places the date block, the table limit and the footer
    /// relative to PageH.
    /// </summary>
    public const int PageH = 1123;

    /// <summary>
    /// Resolved once, when the type is first used: the "바탕" family if it is installed, otherwise
    /// "맑은 고딕".
    /// </summary>
    static readonly string Serif = new InstalledFontCollection().Families.Any(f => f.Name is "바탕" or "Batang") ? "바탕" : "맑은 고딕";
    /// <summary>
    /// Ink is used for body text and Navy for the company name and the double rules. RuleC is for
    /// thin separators and Soft fills the table header.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(26, 26, 26);
    static readonly Color Navy = Color.FromArgb(31, 42, 68);
    static readonly Color RuleC = Color.FromArgb(138, 147, 163);
    static readonly Color Soft = Color.FromArgb(241, 243, 247);

    /// <summary>
    /// General, like any string not listed in Template, falls to its default arm, which gives an
    /// empty title, no Cc and a two-item starter body.
    /// </summary>
    public static readonly string[] Kinds = [PriceUp, PriceDown, Holiday, Terms, General];

    /// <summary>양식별 문구 — `{적용일}`·`{회사명}`은 발행할 때 채워진다.</summary>
    public static (string Title, string Cc, string Body, bool ShowTable) Template(string kind) => kind switch
    {
        PriceUp =>
            ("납품 단가 조정 안내", "구매 담당자",
             "1. 귀사의 무궁한 발전을 기원하며, 평소 {회사명}에 보내 주신 성원에 깊이 감사드립니다.\n"
             + "2. 최근 원재료 가격의 지속적인 상승과 함께 인건비·물류비·포장재비 등 제반 비용이 크게 올라, "
             + "그동안 원가 절감과 내부 노력으로 기존 단가를 유지해 왔으나 더 이상 감당하기 어려운 상황에 이르렀습니다.\n"
             + "3. 이에 부득이하게 아래와 같이 일부 품목의 납품 단가를 조정하게 되었음을 알려 드리오니, 너그러운 양해를 부탁드립니다.\n"
             + "4. 앞으로도 변함없는 품질과 정확한 납품으로 보답하겠습니다.\n\n"
             + "가. 적용 일자: {적용일} 납품분부터\n"
             + "나. 조정 품목: 아래 표와 같음", true),
        PriceDown =>
            ("납품 단가 인하 안내", "구매 담당자",
             "1. 귀사의 무궁한 발전을 기원하며, 평소 {회사명}에 보내 주신 성원에 깊이 감사드립니다.\n"
             + "2. 원재료 수급이 안정됨에 따라 그동안의 성원에 보답하고자 아래와 같이 일부 품목의 납품 단가를 인하하게 되었음을 알려 드립니다.\n"
             + "3. 앞으로도 좋은 품질과 합리적인 가격으로 보답하겠습니다.\n\n"
             + "가. 적용 일자: {적용일} 납품분부터\n"
             + "나. 조정 품목: 아래 표와 같음", true),
        Holiday =>
            ("휴무 및 배송 일정 안내", "",
             "1. 귀사의 무궁한 발전을 기원하며, 평소 {회사명}에 보내 주신 성원에 깊이 감사드립니다.\n"
             + "2. 아래와 같이 휴무 및 배송 일정을 알려 드리오니 주문에 참고하여 주시기 바랍니다.\n\n"
             + "가. 휴무 기간: {적용일}\n"
             + "나. 휴무 전 마지막 배송: \n"
             + "다. 휴무 뒤 첫 배송: \n"
             + "라. 급한 주문 연락처: ", false),
        Terms =>
            (Terms, "경리 담당자",
             "1. 귀사의 무궁한 발전을 기원하며, 평소 {회사명}에 보내 주신 성원에 깊이 감사드립니다.\n"
             + "2. 원활한 거래와 정확한 정산을 위하여 아래와 같이 거래 조건을 변경하게 되었음을 알려 드리오니 협조 부탁드립니다.\n\n"
             + "가. 적용 일자: {적용일}\n"
             + "나. 변경 내용: \n"
             + "다. 결제 계좌: ", false),
        _ => ("", "", "1. 귀사의 무궁한 발전을 기원합니다.\n2. ", false),
    };

    public static OfficialLetterData New(AppDb db, string kind, DateTime today)
    {
        // The tuple supplies the title, Cc, body and whether the price table is shown.
        var t = Template(kind);
        // EffectiveDate defaults to 14 days ahead for Holiday and to the first day of the next
        // month for every other kind. AddMonths rolls a December letter into January of the next
        // year. Company fields come from settings, trimmed and defaulting to empty.
        return new OfficialLetterData
        {
            Kind = kind,
            DocNo = NextDocNo(db, today),
            IssueDate = today.ToString("yyyy-MM-dd"),
            EffectiveDate = (kind == Holiday ? today.AddDays(14) : new DateTime(today.Year, today.Month, 1).AddMonths(1)).ToString("yyyy-MM-dd"),
            Title = t.Title,
            Cc = t.Cc,
            Body = t.Body,
            ShowTable = t.ShowTable,
            Company = db.GetSetting("company.name", "").Trim(),
            BizNo = db.GetSetting("company.business_number", "").Trim(),
            Ceo = db.GetSetting("company.representative", "").Trim(),
            Address = db.GetSetting("company.address", "").Trim(),
            Phone = db.GetSetting("company.phone", "").Trim(),
            Fax = db.GetSetting("company.fax", "").Trim(),
        };
    }

    /// <summary>
    /// The key includes the year, so a new year has no stored value and its numbering starts again
    /// at 001.
    /// </summary>
    static string SeqKey(int year) => $"letters.seq.{year}";

    /// <summary>연도별 일련번호 — 보낸 번호는 다시 쓰지 않는다.</summary>
    public static string NextDocNo(AppDb db, DateTime day)
    {
        // A missing or non-numeric value counts as 0.
        var last = int.TryParse(db.GetSetting(SeqKey(day.Year), ""), out var n) ? n : 0;
        // Gives year, dash, sequence padded to three digits; after 999 the number simply grows to
        // four digits. Nothing is written here.
        return $"{day:yyyy}-{last + 1:000}";
    }

    /// <summary>저장·발행한 번호는 일련번호에 반영한다 — 비우고 다시 쓰면 같은 번호가 두 번 나간다.</summary>
    public static void TakeDocNo(AppDb db, string docNo)
    {
        // Only numbers of exactly two dash-separated numeric parts are taken; any other hand-typed
        // text leaves the counter unchanged.
        var p = docNo.Split('-');
        if (p.Length == 2 && int.TryParse(p[0], out var year) && int.TryParse(p[1], out var seq))
        {
            var last = int.TryParse(db.GetSetting(SeqKey(year), ""), out var n) ? n : 0;
            // The counter only moves forward. Reusing an older number keeps it, and a higher
            // hand-typed number (seq 50 with the counter at 7) makes the next offer 051.
            if (seq > last) db.SaveSetting(SeqKey(year), seq.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>공문 날짜 표기: 2026년 5월 8일</summary>
    public static string KDate(string text)
    {
        // Text that is not exactly yyyy-MM-dd is returned unchanged, so free-form dates still
        // print.
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return text;
        // Month and day have no zero padding.
        return $"{d.Year}년 {d.Month}월 {d.Day}일";
    }

    /// <summary>문서번호·시행일자의 표기: 2026. 5. 8.</summary>
    public static string DotDate(string text)
    {
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return text;
        // Spaces follow each dot and a dot ends the date, with no zero padding.
        return $"{d.Year}. {d.Month}. {d.Day}.";
    }

    /// <summary>본문의 `{적용일}`·`{회사명}`을 채운다.</summary>
    public static string BodyText(OfficialLetterData d) =>
        d.Body.Replace("{적용일}", KDate(d.EffectiveDate)).Replace("{회사명}", d.Company.Length > 0 ? d.Company : "저희 회사");

    /// <summary>쪽별 수신 — 여러 곳에 보낼 때 쪽마다 받는 사람이 다르다.</summary>
    public static List<string> PageRecipients(OfficialLetterData d) =>
        d.Recipients.Count > 0 ? d.Recipients.Select(r => r + " 대표님 귀하").ToList() : [d.To];

    /// <summary>공문 한 쪽 — 794×1123(96dpi A4)에 그린다.</summary>
    public static void Draw(Graphics g, OfficialLetterData d, string recipient, Image? stamp)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // Sizes are in pixels, so Render's ScaleTransform enlarges the text together with the
        // lines and the layout holds at any scale.
        using var titleF = new Font(Serif, 30, FontStyle.Bold, GraphicsUnit.Pixel);     // 회사명
        using var smallF = new Font("맑은 고딕", 12, GraphicsUnit.Pixel);                // 주소 줄
        using var keyF = new Font(Serif, 15, FontStyle.Bold, GraphicsUnit.Pixel);        // 필드 이름
        using var valF = new Font(Serif, 15, GraphicsUnit.Pixel);                        // 필드 값
        using var subjF = new Font(Serif, 18, FontStyle.Bold, GraphicsUnit.Pixel);       // 제목
        using var lineF = new Font(Serif, 15.5f, GraphicsUnit.Pixel);                    // 본문
        using var tableF = new Font(Serif, 13.5f, GraphicsUnit.Pixel);                   // 표
        using var tableHF = new Font(Serif, 13.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var dateF = new Font(Serif, 17, GraphicsUnit.Pixel);                       // 날짜
        using var bigF = new Font(Serif, 24, FontStyle.Bold, GraphicsUnit.Pixel);        // 대표
        using var noteF = new Font("맑은 고딕", 11.5f, GraphicsUnit.Pixel);              // 주석
        using var ink = new SolidBrush(Ink);
        using var navy = new SolidBrush(Navy);
        using var sub = new SolidBrush(Color.FromArgb(91, 99, 112));
        using var rule = new Pen(RuleC, 1f); using var strong = new Pen(Navy, 2.6f); using var thin = new Pen(Navy, 0.9f);
        var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var rightMid = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
        // Header values are single-line: a value too long for its 30px row ends in an ellipsis
        // rather than wrapping.
        var leftMid = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        // Content spans x 78 to 716, which is 638px wide.
        const float left = 78f, right = 716f;
        var width = right - left;
        // y is the running cursor. The local functions rtw and rowText capture and advance it.
        var y = 58f;

        // A spaced placeholder is shown when no company name is set.
        g.DrawString(d.Company.Length > 0 ? d.Company : "회 사 명", titleF, navy, new RectangleF(left, y, width, 44), center);
        y += 46;
        // Empty parts are dropped before joining, so missing phone or fax leaves no stray
        // separators.
        var contact = string.Join("   ", new[] { d.Address, d.Phone.Length > 0 ? "전화 " + d.Phone : "", d.Fax.Length > 0 ? "팩스 " + d.Fax : "" }.Where(x => x.Length > 0));
        g.DrawString(contact, smallF, sub, new RectangleF(left, y, width, 20), center);
        y += 28;
        // A double rule: thick, then thin 5px below.
        g.DrawLine(strong, left, y, right, y);
        g.DrawLine(thin, left, y + 5, right, y + 5);
        y += 22;

        // Each call draws the key in an 86px column and the value in the rest of the width, then
        // moves y down one 30px row.
        void rtw(string key, string value, Font? vf = null)
        {
            g.DrawString(key, keyF, ink, new RectangleF(left, y, 86, 30), leftMid);
            g.DrawString(value, vf ?? valF, ink, new RectangleF(left + 86, y, width - 86, 30), leftMid);
            y += 30;
        }
        // This gives "company 제 number 호", or "제 number 호" when no company is set. An empty DocNo
        // still draws the row with a blank value.
        rtw("문서번호", d.DocNo.Length > 0 ? (d.Company.Length > 0 ? d.Company + " 제" : "제") + " " + d.DocNo + " 호" : "");
        rtw("시행일자", DotDate(d.IssueDate));
        rtw("수    신", recipient);
        // The 참조 row exists only for a non-blank Cc; without it everything below sits 30px higher.
        if (d.Cc.Trim().Length > 0) rtw("참    조", d.Cc.Trim());
        y += 4;
        g.DrawLine(rule, left, y, right, y);
        y += 8;
        rtw("제    목", d.Title, subjF);
        y += 4;
        g.DrawLine(rule, left, y, right, y);
        y += 20;

        var fmt = new StringFormat { FormatFlags = StringFormatFlags.NoClip, Trimming = StringTrimming.Word };
        // Each '\n' segment is a paragraph; blank ones only add a 12px gap.
        foreach (var raw in BodyText(d).Split('\n'))
        {
            if (raw.Trim().Length == 0) { y += 12; continue; }
            // The lead matches a leading "1." style number, a single Hangul syllable from 가 to 하
            // followed by a dot, or a dash, together with the spaces around it.
            var lead = Regex.Match(raw, @"^(\s*(?:\d+\.|[가-하]\.|-)\s*)");
            // Hanging-indent width is the trimmed marker plus an underscore's width as the gap,
            // plus 2px, measured without GDI+ padding.
            var mark = lead.Success ? g.MeasureString(lead.Value.TrimEnd() + "_", lineF, PointF.Empty, StringFormat.GenericTypographic).Width + 2 : 0;
            var text = raw[..lead.Length].TrimEnd();   // 번호는 따로 그려서 줄바꿈한 줄이 번호 뒤에 맞춰진다
            var rest = raw[lead.Length..];
            // Only a paragraph that starts exactly with 가. to 라. at column 0 is indented by 18px;
            // a leading space cancels it.
            var indent = raw.StartsWith("가.") || raw.StartsWith("나.") || raw.StartsWith("다.") || raw.StartsWith("라.") ? 18 : 0;
            var left2 = left + indent;
            var bl = width - mark - indent;
            if (text.Length > 0) g.DrawString(text, lineF, ink, left2, y, fmt);
            var lines = new List<string>();
            var cur = "";
            // Greedy wrap on spaces, so runs of spaces collapse. A single word wider than the line
            // is kept whole on its own line, because the first word is never tested.
            foreach (var w in rest.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var trial = cur.Length == 0 ? w : cur + " " + w;
                // The 4px slack keeps the last word clear of the right margin.
                if (cur.Length > 0 && g.MeasureString(trial, lineF, PointF.Empty, StringFormat.GenericTypographic).Width > bl - 4) { lines.Add(cur); cur = w; }
                else cur = trial;
            }
            if (cur.Length > 0) lines.Add(cur);
            // Wrapped lines start at left2 + mark, so they align after the number drawn at the
            // first line's y.
            foreach (var lineText in lines) { g.DrawString(lineText, lineF, ink, left2 + mark, y, fmt); y += lineF.Height + 5; }
            y += 6;
        }

        // The table holds only rows with a non-blank name, and only when ShowTable is set.
        var rows = d.ShowTable ? d.Items.Where(i => i.Name.Trim().Length > 0).ToList() : [];
        if (rows.Count > 0)
        {
            y += 8;
            g.DrawString("- 아        래 -", keyF, ink, new RectangleF(left, y, width, 24), center);
            y += 34;
            // Column fractions add up to 1.0 of the width. For more than 14 rows, rowH shares the
            // space down to PageH-330 among the header and rows, but never falls below 22px: with
            // y at 600 and 20 rows, 193/21 ≈ 9 is raised to 22.
            var cols = new[] { ("품  목", 0.27f), ("규  격", 0.14f), ("단위", 0.08f), ("현행 단가", 0.15f), ("조정 단가", 0.15f), ("증  감", 0.21f) };
            // 14행을 넘기면 날짜·대표 자리 위에 들어가도록 행 높이를 줄인다.
            float rowH = rows.Count > 14 ? Math.Max(22, (PageH - 330 - y) / (rows.Count + 1)) : 30;
            void rowText(string[] text, bool head)
            {
                var x = left;
                // Only the header row gets the Soft fill.
                if (head) using (var fill = new SolidBrush(Soft)) g.FillRectangle(fill, left, y, width, rowH);
                for (var ci = 0; ci < cols.Length; ci++)
                {
                    var cw = width * cols[ci].Item2;
                    // The header and the first three columns are centred, and the price columns
                    // are right-aligned. NoWrap is OR-ed into the shared center and rightMid
                    // objects, so later uses in Draw inherit it.
                    var cf = head || ci < 3 ? center : rightMid;
                    cf.FormatFlags |= StringFormatFlags.NoWrap;
                    // Price cells keep their left edge and leave 8px on the right; every other
                    // cell is inset 2px on each side.
                    var rect = new RectangleF(x + (ci >= 3 && !head ? 0 : 2), y, cw - (ci >= 3 && !head ? 8 : 4), rowH);
                    g.DrawString(text[ci], head ? tableHF : tableF, ink, rect, cf);
                    // A vertical separator is drawn at the left of every column except the first.
                    if (ci > 0) g.DrawLine(rule, x, y, x, y + rowH);
                    x += cw;
                }
                y += rowH;
                g.DrawLine(rule, left, y, right, y);
            }
            g.DrawLine(thin, left, y, right, y);
            rowText([.. cols.Select(c => c.Item1)], true);
            foreach (var it in rows)
            {
                // The change is shown only when both prices are positive, as a sign, Money of the
                // absolute Diff and the rate without a leading '+'. Diff 150 with Rate "+5.0%"
                // gives "+", Money(150) and "(5.0%)". A Diff of zero shows "+".
                var diff = it.OldPrice > 0 && it.NewPrice > 0 ? (it.Diff >= 0 ? "+" : "−") + UiHelpers.Money(Math.Abs(it.Diff)) + (it.Rate.Length > 0 ? " (" + it.Rate.TrimStart('+') + ")" : "") : "";
                // A price of zero or less leaves its cell blank.
                rowText([it.Name, it.Spec, it.Unit, it.OldPrice > 0 ? UiHelpers.Money(it.OldPrice) : "", it.NewPrice > 0 ? UiHelpers.Money(it.NewPrice) : "", diff], false);
            }
            g.DrawLine(thin, left, y, right, y);
            y += 6;
            g.DrawString("(단위: 원, 부가세 별도 여부는 기존 거래 조건과 같습니다)", noteF, sub,
                new RectangleF(left, y, width, 18), rightMid);
            y += 22;
        }
        g.DrawString("끝.", lineF, ink, right - 30, y + 2);
        y += 40;

        // The date and signature start no higher than 823px (1123-300); a longer body pushes them
        // lower.
        y = Math.Max(y, PageH - 300);   // 날짜·대표는 쪽 아래 가까이
        g.DrawString(KDate(d.IssueDate), dateF, ink, new RectangleF(left, y, width, 26), center);
        y += 58;

        // 대표와 직인이 나란히 놓이도록 한 줄로 그린다
        var title = (d.Company.Length > 0 ? d.Company : "") + "   대표  " + string.Join(" ", (d.Ceo.Length > 0 ? d.Ceo : "      ").ToCharArray());
        // The line is the company name, 대표 and the CEO name with its letters spaced apart; a blank
        // name leaves six spaces for a handwritten one.
        var tw2 = g.MeasureString(title, bigF).Width;
        // The line is centred on the page, then shifted 20px left.
        var titleX = PageW / 2f - tw2 / 2 - 20;   // 직인 자리만큼 무게중심을 왼쪽으로 옮긴다
        g.DrawString(title, bigF, ink, titleX, y);
        // "(인)" sits 12px after the name, and the stamp is centred 15px right of and below that
        // point.
        var stampX = titleX + tw2 + 12;
        g.DrawString("(인)", keyF, sub, stampX, y + 6);
        // The stamp is drawn only when the letter asks for it and an image was supplied.
        if (d.Stamp && stamp is not null)
        {
            // 직인은 84px 안에 비율대로, 조금 비치게 (불투명도 93%)
            var sx = stampX + 15;
            var sy = y + 15;
            // The longer side is fitted to 84px with the ratio kept: a 200×100 image becomes
            // 84×42.
            var scale = Math.Min(84f / stamp.Width, 84f / stamp.Height);
            var w = stamp.Width * scale;
            var h = stamp.Height * scale;
            using var atts = new ImageAttributes();
            // Matrix33 scales alpha, so the stamp is drawn at 93% opacity.
            atts.SetColorMatrix(new ColorMatrix { Matrix33 = 0.93f });
            // The destination is centred on (sx, sy), and its position and size are truncated to
            // whole pixels.
            g.DrawImage(stamp, new Rectangle((int)(sx - w / 2), (int)(sy - h / 2), (int)w, (int)h), 0, 0, stamp.Width, stamp.Height, GraphicsUnit.Pixel, atts);
        }

        // The footer is fixed at 1031px, whatever the body length.
        y = PageH - 92;
        g.DrawLine(thin, left, y, right, y);
        var contactLine = string.Join("   ", new[] { d.Contact.Length > 0 ? "담당 " + d.Contact : "", d.Phone.Length > 0 ? "전화 " + d.Phone : "", d.Fax.Length > 0 ? "팩스 " + d.Fax : "" }.Where(x => x.Length > 0));
        g.DrawString(contactLine, noteF, sub, left, y + 8);
        // The second footer line holds the business number and the address, 19px below the first.
        var footer = string.Join("   ", new[] { d.BizNo.Length > 0 ? "사업자등록번호 " + d.BizNo : "", d.Address }.Where(x => x.Length > 0));
        g.DrawString(footer, noteF, sub, left, y + 27);
    }

    /// <summary>한 쪽을 비트맵으로 — scale배 크기로 그린다.</summary>
    public static Bitmap Render(OfficialLetterData d, string recipient, Image? stamp, float scale = 1f)
    {
        // The size is truncated to whole pixels: scale 2 gives 1588×2246.
        var bmp = new Bitmap((int)(PageW * scale), (int)(PageH * scale));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // With the world transform, Draw's fixed 96dpi coordinates fill the larger bitmap.
        g.ScaleTransform(scale, scale);
        Draw(g, d, recipient, stamp);
        // The caller owns and must dispose the returned bitmap.
        return bmp;
    }

    /// <summary>A4 PDF — 수신처마다 한 쪽씩, 2배로 그린 그림을 넣는다.</summary>
    public static byte[] Pdf(OfficialLetterData d, Image? stamp)
    {
        // One page per entry in Recipients; with none, a single page is addressed to d.To.
        var pages = PageRecipients(d).Select(r => Render(d, r, stamp, 2f)).ToList();
        // The bitmaps are disposed whether Build returns or throws.
        try
        {
            return ImagePdf.Build(pages, 0.375f, 85L);
        }
        finally { foreach (var p in pages) p.Dispose(); }
    }

    /// <summary>공문 보관 폴더</summary>
    public static string Folder => Path.Combine(AppPaths.LedgerDir, "공문");
}
