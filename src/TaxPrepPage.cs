/*
 * Lists the tax-prep checklist items for the chosen category (VAT or income tax), year and half,
 * and files what the user receives under a per-period folder. The category, year and half boxes
 * together give the period key that every count, done flag and summary uses. Every action writes
 * through _db and then calls LoadRows, which reloads items, files and done flags from the
 * database, rebuilds the grid and summary, and then refills the lower file list for the selected
 * item. Half is 0 for income tax, so the calls that need a real half pass Math.Max(1, Half)
 * instead.
 */
using System.Diagnostics;

namespace JalvaTec;

/// <summary>세금 신고 준비 — 부가세(기별)·종합소득세(연도별)로 회계사무실에 줄 자료 항목을 늘어놓고,
/// 받은 파일을 기간 폴더에 모아 두며 다 모은 항목은 완료로 표시한다. 신고기한과 지난 신고 때 넣은 파일도 보인다.</summary>
internal sealed class TaxPrepPage : UserControl
{
    private readonly AppDb _db;
    /// <summary>
    /// Optional callback that OpenSource uses for items with a PageKey; when it is null, those
    /// items open nothing.
    /// </summary>
    private readonly Action<string>? _openPage;
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    private readonly NumericUpDown _year = new() { Minimum = 2000, Maximum = 2100, Width = 70 };
    private readonly ComboBox _half = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
    private readonly DataGridView _grid = UiHelpers.Grid("TaxPrep");
    private readonly DataGridView _files = UiHelpers.Grid("TaxPrepFiles");
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.SummaryFont };
    /// <summary>
    /// Holds only the current category's items, sorted by SortNo, in the same order as the grid
    /// rows, so a row index maps straight to an item.
    /// </summary>
    private List<TaxPrepItem> _items = new();
    /// <summary>
    /// Holds files for every item and period; LoadFiles reads this cache, so LoadRows must fill it
    /// first.
    /// </summary>
    private List<TaxPrepFile> _allFiles = new();

    internal DataGridView GridForTest => _grid;
    internal string SummaryForTest => _summary.Text;
    /// <summary>
    /// Relies on grid rows matching _items one-to-one by index.
    /// </summary>
    internal void AttachForTest(int row, params string[] paths) => Attach(_items[row], paths);

    public TaxPrepPage(AppDb db, Action<string>? openPage = null)
    {
        _db = db;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var (year, half) = TaxPrep.DefaultPeriod(DateTime.Today);
        _category.Items.AddRange(new object[] { TaxPrep.Vat, TaxPrep.Income });
        _category.SelectedIndex = 0;
        _year.Value = year;
        _half.Items.AddRange(new object[] { "1기", "2기" });
        // DefaultPeriod gives half as 1 or 2, so half - 1 picks combo index 0 or 1.
        _half.SelectedIndex = half - 1;

        // The rows are an auto-sized toolbar, the item grid (65%), the file grid (35%) and a fixed
        // 28-pixel summary strip.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(layout);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("📂 세금 신고 준비",
            "신고 때 회계사무실에 줄 자료를 항목별로 모읍니다. [파일 넣기]로 받은 파일을 기간 폴더에 보관하면 완료로 표시됩니다."));
        var attach = UiHelpers.ToolbarPrimaryButton("📎 파일 넣기");
        attach.Click += (_, _) => AttachPicked();
        var open = UiHelpers.ToolbarButton("사이트·화면 열기");
        open.Click += (_, _) => OpenSource();
        var folder = UiHelpers.ToolbarButton("폴더 열기");
        folder.Click += (_, _) => OpenFolder();
        var done = UiHelpers.ToolbarButton("완료 표시 바꾸기");
        done.Click += (_, _) => ToggleDone();
        var more = UiHelpers.ToolbarMoreButton("taxprep.more",
            ("항목 더하기", (Action)AddItem),
            ("항목 지우기", DeleteItem),
            ("추천 항목 다시 넣기", () => { _db.RestoreTaxPrepDefaults(); LoadRows(); }),
            ("고른 파일 기록 지우기", RemoveFile));
        bar.Controls.AddRange(new Control[] { _category, _year, _half, attach, open, folder, done, more });
        layout.Controls.Add(bar, 0, 0);

        foreach (var (k, t) in new[] { ("Done", "완료"), ("Name", "항목"), ("Issuer", "발급처"), ("Files", "넣은 파일"), ("Past", "지난 신고"), ("Memo", "받는 방법") })
            _grid.Columns.Add(k, t);
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        // Keeps the file list in step with whichever item row is current.
        _grid.SelectionChanged += (_, _) => LoadFiles();
        layout.Controls.Add(_grid, 0, 1);
        foreach (var (k, t) in new[] { ("Period", "기간"), ("File", "파일") }) _files.Columns.Add(k, t);
        _files.Columns["File"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _files.ReadOnly = true;
        // Row index -1 is the header, so it is ignored; the stored relative path is resolved
        // against TaxPrepRoot before opening.
        _files.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _files.Rows[e.RowIndex].Tag is TaxPrepFile f) Shell(Path.Combine(_db.TaxPrepRoot, f.RelPath)); };
        layout.Controls.Add(_files, 0, 2);
        layout.Controls.Add(_summary, 0, 3);

        // These handlers are attached only after the initial values are set, so setup does not
        // trigger several reloads; the single explicit LoadRows below builds the first view.
        _category.SelectedIndexChanged += (_, _) => { _half.Visible = Category == TaxPrep.Vat; LoadRows(); };
        _year.ValueChanged += (_, _) => LoadRows();
        _half.SelectedIndexChanged += (_, _) => LoadRows();
        LoadRows();
    }

    private string Category => Convert.ToString(_category.SelectedItem) ?? TaxPrep.Vat;
    private int Year => (int)_year.Value;
    /// <summary>
    /// VAT gives 1 or 2 from the combo, and every other category gives 0.
    /// </summary>
    private int Half => Category == TaxPrep.Vat ? _half.SelectedIndex + 1 : 0;
    private string Key => TaxPrep.KeyOf(Category, Year, Half);
    private TaxPrepItem? Current => _grid.CurrentRow?.Tag as TaxPrepItem;

    internal void LoadRows()
    {
        _items = _db.GetTaxPrepItems().Where(i => i.Category == Category).OrderBy(i => i.SortNo).ToList();
        _allFiles = _db.GetTaxPrepFiles();
        var done = _db.GetTaxPrepDone();
        // The selected item id is captured before the rows are cleared, so selection can be
        // restored by id after the rebuild.
        var keep = Current?.Id;
        _grid.Rows.Clear();
        foreach (var item in _items)
        {
            // Counts only files in the current period; files from other periods appear in the Past
            // column instead.
            var now = _allFiles.Count(f => f.ItemId == item.Id && f.PeriodKey == Key);
            var isDone = done.Contains((item.Id, Key));
            int i = _grid.Rows.Add(isDone ? "✔" : "", item.Name, item.Issuer, now > 0 ? now + "개" : "",
                TaxPrep.PastSummary(TaxPrep.PastFiles(_allFiles, item, Year, Half)), item.Memo);
            _grid.Rows[i].Tag = item;
            if (isDone) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
            // Putting CurrentCell on the Name cell restores the previous selection and also moves
            // the current row.
            if (item.Id == keep) _grid.CurrentCell = _grid.Rows[i].Cells[1];
        }
        // Income tax has Half 0, so 1 is passed to DueOf to give it a valid half.
        var due = TaxPrep.DueOf(Category, Year, Math.Max(1, Half));
        int count = _items.Count(it => done.Contains((it.Id, Key)));
        // The D-day suffix appears only when the deadline is today or later; a deadline three days
        // ahead shows D-3, today shows D-0, and a past deadline shows none.
        _summary.Text = $"{TaxPrep.LabelOf(Category, Year, Half)} · 완료 {count}/{_items.Count} · 신고기한 {due:yyyy-MM-dd(ddd)}"
                        + (due >= DateTime.Today ? $" (D-{(due - DateTime.Today).Days})" : "");
        // Called explicitly so the file list matches the final current row after the rebuild.
        LoadFiles();
    }

    private void LoadFiles()
    {
        _files.Rows.Clear();
        if (Current is not { } item) return;
        // Shows this item's files from all periods, newest period key first (by descending string
        // order) and then newest id.
        foreach (var f in _allFiles.Where(f => f.ItemId == item.Id).OrderByDescending(f => f.PeriodKey).ThenByDescending(f => f.Id))
        {
            int i = _files.Rows.Add(TaxPrep.LabelOfKey(f.PeriodKey), f.RelPath);
            _files.Rows[i].Tag = f;
        }
    }

    private void AttachPicked()
    {
        if (Current is not { } item) return;
        using var dlg = new OpenFileDialog { Multiselect = true, Title = item.Name + " — 넣을 파일" };
        if (dlg.ShowDialog(this) == DialogResult.OK) Attach(item, dlg.FileNames);
    }

    private void Attach(TaxPrepItem item, string[] paths)
    {
        // AppDb reports partial failures, so the successful files are still stored; the grid is
        // reloaded in either case.
        var (attached, failures) = _db.AttachTaxPrepFiles(item, Year, Math.Max(1, Half), paths);
        if (failures.Count > 0) MessageBox.Show(this, "넣지 못한 파일:\n" + string.Join("\n", failures), "파일 넣기");
        else UiHelpers.ShowToast(this, $"{attached}개를 보관했습니다.");
        LoadRows();
    }

    private void ToggleDone()
    {
        if (Current is not { } item) return;
        // Reads the done state fresh from the database rather than from the grid's check column,
        // then flips it.
        _db.SetTaxPrepDone(item.Id, Key, !_db.GetTaxPrepDone().Contains((item.Id, Key)));
        LoadRows();
    }

    private void OpenSource()
    {
        if (Current is not { } item) return;
        // The order of preference is an in-app page, then a URL, and finally the memo text in a
        // message box.
        if (item.PageKey.Length > 0) _openPage?.Invoke(item.PageKey);
        else if (item.Url.Length > 0) Shell(item.Url);
        else MessageBox.Show(this, item.Memo.Length > 0 ? item.Memo : "적어 둔 사이트가 없습니다.", item.Name);
    }

    private void OpenFolder()
    {
        var dir = Path.Combine(_db.TaxPrepRoot, TaxPrep.RelFolderOf(Category, Year, Math.Max(1, Half)));
        // Creating the folder first lets the shell open it even before any file has been filed;
        // the call does nothing if the folder exists.
        Directory.CreateDirectory(dir);
        Shell(dir);
    }

    private void AddItem()
    {
        using var dialog = new TaxPrepAddDialog(Category);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _db.SaveTaxPrepItem(dialog.Result);
        LoadRows();
    }

    private void DeleteItem()
    {
        if (Current is not { } item) return;
        if (MessageBox.Show(this, $"'{item.Name}' 항목을 지울까요? 보관한 파일은 폴더에 남습니다.", "항목 지우기", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _db.DeleteTaxPrepItem(item.Id);
        LoadRows();
    }

    private void RemoveFile()
    {
        // Acts on the selected row of the lower file grid, not on the item grid.
        if (_files.CurrentRow?.Tag is not TaxPrepFile f) return;
        _db.RemoveTaxPrepFile(f);
        LoadRows();
    }

    private void Shell(string target)
    {
        // UseShellExecute lets paths, folders and URLs open in their associated program; on the
        // listed failures, the target is shown in a message box instead.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        { MessageBox.Show(this, target, "열기"); }
    }
}
