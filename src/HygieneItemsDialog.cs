/*
 * Lets the user edit a template's inspection items in a grid with name, standard and
 * maximum-temperature columns. Existing items, or the template's defaults when reset is pressed,
 * are loaded as rows. On save, Collect converts the rows back into Items. Items stays an empty
 * list when the dialog is cancelled.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>위생일지 점검 항목 편집 — 자체위생관리기준은 매장마다 항목이 다르니(냉장·원두커피 등)
/// 행 더하기/지우기가 필수. '매장 표준' 템플릿을 시트에서 직접 고친다.</summary>
internal sealed class HygieneItemsDialog : FitDialogForm
{
    private readonly string _template;
    private readonly DataGridView _grid = UiHelpers.Grid("HygieneItems");

    public List<HygieneTemplates.Item> Items { get; private set; } = new();

    public HygieneItemsDialog(List<HygieneTemplates.Item> items, string template)
    {
        _template = template;
        Text = "점검 항목 수정 — " + template;
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(860, 560);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(12) };
        root.RowStyles.Add(new RowStyle());
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(root);

        root.Controls.Add(new Label
        {
            Text = "자체위생관리기준은 매장이 정합니다. 행을 더하거나(맨 아래 빈 줄) 지우고(줄 선택한 뒤 Delete), 온도 항목은 '상한(℃)'에 숫자를 입력하세요. 오늘 이후 새로 쓰는 일지부터 바뀝니다.",
            AutoSize = true, MaximumSize = new Size(820, 0), ForeColor = UiTheme.TextMuted
        }, 0, 0);

        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = true;
        _grid.AllowUserToDeleteRows = true;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "점검 항목", Width = 320 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Standard", HeaderText = "기준", Width = 300 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Max", HeaderText = "상한(℃)", Width = 90 });
        foreach (var it in items)
            _grid.Rows.Add(it.Name, it.Standard, it.Max?.ToString("0.#") ?? "");
        root.Controls.Add(_grid, 0, 1);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var save = UiHelpers.PrimaryButton("저장");
        save.Click += (_, _) => { Collect(); DialogResult = DialogResult.OK; };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        var reset = UiHelpers.SoftButton("기본 항목으로");
        // Reset only replaces the grid rows; nothing is kept unless the user then saves.
        reset.Click += (_, _) =>
        {
            _grid.Rows.Clear();
            foreach (var it in HygieneTemplates.Default(_template))
                _grid.Rows.Add(it.Name, it.Standard, it.Max?.ToString("0.#") ?? "");
        };
        buttons.Controls.AddRange(new Control[] { save, cancel, reset });
        root.Controls.Add(buttons, 0, 2);
    }

    private void Collect()
    {
        // EndEdit commits a cell still being edited, which would otherwise be missing from the
        // read values.
        _grid.EndEdit();
        Items = _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => (
                Name: (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim(),
                Standard: (Convert.ToString(r.Cells["Standard"].Value) ?? "").Trim(),
                Max: Convert.ToString(r.Cells["Max"].Value) ?? ""))
            .Where(x => x.Name.Length > 0)
            .Select(x => new HygieneTemplates.Item(x.Name, x.Standard,
                decimal.TryParse(x.Max, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null))
            .ToList();
    }
}
