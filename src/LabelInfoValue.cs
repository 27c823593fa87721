namespace JalvaTec;

/// <summary>품목 라벨 정보 한 줄(product_label_info). 같은 항목(Field)을 여러 줄 적으면 인쇄할 때 고르고,
/// IsDefault인 줄이 먼저 골라진다. Field "@양식"은 주로 쓰는 라벨 양식 id를 Value에 담는다.</summary>
internal sealed record LabelInfoValue(string Field, string Name, string Value, bool IsDefault);
