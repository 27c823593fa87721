/*
 * Builds a modal editor for label layouts that works on cloned copies of the stored designs and
 * writes them back to the database only through SaveAll. Each design holds page settings (size,
 * roll or A4 sheet, columns and rows, margins, gaps, per-PC offset) and a list of elements
 * positioned in millimetres. The right-hand controls, the element list and the canvas all edit the
 * same current design (_cur) and selected element (_sel). Control events write values into the
 * model through DesignChanged and ElementChanged. Code that fills controls itself sets _loading
 * first, so those handlers ignore the resulting events and do not write half-loaded values back.
 */
using System.Drawing.Drawing2D;
using System.Linq;

namespace JalvaTec;

/// <summary>라벨지 양식 편집 창 — 가로·세로, A4 라벨지 N×M(간격·위치) 또는 라벨 프린터(롤) 한 장 단위.
/// 항목을 추가하고(목록·그림에서 고름), 그림에서 놓을 곳을 정한다(끌기·방향키 0.5mm, Ctrl 크기).
/// 읽기 전용 창과 같은 표시(LabelQuick.Draw)로 그려, 화면이 곧 출력물.</summary>
internal sealed class LabelQuickDesignForm : Form
{
    /// <summary>
    /// None means no drag is active; Move shifts the selected element and Resize changes its width
    /// and height from the bottom-right corner.
    /// </summary>
    private enum DragMode { None, Move, Resize }

    /// <summary>
    /// Database handle used at construction to load designs, company data and info fields, and
    /// again in SaveAll to write everything back.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Working copies of every design; the combo box index and this list index always refer to the
    /// same design.
    /// </summary>
    private readonly List<LabelQuickDesign> _designs;
    /// <summary>
    /// Company data passed to LabelQuick.Sample so the canvas shows filled-in values instead of
    /// empty fields.
    /// </summary>
    private readonly LabelQuickCompany _company;
    /// <summary>
    /// The design being edited. It must always point into _designs, because FillDesignBox and
    /// DesignChanged look it up by IndexOf.
    /// </summary>
    private LabelQuickDesign _cur;
    /// <summary>
    /// Selected element of _cur, or null. The canvas highlight, the list selection and the property
    /// panel all follow this reference.
    /// </summary>
    private LabelQuickElement? _sel;
    /// <summary>
    /// Set while code fills controls itself; every change handler returns at once while it is true,
    /// so reloading a control never feeds a value back into the model.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by any edit and cleared only by a successful SaveAll; FormClosing asks whether to save
    /// while it is set.
    /// </summary>
    private bool _dirty;

    // 상단 줄 — 양식 고르기·새로 만들기·지우기·항목
    private readonly ComboBox _designBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };

    // 왼쪽 — 그림과 항목 목록
    private readonly Canvas _canvas = new();
    /// <summary>
    /// IntegralHeight is off so the list can fill its fixed 150-pixel row without snapping to whole
    /// item heights.
    /// </summary>
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };

    // 오른쪽 — 양식(위)과 선택한 항목(아래)의 설정
    private readonly TextBox _name = new() { Width = 200 };
    /// <summary>
    /// Label width and height in mm, from 5 to 300 in 0.5 steps.
    /// </summary>
    private readonly NumericUpDown _w = Mm(5, 300), _h = Mm(5, 300);
    private readonly RadioButton _roll = new() { Text = "라벨 프린터", AutoSize = true, Checked = true },
        _sheet = new() { Text = "A4 라벨지", AutoSize = true };
    /// <summary>
    /// Columns and rows of labels per page. The rows control is shown only in A4 sheet mode.
    /// </summary>
    private readonly NumericUpDown _cols = Num(1, 10), _rows = Num(1, 40);
    private readonly NumericUpDown _ml = Mm(0, 100), _mt = Mm(0, 100), _gx = Mm(0, 50), _gy = Mm(0, 50);
    /// <summary>
    /// Per-PC print offset, limited to ±20 mm. SaveAll stores it through SaveOffset, separately
    /// from the design itself.
    /// </summary>
    private readonly NumericUpDown _ox = Mm(-20, 20), _oy = Mm(-20, 20);
    /// <summary>
    /// Kept as a field so SheetVisibility can hide it together with _rows.
    /// </summary>
    private readonly Label _rowsLabel = new() { Text = "줄", AutoSize = true, Margin = new Padding(8, 7, 2, 0) };
    /// <summary>
    /// Holds the left and top margin inputs, which only apply to A4 sheets and are hidden in roll
    /// mode.
    /// </summary>
    private readonly FlowLayoutPanel _sheetRow = new() { AutoSize = true, WrapContents = true, Dock = DockStyle.Top };

    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox _text = new() { Multiline = true, Height = 50, Width = 250, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    private readonly Label _textLabel = new() { AutoSize = true };
    private readonly TextBox _prefix = new() { Width = 90 }, _suffix = new() { Width = 90 };
    /// <summary>
    /// Element position may go down to -50 mm, so an element can start outside the label. Width and
    /// height are at least 0.5 mm, the same floor used for Ctrl+arrow resizing.
    /// </summary>
    private readonly NumericUpDown _x = Mm(-50, 300), _y = Mm(-50, 300), _ew = Mm(0.5m, 300), _eh = Mm(0.5m, 300);
    /// <summary>
    /// For box elements this value is the line thickness rather than the font size; KindVisibility
    /// changes the labels to match.
    /// </summary>
    private readonly NumericUpDown _size = new() { Minimum = 0, Maximum = 200, DecimalPlaces = 1, Increment = 1, Width = 70 };
    private readonly CheckBox _bold = new() { Text = "굵게", AutoSize = true };
    private readonly CheckBox _border = new() { Text = "테두리", AutoSize = true };
    private readonly ComboBox _align = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly NumericUpDown _days = Num(0, 3650);
    /// <summary>
    /// DropDown style lets the user type a custom date pattern as well as pick one of the listed
    /// formats.
    /// </summary>
    private readonly ComboBox _dateFmt = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 150 };
    /// <summary>
    /// Rows of the property panel that KindVisibility shows or hides depending on the element kind.
    /// </summary>
    private readonly Control _daysRow, _dateRow, _fixRow, _textRow, _infoRow;
    /// <summary>
    /// Free-text combo for the field an info element shows. Its text becomes the element's Text
    /// only while the kind is info.
    /// </summary>
    internal readonly ComboBox InfoField = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 220 };
    private readonly Panel _props = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Label _sizeLabel = L("글자 크기"), _sizeHint = L("(0 = 열에 맞춤)");
    /// <summary>
    /// Nullable only because it is created inside the constructor body; it is set before any
    /// handler can run.
    /// </summary>
    private Control? _styleRow;
    private DragMode _drag = DragMode.None;
    /// <summary>
    /// Mouse position in mm when the drag started; CanvasMove measures how far the pointer has
    /// moved from here.
    /// </summary>
    private PointF _dragStartMm;
    /// <summary>
    /// Element rectangle when the drag started. Each move is applied to these start values rather
    /// than step by step, so rounding errors do not pile up.
    /// </summary>
    private RectangleF _dragStartRect;
    /// <summary>마지막으로 저장한 양식 이름 — 폼 밖에서 [저장]을 눌렀어도 남아 있다.</summary>
    public string? SavedName { get; private set; }

    /// <summary>
    /// startName picks which design opens first; if no design has that name, or it is null, the
    /// first design is used.
    /// </summary>
    internal LabelQuickDesignForm(AppDb db, string? startName = null)
    {
        _db = db;
        _designs = LabelQuick.Load(db).Select(d => d.Clone()).ToList();   // 편집본 — 저장 버튼을 눌러야 남음
        _company = LabelQuickCompany.Load(db);
        _cur = _designs.FirstOrDefault(d => d.Name == startName) ?? _designs[0];

        Text = "라벨 편집";
        Font = new("맑은 고딕", 10);
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        KeyPreview = true;
        ClientSize = new(1180, 720);
        MinimumSize = new(900, 600);

        // ── 상단: 양식
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new(10, 8, 10, 4), WrapContents = true };
        // Top bar order: design picker, new-design menu, copy and delete design, then element add,
        // copy and delete, then a help text.
        top.Controls.Add(new Label { Text = "양식", AutoSize = true, Margin = new(0, 7, 4, 0) });
        top.Controls.Add(_designBox);
        var newMenu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        newMenu.Items.Add("빈 양식", null, (_, _) => NewDesign());
        // Each sample gets its own closure, so clicking a menu entry clones that sample through
        // AddSample.
        foreach (var sample in LabelQuick.Defaults())
            newMenu.Items.Add("보기: " + sample.Name, null, (_, _) => AddSample(sample));
        var newBtn = UiHelpers.OutlineButton("새 양식 ▾"); newBtn.AutoSize = true;
        newBtn.Click += (_, _) => newMenu.Show(newBtn, new Point(0, newBtn.Height));
        top.Controls.Add(newBtn);
        top.Controls.Add(Btn("복사", CopyDesign));
        top.Controls.Add(Btn("양식 삭제", DeleteDesign));
        var addMenu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        // The order of LabelQuick.Kinds must match the items added to _kind further down, because
        // ElementChanged and LoadElement convert between them by index.
        foreach (var (kind, title) in LabelQuick.Kinds)
            addMenu.Items.Add(title, null, (_, _) => AddElement(kind));
        var add = UiHelpers.OutlineButton("항목 추가 ▾"); add.AutoSize = true;
        add.Click += (_, _) => addMenu.Show(add, new Point(0, add.Height));
        add.Margin = new(20, 3, 3, 3);
        top.Controls.Add(add);
        top.Controls.Add(Btn("항목 복사", CopyElement));
        top.Controls.Add(Btn("항목 삭제", DeleteElement));
        top.Controls.Add(new Label { Text = "그림에서 칸을 눌러 고르고 끌어 옮깁니다. 오른쪽 아래 모서리를 끌면 크기. 화살표 0.5mm(Shift 0.1mm), Ctrl+화살표 크기.", AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new(12, 8, 0, 0) });

        var save = UiHelpers.PrimaryButton("저장");
        save.Click += (_, _) => SaveAll();
        var cancel = UiHelpers.OutlineButton("닫기");
        cancel.Click += (_, _) => Close();
        var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new(10, 8, 10, 8) };
        // The footer flows right to left, so the control added first (close) ends up rightmost.
        foot.Controls.Add(cancel); foot.Controls.Add(save);

        // ── 왼쪽: 그림 + 항목 목록
        _canvas.Dock = DockStyle.Fill;
        // Grey background, so the white label area painted in PaintCanvas stands out.
        _canvas.BackColor = Color.FromArgb(230, 230, 230);
        _canvas.Paint += (_, e) => PaintCanvas(e.Graphics);
        _canvas.MouseDown += CanvasDown;
        _canvas.MouseMove += CanvasMove;
        // Releasing the mouse always ends the drag, even when the pointer is already outside the
        // element.
        _canvas.MouseUp += (_, _) => _drag = DragMode.None;
        _canvas.KeyDown += CanvasKey;
        // Scale and origin depend on the canvas size, so a resize must repaint. The Canvas class
        // also turns on ResizeRedraw.
        _canvas.Resize += (_, _) => _canvas.Invalidate();
        // ── 오른쪽: 양식 · 항목 목록 · 선택한 항목
        var right = new TableLayoutPanel { Dock = DockStyle.Right, Width = 420, ColumnCount = 1, RowCount = 3, Padding = new(6, 0, 10, 0) };
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        right.Controls.Add(BuildSizeBox(), 0, 0);
        var listBox = new GroupBox { Text = "항목 목록", Dock = DockStyle.Fill, Padding = new(6) };
        listBox.Controls.Add(_list);
        right.Controls.Add(listBox, 0, 1);
        var propsBox = new GroupBox { Text = "선택 항목", Dock = DockStyle.Fill, Padding = new(6) };
        propsBox.Controls.Add(_props);
        right.Controls.Add(propsBox, 0, 2);

        // Filled in the same order as LabelQuick.Kinds, so the index of _kind equals the index
        // into Kinds.
        foreach (var (_, title) in LabelQuick.Kinds) _kind.Items.Add(title);
        _align.Items.AddRange(["왼쪽", "가운데", "오른쪽"]);
        _dateFmt.Items.AddRange(LabelQuick.DateFormats);

        // ── 선택한 항목의 설정
        var pp = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        pp.Controls.Add(Line(L("종류"), _kind));
        _textRow = Line(_textLabel, _text);
        pp.Controls.Add(_textRow);

        // 표준 항목과 장부에 있는 항목을 합쳐 고를 거리로 둔다
        InfoField.Items.AddRange([.. LabelInfo.StandardFields.Concat(db.GetLabelInfoFields()).Distinct(StringComparer.Ordinal)]);
        _infoRow = Line(L("항목"), InfoField);
        pp.Controls.Add(_infoRow);
        _fixRow = Line(L("앞 글자"), _prefix, L("뒤 글자"), _suffix);
        pp.Controls.Add(_fixRow);
        _daysRow = Line(L("날짜 +"), _days, L("일"));
        pp.Controls.Add(_daysRow);
        _dateRow = Line(L("날짜 모양"), _dateFmt);
        pp.Controls.Add(_dateRow);
        pp.Controls.Add(Line(L("왼쪽"), _x, L("위"), _y, L("mm")));
        pp.Controls.Add(Line(L("가로"), _ew, L("세로"), _eh, L("mm")));
        pp.Controls.Add(Line(_sizeLabel, _size, _sizeHint));
        _styleRow = Line(_bold, _border, L("정렬"), _align);
        pp.Controls.Add(_styleRow);
        _props.Controls.Add(pp);

        // Docked controls are laid out in reverse order of adding, so top and foot take their
        // edges first, then right, and the canvas fills what is left.
        Controls.Add(_canvas);
        Controls.Add(right);
        Controls.Add(foot);
        Controls.Add(top);
        // Escape triggers the close button, which goes through FormClosing and its save prompt.
        CancelButton = cancel;

        // ── 연결: 양식
        _designBox.SelectedIndexChanged += (_, _) =>
        {
            // Ignores the programmatic reselection done in FillDesignBox and the empty state while
            // the items are cleared.
            if (_loading || _designBox.SelectedIndex < 0) return;
            _cur = _designs[_designBox.SelectedIndex];
            _sel = null;
            LoadDesign();
        };
        _list.SelectedIndexChanged += (_, _) =>
        {
            if (_loading) return;
            // A selection outside the element range, or no selection, gives null, which disables
            // the property panel.
            _sel = _list.SelectedIndex >= 0 && _list.SelectedIndex < _cur.Elements.Count ? _cur.Elements[_list.SelectedIndex] : null;
            LoadElement();
            _canvas.Invalidate();
        };
        // Text boxes report through TextChanged and spin boxes also through ValueChanged. Every
        // route calls DesignChanged, which rereads all fields, so a duplicate call does no harm.
        foreach (Control c in new Control[] { _name, _w, _h, _cols, _rows, _ml, _mt, _gx, _gy, _ox, _oy })
        {
            c.TextChanged += (_, _) => DesignChanged();
            if (c is NumericUpDown nud) nud.ValueChanged += (_, _) => DesignChanged();
        }
        _roll.CheckedChanged += (_, _) => DesignChanged();
        foreach (Control c in new Control[] { _text, _prefix, _suffix, _dateFmt, InfoField })
            c.TextChanged += (_, _) => ElementChanged();
        foreach (var c in new NumericUpDown[] { _x, _y, _ew, _eh, _size, _days })
            c.ValueChanged += (_, _) => ElementChanged();
        _kind.SelectedIndexChanged += (_, _) => ElementChanged();
        _align.SelectedIndexChanged += (_, _) => ElementChanged();
        _bold.CheckedChanged += (_, _) => ElementChanged();
        _border.CheckedChanged += (_, _) => ElementChanged();

        // Closing with unsaved edits asks first. Cancel keeps the form open, and Yes keeps it open
        // as well if SaveAll rejects the names.
        FormClosing += (_, e) =>
        {
            if (!_dirty) return;
            var ans = MessageBox.Show(this, "수정한 내용을 저장할까요?", "라벨 양식", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (ans == DialogResult.Cancel) e.Cancel = true;
            else if (ans == DialogResult.Yes && !SaveAll()) e.Cancel = true;
        };

        // The design box is filled first, under _loading, so that LoadDesign then fills all the
        // other controls for _cur.
        FillDesignBox();
        LoadDesign();
    }

    /// <summary>
    /// Millimetre spin box with one decimal place and 0.5 steps, matching the 0.5 mm snap grid used
    /// on the canvas.
    /// </summary>
    private static NumericUpDown Mm(decimal min, decimal max) => new() { Minimum = min, Maximum = max, DecimalPlaces = 1, Increment = 0.5m, Width = 66 };
    private static NumericUpDown Num(int min, int max) => new() { Minimum = min, Maximum = max, Width = 56 };
    private static Label L(string t) => new() { Text = t, AutoSize = true, Margin = new(6, 7, 2, 0) };
    private static FlowLayoutPanel Line(params Control[] cs)
    {
        // WrapContents is off so each row of label and input stays on one line inside the top-down
        // property panel.
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0, 1, 0, 1) };
        p.Controls.AddRange(cs);
        return p;
    }
    private static Button Btn(string text, Action a)
    {
        var b = UiHelpers.OutlineButton(text); b.AutoSize = true;
        b.Click += (_, _) => a();
        return b;
    }

    /// <summary>
    /// Builds the label settings group: name and preset menu, size, roll or sheet mode with columns
    /// and rows, margins, gaps, and the per-PC offset.
    /// </summary>
    private Control BuildSizeBox()
    {
        var g = new GroupBox { Text = "라벨", Dock = DockStyle.Fill, AutoSize = true, Padding = new(6) };
        var inner = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        // 미리 정해 둔 가로·세로·여백·간격
        var paperMenu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        var sheet = new ToolStripMenuItem("A4 라벨지");
        // Each preset menu item calls ApplyPaper without the flag, so the user is asked whether to
        // scale the elements.
        foreach (var p in LabelPaperPresets.Sheets)
            ((ToolStripDropDownItem)sheet).DropDownItems.Add(p.Title, null, (_, _) => ApplyPaper(p));
        var roll = new ToolStripMenuItem("라벨 프린터(롤)");
        foreach (var p in LabelPaperPresets.Rolls)
            ((ToolStripDropDownItem)roll).DropDownItems.Add(p.Title, null, (_, _) => ApplyPaper(p));
        paperMenu.Items.AddRange([sheet, roll]);
        var paper = UiHelpers.OutlineButton("규격 선택 ▾"); paper.AutoSize = true;
        paper.Click += (_, _) => paperMenu.Show(paper, new Point(0, paper.Height));
        inner.Controls.Add(Line(L("이름"), _name, paper));
        inner.Controls.Add(Line(L("가로"), _w, L("세로"), _h, L("mm")));
        inner.Controls.Add(Line(_roll, _sheet, L("가로 열"), _cols, _rowsLabel, _rows));
        _sheetRow.Controls.AddRange([L("왼쪽 여백"), _ml, L("위 여백"), _mt]);
        inner.Controls.Add(_sheetRow);
        inner.Controls.Add(Line(L("항목 간격 가로"), _gx, L("세로"), _gy));
        inner.Controls.Add(Line(L("위치 조정(이 PC) →"), _ox, L("↓"), _oy, L("mm")));
        g.Controls.Add(inner);
        return g;
    }

    /// <summary>
    /// Rebuilds the combo box from _designs and selects _cur; if _cur is not found, index 0 is
    /// selected.
    /// </summary>
    private void FillDesignBox()
    {
        _loading = true;
        _designBox.Items.Clear();
        foreach (var d in _designs) _designBox.Items.Add(d.Name);
        _designBox.SelectedIndex = Math.Max(0, _designs.IndexOf(_cur));
        _loading = false;
    }

    /// <summary>
    /// Copies every field of _cur into the controls under _loading, then refreshes the sheet rows,
    /// element list, property panel and canvas.
    /// </summary>
    private void LoadDesign()
    {
        _loading = true;
        _name.Text = _cur.Name;
        // Clamp keeps stored values inside each control's range. Setting a NumericUpDown to a
        // value outside its range throws.
        _w.Value = Clamp(_w, _cur.WidthMm); _h.Value = Clamp(_h, _cur.HeightMm);
        _sheet.Checked = _cur.Sheet; _roll.Checked = !_cur.Sheet;
        _cols.Value = Clamp(_cols, _cur.Cols); _rows.Value = Clamp(_rows, _cur.Rows);
        _ml.Value = Clamp(_ml, _cur.MarginLeft); _mt.Value = Clamp(_mt, _cur.MarginTop);
        _gx.Value = Clamp(_gx, _cur.GapX); _gy.Value = Clamp(_gy, _cur.GapY);
        _ox.Value = Clamp(_ox, _cur.OffsetX); _oy.Value = Clamp(_oy, _cur.OffsetY);
        _loading = false;
        SheetVisibility();
        FillList();
        LoadElement();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Rows, the rows label and the margins apply to sheets only; columns and gaps stay visible in
    /// both modes.
    /// </summary>
    private void SheetVisibility()
    {
        _rows.Visible = _rowsLabel.Visible = _sheet.Checked;
        _sheetRow.Visible = _sheet.Checked;
    }

    /// <summary>규격 선택 — 양식의 가로·세로·여백·간격을 정해 둔 값으로 바꾼다(장수는 안 바꾼다).
    /// scaleElements가 null이면 묻고, true·false면 그대로 따른다(묻지 않음).</summary>
    internal void ApplyPaper(LabelPaperPresets.Preset p, bool? scaleElements = null)
    {
        // The divisor is at least 1, so a zero or tiny width cannot divide by zero.
        var fx = p.W / Math.Max(1f, _cur.WidthMm);   // 가로·세로 배율(예: 100×50 → 70×30이면 0.7·0.6)
        var fy = p.H / Math.Max(1f, _cur.HeightMm);
        // A change smaller than 0.1% counts as the same size, so choosing the current size does
        // not ask.
        var scale = Math.Abs(fx - 1f) > 0.001f || Math.Abs(fy - 1f) > 0.001f;
        // With no flag given, the user is asked only when the size changes and there are elements
        // to scale. A true or false flag decides without any dialog.
        if (scaleElements ?? (scale && _cur.Elements.Count > 0
                && MessageBox.Show(this, "넣어 둔 칸들도 새 크기에 맞춰 늘이거나 줄일까요?", "규격 선택",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) && scale)
        {
            foreach (var e in _cur.Elements)   // 칸의 위치와 크기를 같은 비율로
            {
                e.X *= fx; e.W *= fx;
                e.Y *= fy; e.H *= fy;
            }
        }
        // Rows and offset are written from the preset as well, and the per-PC offset is left as it
        // is.
        _loading = true;                        // 한 번에 바꿔 그림을 한 번만 그린다
        _w.Value = Clamp(_w, p.W); _h.Value = Clamp(_h, p.H);
        _sheet.Checked = p.Sheet; _roll.Checked = !p.Sheet;
        _cols.Value = Clamp(_cols, p.Cols); _rows.Value = Clamp(_rows, p.Rows);
        _ml.Value = Clamp(_ml, p.MarginLeft); _mt.Value = Clamp(_mt, p.MarginTop);
        _gx.Value = Clamp(_gx, p.GapX); _gy.Value = Clamp(_gy, p.GapY);
        _loading = false;
        // One DesignChanged call copies all the new values into _cur, marks the design dirty and
        // repaints once.
        DesignChanged();
        // Reloads the property panel, because scaling may have changed the selected element's
        // position and size.
        LoadElement();
    }

    /// <summary>테스트가 보는 현재 양식 — 화면에서 다루는 양식.</summary>
    internal LabelQuickDesign CurrentForTest => _cur;

    /// <summary>
    /// Rounds to one decimal before clamping, e.g. 350.04 for _w becomes 350.0 and then the maximum
    /// 300.
    /// </summary>
    private static decimal Clamp(NumericUpDown n, float v) => Math.Min(n.Maximum, Math.Max(n.Minimum, (decimal)Math.Round(v, 1)));

    // ── 양식
    private void DesignChanged()
    {
        // Reads every design control back into _cur and repaints; skipped while controls are being
        // filled.
        if (_loading) return;
        var newName = _name.Text.Trim();
        // Renames only when the trimmed text is not empty and no other design has that name.
        // Otherwise _cur keeps its old name while the text box shows what was typed.
        if (newName.Length > 0 && newName != _cur.Name && _designs.All(d => d == _cur || d.Name != newName))
        {
            _cur.Name = newName;
            _loading = true;
            _designBox.Items[_designs.IndexOf(_cur)] = newName;   // 목록 글자만 바꾼다(선택이 튀지 않게)
            _loading = false;
        }
        _cur.WidthMm = (float)_w.Value; _cur.HeightMm = (float)_h.Value;
        _cur.Sheet = _sheet.Checked;
        _cur.Cols = (int)_cols.Value; _cur.Rows = (int)_rows.Value;
        _cur.MarginLeft = (float)_ml.Value; _cur.MarginTop = (float)_mt.Value;
        _cur.GapX = (float)_gx.Value; _cur.GapY = (float)_gy.Value;
        _cur.OffsetX = (float)_ox.Value; _cur.OffsetY = (float)_oy.Value;
        SheetVisibility();
        _dirty = true;
        _canvas.Invalidate();
    }

    /// <summary>
    /// Adds " 2", " 3", … until the name is free, e.g. "새 라벨" becomes "새 라벨 2" if the plain name is
    /// already used.
    /// </summary>
    private string UniqueName(string baseName)
    {
        var name = baseName;
        for (var n = 2; _designs.Any(d => d.Name == name); n++) name = baseName + " " + n;
        return name;
    }

    private void NewDesign()
    {
        // A new design starts with one name element, so there is something to select and move
        // right away.
        var d = new LabelQuickDesign { Id = LabelQuick.NewId(), Name = UniqueName("새 라벨") };
        d.Elements.Add(new LabelQuickElement { Kind = "name", X = 2, Y = 2, W = 46, H = 8, Align = 1 });
        _designs.Add(d);
        // The new element is selected, so after LoadDesign the list and property panel show it.
        _cur = d; _sel = d.Elements[0]; _dirty = true;
        FillDesignBox();
        LoadDesign();
    }

    /// <summary>기본 양식을 보기 삼아 복사해 추가한다.</summary>
    private void AddSample(LabelQuickDesign sample)
    {
        // Cloned so that edits never change the built-in sample, and given a new Id so it is saved
        // as its own design.
        var d = sample.Clone();
        d.Id = LabelQuick.NewId();
        d.Name = UniqueName(sample.Name);
        _designs.Add(d);
        _cur = d; _sel = null; _dirty = true;
        FillDesignBox();
        LoadDesign();
    }

    private void CopyDesign()
    {
        var d = _cur.Clone();
        d.Id = LabelQuick.NewId();
        d.Name = UniqueName(_cur.Name + " 복사");
        _designs.Add(d);
        _cur = d; _sel = null; _dirty = true;
        FillDesignBox();
        LoadDesign();
    }

    /// <summary>
    /// At least one design must remain, because _cur falls back to _designs[0] after a deletion.
    /// </summary>
    private void DeleteDesign()
    {
        if (_designs.Count <= 1) { MessageBox.Show(this, "양식이 하나뿐이라 지울 수 없습니다.", "라벨 양식"); return; }
        if (MessageBox.Show(this, $"'{_cur.Name}' 양식을 삭제할까요?\n[저장]을 눌러야 장부에서도 지워집니다.", "라벨 양식", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _designs.Remove(_cur);
        _cur = _designs[0];
        _sel = null; _dirty = true;
        FillDesignBox();
        LoadDesign();
    }

    /// <summary>
    /// Refuses to save while any trimmed name is empty or two trimmed names are equal, and returns
    /// false so FormClosing can keep the form open.
    /// </summary>
    private bool SaveAll()
    {
        if (_designs.Select(d => d.Name.Trim()).Distinct().Count() != _designs.Count || _designs.Any(d => d.Name.Trim().Length == 0))
        { MessageBox.Show(this, "양식 이름이 비었거나 같은 이름이 있습니다.", "라벨 양식"); return false; }
        LabelQuick.Save(_db, _designs);
        foreach (var d in _designs)
        {
            // The offset and printer are saved one design at a time after the full list is
            // written.
            LabelQuick.SaveOffset(_db, d);
            if (d.Printer.Length > 0) LabelQuick.SavePrinter(_db, d, d.Printer);   // 고른 프린터를 양식에 붙임
        }
        _dirty = false;
        // Records the current design's name so the caller can select it after the editor closes.
        SavedName = _cur.Name;
        MessageBox.Show(this, "라벨 양식을 저장했습니다.", "라벨 양식");
        return true;
    }

    // ── 목록
    private void FillList()
    {
        // Rebuilt under _loading so that setting SelectedIndex does not run the list's change
        // handler and reset _sel.
        _loading = true;
        _list.Items.Clear();
        foreach (var e in _cur.Elements) _list.Items.Add(Describe(e));
        _list.SelectedIndex = _sel == null ? -1 : _cur.Elements.IndexOf(_sel);
        _loading = false;
    }

    /// <summary>목록 줄 — 종류와, 글자가 있으면 그 글자까지(텍스트·입력칸은 인쇄 때 고치므로 글자를 보여 준다).</summary>
    private static string Describe(LabelQuickElement e)
    {
        var kind = LabelQuick.KindTitle(e.Kind);
        var text = e.Text.Replace("\r", "").Replace("\n", " ").Trim();
        // Text is shown only for the text, input and info kinds, with line breaks turned into
        // spaces, e.g. "글자 크기\r\n2" becomes "글자 크기 2".
        return text.Length > 0 && e.Kind is "text" or "input" or "info" ? kind + " · " + text : kind;
    }

    // ── 항목
    private void AddElement(string kind)
    {
        // New elements start at 2,2 mm. The width is limited to the label width minus 4 mm, e.g. a
        // text element on a 30 mm label gets min(26, 30) = 26 mm.
        var e = new LabelQuickElement
        {
            Kind = kind, X = 2, Y = 2,
            W = Math.Min(_cur.WidthMm - 4, kind is "barcode" or "box" ? 36 : 30),
            H = kind == "barcode" ? 8 : kind == "box" ? Math.Min(_cur.HeightMm - 4, 12) : 6,
            Text = kind switch { "text" => "글자", "input" => "중량", "info" => "품목보고번호", _ => "" },
            Days = kind == "expire" ? 14 : 0,
        };
        // With a selection, the new element goes directly below it, but not lower than the label
        // height minus its own height.
        if (_sel != null) { e.X = _sel.X; e.Y = Math.Min(_cur.HeightMm - e.H, _sel.Y + _sel.H); }
        _cur.Elements.Add(e);
        _sel = e; _dirty = true;
        FillList(); LoadElement(); _canvas.Invalidate();
        // Focus moves to the canvas so the arrow keys move the new element straight away.
        _canvas.Focus();
    }

    private void CopyElement()
    {
        if (_sel == null) return;
        var e = _sel.Clone();
        // The copy is moved 2 mm right and down so it does not sit exactly on top of the original.
        e.X += 2; e.Y += 2;
        _cur.Elements.Add(e);
        _sel = e; _dirty = true;
        FillList(); LoadElement(); _canvas.Invalidate();
    }

    private void DeleteElement()
    {
        if (_sel == null) return;
        _cur.Elements.Remove(_sel);
        _sel = null; _dirty = true;
        FillList(); LoadElement(); _canvas.Invalidate();
    }

    /// <summary>
    /// Fills the property panel from _sel. Without a selection it shows a default element's values
    /// and disables the panel.
    /// </summary>
    private void LoadElement()
    {
        _loading = true;
        _props.Enabled = _sel != null;
        var e = _sel ?? new LabelQuickElement();
        // An unknown kind falls back to the first entry in Kinds.
        _kind.SelectedIndex = Math.Max(0, Array.FindIndex(LabelQuick.Kinds, k => k.Key == e.Kind));
        // Stored text uses \n line breaks; the multiline box needs \r\n, so both forms are
        // normalised first to avoid doubled \r.
        _text.Text = e.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        InfoField.Text = e.Kind == "info" ? e.Text : "";
        _prefix.Text = e.Prefix; _suffix.Text = e.Suffix;
        _x.Value = Clamp(_x, e.X); _y.Value = Clamp(_y, e.Y);
        _ew.Value = Clamp(_ew, e.W); _eh.Value = Clamp(_eh, e.H);
        _size.Value = Clamp(_size, e.Size);
        _bold.Checked = e.Bold; _border.Checked = e.Border;
        _align.SelectedIndex = Math.Clamp(e.Align, 0, 2);
        // Days is an int, so it is clamped directly instead of going through the float Clamp.
        _days.Value = Math.Clamp(e.Days, 0, 3650);
        _dateFmt.Text = e.DateFormat;
        _loading = false;
        KindVisibility(e.Kind);
    }

    /// <summary>
    /// Shows only the rows that matter for the kind: text for text and input, field for info, days
    /// for expire, and date format for date, expire and pack.
    /// </summary>
    private void KindVisibility(string kind)
    {
        _textRow.Visible = kind is "text" or "input";
        _infoRow.Visible = kind == "info";
        _textLabel.Text = kind == "input" ? "항목 이름(인쇄 시 확인)" : "글자";
        _fixRow.Visible = !(kind is "text" or "barcode");
        _daysRow.Visible = kind == "expire";
        _dateRow.Visible = kind is "date" or "expire" or "pack";
        var box = kind == "box";   // 선·네모 상자 — 글자 줄은 쓰지 않고, 한 줄(글자 크기)이 선 굵기가 된다
        _fixRow.Visible &= !box;
        _styleRow!.Visible = !box;
        _sizeLabel.Text = box ? "선 굵기" : "글자 크기";
        _sizeHint.Text = box ? "(0.1mm 단위, 0 = 0.3mm)" : "(0 = 열에 맞춤)";
    }

    /// <summary>
    /// Reads every property control back into _sel, refreshes the visible rows and list text, and
    /// repaints.
    /// </summary>
    private void ElementChanged()
    {
        if (_loading || _sel == null) return;
        var e = _sel;
        e.Kind = LabelQuick.Kinds[Math.Max(0, _kind.SelectedIndex)].Key;
        // Info elements take their Text from the field combo and the others from the text box, so
        // changing the kind replaces Text with the other control's content.
        e.Text = e.Kind == "info" ? InfoField.Text.Trim() : _text.Text.Replace("\r\n", "\n");
        e.Prefix = _prefix.Text; e.Suffix = _suffix.Text;
        e.X = (float)_x.Value; e.Y = (float)_y.Value;
        e.W = (float)_ew.Value; e.H = (float)_eh.Value;
        e.Size = (float)_size.Value;
        e.Bold = _bold.Checked; e.Border = _border.Checked;
        e.Align = Math.Max(0, _align.SelectedIndex);
        e.Days = (int)_days.Value;
        e.DateFormat = _dateFmt.Text;
        KindVisibility(e.Kind);
        var idx = _cur.Elements.IndexOf(e);
        // Only the changed list row's text is replaced, under _loading, so the list keeps its
        // selection and does not reload the element.
        if (idx >= 0 && idx < _list.Items.Count)
        {
            _loading = true;
            _list.Items[idx] = Describe(e);
            _loading = false;
        }
        _dirty = true;
        _canvas.Invalidate();
    }

    // ── 그림
    private float PxPerMm => Math.Max(1f, Math.Min((_canvas.Width - 40f) / Math.Max(1, _cur.WidthMm),
                                                   (_canvas.Height - 40f) / Math.Max(1, _cur.HeightMm)));
    /// <summary>
    /// Centres the label; with the numbers above the origin is ((700 − 660) / 2, (500 − 330) / 2) =
    /// (20, 85).
    /// </summary>
    private PointF Origin => new((_canvas.Width - _cur.WidthMm * PxPerMm) / 2f, (_canvas.Height - _cur.HeightMm * PxPerMm) / 2f);

    /// <summary>
    /// Converts a canvas pixel into label millimetres, the inverse of Origin and PxPerMm.
    /// </summary>
    private PointF ToMm(Point p) { var o = Origin; return new((p.X - o.X) / PxPerMm, (p.Y - o.Y) / PxPerMm); }

    private void PaintCanvas(Graphics g)
    {
        var s = PxPerMm;
        var o = Origin;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var box = new RectangleF(o.X, o.Y, _cur.WidthMm * s, _cur.HeightMm * s);
        g.FillRectangle(Brushes.White, box);
        // 출력과 같은 그리기로 라벨을 그리고, 그 위에 칸 테두리를 덧그린다
        var st = g.Save();
        g.TranslateTransform(o.X, o.Y);
        g.ScaleTransform(s, s);
        // Draw works in millimetres; the translate and scale map it onto the centred label at the
        // current zoom.
        LabelQuick.Draw(g, _cur, LabelQuick.Sample(_cur, _company), PointF.Empty);
        g.Restore(st);
        using (var edge = new Pen(Color.FromArgb(0x70, 0x70, 0x70)))
            g.DrawRectangle(edge, box.X, box.Y, box.Width, box.Height);
        using var dash = new Pen(Color.FromArgb(224, 128, 128)) { DashStyle = DashStyle.Dash };
        using var sel = new Pen(Color.FromArgb(29, 78, 216), 2);
        foreach (var e in _cur.Elements)
        {
            var r = new RectangleF(o.X + e.X * s, o.Y + e.Y * s, e.W * s, e.H * s);
            // The 10-pixel square is centred on the bottom-right corner, matching the 7-pixel grab
            // distance in CanvasDown and CanvasMove.
            if (ReferenceEquals(e, _sel)) { g.DrawRectangle(sel, r.X, r.Y, r.Width, r.Height); g.FillRectangle(Brushes.RoyalBlue, r.Right - 5, r.Bottom - 5, 10, 10); }
            else if (!e.Border) g.DrawRectangle(dash, r.X, r.Y, r.Width, r.Height);
        }
        using var gage = new Font("맑은 고딕", 9);
        g.DrawString($"{_cur.WidthMm:0.#} × {_cur.HeightMm:0.#} mm  (보기 값: 간마늘 · 오늘 날짜)", gage, Brushes.DimGray, 8, 6);
    }

    /// <summary>
    /// Within 7 pixels of the selected element's bottom-right corner a click starts a resize;
    /// elsewhere it selects the element under the pointer and starts a move, or clears the
    /// selection.
    /// </summary>
    private void CanvasDown(object? sender, MouseEventArgs ev)
    {
        _canvas.Focus();                 // 그림을 누르면 키도 받는다
        var mm = ToMm(ev.Location);
        var px = PxPerMm;
        // 고른 칸의 오른쪽 아래 모서리를 잡으면 크기 조절, 안에서는 이동
        if (_sel != null && Math.Abs(mm.X - (_sel.X + _sel.W)) * px <= 7 && Math.Abs(mm.Y - (_sel.Y + _sel.H)) * px <= 7)
            _drag = DragMode.Resize;
        else
        {
            // 겹친 칸은 작은 것부터(글자 칸이 상자 뒤로 숨지 않게) — 크기가 같으면 목록 순서대로
            var hit = _cur.Elements.Where(e => new RectangleF(e.X, e.Y, e.W, e.H).Contains(mm))
                                   .OrderBy(e => e.W * e.H).FirstOrDefault();
            _sel = hit;
            _drag = hit == null ? DragMode.None : DragMode.Move;
            FillList(); LoadElement();
        }
        // Start values are recorded only when something is selected; CanvasMove needs both the
        // start point and the start rectangle.
        if (_sel != null) { _dragStartMm = mm; _dragStartRect = new(_sel.X, _sel.Y, _sel.W, _sel.H); }
        _canvas.Invalidate();
    }

    /// <summary>
    /// Rounds to the nearest 0.5 mm, e.g. 3.3 → 6.6 → 7 → 3.5. MathF.Round uses banker's rounding,
    /// so an exact tie such as 3.25 goes to 3.0.
    /// </summary>
    private static float Snap(float v) => MathF.Round(v * 2) / 2;    // 0.5mm 격자에 붙임

    private void CanvasMove(object? sender, MouseEventArgs ev)
    {
        var mm = ToMm(ev.Location);
        // Dragging only happens while the left button is held and a drag mode is set; any other
        // move only updates the cursor.
        if (_drag == DragMode.None || _sel == null || ev.Button != MouseButtons.Left)
        {
            // 마우스만 움직일 때 — 조절할 모서리(선택한 칸의 오른쪽 아래)에 오면 커서를 바꾸고 누를 곳을 알린다
            var c = _sel;
            _canvas.Cursor = c != null && Math.Abs(mm.X - (c.X + c.W)) * PxPerMm <= 7
                          && Math.Abs(mm.Y - (c.Y + c.H)) * PxPerMm <= 7
                ? Cursors.SizeNWSE : Cursors.Default;
            return;
        }
        var dx = mm.X - _dragStartMm.X;
        var dy = mm.Y - _dragStartMm.Y;
        if (_drag == DragMode.Move)
        {
            _sel.X = Snap(_dragStartRect.X + dx);
            _sel.Y = Snap(_dragStartRect.Y + dy);
        }
        else
        {
            // Width and height are snapped and kept at least 1 mm, so dragging past the top-left
            // corner cannot turn them negative.
            _sel.W = Math.Max(1f, Snap(_dragStartRect.Width + dx));
            _sel.H = Math.Max(1f, Snap(_dragStartRect.Height + dy));
        }
        _dirty = true;
        // LoadElement refreshes the position and size boxes during the drag; its _loading guard
        // stops ElementChanged from writing them back.
        LoadElement();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Delete removes the selection. Arrow keys move it and Ctrl+arrow resizes it, with no snapping
    /// and no check against the label edges.
    /// </summary>
    private void CanvasKey(object? sender, KeyEventArgs ev)
    {
        if (_sel == null) return;
        if (ev.KeyCode == Keys.Delete) { DeleteElement(); ev.Handled = true; return; }
        var step = ev.Shift ? 0.1f : 0.5f;        // 방향키 0.5mm, Shift+방향키 0.1mm
        var dx = ev.KeyCode == Keys.Left ? -step : ev.KeyCode == Keys.Right ? step : 0;
        var dy = ev.KeyCode == Keys.Up ? -step : ev.KeyCode == Keys.Down ? step : 0;
        if (dx == 0 && dy == 0) return;
        // Ctrl resizes with a 0.5 mm floor, the minimum of the width and height controls.
        if (ev.Control) { _sel.W = Math.Max(0.5f, _sel.W + dx); _sel.H = Math.Max(0.5f, _sel.H + dy); }
        else { _sel.X += dx; _sel.Y += dy; }
        _dirty = true;
        ev.Handled = true;
        LoadElement();
        _canvas.Invalidate();
    }

    /// <summary>방향키가 그림까지 와야 칸을 0.5mm씩 옮길 수 있다 — 받지 않으면 대화상자가 받아 버린다.</summary>
    private sealed class Canvas : Panel
    {
        /// <summary>
        /// Double buffering and Selectable let the panel repaint smoothly and take focus, so its
        /// KeyDown receives key presses.
        /// </summary>
        public Canvas()
        {
            DoubleBuffered = true;       // 항목을 끌 때 그림이 떨리지 않게
            TabStop = true;              // 그림을 눌러 키보드(방향키)를 받는다
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        }

        /// <summary>
        /// Marks the four arrow keys as input keys, so the panel receives them in KeyDown instead
        /// of the form using them to move focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            var k = keyData & Keys.KeyCode;
            return k is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
        }
    }
}
