using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 사원관리대장 — 직원 등록·수정·삭제와 근속·급여 형태를 한눈에. 재직·경력증명서, 근로계약서, 인사 서류를 여기서 연다.
/// 삭제는 급여 기록까지 함께 지우므로, 그만둔 사람은 보통 '재직 중'을 끄고 둔다.
/// </summary>
internal sealed class EmployeePage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly HrGuidePanel _guide;
    private readonly DataGridView _grid = UiHelpers.Grid("Employees");
    private readonly CheckBox _showLeft = new() { Text = "퇴사자도 보기", AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
    private List<Employee> _rows = [];
    internal static bool SuppressMessagesForTest;

    public void OnActivated() { LoadRows(); _guide.Reload(); }

    public EmployeePage(AppDb db)
    {
        _db = db;
        var (main, bar) = ContractArchivePage.PageFrame(this, "👥 사원관리대장",
            "직원을 등록하면 급여·근태·연차·증명서 화면에 모두 쓰입니다.\n· 두 번 누르면 수정합니다.\n· 그만둔 직원은 '재직 중'을 끄면 목록에서 숨고 기록은 남습니다.", 2);
        var add = UiHelpers.ToolbarPrimaryButton("＋ 직원 등록");
        add.Click += (_, _) => Edit(null);
        var edit = UiHelpers.ToolbarButton("✏ 수정");
        edit.Click += (_, _) => { if (Current() is { } e) Edit(e); };
        var del = UiHelpers.ToolbarButton("🗑 삭제");
        del.Click += (_, _) => Delete();
        var cert = UiHelpers.ToolbarButton("📄 재직·경력증명서");
        cert.Click += (_, _) => { using var f = new EmploymentCertificateForm(_db, _db.GetEmployees(true), Current()); f.ShowDialog(this); };
        var contract = UiHelpers.ToolbarButton("📝 근로계약서");
        contract.Click += (_, _) => { using var f = new LaborContractForm(_db, _db.GetEmployees(true), Current()); f.ShowDialog(this); LoadRows(); };
        var docs = UiHelpers.ToolbarButton("📁 인사 서류");
        docs.Click += (_, _) => { if (Current() is { } e) { using var d = new EmployeeDocsDialog(_db, e, ""); d.ShowDialog(this); } };
        _showLeft.CheckedChanged += (_, _) => LoadRows();
        bar.Controls.AddRange([add, edit, del, cert, contract, docs, _showLeft]);
        main.Controls.Add(bar, 0, 0);

        _guide = new HrGuidePanel(db);
        main.Controls.Add(_guide, 0, 1);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        foreach (var (name, header, width) in new[]
        {
            ("Id", "", 0), ("Name", "이름", 90), ("Position", "직급", 80), ("Dept", "부서", 80), ("Hire", "입사일", 92),
            ("Years", "근속", 80), ("Pay", "급여", 130), ("PayDay", "월급날", 80), ("Rest", "쉬는 날", 70),
            ("Phone", "연락처", 120), ("Rrn", "주민번호", 120), ("State", "상태", 60), ("Memo", "메모", 200),
        })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width > 0 ? width : 100, Visible = name != "Id" });
        _grid.Columns["Memo"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && Current() is { } emp) Edit(emp); };
        main.Controls.Add(_grid, 0, 2);
        main.Controls.Add(_summary, 0, 3);
        LoadRows();
    }

    private Employee? Current()
    {
        var v = _grid.CurrentRow?.Cells["Id"].Value;
        return v == null ? null : _rows.FirstOrDefault(e => e.Id == Convert.ToInt64(v));
    }

    internal void LoadRows()
    {
        long? keep = Current()?.Id;
        var all = _db.GetEmployees(true);
        _rows = _showLeft.Checked ? all : all.Where(e => e.IsActive).ToList();
        _grid.Rows.Clear();
        var today = DateTime.Today;
        foreach (var e in _rows)
        {
            string years = "";
            if (LeaveCalc.TryParseDate(e.HireDate, out var hire) && hire <= today)
            {
                int months = LeaveCalc.CompletedMonths(hire, today);
                years = months >= 12 ? $"{months / 12}년 {months % 12}개월" : $"{months}개월";
            }
            int i = _grid.Rows.Add(e.Id, e.Name, e.Position, e.Department, e.HireDate, years, e.PayText, e.PayDayText, e.RestText,
                e.Phone, e.RrnMasked, e.IsActive ? "재직" : "퇴사", e.Memo);
            if (!e.IsActive) _grid.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
            if (e.Id == keep) _grid.CurrentCell = _grid.Rows[i].Cells["Name"];
        }
        int active = all.Count(e => e.IsActive);
        _summary.Text = $"재직 {active}명" + (all.Count > active ? $" · 퇴사 {all.Count - active}명" : "")
            + $" · 월급제 기본급 합계 {UiHelpers.Money(all.Where(e => e.IsActive && e.Monthly).Sum(e => e.BasePay))}원";
    }

    private void Edit(Employee? e)
    {
        using var dlg = new EmployeeEditForm(e);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var id = _db.SaveEmployee(dlg.Value);
        _db.LogActivity("인사", e == null ? "직원 등록" : "직원 수정", dlg.Value.Name);
        LoadRows();
        _guide.Reload();
        Select(id);
    }

    private void Select(long id)
    {
        foreach (DataGridViewRow r in _grid.Rows)
            if (Convert.ToInt64(r.Cells["Id"].Value) == id) { _grid.CurrentCell = r.Cells["Name"]; return; }
    }

    /// <summary>직원과 그 급여 기록·추가 지급까지 지운다 — 되돌릴 수 없으므로 두 번 묻는다.</summary>
    internal void Delete()
    {
        if (Current() is not { } e) return;
        var paid = _db.GetPayrollsByYear(DateTime.Today.Year).Count(p => p.EmployeeId == e.Id)
                   + _db.GetPayrollsByYear(DateTime.Today.Year - 1).Count(p => p.EmployeeId == e.Id);
        if (!SuppressMessagesForTest && MessageBox.Show(this,
                $"'{e.Name}' 직원을 삭제할까요?\n급여 기록·추가 지급도 함께 지워지고 되돌릴 수 없습니다."
                + (paid > 0 ? $"\n\n최근 2년 급여 기록이 {paid}달 있습니다. 그만둔 직원이면 [수정]에서 '재직 중'을 끄는 편이 안전합니다(원천세·연말정산 자료가 남음)." : ""),
                "직원 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _db.DeleteEmployee(e.Id);
        _db.LogActivity("인사", "직원 삭제", e.Name);
        LoadRows();
        _guide.Reload();
    }

    internal int RowCountForTest => _grid.Rows.Count;
    internal string CellForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "";
    internal void SelectForTest(long id) => Select(id);
    internal void ShowLeftForTest(bool on) => _showLeft.Checked = on;
}
