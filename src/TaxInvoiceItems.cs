/*
 * Defines the invoice line-item record and converts a list of items to and from the stored JSON
 * string. An empty string and an empty list map to each other in both directions, and OriginalLine
 * is left out of the JSON while it is 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaTec;

/// <summary>품목 한 행: 일자(월일)·품목명·규격·단위·수량·단가·공급가액·세액·비고.</summary>
internal sealed record TaxInvoiceItem(
    string MonthDay, string Name, string Spec, string Unit,
    decimal Qty, decimal Price, decimal Supply, decimal Tax, string Note,
    /// <summary>원본 줄 번호. 기본값(0)이면 JSON에 쓰지 않는다.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int OriginalLine = 0);

/// <summary>품목 행 목록과 저장용 JSON 사이의 변환.</summary>
internal static class TaxInvoiceItems
{
    /// <summary>저장된 JSON -> 품목 행. 비었거나 잘못된 JSON이면 빈 목록.</summary>
    public static List<TaxInvoiceItem> Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<TaxInvoiceItem>();
        try
        {
            // A JSON literal null deserializes to null and becomes an empty list, and malformed
            // JSON is caught below, so callers always get a non-null list.
            return JsonSerializer.Deserialize<List<TaxInvoiceItem>>(json) ?? new List<TaxInvoiceItem>();
        }
        catch (JsonException)
        {
            return new List<TaxInvoiceItem>();
        }
    }

    /// <summary>품목 행 -> 저장용 JSON (행이 없으면 빈 문자열).</summary>
    public static string ToJson(List<TaxInvoiceItem> items) =>
        items.Count == 0 ? "" : JsonSerializer.Serialize(items);
}
