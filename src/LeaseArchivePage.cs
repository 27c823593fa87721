/*
 * A WinForms page that lists lease contracts in an upper grid and the files attached to the
 * selected contract in a lower grid, with a summary line of monthly money in, money out and
 * contracts ending soon. LoadLeases is the central refresh: it re-reads contracts from AppDb,
 * rebuilds the grid, restores the previous selection by Id, recomputes the summary and then calls
 * LoadFiles. Every action (edit, delete, attach, write document) writes through AppDb and then
 * calls LoadLeases. Current() resolves the grid's hidden Id against the cached _rows, so the cache
 * and the grid must come from the same load. Attached files are copied into DocDir, and the
 * database keeps both the stored name and the original name.
 */
using System.Diagnostics;

namespace JalvaTec;

/// <summary>
/// 임대차 계약철 — 가게·창고를 빌리거나(임차) 빌려준(임대·코너 임대) 계약과 첨부 파일 보관.
/// 종료일 90일 전부터 주황색, 만료되면 빨간색으로 잔여 기간을 표시합니다.
/// </summary>
internal sealed class LeaseArchivePage : UserControl, IPageActivated
{
    public const string PageKey = "lease_archive";

    /// <summary>
    /// Reloads the whole list, including the file counts, each time this hook is called.
    /// </summary>
    public void OnActivated() => LoadLeases();

    private readonly AppDb _db;
    /// <summary>
    /// Only DeleteLease checks this flag; DeleteFile always asks before deleting.
    /// </summary>
    internal static bool SuppressMessagesForTest;   // 테스트용: 삭제 확인 창 생략
    private readonly DataGridView _leases = UiHelpers.Grid("LeaseContracts");
    private readonly DataGridView _files = UiHelpers.Grid("LeaseFiles");
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Contracts from the last LoadLeases; Current() searches this list rather than the database.
    /// </summary>
    private List<LeaseContract> _rows = new();

    public static string DocDir
    {
        get
        {
            // The folder is created on every read, so callers can copy into or open the returned
            // path without checking that it exists.
            string dir = Path.Combine(AppPaths.ReceiptDir, "lease_docs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public LeaseArchivePage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;

        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, Padding = new Padding(6, 6, 6, 6) };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        Controls.Add(main);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🏠 임대차 계약철",
            "가게·창고를 빌리거나(임차) 빌려준(임대·코너 임대) 계약과 첨부 파일을 보관합니다.\n" +
            "종료일 90일 전부터 주황색, 만료되면 빨간색으로 표시됩니다."));
        var add = UiHelpers.ToolbarPrimaryButton("＋ 계약 등록");
        add.Click += (_, _) => Edit(null);
        var edit = UiHelpers.ToolbarButton("✏ 수정");
        edit.Click += (_, _) => { if (Current() is { } r) Edit(r); };
        var del = UiHelpers.ToolbarButton("🗑 삭제");
        del.Click += (_, _) => DeleteLease();
        var doc = UiHelpers.ToolbarButton("계약서 작성");
        doc.Click += (_, _) => WriteDoc();
        new HelpTip().SetToolTip(doc, "선택한 계약을 상가건물·주택 임대차 표준 양식으로 작성합니다. 미리 보고, 이 화면에서 서로 서명한 뒤 PDF로 아래 파일에 넣습니다.");
        bar.Controls.AddRange(new Control[] { add, edit, doc, del });
        main.Controls.Add(bar, 0, 0);

        // Each tuple is (column name, header, width). A width of 0 keeps the grid default, except
        // that Memo is then set to 200 and Id is hidden.
        var leaseCols = new[] {
            ("Id", "", 0), ("Kind", "구분", 130), ("Party", "상대방", 140), ("Place", "소재지(호수)", 220),
            ("Deposit", "보증금", 110), ("Rent", "월세", 100), ("Fee", "관리비", 80),
            ("Period", "계약 기간", 190), ("PayDay", "납부일", 70), ("Status", "잔여 기간", 100),
            ("Files", "파일", 52), ("Memo", "메모", 0),
        };
        foreach (var c in leaseCols)
        {
            var col = new DataGridViewTextBoxColumn { Name = c.Item1, HeaderText = c.Item2 };
            if (c.Item3 > 0) col.Width = c.Item3;
            if (c.Item1 == "Id") col.Visible = false;
            if (c.Item1 == "Memo") col.Width = 200;
            if (c.Item1 == "Deposit" || c.Item1 == "Rent" || c.Item1 == "Fee")
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _leases.Columns.Add(col);
        }
        _leases.ReadOnly = true; _leases.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _leases.MultiSelect = false;
        _leases.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && Current() is { } r) Edit(r); };
        // Changing the selected contract refills the file grid for that contract.
        _leases.SelectionChanged += (_, _) => LoadFiles();
        main.Controls.Add(_leases, 0, 1);
        main.Controls.Add(_summary, 0, 2);

        var fileBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 4, 0, 4) };
        fileBar.Controls.Add(new StandardIconLabel { Text = "📁 선택 계약의 파일", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 5, 8, 0) });
        var attach = UiHelpers.ToolbarButton("📎 파일 첨부");
        attach.Click += (_, _) => Attach();
        var open = UiHelpers.ToolbarButton("열기");
        open.Click += (_, _) => OpenFile();
        var openDir = UiHelpers.ToolbarButton("폴더 열기");
        openDir.Click += (_, _) => Process.Start(new ProcessStartInfo { FileName = DocDir, UseShellExecute = true });
        var delF = UiHelpers.ToolbarButton("🗑 파일 삭제");
        delF.Click += (_, _) => DeleteFile();
        fileBar.Controls.AddRange(new Control[] { attach, open, openDir, delF });
        main.Controls.Add(fileBar, 0, 3);

        // Automatic sizing is turned off so that the fixed widths set above and below are kept.
        _leases.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _files.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _files.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        _files.Columns.Add(new DataGridViewTextBoxColumn { Name = "File", HeaderText = "파일", Width = 360 });
        _files.Columns.Add(new DataGridViewTextBoxColumn { Name = "Note", HeaderText = "원본 이름", Width = 260 });
        _files.Columns.Add(new DataGridViewTextBoxColumn { Name = "Created", HeaderText = "등록일", Width = 140 });
        _files.ReadOnly = true;
        _files.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenFile(); };
        main.Controls.Add(_files, 0, 4);

        LoadLeases();
    }

    private LeaseContract? Current()
    {
        // Returns null when there is no current row, and also when the row's Id is no longer in
        // _rows.
        object? v = _leases.CurrentRow?.Cells["Id"].Value;
        return v == null ? null : _rows.FirstOrDefault(r => r.Id == Convert.ToInt64(v));
    }

    private void LoadLeases()
    {
        long? keep = Current()?.Id;
        _rows = _db.GetLeases();
        _leases.Rows.Clear();
        var today = DateTime.Today;
        foreach (var r in _rows)
        {
            // This is one database query per contract, used only to fill the file count column.
            int files = _db.GetLeaseFiles(r.Id).Count;
            // The phone number is appended in parentheses only when it is non-empty. For the pay
            // day, 0 leaves the cell blank, 31 or more shows 말일, and 25 shows 25일.
            int i = _leases.Rows.Add(r.Id, r.Kind, r.Party + (r.PartyPhone.Length > 0 ? " (" + r.PartyPhone + ")" : ""),
                r.Place, UiHelpers.Money(r.Deposit), UiHelpers.Money(r.MonthlyRent),
                r.ManageFee > 0 ? UiHelpers.Money(r.ManageFee) : "", r.StartDate + " ~ " + r.EndDate,
                r.PayDay > 0 ? (r.PayDay >= 31 ? "말일" : $"{r.PayDay}일") : "",
                r.StatusText(today), files > 0 ? $"{files}개" : "", r.Memo);
            int? left = r.DaysLeft(today);
            // Red when the contract has already ended (for example, -5 days). Orange when it ends
            // in 0 to 90 days (for example, 30). Default colour when there are more than 90 days
            // left (for example, 120) or when DaysLeft has no value.
            _leases.Rows[i].Cells["Status"].Style.ForeColor =
                left.HasValue && left < 0 ? UiTheme.DangerDark : left.HasValue && left <= 90 ? Color.FromArgb(180, 83, 9) : Color.Empty;
            if (r.Id == keep) _leases.CurrentCell = _leases.Rows[i].Cells["Kind"];
        }
        // 매달 들어오는 돈(임대·코너 임대)과 나가는 돈(임차·창고 임차)
        decimal income = _rows.Where(r => r.Kind.StartsWith("임대") || r.Kind.StartsWith("코너")).Sum(r => r.MonthlyRent + r.ManageFee);
        decimal outgo = _rows.Where(r => r.Kind.StartsWith("임차") || r.Kind.StartsWith("창고")).Sum(r => r.MonthlyRent + r.ManageFee);
        // Uses the same inclusive 0 to 90 range as the orange colour, so expired contracts are not
        // counted as ending soon.
        int soon = _rows.Count(r => r.DaysLeft(today) is >= 0 and <= 90);
        _summary.Text = $"계약 {_rows.Count}건 · 매달 받는 돈 {UiHelpers.Money(income)}원 · 매달 내는 돈 {UiHelpers.Money(outgo)}원" +
                        (soon > 0 ? $" · ⚠ 90일 안에 끝나는 계약 {soon}건" : "");
        LoadFiles();
    }

    private void LoadFiles()
    {
        _files.Rows.Clear();
        var r = Current();
        // With no selected contract, the file grid stays empty.
        if (r == null) return;
        foreach (var f in _db.GetLeaseFiles(r.Id))
            _files.Rows.Add(f.Id, f.FileName, f.Note, f.CreatedAt);
    }

    private void Edit(LeaseContract? lease)
    {
        // Passing null opens the dialog for a new contract; a cancelled dialog saves nothing.
        using var dlg = new LeaseEditForm(lease);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _db.SaveLease(dlg.Value);
        LoadLeases();
    }

    /// <summary>선택한 계약을 상가건물·주택 임대차 표준 양식으로 작성합니다.</summary>
    private void WriteDoc()
    {
        var r = Current();
        // With nothing selected, the user first registers a new contract. The list is reloaded so
        // that _rows contains it, and it is then found by the Id that SaveLease returned.
        // Cancelling the dialog ends the whole action.
        if (r == null)
        {
            using var add = new LeaseEditForm(null);
            if (add.ShowDialog(this) != DialogResult.OK) return;
            long id = _db.SaveLease(add.Value);
            LoadLeases();
            r = _rows.FirstOrDefault(x => x.Id == id);
            if (r == null) return;
        }
        using var f = new LeaseDocForm(_db, r);
        f.ShowDialog(this);
        LoadLeases();   // 서로 서명한 계약서 파일이 들어왔을 수 있으니 다시 읽습니다
    }

    private void DeleteLease()
    {
        var r = Current();
        if (r == null) return;
        // The warning text states that the stored files remain; this method removes nothing from
        // DocDir itself.
        if (!SuppressMessagesForTest && MessageBox.Show(this, $"'{r.Party}' 계약과 첨부 파일 기록을 삭제할까요? (보관 폴더의 파일은 남습니다)", "삭제",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        _db.DeleteLease(r.Id);
        LoadLeases();
    }

    private void Attach()
    {
        var r = Current();
        if (r == null)
        {
            MessageBox.Show(this, "위 목록에서 계약을 먼저 선택하세요.", "파일 첨부");
            return;
        }
        using var dlg = new OpenFileDialog
        {
            Title = "계약서·등기부등본 등",
            Filter = "문서/이미지|*.pdf;*.jpg;*.jpeg;*.png;*.hwp;*.doc;*.docx;*.xls;*.xlsx|모든 파일|*.*",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Each file is handled on its own, so a failed copy or insert shows a warning and the loop
        // continues with the next file. The stored name comes from UniqueFileName in DocDir, while
        // the original name is saved as the note.
        foreach (string path in dlg.FileNames)
        {
            try
            {
                string saved = UiHelpers.UniqueFileName(DocDir, Path.GetFileName(path));
                // File.Copy without the overwrite flag throws if the target already exists; the
                // catch below reports that.
                File.Copy(path, Path.Combine(DocDir, saved));
                _db.AddLeaseFile(r.Id, saved, Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "첨부하지 못했습니다.\n" + ex.Message, "파일 첨부", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        // Reloads the list so that the file count column and the file grid show the new
        // attachments.
        LoadLeases();
    }

    private void OpenFile()
    {
        // Works on the file grid's current row. A record whose file is missing from DocDir gets a
        // message instead of a shell launch.
        string? file = _files.CurrentRow?.Cells["File"].Value as string;
        if (string.IsNullOrEmpty(file)) return;
        string full = Path.Combine(DocDir, file);
        if (!File.Exists(full)) { MessageBox.Show(this, "파일이 없습니다: " + file, "열기"); return; }
        Process.Start(new ProcessStartInfo { FileName = full, UseShellExecute = true });
    }

    private void DeleteFile()
    {
        if (_files.CurrentRow?.Cells["Id"].Value == null) return;
        string file = Convert.ToString(_files.CurrentRow.Cells["File"].Value) ?? "";
        if (MessageBox.Show(this, "파일 기록과 보관 파일을 삭제할까요?\n" + file, "삭제",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The database record is removed before the stored file. An IOException while deleting the
        // file is ignored, so the record can be gone while the file stays in DocDir.
        _db.DeleteLeaseFile(Convert.ToInt64(_files.CurrentRow.Cells["Id"].Value));
        try { string full = Path.Combine(DocDir, file); if (File.Exists(full)) File.Delete(full); } catch (IOException) { }
        LoadLeases();
    }

    /// <summary>
    /// Test accessors read the contract grid and the summary text directly, as displayed.
    /// </summary>
    internal int RowCountForTest => _leases.Rows.Count;
    internal string CellForTest(int row, string col) => Convert.ToString(_leases.Rows[row].Cells[col].Value) ?? "";
    internal string SummaryForTest => _summary.Text;
}
