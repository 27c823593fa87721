using System.Drawing.Drawing2D;

namespace JalvaTec;

/// <summary>대시보드 카드의 공통 그림 — 화면 배율, 카드 테두리, 머리 밑 구분선.</summary>
internal static class DashboardStyle
{
    private static int _screenDpi;

    /// <summary>
    /// The screen's DPI (96 at 100 %). Cards multiply their 96-DPI pixel values by this and divide
    /// by 96. Read once from the screen, so it needs no window handle.
    /// </summary>
    internal static int Dpi(Control control)
    {
        if (_screenDpi > 0) return _screenDpi;
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            _screenDpi = Math.Max(96, (int)Math.Round(g.DpiX));
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ArgumentException or OutOfMemoryException) { _screenDpi = 96; }
        return _screenDpi;
    }

    /// <summary>글꼴 배율 — 알림판·카드의 고정 글꼴을 키울 때 시세 카드와 같은 값을 쓴다.</summary>
    internal static float FontScaleForTest => MarketNewsCard.FontScaleForTest;

    /// <summary>카드 테두리 — 옅은 바깥선 하나와 안쪽 흰 선(살짝 들어간 느낌).</summary>
    internal static void Inset(Graphics g, Rectangle bounds, int dpi)
    {
        if (bounds.Width < 2 || bounds.Height < 2) return;
        var outer = new Rectangle(bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        using (var pen = new Pen(UiTheme.BorderLight)) g.DrawRectangle(pen, outer);
        int inset = Math.Max(1, dpi / 96);
        var inner = Rectangle.Inflate(outer, -inset, -inset);
        if (inner.Width > 0 && inner.Height > 0)
            using (var pen = new Pen(Color.FromArgb(120, Color.White))) g.DrawRectangle(pen, inner);
    }

    /// <summary>카드 머리 밑 가로 구분선 — y 높이에 좌우 inset만큼 띄운다.</summary>
    internal static void Divider(Graphics g, int width, int y, int inset)
    {
        if (width - inset * 2 <= 0) return;
        using var pen = new Pen(UiTheme.BorderLight);
        g.DrawLine(pen, inset, y, width - inset, y);
    }
}

/// <summary>대시보드에서 여는 창 — 주인 창 위에 모달 없이 띄우고, 닫히면 치운다.</summary>
internal static class DashboardPopup
{
    internal static void Show(Form form, Form? owner)
    {
        form.FormClosed += (_, _) => form.BeginInvoke(new Action(form.Dispose));
        if (owner is { IsDisposed: false })
        {
            form.StartPosition = FormStartPosition.CenterParent;
            form.Show(owner);
            // Non-modal forms ignore CenterParent, so the form is centred on the owner by hand.
            var area = Screen.FromControl(owner).WorkingArea;
            form.Location = new Point(
                Math.Clamp(owner.Left + (owner.Width - form.Width) / 2, area.Left, Math.Max(area.Left, area.Right - form.Width)),
                Math.Clamp(owner.Top + (owner.Height - form.Height) / 2, area.Top, Math.Max(area.Top, area.Bottom - form.Height)));
        }
        else form.Show();
    }

    /// <summary>두 번 누르면 open — 카드 안의 글 칸도 카드와 같이 열리게 한다.</summary>
    internal static void OnDoubleClick(Control control, Action open)
    {
        control.DoubleClick += (_, _) => open();
    }
}
