/*
 * Shows pay and withholding-tax documents filtered by attribution year, opens and deletes them,
 * and sends additions through EmployeeDocsDialog. LoadRows is the single refresh. It runs on
 * activation, on a year change and after every add, delete or cleanup. It also rebuilds _docs, the
 * list Current maps the selected row back into through the hidden Id column.
 * SuppressMessagesForTest skips every confirmation, so deletes and cleanup go ahead without
 * asking.
 */
using System.Diagnostics;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 급여·세금 서류함 — 원천징수영수증·지급명세서·임금명세서 같은 급여·원천세 서류(<see cref="PayTaxDocs"/>)를 귀속 연도·월로 모아
/// 본다. 5년 보관 기한이 지난 서류는 한 번에 정리한다.
/// </summary>
internal sealed class PayTaxDocsPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly ComboBox _year = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    private readonly DataGridView _grid = UiHelpers.Grid("PayTaxDocs");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Rebuilt by LoadRows in the same order as the grid rows.
    /// </summary>
    private List<HrDocument> _docs = [];
    /// <summary>
    /// When true, confirmations are skipped (treated as Yes) and the "nothing expired" message is
    /// not shown.
    /// </summary>
    internal static bool SuppressMessagesForTest;

    public void OnActivated() => LoadRows();

    public PayTaxDocsPage(AppDb db)
    {
        _db = db;
        // PageFrame returns a table whose row 0 takes the toolbar, row 1 the grid and row 2 the
        // status line.
        var (main, bar) = ContractArchivePage.PageFrame(this, "🗂 급여·세금 서류함",
            $"원천징수영수증·지급명세서·임금명세서를 귀속 연도별로 모았습니다.\n· 급여·원천세 증빙은 {PayTaxDocs.KeepYears}년 보관합니다(국세기본법).\n· 서류는 직원마다 [직원 서류]로 넣습니다.");
        _year.Items.Add("전체");
        // Index 0 is "전체", followed by the current year and the seven years before it.
        for (int y = DateTime.Today.Year; y >= DateTime.Today.Year - 7; y--) _year.Items.Add(y.ToString(CultureInfo.InvariantCulture));
        _year.SelectedIndex = 0;
        _year.SelectedIndexChanged += (_, _) => LoadRows();
        var add = UiHelpers.ToolbarPrimaryButton("📎 직원 서류");
        add.Click += (_, _) => AddFor();
        var open = UiHelpers.ToolbarButton("열기");
        open.Click += (_, _) => OpenFile();
        var del = UiHelpers.ToolbarButton("🗑 지우기");
        del.Click += (_, _) => DeleteDoc();
        var clean = UiHelpers.ToolbarButton("🧹 보관 기한 지난 서류 정리");
        clean.Click += (_, _) => CleanExpired();
        bar.Controls.AddRange([new StandardIconLabel { Text = "귀속:", AutoSize = true, Padding = new Padding(0, 5, 4, 0) }, _year, add, open, del, clean]);
        main.Controls.Add(bar, 0, 0);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // The Id column is hidden and its zero width is replaced by 50. It carries the document id
        // that Current reads.
        foreach (var (n, h, w) in new[] { ("Id", "", 0), ("Name", "직원", 90), ("Kind", "종류", 190), ("Year", "귀속", 60), ("Month", "월", 44),
                     ("File", "파일", 260), ("Note", "메모", 240), ("Keep", "보관 기한", 90), ("Created", "넣은 날", 130) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w > 0 ? w : 50, Visible = n != "Id" });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenFile(); };
        main.Controls.Add(_grid, 0, 1);
        main.Controls.Add(_status, 0, 2);
        LoadRows();
    }

    /// <summary>보관 기한 — 귀속 연도 다음 해부터 5년째 되는 해 말일.</summary>
    internal static DateTime KeepUntil(HrDocument d) => new(PayTaxDocs.YearOf(d) + PayTaxDocs.KeepYears, 12, 31);

    internal void LoadRows()
    {
        // Index 0 means no year filter (null); any other entry is parsed back to the year.
        int? year = _year.SelectedIndex > 0 ? int.Parse((string)_year.SelectedItem!, CultureInfo.InvariantCulture) : null;
        var names = _db.GetEmployees(true).ToDictionary(e => e.Id, e => e.Name);
        // Ordered by newest attribution year first, then month ascending, then employee name.
        // Documents whose employee is missing from the dictionary sort under "" and come first
        // within their month.
        _docs = _db.GetHrDocuments().Where(d => PayTaxDocs.IsPayTax(d.DocType) && (year == null || PayTaxDocs.YearOf(d) == year))
            .OrderByDescending(PayTaxDocs.YearOf).ThenBy(PayTaxDocs.MonthOf).ThenBy(d => names.GetValueOrDefault(d.EmployeeId, ""), StringComparer.CurrentCulture).ToList();
        _grid.Rows.Clear();
        var today = DateTime.Today;
        foreach (var d in _docs)
        {
            int month = PayTaxDocs.MonthOf(d);
            var keep = KeepUntil(d);
            // A month of zero or less shows a blank month cell.
            int i = _grid.Rows.Add(d.Id, names.GetValueOrDefault(d.EmployeeId, "(삭제된 직원)"), d.DocType, PayTaxDocs.YearOf(d), month > 0 ? month + "월" : "",
                d.FileName, d.Note, keep.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), d.CreatedAt);
            // A keep-until date already past is coloured red.
            if (keep < today) _grid.Rows[i].Cells["Keep"].Style.ForeColor = UiTheme.Danger;
            // A document whose file is no longer in DocDir gets its file name coloured red.
            if (!File.Exists(Path.Combine(ContractArchivePage.DocDir, d.FileName))) _grid.Rows[i].Cells["File"].Style.ForeColor = UiTheme.Danger;
        }
        // The expired count covers all years through PayTaxDocs.Expired, not just the year
        // filtered in the grid.
        var expired = PayTaxDocs.Expired(_db, today).Count;
        _status.Text = $"  서류 {_docs.Count}건" + (expired > 0 ? $" · 보관 기한 지난 서류 {expired}건 — [보관 기한 지난 서류 정리]로 지울 수 있습니다" : "");
    }

    private HrDocument? Current() =>
        _grid.CurrentRow?.Cells["Id"].Value is { } v ? _docs.FirstOrDefault(d => d.Id == Convert.ToInt64(v)) : null;

    private void AddFor()
    {
        var emps = _db.GetEmployees(true);
        // With a document selected, files are added for that document's employee. Otherwise, or if
        // that employee is not in the list, a picker dialog asks.
        var emp = Current() is { } d ? emps.FirstOrDefault(e => e.Id == d.EmployeeId) : null;
        if (emp == null)
        {
            using var pick = new FitDialogForm { Text = "직원 고르기", ClientSize = new Size(300, 110), StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont, FormBorderStyle = FormBorderStyle.FixedDialog };
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(16, 16), Width = 260 };
            foreach (var e in emps) combo.Items.Add(e.Name);
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            var ok = UiHelpers.PrimaryButton("확인");
            ok.Location = new Point(180, 60);
            ok.Click += (_, _) => pick.DialogResult = DialogResult.OK;
            pick.Controls.AddRange([combo, ok]);
            // With no employees, the short-circuit returns before the picker is shown.
            if (emps.Count == 0 || pick.ShowDialog(this) != DialogResult.OK) return;
            // The combo items were added in the same order as emps, so the selected index indexes
            // emps directly.
            emp = emps[combo.SelectedIndex];
        }
        using var dlg = new EmployeeDocsDialog(_db, emp, PayTaxDocs.WithholdingKind);
        dlg.ShowDialog(this);
        // The grid reloads after the dialog closes, whatever it returned.
        LoadRows();
    }

    private void OpenFile()
    {
        if (Current() is not { } d) return;
        var path = Path.Combine(ContractArchivePage.DocDir, d.FileName);
        if (!File.Exists(path)) { MessageBox.Show(this, "보관 폴더에 파일이 없습니다: " + d.FileName, "급여·세금 서류함"); return; }
        // Shell execute opens the file in the application associated with its type.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void DeleteDoc()
    {
        if (Current() is not { } d) return;
        // No is the default button, so pressing Enter keeps the document.
        if (!SuppressMessagesForTest && MessageBox.Show(this, $"'{d.DocType}' 서류를 지울까요? 보관한 파일도 지워집니다.", "급여·세금 서류함",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        PayTaxDocs.Delete(_db, d);
        LoadRows();
    }

    /// <summary>보관 기한이 지난 급여·원천세 서류를 모두 지운다.</summary>
    internal int CleanExpired()
    {
        var expired = PayTaxDocs.Expired(_db, DateTime.Today);
        if (expired.Count == 0) { if (!SuppressMessagesForTest) MessageBox.Show(this, "보관 기한이 지난 서류가 없습니다.", "급여·세금 서류함"); return 0; }
        // Returns 0 when nothing has expired or the user declines. Otherwise it returns the number
        // deleted, and the activity log is written only in that case.
        if (!SuppressMessagesForTest && MessageBox.Show(this, $"보관 기한({PayTaxDocs.KeepYears}년)이 지난 서류 {expired.Count}건을 지울까요? 파일도 지워집니다.",
                "급여·세금 서류함", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 0;
        foreach (var d in expired) PayTaxDocs.Delete(_db, d);
        _db.LogActivity("인사", "보관 기한 지난 서류 정리", $"{expired.Count}건");
        LoadRows();
        return expired.Count;
    }

    internal int RowCountForTest => _grid.Rows.Count;
}
