/*
 * Edits one product's label info: rows of field, name, value and a default flag in a grid, plus
 * one chosen label design in a combo box. The constructor loads the saved designs and the
 * product's stored values. It shows the "@양식" entry as the combo selection and every other entry
 * as a grid row. Grid handlers keep at most one checked default per field name. ReadValues turns
 * the grid back into values and adds the design entry, and SaveValues writes that list to the
 * database. The save button calls SaveValues and closes with OK; the close button only closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 품목별 라벨 정보. 항목·구분·값과 기본 여부, 주로 쓰는 라벨 양식을 적는다.
/// </summary>
internal sealed class LabelInfoForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly long _productId;
    /// <summary>
    /// Combo index 0 is the "(정하지 않음)" entry, so the design at list index i sits at combo index i +
    /// 1; both the constructor and ReadValues rely on this offset.
    /// </summary>
    private readonly List<LabelQuickDesign> _designs; // '주로 쓰는 양식' — 기본 라벨지
    internal readonly DataGridView Grid = UiHelpers.Grid(null);
    internal readonly ComboBox DesignBox;

    public LabelInfoForm(AppDb db, Product product)
    {
        _db = db;
        _productId = product.Id;
        _designs = LabelQuick.Load(db);
        Text = "라벨 정보 · " + (product.Spec.Length > 0 ? $"{product.Name} {product.Spec}" : product.Name);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(860, 520);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("맑은 고딕", 10f);

        // 위 — 주로 쓰는 양식(기본 라벨지)과 항목 추가 단추.
        var head = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(8, 8, 8, 4),
            WrapContents = true,
        };
        DesignBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        DesignBox.Items.Add("(정하지 않음)");
        foreach (var d in _designs) DesignBox.Items.Add(d.Name);

        var addMenu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        // Standard fields come first and database fields follow; ordinal Distinct drops any
        // repeats, so a field in both lists appears once, at its standard position.
        foreach (var f in LabelInfo.StandardFields.Concat(db.GetLabelInfoFields()).Distinct(System.StringComparer.Ordinal))
            addMenu.Items.Add(f, null, (_, _) => AddRow(f));
        var add = UiHelpers.OutlineButton("항목 추가 ▾");
        add.AutoSize = true;
        add.Click += (_, _) => addMenu.Show(add, new Point(0, add.Height));
        head.Controls.AddRange(new Control[]
        {
            new Label { Text = "주로 쓰는 라벨 양식", AutoSize = true, Margin = new Padding(0, 7, 4, 0) },
            DesignBox,
            new Label { Width = 16 },
            add,
        });

        Grid.Dock = DockStyle.Fill;
        Grid.ReadOnly = false;
        Grid.AllowUserToAddRows = true;
        Grid.RowHeadersVisible = false;
        Grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        Grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Field", HeaderText = "항목", Width = 150 });
        Grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "구분", Width = 110 });
        Grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Value", HeaderText = "값", Width = 420 });
        Grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Default", HeaderText = "기본", Width = 50 });
        // 체크칸은 한 번의 클릭으로 켜고 끄며, 다른 줄의 같은 항목 체크는 풀린다(인쇄할 때 한 항목에 하나를 고른다).
        Grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Committing right away makes a checkbox click raise CellValueChanged at once, rather
            // than only when the cell loses focus.
            if (Grid.IsCurrentCellDirty && Grid.CurrentCell is DataGridViewCheckBoxCell)
                Grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        Grid.CellValueChanged += (_, e) =>
        {
            // Header events and columns other than Default are ignored. Unchecking a row, or the
            // false values written below, re-enter this handler but stop at the next check.
            if (e.RowIndex < 0 || Grid.Columns[e.ColumnIndex].Name != "Default") return;
            if (Grid.Rows[e.RowIndex].Cells["Default"].Value is not true) return;
            // Field names are compared trimmed, and null counts as "". Example: two rows "중량" and
            // "중량 "; checking the second unchecks the first.
            var field = Convert.ToString(Grid.Rows[e.RowIndex].Cells["Field"].Value)?.Trim() ?? "";
            foreach (DataGridViewRow row in Grid.Rows)
                if (row.Index != e.RowIndex && !row.IsNewRow
                    && (Convert.ToString(row.Cells["Field"].Value)?.Trim() ?? "") == field)
                    row.Cells["Default"].Value = false;
        };

        var values = db.GetLabelInfo(product.Id);
        var design = LabelInfo.DesignOf(values);
        var idx = _designs.FindIndex(d => d.Id == design);
        // A stored design id that is not in the list gives idx = -1, which falls back to index 0,
        // "(정하지 않음)".
        DesignBox.SelectedIndex = idx >= 0 ? idx + 1 : 0;
        // The "@양식" entry is left out of the grid because the combo box shows it; ReadValues adds
        // it back.
        foreach (var v in values.Where(v => v.Field != "@양식"))
            Grid.Rows.Add(v.Field, v.Name, v.Value, v.IsDefault);

        // 아래 — 설명·저장
        var note = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 26,
            Padding = new Padding(10, 5, 10, 0),
            ForeColor = UiTheme.TextSecondary,
            Text = "같은 항목을 여러 줄 적으면 인쇄할 때 선택합니다(기본이 먼저 골라짐). 라벨 편집에서 '라벨 정보' 칸을 놓으면 찍힙니다.",
        };
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 48,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 6, 8, 6),
        };
        var okBtn = UiHelpers.OutlineButton("닫기");
        okBtn.Click += (_, _) => Close();
        var saveBtn = UiHelpers.PrimaryButton("저장");
        saveBtn.Click += (_, _) =>
        {
            SaveValues();
            DialogResult = DialogResult.OK;
            Close();
        };
        bottom.Controls.Add(okBtn);
        bottom.Controls.Add(saveBtn);

        Controls.Add(Grid);             // Fill 먼저 — Dock 바깥쪽부터
        Controls.Add(note);
        Controls.Add(head);
        Controls.Add(bottom);
        // Esc triggers the close button, so the dialog shuts without saving.
        CancelButton = okBtn;
    }

    private void AddRow(string field)
    {
        // This check is untrimmed and exact, unlike the default handler. The new row is marked
        // default only when no row already has this field.
        var exists = Grid.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && Convert.ToString(r.Cells["Field"].Value) == field);
        // 같은 항목을 여러 개 적으면 인쇄할 때 고를 수 있고, 있는 항목을 또 고르면 기본을 서로 뺏지 않는다.
        var row = Grid.Rows.Add(field, "", "", !exists);
        // Focus moves to the Value cell in edit mode, so the user can type the value straight
        // away.
        Grid.CurrentCell = Grid.Rows[row].Cells["Value"];
        Grid.BeginEdit(true);
    }

    /// <summary>화면 → 모델. DB에는 아직 쓰지 않는다.</summary>
    internal List<LabelInfoValue> ReadValues()
    {
        // Ending the edit commits text still being typed, so it is included in the read.
        Grid.EndEdit();
        var rows = Grid.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow)
            .Select(r => new LabelInfoValue(
                Convert.ToString(r.Cells["Field"].Value) ?? "",
                Convert.ToString(r.Cells["Name"].Value) ?? "",
                Convert.ToString(r.Cells["Value"].Value) ?? "",
                r.Cells["Default"].Value is true));
        // The grid rows go through Normalize before the design entry is appended, so the design
        // entry is added as it stands.
        var data = LabelInfo.Normalize(rows);
        if (DesignBox.SelectedIndex > 0)
            data.Add(new LabelInfoValue("@양식", "", _designs[DesignBox.SelectedIndex - 1].Id, true));
        return data;
    }

    /// <summary>
    /// The database is written only here; closing without saving discards the grid edits.
    /// </summary>
    internal void SaveValues() => _db.SaveLabelInfo(_productId, ReadValues());
}
