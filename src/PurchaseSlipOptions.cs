namespace JalvaTec;

/// <summary>
/// The optional boxes printed on a purchase slip, as nine independent options. The state lives in
/// one immutable record, so every consumer takes a snapshot and passes it on.
/// </summary>
/// <remarks>
/// <c>From</c> ignores unknown words, so a stored setting with an extra key still loads.
/// </remarks>
internal sealed record PurchaseSlipOptions(bool Origin, bool Shipper, bool Spec, bool Cost, bool Commission, bool Amount, bool Sale, bool Margin, bool Note)
{
    /// <summary>
    /// Order here sets the order of keys written by ToSetting; each key must match a case in Has
    /// and a Contains in From.
    /// </summary>
    internal static readonly (string Key, string Label)[] Items =
    {
        ("origin", "원산지"),
        ("shipper", "출하자"),
        ("spec", "규격"),
        ("cost", "매입단가"),
        ("commission", "상장수수료"),
        ("amount", "금액"),
        ("sale", "판매가"),
        ("margin", "마진율"),
        ("note", "비고 칸"),
    };

    /// <summary>
    /// An unknown key reads as off.
    /// </summary>
    internal bool Has(string key) => key switch
    {
        "origin" => Origin,
        "shipper" => Shipper,
        "spec" => Spec,
        "cost" => Cost,
        "commission" => Commission,
        "amount" => Amount,
        "sale" => Sale,
        "margin" => Margin,
        "note" => Note,
        _ => false,
    };

    internal static PurchaseSlipOptions From(System.Collections.Generic.ISet<string> keys) => new(
        keys.Contains("origin"), keys.Contains("shipper"), keys.Contains("spec"), keys.Contains("cost"),
        keys.Contains("commission"), keys.Contains("amount"), keys.Contains("sale"), keys.Contains("margin"),
        keys.Contains("note"));

    /// <summary>The stored CSV of the chosen keys, in the order of <see cref="Items"/>.</summary>
    internal string ToSetting() => string.Join(",", Items.Where(i => Has(i.Key)).Select(i => i.Key));

    /// <summary>What a slip looks like before the setting exists: the historical columns.</summary>
    internal static PurchaseSlipOptions Legacy(bool showCost) => new(
        Origin: false, Shipper: true, Spec: true, Cost: showCost, Commission: false, Amount: showCost,
        Sale: true, Margin: showCost, Note: true);

    internal static PurchaseSlipOptions Load(AppDb db)
    {
        var columns = db.GetSetting(PurchaseSlip.ColumnsKey, "");
        // An empty setting means it was never saved, so the older show_cost flag decides through
        // Legacy; that flag defaults to "1", so cost columns show.
        if (columns.Length == 0) return Legacy(db.GetSetting(PurchaseSlip.ShowCostKey, "1") != "0");
        return From(columns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet());
    }

    internal void Save(AppDb db)
    {
        // Saves "none" when every box is off, so reading it back is not mistaken for an unsaved
        // setting. "none" matches no key, so From turns everything off.
        db.SaveSetting(PurchaseSlip.ColumnsKey, ToSetting().Length == 0 ? "none" : ToSetting());
        // Keeps the older show_cost key in step with Cost.
        db.SaveSetting(PurchaseSlip.ShowCostKey, Cost ? "1" : "0");
    }
}
