/*
 * Shows a modal dialog that edits one employee's three insurance flags and optional pension base.
 * It returns a new PayrollEmpInsurance on save, or null otherwise. The check boxes and base field
 * start from cur. When a suggest callback is given, a calculate button and a wrapping note label
 * are added, the form grows taller and the save and cancel buttons move down. The pension check
 * box enables or disables both the base field and the button.
 */
namespace JalvaTec;

/// <summary>
/// 4대보험 opt-out dialog for one employee. When a suggestion callback is given,
/// a button fills the 연금 base field from earlier recorded pay and shows the
/// reason text below it.
/// </summary>
internal static class PayrollEmpInsuranceDialog
{
    public static PayrollEmpInsurance? Show(IWin32Window? owner, string name,
        PayrollEmpInsurance cur, Func<(decimal? Value, string Reason)>? suggest = null)
    {
        using var form = new FitDialogForm
        {
            Text = "4대보험 — " + name,
            ClientSize = new Size(420, suggest is null ? 214 : 252),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            Font = UiHelpers.BaseFont,
            BackColor = Color.White,
        };

        var pen = new CheckBox { Text = "국민연금", AutoSize = true, Checked = cur.Pension, Location = new Point(18, 18) };
        var hea = new CheckBox { Text = "건강보험(장기요양 포함)", AutoSize = true, Checked = cur.Health, Location = new Point(18, 46) };
        var emp = new CheckBox { Text = "고용보험", AutoSize = true, Checked = cur.Employment, Location = new Point(18, 74) };
        var pLabel = new Label { Text = "연금 기준소득월액", AutoSize = true, Location = new Point(18, 112) };
        var pbase = new TextBox { Width = 120, Location = new Point(140, 108), TextAlign = HorizontalAlignment.Right };
        // A missing or non-positive base shows as a blank field, which on save becomes null.
        pbase.Text = cur.PensionBase is { } b && b > 0 ? UiHelpers.Money(b) : "";
        var pHint = new Label { Text = "비우면 그달 월급으로 계산", AutoSize = true,
            ForeColor = UiTheme.TextMuted, Location = new Point(140, 134) };
        new HelpTip().SetToolTip(pbase, "국민연금공단이 정한 금액(고지서·EDI) — 해마다 7월에 바뀝니다");

        int y = 166;
        Button? calc = null;
        Label? calcNote = null;
        if (suggest is not null)
        {
            calc = UiHelpers.OutlineButton("작년 급여로 계산");
            calc.Location = new Point(268, 106);
            calcNote = new Label { AutoSize = true, ForeColor = UiTheme.TextMuted,
                Location = new Point(18, 160), MaximumSize = new Size(390, 0) };
            calc.Click += (_, _) =>
            {
                var (value, reason) = suggest();
                // If the suggestion is null or not positive, the field keeps its text but the
                // reason is still shown.
                if (value is { } v && v > 0)
                {
                    // Checking pension first re-enables the base field through the CheckedChanged
                    // handler.
                    pen.Checked = true;
                    pbase.Text = UiHelpers.Money(v);
                }
                calcNote.Text = reason;
            };
            y = 204;
        }

        pen.CheckedChanged += (_, _) =>
        {
            pbase.Enabled = pen.Checked;
            if (calc is not null) calc.Enabled = pen.Checked;
        };
        // CheckedChanged fires only on later changes, so the enabled state is set once here for
        // the starting value.
        pbase.Enabled = pen.Checked;
        if (calc is not null) calc.Enabled = pen.Checked;

        var ok = UiHelpers.PrimaryButton("저장");
        ok.Location = new Point(216, y);
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Location = new Point(320, y);
        PayrollEmpInsurance? result = null;
        ok.Click += (_, _) =>
        {
            // Only digits are kept, so formatted text such as 2,500,000 parses as 2500000.
            var digits = new string(pbase.Text.Where(char.IsDigit).ToArray());
            var pv = digits.Length > 0
                && decimal.TryParse(digits, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var dv) && dv > 0
                ? dv : (decimal?)null;
            // The parsed base is stored even when pension is unchecked.
            result = new PayrollEmpInsurance(pen.Checked, hea.Checked, emp.Checked, pv);
            form.DialogResult = DialogResult.OK;
        };
        cancel.Click += (_, _) => form.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange(new Control[] { pen, hea, emp, pLabel, pbase, pHint, ok, cancel });
        if (calc is not null) form.Controls.AddRange(new Control[] { calc, calcNote! });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Only the save handler sets result, so closing the window any other way returns null.
        return form.ShowDialog(owner) == DialogResult.OK ? result : null;
    }
}
