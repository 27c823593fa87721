/*
 * Holds everything needed to render one transaction statement: the two parties, item lines,
 * payment and balance fields, optional drawing callbacks, and VAT lookups for each line. The
 * totals are computed again from Items on every read, so they stay in step with later edits to the
 * list. PortraitOptions carries the layout choices for the portrait form.
 */
using System.Drawing;

namespace JalvaTec;

internal sealed record StatementParty(
    string Name = "", string RegNo = "", string Representative = "",
    string Phone = "", string Fax = "", string Address = "",
    string BizType = "", string BizCategory = "");

internal sealed class StatementRenderData
{
    public StatementParty Supplier { get; set; } = new();
    public StatementParty Customer { get; set; } = new();
    public DateTime IssueDate { get; set; } = DateTime.Today;
    public DateTime PrintTime { get; set; } = DateTime.Now;
    public List<TransactionLine> Items { get; set; } = new();

    public string PaidNote { get; set; } = "";
    public bool ShowBalance { get; set; } = true;
    public string PayMethod { get; set; } = "현금";
    public string BankName { get; set; } = "";
    public string AccountNumber { get; set; } = "";
    public string AccountHolder { get; set; } = "";

    public decimal PrevBalance { get; set; }
    public decimal Paid { get; set; }
    public decimal Discount { get; set; }
    public string CustomNotes { get; set; } = "";
    public string AddonTopLine { get; set; } = "";
    public string DayCombinedQtyLine { get; set; } = "";
    public Func<Graphics, Rectangle, bool>? DrawQr { get; set; }
    public string QrLabel { get; set; } = "";
    public string QrCaption { get; set; } = "QR 스캔 → 모바일에서 품목 확인";

    public StampDraw? Stamp { get; set; }
    public StampDraw? ThermalStamp { get; set; }
    public ReceiverSignDraw? ReceiverSign { get; set; }
    public string ProofCode { get; set; } = "";        // 증명코드(있을 때만)
    public string ValidUntil { get; set; } = "";       // 유효기간(있을 때만)

    /// <summary>
    /// Amount is the VAT-inclusive figure, because SupplyTotal is derived by subtracting tax from
    /// this sum.
    /// </summary>
    public decimal GrandTotal => Items.Sum(x => x.Amount);

    public IReadOnlyDictionary<(long, string, decimal, decimal), LineVat>? LineVats { get; set; }
    /// 없으면(실행 취소본 등) LineVats로 돌아간다.
    public IReadOnlyDictionary<TransactionLine, LineVat>? ItemVats { get; set; }

    /// <summary>
    /// When ItemVats is set it is the only source, so a line missing from it gets null with no
    /// fallback to LineVats. LineVats is looked up by the key that LineVat.KeyOf builds.
    /// </summary>
    public LineVat? VatOf(TransactionLine line)
        => ItemVats != null
            ? (ItemVats.TryGetValue(line, out var v) ? v : null)
            : (LineVats != null && LineVats.TryGetValue(LineVat.KeyOf(line), out var q) ? q : null);

    /// <summary>
    /// When neither dictionary is set, tax is zero and SupplyTotal equals GrandTotal. For example,
    /// a line of 11000 carrying tax of 1000 gives a supply of 10000.
    /// </summary>
    public decimal TaxTotal => (LineVats != null || ItemVats != null)
        ? Items.Sum(x => VatOf(x)?.Tax ?? 0m)
        : 0m;
    public decimal SupplyTotal => GrandTotal - TaxTotal;
    /// <summary>
    /// A dictionary whose taxes are all zero still yields false.
    /// </summary>
    public bool HasLineTax => (LineVats != null || ItemVats != null) && Items.Any(x =>
    {
        var v = VatOf(x);
        return v != null && v.Tax != 0m;
    });

    /// <summary>
    /// Example: a previous balance of 50000 plus 30000 in sales, minus a discount of 2000 and
    /// payments of 20000, gives 58000.
    /// </summary>
    public decimal FinalBalance => PrevBalance + GrandTotal - Discount - Paid;
    public decimal TotalQty => Items.Sum(x => x.Quantity);
}

/// 세로 인쇄 공식 틀이 필요한 배율·줄격·도장·보관줄·모바일QR 선택지.
internal sealed record PortraitOptions(
    float Scale,
    bool CompactAccount = false,
    bool CustomerSimple = false,
    float SupplierWidthRatio = 0.5f,
    string? RetentionLabel = null,
    int MinRows = 26,
    LegibleSizes? Legible = null,
    int TargetRows = 0,
    bool FooterQr = false,
    int RowsLess = 0,
    bool ReturnSlip = false);
