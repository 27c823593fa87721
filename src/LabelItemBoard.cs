/*
 * Converts the reorder board's item-slot setting between a map of item name to (width, height) and
 * the JSON text it is stored as. Parse reads the stored text and Format writes it, so keys written
 * by Format come back unchanged from Parse.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>재고주문판 품목 칸(label.item_slots) — 품목 이름(품명(원산지)) → 칸 (가로, 세로).
/// JSON {"이름":[가로,세로]}로 적는다. 읽지 못하는 값은 빈 판으로 본다.</summary>
internal static class LabelItemBoard
{
    public static Dictionary<string, (int, int)> Parse(string raw)
    {
        // Ordinal keys, so names match only when they are exactly the same characters.
        var slots = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(raw)) return slots;
        try
        {
            // A JSON null gives an empty map. Entries with an empty name, or whose array is not
            // exactly two numbers long, are dropped.
            foreach (var (name, size) in JsonSerializer.Deserialize<Dictionary<string, int[]>>(raw) ?? new())
                if (name.Length > 0 && size is { Length: 2 }) slots[name] = (size[0], size[1]);
        }
        catch (JsonException) { }
        return slots;
    }

    public static string Format(IReadOnlyDictionary<string, (int, int)> slots) =>
        JsonSerializer.Serialize(slots.ToDictionary(kv => kv.Key, kv => new[] { kv.Value.Item1, kv.Value.Item2 }, StringComparer.Ordinal),
            new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}
