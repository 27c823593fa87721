/*
 * Shows a scanned page image that the user can zoom with the wheel, drag to pan, rotate in
 * 90-degree steps and mark with a highlighted rectangle, and provides a reusable window that hosts
 * one such viewer under a toolbar. The viewer owns a source bitmap and, when rotated, a separate
 * rotated copy; zoom, offset, fit mode and the free-pan flag are all measured against that
 * displayed copy. Highlight and click positions travel as 0–1 fractions of the unrotated source
 * and are rotated on the way in and out. Zoom changes funnel through ZoomTo and offset changes
 * through ClampOffset, so one set of edge rules governs every view change. ScanZoomForm is reached
 * through ShowOrUpdate, which hands each page to ApplySource; that method copies the bitmap, then
 * applies rotation, an optional fit-to-width and finally the highlight, in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary> 스캔 이미지 뷰어 — 마우스 휠 확대/축소 + 드래그 이동 + 강조 영역 표식.
///     좌표는 항상 "회전 적용된 원본 표시 이미지" 기준의 0~1 비율로 다룬다. </summary>
internal sealed class ScanImageViewer : Control, IMessageFilter
{
    /// <summary>
    /// Owned by the viewer: SetImage and Dispose dispose it, so callers must pass an image they no
    /// longer use themselves.
    /// </summary>
    private Image? _source;
    /// <summary>
    /// Holds the same object as _source when rotation is 0 and a separate rotated bitmap otherwise;
    /// every dispose path compares it with _source first so the shared case is not disposed twice.
    /// </summary>
    private Image? _display;          // 회전 적용된 표시용 (원본이면 null)
    private int _rotation;            // 0/90/180/270 시계방향
    /// <summary>
    /// Screen pixels per displayed-image pixel; ZoomTo keeps it between 8 and a floor tied to the
    /// fit zoom.
    /// </summary>
    private float _zoom = 1f;
    /// <summary>
    /// Goes negative when the image is larger than the control; the scroll indicators derive their
    /// position from its negation.
    /// </summary>
    private PointF _offset;           // 표시 이미지 좌상단의 컨트롤 좌표
    /// <summary>
    /// While true, a resize re-fits and no zoom tag is drawn; any ZoomTo call or real drag clears
    /// it.
    /// </summary>
    private bool _fitMode = true;
    /// <summary>
    /// Set only by an actual drag and cleared by the fit, fit-width and 100% commands; it switches
    /// ClampOffset to the looser margin rules.
    /// </summary>
    private bool _freePan;            // 사용자가 직접 이동/확대한 뒤에는 '강조 영역' 찾기로 끌어당기지 않음 (PC 보완)
    /// <summary>
    /// Stored as 0–1 fractions of the unrotated source; null means no mark is drawn.
    /// </summary>
    private RectangleF? _highlight;
    private Color _highlightColor = Color.FromArgb(234, 179, 8);
    private string _caption = "";
    private string _pageLabel = "";
    private bool _showHighlight = true;

    /// <summary> 가운데를 클릭(짧은 드래그)했을 때 원본 좌표. </summary>
    public event Action<PointF>? ImageClicked;

    public ScanImageViewer()
    {
        // Double-buffered user painting avoids flicker while dragging, and Selectable lets the
        // Focus() call in OnMouseDown succeed so wheel input reaches OnMouseWheel.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.UserPaint | ControlStyles.Selectable,
            true);
        DoubleBuffered = true;
        BackColor = Color.FromArgb(241, 245, 249);
        Cursor = Cursors.Hand;
    }

    public Image? Image => _source;
    public float Zoom => _zoom;
    public bool IsFitMode => _fitMode;
    public RectangleF? HighlightRect => _highlight;
    public Color HighlightColor => _highlightColor;

    // 영수증 OCR에서는 사용자가 인식 항목의 표시를 직접 감출 수 있어야 한다(고정 v20.3).
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool ShowHighlight
    {
        get => _showHighlight;
        set
        {
            _showHighlight = value;
            Invalidate();
        }
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Caption
    {
        get => _caption;
        set
        {
            _caption = value ?? "";
            Invalidate();
        }
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string PageLabel
    {
        get => _pageLabel;
        set
        {
            _pageLabel = value ?? "";
            Invalidate();
        }
    }

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int Rotation
    {
        get => _rotation;
        set
        {
            // Maps any int, negatives included, into 0..359 and then floors it to a multiple of
            // 90: -90 becomes 270, 450 becomes 90, and 135 becomes 90.
            var r = ((value % 360) + 360) % 360;
            r -= r % 90;
            // Rebuilding is skipped only when the angle is unchanged and the display copy already
            // exists, or when there is no image at all.
            if (r == _rotation && (_display != null || _source is null)) return;
            _rotation = r;
            // The display copy is rebuilt before fitting because FitZoom reads the rotated
            // dimensions, and a 90 or 270 turn swaps width and height.
            RebuildDisplay();
            FitToWindow();
        }
    }

    public void SetImage(Image? image)
    {
        // Disposes the rotated copy only when it is not the source, then disposes the old source
        // unless the same object is being set again.
        if (_display != null && _display != _source) _display.Dispose();
        if (_source != image) _source?.Dispose();
        _display = null;
        _source = image;
        // A new image always starts unrotated, unhighlighted and fitted, so callers must set
        // rotation afterwards, as ApplySource does.
        _rotation = 0;
        _highlight = null;
        _freePan = false;
        RebuildDisplay();
        FitToWindow();
    }

    private void RebuildDisplay()
    {
        if (_display != null && _display != _source) _display.Dispose();
        _display = null;
        if (_source is null) return;
        if (_rotation == 0) { _display = _source; return; }
        // Rotation is applied to a copy, so the source keeps its original orientation for later
        // angle changes.
        var clone = new Bitmap(_source);
        clone.RotateFlip(_rotation switch
        {
            90 => RotateFlipType.Rotate90FlipNone,
            180 => RotateFlipType.Rotate180FlipNone,
            _ => RotateFlipType.Rotate270FlipNone
        });
        _display = clone;
    }

    private float FitZoom()
    {
        // With a client of 4 px or less on either axis, zoom 1 is used instead; the 4 px
        // subtracted below leaves a 2 px margin on each side.
        if (_display is null || ClientSize.Width <= 4 || ClientSize.Height <= 4) return 1f;
        // Takes the tighter axis so the whole image fits: a 1000×2000 image in a 504×404 client
        // gives min(0.5, 0.2) = 0.2.
        return Math.Min((ClientSize.Width - 4f) / _display.Width, (ClientSize.Height - 4f) / _display.Height);
    }

    private float WidthZoom()
    {
        // Leaves 12 px of horizontal slack, 6 per side, when filling the width.
        if (_display is null || ClientSize.Width <= 12) return 1f;
        return (ClientSize.Width - 12f) / _display.Width;
    }

    public void FitToWindow()
    {
        _fitMode = true;
        _freePan = false;
        ApplyFit();
        Invalidate();
    }

    /// <summary> 세로 전체 맞춤이 아니라 가로폭을 꽉 채우고, 세로는 필요한 만큼 스크롤한다. </summary>
    public void FitToWidth(float? centerNormY = null)
    {
        if (_display is null) return;
        _fitMode = false;
        _freePan = false;
        // This zoom is clamped to 0.05–6 on its own and does not go through ZoomTo's range.
        _zoom = Math.Clamp(WidthZoom(), 0.05f, 6f);
        var w = _display.Width * _zoom;
        var h = _display.Height * _zoom;
        var x = (ClientSize.Width - w) / 2f;
        float y;
        // Content no taller than the client is centred vertically. Taller content starts 4 px from
        // the top, or is scrolled so centerNormY, a fraction of the displayed height, sits at
        // mid-client without showing a gap. Example: client 600, h 2000 and 0.5 give 300 − 1000 =
        // −700, which lies within [−1400, 0].
        if (h <= ClientSize.Height)
            y = (ClientSize.Height - h) / 2f;
        else if (centerNormY is null)
            y = 4f;
        else
            y = Math.Clamp(ClientSize.Height / 2f - centerNormY.Value * h, ClientSize.Height - h, 0f);
        _offset = new PointF(x, y);
        Invalidate();
    }

    private void ApplyFit()
    {
        if (_display is null) return;
        // The 0.01 floor keeps the zoom positive even for a tiny client.
        _zoom = Math.Max(0.01f, FitZoom());
        _offset = new PointF(
            (ClientSize.Width - _display.Width * _zoom) / 2f,
            (ClientSize.Height - _display.Height * _zoom) / 2f);
    }

    /// <summary> 100% — 원본 픽셀 1:1(선명하게 지키기/내어쓰기 자릿수 확인용). </summary>
    public void ActualSize(PointF? anchor = null) { _freePan = false; ZoomTo(1f, anchor ?? Center); }
    /// <summary>
    /// Each step multiplies or divides the zoom by 1.25 around the client centre.
    /// </summary>
    public void ZoomIn() => ZoomBy(1.25f, Center);
    public void ZoomOut() => ZoomBy(1f / 1.25f, Center);

    private PointF Center => new(ClientSize.Width / 2f, ClientSize.Height / 2f);

    /// <summary>
    /// The factor is relative, but the result still passes ZoomTo's clamp, so repeated steps stop
    /// at the limits.
    /// </summary>
    public void ZoomBy(float factor, PointF anchor) => ZoomTo(_zoom * factor, anchor);

    public void ZoomTo(float zoom, PointF anchor)
    {
        if (_display is null) return;
        // The lower limit is half of the smaller of the fit zoom and 100%, and never below 0.02,
        // so the image can shrink to half its fitted size but no further.
        var minZoom = Math.Min(FitZoom(), 1f) * 0.5f;
        zoom = Math.Clamp(zoom, Math.Max(0.02f, minZoom), 8f);
        // Finds the image-space point under the anchor before the change; rebuilding the offset
        // from it keeps that point under the anchor. Example: anchor x 300, offset 100 and zoom 1
        // give 200, and at zoom 2 the new offset is 300 − 400 = −100.
        var normalX = (anchor.X - _offset.X) / _zoom;
        var normalY = (anchor.Y - _offset.Y) / _zoom;
        _zoom = zoom;
        _offset = new PointF(anchor.X - normalX * zoom, anchor.Y - normalY * zoom);
        // Any explicit zoom leaves fit mode, so later resizes clamp the offset instead of
        // re-fitting.
        _fitMode = false;
        // Clamping runs after the anchor math, so near the edges the anchored point can shift.
        ClampOffset();
        Invalidate();
    }

    private void ClampOffset()
    {
        if (_display is null) return;
        var w = _display.Width * _zoom;
        var h = _display.Height * _zoom;
        float x, y;
        // After a user drag the image may sit off-centre, provided at least paddingX and paddingY
        // pixels of it stay inside the control; otherwise the strict rules below apply.
        if (_freePan)
        {
            // 확대 상태의 영역 이미지가 항상 전체 촬영 페이지로 돌아가지 않도록 한다(고정 v1.02.28).
            const float EdgeMargin = 72f;
            const float VerticalEdgeMargin = 72f;
            // Padding is at most 72 px and at most 45% of the smaller of the image extent and the
            // client extent, the latter taken as at least 24. Example: w 100 with an 800 px client
            // gives min(72, 45) = 45.
            var paddingX = Math.Min(EdgeMargin, Math.Min(w, Math.Max(24f, ClientSize.Width)) * .45f);
            var paddingY = Math.Min(VerticalEdgeMargin, Math.Min(h, Math.Max(24f, ClientSize.Height)) * .45f);
            // Taking the min and max with the centred position keeps that centred offset inside
            // the allowed range, even for images smaller than the padding.
            var minX = Math.Min(paddingX - w, (ClientSize.Width - w) / 2f);
            var maxX = Math.Max(ClientSize.Width - paddingX, (ClientSize.Width - w) / 2f);
            var minY = Math.Min(paddingY - h, (ClientSize.Height - h) / 2f);
            var maxY = Math.Max(ClientSize.Height - paddingY, (ClientSize.Height - h) / 2f);
            _offset = new PointF(
                Math.Clamp(_offset.X, minX, maxX),
                Math.Clamp(_offset.Y, minY, maxY));
            return;
        }
        // In strict mode an image narrower than the client is centred, and a wider one may scroll
        // only until its edge meets the client edge, so no background shows on that axis.
        x = w <= ClientSize.Width ? (ClientSize.Width - w) / 2f : Math.Clamp(_offset.X, ClientSize.Width - w, 0f);
        y = h <= ClientSize.Height ? (ClientSize.Height - h) / 2f : Math.Clamp(_offset.Y, ClientSize.Height - h, 0f);
        _offset = new PointF(x, y);
    }

    /// <summary> 강조 영역(0~1 비율, 원본 기준) 표식. ensureVisible=true면 화면 안으로 끌어온다. </summary>
    public void Highlight(RectangleF? norm, Color color, bool ensureVisible)
    {
        _highlight = norm;
        _highlightColor = color;
        // Recentring happens only after a manual zoom, because in fit mode the whole image is
        // already visible.
        if (ensureVisible && norm.HasValue && !_fitMode && _display != null)
        {
            var screenRect = NormToScreen(norm.Value);
            var visible = new RectangleF(0, 0, ClientSize.Width, ClientSize.Height);
            // A rectangle that is already fully on screen is left alone. Otherwise its centre is
            // moved to the client centre, and clamping may then pull it back toward an edge.
            if (!visible.Contains(screenRect))
            {
                _offset = new PointF(
                    _offset.X + visible.Width / 2f - (screenRect.Left + screenRect.Width / 2f),
                    _offset.Y + visible.Height / 2f - (screenRect.Top + screenRect.Height / 2f));
                ClampOffset();
            }
        }
        Invalidate();
    }

    /// <summary> 원본 기준 정규화 → 화면 좌표. </summary>
    internal RectangleF NormToScreen(RectangleF normOriginal)
    {
        if (_display is null) return RectangleF.Empty;
        // The rectangle is first rotated into displayed-image fractions, then scaled by the drawn
        // size and shifted by the offset.
        var r = ScanChecks.RotateRect(normOriginal, _rotation);
        var dw = _display.Width * _zoom;
        var dh = _display.Height * _zoom;
        return new RectangleF(_offset.X + r.X * dw, _offset.Y + r.Y * dh, r.Width * dw, r.Height * dh);
    }

    /// <summary> 화면 좌표 → 원본 기준 정규화(이미지 밖이면 null). </summary>
    internal PointF? ScreenToNorm(Point p)
    {
        if (_display is null) return null;
        var dw = _display.Width * _zoom;
        var dh = _display.Height * _zoom;
        // Guards the divisions below against a zero-sized drawn image.
        if (dw <= 0 || dh <= 0) return null;
        var nx = (p.X - _offset.X) / dw;
        var ny = (p.Y - _offset.Y) / dh;
        // Points outside the drawn image return null, so clicks on the background raise no event.
        if (nx < 0 || ny < 0 || nx > 1 || ny > 1) return null;
        // Rotating by 360 − rotation maps displayed fractions back to the unrotated source, the
        // inverse of the mapping in NormToScreen.
        return ScanChecks.RotatePoint(new PointF(nx, ny), (360 - _rotation) % 360);
    }

    /// <summary>
    /// Follows the same path as a left click without dragging in OnMouseUp, but needs no mouse
    /// events.
    /// </summary>
    internal void ClickForTest(Point p)
    {
        var n = ScreenToNorm(p);
        if (n.HasValue) ImageClicked?.Invoke(n.Value);
    }

    /// <summary>
    /// These fonts are static and shared by every viewer; the tags are measured and drawn with them
    /// through TextRenderer.
    /// </summary>
    private static readonly Font CaptionFont = new("맑은 고딕", 8.5f);
    private static readonly Font CaptionBold = new("맑은 고딕", 8.5f, FontStyle.Bold);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Each paint clears to the background first. Interpolation stays bilinear while dragging
        // and switches to high-quality bicubic only when the image is shrunk below 100%.
        g.Clear(BackColor);
        if (_display is null)
        {
            // Without an image, the control's Text is shown centred as a placeholder.
            if (Text.Length > 0)
                TextRenderer.DrawText(g, Text, Font, ClientRectangle, UiTheme.TextFaint,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        // 작은 글자/표를 축소했을 때 또렷하게
        g.InterpolationMode = _dragging ? InterpolationMode.Bilinear
            : (_zoom < 1f ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear);
        // The half-pixel offset lines up pixel centres with the scaled destination rectangle.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // Draws the display copy scaled to zoom size at the current offset; everything painted
        // after this lies on top of it.
        g.DrawImage(_display, new RectangleF(_offset.X, _offset.Y, _display.Width * _zoom, _display.Height * _zoom));

        if (_showHighlight && _highlight is { } hl)
        {
            // Inflated by 3×2 px so the border sits just outside the marked area; the fill is a
            // translucent yellow with alpha 70, and the border uses the chosen colour.
            var sr = NormToScreen(hl);
            sr.Inflate(3, 2);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var fill = new SolidBrush(Color.FromArgb(70, 253, 224, 71));
            using var pen = new Pen(_highlightColor, 2.5f);
            g.FillRectangle(fill, sr);
            g.DrawRectangle(pen, sr.X, sr.Y, sr.Width, sr.Height);
            // Restored so later drawing in this paint is not anti-aliased.
            g.SmoothingMode = SmoothingMode.None;
        }

        if (_pageLabel.Length > 0)
            DrawTag(g, _pageLabel, new Point(6, 6), CaptionBold);
        // 확대 배율 표시(스캔 분석 화면용) + 가로/세로 스크롤 막대
        var zoomLabel = _fitMode ? "" : $"{_zoom * 100f:0}%";
        // The zoom tag, for example "125%" at zoom 1.25, is placed 14 px in from the right edge
        // but never left of x = 6.
        if (zoomLabel.Length > 0)
        {
            var zf = _fitMode ? CaptionFont : CaptionBold;
            var zs = TextRenderer.MeasureText(zoomLabel, zf);
            DrawTag(g, zoomLabel, new Point(Math.Max(6, ClientSize.Width - zs.Width - 14), 6), zf);
        }
        // Scroll indicators are drawn before the caption so the caption tag covers the horizontal
        // bar where they overlap.
        DrawScrollBars(g);
        if (_caption.Length > 0)
        {
            var size = TextRenderer.MeasureText(_caption, CaptionFont);
            DrawTag(g, _caption, new Point(6, ClientSize.Height - size.Height - 8), CaptionFont);
        }
    }

    /// <summary> 고정 V23.13: 스크롤 위치 표시바. 전체 맞춤이라 스크롤이 없으면 표시하지 않는다. </summary>
    private void DrawScrollBars(Graphics g)
    {
        if (_display is null) return;
        var contentW = _display.Width * _zoom;
        var contentH = _display.Height * _zoom;
        const int thickness = 4;
        using var track = new SolidBrush(Color.FromArgb(45, 100, 116, 139));
        using var thumb = new SolidBrush(Color.FromArgb(140, 51, 65, 85));
        // The vertical bar appears only when content overflows by more than 4 px and the client is
        // taller than 24 px.
        if (contentH > ClientSize.Height + 4 && ClientSize.Height > 24)
        {
            var trackLen = ClientSize.Height - 8f;
            // Thumb length is the visible fraction of the track, at least 18 px: a 592 px track, a
            // 600 px client and 2000 px of content give 177.6.
            var thumbLen = Math.Max(18f, trackLen * (ClientSize.Height / contentH));
            // The scrolled fraction is −offset over the scrollable extent, clamped to 0–1; Max(1,
            // …) prevents division by zero.
            var ratio = Math.Clamp(-_offset.Y / Math.Max(1f, contentH - ClientSize.Height), 0f, 1f);
            var thumbPos = 4f + (trackLen - thumbLen) * ratio;
            g.FillRectangle(track, ClientSize.Width - thickness - 2f, 4f, thickness, trackLen);
            g.FillRectangle(thumb, ClientSize.Width - thickness - 2f, thumbPos, thickness, thumbLen);
        }
        // The same computation runs on the horizontal axis, along the bottom edge.
        if (contentW > ClientSize.Width + 4 && ClientSize.Width > 24)
        {
            var trackLen = ClientSize.Width - 8f;
            var thumbLen = Math.Max(18f, trackLen * (ClientSize.Width / contentW));
            var ratio = Math.Clamp(-_offset.X / Math.Max(1f, contentW - ClientSize.Width), 0f, 1f);
            var thumbPos = 4f + (trackLen - thumbLen) * ratio;
            g.FillRectangle(track, 4f, ClientSize.Height - thickness - 2f, trackLen, thickness);
            g.FillRectangle(thumb, thumbPos, ClientSize.Height - thickness - 2f, thumbLen, thickness);
        }
    }

    private void DrawTag(Graphics g, string text, Point at, Font font)
    {
        var size = TextRenderer.MeasureText(text, font);
        // The tag is 8 px wider than its text but capped to the room before the right edge, with
        // 20 px as the least width; EndEllipsis trims text that no longer fits.
        var rect = new Rectangle(at.X, at.Y, Math.Min(size.Width + 8, Math.Max(20, ClientSize.Width - at.X - 4)), size.Height + 4);
        using var bg = new SolidBrush(Color.FromArgb(215, 255, 255, 255));
        g.FillRectangle(bg, rect);
        TextRenderer.DrawText(g, text, font, rect, UiTheme.TextSecondary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // In fit mode the zoom is recomputed for the new size; otherwise the zoom stays and only
        // the offset is re-clamped.
        if (_fitMode) ApplyFit();
        else ClampOffset();
        Invalidate();
    }

    /// <summary>
    /// Drag state is set in OnMouseDown, read by OnMouseMove and OnPaint, and cleared in OnMouseUp.
    /// </summary>
    private bool _dragging;
    private bool _dragMoved;
    private Point _dragStart;
    private PointF _offsetStart;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button starts a drag or a click.
        if (e.Button != MouseButtons.Left) return;
        // 휠 확대/축소는 컨트롤에 포커스가 있어야 OnMouseWheel이 발생한다(고정 v7.16)
        Focus();
        _dragging = true;
        _dragMoved = false;
        _dragStart = e.Location;
        _offsetStart = _offset;
        // Capturing the mouse keeps move and up events arriving even when the pointer leaves the
        // control.
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging || _display is null) return;
        var dx = e.X - _dragStart.X;
        var dy = e.Y - _dragStart.Y;
        // A 4 px dead zone, measured as |dx| + |dy|, separates a click from a drag; once it is
        // crossed, the drag continues even back inside it.
        if (!_dragMoved && Math.Abs(dx) + Math.Abs(dy) < 4) return;
        _dragMoved = true;
        // A real drag switches to free-pan clamping and leaves fit mode.
        _freePan = true;
        _fitMode = false;
        Cursor = Cursors.SizeAll;
        // The offset is measured from the offset at press time, so small moves do not accumulate
        // drift.
        _offset = new PointF(_offsetStart.X + dx, _offsetStart.Y + dy);
        ClampOffset();
        Invalidate();
    }

    /// <summary> 마우스 페이지에 포커스가 없어도 확대/축소 — 창이 활성일 때 휠 메시지를 직접 처리(고정 v7.16). </summary>
    private const int WmMouseWheel = 0x020A;

    /// <summary>
    /// Records registration in the application's filter list so the filter is added once per handle
    /// and removed at most once, by whichever of OnHandleDestroyed or Dispose runs first.
    /// </summary>
    private bool _filterAdded;

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging) return;
        _dragging = false;
        Capture = false;
        Cursor = Cursors.Hand;
        // Only a press and release without drag movement reports a click, and it reports source
        // fractions.
        if (!_dragMoved && e.Button == MouseButtons.Left)
        {
            var n = ScreenToNorm(e.Location);
            if (n.HasValue) ImageClicked?.Invoke(n.Value);
        }
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (_display is null) return;
        // From fit mode, a double-click zooms toward the pointer: to the fill-width zoom, but at
        // least 100%, or to twice the fit zoom if that target is within 15% of fit. Example: fit
        // 0.5 and width zoom 0.8 give 1.0, while fit 0.9 gives 1.0 ≤ 1.035, so 1.8. When already
        // zoomed, a double-click returns to fit.
        if (_fitMode)
        {
            _freePan = false;
            var target = Math.Max(WidthZoom(), 1f);
            if (target <= FitZoom() * 1.15f) target = FitZoom() * 2f;
            ZoomTo(Math.Clamp(target, 0.10f, 6f), e.Location);
        }
        else FitToWindow();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (!_filterAdded)
        {
            // As a message filter, PreFilterMessage sees wheel messages meant for other controls
            // in the application before they are dispatched.
            Application.AddMessageFilter(this);
            _filterAdded = true;
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (_filterAdded)
        {
            // Removed when the handle is destroyed so the filter does not outlive the control's
            // window.
            Application.RemoveMessageFilter(this);
            _filterAdded = false;
        }
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Sequential layout matches the native POINT that WindowFromPoint takes by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Win32Point { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Win32Point pt);

    /// <summary> 이 화면이 속한 창이 활성일 때, 마우스가 뷰어 위에 있으면 페이지에 포커스가 없어도 휠 확대/축소
    ///     (고정 v7.16). 마우스가 창 밖/다른 창 위일 때(ActiveForm 불일치·핸들 불일치)는 무시. </summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != WmMouseWheel || _display is null || !IsHandleCreated || !Visible || !Enabled)
            return false;
        var owner = FindForm();
        if (owner is null || Form.ActiveForm != owner)
            return false;
        var cursor = Cursor.Position;
        if (!RectangleToScreen(ClientRectangle).Contains(cursor))
            return false;
        // WindowFromPoint returns the topmost window under the cursor; requiring this control's
        // handle leaves wheel input over overlapping windows alone.
        if (WindowFromPoint(new Win32Point { X = cursor.X, Y = cursor.Y }) != Handle)
            return false; // 다른 창(위에 떠 있는 창 등) 위의 휠은 훔치지 않음

        // The high word of WParam holds the signed wheel delta, and casting to short keeps its
        // sign.
        var delta = (short)((long)m.WParam >> 16);
        if (delta == 0) return false;

        // 휠 올림은 양수, 내림은 음수 — 부호만 유지해 확대/축소 (PC 스캔 안 보임 보완)
        var clicks = delta / 120f;
        // One notch of 120 zooms by 1.2, and a reverse notch by 1/1.2; smaller deltas give
        // fractional powers, so delta 60 gives 1.2^0.5 ≈ 1.095. Returning true stops the message
        // from reaching the focused control.
        ZoomBy((float)Math.Pow(1.2, clicks == 0 ? Math.Sign(delta) : clicks), PointToClient(cursor));
        return true;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_display is null) return;
        var clicks = e.Delta / 120f;
        // The same 1.2-per-notch rule applies when the viewer itself has focus.
        ZoomBy((float)Math.Pow(1.2, clicks == 0 ? Math.Sign(e.Delta) : clicks), e.Location);
        // 고정 v7.9: 마우스휠로 이미지를 확대/축소해도 탭 전환(세로 스크롤)이 되지 않도록 신호를 넘긴다
        if (e is HandledMouseEventArgs h)
            h.Handled = true;
    }

    protected override void Dispose(bool disposing)
    {
        // Removes the filter and frees both bitmaps, disposing the rotated copy only when it is a
        // separate object from the source.
        if (disposing)
        {
            if (_filterAdded)
            {
                Application.RemoveMessageFilter(this);
                _filterAdded = false;
            }
            if (_display != _source) _display?.Dispose();
            _source?.Dispose();
            _display = null;
            _source = null;
        }
        base.Dispose(disposing);
    }
} // class ScanImageViewer

/// <summary> '스캔 크게 보기' 창 — 확대/축소 + 좌우 드래그 이동 + 외부 앱으로 열기.
///     여러 번 눌러도 창을 새로로 만들지 않고 같은 창에 새 이미지로 갱신한다(고정 v19.8).
///     필요할 때 나온 큰 창은 '닫기 전까지 유지'한다 — 스캔 창이 닫혀도
///     중간 화면이 되돌아가지 않고, 표시가 바뀌면 같은 창을 그 화면 위치에 맞춰 다시 그린다(고정 v20.1).
///     연결돼 있으면 이미지 클릭을 분석 좌표로 돌릴 수 있고, 회전/선택을 두 화면이 함께 갖는다(고정 v20.2). </summary>
internal sealed class ScanZoomForm : Form
{
    private readonly ScanImageViewer _viewer = new() { Dock = DockStyle.Fill };
    private string? _filePath;
    private Button? _externalBtn;
    private Action<PointF>? _onImageClick;

    public ScanZoomForm()
    {
        Text = "원본 이미지 크게 보기";
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;
        StartPosition = FormStartPosition.CenterScreen;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Up to 1040×880, shrunk to the working area of the screen under the cursor with 60 and 40
        // px margins.
        Size = new Size(Math.Min(1040, area.Width - 60), Math.Min(880, area.Height - 40));
        MinimumSize = new Size(620, 460);
        // KeyPreview lets the form's KeyDown handler see shortcuts before the focused viewer or
        // button does.
        KeyPreview = true;

        var top = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = UiTheme.Surface, Padding = new Padding(12, 8, 12, 9) };
        top.Paint += (_, e) =>
        {
            using var pen = new Pen(UiTheme.BorderLight);
            e.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1);
        };

        var zoomIn = ToolbarButton("＋ 확대", () => _viewer.ZoomIn(), true);
        var zoomOutButton = ToolbarButton("－ 축소", () => _viewer.ZoomOut());
        var fitWidthButton = ToolbarButton("가로 맞춤", () => _viewer.FitToWidth());
        var fitPageButton = ToolbarButton("전체 맞춤", () => _viewer.FitToWindow());
        var actualSizeButton = ToolbarButton("100% 원본", () => _viewer.ActualSize());
        // The Rotation setter normalizes the value, so repeated presses cycle through 0/90/180/270
        // and re-fit each time.
        var rotateLeft = ToolbarButton("↺ 왼쪽 회전", () => _viewer.Rotation -= 90);
        var rotateRight = ToolbarButton("↻ 오른쪽 회전", () => _viewer.Rotation += 90);
        _externalBtn = ToolbarButton("외부 앱으로 열기", OpenExternal);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = Padding.Empty, Padding = Padding.Empty };
        actions.Controls.AddRange(new Control[] { zoomIn, zoomOutButton, fitWidthButton, fitPageButton, actualSizeButton, rotateLeft, rotateRight, _externalBtn });
        top.Controls.Add(actions);

        // Clicks are forwarded through a field, so each ApplySource can replace or clear the
        // handler without subscribing again.
        _viewer.ImageClicked += pt => _onImageClick?.Invoke(pt);
        // The viewer is added before the top panel, so the Top-docked panel claims its strip first
        // and the Fill viewer takes the rest.
        Controls.Add(_viewer);
        Controls.Add(top);

        KeyDown += (_, e) =>
        {
            // Escape closes the window, Ctrl with plus or minus zooms around the centre, and
            // Ctrl+0 fits the whole page.
            if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
            else if (e.Control && (e.KeyCode is Keys.Oemplus or Keys.Add)) { _viewer.ZoomIn(); e.Handled = true; }
            else if (e.Control && (e.KeyCode is Keys.OemMinus or Keys.Subtract)) { _viewer.ZoomOut(); e.Handled = true; }
            else if (e.Control && e.KeyCode is Keys.D0 or Keys.NumPad0) { _viewer.FitToWindow(); e.Handled = true; }
        };
    }

    internal ScanImageViewer ViewerForTest => _viewer;

    /// <summary> 이미 열린 큰 스캔 창이 있으면 그 창으로 페이지를 보낸다(고정 v25.4). </summary>
    public static ScanZoomForm ShowOrUpdate(
        Form? owner, ref ScanZoomForm? holder, Image? source, string title, string? filePath,
        int rotation = 0, RectangleF? highlight = null, Color? highlightColor = null,
        Action<PointF>? onImageClick = null, bool focusWindow = true)
    {
        // 유지형 창이 닫혀 있으면 새로 만들고, 새로 만들 때만 화면 중앙에 올린다(고정 v20.1).
        if (holder is null || holder.IsDisposed)
        {
            // A window is created only when none exists or the previous one was closed, and the
            // caller's holder is updated in place through ref.
            holder = new ScanZoomForm();
            if (owner is not null && !owner.IsDisposed) holder.Show(owner);
            else holder.Show();
        }
        else if (focusWindow)
        {
            // An existing window is restored and raised only when focusWindow is true; its content
            // is replaced below either way.
            if (holder.WindowState == FormWindowState.Minimized) holder.WindowState = FormWindowState.Normal;
            holder.BringToFront();
        }
        // The default highlight colour matches the viewer's initial amber.
        holder.ApplySource(source, title, filePath, rotation, highlight, highlightColor ?? Color.FromArgb(234, 179, 8), onImageClick);
        return holder;
    }

    /// <summary> 이미 열린 창에 해당 페이지만 새로 보낸다 — 화면 표시가 바뀔 때 같은 창을 다시 그린다(고정 v20.1). </summary>
    public void ApplySource(Image? source, string title, string? filePath, int rotation,
        RectangleF? highlight, Color highlightColor, Action<PointF>? onImageClick)
    {
        // A blank title falls back to the plain window caption.
        Text = string.IsNullOrWhiteSpace(title) ? "원본 이미지 크게 보기" : $"원본 크게 보기 — {title}";
        _filePath = filePath;
        _onImageClick = onImageClick;
        // The external-open button is shown only when the path names an existing file.
        if (_externalBtn != null)
            _externalBtn.Visible = !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
        // 넘겨받은 그림은 복사해서 뷰어가 소유한다 — 뷰어가 바뀌거나 닫힐 때 복사본을 정리한다.
        _viewer.SetImage(source is null ? null : new Bitmap(source));
        // SetImage resets rotation to 0, so the requested angle must be applied after it; the
        // Rotation setter also re-fits.
        if (rotation != 0) _viewer.Rotation = rotation;
        // 세로로 긴(세로로 여러 페이지가 모인) 사진은 기본을 가로 폭 맞춤으로 — 화면엔 한 페이지만 크게
            if (_viewer.Image is { } displayed && displayed.Height > displayed.Width * 0.85)
                _viewer.FitToWidth();
            // The highlight comes last so ensureVisible measures against the final zoom and
            // offset. Fit-to-width, used above when the unrotated height exceeds 0.85 of the width
            // (e.g. 1000×900), leaves fit mode, so a highlighted region can be scrolled into view.
            _viewer.Highlight(highlight, highlightColor, ensureVisible: highlight.HasValue);
    }

    /// <summary> 원본 크게 보기가 열려 있는 동안 분석 화면의 선택 표시를 따라간다(고정 v20.2). </summary>
    public void SyncHighlight(RectangleF? highlight, Color highlightColor)
    {
        // Calls on a window that has been closed and disposed do nothing.
        if (IsDisposed) return;
        _viewer.Highlight(highlight, highlightColor, ensureVisible: highlight.HasValue);
    }

    private void OpenExternal()
    {
        // The file opens through the shell so its associated program handles it; a missing
        // association or other start failure is swallowed.
        if (string.IsNullOrWhiteSpace(_filePath) || !File.Exists(_filePath)) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_filePath) { UseShellExecute = true });
        }
        catch (Exception) { /* 연결 프로그램 없음 — 무시 */ }
    }

    /// <summary>
    /// Shared factory for toolbar buttons: 32 px minimum height, and a 6 px left gap on every
    /// button except the first.
    /// </summary>
    internal static Button ToolbarButton(string label, Action click, bool first = false)
    {
        var button = UiHelpers.OutlineButton(label);
        button.MinimumSize = new Size(0, 32);
        button.Margin = new Padding(first ? 0 : 6, 0, 0, 0);
        button.Click += (_, _) => click();
        return button;
    }
} // class ScanZoomForm
