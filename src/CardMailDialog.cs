namespace JalvaTec;

/// <summary>결제 메일 수집 — 등록한 메일함에서 카드·PG 결제 알림 메일을 모아 카드지출 장부 줄에 짝짓고,
/// 원본 메일을 전표 파일로 남긴다. 메일함 추가·수정·끄기, 하루 한 번 자동 모으기도 여기서 정한다.</summary>
internal sealed class CardMailDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly DataGridView _accounts = UiHelpers.Grid("CardMailAccounts");
    private readonly DataGridView _grid = UiHelpers.Grid("CardMailReceipts");
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 112 };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 112 };
    private readonly CheckBox _auto = new() { Text = "하루 한 번 자동으로 모으기", AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(1000, 0), Padding = new Padding(0, 6, 0, 6) };
    private readonly Button _run = UiHelpers.PrimaryButton("📧 모으기");
    private List<CardMailAccount> _list = new();
    private CancellationTokenSource? _cts;

    internal string StatusForTest => _status.Text;
    internal DataGridView ReceiptsForTest => _grid;
    internal Task CollectForTest(bool incremental) => CollectAsync(incremental);

    public CardMailDialog(AppDb db)
    {
        _db = db;
        Text = "결제 메일 수집";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1080, 700);
        MinimumSize = new Size(820, 520);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        _from.Value = DateTime.Today.AddMonths(-1);
        _to.Value = DateTime.Today;
        _auto.Checked = db.GetSetting(CardMailAccount.AutoKey, "") == "1";

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(layout);
        layout.Controls.Add(UiHelpers.PageHeader("결제 메일 수집",
            "카드사·결제대행(PG) 결제 알림 메일을 읽어 카드지출 줄에 상점·구매내역을 잇습니다. 메일은 읽기만 하고 '읽음'으로 바꾸지 않습니다."), 0, 0);

        foreach (var (k, t) in new[] { ("Use", "사용"), ("Label", "메일함"), ("Host", "서버") }) _accounts.Columns.Add(k, t);
        _accounts.ReadOnly = true;
        _accounts.MultiSelect = false;
        layout.Controls.Add(_accounts, 0, 1);

        var accBar = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        var add = UiHelpers.SoftButton("+ 메일함 추가");
        add.Click += (_, _) => EditAccount(null);
        var edit = UiHelpers.SoftButton("수정");
        edit.Click += (_, _) => { if (CurrentAccount is { } a) EditAccount(a); };
        var toggle = UiHelpers.SoftButton("켜기/끄기");
        toggle.Click += (_, _) => { if (CurrentAccount is { } a) { CardMailAccount.SetUse(_db, a.Id, !a.Use); LoadAccounts(); } };
        var remove = UiHelpers.SoftButton("지우기");
        remove.Click += (_, _) =>
        {
            if (CurrentAccount is not { } a || MessageBox.Show(this, a.Label + " 메일함을 지울까요?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            CardMailAccount.Remove(_db, a.Id);
            LoadAccounts();
        };
        accBar.Controls.AddRange(new Control[] { add, edit, toggle, remove, _auto });
        layout.Controls.Add(accBar, 0, 2);

        var runBar = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        var full = UiHelpers.SoftButton("기간 전체 다시 읽기");
        full.Click += async (_, _) => await CollectAsync(false);
        _run.Click += async (_, _) => await CollectAsync(true);
        var stop = UiHelpers.SoftButton("그만");
        stop.Click += (_, _) => _cts?.Cancel();
        var match = UiHelpers.SoftButton("다시 짝짓기");
        match.Click += (_, _) => { var n = CardMailMatcher.Match(_db, _from.Value.Date, _to.Value.Date); _status.Text = $"새로 이은 줄 {n}건"; LoadReceipts(); };
        runBar.Controls.AddRange(new Control[] { new Label { Text = "기간:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _from,
            new Label { Text = "~", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _to, _run, full, stop, match, _status });
        layout.Controls.Add(runBar, 0, 3);

        foreach (var (k, t) in new[] { ("Date", "결제일시"), ("Pg", "결제대행"), ("Vendor", "상점"), ("Item", "구매내역"), ("Amount", "금액"),
                     ("Card", "카드"), ("Approval", "승인번호"), ("Link", "장부"), ("File", "원본") })
            _grid.Columns.Add(k, t);
        UiHelpers.RightAlign(_grid, "Amount");
        _grid.ReadOnly = true;
        _grid.CellDoubleClick += (_, e) => OpenOriginal(e.RowIndex);
        layout.Controls.Add(_grid, 0, 4);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => { _cts?.Cancel(); DialogResult = DialogResult.OK; };
        buttons.Controls.Add(close);
        layout.Controls.Add(buttons, 0, 5);
        CancelButton = close;

        _auto.CheckedChanged += (_, _) => _db.SaveSetting(CardMailAccount.AutoKey, _auto.Checked ? "1" : "");
        _from.ValueChanged += (_, _) => LoadReceipts();
        _to.ValueChanged += (_, _) => LoadReceipts();
        LoadAccounts();
        LoadReceipts();
    }

    private CardMailAccount? CurrentAccount => _accounts.CurrentRow?.Tag as CardMailAccount;

    private void LoadAccounts()
    {
        _list = CardMailAccount.LoadAll(_db);
        _accounts.Rows.Clear();
        foreach (var a in _list)
        {
            int i = _accounts.Rows.Add(a.Use ? "✔" : "", a.Label, a.Host + ":" + a.Port);
            _accounts.Rows[i].Tag = a;
        }
    }

    private void EditAccount(CardMailAccount? account)
    {
        using var dialog = new CardMailAccountDialog(account);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Saved is not { } saved) return;
        saved.Save(_db);
        LoadAccounts();
    }

    internal void LoadReceipts()
    {
        var receipts = _db.GetCardMailReceipts(_from.Value.Date, _to.Value.Date);
        var records = _db.GetMoneyRecords(CardMailMatcher.CardKind, _from.Value.Date.AddDays(-5), _to.Value.Date.AddDays(5));
        var cancelled = CardMailMatcher.CancelledKeys(receipts);
        var taken = receipts.Where(r => r.MoneyRecordId > 0).Select(r => r.MoneyRecordId).ToHashSet();
        _grid.Rows.Clear();
        foreach (var r in receipts.OrderByDescending(r => r.Date))
        {
            var link = r.MoneyRecordId > 0 ? "✔ 이어짐"
                : CardMailMatcher.WhyNoMatch(r, records, CardMailMatcher.IsCancelled(r, cancelled), taken);
            int i = _grid.Rows.Add(r.Date.ToString("yyyy-MM-dd HH:mm"), r.Pg, r.Vendor, r.Item, UiHelpers.Money(r.Amount),
                r.Card, r.ApprovalNo, link, r.MailFile.Length > 0 ? "📄" : "");
            _grid.Rows[i].Tag = r;
            if (r.IsCancel) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        }
    }

    private void OpenOriginal(int row)
    {
        if (row < 0 || _grid.Rows[row].Tag is not CardMailReceipt r || r.MailFile.Length == 0) return;
        var path = CardMailArchive.FullPath(_db, r.MailFile);
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        { MessageBox.Show(this, path, "원본 메일"); }
    }

    /// <summary>켜 둔 메일함을 차례로 훑는다 — incremental이면 지난번 읽은 자리 뒤만.</summary>
    private async Task CollectAsync(bool incremental)
    {
        var ready = CardMailAccount.LoadAllReady(_db);
        if (ready.Count == 0) { _status.Text = "켜 둔 메일함이 없습니다 — [+ 메일함 추가]로 메일 주소와 앱 비밀번호를 넣어 주세요."; return; }
        _run.Enabled = false;
        _cts = new CancellationTokenSource();
        var from = _from.Value.Date;
        var to = _to.Value.Date;
        var lines = new List<string>();
        try
        {
            foreach (var acc in ready)
            {
                var progress = new Action<string>(m => { if (!IsDisposed) BeginInvoke(new Action(() => _status.Text = acc.Label + " · " + m)); });
                var (saved, matched, rep) = await Task.Run(() => CardMailMatcher.Run(_db, acc, from, to, incremental, progress, _cts.Token));
                lines.Add($"{acc.Label}: {rep.Summary} · 새로 저장 {saved}건 · 장부에 이음 {matched}건");
            }
        }
        finally { _run.Enabled = true; _cts.Dispose(); _cts = null; }
        if (IsDisposed) return;
        _status.Text = string.Join("\n", lines);
        LoadReceipts();
    }
}
