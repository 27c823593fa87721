namespace JalvaTec;

/// <summary>
/// 매입 입력의 입수 환산.
///   봉고 명세서는 밴드마다 규격이 달라 한 배치 안에 입수가 다를 수 있으므로 전역 설정이 아니라
///   (매입처, 품목)별로 기억한다.
/// </summary>
internal static class PurchasePack
{
    /// <summary>입수로 받아들이는 상한.</summary>
    private static readonly decimal MaxPack = 10000m;
    // 글자 입구: 1234*8 / 12X24 / 9x7 / 24×2 — 규격 수량이 아니라 입수를 뽑는다.
    //   * x × 는 곱셈 기호에서 오므로 셋을 동급으로 둔다.
    private static readonly System.Text.RegularExpressions.Regex PackTail
        = new(@"[*xX×]\s*([0-9]{1,4})(?=\s*(?:[*xX×]|$|[^0-9.]))", System.Text.RegularExpressions.RegexOptions.Compiled);
    // 입력 칸에 적는 배율("×8000").
    private static readonly System.Text.RegularExpressions.Regex TimesInput
        = new(@"^\s*[*xX×]\s*([0-9]{1,5}(?:\.[0-9]+)?)\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    internal static string Key(long partnerId, long productId) => $"purchase.pack.{partnerId}.{productId}";

    internal static decimal? Remembered(AppDb db, long partnerId, long productId)
    {
        if (partnerId <= 0 || productId <= 0) return null;
        // A stored value outside 1 to MaxPack reads as nothing remembered.
        return decimal.TryParse(db.GetSetting(Key(partnerId, productId), ""),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v)
               && v >= 1m && v <= MaxPack ? v : null;
    }

    internal static void Remember(AppDb db, long partnerId, long productId, decimal pack,
        string productName, string partnerName)
    {
        // A pack of 1 is stored too, and Convert reads it as keep the slip quantity.
        if (partnerId <= 0 || productId <= 0 || pack < 1m || pack > MaxPack) return;
        var text = pack.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // An unchanged value skips both the save and the activity log. The text keeps at most two
        // decimals.
        if (db.GetSetting(Key(partnerId, productId), "") == text) return;
        db.SaveSetting(Key(partnerId, productId), text);
        db.LogActivity("품목", "매입 입수 기억",
            pack == 1m ? $"{partnerName} {productName}: 명세서 수량 그대로(박스)"
                       : $"{partnerName} {productName}: 명세서 수량 × {text} (금액 그대로)");
    }

    /// <summary>
    /// 명세서 수량(박스 + 낱개)을 카탈로그 단위로 환산. 입수는 명세서 입수 항목 → 이 매입처에 기억한 입수
    /// → 규격 글자 순으로 고른다. 명세서 수량이 박스 수와 같을 때만 쓰고, 기억한 입수가 1이면 환산하지 않는다.
    /// 낱개는 입수로 곱하지 않고 그대로 덧붙인다. 금액은 명세서 그대로 둔다.
    /// </summary>
    internal static (decimal Quantity, decimal Boxes, decimal Pack, string Note)? Convert(decimal paperQty,
        decimal? boxes, decimal? ea, decimal? paperPack, decimal? remembered, decimal? specPack = null)
    {
        // Converts only when the slip quantity equals the box count. A remembered pack of 1 means
        // keep the slip quantity, so it blocks every other source.
        if (!(boxes is > 0m) || paperQty != boxes.Value || remembered == 1m) return null;
        // Priority is slip pack, then remembered, then spec. A value of 1 at one source falls
        // through to the next.
        var pack = paperPack is > 1m ? paperPack : remembered is > 1m ? remembered : specPack;
        if (!(pack is > 1m) || pack.Value > MaxPack) return null;
        var box = boxes.Value;
        var loose = ea is > 0m ? ea.Value : 0m;
        // Loose units are added, not multiplied: 3 boxes, pack 24 and 5 loose give 3 × 24 + 5 =
        // 77.
        var quantity = box * pack.Value + loose;
        if (quantity > 1000000m) return null;
        var packText = pack.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var source = paperPack is > 1m ? "명세서 입수 항목"
                   : remembered is > 1m ? "이 매입처에 기억한 입수" : "규격 글자";
        var note = $"박스 {box:0.##} × {packText}{(loose > 0m ? $" + 낱개 {loose:0.##}" : "")} = {quantity:0.##} · {source} · 금액은 명세서 그대로";
        return (quantity, box, pack.Value, note);
    }

    /// <summary>
    /// FormKC folds full-width digits and signs to ASCII so both patterns match them.
    /// </summary>
    internal static string Normalize(string? text)
        => (text ?? "").Normalize(System.Text.NormalizationForm.FormKC);

    internal static decimal? FromSpec(string? spec)
    {
        var t = Normalize(spec).Trim();
        if (t.Length == 0) return null;
        decimal pack = 1m;
        bool any = false;
        foreach (System.Text.RegularExpressions.Match m in PackTail.Matches(t))
        {
            // Digits only, and a zero factor rejects the whole spec.
            if (!decimal.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0) return null;
            pack *= v;
            if (pack > MaxPack) return null;
            any = true;
        }
        // Only numbers after a multiply sign count, and they are multiplied together: "10*2*3"
        // gives 6, "12X24" gives 24.
        return any && pack > 1m && pack <= MaxPack ? pack : null;
    }

    /// <summary>행을 고치는 자리 전용: 맨 앞 "×8000" → 8000. 그 외에는 null.</summary>
    internal static decimal? TimesOf(string? text)
    {
        var m = TimesInput.Match(Normalize(text));
        return m.Success && decimal.TryParse(m.Groups[1].Value,
                   System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v)
               && v >= 1m && v <= MaxPack ? v : null;
    }

    /// <summary>
    /// "항목 포갬": 한 밴드가 셀 폭에 잘려 둘로 나온 경우를,
    /// 명세서 총액과 항목 합계가 일치할 때만 한 항목으로 합칠 수 있다고 본다.
    /// </summary>
    internal static bool CanFold(System.Collections.Generic.IReadOnlyCollection<GeminiScanLine> lines,
        decimal grandTotal)
        => grandTotal > 0m && lines.Count > 0 && !lines.Any(x => !(x.LineTotal > 0m))
           && Math.Abs(lines.Sum(x => x.LineTotal!.Value) - grandTotal)
               <= Math.Max(2m, grandTotal * 0.005m);
}
