using System.Text.Json;

namespace JalvaTec;

internal sealed record QuotationItem(
    string Code, string Name, string Spec, string Unit,
    decimal Qty, decimal Price, decimal Amount);

// 견적 품목표 직렬화 (doc.ItemsJson)
// json이 비면 품목표 없음. 형식이 잘못된 json은 예외 대신 빈 목록
internal static class QuotationItems
{
    public static List<QuotationItem> Parse(string json)
    {
        // Blank input is what ToJson writes for an empty list, so the two round-trip.
        if (string.IsNullOrWhiteSpace(json)) return new List<QuotationItem>();
        try
        {
            // The JSON literal null deserializes to null, so it also becomes an empty list.
            return JsonSerializer.Deserialize<List<QuotationItem>>(json)
                ?? new List<QuotationItem>();
        }
        catch (JsonException)
        {
            return new List<QuotationItem>();
        }
    }

    // 품목이 없으면 빈 문자열
    public static string ToJson(List<QuotationItem> items) =>
        items.Count == 0 ? "" : JsonSerializer.Serialize(items);
}
