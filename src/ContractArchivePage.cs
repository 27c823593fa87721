/*
 * Shows the HR document records stored under DocDir, leaving out pay and withholding papers, and
 * opens the dialogs that create or stamp those documents. The employee picker, every dialog and
 * page activation all end in LoadRows. LoadRows refills the picker when the employee count has
 * changed, rebuilds the grid from the database and marks rows whose file is missing from the
 * folder. Current maps the selected grid row back to its record through the hidden Id column.
 * SelectedEmployee prefers the picker and falls back to that record's employee. PageFrame is a
 * layout helper that other HR pages share.
 */
using System.Diagnostics;

namespace JalvaTec;

/// <summary>
/// 근로계약서보관철 — 직원별 근로계약서·재직·경력증명서와 그 밖의 인사 서류 파일. 계약서·증명서를 만들면 PDF가 여기 쌓이고,
/// 받은 종이 서류는 [서류 넣기·도장]으로 도장을 찍어 넣는다. 급여·원천세 서류는 '급여·세금 서류함'에서 본다.
/// </summary>
internal sealed class ContractArchivePage : UserControl, IPageActivated
{
    /// <summary>
    /// Resolved and created on every read, so callers can write into the folder without checking it
    /// first. Directory.CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public static string DocDir
    {
        get
        {
            string dir = Path.Combine(AppPaths.ReceiptDir, "hr_docs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private readonly AppDb _db;
    private readonly ComboBox _who = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly DataGridView _grid = UiHelpers.Grid("ContractArchive");
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
    private List<Employee> _emps = [];
    private List<HrDocument> _docs = [];
    /// <summary>
    /// When set, DeleteDoc deletes without asking the user to confirm.
    /// </summary>
    internal static bool SuppressMessagesForTest;

    public void OnActivated() => LoadRows();

    public ContractArchivePage(AppDb db)
    {
        _db = db;
        var (main, bar) = PageFrame(this, "📂 근로계약서보관철",
            "근로계약서·재직증명서·경력증명서를 만들면 PDF가 여기 쌓입니다.\n· 받은 종이 서류는 [서류 넣기·도장]으로 넣습니다.\n· 근로계약서는 근로자에게 1부를 주고 3년 보관합니다(근로기준법 제17조·제42조).");
        var contract = UiHelpers.ToolbarPrimaryButton("📝 근로계약서 작성");
        // Each dialog gets all employees, including those who have left, and preselects the
        // resolved employee. LoadRows runs after the dialog closes, so newly made PDFs appear at
        // once.
        contract.Click += (_, _) => { using var f = new LaborContractForm(_db, _db.GetEmployees(true), SelectedEmployee()); f.ShowDialog(this); LoadRows(); };
        var cert = UiHelpers.ToolbarButton("📄 재직·경력증명서");
        cert.Click += (_, _) => { using var f = new EmploymentCertificateForm(_db, _db.GetEmployees(true), SelectedEmployee()); f.ShowDialog(this); LoadRows(); };
        var stamp = UiHelpers.ToolbarButton("📥 서류 넣기·도장");
        stamp.Click += (_, _) => { using var f = new DocStampForm(_db, _db.GetEmployees(true), SelectedEmployee()) { PickOnShow = true }; f.ShowDialog(this); LoadRows(); };
        var docs = UiHelpers.ToolbarButton("📁 직원 서류");
        // Acts only when an employee can be resolved, either from the picker or from the selected
        // row.
        docs.Click += (_, _) => { if (SelectedEmployee() is { } e) { using var d = new EmployeeDocsDialog(_db, e, ""); d.ShowDialog(this); LoadRows(); } };
        var open = UiHelpers.ToolbarButton("열기");
        open.Click += (_, _) => OpenFile();
        var folder = UiHelpers.ToolbarButton("폴더 열기");
        folder.Click += (_, _) => Process.Start(new ProcessStartInfo { FileName = DocDir, UseShellExecute = true });
        var del = UiHelpers.ToolbarButton("🗑 지우기");
        del.Click += (_, _) => DeleteDoc();
        _who.SelectedIndexChanged += (_, _) => LoadRows();
        bar.Controls.AddRange([new StandardIconLabel { Text = "직원:", AutoSize = true, Padding = new Padding(0, 5, 4, 0) }, _who, contract, cert, stamp, docs, open, folder, del]);
        main.Controls.Add(bar, 0, 0);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // The hidden Id column carries the record id that Current reads. Its width of 0 is
        // replaced by 50.
        foreach (var (n, h, w) in new[] { ("Id", "", 0), ("Name", "직원", 90), ("Kind", "종류", 150), ("File", "파일", 300), ("Note", "메모", 320), ("Created", "넣은 날", 130) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w > 0 ? w : 50, Visible = n != "Id" });
        _grid.Columns["Note"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenFile(); };
        main.Controls.Add(_grid, 0, 1);
        main.Controls.Add(_summary, 0, 2);
        FillWho();
        LoadRows();
    }

    /// <summary>흰 바탕에 도구줄(제목 포함)·표·한 줄 안내의 틀을 page에 얹는다. 인사 화면들이 같이 쓴다.
    /// 표 위에 놓을 줄은 autoRows(첫 줄이 도구줄)만큼 둔다.</summary>
    internal static (TableLayoutPanel Main, FlowLayoutPanel Bar) PageFrame(Control page, string title, string tip, int autoRows = 1)
    {
        page.BackColor = Color.White;
        // With autoRows 1 the rows are the toolbar (row 0), the grid taking the remaining height
        // (row 1) and a 24-pixel summary line (row 2), which is where the constructor places them.
        // With autoRows 2 the grid moves to row 2. The returned bar is not placed; callers add it
        // to row 0.
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = autoRows + 2, Padding = new Padding(6) };
        for (int i = 0; i < autoRows; i++) main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        page.Controls.Add(main);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle(title, tip));
        return (main, bar);
    }

    private void FillWho()
    {
        _emps = _db.GetEmployees(true);
        _who.Items.Clear();
        _who.Items.Add("전체");
        // Item index i+1 matches _emps[i] because index 0 is the '전체' entry. SelectedEmployee and
        // LoadRows both rely on this offset.
        foreach (var e in _emps) _who.Items.Add(e.Name + (e.IsActive ? "" : " (퇴사)"));
        _who.SelectedIndex = 0;
    }

    private Employee? SelectedEmployee()
    {
        if (_who.SelectedIndex > 0) return _emps[_who.SelectedIndex - 1];
        // With '전체' chosen, the result is the owner of the selected document. It is null when no
        // row is selected or that employee is not in _emps.
        return Current() is { } d ? _emps.FirstOrDefault(e => e.Id == d.EmployeeId) : null;
    }

    private HrDocument? Current() =>
        _grid.CurrentRow?.Cells["Id"].Value is { } v ? _docs.FirstOrDefault(d => d.Id == Convert.ToInt64(v)) : null;

    internal void LoadRows()
    {
        // The picker is rebuilt only when its item count no longer equals the employee count plus
        // the '전체' entry. The old index is restored if it still fits; otherwise the reset to 0
        // done by FillWho stands.
        if (_who.Items.Count != _db.GetEmployees(true).Count + 1) { var keep = _who.SelectedIndex; FillWho(); if (keep < _who.Items.Count) _who.SelectedIndex = Math.Max(0, keep); }
        // 0 stands for the '전체' entry.
        var only = _who.SelectedIndex > 0 ? _emps[_who.SelectedIndex - 1].Id : 0;
        var names = _emps.ToDictionary(e => e.Id, e => e.Name);
        // Pay and withholding papers live in the pay-tax cabinet, everything else here.
        _docs = _db.GetHrDocuments(only).Where(d => !PayTaxDocs.IsPayTax(d.DocType)).ToList();
        _grid.Rows.Clear();
        foreach (var d in _docs)
        {
            // Documents whose employee is no longer in the list show a placeholder name instead of
            // failing the lookup.
            int i = _grid.Rows.Add(d.Id, names.GetValueOrDefault(d.EmployeeId, "(삭제된 직원)"), d.DocType, d.FileName, d.Note, d.CreatedAt);
            // The row is kept, but its file cell turns red and gets a tooltip when the file is not
            // in DocDir.
            if (!File.Exists(Path.Combine(DocDir, d.FileName))) { _grid.Rows[i].Cells["File"].Style.ForeColor = UiTheme.Danger; _grid.Rows[i].Cells["File"].ToolTipText = "보관 폴더에 파일이 없습니다"; }
        }
        // The waiting total adds pending contracts and labor sign links, but only pending contract
        // workers are named. For example, 2 pending contracts and 1 link give '3건(A, B)'.
        var pending = ContractSign.List(_db);
        var links = SignLink.List(_db).Count(p => p.Kind == "labor");
        _summary.Text = $"서류 {_docs.Count}건 · 근로계약서 {_docs.Count(d => d.DocType == "근로계약서")}건"
            + (pending.Count + links > 0 ? $" · ✍ 서명 기다리는 계약서 {pending.Count + links}건({string.Join(", ", pending.Select(p => p.Worker))})" : "");
    }

    private void OpenFile()
    {
        if (Current() is not { } d) return;
        var path = Path.Combine(DocDir, d.FileName);
        if (!File.Exists(path)) { MessageBox.Show(this, "보관 폴더에 파일이 없습니다: " + d.FileName, "근로계약서보관철"); return; }
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    internal void DeleteDoc()
    {
        if (Current() is not { } d) return;
        // The default button is No, so pressing Enter cancels the deletion.
        if (!SuppressMessagesForTest && MessageBox.Show(this, $"'{d.DocType}' 서류({d.FileName})를 지울까요? 보관한 파일도 지워집니다.", "근로계약서보관철",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The prompt tells the user that the stored file goes together with the record.
        PayTaxDocs.Delete(_db, d);
        _db.LogActivity("인사", "서류 지움", $"{d.DocType} {d.FileName}");
        LoadRows();
    }

    internal int RowCountForTest => _grid.Rows.Count;
}
