/*
 * Shows a modal WinForms dialog that turns one amount into an answer: a matching customer or
 * supplier, or an expense entry. Build creates every control and a set of local functions that
 * share one mutable `kind` string, starting from the first match's kind or an expense guess.
 * Render reshapes the middle area for that kind, and Apply hands a MoneyAmountAnswer to the
 * setAnswer callback and closes the form with OK. The MoneyKindBar at the top raises Picked, which
 * updates `kind`, re-renders and moves focus.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// '이 돈이 어디서 나왔지?' — 입출금 화면에서 행 하나만 골라 놓은 채, 금액으로 거래처 쪽을 찾아
/// 거래처를 고르는 대화상자. 키는 금액이다.
///
/// 수금·지급이면 금액이 맞는 매출처·매입처 가운데서 고르고, 맞는 곳이 없으면 [거래처 찾기]로 고른다.
/// 지출이면 분류·사용처·결제를 골라 비용으로 기록한다.
/// </summary>
internal static class MoneyAmountDialog
{
    /// <summary>
    /// The answer reaches this method only through the closure that writes the local variable. It
    /// is returned only when the dialog ends with OK, so Cancel or closing the window yields null.
    /// </summary>
    public static MoneyAmountAnswer? Show(IWin32Window? owner, MoneyHelper.Context c, decimal amount, IReadOnlyList<MoneyAmountMatch> matches)
    {
        MoneyAmountAnswer? answer = null;
        using var f = Build(c, amount, matches, a => answer = a, out _);
        return f.ShowDialog(owner) == DialogResult.OK ? answer : null;
    }

    /// <summary>
    /// Builds the same form without showing it and discards answers. The returned select action
    /// switches `kind` and re-renders, but it neither raises Picked nor moves focus.
    /// </summary>
    internal static Form BuildForTest(MoneyHelper.Context c, decimal amount, IReadOnlyList<MoneyAmountMatch> matches, out Action<string> select)
        => Build(c, amount, matches, _ => { }, out select);

    /// <summary>
    /// Order matters: Picked passes an index into this array, and Render maps `kind` back to a
    /// segment index with Array.IndexOf, so the three segments in Render must follow the same
    /// order.
    /// </summary>
    private static readonly string[] Kinds = ["수금", "지급", "지출"];

    private static Form Build(MoneyHelper.Context c, decimal amount, IReadOnlyList<MoneyAmountMatch> matches, Action<MoneyAmountAnswer> setAnswer, out Action<string> select)
    {
        Label Head(string t) => new() { Text = t, AutoSize = true, Margin = new Padding(0, 9, 0, 0), ForeColor = UiTheme.TextSecondary };
        // Only the editable DropDown style gets list-based autocomplete; a DropDownList can only
        // hold its own items and gets none.
        ComboBox Combo(int width, ComboBoxStyle style) => new()
        {
            Width = width,
            DropDownStyle = style,
            Font = new Font("맑은 고딕", 10.5f),
            Margin = new Padding(0, 3, 0, 5),
            AutoCompleteMode = style == ComboBoxStyle.DropDown ? AutoCompleteMode.SuggestAppend : AutoCompleteMode.None,
            AutoCompleteSource = style == ComboBoxStyle.DropDown ? AutoCompleteSource.ListItems : AutoCompleteSource.None,
        };

        var guess = MoneyHelper.ExpenseGuess(c.Db, amount, c.Today);
        // The first match's kind wins; with no matches, an expense guess selects 지출, otherwise 수금.
        // For example, no matches and no guess opens on 수금 with an empty grid.
        var kind = matches.Count > 0 ? matches[0].Kind : (guess != null ? "지출" : "수금");

        var f = new Form
        {
            Text = "금액으로 입력",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(660, 470),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            ShowInTaskbar = false,
            Font = UiHelpers.BaseFont,
            BackColor = Color.White,
        };

        var top = new Panel { Dock = DockStyle.Top, Height = 78 };
        top.Controls.Add(new Label { AutoSize = true, Location = new Point(24, 14), ForeColor = UiTheme.TextMuted, Text = "금액" });
        top.Controls.Add(new Label { AutoSize = true, Location = new Point(22, 34), Font = new Font("맑은 고딕", 18f, FontStyle.Bold), ForeColor = UiTheme.TextPrimary, Text = UiHelpers.Money(amount) + "원" });
        top.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.BorderLight });

        var kinds = new Panel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(24, 12, 24, 10) };
        var kindLabel = new Label { Dock = DockStyle.Top, Height = 22, ForeColor = UiTheme.TextMuted, Text = "구분" };
        var seg = new MoneyKindBar { Dock = DockStyle.Fill };
        kinds.Controls.Add(seg);
        kinds.Controls.Add(kindLabel);            // Fill을 먼저 붙여야 이 줄이 차지하고 남은 높이를 채운다

        var caption = new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(24, 4, 24, 0), ForeColor = UiTheme.TextMuted };

        // 가운데를 수금·지급 표가 차지하고, 지출 입력도 자리는 같다 — 화면이 구분마다 요동치지 않는다.
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 2, 24, 8) };
        var grid = UiHelpers.Grid("MoneyAmountAsk");
        grid.Dock = DockStyle.Fill;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.RowHeadersVisible = false;
        grid.RowTemplate.Height = 34;
        grid.BackgroundColor = Color.White;
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "거래처", Width = 220 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Why", HeaderText = "일치 사유", Width = 240 });
        GridLayoutKit.Apply(grid, "MoneyAmountAsk", required: new[] { "Name", "Why" });
        grid.BackgroundColor = Color.White;
        grid.BorderStyle = BorderStyle.None;
        // Shares the body's Fill area with the grid, and Render shows exactly one of them for 수금
        // and 지급.
        var empty = new Label { Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, Padding = new Padding(0, 10, 0, 0), Visible = false, Text = "금액이 딱 맞는 곳이 없습니다. [거래처 찾기]로 선택해 주세요." };
        body.Controls.Add(grid);
        body.Controls.Add(empty);

        // The expense form takes the same body area and stays hidden until `kind` is 지출.
        var exp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Visible = false, Padding = new Padding(0, 4, 0, 0) };
        exp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
        exp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
        var category = Combo(320, ComboBoxStyle.DropDown);
        category.Items.AddRange(ExpenseLists.CategoryItems(c.Db, "비용").Cast<object>().ToArray());
        var where = Combo(320, ComboBoxStyle.DropDown);
        where.Items.AddRange(ExpenseLists.PartnerItems(c.Db, "비용").Cast<object>().ToArray());
        var method = Combo(140, ComboBoxStyle.DropDownList);
        method.Items.AddRange(MoneyHelper.ExpenseMethods);
        // The default is the first method, and the guess overrides it only if its method is one of
        // the list items, because a DropDownList cannot show text outside its items.
        method.SelectedIndex = 0;
        if (guess != null)
        {
            // Setting Text works here because DropDown combos accept free text that is not among
            // the items.
            category.Text = guess.Category;
            where.Text = guess.PartnerName;
            if (MoneyHelper.ExpenseMethods.Contains(guess.PaymentMethod)) method.SelectedItem = guess.PaymentMethod;
        }
        exp.Controls.Add(Head("분류"), 0, 0); exp.Controls.Add(category, 1, 0);
        exp.Controls.Add(Head("사용처"), 0, 1); exp.Controls.Add(where, 1, 1);
        exp.Controls.Add(Head("결제"), 0, 2); exp.Controls.Add(method, 1, 2);
        var expNote = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(600, 0),
            ForeColor = UiTheme.TextMuted,
            Margin = new Padding(0, 10, 0, 0),
            Text = (guess != null ? "지난번 같은 금액(" + guess.Date.ToString("M/d", CultureInfo.InvariantCulture) + ")으로 채웠습니다.\n" : "")
                 + "카드로 쓴 돈은 카드지출 관리에서 넣어 주세요(홈택스 가져오기와 겹치지 않게).",
        };
        exp.Controls.Add(expNote, 0, 3); exp.SetColumnSpan(expNote, 2);
        // Evaluated once when the form is built, so the warning does not change while the dialog
        // is open.
        var dup = new Label { AutoSize = true, ForeColor = UiTheme.DangerDark, Margin = new Padding(0, 8, 0, 0), Text = "오늘 같은 금액 비용이 이미 있습니다. 두 번 넣는지 확인해 주세요.", Visible = MoneyHelper.SameDayExpense(c.Db, amount, c.Today) };
        exp.Controls.Add(dup, 0, 4); exp.SetColumnSpan(dup, 2);
        body.Controls.Add(exp);

        // With RightToLeft flow, the first control added (ok) sits at the right edge, followed by
        // other and then cancel to its left.
        var bot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(20, 12, 20, 0), WrapContents = false, BackColor = UiTheme.PanelBg };
        var ok = UiHelpers.PrimaryButton("선택 거래처 저장");
        var other = UiHelpers.OutlineButton("거래처 찾기");
        var cancel = UiHelpers.OutlineButton("취소");
        // Fixed widths: cancel 90, other 130, ok 170, all 36 high.
        foreach (var b in new[] { ok, other, cancel }) { b.AutoSize = false; b.Size = new Size(b == cancel ? 90 : b == other ? 130 : 170, 36); b.Margin = new Padding(8, 0, 0, 0); }
        bot.Controls.AddRange(new Control[] { ok, other, cancel });

        void Render()
        {
            // The counts cover all matches regardless of the current kind, so both the 수금 and 지급
            // segments always show their own counts. For example, two 수금 matches give "수금 · 일치 거래처
            // 2".
            var ask = matches.Count(m => m.Kind == "수금");
            var pay = matches.Count(m => m.Kind == "지급");
            seg.Set([("입금액", ask > 0 ? $"수금 · 일치 거래처 {ask}" : "수금 · 매출처"), ("출금액", pay > 0 ? $"지급 · 일치 거래처 {pay}" : "지급 · 매입처"), ("지출액", guess != null ? "지출 · 직전과 같은 금액" : "지출 · 비용 관리")], Array.IndexOf(Kinds, kind));
            var exp1 = kind == "지출";
            exp.Visible = exp1;
            other.Visible = !exp1;
            ok.Text = exp1 ? "비용으로 기록" : "이 거래처로";
            // In expense mode, ok stays enabled and the category check happens later in Apply.
            if (exp1)
            {
                caption.Text = "무엇에 쓴 돈인지 선택하면 비용 관리에 바로 기록됩니다.";
                grid.Visible = false;
                empty.Visible = false;
                ok.Enabled = true;
                return;
            }
            var rows = matches.Where(m => m.Kind == kind).ToList();
            caption.Text = kind == "수금" ? "금액이 맞는 매출처" : "금액이 맞는 매입처";
            // Clearing before refilling keeps rows from piling up when the user switches between
            // 수금 and 지급.
            grid.Rows.Clear();
            foreach (var m in rows)
            {
                // The match is kept in the row's Tag, where Apply reads it back from the current
                // row.
                var i = grid.Rows.Add(m.Partner.Name, m.Reason);
                grid.Rows[i].Tag = m;
            }
            grid.Visible = rows.Count > 0;
            empty.Visible = rows.Count == 0;
            // With no matching rows, ok is disabled and the only way forward is [거래처 찾기].
            ok.Enabled = rows.Count > 0;
            if (rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[0];   // 한 표를 Enter 하나로 닫히게
        }

        // For 지출, a non-blank category is required while 사용처 may be empty. The partner is null,
        // and the method falls back to 계좌이체 when no string item is selected. For the other kinds,
        // nothing happens when the grid has no current row, so the dialog stays open.
        void Apply()
        {
            if (kind == "지출")
            {
                if (category.Text.Trim().Length == 0)
                {
                    MessageBox.Show(f, "분류를 선택해 주세요.", f.Text);
                    category.Focus();
                    return;
                }
                setAnswer(new MoneyAmountAnswer(null, "지출", category.Text.Trim(), where.Text.Trim(), method.SelectedItem as string ?? "계좌이체"));
                // Setting DialogResult on a modal form closes it and ends ShowDialog.
                f.DialogResult = DialogResult.OK;
                return;
            }
            if (grid.CurrentRow?.Tag is MoneyAmountMatch m)
            {
                setAnswer(new MoneyAmountAnswer(m.Partner, m.Kind, "", "", ""));
                f.DialogResult = DialogResult.OK;
            }
        }

        void Focusable()            // 구분마다 다르다 — 구분에 맞는 첫 칸으로 보낸다
        {
            if (kind == "지출") category.Focus();
            else if (grid.Visible) grid.Focus();
            else other.Focus();
        }

        // Fires only on a real change of segment, so re-picking the selected kind does not
        // re-render.
        seg.Picked += i => { kind = Kinds[i]; Render(); Focusable(); };
        ok.Click += (_, _) => Apply();
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Apply(); };
        // Enter in a DataGridView normally moves to the next row. Suppressing it keeps CurrentRow
        // on the highlighted match, so Apply uses that match.
        grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; Apply(); } };
        other.Click += (_, _) =>
        {
            // 거래처 도우미를 여기서 연다
            var row = new MoneyHelperRow { Kind = kind, Amount = amount, ActualDate = c.Today, BookedDate = c.Today, Raw = "직접 입력 " + UiHelpers.Money(amount) + "원", InputKind = "직접 입력" };
            var r = MoneyHelperPartnerPicker.Show(f, c, row);
            if (r != null)
            {
                // The answer's kind comes from the chosen partner, not from the current segment: a
                // Supplier gives 지급 and any other partner gives 수금.
                setAnswer(new MoneyAmountAnswer(r.Partner, r.Partner.Kind == PartnerKind.Supplier ? "지급" : "수금", "", "", ""));
                f.DialogResult = DialogResult.OK;
            }
        };
        cancel.Click += (_, _) => f.DialogResult = DialogResult.Cancel;
        // Makes Esc trigger the cancel button.
        f.CancelButton = cancel;

        // Docking is laid out from the last-added control back to the first. So bot takes the
        // bottom, then top, kinds and caption stack from the top, and body fills what remains.
        f.Controls.Add(body);
        f.Controls.Add(caption);
        f.Controls.Add(kinds);
        f.Controls.Add(top);
        f.Controls.Add(bot);

        // Render runs before showing so the form opens in its final shape. Focus waits for Shown
        // because focusing controls on a form that is not yet visible does not stick.
        Render();
        f.Shown += (_, _) => Focusable();
        select = k => { kind = k; Render(); };
        return f;
    }
}

/// <summary>
/// 구분 전환 — 라디오 그림이 아니라 '선택됨/아님'을 칠로 가른다(메뉴 탭과 같은 말). 클릭과
/// 좌우 화살표가 곧장 반영된다.
/// </summary>
internal sealed class MoneyKindBar : Control
{
    /// <summary>
    /// Index of the highlighted segment; Set clamps it and Pick changes it.
    /// </summary>
    private int _selected;
    private static readonly Color Selected = Color.FromArgb(30, 41, 59);

    /// <summary>
    /// Raised only by user clicks or arrow keys that change the selection, never by Set.
    /// </summary>
    public event Action<int>? Picked;

    private (string Title, string Caption)[] _items = [];

    public MoneyKindBar()
    {
        // UserPaint with double buffering draws every pixel in OnPaint. Selectable together with
        // TabStop lets the bar take focus for arrow keys.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        BackColor = Color.White;
    }

    internal int SelectedIndex => _selected;

    public void Set((string Title, string Caption)[] items, int selected)
    {
        _items = items;
        // Clamping keeps the index valid. For example, -1 with three items becomes 0, and an empty
        // array also gives 0.
        _selected = Math.Clamp(selected, 0, Math.Max(0, items.Length - 1));
        Invalidate();
    }

    private Rectangle Cell(int i)
    {
        // Segments share the width minus the 1px border, and the last one takes the remainder. For
        // example, Width 600 with three items gives w = 599/3 = 199, and the last cell is 599 −
        // 398 = 201 wide.
        var w = (Width - 1) / Math.Max(1, _items.Length);
        return new Rectangle(i * w, 0, i == _items.Length - 1 ? Width - 1 - i * w : w, Height - 1);
    }

    /// <summary>
    /// Draws each cell with its title just above the vertical middle and its caption just below it,
    /// then dividers, the outer border and, when focused, a focus rectangle inside the selected
    /// cell.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);                            // BackColor가 가려지므로 직접
        using var titleFont = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        using var capFont = new Font("맑은 고딕", 8.5f);
        using var line = new Pen(UiTheme.Border);
        for (var i = 0; i < _items.Length; i++)
        {
            var r = Cell(i);
            var on = i == _selected;
            if (on) using (var b = new SolidBrush(Selected)) g.FillRectangle(b, r);
            // The title band runs from 20px above the middle to 2px above it, and the caption band
            // starts 2px below the middle.
            var top = new Rectangle(r.X, r.Y + r.Height / 2 - 20, r.Width, 22);
            var cap = new Rectangle(r.X, r.Y + r.Height / 2 + 2, r.Width, 18);
            TextRenderer.DrawText(g, _items[i].Title, titleFont, top, on ? Color.White : UiTheme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(g, _items[i].Caption, capFont, cap, on ? UiTheme.Border : UiTheme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            if (i > 0) g.DrawLine(line, r.X, r.Y, r.X, r.Bottom);
        }
        g.DrawRectangle(line, 0, 0, Width - 1, Height - 1);
        if (Focused && _items.Length > 0)
        {
            var r = Cell(_selected);
            r.Inflate(-3, -3);
            ControlPaint.DrawFocusRectangle(g, r, Color.White, Selected);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on click lets the arrow keys work right away and shows the focus rectangle.
        Focus();
        for (var i = 0; i < _items.Length; i++)
            if (Cell(i).Contains(e.Location)) { Pick(i); return; }
    }

    /// <summary>
    /// Without this, Left and Right would be treated as focus navigation and never reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Stops at either end instead of wrapping around.
        if (e.KeyCode == Keys.Left && _selected > 0) Pick(_selected - 1);
        else if (e.KeyCode == Keys.Right && _selected < _items.Length - 1) Pick(_selected + 1);
    }

    /// <summary>
    /// Repaints so the focus rectangle appears or disappears with focus.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    private void Pick(int i)
    {
        // Ignoring the current index means Picked fires only on an actual change.
        if (i == _selected) return;
        _selected = i;
        Invalidate();
        Picked?.Invoke(i);
    }
}
