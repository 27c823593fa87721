/*
 * A WinForms page that gathers meat purchasing, trace-number lots, hygiene checks, reporting
 * panels and stored documents into one set of tabs, with a "today" summary tab on top. Most
 * actions follow one path: read the record kept in the selected grid row's Tag, collect values in
 * a MeatFieldsDialog, write through AppDb, then call OnActivated to reload both grids and rebuild
 * the summary. The Tool and Button wrappers catch any exception from an action and show its
 * message as a warning, so action methods report bad input by throwing. OnActivated also consumes
 * the static PendingTab, so a tab can be requested before this page is shown.
 */
using System.Globalization;
using System.Diagnostics;
using System.Linq;

namespace JalvaTec;

/// <summary>
/// Implements IPageActivated so the host, or ActivateSelected in an enclosing page, can trigger a
/// full reload when this page is shown again.
/// </summary>
internal sealed class MeatManagementPage : UserControl, IPageActivated
{
    public const string PageKey = "meat_management";
    public const string MtraceTabTitle = "국내산 이력신고";
    /// <summary>
    /// Read and cleared at the start of OnActivated, then passed to SelectTab; a title that matches
    /// no outer tab is dropped without effect.
    /// </summary>
    internal static string? PendingTab;
    private readonly AppDb _db;
    /// <summary>
    /// Callback that receives a page key such as "auto_purchase" or "pos_link"; the toolbar and
    /// document buttons use it to switch to other pages.
    /// </summary>
    private readonly Action<string> _open;
    private readonly TabControl _tabs = UiHelpers.Tabs();
    /// <summary>
    /// Summary text for the first tab; OnActivated rebuilds all of it on every reload, so nothing
    /// else should append to it.
    /// </summary>
    private readonly Label _today = new() { Dock = DockStyle.Top, Height = 200, Padding = new Padding(18), Font = new("맑은 고딕", 11) };
    /// <summary>
    /// The grid keys passed here must match the keys later given to SetupGrid, because
    /// GridLayoutKit stores layout under that key.
    /// </summary>
    private readonly DataGridView _lots = UiHelpers.Grid("MeatManagementLots");
    private readonly DataGridView _docs = UiHelpers.Grid("MeatManagementDocs");
    /// <summary>
    /// The _from and _to pickers bound the purchase rows offered by AddLot and RelinkLot; the
    /// default range is the last month up to today.
    /// </summary>
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Short, Width = 115, Value = DateTime.Today.AddMonths(-1) };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Short, Width = 115 };
    /// <summary>
    /// Hidden until OnActivated finds at least one unresolved trace check.
    /// </summary>
    private readonly LinkLabel _checkLink = new()
    {
        Dock = DockStyle.Top, Height = 34, Padding = new Padding(18, 6, 0, 0),
        Font = new Font("맑은 고딕", 11, FontStyle.Bold), Visible = false, LinkColor = Color.Firebrick
    };
    /// <summary>
    /// Hidden until OnActivated finds purchase lines with missing trace, lot, weight or source
    /// links.
    /// </summary>
    private readonly LinkLabel _purchaseLink = new()
    {
        Dock = DockStyle.Top, Height = 34, Padding = new Padding(18, 6, 0, 0),
        Font = new Font("맑은 고딕", 11, FontStyle.Bold), Visible = false, LinkColor = Color.Firebrick
    };
    /// <summary>
    /// Last missing-purchase count, kept so PurchaseLinkForTest can report the text only when the
    /// count is positive.
    /// </summary>
    private int _purchaseMissing;
    private readonly Button _alarmButton = UiHelpers.ToolbarButton("⏰ 위생점검 알림");
    /// <summary>
    /// Snapshot from the last OnActivated, used only for the link count; the check dialog reloads
    /// its own list from the database.
    /// </summary>
    private List<MeatTraceCheck> _checks = new();

    public MeatManagementPage(AppDb db, Action<string> open)
    {
        _db = db;
        _open = open;
        BackColor = Color.White;
        Padding = new Padding(6);
        // The tab control is added before the title panel, so the later top-docked title takes the
        // top strip and the tabs lie beneath it.
        Controls.Add(_tabs);
        var title = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 0, 0, 2) };
        title.Controls.Add(UiHelpers.ToolbarTitle("축산물 관리", "매입 검수 → 이력번호 확인 → 위생·서류 보관 → 국내산·수입 이력신고·포스 전송 확인"));
        Controls.Add(title);
        var main = AddTab("오늘 할 일"); main.Controls.Add(_today);
        // Link clicks do not pass through the Tool or Button wrappers, so this handler catches
        // exceptions itself and shows them the same way.
        _checkLink.LinkClicked += (_, _) => { try { ShowTraceChecks(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "축산물 관리", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
        main.Controls.Add(_checkLink);
        // The BringToFront calls change the docking order so that the summary, the two links and
        // the toolbar stack from the top in that order.
        _checkLink.BringToFront();
        // The title must exactly match the tab added as "매입 통합 검수" below, or SelectTab does
        // nothing.
        _purchaseLink.LinkClicked += (_, _) => SelectTab("매입 통합 검수");
        main.Controls.Add(_purchaseLink);
        _purchaseLink.BringToFront();

        var actions = Bar();
        actions.Dock = DockStyle.Top;
        actions.Controls.AddRange(new Control[]
        {
            Tool("사진·PDF 매입 검수", () => open("auto_purchase")),
            Tool("🥩 이력번호 스캔함", () => open("meat_trace_scan")),
            Tool("위생점검 쓰기", () => SelectTab("위생·교육")),
            Tool("폰 위생점검 QR", PhoneHygiene),
            Tool("포스 연결·전송", () => open("pos_link"))
        });
        // Compact screens show the same actions, but move staff, site accounts and refresh into an
        // overflow menu to save width.
        if (ScreenMode.IsCompact)
            actions.Controls.AddRange(new Control[] { Tool("🖨 점검 대비 묶음 PDF", InspectionPdf),
                _alarmButton, UiHelpers.ToolbarMoreButton(("직원·보건증", () => open("employee_manage")),
                    ("신고 사이트 계정", () => SiteAccountsDialog.Open(FindForm(), _db, null)),
                    ("새로고침", OnActivated)) });
        else
            actions.Controls.AddRange(new Control[]
        {
            Tool("직원·보건증", () => open("employee_manage")),
            Tool("🖨 점검 대비 묶음 PDF", InspectionPdf),
            _alarmButton, Tool("🔐 신고 사이트 계정", () => SiteAccountsDialog.Open(FindForm(), _db, null)),
            Tool("새로고침", OnActivated)
        });
        // The alarm button is shared by both layouts and not made through Tool, so it gets its own
        // guarded click handler; AutoSize lets it grow when OnActivated writes the saved time into
        // its text.
        _alarmButton.AutoSize = true;
        _alarmButton.Click += (_, _) => { try { SetAlarm(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "축산물 관리", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
        main.Controls.Add(actions);
        actions.BringToFront();
        var hintPanel = new Panel { Dock = DockStyle.Bottom, Padding = new Padding(18, 12, 18, 0) };
        // Both branches show the same warning text; compact mode hides it behind an info mark next
        // to a short label.
        Control hint = ScreenMode.IsCompact
            ? new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false,
                Controls =
                {
                    new Label { Text = "주의할 점", AutoSize = true, Font = new Font("맑은 고딕", 9), ForeColor = UiTheme.TextMuted, Margin = Padding.Empty },
                    UiHelpers.InfoMark("로트 중량은 확인한 값만 등록합니다. 판매·폐기·매입반품은 실제 처리한 로트를 선택해 기록하세요.\n\n사이트 재고 대조와 신고 완료는 서로 다릅니다. 자동매입이 보인다는 이유로 신고 의무가 없다고 판단하지 마세요.\n\n서류 만료일·보관기한은 직접 지정하며, 기한이 지나도 자동으로 삭제하지 않습니다.")
                }
            }
            : UiHelpers.HintLine("로트 중량은 확인한 값만 등록합니다. 판매·폐기·매입반품은 실제 처리한 로트를 선택해 기록하세요.\n\n사이트 재고 대조와 신고 완료는 서로 다릅니다. 자동매입이 보인다는 이유로 신고 의무가 없다고 판단하지 마세요.\n\n서류 만료일·보관기한은 직접 지정하며, 기한이 지나도 자동으로 삭제하지 않습니다.");
        hint.Dock = DockStyle.Top;
        hintPanel.Controls.Add(hint);
        main.Controls.Add(hintPanel);
        hintPanel.BringToFront();

        // Embedded pages in later tabs are refreshed through ActivateSelected when their tab is
        // chosen, not by this page's OnActivated.
        var check = AddTab("매입 통합 검수");
        check.Controls.Add(new PurchaseCheckPage(db) { Dock = DockStyle.Fill });

        var lot = AddTab("매입·이력번호");
        // The third array lists the columns that must stay visible and the fourth the important
        // ones, both passed on to GridLayoutKit.
        SetupGrid(_lots, "MeatManagementLots", new[] { "입고일", "품목", "원산지", "이력번호", "입고 kg", "차감 kg", "잔량 kg", "박스", "사이트 대조", "원본", "메모" }, new[] { "입고일", "품목", "이력번호" }, new[] { "원산지", "입고 kg", "잔량 kg", "사이트 대조" });
        lot.Controls.Add(_lots);
        var lotBar = Bar();
        lotBar.Controls.AddRange(new Control[]
        {
            _from, _to, Button("매입에서 로트 등록", AddLot), Button("판매·폐기·반품 기록", MoveLot),
            Button("처리 내역", ShowMoves), Button("로트 수정", EditLot), Button("축산물 정보 검수", EditLotDetail),
            Button("증빙 연결", EditEvidence), Button("매입 행 재연결", RelinkLot), Button("사이트 대조 기록", CompareLot),
            Button("원본 보기", OpenLotSource), Button("새로고침", OnActivated)
        });
        lot.Controls.Add(lotBar);

        var ledger = AddTab("거래내역서");
        ledger.Controls.Add(new MeatTradeLedgerPage(db) { Dock = DockStyle.Fill });

        var links = AddTab("이력 연결·준비표");
        links.Controls.Add(new MeatReviewProgressPage(db) { Dock = DockStyle.Fill });

        // This tab holds a nested tab control; ActivateSelected recurses into it so the inner
        // selected page is refreshed too.
        var hygiene = AddTab("위생·교육");
        var inner = UiHelpers.Tabs();
        hygiene.Controls.Add(inner);
        var log = new TabPage("일일 점검"); log.Controls.Add(new HygieneLogPage(db) { Dock = DockStyle.Fill }); inner.TabPages.Add(log);
        var edu = new TabPage("교육·수료증철"); edu.Controls.Add(new HygieneEduBinderPage(db) { Dock = DockStyle.Fill }); inner.TabPages.Add(edu);

        var mtrace = AddTab(MtraceTabTitle);
        mtrace.Controls.Add(new MtraceReportPanel(db) { Dock = DockStyle.Fill });

        var meatwatch = AddTab("수입축산물 신고");
        meatwatch.Controls.Add(new MeatwatchReportPanel(db, open) { Dock = DockStyle.Fill });

        var docs = AddTab("서류함");
        SetupGrid(_docs, "MeatManagementDocs", new[] { "종류", "제목", "서류일", "만료일", "보관기한", "메모" });
        docs.Controls.Add(_docs);
        var docBar = Bar();
        docBar.Controls.AddRange(new Control[] { Button("PDF·사진 보관", AddDocument), Button("원본 열기", OpenDocument), Button("검증 후 묶음 내보내기", ExportDocuments), Button("🖨 점검 대비 묶음 PDF", InspectionPdf), Button("🗄 가게 서류함 크게 보기", () => open("doc_cabinet")) });
        docs.Controls.Add(docBar);
        // Both handlers refresh only the newly selected page, so switching tabs reloads what the
        // user is about to see.
        inner.SelectedIndexChanged += (_, _) => ActivateSelected(inner);
        _tabs.SelectedIndexChanged += (_, _) => ActivateSelected(_tabs);
        // First load fills the grids and summary before the page is first displayed.
        OnActivated();
    }

    /// <summary>
    /// Walks only the direct children of the selected tab page: a child implementing IPageActivated
    /// is activated, a nested TabControl is searched the same way, and anything else is ignored.
    /// </summary>
    private static void ActivateSelected(TabControl tabs)
    {
        if (tabs.SelectedTab == null) return;
        foreach (Control c in tabs.SelectedTab.Controls)
        {
            if (c is IPageActivated a) a.OnActivated();
            else if (c is TabControl nested) ActivateSelected(nested);
        }
    }

    /// <summary>
    /// Searches only the outer tab control by exact title; the first match wins, and on no match
    /// the current selection stays unchanged.
    /// </summary>
    private void SelectTab(string title)
    {
        foreach (TabPage page in _tabs.TabPages)
            if (page.Text == title) { _tabs.SelectedTab = page; return; }
    }

    private TabPage AddTab(string title) { var tab = new TabPage(title) { BackColor = Color.White, Padding = new Padding(8) }; _tabs.TabPages.Add(tab); return tab; }
    private static FlowLayoutPanel Bar() => new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(3) };
    /// <summary>
    /// Tool and Button differ only in the button style; both turn any exception from the action
    /// into a warning box titled with the page name.
    /// </summary>
    private Button Tool(string text, Action click) { var b = UiHelpers.ToolbarButton(text); b.Click += (_, _) => { try { click(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "축산물 관리", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }; return b; }
    private Button Button(string text, Action click) { var b = UiHelpers.SoftButton(text); b.AutoSize = true; b.Click += (_, _) => { try { click(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "축산물 관리", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }; return b; }
    /// <summary>
    /// Grids are read-only with single full-row selection, so CurrentRow.Tag always names exactly
    /// one record for the action buttons.
    /// </summary>
    private static void SetupGrid(DataGridView grid, string key, string[] headers, string[]? required = null, string[]? essential = null)
    {
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false;
        foreach (var h in headers) grid.Columns.Add(h, h);
        GridLayoutKit.Apply(grid, key, required, essential: essential);
    }

    /// <summary>
    /// Called after every write and on page activation; it reloads lots, documents and all summary
    /// counts from the database.
    /// </summary>
    public void OnActivated()
    {
        // PendingTab is cleared before selecting, and the selection itself raises
        // SelectedIndexChanged, which refreshes the embedded page in that tab.
        if (PendingTab is { } tab) { PendingTab = null; SelectTab(tab); }
        var lots = _db.GetMeatLots(); var docs = _db.GetMeatDocuments();
        // Maps a lot id to its linked (document id, page) pairs; lots without links show an empty
        // source column.
        var links = _db.GetMeatLotDocumentLinkMap();
        _lots.Rows.Clear();
        foreach (var l in lots)
        {
            var source = links.TryGetValue(l.Id, out var linked)
                ? string.Join(", ", linked.Select(x => AppDb.DocLinkText(x.Item1, x.Item2))) : "";
            // The site column shows a deleted purchase slip first, then a broken purchase link
            // (PurchaseItemId 0), and only otherwise the recorded site state.
            int lotIndex = _lots.Rows.Add(l.Date, l.Name, l.Origin, l.TraceNo, l.InKg, l.OutKg, l.RemainingKg, l.Boxes,
                l.TxDeleted ? "매입 전표 삭제됨(휴지통)" : l.PurchaseItemId == 0 ? "매입 변경 · 재연결 필요" : l.SiteState, source, l.Note);
            // The lot object stored in Tag is what SelectedLot and every lot action read.
            _lots.Rows[lotIndex].Tag = l;
            // Red rows mark lots whose purchase line link is gone; RelinkLot is the action that
            // repairs them.
            if (l.PurchaseItemId == 0)
                _lots.Rows[lotIndex].DefaultCellStyle.ForeColor = Color.Firebrick;
        }
        _docs.Rows.Clear(); foreach (var d in docs) { int di = _docs.Rows.Add(d.Kind, d.Title, d.Date, d.Expires, d.KeepUntil, d.Note); _docs.Rows[di].Tag = d; }
        var log = _db.GetHygieneLog(DateTime.Today.ToString("yyyy-MM-dd"));
        // Counts documents whose expiry parses as yyyy-MM-dd and falls on or before thirty days
        // from today, so already expired ones count too; blank or differently written expiry dates
        // are never counted.
        var expiringDocs = docs.Count(d => DateTime.TryParseExact(d.Expires, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e) && e <= DateTime.Today.AddDays(30));
        // The hygiene status is chosen in order: no log for today, incomplete log, a log with bad
        // items, then complete.
        _today.Text = $"오늘 위생점검: {(log == null ? "미작성" : !log.Complete ? "미완료 항목 있음" : log.Bad > 0 ? "부적합·조치 확인 필요" : "작성 완료")}\n" +
                      $"사이트 대조 미확인 {lots.Count(l => l.SiteState != "일치")}건  ·  잔량 있는 로트 {lots.Count(l => l.RemainingKg > 0)}건  ·  만료 또는 30일 이내 서류 {expiringDocs}건";
        var meatDue = _db.GetMeatSalesDue(DateTime.Today);
        // Shows the first entry's deadline as the earliest; the overdue flag counts only import
        // entries still in state "미신고".
        _today.Text += meatDue.Count == 0 ? "\n수입육 신고 기한 0건"
            : $"\n수입육 신고 기한 {meatDue.Count}건(5영업일) — 가장 빠른 기한 {meatDue[0].Deadline:MM-dd}{(meatDue.Any(m => m.Deadline < DateTime.Today && m.State == "미신고") ? " · 기한 지남 있음" : "")}";
        var mtraceDue = _db.GetMtraceDue(DateTime.Today);
        // The domestic overdue flag counts every entry with a past deadline, whatever its state;
        // the zero case stays on the same line after a separator.
        _today.Text += mtraceDue.Count == 0 ? "  ·  국내산 이력신고 0건"
            : $"\n국내산 이력신고 {mtraceDue.Count}건(5영업일) — 가장 빠른 기한 {mtraceDue[0].Deadline:MM-dd}{(mtraceDue.Any(m => m.Deadline < DateTime.Today) ? " · 기한 지남 있음" : "")}";
        var advice = HygieneEduRules.TodayAlert(_db, DateTime.Today);
        if (advice != null) _today.Text += "\n" + advice;
        var docAlert = DocCabinet.ExpiryAlert(docs, DateTime.Today);
        if (docAlert != null) _today.Text += "\n" + docAlert;
        // A free-text dashboard setting is appended verbatim whenever it is non-empty.
        var dashboard = _db.GetSetting("meat.site_dashboard");
        if (dashboard.Length > 0) _today.Text += "\n" + dashboard;
        _checks = _db.GetMeatTraceChecks();
        _checkLink.Text = $"이력번호 확인 필요 {_checks.Count}건 — 눌러서 번호·kg을 확인하고 로트로 등록하세요";
        _checkLink.Visible = _checks.Count > 0;
        // Looks back three months from today for purchase lines still missing links.
        var missingPurchases = _db.GetPurchaseChecks(DateTime.Today.AddMonths(-3),
            DateTime.Today, false, false).Count;
        _purchaseLink.Text = $"{"매입 통합 검수"}: 이력번호·로트·중량·원본 연결이 빠진 매입 {missingPurchases}줄 — 눌러서 수정";
        // The assignment inside the condition stores the count for PurchaseLinkForTest in the same
        // step that sets visibility.
        _purchaseLink.Visible = (_purchaseMissing = missingPurchases) > 0;
        var saved = MeatHygieneAlarm.ParseTime(_db.GetSetting("meat.hygiene_alarm"));
        // Shows the saved alarm as hours and minutes, or "off" when the setting is empty or does
        // not parse.
        _alarmButton.Text = saved is { } a ? $"⏰ 위생점검 알림 {a:hh\\:mm}" : "⏰ 위생점검 알림: 끔";
    }

    // 검수 항목 — 사진 매입에서 번호를 맞추지 못해 보관된 줄을 이력번호 로트로 바로 잇는다.
    internal int TraceCheckCountForTest => _checks.Count;
    /// <summary>
    /// These members expose state for tests; they read the same fields the UI uses and change
    /// nothing except by selecting a tab.
    /// </summary>
    internal string PurchaseLinkForTest =>
        _purchaseMissing > 0 ? _purchaseLink.Text : "";
    internal string SelectedTabForTest => _tabs.SelectedTab?.Text ?? "";
    internal void ClickPurchaseLinkForTest() => SelectTab("매입 통합 검수");
    internal string TraceCheckLinkForTest => _checkLink.Visible ? _checkLink.Text : "";
    /// <summary>
    /// Static so that ShowTraceChecks and tests build the same grid with the same layout key and
    /// column rules.
    /// </summary>
    internal static DataGridView TraceCheckGrid()
    {
        var grid = UiHelpers.Grid("MeatTraceChecks");
        SetupGrid(grid, "MeatTraceChecks",
            new[] { "매입일", "매입처", "품목", "읽은 이력번호", "kg", "박스", "사유", "원본" },
            new[] { "매입일", "품목", "읽은 이력번호" },
            new[] { "매입처", "kg", "사유", "원본" });
        return grid;
    }

    /// <summary>
    /// Clears and refills the grid; a zero kg or box count is shown blank rather than as 0, and
    /// each row's Tag keeps its check.
    /// </summary>
    internal static void FillTraceChecks(DataGridView grid, IEnumerable<MeatTraceCheck> checks)
    {
        grid.Rows.Clear();
        foreach (var c in checks)
        {
            var row = grid.Rows.Add(c.Date, c.Supplier, c.ItemName, c.ReadTrace,
                c.Kg > 0 ? c.Kg : "", c.Boxes > 0 ? c.Boxes : "", c.Reason,
                AppDb.DocLinkText(c.DocId, c.DocPage));
            grid.Rows[row].Tag = c;
        }
    }

    internal DataGridView LotGridForTest => _lots;

    /// <summary>
    /// Modal list of unresolved trace checks; each resolve or close rereads the list and also calls
    /// OnActivated so the main page counts stay in step.
    /// </summary>
    private void ShowTraceChecks()
    {
        var form = new Form { Text = "이력번호 확인 필요 — 사진 매입에서 번호를 맞추지 못한 줄", Width = 1100, Height = 560, StartPosition = FormStartPosition.CenterParent };
        try
        {
            var grid = TraceCheckGrid();
            void Refresh() => FillTraceChecks(grid, _db.GetMeatTraceChecks());
            Refresh();
            var bar = Bar();
            bar.Dock = DockStyle.Bottom;
            // Throws when no row is selected; the Button wrapper turns that into the "select a
            // row" message.
            MeatTraceCheck Selected() => grid.CurrentRow?.Tag as MeatTraceCheck
                ?? throw new InvalidOperationException("행을 선택하세요.");
            bar.Controls.AddRange(new Control[]
            {
                Button("로트 등록", () =>
                {
                    var c = Selected();
                    using var f = new MeatFieldsDialog($"{c.ItemName} — 사진·포장 라벨과 대조한 값",
                        new[] { "이력번호", "입고 중량 kg", "박스 수", "확인 메모" },
                        new[] { c.ReadTrace, c.Kg > 0 ? c.Kg.ToString(CultureInfo.CurrentCulture) : "",
                            c.Boxes.ToString(CultureInfo.CurrentCulture), "" });
                    if (f.ShowDialog(form) != DialogResult.OK) return;
                    // Number throws on a blank or non-numeric weight or box count, so nothing is
                    // saved until both parse.
                    _db.ResolveMeatTraceCheck(c, f.Values[0], Number(f.Values[1]), Number(f.Values[2]), f.Values[3]);
                    Refresh();
                    OnActivated();
                }),
                Button("해당 없음(축산물 아님 등)", () =>
                {
                    var c = Selected();
                    using var f = new MeatFieldsDialog($"{c.ItemName} — 로트를 만들지 않는 이유",
                        new[] { "사유" }, new[] { "" });
                    if (f.ShowDialog(form) != DialogResult.OK) return;
                    // The entered reason is stored with a "not applicable" prefix; an empty reason
                    // is still accepted.
                    _db.CloseMeatTraceCheck(c.Id, "해당 없음: " + f.Values[0]);
                    Refresh();
                    OnActivated();
                }),
                Button("원본 보기", () =>
                {
                    var c = Selected();
                    ShowSources(form, new[] { (c.DocId, c.DocPage) });
                })
            });
            form.Controls.Add(grid);
            form.Controls.Add(bar);
            form.ShowDialog(this);
        }
        finally { form.Dispose(); }
    }

    /// <summary>
    /// Builds the inspection bundle for a user-chosen period and opens it; the default covers three
    /// months ending today, inclusive.
    /// </summary>
    private void InspectionPdf()
    {
        using var dlg = new MeatFieldsDialog("점검 대비 묶음 PDF — 거래내역서·서류 기간",
            new[] { "시작일 yyyy-MM-dd", "종료일 yyyy-MM-dd" },
            new[] { DateTime.Today.AddMonths(-3).AddDays(1).ToString("yyyy-MM-dd"), DateTime.Today.ToString("yyyy-MM-dd") });
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (!DateTime.TryParseExact(dlg.Values[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var from)
            || !DateTime.TryParseExact(dlg.Values[1], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var to))
            throw new ArgumentException("날짜를 yyyy-MM-dd로 입력하세요.");
        using var sfd = new SaveFileDialog { Filter = "PDF|*.pdf",
            FileName = $"위생점검대비_{from:yyyyMMdd}-{to:yyyyMMdd}.pdf" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        // The wait cursor is restored in finally even if Build throws; the exception then reaches
        // the wrapper and no file is written.
        Cursor = Cursors.WaitCursor;
        MeatInspectionPdf.Result result;
        try { result = MeatInspectionPdf.Build(_db, from, to); }
        finally { Cursor = Cursors.Default; }
        File.WriteAllBytes(sfd.FileName, result.Pdf);
        // Lists at most the first eight skipped items so the message box stays readable.
        if (result.Skipped.Count > 0)
            MessageBox.Show(this, $"{result.Pages}쪽으로 만들었습니다. 아래는 넣지 못했거나 일부만 넣었습니다:\n - "
                + string.Join("\n - ", result.Skipped.Take(8)), "점검 대비 묶음");
        Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
    }

    /// <summary>
    /// An empty value turns the alarm off; any other value must parse and is saved normalized to
    /// hh:mm with the invariant culture.
    /// </summary>
    private void SetAlarm()
    {
        using var dlg = new MeatFieldsDialog(
            "위생점검 알림 — 이 시각까지 오늘 일지가 없으면 알립니다(일지를 대신 쓰지 않습니다)",
            new[] { "알림 시각 (예 20:30, 빈칸 = 끔)" }, new[] { _db.GetSetting("meat.hygiene_alarm") });
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var value = dlg.Values[0].Trim();
        if (value.Length > 0 && MeatHygieneAlarm.ParseTime(value) is null)
            throw new ArgumentException("시각은 20:30처럼 입력하세요. 끄려면 비워 두세요.");
        _db.SaveSetting("meat.hygiene_alarm",
            value.Length == 0 ? "" : MeatHygieneAlarm.ParseTime(value)!.Value.ToString("hh\\:mm", CultureInfo.InvariantCulture));
        OnActivated();
    }

    private void OpenLotSource()
    {
        var lot = SelectedLot();
        var links = _db.GetMeatLotDocumentLinks(lot.Id);
        // Only lots saved from photo purchases have source links, so an empty list is reported
        // instead of opening an empty viewer.
        if (links.Count == 0) throw new InvalidOperationException("이 로트에 연결된 원본이 없습니다 — 사진 매입으로 저장한 로트만 원본이 이어집니다.");
        ShowSources(this, links);
    }

    /// <summary>로트에 연결된 원본들을 보관본 뷰어 항목으로.</summary>
    internal static List<ViewItem> SourceItems(AppDb db, IEnumerable<(long DocId, int Page)> links)
    {
        var docs = db.GetMeatDocuments().ToDictionary(d => d.Id);
        var items = new List<ViewItem>();
        foreach (var (docId, page) in links)
            if (docs.TryGetValue(docId, out var d))
                items.Add(new ViewItem
                {
                    Title = page > 0 ? $"{d.Title} · {page}쪽" : d.Title,
                    Versions = new List<MeatDocument> { d }, StartPage = page
                });
        return items;
    }

    private void ShowSources(IWin32Window owner, IEnumerable<(long DocId, int Page)> links)
    {
        var items = SourceItems(_db, links);
        // Throws when none of the links resolved to a stored document.
        if (items.Count == 0) throw new InvalidOperationException("보관한 원본이 없습니다.");
        using var viewer = new DocViewerForm(_db, items, 0, true);
        viewer.ShowDialog(owner);
    }

    private MeatLot SelectedLot() => _lots.CurrentRow?.Tag as MeatLot ?? throw new InvalidOperationException("로트를 선택하세요.");
    /// <summary>
    /// A null dialog value is treated like cancel, so the stored detail stays unchanged.
    /// </summary>
    private void EditLotDetail()
    {
        var lot = SelectedLot();
        using var dlg = new MeatDetailDialog(lot.Detail, lot.Name, lot.TraceNo, lot.Note, canReview: true);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value is null) return;
        _db.SaveMeatDetail(lot.Id, dlg.Value, true);
        OnActivated();
    }

    private void EditEvidence()
    {
        using var dlg = new MeatLotEvidenceForm(_db, SelectedLot());
        if (dlg.ShowDialog(this) == DialogResult.OK) OnActivated();
    }
    /// <summary>
    /// Current values are prefilled with the current culture, which is the same culture Number uses
    /// to parse them back.
    /// </summary>
    private void EditLot()
    {
        var lot = SelectedLot();
        using var dlg = new MeatFieldsDialog("로트 수정 — 이전 값과 사유를 보존합니다",
            new[] { "이력번호", "입고 중량 kg", "박스 수", "수정 사유" },
            new[] { lot.TraceNo, lot.InKg.ToString(CultureInfo.CurrentCulture), lot.Boxes.ToString(CultureInfo.CurrentCulture), "" });
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _db.EditMeatLot(lot, dlg.Values[0], Number(dlg.Values[1]), Number(dlg.Values[2]), dlg.Values[3]);
        OnActivated();
    }
    /// <summary>
    /// Lists purchase rows with positive quantity in the picker range; the pick form returns OK
    /// only through its button, and a missing row selection ends silently.
    /// </summary>
    private void RelinkLot()
    {
        var lot = SelectedLot();
        var rows = _db.GetMeatTradeRows(_from.Value.Date, _to.Value.Date).Where(r => r.Qty > 0).ToList();
        using var pick = new Form { Text = "원래 전표의 매입 행 재연결", Width = 1000, Height = 550, StartPosition = FormStartPosition.CenterParent };
        var grid = UiHelpers.Grid("MeatRelink"); SetupGrid(grid, "MeatRelink", new[] { "날짜", "매입처", "품목", "규격", "수량", "단위" });
        foreach (var r in rows) { int rowIndex = grid.Rows.Add(r.Date.ToString("yyyy-MM-dd"), r.Supplier, r.Name, r.Spec, r.Qty, r.Unit); grid.Rows[rowIndex].Tag = r; }
        pick.Controls.Add(grid); pick.Controls.Add(new Button { Text = "선택 행 연결", Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.OK });
        if (pick.ShowDialog(this) != DialogResult.OK || grid.CurrentRow?.Tag is not MeatTradeRow row) return;
        using var dlg = new MeatFieldsDialog("입고 중량은 보존됩니다. 원본과 동일한 로트인지 확인하세요.", new[] { "재연결 사유" }, new[] { "" });
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _db.RelinkMeatLot(lot.Id, row.ItemId, dlg.Values[0]); OnActivated();
    }
    /// <summary>
    /// Lists purchase rows with positive quantity between the two pickers; the start date must not
    /// be after the end date.
    /// </summary>
    private void AddLot()
    {
        if (_from.Value.Date > _to.Value.Date) throw new ArgumentException("조회 시작일을 확인하세요.");
        var rows = _db.GetMeatTradeRows(_from.Value.Date, _to.Value.Date).Where(r => r.Qty > 0).ToList();
        using var pick = new Form { Text = "매입 줄 선택 — 축산물 매입인지 확인하세요", Width = 1050, Height = 600, StartPosition = FormStartPosition.CenterParent };
        var grid = UiHelpers.Grid("MeatLotPick"); SetupGrid(grid, "MeatLotPick", new[] { "매입일", "매입처", "품목", "규격", "수량", "단위", "환산 kg" });
        foreach (var r in rows) { int rowIndex = grid.Rows.Add(r.Date.ToString("yyyy-MM-dd"), r.Supplier, r.Name, r.Spec, r.Qty, r.Unit, r.WeightKg); grid.Rows[rowIndex].Tag = r; }
        pick.Controls.Add(grid); pick.Controls.Add(new Button { Text = "이 매입 행 선택", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK });
        if (pick.ShowDialog(this) != DialogResult.OK || grid.CurrentRow?.Tag is not MeatTradeRow row) return;
        // The trace number is prefilled only when TraceFromLots is false, and weight only when the
        // converted kg is positive.
        using var dlg = new MeatFieldsDialog("로트 등록", new[] { "이력번호", "입고 중량 kg", "박스 수", "확인 메모" }, new[] { row.TraceFromLots ? "" : row.TraceNo, row.WeightKg > 0 ? row.WeightKg.ToString(CultureInfo.CurrentCulture) : "", "0", "" });
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _db.AddMeatLot(row.ItemId, dlg.Values[0], Number(dlg.Values[1]), Number(dlg.Values[2]), dlg.Values[3]);
        OnActivated();
    }
    /// <summary>
    /// Parses with the current culture and NumberStyles.Number, which allows thousands separators
    /// and a sign: under a dot-decimal culture "1,234.5" gives 1234.5, while an empty string
    /// throws.
    /// </summary>
    private static decimal Number(string s) { if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var n)) throw new ArgumentException("숫자를 입력하세요."); return n; }
    /// <summary>
    /// Needs phone access turned on and a non-empty owner PIN; the QR encodes the service base URL
    /// with "/hygiene" appended.
    /// </summary>
    private void PhoneHygiene()
    {
        if (!WebShareService.PhoneReachable || _db.GetSetting("web.owner_pin").Trim().Length == 0)
            throw new InvalidOperationException("환경설정의 API 서버에서 폰 연결과 관리자 PIN을 설정하세요. 같은 가게 Wi-Fi에서 사용할 수 있습니다.");
        var url = WebShareService.BaseUrl().TrimEnd('/') + "/hygiene";
        using var form = new Form { Text = "가게 Wi-Fi · 폰 위생점검", Size = new Size(450, 530), StartPosition = FormStartPosition.CenterParent };
        using var qr = new QRCoder.QRCodeGenerator();
        using var data = qr.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.M);
        // PngByteQRCode renders eight pixels per module; the image and its streams live until the
        // dialog closes, because the using declarations end with the method.
        using var ms = new MemoryStream(new QRCoder.PngByteQRCode(data).GetGraphic(8));
        using var image = Image.FromStream(ms);
        form.Controls.Add(new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom });
        form.Controls.Add(new Label { Dock = DockStyle.Top, Height = 55, Text = "가게 Wi-Fi에 연결한 폰으로 스캔하세요.\nPC가 켜져 있어야 하며 관리자 PIN이 필요합니다.", Padding = new Padding(10) });
        // The button variable is declared first so the click lambda can pass the button itself to
        // CopyText.
        Button? copy = null; copy = Button("접속 주소 복사", () => UiHelpers.CopyText(copy!, url)); copy.Dock = DockStyle.Bottom; form.Controls.Add(copy);
        form.ShowDialog(this);
    }
    /// <summary>
    /// The kind is free text prefilled with "판매"; the date must parse as yyyy-MM-dd, and the user
    /// must confirm the weight before anything is saved.
    /// </summary>
    private void MoveLot()
    {
        var lot = SelectedLot();
        using var dlg = new MeatFieldsDialog($"{lot.Name} · 잔량 {lot.RemainingKg}kg", new[] { "구분 (판매/폐기·감량/매입반품)", "중량 kg", "처리일 yyyy-MM-dd", "거래처·사유 (필수)" }, new[] { "판매", "", DateTime.Today.ToString("yyyy-MM-dd"), "" });
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (!DateTime.TryParseExact(dlg.Values[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("처리일을 확인하세요.");
        if (MessageBox.Show(this, "선택한 로트의 실제 처리 중량이 맞습니까? 이 기록만으로 정부 사이트에 신고되지는 않습니다.", "중량 확인", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _db.AddMeatMovement(lot.Id, dlg.Values[0], Number(dlg.Values[1]), date, dlg.Values[3]);
        OnActivated();
    }
    /// <summary>
    /// Lists the movements of the selected lot; after a cancel the form closes and OnActivated
    /// reloads, so reopen it to see the new state.
    /// </summary>
    private void ShowMoves()
    {
        var lot = SelectedLot();
        var rows = _db.GetMeatMovements(lot.Id);
        using var form = new Form { Text = "처리 내역 — 원본을 보존하고 취소 기록을 추가합니다", Width = 900, Height = 480, StartPosition = FormStartPosition.CenterParent };
        var grid = UiHelpers.Grid("MeatMovementHistory"); SetupGrid(grid, "MeatMovementHistory", new[] { "번호", "날짜", "구분", "kg", "메모" });
        foreach (var r in rows) { int rowIndex = grid.Rows.Add(r.Id, r.Date, r.Kind, r.Kg, r.Note); grid.Rows[rowIndex].Tag = r; }
        form.Controls.Add(grid);
        var cancel = Button("선택 기록 취소", () => { if (grid.CurrentRow?.Tag is not MeatMovement m) return; using var dlg = new MeatFieldsDialog("처리 취소", new[] { "취소 사유" }, new[] { "" }); if (dlg.ShowDialog(form) != DialogResult.OK) return; _db.CancelMeatMovement(m.Id, dlg.Values[0]); form.Close(); OnActivated(); });
        cancel.Dock = DockStyle.Bottom; form.Controls.Add(cancel);
        form.ShowDialog(this);
    }
    /// <summary>
    /// The state is free text prefilled with the current value; it is stored separately from any
    /// report status.
    /// </summary>
    private void CompareLot()
    {
        var lot = SelectedLot();
        using var dlg = new MeatFieldsDialog("사이트 대조 — 신고 완료 처리와 별개", new[] { "상태 (미확인/일치/사이트에 없음/수량 차이)", "확인 근거·중량·조회일" }, new[] { lot.SiteState, "" });
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _db.SetMeatSiteState(lot.Id, dlg.Values[0], dlg.Values[1]);
        OnActivated();
    }
    /// <summary>
    /// Only the document date is validated; expiry and keep-until are stored as typed, and only
    /// yyyy-MM-dd values count in the summary.
    /// </summary>
    private void AddDocument()
    {
        using var open = new OpenFileDialog { Filter = "PDF·사진|*.pdf;*.jpg;*.jpeg;*.png" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        using var dlg = new MeatFieldsDialog("서류 보관 — 장부에는 입력되지 않습니다", new[] { "종류", "제목", "서류일 yyyy-MM-dd", "만료일 (미정은 공란)", "보관기한 (미정은 공란)", "메모" }, new[] { "거래명세서", Path.GetFileNameWithoutExtension(open.FileName), DateTime.Today.ToString("yyyy-MM-dd"), "", "", "" });
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (!DateTime.TryParseExact(dlg.Values[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("서류일을 확인하세요.");
        _db.AddMeatDocument(open.FileName, dlg.Values[0], dlg.Values[1], date, dlg.Values[3], dlg.Values[4], dlg.Values[5]);
        OnActivated();
    }
    private void OpenDocument()
    {
        if (_docs.CurrentRow?.Tag is not MeatDocument d) throw new InvalidOperationException("서류를 선택하세요.");
        // Opens the path returned by VerifiedMeatDocumentPath with the shell's default program.
        Process.Start(new ProcessStartInfo(_db.VerifiedMeatDocumentPath(d)) { UseShellExecute = true });
    }
    /// <summary>
    /// Every document path is verified before the folder prompt, so a failing document stops the
    /// export before any file is copied.
    /// </summary>
    private void ExportDocuments()
    {
        var all = _db.GetMeatDocuments(); if (all.Count == 0) throw new InvalidOperationException("보관된 서류가 없습니다.");
        var verified = all.Select(d => (Doc: d, Path: _db.VerifiedMeatDocumentPath(d))).ToList();
        using var folder = new FolderBrowserDialog { Description = "서류 묶음을 저장할 폴더" };
        if (folder.ShowDialog(this) != DialogResult.OK) return;
        // A timestamp plus six GUID characters makes each export folder new, so repeated exports
        // never overwrite each other.
        var output = Path.Combine(folder.SelectedPath, $"축산물서류_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}");
        Directory.CreateDirectory(output);
        // Each file name is prefixed with its document id, so two documents with the same file
        // name do not collide.
        foreach (var d in verified) File.Copy(d.Path, Path.Combine(output, $"{d.Doc.Id}_{d.Doc.FileName}"));
        // Writes metadata for every document as indented JSON beside the copied files.
        File.WriteAllText(Path.Combine(output, "목록.json"), System.Text.Json.JsonSerializer.Serialize(all, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
    }
}
