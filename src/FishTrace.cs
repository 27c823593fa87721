/*
 * Builds traceability report rows for sales of imported seafood and salt, assigns them to received
 * LOTs by weight, and exports each LOT's rows to a spreadsheet. On each sale sync, every line with
 * an imported origin and a product name that matches a catalog item becomes a row. A row is held
 * ("보류") with notes when its state, weight or buyer data is missing; otherwise it waits ("대기").
 * After rows are rebuilt, the oldest unassigned rows are placed greedily into the earliest LOT
 * that can hold them. The enabled flag, start date and excluded product ids are stored as
 * settings, and every sync is serialized on one lock.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 수입 수산물 유통이력신고 준비.
/// 판매 거래마다 신고 대상 행(수입 원산지 + 대상 품목)을 만들고,
/// 입고 LOT에 배정하며, 신고용 엑셀을 만든다.
/// </summary>
internal static class FishTrace
{
    /// <summary>대상 품목 정의.</summary>
    internal sealed record Item(
        int No,
        string Name,
        string[] Words,          // 이름에 포함되면 후보
        string[] States,         // 비어 있으면 상태와 무관하게 확정
        bool BareOk,             // 상태 낱말이 없는 이름도 확정
        string[] Require,        // 모두 포함되어야 함
        string[] Except,         // 하나라도 포함되면 제외
        string Hs);              // HS 코드

    /// <summary>
    /// Only the exact value "1" turns the feature on; a missing or any other value leaves the Try*
    /// hooks doing nothing.
    /// </summary>
    public const string EnabledKey = "fishtrace.enabled";
    public const string SinceKey = "fishtrace.since";
    public const string NotTargetKey = "fishtrace.not_target";

    /// <summary>
    /// "산" is only accepted at the start of a name, because Match special-cases it instead of using
    /// Contains.
    /// </summary>
    private static readonly string[] Live = ["활", "산", "살아있는"];
    private static readonly string[] Chilled = ["냉장", "생물", "선어", "생"];
    /// <summary>
    /// "동" is matched only as a name prefix or inside "냉동", so that words such as "동태" still
    /// resolve without matching every name that contains the syllable.
    /// </summary>
    private static readonly string[] Frozen = ["냉동", "동"];

    /// <summary>신고 대상 품목 카탈로그.</summary>
    public static readonly IReadOnlyList<Item> Items =
    [
        new(1, "뱀장어", ["뱀장어", "실뱀장어", "민물장어", "장어"], Live, true, [],
            ["먹장어", "꼼장어", "붕장어", "갯장어", "아나고", "하모", "바다장어", "냉동", "손질", "구이"], "0301.92"),
        new(2, "냉동조기", ["참조기", "조기", "부세"], Frozen, false, [],
            ["굴비", "보리굴비", "건", "마른", "염장"], "0303.89-50"),
        new(3, "향어", ["향어"], Live, true, [], ["냉동", "냉장"], "0301.93"),
        new(4, "활낙지", ["낙지"], Live, true, [],
            ["냉동", "손질", "데친"], "0307.51"),
        new(5, "미꾸라지", ["미꾸라지", "추어"], Live, true, [], ["냉동", "추어탕"], "0301.99-9070"),
        new(6, "냉장명태", ["명태", "생태"], Chilled, false, [],
            ["동태", "황태", "북어", "코다리", "노가리", "먹태", "명란", "창난", "냉동"], "0302.55"),
        new(7, "가리비", ["가리비"], [], true, [], ["건", "마른"], "0307.21·0307.22"),
        new(8, "돔", ["참돔", "감성돔", "돌돔", "도미", "돔"], Live, true, [], ["옥돔", "냉동", "냉장", "필렛", "포"], "0301.99-409"),
        new(9, "냉동꽁치", ["꽁치"], Frozen, true, [], ["과메기", "건", "마른", "냉장"], "0303.59-2000"),
        new(10, "식용 천일염", ["천일염"], [], true, [], ["정제", "맛소금", "구운"], "2501.00-1020"),
        new(11, "냉동꽃게", ["꽃게"], Frozen, false, [],
            ["활", "냉장", "생물", "간장게장", "양념게장", "게장"], "0306.14-3090"),
        new(12, "염장새우", ["새우젓", "젓새우", "육젓", "추젓", "오젓", "염장새우"], [], true, [], [], "0306.95-9030"),
        new(13, "냉장갈치", ["갈치"], Chilled, false, [],
            ["냉동", "건", "마른", "염장"], "0302.89-2000"),
        new(14, "활우렁쉥이", ["우렁쉥이", "멍게"], Live, true, [],
            ["냉동", "젓", "비빔"], "0308.90-1019"),
        new(15, "냉장홍어", ["홍어"], Chilled, false, [], ["냉동", "삭힌", "건"], "0302.82"),
        new(16, "활먹장어", ["먹장어", "꼼장어"], Live, true, [], ["냉동", "손질", "구이"], "0301.99-7000"),
        new(17, "활방어", ["방어"], Live, true, [], ["냉동", "냉장", "필렛"], "0301.99-2000"),
        new(18, "냉동멸치", ["멸치"], Frozen, false, [], ["건", "마른", "볶음", "액젓", "젓"], "0303.59-9000"),
        new(19, "냉장고등어", ["고등어"], Chilled, false, [], ["냉동", "자반", "염장", "간고등어", "필렛", "순살"], "0302.44"),
        new(20, "냉장대구", ["대구"], Chilled, false, [], ["대구포", "냉동", "건", "마른", "알", "이리", "곤이"], "0302.51"),
        new(21, "냉동남방참다랑어", ["남방참다랑어"], [], true, [], [], "0303.46"),
        new(22, "암컷대게", ["대게"], [], true, ["암"], ["냉동", "자숙"], "0306.33-2000"),
        new(23, "냉동갈치", ["갈치"], Frozen, false, [], ["냉장", "생물", "건", "마른", "염장"], "0303.89-2000"),
        new(24, "냉동고등어", ["고등어"], Frozen, false, [], ["냉장", "생물", "자반", "염장", "간고등어", "필렛", "순살"], "0303.54"),
        new(25, "냉동명태", ["동태", "명태"], Frozen, false, [],
            ["황태", "북어", "코다리", "노가리", "먹태", "명란", "창난", "생태", "냉장"], "0303.67"),
        new(26, "냉동오징어", ["오징어"], Frozen, false, [],
            ["마른", "건", "진미", "냉장", "생물", "채", "젓"], "0307.43"),
        new(27, "냉장오징어", ["오징어"], Chilled, false, [],
            ["마른", "건", "진미", "냉동", "채", "젓"], "0307.42"),
    ];

    /// <summary>
    /// If any of these words appears, the name counts as already stating its state. That disables
    /// the BareOk fallback and the needState hint.
    /// </summary>
    private static readonly string[] StateWords =
        ["활", "냉장", "냉동", "생물", "선어", "염장", "건", "마른", "훈제", "자반", "반건조"];
    /// <summary>
    /// Processed forms such as canned, fried, sauce or soup are rejected before any catalog item is
    /// checked.
    /// </summary>
    private static readonly string[] CommonExcept =
        ["통조림", "캔", "훈제", "조림", "구이", "튀김", "어묵", "까스", "가스", "볶음",
         "양념", "무침", "탕", "죽", "스낵", "과자", "소스", "육수", "다시"];
    /// <summary>
    /// These species have separate chilled and frozen catalog entries, so a bare name such as "갈치"
    /// cannot be resolved and is flagged for confirmation instead.
    /// </summary>
    private static readonly string[] SplitByState = ["갈치", "고등어", "명태", "오징어"];

    /// <summary>
    /// These are the non-empty buyer values that BuyerOf can return.
    /// </summary>
    public static readonly string[] BuyerTypes = ["유통업체", "소매업체", "최종소비자", "수출", "손실량"];

    /// <summary>
    /// Serializes rebuild plus LOT assignment within this process. Without it, two syncs could
    /// assign against the same stale remaining-kg figures.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>거래처의 거래 유형을 (양수자유형, 업태유형)으로 바꾼다. 모르는 유형은 빈 값.</summary>
    public static (string Buyer, string Biz) BuyerOf(string tradeType) =>
        tradeType switch
        {
            "유통업체" or "유통업체(종사업장)" => ("유통업체", ""),
            "소매업체" or "제조공장" or "음식점" => ("소매업체", ""),
            "차량판매" => ("소매업체", "차량판매상"),
            "노점상" => ("소매업체", "노점상"),
            "최종소비자" => ("최종소비자", "개인소비자"),
            "수출" => ("수출", ""),
            "자가소비" or "업체폐업" or "손실" or "용도 외 사용" => ("손실량", ""),
            _ => ("", ""),
        };

    // ----- 설정 -----

    public static bool IsEnabled(AppDb db) => db.GetSetting(EnabledKey) == "1";

    /// <summary>
    /// A missing or malformed setting falls back to today, so only sales from today onward are
    /// reported.
    /// </summary>
    public static DateTime Since(AppDb db)
    {
        if (!DateTime.TryParseExact(db.GetSetting(SinceKey), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return DateTime.Today;
        return d;
    }

    // ----- 품목 매칭 -----

    /// <summary>품목 이름에서 대상 품목을 찾는다. needState: 이름은 맞는데 냉장/냉동 구분이
    /// 없어 확인이 필요한 어종.</summary>
    public static string? Match(string productName, out string needState)
    {
        needState = "";
        // Spaces are removed first, so "냉동 갈치" and "냉동갈치" match the same way.
        var n = (productName ?? "").Replace(" ", "");
        if (n.Length == 0 || CommonExcept.Any(n.Contains)) return null;
        // "생" or "동" at the start of a name also counts as a state. For example, "생태" and "동태" are
        // treated as state-qualified.
        var hasState = StateWords.Any(n.Contains) || n.StartsWith("생", StringComparison.Ordinal) || n.StartsWith("동", StringComparison.Ordinal);
        // Catalog order decides the result, because the first item that passes wins. For "냉동갈치",
        // item 13 is skipped by its "냉동" exception, and item 23 then matches through Frozen.
        foreach (var it in Items)
        {
            if (!it.Words.Any(n.Contains)) continue;
            if (it.Except.Any(n.Contains)) continue;
            if (!it.Require.All(n.Contains)) continue;
            // A match is confirmed when the item has no states, when one of its state words fits,
            // or when the name has no state at all and the item accepts bare names. For example,
            // "장어" has no state and eel has BareOk set, so it returns "뱀장어".
            if (it.States.Length == 0
                || it.States.Any(s => s == "산" ? n.StartsWith("산", StringComparison.Ordinal)
                                    : s == "동" ? n.StartsWith("동", StringComparison.Ordinal) || n.Contains("냉동")
                                    : s == "생" ? n.StartsWith("생", StringComparison.Ordinal) : n.Contains(s))
                || !hasState && it.BareOk)
                return it.Name;
        }
        // Trace for "갈치": neither 13 nor 23 confirms it, since both lack BareOk and no state word
        // fits, so needState becomes "갈치" and null is returned.
        if (!hasState)
        {
            var fish = SplitByState.FirstOrDefault(n.Contains);
            // The hint is set only if some item with that species word does not exclude the name.
            // A name rejected by every such item stays fully out of scope.
            if (fish is not null && Items.Any(i => i.Words.Contains(fish)
                && !i.Except.Any(n.Contains))) needState = fish;
        }
        return null;
    }

    /// <summary>수입 여부. '원양'이 들어간 원산지는 국산으로 본다.</summary>
    public static bool IsImported(string origin)
    {
        var o = (origin ?? "").Trim();
        // Empty origins, origins the pass service calls domestic, and any origin containing "원양"
        // all count as domestic.
        bool domestic = o.Length == 0 || PassService.IsDomesticOrigin(o) || o.Contains("원양");
        if (!domestic && (o == "국산" || o == "연근해")) domestic = true;
        // A non-domestic origin still returns true only if PassService.IsImportedOrigin accepts
        // it; unrecognized origins are treated as not imported.
        return !domestic && PassService.IsImportedOrigin(o);
    }

    // ----- 유통이력 갱신 -----

    /// <summary>거래 저장/수정 직후 부수 기능 — 실패해도 거래 저장은 끝나 있어야 한다.</summary>
    public static void TrySyncTransaction(AppDb db, long transactionId)
    {
        // Exceptions are swallowed so that a traceability failure never undoes or reports an error
        // on a transaction that has already been saved.
        try { if (IsEnabled(db)) SyncTransaction(db, transactionId); }
        catch { }
    }

    public static void TryOnTransactionDeleted(AppDb db, long transactionId)
    {
        // This only removes the deleted transaction's rows; LOT assignment is not rerun here.
        try { if (IsEnabled(db)) db.ReplaceFishReports(transactionId, []); }
        catch { }
    }

    /// <summary>한 거래의 유통이력을 지우고 다시 계산한 뒤 LOT 배정을 다시 돌린다.
    /// 판매가 아니거나 기준 시작일 이전 거래면 유통이력을 지우기만 한다.</summary>
    public static void SyncTransaction(AppDb db, long transactionId)
    {
        lock (Gate)
        {
            var tx = db.GetTransaction(transactionId);
            // A missing transaction, a non-sale, or a sale dated before the start date all end
            // with the transaction's rows emptied.
            if (tx is null || tx.Kind != TransactionKind.Sale || tx.Date.Date < Since(db).Date)
            {
                db.ReplaceFishReports(transactionId, []);
                return;
            }
            // Rows are replaced, not merged, so LOT links and statuses on the old rows of this
            // transaction do not carry over. The new rows are then assigned by AutoAssignLots.
            db.ReplaceFishReports(transactionId, BuildRows(db, tx));
            AutoAssignLots(db);
        }
    }

    /// <summary>기준 시작일부터 오늘까지의 판매 거래를 모두 다시 계산한다.</summary>
    public static int Recalculate(AppDb db)
    {
        // The end date is the start of tomorrow, so every sale dated today falls inside the range.
        var ids = db.GetSaleTransactionIds(Since(db), DateTime.Today.AddDays(1));
        foreach (var id in ids) SyncTransaction(db, id);
        // The count includes ids whose rows were only cleared.
        return ids.Count;
    }

    private static List<FishReport> BuildRows(AppDb db, TransactionDraft draft)
    {
        var list = new List<FishReport>();
        var notTarget = NotTargetIds(db);
        var partner = db.GetPartner(draft.PartnerId);
        // The stored trade type is preferred. A guessed one is used only when none is stored and
        // the partner exists.
        var tradeType = partner is null ? "" : db.GetPartnerPassTradeType(partner.Id);
        if (tradeType.Length == 0 && partner is not null) tradeType = PassService.GuessTradeType(partner);
        var (buyer, biz) = BuyerOf(tradeType);
        var saleDate = draft.Date.Date;
        // The due date is five business days after the sale date, as counted by PassService.
        var due = PassService.AddBusinessDays(db, saleDate, 5);   // 5영업일 내 신고
        foreach (var line in draft.Lines.Where(l => l.Quantity > 0 && !string.IsNullOrWhiteSpace(l.ProductName)))
        {
            // Products marked with MarkNotTarget are skipped. Lines without a product id cannot be
            // excluded this way.
            if (line.ProductId != 0 && notTarget.Contains(line.ProductId)) continue;   // 신고 대상 아님으로 표시한 품목
            var origin = line.Origin.Trim();
            // The line's origin wins; the product's origin is used only when the line leaves it
            // blank.
            if (origin.Length == 0 && line.ProductId != 0) origin = db.GetProduct(line.ProductId)?.Origin.Trim() ?? "";
            if (!IsImported(origin)) continue;
            var name = Match(line.ProductName, out var needState);
            // A line is kept when it matched an item or produced a needState hint. Hinted rows get
            // an empty Item, so AutoAssignLots never picks them up.
            if (name is null && needState.Length == 0) continue;   // 이름이 아예 대상 밖
            var note = new List<string>();
            if (name is null) note.Add($"냉장·냉동 확인({needState}) — 품목 이름에 '냉장'이나 '냉동'을 넣어 주세요");
            var weight = PassService.TryParseWeightKg(line.Spec, line.Unit);
            // Kg is weight per unit times quantity, rounded to 2 places. For example, 2.5 kg per
            // unit with quantity 4 gives 10. A weight of zero or less adds a note, which holds the
            // row.
            if (weight <= 0) note.Add("1" + (line.Unit.Trim().Length > 0 ? line.Unit.Trim() : "개") + "당 무게(kg) 모름 — 규격에 kg을 입력해 주세요");
            // A distributor or retailer without a business type needs a 10-digit business number
            // after Digits. For example, "123-45-67890" becomes "1234567890" and passes.
            if (buyer.Length == 0) note.Add("거래처 유형 모름");
            else if ((buyer == "유통업체" || buyer == "소매업체")
                     && biz.Length == 0 && Digits(partner?.BusinessNumber).Length != 10)
                note.Add("거래처 사업자번호 없음");
            // Any note sets the status to "보류", which keeps the row out of ReadyRows and the
            // export. With no notes, the status is "대기".
            list.Add(new FishReport(0, draft.Id, saleDate, draft.PartnerId, partner?.Name ?? draft.PartnerName,
                buyer, biz, name ?? "", line.ProductName.Trim(), origin, line.Quantity, line.Unit.Trim(),
                Math.Round(weight * line.Quantity, 2), due, 0, note.Count > 0 ? "보류" : "대기",
                string.Join(" · ", note), ""));
        }
        return list;
    }

    /// <summary>
    /// The setting is a comma list, and entries that are non-numeric or not positive are dropped.
    /// For example, "12,abc,,7,12" yields {12, 7}.
    /// </summary>
    public static HashSet<long> NotTargetIds(AppDb db) =>
        db.GetSetting(NotTargetKey).Split(',', StringSplitOptions.RemoveEmptyEntries)
          .Select(s => long.TryParse(s, out var v) ? v : 0).Where(v => v > 0).ToHashSet();

    public static void MarkNotTarget(AppDb db, long productId)
    {
        var ids = NotTargetIds(db);
        // The setting is saved only when the id is new. Existing rows are not rebuilt; the
        // exclusion applies on each product's next sync.
        if (productId > 0 && ids.Add(productId))
            db.SaveSetting(NotTargetKey, string.Join(",", ids));
    }

    // ----- LOT -----

    internal static string Digits(string? s) => new(((s ?? "").Where(char.IsDigit)).ToArray());

    /// <summary>아직 LOT가 없는 유통이력을 판매일 순으로 LOT에 배정한다 — 같은 품목이고
    /// 판매일 이전에 입고됐으며 잔량이 판매 kg 이상인 LOT 중 가장 먼저 입고된 것.</summary>
    public static void AutoAssignLots(AppDb db)
    {
        // Without any LOTs there is nothing to assign, and this skips reading the reports.
        var lots = db.GetFishLots();
        if (lots.Count == 0) return;
        // Balances are read once and then decreased in memory as rows are placed, so later rows
        // see earlier placements.
        var left = Remaining(db, lots);
        foreach (var r in db.GetFishReports(true).Where(r => r.LotId == 0 && r.Item.Length > 0)
                            .OrderBy(r => r.SaleDate).ThenBy(r => r.Id))
        {
            // A row must fit entirely in one LOT; rows are never split. Example: LOT A with 50 kg
            // received before LOT B with 80 kg, and rows of 30, 30 and 40 kg. The first 30 goes to
            // A, leaving 20. The second 30 goes to B, leaving 50. The 40 goes to B, leaving 10.
            var lot = lots.Where(l => l.Item == r.Item && l.ReceivedDate.Date <= r.SaleDate.Date
                            && left[l.Id] >= r.Kg)
                          .OrderBy(l => l.ReceivedDate).ThenBy(l => l.Id).FirstOrDefault();
            // A row that fits no LOT stays unassigned, and later rows are still tried.
            if (lot is null) continue;
            db.SetFishReportLot(r.Id, lot.Id);
            left[lot.Id] -= r.Kg;
        }
    }

    /// <summary>LOT별 잔량 — 입고 kg에서 배정된 유통이력 kg 합을 뺀 값.</summary>
    public static Dictionary<long, decimal> Remaining(AppDb db, List<FishLot> lots)
    {
        // Every report linked to a LOT is summed per LOT. A LOT with no linked reports keeps its
        // full received kg.
        var used = db.GetFishReports(false).Where(r => r.LotId > 0)
                     .GroupBy(r => r.LotId).ToDictionary(g => g.Key, g => g.Sum(x => x.Kg));
        return lots.ToDictionary(l => l.Id, l => l.Kg - used.GetValueOrDefault(l.Id));
    }

    /// <summary>한 LOT에 배정된, 보류가 아닌 유통이력(판매일 순).</summary>
    public static List<FishReport> ReadyRows(AppDb db, long lotId) =>
        db.GetFishReports(true).Where(r => r.LotId == lotId && r.Status != "보류")
          .OrderBy(r => r.SaleDate).ThenBy(r => r.Id).ToList();

    // ----- 엑셀 -----

    public static readonly string[] ExcelHeaders = ["양수자유형", "업태유형", "사업자등록번호", "생년월일",
        "차량등록번호", "상호(성명)", "우편번호", "주소(판매장소)", "전화번호", "휴대전화번호",
        "거래일자", "거래량", "반품", "사유", "SMS발송여부"];

    /// <summary>엑셀 시트의 행 — 첫 행은 머리행.</summary>
    public static List<object[]> ExcelRows(AppDb db, IEnumerable<FishReport> rows)
    {
        // The header row comes first, and every data row follows the same 15-column order.
        var list = new List<object[]> { ExcelHeaders.Cast<object>().ToArray() };
        foreach (var r in rows)
        {
            var p = db.GetPartner(r.PartnerId);
            // The business number is filled only for distributors and retailers without a business
            // type, matching the check in BuildRows.
            var bizNo = r.Buyer is "유통업체" or "소매업체" && r.Biz.Length == 0 ? Digits(p?.BusinessNumber) : "";
            // Export and loss rows use the buyer label as the name. Other rows use the current
            // partner name, falling back to the name stored on the row.
            var shopName = r.Buyer switch
            {
                "수출" => "수출",
                "손실량" => "손실량",
                _ => p?.Name ?? r.PartnerName,
            };
            // If the address detail is empty, Trim drops the joining space.
            var addr = (p is null ? "" : (p.Address + " " + p.AddressDetail).Trim());
            // 12.50 kg is written as "12.5" and 10 kg as "10". Export and loss rows also repeat
            // the buyer label in the reason column.
            list.Add([r.Buyer,                                   // 양수자유형
                      r.Biz,                                     // 업태유형
                      bizNo,                                     // 사업자등록번호
                      "",                                        // 생년월일
                      "",                                        // 차량등록번호
                      shopName,                                  // 상호(성명)
                      p?.ZipCode ?? "",                          // 우편번호
                      addr,                                      // 주소(판매장소)
                      p?.Phone ?? "",                            // 전화번호
                      p?.Mobile ?? "",                           // 휴대전화번호
                      r.SaleDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),   // 거래일자
                      Math.Round(r.Kg, 2).ToString("0.##", CultureInfo.InvariantCulture), // 거래량(kg)
                      "",                                        // 반품
                      r.Buyer is "손실량" or "수출" ? r.Buyer : "",   // 사유
                      "N"]);                                     // SMS발송여부
        }
        return list;
    }

    /// <summary>한 LOT의 대기 건을 엑셀로 내보내고 '엑셀 만듦'으로 표시한다. 내보낸 건수를 돌려준다.</summary>
    public static int WriteExcel(AppDb db, FishLot lot, string path)
    {
        // ReadyRows leaves out only "보류", so rows already marked "엑셀 만듦" are exported again.
        var all = ReadyRows(db, lot.Id);
        if (all.Count == 0) return 0;
        // The file is written before any status changes. If writing throws, every row keeps its
        // previous status.
        MiniXlsx.Write(path, "유통이력", ExcelRows(db, all), false);
        // The same local timestamp, to the minute, is stamped on every exported row.
        var done = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        foreach (var r in all) db.SetFishReportStatus(r.Id, "엑셀 만듦", done);
        return all.Count;
    }

    /// <summary>배치 케이스 파일명: 수입수산물_수입번호_차수_YYYYMMDD.xlsx</summary>
    public static string FileNameFor(FishLot lot) =>
        $"수입수산물_{string.Concat(lot.ImportNo.Where(c => char.IsLetterOrDigit(c)))}_{lot.Line}_{DateTime.Today:yyyyMMdd}.xlsx";
}
