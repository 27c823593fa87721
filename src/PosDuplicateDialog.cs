/*
 * Lists groups of POS items that share a name and spec, lets the user untick the unused ones, and
 * saves the unticked codes into the hidden set kept by PosDuplicates. Codes already linked to a
 * product are shown read-only and always count as in use, so saving removes them from the hidden
 * set. Save starts from the full hidden set loaded at open, changes only codes shown in the grid,
 * and writes back only when something changed. Changed counts those changes.
 */
namespace JalvaTec;

/// <summary>🧹 중복 상품 정리 — 같은 이름·규격의 포스 상품 묶음을 보여 주고, 체크를 끈 상품은 연결 후보에서 숨긴다.
/// 이미 품목에 이어진 포스 코드는 숨기지 않는다. 바꾼 수는 Changed.</summary>
internal sealed class PosDuplicateDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly DataGridView _grid = UiHelpers.Grid("PosDuplicate.items");
    private readonly HashSet<string> _hidden;
    private readonly HashSet<string> _linked;

    /// <summary>숨김·다시 보임으로 바뀐 포스 상품 수.</summary>
    public int Changed { get; private set; }

    public PosDuplicateDialog(AppDb db)
    {
        _db = db;
        _hidden = PosDuplicates.LoadHidden(db);
        // Trimmed values of the POS item map count as linked codes.
        _linked = db.GetPosItemMap().Values.Select(v => v.Trim()).ToHashSet(StringComparer.Ordinal);
        Text = "중복 상품 정리";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(860, 560);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Use", HeaderText = "씀", Width = 50 });
        foreach (var (name, head, w) in new[] { ("Group", "묶음", 50), ("Name", "포스 상품", 260), ("Spec", "규격", 80), ("Barcode", "포스 코드", 130), ("Buy", "매입가", 80), ("Last", "최근매입", 100), ("Linked", "품목 연결", 80) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w, ReadOnly = true });
        // Commits each checkbox edit at once, so Save reads the ticked value.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        int n = 0;
        // n numbers the groups from 1 in the order Groups returns them and fills the group column.
        foreach (var group in PosDuplicates.Groups(db.GetPosItems()))
        {
            n++;
            foreach (var it in group)
            {
                var code = it.Barcode.Trim();
                bool linked = _linked.Contains(code);
                // A row starts ticked unless its code is hidden, and LastBuyDate text longer than
                // 10 characters is cut to its first 10.
                int r = _grid.Rows.Add(!_hidden.Contains(code), n, it.Name, it.Spec, code, it.BuyPrice.ToString("#,0"),
                    it.LastBuyDate.Length >= 10 ? it.LastBuyDate[..10] : it.LastBuyDate, linked ? "연결됨" : "");
                // Tag keeps the trimmed code so Save can map each row back to it.
                _grid.Rows[r].Tag = code;
                if (linked) _grid.Rows[r].Cells["Use"].ReadOnly = true;
            }
        }
        var note = new Label
        {
            Dock = DockStyle.Top, Height = 40, Padding = new Padding(10, 10, 10, 0), ForeColor = UiTheme.TextSecondary,
            Text = n == 0 ? "중복으로 보이는 포스 상품이 없습니다." : $"같은 이름·규격 묶음 {n}개 — 쓰지 않는 상품은 [씀] 체크를 끄세요. 포스에서 지우지는 않습니다.",
        };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 8, 6) };
        var cancel = UiHelpers.OutlineButton("닫기");
        var save = UiHelpers.PrimaryButton("저장");
        cancel.Click += (_, _) => Close();
        save.Click += (_, _) => { Save(); DialogResult = DialogResult.OK; Close(); };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(save);
        Controls.Add(_grid);
        Controls.Add(note);
        Controls.Add(bottom);
        CancelButton = cancel;
    }

    internal DataGridView GridForTest => _grid;

    /// <summary>체크를 끈 상품은 숨기고, 다시 켠 상품은 숨김에서 뺀다. 묶음 밖의 숨김은 그대로 둔다.</summary>
    internal void Save()
    {
        _grid.EndEdit();
        // Works on a copy so _hidden keeps the state at open; hidden codes that appear in no group
        // are carried over untouched.
        var hidden = new HashSet<string>(_hidden, StringComparer.Ordinal);
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.Tag is not string code) continue;
            bool use = row.Cells["Use"].Value is true || _linked.Contains(code);
            // HashSet Remove and Add return true only when the set changes, so Changed counts real
            // toggles; for example, unticking a code that is already hidden adds nothing and is
            // not counted.
            if (use ? hidden.Remove(code) : hidden.Add(code)) Changed++;
        }
        // Nothing is written when no code changed.
        if (Changed > 0) PosDuplicates.SaveHidden(_db, hidden);
    }
}
