/*
 * Shows a modal dialog that turns one withdrawal row into an expense choice made of a category, a
 * place of use and a payment method. Build fills the two editable combos from the database and
 * seeds their text from a guess computed on a copy of the row. It also returns a closure that
 * reads the live controls later. Show runs the dialog and calls that closure only on OK, while
 * BuildForTest hands back the unshown form with the same closure. The OK button refuses to close
 * while the category is blank.
 */
namespace JalvaTec;

/// <summary>[지출로]: 이 출금의 분류·사용처·결제수단을 고르게 한다.</summary>
internal static class MoneyExpensePicker
{
    public static MoneyExpensePick Show(IWin32Window owner, AppDb db, MoneyHelperRow row)
    {
        using Form form = Build(db, row, out var result);
        // The closure runs here, before the using declaration disposes the form at method exit, so
        // the controls' text is still readable; cancel or the close box yields null.
        return form.ShowDialog(owner) == DialogResult.OK ? result() : null;
    }

    /// <summary>자동 테스트용.</summary>
    internal static Form BuildForTest(AppDb db, MoneyHelperRow row,
        out Func<MoneyExpensePick> result)
        => Build(db, row, out result);

    /// <summary>
    /// The result closure captures the controls themselves, not their values, so it reflects
    /// whatever the user typed at the moment it is called.
    /// </summary>
    private static Form Build(AppDb db, MoneyHelperRow row, out Func<MoneyExpensePick> result)
    {
        var f = new Form
        {
            Text = "지출로 기록", StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(460, 300), FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowIcon = false,
            ShowInTaskbar = false, Font = UiHelpers.BaseFont, BackColor = Color.White
        };

        var top = new Panel { Dock = DockStyle.Top, Height = 72 };
        top.Controls.Add(new Label
        {
            AutoSize = true, Location = new Point(22, 12), ForeColor = UiTheme.TextMuted,
            Text = row.ActualDate.ToString("M/d") + " 출금"
                + (row.Who.Length > 0 ? " · " + row.Who : "")
        });
        top.Controls.Add(new Label
        {
            AutoSize = true, Location = new Point(20, 32),
            Font = new Font("맑은 고딕", 16f, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary, Text = UiHelpers.Money(row.Amount) + "원"
        });
        top.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiTheme.BorderLight });

        // Shared styling for all three combos; the style argument also decides whether
        // autocomplete is switched on.
        ComboBox Combo(int width, ComboBoxStyle style)
        {
            var c = new ComboBox
            {
                Width = width, DropDownStyle = style,
                Font = new Font("맑은 고딕", 10.5f),
                Margin = new Padding(0, 3, 0, 5)
            };
            // 분류·사용처는 자동완성(타이핑 추천 + 덧붙이기).
            c.AutoCompleteMode = style == ComboBoxStyle.DropDown
                ? AutoCompleteMode.SuggestAppend : AutoCompleteMode.None;
            c.AutoCompleteSource = style == ComboBoxStyle.DropDown
                ? AutoCompleteSource.ListItems : AutoCompleteSource.None;
            return c;
        }

        Label Head(string t) => new()
        {
            Text = t, AutoSize = true, Margin = new Padding(0, 9, 0, 0),
            ForeColor = UiTheme.TextSecondary
        };

        var category = Combo(320, ComboBoxStyle.DropDown);
        category.Items.AddRange(ExpenseLists.CategoryItems(db, "비용").ToArray());

        var where = Combo(320, ComboBoxStyle.DropDown);
        where.Items.AddRange(ExpenseLists.PartnerItems(db, "비용").ToArray());

        var method = Combo(140, ComboBoxStyle.DropDownList);
        method.Items.AddRange(MoneyHelper.ExpenseMethods);
        // A DropDownList can only show one of its items, so a method outside ExpenseMethods falls
        // back to 계좌이체.
        method.SelectedItem = MoneyHelper.ExpenseMethods.Contains(row.Method)
            ? row.Method : "계좌이체";

        // 추천값.
        var guess = new MoneyHelperRow
        {
            Raw = row.Raw, Who = row.Who, Amount = row.Amount,
            ExpenseCategory = row.ExpenseCategory, ExpenseWhere = row.ExpenseWhere,
            Method = row.Method
        };
        // GuessExpense writes into the copy built above, leaving row itself unchanged; the guessed
        // texts need not match any list item, since both combos accept free text.
        MoneyHelper.GuessExpense(MoneyHelper.NewContext(db, DateTime.Today), guess);
        category.Text = guess.ExpenseCategory;
        where.Text = guess.ExpenseWhere;

        // The label column is fixed at 64 px and the inputs fill the rest; row 3 holds the note
        // spanning both columns.
        var form1 = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4,
            Padding = new Padding(22, 12, 22, 0)
        };
        form1.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
        form1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        form1.Controls.Add(Head("분류"), 0, 0);
        form1.Controls.Add(category, 1, 0);
        form1.Controls.Add(Head("사용처"), 0, 1);
        form1.Controls.Add(where, 1, 1);
        form1.Controls.Add(Head("결제"), 0, 2);
        form1.Controls.Add(method, 1, 2);
        var note = new Label
        {
            AutoSize = true, ForeColor = UiTheme.TextMuted,
            Margin = new Padding(0, 10, 0, 0),
            Text = "[장부에 기록]을 누르면 비용 관리에 들어갑니다."
        };
        form1.Controls.Add(note, 0, 3);
        form1.SetColumnSpan(note, 2);

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 60,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(18, 12, 18, 0), WrapContents = false,
            BackColor = UiTheme.PanelBg
        };
        var ok = UiHelpers.PrimaryButton("지출로");
        var cancel = UiHelpers.OutlineButton("취소");
        foreach (Control b in new Control[] { ok, cancel })
        {
            b.AutoSize = false;
            // OK gets 120 px and cancel 90 px, both 36 px high.
            b.Size = new Size(b == ok ? 120 : 90, 36);
            b.Margin = new Padding(8, 0, 0, 0);
        }
        // With RightToLeft flow, OK (added first) sits at the right edge and cancel to its left.
        bottom.Controls.AddRange(new Control[] { ok, cancel });

        ok.Click += (_, _) =>
        {
            // A category of only spaces counts as empty: the dialog stays open and focus returns
            // to the category box.
            if (category.Text.Trim().Length == 0)
            {
                MessageBox.Show(f, "분류를 선택해 주세요.", f.Text);
                category.Focus();
                return;
            }
            f.DialogResult = DialogResult.OK;
        };
        cancel.Click += (_, _) => f.DialogResult = DialogResult.Cancel;
        // Enter goes through the same blank-category check; Escape cancels.
        f.AcceptButton = ok;
        f.CancelButton = cancel;

        // The Fill panel is added first so the top and bottom panels, docked earlier by WinForms,
        // claim their edges before it takes the space left.
        f.Controls.Add(form1);
        f.Controls.Add(top);
        f.Controls.Add(bottom);
        f.Shown += (_, _) => category.Focus();

        // Category and place are trimmed; place may be empty, and a missing method selection falls
        // back to 계좌이체.
        result = () => category.Text.Trim().Length == 0
            ? null
            : new MoneyExpensePick(category.Text.Trim(), where.Text.Trim(),
                (method.SelectedItem as string) ?? "계좌이체");
        return f;
    }
}
