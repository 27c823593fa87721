/*
 * Turns a rescanned order into either the full line list or only the quantity changes against a
 * stored baseline. Totals sums quantities per key of trimmed name, spec and unit, and keeps
 * negative-quantity lines under a separate key. Apply loads a Snapshot kept as JSON in a setting,
 * picks the baseline, stores the new totals beside it, then hands both to Compute. If any nonzero
 * baseline quantity moved toward zero, the full list is returned flagged Decreased; otherwise only
 * the groups that changed are returned as extra lines.
 */
using System.Text.Json;

namespace JalvaTec;

internal static class OrderRevision
{
    internal const string AddMemo = "추가 주문";

    internal static string Key(GeminiScanLine l)
    {
        return $"{l.Name.Trim()}|{l.Spec.Trim()}|{l.Unit.Trim()}{(l.Quantity < 0 ? "|반품" : "")}";
    }

    internal static Dictionary<string, decimal> Totals(IEnumerable<GeminiScanLine> lines)
    {
        return lines.GroupBy(Key)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
    }

    internal static Snapshot Load(AppDb db, string settingKey)
    {
        try
        {
            // Deserializing the empty default throws JsonException, so a missing setting falls
            // back to empty maps, and null dictionaries in stored JSON also become empty.
            var s = JsonSerializer.Deserialize<Snapshot>(db.GetSetting(settingKey, ""));
            if (s != null)
            {
                return new(s.Qty ?? [], s.Base ?? []);
            }
        }
        catch (JsonException)
        {
        }

        return new([], []);
    }

    internal static void Save(AppDb db, string settingKey, Snapshot s)
    {
        db.SaveSetting(settingKey, JsonSerializer.Serialize(s));
    }

    /// <summary>스캔 결과를 갱신한다. previousSaved가 이 양식으로 저장된 직전 결과인지는
    /// 호출자가 판단한다.</summary>
    internal static Result Apply(AppDb db, string settingKey, List<GeminiScanLine> full,
        bool previousSaved)
    {
        var snap = Load(db, settingKey);
        // After a saved result, the last scan's totals become the new baseline; otherwise the old
        // base is kept, so repeated unsaved rescans compare against the same base.
        var baseMap = previousSaved ? snap.Qty : snap.Base;
        Save(db, settingKey, new(Totals(full), baseMap));
        return Compute(full, baseMap);
    }

    internal static Result Compute(List<GeminiScanLine> full, Dictionary<string, decimal> baseQty)
    {
        // An empty baseline means there is nothing to compare with, so the full list comes back
        // unchanged with an empty summary.
        if (baseQty.Count == 0)
        {
            return new(full, false, false, "");
        }

        var now = Totals(full);
        // Multiplying by the base's sign also catches returns shrinking, e.g. base -4, now -2
        // gives (-2+4)*-1 = -2; base 5, now 3 gives -2; a key missing now counts as 0.
        if (baseQty.Any(b => b.Value != 0
            && (now.GetValueOrDefault(b.Key) - b.Value) * Math.Sign(b.Value) < 0))
        {
            var changed = baseQty
                .Where(b => b.Value != 0
                    && (now.GetValueOrDefault(b.Key) - b.Value) * Math.Sign(b.Value) < 0)
                .Select(b =>
                {
                    var parts = b.Key.Split('|');
                    // Only return keys carry the fourth part.
                    var nm = parts.Length > 3 && parts[3] == "반품" ? parts[0] + "(반품)" : parts[0];
                    return nm + " " + Fmt(b.Value) + "→" + Fmt(now.GetValueOrDefault(b.Key));
                });
            return new(full, false, true, string.Join(", ", changed));
        }

        var delta = new List<GeminiScanLine>();
        var notes = new List<string>();
        foreach (var g in full.GroupBy(Key))
        {
            // With no decrease found, e.g. base 5 and now 8 gives diff 3 and memo "추가 주문 +3".
            var diff = g.Sum(x => x.Quantity) - baseQty.GetValueOrDefault(g.Key);
            if (diff == 0)
            {
                continue;
            }

            var first = g.First();
            // The unit price comes from the group's last line, while every other field is copied
            // from the first.
            var price = g.Last().UnitPrice;
            var tag = $"{AddMemo} {Signed(diff)}";
            delta.Add(new()
            {
                RemoteKey = first.RemoteKey,
                Code = first.Code,
                Name = first.Name,
                Spec = first.Spec,
                Unit = first.Unit,
                Origin = first.Origin,
                Quantity = diff,
                UnitPrice = price,
                Amount = diff * price,
                Confidence = first.Confidence,
                Barcodes = first.Barcodes,
                Memo = first.Memo.Length > 0 ? tag + " · " + first.Memo : tag
            });
            notes.Add(first.Name + " " + Signed(diff) + first.Unit);
        }

        return new(delta, true, false, string.Join(", ", notes));
    }

    private static string Fmt(decimal v)
    {
        // Invariant culture with at most three decimals, so 2.50 prints as "2.5".
        return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Signed(decimal v)
    {
        return v >= 0 ? "+" + Fmt(v) : Fmt(v);
    }

    internal sealed record Snapshot(Dictionary<string, decimal> Qty, Dictionary<string, decimal> Base);

    internal sealed record Result(List<GeminiScanLine> Lines, bool DeltaOnly, bool Decreased,
        string Summary);
}
