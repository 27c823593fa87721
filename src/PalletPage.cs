namespace JalvaTec;

/// <summary>
/// 빈 파레트 수불부 — 매입·매출 품목 메모의 AJU·KPP 파레트와 직접 적은 이동을 모아 거래처·회사별 남은 수(받은 것−반납, 보낸 것−회수)와
/// 창고에 있는 수를 보이고, 기간의 이동 내역을 보인다. 파레트 회사 계약은 [계약]에서 관리한다.
/// </summary>
internal sealed class PalletPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly DataGridView _balances = UiHelpers.Grid("PalletBalances");
    private readonly DataGridView _moves = UiHelpers.Grid("PalletMoves");
    private readonly DateTimePicker _from = new() { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _to = new() { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly Label _onHand = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont };

    public PalletPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        _from.Value = DateTime.Today.AddMonths(-1);
        _to.Value = DateTime.Today;
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("🪵 빈 파레트", "품목 메모에 'AJU 10', 'KPP 5'처럼 적으면 매입은 입고, 매출은 출고로 셉니다."));
        toolbar.Controls.AddRange(new Control[] { new StandardIconLabel { Text = "이동 기간:", AutoSize = true, Padding = new Padding(0, 4, 2, 0) }, _from,
            new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 4, 2, 0) }, _to });
        var load = UiHelpers.ToolbarButton("🔍 조회"); load.Click += (_, _) => Reload();
        var contracts = UiHelpers.ToolbarButton("📄 계약"); contracts.Click += (_, _) => { using var f = new PalletContractForm(_db); f.ShowDialog(FindForm()); };
        var export = UiHelpers.ToolbarButton("📊 엑셀"); export.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _moves, "파레트 이동", false);
        toolbar.Controls.AddRange(new Control[] { load, contracts, export });
        foreach (var (name, text) in new[] { ("Partner", "거래처"), ("Company", "회사"), ("Received", "입고"), ("Returned", "반납"), ("Left", "반납할 것"),
                     ("Shipped", "출고"), ("Collected", "회수"), ("Uncollected", "회수할 것"), ("OnHand", "창고") })
            _balances.Columns.Add(name, text);
        foreach (var (name, text) in new[] { ("Date", "날짜"), ("Partner", "거래처"), ("Company", "회사"), ("Kind", "구분"), ("Qty", "수량"), ("Memo", "내용"), ("Source", "출처") })
            _moves.Columns.Add(name, text);
        foreach (DataGridViewColumn c in _balances.Columns) if (c.Index >= 2) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _moves.Columns["Qty"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _moves.Columns["Memo"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 240 };
        split.Panel1.Controls.Add(_balances);
        split.Panel2.Controls.Add(_moves);
        _balances.Dock = _moves.Dock = DockStyle.Fill;
        Controls.Add(split);
        Controls.Add(_onHand);
        Controls.Add(toolbar);
        Reload();
    }

    public void OnActivated() => Reload();

    private void Reload()
    {
        static string N(decimal v) => v.ToString("#,0.###");
        var balances = _db.GetPalletBalances();
        _balances.Rows.Clear();
        foreach (var b in balances)
        {
            var i = _balances.Rows.Add(b.PartnerName, b.Company, N(b.Received), N(b.Returned), N(b.Left), N(b.Shipped), N(b.Collected), N(b.Uncollected), N(b.OnHand));
            if (b.Left + b.Uncollected != 0) _balances.Rows[i].Cells["Partner"].Style.ForeColor = UiTheme.WarningDark;
        }
        _moves.Rows.Clear();
        foreach (var m in _db.GetPalletMoves(_from.Value.Date, _to.Value.Date))
            _moves.Rows.Add(m.Date.ToString("yyyy-MM-dd"), m.PartnerName, m.Company, PalletKind.Label(m.Kind), N(m.Quantity * PalletKind.Sign(m.Kind)), m.Memo, m.Source);
        var onHand = AppDb.PalletOnHand(balances);
        _onHand.Text = onHand.Count == 0 ? "파레트 기록이 없습니다." : "창고에 있는 파레트: " + string.Join(" · ", onHand.Select(kv => $"{kv.Key} {N(kv.Value)}장"));
    }
}
