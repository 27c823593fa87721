namespace JalvaTec;

/// <summary>
/// 신고 한 건에 배정할 양수내역(로트) 고르기 — 같은 신고품목·원산지이고 남은 kg가 넉넉한 로트를 위에 둔다.
/// 고르면 PickedLotId·PickedLabel로 돌려준다(이 건 전량을 그 로트에 배정하는 것은 부르는 쪽).
/// </summary>
internal sealed class PassLotPickDialog : FitDialogForm
{
    private readonly DataGridView _grid = UiHelpers.Grid("PassLotPick");

    public long PickedLotId { get; private set; }
    public string PickedLabel { get; private set; } = "";

    public PassLotPickDialog(AppDb db, PassReport report)
    {
        Text = $"배정 로트 고르기 — {report.SaleDate} {report.PartnerName} {report.ItemName} {report.TotalKg:0.##}kg";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 560);
        Font = UiHelpers.BaseFont;

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        foreach (var h in new[] { "입고일", "수입신고번호", "품목", "원산지", "양도자", "총 kg", "남은 kg", "판단" }) _grid.Columns.Add(h, h);

        var lots = db.GetPassLots();
        var available = PassService.ComputeAvailableKg(db, lots);
        var rows = lots.Select(l =>
        {
            var sameItem = PassService.MatchPassItem(db, l.ItemName) == report.ItemName || l.ItemName.Trim() == report.ItemName.Trim();
            var sameOrigin = report.Origin.Length == 0 || l.Origin.Trim().TrimEnd('산') == report.Origin.Trim().TrimEnd('산');
            var left = available.GetValueOrDefault(l.Id);
            var fits = left >= report.TotalKg;
            return (Lot: l, Left: left, Rank: (sameItem ? 0 : 2) + (sameOrigin ? 0 : 1) + (fits ? 0 : 4),
                Hint: !sameItem ? "품목 다름" : !sameOrigin ? "원산지 다름" : !fits ? "잔량 부족" : "맞음");
        }).OrderBy(x => x.Rank).ThenBy(x => x.Lot.ReceivedDate, StringComparer.Ordinal).ToList();
        foreach (var x in rows)
        {
            var i = _grid.Rows.Add(x.Lot.ReceivedDate, x.Lot.ImportNo, x.Lot.ItemName, x.Lot.Origin, x.Lot.TransferorName,
                x.Lot.TotalKg.ToString("0.##"), x.Left.ToString("0.##"), x.Hint);
            _grid.Rows[i].Tag = x.Lot;
            if (x.Hint != "맞음") _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        }

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var cancel = UiHelpers.OutlineButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        var ok = UiHelpers.PrimaryButton("이 로트에 배정");
        ok.Click += (_, _) => Pick();
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Pick(); };
        bottom.Controls.AddRange(new Control[] { cancel, ok });
        Controls.Add(_grid);
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 6, 0, 0), ForeColor = UiTheme.TextSecondary,
            Text = rows.Count == 0 ? "양수내역이 없습니다 — [양수내역 수신]이나 파일 가져오기를 먼저 하세요." : "실제로 판 물건이 들어온 양수내역을 고르세요. 맞는 로트를 위에 두었습니다." });
        Controls.Add(bottom);
        CancelButton = cancel;
    }

    private void Pick()
    {
        if (_grid.CurrentRow?.Tag is not PassLot lot) return;
        PickedLotId = lot.Id;
        PickedLabel = $"{lot.ReceivedDate} {lot.ItemName} ({lot.ImportNo})";
        DialogResult = DialogResult.OK;
    }
}
