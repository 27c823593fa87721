/*
 * Builds the screen for the traceability reporting routine: load company sales from the ledger,
 * reconcile the site's purchase list against ledger lots, write batch upload files, help upload
 * them, and mark batches done. `OnActivated` reloads sale lines from `AppDb` for the chosen
 * period. `FetchSite` fills the purchase reconciliation grid and the sales grid's on-site flags.
 * `BuildFiles` turns ticked rows into files recorded as batches with status "파일 만듦". `OpenUpload`
 * and `MarkDone` work only on those pending batches. Every button runs through `ActionButton`, so
 * exceptions thrown by handlers end up as red text in the status bar.
 */
using System.Diagnostics;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 이력제 신고 — ① 사이트 자료 받기(장부와 대조) → ② 신고 파일(엑셀/CSV) → ③ 사이트 일괄등록 → ④ 신고 완료 표시.
/// </summary>
sealed class MeatwatchReportPanel : UserControl, IPageActivated
{
    /// <summary>
    /// Database access for every load and write on this screen; it is the same instance that is
    /// passed on to the site, dialog and legacy scan page.
    /// </summary>
    readonly AppDb _db;
    readonly DateTimePicker _from;
    readonly DateTimePicker _to;
    readonly TabControl _tabs;
    /// <summary>
    /// Each row's Tag holds its `MeatSaleLine`. Edits in the grid are copied back into that object
    /// by `CellEndEdit`, and `BuildFiles` reads the objects, not the cells.
    /// </summary>
    readonly DataGridView _sales;            // ① 신고할 매출
    /// <summary>
    /// Each row's Tag holds its `MeatReconRow`. The "Sel" checkbox here is the only record of which
    /// ledger-only purchases go into a file.
    /// </summary>
    readonly DataGridView _recon;            // ② 사이트 대조(매입)
    readonly Label _status;
    /// <summary>
    /// Replaced on every `OnActivated`. `OnSite` flags are carried over by `MoveId`, because only
    /// `FetchSite` can set them.
    /// </summary>
    List<MeatSaleLine> _saleLines;
    /// <summary>
    /// Filled only by `FetchSite` (or the test hook). It stays empty until the site has been
    /// fetched, so `WriteReconStates` has nothing to write before then.
    /// </summary>
    List<MeatReconRow> _reconRows;
    /// <summary>
    /// Validation text from the last upload window. It is shown in the status line and handed to
    /// the done dialog so the completion record can carry it.
    /// </summary>
    string _lastValidation;
    /// <summary>
    /// Label of where the last fetch came from. It is reused in the fetch status and in the memo
    /// written to each lot.
    /// </summary>
    string _fetchSource;

    // 주 화면의 다른 페이지를 여는 동작(예: 사진 매입).
    readonly Action<string> _open;

    /// <summary>보낼 것이 하나도 없을 때 비활성화할 신고 버튼들 — [② 신고 파일 만들기],
    /// [CSV로 만들기], [③ 사이트 열어 올리기], [④ 신고 완료 표시]. 빈 파일이 만들어지지 않게 하려는 것.</summary>
    readonly List<Button> _reportButtons;
    /// <summary>
    /// Shown in place of working buttons when `UpdateReportButtons` finds nothing to send.
    /// </summary>
    readonly Label _nothingNote;

    /// <summary>
    /// `open` may be null; in that case `RegisterLotFromSite` cannot jump to the photo-purchase
    /// page and throws a message instead.
    /// </summary>
    public MeatwatchReportPanel(AppDb db, Action<string> open = null)
    {
        _db = db;
        _open = open;
        BackColor = Color.White;

        // The period defaults to the last month up to today.
        _from = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 115, Value = DateTime.Today.AddMonths(-1) };
        _to = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 115 };
        _tabs = UiHelpers.Tabs();
        _sales = UiHelpers.Grid("MeatwatchSales");
        _recon = UiHelpers.Grid("MeatwatchRecon");
        _status = new StandardIconLabel
        {
            Dock = DockStyle.Bottom, Height = 30, Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            ForeColor = UiTheme.TextSecondary, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0), BackColor = Color.FromArgb(241, 245, 249)
        };
        _saleLines = [];
        _reconRows = [];
        _lastValidation = "";
        _fetchSource = "";
        _reportButtons = [];
        _nothingNote = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 26,
            Padding = new Padding(8, 4, 0, 0), ForeColor = UiTheme.TextSecondary,
            BackColor = Color.FromArgb(255, 247, 230),
            Text = "신고할 매출이 없습니다 — 매입만 하는 매장은 ① 대조만 하면 됩니다", Visible = false
        };
        // `_tabs` is added first. WinForms docks later-added controls first, so the Fill tab
        // control gets only the space left after the status strip (bottom), then the help label,
        // the button bar and the nothing note (top, in that order from the edge).
        Controls.Add(_tabs);

        var reportBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(3) };
        // Only these four buttons are toggled by `UpdateReportButtons`. The period pickers,
        // account, fetch and folder buttons stay usable even with nothing to report.
        _reportButtons.AddRange([
            ActionButton("② 신고 파일 만들기", () => BuildFiles(false), true, "체크한 매출(업체 판매)과 매입 줄로 일괄등록 엑셀을 만듭니다."),
            ActionButton("CSV로 만들기", () => BuildFiles(true), false, "엑셀이 안 받아지면 CSV로 만들어 올려 보세요."),
            ActionButton("③ 사이트 열어 올리기", OpenUpload, true, "일괄등록 화면까지 열고 파일 위치를 복사합니다. [일괄등록]은 직접 누르세요."),
            ActionButton("④ 신고 완료 표시", () => MarkDone(), false, "사이트 목록에서 등록된 것을 확인한 뒤에만 누르세요.")]);

        reportBar.Controls.Add(new Label { Text = "기간", AutoSize = true, Padding = new Padding(4, 8, 0, 0) });
        reportBar.Controls.Add(_from);
        reportBar.Controls.Add(_to);
        reportBar.Controls.Add(ActionButton("🔐 사이트 계정", EditAccount, false, "이력제·수입축산물·유통이력 사이트 계정을 한곳에서(이 PC에만 암호화 저장)"));
        reportBar.Controls.Add(ActionButton("① 사이트 자료 받기", FetchSite, true,
            "로그인 → 거래내역 매입관리(매출관리) 조회 → 장부와 대조. 사이트 자료는 바꾸지 않습니다."));
        foreach (Button b in _reportButtons)
            reportBar.Controls.Add(b);
        reportBar.Controls.Add(ActionButton("🌐 직접 로그인(공동인증서)", () =>
        {
            new MeatwatchSiteForm(db, MeatwatchSiteForm.Mode.Open, _from.Value.Date, _to.Value.Date, false, "", "")
                .Show(FindForm());
        }));
        reportBar.Controls.Add(ActionButton("📂 신고 파일 폴더", () =>
        {
            // Opens today's report folder through the shell, the same folder `BuildFiles` writes
            // into.
            Process.Start(new ProcessStartInfo(MeatwatchFile.Folder(DateTime.Today)) { UseShellExecute = true });
        }));
        reportBar.Controls.Add(ActionButton("국내 축산물 이력제 안내", () =>
        {
            Process.Start(new ProcessStartInfo("https://www.mtrace.go.kr/") { UseShellExecute = true });
        }));

        Controls.Add(_nothingNote);
        Controls.Add(reportBar);
        Controls.Add(new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 84,
            Padding = new Padding(8, 6, 8, 4), BackColor = Color.FromArgb(238, 246, 255),
            ForeColor = UiTheme.TextSecondary,
            Text = "이 화면 쓰는 법\n① [사이트 자료 받기]: 사이트 매입 목록과 장부를 맞춰 봅니다(사이트는 바꾸지 않음). 표의 '할 일' 칸을 따르세요.\n" +
                   "② [신고 파일 만들기]: 업체에 판 것(매출)과 체크한 '장부에만 있음' 매입으로 일괄등록 파일을 만듭니다.\n" +
                   "③ [사이트 열어 올리기] → 사이트에서 [일괄등록]은 직접 누르고, ④ 목록에서 확인한 뒤 [신고 완료 표시]."
        });
        Controls.Add(_status);

        // ① 신고할 매출
        var salesTab = new TabPage("신고할 매출(업체 판매)") { BackColor = Color.White };
        SetupSalesGrid();
        salesTab.Controls.Add(_sales);
        var salesButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(3) };
        // "새로고침" simply re-runs `OnActivated`, reloading sale lines from the database for the
        // current period.
        salesButtons.Controls.AddRange([
            ActionButton("새로고침", OnActivated),
            ActionButton("신고 대상 아님 표시", ExcludeSale),
            new Label { AutoSize = true, Padding = new Padding(6, 8, 0, 0), ForeColor = UiTheme.TextMuted, Text = "로트의 '판매' 기록 중 사업자번호가 있는 거래처만 신고 대상입니다(소비자·포스 판매 제외). 판매 기록 메모에 거래처 이름을 입력하세요." }]);
        salesTab.Controls.Add(salesButtons);
        _tabs.TabPages.Add(salesTab);

        // ② 사이트 대조(매입)
        var reconTab = new TabPage("사이트 대조(매입)") { BackColor = Color.White };
        SetupReconGrid();
        reconTab.Controls.Add(_recon);
        var reconButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(3) };
        reconButtons.Controls.AddRange([
            ActionButton("사이트 행으로 로트 등록", () => RegisterLotFromSite(((DataGridViewBand)_recon.CurrentRow)?.Tag as MeatReconRow)),
            ActionButton("대조 결과를 로트에 기록", WriteReconStates),
            new Label { AutoSize = true, Padding = new Padding(6, 8, 0, 0), ForeColor = UiTheme.TextMuted, Text = "'할 일' 칸을 따르세요. '장부에만 있음'은 거래처 처리 지연일 수 있으니 매입 신고에 넣을 줄만 직접 체크하세요." }]);
        reconTab.Controls.Add(reconButtons);
        _tabs.TabPages.Add(reconTab);

        // ③ 거래 스캔(예전 방식)
        var scanTab = new TabPage("거래 스캔(예전 방식)") { BackColor = Color.White };
        // The older scan-based page is embedded unchanged as the third tab.
        scanTab.Controls.Add(new MeatReportPage(db) { Dock = DockStyle.Fill });
        _tabs.TabPages.Add(scanTab);

        // Any change to either date reloads the sales immediately. `OnActivated` skips the reload
        // while the start date is after the end date.
        _from.ValueChanged += (_, _) => OnActivated();
        _to.ValueChanged += (_, _) => OnActivated();
        SetStatus("① 사이트 자료 받기 → ② 신고 파일 만들기 → ③ 사이트 열어 올리기 → ④ 신고 완료 표시", UiTheme.TextSecondary);
        // Initial load so the sales grid and the button enable state are correct before the first
        // activation.
        OnActivated();
    }

    /// <summary>상태 줄에 글을 남깁니다.</summary>
    void SetStatus(string text, Color color)
    {
        // Two leading spaces keep the text off the strip's left edge, in addition to its padding.
        _status.Text = "  " + text;
        _status.ForeColor = color;
    }

    /// <summary>
    /// Only Sel, Boxes and Part are editable; every other text column is read-only.
    /// </summary>
    void SetupSalesGrid()
    {
        _sales.Dock = DockStyle.Fill;
        _sales.AllowUserToAddRows = false;
        _sales.ReadOnly = false;
        _sales.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "신고", Width = 44 });
        foreach ((string name, string header) in new[]
        {
            ("Date", "판매일"), ("Due", "기한"), ("Partner", "거래처"), ("Biz", "사업자번호"),
            ("Item", "품목"), ("Trace", "이력번호"), ("Part", "부위코드"), ("Boxes", "박스"), ("Kg", "kg"),
            ("State", "상태"), ("Site", "사이트")
        })
        {
            // `name is not ("Boxes" or "Part")` makes every text column read-only except Boxes and
            // Part, so a user can fill a missing part code or box count before building files.
            _sales.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = header, ReadOnly = name is not ("Boxes" or "Part")
            });
        }
        GridLayoutKit.Apply(_sales, "MeatwatchSales", ["Sel", "Date", "Trace", "Kg"], null, null, null, null,
            ["Due", "Partner", "Item", "Part", "Boxes", "State"]);
        // A checkbox click would normally stay uncommitted until the cell is left. Committing on
        // dirty makes `CellEndEdit` run, and the line update happen, right after each click.
        _sales.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_sales.IsCurrentCellDirty && _sales.CurrentCell is DataGridViewCheckBoxCell)
                _sales.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Copies the row back into its `MeatSaleLine`. `Selected` becomes true only for business
        // sales, and the cell is rewritten with that result, so ticking a consumer row ("소비자·미확인")
        // snaps back unticked. Part codes are trimmed and upper-cased, so " ab1 " is stored as
        // "AB1".
        _sales.CellEndEdit += (_, e) =>
        {
            if (e.RowIndex < 0 || _sales.Rows[e.RowIndex].Tag is not MeatSaleLine line) return;
            DataGridViewRow row = _sales.Rows[e.RowIndex];
            line.Selected = row.Cells["Sel"].Value is true && line.Business;
            line.Boxes = UiHelpers.DecimalFrom(row.Cells["Boxes"].Value);
            line.PartCode = (Convert.ToString(row.Cells["Part"].Value) ?? "").Trim().ToUpperInvariant();
            row.Cells["Sel"].Value = line.Selected;
        };
        // Bad input such as letters in Boxes is swallowed instead of raising the grid's error
        // dialog.
        _sales.DataError += (_, e) => { e.ThrowException = false; };
    }

    /// <summary>
    /// Every text column here is read-only. Only the "Sel" checkbox and the "Act" button respond to
    /// the user.
    /// </summary>
    void SetupReconGrid()
    {
        _recon.Dock = DockStyle.Fill;
        _recon.AllowUserToAddRows = false;
        _recon.ReadOnly = false;
        _recon.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "매입 신고에 추가", Width = 70 });
        foreach ((string name, string header) in new[]
        {
            ("State", "대조"), ("Trace", "이력번호"), ("Name", "품목·부위"), ("Ledger", "장부 kg"),
            ("SiteKg", "사이트 kg"), ("SiteDate", "사이트 일자"), ("SitePartner", "사이트 상대"), ("Hint", "할 일")
        })
            _recon.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, ReadOnly = true });
        _recon.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "Act", HeaderText = "", Width = 90, AutoSizeMode = DataGridViewAutoSizeColumnMode.None
        });
        GridLayoutKit.Apply(_recon, "MeatwatchRecon", ["Sel", "State", "Trace"], null,
            new Dictionary<string, int> { ["Hint"] = 320, ["Sel"] = -1 }, null, null,
            ["Name", "Ledger", "SiteKg", "Hint"]);
        // The button only acts on site-only rows. Other rows have had their button cell replaced
        // in `FillRecon`, and this state check guards against the rest. Errors are caught here
        // because this path bypasses `ActionButton`.
        _recon.CellContentClick += (_, e) =>
        {
            if (e.RowIndex < 0 || _recon.Columns[e.ColumnIndex].Name != "Act") return;
            if (_recon.Rows[e.RowIndex].Tag is not MeatReconRow r || r.State != "사이트에만 있음") return;
            try { RegisterLotFromSite(r); }
            catch (Exception ex) { SetStatus(ex.Message, UiTheme.DangerDark); }
        };
        // Same immediate-commit trick as the sales grid, so `CellValueChanged` below fires on each
        // click.
        _recon.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_recon.IsCurrentCellDirty && _recon.CurrentCell is DataGridViewCheckBoxCell)
                _recon.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Resetting the value to false raises this event a second time. That time the value is
        // false, so the handler just refreshes the buttons and stops.
        _recon.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            // 장부에만 있는 행만 체크할 수 있게 — 중량 차이·사이트에만 있는 행은 체크를 되돌림.
            if (_recon.Rows[e.RowIndex].Tag is MeatReconRow r && r.State != "장부에만 있음"
                && _recon.Rows[e.RowIndex].Cells["Sel"].Value is true)
                _recon.Rows[e.RowIndex].Cells["Sel"].Value = false;
            if (e.ColumnIndex == 0) UpdateReportButtons();
        };
    }

    /// <summary>
    /// Runs on page activation, date changes, refresh, and after any file, done or exclusion
    /// action. Lines flagged `Domestic` are dropped, so only non-domestic sale lines are listed.
    /// </summary>
    public void OnActivated()
    {
        if (_from.Value.Date > _to.Value.Date)
            return;   // 날짜를 입력하는 도중(끝 날이 앞 날보다 앞) — 건너뜀.
        // 사이트 표시(OnSite)를 다시 만들기 전에 기존 표시된 줄의 id를 보관한다.
        HashSet<long> previouslyOnSite = [.._saleLines.Where(l => l.OnSite).Select(l => l.MoveId)];
        _saleLines = _db.GetMeatSaleLines(_from.Value.Date, _to.Value.Date).Where(l => !l.Domestic).ToList();
        foreach (MeatSaleLine line in _saleLines)
            line.OnSite = previouslyOnSite.Contains(line.MoveId);
        FillSales();
        UpdateReportButtons();
    }

    /// <summary>보낼 것이 하나도 없으면 파일 버튼들을 끄고 안내 줄을 보입니다.</summary>
    void UpdateReportButtons()
    {
        // Counts only ticked rows still in the ledger-only state. This matches the filter
        // `BuildFiles` uses for purchases.
        int checkedPurchases = _recon.Rows.Cast<DataGridViewRow>().Count(r =>
            r.Cells["Sel"].Value is true && r.Tag is MeatReconRow rec && rec.State == "장부에만 있음");
        // Pending batches count as something to report, so upload and done stay enabled after
        // files are built even when no new rows are ticked.
        int batchCount = _db.GetMeatReportBatches().Count(b => b.Status == "파일 만듦");
        bool any = MeatwatchGuide.HasSomethingToReport(_saleLines, checkedPurchases, batchCount);
        foreach (Button b in _reportButtons)
            b.Enabled = any;
        _nothingNote.Visible = !any;
    }

    /// <summary>
    /// Rebuilds the grid from `_saleLines`; the row order follows the list order.
    /// </summary>
    void FillSales()
    {
        _sales.Rows.Clear();
        foreach (MeatSaleLine line in _saleLines)
        {
            // The deadline is shown only for business lines, formatted in Korean culture as
            // month-day plus the short weekday name. Non-business lines show the exclusion text in
            // place of the business number.
            int i = _sales.Rows.Add(line.Selected, line.Date.ToString("yyyy-MM-dd"),
                !line.Business ? "" : line.Deadline.ToString("MM-dd (ddd)",
                    CultureInfo.GetCultureInfo("ko-KR")), line.PartnerName,
                line.Business ? line.BizNo : "(소비자·미확인 — 제외)", line.ItemName,
                line.TraceNo, line.PartCode, line.Boxes.ToString("0.##"), line.Kg.ToString("0.##"),
                line.State, line.OnSite ? "있음" : "");
            var row = _sales.Rows[i];
            row.Tag = line;
            // Finished, excluded and consumer lines are greyed out. An unreported line whose
            // deadline is before today turns red.
            bool terminal = line.State is "신고 완료" or "신고 제외" || !line.Business;
            if (terminal)
                row.DefaultCellStyle.ForeColor = UiTheme.TextMuted;
            else if (line.Deadline < DateTime.Today && line.State == "미신고")
                row.DefaultCellStyle.ForeColor = UiTheme.DangerDark;
            // A blank part code is tinted because `BuildFiles` silently drops lines without one.
            if (line.PartCode.Length == 0)
                row.Cells["Part"].Style.BackColor = UiTheme.WarningTint;
        }
        // Counts business lines still unreported or only filed, not only those past their
        // deadline. When the count is zero the status line is left as it was.
        int overdue = _saleLines.Count(l => l.Business && l.State is "미신고" or "파일 만듦");
        if (overdue > 0)
            SetStatus($"신고할 업체 매출 {overdue}건 — 기한은 판매일 + 5영업일입니다.", UiTheme.Warning);
    }

    /// <summary>
    /// Every row starts unticked, so a refill clears any earlier purchase selection.
    /// </summary>
    void FillRecon()
    {
        _recon.Rows.Clear();
        foreach (var r in _reconRows)
        {
            // The same hint text goes into the "할 일" cell and into both tooltips.
            string hint = MeatwatchGuide.Hint(r.State);
            int i = _recon.Rows.Add(false, r.State, r.TraceNo, r.Name, r.LedgerKg.ToString("0.##"),
                r.SiteKg.ToString("0.##"), r.FirstSite?.Date?.ToString("yyyy-MM-dd") ?? "",
                r.FirstSite?.Partner ?? "", hint, "로트 등록");
            DataGridViewRow row = _recon.Rows[i];
            row.Tag = r;
            row.Cells["State"].ToolTipText = hint;
            row.Cells["Hint"].ToolTipText = hint;
            // 로트 등록으로 메울 줄에만 누를 수 있는 버튼 — 엉뚱한 곳을 누르면 로트가 잘못 생깁니다.
            if (r.State != "사이트에만 있음")
                row.Cells["Act"] = new DataGridViewTextBoxCell { Value = "" };
            else
                row.Cells["Act"].ToolTipText = "사이트 값(이력번호·부위·박스·kg)으로 채운 로트 등록 창을 엽니다";
            // Match is green, weight difference is amber, and every other state (site-only,
            // ledger-only) is red.
            row.DefaultCellStyle.ForeColor = r.State switch
            {
                "일치" => UiTheme.Success,
                "중량 차이" => UiTheme.Warning,
                _ => UiTheme.DangerDark
            };
        }
        // Rows were just reset to unticked, so the enable state is recomputed.
        UpdateReportButtons();
    }

    /// <summary>
    /// After the dialog closes, the status only reports whether credentials exist now.
    /// </summary>
    void EditAccount()
    {
        // 계정 하나는 매입/매출/재고 사이트가 함께 씁니다 — 어떤 화면에서 고쳐도 같은 값.
        SiteAccountsDialog.Open(FindForm(), _db, "meatwatch");
        SetStatus(MeatSiteCredentials.HasCredentials(_db)
            ? "사이트 계정이 저장되어 있습니다." : "사이트 계정이 아직 없습니다.", UiTheme.TextSecondary);
    }

    /// <summary>
    /// Opens the site window in fetch mode and waits. A null `PurchaseRows` and a null `SaleRows`
    /// mean that list was not fetched; they are handled independently below.
    /// </summary>
    void FetchSite()
    {
        // Thrown into `ActionButton`'s handler, which shows it in red.
        if (_from.Value.Date > _to.Value.Date)
            throw new ArgumentException("기간을 확인하세요.");
        // 매출 목록은 장부에 업체 판매 줄이 하나라도 있을 때만 받습니다.
        bool needSales = _saleLines.Any(l => l.Business);
        using var site = new MeatwatchSiteForm(_db, MeatwatchSiteForm.Mode.Fetch, _from.Value.Date, _to.Value.Date, needSales, "", "");
        site.ShowDialog(this);
        if (site.PurchaseRows == null && site.SaleRows == null)
        {
            SetStatus("① 사이트 자료를 받지 못했습니다 — 사이트 창의 [🔎 화면 진단] 내용을 보내 주시면 맞춰 드립니다.", UiTheme.Warning);
            return;
        }
        _fetchSource = site.FetchSource;
        if (site.PurchaseRows != null)
        {
            // All ledger lots are passed with the period; the reconciliation itself decides which
            // lots fall in range. The view then switches to the reconciliation tab.
            _reconRows = MeatwatchRecon.Reconcile(_db.GetMeatLots(), site.PurchaseRows, _from.Value.Date, _to.Value.Date);
            FillRecon();
            _tabs.SelectedIndex = 1;
        }
        if (site.SaleRows != null)
        {
            // 사이트 매출 목록에서 이력번호+kg(+일자)가 있는 줄에 '사이트에 있음' 표시.
            foreach (MeatSaleLine line in _saleLines)
            {
                // Only the ledger trace number is normalized before comparing. A site row counts
                // if the trace matches, the weight is within 0.1 kg (ledger 12.35 vs site 12.30
                // matches; vs 12.50 does not) and its date is either missing or equal.
                string trace = MeatwatchRows.NormalizeTrace(line.TraceNo);
                line.OnSite = site.SaleRows.Any(s => s.TraceNo == trace
                    && Math.Abs(s.Kg - line.Kg) <= 0.1m
                    && (s.Date == null || s.Date == line.Date));
            }
            FillSales();
        }
        // After a purchase fetch, states are written to the lots without asking. A fetch that
        // returned only sales writes nothing.
        int written = site.PurchaseRows != null ? WriteReconStates(false) : 0;
        // Counts rows per state for the summary. `N` returns 0 for a state with no rows.
        var counts = _reconRows.GroupBy(r => r.State).ToDictionary(g => g.Key, g => g.Count());
        int N(string k) => counts.GetValueOrDefault(k);
        SetStatus($"✅ ① 사이트 자료({_fetchSource}): 완료(사이트 등록됨) {N("일치")} · 사이트에만 {N("사이트에만 있음")} · 장부에만 {N("장부에만 있음")} · 중량 차이 {N("중량 차이")}"
                  + (written > 0 ? $" — 로트 {written}개 '사이트 대조' 칸에 적음" : "")
                  + " · 장부 수량은 바꾸지 않았습니다.", UiTheme.Success);
    }

    // ---------- 신고 파일 ----------

    void BuildFiles(bool csv)
    {
        // Commits a pending Boxes or Part edit so `CellEndEdit` updates the line objects before
        // they are filtered.
        _sales.EndEdit();
        // 체크한 업체 매출 중 미신고·파일 만듦인 줄만 — 칸이 빠진 줄은 따로 세어 제외합니다.
        List<MeatSaleLine> eligibleSales = _saleLines
            .Where(l => l.Selected && l.Business && l.State is "미신고" or "파일 만듦")
            .ToList();
        // A sale goes into the file only with a valid trace format, a part code and a positive
        // weight. Ticked lines failing any of these are counted in `salesIncomplete` and reported,
        // not written.
        List<MeatSaleLine> sales = eligibleSales
            .Where(l => MeatManagementRules.TraceFormat(l.TraceNo) && l.PartCode.Length > 0 && l.Kg > 0)
            .ToList();
        List<MeatSaleLine> salesIncomplete = eligibleSales.Except(sales).ToList();
        // A reconciliation row can hold several lots; `SelectMany` writes one purchase line per
        // lot.
        List<MeatLot> purchases = _recon.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Cells["Sel"].Value is true && r.Tag is MeatReconRow rec && rec.State == "장부에만 있음")
            .SelectMany(r => ((MeatReconRow)r.Tag).Lots)
            .ToList();
        // With nothing writable, no file and no batch are created, and the status explains why,
        // including how many ticked lines were skipped.
        if (sales.Count == 0 && purchases.Count == 0)
        {
            SetStatus("만들 행이 없습니다 — 신고할 매출에 체크하세요(이력번호·부위코드·kg 필요)."
                      + (salesIncomplete.Count > 0 ? $" 빠진 칸 때문에 {salesIncomplete.Count}건 제외." : ""), UiTheme.Warning);
            return;
        }
        // Taken once, so the sales and purchase files from the same click share one timestamp in
        // their names.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        string ext = csv ? ".csv" : ".xlsx";
        var made = new List<string>();

        if (sales.Count > 0)
        {
            // A missing part name is filled from the part-choice list by code (see `PartName`).
            var lines = sales.Select(l => new MeatwatchFileLine("매출", l.Date, MeatwatchCodes.Number(l.MoveId),
                l.BizNo, l.PartnerName, l.Rep, l.TraceNo, l.PartCode, PartName(l.PartCode, l.PartName),
                l.Boxes, l.Kg)).ToList();
            string path = Path.Combine(MeatwatchFile.Folder(DateTime.Today), "수입육_매출신고_" + stamp + ext);
            Write(path, lines, csv);
            // Records the batch with its path, line count and the move ids it covers. The new
            // batch's status is what `PickPendingBatch` later looks for.
            _db.AddMeatReportBatch("매출", path, lines.Count, sales.Select(l => ("move", l.MoveId)));
            made.Add($"매출 {lines.Count}건");
        }
        if (purchases.Count > 0)
        {
            var lines = purchases.Select(l =>
            {
                (string supplier, string bizNo, string rep) = _db.GetMeatLotSupplier(l.Id);
                MeatExport.PartMatch part = MeatExport.DetectPart(l.Name);
                // Lot dates must be exactly yyyy-MM-dd; any other form throws here and aborts the
                // build via `ActionButton`. If that happens after the sales file was written, the
                // sales batch has already been recorded.
                return new MeatwatchFileLine("매입", DateTime.ParseExact(l.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    MeatwatchCodes.Number(l.Id), bizNo, supplier, rep, l.TraceNo,
                    part?.Code ?? "", part?.PartName ?? l.Name, l.Boxes, l.InKg);
            }).ToList();
            string path = Path.Combine(MeatwatchFile.Folder(DateTime.Today), "수입육_매입신고_" + stamp + ext);
            Write(path, lines, csv);
            _db.AddMeatReportBatch("매입", path, lines.Count, purchases.Select(l => ("lot", l.Id)));
            made.Add($"매입 {lines.Count}건");
        }
        // Reload so sale states and the button enable state reflect the new batches.
        OnActivated();
        SetStatus("✅ ② 파일만 만들었습니다(아직 사이트에 안 올라감): " + string.Join(" · ", made)
                  + (salesIncomplete.Count > 0 ? $" · 칸이 빠져 {salesIncomplete.Count}건 제외" : "") + " — 다음은 [③ 사이트 열어 올리기].",
            UiTheme.Success);
    }

    /// <summary>
    /// Looks up the code among the parsed part choices when no name is given. If nothing matches,
    /// `FirstOrDefault` yields a default tuple, and the null name becomes "".
    /// </summary>
    static string PartName(string code, string name) =>
        name.Length > 0 ? name
        : MeatExport.PartChoices().Select(MeatExport.ParseChoice).FirstOrDefault(p => p.Item1 == code).Item2 ?? "";

    static void Write(string path, List<MeatwatchFileLine> lines, bool csv)
    {
        if (csv)
            MeatwatchFile.WriteCsv(path, lines);
        else
            MeatwatchFile.WriteXlsx(path, lines);
    }

    /// <summary>
    /// Chooses which pending batch to act on. With none, it sets a warning and returns null. With
    /// one, it returns that batch. With several, it asks only when both a sales and a purchase
    /// batch exist, offering the first of each. Two pending sales batches and no purchase batch
    /// return the first one without a question.
    /// </summary>
    MeatReportBatch PickPendingBatch(string verb)
    {
        List<MeatReportBatch> pending = _db.GetMeatReportBatches().Where(b => b.Status == "파일 만듦").ToList();
        if (pending.Count == 0)
        {
            SetStatus($"{verb}할 파일이 없습니다 — [② 신고 파일 만들기]부터 하세요.", UiTheme.Warning);
            return null;
        }
        if (pending.Count == 1)
            return pending[0];
        MeatReportBatch sales = pending.FirstOrDefault(b => b.Trade == "매출");
        MeatReportBatch purchases = pending.FirstOrDefault(b => b.Trade == "매입");
        if (sales == null || purchases == null)
            return pending[0];
        DialogResult which = MessageBox.Show(this,
            $"파일이 두 개입니다.\n\n[예] 매출 파일 ({sales.Rows}줄)\n[아니요] 매입 파일 ({purchases.Rows}줄)",
            verb, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        return which == DialogResult.Yes ? sales : purchases;
    }

    void OpenUpload()
    {
        MeatReportBatch batch = PickPendingBatch("올리기");
        if (batch == null)
            return;
        // The stored SHA-256 must match the file on disk. A file edited or replaced after
        // `BuildFiles` is refused, and the user is sent back to step ②.
        if (!File.Exists(batch.FilePath) || MeatwatchFile.Sha256(batch.FilePath) != batch.Sha256)
        {
            SetStatus("신고 파일이 없거나 만든 뒤 바뀌었습니다 — [② 신고 파일 만들기]를 다시 하세요.", UiTheme.DangerDark);
            return;
        }
        // 실제 정부 신고 단계 — 시작하기 전에 확인을 받습니다.
        if (MessageBox.Show(this,
                $"⚠ 지금부터는 정부 사이트에 실제로 신고하는 단계입니다.\n\n{batch.Trade} 파일 {batch.Rows}줄\n{Path.GetFileName(batch.FilePath)}\n\n"
                + "프로그램은 일괄등록 화면까지 열고 파일 위치만 복사합니다.\n[파일읽기]로 오류가 없는지 본 뒤 [일괄등록]은 직접 누르세요.",
                "③ 사이트 열어 올리기", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            return;
        using var site = new MeatwatchSiteForm(_db, MeatwatchSiteForm.Mode.Upload, _from.Value.Date, _to.Value.Date,
            false, batch.FilePath, batch.Trade);
        site.ShowDialog(this);
        // Kept even when the user stops here, so a later manual `MarkDone` still passes the
        // validation text to the done dialog.
        _lastValidation = site.LastValidation ?? "";
        // Only when the site window reports a completion message and the user confirms does the
        // same batch go straight to `MarkDone`. Otherwise the status just points at step ④.
        if (site.SiteSaidDone
            && MessageBox.Show(this, $"사이트가 \"{site.LastMessage}\" 글을 보였습니다.\n"
                + "사이트 목록에서 등록된 것을 확인하셨으면 [④ 신고 완료 표시]를 지금 할까요?",
                "④ 신고 완료 표시", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            MarkDone(batch);
            return;
        }
        SetStatus(_lastValidation.Length > 0
            ? $"③ 파일 검증: {_lastValidation}. 사이트에서 [일괄등록]까지 마치고 확인하셨으면 [④ 신고 완료 표시]."
            : "③ 사이트에서 [일괄등록]까지 마치고 확인하셨으면 [④ 신고 완료 표시]를 누르세요.", UiTheme.TextSecondary);
    }

    /// <summary>
    /// Called with a batch from `OpenUpload`, or with none from the button, in which case the user
    /// picks one. Nothing changes unless the done dialog returns OK.
    /// </summary>
    void MarkDone(MeatReportBatch batch = null)
    {
        batch ??= PickPendingBatch("완료 표시");
        if (batch == null)
            return;
        using var dlg = new MeatwatchDoneDialog(_db, batch, _lastValidation);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        OnActivated();
        SetStatus($"✅ ④ {batch.Trade} {batch.Rows}행을 신고 완료로 표시했습니다.", UiTheme.Success);
    }

    void ExcludeSale()
    {
        // Thrown into `ActionButton`'s handler when no sale row is selected.
        if (_sales.CurrentRow?.Tag is not MeatSaleLine line)
            throw new InvalidOperationException("행을 선택하세요.");
        using var dlg = new MeatFieldsDialog($"{line.Date:yyyy-MM-dd} {line.PartnerName} {line.Kg}kg — 신고하지 않는 이유", ["이유 (예: 소비자 판매, 자체 사용)"], [""]);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // Stores the entered reason, possibly empty, and reloads so the line shows its new state.
        _db.ExcludeMeatSale(line.MoveId, dlg.Values[0]);
        OnActivated();
    }

    /// <summary>
    /// Creates a ledger lot for a purchase that exists only on the site. It first collects
    /// purchase-slip candidates near the site date, lets the user pick the matching line, then
    /// opens a field dialog prefilled with the site's values.
    /// </summary>
    void RegisterLotFromSite(MeatReconRow r)
    {
        if (r == null || r.State != "사이트에만 있음")
            throw new InvalidOperationException("'사이트에만 있음' 행을 선택하세요.");
        MeatSiteRow site = r.FirstSite;
        // A site row without a date falls back to the end of the period. The first search window
        // is 14 days before to 3 days after: a site date of the 20th searches from the 6th to the
        // 23rd.
        DateTime siteDate = site.Date ?? _to.Value.Date;
        List<MeatTradeRow> candidates = MeatwatchGuide.LotCandidates(site, _db.GetMeatTradeRows(siteDate.AddDays(-14), siteDate.AddDays(3)));
        if (candidates.Count == 0)
        {
            DialogResult need = MessageBox.Show(this,
                $"사이트 매입({siteDate:yyyy-MM-dd} {site.Partner} {site.Part} {site.Kg:0.##}kg) 무렵에 바로장부 매입 전표가 없습니다.\n\n"
                + "[예] 사진 매입으로 명세서부터 넣기(저장하면 로트가 저절로 만들어집니다)\n"
                + "[아니요] 다른 날짜의 매입 줄에서 고르기\n[취소] 그만두기",
                "로트 등록", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // "Yes" jumps to the photo purchase page, whose save is expected to create the lot.
            // "No" widens the search. "Cancel" or closing the box stops.
            if (need == DialogResult.Yes)
            {
                if (_open == null)
                    throw new InvalidOperationException("주 화면의 [사진·PDF 매입 검수]에서 명세서를 먼저 넣으세요.");
                _open("auto_purchase");
                return;
            }
            if (need != DialogResult.No)
                return;
            // 다른 날짜로 고르기 — 앞뒤 석 달로 넓혀 다시 모읍니다.
            candidates = MeatwatchGuide.LotCandidates(site, _db.GetMeatTradeRows(siteDate.AddDays(-90), siteDate.AddDays(30)));
            if (candidates.Count == 0)
                throw new InvalidOperationException("앞뒤 석 달 안에 매입 전표가 없습니다. 사진 매입이나 매입 입력으로 먼저 넣으세요.");
        }

        // 매입 줄을 고르면 그 줄의 품목으로 로트를 만든다.
        using var choose = new Form { Text = $"매입 줄 선택 — 사이트: {siteDate:yyyy-MM-dd} {site.Partner} {site.Part} {site.Boxes:0.##}박스 {site.Kg:0.##}kg",
            Width = 1050, Height = 600, StartPosition = FormStartPosition.CenterParent };
        var grid = UiHelpers.Grid("MeatwatchLotPick");
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        foreach (string header in new[] { "매입일", "매입처", "품목", "수량", "단위", "환산 kg" })
            grid.Columns.Add(header, header);
        GridLayoutKit.Apply(grid, "MeatwatchLotPick");
        foreach (MeatTradeRow trade in candidates)
        {
            int row = grid.Rows.Add(trade.Date.ToString("yyyy-MM-dd"), trade.Supplier, trade.Name, trade.Qty, trade.Unit, trade.WeightKg);
            grid.Rows[row].Tag = trade;
        }
        choose.Controls.Add(grid);
        choose.Controls.Add(new Label
        {
            Dock = DockStyle.Top, Height = 28, Padding = new Padding(6, 6, 0, 0),
            ForeColor = UiTheme.TextSecondary,
            Text = "가장 맞는 줄(매입처·날짜·부위)을 먼저 선택해 두었습니다. 이 고기가 들어온 매입 행을 선택하세요."
        });
        var pick = new Button { Text = "이 매입 행 선택", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
        choose.Controls.Add(pick);
        choose.AcceptButton = pick;
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) choose.DialogResult = DialogResult.OK; };
        // Preselects the first row on show, so pressing Enter or the button picks the first
        // candidate as listed.
        choose.Shown += (_, _) => { if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells[0]; };
        // Picking requires OK plus a selected row holding a `MeatTradeRow`; anything else leaves
        // without creating a lot.
        if (choose.ShowDialog(this) != DialogResult.OK
            || grid.CurrentRow?.Tag is not MeatTradeRow t)
            return;

        // 사이트 값을 초안으로 넣고 품목은 선택한 매입 줄의 것으로 — 사용자는 라벨과 맞는지 확인.
        string[] prefill = MeatwatchGuide.LotPrefill(r);
        using var dlg = new MeatFieldsDialog($"로트 등록 — 사이트 값으로 채웠습니다({t.Supplier} {t.Name}). 포장 라벨과 맞는지 확인하세요",
            ["이력번호", "입고 중량 kg", "박스 수", "확인 메모"], prefill);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // The lot takes its item from the chosen purchase line and its trace, weight, boxes and
        // memo from the dialog. Both numbers must parse, or nothing is saved.
        _db.AddMeatLot(t.ItemId, dlg.Values[0], Num(dlg.Values[1]), Num(dlg.Values[2]), dlg.Values[3]);
        // The reconciliation grid is not recomputed here, so the row keeps its site-only state
        // until the next fetch.
        SetStatus("로트를 등록했습니다 — [① 사이트 자료 받기]를 다시 하면 '일치'로 바뀝니다.", UiTheme.Success);

        decimal Num(string t)
        {
            // Parses with the current culture's number style, so thousands separators are
            // accepted. Failure throws into the caller's handler.
            if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal d))
                throw new ArgumentException("숫자를 입력하세요.");
            return d;
        }
    }

    /// <summary>
    /// Button entry point; it asks before writing and throws when there is nothing to write.
    /// </summary>
    void WriteReconStates() => WriteReconStates(true);

    int WriteReconStates(bool ask)
    {
        // Only rows linked to at least one lot, and whose state maps to a non-empty lot state, are
        // written.
        List<MeatReconRow> rows = _reconRows.Where(r => r.Lots.Count > 0 && MeatwatchRecon.LotState(r.State).Length > 0).ToList();
        if (rows.Count == 0)
        {
            // Silent mode, used after a fetch, returns 0 without any message.
            if (!ask)
                return 0;
            throw new InvalidOperationException("기록할 대조 결과가 없습니다 — [① 사이트 자료 받기]부터 하세요.");
        }
        if (ask && MessageBox.Show(this, $"로트 {rows.Sum(t => t.Lots.Count)}개의 '사이트 대조' 칸에 결과를 적을까요?\n(중량·잔량은 바뀌지 않고 근거가 메모에 남습니다)",
                "대조 결과 기록", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 0;
        // Each lot gets the mapped state plus a memo with the time, fetch source, period and both
        // weights, for example "장부 10.5kg / 사이트 10.4kg".
        foreach (MeatReconRow r in rows)
            foreach (MeatLot lot in r.Lots)
                _db.SetMeatSiteState(lot.Id, MeatwatchRecon.LotState(r.State),
                    $"사이트 자료 받기 {DateTime.Now:yyyy-MM-dd HH:mm} ({_fetchSource}, {_from.Value:yyyy-MM-dd}~{_to.Value:yyyy-MM-dd}) 장부 {r.LedgerKg}kg / 사이트 {r.SiteKg}kg");
        SetStatus($"대조 결과를 로트 {rows.Sum(t => t.Lots.Count)}개에 기록했습니다.", UiTheme.Success);
        // Returns the number of lots written, not rows. `FetchSite` shows this count.
        return rows.Sum(t => t.Lots.Count);
    }

    // ---------- 시험용 ----------
    internal int SaleRowCountForTest => _sales.Rows.Count;
    internal bool ReportButtonsEnabledForTest => _reportButtons.All(b => b.Enabled);
    /// <summary>
    /// True only when the note is visible and every report button is disabled.
    /// </summary>
    internal bool NothingNoteShownForTest => _nothingNote.Visible && _reportButtons.All(b => !b.Enabled);
    /// <summary>기간을 바꾸고 장부를 다시 읽습니다.</summary>
    internal void SetPeriodForTest(DateTime from, DateTime to)
    {
        _from.Value = from;
        _to.Value = to;
        OnActivated();
    }
    internal void SetReconForTest(List<MeatReconRow> rows)
    {
        _reconRows = rows;
        FillRecon();
    }
    internal List<(string state, string hint, bool actionButton)> ReconRowsForTest =>
        _recon.Rows.Cast<DataGridViewRow>().Select(r => (
            Convert.ToString(r.Cells["State"].Value) ?? "", Convert.ToString(r.Cells["Hint"].Value) ?? "",
            r.Cells["Act"] is DataGridViewButtonCell)).ToList();
    /// <summary>
    /// Setting the cell from code triggers `CellValueChanged`, which unticks rows that are not
    /// ledger-only before the buttons are recomputed.
    /// </summary>
    internal void TickReconForTest(int index)
    {
        _recon.Rows[index].Cells["Sel"].Value = true;
        UpdateReportButtons();
    }

    /// <summary>
    /// Wraps every click so any exception thrown by a handler becomes a red status message instead
    /// of an unhandled error. A separate `HelpTip` is created for each button that has a tip.
    /// </summary>
    Button ActionButton(string text, Action click, bool primary = false, string tip = "")
    {
        var button = primary ? UiHelpers.PrimaryButton(text) : UiHelpers.SoftButton(text);
        button.AutoSize = true;
        if (tip.Length > 0)
            new HelpTip().SetToolTip(button, tip);
        button.Click += (_, _) =>
        {
            try { click(); }
            catch (Exception ex) { SetStatus(ex.Message, UiTheme.DangerDark); }
        };
        return button;
    }
}
