/*
 * Form for editing one fixed expense: OnOk checks the name and amount, builds a FixedExpense into
 * Result with the kept _id, and closes with OK, while OnCancel closes with Cancel. Result is
 * assigned only on that OK path.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using static JalvaTec.UiTheme;

namespace JalvaTec;

internal sealed class FixedExpenseDialog : Form
{
    private readonly TextBox _name, _start, _end, _amount, _memo;
    private readonly ComboBox _cat;
    private readonly NumericUpDown _day;
    private readonly CheckBox _active;
    private readonly long _id;

    public FixedExpense Result { get; private set; } = null!;

    private static void AddRow(string label, Control c, ref GridHolder holder)
    {
        holder.grid.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) });
        holder.grid.Controls.Add(c);
    }

    private void OnOk(object? sender, EventArgs e)
    {
        // Strips thousands commas and the 원 suffix, so "12,000원" parses as 12000 under the
        // invariant culture.
        var raw = _amount.Text.Replace(",", "").Replace("원", "").Trim();
        // Blank names, unparsable amounts and amounts of zero or less are refused.
        if (_name.Text.Trim().Length == 0 || !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var amt) || amt <= 0)
        {
            MessageBox.Show(this, "이름과 금액을 넣어 주세요.", Text);
            // Returning without setting DialogResult keeps the dialog open for correction.
            return;
        }
        Result = new FixedExpense(_id, _name.Text.Trim(), _cat.Text.Trim(), amt, (int)_day.Value,
            _start.Text.Trim(), _end.Text.Trim(), _active.Checked, _memo.Text.Trim());
        DialogResult = DialogResult.OK;
    }

    private void OnCancel(object? sender, EventArgs e) => DialogResult = DialogResult.Cancel;

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct GridHolder
    {
        public TableLayoutPanel grid;
    }
}
