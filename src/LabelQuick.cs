/*
 * Keeps a list of label layouts as one JSON setting shared by all computers, and stores each
 * layout's printer and offset separately per computer, keyed by the layout Id. Load fills in
 * per-computer values through ApplyPc, and Save strips them through Shared before writing. ValueOf
 * turns an element's kind into text from LabelQuickValues. Draw renders one label in millimetre
 * coordinates for both Preview and the PrintPage handler of CreateDocument. FitPt and
 * BarcodeBitmap memoise font sizes and barcode bitmaps in locked static dictionaries shared by
 * both paths.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace JalvaTec;

/// <summary>
/// 라벨 직접만들기 — 한 종류의 양식을 그리고 쓰는 한 곳.
///
/// 양식은 요소(글자·업무 값·바코드·칸)들의 위치를 밀리미터로 적은 것이다. 이 양식을
/// 미리보기와 인쇄에 똑같이 그려야 하므로 그리는 코드가 여기 하나뿐이다.
/// </summary>
internal static class LabelQuick
{
    /// <summary>화면 이름(권한 키).</summary>
    public const string PageKey = "label_quick";

    /// <summary>양식 목록(JSON)을 담는 환경값 이름.</summary>
    public const string SettingKey = "labelq.designs";

    /// <summary>창을 마지막으로 쓰던 양식.</summary>
    public const string LastKey = "labelq.last_design";

    /// <summary>
    /// Kind codes are what the JSON stores for each element, so changing a value makes saved
    /// layouts fall through to the empty default in ValueOf.
    /// </summary>
    public const string KText = "text";
    public const string KName = "name";
    public const string KSpec = "spec";
    public const string KOrigin = "origin";
    public const string KPrice = "price";
    public const string KCode = "code";
    public const string KBarcode = "barcode";
    public const string KBarcodeNum = "barcode_num";
    public const string KDate = "date";
    public const string KExpire = "expire";
    public const string KInput = "input";
    public const string KStore = "store";
    public const string KAddress = "address";
    public const string KPhone = "phone";
    public const string KBox = "box";
    public const string KDiscount = "discount";
    public const string KRegular = "regular";
    public const string KPack = "pack";
    public const string KTrace = "trace";
    public const string KInfo = "info";
    public const string KToZip = "to_zip";
    public const string KToAddress = "to_address";
    public const string KToName = "to_name";
    public const string KToPhone = "to_phone";

    /// <summary>환경값 printer_라벨양식.{양식 ID} 에 적는 값 — 프린터장치가 비어 있다는 표시.</summary>
    private const string DefaultPrinterMark = "*";

    /// <summary>
    /// Used for every font Draw and FitPt create, so measuring and drawing always use the same
    /// face.
    /// </summary>
    private const string FontName = "맑은 고딕";

    /// <summary>업무 값 이름 — 편집 창의「값」칸이 이 목록을 보여준다.</summary>
    public static readonly (string Key, string Label)[] Kinds =
    {
        (KText, "고정 글자"),
        (KBox, "사각틀(선만)"),
        (KName, "품목명"), (KSpec, "규격"), (KOrigin, "원산지"), (KPrice, "판매가"),
        (KDiscount, "할인가(오늘 할인 적용)"), (KRegular, "정상가(할인 시 취소선)"),
        (KCode, "품목코드"), (KBarcode, "바코드(막대)"), (KBarcodeNum, "바코드 숫자"),
        (KDate, "제조일(인쇄 시 선택)"), (KPack, "포장일(인쇄 시 선택)"), (KExpire, "소비기한(날짜+며칠)"),
        (KTrace, "이력번호(품목마다 적음)"), (KInfo, "품목 라벨 정보(품목보고번호 등)"),
        (KToZip, "받는 분 우편번호(거래처)"), (KToAddress, "받는 분 주소(거래처)"),
        (KToName, "받는 분 이름(거래처)"), (KToPhone, "받는 분 전화(거래처)"),
        (KInput, "인쇄 시 입력 항목"), (KStore, "우리 상호"), (KAddress, "우리 주소"), (KPhone, "우리 전화"),
    };

    /// <summary>품목을 가진 종류 — 품목별이 아니면 쓰지 않는다.</summary>
    public static readonly HashSet<string> ProductKinds =
        new() { KName, KSpec, KOrigin, KPrice, KCode, KBarcode, KBarcodeNum, KDiscount, KRegular,
                KTrace, KInfo };

    /// <summary>거래처를 가진 종류 — 거래처별이 아니면 쓰지 않는다.</summary>
    public static readonly HashSet<string> PartnerKinds =
        new() { KToZip, KToAddress, KToName, KToPhone };

    /// <summary>제조일·포장일·소비기한에 적는 날짜 형식.</summary>
    public static readonly string[] DateFormats =
        { "yyyy년 MM월 dd일", "yyyy-MM-dd", "yyyy.MM.dd", "yy.MM.dd", "MM월 dd일" };

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>종류 코드에 이름을 붙인다(화면 목록용).</summary>
    public static string KindTitle(string kind) =>
        Kinds.FirstOrDefault(k => k.Key == kind).Label ?? kind;

    // ── 저장 ──────────────────────────────────────────────────

    /// <summary>양식 목록은 하나의 JSON 이다.</summary>
    public static List<LabelQuickDesign> Load(AppDb db)
    {
        // An unset setting comes back as "", which skips straight to the defaults below.
        string raw = db.GetSetting(SettingKey, "");
        if (raw.Trim().Length > 0)
        {
            try
            {
                // A JSON "null" or an empty array also falls through to the defaults, as does a
                // JsonException caught below.
                var list = JsonSerializer.Deserialize<List<LabelQuickDesign>>(raw, Json);
                if (list is { Count: > 0 })
                {
                    foreach (var d in list)
                    {
                        // Elements may be missing from older JSON; later code iterates it without
                        // null checks.
                        d.Elements ??= new List<LabelQuickElement>();
                        // A layout without an Id gets one derived from its name, so PrinterKey and
                        // OffsetKey still have a stable key.
                        if (string.IsNullOrWhiteSpace(d.Id))
                            d.Id = "name:" + d.Name;
                    }
                    // Per-computer printer and offset are applied on both return paths, so callers
                    // never see a design without them.
                    ApplyPc(db, list);
                    return list;
                }
            }
            catch (JsonException) { /* 손상 — 기본안으로 시작한다 */ }
        }
        var defaults = Defaults();
        ApplyPc(db, defaults);
        return defaults;
    }

    // ── 이 PC만 따로 쓰는 값(프린터장치 ㆍ 오프셋) ─────────────
    //
    // 양식은 사무실이 함께 쓰지만 이 둘은 PC마다 다를 수 있다. 그래서 PC의 환경값에 둔다.

    /// <summary>PC 설정 이름 — 키는 양식의 Id(이름을 바꿔도 따라붙는다).</summary>
    public static string PrinterKey(string id) => "printer_라벨양식." + id;
    /// <summary>
    /// Stored next to the printer key as "x,y", as SaveOffset writes and ApplyPc parses.
    /// </summary>
    public static string OffsetKey(string id) => "printer_라벨양식." + id + ".offset";

    /// <summary>PC의 값을 양식에 덮어 쓴다 — 양식 행에 예전 값이 남아 있어도 PC가 이긴다.</summary>
    public static void ApplyPc(AppDb db, IEnumerable<LabelQuickDesign> designs)
    {
        foreach (var d in designs)
        {
            // An empty setting means this computer never chose one, so the design keeps whatever
            // it already had; "*" means the default printer was chosen and maps back to "".
            string printer = db.GetSetting(PrinterKey(d.Id), "");
            if (printer.Length > 0)
                d.Printer = printer == DefaultPrinterMark ? "" : printer;
            // Anything other than exactly two invariant-culture numbers, for example a missing
            // setting or "1,5", leaves the offsets untouched; "1.5,-0.8" sets X 1.5 and Y -0.8.
            string[] off = db.GetSetting(OffsetKey(d.Id), "").Split(',');
            if (off.Length == 2
                && float.TryParse(off[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(off[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                d.OffsetX = x;
                d.OffsetY = y;
            }
        }
    }

    /// <summary>프린터장치 칸에서 고른 값 — "" 는 "이 PC의 기본 프린터"다.</summary>
    public static void SavePrinter(AppDb db, LabelQuickDesign d, string printer)
    {
        d.Printer = printer;
        // "" is written as the marker so that choosing the default printer can be told apart from
        // never having saved a choice, which ApplyPc treats as no value.
        db.SaveSetting(PrinterKey(d.Id), printer.Length == 0 ? DefaultPrinterMark : printer);
    }

    /// <summary>가로·세로 오프셋 칸에서 한 번에 저장 — InvariantCulture(소수점 점).</summary>
    public static void SaveOffset(AppDb db, LabelQuickDesign d) =>
        db.SaveSetting(OffsetKey(d.Id), d.OffsetX.ToString(CultureInfo.InvariantCulture) + ","
                                        + d.OffsetY.ToString(CultureInfo.InvariantCulture));

    /// <summary>양식 Id — 새 양식의 첫 저장 때 한 번 만든다(이름을 바꿔도 둔다).</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Each design goes through Shared, so the shared JSON never carries one computer's printer or
    /// offsets; ToJson below keeps them.
    /// </summary>
    public static void Save(AppDb db, IEnumerable<LabelQuickDesign> designs) =>
        db.SaveSetting(SettingKey, JsonSerializer.Serialize(
            designs.Select(Shared).ToList(), Json));

    /// <summary>받은 목록을 그대로 JSON 으로 적는다.</summary>
    internal static string ToJson(IEnumerable<LabelQuickDesign> designs) =>
        JsonSerializer.Serialize(designs.ToList(), Json);

    /// <summary>JSON 을 양식 목록으로 읽는다. 오류는 부른 곳이 받는다.</summary>
    internal static List<LabelQuickDesign> FromJson(string raw) =>
        JsonSerializer.Deserialize<List<LabelQuickDesign>>(raw, Json) ?? new List<LabelQuickDesign>();

    /// <summary>PC의 값은 환경값으로 딴 데 적고 양식에는 비운다. 오프셋도.</summary>
    private static LabelQuickDesign Shared(LabelQuickDesign d)
    {
        // The per-computer fields are blanked on the result of Clone rather than on d, so the
        // caller's design keeps its printer and offset.
        var one = d.Clone();
        one.Printer = "";
        one.OffsetX = 0;
        one.OffsetY = 0;
        return one;
    }

    // ── 처음 깐 양식 ─────────────────────────────────────────

    /// <summary>
    /// 기본안 — 가격표(50×30), 식품 표시, 우편 주소 A4 16칸.
    /// </summary>
    public static List<LabelQuickDesign> Defaults() => new()
    {
        new LabelQuickDesign
        {
            // Fixed Ids on the defaults keep PrinterKey and OffsetKey the same each time the
            // defaults are rebuilt.
            Id = "default-price", Name = "가격표 50×30", WidthMm = 50, HeightMm = 30,
            Elements =
            {
                // 명칭 — 한 줄, 자리 안에서 글자 크기가 저절로 줄어든다
                new LabelQuickElement { Kind = KName, X = 2, Y = 1.5f, W = 46, H = 7, Align = 1 },
                // 가격 + 뒤따르는 글자 「원」
                new LabelQuickElement { Kind = KPrice, X = 2, Y = 8.5f, W = 38, H = 12, Bold = true, Align = 2 },
                new LabelQuickElement { Kind = KText, Text = "원", X = 40.5f, Y = 12.5f, W = 7.5f, H = 7, Bold = true },
                // 막대 바코드 + 숫자
                new LabelQuickElement { Kind = KBarcode, X = 6, Y = 21, W = 38, H = 5.5f },
                new LabelQuickElement { Kind = KBarcodeNum, X = 6, Y = 26.5f, W = 38, H = 3, Align = 1 },
            },
        },
        FoodLabel(),
        EnvelopeLabel(),
    };

    /// <summary>
    /// 포장식품 표시 기본안(48×58).
    ///
    /// 칸을 한 줄씩 위에서 아래로 쌓고, 마지막에 양식 전체를 감싸는 사각틀을 넣는다.
    /// </summary>
    internal static LabelQuickDesign FoodLabel()
    {
        // Elements are drawn in list order, which is why the outer frame is inserted at index 0 at
        // the end.
        var food = new LabelQuickDesign { Id = "default-food", Name = "식품 표시 48×58", WidthMm = 48, HeightMm = 58 };
        // y is the running top edge; Row and the manual blocks below both advance it.
        float y = 1.5f;
        // 테두리 칸을 한 줄에 왼쪽부터 나란히 놓고 다음 줄로 내려간다
        void Row(float h, (string Kind, string Text, float W, bool Bold)[] cells)
        {
            // Cells in a row sit edge to edge; the first row's widths 6.5+18+5.5+15 add up to 45,
            // the frame width.
            float x = 1.5f;
            foreach (var c in cells)
            {
                food.Elements.Add(new LabelQuickElement { Kind = c.Kind, Text = c.Text, X = x, Y = y,
                    W = c.W, H = h, Border = true, Bold = c.Bold, Align = 1 });
                x += c.W;
            }
            y += h;
        }

        // Empty "text" cells draw only their border, because Draw skips blank text after the
        // border is drawn.
        Row(7.5f, new[] { ("text", "제품명", 6.5f, false), ("name", "", 18f, true),
            ("text", "중량", 5.5f, false), ("spec", "", 15f, true) });
        // Row heights trace y as 1.5, 9 after the first row, then 20.6 after four 2.9 rows, and
        // 24.9 after the 4.3 row.
        Row(2.9f, new[] { ("text", "품목보고번호", 12.2f, false), ("text", "", 32.8f, true) });
        Row(2.9f, new[] { ("text", "성분및함량", 9.8f, false), ("text", "", 18f, true),
            ("text", "유형", 5f, false), ("text", "", 12.2f, true) });
        Row(2.9f, new[] { ("text", "원산지", 7.2f, false), ("origin", "", 10.2f, true),
            ("text", "보관방법", 9.9f, false), ("text", "냉장보관", 17.7f, true) });
        Row(2.9f, new[] { ("text", "소비기한", 7.3f, false), ("text", "제조일로부터 14일", 18.4f, true),
            ("text", "포장재질", 10.5f, false), ("text", "PP.PS", 8.8f, true) });
        // The date cell gets the made date formatted by its DateFormat, which is "yyyy-MM-dd" when
        // blank.
        Row(4.3f, new[] { ("text", "제조일", 9.6f, true), ("date", "", 35.4f, true) });

        // 제조원(같은 칸) — 주소 · 상호 · 전화. 칸: 높이 7.5
        food.Elements.Add(new LabelQuickElement { Kind = KText, Text = "제조원",
            X = 1.5f, Y = y, W = 6.7f, H = 7.5f, Border = true, Align = 1 });
        // This empty bordered cell is the box around the address, store and phone lines placed
        // inside it below.
        food.Elements.Add(new LabelQuickElement { Kind = KText, Text = "",
            X = 8.2f, Y = y, W = 38.3f, H = 7.5f, Border = true });
        food.Elements.Add(new LabelQuickElement { Kind = KAddress, X = 8.7f, Y = y + 0.2f, W = 37.3f, H = 2.4f });
        food.Elements.Add(new LabelQuickElement { Kind = KStore, X = 8.7f, Y = y + 2.6f, W = 37.3f, H = 2.4f });
        // The "T: " prefix appears only when a phone is set, because ValueOf adds prefixes to
        // non-empty values only.
        food.Elements.Add(new LabelQuickElement { Kind = KPhone, Prefix = "T: ", X = 8.7f, Y = y + 5, W = 37.3f, H = 2.3f });
        // y becomes 32.4 here, then 35.3 after the next row.
        y += 7.5f;

        // Two labelled heading cells above the large store name.
        Row(2.9f, new[] { ("text", "반품 또는 교환", 17f, true), ("text", "제조원 및 구입처", 28f, true) });
        // 상호(큰 글씨)와 부정 불량식품 신고 안내
        food.Elements.Add(new LabelQuickElement { Kind = KStore,
            X = 4.5f, Y = y + 2.5f, W = 39f, H = 8.5f, Size = 16, Align = 1 });
        // Placed 12.5 mm below the heading row, under the 8.5 mm store name block that starts at
        // +2.5.
        food.Elements.Add(new LabelQuickElement { Kind = KText, Text = "부정 불량식품 신고는 국번없이 1399",
            X = 2.5f, Y = y + 12.5f, W = 43f, H = 2.6f, Align = 1 });
        // y ends at 50.8, so the frame below is 49.3 mm tall, starting at 1.5.
        y += 15.5f;

        // 양식 전체를 감싸는 사각틀
        food.Elements.Insert(0, new LabelQuickElement { Kind = KText, Text = "",
            X = 1.5f, Y = 1.5f, W = 45f, H = y - 1.5f, Border = true });
        // The frame is first in Elements, so every other element is drawn over it.
        return food;
    }

    /// <summary>
    /// 받는 분 주소 기본안 — A4 16칸 우편물 라벨(99.1×33.9, 2×8, 간격 2.5, 기준점 4.6/12.9).
    ///
    /// (우)+우편번호 / 주소 / … 귀하 / 발신처.
    /// </summary>
    internal static LabelQuickDesign EnvelopeLabel()
    {
        // Sheet is set, so CreateDocument places labels in slots from SlotOrigin and PageCount
        // honours the skip.
        var d = new LabelQuickDesign
        {
            Id = "default-envelope", Name = "우편 주소 A4 16칸",
            WidthMm = 99.1f, HeightMm = 33.9f, Sheet = true,
            Cols = 2, Rows = 8, GapX = 2.5f, MarginLeft = 4.6f, MarginTop = 12.9f,
        };
        // Prefix and suffix vanish on an empty partner field, so a label with no recipient name
        // shows no "귀하".
        d.Elements.AddRange(new[]
        {
            new LabelQuickElement { Kind = KToZip, Prefix = "(우) ", X = 5, Y = 2.5f, W = 40, H = 4.5f, Size = 9 },
            new LabelQuickElement { Kind = KToAddress, X = 5, Y = 7.5f, W = 89, H = 11, Size = 11 },
            new LabelQuickElement { Kind = KToName, Suffix = " 귀하", X = 5, Y = 19.5f, W = 89, H = 8, Size = 15, Bold = true, Align = 2 },
            new LabelQuickElement { Kind = KStore, Prefix = "발신처 ", X = 5, Y = 28, W = 60, H = 4, Size = 7 },
        });
        // Only recipient kinds and the store are used, so each slot needs a partner in
        // LabelQuickValues.To.
        return d;
    }

    // ── 그리기 (mm 좌표 — 미리보기·인쇄가 같은 코드를 쓴다) ────

    /// <summary>요소 한 개의 값. 값이 있으면 접두·접미를 붙인다.</summary>
    public static string ValueOf(LabelQuickElement e, LabelQuickValues v)
    {
        // 고정 글자와 막대 바코드 — 접두·접미를 안 붙인다
        if (e.Kind == KText) return e.Text;
        // The bar kind returns the raw code with no prefix or suffix; KBarcodeNum below gets the
        // same code through the prefix path.
        if (e.Kind == KBarcode) return v.Barcode;
        // Unknown kinds, and kinds whose source is null, produce "", which makes Draw skip the
        // element.
        string s = e.Kind switch
        {
            KName => v.Product?.Name ?? "",
            KSpec => v.Product?.Spec ?? "",
            KOrigin => v.Product?.Origin ?? "",
            KPrice => v.Product is { DefaultSalePrice: not 0 } ? v.Product.DefaultSalePrice.ToString("#,0", CultureInfo.InvariantCulture) : "",
            KCode => v.Product?.Code ?? "",
            KDiscount => HasDiscount(v) ? Money(v.Discounted!.Value) : "",
            KRegular => v.Product is { DefaultSalePrice: not 0 } ? Money(v.Product.DefaultSalePrice) : "",
            KPack => FormatDate(v.Made, e.DateFormat),
            KTrace => v.Trace.Trim(),
            // 받는 분 — 우편번호는 그대로, 주소는 기본+ 상세, 이름은 그대로(접미에 「 귀하」), 전화는 전화·모바일
            KToZip => v.To?.ZipCode.Trim() ?? "",
            KToAddress => v.To is { } t ? (t.Address.Trim() + " " + t.AddressDetail.Trim()).Trim() : "",
            KToName => v.To?.Name.Trim() ?? "",
            KToPhone => v.To is { } tp ? (tp.Phone.Trim().Length > 0 ? tp.Phone.Trim() : tp.Mobile.Trim()) : "",
            // 품목별 정보 — 요소의 글자로 고른 정보 이름의 값
            KInfo => v.Info is not null && v.Info.TryGetValue(e.Text.Trim(), out string? iv) ? iv : "",
            KBox => "",                       // 사각틀 — 그릴 때만 선을 긋는다
            KBarcodeNum => v.Barcode,
            KDate => FormatDate(v.Made, e.DateFormat),
            KExpire => FormatDate(v.Made.AddDays(e.Days), e.DateFormat),
            KInput => v.Inputs.TryGetValue(e.Text.Trim(), out string? iv2) ? iv2 : "",
            KStore => v.Company.Name,
            KAddress => v.Company.Address,
            KPhone => v.Company.Phone,
            _ => ""
        };
        // Prefix and suffix attach only to a non-empty value; for example, with phone "041..." and
        // Prefix "T: " the result is "T: 041...", and with no phone it is "".
        return s.Length == 0 ? "" : e.Prefix + s + e.Suffix;
    }

    /// <summary>할인가가 정상가보다 낮은가 — 할인가 글자 표시 여부·취소선.</summary>
    internal static bool HasDiscount(LabelQuickValues v) =>
        v.Discounted is { } d && v.Product is { } p && d > 0 && d < p.DefaultSalePrice;

    /// <summary>
    /// "#,0" with the invariant culture gives 12000 as "12,000" on any system locale.
    /// </summary>
    private static string Money(decimal v) => v.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Made date for KDate and KPack, and Made plus Days for KExpire; with Days 14 the expiry is
    /// fourteen days after the chosen date.
    /// </summary>
    private static string FormatDate(DateTime d, string fmt)
    {
        // A format string that .NET rejects throws FormatException and falls back to yyyy-MM-dd;
        // Korean characters in DateFormats are copied as literals.
        try { return d.ToString(string.IsNullOrWhiteSpace(fmt) ? "yyyy-MM-dd" : fmt, CultureInfo.InvariantCulture); }
        catch (System.FormatException) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    }

    /// <summary>미리보기용 보기 값 — 보기 품목·오늘 날짜·보기 거래처로 모든 칸을 채운다.</summary>
    public static LabelQuickValues Sample(LabelQuickDesign d, LabelQuickCompany company)
    {
        // Price 12000 with the discounted 9900 below makes HasDiscount true, so previews show both
        // the discount and the struck-out regular price.
        var product = new Product(0, "P0001", "간마늘", "국산", "1kg", "봉",
            DefaultPurchasePrice: 0, DefaultSalePrice: 12000, IsActive: true);
        // 입력 항목은 이름을 그대로 값으로 쓰고, 정보 이름은 라벨 정보의 보기 값을 쓴다.
        return new LabelQuickValues(product, "8801234567893", DateTime.Today,
            Inputs: d.InputNames().ToDictionary(n => n, n => n == "중량" ? "1kg" : n),
            Company: company, Discounted: 9900,
            Trace: "002012345678",
            Info: d.InfoFields().ToDictionary(f => f, LabelInfo.SampleFor, StringComparer.Ordinal),
            To: new Partner(0, PartnerKind.Store, "한빛상회", "", "홍길동", "041-555-1234",
                "충청남도 천안시 동남구 만남로 00", "", true, "", "", "", "", "", "", "",
                "31100", "1층", "", "", "", ""));
    }

    // ── 양식 그림 (Graphics는 호출한 곳에서 mm로 둔 것이어야 한다) ──

    /// <summary>
    /// 양식 한 벌을 그린다 — 미리보기와 인쇄가 모두 이 함수를 쓴다.
    /// 호출한 곳의 좌표는 밀리미터, (0·0)이 라벨의 왼쪽 위이며 `origin`은 그 기준점이다.
    /// </summary>
    public static void Draw(Graphics g, LabelQuickDesign d, LabelQuickValues v, PointF origin)
    {
        // The caller's rendering hint is saved and restored after the loop.
        var hint = g.TextRenderingHint;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        foreach (var e in d.Elements)
        {
            // Width and height are floored at 0.5 mm, so a zero-sized element still gets a visible
            // rectangle.
            var r = new RectangleF(origin.X + e.X, origin.Y + e.Y,
                                   Math.Max(0.5f, e.W), Math.Max(0.5f, e.H));
            // Box pen width is Size/10 mm, so Size 3 draws 0.3 mm lines; Size 0 also gives 0.3 mm,
            // and other bordered elements use 0.25 mm.
            if (e.Border || e.Kind == KBox)
            {
                float px = e.Kind == KBox ? (e.Size > 0 ? e.Size / 10f : 0.3f) : 0.25f;
                using var pen = new Pen(Color.Black, px);
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            }
            // Boxes carry no text, so nothing else is drawn for them.
            if (e.Kind == KBox) continue;
            // The barcode is stretched to fill the element rectangle; there is no padding as there
            // is for text.
            if (e.Kind == KBarcode)
            {
                DrawBarcode(g, v.Barcode, r);
                continue;
            }
            // Values that are empty or only spaces, such as fixed-text cells with blank text, draw
            // nothing beyond their border.
            string text = ValueOf(e, v);
            if (text.Trim().Length == 0) continue;
            // Insets 0.6 mm on each side and 0.3 mm top and bottom; a 46×7 element gives a
            // 44.8×6.4 text area.
            var pad = RectangleF.Inflate(r, -0.6f, -0.3f);
            if (pad.Width <= 0.5f || pad.Height <= 0.5f) continue;
            // The font is created in world units, which equal millimetres on both the preview and
            // the print Graphics, so the point size goes through PtToMm.
            float pt = FitPt(g, text, pad.Size, e.Size, e.Bold);
            using var font = new Font(FontName, PtToMm(pt),
                e.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.World);
            // The same alignment drives DrawString here and the strike-through start below.
            using var fmt = Format(e.Align);
            g.DrawString(text, font, Brushes.Black, pad, fmt);
            // The regular price is struck through only when a real discount exists; without one it
            // prints as a plain price.
            if (e.Kind == KRegular && HasDiscount(v))
            {
                // The measured width places the line under the text's actual extent for near,
                // centre and far alignment.
                var size = g.MeasureString(text, font, pad.Size, fmt);
                float x0 = e.Align switch
                {
                    1 => pad.X + (pad.Width - size.Width) / 2f,
                    2 => pad.Right - size.Width,
                    _ => pad.X,
                };
                // Text is vertically centred by Format, so the pad's middle is the middle of the
                // line.
                float yMid = pad.Y + pad.Height / 2f;
                // font.Size is in millimetres here; 12 pt is about 4.23 mm and gives a 0.35 mm
                // line, never thinner than 0.2 mm.
                using var strike = new Pen(Color.Black, Math.Max(0.2f, font.Size / 12f));
                g.DrawLine(strike, x0, yMid, x0 + size.Width, yMid);
            }
        }
        // Restores the hint saved at the start.
        g.TextRenderingHint = hint;
    }

    /// <summary>pt → mm (1pt = 25.4/72). 라벨은 mm가 단위이므로 변환은 이 한 곳에만 둔다.</summary>
    internal static float PtToMm(float pt) => pt * 25.4f / 72f;

    /// <summary>세로는 칸 높이에 가운데로 맞춘다.</summary>
    private static StringFormat Format(int align)
    {
        // GenericTypographic drops the extra padding GDI+ normally adds, so MeasureString in FitPt
        // matches what DrawString uses.
        var fmt = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = align switch { 1 => StringAlignment.Center, 2 => StringAlignment.Far, _ => StringAlignment.Near },
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.None,
        };
        return fmt;
    }

    /// <summary>칸에 맞는 가장 큰 글씨 크기(pt) — 폭과 높이 맞춤, 단어 중간 줄바꿈은 피한다.</summary>
    internal static float FitPt(Graphics g, string text, SizeF box, float wantPt, bool bold)
    {
        // Without a requested size, the cap is the box height in points up to 120; a 6.4 mm pad
        // gives about 18.1 pt.
        float upper = wantPt > 0 ? wantPt : Math.Min(120, box.Height / 25.4f * 72f);
        // The key rounds the box to tenths of a millimetre, so tiny float differences between
        // preview and print reuse the same entry.
        var key = (text, (int)MathF.Round(box.Width * 10f), (int)MathF.Round(box.Height * 10f), upper, bold);
        // The memo is static and shared by every caller, so each access is locked.
        lock (FitMemo)
        {
            if (FitMemo.TryGetValue(key, out float cached)) return cached;
        }
        // 상한에서 0.5pt씩 줄여 가며 칸에 들어가는 첫 크기를 쓴다. 없으면 3pt.
        using var fmt = Format(0);
        float size = 3;
        // The loop goes from 18.1 down through 17.6, 17.1 and so on, stopping at the first size
        // where the wrapped text fits the height, the width within 0.05 mm, and no word must be
        // split; if none fits, it uses 3 pt.
        for (float pt = upper; pt >= 3f; pt -= 0.5f)
        {
            using var font = new Font(FontName, PtToMm(pt), bold ? FontStyle.Bold : FontStyle.Regular,
                                      GraphicsUnit.World);
            // Measuring with the box width and a very tall limit lets the text wrap, so the
            // returned height is the height of all wrapped lines.
            var size2 = g.MeasureString(text, font, new SizeF(box.Width, 10000f), fmt);
            if (size2.Height <= box.Height && size2.Width <= box.Width + 0.05f && !BreaksWord(g, text, font, box.Width, fmt))
            {
                size = pt;
                break;
            }
        }
        lock (FitMemo)
        {
            // When the memo passes 4000 entries it is emptied rather than trimmed.
            if (FitMemo.Count > 4000) FitMemo.Clear();
            FitMemo[key] = size;
        }
        return size;
    }

    /// <summary>단어 하나가 칸 폭보다 넓어 중간에서 나뉘는가.</summary>
    private static bool BreaksWord(Graphics g, string text, Font font, float width, StringFormat fmt)
    {
        // Words are split only on spaces and line breaks, so an unbroken Korean phrase counts as
        // one word and forces a smaller size instead of a mid-word wrap.
        foreach (string word in text.Split(new[] { ' ', '\n', '\r' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            // Each word is measured with no width limit, so this is its single-line width.
            if (g.MeasureString(word, font, new SizeF(10000, 10000), fmt).Width > width + 0.05f)
                return true;
        }
        return false;
    }

    /// <summary>바코드 글자를 막대 바코드 비트맵으로 — 없거나 그리지 못하면 널.</summary>
    internal static Bitmap? BarcodeBitmap(string code)
    {
        // Trimmed text is both the cache key and what gets encoded, so " 123" and "123" share one
        // bitmap.
        code = code.Trim();
        if (code.Length == 0) return null;
        lock (BarMemo)
        {
            // A cached null is returned too, so a code that failed to render is not tried again
            // until the memo is cleared.
            if (BarMemo.TryGetValue(code, out var hit)) return hit;
        }
        Bitmap? bmp = null;
        try
        {
            // 숫자 13자리 → EAN-13, 숫자 8자리 → EAN-8, 그 밖에는 코드 128(글자·기호도 다)
            var format = code.All(char.IsAsciiDigit) && code.Length == 13 ? BarcodeFormat.EAN_13
                       : code.All(char.IsAsciiDigit) && code.Length == 8 ? BarcodeFormat.EAN_8
                       : BarcodeFormat.CODE_128;
            // If the EAN format renders nothing, the same text is retried as Code 128 before
            // giving up.
            bmp = Render(code, format) ?? (format != BarcodeFormat.CODE_128 ? Render(code, BarcodeFormat.CODE_128) : null);
        }
        catch (Exception) { bmp = null; }
        // The memo keeps the bitmap, and DrawBarcode draws it without disposing it, so the same
        // object is reused across previews and prints.
        lock (BarMemo)
        {
            if (BarMemo.Count > 300) BarMemo.Clear();
            BarMemo[code] = bmp;
        }
        return bmp;
    }

    /// <summary>
    /// Returns null on any failure, which lets BarcodeBitmap fall back to Code 128.
    /// </summary>
    private static Bitmap? Render(string code, BarcodeFormat format)
    {
        try
        {
            // Width 1 asks for the narrowest output, typically one pixel per module, and Margin 0
            // with PureBarcode gives bars only, without quiet zone or digits.
            var writer = new BarcodeWriterPixelData
            {
                Format = format,
                Options = new EncodingOptions { Width = 1, Height = 40, Margin = 0, PureBarcode = true }
            };
            PixelData px = writer.Write(code);
            // The pixel data is copied raw into a 32-bit bitmap, whose rows are exactly Width×4
            // bytes, so a single block copy fills it.
            var bmp = new Bitmap(px.Width, px.Height, PixelFormat.Format32bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, px.Width, px.Height),
                                    ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try { Marshal.Copy(px.Pixels, 0, data.Scan0, px.Pixels.Length); }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Nothing is drawn when the code is empty or cannot be encoded.
    /// </summary>
    private static void DrawBarcode(Graphics g, string code, RectangleF r)
    {
        Bitmap? bmp = BarcodeBitmap(code);
        if (bmp is null) return;
        var mode = g.InterpolationMode;
        var off = g.PixelOffsetMode;
        // Nearest-neighbour keeps bar edges hard when the narrow bitmap is stretched, and the
        // half-pixel offset stops the edge bars from being cut or smeared.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(bmp, r);
        g.InterpolationMode = mode;
        g.PixelOffsetMode = off;
    }

    /// <summary>미리보기 그림 — mm당 픽셀 수로 키운 라벨 한 장과 회색 테두리.</summary>
    public static Bitmap Preview(LabelQuickDesign d, LabelQuickValues v, float pxPerMm, bool border = true)
    {
        // Two spare pixels leave room for the grey border; 50×30 mm at 8 px/mm gives 402×242, and
        // never less than 10×10.
        int w = Math.Max(10, (int)Math.Ceiling(d.WidthMm * pxPerMm) + 2);
        int h = Math.Max(10, (int)Math.Ceiling(d.HeightMm * pxPerMm) + 2);
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // After scaling, one unit is one millimetre, so Draw can use the same coordinates as
        // printing.
        g.ScaleTransform(pxPerMm, pxPerMm);
        Draw(g, d, v, PointF.Empty);
        // A pen of 1/pxPerMm mm comes out one pixel wide after the scale.
        using var edge = new Pen(Color.FromArgb(0x99, 0x99, 0x99), 1f / pxPerMm);
        if (border) g.DrawRectangle(edge, 0, 0, d.WidthMm, d.HeightMm);
        // The caller owns and must dispose the returned bitmap.
        return bmp;
    }

    /// <summary>
    /// 인쇄 문서 — 롤 양식은 라벨 한 장 크기의 용지, 시트 양식은 한 장에 여러 칸.
    /// 시트의 시작 칸(skip)은 첫 장에만 건너뛴다.
    /// </summary>
    public static PrintDocument CreateDocument(LabelQuickDesign d, IReadOnlyList<LabelQuickValues> labels, int skip = 0)
    {
        // With a blank printer the document keeps the system default printer.
        var doc = new PrintDocument { DocumentName = "바로장부 라벨 " + d.Name };
        if (d.Printer.Trim().Length > 0)
            doc.PrinterSettings.PrinterName = d.Printer;
        if (!d.Sheet)
        {
            // A roll layout prints one label per page on a custom paper size converted to
            // hundredths of an inch.
            var roll = d.RollPageMm;
            var paper = new PaperSize("바로장부 라벨", MmToHundredth(roll.Width), MmToHundredth(roll.Height));
            doc.DefaultPageSettings.PaperSize = paper;
            doc.DefaultPageSettings.Landscape = false;
            // Skipping slots only makes sense on sheets, so roll layouts ignore the requested
            // skip.
            skip = 0;
        }
        // Margins are zero and OriginAtMargins is false, so the Graphics origin is the
        // printable-area corner; the hard margins are subtracted below.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.OriginAtMargins = false;
        // 한 장의 칸 수
        int per = d.PerPage;
        // Skip is kept between 0 and per-1, so at least one slot on the first page is used.
        skip = Math.Clamp(skip, 0, per - 1);
        int index = 0;
        bool firstPage = true;
        // Counters reset at each BeginPrint, so the same document can be printed again, for
        // example after a print preview, and still start from the first label and the skipped
        // slot.
        doc.BeginPrint += (_, _) => { index = 0; firstPage = true; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Millimeter;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // 인쇄기가 두는 여백만큼 되돌려 실제 용지 원점에 맞춘다
            float ox = e.PageSettings!.HardMarginX * 0.254f;
            float oy = e.PageSettings!.HardMarginY * 0.254f;
            // 시작 칸은 첫 장에만 건너뛴다
            int start = firstPage ? skip : 0;
            firstPage = false;
            // With 16 slots, skip 5 and 20 labels, page one fills slots 5 to 15 with 11 labels and
            // page two takes the remaining 9 from slot 0.
            for (int i = start; i < per && index < labels.Count; i++)
            {
                var origin = d.SlotOrigin(i);
                // The per-computer offset moves every slot by the same amount to correct printer
                // alignment.
                // Each label goes on as a 300 dpi picture without the grey edge: Mono's printer
                // Graphics places text wrongly in millimetre page units, pictures it places right.
                using var picture = Preview(d, labels[index], 300f / 25.4f, false);
                g.DrawImage(picture, new RectangleF(origin.X + d.OffsetX - ox, origin.Y + d.OffsetY - oy,
                    picture.Width * 25.4f / 300f, picture.Height * 25.4f / 300f));
                index++;
            }
            // Printing continues until every entry in labels has been drawn once.
            e.HasMorePages = index < labels.Count;
        };
        return doc;
    }

    /// <summary>수효 N장을 인쇄하려면 몇 장이 필요한가 — 시트 양식은 시작 칸을 더해 나눈다.</summary>
    public static int PageCount(LabelQuickDesign d, int count, int skip = 0)
    {
        // Zero or negative counts need no pages.
        if (count <= 0) return 0;
        int per = d.PerPage;
        // The clamp matches CreateDocument, and roll layouts ignore skip, so the count equals the
        // pages actually printed.
        int start = d.Sheet ? Math.Clamp(skip, 0, per - 1) : 0;
        // Ceiling division: 20 labels, skip 5 and 16 per page give (20+5+15)/16 = 2.
        return (count + start + per - 1) / per;
    }

    /// <summary>0.01인치 단위 — PaperSize와 Margins가 쓰는 단위</summary>
    private static int MmToHundredth(float mm) => (int)Math.Round(mm / 0.254f);

    // ── 계산 결과 모음 — 미리보기·인쇄가 함께 쓰는 것 ─────

    /// <summary>글자·칸 크기별 맞춘 글씨 크기 모음.</summary>
    private static readonly Dictionary<(string Text, int WMm, int HMm, float Upper, bool Bold), float>
        FitMemo = new();

    /// <summary>바코드 비트맵 모음 — 바코드 글자당 한 번만 만든다.</summary>
    private static readonly Dictionary<string, Bitmap?> BarMemo = new();
}
