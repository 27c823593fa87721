/*
 * Shows trace lines read from a QR code, each beside its matched purchase row, in an editable
 * grid, and returns the ticked plans in Picked. The constructor fills one grid row per plan and
 * stores the plan in the row's Tag. Review lets the user pick a candidate purchase row for the
 * current line and give a reason. It then swaps in updated plans both in _plans and in the grid
 * Tags. Picked is filled only when OK is pressed with at least one ticked row, so Cancel leaves it
 * empty.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 이력신고 QR 확인 창. QR에서 읽은 줄마다 매칭된 매입 행을 보여 주고, 체크한 행만
/// <see cref="Picked"/>로 돌려준다. 매칭이 불확실한 줄은 원본을 대조한 뒤 사람이 매입 행을
/// 고르고 근거를 적어야 적용할 수 있다.
/// </summary>
internal sealed class TraceAppConfirmDialog : Form
{
    /// <summary>
    /// Review replaces entries in this list by index, so its order and length stay as the caller
    /// passed them.
    /// </summary>
    private readonly List<TraceAppPlan> _plans;

    private readonly DataGridView _grid = UiHelpers.Grid();

    /// <summary>
    /// Starts empty and is only reassigned by the OK handler.
    /// </summary>
    public List<TraceAppPlan> Picked { get; private set; } = [];

    public TraceAppConfirmDialog(TraceAppDoc doc, List<TraceAppPlan> plans, string raw = "")
    {
        _plans = plans;
        Text = $"이력신고 QR 확인 — {doc.Date:yyyy-MM-dd} · 공급자 {InputFormat.BusinessNumber(doc.SupplierBiz)} · {doc.Lines.Count}줄";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1180, 560);
        MinimizeBox = false;
        Font = new Font("맑은 고딕", 10.5f);
        var notice = new Label
        {
            Dock = DockStyle.Top, Height = 58,
            Padding = new Padding(10, 8, 10, 0), ForeColor = UiTheme.TextSecondary,
            Text = "QR 해석은 실물 명세표로 추정한 것입니다(공식 규격 미공개). 업체·품목·kg가 명세표와 맞는지 보고, 맞는 줄만 체크하세요.\n"
                 + "같은 날 같은 공급자 매입이 장부에 먼저 있어야 합니다(사진·PDF 매입 검수로 입력). 부위는 코드로 짐작한 이름입니다."
        };
        // The grid is made editable only for the checkbox column; every text column below is
        // marked ReadOnly on its own.
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Use", HeaderText = "적용", Width = 50, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        foreach (var (name, header, width) in new[] { ("No", "줄", 40), ("Trace", "이력번호(QR)", 170), ("Part", "부위(코드)", 120), ("Kg", "QR kg", 70), ("Row", "매칭된 매입 행", 300), ("RowTrace", "영수증 이력번호", 170), ("Note", "대조", 230) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        GridLayoutKit.Apply(_grid, "TraceAppConfirm", new[] { "Use", "Trace", "Kg", "Row", "Note" });
        foreach (TraceAppPlan plan in plans)
        {
            // For example, a name "등심" with code "0101" shows as "등심 (0101)", and an empty name
            // shows the code alone.
            string product = plan.Line.PartName.Length > 0 ? $"{plan.Line.PartName} ({plan.Line.PartCode})" : plan.Line.PartCode;
            // The format "0.##" drops trailing zeros, so a Qty of 12.50 in unit kg reads "12.5kg";
            // a plan with no Row gets the skip text.
            string rowText = plan.Row is { } r ? $"{r.Date:MM-dd} {r.Supplier} · {r.Name} {r.Qty:0.##}{r.Unit}" : "(없음 — 건너뜀)";
            // Cell values follow the column order (Use, No, Trace, Part, Kg, Row, RowTrace, Note).
            // Rows are added in plan order, and Review() finds each row by its Tag.
            int rowIndex = _grid.Rows.Add(plan.CanApply, plan.Line.No, plan.Line.Trace, product, plan.Line.Kg, rowText, plan.Row?.TraceNo ?? "", plan.Note);
            _grid.Rows[rowIndex].Tag = plan;
            // Locking the tick box keeps plans that cannot apply from being ticked here; the OK
            // handler also checks CanApply again.
            _grid.Rows[rowIndex].Cells["Use"].ReadOnly = !plan.CanApply;
            // A line with no candidates is made fully read-only and faded, and Review refuses it
            // as well.
            if (plan.Candidates.Count == 0)
            {
                _grid.Rows[rowIndex].ReadOnly = true;
                _grid.Rows[rowIndex].DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            }
            else if (plan.Note.StartsWith('⚠')) _grid.Rows[rowIndex].DefaultCellStyle.BackColor = UiTheme.WarningTint;
            else _grid.Rows[rowIndex].DefaultCellStyle.BackColor = UiTheme.SuccessTint;
        }
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = UiHelpers.SoftButton("취소"); cancel.AutoSize = true;
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var review = UiHelpers.SoftButton("원본 대조·매입 행 선택"); review.AutoSize = true;
        review.Click += (_, _) => Review();
        // Header double-clicks report RowIndex -1 and are ignored; Review reads CurrentRow, not
        // e.RowIndex.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Review(); };
        var raw_ = UiHelpers.SoftButton("QR 원문 보기"); raw_.AutoSize = true;
        // The default empty raw text disables this button.
        raw_.Enabled = raw.Length > 0;
        raw_.Click += (_, _) =>
        {
            using var form = new Form { Text = "읽은 QR 원문 — 수정하지 않습니다", Size = new Size(850, 420), StartPosition = FormStartPosition.CenterParent };
            form.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Text = raw });
            form.ShowDialog(this);
        };
        var ok = UiHelpers.PrimaryButton("체크한 행 로트로 확인"); ok.AutoSize = true;
        ok.Click += (_, _) =>
        {
            // Commits a checkbox still in edit mode, otherwise the last click may not have reached
            // the cell's Value yet.
            _grid.EndEdit();
            // "Value is true" skips unchecked and null cells; Picked follows the grid's displayed
            // order, not the order of _plans.
            Picked = _grid.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["Use"].Value is true && r.Tag is TraceAppPlan { CanApply: true })
                .Select(r => (TraceAppPlan)r.Tag!).ToList();
            if (Picked.Count == 0) { MessageBox.Show(this, "체크한 행이 없습니다.", "이력신고 QR", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            DialogResult = DialogResult.OK; Close();
        };
        // With RightToLeft flow, the first control added (cancel) ends up rightmost.
        buttons.Controls.AddRange([cancel, ok, review, raw_]);
        Controls.Add(_grid);
        Controls.Add(notice);
        Controls.Add(buttons);
    }

    private void Review()
    {
        // Also covers no current row, since the null Tag then fails the pattern.
        if (_grid.CurrentRow?.Tag is not TraceAppPlan plan || plan.Candidates.Count == 0)
        {
            MessageBox.Show(this, "먼저 같은 공급자·날짜의 매입과 확인된 kg를 입력하세요.", "매입 대조");
            return;
        }
        using var dialog = new Form
        {
            Text = "원본 대조 — 확인된 값만 적용",
            Size = new Size(800, 330),
            StartPosition = FormStartPosition.CenterParent,
            Font = UiHelpers.BaseFont
        };
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 5, ColumnCount = 1 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        panel.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = plan.Note + "\n인쇄본·현품 라벨의 번호와 kg 단위를 대조하세요. 분할이면 같은 부위 QR 전체를 함께 확인합니다."
        }, 0, 0);
        var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(plan.Candidates.Select(row => (object)new Choice(row)).ToArray());
        // Index 0 exists because the guard above rejects plans with no candidates.
        combo.SelectedIndex = 0;
        panel.Controls.Add(combo, 0, 1);
        var reason = new TextBox { Dock = DockStyle.Fill, Multiline = true, PlaceholderText = "대조한 근거를 5자 이상 입력하세요. 예: 현품 라벨과 공급처 원장으로 번호별 kg 확인" };
        panel.Controls.Add(reason, 0, 2);
        var confirmed = new CheckBox { Dock = DockStyle.Fill, Text = "단위·품목·이력번호·배분을 원본과 대조했습니다" };
        panel.Controls.Add(confirmed, 0, 3);
        var confirm = UiHelpers.PrimaryButton("대조 결과 적용");
        confirm.Dock = DockStyle.Right;
        panel.Controls.Add(confirm, 0, 4);
        confirm.Click += (_, _) =>
        {
            // The reason is trimmed first, so "  ok  " counts as 2 characters and is rejected.
            if (!confirmed.Checked || reason.Text.Trim().Length < 5)
            {
                MessageBox.Show(dialog, "대조 근거를 입력하고 확인란을 체크하세요.");
                return;
            }
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };
        dialog.Controls.Add(panel);
        // Closing the window any other way gives a non-OK result and leaves every plan and row
        // unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK || combo.SelectedItem is not Choice choice) return;
        // The grid can be re-sorted, so the row for _plans[i] is found by its Tag rather than by
        // index i. _plans is the caller's own list, so these replacements
        // are visible to the caller too.
        for (int i = 0; i < _plans.Count; i++)
        {
            var current = _plans[i];
            // Updates the chosen plan plus every plan sharing its non-empty SplitGroup; an empty
            // group matches only the chosen plan itself.
            if (current != plan && !(plan.SplitGroup.Length > 0 && current.SplitGroup == plan.SplitGroup)) continue;
            // The record "with" builds a new plan, so current still refers to the old instance
            // that the grid row's Tag holds.
            var updated = current with { Row = choice.Row, ReviewReason = reason.Text.Trim() };
            _plans[i] = updated;
            // Matches by reference to the old plan, which works only because the Tag is replaced
            // after this lookup.
            var row = _grid.Rows.Cast<DataGridViewRow>().First(r => ReferenceEquals(r.Tag, current));
            row.Tag = updated;
            // The row is unlocked and ticked even if it started read-only for lack of a match.
            row.ReadOnly = false;
            row.Cells["Use"].ReadOnly = false;
            row.Cells["Use"].Value = true;
            // Uses the same text as the combo entry, so the grid shows exactly what the user
            // picked.
            row.Cells["Row"].Value = new Choice(choice.Row).ToString();
            row.Cells["RowTrace"].Value = choice.Row.TraceNo;
            row.Cells["Note"].Value = "사람 대조: " + reason.Text.Trim();
            row.DefaultCellStyle.BackColor = UiTheme.SuccessTint;
        }
    }

    /// <summary>
    /// Wraps a purchase row for the ComboBox, which shows each item through ToString.
    /// </summary>
    private sealed record Choice(MeatTradeRow Row)
    {
        /// <summary>
        /// For example, Qty 3 box, WeightKg 24.5 and trace "T1" read "… · 3box / 24.5kg · T1".
        /// </summary>
        public override string ToString() => $"{Row.Supplier} · {Row.Name} · {Row.Qty:0.###}{Row.Unit} / {Row.WeightKg:0.###}kg · {Row.TraceNo}";
    }
}
