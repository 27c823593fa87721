/*
 * Dialog for entering a physically counted quantity against the book stock. As the number changes,
 * it shows the signed difference from the book. On save it exposes that difference through
 * Difference; on cancel Difference stays 0.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed class StockCountDialog : FitDialogForm
{
    /// <summary>
    /// Counted minus book, set only by Save.
    /// </summary>
    public decimal Difference { get; private set; }

    private readonly decimal _onHand;
    private readonly NumericUpDown _counted;
    private readonly Label _diff;

    public StockCountDialog(string productName, string unit, decimal onHand)
    {
        _counted = new NumericUpDown
        {
            Width = 140,
            DecimalPlaces = 2,
            Minimum = -1000000,
            Maximum = 1000000,
            Font = new Font("맑은 고딕", 12, FontStyle.Bold)
        };
        _counted.TextAlign = HorizontalAlignment.Right;
        _diff = new StandardIconLabel
        {
            AutoSize = true,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            Margin = new Padding(8, 8, 0, 0)
        };
        _onHand = onHand;
        // NumericUpDown rejects values outside ±1,000,000, so the start value is clamped. The
        // difference still uses the unclamped _onHand, so a book outside that range opens with a
        // nonzero difference.
        _counted.Value = Math.Max(_counted.Minimum, Math.Min(_counted.Maximum, onHand));

        Text = "재고 조정";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(430, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);
        // A blank unit falls back to "개".
        var u = unit.Trim().Length > 0 ? unit.Trim() : "개";

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(18)
        };
        // Four auto-sized rows for the name, book stock, count row and hint, plus one filling row
        // for the buttons.
        for (var i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        layout.Controls.Add(new StandardIconLabel
        {
            Text = productName,
            AutoSize = true,
            Font = new Font("맑은 고딕", 13, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong
        }, 0, 0);
        layout.Controls.Add(new StandardIconLabel
        {
            Text = $"장부상 재고 {onHand:#,0.##} {u}",
            AutoSize = true,
            ForeColor = UiTheme.TextMuted,
            Margin = new Padding(2, 2, 0, 12)
        }, 0, 1);

        // 숫자 칸 + 단위 + 차이 표시
        var countRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false
        };
        countRow.Controls.Add(new StandardIconLabel
            { Text = "현재 잔여 수량:", AutoSize = true, Font = UiHelpers.HeaderFont, Margin = new Padding(0, 9, 6, 0) });
        countRow.Controls.Add(_counted);
        countRow.Controls.Add(new StandardIconLabel
            { Text = u, AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(4, 9, 0, 0) });
        countRow.Controls.Add(_diff);
        layout.Controls.Add(countRow, 0, 2);

        layout.Controls.Add(new StandardIconLabel
        {
            Text = "세어 본 수량을 그대로 입력하세요. 차이만큼만 '실사' 조정으로 기록되고,\n매입·매출 기록은 손대지 않습니다.",
            AutoSize = true,
            ForeColor = UiTheme.TextMuted,
            Margin = new Padding(2, 12, 0, 12)
        }, 0, 3);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        // The RightToLeft flow places Save at the far right with Cancel to its left.
        var save = UiHelpers.SoftButton("저장");
        save.Click += (_, _) => Save();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Margin = new Padding(6, 0, 6, 0);
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);
        layout.Controls.Add(actions, 0, 4);

        // Enter saves and Esc cancels.
        AcceptButton = save;
        CancelButton = cancel;
        _counted.ValueChanged += (_, _) => UpdateDiff();
        // Focuses the number and selects its text, so typing replaces the prefilled book quantity.
        Shown += (_, _) =>
        {
            _counted.Focus();
            _counted.Select(0, _counted.Text.Length);
        };
        // Shows the initial state, "(장부와 같음)" unless the book value was clamped.
        UpdateDiff();
    }

    private void UpdateDiff()
    {
        var diff = _counted.Value - _onHand;
        // The format forces a sign. With book 10 and counted 7.5, it shows "(-2.5)" in red; a
        // positive difference shows in blue.
        _diff.Text = diff == 0 ? "(장부와 같음)" : $"({diff:+#,0.##;-#,0.##})";
        _diff.ForeColor = diff == 0 ? UiTheme.TextSecondary
            : diff < 0 ? Color.FromArgb(185, 28, 28) : Color.FromArgb(30, 64, 175);
    }

    private void Save()
    {
        // Stored as the difference, so the caller records only the adjustment and not the count
        // itself.
        Difference = _counted.Value - _onHand;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Test hooks that drive the same path as the input and the Save button.
    /// </summary>
    internal void SetCountedForTest(decimal value) { _counted.Value = value; }
    internal void SaveForTest() { Save(); }

    /// <summary>
    /// Reason label for the adjustment, matching the wording in the hint text.
    /// </summary>
    public const string Reason = "실사";
}
