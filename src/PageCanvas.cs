namespace JalvaTec;

/// <summary>
/// 서류 한 쪽을 크게 보는 캔버스 — 폭·쪽 맞춤, Ctrl+휠·단추로 확대·축소, 휠로 위아래, 끌어서 옮기기.
/// 그림이 없으면 Message를 가운데에 쓴다. 그림의 주인은 부르는 쪽이다(여기서 Dispose 하지 않는다).
/// </summary>
internal sealed class PageCanvas : Control
{
    internal enum FitMode { None, Width, Page }

    public const float MinZoom = 0.05f;
    public const float MaxZoom = 8f;

    private Image? _image;
    private string _message = "";
    private FitMode _fit = FitMode.Width;
    private float _zoom = 1f;
    private PointF _offset;          // top-left of the image in control pixels
    private Point? _dragFrom;

    public event Action? ZoomChanged;

    public PageCanvas()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(30, 41, 59);
        ForeColor = Color.FromArgb(226, 232, 240);
        Cursor = Cursors.Hand;
    }

    public Image? Image
    {
        get => _image;
        set
        {
            var sizeChanged = value?.Size != _image?.Size;
            _image = value;
            if (value != null) _message = "";
            // A new page keeps the zoom the user chose; a fit mode is re-applied to the new size.
            if (_fit != FitMode.None) Fit();
            else if (sizeChanged) Center();
            Invalidate();
        }
    }

    public string Message
    {
        get => _message;
        set { _message = value ?? ""; Invalidate(); }
    }

    public float Zoom => _zoom;

    public void SetZoom(float zoom)
    {
        _fit = FitMode.None;
        var center = new PointF(ClientSize.Width / 2f, ClientSize.Height / 2f);
        // The point under the centre of the view stays under it.
        var at = new PointF((center.X - _offset.X) / _zoom, (center.Y - _offset.Y) / _zoom);
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        _offset = new PointF(center.X - at.X * _zoom, center.Y - at.Y * _zoom);
        Clamp();
        ZoomChanged?.Invoke();
        Invalidate();
    }

    public void ApplyFit(FitMode mode)
    {
        _fit = mode;
        Fit();
        Invalidate();
    }

    private void Fit()
    {
        if (_image == null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        const float margin = 16f;
        float zw = (ClientSize.Width - margin * 2) / _image.Width;
        float zh = (ClientSize.Height - margin * 2) / _image.Height;
        _zoom = Math.Clamp(_fit == FitMode.Page ? Math.Min(zw, zh) : zw, MinZoom, MaxZoom);
        Center();
        // Fit to width starts at the top of the page.
        if (_fit == FitMode.Width && _image.Height * _zoom > ClientSize.Height) _offset.Y = margin;
        ZoomChanged?.Invoke();
    }

    private void Center()
    {
        if (_image == null) return;
        _offset = new PointF((ClientSize.Width - _image.Width * _zoom) / 2f, (ClientSize.Height - _image.Height * _zoom) / 2f);
        Clamp();
    }

    /// <summary>그림이 창보다 크면 가장자리가 창 안으로 들어오지 않게, 작으면 가운데에 둔다.</summary>
    private void Clamp()
    {
        if (_image == null) return;
        float w = _image.Width * _zoom, h = _image.Height * _zoom;
        _offset.X = w <= ClientSize.Width ? (ClientSize.Width - w) / 2f : Math.Clamp(_offset.X, ClientSize.Width - w - 16f, 16f);
        _offset.Y = h <= ClientSize.Height ? (ClientSize.Height - h) / 2f : Math.Clamp(_offset.Y, ClientSize.Height - h - 16f, 16f);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_fit != FitMode.None) Fit(); else Clamp();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_image == null)
        {
            if (_message.Length == 0) return;
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var brush = new SolidBrush(ForeColor);
            g.DrawString(_message, Font, brush, ClientRectangle, sf);
            return;
        }
        g.InterpolationMode = _zoom < 1f ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic : System.Drawing.Drawing2D.InterpolationMode.Bilinear;
        var rect = new RectangleF(_offset.X, _offset.Y, _image.Width * _zoom, _image.Height * _zoom);
        g.FillRectangle(Brushes.White, rect);
        g.DrawImage(_image, rect);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_image == null) return;
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Zoom about the mouse position.
            var at = new PointF((e.X - _offset.X) / _zoom, (e.Y - _offset.Y) / _zoom);
            _fit = FitMode.None;
            _zoom = Math.Clamp(e.Delta > 0 ? _zoom * 1.25f : _zoom / 1.25f, MinZoom, MaxZoom);
            _offset = new PointF(e.X - at.X * _zoom, e.Y - at.Y * _zoom);
            ZoomChanged?.Invoke();
        }
        else _offset.Y += e.Delta / 2f;
        Clamp();
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button == MouseButtons.Left) _dragFrom = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is not { } from || _image == null) return;
        _offset.X += e.X - from.X;
        _offset.Y += e.Y - from.Y;
        _dragFrom = e.Location;
        Clamp();
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragFrom = null;
    }
}
