using System.Text.Json;

namespace JalvaTec;

/// <summary>장부 상품을 따라가지 못한 라벨 품목의 보류 기록(label_items.sync_hold).
/// 그때 비교한 장부 값(From…)과 사유를 남겨, 다음 연동은 이 값과 비교한다.</summary>
internal sealed record LabelSyncHold(string FromName, string FromSpec, string FromOrigin, string Detail)
{
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>비었거나 읽을 수 없으면 null(보류 없음).</summary>
    public static LabelSyncHold? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<LabelSyncHold>(json); }
        catch (JsonException) { return null; }
    }
}
