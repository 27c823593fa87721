using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 화면 공통 도구 — 글꼴·단추·표·알림·숫자 읽기/쓰기. 색은 <see cref="UiTheme"/>을 따른다.
/// </summary>
internal static class UiHelpers
{
    // ── 글꼴 ──
    public static readonly Font BaseFont = new("맑은 고딕", 10f);
    public static readonly Font HeaderFont = new("맑은 고딕", 10f, FontStyle.Bold);
    public static readonly Font MenuFont = new("맑은 고딕", 9.5f);
    public static readonly Font SummaryFont = new("맑은 고딕", 10.5f, FontStyle.Bold);
    public static readonly Font ToolbarButtonFont = new("맑은 고딕", 9.5f);
    private static readonly Font TitleFont = new("맑은 고딕", 14f, FontStyle.Bold);
    private static readonly Font ToolbarTitleFont = new("맑은 고딕", 12f, FontStyle.Bold);
    private static readonly Font HintFont = new("맑은 고딕", 9f);

    /// <summary>툴바 한 줄 높이(단추 높이 + 여백).</summary>
    public const int ToolbarHeight = 34;

    // ── 색 ──
    /// <summary>매출 쪽 글씨·알림 색.</summary>
    public static readonly Color SaleColor = Color.FromArgb(29, 78, 216);
    /// <summary>매입 쪽 글씨 색이자 주의 알림 색.</summary>
    public static readonly Color PurchaseColor = Color.FromArgb(185, 28, 28);
    public static Color PickedPartnerBack => UiTheme.AccentTint;
    public static readonly Color OutlineBorder = UiTheme.Border;
    public static readonly Color OutlineHover = Color.FromArgb(241, 245, 249);

    public static Color KindColor(bool sale) => sale ? SaleColor : PurchaseColor;

    // ── 숫자 ──
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// 천 단위 쉼표, 소수는 둘째 자리까지(끝의 0은 빼고): 1234567 → "1,234,567", 1234.5 → "1,234.5".
    /// </summary>
    public static string Money(decimal value)
    {
        // A value that rounds to zero prints "0", never "-0".
        var shown = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        return (shown == 0m ? 0m : shown).ToString("#,0.##", Inv);
    }

    /// <summary>전각·아라비아 외 숫자를 ASCII 숫자로, 나머지 글자는 그대로.</summary>
    public static char ToAsciiDigit(char c)
    {
        if (c >= '０' && c <= '９') return (char)('0' + (c - '０'));
        if (c is >= '0' and <= '9') return c;
        // Other Unicode decimal digits (Arabic-Indic and the like) map by their numeric value.
        if (char.IsDigit(c)) return (char)('0' + (int)char.GetNumericValue(c));
        return c switch { '，' => ',', '．' => '.', '－' => '-', _ => c };
    }

    /// <summary>
    /// 칸 값이나 입력 글을 숫자로. 쉼표·빈칸·"원"·"₩"은 무시하고 전각 숫자도 읽는다.
    /// 비었거나 읽을 수 없으면 0. 예: "1,234원" → 1234, "１２" → 12, "abc" → 0.
    /// </summary>
    public static decimal DecimalFrom(object? value)
    {
        switch (value)
        {
            case null or DBNull: return 0m;
            case decimal d: return d;
            case int or long or short or byte or uint or ulong or ushort: return Convert.ToDecimal(value, Inv);
            case double or float:
                var f = Convert.ToDouble(value, Inv);
                if (double.IsNaN(f) || double.IsInfinity(f) || Math.Abs(f) > 7.9e27) return 0m;
                return Convert.ToDecimal(f);
        }
        var text = new string((Convert.ToString(value, Inv) ?? "").Select(ToAsciiDigit)
            .Where(c => c != ',' && c != '원' && c != '₩' && !char.IsWhiteSpace(c)).ToArray());
        return decimal.TryParse(text, NumberStyles.Number, Inv, out var result) ? result : 0m;
    }

    /// <summary>값은 그대로 두고 소수 끝의 0만 지운다: 1.500 → 1.5, 2.00 → 2.</summary>
    public static decimal NormalizeDecimal(decimal value) => value / 1.0000000000000000000000000000m;

    /// <summary>금액 ÷ 수량 = 단가, 소수 둘째 자리에서 반올림(0.5는 0에서 먼 쪽). qty는 0이 아니어야 한다.</summary>
    public static decimal UnitPriceFromAmount(decimal amount, decimal qty) =>
        NormalizeDecimal(decimal.Round(amount / qty, 2, MidpointRounding.AwayFromZero));

    /// <summary>숫자·쉼표·소수점·빼기와 편집 키만 받는다.</summary>
    public static void FilterDecimal(KeyPressEventArgs e)
    {
        var c = ToAsciiDigit(e.KeyChar);
        if (char.IsControl(c) || char.IsAsciiDigit(c) || c is ',' or '.' or '-') { e.KeyChar = c; return; }
        e.Handled = true;
    }

    /// <summary>숫자·쉼표와 편집 키만 받는다.</summary>
    public static void FilterInteger(KeyPressEventArgs e)
    {
        var c = ToAsciiDigit(e.KeyChar);
        if (char.IsControl(c) || char.IsAsciiDigit(c) || c == ',') { e.KeyChar = c; return; }
        e.Handled = true;
    }

    /// <summary>
    /// 이름 앞에 붙은 코드를 뗀다: ("123456 콩나물", "123456") → "콩나물". 코드 뒤에는 빈칸·'-'·'.'·')'·'_'만
    /// 구분자로 본다. 떼지 않았으면 같은 문자열 인스턴스를 돌려준다.
    /// </summary>
    public static string StripCodePrefix(string name, string code)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(code) || !name.StartsWith(code, StringComparison.Ordinal)) return name;
        var rest = name[code.Length..];
        if (rest.Length == 0 || rest[0] is not (' ' or '-' or '.' or ')' or '_' or '\t')) return name;
        var trimmed = rest.TrimStart(' ', '-', '.', ')', '_', '\t');
        return trimmed.Length == 0 ? name : trimmed;
    }

    // ── 단추 ──
    private static Button MakeFlat(string text, Color back, Color fore, Color border, Font font, Padding padding)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            BackColor = back,
            ForeColor = fore,
            Font = font,
            Padding = padding,
            MinimumSize = new Size(0, 30),
            Margin = new Padding(0, 2, 6, 2),
            Cursor = Cursors.Hand,
            TextImageRelation = TextImageRelation.ImageBeforeText,
        };
        b.FlatAppearance.BorderColor = border;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.MouseOverBackColor = Hover(back);
        return b;
    }

    private static Color Hover(Color back) =>
        back.GetBrightness() > 0.85f ? OutlineHover : UiTheme.Blend(back, Color.Black, 0.12);

    /// <summary>주 동작 단추(저장·확인) — 강조색 바탕, 흰 글씨.</summary>
    public static Button PrimaryButton(string text) =>
        MakeFlat(text, UiTheme.Accent, Color.White, UiTheme.AccentDark, HeaderFont, new Padding(10, 2, 10, 2));

    /// <summary>보조 단추(취소·닫기 등) — 흰 바탕, 진한 글씨.</summary>
    public static Button SoftButton(string text) =>
        MakeFlat(text, Color.White, UiTheme.TextStrong, UiTheme.BorderLight, BaseFont, new Padding(8, 2, 8, 2));

    /// <summary>테두리 단추 — 흰 바탕, 진한 테두리.</summary>
    public static Button OutlineButton(string text) =>
        MakeFlat(text, Color.White, UiTheme.TextStrong, OutlineBorder, BaseFont, new Padding(8, 2, 8, 2));

    /// <summary>툴바 단추 — 작은 글씨의 흰 단추.</summary>
    public static Button ToolbarButton(string text)
    {
        var b = MakeFlat(text, Color.White, UiTheme.TextStrong, OutlineBorder, ToolbarButtonFont, new Padding(6, 0, 6, 0));
        b.MinimumSize = new Size(0, ToolbarHeight - 6);
        b.Margin = new Padding(0, 1, 4, 1);
        return b;
    }

    /// <summary>툴바의 주 동작 단추 — 강조색.</summary>
    public static Button ToolbarPrimaryButton(string text)
    {
        var b = MakeFlat(text, UiTheme.Accent, Color.White, UiTheme.AccentDark, new Font(ToolbarButtonFont, FontStyle.Bold), new Padding(8, 0, 8, 0));
        b.MinimumSize = new Size(0, ToolbarHeight - 6);
        b.Margin = new Padding(0, 1, 4, 1);
        return b;
    }

    /// <summary>기간 빠른 선택 단추(오늘·이번 달…) — 작고 납작한 단추.</summary>
    public static Button QuickRangeButton(string text)
    {
        var b = MakeFlat(text, Color.White, UiTheme.TextSecondary, OutlineBorder, ToolbarButtonFont, new Padding(4, 0, 4, 0));
        b.MinimumSize = new Size(0, 26);
        b.Margin = new Padding(0, 1, 4, 1);
        return b;
    }

    public static Button MakeButton(string text) => ToolbarButton(text);

    public static Button MakeAccentButton(string text) => ToolbarPrimaryButton(text);

    /// <summary>
    /// 바탕색에 맞춰 단추 모양을 정한다. 밝은 바탕은 진한 글씨와 테두리, 어두운 바탕은 흰 글씨.
    /// </summary>
    public static void ApplyButtonRole(Button button, Color back)
    {
        bool light = back.GetBrightness() > 0.7f;
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.BackColor = back;
        button.ForeColor = light ? UiTheme.TextStrong : Color.White;
        button.FlatAppearance.BorderColor = light ? OutlineBorder : UiTheme.Blend(back, Color.Black, 0.15);
        button.FlatAppearance.MouseOverBackColor = Hover(back);
    }

    /// <summary>메뉴 항목 하나.</summary>
    public static ToolStripMenuItem Action(string text, EventHandler onClick)
    {
        var item = new ToolStripMenuItem(text) { Font = MenuFont };
        item.Click += onClick;
        return item;
    }

    /// <summary>⋯ 더보기 단추 — 누르면 항목 메뉴가 단추 아래에 열린다. Show가 false인 항목은 그때 숨긴다.</summary>
    public static Button ToolbarMoreButton(string key, params MoreItem[] items)
    {
        var button = ToolbarButton("⋯ 더보기");
        button.Name = key;
        var tips = new HelpTip();
        var menu = new ContextMenuStrip { Font = MenuFont, ShowItemToolTips = true };
        foreach (var item in items)
        {
            var entry = new ToolStripMenuItem(item.Text) { Tag = item, ToolTipText = item.Tip };
            var run = item.Run;
            entry.Click += (_, _) => run();
            menu.Items.Add(entry);
        }
        menu.Opening += (_, _) =>
        {
            foreach (ToolStripItem entry in menu.Items)
                if (entry.Tag is MoreItem m) entry.Visible = m.Show?.Invoke() ?? true;
        };
        tips.SetToolTip(button, string.Join("\n", items.Select(i => i.Text)));
        button.Click += (_, _) => ShowMenuSmart(menu, button);
        button.Disposed += (_, _) => { menu.Dispose(); tips.Dispose(); };
        return button;
    }

    public static Button ToolbarMoreButton(string key, params (string Text, Action Run)?[] items) =>
        ToolbarMoreButton(key, items.Where(i => i != null).Select(i => new MoreItem(i!.Value.Text, i.Value.Run)).ToArray());

    public static Button ToolbarMoreButton(params (string Text, Action Run)?[] items) => ToolbarMoreButton("more", items);

    // ── 머리·안내 ──
    public static Label Title(string text) => new StandardIconLabel
    {
        Text = text, AutoSize = true, Font = TitleFont, ForeColor = UiTheme.TextStrong, Margin = new Padding(0, 0, 0, 8),
    };

    public static Label MakeTitle(string text) => new StandardIconLabel
    {
        Text = text, Dock = DockStyle.Fill, Font = TitleFont, ForeColor = UiTheme.TextStrong,
        TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(10, 0, 0, 0),
    };

    public static Label MakeSubtitle(string text) => new StandardIconLabel
    {
        Text = text, Dock = DockStyle.Fill, Font = HintFont, ForeColor = UiTheme.TextMuted,
        TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(10, 0, 0, 0),
    };

    /// <summary>건수 배지 — 연한 강조색 바탕의 작은 글씨.</summary>
    public static Label MakeBadge() => new()
    {
        AutoSize = true, Font = HintFont, ForeColor = UiTheme.AccentDark, BackColor = UiTheme.AccentSoft,
        Padding = new Padding(6, 2, 6, 2),
    };

    /// <summary>ⓘ 표시. 마우스를 올리거나 누르면 전문을 보여 준다.</summary>
    public static Label InfoMark(string text)
    {
        var mark = new Label
        {
            Text = "ⓘ", AutoSize = true, Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            ForeColor = UiTheme.Accent, Cursor = Cursors.Help, Margin = new Padding(4, 2, 0, 0),
            Tag = text, AccessibleDescription = text,
        };
        var tip = new HelpTip { AutoPopDelay = 30000, InitialDelay = 200 };
        tip.SetToolTip(mark, text);
        mark.Click += (_, _) => tip.Show(text, mark, 0, mark.Height, 30000);
        mark.Disposed += (_, _) => tip.Dispose();
        return mark;
    }

    /// <summary>흐린 안내 한 줄. 머리 문장만 보이고 전문은 뒤의 ⓘ에 담는다.</summary>
    public static Control HintLine(string text, Padding? margin = null)
    {
        var full = (text ?? "").Trim();
        var head = ShortHint(full);
        var line = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = margin ?? new Padding(0, 2, 0, 4), Padding = Padding.Empty,
        };
        line.Controls.Add(new StandardIconLabel { Text = head, AutoSize = true, Font = HintFont, ForeColor = UiTheme.TextMuted, Margin = new Padding(0, 2, 0, 0) });
        if (head != full.Replace("\r", "")) line.Controls.Add(InfoMark(full));
        return line;
    }

    /// <summary>안내문의 머리 문장(첫 줄, 44자 이내).</summary>
    public static string ShortHint(string text) => HrCompactNote.HeadOf(text);

    /// <summary>화면 제목과 흐린 설명 — 대화창·작은 화면의 머리.</summary>
    public static Control PageHeader(string title, string description, string? note = null)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 8), Padding = Padding.Empty,
        };
        panel.Controls.Add(new StandardIconLabel { Text = title, AutoSize = true, Font = TitleFont, ForeColor = UiTheme.TextStrong, Margin = Padding.Empty });
        var desc = (description ?? "") + (note ?? "");
        if (desc.Length > 0)
            panel.Controls.Add(new StandardIconLabel
            {
                Text = desc, AutoSize = true, MaximumSize = new Size(900, 0), Font = HintFont,
                ForeColor = UiTheme.TextSecondary, Margin = new Padding(2, 4, 0, 0),
            });
        return panel;
    }

    /// <summary>툴바 맨 앞의 화면 이름. 설명은 ⓘ로 접는다.</summary>
    public static Control ToolbarTitle(string title, string description)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 2, 12, 0), Padding = Padding.Empty,
        };
        panel.Controls.Add(new StandardIconLabel { Text = title, AutoSize = true, Font = ToolbarTitleFont, ForeColor = UiTheme.TextStrong, Margin = new Padding(0, 3, 0, 0) });
        if (!string.IsNullOrWhiteSpace(description)) panel.Controls.Add(InfoMark(description.Trim()));
        return panel;
    }

    /// <summary>관련 컨트롤을 한 줄로 묶는 칸.</summary>
    public static FlowLayoutPanel Zone(params Control[] controls)
    {
        var zone = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 0, 16, 0), Padding = Padding.Empty,
        };
        foreach (var c in controls) zone.Controls.Add(c);
        return zone;
    }

    /// <summary>칸 묶음을 가로로 늘어놓은 줄. wrap이면 넘칠 때 다음 줄로.</summary>
    public static FlowLayoutPanel Bar(bool wrap, params Control[] zones)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = wrap, Margin = Padding.Empty, Padding = new Padding(0, 6, 0, 0) };
        foreach (var z in zones) bar.Controls.Add(z);
        return bar;
    }

    public static TabControl Tabs() => new()
    {
        Dock = DockStyle.Fill, Font = BaseFont, Padding = new Point(14, 5), Margin = Padding.Empty,
    };

    // ── 입력 칸 ──
    public static TextBox MakeSearchBox() => new()
    {
        Width = 220, Font = BaseFont, Margin = new Padding(0, 4, 8, 0), AccessibleName = "찾기",
    };

    /// <summary>(값, 보이는 글) 목록의 드롭다운. 첫 항목이 골라져 있다.</summary>
    public static ComboBox MakeCombo(params (string Value, string Text)[] items)
    {
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = BaseFont, Width = 130,
            Margin = new Padding(0, 4, 8, 0),
        };
        combo.Items.AddRange(items.Select(i => (object)new ComboItem(i.Value, i.Text)).ToArray());
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        return combo;
    }

    private sealed record ComboItem(string Value, string Text)
    {
        public override string ToString() => Text;
    }

    public static DateTimePicker MakeDateControl() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 140, Font = BaseFont, Value = DateTime.Today,
    };

    /// <summary>결제 수단 목록("(없음)"과 장부의 결제수단).</summary>
    public static void FillPaymentMethodCombo(ComboBox combo)
    {
        combo.Items.Clear();
        combo.Items.Add("(없음)");
        foreach (var m in CashBook.PayMethods) combo.Items.Add(m);
        combo.SelectedIndex = 0;
    }

    /// <summary>들어가면 글 전체가 골라진다.</summary>
    public static void SelectAllOnFocus(TextBoxBase box)
    {
        box.Enter += (_, _) => box.BeginInvoke(new Action(() => { if (!box.IsDisposed) box.SelectAll(); }));
    }

    public static void SelectAllOnFocus(NumericUpDown box)
    {
        box.Enter += (_, _) => box.BeginInvoke(new Action(() => { if (!box.IsDisposed) box.Select(0, box.Text.Length); }));
    }

    /// <summary>창 안의 한 줄 입력 칸과 숫자 칸 모두에 <see cref="SelectAllOnFocus(TextBoxBase)"/>.</summary>
    public static void SelectAllOnFocusAll(Control root)
    {
        foreach (Control c in root.Controls)
        {
            if (c is TextBox { Multiline: false, ReadOnly: false } t) SelectAllOnFocus(t);
            else if (c is NumericUpDown n) SelectAllOnFocus(n);
            if (c is not DataGridView) SelectAllOnFocusAll(c);
        }
    }

    /// <summary>글을 쓰는 칸(입력 칸·표 편집)에 포커스가 있는지.</summary>
    public static bool TextInputFocused(Control root)
    {
        Control? c = root.FindForm()?.ActiveControl ?? root;
        while (c is ContainerControl { ActiveControl: { } inner } && inner != c) c = inner;
        if (c is DataGridView g) return g.IsCurrentCellInEditMode;
        return c is TextBoxBase { ReadOnly: false } or ComboBox { DropDownStyle: ComboBoxStyle.DropDown } or NumericUpDown
            || c?.Parent is DataGridView || c?.Parent is NumericUpDown;
    }

    /// <summary>목록 위 찾기 칸 — 테두리를 두른 패널에 넣어 돌려준다.</summary>
    public static Panel ListSearchBox(TextBox box, string hint)
    {
        var frame = new Panel { Dock = DockStyle.Top, Height = 32, BackColor = OutlineBorder, Padding = new Padding(1), Margin = Padding.Empty };
        var inner = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(6, 5, 4, 2) };
        var icon = new Label { Text = "🔍", Dock = DockStyle.Left, Width = 22, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleCenter };
        box.BorderStyle = BorderStyle.None;
        box.Dock = DockStyle.Fill;
        box.Font = BaseFont;
        box.AccessibleName = hint;
        new HelpTip().SetToolTip(box, hint);
        var placeholder = new Label
        {
            Text = hint, Dock = DockStyle.Fill, ForeColor = UiTheme.TextFaint, Font = BaseFont,
            BackColor = Color.White, Cursor = Cursors.IBeam,
        };
        placeholder.Click += (_, _) => box.Focus();
        void Sync() => placeholder.Visible = box.TextLength == 0 && !box.Focused;
        box.TextChanged += (_, _) => Sync();
        box.Enter += (_, _) => Sync();
        box.Leave += (_, _) => Sync();
        inner.Controls.Add(placeholder);
        inner.Controls.Add(box);
        inner.Controls.Add(icon);
        placeholder.BringToFront();
        frame.Controls.Add(inner);
        Sync();
        return frame;
    }

    /// <summary>목록 맨 위에 고정된 "전체" 줄. 목록 첫 항목의 글을 쓰고, 누르면 onClick.</summary>
    public static Control PinAllRow(ListBox list, Action onClick)
    {
        var text = list.Items.Count > 0 ? Convert.ToString(list.Items[0]) ?? "" : "";
        var row = new Label
        {
            Text = text.Length > 0 ? text : "◀ 전체",
            Dock = DockStyle.Top, Height = 30, Font = HeaderFont, ForeColor = UiTheme.AccentDark,
            BackColor = UiTheme.AccentSoft, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0),
            Cursor = Cursors.Hand,
        };
        row.Click += (_, _) => onClick();
        return row;
    }

    // ── 표 ──
    /// <summary>
    /// 바로장부 표준 표. key를 주면 열 폭을 그 이름으로 기억한다(<see cref="GridColumnStore"/>).
    /// 행 단위 선택·행 추가 없음이 기본이고, 읽기 전용은 쓰는 쪽이 정한다(칸별 ReadOnly로 고치는 표가 있다).
    /// </summary>
    public static DataGridView Grid(string? key = null)
    {
        var grid = new StandardGrid
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            GridColor = UiTheme.GridLine,
            Font = BaseFont,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            MultiSelect = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 32,
            EnableHeadersVisualStyles = false,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
        };
        grid.RowTemplate.Height = 28;
        grid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.HeaderBg;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.TextStrong;
        grid.ColumnHeadersDefaultCellStyle.Font = HeaderFont;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.HeaderBg;
        grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        grid.DefaultCellStyle.SelectionBackColor = UiTheme.AccentTint;
        grid.DefaultCellStyle.SelectionForeColor = UiTheme.TextPrimary;
        grid.DefaultCellStyle.ForeColor = UiTheme.TextPrimary;
        grid.DefaultCellStyle.Padding = new Padding(3, 0, 3, 0);
        grid.AlternatingRowsDefaultCellStyle.BackColor = UiTheme.PanelBg;
        EnableDoubleBuffer(grid, true);
        if (!string.IsNullOrEmpty(key)) GridColumnStore.Attach(grid, key!);
        return grid;
    }

    /// <summary>
    /// The grid that <see cref="Grid"/> makes. Mono differs from Windows Forms here: it sizes Fill
    /// columns as each one is added, against the grid's size before any layout, where Windows Forms
    /// waits for the first layout. A page that adds its columns with their widths and only then
    /// turns Fill off keeps those widths on Windows but gets them squeezed on Mono, so under Mono a
    /// column added to a filling grid before the handle exists gets the width the page gave it back
    /// when the handle is created, unless it still fills.
    /// </summary>
    private sealed class StandardGrid : EnterFlowGrid
    {
        private readonly Dictionary<DataGridViewColumn, int> _givenWidths = new();
        // Set while Mono's own add, layout and resize passes size the columns.
        private bool _autoPass;

        protected override DataGridViewColumnCollection CreateColumnsInstance() => new GivenWidthColumns(this);

        protected override void OnLayout(LayoutEventArgs e) => AutoPass(() => base.OnLayout(e));

        protected override void OnResize(EventArgs e) => AutoPass(() => base.OnResize(e));

        private void AutoPass(Action pass)
        {
            var outer = _autoPass;
            _autoPass = true;
            try { pass(); }
            finally { _autoPass = outer; }
        }

        // A width the page sets later, before the handle exists, replaces the one it gave at the add.
        protected override void OnColumnWidthChanged(DataGridViewColumnEventArgs e)
        {
            if (!_autoPass && _givenWidths.ContainsKey(e.Column)) _givenWidths[e.Column] = e.Column.Width;
            base.OnColumnWidthChanged(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            var givenWidths = _givenWidths.ToList();
            _givenWidths.Clear();
            foreach (var (column, width) in givenWidths)
                if (column.DataGridView == this && column.InheritedAutoSizeMode != DataGridViewAutoSizeColumnMode.Fill)
                    column.Width = Math.Max(column.MinimumWidth, width);
        }

        private sealed class GivenWidthColumns(StandardGrid grid) : DataGridViewColumnCollection(grid)
        {
            public override int Add(DataGridViewColumn column)
            {
                if (!GridColumnStore.OnMono || grid.IsHandleCreated || column.AutoSizeMode != DataGridViewAutoSizeColumnMode.NotSet
                    || grid.AutoSizeColumnsMode != DataGridViewAutoSizeColumnsMode.Fill)
                    return base.Add(column);
                int width = column.Width;
                grid.AutoPass(() => base.Add(column));
                grid._givenWidths[column] = width;
                return column.Index;
            }
        }
    }

    /// <summary>(이름, 머리글, 폭, 정렬) 열로 만든 표. 정렬이 null이면 왼쪽.</summary>
    public static DataGridView MakeGrid(params (string Name, string Header, int Width, DataGridViewContentAlignment? Align)[] columns)
    {
        var grid = Grid();
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.MultiSelect = true;
        grid.ReadOnly = true;
        foreach (var (name, header, width, align) in columns)
        {
            var i = grid.Columns.Add(name, header);
            var col = grid.Columns[i];
            col.Width = width;
            if (align is { } a) col.DefaultCellStyle.Alignment = a;
        }
        return grid;
    }

    /// <summary>
    /// 글 칸 하나를 표에 넣는다. A width below the column's MinimumWidth (a hidden data column asks
    /// for 0 or 1) gets the minimum width instead: Mono throws below it where .NET clamps.
    /// </summary>
    public static DataGridViewTextBoxColumn AddTextColumn(DataGridView grid, string name, string header, int width, bool readOnly = false)
    {
        var column = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, ReadOnly = readOnly };
        column.Width = Math.Max(width, column.MinimumWidth);
        grid.Columns.Add(column);
        return column;
    }

    /// <summary>
    /// Mono only: a row selected while the list has no height leaves its top row past the last
    /// item, and Items.Clear() then throws redrawing the selection; call this first to put the top row back.
    /// </summary>
    public static void ResetTopRow(ListBox list) =>
        typeof(ListBox).GetField("top_index", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.SetValue(list, 0);

    /// <summary>숫자 칸을 오른쪽 맞춤.</summary>
    public static void RightAlign(DataGridView grid, params string[] columns)
    {
        foreach (var name in columns)
            if (grid.Columns[name] is { } col)
            {
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
    }

    /// <summary>현재 칸을 강조색 테두리로 그려 어디에 입력하는지 보이게 한다.</summary>
    public static void EnableCellCursor(DataGridView grid)
    {
        grid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.CurrentCell is not { } cur
                || cur.RowIndex != e.RowIndex || cur.ColumnIndex != e.ColumnIndex || !grid.Focused && !grid.IsCurrentCellInEditMode) return;
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            using var pen = new Pen(UiTheme.Accent, 2);
            var r = e.CellBounds;
            e.Graphics!.DrawRectangle(pen, r.X + 1, r.Y + 1, r.Width - 3, r.Height - 3);
            e.Handled = true;
        };
        grid.CurrentCellChanged += (_, _) => grid.Invalidate();
        grid.Enter += (_, _) => grid.Invalidate();
        grid.Leave += (_, _) => grid.Invalidate();
    }

    /// <summary>품명 칸 오른쪽에 (숨긴) 코드 칸의 값을 흐리게 그린다.</summary>
    public static void ShowCodeInName(DataGridView grid, string nameColumn, string codeColumn)
    {
        grid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != nameColumn
                || grid.Columns[codeColumn] is not { } codeCol) return;
            var code = Convert.ToString(grid.Rows[e.RowIndex].Cells[codeCol.Index].Value)?.Trim() ?? "";
            if (code.Length == 0) return;
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            var font = e.CellStyle!.Font ?? grid.Font;
            using var small = new Font(font.FontFamily, Math.Max(7f, font.Size - 1.5f));
            var size = TextRenderer.MeasureText(code, small);
            var r = new Rectangle(e.CellBounds.Right - size.Width - 4, e.CellBounds.Y, size.Width + 2, e.CellBounds.Height - 1);
            TextRenderer.DrawText(e.Graphics!, code, small, r, UiTheme.TextFaint,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            e.Handled = true;
        };
    }

    /// <summary>장부의 표 표시 설정(글 크기·줄 높이)을 표에 입힌다.</summary>
    public static void ApplyDisplayPreferences(DataGridView grid, AppDb db)
    {
        var size = DecimalFrom(db.GetSetting("ui.grid_font_size", ""));
        if (size is >= 8m and <= 20m)
        {
            grid.Font = new Font(grid.Font.FontFamily, (float)size);
            grid.RowTemplate.Height = (int)Math.Round((float)size * 2.6f);
        }
    }

    /// <summary>
    /// 키보드로 표를 다루게 한다: Enter는 다음 줄 대신 행을 두 번 누른 것과 같고, Tab은 표 밖으로 나간다.
    /// </summary>
    public static void ApplyKeyboardA11y(DataGridView grid)
    {
        grid.StandardTab = true;
        grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None || grid.IsCurrentCellInEditMode || grid.CurrentCell is not { } cell) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            var args = new DataGridViewCellEventArgs(cell.ColumnIndex, cell.RowIndex);
            typeof(DataGridView).GetMethod("OnCellDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(grid, new object[] { args });
        };
    }

    /// <summary>표를 엑셀(xlsx·csv)로 저장한다 — <see cref="GridExport.Save"/>.</summary>
    public static void ExportGridToCsv(IWin32Window owner, DataGridView grid, string title, bool selected = false) =>
        GridExport.Save(owner, grid, title, selected);

    /// <summary>표를 인쇄 미리보기로 연다. 제목과 부제, 회사 이름을 머리에 적는다.</summary>
    public static void PrintGrid(IWin32Window owner, DataGridView grid, string title, string subtitle, AppDb db)
    {
        var columns = GridExport.Columns(grid);
        var rows = GridExport.Rows(grid, false);
        if (columns.Count == 0 || rows.Count == 0)
        {
            MessageBox.Show(owner, "인쇄할 행이 없습니다.", "인쇄");
            return;
        }
        var company = db.GetSetting("company.name", "").Trim();
        using var doc = new PicturePrintDocument { DocumentName = title };
        PrintSupport.ApplySavedPrinter(doc.PrinterSettings, db, "printer.list", "printer.default");
        doc.DefaultPageSettings.Landscape = columns.Count > 7;
        int next = 0;
        doc.BeginPrint += (_, _) => next = 0;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var area = PrintSupport.SafeBounds(e);
            using var titleFont = new Font("맑은 고딕", 14f, FontStyle.Bold);
            using var small = new Font("맑은 고딕", 8.5f);
            using var bold = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
            float y = area.Top;
            g.DrawString(title, titleFont, Brushes.Black, area.Left, y);
            y += titleFont.GetHeight(g) + 2;
            // A subtitle that already names the company (the pay statements' does) gets it once.
            var sub = string.Join(" · ", new[] { subtitle.Contains(company) ? "" : company, subtitle }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (sub.Length > 0) { g.DrawString(sub, small, Brushes.DimGray, area.Left, y); y += small.GetHeight(g) + 6; }
            float total = columns.Sum(c => (float)Math.Max(20, c.Width));
            var widths = columns.Select(c => Math.Max(20, c.Width) / total * area.Width).ToArray();
            float rowH = small.GetHeight(g) + 6;
            using var fmtLeft = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center };
            using var fmtRight = new StringFormat(fmtLeft) { Alignment = StringAlignment.Far };
            void DrawRow(Func<int, string> text, Font font, Func<int, bool> right)
            {
                float x = area.Left;
                for (int i = 0; i < columns.Count; i++)
                {
                    var cell = new RectangleF(x + 2, y, widths[i] - 4, rowH);
                    g.DrawString(text(i), font, Brushes.Black, cell, right(i) ? fmtRight : fmtLeft);
                    x += widths[i];
                }
                y += rowH;
                g.DrawLine(Pens.Gainsboro, area.Left, y, area.Right, y);
            }
            DrawRow(i => columns[i].HeaderText, bold, _ => false);
            while (next < rows.Count && y + rowH <= area.Bottom)
            {
                var row = rows[next++];
                DrawRow(i => row.Cells[columns[i].Index].FormattedValue?.ToString() ?? "", small,
                    i => columns[i].DefaultCellStyle.Alignment is DataGridViewContentAlignment.MiddleRight or DataGridViewContentAlignment.TopRight or DataGridViewContentAlignment.BottomRight);
            }
            e.HasMorePages = next < rows.Count;
        };
        using var preview = new PrintPreviewDialog { Document = doc, Width = 1000, Height = 760, UseAntiAlias = true, Text = title };
        PrintSupport.MendPreviewPrint(preview);
        preview.ShowDialog(owner);
    }

    // ── 메뉴 ──
    /// <summary>컨트롤 바로 아래에 메뉴를 연다. 화면 아래가 모자라면 위로 연다.</summary>
    public static void ShowMenuSmart(ContextMenuStrip menu, Control anchor) =>
        ShowMenuSmart(menu, anchor, new Rectangle(0, 0, anchor.Width, anchor.Height));

    /// <summary>컨트롤 안의 점에 메뉴를 연다. 화면 밖으로 나가지 않게 방향을 고른다.</summary>
    public static void ShowMenuSmart(ContextMenuStrip menu, Control owner, Point client) =>
        ShowMenuSmart(menu, owner.PointToScreen(client));

    /// <summary>컨트롤 안의 사각형 아래(모자라면 위)에 메뉴를 연다.</summary>
    public static void ShowMenuSmart(ContextMenuStrip menu, Control owner, Rectangle client)
    {
        var r = owner.RectangleToScreen(client);
        var work = Screen.FromPoint(r.Location).WorkingArea;
        var size = menu.GetPreferredSize(Size.Empty);
        var y = r.Bottom + size.Height <= work.Bottom ? r.Bottom : Math.Max(work.Top, r.Top - size.Height);
        var x = Math.Max(work.Left, Math.Min(r.Left, work.Right - size.Width));
        menu.Show(new Point(x, y));
    }

    /// <summary>화면 좌표의 점에 메뉴를 연다. 화면 밖으로 나가지 않게 옮긴다.</summary>
    public static void ShowMenuSmart(ContextMenuStrip menu, Point screen)
    {
        var work = Screen.FromPoint(screen).WorkingArea;
        var size = menu.GetPreferredSize(Size.Empty);
        var x = Math.Max(work.Left, Math.Min(screen.X, work.Right - size.Width));
        var y = screen.Y + size.Height <= work.Bottom ? screen.Y : Math.Max(work.Top, screen.Y - size.Height);
        menu.Show(new Point(x, y));
    }

    public static void ShowMenuAtCursorSmart(ContextMenuStrip menu) => ShowMenuSmart(menu, Cursor.Position);

    // ── 알림 ──
    /// <summary>안내 창(확인 단추 하나). 지금 활성인 창 위에 뜬다.</summary>
    public static void Info(string text, string title = "바로장부") =>
        MessageBox.Show(Form.ActiveForm, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>예/아니오 질문. 기본은 [아니오]이고 [예]일 때만 true.</summary>
    public static bool Confirm(string text, string title = "확인") =>
        MessageBox.Show(Form.ActiveForm, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>글 길이에 맞춘 표시 시간: 글자당 70ms, minimum 이상 20초 이하.</summary>
    public static int ReadableNoticeMilliseconds(string text, int minimum) =>
        Math.Max(minimum, Math.Min(20000, (text ?? "").Length * 70));

    /// <summary>
    /// 창 아래쪽에 잠깐 떴다 사라지는 알림. color가 없으면 진한 회색, duration이 0이면 글 길이로 정한다.
    /// 누르면 바로 닫힌다.
    /// </summary>
    public static void ShowToast(Control? owner, string text, Color? color = null, int duration = 0)
    {
        var host = owner?.FindForm() ?? owner as Form ?? Form.ActiveForm;
        if (host == null || host.IsDisposed || string.IsNullOrEmpty(text)) return;
        var toast = new Label
        {
            Text = text, AutoSize = true, MaximumSize = new Size(Math.Max(240, host.ClientSize.Width * 2 / 3), 0),
            Font = HeaderFont, ForeColor = Color.White, BackColor = color ?? UiTheme.TextStrong,
            Padding = new Padding(14, 10, 14, 10), Cursor = Cursors.Hand,
        };
        foreach (var old in host.Controls.OfType<Label>().Where(l => l.Tag as string == "toast").ToList())
        {
            host.Controls.Remove(old);
            old.Dispose();
        }
        toast.Tag = "toast";
        host.Controls.Add(toast);
        var size = toast.GetPreferredSize(Size.Empty);
        toast.Location = new Point(Math.Max(0, (host.ClientSize.Width - size.Width) / 2), Math.Max(0, host.ClientSize.Height - size.Height - 48));
        toast.BringToFront();
        var timer = new System.Windows.Forms.Timer { Interval = duration > 0 ? duration : ReadableNoticeMilliseconds(text, 3000) };
        void Close()
        {
            timer.Stop();
            timer.Dispose();
            if (!toast.IsDisposed) { toast.Parent?.Controls.Remove(toast); toast.Dispose(); }
        }
        timer.Tick += (_, _) => Close();
        toast.Click += (_, _) => Close();
        timer.Start();
    }

    /// <summary>단추 글을 잠깐 "✔ 복사했습니다"로 바꿨다가 되돌린다.</summary>
    public static void ShowCopyCompleted(Control source)
    {
        if (source.IsDisposed) return;
        if (source.Tag is CopyMark) return;
        var before = source.Text;
        var tag = source.Tag;
        source.Tag = new CopyMark();
        source.Text = "✔ 복사했습니다";
        var timer = new System.Windows.Forms.Timer { Interval = 1500 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            if (source.IsDisposed) return;
            source.Text = before;
            source.Tag = tag;
        };
        timer.Start();
    }

    private sealed class CopyMark { }

    /// <summary>클립보드에 글을 넣고 단추에 복사 완료를 보인다. 다른 프로그램이 클립보드를 잡고 있으면 false.</summary>
    public static bool CopyText(Control source, string text)
    {
        try { Clipboard.SetText(text); }
        catch (ExternalException)
        {
            MessageBox.Show(source.FindForm(), "클립보드를 쓸 수 없습니다. 잠시 뒤 다시 눌러 주세요.", "복사");
            return false;
        }
        ShowCopyCompleted(source);
        return true;
    }

    /// <summary>링크를 QR로 보여 주는 창 — 링크 복사와 QR 그림 저장(PNG)을 함께 둔다.</summary>
    public static void ShowShareQrDialog(IWin32Window owner, string title, string caption, string url, string fileBase)
    {
        using var form = new FitDialogForm
        {
            Text = title, StartPosition = FormStartPosition.CenterParent, Font = BaseFont,
            MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new Size(420, 520),
        };
        using var image = new Bitmap(360, 360);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Color.White);
            QrRender.Draw(g, new Rectangle(10, 10, 340, 340), url);
        }
        var picture = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Top, Height = 360 };
        var label = new Label { Text = caption, Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 8, 12, 0), ForeColor = UiTheme.TextSecondary };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = SoftButton("닫기");
        close.DialogResult = DialogResult.Cancel;
        var copy = OutlineButton("링크 복사");
        copy.Click += (_, _) => CopyText(copy, url);
        var save = OutlineButton("QR 그림 저장");
        save.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "PNG 그림|*.png", FileName = fileBase + ".png" };
            if (dialog.ShowDialog(form) == DialogResult.OK) image.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
        };
        buttons.Controls.AddRange(new Control[] { close, copy, save });
        form.Controls.Add(label);
        form.Controls.Add(picture);
        form.Controls.Add(buttons);
        form.CancelButton = close;
        form.ShowDialog(owner);
    }

    // ── 그림 ──
    /// <summary>그림 파일을 장축 maxSide 이하로 줄여 읽는다(파일은 잠그지 않음). 그림이 아니면 null.</summary>
    public static Image? LoadPreviewImage(string path, int maxSide)
    {
        try
        {
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var source = Image.FromStream(stream);
            int longSide = Math.Max(source.Width, source.Height);
            if (longSide <= maxSide) return new Bitmap(source);
            double scale = (double)maxSide / longSide;
            var result = new Bitmap(Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)));
            using var g = Graphics.FromImage(result);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(source, 0, 0, result.Width, result.Height);
            return result;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OutOfMemoryException or UnauthorizedAccessException or ExternalException)
        {
            return null;
        }
    }

    /// <summary>글(텍스트 문서)을 흰 종이 그림으로 — 폭 width 픽셀, 줄은 폭에 맞춰 접는다.</summary>
    public static Bitmap RenderTextImage(string text, int width)
    {
        using var font = new Font("맑은 고딕", 11f);
        using var measure = new Bitmap(1, 1);
        using var mg = Graphics.FromImage(measure);
        var layout = new SizeF(width - 40, 100000);
        var size = mg.MeasureString(text ?? "", font, layout);
        var bmp = new Bitmap(width, Math.Max(100, (int)Math.Ceiling(size.Height) + 40));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.DrawString(text ?? "", font, Brushes.Black, new RectangleF(20, 20, width - 40, bmp.Height - 40));
        return bmp;
    }

    /// <summary>그림 파일 고르기. 고르지 않으면 null.</summary>
    public static string? BrowseImage(string title)
    {
        using var dialog = new OpenFileDialog { Title = title, Filter = "그림 파일|*.png;*.jpg;*.jpeg;*.bmp;*.gif|모든 파일|*.*" };
        return dialog.ShowDialog(Form.ActiveForm) == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>회사 도장 그림 파일(명세서에 찍히는 것).</summary>
    internal static string StampFile => Path.Combine(AppPaths.DataDir, "company_stamp.png");

    /// <summary>
    /// 고른 그림에서 흰 바탕을 지우고 인주 부분만 잘라 <see cref="StampFile"/>로 저장한다.
    /// 그림을 읽지 못하거나 저장하지 못하면 알리고 false.
    /// </summary>
    public static bool EditStampAndSave(string path)
    {
        try
        {
            using var source = StampImage.LoadArgb(path);
            using var processed = StampImage.Process(source, 200);
            Directory.CreateDirectory(Path.GetDirectoryName(StampFile)!);
            processed.Save(StampFile, System.Drawing.Imaging.ImageFormat.Png);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OutOfMemoryException or UnauthorizedAccessException or ExternalException)
        {
            MessageBox.Show(Form.ActiveForm, "도장 그림을 저장하지 못했습니다.\n" + ex.Message, "도장");
            return false;
        }
    }

    /// <summary>
    /// 같은 이름의 파일이 이미 있으면 "이름 (2).확장자"처럼 번호를 붙인 이름을 돌려준다(폴더는 없으면 만든다).
    /// 돌려주는 것은 파일 이름만이다.
    /// </summary>
    public static string UniqueFileName(string dir, string fileName)
    {
        Directory.CreateDirectory(dir);
        var clean = string.Concat(fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var stem = Path.GetFileNameWithoutExtension(clean);
        var ext = Path.GetExtension(clean);
        var name = clean;
        for (int n = 2; File.Exists(Path.Combine(dir, name)); n++) name = $"{stem} ({n}){ext}";
        return name;
    }

    // ── 그리기·배치 ──
    /// <summary>깜박임을 줄이려 컨트롤의 이중 버퍼를 켠다(보호 속성이라 반영으로).</summary>
    public static void EnableDoubleBuffer(Control control, bool on = true)
    {
        typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(control, on, null);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rect, IntPtr region, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    private const int WmSetRedraw = 0x000B;
    private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>그리기를 멈추거나(false) 다시 켠다(true). 다시 켜면 한 번 새로 그린다.</summary>
    public static void SetRedraw(Control control, bool on)
    {
        if (!control.IsHandleCreated) return;
        if (Windows) SendMessage(control.Handle, WmSetRedraw, (IntPtr)(on ? 1 : 0), IntPtr.Zero);
        else if (on) control.ResumeLayout(); else control.SuspendLayout();
        if (on) control.Invalidate(true);
    }

    /// <summary>그리기를 다시 켜고 바로 그린다.</summary>
    public static void ResumeRedrawNow(Control control)
    {
        SetRedraw(control, true);
        if (!control.IsHandleCreated) return;
        // RDW_INVALIDATE | RDW_ERASE | RDW_FRAME | RDW_ALLCHILDREN | RDW_UPDATENOW
        if (Windows) RedrawWindow(control.Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0004 | 0x0400 | 0x0080 | 0x0100);
        else control.Refresh();
    }

    /// <summary>자식까지 한 번에 그리는 WS_EX_COMPOSITED를 켜거나 끈다(윈도우에서만).</summary>
    public static void SetComposited(Control control, bool on)
    {
        if (!Windows || !control.IsHandleCreated) return;
        const int GwlExStyle = -20, WsExComposited = 0x02000000;
        var style = GetWindowLong(control.Handle, GwlExStyle);
        var want = on ? style | WsExComposited : style & ~WsExComposited;
        if (want != style) SetWindowLong(control.Handle, GwlExStyle, want);
    }

    private static readonly List<Control> PendingDispose = new();

    /// <summary>닫은 화면을 지금 바로 말고 입력이 멎은 뒤에 정리한다.</summary>
    public static void DisposeWhenIdle(Control control)
    {
        lock (PendingDispose)
        {
            PendingDispose.Add(control);
            if (PendingDispose.Count > 1) return;
        }
        Application.Idle += OnIdle;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        Application.Idle -= OnIdle;
        DisposeQueued();
    }

    /// <summary>정리를 기다리는 화면을 모두 지금 정리한다.</summary>
    public static void DisposeQueued()
    {
        List<Control> items;
        lock (PendingDispose)
        {
            items = PendingDispose.ToList();
            PendingDispose.Clear();
        }
        foreach (var c in items)
            if (!c.IsDisposed) c.Dispose();
    }

    /// <summary>위치를 직접 잡는 창의 안쪽 높이를 정한다(폭은 그대로).</summary>
    public static void ClientHeight(Form form, int height) => form.ClientSize = new Size(form.ClientSize.Width, height);

    /// <summary>잘린 컨트롤이 없도록 창 크기를 내용에 맞춘다 — <see cref="DialogFit.FitToContent"/>.</summary>
    public static void FitDialogToContent(Form form) => DialogFit.FitToContent(form);

    /// <summary>안쪽 컨트롤 위에서 굴린 휠도 스크롤 패널을 굴리게 한다.</summary>
    public static void WheelScrollsPanel(ScrollableControl panel)
    {
        void Hook(Control c)
        {
            foreach (Control child in c.Controls)
            {
                if (child is not (TextBoxBase { Multiline: true } or ComboBox or NumericUpDown or DataGridView or ListBox or ScrollableControl { AutoScroll: true }))
                {
                    child.MouseWheel += Wheel;
                    Hook(child);
                }
            }
        }
        void Wheel(object? sender, MouseEventArgs e)
        {
            if (!panel.AutoScroll) return;
            var y = -panel.AutoScrollPosition.Y - e.Delta / 120 * SystemInformation.MouseWheelScrollLines * 16;
            panel.AutoScrollPosition = new Point(-panel.AutoScrollPosition.X, Math.Max(0, y));
        }
        Hook(panel);
        panel.ControlAdded += (_, e) => { if (e.Control is { } c) { c.MouseWheel += Wheel; Hook(c); } };
    }
}
