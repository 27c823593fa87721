/*
 * Lists saved official letters in a grid and routes every create, open and copy through a modal
 * OfficialLetterForm. After that form closes, and after a delete, the list is reloaded from the
 * database. Grid rows and the _rows cache are rebuilt together in LoadRows, and a selected row is
 * matched back to its record through the hidden Id column. New letters start from a kind picked in
 * a menu, and copies get a fresh document number and today's date.
 */
using System.Diagnostics;

namespace JalvaTec;

/// <summary>공문 관리 목록 — 작성한 공문을 문서번호·종류로 보고, [새 공문]으로 새로 연다.</summary>
internal sealed class OfficialLetterPage : UserControl, IPageActivated
{
    public const string PageKey = "official_letters";

    private readonly AppDb _db;
    /// <summary>
    /// When true, DeleteSelected skips the Yes/No confirmation and deletes straight away.
    /// </summary>
    internal static bool SuppressMessagesForTest;
    private readonly DataGridView _grid = UiHelpers.Grid("OfficialLetters");
    private readonly Label _status = new() { Dock = DockStyle.Fill, ForeColor = UiTheme.TextSecondary, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Snapshot from the last LoadRows; Selected searches it by Id, so it must match the grid's
    /// rows.
    /// </summary>
    private List<OfficialLetterData> _rows = [];

    public OfficialLetterPage(AppDb db)
    {
        _db = db;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.PanelBg;
        Font = UiHelpers.BaseFont;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(6) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); // 그리드가 폭을 채움
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        Controls.Add(layout);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0, 0, 0, 4), Padding = Padding.Empty };
        bar.Controls.Add(UiHelpers.ToolbarTitle("📨 공문 관리", "가격 인상·휴무·거래 조건 변경 안내를 공문 양식으로 만들어 인쇄·PDF·카톡 그림으로 보냅니다."));

        var addBtn = UiHelpers.ToolbarPrimaryButton("＋ 새 공문");
        var newMenu = new ContextMenuStrip { Font = Font };
        foreach (var kind in OfficialLetter.Kinds)
        {
            // Each menu item's lambda captures its own kind, so each item opens a letter of that
            // kind.
            newMenu.Items.Add(kind, null, (_, _) => NewLetter(kind));
        }
        addBtn.Click += (_, _) => UiHelpers.ShowMenuSmart(newMenu, addBtn);
        var openBtn = UiHelpers.ToolbarButton("📝 열기");
        openBtn.Click += (_, _) => OpenSelected();
        var copyBtn = UiHelpers.ToolbarButton("📄 복사하여 작성");
        copyBtn.Click += (_, _) => CopySelected();
        var openFolderBtn = UiHelpers.ToolbarButton("📂 PDF 폴더");
        // The folder is created first so Explorer can open it even before any PDF has been saved.
        openFolderBtn.Click += (_, _) => { Directory.CreateDirectory(OfficialLetter.Folder); Process.Start("explorer.exe", OfficialLetter.Folder); };
        var moreBtn = UiHelpers.ToolbarMoreButton("more.letter",
            ("🗑 공문 삭제", () => DeleteSelected()));

        bar.Controls.AddRange([addBtn, openBtn, copyBtn, openFolderBtn, moreBtn]);
        layout.Controls.Add(bar, 0, 0);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // The Id column gets width 0 and is hidden below; it holds the key Selected reads.
        foreach (var (name, header, width) in new[] { ("Id", "", 0), ("No", "문서번호", 90), ("Date", "시행일자", 100), ("Kind", "종류", 140), ("Title", "제목", 280), ("To", "수신", 200), ("Status", "상태", 90) })
        {
            var col = UiHelpers.AddTextColumn(_grid, name, header, width);
            col.Visible = name != "Id";
        }
        // Header double-clicks report RowIndex -1 and are ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenSelected(); };
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        LoadRows();
    }

    /// <summary>
    /// Reloading on each activation shows letters changed since the page was last visible.
    /// </summary>
    public void OnActivated() => LoadRows();

    internal void LoadRows()
    {
        _rows = _db.GetOfficialLetters();
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            // Three recipients A, B, C show as "A 외 2곳", and a single recipient shows alone. With
            // an empty Recipients list, the To text is shown instead.
            var recipientText = r.Recipients.Count > 0
                ? r.Recipients.Count == 1 ? r.Recipients[0] : $"{r.Recipients[0]} 외 {r.Recipients.Count - 1}곳"
                : r.To;
            _grid.Rows.Add(r.Id, r.DocNo, r.IssueDate, r.Kind, r.Title, recipientText, r.Status);
        }
        _status.Text = _rows.Count == 0 ? "아직 공문이 없습니다. [＋ 새 공문]에서 양식을 선택하세요." : $"공문 {_rows.Count}건";
    }

    /// <summary>
    /// Yields null when there is no current row or the Id cell does not hold a long.
    /// </summary>
    private OfficialLetterData? Selected => _grid.CurrentRow?.Cells["Id"].Value is long id ? _rows.FirstOrDefault(r => r.Id == id) : null;

    /// <summary>양식을 골라 새 공문을 연다 (작성은 편집 창에서).</summary>
    internal void NewLetter(string kind) => Edit(OfficialLetter.New(_db, kind, DateTime.Today));

    private void OpenSelected()
    {
        if (Selected is { } row) Edit(row);
        else _status.Text = "공문 행을 선택하세요.";
    }

    private void CopySelected()
    {
        if (Selected is not { } row) { _status.Text = "복사할 공문 행을 선택하세요."; return; }
        // The copy has Id 0, a new number, today's date and status "작성 중", and keeps the source's
        // other fields.
        Edit(row with { Id = 0, DocNo = OfficialLetter.NextDocNo(_db, DateTime.Today), IssueDate = DateTime.Today.ToString("yyyy-MM-dd"), Status = "작성 중" });
    }

    private void DeleteSelected()
    {
        // Without a selection this returns silently, unlike Open and Copy, which set a status
        // hint.
        if (Selected is not { } row) return;
        if (!SuppressMessagesForTest
            && MessageBox.Show(this, $"제 {row.DocNo} 호 '{row.Title}' 공문을 삭제할까요? (저장해 둔 PDF 파일은 그대로 남습니다)", "공문 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Only the database row is removed; saved PDF files stay, as the prompt says.
        _db.DeleteOfficialLetter(row.Id);
        LoadRows();
    }

    private void Edit(OfficialLetterData d)
    {
        // The form is disposed after its modal run, and the list reloads however the dialog was
        // closed.
        using var form = new OfficialLetterForm(_db, d);
        form.ShowDialog(FindForm());
        LoadRows();
    }
}
