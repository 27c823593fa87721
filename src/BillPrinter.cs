namespace JalvaTec;

/// <summary>명단 화면 단추줄의 모양 조각 — 메뉴 앞 꺾쇠, 자주 안 쓰는 단추를 접어 두는 「⋯ 더보기」.</summary>
internal static class BillPrinter
{
    internal const string GlyphChevron = "›";

    /// <summary>단추들을 「⋯ 더보기」 아래 펼침 칸에 그대로 옮긴다. 누르면 그 단추가 할 일을 하고 칸을 닫는다.</summary>
    internal static FlowLayoutPanel MakeOverflowMenu(params Button[] buttons)
    {
        var more = UiHelpers.ToolbarButton("⋯ 더보기");
        var drop = new ToolStripDropDown { Padding = new Padding(4), AutoClose = true };
        int width = Math.Max(180, buttons.Select(b => b.PreferredSize.Width + 16).DefaultIfEmpty(0).Max());
        foreach (var button in buttons)
        {
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Click += (_, _) => drop.Close();
            drop.Items.Add(new ToolStripControlHost(button) { AutoSize = false, Size = new Size(width, Math.Max(30, button.PreferredSize.Height)), Margin = new Padding(0, 1, 0, 1) });
        }
        more.Click += (_, _) => drop.Show(more, new Point(0, more.Height));
        more.Disposed += (_, _) => drop.Dispose();
        return UiHelpers.Zone(more);
    }
}
