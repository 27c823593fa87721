/*
 * Shows a page for editing label items, with a searchable grid of items on the left and, on the
 * right, an edit panel for the selected item's origin, name, weight and alias plus a rendered
 * label preview. Search text reloads the grid through LoadGrid. A selection change goes through
 * ShowSelected, which may offer to save pending edits, and then to ShowItem, which fills the boxes
 * while _loading is set so their handlers don't mark the item dirty. Edits set _dirty and redraw
 * the preview after a short debounce. Save writes the item, renames it on the board, reloads the
 * grid and requests a sync.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// ③ 품목·원산지 — 표(품명 + 원산지) + 오른쪽 큰 편집칸. 표에서 ↑↓로 고르면 즉시 보임.
/// </summary>
sealed class LabelSetupPage : UserControl
{
    /// <summary>
    /// Shared by the grid's origin column and the origin edit box, so the field that gets printed
    /// is tinted the same way in both places.
    /// </summary>
    static readonly Color OriginBack = Color.FromArgb(254, 249, 195);

    readonly AppDb _db;
    readonly TextBox _search;
    readonly DataGridView _grid;
    readonly Label _editTitle;
    readonly FlowLayoutPanel _quickOrigins;
    readonly TextBox _origin, _name, _spec, _alias;
    readonly Button _save;
    readonly Label _status;
    readonly PictureBox _preview;
    readonly Button _import;
    readonly System.Windows.Forms.Timer _previewDebounce;
    /// <summary>
    /// Preview-only cache of label wording and store name. RefreshPreviewCache fills it, and
    /// DrawPreview loads it on first use while it is still null.
    /// </summary>
    LabelTexts? _cachedTexts;
    string _cachedStore = "납품처";
    LabelItem? _item;
    /// <summary>
    /// _loading mutes the SelectionChanged and TextChanged handlers while code fills the grid or
    /// the boxes. _dirty marks unsaved edits to _item and is cleared by ShowItem and Save.
    /// </summary>
    bool _loading, _dirty;

    /// <summary>테스트 전용 — 현재 화면의 표</summary>
    internal DataGridView GridForTest => _grid;
    internal TextBox SearchBox => _search;
    internal TextBox OriginBox => _origin;
    internal FlowLayoutPanel QuickOriginBarForTest => _quickOrigins;
    internal TextBox NameBox => _name;
    internal TextBox SpecBox => _spec;
    internal TextBox AliasBox => _alias;
    internal Button SaveButton => _save;
    internal Button ImportButton => _import;
    internal string StatusText => _status.Text;
    internal Image? PreviewImage => _preview.Image;
    internal LabelItem? Current => _item;

    /// <summary>테스트 전용 — "납품처·라벨 문구" 단추가 여는 진짜 창 대신 부를 동작</summary>
    internal static Action<AppDb>? OpenFullForTest;
    /// <summary>테스트 전용 — true면 다른 품목으로 옮길 때 저장 확인 창을 띄우지 않음</summary>
    public static bool SuppressPromptsForTest;

    public LabelSetupPage(AppDb db)
    {
        _db = db;
        BackColor = Color.FromArgb(244, 246, 248);
        Font = new Font("맑은 고딕", 14);

        _search = new TextBox { Width = 340, Font = LabelFonts.Get(17), PlaceholderText = "품목 찾기 (이름·초성·원산지)", Margin = new Padding(0, 6, 10, 0) };
        _grid = LabelMainForm.Grid(15f);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "품명", Width = 260 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "origin", HeaderText = "원산지 (라벨에 찍힘)", Width = 440, DefaultCellStyle = { BackColor = OriginBack, Font = new Font("맑은 고딕", 15f, FontStyle.Bold), WrapMode = DataGridViewTriState.True } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "spec", HeaderText = "중량", Width = 90, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.BackgroundColor = GridLayoutKit.EmptyAreaColor;
        _grid.RowTemplate.Height = 56;
        _grid.ColumnHeadersHeight = 50;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 15f, FontStyle.Bold);
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // Selection changes made while LoadGrid or ShowSelected rebuild or reselect rows are
        // ignored, so repopulating the grid never triggers the save prompt or clears the editor.
        _grid.SelectionChanged += (_, _) => { if (!_loading) ShowSelected(); };
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) FocusOrigin(); };
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; FocusOrigin(); } };
        _search.TextChanged += (_, _) => LoadGrid();
        _search.KeyDown += (_, e) =>
        {
            // Enter or Down in the search box jumps to the first match and moves focus into the
            // grid, but only when at least one row exists.
            if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Down) && _grid.Rows.Count > 0)
            { e.SuppressKeyPress = true; Select(0); _grid.Focus(); }
        };

        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 8, 16) };
        left.Controls.Add(_grid);

        // 오른쪽 — 편집칸 + 라벨 보기
        _editTitle = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 46, Font = LabelFonts.Get(17, FontStyle.Bold), ForeColor = LabelMainForm.Navy, Text = "← 왼쪽 표에서 품목을 누르세요" };

        _quickOrigins = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 2) };

        _origin = new TextBox { Multiline = true, WordWrap = true, AcceptsReturn = false, Height = 112, Font = LabelFonts.Get(19, FontStyle.Bold), BackColor = OriginBack, ScrollBars = ScrollBars.Vertical };
        _name = new TextBox { Font = LabelFonts.Get(17) };
        _spec = new TextBox { Font = LabelFonts.Get(17), Width = 160 };
        _alias = new TextBox { Font = LabelFonts.Get(17) };

        var form = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.White, Padding = new Padding(12, 8, 12, 8) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Row(string label, Control box, bool strong = false)
        {
            form.Controls.Add(new Label { Text = label, AutoSize = true, Font = new Font("맑은 고딕", strong ? 16f : 14f, FontStyle.Bold), ForeColor = strong ? Color.FromArgb(146, 64, 14) : LabelMainForm.Navy, Margin = new Padding(0, 12, 6, 0) });
            // The weight box keeps a fixed 160 px width anchored top-left instead of stretching
            // across the cell like the other boxes.
            if (box == _spec) { box.Dock = DockStyle.None; box.Anchor = AnchorStyles.Top | AnchorStyles.Left; box.Width = 160; }
            else box.Dock = DockStyle.Fill;          // 단일 행 칸은 DockStyle.Top으로 두면 AutoSize 부모에서 0px가 돼 사라진다 — TableLayoutPanel 셀 안에서는 Fill.
            box.Margin = new Padding(0, 6, 0, 6);
            form.Controls.Add(box);
        }
        Row("빠른 원산지", _quickOrigins, strong: true);
        Row("원산지", _origin, strong: true);
        Row("품명", _name);
        Row("중량", _spec);
        Row("별칭", _alias);
        _alias.PlaceholderText = "주문 입력 단추에 보일 짧은 이름 (라벨엔 안 찍힘)";
        foreach (var box in new[] { _origin, _name, _spec, _alias })
        {
            // 고치는 동안은 잠깐 기다렸다 미리보기를 갱신하고, Enter로 저장.
            box.TextChanged += (_, _) =>
            {
                if (_loading) return;
                _dirty = true;
                _status.Text = "고치는 중 — [💾 저장]을 누르거나 Enter";
                _status.ForeColor = Color.FromArgb(180, 83, 9);
                // While the user types in the focused box, each keystroke restarts the 140 ms
                // timer, so the preview is drawn once after typing pauses. Text set by code while
                // the box is unfocused redraws at once.
                if (box.Focused) { _previewDebounce.Stop(); _previewDebounce.Start(); }
                else DrawPreview();
            };
            // Enter saves from any of the four boxes, and suppressing the key keeps it out of the
            // text.
            box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Save(); } };
        }

        _save = LabelPreviewForm.BigButton("💾  저장", LabelMainForm.Blue, 62);
        _save.Dock = DockStyle.Top;
        _save.Font = LabelFonts.Get(18, FontStyle.Bold);
        _save.Click += (_, _) => Save();

        _status = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 40, Font = LabelFonts.Get(14, FontStyle.Bold), ForeColor = Color.FromArgb(21, 128, 61) };

        var previewLabel = new Label { Text = "라벨 보기 (다음 인쇄부터 이렇게 찍힙니다)", Dock = DockStyle.Top, Height = 36, Font = LabelFonts.Get(13, FontStyle.Bold), ForeColor = LabelMainForm.Navy, Padding = new Padding(0, 10, 0, 0) };
        _previewDebounce = new System.Windows.Forms.Timer { Interval = 140 };
        _previewDebounce.Tick += (_, _) => { _previewDebounce.Stop(); DrawPreview(); };
        _preview = new ZoomPictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill };

        var right = new Panel { Dock = DockStyle.Right, Width = 600, Padding = new Padding(8, 12, 16, 16) };
        right.Controls.Add(_preview);
        right.Controls.Add(previewLabel);
        right.Controls.Add(_status);
        right.Controls.Add(_save);
        right.Controls.Add(form);
        right.Controls.Add(_editTitle);
        // Keeps the right panel at 45% of the page width within 380–640 px. For example, width
        // 1000 gives 450, width 700 gives 315 which rises to 380, and width 1600 gives 720 which
        // drops to 640.
        Resize += (_, _) => right.Width = Math.Clamp((int)(ClientSize.Width * 0.45), 380, 640);

        // 위쪽 — 찾기 + 단추
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16, 10, 16, 10), WrapContents = true, BackColor = Color.White };
        top.Controls.Add(new Label { Text = "🔍", AutoSize = true, Font = new Font("맑은 고딕", 18), Margin = new Padding(0, 10, 4, 0) });
        top.Controls.Add(_search);
        var addBtn = LabelPreviewForm.BigButton("＋ 품목 추가", Color.FromArgb(5, 150, 105), 56);
        addBtn.Width = 170;
        addBtn.Click += (_, _) => AddItem();
        var full = LabelPreviewForm.BigButton("🏪 납품처·라벨 문구 설정", Color.FromArgb(124, 58, 237), 56);
        full.Width = 300;
        full.Click += (_, _) => OpenFull();
        _import = LabelPreviewForm.BigButton("📥 메인 PC 목록에서 가져오기", Color.FromArgb(14, 116, 144), 56);
        _import.Width = 290;
        _import.Click += async (_, _) => await ImportAsync();
        foreach (var b in new[] { addBtn, full, _import })
        {
            b.Margin = new Padding(10, 0, 0, 0);
            b.Font = new Font("맑은 고딕", 14, FontStyle.Bold);
            top.Controls.Add(b);
        }

        // Docked controls added later are laid out first, so the top bar takes the full width, the
        // right panel sits below it, and the grid panel fills what is left.
        Controls.Add(left);
        Controls.Add(right);
        Controls.Add(top);
        RebuildQuickOrigins();
        // Editing starts disabled until an item is chosen.
        SetEditable(false);
        // The timer and the last preview bitmap are owned by this page and released with it.
        Disposed += (_, _) =>
        {
            _previewDebounce.Dispose();
            _preview.Image?.Dispose();
        };
    }

    /// <summary>
    /// Gives the quick-origin bar two callbacks: one for picking an origin and one for clearing it.
    /// Both do nothing when no item is shown or the app is read-only. Picking replaces the whole
    /// origin text and puts the caret at the end, and the resulting TextChanged marks the item
    /// dirty.
    /// </summary>
    void RebuildQuickOrigins() =>
        LabelQuickOrigins.PopulateBar(_quickOrigins, _db, pick =>
        {
            if (_item == null || AppMode.ReadOnly) return;
            _origin.Text = pick;
            _origin.Focus();
            _origin.SelectionStart = _origin.TextLength;
            DrawPreview();
        }, () =>
        {
            if (_item == null || AppMode.ReadOnly) return;
            _origin.Clear();
            _origin.Focus();
            DrawPreview();
        }, fontPt: 12, buttonHeight: 38);

    /// <summary>미리보기에 쓸 라벨 문구와 납품처 이름을 다시 읽는다.</summary>
    void RefreshPreviewCache()
    {
        _cachedTexts = LabelTexts.Load(_db);
        // Uses the longest PrintName among active stores. For example, with active stores "A마트"
        // and "B유통센터" the preview shows "B유통센터". With no active store it falls back to "납품처".
        _cachedStore = _db.GetLabelStores().Where(s => s.IsActive).OrderByDescending(s => s.PrintName.Length).FirstOrDefault()?.PrintName ?? "납품처";
    }

    public void RefreshAll()
    {
        RefreshPreviewCache();
        RebuildQuickOrigins();
        // The import button only appears when the sync.role setting is exactly "branch".
        _import.Visible = _db.GetSetting("sync.role", "") == "branch";
        LoadGrid();
        // A branch with an empty catalog and no search text gets a hint. If main PC choices exist,
        // the hint says to import them. Otherwise it explains how to upload the list from the main
        // PC.
        if (_import.Visible && _grid.Rows.Count == 0 && _search.Text.Trim().Length == 0)
            Tell(SiblingSync.HqItemChoices(_db).Count > 0
                ? "품목이 아직 없습니다 — 위 [📥 메인 PC 목록에서 가져오기]로 넣으세요."
                : "메인 PC 목록이 아직 없습니다 — 메인 PC 바로장부 > 주문장 > [🏷 라벨출력기 설정] > ④ [📋 메인 PC 목록 올려 두기]를 눌러 주세요", bad: true);
    }

    void LoadGrid()
    {
        // Remembers the shown item's Id, or 0 when nothing is shown, so the same row can be
        // reselected after the grid is rebuilt.
        long keep = _item?.Id ?? 0;
        var q = _search.Text.Trim();
        _loading = true;
        try
        {
            _grid.Rows.Clear();
            foreach (var it in _db.GetLabelItems().Where(i => LabelQuickOrigins.MatchesSearch(i, q)))
            {
                // The name cell gets a ⚠ prefix for held items and a suffix for inactive ones.
                // Each row's Tag holds its LabelItem, and every lookup here finds rows by Tag Id.
                var r = _grid.Rows.Add((it.Held ? "⚠ " : "") + it.Name + (it.IsActive ? "" : " (사용 안 함)"), it.Origin, it.Spec);
                _grid.Rows[r].Tag = it;
                if (it.Held)
                {
                    // 붉은 칠 + 못 찍는 이유를 툴팁으로.
                    // 숨지 않고 보여, 라벨을 찍기 전에 고칠 수 있게 한다.
                    _grid.Rows[r].DefaultCellStyle.BackColor = Color.FromArgb(254, 226, 226);
                    foreach (DataGridViewCell c in _grid.Rows[r].Cells) c.ToolTipText = it.HoldReason;
                }
            }
            _grid.ClearSelection();
        }
        finally { _loading = false; }
        // Reselecting the kept row reaches ShowSelected, which returns early because the Id
        // matches _item, so unsaved text in the boxes survives a reload.
        var keepRow = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is LabelItem i && i.Id == keep);
        if (keepRow != null) Select(keepRow.Index);          // 같은 품목을 다시 그려도 고르던 칸에 두고 선택도 유지
        else if (_item != null && _grid.Rows.Count > 0 && q.Length == 0) ShowItem(null);   // 지워진 품목만 비운다
    }

    /// <summary>
    /// Out-of-range rows are ignored. The current cell goes to the origin column, and ShowSelected
    /// is called directly. A second call from SelectionChanged is harmless because of the same-Id
    /// check.
    /// </summary>
    internal void Select(int row)
    {
        if (row < 0 || row >= _grid.Rows.Count) return;
        _grid.ClearSelection();
        _grid.Rows[row].Selected = true;
        _grid.CurrentCell = _grid.Rows[row].Cells["origin"];
        ShowSelected();
    }

    void ShowSelected()
    {
        // Prefers a single selected row and otherwise falls back to the current row.
        var it = _grid.SelectedRows.Count == 1 ? _grid.SelectedRows[0].Tag as LabelItem : _grid.CurrentRow?.Tag as LabelItem;
        if (it == null || it.Id == _item?.Id) return;
        // The prompt only appears when there are unsaved edits and the page and its form are
        // actually on screen with a handle. Otherwise ShowItem overwrites the boxes without
        // asking.
        if (_dirty && _item != null && Visible && IsHandleCreated && !SuppressPromptsForTest && (FindForm()?.Visible ?? false))
        {
            var ans = MessageBox.Show(this, $"방금 고친 [{_item.Name}] 내용을 먼저 저장할까요?\n\n(예 = 저장 후 이동 · 아니요 = 저장하지 않고 이동)", "저장 확인", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel, or Yes followed by a failed save (blank name or duplicate), keeps the old
            // item. Its row is reselected under _loading so the handler does not run again.
            if (ans == DialogResult.Cancel || (ans == DialogResult.Yes && !Save()))
            {
                var old = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is LabelItem i && i.Id == _item?.Id);
                if (old != null) { _loading = true; try { _grid.ClearSelection(); old.Selected = true; _grid.CurrentCell = old.Cells["origin"]; } finally { _loading = false; } }
                return;
            }
        }
        ShowItem(it);
    }

    void ShowItem(LabelItem? it)
    {
        // Stops a pending debounce tick so it can't fire after the boxes have switched items.
        _previewDebounce.Stop();
        _item = it;
        _dirty = false;
        _loading = true;
        try
        {
            // Passing null empties every box and, through SetEditable, disables editing.
            _origin.Text = it?.Origin ?? "";
            _name.Text = it?.Name ?? "";
            _spec.Text = it?.Spec ?? "";
            _alias.Text = it?.Alias ?? "";
            _editTitle.Text = it == null ? "← 왼쪽 표에서 품목을 누르세요" : "✏ " + it.Name + " 수정";
            _status.Text = "";
        }
        finally { _loading = false; }
        SetEditable(it != null);
        DrawPreview();
    }

    /// <summary>품목을 골랐고 읽기 전용이 아닐 때만 편집칸을 켠다.</summary>
    void SetEditable(bool on)
    {
        // Read-only mode keeps everything disabled even when an item is shown.
        var ed = on && !AppMode.ReadOnly;
        foreach (Control c in new Control[] { _quickOrigins, _origin, _name, _spec, _alias, _save }) c.Enabled = ed;
    }

    void FocusOrigin()
    {
        // If nothing is shown yet, tries to load the selected row first, and gives up if there
        // still is none.
        if (_item == null) ShowSelected();
        if (_item == null) return;
        _origin.Focus();
        _origin.SelectAll();
    }

    /// <summary>
    /// Returns whether the item was written, which lets ShowSelected decide whether to move on.
    /// </summary>
    internal bool Save()
    {
        if (_item == null || AppMode.ReadOnly) return false;
        _previewDebounce.Stop();
        var name = _name.Text.Trim();
        if (name.Length == 0) { Tell("품명을 비울 수 없습니다.", bad: true); return false; }
        // 원라인 원칙: 원산지는 한 줄. 붙여넣기로 줄바꿈·캐리지리턴이 들어와도 한 줄로 정돈한다.
        var origin = _origin.Text.Replace("\r", " ").Replace("\n", " ").Trim();
        // The with-copy keeps the Id and every field not edited here.
        var edited = _item with { Name = name, Origin = origin, Spec = _spec.Text.Trim(), Alias = _alias.Text.Trim() };
        // A duplicate leaves _item and _dirty untouched, so the user can correct the text and save
        // again.
        try { _db.SaveLabelItem(edited); }
        catch (LabelDuplicateException ex) { Tell(ex.Message + " 다른 원산지(또는 품명)로 바꿔 주세요.", bad: true); return false; }
        // Runs before _item is replaced so the old FullName is still available.
        LabelBoardPage.RenameItem(_db, _item!.FullName, edited.FullName);
        _item = edited;
        _dirty = false;
        RebuildQuickOrigins();
        LoadGrid();
        // Writes the normalized origin back without marking dirty. For example, "국내산\r\n(한우)"
        // becomes "국내산  (한우)" with two spaces, because each line break character becomes its own
        // space and only the ends are trimmed.
        _loading = true; _origin.Text = edited.Origin; _loading = false;
        Tell("✔ 저장했습니다 — 다음 라벨부터 바뀝니다.", bad: false);
        DrawPreview();
        // A sync is requested only after a successful save.
        SiblingSync.RequestSync();
        return true;
    }

    void Tell(string text, bool bad)
    {
        _status.Text = text;
        // Red for problems, green for success.
        _status.ForeColor = bad ? Color.FromArgb(185, 28, 28) : Color.FromArgb(21, 128, 61);
    }

    void DrawPreview()
    {
        if (_item == null)
        {
            // The image is detached from the box before it is disposed, so the control never holds
            // a disposed bitmap.
            var old = _preview.Image;
            _preview.Image = null;
            old?.Dispose();
            return;
        }
        if (_cachedTexts == null) RefreshPreviewCache();
        // Built from the current box text rather than the saved item, so unsaved edits show up.
        // The date is today's, formatted yyyy.MM.dd with invariant culture.
        var page = new LabelPage(
            _name.Text.Trim(),
            _origin.Text.Replace("\r", " ").Replace("\n", " ").Trim(),
            DateTime.Today.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture),
            _spec.Text.Trim(),
            _cachedStore);
        // Swaps in the new render first, then disposes the previous one.
        var old2 = _preview.Image;
        _preview.Image = LabelSetupForm.RenderSample(_cachedTexts, page, 800);
        old2?.Dispose();
    }

    void AddItem()
    {
        // 원산지는 오른쪽 큰 칸에서 그 자리에서 고치게 한다 — 품명만 묻고 바로 옮긴다.
        var name = LabelMainForm.Prompt(FindForm(), "품목 추가", "라벨에 찍을 품명을 넣어 주세요. 원산지는 오른쪽 큰 칸에서 고칩니다.", "");
        // A cancelled or blank prompt adds nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            // Id 0 is passed for the new item, and the Id returned by SaveLabelItem is used to
            // find its row. The alias defaults from the trimmed name.
            var id = _db.SaveLabelItem(new LabelItem(0, name.Trim(), "", "", "", 0, true, 0, LabelLogic.DefaultAlias(name.Trim(), "", ""), false, ""));
            // Clearing the search makes sure the new item is not filtered out before its row is
            // looked up.
            _search.Text = "";
            LoadGrid();
            var row = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is LabelItem i && i.Id == id);
            if (row != null) { Select(row.Index); FocusOrigin(); }
        }
        catch (LabelDuplicateException ex) { MessageBox.Show(FindForm(), ex.Message, "품목 추가", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    void OpenFull()
    {
        // 테스트는 진짜 창을 띄우지 않는다.
        var holder = OpenFullForTest;
        // Tests swap in a hook. Otherwise the full settings window opens modally. Either way,
        // RefreshAll rereads wording, stores and quick origins afterwards.
        if (holder != null) holder(_db);
        else using (var f = new LabelSetupForm(_db)) f.ShowDialog(FindForm());
        RefreshAll();
    }

    async Task ImportAsync()
    {
        // Tests skip the network pull.
        if (!LabelMainForm.SuppressSyncForTest)
            try { await SiblingSync.PullCatalogAsync(_db); } catch (Exception) { /* HqPick이 오류를 안내한다 */ }
        // Returns how many items were added. Only a positive count is reported, but the grid is
        // reloaded in every case.
        var n = HqPick.Run(FindForm(), _db, stores: false);
        if (n > 0) Tell($"✔ 메인 PC 품목 {n}개를 넣었습니다. 원산지를 확인해 주세요.", bad: false);
        LoadGrid();
    }
}
