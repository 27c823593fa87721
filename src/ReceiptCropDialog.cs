/*
 * Lets the user drag four corner handles over a receipt photo, then unwarps the enclosed
 * quadrilateral into an upright rectangle and writes it back over the same file. The constructor
 * copies the image into memory, places the corners 6% inside each edge, and wires canvas mouse
 * events that share _dragIndex and _corners. Fit converts between image pixels and canvas pixels,
 * and painting, hit testing and dragging all go through it, so the handles stay aligned when the
 * panel resizes. On save, a one-time "_원본" copy of the file is made before WarpQuad's output
 * overwrites it in the format its extension selects.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalvaTec;

/// <summary>
/// 방금 찍은 영수증의 배경을 잘라내는 다이얼로그. 사진 위에 네 모서리 점(주황빨강)을 띄우고
/// 사용자가 영수증 네 모서리에 끌어다 놓으면 한 번에 반듯하게 편다.
/// 비스듬히 찍힌 영수증도 사변형을 직사각형으로 펴서 배경이 잘려 나간다.
/// 원본은 "_원본" 이름의 복사본으로 남긴다.
/// </summary>
internal sealed class ReceiptCropDialog : FitDialogForm
{
    private readonly string _path;
    private readonly System.Drawing.Bitmap _image;
    /// <summary>
    /// WarpQuad reads indices 0 to 3 as top-left, top-right, bottom-right, bottom-left. Dragging
    /// can move the points out of that order, and the output is then mirrored to match.
    /// </summary>
    private readonly System.Drawing.PointF[] _corners;   // 이미지 픽셀 좌표: 좌상, 우상, 우하, 좌하
    private readonly System.Windows.Forms.Panel _canvas;
    /// <summary>
    /// Hit testing uses a square of ±14 screen pixels around each corner, which is larger than the
    /// 18-pixel dot that is drawn.
    /// </summary>
    private const int HandleRadius = 14;

    /// <summary>잘라내기 영역(정규화, 이미지 가로·세로 기준). 네 모서리의 바운딩 박스.</summary>
    internal RectangleF NormalizedBounds => RectangleF.FromLTRB(
        Math.Clamp(_corners.Min(p => p.X) / _image.Width, 0f, 1f),
        Math.Clamp(_corners.Min(p => p.Y) / _image.Height, 0f, 1f),
        Math.Clamp(_corners.Max(p => p.X) / _image.Width, 0f, 1f),
        Math.Clamp(_corners.Max(p => p.Y) / _image.Height, 0f, 1f));

    /// <summary>
    /// -1 means no handle is held. MouseDown sets this from HitCorner and MouseUp resets it.
    /// </summary>
    private int _dragIndex = -1;

    public ReceiptCropDialog(string imagePath)
    {
        _path = imagePath;
        // FromFile 는 파일 잠금을 잡을 수 있어 스트림으로 읽고 곧바로 놓는다.
        using (var stream = new System.IO.FileStream(imagePath, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
        using (var loaded = System.Drawing.Image.FromStream(stream))
            _image = new System.Drawing.Bitmap(loaded);

        // A 1000×2000 image, for example, starts with its top-left corner at (60, 120) and its
        // bottom-right corner at (940, 1880).
        int w = _image.Width, h = _image.Height;
        const float inset = 0.06f;   // 처음에는 가장자리에서 6% 안쪽
        _corners = new[]
        {
            new System.Drawing.PointF(w * inset, h * inset),
            new System.Drawing.PointF(w * (1 - inset), h * inset),
            new System.Drawing.PointF(w * (1 - inset), h * (1 - inset)),
            new System.Drawing.PointF(w * inset, h * (1 - inset))
        };

        Text = "✂ 영수증 배경 잘라내기";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(900, 720);
        MinimumSize = new System.Drawing.Size(560, 480);
        Font = UiHelpers.BaseFont;

        var tip = new StandardIconLabel
        {
            Dock = System.Windows.Forms.DockStyle.Top, Height = 34,
            Text = "🔴 빨간 점 4개를 영수증 네 모서리에 끌어다 놓고 [잘라서 저장]을 누르세요. 비스듬히 찍힌 사진도 반듯하게 펴집니다.",
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Padding = new System.Windows.Forms.Padding(10, 0, 0, 0),
            ForeColor = UiTheme.TextSecondary
        };

        _canvas = new System.Windows.Forms.Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = System.Drawing.Color.FromArgb(51, 65, 85)
        };
        UiHelpers.EnableDoubleBuffer(_canvas, true);
        _canvas.Paint += (_, e) => PaintCanvas(e.Graphics);
        // A press away from every handle stores -1, so moving the mouse afterwards only updates
        // the cursor.
        _canvas.MouseDown += (_, e) => _dragIndex = HitCorner(e.Location);
        _canvas.MouseUp += (_, _) => _dragIndex = -1;
        _canvas.MouseMove += (_, e) =>
        {
            if (_dragIndex >= 0)
            {
                // The mouse position is mapped back to image pixels and clamped to the last valid
                // pixel, so a corner stays on the photo even when the mouse leaves it.
                var p = ScreenToImage(e.Location);
                _corners[_dragIndex] = new System.Drawing.PointF(
                    Math.Clamp(p.X, 0, _image.Width - 1), Math.Clamp(p.Y, 0, _image.Height - 1));
                _canvas.Invalidate();
            }
            else _canvas.Cursor = HitCorner(e.Location) >= 0
                                  ? System.Windows.Forms.Cursors.Hand : System.Windows.Forms.Cursors.Default;
        };
        // Fit depends on the canvas size, so a resize must repaint or the handles would drift from
        // the image.
        _canvas.Resize += (_, _) => _canvas.Invalidate();

        var buttons = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom, Height = 52,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            Padding = new System.Windows.Forms.Padding(0, 8, 12, 0)
        };
        var save = UiHelpers.PrimaryButton("✂ 잘라서 저장");
        save.Click += (_, _) => SaveCropped();
        var cancel = UiHelpers.SoftButton("취소");
        // Setting DialogResult closes the modal dialog. Nothing is written to disk on cancel.
        cancel.Click += (_, _) => DialogResult = System.Windows.Forms.DialogResult.Cancel;
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);

        CancelButton = cancel;
        // The Fill canvas is added first, so WinForms docks the tip and button bar first and the
        // canvas takes the space left between them.
        Controls.Add(_canvas);
        Controls.Add(tip);
        Controls.Add(buttons);
        // The in-memory bitmap lives as long as the form and is disposed only when the form
        // closes.
        FormClosed += (_, _) => _image.Dispose();
    }

    // ── 좌표 변환 ─────────────────────────────────────────────────────────────
    private (float Scale, float X, float Y) Fit()
    {
        // The scale fits the whole image inside the canvas, shrunk by 3% for a margin, with a
        // floor of 0.01 so that ScreenToImage never divides by zero on a collapsed panel. On a
        // 900×634 canvas with a 1000×2000 image: min(0.9, 0.317) × 0.97 ≈ 0.3075, giving x ≈ 296
        // and y ≈ 9.5.
        float s = Math.Min(_canvas.Width / (float)_image.Width, _canvas.Height / (float)_image.Height);
        s = Math.Max(0.01f, s * 0.97f);
        float x = (_canvas.Width - _image.Width * s) / 2f;
        float y = (_canvas.Height - _image.Height * s) / 2f;
        return (s, x, y);
    }

    private PointF ImageToScreen(PointF p)
    {
        var (s, x, y) = Fit();
        return new PointF(p.X * s + x, p.Y * s + y);
    }

    private PointF ScreenToImage(System.Drawing.Point p)
    {
        var (s, x, y) = Fit();
        // This is the inverse of ImageToScreen. The result can fall outside the image, so callers
        // clamp it.
        return new PointF((p.X - x) / s, (p.Y - y) / s);
    }

    private int HitCorner(System.Drawing.Point mouse)
    {
        // When handles overlap, the lowest index wins.
        for (int i = 0; i < 4; i++)
        {
            var sp = ImageToScreen(_corners[i]);
            if (Math.Abs(sp.X - mouse.X) <= HandleRadius && Math.Abs(sp.Y - mouse.Y) <= HandleRadius) return i;
        }
        return -1;
    }

    private void PaintCanvas(System.Drawing.Graphics g)
    {
        var (s, x, y) = Fit();
        // Low-quality interpolation only affects the on-screen preview. The saved output is
        // resampled separately in WarpQuad.
        g.InterpolationMode = InterpolationMode.Low;
        g.DrawImage(_image, x, y, _image.Width * s, _image.Height * s);

        var screen = _corners.Select(ImageToScreen).ToArray();
        // 영수증 밖은 살짝 어둡게
        using (var dim = new SolidBrush(System.Drawing.Color.FromArgb(110, 0, 0, 0)))
        using (var outer = new GraphicsPath())
        using (var quad = new GraphicsPath())
        {
            outer.AddRectangle(new RectangleF(x, y, _image.Width * s, _image.Height * s));
            quad.AddPolygon(screen);
            // The quadrilateral is added as a separate figure, and FillPath's default alternate
            // fill leaves the area inside both shapes unpainted. This punches a hole that keeps
            // the receipt bright.
            outer.AddPath(quad, false);     // 바깥 사각형 - 영수증 사변형 = 어둡게 칠할 영역
            g.FillPath(dim, outer);
        }
        using (var pen = new System.Drawing.Pen(System.Drawing.Color.OrangeRed, 2f))
            g.DrawPolygon(pen, screen);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach (var p in screen)
        {
            // Each handle is drawn as an orange-red 18-pixel disc with a 7-pixel white centre that
            // marks the exact corner.
            g.FillEllipse(System.Drawing.Brushes.OrangeRed, p.X - HandleRadius + 5, p.Y - HandleRadius + 5, HandleRadius * 2 - 10, HandleRadius * 2 - 10);
            g.FillEllipse(System.Drawing.Brushes.White, p.X - 3.5f, p.Y - 3.5f, 7, 7);
        }
    }

    private void SaveCropped()
    {
        try
        {
            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            // The warp runs before any file is touched, so if it throws, neither the backup nor
            // the overwrite happens.
            using var warped = WarpQuad(_image, _corners);

            // For example, "r.jpg" gets the backup "r_원본.jpg" in the same folder.
            string backup = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_path) ?? "",
                System.IO.Path.GetFileNameWithoutExtension(_path) + "_원본" + System.IO.Path.GetExtension(_path));
            // Only the first crop creates the backup, so later crops cannot replace the true
            // original with an already cropped image.
            if (!System.IO.File.Exists(backup)) System.IO.File.Copy(_path, backup);

            SaveByExtension(warped, _path);
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open, so the user can adjust the corners and try again.
            System.Windows.Forms.MessageBox.Show(this, "저장하지 못했습니다.\n" + ex.Message, "배경 잘라내기");
        }
        finally { Cursor = System.Windows.Forms.Cursors.Default; }
    }

    private static void SaveByExtension(System.Drawing.Bitmap bitmap, string path)
    {
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        // JPEG is re-encoded at quality 90, PNG is kept as PNG, and any other extension is written
        // as BMP data under its existing name.
        if (ext is ".jpg" or ".jpeg")
        {
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var quality = new EncoderParameters(1);
            quality.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
            bitmap.Save(path, jpeg, quality);
        }
        else if (ext == ".png") bitmap.Save(path, ImageFormat.Png);
        else bitmap.Save(path, ImageFormat.Bmp);
    }

    // ── 사변형 → 직사각형 반듯하게 펴기 ─────────────────────────────────────────
    public static System.Drawing.Bitmap WarpQuad(System.Drawing.Bitmap source, System.Drawing.PointF[] corners)
    {
        static float Dist(System.Drawing.PointF a, System.Drawing.PointF b) =>
            (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        var tl = corners[0]; var tr = corners[1]; var br = corners[2]; var bl = corners[3];
        // The output size is the average of each pair of opposite edge lengths, with a minimum of
        // 8. Corners (0,0), (100,0), (110,200) and (0,200) give a width of (100+110)/2 = 105 and a
        // height of (200+200.25)/2 → 200.
        int outW = Math.Max(8, (int)Math.Round((Dist(tl, tr) + Dist(bl, br)) / 2f));
        int outH = Math.Max(8, (int)Math.Round((Dist(tl, bl) + Dist(tr, br)) / 2f));

        // Redrawing into 24bpp gives a fixed 3-byte BGR layout whatever the source's pixel format,
        // which the x*3 offsets below depend on.
        using var pixel = new System.Drawing.Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(pixel))
            g.DrawImage(source, 0, 0, source.Width, source.Height);

        var dst = new System.Drawing.Bitmap(outW, outH, PixelFormat.Format24bppRgb);
        var srcData = pixel.LockBits(new Rectangle(0, 0, pixel.Width, pixel.Height),
                                     ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var dstData = dst.LockBits(new Rectangle(0, 0, outW, outH),
                                   ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            int srcStride = srcData.Stride, dstStride = dstData.Stride;
            // The buffers include each row's stride padding, which is why offsets use the stride
            // and not the width times 3.
            var srcBuf = new byte[srcStride * pixel.Height];
            var dstBuf = new byte[dstStride * outH];
            System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0, srcBuf, 0, srcBuf.Length);

            int maxX = pixel.Width - 1, maxY = pixel.Height - 1;
            for (int oy = 0; oy < outH; oy++)
            {
                // t runs from 0 on the top edge to 1 on the bottom edge. Each output row starts on
                // the left edge and steps along a direction blended between the top and bottom
                // edge vectors, which is a bilinear mapping of the quadrilateral.
                float t = outH == 1 ? 0f : oy / (float)(outH - 1);
                // 왼쪽 변(tl→bl) 위의 시작점과, 이 줄을 따라 오른쪽 변까지 가는 방향
                float lx = (1 - t) * tl.X + t * bl.X, ly = (1 - t) * tl.Y + t * bl.Y;
                float rx = (1 - t) * (tr.X - tl.X) + t * (br.X - bl.X);
                float ry = (1 - t) * (tr.Y - tl.Y) + t * (br.Y - bl.Y);
                // The span is divided into outW-1 steps, so the last pixel of the row lands
                // exactly on the right edge.
                float sx = outW == 1 ? 0f : rx / (outW - 1);
                float sy = outW == 1 ? 0f : ry / (outW - 1);
                int dstRow = oy * dstStride;
                float cx = lx, cy = ly;
                for (int ox = 0; ox < outW; ox++)
                {
                    // Sample points are clamped before flooring, and the +1 neighbours are clamped
                    // too, so every read stays inside the source. For fx = 10.25: x0 = 10, x1 =
                    // 11, dx = 0.25.
                    float fx = Math.Clamp(cx, 0f, maxX), fy = Math.Clamp(cy, 0f, maxY);
                    int x0 = (int)fx, y0 = (int)fy;
                    int x1 = Math.Min(x0 + 1, maxX), y1 = Math.Min(y0 + 1, maxY);
                    float dx = fx - x0, dy = fy - y0;
                    int a = y0 * srcStride + x0 * 3, b = y0 * srcStride + x1 * 3,
                        c = y1 * srcStride + x0 * 3, d = y1 * srcStride + x1 * 3;
                    int di = dstRow + ox * 3;
                    for (int k = 0; k < 3; k++)   // BGR 세 채널을 따로 보간
                    {
                        float top = srcBuf[a + k] + (srcBuf[b + k] - srcBuf[a + k]) * dx;
                        float bot = srcBuf[c + k] + (srcBuf[d + k] - srcBuf[c + k]) * dx;
                        dstBuf[di + k] = (byte)Math.Clamp(top + (bot - top) * dy, 0f, 255f);
                    }
                    // Stepping by a constant increment avoids recomputing the blend for every
                    // pixel, because the row is a straight line.
                    cx += sx; cy += sy;
                }
            }
            System.Runtime.InteropServices.Marshal.Copy(dstBuf, 0, dstData.Scan0, dstBuf.Length);
        }
        finally
        {
            // Both bitmaps are unlocked even if an exception occurs. The returned dst belongs to
            // the caller, and SaveCropped disposes it with using.
            pixel.UnlockBits(srcData);
            dst.UnlockBits(dstData);
        }
        return dst;
    }
}
