/*
 * Defines the standard hygiene checklist for each business type and the records that hold daily
 * check results and training sessions. Load reads a per-template JSON override from settings and
 * falls back to the built-in list when it is missing, unreadable or empty. Save writes the whole
 * list back under the same key. Each HygieneResult judges its own value, and HygieneLog totals
 * those judgements.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 위생일지 점검 항목 표준(업종별: 식육판매업 / 식품접객업 / 식품가공업).
/// 온도 항목은 판정 기준값(냉장 10℃·냉동 -18℃)을 가지며,
/// 항목 커스터마이즈는 업종별 설정으로 저장, 없으면 표준안 사용.
/// </summary>
static class HygieneTemplates
{
    public const string Butcher = "정육점(식육판매업)";
    public const string Restaurant = "음식점(식품접객업)";
    public const string Factory = "식품가공업(즉석판매제조가공 포함)";

    public static readonly string[] Names = { Butcher, Restaurant, Factory };

    /// <summary>
    /// Max marks a temperature item, such as 10 for refrigeration or -18 for freezing, and IsNumber
    /// is true only when it is set.
    /// </summary>
    internal sealed record Item(string Name, string Standard, decimal? Max = null) { public bool IsNumber => Max != null; }

    /// <summary>
    /// Any template other than Restaurant or Factory, including unknown strings, gets the butcher
    /// list. Each call builds a new list, so callers may edit it freely.
    /// </summary>
    public static List<Item> Default(string template) => template switch
    {
        Restaurant => new()
        {
            new("냉장고 온도(℃)", "10℃ 이하(권장 5℃)", 10),
            new("냉동고 온도(℃)", "-18℃ 이하", -18),
            new("조리장 청결(바닥·배수구·후드)", "청결, 물 고임 없음"),
            new("칼·도마 용도별 구분·세척·소독", "생식육·채소·조리 구분 사용"),
            new("식기·조리기구 세척·소독", "사용 후 세척·소독, 건조 보관"),
            new("종사자 위생복·위생모·손 씻기", "착용, 작업 전 손 씻기"),
            new("종사자 건강상태", "설사·발열·손 상처 없음"),
            new("건강진단(보건증) 유효기간", "1년 이내"),
            new("식재료 소비기한·보관 상태", "기한 경과품 없음, 바닥에서 띄워 보관"),
            new("해동 방법", "냉장 해동 또는 흐르는 물 해동"),
            new("원산지 표시판 게시", "메뉴판·게시판 표시"),
            new("음식물쓰레기·폐기물 처리", "뚜껑 덮음, 매일 처리"),
            new("방충·방서", "해충·쥐 흔적 없음"),
            new("손 씻는 시설·비누·화장실", "비누·종이타월 비치, 청결"),
        },
        Factory => new()
        {
            new("원료 보관 냉장 온도(℃)", "10℃ 이하", 10),
            new("원료·제품 냉동 온도(℃)", "-18℃ 이하", -18),
            new("원료 입고 검수", "소비기한·표시·온도·포장 상태 확인"),
            new("작업장 청결·출입 시 위생복", "위생복·모·신발 소독"),
            new("설비·기구 세척·소독", "작업 전후 세척·소독"),
            new("작업자 건강상태·손 세척", "설사·발열·상처 없음, 손 세척"),
            new("이물 혼입 방지", "금속·비닐·머리카락 확인"),
            new("생산(작업)일지 작성", "제품명·수량·제조일 기록"),
            new("제품 표시사항", "제품명·제조일·소비기한·원재료"),
            new("용수 관리", "지하수 사용 시 검사 성적 유효"),
            new("방충·방서", "해충·쥐 흔적 없음"),
            new("폐기물 처리", "구분 보관, 매일 처리"),
        },
        _ => new() // 식육판매업
        {
            new("냉장실 온도(℃)", "10℃ 이하(권장 0~4℃)", 10),
            new("냉동실 온도(℃)", "-18℃ 이하", -18),
            new("진열 냉장고 온도(℃)", "10℃ 이하", 10),
            new("작업장·판매장 바닥·벽 청소", "청결, 핏물·물 고임 없음"),
            new("칼·도마·절단기·분쇄기 세척·소독", "사용 전후 세척·소독"),
            new("작업자 위생복·위생모·마스크·손 씻기", "착용, 작업 전 손 씻기"),
            new("작업자 건강상태", "설사·발열·손 상처 없음"),
            new("냉동식육 해동 후 냉장 판매 없음", "해동한 냉동육을 냉장으로 팔지 않음"),
            new("유통기한 경과품 '폐기용' 표시·구분", "표시 후 따로 보관"),
            new("식육 종류·원산지·이력번호 표시", "진열 상품마다 표시"),
            new("지육을 판매장에 걸어 두지 않음", "가공 중 일시만, 포장 상태"),
            new("방충·방서", "해충·쥐 흔적 없음"),
            new("쓰레기·폐기물 처리", "뚜껑 덮음, 매일 처리"),
        },
    };

    public static List<Item> Load(AppDb db, string template)
    {
        // The key is "hygiene.items." followed by the full template name, and an empty default
        // means no override.
        string json = db.GetSetting(ItemsKey(template), "");
        if (json.Length > 0)
        {
            // Malformed JSON throws JsonException, which is swallowed so the standard items are
            // used instead.
            try
            {
                var parsed = JsonSerializer.Deserialize<List<Item>>(json);
                // A null or empty parsed list counts as no override, so saving an empty list still
                // yields the defaults.
                if (parsed is not null && parsed.Count > 0) return parsed;
            }
            catch (JsonException) { }
        }
        return Default(template);
    }

    /// <summary>
    /// Overwrites the entire item list for the template; Load returns it as stored on the next
    /// read.
    /// </summary>
    public static void Save(AppDb db, string template, List<Item> items) =>
        db.SaveSetting(ItemsKey(template), JsonSerializer.Serialize(items));

    static string ItemsKey(string template) => "hygiene.items." + template;
}

/// <summary>위생일지 1항목 결과.</summary>
sealed record HygieneResult(string Name, string Standard, decimal? Max,
    string Value, string Action)
{
    /// <summary>정상 = 값이 있고 (Max 있음: 값 ≤ Max) / (Max 없음: 값이 '적합').</summary>
    public bool Ok
    {
        get
        {
            // Items without Max pass only when Value is exactly "적합", with no trimming or other
            // wording accepted.
            if (Max is not { } max) return Value == "적합";
            // Parsing is culture-invariant and allows a sign. With max -18, "-20" passes and "-15"
            // fails; text or blank fails.
            return decimal.TryParse(Value,
                       System.Globalization.NumberStyles.Number,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out decimal num)
                   && num <= max;
        }
    }

    public bool Empty => Value.Trim().Length == 0;
}

sealed record HygieneLog(string Date, string Template, string Checker,
    List<HygieneResult> Results, string SavedAt, int Revisions, string Note)
{
    /// <summary>
    /// Only filled-in failures count. For example, "적합", blank and "12" against max 10 gives Bad 1
    /// and Complete false.
    /// </summary>
    public int Bad => Results.Count(r => !r.Empty && !r.Ok);

    /// <summary>
    /// An empty Results list counts as complete, because All over no items is true.
    /// </summary>
    public bool Complete => Results.All(r => !r.Empty);
}

sealed record HygieneEdu(long Id, string Date, string Attendees, decimal Hours,
    string Content, string Teacher);
