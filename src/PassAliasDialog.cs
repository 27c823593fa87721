/*
 * Shows the stored item matching rules (a keyword found inside my item name, mapped to a report
 * item name) in an editable grid and writes them back through PassService. The constructor loads
 * the rules, builds the grid and wires its editing behaviour: searchable target combo, Korean
 * input in the keyword column, placeholder painting, row picking and renumbering. Apply validates
 * the rows, saves them and re-runs matching on pending reports. _dirty tracks unsaved edits so
 * closing can prompt. AppliedAny tells the caller whether any save happened.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 품목 매칭 규칙 표 — 내 품목명(포함 글자) → 신고 품목명.
/// 저장 즉시 부분일치 신고에 반영(PassService.SaveAliases + ResyncPending).
/// </summary>
sealed class PassAliasDialog : FitDialogForm
{
    /// <summary>
    /// Database handle passed to every PassService call: known names, loading, saving and resync.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Row picked by clicking its No cell. The delete button prefers it over CurrentRow, and it is
    /// cleared once the current cell moves to another row.
    /// </summary>
    private DataGridViewRow? _pickedRow;   // 클릭해서 휘색처럼 보이게 잠시 남김
    /// <summary>
    /// Set by row removal and by value changes outside the No column. Only a successful Apply
    /// clears it, and FormClosing prompts only while it is true.
    /// </summary>
    private bool _dirty;

    /// 적용을 1회라도 눌렀는가 — 호출부가 판정을 다시 돌릴지(스캔 필요 여부) 기준.
    public bool AppliedAny { get; private set; }

    /// <summary>
    /// AllowUserToAddRows keeps a trailing new row, which Renumber leaves blank and Apply skips.
    /// </summary>
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = true,
        RowHeadersVisible = false,
        BackgroundColor = Color.White,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowTemplate = { Height = 30 },
    };
    private readonly Label _status = new StandardIconLabel
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.FromArgb(0x16, 0x65, 0x34),
    };

    public PassAliasDialog(AppDb db)
    {
        _db = db;
        Text = "품목 매칭 규칙 (내 품목명 → 신고 품목명)";
        MinimumSize = new Size(600, 440);
        Size = new Size(640, 480);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        ModalWindowGuard.Attach(this);

        var wrap = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(12),
        };
        wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));   // 설명은 3줄 — 잘리지 않게
        wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(wrap);

        wrap.Controls.Add(new StandardIconLabel
        {
            Dock = DockStyle.Fill,
            Text = "내 품목명에 왼쪽 글자가 들어 있으면 오른쪽 신고 품목으로 잡습니다. (사전 자동 판정보다 우선)\n" +
                   "예) \"짬뽕양파\" → 깐양파  :  '짬뽕양파(중국산)' 매출이 깐양파 잔량에서 배정됩니다.",
            ForeColor = UiTheme.TextSecondary,
        }, 0, 0);

        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "No", HeaderText = "No", ReadOnly = true, FillWeight = 12,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, ForeColor = UiTheme.TextFaint },
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Keyword", HeaderText = "내 품목명에 포함된 글자 (클릭해서 입력)", FillWeight = 46,
        });
        var target = new DataGridViewComboBoxColumn
        {
            Name = "Target", HeaderText = "신고 품목명 (글자로 검색 가능)",
            FlatStyle = FlatStyle.Flat, FillWeight = 42,
        };
        // Targets start as the known item names. Saved targets outside that list are added while
        // loading, so their cells can still show a value.
        target.Items.AddRange(PassService.KnownItemNames(db).ToArray());
        _grid.Columns.Add(target);

        foreach (var (keyword, targetName) in PassService.LoadAliases(db))
        {
            // Add() 직후엔 행 끝의 새 행(NewRow)이 Rows[i]를 밀 수 있다 — 반환된 인덱스로 짚는다.
            var i = _grid.Rows.Add();
            _grid.Rows[i].Cells["Keyword"].Value = keyword;
            // A combo cell whose value is not in Items raises DataError, so the saved name is
            // added to Items before it is assigned.
            if (!target.Items.Contains(targetName)) target.Items.Add(targetName);
            _grid.Rows[i].Cells["Target"].Value = targetName;
        }
        // 칸 값 오류는 예외 창 대신 조용히 넘긴다. 저장은 Apply 때만.
        _grid.DataError += (_, e) => e.ThrowException = false;
        // 신고 품목명 칸은 글자를 치면 일치하는 품목이 제안된다(검색식). 목록에 없는 글자는 검증 때 목록에 추가된다.
        _grid.EditingControlShowing += (_, e) =>
        {
            if (e.Control is ComboBox combo)
            {
                // DropDown style allows free typing. Without it, the names that CellValidating
                // adds could not be entered at all.
                combo.DropDownStyle = ComboBoxStyle.DropDown;
                combo.AutoCompleteMode = AutoCompleteMode.Suggest;
                combo.AutoCompleteSource = AutoCompleteSource.ListItems;
                combo.ImeMode = ImeMode.Hangul;
            }
        };
        _grid.CellValidating += (_, e) =>
        {
            if (e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Target")
            {
                // FormattedValue is the raw typed text before it is committed. Adding it to Items
                // first lets an unlisted name such as "양파" be accepted as the cell value rather
                // than rejected.
                var typed = Convert.ToString(e.FormattedValue)?.Trim();
                if (!string.IsNullOrEmpty(typed) && !target.Items.Contains(typed)) target.Items.Add(typed);
            }
        };
        // 내 품목명 칸은 들어가기만 해도 입력기를 한글로. 편집이 시작된 뒤엔 TextBox까지 한 번 더 무장.
        _grid.CellEnter += (_, e) =>
        {
            if (e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Keyword") return;
            KoreanIme.Prepare(_grid, arm: false);
            // Deferred until the grid has finished entering the cell. Focus may have moved or the
            // form closed meanwhile, hence the checks inside.
            BeginInvoke(() =>
            {
                if (IsDisposed || _grid.IsDisposed) return;
                if (_grid.CurrentCell?.OwningColumn?.Name != "Keyword") return;
                if (!_grid.IsCurrentCellInEditMode) _grid.BeginEdit(true);
                if (_grid.EditingControl is TextBox tb) KoreanIme.Prepare(tb, arm: false);
            });
        };
        // 입력란처럼 보이게(흐린 안내 문구). 편집 중일 때는 그리지 않는다.
        _grid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Keyword") return;
            // The cell currently being edited shows its real editor, so no hint is drawn there.
            if (_grid.IsCurrentCellInEditMode && _grid.CurrentCell?.RowIndex == e.RowIndex
                && _grid.CurrentCell?.OwningColumn?.Name == "Keyword") return;
            if (Convert.ToString(e.Value) is { Length: > 0 }) return;
            // Paints the normal background and borders, then draws the hint over them. Handled
            // stops the default paint from overwriting it.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            TextRenderer.DrawText(e.Graphics, "예: 짬뽕양파  (클릭해서 입력)", Font, e.CellBounds,
                Color.FromArgb(0xB0, 0xB8, 0xC4), TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        };
        _grid.CellClick += (_, e) =>
        {
            // Only existing rows can be picked, so the trailing new row is never highlighted or
            // deleted.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "No"
                && !_grid.Rows[e.RowIndex].IsNewRow)
            {
                _grid.ClearSelection();
                HighlightPickedRow(_grid.Rows[e.RowIndex]);
            }
        };
        // 포커스가 다른 행으로 옮겨지면(키보드·전체선택 등) 휘색 해제
        _grid.CurrentCellChanged += (_, _) =>
        {
            if (_pickedRow is not null && !ReferenceEquals(_grid.CurrentCell?.OwningRow, _pickedRow))
                HighlightPickedRow(null);
        };
        _grid.RowsAdded += (_, _) => Renumber();
        // Removal counts as an unsaved change. Renumbering keeps No sequential: deleting row 2 of
        // 3 turns the old row 3 into 2.
        _grid.RowsRemoved += (_, _) => { Renumber(); _dirty = true; };
        _grid.CellValueChanged += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name != "No") _dirty = true; };
        wrap.Controls.Add(_grid, 0, 1);
        wrap.Controls.Add(_status, 0, 2);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
        };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var apply = UiHelpers.PrimaryButton("✔ 적용");
        apply.Click += (_, _) => Apply();
        var del = UiHelpers.SoftButton("🗑 선택 행 삭제");
        del.Click += (_, _) =>
        {
            // Uses the picked row if there is one, otherwise the current row. The trailing new row
            // cannot be removed.
            var row = _pickedRow ?? _grid.CurrentRow;
            if (row is { IsNewRow: false })
            {
                // Dropped before removal so a later HighlightPickedRow does not restyle a row that
                // has left the grid.
                if (ReferenceEquals(row, _pickedRow)) _pickedRow = null;
                _grid.Rows.Remove(row);
            }
        };
        buttons.Controls.Add(close);
        buttons.Controls.Add(apply);
        buttons.Controls.Add(del);
        wrap.Controls.Add(buttons, 0, 3);

        // Esc goes through Close, so the FormClosing prompt still applies.
        CancelButton = close;
        Renumber();

        FormClosing += (_, e) =>
        {
            // Yes applies and stays open if validation fails. No closes and discards the edits.
            // Cancel keeps the dialog open.
            if (!_dirty) return;
            var ans = MessageBox.Show(this, "적용하지 않은 변경이 있습니다. 적용하고 닫을까요?", "품목 매칭 규칙",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (ans == DialogResult.Yes) { if (!Apply()) e.Cancel = true; }
            else if (ans == DialogResult.Cancel) e.Cancel = true;
        };
    }

    private void Renumber()
    {
        // Numbers are the 1-based row index, and the new row shows an empty string.
        for (var i = 0; i < _grid.Rows.Count; i++)
            _grid.Rows[i].Cells["No"].Value = _grid.Rows[i].IsNewRow ? "" : (i + 1).ToString();
    }

    private void HighlightPickedRow(DataGridViewRow? row)
    {
        // Restores the previous row's color before marking the new one. Passing null only clears
        // the highlight.
        if (_pickedRow is not null) _pickedRow.DefaultCellStyle.BackColor = Color.Empty;
        _pickedRow = row;
        if (_pickedRow is not null) _pickedRow.DefaultCellStyle.BackColor = Color.FromArgb(0xBF, 0xDB, 0xFE);
    }

    /// 저장 + 미제출 신고 즉시 재판정. true=성공(창 닫기 허용).
    private bool Apply()
    {
        // Commits the cell still being edited so its text is read below.
        _grid.EndEdit();
        var rows = new List<(string, string)>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            var k = (Convert.ToString(r.Cells["Keyword"].Value) ?? "").Trim();
            var t = (Convert.ToString(r.Cells["Target"].Value) ?? "").Trim();
            // Rows with both cells blank are skipped silently. A half-filled row aborts the whole
            // apply with nothing saved.
            if (k.Length == 0 && t.Length == 0) continue;
            if (k.Length == 0 || t.Length == 0)
            {
                MessageBox.Show(this, "글자와 신고 품목명을 둘 다 채워 주세요 (필요 없는 줄은 [선택 행 삭제]).", "품목 매칭 규칙");
                return false;
            }
            rows.Add((k, t));
        }
        // Rules are passed in grid order; duplicate keywords are not merged here.
        PassService.SaveAliases(_db, rows);
        // The count of pending reports re-judged is shown in the status line below.
        var affected = PassService.ResyncPending(_db);
        _dirty = false;
        AppliedAny = true;
        _status.Text = $"✔ 적용됐습니다 — 규칙 {rows.Count}개 저장, 미제출 신고 {affected}건 재판정. 신고 현황에 바로 반영됩니다.";
        return true;
    }
}
