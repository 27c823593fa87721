/*
 * Gathers every value a reason document needs (a late-issue notice or a modification reason) from
 * a stored tax invoice record, the issuer profile or company settings, and the partner record.
 * ForLate and ForModify both start from Base, which resolves our party, the partner, the
 * corporation flag and the fiscal end month, and defaults the dates to today. FromRecord chooses
 * between them by the record's ModifyCode and, for a modified record, finds the original first.
 * Derived properties such as Supplier, Buyer, AttachTo and DocNo read Original and Modified. The
 * record types at the end describe body blocks: headings, paragraphs and tables.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;


namespace JalvaTec;

/// <summary>
/// 사유서 만들 값. 문안(<see cref="ReasonDocTexts"/>)과 배치(<see cref="ReasonDocLayout"/>)는 이것만 본다.
/// </summary>
internal sealed class ReasonDocData
{
    /// <summary>
    /// 사유서 종류. 만들기 창, 목록, 편집기가 이 한 값으로 문안·첨부·파일명을 정한다.
    /// 수정세금계산서의 코드(1~6)는 별개로 <see cref="ModifyCode"/>에 남는다.
    /// </summary>
    public ReasonDocKind Kind { get; set; } = ReasonDocKind.LateNotice;

    /// <summary>작성하는 쪽(공급자일 수도, 공급받는 자일 수도 있다).</summary>
    public ReasonParty Us { get; private init; } = new("", "", "", "", "");

    /// <summary>상대방 — 사유서를 받는 쪽.</summary>
    public ReasonParty Partner { get; private init; } = new("", "", "", "", "");

    /// <summary>발행일(오늘).</summary>
    public DateTime Today { get; private init; } = DateTime.Today;

    /// <summary>당사 회계연도 종료월(기본 12).</summary>
    public int FiscalEndMonth { get; private init; } = 12;

    /// <summary>지연발급 사유(화면이 준 값을 그대로).</summary>
    public string LateReason { get; set; } = "";

    /// <summary>수정분 품목.</summary>
    public List<TaxInvoiceItem> NewItems { get; set; } = [];

    public string DetailReason { get; set; } = "";

    /// <summary>환입(반품) 품목.</summary>
    public List<ReturnLine> ReturnLines { get; set; } = [];

    /// <summary>
    /// Defaults take the first entry of the static option lists at the end of the class. Static
    /// fields are initialized before any instance is built, so these defaults are set when an
    /// instance is created.
    /// </summary>
    public string ReturnReason { get; set; } = ReturnReasons[0];
    public string ReturnReasonDetail { get; set; } = "";
    public string ContractContent { get; set; } = "";
    public string RefundMethod { get; set; } = RefundMethods[0];
    public string RefundDetail { get; set; } = "";
    public string ChangeReason { get; set; } = ChangeReasons[0];
    public string PriceBefore { get; set; } = "";
    public string PriceAfter { get; set; } = "";
    public string WrongItem { get; set; } = "";
    public string WrongValue { get; set; } = "";
    public string RightValue { get; set; } = "";
    public string Evidence { get; set; } = "거래명세서·주문 내역";
    public bool SimpleError { get; set; } = true;
    public string RelatedApprovalNos { get; set; } = "";
    public string Manager { get; set; } = "";

    /// <summary>
    /// Only Base calls this constructor. Subtracting the tick remainder truncates to whole seconds,
    /// so 12:00:05.7 becomes 12:00:05, and the DateTimeKind is kept.
    /// </summary>
    private ReasonDocData(TaxInvoiceRecord original)
    {
        Original = original;
        DateTime now = DateTime.Now;
        CreatedAt = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, now.Kind);
    }

    /// <summary>발급분(사유서·확인서를 붙이는 건)·수정분(수정사유서를 붙이는 건).</summary>
    public TaxInvoiceRecord Original { get; }
    /// <summary>
    /// Stays null unless FromRecord was given a modified record.
    /// </summary>
    public TaxInvoiceRecord Modified { get; private set; }

    /// <summary>법인 여부.</summary>
    public bool Corporation { get; private init; }

    /// <summary>작성 일시(초 단위).</summary>
    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// Any tax type other than "면세" counts as taxable, an empty one included.
    /// </summary>
    public bool Taxable => Original.TaxType != "면세";

    /// <summary>종류명(세금계산서/계산서).</summary>
    public string DocWord => Taxable ? "세금계산서" : "계산서";

    /// <summary>당사가 공급자였는지.</summary>
    public bool WeSupply => Original.Direction != "매입";

    /// <summary>
    /// 표지의 공급자/공급받는 자 자리. 발행분 방향을 따른다.
    /// </summary>
    public ReasonParty Supplier => WeSupply ? Us : Partner;
    /// <summary>
    /// Always the opposite side from Supplier.
    /// </summary>
    public ReasonParty Buyer => WeSupply ? Partner : Us;

    /// <summary>사유서를 붙이는 대상 — 수정분이 있으면 수정분, 없으면 발급분.</summary>
    public TaxInvoiceRecord AttachTo => Modified ?? Original;

    /// <summary>
    /// 세금계산서 번호(관리번호). 부착 대상의 관리번호를 쓴다. 아직 관리번호가 없으면 로컬 ID 표기.
    /// </summary>
    public string DocNo
    {
        get
        {
            TaxInvoiceRecord r = AttachTo;
            // A non-blank management key wins. Without one, a saved record with Id 42 shows
            // "ID42", and an unsaved one (Id 0) shows "발행전".
            if (r.MgtKey.Trim().Length > 0) return r.MgtKey.Trim();
            return r.Id > 0 ? $"ID{r.Id}" : "발행전";
        }
    }

    /// <summary>사유서 표제.</summary>
    public string Title => ReasonDocKinds.Title(Kind, Taxable);

    /// <summary>실제 발행일.</summary>
    public DateTime ActualIssueDate { get; set; }

    /// <summary>수정사유(1~6). 0이면 수정사유서가 아니다.</summary>
    public int ModifyCode { get; set; }

    /// <summary>
    /// ForModify sets this to today for codes 1 and 6 and to the new write date for every other
    /// code.
    /// </summary>
    public DateTime ReasonDate { get; set; }

    /// <summary>신규 작성일자(화면의 발행일자).</summary>
    public DateTime NewWriteDate { get; set; }

    /// <summary>신규 공급가액·세액.</summary>
    public decimal NewSupply { get; set; }
    public decimal NewTax { get; set; }

    /// <summary>실제 재화·용역의 공급일자. 원본 작성일자를 기본으로 한다.</summary>
    public DateTime OriginalTradeDate { get; set; }

    /// <summary>계약일자. 원본 작성일자를 기본으로 한다.</summary>
    public DateTime ContractDate { get; set; }

    /// <summary>파악일.</summary>
    public DateTime RecognizedDate { get; set; }

    public bool NoInvestigation { get; set; }

    /// <summary>작성 시각을 초 단위로 고정한다.</summary>
    internal void Stamp(DateTime now) => CreatedAt = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, now.Kind);

    /// <summary>지연발급 사유서.</summary>
    public static ReasonDocData ForLate(
        AppDb db, TaxInvoiceRecord record, string lateReason, DateTime today, DateTime? actualIssueDate = null)
    {
        ReasonDocData x = Base(db, record, today);
        x.Kind = ReasonDocKind.LateNotice;
        // A null reason becomes an empty string, so the text code never sees null.
        x.LateReason = (lateReason ?? "").Trim();
        // The time part is dropped; with no date given, the actual issue date is today.
        x.ActualIssueDate = (actualIssueDate ?? today).Date;   // 지연발급: 실제 발행 = 오늘
        return x;
    }

    /// <summary>수정사유서.</summary>
    public static ReasonDocData ForModify(
        AppDb db, TaxInvoiceRecord org, int code, DateTime newWriteDate, decimal newSupply, decimal newTax,
        IReadOnlyList<TaxInvoiceItem> newItems, IReadOnlyList<decimal> returnQty, DateTime today, string lateReason = "")
    {
        ReasonDocData x = Base(db, org, today);
        x.ModifyCode = code;
        x.NewWriteDate = newWriteDate.Date;
        x.NewSupply = newSupply;
        x.NewTax = newTax;
        // Copies into a new list, so later edits here do not change the caller's list; a null list
        // becomes empty.
        x.NewItems = newItems?.ToList() ?? [];
        x.ReasonDate = code is 1 or 6 ? today.Date : newWriteDate.Date;
        // FromRecord passes null quantities, so return lines then come from the negative items of
        // the new invoice.
        x.ReturnLines = ReturnLinesFrom(org, returnQty, x.NewItems);
        x.LateReason = (lateReason ?? "").Trim();
        x.ActualIssueDate = today.Date;
        // Code 6 pre-fills the wrong-item fields for a duplicate issue; code 1 only preselects the
        // first wrong-item option.
        if (code == 6)
        {
            x.WrongItem = "이중발급";
            x.WrongValue = "같은 거래를 두 번 발급";
            x.RightValue = "1건만 유효(중복분 전액 마이너스)";
        }
        else if (code == 1)
        {
            x.WrongItem = WrongItems[0];
        }
        // Runs last, replacing the LateNotice kind that Base left, with the first kind
        // ReasonDocKinds.Suggest returns for the code.
        x.Kind = ReasonDocKinds.Suggest(code, false)[0];
        return x;
    }

    /// <summary>저장된 건으로 만든다. 수정분이면 원본을 찾아 수정사유서로, 아니면 지연발급 사유서로.</summary>
    public static ReasonDocData FromRecord(AppDb db, TaxInvoiceRecord r, DateTime today)
    {
        // Records with no modification code get a late-issue notice with an empty reason.
        if (r.ModifyCode <= 0) return ForLate(db, r, "", today);
        TaxInvoiceRecord org = FindOriginal(db, r, today);
        // The new date, amounts and items come from the modified record itself.
        ReasonDocData x = ForModify(db, org, r.ModifyCode, r.IssueDate, r.SupplyAmount, r.TaxAmount,
            TaxInvoiceItems.Parse(r.ItemsJson), null, today);
        // Set after ForModify, so AttachTo and DocNo point at the modified record rather than the
        // original.
        x.Modified = r;
        // For codes 1 and 6, the modified record's own approval number is copied as the related
        // approval number.
        if (r.ModifyCode is 1 or 6 && r.ApprovalNo.Trim().Length > 0) x.RelatedApprovalNos = r.ApprovalNo.Trim();
        return x;
    }

    /// <summary>수정분의 원본. 당초 승인번호로 찾고, 없으면 메모의 당초 작성일자로 자리만 채운 건을 만든다.</summary>
    internal static TaxInvoiceRecord FindOriginal(AppDb db, TaxInvoiceRecord r, DateTime today)
    {
        string no = r.OrgApprovalNo.Trim();
        if (no.Length > 0)
        {
            // Searches a window of 20 years either side of today, keeps only unmodified records
            // with the same trimmed approval number, and lists those with a management key first,
            // since true sorts before false when ordering descending.
            TaxInvoiceRecord hit = db.GetTaxInvoices(today.AddYears(-20), today.AddYears(20))
                .Where(x => x.ModifyCode == 0 && x.ApprovalNo.Trim() == no)
                .OrderByDescending(x => x.MgtKey.Length > 0)
                .FirstOrDefault();
            if (hit != null) return hit;
        }
        // Looks in the memo for "당초" followed by a yyyy-MM-dd date.
        Match m = Regex.Match(r.Memo, @"당초 (\d{4}-\d{2}-\d{2})");
        // With no match, or a date that fails to parse, the modified record's own issue date is
        // used.
        DateTime date = m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)
            ? d
            : r.IssueDate;
        // Builds a placeholder with Id 0, zero amounts and no items, copying direction, partner,
        // tax type and issuer from the modified record and keeping the searched approval number.
        return new TaxInvoiceRecord(0, date, r.Direction, r.PartnerName, r.BusinessNumber, 0m, 0m, "발행", "", no,
            false, false, "", r.ClaimType, r.TaxType, "", r.PartnerId, 0, "", "", r.OwnCorp, "");
    }

    private static ReasonDocData Base(AppDb db, TaxInvoiceRecord record, DateTime today)
    {
        IssuerProfile issuer = IssuerProfiles.Find(db, record.OwnCorp);
        bool corporation;
        int fiscalEnd;
        // The main issuer reads the company settings profile; any other issuer uses the
        // corporation flag and fiscal end month from its own profile.
        if (issuer.IsMain)
        {
            (corporation, fiscalEnd) = TaxInvoiceRules.CompanyProfile(db);
        }
        else
        {
            corporation = issuer.IsCorporation;
            fiscalEnd = issuer.FiscalEndMonth;
        }
        DateTime d = today.Date;
        // Every working date starts at today, while the trade and contract dates start at the
        // original's issue date.
        return new ReasonDocData(record)
        {
            Us = IssuerProfiles.ReasonPartyOf(db, record.OwnCorp),
            Partner = PartnerOf(db, record),
            Today = d,
            Corporation = corporation,
            FiscalEndMonth = fiscalEnd,
            ActualIssueDate = d,
            NewWriteDate = d,
            ReasonDate = d,
            RecognizedDate = d,
            OriginalTradeDate = record.IssueDate.Date,
            ContractDate = record.IssueDate.Date,
            ContractContent = $"{ReasonDocLayout.ItemsSummary(record)} 공급 (공급가액 {ReasonDocLayout.W(record.SupplyAmount)}, 세액 {ReasonDocLayout.W(record.TaxAmount)})",
        };
    }

    /// <summary>설정 > 회사의 값.</summary>
    public static ReasonParty CompanyParty(AppDb db) => new(
        db.GetSetting("company.name", "").Trim(),
        InputFormat.BusinessNumber(db.GetSetting("company.business_number", "")),
        db.GetSetting("company.representative", "").Trim(),
        db.GetSetting("company.address", "").Trim(),
        db.GetSetting("company.phone", "").Trim());

    /// <summary>거래처 — 등록된 거래처 정보가 있으면 그것을, 없으면 계산서에 적힌 값을 쓴다.</summary>
    public static ReasonParty PartnerOf(AppDb db, TaxInvoiceRecord r)
    {
        // p is null when the record has no registered partner id.
        Partner p = r.PartnerId > 0 ? db.GetPartner(r.PartnerId) : null;
        TaxInvoiceParty shown = TaxInvoiceRenderer.PartnerParty(db, r);
        // The business number is taken first from the record, then from the registered partner,
        // then from the rendered partner party.
        string bizNo = r.BusinessNumber.Trim().Length > 0 ? r.BusinessNumber : p?.BusinessNumber ?? shown.BizNo;
        // The name always comes from the rendered party; representative and address prefer
        // non-blank registered values; the phone comes only from the registered partner and is
        // empty otherwise.
        return new ReasonParty(
            shown.Name.Trim(),
            InputFormat.BusinessNumber(bizNo),
            (p?.Representative ?? "").Trim().Length > 0 ? p.Representative.Trim() : shown.Rep.Trim(),
            (p?.Address ?? "").Trim().Length > 0 ? p.Address.Trim() : shown.Address.Trim(),
            (p?.Phone ?? "").Trim());
    }

    /// <summary>환입 품목. 반품 수량이 있으면 원본 품목에서 비례로, 없으면 수정분의 마이너스 품목에서.</summary>
    internal static List<ReturnLine> ReturnLinesFrom(TaxInvoiceRecord org, IReadOnlyList<decimal> returnQty, IReadOnlyList<TaxInvoiceItem> newItems)
    {
        List<ReturnLine> lines = [];
        // Only used when at least one quantity is positive; an empty or all-zero list falls
        // through to the negative items.
        if (returnQty != null && returnQty.Any(q => q > 0))
        {
            List<TaxInvoiceItem> items = TaxInvoiceItems.Parse(org.ItemsJson);
            // Quantities pair with the original items by index, and entries beyond the shorter
            // list are ignored.
            for (int i = 0; i < returnQty.Count && i < items.Count; i++)
            {
                decimal qty = returnQty[i];
                if (qty <= 0) continue;
                TaxInvoiceItem it = items[i];
                // The item's supply is scaled by the returned share: returning 4 of 10 items with
                // supply 50000 gives a ratio of 0.4 and a supply of 20000. An item with zero
                // quantity is returned in full.
                decimal ratio = it.Qty > 0 ? qty / it.Qty : 1m;
                // Without a unit price, it is derived from the supply: 10000 over a quantity of 3
                // gives 3333.33, which rounds to 3333.
                decimal price = it.Price != 0 ? it.Price
                    : it.Qty != 0 ? Math.Round(it.Supply / it.Qty, 0, MidpointRounding.AwayFromZero) : 0m;
                lines.Add(new ReturnLine(it.Name, it.Spec, it.Unit, qty, price, Math.Round(it.Supply * ratio, 0, MidpointRounding.AwayFromZero)));
            }
            return lines;
        }
        // Any item with a negative supply or quantity becomes a return line, with quantity, price
        // and supply made positive.
        foreach (TaxInvoiceItem it in newItems.Where(i => i.Supply < 0 || i.Qty < 0))
            lines.Add(new ReturnLine(it.Name, it.Spec, it.Unit, Math.Abs(it.Qty), Math.Abs(it.Price), Math.Abs(it.Supply)));
        return lines;
    }

    /// <summary>
    /// Option lists for the form; entry 0 of each is the default used by the properties and by
    /// ForModify.
    /// </summary>
    public static readonly string[] ReturnReasons = ["품질불량", "오배송", "과잉납품", "기타"];
    public static readonly string[] RefundMethods = ["수령 대금 없음(환급금 없음)", "계좌로 돌려줌", "현금으로 돌려줌", "다음 거래 대금에서 뺌(상계)", "기타"];
    public static readonly string[] ChangeReasons = ["단가 인하(에누리)", "품질·수량 차이로 값을 깎아 줌", "단가 인상", "기타"];
    public static readonly string[] WrongItems = ["공급가액·세액", "품목·수량·단가", "작성일자", "세율(과세·면세)", "공급받는자(사업자번호)", "이중발급", "기타"];
}

/// <summary>사유서 본문의 한 덩어리.</summary>
internal abstract record RBlock;

/// <summary>
/// A section heading inside the body.
/// </summary>
internal sealed record RHeading(string Text) : RBlock;

/// <summary>
/// Paragraph text; every style flag is off unless set.
/// </summary>
internal sealed record RPara(string Text, bool Bold = false, bool Center = false, bool Small = false, bool Boxed = false) : RBlock;

/// <summary>
/// A table cell that spans one column and aligns near unless told otherwise.
/// </summary>
internal sealed record RCell(string Text, bool Label = false, int Span = 1, StringAlignment Align = StringAlignment.Near, bool Bold = false);

/// <summary>
/// Column widths plus rows of cells; HeaderRow flags whether the table has a header row.
/// </summary>
internal sealed record RTable(float[] Widths, List<RCell[]> Rows, bool HeaderRow = false) : RBlock;
