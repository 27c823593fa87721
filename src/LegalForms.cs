/*
 * Defines a catalogue of Korean everyday legal forms as data, then lays a filled-in document out
 * onto fixed-size pages with GDI+ and turns those pages into bitmaps, a stacked preview or a PDF,
 * and finally files the signed PDF. Each LegalTemplate pairs parties and input fields with lambdas
 * that turn a LegalValues view of the document's Values into intro text, a summary table, numbered
 * clauses and a closing sentence. Layout is the one pagination routine: PageCount runs it without
 * drawing to learn the page count, and DrawPage runs it again to paint a single page, so the page
 * breaks agree between the two passes. Render, Preview and Pdf build on that pair, and Archive
 * writes the PDF into DocDir and records both a fingerprint of the document data and a fingerprint
 * of the file in the database.
 */
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalvaTec;

/// <summary>생활 법률 서식과 계약서.</summary>
internal static class LegalForms
{
    // --- 문서 정의 --------------------------------------------------------

    /// <summary>당사자 신상 1벌의 필드(역할당 6개).</summary>
    internal static readonly (string Suffix, string Label)[] PartyFields =
    [
        ("name", "성명"), ("birth", "생년월일(6자리)"), ("firm", "상호"),
        ("biz", "사업자등록번호"), ("addr", "주소"), ("phone", "연락처"),
    ];

    /// <summary>
    /// Yields an empty string when v.M of the amount key is zero or below, so an unused instalment
    /// leaves no line. Otherwise it yields a line that starts with a newline and pairs the amount
    /// with the date stored under the same key plus "_date"; for example "middle" reads
    /// "middle_date". PayFields defines both keys in that pattern.
    /// </summary>
    private static string Deadline(LegalValues v, string key, string what) =>
        v.M(key) <= 0 ? "" : $"\n{what}: {v.Won(key)}은 {v.Date(key + "_date")}에 지급한다.";

    /// <summary>
    /// Returns the warning text only when a total and at least one part are filled in and the parts
    /// do not add up to it. For example, a total of 100,000,000 with down 10,000,000, middle
    /// 40,000,000 and balance 40,000,000 sums to 90,000,000 and warns. When every part is still
    /// zero the sum is 0, so a half-filled form gets no warning.
    /// </summary>
    private static string MoneyWarn(LegalValues v, string total, params string[] parts)
    {
        return v.M(total) > 0 && parts.Sum(v.M) > 0 && parts.Sum(v.M) != v.M(total)
            ? "계약금+중도금+잔금이 전체 금액과 다릅니다"
            : "";
    }

    private static (string, string) Default(string head, string body) => (head, body);

    /// <summary>
    /// Builds the shared cancellation clause with the given role names substituted in. Templates
    /// prepend their own article number to Head, and the car sale template rewrites the
    /// middle-payment wording in Body because it has no middle payment.
    /// </summary>
    private static (string Head, string Body) Cancel(string seller, string buyer) =>
        ("계약의 해제",
         $"{buyer}이 {seller}에게 중도금(중도금이 없으면 잔금)을 지급하기 전까지 {seller}은 " +
         $"계약금의 배액을 상환하고, {buyer}은 계약금을 포기하고 이 계약을 해제할 수 있다.");

    /// <summary>
    /// Assembles the payment text of a clause from the standard payment keys. The total line is
    /// always present, the down-payment line appears only when v.M("down") is positive, the middle
    /// and balance lines come through Deadline, and the account line appears only when text was
    /// entered. Every added line starts with a newline, so Layout later splits the result into
    /// separate drawn lines.
    /// </summary>
    private static string PayLines(LegalValues v, string total, string totalName)
    {
        var t = totalName + ": " + v.Won(total);
        if (v.M("down") > 0) t += "\n계약금: " + v.Won("down") + "은 계약 시에 지급하고 영수한다.";
        t += Deadline(v, "middle", "중도금");
        t += Deadline(v, "balance", "잔금");
        if (v.S("account").Length > 0) t += "\n입금 계좌: " + v.S("account");
        return t;
    }

    /// <summary>
    /// Produces the payment input fields whose keys PayLines and MoneyWarn read. Passing middle:
    /// false drops both middle-payment fields; the car sale template does this, which is also why
    /// its MoneyWarn call lists only down and balance.
    /// </summary>
    private static LegalField[] PayFields(string totalLabel, bool middle = true)
    {
        var list = new List<LegalField>
        {
            new("total", totalLabel, LegalFieldKind.Money, "대금"),
            new("down", "계약금(원)", LegalFieldKind.Money, "대금"),
        };
        if (middle)
        {
            list.Add(new("middle", "중도금(원)", LegalFieldKind.Money, "대금"));
            list.Add(new("middle_date", "중도금 지급일", LegalFieldKind.Date, "대금"));
        }
        list.Add(new("balance", "잔금(원)", LegalFieldKind.Money, "대금"));
        list.Add(new("balance_date", "잔금 지급일", LegalFieldKind.Date, "대금"));
        list.Add(new("account", "입금 계좌", LegalFieldKind.Text, "대금"));
        return list.ToArray();
    }

    /// <summary>
    /// Appends two fields to the end of the templates that call it. "special" is the field whose
    /// presence makes Layout add a 특약사항 clause. "date" defaults to "today", which New replaces with
    /// the current date and Layout prints above the party blocks.
    /// </summary>
    private static LegalField[] Tail(params LegalField[] extra) =>
        extra.Concat([new LegalField("special", "특약사항", LegalFieldKind.Multi, "특약"),
                      new LegalField("date", "계약일", LegalFieldKind.Date, "특약", "today")]).ToArray();

    /// <summary>
    /// Page size in layout pixels. Render multiplies both values by its scale to size each bitmap,
    /// while Layout keeps drawing in these unscaled units.
    /// </summary>
    private const int PageW = 794;
    private const int PageH = 1123;
    /// <summary>
    /// Content box for Layout. Blocks start at Top, and a block that would pass Bottom moves to the
    /// next page. The footer is drawn in the strip between Bottom and PageH. The body width is
    /// Right - Left = 666.
    /// </summary>
    private const float Left = 64f, Right = 730f, Top = 56f, Bottom = 1059f;
    /// <summary>
    /// Fonts are sized in GraphicsUnit.Pixel, the same units as the layout coordinates, so the
    /// ScaleTransform in Render enlarges text and positions together.
    /// </summary>
    private static readonly Font TitleFont = new("맑은 고딕", 24f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static readonly Font HeadFont = new("맑은 고딕", 13.5f, FontStyle.Bold, GraphicsUnit.Pixel);
    private static readonly Font BodyFont = new("맑은 고딕", 13.5f, FontStyle.Regular, GraphicsUnit.Pixel);
    private static readonly Font SmallFont = new("맑은 고딕", 11f, FontStyle.Regular, GraphicsUnit.Pixel);

    /// <summary>
    /// Default confirmation statements. The loan, receipt, proxy and settlement templates pass
    /// their own pair instead.
    /// </summary>
    private static readonly string[] SignChecks =
        ["계약 내용을 끝까지 확인했습니다", "이 계약서에 서명하는 것에 동의합니다"];

    /// <summary>
    /// Shared breach clause, which templates embed under their own article number, e.g. "제6조(" +
    /// Breach.Head + ")".
    /// </summary>
    private static readonly (string Head, string Body) Breach =
        ("채무불이행과 손해배상",
         "한쪽이 이 계약의 내용을 이행하지 않으면 상대방은 이행하지 않은 쪽에게 서면으로 이행을 요구하고 " +
         "계약을 해제할 수 있으며, 그로 인한 손해배상을 청구할 수 있다. 손해배상에 대하여 따로 약정이 없으면 계약금을 손해배상의 기준으로 본다.");

    /// <summary>
    /// Shared dispute clause, used as the last numbered article of the supply, service and NDA
    /// templates.
    /// </summary>
    private static readonly (string Head, string Body) Dispute =
        ("분쟁 해결", "이 계약에 관한 분쟁은 서로 협의하여 해결하고, 협의가 되지 않으면 민사소송법에 따른 관할 법원에서 해결한다.");

    /// <summary>
    /// Template catalogue in display order; Templates[0] is the fallback for unknown ids in New and
    /// Layout. Each entry gives parties and input fields, then lambdas over LegalValues for the
    /// intro, the table heading and rows, the numbered clauses and the closing sentence, plus check
    /// statements, guidance text and, for some, a warning rule and a title rule. Conditional
    /// content lives inside the lambdas. house_lease titles itself 월세 or 전세 from v.M("rent"), and
    /// the loan template spreads in its guarantee article only when v.Name returns a guarantor
    /// name.
    /// </summary>
    public static readonly LegalTemplate[] Templates =
    [
        new("realty_sale", "부동산 매매계약서", "부동산", "땅·집·상가를 사고팔 때(계약금·중도금·잔금, 등기·인도, 거래 신고)",
            [new LegalParty("매도인", true, true), new LegalParty("매수인", true, true)],
            [new LegalField("place", "소재지", LegalFieldKind.Text, "부동산의 표시"),
             new LegalField("land", "토지(지목·면적㎡)", LegalFieldKind.Text, "부동산의 표시"),
             new LegalField("building", "건물(구조·용도·면적㎡)", LegalFieldKind.Text, "부동산의 표시"),
             .. PayFields("매매대금(원)"),
             new LegalField("deliver", "인도일", LegalFieldKind.Date, "대금"),
             new LegalField("assume", "승계 사항", LegalFieldKind.Text, "대금"), .. Tail()],
            _ => "매도인과 매수인은 아래 표시 부동산에 관하여 다음 계약 내용과 같이 매매계약을 체결한다.",
            "[부동산의 표시]",
            v => [("소 재 지", v.Or("place", "                ")), ("토     지", v.Or("land", "                ")),
                  ("건     물", v.Or("building", "                "))],
            v => [
                ("제1조(매매대금)", "매수인은 매매대금을 아래와 같이 지급한다.\n" + PayLines(v, "total", "매매대금")),
                ("제2조(소유권 이전 등)", "매도인은 잔금을 받는 것과 동시에 소유권 이전등기에 필요한 모든 서류를 " +
                 "매수인에게 넘기고 등기 절차에 협력하며, 위 부동산을 " + v.Date(v.S("deliver").Length > 0 ? "deliver" : "balance_date") +
                 "에 인도한다."),
                ("제3조(제한물권 등의 소멸)", "매도인은 위 부동산에 설정된 저당권·지상권·임차권 등 소유권의 행사를 제한하는 사유가 있거나 " +
                 "제세공과금 등의 미납금이 있으면 잔금을 받는 날까지 그 권리의 하자와 부담을 없애 완전한 소유권을 매수인에게 이전한다. " +
                 "다만 매수인이 넘겨받기로 합의한 권리와 금액은 그러하지 아니하다." +
                 (v.S("assume").Length > 0 ? "\n넘겨받기로 한 것: " + v.S("assume") : "")),
                ("제4조(지방세 등)", "위 부동산에서 생긴 수익의 귀속과 제세공과금 등의 부담은 인도일을 기준으로 하되, " +
                 "지방세의 납부의무와 납부책임은 지방세법의 규정에 따른다."),
                Cancel("매도인", "매수인").Head.Insert(0, "제5조(") + ")" is var h5 ? (h5, Cancel("매도인", "매수인").Body) : default,
                ("제6조(" + Breach.Head + ")", Breach.Body),
                ("제7조(부동산 거래 신고)", "매도인과 매수인은 계약일부터 30일 안에 부동산 소재지 시·군·구청에 " +
                 "부동산 거래 신고를 한다(공인중개사가 중개하면 공인중개사가 신고한다)."),
            ],
            _ => BothKeep("매도인", "매수인"),
            SignChecks,
            "등기부등본(소유자·근저당)과 매도인 신분증을 꼭 확인하고, 대금은 등기부상 소유자 본인 계좌로 보내세요.",
            v => MoneyWarn(v, "total", "down", "middle", "balance")),

        new("house_lease", "주택 임대차 계약서(전세·월세)", "부동산", "집을 전세·월세로 빌리거나 빌려줄 때(월세 0원이면 전세)",
            [new LegalParty("임대인", true, true), new LegalParty("임차인", true, true)],
            [new LegalField("place", "소재지", LegalFieldKind.Text, "임차주택의 표시"),
             new LegalField("part", "임차 부분", LegalFieldKind.Text, "임차주택의 표시"),
             new LegalField("area", "면적(㎡)", LegalFieldKind.Text, "임차주택의 표시"),
             new LegalField("total", "보증금(원)", LegalFieldKind.Money, "보증금·월세"),
             new LegalField("down", "계약금(원)", LegalFieldKind.Money, "보증금·월세"),
             new LegalField("middle", "중도금(원)", LegalFieldKind.Money, "보증금·월세"),
             new LegalField("middle_date", "중도금 지급일", LegalFieldKind.Date, "보증금·월세"),
             new LegalField("balance", "잔금(원)", LegalFieldKind.Money, "보증금·월세"),
             new LegalField("balance_date", "잔금 지급일", LegalFieldKind.Date, "보증금·월세"),
             new LegalField("rent", "차임(월세, 원·전세는 0)", LegalFieldKind.Money, "보증금·월세"),
             new LegalField("payday", "차임 지급일(매월 ○일)", LegalFieldKind.Number, "보증금·월세"),
             new LegalField("manage", "관리비(원)", LegalFieldKind.Money, "보증금·월세"),
             new LegalField("account", "입금 계좌", LegalFieldKind.Text, "보증금·월세"),
             new LegalField("start", "인도일", LegalFieldKind.Date, "기간"),
             new LegalField("end", "만료일", LegalFieldKind.Date, "기간"),
             new LegalField("repair", "입주 전 수리 사항", LegalFieldKind.Text, "기간"),
             .. Tail()],
            _ => "임대인과 임차인은 아래 표시 주택에 관하여 다음 계약 내용과 같이 임대차 계약을 체결한다.",
            "[임차주택의 표시]",
            v => [("소 재 지", v.Or("place", "                ")),
                  ("임차 부분", v.Or("part", "                ") + (v.S("area").Length > 0 ? "   면적 " + v.S("area") + "㎡" : ""))],
            v => [
                ("제1조(보증금과 차임)", "임차인은 보증금과 차임을 아래와 같이 지급한다.\n" + PayLines(v, "total", "보증금") +
                 (v.M("rent") > 0 ? $"\n차임(월세): {v.Won("rent")}은 매월 {(v.M("payday") > 0 ? v.S("payday") : "    ")}일에 지급한다."
                                  : "\n차임(월세): 없음(전세)") +
                 (v.M("manage") > 0 ? "\n관리비: " + v.Won("manage") + "(매월)" : "")),
                ("제2조(임대차기간)", $"임대인은 임차주택을 임대차 목적대로 사용·수익할 수 있는 상태로 " +
                 $"{v.Date("start")}까지 임차인에게 인도하고, 임대차기간은 인도일부터 {v.Date("end")}까지로 한다."),
                ("제3조(입주 전 수리)", "임대인과 임차인은 임차주택의 수리가 필요한 시설물과 비용 부담을 다음과 같이 정한다.\n" +
                 (v.S("repair").Length > 0 ? v.S("repair") : "수리할 것 없음")),
                ("제4조(임차주택의 사용·관리·수선)", "임차인은 임대인의 동의 없이 임차주택의 구조를 바꾸거나 전대·임차권 양도를 " +
                 "할 수 없으며, 주거 이외의 용도로 사용할 수 없다. 임대인은 계약 기간 동안 임차주택을 사용·수익에 필요한 상태로 " +
                 "유지하여야 하고, 임차인은 임대인이 임차주택의 보존에 필요한 행위를 하는 때 이를 거절하지 못한다."),
                ("제5조(" + Cancel("임대인", "임차인").Head + ")", Cancel("임대인", "임차인").Body),
                ("제6조(" + Breach.Head + ")", Breach.Body),
                ("제7조(계약의 해지)", "임차인은 본인의 과실 없이 임차주택의 일부가 멸실되거나 그 밖의 사유로 임대차의 목적대로 " +
                 "사용할 수 없으면 계약을 해지할 수 있다. 임대인은 임차인이 2기의 차임액에 달하도록 연체하거나 제4조를 위반하면 " +
                 "계약을 해지할 수 있다."),
                ("제8조(계약의 종료)", "임대차계약이 끝나면 임차인은 임차주택을 원래의 상태로 복구하여 임대인에게 반환하고, " +
                 "이와 동시에 임대인은 보증금을 임차인에게 반환한다. 다만 시설물의 노후화나 통상 생길 수 있는 파손은 " +
                 "원상복구 의무에 포함되지 않는다."),
                ("제9조(계약의 갱신)", "임차인은 주택임대차보호법이 정하는 바에 따라 임대차기간이 끝나기 6개월 전부터 " +
                 "2개월 전까지 계약 갱신을 요구할 수 있고(1회, 2년), 임대인은 정당한 사유 없이 거절하지 못한다."),
                ("제10조(임대인의 정보 제시)", "임대인은 계약을 체결할 때 해당 주택의 확정일자 부여 현황(선순위 보증금 등)과 " +
                 "국세·지방세 납세증명서를 임차인에게 제시한다(주택임대차보호법 제3조의7)."),
                ("제11조(전입신고·확정일자)", "임차인은 보증금을 보호받기 위하여 입주와 동시에 전입신고를 하고 확정일자를 받는다. " +
                 "주택 임대차 신고 대상(보증금 6천만 원 초과 또는 월세 30만 원 초과 등)이면 계약일부터 30일 안에 신고하며, " +
                 "신고하면 확정일자가 함께 부여된다."),
            ],
            _ => BothKeep("임대인", "임차인"),
            SignChecks,
            "등기부등본의 소유자와 근저당 금액, 임대인 신분증을 확인하세요. 보증금은 소유자 본인 계좌로 보내고, 입주 날 전입신고·확정일자를 받으세요.",
            v => MoneyWarn(v, "total", "down", "middle", "balance"),
            v => v.M("rent") > 0 ? "주택 임대차 계약서(월세)" : "주택 임대차 계약서(전세)"),

        new("loan", "차용증", "금전", "금전을 빌리거나 빌려줄 때(차용금·변제기일·이자, 연대보증인)",
            [new LegalParty("채권자", true, true), new LegalParty("채무자", true, true),
             new LegalParty("연대보증인", false, true)],
            [new LegalField("total", "차용금액(원)", LegalFieldKind.Money, "차용 내용"),
             new LegalField("lend_date", "차용일", LegalFieldKind.Date, "차용 내용", "today"),
             new LegalField("due", "변제기일", LegalFieldKind.Date, "차용 내용"),
             new LegalField("rate", "이자율(연 %, 무이자 0)", LegalFieldKind.Number, "차용 내용"),
             new LegalField("payday", "이자 지급일(매월 ○일)", LegalFieldKind.Number, "차용 내용"),
             new LegalField("late", "지연손해금(연 %)", LegalFieldKind.Number, "차용 내용"),
             new LegalField("account", "변제 계좌", LegalFieldKind.Text, "차용 내용"),
             new LegalField("guarantee", "보증 최고액(원)", LegalFieldKind.Money, "차용 내용"), .. Tail()],
            _ => "채무자는 채권자로부터 아래 금액을 차용하였음을 확인하고, 다음 조건에 따라 변제할 것을 약정한다.",
            "[차용 내용]",
            v => [("차용금액", v.Won("total")), ("차 용 일", v.Date("lend_date")), ("변제기일", v.Date("due"))],
            v => [
                ("제1조(차용금)", $"채무자는 채권자로부터 {v.Won("total")}을 {v.Date("lend_date")}에 빌려 틀림없이 받았다."),
                ("제2조(변제기)", "채무자는 원금을 " + v.Date("due") + "까지 채권자에게 갚는다."),
                ("제3조(이자)", v.M("rate") <= 0 ? "이자는 없는 것으로 한다."
                                              : $"이자는 연 {v.S("rate")}%로 하고, 매월 {(v.M("payday") > 0 ? v.S("payday") : "    ")}일에 그 달 이자를 지급한다."),
                ("제4조(갚는 방법)", v.S("account").Length > 0 ? "채무자는 원금과 이자를 채권자 계좌(" + v.S("account") + ")로 보내 갚는다."
                                              : "채무자는 원금과 이자를 채권자에게 직접 지급하거나 채권자가 정한 계좌로 보내 갚는다."),
                ("제5조(기한의 이익 상실)", "채무자가 이자를 2회 이상 연속하여 지급하지 않거나, 다른 채권자로부터 압류·가압류를 받거나, " +
                 "파산·회생 절차가 시작되면 변제기 전이라도 채권자의 청구에 따라 남은 원금과 이자를 바로 갚는다."),
                ("제6조(지연손해금)", v.M("late") > 0 ? "채무자가 변제기에 갚지 않으면 갚는 날까지 연 " + v.S("late") +
                 "%의 지연손해금을 더하여 지급한다." : "채무자가 변제기에 갚지 않으면 갚는 날까지 법정이율에 따른 지연손해금을 더하여 지급한다."),
                ("제7조(이자의 제한)", "이자와 지연손해금은 이자제한법이 정한 최고이자율(연 20%)을 넘을 수 없으며, " +
                 "넘는 부분은 무효로 한다."),
                .. (v.Name("연대보증인").Length > 0
                    ? new[] { ("제8조(연대보증)", "연대보증인은 채무자가 이 계약에 따라 부담하는 채무를 채무자와 연대하여 갚는다. " +
                        "보증하는 채무의 최고액은 " + (v.M("guarantee") > 0 ? v.Won("guarantee") : v.Won("total")) + "으로 한다.") }
                    : []),
            ],
            _ => "위 내용을 확인하고 당사자가 각각 서명 또는 날인한 후 1부씩 보관한다.",
            ["차용금액·변제기일·이자를 확인했습니다", "이 차용증에 서명하는 것에 동의합니다"],
            "금전은 계좌이체로 주고받아 기록을 남기세요. 공증 사무소에서 공정증서로 만들면 소송 없이 강제집행할 수 있습니다.",
            v => v.M("rate") > 20 || v.M("late") > 20 ? "이자제한법 최고이자율(연 20%)을 넘었습니다" : ""),

        new("receipt", "영수증", "금전", "대금·차용금 등 금전을 주고받은 사실을 남길 때",
            [new LegalParty("영수인", true, true), new LegalParty("지급인", false, true)],
            [new LegalField("total", "금액(원)", LegalFieldKind.Money, "영수 내용"),
             new LegalField("what", "내역", LegalFieldKind.Text, "영수 내용"),
             new LegalField("paid", "영수일", LegalFieldKind.Date, "영수 내용", "today"),
             new LegalField("method", "지급 방법", LegalFieldKind.Choice, "영수 내용", "계좌이체",
                            ["계좌이체", "현금", "수표", "카드", "기타"]),
             new LegalField("memo", "비고", LegalFieldKind.Multi, "영수 내용"),
             new LegalField("date", "작성일", LegalFieldKind.Date, "영수 내용", "today")],
            _ => "",
            "",
            v => [("금     액", v.Won("total")), ("내     역", v.Or("what", "                ")),
                  ("영 수 일", v.Date("paid")), ("지급 방법", v.Or("method", "                ")),
                  ("비     고", v.S("memo"))],
            _ => [],
            _ => "위 금액을 정히 영수합니다.",
            ["금액과 내역을 확인했습니다", "이 영수증에 서명하는 것에 동의합니다"],
            "영수인이 서명하고 지급인이 보관합니다."),

        new("supply", "물품 공급 계약서", "사업", "거래처와 물건을 계속 주고받을 때(단가·납품·검수·대금 지급)",
            [new LegalParty("공급자", true, true), new LegalParty("구매자", true, true)],
            [new LegalField("items", "물품·규격·단가", LegalFieldKind.Multi, "거래 조건"),
             new LegalField("place", "납품 장소", LegalFieldKind.Text, "거래 조건"),
             new LegalField("how", "발주 방법", LegalFieldKind.Text, "거래 조건", "주문서·전화·문자"),
             new LegalField("inspect", "검수 기간(일)", LegalFieldKind.Number, "거래 조건", "3"),
             new LegalField("pay", "대금 지급 조건", LegalFieldKind.Text, "거래 조건", "매월 말일 마감, 다음 달 10일 계좌 지급"),
             new LegalField("start", "계약 시작일", LegalFieldKind.Date, "거래 조건", "today"),
             new LegalField("end", "계약 종료일", LegalFieldKind.Date, "거래 조건"),
             new LegalField("renew", "자동 연장", LegalFieldKind.Check, "거래 조건", "1"), .. Tail()],
            _ => "공급자와 구매자는 물품의 공급과 대금 지급에 관하여 다음과 같이 계약을 체결한다.",
            "",
            _ => [],
            v => [
                ("제1조(목적)", "이 계약은 공급자가 구매자에게 아래 물품을 공급하고 구매자가 그 대금을 지급하는 데 필요한 사항을 정한다."),
                ("제2조(물품과 단가)", (v.S("items").Length > 0 ? v.S("items") + "\n" : "") + "단가를 바꾸려면 30일 전에 상대방에게 알리고 서로 합의한다."),
                ("제3조(주문과 납품)", $"구매자는 {v.Or("how", "정한 방법")}으로 주문하고, 공급자는 주문받은 물품을 " +
                 $"{v.Or("place", "구매자가 정한 장소")}에 납품한다. 운반비와 운반 중 생긴 손해는 따로 정하지 않으면 공급자가 부담한다."),
                ("제4조(검수)", "구매자는 물품을 받은 날부터 " + (v.M("inspect") > 0 ? v.S("inspect") : "3") +
                 "일 안에 수량과 품질을 확인하고, 모자라거나 불량인 것은 그 기간 안에 공급자에게 알린다. " +
                 "공급자는 지체 없이 교환·보충하거나 그 대금을 빼 준다."),
                ("제5조(소유권과 위험의 이전)", "물품의 소유권과 위험은 검수를 마친 때 구매자에게 넘어간다."),
                ("제6조(대금 지급)", "구매자는 대금을 " + v.Or("pay", "약정일") + "에 지급한다. " +
                 "공급자는 대금에 대하여 세금계산서(또는 계산서)를 발행한다."),
                ("제7조(계약 기간)", $"계약 기간은 {v.Date("start")}부터 {v.Date("end")}까지로 한다." +
                 (v.B("renew") ? " 끝나기 1개월 전까지 어느 쪽도 그만두겠다고 알리지 않으면 같은 조건으로 1년씩 연장된다." : "")),
                ("제8조(계약의 해지)", $"한쪽이 이 계약을 위반하고 상대방이 14일 이상의 기간을 정하여 고칠 것을 서면으로 요구했는데도 " +
                 "고치지 않으면 상대방은 계약을 해지할 수 있다. 어음·수표의 부도, 압류·가압류, 파산·회생 신청이 있으면 바로 해지할 수 있다."),
                ("제9조(비밀유지)", "양쪽은 이 계약으로 알게 된 상대방의 거래 조건과 영업 정보를 상대방의 동의 없이 남에게 알리지 않는다."),
                ("제10조(손해배상)", "고의나 과실로 이 계약을 위반하여 상대방에게 손해를 끼친 쪽은 그 손해를 배상한다."),
                ("제11조(" + Dispute.Head + ")", Dispute.Body),
            ],
            _ => BothKeep("공급자", "구매자"),
            SignChecks, "단가표가 길면 '별첨 단가표'라고 적고 단가표를 함께 보관하세요."),

        new("service", "용역(업무 위탁) 계약서", "사업", "디자인·공사·청소·외주 일을 맡기거나 맡을 때(업무·대금·검수·권리)",
            [new LegalParty("발주자", true, true), new LegalParty("수행자", true, true)],
            [new LegalField("work", "용역 내용", LegalFieldKind.Multi, "업무"),
             new LegalField("result", "납품물", LegalFieldKind.Text, "업무"),
             new LegalField("start", "착수일", LegalFieldKind.Date, "업무", "today"),
             new LegalField("end", "완료일", LegalFieldKind.Date, "업무"),
             new LegalField("total", "용역대금(원)", LegalFieldKind.Money, "대금"),
             new LegalField("vat", "부가세", LegalFieldKind.Choice, "대금", "부가세 별도",
                            ["부가세 별도", "부가세 포함", "개인(3.3% 원천징수)"]),
             new LegalField("pay", "지급 방법", LegalFieldKind.Text, "대금", "계약 시 선금 30%, 결과물 검수 후 잔금"),
             new LegalField("inspect", "검수 기간(일)", LegalFieldKind.Number, "대금", "7"), .. Tail()],
            _ => "발주자와 수행자는 아래 업무의 위탁에 관하여 다음과 같이 계약을 체결한다.",
            "",
            _ => [],
            v => [
                ("제1조(업무 내용)", v.Or("work", "별도로 정한 업무") + (v.S("result").Length > 0 ? "\n결과물: " + v.S("result") : "")),
                ("제2조(기간)", $"수행자는 {v.Date("start")}부터 {v.Date("end")}까지 업무를 수행한다."),
                ("제3조(대금과 지급)", $"대금은 {v.Won("total")}({v.Or("vat", "부가세 별도")})으로 하고, {v.Or("pay", "약정 방법")}으로 지급한다."),
                ("제4조(검수)", "발주자는 결과물을 받은 날부터 " + (v.M("inspect") > 0 ? v.S("inspect") : "7") +
                 "일 안에 검수하고, 고칠 것이 있으면 그 기간 안에 구체적으로 알린다. " +
                 "그 기간 안에 알리지 않으면 검수를 마친 것으로 본다."),
                ("제5조(업무 수행)", "수행자는 독립하여 업무를 수행하며, 발주자의 동의 없이 업무를 남에게 다시 맡기지 않는다."),
                ("제6조(권리의 귀속)", "결과물의 소유권과 저작재산권은 대금을 모두 지급한 때 발주자에게 넘어간다. " +
                 "수행자는 발주자의 동의를 받아 결과물을 경력 소개에 쓸 수 있다."),
                ("제7조(비밀유지)", "양쪽은 이 계약으로 알게 된 상대방의 정보를 상대방의 동의 없이 업무 외의 목적으로 쓰거나 남에게 알리지 않는다."),
                ("제8조(계약의 해지)", "한쪽이 이 계약을 위반하고 상대방이 7일 이상의 기간을 정하여 고칠 것을 " +
                 "서면으로 요구했는데도 고치지 않으면 상대방은 계약을 해지할 수 있다. 해지하면 그때까지 끝낸 업무의 대금은 정산한다."),
                ("제9조(손해배상)", "고의나 과실로 이 계약을 위반하여 상대방에게 손해를 끼친 쪽은 그 손해를 배상한다."),
                ("제10조(" + Dispute.Head + ")", Dispute.Body),
            ],
            _ => BothKeep("발주자", "수행자"),
            SignChecks, "결과물·검수 기준을 구체적으로 적을수록 다툼이 적습니다."),

        new("nda", "비밀유지 계약서", "사업", "거래·협업 전에 서로의 정보를 보호할 때",
            [new LegalParty("갑", true, true), new LegalParty("을", true, true)],
            [new LegalField("purpose", "계약 목적", LegalFieldKind.Text, "비밀유지"),
             new LegalField("years", "비밀유지 기간(년)", LegalFieldKind.Number, "비밀유지", "3"), .. Tail()],
            v => "갑과 을은 " + v.Or("purpose", "서로의 거래 검토") + "(이하 '목적')를 위하여 주고받는 정보의 보호에 관하여 다음과 같이 계약을 체결한다.",
            "",
            _ => [],
            v => [
                ("제1조(비밀정보)", "이 계약에서 '비밀정보'란 목적을 위하여 한쪽이 상대방에게 서면·구두·전자파일 등으로 알려 준 " +
                 "기술·영업·거래처·가격·고객 정보로서, 비밀임을 표시하였거나 성질상 비밀로 보아야 하는 것을 말한다."),
                ("제2조(예외)", "다음 정보는 비밀정보로 보지 않는다. 받기 전에 이미 알고 있었거나 공개된 정보, " +
                 "받은 쪽의 잘못 없이 공개된 정보, 정당한 권한이 있는 제3자에게서 받은 정보, 비밀정보를 쓰지 않고 독자적으로 만든 정보. " +
                 "법령이나 법원의 명령으로 공개해야 하면 미리 상대방에게 알리고 필요한 범위에서만 공개한다."),
                ("제3조(사용 제한)", "비밀정보를 받은 쪽은 목적 외에 쓰지 않으며, 업무상 알아야 하는 임직원에게만 알리고 " +
                 "그들에게도 이 계약과 같은 의무를 지킨다."),
                ("제4조(반환·파기)", "계약이 끝나거나 상대방이 요구하면 받은 비밀정보와 그 사본을 바로 돌려주거나 파기한다."),
                ("제5조(권리)", "비밀정보에 대한 권리는 제공한 쪽에 있으며, 이 계약으로 어떤 권리도 넘어가지 않는다."),
                ("제6조(기간)", "이 계약의 의무는 계약일부터 " + (v.M("years") > 0 ? v.S("years") : "3") +
                 "년 동안 유지된다. 다만 영업비밀은 공개되지 않는 동안 계속 보호한다."),
                ("제7조(위반 시 책임)", "이 계약을 위반한 쪽은 상대방의 손해를 배상하며, 상대방은 위반 행위의 중지를 청구할 수 있다."),
                ("제8조(" + Dispute.Head + ")", Dispute.Body),
            ],
            _ => BothKeep("갑", "을"),
            SignChecks, "주고받을 자료 이름을 특약에 적어 두면 무엇이 비밀정보인지 분명해집니다."),

        new("car_sale", "자동차 매매계약서", "일반", "중고차를 직접 사고팔 때(이전등록 15일, 사고·과태료 책임)",
            [new LegalParty("매도인", true, true), new LegalParty("매수인", true, true)],
            [new LegalField("car", "차명", LegalFieldKind.Text, "자동차의 표시"),
             new LegalField("carno", "자동차 등록번호", LegalFieldKind.Text, "자동차의 표시"),
             new LegalField("year", "연식", LegalFieldKind.Text, "자동차의 표시"),
             new LegalField("vin", "차대번호", LegalFieldKind.Text, "자동차의 표시"),
             new LegalField("km", "주행거리(km)", LegalFieldKind.Text, "자동차의 표시"),
             .. PayFields("매매대금(원)", middle: false),
             new LegalField("deliver", "인도일", LegalFieldKind.Date, "대금"), .. Tail()],
            _ => "매도인과 매수인은 아래 자동차에 관하여 다음과 같이 매매계약을 체결한다.",
            "[자동차의 표시]",
            v => [("차     명", v.Or("car", "                ")), ("등록번호", v.Or("carno", "                ")),
                  ("연식·주행거리", v.S("year") + (v.S("km").Length > 0 ? "   주행거리 " + v.S("km") + "km" : "")),
                  ("차대번호", v.Or("vin", "                "))],
            v => [
                ("제1조(매매대금)", "매수인은 매매대금을 아래와 같이 지급한다.\n" + PayLines(v, "total", "매매대금")),
                ("제2조(인도)", "매도인은 잔금을 받는 것과 동시에 " + v.Date(v.S("deliver").Length > 0 ? "deliver" : "balance_date") +
                 "에 자동차와 열쇠, 자동차등록증 및 이전등록에 필요한 서류를 매수인에게 넘긴다."),
                ("제3조(이전등록)", "매수인은 자동차를 산 날부터 15일 안에 이전등록을 신청한다. 매수인이 신청하지 않으면 " +
                 "매도인이 직접 신청할 수 있다(자동차관리법 제12조)."),
                ("제4조(책임의 구분)", "인도 전에 생긴 자동차세·과태료·범칙금·사고 책임은 매도인이, 인도 후에 생긴 것은 매수인이 진다."),
                ("제5조(압류·저당)", "매도인은 잔금을 받는 날까지 자동차에 걸린 압류·저당권을 모두 없앤다."),
                ("제6조(자동차의 상태)", "매수인은 자동차를 직접 확인하고 현재 상태로 산다. 다만 매도인이 알면서 알리지 않은 사고·침수·주행거리 조작 등이 있으면 매수인은 계약을 해제하거나 손해배상을 청구할 수 있다."),
                ("제7조(" + Cancel("매도인", "매수인").Head + ")", Cancel("매도인", "매수인").Body.Replace("중도금(중도금이 없으면 잔금)", "잔금")),
            ],
            _ => BothKeep("매도인", "매수인"),
            SignChecks,
            "자동차등록원부(압류·저당)와 보험 사고 이력을 확인하세요. 잔금을 주는 날 이전등록 서류를 함께 받으세요.",
            v => MoneyWarn(v, "total", "down", "balance")),

        new("proxy", "위임장", "일반", "관공서·은행 업무 등을 대리인에게 위임할 때",
            [new LegalParty("위임인", true, true), new LegalParty("대리인", true, false)],
            [new LegalField("matters", "위임 사항", LegalFieldKind.Multi, "위임 사항"),
             new LegalField("where", "제출처", LegalFieldKind.Text, "위임 사항"),
             new LegalField("period", "위임 기간", LegalFieldKind.Text, "위임 사항"),
             new LegalField("date", "작성일", LegalFieldKind.Date, "위임 사항", "today")],
            _ => "본인은 아래 사람을 대리인으로 정하고, 다음 사항에 관한 모든 권한을 위임합니다.",
            "[위임 사항]",
            v => [("위임 사항", v.Or("matters", "                ")), ("제 출 처", v.Or("where", "                ")),
                  ("위임 기간", v.Or("period", "                "))],
            _ => [],
            _ => "위와 같이 위임합니다.",
            ["위임 사항을 확인했습니다", "이 위임장에 서명하는 것에 동의합니다"],
            "관공서·은행은 인감도장 날인과 인감증명서(또는 본인서명사실확인서)를 요구할 수 있습니다. 제출처 양식이 따로 있으면 그것을 쓰세요."),

        new("settlement", "합의서", "일반", "사고·다툼을 합의금으로 끝낼 때(청구 포기·처벌불원)",
            [new LegalParty("갑", true, true), new LegalParty("을", true, true)],
            [new LegalField("incident", "사건 내용(일시·장소·내용)", LegalFieldKind.Multi, "합의 내용"),
             new LegalField("total", "합의금(원)", LegalFieldKind.Money, "합의 내용"),
             new LegalField("pay_date", "지급 기일", LegalFieldKind.Date, "합의 내용"),
             new LegalField("account", "입금 계좌", LegalFieldKind.Text, "합의 내용"),
             new LegalField("no_punish", "처벌불원", LegalFieldKind.Check, "합의 내용", "1"), .. Tail()],
            _ => "갑과 을은 아래 사건에 관하여 다음과 같이 합의한다.",
            "",
            _ => [],
            v =>
            {
                // Clause list for the settlement form, built fresh on each call; the first three
                // articles are always present.
                var list = new List<(string, string)>
                {
                    ("제1조(사건)", v.Or("incident", "                ")),
                    ("제2조(합의금)", $"을은 갑에게 합의금으로 {v.Won("total")}을 {v.Date("pay_date")}까지 " +
                     (v.S("account").Length > 0 ? "갑의 계좌(" + v.S("account") + ")로 " : "") + "지급한다."),
                    ("제3조(청구 포기)", "갑은 합의금을 모두 받으면 이 사건에 관하여 을에게 민사상 더 이상의 청구를 하지 않는다. " +
                     "다만 합의할 때 예상할 수 없었던 후유증 등 새로운 손해는 그러하지 아니하다."),
                };
                // The criminal-leniency article is added only when v.B("no_punish") holds; New
                // stores that field's default of "1".
                if (v.B("no_punish"))
                    list.Add(("제4조(처벌불원)", "갑은 이 사건에 관하여 을의 형사 처벌을 원하지 않는다."));
                // Numbers the last article from the current count, so it becomes 제5조 when the
                // leniency article was added and 제4조 when it was not. This keeps the article
                // numbers gapless.
                list.Add(($"제{list.Count + 1}조(지급하지 않은 경우)",
                          "을이 기한까지 합의금을 지급하지 않으면 갑은 이 합의를 해제할 수 있다."));
                return list;
            },
            _ => BothKeep("갑", "을"),
            ["합의 내용과 합의금을 확인했습니다", "이 합의서에 서명하는 것에 동의합니다"],
            "합의금은 계좌로 주고받아 기록을 남기세요. 처벌불원은 수사기관·법원에 합의서를 내야 반영됩니다."),
    ];

    /// <summary>
    /// Closing sentence for two-party contracts that names both roles. The templates hand it in as
    /// the text Layout draws after the clauses.
    /// </summary>
    private static string BothKeep(string a, string b) =>
        $"이 계약을 증명하기 위하여 {a}과 {b}이 이의 없음을 확인하고 각각 서명 또는 날인한 후 1부씩 보관한다.";

    // --- 탐색 -----------------------------------------------------------

    public static LegalTemplate? Find(string id) => Templates.FirstOrDefault(t => t.Id == id);

    /// <summary>문서 이름(서식이 값에 따라 정하는 이름이 있으면 그것).</summary>
    public static string Title(LegalDocData d)
    {
        // Find returns the first template whose Id matches exactly, or null. On null, New and
        // Layout fall back to Templates[0], while Title, PartiesOf and Warn return defaults.
        var t = Find(d.Template);
        // A template's TitleOf rule takes precedence when present, then its fixed Title; an
        // unknown template id gives the generic "서식".
        return t?.TitleOf?.Invoke(new LegalValues(d.Values)) ?? t?.Title ?? "서식";
    }

    /// <summary>이 문서의 당사자(필수가 아닌데 이름이 없으면 뺀다).</summary>
    public static List<LegalParty> PartiesOf(LegalDocData d)
    {
        var t = Find(d.Template);
        // An unknown template has no parties, so Layout draws no party blocks for it and PartyLine
        // and Archive see no names.
        if (t is null) return [];
        var v = new LegalValues(d.Values);
        // Keeps template order. A required party always stays, and a non-required one stays only
        // when v.Name returns a non-empty name for its role.
        return t.Parties.Where(p => p.Required || v.Name(p.Role).Length > 0).ToList();
    }

    /// <summary>
    /// Signers are drawn from PartiesOf, so an unnamed non-required party is never counted as a
    /// signer in Archive.
    /// </summary>
    public static List<LegalParty> SignersOf(LegalDocData d) =>
        PartiesOf(d).Where(p => p.Signs).ToList();

    /// <summary>
    /// Returns an empty string when the template is unknown or defines no warning rule.
    /// </summary>
    public static string Warn(LegalDocData d) => Find(d.Template)?.Warn?.Invoke(new LegalValues(d.Values)) ?? "";

    public static LegalDocData New(string templateId)
    {
        // An unknown id falls back to the first template, so the returned document can carry a
        // different Template than the one requested.
        var t = Find(templateId) ?? Templates[0];
        // Ordinal sorted keys give a fixed key order, which keeps the JSON that ContentHash hashes
        // the same for equal values.
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Only non-empty defaults are stored. The marker "today" becomes the current local date as
        // yyyy-MM-dd with invariant digits, so "date" and the loan's "lend_date" start on the
        // creation day.
        foreach (var f in t.Fields)
            if (f.Default.Length > 0)
                values[f.Key] = f.Default == "today" ? DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : f.Default;
        return new LegalDocData { Template = t.Id, Values = values };
    }

    /// <summary>회사 정보를 당사자 신상 칸에 넣을 값으로.</summary>
    public static Dictionary<string, string> CompanyFields(AppDb db)
    {
        // Returns values keyed by the suffixes in PartyFields, without birth, ready to be prefixed
        // with a role. Each setting is read with "" as its default and then trimmed.
        var firm = db.GetSetting("company.name", "").Trim();
        var rep = db.GetSetting("company.representative", "").Trim();
        // With a representative set, the person goes into name and the company into firm. Without
        // one, the company name is used as the name and firm stays empty.
        return new Dictionary<string, string>
        {
            ["name"] = rep.Length > 0 ? rep : firm,
            ["firm"] = rep.Length > 0 ? firm : "",
            ["biz"] = db.GetSetting("company.business_number", "").Trim(),
            ["addr"] = db.GetSetting("company.address", "").Trim(),
            ["phone"] = db.GetSetting("company.phone", "").Trim(),
        };
    }

    // --- 금액 표기(한글 숫자) ---------------------------------------------

    public static string Won(decimal v) =>
        v <= 0
            ? "금                    원정(₩               )"
            : $"금 {Hangul(v)}원정(₩{v.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture)})";

    /// <summary>자릿수별 한글 변환(예: 123000 → 일십이만삼천).</summary>
    public static string Hangul(decimal value)
    {
        // Fractions are dropped by Math.Floor. The explicit decimal-to-long cast throws
        // OverflowException for amounts beyond the range of long.
        long n = (long)Math.Floor(value);
        // Zero and negative values read as "영".
        if (n <= 0) return "영";
        // The tables hold digit names, the place units inside a four-digit group, and the suffix
        // for each power of 10,000. Five suffixes are enough because a long has at most 19 digits,
        // which is five groups.
        string[] d = { "", "일", "이", "삼", "사", "오", "육", "칠", "팔", "구" };
        string[] u = { "", "십", "백", "천" };
        string[] big = { "", "만", "억", "조", "경" };
        string s = "";
        // group counts four-digit groups from the right and advances even past an all-zero group,
        // keeping the suffixes aligned; 100000000 gives chunks 0, 0, 1 and reads "일억".
        int group = 0;
        while (n > 0)
        {
            // Takes the lowest four digits; for 1230000 the first chunk is 0 and the next is 123.
            int chunk = (int)(n % 10000);
            n /= 10000;
            // An all-zero group adds neither digits nor its suffix.
            if (chunk > 0)
            {
                string part = "";
                for (int k = 0; k < 4; k++)
                {
                    int dig = chunk % 10;
                    chunk /= 10;
                    // Zero digits are skipped, and the digit 1 is still written out. So chunk 123
                    // builds "삼", then "이십삼", then "일백이십삼".
                    if (dig > 0) part = d[dig] + u[k] + part;
                }
                // Lower groups are already in s, so the new group goes in front; with group 1,
                // chunk 123 yields "일백이십삼만" for 1230000.
                s = part + big[group] + s;
            }
            group++;
        }
        return s;
    }

    // --- 본문 그리기 -------------------------------------------------------

    /// <summary>문서 정보의 짧은 지문(문서내용지문의 원천).</summary>
    public static string ContentHash(LegalDocData d) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(d))).ToLowerInvariant()[..16];

    /// <summary>쪽 수.</summary>
    public static int PageCount(LegalDocData d) { using var bmp = new Bitmap(8, 8); using var g = Graphics.FromImage(bmp); return Layout(g, d, null, -1); }

    /// <summary>서명을 얹은 페이지 1쪽.</summary>
    public static void DrawPage(Graphics g, LegalDocData d, Signs? signs, int page)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Layout runs the whole pagination pass and paints only the blocks that fall on page,
        // which is zero-based.
        Layout(g, d, signs, page);
    }

    /// <summary>
    /// Letter-spaces three-character roles that contain no space, e.g. "매도인" becomes "매 도 인".
    /// One-character roles like "갑" and longer ones like "연대보증인" pass through unchanged.
    /// </summary>
    private static string Spaced(string role) =>
        role.Length == 3 && !role.Contains(' ') ? string.Join(" ", role.ToCharArray()) : role;

    /// <summary>
    /// Paginates and paints in a single pass. Every block goes through Advance with a height
    /// computed beforehand, and drawing happens only for blocks whose page equals drawPage, so a
    /// drawPage of -1 just counts. Returns the total page count, which is at least 1.
    /// </summary>
    private static int Layout(Graphics g, LegalDocData d, Signs? signs, int drawPage)
    {
        // Unknown template ids are laid out with the first template, but PartiesOf still returns
        // no parties for them.
        var t = Find(d.Template) ?? Templates[0];
        var v = new LegalValues(d.Values);
        const float width = Right - Left;
        int page = 0;
        float y = Top;
        string title = Title(d);
        // Starts a new page when the block would cross Bottom, unless y is already at Top. In that
        // case an oversize block is placed anyway and runs past Bottom rather than breaking pages
        // endlessly. Example: with y = 1040 and h = 30 the bottom edge reaches 1070, past 1059, so
        // the block moves to the next page at Top.
        void Advance(float h, Action<float> draw)
        {
            if (y + h > Bottom && y > Top + 1) { page++; y = Top; }
            if (page == drawPage) draw(y);
            y += h;
        }
        // Empty text is measured as a single space, so blank lines still reserve one line of
        // height. The wrap width is truncated to an int.
        float Measure(string text, Font f, float w) =>
            g.MeasureString(text.Length > 0 ? text : " ", f, (int)w).Height;

        // The title block reserves 52 px and centers the title in a 40 px box.
        Advance(52, (float yy) =>
        {
            using var format = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(title, TitleFont, Brushes.Black, new RectangleF(Left, yy, width, 40), format);
        });

        string intro = t.Intro(v);
        if (intro.Length > 0)
        {
            // The reserved height is the measured height at full body width plus 10 px; the 200 px
            // rectangle only bounds the drawing.
            Advance(Measure(intro, BodyFont, width) + 10, yy =>
                g.DrawString(intro, BodyFont, Brushes.Black, new RectangleF(Left, yy, width, 200)));
        }

        var table = t.Table(v);
        if (table.Count > 0)
        {
            if (t.TableHead.Length > 0)
                Advance(22, yy => g.DrawString(t.TableHead, HeadFont, Brushes.Black, Left, yy));
            foreach (var (k, val) in table)
            {
                // Row height is the value's wrapped height in the value column (width − 132) plus
                // 10, and never less than 30. The label is not measured.
                float h = Math.Max(30, Measure(val, BodyFont, width - 120 - 12) + 10);
                Advance(h, yy =>
                {
                    using var line = new Pen(Color.FromArgb(85, 85, 85));
                    using var shade = new SolidBrush(Color.FromArgb(242, 242, 242));
                    // The label column is a fixed 120 px shaded cell, and the value cell takes the
                    // rest of the width.
                    g.FillRectangle(shade, Left, yy, 120, h);
                    g.DrawRectangle(line, Left, yy, 120, h);
                    g.DrawRectangle(line, Left + 120, yy, width - 120, h);
                    g.DrawString(k, HeadFont, Brushes.Black, new RectangleF(Left + 8, yy + 7, 110, h - 6));
                    g.DrawString(val, BodyFont, Brushes.Black, new RectangleF(Left + 120 + 8, yy + 6, width - 120 - 12, h - 4));
                });
            }
            // A 14 px spacer after the table, which can itself trigger a page break.
            Advance(14, _ => { });
        }

        var clauses = t.Clauses(v);
        // Templates that declare a "special" field always get a final 특약사항 clause, reading "없음"
        // when blank. It is appended to the list that t.Clauses returned.
        if (t.Fields.Any(f => f.Key == "special"))
            clauses.Add(("특약사항", v.S("special").Length > 0 ? v.S("special") : "없음"));
        if (clauses.Count > 0)
        {
            // The "[계약 내용]" heading appears only when a table came before the clauses.
            if (table.Count > 0)
                Advance(22, yy => g.DrawString("[계약 내용]", HeadFont, Brushes.Black, Left, yy));
            // Clause bodies start 170 px in and headings get 164 px, leaving a 6 px gutter.
            const float bodyC = 170f;
            // 한 줄을 실제 폭으로 감아 센다
            float wrapped(string l) => Measure(l, BodyFont, width - bodyC) + 2;
            foreach (var (head, body) in clauses)
            {
                // CRLF is normalized first, so multi-line user text splits into the same lines
                // with either line ending. Each piece is then measured and drawn separately.
                var lines = body.Replace("\r\n", "\n").Split('\n');
                const float headW = 164f;
                // The reserved height is the larger of the summed body lines, each plus 2 px as in
                // the drawing loop, and the wrapped heading. Advance then gets at least 20 plus 8
                // px of spacing, so a clause is never split across pages.
                float h = Math.Max(lines.Sum(wrapped), Measure(head, HeadFont, headW));
                Advance(Math.Max(h, 20) + 8, yy =>
                {
                    g.DrawString(head, HeadFont, Brushes.Black, new RectangleF(Left, yy, headW, h + 4));
                    float by = yy;
                    foreach (var l in lines)
                    {
                        // The per-line measure and the +2 step mirror wrapped(), so the drawn
                        // lines fill exactly the height reserved above.
                        float lh = Measure(l, BodyFont, width - bodyC);
                        g.DrawString(l, BodyFont, Brushes.Black, new RectangleF(Left + bodyC, by, width - bodyC, lh + 2));
                        by += lh + 2;
                    }
                });
            }
        }

        // Closing sentence at full width, measured plus 8 px; the receipt and proxy use it as
        // their one-line confirmation.
        string proof = t.Proof(v);
        Advance(Measure(proof, BodyFont, width) + 8, yy =>
            g.DrawString(proof, BodyFont, Brushes.Black, new RectangleF(Left, yy, width, 80)));

        // Contract date row: 36 px reserved, with the date centered 6 px down.
        Advance(36, yy =>
        {
            using var format = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(v.Date("date"), HeadFont, Brushes.Black, new RectangleF(Left, yy + 6, width, 24), format);
        });

        // One block per party from PartiesOf, in template order. Every value is read under the
        // role as a prefix, e.g. "매도인.addr".
        foreach (var party in PartiesOf(d))
        {
            string p = party.Role;
            var items = new List<(string, string)>
            {
                ("주    소", v.S(p + ".addr")),
            };
            string firm = v.S(p + ".firm"), biz = v.S(p + ".biz");
            // The business line appears only when a firm or a registration number exists, with the
            // " / " separator only between two non-empty parts.
            if (firm.Length > 0 || biz.Length > 0)
                items.Add(("상호 · 사업자번호", firm + (firm.Length > 0 && biz.Length > 0 ? "  /  " : "") + biz));
            items.Add(("생년월일", v.S(p + ".birth")));
            items.Add(("연 락 처", v.S(p + ".phone")));
            // The name comes last because the signature area is placed on the final row.
            items.Add(("성    명", v.S(p + ".name")));
            // Notes and signature images are looked up by role; with null signs the block prints
            // unsigned.
            string note = signs?.Notes.GetValueOrDefault(party.Role) ?? "";
            var sign = signs?.Images.GetValueOrDefault(party.Role);
            // A stamp is drawn only for the party whose role equals d.Us, and only when d.Stamp is
            // set.
            var stampImage = d.Stamp && d.Us == party.Role ? signs?.Stamp : null;
            // Block height is 24 px per row plus 22, and 14 more for a note line. A party with the
            // business line takes 5 × 24 + 22 = 142 px, or 156 with a note.
            Advance(items.Count * 24 + 22 + (note.Length > 0 ? 14 : 0), yy =>
            {
                using var line = new Pen(Color.FromArgb(153, 153, 153));
                g.DrawLine(line, Left, yy + 2, Right, yy + 2);
                g.DrawString(Spaced(p), HeadFont, Brushes.Black, Left, yy + 10);
                float ry = yy + 10;
                foreach (var (k, val) in items)
                {
                    // The label and value columns sit at fixed x = 160 and x = 290, independent of
                    // Left.
                    g.DrawString(k, BodyFont, Brushes.DimGray, 160, ry);
                    g.DrawString(val, BodyFont, Brushes.Black, 290, ry);
                    ry += 24;
                }
                if (!party.Signs) return; // 참고용 당사자는 낙관·서명 자리가 없다
                // After the loop ry is one row past the name row, so ry - 24 puts the placeholder
                // on the name row.
                g.DrawString("(서명 또는 인)", BodyFont, Brushes.Gray, 620, ry - 24);
                const float cx = 660;
                // cy lies 8 px into the name row. The stamp is centered 20 px right of cx, and the
                // signature is centered on cx.
                float cy = ry - 16;
                if (stampImage is not null)
                {
                    const float sw = 68f, sh = 68f;
                    // Fits the stamp inside 68×68; the same rule enlarges a smaller image.
                    float scale = Math.Min(sw / stampImage.Width, sh / stampImage.Height); // 비율 유지
                    using var att = new ImageAttributes();
                    // Matrix33 scales alpha, so the stamp is drawn at 93% opacity.
                    att.SetColorMatrix(new ColorMatrix { Matrix33 = 0.93f }); // 문서에 남는 날인이라 조금 옅게
                    float w = stampImage.Width * scale, h2 = stampImage.Height * scale;
                    g.DrawImage(stampImage, new Rectangle((int)(cx + 20 - w / 2), (int)(cy - h2 / 2), (int)w, (int)h2),
                        0, 0, stampImage.Width, stampImage.Height, GraphicsUnit.Pixel, att);
                }
                // The signature is painted after the stamp, so it lies over it. It is fitted
                // inside 170×60 keeping its aspect; for example, 340×60 scales by 0.5 to 170×30.
                if (sign is not null)
                {
                    const float mw = 170f, mh = 60f;
                    float scale = Math.Min(mw / sign.Width, mh / sign.Height);
                    float w = sign.Width * scale, h2 = sign.Height * scale;
                    g.DrawImage(sign, new RectangleF(cx - w / 2, cy - h2 / 2, w, h2));
                }
                // The note is right-aligned on its own 16 px line below the rows, which uses the
                // extra 14 px reserved above.
                if (note.Length > 0)
                {
                    using var format = new StringFormat { Alignment = StringAlignment.Far };
                    g.DrawString(note, SmallFont, Brushes.DimGray, new RectangleF(Left, ry + 2, width, 16), format);
                }
            });
        }

        // After the full pass, page holds the last zero-based page index, so the total is final
        // before any footer is drawn.
        int numbered = page + 1;
        // The footer is drawn only when painting a page. It sits below Bottom at y 1073 and 1079
        // and shows the page as drawPage + 1 of the total, e.g. "2/3쪽".
        if (drawPage >= 0)
        {
            using var line = new Pen(Color.FromArgb(187, 187, 187));
            g.DrawLine(line, Left, 1073, Right, 1073);
            g.DrawString($"{title} · {drawPage + 1}/{numbered}쪽 — 바로장부 서식(표준계약서·관련 법 항목을 쉬운 말로 정리, 중요한 계약은 전문가 확인 권함)",
                SmallFont, Brushes.DimGray, Left, 1079);
        }
        return numbered;
    }

    /// <summary>당사자별 서명 그림·메모와 낙관.</summary>
    internal sealed record Signs(IReadOnlyDictionary<string, Image> Images, IReadOnlyDictionary<string, string> Notes, Image? Stamp);

    /// <summary>문서정보 서명 상태를 그릴 모양으로.</summary>
    public static Signs SignsFrom(LegalSignState st, Image? stamp)
    {
        var images = new Dictionary<string, Image>();
        var notes = new Dictionary<string, string>();
        // Roles whose entry gives no image from LeaseSignStore.Image are skipped and their notes
        // dropped, so a note only ever appears beside an actual signature.
        foreach (var (role, entry) in st.Entries)
        {
            var im = LeaseSignStore.Image(entry);
            if (im is null) continue;
            images[role] = im;
            notes[role] = entry.Note;
        }
        return new Signs(images, notes, stamp);
    }

    public static List<Bitmap> Render(LegalDocData d, Signs? signs, float scale = 1f)
    {
        // The page count comes from a separate pass that draws nothing, so every page index from 0
        // to n−1 drawn below exists.
        int n = PageCount(d);
        var pages = new List<Bitmap>();
        for (int i = 0; i < n; i++)
        {
            // The bitmap size is scaled and truncated to int. The ScaleTransform below lets Layout
            // keep using unscaled page coordinates.
            var bmp = new Bitmap((int)(PageW * scale), (int)(PageH * scale));
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.ScaleTransform(scale, scale);
                DrawPage(g, d, signs, i);
            }
            pages.Add(bmp);
        }
        // The caller owns the returned bitmaps and must dispose them; Preview and Pdf do so in
        // finally blocks.
        return pages;
    }

    /// <summary>미리보기용 세로 한 장(쪽 사이에 회색 띠).</summary>
    public static Bitmap Preview(LegalDocData d, Signs? signs)
    {
        // The page bitmaps are disposed in finally even if composing fails; the stacked bitmap
        // belongs to the caller.
        var pages = Render(d, signs);
        try
        {
            // Stacks the pages with 16 px gaps: three pages give 3 × 1123 + 2 × 16 = 3401 px.
            // PageCount never returns less than 1, so the height is positive.
            var bmp = new Bitmap(PageW, pages.Count * PageH + (pages.Count - 1) * 16);
            using var g = Graphics.FromImage(bmp);
            // The gray fill shows only in the gaps between pages.
            g.Clear(Color.FromArgb(208, 213, 219));
            for (int i = 0; i < pages.Count; i++) g.DrawImage(pages[i], 0, i * (PageH + 16));
            return bmp;
        }
        finally { foreach (var p in pages) p.Dispose(); }
    }

    /// <summary>쪽 그림을 2배 해상도로 담은 PDF와 그 파일 지문.</summary>
    public static (byte[] Pdf, string Hash) Pdf(LegalDocData d, Signs? signs)
    {
        // Renders at twice the layout resolution, and the scale argument passed to ImagePdf.Build
        // is divided by the same factor.
        const float scale = 2;
        var pages = Render(d, signs, scale);
        try
        {
            var pdf = ImagePdf.Build(pages, 0.75f / scale, 85);
            // The file fingerprint is the first 16 lowercase hex digits of SHA-256 over the PDF
            // bytes. It is distinct from ContentHash, which hashes the serialized document data.
            return (pdf, Convert.ToHexString(SHA256.HashData(pdf)).ToLowerInvariant()[..16]);
        }
        finally { foreach (var p in pages) p.Dispose(); }
    }

    // --- 보관 --------------------------------------------------------------

    public static string DocDir
    {
        get
        {
            var dir = Path.Combine(AppPaths.ReceiptDir, "legal_docs");
            // Runs on every access; Directory.CreateDirectory does nothing when the folder exists,
            // so callers can write into the returned path directly.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string PartyLine(LegalDocData d)
    {
        var v = new LegalValues(d.Values);
        // Joins the PartiesOf names with " · ", skipping parties without a name; the result is
        // empty when no party is named.
        return string.Join(" · ", PartiesOf(d).Select(p => v.Name(p.Role)).Where(s => s.Length > 0));
    }

    /// <summary>서명 PDF를 보관 폴더에 저장하고 문서정보에 기록한다.</summary>
    public static string Archive(AppDb db, long id, LegalDocData d, Signs signs, IEnumerable<string> details)
    {
        // The PDF is rendered before any naming, so the stored file fingerprint matches the bytes
        // written below.
        var (pdf, hash) = Pdf(d, signs);
        var signers = SignersOf(d);
        int signed = signers.Count(p => signs.Images.ContainsKey(p.Role));
        // State is 서명 when there is at least one signer and every signer has an image, 일부서명 when
        // only some do, else 서명전. For example, two signers with one image give 일부서명, and no
        // signers give 서명전.
        string state = signers.Count > 0 && signed == signers.Count ? "서명" : signed > 0 ? "일부서명" : "서명전";
        // Takes the first party name for the file name, or "서식" when no party is named, because
        // splitting an empty PartyLine yields a single empty piece.
        string who = (PartyLine(d).Split(" · ").FirstOrDefault(s => s.Length > 0) ?? "서식");
        // Removes every invalid file-name character by splitting on those characters and
        // concatenating the pieces.
        string safe = string.Concat(who.Split(Path.GetInvalidFileNameChars()));
        // The requested name is the title without spaces, the party name, today's date and the
        // state. The value UiHelpers.UniqueFileName returns is used both for writing and for the
        // database record.
        string file = UiHelpers.UniqueFileName(DocDir,
            $"{Title(d).Replace(" ", "")}_{safe}_{DateTime.Today:yyyyMMdd}_{state}.pdf");
        File.WriteAllBytes(Path.Combine(DocDir, file), pdf);
        var joined = string.Join(", ", details.Where(s => s.Length > 0));
        // The database record holds the state, the non-empty details joined by commas, the machine
        // name, and both fingerprints.
        db.SetLegalDocFile(id, file, $"{state}{(joined.Length > 0 ? " — " + joined : "")}, PC {Environment.MachineName}, 내용 지문 {ContentHash(d)}, 파일 지문 {hash}");
        db.LogActivity("서식", "PDF 저장", Title(d) + " — " + file);
        // Returns only the bare file name; the full path is Path.Combine(DocDir, file).
        return file;
    }
}
