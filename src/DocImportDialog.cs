/*
 * Shows a prepared import plan as an editable grid, so the user can tick which candidates to add
 * and correct each one's folder, date, title and owner before accepting. The constructor builds
 * the summary line and one row per plan candidate, and tags each row with its ImportCandidate;
 * rows already stored are greyed out and locked. Folder choices come from the database list minus
 * the "meattrade" key. Picking the trailing new-folder item runs NewFolder, which adds a folder
 * and rebuilds the choices. Edits stay in the grid until the review box is ticked and OK is
 * pressed, when Collect copies them back onto the candidates.
 */
#nullable enable
using System.Data;
using static JalvaTec.UiTheme;

namespace JalvaTec;

/// <summary>문서 가져오기 결과 검수 + 철 지정 + 중복/다른 판 확인. 원본 파일 이동/삭제는 절대 하지 않음.</summary>
internal sealed class DocImportDialog : FitDialogForm
{
    /// <summary>
    /// Sentinel kept as the last combo item. Choosing it in a Folder cell starts the new-folder
    /// flow, and Collect never matches it to a folder key.
    /// </summary>
    private const string NewFolderItem = "＋ 새 철 만들기…";

    private readonly AppDb _db;
    private readonly ImportPlan _plan;
    /// <summary>
    /// Not readonly because NewFolder reloads it after adding a folder. Both the combo items and
    /// Collect's text-to-key lookup read from it, so they must stay in step.
    /// </summary>
    private List<DocFolder> _folders;
    private readonly Label _summary = new()
    {
        AutoSize = true, Font = F(12f, FontStyle.Bold),
        Padding = new Padding(0, 4, 0, 8),
        MaximumSize = new Size(1100, 0)
    };
    private readonly DataGridView _grid = UiHelpers.Grid("DocImport");
    /// <summary>
    /// Folder cells hold display text of the form icon, space, name rather than keys. Collect turns
    /// the text back into a key by matching it against _folders.
    /// </summary>
    private readonly DataGridViewComboBoxColumn _folderCol = new()
    {
        Name = "Folder", HeaderText = "철", FlatStyle = FlatStyle.Flat,
        DisplayStyleForCurrentCellOnly = false
    };
    private readonly Button _ok = UiHelpers.PrimaryButton("📥 등록");
    /// <summary>
    /// The handler does not run NewFolder again or recount the OK button while this is set.
    /// </summary>
    private bool _busy;  // NewFolder로 철 목록을 다시 채우는 중 — 칸 이벤트가 거듭 끼지 않게

    public DocImportDialog(AppDb db, ImportPlan plan)
    {
        _db = db;
        _plan = plan;
        _folders = db.GetDocFolders().Where(f => f.Key != "meattrade").ToList();
        Text = "폴더에서 한 번에 가져오기 — 확인하고 넣기"; Font = F(11);
        StartPosition = FormStartPosition.CenterParent; Size = new Size(1240, 760);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1,
            Padding = new Padding(14)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        // Stored rows are subtracted from the "to add" figure. For example, 12 rows with 3 already
        // stored shows 9.
        var stored = plan.Rows.Count(r => r.AlreadyStored);
        var moved = plan.Rows.Count(r => r.OtherVersion);
        _summary.Text = $"파일 {plan.Files}개 → 넣을 서류 {plan.Rows.Count - stored}개"
            + (plan.Duplicates > 0 ? $"  ·  똑같은 사본 {plan.Duplicates}개는 하나로 합침(건너뜀)" : "")
            + (moved > 0 ? $"  ·  이름은 같고 내용이 다른 판 {moved}개(모두 넣고 한 카드로 묶음)" : "")
            + (stored > 0 ? $"  ·  이미 서류함에 있음 {stored}개" : "")
            + (plan.Unsupported > 0 ? $"  ·  서류 아닌 파일 {plan.Unsupported}개 제외" : "");
        layout.Controls.Add(_summary, 0, 0);
        layout.Controls.Add(new Label
        {
            Text = "철·제목·날짜가 틀리면 칸을 눌러 수정하세요. 원래 파일은 옮기거나 지우지 않고 장부 폴더로 복사만 합니다.",
            AutoSize = true, ForeColor = TextMuted, Padding = new Padding(0, 0, 0, 6)
        }, 0, 1);

        _grid.ReadOnly = false; _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        _grid.RowTemplate.Height = 32;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Use", HeaderText = "추가", Width = 56 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "File", HeaderText = "파일", ReadOnly = true });
        // Items are filled before any row is added, so each row's starting folder text can be
        // found in the list.
        FillFolderItems();
        _grid.Columns.Add(_folderCol);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "날짜" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", HeaderText = "제목" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Person", HeaderText = "주인" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Note", HeaderText = "비고", ReadOnly = true });
        GridLayoutKit.Apply(_grid, "DocImport",
            required: new[] { "Use", "File", "Folder", "Title" },
            widths: new Dictionary<string, int>
            {
                ["Use"] = 56, ["File"] = 330, ["Folder"] = 190,
                ["Date"] = 100, ["Title"] = 270, ["Person"] = 80, ["Note"] = 250
            });

        foreach (var cand in plan.Rows)
        {
            // Cell values must follow the column order: Use, File, Folder, Date, Title, Person,
            // Note.
            var i = _grid.Rows.Add(
                cand.Import, cand.RelPath, NameOf(cand.Folder), cand.Date, cand.Title, cand.Person, cand.NoteText);
            // The tag lets later handlers and Collect reach the candidate without matching on
            // text.
            _grid.Rows[i].Tag = cand;
            if (cand.AlreadyStored)
            {
                // 이미 들어 있는 서류 — 무엇과 같은지 비고에 보입니다. 넣지는 않음.
                _grid.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
                // Locked rows are also skipped by SetAll and UpdateOk, and Collect forces their
                // Import to false.
                _grid.Rows[i].ReadOnly = true;
            }
            else if (cand.OtherVersion)
            {
                _grid.Rows[i].Cells["Note"].Style.ForeColor = Color.FromArgb(180, 83, 9);  // 확인 필요 — 판이 다름
            }
            else if (cand.SkippedCopies > 0)
            {
                _grid.Rows[i].Cells["Note"].Style.ForeColor = Color.FromArgb(22, 101, 52);  // 같은 파일 사본이 합쳐짐
            }
        }

        // Checkbox and combo edits are committed at once, so CellValueChanged fires on the click
        // or selection itself rather than only when the cell is left. This keeps the OK count and
        // the new-folder prompt immediate.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell or DataGridViewComboBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            // Ignores value changes that NewFolder makes itself, such as putting back the earlier
            // folder text, so they cannot re-enter it.
            if (_busy || e.RowIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].Name == "Folder"
                && Equals(_grid.Rows[e.RowIndex].Cells["Folder"].Value, NewFolderItem))
                NewFolder(e.RowIndex);
            if (_grid.Columns[e.ColumnIndex].Name == "Use") UpdateOk();
        };
        // Grid data errors are swallowed instead of thrown. One example is a Folder value that is
        // not a combo item, like NameOf's fallback text for an unknown key.
        _grid.DataError += (_, e) => e.ThrowException = false;
        layout.Controls.Add(_grid, 0, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        _ok.AutoSize = true;
        _ok.Font = F(12.5f, FontStyle.Bold);
        var reviewed = new CheckBox
        {
            Name = "DocumentImportReviewed",
            Text = "날짜·사업장·철을 원본과 확인했습니다",
            AutoSize = true,
            Padding = new Padding(4, 8, 4, 0)
        };
        _ok.Click += (_, _) =>
        {
            // The tick is checked before Collect, so no candidate is changed until the user
            // confirms the review.
            if (!reviewed.Checked)
            {
                MessageBox.Show(this,
                    "날짜는 파일 이름으로 짐작한 값일 수 있습니다. 원본의 날짜·사업장·철을 확인하고 체크하세요.",
                    "서류 검수");
                return;
            }

            // 잘못된 날짜 입력에서 폼이 닫히지 않도록 OK(DialogResult)를 검증한 뒤에만 설정
            if (Collect()) DialogResult = DialogResult.OK;
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        buttons.Controls.AddRange(new Control[]
        {
            _ok, cancel,
            Soft("☑ 모두 선택", () => SetAll(true)),
            Soft("☐ 모두 해제", () => SetAll(false)),
            Soft("＋ 새 철 만들기", () => NewFolder(_grid.CurrentRow?.Index ?? -1)),
            reviewed
        });
        layout.Controls.Add(buttons, 0, 3);
        CancelButton = cancel;

        // Local helper that makes an auto-sized soft button running the given action on click.
        Button Soft(string t, Action a)
        {
            var b = UiHelpers.SoftButton(t);
            b.AutoSize = true; b.Click += (_, _) => a();
            return b;
        }

        // Sets the initial label and enabled state from the plan's own Import flags.
        UpdateOk();
    }

    /// <summary>철 목록(콤보상자·"새 철" 항목)을 현재 _folders로 채웁니다 — 뜰 때 한 번, 새 철이 생길 때 다시.</summary>
    private void FillFolderItems()
    {
        _folderCol.Items.Clear();
        foreach (var f in _folders) _folderCol.Items.Add(f.Icon + " " + f.Name);
        _folderCol.Items.Add(NewFolderItem);
    }

    /// <summary>
    /// Turns a folder key into combo display text. An unknown key falls back to a folder icon plus
    /// DefaultName("other") instead of returning null.
    /// </summary>
    private string NameOf(string key)
    {
        var f = _folders.FirstOrDefault(f => f.Key == key);
        return f == null ? "📁 " + DocCabinet.DefaultName("other") : f.Icon + " " + f.Name;
    }

    /// <summary>철 칸의 "새 철 만들기" — 철 만들기 창을 열어 새 철을 만들고, 그 행의 철 칸에 바로 넣습니다.
    /// 같은 폴더의 비슷한 서류가 있으면 함께 옮기자고 물어봄(OCR 종류로 짐작한 철을 고쳤으니 —
    /// 사진만 옮겨지지 않도록).</summary>
    private void NewFolder(int rowIndex)
    {
        _busy = true;
        try
        {
            // Holds the display text of the candidate's planned folder, not the cell's current
            // value. On cancel or failure the cell returns to the plan's folder even if the user
            // picked another one earlier. It is null when there is no row or no tag, and then
            // nothing is restored.
            var before = rowIndex < 0 || _grid.Rows[rowIndex].Tag is not ImportCandidate cur
                ? null : (string?)NameOf(cur.Folder);
            using var dlg = new FolderEditDialog("새 철 만들기", "", "📁", DocCabinet.Colors[0]);
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                if (rowIndex >= 0 && before != null)
                    _grid.Rows[rowIndex].Cells["Folder"].Value = before;  // 혹시 콤보가 '새 철' 항목으로 남았으면 되돌림
                return;
            }
            string key;
            // AddDocFolder returns the new key. An ArgumentException is shown and the row
            // reverted; other exceptions propagate, and the finally block still clears _busy.
            try { key = _db.AddDocFolder(dlg.FolderName, dlg.IconText, dlg.ColorHex); }
            catch (ArgumentException ex)
            {
                MessageBox.Show(this, ex.Message, Text);
                if (rowIndex >= 0 && before != null)
                    _grid.Rows[rowIndex].Cells["Folder"].Value = before;
                return;
            }
            // Reloads with the same filter as the constructor, so the new folder becomes a choice
            // and Collect's text lookup can resolve it.
            _folders = _db.GetDocFolders().Where(f => f.Key != "meattrade").ToList();
            FillFolderItems();                                          // 새 철을 선택지에 넣고 "새 철" 항목을 다시 맨 뒤로
            if (rowIndex >= 0)
            {
                _grid.Rows[rowIndex].Cells["Folder"].Value = NameOf(key);  // 방금 고른 행에 바로 넣기(도로 '새 철' 뜨지 않음)
                // 같은 폴더의 비슷한 서류(OCR이 같은 종류로 짐작한 것)도 함께 옮길지 물어봄
                if (_grid.Rows[rowIndex].Tag is ImportCandidate cand)
                {
                    // Candidates count as alike when they are not stored, sit in the same
                    // directory of RelPath and share the guessed category with the chosen row. The
                    // chosen row itself is excluded.
                    var alike = _grid.Rows.Cast<DataGridViewRow>()
                        .Where(r => r.Index != rowIndex && r.Tag is ImportCandidate o && !o.AlreadyStored
                            && Path.GetDirectoryName(o.RelPath) == Path.GetDirectoryName(cand.RelPath)
                            && o.Guess.Category == cand.Guess.Category)
                        .ToList();
                    if (alike.Count > 0 && MessageBox.Show(this,
                            $"같은 폴더의 비슷한 서류 {alike.Count}개도 '{dlg.FolderName}' 철로 넣을까요?",
                            Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                        foreach (var o in alike) o.Cells["Folder"].Value = NameOf(key);
                }
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Changes only rows that are not already stored, then refreshes the OK button once at the end.
    /// </summary>
    private void SetAll(bool on)
    {
        foreach (DataGridViewRow r in _grid.Rows)
            if (r.Tag is ImportCandidate c && !c.AlreadyStored) r.Cells["Use"].Value = on;
        UpdateOk();
    }

    private void UpdateOk()
    {
        // Reads the checkbox cells rather than c.Import, because Import is only written in
        // Collect. Only a boolean true counts, so null or unchecked cells are left out.
        var n = _grid.Rows.Cast<DataGridViewRow>()
            .Count(r => r.Tag is ImportCandidate c && !c.AlreadyStored && r.Cells["Use"].Value is true);
        _ok.Text = $"📥 {n}개 추가";
        _ok.Enabled = n > 0;
    }

    internal bool Collect()
    {
        // Pushes any value still being edited into its cell before the cells are read.
        _grid.EndEdit();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.Tag is not ImportCandidate c) continue;
            // A stored row is never imported, whatever its checkbox shows.
            c.Import = !c.AlreadyStored && r.Cells["Use"].Value is true;
            var folderText = Convert.ToString(r.Cells["Folder"].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // Text with no matching folder, such as the new-folder item or NameOf's fallback,
            // keeps the candidate's existing key.
            c.Folder = _folders.FirstOrDefault(f => f.Icon + " " + f.Name == folderText)?.Key ?? c.Folder;
            c.Title = (Convert.ToString(r.Cells["Title"].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
            c.Person = (Convert.ToString(r.Cells["Person"].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
            // Dots and slashes become dashes, so "2025.1.5" and "2025/1/5" both become "2025-1-5"
            // for the single "yyyy-M-d" pattern.
            var ds = (Convert.ToString(r.Cells["Date"].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim().Replace('.', '-').Replace('/', '-');
            // Only rows being imported must have a valid date. The first bad one stops the loop:
            // rows before it are already written back, and rows after it are untouched.
            if (c.Import && !DateTime.TryParseExact(ds, "yyyy-M-d",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _))
            {
                // With Quiet set the message box is skipped and only false is returned.
                if (!DocImportDialogTest.Quiet)
                    MessageBox.Show(this, "날짜를 2025-10-23처럼 입력해 주세요: " + c.RelPath, Text);
                return false;
            }
            // An empty title on an imported row falls back to the guessed title.
            if (c.Import && c.Title.Length == 0)
                c.Title = c.Guess.Title;
            // Valid dates are stored zero-padded, so "2025-1-5" becomes "2025-01-05". An
            // unparseable date on a row that is not imported leaves c.Date as it was.
            if (DateTime.TryParseExact(ds, "yyyy-M-d",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate))
                c.Date = parsedDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        return true;
    }

    /// <summary>
    /// These accessors read and write grid cells directly. Setting a cell raises CellValueChanged
    /// just as a user edit would.
    /// </summary>
    internal int RowCountForTest => _grid.Rows.Count;
    internal void SetCellForTest(int row, string col, object value) => _grid.Rows[row].Cells[col].Value = value;
    internal string CellForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    internal string SummaryForTest => _summary.Text;
    internal string FolderDisplayForTest(string key) => NameOf(key);
}
