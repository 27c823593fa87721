using System.Drawing;

namespace JalvaTec;

internal sealed record StatementParty(
    string Name = "", string RegNo = "", string Representative = "",
    string Phone = "", string Fax = "", string Address = "",
    string BizType = "", string BizCategory = "");

internal sealed class StatementRenderData
{
    public StatementParty Supplier { get; init; } = new();
    public StatementParty Customer { get; init; } = new();
    public DateTime IssueDate { get; init; } = DateTime.Today;
    public DateTime PrintTime { get; init; } = DateTime.Now;
    public List<TransactionLine> Items { get; init; } = new();

    public string PaidNote { get; init; } = "";
    public bool ShowBalance { get; init; } = true;
    public string PayMethod { get; init; } = "현금";
    public string BankName { get; init; } = "";
    public string AccountNumber { get; init; } = "";
    public string AccountHolder { get; init; } = "";

    public decimal PrevBalance { get; init; }
    public decimal Paid { get; init; }
    public decimal Discount { get; init; }
    public string CustomNotes { get; init; } = "";
    public string AddonTopLine { get; init; } = "";
    public string DayCombinedQtyLine { get; init; } = "";
    public Func<Graphics, Rectangle, bool>? DrawQr { get; init; }
    public string QrLabel { get; init; } = "";
    public string QrCaption { get; init; } = "QR 스캔 → 모바일에서 품목 확인";

    public StampDraw? Stamp { get; init; }
    public StampDraw? ThermalStamp { get; init; }
    public ReceiverSignDraw? ReceiverSign { get; init; }
    public string ProofCode { get; init; } = "";        // 증명코드(있을 때만)
    public string ValidUntil { get; init; } = "";       // 유효기간(있을 때만)

    /// <summary>
    /// Totals are re-summed from Items on each access, and an empty list gives 0.
    /// </summary>
    public decimal GrandTotal => Items.Sum(x => x.Amount);

    public IReadOnlyDictionary<(long, string, decimal, decimal), LineVat>? LineVats { get; init; }
    /// 없으면(실행 취소본 등) LineVats로 돌아간다.
    public IReadOnlyDictionary<TransactionLine, LineVat>? ItemVats { get; init; }

    /// <summary>
    /// When ItemVats is set, LineVats is never consulted, even for a line missing from ItemVats.
    /// </summary>
    public LineVat? VatOf(TransactionLine line)
        => ItemVats != null
            ? (ItemVats.TryGetValue(line, out var v) ? v : null)
            : (LineVats != null && LineVats.TryGetValue(LineVat.KeyOf(line), out var q) ? q : null);

    /// <summary>
    /// Without either VAT map the tax is 0, so SupplyTotal equals GrandTotal.
    /// </summary>
    public decimal TaxTotal => (LineVats != null || ItemVats != null)
        ? Items.Sum(x => VatOf(x)?.Tax ?? 0m)
        : 0m;
    /// <summary>
    /// Amount counts as tax-inclusive: Amount 11000 with Tax 1000 gives supply 10000.
    /// </summary>
    public decimal SupplyTotal => GrandTotal - TaxTotal;
    /// <summary>
    /// Lines whose VAT entry has zero tax do not count, so this is false when every tax is 0.
    /// </summary>
    public bool HasLineTax => (LineVats != null || ItemVats != null) && Items.Any(x =>
    {
        var v = VatOf(x);
        return v != null && v.Tax != 0m;
    });

    /// <summary>
    /// For example, 50000 previous + 30000 total - 5000 discount - 20000 paid = 55000.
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
