namespace JalvaTec;

internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    /// <summary>같은 날 중복 의심 중 확인된 묶음 키 — LoadRows가 채운다.</summary>
    private HashSet<string> _sameDayOk = [];

    /// <summary>체크한 행의 선택 칸 바탕.</summary>
    private Color WarningColor => UiTheme.WarningTint;

    /// <summary>
    /// 품목요약 칸 — '품목 모두 보기'를 켰으면 그 전표의 품목과 수량을 모두, 아니면 저장된 요약.
    /// </summary>
    private static string LineSummary(LedgerRow row, Dictionary<long, List<(string, decimal, string, decimal, decimal)>>? itemNames)
        => itemNames != null && itemNames.TryGetValue(row.Id, out var lines)
            ? PartnerStatementRenderer.ItemNamesLine(lines.Select(l => (l.Item1, l.Item2)))
            : row.Summary;

    /// <summary>
    /// 같은 날 중복 의심 거래(확인 안 된 것)를 칠하고 비고 앞에 알림 글을 붙인다. 금액까지 같으면 진하게.
    /// </summary>
    private void MarkSameDayRow(DataGridViewRow row, LedgerRow r)
    {
        if (!_sameDay.TryGetValue(r.Id, out var mark) || _sameDayOk.Contains(mark.Key)) return;
        var back = mark.SameAmount ? SameDayDupBack : SameDayBack;
        var text = mark.SameAmount ? SameDayDupText : SameDayText;
        row.DefaultCellStyle.BackColor = back;
        row.DefaultCellStyle.ForeColor = text;
        // The row is not in the grid yet, so the memo cell is found by position (the 12th value).
        var memo = row.Cells[11];
        var note = Convert.ToString(memo.Value) ?? "";
        memo.Value = LedgerSameDay.Text(mark) + (note.Length > 0 ? " · " + note : "");
        memo.ToolTipText = LedgerSameDay.Tip(mark, _kind);
        memo.Style.Font = BoldCell;
    }

    /// <summary>우클릭 메뉴가 열릴 때: 방금 우클릭한 칸을 메뉴 대상으로 삼고 항목을 그 행에 맞춘다.</summary>
    private void OnGridMenuOpening()
    {
        _menuCell = _pendingMenuCell;
        _pendingMenuCell = null;
        PrepareGridMenu();
        var txId = CurrentTransactionId();
        if (_sameDayOkMenuItem is not null)
        {
            var suspect = txId is long id && _sameDay.TryGetValue(id, out var mark) ? mark : null;
            _sameDayOkMenuItem.Available = suspect is not null;
            _sameDayOkMenuItem.Text = suspect is not null && LedgerSameDay.LoadOk(_db).Contains(suspect.Key)
                ? "중복거래 확인 취소" : "중복거래 확인";
        }
        if (_copySlipMenuItem is not null) _copySlipMenuItem.Enabled = txId is not null;
        if (_doorSignMenuItem is not null) _doorSignMenuItem.Available = txId is not null && CurrentDoorSign() is not null;
    }

    /// <summary>지금 기간의 매출을 날짜마다 현금·카드·이체·외상, 현장손님·거래처로 나눠 보여 준다.</summary>
    private void OpenDailySummary()
    {
        var rows = _db.GetDailySales(_from.Value.Date, _to.Value.Date, "현금 손님");
        using var form = new FitDialogForm
        {
            Text = $"일일 요약 ({_from.Value:yyyy-MM-dd} ~ {_to.Value:yyyy-MM-dd})",
            Size = new Size(1080, 560),
            StartPosition = FormStartPosition.CenterParent,
            Font = UiHelpers.BaseFont,
        };
        var grid = UiHelpers.MakeGrid(
            ("Day", "날짜", 100, DataGridViewContentAlignment.MiddleCenter),
            ("Count", "건수", 56, DataGridViewContentAlignment.MiddleRight),
            ("Sales", "매출", 100, DataGridViewContentAlignment.MiddleRight),
            ("WalkIn", "현장손님", 96, DataGridViewContentAlignment.MiddleRight),
            ("Partners", "거래처", 96, DataGridViewContentAlignment.MiddleRight),
            ("Cash", "현금", 90, DataGridViewContentAlignment.MiddleRight),
            ("Card", "카드", 90, DataGridViewContentAlignment.MiddleRight),
            ("Transfer", "이체", 90, DataGridViewContentAlignment.MiddleRight),
            ("Other", "기타", 80, DataGridViewContentAlignment.MiddleRight),
            ("Discount", "에누리", 80, DataGridViewContentAlignment.MiddleRight),
            ("Credit", "외상", 96, DataGridViewContentAlignment.MiddleRight),
            ("Collected", "따로 받은 수금", 110, DataGridViewContentAlignment.MiddleRight));
        grid.Dock = DockStyle.Fill;
        foreach (var r in rows)
            grid.Rows.Add(r.Day.ToString("yyyy-MM-dd (ddd)"), r.Count, UiHelpers.Money(r.Sales), UiHelpers.Money(r.WalkIn),
                UiHelpers.Money(r.Partners), UiHelpers.Money(r.Cash), UiHelpers.Money(r.Card), UiHelpers.Money(r.Transfer),
                UiHelpers.Money(r.OtherPaid), UiHelpers.Money(r.Discount), UiHelpers.Money(r.Credit), UiHelpers.Money(r.Collected));
        var total = new StandardIconLabel
        {
            Dock = DockStyle.Bottom, Height = 30, Font = UiHelpers.SummaryFont, TextAlign = ContentAlignment.MiddleLeft,
            Text = $"합계: 매출 {UiHelpers.Money(rows.Sum(r => r.Sales))}원 · 현금 {UiHelpers.Money(rows.Sum(r => r.Cash))}원 · 카드 {UiHelpers.Money(rows.Sum(r => r.Card))}원"
                   + $" · 이체 {UiHelpers.Money(rows.Sum(r => r.Transfer))}원 · 외상 {UiHelpers.Money(rows.Sum(r => r.Credit))}원",
        };
        form.Controls.Add(grid);
        form.Controls.Add(total);
        form.ShowDialog(FindForm());
    }
}
