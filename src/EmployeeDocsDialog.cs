using System.Diagnostics;

namespace JalvaTec;

/// <summary>
/// 한 직원의 인사 서류 — 근로계약서·증명서·연말정산 서류·원천징수영수증 등 받은 파일을 넣고 열고 지운다. 파일은 근로계약서보관철
/// 폴더(<see cref="ContractArchivePage.DocDir"/>)에 복사해 둔다. 급여·원천세 서류는 메모 앞에 귀속 연도를 붙인다.
/// </summary>
internal sealed class EmployeeDocsDialog : FitDialogForm
{
    internal static readonly string[] Kinds =
    [
        "근로계약서", "재직증명서", "경력증명서", YearEndChecklist.DocDeclaration, YearEndChecklist.DocSimplified,
        YearEndChecklist.DocWithholding, PayTaxDocs.WithholdingKind, "임금명세서", "보건증", "주민등록등본", "통장사본", "기타",
    ];

    private readonly AppDb _db;
    private readonly Employee _emp;
    private readonly DataGridView _grid = UiHelpers.Grid("EmployeeDocs");
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 200 };
    private readonly NumericUpDown _year = new() { Minimum = 2000, Maximum = 2100, Width = 70 };
    private readonly TextBox _note = new() { Width = 220, PlaceholderText = "메모" };
    private List<HrDocument> _docs = [];

    public EmployeeDocsDialog(AppDb db, Employee emp, string suggestedKind)
    {
        _db = db;
        _emp = emp;
        Text = $"📁 {emp.Name} 인사 서류";
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        ClientSize = new Size(820, 460);

        _kind.Items.AddRange(Kinds);
        _kind.Text = suggestedKind.Length > 0 ? suggestedKind : Kinds[0];
        _year.Value = DateTime.Today.Month <= 3 ? DateTime.Today.Year - 1 : DateTime.Today.Year;
        var add = UiHelpers.PrimaryButton("📎 파일 넣기");
        add.AutoSize = true;
        add.Click += (_, _) => AddFile();
        var open = UiHelpers.SoftButton("열기");
        open.Click += (_, _) => OpenFile();
        var del = UiHelpers.SoftButton("🗑 지우기");
        del.Click += (_, _) => DeleteDoc();
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        top.Controls.AddRange([new Label { Text = "종류", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _kind,
            new Label { Text = "귀속", AutoSize = true, Padding = new Padding(6, 6, 0, 0) }, _year, _note, add, open, del]);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        foreach (var (n, h, w) in new[] { ("Id", "", 0), ("Kind", "종류", 170), ("File", "파일", 260), ("Note", "메모", 220), ("Created", "넣은 날", 130) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w > 0 ? w : 50, Visible = n != "Id" });
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenFile(); };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        bottom.Controls.Add(close);
        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(bottom);
        CancelButton = close;
        LoadRows();
    }

    private void LoadRows()
    {
        _docs = _db.GetHrDocuments(_emp.Id);
        _grid.Rows.Clear();
        foreach (var d in _docs)
        {
            int i = _grid.Rows.Add(d.Id, d.DocType, d.FileName, d.Note, d.CreatedAt);
            if (!File.Exists(Path.Combine(ContractArchivePage.DocDir, d.FileName)))
                _grid.Rows[i].Cells["File"].Style.ForeColor = UiTheme.Danger;
        }
    }

    private HrDocument? Current() =>
        _grid.CurrentRow?.Cells["Id"].Value is { } v ? _docs.FirstOrDefault(d => d.Id == Convert.ToInt64(v)) : null;

    /// <summary>파일을 골라 보관철에 복사하고 기록한다. 급여·원천세 서류는 메모에 귀속 연도가 붙는다.</summary>
    private void AddFile()
    {
        using var dlg = new OpenFileDialog { Title = "넣을 서류 파일", Filter = "PDF·사진|*.pdf;*.jpg;*.jpeg;*.png|모든 파일|*.*" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Add(dlg.FileName);
    }

    internal string Add(string path)
    {
        var kind = _kind.Text.Trim().Length > 0 ? _kind.Text.Trim() : "기타";
        var note = (PayTaxDocs.IsPayTax(kind) ? PayTaxDocs.YearNote((int)_year.Value) : "") + _note.Text.Trim();
        PayTaxDocs.AddFileFirst(_db, _emp.Id, kind, $"{kind}_{_emp.Name}{Path.GetExtension(path)}", note, File.ReadAllBytes(path), out var saved);
        _db.LogActivity("인사", "서류 넣기", $"{_emp.Name} — {kind} {saved}");
        _note.Text = "";
        LoadRows();
        return saved;
    }

    private void OpenFile()
    {
        if (Current() is not { } d) return;
        var path = Path.Combine(ContractArchivePage.DocDir, d.FileName);
        if (!File.Exists(path)) { MessageBox.Show(this, "보관 폴더에 파일이 없습니다: " + d.FileName, Text); return; }
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void DeleteDoc()
    {
        if (Current() is not { } d) return;
        if (MessageBox.Show(this, $"'{d.DocType}' 서류를 지울까요? 보관한 파일도 지워집니다.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        PayTaxDocs.Delete(_db, d);
        _db.LogActivity("인사", "서류 지움", $"{_emp.Name} — {d.DocType} {d.FileName}");
        LoadRows();
    }

    internal void SetKindForTest(string kind, int year) { _kind.Text = kind; _year.Value = year; }
    internal int RowCountForTest => _grid.Rows.Count;
}
