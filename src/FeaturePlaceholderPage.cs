namespace JalvaTec;

/// <summary>
/// 아직 화면이 없는 메뉴 키를 열었을 때의 안내 화면. 오류 대신 이 화면으로 탭이 열린다.
/// </summary>
internal sealed class FeaturePlaceholderPage : UserControl
{
    public FeaturePlaceholderPage(string key)
    {
        Dock = DockStyle.Fill;
        BackColor = UiTheme.PageBg;
        Padding = new Padding(24);
        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        stack.Controls.Add(UiHelpers.Title(PageCatalog.TitleFor(key)));
        stack.Controls.Add(new Label
        {
            AutoSize = true, Font = UiHelpers.BaseFont, ForeColor = UiTheme.TextSecondary,
            Text = "이 화면은 아직 준비 중입니다. 다른 메뉴를 이용해 주세요.",
        });
        Controls.Add(stack);
    }
}
