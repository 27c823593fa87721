/*
 * Lays out one party's details as a five-row grid: a caption strip spanning every row, then two
 * name/value column pairs, with all grid lines drawn by hand in OnPaint. Callers place cells
 * through Cell and Value, then call Show to set the caption and line colour, which also tints the
 * name cells. FitRows re-measures the strip font to size rows, name columns and buttons, and it
 * raises RowHeightChanged only when the row height really changes.
 */
namespace JalvaTec;

/// <summary>공급자/공급받는자 표 하나 (구분 띠 + 이름 열 + 값 열).
/// 높이는 컨텐츠(버튼·텍스트박스)에 맞춰 자동으로 조절되며, 높이가 바뀌면
/// <see cref="RowHeightChanged"/>을 발생시킨다.</summary>
internal sealed class PartyTable : TableLayoutPanel
{
    public event Action? RowHeightChanged;

    /// <summary>현재 행 높이 (5행 모두 같은 높이, 글꼴에 맞춰 커진다).</summary>
    public int RowHeight { get; private set; } = BaseRow;

    private const int BaseRow = 28;

    private Color _line = Color.Gray;

    /// <summary>세로로 이어진 구분 띠(공급자/공급받는자).</summary>
    public readonly Label Strip = new()
    {
        Dock = DockStyle.Fill,
        Margin = new Padding(1),
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
    };

    internal const int RowTotal = 5;
    internal const int StripWidth = 30;

    public PartyTable()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.White;
        // Columns are: strip, first name, its value (56% of the leftover width), second name, its
        // value (44%); FitRows later widens columns 1 and 3 but never below 64 and 46.
        ColumnCount = 5;
        RowCount = RowTotal;
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, StripWidth));
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
        for (int i = 0; i < RowTotal; i++) RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));

        Dock = DockStyle.Top;
        // The extra pixel keeps the bottom border inside the control: 5 × 28 + 1 = 141, so the
        // outline OnPaint draws at y = 140 stays visible.
        Height = RowHeight * RowTotal + 1;
        Controls.Add(Strip, 0, 0);
        SetRowSpan(Strip, RowTotal);

        // Strip.Font은 나중에(캡션 적용 시) 바뀔 수 있으므로, 바뀔 때/핸들이 만들어질 때마다 다시 맞춘다.
        Strip.FontChanged += (_, _) => FitRows();
        // Running FitRows when the handle is created gives a first fit even if the font never
        // changes.
        HandleCreated += (_, _) => FitRows();
    }

    /// <summary>내용(글자·버튼·입력칸)에 맞춰 행 높이·열 폭을 자동 조정한다.
    /// 높이가 바뀌면 <see cref="RowHeightChanged"/>으로 알린다.</summary>
    private void FitRows()
    {
        var f = Strip.Font;

        var txt = TextRenderer.MeasureText("등록번호", f);
        // Example: text 22 px high gives row = max(28, 31) = 31, while 17 px stays at 28; the
        // width of this same text also sets the first name column.
        int row = Math.Max(BaseRow, txt.Height + 9);
        foreach (var btn in Controls.OfType<Button>())  // 버튼 폭 = 글자 + 여백
            btn.Width = TextRenderer.MeasureText(btn.Text, btn.Font).Width + 20;
        foreach (var box in Controls.OfType<TextBox>())  // 입력칸 여백
            box.Margin = new Padding(7, 1, 5, 0);

        ColumnStyles[1].Width = Math.Max(64, txt.Width + 6);   // 이름 열
        ColumnStyles[3].Width = Math.Max(46, TextRenderer.MeasureText("성명", Strip.Font).Width + 8);

        // Column widths and button widths are updated on every call, but rows, Height and the
        // event change only when the height differs.
        if (row == RowHeight) return;
        RowHeight = row;
        foreach (RowStyle r in RowStyles) r.Height = row;
        Height = row * RowTotal + 1;
        RowHeightChanged?.Invoke();
    }

    /// <summary>구분 띠 문구(공급자/공급받는자)와 선 색을 정하고, 이름칸 바탕을 그 색에 맞춘다.</summary>
    public void Show(string strip, Color line)
    {
        _line = line;
        Strip.Text = strip;
        Strip.ForeColor = line;
        // LabelBack moves each channel 1/14 of the way from white toward the line colour; e.g. a
        // channel of 115 gives 255 - 140/14 = 245.
        Strip.BackColor = LabelBack;
        // Only labels created by Cell carry this Tag, so value controls keep their own background.
        foreach (var l in Controls.OfType<Label>().Where(l => l.Tag as string == "이름"))
            l.BackColor = LabelBack;
        Invalidate();
    }

    /// <summary>이름칸(띠·라벨) 바탕색 = 선 색과 같은 계열, 충분히 옅게.</summary>
    private Color LabelBack => Color.FromArgb(255,
        255 - (255 - _line.R) / 14,
        255 - (255 - _line.G) / 14,
        255 - (255 - _line.B) / 14);

    /// <summary>항목 이름 셀 + 오른쪽 값 셀.</summary>
    public void Cell(int row, int col, string name, Control value, int span = 1)
    {
        Controls.Add(new Label
        {
            Text = name, Tag = "이름", Dock = DockStyle.Fill, Margin = new Padding(1),
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("맑은 고딕", 9f), ForeColor = UiTheme.TextPrimary
        }, col, row);
        // The value always goes in the next column, so a name at column 1 puts its value at column
        // 2; span widens only the value cell.
        Value(row, col + 1, value, span);
    }

    /// <summary>아무 이름칸 없이 값 셀만 놓을 때(등록번호 입력칸 등).</summary>
    public void Value(int row, int col, Control value, int span = 1)
    {
        // Text boxes are not docked. Their height is recomputed as font height + 2 whenever the
        // font changes or the handle is created, and the hand-drawn grid lines act as their frame.
        if (value is TextBox box)
        {
            // 한 줄 입력칸: 높이를 글꼴에 맞춘다.
            void fit() => box.Height = box.Font.Height + 2;
            box.BorderStyle = BorderStyle.None;
            box.Anchor = AnchorStyles.Left | AnchorStyles.Right;   // 가로로 채우고 세로 가운데 (TableLayout 안에서)
            box.Margin = new Padding(7, 1, 5, 0);
            box.AutoSize = false;
            box.FontChanged += (_, _) => fit();
            box.HandleCreated += (_, _) => fit();
            box.Enter += (_, _) => box.BackColor = UiTheme.AccentTint;
            box.Leave += (_, _) => box.BackColor = Color.White;
        }
        else
        {
            // A button's width depends on its text and font, so a font change reruns FitRows to
            // measure it again.
            if (value is Button) value.FontChanged += (_, _) => FitRows();
            value.Dock = DockStyle.Fill;
            value.Margin = new Padding(1);
        }
        Controls.Add(value, col, row);
        if (span > 1) SetColumnSpan(value, span);
    }

    /// <summary>5행 격자 + 구분 띠. 세로선은 합쳐진 칸에서는 빈다.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(_line);
        int[] w = GetColumnWidths(), h = GetRowHeights();
        if (w.Length < ColumnCount || h.Length < RowTotal) return;   // 레이아웃 중간 단계(잠깐)에서는 건너뛴다
        // x holds cumulative column edges; e.g. widths 30, 64, 200 give x = 0, 30, 94, 294.
        var x = new int[ColumnCount + 1]; for (int c = 0; c < ColumnCount; c++) x[c + 1] = x[c] + w[c];
        int y = 0;
        for (int r = 0; r < RowTotal; r++)
        {
            e.Graphics.DrawLine(pen, r == 0 ? 0 : x[1], y, Width - 1, y);   // 구분 띠 안쪽은 가로선 생략
            for (int c = 1; c < ColumnCount; c++)
            {
                // The vertical line at x[c] is skipped only when one control fills both column c-1
                // and column c (a spanned value); empty cells still get the line.
                var left = GetControlFromPosition(c, r);
                if (left == null || left != GetControlFromPosition(c - 1, r))
                    e.Graphics.DrawLine(pen, x[c], y, x[c], y + h[r]);
            }
            y += h[r];
        }
        // The outline's height is capped at the summed row heights, so it never runs past the last
        // row when the control is taller.
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Math.Min(Height - 1, y));
    }
}
