using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// Parses free text / photo OCR of a purchase in Korean trader formats into
/// rows. A line can start with a barcode (convenience-store receipt style), then
/// "<name> [spec] [qty [unit]] [unit-price] [total]"; headers/totals are
/// skipped. Heuristics — any result is reviewed in the grid.
/// </summary>
internal static class PurchaseTextParser
{
    /// <summary>
    /// Amount is derived, never stored: Qty 2 at UnitPrice 3000 gives 6000. Barcode stays empty
    /// when the line has none.
    /// </summary>
    internal sealed record Item(string Name, string Spec, decimal Qty, decimal UnitPrice, string Raw, string Barcode = "")
    {
        public decimal Amount => Qty * UnitPrice;
    }

    public static List<Item> Parse(string? text)
    {
        var result = new List<Item>();
        if (string.IsNullOrWhiteSpace(text)) return result;
        text = PastedTextPrep.Normalize(text);
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Replace('\t', ' ').Trim();
            // DateRe is unanchored, so any line containing a date like four digits, separator,
            // digits, separator, digits is dropped whole, even if it also holds an item.
            if (line.Length == 0 || SkipRe.IsMatch(line) || TotalRe.IsMatch(line) || DateRe.IsMatch(line)) continue;
            var it = ParseLine(line);
            if (it != null) result.Add(it);
        }
        return result;
    }

    private static readonly Regex LeadingBarcode = new(@"^\s*(?<code>\d{8,14})\s+(?=\S)", RegexOptions.Compiled);
    /// <summary>
    /// Only used when no leading barcode matched. The lookbehind needs a space first, so a barcode
    /// glued to the name is not taken.
    /// </summary>
    private static readonly Regex TrailingBarcode = new(@"(?<=\s)(?<code>\d{8,14})\s*$", RegexOptions.Compiled);
    private static readonly Regex SkipRe = new(@"^\s*(합\s*계|총\s*계|소\s*계|공급가|부가세|VAT|매입처|거래처|공급자|사업자|전화|주소|일자|날짜|거래일|no\.?|번호|품\s*명|품목명|규\s*격|수\s*량|단\s*가|금\s*액)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TotalRe = new(@"^\s*(합\s*계|총\s*액|총\s*합계)", RegexOptions.Compiled);
    private static readonly Regex DateRe = new(@"\d{4}\s*[-./]\s*\d{1,2}\s*[-./]\s*\d{1,2}", RegexOptions.Compiled);
    private static readonly Regex TrailingNumber = new(@"(?<=^|\s)(?<n>-?[\d][\d,]*(?:\.\d+)?)\s*원?\s*$", RegexOptions.Compiled);
    private static readonly Regex TrailingQtyUnit = new(
        @"(?<n>\d+(?:\.\d+)?)\s*(?<u>box|BOX|Box|pack|PACK|Pack|pk|ea|EA|Ea|kg|KG|Kg|g|G|박스|상자|팩|단|망|봉|봉지|개|판|포기|뿌리|쪽|장|매|통|입|줄|묶음|자루|근|속|키로|킬로)\s*$",
        RegexOptions.Compiled);
    private static readonly Regex SpecRe = new(@"[(\[]?\s*(?<spec>\d+(?:\.\d+)?\s*(?:kg|KG|Kg|g|G|키로|킬로|박스|망|입|미|수|통|팩|봉|매|장|리터|L|ml))\s*[)\]]?", RegexOptions.Compiled);

    public static Item? ParseLine(string line)
    {
        var rest = line.Trim();
        if (rest.Length == 0) return null;

        // POS receipt rows start with the barcode ("8801245002266 1 ...") —
        // strip it fore or aft so it never leaks into the spec/name.
        string barcode = "";
        // A leading 8–14 digit run is taken as a barcode without a check-digit test.
        var bm = LeadingBarcode.Match(rest);
        if (bm.Success)
        {
            barcode = bm.Groups["code"].Value;
            rest = rest[bm.Length..].TrimStart();
        }
        else
        {
            var tm = TrailingBarcode.Match(rest);
            // A trailing run could also be a price or total, so it counts as a barcode only if
            // BarcodeCheck.IsValid accepts it. Otherwise it stays and is read as a number below.
            if (tm.Success && BarcodeCheck.IsValid(tm.Groups["code"].Value))
            {
                barcode = tm.Groups["code"].Value;
                rest = rest[..tm.Index].TrimEnd();
            }
        }

        var nums = new List<decimal>();
        // peel up to 3 trailing plain numbers: total? -> price -> qty
        while (nums.Count < 3)
        {
            var m = TrailingNumber.Match(rest);
            // Commas are stripped and invariant culture is used, so "12,000원" becomes 12000 and
            // "1.5" stays a decimal.
            if (!m.Success || !decimal.TryParse(m.Groups["n"].Value.Replace(",", ""), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n)) break;
            var before = rest[..m.Index].TrimEnd();
            // Inserting at the front keeps left-to-right order: "사과 2 3,000 6,000" gives [2, 3000,
            // 6000].
            nums.Insert(0, n);
            rest = before;
            if (before.Length == 0) break;
        }

        if (nums.Count == 0)
        {
            // Fallback for quantity glued to a unit, like "3박스", which TrailingNumber cannot
            // match.
            var u = TrailingQtyUnit.Match(rest);
            if (u.Success && decimal.TryParse(u.Groups["n"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n))
            {
                nums.Add(n);
                rest = rest[..u.Index].TrimEnd();
            }
        }

        var name = rest.Trim(' ', '·', '-', ':', ',', '|');
        if (name.Length == 0) return null;

        // At most three numbers are peeled, so with three the total is ignored and only qty and
        // unit price are kept.
        var (qty, price) = nums.Count switch
        {
            >= 3 => (nums[^3], nums[^2]),   // qty, unit, total
            2 => (nums[0], nums[1]),        // qty, unit|total
            1 => (nums[0], 0m),             // qty only
            _ => (1m, 0m)
        };

        // two trailing numbers, a big one before a small one: read as price then qty.
        if (nums.Count == 2 && qty > 1000m && price <= 100m) (qty, price) = (price, qty);

        var spec = "";
        var sm = SpecRe.Match(name);
        if (sm.Success)
        {
            // Only the first spec is taken, spaces removed: "1.5 kg" becomes "1.5kg".
            spec = sm.Groups["spec"].Value.Replace(" ", "");
            name = name.Remove(sm.Index, sm.Length).Trim(' ', '(', ')', '[', ']', '-', '·');
        }
        if (name.Length == 0) return null;

        // Zero or negative qty becomes 1 and a negative price becomes 0. Raw keeps the whole line,
        // barcode included.
        return new Item(name, spec, qty <= 0 ? 1m : qty, price < 0 ? 0 : price, line.Trim(), barcode);
    }
}
