using System.Text.Json;

namespace JalvaTec;

/// <summary>웹(주문 링크)에서 받은 주문을 라벨 납품처에 잇는다.</summary>
internal static class LabelKakaoOrder
{
    /// <summary>주문의 partner_id가 묶인 납품처를 먼저, 없으면 주문의 label 글자와 같은 이름·라벨 이름의 납품처. 못 찾으면 null.</summary>
    public static LabelStore? FindStore(JsonElement order, IReadOnlyList<LabelStore> stores)
    {
        if (order.TryGetProperty("partner_id", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var pid) && pid > 0
            && stores.FirstOrDefault(s => s.PartnerId == pid) is { } byId)
            return byId;
        var label = order.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? (l.GetString() ?? "").Trim() : "";
        if (label.Length == 0) return null;
        return stores.FirstOrDefault(s => s.Name.Trim() == label) ?? stores.FirstOrDefault(s => s.LabelText.Trim() == label);
    }
}
