namespace JalvaTec;

using System.Text.Json;

/// <summary>세금계산서 한 줄 — 거래기간(MM.DD)·품목명·규격·단위·수량·단가·공급가액·세액·비고.</summary>
internal sealed record TaxInvoiceItem(
    string MonthDay,
    string Name,
    string Spec,
    string Unit,
    decimal Qty,
    decimal Price,
    decimal Supply,
    decimal Tax,
    string Note = "",
    // 출고창(생산품)에서 가져온 줄의 원본 줄 번호 — 비교 테이블에 출고 줄을 짝짓는 표시용.
    // UI 에서만 쓰므로 12칸 표시 데이터에 합치지 않고 0 이면 저장에서도 빠진다.
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    int OriginalLine = 0);

/// <summary>세금계산서 품목 모델 유틸 — JSON 파싱·직렬화.</summary>
internal static class TaxInvoiceItems
{
  public static List<TaxInvoiceItem> Parse(string? json)
  {
    // Null, empty or whitespace-only input gives an empty list.
    if (string.IsNullOrWhiteSpace(json)) return new();
    try
    {
      // A JSON "null" literal deserializes to null and also becomes an empty list.
      return JsonSerializer.Deserialize<List<TaxInvoiceItem>>(json) ?? new();
    }
    catch (JsonException)
    {
      return new();
    }
  }

  /// <summary>
  /// An empty list is stored as "", which Parse reads back as an empty list.
  /// </summary>
  public static string ToJson(List<TaxInvoiceItem> items) => items.Count == 0 ? "" : JsonSerializer.Serialize(items);
}
