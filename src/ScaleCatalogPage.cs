/*
 * Offline lookup page for scale PLU numbers: it searches PLU records stored through AppDb and
 * shows the selected record's number in large type, so it can be keyed in at a scale. The
 * constructor builds a filter row (text, scale, section, inactive toggle), an action row, and a
 * grid beside a detail panel. Every filter change ends in Search, which queries the database,
 * refills the grid and selects the first row, and ShowDetail then reads that row's Tag. Reload and
 * LoadSections share the _loading flag so that rebinding the combos does not fire extra searches.
 * Toolbar actions run through Guard, which turns expected exception types into a warning box.
 */
namespace JalvaTec;

using Microsoft.Data.Sqlite;

/// <summary>
/// Scale catalog — the offline PLU-book replacement: a fast local search over imported 품목표 that
/// shows the PLU number to type at the scale (with unit and price), kept per scale device because each
/// scale has its own book and the numbers collide across machines (CL5500 샤인머스캣=2047, CL5200 딸기=2047).
/// Importing a file asks which scale the book belongs to.
/// </summary>
internal sealed class ScaleCatalogPage : UserControl, IPageActivated
{
    public const string PageKey = "scale_catalog";
    /// <summary>Test-only: suppress modal dialogs so guard tests can drive the UI headlessly.</summary>
    internal static bool SuppressMessagesForTest;

    private readonly AppDb _db;
    private readonly TextBox _search;
    private readonly ComboBox _device;   // "모든 저울" + each registered scale
    private readonly ComboBox _section;  // "모든 부문" + the sections of the selected scale
    private readonly CheckBox _inactive;
    private readonly DataGridView _grid;
    private readonly Label _status;
    private readonly Label _bigPlu;      // HUGE number to read at the scale
    private readonly Label _bigName;
    private readonly Label _detail;      // 부문·단위·판매가·가져온 날
    /// <summary>
    /// Last list read from the database. Combo item i+1 is _devices[i], because item 0 of _device
    /// is the "all scales" entry.
    /// </summary>
    private List<ScaleDevice> _devices = new();
    private bool _loading;          // true while (re)binding the combos — selection events must not requery then

    public ScaleCatalogPage(AppDb db)
    {
        _db = db;
        // Explicit white page background (the shell beneath is gray) and a larger base font: this is
        // the *reading* page — the shop literally typed the PLU at arm's length — per the 79+ A4 ask
        // (36a031c): giant PLU/name, legible form, boxed print-style grid. Values stay authentic.
        BackColor = Color.White;
        // Base font for child controls that do not set their own; most controls below override it
        // with larger sizes.
        Font = new Font("맑은 고딕", 10.5f);
        _search = new TextBox { Font = new Font("맑은 고딕", 18f), Width = 360, PlaceholderText = "품목명·초성·번호·바코드", Margin = new Padding(0, 2, 8, 2) };
        _device = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 12f), Width = 200, Margin = new Padding(0, 8, 8, 0) };
        _section = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("맑은 고딕", 12f), Width = 130, Margin = new Padding(0, 8, 8, 0) };
        _inactive = new CheckBox { Text = "사용 중지 품목도 보기", AutoSize = true, Font = new Font("맑은 고딕", 11f), Margin = new Padding(0, 12, 8, 0) };
        _grid = UiHelpers.Grid();
        _status = new Label { AutoSize = true, Font = new Font("맑은 고딕", 11f, FontStyle.Bold), ForeColor = UiTheme.TextStrong, Padding = new Padding(6, 9, 0, 0) };
        _bigPlu = new Label { Dock = DockStyle.Top, Height = 130, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("맑은 고딕", 66f, FontStyle.Bold), ForeColor = Color.FromArgb(15, 76, 129) };
        _bigName = new Label { Dock = DockStyle.Top, Height = 80, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("맑은 고딕", 20f, FontStyle.Bold), ForeColor = UiTheme.TextPrimary };
        _detail = new Label { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 12f), ForeColor = UiTheme.TextSecondary, Padding = new Padding(14, 8, 8, 8) };

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(8, 6, 8, 6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The first two rows size to their toolbars and the third takes all remaining height for
        // the grid and detail panel.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        var filter = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        filter.Controls.Add(UiHelpers.ToolbarTitle("⚖ 저울 품목 찾기",                                "종이 품목책자 대신 이름 일부·초성(ㅅㅇㅁ)·번호·바코드로 찾아 저울 PLU 번호를 확인합니다.\n저울마다 따로 보관하며 저울로 보내지는 않습니다."));
        filter.Controls.AddRange(new Control[] { _search, _device, _section, _inactive });
        layout.Controls.Add(filter, 0, 0);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        var import = UiHelpers.ToolbarPrimaryButton("📥 품목표 가져오기(CSV)");
        import.Click += (_, _) => Guard(ImportFile);
        _status.Padding = new Padding(6, 3, 0, 0);
        actions.Controls.AddRange(new Control[]
        {
            import,
            Soft("⚖ 저울 등록·관리", ManageDevices,
                "저울(장비)을 이름·모델(CL5500·CL5200·LP-15)로 등록 — 저울마다 품목표가 따로입니다"),
            Soft("⛔ 사용 중지 / 다시 사용", ToggleActive,
                "선택한 품목을 기본 찾기에서 빼거나 다시 넣기(지우지 않음)"),
            Soft("📄 CSV 양식 저장", SaveSample,
                "가져오기용 CSV 양식(칸 이름 예시) 저장"),
            Soft("📱 폰으로 찾기", PhoneHelp,
                "가게 Wi-Fi에서 폰으로 같은 품목표 찾기"),
            GridLayoutKit.CreateModeButton(_grid),
            _status,
        });
        layout.Controls.Add(actions, 0, 1);

        _grid.MultiSelect = true;
        // 이 페이지는 '읽는' 화면이다 — 품번·품명은 저울에 번호를 칠 때 떨어진 거리에서 읽는다(79+
        // A4 요청, 36a031c). 열폭도 잘리지 않게 넉넉히. 값은 저울 원본 그대로 두고 글씨만 키운다.
        _grid.Font = new Font("맑은 고딕", 11f);
        _grid.RowTemplate.Height = 30;
        Col("Device", "저울", 130); Col("Model", "모델", 70);
        Col("Plu", "PLU", 70, right: true); Col("Name", "품목명", 240);
        Col("Section", "부문", 80); Col("Unit", "단위", 60);
        Col("Price", "판매가", 80, right: true); Col("Barcode", "바코드", 130);
        Col("State", "상태", 70); Col("Imported", "가져온 일자", 130);
        _grid.Columns["Plu"].DefaultCellStyle.Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
        GridLayoutKit.Apply(_grid, "ScaleCatalog", new[] { "Plu", "Name" }, detail: new[] { "Device", "Section", "State" });

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 2, 0, 0) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The detail panel keeps a fixed 380 px width and the grid absorbs any resizing.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
        body.Controls.Add(_grid, 0, 0);
        var panel = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(248, 250, 252), Margin = new Padding(8, 0, 0, 0) };
        // Added bottom-up on purpose: WinForms docks the last-added control first. Top to bottom
        // this reads caption, big PLU, big name, then _detail filling what remains.
        panel.Controls.Add(_detail);
        panel.Controls.Add(_bigName);
        panel.Controls.Add(_bigPlu);
        panel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 34, Text = "저울에 칠 번호", TextAlign = ContentAlignment.BottomCenter, Font = new Font("맑은 고딕", 12f, FontStyle.Bold), ForeColor = UiTheme.TextMuted });
        body.Controls.Add(panel, 1, 0);
        layout.Controls.Add(body, 0, 2);

        // Format fires only when FormattingEnabled is true; it gives each ScaleDevice its display
        // text while the string entry at index 0 shows as is.
        _device.FormattingEnabled = true;
        _device.Format += DeviceFormat;
        // Search-as-you-type: each keystroke runs a database query and refills the grid.
        _search.TextChanged += (_, _) => Search();
        // Search-as-you-type without ambush: Enter/↓ jump to the first result; Esc clears back here.
        _search.KeyDown += (_, e) =>
        {
            // Only hops to the grid when there is at least one result, otherwise the keys behave
            // normally in the box.
            if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Down) && _grid.Rows.Count > 0)
            {
                // Suppressing the key press stops the Enter/Down from also being handled by the
                // text box.
                e.SuppressKeyPress = true;
                _grid.Focus();
                _grid.CurrentCell = _grid.Rows[0].Cells["Plu"];
            }
        };
        _grid.KeyDown += (_, e) =>
        {
            // Esc returns to the search box and selects its text — a fast field hop back to typing.
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _search.Focus(); _search.SelectAll(); }
        };
        // Sections belong to the selected scale, so they are rebuilt before searching. The
        // _loading check skips this while Reload itself is changing the selection.
        _device.SelectedIndexChanged += (_, _) => { if (!_loading) { LoadSections(); Search(); } };
        _section.SelectedIndexChanged += (_, _) => { if (!_loading) Search(); };
        // Not guarded here because Search itself returns early while _loading is set.
        _inactive.CheckedChanged += (_, _) => Search();
        // Keeps the big number in step with manual clicks; Search also calls ShowDetail after
        // refilling.
        _grid.SelectionChanged += (_, _) => ShowDetail();
        Reload();
    }

    public void OnActivated() => Reload();

    /// <summary>
    /// Only the listed exception types become a warning; anything else still propagates. For
    /// example, the over-20MB check in ImportFile throws ArgumentException and shows as a message.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or SqliteException)
        { Say(ex.Message, MessageBoxIcon.Warning); }
    }

    private void Say(string text, MessageBoxIcon icon = MessageBoxIcon.Information)
    {
        if (!SuppressMessagesForTest) MessageBox.Show(this, text, "저울 품목 찾기", MessageBoxButtons.OK, icon);
    }

    /// <summary>Selected scale, or 0 for "모든 저울".</summary>
    private long DeviceId => _device.SelectedItem is ScaleDevice d ? d.Id : 0;
    /// <summary>
    /// Index 0 is "모든 부문" and maps to an empty string. Any other selection passes its section text
    /// to the query.
    /// </summary>
    private string Section => _section.SelectedIndex > 0 ? (_section.SelectedItem as string ?? "") : "";

    /// <summary>
    /// Refreshes the scale list after any change to devices or imports and keeps the same scale
    /// selected when it still exists.
    /// </summary>
    private void Reload()
    {
        // While set, both combo handlers skip their work; Search runs exactly once after the
        // finally block clears the flag.
        _loading = true;
        try
        {
            long keep = DeviceId;
            _devices = _db.GetScaleDevices();
            _device.Items.Clear();
            _device.Items.Add("모든 저울");
            foreach (var d in _devices) _device.Items.Add(d);
            int index = _devices.FindIndex(d => d.Id == keep);
            // Worked case: keep = 5 and device ids [3, 5] give FindIndex 1, so SelectedIndex 2. A
            // deleted scale gives -1, so the combo falls back to 0 ("모든 저울").
            _device.SelectedIndex = index >= 0 ? index + 1 : 0;
            LoadSections();
        }
        finally { _loading = false; }
        Search();
    }

    private static void DeviceFormat(object? sender, ListControlConvertEventArgs e)
    {
        if (e.ListItem is ScaleDevice d) e.Value = $"{d.Name} ({d.Model})";
    }

    private void LoadSections()
    {
        string previous = Section;
        // Restores the caller's flag instead of clearing it, so a call from inside Reload does not
        // switch _loading off before Reload finishes.
        bool wasLoading = _loading;
        _loading = true;
        try
        {
            _section.Items.Clear();
            _section.Items.Add("모든 부문");
            foreach (var s in _db.GetScaleSections(DeviceId)) _section.Items.Add(s);
            // Re-selects the previous section if the newly chosen scale has one with the same
            // text. A miss (-1) or the "all" entry (0) lands on index 0.
            int index = _section.Items.IndexOf(previous);
            _section.SelectedIndex = index > 0 ? index : 0;
        }
        finally { _loading = wasLoading; }
    }

    private void Search()
    {
        // Prevents queries with half-rebuilt combos during Reload and LoadSections.
        if (_loading) return;
        var hits = _db.SearchScalePlu(_search.Text, DeviceId, Section, _inactive.Checked);
        // Suspends layout while the rows are cleared and re-added, so the grid lays out once after
        // the loop.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var item in hits)
        {
            int row = _grid.Rows.Add(item.DeviceName, item.Model, item.Plu, item.Name, item.SectionText, item.Unit, item.Price, item.Barcode,
                item.Active ? "사용" : "사용 중지", item.ImportedAt);
            // The record is kept on the row so Current and ToggleActive can read it back without
            // looking up cells.
            _grid.Rows[row].Tag = item;
            // Inactive records only appear when the inactive box is checked, and are greyed so
            // they stand apart.
            if (!item.Active) _grid.Rows[row].DefaultCellStyle.ForeColor = UiTheme.TextFaint;
        }
        _grid.ResumeLayout();
        // Three cases: no scales registered, no hits (with the trimmed search text echoed, or an
        // empty-catalog note), or a count. The "300까지만" note appears once the count reaches 300.
        _status.Text = _devices.Count == 0 ? "아직 저울이 없습니다 — [⚖ 저울 등록·관리]에서 저울을 만들고 [📥 품목표 가져오기]로 CSV를 넣으세요."
            : hits.Count == 0 ? (_search.Text.Trim().Length > 0 ? $"'{_search.Text.Trim()}' — 찾은 품목이 없습니다." : "품목표가 비어 있습니다.")
            : $"{hits.Count:N0}개{(hits.Count >= 300 ? " (300개까지만 — 더 좁혀 찾으세요)" : "")}";
        // Auto-selects the top hit so the big PLU shows immediately while typing, without touching
        // the grid.
        if (_grid.Rows.Count > 0) { _grid.ClearSelection(); _grid.Rows[0].Selected = true; }
        ShowDetail();
    }

    /// <summary>
    /// With multi-select only the first entry of SelectedRows feeds the detail panel.
    /// </summary>
    private ScalePlu? Current => _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as ScalePlu : null;

    private void ShowDetail()
    {
        var item = Current;
        _bigPlu.Text = item?.Plu ?? "";
        _bigName.Text = item?.Name ?? "";
        if (item is null) { _detail.Text = ""; return; }
        // Loads every stored PLU record on each selection and compares through
        // ScaleCatalog.PluKey. If scale A's 2047 is selected and scale B also has a 2047, B's item
        // is listed in the warning below.
        var other = _db.GetScalePlus().Where(o => o.DeviceId != item.DeviceId && ScaleCatalog.PluKey(o.Plu) == ScaleCatalog.PluKey(item.Plu)).ToList();
        // Unit, price and barcode lines are left out when empty; scale, section, import date and
        // source always appear.
        _detail.Text = $"저울: {item.DeviceName} ({item.Model})\n부문: {item.SectionText}"
            + (item.Unit.Length > 0 ? $"\n단위: {item.Unit}" : "")
            + (item.Price.Length > 0 ? $"\n저울 판매가: {item.Price}" : "")
            + (item.Barcode.Length > 0 ? $"\n바코드: {item.Barcode}" : "")
            + (item.Active ? "" : "\n⛔ 사용 중지된 번호")
            + $"\n가져온 날: {item.ImportedAt}\n자료: {item.Source}"
            + (other.Count > 0 ? $"\n\n⚠ 같은 번호, 다른 저울:\n" + string.Join("\n", other.Select(o => $" · {o.DeviceName}: {o.Name}")) : "");
    }

    private void ImportFile()
    {
        // An import must be assigned to a scale, so with no registered scales it stops before the
        // file dialog.
        if (_devices.Count == 0)
        {
            Say("먼저 [⚖ 저울 등록·관리]에서 저울을 하나 만들어 주세요. 예: 정육 CL5500", MessageBoxIcon.Information);
            return;
        }
        using var dlg = new OpenFileDialog
        {
            Filter = "CSV·글 파일|*.csv;*.txt;*.tsv|모든 파일|*.*",
            Title = "저울 품목표 CSV 선택",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var bytes = File.ReadAllBytes(dlg.FileName);
        // The whole file is read into memory before this size limit is checked; the bytes are then
        // handed to the import dialog.
        if (bytes.Length > 20 * 1024 * 1024) throw new ArgumentException("파일이 너무 큽니다(20MB 넘음).");
        // Every scale device gets its own book, so WHICH scale a file is for is the one decision
        // that cannot be guessed from the file — ask, defaulting to the scale selected on this page.
        using var dialog = new ScaleImportDialog(_db, _devices, DeviceId, dlg.FileName, bytes);
        // The catalog is reloaded only when the dialog reports OK; a cancelled import leaves the
        // page as it was.
        if (dialog.ShowDialog(this) == DialogResult.OK) Reload();
    }

    private void ManageDevices()
    {
        using var dlg = new ScaleDeviceDialog(_db);
        dlg.ShowDialog(this);
        // Reloads whatever the dialog result, since devices may have been added, renamed or
        // removed.
        Reload();
    }

    private void ToggleActive()
    {
        // Only rows whose Tag is a ScalePlu count, so every selected record is included.
        var items = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<ScalePlu>().ToList();
        if (items.Count == 0) { Say("품목을 먼저 선택하세요.", MessageBoxIcon.Information); return; }
        // Reactivates only when every selected record is inactive. A mixed selection, for example
        // one active and two inactive, deactivates all three.
        bool activate = items.All(p => !p.Active);
        _db.SetScalePluActive(items.Select(p => p.Id), activate);
        // Warns only when the deactivated rows are about to disappear from the list because
        // inactive items are hidden.
        if (!activate && !_inactive.Checked) Say($"{items.Count}개를 사용 중지했습니다. 다시 보려면 '사용 중지 품목도 보기'를 켜세요.", MessageBoxIcon.Information);
        Search();
    }

    private void SaveSample()
    {
        using var dlg = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "저울품목표_양식.csv" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // UTF8Encoding(true) writes a byte order mark so the file is recognised as UTF-8. The rows
        // show the expected header order and sample values.
        File.WriteAllText(dlg.FileName, "PLU,품목명,부문,단위,판매가,바코드,사용\r\n2047,샤인머스캣,청과,kg,,,Y\r\n1734,한우 등심 1++,정육,100g,12900,,Y\r\n501,대파,야채,단,,,Y\r\n", new System.Text.UTF8Encoding(true));
        Say("양식을 저장했습니다.\n\nCSV(쉼표) 또는 탭으로 나눈 글 파일, 첫 줄은 칸 이름:\n"
            + "  PLU(또는 상품번호·품번) · 품목명(또는 상품명) — 꼭 필요\n"
            + "  부문(또는 코너·분류) · 단위 · 판매가 · 바코드 · 사용(Y/N) — 있으면 보존\n"
            + "글자는 UTF-8 또는 엑셀 기본(CP949) 모두 됩니다.\n\n(예시 줄은 지우고 실제 저울 품목을 넣으세요. 샤인머스캣 2047은 예시일 뿐입니다.)", MessageBoxIcon.Information);
    }

    private void PhoneHelp()
    {
        // The URL is built only when the share service reports it is reachable; otherwise an empty
        // string selects the setup instructions below.
        string url = WebShareService.PhoneReachable ? $"{WebShareService.BaseUrl()}/scale" : "";
        Say(url.Length > 0
            ? $"가게 Wi-Fi의 폰에서 이 주소를 여세요:\n\n{url}\n\n관리자 PIN을 넣으면 같은 품목표를 찾을 수 있습니다(읽기만)."
            : "폰 연결(공유 서버)이 꺼져 있습니다.\n환경설정 > API 서버에서 폰 연결을 켜고 관리자 PIN을 정한 뒤, 폰에서 http://(이 PC 주소):8077/scale 을 여세요.");
    }

    // ---- headless test hooks ----
    internal void SearchForTest(string text) { _search.Text = text; Search(); }
    /// <summary>
    /// Read-only views of page state for headless tests.
    /// </summary>
    internal int RowCountForTest => _grid.Rows.Count;
    internal string BigPluForTest => _bigPlu.Text;
    internal string DetailForTest => _detail.Text;
    internal string StatusForTest => _status.Text;
    /// <summary>
    /// An unknown name gives FindIndex -1, so index 0 ("모든 저울"). Setting the index fires the device
    /// handler, which rebuilds sections and searches.
    /// </summary>
    internal void SelectDeviceForTest(string name) => _device.SelectedIndex = Math.Max(0, _devices.FindIndex(d => d.Name == name) + 1);
    internal void ShowInactiveForTest(bool on) => _inactive.Checked = on;
    /// <summary>
    /// Skip(1) drops the "모든 부문" entry so only real section names are returned.
    /// </summary>
    internal List<string> SectionsForTest => _section.Items.Cast<object>().Skip(1).Select(o => o.ToString() ?? "").ToList();
    /// <summary>
    /// An unknown section gives IndexOf -1, which clamps to 0, the "all sections" entry.
    /// </summary>
    internal void SelectSectionForTest(string s) => _section.SelectedIndex = Math.Max(0, _section.Items.IndexOf(s));

    private Button Soft(string text, Action a, string tip)
    {
        var b = UiHelpers.ToolbarButton(text);
        // Each soft toolbar button runs its action through Guard, like the import button.
        b.Click += (_, _) => Guard(a);
        new HelpTip().SetToolTip(b, tip);
        return b;
    }

    private void Col(string name, string header, int width, bool right = false)
    {
        // Columns are read-only and fixed width; the catalog is only changed through the toggle
        // and import actions.
        var column = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.None };
        if (right) column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns.Add(column);
    }
}
