/*
 * Edits the extra app contact numbers of active, named partners of one kind, kept apart from the
 * numbers on each partner card. A searchable owner-drawn list picks the partner, and the grid on
 * the right shows that partner's rows from the `_byPartner` cache. `ShowPartner` always calls
 * `SaveCurrent` before switching, so edits go to the partner that was shown. `SaveCurrent`
 * replaces that partner's whole set in the database and rebuilds the cache. Bulk paste bypasses
 * the grid: it parses lines, matches partner names, merges new numbers into the stored ones, then
 * reloads the cache and the grid.
 */
namespace JalvaTec;

/// <summary>
/// PC에서 앱 전용 연락처(거래처 카드의 대표·저장 번호와 별개로 붙는 번호)를 적는 화면.
/// 폰 앱은 [거래처 번호] › [PC에서 번호 가져오기]로 여기 적은 번호를 받아 간다.
/// </summary>
internal sealed class PartnerAppContactsForm : Form
{
    private readonly AppDb _db;
    private readonly PartnerKind _kind; // Store = 매출처 표, Supplier = 매입처 표
    private readonly List<Partner> _stores;
    /// <summary>
    /// Contacts grouped by partner id, rebuilt by `Reload` after every save or paste; `DrawStore`
    /// reads it for the counts and `ShowPartner` reads it to fill the grid.
    /// </summary>
    private Dictionary<long, List<PartnerAppContact>> _byPartner = new();
    private readonly TextBox _search;
    private readonly ListBox _list;
    private readonly Label _head;
    private readonly Label _card;
    /// <summary>
    /// The partner whose rows are in the grid; `SaveCurrent` writes to this id, so it may only
    /// change after a save.
    /// </summary>
    private Partner? _current;
    private readonly DataGridView _grid;
    private readonly Label _status;
    /// <summary>
    /// `_dirty` is set by cell edits and row deletes, and cleared after a load or save. `_loading`
    /// marks code-driven filling, so those changes neither set `_dirty` nor trigger a partner
    /// switch.
    /// </summary>
    private bool _dirty, _loading;
    /// <summary>
    /// Runs the paste parser without any form, against the given database.
    /// </summary>
    internal static (int added, List<string> skipped) PasteForTest(AppDb db, string text, PartnerKind kind = PartnerKind.Store) => ApplyPaste(db, text, kind);
    private string W => _kind == PartnerKind.Supplier ? "매입처" : "매출처";

    public PartnerAppContactsForm(AppDb db, long selectId = 0, PartnerKind kind = PartnerKind.Store)
    {
        _db = db;
        // Any kind other than Supplier is treated as Store, so the list, the wording and the paste
        // all see only these two kinds.
        _kind = kind == PartnerKind.Supplier ? PartnerKind.Supplier : PartnerKind.Store;
        _search = new TextBox { Dock = DockStyle.Top, PlaceholderText = $"🔍 {W} 찾기", Font = UiHelpers.BaseFont };
        _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("맑은 고딕", 11F), ItemHeight = 26, DrawMode = DrawMode.OwnerDrawFixed };
        _head = new Label { AutoSize = true, Font = new Font("맑은 고딕", 13F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4) };
        _card = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 0, 0, 8), MaximumSize = new Size(520, 0) };
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("맑은 고딕", 11F), ColumnHeadersHeight = 34, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            RowTemplate = { Height = 32 }, SelectionMode = DataGridViewSelectionMode.CellSelect, EditMode = DataGridViewEditMode.EditOnEnter,
        };
        _status = new Label { Dock = DockStyle.Bottom, Height = 28, ForeColor = UiTheme.TextSecondary, TextAlign = ContentAlignment.MiddleLeft };

        // Inactive partners and blank names are left out, sorted by name in the current culture;
        // `ApplyPaste` applies the same filter.
        _stores = db.GetPartners(_kind).Where(p => p.IsActive && p.Name.Trim().Length > 0)
            .OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        Text = "앱 연락처 — 주문 받을 번호";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(940, 640);
        MinimumSize = new Size(820, 480);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        var note = new Label
        {
            Dock = DockStyle.Top, Height = 46, ForeColor = UiTheme.TextSecondary, Padding = new Padding(4, 4, 4, 0),
            Text = $"{W}마다 문자·전화·카톡을 보내는 사람 번호를 적어 두세요(대표·직원·주문 담당…). 거래처 카드는 그대로예요.\n폰 바로장부 앱 [거래처 번호] › [PC에서 번호 가져오기]로 한 번에 들어가요(매출처·매입처 함께)."
        };

        var left = new Panel { Dock = DockStyle.Left, Width = 280, Padding = new Padding(4) };
        left.Controls.Add(_list); left.Controls.Add(_search);
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(14, 4, 4, 4) };
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        right.Controls.Add(_head, 0, 0); right.Controls.Add(_card, 0, 1); right.Controls.Add(_grid, 0, 2);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Label", HeaderText = "이름·역할", Width = 200 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Phone", HeaderText = "번호", Width = 180 });
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.PanelBg;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold);
        // 이름(역할) 칸은 자주 쓰는 표현이 입력 중에 후보로 뜬다 — 고르거나 받아 적으면 된다.
        _grid.EditingControlShowing += RoleAutoComplete;
        _grid.CellEndEdit += (_, e) =>
        {
            // Once a phone cell leaves edit mode its text is reformatted; non-string values are
            // left untouched.
            if (_grid.Columns[e.ColumnIndex].Name == "Phone" && _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value is string s0)
                _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = InputFormat.Phone(s0);
        };
        // Filling the grid in `ShowPartner` also raises this event; the `_loading` guard keeps
        // that from counting as a user edit.
        _grid.CellValueChanged += (_, _) => { if (!_loading) _dirty = true; };
        _grid.UserDeletedRow += (_, _) => _dirty = true;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        var save = UiHelpers.PrimaryButton("저장");
        // `SaveCurrent` writes its own status first; the success message replaces it only when
        // that status is not a short-number warning.
        save.Click += (_, _) => { SaveCurrent(); if (!_status.Text.TrimStart().StartsWith("⚠")) Status("저장했어요. PC를 켜 두면 10분 안에 폰으로 갈 수 있게 올라가요."); };
        var close = UiHelpers.SoftButton("닫기"); close.Click += (_, _) => Close();
        var paste = UiHelpers.OutlineButton("일괄 붙여넣기"); paste.Click += (_, _) => OpenPaste();
        var del = UiHelpers.OutlineButton("선택 행 제외"); del.Click += (_, _) =>
        {
            // Selected cells are mapped to distinct rows, leaving out the new-row placeholder.
            // `ToList` snapshots them before any removal.
            foreach (var row in _grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).Distinct().Where(r => !r.IsNewRow).ToList())
            { _grid.Rows.Remove(row); _dirty = true; }
        };
        buttons.Controls.AddRange(new Control[] { save, close, paste, del });

        Controls.Add(right); Controls.Add(left); Controls.Add(note); Controls.Add(buttons); Controls.Add(_status);
        // No default button, so Enter in a grid cell presses no button.
        AcceptButton = null;

        _list.DrawItem += DrawStore;
        // Only user selections switch partners; `FillList` changes the selection under `_loading`
        // and calls `ShowPartner` itself.
        _list.SelectedIndexChanged += (_, _) => { if (!_loading) ShowPartner(_list.SelectedItem as Partner); };
        // Re-filtering tries to keep the shown partner selected if it still matches the search.
        _search.TextChanged += (_, _) => FillList(_current?.Id ?? 0);
        // Unsaved grid edits are written when the form closes.
        FormClosing += (_, _) => SaveCurrent();
        Reload();
        FillList(selectId);
        // When `selectId` is not in the list, selecting index 0 outside `_loading` fires the
        // selection handler, which shows the first partner.
        if (_list.SelectedItem == null && _list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private void Reload()
    {
        _byPartner = _db.GetPartnerAppContacts().GroupBy(c => c.PartnerId).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>거래처 카드에 있는 번호 수(휴대폰·전화·담당자 중 9자리 이상, 중복 제외).</summary>
    private static int CardCount(Partner p) => new[] { p.Mobile, p.Phone, p.ManagerPhone }
        .Select(PhoneCatalog.PhoneDigits).Where(d => d.Length >= 9).Distinct().Count();

    private void DrawStore(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0 || _list.Items[e.Index] is not Partner p) return;
        // App contacts plus distinct card numbers, with no overlap check between them: 2 app rows
        // and a card whose mobile and phone share the same digits show "3개".
        var n = (_byPartner.TryGetValue(p.Id, out var l) ? l.Count : 0) + CardCount(p);
        var sel = (e.State & DrawItemState.Selected) != 0;
        // The name is clipped with an ellipsis 70 px short of the right edge, leaving room for the
        // count.
        TextRenderer.DrawText(e.Graphics, p.Name, e.Font!, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 70, e.Bounds.Height),
            sel ? SystemColors.HighlightText : UiTheme.TextPrimary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // A partner with no numbers at all gets "번호 없음" in an amber color.
        TextRenderer.DrawText(e.Graphics, n == 0 ? "번호 없음" : $"{n}개", e.Font!, new Rectangle(e.Bounds.Right - 80, e.Bounds.Y, 74, e.Bounds.Height),
            sel ? SystemColors.HighlightText : n == 0 ? Color.FromArgb(180, 83, 9) : UiTheme.TextSecondary, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }

    private void FillList(long selectId)
    {
        _loading = true;
        var q = _search.Text.Trim();
        _list.BeginUpdate();
        _list.Items.Clear();
        // Case-insensitive substring match on the name; an empty search lists every partner.
        foreach (var p in _stores.Where(p => q.Length == 0 || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase))) _list.Items.Add(p);
        _list.EndUpdate();
        var pick = _list.Items.Cast<Partner>().FirstOrDefault(p => p.Id == selectId);
        if (pick != null) _list.SelectedItem = pick;
        _loading = false;
        // The selection was set under `_loading`, so the partner is shown here directly. It is
        // skipped when it is already current, so the grid is not rebuilt. If the current partner
        // is filtered out, the grid keeps showing it.
        if (pick != null && pick.Id != _current?.Id) ShowPartner(pick);
    }

    private void ShowPartner(Partner? p)
    {
        // Must run before `_current` changes, or the pending rows would be saved under the newly
        // chosen partner.
        SaveCurrent();
        _current = p;
        _loading = true;
        _grid.Rows.Clear();
        if (p == null) { _head.Text = ""; _card.Text = ""; _loading = false; return; }
        _head.Text = p.Name;
        var cardNums = new List<string>();
        // Only non-blank card fields are listed, each with its person's name in brackets when one
        // is set.
        if (p.Mobile.Trim().Length > 0) cardNums.Add("휴대폰 " + p.Mobile + (p.Representative.Trim().Length > 0 ? "(" + p.Representative + ")" : ""));
        if (p.Phone.Trim().Length > 0) cardNums.Add("전화 " + p.Phone);
        if (p.ManagerPhone.Trim().Length > 0) cardNums.Add("담당자 " + p.ManagerPhone + (p.ManagerName.Trim().Length > 0 ? "(" + p.ManagerName + ")" : ""));
        _card.Text = cardNums.Count > 0
            ? "거래처 카드 번호(같이 감): " + string.Join(" · ", cardNums)
            : "거래처 카드에는 번호가 없어요. 아래 표에 입력해 주세요.";
        // Stored numbers are reformatted for display; a partner without cached rows gets an empty
        // grid.
        foreach (var c in _byPartner.TryGetValue(p.Id, out var l) ? l : [])
            _grid.Rows.Add(c.Label, InputFormat.Phone(c.Phone));
        _loading = false;
        _dirty = false;
        // The cursor goes to the last stored row, next to the blank row for adding a new one.
        if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[_grid.Rows.Count - 1].Cells[0];
    }

    /// <summary>현재 거래처의 표를 통째로 저장 — 번호가 빈 줄은 버리고, 짧은 번호는 상태 줄에 알린다.</summary>
    private void SaveCurrent()
    {
        // Commits a cell still being edited, so its value is counted and its change event can set
        // `_dirty`.
        _grid.EndEdit();
        if (_current == null || !_dirty) return;
        // Rows whose number has no digits are dropped, even when they have a name.
        var rows = _grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
            .Select(r => (label: Convert.ToString(r.Cells["Label"].Value) ?? "", phone: Convert.ToString(r.Cells["Phone"].Value) ?? ""))
            .Where(r => PhoneCatalog.PhoneDigits(r.phone).Length > 0).ToList();
        // Short numbers are still saved but reported: "02-123" has 5 digits, so it is stored and
        // listed in the warning.
        var incomplete = rows.Where(r => PhoneCatalog.PhoneDigits(r.phone).Length < 9).Select(r => r.phone).ToList();
        // The partner's stored set is replaced by exactly these rows, so deleted grid rows
        // disappear from the database.
        _db.ReplacePartnerAppContacts(_current.Id, rows);
        _dirty = false;
        // The cache is refreshed first, so the redrawn list counts reflect the save.
        Reload();
        _list.Invalidate();
        Status(incomplete.Count > 0
            ? $"⚠ 번호가 짧아요: {string.Join(", ", incomplete)} — 폰으로는 안 가요."
            : $"{_current.Name} 저장함");
    }

    /// <summary>
    /// Two leading spaces indent the text in the status bar.
    /// </summary>
    private void Status(string s) => _status.Text = "  " + s;

    // 이름·역할 칸에 입력할 때 뜨는 후보
    private static readonly string[] Roles = ["대표", "점장", "실장", "주문 담당", "야채팀장", "과일팀장", "정육팀장", "직원"];

    private void RoleAutoComplete(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        // The grid reuses its editing TextBox across columns, so suggestions are switched off
        // again for the Phone column.
        if (e.Control is not TextBox box) return;
        var isLabel = _grid.CurrentCell?.OwningColumn.Name == "Label";
        box.AutoCompleteMode = isLabel ? AutoCompleteMode.SuggestAppend : AutoCompleteMode.None;
        box.AutoCompleteSource = isLabel ? AutoCompleteSource.CustomSource : AutoCompleteSource.None;
        if (isLabel)
        {
            var source = new AutoCompleteStringCollection();
            source.AddRange(Roles);
            box.AutoCompleteCustomSource = source;
        }
    }

    private void OpenPaste()
    {
        // Saves grid edits first, so the paste merges against the numbers as they are now stored.
        SaveCurrent();
        using var dlg = new Form { Text = "일괄 붙여넣기", StartPosition = FormStartPosition.CenterParent, Size = new Size(620, 520), MinimizeBox = false, MaximizeBox = false,
            Font = UiHelpers.BaseFont, BackColor = UiTheme.PanelBg };
        var help = new Label { Dock = DockStyle.Top, Height = 64, ForeColor = UiTheme.TextSecondary, Padding = new Padding(6),
            Text = $"엑셀에서 '{W} · 이름 · 번호' 세 칸을 복사해 붙여 넣으세요(메모장이면 쉼표로 나눠도 돼요).\n예) 다라마트, 주문 담당, 010-1234-5678   — 이름은 비워도 돼요." };
        var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, AcceptsTab = true, Font = new Font("맑은 고딕", 11F) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        var go = UiHelpers.PrimaryButton("입력"); var bye = UiHelpers.SoftButton("취소"); bye.Click += (_, _) => dlg.Close();
        go.Click += (_, _) =>
        {
            var (n, skipped) = ApplyPaste(_db, box.Text, _kind);
            // Clearing `_current` makes the save inside `ShowPartner` a no-op, so the old grid
            // cannot overwrite the pasted rows before it is refilled.
            Reload(); var keep = _current; _current = null; ShowPartner(keep);
            _list.Invalidate();
            var msg = $"번호 {n}개를 넣었어요.";
            if (skipped.Count > 0) msg += $"\n\n넣지 못한 줄 {skipped.Count}개:\n" + string.Join("\n", skipped.Take(15)) + (skipped.Count > 15 ? "\n…" : "");
            MessageBox.Show(dlg, msg, "일괄 붙여넣기", MessageBoxButtons.OK, skipped.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // When any line is rejected the dialog stays open with its text, so those lines can be
            // fixed and sent again.
            if (skipped.Count == 0) dlg.Close();
            Status($"붙여넣기로 번호 {n}개 입력");
        };
        bar.Controls.AddRange(new Control[] { go, bye });
        dlg.Controls.Add(box); dlg.Controls.Add(help); dlg.Controls.Add(bar);
        dlg.ShowDialog(this);
    }

    /// <returns>(넣은 수, 넣지 못한 줄)</returns>
    private static (int added, List<string> skipped) ApplyPaste(AppDb db, string text, PartnerKind kind = PartnerKind.Store)
    {
        var label = kind == PartnerKind.Supplier ? "매입처" : "매출처";
        // Names are keyed without whitespace; when two partners share a key, the first one
        // returned wins.
        var stores = db.GetPartners(kind).Where(p => p.IsActive && p.Name.Trim().Length > 0)
            .GroupBy(static p => NameKey(p.Name)).ToDictionary(static g => g.Key, static g => g.First());
        var newRows = new Dictionary<long, List<(string, string)>>();
        var skipped = new List<string>();
        // CRLF is normalized to LF before splitting, and null text is treated as empty.
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Splits on tabs when the line has any tab, otherwise on commas: "다라마트, 주문 담당,
            // 010-1234-5678" gives three fields.
            var f = line.Split(line.Contains('\t') ? '\t' : ',').Select(static x => x.Trim()).ToList();
            if (f.Count < 2) { skipped.Add(line + "  ← " + label + "와 번호를 나눠 주세요"); continue; }
            var phone = f[^1];
            // The last field is the number and everything between is the role joined by spaces:
            // "A, B, C, 010…" gives role "B C". Two fields give an empty role.
            var role = f.Count >= 3 ? string.Join(" ", f.Skip(1).Take(f.Count - 2)) : "";
            var digits = PhoneCatalog.PhoneDigits(phone);
            // Only 9 to 11 digits starting with 0 pass: "1588-1234" has 8 digits and no leading 0,
            // so it is rejected.
            if (digits.Length < 9 || digits.Length > 11 || digits[0] != '0')
            {
                // 머리글 줄은 알리지 않고 건너뛴다.
                if (f[0] != "매출처" && f[0] != "매입처" && f[0] != "거래처" && phone != "번호" && phone != "전화번호") skipped.Add(line + "  ← 번호를 확인해 주세요");
                continue;
            }
            // The partner is found by its space-free name, so "다라 마트" matches "다라마트".
            if (!stores.TryGetValue(NameKey(f[0]), out var s)) { skipped.Add($"{line}  ← '{f[0]}' {label}가 없어요"); continue; }
            (newRows.TryGetValue(s.Id, out var list) ? list : (newRows[s.Id] = []))
                .Add((role, digits));
        }
        // Existing contacts are read once, before any partner's set is rewritten.
        var existing = db.GetPartnerAppContacts().ToLookup(static c => c.PartnerId);
        var added = 0;
        foreach (var (sid, rows) in newRows)
        {
            var have = existing[sid].Select(static c => (c.Label, c.Phone)).ToList();
            var hs = have.Select(static o => o.Phone).ToHashSet();
            // `HashSet.Add` returns false for a number already stored or already pasted, so only
            // new numbers are kept. Numbers are compared as exact strings.
            var fresh = rows.Where(r => hs.Add(r.Item2)).ToList();
            added += fresh.Count;
            // Stored rows stay first and new ones are appended. Only partners with at least one
            // accepted line are rewritten.
            db.ReplacePartnerAppContacts(sid, have.Concat(fresh));
        }
        return (added, skipped);
    }

    /// <summary>이름에서 공백을 모두 뺀 비교용 키.</summary>
    internal static string NameKey(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
}
