/*
 * Holds the result of one AI scan of a slip, order, photo, registration or business card, and
 * defines the document kinds a scan can ask for. GeminiScanResult carries the document-level
 * values and GeminiScanLine carries one item line each, both read from and written to JSON with
 * System.Text.Json. Lenient converters sit on the fields where a reply may hold a value in an
 * unexpected shape. GeminiScanService maps a text mode to a scan purpose and hands the work to
 * AiVisionService. It also scores how alike two partner names are for the partner picker.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaTec;

/// <summary>
/// Fields marked JsonIgnore with no condition, such as BudgetUnits, are never read from or written
/// to JSON, so they only live in memory during a session.
/// </summary>
internal sealed class GeminiScanResult
{
    public string PartnerName { get; set; } = "";
    /// <summary>예전 손님이름 칸 — 더는 아무 데도 쓰지 않습니다. 예전 분석 기록(ai_raw_json) 읽기 호환용입니다.</summary>
    [JsonIgnore] public string BuyerName { get; set; } = "";
    [JsonIgnore] internal decimal? BudgetUnits { get; set; }
    public string Date { get; set; } = "";
    public string SceneType { get; set; } = "";
    /// <summary>
    /// LocalPartnerId is left out of written JSON while it is 0, and PoOrderId while it is null, so
    /// an unmatched scan stores no partner or order keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public long LocalPartnerId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? PoOrderId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int PoItemsVer { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool PoUnreplied { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool PoMergeReply { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal SupplyTotal { get; set; }
    public decimal VatTotal { get; set; }
    public decimal DepositTotal { get; set; }
    public decimal GrandTotal { get; set; }
    /// <summary>
    /// Kept as a raw JsonElement so any card-region shape can be held without a fixed type.
    /// </summary>
    public JsonElement? CardBox { get; set; }
    public List<GeminiScanLine> Items { get; set; } = new();
    // ── 국세청 사업자등록증 전용 필드 ──────────────────────────────────
    public string BizNo { get; set; } = "";          // "123-45-67890"
    public string Representative { get; set; } = ""; // 대표자
    public string Address { get; set; } = "";         // 사업장 소재지
    public string Phone { get; set; } = "";           // 사업장 전화번호
    public string Email { get; set; } = "";           // 이메일 (없으면 "")
    public string BizType { get; set; } = "";         // 업태
    public string BizItem { get; set; } = "";         // 종목
    // ── 명함 전용 필드 ───────────────────────────────────────────────────
    [JsonConverter(typeof(LenientStringConverter))] public string PersonName { get; set; } = "";  // 명함 이름
    [JsonConverter(typeof(LenientStringConverter))] public string Title { get; set; } = "";      // 직함/직책
    [JsonConverter(typeof(LenientStringConverter))] public string Mobile { get; set; } = "";      // 휴대전화
    [JsonConverter(typeof(LenientStringConverter))] public string Fax { get; set; } = "";         // 팩스
    /// <summary>명함은 백엔드의 명함 필드가 5개뿐이라 남는 정보를 담아 둡니다. (홈페이지·부서 등)</summary>
    public string RawText { get; set; } = "";
    // ── 하이브리드 스캔 실험값 ─────────────────────────────────────────
    /// <summary>주문서 양식을 Gemini가 분류한 값: business | cursive.</summary>
    [JsonConverter(typeof(LenientStringConverter))] public string DocKind { get; set; } = "";
    /// <summary>하이브리드 스캔이 실제로 사용한 실행 경로.</summary>
    public string Provider { get; set; } = "";
    /// <summary>문서 원본 회전각.</summary>
    [JsonConverter(typeof(LenientIntConverter))] public int Rotation { get; set; }
    // ── 판매주문서(영수증) 전용 필드 ───────────────────────────────────
    [JsonConverter(typeof(LenientStringConverter))] public string Time { get; set; } = "";       // 주문 시각 "21:00"
    [JsonConverter(typeof(LenientStringConverter))] public string PayMethod { get; set; } = "";   // 결제수단 "예금" "카드"
    [JsonConverter(typeof(LenientStringConverter))] public string CardCompany { get; set; } = ""; // 카드사 "삼성카드"
    [JsonConverter(typeof(LenientStringConverter))] public string ApprovalNo { get; set; } = "";  // 승인번호
}

/// <summary>
/// Holds one item line from a scan. Nullable quantities keep a value the document did not show
/// apart from a real zero.
/// </summary>
internal sealed class GeminiScanLine
{
    public string RemoteKey { get; set; } = "";
    public string Code { get; set; } = "";
    public string TradeCode { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>백엔드 barcode는 "880..."처럼 문자열입니다. 숫자로 바꾸면 앞자리 0이 사라져 다른 숫자 문자열과 같아질 수 있습니다.</summary>
    public string[] Barcodes { get; set; } = [];
    public string Origin { get; set; } = "";
    public string Spec { get; set; } = "";
    public string Unit { get; set; } = "";
    [JsonConverter(typeof(LenientNullableDecimalConverter))] public decimal? Boxes { get; set; }
    [JsonConverter(typeof(LenientNullableDecimalConverter))] public decimal? Kg { get; set; }
    [JsonConverter(typeof(LenientNullableDecimalConverter))] public decimal? PackQty { get; set; }
    [JsonConverter(typeof(LenientNullableDecimalConverter))] public decimal? Ea { get; set; }
    /// <summary>문서가 알려 준 줄별 VAT. null은 값 없음입니다.</summary>
    [JsonConverter(typeof(LenientNullableNonNegativeDecimalConverter))] public decimal? Vat { get; set; }
    /// <summary>문서의 줄합계 칸에서 읽은 값. 재계산하지 않습니다.</summary>
    [JsonConverter(typeof(LenientNullableDecimalConverter))] public decimal? LineTotal { get; set; }
    /// <summary>
    /// Backing fields let the Quantity, UnitPrice and Amount setters route every assignment,
    /// including JSON reads, through UiHelpers.NormalizeDecimal.
    /// </summary>
    decimal _quantity;
    decimal _unitPrice;
    decimal _amount;

    public bool FromTrade { get; set; }
    public decimal Quantity { get => _quantity; set => _quantity = UiHelpers.NormalizeDecimal(value); }
    public decimal UnitPrice { get => _unitPrice; set => _unitPrice = UiHelpers.NormalizeDecimal(value); }
    public decimal Amount { get => _amount; set => _amount = UiHelpers.NormalizeDecimal(value); }
    public double Confidence { get; set; }
    [JsonConverter(typeof(LenientIntConverter))] public int Page { get; set; }
    public string Memo { get; set; } = "";
    public string Shipper { get; set; } = "";
    public string Store { get; set; } = "";
    // ── 판매주문서(영수증) 전용 필드 ───────────────────────────────────
    public string Section { get; set; } = "";     // 품목 그룹
    /// <summary>
    /// These three fields are left out of written JSON while they are null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? DocVatKind { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public decimal? DocVatTax { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ReplyKey { get; set; }
    public string ExpiryDate { get; set; } = ""; // 유통기한 "YYYY-MM-DD"
    public string MfgDate { get; set; } = "";     // 제조일자 "YYYY-MM-DD"
    public string LotNo { get; set; } = "";       // 로트번호
    // ── 품목→box 배치 제안 ─────────────────────────────────────────────
    public string Barcode { get; set; } = "";     // 제품 바코드
    /// <summary>박스가 놓인 칸 번호들(1,2,3…). 없으면 빈 배열.</summary>
    [JsonConverter(typeof(LenientIntArrayConverter))] public int[] Box { get; set; } = [];
    // ── 이력번호 ────────────────────────────────────────────────────────
    [JsonConverter(typeof(LenientStringConverter))] public string TraceNo { get; set; } = "";    // 12자리 숫자 또는 "-"
    // ── 축산물 전용 필드 ───────────────────────────────────────────────
    [JsonConverter(typeof(LenientStringConverter))] public string Species { get; set; } = "";    // "한우" "육우" "한돈" 등
    [JsonConverter(typeof(LenientStringConverter))] public string Part { get; set; } = "";       // "목심" "등심" "앞다리"
    [JsonConverter(typeof(LenientStringConverter))] public string Grade { get; set; } = "";      // "1++" "1+" "1"
    [JsonConverter(typeof(LenientStringConverter))] public string ChilledFrozen { get; set; } = ""; // "냉장" "냉동"
}

internal static class GeminiScanService
{
    /// <summary>
    /// Any mode other than "sale", "produce" or "product", including null or an empty string, falls
    /// to the purchase-receipt scan.
    /// </summary>
    public static Task<GeminiScanResult> ScanAsync(AppDb db, string imagePath, string mode)
        => AiVisionService.ScanAsync(db, imagePath, mode switch
        {
            "sale" => AiScanPurpose.SaleOrder,
            "produce" => AiScanPurpose.ProducePhoto,
            "product" => AiScanPurpose.PosProduct,
            _ => AiScanPurpose.PurchaseReceipt,
        });

    /// <summary>거래처 선택 화면의 바로가기용 이름 비교. 1.0은 정확히 같은 이름입니다.</summary>
    public static double NameSimilarity(string a, string b)
    {
        // Splits a string into its set of two-character pieces. A one-character string becomes a
        // set holding just itself, so it can still be compared.
        static HashSet<string> Bigrams(string s)
        {
            var bg = new HashSet<string>();
            for (int i = 0; i < s.Length - 1; i++) bg.Add(s.Substring(i, 2));
            if (s.Length == 1) bg.Add(s);
            return bg;
        }
        // Surrounding spaces are dropped first, so " ABC" and "ABC" count as equal and give 1.
        a = a.Trim();
        b = b.Trim();
        if (a.Length == 0 || b.Length == 0) return 0;
        if (a == b) return 1;
        // A name that is a prefix of the other counts as a full match, ignoring case. For example,
        // "Green" against "Green Farm" gives 1.
        if (b.StartsWith(a, StringComparison.OrdinalIgnoreCase) || a.StartsWith(b, StringComparison.OrdinalIgnoreCase)) return 1;
        var ga = Bigrams(a);
        var gb = Bigrams(b);
        if (ga.Count == 0 || gb.Count == 0) return 0;
        // Dice coefficient over the bigram sets. For example, "abcd" has ab, bc, cd and "abce" has
        // ab, bc, ce, so 2 shared pieces give 2*2/(3+3) ≈ 0.67.
        int common = ga.Count(gb.Contains);
        return 2.0 * common / (ga.Count + gb.Count);
    }
}
