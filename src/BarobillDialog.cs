namespace JalvaTec;

/// <summary>작은 고정 창의 아래 줄 단추 — 자리(x, y)를 정해 붙인다. 삭제는 빨간 글씨, 주 동작은 강조색.</summary>
internal static class BarobillDialog
{
    internal static Button DangerButton(Form form, int x, int y, string text, EventHandler click)
    {
        var button = UiHelpers.OutlineButton(text);
        button.ForeColor = UiTheme.Danger;
        return Place(form, button, x, y, click);
    }

    internal static Button AccentButton(Form form, int x, int y, string text, EventHandler click)
        => Place(form, UiHelpers.PrimaryButton(text), x, y, click);

    private static Button Place(Form form, Button button, int x, int y, EventHandler click)
    {
        button.Location = new Point(x, y);
        button.Size = new Size(76, 32);
        button.Click += click;
        form.Controls.Add(button);
        return button;
    }
}
