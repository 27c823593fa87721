/*
 * Keeps per-area display sizes and an optional color map as JSON in the settings store, keyed by
 * area name. Load falls back to defaults when the stored text is not valid JSON and clamps the
 * sizes. Save calls AppMode.EnsureWritable before it writes. StockAreaDrag pairs an area with an
 * optional product id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace JalvaTec;

sealed record StockAreaLook(
    float ItemSize = 12f,
    float QuantitySize = 18f,
    Dictionary<string, int>? Colors = null)
{
    internal static StockAreaLook Load(AppDb db, string area)
    {
        try
        {
            var look = JsonSerializer.Deserialize<StockAreaLook>(
                db.GetSetting("stock.areas.look." + area, ""));
            // Stored sizes outside 9–32 and 10–44 are pulled to the nearest bound, so a
            // QuantitySize of 50 loads as 44.
            if (look is not null)
                return look with
                {
                    ItemSize = Math.Clamp(look.ItemSize, 9f, 32f),
                    QuantitySize = Math.Clamp(look.QuantitySize, 10f, 44f)
                };
        }
        catch (JsonException) { }
        return new();
    }

    internal void Save(AppDb db, string area)
    {
        AppMode.EnsureWritable();
        db.SaveSetting("stock.areas.look." + area, JsonSerializer.Serialize(this));
    }
}

sealed record StockAreaDrag(string Area, long? Product = null);
