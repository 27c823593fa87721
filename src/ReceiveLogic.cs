/*
 * Turns a receipt-parser JSON response into display data, fills in the user's own code, name and
 * unit quantity from saved item maps, and writes the lines out as tab-separated text, plain CSV or
 * a hand-terminal import CSV. Parse builds ReceivedDocData, ApplyMaps returns mapped copies of the
 * lines, and the export methods read those lines. HandTerminalWarnings reports lines that lack a
 * code or have a non-integer MyQty, which the hand-terminal CSV leaves blank or rounds. The only
 * shared state is the static Headers array.
 */
using System.Text.Json;
namespace JalvaTec;

/// <summary>영수증 파서 응답 → 표시용 데이터(탭/CSV 출력) + 내 품목 매핑 적용.</summary>
internal static class ReceiveLogic
{
    public static string NormalizeCode(string text)
    {
        // Only ASCII digits survive the UiHelpers.ToAsciiDigit step, and anything but exactly six
        // digits gives an empty string, so "12-34 56" becomes "123456" while "1234567" becomes "".
        // Null input also gives "".
        var digits = new string((text ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 6 ? digits : "";
    }

    public static ReceivedDocData Parse(string json)
    {
        // Invalid JSON throws here. The document is disposed on return, so every value is copied
        // out as a string or decimal first.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var lines = new List<ReceiveLine>();
        if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            int no = 0;
            foreach (var it in items.EnumerateArray())
            {
                // The counter advances before nameless items are skipped, so No keeps each item's
                // position in the array. If item 2 has no name, the lines are numbered 1 and 3.
                no++;
                string name = Str(it, "name");
                if (name.Length == 0) continue;
                lines.Add(new ReceiveLine(no, name, Str(it, "specification"), Str(it, "unit"),
                    Num(it, "quantity"), Num(it, "unit_price"), Num(it, "amount"), Str(it, "remark")));
            }
        }
        return new ReceivedDocData(Str(root, "token"), Str(root, "supplier"), Str(root, "store_name"),
            Str(root, "sale_date"), lines);
    }

    private static string Str(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return "";
        // Non-string values such as numbers or booleans come back as their raw JSON text, so 123
        // becomes "123".
        return v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Null or JsonValueKind.Undefined => "", _ => v.ToString() };
    }
    private static decimal Num(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return 0m;
        // A number too large for decimal falls through to 0. Strings are parsed with the invariant
        // culture and NumberStyles.Any, so "1,200" reads as 1200, and any unparsable value gives
        // 0.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var p)) return p;
        return 0m;
    }

    /// <summary>
    /// The unit-separator character keeps name "A B" with an empty spec apart from name "A" with
    /// spec "B".
    /// </summary>
    public static string MapKey(string name, string spec) => name.Trim() + "\u001F" + spec.Trim();
    /// <summary>저장된 매핑으로 내 바코드/내 상품명/내 수량(=입수×수량, 기본 1) 채우기.</summary>
    public static List<ReceiveLine> ApplyMaps(IEnumerable<ReceiveLine> lines, IReadOnlyList<ReceiveItemMap> maps)
    {
        var exact = new Dictionary<string, ReceiveItemMap>(StringComparer.Ordinal);
        var byName = new Dictionary<string, ReceiveItemMap>(StringComparer.Ordinal);
        foreach (var m in maps)
        {
            // When two maps share a name and spec, the later one overwrites the earlier.
            exact[MapKey(m.ItemName, m.Spec)] = m;
            byName.TryAdd(m.ItemName.Trim(), m);                 // 같은 품명이면 첫 매핑(규격 포함보다 낮은 우선순위)
        }
        return lines.Select(l =>
        {
            // A name plus spec match is tried first, then a name-only match. Lines with no match
            // come back unchanged.
            if (!exact.TryGetValue(MapKey(l.Name, l.Spec), out var m) && !byName.TryGetValue(l.Name.Trim(), out m)) return l;
            // A zero or negative saved unit quantity counts as 1.
            decimal unitQty = m.MyUnitQty <= 0 ? 1m : m.MyUnitQty;
            return l with { MyCode = m.MyCode, MyName = m.MyName, MyUnitQty = unitQty };
        }).ToList();
    }

    /// <summary>엑셀에 붙여넣을 TSV(탭 구분).</summary>
    public static string Tsv(ReceivedDocData doc)
    {
        var sb = new System.Text.StringBuilder();
        // Clean strips tabs and line breaks from each cell, so every record stays on one
        // CRLF-terminated row.
        sb.Append(string.Join('\t', Headers)).Append("\r\n");
        foreach (var r in doc.Lines)
            sb.Append(string.Join('\t', Row(r).Select(Clean))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>CSV(엑셀에서 바로 열림). BOM으로 한글 깨짐 방지.</summary>
    public static string Csv(ReceivedDocData doc)
    {
        var sb = new System.Text.StringBuilder("\uFEFF");
        sb.Append(string.Join(',', Headers.Select(Quote))).Append("\r\n");
        foreach (var r in doc.Lines)
            sb.Append(string.Join(',', Row(r).Select(Quote))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// The order here must match Row, ten columns.
    /// </summary>
    private static readonly string[] Headers = { "내 코드/바코드", "내 상품명", "품목", "규격", "단위", "수량", "내 수량", "단가", "금액", "비고" };

    private static IEnumerable<string> Row(ReceiveLine l) =>
        new[] { l.MyCode, l.MyName, l.Name, l.Spec, l.Unit, N(l.Qty), N(l.MyQty), N(l.UnitPrice), N(l.Amount), l.Remark };

    /// <summary>핸드단말기 입고 CSV(구분,공급사코드,바코드,수량,금액,판매단가,상품명,공급자품목,비고).
    /// 바코드 빈 줄은 맨 아래(입력 밀림 방지). 구분 R=반품(행 음수→판매처리). 판매단가 0 = 미설정.
    /// 수량은 정수(반올림, 음수면 절댓값).</summary>
    public static string HandTerminalCsv(ReceivedDocData doc, string supplierCode)
    {
        var sb = new System.Text.StringBuilder("\uFEFF");
        sb.Append("구분,공급사코드,바코드,수량,금액,판매단가,상품명,공급자품목,비고\r\n");
        // Lines without a code sort after lines with one. Within each group the original No order
        // is kept.
        foreach (var l in doc.Lines.OrderBy(l => l.MyCode.Trim().Length == 0 ? 1 : 0).ThenBy(l => l.No))
        {
            // Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
            int qty = (int)System.Math.Round(l.MyQty, System.MidpointRounding.AwayFromZero);
            // Return status depends on the sign of Qty, not MyQty. Both quantity and amount are
            // then written as absolute values.
            string gubun = l.Qty < 0 ? "R" : "P";            // 반품행은 수량↓ 금액↓(음수)
            // The note cell says no barcode, or, when rounding changed MyQty, shows it, for
            // example "수량 2.5 → 3".
            string[] cells =
            {
                gubun,                                        // 구분: P 구매 / R 반품(판매)
                supplierCode.Trim(),                          // 공급사코드
                l.MyCode.Trim().Length == 0 ? "" : l.MyCode.Trim(),
                System.Math.Abs(qty).ToString(System.Globalization.CultureInfo.InvariantCulture),  // 수량(양수)
                N(System.Math.Abs(l.Amount)),                 // 금액(양수)
                "0",                                          // 판매단가 = 미설정(손대지 않음)
                l.MyName.Trim().Length == 0 ? l.Name : l.MyName,   // 상품명
                (l.Name + " " + l.Spec).Trim(),               // 공급자품목(참고)
                l.MyCode.Trim().Length == 0 ? "바코드 없음" : (decimal)qty != l.MyQty ? $"수량 {N(l.MyQty)} → {qty}" : ""
            };
            sb.Append(string.Join(',', cells.Select(Quote))).Append("\r\n");
        }
        return sb.ToString();
    }

    /// <summary>반출 전 점검 경고(바코드 없는 줄·비정수 수량). 비어 있으면 바로 진행.</summary>
    public static List<string> HandTerminalWarnings(ReceivedDocData doc)
    {
        var warn = new List<string>();
        var noBarcode = doc.Lines.Where(l => l.MyCode.Trim().Length == 0).ToList();
        if (noBarcode.Count > 0)
            warn.Add($"바코드(내 코드)가 빈 줄 {noBarcode.Count}: {string.Join(", ", noBarcode.Select(l => l.Name).Take(5))}{(noBarcode.Count > 5 ? " …" : "")}");
        var fractional = doc.Lines.Where(l => l.MyQty != System.Math.Round(l.MyQty)).ToList();
        if (fractional.Count > 0)
            warn.Add("수량이 정수가 아닌 줄(입수 환산 확인): " + string.Join(", ", fractional.Select(l => $"{l.Name} {N(l.MyQty)}").Take(5)));
        return warn;
    }

    /// <summary>
    /// Keeps up to three decimals and drops trailing zeros, so 2.50 becomes "2.5" and 1.23456
    /// becomes "1.235".
    /// </summary>
    private static string N(decimal v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    private static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace("\r", "").Replace('\n', ' ');
    private static string Quote(string s)
    {
        s = (s ?? "").Replace("\r", "").Replace('\n', ' ');
        // A cell is quoted only if it holds a comma or a quote, and inner quotes are doubled, so
        // a"b becomes "a""b".
        return s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>파일명에 못 쓰는 문자 제거.</summary>
    public static string SafeFileName(string s)
    {
        var bad = System.IO.Path.GetInvalidFileNameChars();
        // Each invalid character becomes an underscore and the result is trimmed. Null gives an
        // empty string.
        return new string((s ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
    }
}
