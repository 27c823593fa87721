/*
 * Shows one payslip per employee who has a saved payroll row for the month, and lets the user
 * archive, print or split the selected payslip's deductions. The constructor builds `_rows` once,
 * and the list box shows the same rows in the same order. Selecting an entry calls `Redraw`, which
 * turns the matching `PayslipData` into the preview image. `SplitDeduction` opens
 * `DeductionItemsDialog`, saves the items it returns, and then rebuilds that row from the
 * database. `PayslipCalc` builds the formula text for pay lines, such as quantity × unit price.
 */
namespace JalvaTec;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

/// <summary>
/// 임금명세서 보기·인쇄·서류함 보관. 급여는 급여관리대장에 저장된 금액으로 만들어지며,
/// 이곳에서 따로 계산하지 않는다.
/// </summary>
internal sealed class PayslipForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly string _ym;
    /// <summary>
    /// Index i here matches list item i, because every handler reads `_rows[_list.SelectedIndex]`.
    /// Adding, removing or reordering entries in only one of the two breaks that pairing.
    /// </summary>
    private readonly List<(Employee emp, PayslipData pay)> _rows;
    private readonly ListBox _list = new() { Dock = DockStyle.Left, IntegralHeight = false, Font = new Font("맑은 고딕", 11F) };
    private readonly PictureBox _view = new ZoomPictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(229, 231, 235) };
    private readonly Label _note = new() { AutoSize = true, ForeColor = Color.FromArgb(71, 85, 105), Margin = new Padding(8, 8, 0, 0) };

    public PayslipForm(AppDb db, string ym, long selectedEmployeeId = 0)
    {
        _db = db;
        _ym = ym;
        // Active employees come first (`OrderByDescending` puts `true` before `false`), then names
        // in order. Employees for whom `Payslip.For` returns null are dropped, so every kept row
        // has non-null pay.
        _rows = [.. db.GetEmployees(true)
            .OrderByDescending(e => e.IsActive).ThenBy(e => e.Name)
            .Select(e => new { Employee = e, Pay = Payslip.For(db, e, ym) })
            .Where(x => x.Pay is not null)
            .Select(x => (x.Employee, x.Pay!))];

        Text = "🧾 임금명세서(월급내역서)";
        Font = new Font("맑은 고딕", 10.5F);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 900);
        MinimumSize = new Size(820, 640);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 2, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        foreach (var (emp, pay) in _rows)
        {
            _list.Items.Add(emp.Name + "  " + Money(pay.Net));
        }
        layout.Controls.Add(_list, 0, 0);
        layout.Controls.Add(_view, 1, 0);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var saveAll = UiHelpers.PrimaryButton("💾 전체 서류함 저장");
        saveAll.Click += (_, _) => SaveAll();
        var save = UiHelpers.SoftButton("선택 직원 저장");
        save.Click += (_, _) => SaveSelected();
        var print = UiHelpers.SoftButton("🖨 인쇄");
        print.Click += (_, _) => Print();
        var split = UiHelpers.SoftButton("공제 항목 나누기");
        split.AutoSize = true;
        split.Click += (_, _) => SplitDeduction();
        actions.Controls.AddRange([saveAll, save, print, split, _note]);
        layout.Controls.Add(actions, 0, 1);
        layout.SetColumnSpan(actions, 2);

        _list.SelectedIndexChanged += (_, _) => Redraw();
        // `Redraw` disposes each image it replaces, so only the last one shown is left to dispose
        // on close.
        FormClosed += (_, _) => _view.Image?.Dispose();

        var monthText = _rows.Count > 0 ? _rows[0].pay.MonthText : ym;
        _note.Text = _rows.Count == 0
            ? $"⚠ {ym} 저장한 급여가 없습니다. 급여관리대장에서 [저장]한 뒤 다시 여세요."
            : $"{monthText} {_rows.Count}명 — 급여관리대장에 [저장]한 금액 기준. 같은 달을 다시 넣으면 바꿉니다.";
        // `FindIndex` gives -1 when no row has the requested id, including the default 0, and
        // `Math.Max` turns that into the first row. Setting `SelectedIndex` raises
        // `SelectedIndexChanged`, which draws the first preview.
        if (_rows.Count > 0) _list.SelectedIndex = Math.Max(0, _rows.FindIndex(r => r.emp.Id == selectedEmployeeId));
    }

    /// <summary>
    /// Uses the invariant culture so grouping is always a comma, e.g. 2500000 → "2,500,000원".
    /// </summary>
    private static string Money(decimal v) => v.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture) + "원";

    /// <summary>그 달 대장 한 줄로 합쳐진 공제를 직원별 항목으로 나눈다. 합이 공제 합계와 다르면 저장이 막힌다.</summary>
    private void SplitDeduction()
    {
        if (_list.SelectedIndex < 0) return;
        var (emp, pay) = _rows[_list.SelectedIndex];
        // If there is no payroll row for this employee and month, or its deduction is zero or
        // less, there is nothing to split.
        var row = _db.GetPayrolls(_ym).FirstOrDefault(p => p.EmployeeId == emp.Id);
        if (row == null || row.Deduction <= 0)
        {
            MessageBox.Show(this, "그 달 급여관리대장에 공제가 없습니다.", Text);
            return;
        }
        using var dialog = new DeductionItemsDialog(emp, pay.MonthText, row.Deduction,
            _db.GetDeductionItems(_ym, emp.Id), pay.Deductions.Where(x => x.Name != "공제").ToList());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // These two exception types become a message, and the displayed row stays as it was.
            // Any other exception propagates.
            _db.SaveDeductionItems(_ym, emp.Id, dialog.Items);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            MessageBox.Show(this, ex.Message, Text);
            return;
        }
        // Re-reading from the database makes the payslip show the items just saved. The `!` relies
        // on the row still producing a payslip.
        _rows[_list.SelectedIndex] = (emp, Payslip.For(_db, emp, _ym)!);
        Redraw();
    }

    private void Redraw()
    {
        if (_list.SelectedIndex < 0) return;
        var (_, pay) = _rows[_list.SelectedIndex];
        // The new image is assigned before the old one is disposed, so the picture box never holds
        // a disposed image.
        var previous = _view.Image;
        _view.Image = Payslip.Render(pay);
        previous?.Dispose();
    }

    /// <summary>
    /// Test hooks: the first flag silences only the message in `SaveAll`. The function, when set,
    /// answers in place of the print dialog.
    /// </summary>
    internal static bool SuppressMessagesForTest;
    internal static Func<PrintDocument, bool>? PrintDialogForTest;

    /// <summary>전체 서류함 저장. 전 직원 서류를 서류함에 넣고 저장한 명세서 수를 돌려준다(시험용).</summary>
    internal int SaveAll()
    {
        // Archives every listed employee with the pay already loaded; nothing is recalculated.
        foreach (var (emp, pay) in _rows)
        {
            Payslip.SaveToArchive(_db, emp, pay);
        }
        if (!SuppressMessagesForTest)
            MessageBox.Show(this, $"{_rows.Count}명 임금명세서를 보관했습니다.\n인사/급여 > [6-09 급여·세금 서류함]에서 직원·월별로 모아 볼 수 있습니다.", Text);
        return _rows.Count;
    }

    /// <summary>선택한 한 명만 서류함에 넣는다.</summary>
    private void SaveSelected()
    {
        if (_list.SelectedIndex < 0) { return; }
        var (emp, pay) = _rows[_list.SelectedIndex];
        var path = Payslip.SaveToArchive(_db, emp, pay);
        MessageBox.Show(this, $"{emp.Name} 급여·세금 서류함에 넣었습니다: {path}", Text);
    }

    /// <summary>선택한 직원의 명세서를 인쇄하고, 인쇄했으면 서류함에 넣는다.</summary>
    internal void Print()
    {
        if (_list.SelectedIndex < 0) return;
        var (emp, pay) = _rows[_list.SelectedIndex];
        using var document = new PicturePrintDocument { DocumentName = "임금명세서_" + emp.Name + "_" + _ym };
        document.DefaultPageSettings.PaperSize = PrintSupport.A4(document);
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // Both print handlers capture and share this counter.
        var page = 0;
        document.BeginPrint += (_, _) => page = 0;        // 자꾸 눌러도 2쪽이 되지 않는다.
        document.PrintPage += (_, pe) =>
        {
            pe.Graphics.PageUnit = GraphicsUnit.Pixel;
            pe.Graphics.ScaleTransform(1.0416666f, 1.0416666f);
            Payslip.Draw(pe.Graphics, pay, page++);
            // Example with two pages: the first call draws page 0 and sets `page` to 1, so more
            // pages follow; the second draws page 1, sets `page` to 2, and stops.
            pe.HasMorePages = page < Payslip.PageCount(pay);
        };
        using var dialog = PrintSupport.CreatePrintDialog(document);
        // In tests the hook answers in place of the print dialog and may set the print controller.
        if (PrintDialogForTest is { } answer ? !answer(document) : dialog.ShowDialog(this) != DialogResult.OK) { return; }
        document.Print();
        // Archiving happens only after `Print` returns without throwing.
        Payslip.SaveToArchive(_db, emp, pay);
    }

    /// <summary>화면에 표시된 직원 수(시험용).</summary>
    internal int RowCountForTest => _rows.Count;
}

/// <summary>장부 표시에 같이 쓰는 계산식 문구.</summary>
internal static class PayslipCalc
{
    /// <summary>정수면 "200", 실수면 "1.35" — 시간·일수·금액의 표시용.</summary>
    private static string M(decimal v) => v.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>시급제는 시간으로, 일당제는 일로 센다. 그 밖에는 빈 문자열.</summary>
    public static string UnitOf(Employee e) => e.PayType switch { "시급" => "시간", "일당" => "일", _ => "" };

    /// <summary>"연장근로수당 — 3.5시간 × 20,093원" — 합계가 어떻게 나왔는지 표의 한 줄에 적는다.
    /// 수량·단가가 없는 항목은 종류 이름 그대로다.</summary>
    public static string ItemLabel(PayItem i, Employee e)
    {
        // A non-blank memo is trimmed and added in parentheses after the kind.
        var label = i.Memo.Trim().Length > 0 ? i.Kind + " (" + i.Memo.Trim() + ")" : i.Kind;
        if (i.Quantity > 0 && i.UnitPrice > 0)
        {
            // Kinds whose names contain these words are always counted in hours, even for daily
            // pay. Otherwise the pay type's unit is used, which is empty for other pay types.
            var unit = i.Kind.Contains("시간") || i.Kind.Contains("연장") || i.Kind.Contains("야간") || i.Kind.Contains("휴일")
                ? "시간" : UnitOf(e);
            label += $" — {M(i.Quantity)}{unit} × {M(i.UnitPrice)}원";
        }
        return label;
    }

    /// <summary>기본급. 시급·일당제는 단가 × 수량을 적는다 — 나중에 시간·일수가 바뀌어도 왜 이 금액인지 남는다.</summary>
    public static string BaseLabel(decimal basePay, Employee e)
    {
        var unit = UnitOf(e);
        // This also covers the case where no unit applies, and it avoids dividing by a zero base
        // pay.
        if (unit.Length == 0 || e.BasePay <= 0 || basePay <= 0) { return "기본급"; }
        // Example: hourly `BasePay` 10,000 and basePay 1,755,000 give q = 175.5, shown as "×
        // 175.5시간". If q has more than two decimals, such as 100.0005, the shorter "기준" form is
        // used instead.
        var q = basePay / e.BasePay;
        return decimal.Round(q, 2) == q
            ? $"기본급 — {e.PayType} {M(e.BasePay)}원 × {M(q)}{unit}"
            : $"기본급 ({e.PayType} {M(e.BasePay)}원 기준)";
    }
}

/// <summary>
/// "공제 항목 나누기" — 대장에 합쳐 저장된 공제액 총계를 직원별 항목(4대보험·소득세…)으로 나눈다.
/// 항목 합이 대장의 공제 합계와 맞아야 저장된다. 금액은 바꾸지 않고 어느 항목으로 배정할지만 돕는다.
/// </summary>
internal sealed class DeductionItemsDialog : FitDialogForm
{
    /// <summary>
    /// `Items` stays empty unless the user saves. An empty list with OK means keep a single
    /// deduction line.
    /// </summary>
    internal List<(string Name, decimal Amount)> Items { get; private set; } = [];
    private readonly decimal _target;
    private readonly DataGridView _grid = UiHelpers.Grid("PayslipDeductionItems");
    private readonly Label _sum = new() { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(8, 6, 0, 0) };

    public DeductionItemsDialog(Employee e, string monthText, decimal target,
        IReadOnlyList<(string Name, decimal Amount)> current, IReadOnlyList<(string Name, decimal Amount)> suggest)
    {
        _target = target;
        Text = $"{e.Name} {monthText} 공제 항목 나누기 — 합계 {target:#,##0}원";
        Size = new Size(560, 480);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;

        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "공제 항목", Width = 260 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Amount", HeaderText = "금액", Width = 140,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = true;
        // Saved items take priority; the suggestions fill the grid only when nothing is saved.
        // Amounts are shown with commas, which `TryCollect` removes again.
        foreach (var (name, amount) in current.Count > 0 ? current : suggest)
            _grid.Rows.Add(name, amount.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture));
        // The total is refreshed after each cell edit.
        _grid.CellEndEdit += (_, _) => UpdateSum();

        var note = new Label
        {
            Dock = DockStyle.Top, Height = 44, Padding = new Padding(8),
            Text = "급여관리대장에서 손으로 수정한 공제를 항목별로 나눕니다. 항목 합이 공제 합계와 같아야 저장되고, 금액 자체는 바뀌지 않습니다.",
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var ok = UiHelpers.PrimaryButton("저장");
        ok.Click += (_, _) =>
        {
            if (TryCollect(out var items, out var why))
            {
                Items = items;
                DialogResult = DialogResult.OK;
                Close();
            }
            else
                MessageBox.Show(this, why, Text);
        };
        var clear = UiHelpers.SoftButton("나누지 않기(한 줄)");
        clear.AutoSize = true;
        // Returns OK with no items, skipping validation.
        clear.Click += (_, _) => { Items = []; DialogResult = DialogResult.OK; Close(); };   // 빈 목록 = 항목 없이 공제 한 줄
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => Close();
        buttons.Controls.AddRange([ok, clear, cancel]);

        Controls.Add(_grid);
        Controls.Add(note);
        Controls.Add(_sum);
        Controls.Add(buttons);
        UpdateSum();
    }

    private void UpdateSum()
    {
        // When validation fails, `items` holds only the rows before the first bad row. Otherwise
        // it holds all rows, even if the total is off.
        TryCollect(out var items, out _);
        var sum = items.Sum(i => i.Amount);
        _sum.Text = $"항목 합 {sum:#,##0}원 / 공제 합계 {_target:#,##0}원" +
                    (sum == _target ? " ✔" : $" — {Math.Abs(_target - sum):#,##0}원 {(sum < _target ? "모자람" : "넘침")}");
        _sum.ForeColor = sum == _target ? Color.SeaGreen : Color.Firebrick;
    }

    /// <summary>표의 항목·금액을 모은다. 금액이 숫자가 아니거나 0 이하, 이름이 비었거나 합이 공제 합계와 다르면 막는다.</summary>
    internal bool TryCollect(out List<(string Name, decimal Amount)> items, out string why)
    {
        items = [];
        why = "";
        foreach (DataGridViewRow r in _grid.Rows)
        {
            // Skips the grid's empty placeholder row for new entries.
            if (r.IsNewRow) continue;
            var name = (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim();
            var a = (Convert.ToString(r.Cells["Amount"].Value) ?? "").Replace(",", "").Trim();
            // Rows with both cells blank are ignored, not rejected.
            if (name.Length == 0 && a.Length == 0) continue;
            // The amount is checked before the name, so a named row with a blank amount gets the
            // number message.
            if (!decimal.TryParse(a, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            {
                why = $"'{name}' 금액을 숫자로 입력하세요.";
                return false;
            }
            if (name.Length == 0)
            {
                why = "공제 항목 이름을 입력하세요.";
                return false;
            }
            items.Add((name, amount));
        }
        // The totals must match exactly as decimals; there is no rounding tolerance.
        if (items.Sum(i => i.Amount) != _target)
        {
            why = $"항목 합이 공제 합계 {_target:#,##0}원과 같아야 합니다.";
            return false;
        }
        return true;
    }
}
