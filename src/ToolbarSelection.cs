namespace JalvaTec;

/// <summary>툴바 메뉴 고르기 — 체크는 PageCatalog.ToolbarLimit개까지. 넘기려 하면 체크를 막고 tooMany로 알린다.</summary>
internal static class ToolbarSelection
{
    internal static void Attach(CheckedListBox list, Action tooMany)
    {
        list.ItemCheck += (_, e) =>
        {
            // CheckedItems does not yet include the item being checked while ItemCheck runs.
            if (e.NewValue == CheckState.Checked && e.CurrentValue != CheckState.Checked && list.CheckedItems.Count >= PageCatalog.ToolbarLimit)
            {
                e.NewValue = e.CurrentValue;
                list.BeginInvoke(tooMany);
            }
        };
    }
}
