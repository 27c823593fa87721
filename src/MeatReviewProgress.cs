/*
 * Shows a date-filtered preparation list of meat purchase rows from AppDb, covering lots,
 * reporting preparation, receipt and scale guidance. The load button, the closing of the batch
 * review dialog and page activation all refresh through OnActivated, which re-queries the selected
 * range. The copy button exports the visible cells as tab-separated lines. Rows flagged
 * NeedsReview get the warning tint.
 */
namespace JalvaTec;

/// <summary>
/// NeedsReview is used only for row colouring and has no grid column.
/// </summary>
internal sealed record MeatReviewProgress(
    long ItemId, string Date, string Name, string Origin, string TraceNo, string Source,
    string Lots, string ReportPreparation, string Receipt, string ScaleGuide, bool NeedsReview);

internal sealed class MeatReviewProgressPage : UserControl, IPageActivated
{
    private readonly AppDb _db; private readonly DataGridView _grid = UiHelpers.Grid(); private readonly DateTimePicker _from = new() { Width = 120 }, _to = new() { Width = 120 };
    internal MeatReviewProgressPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        // The start date defaults to three months before today; the end picker keeps its initial
        // value.
        _from.Value = DateTime.Today.AddMonths(-3); _from.Format = DateTimePickerFormat.Short; _to.Format = DateTimePickerFormat.Short;
        FlowLayoutPanel top = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        top.Controls.AddRange([_from, _to]);
        Button load = UiHelpers.SoftButton("조회");
        load.Click += (_, _) => OnActivated();
        Button batch = UiHelpers.PrimaryButton("기존 매입 이력 묶음 검수");
        batch.AutoSize = true;
        // The list is reloaded after the modal dialog closes, whatever its result.
        batch.Click += (_, _) => { using MeatReviewBatchForm form = new(_db); form.ShowDialog(this); OnActivated(); };
        Button copy = UiHelpers.SoftButton("준비표 복사");
        copy.Click += (_, _) =>
        {
            // Headers are not copied; tabs and newlines in values become spaces to keep the row
            // and column layout intact.
            string text = string.Join("\r\n", _grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("\t", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)?.Replace('\t', ' ').Replace('\n', ' ')))));
            // An empty grid leaves the clipboard untouched.
            if (text.Length == 0) return;
            Clipboard.SetText(text);
            UiHelpers.ShowCopyCompleted(copy);
        };
        top.Controls.AddRange([load, batch, copy]);
        // Name and Trace are 230 pixels wide, Prepare and Scale 380, and the rest 150.
        foreach ((string Name, string Head) in new[] { ("Id", "매입행 ID"), ("Date", "매입일"), ("Name", "품목"), ("Origin", "기존 원산지"), ("Trace", "전용 이력번호"), ("Source", "원본"), ("Lots", "로트 연결"), ("Prepare", "신고 준비"), ("Receipt", "접수 확인"), ("Scale", "저울 입력 안내") })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Name, HeaderText = Head, Width = Name is "Name" or "Trace" ? 230 : Name is "Prepare" or "Scale" ? 380 : 150 });
        GridLayoutKit.Apply(_grid, "MeatReviewProgress430", ["Id", "Name", "Trace"], null, null, null, null, ["Date", "Lots", "Prepare", "Scale"], null, null);
        Label note = new()
        {
            Dock = DockStyle.Bottom,
            Height = 42,
            Padding = new Padding(8),
            Text = "이 목록은 준비·검수 상태입니다. 정부 사이트 제출과 저울 전송은 실행하지 않습니다. 접수/장비 반영 완료와 구분합니다."
        };
        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(note);
    }

    public void OnActivated()
    {
        try
        {
            _grid.Rows.Clear();
            foreach (MeatReviewProgress row in _db.GetMeatReviewProgress(_from.Value.Date, _to.Value.Date))
            {
                // The ten values follow the column order added in the constructor.
                int index = _grid.Rows.Add(row.ItemId, row.Date, row.Name, row.Origin, row.TraceNo, row.Source, row.Lots, row.ReportPreparation, row.Receipt, row.ScaleGuide);
                if (row.NeedsReview) _grid.Rows[index].DefaultCellStyle.BackColor = UiTheme.WarningTint;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "이력 연결 준비표");
        }
    }
}
