/*
 * Shows a modal dialog that records a mouse-drawn signature on a fixed 900x300 bitmap and hands
 * back a trimmed copy through Result. A left press starts a stroke, each move while the left
 * button is held draws a segment onto the bitmap, and release ends the stroke. The pad panel
 * stretches that bitmap over its own size when painting, so Map converts mouse positions into
 * bitmap space. Confirm refuses to close while ContractSign.HasInk rejects the bitmap, clear wipes
 * it back to transparent, and cancel leaves Result unset. The form owns the bitmap and pen and
 * disposes them together.
 */
namespace JalvaTec;

/// <summary>
/// 계약서서명 화면의 서명판. 마우스로 그리면 투명 배경 서명 이미지가 돌아온다.
/// 버튼 매핑: 서명 입력 / 삭제 / 취소.
/// </summary>
internal sealed class SignaturePadForm : FitDialogForm
{
    private readonly Bitmap _ink = new(900, 300);
    private readonly Panel _pad;
    /// <summary>
    /// End of the previous segment in bitmap coordinates, or null between strokes, so moving
    /// without first pressing the left button draws nothing.
    /// </summary>
    private Point? _last;
    private readonly Pen _pen;

    /// <summary>서명 입력으로 닫히면 여백을 잘라낸 서명 이미지, 아니면 null.</summary>
    public Bitmap? Result { get; private set; }

    public SignaturePadForm(string who, string summary)
    {
        _pad = new DoubleBufferedPanel { Dock = DockStyle.Fill, BackColor = Color.White, Cursor = Cursors.Cross };
        Text = $"{who} 서명";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(920, 440);
        MinimizeBox = MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = new Font("맑은 고딕", 11F);
        UseZoneColors = false;
        BackColor = Color.White;
        _pen = new Pen(Color.FromArgb(16, 16, 48), 5F)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        var info = new Label
        {
            Dock = DockStyle.Top,
            Height = 54,
            Padding = new Padding(12, 8, 12, 0),
            Text = $"{who}: {summary}\n아래 흰 칸에 직접 서명해 주세요. 서명하면 위 계약 내용에 동의한 것으로 봅니다."
        };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(10, 8, 10, 8) };
        var ok = UiHelpers.PrimaryButton("서명 입력");
        ok.Click += (_, _) =>
        {
            // An empty pad keeps the dialog open and shows a message instead of returning a blank
            // image.
            if (!ContractSign.HasInk(_ink)) { MessageBox.Show(this, "서명이 비어 있습니다.", Text); return; }
            Result = ContractSign.TrimInk(_ink);
            DialogResult = DialogResult.OK;
        };
        var clear = UiHelpers.OutlineButton("삭제");
        clear.Click += (_, _) =>
        {
            using (var g = Graphics.FromImage(_ink))
            {
                // Clearing to transparent keeps the ink bitmap's background transparent, while the
                // panel's white background still shows through on screen.
                g.Clear(Color.Transparent);
            }
            _pad.Invalidate();
        };
        var cancel = UiHelpers.OutlineButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        bar.Controls.AddRange([ok, clear, cancel]);
        var padWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 4, 10, 4), BackColor = Color.FromArgb(229, 231, 235) };
        padWrap.Controls.Add(_pad);
        // Docking starts from the last added control, so bar takes the bottom and info the top
        // before padWrap fills what remains.
        Controls.Add(padWrap);
        Controls.Add(info);
        Controls.Add(bar);
        CancelButton = cancel;

        _pad.Paint += (_, e) =>
        {
            using (var line = new Pen(Color.FromArgb(203, 213, 225), 1F) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            {
                // The dashed guide sits at three quarters of the pad height, so a 400-pixel pad
                // puts it at y=300. It is drawn before the ink, so strokes appear over it.
                int y = _pad.Height * 3 / 4;
                e.Graphics.DrawLine(line, 20, y, _pad.Width - 20, y);
                e.Graphics.DrawImage(_ink, new Rectangle(0, 0, _pad.Width, _pad.Height));
            }
        };
        _pad.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) _last = Map(e.Location); };
        _pad.MouseUp += (_, _) => _last = null;
        _pad.MouseMove += (_, e) =>
        {
            // Bails out unless a stroke is in progress and the left button is still held.
            if (_last is not { } last || e.Button != MouseButtons.Left) return;
            var now = Map(e.Location);
            using (var g = Graphics.FromImage(_ink))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.DrawLine(_pen, last, now);
            }
            _last = now;
            _pad.Invalidate();
        };
    }

    /// <summary>
    /// Scales with integer division, so a 450-pixel-wide pad maps x=225 to 225*900/450=450.
    /// Math.Max(1, ...) avoids dividing by zero when the panel has no size.
    /// </summary>
    private Point Map(Point p) => new(p.X * _ink.Width / Math.Max(1, _pad.Width),
        p.Y * _ink.Height / Math.Max(1, _pad.Height));

    /// <summary>스모크: 마우스 입력 없이 획을 그어 Result를 채운다.</summary>
    internal void DrawForTest()
    {
        using (var g = Graphics.FromImage(_ink))
        {
            // Draws two fixed strokes straight in bitmap coordinates, skipping Map and the HasInk
            // check.
            g.DrawLine(_pen, 100, 150, 700, 180);
            g.DrawLine(_pen, 150, 100, 300, 250);
            Result = ContractSign.TrimInk(_ink);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _ink.Dispose(); _pen.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>깜빡임 방지를 위해 더블버퍼링을 켠 Panel.</summary>
    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
        }
    }
}
