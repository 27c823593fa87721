namespace JalvaTec;

/// <summary>작은 고정 창의 공통 단추 — [닫기]를 (x, y)에 두고 창의 취소 단추로 삼는다.</summary>
internal static class StandardForm
{
    internal static Button CancelButton(Form form, int x, int y, string text = "닫기", EventHandler? click = null)
    {
        var button = UiHelpers.OutlineButton(text);
        button.Location = new Point(x, y);
        button.Size = new Size(76, 32);
        if (click is not null) button.Click += click;
        form.Controls.Add(button);
        form.CancelButton = button;
        return button;
    }
}
