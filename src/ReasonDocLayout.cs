/*
 * Builds the printable body of one issuance-reason document from a ReasonDocData. Build picks a
 * layout by the data's Kind and wraps the resulting block list in a ReasonDocPage with the title,
 * a creation-time line, the document number and the fixed footer. Shared formatters (money, dates,
 * checkboxes, blank fallbacks) and cell and row helpers feed every layout, and the party,
 * original-document and item tables are reused across several layouts. The late-issue notice first
 * chooses its target document with LateTarget, then passes that document's date to
 * TaxInvoiceRules.Assess; the resulting deadline drives both the schedule table and the penalty
 * text.
 */
using System.Drawing;

namespace JalvaTec;

// 수정·지연 발급 사유 문서의 본문 조립. 문서 종류마다 정해진 서식대로 블록을 쌓는다.
internal static class ReasonDocLayout
{
    // 문서 끝에 붙는 작성 일시 안내 문구.
    public const string Footer = "※ 작성 일시는 바로장부가 이 문서를 저장·인쇄할 때 자동으로 기록한 시각이며 고칠 수 없습니다. 보관 파일의 SHA-256 지문으로 원본 여부를 확인할 수 있습니다.";

    /// <summary>
    /// Appends the won unit to whatever UiHelpers.Money produces, so every amount in these
    /// documents carries the unit.
    /// </summary>
    public static string W(decimal v) => UiHelpers.Money(v) + "원";
    /// <summary>
    /// Signed amount for change columns. Only values above zero get an explicit "+". Zero gets no
    /// prefix, and any minus sign on negative values comes from W itself.
    /// </summary>
    static string Sw(decimal v) => (v > 0 ? "+" : "") + W(v); // 늘림/줄임
    /// <summary>
    /// Formats the date in ISO form with the invariant culture, then adds a one-character weekday.
    /// The weekday string is indexed by DayOfWeek, where Sunday is 0, so that string starts with
    /// Sunday and a Monday reads index 1.
    /// </summary>
    public static string Day(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
        + "(" + "일월화수목금토"[(int)d.DayOfWeek] + ")";
    /// <summary>
    /// Long-form date with literal year, month and day markers. Month and day have no zero padding
    /// because the format uses single M and d.
    /// </summary>
    static string KDate(DateTime d) => d.ToString("yyyy년 M월 d일", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Checkbox mark: filled square when true, empty square when false.
    /// </summary>
    static string Box(bool on) => on ? "■" : "□";
    /// <summary>
    /// Returns the trimmed text, or the fallback when the text is empty or only whitespace. A null
    /// string throws here because Trim is called on it directly.
    /// </summary>
    static string Or(string s, string empty) => s.Trim().Length > 0 ? s.Trim() : empty;

    // 품목 한 줄 요약(당초 문서의 itemsJson).
    public static string ItemsSummary(TaxInvoiceRecord r) => ItemsSummary(TaxInvoiceItems.Parse(r.ItemsJson), r.Memo);
    static string ItemsSummary(IReadOnlyList<TaxInvoiceItem> items, string fallback)
    {
        // With no items, the trimmed fallback text is shown, or "-" when that is blank as well.
        if (items.Count == 0) return Or(fallback, "-");
        // First item's name plus a count of the rest; for example, three items give the first name
        // followed by "외 2건".
        return items[0].Name + (items.Count > 1 ? $" 외 {items.Count - 1}건" : "");
    }

    /// <summary>
    /// Label cell: always centred and bold. V below builds value cells that are left-aligned and
    /// not bold unless told otherwise.
    /// </summary>
    static RCell L(string t, int span = 1) => new(t, Label: true, Span: span, Align: StringAlignment.Center, Bold: true);
    static RCell V(string t, int span = 1, StringAlignment al = StringAlignment.Near, bool bold = false)
        => new(t, Label: false, Span: span, Align: al, Bold: bold);
    // 4열: [라벨][값][라벨][값].
    static RCell[] Kv(string l1, string v1, string l2, string v2)
        => new[] { L(l1), V(v1), L(l2), V(v2) };
    /// <summary>
    /// Single-pair row for the four-column grid. The value spans the three remaining columns so
    /// long text uses the full width.
    /// </summary>
    static RCell[] Kv(string l1, string v1)
        => new[] { L(l1), V(v1, span: 3) };

    /// <summary>
    /// Width fractions for label/value/label/value; they sum to 1.0.
    /// </summary>
    static readonly float[] Kv4 = [0.17f, 0.33f, 0.17f, 0.33f];

    // 당사·거래처 명의 표: 역할 / 상호 / 사업자번호 / 대표자. 빈 칸은 "-"로 적는다.
    static RTable Parties(string buyerRole, ReasonParty buyer, string supplierRole, ReasonParty supplier, bool supplierFirst = true)
    {
        // One party row: role label, then the name left-aligned and the business number and
        // representative centred. Each blank field becomes "-".
        static RCell[] Row(string role, ReasonParty p) => new RCell[]
        {
            L(role), V(Or(p.Name, "-")), V(Or(p.BizNo, "-"), al: StringAlignment.Center), V(Or(p.Rep, "-"), al: StringAlignment.Center),
        };
        // The first row holds four empty label cells; it is passed with HeaderRow: true so the
        // table treats it as its header row.
        var rows = new List<RCell[]> { new[] { L(""), L(""), L(""), L("") } };
        // The default order puts the supplier above the buyer. The late notice passes false so the
        // recipient (buyer) comes first.
        if (supplierFirst) { rows.Add(Row(supplierRole, supplier)); rows.Add(Row(buyerRole, buyer)); }
        else { rows.Add(Row(buyerRole, buyer)); rows.Add(Row(supplierRole, supplier)); }
        return new RTable(PartyCols, rows, HeaderRow: true);
    }
    /// <summary>
    /// Column widths for role, name, business number and representative; they sum to 1.0.
    /// </summary>
    static readonly float[] PartyCols = [0.20f, 0.34f, 0.25f, 0.21f];

    /// <summary>
    /// Looks the code up in TaxInvoiceModifyRules.Reasons. Unknown positive codes show a generic
    /// label with the number, and zero or negative codes show the "no reason selected" text.
    /// </summary>
    static string ReasonName(int code)
        => TaxInvoiceModifyRules.Reasons.FirstOrDefault(r => r.Code == code)?.Name
           ?? (code > 0 ? $"사유 코드 {code}" : "(사유 선택 안 함)");
    /// <summary>
    /// Returns an empty string for unknown codes; the caller wraps it with Or so the table shows
    /// "-".
    /// </summary>
    static string ReasonHelp(int code)
        => TaxInvoiceModifyRules.Reasons.FirstOrDefault(r => r.Code == code)?.Help ?? "";

    // 지연 발급에 따른 가산세 안내 문구.
    public static string PenaltyNotice(TaxInvoiceRules.Deadline a)
    {
        // Only reached for late documents: the Late level maps to 1%, and every other level maps
        // to 2%.
        static string Pct(TaxInvoiceRules.Deadline d) => d.Level == TaxInvoiceRules.DeadlineLevel.Late ? "1%" : "2%";
        // Not late: the only message names the issue deadline, and no level or tax type is
        // consulted.
        if (!a.IsLate) return "발급기한(" + Day(a.IssueBy) + ") 안에 발급되어 가산세 대상이 아닙니다.";
        // Tax-exempt documents get one message for every late level, with only the supplier
        // percentage varying.
        if (!a.Taxable) return "계산서는 공급받는 분에게 부과되는 가산세가 없습니다. 발급이 늦어진 데 따른 가산세(공급가액의 " + Pct(a) + ")는 저희가 부담합니다. (이 안내는 참고용이며, 정확한 세무 처리는 세무 대리인에게 확인해 주시기 바랍니다.)";
        // Taxable and late: Late means issued before the final-return limit, TooLate means issued
        // after it, and any other level falls through to the past-one-year text. A null BuyerLimit
        // is shown as LateLimit plus one year.
        return a.Level switch
        {
            TaxInvoiceRules.DeadlineLevel.Late =>
                $"발급기한({Day(a.IssueBy)}) 뒤, 확정신고기한({Day(a.LateLimit)}) 안에 발급한 '지연발급'입니다. 귀사는 이 세금계산서로 매입세액 공제를 받을 수 있으나, " +
                "공급가액의 0.5%가 가산세로 부과될 수 있습니다. 공급자 가산세(1%)는 저희가 부담합니다. (이 안내는 참고용이며, 정확한 세무 처리는 세무 대리인에게 확인해 주시기 바랍니다.)",
            TaxInvoiceRules.DeadlineLevel.TooLate =>
                $"확정신고기한({Day(a.LateLimit)})이 지난 뒤 발급했습니다. 귀사는 {Day(a.BuyerLimit ?? a.LateLimit.AddYears(1))}까지 경정청구 등으로 매입세액 공제를 받을 수 있으며, " +
                "공급가액의 0.5%가 가산세로 부과될 수 있습니다. 공급자 가산세(2%)는 저희가 부담합니다. (이 안내는 참고용이며, 정확한 세무 처리는 세무 대리인에게 확인해 주시기 바랍니다.)",
            _ =>
                "확정신고기한 다음 날부터 1년(" + Day(a.BuyerLimit ?? a.LateLimit.AddYears(1)) + ")이 지나 발급되어 귀사는 이 세금계산서로 매입세액 공제를 받기 어렵습니다. 처리 방법은 세무 대리인과 상의해 주시기 바랍니다. 공급자 가산세(2%)는 저희가 부담합니다. (이 안내는 참고용이며, 정확한 세무 처리는 세무 대리인에게 확인해 주시기 바랍니다.)",
        };
    }

    // 지연발급 통지 대상 문서: 수정 사유가 있으면 수정 문서, 없으면 당초 문서.
    static (string DocName, DateTime Date, decimal Supply, decimal Tax, string Approval, string Items) LateTarget(ReasonDocData d)
    {
        // The document name depends only on Taxable; the modified branch prefixes it with the
        // "modified" word.
        string name = d.Taxable ? "전자세금계산서(과세)" : "전자계산서(면세)";
        // A positive modify code makes the modified document the target, using the new write date,
        // new amounts and new items. When there are no new items, the item summary falls back to
        // the reason name.
        if (d.ModifyCode > 0)
        {
            // Modified may be null. The approval number is then empty and shown as the "confirm
            // after issue" placeholder.
            string approval = d.Modified?.ApprovalNo.Trim() ?? "";
            return ("수정" + name, d.NewWriteDate, d.NewSupply, d.NewTax,
                approval.Length > 0 ? approval : "발급 후 확인", ItemsSummary(d.NewItems, ReasonName(d.ModifyCode)));
        }
        // With no modify code, the original record is the target, and the same placeholder is used
        // when its approval number is blank.
        var o = d.Original;
        return (name, o.IssueDate, o.SupplyAmount, o.TaxAmount, o.ApprovalNo.Trim().Length > 0 ? o.ApprovalNo.Trim() : "발급 후 확인", ItemsSummary(o));
    }

    /// <summary>
    /// Measures lateness from the target document's date to the actual issue date. Taxable,
    /// corporation status and fiscal year-end month are passed through to Assess unchanged.
    /// </summary>
    public static TaxInvoiceRules.Deadline LateAssess(ReasonDocData d)
    {
        var t = LateTarget(d);
        return TaxInvoiceRules.Assess(t.Date, d.ActualIssueDate, d.Taxable, d.Corporation, d.FiscalEndMonth);
    }

    public static ReasonDocPage Build(ReasonDocData d)
    {
        // Any Kind not listed falls to the internal error-record layout, so that layout is the
        // default.
        var blocks = d.Kind switch
        {
            ReasonDocKind.LateNotice => LateNotice(d),
            ReasonDocKind.ModifyConfirm => ModifyConfirm(d),
            ReasonDocKind.ReturnConfirm => ReturnConfirm(d),
            ReasonDocKind.CancelAgreement => CancelAgreement(d),
            ReasonDocKind.PriceChange => PriceChange(d),
            _ => ErrorInternal(d),
        };
        // The creation time is formatted with the invariant culture to seconds. Title, doc number,
        // blocks and Footer pass through unchanged.
        return new ReasonDocPage(d.Title, "작성 일시: " + d.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " (자동 기록)", "문서번호: " + d.DocNo, blocks, Footer);
    }

    // 당초 문서 요약 표(수정 확인서 등).
    static RTable OriginalDocTable(ReasonDocData d)
    {
        // Original-document summary shared by the modify confirmation. The total row is supply
        // plus tax of the original record.
        var r = d.Original;
        return new RTable(Kv4,
        [
            Kv("작성일자", Day(r.IssueDate), "승인번호", Or(r.ApprovalNo, "-")),
            Kv("공급가액", W(r.SupplyAmount), "세액", W(r.TaxAmount)),
            Kv("합계", W(r.SupplyAmount + r.TaxAmount), "품목", ItemsSummary(r)),
        ]);
    }

    static List<RBlock> LateNotice(ReasonDocData d)
    {
        // LateTarget runs here and again inside LateAssess. Both read the same data, so the table
        // and the deadline describe the same document.
        var t = LateTarget(d);
        var a = LateAssess(d);
        // Date-only difference, clamped at zero. With the deadline on the 10th and issue on the
        // 13th it is 3 days, and issuing on or before the deadline gives 0, shown as "within
        // deadline".
        int late = Math.Max(0, (d.ActualIssueDate.Date - a.IssueBy.Date).Days);
        return
        [
            Parties("수신", d.Buyer, "발신", d.Supplier, supplierFirst: false), // 지연발급 통지서는 수신·발신 순
            new RSpace(10),
            new RPara($"{Or(d.Buyer.Name, "거래처")} 귀하, 평소 거래에 감사드립니다. 아래 거래의 {d.DocWord}를 발급기한이 지난 뒤에 발급하게 되어 그 내용과 사유를 알려 드립니다."),
            new RHeading("1. 대상 문서"),
            new RTable(Kv4,
            [
                Kv("종류", t.DocName, "승인번호", t.Approval),
                Kv("작성일자", Day(t.Date), "합계", W(t.Supply + t.Tax)),
                Kv("공급가액", W(t.Supply), "세액", W(t.Tax)),
                Kv("품목", t.Items),
            ]),
            new RHeading("2. 발급 일정"),
            new RTable(Kv4,
            [
                Kv("원래 발급기한", Day(a.IssueBy), "실제 발급일", Day(d.ActualIssueDate)),
                Kv("지연 기간", late > 0 ? $"{late}일" : "기한 안"),
            ]),
            new RHeading("3. 지연 사유"),
            new RPara(Or(d.LateReason, "(사유를 입력해 주세요)"), Boxed: true),
            new RHeading("4. 가산세 안내"),
            new RPara(PenaltyNotice(a)),
            new RHeading("5. 사과와 재발 방지"),
            new RPara("발급이 늦어져 업무에 불편을 드린 점 진심으로 사과드립니다. 앞으로는 공급한 달의 다음 달 10일 발급기한 안에 발급하도록 월말 정산과 발급 일정을 미리 점검하고, 담당자 이중 확인 절차를 두어 같은 일이 다시 생기지 않도록 하겠습니다."),
            new RSpace(30),
            new RPara(KDate(d.CreatedAt), Center: true),
            new RSpace(6),
            new RPara($"발신  {Or(d.Supplier.Name, "(상호)")}      대표  {Or(d.Supplier.Rep, "(대표자)")}   (인)", Bold: true, Center: true),
        ];
    }

    // 수정 품목 표: 8개가 넘으면 7개 뒤는 한 줄로 접는다.
    static List<RBlock> ModifyItemsTable(ReasonDocData d)
    {
        // No new items means no blocks at all, so the spread in ModifyConfirm adds nothing, not
        // even the spacer.
        if (d.NewItems.Count == 0) return [];
        var rows = new List<RCell[]>
        {
            new[] { L("품목"), L("규격"), L("수량"), L("공급가액"), L("세액") },
        };
        var items = d.NewItems.ToList();
        // Up to 8 items are listed in full. With 9 or more, only the first 7 are listed and one
        // summary row follows, so the body never exceeds 8 rows; for example, 10 items give 7 rows
        // plus "외 3건".
        foreach (var it in items.Count > 8 ? items.Take(7).ToList() : items)
            rows.Add(new RCell[] { V(it.Name), V(it.Spec, al: StringAlignment.Center), V(it.Qty == 0 ? "" : it.Qty.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture), al: StringAlignment.Far), V(UiHelpers.Money(it.Supply), al: StringAlignment.Far), V(UiHelpers.Money(it.Tax), al: StringAlignment.Far) });
        if (items.Count > 8)
        {
            var rest = items.Skip(7).ToList();
            // The summary row carries the summed supply and tax of every folded item, so column
            // totals still match the full list.
            rows.Add(new RCell[] { V($"외 {rest.Count}건"), V(""), V(""), V(UiHelpers.Money(rest.Sum(i => i.Supply)), al: StringAlignment.Far), V(UiHelpers.Money(rest.Sum(i => i.Tax)), al: StringAlignment.Far) });
        }
        // A spacer comes before the table; the five widths sum to 1.0.
        return [new RSpace(8), new RTable([0.36f, 0.14f, 0.14f, 0.19f, 0.17f], rows, HeaderRow: true)];
    }

    // 수정 발급의 비고 기재 안내 문구.
    public static string RemarkText(ReasonDocData d)
    {
        // A blank original approval number is shown as "-".
        string approval = Or(d.Original.ApprovalNo, "-");
        // Codes 2 through 4 get a remark naming the original write date. Every other code gets the
        // sentence saying nothing extra is written.
        bool needsIssueDate = d.ModifyCode is >= 2 and <= 4;
        string days = needsIssueDate
            ? $"비고1: {d.Original.IssueDate:yyyy.MM.dd} (당초 {d.DocWord} 작성일자) — 발행할 때 자동으로 적힙니다."
            : "당초 작성일자로 작성하므로 비고에 따로 적는 내용은 없습니다.";
        // The code and original approval number sentence is appended whichever branch was chosen.
        return days + $" 수정 사유 코드({d.ModifyCode})와 당초 승인번호({approval})는 전자 문서에 함께 실려 국세청으로 전송됩니다.";
    }

    static List<RBlock> ModifyConfirm(ReasonDocData d)
    {
        // In this layout NewSupply and NewTax are shown as signed change amounts via Sw, not as
        // new totals. The amendment text comes from TaxInvoiceModifyAdvisor, using the code, both
        // write dates, today and the tax type.
        return
        [
            new RPara($"아래 당초 {d.DocWord}에 대하여 수정(전자){d.DocWord}를 발급하였음(또는 발급할 예정임)을 확인합니다."),
            Parties("공급받는자", d.Buyer, "공급자", d.Supplier),
            new RHeading("1. 당초 문서"),
            OriginalDocTable(d),
            new RHeading("2. 수정 사유"),
            new RTable(Kv4,
            [
                Kv("법정 사유", $"{ReasonName(d.ModifyCode)} (팝빌 수정 사유 코드 {d.ModifyCode})"),
                Kv("사유 발생일", Day(d.ReasonDate), "수정 작성일자", Day(d.NewWriteDate)),
                Kv("작성 방법", Or(ReasonHelp(d.ModifyCode), "-")),
            ]),
            new RHeading("3. 수정 금액"),
            new RTable(Kv4,
            [
                Kv("공급가액", Sw(d.NewSupply), "세액", Sw(d.NewTax)),
                Kv("합계", Sw(d.NewSupply + d.NewTax)),
            ]),
            .. ModifyItemsTable(d),
            new RHeading("4. 비고 기재 내용"),
            new RPara(RemarkText(d)),
            new RHeading("5. 수정신고 대상 여부"),
            new RPara(TaxInvoiceModifyAdvisor.AmendText(d.ModifyCode, d.Original.IssueDate, d.NewWriteDate, d.Today, d.Taxable)),
            new RHeading("6. 상세 사유"),
            new RPara(Or(d.DetailReason, "(적지 않음)"), Boxed: true),
            new RSpace(24),
            new RPara("위 내용을 확인합니다.   " + KDate(d.CreatedAt), Center: true),
            new RSpace(8),
            new RSign(
            [
                new RSignParty("공급자", d.Supplier.Name, "대표자", d.Supplier.Rep),
                new RSignParty("공급받는자", d.Buyer.Name, "대표자", d.Buyer.Rep),
            ]),
        ];
    }

    // 반품 확인서: 품목 표는 12개가 넘으면 11개 뒤를 한 줄로 접는다.
    static List<RBlock> ReturnConfirm(ReasonDocData d)
    {
        // Item rows come from ReturnLines, not from the original record's items.
        var r = d.Original;
        var rows = new List<RCell[]>
        {
            new[] { L("품목"), L("규격"), L("수량"), L("단가"), L("금액") },
        };
        var lines = d.ReturnLines.ToList();
        // Up to 12 lines are listed in full. With 13 or more, the first 11 are listed plus one
        // folded row; for example, 15 lines give 11 rows plus "외 4건" with the summed amount.
        foreach (var l in lines.Count > 12 ? lines.Take(11).ToList() : lines)
            rows.Add(new RCell[]
            {
                V(l.Name), V(l.Spec, al: StringAlignment.Center),
                V(l.Qty.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) + (l.Unit.Length > 0 ? " " + l.Unit : ""), al: StringAlignment.Far),
                V(l.Price == 0 ? "" : UiHelpers.Money(l.Price), al: StringAlignment.Far),
                V(UiHelpers.Money(l.Amount), al: StringAlignment.Far),
            });
        if (lines.Count > 12)
        {
            var rest = lines.Skip(11).ToList();
            rows.Add(new RCell[] { V($"외 {rest.Count}건"), V(""), V(""), V(""), V(UiHelpers.Money(rest.Sum(l => l.Amount)), al: StringAlignment.Far) });
        }
        // Pads with blank rows up to three body rows. Zero lines give three blanks, and three or
        // more lines add none.
        for (int i = lines.Count; i < 3; i++) // 보기 좋게 최소 3줄
            rows.Add(new RCell[] { V(""), V(""), V(""), V(""), V("") });
        // The total row spans the first four columns with an empty label. It sums every line,
        // folded ones included, and stays blank when there are no lines.
        rows.Add(new RCell[] { L("", span: 4), V(lines.Count > 0 ? UiHelpers.Money(lines.Sum(l => l.Amount)) : "", al: StringAlignment.Far, bold: true) });

        // Lists every fixed return reason with a checkbox. Only the reason equal to ReturnReason
        // (ordinal string equality) is checked, so an unmatched value leaves all boxes empty.
        string reasonLine = string.Join("    ", ReasonDocData.ReturnReasons.Select(r2 => Box(r2 == d.ReturnReason) + " " + r2));
        return
        [
            Parties("공급받는자 (인계자)", d.Buyer, "공급자 (인수자)", d.Supplier),
            new RHeading("1. 당초 거래"),
            new RTable(Kv4,
            [
                Kv("당초 거래일", Day(d.OriginalTradeDate), "당초 문서", d.DocWord + " " + r.IssueDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " 작성"),
                Kv("승인번호", Or(r.ApprovalNo, "-"), "당초 합계", W(r.SupplyAmount + r.TaxAmount)),
            ]),
            new RHeading("2. 반품 내역"),
            new RTable(Kv4, [Kv("반품일", Day(d.NewWriteDate) + " (수정 작성일자)")]),
            new RSpace(8),
            new RTable([0.34f, 0.15f, 0.16f, 0.15f, 0.20f], rows, HeaderRow: true),
            new RHeading("3. 반품 사유"),
            new RPara(reasonLine, Bold: true),
            new RPara("상세: " + Or(d.ReturnReasonDetail, "-")),
            new RSpace(10),
            new RPara("위 물품이 반품(환입)되어 공급받는자가 공급자에게 돌려주고, 공급자가 이를 인수하였음을 확인합니다."),
            new RSpace(18),
            new RPara(KDate(d.CreatedAt), Center: true),
            new RSpace(8),
            new RSign(
            [
                new RSignParty("인계자 (공급받는자)", d.Buyer.Name, "대표자·담당자", d.Buyer.Rep),
                new RSignParty("인수자 (공급자)", d.Supplier.Name, "대표자·담당자", d.Supplier.Rep),
            ]),
        ];
    }

    static List<RBlock> CancelAgreement(ReasonDocData d)
    {
        var r = d.Original;
        // The original supply plus tax is used as the contract amount, in the original-document
        // line, and as the full negative amount in the issuance sentence.
        decimal total = r.SupplyAmount + r.TaxAmount;
        return
        [
            new RPara($"공급자 {Or(d.Supplier.Name, "(상호)")}(이하 '갑')와 공급받는자 {Or(d.Buyer.Name, "(상호)")}(이하 '을')는 아래 계약을 해제하기로 합의합니다."),
            Parties("을 (공급받는자)", d.Buyer, "갑 (공급자)", d.Supplier),
            new RHeading("1. 원계약"),
            new RTable(Kv4, [Kv("계약일", Day(d.ContractDate), "계약 금액", W(total)), Kv("계약 내용", Or(d.ContractContent, "-"))]),
            new RHeading("2. 계약 해제"),
            new RTable(Kv4, [Kv("해제일", Day(d.NewWriteDate), "해제 범위", "계약 전부"), Kv("해제 사유", Or(d.DetailReason, "-"))]),
            new RSpace(6),
            new RPara("■ 갑과 을은 위 계약에 따른 물건(재화)이 을에게 인도되기 전에 계약 전부를 해제하였음을 확인합니다.", Bold: true),
            new RHeading("3. 당초 문서와 수정 발급"),
            new RTable(Kv4, [Kv("당초 문서", $"{d.DocWord} {r.IssueDate:yyyy-MM-dd} 작성 · 승인번호 {Or(r.ApprovalNo, "-")} · 합계 {W(total)}")]),
            new RPara($"해제일({d.NewWriteDate:yyyy-MM-dd})을 작성일자로 하여 당초 금액 전액(-{W(total)})을 마이너스로 수정{d.DocWord}를 발급합니다."),
            new RHeading("4. 대금 반환"),
            new RTable(Kv4, [Kv("반환 방법", Or(d.RefundMethod, "-")), Kv("내용", Or(d.RefundDetail, "-"))]),
            new RSpace(10),
            new RPara("위 합의를 증명하기 위하여 합의서 2부를 작성하고 서명(날인)한 뒤 각 1부씩 보관합니다."),
            new RSpace(18),
            new RPara(KDate(d.CreatedAt), Center: true),
            new RSpace(8),
            new RSign(
            [
                new RSignParty("갑 (공급자)", d.Supplier.Name, "대표자", d.Supplier.Rep),
                new RSignParty("을 (공급받는자)", d.Buyer.Name, "대표자", d.Buyer.Rep),
            ]),
        ];
    }

    static List<RBlock> PriceChange(ReasonDocData d)
    {
        var r = d.Original;
        // The change reason, or "-", is followed by the trimmed detail after a dash, but only when
        // the detail is not blank.
        string reason = Or(d.ChangeReason, "-") + (d.DetailReason.Trim().Length > 0 ? " — " + d.DetailReason.Trim() : "");
        // "Before" is the original amounts, "after" adds the deltas, and the change row shows the
        // deltas signed. An original supply of 1,000,000 with NewSupply of -100,000 gives an after
        // value of 900,000.
        var rows = new List<RCell[]>
        {
            new[] { L(""), L("단가·금액"), L("공급가액"), L("세액") },
            new RCell[] { L("당초"), V(Or(d.PriceBefore, "-"), al: StringAlignment.Far), V(W(r.SupplyAmount), al: StringAlignment.Far), V(W(r.TaxAmount), al: StringAlignment.Far) },
            new RCell[] { L("변경 후"), V(Or(d.PriceAfter, "-"), al: StringAlignment.Far), V(W(r.SupplyAmount + d.NewSupply), al: StringAlignment.Far), V(W(r.TaxAmount + d.NewTax), al: StringAlignment.Far) },
            new RCell[] { L("변동"), V(""), V(Sw(d.NewSupply), al: StringAlignment.Far, bold: true), V(Sw(d.NewTax), al: StringAlignment.Far, bold: true) },
        };
        return
        [
            new RPara($"공급자 {Or(d.Supplier.Name, "(상호)")}(이하 '갑')와 공급받는자 {Or(d.Buyer.Name, "(상호)")}(이하 '을')는 아래 거래의 공급가액을 변경하기로 합의합니다."),
            Parties("을 (공급받는자)", d.Buyer, "갑 (공급자)", d.Supplier),
            new RHeading("1. 당초 거래와 문서"),
            new RTable(Kv4, [Kv("거래일", Day(d.OriginalTradeDate), "작성일자", Day(r.IssueDate)), Kv("승인번호", Or(r.ApprovalNo, "-"), "품목", ItemsSummary(r))]),
            new RHeading("2. 변동 내용"),
            new RTable(Kv4, [Kv("", reason), Kv("변동일", Day(d.NewWriteDate) + " (수정 작성일자)")]),
            new RSpace(8),
            new RTable([0.22f, 0.22f, 0.30f, 0.26f], rows, HeaderRow: true),
            new RSpace(10),
            new RPara($"갑과 을은 위와 같이 공급가액을 변경하기로 합의하고, 변동일을 작성일자로 하여 늘거나 준 금액만큼 수정{d.DocWord}(공급가액 변동)를 발급합니다."),
            new RSpace(18),
            new RPara(KDate(d.CreatedAt), Center: true),
            new RSpace(8),
            new RSign(
            [
                new RSignParty("갑 (공급자)", d.Supplier.Name, "대표자", d.Supplier.Rep),
                new RSignParty("을 (공급받는자)", d.Buyer.Name, "대표자", d.Buyer.Rep),
            ]),
        ];
    }

    static List<RBlock> ErrorInternal(ReasonDocData d)
    {
        // This record is signed only by the own company: both sign parties use Us.Name, with the
        // manager and then the representative. The checkbox lines reflect SimpleError and
        // NoInvestigation directly.
        var r = d.Original;
        return
        [
            new RPara($"아래 {d.DocWord}의 기재 착오(또는 이중발급)를 확인하고 정정한 내용을 내부 기록으로 남깁니다."),
            new RHeading("1. 관련 문서"),
            new RTable(Kv4,
            [
                Kv("당초 작성일자", Day(r.IssueDate), "당초 승인번호", Or(r.ApprovalNo, "-")),
                Kv("공급받는자", Or(d.Buyer.Name, "-"), "합계", W(r.SupplyAmount + r.TaxAmount)),
                Kv("관련 승인번호", Or(d.RelatedApprovalNos, "-")),
            ]),
            new RHeading("2. 잘못된 내용"),
            new RTable([0.28f, 0.36f, 0.36f],
            [
                new[] { L(""), L(""), L("") },
                new RCell[] { V(Or(d.WrongItem, "-"), al: StringAlignment.Center), V(Or(d.WrongValue, "-")), V(Or(d.RightValue, "-")) },
            ], HeaderRow: true),
            new RHeading("3. 근거와 인식"),
            new RTable(Kv4, [Kv("근거 서류", Or(d.Evidence, "-")), Kv("인식일", Day(d.RecognizedDate), "구분", Box(d.SimpleError) + " 착오   " + Box(!d.SimpleError) + " 착오 외")]),
            new RHeading("4. 조사 통지 확인"),
            new RPara(Box(d.NoInvestigation) + " 세무조사 통지·과세자료 해명안내 통지를 받았거나 세무공무원의 확인이 시작된 건이 아닙니다."),
            new RHeading("5. 수정 발급과 수정신고"),
            new RTable(Kv4, [Kv("수정 사유", $"{ReasonName(d.ModifyCode)} (코드 {d.ModifyCode})", "수정 작성일자", Day(d.NewWriteDate))]),
            new RPara(TaxInvoiceModifyAdvisor.AmendText(d.ModifyCode, r.IssueDate, d.NewWriteDate, d.Today, d.Taxable)),
            new RHeading("6. 상세 경위"),
            new RPara(Or(d.DetailReason, "(적지 않음)"), Boxed: true),
            new RSpace(18),
            new RPara(KDate(d.CreatedAt), Center: true),
            new RSpace(8),
            new RSign(
            [
                new RSignParty("담당자", d.Us.Name, "성명", d.Manager),
                new RSignParty("확인자 (대표)", d.Us.Name, "대표자", d.Us.Rep),
            ]),
        ];
    }
}
