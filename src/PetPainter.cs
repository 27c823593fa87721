using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalvaTec;

/// <summary>
/// 수달 장면 한 장을 그리는 화가 — PetMotion의 무대 좌표(폭 Width·높이 Height, 바닥 GroundY)를
/// 배율(baseScale × 화면 배율)만큼 키워, 트럭·상자 소품, 포즈 그림이나 움직임 클립의 한 장, 말풍선을
/// 투명 바탕에 그린다. 그린 그림으로 어느 점이 수달인지(IsPetPixel)도 답한다.
/// </summary>
internal sealed class PetPainter : IDisposable
{
    /// <summary>무대 크기(96dpi, 배율 1).</summary>
    internal const float Width = 440f, Height = 270f;

    /// <summary>PetStage가 자리를 찾을 때 차례로 해 보는 배율 — 큰 것부터.</summary>
    internal static readonly float[] AutoScales = [1f, 0.8f, 0.65f, 0.5f];

    private readonly PetBundle _bundle;
    private readonly float _scale;
    private Bitmap? _last;

    internal PetPainter(PetBundle bundle, float factor, float baseScale)
    {
        _bundle = bundle;
        _scale = factor * baseScale;
        PixelSize = new Size((int)Math.Ceiling(Width * _scale), (int)Math.Ceiling(Height * _scale));
    }

    internal Size PixelSize { get; }

    /// <summary>마지막으로 고른 클립 장 번호(-1은 아직 없음).</summary>
    internal int LastClipIndex { get; private set; } = -1;

    /// <summary>
    /// 프레임의 클립 안 시각에 맞는 장 — 반복이면 되돌고, 아니면 마지막 장에 머문다.
    /// At 24 fps, 0.5 s gives image 12.
    /// </summary>
    internal int ClipIndex(PetFrame frame)
    {
        var clip = _bundle.Clip(frame.Clip);
        int count = clip.Frames.Length;
        int index = (int)Math.Floor(Math.Max(0, frame.ClipTime) * Math.Max(1, clip.Fps));
        index = frame.ClipLoop ? index % count : Math.Min(index, count - 1);
        LastClipIndex = index;
        return index;
    }

    /// <summary>상태줄 아이콘 — 아이콘 포즈를 size×size 안에 맞춰 그린다.</summary>
    internal static Bitmap RenderIcon(PetBundle bundle, int size)
    {
        var source = bundle.Image(bundle.Manifest.IconPose);
        var icon = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(icon);
        g.Clear(Color.Transparent);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        float k = Math.Min(size / (float)source.Width, size / (float)source.Height);
        float w = source.Width * k, h = source.Height * k;
        g.DrawImage(source, (size - w) / 2, size - h, w, h);
        return icon;
    }

    /// <summary>장면 한 장을 surface(PixelSize 이상)에 그린다.</summary>
    internal void Draw(Bitmap surface, PetSceneDef scene, PetFrame frame)
    {
        using var g = Graphics.FromImage(surface);
        g.Clear(Color.Transparent);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.ScaleTransform(_scale, _scale);
        bool truck = scene.Prop == "truck";
        if (truck) DrawProp(g, "truck", frame.TruckX, PetMotion.GroundY, 1f);
        if (truck && frame.Loaded && frame.BoxT < 0) DrawProp(g, "box", frame.TruckX - 8, PetMotion.GroundY - 40, 1f);
        var x = frame.Rider ? frame.TruckX - 20 : frame.X;
        RectangleF body = frame.Clip.Length > 0 && _bundle.ClipReady(frame.Clip) ? DrawClip(g, frame, x) : DrawPose(g, frame, x);
        if (truck && frame.BoxT >= 0)
            DrawProp(g, "box", x + (frame.TruckX - 8 - x) * frame.BoxT, PetMotion.GroundY - 40 * frame.BoxT, 1f);
        if (frame.Bubble.Length > 0) DrawBubble(g, frame.Bubble, body);
        _last = surface;
    }

    private void DrawProp(Graphics g, string role, float x, float ground, float opacity)
    {
        var prop = _bundle.Prop(role);
        var image = _bundle.PropImage(role);
        // The prop stands on the ground at its Bottom row, centred on x.
        Paint(g, image, new RectangleF(x - prop.Width / 2f, ground - prop.Bottom, prop.Width, prop.Height), opacity);
    }

    private RectangleF DrawPose(Graphics g, PetFrame frame, float x)
    {
        var pose = _bundle.Pose(frame.Pose);
        var image = _bundle.Image(frame.Pose);
        float k = frame.Height / pose.CanvasHeight;
        var state = g.Save();
        g.TranslateTransform(x, frame.Y);
        g.RotateTransform(frame.Tilt);
        var dest = new RectangleF(-pose.AnchorX * k, -pose.AnchorY * k, pose.Width * k, pose.Height * k);
        Paint(g, image, dest, frame.Opacity);
        g.Restore(state);
        return new RectangleF(x + dest.X, frame.Y + dest.Y, dest.Width, dest.Height);
    }

    private RectangleF DrawClip(Graphics g, PetFrame frame, float x)
    {
        var clip = _bundle.Clip(frame.Clip);
        int index = ClipIndex(frame);
        var piece = clip.Frames[index];
        var image = _bundle.ClipImages(frame.Clip)[index];
        float k = frame.Height / clip.CanvasHeight;
        var dest = new RectangleF(x + (piece.X - clip.AnchorX) * k, frame.Y + (piece.Y - clip.AnchorY) * k, piece.Width * k, piece.Height * k);
        Paint(g, image, dest, frame.Opacity);
        return dest;
    }

    private static void Paint(Graphics g, Image image, RectangleF dest, float opacity)
    {
        if (opacity >= 0.999f) { g.DrawImage(image, dest); return; }
        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Max(0, opacity) });
        g.DrawImage(image, Rectangle.Round(dest), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
    }

    private static void DrawBubble(Graphics g, string text, RectangleF body)
    {
        using var font = new Font("맑은 고딕", 11f, FontStyle.Bold, GraphicsUnit.Pixel);
        var size = g.MeasureString(text, font, 180);
        var box = new RectangleF(Math.Max(2, Math.Min(Width - size.Width - 18, body.X + body.Width / 2 - size.Width / 2 - 8)),
            Math.Max(2, body.Y - size.Height - 22), size.Width + 16, size.Height + 10);
        DeskArt.FillRound(g, Color.FromArgb(245, Color.White), box, 9);
        DeskArt.StrokeRound(g, Color.FromArgb(160, 90, 90, 100), 1f, box, 9);
        using var tail = new GraphicsPath();
        float cx = Math.Clamp(body.X + body.Width / 2, box.Left + 12, box.Right - 12);
        tail.AddPolygon(new[] { new PointF(cx - 6, box.Bottom - 1), new PointF(cx + 6, box.Bottom - 1), new PointF(cx, box.Bottom + 9) });
        using (var fill = new SolidBrush(Color.FromArgb(245, Color.White))) g.FillPath(fill, tail);
        using var ink = new SolidBrush(DeskArt.Ink);
        g.DrawString(text, font, ink, new RectangleF(box.X + 8, box.Y + 5, size.Width, size.Height));
    }

    /// <summary>점 p(그림 안 좌표)가 마지막 그림에서 비치지 않는 점인지 — 수달·소품·말풍선 자리만 누를 수 있다.</summary>
    internal bool IsPetPixel(Point p)
    {
        if (_last is null || p.X < 0 || p.Y < 0 || p.X >= Math.Min(_last.Width, PixelSize.Width) || p.Y >= Math.Min(_last.Height, PixelSize.Height)) return false;
        return _last.GetPixel(p.X, p.Y).A > 24;
    }

    public void Dispose() => _last = null;
}
