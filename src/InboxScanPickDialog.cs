/*
 * A modal dialog lists the given scans, one grid row per item in pool order, and reports which one
 * was picked and how it is to be used. Pick maps the grid's current row index straight back into
 * the pool, so grid rows and pool items must stay in the same order. Callers read Selected and
 * Mode after the dialog returns OK. LinesOf parses a scan's stored result and is used here for the
 * line count.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 받은 사진(수신 매출 건) 고르기 — [열기]는 그 건을 새로 열고, 표에 이미 줄이 있으면 고른 건의
/// 줄을 [아래에 붙이기]·[위에 붙이기]로 지금 전표에 잇는다.
/// </summary>
internal sealed class InboxScanPickDialog : Form
{
    /// <summary>
    /// Open starts a new slip from the scan; AppendBottom and AppendTop add its lines after or
    /// before the current rows.
    /// </summary>
    internal enum PickMode { Open, AppendBottom, AppendTop }

    private readonly List<AutoScanItem> _pool;
    private readonly DataGridView _grid = UiHelpers.Grid();

    internal AutoScanItem? Selected { get; private set; }
    internal PickMode Mode { get; private set; }

    internal InboxScanPickDialog(List<AutoScanItem> pool, bool hasRows)
    {
        _pool = pool;
        Text = "수신사진 — 처리할 건 고르기";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 460);
        MinimumSize = new Size(560, 320);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        _grid.Columns.Add("When", "받은 때");
        _grid.Columns.Add("Partner", "거래처");
        _grid.Columns.Add("Lines", "품목");
        _grid.Columns.Add("Amount", "금액");
        _grid.Columns.Add("Source", "받은 곳");
        _grid.Columns["When"].FillWeight = 70;
        _grid.Columns["Lines"].FillWeight = 45;
        _grid.Columns["Amount"].FillWeight = 60;
        _grid.Columns["Amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // Sorting is off so that row index i keeps matching _pool[i].
        foreach (DataGridViewColumn column in _grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        // A blank partner shows a placeholder, and a waiting ("대기") scan shows "인식 전" instead of a
        // line count.
        foreach (var scan in pool)
            _grid.Rows.Add(scan.ScannedAt.ToString("MM-dd HH:mm"),
                scan.PartnerName.Trim().Length > 0 ? scan.PartnerName : "(거래처 못 읽음)",
                scan.Status == "대기" ? "인식 전" : $"{LinesOf(scan).Count}줄",
                UiHelpers.Money(scan.TotalAmount),
                scan.Memo);
        // Header double-clicks have row index -1 and are ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Pick(PickMode.Open); };

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 10) };
        var open = UiHelpers.PrimaryButton("열기");
        var below = UiHelpers.OutlineButton("아래에 붙이기");
        var above = UiHelpers.OutlineButton("위에 붙이기");
        var cancel = UiHelpers.OutlineButton("취소");
        // Appending needs rows to append to; with an empty slip only [열기] makes sense.
        below.Enabled = above.Enabled = hasRows;
        open.Click += (_, _) => Pick(PickMode.Open);
        below.Click += (_, _) => Pick(PickMode.AppendBottom);
        above.Click += (_, _) => Pick(PickMode.AppendTop);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        // The panel flows right to left, so cancel sits at the far right, then open, then above,
        // with below at the left.
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(open);
        bottom.Controls.Add(above);
        bottom.Controls.Add(below);

        Controls.Add(_grid);
        Controls.Add(bottom);
        AcceptButton = open;
        CancelButton = cancel;
    }

    private void Pick(PickMode mode)
    {
        int index = _grid.CurrentRow?.Index ?? -1;
        // With no current row, or a row outside the pool, nothing is picked and the dialog stays
        // open.
        if (index < 0 || index >= _pool.Count) return;
        Selected = _pool[index];
        Mode = mode;
        // Setting DialogResult closes the modal dialog.
        DialogResult = DialogResult.OK;
    }

    /// <summary>건에 저장된 인식 결과의 품목 줄(인식 전·읽을 수 없는 결과면 빈 목록).</summary>
    internal static List<GeminiScanLine> LinesOf(AutoScanItem scan)
    {
        if (string.IsNullOrWhiteSpace(scan.ResultJson)) return new List<GeminiScanLine>();
        try
        {
            // Property names match regardless of case. A null result or null Items gives an empty
            // list, and malformed JSON is caught below.
            var result = JsonSerializer.Deserialize<GeminiScanResult>(scan.ResultJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return result?.Items ?? new List<GeminiScanLine>();
        }
        catch (JsonException) { return new List<GeminiScanLine>(); }
    }
}
