/*
 * Builds a Korean standard lease contract (store or house variant) from a lease record and lays it
 * out as fixed-size A4 pages. FromLease fills LeaseDocData by placing the company and the other
 * party on the lessor or lessee side, and Clauses turns that data into numbered article text.
 * Layout is the one pass that both counts pages and draws them: PageCount runs it with drawPage -1
 * to get the total, then Render runs it once per page with that page's index, so both passes break
 * pages at the same points. Preview and Pdf consume Render's bitmaps and dispose them afterwards.
 */
namespace JalvaTec;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

/// <summary>
/// 표준임대차계약서(상가용·주택용) 초안 — 본문 조문 + 기타 + 특약.
/// </summary>
internal static class LeaseDoc
{
    /// <summary>
    /// Listing the constants before their declarations is fine because const values are fixed at
    /// compile time.
    /// </summary>
    public static readonly string[] Types = [Store, House];
    public const string Store = "상가건물";
    public const string House = "주택";

    /// <summary>한 페이지(A4를 96dpi 근사) 픽셀 크기.</summary>
    public const int PageW = 794;
    public const int PageH = 1123;

    private const float Left = 64f;
    private const float Right = 730f;
    private const float Top = 56f;
    /// <summary>
    /// Bottom (1059) stays above the footer rule at 1073 and the page-number text at 1079.
    /// </summary>
    private const float Bottom = 1080f - 21f;

    private static readonly Font TitleFont = new("맑은 고딕", 24f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static readonly Font HeadFont = new("맑은 고딕", 13.5f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static readonly Font BodyFont = new("맑은 고딕", 13.5f, FontStyle.Regular, GraphicsUnit.Pixel);
    private static readonly Font SmallFont = new("맑은 고딕", 11f, FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>
    /// Any Type other than House, including an empty one, gets the store title; Clauses makes the
    /// same split.
    /// </summary>
    public static string Title(LeaseDocData d) => d.Type == House ? "주택 임대차 계약서" : "상가건물 임대차 계약서";

    // ───────── 작성자 해석 ─────────

    /// <summary>소속 표시 — 업체명은 "OO건설" 형태라 앞에 붙는다. 상호가 이미 성명에 포함된 값은 그대로.</summary>
    public static string Who(string firm, string name)
    {
        // If the name already contains the firm text, the name is returned as is; for example firm
        // "ABC" and name "XYZ ABC" stays "XYZ ABC", while name "XYZ" becomes "ABC XYZ".
        string f = (firm ?? "").Trim();
        string n = name.Trim();
        if (f.Length == 0 || n.Contains(f, StringComparison.Ordinal)) return n;
        return n.Length == 0 ? f : f + " " + n;
    }

    /// <summary>주민번호·사업자번호 분리 — 열 개짜리는 사업자번호(3-2-5), 그 밖은 생년월일 6자리.</summary>
    public static (string BizNo, string Birth) SplitId(string id)
    {
        // Only the digit count decides the case: "123-45-67890" has 10 digits and is returned
        // trimmed, hyphens included, as BizNo; a 13-digit resident number yields its first six
        // digits as Birth.
        string digits = new((id ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 10) return (id.Trim(), "");
        // Input with fewer than six digits is kept as trimmed text in Birth; null input gives ("",
        // "").
        return digits.Length >= 6 ? ("", digits[..6]) : ("", (id ?? "").Trim());
    }

    /// <summary>우리가 임차인 계열인 종류 — "임대"·"코너"로 시작하지 않는 종류.</summary>
    public static bool WeAreLessee(string kind) =>
        !kind.StartsWith("임대", StringComparison.Ordinal) && !kind.StartsWith("코너", StringComparison.Ordinal);

    /// <summary>
    /// 임대차 기록 하나를 계약서 데이터로.
    /// 우리가 임차인 계열이면 상대방이 임대인 칸에, 회사 정보가 임차인 칸에 들어가고, 아니면 반대.
    /// </summary>
    public static LeaseDocData FromLease(AppDb db, LeaseContract l)
    {
        // With a representative set, the representative becomes the signing name and the company
        // name the firm; without one, the company name is the signing name and firm is left blank.
        string co = db.GetSetting("company.name", "").Trim();
        string rep = db.GetSetting("company.representative", "").Trim();
        (string name, string firm, string biz, string addr, string phone) = (
            Name: rep.Length > 0 ? rep : co,
            Firm: rep.Length > 0 ? co : "",
            Biz: db.GetSetting("company.business_number", "").Trim(),
            Addr: db.GetSetting("company.address", "").Trim(),
            Phone: db.GetSetting("company.phone", "").Trim());

        // Each lessor/lessee pair below swaps on this one flag, and the other party never gets a
        // firm, business number or address from the record.
        bool weAreLessee = WeAreLessee(l.Kind);
        var lessorName = weAreLessee ? l.Party : name;
        var lessorPhone = weAreLessee ? l.PartyPhone : phone;
        var lessorFirm = weAreLessee ? "" : firm;
        var lessorBiz = weAreLessee ? "" : biz;
        var lessorAddr = weAreLessee ? "" : addr;
        var lesseeName = weAreLessee ? name : l.Party;
        var lesseePhone = weAreLessee ? phone : l.PartyPhone;
        var lesseeFirm = weAreLessee ? firm : "";
        var lesseeBiz = weAreLessee ? biz : "";
        var lesseeAddr = weAreLessee ? addr : "";

        // The down payment is a tenth of the deposit rounded to whole won; Math.Round defaults to
        // round-half-to-even, so a deposit of 25 gives 2, and 10,000,000 splits into 1,000,000
        // down and 9,000,000 balance.
        decimal d10 = Math.Round(l.Deposit / 10m, 0);
        // Birth fields start blank; the down payment and contract dates use today's date, and the
        // balance falls due on the lease start date.
        return new LeaseDocData
        {
            LessorName = lessorName,
            LessorPhone = lessorPhone,
            LessorFirm = lessorFirm,
            LessorBizNo = lessorBiz,
            LessorBirth = "",
            LessorAddress = lessorAddr,
            LesseeName = lesseeName,
            LesseePhone = lesseePhone,
            LesseeFirm = lesseeFirm,
            LesseeBizNo = lesseeBiz,
            LesseeBirth = "",
            LesseeAddress = lesseeAddr,
            Place = l.Place,
            Use = l.Kind.StartsWith("창고", StringComparison.Ordinal) ? "창고" : "점포(판매업)",
            Deposit = l.Deposit,
            DownPay = l.Deposit > 0 ? d10 : 0,
            Balance = l.Deposit > 0 ? l.Deposit - d10 : 0,
            DownPayDate = DateTime.Today.ToString("yyyy-MM-dd"),
            BalanceDate = l.StartDate,
            Rent = l.MonthlyRent,
            RentVat = l.VatIncluded,
            PayDay = l.PayDay,
            ManageFee = l.ManageFee,
            Start = l.StartDate,
            End = l.EndDate,
            ContractDate = DateTime.Today.ToString("yyyy-MM-dd"),
        };
    }

    public static string KDate(string text)
    {
        // Text that cannot be parsed yields a spaced blank date so the printed form can be filled
        // in by hand.
        if (!LeaveCalc.TryParseDate(text, out var dt)) return "      년    월    일";
        return $"{dt.Year}년 {dt.Month}월 {dt.Day}일";
    }

    /// <summary>
    /// Zero or negative amounts print as a blank amount line rather than "금 0원정".
    /// </summary>
    private static string Won(decimal v) => v > 0 ? "금 " + UiHelpers.Money(v) + "원정" : "금                원정";

    /// <summary>
    /// Whitespace-only values count as empty and return the blank text, so callers can test Length
    /// &gt; 0.
    /// </summary>
    private static string Or(string v, string blank = "") => string.IsNullOrWhiteSpace(v) ? blank : v.Trim();

    /// <summary>금액이 보증금과 맞는지 — 계약금+중도금+잔금이 0이거나 보증금과 같아야 합의가 됐음.</summary>
    public static bool MoneyAddsUp(LeaseDocData d) =>
        d.DownPay + d.MiddlePay + d.Balance == 0 || d.DownPay + d.MiddlePay + d.Balance == d.Deposit;

    /// <summary>
    /// 본문 조문. 상가용은 권리금 회수기회 보호 조문이 더해지고, 기타와 특약사항이 뒤에 붙는다.
    /// </summary>
    public static List<(string Head, string Body)> Clauses(LeaseDocData d)
    {
        // A PayDay of 31 or more prints as end of month, 1 to 30 as that day, and 0 or less leaves
        // a blank day.
        bool store = d.Type != House;
        string payDay = d.PayDay >= 31 ? "매월 말일" : d.PayDay > 0 ? $"매월 {d.PayDay}일" : "매월    일";
        // The VAT suffix only appears when there is rent: "included" when RentVat is set,
        // otherwise "separate" for stores and nothing for houses.
        string rent = Won(d.Rent) + (d.Rent > 0 ? d.RentVat ? "(부가세 포함)" : store ? "(부가세 별도)" : "" : "") +
            $"은 {payDay}에 지불한다.";

        // Down, middle and balance lines are only added when their amount is above zero, while the
        // deposit and rent lines always appear.
        var money = new List<string> { "보 증 금: " + Won(d.Deposit) };
        if (d.DownPay > 0) money.Add("계 약 금: " + Won(d.DownPay) + "은 계약 시에 지불하고 영수함.");
        if (d.MiddlePay > 0) money.Add($"중 도 금: {Won(d.MiddlePay)}은 {KDate(d.MiddlePayDate)}에 지불한다.");
        if (d.Balance > 0) money.Add($"잔    금: {Won(d.Balance)}은 {KDate(d.BalanceDate)}에 지불한다.");
        money.Add("차임(월세): " + rent);
        // A fee of 0 with a note still adds the line, printing "실비" followed by the note in
        // brackets.
        if (d.ManageFee > 0 || Or(d.ManageNote).Length > 0)
            money.Add("관 리 비: " + (d.ManageFee > 0 ? "월 " + UiHelpers.Money(d.ManageFee) + "원" : "실비") +
                (Or(d.ManageNote).Length > 0 ? " (" + d.ManageNote.Trim() + ")" : ""));

        // Clause bodies may hold '\n' line breaks; Layout splits on them and measures each line on
        // its own.
        var items = new List<(string, string)>
        {
            ("제1조(보증금과 차임)",
                "위 부동산의 임대차에 관하여 임대인과 임차인은 합의에 의하여 보증금과 차임을 아래와 같이 지불하기로 한다.\n" +
                string.Join("\n", money)),
            ("제2조(입금 계좌)",
                Or(d.Account).Length > 0
                    ? "차임과 보증금은 임대인 명의의 다음 계좌로 지불한다: " + d.Account.Trim()
                    : "차임과 보증금은 임대인 명의의 계좌로 지불한다."),
            ("제3조(임대차 기간)",
                $"임대인은 임차 목적물을 임대차 목적대로 사용·수익할 수 있는 상태로 {KDate(d.Start)}까지 임차인에게 인도하며, " +
                $"임대차 기간은 인도일로부터 {KDate(d.End)}까지로 한다."),
            ("제4조(임차 목적)", "임차인은 임차 목적물을 " + Or(d.Use, "      ") + " 용도로 사용한다."),
            ("제5조(사용·관리·수선)",
                "임차인은 임대인의 동의 없이 목적물의 구조를 변경하거나 전대하거나 임차권을 양도할 수 없다. " +
                "임대인은 계약 기간 중 목적물을 사용·수익에 필요한 상태로 유지하고, 임차인은 통상의 관리와 작은 수선을 맡는다."),
            ("제6조(계약의 해제)", "임차인이 중도금(중도금이 없으면 잔금)을 지불하기 전까지, 임대인은 계약금의 배액을 돌려주고, 임차인은 계약금을 포기하고 이 계약을 해제할 수 있다."),
            ("제7조(채무불이행과 손해배상)", "어느 한쪽이 이 계약의 내용을 이행하지 않으면 상대방은 상당한 기간을 정하여 이행을 요구한 뒤 계약을 해제할 수 있으며, 그로 인한 손해배상을 청구할 수 있다."),
            ("제8조(계약의 해지)", store
                ? "임차인의 차임 연체액이 3기의 차임액에 이르는 때에는 임대인은 이 계약을 해지할 수 있다(상가건물 임대차보호법 제10조의8)."
                : "임차인의 차임 연체액이 2기의 차임액에 이르는 때에는 임대인은 이 계약을 해지할 수 있다(민법 제640조)."),
            ("제9조(계약의 갱신)", store
                ? "임차인은 상가건물 임대차보호법이 정하는 바에 따라 계약 갱신을 요구할 수 있으며, 임대인은 정당한 사유 없이 거절하지 못한다."
                : "임차인은 주택임대차보호법이 정하는 바에 따라 계약 갱신을 요구할 수 있다."),
            ("제10조(종료와 원상회복)", "계약이 끝나면 임차인은 목적물을 원래 상태로 회복하여 임대인에게 돌려주고, 임대인은 보증금을 임차인에게 돌려준다. 공과금과 관리비는 종료일을 기준으로 정산한다."),
        };
        // Because of this store-only article, the 기타 article is numbered 12 for stores and 11 for
        // houses, counted from the list length.
        if (store) items.Add(("제11조(권리금 회수기회 보호)", "임대인은 상가건물 임대차보호법이 정하는 임차인의 권리금 회수기회를 방해하여서는 아니 된다."));
        items.Add(($"제{items.Count + 1}조(기타)", "이 계약에서 정하지 않은 사항은 " + (store ? "상가건물 임대차보호법" : "주택임대차보호법") + "과 민법 등 관련 법령과 일반 관례에 따른다."));
        // The special terms always come last and print "없음" when empty.
        items.Add(("특약사항", Or(d.Special, "없음")));
        return items;
    }

    // ───────── 레이아웃(쪽수 계산과 그리기를 같은 함수로) ─────────

    /// <summary>계약서 총 쪽수. scale은 그릴 때와 같은 배율로 재도록 Render가 넘긴다.</summary>
    public static int PageCount(LeaseDocData d, float scale = 1f)
    {
        // The 8×8 bitmap only supplies a Graphics for measuring; scale and text hints match
        // Render's so the measured heights, and so the page breaks, agree.
        using var bmp = new Bitmap(8, 8);
        using var g = Graphics.FromImage(bmp);
        g.ScaleTransform(scale, scale);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Passing -1 means no page index ever matches, so nothing is drawn and only the total
        // comes back.
        return Layout(g, d, null, -1);
    }

    /// <summary>지정한 쪽 하나를 그린다. page=-1이면 아무것도 그리지 않고 쪽수만 센다.</summary>
    public static void DrawPage(Graphics g, LeaseDocData d, Signs? signs, int page)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Setting the hints here keeps the drawn text metrics the same as PageCount's measuring
        // pass.
        Layout(g, d, signs, page);
    }

    /// <summary>
    /// 레이아웃 실행 — drawPage가 -1이면 그리지 않고, 아니면 그 쪽만 그린다.
    /// 돌려주는 값은 전체 쪽수(1-based).
    /// </summary>
    private static int Layout(Graphics g, LeaseDocData d, Signs? signs, int drawPage)
    {
        // 쪽 나눗기 — 항목을 쪽 경계 넘어 걸치게 두지 않는다.

        // ── 상태 ──
        int page = 0;
        // y is the cursor in unscaled page units; page is the zero-based index of the page the
        // cursor is on.
        float y = Top;

        // ── 쓰기 보조 ──
        void Draw(float h, Action<float> draw)
        {
            // A block that would cross Bottom moves to a new page, unless the cursor is already at
            // the top; a block taller than a page is then drawn there and runs past Bottom.
            if (y + h > Bottom && y > Top + 1f)
            {
                page++;
                y = Top;
            }
            // Every block still advances y on pages that are not drawn, which keeps page breaks
            // the same between the count pass and each draw pass.
            if (page == drawPage) draw(y);
            y += h;
        }

        // ── 항목별 높이 계산 보조 ──
        const float width = Right - Left;
        // The width is cast to int, so measured wrapping uses a whole-pixel width.
        float Measure(string text, Font f, float w) => g.MeasureString(text, f, (int)w).Height;

        // ── 그리기 ──
        string title = Title(d);
        string intro = "임대인과 임차인은 아래 표시 부동산에 관하여 다음 계약 내용과 같이 임대차 계약을 체결한다.";
        var rows = new List<(string Label, string Value)>
        {
            ("소 재 지", Or(d.Place)),
            ("임대할 부분", Or(d.Part) + (Or(d.Area).Length > 0 ? "   면적 " + d.Area.Trim() + "㎡" : "")),
            ("용     도", Or(d.Use)),
        };
        var clauses = Clauses(d);
        string proof = "이 계약을 증명하기 위하여 계약 당사자가 이의 없음을 확인하고 각각 서명 또는 날인한 후 임대인과 임차인이 각각 1부씩 보관한다.";

        // 상단 제목
        Draw(52f, yy =>
        {
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(title, TitleFont, Brushes.Black, new RectangleF(Left, yy, width, 40f), sf);
        });

        // 소개 문단
        Draw(Measure(intro, BodyFont, width) + 10f, yy =>
        {
            g.DrawString(intro, BodyFont, Brushes.Black, new RectangleF(Left, yy, width, 60f));
        });

        // 부동산 표시표 — 소재지/임대할 부분/용도
        Draw(22f, yy => g.DrawString("[부동산의 표시]", HeadFont, Brushes.Black, Left, yy));
        // This total must equal the row heights summed in the drawing loop below; if one formula
        // changes without the other, rows spill into the next block.
        float tableH = rows.Sum(r => Math.Max(28f, Measure(r.Value, BodyFont, width - 120f - 12f) + 10f));
        Draw(tableH + 14f, yy =>
        {
            using var rowLine = new Pen(Color.FromArgb(85, 85, 85), 1f);
            using var headBg = new SolidBrush(Color.FromArgb(242, 242, 242));
            float ry = yy;
            foreach (var (lb, val) in rows)
            {
                float rh = Math.Max(28f, Measure(val, BodyFont, width - 120f - 12f) + 10f);
                g.FillRectangle(headBg, Left, ry, 120f, rh);
                g.DrawRectangle(rowLine, Left, ry, 120f, rh);
                // 184 is Left plus the 120-wide label column, so the value cell ends exactly at
                // Right (184 + 546 = 730).
                g.DrawRectangle(rowLine, 184f, ry, width - 120f, rh);
                g.DrawString(lb, HeadFont, Brushes.Black, new RectangleF(72f, ry + 6f, 110f, rh - 6f));
                g.DrawString(val, BodyFont, Brushes.Black, new RectangleF(184f + 8f, ry + 5f, width - 120f - 12f, rh - 4f));
                ry += rh;
            }
        });

        Draw(22f, yy => g.DrawString("[계약 내용]", HeadFont, Brushes.Black, Left, yy));

        // 조문 항목 하나씩 — 조문 사이에도 쪽나눗기가 생김
        foreach (var (head, body) in clauses)
        {
            string[] lines = body.Split('\n');
            // Each line adds 2px of spacing, the same step the drawing loop uses; Math.Max keeps
            // at least 20px so a heading with an empty body still gets a row.
            float h = lines.Sum(l => Measure(l, BodyFont, width - 170f) + 2f);
            Draw(Math.Max(h, 20f) + 8f, yy =>
            {
                // The heading sits in a 164-wide column and the body starts 170 from Left, beside
                // it.
                g.DrawString(head, HeadFont, Brushes.Black, new RectangleF(Left, yy, 164f, 40f));
                float ty = yy;
                foreach (var line in lines)
                {
                    float lineH = Measure(line, BodyFont, width - 170f);
                    g.DrawString(line, BodyFont, Brushes.Black, new RectangleF(Left + 170f, ty, width - 170f, lineH + 2f));
                    ty += lineH + 2f;
                }
            });
        }

        // 증명 문구 + 날짜 + 서명(임대인·임차인)
        Draw(Measure(proof, BodyFont, width) + 8f,
            yy => g.DrawString(proof, BodyFont, Brushes.Black, new RectangleF(Left, yy, width, 60f)));
        Draw(36f, yy =>
        {
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(KDate(d.ContractDate), HeadFont, Brushes.Black, new RectangleF(Left, yy + 6f, width, 24f), sf);
        });
        // The stamp goes on the lessor only when signs is supplied and StampOnLessee is false;
        // with null signs neither side gets a stamp.
        Sign("임 대 인", d.LessorFirm, d.LessorName, d.LessorId, d.LessorBizNo, d.LessorBirth,
            d.LessorAddress, d.LessorPhone, signs?.Lessor, signs?.LessorNote ?? "",
            d.Stamp && signs is { StampOnLessee: false });
        Sign("임 차 인", d.LesseeFirm, d.LesseeName, d.LesseeId, d.LesseeBizNo, d.LesseeBirth,
            d.LesseeAddress, d.LesseePhone, signs?.Lessee, signs?.LesseeNote ?? "",
            d.Stamp && signs is { StampOnLessee: true });

        // page is the index of the last page used, so the count is one more.
        int total = page + 1;

        // 쪽 번호 꼬리표(본문과 구분된 가는 선 아래)
        if (drawPage >= 0)
        {
            using var line = new Pen(Color.FromArgb(187, 187, 187), 1f);
            g.DrawLine(line, Left, 1073f, Right, 1073f);
            // The footer shows the page number counted from 1 out of the total, only on draw
            // passes.
            g.DrawString($"{Title(d)} · {drawPage + 1}/{total}쪽 — 법무부 표준계약서 항목 순서를 따라 바로장부로 작성", SmallFont,
                Brushes.DimGray, Left, 1079f);
        }
        // Sign below is a local function, so it can be called above this return and shares g, y
        // and page with Draw.
        return total;

        // 서명란 하나 — 서명 이미지가 있으면 서명 칸 위에 그린다.
        void Sign(string label, string firm, string name, string id, string biz, string birth,
            string addr, string phone, Image? sign, string note, bool stamp)
        {
            // pair picks the layout: with a business number or birth value, a firm/business row
            // and a birth row replace the single ID row.
            bool pair = biz != null || birth != null;
            var items = new List<(string Name, string Value)>
            {
                ("주    소", Or(addr)),
            };
            // The firm/business row is only added when one of the two has text, joined by " / "
            // when both do.
            if (!pair) items.Add(("주민·사업자번호", Or(id)));
            else
            {
                if (Or(firm).Length > 0 || Or(biz).Length > 0)
                    items.Add(("상호 · 사업자번호",
                        Or(firm) + (Or(firm).Length > 0 && Or(biz).Length > 0 ? "  /  " : "") + Or(biz)));
                items.Add(("생년월일", Or(birth)));
            }
            items.Add(("연 락 처", Or(phone)));
            items.Add(("성    명", Or(name)));

            // The block height is 24px per row plus 22, plus 14 for a note; with address,
            // firm/business, birth, phone and name that is 5×24+22 = 142.
            Draw(items.Count * 24 + 22 + (note.Length > 0 ? 14 : 0), yy =>
            {
                using var line = new Pen(Color.FromArgb(153, 153, 153), 1f);
                g.DrawLine(line, Left, yy + 2f, Right, yy + 2f);
                g.DrawString(label, HeadFont, Brushes.Black, Left, yy + 10f);
                float rowY = yy + 10f;
                foreach (var (n, v) in items)
                {
                    g.DrawString(n, BodyFont, Brushes.DimGray, Left + 80f, rowY);
                    g.DrawString(v, BodyFont, Brushes.Black, Left + 210f, rowY);
                    rowY += 24f;
                }
                // rowY is one row past the last entry, so rowY - 24 puts the signature prompt on
                // the name row.
                g.DrawString("(서명 또는 인)", BodyFont, Brushes.Gray, Right - 110f, rowY - 24f);

                // 도장 — "(서명 또는 인)" 옆에 찍는다.
                float stampX = Right - 70f;
                // stampX and stampY anchor both the stamp and the signature image next to the
                // signature prompt.
                float stampY = rowY - 16f;
                if (stamp)
                {
                    var img = signs?.Stamp;
                    if (img != null)
                    {
                        // 도장 이미지를 68px 안에 맞추고 약간 투명하게 그린다.
                        const float side = 68f;
                        // The stamp keeps its aspect ratio inside 68px; a 200×100 image scales by
                        // 0.34 to 68×34.
                        float scale = Math.Min(side / img.Width, side / img.Height);
                        using var attr = new ImageAttributes();
                        // Matrix33 is the alpha factor, so the stamp is drawn at 93% opacity.
                        attr.SetColorMatrix(new ColorMatrix { Matrix33 = 0.93f });
                        float w = img.Width * scale, h = img.Height * scale;
                        // The stamp is centred 20px right of stampX, while the signature below is
                        // centred on stampX itself.
                        g.DrawImage(img, new Rectangle((int)(stampX + 20f - w / 2), (int)(stampY - h / 2), (int)w, (int)h),
                            0, 0, img.Width, img.Height, GraphicsUnit.Pixel, attr);
                    }
                }
                if (sign != null)
                {
                    // 서명 이미지는 서명 칸 크기에 맞춰 줄인다.
                    const float boxW = 170f, boxH = 60f;
                    // The signature keeps its aspect ratio inside 170×60; a 340×120 image scales
                    // by 0.5 to exactly 170×60.
                    float scale = Math.Min(boxW / sign.Width, boxH / sign.Height);
                    float w = sign.Width * scale, h = sign.Height * scale;
                    g.DrawImage(sign, new RectangleF(stampX - w / 2, stampY - h / 2, w, h));
                }

                if (note.Length > 0)
                {
                    using var sf = new StringFormat { Alignment = StringAlignment.Far };
                    // The note is right-aligned just under the last row, inside the 14px the
                    // height formula added for it.
                    g.DrawString(note, SmallFont, Brushes.DimGray, new RectangleF(Left, rowY + 2f, width, 16f), sf);
                }
            });
        }
    }

    /// <summary>전자서명·도장 묶음 — 임대인 칸 이미지, 임차인 칸 이미지, 사각 도장(있는 쪽).</summary>
    internal sealed record Signs(Image? Lessor, Image? Lessee, Image? Stamp, string LessorNote = "",
        string LesseeNote = "", bool StampOnLessee = true);

    // ───────── 내보내기 ─────────

    /// <summary>모든 쪽을 비트맵으로. scale은 PDF용 확대와 미리보기에 쓴다.</summary>
    public static List<Bitmap> Render(LeaseDocData d, Signs? signs, float scale = 1f)
    {
        // The total comes from a measuring pass at the same scale, so each page index below has
        // content.
        int total = PageCount(d, scale);
        var pages = new List<Bitmap>();
        for (int p = 0; p < total; p++)
        {
            // The bitmap is scaled in pixels while the transform lets drawing keep using 794×1123
            // page units.
            var bmp = new Bitmap((int)(PageW * scale), (int)(PageH * scale));
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.ScaleTransform(scale, scale);
            DrawPage(g, d, signs, p);
            // Each page bitmap is handed to the caller, who must dispose it, as Preview and Pdf
            // do.
            pages.Add(bmp);
        }
        return pages;
    }

    /// <summary>미리보기 — 모든 쪽을 세로로 붙인다(왕복 화살 대신 스크롤).</summary>
    public static Bitmap Preview(LeaseDocData d, Signs? signs)
    {
        var pages = Render(d, signs, 1f);
        try
        {
            const int gap = 16;
            // Pages stack with a 16px gap, so two pages give a 794×2262 image; PageCount returns
            // at least 1, so the height is never negative.
            var bmp = new Bitmap(PageW, pages.Count * PageH + (pages.Count - 1) * gap);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.FromArgb(208, 213, 219));
            for (int i = 0; i < pages.Count; i++)
                g.DrawImage(pages[i], 0, i * (PageH + gap));
            return bmp;
        }
        finally
        {
            // The page bitmaps are disposed once drawn onto the combined image; the returned
            // bitmap belongs to the caller.
            foreach (var b in pages) b.Dispose();
        }
    }

    /// <summary>계약서 PDF — 쪽마다 2배 비트맵을 그려 묶고, 앞 16자리 해시를 함께 돌려준다.</summary>
    public static (byte[] Data, string Hash) Pdf(LeaseDocData d, Signs? signs)
    {
        var pages = Render(d, signs, 2f);
        try
        {
            // Pages are rendered at twice the size (1588×2246) before being packed into the PDF.
            byte[] data = ImagePdf.Build(pages, 0.375f, 85L);
            // The hash is the first 16 lowercase hex digits, which is 8 bytes of the SHA-256 of
            // the finished PDF bytes.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant()[..16];
            return (data, hash);
        }
        finally
        {
            foreach (var b in pages) b.Dispose();
        }
    }

    /// <summary>계약서 내용 해시 — 계약서 데이터 JSON의 SHA-256 앞 16자리.</summary>
    public static string ContentHash(LeaseDocData d)
    {
        // The hash covers every serialized property of d, so any change to the data, including
        // today's dates from FromLease, gives a different hash.
        byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(d);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant()[..16];
    }
}
