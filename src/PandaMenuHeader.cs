using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalvaTec;

/// <summary>
/// 수달 메뉴 맨 위의 그림 카드 — 인사 클립의 한 장(Frame, 없으면 멈춘 그림)과 이름, 말 명령을 쓸 수 있으면
/// 길게 눌러 말하라는 안내를 그린다. 누를 수 없는 머리 칸이다.
/// </summary>
internal sealed class PandaMenuHeader : ToolStripItem
{
    private readonly Bitmap? _fallback;
    private Bitmap? _frame;
    private bool _voice;

    internal PandaMenuHeader(Bitmap? fallback)
    {
        _fallback = fallback;
        AutoSize = false;
        Size = new Size(240, 96);
        Enabled = true;
        AccessibleName = "수달";
        AccessibleRole = AccessibleRole.Graphic;
        Margin = new Padding(0, 0, 0, 3);
    }

    /// <summary>지금 보일 장 — 바꾸면 다시 그린다.</summary>
    internal Bitmap? Frame { get => _frame; set { _frame = value; Invalidate(); } }

    internal bool VoiceAvailable { get => _voice; set { if (_voice == value) return; _voice = value; Invalidate(); } }

    /// <summary>메뉴 폭에 맞춘다 — 열릴 때 메뉴가 부른다.</summary>
    internal void SyncToOwnerWidth()
    {
        if (Owner is not { } owner) return;
        int width = Math.Max(200, owner.DisplayRectangle.Width - Margin.Horizontal);
        if (Width != width) Width = width;
    }

    public override Size GetPreferredSize(Size constrainingSize) => new(240, 96);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var card = new RectangleF(4, 3, Width - 8, Height - 6);
        DeskArt.FillRound(g, Color.FromArgb(240, 246, 255), card, 10);
        g.Restore(state);
        var image = _frame ?? _fallback;
        int side = Height - 12;
        if (image != null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            float k = Math.Min(side / (float)image.Width, side / (float)image.Height);
            g.DrawImage(image, 10 + (side - image.Width * k) / 2, 6 + (side - image.Height * k) / 2, image.Width * k, image.Height * k);
        }
        var textLeft = 16 + side;
        using var big = new Font("맑은 고딕", 11f, FontStyle.Bold);
        using var small = new Font("맑은 고딕", 8.5f);
        TextRenderer.DrawText(g, "수달", big, new Rectangle(textLeft, 14, Width - textLeft - 8, 24), UiTheme.TextStrong, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        var hint = _voice ? "아이콘을 길게 누르고 말하면\n화면을 열어 드려요" : "저장할 때마다 함께\n일해요";
        TextRenderer.DrawText(g, hint, small, new Rectangle(textLeft, 40, Width - textLeft - 8, 40), UiTheme.TextSecondary, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
    }
}

/// <summary>
/// 메뉴 머리에 돌리는 인사 클립 — 클립의 장들을 size×size 칸에 맞춘 그림으로 한 번씩 만들어 둔다.
/// </summary>
internal sealed class PandaTrafficClip : IDisposable
{
    private readonly PetClip _clip;
    private readonly Bitmap[] _images;
    private readonly Bitmap?[] _frames;
    private readonly int _size;

    internal PandaTrafficClip(PetClip clip, Bitmap[] images, int size, bool panda)
    {
        _clip = clip;
        _images = images;
        _size = size;
        Panda = panda;
        _frames = new Bitmap?[images.Length];
    }

    /// <summary>옛 판다 꾸러미의 클립인지(판다는 은퇴했지만 저장된 꾸러미가 남아 있을 수 있다).</summary>
    internal bool Panda { get; }

    internal int Fps => Math.Max(1, _clip.Fps);
    internal int Count => Math.Max(1, _images.Length);

    /// <summary>i번째 장 — 클립 캔버스 안 자리(X, Y)를 지켜 칸에 맞춘다.</summary>
    internal Bitmap Frame(int index)
    {
        index = Math.Clamp(index, 0, _images.Length - 1);
        if (_frames[index] is { } ready) return ready;
        var piece = _clip.Frames[index];
        var canvasWidth = Math.Max(1f, _clip.Frames.Max(f => f.X + f.Width));
        var canvasHeight = Math.Max(1f, _clip.CanvasHeight);
        float k = Math.Min(_size / canvasWidth, _size / canvasHeight);
        var bitmap = new Bitmap(_size, _size, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            float offsetX = (_size - canvasWidth * k) / 2, offsetY = (_size - canvasHeight * k) / 2;
            g.DrawImage(_images[index], offsetX + piece.X * k, offsetY + piece.Y * k, piece.Width * k, piece.Height * k);
        }
        return _frames[index] = bitmap;
    }

    /// <summary>멈춘 그림 — 꾸러미의 아이콘 포즈를 size 칸에 맞춘다.</summary>
    internal static Bitmap Still(PetBundle bundle, int size) => PetPainter.RenderIcon(bundle, size);

    internal static bool IsPanda(PetBundle bundle) => string.Equals(bundle.Manifest.Id, "panda", StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        foreach (var frame in _frames) frame?.Dispose();
    }
}
