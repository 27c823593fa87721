namespace JalvaTec;

/// <summary>품목 라벨 정보(품목보고번호 등)의 항목 목록과 정리 규칙.</summary>
internal static class LabelInfo
{
    /// <summary>항목 추가 메뉴에 늘 보이는 표준 항목 — 식품 표시 양식의 칸들.</summary>
    public static readonly string[] StandardFields =
        { "품목보고번호", "성분및함량", "식품유형", "보관방법", "소비기한", "포장재질" };

    /// <summary>주로 쓰는 라벨 양식 id("@양식" 줄의 값), 없으면 "".</summary>
    public static string DesignOf(IEnumerable<LabelInfoValue> values) =>
        values.FirstOrDefault(v => v.Field == "@양식")?.Value ?? "";

    /// <summary>화면에서 읽은 줄을 저장할 모양으로 — 앞뒤 공백을 떼고, 항목이나 값이 빈 줄과 "@양식" 줄은 뺀다.
    /// 한 항목의 기본은 하나만(먼저 나온 줄) 남긴다.</summary>
    public static List<LabelInfoValue> Normalize(IEnumerable<LabelInfoValue> rows)
    {
        var list = new List<LabelInfoValue>();
        var withDefault = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in rows)
        {
            var field = r.Field.Trim();
            var value = r.Value.Trim();
            if (field.Length == 0 || value.Length == 0 || field == "@양식") continue;
            list.Add(new LabelInfoValue(field, r.Name.Trim(), value, r.IsDefault && withDefault.Add(field)));
        }
        return list;
    }

    /// <summary>양식 미리보기에 찍을 보기 값.</summary>
    public static string SampleFor(string field) => field switch
    {
        "품목보고번호" => "2012034567-123",
        "성분및함량" => "마늘 100%",
        "식품유형" => "농산가공품",
        "보관방법" => "냉장보관",
        "소비기한" => "제조일로부터 14일",
        "포장재질" => "PP.PS",
        _ => field,
    };
}
