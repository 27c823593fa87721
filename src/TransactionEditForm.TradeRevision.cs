/*
 * Shows a purchase form's handling of a supplier's re-sent or cancelled statement.
 * ShowTradeRevision stores the plan, lists changed rows in a read-only grid inside the banner, and
 * tints the affected rows of the items grid. Nothing changes until ApplyTradeRevision rebuilds the
 * items grid from the plan, once only, and the user still has to save. ShowTradeCancel only offers
 * a delete button, and DeleteForTrade asks for confirmation before removing the stored
 * transaction. The ForTest members expose the same state and actions so they can be checked
 * without user interaction.
 */
namespace JalvaTec;

using System.ComponentModel;

internal sealed partial class TransactionEditForm : FitDialogForm {
    private static readonly Color PickedBack = Color.FromArgb(191, 219, 254);
    private static readonly Color FrameActive = Color.FromArgb(37, 99, 235);
    private static readonly Color FrameIdle = UiTheme.Border;
    private static readonly HeldKeyRepeatFilter HeldF9 = new(Keys.F9);
    private static readonly Color RevisionRemovedBack = Color.FromArgb(254, 226, 226);
    private static readonly Color RevisionChangedBack = Color.FromArgb(254, 243, 199);
    private static readonly Color RevisionAddedBack = Color.FromArgb(220, 252, 231);
    private static readonly Font StrikeFont = new("맑은 고딕", 9f, FontStyle.Strikeout);
    /// <summary>
    /// Only b is trimmed, so a must already be trimmed: Way("abc", " ABC ") is true, but Way("
    /// abc", "abc") is false. A null b throws.
    /// </summary>
    internal static bool Way(string a, string b) => a.Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);

    private sealed record PartnerInfoData(string Name, decimal Previous, decimal Paid, decimal Discount,
        string RecentText, string? MonthText);

    // 보낸 곳이 고쳐 다시 보낸 명세서: 바뀐 행을 표로 보여 주고, 버튼을 눌러야만 품목표에 반영한다
    internal void ShowTradeRevision(TradeLink.RevisionPlan plan) {
        // Shows just the new value when nothing changed, otherwise "old → new". For example, 1200
        // and 1500 with "#,0" give "1,200 → 1,500".
        static string Arrow(decimal a, decimal b, string fmt) => a == b ? b.ToString(fmt) : a.ToString(fmt) + " → " + b.ToString(fmt);
        _tradePlan = plan;
        Text = "매입 입력 — 📨 수정된 명세서 확인";
        var message = $"📨 {plan.SenderName}이(가) 이 매입의 명세서를 고쳐 다시 보냈습니다({plan.Rev}번째 판). "
            + $"합계 {UiHelpers.Money(plan.OldTotal)}원 → {UiHelpers.Money(plan.NewTotal)}원"
            + (plan.NewDate is { } newDate ? $" · 날짜 {plan.Saved.Date:yyyy-MM-dd} → {newDate:yyyy-MM-dd}" : "")
            + "\n아래에서 바뀐 곳을 보고 [✔ 수정한 명세서대로 바꾸기]를 누른 뒤 [저장]하세요. 누르기 전에는 아무것도 바뀌지 않습니다.";
        // The banner's first child is cast to a FlowLayoutPanel, and the diff grid and apply
        // button are appended to it. The cast throws if MakeTradeBanner puts anything else first.
        var body = (FlowLayoutPanel)MakeTradeBanner(Color.FromArgb(255, 251, 235), UiTheme.WarningDark, message).Controls[0];
        var changed = plan.Rows.Where(r => r.Change != TradeLink.RevisionChange.Same).ToList();
        // The height is the header plus 26 pixels per row, with the row count clamped to 1..6.
        // Zero changes gives 56, which leaves room for the placeholder row. Ten changes gives 186,
        // and the rest scroll.
        var diff = new DataGridView {
            Width = 900, Height = 30 + 26 * Math.Min(6, Math.Max(1, changed.Count)),
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 28,
            Margin = new Padding(0, 0, 0, 6), MultiSelect = false,
        };
        diff.RowTemplate.Height = 26;
        diff.Columns.Add("Change", "바뀜");
        diff.Columns.Add("Name", "품목");
        diff.Columns.Add("Qty", "수량");
        diff.Columns.Add("Price", "단가");
        diff.Columns.Add("Amount", "금액");
        diff.Columns["Change"].FillWeight = 40f;
        diff.Columns["Name"].FillWeight = 160f;
        foreach (var r in changed) {
            var line = r.Line;
            // Rows.Add returns the new row's index, which is then used to style that row. Only the
            // changed case reads r.Before, because added and removed rows show a single set of
            // values.
            var index = r.Change switch {
                TradeLink.RevisionChange.Added => diff.Rows.Add("추가", line.ProductName, line.Quantity.ToString("#,0.##"), line.UnitPrice.ToString("#,0"), line.Amount.ToString("#,0")),
                TradeLink.RevisionChange.Removed => diff.Rows.Add("빠짐", line.ProductName, line.Quantity.ToString("#,0.##"), line.UnitPrice.ToString("#,0"), line.Amount.ToString("#,0")),
                _ => diff.Rows.Add("바뀜", line.ProductName, Arrow(r.Before.Quantity, line.Quantity, "#,0.##"), Arrow(r.Before.UnitPrice, line.UnitPrice, "#,0"), Arrow(r.Before.Amount, line.Amount, "#,0")),
            };
            var style = diff.Rows[index].DefaultCellStyle;
            switch (r.Change) {
                case TradeLink.RevisionChange.Added:
                    style.BackColor = RevisionAddedBack;
                    style.ForeColor = Color.FromArgb(20, 83, 45);
                    break;
                case TradeLink.RevisionChange.Removed:
                    style.BackColor = RevisionRemovedBack;
                    style.ForeColor = UiTheme.DangerDark;
                    style.Font = StrikeFont;
                    break;
                default:
                    style.BackColor = RevisionChangedBack;
                    break;
            }
        }
        // With no changed rows, the grid would otherwise be empty, so one explanatory row goes in
        // the name column.
        if (diff.Rows.Count == 0)
            diff.Rows.Add("", plan.NewDate.HasValue ? "품목은 그대로이고 날짜만 바뀌었습니다" : "품목은 그대로입니다", "", "", "");
        diff.ClearSelection();
        _tradeDiff = diff;
        body.Controls.Add(diff);
        _tradeApply = UiHelpers.PrimaryButton("✔ 수정 명세서대로 변경");
        _tradeApply.AutoSize = true;
        new HelpTip().SetToolTip(_tradeApply, "표의 행을 수정한 명세서 내용으로 바꿉니다(우리 품목 연결은 그대로).\n바꾼 뒤 확인하고 [저장(F5)]을 눌러야 장부에 들어갑니다.");
        _tradeApply.Click += (_, _) => ApplyTradeRevision();
        body.Controls.Add(_tradeApply);
        // Marks the current items grid so the user sees the differences in place. A SavedIndex
        // that is negative or beyond the grid's rows is skipped.
        foreach (var r in plan.Rows) {
            if (r.SavedIndex < 0 || r.SavedIndex >= _items.Rows.Count || r.Change == TradeLink.RevisionChange.Same) continue;
            var row = _items.Rows[r.SavedIndex];
            if (r.Change == TradeLink.RevisionChange.Removed) {
                row.DefaultCellStyle.BackColor = RevisionRemovedBack;
                row.DefaultCellStyle.Font = StrikeFont;
                row.Cells["Name"].ToolTipText = "수정 명세서에는 이 행이 없습니다";
            } else
                MarkChangedCells(row, r);
        }
    }

    /// <summary>
    /// Tints only the Qty, UnitPrice and Amount cells whose value differs, and puts before and
    /// after in the tooltip. For example, a quantity going from 10 to 12 tints Qty only, with the
    /// tooltip "원래 10 → 수정한 명세서 12".
    /// </summary>
    private static void MarkChangedCells(DataGridViewRow row, TradeLink.RevisionRow r) {
        foreach (var (column, before, after) in new[] {
            ("Qty", r.Before.Quantity, r.Line.Quantity),
            ("UnitPrice", r.Before.UnitPrice, r.Line.UnitPrice),
            ("Amount", r.Before.Amount, r.Line.Amount) }) {
            if (before == after) continue;
            row.Cells[column].Style.BackColor = RevisionChangedBack;
            row.Cells[column].ToolTipText = $"원래 {before:#,0.##} → 수정한 명세서 {after:#,0.##}";
        }
    }

    private void ApplyTradeRevision() {
        var plan = _tradePlan;
        // After a successful apply, TradeRevisionApplied makes further clicks do nothing, so the
        // grid is never rebuilt twice.
        if (plan == null || TradeRevisionApplied) return;
        try {
            // A pending cell edit is discarded before the rows are cleared. The
            // InvalidOperationException that either call can raise is ignored so that the rebuild
            // still proceeds.
            _items.CancelEdit();
            _items.EndEdit();
        } catch (InvalidOperationException) { }
        _items.SuspendLayout();
        _items.Rows.Clear();
        // The per-row tracking collections and the selection are emptied together with the rows,
        // so that none of them still refers to a row that no longer exists.
        _loadedRows.Clear();
        _editedRows.Clear();
        _autoCommissionRows.Clear();
        _commissionOptOut.Clear();
        _pickedRows.Clear();
        _pickedRow = null;
        // Removed rows are dropped, and each remaining line is reloaded with the current return
        // flag. Changed rows get cell tints, and added rows get a whole-row tint.
        foreach (var r in plan.Rows.Where(r => r.Change != TradeLink.RevisionChange.Removed)) {
            var row = AddLoadedLine(r.Line, _return.Checked);
            if (r.Change == TradeLink.RevisionChange.Changed)
                MarkChangedCells(row, r);
            else if (r.Change == TradeLink.RevisionChange.Added) {
                row.DefaultCellStyle.BackColor = RevisionAddedBack;
                row.Cells["Name"].ToolTipText = "수정 명세서에 새로 생긴 행";
            }
        }
        // Three blank rows are added for further entry, and numbering and totals are recomputed
        // once the batch is done.
        AddEmptyRows(3);
        _items.ResumeLayout();
        Renumber();
        if (plan.NewDate is { } newDate) {
            // The new date is also recorded as already confirmed for that day.
            _date.Value = newDate;
            _dateConfirmedFor = newDate.Date;
        }
        UpdateTotalLabel();
        TradeRevisionApplied = true;
        if (_tradeApply != null) {
            _tradeApply.Enabled = false;
            _tradeApply.Text = "✔ 바꿨습니다";
        }
        if (_tradeBannerText != null) {
            _tradeBannerText.Text = "📨 수정한 명세서대로 바꿨습니다 — 합계 " + UiHelpers.Money(plan.NewTotal) + "원. 확인하고 [저장(F5)]을 누르면 장부에 들어갑니다(닫으면 그대로).";
            _tradeBannerText.ForeColor = UiTheme.Success;
        }
    }

    // 보낸 곳이 명세서를 취소함: 자동으로 지우지 않고 삭제 버튼만 내민다
    internal void ShowTradeCancel(string senderName) {
        Text = "매입 입력 — 📨 취소된 명세서";
        var body = (FlowLayoutPanel)MakeTradeBanner(RevisionRemovedBack, UiTheme.DangerDark, "📨 보낸 곳(" + senderName + ")이 이 명세서를 취소했습니다.\n받지 않은 물건이면 [🗑 이 매입 지우기]를 누르세요. 자동으로 지우지 않습니다.").Controls[0];
        var delete = UiHelpers.SoftButton("🗑 이 매입 삭제");
        delete.AutoSize = true;
        delete.ForeColor = UiTheme.DangerDark;
        delete.Click += (_, _) => DeleteForTrade();
        body.Controls.Add(delete);
    }

    private void DeleteForTrade() {
        if (_id <= 0) return;
        var draft = _db.GetTransaction(_id);
        if (draft == null) return;
        // The confirmation text is built from the stored transaction, not the grid, so it shows
        // the saved date, partner, amount sum and line count.
        var question = $"{draft.Date:yyyy-MM-dd} {draft.PartnerName} — {UiHelpers.Money(draft.Lines.Sum(x => x.Amount))}원 ({draft.Lines.Count}품목)\n이 매입을 삭제할까요? 휴지통에서 30일 안에 복원할 수 있습니다.";
        // When the test hook is set, its answer replaces the message box. Otherwise "No" is the
        // default button, so pressing Enter does not delete.
        var confirmed = ConfirmTradeDeleteForTest?.Invoke(question)
            ?? MessageBox.Show(this, question, "매입 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (!confirmed) return;
        try {
            _db.DeleteTransaction(_id);
        } catch (Exception ex) when (ex is LedgerClosedException or ReadOnlyModeException) {
            MessageBox.Show(this, ex.Message, "매입 삭제", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        TradeDeleted = true;
        // Setting DialogResult closes the form when it is shown modally, and TradeDeleted tells
        // the caller the transaction is gone.
        DialogResult = DialogResult.OK;
    }

    internal string TradeBannerTextForTest => _tradeBannerText?.Text ?? "";

    internal void ApplyTradeRevisionForTest() => ApplyTradeRevision();

    internal void DeleteForTradeTest() => DeleteForTrade();

    /// <summary>
    /// Each diff row becomes its cell values joined with "|". The list is empty when no revision
    /// has been shown.
    /// </summary>
    internal List<string> TradeDiffRowsForTest => _tradeDiff?.Rows.Cast<DataGridViewRow>()
        .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value))))
        .ToList() ?? [];

    /// <summary>
    /// A row counts as struck only if its row font has Strikeout set. Rows without their own font
    /// count as not struck.
    /// </summary>
    internal bool RowStruckForTest(int rowIndex) => _items.Rows[rowIndex].DefaultCellStyle.Font?.Strikeout ?? false;

    /// <summary>
    /// Sums Amount over rows whose Name is non-empty, so the blank entry rows and the new row add
    /// nothing.
    /// </summary>
    internal decimal GridTotalForTest => _items.Rows.Cast<DataGridViewRow>()
        .Where(r => !r.IsNewRow && Convert.ToString(r.Cells["Name"].Value) is { Length: > 0 })
        .Sum(r => UiHelpers.DecimalFrom(r.Cells["Amount"].Value));
}
