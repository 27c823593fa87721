/*
 * Groups the tax invoices of a date range and one issuing business by counterparty business
 * number, for one of four kinds: sales or purchase, each as tax invoice or plain invoice. The
 * constructor builds the controls and wires every date-picker, quick-range, business and tab
 * change to LoadRows, which redraws the grid, a total row and the status line from Invoices and
 * VatAggregate.Build. Preview, single CSV and all-four CSV call Invoices and Build again rather
 * than reading the grid, so they use the pickers and business as they stand at click time.
 * _kindIndex and _corpKey are the shared state that picks the Kinds entry and the business.
 */
namespace JalvaTec;

/// <summary>
/// 부가세 자료집계 — 세금계산서를 거래처(사업자번호)별로 취합한다.
/// 네 개 TAB: 매출 세금계산서 / 매출 계산서 / 매입 세금계산서 / 매입 계산서.
/// </summary>
internal sealed class VatAggregatePage : UserControl
{
    /// <summary>
    /// Source for invoices, settings, issuer profiles and the card lookup used for counterparty
    /// names.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Only the quick-range buttons read this value, so changing the year alone reloads nothing
    /// until one of them is clicked.
    /// </summary>
    private readonly NumericUpDown _year;
    private readonly DateTimePicker _from, _to;
    private readonly DataGridView _grid;
    private readonly List<Button> _kindTabs = new();
    private readonly Label _status;
    /// <summary>
    /// Index into Kinds, starting at 0 so the sales tax-invoice tab is active first; only tab
    /// clicks change it.
    /// </summary>
    private int _kindIndex;
    private readonly ComboBox _corpBox;
    private readonly List<IssuerProfile> _corps;
    /// <summary>
    /// Key of the chosen business; when it is empty, ReportCompany falls back to the company.name
    /// setting instead of a profile.
    /// </summary>
    private string _corpKey;

    /// <summary>4개 TAB — (형태키, 화면명, 구분, 세금계산서?, 부가 표제1, 표제2)</summary>
    private static readonly (string Key, string Label, string Side, bool Tax, string Extra1, string Extra2)[] Kinds =
    {
        ("sale_tax",  "매출 세금계산서", "매출", true,  "카드매출(과세)", "카드매출(면세)"),
        ("sale_plain","매출 계산서",     "매출", false, "카드매출(과세)", "카드매출(면세)"),
        ("buy_tax",   "매입 세금계산서", "매입", true,  "고정자산 매입액", "고정자산 매입세액"),
        ("buy_plain", "매입 계산서",     "매입", false, "고정자산 매입액", "고정자산 매입세액"),
    };

    /// <summary>
    /// Lays out four rows (business picker, period bar, kind tabs with export buttons, grid), then
    /// sets the current quarter and loads.
    /// </summary>
    public VatAggregatePage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;

        _year = new NumericUpDown { Width = 78, Minimum = 2000, Maximum = 2099, Font = UiHelpers.HeaderFont };
        _year.Value = DateTime.Today.Year;
        _from = new DateTimePicker { Width = 118, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
        _to = new DateTimePicker { Width = 118, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };

        _grid = UiHelpers.Grid("VatAggregate");
        _status = new StandardIconLabel
        {
            Dock = DockStyle.Bottom,
            Height = 26,
            Font = UiHelpers.HeaderFont,
            ForeColor = Color.FromArgb(30, 64, 175),
            Padding = new Padding(4, 4, 0, 0)
        };

        _corps = IssuerProfiles.Choices(db);
        _corpKey = IssuerProfiles.SelectedKey(db);
        _corpBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360, Font = new Font("맑은 고딕", 10f) };

        // Row 0 only receives a control when more than one business exists, and its AutoSize style
        // then collapses to nothing.
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(6) };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // 사업자 고르기
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // 연도·분기·기간
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // 매출/매입 TAB · 출력
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // 표
        Controls.Add(host);

        // 한 회사만 등록돼 있으면 고르기를 숨긴다.
        if (_corps.Count > 1)
        {
            // Choosing a business stores it through SaveSelected so the choice persists, and
            // reloads the grid for that business.
            host.Controls.Add(VatCorpPicker.Row(_corpBox, _corps, _corpKey, key =>
            {
                _corpKey = key;
                IssuerProfiles.SaveSelected(_db, key);
                LoadRows();
            }), 0, 0);
        }

        // 연도 + 분기/반기/연간 + 기간 직접 지정
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        bar.Controls.Add(UiHelpers.ToolbarTitle(
            "🧾 부가세 자료집계",
            "세금계산서 자료를 거래처(사업자번호)별로 취합합니다 — 매출/매입 × 세금계산서/계산서 4종.\n[4종 일괄 저장]으로 한 번에 뽑을 수 있습니다."));
        bar.Controls.Add(new StandardIconLabel { Text = "연도:", AutoSize = true, Padding = new Padding(0, 5, 4, 0), Font = UiHelpers.HeaderFont });
        _year.Margin = new Padding(0, 2, 4, 2);
        bar.Controls.Add(_year);
        // Each quick button computes its range from the year box at click time, for example year
        // 2024 with "2분기" calls QuarterPeriod(2024, 2).
        AddQuick(bar, "1분기", y => VatAggregate.QuarterPeriod(y, 1));
        AddQuick(bar, "2분기", y => VatAggregate.QuarterPeriod(y, 2));
        AddQuick(bar, "3분기", y => VatAggregate.QuarterPeriod(y, 3));
        AddQuick(bar, "4분기", y => VatAggregate.QuarterPeriod(y, 4));
        AddQuick(bar, "1기(상반기)", y => VatAggregate.HalfPeriod(y, 1));
        AddQuick(bar, "2기(하반기)", y => VatAggregate.HalfPeriod(y, 2));
        // The annual range is built inline as January 1 to December 31 of the chosen year.
        AddQuick(bar, "연간", y => (new DateTime(y, 1, 1), new DateTime(y, 12, 31)));

        var range = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        range.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(8, 5, 4, 0), Font = UiHelpers.HeaderFont });
        _from.Margin = new Padding(0, 2, 2, 2);
        _to.Margin = new Padding(0, 2, 4, 2);
        range.Controls.Add(_from);
        range.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 5, 4, 0) });
        range.Controls.Add(_to);
        bar.Controls.Add(range);
        // Any date change reloads, so a quick-range click, which sets _from, then _to, then calls
        // LoadRows, can reload up to three times.
        _from.ValueChanged += (_, _) => LoadRows();
        _to.ValueChanged += (_, _) => LoadRows();

        host.Controls.Add(bar, 0, 1);

        // 매출/매입 × 세금계산서/계산서(면세)
        var tabs = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 4)
        };
        for (int i = 0; i < Kinds.Length; i++)
        {
            // A C# for loop shares one variable across iterations, so the index is copied for each
            // click handler to keep its own tab.
            int idx = i;
            var tab = new StandardActionButton
            {
                Text = Kinds[i].Label,
                AutoSize = true,
                Height = UiHelpers.ToolbarHeight,
                MinimumSize = new Size(0, UiHelpers.ToolbarHeight),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 1, 4, 1)
            };
            // The click only records the index; LoadRows then restyles every tab and swaps the
            // Extra headers.
            tab.Click += (_, _) => { _kindIndex = idx; LoadRows(); };
            _kindTabs.Add(tab);
            tabs.Controls.Add(tab);
        }

        var helpTip = new HelpTip();
        var printPrev = UiHelpers.ToolbarPrimaryButton("🖨 미리보기");
        printPrev.Margin = new Padding(10, 1, 3, 1);
        helpTip.SetToolTip(printPrev, "인쇄 미리보기 또는 PDF 저장");
        printPrev.Click += (_, _) => PreviewCurrent();
        tabs.Controls.Add(printPrev);

        var excel = UiHelpers.ToolbarButton("📊 엑셀");
        helpTip.SetToolTip(excel, "현재 표를 엑셀(CSV)로 저장합니다");
        excel.Click += (_, _) => ExportCurrentCsv();
        tabs.Controls.Add(excel);

        // 네 형태를 한 번에 한 파일로 저장한다(부가세 신고 마감용).
        var all = UiHelpers.ToolbarButton("📑 4종 일괄 저장");
        all.Click += (_, _) => ExportAll();
        tabs.Controls.Add(all);
        host.Controls.Add(tabs, 0, 2);

        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // Rows.Add in LoadRows fills cells by position, so the value order there must match this
        // column order; the names are used to find columns later.
        foreach (var (Name, Header, Width) in new[]
        {
            ("BizNo", "사업자등록번호", 120),
            ("Name", "거래처명", 200),
            ("Count", "매수", 50),
            ("Supply", "공급가액", 110),
            ("Tax", "세액", 95),
            ("Total", "합계", 115),
            ("Extra1", "부가1", 110),
            ("Extra2", "부가2", 110),
        })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = Name, HeaderText = Header, Width = Width });
        // With automatic sizing off, only the name column stretches to take the leftover width.
        _grid.Columns["Name"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.Columns["Count"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        foreach (var c in new[] { "Supply", "Tax", "Total", "Extra1", "Extra2" })
            _grid.Columns[c]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        var gridHost = new Panel { Dock = DockStyle.Fill };
        // Docking runs from the last-added control backward, so the status line claims the bottom
        // strip before the grid fills the rest.
        gridHost.Controls.Add(_grid);   // Fill 먼저
        gridHost.Controls.Add(_status); // Bottom 상태줄
        host.Controls.Add(gridHost, 0, 3);

        // 기본 기간 = 이번 분기
        var today = DateTime.Today;
        // Quarter from month, for example May: (5 - 1) / 3 + 1 = 2.
        int q = (today.Month - 1) / 3 + 1;
        var (q1, q2) = VatAggregate.QuarterPeriod(today.Year, q);
        _from.Value = q1;
        _to.Value = q2;

        // An explicit load ensures the first fill even if setting the pickers raised no
        // ValueChanged.
        LoadRows();
    }

    /// <summary>
    /// Restyles the tabs for _kindIndex, retitles the two extra columns, rebuilds rows from the
    /// current period and business, and appends a total row and a status summary.
    /// </summary>
    private void LoadRows()
    {
        for (int i = 0; i < _kindTabs.Count; i++)
        {
            bool on = i == _kindIndex;
            _kindTabs[i].BackColor = Color.White;
            _kindTabs[i].ForeColor = on ? UiTheme.TextStrong : UiTheme.TextSecondary;
            _kindTabs[i].Font = on ? KindFontPicked : KindFont;
            _kindTabs[i].FlatAppearance.BorderColor = on ? UiTheme.Accent : UiHelpers.OutlineBorder;
            _kindTabs[i].FlatAppearance.BorderSize = on ? 2 : 1;
            _kindTabs[i].FlatAppearance.MouseOverBackColor = UiHelpers.OutlineHover;
        }
        var kind = Kinds[_kindIndex];
        _grid.Columns["Extra1"]!.HeaderText = kind.Extra1;
        _grid.Columns["Extra2"]!.HeaderText = kind.Extra2;

        var invoices = Invoices();
        // NameOf supplies the function that gives each counterparty its shown name.
        var rows = VatAggregate.Build(invoices, kind.Side, kind.Tax, NameOf());

        _grid.Rows.Clear();
        // Amounts use Money formatting while the extra columns show an empty cell for zero.
        foreach (var r in rows)
            _grid.Rows.Add(VatAggregate.FormatBizNo(r.BizNo.Length > 0 ? r.BizNo : ""),
                           r.Name, r.Count, UiHelpers.Money(r.Supply), UiHelpers.Money(r.Tax), UiHelpers.Money(r.Total),
                           Blank0Money(r.Extra1), Blank0Money(r.Extra2));

        // An empty result leaves the grid with no rows at all, while the status line still reports
        // zero counts.
        if (rows.Count > 0)
        {
            // The total row is an ordinary grid row, and Rows.Add returns its index so only that
            // row gets the bold, shaded style.
            int i = _grid.Rows.Add("합  계", "",
                                   rows.Sum(r => r.Count),
                                   UiHelpers.Money(rows.Sum(r => r.Supply)),
                                   UiHelpers.Money(rows.Sum(r => r.Tax)),
                                   UiHelpers.Money(rows.Sum(r => r.Total)),
                                   Blank0Money(rows.Sum(r => r.Extra1)),
                                   Blank0Money(rows.Sum(r => r.Extra2)));
            var style = _grid.Rows[i].DefaultCellStyle;
            style.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            style.BackColor = Color.FromArgb(239, 246, 255);
        }

        // Sums are recomputed from rows rather than read back from the grid, and
        // PaperInvoice.SplitText adds a breakdown for the same invoices, side and tax flag.
        _status.Text = $"  {kind.Label} — 거래처 {rows.Count}곳 · 매수 {rows.Sum(r => r.Count)} · 공급가액 {UiHelpers.Money(rows.Sum(r => r.Supply))}원 · 세액 {UiHelpers.Money(rows.Sum(r => r.Tax))}원"
                      + $"   [{PaperInvoice.SplitText(invoices, kind.Side, kind.Tax)}]";
    }

    /// <summary>
    /// Zero becomes an empty string, for example 0 gives "" and 1500 gives UiHelpers.Money(1500).
    /// </summary>
    private static string Blank0Money(decimal v) => v == 0m ? "" : UiHelpers.Money(v);
    /// <summary>
    /// CSV form with invariant culture and at most two decimals, for example 1234.50 gives "1234.5"
    /// and 0 gives "".
    /// </summary>
    private static string Blank0(decimal v) => v == 0m ? "" : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Creates the card finder once and returns a closure, so a single Build call reuses one finder
    /// for all its records.
    /// </summary>
    private Func<TaxInvoiceRecord, string> NameOf()
    {
        var cardOf = TaxInvoiceCopyRules.CardFinder(_db);
        return r => TaxInvoiceCopyRules.ShownName(r, cardOf(r));
    }

    /// <summary>표시 기간에 들어온 세금계산서 — 고른 사업자의 것만 취합한다.</summary>
    private List<TaxInvoiceRecord> Invoices()
        => IssuerProfiles.ForBusiness(_db.GetTaxInvoices(_from.Value.Date, _to.Value.Date), _corpKey).ToList();

    // ---- 내보내기 ----

    private string ReportCompany => _corpKey.Length > 0 ? IssuerProfiles.Find(_db, _corpKey).CorpName : _db.GetSetting("company.name", "");

    /// <summary>네 형태(매출/매입 × 세금계산서/계산서)를 한 파일에 같이 담는다 — 부가세 신고 마감용.</summary>
    private void ExportAll()
    {
        // The dialog comes first and cancelling writes nothing; unlike the single export there is
        // no empty check, so a period with no invoices still yields four sections with only
        // headers and zero totals.
        using var dlg = new SaveFileDialog
        {
            Filter = "CSV (엑셀에서 열림)|*.csv",
            FileName = $"부가세자료집계_{_from.Value:yyyyMMdd}_{_to.Value:yyyyMMdd}.csv"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Invoices are fetched once and shared by all four kinds.
        var invoices = Invoices();
        string company = ReportCompany;
        var sb = new System.Text.StringBuilder();
        // Each section holds a title, a company and period line, a header, the data rows, a total
        // row and a blank separator line.
        foreach (var kind in Kinds)
        {
            var rows = VatAggregate.Build(invoices, kind.Side, kind.Tax, NameOf());
            sb.AppendLine(Csv("기간별 " + kind.Label + " 자료 집계"));
            // The three empty fields after the company push the period text into the fourth
            // column.
            sb.AppendLine($"{Csv(company)},,,{Csv($"보고기간: {_from.Value:yyyy-MM-dd} ~ {_to.Value:yyyy-MM-dd}")},{Csv($"출력일자: {DateTime.Today:yyyy-MM-dd}")}");
            sb.AppendLine(string.Join(",", new[] { "사업자등록번호", "거래처명", "매수", "공급가액", "세액", "합계", kind.Extra1, kind.Extra2 }.Select(Csv)));
            // Text fields go through Csv, while counts and amounts are written unquoted with
            // "0.##" instead of Money formatting.
            foreach (var r in rows)
                sb.AppendLine($"{Csv(VatAggregate.FormatBizNo(r.BizNo))},{Csv(r.Name)},{r.Count},{r.Supply:0.##},{r.Tax:0.##},{r.Total:0.##},{Blank0(r.Extra1)},{Blank0(r.Extra2)}");
            sb.AppendLine($"{Csv("합  계")},,{rows.Sum(r => r.Count)},{rows.Sum(r => r.Supply):0.##},{rows.Sum(r => r.Tax):0.##},{rows.Sum(r => r.Total):0.##},{Blank0(rows.Sum(r => r.Extra1))},{Blank0(rows.Sum(r => r.Extra2))}");
            sb.AppendLine();
        }
        // UTF8Encoding(true) writes a byte order mark, which lets Excel read the Korean text as
        // UTF-8.
        File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        GridExport.OpenSavedFile(this, dlg.FileName);
    }

    /// <summary>
    /// Rebuilds the rows for the active kind, so the preview shows current data even if the grid
    /// has not been reloaded.
    /// </summary>
    internal VatAggregateReport.Args CurrentArgs()
    {
        var kind = Kinds[_kindIndex];
        var rows = VatAggregate.Build(Invoices(), kind.Side, kind.Tax, NameOf());
        return new VatAggregateReport.Args(kind.Label, ReportCompany, _from.Value.Date, _to.Value.Date, kind.Extra1, kind.Extra2, rows);
    }

    private void PreviewCurrent()
    {
        var args = CurrentArgs();
        // No preview form opens for an empty period; a message is shown instead.
        if (args.Rows.Count == 0) { MessageBox.Show(this, "해당 기간에 집계할 자료가 없습니다.", "미리보기"); return; }
        using var form = new VatAggregatePrintForm(_db, args);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Checks for empty data before the save dialog, puts kind.Key in the default file name, and
    /// leaves a blank line between the company line and the header, which the all-four export does
    /// not.
    /// </summary>
    private void ExportCurrentCsv()
    {
        var kind = Kinds[_kindIndex];
        var rows = VatAggregate.Build(Invoices(), kind.Side, kind.Tax, NameOf());
        if (rows.Count == 0) { MessageBox.Show(this, "해당 기간에 저장할 자료가 없습니다.", "엑셀 저장"); return; }
        using var dlg = new SaveFileDialog
        {
            Filter = "CSV (엑셀에서 열림)|*.csv",
            FileName = $"부가세자료집계_{kind.Key}_{_from.Value:yyyyMMdd}_{_to.Value:yyyyMMdd}.csv"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string company = ReportCompany;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Csv("기간별 " + kind.Label + " 자료집계"));
        sb.AppendLine($"{Csv(company)},,,{Csv($"보고기간: {_from.Value:yyyy-MM-dd} ~ {_to.Value:yyyy-MM-dd}")},{Csv($"출력일자: {DateTime.Today:yyyy-MM-dd}")}");
        sb.AppendLine();
        sb.AppendLine(string.Join(",", new[] { "사업자등록번호", "거래처명", "매수", "공급가액", "세액", "합계", kind.Extra1, kind.Extra2 }.Select(Csv)));
        foreach (var r in rows)
            sb.AppendLine($"{Csv(VatAggregate.FormatBizNo(r.BizNo))},{Csv(r.Name)},{r.Count},{r.Supply:0.##},{r.Tax:0.##},{r.Total:0.##},{Blank0(r.Extra1)},{Blank0(r.Extra2)}");
        sb.AppendLine($"{Csv("합  계")},,{rows.Sum(r => r.Count)},{rows.Sum(r => r.Supply):0.##},{rows.Sum(r => r.Tax):0.##},{rows.Sum(r => r.Total):0.##},{Blank0(rows.Sum(r => r.Extra1))},{Blank0(rows.Sum(r => r.Extra2))}");
        File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        GridExport.OpenSavedFile(this, dlg.FileName);
    }

    /// <summary>
    /// Always quotes and doubles inner quotes, for example a"b becomes "a""b"; null converts to an
    /// empty string, giving an empty quoted field.
    /// </summary>
    internal static string Csv(object? v) => "\"" + Convert.ToString(v)?.Replace("\"", "\"\"") + "\"";

    // ---- 검사용 ----

    internal bool CorpVisibleForTest => _corps.Count > 1;

    internal string StatusForTest => _status.Text;

    internal void SelectCorpForTest(string key)
    {
        // FindIndex gives -1 for an unknown key, which clears the combo box selection.
        _corpBox.SelectedIndex = _corps.FindIndex(p => p.Key == key);
    }

    internal void SetRangeForTest(DateTime from, DateTime to)
    {
        // Sets both dates and then loads explicitly, as the quick-range buttons do.
        _from.Value = from;
        _to.Value = to;
        LoadRows();
    }

    internal string CompanyNameForTest => ReportCompany;

    internal List<string> ClippedButtonsForTest() => ClippedButtons(this);

    /// <summary>
    /// Walks every descendant, keeps visible inputs while skipping the inner parts of up-down
    /// controls, and reports those DialogFit.FullyInside finds not fully inside the page; buttons
    /// are named by text, others by type name.
    /// </summary>
    internal static List<string> ClippedButtons(Control page)
        => Descendants(page)
            .Where(c => (c is ButtonBase or DateTimePicker or ComboBox or NumericUpDown or TextBox)
                        && c.Visible && c.Parent is not UpDownBase)
            .Where(c => !DialogFit.FullyInside(c, page))
            .Select(c => c is ButtonBase b ? b.Text : c.GetType().Name)
            .ToList();

    /// <summary>
    /// Depth-first and recursive, listing each control before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control c)
        => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

    /// <summary>
    /// Static fonts are shared by every tab restyle, so LoadRows allocates no new tab fonts.
    /// </summary>
    private static readonly Font KindFont = new Font("맑은 고딕", 9f);
    private static readonly Font KindFontPicked = new Font("맑은 고딕", 9f, FontStyle.Bold);

    private void AddQuick(Control panel, string label, Func<int, (DateTime From, DateTime To)> range)
    {
        var btn = UiHelpers.QuickRangeButton(label);
        // The year is read and cast to int at click time, then the range function yields the dates
        // set on both pickers before the reload.
        btn.Click += (_, _) => { var (f, t) = range((int)_year.Value); _from.Value = f; _to.Value = t; LoadRows(); };
        panel.Controls.Add(btn);
    }
}
