/*
 * Shows the partner-card changes proposed from one Hometax file as an editable grid, one row per
 * change, with an "Apply" checkbox that starts at each change's default. The user ticks rows one
 * at a time or uses the select-all and clear buttons. The apply button gathers the ticked changes
 * into SelectedChanges and closes with OK. Skip, which Escape also triggers, leaves
 * SelectedChanges empty and closes with Cancel. Collect maps grid row i to change i, so rows must
 * stay in input order.
 */
using System.ComponentModel;
using System.Drawing;

namespace JalvaTec;

/// <summary>
/// "거래처 카드 정리" 체크리스트 — 홈택스 파일 하나에 대한 기본 미리보기. 체크된 줄만 반영합니다.
/// </summary>
internal sealed class HometaxPartnerDialog : FitDialogForm {
    /// <summary>
    /// Kept in input order; Collect relies on grid row i being built from element i here.
    /// </summary>
    private readonly IReadOnlyList<HometaxImport.PartnerChange> _changes;
    private readonly DataGridView _grid = UiHelpers.Grid("HometaxImport.partners");

    /// <summary>
    /// Starts empty and is set only by the apply and skip buttons, so a dialog closed any other way
    /// reports no changes.
    /// </summary>
    public List<HometaxImport.PartnerChange> SelectedChanges { get; private set; } = new();

    public HometaxPartnerDialog(IReadOnlyList<HometaxImport.PartnerChange> changes) {
        _changes = changes;
        Text = "거래처 카드 정리 — 홈택스 사업자 정보";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1100, 600);
        MinimumSize = new Size(860, 420);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            RowCount = 4,
            Padding = new Padding(14),
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); // 전체 선택 toolbar
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // 그리드
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));  // 반영/건너뛰기
        Controls.Add(layout);

        layout.Controls.Add(UiHelpers.PageHeader("거래처 카드 정리",
            "홈택스 파일의 사업자 정보로 거래처 카드를 만들거나 빈 칸을 채웁니다(체크된 줄만 반영)."), 0, 0);

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var checkAll = UiHelpers.SoftButton("✅ 전체 선택");
        checkAll.Click += (_, _) => SetAll(true);
        var uncheckAll = UiHelpers.SoftButton("전체 해제");
        uncheckAll.Click += (_, _) => SetAll(false);
        toolbar.Controls.Add(checkAll);
        toolbar.Controls.Add(uncheckAll);
        layout.Controls.Add(toolbar, 0, 1);

        // The grid is made editable so the checkbox column can be toggled; each text column below
        // is set read-only on its own.
        _grid.ReadOnly = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Apply", HeaderText = "적용", Width = 50 });

        foreach (var (name, header, width) in new[] {
                     ("Action", "조치", 210),
                     ("Partner", "거래처", 170),
                     ("BizNo", "사업자번호", 110),
                     ("Field", "항목", 90),
                     ("Current", "현재 값", 200),
                     ("FromFile", "파일 값", 260)}) {
            _grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = name, HeaderText = header, Width = width, ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
        }
        // The grid-wide auto-size mode is None, so this column alone stretches to take the
        // remaining width.
        _grid.Columns["FromFile"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

        var gridRows = new List<DataGridViewRow>(changes.Count);
        foreach (var change in changes) {
            var row = new DataGridViewRow();
            // Values go in column order: the checkbox gets DefaultChecked, then the six text
            // columns; an empty current value is shown as a placeholder instead of a blank cell.
            row.CreateCells(_grid,
                change.DefaultChecked,
                change.ActionText,
                change.PartnerName,
                InputFormat.BusinessNumber(change.BizNo),
                change.FieldText,
                change.Current.Length > 0 ? change.Current : "(비어 있음)",
                change.FromFile);
            // Create rows use the success colour and Replace rows the dark warning colour; every
            // other action uses the normal text colour.
            Color actionColor = change.Action switch {
                HometaxImport.PartnerChangeAction.Create => UiTheme.Success,
                HometaxImport.PartnerChangeAction.Replace => UiTheme.WarningDark,
                _ => UiTheme.TextPrimary,
            };
            row.Cells[1].Style.ForeColor = actionColor;
            row.Cells[1].Style.Font = new Font("맑은 고딕", 9.0f, System.Drawing.FontStyle.Bold);
            gridRows.Add(row);
        }
        _grid.Rows.AddRange(gridRows.ToArray());

        // A checkbox click stays an uncommitted edit until the cell loses focus; committing as
        // soon as the cell turns dirty makes the cell's Value match the click right away.
        _grid.CurrentCellDirtyStateChanged += (_, _) => {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell?.OwningColumn?.Name == "Apply") {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };

        layout.Controls.Add(_grid, 0, 2);

        // Right-to-left flow puts the first-added apply button at the far right, with skip to its
        // left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var apply = UiHelpers.PrimaryButton("선택 반영");
        apply.Click += (_, _) => {
            SelectedChanges = Collect();
            DialogResult = DialogResult.OK;
        };
        var skip = UiHelpers.SoftButton("건너뛰기");
        skip.Click += (_, _) => {
            SelectedChanges = new List<HometaxImport.PartnerChange>();
            DialogResult = DialogResult.Cancel;
        };
        buttons.Controls.Add(apply);
        buttons.Controls.Add(skip);
        layout.Controls.Add(buttons, 0, 3);

        // Escape clicks skip, so it also clears SelectedChanges and returns Cancel.
        CancelButton = skip;
    }

    private void SetAll(bool value) {
        // Ending any pending edit first keeps a half-finished checkbox edit from being left over
        // once the values are set directly.
        _grid.EndEdit();
        foreach (DataGridViewRow row in _grid.Rows) {
            row.Cells["Apply"].Value = value;
        }
    }

    private List<HometaxImport.PartnerChange> Collect() {
        _grid.EndEdit();
        var chosen = new List<HometaxImport.PartnerChange>();
        // Bounded by both counts, so rows or changes beyond the shorter list are ignored.
        for (var i = 0; i < _grid.Rows.Count && i < _changes.Count; i++) {
            // A null cell value counts as unchecked.
            if (Convert.ToBoolean(_grid.Rows[i].Cells["Apply"].Value ?? false, System.Globalization.CultureInfo.InvariantCulture)) {
                chosen.Add(_changes[i]);
            }
        }
        return chosen;
    }

    // ----- Smoke 테스트 보조 -----

    internal void SetCheckedForTest(int index, bool value) =>
        _grid.Rows[index].Cells["Apply"].Value = value;

    /// <summary>
    /// Runs the same gathering as the apply button without setting SelectedChanges or closing the
    /// dialog.
    /// </summary>
    internal List<HometaxImport.PartnerChange> CollectForTest() => Collect();

    internal int RowCountForTest => _grid.Rows.Count;
}
