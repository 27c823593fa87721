/*
 * Shows the non-dismissed hits in a read-only grid, one row per business number, loaded once when
 * the dialog opens, and lets the user hide all of them at once.
 */
namespace JalvaTec;

internal sealed class BizWatchForm : FitDialogForm
{
    private readonly List<BizWatch.Hit> _hits;
    internal readonly DataGridView Grid = UiHelpers.Grid();

    public BizWatchForm(AppDb db)
    {
        Text = "거래처 휴·폐업";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 420);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("맑은 고딕", 9.5f);
        _hits = BizWatch.Hits(db);
        var grid = Grid;
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Columns.Add("Name", "거래처"); grid.Columns.Add("BizNo", "사업자번호");
        grid.Columns.Add("State", "상태"); grid.Columns.Add("Closed", "폐업일");
        grid.Columns.Add("Since", "인지일"); grid.Columns.Add("Balance", "잔액");
        var widths = new[] { 220, 110, 60, 100, 100, 110 };
        for (int i = 0; i < widths.Length; i++) grid.Columns[i].Width = widths[i];
        grid.Columns["Balance"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        foreach (var h in _hits)
        {
            var n = h.Status.BizNo;
            // Assumes a ten-digit number, as RunAsync queries, and splits it 3-2-5, e.g.
            // 1234567890 becomes 123-45-67890.
            int r = grid.Rows.Add(h.Names, $"{n[..3]}-{n.Substring(3, 2)}-{n[5..]}", h.Label,
                h.ClosedText, h.Status.Since, h.Balance == 0 ? "" : UiHelpers.Money(h.Balance));
            if (h.Balance != 0) grid.Rows[r].Cells["Balance"].Style.ForeColor = Color.FromArgb(185, 28, 28);
        }

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 6, 8, 6)
        };
        var dismiss = UiHelpers.SoftButton("알림 그만 보기");
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        // Dismisses every listed number, not only selected rows, then closes with DialogResult.OK.
        dismiss.Click += (_, _) => { BizWatch.Dismiss(db, _hits.Select(h => h.Status.BizNo)); DialogResult = DialogResult.OK; Close(); };
        // With right-to-left flow, close is added first and so sits at the far right.
        bottom.Controls.Add(close); bottom.Controls.Add(dismiss);
        // The filling grid is added before the top and bottom docked controls so it takes only the
        // space they leave.
        Controls.Add(Grid);
        var note = new Label
        {
            Dock = DockStyle.Top, Height = 28, Padding = new Padding(10, 7, 10, 0),
            ForeColor = UiTheme.TextSecondary, Text = "국세청 상태조회 결과 · 일주일에 한 번 확인"
        };
        Controls.Add(note); Controls.Add(bottom);
        // Esc triggers the close button.
        CancelButton = close;
    }
}
