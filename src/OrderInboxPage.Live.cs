/*
 * Default list column widths by name, handed to GridLayoutKit.Apply in BuildGrid.
 */
namespace JalvaTec;

internal sealed partial class OrderInboxPage
{
    internal static readonly Dictionary<string, int> ListWidths = new()
    {
        ["Mark"] = 26, ["Store"] = 130, ["Source"] = 86, ["At"] = 84, ["Summary"] = 140, ["Note"] = 76,
    };
}
