/*
 * Lets the user adjust the label layout (margins, five row heights, column split, text scales) and
 * the print offsets while watching a scaled preview of one sample label. The values being edited
 * live in the form's float fields: each Stepper row reads and writes one field through delegates
 * and repaints the preview, and `Current` packs the fields into a clamped LabelLayout. Save writes
 * that layout and the two offset settings to the database. A test print saves first and then
 * re-reads the offsets, because the preview window it opens may change them. Reset restores the
 * defaults but keeps the offsets, and Refresh2 then brings the stepper texts and the preview back
 * in line with the fields.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 라벨 레이아웃 조절창. 미리보기를 보면서 인쇄 위치·바깥 여백·줄 높이·칸 나누기·글자 크기를
/// 숫자로 조절한다. [시험 인쇄]로 견본 라벨 한 장을 뽑아 볼 수 있다. [저장]은 값을 저장하고,
/// [닫기]는 값을 저장하지 않고 닫는다.
/// </summary>
internal sealed class LabelLayoutForm : Form
{
    /// <summary>
    /// Static flag for the whole process: set in the constructor and cleared by both FormClosed and
    /// Disposed, so a form that is disposed without being closed still clears it.
    /// </summary>
    public static bool IsOpen { get; private set; }

    private readonly AppDb _db;
    private readonly LabelTexts _texts;
    private readonly Panel _preview = new DoubleBufferedPanel
    {
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(0x94, 0xA3, 0xB8),
    };

    // 작업 중인 값. 미리보기는 이것으로 그려진다 — 파일에 저장하기 전에 미리 본다.
    private float _top, _left, _right, _bottom, _split, _text, _store;
    /// <summary>
    /// Print offsets in mm, kept apart from LabelLayout: they are loaded and saved as separate
    /// settings keys, and reset leaves them unchanged.
    /// </summary>
    private float _offX, _offY;
    /// <summary>
    /// Readonly, so SetValues copies into it, and the steppers' getters always read this same
    /// array; the index order follows LabelLayout.RowNames.
    /// </summary>
    private readonly float[] _rows = new float[5];

    /// <summary>
    /// Built once; both the preview and the test print use this same page.
    /// </summary>
    private readonly LabelPage _sample;
    /// <summary>숫자 칸 — 미리보기를 다시 그리는 단추(+/−)와 [처음 값으로]가 같이 돈다.</summary>
    private readonly List<Stepper> _steppers = new();

    /// <summary>지금 화면에서 조절 중인 레이아웃</summary>
    internal LabelLayout Current => new LabelLayout(_top, _left, _right, _bottom,
        _rows.ToArray(), _split, _text, _store).Clamp();
    /// <summary>인쇄 위치 조정값(mm) — 테스트가 읽는다</summary>
    internal (float X, float Y) Offset => (_offX, _offY);
    /// <summary>테스트용 — 숫자 조절 칸</summary>
    internal IReadOnlyList<Stepper> Steppers => _steppers;

    public LabelLayoutForm(AppDb db)
    {
        IsOpen = true;
        FormClosed += (_, _) => IsOpen = false;
        Disposed += (_, _) => IsOpen = false;
        _db = db;
        _texts = LabelTexts.Load(db);
        _sample = SamplePage(db);

        Text = "라벨 모양 조절 — 칸이 잘리거나 남을 때";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1180, 760);
        MinimumSize = new Size(1000, 660);
        Font = new Font("맑은 고딕", 11F);
        BackColor = Color.White;

        // Must run before the steppers are built, because each Stepper constructor shows its
        // getter's value at once.
        SetValues(LabelLayout.Load(db), LabelTexts.OffsetMm(db, "label.offset_x"), LabelTexts.OffsetMm(db, "label.offset_y"));

        // ── 왼쪽: 숫자 조절 칸 ───────────────────────────
        var list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true, Padding = new Padding(10, 6, 0, 10),
        };
        list.Controls.Add(Section("① 인쇄 위치 — 라벨 전체가 한쪽으로 밀려 나올 때"));
        // Limits apply only when a button is pressed; a loaded value outside −10..10 is shown as
        // it is until it is stepped.
        Add(list, "오른쪽으로 옮기기", "mm", 0.5F, -10, 10, () => _offX, v => _offX = v);
        Add(list, "아래로 옮기기", "mm", 0.5F, -10, 10, () => _offY, v => _offY = v);

        list.Controls.Add(Section("② 바깥 여백 — 표 테두리가 잘리거나 너무 남을 때"));
        Add(list, "위 여백", "mm", 0.5F, 0, 15, () => _top, v => _top = v);
        Add(list, "아래 여백", "mm", 0.5F, 0, 15, () => _bottom, v => _bottom = v);
        Add(list, "왼쪽 여백", "mm", 0.5F, 0, 15, () => _left, v => _left = v);
        Add(list, "오른쪽 여백", "mm", 0.5F, 0, 15, () => _right, v => _right = v);

        list.Controls.Add(Section("③ 줄 높이 — 한 줄이 좁거나 넓을 때(%)"));
        for (var i = 0; i < 5; i++)
        {
            // The for loop shares one `i` across all iterations, so each lambda needs its own
            // copy; without it every row would index `_rows[5]` and throw.
            var idx = i;
            Add(list, $"{i + 1}줄 {LabelLayout.RowNames[i]}", "%", 1F, 5, 60, () => _rows[idx], v => _rows[idx] = v);
        }
        list.Controls.Add(Section("④ 칸 나누기 · 글자 크기"));
        Add(list, "왼쪽 칸 너비", "%", 1F, 30, 70, () => _split, v => _split = v);
        Add(list, "글자 크기(전체)", "%", 5F, 60, 150, () => _text, v => _text = v);
        Add(list, "납품처 글자 크기", "%", 5F, 60, 150, () => _store, v => _store = v);

        var left = new Panel { Dock = DockStyle.Left, Width = 470, BackColor = Color.FromArgb(0xF8, 0xFA, 0xFC) };
        left.Controls.Add(list);

        // ── 오른쪽: 미리보기 ─────────────────────────────
        _preview.Paint += (_, ev) => PaintPreview(ev.Graphics);
        // The paper scale depends on the panel size, so any resize needs a full repaint.
        _preview.Resize += (_, _) => _preview.Invalidate();
        var hint = new Label
        {
            Text = "회색 점선 = 라벨 종이(100×70mm). 맞는지 [🖨 시험 인쇄]로 한 장 뽑아 보세요.",
            Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0), ForeColor = Color.FromArgb(0x47, 0x55, 0x69),
            Font = new Font("맑은 고딕", 10F),
        };
        var previewBox = new Panel { Dock = DockStyle.Fill };
        previewBox.Controls.Add(_preview);
        previewBox.Controls.Add(hint);

        var save = LabelPreviewForm.BigButton("저장", LabelMainForm.Blue, 52);
        var close = LabelPreviewForm.BigButton("닫기", Color.FromArgb(0x64, 0x74, 0x8B), 52);
        var test = LabelPreviewForm.BigButton("🖨 시험 인쇄", Color.FromArgb(0x05, 0x96, 0x69), 52);
        var reset = LabelPreviewForm.BigButton("↺ 처음 값으로", Color.FromArgb(0xF5, 0x9E, 0x0B), 52);
        foreach (var b in new[] { save, close, test }) { b.Dock = DockStyle.Right; b.Width = 160; }
        reset.Dock = DockStyle.Left; reset.Width = 180;
        // Save runs before DialogResult is set, so the values are written before the modal dialog
        // closes.
        save.Click += (_, _) => { Save(); DialogResult = DialogResult.OK; };
        // Nothing is written here, but values already saved by a test print stay saved.
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        test.Click += (_, _) => TestPrint();
        reset.Click += (_, _) => ResetToDefault();

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(12, 9, 12, 9), BackColor = Color.White };
        bottom.Controls.Add(save);
        bottom.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
        bottom.Controls.Add(test);
        bottom.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
        bottom.Controls.Add(close);
        bottom.Controls.Add(reset);

        Controls.Add(previewBox);
        Controls.Add(left);
        Controls.Add(bottom);
        // Esc takes the same Cancel path as the close button.
        CancelButton = close;
    }

    private void SetValues(LabelLayout l, float offX, float offY)
    {
        (_top, _left, _right, _bottom, _split, _text, _store) =
            (l.Top, l.Left, l.Right, l.Bottom, l.Split, l.TextPct, l.StorePct);
        // Copies exactly five row values, so `l.Rows` must hold at least five.
        Array.Copy(l.Rows, _rows, 5);
        (_offX, _offY) = (offX, offY);
    }

    /// <summary>인쇄 위치를 뺀 값을 초기값으로 되돌린다(아직 저장 전 — [저장]을 눌러야 파일에 적힌다)</summary>
    internal void ResetToDefault()
    {
        // Passes the current offsets back in, so reset changes only the layout.
        SetValues(LabelLayout.Default, _offX, _offY);
        Refresh2();
    }

    internal void Save()
    {
        // `Current` is clamped, so only values within LabelLayout's limits are stored.
        Current.Save(_db);
        // Invariant culture keeps '.' as the decimal separator; stepper values are multiples of
        // 0.5, so one decimal place loses nothing (2.5 → "2.5").
        _db.SaveSetting("label.offset_x", _offX.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        _db.SaveSetting("label.offset_y", _offY.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// 시험 인쇄 — 지금 값을 저장하고 견본 라벨 한 장을 미리보기 창으로 띄워 뽑아 본다.
    /// 그 창에서 인쇄 위치를 고쳤을 수 있으므로, 돌아와서 저장된 위치를 다시 읽는다.
    /// </summary>
    private void TestPrint()
    {
        Save();     // 지금 조절한 값으로 한 장 뽑아 본다 — 저장하지 않으면 종이에 안 나온다
        // The window is disposed when the dialog returns; a test hook can replace ShowDialog.
        using var w = new LabelPreviewForm(_db, new[] { _sample }, "시험 인쇄(라벨 모양 조절)");
        (LabelPreviewForm.ShowForTest ?? (f => f.ShowDialog(this)))(w);
        // 미리보기 창에서 고친 인쇄 위치를 다시 읽어 숫자 칸에 되돌린다.
        var ox = LabelTexts.OffsetMm(_db, "label.offset_x");
        // The preview window may have saved new offsets, so the stored settings, not the fields,
        // are the source here.
        var oy = LabelTexts.OffsetMm(_db, "label.offset_y");
        _offX = ox;
        _offY = oy;
        // Stepper texts would otherwise still show the old offsets.
        Refresh2();
    }

    /// <summary>바꾼 값들을 다시 읽고 숫자판·미리보기를 갱신한다(초기화·시험 인쇄로 값이 바뀌었을 때)</summary>
    private void Refresh2()
    {
        // Each stepper re-reads its field through its getter; steppers change no values here.
        foreach (var s in _steppers) s.Reload();
        _preview.Invalidate();
    }

    // ── 미리보기 ─────────────────────────────────────────

    /// <summary>
    /// 종이(100×70mm)를 패널 중앙에 실제 비율로 그리고, 그 위에 라벨 모양을 얹는다.
    /// 인쇄해서 끼워 보지 않아도 어느 칸을 얼마나 건드렸는지 보인다.
    /// </summary>
    internal void PaintPreview(Graphics g)
    {
        g.Clear(_preview.BackColor);
        var area = _preview.ClientRectangle;
        // Below 50 px there is no room for the 20 px border on each side, and the scale could go
        // to zero or below.
        if (area.Width < 50 || area.Height < 50) return;

        // Pixels per mm, taken as the smaller fit so the whole 100×70 sheet shows. For example, a
        // 540×400 area gives min(5, 5.14) = 5, a 500×350 sheet, x = 20 and y = 25.
        var px = Math.Min((area.Width - 40) / 100F, (area.Height - 40) / 70F);
        var w = 100F * px;
        var h = 70F * px;
        var x = (area.Width - w) / 2;
        var y = (area.Height - h) / 2;

        g.FillRectangle(Brushes.White, x, y, w, h);   // 라벨 종이

        // 라벨은 mm로 그리고 종이는 px로 그리므로, mm→px 배율을 좌표계에 맡긴다
        var state = g.Save();
        // Clips to the sheet, so content pushed off the paper by the offsets or margins is cut
        // off, as it would be on paper.
        g.SetClip(new RectangleF(x + 0, y + 0, w, h));
        g.TranslateTransform(x, y);
        g.ScaleTransform(px, px);
        // `with` copies the texts record with the unsaved working layout; the offsets go in as mm
        // because the transform now maps mm to pixels.
        LabelRenderer.Draw(g, _sample, _texts with { Layout = Current }, new PointF(_offX, _offY));
        // Restoring the state drops the scale, so the dashed edge is drawn in pixels (a 1.5 px
        // pen, not 1.5 mm).
        g.Restore(state);

        using var edge = new Pen(Color.FromArgb(0x64, 0x74, 0x8B), 1.5F)
        {
            DashStyle = System.Drawing.Drawing2D.DashStyle.Dash,
        };
        g.DrawRectangle(edge, x, y, w, h);
    }

    // ── 보기용 값 ────────────────────────────────────────

    /// <summary>
    /// 미리보기용 견본 한 장. 오늘부터 7일 안에 주문이 있으면 그 중 납품처 이름이 가장 긴
    /// 주문으로 만들고, 없으면 첫 품목과 이름이 가장 긴 사용 중 납품처로 만든다.
    /// </summary>
    internal static LabelPage SamplePage(AppDb db)
    {
        var today = DateTime.Today;
        // 오늘부터 7일 안에 주문이 있으면 그걸 쓴다
        for (var d = 0; d < 7; d++)
        {
            // Checks today and the next six days and stops at the first day that has orders.
            var k = LabelLogic.Day(today.AddDays(d));
            var order = db.GetLabelOrders(k);
            if (order.Count == 0) continue;
            // Ranks by the store's print name, falling back to the raw store name when no store
            // matches, so the longest printed name is tested.
            var o = order.OrderByDescending(x => (db.GetLabelStores(false)
                .FirstOrDefault(s => s.Name == x.Store)?.PrintName ?? x.Store).Length).First();
            // Builds the pages for quantity 1 and keeps only the first page.
            return LabelLogic.BuildPages(db, k, o.Store, new[] { (o.Item, 1) })[0];
        }
        // 없으면 만든다 — 첫 품목 + 가장 긴 납품처명으로 "최대 길이" 표본을 겸한다
        var item = db.GetLabelItems(true).FirstOrDefault();
        // Only active stores count; if there is no item or no store, built-in sample strings fill
        // the gaps.
        var store = db.GetLabelStores(false).Where(s => s.IsActive)
            .OrderByDescending(s => s.PrintName.Length).FirstOrDefault();
        return new LabelPage(
            item?.Name ?? "짜장양파", item?.Origin ?? "국내산",
            today.ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture),
            item?.Spec ?? "4kg", store?.PrintName ?? "대전복합터미널점");
    }

    // ── 컨트롤 도우미 ───────────────────────────────────

    private static Label Section(string text) => new()
    {
        Text = text, AutoSize = false, Width = 430, Height = 38,
        Font = new Font("맑은 고딕", 11.5F, FontStyle.Bold),
        ForeColor = LabelMainForm.Navy, TextAlign = ContentAlignment.BottomLeft,
        Margin = new Padding(0, 6, 0, 2),
    };

    private void Add(Control list, string name, string unit, float step, float min, float max,
        Func<float> get, Action<float> set)
    {
        // Wraps the setter so every button press also repaints the preview.
        var row = new Stepper(name, unit, step, min, max, get, v => { set(v); _preview.Invalidate(); });
        _steppers.Add(row);
        list.Controls.Add(row);
    }

    /// <summary>
    /// 숫자 하나를 −/＋ 단추로 조절하는 한 줄. 왼쪽에 이름, 가운데에 단위를 붙인 값이 보인다.
    /// </summary>
    internal sealed class Stepper : Panel
    {
        public string Title { get; }
        private readonly string _unit;
        private readonly Func<float> _get;
        private readonly Action<float> _set;
        private readonly float _step, _min, _max;
        private readonly Label _value = new()
        {
            AutoSize = false, Width = 96, Height = 40,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("맑은 고딕", 13F, FontStyle.Bold),
            BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
        };

        public Stepper(string name, string unit, float step, float min, float max,
            Func<float> get, Action<float> set)
        {
            Title = name;
            (_unit, _step, _min, _max, _get, _set) = (unit, step, min, max, get, set);
            // 한 줄에 한 항목 — 이름도 단추도 한 줄이라 이름이 잘릴 일이 없다
            Width = 430;
            Height = 46;
            Margin = new Padding(0, 1, 0, 1);
            var name2 = new Label
            {
                Text = name, AutoSize = false, Location = new Point(8, 3), Size = new Size(190, 40),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            // Fixed x positions in the 430-wide row: name 8–198, minus 204–250, value 254–350,
            // plus 356–402.
            var minus = Btn("−", new Point(204, 3));
            _value.Location = new Point(254, 3);
            var plus = Btn("+", new Point(356, 3));
            minus.Click += (_, _) => Step(-1);
            plus.Click += (_, _) => Step(+1);
            Controls.AddRange(new Control[] { name2, minus, _value, plus });
            ShowValue();
        }

        /// <summary>한 칸 밀고 간격에 맞춰 반올림한 뒤 최솟값·최댓값 안으로 자른다.</summary>
        public void Step(int dir)
        {
            // Snaps to the step grid as well as moving by it. Step 0.5 from 1.2 going up: 1.7/0.5
            // = 3.4, which rounds to 3, giving 1.5, which is then clamped to the min–max range.
            var next = MathF.Round((_get() + dir * _step) / _step) * _step;
            _set(Math.Clamp(next, _min, _max));
            ShowValue();
        }

        /// <summary>값이 밖에서 바뀌었을 때(초기화·시험 인쇄) 화면을 맞춘다</summary>
        public void Reload() => ShowValue();

        /// <summary>
        /// Steps below 1 show one decimal ("1.5mm"); whole steps show integers ("100%").
        /// </summary>
        private void ShowValue() => _value.Text = _get().ToString(_step < 1 ? "0.0" : "0",
            System.Globalization.CultureInfo.InvariantCulture) + _unit;

        private static Button Btn(string text, Point at) => new()
        {
            Text = text, Location = at, Size = new Size(46, 40),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0xE2, 0xE8, 0xF0),
            Font = new Font("맑은 고딕", 15F, FontStyle.Bold), Cursor = Cursors.Hand,
            FlatAppearance = { BorderSize = 0 },
        };
    }

    private sealed class DoubleBufferedPanel : Panel
    {
        /// <summary>
        /// Double buffering stops flicker while the preview repaints on every button press.
        /// </summary>
        public DoubleBufferedPanel() => DoubleBuffered = true;
    }
}
