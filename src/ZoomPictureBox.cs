/*
 * Shows an image fitted to the control at zoom 1 and, once zoomed, paints it itself, scaled around
 * a normalized center point; the wheel, a double-click and a left drag change the zoom and the
 * center. State lives in _zoom and _center, the fraction of the drawn image that sits at the
 * control's middle. Painting and ZoomAt both call SyncImage first, so a newly assigned Image drops
 * any old zoom. ZoomAt and dragging recompute the center and pass it through Clamp, so an image
 * larger than the view never leaves an empty margin at an edge. AttachWheel is a separate static
 * helper that scales any caller-held value with the wheel.
 */
using System.Drawing.Drawing2D;
namespace JalvaTec;

/// <summary>핀치/마우스휠로 확대·드래그 이동하는 신분증 미리보기(항목 8, G항의 실제 확대).
/// 줌=1이면 예전 PictureBox와 같다(창에 맞춤). 줌>1이면 OnPaint에서 직접 그린다(보간 모드 HighQualityBicubic
/// — 신분증 글자가 흐려지지 않게). 이미지 교체 때 줌을 초기화해 엉뚱한 부분 확대를 막는다.</summary>
internal class ZoomPictureBox : PictureBox
{
    /// <summary>
    /// Upper bound for _zoom, which multiplies the fit-to-window scale, so 8 means eight times the
    /// fitted size.
    /// </summary>
    public const float MaxZoom = 8f;
    private float _zoom = 1f;
    /// <summary>
    /// Normalized point of the drawn image placed at the client center; (0.5, 0.5) centers the
    /// image.
    /// </summary>
    private PointF _center = new(0.5f, 0.5f);
    /// <summary>
    /// Image seen at the last sync, compared by reference to detect a replacement.
    /// </summary>
    private Image? _last;
    /// <summary>
    /// Pointer position where a left drag began; null when no drag is in progress.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// _center at drag start, so each move applies the total offset from that start instead of
    /// accumulating per event.
    /// </summary>
    private PointF _dragCenter;

    public ZoomPictureBox()
    {
        // Zoom size mode makes base painting fit the whole image with its aspect ratio kept, which
        // zoom 1 relies on.
        SizeMode = PictureBoxSizeMode.Zoom;
        DoubleBuffered = true;
    }

    /// <summary>테스트용 — 현재 배율/중심(정규화 0~1).</summary>
    internal float ZoomForTest => _zoom;
    internal PointF CenterForTest => _center;

    /// <summary>
    /// Scale that fits the whole image in the client area: a 400x300 client and an 800x400 image
    /// give min(0.5, 0.75) = 0.5. With no image it is 1.
    /// </summary>
    private float FitScale => Image != null ? Math.Min((float)ClientSize.Width / Image.Width, (float)ClientSize.Height / Image.Height) : 1f;

    /// <summary>이미지가 바뀌었으면 확대를 풀어 창에 맞춤으로 돌린다(새 신분증이 엉뚱한 부분 확대 뜨지 않게).</summary>
    private void SyncImage()
    {
        if (ReferenceEquals(Image, _last)) return;
        _last = Image;
        _zoom = 1f; _center = new(0.5f, 0.5f);
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
        SyncImage();
        // Values at or barely above 1 fall back to base painting; the 1.001 tolerance absorbs
        // float error from repeated multiply and divide.
        if (Image == null || _zoom <= 1.001f) { base.OnPaint(pe); return; }
        pe.Graphics.Clear(BackColor);
        var scale = FitScale * _zoom;
        float w = Image.Width * scale, h = Image.Height * scale;
        pe.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Puts fraction _center of the image at the client center: with a 1000 px drawn width and
        // _center.X 0.3, the left edge is width/2 − 300.
        pe.Graphics.DrawImage(Image, ClientSize.Width / 2f - (_center.X * w), ClientSize.Height / 2f - (_center.Y * h), w, h);
    }

    /// <summary>지정 지점(at)을 중심으로 factor배 확대/축소. 점찍은 화면 위치는 그대로 유지(신분증 보고 그 부분 확대에 맞음).
    /// 확대 후에도 그 점이 그 자리에 남도록 중심 보정값을 계산한다.</summary>
    internal void ZoomAt(float factor, Point at)
    {
        SyncImage();
        if (Image == null) return;
        var oldScale = FitScale * _zoom;
        float oldW = Image.Width * oldScale, oldH = Image.Height * oldScale;
        // rx and ry are the fractions of the current drawn image under the cursor, found by
        // inverting the OnPaint placement.
        float rx = (at.X - (ClientSize.Width / 2f - _center.X * oldW)) / oldW;
        float ry = (at.Y - (ClientSize.Height / 2f - _center.Y * oldH)) / oldH;
        _zoom = Math.Clamp(_zoom * factor, 1f, MaxZoom);
        // Reaching fit resets the center, so the next zoom-in starts from a centered image.
        if (_zoom <= 1.001f) { _zoom = 1f; _center = new(0.5f, 0.5f); Invalidate(); return; }
        var scale = FitScale * _zoom;
        float w = Image.Width * scale, h = Image.Height * scale;
        // Solves the OnPaint placement for the center that keeps fraction rx under the cursor: a
        // 400 wide client, cursor x 100, rx 0.25 and new width 1600 give (200−100)/1600 + 0.25 =
        // 0.3125, and the left edge then falls at −300, putting the cursor back at 0.25.
        _center = Clamp(new((ClientSize.Width / 2f - at.X) / w + rx, (ClientSize.Height / 2f - at.Y) / h + ry), w, h);
        Invalidate();
    }

    private PointF Clamp(PointF c, float w, float h)
    {
        // hx and hy are half the view as a fraction of the drawn image; keeping the center within
        // [hx, 1−hx] keeps the edges outside the view. An axis where the image fits is centered at
        // 0.5.
        float hx = ClientSize.Width / 2f / w, hy = ClientSize.Height / 2f / h;
        float cx = w <= ClientSize.Width ? 0.5f : Math.Clamp(c.X, hx, 1 - hx);
        float cy = h <= ClientSize.Height ? 0.5f : Math.Clamp(c.Y, hy, 1 - hy);
        return new(cx, cy);
    }

    internal void ResetZoom()
    {
        _zoom = 1f; _center = new(0.5f, 0.5f); Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (Image == null) { base.OnMouseWheel(e); return; }
        // 트랙패드 핀치는 120 미만의 작은 Delta로 들어온다 — Math.Sign이면 1로 잘려 느려지므로
        // 분수 배율을 그대로 쓰되(Delta/120), 0이 되면 방향(±1).
        float steps = e.Delta / 120f;
        // A 120 delta is one notch and gives 1.2×; a small pinch delta of 30 gives 1.2^0.25, about
        // 1.047×.
        ZoomAt((float)Math.Pow(1.2, steps == 0f ? Math.Sign(e.Delta) : steps), e.Location);
        if (e is HandledMouseEventArgs h) h.Handled = true;  // 부모 폼으로 버블링 차단(신분증에서 휠=확대, 스크롤 안 함)
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();  // 휠 입력이 이 컨트롤로 오도록 포커스를 받는다
        // A drag only starts while zoomed, since at fit there is nothing to pan.
        if (e.Button == MouseButtons.Left && _zoom > 1.001f)
        {
            _dragFrom = e.Location; _dragCenter = _center; Cursor = Cursors.SizeAll;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is not Point p || Image == null) return;
        var scale = FitScale * _zoom;
        float w = Image.Width * scale, h = Image.Height * scale;
        // Moving the pointer right lowers the center by the pixel offset divided by the drawn
        // width, so the image follows the pointer.
        _center = Clamp(new(_dragCenter.X - (e.X - p.X) / w, _dragCenter.Y - (e.Y - p.Y) / h), w, h);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragFrom = null;
        // The hand cursor marks a zoomed image that can be dragged.
        Cursor = _zoom > 1.001f ? Cursors.Hand : Cursors.Default;
    }

    /// <summary>더블클릭=확대/복원(항목 8 #5). 확대 중이면 창 맞춤으로 복원, 창 맞춤이면 클릭 지점 기준 약 2.2배 확대.</summary>
    protected override void OnDoubleClick(EventArgs e)
    {
        // EventArgs carries no location, so a zoom-in reads the current cursor position.
        if (_zoom > 1.001f) { ResetZoom(); Cursor = Cursors.Default; }
        else if (Image != null) { ZoomAt(2.2f, PointToClient(Cursor.Position)); Cursor = Cursors.Hand; }
        else base.OnDoubleClick(e);
    }

    protected override void OnResize(EventArgs e)
    {
        // FitScale and the Clamp limits depend on ClientSize, so any resize repaints.
        base.OnResize(e); Invalidate();
    }

    /// <summary>host와 그 아래 모든 컨트롤(나중에 추가되는 것 포함)에 휠을 걸어 값을 바꾼다:
    /// 휠 위=1.1배, 휠 아래=1/1.1배. Ctrl을 누른 휠은 건드리지 않는다.</summary>
    internal static void AttachWheel(Control host, Func<double> get, Action<double> set)
    {
        void Attach(Control c)
        {
            c.MouseWheel += (_, e) =>
            {
                if ((Control.ModifierKeys & Keys.Control) == Keys.Control) return;
                set(get() * (e.Delta > 0 ? 1.1 : 1 / 1.1));  // 휠위=확대, 휠아래=축소(서로 대칭)
                if (e is HandledMouseEventArgs h) h.Handled = true;  // 트랙패드 스크롤이 폼과 버벅대지 않게
            };
            // Children added later are hooked when added, and their own subtrees are walked as
            // well.
            c.ControlAdded += (_, e) => { if (e.Control != null) Attach(e.Control); };
            foreach (Control x in c.Controls) Attach(x);
        }
        Attach(host);
    }
}
