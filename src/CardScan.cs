using System.Drawing.Drawing2D;
using System.Text.Json;

namespace JalvaTec;

/// <summary>명함 분류 — 명함 한 장에 쉼표로 이어 저장하고(card_groups), 고르기 판에 보일 분류 목록은 설정에 둔다.</summary>
internal static class CardGroups
{
    public const string SettingKey = "businesscard.groups";
    public static readonly IReadOnlyList<string> Defaults = ["매출처", "매입처", "협회", "관공서"];

    public static List<string> Split(string? text)
        => (text ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();

    public static string Join(IEnumerable<string> groups)
        => string.Join(",", groups.Select(x => x.Replace(",", " ").Trim()).Where(x => x.Length > 0).Distinct());

    /// <summary>고르기 판의 분류 — 정해 둔 목록(없으면 기본) 순서.</summary>
    public static List<string> All(AppDb db)
    {
        try
        {
            if (JsonSerializer.Deserialize<List<string>>(db.GetSetting(SettingKey, "")) is { } saved)
                return saved.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        }
        catch (JsonException) { }
        return Defaults.ToList();
    }

    /// <summary>새 분류를 판 끝에 더한다. 쉼표는 띄어쓰기로 바꾼다.</summary>
    public static void Add(AppDb db, string name)
    {
        var n = (name ?? "").Replace(",", " ").Trim();
        if (n.Length == 0) throw new ArgumentException("분류 이름을 적어 주세요.");
        if (n.Length > 20) throw new ArgumentException("분류 이름은 20자까지입니다.");
        var all = All(db);
        if (all.Contains(n)) return;
        all.Add(n);
        db.SaveSetting(SettingKey, JsonSerializer.Serialize(all));
    }
}

/// <summary>명함 사진 인식 결과 다루기 — 칸 채우기, 명함 네 귀퉁이, 명함만 잘라 낸 사진.</summary>
internal static class CardScan
{
    /// <summary>인식 결과를 명함 칸(company·name·title·phone·mobile·fax·email·memo)으로. 빈 값은 건너뛴다.</summary>
    public static IEnumerable<(string Key, string Value)> Fields(GeminiScanResult r)
    {
        var memo = string.Join(" · ", new[] { r.Address, r.BizNo.Length > 0 ? "사업자 " + r.BizNo : "" }.Where(x => x.Trim().Length > 0));
        foreach (var (key, value) in new[]
                 {
                     ("company", r.PartnerName), ("name", r.PersonName), ("title", r.Title), ("phone", r.Phone),
                     ("mobile", r.Mobile), ("fax", r.Fax), ("email", r.Email), ("memo", memo),
                 })
            if (!IsPlaceholder(value ?? "")) yield return (key, value!.Trim());
    }

    /// <summary>값이 없다는 뜻의 글자(빈칸·「-」·「없음」).</summary>
    public static bool IsPlaceholder(string text) => text.Trim() is "" or "-" or "—" or "없음" or "(없음)" or "N/A";

    /// <summary>cardBox(0~1000 비율 여덟 수) → 사진 픽셀 좌표 네 점. 없거나 모양이 틀리면 null.</summary>
    public static PointF[]? Corners(GeminiScanResult r, int width, int height)
    {
        if (r.CardBox is not { ValueKind: JsonValueKind.Array } box || box.GetArrayLength() != 8) return null;
        var v = box.EnumerateArray().Select(e => e.TryGetDouble(out var d) ? d : double.NaN).ToArray();
        if (v.Any(d => double.IsNaN(d) || d < 0 || d > 1000)) return null;
        return Enumerable.Range(0, 4).Select(i => new PointF((float)(v[i * 2] / 1000 * width), (float)(v[i * 2 + 1] / 1000 * height))).ToArray();
    }

    /// <summary>명함이 든 네모만 잘라 원본 옆에 「_명함」으로 저장하고 그 경로를 돌려준다. 틀이 없으면 null.</summary>
    public static string? CropToCard(string path, GeminiScanResult r)
    {
        using var src = new Bitmap(path);
        if (Corners(r, src.Width, src.Height) is not { } pts) return null;
        var rect = Rectangle.FromLTRB((int)pts.Min(p => p.X), (int)pts.Min(p => p.Y), (int)Math.Ceiling(pts.Max(p => p.X)), (int)Math.Ceiling(pts.Max(p => p.Y)));
        rect.Intersect(new Rectangle(0, 0, src.Width, src.Height));
        // 사진의 절반도 안 되는 작은 틀이나 거의 사진 전체인 틀은 자르지 않는다.
        if (rect.Width < src.Width / 5 || rect.Height < src.Height / 5 || rect.Width * rect.Height > src.Width * src.Height * 0.95) return null;
        using var crop = src.Clone(rect, src.PixelFormat);
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path) + "_명함";
        var dest = Path.Combine(dir, name + ".jpg");
        for (int n = 2; File.Exists(dest); n++) dest = Path.Combine(dir, $"{name} ({n}).jpg");
        crop.Save(dest, System.Drawing.Imaging.ImageFormat.Jpeg);
        return dest;
    }
}

/// <summary>명함 사진 자리 — 사진을 맞춰 보이고, 없으면 안내 글, 인식 중에는 훑는 줄, 끝나면 찾은 명함 테두리를 그린다.</summary>
internal sealed class CardStage : Panel
{
    private Image? _image;
    private PointF[]? _corners;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30 };
    private float _sweep;

    public string Hint { get => _hint; set { _hint = value; Invalidate(); } }
    private string _hint = "";

    public CardStage()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(241, 245, 249);
        Cursor = Cursors.Hand;
        _timer.Tick += (_, _) => { _sweep = (_sweep + 0.02f) % 1f; Invalidate(); };
    }

    /// <summary>보일 사진(이전 사진은 여기서 정리한다). null이면 안내 글.</summary>
    public void SetImage(Image? image)
    {
        _image?.Dispose();
        _image = image;
        _corners = null;
        Invalidate();
    }

    public void StartScan() { _corners = null; _sweep = 0; _timer.Start(); }

    /// <summary>인식이 끝났다 — 찾은 네 귀퉁이(사진 픽셀 좌표)를 테두리로 그린다.</summary>
    public void StopScan(PointF[]? corners) { _timer.Stop(); _corners = corners; Invalidate(); }

    private RectangleF ImageRect()
    {
        if (_image is null) return RectangleF.Empty;
        float scale = Math.Min((float)ClientSize.Width / _image.Width, (float)ClientSize.Height / _image.Height);
        float w = _image.Width * scale, h = _image.Height * scale;
        return new RectangleF((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_image is null)
        {
            TextRenderer.DrawText(g, _hint, new Font("맑은 고딕", 10.5f), ClientRectangle, UiTheme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        var r = ImageRect();
        g.DrawImage(_image, r);
        if (_timer.Enabled)
        {
            float y = r.Top + r.Height * _sweep;
            using var pen = new Pen(Color.FromArgb(180, 124, 58, 237), 3);
            g.DrawLine(pen, r.Left, y, r.Right, y);
        }
        if (_corners is { Length: 4 } c)
        {
            float k = r.Width / _image.Width;
            var pts = c.Select(p => new PointF(r.Left + p.X * k, r.Top + p.Y * k)).ToArray();
            using var pen = new Pen(Color.FromArgb(220, 16, 185, 129), 3);
            g.DrawPolygon(pen, pts);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _timer.Dispose(); _image?.Dispose(); }
        base.Dispose(disposing);
    }
}
