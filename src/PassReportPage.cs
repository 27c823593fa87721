/*
 * Drives the screen for reporting sales of designated imported produce. While the feature setting
 * is off it shows only an enable panel; once on, it shows a toolbar, a numbered step row, a
 * reports grid and a lot-ledger grid. Every action writes through AppDb or PassService, then calls
 * ReloadAll to redraw both grids from the database, then raises the optional changed callback so
 * the host can refresh. Reports move through status strings such as 대기, 보류, 합산대기, 제출준비, 제출중, 제출완료
 * and 취소. Reports in 제출중 are treated as having a built file that still awaits upload.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 유통이력 신고 (화주용). 매출 저장 시 지정 수입농산물(도라지·당근·양파·마늘·김치 등)을 자동으로 모아
/// 잔량 원장(사이트에서 내려받은 양수내역)에서 FIFO 차감하고 일괄등록용 엑셀을 만든다.
/// 업로드는 사이트에 확인 후 사람이 직접 누르는 구조 — 프로그램이 [신고]까지 누르지 않는다.
/// </summary>
internal sealed class PassReportPage : UserControl, IPageActivated
{
    /// <summary>
    /// Set once the stale-upload reminder has run, so it fires at most once per page instance even
    /// though OnActivated runs on every visit.
    /// </summary>
    private bool _staleUploadChecked;

    /// <summary>
    /// Runs each time the page is shown again. It redraws from the database first, then may show
    /// the stale-upload reminder, which reads the report list itself.
    /// </summary>
    public void OnActivated()
    {
        ReloadAll();
        MaybeRemindStaleUpload();
    }

    /// <summary>[테스트] — true면 확인 안내(MessageBox)를 띄우지 않는다. 자동 검증 탈출구.</summary>
    internal static bool SuppressPromptsForTest;

    /// <summary>업로드만 해두고 제출완료 표시를 잊는 일이 잦다 —
    /// '제출중'이 하루 가까이 남아 있으면 메뉴에 들어올 때 한 번 묻는다. 세션 동안 1회.</summary>
    private void MaybeRemindStaleUpload()
    {
        // The flag is tested before it is set, and the test escape and the disabled-feature case
        // return without setting it. A later visit after the feature is enabled can therefore
        // still remind.
        if (_staleUploadChecked || SuppressPromptsForTest || !PassService.IsEnabled(_db)) return;
        _staleUploadChecked = true;
        List<PassReport> submitting = _db.GetPassReports().Where(x => x.Status == "제출중").ToList();
        if (submitting.Count == 0) return;
        string file = LatestSubmissionFile();
        // The age comes from the newest submission file on disk, not from the reports. No file, or
        // one written within the last 20 hours, means no reminder; a file written 21 hours ago
        // with two 제출중 reports triggers the question.
        if (file.Length == 0 || File.GetLastWriteTime(file) > DateTime.Now.AddHours(-20)) return;
        // Answering Yes calls MarkUploadedCore on the same list read above, which stamps the
        // current time on each of those reports.
        if (MessageBox.Show(this, $"업로드 전 상태 신고 {submitting.Count}건이 있습니다({File.GetLastWriteTime(file):MM-dd} 생성).\n" +
            "이미 사이트에 올렸다면 [예]로 제출완료 처리할까요?", "유통이력 신고", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            MarkUploadedCore(submitting); // 확인 대화 중복은 피하려 본체만 호출
    }

    /// <summary>
    /// Database handle for every read and write. The page keeps no report state of its own beyond
    /// what the grids currently show.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Optional host callback raised after changes to stored data. It is null when the caller
    /// passes none, so every call site uses ?.Invoke.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Reports grid. Its hidden Id column is what SelectedReport and SelectedReports read to find
    /// the underlying records.
    /// </summary>
    private readonly DataGridView _reports;
    private readonly DateTimePicker _from;
    private readonly DateTimePicker _to;
    /// <summary>
    /// Lot-ledger grid. It is never filtered by date or status.
    /// </summary>
    private readonly DataGridView _lots;
    /// <summary>
    /// Status filter. The item texts are matched literally by the switch in LoadReports.
    /// </summary>
    private readonly ComboBox _statusFilter;
    /// <summary>
    /// Summary line with whole-ledger counts, written at the end of LoadReports.
    /// </summary>
    private readonly Label _summary;
    /// <summary>
    /// Bottom status text written by SetStatus. Clicking it opens the month's submission folder.
    /// </summary>
    private readonly Label _status;
    /// <summary>
    /// Container whose contents BuildUi clears and rebuilds when switching between the enable panel
    /// and the main screen.
    /// </summary>
    private readonly Panel _body;

    /// <summary>
    /// Controls are created once here rather than in BuildMainUi, so a rebuild after enabling
    /// reuses the same grid and picker instances. BuildMainUi adds columns only while a grid has
    /// none.
    /// </summary>
    public PassReportPage(AppDb db, Action<string>? openPage = null, Action? changed = null)
    {
        _db = db;
        _changed = changed;
        _reports = UiHelpers.Grid("PassReports");
        _from = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 105 };
        _to = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 105 };
        _lots = UiHelpers.Grid("PassLots");
        _statusFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        _summary = new StandardIconLabel { Dock = DockStyle.Top, Height = 30, Font = UiHelpers.HeaderFont };
        _status = new StandardIconLabel { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand };
        _body = new Panel { Dock = DockStyle.Fill };
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        Controls.Add(_body);
        // BuildUi decides from the stored setting which screen to show, so it must run after every
        // field above is assigned.
        BuildUi();
    }

    /// <summary>
    /// Called from the constructor and again after the feature is switched on. Only the main-screen
    /// branch loads data.
    /// </summary>
    private void BuildUi()
    {
        _body.Controls.Clear();
        if (!PassService.IsEnabled(_db))
        {
            BuildEnablePanel();
            return;
        }
        BuildMainUi();
        ReloadAll();
    }

    /// <summary>기능이 꺼져 있을 때 — 큰 버튼으로 켜고 초기 스캔을 유도한다. 의무가 없는 업체는 이 화면에 머문다.</summary>
    private void BuildEnablePanel()
    {
        // Compact screens get smaller outer padding and margins; the content is otherwise the
        // same.
        bool compact = ScreenMode.IsCompact;
        FlowLayoutPanel panel = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(compact ? 16 : 40), WrapContents = false };
        FlowLayoutPanel title = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, compact ? 10 : 16) };
        title.Controls.Add(new StandardIconLabel { Text = "🛃 수입농산물 유통이력 신고", AutoSize = true,
            Font = new Font("맑은 고딕", 16, FontStyle.Bold), Margin = Padding.Empty });
        Label info = UiHelpers.InfoMark("지정 수입농산물(도라지·당근·양파·마늘·김치 등)을 판매(양도)하면 " +
            "5영업일 안에 정부(수입농산물유통이력관리시스템, naqs.go.kr)에 신고해야 합니다.\r\n\r\n" +
            "이 기능을 켜면:\r\n  ① 매출을 저장할 때 대상 품목(수입산)을 자동으로 찾아 신고 목록에 올립니다.\r\n" +
            "  ② 사이트에서 내려받은 양수내역(재고)에서 잔량을 자동 차감(FIFO)합니다.\r\n" +
            "  ③ 음식점·최종소비자 판매는 5일 단위 합산 1건으로 자동 묶습니다.\r\n" +
            "  ④ [신고 엑셀 만들기] 한 번으로 '유통이력신고일괄등록' 파일이 완성됩니다.\r\n\r\n" +
            "유통이력 신고 의무가 없는 업체(소매·국내산만 취급)는 켜지 않아도 됩니다.");
        info.Margin = new Padding(6, 10, 0, 0);
        title.Controls.Add(info);
        panel.Controls.Add(title);
        panel.Controls.Add(new StandardIconLabel
        {
            Text = "지정 수입농산물을 팔면 5영업일 안에 정부에 유통이력을 신고해야 합니다.\r\n" +
                "켜면 매출을 저장할 때 신고 대상을 찾아 두고, [신고 엑셀 만들기]로 일괄등록 파일을 만듭니다.\r\n" +
                "소매·국내산만 다루는 업체는 켜지 않아도 됩니다.",
            AutoSize = true, Font = new Font("맑은 고딕", 10.5f), Margin = new Padding(0, 0, 0, compact ? 16 : 24)
        });
        Button enable = UiHelpers.PrimaryButton("유통이력 신고 사용 시작");
        enable.Width = 260;
        enable.Height = 44;
        // The setting is saved before BuildUi, so IsEnabled is already true during the rebuild and
        // the main screen is in place before the scan question appears.
        enable.Click += (_, _) =>
        {
            _db.SaveSetting("pass.enabled", "1");
            BuildUi();
            // 이미 입력해 둔 매출의 지난 기록도 훑어 대상 품목을 채워 준다 — 거부돼도 켠 상태는 유지한다.
            if (MessageBox.Show(this, "최근 1개월 매출을 스캔해 신고 대상을 찾아둘까요?\n(언제든 [지난 매출 스캔]으로 다시 할 수 있습니다.)",
                "유통이력 신고", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Scans sales from one month back to today. n is the value BackfillSales returns
                // and is reported as the number of sales scanned.
                int n = PassService.BackfillSales(_db, DateTime.Today.AddMonths(-1), DateTime.Today);
                ReloadAll();
                MessageBox.Show(this, $"매출 {n}건을 스캔했습니다. 대상 품목이 신고 목록에 올라왔습니다.", "유통이력 신고");
            }
            _changed?.Invoke();
        };
        panel.Controls.Add(enable);
        _body.Controls.Add(panel);
    }

    private void BuildMainUi()
    {
        // Five rows: the toolbar and step row size to their content, the tabs take the remaining
        // height, then a fixed 26px summary and a 24px status strip.
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

        // 좁은 화면에서도 넘치지 않게 줄바꿈.
        FlowLayoutPanel tool = new() { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0, 0, 0, 2), Padding = Padding.Empty };
        tool.Controls.Add(UiHelpers.ToolbarTitle("🛃 유통이력 신고", "매출 저장 시 지정 수입농산물을 자동으로 모아 양수내역에서 차감하고 신고용 일괄등록 엑셀을 만듭니다."));
        _statusFilter.Margin = new Padding(2, 1, 4, 1);
        // These texts must stay identical to the cases in the LoadReports switch. An unmatched
        // text falls through to the unfiltered list.
        _statusFilter.Items.AddRange(new object[] { "전체", "보류만", "제출할 것", "파일 만듦(업로드 전)", "제출완료", "정정필요", "취소·제외만" });
        _statusFilter.SelectedIndex = 0;
        _statusFilter.SelectedIndexChanged += (_, _) => LoadReports();
        tool.Controls.Add(_statusFilter);
        tool.Controls.Add(new StandardIconLabel { Text = "기간", AutoSize = true, Padding = new Padding(4, 4, 2, 0), Margin = new Padding(0, 1, 0, 1) });
        _from.Margin = new Padding(0, 1, 0, 1);
        _to.Margin = new Padding(0, 1, 4, 1);
        // The default period is the last three months. Changing either end reloads only the
        // reports grid, because lots are not date-filtered.
        _from.Value = DateTime.Today.AddMonths(-3);
        _to.Value = DateTime.Today;
        _from.ValueChanged += (_, _) => LoadReports();
        _to.ValueChanged += (_, _) => LoadReports();
        tool.Controls.Add(_from);
        tool.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 4, 2, 0), Margin = new Padding(0, 1, 0, 1) });
        tool.Controls.Add(_to);
        var recalc = UiHelpers.ToolbarButton("🔄 재계산");
        new HelpTip().SetToolTip(recalc, "무게·거래유형·양수내역을 보강한 뒤 보류 건을 다시 판정합니다.");
        // Re-judges pending reports via ResyncPending, then redraws both grids and notifies the
        // host.
        recalc.Click += (_, _) => { PassService.ResyncPending(_db); ReloadAll(); _changed?.Invoke(); };

        // 사이트 로그인(자동). 이 버튼으로 연 브라우저는 저장된 계정으로 자동 로그인한다. 끝까지는 손대지 않는다.
        var siteOpen = UiHelpers.ToolbarButton("🔐 사이트 열기");
        new HelpTip().SetToolTip(siteOpen, "유통이력 사이트를 열어 저장된 계정으로 자동 로그인합니다.");
        // The form receives a callback that reloads while it is open, and ReloadAll runs again
        // after it closes. Any exception from creating or showing it becomes a warning box instead
        // of escaping the click handler.
        siteOpen.Click += (_, _) =>
        {
            try
            {
                using PassSiteForm form = new(_db, () => { ReloadAll(); _changed?.Invoke(); });
                form.ShowDialog(this);
                ReloadAll(); // 양수내역을 새로 받았을 수 있으니 보류 건이 풀렸는지 다시 그린다
            }
            catch (Exception ex) { MessageBox.Show(this, "사이트 창을 열지 못했습니다: " + ex.Message, "사이트 열기", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        var account = UiHelpers.ToolbarButton("⚙ 계정");
        new HelpTip().SetToolTip(account, "유통이력 사이트 아이디·비밀번호를 이 PC에 암호화해 저장합니다.");
        account.Click += (_, _) =>
        {
            using PassAccountDialog dialog = new(_db);
            // Only an OK result refreshes the gear colour and reports whether both id and password
            // are now stored.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                UpdateAccountHint(account);
                MessageBox.Show(this, PassSiteCredentials.HasCredentials(_db) ? "계정을 저장했습니다." : "아이디와 비밀번호를 모두 입력해야 자동 로그인됩니다.",
                    "유통이력 사이트 계정");
            }
        };
        // Sets the gear icon's initial colour from the credentials already stored.
        UpdateAccountHint(account);

        var importLot = UiHelpers.ToolbarButton("📥 양수내역 자동 수신");
        new HelpTip().SetToolTip(importLot, "사이트에서 양수내역을 자동 내려받아 잔량 원장을 갱신합니다(우클릭 = 엑셀 파일 직접 선택).");
        // A left click runs the automatic site download. The context menu below offers a manual
        // Excel or CSV import instead.
        importLot.Click += (_, _) => AutoImportLots();
        var lotMenu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        lotMenu.Items.Add("엑셀 파일에서 가져오기", null, (_, _) => ImportLotsFile());
        importLot.ContextMenuStrip = lotMenu;
        var backfill = UiHelpers.ToolbarButton("🗓 매출 이력 조회");
        backfill.Click += (_, _) => BackfillDialog();
        var make = UiHelpers.ToolbarPrimaryButton("① 신고파일 생성");
        new HelpTip().SetToolTip(make, "제출 준비된 신고를 일괄등록용 엑셀로 만듭니다(음식점 등은 5일 합산 자동 묶음).");
        make.Click += (_, _) => BuildSubmission();
        var site = UiHelpers.ToolbarButton("② 사이트 열어 올리기");
        new HelpTip().SetToolTip(site, "일괄등록 화면에 신고파일을 올려 둡니다. 사이트의 [데이터검증] 확인 후 마지막 [신고]는 직접 누르세요.");
        site.Click += (_, _) => OpenUpload();
        var mark = UiHelpers.ToolbarButton("③ 업로드 완료 표시");
        new HelpTip().SetToolTip(mark, "사이트 업로드를 마친 건을 제출완료로 확정합니다(프로그램 상태만 변경).");
        mark.Click += (_, _) => MarkUploaded();
        var revert = UiHelpers.ToolbarButton("↩ 실행 취소");
        new HelpTip().SetToolTip(revert, "'제출중'을 '제출준비'로 되돌립니다(사이트에 이미 올린 신고는 사이트에서 정정해야 합니다).");
        revert.Click += (_, _) => RevertSubmitting();
        Button partners = UiHelpers.ToolbarButton("🏢 거래처 등록파일");
        new HelpTip().SetToolTip(partners, "수입 대상품 판매 거래처를 사이트에 일괄 등록할 엑셀을 만듭니다.");
        // Reloads after the partner dialog closes, whatever its result.
        partners.Click += (_, _) => { using var pd = new PassPartnerDialog(_db); pd.ShowDialog(this); ReloadAll(); };

        // Only the helper buttons go on the first row. The numbered step buttons make, site, mark
        // and revert go on the second row below.
        tool.Controls.AddRange(new Control[] { recalc, siteOpen, account, importLot, partners, backfill });
        layout.Controls.Add(tool, 0, 0);

        // 2줄: 신고 진행 순서.
        FlowLayoutPanel steps = new() { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0, 0, 0, 4), Padding = Padding.Empty };
        steps.Controls.Add(new StandardIconLabel { Text = "신고 순서 ▶", AutoSize = true, Font = UiHelpers.ToolbarButtonFont, ForeColor = Color.FromArgb(29, 78, 216),
            Padding = new Padding(0, 4, 6, 0), Margin = new Padding(0, 1, 0, 1) });
        steps.Controls.AddRange(new Control[] { make, site, mark, revert });
        layout.Controls.Add(steps, 0, 1);

        TabControl tabs = UiHelpers.Tabs();
        TabPage report = new("신고 현황");
        TabPage lot = new("잔량 원장 (양수내역)");
        report.Controls.Add(_reports);
        lot.Controls.Add(_lots);
        _reports.Dock = DockStyle.Fill;
        _lots.Dock = DockStyle.Fill;
        tabs.TabPages.Add(report);
        tabs.TabPages.Add(lot);
        layout.Controls.Add(tabs, 0, 2);
        layout.Controls.Add(_summary, 0, 3);
        Panel statusRow = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(241, 245, 249) };
        // Clicking the status text opens the current month's folder, which SubmitDir creates if it
        // is missing.
        _status.Click += (_, _) => OpenSubmitFolder();
        new HelpTip().SetToolTip(_status, "클릭하면 신고파일이 보관된 폴더가 열립니다.");
        statusRow.Controls.Add(_status);
        layout.Controls.Add(statusRow, 0, 4);

        // Columns, the context menu and the column store are set up only while the grid has no
        // columns, so this block does not add duplicates to a grid that is reused.
        if (_reports.Columns.Count == 0)
        {
            _reports.Columns.Add("Id", "ID");
            _reports.Columns.Add("SaleDate", "판매일");
            _reports.Columns.Add("Partner", "거래처");
            _reports.Columns.Add("TradeType", "거래유형");
            _reports.Columns.Add("Item", "신고 품목명");
            _reports.Columns.Add("SourceItem", "원거래 품목명");
            _reports.Columns.Add("Origin", "원산지");
            _reports.Columns.Add("Weight", "1개당kg");
            _reports.Columns.Add("Count", "개수");
            _reports.Columns.Add("TotalKg", "거래량kg");
            _reports.Columns.Add("RemainKg", "잔량kg");
            _reports.Columns.Add("Deadline", "기한");
            _reports.Columns.Add("Lot", "배정 로트 (매입처·양수일)");
            _reports.Columns.Add("Status", "상태");
            _reports.Columns.Add("Reason", "사유/파일");
            UiHelpers.RightAlign(_reports, "Weight", "Count", "TotalKg", "RemainKg");
            // Hidden but required: both selection helpers read Cells["Id"] to look the report up
            // again in the database.
            _reports.Columns["Id"].Visible = false;
            _reports.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _reports.MultiSelect = true; // 여러 건을 한 번에 선택(Shift/Ctrl+클릭)
            _reports.ReadOnly = true;
            // Widths for every visible column except Reason, which fills the leftover space
            // instead.
            foreach ((string col, int w) in new[] { ("SaleDate", 88), ("Partner", 150), ("TradeType", 78), ("Item", 92), ("SourceItem", 140),
                ("Origin", 68), ("Weight", 64), ("Count", 52), ("TotalKg", 72), ("RemainKg", 84), ("Deadline", 118), ("Lot", 175), ("Status", 118) })
                _reports.Columns[col].Width = w;
            _reports.Columns["Reason"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _reports.Columns["Reason"].MinimumWidth = 120;
            SetupReportContextMenu();
            // Attaches under a fixed key; the two grids use different keys so their column
            // settings stay separate.
            GridColumnStore.Attach(_reports, "PassReport.reports");
        }
        if (_lots.Columns.Count == 0)
        {
            _lots.Columns.Add("Item", "품목");
            _lots.Columns.Add("Origin", "원산지");
            _lots.Columns.Add("Received", "양수일");
            _lots.Columns.Add("TotalKg", "총량kg");
            _lots.Columns.Add("RemainKg", "사이트잔량kg");
            _lots.Columns.Add("AvailKg", "가용kg");
            _lots.Columns.Add("Transferor", "양도업체");
            _lots.Columns.Add("ImportNo", "수입신고번호");
            _lots.Columns.Add("Synced", "가져온 시각");
            GridColumnStore.Attach(_lots, "PassReport.lots");
            // 무게 컬럼은 숫자로 정렬한다.
            _lots.SortCompare += (_, e) => SortKgColumn(e, "TotalKg", "RemainKg", "AvailKg");
            // The reports grid's numeric sort is hooked inside the lots block, so both grids get
            // their handler in the same one-time setup.
            _reports.SortCompare += (_, e) => SortKgColumn(e, "Weight", "Count", "TotalKg", "RemainKg");
        }
        _body.Controls.Add(layout);
    }

    /// <summary>무게 컬럼을 숫자로 비교해 정렬 — 문자열 비교는 '100kg'이 '20kg'보다 앞에 온다.</summary>
    internal static void SortKgColumn(DataGridViewSortCompareEventArgs e, params string[] numericColumns)
    {
        // Columns not in the list keep the default comparison, because Handled stays false for
        // them.
        if (!numericColumns.Contains(e.Column.Name)) return;
        // Unparsable text, including the empty string shown for a zero weight, becomes
        // decimal.MinValue and sorts first in ascending order. For example, an empty cell against
        // '12.5' gives -1.
        e.SortResult = ParseKg(e.CellValue1).CompareTo(ParseKg(e.CellValue2));
        e.Handled = true;
    }

    /// <summary>어느 로트에 배정돼 신고됐는지 — '양도업체 05-12(60kg)' 식으로 매입처·양수일까지 표시한다.</summary>
    private static string LotLabel(long reportId, Dictionary<long, PassLot> lots, Dictionary<long, List<(long LotId, decimal Kg)>> allocs)
    {
        // Returns empty when the report has no allocation. Each split allocation becomes one part,
        // joined with ' + '. Allocations (7, 40kg) and (9, 20kg), where only lot 7 is known, give
        // 'transferor 05-12(40kg) + 로트#9(20kg)'.
        if (!allocs.TryGetValue(reportId, out List<(long LotId, decimal Kg)>? list) || list.Count == 0) return "";
        List<string> parts = list.Select(a => lots.TryGetValue(a.LotId, out PassLot l)
            ? $"{l.TransferorName} {ShortDate(l.ReceivedDate)}({a.Kg:0.##}kg)" : $"로트#{a.LotId}({a.Kg:0.##}kg)").ToList();
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Falls back to the raw text when the date does not parse, so unusual values still show.
    /// </summary>
    private static string ShortDate(string date) =>
        DateTime.TryParse(date, out DateTime d) ? d.ToString("MM-dd", CultureInfo.InvariantCulture) : date;

    /// <summary>신고 행 우클릭 — '거래처 유형'·'신고 대상' 등을 사용자가 확정할 수 있게 한다.</summary>
    private void SetupReportContextMenu()
    {
        ContextMenuStrip menu = new() { Font = UiHelpers.MenuFont };
        // Lot change, trade type, weight and target items act only on the current row through
        // SelectedReport. The status items use SelectedReports and can act on many rows at once.
        menu.Items.Add("🔀 로트 변경", null, (_, _) => ChangeLot());
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem trade = new("🏪 거래처 유형 지정");
        // One item per type from PassService.AllTradeTypes. Each handler captures its own type,
        // because foreach variables are per-iteration in C#.
        foreach (string type in PassService.AllTradeTypes)
            trade.DropDownItems.Add(type, null, (_, _) => SetTradeType(type));
        menu.Items.Add(trade);
        menu.Items.Add("⚖ 1개당 무게", null, (_, _) => SetWeight());
        // 신고 대상 여부는 '유효/무효' 두 값 중에서 고른다.
        ToolStripMenuItem target = new("🚦 신고 대상");
        target.DropDownItems.Add("✅ 유효", null, (_, _) => MarkTargetAgain());
        target.DropDownItems.Add("🚫 무효", null, (_, _) => MarkNotTarget());
        menu.Items.Add(target);
        // 판매처마다 다르게 적는 품목명을 하나로 묶는 매핑.
        menu.Items.Add("🔗 품목 매칭 규칙", null, (_, _) => OpenAliasDialog());
        menu.Items.Add(new ToolStripSeparator());
        // Marking 제출완료 and excluding both go through SetSelectedStatus, which asks for the PIN
        // when a completed row would change.
        menu.Items.Add("✅ 제출완료", null, (_, _) => SetSelectedStatus("제출완료"));
        ToolStripMenuItem cancel = new("🗑 신고 취소");
        cancel.DropDownItems.Add("🗑 제외", null, (_, _) => SetSelectedStatus("취소"));
        cancel.DropDownItems.Add("↩ 제외 해제", null, (_, _) => RestoreCancelled());
        menu.Items.Add(cancel);
        // Adds the export entries to the same menu, under the given title.
        GridExport.RegisterManualMenu(_reports, menu, "유통이력 신고");
        // 행 우클릭 시 그 행을 먼저 선택(이미 선택된 행이면 선택 유지) — 메뉴가 선택 행(들)을 대상으로 실행된다.
        _reports.CellMouseDown += (_, e) =>
        {
            // Header cells (index -1) are ignored. Right-clicking an unselected row first moves
            // the current cell there, while right-clicking an already selected row keeps a
            // multi-row selection.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                if (!_reports.Rows[e.RowIndex].Selected)
                    _reports.CurrentCell = _reports.Rows[e.RowIndex].Cells[e.ColumnIndex];
                UiHelpers.ShowMenuAtCursorSmart(menu); // 표 안에서도 잘리지 않게
            }
        };
    }

    /// <summary>선택된 신고 건들(선택 행이 없으면 현재 행).</summary>
    private List<PassReport> SelectedReports()
    {
        // Collects Id values from the selected rows, skipping null and DBNull, and drops
        // duplicates through the HashSet.
        HashSet<long> ids = _reports.SelectedRows.Cast<DataGridViewRow>()
            .Select(r => r.Cells["Id"].Value).Where(v => v is not null and not DBNull).Select(Convert.ToInt64).ToHashSet();
        // Falls back to the current row only when no selected row yields an id.
        if (ids.Count == 0 && _reports.CurrentRow?.Cells["Id"].Value is { } cur && cur is not DBNull)
            ids.Add(Convert.ToInt64(cur));
        if (ids.Count == 0)
        {
            MessageBox.Show(this, "행을 먼저 선택하세요. (Ctrl/Shift로 여러 건을 한 번에 잡을 수 있습니다)",
                "유통이력 신고");
            return new List<PassReport>();
        }
        // Re-reads the reports from the database so callers act on current statuses rather than
        // grid text. Ids no longer stored simply drop out, so the list can be shorter than the
        // selection.
        return _db.GetPassReports().Where(x => ids.Contains(x.Id)).ToList();
    }

    private void ReloadAll()
    {
        // 기능이 꺼져 있으면 조회하지 않는다 — 어차피 사용 시작 버튼만 보이는 화면이다.
        if (!PassService.IsEnabled(_db)) return;
        // Reports first, then lots. Each reads the lot ledger and computes available kg
        // independently.
        LoadReports();
        LoadLots();
    }

    /// <summary>화면에 보일 행인지 — 기간 안이거나, 기간이 지났어도 아직 조치가 남은 상태.</summary>
    internal static bool ShowInList(PassReport r, string fromText, string toText) =>
        string.Compare(r.SaleDate, fromText, StringComparison.Ordinal) >= 0
        && string.Compare(r.SaleDate, toText, StringComparison.Ordinal) <= 0
        || AppDb.PassOpenStatuses.Contains(r.Status);

    private void LoadReports()
    {
        // Dates are formatted as zero-padded yyyy-MM-dd in invariant culture because ShowInList
        // compares SaleDate strings ordinally. That comparison orders correctly only when both
        // sides share this form.
        string fromText = _from.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string toText = _to.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // 원장 전체를 한 번 읽어 필터·집계에 같이 쓴다.
        var all = _db.GetPassReports();
        // ShowInList keeps a row if its sale date lies within the period, both ends inclusive.
        // Because && binds tighter than ||, a row whose status is in AppDb.PassOpenStatuses is
        // also kept, whatever its date.
        var baseList = all.Where(r => ShowInList(r, fromText, toText)).ToList();
        // A null selection maps to 전체, and both 전체 and any unknown text reach the default branch,
        // showing the whole period list.
        string filter = Convert.ToString(_statusFilter.SelectedItem) ?? "전체";
        List<PassReport> list = filter switch
        {
            "보류만" => baseList.Where(x => x.Status is "보류" or "오류").ToList(),
            // 합산대기(5일 묶음 창)·제출준비(실행 전) = 아직 엑셀을 안 만든 건 전부
            "제출할 것" => baseList.Where(x => x.Status is "제출준비" or "합산대기").ToList(),
            "파일 만듦(업로드 전)" => baseList.Where(x => x.Status == "제출중").ToList(),
            "제출완료" => baseList.Where(x => x.Status == "제출완료").ToList(),
            "정정필요" => baseList.Where(x => x.Status == "정정필요").ToList(),
            "취소·제외만" => baseList.Where(x => x.Status == "취소").ToList(),
            _ => baseList
        };
        List<PassLot> lotsAll = _db.GetPassLots();
        // ToDictionary needs unique lot ids; a duplicate id would throw here and stop the reload.
        Dictionary<long, PassLot> lots = lotsAll.ToDictionary(l => l.Id);
        // 배정 로트 표시는 분할 배정 테이블을 직접 읽는다.
        Dictionary<long, List<(long LotId, decimal Kg)>> allocs = _db.GetPassReportLotIds();
        // 가용 잔량(합산 신고 예약 반영)은 로트당 1회만 계산한다.
        Dictionary<long, decimal> availableKg = PassService.ComputeAvailableKg(_db, lotsAll);
        // Keyed on item name plus origin, so reports sharing both reuse one sum over the matching
        // lots.
        Dictionary<string, decimal> remainCache = new();
        // Transaction lines cached per transaction id for SourceItem, so a sale with several
        // reports is read once.
        var itemsByTx = new Dictionary<long, List<TransactionLine>>();
        var passNameCache = new Dictionary<string, string>();
        // Filled lazily through ??= inside the excluded callback. The product-info table is read
        // at most once per reload, and not at all when no line reaches that check.
        Dictionary<long, PassProductInfo>? passInfos = null;
        // Rows are built in a list and added in one AddRange between Suspend and Resume, instead
        // of one by one.
        _reports.SuspendLayout();
        _reports.Rows.Clear();
        var rows = new List<DataGridViewRow>(list.Count);
        foreach (PassReport r in list)
        {
            DataGridViewRow row = new();
            string deadline = r.Deadline;
            // Decoration applies only to statuses still needing action, and only when Deadline
            // parses. A deadline two days away shows '(D-2)', today shows '(오늘!)', and yesterday
            // shows '(지남!)'.
            if (DateTime.TryParse(r.Deadline, out DateTime d) && r.Status is "대기" or "보류" or "합산대기" or "제출준비" or "제출중")
            {
                int days = (d.Date - DateTime.Today).Days;
                deadline = days < 0 ? r.Deadline + " (지남!)" : days == 0 ? r.Deadline + " (오늘!)" : $"{r.Deadline} (D-{days})";
            }
            // Display-only renaming. The underlying status strings stay unchanged for the filters
            // and the checks below.
            string status = r.Status switch { "합산대기" => "합산대기(5일)", "제출중" => "파일 만듦(업로드 전)", _ => r.Status };
            string rKey = r.ItemName + "|" + r.Origin;
            if (!remainCache.TryGetValue(rKey, out decimal remain))
            {
                // Sums available kg over every lot LotMatches accepts. Each lot is clamped at zero
                // first, so an over-reserved lot does not cancel another's stock: available 30 and
                // -5 give 30, not 25.
                remain = lotsAll.Where(l => PassService.LotMatches(l, r.ItemName, r.Origin)).Sum(l => Math.Max(0, availableKg.GetValueOrDefault(l.Id)));
                remainCache[rKey] = remain;
            }
            var source = SourceItem(r, itemsByTx, passNameCache, id =>
                (passInfos ??= _db.GetPassProductInfos()).TryGetValue(id, out PassProductInfo? i) && i.PassTarget == -1);
            // Values must follow the column order set in BuildMainUi. The Reason column shows
            // SubmitRef once a report is 제출중 or 제출완료, and HoldReason otherwise.
            row.CreateCells(_reports, r.Id, r.SaleDate, r.PartnerName,
                r.TradeType, r.ItemName, source, r.Origin, r.UnitWeightKg == 0 ? "" : r.UnitWeightKg.ToString("0.##"),
                r.PieceCount.ToString("0.##"), r.TotalKg == 0 ? "" : r.TotalKg.ToString("0.##"), remain.ToString("0.##"),
                deadline, LotLabel(r.Id, lots, allocs), status,
                r.Status is "제출중" or "제출완료" ? r.SubmitRef : r.HoldReason);
            // Cell 10 is RemainKg. It is flagged when nothing is left for a report that still
            // needs stock; 제출중 is not in this list.
            if (remain <= 0 && r.Status is "대기" or "보류" or "합산대기" or "제출준비")
            {
                row.Cells[10].Style.ForeColor = UiTheme.Danger;
                row.Cells[10].Style.Font = new Font("맑은 고딕", 9, FontStyle.Bold);
            }
            // Cell 13 is Status. It is highlighted for statuses the user must resolve, while
            // finished and cancelled rows are greyed entirely.
            if (r.Status is "보류" or "오류" or "정정필요")
            {
                row.Cells[13].Style.ForeColor = UiTheme.Warning;
                row.Cells[13].Style.Font = new Font("맑은 고딕", 9, FontStyle.Bold);
            }
            else if (r.Status is "제출완료" or "취소") row.DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            // Cell 11 is Deadline. The test looks for the same words the decoration above wrote
            // into the text.
            if (deadline.Contains("오늘") || deadline.Contains("지남") || deadline.Contains("D-1"))
            {
                row.Cells[11].Style.ForeColor = UiTheme.Danger;
                row.Cells[11].Style.Font = new Font("맑은 고딕", 9, FontStyle.Bold);
            }
            rows.Add(row);
        }
        _reports.Rows.AddRange(rows.ToArray());
        _reports.ResumeLayout();
        // Counts use the whole ledger, not the filtered list, so they ignore the status filter and
        // period. Only the '화면' figure reflects what is visible.
        int pending = all.Count(x => x.Status is "보류" or "오류");
        int ready = all.Count(x => x.Status is "제출준비" or "합산대기");
        int corrections = all.Count(x => x.Status == "정정필요");
        _summary.Text = $"신고 {all.Count}건 (화면 {list.Count}건) — 제출할 것 {ready} · 보류 {pending} · 정정필요 {corrections}"
                      + (pending > 0 ? "  (무게·거래유형 보류는 행 우클릭으로 지정하면 풀립니다 · 원산지 확인은 전표나 품목 원산지를 수정한 뒤 [재계산])" : "");
        // Turns the summary to the warning colour whenever any report is held, in error, or needs
        // correction.
        _summary.ForeColor = pending + corrections > 0 ? UiTheme.Warning : UiTheme.TextSecondary;
    }

    /// <summary>[원거래 품목명] 칸 — 전표 품목은 전표마다 한 번만 읽고, 품목명 매칭도 캐시한다.</summary>
    private string SourceItem(PassReport r, Dictionary<long, List<TransactionLine>> itemsByTx,
        Dictionary<string, string> passNameCache, Func<long, bool> excluded)
    {
        // A report with no transaction id has no source line to show.
        if (r.TransactionId == 0) return "";
        if (!itemsByTx.TryGetValue(r.TransactionId, out List<TransactionLine>? lines))
        {
            // A failed read caches an empty list, so other reports of the same transaction show
            // blank without repeating the failing read.
            try { lines = _db.GetTransactionItems(r.TransactionId); }
            catch (Exception) { lines = new List<TransactionLine>(); }
            itemsByTx[r.TransactionId] = lines;
        }
        // The name-mapping callback memoises MatchPassItem per trimmed product name for the rest
        // of this reload.
        return SourceLineName(lines, r, name =>
        {
            if (!passNameCache.TryGetValue(name, out string? passName))
            {
                passName = PassService.MatchPassItem(_db, name);
                passNameCache[name] = passName;
            }
            return passName;
        }, excluded);
    }

    private void LoadLots()
    {
        List<PassLot> lots = _db.GetPassLots();
        // A lot missing from the result counts as zero available, which greys its row below.
        Dictionary<long, decimal> availableKg = PassService.ComputeAvailableKg(_db, lots);
        _lots.SuspendLayout();
        _lots.Rows.Clear();
        var rows = new List<DataGridViewRow>(lots.Count);
        foreach (PassLot l in lots)
        {
            decimal available = availableKg.GetValueOrDefault(l.Id);
            DataGridViewRow row = new();
            row.CreateCells(_lots, l.ItemName, l.Origin, l.ReceivedDate,
                l.TotalKg.ToString("0.##"), l.RemainKg.ToString("0.##"), available.ToString("0.##"), l.TransferorName, l.ImportNo, l.SyncedAt);
            // Greyed but still listed, so used-up lots remain visible in the ledger.
            if (available <= 0) row.DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            rows.Add(row);
        }
        _lots.Rows.AddRange(rows.ToArray());
        _lots.ResumeLayout();
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    /// <summary>
    /// Disposes the previous image before assigning a newly created one. The warning colour signals
    /// that credentials are missing.
    /// </summary>
    private void UpdateAccountHint(Button gear)
    {
        bool hasCredentials = PassSiteCredentials.HasCredentials(_db);
        gear.Image?.Dispose();
        gear.Image = IconService.GearIcon(22, hasCredentials ? UiTheme.TextSecondary : UiTheme.Warning);
    }

    private void ChangeLot()
    {
        PassReport? selected = SelectedReport();
        if (selected is null) return;
        // Completed or cancelled reports keep their allocation; only a status message explains
        // why.
        if (selected.Status is "제출완료" or "취소")
        {
            SetStatus("이미 제출완료(또는 취소)된 건은 로트를 바꿀 수 없습니다 — 사이트의 정정요청으로만 됩니다.", UiTheme.Warning);
            return;
        }
        using var dialog = new PassLotPickDialog(_db, selected);
        // Cancel, or a picked id of zero, leaves the allocation untouched.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.PickedLotId == 0) return;
        // 선택한 로트 1개에 이 건 전량 배정
        _db.SetPassReportLots(selected.Id, [(dialog.PickedLotId, selected.TotalKg)]);
        // Only a hold whose reason mentions 잔량 is released. Batched reports, with a non-empty
        // BatchKey, return to 합산대기 and the rest to 제출준비; other hold reasons keep their status.
        if (selected.Status == "보류" && selected.HoldReason.Contains("잔량"))
            _db.SetPassReportStatus(selected.Id, selected.BatchKey.Length > 0 ? "합산대기" : "제출준비");
        ReloadAll();
        _changed?.Invoke();
        SetStatus("🔀 배정 로트를 바꿨습니다 — " + dialog.PickedLabel, UiTheme.Success);
    }

    private void AutoImportLots()
    {
        // Automatic download needs stored credentials, so without them it stops at a hint.
        if (!PassSiteCredentials.HasCredentials(_db))
        {
            SetStatus("먼저 톱니(⚙)에서 사이트 계정을 넣어주세요 — 그래야 자동으로 받아옵니다.", UiTheme.Warning);
            return;
        }
        _db.CountPassLots();
        try
        {
            SetStatus("사이트에서 양수내역을 받는 중… 잠시만 기다려 주세요.", Color.FromArgb(29, 78, 216));
            // The silent, auto-fetching form does the download and reports back through
            // LotsImported and LastImportMessage.
            using var form = new PassSiteForm(_db, () => { ReloadAll(); _changed?.Invoke(); }, autoFetchLots: true, silent: true);
            form.ShowDialog(this);
            ReloadAll();
            // The lot count after the attempt picks the failure message: lots already stored are
            // still usable, while zero points to the manual file import.
            int after = _db.CountPassLots();
            if (form.LotsImported)
            {
                SetStatus("✅ " + form.LastImportMessage + " — 신고함의 보류 건을 다시 판정했습니다.", UiTheme.Success);
                MessageBox.Show(this, form.LastImportMessage + "\n\n신고함(잔량 원장)에 반영되었습니다.",
                    "양수내역 자동 반영");
            }
            else
            {
                // 새로 못 받았어도 이미 보관해 둔 양수내역은 그대로 쓴다.
                string reason = form.LastImportMessage.Length > 0 ? form.LastImportMessage : "중간에 멈췄습니다.";
                SetStatus(after > 0 ? $"양수내역을 새로 받지 못했습니다 — {reason} (보관 중인 {after}건은 그대로입니다)"
                                    : "양수내역을 받지 못했습니다 — " + reason + " (이 버튼 우클릭 → 파일에서 가져오기도 됩니다)", UiTheme.Warning);
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes a status message pointing to the right-click file import.
            SetStatus("자동 받기 실패: " + ex.Message + " — 우클릭 → 파일에서 가져오기를 쓰세요.", UiTheme.DangerDark);
        }
    }

    private void ImportLotsFile()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "양수내역 엑셀 선택 (유통이력관리시스템에서 [엑셀출력]한 파일)",
            Filter = "엑셀/CSV|*.xlsx;*.csv|모든 파일|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The returned counts and message drive the re-judgement below and the status text.
            PassExcel.LotImportResult result = PassExcel.ImportLots(_db, dialog.FileName);
            // 새 양수내역이 들어왔으면 보류 건(재고 부족 등)을 바로 다시 판정한다.
            if (result.Inserted + result.Updated > 0) PassService.ResyncPending(_db);
            ReloadAll();
            _changed?.Invoke();
            SetStatus("✅ " + result.Message, UiTheme.Success);
        }
        catch (Exception ex) { SetStatus("양수내역 가져오기 실패: " + ex.Message, UiTheme.DangerDark); }
    }

    /// <summary>
    /// Three months here, against one month in the first-run prompt of the enable panel.
    /// </summary>
    private void BackfillDialog()
    {
        if (MessageBox.Show(this, "최근 3개월 매출을 스캔해 신고 대상을 찾을까요?\n(이미 올라온 건은 중복되지 않습니다.)",
            "과거 매출 스캔", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        int count = PassService.BackfillSales(_db, DateTime.Today.AddMonths(-3), DateTime.Today);
        ReloadAll();
        _changed?.Invoke();
        MessageBox.Show(this, $"매출 {count}건을 스캔했습니다.", "과거 매출 스캔");
    }

    /// <summary>신고파일 보관 폴더(월별).</summary>
    private static string SubmitDir
    {
        // Every read creates the folder for the current month under LedgerDir. Building files and
        // opening the folder therefore work before any file exists, and each file lands in the
        // month it was built.
        get
        {
            string dir = Path.Combine(AppPaths.LedgerDir, "유통이력신고", DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>가장 최근에 만든 신고파일 경로(없으면 빈 문자열).</summary>
    private string LatestSubmissionFile()
    {
        try
        {
            string dir = Path.Combine(AppPaths.LedgerDir, "유통이력신고");
            if (!Directory.Exists(dir)) return "";
            // Searches every month folder recursively for the submission file name pattern and
            // returns the newest by write time. It returns empty when the root is missing or an
            // IOException occurs.
            return new DirectoryInfo(dir).GetFiles("유통이력_양도신고_*.xlsx", SearchOption.AllDirectories)
                .OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.FullName ?? "";
        }
        catch (IOException) { return ""; }
    }

    private void BuildSubmission()
    {
        try
        {
            SetStatus("신고파일을 만드는 중…", Color.FromArgb(29, 78, 216));
            // A null result means no report was ready. Held reports are not included, as the
            // message explains.
            PassExcel.SubmissionResult? result = PassExcel.BuildSubmissionFile(_db, SubmitDir);
            if (result is null)
            {
                SetStatus("제출할 신고가 없습니다 — 보류 건은 사유를 해소하면 '제출준비'가 됩니다.", UiTheme.Warning);
                return;
            }
            // Reloads before the warnings appear, so the grid already shows the new statuses
            // behind the message box.
            ReloadAll();
            _changed?.Invoke();
            // 거래처 정보를 채우지 못한 건은 경고로 알린다.
            if (result.Warnings.Count > 0)
                MessageBox.Show(this, "다음 신고 건은 거래처 정보를 채우지 못했습니다 (신고는 되지만 사업자번호·주소가 빕니다):\n\n - "
                    + string.Join("\n - ", result.Warnings.Take(10)) + (result.Warnings.Count > 10 ? $"\n   … 외 {result.Warnings.Count - 10}건" : ""),
                    "① 신고파일 — 거래처 정보 빠짐", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus($"✅ ① 파일만 만들었습니다 (아직 사이트에 안 올라감): 신고 {result.ReportCount}건 · {result.RowCount}행 → {Path.GetFileName(result.FilePath)}"
                      + "   다음은 [② 사이트 열어 올리기].", UiTheme.Success);
        }
        catch (Exception ex) { SetStatus("① 신고파일 만들기 실패: " + ex.Message, UiTheme.DangerDark); }
    }

    /// <summary>
    /// Finds the newest file, checks its structure and optionally rebuilds it, asks for
    /// confirmation with the 제출중 reports, opens the site form with the file, then offers to mark
    /// those reports complete.
    /// </summary>
    private void OpenUpload()
    {
        string file = LatestSubmissionFile();
        if (file.Length == 0)
        {
            SetStatus("먼저 [① 신고파일 생성]를 눌러 파일을 만들어 주세요.", UiTheme.Warning);
            return;
        }
        // 예전 형식 파일은 사이트가 거부하므로 열기 전에 구조를 확인한다.
        if (!SubmissionFileLooksValid(file))
        {
            if (MessageBox.Show(this, "만들어 둔 신고파일이 예전 형식이라 사이트가 거부합니다.\n지금 새 형식으로 다시 만들어 올릴까요?",
                    "신고파일 다시 만들기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // '제출중'으로 남은 건을 풀어 다시 만든다.
            foreach (PassReport stale in _db.GetPassReports().Where(x => x.Status == "제출중"))
                _db.SetPassReportStatus(stale.Id, stale.BatchKey.Length > 0 ? "합산대기" : "제출준비");
            PassExcel.SubmissionResult? rebuilt = PassExcel.BuildSubmissionFile(_db, SubmitDir);
            if (rebuilt is null)
            {
                SetStatus("다시 만들 신고 건이 없습니다 — [재계산] 후 상태를 확인해 주세요.", UiTheme.DangerDark);
                ReloadAll();
                return;
            }
            file = rebuilt.FilePath;
            ReloadAll();
            SetStatus("① 신고파일을 새 형식으로 다시 만들었습니다: " + Path.GetFileName(file), UiTheme.Success);
        }
        // Read after any rebuild, so the confirmation lists the reports currently in 제출중.
        List<PassReport> toUpload = _db.GetPassReports().Where(x => x.Status == "제출중").ToList();
        using (PassUploadConfirmDialog confirm = new(_db, file, toUpload))
            if (confirm.ShowDialog(this) != DialogResult.OK)
            {
                // 취소해도 '제출중' 상태는 그대로 둔다.
                SetStatus(PassSiteCredentials.HasPin(_db)
                    ? "② 취소했습니다 — 사이트를 열지 않았습니다 (PIN 확인 전이라 아무것도 올라가지 않았습니다)."
                    : "② 취소했습니다 — 사이트를 열지 않았습니다.", UiTheme.TextSecondary);
                return;
            }
        try
        {
            using (PassSiteForm form = new(_db, () => { ReloadAll(); _changed?.Invoke(); }, false, true, file))
            {
                form.ShowDialog(this);
                ReloadAll();
                // 파일을 붙여 넣는 것과 사이트의 최종 [신고] 버튼은 별개다 — 확인하면 제출완료로, 아니면 '제출중'으로 둔다.
                List<PassReport> submitting = _db.GetPassReports().Where(x => x.Status == "제출중").ToList();
                // Under SuppressPromptsForTest the question is skipped and the reports stay in
                // 제출중.
                if (submitting.Count > 0 && !SuppressPromptsForTest)
                {
                    if (MessageBox.Show(this,
                        $"사이트에서 [일괄등록하기]까지 마치셨나요?\n\n" +
                        $"[예] → {submitting.Count}건을 제출완료로 표시합니다 (③ 자동 처리)\n" +
                        $"[아니요] → '파일 만듦(업로드 전)'으로 남겨 둡니다. 올린 뒤 [③ 업로드 완료 표시]를 눌러 주세요.",
                        "업로드를 마치셨나요?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // Returns here because MarkUploadedCore writes its own status text, which
                        // the line below would overwrite.
                        MarkUploadedCore(submitting);
                        return;
                    }
                }
                // Reached on No, in test mode, or when nothing is left in 제출중; the form's last
                // message is shown alongside the file name.
                SetStatus($"② {form.LastImportMessage} 사이트에서 업로드를 마치셨으면 [③ 업로드 완료 표시]를 눌러 주세요. "
                          + $"(신고파일: {Path.GetFileName(file)})", UiTheme.TextSecondary);
            }
        }
        catch (Exception ex) { SetStatus("사이트 창을 열지 못했습니다: " + ex.Message, UiTheme.DangerDark); }
    }

    /// <summary>일괄등록 파일의 워크북 구조 확인 — 공유 문자열과 '거래내역' 시트가 있어야 새 형식이다.</summary>
    private static bool SubmissionFileLooksValid(string path)
    {
        try
        {
            using System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(path);
            System.IO.Compression.ZipArchiveEntry? wb = zip.GetEntry("xl/workbook.xml");
            if (wb is null || zip.GetEntry("xl/sharedStrings.xml") is null) return false;
            using System.IO.StreamReader reader = new(wb.Open());
            // A plain text search on the XML, so the attribute must appear exactly as name="거래내역".
            return reader.ReadToEnd().Contains("name=\"거래내역\"");
        }
        catch (Exception) { return false; }
    }

    private void OpenSubmitFolder()
    {
        // Opens the current month's folder through the shell; a failure is shown as status text.
        try { Process.Start(new ProcessStartInfo(SubmitDir) { UseShellExecute = true }); }
        catch (Exception ex) { SetStatus("폴더를 열지 못했습니다: " + ex.Message, UiTheme.DangerDark); }
    }

    private void MarkUploaded()
    {
        // Confirmation lives here, while MarkUploadedCore is the shared body also used by the
        // stale reminder and by OpenUpload.
        var submitting = _db.GetPassReports().Where(x => x.Status == "제출중").ToList();
        if (submitting.Count == 0)
        {
            SetStatus("'제출중'인 신고가 없습니다 — [① 신고파일 생성]부터 하세요.", UiTheme.Warning);
            return;
        }
        if (MessageBox.Show(this, $"제출중 {submitting.Count}건을 제출완료로 확정할까요?\n(사이트 업로드를 마친 뒤에만 누르세요.)",
            "업로드 완료", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        MarkUploadedCore(submitting);
    }

    private void MarkUploadedCore(List<PassReport> submitting)
    {
        // One timestamp for the whole batch, in invariant culture, passed as the last argument for
        // every report.
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        foreach (PassReport r in submitting) _db.SetPassReportStatus(r.Id, "제출완료", "", "", now);
        ReloadAll();
        _changed?.Invoke();
        SetStatus($"✅ ③ 완료: {submitting.Count}건을 제출완료로 확정했습니다.", UiTheme.Success);
    }

    /// <summary>업로드 파일 생성 직후 상태 되돌리기 — '제출중' 건을 '제출준비'(또는 합산대기)로 되돌린다.
    /// 제출완료에는 손대지 않는다.</summary>
    private void RevertSubmitting()
    {
        var submitting = _db.GetPassReports().Where(x => x.Status == "제출중").ToList();
        if (submitting.Count == 0)
        {
            SetStatus("되돌릴 '제출중' 신고가 없습니다.", UiTheme.Warning);
            return;
        }
        if (MessageBox.Show(this, $"제출중 {submitting.Count}건을 '제출준비'로 되돌릴까요?\n\n"
                + "⚠ 프로그램 상태만 되돌아갑니다. 파일을 잘못 만들었을 때만 쓰세요.\n\n"
                + "사이트에 이미 [일괄등록]까지 마친 건이라면 [아니요]를 누르고 [③ 업로드 완료 표시]를 누르세요.\n"
                + "(올린 건을 되돌린 채 다시 ①→②를 하면 같은 신고가 정부에 중복 제출됩니다. 사이트 신고 취소는 [정정(등록)요청처리]로만 됩니다.)",
                "되돌리기", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // BatchKey decides the target: batched reports go back to 합산대기 and the rest to 제출준비.
        foreach (PassReport r in submitting)
            _db.SetPassReportStatus(r.Id, r.BatchKey.Length > 0 ? "합산대기" : "제출준비");
        ReloadAll();
        _changed?.Invoke();
        SetStatus($"↩ {submitting.Count}건을 '제출준비'로 되돌렸습니다 (사이트 신고는 그대로입니다).", UiTheme.Warning);
    }

    private PassReport? SelectedReport()
    {
        // Reads only the current row, unlike SelectedReports. A missing value shows the prompt and
        // returns null.
        if (_reports.CurrentRow?.Cells["Id"].Value is not { } value)
        {
            MessageBox.Show(this, "행을 먼저 선택하세요.", "유통이력 신고");
            return null;
        }
        long id = Convert.ToInt64(value);
        // Returns null without a message when the id is no longer in the database.
        return _db.GetPassReports().FirstOrDefault(x => x.Id == id);
    }

    private void SetTradeType(string type)
    {
        PassReport? selected = SelectedReport();
        if (selected is null) return;
        // 거래처를 찾지 못해 저장이 안 되면 알리고 그대로 둔다. 저장되면 보류 건을 다시 판정한다.
        if (selected.PartnerId == 0 || !_db.SetPartnerPassTradeType(selected.PartnerId, type))
        {
            MessageBox.Show(this, $"'{selected.PartnerName}' 거래처를 찾을 수 없어 유형을 저장하지 못했습니다.\n"
                + "(이 매출이 가리키는 거래처가 삭제되었거나 다른 거래처로 합쳐진 경우입니다)\n\n"
                + "매출원장에서 이 매출 전표를 열어 거래처를 다시 선택해 저장한 뒤 다시 시도하세요.",
                "거래처 유형 지정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Re-syncs this report's transaction first, then re-judges all pending reports; the toast
        // shows the count ResyncPending returns.
        PassService.SyncTransaction(_db, selected.TransactionId);
        int changed = PassService.ResyncPending(_db);
        ReloadAll();
        _changed?.Invoke();
        UiHelpers.ShowToast(this, $"'{selected.PartnerName}' 유형을 '{type}'으로 저장하고 {changed}건을 다시 판정했습니다.", UiHelpers.SaleColor, 8000);
    }

    private void SetWeight()
    {
        PassReport? report = SelectedReport();
        if (report is null) return;
        string? raw = PromptText($"'{report.ItemName}' 1개(박스/근)당 무게(kg)를 입력하세요:",
            report.UnitWeightKg > 0 ? report.UnitWeightKg.ToString("0.##") : "");
        // Cancel, unparsable text or a non-positive value abort silently. Invariant culture with
        // NumberStyles.Any reads '2.5' as 2.5kg.
        if (raw is null || !decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal kg) || kg <= 0) return;
        // 같은 품목명으로 잡히는 다른 품목(규격이 다른 경우 등)에도 올려 둘 건지 물어본다.
        var categoryLinks = _db.GetPassProductInfos().Values
            .Where(x => x.PassItemName == report.ItemName).ToList();
        // Products on this report's own transaction whose names map to the same item, with product
        // id 0 left out.
        HashSet<long> thisLineProductIds = _db.GetTransactionItems(report.TransactionId)
            .Where(l => PassService.MatchPassItem(_db, l.ProductName) == report.ItemName && l.ProductId > 0)
            .Select(l => l.ProductId).ToHashSet();
        var sameLine = categoryLinks.Where(x => thisLineProductIds.Contains(x.ProductId)).ToList();
        var otherLine = categoryLinks.Where(x => !thisLineProductIds.Contains(x.ProductId)).ToList();
        // If no mapped product is on this transaction, all of them count as this line and no
        // question is asked.
        if (sameLine.Count == 0) { sameLine = categoryLinks; otherLine = []; }
        // Yes widens the change to every mapped product, No keeps only sameLine, and Cancel aborts
        // before any write. With three mapped products of which one is on this sale, the question
        // mentions the other two.
        if (otherLine.Count > 0)
        {
            DialogResult r = MessageBox.Show(this,
                $"'{report.ItemName}'(으)로 신고되는 다른 품목이 {otherLine.Count}개 더 있습니다.\n" +
                $"(예: {string.Join(", ", otherLine.Take(3).Select(x => _db.GetProduct(x.ProductId)?.Name ?? "품목"))})\n\n" +
                $"그 품목들도 1개당 {kg:0.##}kg으로 바꿀까요?\n\n" +
                "[아니오] — 지금 선택한 줄의 품목만 바꿉니다 (낱개/박스처럼 단위가 다르면 아니오를 선택하세요)",
                "1개당 무게 적용 범위", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return;
            if (r == DialogResult.Yes) sameLine = categoryLinks;
        }
        foreach (PassProductInfo x in sameLine)
            _db.SetProductPassInfo(x.ProductId, x.PassItemName, x.PassTarget == 0 ? 1 : x.PassTarget, kg);
        PassService.SyncTransaction(_db, report.TransactionId);
        // Runs after the transaction sync, so reports of other sales held for unknown weight are
        // judged with the new value too.
        PassService.ResyncPending(_db); // 무게 미상 보류 건도 다시 판정
        ReloadAll();
        _changed?.Invoke();
    }

    private void MarkNotTarget()
    {
        PassReport? report = SelectedReport();
        if (report is null) return;
        if (MessageBox.Show(this,
            $"'{report.ItemName}' 품목을 유통이력 신고 대상에서 제외할까요?\n" +
            $"(이후 매출부터 다시 올라오지 않습니다. 되돌리려면 우클릭 [🚦 이 품목 신고 대상 → ✅ 유효])",
            "대상 아님", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Sets PassTarget -1 on every product mapped to this item name, keeping their weights.
        foreach (PassProductInfo x in _db.GetPassProductInfos().Values.Where(x => x.PassItemName == report.ItemName))
            _db.SetProductPassInfo(x.ProductId, x.PassItemName, -1, x.UnitWeightKg);
        // Only the selected report is cancelled; other existing reports of the item keep their
        // status.
        _db.SetPassReportStatus(report.Id, "취소", "대상 아님(사용자 확정)");
        PassService.SyncTransaction(_db, report.TransactionId);
        ReloadAll();
        _changed?.Invoke();
    }

    /// <summary>여러 판매처 품목명을 하나로 묶는 매핑 — 적용하면 미제출 건을 다시 판정한다.</summary>
    private void OpenAliasDialog()
    {
        using PassAliasDialog dialog = new(_db);
        // The dialog result is ignored; AppliedAny alone decides whether to reload.
        dialog.ShowDialog(this);
        // 바뀐 게 있을 때만 다시 그린다.
        if (dialog.AppliedAny)
        {
            ReloadAll();
            _changed?.Invoke();
            SetStatus("🔗 품목 매칭 규칙을 적용하고 미제출 신고를 다시 판정했습니다.", Color.FromArgb(22, 101, 52));
        }
    }

    private void MarkTargetAgain()
    {
        PassReport? report = SelectedReport();
        if (report is null) return;
        // Sets PassTarget 1 on every product mapped to the item name, keeping their weights.
        foreach (PassProductInfo x in _db.GetPassProductInfos().Values.Where(x => x.PassItemName == report.ItemName))
            _db.SetProductPassInfo(x.ProductId, x.PassItemName, 1, x.UnitWeightKg);
        // Only the selected report returns to 대기, and only if it was cancelled. Other cancelled
        // reports of the item stay cancelled until restored.
        if (report.Status == "취소") _db.SetPassReportStatus(report.Id, "대기");
        PassService.SyncTransaction(_db, report.TransactionId);
        ReloadAll();
        _changed?.Invoke();
        SetStatus($"'{report.ItemName}' 품목을 다시 신고 대상으로 되돌렸습니다. 제외돼 있던 동안의 지난 매출은 [지난 매출 스캔]으로 올릴 수 있습니다.", Color.FromArgb(22, 101, 52));
    }

    /// <summary>[🗑 신고 취소 → 제외 해제] — 취소된 건만 '대기'로 되살린다.</summary>
    private void RestoreCancelled()
    {
        // The selection is narrowed to cancelled rows, so mixed selections restore only those.
        List<PassReport> targets = SelectedReports().Where(r => r.Status == "취소").ToList();
        if (targets.Count == 0)
        {
            MessageBox.Show(this, "취소된 건에서만 쓸 수 있습니다. (상태가 '취소'인 행을 선택하세요)",
                "취소 해제");
            return;
        }
        // '신고 대상 아님'으로 지정된 품목은 되살리지 않는다.
        HashSet<string> notTarget = _db.GetPassProductInfos().Values.Where(x => x.PassTarget == -1).Select(x => x.PassItemName).ToHashSet();
        List<string> blocked = targets.Where(r => notTarget.Contains(r.ItemName)).Select(r => r.ItemName).Distinct().ToList();
        if (blocked.Count > 0)
        {
            MessageBox.Show(this,
                "'" + string.Join(", ", blocked) + "' 품목이 '신고 대상 아님'으로 지정돼 있습니다.\n" +
                "먼저 [🚦 이 품목 신고 대상 → ✅ 유효]를 선택하세요. (그 건들도 함께 되살아납니다)",
                "취소 해제");
            // Blocked items are dropped after the message and the rest are still restored: three
            // selected with one blocked restores two.
            targets = targets.Where(r => !notTarget.Contains(r.ItemName)).ToList();
            if (targets.Count == 0) return;
        }
        // Statuses are written first, then each distinct transaction is synced once.
        foreach (PassReport r in targets) _db.SetPassReportStatus(r.Id, "대기");
        foreach (long txId in targets.Select(r => r.TransactionId).Distinct()) PassService.SyncTransaction(_db, txId);
        ReloadAll();
        _changed?.Invoke();
        SetStatus($"↩ {targets.Count}건 취소를 해제했습니다 — 다시 신고할 건으로 올라왔습니다.", Color.FromArgb(22, 101, 52));
    }

    private void SetSelectedStatus(string status)
    {
        List<PassReport> rows = SelectedReports();
        if (rows.Count == 0) return;
        // Changing a 제출완료 row to anything else needs the PIN when one is set. Marking rows as 제출완료
        // never asks.
        if (status != "제출완료" && rows.Any(r => r.Status == "제출완료") && !VerifyPinForCompleted("취소(제외)")) return;
        // One row names the item and kg; several give a count and total, so rows of 10, 20 and 5kg
        // read '선택한 3건(35kg)을'.
        string what = rows.Count == 1 ? $"'{rows[0].ItemName}' {rows[0].TotalKg:0.##}kg 건을" : $"선택한 {rows.Count}건({rows.Sum(r => r.TotalKg):0.##}kg)을";
        string question = status == "제출완료"
            ? what + " 제출완료로 표시할까요?\n(사이트에서 실제로 신고를 마친 경우에만 쓰세요. 장부 표시만 바뀌며 사이트로는 아무것도 보내지 않습니다.)"
            : what + " 신고에서 제외(취소)할까요?\n(사이트로는 아무것도 보내지 않습니다. 실수라면 우클릭 [↩ 취소 해제]로 되돌릴 수 있습니다.)";
        if (MessageBox.Show(this, question, status == "제출완료" ? "제출완료 표시" : "신고 취소",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The last argument gets the current time only for 제출완료; 취소 passes an empty value.
        foreach (PassReport r in rows) _db.SetPassReportStatus(r.Id, status, "", "", status == "제출완료" ? now : "");
        ReloadAll();
        _changed?.Invoke();
        SetStatus($"{rows.Count}건을 '{(status == "제출완료" ? "제출완료" : "취소")}'로 바꿨습니다.", UiTheme.Success);
    }

    private bool VerifyPinForCompleted(string actionLabel)
    {
        // 제출완료 건을 바꾸는 것은 되돌리기 어렵다 — 승인 PIN이 설정돼 있으면 입력을 요구한다.
        if (!PassSiteCredentials.HasPin(_db)) return true;
        // Up to three tries. Cancelling the prompt returns false at once, and three wrong entries
        // show a message and return false.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            string? entered = PromptText($"제출완료된 신고를 {actionLabel}하려면 승인 PIN을 입력하세요. ({attempt}/3)", "", password: true);
            if (entered is null) return false;
            if (PassSiteCredentials.VerifyPin(_db, entered)) return true;
        }
        MessageBox.Show(this, "PIN이 3회 틀렸습니다. 변경을 취소합니다.", "승인 실패");
        return false;
    }

    private string? PromptText(string message, string initial, bool password = false)
    {
        using FitDialogForm dialog = new() { Text = "유통이력 신고", ClientSize = new Size(420, 140), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, Font = UiHelpers.BaseFont, ScaleLayoutWithDpi = true };
        StandardIconLabel label = new() { Text = message, Location = new Point(16, 14), AutoSize = true };
        TextBox input = new() { Location = new Point(16, 48), Width = 380, Text = initial, UseSystemPasswordChar = password };
        Button ok = UiHelpers.PrimaryButton("확인"); ok.Location = new Point(230, 90);
        ok.Click += (_, _) => dialog.DialogResult = DialogResult.OK;
        Button cancel = UiHelpers.SoftButton("취소"); cancel.Location = new Point(320, 90);
        cancel.Click += (_, _) => dialog.DialogResult = DialogResult.Cancel;
        dialog.Controls.AddRange(new Control[] { label, input, ok, cancel });
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // Returns the trimmed text on OK, and null on cancel or close; password mode masks the
        // input.
        return dialog.ShowDialog(this) == DialogResult.OK ? input.Text.Trim() : null;
    }

    // 화면 없이 테스트가 목록을 다시 읽고 행 수를 확인할 수 있게 노출.
    internal void ReloadForTest() => ReloadAll();
    /// <summary>
    /// Row counts from the last reload, so tests can check the grids without showing a window.
    /// </summary>
    internal (int Reports, int Lots) CountsForTest() => (_reports.Rows.Count, _lots.Rows.Count);
    /// <summary>[원거래 품목명] 칸에 넣을 전표 품목명 — 신고 품목과 맞는 수입산 줄 중에서 고른다.</summary>
    /// <param name="excluded">신고 대상이 아닌 품목 id — 제외된 줄은 원거래로 표시하지 않는다.</param>
    internal static string SourceLineName(IEnumerable<TransactionLine> lines, PassReport r, Func<string, string> passNameOf,
        Func<long, bool>? excluded = null)
    {
        // Candidate lines have a non-blank name, a positive quantity, a non-domestic origin, are
        // not excluded, and map to the report's item name.
        List<TransactionLine> target = lines.Where(l => l.ProductName.Trim().Length > 0 && l.Quantity > 0
            && !PassService.IsDomesticOrigin(l.Origin) && !(excluded?.Invoke(l.ProductId) ?? false)
            && passNameOf(l.ProductName.Trim()) == r.ItemName).ToList();
        // 개수·규격·원산지가 모두 맞는 줄 → 개수·규격 → 개수·원산지 → 개수만 → 품목만 맞는 줄 순으로 고른다.
        Func<TransactionLine, bool> sameCount = l => l.Quantity == r.PieceCount;
        // sameSpec fails whenever the report has no unit weight, so the first two passes then
        // match nothing.
        Func<TransactionLine, bool> sameSpec = l => r.UnitWeightKg > 0 && PassService.TryParseWeightKg(l.Spec, l.Unit) == r.UnitWeightKg;
        Func<TransactionLine, bool> sameOrigin = l => l.Origin.Trim() == r.Origin.Trim();
        // Passes run from strictest to loosest, and the first pass with any match decides. One
        // distinct name is returned as is; two names A and B give 'A 외 1 — 전표 확인'.
        foreach (Func<TransactionLine, bool> strict in new Func<TransactionLine, bool>[]
        {
            l => sameCount(l) && sameSpec(l) && sameOrigin(l),
            l => sameCount(l) && sameSpec(l),
            l => sameCount(l) && sameOrigin(l),
            sameCount,
            l => true
        })
        {
            List<string> names = target.Where(strict).Select(l => l.ProductName.Trim()).Distinct(StringComparer.Ordinal).ToList();
            if (names.Count == 1) return names[0];
            if (names.Count > 1) return $"{names[0]} 외 {names.Count - 1} — 전표 확인";
        }
        // The last pass accepts every candidate, so this empty result is reached only when no
        // candidate line exists.
        return "";
    }
    /// <summary>무게 문자열(예 '1,000.000') → 숫자. 파싱 불가는 가장 작은 값으로 — 항상 맨 앞에.</summary>
    internal static decimal ParseKg(object? v) =>
        decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : decimal.MinValue;
}
