/*
 * Asks which product a grid row means when several active products share the row's name but differ
 * by spec, and the row's spec matches none of them. PickForRows walks the rows and calls Choices
 * for each one. It shows one modal dialog per ambiguous row and writes the picked product's id and
 * spec back into the row, plus its code and unit when those columns exist. A cancel stops the walk
 * and returns false.
 */
namespace JalvaTec;

/// <summary>
/// 같은 품목명에 규격(크기)별 품목이 여럿인데 규격이 안 정해진 줄을 저장 전에 골라 확정한다.
/// 고르면 그 줄의 품목·코드·규격·단위를 채운다. 취소하면 저장하지 않는다.
/// </summary>
internal sealed class SizeChoiceDialog : FitDialogForm
{
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, Font = UiHelpers.BaseFont };
    private readonly List<Product> _choices;

    private SizeChoiceDialog(string name, List<Product> choices)
    {
        _choices = choices;
        Text = "규격 선택 — " + name;
        Size = new Size(420, 360);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        // Each list line shows the spec (or a placeholder) and the unit, then the origin and code
        // only when present. The list keeps the order of _choices, so SelectedIndex indexes
        // straight into it.
        foreach (var p in choices)
            _list.Items.Add($"{(p.Spec.Trim().Length > 0 ? p.Spec.Trim() : "(규격 없음)")} · {p.Unit}{(p.Origin.Trim().Length > 0 ? " · " + p.Origin.Trim() : "")}{(p.Code.Length > 0 ? "  [" + p.Code + "]" : "")}");
        // Preselecting the first entry means OK or a double-click always has a candidate;
        // PickForRows never builds the dialog with an empty list.
        _list.SelectedIndex = 0;
        var ok = UiHelpers.PrimaryButton("선택");
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        _list.DoubleClick += (_, _) => DialogResult = DialogResult.OK;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.AddRange([cancel, ok]);
        Controls.Add(_list);
        Controls.Add(new StandardIconLabel { Text = $"'{name}'은(는) 규격별 품목이 여럿입니다. 이 줄의 규격을 골라 주세요.", Dock = DockStyle.Top, Height = 32, Padding = new Padding(6, 8, 6, 0) });
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>규격을 물어야 하는 줄의 후보: 이름이 같은 사용 중 품목이 규격별로 둘 이상이고, 적힌 규격이 그중 하나와 맞지 않을 때.</summary>
    internal static List<Product> Choices(IEnumerable<Product> products, string name, string spec)
    {
        var same = products.Where(p => p.IsActive && p.Name.Trim().Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // Fewer than two distinct specs, compared trimmed and case-insensitively, leaves nothing
        // to choose. For example, two products both specced "1kg" give an empty list.
        if (same.Select(p => p.Spec.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() < 2) return [];
        // A spec that already matches one candidate needs no question. Otherwise every same-named
        // active product is offered, including several that share a spec.
        return same.Any(p => p.Spec.Trim().Equals(spec.Trim(), StringComparison.OrdinalIgnoreCase)) ? [] : same;
    }

    /// <summary>needs가 참인 줄마다 규격을 묻는다. 묻지 않는 모드(ask false)면 그대로 둔다. 하나라도 취소하면 false.</summary>
    internal static bool PickForRows(IWin32Window owner, DataGridView grid, IEnumerable<DataGridViewRow> rows,
        IReadOnlyList<Product> products, Func<DataGridViewRow, bool> needs, bool ask)
    {
        if (!ask) return true;
        foreach (var row in rows)
        {
            if (row.IsNewRow || !needs(row)) continue;
            var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            if (name.Length == 0) continue;
            var choices = Choices(products, name, Convert.ToString(row.Cells["Spec"].Value) ?? "");
            if (choices.Count == 0) continue;
            using var dialog = new SizeChoiceDialog(name, choices);
            // Cancel, closing the dialog or having no selection aborts the whole batch. Rows
            // filled before this one keep their new values.
            if (dialog.ShowDialog(owner) != DialogResult.OK || dialog._list.SelectedIndex < 0) return false;
            var picked = choices[dialog._list.SelectedIndex];
            row.Cells["ProductId"].Value = picked.Id;
            if (grid.Columns.Contains("Code")) row.Cells["Code"].Value = picked.Code;
            row.Cells["Spec"].Value = picked.Spec;
            if (grid.Columns.Contains("Unit")) row.Cells["Unit"].Value = picked.Unit;
        }
        return true;
    }
}
