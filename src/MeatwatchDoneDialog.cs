/*
 * Shows a modal dialog for marking one report batch as done. It lists the batch's trade, row
 * count, file name and the first 16 characters of its hash, with editable boxes for the site
 * counts (prefilled from validation), the person who checked and a note. The confirm button does
 * nothing until the checkbox is ticked. It then records the batch via MarkMeatReportDone and
 * afterwards saves the checker's name. If either call throws, the message is shown and the dialog
 * stays open.
 */
namespace JalvaTec;

/// <summary>
/// ③ 직접 등록을 마친 뒤 사이트 목록에서 확인한 것을 기록한다. 사람이 체크하는 한 칸이다.
/// </summary>
internal sealed class MeatwatchDoneDialog : FitDialogForm
{
    /// <summary>
    /// Setting key holding the last checker's name, so the next dialog can prefill it.
    /// </summary>
    public const string WhoSetting = "meat.report_who";

    public MeatwatchDoneDialog(AppDb db, MeatReportBatch batch, string validation)
    {
        Text = "④ 신고 완료 표시";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(600, 400);

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(grid);

        // With nothing saved yet, the current Windows account name is used as the default.
        var who = new TextBox { Dock = DockStyle.Fill, Text = db.GetSetting(WhoSetting, Environment.UserName) };
        var counts = new TextBox { Dock = DockStyle.Fill, Text = validation };
        var note = new TextBox { Dock = DockStyle.Fill };
        var seen = new CheckBox { Text = "사이트 매입·매출 목록에서 등록된 것을 눈으로 확인했습니다", AutoSize = true };

        var rows = new (string Label, Control View)[]
        {
            ("파일", new Label { Dock = DockStyle.Fill, Text = $"{batch.Trade} {batch.Rows}줄 · {Path.GetFileName(batch.FilePath)}", TextAlign = ContentAlignment.MiddleLeft }),
            ("파일 지문", new Label { Dock = DockStyle.Fill, Text = batch.Sha256[..16] + "…", TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.TextMuted }),
            ("사이트 건수", counts),
            ("확인한 사람", who),
            ("메모", note),
            ("", seen),
        };
        // Each of the six entries gets a fixed 40-pixel row, with its caption in column 0 and its
        // control in column 1 of row i.
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            grid.Controls.Add(new Label { Text = rows[i].Label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, i);
            grid.Controls.Add(rows[i].View, 1, i);
        }

        // This last row takes the leftover height. The button panel goes into it at row index
        // rows.Length, which is 6.
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = UiHelpers.PrimaryButton("신고 완료로 표시");
        ok.Click += (_, _) =>
        {
            if (!seen.Checked)
            {
                MessageBox.Show(this, "사이트 목록에서 등록된 것을 확인한 뒤 체크해 주세요.", "④ 신고 완료 표시");
                return;
            }
            try
            {
                db.MarkMeatReportDone(batch.Id, who.Text, counts.Text, note.Text);
                db.SaveSetting(WhoSetting, who.Text.Trim());
                DialogResult = DialogResult.OK;
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "④ 신고 완료 표시", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        buttons.Controls.AddRange([ok, cancel]);
        grid.Controls.Add(buttons, 1, rows.Length);
        // Setting CancelButton lets the Escape key close the dialog with Cancel.
        CancelButton = cancel;
    }
}
