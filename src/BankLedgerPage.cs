/*
 * A WinForms page that lists bank transactions accumulated per account, and a dialog for editing
 * those accounts. The constructor builds the layout and wires the account combo, the period picker
 * and Enter in the search box to LoadRows. LoadAccounts puts an "all accounts" item at combo index
 * 0, so combo index i maps to _accounts[i-1]. UploadFiles reads each chosen file and imports it,
 * asking for an account when the import cannot settle one. It then reloads accounts and rows and
 * shows one report. BankAccountsDialog saves each edited grid row back, and _loading stops those
 * saves while Reload refills the grid.
 */
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>은행 입출금 거래내역 — 인터넷뱅킹 엑셀을 계좌별로 쌓아 두고 보는 화면</summary>
internal sealed class BankLedgerPage : UserControl
{
    private readonly AppDb _db;
    private readonly ComboBox _account = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
    private readonly PeriodPicker _period = new();
    private readonly TextBox _search = new() { Width = 160, PlaceholderText = "적요·이름 찾기" };
    /// <summary>
    /// When set, these replace the file dialog, the account picker and the message box in
    /// UploadFiles. They are static, so one setting applies to every page instance.
    /// </summary>
    internal static Func<string[]>? PickFilesForTest;
    internal static Func<BankStatementFile, long>? PickAccountForTest;
    internal static Action<string>? NoticeForTest;
    private readonly DataGridView _grid = UiHelpers.Grid("BankLedger");
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.SummaryFont };
    /// <summary>
    /// Kept parallel to the combo items, offset by one for the leading "all accounts" item. It is
    /// rebuilt only by LoadAccounts.
    /// </summary>
    private List<BankAccount> _accounts = new();

    internal DataGridView GridForTest => _grid;
    internal string SummaryForTest => _summary.Text;

    public BankLedgerPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);

        // Rows from top: toolbar, period picker, the grid taking all remaining height, and a
        // summary line fixed at 28 px.
        var head = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4 };
        head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        head.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        head.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        head.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(head);

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, WrapContents = true,
            Margin = new Padding(0, 0, 0, 2),
        };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🏦 은행 입출금",
            "인터넷뱅킹 거래내역 엑셀을 올리면 계좌별로 쌓입니다(같은 줄은 한 번만 등록).\n잔액이 앞 줄과 이어지지 않으면 빨간색으로 빠진 기간을 알려 드립니다."));
        var upload = UiHelpers.ToolbarPrimaryButton("📥 엑셀 올리기");
        upload.Click += (_, _) => UploadFiles();
        var accounts = UiHelpers.ToolbarButton("🏦 계좌 관리");
        // After the dialog closes, accounts are reloaded before rows, so renamed or deactivated
        // accounts show correctly in both the combo and the account column.
        accounts.Click += (_, _) => { using var d = new BankAccountsDialog(_db); d.ShowDialog(this); LoadAccounts(); LoadRows(); };
        var manual = UiHelpers.ToolbarButton("✍ 직접 입력 입출금");
        manual.Click += (_, _) => OpenManual();
        _account.Margin = new Padding(0, 2, 6, 2);
        _search.Margin = new Padding(0, 2, 6, 2);
        bar.Controls.Add(new StandardIconLabel { Text = "계좌:", AutoSize = true, Padding = new Padding(0, 5, 2, 0) });
        bar.Controls.Add(_account);
        bar.Controls.Add(_search);
        bar.Controls.AddRange(new Control[] { upload, accounts, manual });
        head.Controls.Add(bar, 0, 0);
        _period.Margin = new Padding(0, 0, 0, 4);
        head.Controls.Add(_period, 0, 1);

        foreach (var (k, t) in new[]
        {
            ("At", "일시"), ("Account", "계좌"), ("Desc", "적요"), ("Party", "의뢰인/수취인"),
            ("In", "입금"), ("Out", "출금"), ("Balance", "잔액"), ("Kind", "구분"),
            ("Branch", "거래점"), ("Memo", "메모"), ("Source", "출처"),
        })
            _grid.Columns.Add(k, t);
        UiHelpers.RightAlign(_grid, "In", "Out", "Balance");
        _grid.Columns["At"].Width = 140; _grid.Columns["At"].MinimumWidth = 130;
        _grid.ReadOnly = true;
        GridLayoutKit.Apply(_grid, "BankLedger", required: new[] { "At", "In", "Out" }, detail: new[] { "Account", "Desc", "Party", "Balance", "Memo" });
        head.Controls.Add(_grid, 0, 2);
        head.Controls.Add(_summary, 0, 3);

        // Changing the account or the period reloads at once. Search text applies only when Enter
        // is pressed, not while typing.
        _account.SelectedIndexChanged += (_, _) => LoadRows();
        _period.Changed += LoadRows;
        // SuppressKeyPress keeps the Enter key from being processed further by the text box.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadRows(); } };
        // LoadAccounts must run first: LoadRows needs _accounts for SelectedAccountId and for the
        // account names column.
        LoadAccounts();
        LoadRows();
    }

    private void LoadAccounts()
    {
        // The selected id is read before the list is replaced, so the same account can be
        // reselected by id even if its position moved.
        var keep = SelectedAccountId;
        _accounts = _db.GetBankAccounts();
        _account.Items.Clear();
        _account.Items.Add("전체 계좌");
        // Inactive accounts get a "(안 씀)" prefix. The bank name is appended only when both the
        // bank and the alias are non-empty.
        foreach (var a in _accounts) _account.Items.Add((a.IsActive ? "" : "(안 씀) ") + a.Display
            + (a.Bank.Length > 0 && a.Alias.Length > 0 ? " · " + a.Bank : ""));
        var idx = _accounts.FindIndex(a => a.Id == keep);
        // FindIndex returns -1 when the kept id is 0 or the account no longer exists, and then
        // "all accounts" (index 0) is selected. Example: if the kept account is now _accounts[2],
        // the combo index becomes 3.
        _account.SelectedIndex = idx >= 0 ? idx + 1 : 0;
    }

    /// <summary>
    /// Yields 0 for the "all accounts" item, for no selection (-1), and for an index past the end
    /// of _accounts. 0 is what the first combo item stands for.
    /// </summary>
    private long SelectedAccountId =>
        _account.SelectedIndex <= 0 || _account.SelectedIndex - 1 >= _accounts.Count ? 0 : _accounts[_account.SelectedIndex - 1].Id;

    internal void LoadRows()
    {
        // LoadAccounts always adds at least the "all accounts" item, so this returns early only
        // when LoadRows runs before LoadAccounts has filled the combo.
        if (_accounts.Count == 0 && _account.Items.Count == 0) return;
        // Capped at 50,000 lines; the summary adds a note when the cap is reached.
        var lines = _db.GetBankLines(SelectedAccountId, _period.From, _period.To, _search.Text, 50_000);
        // Breaks are computed on the lines in the order the database returned them, before the
        // newest-first display sort below.
        var breaks = BankStatement.BalanceBreaks(lines);
        var names = _accounts.ToDictionary(a => a.Id, a => a.Display);
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        // Newest first. Seq and then Id order lines that share the same timestamp.
        foreach (var l in lines.OrderByDescending(x => x.At).ThenByDescending(x => x.Seq).ThenByDescending(x => x.Id))
        {
            var row = _grid.Rows.Add(
                (l.HasTime ? l.At.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : l.At.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                names.GetValueOrDefault(l.AccountId, ""),
                l.Description,
                l.Counterparty,
                l.Deposit == 0 ? "" : UiHelpers.Money(l.Deposit),
                l.Withdrawal == 0 ? "" : UiHelpers.Money(l.Withdrawal),
                UiHelpers.Money(l.Balance),
                l.Kind, l.Branch, l.Memo, l.Source);
            if (breaks.Contains(l.Id))
            {
                _grid.Rows[row].Cells["Balance"].Style.BackColor = Color.FromArgb(0xFE, 0xE2, 0xE2);
                _grid.Rows[row].Cells["Balance"].ToolTipText = "앞 줄 잔액 + 입금 − 출금과 맞지 않습니다 — 그 사이 거래가 빠졌거나 순서가 바뀐 것 같습니다.";
            }
        }
        _grid.ResumeLayout();
        // The totals cover every loaded line. If the count reaches 50,000, more lines may exist
        // than were summed.
        _summary.Text = $"{lines.Count:N0}건 · 입금 {UiHelpers.Money(lines.Sum(l => l.Deposit))}원 · 출금 {UiHelpers.Money(lines.Sum(l => l.Withdrawal))}원"
            + (breaks.Count > 0 ? $"   ⚠ 잔액이 이어지지 않는 줄 {breaks.Count:N0}곳(빨간색)" : "")
            + (lines.Count >= 50_000 ? "   (5만 건까지만 — 기간을 줄여 보세요)" : "");
    }

    internal void UploadFiles()
    {
        string[] files;
        if (PickFilesForTest is { } pick) files = pick();
        else
        {
            using var dlg = new OpenFileDialog
            {
                Title = "인터넷뱅킹 거래내역 엑셀 고르기(여러 개 가능)",
                Multiselect = true,
                Filter = "거래내역 파일|*.xls;*.xlsx;*.csv;*.htm;*.html|모든 파일|*.*",
            };
            // Cancelling ends the upload with no report and no reload.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            files = dlg.FileNames;
        }
        var report = new List<string>();
        // Existing account ids are noted beforehand, so accounts that the imports create can be
        // listed afterwards.
        var before = _db.GetBankAccounts().Select(a => a.Id).ToHashSet();
        foreach (var path in files)
        {
            var name = Path.GetFileName(path);
            BankStatementFile file;
            // Only these four exception types are reported per file and skipped. Any other
            // exception escapes and stops the whole loop.
            try { file = BankStatement.Read(path); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or InvalidOperationException)
            { report.Add($"✖ {name}: 열지 못했습니다({ex.Message})"); continue; }
            if (file.HeaderRow < 0)
            {
                report.Add($"✖ {name}: 거래내역 표를 찾지 못했습니다(거래일시·입금·출금·잔액 칸이 있는 엑셀인지 확인해 주세요)");
                continue;
            }
            // The first attempt passes account id 0. A null result leads to asking the user for an
            // account and importing again with that id.
            var imported = BankStatement.Import(_db, file, name, 0);
            if (imported == null)
            {
                var id = PickAccountForTest is { } decide ? decide(file) : AskAccount(file, name);
                // A cancelled picker returns 0, so the file is skipped and noted in the report.
                if (id <= 0) { report.Add($"– {name}: 계좌를 고르지 않아 건너뜀"); continue; }
                imported = BankStatement.Import(_db, file, name, id);
            }
            // The tuple holds the target account, the newly added lines, the lines already stored,
            // and the skipped lines.
            var (account, added, kept, skipped) = imported.Value;
            report.Add($"✔ {name} → {account.Display}: 새로 {added:N0}줄 · 이미 있음 {kept:N0}줄"
                + (skipped > 0 ? $" · 건너뛴 줄 {skipped}(합계·안내 줄)" : ""));
        }
        var created = _db.GetBankAccounts().Where(a => !before.Contains(a.Id)).ToList();
        if (created.Count > 0)
        {
            report.Add("");
            report.Add("새 계좌를 만들었습니다: " + string.Join(", ", created.Select(a => a.Bank + " " + a.AccountNo)) + " — [🏦 계좌 관리]에서 별명을 붙일 수 있습니다.");
        }
        // Reloading happens once after all files, so new accounts appear in the combo before the
        // rows are refreshed.
        LoadAccounts();
        LoadRows();
        var msg = string.Join("\n", report);
        // The test hook receives the message even when it is empty. The real message box appears
        // only when at least one file was processed.
        if (NoticeForTest is { } notice) notice(msg);
        else if (report.Count > 0)
            MessageBox.Show(this, msg, "은행 거래내역 올리기", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private long AskAccount(BankStatementFile file, string name)
    {
        using var d = new BankAccountPickDialog(_db, file, name);
        // Returns 0 when the dialog is not confirmed, which UploadFiles treats as a skip.
        return d.ShowDialog(this) == DialogResult.OK ? d.AccountId : 0;
    }

    private void OpenManual()
    {
        using var form = new Form { Text = "직접 입력한 은행 입출금", StartPosition = FormStartPosition.CenterParent, Size = new Size(1000, 700), Font = UiHelpers.BaseFont };
        var page = new MoneyRecordPage(_db, "은행입출금", "직접 입력한 은행 입출금") { Dock = DockStyle.Fill };
        form.Controls.Add(page);
        form.ShowDialog(this);
    }
}

/// <summary>은행 계좌 관리 — 별명을 붙여 화면에서 구별, 안 쓰는 계좌는 접어 둔다.</summary>
internal sealed class BankAccountsDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly DataGridView _grid = UiHelpers.Grid("BankAccounts");
    /// <summary>
    /// True while Reload fills the grid, so the CellValueChanged events raised by Rows.Add do not
    /// write back to the database.
    /// </summary>
    private bool _loading;

    internal DataGridView GridForTest => _grid;

    public BankAccountsDialog(AppDb db)
    {
        _db = db;
        Text = "🏦 계좌 관리";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 460);
        Font = UiHelpers.BaseFont;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Bank", HeaderText = "은행", Width = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "No", HeaderText = "계좌번호", Width = 170 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Alias", HeaderText = "별명(화면에 보일 이름)", Width = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Holder", HeaderText = "예금주", Width = 110 });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Active", HeaderText = "사용", Width = 50 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Stat", HeaderText = "거래 행 · 기간 · 마지막 잔액", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        _grid.ReadOnly = false;
        // Each committed cell change saves the whole row.
        _grid.CellValueChanged += (_, e) => SaveRow(e.RowIndex);
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // A checkbox value is normally committed only when the cell loses focus. Committing
            // while it is dirty makes CellValueChanged, and so the save, fire on the click itself.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        var add = UiHelpers.PrimaryButton("+ 계좌 추가");
        add.Click += (_, _) =>
        {
            // Saves a new account with id 0 and placeholder text, then reloads so it shows up as
            // an editable row.
            _db.SaveBankAccount(new BankAccount(0, "", "", "새 계좌", "", true, ""));
            Reload();
        };
        var remove = UiHelpers.SoftButton("삭제");
        remove.Click += (_, _) =>
        {
            if (_grid.CurrentRow?.Tag is not BankAccount a) return;
            // A false result means the delete was refused. The message tells the user that
            // accounts with transaction rows cannot be removed.
            if (!_db.DeleteBankAccount(a.Id))
            {
                MessageBox.Show(this, "거래 행이 있는 계좌는 지울 수 없습니다. '사용' 체크를 끄면 목록에서 뒤로 갑니다.", "계좌 관리");
                return;
            }
            Reload();
        };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // With right-to-left flow, the first control added, Close, ends up rightmost.
        buttons.Controls.AddRange(new Control[] { close, remove, add });
        _grid.Dock = DockStyle.Fill;
        Controls.Add(_grid);
        Controls.Add(buttons);
        Reload();
    }

    private void Reload()
    {
        // The finally block clears the flag even if loading throws, so later edits still save.
        _loading = true;
        try
        {
            var stats = _db.GetBankAccountStats();
            _grid.Rows.Clear();
            foreach (var a in _db.GetBankAccounts())
            {
                var row = _grid.Rows.Add(a.Bank, a.AccountNo, a.Alias, a.Holder, a.IsActive,
                    stats.TryGetValue(a.Id, out var s) ? $"{s.Item1:N0}줄 · {s.Item2:yyyy-MM-dd} ~ {s.Item3:yyyy-MM-dd} · {UiHelpers.Money(s.Item4)}원" : "거래 없음");
                // The tag holds the account record that SaveRow uses as the base for edits.
                _grid.Rows[row].Tag = a;
            }
        }
        finally { _loading = false; }
    }

    private void SaveRow(int row)
    {
        // Skips saves during reload, the header row index -1, and rows without an account tag.
        if (_loading || row < 0 || _grid.Rows[row].Tag is not BankAccount a) return;
        var r = _grid.Rows[row];
        // Null cells become an empty string; other values are trimmed.
        string C(string n) => Convert.ToString(r.Cells[n].Value, System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
        // The with expression copies the record and replaces only the editable fields, keeping the
        // Id so the save updates the same account.
        var updated = a with
        {
            Bank = C("Bank"), AccountNo = C("No"), Alias = C("Alias"), Holder = C("Holder"),
            IsActive = r.Cells["Active"].Value is true,
        };
        _db.SaveBankAccount(updated);
        // The tag is replaced so the next edit on this row starts from the saved values.
        r.Tag = updated;
    }
}
