/*
 * Collects which products to copy, which purchase vendors receive them, and whether entries
 * already there are overwritten, and exposes those choices as id lists and a flag. Checked
 * positions in each list map back to ids through _itemIds and _targetIds, which are built in the
 * same order as the list items. The copy button closes with OK only when at least one product and
 * one vendor are checked; cancel just closes.
 */
namespace JalvaTec;

/// <summary>
/// 다른 매입처에 발주 품목 복사 — 무엇을(품목), 어느 곳에(매입처), 그곳에 이미 있는 품목을 덮어쓸지 한 창에서 고른다.
/// </summary>
internal sealed class PoVendorCopyDialog : FitDialogForm
{
    private readonly CheckedListBox _items = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly CheckedListBox _targets = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly CheckBox _overwrite = new() { AutoSize = true, Text = "받는 매입처에 이미 있는 품목의 별칭·자리도 이 설정으로 덮어쓰기" };
    /// <summary>
    /// These lists line up with _items and _targets by index, and neither list is reordered here,
    /// so CheckedIndices always point at the right id.
    /// </summary>
    private readonly List<long> _itemIds;
    private readonly List<long> _targetIds;

    /// <summary>
    /// Computed from the current checkmarks each time it is read.
    /// </summary>
    internal List<long> ProductIds => _items.CheckedIndices.Cast<int>().Select(i => _itemIds[i]).ToList();
    internal List<long> TargetIds => _targets.CheckedIndices.Cast<int>().Select(i => _targetIds[i]).ToList();
    internal bool Overwrite => _overwrite.Checked;

    public PoVendorCopyDialog(List<(long Id, string Label)> items, List<(long Id, string Name)> targets)
    {
        Text = "다른 매입처에 품목 복사";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 560);
        Font = UiHelpers.BaseFont;
        _itemIds = items.Select(i => i.Id).ToList();
        _targetIds = targets.Select(t => t.Id).ToList();
        // All products start checked and all vendors unchecked, so by default everything offered
        // is copied and only destinations need picking.
        foreach (var i in items) _items.Items.Add(i.Label, true);
        foreach (var t in targets) _targets.Items.Add(t.Name, false);
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        split.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        split.Controls.Add(new Label { Text = "복사할 품목", AutoSize = true, Font = UiHelpers.HeaderFont }, 0, 0);
        split.Controls.Add(new Label { Text = "받을 매입처", AutoSize = true, Font = UiHelpers.HeaderFont }, 1, 0);
        split.Controls.Add(_items, 0, 1);
        split.Controls.Add(_targets, 1, 1);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        var ok = UiHelpers.PrimaryButton("복사");
        ok.Click += (_, _) =>
        {
            // Keeps the dialog open with a message when either side has nothing checked.
            if (ProductIds.Count == 0 || TargetIds.Count == 0) { MessageBox.Show(this, "품목과 받을 매입처를 하나 이상 고르세요.", Text); return; }
            DialogResult = DialogResult.OK;
            Close();
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => Close();
        // With right-to-left flow, the copy button sits at the far right, followed by cancel and
        // then the overwrite checkbox.
        bottom.Controls.AddRange(new Control[] { ok, cancel, _overwrite });
        Controls.Add(split);
        Controls.Add(bottom);
        CancelButton = cancel;
    }
}
