/*
 * Turns a JSON validation summary into a record holding the row count, a parsed error count, a
 * one-line Korean summary and the non-empty error messages.
 */
using System.Text.Json;

namespace JalvaTec;

internal sealed record MeatwatchValidation(
    string Rows, int ErrorCount, string Text, IReadOnlyList<string> Errors)
{
    public static MeatwatchValidation? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing or non-string properties read as empty, so absent totals simply drop out of
            // the summary text.
            string S(string name) => root.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
            // Null means no result was found; a non-boolean found value, like any malformed JSON,
            // throws and is likewise turned into null below.
            if (!root.TryGetProperty("found", out var found) || !found.GetBoolean()) return null;
            var errors = root.TryGetProperty("errors", out var e) && e.ValueKind == JsonValueKind.Array
                ? e.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : [];
            // Only digits are kept, so "12건" parses as 12, and an empty or digitless count becomes
            // 0.
            var n = int.TryParse(new string(S("errorCount").Where(char.IsAsciiDigit).ToArray()), out var v2) ? v2 : 0;
            var text = $"전체 {S("rowCount")} / 정상 {S("successCount")} / 오류 {S("errorCount")}"
                + (S("totalWeight").Length > 0 ? " · " + S("totalWeight") + "kg" : "")
                + (S("totalAmount").Length > 0 ? " · " + S("totalAmount") : "");
            return new MeatwatchValidation(S("rowCount"), n, text, errors);
        }
        catch (Exception) { return null; }
    }
}
