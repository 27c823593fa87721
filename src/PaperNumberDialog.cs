/*
 * Lets the user confirm or change the book, sheet and serial numbers printed on a paper tax
 * invoice just before it is issued. Value starts as the number passed in and is replaced only by
 * the accept button, so cancelling returns the original number.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 종이 세금계산서 책번호·일련번호를 발급 직전에 확인·수정하는 창.
/// </summary>
internal sealed class PaperNumberDialog : FitDialogForm
{
    /// <summary>
    /// Book numbers range over 1–9999 and sheet numbers over 1–999. The constructor clamps the
    /// starting values into these ranges.
    /// </summary>
    private readonly NumericUpDown _book = new() { Minimum = 1, Maximum = 9999, Width = 80 };
    private readonly NumericUpDown _sheet = new() { Minimum = 1, Maximum = 999, Width = 70 };
    private readonly TextBox _serial = new() { Width = 140 };

    /// <summary>확인 후 인쇄에 쓸 번호. 취소하면 처음 번호 그대로.</summary>
    public PaperInvoice.No Value { get; private set; }

    public PaperNumberDialog(PaperInvoice.No start, string who)
    {
        Value = start;
        Text = "종이 세금계산서 — 책번호·일련번호";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(520, 260);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        var outer = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(16),
        };
        outer.Controls.Add(new StandardIconLabel
        {
            Text = who + "\n종이 양식 오른쪽 위에 찍힐 번호입니다. 손으로 쓰는 세금계산서 책과 맞추려면 고쳐 주세요.",
            AutoSize = true,
            MaximumSize = new Size(470, 0),
        });

        var numbers = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 10, 0, 10) };
        // NumericUpDown throws when Value is set outside Minimum–Maximum, so out-of-range numbers
        // are clamped first. For example, a sheet of 0 is shown as 1 and a book of 12000 as 9999.
        _book.Value = Math.Clamp(start.Book, 1, 9999);
        _sheet.Value = Math.Clamp(start.Sheet, 1, 999);
        _serial.Text = start.Serial;
        numbers.Controls.Add(new StandardIconLabel { Text = "책번호", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        numbers.Controls.Add(_book);
        numbers.Controls.Add(new StandardIconLabel { Text = "권", AutoSize = true, Padding = new Padding(2, 6, 8, 0) });
        numbers.Controls.Add(_sheet);
        numbers.Controls.Add(new StandardIconLabel { Text = "호   일련번호", AutoSize = true, Padding = new Padding(2, 6, 4, 0) });
        numbers.Controls.Add(_serial);
        outer.Controls.Add(numbers);

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var accept = UiHelpers.PrimaryButton("🖨 이 번호로 발급");
        accept.Click += (_, _) =>
        {
            // A blank or whitespace-only serial keeps start.Serial. A typed serial is stored
            // trimmed.
            Value = new PaperInvoice.No(
                (int)_book.Value,
                (int)_sheet.Value,
                _serial.Text.Trim().Length > 0 ? _serial.Text.Trim() : start.Serial);
            DialogResult = DialogResult.OK;
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        buttons.Controls.AddRange([accept, cancel]);
        outer.Controls.Add(buttons);
        Controls.Add(outer);
        // Pressing Enter runs the same handler as the accept button.
        AcceptButton = accept;
        CancelButton = cancel;
        DialogFit.Apply(this);
    }
}
