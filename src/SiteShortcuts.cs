namespace JalvaTec;

/// <summary>
/// 자주 여는 바깥 사이트의 표시 — 단추 앞에 사이트 색의 작은 동그라미 표를 붙여 어디로 가는 단추인지 알아보게 한다.
/// </summary>
internal static class SiteShortcuts
{
    internal sealed record Site(string Name, string Url, Color Color, string Mark);

    public static readonly Site Hometax = new("홈택스", "https://www.hometax.go.kr/", Color.FromArgb(0, 84, 166), "H");

    /// <summary>단추에 size 픽셀 크기의 사이트 표를 붙인다(단추가 없어질 때 그림도 놓는다).</summary>
    public static void AttachIcon(ButtonBase button, Site site, int size)
    {
        var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(site.Color))
        using (var font = new Font("맑은 고딕", size * 0.45f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 0, 0, size - 1, size - 1);
            g.DrawString(site.Mark, font, Brushes.White, new RectangleF(0, 0, size, size), format);
        }
        button.Image = bmp;
        button.Disposed += (_, _) => bmp.Dispose();
    }
}
