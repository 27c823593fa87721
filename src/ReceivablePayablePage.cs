namespace JalvaTec;

/// <summary>
/// 미수금·미지급금 — 거래처마다 남은 외상을 오래된 정도(0~30일·31~60일·61~90일·90일 넘음)로 나눠 보여 준다.
/// 줄을 골라 원장으로 가거나 수금·지급을 등록하고, 내역서를 뽑는다.
/// </summary>
internal sealed class ReceivablePayablePage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly Action<string>? _openPage;
    private readonly RadioButton _receivable = new() { Text = "미수금(매출처)", AutoSize = true, Checked = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly RadioButton _payable = new() { Text = "미지급금(매입처)", AutoSize = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly CheckBox _onlyOwed = new() { Text = "남은 돈 있는 곳만", AutoSize = true, Checked = true, Margin = new Padding(12, 6, 0, 0) };
    private readonly DataGridView _grid = UiHelpers.MakeGrid(
        ("Id", "번호", 56, DataGridViewContentAlignment.MiddleCenter),
        ("Name", "거래처", 200, null),
        ("Balance", "남은 돈", 120, DataGridViewContentAlignment.MiddleRight),
        ("B0", ReceivableAging.BucketNames[0], 100, DataGridViewContentAlignment.MiddleRight),
        ("B1", ReceivableAging.BucketNames[1], 100, DataGridViewContentAlignment.MiddleRight),
        ("B2", ReceivableAging.BucketNames[2], 100, DataGridViewContentAlignment.MiddleRight),
        ("B3", ReceivableAging.BucketNames[3], 100, DataGridViewContentAlignment.MiddleRight),
        ("Oldest", "가장 오래된", 90, DataGridViewContentAlignment.MiddleRight),
        ("LastPay", "최근 결제일", 100, DataGridViewContentAlignment.MiddleCenter));
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 30, Font = UiHelpers.SummaryFont, ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(4, 4, 0, 0) };
    private Dictionary<long, Partner> _partners = [];

    public ReceivablePayablePage(AppDb db, Action<string>? openPage)
    {
        _db = db;
        _openPage = openPage;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        _grid.Columns["Id"].Visible = false;
        _grid.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.Columns["B3"].DefaultCellStyle.ForeColor = UiTheme.DangerDark;
        _grid.Dock = DockStyle.Fill;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) OpenLedger(); };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 4, 6, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("💳 미수금·미지급금", "거래처마다 남은 외상을 오래된 정도로 나눠 봅니다. 줄을 두 번 누르면 그 거래처 원장이 열립니다."));
        bar.Controls.AddRange([_receivable, _payable, _onlyOwed]);
        void Tool(string text, Action run)
        {
            var b = UiHelpers.ToolbarButton(text);
            b.Click += (_, _) => run();
            bar.Controls.Add(b);
        }
        Tool("🗂 원장 보기", OpenLedger);
        Tool("💰 결제 등록", RegisterPayment);
        Tool("📨 내역서", OpenStatement);
        Tool("🖨 목록 인쇄", () => ListPrintPreviewForm.Show(this, ListReport.FromGrid(_grid, Title, _status.Text, _db.GetSetting("company.name", "").Trim()), _db));
        Tool("⬇ 엑셀 내보내기", () => UiHelpers.ExportGridToCsv(this, _grid, Title));

        Controls.Add(_grid);
        Controls.Add(_status);
        Controls.Add(bar);
        _receivable.CheckedChanged += (_, _) => { if (_receivable.Checked) LoadRows(); };
        _payable.CheckedChanged += (_, _) => { if (_payable.Checked) LoadRows(); };
        _onlyOwed.CheckedChanged += (_, _) => LoadRows();
        LoadRows();
    }

    private bool Receivable => _receivable.Checked;
    private string Title => Receivable ? "미수금 현황" : "미지급금 현황";
    private TransactionKind Kind => Receivable ? TransactionKind.Sale : TransactionKind.Purchase;

    public void OnActivated() => LoadRows();

    internal DataGridView GridForTest => _grid;
    internal string StatusForTest => _status.Text;
    internal void ShowPayableForTest(bool payable) { if (payable) _payable.Checked = true; else _receivable.Checked = true; }

    /// <summary>오늘 기준으로 거래처마다 남은 돈을 나이별로 다시 계산한다. 남은 돈이 큰 곳이 위.</summary>
    internal void LoadRows()
    {
        var today = DateTime.Today;
        _partners = _db.GetPartners().ToDictionary(p => p.Id);
        var aging = ReceivableAging.ComputeAll(_db, Receivable, today);
        var own = Receivable ? PartnerKind.Store : PartnerKind.Supplier;
        var rows = aging
            .Where(x => _partners.TryGetValue(x.Key, out var p) && (p.Kind == own || x.Value.Sum != 0))
            .Where(x => !_onlyOwed.Checked || x.Value.Sum > 0)
            .OrderByDescending(x => x.Value.Sum).ThenBy(x => _partners[x.Key].Name, StringComparer.CurrentCulture)
            .ToList();
        _grid.Rows.Clear();
        var sums = new decimal[4];
        foreach (var (id, a) in rows)
        {
            int index = _grid.Rows.Add(id, _partners[id].Name, UiHelpers.Money(a.Sum),
                Blank(a.Buckets[0]), Blank(a.Buckets[1]), Blank(a.Buckets[2]), Blank(a.Buckets[3]),
                a.OldestDays > 0 ? $"{a.OldestDays}일" : "", a.LastPayDate?.ToString("yyyy-MM-dd") ?? "-");
            if (a.Buckets[3] > 0) _grid.Rows[index].Cells["Name"].Style.ForeColor = UiTheme.DangerDark;
            for (int i = 0; i < 4; i++) sums[i] += a.Buckets[i];
        }
        var word = Receivable ? "미수" : "미지급";
        _status.Text = $"{rows.Count}곳 · {word} 합계 {UiHelpers.Money(sums.Sum())}원"
                       + $" (90일 넘음 {UiHelpers.Money(sums[3])}원)";
    }

    private static string Blank(decimal value) => value == 0 ? "" : UiHelpers.Money(value);

    private Partner? SelectedPartner()
    {
        if (_grid.CurrentRow?.Cells["Id"].Value is not long id || !_partners.TryGetValue(id, out var partner))
        {
            MessageBox.Show(this, "거래처 줄을 먼저 고르세요.", Title);
            return null;
        }
        return partner;
    }

    /// <summary>그 거래처를 고른 채로 매출(매입) 원장을 연다.</summary>
    private void OpenLedger()
    {
        if (SelectedPartner() is not { } partner) return;
        LedgerPage.RequestPartner(Kind, partner.Id);
        _openPage?.Invoke(Receivable ? "partner_transaction_store" : "partner_transaction_supplier");
    }

    private void RegisterPayment()
    {
        if (SelectedPartner() is not { } partner) return;
        var verb = Receivable ? "수금" : "지급";
        using var dialog = new PaymentRegisterDialog(verb, partner.Name, _db, partner.Id);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { dialog.Save(_db, partner.Id); }
        catch (Exception ex) when (ex is ReadOnlyModeException or LedgerClosedException)
        {
            MessageBox.Show(this, ex.Message, verb + " 등록");
            return;
        }
        LoadRows();
    }

    private void OpenStatement()
    {
        if (SelectedPartner() is not { } partner) return;
        using var form = new PartnerStatementForm(_db, Kind, partner);
        form.ShowDialog(this);
    }
}
