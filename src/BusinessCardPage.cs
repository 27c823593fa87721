namespace JalvaTec;

/// <summary>
/// 명함철 — 받은 명함(사진·회사·이름·연락처)을 모아 찾고, 묶음(그룹)으로 나눠 본다. 사진은 <see cref="CardDir"/>에 두고,
/// 폰에서 찍어 보낸 명함도 여기로 들어온다.
/// </summary>
internal sealed class BusinessCardPage : UserControl, IPageActivated
{
    public static string CardDir
    {
        get
        {
            string dir = Path.Combine(AppPaths.ReceiptDir, "business_cards");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private readonly AppDb _db;
    private readonly ListBox _groups = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, Font = new Font("맑은 고딕", 10f) };
    private readonly TextBox _search = new() { Width = 200, PlaceholderText = "회사·이름·전화 찾기" };
    private readonly DataGridView _grid = UiHelpers.Grid("BusinessCards");
    private readonly PictureBox _photo = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(241, 245, 249) };
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
    private List<BusinessCard> _cards = [];
    internal static bool SuppressMessagesForTest;

    public void OnActivated() => LoadRows();

    public BusinessCardPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 3, Padding = new Padding(6) };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
        Controls.Add(main);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("📇 명함철",
            "받은 명함을 사진과 함께 모아 찾습니다.\n· [명함 등록]에서 사진을 넣으면 글자를 읽어 칸을 채웁니다.\n· 여러 장을 골라 묶음(그룹)에 넣거나 뺄 수 있습니다."));
        var add = UiHelpers.ToolbarPrimaryButton("＋ 명함 등록");
        add.Click += (_, _) => Edit(null);
        var edit = UiHelpers.ToolbarButton("✏ 수정");
        edit.Click += (_, _) => { if (Current() is { } c) Edit(c); };
        var del = UiHelpers.ToolbarButton("🗑 삭제");
        del.Click += (_, _) => Delete();
        var group = UiHelpers.ToolbarButton("🏷 묶음 넣기·빼기");
        group.Click += (_, _) => GroupMenu(group);
        var excel = UiHelpers.ToolbarButton("📊 엑셀");
        excel.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, "명함철");
        _search.TextChanged += (_, _) => LoadRows();
        bar.Controls.AddRange([_search, add, edit, del, group, excel]);
        main.Controls.Add(bar, 0, 0);
        main.SetColumnSpan(bar, 3);

        _groups.SelectedIndexChanged += (_, _) => LoadRows();
        main.Controls.Add(_groups, 0, 1);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        foreach (var (n, h, w) in new[] { ("Id", "", 0), ("Company", "회사", 150), ("Name", "이름", 80), ("Title", "직함", 80), ("Mobile", "휴대폰", 115),
                     ("Phone", "전화", 115), ("Email", "이메일", 160), ("Fax", "팩스", 110), ("Groups", "묶음", 110), ("Memo", "메모", 160) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w > 0 ? w : 50, Visible = n != "Id" });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && Current() is { } c) Edit(c); };
        _grid.SelectionChanged += (_, _) => ShowPhoto();
        main.Controls.Add(_grid, 1, 1);
        main.Controls.Add(_photo, 2, 1);
        main.Controls.Add(_status, 0, 2);
        main.SetColumnSpan(_status, 3);
        Disposed += (_, _) => _photo.Image?.Dispose();
        FillGroups();
        LoadRows();
    }

    private void FillGroups()
    {
        var keep = _groups.SelectedItem as string;
        _groups.Items.Clear();
        _groups.Items.Add("전체");
        foreach (var g in CardGroups.All(_db)) _groups.Items.Add(g);
        _groups.SelectedIndex = Math.Max(0, keep == null ? 0 : _groups.Items.IndexOf(keep));
    }

    private string? Group => _groups.SelectedIndex > 0 ? (string)_groups.SelectedItem! : null;

    internal void LoadRows()
    {
        long? keep = Current()?.Id;
        var all = _db.GetBusinessCards(_search.Text);
        _cards = Group is { } g ? all.Where(c => CardGroups.Split(c.Groups).Contains(g)).ToList() : all;
        _grid.Rows.Clear();
        foreach (var c in _cards)
        {
            int i = _grid.Rows.Add(c.Id, c.Company, c.Name, c.Title, c.Mobile, c.Phone, c.Email, c.Fax, string.Join(", ", CardGroups.Split(c.Groups)), c.Memo);
            if (c.Id == keep) _grid.CurrentCell = _grid.Rows[i].Cells["Company"];
        }
        _status.Text = $"  명함 {_cards.Count}장" + (Group is { } gg ? $" · 묶음 '{gg}'" : "") + (_search.Text.Trim().Length > 0 ? $" · '{_search.Text.Trim()}' 찾음" : "");
        ShowPhoto();
    }

    private BusinessCard? Current() =>
        _grid.CurrentRow?.Cells["Id"].Value is { } v ? _cards.FirstOrDefault(c => c.Id == Convert.ToInt64(v)) : null;

    private List<long> SelectedIds() =>
        _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => Convert.ToInt64(r.Cells["Id"].Value)).DefaultIfEmpty(Current()?.Id ?? 0).Where(id => id > 0).Distinct().ToList();

    private void ShowPhoto()
    {
        var old = _photo.Image;
        var file = Current()?.ImageFile ?? "";
        _photo.Image = file.Length > 0 ? UiHelpers.LoadPreviewImage(Path.Combine(CardDir, file), 1200) : null;
        old?.Dispose();
    }

    private void Edit(BusinessCard? card)
    {
        using var dlg = new BusinessCardEditForm(card, _db);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _db.SaveBusinessCard(dlg.Value);
        FillGroups();
        LoadRows();
    }

    internal void Delete()
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        if (!SuppressMessagesForTest && MessageBox.Show(this, $"명함 {ids.Count}장을 지울까요? (사진 파일은 명함 폴더에 남습니다)", "명함철",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        foreach (var id in ids) _db.DeleteBusinessCard(id);
        _db.LogActivity("명함", "삭제", $"{ids.Count}장");
        LoadRows();
    }

    /// <summary>고른 명함들을 묶음에 넣거나 뺀다.</summary>
    private void GroupMenu(Control anchor)
    {
        var ids = SelectedIds();
        if (ids.Count == 0) return;
        var menu = new ContextMenuStrip();
        foreach (var g in CardGroups.All(_db))
        {
            var name = g;
            var item = new ToolStripMenuItem(name);
            item.DropDownItems.Add($"'{name}'에 넣기 ({ids.Count}장)", null, (_, _) => SetGroups(ids, [name], []));
            item.DropDownItems.Add($"'{name}'에서 빼기", null, (_, _) => SetGroups(ids, [], [name]));
            menu.Items.Add(item);
        }
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        UiHelpers.ShowMenuSmart(menu, anchor);
    }

    internal void SetGroups(List<long> ids, string[] add, string[] remove)
    {
        _db.SetBusinessCardGroups(ids, add, remove);
        LoadRows();
    }

    internal int RowCountForTest => _grid.Rows.Count;
    internal void SearchForTest(string text) => _search.Text = text;
    internal void SelectForTest(int row) => _grid.CurrentCell = _grid.Rows[row].Cells["Company"];
}
