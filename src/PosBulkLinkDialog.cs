/*
 * Shows a proposed link from each of our products to a POS item, lets the user tick rows and
 * choose other POS candidates, and returns the ticked pairs. _plan, _chosen and the grid rows
 * share one index. _chosen starts as each row's suggestion and is replaced when
 * PosItemAutoComplete reports a pick in the PosName cell. AppliedPairs reads the Use checkbox and
 * _chosen together, so a row counts only when it is ticked and has a POS item.
 */
namespace JalvaTec;

/// <summary>일괄 연결 미리보기 — 품목마다 가장 비슷한 포스 상품을 보여 준다. 확실한 것(95% 이상)은 미리 체크,
/// 포스 상품 칸에 치면 다른 후보를 고를 수 있다. [연결]이면 체크한 줄의 (품목, 포스 코드)를 AppliedPairs로 돌려준다.</summary>
internal sealed class PosBulkLinkDialog : FitDialogForm
{
    private readonly DataGridView _grid = UiHelpers.Grid("PosBulkLink.rows");
    private readonly List<PosBulkLink.Row> _plan;
    /// <summary>
    /// The POS item currently chosen for each row; a null entry means no candidate, and that row is
    /// skipped even if ticked.
    /// </summary>
    private readonly PosItem?[] _chosen;
    private readonly PosItemAutoComplete _auto;

    public PosBulkLinkDialog(List<PosBulkLink.Row> plan, List<PosItem> matchItems, bool allVisible)
    {
        _plan = plan;
        _chosen = plan.Select(r => r.Suggested).ToArray();
        // The match index is built once here and handed to the autocomplete through a closure.
        var index = PosMatchIndex.Build(matchItems);
        Text = $"일괄 연결 — {(allVisible ? "보이는 품목 전부" : "고른 품목")} {plan.Count}개";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 600);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Use", HeaderText = "연결", Width = 50 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "바로장부 품목", Width = 230, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PosName", HeaderText = "포스 상품 (치면 후보)", Width = 280 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "포스 코드", Width = 130, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Score", HeaderText = "비슷함", Width = 70, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Reason", HeaderText = "이유", Width = 220, ReadOnly = true });
        // Commits a checkbox click at once, so its Value reflects the tick without leaving the
        // cell first.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        for (int i = 0; i < plan.Count; i++)
        {
            var r = plan[i];
            // Sure rows start ticked. Score prints as a whole percent, for example 0.953 shows as
            // about 95%.
            _grid.Rows.Add(r.IsSure, r.Product.Spec.Length > 0 ? $"{r.Product.Name} {r.Product.Spec}" : r.Product.Name,
                r.Suggested?.Name ?? "", r.Suggested?.Barcode ?? "", r.Suggested is null ? "" : $"{r.Score:P0}", r.Reason);
        }
        // The autocomplete searches with the row's product name. A pick replaces the row's POS
        // name and code, marks Score as a manual choice, and ticks the row.
        _auto = new PosItemAutoComplete(this, _grid, "PosName", () => index, row => _plan[row].Product.Name, (row, item) =>
        {
            _chosen[row] = item;
            _grid.Rows[row].Cells["PosName"].Value = item.Name;
            _grid.Rows[row].Cells["Barcode"].Value = item.Barcode;
            _grid.Rows[row].Cells["Score"].Value = "직접";
            _grid.Rows[row].Cells["Use"].Value = true;
        });
        var head = new Label
        {
            Dock = DockStyle.Top, Height = 38, Padding = new Padding(10, 10, 10, 0),
            Text = $"확실한 {plan.Count(r => r.IsSure)}개는 체크해 두었습니다. 나머지는 확인하고 체크하세요. 포스 상품 칸을 두 번 누르면 다른 후보를 고릅니다.",
        };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 8, 6) };
        var cancel = UiHelpers.OutlineButton("취소");
        var ok = UiHelpers.PrimaryButton("연결");
        var all = UiHelpers.SoftButton("후보 있는 줄 모두 체크");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // EndEdit commits any cell still being edited before the caller reads AppliedPairs.
        ok.Click += (_, _) => { _grid.EndEdit(); DialogResult = DialogResult.OK; Close(); };
        // Ticks only rows that currently have a chosen POS item, including hand-picked ones, and
        // leaves the other rows as they are.
        all.Click += (_, _) => { for (int i = 0; i < _chosen.Length; i++) if (_chosen[i] is not null) _grid.Rows[i].Cells["Use"].Value = true; };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(ok);
        bottom.Controls.Add(all);
        Controls.Add(_grid);
        Controls.Add(head);
        Controls.Add(bottom);
        CancelButton = cancel;
    }

    internal DataGridView GridForTest => _grid;

    /// <summary>체크했고 포스 상품이 정해진 줄의 (품목, 포스 코드).</summary>
    public List<(Product Product, string Barcode)> AppliedPairs() =>
        Enumerable.Range(0, _plan.Count)
            .Where(i => _grid.Rows[i].Cells["Use"].Value is true && _chosen[i] is not null)
            .Select(i => (_plan[i].Product, _chosen[i]!.Barcode.Trim()))
            .ToList();
}
