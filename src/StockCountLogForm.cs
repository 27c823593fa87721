/*
 * Read-only window listing stock-count entries for a date range and optional product text.
 * LoadRows asks AppDb for StockCountEntry rows and fills the grid with numbered lines, formatted
 * quantities and a colour-coded difference. It also writes a summary count to the status bar. It
 * loads once on open and again on the search button or Enter, and the grid can be exported to CSV.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed class StockCountLogForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly TextBox _search = new() { Width = 160 };
    /// <summary>
    /// Internal so tests can read the filled rows.
    /// </summary>
    internal readonly DataGridView Grid = UiHelpers.Grid();
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(8, 0, 0, 0)
    };

    public StockCountLogForm(AppDb db)
    {
        _db = db;
        Text = "재고 실사 기록";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 600);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("맑은 고딕", 10);
        // Defaults to the last three months up to today.
        _from.Value = DateTime.Today.AddMonths(-3);
        _to.Value = DateTime.Today;

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(8, 6, 8, 4)
        };
        Label L(string t) => new() { Text = t, AutoSize = true, Margin = new Padding(8, 7, 4, 0) };
        var go = UiHelpers.OutlineButton("조회");
        go.AutoSize = true;
        go.Click += (_, _) => LoadRows();
        // Enter runs the search; SuppressKeyPress stops the key from reaching the text box.
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                LoadRows();
            }
        };
        top.Controls.AddRange(new Control[] { L("기간"), _from, L("~"), _to, L("품목"), _search, go });

        Grid.Dock = DockStyle.Fill;
        Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // Each tuple gives the column name, header, width and whether to right-align; numeric
        // columns align right.
        foreach (var (name, header, width, right) in new[]
        {
            ("No", "순번", 50, true), ("At", "실사 일시", 140, false), ("Name", "품목명", 200, false),
            ("Spec", "규격", 90, false), ("Book", "장부 수량", 90, true), ("Counted", "실사 수량", 90, true),
            ("Diff", "차이", 80, true), ("Pc", "PC", 110, false)
        })
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width };
            if (right) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns.Add(col);
        }

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 6, 8, 6)
        };
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => Close();
        var excel = UiHelpers.OutlineButton("엑셀");
        excel.Click += (_, _) => UiHelpers.ExportGridToCsv(this, Grid, "재고실사기록");
        bottom.Controls.AddRange(new Control[] { close, excel });

        // Docking lays out the last-added controls first, so bottom, top and status claim their
        // edges and Grid fills what remains.
        Controls.Add(Grid);
        Controls.Add(_status);
        Controls.Add(top);
        Controls.Add(bottom);
        CancelButton = close;
        LoadRows();
    }

    internal void LoadRows()
    {
        // The search text is trimmed before being passed as the product filter.
        var rows = _db.GetStockCounts(_from.Value, _to.Value, _search.Text.Trim());
        Grid.Rows.Clear();
        var no = 0;
        foreach (var r in rows)
        {
            // No restarts at 1 on each load. A zero difference shows "일치", and other values get a
            // forced sign.
            var i = Grid.Rows.Add(++no, r.At.ToString("yyyy-MM-dd HH:mm"), r.ProductName, r.Spec,
                r.Book.ToString("#,0.##"), r.Counted.ToString("#,0.##"),
                r.Diff == 0 ? "일치" : r.Diff.ToString("+#,0.##;-#,0.##"), r.Pc);
            // Green for equal, red for a shortage, blue for a surplus, looked up by column name.
            Grid.Rows[i].Cells["Diff"].Style.ForeColor =
                r.Diff == 0 ? Color.SeaGreen : r.Diff < 0 ? Color.Firebrick : Color.RoyalBlue;
        }
        // The two totals always add up to rows.Count, since each row is either zero or nonzero.
        _status.Text = rows.Count == 0 ? "이 기간에 실사 기록이 없습니다."
            : $"실사 {rows.Count}줄 · 차이 있음 {rows.Count(r => r.Diff != 0)}줄 · 일치 {rows.Count(r => r.Diff == 0)}줄";
    }
}

/// <summary>
/// One count record, holding the book quantity and the counted quantity at time At.
/// </summary>
internal sealed record StockCountEntry(long Id, DateTime At, long ProductId, string ProductName, string Spec, decimal Book, decimal Counted, string Pc)
{
    /// <summary>
    /// Derived, not stored: with book 12 and counted 10, Diff is -2.
    /// </summary>
    public decimal Diff => Counted - Book;
}
