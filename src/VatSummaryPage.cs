namespace JalvaTec;

/// <summary>부가세 집계표 — 기간의 매출·매입을 세금계산서(과세·영세율)·계산서(면세)·카드/현금영수증·카드 매입(공제·불공제·면세)으로 나눠
/// 건수·공급가액·세액을 보이고, 매출세액에서 공제받을 매입세액을 뺀 예상 납부세액을 낸다(참고용 — 신고는 회계사무실과).</summary>
internal sealed class VatSummaryPage : UserControl
{
    private readonly AppDb _db;
    private readonly PeriodPicker _period = new();
    private readonly ComboBox _corp = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly DataGridView _grid = UiHelpers.Grid("VatSummary");
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 44, Font = UiHelpers.SummaryFont };
    private readonly List<IssuerProfile> _issuers;

    internal DataGridView GridForTest => _grid;
    internal string SummaryForTest => _summary.Text;

    /// <summary>집계 한 칸 — 이름, 매출·매입, 공제되는 세액인지, 담긴 합계.</summary>
    internal sealed record Line(string Name, bool Sales, bool Deductible, VatBucket Bucket);

    public VatSummaryPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        _issuers = IssuerProfiles.IssueChoices(db);
        _corp.Items.AddRange(_issuers.Select(p => (object)p.DisplayName).ToArray());
        if (_corp.Items.Count > 0) _corp.SelectedIndex = 0;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        Controls.Add(layout);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🧮 부가세 집계표",
            "기간의 매출·매입을 부가세 신고서 칸처럼 나눠 모읍니다. 임시보관·취소 문서는 빼고 셉니다. 참고용이며 신고는 회계사무실과 확인하세요."));
        if (_issuers.Count > 1) bar.Controls.Add(_corp);
        var print = UiHelpers.ToolbarButton("🖨 인쇄");
        print.Click += (_, _) => UiHelpers.PrintGrid(this, _grid, "부가세 집계표", $"{_period.From:yyyy-MM-dd} ~ {_period.To:yyyy-MM-dd}", _db);
        bar.Controls.Add(print);
        layout.Controls.Add(bar, 0, 0);
        layout.Controls.Add(_period, 0, 1);
        foreach (var (k, t) in new[] { ("Side", "구분"), ("Name", "자료"), ("Count", "건수"), ("Supply", "공급가액"), ("Tax", "세액"), ("Total", "합계") })
            _grid.Columns.Add(k, t);
        UiHelpers.RightAlign(_grid, "Count", "Supply", "Tax", "Total");
        _grid.ReadOnly = true;
        layout.Controls.Add(_grid, 0, 2);
        layout.Controls.Add(_summary, 0, 3);
        _period.Changed += LoadRows;
        _corp.SelectedIndexChanged += (_, _) => LoadRows();
        LoadRows();
    }

    /// <summary>기간 자료를 신고서 칸으로 나눈다.</summary>
    internal static List<Line> Build(IEnumerable<TaxInvoiceRecord> invoices, IEnumerable<MoneyRecord> cardSpend)
    {
        VatBucket Sum(IEnumerable<TaxInvoiceRecord> rows) => rows.Aggregate(VatBucket.Empty, (b, r) => b.Add(r.SupplyAmount, r.TaxAmount));
        var live = invoices.Where(VatAggregate.Includes).ToList();
        var sales = live.Where(r => r.Direction == "매출").ToList();
        var buys = live.Where(r => r.Direction != "매출").ToList();
        VatBucket Card(string vatClass) => cardSpend.Where(m => m.VatClass == vatClass && m.Amount != 0)
            .Aggregate(VatBucket.Empty, (b, m) =>
            {
                var (supply, tax) = vatClass.Length == 0 ? TaxInvoiceRules.Split(m.Amount, true, true) : (m.Amount, 0m);
                return b.Add(supply, tax);
            });
        return new List<Line>
        {
            new("세금계산서 (과세)", true, false, Sum(sales.Where(r => !r.IsCard && r.TaxType == "과세"))),
            new("세금계산서 (영세율)", true, false, Sum(sales.Where(r => !r.IsCard && r.TaxType is "영세" or "영세율"))),
            new("계산서 (면세)", true, false, Sum(sales.Where(r => !r.IsCard && r.TaxType is "면세" or "계산서"))),
            new("신용카드·현금영수증 매출", true, false, Sum(sales.Where(r => r.IsCard))),
            new("세금계산서 매입 (일반)", false, true, Sum(buys.Where(r => !r.IsCard && !r.IsFixedAsset && r.TaxType is "과세" or "영세" or "영세율"))),
            new("세금계산서 매입 (고정자산)", false, true, Sum(buys.Where(r => !r.IsCard && r.IsFixedAsset))),
            new("계산서 매입 (면세)", false, false, Sum(buys.Where(r => !r.IsCard && r.TaxType is "면세" or "계산서"))),
            new("신용카드 매입 (공제)", false, true, Card("")),
            new("신용카드 매입 (불공제)", false, false, Card("불공제")),
            new("신용카드 매입 (면세)", false, false, Card("면세매입")),
            new("해외 카드 결제", false, false, Card("해외")),
        };
    }

    internal void LoadRows()
    {
        var key = _issuers.Count > 0 && _corp.SelectedIndex >= 0 ? _issuers[_corp.SelectedIndex].Key : "";
        var invoices = IssuerProfiles.ForBusiness(_db.GetTaxInvoices(_period.From, _period.To), key);
        var lines = Build(invoices, key.Length == 0 ? _db.GetMoneyRecords("카드지출", _period.From, _period.To) : []);
        _grid.Rows.Clear();
        foreach (var l in lines)
        {
            int i = _grid.Rows.Add(l.Sales ? "매출" : "매입", l.Name, l.Bucket.Count, UiHelpers.Money(l.Bucket.Supply),
                UiHelpers.Money(l.Bucket.Tax), UiHelpers.Money(l.Bucket.Total));
            _grid.Rows[i].Cells["Side"].Style.ForeColor = UiHelpers.KindColor(l.Sales);
            if (l.Bucket.Count == 0) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextFaint;
        }
        var salesTax = lines.Where(l => l.Sales).Sum(l => l.Bucket.Tax);
        var deductible = lines.Where(l => !l.Sales && l.Deductible).Sum(l => l.Bucket.Tax);
        _summary.Text = $"매출세액 {UiHelpers.Money(salesTax)}원 − 공제받을 매입세액 {UiHelpers.Money(deductible)}원 = "
                        + (salesTax >= deductible ? $"예상 납부세액 {UiHelpers.Money(salesTax - deductible)}원" : $"예상 환급세액 {UiHelpers.Money(deductible - salesTax)}원")
                        + "\n(참고용: 예정고지·가산세·세액공제는 빠져 있습니다)";
    }
}
