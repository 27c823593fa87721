/*
 * Picks an AI vision provider from stored settings and sends every scan through one guarded path.
 * It also builds the prompt text and compact JSON schema for each scan purpose. ScanAsync and
 * ScanTextAsync both pass into RunAsync, which resolves the provider, checks consent, waits on a
 * shared gate, reserves usage units and checks them for paid providers, then logs each success or
 * failure to the database. Failures are re-thrown, and messages about spent credits or rate limits
 * are turned into plainer exceptions. BuildPrompt joins the rule constants below with a schema
 * string chosen by purpose.
 */
using System.Diagnostics;

namespace JalvaTec;

/// <summary>
/// AI 판독 공급자 선택과 호출을 한곳에서 한다. 공급자는 설정으로 고른다 — gemini(Gemini API를
/// 이 PC에서 직접 호출)·central(중앙 서버가 대신 호출)·offline·auto(자체 API 키가
/// 있으면 gemini, 없는데 중앙 서버가 연결돼 있거나 라이선스 키가 있으면 central, 아니면 offline).
/// </summary>
internal static partial class AiVisionService
{
    /// <summary>
    /// Shown to the user when IsCreditsDepleted matches a failure message; RunAsync wraps it in an
    /// AiServiceException of kind Credits and keeps the original exception as the inner one.
    /// </summary>
    internal const string CreditsDepletedMessage =
        "이 PC 환경설정에 넣어 둔 Gemini API 키의 선불 잔액이 떨어져 AI가 읽지 못했습니다. 기다려도 풀리지 않습니다.\n\n" +
        "· 그 키의 구글 계정에서 충전하거나\n" +
        "· 환경설정에서 Gemini API 키를 비우고 AI 공급자를 자동으로 두면 회사 서버 AI로 읽습니다.\n\n" +
        "AI를 쓰지 않는 입력은 그대로 됩니다.";

    /// <summary>
    /// The rule fragments below are plain prompt text that BuildPrompt joins together. Each one
    /// ends in a space so the joined sentences stay apart. BoxRule asks for 0–1000 integer boxes in
    /// [ymin,xmin,ymax,xmax] order on the unrotated image, which fills the box and page fields of
    /// itemTail.
    /// </summary>
    internal const string BoxRule =
        "각 품목 줄마다 사진에서 그 줄 전체(품목명부터 금액까지)를 감싸는 상자를 box=[ymin,xmin,ymax,xmax]로, " +
        "이미지 왼쪽 위를 0으로 한 0~1000 정수로 적으세요(사진을 돌리지 말고 받은 그대로의 좌표). " +
        "여러 장이면 page에 몇 번째 장인지 적으세요. 모르면 빈 배열. ";

    internal const string SaleSheetRule =
        "수량 칸이 매장별로 둘 이상이면(예: 품명 | 베리 | 더베리 — 발주서 한 장으로 두 매장이 주문) " +
        "각 품목의 store에 수량이 적힌 칸의 머리글(매장 이름)을 그대로 적고, 한 품목이 두 칸 모두에 수량이 있으면 매장마다 한 줄씩 따로 적으세요. " +
        "수량 칸이 하나면 store는 빈 문자열. " +
        "발주서가 양식·중식·일식·한식·직원식당 같은 구역으로 나뉘어 있으면 각 품목의 section에 그 구역 제목을 적고, 구역이 다르면 같은 품목이라도 더하지 말고 따로 적으세요. 구역 제목 자체는 품목으로 적지 마세요. " +
        "partnerName은 발주서를 보낸 곳(발신)입니다. date는 입고일(납품일)이 있으면 입고일, 없으면 발주일(YYYY-MM-DD). ";

    internal const string SupplierRule =
        "명세서에는 상호가 둘 있습니다: 공급자(파는 쪽)와 공급받는자(사는 쪽 = 우리 가게). " +
        "partnerName은 공급자 상호입니다. bizNo = 공급자(파는 쪽) 사업자등록번호, 000-00-00000 형식. 공급받는자(사는 쪽) 번호는 넣지 마세요. " +
        "representative(대표자)·address(주소)·bizType(업태)·bizItem(종목)도 공급자 칸에서 읽고, 없으면 빈 문자열. ";

    /// <summary>
    /// ShipperRule ends with AuctionRule and AuctionSheetRule, so every prompt that includes
    /// ShipperRule also carries both auction-sheet rules.
    /// </summary>
    internal const string ShipperRule =
        "표에 출하주·출하자·생산자 칸이 있으면 그 줄의 이름을 shipper에 적으세요(공판장·경매 낙찰내역에 많습니다). 없으면 빈 문자열. 출하자 이름을 memo에 또 적지 마세요. " +
        "규격 칸에 '홍길동-35내'·'이영희-5수'·'최철수3*4'처럼 사람 이름이 붙어 있으면 이름은 shipper에, 나머지(35내·5수·3*4)만 spec에 적으세요. " +
        "'황제타이-L'·'조생-2S' 같은 품종·등급 이름은 spec 그대로. " +
        AuctionRule + AuctionSheetRule;

    internal const string AuctionSheetRule =
        "도매시장 '낙찰명세서'(원표·출하주명·생산자·품종·중량·등급·과수·거래량·단가·판매대금·파레트 표, 예 천안청과)이면: " +
        "날짜 = 판매일자(출력일자 아님), partnerName = 종이에 인쇄된 도매시장 법인 이름(안 보이면 빈 문자열), " +
        "name = 품종 칸 그대로(예 배추(망배추), 갓(홍갓)), quantity = 거래량, unitPrice = 단가, amount = 판매대금, " +
        "spec = 중량 숫자에 kg(예 12.0 → 12kg), shipper = 출하주명과 생산자가 같으면 하나, 다르면 '출하주명 / 생산자'(예 한들영농조합 / 김철민). " +
        "원표 번호가 같고 출하주명·생산자·품종 칸이 빈 줄은 바로 위 줄과 같은 물건이니 그 값을 그대로 이어 적으세요. " +
        "memo = 등급(등급이 . 이면 빼기, 예 '등급 1'), 과수가 있으면 '52과', '원표 2005', 파레트 칸에 회사(AJU·KPP)와 개수가 있으면 'AJU 1'처럼 — 있는 것만 ' · '로 이어 적으세요. " +
        "전일 미수 잔액·금일 구입액·미수금 잔액·한도 초과액·입금·미수잔액·월매입액·[합계] 줄과 맨 아래 'KPP : 0 AJU : 2' 줄은 품목이 아닙니다. ";

    internal const string AuctionRule =
        "공판장 '중도매인별 낙찰내역'(원표No·품목명·출하주·중량·등급·수량·단가·금액 표)이면: 공급자(파는 곳) = 사무소 칸의 공판장 이름(앞 숫자 코드는 빼고, 예 천안농협공판장), " +
        "받는 곳 = 거래인(중도매인) 이름, 날짜 = 낙찰 날짜(출력시간 아님), 수량·단가·금액은 그 칸 그대로, 출하주는 shipper(숫자만 적혀 있어도 그대로). " +
        "원표No·묶음·과수·관단가·용기·메모 칸은 적지 말고, [합계]·전일회수원금·전일회수이자·전일잔액·미수총액 줄은 품목이 아닙니다. ";

    internal const string BarcodeRule =
        "barcode에는 상품 포장의 바코드 숫자(8·12·13·14자리)만 적으세요. 공판장·경매의 품명번호(예 1011-20)나 가게 품목코드는 barcode가 아닙니다. ";

    /// <summary>
    /// Defines the docKind values and the per-line meat fields listed in feedItem. traceNo is asked
    /// for as a string so leading zeros are kept.
    /// </summary>
    internal const string MeatRule =
        "docKind = 서류 종류: 'meat_invoice'(고기·닭·오리 거래명세서), 'purchase_slip'(그 밖의 매입 명세서·영수증), 'supply_receipt'(포장재·비품·소모품), " +
        "'ledger_page'(손글씨 장부), 'grade_cert'(등급판정확인서·도축검사증명서 — 금액 없음, items 빈 배열), 'other'. " +
        "meat_invoice이면 줄마다 traceNo(이력번호·묶음번호·개체식별번호를 보이는 글자 그대로 문자열로, 앞의 0 유지, 글자를 고치거나 추측하지 말 것), " +
        "species(소·돼지·닭·오리·기타), part(부위), grade(등급), chilledFrozen(냉장/냉동), boxes(박스 수, 모르면 null), kg(중량·거래량 kg, 모르면 null)를 적으세요. " +
        "마리·봉·개 수량은 quantity와 unit에 두고 kg으로 바꾸지 마세요. 규격의 1kg 같은 글은 kg 칸이 아닙니다. " +
        "같은 품목이라도 이력번호가 다르면 줄을 합치지 말고 따로 적으세요. 한 줄은 이력번호 하나입니다. " +
        "잔액·전미수·현미수·총미수·누계 줄은 품목이 아니고 금액에 넣지 마세요(당일 합계만 이 거래). " +
        "날짜는 인쇄 시각이 아니라 거래일. 여러 장이면 장마다 찍힌 소계를 품목으로 적지 말고 grandTotal은 최종 합계 한 번만. ";

    /// <summary>
    /// quantity stays the BOX count and is not multiplied out. For example, 3 boxes with spec
    /// '500*24' gives quantity 3, boxes 3 and packQty 24, with ea null when its column is empty.
    /// </summary>
    internal const string PackRule =
        "공산품·주류 명세서에 BOX(박스)·EA(낱개) 칸이 따로 있고 총수량 칸이 없으면: quantity = BOX 칸 숫자 그대로(입수를 곱하지 마세요), " +
        "boxes = BOX 수, ea = EA 칸 낱개 수(비었으면 null), packQty = 용량/입수·규격 칸에서 한 박스에 든 낱개 수(예 '640ml*20' → 20, '360ml*6*4' → 24, '5L*2' → 2, '500*24' → 24, 모르면 null). " +
        "BOX가 비고 EA만 있으면 quantity = EA 수, boxes = null. 총수량 칸이 있으면 quantity = 총수량이고 boxes·ea·packQty는 null. " +
        "줄마다 부가세 칸이 있으면 vat = 그 줄 부가세(0원으로 적혀 있으면 0, 칸이 비었거나 못 읽으면 null), " +
        "합계 칸(공급가+부가세+보증금)이 있으면 lineTotal = 그 줄 합계(없으면 null). ";

    /// <summary>
    /// 설정 ai.provider에 따라 공급자를 고른다. auto: 자체 키(gemini.api_key)가 있으면 Gemini,
    /// 이 PC에 자체 키가 없는데 중앙 서버가 연결돼 있거나 라이선스 키가 있으면 중앙,
    /// 둘 다 없으면 오프라인.
    /// </summary>
    public static IAiVisionProvider ResolveProvider(AppDb db)
    {
        // The mode is trimmed and lowercased, so " Gemini" matches "gemini". Any value not listed,
        // including the default "auto", falls into the auto branch.
        string mode = db.GetSetting("ai.provider", "auto").Trim().ToLowerInvariant();
        bool hasOwnKey = !string.IsNullOrWhiteSpace(db.GetSetting("gemini.api_key", ""));
        // The central server counts only when the flag is exactly "1" and the effective secret is
        // non-empty.
        bool central = db.GetSetting("central.enabled", "") == "1"
                       && CentralPublisher.EffectiveSecret(db).Secret.Length > 0;
        bool licensed = !string.IsNullOrWhiteSpace(db.GetSetting("license.key", ""));
        // The explicit modes ignore key and connection checks. In auto, an own key wins even when
        // central is set up. For example, with no own key, central disabled and a license key
        // present, the result is central.
        return mode switch
        {
            "offline" => new OfflineVisionProvider(),
            "gemini" => new GeminiVisionProvider(),
            "central" => new CentralVisionProvider(),
            _ => hasOwnKey ? new GeminiVisionProvider()
                : (central || licensed) ? new CentralVisionProvider()
                : new OfflineVisionProvider(),
        };
    }

    /// <summary>
    /// The image path also serves as the source label in the usage log.
    /// </summary>
    public static Task<GeminiScanResult> ScanAsync(AppDb db, string imagePath, AiScanPurpose purpose) =>
        RunAsync(db, purpose, imagePath, p => p.ScanAsync(db, imagePath, purpose));

    /// <summary>
    /// Text scans log a fixed label rather than the text itself.
    /// </summary>
    public static Task<GeminiScanResult> ScanTextAsync(AppDb db, string text, AiScanPurpose purpose) =>
        RunAsync(db, purpose, "(텍스트)", p => p.ScanTextAsync(db, text, purpose));

    /// <summary>
    /// run receives the resolved provider, so callers pick which provider method runs but not which
    /// provider.
    /// </summary>
    internal static async Task<GeminiScanResult> RunAsync(
        AppDb db, AiScanPurpose purpose, string source, Func<IAiVisionProvider, Task<GeminiScanResult>> run)
    {
        // The provider is resolved again on every call, so a changed setting takes effect on the
        // next scan.
        var provider = ResolveProvider(db);
        // Consent is checked before waiting on the gate, so a refused call throws without taking a
        // slot.
        EnsureConsent(db, provider);
        // WaitAsync comes before the try, and Release in the finally pairs with it. A failed
        // reservation, budget check or scan therefore never leaves the gate held.
        var gate = AiUsagePolicy.Gate(db);
        await gate.WaitAsync();
        try
        {
            // Units are reserved before the call. Ensure runs only for paid providers and sits
            // outside the inner try, so if it throws, nothing is logged.
            decimal units = AiUsagePolicy.ReserveUnits(db, provider);
            if (provider.IsPaid) AiUsagePolicy.Ensure(db, units);
            var sw = Stopwatch.StartNew();
            try
            {
                var result = await run(provider);
                // The provider name is written onto the result whatever the provider set itself.
                result.Provider = provider.Name;
                // The log prefers the units the result reports and falls back to the reserved
                // amount.
                db.LogAiUsage(provider.Name, purpose.ToString(), source, true, sw.ElapsedMilliseconds, provider.IsPaid, "", result.BudgetUnits ?? units);
                return result;
            }
            catch (Exception ex)
            {
                // The failure is logged first, with the message cut to 300 characters and the
                // reserved units. Only then is the error reclassified.
                db.LogAiUsage(provider.Name, purpose.ToString(), source, false, sw.ElapsedMilliseconds, provider.IsPaid, Truncate(ex.Message, 300), units);
                // Credits are checked before the 429 test, so a message that matches both is
                // reported as spent credits.
                if (IsCreditsDepleted(ex.Message))
                    throw new AiServiceException(AiServiceErrorKind.Credits, CreditsDepletedMessage, ex);
                // Any message containing "429" or, case-insensitively, RESOURCE_EXHAUSTED becomes
                // an InvalidOperationException. It carries the original message and keeps the
                // original exception as the inner one.
                if (ex.Message.Contains("429") || ex.Message.Contains("RESOURCE_EXHAUSTED", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("AI 제공사의 사용 한도에 도달했습니다. 잠시 후 다시 시도하세요. 텍스트 붙여넣기와 직접 입력은 무료입니다.\n"
                        + ex.Message, ex);
                // A plain rethrow keeps the original exception type and stack trace.
                throw;
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Matches either the exact ordinal text for a 402 call failure or, ignoring case, "prepayment
    /// credits".
    /// </summary>
    internal static bool IsCreditsDepleted(string message) =>
        message.Contains("Gemini 호출 실패: 402", StringComparison.Ordinal)
        || message.Contains("prepayment credits", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the central provider needs consent; Gemini and offline scans skip the check.
    /// </summary>
    private static void EnsureConsent(AppDb db, IAiVisionProvider provider)
    {
        if (provider is CentralVisionProvider && AiConsent.Required(db) && !AiConsent.Granted(db))
            throw new AiConsentRequiredException();
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair at the cut point can be split.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max);

    /// <summary>
    /// Schemas are built from shared pieces. simpleHead opens the root object, itemHead opens the
    /// items array and the first item object, and itemTail closes the item, the array and the root.
    /// For example, saleSchema is simpleHead, then store and section, then itemTail.
    /// </summary>
    public static string BuildPrompt(AiScanPurpose purpose)
    {
        const string totals = "supplyTotal:number,vatTotal:number,depositTotal:number,grandTotal:number,";
        const string itemHead = "items:[{name:string,origin:string,spec:string,unit:string,quantity:number,unitPrice:number,amount:number,memo:string";
        const string itemTail = ",confidence:number,expiryDate:string,mfgDate:string,lotNo:string,barcode:string,box:number[],page:number}]}";
        const string feedItem = ",shipper:string,traceNo:string,species:string,part:string,grade:string,chilledFrozen:string,boxes:number|null,kg:number|null"
            + ",packQty:number|null,ea:number|null,vat:number|null,lineTotal:number|null";
        // simpleHead already contains totals, so every schema built from it asks for the four
        // total fields.
        const string simpleHead = "{partnerName:string,date:string,totalAmount:number,sceneType:string," + totals + itemHead;

        const string productSchema = simpleHead + itemTail;
        const string saleSchema = simpleHead + ",store:string,section:string" + itemTail;
        const string produceSchema = simpleHead + ",shipper:string" + itemTail;

        // Adds supplier identity fields, docKind and rotation, plus the totals and the feedItem
        // meat and pack fields used by MeatRule and PackRule.
        const string generalFeedSchema =
            "{partnerName:string,bizNo:string,representative:string,address:string,bizType:string,bizItem:string,date:string,totalAmount:number,sceneType:string,docKind:string,rotation:number,"
            + totals + itemHead + feedItem + itemTail;

        // Drops totals and rotation but adds phone and email, so a business-card answer can fit
        // the same schema as a receipt.
        const string autoFeedSchema =
            "{sceneType:string,docKind:string,partnerName:string,date:string,totalAmount:number,bizNo:string,representative:string,address:string,phone:string,email:string,bizType:string,bizItem:string,"
            + itemHead + feedItem + itemTail;

        // MoneyHelper and BusinessCard use their own inline schemas and no BoxRule. InboxAuto adds
        // the supplier-row rules only for receipts. Any purpose not named falls into the last arm,
        // the general purchase prompt, which alone asks for rotation and totals.
        return purpose switch
        {
            // 돈 관리: 은행 입출금 알림·문자·카카오톡 사진을 한 건씩 items에 적는다.
            AiScanPurpose.MoneyHelper =>
                "이 입력은 은행 입출금 알림·문자·카카오톡 대화 또는 입출금 내역입니다. 돈이 오간 내용을 한 건마다 items에 한 줄씩 넣으세요. "
                + "보이는 내용만 옮기고 추측해서 만들지 마세요. name=입금한 사람·받는 사람·업체 이름(보이는 그대로), amount=오간 금액(잔액·수수료 제외, 숫자만), unit='입금' 또는 '출금'(내 쪽 기준, 내 카드 승인 내역은 '출금', 모르면 빈 문자열), spec=그 건의 날짜 YYYY-MM-DD(안 보이면 빈 문자열), memo=그 건의 원문 글자 그대로(월분 표시 포함), confidence=0~1. 돈이 오간 내용이 아니면 넣지 마세요. sceneType은 'deposit'. JSON만 반환하세요. schema: "
                + "{sceneType:string,items:[{name:string,amount:number,unit:string,spec:string,memo:string,confidence:number}]}",

            // 명함 자동입력: 명함 사진에서 네 귀퉁이(cardBox)를 함께 읽는다.
            AiScanPurpose.BusinessCard =>
                "이 사진은 명함(앞면 또는 뒷면)입니다. 명함에 인쇄된 글자만 그대로 읽어 JSON으로 주세요. 추측해서 만들지 마세요. "
                + "partnerName=회사·상호, personName=사람 이름, title=직함·부서, phone=대표·사무실 전화, mobile=휴대폰(010 등), "
                + "fax=팩스, email=이메일, address=주소, bizNo=사업자등록번호(있으면 000-00-00000). "
                + "전화번호는 숫자와 - 만. 없는 칸은 빈 문자열. 영문·한글이 같이 있으면 한글을 우선. 로고 글자·슬로건은 넣지 마세요. "
                + "cardBox=사진 속 명함 종이의 네 귀퉁이 좌표 [좌상x,좌상y,우상x,우상y,우하x,우하y,좌하x,좌하y] — 사진 왼쪽 위가 0,0 오른쪽 아래가 1000,1000인 비율. "
                + "명함이 안 보이면 빈 배열. "
                + "sceneType은 'business_card'. JSON만 반환하세요. schema: "
                + "{sceneType:string,partnerName:string,personName:string,title:string,phone:string,mobile:string,fax:string,email:string,address:string,bizNo:string,cardBox:number[]}",

            AiScanPurpose.InboxAuto =>
                "이 입력(이미지 또는 텍스트)의 종류를 판별하고 내용을 추출하세요. "
                + "sceneType은 반드시 다음 중 하나: 'receipt'(매입 영수증/거래명세서/계산서), 'order'(주문 문자/주문서/판매 목록 — 파는 쪽 기준), 'business_card'(명함 또는 사업자등록증), 'deposit'(은행 입금 문자/알림 캡처), 'other'(그 외). "
                + "① receipt/order: 거래처명(partnerName)·거래일자(date, YYYY-MM-DD)·품목들(items: 품목명/원산지/규격/단위/수량/단가/금액)을 추출. "
                + "② business_card: 상호(partnerName)·사업자등록번호(bizNo, 000-00-00000 형식으로 정규화)·대표자(representative)·주소(address)·전화(phone)·이메일(email)·업태(bizType)·종목(bizItem)을 추출. items는 빈 배열. "
                + "③ deposit: 입금자명(partnerName)·입금액(totalAmount)·입금일시(date, YYYY-MM-DD). items는 빈 배열. "
                + "각 품목의 confidence(0~1)를 포함하고, 해당 없는 필드는 빈 문자열/0으로. "
                + "receipt이면 " + ShipperRule + BarcodeRule + MeatRule + PackRule + BoxRule
                + "JSON만 반환하세요. schema: " + autoFeedSchema,
            AiScanPurpose.SaleOrder =>
                "이미지에서 거래처명, 거래일자, 주문/매출 품목을 추출하세요. 각 품목의 인식 확신도(confidence 0~1)를 포함하세요. "
                + SaleSheetRule + BoxRule
                + "JSON만 반환하세요. schema: " + saleSchema,
            AiScanPurpose.ProducePhoto =>
                "이 사진은 농산물 현물(박스/포대/묶음)입니다. 영수증이 아닙니다. 다음을 수행하세요: "
                + "① 보이는 농산물 품목을 외형으로 식별 (예: 양파, 감자, 상추) "
                + "② 박스/포대에 인쇄된 라벨이 있으면 OCR로 품명·중량(예 10kg)·원산지·등급을 읽기 (라벨이 외형 판단보다 우선) "
                + "③ 같은 품목의 박스/포대/묶음 개수를 세어 quantity에 기록 (예: 감자 10kg 박스 12개 → spec='10kg', quantity=12) "
                + "④ 각 품목의 인식 확신도(confidence 0~1) — 가려짐/흐림/개수 불확실이면 낮게. "
                + "⑤ 라벨에 생산자·출하자 이름이 있으면 shipper에 (없으면 빈 문자열). "
                + "가격은 사진에 없으므로 unitPrice=0. sceneType='produce'. "
                + BoxRule
                + "JSON만 반환하세요. schema: " + produceSchema,
            AiScanPurpose.PosProduct =>
                "이 사진은 공산품(가공식품/생활용품)입니다. 다음을 수행하세요: "
                + "① 제품명·용량(spec)·수량 식별 "
                + "② 포장에 인쇄된 소비기한/유통기한(expiryDate, YYYY-MM-DD로 정규화)·제조일자(mfgDate)·로트번호(lotNo)를 OCR "
                + "③ 바코드 숫자가 보이면 barcode에 기록 "
                + "④ 각 항목 confidence(0~1). "
                + "날짜 표기가 '2026.09.03까지', '26.09.03', 'EXP 09/03/26' 등 어떤 형식이어도 YYYY-MM-DD로 변환하세요. "
                + "sceneType='product'. " + BoxRule
                + "JSON만 반환하세요. schema: " + productSchema,
            _ =>
                "이미지에서 공급사명, 거래일자, 매입 품목을 추출하세요. 각 품목의 인식 확신도(confidence 0~1)를 포함하세요. "
                + SupplierRule
                + "품목 amount는 그 줄의 공급가(부가세·보증금 제외)이고, 표에 단가 칸이 없으면 unitPrice = amount ÷ quantity 입니다(금액을 단가에 넣지 마세요). "
                + "영수증 합계 칸의 공급가액 합계는 supplyTotal, 부가세(세액) 합계는 vatTotal, 공병·용기 보증금 합계는 depositTotal, 최종 합계금액은 grandTotal 에 적으세요(없으면 0). "
                + "사업자번호·주소·전일잔액·미수금 줄은 품목이 아닙니다. 배경의 잘린 종이는 무시하세요. "
                + ShipperRule + BarcodeRule + MeatRule + PackRule +
                "rotation = 글자를 똑바로 세우려면 시계 방향으로 몇 도 돌려야 하는지(0, 90, 180, 270). "
                + BoxRule
                + "JSON만 반환하세요. schema: " + generalFeedSchema
        };
    }
}
